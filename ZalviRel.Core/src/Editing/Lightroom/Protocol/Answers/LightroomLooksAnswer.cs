namespace ZalviRel.Core.Editing.Lightroom.Protocol.Answers;

/// <summary>Ответ `looks`: <paramref name="Accepted"/> — что плагин принял.</summary>
public sealed record LightroomLooksAnswer(IReadOnlyList<Guid> Accepted);
