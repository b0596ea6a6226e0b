namespace ZalviRel.Core.Configuration;

using System.Globalization;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;

/// <summary>
/// The runtime settings that drive on-disk library placement from the configuration screen:
/// how a stored file is named and which folder a shooting lives in. Centralised here so the
/// ingest hot loop and every caller that creates a shooting read the same names for the same
/// stored values, and an absent or blank setting keeps the historical built-in layout.
/// </summary>
public static class LibraryNaming
{
    public const string FileNamePatternSettingKey = "LibraryFileNamePattern";
    public const string FolderPatternSettingKey = "LibraryFolderPattern";

    /// <summary>
    /// Only this many leading characters of the content hash reach a name; a shorter hash is used
    /// whole.
    /// </summary>
    private const int ShortHashLength = 8;

    /// <summary>
    /// Names one stored photo from the configured pattern, keeping the original extension.
    /// </summary>
    public static string ExpandFileName(
        string pattern,
        string originalFileName,
        DateTime capturedAt,
        string? clientName,
        string? shootingTitle,
        string contentHash)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(originalFileName);

        // The extension is taken off first and added back after sanitizing, so a pattern can never
        // change the file type.
        var original = Path.GetFileNameWithoutExtension(originalFileName);
        var name = Substitute(pattern, original, capturedAt, clientName, shootingTitle, contentHash);
        // Substituted client and shooting titles can hold characters unfit for a file name, so the
        // whole result is sanitized as one segment.
        var safe = LibraryPathBuilder.SanitizeSegment(name);
        return safe + Path.GetExtension(originalFileName);
    }

    /// <summary>
    /// Folder for a shooting built from its configured pattern. Unlike file names it admits
    /// path separators, so a pattern like "{client}/{date}/{shooting}" lays out one directory
    /// per client and day. An empty pattern reproduces the historical Clients/.../Shooting
    /// layout through LibraryPathBuilder, keeping the two in agreement by construction.
    /// </summary>
    public static string ShootingFolder(Shooting shooting, string folderPattern)
    {
        ArgumentNullException.ThrowIfNull(shooting);

        var client = shooting.Client?.Name ?? shooting.Project?.Client?.Name;
        // A shooting with no production date takes today's date, so its folder name depends on the
        // day it is rendered.
        var when = shooting.ProductionDate ?? DateTime.Today;

        if (!string.IsNullOrWhiteSpace(folderPattern))
        {
            // Splitting on "/" only, with empty and blank parts dropped, means "a//b" or " / "
            // produce no empty directory levels.
            var segments = Substitute(folderPattern, original: string.Empty, when, client?.Replace('/', '_'), shooting.Title?.Replace('/', '_'), contentHash: string.Empty)
                .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            var folder = string.Join('/', segments.Select((segment, index) =>
                // The shooting's own folder keeps its uniquifying suffix however the pattern
                // spells it — {shooting}, {date}, {client} must never be able to name two
                // different shootings the same.
                index == segments.Length - 1
                    ? LibraryPathBuilder.SanitizeShootingSegment(segment, shooting.Kind)
                    : LibraryPathBuilder.SanitizeSegment(segment)));

            // A pattern that sanitizes down to nothing falls through to the built-in layout rather
            // than returning an empty folder.
            if (folder.Length > 0) return folder;
        }

        return LibraryPathBuilder
            .BuildShootingFolder(string.Empty, client, when, shooting.Title, shooting.Kind)
            .Replace('\\', '/');
    }

    /// <summary>
    /// Where a shooting already stored in the library lives: the folder the files were actually
    /// written into, read back from their paths. Falls through to the pattern rendering only
    /// for a shooting with no files of its own.
    /// </summary>
    public static string ShootingFolder(IReadOnlyList<Asset> shootingAssets, Shooting shooting, string folderPattern)
    {
        ArgumentNullException.ThrowIfNull(shootingAssets);
        // Folders come from the stored files first, so changing the pattern later does not move a
        // shooting that already has files.
        var anchored = LibraryPathBuilder.AnchorFolder(shootingAssets);
        return anchored is { Length: > 0 } ? anchored : ShootingFolder(shooting, folderPattern);
    }

    private static string Substitute(string pattern, string original, DateTime timestamp, string? clientName, string? shootingTitle, string contentHash)
    {
        var hash = contentHash.Length > ShortHashLength ? contentHash[..ShortHashLength] : contentHash;

        // Placeholders match case-insensitively, so "{Date}" and "{DATE}" work too. A null client
        // becomes "Private", while a null title replaces "{shooting}" with nothing.
        return pattern
            .Replace("{original}", original, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", timestamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", timestamp.ToString("HHmmss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{client}", clientName ?? "Private", StringComparison.OrdinalIgnoreCase)
            .Replace("{shooting}", shootingTitle, StringComparison.OrdinalIgnoreCase)
            .Replace("{hash}", hash, StringComparison.OrdinalIgnoreCase);
    }
}
