namespace ZalviRel.Core.Editing.Lightroom.Protocol.Answers;

/// <summary>Результат `ai-keywords`. <paramref name="Error"/> — сбой Lightroom-операции.</summary>
public sealed record LightroomAiKeywordsAnswer(int Written, int Unchanged, IReadOnlyList<Guid> NotInLightroom, string? Error);
