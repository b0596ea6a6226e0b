/*
 * Backs a library page that lists catalog assets filtered by many criteria, keeps those filters in
 * the URL query string, loads results in growing steps of 500, and lets the user select assets to
 * move them to a shooting or add them to a collection. On initialization it builds the option
 * lists, subscribes to catalog, navigation and move events, loads clients, shootings, facets, tags
 * and collections in parallel, reads the filters from the URL and runs the first query. Filter
 * changes go through ApplyFiltersAsync, which resets paging, writes the URL and reruns the query;
 * the navigation this causes is then ignored because its query equals _appliedQuery. Moves run on
 * a shared runner whose Changed event leads to each finished result being reported once, followed
 * by a reload. Dispose removes the three event handlers.
 */
using System.Globalization;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Analysis;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Folders;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Platform;
using Microsoft.JSInterop;
using ZalviRel.UI.Components.Gallery;
using ZalviRel.UI.Components;

namespace ZalviRel.UI.Pages.Library;

public partial class Assets : ComponentBase, IDisposable
{
    [Inject] private IAssetRepository Repository { get; set; } = default!;
    [Inject] private IShootingRepository ShootingRepository { get; set; } = default!;
    [Inject] private IClientRepository ClientRepository { get; set; } = default!;
    [Inject] private ICollectionRepository CollectionRepository { get; set; } = default!;
    /// <summary>
    /// Shared move runner: Current is non-null while a move runs, LastResult and LastShootingId
    /// describe the last finished move, and IsMoving and OnMoveChanged read it.
    /// </summary>
    [Inject] private IAssetMoveRunner Moves { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private DialogService Dialogs { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    /// <summary>
    /// Raises Changed for catalog areas and receives the republish notice from
    /// EnqueueRenditionsIfPublished.
    /// </summary>
    [Inject] internal ICatalogNotifier Notifier { get; set; } = default!;
    /// <summary>
    /// Gates collection loading; when IsAvailable is false the collection options stay empty.
    /// </summary>
    [Inject] internal PortfolioAvailability Portfolio { get; set; } = default!;

    /// <summary>
    /// Step by which _loadedLimit grows. The first load asks for 500 items, and each LoadMoreAsync
    /// adds 500, giving 1000, then 1500.
    /// </summary>
    private const int PageSize = 500;

    // --- Query string keys ---
    private const string QuerySearch = "q";
    private const string QueryClient = "client";
    private const string QueryShooting = "shooting";
    private const string QueryType = "type";
    private const string QueryFrom = "from";
    private const string QueryTo = "to";
    private const string QueryIso = "iso";
    private const string QueryAperture = "aperture";
    private const string QueryFocalLength = "focal";
    private const string QueryRating = "rating";
    private const string QuerySharpness = "sharpness";
    private const string QueryUnassigned = "unassigned";
    /// <summary>
    /// The key names do not match the field names: "bursts" carries _filterOnlyClusterBest and
    /// "label" carries the color labels.
    /// </summary>
    private const string QueryBursts = "bursts";
    private const string QueryCamera = "camera";
    private const string QueryLens = "lens";
    private const string QueryColorLabel = "label";
    private const string QueryTag = "tag";
    private const string QuerySort = "sort";

    /// <summary>
    /// Assets loaded so far, at most _loadedLimit of them, replaced as a whole by each
    /// RunQueryAsync.
    /// </summary>
    private IReadOnlyList<Asset> _assets = Array.Empty<Asset>();
    /// <summary>
    /// Begins with a null entry that stands for all clients; the shooting and type lists follow the
    /// same pattern.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> _clientOptions = Array.Empty<SelectOption<Guid?>>();
    private IReadOnlyList<SelectOption<Guid?>> _shootingOptions = Array.Empty<SelectOption<Guid?>>();
    /// <summary>
    /// Has no null entry, because a move needs a concrete target shooting.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> _moveShootingOptions = Array.Empty<SelectOption<Guid?>>();

    /// <summary>IDs of photo shootings.</summary>
    private HashSet<Guid> _photoShootingIds = [];
    private IReadOnlyList<SelectOption<AssetMediaType?>> _typeOptions = Array.Empty<SelectOption<AssetMediaType?>>();
    /// <summary>
    /// Facet and tag values are loaded once at initialization and are not refreshed on catalog
    /// changes.
    /// </summary>
    private IReadOnlyList<string> _cameraFacetOptions = Array.Empty<string>();
    private IReadOnlyList<string> _lensFacetOptions = Array.Empty<string>();
    private IReadOnlyList<string> _tagFacetOptions = Array.Empty<string>();
    private IReadOnlyList<string> _colorLabelFacetOptions = Array.Empty<string>();
    /// <summary>
    /// Holds 0 for any rating followed by 1 to 5; 0 is also the value that leaves the rating out of
    /// the URL and chips.
    /// </summary>
    private IReadOnlyList<SelectOption<int>> _ratingOptions = Array.Empty<SelectOption<int>>();
    /// <summary>
    /// The value is an upper bound on the sharpness score, taken from the analysis thresholds.
    /// </summary>
    private IReadOnlyList<SelectOption<double?>> _sharpnessOptions = Array.Empty<SelectOption<double?>>();
    private IReadOnlyList<SelectOption<AssetSortOrder>> _sortOptions = Array.Empty<SelectOption<AssetSortOrder>>();

    /// <summary>
    /// Sets, so values repeated in the URL collapse. They are readonly and changed in place, and
    /// RunQueryAsync passes them directly into the query.
    /// </summary>
    private readonly HashSet<string> _filterCameraModels = [];
    private readonly HashSet<string> _filterLensModels = [];
    private readonly HashSet<string> _filterTags = [];
    private readonly HashSet<string> _filterColorLabels = [];

    // --- Filter state (bound to the toolbar and persisted to the URL) ---
    private string _filterSearch = string.Empty;
    private Guid? _filterClientId;
    private Guid? _filterShootingId;
    private AssetMediaType? _filterType;
    /// <summary>
    /// 0 means no rating filter.
    /// </summary>
    private int _filterMinRating;
    private double? _filterMaxSharpness;
    private bool _filterOnlyClusterBest;
    /// <summary>
    /// Null on either side leaves that side of the range open.
    /// </summary>
    private int? _filterIsoMin, _filterIsoMax;
    private double? _filterApertureMin, _filterApertureMax;
    private double? _filterFocalLengthMin, _filterFocalLengthMax;
    private DateTime? _filterDateTakenFrom, _filterDateTakenTo;
    private bool _filterUnassigned;
    /// <summary>
    /// The default value is omitted from the URL.
    /// </summary>
    private AssetSortOrder _sortOrder;

    /// <summary>
    /// Set only after the first query in OnInitializedAsync has finished.
    /// </summary>
    private bool _initialLoadComplete;
    /// <summary>
    /// Opened at initialization when the URL already carries filters.
    /// </summary>
    private bool _filtersOpen;
    /// <summary>
    /// Query string, including its leading '?' as Uri.Query returns it, last written or read.
    /// OnLocationChanged compares against it to recognize the page's own navigation.
    /// </summary>
    private string _appliedQuery = string.Empty;

    /// <summary>Page size the repository is currently loaded up to — paging grows it.</summary>
    private int _loadedLimit = PageSize;

    // --- Selection and moving ---
    private readonly HashSet<Guid> _selectedAssetIds = [];

    /// <summary>Whether the further selection actions are shown beneath the bar.</summary>
    private bool _moreOpen;

    /// <summary>Every asset matching the filter — the paging upper bound.</summary>
    private int _totalMatches;

    /// <summary>
    /// Stays empty when the portfolio is unavailable, because LoadCollectionOptionsAsync returns
    /// early.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> _collectionOptions = Array.Empty<SelectOption<Guid?>>();

    /// <summary>Visibility per collection, to tell whether added items need renditions.</summary>
    internal readonly Dictionary<Guid, CollectionVisibility> _collectionVisibility = [];
    /// <summary>
    /// Targets chosen in the selection actions; the move target is cleared once a move starts.
    /// </summary>
    private Guid? _targetCollectionId;
    private Guid? _moveTargetShootingId;

    /// <summary>The move result already reported, so that each one is shown only once.</summary>
    private AssetMoveResult? _reportedMove;

    /// <summary>
    /// True when any filter differs from its cleared state as set by ResetFiltersAsync. The sort
    /// order is not counted.
    /// </summary>
    private bool HasActiveFilter =>
        _filterClientId is not null || _filterShootingId is not null || _filterType is not null
        || _filterCameraModels.Count > 0 || _filterLensModels.Count > 0
        || _filterIsoMin is not null || _filterIsoMax is not null
        || _filterApertureMin is not null || _filterApertureMax is not null
        || _filterFocalLengthMin is not null || _filterFocalLengthMax is not null
        || _filterDateTakenFrom is not null || _filterDateTakenTo is not null
        || _filterUnassigned || _filterMinRating > 0 || _filterMaxSharpness is not null
        || _filterOnlyClusterBest || _filterTags.Count > 0 || _filterColorLabels.Count > 0
        || !string.IsNullOrWhiteSpace(_filterSearch);

    /// <summary>
    /// Counts chips, not fields. A range with both bounds is one chip, and each camera, lens, tag
    /// or label is its own chip, so ISO 100-800 plus two cameras gives 3. Search text has no chip,
    /// so a search alone gives 0 here while HasActiveFilter is true.
    /// </summary>
    private int ActiveFilterCount => ActiveChips.Count;

    /// <summary>The named chips of the currently active filter.</summary>
    private IReadOnlyList<FilterChip> ActiveChips
    {
        get
        {
            var chips = new List<FilterChip>();
            // The chip text uses the option's display text and falls back to the raw value when no
            // option matches.
            if (_filterClientId is { } clientId)
                chips.Add(Chip(nameof(Strings.Filter_Client), OptionText(_clientOptions, clientId), () => _filterClientId = null));

            if (_filterShootingId is { } shootingId)
                chips.Add(Chip(nameof(Strings.Filter_Shooting), OptionText(_shootingOptions, shootingId), () => _filterShootingId = null));

            if (_filterType is { } type)
                chips.Add(Chip(nameof(Strings.Filter_Type), OptionText(_typeOptions, type), () => _filterType = null));

            // A range gives one chip whether one or both bounds are set, and removing it clears
            // both bounds.
            if (_filterDateTakenFrom is not null || _filterDateTakenTo is not null)
            {
                // Dates use the current culture's short date pattern "d", unlike the invariant
                // yyyy-MM-dd used in the URL.
                chips.Add(Chip(nameof(Strings.Filter_DateRange),
                    RangeText(_filterDateTakenFrom?.ToString("d", CultureInfo.CurrentCulture),
                              _filterDateTakenTo?.ToString("d", CultureInfo.CurrentCulture)),
                    () => { _filterDateTakenFrom = null; _filterDateTakenTo = null; }));
            }

            if (_filterIsoMin is not null || _filterIsoMax is not null)
            {
                chips.Add(Chip(nameof(Strings.Filter_Iso),
                    RangeText(_filterIsoMin?.ToString(CultureInfo.CurrentCulture), _filterIsoMax?.ToString(CultureInfo.CurrentCulture)),
                    () => { _filterIsoMin = null; _filterIsoMax = null; }));
            }

            if (_filterApertureMin is not null || _filterApertureMax is not null)
            {
                chips.Add(Chip(nameof(Strings.Filter_Aperture),
                    RangeText(_filterApertureMin?.ToString(CultureInfo.CurrentCulture), _filterApertureMax?.ToString(CultureInfo.CurrentCulture)),
                    () => { _filterApertureMin = null; _filterApertureMax = null; }));
            }

            if (_filterFocalLengthMin is not null || _filterFocalLengthMax is not null)
            {
                chips.Add(Chip(nameof(Strings.Filter_FocalLength),
                    RangeText(_filterFocalLengthMin?.ToString(CultureInfo.CurrentCulture), _filterFocalLengthMax?.ToString(CultureInfo.CurrentCulture)),
                    () => { _filterFocalLengthMin = null; _filterFocalLengthMax = null; }));
            }

            if (_filterMinRating > 0)
                chips.Add(Chip(nameof(Strings.Filter_MinRating), _filterMinRating.ToString(CultureInfo.CurrentCulture), () => _filterMinRating = 0));

            // A value not among the options, for example from a hand-edited URL, shows as its
            // number.
            if (_filterMaxSharpness is { } sharpness)
                chips.Add(Chip(nameof(Strings.Filter_Sharpness), OptionText(_sharpnessOptions, sharpness), () => _filterMaxSharpness = null));

            // Flag filters carry no value, so they are built directly instead of through Chip, but
            // still reload through ChangeFilterAsync.
            if (_filterUnassigned)
                chips.Add(new FilterChip(L["Filter_Unassigned"], () => ChangeFilterAsync(() => _filterUnassigned = false)));

            if (_filterOnlyClusterBest)
                chips.Add(new FilterChip(L["Filter_ClusterBest"], () => ChangeFilterAsync(() => _filterOnlyClusterBest = false)));

            // AddRange materializes every chip first; the removal lambdas only change the sets
            // later, when a chip is clicked.
            chips.AddRange(_filterCameraModels.Select(camera => Chip(nameof(Strings.Filter_Camera), camera, () => _filterCameraModels.Remove(camera))));
            chips.AddRange(_filterLensModels.Select(lens => Chip(nameof(Strings.Filter_Lens), lens, () => _filterLensModels.Remove(lens))));
            // Shows the localized label name but removes the raw label value stored in the set.
            chips.AddRange(_filterColorLabels.Select(label => Chip(nameof(Strings.Filter_ColorLabel), ColorLabelDisplay.Name(label, L), () => _filterColorLabels.Remove(label))));
            chips.AddRange(_filterTags.Select(tag => Chip(nameof(Strings.Filter_Keywords), tag, () => _filterTags.Remove(tag))));

            return chips;
        }
    }

    /// <summary>A named chip with its remove action; the action reloads after clearing.</summary>
    private sealed record FilterChip(string Text, Func<Task> Remove);

    /// <summary>
    /// Formats label and value through Filter_ChipFormat and wraps the clearing action in
    /// ChangeFilterAsync, so removing a chip reloads the results and rewrites the URL.
    /// </summary>
    private FilterChip Chip(string labelKey, string value, Action remove)
        => new(L["Filter_ChipFormat", L[labelKey].Value, value], () => ChangeFilterAsync(remove));

    /// <summary>
    /// Picks a format by which bounds are present: "100" and "800" use Filter_RangeFormat, "100"
    /// alone uses Filter_RangeFromFormat. Both null gives an empty string, which ActiveChips never
    /// asks for because it checks for a bound first.
    /// </summary>
    private string RangeText(string? from, string? to)
        => from is not null && to is not null ? L["Filter_RangeFormat", from, to]
           : from is not null ? L["Filter_RangeFromFormat", from]
           : to is not null ? L["Filter_RangeToFormat", to]
           : string.Empty;

    /// <summary>
    /// Returns the text of the first option whose value equals the given one, otherwise the value's
    /// ToString, and an empty string for null. The static Equals also compares boxed nullable
    /// values correctly.
    /// </summary>
    private static string OptionText<TValue>(IReadOnlyList<SelectOption<TValue>> options, TValue value)
        => options.FirstOrDefault(option => Equals(option.Value, value))?.Text ?? value?.ToString() ?? string.Empty;

    /// <summary>
    /// The change must run before ApplyFiltersAsync, because the URL and the query are both built
    /// from the changed fields.
    /// </summary>
    private Task ChangeFilterAsync(Action change)
    {
        change();
        return ApplyFiltersAsync();
    }

    private void ToggleFilterPanel() => _filtersOpen = !_filtersOpen;

    private void ToggleMore() => _moreOpen = !_moreOpen;

    /// <summary>
    /// For example, 500 loaded of 1234 matches gives true. After a page that is not full,
    /// _totalMatches equals the loaded count, so it gives false.
    /// </summary>
    private bool HasMoreToLoad => _totalMatches > _assets.Count;

    /// <summary>
    /// True while the shared runner has a move in progress, even one started from another page
    /// instance.
    /// </summary>
    private bool IsMoving => Moves.Current is not null;

    protected override async Task OnInitializedAsync()
    {
        _typeOptions =
        [
            new SelectOption<AssetMediaType?>(null, L["Filter_AllTypes"]),
            new SelectOption<AssetMediaType?>(AssetMediaType.Photo, L["Assets_TypePhoto"]),
            new SelectOption<AssetMediaType?>(AssetMediaType.Video, L["Assets_TypeVideo"]),
            new SelectOption<AssetMediaType?>(AssetMediaType.Audio, L["Assets_TypeAudio"])
        ];
        // One option per enum value, labelled with the resource key Sort_ followed by the value's
        // name.
        _sortOptions = Enum.GetValues<AssetSortOrder>().Select(order => new SelectOption<AssetSortOrder>(order, L[$"Sort_{order}"])).ToList();
        _ratingOptions = new List<SelectOption<int>>
        {
            new(0, L["Filter_AnyRating"])
        }.Concat(Enumerable.Range(1, 5).Select(stars => new SelectOption<int>(stars, stars.ToString(CultureInfo.CurrentCulture)))).ToList();
        _sharpnessOptions =
        [
            new SelectOption<double?>(null, L["Filter_AnySharpness"]),
            new SelectOption<double?>(AnalysisDefaults.SoftScoreThreshold, L["Filter_SharpnessSoft"]),
            new SelectOption<double?>(AnalysisDefaults.VerySoftScoreThreshold, L["Filter_SharpnessVerySoft"])
        ];

        // Subscribed before the awaits below so events raised during loading are not missed;
        // Dispose removes all three handlers.
        Notifier.Changed += OnCatalogChanged;
        Navigation.LocationChanged += OnLocationChanged;
        Moves.Changed += OnMoveChanged;
        // Seeded with the runner's last result so that a move finished before this page opened is
        // not announced again.
        _reportedMove = Moves.LastResult;

        // The four repository calls and the collection load run concurrently and are joined by
        // Task.WhenAll below.
        var clientsTask = ClientRepository.GetAllAsync();
        var shootingsTask = ShootingRepository.GetAllAsync();
        var facetsTask = Repository.GetFacetValuesAsync();
        var tagsTask = Repository.GetTagNamesAsync();

        await Task.WhenAll(clientsTask, shootingsTask, facetsTask, tagsTask, LoadCollectionOptionsAsync());

        // These awaits only unwrap results, since every task has already completed.
        var clients = await clientsTask;
        _clientOptions = new List<SelectOption<Guid?>> { new(null, L["Filter_AllClients"]) }
            .Concat(clients.Select(client => new SelectOption<Guid?>(client.Id, client.Name)))
            .ToList();

        var shootings = await shootingsTask;
        _shootingOptions = new List<SelectOption<Guid?>> { new(null, L["Filter_AllShootings"]) }
            .Concat(shootings.Select(shooting => new SelectOption<Guid?>(shooting.Id, ZalviRel.UI.Localization.ShootingDisplay.Label(shooting, L))))
            .ToList();
        _moveShootingOptions = shootings.Select(shooting => new SelectOption<Guid?>(shooting.Id, ZalviRel.UI.Localization.ShootingDisplay.Label(shooting, L))).ToList();
        // Used by MoveSelectedToShootingAsync to decide whether to add the extra hint.
        _photoShootingIds = shootings.Where(shooting => shooting.Kind == ShootingKind.Photo).Select(shooting => shooting.Id).ToHashSet();

        (_cameraFacetOptions, _lensFacetOptions, _colorLabelFacetOptions) = await facetsTask;
        _tagFacetOptions = await tagsTask;

        // The filters come from the URL: a link must show exactly what it describes.
        ReadFiltersFromUrl();
        // The filter panel starts open when the URL produced at least one chip.
        _filtersOpen = ActiveFilterCount > 0;

        // Also writes the URL back in canonical form, which can replace the address with a
        // reordered or trimmed query.
        await ApplyFiltersAsync();
        _initialLoadComplete = true;
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs args)
    {
        // ApplyFiltersAsync navigates, so without this guard it would fetch again in a loop.
        if (string.Equals(new Uri(args.Location).Query, _appliedQuery, StringComparison.Ordinal))
        {
            return;
        }

        // Runs on the renderer's context through InvokeAsync. The task is discarded, so the
        // handler returns at once and the re-read happens after it.
        _ = InvokeAsync(async () =>
        {
            ReadFiltersFromUrl();
            await ApplyFiltersAsync();
            StateHasChanged();
        });
    }

    /// <summary>Mirrors the filters into the address bar so that links capture the exact results.</summary>
    private void WriteFiltersToUrl()
    {
        // A null value removes that parameter from the URL and an array writes the key once per
        // element, so cleared filters and default sort leave no trace and a clean URL means no
        // filter.
        var parameters = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [QuerySearch] = string.IsNullOrWhiteSpace(_filterSearch) ? null : _filterSearch,
            [QueryClient] = _filterClientId,
            [QueryShooting] = _filterShootingId,
            [QueryType] = _filterType?.ToString(),
            [QueryFrom] = _filterDateTakenFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            [QueryTo] = _filterDateTakenTo?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            [QueryIso] = RangeQuery(_filterIsoMin, _filterIsoMax),
            [QueryAperture] = RangeQuery(_filterApertureMin, _filterApertureMax),
            [QueryFocalLength] = RangeQuery(_filterFocalLengthMin, _filterFocalLengthMax),
            [QueryRating] = _filterMinRating > 0 ? _filterMinRating : null,
            [QuerySharpness] = _filterMaxSharpness,
            [QueryUnassigned] = _filterUnassigned ? true : null,
            [QueryBursts] = _filterOnlyClusterBest ? true : null,
            [QueryCamera] = _filterCameraModels.Count > 0 ? _filterCameraModels.ToArray() : null,
            [QueryLens] = _filterLensModels.Count > 0 ? _filterLensModels.ToArray() : null,
            [QueryColorLabel] = _filterColorLabels.Count > 0 ? _filterColorLabels.ToArray() : null,
            [QueryTag] = _filterTags.Count > 0 ? _filterTags.ToArray() : null,
            [QuerySort] = _sortOrder == default ? null : _sortOrder.ToString()
        };
        // Built from the current URI, so the path and any other parameters are kept.
        var uri = Navigation.GetUriWithQueryParameters(parameters);
        // Stored before navigating so that the LocationChanged raised by NavigateTo matches and is
        // skipped.
        _appliedQuery = new Uri(uri).Query;
        // When the address already carries this query, no navigation happens at all.
        if (!string.Equals(new Uri(Navigation.Uri).Query, _appliedQuery, StringComparison.Ordinal))
        {
            Navigation.NavigateTo(uri, replace: true); // replace — filtering is not a navigation step
        }
    }

    /// <summary>Invariant bounds as "min-max"; either side may be open. Null when both are empty.</summary>
    private static string? RangeQuery<T>(T? min, T? max) where T : struct, IFormattable
        => min is null && max is null ? null
            : (min?.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty) + "-" +
              (max?.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty);

    /// <summary>
    /// Overwrites every filter field and the sort order. A missing or unreadable key resets that
    /// filter to its cleared value, so the URL alone decides the state.
    /// </summary>
    private void ReadFiltersFromUrl()
    {
        var uri = new Uri(Navigation.Uri);
        _appliedQuery = uri.Query;
        // ParseQueryString decodes the values. For a repeated key, the indexer joins the values
        // with commas, while GetValues below returns them separately.
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);

        _filterSearch = query[QuerySearch] ?? string.Empty;
        // An invalid GUID leaves the filter unset instead of failing.
        _filterClientId = Guid.TryParse(query[QueryClient], out var clientId) ? clientId : null;
        _filterShootingId = Guid.TryParse(query[QueryShooting], out var shootingId) ? shootingId : null;
        // Parsing ignores case, and Enum.TryParse also accepts numeric text.
        _filterType = Enum.TryParse<AssetMediaType>(query[QueryType], ignoreCase: true, out var type) ? type : null;
        // Only the exact yyyy-MM-dd form written by WriteFiltersToUrl is accepted.
        _filterDateTakenFrom = ParseDate(query[QueryFrom]);
        _filterDateTakenTo = ParseDate(query[QueryTo]);
        (_filterIsoMin, _filterIsoMax) = ParseRange<int>(query[QueryIso], text => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null);
        (_filterApertureMin, _filterApertureMax) = ParseRange(query[QueryAperture], ParseDouble);
        (_filterFocalLengthMin, _filterFocalLengthMax) = ParseRange(query[QueryFocalLength], ParseDouble);
        // A missing or non-integer value gives 0, which means no rating filter.
        _filterMinRating = int.TryParse(query[QueryRating], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rating) ? rating : 0;
        _filterMaxSharpness = ParseDouble(query[QuerySharpness]);
        // Only the text "true", in any case, turns the flag on.
        _filterUnassigned = string.Equals(query[QueryUnassigned], "true", StringComparison.OrdinalIgnoreCase);
        _filterOnlyClusterBest = string.Equals(query[QueryBursts], "true", StringComparison.OrdinalIgnoreCase);
        // Each set is replaced, not merged, so values dropped from the URL are deselected.
        ReadSet(_filterCameraModels, query.GetValues(QueryCamera));
        ReadSet(_filterLensModels, query.GetValues(QueryLens));
        ReadSet(_filterColorLabels, query.GetValues(QueryColorLabel));
        ReadSet(_filterTags, query.GetValues(QueryTag));
        _sortOrder = Enum.TryParse<AssetSortOrder>(query[QuerySort], ignoreCase: true, out var order) ? order : default;
    }

