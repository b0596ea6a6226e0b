using System.ComponentModel.DataAnnotations;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Core.Models.Collections;

/// <summary>
/// A picked asset's place in its collection.
/// </summary>
public class CollectionItem : BaseType
{
    /// <summary>
    /// The longest client note kept.
    /// </summary>
    public const int ClientNoteMaxLength = 1000;

    /// <summary>
    /// Each item joins one collection to one asset; SortOrder orders items within the collection.
    /// </summary>
    public Guid CollectionId { get; set; }
    public Collection Collection { get; set; } = null!;

    public Guid AssetId { get; set; }
    public Asset Asset { get; set; } = null!;

    public int SortOrder { get; set; }

    /// <summary>
    /// When the client marked this item; null while unmarked.
    /// </summary>
    public DateTime? ClientSelectedAt { get; set; }

    /// <summary>
    /// The client's own instruction for this picture.
    /// </summary>
    [MaxLength(1000)]
    public string? ClientNote { get; set; }

    /// <summary>
    /// Trims, treats blank as nothing at all, and cuts to the limit rather than
    /// rejecting.
    /// </summary>
    public static string? NormaliseNote(string? note)
    {
        var trimmed = note?.Trim();
        // Null, empty and whitespace-only notes all come back as null.
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // Cuts to the first 1000 characters, so a 1200-character note keeps its opening 1000.
        return trimmed.Length <= ClientNoteMaxLength ? trimmed : trimmed[..ClientNoteMaxLength];
    }
}
