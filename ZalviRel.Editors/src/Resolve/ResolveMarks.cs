using ZalviRel.Core.Editing.Resolve.Marks;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Editors.Common;

namespace ZalviRel.Editors.Resolve;

/// <summary>
/// Reads, seeds, and merges Resolve clip marks: rating, good take flag, keywords,
/// and a single clip color. Ratings stay tolerant of absence or garbage. The Good Take
/// tag is treated as a boolean, not a rating.
/// </summary>
internal static class ResolveMarks
{
    /// <summary>The Good Take tag in Resolve's clip metadata. 1 = good, empty = absent.</summary>
    private const string GoodTakeTag = "1";

    /// <summary>
    /// An unparseable rating reads as 0, and parsed values are clamped, so "7" reads as 5 and "-2"
    /// as 0. Good take needs the trimmed tag to be exactly "1".
    /// </summary>
    public static ResolveClipMarks Read(ResolveClipMetadata clip) => new(
        int.TryParse(clip.Rating, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var rating) ? Math.Clamp(rating, 0, 5) : 0,
        clip.Tag.Trim() == GoodTakeTag,
        Keywords(clip.Keywords.Split(',')),
        ResolveClipColors.Of(clip.ClipColor));

    /// <summary>
    /// An empty list throws InvalidOperationException from Max. Otherwise it takes the highest
    /// rating, marks a good take if any clip has one, and unions the keywords.
    /// </summary>
    public static ResolveClipMarks Merge(IReadOnlyList<ResolveClipMarks> clips) => new(
        clips.Max(clip => clip.Rating),
        clips.Any(clip => clip.GoodTake),
        Keywords(clips.SelectMany(clip => clip.Keywords)),
        // First real color wins.
        clips.Select(clip => clip.ClipColor).FirstOrDefault(color => color is not null));

    /// <summary>
    /// The asset's marks rendered as a Resolve row, or null when they'd write nothing.
    /// </summary>
    public static ResolveClipMetadata? Seed(string filePath, Asset asset)
    {
        // A null rating or one outside 1..5 writes empty, so a rating of 0 is never seeded.
        string rating = asset.Rating is >= 1 and <= 5 ? asset.Rating.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        string tag = asset.EditorPick == Core.Enums.Assets.EditorPick.Picked ? GoodTakeTag : "";
        string keywords = string.Join(", ", AssetMarkWrites.HumanKeywords(asset));
        string color = ResolveClipColors.Of(asset.ColorLabel) ?? "";

        // Null only when all four fields came out empty.
        return rating.Length + tag.Length + keywords.Length + color.Length != 0
            ? new ResolveClipMetadata(filePath, rating, tag, keywords, color)
            : null;
    }

    /// <summary>Trim, drop empties, dedupe and sort case-insensitively.</summary>
    private static List<string> Keywords(IEnumerable<string> keywords) => keywords
        .Select(keyword => keyword.Trim())
        .Where(keyword => keyword.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToList();
}
