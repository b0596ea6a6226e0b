using ZalviRel.Core.Diagnostics.Hardware;
using ZalviRel.Diagnostics.Hardware;

namespace ZalviRel.Tests.Diagnostics;

public class HardwareTests
{
    [Fact]
    public void ProcAndCgroupTextIsParsedIntoTheFigures()
    {
        var first = LinuxProcParser.ParseCpuTimes("cpu  100 0 100 800 0 0 0 0 0 0\ncpu0 50 0 50 400 0 0 0 0 0 0\n")!.Value;
        var second = LinuxProcParser.ParseCpuTimes("cpu  200 0 200 1400 0 0 0 0 0 0\n")!.Value;
        Assert.Equal(25, LinuxProcParser.UsagePercent(first, second));
        Assert.Equal(4, LinuxProcParser.ParseCpuCount("processor\t: 0\nmodel name\t: Test CPU\nprocessor\t: 1\nprocessor\t: 2\nprocessor\t: 3\n"));
        Assert.Equal("Test CPU", LinuxProcParser.ParseCpuModel("processor\t: 0\nmodel name\t: Test CPU\n"));

        var memory = LinuxProcParser.ParseMemInfo("MemTotal:       16384 kB\nMemFree:         1024 kB\nMemAvailable:    8192 kB\n");
        Assert.Equal((16384L * 1024, 8192L * 1024), (memory.TotalBytes, memory.AvailableBytes));
        Assert.Equal(0.42, LinuxProcParser.ParseLoadAverage1m("0.42 0.30 0.20 1/123 4567"));
        Assert.Equal(TimeSpan.FromSeconds(3600.5), LinuxProcParser.ParseUptime("3600.50 7000.00"));

        Assert.Equal(1.5, LinuxProcParser.ParseCgroupCpuMax("150000 100000"));
        Assert.Null(LinuxProcParser.ParseCgroupCpuMax("max 100000"));
        Assert.Equal(2147483648, LinuxProcParser.ParseCgroupMemoryMax("2147483648\n"));
        Assert.Null(LinuxProcParser.ParseCgroupMemoryMax("max"));
        Assert.Equal("nvme0n1", LinuxProcParser.ParseBlockDeviceName("/dev/nvme0n1p2"));
        Assert.Equal("sda", LinuxProcParser.ParseBlockDeviceName("/dev/sda1"));
    }

    [Fact]
    public async Task ThisMachinesFiguresAreRead()
    {
        var snapshot = await new LocalSystemInfoProvider().GetAsync();

        Assert.Equal(SystemInfoStatus.Available, snapshot.Status);
        Assert.True(snapshot.Info!.Cpu!.LogicalCores > 0);
        Assert.True(snapshot.Info.Memory!.TotalBytes > 0);
        Assert.Contains(snapshot.Info.Disks!, disk => disk.TotalBytes > 0);
    }
}
