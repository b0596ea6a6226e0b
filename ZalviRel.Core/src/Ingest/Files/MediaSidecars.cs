/*
 * Finds XMP and ACR sidecar files on disk beside a media file, trying two naming patterns, and
 * derives the name a sidecar should take next to differently named media.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZalviRel.Core.Ingest.Files;

public static class MediaSidecars
{
    public const string XmpExtension = ".xmp";
    public const string CameraRawExtension = ".acr";

    public static IReadOnlyList<string> Extensions { get; } = [XmpExtension, CameraRawExtension];

    public static string? FindXmp(string mediaPath) => Find(mediaPath, XmpExtension);

    public static string? Find(string mediaPath, string extension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaPath);

        // Tries the replaced extension first, e.g. IMG_1.CR3 gives IMG_1.xmp, then the appended
        // form IMG_1.CR3.xmp; the first that exists wins.
        var caseA = Path.ChangeExtension(mediaPath, extension);
        if (File.Exists(caseA)) return caseA;

        var caseB = mediaPath + extension;
        return File.Exists(caseB) ? caseB : null;
    }

    public static IReadOnlyList<string> FindAll(string mediaPath)
    {
        var found = new List<string>();
        // Results follow Extensions order, XMP before ACR, and extensions with no file are
        // dropped.
        found.AddRange(Extensions.Select(extension => Find(mediaPath, extension)).OfType<string>());
        return found.AsReadOnly();
    }

    public static IReadOnlyList<string> WithSidecars(string mediaPath)
    {
        return
        [
            mediaPath,
            .. FindAll(mediaPath)
        ];
    }

    public static string NameBeside(string mediaName, string sidecarPath)
    {
        // E.g. media A.jpg with sidecar x/B.CR3.xmp gives A.xmp; only the sidecar's last extension
        // carries over.
        return Path.ChangeExtension(mediaName, Path.GetExtension(sidecarPath));
    }

    public static IncomingSidecar Incoming(string sidecarPath)
    {
        return new IncomingSidecar(Path.GetExtension(sidecarPath), sidecarPath);
    }
}
