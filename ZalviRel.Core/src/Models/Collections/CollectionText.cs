namespace ZalviRel.Core.Models.Collections;

/// <summary>
/// A collection's title and description in one culture.
/// </summary>
public class CollectionText : BaseType
{
    public Guid CollectionId { get; set; }
    public Collection Collection { get; set; } = null!;

    /// <summary>
    /// One text row per collection and culture; Description may be null.
    /// </summary>
    public required string Culture { get; set; }
    public required string Title { get; set; }
    public string? Description { get; set; }
}
