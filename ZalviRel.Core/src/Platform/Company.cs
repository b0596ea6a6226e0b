namespace ZalviRel.Core.Platform;

/// <summary>
/// An organisation. Owns one or more Catalogs and is what a corporate licence is
/// issued to. Every Account belongs to exactly one Company.
/// </summary>
public class Company : Models.BaseType
{
    /// <summary>
    /// Required at construction; the only field a company needs.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// Starts empty rather than null, so adding the first account needs no null check.
    /// </summary>
    public ICollection<Account> Accounts { get; set; } = [];
}
