namespace ZalviRel.Core.Storage.Remote;

/// <summary>Outcome of a remote-storage configuration check.</summary>
public sealed record RemoteStorageCheck(bool Success, string Message);
