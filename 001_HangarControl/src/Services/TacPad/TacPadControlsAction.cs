using System;
using HangarControl.Services.ControlBindings;
using ButtonBindingStore = HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace HangarControl.Services.TacPad
{
    // The TacPad Controls action decides who works the controls shared between a
    // HangarControl binding and TacPad's HOTAS profile.
    //
    // It is a three-way SWITCH, not an on-and-off: "toggle" flips the current owner,
    // "on" hands the shared controls to TacPad and "off" gives them back to
    // HangarControl. "toggle" is the first position and the fallback for any unknown
    // saved word.
    public static class TacPadControlsAction
    {
        /// <summary>
        /// Labels is read by the same index as Modes, so both arrays must keep one order.
        /// </summary>
        public static readonly string[] Modes = { "toggle", "on", "off" };
        public static readonly string[] Labels = { "Toggle", "TacPad has them", "HangarControl has them" };

        /// <summary>
        /// Null, blank or unknown words give 0, which is "toggle". Case and surrounding spaces are
        /// ignored.
        /// </summary>
        public static int IndexOf(string mode)
        {
            var m = (mode ?? "").Trim().ToLowerInvariant();
            var i = Array.IndexOf(Modes, m);
            return i >= 0 ? i : 0;
        }

        /// <summary>
        /// An index out of range also falls back to "toggle".
        /// </summary>
        public static string ModeAt(int index) => Modes[index >= 0 && index < Modes.Length ? index : 0];

        public static string Describe(string mode) => IndexOf(mode) switch
        {
            1 => "TacPad Controls: TacPad has them",
            2 => "TacPad Controls: HangarControl has them",
            _ => "TacPad Controls: Toggle",
        };
    }
}
