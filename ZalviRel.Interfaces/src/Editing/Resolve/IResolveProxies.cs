namespace ZalviRel.Interfaces.Editing.Resolve;

/// <summary>
/// Editor-local Resolve-proxy build that waits for the shooting's turn at the one shared
/// editing application.
/// Automatic proxy building serves Keywords, Previews, or Looks — whichever of those
/// open Resolve to need low-resolution working media; a Resolve render can always build its own,
/// so a shooting that never reaches any of the three never builds one.
/// </summary>
public interface IResolveProxies
{
    /// <summary>
    /// Starts or adopts the bounded proxy job and waits only for the needed proxies' terminal
    /// answers in the shooting's turn, confirming the project manager opens, then reports the
    /// turn's proxy fingerprint complete or abandoned. Abandons silently when
    /// superseded, cancelled, or when no proxy-needing work remains; asks one question before
    /// pausing it when it already holds a job for another shooting.
    /// </summary>
    Task BuildInTurnAsync(Guid shootingId, CancellationToken cancellationToken = default);
}
