/*
 * Finds directories that directly hold enough qualifying media files, walking each existing root
 * depth-first. DiscoverAsync loads the own-directory list once and builds a WalkContext that
 * carries the thresholds, the progress sink and the growing candidate and unreadable lists. It
 * then calls Walk for each root. Walk hands subtree totals back to its caller so each parent can
 * add its children's counts to its own candidate. Only metadata is read: names, attributes,
 * lengths and write times.
 */
using System.Linq;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Inventory;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Ingest.Folders;

namespace ZalviRel.Ingest.Inventory;

/// <summary>
/// Walks the configured roots on demand and returns every directory that holds cataloguable media.
/// Own directories are skipped, as are subtrees carrying the <c>.zalvirel-id</c> seed file.
/// Hidden and system entries are ignored.
/// Reparse-point subdirectories (symlinks, OneDrive redirections) are not followed. Metadata only — no bytes read.
/// </summary>
public sealed class InventoryDiscoveryService : IInventoryDiscoveryService
{
    private readonly ISettingsRepository settings;

    public InventoryDiscoveryService(ISettingsRepository settings)
    {
        this.settings = settings;
    }

    /// <summary>
    /// The default minimum of 262144 bytes is 256 × 1024, so files under 256 KiB never count.
    /// </summary>
    public async Task<InventoryDiscoveryResult> DiscoverAsync(
        IReadOnlyList<string> roots,
        long minimumFileBytes = 262144L,
        int minimumMediaFiles = 1,
        IProgress<InventoryDiscoveryProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(roots);

        // The own-directory list is loaded once before any recursion, so every IsOwnDirectory
        // check during the walk uses the same snapshot.
        WalkContext walk = new(await OwnDirectories.LoadAsync(settings, cancellationToken), minimumFileBytes, minimumMediaFiles, progress);

        foreach (string root in roots)
        {
            // A root that does not exist is skipped silently and is not added to UnreadablePaths.
            if (Directory.Exists(root))
            {
                Walk(new DirectoryInfo(root), walk, cancellationToken);
            }
        }

        // Candidates are in post-order, because a parent is added only after all its children have
        // been walked.
        return new InventoryDiscoveryResult { Candidates = walk.Candidates, UnreadablePaths = walk.Unreadable };
    }

    /// <summary>Mutable state threaded through the recursion.</summary>
    private sealed class WalkContext
    {
        private readonly List<string> ownDirectories;
        private readonly long minimumFileBytes;
        private readonly int minimumMediaFiles;
        private readonly IProgress<InventoryDiscoveryProgress>? progress;
        /// <summary>
        /// Counts entered directories and is incremented before each report, so the first report
        /// carries 1.
        /// </summary>
        private int scanned;

        public WalkContext(List<string> ownDirectories, long minimumFileBytes, int minimumMediaFiles, IProgress<InventoryDiscoveryProgress>? progress)
        {
            this.ownDirectories = ownDirectories;
            this.minimumFileBytes = minimumFileBytes;
            this.minimumMediaFiles = minimumMediaFiles;
            this.progress = progress;
        }

        public List<InventoryCandidate> Candidates { get; } = new();

        public List<string> Unreadable { get; } = new();

        public long MinimumFileBytes => minimumFileBytes;

        public int MinimumMediaFiles => minimumMediaFiles;

        public bool IsOwnDirectory(string path) => OwnDirectories.Contains(ownDirectories, path);

        public void Entered(string path) => progress?.Report(new InventoryDiscoveryProgress(++scanned, path));
    }

    /// <summary>Media totals for one directory's entire descendant subtree.</summary>
    private sealed record WalkTotals(int MediaFiles, long Bytes, int NotLocal);

