using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.Ingest.Shootings;

/// <summary>
/// Decides which kind of shooting an asset belongs in and finds or creates that sibling shooting.
/// </summary>
internal static class ShootingSiblings
{
    /// <summary>
    /// The kind of shooting an asset belongs to. Video or audio filed under a photo shooting
    /// belongs in a video shooting; otherwise the target's kind stands.
    /// </summary>
    public static ShootingKind KindFor(ShootingKind target, AssetMediaType mediaType)
    {
        if (target == ShootingKind.Photo && mediaType != AssetMediaType.Photo)
            return ShootingKind.Video;

        return target;
    }

    /// <summary>
    /// The shooting an asset belongs in. A shooting holds exactly one kind, so an
    /// asset of another kind gets the sibling of its shooting — same client, project,
    /// title and date — created if it is not there already. An unsorted target is
    /// never split.
    /// </summary>
    public static async Task<Shooting> EnsureAsync(
        IShootingRepository shootings,
        Shooting origin,
        ShootingKind kind,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(shootings);
        ArgumentNullException.ThrowIfNull(origin);

        // The unsorted catch-all is returned as is even when the kind differs, so it is never
        // split into siblings.
        if (origin.Kind == ShootingKind.Unsorted || origin.Kind == kind)
            return origin;

        // A shooting without its own client takes its project's client, so a sibling that inherits
        // the client through the project still matches.
        var clientId = origin.ClientId ?? origin.Project?.ClientId;

        // The query is only narrowed by client, project and date; title and kind are checked here,
        // with an ordinal title match. Ordering by identifier makes the same sibling win every
        // time when there are duplicates.
        var existing = (await shootings.QueryAsync(
                clientId,
                origin.ProjectId,
                origin.ProductionDate,
                origin.ProductionDate,
                cancellationToken))
            .Where(candidate =>
                candidate.Kind == kind &&
                string.Equals(candidate.Title, origin.Title, StringComparison.Ordinal) &&
                candidate.ProjectId == origin.ProjectId &&
                (candidate.ClientId ?? candidate.Project?.ClientId) == clientId &&
                candidate.ProductionDate == origin.ProductionDate)
            .OrderBy(candidate => candidate.Id)
            .FirstOrDefault();
        if (existing is not null)
            return existing;

        // The copy keeps the origin's own ClientId, which may be null, rather than the client
        // resolved from the project.
        var created = new Shooting
        {
            Title = origin.Title,
            Description = origin.Description,
            Location = origin.Location,
            ProductionDate = origin.ProductionDate,
            ClientId = origin.ClientId,
            ProjectId = origin.ProjectId,
            Kind = kind
        };

        await shootings.AddAsync(created, cancellationToken);
        // The sibling is read back so the caller gets it as stored; if the read finds nothing, the
        // object just added is returned instead.
        return await shootings.GetByIdAsync(created.Id, cancellationToken) ?? created;
    }
}
