/*
 * Backs the signed-in user's account page, which loads that user's record by the GUID in the
 * name-identifier claim and keeps local copies of the display name and avatar for editing. An
 * uploaded image is resized to a JPEG and held until SaveAsync sends it with the name to the user
 * repository. Password changes go through the identity provider once the repeated password
 * matches. The licence summary is loaded only when a licence provider can be resolved, and
 * sign-out is handed to the sign-out service.
 */
using ZalviRel.Core.Authentication;
using ZalviRel.Interfaces.Authentication;
using ZalviRel.Interfaces.Repositories.Platform;
using ZalviRel.UI.Components;
using ZalviRel.UI.Services.Hosting;
using ZalviRel.UI.Services.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using BlazorBlueprint.Components;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Models;

namespace ZalviRel.UI.Pages.Administration;

/// <summary>The signed-in user's own account page — display name, avatar, password, licence and sign-out.</summary>
public partial class Account
{
    /// <summary>
    /// Width and height bound for RequestImageFileAsync, which scales the chosen image to fit
    /// inside a 256 by 256 box.
    /// </summary>
    private const int AvatarEdgePixels = 256;
    /// <summary>
    /// 512 KiB, or 524288 bytes; OpenReadStream throws if the resized image is larger, and that
    /// throw surfaces as Account_AvatarFailed.
    /// </summary>
    private const long MaxAvatarBytes = 512 * 1024L;

    /// <summary>
    /// Stays null until a user loads, and SaveAsync and ChangePasswordAsync do nothing while it is
    /// null.
    /// </summary>
    private ZalviRel.Core.Models.User? _user;
    private LicenceSummary? _licence;
    private string? _displayName;
    /// <summary>
    /// Avatar bytes awaiting SaveAsync; uploading or removing an avatar changes only this field and
    /// the rendered source until then.
    /// </summary>
    private byte[]? _avatarJpeg;
    private string? _error;
    /// <summary>
    /// True only while SaveAsync runs; its finally block resets it even when the save fails.
    /// </summary>
    private bool _saving;

    // ---------------------------------------------------------------- password change
    private string? _currentPassword;
    private string? _newPassword;
    private string? _repeatedPassword;
    private string? _passwordError;
    private bool _changingPassword;

