/*
 * Forwards each sign-out request to the desktop authentication state provider, which clears the
 * stored session and then publishes anonymous state.
 */
using ZalviRel.UI.Services.Hosting;

namespace ZalviRel.Desktop.Auth;

/// <inheritdoc cref="ISignOutService"/>
public sealed class DesktopSignOutService : ISignOutService
{
    private readonly DesktopAuthenticationStateProvider _authentication;

    public DesktopSignOutService(DesktopAuthenticationStateProvider authentication)
    {
        _authentication = authentication;
    }

    public Task SignOutAsync()
    {
        return _authentication.SignOutAsync();
    }
}
