using ZalviRel.Core.Diagnostics.Hardware;

namespace ZalviRel.Interfaces.Diagnostics;

/// <summary>
/// Reads this machine's CPU, platform, memory and storage for the host tool's hardware screens and
/// the machine's own inventory.
/// </summary>
/// <remarks>
/// <para>A snapshot, not a live feed: a caller polls after an action changes the picture — a device
/// attach, a parts deploy — rather than subscribing. Nothing ever changes the machine through this provider.</para>
/// <para>Reading follows the write <b>authority</b>: whichever build is the
/// machine's Server reads the machine, however the machine was reached — the host tool's own route or
/// a workplace window's relay. A workplace
/// tool never reads its own machine once that machine is remote — the snapshot would describe Windows
/// rather than the server that owns the data — and says so through <see cref="IsRemote"/>, instead of
/// answering as <c>Server unreachable</c>, which is what opening a machine with nobody listening says.</para>
/// </remarks>
public interface ISystemInfoProvider
{
    /// <summary>
    /// True when the machine has no read seam — a workplace window with a binding — rather than
    /// being one that could not be reached. A tool whose authority is on another
    /// machine must say so, not invent a machine-down state from a read the client never makes.
    /// </summary>
    bool IsRemote {get;}

    /// <summary>
    /// One snapshot of the machine's performance, platform and drives.
    /// </summary>
    /// <returns><see langword="null" /> when this build cannot supply one — the Help tree then names the read as unavailable, exactly as it names any other provider it lacks.</returns>
    Task<SystemInfoSnapshot> GetAsync(CancellationToken cancellationToken = default);
}
