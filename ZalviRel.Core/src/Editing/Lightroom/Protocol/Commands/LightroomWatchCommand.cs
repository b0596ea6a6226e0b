namespace ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

/// <summary>`watch` — следить за <paramref name="ShootingIds"/> на изменения из Lightroom.</summary>
public sealed record LightroomWatchCommand(IReadOnlyList<Guid> ShootingIds);
