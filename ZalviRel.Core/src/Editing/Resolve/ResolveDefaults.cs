using ZalviRel.Core.Editing.Resolve.Proxies;

namespace ZalviRel.Core.Editing.Resolve;

/// <summary>
/// Settings keys for the DaVinci Resolve connection, stored per machine.
/// </summary>
public static class ResolveDefaults
{
    /// <summary>The derived <c>python.exe</c> fact of the selected Resolve
    /// runtime folder — opaque to the contract: connections receive this
    /// path and hand it to the CLI-verified launchers unchanged.</summary>
    public const string PythonPathSettingKey = "ResolvePythonPath";

    /// <summary>Per-seat override of the site-packages path (the published
    /// % expansions of the scripting reference) for the rare install outside
    /// them; blank means the defaults.</summary>
    public const string ScriptingApiPathSettingKey = "ResolveScriptingApiPath";

    /// <summary>
    /// Settings key for the queue of project requests awaiting Resolve.
    /// </summary>
    public const string ProjectsQueueSettingKey = "ResolveProjectsQueue";

    /// <summary>
    /// Settings key for the queue of proxy jobs awaiting Resolve.
    /// </summary>
    public const string ProxiesQueueSettingKey = "ResolveProxiesQueue";
}

/// <summary>
/// State of the scripting bridge to Resolve; only Ok lets a call proceed.
/// </summary>
public enum BridgeStatus
{
    /// <summary>
    /// The bridge answered the request.
    /// </summary>
    Ok,
    /// <summary>
    /// Resolve is not running.
    /// </summary>
    NotRunning,
    /// <summary>
    /// Resolve runs but external scripting is off or its API was not found.
    /// </summary>
    ScriptingUnavailable,
    /// <summary>
    /// Resolve answered but is occupied; retry later.
    /// </summary>
    Busy,
    /// <summary>
    /// The bridge returned an error.
    /// </summary>
    Error
}

/// <summary>
/// Test-environment selection: flips Resolve's published per-user preference
/// for the duration of the test run (<c>SetSetting("useExternalScripting",
/// "1")</c>) and reverts it by the exact inverse operation afterwards
/// (<c>SetSetting("useExternalScripting", "0")</c>). Per machine, never a
/// studio setting. Against a running Resolve the change reaches it within
/// one second; without one the flip takes effect at Resolve's next launch.
/// </summary>
public enum ResolveScriptingSwitch
{
    /// <summary>
    /// The preference now allows external scripting.
    /// </summary>
    Enabled,

    /// <summary>The preference is read at Resolve's start: switching under a
    /// running Resolve would not take effect, so nothing was changed.</summary>
    ResolveRunning,

    /// <summary>Resolve's preference store was not found — not a Resolve
    /// install — so nothing was changed.</summary>
    PreferencesMissing,

    /// <summary>
    /// The preference could not be written; its state is unknown.
    /// </summary>
    Failed
}
