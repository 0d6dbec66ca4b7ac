namespace HangarControl.Services.VJoy;

#region Models

public enum VJoyStatus
{
    Unknown,
    Own,
    Free,
    Busy,
    Missing
}

/// <summary>The 8 vJoy axes, values = HID_USAGE_* constants from vjoyinterface.h.</summary>
public enum VJoyAxis
{
    /// <summary>
    /// Values are HID usage codes, not indexes, so do not renumber them.
    /// </summary>
    X = 0x30,
    Y = 0x31,
    Z = 0x32,
    RX = 0x33,
    RY = 0x34,
    RZ = 0x35,
    Slider = 0x36,
    Dial = 0x37,
}

#endregion
