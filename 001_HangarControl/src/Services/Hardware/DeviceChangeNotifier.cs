using HidSharp;

namespace HangarControl.Services.Hardware;

/// <summary>
/// Raises DevicesChanged when the operating system reports a device arriving or leaving
/// (HidSharp's DeviceList change notification).
/// </summary>
public sealed class DeviceChangeNotifier
{
    private static readonly Lazy<DeviceChangeNotifier> _instance = new(() => new DeviceChangeNotifier());
    public static DeviceChangeNotifier Instance => _instance.Value;

    public event Action? DevicesChanged;

    private DeviceChangeNotifier()
    {
        try { DeviceList.Local.Changed += (_, _) => DevicesChanged?.Invoke(); }
        catch (Exception ex) { App.Logger?.LogWarning("DeviceChangeNotifier", "DCN-001", $"Device change notification unavailable: {ex.Message}"); }
    }
}
