using System;
using System.Collections.Generic;

using Microsoft.Extensions.Localization;

using ZalviRel.Core.Media;

namespace ZalviRel.UI.Localization;

/// <summary>Display-only presentation of <see cref="ColorLabels"/> — localized names and fixed swatches.</summary>
public static class ColorLabelDisplay
{
    /// <summary>The colours a photographer can choose between.</summary>
    public static readonly IReadOnlyList<string> Standard = ColorLabels.Standard;

    /// <summary>
    /// Case-insensitive so lookups succeed whatever casing a canonical name arrives in.
    /// </summary>
    private static readonly Dictionary<string, string> Swatches = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Red"] = "#e5484d", ["Yellow"] = "#f5d90a",
        ["Green"] = "#30a46c", ["Blue"] = "#0091ff", ["Purple"] = "#8e4ec6",
    };

    /// <summary>The localized name for a stored colour label.</summary>
    public static string Name(string? colorLabel, IStringLocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        string? canonical = Canonical(colorLabel);
        // A label with no canonical form is shown as stored, so a null label returns null despite
        // the string return type.
        return canonical is null ? colorLabel! : localizer["ColorLabel_" + canonical];
    }

    /// <summary>The swatch colour for a stored colour label, or the neutral muted tone when unset.</summary>
    public static string Swatch(string? colorLabel)
    {
        string? canonical = Canonical(colorLabel);
        // Throws if a canonical name has no swatch entry, so every colour in the standard list
        // needs one here.
        return canonical is null ? "var(--muted-foreground)" : Swatches[canonical];
    }

    private static string? Canonical(string? colorLabel) => ColorLabels.Canonical(colorLabel);
}
