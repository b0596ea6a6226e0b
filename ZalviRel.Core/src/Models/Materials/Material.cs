using ZalviRel.Core.Enums.Materials;

namespace ZalviRel.Core.Models.Materials;

/// <summary>
/// One file captured at the shop rather than recovered from media (MATERIALS-AND-LOGS,
/// SHOP-FOLDERS). A material records that this machine saw a file — where it came from,
/// what its bytes hashed to, and where it was put aside.
///
/// The hash is the proof. See <c>MaterialCapture</c> in
/// <c>ZalviRel.Core.Shop.MaterialCapture</c> for why a copy is trusted rather than assumed.
/// </summary>
public class Material
{
    /// <summary>
    /// A plain Guid with no BaseType, so soft delete here depends only on TrashedAt.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// What sort of material was captured; defaults to the enum's first value when never set.
    /// </summary>
    public MaterialKind Kind { get; set; }

    /// <summary>Name only, never the path — the same rule <c>RejectRecord</c> keeps and for the
    /// same reason: the path identifies a machine more closely than a person needs it to.</summary>
    public required string FileName { get; set; }

    /// <summary>The file's bytes at capture — the proof, and the name on disk at rest.</summary>
    public required string ContentHash { get; set; }

    /// <summary>
    /// Recorded at capture together with ContentHash.
    /// </summary>
    public long SizeBytes { get; set; }

    /// <summary>
    /// When this machine captured the file; separate from TrashedAt.
    /// </summary>
    public DateTime AddedAt { get; set; }

    /// <summary>Cleared materials leave the screen but stay recorded — this column is the sole
    /// reason the table reads "soft-deleted" rather than "deleted".</summary>
    public DateTime? TrashedAt { get; set; }
}
