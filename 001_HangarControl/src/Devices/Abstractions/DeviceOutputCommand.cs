using System.Collections.Generic;

namespace HangarControl.Devices.Abstractions;

/// <summary>One output to a device: which control, the value, the kind of output and optional extra data.</summary>
public sealed record DeviceOutputCommand(string Control, double Value, string Kind, IReadOnlyDictionary<string, object?>? Meta = null);
