namespace ZalviRel.Core.Editing.Lightroom.Protocol.Answers
{
    /// <summary>
    /// A set of photos' current edit flags. <c>Baseline</c> says whether the set is a full baseline or only changes.
    /// </summary>
    public sealed record LightroomStateReport(bool Baseline, IReadOnlyList<LightroomPhotoState> Photos);
}
