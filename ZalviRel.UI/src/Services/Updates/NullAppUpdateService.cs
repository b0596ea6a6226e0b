namespace ZalviRel.UI.Services.Updates;

/// <summary>
/// Fallback registration of <see cref="IAppUpdateService"/> for builds that don't wire an
/// updater: the update panel then says updates aren't available here.
/// </summary>
public sealed class NullAppUpdateService : IAppUpdateService
{
    /// <inheritdoc/>
    public bool IsSupported => false;

    /// <inheritdoc/>
    public AppUpdateStatus Status => AppUpdateStatus.Idle;

    /// <inheritdoc/>
    public string? AvailableVersion => null;

    /// <inheritdoc/>
    public string? CurrentVersion => null;

    /// <inheritdoc/>
    public event EventHandler? StatusChanged
    {
        // Subscriptions are discarded because the status never changes, so handlers are never
        // called and nothing is retained.
        add { }
        // Removing a handler that was never stored is a no-op.
        remove { }
    }

    /// <inheritdoc/>
    public Task<AppUpdateCheckResult> CheckAsync() => Task.FromResult(AppUpdateCheckResult.Idle);

    /// <inheritdoc/>
    public Task DownloadAsync() => Task.CompletedTask;

    /// <inheritdoc/>
    public void RestartAndApply() { }
}
