using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Core.Models;

/// <summary>
/// Keyword metadata. A project's name is seeded as a tag, and a project's name can be
/// changed, hence the need for tags separate to projects — remnants of this prototype’s origin.
/// </summary>
public class Tag : BaseType
{
    /// <summary>
    /// Unique only <i>ignoring case and digits alone</i>: <c>Title</c> and
    /// <c>title</c> are one tag, but <c>Title</c> and <c>Title 2</c> are two. No database
    /// constraint backs that up — an expression unique index is not used here — so
    /// the family is recorded on the row as its own column and a partial unique index holds
    /// over that. See <see cref="TagKey"/>.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// Starts empty, so a new tag has no asset links until they are added.
    /// </summary>
    public ICollection<AssetTag> AssetTags { get; set; } = [];
}
