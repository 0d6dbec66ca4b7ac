/*
 * Holds the fixed text labels for the values the autopilot and barometer panels can show, and
 * turns a label into a display group plus a short sub-key. ParseAddress does an exact,
 * case-sensitive string switch over the Addresses constants. GetAllAddresses lists the labels a
 * caller can enumerate. A label added to Addresses has no effect until it appears in both places;
 * anything unmatched comes back as Unknown with an empty sub-key.
 */
namespace HangarControl.Devices.WinWing;

using System.Collections.Generic;

public static class WinWingDisplayAddress
{
    /// <summary>
    /// Groups that ParseAddress returns. Barometer groups carry the numeric hpa/inhg values, the
    /// Mode groups carry the unit and mode toggles, and Unknown is the fallback for any label that
    /// no case matches.
    /// </summary>
    public enum DisplayType
    {
        FCU_Speed,
        FCU_Heading,
        FCU_Altitude,
        FCU_VSpeed,
        FCU_ModeIndicator,
        EFIS_Left_Barometer,
        EFIS_Right_Barometer,
        EFIS_Left_Mode,
        EFIS_Right_Mode,
        Brightness,
        Unknown
    }
    
    /// <summary>
    /// ParseAddress compares these strings verbatim. Spacing, the slash in On/Off and letter case
    /// must all match exactly, and changing a value here changes the string callers must send.
    /// </summary>
    public static class Addresses
    {
        // === FCU Speed Display ===
        public const string SpeedValue = "Speed Value";
        
        // === FCU Heading Display ===
        public const string HeadingValue = "Heading Value";
        
        // === FCU Altitude Display ===
        public const string AltitudeValue = "Altitude Value";
        
        // === FCU VSpeed Display ===
        public const string VSValue = "VS Value";
        /// <summary>
        /// VS Value and FPA Value both resolve to FCU_VSpeed with the same "value" sub-key.
        /// </summary>
        public const string FPAValue = "FPA Value";
        
        // === FCU Mode LED Indicators ===
        public const string MachValue = "Mach Value";
        /// <summary>
        /// All the On/Off, Dot and Dashes labels below resolve to FCU_ModeIndicator and differ only
        /// in sub-key; FPA Dashes On/Off yields "fpa", not a dashes key.
        /// </summary>
        public const string MachModeOnOff = "Mach Mode On/Off";
        public const string SpeedModeOnOff = "Speed Mode On/Off";
        public const string SpeedDot = "Speed Dot";
        public const string HeadingDashesOnOff = "Heading Dashes On/Off";
        public const string HeadingDot = "Heading Dot";
        public const string TRKValue = "TRK Value";
        public const string TRKModeOnOff = "TRK Mode On/Off";
        public const string AltitudeDot = "Altitude Dot";
        public const string VSDashesOnOff = "VS Dashes On/Off";
        public const string FPADashesOnOff = "FPA Dashes On/Off";
        /// <summary>
        /// No arm of ParseAddress matches this label, so it parses as Unknown, and GetAllAddresses
        /// leaves it out.
        /// </summary>
        public const string LCDTestOnOff = "LCD Test On/Off";
        
        // === Brightness ===
        public const string LCDBacklightPercentage = "LCD Backlight Percentage";
        public const string LEDPercentage = "LED Percentage";
        
        // === EFIS Left Barometer ===
        public const string HPaValueLeft = "hPa Value Left";
        /// <summary>
        /// The hPa and inHg value labels share EFIS_Left_Barometer and are told apart only by the
        /// hpa/inhg sub-key; the mode labels go to the separate EFIS_Left_Mode group.
        /// </summary>
        public const string InHgValueLeft = "inHg Value Left";
        public const string InHgModeOnOffLeft = "inHg Mode On/Off Left";
        public const string STDModeOnOffLeft = "STD Mode On/Off Left";
        public const string QFEModeOnOffLeft = "QFE Mode On/Off Left";
        
        // === EFIS Right Barometer ===
        public const string HPaValueRight = "hPa Value Right";
        public const string InHgValueRight = "inHg Value Right";
        public const string InHgModeOnOffRight = "inHg Mode On/Off Right";
        public const string STDModeOnOffRight = "STD Mode On/Off Right";
        public const string QFEModeOnOffRight = "QFE Mode On/Off Right";
    }
    
