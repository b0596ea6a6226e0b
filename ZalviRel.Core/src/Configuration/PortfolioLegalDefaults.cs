namespace ZalviRel.Core.Configuration;

/// <summary>
/// A portfolio can link its own imprint and privacy text (German legal
/// requirement; plain contact details are read directly from the Studio and
/// need no keys). Optional: a portfolio publishes without any of them, in
/// which case nothing is linked — the studio is responsible for text that
/// is posted.
/// </summary>
public static class PortfolioLegalDefaults
{
    /// <summary>The imprint texts, down the left column.</summary>
    public const string ImprintRepresentativeSettingKey =
        "PortfolioImprintRepresentative";

    /// <summary>
    /// Postal address line of the imprint.
    /// </summary>
    public const string ImprintAddressSettingKey = "PortfolioImprintAddress";

    /// <summary>
    /// Contact line of the imprint, such as phone or mail.
    /// </summary>
    public const string ImprintContactSettingKey = "PortfolioImprintContact";

    /// <summary>Free-entry sales-tax identification (USt-IdNr.), optional.</summary>
    public const string ImprintVatIdSettingKey = "PortfolioImprintVatId";

    /// <summary>
    /// Sections separated by a blank line; rendered with the
    /// PortfolioMarkdown dialect.
    /// </summary>
    public const string PrivacyTextSettingKey = "PortfolioPrivacyText";
}
