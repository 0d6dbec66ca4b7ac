/*
 * Holds a fixed list of simulation variables, each with a name, a units string and optional notes.
 * The list is built once, when the class is first used. GetAll hands out that list in declaration
 * order. Nothing here adds, removes or sorts entries, so changing the catalog means editing the
 * initializer below.
 */
using System.Collections.Generic;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// The A: simulation variables offered in the pickers and used to look up a variable's units.
    /// Names and units are as the MSFS SDK spells them.
    /// </summary>
    public static class SimVarCatalog
    {
        /// <summary>
        /// One catalog entry. Its properties are init-only, so an entry cannot change after V
        /// builds it.
        /// </summary>
        public sealed class SimVar
        {
            /// <summary>
            /// Index suffixes such as ":1" are part of the name string itself, so lookups must
            /// include them.
            /// </summary>
            public string Name { get; init; } = "";
            /// <summary>
            /// Defaults to empty rather than null when an initializer leaves it unset.
            /// </summary>
            public string Units { get; init; } = "";
            /// <summary>
            /// Null for entries given no notes, which is most of them.
            /// </summary>
            public string? Notes { get; init; }
        }

        /// <summary>
        /// Order here is the order GetAll returns, so an entry appended at the end is listed last.
        /// </summary>
        private static readonly List<SimVar> _all = new()
        {
            V("PLANE ALTITUDE", "feet", "Altitude above mean sea level"),
            V("PLANE ALT ABOVE GROUND", "feet", "Altitude above the ground"),
            V("PLANE LATITUDE", "degrees"),
            V("PLANE LONGITUDE", "degrees"),
            V("PLANE HEADING DEGREES MAGNETIC", "degrees"),
            V("PLANE HEADING DEGREES TRUE", "degrees"),
            V("PLANE PITCH DEGREES", "degrees"),
            V("PLANE BANK DEGREES", "degrees"),
            V("AIRSPEED INDICATED", "knots"),
            V("AIRSPEED TRUE", "knots"),
            V("AIRSPEED MACH", "mach"),
            V("GROUND VELOCITY", "knots"),
            V("VERTICAL SPEED", "feet per minute"),
            V("INDICATED ALTITUDE", "feet"),
            V("KOHLSMAN SETTING HG", "inHg", "Altimeter setting"),
            V("SIM ON GROUND", "bool"),
            V("GEAR HANDLE POSITION", "bool"),
            V("GEAR TOTAL PCT EXTENDED", "percent"),
            V("FLAPS HANDLE INDEX", "number"),
            V("FLAPS HANDLE PERCENT", "percent"),
            V("SPOILERS HANDLE POSITION", "percent"),
            V("BRAKE PARKING POSITION", "bool"),
            V("ELEVATOR TRIM POSITION", "radians"),
            V("AILERON TRIM PCT", "percent over 100"),
            V("RUDDER TRIM PCT", "percent over 100"),
            V("GENERAL ENG THROTTLE LEVER POSITION:1", "percent"),
            V("GENERAL ENG THROTTLE LEVER POSITION:2", "percent"),
            V("GENERAL ENG RPM:1", "rpm"),
            V("TURB ENG N1:1", "percent"),
            V("TURB ENG N1:2", "percent"),
            V("FUEL TOTAL QUANTITY", "gallons"),
            V("AUTOPILOT MASTER", "bool"),
            V("AUTOPILOT HEADING LOCK", "bool"),
            V("AUTOPILOT HEADING LOCK DIR", "degrees"),
            V("AUTOPILOT ALTITUDE LOCK", "bool"),
            V("AUTOPILOT ALTITUDE LOCK VAR", "feet"),
            V("AUTOPILOT VERTICAL HOLD VAR", "feet per minute"),
            V("AUTOPILOT AIRSPEED HOLD VAR", "knots"),
            V("AUTOPILOT NAV1 LOCK", "bool"),
            V("AUTOPILOT APPROACH HOLD", "bool"),
            V("AUTOPILOT FLIGHT DIRECTOR ACTIVE", "bool"),
            V("AUTOTHROTTLE ACTIVE", "bool"),
            V("COM ACTIVE FREQUENCY:1", "MHz"),
            V("COM STANDBY FREQUENCY:1", "MHz"),
            V("NAV ACTIVE FREQUENCY:1", "MHz"),
            V("NAV STANDBY FREQUENCY:1", "MHz"),
            V("TRANSPONDER CODE:1", "number"),
            V("LIGHT NAV", "bool"),
            V("LIGHT BEACON", "bool"),
            V("LIGHT LANDING", "bool"),
            V("LIGHT TAXI", "bool"),
            V("LIGHT STROBE", "bool"),
            V("ELECTRICAL MASTER BATTERY", "bool"),
            V("GENERAL ENG MASTER ALTERNATOR:1", "bool"),
            V("PITOT HEAT", "bool"),
        };

        /// <summary>
        /// Keeps each entry above to a single call. Notes defaults to null when left out.
        /// </summary>
        private static SimVar V(string name, string units, string? notes = null) =>
            new() { Name = name, Units = units, Notes = notes };

        /// <summary>
        /// Returns the shared list itself rather than a copy, typed as read-only, so every caller
        /// sees the same instance.
        /// </summary>
        public static IReadOnlyList<SimVar> GetAll() => _all;
    }
}
