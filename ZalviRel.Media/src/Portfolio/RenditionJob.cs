using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Media.Portfolio;

/// <summary>One asset to render renditions for.</summary>
internal readonly record struct RenditionJob(
    string ContentHash,
    string RelativePath,
    StorageLocation StorageLocation,
    bool Watermark = false,
    // Regenerating a look preview must not overwrite the asset's own
    // (watermarkless) full-size rendition at the same content-hash key.
    bool IncludeFullSize = true,
    // Null = FileSystem storage (no archive-target concept).
    Guid? ArchiveTargetId = null,
    bool IsVideo = false,
    bool FromLook = false);
