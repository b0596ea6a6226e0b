namespace ZalviRel.Core.Editing.Lightroom.Protocol.Answers;

/// <summary>Результат `open`. <paramref name="Error"/> — сбой Lightroom-операции.</summary>
public sealed record LightroomOpenAnswer(int Added, int Found, IReadOnlyList<Guid> Missing, string? Error);
