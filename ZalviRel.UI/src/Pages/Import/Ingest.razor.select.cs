using BlazorBlueprint.Primitives;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;

namespace ZalviRel.UI.Pages.Import;

public partial class Ingest
{
    /// <summary>
    /// Runs with each scan, not on page init: the page idles on the device list and never
    /// touches the catalog until a source is chosen.
    /// </summary>
    private async Task LoadShootingOptionsAsync()
    {
        var shootings = await ShootingRepository.GetAllAsync();
        // Photo shootings lead; within a group the newest comes first, then by label.
        _shootingOptions =
        [
            .. shootings
                .OrderByDescending(shooting => shooting.Kind == ShootingKind.Photo)
                .ThenByDescending(shooting => shooting.ProductionDate ?? DateTime.MinValue)
                .ThenBy(shooting => ShootingDisplay.Label(shooting, L))
                .Select(shooting => new SelectOption<Guid?>(shooting.Id, ShootingDisplay.Label(shooting, L)))
        ];
    }

    /// <summary>
    /// Opens the inline form for creating a shooting without leaving the review screen. The
    /// client list loads with the form, not ahead of it.
    /// </summary>
    private async Task BeginCreateShootingAsync()
    {
        var clients = await ClientRepository.GetAllAsync();
        _newShootingClientOptions =
        [
            new SelectOption<Guid?>(null, L["Option_NoClient"]),
            .. clients.Select(client => new SelectOption<Guid?>(client.Id, client.Name))
        ];

        _newShootingKindOptions =
        [
            new SelectOption<ShootingKind>(ShootingKind.Photo, L["Shooting_KindPhoto"]),
            new SelectOption<ShootingKind>(ShootingKind.Video, L["Shooting_KindVideo"])
        ];
        // Only Photo and Video are offered; Kind keeps its default until the user picks one.
        _newShooting = new Shooting { Title = string.Empty };
    }

    /// <summary>User closed the inline form without saving — nothing is persisted.</summary>
    private void CancelCreateShooting() => _newShooting = null;

    private bool CanSaveNewShooting => !string.IsNullOrWhiteSpace(_newShooting?.Title);

    /// <summary>
    /// Saves the new shooting, reloads the options and selects it; a second click while saving
    /// is ignored.
    /// </summary>
    private async Task SaveNewShootingAsync()
    {
        if (_saving)
        {
            return;
        }
        // Set before any await so a second click during the save returns early.
        _saving = true;
        try
        {
            if (_newShooting is not { } newShooting || !CanSaveNewShooting)
            {
                return;
            }
            newShooting.Title = newShooting.Title.Trim();
            await ShootingRepository.AddAsync(newShooting);
            var createdId = newShooting.Id;
            _newShooting = null;
            await LoadShootingOptionsAsync();
            // Set after the reload so the new id is among the options.
            _shootingId = createdId; // select the freshly created shooting
        }
        finally
        {
            _saving = false;
        }
    }
}
