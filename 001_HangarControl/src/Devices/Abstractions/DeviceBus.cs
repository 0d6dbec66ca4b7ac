/*
 * Keeps attached devices keyed by descriptor id, forwards every attached input device's events
 * through one Input event with the original sender, and sends each output command to all output
 * devices. Attaching under an existing id replaces the earlier device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace HangarControl.Devices.Abstractions;

/// <summary>
/// Leichtgewichtiger Event-Bus: ein Geraet meldet Input-Events, Output-Commands gehen an alle Output-Geraete.
/// </summary>
public sealed class DeviceBus
{
    private readonly ConcurrentDictionary<string, IInputDevice> _inputs = new();
    private readonly ConcurrentDictionary<string, IOutputDevice> _outputs = new();

    public event EventHandler<DeviceInputEvent>? Input;

    public void Attach(IInputDevice dev)
    {
        if (_inputs.TryGetValue(dev.Descriptor.Id, out var old)) old.Input -= OnDeviceInput;
        _inputs[dev.Descriptor.Id] = dev;
        // Removing first keeps one subscription when the same instance is attached again, so its
        // events are not raised twice.
        dev.Input -= OnDeviceInput;
        dev.Input += OnDeviceInput;
    }

    private void OnDeviceInput(object? s, DeviceInputEvent e) => Input?.Invoke(s, e);

    public void Attach(IOutputDevice dev) => _outputs[dev.Descriptor.Id] = dev;

    public void Detach(string id)
    {
        if (_inputs.TryRemove(id, out var dev)) dev.Input -= OnDeviceInput;
        _outputs.TryRemove(id, out _);
    }

    public void Broadcast(DeviceOutputCommand cmd)
    {
        foreach (var dev in _outputs.Values) dev.Send(cmd);
    }

    public ICollection<string> Inputs => _inputs.Keys;
    public ICollection<string> Outputs => _outputs.Keys;
}
