/*
 * Maps each asset origin state to three presentation values: a localized label, a localized hint
 * and an icon name. Each falls back to an empty string for any value outside the four listed
 * states.
 */
using System;

using Microsoft.Extensions.Localization;

using ZalviRel.Core.Storage;

namespace ZalviRel.UI.Localization;
public static class AssetOriginDisplay
{
    /// <summary>
    /// The Released state takes its text from the LocalCopy_CloudOnly resource, not an Origin_ key,
    /// and each LocalizedString converts implicitly to its Value.
    /// </summary>
    public static string Label(AssetOriginState state, IStringLocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        return state switch
        {
            AssetOriginState.OnDrive => localizer["Origin_OnDrive"],
            AssetOriginState.Elsewhere => localizer["Origin_Elsewhere"],
            AssetOriginState.Released => localizer["LocalCopy_CloudOnly"],
            AssetOriginState.Lost => localizer["Origin_Lost"],
            _ => string.Empty
        };
    }

    public static string Hint(AssetOriginState state, IStringLocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        return state switch
        {
            AssetOriginState.OnDrive => localizer["Origin_OnDriveHint"],
            AssetOriginState.Elsewhere => localizer["Origin_ElsewhereHint"],
            AssetOriginState.Released => localizer["Origin_ReleasedHint"],
            AssetOriginState.Lost => localizer["Origin_LostHint"],
            _ => string.Empty
        };
    }

    /// <summary>
    /// Returns Lucide icon names, the same form the settings layout passes to LucideIcon.
    /// </summary>
    public static string Icon(AssetOriginState state) => state switch
    {
        AssetOriginState.OnDrive => "hard-drive",
        AssetOriginState.Elsewhere => "monitor",
        AssetOriginState.Released => "cloud",
        AssetOriginState.Lost => "triangle-alert",
        _ => string.Empty
    };
}
