namespace ZalviRel.Editors.Common;

/// <summary>
/// Watches a shooting's session folder and calls back — once, debounced — when edited
/// exports appear or disappear.
/// </summary>
/// <remarks>
/// Exports are addressed by folder position (<c>Output/&lt;file&gt;</c>), so a finished export
/// has to be placed <em>into</em> that folder; there is no database move for a backend to
/// perform. This is the other way in: the editor drops the file and ZalviRel notices.
/// </remarks>
internal sealed class ExportFolderWatcher : IDisposable
{
    /// <summary>
    /// Bursts of watcher events, such as an editor writing an export in several passes, collapse
    /// into one callback that fires 1.5 s after the last relevant event.
    /// </summary>
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(1.5);

    private readonly FileSystemWatcher _watcher;
    private readonly Timer _debounce;

    public ExportFolderWatcher(string sessionFolder, Action onExportsChanged)
    {
        // The timer is created disarmed (infinite due time and period), and only Trigger arms it,
        // each time for a single shot.
        _debounce = new Timer(_ => onExportsChanged(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        // Subdirectories are watched because exports live under Output, and directory names are
        // watched so that Output itself being created or removed is seen.
        _watcher = new FileSystemWatcher(sessionFolder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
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
        // A rename can move a file into or out of Output, so both the old and the new name are
        // checked. Either one alone is enough to schedule a rescan.
        Trigger(args.OldName);
        Trigger(args.Name);
    }

    private void Trigger(string? relativePath)
    {
        if (relativePath is not null && TriggersRescan(relativePath))
        {
            // Rearming pushes the callback back by the full delay each time. An event that races
            // with Dispose hits a timer that is already disposed, so that exception is swallowed.
            try { _debounce.Change(DebounceDelay, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { }
        }
    }

    private static bool TriggersRescan(string relativePath)
        => IsOutputFolder(relativePath) || IsExportFile(relativePath);

    // Restoring Output can recreate the folder itself, which matches none of the other
    // rules — and must, or the card disappears with the exports it just brought back.
    private static bool IsOutputFolder(string relativePath)
        => relativePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Equals("Output", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both separators are accepted because the watcher can report either form. The file also needs
    /// a picture's extension, so sidecars written into Output do not trigger a rescan.
    /// </summary>
    private static bool IsExportFile(string relativePath)
        => (relativePath.StartsWith($"Output{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)
                || relativePath.StartsWith($"Output{Path.AltDirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            && ZalviRel.Core.Ingest.Files.MediaFileTypes.Classify(relativePath) is ZalviRel.Core.Enums.Assets.AssetMediaType.Photo;

    public void Dispose()
    {
        // The watcher is disposed first so that no new event can rearm the timer while it is being
        // torn down.
        _watcher.Dispose();
        _debounce.Dispose();
    }
}
