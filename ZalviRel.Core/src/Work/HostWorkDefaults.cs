namespace ZalviRel.Core.Work;

/// <summary>
/// Timing and display choices for remote host work.
/// </summary>
public static class HostWorkDefaults
{
    /// <summary>How long a host may hold a claimed item before the server returns it to the queue.</summary>
    public static readonly TimeSpan ClaimLease = TimeSpan.FromMinutes(10);

    /// <summary>How often a host renews a claim while it still has work underway.</summary>
    public static readonly TimeSpan ClaimRefreshInterval = TimeSpan.FromTicks(ClaimLease.Ticks / 2);

    /// <summary>How often a host asks the server for more remote work.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(60);

    /// <summary>How long after its last poll a host is still listed as active on the status page.</summary>
    public static readonly TimeSpan ActiveWindow = TimeSpan.FromMinutes(3);

    /// <summary>How old a host run must be before it counts as abandoned.</summary>
    public static readonly TimeSpan RunAbandonedAfter = TimeSpan.FromMinutes(15);

    /// <summary>How often a running host run reports its progress.</summary>
    public static readonly TimeSpan RunReportInterval = TimeSpan.FromSeconds(5);

    /// <summary>How long finished runs are kept.</summary>
    public static readonly TimeSpan RunRetention = TimeSpan.FromDays(30);

    /// <summary>Stored setting for whether an analyzer service accepts remote work.</summary>
    public const string AcceptWorkSettingKey = "AnalysisAcceptRemoteWork";

    /// <summary>How many host-run rows the page can show, smallest first.</summary>
    public static readonly IReadOnlyList<int> RunPageSizes = [10, 25, 50, 100];

    /// <summary>The largest page size <see cref="RunPageSizes"/> offers.</summary>
    public const int MaxRunPageSize = 100;

    /// <summary>Interprets the stored background work participation setting.</summary>
    public static bool ParseAcceptWork(string? stored) =>
        bool.TryParse(stored, out var value) && value;

    /// <summary>Whether a host's last poll is recent enough to call it listening now.</summary>
    public static bool IsActive(DateTime lastSeenAt, DateTime utcNow) => utcNow - lastSeenAt <= ActiveWindow;
}
