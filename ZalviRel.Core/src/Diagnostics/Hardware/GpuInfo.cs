namespace ZalviRel.Core.Diagnostics.Hardware;

/// <summary>
/// A graphics accelerator reported by the host.
/// </summary>
public sealed record GpuInfo(
    string? Name,
    string? Vendor,
    long? MemoryBytes,
    double? UsagePercent);
