using ZalviRel.Core.Storage.GoogleDrive;

namespace ZalviRel.UI.Services.Platform;

/// <summary>
/// The <see cref="IGoogleDriveSignIn"/> of a host without an interactive sign-in flow:
/// reports unsupported and answers sign-in requests as failed.
/// </summary>
public sealed class UnsupportedGoogleDriveSignIn : IGoogleDriveSignIn
{
    /// <inheritdoc />
    public bool IsSupported => false;

    /// <inheritdoc />
    public Task<GoogleDriveCheck> SignInAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new GoogleDriveCheck(false, null, null, null, null));
}