    /// <summary>
    /// Returns the media totals for <paramref name="directory"/>'s entire descendant subtree; adds a
    /// candidate when the directory itself directly holds at least <c>MinimumMediaFiles</c>, with the
    /// candidate's totals covering its child folders too. Unreadable directories and own/system/junk/reparse
    /// directories are skipped outright.
    /// </summary>
    private static WalkTotals Walk(DirectoryInfo directory, WalkContext walk, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // This check runs before Entered, so an own directory and its whole subtree add zero and
        // never appear in progress reports.
        if (walk.IsOwnDirectory(directory.FullName))
        {
            return new WalkTotals(0, 0L, 0);
        }

        walk.Entered(directory.FullName);

        FileSystemInfo[]? entries = null;
        try
        {
            entries = directory.GetFileSystemInfos();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Progress has already been reported for this path; returning zeros keeps its contents
            // out of every ancestor's totals.
            walk.Unreadable.Add(directory.FullName);
        }

        if (entries is null)
        {
            return new WalkTotals(0, 0L, 0);
        }

        // This runs before the hidden/system filter, so a hidden seed file still excludes the
        // whole subtree. The name match ignores case.
        if (entries.Any(entry => entry.Name.Equals(".zalvirel-id", StringComparison.OrdinalIgnoreCase)))
        {
            return new WalkTotals(0, 0L, 0);
        }

        int mediaFiles = 0, notLocal = 0;
        long bytes = 0;
        DateTime? earliest = null, latest = null;
        List<DirectoryInfo> childDirectories = new();
        foreach (FileSystemInfo entry in entries)
        {
            if ((entry.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
            {
                continue;
            }

            switch (entry)
            {
                case FileInfo file:
                    AssetMediaType? type = MediaFileTypes.Classify(file.Name);
                    // Cloud placeholders must also pass the type and size checks before they are
                    // counted as not local.
                    if (type is not null && IngestDefaults.ImportedMediaTypes.Contains(type.Value) && file.Length >= walk.MinimumFileBytes)
                    {
                        // Cloud placeholders are neither confirmed videos nor part of the imported total.
                        if (InventoryDefaults.IsCloudPlaceholder(file.Attributes))
                        {
                            notLocal++;
                        }
                        else
                        {
                            mediaFiles++;
                            bytes += file.Length;
                            DateTime writeTimeUtc = file.LastWriteTimeUtc;
                            // Dates come only from local files directly in this directory, so a
                            // candidate's date range ignores child folders even though its counts
                            // include them. For example, write times of 10:00 and then 09:00 give
                            // earliest 09:00 and latest 10:00.
                            earliest = earliest is { } e && e <= writeTimeUtc ? e : writeTimeUtc;
                            latest = latest is { } l && l >= writeTimeUtc ? l : writeTimeUtc;
                        }
                    }

                    break;

                // Reparse points and junk or system names are neither recursed nor counted; other
                // subdirectories are collected first so that all direct files are tallied before
                // any recursion.
                case DirectoryInfo child when (child.Attributes & FileAttributes.ReparsePoint) == 0
                    && !IngestDefaults.JunkDirectoryNames.Contains(child.Name)
                    && !InventoryDefaults.SystemDirectoryNames.Contains(child.Name):
                    childDirectories.Add(child);
                    break;
            }
        }

        int childMediaFiles = 0, childNotLocal = 0;
        long childBytes = 0;

        // Recurse depth-first so every parent's totals cover its whole subtree.
        foreach (DirectoryInfo child in childDirectories)
        {
            WalkTotals childTotals = Walk(child, walk, cancellationToken);
            childMediaFiles += childTotals.MediaFiles;
            childBytes += childTotals.Bytes;
            childNotLocal += childTotals.NotLocal;
        }

        // Only direct files, placeholders included, count toward the threshold. With a threshold
        // of 1, a folder holding nothing directly but a child with 5 files adds only the child. A
        // threshold of 0 makes every walked directory a candidate.
        if (mediaFiles + notLocal >= walk.MinimumMediaFiles)
        {
            walk.Candidates.Add(new InventoryCandidate(
                directory.FullName,
                SuggestedTitle: string.IsNullOrEmpty(directory.Name) ? directory.FullName : directory.Name,
                mediaFiles + childMediaFiles,
                bytes + childBytes,
                NotLocalCount: notLocal + childNotLocal,
                earliest,
                latest));
        }

        // The totals include this directory whether or not it became a candidate, so files in a
        // folder below the threshold still count for its ancestors.
        return new WalkTotals(mediaFiles + childMediaFiles, bytes + childBytes, notLocal + childNotLocal);
    }
}
