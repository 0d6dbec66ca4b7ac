using System;
using System.Collections.Generic;

namespace HangarControl.Services.DCS.AircraftLibrary
{
    /// <summary>
    /// One clickable cockpit command from an aircraft library file (or the universal list).
    /// A ReleaseCommandCode of 0 means the release goes to CommandCode; a NaN ReleaseValue means
    /// the command has no release.
    /// </summary>
    public sealed class DcsCommand
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Category { get; set; } = "";
        public int DeviceId { get; set; }
        public int CommandCode { get; set; }
        public int ReleaseCommandCode { get; set; }
        /// <summary>momentary, toggle, multiposition, rotary or relative.</summary>
        public string ControlType { get; set; } = "momentary";
        public float PressValue { get; set; } = 1f;
        public float ReleaseValue { get; set; }
        public string? Description { get; set; }
        /// <summary>The values of a toggle or multiposition switch, in order, as written in the file.</summary>
        public List<string>? Positions { get; set; }

        public bool IsRelativeKnob() =>
            string.Equals(ControlType, "relative", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A relative knob always turns by its own press value; the data only picks the direction.
        /// </summary>
        public float RelativeStep(float? data)
        {
            if (!data.HasValue || data.Value == 0) return PressValue;
            return Math.Sign(data.Value) * Math.Abs(PressValue);
        }
    }
}
