/*
 * Backs the settings page for backup targets and renders three cards in code: an S3 connection, a
 * Google Drive sign-in and, when a folder picker is supported, a disk backup. OnInitializedAsync
 * loads the stored values into the edit fields and copies them into the saved records. Each Save
 * writes through the settings repository and refreshes that copy, and each Save button stays
 * disabled while the edited record equals it. Disk backups are planned and confirmed here but run
 * in a runner whose Changed event re-renders the page, so the page subscribes on init and
 * unsubscribes in Dispose.
 */
using System.Globalization;
using System.Linq.Expressions;
using ZalviRel.Core.Storage.DiskBackup;
using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Interfaces.Storage.GoogleDrive;
using ZalviRel.UI.Components;
using ZalviRel.UI.Layout;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;
using ZalviRel.UI.Services.Platform;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Setup;

/// <summary>
///     The setup's remote and disk backup targets: an S3 bucket, Google
///     Drive, and a folder on disk.
/// </summary>
/// <remarks>
///     Catalog administrators only.  The S3 connection lives in a single
///     editable record: <see cref="S3Form" /> is a value type, so the
///     `value != savedValue` dirty flags the cards read stay value
///     comparisons.
/// </remarks>
[Layout(typeof(SettingsLayout))]
[Route("/settings/backup")]
[Authorize(Policy = "catalog-administration")]
public class SettingsBackup : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    [Inject] private ISettingsRepository Repository { get; set; } = null!;

    /// <summary>
    /// Used only to resolve the optional storage usage provider, which may have no registration.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;

    [Inject] private IRemoteStorage RemoteStorage { get; set; } = null!;

    [Inject] private ToastService Toasts { get; set; } = null!;

    [Inject] private DialogService Dialogs { get; set; } = null!;

    [Inject] private IGoogleDriveStorage Drive { get; set; } = null!;

    [Inject] private IGoogleDriveSignIn DriveSignIn { get; set; } = null!;

    [Inject] private IDiskBackupService DiskBackup { get; set; } = null!;

    /// <summary>
    /// Runs the disk copy outside the page; its Current, LastResult and Changed members drive the
    /// disk card's progress, outcome and re-renders.
    /// </summary>
    [Inject] private IDiskBackupRunner BackupRunner { get; set; } = null!;

    [Inject] private IFolderPicker FolderPicker { get; set; } = null!;

    /// <summary>
    /// Stays false until OnInitializedAsync has filled every field, and BuildRenderTree shows only
    /// a loading indicator until then.
    /// </summary>
    private bool _loaded;
    private string _s3ServiceUrl = string.Empty;
    private string _s3Region = string.Empty;
    private string _s3Bucket = string.Empty;
    private string _s3Prefix = string.Empty;
    private string _s3AccessKeyId = string.Empty;
    private string _s3SecretAccessKey = string.Empty;
    private bool _s3ForcePathStyle;
    private bool _autoBackup;
    /// <summary>
    /// Snapshot of the S3 form as last loaded or saved; the Save button is disabled while S3Values
    /// equals it.
    /// </summary>
    private S3Form _s3Saved;
    /// <summary>
    /// When set, the connection fields are neither rendered nor written, and only the auto-backup
    /// switch is saved.
    /// </summary>
    private bool _s3Managed;
    private bool _s3Checking;
    private bool _s3CheckSucceeded;
    private string? _s3CheckMessage;
    /// <summary>
    /// Null when no usage provider is registered, and the usage line and the Recount button are
    /// hidden in that case.
    /// </summary>
    private StorageUsage? _storageUsage;
    private bool _storageCounting;

    /// <summary>The S3 connection as edited.</summary>
    private S3Form S3Values => new(SettingsFields.Trimmed(_s3ServiceUrl),
        SettingsFields.Trimmed(_s3Region), SettingsFields.Trimmed(_s3Bucket),
        SettingsFields.Trimmed(_s3Prefix), SettingsFields.Trimmed(_s3AccessKeyId),
        SettingsFields.Trimmed(_s3SecretAccessKey), _s3ForcePathStyle, _autoBackup);

    private string _driveClientId = string.Empty;
    private string _driveClientSecret = string.Empty;
    /// <summary>
    /// An empty string means no account is connected; the Drive card and footer test its Length for
    /// that.
    /// </summary>
    private string _driveAccount = string.Empty;
    /// <summary>
    /// Snapshot of the Drive credentials as last loaded or saved, compared against DriveValues for
    /// the Save button.
    /// </summary>
    private DriveForm _driveSaved;
    private string? _driveQuota;
    private string? _driveMessage;
    private bool _driveMessageIsError;
    private bool _driveBusy;

    /// <summary>The Drive credentials as edited.</summary>
    private DriveForm DriveValues
        => new(SettingsFields.Trimmed(_driveClientId), SettingsFields.Trimmed(_driveClientSecret));

    private string? _backupError;
    /// <summary>
    /// Covers only the picking, planning and confirming steps; once the runner has started, the
    /// footer follows BackupRunner.Current instead.
    /// </summary>
    private bool _backupBusy;
    /// <summary>
    /// Bound to the verify checkbox and passed to both PlanAsync and TryStart, so the plan shown
    /// and the run started use the same mode.
    /// </summary>
    private bool _backupVerify;
    /// <summary>
    /// The folder of the last recorded disk backup, offered as the picker's starting folder and
    /// shown in the last-backup line.
    /// </summary>
    private string? _backupTarget;
    private DateTime? _lastBackupAt;

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first await, so a run that changes state while settings load still
        // triggers a re-render.
        BackupRunner.Changed += OnBackupChanged;

        var remote = await RemoteStorage.GetSettingsAsync(CancellationToken.None);
        _s3ServiceUrl = remote.ServiceUrl;
        _s3Region = remote.Region;
        _s3Bucket = remote.Bucket;
        _s3Prefix = remote.Prefix;
        _s3AccessKeyId = remote.AccessKeyId;
        _s3SecretAccessKey = remote.SecretAccessKey;
        _s3ForcePathStyle = remote.ForcePathStyle;
        _s3Managed = remote.Managed;

        var autoBackup = await Repository.GetValueAsync(
            "AutoBackup", CancellationToken.None);
        // The raw stored value is passed through RemoteStorageDefaults.IsAutoBackupEnabled, so an
        // unset key takes that helper's default rather than a plain parse.
        _autoBackup = RemoteStorageDefaults.IsAutoBackupEnabled(autoBackup);

        // Taken after every S3 field and the auto-backup switch are set, so the page opens with
        // S3Values equal to the snapshot and Save disabled.
        _s3Saved = S3Values;

        // Not every UI has a file manager; the usage line hides without it.
        var usageProvider = StorageUsage;
        if (usageProvider is not null)
            _storageUsage = await usageProvider.GetAsync(CancellationToken.None);

        var driveSettings = await Drive.GetSettingsAsync(CancellationToken.None);
        _driveClientId = driveSettings.ClientId;
        _driveClientSecret = driveSettings.ClientSecret;
        _driveAccount = driveSettings.Account;

        // Taken after the Drive fields are filled, for the same reason as the S3 snapshot.
        _driveSaved = DriveValues;
        await LoadLastBackupAsync();
        // Set last, so the cards render only once the remote, Drive and disk backup values are all
        // in place.
        _loaded = true;
    }

    /// <summary>
    /// Reads the target folder and the timestamp of the last disk backup; it is called at load and
    /// again when the runner reports a completed run.
    /// </summary>
    private async Task LoadLastBackupAsync()
    {
        _backupTarget = await Repository.GetValueAsync(
            "DiskBackupTarget", CancellationToken.None);
        var last = await Repository.GetValueAsync(
            "LastDiskBackup", CancellationToken.None);
        // A missing or unparsable timestamp becomes null, which hides the last-backup line.
        _lastBackupAt = ParseTimestamp(last);
    }

    /// <summary>
    ///     Saves the connection (when editable) and the auto-backup switch,
    ///     as submitted.
    /// </summary>
    private async Task SaveS3Async()
    {
        _s3CheckMessage = null;
        var form = S3Values;

        // In managed mode the connection comes from elsewhere, so none of these keys are written
        // even though the form still carries their loaded values.
        if (!_s3Managed)
        {
            await Repository.SetValueAsync(
                "S3ServiceUrl", form.ServiceUrl, CancellationToken.None);
            await Repository.SetValueAsync(
                "S3Region", form.Region, CancellationToken.None);
            await Repository.SetValueAsync(
                "S3Bucket", form.Bucket, CancellationToken.None);
            await Repository.SetValueAsync(
                "S3Prefix", form.Prefix, CancellationToken.None);
            // Keys reach this screen only when they can be stored on the
            // server.
            if (Repository.SupportsServerScopedValues)
            {
                await Repository.SetValueAsync(
                    "S3AccessKeyId", form.AccessKeyId, CancellationToken.None);
                await Repository.SetValueAsync(
                    "S3SecretAccessKey", form.SecretAccessKey, CancellationToken.None);
            }

            // Stored through bool.ToString, which gives "True" or "False", while AutoBackup below
            // is written as lowercase "true" or "false".
            await Repository.SetValueAsync("S3ForcePathStyle",
                form.ForcePathStyle.ToString(CultureInfo.InvariantCulture),
                CancellationToken.None);
        }

        await Repository.SetValueAsync("AutoBackup",
            form.AutoBackup ? "true" : "false", CancellationToken.None);

        // Refreshing the snapshot to the submitted record makes S3Values equal it again, which
        // disables the Save button on the next render.
        _s3Saved = form;
        Toasts.Success(L["Settings_Saved"], L["Settings_S3Title"]);
    }

    /// <summary>Saves and runs the connectivity test.</summary>
    private async Task TestS3Async()
    {
        // The save comes first, so pressing Test also stores the form; CheckAsync itself receives
        // no form values.
        await SaveS3Async();

        _s3Checking = true;
        _s3CheckMessage = null;
        try
        {
            var check = await RemoteStorage.CheckAsync(CancellationToken.None);
            _s3CheckSucceeded = check.Success;
            // A failed check without its own message falls back to the not-configured text, so a
            // failure always shows some message.
            _s3CheckMessage = check.Success
                ? L["Settings_S3TestSucceeded"]
                : check.Message ?? L["Settings_S3NotConfigured"].Value;
        }
        finally
        {
            // Reset in finally so the Test button is enabled again even when CheckAsync throws.
            _s3Checking = false;
        }
    }

    /// <summary>
    /// Resolved from the service provider on each access and null when no provider is registered,
    /// which is what hides the usage line and the Recount button.
    /// </summary>
    private IStorageUsageProvider? StorageUsage =>
        Services.GetService(typeof(IStorageUsageProvider)) as IStorageUsageProvider;

    /// <summary>
    ///     The current bucket use, or null when there is nothing to show.
    /// </summary>
    /// <remarks>
    ///     Held against the bucket quota when one is set.
    /// </remarks>
    private string? StorageUsageText => _storageUsage is { } usage
        ? usage.QuotaBytes is { } quota
            ? L["Settings_StorageUsedOfFormat", ByteSize.Format(usage.UsedBytes), ByteSize.Format(quota)].Value
            : L["Settings_StorageUsedFormat", ByteSize.Format(usage.UsedBytes)].Value
        : null;

    /// <summary>
    ///     Counts the bucket again, on request.
    /// </summary>
    private async Task RecountStorageAsync()
    {
        // Returns quietly when no provider is registered; the Recount button is not rendered in
        // that case anyway.
        if (StorageUsage is not { } provider) return;

        _storageCounting = true;
        try
        {
            _storageUsage = await provider.RecountAsync(CancellationToken.None);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure other than cancellation is reported as a failed S3 check, so it shows in
            // the S3 card with the error style; cancellation still propagates.
            _s3CheckSucceeded = false;
            _s3CheckMessage = exception.Message;
        }
        finally
        {
            _storageCounting = false;
        }
    }

    /// <summary>Saves the client ID and secret the application is registered with.</summary>
    private async Task SaveDriveAsync()
    {
        _driveMessage = null;
        // Captured once, so the values written and the snapshot taken below are the same record.
        var drive = DriveValues;

        await Repository.SetValueAsync(
            "GoogleDriveClientId", drive.ClientId, CancellationToken.None);
        // Without server-scoped storage the secret field is not rendered and its value is not
        // written; only the client ID is saved.
        if (Repository.SupportsServerScopedValues)
            await Repository.SetValueAsync(
                "GoogleDriveClientSecret", drive.ClientSecret, CancellationToken.None);

        _driveSaved = drive;
        Toasts.Success(L["Settings_Saved"], L["Settings_DriveTitle"]);
    }

    /// <summary>
    ///     Saves the credentials and signs in; a sign-in that leaves neither
    ///     an account nor a message counts as cancelled.
    /// </summary>
    private async Task SignInToDriveAsync()
    {
        // Saves before signing in, so the sign-in always runs against the credentials shown in the
        // form.
        await SaveDriveAsync();

        _driveBusy = true;
        _driveMessage = null;
        try
        {
            ApplyDriveCheck(await DriveSignIn.SignInAsync(CancellationToken.None));

            // ApplyDriveCheck leaves the message null after a success and after a failure without
            // a message. If the account is still empty after that, nothing connected and nothing
            // was reported, so the attempt is shown as cancelled rather than as an error.
            if (_driveAccount.Length == 0 && _driveMessage is null)
            {
                _driveMessage = L["Settings_DriveSignInCancelled"];
                _driveMessageIsError = false;
            }
        }
        finally
        {
            _driveBusy = false;
        }
    }

    /// <summary>
    /// If DisconnectAsync throws, the account and quota stay as they were and only the busy flag is
    /// reset.
    /// </summary>
    private async Task DisconnectDriveAsync()
    {
        _driveBusy = true;
        try
        {
            await Drive.DisconnectAsync(CancellationToken.None);

            _driveAccount = string.Empty;
            _driveQuota = null;
            _driveMessage = null;
            Toasts.Success(L["Settings_DriveDisconnected"], L["Settings_DriveTitle"]);
        }
        finally
        {
            _driveBusy = false;
        }
    }

    /// <summary>
    /// Turns a Drive check into page state; a success replaces the account and quota, while a
    /// failure leaves both as they were.
    /// </summary>
    private void ApplyDriveCheck(GoogleDriveCheck check)
    {
        if (check.Success)
        {
            _driveAccount = check.Account ?? string.Empty;
            _driveMessageIsError = false;
            _driveMessage = null;
            // The quota line needs both numbers; a check that reports only one of them shows no
            // quota.
            _driveQuota = check switch
            {
                { QuotaBytes: { } quota, UsedBytes: { } used } =>
                    L["Settings_DriveQuotaFormat", ByteSize.Format(used), ByteSize.Format(quota)].Value,
                _ => null
            };
            return;
        }

        _driveMessage = check.Message;
        // A failure without a message leaves _driveMessage null and the error flag false, which
        // SignInToDriveAsync then reads as a cancelled sign-in.
        _driveMessageIsError = check.Message is not null;
    }

    /// <summary>
    ///     Picks a folder and, once the plan is confirmed, starts writing
    ///     the library into it.
    /// </summary>
    /// <remarks>
    ///     The dialog lists what the copy will do and how much space it
    ///     needs before it runs.
    /// </remarks>
    private async Task BackupToDiskAsync()
    {
        _backupError = null;

        var folder = await FolderPicker.PickFolderAsync(
            L["Settings_DiskBackupPick"], _backupTarget);
        // A null or blank result from the picker ends here, before the busy flag is set and before
        // any plan is made.
        if (string.IsNullOrWhiteSpace(folder)) return;

        _backupBusy = true;
        try
        {
            var plan = await DiskBackup.PlanAsync(folder, _backupVerify, CancellationToken.None);
            // A refused plan only sets an error line; no dialog opens and the runner is not
            // touched.
            if (!plan.CanRun)
            {
                _backupError = BackupRefusalText(plan);
                return;
            }

            var confirmed = await Dialogs.ConfirmAsync(
                L["Settings_DiskBackupTitle"], BackupPlanText(plan, folder),
                new ConfirmDialogOptions
                {
                    ConfirmText = L["Settings_DiskBackupAction"],
                    CancelText = L["Action_Cancel"]
                });
            if (!confirmed.Confirmed) return;

            // TryStart returning false means the runner did not take the job, and the page reports
            // it as busy.
            if (!BackupRunner.TryStart(folder, _backupVerify))
            {
                _backupError = L["Settings_DiskBackupBusy"];
                return;
            }
            Toasts.Success(L["Settings_DiskBackupStarted"], L["Settings_DiskBackupTitle"]);
        }
        finally
        {
            // The flag drops as soon as the run is handed to the runner; from then on
            // RenderDiskFooter shows the Cancel button because Current is no longer null.
            _backupBusy = false;
        }
    }

    /// <summary>
    /// Needs both a parsed time and a non-empty target folder; the stored time is converted to
    /// local time and formatted with the current culture's short "g" pattern.
    /// </summary>
    private string? LastBackupLine => _lastBackupAt is { } at && !string.IsNullOrEmpty(_backupTarget)
        ? L["Settings_DiskBackupLastFormat", at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), _backupTarget]
        : null;

    /// <summary>
    /// AssumeUniversal reads a string with no zone as UTC and AdjustToUniversal keeps the result in
    /// UTC, so the later ToLocalTime call converts exactly once. A null or unparsable value returns
    /// null.
    /// </summary>
    private static DateTime? ParseTimestamp(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;

    /// <summary>What the plan says the copy will do, in full.</summary>
    private string BackupPlanText(DiskBackupPlan plan, string folder)
    {
        // A verify run checks files that are already there, so its text gives only the file count
        // and the folder, with no sizes or free space.
        if (_backupVerify)
            return L["Settings_DiskBackupCheckPlan", plan.Files, folder].Value;

        var text = L["Settings_DiskBackupPlan",
                plan.Files, ByteSize.Format(plan.Bytes), folder, ByteSize.Format(plan.AvailableBytes)]
            .Value;
        // Each nonzero count adds its own paragraph after a blank line. For example, FromBucket 3,
        // AlreadyThere 0 and Unavailable 1 add two paragraphs, the bucket one and then the
        // unavailable one.
        if (plan.FromBucket > 0)
            text += "\n\n" + L["Settings_DiskBackupFromBucket", plan.FromBucket].Value;
        if (plan.AlreadyThere > 0)
            text += "\n\n" + L["Settings_DiskBackupAlreadyThere", plan.AlreadyThere].Value;
        if (plan.Unavailable > 0)
            text += "\n\n" + L["Settings_DiskBackupUnavailable", plan.Unavailable].Value;

        return text;
    }

    /// <summary>
    /// Each known refusal has its own text, and any other value falls back to the not-creatable
    /// text, so a refusal always produces a message.
    /// </summary>
    private string BackupRefusalText(DiskBackupPlan plan) => plan.Refusal switch
    {
        DiskBackupRefusal.TargetNotUsable => L["Settings_PathNotCreatable"],
        DiskBackupRefusal.TargetInsideLibrary => L["Settings_DiskBackupInsideLibrary"],
        DiskBackupRefusal.NotEnoughSpace =>
            L["Settings_DiskBackupNoSpace", ByteSize.Format(plan.Bytes), ByteSize.Format(plan.AvailableBytes)],
        DiskBackupRefusal.NothingToBackUp => L["Settings_DiskBackupNothing"],
        _ => L["Settings_PathNotCreatable"]
    };

    /// <summary>What the last finished run reported.</summary>
    private string? BackupOutcome
    {
        // Checked in order: no result gives null, then a cancelled run, then a verify run, then a
        // copy run. Cancellation wins over every other state.
        get
        {
            var result = BackupRunner.LastResult;
            if (result is null) return null;

            if (result.Cancelled)
                return L["Settings_DiskBackupCancelled", result.Files].Value;

            // For a verify run, failures come first. For example, two failures give the corrupt
            // text with 2. With no failures, Complete gives the verified count, and otherwise the
            // incomplete text counts missing files plus failures.
            if (result.Verify)
                return result.Failures is { Count: > 0 }
                    ? L["Settings_DiskBackupCorrupt", result.Failures.Count].Value
                    : result.Complete
                        ? L["Settings_DiskBackupVerified", result.Verified].Value
                        : L["Settings_DiskBackupIncomplete",
                            result.Files, result.Missing.Count + result.Failures.Count].Value;

            // For a copy run with Complete false and, say, 3 missing files and 1 failure, the
            // incomplete text reports Files and 4.
            return result.Complete
                ? L["Settings_DiskBackupDone", result.Files, ByteSize.Format(result.Bytes)].Value
                : L["Settings_DiskBackupIncomplete",
                    result.Files, result.Missing.Count + result.Failures.Count].Value;
        }
    }

    /// <summary>The runner lives beyond the page; a finished run reloads the last backup.</summary>
    private void OnBackupChanged()
    {
        var runner = BackupRunner;
        // Only a run that has ended and completed rereads the stored target and timestamp; every
        // other change just re-renders.
        if (runner is not null && runner.Current is null && runner.LastResult?.Complete == true)
            _ = InvokeAsync(async () =>
            {
                await LoadLastBackupAsync();
                StateHasChanged();
            });
        else
            _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Unsubscribing matters because the runner outlives the page, and otherwise its event would
    /// keep calling StateHasChanged on a disposed component.
    /// </summary>
    public void Dispose() => BackupRunner.Changed -= OnBackupChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each card helper opens its own region, so sequences 3, 4 and 5 here stay fixed whichever
        // cards are rendered.
        builder.OpenComponent<SettingsSectionHeader>(0);
        builder.AddComponentParameter(1, "TitleKey", "Settings_SectionBackup");
        builder.CloseComponent();

        if (!_loaded)
        {
            builder.OpenComponent<LoadingIndicator>(2);
            builder.CloseComponent();
            return;
        }

        RenderCard(builder, 3, CardTitle(L["Settings_S3Title"]), RenderS3Content, RenderS3Footer);
        RenderCard(builder, 4, CardTitle(L["Settings_DriveTitle"]), RenderDriveContent, RenderDriveFooter);
        // The disk card is left out when no folder picker is supported, since BackupToDiskAsync
        // starts by picking a folder.
        if (FolderPicker.IsSupported)
            RenderCard(builder, 5, RenderDiskTitle, RenderDiskContent, RenderDiskFooter);
    }

    private void RenderS3Content(RenderTreeBuilder builder)
    {
        // A managed connection shows only a hint in place of the fields, but the auto-backup
        // switch and the status lines below still render.
        if (_s3Managed)
        {
            RenderHint(builder, 0, L["Settings_S3ManagedHint"]);
        }
        else
        {
            RenderHint(builder, 1, L["Settings_S3Hint"]);
            RenderTextField(builder, 2, "s3-bucket", L["Settings_S3BucketLabel"], _s3Bucket,
                value => _s3Bucket = value, () => _s3Bucket);
            RenderTextField(builder, 3, "s3-service-url", L["Settings_S3ServiceUrlLabel"], _s3ServiceUrl,
                value => _s3ServiceUrl = value, () => _s3ServiceUrl, L["Settings_S3ServiceUrlHint"]);
            RenderTextField(builder, 4, "s3-region", L["Settings_S3RegionLabel"], _s3Region,
                value => _s3Region = value, () => _s3Region);
            RenderTextField(builder, 5, "s3-prefix", L["Settings_S3PrefixLabel"], _s3Prefix,
                value => _s3Prefix = value, () => _s3Prefix, L["Settings_S3PrefixHint"]);

            // The key fields appear only when the repository supports server-scoped values, which
            // is the same condition under which SaveS3Async writes them.
            if (Repository.SupportsServerScopedValues)
            {
                RenderTextField(builder, 6, "s3-access-key", L["Settings_S3AccessKeyLabel"], _s3AccessKeyId,
                    value => _s3AccessKeyId = value, () => _s3AccessKeyId);
                RenderTextField(builder, 7, "s3-secret-key", L["Settings_S3SecretKeyLabel"], _s3SecretAccessKey,
                    value => _s3SecretAccessKey = value, () => _s3SecretAccessKey,
                    L["Settings_S3SecretKeyHint"], password: true);
            }
            else
            {
                RenderHint(builder, 8, L["Settings_S3CredentialsRemoteHint"]);
            }

            RenderCheckField(builder, 9, "s3-path-style", L["Settings_S3PathStyleLabel"], _s3ForcePathStyle,
                value => _s3ForcePathStyle = value, () => _s3ForcePathStyle, L["Settings_S3PathStyleHint"]);
        }

        RenderCheckField(builder, 10, "s3-auto-backup", L["Settings_AutoBackupLabel"], _autoBackup,
            value => _autoBackup = value, () => _autoBackup, L["Settings_AutoBackupHint"]);

        // StorageUsageText is null when no usage has been loaded, so this hint is skipped when no
        // provider is registered.
        if (StorageUsageText is { } usage)
            RenderHint(builder, 11, usage);

        // Recount errors also land here, so this line can show a failed recount as well as a test
        // result.
        if (_s3CheckMessage is not null)
            RenderHint(builder, 12, _s3CheckMessage, _s3CheckSucceeded ? "form-hint" : "form-error");
    }

    private void RenderS3Footer(RenderTreeBuilder builder)
    {
        // Disabled while the edited record equals the last saved one. For example, changing the
        // bucket from "a" to "b" enables Save, and changing it back to "a" disables it again.
        RenderButton(builder, 0, L["Action_Save"], Click(SaveS3Async), S3Values == _s3Saved);

        if (_storageUsage is not null)
            RenderHelpTip(builder, 1, L["Settings_StorageRecountHint"], tip =>
                RenderButton(tip, 0, L["Settings_StorageRecount"], Click(RecountStorageAsync),
                    _storageCounting, outline: true));

        // The Test button shows the testing label and stays disabled while a check runs, so a
        // second test cannot start over it.
        RenderButton(builder, 2, _s3Checking ? L["Settings_S3Testing"] : L["Settings_S3Test"],
            Click(TestS3Async), _s3Checking, outline: true);
    }

    private void RenderDriveContent(RenderTreeBuilder builder)
    {
        RenderHint(builder, 0, L["Settings_DriveHint"]);
        RenderTextField(builder, 1, "drive-client-id", L["Settings_DriveClientIdLabel"], _driveClientId,
            value => _driveClientId = value, () => _driveClientId);

        if (Repository.SupportsServerScopedValues)
            RenderTextField(builder, 2, "drive-client-secret", L["Settings_DriveClientSecretLabel"],
                _driveClientSecret, value => _driveClientSecret = value, () => _driveClientSecret,
                L["Settings_DriveClientSecretHint"], password: true);
        else
            RenderHint(builder, 3, L["Settings_DriveCredentialsRemoteHint"]);

        // The wrapper always renders and holds either the connected line, with an optional quota
        // line, or the not-connected line.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "form-field");
        if (_driveAccount.Length > 0)
        {
            RenderHint(builder, 6, L["Settings_DriveConnectedFormat", _driveAccount]);
            if (_driveQuota is not null)
                RenderHint(builder, 7, _driveQuota);
        }
        else
        {
            RenderHint(builder, 8, L["Settings_DriveNotConnected"]);
        }
        builder.CloseElement();

        // This hint explains why no Sign In button is rendered in the footer.
        if (!DriveSignIn.IsSupported)
            RenderHint(builder, 9, L["Settings_DriveSignInUnsupportedHint"]);

        if (_driveMessage is not null)
            RenderHint(builder, 10, _driveMessage, _driveMessageIsError ? "form-error" : "form-hint");
    }

    private void RenderDriveFooter(RenderTreeBuilder builder)
    {
        RenderButton(builder, 0, L["Action_Save"], Click(SaveDriveAsync), DriveValues == _driveSaved);

        // Sign In is offered only where supported, and is disabled while a Drive call is running
        // or when the client ID field is empty after SettingsFields.Trimmed.
        if (DriveSignIn.IsSupported)
            RenderButton(builder, 1, _driveBusy ? L["Settings_DriveSigningIn"] : L["Settings_DriveSignIn"],
                Click(SignInToDriveAsync),
                _driveBusy || SettingsFields.Trimmed(_driveClientId).Length == 0, outline: true);

        // Disconnect appears only while an account is connected, and is disabled during a sign-in
        // or disconnect in progress.
        if (_driveAccount.Length > 0)
            RenderHelpTip(builder, 2, L["Settings_DriveDisconnectHint"], tip =>
                RenderButton(tip, 0, L["Settings_DriveDisconnect"], Click(DisconnectDriveAsync),
                    _driveBusy, outline: true));
    }

    private void RenderDiskTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card-title-row");
        builder.AddContent(2, CardTitle(L["Settings_DiskBackupTitle"]));
        builder.OpenComponent<DeviceScopeBadge>(3);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderDiskContent(RenderTreeBuilder builder)
    {
        RenderHint(builder, 0, L["Settings_DiskBackupHint"]);

        if (LastBackupLine is { } lastBackup)
            RenderHint(builder, 1, lastBackup);

        // Progress and outcome are exclusive: while a run is current, the last result is not
        // shown.
        if (BackupRunner.Current is { } progress)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-field");
            builder.OpenComponent<ProgressBar>(4);
            builder.AddComponentParameter(5, "Done", (long)progress.Files);
            builder.AddComponentParameter(6, "Total", (long)progress.TotalFiles);
            builder.AddComponentParameter(7, "Label", L["Settings_DiskBackupTitle"].Value);
            builder.CloseComponent();
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "form-hint");
            builder.AddContent(10, L["Settings_DiskBackupRunning", progress.Files, progress.TotalFiles].Value);
            // The current file name is appended after a separator only when the runner gives one.
            if (!string.IsNullOrEmpty(progress.CurrentName))
            {
                builder.AddContent(11, " · ");
                builder.AddContent(12, progress.CurrentName);
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (BackupOutcome is { } outcome)
        {
            RenderHint(builder, 13, outcome);
        }

        if (_backupError is not null)
            RenderHint(builder, 14, _backupError, "form-error");

        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "class", "facet-option");
        builder.AddAttribute(17, "title", L["Settings_DiskBackupVerifyHint"].Value);
        builder.OpenComponent<BbCheckbox>(18);
        builder.AddComponentParameter(19, "Id", "disk-backup-verify");
        builder.AddComponentParameter(20, "Checked", _backupVerify);
        // Binds directly to _backupVerify, so a change applies to the next plan and start without
        // any save.
        builder.AddComponentParameter(21, "CheckedChanged",
            EventCallback.Factory.Create<bool>(this, value => _backupVerify = value));
        builder.AddComponentParameter(22, "CheckedExpression", (Expression<Func<bool>>)(() => _backupVerify));
        builder.CloseComponent();
        builder.AddContent(23, " ");
        builder.OpenElement(24, "span");
        builder.AddContent(25, L["Settings_DiskBackupVerify"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDiskFooter(RenderTreeBuilder builder)
    {
        // While a run is active, Cancel replaces the backup button, so a second run cannot be
        // started from this page.
        if (BackupRunner.Current is not null)
        {
            RenderButton(builder, 0, L["Action_Cancel"],
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { BackupRunner.Cancel(); }),
                outline: true);
            return;
        }

        // Disabled only while the page itself is picking, planning or confirming.
        RenderButton(builder, 1, L["Settings_DiskBackupAction"], Click(BackupToDiskAsync), _backupBusy);
    }

    /// <summary>
    /// Creating the callback with this as receiver makes the component re-render after the
    /// handler's synchronous part and again when its task completes. That is why the handlers only
    /// set fields, and why busy flags set before their first await become visible.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Func<Task> handler)
        => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// Wraps the card in a region so its inner sequence numbers restart at 0 and do not clash with
    /// the caller's. The title, content and footer fragments fill the card's header, content and
    /// footer slots.
    /// </summary>
    private static void RenderCard(RenderTreeBuilder builder, int sequence, RenderFragment title,
        RenderFragment content, RenderFragment footer)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbCard>(0);
        builder.AddComponentParameter(1, "Class", "max-w-xl");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(0);
            card.AddAttribute(1, "ChildContent", title);
            card.CloseComponent();
            card.OpenComponent<BbCardContent>(2);
            card.AddAttribute(3, "ChildContent", content);
            card.CloseComponent();
            card.OpenComponent<BbCardFooter>(4);
            card.AddAttribute(5, "ChildContent", footer);
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment rather than rendering directly, so it can be passed as a card's title or
    /// placed inside the disk card's title row.
    /// </summary>
    private static RenderFragment CardTitle(string title) => builder =>
    {
        builder.OpenComponent<BbCardTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
        builder.CloseComponent();
    };

    /// <summary>
    /// The region lets callers render several hints with fixed inner sequences, telling them apart
    /// by the outer sequence. The CSS class defaults to the plain hint style and becomes the error
    /// style where a caller passes it.
    /// </summary>
    private static void RenderHint(RenderTreeBuilder builder, int sequence, string text,
        string cssClass = "form-hint")
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a labelled input bound through setValue and the value expression. The label's For
    /// and the input's Id share the same id, tying the two together.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string id, string label,
        string value, Action<string> setValue, Expression<Func<string>> valueExpression,
        string? hint = null, bool password = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");
        builder.OpenComponent<BbLabel>(2);
        builder.AddComponentParameter(3, "For", id);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, label)));
        builder.CloseComponent();
        builder.OpenComponent<BbInput>(5);
        builder.AddComponentParameter(6, "Id", id);
        // The Type parameter is added only for password fields; other inputs keep the component's
        // default type.
        if (password)
            builder.AddComponentParameter(7, "Type", InputType.Password);
        // Asks for immediate updates, so the bound field, and the Save button's comparison with
        // it, follows the input as it changes.
        builder.AddComponentParameter(8, "UpdateTiming", UpdateTiming.Immediate);
        builder.AddComponentParameter(9, "Value", value);
        builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(11, "ValueExpression", valueExpression);
        builder.CloseComponent();
        if (hint is not null)
            RenderHint(builder, 12, hint);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Places the checkbox inside its label followed by the label text, and always adds a hint
    /// after the label.
    /// </summary>
    private void RenderCheckField(RenderTreeBuilder builder, int sequence, string id, string label,
        bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression, string hint)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");
        builder.OpenComponent<BbLabel>(2);
        builder.AddComponentParameter(3, "For", id);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BbCheckbox>(0);
            content.AddComponentParameter(1, "Id", id);
            content.AddComponentParameter(2, "Checked", value);
            content.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, setValue));
            content.AddComponentParameter(4, "CheckedExpression", valueExpression);
            content.CloseComponent();
            content.AddContent(5, " ");
            content.AddContent(6, label);
        }));
        builder.CloseComponent();
        RenderHint(builder, 5, hint);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null disabled value leaves the Disabled parameter unset, so the button keeps its component
    /// default; the outline flag switches to the outline variant.
    /// </summary>
    private static void RenderButton(RenderTreeBuilder builder, int sequence, string text,
        EventCallback<MouseEventArgs> onClick, bool? disabled = null, bool outline = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbButton>(0);
        if (outline)
            builder.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(2, "OnClick", onClick);
        if (disabled is { } isDisabled)
            builder.AddComponentParameter(3, "Disabled", isDisabled);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps the given content, here a button, in a HelpTip that shows the given text.
    /// </summary>
    private static void RenderHelpTip(RenderTreeBuilder builder, int sequence, string text,
        RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<HelpTip>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    ///     The S3 target's connection as one editable record.
    /// </summary>
    /// <remarks>
    ///     The values that configure the target, plus the auto-backup
    ///     switch: a value type, value-equal, so the dirty flag against the
    ///     saved record is a plain comparison.
    /// </remarks>
    private readonly record struct S3Form(string ServiceUrl, string Region, string Bucket,
        string Prefix, string AccessKeyId, string SecretAccessKey, bool ForcePathStyle, bool AutoBackup);

    /// <summary>
    ///     The Google Drive credentials as one record, for the same
    ///     reason.
    /// </summary>
    private sealed record DriveForm(string ClientId, string ClientSecret);
}
