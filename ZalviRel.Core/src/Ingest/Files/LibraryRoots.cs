namespace ZalviRel.Core.Ingest.Files;

/// <summary>
/// The library's roots: the primary one first, then the extra roots. A relative path belongs to
/// the first root that holds its file; a file that is in none of them is placed under the primary
/// root.
/// </summary>
public static class LibraryRoots
{
    /// <summary>The root that holds <paramref name="relativePath"/>.</summary>
    public static string Holding(IReadOnlyList<string> roots, string relativePath) =>
        roots.FirstOrDefault(root => File.Exists(Join(root, relativePath))) ?? roots[0];

    /// <summary>The full path of <paramref name="relativePath"/> under the root that holds it.</summary>
    public static string Combine(IReadOnlyList<string> roots, string relativePath) =>
        Join(Holding(roots, relativePath), relativePath);

    /// <summary>The root that holds the first of the paths that one of the roots holds.</summary>
    public static string Of(IReadOnlyList<string> roots, IEnumerable<string?> relativePaths) =>
        relativePaths.OfType<string>()
            .Select(path => roots.FirstOrDefault(root => File.Exists(Join(root, path))))
            .FirstOrDefault(root => root is not null) ?? roots[0];

    /// <summary>Whether two paths name the same folder, whatever their separators, trailing
    /// separators or, on Windows and macOS, letter case.</summary>
    public static bool PathsMatch(string first, string second) =>
        string.Equals(Normalize(first), Normalize(second),
            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));

    private static string Join(string root, string relativePath) =>
        Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
}
