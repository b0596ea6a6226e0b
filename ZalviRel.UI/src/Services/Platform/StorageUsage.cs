namespace ZalviRel.UI.Services.Platform;

/// <summary>
/// A storage backend's current usage for the admin console's storage panel: bytes in use and,
/// when the backend meters quota, the account's limit. A small display projection.
/// </summary>
public sealed record StorageUsage(long UsedBytes, long? QuotaBytes);
