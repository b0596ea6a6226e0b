namespace ZalviRel.Core.Editing.Lightroom.Protocol.Answers;

/// <summary>Ответ `exportPrepare`: <paramref name="Missing"/> — что Lightroom не отдал.</summary>
public sealed record LightroomExportPrepareAnswer(IReadOnlyList<Guid> Missing);
