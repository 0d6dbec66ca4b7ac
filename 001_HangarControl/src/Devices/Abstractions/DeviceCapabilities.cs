/*
 * Flag set of device directions; Duplex combines the Input and Output bits.
 */
using System;

namespace HangarControl.Devices.Abstractions;

[Flags]
public enum DeviceCapabilities
{
    None = 0,
    Input = 1,
    Output = 2,
    Duplex = Input | Output,
}
