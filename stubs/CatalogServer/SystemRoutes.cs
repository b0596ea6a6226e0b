// Stands in for the ZalviRel Server's own endpoints, which are not part of this code: this
// machine's hardware figures (read from /proc and /sys) and the server update's state.
using System.Globalization;
using System.Runtime.InteropServices;
using ZalviRel.Core.Diagnostics;
using ZalviRel.Core.Diagnostics.Hardware;

namespace ZalviRel.StandIn;

public static class SystemRoutes
{
    /// <summary>The stand-in runs no updater: a requested update reports itself finished after this long, having changed nothing.</summary>
    private static readonly TimeSpan UpdateTakes = TimeSpan.FromSeconds(3);

    public static void Map(WebApplication app)
    {
        var s = app.Services.GetRequiredService<Store>();
        app.MapGet("/api/system-info", async (CancellationToken cancellationToken) => Results.Json(await ReadAsync(cancellationToken)));

        app.MapPost("/api/update", () => s.Run(() =>
        {
            if (!Current(s).IsTerminal) return Results.Text("An update is under way already.", statusCode: StatusCodes.Status409Conflict);
            s.Update = new ServerUpdateStatus(ServerUpdatePhase.Requested, DateTimeOffset.UtcNow);
            return Results.Accepted();
        }));
        app.MapGet("/api/update", () => s.Run(() => Current(s)));
    }

    private static ServerUpdateStatus Current(Store s) =>
        s.Update is { Phase: ServerUpdatePhase.Requested, StartedUtc: { } started } && DateTimeOffset.UtcNow - started >= UpdateTakes
            ? s.Update = s.Update with { Phase = ServerUpdatePhase.Healthy, FinishedUtc = started + UpdateTakes }
            : s.Update;

    private static string? Text(string path)
    {
        try { return File.ReadAllText(path).Trim(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    private static double? Number(string? text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>A "Key: 1234 kB" line of /proc/meminfo, in bytes.</summary>
    private static long? MemInfo(string meminfo, string key) =>
        meminfo.Split('\n').FirstOrDefault(line => line.StartsWith(key + ":", StringComparison.Ordinal)) is { } line
        && long.TryParse(line[(key.Length + 1)..].Replace("kB", "").Trim(), out var kilobytes) ? kilobytes * 1024 : null;

    /// <summary>(busy, total) jiffies of the "cpu" line of /proc/stat.</summary>
    private static (double Busy, double Total)? CpuTimes()
    {
        var fields = Text("/proc/stat")?.Split('\n')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (fields is not { Length: > 5 } || fields[0] != "cpu") return null;
        var values = fields.Skip(1).Select(field => Number(field) ?? 0).ToArray();
        return (values.Sum() - values[3] - values[4], values.Sum());
    }

    public static async Task<SystemInfo> ReadAsync(CancellationToken cancellationToken)
    {
        var first = CpuTimes();
        await Task.Delay(250, cancellationToken);
        var second = CpuTimes();
        double? usage = first is { } a && second is { } b && b.Total > a.Total ? Math.Round((b.Busy - a.Busy) * 100 / (b.Total - a.Total), 1) : null;

        var cpuinfo = Text("/proc/cpuinfo") ?? "";
        var lines = cpuinfo.Split('\n');
        var model = lines.FirstOrDefault(line => line.StartsWith("model name", StringComparison.Ordinal))?.Split(':', 2)[1].Trim() ?? RuntimeInformation.ProcessArchitecture.ToString();
        var cores = lines.Count(line => line.StartsWith("processor", StringComparison.Ordinal));
        var quota = Text("/sys/fs/cgroup/cpu.max")?.Split(' ');
        double? coreLimit = quota is [var max, var period] && Number(max) is { } q && Number(period) is { } p && p > 0 ? q / p : null;

        var meminfo = Text("/proc/meminfo") ?? "";
        long? memoryLimit = long.TryParse(Text("/sys/fs/cgroup/memory.max"), out var limit) ? limit : null;

        var mounts = (Text("/proc/mounts") ?? "").Split('\n').Select(line => line.Split(' ')).Where(fields => fields.Length > 2)
            .GroupBy(fields => fields[1]).ToDictionary(group => group.Key, group => group.Last()[0]);
        var disks = DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady && drive.TotalSize > 0)
            .Select(drive =>
            {
                var device = mounts.GetValueOrDefault(drive.RootDirectory.FullName.TrimEnd('/') is "" ? "/" : drive.RootDirectory.FullName.TrimEnd('/'));
                var name = device is not null && device.StartsWith("/dev/", StringComparison.Ordinal) ? Path.GetFileName(device) : null;
                var rotational = name is null ? null
                    : Text($"/sys/class/block/{name}/queue/rotational") ?? Text($"/sys/class/block/{name}/../queue/rotational");
                return new DiskInfo(device ?? drive.Name, drive.RootDirectory.FullName, drive.DriveFormat, drive.TotalSize, drive.AvailableFreeSpace,
                    rotational switch { "1" => true, "0" => false, _ => null });
            })
            .DistinctBy(disk => (disk.Name, disk.TotalBytes)).ToList();

        var gpus = Directory.Exists("/sys/class/drm")
            ? Directory.GetDirectories("/sys/class/drm", "card*").Where(card => !Path.GetFileName(card).Contains('-'))
                .Select(card => Text(Path.Combine(card, "device", "vendor")))
                .Where(vendor => vendor is not null)
                .Select(vendor => new GpuInfo(null, vendor switch { "0x10de" => "NVIDIA", "0x1002" => "AMD", "0x8086" => "Intel", _ => vendor }, null, null)).ToList()
            : [];

        var cgroup = Text("/proc/1/cgroup") ?? "";
        return new SystemInfo(
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture.ToString(),
            RuntimeInformation.FrameworkDescription,
            typeof(SystemRoutes).Assembly.GetName().Version?.ToString(),
            Number(Text("/proc/uptime")?.Split(' ')[0]) is { } seconds ? TimeSpan.FromSeconds(Math.Floor(seconds)) : null,
            File.Exists("/.dockerenv") || Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true"
                || cgroup.Contains("docker", StringComparison.Ordinal) || cgroup.Contains("kubepods", StringComparison.Ordinal),
            new CpuInfo(model, cores > 0 ? cores : Environment.ProcessorCount, usage, Number(Text("/proc/loadavg")?.Split(' ')[0]), coreLimit),
            new MemoryInfo(MemInfo(meminfo, "MemTotal"), MemInfo(meminfo, "MemAvailable"), memoryLimit),
            disks,
            gpus,
            DateTimeOffset.UtcNow);
    }
}
