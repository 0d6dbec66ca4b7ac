/*
 * Named areas of the application that log entries can be grouped under.
 */
namespace HangarControl.Diagnostics.Models;

public enum LogArea
{
    Core,
    Devices,
    Input,
    Panels,
    Bindings,
    Msfs,
    Dcs,
    XPlane,
    StreamDeck,
    WinWing,
    TouchPanel,
    Voice,
    ModsHangar,
    Ui,
    Updates
}
