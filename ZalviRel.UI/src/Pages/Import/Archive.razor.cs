/*
 * Code-behind for the /archive page, which lists stored archive targets with the shootings
 * archived on each and offers connected drives as candidates to register. ReloadAsync builds both
 * lists. It adopts connected drives that aren't stored yet, writes back changed capacity and free
 * space, and pairs each target with its connected drive if there is one. RegisterAsync registers a
 * named candidate through the scanner, stores it as a target, then reloads.
 */
using BlazorBlueprint.Components;
using ZalviRel.Core.Archive;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using ZalviRel.Interfaces.Archive;
using ZalviRel.UI.Localization;
using System.Globalization;

namespace ZalviRel.UI.Pages.Import;

[Route("/archive")]
public partial class Archive
{
    /// <summary>
    /// Drive is null when the target's drive wasn't reported as connected in the latest reload, or
    /// when the scanner isn't supported.
    /// </summary>
    private sealed record TargetRow(
        ArchiveTarget Target,
        ArchiveDrive? Drive,
        IReadOnlyList<Shooting> Shootings);

    private sealed class CandidateRow
    {
        public required ArchiveDriveCandidate Drive { get; init; }
        /// <summary>
        /// ReloadAsync seeds this from the volume label, and RegisterAsync refuses to act while it
        /// is blank.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }

    [Inject]
    private IArchiveTargetRepository Targets { get; set; } = null!;

    [Inject]
    private IArchiveDriveScanner Scanner { get; set; } = null!;

    [Inject]
    private ToastService Toasts { get; set; } = null!;

    [Inject]
    private ICatalogNotifier Notifier { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    private IReadOnlyList<TargetRow> _targets = Array.Empty<TargetRow>();
    private IReadOnlyList<CandidateRow> _candidates = Array.Empty<CandidateRow>();
    private bool _loading = true;
    /// <summary>
    /// Set only while RegisterAsync runs; a second call during that time returns without doing
    /// anything.
    /// </summary>
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        _loading = true;
        try
        {
            // Materialized as a list so adopted targets can be appended below.
            var targets = (await Targets.GetAllAsync()).ToList();

            var connected = Scanner.IsSupported
                ? await Scanner.GetConnectedTargetsAsync()
                : Array.Empty<ArchiveDrive>();

            // ToDictionary throws if two connected drives report the same TargetId.
            var drivesById = connected.ToDictionary(d => d.TargetId);

            // Adopt connected drives that aren't stored yet.
            foreach (var seen in connected.Where(seen => targets.All(target => target.Id != seen.TargetId)))
            {
                // The name falls back to the root path when the volume label is blank.
                var adopted = new ArchiveTarget
                {
                    Id = seen.TargetId,
                    Name = string.IsNullOrWhiteSpace(seen.VolumeLabel) ? seen.RootPath : seen.VolumeLabel,
                    RegisteredAt = DateTime.UtcNow,
                    LastSeenAt = DateTime.UtcNow,
                    CapacityBytes = seen.CapacityBytes,
                    FreeBytes = seen.FreeBytes,
                };
                await Targets.UpsertAsync(adopted);
                targets.Add(adopted);
            }

            var rows = new List<TargetRow>(targets.Count);
            foreach (var target in targets)
            {
                // Keep stored capacity in sync for drives seen this session.
                if (drivesById.TryGetValue(target.Id, out var drive)
                    && (target.CapacityBytes != drive.CapacityBytes || target.FreeBytes != drive.FreeBytes))
                {
                    // LastSeenAt moves only when a value differs, so an unchanged drive keeps its
                    // older timestamp.
                    target.CapacityBytes = drive.CapacityBytes;
                    target.FreeBytes = drive.FreeBytes;
                    target.LastSeenAt = DateTime.UtcNow;
                    await Targets.UpsertAsync(target);
                }
                // Shootings are fetched with one awaited query per target, one after another.
                rows.Add(new TargetRow(
                    target,
                    drivesById.GetValueOrDefault(target.Id),
                    await Targets.GetArchivedShootingsAsync(target.Id)));
            }
            _targets = rows;

            // Candidates are rebuilt on every reload, so any edited names are dropped.
            _candidates = Scanner.IsSupported
                ? (await Scanner.GetCandidateDrivesAsync())
                    .Select(candidate => new CandidateRow { Drive = candidate, Name = candidate.VolumeLabel })
                    .ToList()
                : new List<CandidateRow>();
        }
        finally
        {
            // Runs even if a repository or scanner call throws; the exception still propagates to
            // the caller.
            _loading = false;
        }
    }

    private async Task RegisterAsync(CandidateRow candidate)
    {
        if (_busy || string.IsNullOrWhiteSpace(candidate.Name))
        {
            return;
        }
        _busy = true;
        try
        {
            var result = await Scanner.RegisterAsync(candidate.Drive.RootPath);
            await Targets.UpsertAsync(new ArchiveTarget
            {
                Id = result.TargetId,
                Name = candidate.Name.Trim(),
                RegisteredAt = DateTime.UtcNow,
                LastSeenAt = DateTime.UtcNow,
                CapacityBytes = result.CapacityBytes,
                FreeBytes = result.FreeBytes,
            });
            Toasts.Success(L["Archive_RegisteredFormat", candidate.Name.Trim()], L["Nav_Archive"]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become a toast. Any other exception still clears _busy in
            // finally but escapes before the reload.
            Toasts.Error(L["Archive_RegisterFailed"], L["Nav_Archive"]);
        }
        finally
        {
            _busy = false;
        }
        // Runs after success or a handled failure, once _busy is already false.
        await ReloadAsync();
    }

    /// <summary>
    /// The shooting's own client wins over the project's client; the result is null if neither is
    /// set.
    /// </summary>
    private static string? EffectiveClientName(Shooting shooting) =>
        shooting.Client?.Name ?? shooting.Project?.Client?.Name;

    private static string CandidateLabel(ArchiveDriveCandidate candidate) =>
        string.IsNullOrWhiteSpace(candidate.VolumeLabel)
            ? candidate.RootPath
            : $"{candidate.VolumeLabel} ({candidate.RootPath})";

    /// <summary>
    /// For example, capacity 500 with free 125 gives "75". Free space above capacity clamps to "0",
    /// and a capacity of zero or less returns "0" without dividing.
    /// </summary>
    private static string UsedPercent(long capacity, long free) =>
        capacity <= 0
            ? "0"
            : Math.Clamp((capacity - free) * 100d / capacity, 0, 100)
                .ToString("0", CultureInfo.InvariantCulture);
}
