/*
 * Fills the icon table with the built-in definitions, one keyed entry per icon, each pairing a
 * display name, a category, a square or rectangular shape, a flag for whether an on/off state is
 * shown, and a default simulator variable with its units. Switch-like entries mostly use Square, a
 * state indicator and Bool units, while readout entries use Rectangle, no indicator and a measured
 * unit such as knots, feet or celsius. Most entries are written out in full as object
 * initializers. The military, magneto and multi-position families are instead created through
 * RegisterCombatIcon, RegisterMagnetoIcon and RegisterMultiPosIcon, which receive only an id, a
 * display name and, for the last, a position count. LoadBuiltInIcons only writes into _icons, so
 * that field must hold a live collection before it runs.
 */
using System.IO;
using SkiaSharp;

namespace HangarControl.Services.StreamDeck
{
    /// <summary>
    /// Library of Stream Deck icon definitions
    /// Organized by category and system type
    /// </summary>
    public partial class IconLibrary
    {
        /// <summary>
        /// Takes no input and returns nothing; it writes each definition into _icons in source
        /// order, so _icons must already refer to a collection, since a null field would make the
        /// first write throw. Entries go in through the indexer, which on a Dictionary replaces an
        /// existing key instead of throwing as Add would, so a repeated key keeps only the later
        /// definition. In the electrical group, unnumbered battery and avionics ids read ELECTRICAL
        /// MASTER BATTERY and AVIONICS MASTER SWITCH, numbered ones read ELECTRICAL BATTERY LOAD:n
        /// or CIRCUIT AVIONICS ON:n, and each ground or external power id reads EXTERNAL POWER ON.
        /// </summary>
        private void LoadBuiltInIcons()
        {
            // ================================================================
            // ELECTRICAL ICONS
            // ================================================================
            
            // Battery toggles - Airbus Blue
            _icons["elec_battery_airbus_blue"] = new IconDefinition
            {
                Id = "elec_battery_airbus_blue",
                Name = "Battery - Airbus Style (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL MASTER BATTERY",
                DefaultSimVarUnits = "Bool"
            };

            // Battery toggles - Airbus Green
            _icons["elec_battery_airbus_green"] = new IconDefinition
            {
                Id = "elec_battery_airbus_green",
                Name = "Battery - Airbus Style (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL MASTER BATTERY",
                DefaultSimVarUnits = "Bool"
            };

            // Avionics toggles - Airbus Blue
            _icons["elec_avionics_airbus_blue"] = new IconDefinition
            {
                Id = "elec_avionics_airbus_blue",
                Name = "Avionics - Airbus Style (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AVIONICS MASTER SWITCH",
                DefaultSimVarUnits = "Bool"
            };

            // Avionics toggles - Airbus Green
            _icons["elec_avionics_airbus_green"] = new IconDefinition
            {
                Id = "elec_avionics_airbus_green",
                Name = "Avionics - Airbus Style (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AVIONICS MASTER SWITCH",
                DefaultSimVarUnits = "Bool"
            };

            // Battery toggles - Boeing Blue
            _icons["elec_battery_boeing_blue"] = new IconDefinition
            {
                Id = "elec_battery_boeing_blue",
                Name = "Battery - Boeing Style (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL MASTER BATTERY",
                DefaultSimVarUnits = "Bool"
            };

            // Battery toggles - Boeing Green
            _icons["elec_battery_boeing_green"] = new IconDefinition
            {
                Id = "elec_battery_boeing_green",
                Name = "Battery - Boeing Style (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL MASTER BATTERY",
                DefaultSimVarUnits = "Bool"
            };

            // Generator toggles - Boeing Amber
            _icons["elec_generator_boeing_amber"] = new IconDefinition
            {
                Id = "elec_generator_boeing_amber",
                Name = "Generator - Boeing Style (Amber)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "GENERAL ENG GENERATOR SWITCH:1",
                DefaultSimVarUnits = "Bool"
            };

            // Bat toggles - Old Style Red
            _icons["elec_master_toggle_red"] = new IconDefinition
            {
                Id = "elec_master_toggle_red",
                Name = "Master - Toggle Switch (Red)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL MASTER BATTERY",
                DefaultSimVarUnits = "Bool"
            };

            // Alt toggles - Old Style White
            _icons["elec_alternator_toggle_white"] = new IconDefinition
            {
                Id = "elec_alternator_toggle_white",
                Name = "Alternator - Toggle Switch (White)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "GENERAL ENG MASTER ALTERNATOR:1",
                DefaultSimVarUnits = "Bool"
            };

            // Avionics Blue Rocker
            _icons["elec_avionics_rocker_blue"] = new IconDefinition
            {
                Id = "elec_avionics_rocker_blue",
                Name = "Avionics - Rocker Switch (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AVIONICS MASTER SWITCH",
                DefaultSimVarUnits = "Bool"
            };

            // Battery Rocker - Green Battery
            _icons["elec_battery_rocker_green"] = new IconDefinition
            {
                Id = "elec_battery_rocker_green",
                Name = "Battery - Rocker Switch (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL MASTER BATTERY",
                DefaultSimVarUnits = "Bool"
            };

            // Battery Guarded - Red Snap Switch
            _icons["elec_battery_guarded_red"] = new IconDefinition
            {
                Id = "elec_battery_guarded_red",
                Name = "Battery - Guarded Switch (Red)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL MASTER BATTERY",
                DefaultSimVarUnits = "Bool"
            };

            // Airbus Battery Blue
            _icons["elec_battery_1_airbus_blue"] = new IconDefinition
            {
                Id = "elec_battery_1_airbus_blue",
                Name = "Battery 1 - Airbus (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:1",
                DefaultSimVarUnits = "Bool"
            };

            // Airbus Battery Green
            _icons["elec_battery_1_airbus_green"] = new IconDefinition
            {
                Id = "elec_battery_1_airbus_green",
                Name = "Battery 1 - Airbus (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:1",
                DefaultSimVarUnits = "Bool"
            };

            // Airbus Battery Blue
            _icons["elec_battery_2_airbus_blue"] = new IconDefinition
            {
                Id = "elec_battery_2_airbus_blue",
                Name = "Battery 2 - Airbus (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:2",
                DefaultSimVarUnits = "Bool"
            };

            // Airbus Battery Green
            _icons["elec_battery_2_airbus_green"] = new IconDefinition
            {
                Id = "elec_battery_2_airbus_green",
                Name = "Battery 2 - Airbus (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:2",
                DefaultSimVarUnits = "Bool"
            };

            // Avionics 1 Blue
            _icons["elec_avionics_1_airbus_blue"] = new IconDefinition
            {
                Id = "elec_avionics_1_airbus_blue",
                Name = "Avionics 1 - Airbus (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "CIRCUIT AVIONICS ON:1",
                DefaultSimVarUnits = "Bool"
            };

            // Avionics 1 Green
            _icons["elec_avionics_1_airbus_green"] = new IconDefinition
            {
                Id = "elec_avionics_1_airbus_green",
                Name = "Avionics 1 - Airbus (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "CIRCUIT AVIONICS ON:1",
                DefaultSimVarUnits = "Bool"
            };

            // Avionics 2 Blue
            _icons["elec_avionics_2_airbus_blue"] = new IconDefinition
            {
                Id = "elec_avionics_2_airbus_blue",
                Name = "Avionics 2 - Airbus (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "CIRCUIT AVIONICS ON:2",
                DefaultSimVarUnits = "Bool"
            };

            // Avionics 2 Green
            _icons["elec_avionics_2_airbus_green"] = new IconDefinition
            {
                Id = "elec_avionics_2_airbus_green",
                Name = "Avionics 2 - Airbus (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "CIRCUIT AVIONICS ON:2",
                DefaultSimVarUnits = "Bool"
            };

            // Ground Power Blue
            _icons["elec_ground_power_airbus_blue"] = new IconDefinition
            {
                Id = "elec_ground_power_airbus_blue",
                Name = "Ground Power - Airbus (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "EXTERNAL POWER ON",
                DefaultSimVarUnits = "Bool"
            };

            // Ground Power Green
            _icons["elec_ground_power_airbus_green"] = new IconDefinition
            {
                Id = "elec_ground_power_airbus_green",
                Name = "Ground Power - Airbus (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "EXTERNAL POWER ON",
                DefaultSimVarUnits = "Bool"
            };

            // Ground Power Amber
            _icons["elec_ext_power_airbus_amber"] = new IconDefinition
            {
                Id = "elec_ext_power_airbus_amber",
                Name = "External Power - Airbus (Amber)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "EXTERNAL POWER ON",
                DefaultSimVarUnits = "Bool"
            };

            // Boeing Battery Blue
            _icons["elec_battery_1_boeing_blue"] = new IconDefinition
            {
                Id = "elec_battery_1_boeing_blue",
                Name = "Battery 1 - Boeing (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:1",
                DefaultSimVarUnits = "Bool"
            };

            // Boeing Battery Green
            _icons["elec_battery_1_boeing_green"] = new IconDefinition
            {
                Id = "elec_battery_1_boeing_green",
                Name = "Battery 1 - Boeing (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:1",
                DefaultSimVarUnits = "Bool"
            };

            // Boeing Battery Blue
            _icons["elec_battery_2_boeing_blue"] = new IconDefinition
            {
                Id = "elec_battery_2_boeing_blue",
                Name = "Battery 2 - Boeing (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:2",
                DefaultSimVarUnits = "Bool"
            };

            // Boeing Battery Green
            _icons["elec_battery_2_boeing_green"] = new IconDefinition
            {
                Id = "elec_battery_2_boeing_green",
                Name = "Battery 2 - Boeing (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:2",
                DefaultSimVarUnits = "Bool"
            };

            // Boeing Avionics 1 Blue
            _icons["elec_avionics_1_boeing_blue"] = new IconDefinition
            {
                Id = "elec_avionics_1_boeing_blue",
                Name = "Avionics 1 - Boeing (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "CIRCUIT AVIONICS ON:1",
                DefaultSimVarUnits = "Bool"
            };

            // Boeing Avionics 1 Green
            _icons["elec_avionics_1_boeing_green"] = new IconDefinition
            {
                Id = "elec_avionics_1_boeing_green",
                Name = "Avionics 1 - Boeing (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "CIRCUIT AVIONICS ON:1",
                DefaultSimVarUnits = "Bool"
            };

            // Boeing Avionics 2 Blue
            _icons["elec_avionics_2_boeing_blue"] = new IconDefinition
            {
                Id = "elec_avionics_2_boeing_blue",
                Name = "Avionics 2 - Boeing (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "CIRCUIT AVIONICS ON:2",
                DefaultSimVarUnits = "Bool"
            };

            // Boeing Avionics 2 Green
            _icons["elec_avionics_2_boeing_green"] = new IconDefinition
            {
                Id = "elec_avionics_2_boeing_green",
                Name = "Avionics 2 - Boeing (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "CIRCUIT AVIONICS ON:2",
                DefaultSimVarUnits = "Bool"
            };

            // Boeing Ground Power
            _icons["elec_ground_power_boeing_amber"] = new IconDefinition
            {
                Id = "elec_ground_power_boeing_amber",
                Name = "Ground Power - Boeing (Amber)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "EXTERNAL POWER ON",
                DefaultSimVarUnits = "Bool"
            };

            // Boeing Ext Power
            _icons["elec_ext_power_boeing_blue"] = new IconDefinition
            {
                Id = "elec_ext_power_boeing_blue",
                Name = "External Power - Boeing (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "EXTERNAL POWER ON",
                DefaultSimVarUnits = "Bool"
            };

            // Rocker Battery - Red Full rocker
            _icons["elec_battery_rocker_red"] = new IconDefinition
            {
                Id = "elec_battery_rocker_red",
                Name = "Battery - Full Rocker (Red)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL MASTER BATTERY",
                DefaultSimVarUnits = "Bool"
            };

            // Rocker Battery - White Full rocker
            _icons["elec_battery_rocker_white"] = new IconDefinition
            {
                Id = "elec_battery_rocker_white",
                Name = "Battery - Full Rocker (White)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL MASTER BATTERY",
                DefaultSimVarUnits = "Bool"
            };

            // Rocker Battery 1 - Red Full rocker
            _icons["elec_battery_1_rocker_red"] = new IconDefinition
            {
                Id = "elec_battery_1_rocker_red",
                Name = "Battery 1 - Full Rocker (Red)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:1",
                DefaultSimVarUnits = "Bool"
            };

            // Rocker Battery 2 - Red Full rocker
            _icons["elec_battery_2_rocker_red"] = new IconDefinition
            {
                Id = "elec_battery_2_rocker_red",
                Name = "Battery 2 - Full Rocker (Red)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:2",
                DefaultSimVarUnits = "Bool"
            };

            // Rocker Avionics White
            _icons["elec_avionics_rocker_white"] = new IconDefinition
            {
                Id = "elec_avionics_rocker_white",
                Name = "Avionics - Full Rocker (White)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AVIONICS MASTER SWITCH",
                DefaultSimVarUnits = "Bool"
            };

            // Rocker Avionics 1 - Blue Full rocker
            _icons["elec_avionics_1_rocker_blue"] = new IconDefinition
            {
                Id = "elec_avionics_1_rocker_blue",
                Name = "Avionics 1 - Full Rocker (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "CIRCUIT AVIONICS ON:1",
                DefaultSimVarUnits = "Bool"
            };

            // Rocker Avionics 2 - Blue Full rocker
            _icons["elec_avionics_2_rocker_blue"] = new IconDefinition
            {
                Id = "elec_avionics_2_rocker_blue",
                Name = "Avionics 2 - Full Rocker (Blue)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "CIRCUIT AVIONICS ON:2",
                DefaultSimVarUnits = "Bool"
            };

            // Rocker Ground Power - Green Full rocker
            _icons["elec_ground_power_rocker_green"] = new IconDefinition
            {
                Id = "elec_ground_power_rocker_green",
                Name = "Ground Power - Full Rocker (Green)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "EXTERNAL POWER ON",
                DefaultSimVarUnits = "Bool"
            };

            // Rocker Ext Power - Amber Full rocker
            _icons["elec_ext_power_rocker_amber"] = new IconDefinition
            {
                Id = "elec_ext_power_rocker_amber",
                Name = "External Power - Full Rocker (Amber)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "EXTERNAL POWER ON",
                DefaultSimVarUnits = "Bool"
            };

            // Guarded Battery 1 - Red
            _icons["elec_battery_1_guarded_red"] = new IconDefinition
            {
                Id = "elec_battery_1_guarded_red",
                Name = "Battery 1 - Guarded (Red)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:1",
                DefaultSimVarUnits = "Bool"
            };

            // Guarded Battery 2 - Red
            _icons["elec_battery_2_guarded_red"] = new IconDefinition
            {
                Id = "elec_battery_2_guarded_red",
                Name = "Battery 2 - Guarded (Red)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "ELECTRICAL BATTERY LOAD:2",
                DefaultSimVarUnits = "Bool"
            };

            // Guarded Ground Power - Amber
            _icons["elec_ground_power_guarded_amber"] = new IconDefinition
            {
                Id = "elec_ground_power_guarded_amber",
                Name = "Ground Power - Guarded (Amber)",
                Category = IconCategory.Electrical,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "EXTERNAL POWER ON",
                DefaultSimVarUnits = "Bool"
            };


            // ================================================================
            // LIGHTING ICONS
            // ================================================================

            // Airbus Landing - Blue / Green / White (3)
            _icons["light_landing_airbus_blue"] = new IconDefinition
            {
                Id = "light_landing_airbus_blue",
                Name = "Landing - Airbus (Blue)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LANDING",
                DefaultSimVarUnits = "Bool"
            };
            // Shares LIGHT LANDING and Bool with the blue entry above; only the key, Id and Name
            // change, so the colour lives in the id and display name alone and in no other
            // property set here.
            _icons["light_landing_airbus_green"] = new IconDefinition
            {
                Id = "light_landing_airbus_green",
                Name = "Landing - Airbus (Green)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LANDING",
                DefaultSimVarUnits = "Bool"
            };
            // Third landing colour in this style, matching the count of three in the heading
            // above; when adding or removing a colour, keep that count, the dictionary key and the
            // Id string in step.
            _icons["light_landing_airbus_white"] = new IconDefinition
            {
                Id = "light_landing_airbus_white",
                Name = "Landing - Airbus (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LANDING",
                DefaultSimVarUnits = "Bool"
            };
            // Airbus Taxi - Blue / Amber (2)
            _icons["light_taxi_airbus_blue"] = new IconDefinition
            {
                Id = "light_taxi_airbus_blue",
                Name = "Taxi - Airbus (Blue)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT TAXI",
                DefaultSimVarUnits = "Bool"
            };
            // Amber taxi variant on LIGHT TAXI. Every light_ entry uses units Bool together with
            // SupportsStateIndicator true, so each one is a two-state icon bound to an on/off
            // variable.
            _icons["light_taxi_airbus_amber"] = new IconDefinition
            {
                Id = "light_taxi_airbus_amber",
                Name = "Taxi - Airbus (Amber)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT TAXI",
                DefaultSimVarUnits = "Bool"
            };
            // Airbus Nav - Blue / Green (2)
            _icons["light_nav_airbus_blue"] = new IconDefinition
            {
                Id = "light_nav_airbus_blue",
                Name = "Nav - Airbus (Blue)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT NAV",
                DefaultSimVarUnits = "Bool"
            };
            // Green nav variant. Shape is Square here, as for each light_ entry; in this file
            // Rectangle appears only on ids starting with gauge_ or lcd_, which is a quick check
            // when adding entries.
            _icons["light_nav_airbus_green"] = new IconDefinition
            {
                Id = "light_nav_airbus_green",
                Name = "Nav - Airbus (Green)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT NAV",
                DefaultSimVarUnits = "Bool"
            };
            // Airbus Beacon - Red / Amber (2)
            _icons["light_beacon_airbus_red"] = new IconDefinition
            {
                Id = "light_beacon_airbus_red",
                Name = "Beacon - Airbus (Red)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT BEACON",
                DefaultSimVarUnits = "Bool"
            };
            // Amber beacon variant of LIGHT BEACON; red and amber are the two beacon colours
            // offered in this style, as the heading says, while the other styles offer red only.
            _icons["light_beacon_airbus_amber"] = new IconDefinition
            {
                Id = "light_beacon_airbus_amber",
                Name = "Beacon - Airbus (Amber)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT BEACON",
                DefaultSimVarUnits = "Bool"
            };
            // Airbus Strobe - Blue / White (2)
            _icons["light_strobe_airbus_blue"] = new IconDefinition
            {
                Id = "light_strobe_airbus_blue",
                Name = "Strobe - Airbus (Blue)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT STROBE",
                DefaultSimVarUnits = "Bool"
            };
            // White strobe variant on LIGHT STROBE, like the blue one above; strobe is also
            // offered later as a second-style, rocker, small rocker and LCD icon, all on this same
            // variable.
            _icons["light_strobe_airbus_white"] = new IconDefinition
            {
                Id = "light_strobe_airbus_white",
                Name = "Strobe - Airbus (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT STROBE",
                DefaultSimVarUnits = "Bool"
            };
            // Airbus Logo - White (1)
            _icons["light_logo_airbus_white"] = new IconDefinition
            {
                Id = "light_logo_airbus_white",
                Name = "Logo - Airbus (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LOGO",
                DefaultSimVarUnits = "Bool"
            };
            // Airbus Wing - White (1)
            _icons["light_wing_airbus_white"] = new IconDefinition
            {
                Id = "light_wing_airbus_white",
                Name = "Wing - Airbus (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT WING",
                DefaultSimVarUnits = "Bool"
            };
            // Airbus Panel - Amber (1)
            _icons["light_panel_airbus_amber"] = new IconDefinition
            {
                Id = "light_panel_airbus_amber",
                Name = "Panel - Airbus (Amber)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT PANEL",
                DefaultSimVarUnits = "Bool"
            };
            // Boeing Landing - Blue / Green (2)
            _icons["light_landing_boeing_blue"] = new IconDefinition
            {
                Id = "light_landing_boeing_blue",
                Name = "Landing - Boeing (Blue)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LANDING",
                DefaultSimVarUnits = "Bool"
            };
            // Green landing variant in the second style. Its id differs from the earlier landing
            // ids only in the style segment, so that segment must stay in the key: without it, for
            // example, both green landing entries would write to "light_landing_green" and the
            // later one would replace the earlier.
            _icons["light_landing_boeing_green"] = new IconDefinition
            {
                Id = "light_landing_boeing_green",
                Name = "Landing - Boeing (Green)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LANDING",
                DefaultSimVarUnits = "Bool"
            };
            // Boeing Taxi - Amber / White (2)
            _icons["light_taxi_boeing_amber"] = new IconDefinition
            {
                Id = "light_taxi_boeing_amber",
                Name = "Taxi - Boeing (Amber)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT TAXI",
                DefaultSimVarUnits = "Bool"
            };
            // White taxi variant; with the amber entry above, this style offers amber and white
            // taxi icons but no blue one, unlike the first style.
            _icons["light_taxi_boeing_white"] = new IconDefinition
            {
                Id = "light_taxi_boeing_white",
                Name = "Taxi - Boeing (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT TAXI",
                DefaultSimVarUnits = "Bool"
            };
            // Boeing Nav - Green (1)
            _icons["light_nav_boeing_green"] = new IconDefinition
            {
                Id = "light_nav_boeing_green",
                Name = "Nav - Boeing (Green)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT NAV",
                DefaultSimVarUnits = "Bool"
            };
            // Boeing Beacon - Red (1)
            _icons["light_beacon_boeing_red"] = new IconDefinition
            {
                Id = "light_beacon_boeing_red",
                Name = "Beacon - Boeing (Red)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT BEACON",
                DefaultSimVarUnits = "Bool"
            };
            // Boeing Strobe - White (1)
            _icons["light_strobe_boeing_white"] = new IconDefinition
            {
                Id = "light_strobe_boeing_white",
                Name = "Strobe - Boeing (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT STROBE",
                DefaultSimVarUnits = "Bool"
            };
            // Rocker Landing - White / Blue (2)
            _icons["light_landing_rocker_white"] = new IconDefinition
            {
                Id = "light_landing_rocker_white",
                Name = "Landing - Full Rocker (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LANDING",
                DefaultSimVarUnits = "Bool"
            };
            // Blue landing rocker. Rocker ids use "rocker" in the style position and "Full Rocker"
            // in Name, while the small-rocker entries further down use "small_rocker", so the two
            // kinds of rocker never collide on a key.
            _icons["light_landing_rocker_blue"] = new IconDefinition
            {
                Id = "light_landing_rocker_blue",
                Name = "Landing - Full Rocker (Blue)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LANDING",
                DefaultSimVarUnits = "Bool"
            };
            // Rocker Taxi - Amber / White (2)
            _icons["light_taxi_rocker_amber"] = new IconDefinition
            {
                Id = "light_taxi_rocker_amber",
                Name = "Taxi - Full Rocker (Amber)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT TAXI",
                DefaultSimVarUnits = "Bool"
            };
            // White taxi rocker on LIGHT TAXI. Six ids in this section now bind that variable,
            // which is why the variable alone cannot identify an icon; the key is the only unique
            // handle.
            _icons["light_taxi_rocker_white"] = new IconDefinition
            {
                Id = "light_taxi_rocker_white",
                Name = "Taxi - Full Rocker (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT TAXI",
                DefaultSimVarUnits = "Bool"
            };
            // Rocker Nav - Green / Blue (2)
            _icons["light_nav_rocker_green"] = new IconDefinition
            {
                Id = "light_nav_rocker_green",
                Name = "Nav - Full Rocker (Green)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT NAV",
                DefaultSimVarUnits = "Bool"
            };
            // Blue nav rocker on LIGHT NAV. Counting the small blue rocker and the green LCD
            // nav-lights entry further down, seven ids end up bound to LIGHT NAV, all with Bool
            // units.
            _icons["light_nav_rocker_blue"] = new IconDefinition
            {
                Id = "light_nav_rocker_blue",
                Name = "Nav - Full Rocker (Blue)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT NAV",
                DefaultSimVarUnits = "Bool"
            };
            // Rocker Beacon - Red (1)
            _icons["light_beacon_rocker_red"] = new IconDefinition
            {
                Id = "light_beacon_rocker_red",
                Name = "Beacon - Full Rocker (Red)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT BEACON",
                DefaultSimVarUnits = "Bool"
            };
            // Rocker Strobe - White / Blue (2)
            _icons["light_strobe_rocker_white"] = new IconDefinition
            {
                Id = "light_strobe_rocker_white",
                Name = "Strobe - Full Rocker (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT STROBE",
                DefaultSimVarUnits = "Bool"
            };
            // Blue strobe rocker. Across the file LIGHT STROBE is bound by eight ids: two in the
            // first style, one in the second, two full rockers, one small rocker and two LCD
            // entries, each with Bool units.
            _icons["light_strobe_rocker_blue"] = new IconDefinition
            {
                Id = "light_strobe_rocker_blue",
                Name = "Strobe - Full Rocker (Blue)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT STROBE",
                DefaultSimVarUnits = "Bool"
            };
            // Rocker Panel - Amber (1)
            _icons["light_panel_rocker_amber"] = new IconDefinition
            {
                Id = "light_panel_rocker_amber",
                Name = "Panel - Full Rocker (Amber)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT PANEL",
                DefaultSimVarUnits = "Bool"
            };
            // Rocker Logo - White (1)
            _icons["light_logo_rocker_white"] = new IconDefinition
            {
                Id = "light_logo_rocker_white",
                Name = "Logo - Full Rocker (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LOGO",
                DefaultSimVarUnits = "Bool"
            };
            // Small Rocker Landing - Green (1)
            _icons["light_landing_small_rocker_green"] = new IconDefinition
            {
                Id = "light_landing_small_rocker_green",
                Name = "Landing - Small Rocker (Green)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LANDING",
                DefaultSimVarUnits = "Bool"
            };
            // Small Rocker Nav - Blue (1)
            _icons["light_nav_small_rocker_blue"] = new IconDefinition
            {
                Id = "light_nav_small_rocker_blue",
                Name = "Nav - Small Rocker (Blue)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT NAV",
                DefaultSimVarUnits = "Bool"
            };
            // Small Rocker Beacon - Red (1)
            _icons["light_beacon_small_rocker_red"] = new IconDefinition
            {
                Id = "light_beacon_small_rocker_red",
                Name = "Beacon - Small Rocker (Red)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT BEACON",
                DefaultSimVarUnits = "Bool"
            };
            // Small Rocker Strobe - White (1)
            _icons["light_strobe_small_rocker_white"] = new IconDefinition
            {
                Id = "light_strobe_small_rocker_white",
                Name = "Strobe - Small Rocker (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT STROBE",
                DefaultSimVarUnits = "Bool"
            };


            // ================================================================
            // DIGITAL GAUGES ICONS
            // ================================================================

            // Fuel Gauges (6)
            _icons["gauge_fuel_total_gal"] = new IconDefinition
            {
                Id = "gauge_fuel_total_gal",
                Name = "Fuel Total (GAL)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "FUEL TOTAL QUANTITY",
                DefaultSimVarUnits = "gallons"
            };
            // Total fuel by weight in pounds. Unlike the gallons entry above it reads FUEL TOTAL
            // QUANTITY WEIGHT, so moving a gauge between volume and weight means changing the
            // variable as well as DefaultSimVarUnits.
            _icons["gauge_fuel_total_lbs"] = new IconDefinition
            {
                Id = "gauge_fuel_total_lbs",
                Name = "Fuel Total (LBS)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "FUEL TOTAL QUANTITY WEIGHT",
                DefaultSimVarUnits = "pounds"
            };
            // Same variable as the pounds entry above with units kilograms, so here the units
            // string alone tells the two apart; a 1000 kg load under this entry would be about
            // 2205 under the pounds entry.
            _icons["gauge_fuel_total_kg"] = new IconDefinition
            {
                Id = "gauge_fuel_total_kg",
                Name = "Fuel Total (KG)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "FUEL TOTAL QUANTITY WEIGHT",
                DefaultSimVarUnits = "kilograms"
            };
            // Left tank in gallons from FUEL TANK LEFT MAIN QUANTITY. The LCD left-fuel entry
            // later reads FUEL LEFT QUANTITY instead, so the two left-fuel icons are not bound to
            // the same variable.
            _icons["gauge_fuel_left_gal"] = new IconDefinition
            {
                Id = "gauge_fuel_left_gal",
                Name = "Fuel Left (GAL)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "FUEL TANK LEFT MAIN QUANTITY",
                DefaultSimVarUnits = "gallons"
            };
            // Right main tank in gallons, pairing with the left entry above; like each gauge_
            // entry it is a Rectangle with SupportsStateIndicator false, so it is a readout rather
            // than a switch.
            _icons["gauge_fuel_right_gal"] = new IconDefinition
            {
                Id = "gauge_fuel_right_gal",
                Name = "Fuel Right (GAL)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "FUEL TANK RIGHT MAIN QUANTITY",
                DefaultSimVarUnits = "gallons"
            };
            // Centre tank in gallons from FUEL TANK CENTER QUANTITY, the sixth fuel gauge counted
            // by the heading; none of the single-tank gauges has a weight variant.
            _icons["gauge_fuel_center_gal"] = new IconDefinition
            {
                Id = "gauge_fuel_center_gal",
                Name = "Fuel Center (GAL)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "FUEL TANK CENTER QUANTITY",
                DefaultSimVarUnits = "gallons"
            };
            // Airspeed Gauges (5)
            _icons["gauge_airspeed_ias_green"] = new IconDefinition
            {
                Id = "gauge_airspeed_ias_green",
                Name = "IAS (Green)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "AIRSPEED INDICATED",
                DefaultSimVarUnits = "knots"
            };
            // Cyan IAS shares AIRSPEED INDICATED in knots with the green one; as with the light
            // colours, only the key, Id and Name differ between the two.
            _icons["gauge_airspeed_ias_cyan"] = new IconDefinition
            {
                Id = "gauge_airspeed_ias_cyan",
                Name = "IAS (Cyan)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "AIRSPEED INDICATED",
                DefaultSimVarUnits = "knots"
            };
            // True airspeed reads AIRSPEED TRUE, a separate variable from IAS even though both use
            // knots, so swapping the unit string would not turn one into the other.
            _icons["gauge_airspeed_tas_cyan"] = new IconDefinition
            {
                Id = "gauge_airspeed_tas_cyan",
                Name = "TAS (Cyan)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "AIRSPEED TRUE",
                DefaultSimVarUnits = "knots"
            };
            // Ground speed on GROUND VELOCITY in knots; the LCD section binds the same variable
            // and units under lcd_gs_cyan and lcd_gs_green, so three ids carry this reading.
            _icons["gauge_airspeed_gs_green"] = new IconDefinition
            {
                Id = "gauge_airspeed_gs_green",
                Name = "Ground Speed (Green)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "GROUND VELOCITY",
                DefaultSimVarUnits = "knots"
            };
            // Mach uses the unit string "mach" on AIRSPEED MACH, a dimensionless ratio, so a value
            // such as 0.78 is in range here where a knots entry would read in the hundreds.
            _icons["gauge_mach_cyan"] = new IconDefinition
            {
                Id = "gauge_mach_cyan",
                Name = "Mach (Cyan)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "AIRSPEED MACH",
                DefaultSimVarUnits = "mach"
            };
            // Altitude / VS / Heading / Baro (9)
            _icons["gauge_altitude_green"] = new IconDefinition
            {
                Id = "gauge_altitude_green",
                Name = "Altitude (Green)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "INDICATED ALTITUDE",
                DefaultSimVarUnits = "feet"
            };
            // Cyan altitude on INDICATED ALTITUDE in feet; the three altitude colours in this
            // group differ in nothing but key, Id and Name.
            _icons["gauge_altitude_cyan"] = new IconDefinition
            {
                Id = "gauge_altitude_cyan",
                Name = "Altitude (Cyan)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "INDICATED ALTITUDE",
                DefaultSimVarUnits = "feet"
            };
            // Amber altitude; with the LCD altitude entry later, INDICATED ALTITUDE in feet is
            // bound by four ids in all.
            _icons["gauge_altitude_amber"] = new IconDefinition
            {
                Id = "gauge_altitude_amber",
                Name = "Altitude (Amber)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "INDICATED ALTITUDE",
                DefaultSimVarUnits = "feet"
            };
            // Vertical speed uses the unit "feet per minute", a string with spaces that is stored
            // as written, so it must be spelled exactly the same wherever this unit is repeated.
            _icons["gauge_vspeed_green"] = new IconDefinition
            {
                Id = "gauge_vspeed_green",
                Name = "Vertical Speed (Green)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "VERTICAL SPEED",
                DefaultSimVarUnits = "feet per minute"
            };
            // Cyan vertical speed on VERTICAL SPEED. The V/S adjust entries share the "feet per
            // minute" unit but read AUTOPILOT VERTICAL HOLD VAR, a different variable.
            _icons["gauge_vspeed_cyan"] = new IconDefinition
            {
                Id = "gauge_vspeed_cyan",
                Name = "Vertical Speed (Cyan)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "VERTICAL SPEED",
                DefaultSimVarUnits = "feet per minute"
            };
            // Heading in degrees from PLANE HEADING DEGREES MAGNETIC; the heading adjust entries
            // also use degrees but read AUTOPILOT HEADING LOCK DIR instead.
            _icons["gauge_heading_green"] = new IconDefinition
            {
                Id = "gauge_heading_green",
                Name = "Heading (Green)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "PLANE HEADING DEGREES MAGNETIC",
                DefaultSimVarUnits = "degrees"
            };
            // Magenta heading variant, identical in variable, units and shape to the green heading
            // gauge above.
            _icons["gauge_heading_magenta"] = new IconDefinition
            {
                Id = "gauge_heading_magenta",
                Name = "Heading (Magenta)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "PLANE HEADING DEGREES MAGNETIC",
                DefaultSimVarUnits = "degrees"
            };
            // Pressure in inches of mercury from BAROMETER PRESSURE; the entry below reads the
            // same variable and differs only in its unit string.
            _icons["gauge_baro_inhg"] = new IconDefinition
            {
                Id = "gauge_baro_inhg",
                Name = "Baro Pressure (inHg)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "BAROMETER PRESSURE",
                DefaultSimVarUnits = "inHg"
            };
            // Named hPa but with units "millibars"; the two are numerically equal, so a standard
            // 1013.25 hPa reads 1013.25 here against about 29.92 under the inHg entry above.
            _icons["gauge_baro_hpa"] = new IconDefinition
            {
                Id = "gauge_baro_hpa",
                Name = "Baro Pressure (hPa)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "BAROMETER PRESSURE",
                DefaultSimVarUnits = "millibars"
            };
            // Engine Gauges (6)
            _icons["gauge_n1_green"] = new IconDefinition
            {
                Id = "gauge_n1_green",
                Name = "N1 Engine 1 (Green)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG N1 RPM:1",
                DefaultSimVarUnits = "percent"
            };
            // The cyan N1 reads ENG N1 RPM:2, not :1, so in this pair colour also picks the
            // engine: green is engine 1 and cyan is engine 2, as the names state.
            _icons["gauge_n1_cyan"] = new IconDefinition
            {
                Id = "gauge_n1_cyan",
                Name = "N1 Engine 2 (Cyan)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG N1 RPM:2",
                DefaultSimVarUnits = "percent"
            };
            // N2 for engine 1 in percent; the numeral after the colon in the variable matches the
            // engine number in Name, the rule to keep when adding engines.
            _icons["gauge_n2_green"] = new IconDefinition
            {
                Id = "gauge_n2_green",
                Name = "N2 Engine 1 (Green)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG N2 RPM:1",
                DefaultSimVarUnits = "percent"
            };
            // N2 for engine 2 via index :2, following the same green-for-engine-1,
            // cyan-for-engine-2 pairing as the N1 pair.
            _icons["gauge_n2_cyan"] = new IconDefinition
            {
                Id = "gauge_n2_cyan",
                Name = "N2 Engine 2 (Cyan)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG N2 RPM:2",
                DefaultSimVarUnits = "percent"
            };
            // EGT for engine 1 in celsius. Unlike N1 and N2, both EGT colours use index :1, so
            // colour does not select an engine here.
            _icons["gauge_egt_amber"] = new IconDefinition
            {
                Id = "gauge_egt_amber",
                Name = "EGT (Amber)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG EXHAUST GAS TEMPERATURE:1",
                DefaultSimVarUnits = "celsius"
            };
            // Red EGT with the same binding as amber above; an EGT for a second engine would need
            // a new entry with index :2.
            _icons["gauge_egt_red"] = new IconDefinition
            {
                Id = "gauge_egt_red",
                Name = "EGT (Red)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG EXHAUST GAS TEMPERATURE:1",
                DefaultSimVarUnits = "celsius"
            };
            // Other Gauges (2)
            _icons["gauge_oat_cyan"] = new IconDefinition
            {
                Id = "gauge_oat_cyan",
                Name = "OAT (Cyan)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "AMBIENT TEMPERATURE",
                DefaultSimVarUnits = "celsius"
            };
            // Total air temperature in celsius from TOTAL AIR TEMPERATURE, a separate variable
            // from the AMBIENT TEMPERATURE that OAT reads, though both use the same unit.
            _icons["gauge_tat_amber"] = new IconDefinition
            {
                Id = "gauge_tat_amber",
                Name = "TAT (Amber)",
                Category = IconCategory.DigitalGauges,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "TOTAL AIR TEMPERATURE",
                DefaultSimVarUnits = "celsius"
            };


            // ================================================================
            // AUTOPILOT ICONS
            // ================================================================

            // AP Master - Blue / Green / White (3)
            _icons["ap_master_blue"] = new IconDefinition
            {
                Id = "ap_master_blue",
                Name = "AP Master (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT MASTER",
                DefaultSimVarUnits = "Bool"
            };
            // Green AP master. Each ap_ entry is Square with a state indicator and Bool units,
            // binding an autopilot mode flag rather than a numeric target.
            _icons["ap_master_green"] = new IconDefinition
            {
                Id = "ap_master_green",
                Name = "AP Master (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT MASTER",
                DefaultSimVarUnits = "Bool"
            };
            // White AP master; with lcd_ap_blue and lcd_ap_green later, AUTOPILOT MASTER is bound
            // by five ids.
            _icons["ap_master_white"] = new IconDefinition
            {
                Id = "ap_master_white",
                Name = "AP Master (White)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT MASTER",
                DefaultSimVarUnits = "Bool"
            };
            // AP Heading - Blue / Green / Magenta (3)
            _icons["ap_hdg_blue"] = new IconDefinition
            {
                Id = "ap_hdg_blue",
                Name = "AP Heading (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT HEADING LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // Green heading mode on AUTOPILOT HEADING LOCK; this Bool flag is a different variable
            // from AUTOPILOT HEADING LOCK DIR, the degrees value the heading adjust pair reads.
            _icons["ap_hdg_green"] = new IconDefinition
            {
                Id = "ap_hdg_green",
                Name = "AP Heading (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT HEADING LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // Magenta heading mode; the LCD HDG group later repeats these three colours on the
            // same variable in Rectangle shape.
            _icons["ap_hdg_magenta"] = new IconDefinition
            {
                Id = "ap_hdg_magenta",
                Name = "AP Heading (Magenta)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT HEADING LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // AP Altitude - Blue / Green (2)
            _icons["ap_alt_blue"] = new IconDefinition
            {
                Id = "ap_alt_blue",
                Name = "AP Altitude (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT ALTITUDE LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // Green altitude mode on AUTOPILOT ALTITUDE LOCK as a Bool, separate from AUTOPILOT
            // ALTITUDE LOCK VAR in feet used by the altitude adjust pair.
            _icons["ap_alt_green"] = new IconDefinition
            {
                Id = "ap_alt_green",
                Name = "AP Altitude (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT ALTITUDE LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // AP V/S - Blue / Green (2)
            _icons["ap_vs_blue"] = new IconDefinition
            {
                Id = "ap_vs_blue",
                Name = "AP V/S (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT VERTICAL HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Green V/S mode on AUTOPILOT VERTICAL HOLD; the VNAV entries below bind this same
            // variable, so V/S and VNAV icons share one default.
            _icons["ap_vs_green"] = new IconDefinition
            {
                Id = "ap_vs_green",
                Name = "AP V/S (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT VERTICAL HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // AP Speed - Blue / Green (2)
            _icons["ap_spd_blue"] = new IconDefinition
            {
                Id = "ap_spd_blue",
                Name = "AP Speed (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT AIRSPEED HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Green speed mode on AUTOPILOT AIRSPEED HOLD; the LCD SPD and LCD IAS pairs reuse
            // this variable as well.
            _icons["ap_spd_green"] = new IconDefinition
            {
                Id = "ap_spd_green",
                Name = "AP Speed (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT AIRSPEED HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // AP Nav - Blue / Green (2)
            _icons["ap_nav_blue"] = new IconDefinition
            {
                Id = "ap_nav_blue",
                Name = "AP Nav (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT NAV1 LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // Green nav mode on AUTOPILOT NAV1 LOCK; the localizer entries below read the same
            // variable, so only the key, Id and Name tell nav and localizer apart.
            _icons["ap_nav_green"] = new IconDefinition
            {
                Id = "ap_nav_green",
                Name = "AP Nav (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT NAV1 LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // AP Approach - Blue / Green / Amber (3)
            _icons["ap_appr_blue"] = new IconDefinition
            {
                Id = "ap_appr_blue",
                Name = "AP Approach (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT APPROACH HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Green approach mode on AUTOPILOT APPROACH HOLD; approach is one of the modes that
            // also comes in amber.
            _icons["ap_appr_green"] = new IconDefinition
            {
                Id = "ap_appr_green",
                Name = "AP Approach (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT APPROACH HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Amber approach mode, the third colour in the heading's count of three.
            _icons["ap_appr_amber"] = new IconDefinition
            {
                Id = "ap_appr_amber",
                Name = "AP Approach (Amber)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT APPROACH HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // AP Localizer - Blue / Green (2)
            _icons["ap_loc_blue"] = new IconDefinition
            {
                Id = "ap_loc_blue",
                Name = "AP Localizer (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT NAV1 LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // Green localizer, again on AUTOPILOT NAV1 LOCK; four ap_ ids and four lcd_ ids end up
            // sharing that one variable.
            _icons["ap_loc_green"] = new IconDefinition
            {
                Id = "ap_loc_green",
                Name = "AP Localizer (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT NAV1 LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // LNAV - Green / Magenta (2)
            _icons["ap_lnav_green"] = new IconDefinition
            {
                Id = "ap_lnav_green",
                Name = "LNAV (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "GPS DRIVES NAV1",
                DefaultSimVarUnits = "Bool"
            };
            // Magenta LNAV on GPS DRIVES NAV1; the two LNAV entries are the only ones in the file
            // bound to that variable.
            _icons["ap_lnav_magenta"] = new IconDefinition
            {
                Id = "ap_lnav_magenta",
                Name = "LNAV (Magenta)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "GPS DRIVES NAV1",
                DefaultSimVarUnits = "Bool"
            };
            // VNAV - Green / Magenta (2)
            _icons["ap_vnav_green"] = new IconDefinition
            {
                Id = "ap_vnav_green",
                Name = "VNAV (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT VERTICAL HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Magenta VNAV. Unlike LNAV, which has its own variable, VNAV shares AUTOPILOT
            // VERTICAL HOLD with the V/S entries.
            _icons["ap_vnav_magenta"] = new IconDefinition
            {
                Id = "ap_vnav_magenta",
                Name = "VNAV (Magenta)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT VERTICAL HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // FD - Blue / Green (2)
            _icons["ap_fd_blue"] = new IconDefinition
            {
                Id = "ap_fd_blue",
                Name = "Flight Director (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT FLIGHT DIRECTOR ACTIVE",
                DefaultSimVarUnits = "Bool"
            };
            // Green flight director on AUTOPILOT FLIGHT DIRECTOR ACTIVE; no LCD form of this mode
            // is defined.
            _icons["ap_fd_green"] = new IconDefinition
            {
                Id = "ap_fd_green",
                Name = "Flight Director (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT FLIGHT DIRECTOR ACTIVE",
                DefaultSimVarUnits = "Bool"
            };
            // ATHR - Green / White (2)
            _icons["ap_athr_green"] = new IconDefinition
            {
                Id = "ap_athr_green",
                Name = "Autothrottle (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT THROTTLE ARM",
                DefaultSimVarUnits = "Bool"
            };
            // White autothrottle on AUTOPILOT THROTTLE ARM, the last mode button before the
            // adjustment entries.
            _icons["ap_athr_white"] = new IconDefinition
            {
                Id = "ap_athr_white",
                Name = "Autothrottle (White)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT THROTTLE ARM",
                DefaultSimVarUnits = "Bool"
            };
            // Adjustment - Altitude +/- (2)
            _icons["adj_alt_plus"] = new IconDefinition
            {
                Id = "adj_alt_plus",
                Name = "Altitude +",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "AUTOPILOT ALTITUDE LOCK VAR",
                DefaultSimVarUnits = "feet"
            };
            // Altitude minus reads the same AUTOPILOT ALTITUDE LOCK VAR in feet as altitude plus.
            // Neither definition holds a step size or a direction, so plus and minus differ only
            // in Id and Name here.
            _icons["adj_alt_minus"] = new IconDefinition
            {
                Id = "adj_alt_minus",
                Name = "Altitude -",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "AUTOPILOT ALTITUDE LOCK VAR",
                DefaultSimVarUnits = "feet"
            };
            // Adjustment - Heading +/- (2)
            _icons["adj_hdg_plus"] = new IconDefinition
            {
                Id = "adj_hdg_plus",
                Name = "Heading +",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "AUTOPILOT HEADING LOCK DIR",
                DefaultSimVarUnits = "degrees"
            };
            // Heading minus on the same variable and degrees unit as heading plus; like the other
            // adj_ entries bound to a variable, it sets SupportsStateIndicator false and uses a
            // numeric unit.
            _icons["adj_hdg_minus"] = new IconDefinition
            {
                Id = "adj_hdg_minus",
                Name = "Heading -",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "AUTOPILOT HEADING LOCK DIR",
                DefaultSimVarUnits = "degrees"
            };
            // Adjustment - Speed +/- (2)
            _icons["adj_spd_plus"] = new IconDefinition
            {
                Id = "adj_spd_plus",
                Name = "Speed +",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "AUTOPILOT AIRSPEED HOLD VAR",
                DefaultSimVarUnits = "knots"
            };
            // Speed minus on AUTOPILOT AIRSPEED HOLD VAR in knots, the numeric partner of the Bool
            // AUTOPILOT AIRSPEED HOLD used by the speed mode buttons.
            _icons["adj_spd_minus"] = new IconDefinition
            {
                Id = "adj_spd_minus",
                Name = "Speed -",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "AUTOPILOT AIRSPEED HOLD VAR",
                DefaultSimVarUnits = "knots"
            };
            // Adjustment - V/S +/- (2)
            _icons["adj_vs_plus"] = new IconDefinition
            {
                Id = "adj_vs_plus",
                Name = "V/S +",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "AUTOPILOT VERTICAL HOLD VAR",
                DefaultSimVarUnits = "feet per minute"
            };
            // V/S minus on AUTOPILOT VERTICAL HOLD VAR, closing the four adjust pairs, all of
            // which sit in the Autopilot category.
            _icons["adj_vs_minus"] = new IconDefinition
            {
                Id = "adj_vs_minus",
                Name = "V/S -",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "AUTOPILOT VERTICAL HOLD VAR",
                DefaultSimVarUnits = "feet per minute"
            };
            // Adjustment Plus/Minus LCD - Green / Blue (4)
            _icons["adj_plus_green"] = new IconDefinition
            {
                Id = "adj_plus_green",
                Name = "+ (Green)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Green minus. This plus/minus set is in Miscellaneous rather than Autopilot and sets
            // both default strings to empty strings where the adj_alt, adj_hdg, adj_spd and adj_vs
            // entries name a variable.
            _icons["adj_minus_green"] = new IconDefinition
            {
                Id = "adj_minus_green",
                Name = "- (Green)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Blue plus; its id has no quantity segment, unlike the adj_alt, adj_hdg, adj_spd and
            // adj_vs ids, in keeping with its empty default strings.
            _icons["adj_plus_blue"] = new IconDefinition
            {
                Id = "adj_plus_blue",
                Name = "+ (Blue)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Blue minus, last of the four-entry plus/minus set; after the sign, colour is the
            // only segment in the key.
            _icons["adj_minus_blue"] = new IconDefinition
            {
                Id = "adj_minus_blue",
                Name = "- (Blue)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // LCD HDG - Blue / Green / Magenta (3)
            _icons["lcd_hdg_blue"] = new IconDefinition
            {
                Id = "lcd_hdg_blue",
                Name = "LCD HDG (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT HEADING LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD HDG. LCD mode entries are Rectangle yet keep SupportsStateIndicator true
            // and Bool units, unlike the LCD readouts further down, which set the flag false.
            _icons["lcd_hdg_green"] = new IconDefinition
            {
                Id = "lcd_hdg_green",
                Name = "LCD HDG (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT HEADING LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // Magenta LCD HDG, matching the three heading-mode colours of the square ap_hdg group.
            _icons["lcd_hdg_magenta"] = new IconDefinition
            {
                Id = "lcd_hdg_magenta",
                Name = "LCD HDG (Magenta)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT HEADING LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // LCD ALT - Blue / Green (2)
            _icons["lcd_alt_blue"] = new IconDefinition
            {
                Id = "lcd_alt_blue",
                Name = "LCD ALT (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT ALTITUDE LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD ALT on AUTOPILOT ALTITUDE LOCK, the Rectangle twin of the green altitude
            // mode button.
            _icons["lcd_alt_green"] = new IconDefinition
            {
                Id = "lcd_alt_green",
                Name = "LCD ALT (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT ALTITUDE LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // LCD V/S - Blue / Green (2)
            _icons["lcd_vs_blue"] = new IconDefinition
            {
                Id = "lcd_vs_blue",
                Name = "LCD V/S (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT VERTICAL HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD V/S on AUTOPILOT VERTICAL HOLD, which is now bound by six ids: two V/S
            // buttons, two VNAV buttons and these two LCD entries.
            _icons["lcd_vs_green"] = new IconDefinition
            {
                Id = "lcd_vs_green",
                Name = "LCD V/S (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT VERTICAL HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // LCD SPD - Blue / Green (2)
            _icons["lcd_spd_blue"] = new IconDefinition
            {
                Id = "lcd_spd_blue",
                Name = "LCD SPD (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT AIRSPEED HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD SPD on AUTOPILOT AIRSPEED HOLD; the LCD IAS pair below reads the same
            // variable.
            _icons["lcd_spd_green"] = new IconDefinition
            {
                Id = "lcd_spd_green",
                Name = "LCD SPD (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT AIRSPEED HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // LCD IAS - Blue / Green (2)
            _icons["lcd_ias_blue"] = new IconDefinition
            {
                Id = "lcd_ias_blue",
                Name = "LCD IAS (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT AIRSPEED HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD IAS with the same binding as LCD SPD; only the label in Name differs, so
            // the two are interchangeable apart from wording.
            _icons["lcd_ias_green"] = new IconDefinition
            {
                Id = "lcd_ias_green",
                Name = "LCD IAS (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT AIRSPEED HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // LCD FLC - Blue / Green (2)
            _icons["lcd_flc_blue"] = new IconDefinition
            {
                Id = "lcd_flc_blue",
                Name = "LCD FLC (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT FLIGHT LEVEL CHANGE",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD FLC on AUTOPILOT FLIGHT LEVEL CHANGE; this mode has no square ap_
            // counterpart anywhere in the file.
            _icons["lcd_flc_green"] = new IconDefinition
            {
                Id = "lcd_flc_green",
                Name = "LCD FLC (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT FLIGHT LEVEL CHANGE",
                DefaultSimVarUnits = "Bool"
            };
            // LCD NAV - Blue / Green (2)
            _icons["lcd_nav_blue"] = new IconDefinition
            {
                Id = "lcd_nav_blue",
                Name = "LCD NAV (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT NAV1 LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD NAV on AUTOPILOT NAV1 LOCK, the Rectangle twin of the green nav mode
            // button.
            _icons["lcd_nav_green"] = new IconDefinition
            {
                Id = "lcd_nav_green",
                Name = "LCD NAV (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT NAV1 LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // LCD APPR - Blue / Green / Amber (3)
            _icons["lcd_appr_blue"] = new IconDefinition
            {
                Id = "lcd_appr_blue",
                Name = "LCD APPR (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT APPROACH HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD APPR; the LCD approach form keeps the amber option that the square
            // approach buttons have.
            _icons["lcd_appr_green"] = new IconDefinition
            {
                Id = "lcd_appr_green",
                Name = "LCD APPR (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT APPROACH HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Amber LCD APPR, the third colour counted in the heading above.
            _icons["lcd_appr_amber"] = new IconDefinition
            {
                Id = "lcd_appr_amber",
                Name = "LCD APPR (Amber)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT APPROACH HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // LCD LOC - Blue / Green (2)
            _icons["lcd_loc_blue"] = new IconDefinition
            {
                Id = "lcd_loc_blue",
                Name = "LCD LOC (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT NAV1 LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD LOC, again on AUTOPILOT NAV1 LOCK, so it and LCD NAV differ only in key,
            // Id and Name.
            _icons["lcd_loc_green"] = new IconDefinition
            {
                Id = "lcd_loc_green",
                Name = "LCD LOC (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT NAV1 LOCK",
                DefaultSimVarUnits = "Bool"
            };
            // LCD AP - Blue / Green (2)
            _icons["lcd_ap_blue"] = new IconDefinition
            {
                Id = "lcd_ap_blue",
                Name = "LCD AP (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT MASTER",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD AP on AUTOPILOT MASTER, the Rectangle counterpart of the square master
            // buttons.
            _icons["lcd_ap_green"] = new IconDefinition
            {
                Id = "lcd_ap_green",
                Name = "LCD AP (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT MASTER",
                DefaultSimVarUnits = "Bool"
            };
            // LCD MACH - Blue / Green (2)
            _icons["lcd_mach_blue"] = new IconDefinition
            {
                Id = "lcd_mach_blue",
                Name = "LCD MACH (Blue)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT MACH HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // Green LCD MACH on AUTOPILOT MACH HOLD as a Bool mode; it is unrelated to
            // lcd_mach_num_cyan later, which reads AIRSPEED MACH with units "mach".
            _icons["lcd_mach_green"] = new IconDefinition
            {
                Id = "lcd_mach_green",
                Name = "LCD MACH (Green)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "AUTOPILOT MACH HOLD",
                DefaultSimVarUnits = "Bool"
            };
            // LCD COM/NAV/ADF/XPDR/CRS (7)
            _icons["lcd_com1_cyan"] = new IconDefinition
            {
                Id = "lcd_com1_cyan",
                Name = "LCD COM1 (Cyan)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "COM ACTIVE FREQUENCY:1",
                DefaultSimVarUnits = "MHz"
            };
            // COM2 reads COM ACTIVE FREQUENCY:2 in MHz, the index matching the radio number in
            // Name; these radio readouts are Miscellaneous with no state indicator.
            _icons["lcd_com2_cyan"] = new IconDefinition
            {
                Id = "lcd_com2_cyan",
                Name = "LCD COM2 (Cyan)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "COM ACTIVE FREQUENCY:2",
                DefaultSimVarUnits = "MHz"
            };
            // NAV1 active frequency in MHz at index :1; COM and NAV frequencies share the same
            // "MHz" unit string.
            _icons["lcd_nav1_green"] = new IconDefinition
            {
                Id = "lcd_nav1_green",
                Name = "LCD NAV1 (Green)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "NAV ACTIVE FREQUENCY:1",
                DefaultSimVarUnits = "MHz"
            };
            // NAV2 at index :2, the same pattern as COM2 above, where the number after the colon
            // names the radio.
            _icons["lcd_nav2_green"] = new IconDefinition
            {
                Id = "lcd_nav2_green",
                Name = "LCD NAV2 (Green)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "NAV ACTIVE FREQUENCY:2",
                DefaultSimVarUnits = "MHz"
            };
            // ADF uses "KHz" rather than MHz; for example 350 kHz under this unit would be 0.35 if
            // expressed in the MHz of the entries above.
            _icons["lcd_adf_amber"] = new IconDefinition
            {
                Id = "lcd_adf_amber",
                Name = "LCD ADF (Amber)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ADF ACTIVE FREQUENCY:1",
                DefaultSimVarUnits = "KHz"
            };
            // Transponder code on TRANSPONDER CODE:1 with an empty units string, the only entry in
            // this radio group without a unit.
            _icons["lcd_xpdr_green"] = new IconDefinition
            {
                Id = "lcd_xpdr_green",
                Name = "LCD XPDR (Green)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "TRANSPONDER CODE:1",
                DefaultSimVarUnits = ""
            };
            // Course on NAV OBS:1 in degrees. Although listed with the radios, its Category is
            // Autopilot, so grouping by category puts it with the autopilot entries rather than
            // the radios.
            _icons["lcd_crs_magenta"] = new IconDefinition
            {
                Id = "lcd_crs_magenta",
                Name = "LCD CRS (Magenta)",
                Category = IconCategory.Autopilot,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "NAV OBS:1",
                DefaultSimVarUnits = "degrees"
            };
            // LCD QNH / BARO - Cyan / Green / Red / Blue / White (6)
            _icons["lcd_qnh_cyan"] = new IconDefinition
            {
                Id = "lcd_qnh_cyan",
                Name = "LCD QNH (Cyan)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "KOHLSMAN SETTING MB:1",
                DefaultSimVarUnits = "millibars"
            };
            // BARO cyan reads KOHLSMAN SETTING HG:1 in inHg, while QNH above reads KOHLSMAN
            // SETTING MB:1 in millibars; the two variable names differ in the HG/MB part and each
            // has its own unit.
            _icons["lcd_baro_cyan"] = new IconDefinition
            {
                Id = "lcd_baro_cyan",
                Name = "LCD BARO (Cyan)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "KOHLSMAN SETTING HG:1",
                DefaultSimVarUnits = "inHg"
            };
            // Green BARO with the same inHg binding; five BARO colours share this variable against
            // a single QNH entry.
            _icons["lcd_baro_green"] = new IconDefinition
            {
                Id = "lcd_baro_green",
                Name = "LCD BARO (Green)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "KOHLSMAN SETTING HG:1",
                DefaultSimVarUnits = "inHg"
            };
            // Red BARO variant on KOHLSMAN SETTING HG:1, same units and shape as the other BARO
            // colours.
            _icons["lcd_baro_red"] = new IconDefinition
            {
                Id = "lcd_baro_red",
                Name = "LCD BARO (Red)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "KOHLSMAN SETTING HG:1",
                DefaultSimVarUnits = "inHg"
            };
            // Blue BARO variant, identical in binding to the other BARO colours.
            _icons["lcd_baro_blue"] = new IconDefinition
            {
                Id = "lcd_baro_blue",
                Name = "LCD BARO (Blue)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "KOHLSMAN SETTING HG:1",
                DefaultSimVarUnits = "inHg"
            };
            // White BARO variant, completing the six counted in the heading: one QNH plus five
            // BARO.
            _icons["lcd_baro_white"] = new IconDefinition
            {
                Id = "lcd_baro_white",
                Name = "LCD BARO (White)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "KOHLSMAN SETTING HG:1",
                DefaultSimVarUnits = "inHg"
            };
            // LCD Engine (14)
            _icons["lcd_n1_green"] = new IconDefinition
            {
                Id = "lcd_n1_green",
                Name = "LCD N1 (Green)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG N1 RPM:1",
                DefaultSimVarUnits = "percent"
            };
            // Amber LCD N1 still reads engine 1 at index :1; unlike the gauge_n1 pair, LCD colour
            // does not switch the engine.
            _icons["lcd_n1_amber"] = new IconDefinition
            {
                Id = "lcd_n1_amber",
                Name = "LCD N1 (Amber)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG N1 RPM:1",
                DefaultSimVarUnits = "percent"
            };
            // LCD N2 for engine 1 in percent, in the Engines category, where the gauge_n2 entries
            // sit in DigitalGauges.
            _icons["lcd_n2_green"] = new IconDefinition
            {
                Id = "lcd_n2_green",
                Name = "LCD N2 (Green)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG N2 RPM:1",
                DefaultSimVarUnits = "percent"
            };
            // Amber LCD N2 with the same binding as the green one.
            _icons["lcd_n2_amber"] = new IconDefinition
            {
                Id = "lcd_n2_amber",
                Name = "LCD N2 (Amber)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG N2 RPM:1",
                DefaultSimVarUnits = "percent"
            };
            // LCD EGT for engine 1 in celsius, in the Engines category.
            _icons["lcd_egt_amber"] = new IconDefinition
            {
                Id = "lcd_egt_amber",
                Name = "LCD EGT (Amber)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG EXHAUST GAS TEMPERATURE:1",
                DefaultSimVarUnits = "celsius"
            };
            // Red LCD EGT on the same variable, again at index :1.
            _icons["lcd_egt_red"] = new IconDefinition
            {
                Id = "lcd_egt_red",
                Name = "LCD EGT (Red)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG EXHAUST GAS TEMPERATURE:1",
                DefaultSimVarUnits = "celsius"
            };
            // Fuel flow in gallons per hour on ENG FUEL FLOW GPH:1. It sits under the engine
            // heading, but its Category is FuelSystems, so the heading's count of fourteen spans
            // two categories.
            _icons["lcd_ff_green"] = new IconDefinition
            {
                Id = "lcd_ff_green",
                Name = "LCD FF (Green)",
                Category = IconCategory.FuelSystems,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG FUEL FLOW GPH:1",
                DefaultSimVarUnits = "gallons per hour"
            };
            // Amber fuel flow, also FuelSystems; the variable name carries GPH and the unit string
            // spells it out as "gallons per hour".
            _icons["lcd_ff_amber"] = new IconDefinition
            {
                Id = "lcd_ff_amber",
                Name = "LCD FF (Amber)",
                Category = IconCategory.FuelSystems,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG FUEL FLOW GPH:1",
                DefaultSimVarUnits = "gallons per hour"
            };
            // Oil temperature uses "fahrenheit", while EGT, OAT and TAT use celsius, so
            // temperature entries in this file do not share one unit.
            _icons["lcd_oil_temp_green"] = new IconDefinition
            {
                Id = "lcd_oil_temp_green",
                Name = "LCD OIL TEMP (Green)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG OIL TEMPERATURE:1",
                DefaultSimVarUnits = "fahrenheit"
            };
            // Amber oil temperature, same variable and fahrenheit unit as the green one.
            _icons["lcd_oil_temp_amber"] = new IconDefinition
            {
                Id = "lcd_oil_temp_amber",
                Name = "LCD OIL TEMP (Amber)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG OIL TEMPERATURE:1",
                DefaultSimVarUnits = "fahrenheit"
            };
            // Oil pressure in "psf", pounds per square foot; since 1 psi is 144 psf, a 60 psi
            // pressure would be 8640 in this unit.
            _icons["lcd_oil_press_green"] = new IconDefinition
            {
                Id = "lcd_oil_press_green",
                Name = "LCD OIL PRESS (Green)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG OIL PRESSURE:1",
                DefaultSimVarUnits = "psf"
            };
            // Amber oil pressure, also in psf on ENG OIL PRESSURE:1.
            _icons["lcd_oil_press_amber"] = new IconDefinition
            {
                Id = "lcd_oil_press_amber",
                Name = "LCD OIL PRESS (Amber)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "ENG OIL PRESSURE:1",
                DefaultSimVarUnits = "psf"
            };
            // Engine RPM for engine 1 in "rpm" from GENERAL ENG RPM:1, whereas the N1 and N2
            // entries use percent.
            _icons["lcd_rpm_green"] = new IconDefinition
            {
                Id = "lcd_rpm_green",
                Name = "LCD RPM (Green)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "GENERAL ENG RPM:1",
                DefaultSimVarUnits = "rpm"
            };
            // Amber RPM, last of the fourteen entries under the LCD engine heading.
            _icons["lcd_rpm_amber"] = new IconDefinition
            {
                Id = "lcd_rpm_amber",
                Name = "LCD RPM (Amber)",
                Category = IconCategory.Engines,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "GENERAL ENG RPM:1",
                DefaultSimVarUnits = "rpm"
            };
            // LCD Fuel Systems (4)
            _icons["lcd_fuel_qty_green"] = new IconDefinition
            {
                Id = "lcd_fuel_qty_green",
                Name = "LCD FUEL QTY (Green)",
                Category = IconCategory.FuelSystems,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "FUEL TOTAL QUANTITY",
                DefaultSimVarUnits = "gallons"
            };
            // Amber total fuel in gallons on FUEL TOTAL QUANTITY, the same binding as
            // gauge_fuel_total_gal but filed under FuelSystems.
            _icons["lcd_fuel_qty_amber"] = new IconDefinition
            {
                Id = "lcd_fuel_qty_amber",
                Name = "LCD FUEL QTY (Amber)",
                Category = IconCategory.FuelSystems,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "FUEL TOTAL QUANTITY",
                DefaultSimVarUnits = "gallons"
            };
            // Left fuel on FUEL LEFT QUANTITY in gallons; compare gauge_fuel_left_gal, which reads
            // the left main tank variable.
            _icons["lcd_fuel_left_green"] = new IconDefinition
            {
                Id = "lcd_fuel_left_green",
                Name = "LCD FUEL L (Green)",
                Category = IconCategory.FuelSystems,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "FUEL LEFT QUANTITY",
                DefaultSimVarUnits = "gallons"
            };
            // Right fuel on FUEL RIGHT QUANTITY, matching the left entry's naming; no centre-tank
            // LCD entry is defined.
            _icons["lcd_fuel_right_green"] = new IconDefinition
            {
                Id = "lcd_fuel_right_green",
                Name = "LCD FUEL R (Green)",
                Category = IconCategory.FuelSystems,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "FUEL RIGHT QUANTITY",
                DefaultSimVarUnits = "gallons"
            };
            // LCD Airspeed / VSI / Weather (10)
            _icons["lcd_gs_cyan"] = new IconDefinition
            {
                Id = "lcd_gs_cyan",
                Name = "LCD GS (Cyan)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "GROUND VELOCITY",
                DefaultSimVarUnits = "knots"
            };
            // Green LCD GS with the same GROUND VELOCITY binding as the cyan entry above.
            _icons["lcd_gs_green"] = new IconDefinition
            {
                Id = "lcd_gs_green",
                Name = "LCD GS (Green)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "GROUND VELOCITY",
                DefaultSimVarUnits = "knots"
            };
            // LCD TAS on AIRSPEED TRUE in knots, in Miscellaneous rather than DigitalGauges where
            // gauge_airspeed_tas_cyan sits.
            _icons["lcd_tas_cyan"] = new IconDefinition
            {
                Id = "lcd_tas_cyan",
                Name = "LCD TAS (Cyan)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "AIRSPEED TRUE",
                DefaultSimVarUnits = "knots"
            };
            // "MACH#" is plain text in Name, while the id spells it "mach_num", keeping this
            // number readout apart from the lcd_mach_blue and lcd_mach_green mode keys.
            _icons["lcd_mach_num_cyan"] = new IconDefinition
            {
                Id = "lcd_mach_num_cyan",
                Name = "LCD MACH# (Cyan)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "AIRSPEED MACH",
                DefaultSimVarUnits = "mach"
            };
            // LCD VSI on VERTICAL SPEED in feet per minute.
            _icons["lcd_vsi_green"] = new IconDefinition
            {
                Id = "lcd_vsi_green",
                Name = "LCD VSI (Green)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "VERTICAL SPEED",
                DefaultSimVarUnits = "feet per minute"
            };
            // Amber VSI with the same binding as the green one.
            _icons["lcd_vsi_amber"] = new IconDefinition
            {
                Id = "lcd_vsi_amber",
                Name = "LCD VSI (Amber)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "VERTICAL SPEED",
                DefaultSimVarUnits = "feet per minute"
            };
            // LCD altitude on INDICATED ALTITUDE in feet, filed in Miscellaneous rather than
            // DigitalGauges.
            _icons["lcd_altitude_cyan"] = new IconDefinition
            {
                Id = "lcd_altitude_cyan",
                Name = "LCD ALTITUDE (Cyan)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "INDICATED ALTITUDE",
                DefaultSimVarUnits = "feet"
            };
            // LCD OAT from AMBIENT TEMPERATURE in celsius.
            _icons["lcd_oat_cyan"] = new IconDefinition
            {
                Id = "lcd_oat_cyan",
                Name = "LCD OAT (Cyan)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "AMBIENT TEMPERATURE",
                DefaultSimVarUnits = "celsius"
            };
            // LCD TAT from TOTAL AIR TEMPERATURE in celsius.
            _icons["lcd_tat_amber"] = new IconDefinition
            {
                Id = "lcd_tat_amber",
                Name = "LCD TAT (Amber)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "TOTAL AIR TEMPERATURE",
                DefaultSimVarUnits = "celsius"
            };
            // Wind in knots from AMBIENT WIND VELOCITY; only the speed is bound, and no entry in
            // the file binds a wind direction.
            _icons["lcd_wind_cyan"] = new IconDefinition
            {
                Id = "lcd_wind_cyan",
                Name = "LCD WIND (Cyan)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false,
                DefaultSimVar = "AMBIENT WIND VELOCITY",
                DefaultSimVarUnits = "knots"
            };
            // LCD Lighting (6)
            _icons["lcd_strobe_white"] = new IconDefinition
            {
                Id = "lcd_strobe_white",
                Name = "LCD STROBE (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT STROBE",
                DefaultSimVarUnits = "Bool"
            };
            // Amber LCD strobe; the LCD lighting group is Lighting, Rectangle, with a state
            // indicator and Bool units.
            _icons["lcd_strobe_amber"] = new IconDefinition
            {
                Id = "lcd_strobe_amber",
                Name = "LCD STROBE (Amber)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT STROBE",
                DefaultSimVarUnits = "Bool"
            };
            // LCD beacon in red on LIGHT BEACON.
            _icons["lcd_beacon_red"] = new IconDefinition
            {
                Id = "lcd_beacon_red",
                Name = "LCD BEACON (Red)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT BEACON",
                DefaultSimVarUnits = "Bool"
            };
            // Amber LCD beacon with the same binding as the red one.
            _icons["lcd_beacon_amber"] = new IconDefinition
            {
                Id = "lcd_beacon_amber",
                Name = "LCD BEACON (Amber)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT BEACON",
                DefaultSimVarUnits = "Bool"
            };
            // LCD nav lights; the id says "navlights" so it stays distinct from lcd_nav_blue and
            // lcd_nav_green, which are autopilot NAV mode entries.
            _icons["lcd_navlights_green"] = new IconDefinition
            {
                Id = "lcd_navlights_green",
                Name = "LCD NAV LTS (Green)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT NAV",
                DefaultSimVarUnits = "Bool"
            };
            // LCD landing light on LIGHT LANDING, last of the LCD lighting group; no LCD taxi
            // entry is defined.
            _icons["lcd_landing_white"] = new IconDefinition
            {
                Id = "lcd_landing_white",
                Name = "LCD LANDING (White)",
                Category = IconCategory.Lighting,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = true,
                DefaultSimVar = "LIGHT LANDING",
                DefaultSimVarUnits = "Bool"
            };


            // ================================================================
            // GENERIC ICONS & UTILITY PLACEHOLDERS
            // ================================================================
            
            // Generic Push Buttons - Full Lens (8)
            _icons["generic_push_red"] = new IconDefinition
            {
                Id = "generic_push_red",
                Name = "Generic Push Button (Red)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Green push button. Generic entries keep SupportsStateIndicator true but set both
            // default strings to empty strings where other entries name a variable and units.
            _icons["generic_push_green"] = new IconDefinition
            {
                Id = "generic_push_green",
                Name = "Generic Push Button (Green)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Blue push button; each generic family lists its eight colours in the same order:
            // red, green, blue, amber, white, cyan, magenta, yellow.
            _icons["generic_push_blue"] = new IconDefinition
            {
                Id = "generic_push_blue",
                Name = "Generic Push Button (Blue)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Amber push button, fourth of the eight colours in that order.
            _icons["generic_push_amber"] = new IconDefinition
            {
                Id = "generic_push_amber",
                Name = "Generic Push Button (Amber)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // White push button; keys follow generic_push_ plus colour, so a new colour means one
            // new key, Id and Name in that pattern.
            _icons["generic_push_white"] = new IconDefinition
            {
                Id = "generic_push_white",
                Name = "Generic Push Button (White)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Cyan push button; cyan appears in the generic families but in no elec_ or light_
            // entry.
            _icons["generic_push_cyan"] = new IconDefinition
            {
                Id = "generic_push_cyan",
                Name = "Generic Push Button (Cyan)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Magenta push button; outside the generic families, magenta appears only on heading,
            // LNAV, VNAV, course and LCD HDG entries.
            _icons["generic_push_magenta"] = new IconDefinition
            {
                Id = "generic_push_magenta",
                Name = "Generic Push Button (Magenta)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Yellow push button; yellow occurs only in the generic families and the yellow-cover
            // guarded military icon.
            _icons["generic_push_yellow"] = new IconDefinition
            {
                Id = "generic_push_yellow",
                Name = "Generic Push Button (Yellow)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };

            // Generic Vertical Rockers - Full Lens (8)
            _icons["generic_vrock_red"] = new IconDefinition
            {
                Id = "generic_vrock_red",
                Name = "Generic Vertical Rocker (Red)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Green vertical rocker; "vrock" in the key corresponds to "Vertical Rocker" in Name.
            _icons["generic_vrock_green"] = new IconDefinition
            {
                Id = "generic_vrock_green",
                Name = "Generic Vertical Rocker (Green)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Blue vertical rocker, Square with a state indicator like the push buttons.
            _icons["generic_vrock_blue"] = new IconDefinition
            {
                Id = "generic_vrock_blue",
                Name = "Generic Vertical Rocker (Blue)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Amber vertical rocker, fourth in the shared colour order.
            _icons["generic_vrock_amber"] = new IconDefinition
            {
                Id = "generic_vrock_amber",
                Name = "Generic Vertical Rocker (Amber)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // White vertical rocker with empty default strings, as in each generic entry.
            _icons["generic_vrock_white"] = new IconDefinition
            {
                Id = "generic_vrock_white",
                Name = "Generic Vertical Rocker (White)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Cyan vertical rocker in the Generic category.
            _icons["generic_vrock_cyan"] = new IconDefinition
            {
                Id = "generic_vrock_cyan",
                Name = "Generic Vertical Rocker (Cyan)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Magenta vertical rocker, seventh of the eight colours.
            _icons["generic_vrock_magenta"] = new IconDefinition
            {
                Id = "generic_vrock_magenta",
                Name = "Generic Vertical Rocker (Magenta)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Yellow vertical rocker, closing the eight counted in the heading.
            _icons["generic_vrock_yellow"] = new IconDefinition
            {
                Id = "generic_vrock_yellow",
                Name = "Generic Vertical Rocker (Yellow)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };

            // Generic Horizontal Rockers - Full Lens (8)
            _icons["generic_hrock_red"] = new IconDefinition
            {
                Id = "generic_hrock_red",
                Name = "Generic Horizontal Rocker (Red)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Green horizontal rocker; "hrock" in the key corresponds to "Horizontal Rocker" in
            // Name, and only that segment separates it from the vertical rocker keys.
            _icons["generic_hrock_green"] = new IconDefinition
            {
                Id = "generic_hrock_green",
                Name = "Generic Horizontal Rocker (Green)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Blue horizontal rocker, Square with a state indicator.
            _icons["generic_hrock_blue"] = new IconDefinition
            {
                Id = "generic_hrock_blue",
                Name = "Generic Horizontal Rocker (Blue)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Amber horizontal rocker, fourth in the shared colour order.
            _icons["generic_hrock_amber"] = new IconDefinition
            {
                Id = "generic_hrock_amber",
                Name = "Generic Horizontal Rocker (Amber)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // White horizontal rocker with empty default strings.
            _icons["generic_hrock_white"] = new IconDefinition
            {
                Id = "generic_hrock_white",
                Name = "Generic Horizontal Rocker (White)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Cyan horizontal rocker in the Generic category.
            _icons["generic_hrock_cyan"] = new IconDefinition
            {
                Id = "generic_hrock_cyan",
                Name = "Generic Horizontal Rocker (Cyan)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Magenta horizontal rocker, seventh of the eight colours.
            _icons["generic_hrock_magenta"] = new IconDefinition
            {
                Id = "generic_hrock_magenta",
                Name = "Generic Horizontal Rocker (Magenta)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Yellow horizontal rocker, closing this family of eight.
            _icons["generic_hrock_yellow"] = new IconDefinition
            {
                Id = "generic_hrock_yellow",
                Name = "Generic Horizontal Rocker (Yellow)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };

            // Generic Toggles - Full Lens (8)
            _icons["generic_toggle_red"] = new IconDefinition
            {
                Id = "generic_toggle_red",
                Name = "Generic Toggle Switch (Red)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Green toggle switch; "toggle" in the key corresponds to "Toggle Switch" in Name.
            _icons["generic_toggle_green"] = new IconDefinition
            {
                Id = "generic_toggle_green",
                Name = "Generic Toggle Switch (Green)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Blue toggle switch, Square with a state indicator.
            _icons["generic_toggle_blue"] = new IconDefinition
            {
                Id = "generic_toggle_blue",
                Name = "Generic Toggle Switch (Blue)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Amber toggle switch, fourth in the shared colour order.
            _icons["generic_toggle_amber"] = new IconDefinition
            {
                Id = "generic_toggle_amber",
                Name = "Generic Toggle Switch (Amber)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // White toggle switch with empty default strings.
            _icons["generic_toggle_white"] = new IconDefinition
            {
                Id = "generic_toggle_white",
                Name = "Generic Toggle Switch (White)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Cyan toggle switch in the Generic category.
            _icons["generic_toggle_cyan"] = new IconDefinition
            {
                Id = "generic_toggle_cyan",
                Name = "Generic Toggle Switch (Cyan)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Magenta toggle switch, seventh of the eight colours.
            _icons["generic_toggle_magenta"] = new IconDefinition
            {
                Id = "generic_toggle_magenta",
                Name = "Generic Toggle Switch (Magenta)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Yellow toggle switch, closing this family of eight.
            _icons["generic_toggle_yellow"] = new IconDefinition
            {
                Id = "generic_toggle_yellow",
                Name = "Generic Toggle Switch (Yellow)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };

            // Generic Indicator Lights - Full Lens (8)
            _icons["generic_light_red"] = new IconDefinition
            {
                Id = "generic_light_red",
                Name = "Generic Indicator Light (Red)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Green indicator light; although named a light, it shares the switch families'
            // settings, including the state indicator.
            _icons["generic_light_green"] = new IconDefinition
            {
                Id = "generic_light_green",
                Name = "Generic Indicator Light (Green)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Blue indicator light with empty default strings.
            _icons["generic_light_blue"] = new IconDefinition
            {
                Id = "generic_light_blue",
                Name = "Generic Indicator Light (Blue)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Amber indicator light, fourth in the shared colour order.
            _icons["generic_light_amber"] = new IconDefinition
            {
                Id = "generic_light_amber",
                Name = "Generic Indicator Light (Amber)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // White indicator light in the Generic category.
            _icons["generic_light_white"] = new IconDefinition
            {
                Id = "generic_light_white",
                Name = "Generic Indicator Light (White)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Cyan indicator light, Square with a state indicator.
            _icons["generic_light_cyan"] = new IconDefinition
            {
                Id = "generic_light_cyan",
                Name = "Generic Indicator Light (Cyan)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Magenta indicator light, seventh of the eight colours.
            _icons["generic_light_magenta"] = new IconDefinition
            {
                Id = "generic_light_magenta",
                Name = "Generic Indicator Light (Magenta)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Yellow indicator light, closing this family of eight.
            _icons["generic_light_yellow"] = new IconDefinition
            {
                Id = "generic_light_yellow",
                Name = "Generic Indicator Light (Yellow)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = true,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };

            // Generic Blank Display Panels (8)
            _icons["generic_display_red"] = new IconDefinition
            {
                Id = "generic_display_red",
                Name = "Generic Blank Display (Red)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Green blank display. Unlike the other generic families, the blank displays set
            // SupportsStateIndicator false while staying Square.
            _icons["generic_display_green"] = new IconDefinition
            {
                Id = "generic_display_green",
                Name = "Generic Blank Display (Green)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Blue blank display, no state indicator and empty default strings.
            _icons["generic_display_blue"] = new IconDefinition
            {
                Id = "generic_display_blue",
                Name = "Generic Blank Display (Blue)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Amber blank display, fourth in the shared colour order.
            _icons["generic_display_amber"] = new IconDefinition
            {
                Id = "generic_display_amber",
                Name = "Generic Blank Display (Amber)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // White blank display in the Generic category.
            _icons["generic_display_white"] = new IconDefinition
            {
                Id = "generic_display_white",
                Name = "Generic Blank Display (White)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Cyan blank display, Square without a state indicator.
            _icons["generic_display_cyan"] = new IconDefinition
            {
                Id = "generic_display_cyan",
                Name = "Generic Blank Display (Cyan)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Magenta blank display, seventh of the eight colours.
            _icons["generic_display_magenta"] = new IconDefinition
            {
                Id = "generic_display_magenta",
                Name = "Generic Blank Display (Magenta)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };
            // Yellow blank display, last of the literal generic entries.
            _icons["generic_display_yellow"] = new IconDefinition
            {
                Id = "generic_display_yellow",
                Name = "Generic Blank Display (Yellow)",
                Category = IconCategory.Generic,
                Shape = IconShape.Square,
                SupportsStateIndicator = false,
                DefaultSimVar = "",
                DefaultSimVarUnits = ""
            };

            // Legacy Blank LCD Displays with Segments (4)
            _icons["lcd_blank_green"] = new IconDefinition
            {
                Id = "lcd_blank_green",
                Name = "LCD BLANK (Green)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false
            };
            // Blue blank LCD. These blank LCD entries, unlike the other literal entries here,
            // never assign DefaultSimVar or DefaultSimVarUnits, so those two properties keep
            // IconDefinition's own initial values instead of the empty strings the generic entries
            // set.
            _icons["lcd_blank_blue"] = new IconDefinition
            {
                Id = "lcd_blank_blue",
                Name = "LCD BLANK (Blue)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false
            };
            // Amber blank LCD, Rectangle in Miscellaneous with no state indicator.
            _icons["lcd_blank_amber"] = new IconDefinition
            {
                Id = "lcd_blank_amber",
                Name = "LCD BLANK (Amber)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false
            };
            // White blank LCD, the fourth counted in the heading and the last literal definition
            // before the helper-registered families.
            _icons["lcd_blank_white"] = new IconDefinition
            {
                Id = "lcd_blank_white",
                Name = "LCD BLANK (White)",
                Category = IconCategory.Miscellaneous,
                Shape = IconShape.Rectangle,
                SupportsStateIndicator = false
            };

            // ================================================================
            // COMBAT / MILITARY - Fighter jet toggles & switches
            // ================================================================
            
            // Standalone combat icons
            RegisterCombatIcon("mil_toggle_white",     "Military Bat Toggle (White)");
            // Each combat call passes only an id and a display name; category, shape, indicator
            // flag and any default variable for these icons are left to RegisterCombatIcon.
            RegisterCombatIcon("mil_toggle_red",       "Military Bat Toggle (Red)");
            // Green bat toggle; ids in this group follow mil_ plus kind plus colour, and the key
            // is the first argument.
            RegisterCombatIcon("mil_toggle_green",     "Military Bat Toggle (Green)");
            // Amber bat toggle, fourth of the four toggle colours.
            RegisterCombatIcon("mil_toggle_amber",     "Military Bat Toggle (Amber)");
            // White lever-lock toggle; "leverlock" is the kind segment of the id.
            RegisterCombatIcon("mil_leverlock_white",  "Lever-Lock Toggle (White)");
            // Red lever-lock toggle, the second and last lever-lock colour.
            RegisterCombatIcon("mil_leverlock_red",    "Lever-Lock Toggle (Red)");
            // Red guarded switch; here the Name names the cover colour rather than giving it in
            // parentheses.
            RegisterCombatIcon("mil_guarded_red",      "Guarded Switch - Red Cover");
            // Yellow guarded switch, the only yellow icon outside the generic families.
            RegisterCombatIcon("mil_guarded_yellow",   "Guarded Switch - Yellow Cover");
            // Red military push button, first of four push colours.
            RegisterCombatIcon("mil_push_red",         "Military Push Button (Red)");
            // Green military push button.
            RegisterCombatIcon("mil_push_green",       "Military Push Button (Green)");
            // Amber military push button.
            RegisterCombatIcon("mil_push_amber",       "Military Push Button (Amber)");
            // White military push button, last of the four.
            RegisterCombatIcon("mil_push_white",       "Military Push Button (White)");
            // White rotary selector; "rotary" is the kind segment of the id.
            RegisterCombatIcon("mil_rotary_white",     "Military Rotary Selector (White)");
            // Amber rotary selector, the second rotary colour.
            RegisterCombatIcon("mil_rotary_amber",     "Military Rotary Selector (Amber)");
            // Red annunciator cap, first of four annunciator colours; the extra spaces in these
            // calls are only alignment.
            RegisterCombatIcon("mil_annunciator_red",  "Caution Annunciator Cap (Red)");
            // Amber annunciator cap.
            RegisterCombatIcon("mil_annunciator_amber","Caution Annunciator Cap (Amber)");
            // Green annunciator cap.
            RegisterCombatIcon("mil_annunciator_green","Caution Annunciator Cap (Green)");
            // White annunciator cap, last of the combat registrations.
            RegisterCombatIcon("mil_annunciator_white","Caution Annunciator Cap (White)");

            // Magneto key switches
            RegisterMagnetoIcon("mag_switch",      "Magneto Key Switch (MAGNETOS)");
            // Magneto calls, like the combat ones, pass only an id and a display name; the label
            // in parentheses in Name tells which magneto the key is for.
            RegisterMagnetoIcon("mag_switch_1",    "Magneto Key Switch (MAG 1)");
            // MAG 2 variant; its id ends in _2 just as the MAG 1 id ends in _1.
            RegisterMagnetoIcon("mag_switch_2",    "Magneto Key Switch (MAG 2)");
            // Left magneto variant, keyed mag_switch_left.
            RegisterMagnetoIcon("mag_switch_left", "Magneto Key Switch (L MAG)");
            // Right magneto variant, keyed mag_switch_right, last of the five magneto icons.
            RegisterMagnetoIcon("mag_switch_right",  "Magneto Key Switch (R MAG)");

            // 3-Position Switch Pack
            RegisterMultiPosIcon("pos3_toggle", "3-Position Bat Toggle",   3);
            // RegisterMultiPosIcon takes the position count as a separate third argument, 3 in
            // each call here, while the pos3_ prefix repeats that count in the key, so the two
            // must be kept in agreement by hand.
            RegisterMultiPosIcon("pos3_vrock",  "3-Position Rocker - Vertical",   3);
            // Horizontal three-position rocker, same count of 3 as its vertical sibling.
            RegisterMultiPosIcon("pos3_hrock",  "3-Position Rocker - Horizontal", 3);
            // Three-position rotary selector.
            RegisterMultiPosIcon("pos3_rotary", "3-Position Rotary Selector", 3);
            // Three-position slide switch, the last registration this method makes.
            RegisterMultiPosIcon("pos3_slide",  "3-Position Slide Switch",    3);
        }
    }
}
