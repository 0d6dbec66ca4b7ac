using System;

namespace HangarControl.Devices.Abstractions;

/// <summary>Nimmt Output-Commands entgegen (z.B. MIP-Displayupdates, Streamdeck-Bilder).</summary>
public interface IOutputDevice : IDisposable
{
    DeviceDescriptor Descriptor { get; }
    /// <summary>
    /// DeviceBus.Broadcast passes the same command to every attached output device.
    /// </summary>
    void Send(DeviceOutputCommand command);
}
