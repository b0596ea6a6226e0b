using ZalviRel.Core.Ingest.Files;

namespace ZalviRel.Core.Ingest;

/// <summary>One batch of files saved on the "Am Gerät" target - a timestamped folder under
/// <see cref="OfflineFolder.Name"/>. Listed only while it still holds a file.</summary>
/// <param name="Path">Full path of the batch folder.</param>
/// <param name="SavedAt">Local wall-clock time the batch was saved, parsed from its name.</param>
/// <param name="FileCount">Files directly in it that are counted.</param>
/// <param name="Bytes">Their total size.</param>
public sealed record OfflineBatch(string Path, DateTime SavedAt, int FileCount, long Bytes);

/// <summary>
/// Where the offline ingest target writes - a plain folder under the library root.
/// <see cref="Contains"/> is its membership test.
/// </summary>
public static partial class OfflineFolder
{
    /// <summary>Name of the folder under a library root that holds the offline batches.</summary>
    public const string Name = "_offline";

    /// <summary>Format of a batch folder's own name: the local save time, precise to the second,
    /// so two saves never share a folder. Invariant culture - never a locale's separator.</summary>
    public const string BatchNameFormat = "yyyy-MM-dd HH-mm-ss";

    /// <summary>The folder under a library's root that holds the offline batches.</summary>
    public static string Root(string libraryRoot) => Path.Combine(libraryRoot, Name);

    /// <summary>The batch folder for a save at this local wall-clock time.</summary>
    public static string NewBatch(string libraryRoot, DateTime localNow) =>
        Path.Combine(Root(libraryRoot), localNow.ToString(BatchNameFormat, System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>True when the path is the offline folder or anything in it.</summary>
    public static bool Contains(string libraryRoot, string path) =>
        SourcePaths.IsUnder(path, Root(libraryRoot));

    /// <summary>
    /// True when the folder is a batch folder itself - a directory directly under
    /// <see cref="Root(string)"/> whose name is the timestamp a save would give it.
    /// </summary>
    public static bool IsBatch(string libraryRoot, string folder)
    {
        // Full path without a trailing separator, so "x\2024-01-01 10-00-00\" and a relative form
        // both compare equal to the root's parent.
        string trimmed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        string? parent = Path.GetDirectoryName(trimmed);

        // The parent must be the offline root exactly, not any ancestor of it; a timestamp-named
        // folder nested deeper is not a batch. The case-insensitive match suits paths that differ
        // only in letter case.
        return parent is not null
               && string.Equals(
                   parent,
                   Path.TrimEndingDirectorySeparator(Path.GetFullPath(Root(libraryRoot))),
                   StringComparison.OrdinalIgnoreCase)
               && TryParseName(Path.GetFileName(trimmed), out _);
    }

    /// <summary>
    /// Every batch folder on disk, earliest first. Empty when none exist. A folder whose name is
    /// not a timestamp is not a batch and is not listed, nor is a batch with no counted files.
    /// </summary>
    public static IReadOnlyList<OfflineBatch> List(string libraryRoot)
    {
        string root = Root(libraryRoot);

        // A library that never saved offline has no root folder; this returns an empty list rather
        // than throwing.
        if (!Directory.Exists(root)) return [];

        var batches = new List<OfflineBatch>();

        try
        {
            foreach (string folder in Directory.EnumerateDirectories(root))
            {
                // Folders named by hand, or in another format, are skipped rather than given an
                // invented save time.
                if (!TryParseName(Path.GetFileName(folder), out DateTime savedAt)) continue;

                try
                {
                    // Only files directly in the batch folder are counted, not files in its
                    // subfolders. A batch whose every file fails IsCountedFile drops out, as if it
                    // were empty.
                    List<FileInfo> files = new DirectoryInfo(folder).EnumerateFiles().Where(IsCountedFile).ToList();

                    // A batch is listed only while it still holds a counted file, so emptying a
                    // batch hides it without deleting the folder.
                    if (files.Count > 0)
                        batches.Add(new OfflineBatch(folder, savedAt, files.Count, files.Sum(file => file.Length)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Unreadable now, not deleted - a later pass may list it.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Sorted by the parsed time, not by folder name or the order enumeration returned. Failing
        // to enumerate the root yields the batches gathered before the failure.
        return batches.OrderBy(batch => batch.SavedAt).ToList();
    }

    /// <summary>
    /// The exact format and invariant culture are the same ones NewBatch writes with. A save at
    /// 2024-03-05 14:07:09 reads back from "2024-03-05 14:07:09" written as "2024-03-05 14-07-09";
    /// any other shape fails.
    /// </summary>
    private static bool TryParseName(string name, out DateTime savedAt) =>
        DateTime.TryParseExact(
            name,
            BatchNameFormat,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out savedAt);
}
