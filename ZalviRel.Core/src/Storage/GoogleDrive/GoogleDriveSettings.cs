/*
 * Records for a redirect's code, state or error and for Google Drive credentials; connection
 * status comes from which credential fields are filled.
 */
namespace ZalviRel.Core.Storage.GoogleDrive;

public sealed record GoogleDriveRedirect(string? Code, string? State, string? Error);

public sealed record GoogleDriveSettings(
    string? ClientId,
    string? ClientSecret,
    string? RefreshToken,
    string? Account,
    string? RootFolderId)
{
    public bool HasClient => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
    /// <summary>
    /// Managed counts as connected with no client or token; otherwise both client fields and a
    /// refresh token must be non-blank.
    /// </summary>
    public bool IsConnected => Managed || (HasClient && !string.IsNullOrWhiteSpace(RefreshToken));

    public bool Managed { get; init; }
}
