using System.IO;

namespace ZalviRel.Editors.Resolve.Render;

/// <summary>
/// Watches the shoot's render folder recursively for render files appearing, changing,
/// disappearing or being renamed, and reports them once the writes have settled.
/// </summary>
internal sealed class RenderFolderWatcher : IDisposable
{
    /// Quiet period a render is given to finish writing before its file is announced: one burst
    /// of writes (or one rename) leads to a single announcement.
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(1.5);

    private readonly FileSystemWatcher _watcher;
    private readonly Timer _debounce;

    public RenderFolderWatcher(string renderFolder, Action onRendersChanged)
    {
        // Never fires until an event arms it; each later arming starts the quiet period over
        // again.
        _debounce = new Timer(_ => onRendersChanged(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        _watcher = new FileSystemWatcher(renderFolder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
        };
        _watcher.Created += OnFileEvent;
        _watcher.Changed += OnFileEvent;
        _watcher.Deleted += OnFileEvent;
        _watcher.Renamed += OnRenamed;
        _watcher.EnableRaisingEvents = true;
    }

    private void OnFileEvent(object sender, FileSystemEventArgs args) => Trigger(args.Name);

    private void OnRenamed(object sender, RenamedEventArgs args)
    {
        // Both names are checked, so renaming a file to or from a render extension is reported.
        Trigger(args.OldName);
        Trigger(args.Name);
    }

    private void Trigger(string? relativePath)
    {
        // Events for other files, such as Resolve's temporary files, do not arm the timer.
        if (relativePath is not null && DaVinciResolveEditingService.RenderExtensions.Contains(Path.GetExtension(relativePath)))
        {
            try
            {
                // Each render event pushes the single callback back by DebounceDelay, so a steady
                // stream of writes delays it until 1.5 s of quiet.
                _debounce.Change(DebounceDelay, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
                // The watch has been cancelled; the event arrived after the dispose.
            }
        }
    }

    public void Dispose()
    {
        // The watcher is disposed first so that, as far as possible, no new events arm a timer
        // that is already disposed.
        _watcher.Dispose();
        _debounce.Dispose();
    }
}
