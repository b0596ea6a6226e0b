using ZalviRel.Interfaces.Repositories;
using Microsoft.JSInterop;

namespace ZalviRel.UI.Services;

/// <summary>
/// Remembers the chosen theme (dark by default) and applies it through the host page's
/// theme script. The preference is stored in the settings under "Theme".
/// </summary>
public sealed class ThemeService
{
    private const string ThemeKey = "Theme";

    private readonly ISettingsRepository settings;
    private readonly IJSRuntime jsRuntime;

    public ThemeService(ISettingsRepository settings, IJSRuntime jsRuntime)
    {
        this.settings = settings;
        this.jsRuntime = jsRuntime;
    }

    public bool IsDark { get; private set; } = true;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // A missing value, or anything other than "Light", means dark.
        bool dark = (await settings.GetValueAsync(ThemeKey, cancellationToken) ?? "Dark") != "Light";
        // Script runs only when the stored choice differs from IsDark, so a dark preference makes
        // no call.
        if (dark != IsDark)
        {
            IsDark = dark;
            await ApplyAsync();
        }
    }

    public async Task ToggleAsync(CancellationToken cancellationToken = default)
    {
        IsDark = !IsDark;
        // If saving throws, IsDark is already flipped but the page is not updated.
        await settings.SetValueAsync(ThemeKey, IsDark ? "Dark" : "Light", cancellationToken);
        await ApplyAsync();
    }

    private ValueTask ApplyAsync() => jsRuntime.InvokeVoidAsync("zalviRelTheme.setDark", IsDark);
}
