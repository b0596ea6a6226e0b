namespace ZalviRel.Desktop.Auth;

/// <summary>
/// Why a sign-in failed, kept apart from the message so the page can name it in its own words.
/// </summary>
public enum DesktopSignInError
{
    /// <summary>
    /// None is the value for a sign-in that did not fail; the others each name one reason for the
    /// page to word.
    /// </summary>
    None,
    InvalidCredentials,
    EmailNotConfirmed,
    ProviderUnreachable,
    NotConfigured,
    NotInvited,
    Deactivated
}
