/*
 * A fixed catalogue of default X-Plane command names and a few dataref names, each tagged with a
 * category and a short description, plus read-only queries over it. The list is built once, when
 * the class is first used, from two factory helpers: one for commands and one for datarefs, which
 * differ only in the IsDataRef flag. Callers can take everything, only the commands, or the
 * distinct category names. None of the methods change the list, so the same entries are seen by
 * every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Services.XPlane
{
    /// <summary>
    /// The default X-Plane commands and a few datarefs, as X-Plane names them. Aircraft add-ons
    /// bring their own, which are typed in by name.
    /// </summary>
    public static partial class XPlaneCommandCatalog
    {
        /// <summary>
        /// Entries are kept in source order, and that is the order GetAll returns them in. Each
        /// category string ("Landing Gear", "Autopilot", and so on) also feeds GetCategories, so a
        /// new spelling of an existing category shows up as its own category only if it differs by
        /// more than letter case.
        /// </summary>
        private static readonly List<CommandInfo> _all = new()
        {
            C("sim/flight_controls/landing_gear_toggle", "Landing Gear", "Toggle the landing gear"),
            C("sim/flight_controls/landing_gear_up", "Landing Gear", "Gear up"),
            C("sim/flight_controls/landing_gear_down", "Landing Gear", "Gear down"),
            C("sim/flight_controls/flaps_up", "Flight Controls", "Flaps up a notch"),
            C("sim/flight_controls/flaps_down", "Flight Controls", "Flaps down a notch"),
            C("sim/flight_controls/speed_brakes_toggle", "Flight Controls", "Toggle the speed brakes"),
            C("sim/flight_controls/pitch_trim_up", "Trim", "Pitch trim nose up"),
            C("sim/flight_controls/pitch_trim_down", "Trim", "Pitch trim nose down"),
            C("sim/flight_controls/brakes_toggle_max", "Brakes", "Toggle the parking brake"),
            C("sim/flight_controls/brakes_regular", "Brakes", "Hold the brakes"),
            C("sim/autopilot/servos_toggle", "Autopilot", "Autopilot servos on/off"),
            C("sim/autopilot/fdir_toggle", "Autopilot", "Flight director on/off"),
            C("sim/autopilot/heading", "Autopilot", "Heading hold"),
            C("sim/autopilot/altitude_hold", "Autopilot", "Altitude hold"),
            C("sim/autopilot/vertical_speed", "Autopilot", "Vertical speed hold"),
            C("sim/autopilot/NAV", "Autopilot", "NAV mode"),
            C("sim/autopilot/approach", "Autopilot", "Approach mode"),
            C("sim/autopilot/autothrottle_toggle", "Autopilot", "Autothrottle on/off"),
            C("sim/autopilot/heading_up", "Autopilot", "Heading bug up"),
            C("sim/autopilot/heading_down", "Autopilot", "Heading bug down"),
            C("sim/autopilot/altitude_up", "Autopilot", "Altitude selector up"),
            C("sim/autopilot/altitude_down", "Autopilot", "Altitude selector down"),
            C("sim/lights/landing_lights_toggle", "Lights", "Landing lights on/off"),
            C("sim/lights/taxi_lights_toggle", "Lights", "Taxi lights on/off"),
            C("sim/lights/nav_lights_toggle", "Lights", "Navigation lights on/off"),
            C("sim/lights/strobe_lights_toggle", "Lights", "Strobe lights on/off"),
            C("sim/lights/beacon_lights_toggle", "Lights", "Beacon on/off"),
            C("sim/electrical/battery_1_toggle", "Electrical", "Battery 1 on/off"),
            C("sim/electrical/generator_1_toggle", "Electrical", "Generator 1 on/off"),
            C("sim/engines/throttle_up", "Engines", "Throttle up"),
            C("sim/engines/throttle_down", "Engines", "Throttle down"),
            C("sim/starters/engage_starter_1", "Engines", "Engage starter 1"),
            C("sim/radios/com1_standy_flip", "Radios", "Swap COM1 active and standby"),
            C("sim/radios/nav1_standy_flip", "Radios", "Swap NAV1 active and standby"),
            C("sim/instruments/barometer_down", "Instruments", "Altimeter setting down"),
            C("sim/instruments/barometer_up", "Instruments", "Altimeter setting up"),
            C("sim/view/default_view", "Views", "Forward view"),
            C("sim/operation/pause_toggle", "Operation", "Pause on/off"),
            D("sim/cockpit2/controls/gear_handle_down", "Landing Gear", "Gear handle position, 0 up 1 down"),
            D("sim/cockpit2/controls/flap_ratio", "Flight Controls", "Flap handle, 0 to 1"),
            D("sim/cockpit2/controls/parking_brake_ratio", "Brakes", "Parking brake, 0 to 1"),
            D("sim/cockpit2/autopilot/heading_dial_deg_mag_pilot", "Autopilot", "Heading bug, degrees"),
            D("sim/cockpit2/autopilot/altitude_dial_ft", "Autopilot", "Selected altitude, feet"),
            D("sim/cockpit2/gauges/indicators/airspeed_kts_pilot", "Instruments", "Indicated airspeed, knots"),
            D("sim/cockpit2/gauges/indicators/altitude_ft_pilot", "Instruments", "Indicated altitude, feet"),
            D("sim/cockpit2/radios/actuators/com1_frequency_hz_833", "Radios", "COM1 active frequency"),
        };

        /// <summary>
        /// Builds a command entry. IsDataRef keeps its default, so GetCommandsOnly includes it.
        /// </summary>
        private static CommandInfo C(string command, string category, string description) =>
            new() { Command = command, Category = category, Description = description };

        /// <summary>
        /// Builds a dataref entry. The dataref path is stored in the same Command property as a
        /// command name, and only IsDataRef tells the two apart.
        /// </summary>
        private static CommandInfo D(string dataRef, string category, string description) =>
            new() { Command = dataRef, Category = category, Description = description, IsDataRef = true };

        /// <summary>
        /// Hands out the shared list itself, typed as read-only. It is not copied, so repeated
        /// calls cost nothing.
        /// </summary>
        public static IReadOnlyList<CommandInfo> GetAll() => _all;

        /// <summary>
        /// Builds a new filtered list on every call. With the entries above, the eight D(...)
        /// datarefs are dropped and the 38 commands remain.
        /// </summary>
        public static IReadOnlyList<CommandInfo> GetCommandsOnly() => _all.Where(c => !c.IsDataRef).ToList();

        /// <summary>
        /// Duplicates are removed without regard to case, keeping the first spelling met, and the
        /// result is sorted the same way. For example, "Views" and "views" would yield one "Views"
        /// entry, placed after "Trim".
        /// </summary>
        public static IEnumerable<string> GetCategories() =>
            _all.Select(c => c.Category).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase);
    }
}
