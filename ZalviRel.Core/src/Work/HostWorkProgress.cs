namespace ZalviRel.Core.Work;

/// <summary>How far a job has gotten while its host is working.</summary>
public readonly record struct HostWorkProgress(int Done, int Total);
