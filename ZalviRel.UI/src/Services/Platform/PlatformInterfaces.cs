using ZalviRel.Core.Storage.GoogleDrive;

namespace ZalviRel.UI.Services.Platform;

/// <summary>Reads the licence in force; null when it cannot be read.</summary>
public interface ILicenceProvider
{
    Task<LicenceSummary?> GetAsync(CancellationToken cancellationToken = default);
}

/// <summary>Reads, and on request recounts, the library's storage usage; null when it cannot be read.</summary>
public interface IStorageUsageProvider
{
    Task<StorageUsage?> GetAsync(CancellationToken cancellationToken = default);

    Task<StorageUsage> RecountAsync(CancellationToken cancellationToken = default);
}

/// <summary>The host's interactive Google Drive sign-in flow.</summary>
public interface IGoogleDriveSignIn
{
    bool IsSupported { get; }

    Task<GoogleDriveCheck> SignInAsync(CancellationToken cancellationToken = default);
}