    /// <summary>
    /// Uses the invariant culture so the URL reads the same everywhere; the result has an
    /// unspecified DateTimeKind.
    /// </summary>
    private static DateTime? ParseDate(string? text)
        => DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    /// <summary>
    /// Invariant culture, so "2.8" always reads as two point eight regardless of the user's locale.
    /// </summary>
    private static double? ParseDouble(string? text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// Lets ParseRange's result be deconstructed straight into a min and max field pair.
    /// </summary>
    private sealed record RangeBounds<T>(T? Min, T? Max) where T : struct;

    /// <summary>
    /// Splits at the first '-'. "100-800" gives (100, 800), "-800" gives (null, 800), "100-" gives
    /// (100, null), and text without a dash or null gives both null. A side that fails to parse
    /// becomes null on its own.
    /// </summary>
    private static RangeBounds<T> ParseRange<T>(string? text, Func<string, T?> parse) where T : struct
    {
        var separator = text?.IndexOf('-', StringComparison.Ordinal) ?? -1;
        return separator < 0
            ? new RangeBounds<T>(null, null)
            : new RangeBounds<T>(parse(text![..separator]), parse(text[(separator + 1)..]));
    }

    /// <summary>
    /// A null array clears the set, and duplicate values collapse.
    /// </summary>
    private static void ReadSet(HashSet<string> target, string[]? values)
    {
        target.Clear();
        foreach (var value in values ?? Array.Empty<string>())
            target.Add(value);
    }

    /// <summary>
    /// The two checks are independent; each schedules its own reload on the renderer's context.
    /// </summary>
    private void OnCatalogChanged(CatalogArea area)
    {
        // An asset changed somewhere in the catalog: reload the results.
        if (area == CatalogArea.Assets)
        {
            // Reruns the query without resetting paging or rewriting the URL, so the loaded depth
            // and address stay as they are.
            _ = InvokeAsync(async () =>
            {
                await RunQueryAsync();
                StateHasChanged();
            });
        }

        // A collection changed — the add menu's targets must be current.
        if (area == CatalogArea.Collections)
        {
            _ = InvokeAsync(async () =>
            {
                await LoadCollectionOptionsAsync();
                StateHasChanged();
            });
        }
    }

    /// <summary>
    /// Returns early without touching the options when the portfolio is unavailable.
    /// </summary>
    private async Task LoadCollectionOptionsAsync()
    {
        if (!Portfolio.IsAvailable)
            return;

        var collections = await CollectionRepository.GetAllAsync();
        // The slug is the text shown for each collection.
        _collectionOptions = collections.Select(collection => new SelectOption<Guid?>(collection.Id, collection.Slug)).ToList();
        // Cleared before refilling so that deleted collections no longer count as published.
        _collectionVisibility.Clear();
        foreach (var collection in collections)
            _collectionVisibility[collection.Id] = collection.Visibility;
    }

    /// <summary>
    /// Every filter change ends here, which makes it the one place where paging, the URL and the
    /// results are brought back in step.
    /// </summary>
    private Task ApplyFiltersAsync()
    {
        // A changed filter starts again at the first page.
        _loadedLimit = PageSize;
        // The URL is written before querying, so _appliedQuery is current before any
        // LocationChanged arrives.
        WriteFiltersToUrl();
        return RunQueryAsync();
    }

    /// <summary>
    /// Fetches the whole range again with a larger limit rather than only the next page, so a
    /// second call asks for 1000 items from the start.
    /// </summary>
    private Task LoadMoreAsync()
    {
        _loadedLimit += PageSize;
        return RunQueryAsync();
    }

    private async Task RunQueryAsync()
    {
        // Empty facet sets are sent as null. The count below repeats the same filter without sort
        // and limit, and runs only for a full page: a limit of 500 with 320 returned sets the
        // total to 320, while exactly 500 returned triggers CountAsync.
        _assets = await Repository.QueryAsync(new AssetQuery
        {
            ClientId = _filterClientId,
            ShootingId = _filterShootingId,
            MediaType = _filterType,
            CameraModels = _filterCameraModels.Count > 0 ? _filterCameraModels : null,
            LensModels = _filterLensModels.Count > 0 ? _filterLensModels : null,
            IsoMin = _filterIsoMin,
            IsoMax = _filterIsoMax,
            ApertureMin = _filterApertureMin,
            ApertureMax = _filterApertureMax,
            FocalLengthMin = _filterFocalLengthMin,
            FocalLengthMax = _filterFocalLengthMax,
            DateTakenFrom = _filterDateTakenFrom,
            DateTakenTo = _filterDateTakenTo,
            Unassigned = _filterUnassigned,
            MinRating = _filterMinRating,
            MaxSharpnessScore = _filterMaxSharpness,
            OnlyClusterBest = _filterOnlyClusterBest,
            TagNames = _filterTags.Count > 0 ? _filterTags : null,
            ColorLabels = _filterColorLabels.Count > 0 ? _filterColorLabels : null,
            ExcludeDiscarded = true,
            ExcludeTrashed = true,
            Search = _filterSearch,
            Sort = _sortOrder,
            Limit = _loadedLimit
        });

        // A page that is not full is the whole result; only a full page needs counting.
        _totalMatches = _assets.Count < _loadedLimit
            ? _assets.Count
            : await Repository.CountAsync(new AssetQuery
            {
                ClientId = _filterClientId,
                ShootingId = _filterShootingId,
                MediaType = _filterType,
                CameraModels = _filterCameraModels.Count > 0 ? _filterCameraModels : null,
                LensModels = _filterLensModels.Count > 0 ? _filterLensModels : null,
                IsoMin = _filterIsoMin,
                IsoMax = _filterIsoMax,
                ApertureMin = _filterApertureMin,
                ApertureMax = _filterApertureMax,
                FocalLengthMin = _filterFocalLengthMin,
                FocalLengthMax = _filterFocalLengthMax,
                DateTakenFrom = _filterDateTakenFrom,
                DateTakenTo = _filterDateTakenTo,
                Unassigned = _filterUnassigned,
                MinRating = _filterMinRating,
                MaxSharpnessScore = _filterMaxSharpness,
                OnlyClusterBest = _filterOnlyClusterBest,
                TagNames = _filterTags.Count > 0 ? _filterTags : null,
                ColorLabels = _filterColorLabels.Count > 0 ? _filterColorLabels : null,
                ExcludeDiscarded = true,
                ExcludeTrashed = true,
                Search = _filterSearch
            });

        // Drops selected IDs that are no longer loaded, so narrowing the filter silently deselects
        // hidden assets and the moves and additions below only act on visible items.
        _selectedAssetIds.IntersectWith(_assets.Select(asset => asset.Id));
    }

    /// <summary>
    /// Clears every filter that HasActiveFilter checks but keeps the sort order.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        _filterClientId = null;
        _filterShootingId = null;
        _filterType = null;
        _filterCameraModels.Clear();
        _filterLensModels.Clear();
        _filterIsoMin = null;
        _filterIsoMax = null;
        _filterApertureMin = null;
        _filterApertureMax = null;
        _filterFocalLengthMin = null;
        _filterFocalLengthMax = null;
        _filterDateTakenFrom = null;
        _filterDateTakenTo = null;
        _filterUnassigned = false;
        _filterMinRating = 0;
        _filterMaxSharpness = null;
        _filterOnlyClusterBest = false;
        _filterTags.Clear();
        _filterColorLabels.Clear();
        _filterSearch = string.Empty;
        await ApplyFiltersAsync();
    }

