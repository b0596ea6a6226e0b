/*
 * Sorts files into photo, video or audio purely by extension, matched against fixed sets that
 * ignore case, and separately reports whether a file is a raw camera photo. Anything without a
 * listed extension is left unclassified as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Ingest.Files;

public static class MediaFileTypes
{
    private static readonly HashSet<string> ProcessedPhotoExtensions =
    new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".heic", ".heif", ".tif", ".tiff", ".webp", ".avif"
    };

    private static readonly HashSet<string> RawPhotoExtensions =
    new(StringComparer.OrdinalIgnoreCase)
    {
        ".cr2", ".cr3", ".nef", ".nrw", ".arw", ".sr2", ".raf", ".dng", ".orf",
        ".rw2", ".pef", ".srw", ".x3f", ".3fr", ".iiq", ".gpr"
    };

    private static readonly HashSet<string> VideoExtensions =
    new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".m4v", ".avi", ".mts", ".m2ts", ".mxf", ".mkv", ".crm"
    };

    private static readonly HashSet<string> AudioExtensions =
    new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".aif", ".aiff", ".flac", ".mp3", ".m4a"
    };

    /// <summary>
    /// Joins the four sets in the order processed photo, raw photo, video, audio; no extension
    /// appears in more than one set, so the list has no repeats.
    /// </summary>
    public static IReadOnlyList<string> AllExtensions { get; } =
    [
        .. ProcessedPhotoExtensions,
        .. RawPhotoExtensions,
        .. VideoExtensions,
        .. AudioExtensions
    ];

    public static AssetMediaType? Classify(string fileNameOrExtension)
    {
        // Accepts a bare extension or a full name, e.g. "IMG_01.CR3" yields ".CR3", which matches
        // ".cr3" regardless of case.
        var extension = Path.GetExtension(fileNameOrExtension);

        // Names with no extension, such as "README" or "photo.", are unclassified.
        if (extension.Length == 0) return null;

        // Raw and processed photos both map to Photo; only IsRawPhoto tells them apart.
        if (ProcessedPhotoExtensions.Contains(extension) ||
            RawPhotoExtensions.Contains(extension))
        {
            return AssetMediaType.Photo;
        }

        if (VideoExtensions.Contains(extension))
            return AssetMediaType.Video;

        if (AudioExtensions.Contains(extension))
            return AssetMediaType.Audio;

        // Unlisted extensions, including the sidecar ones such as .xmp, fall through to null.
        return null;
    }

    public static bool IsRawPhoto(string fileNameOrExtension)
    {
        string extension = Path.GetExtension(fileNameOrExtension);
        return extension.Length > 0 && RawPhotoExtensions.Contains(extension);
    }
}
