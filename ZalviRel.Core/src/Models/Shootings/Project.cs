namespace ZalviRel.Core.Models.Shootings;

/// <summary>
/// Job metadata: the promoted core columns plus a free-form
/// properties bag. A project may have a <see cref="Client"/>, but need not — not
/// every shooting is paid work.
/// </summary>
public class Project : BaseType, ISoftDeletable
{
    /// <summary>Optional — a project with no client is ordinary and expected. (Was
    /// required, carried over from the pre-General schema.)</summary>
    public Guid? ClientId { get; set; }
    /// <summary>
    /// Null whenever ClientId is null, so code reading Client must handle a project that has none.
    /// </summary>
    public Client? Client { get; set; }

    /// <summary>
    /// Required; the only field every project must have.
    /// </summary>
    public required string Title { get; set; }

    /// <summary>
    /// Optional free text.
    /// </summary>
    public string? Description { get; set; }

    // ISoftDeletable. ALIGNMENT with the KnowledgeStore tables these will
    // one day share: KnowledgeStore's entity graph config is the model to follow —
    // `DeletedAt timestamptz NULL` here maps to its canonical `deleted_at` / `Column()`,
    // and an ISoftDeletable derived class's query filter to its
    // `AddAbstractTypeSoftDeleteFilters` (an unconditional `deleted_at IS NULL`, with no
    // opt-out). Implement this as a global query filter in OnModelCreating from day one
    // (SoftDelete.Filter), so including a deleted project is the explicit, visible
    // exception (EndpointsProjects' description edits) rather than something every
    // caller must remember to exclude — the same invariant KnowledgeStore documents for
    // recycled rows.
    public DateTime? DeletedAt { get; set; }
}
