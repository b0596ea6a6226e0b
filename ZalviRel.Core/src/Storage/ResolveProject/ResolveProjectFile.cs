namespace ZalviRel.Core.Storage.ResolveProject;

using System.Globalization;
using System.IO;

/// <summary>
/// The .drp Resolve-project file: what it is in a shoot's Resolve folder,
/// where it travels in a bundle, and before it is overwritten.
/// </summary>
public static class ResolveProjectFile
{
    /// <summary>
    /// The folder name a Resolve project lives in.
    /// </summary>
    public const string FolderName = "Resolve";

    /// <summary>The extension Resolve projects carry.</summary>
    public const string Extension = ".drp";

    /// <summary>Older versions of one project, kept beside it.</summary>
    public const string VersionsFolderName = ".versions";

    /// <summary>
    /// Whether a relative path (ingest form) is one of the shoot's top-level
    /// Resolve project files.
    /// </summary>
    public static bool IsProjectFile(string relativePath)
    {
        // Both separators count, so "Resolve\\Cut.drp" and "Resolve/Cut.drp" match alike; exactly
        // two parts means a .drp nested deeper, such as under .versions, is not a project file.
        var parts = relativePath.Split('/', '\\');
        return parts.Length == 2
            && string.Equals(parts[0], FolderName, StringComparison.OrdinalIgnoreCase)
            && parts[1].EndsWith(Extension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets a project file's shoot-relative path in a project bundle:
    /// "Resolve/{name}.drp" in ingest form.
    /// </summary>
    /// <param name="projectName">The Resolve project name.</param>
    public static string RelativePathOf(string projectName)
        => FolderName + "/" + projectName + Extension;

    /// <summary>
    /// Gets where an older version of the project lands before a pull
    /// overwrites it: the .versions folder beside it, stamped.
    /// </summary>
    /// <param name="projectFilePath">The project file on disk.</param>
    /// <param name="now">The moment to stamp (UTC).</param>
    public static string VersionCopyPath(string projectFilePath, DateTime now)
    {
        // CreateDirectory makes the .versions folder when it is missing and does nothing when it
        // exists, so callers may copy straight to the returned path.
        var folder = Directory.CreateDirectory(
            Path.Combine(Path.GetDirectoryName(projectFilePath)!, VersionsFolderName)).FullName;
        // Invariant culture keeps the stamp digits and separators fixed; milliseconds keep two
        // pulls within one second apart, e.g. "Cut_20240102-030405-006.drp".
        var stamped = string.Create(
            CultureInfo.InvariantCulture,
            $"{Path.GetFileNameWithoutExtension(projectFilePath)}_{now:yyyyMMdd-HHmmss-fff}{Extension}");
        return Path.Combine(folder, stamped);
    }
}
