namespace ZalviRel.Core.Editing.Lightroom.Protocol.Answers
{
    /// <summary>
    /// What a session's catalog sees right now: the catalog path, the editor assets it holds, and the
    /// <see cref="LightroomPresenceReason"/> for the answer.
    /// </summary>
    public sealed record LightroomPresenceReport(
        string? CatalogPath,
        IReadOnlyList<Guid> AssetIds,
        LightroomPresenceReason Reason);
}
