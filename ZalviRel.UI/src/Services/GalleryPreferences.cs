using System.Globalization;
using ZalviRel.Core.Theming;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.UI.Services;

/// <summary>
/// The Photos gallery's UI preferences — currently the tile size, persisted under the
/// <c>GalleryTileSize</c> setting as a 1..<see cref="GalleryDefaults.MaxTileStep"/> detail level
/// (larger = more, smaller tiles). Per-install rather than per-user.
/// </summary>
/// <remarks>
/// Loads lazily on first read rather than at render time: a Blazor Server circuit can be live-rendered
/// more than once, and a fetch per render would be wasteful. Reads the repository straight.
/// </remarks>
public sealed class GalleryPreferences(ISettingsRepository settings)
{
    private bool _loaded;

    /// <summary>
    /// The current tile detail level, 1 (largest previews) to <see cref="GalleryDefaults.MaxTileStep"/>
    /// (many small tiles); a larger level packs more, smaller tiles per row.
    /// </summary>
    public int TileStep { get; private set; } = 3;

    /// <summary>
    /// Loads <see cref="TileStep"/> from the catalog once (sticky per service instance — within this
    /// circuit) and reports whether the value changed, so the page re-renders exactly once: the first
    /// call, when the fetch completes, lifts the tiles off the default step.
    /// </summary>
    public async Task<bool> EnsureLoadedAsync(CancellationToken cancellationToken = default)
    {
        // After the first call this always returns false, so a page that re-renders never triggers
        // another fetch or a second re-render.
        if (_loaded)
        {
            return false;
        }
        _loaded = true; // set before the await so a concurrent caller does not start a second read

        // ParseTileStep decides what an absent or malformed stored value becomes; the result
        // replaces the default step of 3.
        var step = GalleryDefaults.ParseTileStep(
            await settings.GetValueAsync("GalleryTileSize", cancellationToken));
        // Reports true only when the stored level differs from the current one, e.g. stored 5
        // against default 3; a stored 3 gives false.
        var changed = step != TileStep;
        TileStep = step;
        return changed;
    }

    /// <summary>
    /// Persists a new tile detail level — clamped to 1..<see cref="GalleryDefaults.MaxTileStep"/> — and
    /// adopts it in the running circuit.
    /// </summary>
    public async Task SetTileStepAsync(int step, CancellationToken cancellationToken = default)
    {
        // Out-of-range input is clamped rather than rejected, so 0 becomes 1 and anything above
        // MaxTileStep becomes MaxTileStep.
        step = Math.Clamp(step, 1, GalleryDefaults.MaxTileStep);
        // An unchanged level skips the write entirely.
        if (step == TileStep)
        {
            return;
        }
        // The step is adopted in memory before persisting, so if the write fails the circuit still
        // shows the new level.
        TileStep = step;
        _loaded = true; // the stored value is this one now; no need to read it back on the next render
        await settings.SetValueAsync(
            "GalleryTileSize", step.ToString(CultureInfo.InvariantCulture), cancellationToken);
    }
}
