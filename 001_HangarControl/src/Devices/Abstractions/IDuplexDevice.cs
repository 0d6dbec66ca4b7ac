namespace HangarControl.Devices.Abstractions;

/// <summary>A device that both reports input and takes output (e.g. Stream Deck, Logitech panels).</summary>
public interface IDuplexDevice : IInputDevice, IOutputDevice
{
    /// <summary>One descriptor for both sides.</summary>
    new DeviceDescriptor Descriptor { get; }
}
