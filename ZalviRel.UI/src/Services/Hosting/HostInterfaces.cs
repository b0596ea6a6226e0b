using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Enums;

namespace ZalviRel.UI.Services.Hosting;

/// <summary>Ends the current operator's session on this host.</summary>
public interface ISignOutService
{
    Task SignOutAsync();
}

/// <summary>Opens a page of the app in a companion window of its own, where the host has windows.</summary>
public interface ICompanionWindow
{
    bool IsSupported { get; }

    void Open(string relativeUrl);
}

/// <summary>The host's native open-file dialog; an empty list means nothing was picked.</summary>
public interface IFilePicker
{
    bool IsSupported { get; }

    Task<IReadOnlyList<string>> PickFilesAsync(string title, IReadOnlyList<string> extensions);
}

/// <summary>The host's native folder dialog; null means the dialog was cancelled.</summary>
public interface IFolderPicker
{
    bool IsSupported { get; }

    Task<string?> PickFolderAsync(string title, string? startIn = null);
}

/// <summary>The operating system's notifications, where the host can deliver them.</summary>
public interface ISystemNotifier
{
    bool IsSupported { get; }

    bool IsInForeground { get; }

    Task<bool> RequestPermissionAsync(CancellationToken cancellationToken);

    void Send(string title, string body);
}

/// <summary>Receives ended background jobs for announcement; a null error code means success.</summary>
public interface ISystemNotificationSink
{
    void JobEnded(BackgroundJobKind kind, string title, string? errorCode);
}

/// <summary>A host that can keep running in the background and start at login.</summary>
public interface IBackgroundHost
{
    bool RunInBackground { get; set; }

    bool StartsAtLogin { get; }

    void SetStartAtLogin(bool enabled);
}

/// <summary>The addresses the window loads a content hash's thumbnail, preview and proxy artifacts from.</summary>
public interface IThumbnailUrlProvider
{
    string GetThumbnailUrl(string contentHash);
    string GetPreviewUrl(string contentHash);
    string GetProxyUrl(string contentHash, ProxyArtifact artifact);
}
