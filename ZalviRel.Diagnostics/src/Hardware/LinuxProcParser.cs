/*
 * Turns the text of Linux /proc files and cgroup v2 control files into nullable typed readings:
 * CPU tick totals, busy percentage, CPU model and count, memory sizes, load, uptime, cgroup
 * limits, base block device names and a mount map. Each method stands alone on a string the caller
 * has already read. CPU usage needs two steps: ParseCpuTimes on an earlier and a later /proc/stat
 * snapshot, then UsagePercent on the pair in that order. The line-based parsers share
 * EnumerateLines, and unusable input gives null, an all-null reading or an empty map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZalviRel.Diagnostics.Hardware;

/// <summary>
/// Parses Linux /proc and cgroup text into typed readings. Every method takes text content, not a
/// path, so tests feed fixtures straight in — no filesystem, no stubbing.
/// </summary>
public static class LinuxProcParser
{
    /// <summary>
    /// Total is the sum of every numeric field on the aggregate line and Idle is idle plus iowait,
    /// both in the kernel's tick units.
    /// </summary>
    public readonly record struct CpuTimes(double Total, double Idle);

    /// <summary>Returns the aggregate "cpu " line of /proc/stat, or null when unparseable.</summary>
    public static CpuTimes? ParseCpuTimes(string procStat)
    {
        if (string.IsNullOrWhiteSpace(procStat)) return null;
        foreach (var line in EnumerateLines(procStat))
        {
            // Per-core lines begin "cpu0", "cpu1" and so on, so the trailing space selects only
            // the aggregate line.
            if (!line.StartsWith("cpu ", StringComparison.Ordinal)) continue;
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double total = 0, idle = 0;
            // Field 0 is the "cpu" label, so summing starts at 1. One non-integer field rejects
            // the whole line. Example: "cpu 10 0 5 80 5" gives total 100 and idle 85.
            for (var index = 1; index < fields.Length; index++)
            {
                if (!double.TryParse(fields[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                    return null;
                total += value;
                if (index == 4 || index == 5) idle += value; // idle + iowait
            }
            // The method returns on the first aggregate line it finds. A line whose counters are
            // all zero counts as unparseable.
            return total > 0 ? new CpuTimes(total, idle) : null;
        }
        return null;
    }

    /// <summary>Busy percentage between two snapshots, clamped to [0,100]; null when time went backwards.</summary>
    public static double? UsagePercent(CpuTimes first, CpuTimes second)
    {
        // Works on deltas, so the first argument must be the earlier snapshot. Example: (1000,
        // 800) then (1100, 850) gives total 100, idle 50, so 50 percent.
        var total = second.Total - first.Total;
        var idle = second.Idle - first.Idle;
        // A zero total delta, such as the same snapshot passed twice, returns null instead of
        // dividing by zero.
        if (total <= 0 || idle < 0) return null;
        return Math.Clamp((total - idle) * 100.0 / total, 0, 100);
    }

    /// <summary>The first model-name style key of /proc/cpuinfo.</summary>
    public static string? ParseCpuModel(string procCpuInfo)
    {
        if (string.IsNullOrWhiteSpace(procCpuInfo)) return null;
        // Each key scans the whole text before the next key is tried, so a "model name" line
        // anywhere wins over an earlier "Hardware" line. A key with an empty value falls through
        // to later lines.
        foreach (var key in new[] { "model name", "Model", "Hardware", "cpu model" })
        {
            foreach (var line in EnumerateLines(procCpuInfo))
            {
                var separator = line.IndexOf(':', StringComparison.Ordinal);
                if (separator < 0) continue;
                if (!line[..separator].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                var value = line[(separator + 1)..].Trim();
                if (value.Length > 0) return value;
            }
        }
        return null;
    }

    /// <summary>Counts logical processors from /proc/cpuinfo's processor stanzas.</summary>
    public static int? ParseCpuCount(string procCpuInfo)
    {
        if (string.IsNullOrWhiteSpace(procCpuInfo)) return null;
        var count = 0;
        foreach (var line in EnumerateLines(procCpuInfo))
        {
            var separator = line.IndexOf(':', StringComparison.Ordinal);
            // separator > 0 skips lines that start with a colon. The "processor" match is
            // case-sensitive, unlike the keys in ParseCpuModel.
            if (separator > 0 && line[..separator].Trim().Equals("processor", StringComparison.Ordinal)) count++;
        }
        return count > 0 ? count : null;
    }

    /// <summary>Reads MemTotal/MemAvailable (kB rows) from /proc/meminfo as bytes.</summary>
    public static MemoryReading ParseMemInfo(string procMemInfo)
    {
        if (string.IsNullOrWhiteSpace(procMemInfo))
            return new MemoryReading(null, null);
        long? total = null, available = null;
        foreach (var line in EnumerateLines(procMemInfo))
        {
            var separator = line.IndexOf(':', StringComparison.Ordinal);
            if (separator < 0) continue;
            var key = line[..separator].Trim();
            // Other rows are skipped. A repeated MemTotal or MemAvailable row overwrites the
            // earlier value.
            if (key != "MemTotal" && key != "MemAvailable") continue;
            var fields = line[(separator + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 0 || !long.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                continue;
            // Only a "kB" unit is scaled, and a row with no unit is taken as bytes. Example:
            // "MemTotal: 16384 kB" gives 16777216.
            var bytes = fields.Length > 1 && fields[1].Equals("kB", StringComparison.OrdinalIgnoreCase) ? value * 1024 : value;
            if (key == "MemTotal")
                total = bytes;
            else
                available = bytes;
        }
        // Each field stays null when its row is missing or its number does not parse.
        return new MemoryReading(total, available);
    }

    /// <summary>The 1-minute field of /proc/loadavg; null when unparseable.</summary>
    public static double? ParseLoadAverage1m(string procLoadAvg)
    {
        // Null input gives null through the ?. chain. Only the first token is read, so "0.52 0.58
        // 0.59 1/234 5678" gives 0.52.
        var first = procLoadAvg?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return first is not null && double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out var load)
            ? load
            : null;
    }

    /// <summary>The seconds field of /proc/uptime; null when unparseable.</summary>
    public static TimeSpan? ParseUptime(string procUptime)
    {
        // The first field is uptime and the second is idle time. A negative value is rejected.
        var first = procUptime?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return first is not null
               && double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
               && seconds >= 0
            ? TimeSpan.FromSeconds(seconds)
            : null;
    }

    /// <summary>A cgroup v2 memory.max byte count; null for "max" or unparseable content.</summary>
    public static long? ParseCgroupMemoryMax(string content)
        => long.TryParse(content?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes) && bytes > 0
            ? bytes
            : null;

    /// <summary>Effective CPU limit from cgroup v2 cpu.max ("quota period" or "max period"); null when unlimited.</summary>
    public static double? ParseCgroupCpuMax(string content)
    {
        // "50000 100000" gives 0.5 CPUs. "max 100000" fails to parse "max" and gives null, as does
        // input with fewer than two fields.
        var fields = content?.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return fields is { Length: >= 2 }
               && double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var quota)
               && double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var period)
               && quota > 0 && period > 0
            ? quota / period
            : null;
    }

    /// <summary>Base block device from a /dev/* path (strips the trailing partition digits); null otherwise.</summary>
    public static string? ParseBlockDeviceName(string mountedDevice)
    {
        if (mountedDevice is null || !mountedDevice.StartsWith("/dev/", StringComparison.Ordinal)) return null;
        var device = mountedDevice["/dev/".Length..];
        // Nested paths such as /dev/mapper/name are rejected.
        if (device.Length == 0 || device.Contains('/', StringComparison.Ordinal)) return null;
        // nvme and mmcblk names carry a 'p' before the partition number: nvme0n1p2 becomes nvme0n1
        // and mmcblk0p1 becomes mmcblk0. Other names lose their trailing digits, so sda1 becomes
        // sda. A name made only of digits is returned unchanged.
        return device.StartsWith("nvme", StringComparison.Ordinal) || device.StartsWith("mmcblk", StringComparison.Ordinal)
            ? StripPartition(device, 'p')
            : device.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9') is { Length: > 0 } trimmed ? trimmed : device;

        static string StripPartition(string name, char separator)
        {
            var index = name.LastIndexOf(separator);
            // index > 0 keeps the result from being empty, and at least one digit must follow the
            // separator. So nvme0n1, which has no 'p', is returned as is.
            return index > 0 && index + 1 < name.Length && name[(index + 1)..].All(char.IsAsciiDigit)
                ? name[..index]
                : name;
        }
    }

    /// <summary>Mount point → device map from /proc/mounts content.</summary>
    public static IReadOnlyDictionary<string, string> ParseMounts(string procMounts)
    {
        var mounts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(procMounts)) return mounts;
        foreach (var line in EnumerateLines(procMounts))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Field 0 is the device and field 1 the mount point, with "\040" decoded to a space.
            // When a mount point is listed more than once, the last entry wins.
            if (fields.Length >= 2) mounts[fields[1].Replace("\\040", " ", StringComparison.Ordinal)] = fields[0];
        }
        return mounts;
    }

    private static IEnumerable<string> EnumerateLines(string content)
    {
        // Lines are produced lazily. StringReader splits on both \n and \r\n and drops the line
        // endings.
        using var reader = new StringReader(content);
        while (reader.ReadLine() is { } line)
            yield return line;
    }
}
