namespace ZalviRel.Core.Editing.Resolve;

/// <summary>One snapshot of Resolve setup on a device host: the two paths it launches cannot
/// start without, Resolve's embedded-Python External Scripting switch, whether Resolve is
/// up — and the live <see cref="DaVinciResolveBridgeScript.Connect"/> probe that says,
/// honestly, whether the scripting channel actually opens NOW. The switch is
/// Resolve's own saved setting, so <see cref="ExternalScriptingEnabled"/> is null when
/// it could not be read — never guessed.</summary>
public sealed record ResolveSetup(
    string? PythonPath,
    string? ScriptingApiPath,
    bool? ExternalScriptingEnabled,
    bool IsResolveRunning,
    BridgeResult Connection);
