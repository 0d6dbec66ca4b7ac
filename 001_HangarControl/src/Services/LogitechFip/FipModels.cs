/*
 * Option enums for FIP pages, auto-show and LEDs; each serializes to JSON as its member name, not
 * its number.
 */
using System.Text.Json.Serialization;

namespace HangarControl.Services.LogitechFip;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FipAutoShow
{
    Off,
    SwitchTo,
    Warning
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FipLedMode
{
    WhenBound,
    On,
    Off,
    Condition
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FipPageKind
{
    TouchPanel,
    ScreenRegion,
    Image,
    Clock,
    PcStats
}
