using System;

using ZalviRel.Core.Enums;

namespace ZalviRel.Core.Catalog;

/// <summary>
/// Result records returned by catalog operations, grouped so callers reach them as
/// CatalogResults.KnownLocation and CatalogResults.ReturningContent.
/// </summary>
public static class CatalogResults
{
    /// <summary>
    /// A file the user manually relocated between catalog moves. Its known
    /// path is whitelisted through the allowed roots for the next relink.
    /// </summary>
    public sealed record KnownLocation(
        string ContentHash, Guid AssetId, Guid? ShootingId, string? ShootingTitle);

    /// <summary>
    /// A stable (content-hash) cloud source over an "unmatched" need. The
    /// same content is usually returning, possibly to a different shooting
    /// — surfaced for a user decision, never an auto-link.
    /// </summary>
    public sealed record ReturningContent(
        string ContentHash, Guid? AssetId, string FileName, DateTime At);
}
