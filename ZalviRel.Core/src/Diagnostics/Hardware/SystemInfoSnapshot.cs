/*
 * Reports a system-info lookup as a status with either the info or an error message.
 */
using System.Text.Json.Serialization;

namespace ZalviRel.Core.Diagnostics.Hardware;

public sealed record SystemInfoSnapshot(
    SystemInfoStatus Status,
    SystemInfo? Info,
    string? Message)
{
    public static SystemInfoSnapshot Available(SystemInfo info) =>
        new(SystemInfoStatus.Available, info, null);

    public static SystemInfoSnapshot NotConfigured() =>
        new(SystemInfoStatus.NotConfigured, null, null);

    /// <summary>
    /// Only this case carries a message, and only Available carries Info.
    /// </summary>
    public static SystemInfoSnapshot Unreachable(string message) =>
        new(SystemInfoStatus.Unreachable, null, message);
}
