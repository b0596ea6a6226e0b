/*
 * Backs the asset list page at /assets. It first loads the type, client and shooting dropdown
 * choices and the camera and lens facet lists, then fetches assets through the repository. Every
 * filter is held in a private field. The reset and toggle methods change those fields and then
 * call ApplyFiltersAsync, which sends the whole filter set to QueryAsync in one call and replaces
 * the shown list.
 */
using System.Collections.Generic;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.UI.Pages;

[Route("/assets")]
public partial class Assets : ComponentBase
{
    /// <summary>
    /// Starts empty so the markup has a list to render while OnInitializedAsync is still awaiting.
    /// Each query assigns a new list here rather than changing the old one.
    /// </summary>
    private IReadOnlyList<Asset> _assets = Array.Empty<Asset>();
    private IReadOnlyList<BlazorBlueprint.Primitives.SelectOption<Guid?>> _clientOptions =
        Array.Empty<BlazorBlueprint.Primitives.SelectOption<Guid?>>();
    private IReadOnlyList<BlazorBlueprint.Primitives.SelectOption<Guid?>> _shootingOptions =
        Array.Empty<BlazorBlueprint.Primitives.SelectOption<Guid?>>();
    private IReadOnlyList<BlazorBlueprint.Primitives.SelectOption<AssetMediaType?>> _typeOptions =
        Array.Empty<BlazorBlueprint.Primitives.SelectOption<AssetMediaType?>>();
    /// <summary>
    /// Facet lists from GetFacetValuesAsync, assigned once during initialization from the returned
    /// pair: camera models first, lens models second.
    /// </summary>
    private IReadOnlyList<string> _cameraFacetOptions = Array.Empty<string>();
    private IReadOnlyList<string> _lensFacetOptions = Array.Empty<string>();
    /// <summary>
    /// The checked camera models. Being a set, adding a model that is already checked leaves only
    /// one entry.
    /// </summary>
    private readonly HashSet<string> _filterCameraModels = [];
    private readonly HashSet<string> _filterLensModels = [];
    private Guid? _filterClientId;
    private Guid? _filterShootingId;
    private AssetMediaType? _filterType;
    private int? _filterIsoMin;
    private int? _filterIsoMax;
    private double? _filterApertureMin;
    private double? _filterApertureMax;
    private double? _filterFocalLengthMin;
    private double? _filterFocalLengthMax;
    private DateTime? _filterDateTakenFrom;
    private DateTime? _filterDateTakenTo;
    private bool _filterUnassigned;
    /// <summary>
    /// Set only after the first query returns. It stays false if any earlier load step throws.
    /// </summary>
    private bool _initialLoadComplete;

    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private IAssetRepository Repository { get; set; } = default!;
    [Inject] private IShootingRepository ShootingRepository { get; set; } = default!;
    [Inject] private IClientRepository ClientRepository { get; set; } = default!;

    /// <summary>True when at least one filter is set — drives the "Reset" button.
    /// The type dropdown is a filter too: clearing it back to "All types"
    /// counts as resetting.</summary>
    private bool HasActiveFilter =>
        _filterClientId.HasValue || _filterShootingId.HasValue || _filterType.HasValue
        || _filterCameraModels.Count > 0 || _filterLensModels.Count > 0
        || _filterIsoMin.HasValue || _filterIsoMax.HasValue
        || _filterApertureMin.HasValue || _filterApertureMax.HasValue
        || _filterFocalLengthMin.HasValue || _filterFocalLengthMax.HasValue
        || _filterDateTakenFrom.HasValue || _filterDateTakenTo.HasValue
        || _filterUnassigned;

    protected override async Task OnInitializedAsync()
    {
        // The null entry stands for "All types". Choosing it leaves _filterType unset, so it does
        // not count as an active filter.
        _typeOptions = new BlazorBlueprint.Primitives.SelectOption<AssetMediaType?>[]
        {
            new(null, L["Filter_AllTypes"]),
            new(AssetMediaType.Photo, L["Assets_TypePhoto"]),
            new(AssetMediaType.Video, L["Assets_TypeVideo"]),
        };

        var clients = await ClientRepository.GetAllAsync();
        // The null "All clients" entry is placed first, followed by the clients in the order
        // GetAllAsync returns them.
        _clientOptions = new List<BlazorBlueprint.Primitives.SelectOption<Guid?>>
        {
            new(null, L["Filter_AllClients"]),
        }
        .Concat(clients.Select(client =>
            new BlazorBlueprint.Primitives.SelectOption<Guid?>(client.Id, client.Name)))
        .ToList();

        // Built the same way as the client list, using each shooting's Title as the label. It is
        // loaded only after the clients have been loaded.
        var shootings = await ShootingRepository.GetAllAsync();
        _shootingOptions = new List<BlazorBlueprint.Primitives.SelectOption<Guid?>>
        {
            new(null, L["Filter_AllShootings"]),
        }
        .Concat(shootings.Select(shooting =>
            new BlazorBlueprint.Primitives.SelectOption<Guid?>(shooting.Id, shooting.Title)))
        .ToList();

        (_cameraFacetOptions, _lensFacetOptions) = await Repository.GetFacetValuesAsync();

        // Runs the first query with every filter unset, after all the option lists are in place.
        await ApplyFiltersAsync();
        _initialLoadComplete = true;
    }

    private async Task ApplyFiltersAsync()
    {
        // Range bounds are passed through as they are, so a null bound leaves that side open. An
        // empty camera or lens set is passed as null, like the other unset filters.
        _assets = await Repository.QueryAsync(
            clientId: _filterClientId,
            shootingId: _filterShootingId,
            type: _filterType,
            cameraModels: _filterCameraModels.Count > 0 ? _filterCameraModels : null,
            lensModels: _filterLensModels.Count > 0 ? _filterLensModels : null,
            isoMin: _filterIsoMin,
            isoMax: _filterIsoMax,
            apertureMin: _filterApertureMin,
            apertureMax: _filterApertureMax,
            focalLengthMin: _filterFocalLengthMin,
            focalLengthMax: _filterFocalLengthMax,
            dateTakenFrom: _filterDateTakenFrom,
            dateTakenTo: _filterDateTakenTo,
            unassignedOnly: _filterUnassigned);
    }

    private async Task ResetFiltersAsync()
    {
        _filterClientId = null;
        _filterShootingId = null;
        _filterType = null;
        // The sets are readonly fields, so they are emptied in place rather than replaced.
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
        // Queries once after every field is cleared, instead of once per field.
        await ApplyFiltersAsync();
    }

    /// <summary>
    /// Returns ApplyFiltersAsync's task directly rather than awaiting it. Adding a model that is
    /// already present, or removing one that is absent, changes nothing, but the query still runs
    /// again.
    /// </summary>
    private Task ToggleCameraModelAsync(string cameraModel, bool isChecked)
    {
        if (isChecked)
        {
            _filterCameraModels.Add(cameraModel);
        }
        else
        {
            _filterCameraModels.Remove(cameraModel);
        }
        return ApplyFiltersAsync();
    }

    /// <summary>
    /// Mirrors ToggleCameraModelAsync for lens models.
    /// </summary>
    private Task ToggleLensModelAsync(string lensModel, bool isChecked)
    {
        if (isChecked)
        {
            _filterLensModels.Add(lensModel);
        }
        else
        {
            _filterLensModels.Remove(lensModel);
        }
        return ApplyFiltersAsync();
    }
}
