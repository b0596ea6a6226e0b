using ZalviRel.Core.Models;

namespace ZalviRel.Core.Platform;

/// <summary>
/// A licence a person needs to use ingest. Ingest is a commercial product: a general use call
/// checks for a valid licence (sold as seat bundles: 2 / 5 / 10 / 30) and normally blocks
/// without one; recovery modes must keep moving.
/// </summary>
public class Licence : BaseType
{
    /// <summary>
    /// The account a per-person licence is for.
    /// </summary>
    public Guid AccountId { get; set; }
    /// <summary>
    /// The null-forgiving initialiser means this stays null until the navigation is loaded, even
    /// though the type says it cannot.
    /// </summary>
    public Account Account { get; set; } = null!;

    /// <summary>
    /// The company this licence covers — every person of the company has these capabilities,
    /// with no seat and no activation per person (design slice 5).
    /// </summary>
    public Guid? CompanyId { get; set; }
    /// <summary>
    /// Null on a per-person licence; when set, the licence covers the whole company.
    /// </summary>
    public Company? Company { get; set; }

    /// <summary>
    /// The ordering reference on whatever placed this — a purchase order, a contract — for the
    /// people keeping the books rather than for anything the software does. Optional: small
    /// licences arrive off a card, where there is no number to record, and ingest has nothing
    /// to match one against either.
    /// </summary>
    public string? ContractNumber { get; set; }

    /// <summary>
    /// Both default to their enum's first value when never set.
    /// </summary>
    public SeatModel SeatModel { get; set; }
    public FeatureTier FeatureTier { get; set; }

    /// <summary>Feature-tier caps, persisted with the licence (design section 14). Unlimited
    /// portfolio images and video is the maximum tier; these take effect when an enforcement
    /// point lands.</summary>
    public int? PortfolioImageLimit { get; set; }
    /// <summary>Maximum gallery images a project may publish to its customer share. Zero lets
    /// the customer login through but they see no photos.</summary>
    public int? GalleryImageLimit { get; set; }
    /// <summary>Maximum length, in seconds, of each gallery video. Zero hides video galleries.</summary>
    public int? GalleryVideoSecondsPerClip { get; set; }

    /// <summary>
    /// The licence's expiry, or <c>null</c> for <b>no expiry</b>.
    /// </summary>
    public DateTime? ValidUntil { get; set; }
}