    /// <summary>
    /// Several labels give the same tuple: Speed Value and Mach Value both give (FCU_Speed,
    /// "value"), and so do Heading/TRK and VS/FPA within their groups. A caller therefore cannot
    /// tell those labels apart from the result alone.
    /// </summary>
    public static (DisplayType type, string subAddress) ParseAddress(string address)
    {
        // A null address matches no constant pattern and falls through to the discard arm, so it
        // returns (Unknown, "") rather than throwing.
        return address switch
        {
            Addresses.SpeedValue => (DisplayType.FCU_Speed, "value"),
            Addresses.MachValue => (DisplayType.FCU_Speed, "value"),
            Addresses.HeadingValue => (DisplayType.FCU_Heading, "value"),
            Addresses.TRKValue => (DisplayType.FCU_Heading, "value"),
            Addresses.AltitudeValue => (DisplayType.FCU_Altitude, "value"),
            Addresses.VSValue => (DisplayType.FCU_VSpeed, "value"),
            Addresses.FPAValue => (DisplayType.FCU_VSpeed, "value"),
            
            Addresses.MachModeOnOff => (DisplayType.FCU_ModeIndicator, "mach"),
            Addresses.SpeedModeOnOff => (DisplayType.FCU_ModeIndicator, "spd"),
            Addresses.SpeedDot => (DisplayType.FCU_ModeIndicator, "spd_managed"),
            Addresses.HeadingDot => (DisplayType.FCU_ModeIndicator, "hdg_managed"),
            Addresses.HeadingDashesOnOff => (DisplayType.FCU_ModeIndicator, "hdg_dashes"),
            Addresses.TRKModeOnOff => (DisplayType.FCU_ModeIndicator, "trk"),
            Addresses.AltitudeDot => (DisplayType.FCU_ModeIndicator, "alt_managed"),
            Addresses.VSDashesOnOff => (DisplayType.FCU_ModeIndicator, "vs_dashes"),
            Addresses.FPADashesOnOff => (DisplayType.FCU_ModeIndicator, "fpa"),
            
            Addresses.HPaValueLeft => (DisplayType.EFIS_Left_Barometer, "hpa"),
            Addresses.InHgValueLeft => (DisplayType.EFIS_Left_Barometer, "inhg"),
            Addresses.InHgModeOnOffLeft => (DisplayType.EFIS_Left_Mode, "inhg"),
            Addresses.STDModeOnOffLeft => (DisplayType.EFIS_Left_Mode, "std"),
            Addresses.QFEModeOnOffLeft => (DisplayType.EFIS_Left_Mode, "qfe"),
            
            Addresses.HPaValueRight => (DisplayType.EFIS_Right_Barometer, "hpa"),
            Addresses.InHgValueRight => (DisplayType.EFIS_Right_Barometer, "inhg"),
            Addresses.InHgModeOnOffRight => (DisplayType.EFIS_Right_Mode, "inhg"),
            Addresses.STDModeOnOffRight => (DisplayType.EFIS_Right_Mode, "std"),
            Addresses.QFEModeOnOffRight => (DisplayType.EFIS_Right_Mode, "qfe"),
            
            Addresses.LCDBacklightPercentage => (DisplayType.Brightness, "display"),
            Addresses.LEDPercentage => (DisplayType.Brightness, "buttons"),
            
            _ => (DisplayType.Unknown, "")
        };
    }
    
    /// <summary>
    /// Builds a new list on every call, so callers may change it freely. It holds all 28 labels
    /// ParseAddress recognises, in the same order as the switch.
    /// </summary>
    public static List<string> GetAllAddresses()
    {
        return
        [
            Addresses.SpeedValue,
            Addresses.MachValue,
            Addresses.HeadingValue,
            Addresses.TRKValue,
            Addresses.AltitudeValue,
            Addresses.VSValue,
            Addresses.FPAValue,
            Addresses.MachModeOnOff,
            Addresses.SpeedModeOnOff,
            Addresses.SpeedDot,
            Addresses.HeadingDot,
            Addresses.HeadingDashesOnOff,
            Addresses.TRKModeOnOff,
            Addresses.AltitudeDot,
            Addresses.VSDashesOnOff,
            Addresses.FPADashesOnOff,
            Addresses.HPaValueLeft,
            Addresses.InHgValueLeft,
            Addresses.InHgModeOnOffLeft,
            Addresses.STDModeOnOffLeft,
            Addresses.QFEModeOnOffLeft,
            Addresses.HPaValueRight,
            Addresses.InHgValueRight,
            Addresses.InHgModeOnOffRight,
            Addresses.STDModeOnOffRight,
            Addresses.QFEModeOnOffRight,
            Addresses.LCDBacklightPercentage,
            Addresses.LEDPercentage,
        ];
    }
}
