namespace ZalviRel.Editors;

/// <summary>
/// Watches a shooting's Resolve render folder so a new or refreshed render lands on disk and
/// <see cref="IDaVinciResolveEditingService.LinkRendersAsync"/> can link it — the render-side twin
/// of <c>ExportFolderWatcher</c>, debounced because a multi-file render is written in a burst.
/// </summary>
internal sealed class RenderFolderWatcher : IDisposable
{
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(1.5);

    private readonly FileSystemWatcher _watcher;
    private readonly Timer _debounce;

    public RenderFolderWatcher(string renderFolder, Action onRendersChanged)
    {
        // The callback runs on a thread-pool thread, not the caller's context; onRendersChanged
        // must marshal any UI work itself.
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
        Trigger(args.OldName);
        Trigger(args.Name);
    }

    private void Trigger(string? relativePath)
    {
        // Deletes of render files also trigger, so a removed render clears its edited version on
        // the next link.
        if (relativePath is not null
            && DaVinciResolveEditingService.RenderExtensions.Contains(Path.GetExtension(relativePath)))
        {
            try
            {
                _debounce.Change(DebounceDelay, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
                // A write event can land just as the watcher is torn down; the debounce timer is
                // already disposed along with the watcher, so this is fine to drop.
            }
        }
    }

    public void Dispose()
    {
        // Stopping the watcher before the timer keeps late events from re-arming it; a timer
        // already fired can still run once.
        _watcher.Dispose();
        _debounce.Dispose();
    }
}
