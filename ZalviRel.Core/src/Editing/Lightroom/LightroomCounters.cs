using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Core.Editing.Lightroom;

/// <summary>
/// The shoot's photo library counters: photos, picks, rejects, unflagged, looks and edits.
/// </summary>
public sealed record LightroomCounters(int Photos, int Picked, int Rejected, int Unflagged, int Looks, int Edited) {
    /// <summary>
    /// The counters derived from the shoot's photo rows. Counts photos only — audio rows are not
    /// part of a catalog.
    /// </summary>
    public static LightroomCounters From(IReadOnlyList<Asset> photos) {
        // An empty list is allowed and yields all zeros.
        ArgumentNullException.ThrowIfNull(photos);

        // Filter once so every counter below shares the same photo set; Photos always equals
        // Picked + Rejected + Unflagged only while EditorPick has no other values.
        var stills = photos.Where(photo => photo is not Audio).ToList();

        return new LightroomCounters(
            stills.Count,
            stills.Count(photo => photo.EditorPick == EditorPick.Picked),
            stills.Count(photo => photo.EditorPick == EditorPick.Rejected),
            stills.Count(photo => photo.EditorPick is null or EditorPick.None),
            stills.Count(photo => photo.LookContentHash is not null),
            stills.Count(photo => photo.EditedContentHash is not null)
        );
    }
}
