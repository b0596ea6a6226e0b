using System.Text.Json;
using ZalviRel.Core.Editing.Lightroom.Protocol;

namespace ZalviRel.Interfaces.Editing;

/// <summary>
/// The connection that carries an installed plugin's commands — a loopback socket the server
/// alone holds, opened on the machine Lightroom runs on.
/// THE capability gate for Lightroom work: presence of the real
/// <c>ZalviRelLightroomBridge</c> parts is required — the repo's
/// <c>ZalviRelLightroomSetup</c> bundle, which adopts into a <c>.lrplugin</c> directory or
/// archive, or a writable <c>.lrplugin</c> directory (adopted from its path) for development.
/// The plugin registers its own settings menu items and connects
/// outward.
/// </summary>
public interface ILightroomBridge
{
    /// <summary><see langword="true" /> on Windows with Lightroom Classic's application data present.</summary>
    bool IsSupported {get;}

    /// <summary>True when the plugin has dialled in.</summary>
    bool IsConnected {get;}

    /// <summary>The connected plugin's identity and version.</summary>
    LightroomPluginInfo Plugin {get;}

    /// <summary>Commands waiting for the plugin to connect or for the socket to be handled.</summary>
    int QueuedCommands {get;}

    /// <summary>
    /// Something about the bridge changed — installed or removed, connected or disconnected,
    /// first contact received. A workstation's Lightroom line reads this beside the library
    /// catalogue's own signal, because the link changes with neither and the library does not.
    /// </summary>
    event Action StateChanged;

    /// <summary>
    /// Sends one protocol command to the connected plugin and returns its reply payload. When
    /// the link is down the ordered queue waits until the plugin connects or the socket closed
    /// after the wait began is handled, or <paramref name="cancellationToken" />'s cancellation
    /// deadline ends that wait.
    /// </summary>
    Task<JsonElement> SendAsync(string command, object payload, CancellationToken cancellationToken = default);

    /// <summary>Installs the bridge parts and removes an adopted setup bundle's original deployment (full, download-capable path).</summary>
    LightroomPluginInstallStatus InstallPlugin();
    /// <summary>
    /// Waits for the connected plugin's <c>library.catalog</c> identity — the path Lightroom has
    /// actually opened. <c>false</c> when nothing in the library is open right now, or when
    /// nobody answers: opening a catalogue nobody checked is not something this tool does.
    /// </summary>
    Task<bool> WaitForCatalogAsync(string catalogPath, TimeSpan timeout, CancellationToken cancellationToken = default);
}
