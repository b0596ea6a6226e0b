namespace ZalviRel.Core.Diagnostics.Hardware;

/// <summary>Static CPU facts plus a usage sample (or null where the OS can't tell us).</summary>
public sealed record CpuInfo(
    string Model,
    int LogicalCores,
    double? UsagePercent,
    double? LoadAverage1m,
    double? CoreLimit);
