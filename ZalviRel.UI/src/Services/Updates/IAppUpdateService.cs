namespace ZalviRel.UI.Services.Updates;

/// <summary>Checks for, downloads and applies updates of the installed app.</summary>
public interface IAppUpdateService
{
    bool IsSupported { get; }

    AppUpdateStatus Status { get; }

    string? AvailableVersion { get; }

    string? CurrentVersion { get; }

    event EventHandler? StatusChanged;

    Task<AppUpdateCheckResult> CheckAsync();

    Task DownloadAsync();

    void RestartAndApply();
}

/// <summary>Where the update service stands.</summary>
public enum AppUpdateStatus
{
    Idle,
    Available,
    Applying,
    Ready,
    Deferred,
}

/// <summary>The outcome of an update check: Idle when up to date, Found when an update is there.</summary>
public enum AppUpdateCheckResult
{
    Idle,
    Found,
    Failed,
}
