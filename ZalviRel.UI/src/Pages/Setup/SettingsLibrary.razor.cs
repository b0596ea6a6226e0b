/*
 * Backs the library settings page. On initialization it reads stored values from the settings
 * repository, and it keeps each edited field next to the value last saved so the page can tell
 * what changed. Each group is written back by its own save action. Root changes are validated here
 * (absolute path, no overlap with other roots, folder creatable) and are then either written
 * directly or handed to the relocation service, which builds a plan, and the relocation runner,
 * which runs the move after the user confirms. The runner's Changed event is subscribed at
 * initialization and removed in Dispose, and a finished job triggers a reload of the roots because
 * the job may have changed them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Relocation;
using ZalviRel.Core.Maintenance;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Layout;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using IO = System.IO;

namespace ZalviRel.UI.Pages.Setup;

/// <summary>
/// Настройки библиотеки: корневой, дополнительные и рабочий каталоги, шаблоны имён
/// и срок хранения корзины. Страница целиком под политикой администрирования каталога.
/// </summary>
[Authorize(Policy = "catalog-administration")]
[Layout(typeof(SettingsLayout))]
[Route("/settings/library")]
public partial class SettingsLibrary : ComponentBase, IDisposable
{
    /// <summary>
    /// Set on both exits of initialization, including when the catalog is unreachable, so it marks
    /// that initialization finished, not that values were loaded.
    /// </summary>
    private bool _loaded;
    private bool _catalogUnreachable;

    private string _libraryRoot = string.Empty;
    /// <summary>
    /// Saved copies are compared ordinally with the trimmed edit fields to decide whether a save is
    /// needed; they change only after a successful write or a reload.
    /// </summary>
    private string _libraryRootSaved = string.Empty;
    /// <summary>
    /// Held in memory and rewritten in full to the "LibraryRoots" setting after every add or
    /// remove.
    /// </summary>
    private List<string> _extraLibraryRoots = [];
    /// <summary>
    /// Input box for the next extra root, cleared once the root is accepted.
    /// </summary>
    private string _extraLibraryRoot = string.Empty;
    private string? _extraRootError;
    private string? _pathError;
    private string _workingRoot = string.Empty;
    private string _workingRootSaved = string.Empty;
    private string? _workingRootError;
    private string _fileNamePattern = string.Empty;
    private string _folderPattern = string.Empty;
    private NamingForm? _namingSaved;
    /// <summary>
    /// The value 30 is only a placeholder until LoadCatalogValuesAsync replaces it with the parsed
    /// stored value.
    /// </summary>
    private int _trashRetentionDays = 30;
    private int _trashRetentionDaysSaved = 30;
    private IReadOnlyList<SelectOption<int>> _trashRetentionOptions = [];
    /// <summary>
    /// Manual mode is encoded as zero days, the same value that gets the manual label in the
    /// options list.
    /// </summary>
    private bool TrashRetentionIsManual => _trashRetentionDays == 0;

    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private ISettingsRepository Repository { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private DialogService Dialogs { get; set; } = null!;
    [Inject] private Services.CatalogProbe CatalogProbe { get; set; } = null!;
    [Inject] private IRootRelocationService Relocation { get; set; } = null!;
    [Inject] private IRootRelocationRunner RelocationRunner { get; set; } = null!;
    [Inject] private IFolderPicker FolderPicker { get; set; } = null!;
    [Inject] private IAssetLocationRepository AssetLocationRepository { get; set; } = null!;

    /// <summary>
    /// The comparison is ordinal, so a path that differs from the saved one only in letter case,
    /// e.g. "D:\lib" vs "D:\Lib", still counts as a change and enables saving.
    /// </summary>
    private bool CanSaveLibraryRoot =>
        !string.IsNullOrWhiteSpace(_libraryRoot)
        && !string.Equals(SettingsFields.Trimmed(_libraryRoot), _libraryRootSaved, StringComparison.Ordinal);

    /// <summary>
    /// Unlike the library root, an empty value counts as a change here, which SaveWorkingRootAsync
    /// treats as a reset.
    /// </summary>
    private bool WorkingRootChanged =>
        !string.Equals(SettingsFields.Trimmed(_workingRoot), _workingRootSaved, StringComparison.Ordinal);

    /// <summary>
    /// Builds a new record on each read; record value equality lets it be compared with
    /// _namingSaved.
    /// </summary>
    private NamingForm NamingValues =>
        new(SettingsFields.Trimmed(_fileNamePattern), SettingsFields.Trimmed(_folderPattern));

    protected override async Task OnInitializedAsync()
    {
        // Subscribed even when the catalog turns out unreachable, which keeps it paired with the
        // unconditional unsubscribe in Dispose.
        RelocationRunner.Changed += OnRelocationChanged;
        // The probe reports the problem through Dialogs itself; a false result skips all loading.
        _catalogUnreachable = !await CatalogProbe.SufficientOrReportsAsync(Dialogs, L);
        if (_catalogUnreachable)
        {
            _loaded = true;
            return;
        }

        await LoadCatalogValuesAsync();
        await LoadRootsAsync();
        _loaded = true;
    }

    /// <summary>
    /// Читает шаблоны имён и срок хранения корзины, готовит список вариантов срока.
    /// </summary>
    private async Task LoadCatalogValuesAsync()
    {
        // A missing pattern becomes an empty string, which SaveNamingAsync would write back as
        // empty.
        _fileNamePattern = await Repository.GetValueAsync("LibraryFileNamePattern", default) ?? string.Empty;
        _folderPattern = await Repository.GetValueAsync("LibraryFolderPattern", default) ?? string.Empty;
        // Snapshot taken after both patterns are read, so the form starts out unchanged.
        _namingSaved = NamingValues;

        // Each retention choice becomes an option: 0 gets the manual label, any other value the
        // day-count format, e.g. 30 is shown through the format with 30.
        _trashRetentionOptions = [.. TrashDefaults.RetentionChoices.Select(days => new SelectOption<int>(days,
            days == 0 ? L["Settings_TrashRetentionManual"] : L["Settings_TrashRetentionDaysFormat", days]))];
        // The raw stored string, possibly absent, is parsed by TrashDefaults.ParseRetentionDays.
        _trashRetentionDays = TrashDefaults.ParseRetentionDays(
            await Repository.GetValueAsync("TrashRetentionDays", default));
        _trashRetentionDaysSaved = _trashRetentionDays;
    }

    /// <summary>
    /// Читает корень библиотеки (без значения — умолчание), дополнительные корни и рабочий корень.
    /// </summary>
    private async Task LoadRootsAsync()
    {
        var stored = await Repository.GetValueAsync("LibraryRoot", default);
        // Extra roots live in one stored string and are parsed into a mutable list.
        _extraLibraryRoots = [.. IngestDefaults.ParseLibraryRoots(await Repository.GetValueAsync("LibraryRoots", default))];
        // When nothing is stored the field shows the default root, while the saved copy below
        // comes from the stored value only, so the default can differ from the saved copy and be
        // saved explicitly.
        _libraryRoot = stored ?? IngestDefaults.DefaultLibraryRoot();
        _libraryRootSaved = SettingsFields.Trimmed(stored);

        // The working root has no default here; an absent value becomes empty.
        var working = await Repository.GetValueAsync("WorkingRoot", default);
        _workingRoot = working ?? string.Empty;
        _workingRootSaved = SettingsFields.Trimmed(_workingRoot);
    }

    /// <summary>
    /// Сохраняет путь корневого каталога. Если прежний корень не задан или совпадает,
    /// путь пишется сразу; иначе библиотека переезжает подтверждённым заданием.
    /// </summary>
    private async Task SaveLibraryRootAsync()
    {
        // Cleared first so a later successful save leaves no stale message.
        _pathError = null;
        var path = SettingsFields.Trimmed(_libraryRoot);
        // An empty path also fails this check, so no separate empty test is needed; this check
        // runs before any disk access.
        if (!IO.Path.IsPathFullyQualified(path))
        {
            _pathError = L["Settings_PathNotAbsolute"];
            return;
        }

        // Основной корень сверяется только с дополнительными.
        if (Overlaps(path, _extraLibraryRoots))
        {
            _pathError = L["Settings_ExtraRootNested"];
            return;
        }

        // The folder is created before the old root is compared, so it exists even when a
        // relocation is then planned, refused or declined.
        var createError = CreateFolderError(path);
        if (createError is not null)
        {
            _pathError = createError;
            return;
        }

        // The old root is read again from the repository rather than taken from _libraryRootSaved,
        // and it is compared untrimmed and ordinally with the trimmed path.
        var oldRoot = await Repository.GetValueAsync("LibraryRoot", default);
        // Example: stored "D:\Photos" and new "E:\Photos" go to relocation; nothing stored, or the
        // same string, is written directly.
        if (string.IsNullOrWhiteSpace(oldRoot) || string.Equals(oldRoot, path, StringComparison.Ordinal))
        {
            await WriteRootAsync(RootKind.Library, path, L["Settings_LibraryTitle"]);
            return;
        }
        await RelocateAsync(RootKind.Library, path, L["Settings_LibraryTitle"]);
    }

    /// <summary>
    /// Добавляет дополнительный корень и сохраняет список. Путь должен существовать
    /// и не пересекаться ни с корнем библиотеки, ни с другими дополнительными корнями.
    /// </summary>
    private async Task AddExtraRootAsync()
    {
        _extraRootError = null;
        var path = SettingsFields.Trimmed(_extraLibraryRoot);
        // An empty path is rejected explicitly before the qualification check.
        if (path.Length == 0 || !IO.Path.IsPathFullyQualified(path))
        {
            _extraRootError = L["Settings_PathNotAbsolute"];
            return;
        }
        // Unlike the main root, an extra root is never created here; it must already exist.
        if (!IO.Directory.Exists(path))
        {
            _extraRootError = L["Settings_ExtraRootMissing"];
            return;
        }
        // The candidate is checked against the trimmed main root and every existing extra root,
        // e.g. main "D:\Lib" with candidate "D:\Lib\Old" is rejected as nested.
        if (Overlaps(path, [SettingsFields.Trimmed(_libraryRoot), .. _extraLibraryRoots]))
        {
            _extraRootError = L["Settings_ExtraRootNested"];
            return;
        }

        // The root is added only after every check has passed; the input is cleared before the
        // list is saved.
        _extraLibraryRoots.Add(path);
        _extraLibraryRoot = string.Empty;
        await SaveExtraRootsAsync();
    }

    /// <summary>
    /// Пересекается ли путь с каким-либо из корней: совпадает с ним или лежит один внутри другого.
    /// Пустые корни пропускаются.
    /// </summary>
    private static bool Overlaps(string path, IEnumerable<string> roots) =>
        roots.Any(root => root.Length > 0
                          && (LibraryRoots.PathsMatch(root, path)
                              || SourcePaths.IsUnder(path, root)
                              || SourcePaths.IsUnder(root, path)));

    /// <summary>
    /// Создаёт каталог, если его ещё нет.
    /// </summary>
    /// <returns>Текст ошибки для поля, либо <see langword="null"/>.</returns>
    private string? CreateFolderError(string path)
    {
        // CreateDirectory does nothing for an existing folder. Only the listed exception types
        // become a field message, and any other exception propagates.
        try
        {
            IO.Directory.CreateDirectory(path);
            return null;
        }
        catch (Exception ex) when (ex is IO.IOException or UnauthorizedAccessException
                                       or ArgumentException or NotSupportedException)
        {
            return L["Settings_PathNotCreatable"];
        }
    }

    private async Task RemoveExtraRootAsync(string path)
    {
        // Removes every entry that LibraryRoots.PathsMatch treats as equal, not only the exact
        // string, so differently spelled duplicates go too.
        _extraLibraryRoots.RemoveAll(root => LibraryRoots.PathsMatch(root, path));
        await SaveExtraRootsAsync();
    }

    /// <summary>
    /// Сохраняет список дополнительных корней; файлы при этом не переносятся.
    /// </summary>
    private async Task SaveExtraRootsAsync()
    {
        // The whole list is formatted and stored under one key.
        await Repository.SetValueAsync("LibraryRoots",
            IngestDefaults.FormatLibraryRoots(_extraLibraryRoots), default);
        Toasts.Success(L["Settings_Saved"], L["Settings_LibraryTitle"]);
    }

    /// <summary>
    /// Пустое значение возвращает рабочий корень к умолчанию. Непустой путь проверяется
    /// и создаётся сразу. Смена уже заданного корня запускает переезд.
    /// </summary>
    private async Task SaveWorkingRootAsync()
    {
        _workingRootError = null;
        var path = SettingsFields.Trimmed(_workingRoot);
        // An empty value skips validation and creation because it means a reset.
        if (path.Length > 0)
        {
            if (!IO.Path.IsPathFullyQualified(path))
            {
                _workingRootError = L["Settings_PathNotAbsolute"];
                return;
            }

            var createError = CreateFolderError(path);
            if (createError is not null)
            {
                _workingRootError = createError;
                return;
            }
        }

        // The stored working root decides between reset, direct write and relocation.
        var staged = await Repository.GetValueAsync("WorkingRoot", default);
        // Сброс недопустим, пока в рабочем корне лежат файлы.
        if (path.Length == 0 && !string.IsNullOrWhiteSpace(staged)
            && (await AssetLocationRepository.GetByStorageLocationAsync(StorageLocation.Working,
                    default)).Count > 0)
        {
            // A reset is refused while a working root is stored and asset locations in Working
            // storage exist; the message is the same one used for the WorkingCopiesStaged refusal.
            _workingRootError = L["Settings_RelocationStaged"];
            return;
        }

        // A direct write covers a reset, a first value, or an unchanged value, e.g. nothing stored
        // and new "D:\Work"; only a change from one non-empty root to another goes to relocation.
        if (path.Length == 0 || string.IsNullOrWhiteSpace(staged) || string.Equals(staged, path, StringComparison.Ordinal))
        {
            await WriteRootAsync(RootKind.Working, path, L["Settings_WorkingTitle"]);
            return;
        }
        await RelocateAsync(RootKind.Working, path, L["Settings_WorkingTitle"]);
    }

    private async Task WriteRootAsync(RootKind kind, string path, string toastTitle)
    {
        // The repository write comes before the field and saved copy are updated, so a failed
        // write leaves the page showing unsaved changes.
        await Repository.SetValueAsync(SettingKeyOf(kind), path, default);
        SetRootSaved(kind, path);
        Toasts.Success(L["Settings_Saved"], toastTitle);
    }

    /// <summary>
    /// Строит план переноса. Если переносить нечего, корень пишется сразу; иначе
    /// после подтверждения запускается задание переноса.
    /// </summary>
    private async Task RelocateAsync(RootKind kind, string path, string toastTitle)
    {
        // The relocation service builds the plan; when it cannot run, the refusal is turned into
        // text on the matching field.
        var plan = await Relocation.PlanAsync(kind, path, default);
        if (!plan.CanRun)
        {
            SetRootError(kind, RefusalText(plan));
            return;
        }
        if (plan.AssetCount == 0 && plan.LeftBehind.Count == 0)
        {
            // Переносить нечего — новый корень пишется сразу.
            await WriteRootAsync(kind, path, toastTitle);
            return;
        }

        // The confirmation uses the destructive style, and its text comes from PlanText.
        var confirmed = await Dialogs.ConfirmAsync(
            L["Settings_RelocationTitle"],
            PlanText(plan, path),
            new ConfirmDialogOptions { Destructive = true, ConfirmText = L["Settings_RelocationAction"], CancelText = L["Action_Cancel"] });
        // Declining writes nothing to the repository, though the target folder created earlier
        // stays.
        if (!confirmed.Confirmed)
        {
            return;
        }

        // A false result means the runner did not accept the job. On success the setting is not
        // written here; once the runner reports a finished job, OnRelocationChanged reloads the
        // roots from the repository.
        if (!RelocationRunner.TryStart(kind, path))
        {
            Toasts.Error(L["Settings_RelocationBusy"], toastTitle);
            return;
        }
        Toasts.Success(L["Settings_RelocationStarted"], toastTitle);
    }

    /// <summary>
    /// Текст плана переноса; части разделены пустой строкой.
    /// </summary>
    private string PlanText(RootRelocationPlan plan, string path)
    {
        StringBuilder text = new StringBuilder();
        // On the same volume the message leaves out available space; across volumes it adds the
        // available bytes.
        text.Append(plan.SameVolume
            ? L["Settings_RelocationPlanSameVolume", plan.AssetCount, ByteSize.Format(plan.Bytes), path]
            : L["Settings_RelocationPlan",
                plan.AssetCount, ByteSize.Format(plan.Bytes), path, ByteSize.Format(plan.AvailableBytes)]);
        // Files left behind get a separate paragraph with their count and size.
        if (plan.LeftBehind.Count > 0)
        {
            text.Append("\n\n").Append(
                L["Settings_RelocationLeftBehind", plan.LeftBehind.Count, ByteSize.Format(plan.LeftBehindBytes)]);
        }
        if (plan.OtherHostsHoldFiles)
        {
            text.Append("\n\n").Append(L["Settings_RelocationOtherHosts"]);
        }
        return text.ToString();
    }

    /// <summary>
    /// Every refusal maps to a field message, and an unknown value falls back to the not-creatable
    /// text, the same as TargetNotUsable.
    /// </summary>
    private string RefusalText(RootRelocationPlan plan) => plan.Refusal switch
    {
        RootRelocationRefusal.SameRoot => L["Settings_RelocationSameRoot"],
        RootRelocationRefusal.NestedRoots => L["Settings_RelocationNestedRoots"],
        RootRelocationRefusal.TargetNotUsable => L["Settings_PathNotCreatable"],
        RootRelocationRefusal.ShootingInEditing => L["Settings_RelocationInEditing"],
        RootRelocationRefusal.WorkingCopiesStaged => L["Settings_RelocationStaged"],
        RootRelocationRefusal.NotEnoughSpace => L["Settings_RelocationNoSpace",
            ByteSize.Format(plan.RequiredBytes), ByteSize.Format(plan.AvailableBytes)],
        RootRelocationRefusal.LightroomCatalogOpen => plan.LightroomCatalogOpenShooting is not null
            ? L["Settings_RelocationLightroomOpenFormat", plan.LightroomCatalogOpenShooting]
            : L["Settings_RelocationLightroomOpen"],
        _ => L["Settings_PathNotCreatable"]
    };

    /// <summary>
    /// Library goes to _pathError; every other kind is treated as the working root, as in
    /// SetRootValue, SetRootSaved and SettingKeyOf.
    /// </summary>
    private void SetRootError(RootKind kind, string? message)
    {
        if (kind == RootKind.Library)
        {
            _pathError = message;
            return;
        }
        _workingRootError = message;
    }

    private void SetRootValue(RootKind kind, string path)
    {
        if (kind == RootKind.Library)
        {
            _libraryRoot = path;
            return;
        }
        _workingRoot = path;
    }

    /// <summary>
    /// Updating both the field and the saved copy makes the change checks report no pending change
    /// after a save.
    /// </summary>
    private void SetRootSaved(RootKind kind, string path)
    {
        SetRootValue(kind, path);
        if (kind == RootKind.Library)
        {
            _libraryRootSaved = path;
            return;
        }
        _workingRootSaved = path;
    }

    /// <summary>
    /// Выбор каталога через системный диалог — только где он поддерживается:
    /// <see cref="IFolderPicker"/>. Выбор попадает в то же поле, что и ввод: его сохраняет
    /// обычное «Сохранить» рядом.
    /// </summary>
    private async Task PickRootAsync(RootKind kind)
    {
        // The current value is passed as the starting folder only when it is non-empty.
        var current = SettingsFields.Trimmed(kind == RootKind.Library ? _libraryRoot : _workingRoot);
        var picked = await FolderPicker.PickFolderAsync(
            kind == RootKind.Library ? L["Settings_LibraryRootLabel"] : L["Settings_WorkingRootLabel"],
            current.Length > 0 ? current : null);
        // A cancelled or empty pick leaves both the field and its error untouched.
        if (picked is null or { Length: 0 })
        {
            return;
        }
        // Only the field changes, not the saved copy, so a save is still needed; any old error is
        // cleared.
        SetRootValue(kind, picked);
        SetRootError(kind, null);
    }

    private static string SettingKeyOf(RootKind kind) =>
        kind == RootKind.Library ? "LibraryRoot" : "WorkingRoot";

    /// <summary>
    /// The runner raises Changed outside the component's dispatcher, hence InvokeAsync; the
    /// returned task is discarded.
    /// </summary>
    private void OnRelocationChanged()
    {
        // Задание закончилось — перечитать корни, которые оно могло сменить.
        if (RelocationRunner is { Current: null, LastResult: not null })
        {
            // No current job with a result present means a job has finished, so the roots are
            // reread. This also happens on any later idle notification while LastResult stays set.
            _ = InvokeAsync(async () =>
            {
                await LoadRootsAsync();
                StateHasChanged();
            });
            return;
        }
        // While a job runs, only a re-render is requested.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The order of arms matters: cancelled wins over failures, and failures win over applied. With
    /// no result, or none matching, nothing is shown.
    /// </summary>
    private string? RelocationOutcome => RelocationRunner.LastResult switch
    {
        { Cancelled: true } => L["Settings_RelocationCancelled"],
        { Failures.Count: > 0 } failed => L["Settings_RelocationIncomplete", failed.Failures.Count],
        { Applied: true } done => L["Settings_RelocationDone", done.Files, ByteSize.Format(done.Bytes)],
        _ => null
    };

    /// <summary>
    /// Сохраняет шаблоны имени файла и папки; пустая строка — встроенный вид.
    /// </summary>
    private async Task SaveNamingAsync()
    {
        // Read once so both repository writes and _namingSaved use the same values.
        var naming = NamingValues;
        await Repository.SetValueAsync("LibraryFileNamePattern", naming.FileName, default);
        await Repository.SetValueAsync("LibraryFolderPattern", naming.Folder, default);
        _namingSaved = naming;
        Toasts.Success(L["Settings_Saved"], L["Settings_NamingTitle"]);
    }

    private sealed record NamingForm(string FileName, string Folder);

    /// <summary>
    /// Сохраняет срок хранения корзины в днях; 0 — очистка только вручную.
    /// </summary>
    private async Task SaveTrashRetentionAsync()
    {
        // The invariant culture keeps the stored number independent of the UI culture.
        await Repository.SetValueAsync(
            "TrashRetentionDays", _trashRetentionDays.ToString(CultureInfo.InvariantCulture),
            default);
        _trashRetentionDaysSaved = _trashRetentionDays;
        Toasts.Success(L["Settings_Saved"], L["Settings_TrashTitle"]);
    }

    public void Dispose() => RelocationRunner.Changed -= OnRelocationChanged;
}
