using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using BlazorBlueprint.Components;
using ZalviRel.Core.Models.Devices;
using ZalviRel.Interfaces.Devices;

namespace ZalviRel.UI.Components;

/// <summary>
/// Subscribes to <see cref="IRemovableDeviceWatcher"/> and surfaces connect /
/// disconnect events as transient toasts via BlazorBlueprint's
/// <see cref="ToastService"/>.
/// </summary>
public class DeviceNotifications : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private IRemovableDeviceWatcher Watcher { get; set; } = null!;

    protected override void OnInitialized()
    {
        Watcher.DeviceConnected    += OnDeviceConnected;
        Watcher.DeviceDisconnected += OnDeviceDisconnected;
    }

    private void OnDeviceConnected(object? sender, RemovableDeviceEventArgs e)
    {
        _ = InvokeAsync(() =>
            Toasts.Success(DeviceDisplay.Name(e.Device, L), L["Toast_DeviceConnected"]));
    }

    private void OnDeviceDisconnected(object? sender, RemovableDeviceEventArgs e)
    {
        _ = InvokeAsync(() =>
            Toasts.Info(DeviceDisplay.Name(e.Device, L), L["Toast_DeviceDisconnected"]));
    }

    public void Dispose()
    {
        Watcher.DeviceConnected    -= OnDeviceConnected;
        Watcher.DeviceDisconnected -= OnDeviceDisconnected;
    }
}
