/*
 * Declares three nested enums for the static partial BindingScriptService, covering extra list
 * choices, press kinds and row status values.
 */
using System.Text.Json;
using HangarControl.Models;
using HangarControl.Services;
using HidSharp;
using Microsoft.FlightSimulator.SimConnect;

namespace HangarControl.Services.ControlBindings
{
    public static partial class BindingScriptService
    {
        public enum ExtraList { None, MsfsEvents, XPlane, Dcs }
        public enum PressKind { Short, Long, Double, Hold, Release, Toggle, Axis }
        public enum RowStatus { Ok, Check, Error }
    }
}