    /// <summary>
    /// Add and Remove are no-ops for a value already in or already missing from the set, so
    /// repeated toggles are harmless.
    /// </summary>
    private Task ToggleFacetAsync(HashSet<string> selected, string value, bool isChecked)
    {
        if (isChecked)
            selected.Add(value);
        else
            selected.Remove(value);

        return ApplyFiltersAsync();
    }

    /// <summary>
    /// Remove reports whether the ID was selected, so one call decides between deselecting and
    /// selecting.
    /// </summary>
    private void ToggleAssetSelection(Guid assetId)
    {
        if (!_selectedAssetIds.Remove(assetId))
            _selectedAssetIds.Add(assetId);
    }

    /// <summary>
    /// Selects only the loaded assets, not every one of _totalMatches.
    /// </summary>
    private void SelectAllLoaded()
    {
        foreach (var asset in _assets)
            _selectedAssetIds.Add(asset.Id);
    }

    private void ClearSelection() => _selectedAssetIds.Clear();

    /// <summary>
    /// Needs a target shooting and a non-empty selection, then asks for confirmation and hands the
    /// work to the shared runner.
    /// </summary>
    private async Task MoveSelectedToShootingAsync()
    {
        if (_moveTargetShootingId is not { } shootingId || _selectedAssetIds.Count == 0)
            return;

        // The message names the number of selected assets and the target shooting's display text.
        string message = L["Assets_MoveConfirmText", _selectedAssetIds.Count, OptionText(_moveShootingOptions, shootingId)];

        // Non-photo material moved into a photo shooting gets an extra hint.
        if (_photoShootingIds.Contains(shootingId)
            && _assets.Any(asset => _selectedAssetIds.Contains(asset.Id) && AssetKind.Of(asset) != default))
        {
            // The check only looks at loaded assets, which covers the whole selection because
            // RunQueryAsync prunes it to them.
            message = message + " " + L["Assets_MoveConfirmDrehHint"].Value;
        }

        var confirmation = await Dialogs.ConfirmAsync(L["Assets_MoveToShooting"], message, new ConfirmDialogOptions
        {
            ConfirmText = L["Assets_MoveToShooting"],
            CancelText = L["Action_Cancel"]
        });
        if (!confirmation.Confirmed)
            return;

        // The collection expression passes a separate copy of the IDs, so clearing the selection
        // afterwards does not touch the move. TryStart returns false while another move runs.
        if (!Moves.TryStart([.. _selectedAssetIds], shootingId, OptionText(_moveShootingOptions, shootingId)))
        {
            Toasts.Info(L["Assets_MoveAlreadyRunning"], L["Assets_MoveToShooting"]);
            return;
        }

        Toasts.Info(L["Assets_MoveStarted"], L["Assets_MoveToShooting"]);
        // Cleared so that the result of this move is reported even though an earlier one was seen.
        _reportedMove = null;
        ClearSelection();
        _moveTargetShootingId = null;
    }