    [Inject] private IUserRepository Users { get; set; } = null!;
    [Inject] private IIdentityProvider Identity { get; set; } = null!;
    [Inject] private ISignOutService SignOut { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private IStringLocalizer<ZalviRel.UI.Localization.Strings> L { get; set; } = null!;
    /// <summary>
    /// Used to resolve the licence provider optionally, so the page still works when none is
    /// registered.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationState { get; set; }

    protected override async Task OnInitializedAsync()
    {
        if (AuthenticationState is null)
        {
            return;
        }

        var state = await AuthenticationState;
        // A missing claim or a value that is not a GUID ends initialisation with no user, which
        // leaves the page without profile data.
        if (!Guid.TryParse(state.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value, out var id))
        {
            return;
        }

        var user = await Users.GetByIdAsync(id);
        Adopt(user);
        await LoadLicenceAsync();
    }

    /// <summary>Summarises the installed licence, when a licence provider is registered.</summary>
    private async Task LoadLicenceAsync()
    {
        // GetService returns null for an unregistered provider, so _licence stays null and no
        // licence is shown.
        if (Services.GetService(typeof(ILicenceProvider)) is not ILicenceProvider licences)
        {
            return;
        }

        try
        {
            _licence = await licences.GetAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The account page still renders without the licence card.
        }
    }

    /// <summary>A numeric quantity, or "Unlimited" when the licence does not bound it.</summary>
    private string Quantity(int? limit) =>
        limit is null ? L["Account_LicenceUnlimited"] : limit.Value.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>A clip length, or "Unlimited" when the licence does not bound it.</summary>
    private string ClipLength(int? seconds) =>
        seconds is null
            ? L["Account_LicenceUnlimited"]
            : seconds.Value % 60 == 0
                ? L["Account_LicenceMinutesFormat", seconds.Value / 60]
                : L["Account_LicenceSecondsFormat", seconds.Value];

    /// <summary>The uploader's initials — two letters off their name, falling back on their email address.</summary>
    private string Initials
    {
        get
        {
            // Uses the email when the display name is null or empty, and an empty string when
            // neither exists, which yields "?".
            var id = string.IsNullOrEmpty(_user?.DisplayName) ? _user?.Email ?? string.Empty : _user.DisplayName;
            // Separators split both names and addresses, so "first.last@host" gives the parts
            // first, last and host, and the initials "FL".
            var parts = id.Split([' ', '.', '-', '_', '@'], StringSplitOptions.RemoveEmptyEntries);
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..1].ToUpperInvariant(),
                _ => (parts[0][..1] + parts[1][..1]).ToUpperInvariant(),
            };
        }
    }

    /// <summary>
    /// Derived from _avatarJpeg; SetAvatar keeps the two fields in step.
    /// </summary>
    private string? _avatarSource;

    private void Adopt(ZalviRel.Core.Models.User? user)
    {
        if (user is null)
        {
            return;
        }

        _user = user;
        _displayName = user.DisplayName;
        SetAvatar(user.AvatarJpeg);
    }

    /// <summary>Loads an avatar's JPEG bytes and the data URI the page renders them through.</summary>
    private void SetAvatar(byte[]? jpeg)
    {
        _avatarJpeg = jpeg;
        // Embeds the bytes inline as base64, so the preview needs no separate image request.
        _avatarSource = jpeg is null ? null : $"data:image/jpeg;base64,{Convert.ToBase64String(jpeg)}";
    }

    /// <summary>Scales the chosen file down to a JPEG and keeps it for saving.</summary>
    private async Task OnAvatarSelectedAsync(InputFileChangeEventArgs change)
    {
        _error = null;
        try
        {
            var image = await change.File.RequestImageFileAsync("image/jpeg", AvatarEdgePixels, AvatarEdgePixels);
            await using var source = image.OpenReadStream(MaxAvatarBytes);
            using var buffer = new MemoryStream();
            await source.CopyToAsync(buffer);
            SetAvatar(buffer.ToArray());
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _error = L["Account_AvatarFailed"];
        }
    }

    private void RemoveAvatar()
    {
        // Clears the avatar only on the page; the stored avatar stays until SaveAsync sends the
        // null bytes.
        SetAvatar(null);
        _error = null;
    }

    private async Task SaveAsync()
    {
        if (_user is null)
        {
            return;
        }

        _saving = true;
        _error = null;
        try
        {
            // Sends the edited name and the pending avatar; a null result counts as a failed save.
            var updated = await Users.UpdateProfileAsync(_user.Id, _displayName, _avatarJpeg);
            if (updated is null)
            {
                _error = L["Account_SaveFailed"];
                return;
            }

            // Reloads the form fields from the returned user, so the page shows the stored values.
            Adopt(updated);
            Toasts.Success(L["Account_Saved"], L["Nav_Account"]);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _error = L["Account_SaveFailed"];
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// All three fields must be filled and no change may be running.
    /// </summary>
    private bool CanChangePassword =>
        !_changingPassword
        && !string.IsNullOrEmpty(_currentPassword)
        && !string.IsNullOrEmpty(_newPassword)
        && !string.IsNullOrEmpty(_repeatedPassword);

    /// <summary>Verifies the current password, then replaces it with the new one.</summary>
    private async Task ChangePasswordAsync()
    {
        // Rechecks CanChangePassword so that a second submit cannot start while one is already
        // running.
        if (_user is null || !CanChangePassword)
        {
            return;
        }

        _passwordError = null;
        // Ordinal comparison needs an exact, case-sensitive match of every character.
        if (!string.Equals(_newPassword, _repeatedPassword, StringComparison.Ordinal))
        {
            _passwordError = L["Account_PasswordMismatch"];
            return;
        }

        _changingPassword = true;
        try
        {
            var outcome = await Identity.ChangePasswordAsync(_user.Email, _currentPassword!, _newPassword!);
            if (outcome != PasswordChangeOutcome.Changed)
            {
                // Maps the two known refusals to their own messages, and any other outcome to the
                // generic failure message.
                _passwordError = outcome switch
                {
                    PasswordChangeOutcome.CurrentPasswordWrong => L["Account_PasswordCurrentWrong"],
                    PasswordChangeOutcome.NewPasswordRejected => L["Account_PasswordRejected"],
                    _ => L["Account_PasswordFailed"],
                };
                // On failure the entered passwords stay in place so the user can correct them.
                return;
            }

            // Nothing held in the page may keep a password once it is saved.
            _currentPassword = _newPassword = _repeatedPassword = null;
            Toasts.Success(L["Account_PasswordChanged"], L["Account_PasswordTitle"]);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _passwordError = L["Account_PasswordFailed"];
        }
        finally
        {
            _changingPassword = false;
        }
    }

    /// <summary>
    /// Hands sign-out entirely to the injected service.
    /// </summary>
    private Task SignOutAsync() => SignOut.SignOutAsync();
}
