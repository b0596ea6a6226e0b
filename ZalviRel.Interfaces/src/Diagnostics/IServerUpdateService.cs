using ZalviRel.Core.Diagnostics;

namespace ZalviRel.Interfaces.Diagnostics;

/// <summary>
/// Asks the machine that handles synchronization and backup to replace its server. The machine does
/// the work itself: the replacement service takes its address from the binding it already holds, and
/// its publication waits for the operation inside it — so the process that started the update is the
/// one answering it.
/// </summary>
public interface IServerUpdateService
{
    /// <summary>Whether this machine can update its synchronization and backup service at all.</summary>
    bool IsSupported {get;}

    /// <summary>
    /// Starts the update in a supervisor running outside the service, and returns that supervisor's
    /// id. What happens after that — verification, the replacement binary, installation, startup and
    /// confirmation — is reported through <see cref="GetStatusAsync"/>.
    /// </summary>
    Task<string> RequestAsync(CancellationToken cancellationToken = default);

    /// <summary>Where the update stands, including — once it is in trouble — what was tried and what failed, so a user can see why.</summary>
    Task<ServerUpdateStatus> GetStatusAsync(CancellationToken cancellationToken = default);
}
