using ZalviRel.Core.Editing;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Relocation;
using ZalviRel.Interfaces.Ingest;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Folders;

/// <summary>
/// Runs the one storage-root relocation the application allows at a time in the background,
/// through the root relocation service, and tells its listeners how far it got and how it ended.
/// </summary>
public sealed partial class RootRelocationRunner(IServiceScopeFactory scopes, ILogger<RootRelocationRunner> logger) : IRootRelocationRunner
{
    private readonly Lock _gate = new();
    private CancellationTokenSource? _cancellation;

    /// <summary>The running relocation's progress; null while none runs.</summary>
    public WorkingMoveProgress Current { get; private set; } = null!;

    public RootRelocationResult LastResult { get; private set; } = null!;

    public event Action? Changed;

    public bool TryStart(RootKind kind, string targetRoot)
    {
        CancellationTokenSource cancellation;
        lock (_gate)
        {
            if (_cancellation is not null) return false;
            _cancellation = cancellation = new CancellationTokenSource();
            Current = new WorkingMoveProgress(0, 0, null!);
        }

        Changed?.Invoke();
        _ = Task.Run(() => RunAsync(kind, targetRoot, cancellation));
        return true;
    }

    public void Cancel()
    {
        lock (_gate) _cancellation?.Cancel();
    }

    private async Task RunAsync(RootKind kind, string targetRoot, CancellationTokenSource cancellation)
    {
        RootRelocationResult result = null!;
        try
        {
            using var scope = scopes.CreateScope();
            result = await scope.ServiceProvider.GetRequiredService<IRootRelocationService>().MoveAsync(
                kind, targetRoot, new DelegateProgress<WorkingMoveProgress>(progress =>
                {
                    Current = progress;
                    Changed?.Invoke();
                }), cancellation.Token);
        }
        catch (Exception exception)
        {
            LogRelocationFailed(kind, targetRoot, exception);
        }

        lock (_gate)
        {
            LastResult = result;
            Current = null!;
            _cancellation = null;
        }

        cancellation.Dispose();
        Changed?.Invoke();
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Relocating the {Kind} root to {TargetRoot} failed.")]
    private partial void LogRelocationFailed(RootKind kind, string targetRoot, Exception exception);
}
