using ZalviRel.Core.Work;

namespace ZalviRel.Interfaces.Work;

/// <summary>One kind of shooting-scoped host work the dispatcher can run.</summary>
public interface IHostWorkHandler
{
    /// <summary>The kind of work this handler runs.</summary>
    HostWorkKind Kind {get;}

    /// <summary>Whether this workstation must hold the host's accept lock before running the work.</summary>
    bool RequiresAcceptWork => true;

    /// <summary>
    /// Runs the work for the shooting's current state.
    /// </summary>
    /// <returns><see langword="true" /> when there was work to do.</returns>
    Task<bool> RunAsync(
        Guid shootingId,
        IProgress<HostWorkProgress> progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Whether this process may take the shooting at all (there for the tool's own edit grant).</summary>
    bool CanTake(Guid shootingId) => true;
}
