namespace ZalviRel.Core.Configuration;

/// <summary>
///     Who is credited on the files the library writes out: the Creator stamped into an exported file's IPTC-IIM
///     credits, its Copyright, and the Contact the rights holder listed — the three things IPTC-IIM carries for that.
/// </summary>
public sealed record PublishingCredits(string Creator, string Copyright, string Contact)
{
    /// <summary>Every field empty — none configured, stamped back as such.</summary>
    public static readonly PublishingCredits None = new(string.Empty, string.Empty, string.Empty);

    /// <summary>
    ///     The setting keys under which they are saved, beside the other catalog settings the server persists in its
    ///     own database.
    /// </summary>
    public const string CreatorSettingKey = "PublishingCreator";
    /// <summary>
    /// The three keys must match the PublishingCreator, PublishingCopyright and PublishingContact
    /// entries in SettingScopes, which place them in catalog scope; renaming one here without the
    /// other leaves it unlisted there, still catalog-scoped only by default.
    /// </summary>
    public const string CopyrightSettingKey = "PublishingCopyright";
    public const string ContactSettingKey = "PublishingContact";

    /// <summary>True when nothing is configured — the exporter then stamps nothing.</summary>
    public bool IsEmpty => Creator.Length == 0 && Copyright.Length == 0 && Contact.Length == 0;
}
