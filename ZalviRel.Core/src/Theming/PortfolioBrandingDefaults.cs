/*
 * Setting keys for portfolio branding, held as string constants: studio name, logo URL, about text
 * and watermark path.
 */
namespace ZalviRel.Core.Theming;

public static class PortfolioBrandingDefaults
{
    public const string StudioNameSettingKey = "PortfolioStudioName";

    public const string LogoUrlSettingKey = "PortfolioLogoUrl";

    public const string AboutTextSettingKey = "PortfolioAboutText";

    public const string WatermarkPathSettingKey = "PortfolioWatermarkPath";
}
