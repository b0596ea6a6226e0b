/*
 * Settings page for the external editing tools, where each section loads its stored values from
 * the settings repository in OnInitializedAsync, lets the user edit them, and writes them back
 * through its own save or action method. The Lightroom and Resolve actions call their bridges,
 * turn each result code into a success or error toast, and update the cached state the page shows.
 * Resolve and ffmpeg keep a saved copy of their values so the page can tell unsaved edits from
 * stored ones. The component subscribes to the Lightroom bridge's StateChanged event on
 * initialisation and must be disposed to unsubscribe.
 */
using BlazorBlueprint.Components;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Results;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Setup;

/// <summary>
/// External applications: the photo editor, DaVinci Resolve and ffmpeg.
/// </summary>
[Authorize(Policy = "catalog-administration")]
[Layout(typeof(Layout.SettingsLayout))]
[Route("/settings/applications")]
public partial class SettingsApplications : ComponentBase, IDisposable
{
    [Inject] private ISettingsRepository Repository { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private ILightroomBridge Lightroom { get; set; } = null!;
    [Inject] private IDaVinciResolveBridge ResolveBridge { get; set; } = null!;
    [Inject] private DialogService Dialogs { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    /// <summary>
    /// Becomes true only after every value has been read in OnInitializedAsync, so it marks the end
    /// of loading.
    /// </summary>
    private bool _loaded;
    private bool _lightroomAutoRelease;

    private ILightroomSetup? _lightroomSetup;
    private LightroomTemplate? _lightroomTemplate;
    private bool _lightroomTemplateBusy;
    private bool _lightroomTemplateOutdated;

    private string _resolvePythonPath = string.Empty;
    private string _resolveScriptingApiPath = string.Empty;

    /// <summary>
    /// Assigned in OnInitializedAsync before _loaded is set, so it is non-null for the rest of the
    /// component's life.
    /// </summary>
    private ResolveForm _resolveSaved = null!;
    private ResolveSetup? _resolveSetup;
    private bool _resolveSearching;

    private string _ffmpegPath = string.Empty;
    private string _ffmpegPathSaved = string.Empty;

    /// <summary>
    /// Rebuilt on each read from the current field values, so comparing it with _resolveSaved uses
    /// the record's value equality on both paths.
    /// </summary>
    private ResolveForm ResolveValues => new(
        SettingsFields.Trimmed(_resolvePythonPath),
        SettingsFields.Trimmed(_resolveScriptingApiPath));

    /// <summary>
    /// Ordinal comparison of the normalised input against the normalised saved value, so an edit
    /// that normalising removes, such as surrounding whitespace if Trimmed strips it, does not
    /// count as a change.
    /// </summary>
    private bool FfmpegPathChanged =>
        !string.Equals(SettingsFields.Trimmed(_ffmpegPath), _ffmpegPathSaved, StringComparison.Ordinal);

    protected override async Task OnInitializedAsync()
    {
        // Subscribed first, before any await, so bridge state changes during loading already
        // trigger a re-render; Dispose removes this handler.
        Lightroom.StateChanged += OnLightroomChanged;

        // The default token never cancels, so none of the loading reads can be cancelled.
        var cancellation = default(CancellationToken);
        _lightroomAutoRelease = EditingDefaults.IsAutoReleaseEnabled(
            await Repository.GetValueAsync("AutoReleaseAfterEditing", cancellation));

        // GetService returns null when no ILightroomSetup is registered, and every template and
        // prompt action then returns early.
        _lightroomSetup = Services.GetService<ILightroomSetup>();
        if (_lightroomSetup is not null)
        {
            _lightroomTemplate = await _lightroomSetup.GetTemplateAsync(cancellation);
            // True only when the stored text is "true" in any letter case; a missing value or any
            // other text reads as false.
            _lightroomTemplateOutdated = string.Equals(
                await Repository.GetValueAsync("LightroomTemplateOutdated", cancellation),
                "true", StringComparison.OrdinalIgnoreCase);
        }

        _resolvePythonPath = await Repository.GetValueAsync("ResolvePythonPath", cancellation) ?? string.Empty;
        _resolveScriptingApiPath = await Repository.GetValueAsync("ResolveScriptingApiPath", cancellation) ?? string.Empty;
        // Snapshot of the loaded values, compared with ResolveValues to find unsaved edits.
        _resolveSaved = ResolveValues;

        _ffmpegPath = await Repository.GetValueAsync("FfmpegPath", cancellation) ?? string.Empty;
        // The saved copy is stored normalised so FfmpegPathChanged compares like with like right
        // after loading.
        _ffmpegPathSaved = SettingsFields.Trimmed(_ffmpegPath);

        _loaded = true;
    }

    private async Task SaveLightroomAutoReleaseAsync()
    {
        // Stores the bound checkbox value as the text "true" or "false".
        await Repository.SetValueAsync("AutoReleaseAfterEditing",
            _lightroomAutoRelease ? "true" : "false");
        Toasts.Success(L["Settings_Saved"], L["Settings_PhotoEditorTitle"]);
    }

    private void InstallLightroomPlugin()
    {
        // Runs synchronously; any status besides Installed and SourceMissing falls through to the
        // generic failure toast.
        switch (Lightroom.InstallPlugin())
        {
            case LightroomPluginInstallStatus.Installed:
                Toasts.Success(L["Lightroom_PluginInstalled"], L["Settings_PhotoEditorTitle"]);
                break;
            case LightroomPluginInstallStatus.SourceMissing:
                Toasts.Error(L["Lightroom_PluginSourceMissing"], L["Settings_PhotoEditorTitle"]);
                break;
            default:
                Toasts.Error(L["Lightroom_PluginInstallFailed"], L["Settings_PhotoEditorTitle"]);
                break;
        }
    }

    private async Task AdoptLightroomTemplateAsync()
    {
        // Copied to a local so the null check and the later calls use the same instance.
        var setup = _lightroomSetup;
        if (setup is null)
        {
            return;
        }

        // Set before the first await so the page can show the template action as busy while
        // adoption runs; the finally clears it even when a call throws.
        _lightroomTemplateBusy = true;
        try
        {
            var result = await setup.AdoptTemplateAsync(default);
            switch (result)
            {
                case LightroomTemplateResult.Adopted:
                    // Only on success is the template re-read and the outdated flag cleared, both
                    // in the repository and in the field.
                    _lightroomTemplate = await setup.GetTemplateAsync(default);
                    await Repository.SetValueAsync("LightroomTemplateOutdated", "false", default);
                    _lightroomTemplateOutdated = false;
                    Toasts.Success(L["Lightroom_TemplateAdopted"], L["Settings_PhotoEditorTitle"]);
                    break;
                case LightroomTemplateResult.NotFound:
                    Toasts.Error(L["Lightroom_TemplateNotFound"], L["Settings_PhotoEditorTitle"]);
                    break;
                case LightroomTemplateResult.StillOpen:
                    Toasts.Error(L["Lightroom_TemplateStillOpen"], L["Settings_PhotoEditorTitle"]);
                    break;
                case LightroomTemplateResult.NotEmpty:
                    Toasts.Error(L["Lightroom_TemplateNotEmpty"], L["Settings_PhotoEditorTitle"]);
                    break;
                default:
                    Toasts.Error(L["Lightroom_TemplateNotACatalog"], L["Settings_PhotoEditorTitle"]);
                    break;
            }
        }
        finally
        {
            _lightroomTemplateBusy = false;
        }
    }

    private async Task DisableLightroomPromptAsync()
    {
        var setup = _lightroomSetup;
        if (setup is null)
        {
            return;
        }

        // The user must confirm before the bridge is called; cancelling returns with no change.
        var confirmed = await Dialogs.ConfirmAsync(
            L["Lightroom_PromptDisable"],
            L["Lightroom_PromptConfirm"],
            new ConfirmDialogOptions { ConfirmText = L["Lightroom_PromptDisable"], CancelText = L["Action_Cancel"] });
        if (!confirmed.Confirmed)
        {
            return;
        }

        switch (setup.DisableRelaunchPrompt())
        {
            // Disabling an already disabled prompt is reported as success too.
            case LightroomPromptResult.Disabled or LightroomPromptResult.AlreadyDisabled:
                Toasts.Success(L["Lightroom_PromptDisabled"], L["Settings_PhotoEditorTitle"]);
                break;
            case LightroomPromptResult.LightroomRunning:
                Toasts.Error(L["Lightroom_PromptQuitFirst"], L["Settings_PhotoEditorTitle"]);
                break;
            case LightroomPromptResult.NotSupported:
                Toasts.Error(L["Lightroom_PromptWindows"], L["Settings_PhotoEditorTitle"]);
                break;
            default:
                Toasts.Error(L["Lightroom_PromptFailed"], L["Settings_PhotoEditorTitle"]);
                break;
        }
    }

    private async Task SaveResolveAsync()
    {
        // Values are normalised once and used for storage, the form fields and the snapshot, so
        // after saving the dirty check compares equal values.
        var resolve = ResolveValues;
        await Repository.SetValueAsync("ResolvePythonPath", resolve.Python, default);
        await Repository.SetValueAsync("ResolveScriptingApiPath", resolve.ScriptingApi, default);
        (_resolvePythonPath, _resolveScriptingApiPath) = resolve;
        _resolveSaved = resolve;
        Toasts.Success(L["Settings_Saved"], L["Settings_ResolveTitle"]);
    }

    private async Task SetUpResolveAsync()
    {
        _resolveSearching = true;
        try
        {
            // Detected paths replace the form values and are saved at once; a null path becomes an
            // empty string. If detection throws, nothing is saved, but the finally still clears
            // the searching flag.
            var setup = await ResolveBridge.DetectSetupAsync(default);
            _resolveSetup = setup;
            _resolvePythonPath = setup.PythonPath ?? string.Empty;
            _resolveScriptingApiPath = setup.ScriptingApiPath ?? string.Empty;
            await SaveResolveAsync();
        }
        finally
        {
            _resolveSearching = false;
        }
    }

    private void EnableResolveScripting()
    {
        switch (ResolveBridge.EnableExternalScripting())
        {
            case ResolveScriptingSwitch.Enabled:
                // The cached detection result is updated through a copy with scripting marked
                // enabled; if no detection has run yet, nothing is cached and only the toast
                // shows.
                if (_resolveSetup is { } setup)
                {
                    _resolveSetup = setup with { ExternalScriptingEnabled = true };
                }
                Toasts.Success(L["Resolve_ScriptingEnabled"], L["Settings_ResolveTitle"]);
                break;
            case ResolveScriptingSwitch.ResolveRunning:
                Toasts.Error(L["Resolve_ScriptingQuitFirst"], L["Settings_ResolveTitle"]);
                break;
            case ResolveScriptingSwitch.PreferencesMissing:
                Toasts.Error(L["Resolve_ScriptingPreferencesMissing"], L["Settings_ResolveTitle"]);
                break;
            default:
                Toasts.Error(L["Resolve_ScriptingSwitchFailed"], L["Settings_ResolveTitle"]);
                break;
        }
    }

    private async Task SaveFfmpegAsync()
    {
        // Normalised before saving so the field, the stored value and the saved copy all hold the
        // same string and FfmpegPathChanged reads false afterwards.
        _ffmpegPath = SettingsFields.Trimmed(_ffmpegPath);
        await Repository.SetValueAsync("FfmpegPath", _ffmpegPath, default);
        _ffmpegPathSaved = _ffmpegPath;
        Toasts.Success(L["Settings_Saved"], L["Settings_FfmpegTitle"]);
    }

    /// <summary>
    /// The event may be raised off the render thread, so InvokeAsync runs StateHasChanged on the
    /// component's dispatcher; the returned task is discarded.
    /// </summary>
    private void OnLightroomChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removing the handler keeps the bridge from calling StateHasChanged on a page that is no
    /// longer rendered.
    /// </summary>
    public void Dispose() => Lightroom.StateChanged -= OnLightroomChanged;

    /// <summary>The Resolve settings as one comparable set, for the dirty check.</summary>
    private sealed record ResolveForm(string Python, string ScriptingApi);
}
