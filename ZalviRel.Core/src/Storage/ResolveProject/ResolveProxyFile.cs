namespace ZalviRel.Core.Storage.ResolveProject;

using System.IO;

/// <summary>
/// The proxy bundle: each clip's Resolve proxy as a .mov under a Proxies
/// folder that mirrors the clip's place in the shoot's Footage.
/// </summary>
public static class ResolveProxyFile
{
    /// <summary>The folder a proxy bundle holds.</summary>
    public const string FolderName = "Proxies";

    /// <summary>The extension proxies carry.</summary>
    public const string Extension = ".mov";

    /// <summary>
    /// Gets a clip proxy's shoot-relative path in the bundle: the Footage
    /// relative path plus ".mov" ("Proxies/ClipA/A001.mov" for
    /// "ClipA/A001.braw").
    /// </summary>
    /// <param name="clipPathInShoot">The clip's path under the shoot's Footage folder.</param>
    public static string RelativePathOf(string clipPathInShoot)
        => FolderName + "/" + clipPathInShoot.Replace('\\', '/') + Extension;

    /// <summary>
    /// Gets the clip's path relative to the Footage folder, or null when the
    /// path doesn't lie under the Footage folder. Compared in ingest form.
    /// </summary>
    /// <param name="shootRelativeFolder">The Footage folder, shoot-relative.</param>
    /// <param name="assetRelativePath">The clip, shoot-relative.</param>
    public static string? ClipPathInShoot(string shootRelativeFolder, string assetRelativePath)
    {
        // Both sides are turned to '/' first so mixed separators compare alike; the result is
        // turned back because GetRelativePath answers with the OS separator.
        var relative = Path.GetRelativePath(
            shootRelativeFolder.Replace('\\', '/'),
            assetRelativePath.Replace('\\', '/')).Replace('\\', '/');
        // A leading "..", a bare "..", or a rooted result all mean the clip lies outside the
        // Footage folder. A clip equal to the folder itself comes back as ".".
        return relative.StartsWith("../", StringComparison.Ordinal)
            || relative == ".."
            || Path.IsPathRooted(relative) ? null : relative;
    }

    /// <summary>
    /// Gets the proxy's path under the shoot folder (OS form).
    /// </summary>
    /// <param name="shootFolder">The shoot folder on disk.</param>
    /// <param name="clipPathInShoot">The clip's path under the Footage folder.</param>
    public static string PathOf(string shootFolder, string clipPathInShoot)
        => Path.Combine(shootFolder, RelativePathOf(clipPathInShoot).Replace('/', Path.DirectorySeparatorChar));
}
