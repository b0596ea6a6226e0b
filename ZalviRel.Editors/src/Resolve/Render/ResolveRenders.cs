/*
 * Handles render work for a shooting's Resolve project. It reads render options for the located
 * project, queues render orders in the repository and retrieves finished output files. OrderAsync
 * first exports the project when this machine holds the editing lock, and returns that export
 * result instead of an order if the export does not succeed. FetchAsync pulls the output through
 * the optional transfer and returns a local path only if the file then exists.
 */
using System.IO;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Editing.Resolve.Render;
using ZalviRel.Core.Enums.Renders;
using ZalviRel.Core.Models.Renders;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Editing.Resolve;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;

namespace ZalviRel.Editors.Resolve.Render;

public sealed class ResolveRenders(
    IShootingRepository shootings,
    IRenderOrderRepository orders,
    IDaVinciResolveEditingService editing,
    IResolveRenderBridge bridge,
    IResolveProjectTransfer? transfer = null) : IResolveRenders
{
    public async Task<ResolveRenderOptions> GetOptionsAsync(
        Guid shootingId, CancellationToken cancellationToken = default)
    {
        var location = await editing.LocateProjectAsync(shootingId, cancellationToken);
        return await bridge.GetOptionsAsync(location.ProjectName, cancellationToken);
    }

    public async Task<ResolveRenderOrderResult> OrderAsync(
        Guid shootingId, ResolveRenderChoice choice, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(choice);

        // A missing shooting throws, while a failed export is reported through the result.
        var shooting = await shootings.GetByIdAsync(shootingId, cancellationToken)
            ?? throw new InvalidOperationException($"Shooting '{shootingId}' does not exist.");

        // A Resolve project opened for editing is this machine's own work:
        // the remote selection exports it first so the render is of the
        // edit, not of what was last pushed.
        if (shooting.EditingLockOwner is { } owner
            && shooting.EditingLockHostId is { } holder
            && HostIdentity.IsThisMachine(holder))
        {
            var export = await editing.ExportProjectAsync(shootingId, cancellationToken);
            // Any status other than Exported stops here with a null order, so nothing is queued
            // for an edit that was not exported and the caller gets the export to explain why.
            if (export.Status != DaVinciResolveExportStatus.Exported)
                return new ResolveRenderOrderResult(null, export);
        }

        // The order names the chosen target host and records this machine as requester with a UTC
        // time. It is stored as Queued, and the result carries whatever AddAsync returns.
        var order = new RenderOrder
        {
            ShootingId = shootingId,
            ShootingTitle = shooting.Title,
            TargetHostId = choice.TargetHostId,
            TargetHostName = choice.TargetHostName,
            RequestedByHostId = HostIdentity.Id,
            RequestedByName = HostIdentity.Name,
            RequestedAt = DateTime.UtcNow,
            TimelineName = choice.TimelineName,
            PresetName = choice.PresetName,
            MarkIn = choice.MarkIn,
            MarkOut = choice.MarkOut,
            Status = RenderOrderStatus.Queued
        };

        return new ResolveRenderOrderResult(
            await orders.AddAsync(order, cancellationToken), null);
    }

    public async Task<string?> FetchAsync(
        RenderOrder order, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        // Nothing is fetched while no output name is recorded or when no transfer was supplied.
        if (string.IsNullOrEmpty(order.OutputFileName) || transfer is null)
            return null;

        var location = await editing.LocateProjectAsync(order.ShootingId, cancellationToken);

        // The cached project and the shoot bin are separate copies of the
        // `Output/Resolve` root, so the finished file is pulled explicitly —
        // otherwise the shoot's standing reconciliation would mark it
        // deleted rather than ask for it.
        var child = $"Output/Resolve/{order.OutputFileName}";
        // For example, an OutputFileName of "cut.mov" asks for "Output/Resolve/cut.mov" relative
        // to the shoot folder.
        await transfer.FetchSideFilesAsync(
            order.ShootingId, location.ShootFolder, [child], cancellationToken);

        // The result is checked in the project's render folder, and a file still absent after the
        // fetch gives null.
        var fetched = Path.Combine(location.RenderFolder, order.OutputFileName);
        return File.Exists(fetched) ? fetched : null;
    }
}
