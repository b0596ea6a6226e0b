using System.Globalization;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Core.Configuration;

/// <summary>
/// The library's built-in folder layout, Clients/{client}/{date} {shooting}, and the rules that
/// keep names fit for every file system the library may live on.
/// </summary>
public static class LibraryPathBuilder
{
    public const string ClientsFolder = "Clients";

    private static readonly char[] Invalid =
        [.. Path.GetInvalidFileNameChars(), '<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>One folder or file name: separators and characters Windows refuses become '_',
    /// trailing dots and spaces are cut, and an empty result becomes "_".</summary>
    public static string SanitizeSegment(string segment)
    {
        var chars = segment.Select(c => Invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray();
        var cleaned = new string(chars).Trim().TrimEnd('.', ' ');
        return cleaned.Length == 0 ? "_" : cleaned;
    }

    /// <summary>The shooting's own folder: sanitized, with its kind added for any kind other than
    /// Photo, so a video or unsorted shooting never shares a folder with a photo shooting.</summary>
    public static string SanitizeShootingSegment(string segment, ShootingKind kind) =>
        SanitizeSegment(kind == ShootingKind.Photo ? segment : $"{segment} ({kind})");

    /// <summary>The built-in folder of a shooting under <paramref name="root"/>.</summary>
    public static string BuildShootingFolder(string root, string? clientName, DateTime date, string title,
        ShootingKind kind = ShootingKind.Photo) =>
        Path.Combine(root, ClientsFolder, SanitizeSegment(clientName ?? "Private"),
            SanitizeShootingSegment($"{date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} {title}".Trim(), kind));

    /// <summary>The folder the shooting's files were written into, read from the first stored
    /// path ('/'-separated, empty at the library root); null when no asset has a path.</summary>
    public static string? AnchorFolder(IReadOnlyList<Asset> shootingAssets)
    {
        var path = shootingAssets.Select(asset => asset.RelativePath).FirstOrDefault(p => !string.IsNullOrEmpty(p));
        if (path is null) return null;
        var lastSeparator = path.Replace('\\', '/').LastIndexOf('/');
        return lastSeparator < 0 ? string.Empty : path[..lastSeparator].Replace('\\', '/');
    }

    /// <summary>Where a shooting lives relative to the library root, '/'-separated: where its
    /// files are, or the built-in layout for a shooting with none.</summary>
    public static string ShootingRelativeFolder(IReadOnlyList<Asset> shootingAssets, Shooting shooting) =>
        AnchorFolder(shootingAssets)
        ?? BuildShootingFolder(string.Empty, shooting.Client?.Name ?? shooting.Project?.Client?.Name,
            shooting.ProductionDate ?? DateTime.Today, shooting.Title, shooting.Kind).Replace('\\', '/');

    /// <summary>The name itself when <paramref name="exists"/> says it is free, else the first
    /// free "name (n).ext" from n = 2.</summary>
    public static string MakeUniqueFileName(string fileName, Func<string, bool> exists)
    {
        if (!exists(fileName)) return fileName;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} ({n}){extension}";
            if (!exists(candidate)) return candidate;
        }
    }
}
