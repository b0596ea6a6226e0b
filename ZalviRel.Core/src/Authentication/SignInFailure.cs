using ZalviRel.Core.Enums.Accounts;

namespace ZalviRel.Core.Authentication;

/// <summary>
/// Why a sign-in or sign-up attempt did not yield a session; None is the only success value.
/// </summary>
public enum SignInFailure
{
    /// <summary>No failure: signed in (or signed up) with a session.</summary>
    None,
    /// <summary>Wrong email or password.</summary>
    InvalidCredentials,
    /// <summary>The account exists but has not been confirmed by mail yet.</summary>
    EmailNotConfirmed,
    /// <summary>The server could not be reached at all.</summary>
    Unreachable,
    /// <summary>Server URL or anon key not configured in Settings.</summary>
    NotConfigured
}

/// <summary>
/// Outcome of changing the signed-in account's password.
/// </summary>
public enum PasswordChangeOutcome
{
    Changed,

    /// <summary>The given current password is not the account's, or the
    /// session is gone.</summary>
    CurrentPasswordWrong,

    /// <summary>
    /// The server refused the new password, for example under its strength rules.
    /// </summary>
    NewPasswordRejected,

    /// <summary>
    /// The server could not be reached, so the password is unchanged.
    /// </summary>
    Unreachable,

    /// <summary>
    /// Server URL or anon key missing in Settings, so no request was made.
    /// </summary>
    NotConfigured,

    /// <summary>The provider offers no password change.</summary>
    NotSupported
}
