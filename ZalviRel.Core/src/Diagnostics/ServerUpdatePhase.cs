/*
 * Phases of a server update. The converter writes and reads them by name, so JSON carries member
 * names, not numbers.
 */
using System.Text.Json.Serialization;

namespace ZalviRel.Core.Diagnostics;

[JsonConverter(typeof(JsonStringEnumConverter<ServerUpdatePhase>))]
public enum ServerUpdatePhase
{
    Idle,
    Requested,
    Pulling,
    /// <summary>
    /// Explicit values put WaitingForWork at 8 and BackingUp at 3. Starting through Failed then
    /// count on from 3, taking 4 to 7.
    /// </summary>
    WaitingForWork = 8,
    BackingUp = 3,
    Starting,
    Healthy,
    RolledBack,
    Failed
}
