using System.Linq;

namespace ZalviRel.Core.Media;

/// <summary>The interface's color-label names and their catalog spellings.</summary>
public static class ColorLabels
{
    /// <summary>
    /// The canonical color labels, in palette order.
    /// </summary>
    public static readonly IReadOnlyList<string> Standard = ["Red", "Yellow", "Green", "Blue", "Purple"];

    /// <summary>
    /// Every known spelling of a label, English or German, mapped to its canonical name.
    /// </summary>
    private static readonly Dictionary<string, string> Spellings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Red"] = "Red",
        ["Rot"] = "Red",
        ["Yellow"] = "Yellow",
        ["Gelb"] = "Yellow",
        ["Green"] = "Green",
        ["Grün"] = "Green",
        ["Gruen"] = "Green",
        ["Blue"] = "Blue",
        ["Blau"] = "Blue",
        ["Purple"] = "Purple",
        ["Lila"] = "Purple",
        ["Violett"] = "Purple",
    };

    /// <summary>
    /// The canonical label a stored spelling means, or <see langword="null"/> where it
    /// names none of the five colors.
    /// </summary>
    public static string? Canonical(string colorLabel) =>
        Spellings.TryGetValue(colorLabel.Trim(), out var standard) ? standard : null;

    /// <summary>
    /// Every spelling a label has been stored under: what a color selection must match.
    /// </summary>
    public static IReadOnlyList<string> SpellingsOf(string colorLabel)
    {
        var standard = Canonical(colorLabel);
        if (standard is null)
        {
            // An unknown label matches only itself, exactly as given.
            return [colorLabel];
        }

        var spellings = new List<string>();
        // Dictionary keys are the spellings, so "rot" yields Red, Rot.
        spellings.AddRange(Spellings.Where(pair => pair.Value == standard).Select(pair => pair.Key));

        return spellings;
    }
}
