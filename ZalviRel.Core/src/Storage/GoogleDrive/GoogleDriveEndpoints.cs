namespace ZalviRel.Core.Storage.GoogleDrive;

/// <summary>
/// Google's addresses the Drive code calls: the consent page, the token endpoint, the Drive API and
/// its resumable upload. Each is Google's own (<see cref="GoogleDriveDefaults"/>) unless the
/// configuration names another (GoogleDrive:AuthorizationEndpoint, GoogleDrive:TokenEndpoint,
/// GoogleDrive:ApiBaseUrl, GoogleDrive:ResumableUploadUrl).
/// </summary>
public sealed record GoogleDriveEndpoints(
    string AuthorizationEndpoint = GoogleDriveDefaults.AuthorizationEndpoint,
    string TokenEndpoint = GoogleDriveDefaults.TokenEndpoint,
    string ApiBaseUrl = GoogleDriveDefaults.ApiBaseUrl,
    string ResumableUploadUrl = GoogleDriveDefaults.ResumableUploadUrl);
