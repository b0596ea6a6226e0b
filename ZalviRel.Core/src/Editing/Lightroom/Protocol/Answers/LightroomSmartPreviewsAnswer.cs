namespace ZalviRel.Core.Editing.Lightroom.Protocol.Answers
{
    /// <summary>
    /// What a smart-previews batch came back with: the assets whose previews are now there, the ones that failed,
    /// the ones the open catalog doesn't hold, the ones that were unavailable, or the <see cref="Error"/> when the
    /// batch couldn't answer.
    /// </summary>
    public sealed record LightroomSmartPreviewsAnswer(
        IReadOnlyList<Guid> WithPreview,
        IReadOnlyList<Guid> Failed,
        IReadOnlyList<Guid> NotInLightroom,
        IReadOnlyList<Guid> Unavailable,
        string? Error);
}
