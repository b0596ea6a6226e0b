using System.ComponentModel.DataAnnotations.Schema;
using ZalviRel.Core.Enums;

namespace ZalviRel.Core.Models.Shootings;

/// <summary>
/// One coherent capture session: bounded in time and place, always
/// inside a <see cref="Project"/>. This prototype decides from a single capture path;
/// the design-later signals below are explicitly unused until then.
/// </summary>
public class Shooting : BaseType, ISoftDeletable
{
    /// <summary>
    /// Both pairs are nullable, so a shooting may be stored without a project or a client even
    /// though it normally belongs to a project.
    /// </summary>
    public Guid? ProjectId { get; set; }
    public Project? Project { get; set; }
    public Guid? ClientId { get; set; }
    public Client? Client { get; set; }

    /// <summary>
    /// Required, like Project.Title.
    /// </summary>
    public required string Title { get; set; }

    /// <summary>
    /// Optional and free text; nothing uses them as keys.
    /// </summary>
    public string? Description { get; set; }
    public string? Location { get; set; }

    /// <summary>When the shoot happened — the shoot day, as the client thinks of it.
    /// UTC, nullable because a shooting can be recorded before the day is settled.
    /// Deliberately distinct from <see cref="BaseType.CreatedAt"/>, which is when this
    /// row was first inserted: a shooting can be entered weeks (or years, for historical
    /// work) after it actually happened, and sorting or filtering by "when was this shot?"
    /// must not be blurred with "when did we start tracking it?" — both questions are
    /// asked of this table.</summary>
    public DateTime? ProductionDate { get; set; }

    /// <summary>When the files must be with the client. UTC, nullable — many shootings
    /// have a production date but no agreed due date yet. Metadata only, displayed
    /// alongside budget fields: nothing is enforced or scheduled against it yet.</summary>
    public DateTime? DueDate { get; set; }

    /// <summary>When the finished edit was actually delivered, or null while it is still
    /// outstanding. Orthogonal to
    /// <see cref="BaseType.ArchivedAt"/>, which is the supersede axis — a shooting can be
    /// delivered and still the current version of its contents.</summary>
    public DateTime? DeliveredAt { get; set; }

    /// <summary>The kind of shooting.</summary>
    public ShootingKind Kind { get; set; }

    /// <summary>Where the shooting is in its work; ShootingLifecycle guards the moves.</summary>
    public ShootingState State { get; set; }

    /// <summary>The project's catch-all shooting for material not sorted into a named one.</summary>
    public bool IsGeneral { get; set; }

    /// <summary>
    /// Which vendor owns this shooting for editing. Derived from the clocking
    /// host using first-party host identity, not a <c>users</c> account — this prototype has no
    /// operator identity concept. Stored as the owning host's id and that vendor's display name
    /// (operators may relabel vendors), so the owner survives a label change without a redundant
    /// join. Every column is null while no operator holds the lock.
    /// </summary>
    public Guid? EditingLockOwner { get; set; }
    /// <summary>
    /// Set and cleared together with EditingLockOwner; null whenever the lock is not held.
    /// </summary>
    public string? EditingLockOwnerName { get; set; }
    /// <summary>
    /// When this lock was taken; EditingLockRenewedAt is the separate proof that the holder is
    /// still there.
    /// </summary>
    public DateTime? EditingLockAcquiredAt { get; set; }

    /// <summary>
    /// This instance's host id — the <i>instance</i>, not the vendor the lock displays as
    /// (<see cref="EditingLockOwner"/>). This is what lets two operators who happen to be the
    /// same vendor still tell their own locks apart: they compare a <i>person</i>,
    /// where every check used to compare only their vendor.
    /// </summary>
    public Guid? EditingLockHostId { get; set; }

    /// <summary>
    /// When the holding operator last confirmed the lock, while it is held — renewal was
    /// invisible to a single Hub, and every mode the Hub is yet to reach with multi-Hub
    /// discovery is shared.
    /// </summary>
    /// <remarks>
    /// Deliberately not <see cref="BaseType.UpdatedAt"/>. That column means "when this
    /// member-supplied state last changed", and ingest relies on it for exactly that —
    /// "is this shooting stale", which no progress or claim operation may be able to make
    /// true. Renewal is the opposite of that: it changes nothing but its own proof of life,
    /// and it must keep firing no matter how often — clock skew across machines can put a
    /// renewal's stamp <i>before</i> a progress stamp already written, and a renewal that
    /// silently refuses when that happens is what an earlier build called "frozen".
    /// So: nullable, an unkeyed column rather than an event, and never sequence-stamped —
    /// recovery after losing one update is routine,
    /// and a sequence would force every <see cref="SoftDelete"/> site to opt in by hand.
    /// </remarks>
    public DateTime? EditingLockRenewedAt { get; set; }

    /// <summary>
    /// The most recently completed backup boundary this Hub accepted for this shooting. The
    /// time is when the source said the run happened, not when this Hub received the report.
    /// Not yet a multi-computer archive-backup attestation.
    /// </summary>
    [NotMapped]
    public DateTime? LastBackupAt { get; set; }

    /// <summary>Latest completed drive backup this Hub accepted at the boundary.</summary>
    [NotMapped]
    public DateTime? LastDriveBackupAt { get; set; }

    /// <summary>
    /// A project-management fact, not archive media custody.
    /// An operator may still tell the truth correctly:
    /// Media Ruled-Out can mean "none of the media files are used".
    /// </summary>
    public DateTime? MediaPublishedAt { get; set; }

    /// <summary>Independent FTS2 render outcome.</summary>
    public DateTime? LightroomBackedUpAt { get; set; }

    /// <summary>Corporate FTS3 render outcome.</summary>
    public DateTime? ResolveBackedUpAt { get; set; }

    /// <summary>
    /// Uninterpreted by ingest. A vendor, or a vendor's client, may ask procedure questions
    /// of her archive. Stamped by the Hub when someone confirms that lawful copies
    /// have left that vendor's installation.
    /// </summary>
    public DateTime? DeletedAt { get; set; }
}
