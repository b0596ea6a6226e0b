/*
 * Immutable value describing one proxy job; ArchiveTargetId defaults to null.
 */
using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Media.Videos;

internal readonly record struct ProxyJob(
    string ContentHash,
    string RelativePath,
    StorageLocation StorageLocation,
    Guid? ArchiveTargetId = null);
