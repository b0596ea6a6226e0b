using System.Diagnostics;
using ZalviRel.Core.Models.Devices;
using ZalviRel.Devices.Drives;
using ZalviRel.Devices.Watchers;

namespace ZalviRel.Tests.Devices;

/// <summary>Real mounts on this machine (the tests run as root), as a card reader would make them.</summary>
public class DeviceTests
{
    private static async Task RunAsync(params string[] command)
    {
        using var process = Process.Start(new ProcessStartInfo(command[0], command[1..]) { RedirectStandardError = true })!;
        await process.WaitForExitAsync();
        Assert.True(process.ExitCode == 0, $"{string.Join(' ', command)}: {await process.StandardError.ReadToEndAsync()}");
    }

    private static string NewFolder() => Directory.CreateTempSubdirectory("zalvirel-mount-").FullName;

    [Fact]
    public async Task AFolderMountedAndUnmountedBetweenPollsIsAnnouncedAndWithdrawn()
    {
        using var watcher = new PollingRemovableDeviceWatcher(TimeSpan.FromMilliseconds(100));
        var connected = new TaskCompletionSource<RemovableDevice>();
        var disconnected = new TaskCompletionSource<RemovableDevice>();
        var mountPoint = NewFolder();
        watcher.DeviceConnected += (_, e) => { if (e.Device.Id.TrimEnd('/') == mountPoint) connected.TrySetResult(e.Device); };
        watcher.DeviceDisconnected += (_, e) => { if (e.Device.Id.TrimEnd('/') == mountPoint) disconnected.TrySetResult(e.Device); };
        watcher.Start();
        await Task.Delay(500);

        await RunAsync("mount", "--bind", NewFolder(), mountPoint);
        try
        {
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains(watcher.Devices, device => device.Id.TrimEnd('/') == mountPoint);
        }
        finally
        {
            await RunAsync("umount", mountPoint);
        }
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task AnArchiveDriveIsFoundByItsIdFileAndAnotherIsNot()
    {
        string marked = NewFolder(), plain = NewFolder();
        await RunAsync("mount", "-t", "tmpfs", "-o", "size=4m", "tmpfs", marked);
        await RunAsync("mount", "-t", "tmpfs", "-o", "size=4m", "tmpfs", plain);
        try
        {
            var scanner = new ArchiveDriveScanner();
            var registered = await scanner.RegisterAsync(marked);

            var connected = await scanner.GetConnectedTargetsAsync();
            Assert.Contains(connected, drive => drive.TargetId == registered.TargetId && drive.RootPath.TrimEnd('/') == marked);
            Assert.DoesNotContain(connected, drive => drive.RootPath.TrimEnd('/') == plain);
        }
        finally
        {
            await RunAsync("umount", marked);
            await RunAsync("umount", plain);
        }
    }
}
