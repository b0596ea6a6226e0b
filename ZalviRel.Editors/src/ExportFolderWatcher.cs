namespace ZalviRel.Editors;

/// <summary>
/// Watches a Capture One session folder so an export landing in its output folder can be linked
/// automatically. Create/change/rename events are debounced together because a multi-file export
/// writes its files in a burst, and each write can raise a <see cref="FileSystemWatcher.Changed"/>
/// event even after a <see cref="FileSystemWatcher.Created"/>.
/// </summary>
internal sealed class ExportFolderWatcher : IDisposable
{
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(1.5);

    private readonly FileSystemWatcher _watcher;
    private readonly Timer _debounce;

    public ExportFolderWatcher(string sessionFolder, Action onExportsChanged)
    {
        // The timer starts disarmed; only a matching file event arms it, and each re-arm pushes
        // the single callback out by the full delay.
        _debounce = new Timer(_ => onExportsChanged(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _watcher = new FileSystemWatcher(sessionFolder)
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

    /// <summary>
    /// Both names are checked so a rename into or out of Output still triggers a relink.
    /// </summary>
    private void OnRenamed(object sender, RenamedEventArgs args)
    {
        Trigger(args.OldName);
        Trigger(args.Name);
    }

    private void Trigger(string? relativePath)
    {
        if (relativePath is not null && IsExport(relativePath))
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

    /// <summary>
    /// Only files under the session's Output folder with an export extension count; either
    /// separator is accepted since the watcher can report either.
    /// </summary>
    private static bool IsExport(string relativePath) =>
        (relativePath.StartsWith($"Output{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
            || relativePath.StartsWith($"Output{Path.AltDirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
        && CaptureOneEditingService.ExportExtensions.Contains(Path.GetExtension(relativePath));

    public void Dispose()
    {
        // The watcher is disposed first so no new events arm the timer after it is gone.
        _watcher.Dispose();
        _debounce.Dispose();
    }
}
