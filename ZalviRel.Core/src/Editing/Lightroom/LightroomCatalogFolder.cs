using System;
using System.IO;
using System.Linq;

namespace ZalviRel.Core.Editing.Lightroom;

/// <summary>
/// The Lightroom catalog, carried beside its own media inside the card's
/// shooting folder.
///
/// Lightroom keeps one catalog and one previews file per card — edits on a
/// catalog that has moved are lost without a sound error — so the catalog
/// travels with the card's own edit backup, a sibling of `_backup`,
/// `_sidecars` and `_folder_setup`. Unlike those it is never sub-day
/// versioned: two versions of .lrcat are two catalogs, not two snapshots of
/// one thing. `Replaced/` is its exception, the one folder under it this app
/// never carries.
/// </summary>
public static class LightroomCatalogFolder
{
    public const string Name = "Lightroom";
    public const string HeldFileName = ".zalvirel-held.json";

    // Beside the parent's catalogs, where Lightroom put the last ones this
    // folder held. Lightroom never reads this folder.
    public const string ReplacedFolderName = "Replaced";

    /// <summary>
    /// Whether a shooting-folder-relative path sits inside the catalog
    /// folder: Lightroom's, or a subfolder a person added.
    /// </summary>
    public static bool Contains(string relativePath) =>
        string.Equals(relativePath.Split('/', '\\')[0], Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Where this shooting folder's catalog is: the catalog file the parent
    /// folder holds, if any. The newest one, when one has been abandoned
    /// beside its replacement — and no catalog is the answer until the first
    /// one arrives.
    /// </summary>
    public static string? Find(string shootingFolder)
    {
        var folder = new DirectoryInfo(Path.Combine(shootingFolder, Name));

        // A missing folder is no catalog rather than an exception. Among several catalogs the
        // latest write wins, and ties fall to enumeration order.
        return folder.Exists
            ? folder.EnumerateFiles("*.lrcat")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName
            : null;
    }

    /// <summary>
    /// Whether a shooting-folder-relative path is a file the card travels
    /// with: the catalog file directly in the catalog folder, and whatever
    /// lies inside a catalog's .lrcat-data folder or its Smart Previews
    /// database. Anything else the catalog folder holds stays out.
    /// </summary>
    public static bool Travels(string relativePath)
    {
        var parts = relativePath.Split('/', '\\');

        // A bare "Lightroom" path, or anything outside the folder, never travels.
        if (parts.Length < 2 || !string.Equals(parts[0], Name, StringComparison.OrdinalIgnoreCase))
            return false;

        var file = parts[1];

        // Two segments means a file directly in the folder, which must be the catalog itself.
        // Deeper paths travel only when their first subfolder is a .lrcat-data or Smart Previews
        // bundle, so "Lightroom/Replaced/x.lrcat" stays out.
        return parts.Length == 2
            ? file.EndsWith(".lrcat", StringComparison.OrdinalIgnoreCase)
            : file.EndsWith(".lrcat-data", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(" Smart Previews.lrdata", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether this file name is one of a catalog's journal pair — the only
    /// Lightroom files that never carry this app's touch stamp, so the
    /// check that a file holds a file they can read skips them.
    /// </summary>
    public static bool IsJournal(string fileName) =>
        fileName.EndsWith(".lrcat-wal", StringComparison.OrdinalIgnoreCase)
        || fileName.EndsWith(".lrcat-shm", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a shooting-folder-relative path is the catalog itself — its
    /// own file, and in no subfolder of this folder.
    /// </summary>
    public static bool IsCatalog(string relativePath)
    {
        var parts = relativePath.Split('/', '\\');

        // Exactly two segments keeps catalogs inside subfolders such as Replaced from counting.
        // The extension check is case-insensitive like the rest.
        return parts.Length == 2
            && string.Equals(parts[0], Name, StringComparison.OrdinalIgnoreCase)
            && parts[1].EndsWith(".lrcat", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether Lightroom has this shooting folder's catalog open: Lightroom
    /// keeps a `name.lrcat.lock` beside a catalog it holds, for as long as it
    /// holds it.
    /// </summary>
    public static bool IsOpen(string shootingFolder)
    {
        var folder = Path.Combine(shootingFolder, Name);

        // Any lock file at all counts, whichever catalog it belongs to.
        return Directory.Exists(folder)
            && Directory.EnumerateFiles(folder, "*.lrcat.lock").Any();
    }
}
