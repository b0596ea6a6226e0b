using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRel.Core.Media;

namespace ZalviRel.Core.Editing.Resolve.Marks;

/// <summary>
/// DaVinci's clip-colour names: sixteen of them, as the clip colour picker lists
/// them.
///
/// `ColorLabels` is the vocabulary of stills, XMP and Lightroom; `Of` translates a
/// label through that vocabulary's canonical spelling and answers with the matching
/// Resolve name.
/// </summary>
public static class ResolveClipColors
{
    /// <summary>
    /// Sixteen names, matched case-insensitively by Of. A label whose canonical spelling is not
    /// among them gets no colour rather than a near match.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [
            "Orange", "Apricot", "Yellow", "Lime", "Olive", "Green",
            "Teal", "Navy", "Blue", "Purple", "Violet", "Pink", "Tan", "Beige",
            "Brown", "Chocolate",
        ];

    /// <summary>
    /// The DaVinci name matching the label, by the vocabulary's canonical
    /// spelling rather than the caller's. A label DaVinci has no name for is
    /// left unstamped.
    /// </summary>
    public static string? Of(string colorLabel)
    {
        if (string.IsNullOrWhiteSpace(colorLabel)) return null;
        // An unrecognised label falls back to its own trimmed text, so a caller already using a
        // DaVinci name still matches.
        var name = ColorLabels.Canonical(colorLabel) ?? colorLabel.Trim();

        return All.FirstOrDefault(color => string.Equals(color, name, StringComparison.OrdinalIgnoreCase));
    }
}
