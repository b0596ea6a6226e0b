namespace ZalviRel.Core.Models.Collections;

/// <summary>
/// One string of the gallery's own copy, in one language.
/// </summary>
public class PortfolioText : BaseType
{
    /// <summary>
    /// Key and culture together pick one string of the gallery's copy.
    /// </summary>
    public required string Key { get; set; }
    public required string Culture { get; set; }
    public required string Value { get; set; }
}
