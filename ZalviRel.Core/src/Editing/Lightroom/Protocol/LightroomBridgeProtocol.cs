using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalviRel.Core.Editing.Lightroom.Protocol;

/// <summary>
/// What app and plugin agree on — shared with the Lua side by this file and
/// <c>ingest.studio.lrplugin/Protocol.lua</c>, never imported from a shared library.
/// </summary>
/// <remarks>
/// <para>
/// Transport: JSON over HTTP loopback. HTTP rather than raw TCP, because it is exactly what
/// the Lightroom SDK offers (<c>LrHttp.get / post / postMultipart</c>) — no socket code, no
/// framing of our own. Every request and response carries this <see cref="Version"/>.
/// </para>
/// <para>
/// Process model: the plugin starts the module (<c>LrTasks.startAsyncTask</c>); the module
/// mutates the catalog as LrC SDK commands, the supported route for catalog changes while
/// Lightroom has it open.
/// </para>
/// <para>
/// Host prerequisite: the Lightroom application must be running. The plugin starts its own
/// modules, but it does not launch Lightroom. Needs no network permission — connections
/// from 127.0.0.1 to 127.0.0.1 are outside the macOS firewall's scope by design.
/// </para>
/// </remarks>
public static class LightroomBridgeProtocol
{
    /// <summary>Both sides carry this. A mismatch is a mid-session protocol fault.</summary>
    public const int Version = 12;

    /// <summary>
    /// Lowest plug-in protocol version accepted as present. Bumped together with
    /// <c>Main.lua → PluginProtocol</c> whenever either side changes. v11 relaxed the match
    /// to presence; v12 only gained the AI-keyword command.
    /// </summary>
    public const int PresenceSince = 11;

    /// <summary>The shared parent of every AI keyword: a flat keyword tree in the user's catalog is navigation noise.</summary>
    public const string AiKeywordParent = "ingest.studio KI";

    /// <summary>One options object, shared by every (de)serialisation in the app.
    /// Enums go as camelCase names.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Command names are matched as strings against the Lua side; changing one needs the same
    /// change there and a version bump.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Used for presence checks, answered against PresenceSince rather than an exact Version
        /// match.
        /// </summary>
        public const string Ping = "ping";
        public const string Open = "open";
        public const string Watch = "watch";
        public const string SmartPreviews = "smart-previews";
        /// <summary>
        /// Carries keyword paths rooted under AiKeywordParent, never catalog ids.
        /// </summary>
        public const string AiKeywords = "ai-keywords";
        public const string Quit = "quit";
    }

    /// <summary>
    /// Actions are kept apart from Commands in the wire vocabulary, so the two lists cannot share a
    /// name by accident.
    /// </summary>
    public static class Actions
    {
        /// <summary>
        /// Same wire name as the Lua side, matched as an exact lowercase, hyphenated string.
        /// </summary>
        public const string EndEditing = "end-editing";
    }
}

/// <summary>Identifies a connected Lightroom plugin.</summary>
public sealed record LightroomPluginInfo(
    int Protocol,
    string PluginVersion,
    string LightroomVersion,
    string CatalogPath,
    string OperatingSystem);
