using ZalviRel.Core.Enums;

namespace ZalviRel.Core.Models.Collections;

/// <summary>
/// A selection of assets owned by a client and reached through its slug. Carries its
/// own soft delete.
/// </summary>
public class Collection : BaseType, ISoftDeletable
{
    /// <summary>
    /// Unique across every collection.
    /// </summary>
    public required string Slug { get; set; }

    /// <summary>
    /// Visibility, access code and expiry together decide who may open the collection through its
    /// slug.
    /// </summary>
    public CollectionVisibility Visibility { get; set; }
    public int SortOrder { get; set; }

    /// <summary>
    /// The client who owns the selection, if any.
    /// </summary>
    public Guid? ClientId { get; set; }

    /// <summary>
    /// The shooting this collection was opened for, if any.
    /// </summary>
    public Guid? ShootingId { get; set; }

    /// <summary>
    /// The picture shown for the selection as a whole, if one was chosen.
    /// </summary>
    public Guid? CoverItemId { get; set; }

    /// <summary>
    /// Null means no code is set; the expiry is only meaningful alongside a code.
    /// </summary>
    public string? AccessCode { get; set; }

    public DateTime? AccessCodeExpiresAt { get; set; }

    /// <summary>
    /// Download and watermark flags are per collection, not per item.
    /// </summary>
    public bool AllowZipDownload { get; set; }

    public bool Watermark { get; set; }

    /// <summary>
    /// When the client declared the selection finished; null while it is still open.
    /// </summary>
    public DateTime? ClientSubmittedAt { get; set; }

    /// <summary>The last time anyone opened it.</summary>
    public DateTime? LastOpenedAt { get; set; }

    public DateTime? LastDownloadedAt { get; set; }

    /// <summary>
    /// A valid slug is non-empty and holds only lowercase ASCII letters, digits and dashes.
    /// </summary>
    public static bool IsValidSlug(string slug) =>
        !string.IsNullOrEmpty(slug)
        && slug.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '-');

    /// <summary>
    /// A slug derived from the title, suffixed until no existing collection uses it.
    /// </summary>
    public static string UniqueSlug(string title, IReadOnlyList<Collection> existing)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(existing);

        // Lowercase ASCII letters and digits only: anything else becomes a dash.
        var baseSlug = new string(
            title.ToLowerInvariant()
                .Select(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) ? character : '-')
                .ToArray()).Trim('-');
        // Collapses runs of dashes one pass at a time, so "a   b" becomes "a-b" rather than
        // "a---b".
        while (baseSlug.Contains("--", StringComparison.Ordinal))
        {
            baseSlug = baseSlug.Replace("--", "-", StringComparison.Ordinal);
        }

        // A title with no ASCII letters or digits trims to empty, so it gets a fixed fallback
        // word.
        if (baseSlug.Length == 0)
        {
            baseSlug = "gallery";
        }

        var candidate = baseSlug;
        // Compared case-insensitively against every existing slug, soft-deleted ones included;
        // with "party" and "party-2" taken, this yields "party-3". Numbering starts at 2.
        for (var attempt = 2; existing.Any(other => string.Equals(other.Slug, candidate, StringComparison.OrdinalIgnoreCase)); attempt++)
        {
            candidate = $"{baseSlug}-{attempt.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        }

        return candidate;
    }
    /// <summary>
    /// Set when soft-deleted; null while live.
    /// </summary>
    public DateTime? DeletedAt { get; set; }

    public ICollection<CollectionItem> Items { get; set; } = new List<CollectionItem>();

    /// <summary>
    /// Per-culture titles and descriptions of the collection.
    /// </summary>
    public ICollection<CollectionText> Texts { get; set; } = new List<CollectionText>();
}
