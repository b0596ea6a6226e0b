using ZalviRel.Core.Editing;
using ZalviRel.Core.Ingest.Relocation;
using ZalviRel.Interfaces.Ingest;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Folders;

/// <summary>
/// Runs the one storage-root relocation the application allows at a time in the background,
/// through the root relocation service.
/// </summary>
public sealed class RootRelocationRunner(IServiceScopeFactory scopes, ILogger<RootRelocationRunner> logger)
    : BackgroundRun<WorkingMoveProgress, RootRelocationResult>(scopes, logger), IRootRelocationRunner
{
    public bool TryStart(RootKind kind, string targetRoot) =>
        TryStart(new WorkingMoveProgress(0, 0, null!), (services, progress, cancellationToken) =>
            services.GetRequiredService<IRootRelocationService>().MoveAsync(kind, targetRoot, progress, cancellationToken));
}
