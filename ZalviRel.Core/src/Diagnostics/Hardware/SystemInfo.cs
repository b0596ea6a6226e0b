using System;
using System.Collections.Generic;

namespace ZalviRel.Core.Diagnostics.Hardware;

/// <summary>
/// A point-in-time snapshot of the host machine. Strings are nullable so that a partially
/// unavailable host still produces a snapshot.
/// </summary>
public sealed record SystemInfo(
    string? HostName,
    string? OperatingSystem,
    string? Architecture,
    string? RuntimeVersion,
    string? ApplicationVersion,
    TimeSpan? Uptime,
    bool Containerized,
    CpuInfo? Cpu,
    MemoryInfo? Memory,
    IReadOnlyList<DiskInfo>? Disks,
    IReadOnlyList<GpuInfo>? Gpus,
    DateTimeOffset SampledAt);
