using System.Diagnostics;
using ZalviRel.Core.Editing.Resolve;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Resolve;

/// <summary>
/// The bridge to DaVinci Resolve's scripting.
/// </summary>
public sealed partial class DaVinciResolveBridge
{
    /// <summary>Whether a process of any of the names runs on this machine.</summary>
    internal static bool AnyProcessRunning(IEnumerable<string> processNames)
    {
        foreach (var name in processNames)
        {
            var processes = Process.GetProcessesByName(name);
            var running = processes.Length > 0;
            foreach (var process in processes)
            {
                process.Dispose();
            }

            if (running)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// How loud a failed bridge call is logged: Resolve not running or busy is an everyday state,
    /// anything else is a warning.
    /// </summary>
    internal static LogLevel FailureLevel(BridgeStatus status) => status switch
    {
        BridgeStatus.NotRunning or BridgeStatus.Busy => LogLevel.Information,
        _ => LogLevel.Warning,
    };
}
