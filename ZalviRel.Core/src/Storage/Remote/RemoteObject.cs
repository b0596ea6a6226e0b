namespace ZalviRel.Core.Storage.Remote;

/// <summary>Head metadata of an existing remote object.</summary>
public sealed record RemoteObject(long SizeBytes, DateTimeOffset LastModified);
