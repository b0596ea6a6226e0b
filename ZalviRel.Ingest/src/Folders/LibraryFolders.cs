using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Ingest.Folders;

/// <summary>Where an asset's file lies on this machine, and the tidying of folders emptied by a move.</summary>
public static class LibraryFolders
{
    /// <summary>The asset's full path: under the working root for a working copy, else under the
    /// library root that holds it; null when it has no path or its root is not set.</summary>
    public static string? PathOf(Asset asset, IReadOnlyList<string> libraryRoots, string? workingRoot)
    {
        if (string.IsNullOrEmpty(asset.RelativePath))
        {
            return null;
        }
        if (asset.StorageLocation == StorageLocation.Working)
        {
            return string.IsNullOrWhiteSpace(workingRoot)
                ? null
                : Path.Combine(workingRoot, asset.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        }
        return libraryRoots.Count == 0 ? null : LibraryRoots.Combine(libraryRoots, asset.RelativePath);
    }

    /// <summary>Removes <paramref name="folder"/> and then each parent while it is empty, stopping
    /// at <paramref name="stopAt"/>, which stays.</summary>
    public static void DeleteEmptyDirectoriesUpward(string folder, string stopAt)
    {
        for (string? current = folder;
             current is not null && !LibraryRoots.PathsMatch(current, stopAt) && SourcePaths.IsUnder(current, stopAt);
             current = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(current)))
        {
            try
            {
                if (Directory.EnumerateFileSystemEntries(current).Any())
                {
                    return;
                }
                Directory.Delete(current);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return;
            }
        }
    }
}
