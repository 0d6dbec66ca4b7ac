/*
 * Lists the FIPs that FipManager currently reports as device descriptors, one per serial number,
 * sorted by the panel number LogitechFipStore gives each serial and named with that number. Each
 * descriptor's id is IdPrefix plus the serial. All three open methods return null.
 */
using HangarControl.Devices.Abstractions;
using HangarControl.Services.LogitechFip;

namespace HangarControl.Devices.LogitechFip;

/// <summary>
/// The Saitek / Logitech Flight Instrument Panel — one device per USB panel, numbered by LogitechFipStore.
/// </summary>
public sealed class LogitechFipProvider : IDeviceProvider
{
    /// <summary>Device ids are per serial number.</summary>
    public const string IdPrefix = "logitech:fip:serial:";

    public string ProviderName => "LogitechFip";
    /// <summary>
    /// Reading Devices starts the driver thread on first use and can block for up to three seconds
    /// while it starts.
    /// </summary>
    public bool IsAvailable => FipManager.Instance.Devices.Count > 0;

    public static string IdFor(string serial) => IdPrefix + serial;

    public IEnumerable<DeviceDescriptor> Enumerate()
    {
        // One snapshot feeds the empty check, the panel lookup and the ordering, so all three see
        // the same list.
        var devices = FipManager.Instance.Devices;
        if (devices.Count == 0) return [];

        var panels = LogitechFipStore.PanelsFor(devices.Select(d => d.Serial));
        return devices.OrderBy(d => panels[d.Serial].Number).Select(d =>
                                                              new DeviceDescriptor(ProviderName,
                                                                                   IdFor(d.Serial),
                                                                                   $"Logitech Flight Instrument Panel #{panels[d.Serial].Number}",
                                                                                   DeviceCapabilities.Duplex)).ToList();
    }

    public IInputDevice? OpenInput(DeviceDescriptor descriptor) => null;
    public IOutputDevice? OpenOutput(DeviceDescriptor descriptor) => null;
    public IDuplexDevice? OpenDuplex(DeviceDescriptor descriptor) => null;
}
