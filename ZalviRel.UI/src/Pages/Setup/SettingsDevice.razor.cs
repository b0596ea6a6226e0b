/*
 * A device settings page that loads stored values when it starts, shows them as cards, and writes
 * each card back to the settings repository as string values. Every card keeps a record of its
 * last committed values. Its Save button is disabled while a new record built from the current
 * fields equals that saved record under record value equality. Optional services decide which
 * cards appear: the server card needs a remote system-info provider, the background card needs a
 * registered IBackgroundHost, and the notifications card needs a supported ISystemNotifier.
 * Nothing but the header and a loading indicator renders until OnInitializedAsync sets _loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Diagnostics.Hardware;
using ZalviRel.Core.Media;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Diagnostics;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Components;
using ZalviRel.UI.Layout;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;
using ZalviRel.UI.Services.Updates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
namespace ZalviRel.UI.Pages.Setup;

/// <summary>
/// The device's own settings, under <c>/settings/device</c> and gated on <c>catalog-administration</c>:
/// the server this install talks to, updates, background behaviour, system notifications and the
/// media cache.
/// </summary>
/// <remarks>
/// One card per section, each with its own Save, enabled only while the card's values differ from
/// the committed ones.
/// </remarks>
[Authorize(Policy = "catalog-administration")]
[Route("/settings/device")]
[Layout(typeof(SettingsLayout))]
public class SettingsDevice : ComponentBase
{
    /// <summary>The public installer for Windows, linked where this install cannot update itself.</summary>
    private const string WindowsInstallerUrl =
        "https://downloads.example/updates/win/zalvirel-win-Setup.exe";

    /// <summary>The public installer for macOS, linked where this install cannot update itself.</summary>
    private const string MacInstallerUrl =
        "https://downloads.example/updates/osx/zalvirel-osx-Setup.pkg";

    /// <summary>How long the test notification waits, so there is time to switch away from the app.</summary>
    private static readonly TimeSpan ProbeDelay = TimeSpan.FromSeconds(5);

    [Inject] private ISettingsRepository Repository { get; set; } = null!;
    /// <summary>
    /// Used to resolve optional services (background host, system notifier, time provider) that may
    /// not be registered; GetService returns null for those, and the page hides or skips the
    /// matching feature.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IAppUpdateService Updates { get; set; } = null!;
    [Inject] private ISystemInfoProvider SystemInfoProvider { get; set; } = null!;
    /// <summary>The configuration in effect — the deployment's server address, which a saved address
    /// takes over from (the restart note checks the difference).</summary>
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    /// <summary>Confirms a save or reports an update check.</summary>
    [Inject] private ToastService Toasts { get; set; } = null!;
    /// <summary>
    /// Indexed by resource key; `.Value` is taken where a plain string is needed, such as a format
    /// string.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    // Each card's own Save button lives in its footer.
    private bool _loaded;

    // --- Server: the deployment this install serves ------------------------------------
    private string _serverBaseUrl = string.Empty;
    /// <summary>
    /// Held exactly as typed; ServerValues trims it before it is compared or saved, and the card
    /// shows it in a password-type input.
    /// </summary>
    private string _serverApiToken = string.Empty;
    /// <summary>The address from configuration; a saved address that differs takes over only at the
    /// next start, so the section is marked as pending a restart.</summary>
    private string _serverBaseUrlInEffect = string.Empty;
    /// <summary>
    /// Assigned in OnInitializedAsync and replaced after each save; the rendering code reads it
    /// only once _loaded is true.
    /// </summary>
    private ServerForm _serverSaved;
    /// <summary>
    /// True while a connection test runs; it disables the Test button and switches its label.
    /// </summary>
    private bool _serverChecking;
    private bool _serverCheckSucceeded;
    /// <summary>
    /// Null hides the result paragraph; otherwise the text is shown in hint style on success and
    /// error style on failure.
    /// </summary>
    private string? _serverCheckMessage;

    /// <summary>Whether the saved server address differs from the one the running deployment uses.</summary>
    private bool ServerRestartPending =>
        _serverSaved.BaseUrl.Length > 0
        && !string.Equals(_serverSaved.BaseUrl, _serverBaseUrlInEffect, StringComparison.OrdinalIgnoreCase);

    /// <summary>The server's committed values, named so Save can compare against what was saved.</summary>
    private sealed record ServerForm(string BaseUrl, string ApiToken);

    /// <summary>
    /// A fresh record on each read, so `==` compares trimmed contents with _serverSaved. Adding a
    /// trailing space to a saved address still yields an equal record, so Save stays disabled.
    /// </summary>
    private ServerForm ServerValues =>
        new(SettingsFields.Trimmed(_serverBaseUrl), SettingsFields.Trimmed(_serverApiToken));

    /// <summary>
    /// Both keys are written before _serverSaved moves, so if a write throws, the saved record is
    /// unchanged and Save stays enabled.
    /// </summary>
    private async Task SaveServerAsync()
    {
        // Clears the previous test result, which may describe values that have just been replaced.
        _serverCheckMessage = null;
        var server = ServerValues;
        await Repository.SetValueAsync("ServerBaseUrl", server.BaseUrl);
        await Repository.SetValueAsync("ServerApiToken", server.ApiToken);
        _serverSaved = server;
        Toasts.Success(L["Settings_Saved"], L["Settings_ServerTitle"]);
    }

    /// <remarks>
    /// Reads the system-info endpoint, which answers only when the address and the token both work.
    /// A check must answer what a save will do, so it saves first.
    /// </remarks>
    private async Task TestServerAsync()
    {
        // Saving first means the test always reports on the values now stored, even if the user
        // never pressed Save.
        await SaveServerAsync();
        // The flag becomes visible at the first await, when the event handler yields and the page
        // re-renders with the Test button disabled.
        _serverChecking = true;
        _serverCheckMessage = null;
        try
        {
            // Only Status, Info and Message of the snapshot are used below.
            var snapshot = await SystemInfoProvider.GetAsync();
            // Only Available counts as success, so NotConfigured and any other status render in
            // the error style.
            _serverCheckSucceeded = snapshot.Status is SystemInfoStatus.Available;
            // A successful test puts the host name into the localized template, or an empty string
            // when Info is null. Other failures show the provider's own message, falling back to a
            // generic text.
            _serverCheckMessage = snapshot.Status switch
            {
                SystemInfoStatus.Available =>
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        L["Settings_ServerTestSucceeded"].Value, snapshot.Info?.HostName ?? string.Empty),
                SystemInfoStatus.NotConfigured => L["Settings_ServerNotConfigured"],
                _ => snapshot.Message ?? L["Settings_ServerTestFailed"].Value,
            };
        }
        finally
        {
            // Reset in finally, so the Test button comes back even if GetAsync throws; the
            // exception still propagates.
            _serverChecking = false;
        }
    }

    /// <summary>
    /// True while an update check runs; it disables the Check button and changes its label.
    /// </summary>
    private bool _updateChecking;

    /// <summary>
    /// Asks the update feed whether a newer version is available and reports the outcome in a toast.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        // Set before the await so the re-render at the first yield shows the checking state.
        _updateChecking = true;
        try
        {
            // Idle is treated as up to date and Found as an available update. Every other result,
            // present or future, takes the error branch.
            switch (await Updates.CheckAsync())
            {
                case AppUpdateCheckResult.Idle:
                    Toasts.Success(L["Settings_UpdateUpToDate"], L["Settings_UpdateTitle"]);
                    break;
                case AppUpdateCheckResult.Found:
                    Toasts.Success(
                        string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            L["Update_AvailableText"].Value, Updates.AvailableVersion ?? string.Empty),
                        L["Update_AvailableTitle"]);
                    break;
                default:
                    Toasts.Error(L["Settings_UpdateCheckFailed"], L["Settings_UpdateTitle"]);
                    break;
            }
        }
        finally
        {
            // Cleared in finally, so a thrown check does not leave the button disabled.
            _updateChecking = false;
        }
    }

    /// <summary>Why the start-at-login entry could not be written, or <c>null</c> when it could.</summary>
    private string? _backgroundError;

    // --- Background: where the app lives once it is running (the desktop shell) --------
    private bool _runInBackground;
    /// <summary>
    /// Loaded from the host itself, not from the repository, so it reflects the real login entry.
    /// </summary>
    private bool _startAtLogin;
    /// <summary>
    /// Stays null when no background host exists; the card and its Save comparison are then never
    /// rendered.
    /// </summary>
    private BackgroundForm _backgroundSaved;

    /// <summary>
    /// Compared by value with _backgroundSaved to decide whether Save is enabled.
    /// </summary>
    private BackgroundForm BackgroundValues => new(_runInBackground, _startAtLogin);

    /// <summary>
    /// Looked up on every access and null when no host is registered. A null host hides the card
    /// and turns SaveBackgroundAsync into a no-op.
    /// </summary>
    private IBackgroundHost? BackgroundHost => Services.GetService(typeof(IBackgroundHost)) as IBackgroundHost;

    /// <summary>The background behaviour, named so Save can compare against what was saved.</summary>
    private sealed record BackgroundForm(bool RunInBackground, bool StartAtLogin);

    private async Task SaveBackgroundAsync()
    {
        // Without a host there is nothing to apply, so nothing is persisted either.
        if (BackgroundHost is not { } host) return;
        _backgroundError = null;

        // Persisted as "true"/"false" before the running host is told, so the stored value and the
        // live setting agree.
        await Repository.SetValueAsync(
            "DesktopRunInBackground", _runInBackground ? "true" : "false");
        // Takes effect on the running host at once, with no restart.
        host.RunInBackground = _runInBackground;

        try
        {
            // Writing the login entry can fail for permission or I/O reasons; only the four
            // exception types below are caught, and any other propagates.
            host.SetStartAtLogin(_startAtLogin);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException
            or System.IO.IOException or InvalidOperationException)
        {
            // On failure the checkbox reverts to what the host actually reports, and the saved
            // record matches it. Save is then disabled again, the error paragraph shows, and no
            // success toast appears.
            _backgroundError = L["Settings_BackgroundStartAtLoginFailed"];
            _startAtLogin = host.StartsAtLogin;
            _backgroundSaved = BackgroundValues;
            return;
        }

        // Reached only when the login entry was written, so the success toast never follows a
        // failure.
        _backgroundSaved = BackgroundValues;
        Toasts.Success(L["Settings_Saved"], L["Settings_BackgroundTitle"]);
    }

    // --- Notifications: only where there is an OS to deliver to (the desktop shell) ----
    private ISystemNotifier? _notifier;
    /// <summary>
    /// Both reading and writing it require a notifier, as _notifier is null otherwise.
    /// </summary>
    private bool _systemNotifications;
    /// <summary>
    /// Drives the warning paragraph; set from the latest permission answer.
    /// </summary>
    private bool _systemNotificationsDenied;
    /// <summary>
    /// True for the whole probe, including the delay, so the probe button cannot be pressed again
    /// meanwhile.
    /// </summary>
    private bool _systemNotificationsProbing;

    // --- Media cache & remote analysis -------------------------------------------------
    private long _mediaCacheMaxBytes = 20L * 1024 * 1024 * 1024;
    /// <summary>
    /// Built once during initialization, so it always contains the value that was loaded.
    /// </summary>
    private IReadOnlyList<SelectOption<long>> _mediaCacheOptions = [];
    private bool _analysisAcceptRemoteWork;
    /// <summary>
    /// The record type compares the ceiling and the remote-work flag together, so either change
    /// enables Save.
    /// </summary>
    private MediaCacheForm _mediaCacheSaved;

    /// <summary>
    /// A new record on each read; value equality with _mediaCacheSaved drives the Save button.
    /// </summary>
    private MediaCacheForm MediaCacheValues => new(_mediaCacheMaxBytes, _analysisAcceptRemoteWork);

    /// <summary>
    /// The media-cache card's committed values, named so Save can compare against what was saved.
    /// </summary>
    private sealed record MediaCacheForm(long MaxBytes, bool AcceptWork);

    /// <summary>
    /// Called directly by the checkbox's CheckedChanged, so this card saves on change and has no
    /// Save button. Turning it off leaves granted at true, which clears any denial warning.
    /// </summary>
    private async Task SetSystemNotificationsAsync(bool enabled)
    {
        if (_notifier is not { } notifier)
        {
            return;
        }

        // Updated before any await so the checkbox shows the new state while permission is
        // pending.
        _systemNotifications = enabled;
        await Repository.SetValueAsync(
            "SystemNotificationsEnabled", enabled ? "true" : "false");
        var granted = true;
        if (enabled)
        {
            // Not cancellable; the call may wait on an OS prompt for as long as the user takes.
            granted = await notifier.RequestPermissionAsync(CancellationToken.None);
        }

        // A late result renders into whatever the switch has become since; skipped once superseded —
        // the next choice answers for the state now.
        if (_systemNotifications == enabled)
        {
            // Example: the user turns the switch on, and while the prompt is open turns it off.
            // The late denial of the first call no longer matches and is dropped.
            _systemNotificationsDenied = !granted;
        }
    }

    /// <summary>
    /// Saves the cache ceiling and whether this device accepts remote analysis work.
    /// </summary>
    private async Task SaveMediaCacheAsync()
    {
        // The invariant culture keeps the number free of locale digit grouping, so it reads back
        // the same in any culture.
        await Repository.SetValueAsync(
            "MediaCacheMaxBytes", _mediaCacheMaxBytes.ToString(CultureInfo.InvariantCulture));
        await Repository.SetValueAsync(
            "AnalysisAcceptRemoteWork", _analysisAcceptRemoteWork ? "true" : "false");
        // Recorded only after both writes succeed; a throw leaves Save enabled.
        _mediaCacheSaved = MediaCacheValues;
        Toasts.Success(L["Settings_MediaCacheSavedHint"], L["Settings_MediaCacheTitle"]);
    }

    /// <summary>
    /// Sends one test notification after ProbeDelay, leaving time to leave the app and see it
    /// arrive from the OS.
    /// </summary>
    private async Task SendTestNotificationAsync()
    {
        if (_notifier is not { } notifier)
        {
            return;
        }

        // Cleared in finally, so the probe button comes back even if the permission request, the
        // delay or Send throws.
        _systemNotificationsProbing = true;
        try
        {
            // Asks again on each probe, so the warning reflects the current OS answer rather than
            // the one from toggling.
            var granted = await notifier.RequestPermissionAsync(CancellationToken.None);
            _systemNotificationsDenied = !granted;
            // Renders the permission result at once, since the handler keeps running through the
            // delay before the framework would re-render on completion.
            StateHasChanged();
            // A registered TimeProvider, for example a fake in tests, controls the delay;
            // otherwise the system clock is used.
            await Task.Delay(ProbeDelay, Services.GetService(typeof(System.TimeProvider)) as TimeProvider ?? TimeProvider.System);
            // The first argument is passed through to the notifier as written; the body text comes
            // from localized resources.
            notifier.Send("ingest.studio", L["Settings_SystemNotificationsProbeText"].Value);
        }
        finally
        {
            // Re-enables the probe button once the notification has been handed to the notifier.
            _systemNotificationsProbing = false;
        }
    }

    /// <summary>The cache ceiling measured in binary gigabytes, matching how the options are built.</summary>
    private static string FormatGigabytes(long bytes) =>
        (bytes / 1_073_741_824d).ToString("0.#", CultureInfo.CurrentCulture) + " GB";

    /// <summary>
    /// Every card's fields and its saved record are filled here before _loaded is set, and
    /// BuildRenderTree relies on that order.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A missing setting becomes an empty string, so a fresh install starts with empty fields.
        _serverBaseUrl = await Repository.GetValueAsync("ServerBaseUrl") ?? string.Empty;
        _serverApiToken = await Repository.GetValueAsync("ServerApiToken") ?? string.Empty;
        // The baseline for the Save button, taken from the trimmed loaded values.
        _serverSaved = ServerValues;
        // Compared case-insensitively with the saved address to show the restart-pending warning.
        _serverBaseUrlInEffect = SettingsFields.Trimmed(Configuration["Server:BaseUrl"]);
        // Background settings are read only when a host exists; otherwise the fields keep their
        // defaults and the card stays hidden.
        if (BackgroundHost is { } host)
        {
            _runInBackground = BackgroundHostDefaults.ParseRunInBackground(
                await Repository.GetValueAsync("DesktopRunInBackground"));
            // The host reports whether the entry exists, which may differ from anything the page
            // saved earlier.
            _startAtLogin = host.StartsAtLogin;
            _backgroundSaved = BackgroundValues;
        }

        // The notifier must both be registered and report IsSupported. Otherwise _notifier stays
        // null, the card is hidden, and both notification handlers return at once.
        if (Services.GetService(typeof(ISystemNotifier)) is ISystemNotifier { IsSupported: true } notifier)
        {
            _notifier = notifier;
            _systemNotifications = SystemNotificationDefaults.IsEnabled(
                await Repository.GetValueAsync("SystemNotificationsEnabled"));
        }

        // The options are 5–250 GiB plus the stored value; Distinct drops the stored value when it
        // is a preset, and Order sorts ascending. Example: a stored 30 GiB gives seven options,
        // with "30 GB" between 20 and 50.
        _mediaCacheMaxBytes = MediaCacheDefaults.ParseMaxBytes(
            await Repository.GetValueAsync("MediaCacheMaxBytes"));
        // Round numbers a user would type, placed beside whatever was saved in case it is not one.
        _mediaCacheOptions = new[] { 5L, 10L, 20L, 50L, 100L, 250L }
            .Select(gigabytes => gigabytes * 1024 * 1024 * 1024).Append(_mediaCacheMaxBytes)
            .Distinct().Order()
            .Select(bytes => new SelectOption<long>(bytes, FormatGigabytes(bytes))).ToList();
        // Part of the media-cache card's record, so it is loaded before _mediaCacheSaved is taken.
        _analysisAcceptRemoteWork = HostWorkDefaults.ParseAcceptWork(
            await Repository.GetValueAsync("AnalysisAcceptRemoteWork"));
        _mediaCacheSaved = MediaCacheValues;
        // Set last, so the cards never render with half-loaded fields or null saved records.
        _loaded = true;
    }

    /// <summary>
    /// Built by hand. Each card sits in its own region, so the sequence numbers inside the card
    /// builders restart at zero without clashing with the numbers here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsSectionHeader>(0);
        builder.AddComponentParameter(1, "TitleKey", "Settings_SectionDevice");
        builder.CloseComponent();

        // Until initialization finishes, only the header and a loading indicator are shown.
        if (!_loaded)
        {
            builder.OpenComponent<LoadingIndicator>(2);
            builder.CloseComponent();
            return;
        }

        // The server card appears only when system info comes from a remote provider; otherwise
        // there is no address to configure.
        if (SystemInfoProvider.IsRemote)
        {
            builder.OpenRegion(3);
            BuildServerCard(builder);
            builder.CloseRegion();
        }

        builder.OpenRegion(4);
        BuildUpdateCard(builder);
        builder.CloseRegion();

        // Hidden when no background host is registered, matching the no-op in SaveBackgroundAsync.
        if (BackgroundHost is not null)
        {
            builder.OpenRegion(5);
            BuildBackgroundCard(builder);
            builder.CloseRegion();
        }

        // Hidden unless a supported notifier was found during initialization.
        if (_notifier is not null)
        {
            builder.OpenRegion(6);
            BuildNotificationsCard(builder);
            builder.CloseRegion();
        }

        builder.OpenRegion(7);
        BuildMediaCacheCard(builder);
        builder.CloseRegion();
    }

    private void BuildServerCard(RenderTreeBuilder builder) =>
        BuildCard(builder, L["Settings_ServerTitle"], content =>
        {
            AddParagraph(content, 0, "form-hint", L["Settings_ServerHint"]);

            content.OpenElement(1, "div");
            content.AddAttribute(2, "class", "form-field");
            AddLabel(content, 3, "server-base-url", L["Settings_ServerBaseUrlLabel"]);
            content.AddMarkupContent(4, " ");
            content.OpenComponent<BbInput>(5);
            content.AddComponentParameter(6, "Id", "server-base-url");
            // Immediate updates copy each keystroke into the field, so the Save button's enabled
            // state follows typing.
            content.AddComponentParameter(7, "UpdateTiming", UpdateTiming.Immediate);
            content.AddComponentParameter(8, "Value", _serverBaseUrl);
            content.AddComponentParameter(9, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _serverBaseUrl = value));
            // The expression identifies the bound field for the input's validation support.
            content.AddComponentParameter(10, "ValueExpression", (Expression<Func<string>>)(() => _serverBaseUrl));
            content.CloseComponent();
            AddParagraph(content, 11, "form-hint", L["Settings_ServerBaseUrlHint"]);
            // Shown once the saved address differs from configuration, and only after a save,
            // because ServerRestartPending reads _serverSaved.
            if (ServerRestartPending)
            {
                AddParagraph(content, 12, "form-warning", L["Settings_ServerRestartRequired"]);
            }
            content.CloseElement();

            content.OpenElement(13, "div");
            content.AddAttribute(14, "class", "form-field");
            AddLabel(content, 15, "server-token", L["Settings_ServerTokenLabel"]);
            content.AddMarkupContent(16, " ");
            content.OpenComponent<BbInput>(17);
            content.AddComponentParameter(18, "Id", "server-token");
            // Masks the token on screen; the value itself is unchanged.
            content.AddComponentParameter(19, "Type", InputType.Password);
            content.AddComponentParameter(20, "UpdateTiming", UpdateTiming.Immediate);
            content.AddComponentParameter(21, "Value", _serverApiToken);
            content.AddComponentParameter(22, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _serverApiToken = value));
            content.AddComponentParameter(23, "ValueExpression", (Expression<Func<string>>)(() => _serverApiToken));
            content.CloseComponent();
            AddParagraph(content, 24, "form-hint", L["Settings_ServerTokenHint"]);
            content.CloseElement();

            if (_serverCheckMessage is not null)
            {
                // The test result always goes under the token field, styled by whether the last
                // check succeeded.
                AddParagraph(content, 25, _serverCheckSucceeded ? "form-hint" : "form-error", _serverCheckMessage);
            }
        }, footer =>
        {
            // Disabled while the trimmed fields equal the saved record, so an edit that only adds
            // spaces does not enable it.
            AddButton(footer, 0, SaveServerAsync, ServerValues == _serverSaved, L["Action_Save"]);
            footer.AddMarkupContent(1, " ");
            // Test is disabled only while a check runs and not when nothing changed, because it
            // saves before checking.
            AddButton(footer, 2, TestServerAsync, _serverChecking,
                _serverChecking ? L["Settings_ServerTesting"] : L["Settings_ServerTest"], ButtonVariant.Outline);
        });

    private void BuildUpdateCard(RenderTreeBuilder builder) =>
        BuildCard(builder, L["Settings_UpdateTitle"], content =>
        {
            // When self-update is unsupported, installer links replace the version information and
            // the Check button.
            if (Updates.IsSupported)
            {
                AddParagraph(content, 0, "form-hint", L["Settings_UpdateHint"]);
                AddParagraph(content, 1, "form-hint",
                    string.Format(CultureInfo.CurrentCulture,
                        L["Settings_UpdateCurrentVersion"].Value, Updates.CurrentVersion ?? string.Empty));
                // The available version is shown only while the update service reports a status
                // other than Idle.
                if (Updates.Status != AppUpdateStatus.Idle)
                {
                    // Reads the service's status on each render, so it reflects the last check
                    // made anywhere in the app.
                    AddParagraph(content, 2, "form-hint",
                        string.Format(CultureInfo.CurrentCulture,
                            L["Update_AvailableText"].Value, Updates.AvailableVersion ?? string.Empty));
                }
            }
            else
            {
                // Both installer links are shown regardless of the current operating system.
                AddParagraph(content, 3, "form-hint", L["Settings_UpdateUnsupportedHint"]);
                AddParagraph(content, 4, "form-hint", L["Settings_DownloadHint"]);
                content.OpenElement(5, "p");
                content.AddAttribute(6, "class", "form-hint");
                AddDownloadLink(content, 7, WindowsInstallerUrl, L["Settings_DownloadWindows"]);
                content.AddMarkupContent(8, " · ");
                AddDownloadLink(content, 9, MacInstallerUrl, L["Settings_DownloadMac"]);
                content.CloseElement();
            }
        }, Updates.IsSupported
            ? (RenderFragment)(footer => AddButton(footer, 0, CheckForUpdatesAsync, _updateChecking,
                _updateChecking ? L["Settings_UpdateChecking"] : L["Settings_UpdateCheckNow"]))
            : null);

    private void BuildBackgroundCard(RenderTreeBuilder builder) =>
        BuildCard(builder, L["Settings_BackgroundTitle"], content =>
        {
            // The two background options save together through the card's single Save button.
            AddCheckboxField(content, 0, _runInBackground, value => _runInBackground = value,
                () => _runInBackground, L["Settings_BackgroundRunLabel"], L["Settings_BackgroundRunHint"]);
            AddCheckboxField(content, 1, _startAtLogin, value => _startAtLogin = value,
                () => _startAtLogin, L["Settings_BackgroundStartAtLoginLabel"], L["Settings_BackgroundStartAtLoginHint"]);
            // Holds the start-at-login failure until the next save attempt clears it.
            if (_backgroundError is not null)
            {
                AddParagraph(content, 2, "form-error", _backgroundError);
            }
        }, footer => AddButton(footer, 0, SaveBackgroundAsync, BackgroundValues == _backgroundSaved, L["Action_Save"]));

    private void BuildNotificationsCard(RenderTreeBuilder builder) =>
        BuildCard(builder, L["Settings_SystemNotificationsTitle"], content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "form-field");
            content.OpenElement(2, "label");
            content.AddAttribute(3, "class", "facet-option");
            content.OpenComponent<BbCheckbox>(4);
            content.AddComponentParameter(5, "Id", "system-notifications");
            content.AddComponentParameter(6, "Checked", _systemNotifications);
            // Bound directly to the save-on-change handler, with no value expression and no
            // separate Save.
            content.AddComponentParameter(7, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, SetSystemNotificationsAsync));
            content.CloseComponent();
            content.AddMarkupContent(8, " ");
            content.OpenElement(9, "span");
            content.AddContent(10, L["Settings_SystemNotificationsLabel"].Value);
            content.CloseElement();
            content.CloseElement();
            AddParagraph(content, 11, "form-hint", L["Settings_SystemNotificationsHint"]);
            if (_systemNotificationsDenied)
            {
                AddParagraph(content, 12, "form-warning", L["Settings_SystemNotificationsDenied"]);
            }
            // Closes the form-field div opened at sequence 0; the hint and any warning sit inside
            // it.
            content.CloseElement();
        }, footer =>
        {
            // Disabled during the permission request and the five-second wait, which stops
            // overlapping probes.
            AddButton(footer, 0, SendTestNotificationAsync, _systemNotificationsProbing,
                L["Settings_SystemNotificationsProbe"], ButtonVariant.Outline);
            AddParagraph(footer, 1, "form-hint", L["Settings_SystemNotificationsProbeHint"]);
        });

    private void BuildMediaCacheCard(RenderTreeBuilder builder) =>
        BuildCard(builder, L["Settings_MediaCacheTitle"], content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "form-field");
            content.OpenComponent<BbLabel>(2);
            // The select sits inside the label's content, which links it to its caption without a
            // For/Id pair.
            content.AddAttribute(3, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(4, L["Settings_MediaCacheLimitLabel"].Value);
                label.AddMarkupContent(5, " ");
                label.OpenComponent<BbFormFieldSelect<long>>(6);
                // The option list already contains the current value, so the select can always
                // show it.
                label.AddComponentParameter(7, "Options", _mediaCacheOptions);
                label.AddComponentParameter(8, "Value", _mediaCacheMaxBytes);
                label.AddComponentParameter(9, "ValueChanged",
                    EventCallback.Factory.Create<long>(this, value => _mediaCacheMaxBytes = value));
                label.AddComponentParameter(10, "ValueExpression", (Expression<Func<long>>)(() => _mediaCacheMaxBytes));
                label.CloseComponent();
            }));
            content.CloseComponent();
            AddParagraph(content, 11, "form-hint", L["Settings_MediaCacheLimitHint"]);
            content.CloseElement();

            // Shares the media-cache Save button, even though it is a separate setting.
            AddCheckboxField(content, 12, _analysisAcceptRemoteWork, value => _analysisAcceptRemoteWork = value,
                () => _analysisAcceptRemoteWork, L["Settings_AnalysisAcceptRemoteLabel"], L["Settings_AnalysisAcceptRemoteHint"]);
        }, footer => AddButton(footer, 0, SaveMediaCacheAsync, MediaCacheValues == _mediaCacheSaved, L["Action_Save"]));

    /// <summary>A card with a title, its content and, where given, a footer.</summary>
    private static void BuildCard(RenderTreeBuilder builder, string title, RenderFragment content, RenderFragment? footer)
    {
        // Each card is capped at the "max-w-xl" width class.
        builder.OpenComponent<BbCard>(0);
        builder.AddComponentParameter(1, "Class", "max-w-xl");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(3);
            card.AddAttribute(4, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BbCardTitle>(5);
                header.AddAttribute(6, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(7, title)));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardContent>(8);
            card.AddAttribute(9, "ChildContent", content);
            card.CloseComponent();

            // A null footer leaves the footer out entirely, as the update card does when updates
            // are unsupported.
            if (footer is not null)
            {
                card.OpenComponent<BbCardFooter>(10);
                card.AddAttribute(11, "ChildContent", footer);
                card.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wrapped in a region so each caller spends only one sequence number, while the paragraph uses
    /// 0–2 inside it.
    /// </summary>
    private static void AddParagraph(RenderTreeBuilder builder, int sequence, string cssClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// `For` names the input Id it belongs to, such as "server-base-url", so a click on the label
    /// focuses that input.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, int sequence, string forId, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbLabel>(0);
        builder.AddComponentParameter(1, "For", forId);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(label => label.AddContent(3, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Opens in a new tab, and "noopener" keeps the opened page from reaching this window through
    /// window.opener.
    /// </summary>
    private static void AddDownloadLink(RenderTreeBuilder builder, int sequence, string url, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", url);
        builder.AddAttribute(2, "target", "_blank");
        builder.AddAttribute(3, "rel", "noopener");
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// An instance method because the callback is created with this component as receiver, which
    /// makes the page re-render after the async handler finishes.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, Func<Task> onClick, bool disabled, string text,
        ButtonVariant? variant = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbButton>(0);
        // Variant is set only when one is given; otherwise the button's default style applies.
        if (variant is { } buttonVariant)
        {
            builder.AddComponentParameter(1, "Variant", buttonVariant);
        }
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(3, "Disabled", disabled);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(button => button.AddContent(5, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses the same markup as the notifications checkbox, but two-way bound through `changed` and
    /// `expression`, with the hint inside the same field div.
    /// </summary>
    private void AddCheckboxField(RenderTreeBuilder builder, int sequence, bool value, Action<bool> changed,
        Expression<Func<bool>> expression, string label, string hint)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "facet-option");
        builder.OpenComponent<BbCheckbox>(4);
        builder.AddComponentParameter(5, "Checked", value);
        builder.AddComponentParameter(6, "CheckedChanged", EventCallback.Factory.Create<bool>(this, changed));
        builder.AddComponentParameter(7, "CheckedExpression", expression);
        builder.CloseComponent();
        builder.AddMarkupContent(8, " ");
        builder.OpenElement(9, "span");
        builder.AddContent(10, label);
        builder.CloseElement();
        builder.CloseElement();
        AddParagraph(builder, 11, "form-hint", hint);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