    /// <summary>
    /// Does nothing while a move is still running; only a finished state is handled.
    /// </summary>
    private void OnMoveChanged()
    {
        if (Moves.Current is not null)
            return;

        var result = Moves.LastResult;
        // With no result or one already reported, it only re-renders, for example so that IsMoving
        // switches back.
        if (result is null || ReferenceEquals(result, _reportedMove))
        {
            _ = InvokeAsync(StateHasChanged);
            return;
        }

        // Marked before the scheduled work runs, so a second Changed arriving in between does not
        // report the same result twice.
        _reportedMove = result;
        _ = InvokeAsync(async () =>
        {
            ReportMove(result);
            // Reloads from the first page, because moved assets may no longer match the filter.
            await ApplyFiltersAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// The total is Moved plus CatalogOnly: 3 moved and 2 catalog-only reads as 5 items, 2 of them
    /// catalog-only. Nothing moved and nothing skipped gives the "nothing to do" notice instead.
    /// </summary>
    private void ReportMove(AssetMoveResult result)
    {
        if (result.Moved + result.CatalogOnly == 0 && result.Skipped.Count == 0)
            Toasts.Info(L["Assets_MoveNothingToDo"], L["Assets_MoveToShooting"]);
        else
            Toasts.Success(L["Assets_MovedToShootingFormat", result.Moved + result.CatalogOnly, result.CatalogOnly], L["Assets_MoveToShooting"]);

        // Items that went to a shooting other than the chosen one are reported per destination.
        foreach (var destination in result.Destinations.Where(entry => entry.ShootingId != Moves.LastShootingId && entry.Moved + entry.CatalogOnly > 0))
            Toasts.Info(L["Assets_MovedIntoDrehFormat", destination.Moved + destination.CatalogOnly, destination.Title], L["Assets_MoveToShooting"]);

        // Each skipped entry is shown as its own error toast with its text.
        foreach (var skipped in result.Skipped)
            Toasts.Error(skipped, L["Assets_MoveToShooting"]);
    }

    /// <summary>
    /// The count is taken before the selection is cleared so the toast still shows it.
    /// </summary>
    private async Task AddSelectedToCollectionAsync()
    {
        if (_targetCollectionId is not { } collectionId || _selectedAssetIds.Count == 0)
            return;

        var count = _selectedAssetIds.Count;
        // The live selection set is passed, and it is cleared only after the call returns.
        await CollectionRepository.AddItemsAsync(collectionId, _selectedAssetIds);
        ClearSelection();
        Toasts.Success(L["Assets_AddedToCollectionFormat", count], L["Assets_AddToCollection"]);
        // Runs after the items are stored, so any renditions that follow include the new items.
        EnqueueRenditionsIfPublished(collectionId);
    }

    /// <summary>A collection that is not private is announced again so that its renditions follow.</summary>
    internal void EnqueueRenditionsIfPublished(Guid collectionId)
    {
        // A collection missing from the map, as when the portfolio was unavailable at load, is not
        // announced.
        if (_collectionVisibility.TryGetValue(collectionId, out var visibility) && visibility != CollectionVisibility.Private)
            Notifier.NotifyCollectionRepublished(collectionId);
    }

    /// <summary>
    /// Unsubscribes from the same three sources that OnInitializedAsync subscribed to.
    /// </summary>
    public void Dispose()
    {
        Notifier.Changed -= OnCatalogChanged;
        Navigation.LocationChanged -= OnLocationChanged;
        Moves.Changed -= OnMoveChanged;
    }
}
