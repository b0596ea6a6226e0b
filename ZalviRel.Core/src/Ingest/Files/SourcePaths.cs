using System;
using System.IO;

namespace ZalviRel.Core.Ingest.Files;

public static class SourcePaths
{
    /// <summary>
    /// True when <paramref name="path"/> is <paramref name="root"/> itself or lies beneath it.
    /// </summary>
    public static bool IsUnder(string path, string root)
    {
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(path));
        // Two checks are needed: a path on another drive returns rooted, while one outside the
        // root on the same drive returns starting with "..".
        return !Path.IsPathRooted(relative) && !relative.StartsWith("..", StringComparison.Ordinal);
    }

    /// <summary>
    /// Finds the mounted volume that contains <paramref name="path"/> by longest root match.
    /// </summary>
    public static DriveInfo? FindVolume(string path)
    {
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If the drive list cannot be read, the result is null, the same as finding no
            // matching volume.
            return null;
        }

        DriveInfo? best = null;

        foreach (var drive in drives)
        {
            var root = drive.RootDirectory.FullName;

            // The root-length test runs before IsUnder so shorter roots are skipped cheaply; a
            // mount at "/Volumes/Card" beats "/" for a path on the card.
            if (best is null || root.Length > best.RootDirectory.FullName.Length)
            {
                if (IsUnder(path, root))
                {
                    best = drive;
                }
            }
        }

        return best;
    }
}
