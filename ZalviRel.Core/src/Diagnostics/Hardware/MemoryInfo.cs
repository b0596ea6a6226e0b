using System;

namespace ZalviRel.Core.Diagnostics.Hardware;

/// <summary>
/// Physical memory figures. <see cref="AvailableBytes"/> is a best-effort free-memory estimate
/// and may be null when unknown.
/// </summary>
public sealed record MemoryInfo(
    long? TotalBytes,
    long? AvailableBytes,
    long? LimitBytes)
{
    /// <summary>
    /// Bytes currently in use, computed from total capacity minus available memory.
    /// </summary>
    public long? UsedBytes =>
        TotalBytes is { } total && AvailableBytes is { } available
            ? Math.Max(0, total - available)
            : null;

    /// <summary>
    /// Used space as a normalised percentage, or null when either operand is missing.
    /// </summary>
    public double? UsagePercent =>
        TotalBytes is { } total && total > 0 && UsedBytes is { } used
            ? Math.Clamp(used * 100.0 / total, 0, 100)
            : null;
}
