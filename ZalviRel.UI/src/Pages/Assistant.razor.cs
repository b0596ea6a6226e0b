/*
 * Works out the server's assistant address when the page initialises and copies it to the browser
 * clipboard on request. The base address comes from configuration, then from a stored setting, and
 * "mcp" is appended to it. If that gives no URI, the page's own base URI is tried instead.
 */
using ZalviRel.Core.Diagnostics;
using ZalviRel.Interfaces.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;

namespace ZalviRel.UI.Pages;

/// <summary>
/// Where to point an assistant on the operator's own machine – the server's assistant address, with a button to
/// copy it.
/// </summary>
public partial class Assistant
{
    private string? _address;

    [Inject] private IConfiguration Configuration { get; set; } = default!;
    [Inject] private ISettingsRepository SettingsRepository { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private BlazorBlueprint.Components.ToastService Toasts { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        var baseUrl = Configuration["Server:BaseUrl"];
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            // The stored setting is read only when the configured value is null, empty or
            // whitespace.
            baseUrl = await SettingsRepository.GetValueAsync("ServerBaseUrl");
        }

        // If neither base gives a URI, _address stays null.
        _address = (ServerConnectionDefaults.TryBuildUri(baseUrl, "mcp")
            ?? ServerConnectionDefaults.TryBuildUri(Navigation.BaseUri, "mcp"))
            ?.AbsoluteUri;
    }

    private async Task CopyAddressAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", _address);
            Toasts.Success(L["Assistant_AddressCopied"], L["Nav_Assistant"]);
        }
        catch (JSException)
        {
            // A failed clipboard write reaches .NET as a JSException; it is caught here and shown
            // as an error toast instead of being thrown.
            Toasts.Error(L["Assistant_AddressCopyFailed"], L["Nav_Assistant"]);
        }
    }
}
