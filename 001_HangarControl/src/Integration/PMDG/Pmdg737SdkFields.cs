/*
 * Describes a fixed 916-byte block of cockpit state as a table of named fields, and reads values
 * out of such a block by name. Each field has a byte offset, an element kind, an element count and
 * a note. A case-insensitive index, built once from the table, backs TryResolve, which turns a
 * user-written name into a table entry plus a zero-based element index. TryRead uses that result
 * to pull one number, or a whole zero-terminated string, from a raw byte array. PickNames goes the
 * other way: it lists for a field the names that TryResolve accepts, and IsField is a yes/no form
 * of TryResolve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace HangarControl.Integration.PMDG;

/// <summary>
/// Holds no mutable state. The table and the name index are filled once when the type initialises
/// and are only read afterwards.
/// </summary>
public static class Pmdg737SdkFields
{
    /// <summary>
    /// Minimum buffer length that TryRead demands. Every table entry ends below it, and the highest
    /// byte used is 658 (GroundConnAvailable), so bytes past that are never read here.
    /// </summary>
    public const int DataSize = 916;

    /// <summary>
    /// Arguments are, in order, name, starting byte offset, element kind, element count and a
    /// free-text note. For Text the count is the maximum byte length, and TryRead stops earlier at
    /// a zero byte. For other kinds it is the number of consecutive elements; for example,
    /// ELEC_BusPowered spans 16 one-byte flags at 182..197. Offsets rise through the list, and gaps
    /// such as 77..79 before offset 80 keep every 4-byte value on a multiple of 4 and every 2-byte
    /// value even. Offset plus count times element size must stay below DataSize, or TryRead
    /// indexes past the buffer and throws.
    /// </summary>
    public static readonly IReadOnlyList<PmdgField> All = new PmdgField[]
    {
        new("IRS_DisplaySelector", 0, PmdgFieldKind.U8, 1, "Positions 0..4"),
        new("IRS_SysDisplay_R", 1, PmdgFieldKind.Bool, 1, "false: L true: R"),
        new("IRS_annunGPS", 2, PmdgFieldKind.Bool, 1, ""),
        new("IRS_annunALIGN", 3, PmdgFieldKind.Bool, 2, ""),
        new("IRS_annunON_DC", 5, PmdgFieldKind.Bool, 2, ""),
        new("IRS_annunFAULT", 7, PmdgFieldKind.Bool, 2, ""),
        new("IRS_annunDC_FAIL", 9, PmdgFieldKind.Bool, 2, ""),
        new("IRS_ModeSelector", 11, PmdgFieldKind.U8, 2, "0: OFF 1: ALIGN 2: NAV 3: ATT"),
        new("IRS_aligned", 13, PmdgFieldKind.Bool, 1, "at least one IRU is aligned"),
        new("IRS_DisplayLeft", 14, PmdgFieldKind.Text, 7, "Left display string, zero terminated"),
        new("IRS_DisplayRight", 21, PmdgFieldKind.Text, 8, "Right display string, zero terminated"),
        new("IRS_DisplayShowsDots", 29, PmdgFieldKind.Bool, 1, "True if the degrees and decimal dot symbols are shown on the IRS display"),
        new("AFS_AutothrottleServosConnected", 30, PmdgFieldKind.Bool, 1, "True if the autothrottle system is driving the thrust levers"),
        new("AFS_ControlsPitch", 31, PmdgFieldKind.Bool, 1, "The autoflight system is actively controlling pitch"),
        new("AFS_ControlsRoll", 32, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunPSEU", 33, PmdgFieldKind.Bool, 1, ""),
        new("COMM_ServiceInterphoneSw", 34, PmdgFieldKind.Bool, 1, ""),
        new("LTS_DomeWhiteSw", 35, PmdgFieldKind.U8, 1, "0: DIM 1: OFF 2: BRIGHT"),
        new("ENG_EECSwitch", 36, PmdgFieldKind.Bool, 2, ""),
        new("ENG_annunREVERSER", 38, PmdgFieldKind.Bool, 2, ""),
        new("ENG_annunENGINE_CONTROL", 40, PmdgFieldKind.Bool, 2, ""),
        new("ENG_annunALTN", 42, PmdgFieldKind.Bool, 2, ""),
        new("ENG_StartValve", 44, PmdgFieldKind.Bool, 2, "true: valve open"),
        new("OXY_Needle", 46, PmdgFieldKind.U8, 1, "Position 0...240"),
        new("OXY_SwNormal", 47, PmdgFieldKind.Bool, 1, "true: NORMAL false: ON"),
        new("OXY_annunPASS_OXY_ON", 48, PmdgFieldKind.Bool, 1, ""),
        new("GEAR_annunOvhdLEFT", 49, PmdgFieldKind.Bool, 1, ""),
        new("GEAR_annunOvhdNOSE", 50, PmdgFieldKind.Bool, 1, ""),
        new("GEAR_annunOvhdRIGHT", 51, PmdgFieldKind.Bool, 1, ""),
        new("FLTREC_SwNormal", 52, PmdgFieldKind.Bool, 1, "true: NORMAL false: TEST"),
        new("FLTREC_annunOFF", 53, PmdgFieldKind.Bool, 1, ""),
        new("CVR_annunTEST", 54, PmdgFieldKind.Bool, 1, "CVR TEST indicator"),
        new("FCTL_FltControl_Sw", 55, PmdgFieldKind.U8, 2, "0: STBY/RUD 1: OFF 2: ON"),
        new("FCTL_Spoiler_Sw", 57, PmdgFieldKind.Bool, 2, "true: ON false: OFF"),
        new("FCTL_YawDamper_Sw", 59, PmdgFieldKind.Bool, 1, ""),
        new("FCTL_AltnFlaps_Sw_ARM", 60, PmdgFieldKind.Bool, 1, "true: ARM false: OFF"),
        new("FCTL_AltnFlaps_Control_Sw", 61, PmdgFieldKind.U8, 1, "0: UP 1: OFF 2: DOWN"),
        new("FCTL_annunFC_LOW_PRESSURE", 62, PmdgFieldKind.Bool, 2, "FLT CONTROL"),
        new("FCTL_annunYAW_DAMPER", 64, PmdgFieldKind.Bool, 1, ""),
        new("FCTL_annunLOW_QUANTITY", 65, PmdgFieldKind.Bool, 1, ""),
        new("FCTL_annunLOW_PRESSURE", 66, PmdgFieldKind.Bool, 1, ""),
        new("FCTL_annunLOW_STBY_RUD_ON", 67, PmdgFieldKind.Bool, 1, ""),
        new("FCTL_annunFEEL_DIFF_PRESS", 68, PmdgFieldKind.Bool, 1, ""),
        new("FCTL_annunSPEED_TRIM_FAIL", 69, PmdgFieldKind.Bool, 1, ""),
        new("FCTL_annunMACH_TRIM_FAIL", 70, PmdgFieldKind.Bool, 1, ""),
        new("FCTL_annunAUTO_SLAT_FAIL", 71, PmdgFieldKind.Bool, 1, ""),
        new("NAVDIS_VHFNavSelector", 72, PmdgFieldKind.U8, 1, "0: BOTH ON 1 1: NORMAL 2: BOTH ON 2"),
        new("NAVDIS_IRSSelector", 73, PmdgFieldKind.U8, 1, "0: BOTH ON L 1: NORMAL 2: BOTH ON R"),
        new("NAVDIS_FMCSelector", 74, PmdgFieldKind.U8, 1, "0: BOTH ON L 1: NORMAL 2: BOTH ON R"),
        new("NAVDIS_SourceSelector", 75, PmdgFieldKind.U8, 1, "0: ALL ON 1 1: AUTO 2: ALL ON 2"),
        new("NAVDIS_ControlPaneSelector", 76, PmdgFieldKind.U8, 1, "0: BOTH ON 1 1: NORMAL 2: BOTH ON 2"),
        new("ADF_StandbyFrequency", 80, PmdgFieldKind.U32, 1, "Standby frequency multiplied by 10"),
        new("FUEL_FuelTempNeedle", 84, PmdgFieldKind.F32, 1, "Value"),
        new("FUEL_CrossFeedSw", 88, PmdgFieldKind.Bool, 1, ""),
        new("FUEL_PumpFwdSw", 89, PmdgFieldKind.Bool, 2, "left fwd / right fwd"),
        new("FUEL_PumpAftSw", 91, PmdgFieldKind.Bool, 2, "left aft / right aft"),
        new("FUEL_PumpCtrSw", 93, PmdgFieldKind.Bool, 2, "ctr left / ctr right"),
        new("FUEL_AuxFwd", 95, PmdgFieldKind.Bool, 2, "aux fwd A and aux fwd B"),
        new("FUEL_AuxAft", 97, PmdgFieldKind.Bool, 2, "aux aft A and aux aft B"),
        new("FUEL_FWDBleed", 99, PmdgFieldKind.Bool, 1, ""),
        new("FUEL_AFTBleed", 100, PmdgFieldKind.Bool, 1, ""),
        new("FUEL_GNDXfr", 101, PmdgFieldKind.Bool, 1, ""),
        new("FUEL_annunENG_VALVE_CLOSED", 102, PmdgFieldKind.U8, 2, "0: Closed 1: Open 2: In transit (bright)"),
        new("FUEL_annunSPAR_VALVE_CLOSED", 104, PmdgFieldKind.U8, 2, "0: Closed 1: Open 2: In transit (bright)"),
        new("FUEL_annunFILTER_BYPASS", 106, PmdgFieldKind.Bool, 2, ""),
        new("FUEL_annunXFEED_VALVE_OPEN", 108, PmdgFieldKind.U8, 1, "0: Closed 1: Open 2: In transit (dim)"),
        new("FUEL_annunLOWPRESS_Fwd", 109, PmdgFieldKind.Bool, 2, ""),
        new("FUEL_annunLOWPRESS_Aft", 111, PmdgFieldKind.Bool, 2, ""),
        new("FUEL_annunLOWPRESS_Ctr", 113, PmdgFieldKind.Bool, 2, ""),
        new("FUEL_QtyCenter", 116, PmdgFieldKind.F32, 1, "LBS"),
        new("FUEL_QtyLeft", 120, PmdgFieldKind.F32, 1, "LBS"),
        new("FUEL_QtyRight", 124, PmdgFieldKind.F32, 1, "LBS"),
        new("ELEC_annunBAT_DISCHARGE", 128, PmdgFieldKind.Bool, 1, ""),
        new("ELEC_annunTR_UNIT", 129, PmdgFieldKind.Bool, 1, ""),
        new("ELEC_annunELEC", 130, PmdgFieldKind.Bool, 1, ""),
        new("ELEC_DCMeterSelector", 131, PmdgFieldKind.U8, 1, "0: STBY PWR 1: BAT BUS ... 7: TEST"),
        new("ELEC_ACMeterSelector", 132, PmdgFieldKind.U8, 1, "0: STBY PWR 1: GND PWR ... 6: TEST"),
        new("ELEC_BatSelector", 133, PmdgFieldKind.U8, 1, "0: OFF 1: BAT 2: ON"),
        new("ELEC_CabUtilSw", 134, PmdgFieldKind.Bool, 1, ""),
        new("ELEC_IFEPassSeatSw", 135, PmdgFieldKind.Bool, 1, ""),
        new("ELEC_annunDRIVE", 136, PmdgFieldKind.Bool, 2, ""),
        new("ELEC_annunSTANDBY_POWER_OFF", 138, PmdgFieldKind.Bool, 1, ""),
        new("ELEC_IDGDisconnectSw", 139, PmdgFieldKind.Bool, 2, ""),
        new("ELEC_StandbyPowerSelector", 141, PmdgFieldKind.U8, 1, "0: BAT 1: OFF 2: AUTO"),
        new("ELEC_annunGRD_POWER_AVAILABLE", 142, PmdgFieldKind.Bool, 1, ""),
        new("ELEC_GrdPwrSw", 143, PmdgFieldKind.Bool, 1, ""),
        new("ELEC_BusTransSw_AUTO", 144, PmdgFieldKind.Bool, 1, ""),
        new("ELEC_GenSw", 145, PmdgFieldKind.Bool, 2, ""),
        new("ELEC_APUGenSw", 147, PmdgFieldKind.Bool, 2, ""),
        new("ELEC_annunTRANSFER_BUS_OFF", 149, PmdgFieldKind.Bool, 2, ""),
        new("ELEC_annunSOURCE_OFF", 151, PmdgFieldKind.Bool, 2, ""),
        new("ELEC_annunGEN_BUS_OFF", 153, PmdgFieldKind.Bool, 2, ""),
        new("ELEC_annunAPU_GEN_OFF_BUS", 155, PmdgFieldKind.Bool, 1, ""),
        new("ELEC_MeterDisplayTop", 156, PmdgFieldKind.Text, 13, "Top line of the display: 3 groups of 4 digits (or symbols) + terminating zero"),
        new("ELEC_MeterDisplayBottom", 169, PmdgFieldKind.Text, 13, "Bottom line of the display"),
        new("ELEC_BusPowered", 182, PmdgFieldKind.Bool, 16, "True if the corresponding bus is powered:; DC HOT BATT 0; DC HOT BATT SWITCHED 1; DC BATT BUS 2; DC STANDBY BUS 3; DC BUS 1 4; DC BUS 2 5; DC GROUND SVC 6; AC TRANSFER 1 7; AC TRANSFER 2 8; AC GROUND SVC 1 9; AC GROUND SVC 2 10; AC MAIN 1 11; AC MAIN 2 12; AC GALLEY 1 13; AC GALLEY 2 14; AC STANDBY 15"),
        new("APU_EGTNeedle", 200, PmdgFieldKind.F32, 1, "Value"),
        new("APU_annunMAINT", 204, PmdgFieldKind.Bool, 1, ""),
        new("APU_annunLOW_OIL_PRESSURE", 205, PmdgFieldKind.Bool, 1, ""),
        new("APU_annunFAULT", 206, PmdgFieldKind.Bool, 1, ""),
        new("APU_annunOVERSPEED", 207, PmdgFieldKind.Bool, 1, ""),
        new("OH_WiperLSelector", 208, PmdgFieldKind.U8, 1, "0: PARK 1: INT 2: LOW 3:HIGH"),
        new("OH_WiperRSelector", 209, PmdgFieldKind.U8, 1, "0: PARK 1: INT 2: LOW 3:HIGH"),
        new("LTS_CircuitBreakerKnob", 210, PmdgFieldKind.U8, 1, "Position 0...150"),
        new("LTS_OvereadPanelKnob", 211, PmdgFieldKind.U8, 1, "Position 0...150"),
        new("AIR_EquipCoolingSupplyNORM", 212, PmdgFieldKind.Bool, 1, ""),
        new("AIR_EquipCoolingExhaustNORM", 213, PmdgFieldKind.Bool, 1, ""),
        new("AIR_annunEquipCoolingSupplyOFF", 214, PmdgFieldKind.Bool, 1, ""),
        new("AIR_annunEquipCoolingExhaustOFF", 215, PmdgFieldKind.Bool, 1, ""),
        new("LTS_annunEmerNOT_ARMED", 216, PmdgFieldKind.Bool, 1, ""),
        new("LTS_EmerExitSelector", 217, PmdgFieldKind.U8, 1, "0: OFF 1: ARMED 2: ON"),
        new("COMM_NoSmokingSelector", 218, PmdgFieldKind.U8, 1, "0: OFF 1: AUTO 2: ON"),
        new("COMM_FastenBeltsSelector", 219, PmdgFieldKind.U8, 1, "0: OFF 1: AUTO 2: ON"),
        new("COMM_annunCALL", 220, PmdgFieldKind.Bool, 1, ""),
        new("COMM_annunPA_IN_USE", 221, PmdgFieldKind.Bool, 1, ""),
        new("ICE_annunOVERHEAT", 222, PmdgFieldKind.Bool, 4, ""),
        new("ICE_annunON", 226, PmdgFieldKind.Bool, 4, ""),
        new("ICE_WindowHeatSw", 230, PmdgFieldKind.Bool, 4, ""),
        new("ICE_annunCAPT_PITOT", 234, PmdgFieldKind.Bool, 1, ""),
        new("ICE_annunL_ELEV_PITOT", 235, PmdgFieldKind.Bool, 1, ""),
        new("ICE_annunL_ALPHA_VANE", 236, PmdgFieldKind.Bool, 1, ""),
        new("ICE_annunL_TEMP_PROBE", 237, PmdgFieldKind.Bool, 1, ""),
        new("ICE_annunFO_PITOT", 238, PmdgFieldKind.Bool, 1, ""),
        new("ICE_annunR_ELEV_PITOT", 239, PmdgFieldKind.Bool, 1, ""),
        new("ICE_annunR_ALPHA_VANE", 240, PmdgFieldKind.Bool, 1, ""),
        new("ICE_annunAUX_PITOT", 241, PmdgFieldKind.Bool, 1, ""),
        new("ICE_ProbeHeatSw", 242, PmdgFieldKind.Bool, 2, ""),
        new("ICE_annunVALVE_OPEN", 244, PmdgFieldKind.Bool, 2, ""),
        new("ICE_annunCOWL_ANTI_ICE", 246, PmdgFieldKind.Bool, 2, ""),
        new("ICE_annunCOWL_VALVE_OPEN", 248, PmdgFieldKind.Bool, 2, ""),
        new("ICE_WingAntiIceSw", 250, PmdgFieldKind.Bool, 1, ""),
        new("ICE_EngAntiIceSw", 251, PmdgFieldKind.Bool, 2, ""),
        new("ICE_WindowHeatTestSw", 256, PmdgFieldKind.I32, 1, "0: OVHT 1: Neutral 2: PWR TEST"),
        new("HYD_annunLOW_PRESS_eng", 260, PmdgFieldKind.Bool, 2, ""),
        new("HYD_annunLOW_PRESS_elec", 262, PmdgFieldKind.Bool, 2, ""),
        new("HYD_annunOVERHEAT_elec", 264, PmdgFieldKind.Bool, 2, ""),
        new("HYD_PumpSw_eng", 266, PmdgFieldKind.Bool, 2, ""),
        new("HYD_PumpSw_elec", 268, PmdgFieldKind.Bool, 2, ""),
        new("AIR_TempSourceSelector", 270, PmdgFieldKind.U8, 1, "Positions 0..6"),
        new("AIR_TrimAirSwitch", 271, PmdgFieldKind.Bool, 1, ""),
        new("AIR_annunZoneTemp", 272, PmdgFieldKind.Bool, 3, ""),
        new("AIR_annunDualBleed", 275, PmdgFieldKind.Bool, 1, ""),
        new("AIR_annunRamDoorL", 276, PmdgFieldKind.Bool, 1, ""),
        new("AIR_annunRamDoorR", 277, PmdgFieldKind.Bool, 1, ""),
        new("AIR_RecircFanSwitch", 278, PmdgFieldKind.Bool, 2, ""),
        new("AIR_PackSwitch", 280, PmdgFieldKind.U8, 2, "0=OFF 1=AUTO 2=HIGH"),
        new("AIR_BleedAirSwitch", 282, PmdgFieldKind.Bool, 2, ""),
        new("AIR_APUBleedAirSwitch", 284, PmdgFieldKind.Bool, 1, ""),
        new("AIR_IsolationValveSwitch", 285, PmdgFieldKind.U8, 1, "0=CLOSE 1=AUTO 2=OPEN"),
        new("AIR_annunPackTripOff", 286, PmdgFieldKind.Bool, 2, ""),
        new("AIR_annunWingBodyOverheat", 288, PmdgFieldKind.Bool, 2, ""),
        new("AIR_annunBleedTripOff", 290, PmdgFieldKind.Bool, 2, ""),
        new("AIR_annunAUTO_FAIL", 292, PmdgFieldKind.Bool, 1, ""),
        new("AIR_annunOFFSCHED_DESCENT", 293, PmdgFieldKind.Bool, 1, ""),
        new("AIR_annunALTN", 294, PmdgFieldKind.Bool, 1, ""),
        new("AIR_annunMANUAL", 295, PmdgFieldKind.Bool, 1, ""),
        new("AIR_DuctPress", 296, PmdgFieldKind.F32, 2, "PSI"),
        new("AIR_DuctPressNeedle", 304, PmdgFieldKind.F32, 2, "Value - PSI"),
        new("AIR_CabinAltNeedle", 312, PmdgFieldKind.F32, 1, "Value - ft"),
        new("AIR_CabinDPNeedle", 316, PmdgFieldKind.F32, 1, "Value - PSI"),
        new("AIR_CabinVSNeedle", 320, PmdgFieldKind.F32, 1, "Value - ft/min"),
        new("AIR_CabinValveNeedle", 324, PmdgFieldKind.F32, 1, "Value - 0 (closed) .. 1 (open)"),
        new("AIR_TemperatureNeedle", 328, PmdgFieldKind.F32, 1, "Value - degrees C"),
        new("AIR_DisplayFltAlt", 332, PmdgFieldKind.Text, 6, "Pressurization system FLT ALT window, zero terminated, can be blank or show dashes or show test pattern"),
        new("AIR_DisplayLandAlt", 338, PmdgFieldKind.Text, 6, "Pressurization system LAND ALT window, zero terminated, can be blank or show dashes or show test pattern"),
        new("DOOR_annunFWD_ENTRY", 344, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunFWD_SERVICE", 345, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunAIRSTAIR", 346, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunLEFT_FWD_OVERWING", 347, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunRIGHT_FWD_OVERWING", 348, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunFWD_CARGO", 349, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunEQUIP", 350, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunLEFT_AFT_OVERWING", 351, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunRIGHT_AFT_OVERWING", 352, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunAFT_CARGO", 353, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunAFT_ENTRY", 354, PmdgFieldKind.Bool, 1, ""),
        new("DOOR_annunAFT_SERVICE", 355, PmdgFieldKind.Bool, 1, ""),
        new("AIR_FltAltWindow", 356, PmdgFieldKind.U32, 1, "WARNING obsolete - use AIR_DisplayFltAlt instead"),
        new("AIR_LandAltWindow", 360, PmdgFieldKind.U32, 1, "WARNING obsolete - use AIR_DisplayLandAlt instead"),
        new("AIR_OutflowValveSwitch", 364, PmdgFieldKind.U32, 1, "0=CLOSE 1=NEUTRAL 2=OPEN"),
        new("AIR_PressurizationModeSelector", 368, PmdgFieldKind.U32, 1, "0=AUTO 1=ALTN 2=MAN"),
        new("LTS_LandingLtRetractableSw", 372, PmdgFieldKind.U8, 2, "0: RETRACT 1: EXTEND 2: ON"),
        new("LTS_LandingLtFixedSw", 374, PmdgFieldKind.Bool, 2, ""),
        new("LTS_RunwayTurnoffSw", 376, PmdgFieldKind.Bool, 2, ""),
        new("LTS_TaxiSw", 378, PmdgFieldKind.Bool, 1, ""),
        new("APU_Selector", 379, PmdgFieldKind.U8, 1, "0: OFF 1: ON 2: START"),
        new("ENG_StartSelector", 380, PmdgFieldKind.U8, 2, "0: GRD 1: OFF 2: CONT 3: FLT"),
        new("ENG_IgnitionSelector", 382, PmdgFieldKind.U8, 1, "0: IGN L 1: BOTH 2: IGN R"),
        new("LTS_LogoSw", 383, PmdgFieldKind.Bool, 1, ""),
        new("LTS_PositionSw", 384, PmdgFieldKind.U8, 1, "0: STEADY 1: OFF 2: STROBE&STEADY"),
        new("LTS_AntiCollisionSw", 385, PmdgFieldKind.Bool, 1, ""),
        new("LTS_WingSw", 386, PmdgFieldKind.Bool, 1, ""),
        new("LTS_WheelWellSw", 387, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunFIRE_WARN", 388, PmdgFieldKind.Bool, 2, ""),
        new("WARN_annunMASTER_CAUTION", 390, PmdgFieldKind.Bool, 2, ""),
        new("WARN_annunFLT_CONT", 392, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunIRS", 393, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunFUEL", 394, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunELEC", 395, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunAPU", 396, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunOVHT_DET", 397, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunANTI_ICE", 398, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunHYD", 399, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunDOORS", 400, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunENG", 401, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunOVERHEAD", 402, PmdgFieldKind.Bool, 1, ""),
        new("WARN_annunAIR_COND", 403, PmdgFieldKind.Bool, 1, ""),
        new("EFIS_MinsSelBARO", 404, PmdgFieldKind.Bool, 2, ""),
        new("EFIS_BaroSelHPA", 406, PmdgFieldKind.Bool, 2, ""),
        new("EFIS_VORADFSel1", 408, PmdgFieldKind.U8, 2, "0: VOR 1: OFF 2: ADF"),
        new("EFIS_VORADFSel2", 410, PmdgFieldKind.U8, 2, "0: VOR 1: OFF 2: ADF"),
        new("EFIS_ModeSel", 412, PmdgFieldKind.U8, 2, "0: APP 1: VOR 2: MAP 3: PLAn"),
        new("EFIS_RangeSel", 414, PmdgFieldKind.U8, 2, "0: 5 ... 7: 640"),
        new("MCP_Course", 416, PmdgFieldKind.U16, 2, ""),
        new("MCP_IASMach", 420, PmdgFieldKind.F32, 1, "Mach if < 10.0"),
        new("MCP_IASBlank", 424, PmdgFieldKind.Bool, 1, ""),
        new("MCP_IASOverspeedFlash", 425, PmdgFieldKind.Bool, 1, ""),
        new("MCP_IASUnderspeedFlash", 426, PmdgFieldKind.Bool, 1, ""),
        new("MCP_Heading", 428, PmdgFieldKind.U16, 1, ""),
        new("MCP_Altitude", 430, PmdgFieldKind.U16, 1, ""),
        new("MCP_VertSpeed", 432, PmdgFieldKind.I16, 1, ""),
        new("MCP_VertSpeedBlank", 434, PmdgFieldKind.Bool, 1, ""),
        new("MCP_FDSw", 435, PmdgFieldKind.Bool, 2, ""),
        new("MCP_ATArmSw", 437, PmdgFieldKind.Bool, 1, ""),
        new("MCP_BankLimitSel", 438, PmdgFieldKind.U8, 1, "0: 10 ... 4: 30"),
        new("MCP_DisengageBar", 439, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunFD", 440, PmdgFieldKind.Bool, 2, ""),
        new("MCP_annunATArm", 442, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunN1", 443, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunSPEED", 444, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunVNAV", 445, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunLVL_CHG", 446, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunHDG_SEL", 447, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunLNAV", 448, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunVOR_LOC", 449, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunAPP", 450, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunALT_HOLD", 451, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunVS", 452, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunCMD_A", 453, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunCWS_A", 454, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunCMD_B", 455, PmdgFieldKind.Bool, 1, ""),
        new("MCP_annunCWS_B", 456, PmdgFieldKind.Bool, 1, ""),
        new("MCP_indication_powered", 457, PmdgFieldKind.Bool, 1, "true when the MCP is powered and the MCP windows are indicating"),
        new("MAIN_NoseWheelSteeringSwNORM", 458, PmdgFieldKind.Bool, 1, "false: ALT"),
        new("MAIN_annunBELOW_GS", 459, PmdgFieldKind.Bool, 2, ""),
        new("MAIN_MainPanelDUSel", 461, PmdgFieldKind.U8, 2, "0: OUTBD PFD ... 4 MFD for Capt; reverse sequence for FO"),
        new("MAIN_LowerDUSel", 463, PmdgFieldKind.U8, 2, "0: ENG PRI ... 2 ND for Capt; reverse sequence for FO"),
        new("MAIN_annunAP", 465, PmdgFieldKind.Bool, 2, "Red color. See MAIN_annunAP_Amber for amber color (added to the bottom of the struct)"),
        new("MAIN_annunAP_Amber", 467, PmdgFieldKind.Bool, 2, "Amber color"),
        new("MAIN_annunAT", 469, PmdgFieldKind.Bool, 2, "Red color. See MAIN_annunAT_Amber for amber color (added to the bottom of the struct)"),
        new("MAIN_annunAT_Amber", 471, PmdgFieldKind.Bool, 2, "Amber color"),
        new("MAIN_annunFMC", 473, PmdgFieldKind.Bool, 2, ""),
        new("MAIN_DisengageTestSelector", 475, PmdgFieldKind.U8, 2, "0: 1 1: OFF 2: 2"),
        new("MAIN_annunSPEEDBRAKE_ARMED", 477, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_annunSPEEDBRAKE_DO_NOT_ARM", 478, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_annunSPEEDBRAKE_EXTENDED", 479, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_annunSTAB_OUT_OF_TRIM", 480, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_LightsSelector", 481, PmdgFieldKind.U8, 1, "0: TEST 1: BRT 2: DIM"),
        new("MAIN_RMISelector1_VOR", 482, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_RMISelector2_VOR", 483, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_N1SetSelector", 484, PmdgFieldKind.U8, 1, "0: 2 1: 1 2: AUTO 3: BOTH"),
        new("MAIN_SpdRefSelector", 485, PmdgFieldKind.U8, 1, "0: SET 1: AUTO 2: V1 3: VR 4: WT 5: VREF 6: Bug"),
        new("MAIN_FuelFlowSelector", 486, PmdgFieldKind.U8, 1, "0: RESET 1: RATE 2: USED"),
        new("MAIN_AutobrakeSelector", 487, PmdgFieldKind.U8, 1, "0: RTO 1: OFF ... 5: MAX"),
        new("MAIN_annunANTI_SKID_INOP", 488, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_annunAUTO_BRAKE_DISARM", 489, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_annunLE_FLAPS_TRANSIT", 490, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_annunLE_FLAPS_EXT", 491, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_TEFlapsNeedle", 492, PmdgFieldKind.F32, 2, "Value"),
        new("MAIN_annunGEAR_transit", 500, PmdgFieldKind.Bool, 3, ""),
        new("MAIN_annunGEAR_locked", 503, PmdgFieldKind.Bool, 3, ""),
        new("MAIN_GearLever", 506, PmdgFieldKind.U8, 1, "0: UP 1: OFF 2: DOWN"),
        new("MAIN_BrakePressNeedle", 508, PmdgFieldKind.F32, 1, "Value"),
        new("MAIN_annunCABIN_ALTITUDE", 512, PmdgFieldKind.Bool, 1, ""),
        new("MAIN_annunTAKEOFF_CONFIG", 513, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_AIII", 514, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_NO_AIII", 515, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_FLARE", 516, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_RO", 517, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_RO_CTN", 518, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_RO_ARM", 519, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_TO", 520, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_TO_CTN", 521, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_APCH", 522, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_TO_WARN", 523, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_Bar", 524, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annun_FAIL", 525, PmdgFieldKind.Bool, 1, ""),
        new("LTS_MainPanelKnob", 526, PmdgFieldKind.U8, 2, "Position 0...150"),
        new("LTS_BackgroundKnob", 528, PmdgFieldKind.U8, 1, "Position 0...150"),
        new("LTS_AFDSFloodKnob", 529, PmdgFieldKind.U8, 1, "Position 0...150"),
        new("LTS_OutbdDUBrtKnob", 530, PmdgFieldKind.U8, 2, "Position 0...127"),
        new("LTS_InbdDUBrtKnob", 532, PmdgFieldKind.U8, 2, "Position 0...127"),
        new("LTS_InbdDUMapBrtKnob", 534, PmdgFieldKind.U8, 2, "Position 0...127"),
        new("LTS_UpperDUBrtKnob", 536, PmdgFieldKind.U8, 1, "Position 0...127"),
        new("LTS_LowerDUBrtKnob", 537, PmdgFieldKind.U8, 1, "Position 0...127"),
        new("LTS_LowerDUMapBrtKnob", 538, PmdgFieldKind.U8, 1, "Position 0...127"),
        new("GPWS_annunINOP", 539, PmdgFieldKind.Bool, 1, ""),
        new("GPWS_FlapInhibitSw_NORM", 540, PmdgFieldKind.Bool, 1, ""),
        new("GPWS_GearInhibitSw_NORM", 541, PmdgFieldKind.Bool, 1, ""),
        new("GPWS_TerrInhibitSw_NORM", 542, PmdgFieldKind.Bool, 1, ""),
        new("CDU_annunEXEC", 543, PmdgFieldKind.Bool, 2, ""),
        new("CDU_annunCALL", 545, PmdgFieldKind.Bool, 2, ""),
        new("CDU_annunFAIL", 547, PmdgFieldKind.Bool, 2, ""),
        new("CDU_annunMSG", 549, PmdgFieldKind.Bool, 2, ""),
        new("CDU_annunOFST", 551, PmdgFieldKind.Bool, 2, ""),
        new("CDU_BrtKnob", 553, PmdgFieldKind.U8, 2, "Position 0...127"),
        new("COMM_Attend_PressCount", 555, PmdgFieldKind.U8, 1, "incremented with each button press"),
        new("COMM_GrdCall_PressCount", 556, PmdgFieldKind.U8, 1, "incremented with each button press"),
        new("COMM_SelectedMic", 557, PmdgFieldKind.U8, 3, "array: 0=capt, 1=F/O, 2=observer."),
        new("COMM_ReceiverSwitches", 560, PmdgFieldKind.U32, 3, "Bit flags for selector receivers (see ACP_SEL_RECV_VHF1 etc): [0]=Capt, [1]=FO, [2]=Overhead"),
        new("TRIM_StabTrimMainElecSw_NORMAL", 572, PmdgFieldKind.Bool, 1, ""),
        new("TRIM_StabTrimAutoPilotSw_NORMAL", 573, PmdgFieldKind.Bool, 1, ""),
        new("PED_annunParkingBrake", 574, PmdgFieldKind.Bool, 1, ""),
        new("FIRE_OvhtDetSw", 575, PmdgFieldKind.U8, 2, "0: A 1: NORMAL 2: B"),
        new("FIRE_annunENG_OVERHEAT", 577, PmdgFieldKind.Bool, 2, ""),
        new("FIRE_DetTestSw", 579, PmdgFieldKind.U8, 1, "0: FAULT/INOP 1: neutral 2: OVHT/FIRE"),
        new("FIRE_HandlePos", 580, PmdgFieldKind.U8, 3, "0: In 1: Blocked 2: Out 3: Turned Left 4: Turned right"),
        new("FIRE_HandleIlluminated", 583, PmdgFieldKind.Bool, 3, ""),
        new("FIRE_annunWHEEL_WELL", 586, PmdgFieldKind.Bool, 1, ""),
        new("FIRE_annunFAULT", 587, PmdgFieldKind.Bool, 1, ""),
        new("FIRE_annunAPU_DET_INOP", 588, PmdgFieldKind.Bool, 1, ""),
        new("FIRE_annunAPU_BOTTLE_DISCHARGE", 589, PmdgFieldKind.Bool, 1, ""),
        new("FIRE_annunBOTTLE_DISCHARGE", 590, PmdgFieldKind.Bool, 2, ""),
        new("FIRE_ExtinguisherTestSw", 592, PmdgFieldKind.U8, 1, "0: 1 1: neutral 2: 2"),
        new("FIRE_annunExtinguisherTest", 593, PmdgFieldKind.Bool, 3, "Left, Right, APU"),
        new("CARGO_annunExtTest", 596, PmdgFieldKind.Bool, 2, "Fwd, Aft"),
        new("CARGO_DetSelect", 598, PmdgFieldKind.U8, 2, "0: A 1: ORM 2: B"),
        new("CARGO_ArmedSw", 600, PmdgFieldKind.Bool, 2, ""),
        new("CARGO_annunFWD", 602, PmdgFieldKind.Bool, 1, ""),
        new("CARGO_annunAFT", 603, PmdgFieldKind.Bool, 1, ""),
        new("CARGO_annunDETECTOR_FAULT", 604, PmdgFieldKind.Bool, 1, ""),
        new("CARGO_annunDISCH", 605, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annunRWY", 606, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annunGS", 607, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annunFAULT", 608, PmdgFieldKind.Bool, 1, ""),
        new("HGS_annunCLR", 609, PmdgFieldKind.Bool, 1, ""),
        new("XPDR_XpndrSelector_2", 610, PmdgFieldKind.Bool, 1, "false: 1 true: 2"),
        new("XPDR_AltSourceSel_2", 611, PmdgFieldKind.Bool, 1, "false: 1 true: 2"),
        new("XPDR_ModeSel", 612, PmdgFieldKind.U8, 1, "0: STBY 1: ALT RPTG OFF ... 4: TA/RA"),
        new("XPDR_annunFAIL", 613, PmdgFieldKind.Bool, 1, ""),
        new("LTS_PedFloodKnob", 614, PmdgFieldKind.U8, 1, "Position 0...150"),
        new("LTS_PedPanelKnob", 615, PmdgFieldKind.U8, 1, "Position 0...150"),
        new("TRIM_StabTrimSw_NORMAL", 616, PmdgFieldKind.Bool, 1, ""),
        new("PED_annunLOCK_FAIL", 617, PmdgFieldKind.Bool, 1, ""),
        new("PED_annunAUTO_UNLK", 618, PmdgFieldKind.Bool, 1, ""),
        new("PED_FltDkDoorSel", 619, PmdgFieldKind.U8, 1, "0: UNLKD 1 AUTO pushed in 2: AUTO 3: DENY"),
        new("FMC_TakeoffFlaps", 620, PmdgFieldKind.U8, 1, "degrees, 0 if not set"),
        new("FMC_V1", 621, PmdgFieldKind.U8, 1, "knots, 0 if not set"),
        new("FMC_VR", 622, PmdgFieldKind.U8, 1, "knots, 0 if not set"),
        new("FMC_V2", 623, PmdgFieldKind.U8, 1, "knots, 0 if not set"),
        new("FMC_LandingFlaps", 624, PmdgFieldKind.U8, 1, "degrees, 0 if not set"),
        new("FMC_LandingVREF", 625, PmdgFieldKind.U8, 1, "knots, 0 if not set"),
        new("FMC_CruiseAlt", 626, PmdgFieldKind.U16, 1, "ft, 0 if not set"),
        new("FMC_LandingAltitude", 628, PmdgFieldKind.I16, 1, "ft; -32767 if not available"),
        new("FMC_TransitionAlt", 630, PmdgFieldKind.U16, 1, "ft"),
        new("FMC_TransitionLevel", 632, PmdgFieldKind.U16, 1, "ft"),
        new("FMC_PerfInputComplete", 634, PmdgFieldKind.Bool, 1, ""),
        new("FMC_DistanceToTOD", 636, PmdgFieldKind.F32, 1, "nm; 0.0 if passed, negative if n/a"),
        new("FMC_DistanceToDest", 640, PmdgFieldKind.F32, 1, "nm; negative if n/a"),
        new("FMC_flightNumber", 644, PmdgFieldKind.Text, 9, ""),
        new("AircraftModel", 654, PmdgFieldKind.U16, 1, "1: -600"),
        new("WeightInKg", 656, PmdgFieldKind.Bool, 1, "false: LBS true: KG"),
        new("GPWS_V1CallEnabled", 657, PmdgFieldKind.Bool, 1, "GPWS V1 callout option enabled"),
        new("GroundConnAvailable", 658, PmdgFieldKind.Bool, 1, "can connect/disconnect ground air/electrics"),
    };

    /// <summary>
    /// Static initialisers run in textual order, so declaring this after All guarantees BuildIndex
    /// sees a filled table. Placed above All, it would iterate a null array and fail type
    /// initialisation.
    /// </summary>
    private static readonly Dictionary<string, PmdgField> _byName = BuildIndex();

    /// <summary>
    /// Runs once, during static initialisation, over every entry of All.
    /// </summary>
    private static Dictionary<string, PmdgField> BuildIndex()
    {
        // OrdinalIgnoreCase makes fuel_qtyleft and FUEL_QtyLeft the same key.
        var d = new Dictionary<string, PmdgField>(StringComparer.OrdinalIgnoreCase);
        // Assigning through the indexer never throws on a repeated key. Two names equal ignoring
        // case would leave only the later entry.
        foreach (var f in All) { d[f.Name] = f; }
        return d;
    }

    /// <summary>
    /// After an optional prefix, accepts four forms: an exact field name; Name[i] with a zero-based
    /// index; Name_L or Name_R for two-element non-text fields; or Name_n with a one-based index.
    /// On success, field is the entry and index the zero-based element. wholeText is true only for
    /// an exact match on a Text field. On failure the outs are null, 0 and false.
    /// </summary>
    public static bool TryResolve(string? name, out PmdgField? field, out int index, out bool wholeText)
    {
        // Outs are reset first so that every false return leaves the same values.
        field = null; index = 0; wholeText = false;
        // Null, empty and all-whitespace names fail before any lookup.
        if (string.IsNullOrWhiteSpace(name)) return false;
        string s = name.Trim();
        // At most one prefix is stripped, and the first check wins; matching ignores case. For
        // example, " L: FUEL_QtyLeft " trims to "L: FUEL_QtyLeft", drops two characters, and trims
        // again to FUEL_QtyLeft.
        if (s.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(5).Trim();
        else if (s.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2).Trim();
        // A name that was only a prefix is rejected here rather than looked up as an empty key.
        if (s.Length == 0) return false;
        // The exact match is tried first, so names that themselves contain underscores, such as
        // IRS_SysDisplay_R, resolve to their own entry. On an array field this yields element 0;
        // for example, ENG_EECSwitch reads its first element. Only a Text field found this way is
        // flagged for whole-string reading.
        if (_byName.TryGetValue(s, out var exact)) { field = exact; wholeText = exact.Kind == PmdgFieldKind.Text; return true; }
        // The bracket form is zero-based: ELEC_BusPowered[15] gives base ELEC_BusPowered and index
        // 15, the last of 16. lb > 0 requires a non-empty base, the parsed span excludes both
        // brackets, and indexes outside 0..Count-1 fail. NumberStyles.Integer tolerates
        // surrounding spaces and a sign, so [ 3 ] works, while [-1] parses but fails the range
        // check. On a Text field this selects one byte, not the string.
        int lb = s.IndexOf('[');
        if (lb > 0 && s.EndsWith("]", StringComparison.Ordinal)
            && int.TryParse(s.AsSpan(lb + 1, s.Length - lb - 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int bk)
            && _byName.TryGetValue(s.Substring(0, lb), out var arr) && bk >= 0 && bk < arr.Count)
        { field = arr; index = bk; return true; }
        // The split is at the last underscore, so base names containing underscores survive. For
        // example, COMM_ReceiverSwitches_3 gives base COMM_ReceiverSwitches and suffix 3. The
        // bounds test rejects a leading or trailing underscore, and the base must itself be a
        // table name.
        int us = s.LastIndexOf('_');
        if (us > 0 && us < s.Length - 1 && _byName.TryGetValue(s.Substring(0, us), out var arr2))
        {
            string suf = s.Substring(us + 1);
            // L and R apply only to two-element non-text fields, mapping to indexes 0 and 1.
            // FUEL_PumpFwdSw_R therefore resolves to element 1, at offset 90.
            if (arr2.Count == 2 && arr2.Kind != PmdgFieldKind.Text)
            {
                if (suf.Equals("L", StringComparison.OrdinalIgnoreCase)) { field = arr2; index = 0; return true; }
                if (suf.Equals("R", StringComparison.OrdinalIgnoreCase)) { field = arr2; index = 1; return true; }
            }
            // Numeric suffixes are one-based and work for any count. ELEC_BusPowered_16 gives
            // index 15, and ENG_EECSwitch_2 gives index 1, the same as _R. A single-element field
            // accepts only _1. On a Text field this picks one byte; for example, IRS_DisplayLeft_3
            // is the byte at offset 16.
            if (int.TryParse(suf, NumberStyles.Integer, CultureInfo.InvariantCulture, out int oneBased) && oneBased >= 1 && oneBased <= arr2.Count)
            { field = arr2; index = oneBased - 1; return true; }
        }
        // Everything else fails, including an unrecognised suffix such as _X on a known base name.
        return false;
    }

    /// <summary>
    /// True exactly when TryResolve succeeds, so prefixed, bracketed and suffixed names count as
    /// fields too.
    /// </summary>
    public static bool IsField(string? name) => TryResolve(name, out _, out _, out _);

    /// <summary>
    /// Decodes one resolved element of raw as a double, or a whole Text field as a string plus a
    /// numeric reading of it. Returns false for a null or short buffer, an unresolvable name, or a
    /// kind the switch does not list. text is set only by whole-string reads.
    /// </summary>
    public static bool TryRead(byte[] raw, string? name, out double value, out string? text)
    {
        // These defaults stand for every false return, and value keeps 0 when string text is not
        // numeric.
        value = 0; text = null;
        // The length is checked once against DataSize rather than against each field's end. That
        // is sufficient because every table entry ends below 916.
        if (raw == null || raw.Length < DataSize) return false;
        // TryResolve sets a field whenever it returns true, so both conditions fail together.
        if (!TryResolve(name, out var f, out int idx, out bool whole) || f == null) return false;
        // wholeText comes only from an exact match on a Text field, so this branch ignores idx and
        // reads from the field's start.
        if (whole)
        {
            // Reads until the first zero byte or Count bytes, whichever comes first. Each byte
            // becomes the char with the same code (0..255), with no text encoding applied. A
            // string filling all Count bytes with no zero is taken whole.
            var sb = new StringBuilder(f.Count);
            for (int i = 0; i < f.Count; i++) { byte b = raw[f.Offset + i]; if (b == 0) break; sb.Append((char)b); }
            text = sb.ToString();
            // value gets a number only if the trimmed text parses in invariant culture; for
            // example, 35000 gives 35000.0. Blank, dashed or other non-numeric text leaves value
            // at 0, yet the method still returns true with text set.
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) value = d;
            return true;
        }
        // The element offset is the base offset plus index times element width. MCP_Course_R is
        // 416 + 1*2 = 418, and COMM_ReceiverSwitches_3 is 560 + 2*4 = 568.
        int o = f.Offset + idx * ElementSize(f.Kind);
        // The kind decides both the width read at o and the signedness, so I16 and U16 at the same
        // bytes can give different numbers.
        switch (f.Kind)
        {
            // Any nonzero byte counts as true and gives 1.0; only zero gives 0.0.
            case PmdgFieldKind.Bool: value = raw[o] != 0 ? 1 : 0; break;
            // A Text field reached by index rather than by exact name returns that single byte's
            // code as a number.
            case PmdgFieldKind.U8: case PmdgFieldKind.Text: value = raw[o]; break;
            // BitConverter reads in the machine's byte order, taking 2 or 4 bytes from o to match
            // ElementSize.
            case PmdgFieldKind.U16: value = BitConverter.ToUInt16(raw, o); break;
            case PmdgFieldKind.I16: value = BitConverter.ToInt16(raw, o); break;
            case PmdgFieldKind.U32: value = BitConverter.ToUInt32(raw, o); break;
            case PmdgFieldKind.I32: value = BitConverter.ToInt32(raw, o); break;
            // The single-precision value widens to double exactly, so a stored 0.1f reads as
            // 0.100000001490116..., not 0.1.
            case PmdgFieldKind.F32: value = BitConverter.ToSingle(raw, o); break;
            // A kind not listed here returns false with value left at 0.
            default: return false;
        }
        return true;
    }

    /// <summary>
    /// Width in bytes of one element. Bool, U8, Text and any unlisted kind fall to 1, which is also
    /// how indexed Text bytes are stepped.
    /// </summary>
    private static int ElementSize(PmdgFieldKind k) => k switch
    {
        PmdgFieldKind.U16 or PmdgFieldKind.I16 => 2,
        PmdgFieldKind.U32 or PmdgFieldKind.I32 or PmdgFieldKind.F32 => 4,
        _ => 1,
    };

    /// <summary>
    /// Yields one name per separately readable value of a field, and TryResolve maps each of these
    /// names back to this field.
    /// </summary>
    public static IEnumerable<string> PickNames(PmdgField f)
    {
        // Single-element fields and Text fields yield just the plain name; for Text, that exact
        // name reads the whole string.
        if (f.Count == 1 || f.Kind == PmdgFieldKind.Text) { yield return f.Name; yield break; }
        // Two-element fields, Text excluded by the earlier check, yield _L and _R, which
        // TryResolve maps to indexes 0 and 1.
        if (f.Count == 2) { yield return f.Name + "_L"; yield return f.Name + "_R"; yield break; }
        // Three or more elements get one-based suffixes. For example, MAIN_annunGEAR_transit gives
        // _1, _2 and _3 for indexes 0..2. A count of 0 or less yields nothing.
        for (int i = 1; i <= f.Count; i++) yield return f.Name + "_" + i.ToString(CultureInfo.InvariantCulture);
    }
}
