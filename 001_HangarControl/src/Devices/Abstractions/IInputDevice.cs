using System;

namespace HangarControl.Devices.Abstractions;

/// <summary>Emittiert Input-Events (Buttons, Achsen, Hats, Encoder).</summary>
public interface IInputDevice : IDisposable
{
    /// <summary>
    /// DeviceBus keys devices by Descriptor.Id, so the id must be unique among attached devices.
    /// </summary>
    DeviceDescriptor Descriptor { get; }
    event EventHandler<DeviceInputEvent> Input;

    /// <summary>Startet den Input-Thread/Polling.</summary>
    void Start();

    /// <summary>Stoppt den Input-Thread/Polling.</summary>
    void Stop();
}
