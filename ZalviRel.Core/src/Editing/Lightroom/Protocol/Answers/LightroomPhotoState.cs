using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Editing.Lightroom.Protocol.Answers
{
    /// <summary>
    /// One photo's edit flags: its pick, rating, label and keywords. The pick is an <see cref="EditorPick"/>.
    /// </summary>
    public sealed record LightroomPhotoState(Guid AssetId, EditorPick Pick, int Rating, string? Label, IReadOnlyList<string> Keywords);
}
