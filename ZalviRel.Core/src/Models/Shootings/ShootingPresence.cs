using ZalviRel.Core.Models.Hosts;

namespace ZalviRel.Core.Models.Shootings;

/// <summary>
/// <i>Which</i> shootings a host currently clocks. Its own relation
/// rather than the previous single <c>CurrentShootingId</c> column, so switching shootings is
/// leaving one row and arriving at another rather than an overwrite that forgets where the
/// host was.
/// </summary>
/// <remarks>
/// Deliberately not <see cref="Hosts.CatalogHost"/>'s own table: this is a relationship
/// <i>between</i> a host and a shooting, so it belongs to neither, and putting it on the host
/// would force the shootings model into the catalog-database entity every Catalog
/// shares a name with — there would be no way to ask the file which shootings it has ever held
/// custody of (<c>ArchiveCustodyRepository.ShootingsWhose*</c>, which a host's departure needs).
/// </remarks>
public class ShootingPresence
{
    /// <summary>
    /// The host and shooting ids together name one presence row; leaving a shooting removes its row
    /// and the other rows are kept.
    /// </summary>
    public Guid HostId { get; set; }
    /// <summary>
    /// Null-forgiving navigations stay null until they are loaded, so reading them on an untracked
    /// row throws.
    /// </summary>
    public CatalogHost Host { get; set; } = null!;

    /// <summary>
    /// With HostId this identifies one presence, so a host can be at more than one shooting at
    /// once.
    /// </summary>
    public Guid ShootingId { get; set; }
    /// <summary>
    /// Same load rule as Host.
    /// </summary>
    public Shooting Shooting { get; set; } = null!;

    /// <summary>When the host last confirmed itself here — arriving or finding nothing changed.
    /// This is what <i>ages the clock mark out</i>, and it never compops its own write count: a
    /// host standing at a shooting for an afternoon stamps this again and again, and a sequence
    /// bumped by every confirmation would answer "did anything change since you last read this"
    /// with "yes" for every mark, forever.</summary>
    public DateTime UpdatedAt { get; set; }
}
