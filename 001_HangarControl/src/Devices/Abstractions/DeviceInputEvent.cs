using System.Collections.Generic;

namespace HangarControl.Devices.Abstractions;

/// <summary>One input from a device: which control, its value, the kind of input and optional extra data.</summary>
public sealed record DeviceInputEvent
{
    public DeviceInputEvent(string control, double value, string kind, IReadOnlyDictionary<string, object?>? meta = null)
    {
        Control = control;
        Value = value;
        Kind = kind;
        Meta = meta;
    }

    public string Control { get; init; }
    public double Value { get; init; }
    public string Kind { get; init; }
    public IReadOnlyDictionary<string, object?>? Meta { get; init; }
}
