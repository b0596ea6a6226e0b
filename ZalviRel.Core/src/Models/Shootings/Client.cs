namespace ZalviRel.Core.Models.Shootings;
/// <summary>
/// A company, or a person — the two cases share every fact about a client:
/// they work for, or sit with, the photographers, and they appear in the same
/// relationships. Only <see cref="Name"/> is required; contact details are
/// optional extras that a headless CLI daemon may never have occasion to fill in.
/// </summary>
/// <remarks>
/// A General entity: one client can have any number of projects, and shootings, over
/// its lifetime.
/// </remarks>
public class Client : BaseType, ISoftDeletable
{
    /// <summary>
    /// The only required field; every other one may stay empty.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>True for a company, false for an individual. Decides how the caller may
    /// choose to present the row; nothing else keys off it.</summary>
    public bool Commercial { get; set; } = false;

    /// <summary>
    /// Optional and never checked, so it may be null on any client.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>Free text — who at the company to ask, what corporate network needs.</summary>
    public string? Notes { get; set; }

    /// <summary>Cleared by a person who no longer picks this client for new work, without
    /// touching any job already recorded against it.</summary>
    public bool Active { get; set; } = true;

    // ISoftDeletable — see Project for the KnowledgeStore cross-reference.
    public DateTime? DeletedAt { get; set; }
}
