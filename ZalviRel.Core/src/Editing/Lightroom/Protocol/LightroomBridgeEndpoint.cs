using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ZalviRel.Core.Configuration;
using static ZalviRel.Core.Editing.Lightroom.Protocol.LightroomBridgeProtocol;

namespace ZalviRel.Core.Editing.Lightroom.Protocol;

/// <summary>
/// Where app and plugin find each other — and the shared secret between them.
/// </summary>
/// <remarks>
/// <para>
/// The signal file, not a fixed port: the host picks a free one, so two instances cannot
/// collide, and we neither reserve a public port number nor compete with other software
/// for a common one. It sits in the app data directory on purpose — the place the
/// instance itself owns; a temporary directory may not be the same one once the app is
/// launched as an application bundle.
/// </para>
/// <para>
/// Port and token travel together. The token authenticates; the port is only somewhere
/// to connect — and because it is read back from the file rather than configured, a
/// stale pair can never survive a restart.
/// </para>
/// </remarks>
public sealed record LightroomBridgeEndpoint(int Port, string Token, int Protocol)
{
    /// <summary>
    /// The plugin looks for exactly this name beside the app data, so renaming it breaks discovery.
    /// </summary>
    public const string FileName = "lightroom-bridge.json";

    public static string DefaultPath => Path.Combine(AppDirectories.DataDirectory, FileName);

    /// <summary>A fresh endpoint on <paramref name="port"/>, with a new token.</summary>
    public static LightroomBridgeEndpoint Create(int port) =>
        new(port, Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)), LightroomBridgeProtocol.Version);

    /// <summary>Publish atomically — the plugin reads this, so a half-written file must never be visible.</summary>
    public void Write(string path)
    {
        // Creates the app data directory on first run; the path always has a parent here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside the target so the final move stays on one volume and replaces the file in
        // one step.
        var tmp = path + ".part";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            // Owner-only from creation: the token must not be readable by other local users, even
            // briefly.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        using (var stream = new FileStream(tmp, options))
            JsonSerializer.Serialize(stream, this, Json);
        // Overwrite replaces the previous instance's pair, so a restart never leaves a stale token
        // visible.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Null means no usable endpoint: missing, locked, unreadable or malformed file.
    /// </summary>
    public static LightroomBridgeEndpoint? TryRead(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<LightroomBridgeEndpoint>(stream, Json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
