using ZalviRel.Core.Storage.GoogleDrive;

namespace ZalviRel.Interfaces.Storage.GoogleDrive;

/// <summary>
/// Access tokens for the connected account, minted from a stored refresh token.
/// </summary>
public interface IGoogleAccessTokens
{
    /// <summary>A fresh access token; null when no account is connected.</summary>
    Task<string?> GetAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// True when a refresh token is stored; this says nothing about whether that token is still
    /// accepted.
    /// </summary>
    Task<bool> IsConnectedAsync(CancellationToken cancellationToken = default);
    /// <summary>Persists a refresh token with its account email.</summary>
    Task StoreAsync(string refreshToken, string? account, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes the stored refresh token and account, unlike Forget, which keeps them.
    /// </summary>
    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>Drops the cached access token WITHOUT touching the stored refresh token, so the
    /// next call mints a fresh one. NOT a Disconnect.</summary>
    void Forget();
}

/// <summary>
/// Drive operations used for backup: account connection, folders, and hash-keyed files.
/// </summary>
public interface IGoogleDriveStorage
{
    /// <summary>
    /// Null when no Drive settings are configured.
    /// </summary>
    Task<GoogleDriveSettings?> GetSettingsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Connection check, the same result type that ExchangeCodeAsync returns after sign-in.
    /// </summary>
    Task<GoogleDriveCheck> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>Connect: exchanges the browser flow's authorization code for tokens, stores the
    /// refresh token, returns the connection check.</summary>
    Task<GoogleDriveCheck> ExchangeCodeAsync(string code, string codeVerifier, string redirectUri, CancellationToken cancellationToken = default);

    /// <summary>
    /// Signs the account out, so later calls have no token to use.
    /// </summary>
    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>Makes sure the folder path exists and returns its folder id.</summary>
    Task<string> EnsureFolderAsync(string folderPath, CancellationToken cancellationToken = default);

    /// <summary>Every file in the folder, keyed by content hash.</summary>
    Task<IReadOnlyDictionary<string, GoogleDriveFile>> ListByContentHashAsync(string folderId, CancellationToken cancellationToken = default);

    /// <summary>Uploads a local file into the folder, named and stamped with the content hash.</summary>
    Task<GoogleDriveFile> UploadFileAsync(string folderId, string localPath, string fileName, string contentHash, IProgress<long>? bytesSent = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a Drive file id, as found through ListByContentHashAsync, not a folder path.
    /// </summary>
    Task DownloadFileAsync(string fileId, string localPath, IProgress<long>? bytesReceived = null, CancellationToken cancellationToken = default);
}
