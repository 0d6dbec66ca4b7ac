using System.Collections.Generic;

namespace HangarControl.Integration.PMDG
{
    /// <summary>
    /// Stable id -> switch id map for the prototype switch set.
    /// </summary>
    public static class Pmdg737SwitchMap
    {
        /// <summary>
        /// Ids are not contiguous: 7 to 9 are unused, so an id can never be derived from a key's
        /// position.
        /// </summary>
        public static readonly Dictionary<string, int> Id = new()
        {
            ["BATTERY"] = 1, ["BATTERY_GUARD"] = 2, ["DC_SOURCE_KNOB"] = 3,
            ["AC_SOURCE_KNOB"] = 4, ["CAB_UTIL"] = 5, ["IFE_PASS"] = 6,
            ["STBY_POWER"] = 10, ["STBY_POWER_GUARD"] = 11, ["GEN_DRIVE_DISC_L"] = 12,
        };
    }
}
