using System.Reflection;
using System.Runtime.InteropServices;
using ZalviRel.Core.Diagnostics.Hardware;
using ZalviRel.Interfaces.Diagnostics;

namespace ZalviRel.Diagnostics.Hardware;

/// <summary>
/// This machine's figures, read from /proc, the cgroup limits and the mounted volumes and put
/// together by the parsers beside it. Where a file cannot be read its figure stays empty.
/// </summary>
public sealed class LocalSystemInfoProvider : ISystemInfoProvider
{
    private static readonly TimeSpan CpuSampleWindow = TimeSpan.FromMilliseconds(250);

    public bool IsRemote => false;

    public async Task<SystemInfoSnapshot> GetAsync(CancellationToken cancellationToken = default)
    {
        var first = LinuxProcParser.ParseCpuTimes(Read("/proc/stat"));
        await Task.Delay(CpuSampleWindow, cancellationToken);
        var second = LinuxProcParser.ParseCpuTimes(Read("/proc/stat"));
        var cpuInfo = Read("/proc/cpuinfo");
        var cpu = new CpuInfo(
            LinuxProcParser.ParseCpuModel(cpuInfo) ?? RuntimeInformation.ProcessArchitecture.ToString(),
            LinuxProcParser.ParseCpuCount(cpuInfo) ?? Environment.ProcessorCount,
            first is { } before && second is { } after ? LinuxProcParser.UsagePercent(before, after) : null,
            LinuxProcParser.ParseLoadAverage1m(Read("/proc/loadavg")),
            LinuxProcParser.ParseCgroupCpuMax(Read("/sys/fs/cgroup/cpu.max")));
        var memory = LinuxProcParser.ParseMemInfo(Read("/proc/meminfo"));

        return SystemInfoSnapshot.Available(new SystemInfo(
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture.ToString(),
            Environment.Version.ToString(),
            Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
            LinuxProcParser.ParseUptime(Read("/proc/uptime")),
            File.Exists("/.dockerenv") || File.Exists("/run/.containerenv"),
            cpu,
            new MemoryInfo(memory.TotalBytes, memory.AvailableBytes, LinuxProcParser.ParseCgroupMemoryMax(Read("/sys/fs/cgroup/memory.max"))),
            VolumeLayout.Collapse(Disks()),
            [],
            DateTimeOffset.UtcNow));
    }

    private static IEnumerable<DiskInfo> Disks()
    {
        var mounts = LinuxProcParser.ParseMounts(Read("/proc/mounts"));
        foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady))
        {
            var device = mounts.TryGetValue(drive.RootDirectory.FullName, out var mounted) ? LinuxProcParser.ParseBlockDeviceName(mounted) : null;
            var rotational = device is null ? null : Read($"/sys/block/{device}/queue/rotational").Trim() switch
            {
                "1" => true,
                "0" => (bool?)false,
                _ => null,
            };
            yield return new DiskInfo(device, drive.RootDirectory.FullName, drive.DriveFormat, drive.TotalSize, drive.AvailableFreeSpace, rotational);
        }
    }

    private static string Read(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
