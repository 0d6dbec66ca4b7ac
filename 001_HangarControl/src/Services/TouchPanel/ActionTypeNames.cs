/*
 * Turns stored step action-type keys into the labels the step editors show. It also produces a
 * step's command text by passing the command to LVarActionCodec.ToFriendlyDisplay.
 */
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>Readable names for the step editors' action types and their command text.</summary>
    internal static class ActionTypeNames
    {
        /// <summary>
        /// Input is trimmed before matching, so null, empty and blank values all read "(none)".
        /// Matching is exact and case-sensitive. Any key not listed comes back trimmed but
        /// otherwise unchanged, so " keyboard " gives "keyboard".
        /// </summary>
        public static string ForStepType(string? actionType) => (actionType ?? "").Trim() switch
        {
            "" => "(none)",
            "Keyboard" => "Keyboard",
            "SimConnect" => "SimConnect Event",
            "XPlaneCommand" => "X-Plane Command",
            "XPlaneDataRef" => "X-Plane DataRef",
            "DcsCommand" => "DCS Command",
            "Pause" => "Pause",
            "SetHcVar" => "Set HC Variable",
            "IncrementHcVar" => "Increase HC Variable",
            "DecrementHcVar" => "Decrease HC Variable",
            "SetFlag" => "Set Flag",
            "ClearFlag" => "Clear Flag",
            "ToggleFlag" => "Toggle Flag",
            "VJoyButton" => "vJoy Button",
            "VJoyAxis" => "vJoy Axis",
            "RunExecutable" => "Run Program",
            "SendNetwork" => "Send Network",
            "TouchPanelPageNav" => "Touch Panel Page",
            "TacPadControls" => "TacPad Controls",
            "ReverseThrust" => "Reverse Thrust",
            "ProgressiveAxis" => "Progressive Axis",
            var other => other,
        };

        /// <summary>An encoded variable action reads as "L:NAME → Set 1"; other commands as written.</summary>
        public static string DescribeStepCommand(string? actionType, string command) =>
            LVarActionCodec.ToFriendlyDisplay(command);
    }
}
