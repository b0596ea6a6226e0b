namespace ZalviRel.Editors.Materials;

/// <summary>
/// Mirrors a LUT folder into the <c>ingest.studio</c> folder under a LUT root, file for file.
/// </summary>
/// <remarks>
/// Files are compared by content, not by modification time: a file whose content already
/// matches is left alone, and files the source no longer has are removed.
/// </remarks>
public static class LutFolder
{
    /// <summary>
    /// Makes the copy, when there is a LUT root to make it in.
    /// </summary>
    /// <returns>
    /// Whether anything in it was moved: a file written or removed, not the folder having
    /// been made.
    /// </returns>
    public static bool Mirror(string sourceFolder, string lutRoot)
    {
        // No LUT root means nothing to mirror into; the target folder is not created.
        if (lutRoot is null || !Directory.Exists(lutRoot))
            return false;

        var target = Path.Combine(lutRoot, "ingest.studio");
        // A missing source folder counts as an empty one; with nothing to copy and no copy yet,
        // no folder is made.
        var master = Directory.Exists(sourceFolder)
            ? Directory.GetFiles(sourceFolder)
            : [];
        // Also keeps an empty or missing source from creating the folder; an existing copy is
        // still emptied below.
        if (master.Length == 0 && !Directory.Exists(target))
            return false;
        Directory.CreateDirectory(target);

        var moved = false;
        // Case-insensitive, so names differing only in case count as the same file when finding
        // stale copies.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (var file in master)
        {
            var name = Path.GetFileName(file);
            names.Add(name);
            var destination = Path.Combine(target, name);
            // Skipping equal files keeps their timestamps and avoids a needless write.
            if (File.Exists(destination) && SameContent(file, destination))
                continue;
            // Overwrite replaces a copy whose content differs.
            File.Copy(file, destination, overwrite: true);
            moved = true;
        }

        // Files the source no longer has are removed from the copy.
        foreach (var stale in Directory.EnumerateFiles(target)
                     .Where(path => !names.Contains(Path.GetFileName(path)))
                     .ToList())
        {
            File.Delete(stale);
            moved = true;
        }
        return moved;
    }

    /// <summary>
    /// Whether two files are what one would be if the other were copied onto it.
    /// </summary>
    private static bool SameContent(string left, string right)
    {
        // Different lengths settle it without reading either file; equal lengths read both fully
        // into memory.
        if (new FileInfo(left).Length != new FileInfo(right).Length)
            return false;
        return File.ReadAllBytes(left).AsSpan().SequenceEqual(File.ReadAllBytes(right));
    }
}
