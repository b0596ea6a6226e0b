namespace ZalviRel.Core.Work;

/// <summary>One shooting's count of work waiting for an analysis host.</summary>
public sealed record PendingHostWork(HostWorkKind Kind, Guid ShootingId, string ShootingTitle, int PendingCount);
