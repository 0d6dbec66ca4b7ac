/*
 * Holds a fixed, in-memory table of DCS values that can be shown on a panel, each with a key,
 * title, category, units, value kind, default decimal count, display format and optional
 * description. The table is built once, when the class is first used, and every lookup reads that
 * same list; nothing here adds, removes or replaces entries. Each lookup is a linear scan that
 * compares keys ordinally and ignores case. Only IsText strips a leading DCS: prefix; the other
 * lookups expect the bare key, which is why DcsLiveValues strips the prefix itself before calling
 * GetByKey to get the catalog's spelling of a key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Services.DCS
{
    /// <summary>
    /// A static holder with no instances: the table and every query over it live at class level, so
    /// all callers share one catalog.
    /// </summary>
    public static class DcsExportCatalog
    {
        /// <summary>
        /// One catalog row. The properties are settable, and GetAll and GetByKey hand out these
        /// same objects rather than copies, so a change made through one of them is seen by every
        /// later lookup.
        /// </summary>
        public sealed class DcsExportVar
        {
            /// <summary>
            /// The lookup key, such as ALT_MSL or FA18:UFC_OPTION_1; it may itself contain colons.
            /// It is matched case-insensitively, and for values built in DcsDerivedValues it must
            /// match that class's key (F16_FUEL_FLOW here).
            /// </summary>
            public string Key { get; set; } = "";
            public string Title { get; set; } = "";
            /// <summary>
            /// Free text used to group rows; GetCategories builds its list from these exact
            /// strings, so a new spelling starts a new group.
            /// </summary>
            public string Category { get; set; } = "";
            /// <summary>
            /// The unit label, which may be empty, as for the unitless control surfaces and the
            /// warning flags.
            /// </summary>
            public string Units { get; set; } = "";
            /// <summary>
            /// The value kind. The table uses Number, Text and Bool; only Text is checked here, by
            /// IsText, and that check ignores case.
            /// </summary>
            public string Type { get; set; } = "Number";
            /// <summary>
            /// The number of decimal places a value is shown with by default, such as 0 for feet
            /// and 2 for 0-1 positions.
            /// </summary>
            public int DefaultDecimals { get; set; }
            /// <summary>
            /// A display template whose {value} token marks where the reading goes, such as "HDG
            /// {value}°"; every row in the table carries that token.
            /// </summary>
            public string DefaultFormat { get; set; } = "{value}";
            /// <summary>
            /// Optional notes; for many rows this names the export call and field the value comes
            /// from, or spells out what coded values like 0/1/2 mean.
            /// </summary>
            public string? Description { get; set; }
        }

        /// <summary>
        /// Filled by BuildCatalog during type initialization, so the table exists before the first
        /// query runs and is never rebuilt.
        /// </summary>
        static readonly List<DcsExportVar> _all = BuildCatalog();

        /// <summary>
        /// Returns the shared list itself, in table order, not a copy.
        /// </summary>
        public static IReadOnlyList<DcsExportVar> GetAll() => _all;

        /// <summary>
        /// Rebuilt on each call: the category strings are reduced to distinct values with an exact,
        /// case-sensitive comparison, then sorted with the default string comparer. For example,
        /// Attitude, Engine and Flight Data each appear once, however many rows use them.
        /// </summary>
        public static IReadOnlyList<string> GetCategories() =>
            _all.Select(v => v.Category).Distinct().OrderBy(c => c).ToList();

        /// <summary>
        /// Returns the first row whose key matches ignoring case, or null when none does. The key
        /// is not trimmed and a DCS: prefix is not removed, so " ALT_MSL" and "DCS:ALT_MSL" both
        /// give null. A null key also gives null, because string.Equals with a null argument
        /// returns false.
        /// </summary>
        public static DcsExportVar? GetByKey(string key) =>
            _all.FirstOrDefault(v => v.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// True when the catalog marks the key as a text value, like the F/A-18C UFC windows,
        /// which are shown as text rather than as a number. The key may carry its DCS: prefix.
        /// </summary>
        public static bool IsText(string key)
        {
            // Blank input answers false before Trim is reached, so a null key never throws here.
            if (string.IsNullOrWhiteSpace(key))
                return false;
            // Whitespace is removed both before and after the prefix is taken off. For example, "
            // DCS: FA18:UFC_OPTION_1 " becomes "DCS: FA18:UFC_OPTION_1", then "
            // FA18:UFC_OPTION_1", then "FA18:UFC_OPTION_1".
            var k = key.Trim();
            // Only one leading DCS: is removed. "DCS:DCS:ALT_MSL" leaves "DCS:ALT_MSL", which
            // GetByKey does not find. Colons later in the key, as in FA18:UFC_CUE_1, are left as
            // they are.
            if (k.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                k = k.Substring(4).Trim();
            // An unknown key gives null and so answers false, the same answer as for a known
            // Number or Bool row.
            var v = GetByKey(k);
            // Compares against the row's Type, so a row counts as text only if it was built with
            // the overload that takes a type and was given "Text". Example:
            // FA18:UFC_SCRATCHPAD_NUM is text even though it holds a number, while F16_FUEL_FLOW
            // is not.
            return v != null && string.Equals(v.Type, "Text", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same case-insensitive match as GetByKey, so it answers true exactly when
        /// GetByKey would return a row. It does not trim or strip a prefix either.
        /// </summary>
        public static bool ContainsKey(string key) =>
            _all.Any(v => v.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Always sets Type to Number. When a call passes exactly seven arguments with a string
        /// last, C# picks this overload over the one below, because this one needs no default
        /// filled in. That last string therefore becomes the Description, not the Type. Example:
        /// PITCH_RATE gets Type Number and the Description "LoGetAngularVelocity pitch".
        /// </summary>
        private static DcsExportVar V(string key, string title, string category, string units, int decimals, string format, string? description = null) =>
            new() { Key = key, Title = title, Category = category, Units = units, Type = "Number", DefaultDecimals = decimals, DefaultFormat = format, Description = description };

        /// <summary>
        /// Sets Type from the seventh argument. By the overload rule above, a call reaches this
        /// overload only when an eighth argument follows the type, even if it is null. That is why
        /// the radio and warning rows pass "Number", null and "Bool", null, and the UFC rows pass
        /// "Text" followed by a description.
        /// </summary>
        private static DcsExportVar V(string key, string title, string category, string units, int decimals, string format, string type, string? description = null) =>
            new() { Key = key, Title = title, Category = category, Units = units, Type = type, DefaultDecimals = decimals, DefaultFormat = format, Description = description };

        /// <summary>
        /// Each row is built through V, grouped in the source by category; this order is the order
        /// GetAll returns. Rows whose value is put together from several raw values, such as
        /// F16_FUEL_FLOW from drums 88, 89 and 90, are listed here only for their title and format;
        /// the arithmetic lives in DcsDerivedValues.
        /// </summary>
        private static List<DcsExportVar> BuildCatalog() => new()
        {
            V("G_FORCE",            "G-Force (Vertical)",  "Attitude",          "G",       1, "{value} G"),
            V("G_LATERAL",          "G-Force Lateral",     "Attitude",          "G",       2, "{value} G"),
            V("G_LONGITUDINAL",     "G-Force Longitudinal","Attitude",          "G",       2, "{value} G"),
            V("HEADING",            "Heading",             "Attitude",          "deg",     0, "HDG {value}°"),
            V("MAG_HDG",            "Magnetic Heading",    "Attitude",          "deg",     0, "MAG {value}°"),
            V("PITCH",              "Pitch",               "Attitude",          "deg",     1, "{value}°"),
            V("PITCH_RATE",         "Rate: Pitch",         "Attitude",          "rad/s",   2, "{value}", "LoGetAngularVelocity pitch"),
            V("ROLL_RATE",          "Rate: Roll",          "Attitude",          "rad/s",   2, "{value}", "LoGetAngularVelocity roll"),
            V("YAW_RATE",           "Rate: Yaw",           "Attitude",          "rad/s",   2, "{value}", "LoGetAngularVelocity yaw"),
            V("ROLL",               "Roll",                "Attitude",          "deg",     1, "{value}°"),
            V("AILERON_L",          "Aileron Left",        "Control Surfaces",  "",        2, "{value}"),
            V("AILERON_R",          "Aileron Right",       "Control Surfaces",  "",        2, "{value}"),
            V("ELEV_L",             "Elevator Left",       "Control Surfaces",  "",        2, "{value}"),
            V("ELEV_R",             "Elevator Right",      "Control Surfaces",  "",        2, "{value}"),
            V("RUDDER_L",           "Rudder Left",         "Control Surfaces",  "",        2, "{value}"),
            V("RUDDER_R",           "Rudder Right",        "Control Surfaces",  "",        2, "{value}"),
            V("EGT_L",              "EGT Left",            "Engine",            "°C",      0, "L {value}°C"),
            V("EGT_R",              "EGT Right",           "Engine",            "°C",      0, "R {value}°C"),
            V("FUEL_FLOW_L",        "Fuel Flow Left",      "Engine",            "kg/s",    2, "L {value}"),
            V("FUEL_FLOW_R",        "Fuel Flow Right",     "Engine",            "kg/s",    2, "R {value}"),
            V("RPM_L",              "RPM Left",            "Engine",            "%",       1, "L {value}%"),
            V("RPM_R",              "RPM Right",           "Engine",            "%",       1, "R {value}%"),
            V("ALT_AGL",            "Altitude AGL",        "Flight Data",       "ft",      0, "{value} ft"),
            V("ALT_MSL",            "Altitude MSL",        "Flight Data",       "ft",      0, "{value} ft"),
            V("AOA",                "Angle of Attack",     "Flight Data",       "deg",     1, "{value}°"),
            V("IAS",                "Indicated Airspeed",  "Flight Data",       "kts",     0, "{value} kts"),
            V("MACH",               "Mach Number",         "Flight Data",       "",        2, "M {value}"),
            V("RADAR_ALT",          "Radar Altitude",      "Flight Data",       "ft",      0, "RA {value} ft"),
            V("TAS",                "True Airspeed",       "Flight Data",       "kts",     0, "{value} kts"),
            V("VS",                 "Vertical Speed",      "Flight Data",       "fpm",     0, "{value} fpm"),
            V("FUEL_EXTERNAL",      "Fuel External",       "Fuel",              "kg",      2, "EXT {value}"),
            V("FUEL_INTERNAL",      "Fuel Internal",       "Fuel",              "kg",      2, "INT {value}"),
            V("FUEL_TOTAL",         "Fuel Total",          "Fuel",              "kg",      2, "TOT {value}"),
            V("HYD_PRESSURE_L",     "Hydraulic Pressure Left",  "Hydraulics",   "kg/cm²",  0, "L {value}"),
            V("HYD_PRESSURE_R",     "Hydraulic Pressure Right", "Hydraulics",   "kg/cm²",  0, "R {value}"),
            V("RADIO:54",           "A-10C UHF Radio (ARC-164) Frequency", "Radios", "MHz", 3, "{value}", "Number", null),
            V("RADIO:55",           "A-10C VHF AM Radio (ARC-186 / ARC-210) Frequency", "Radios", "MHz", 3, "{value}", "Number", null),
            V("RADIO:56",           "A-10C VHF FM Radio (ARC-186) Frequency", "Radios", "MHz", 3, "{value}", "Number", null),
            V("RADIO:3",            "F-4E / F-14 UHF Radio (ARC-164 / ARC-159) Frequency", "Radios", "MHz", 3, "{value}", "Number", null),
            V("RADIO:4",            "F-14 V/UHF Radio (ARC-182) Frequency", "Radios", "MHz", 3, "{value}", "Number", null),
            V("F14:UHF_CHANNEL",    "F-14 UHF Radio (ARC-159) Preset Channel", "Radios", "", 0, "{value}", "Number", null),
            V("MCP_ACS",            "ACS Failure",            "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_AUTOPILOT",      "Autopilot Failure",      "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_AUTOPILOT_ON",   "Autopilot On",           "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_CANNON",         "Cannon Failure",         "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_CANOPY",         "Canopy Open",            "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_ECM",            "ECM Failure",            "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_EOS",            "EOS Failure",            "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_FUEL_TANK",      "Fuel Tank Damage",       "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_GEAR",           "Gear Failure",           "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_HELMET",         "Helmet Failure",         "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_HUD",            "HUD Failure",            "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_HYDRAULICS",     "Hydraulics Failure",     "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_L_AILERON",      "L Aileron Failure",      "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_L_ENGINE",       "L Engine Failure",       "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_L_MAIN_PUMP",    "L Main Pump Failure",    "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_L_TAILPLANE",    "L Tailplane Failure",    "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_L_WING_PUMP",    "L Wing Pump Failure",    "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_MASTER_WARN",    "Master Warning",         "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_MFD",            "MFD Failure",            "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_MLWS",           "MLWS Failure",           "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_R_AILERON",      "R Aileron Failure",      "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_R_ENGINE",       "R Engine Failure",       "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_R_MAIN_PUMP",    "R Main Pump Failure",    "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_R_TAILPLANE",    "R Tailplane Failure",    "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_R_WING_PUMP",    "R Wing Pump Failure",    "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_RADAR",          "Radar Failure",          "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_RWS",            "RWS Failure",            "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("MCP_STALL",          "Stall Signalization",    "MCP Warnings",    "",        0, "{value}", "Bool", null),
            V("F16_FUEL_FLOW",      "F-16C Fuel Flow",        "F-16C",           "PPH",     0, "{value}",
              "The FUEL FLOW counter as one number (51234), put together from its three drums (args 88, 89, 90)"),
            V("FA18:LDDI_PAGE",     "F/A-18C Left DDI Page",        "F/A-18C",     "",        0, "{value}",
              "Which page the left DDI shows: 1 = TAC menu, 2 = SUPT menu, 3 = any other page, 0 = off"),
            V("FA18:RDDI_PAGE",     "F/A-18C Right DDI Page",       "F/A-18C",     "",        0, "{value}",
              "Which page the right DDI shows: 1 = TAC menu, 2 = SUPT menu, 3 = any other page, 0 = off"),
            V("FA18:AMPCD_PAGE",    "F/A-18C AMPCD Page",           "F/A-18C",     "",        0, "{value}",
              "Which page the AMPCD shows: 1 = TAC menu, 2 = SUPT menu, 3 = any other page, 0 = off"),
            // Text only: the UFC windows carry text, not numbers.
            V("FA18:UFC_OPTION_1",  "F/A-18C UFC Option 1 Text",    "F/A-18C",     "",        0, "{value}", "Text",
              "The text in UFC option window 1 (top to bottom), like T/R or A/A. Text only: for a Touch Panel display value or a Stream Deck readout"),
            V("FA18:UFC_OPTION_2",  "F/A-18C UFC Option 2 Text",    "F/A-18C",     "",        0, "{value}", "Text",
              "The text in UFC option window 2 (top to bottom), like T/R or A/A. Text only: for a Touch Panel display value or a Stream Deck readout"),
            V("FA18:UFC_OPTION_3",  "F/A-18C UFC Option 3 Text",    "F/A-18C",     "",        0, "{value}", "Text",
              "The text in UFC option window 3 (top to bottom), like T/R or A/A. Text only: for a Touch Panel display value or a Stream Deck readout"),
            V("FA18:UFC_OPTION_4",  "F/A-18C UFC Option 4 Text",    "F/A-18C",     "",        0, "{value}", "Text",
              "The text in UFC option window 4 (top to bottom), like T/R or A/A. Text only: for a Touch Panel display value or a Stream Deck readout"),
            V("FA18:UFC_OPTION_5",  "F/A-18C UFC Option 5 Text",    "F/A-18C",     "",        0, "{value}", "Text",
              "The text in UFC option window 5 (top to bottom), like T/R or A/A. Text only: for a Touch Panel display value or a Stream Deck readout"),
            V("FA18:UFC_CUE_1",     "F/A-18C UFC Option 1 Cue",     "F/A-18C",     "",        0, "{value}", "Text",
              "The colon left of UFC option window 1: shows : when that option is selected, blank when not. Text only"),
            V("FA18:UFC_CUE_2",     "F/A-18C UFC Option 2 Cue",     "F/A-18C",     "",        0, "{value}", "Text",
              "The colon left of UFC option window 2: shows : when that option is selected, blank when not. Text only"),
            V("FA18:UFC_CUE_3",     "F/A-18C UFC Option 3 Cue",     "F/A-18C",     "",        0, "{value}", "Text",
              "The colon left of UFC option window 3: shows : when that option is selected, blank when not. Text only"),
            V("FA18:UFC_CUE_4",     "F/A-18C UFC Option 4 Cue",     "F/A-18C",     "",        0, "{value}", "Text",
              "The colon left of UFC option window 4: shows : when that option is selected, blank when not. Text only"),
            V("FA18:UFC_CUE_5",     "F/A-18C UFC Option 5 Cue",     "F/A-18C",     "",        0, "{value}", "Text",
              "The colon left of UFC option window 5: shows : when that option is selected, blank when not. Text only"),
            V("FA18:UFC_SCRATCHPAD_1",   "F/A-18C UFC Scratchpad Left",   "F/A-18C", "",        0, "{value}", "Text",
              "The first (left) characters of the UFC scratchpad. Text only"),
            V("FA18:UFC_SCRATCHPAD_2",   "F/A-18C UFC Scratchpad Middle", "F/A-18C", "",       0, "{value}", "Text",
              "The second characters of the UFC scratchpad. Text only"),
            V("FA18:UFC_SCRATCHPAD_NUM", "F/A-18C UFC Scratchpad Number", "F/A-18C", "",       0, "{value}", "Text",
              "The number part of the UFC scratchpad. Text only"),
            V("FA18:UFC_COMM1",     "F/A-18C UFC COMM 1 Channel",   "F/A-18C",     "",        0, "{value}", "Text",
              "The COMM 1 channel window under the left volume knob. Text only"),
            V("FA18:UFC_COMM2",     "F/A-18C UFC COMM 2 Channel",   "F/A-18C",     "",        0, "{value}", "Text",
              "The COMM 2 channel window under the right volume knob. Text only"),
            V("AIR_INTAKE",         "Air Intake",          "Mechanical",        "0-1",     2, "{value}", "LoGetMechInfo airintake"),
            V("CANOPY",             "Canopy",              "Mechanical",        "0-1",     2, "CNPY {value}"),
            V("PARACHUTE",          "Drag Chute",          "Mechanical",        "0-1",     2, "CHUTE {value}", "LoGetMechInfo parachute"),
            V("FLAPS",              "Flaps Position",      "Mechanical",        "0-1",     2, "FLAP {value}"),
            V("FLAPS_STATUS",       "Flaps Status",        "Mechanical",        "0/1/2",   0, "{value}", "0=retracted 1=transit 2=extended"),
            V("GEAR",               "Gear Position",       "Mechanical",        "0-1",     2, "GEAR {value}"),
            V("GEAR_LEFT",          "Gear: Left Main",     "Mechanical",        "0-1",     2, "L {value}"),
            V("GEAR_NOSE",          "Gear: Nose",          "Mechanical",        "0-1",     2, "NOSE {value}"),
            V("GEAR_RIGHT",         "Gear: Right Main",    "Mechanical",        "0-1",     2, "R {value}"),
            V("GEAR_STATUS",        "Gear Status",         "Mechanical",        "0/1/2",   0, "{value}", "0=up 1=transit 2=down"),
            V("HOOK",               "Hook (Tailhook)",     "Mechanical",        "0-1",     2, "HOOK {value}"),
            V("NOSEFLAP",           "Nose Flap",           "Mechanical",        "0-1",     2, "{value}", "LoGetMechInfo noseflap"),
            V("REFUELING_BOOM",     "Refueling Boom",      "Mechanical",        "0-1",     2, "BOOM {value}", "LoGetMechInfo refuelingboom"),
            V("SPEEDBRAKE",         "Speed Brake Position","Mechanical",        "0-1",     2, "SBRK {value}"),
            V("SBRK_STATUS",        "Speed Brake Status",  "Mechanical",        "0/1/2",   0, "{value}", "0=retracted 1=transit 2=extended"),
            V("WHEELBRAKES",        "Wheel Brakes",        "Mechanical",        "0-1",     2, "BRK {value}"),
            V("WING_FOLD",          "Wing Fold",           "Mechanical",        "0-1",     2, "WING {value}", "LoGetMechInfo wing"),
            V("ALT_M",              "Altitude (meters)",   "Position",          "m",       0, "{value} m", "LoGetSelfData LatLongAlt.Alt"),
            V("LAT",                "Latitude",            "Position",          "deg",     4, "{value}"),
            V("LON",                "Longitude",           "Position",          "deg",     4, "{value}"),
            V("MISSION_START_TIME", "Mission Start Time",  "Simulation",        "sec",     1, "{value}s", "LoGetMissionStartTime"),
            V("MODEL_TIME",         "Model Time",          "Simulation",        "sec",     1, "{value}s", "LoGetModelTime"),
            V("VEL_X",              "Velocity X (Forward)", "Velocity",         "m/s",     1, "{value} m/s", "LoGetVectorVelocity x"),
            V("VEL_Y",              "Velocity Y (Up)",      "Velocity",         "m/s",     1, "{value} m/s", "LoGetVectorVelocity y"),
            V("VEL_Z",              "Velocity Z (Right)",   "Velocity",         "m/s",     1, "{value} m/s", "LoGetVectorVelocity z"),
            V("WIND_X",             "Wind X",              "Velocity",          "m/s",     1, "{value} m/s", "LoGetVectorWindVelocity x"),
            V("WIND_Y",             "Wind Y",              "Velocity",          "m/s",     1, "{value} m/s", "LoGetVectorWindVelocity y"),
            V("WIND_Z",             "Wind Z",              "Velocity",          "m/s",     1, "{value} m/s", "LoGetVectorWindVelocity z"),
            V("CANNON_SHELLS",      "Cannon Shells",       "Weapons",           "",        0, "GUN {value}"),
            V("CHAFF",              "Chaff Remaining",     "Weapons",           "",        0, "CHAFF {value}", "LoGetSnares chaff"),
            V("FLARE",              "Flares Remaining",    "Weapons",           "",        0, "FLARE {value}", "LoGetSnares flare"),
        };
    }
}
