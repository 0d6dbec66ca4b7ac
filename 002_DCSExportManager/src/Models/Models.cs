/*
 * Builds a fixed catalogue of DCS aircraft and the cockpit screens each one can send to a separate
 * viewport, with a starting pixel size and any setup the user must do in the game files or
 * controls. AircraftDatabase.GetAll creates the whole catalogue as new AircraftDefinition objects,
 * each owning an ordered list of ExportableDisplay entries. No data is read from disk or cached;
 * it lives entirely in the initializer, and none of these types checks it, so a typo in an entry
 * goes through unnoticed.
 */
namespace DCSExportManager.Models;

/// <summary>
/// Groups one aircraft's exportable screens under a single identifier. GetAll fills instances
/// through object initializers, but the properties stay settable. Because GetAll rebuilds every
/// object on each call, a caller that edits an instance changes only its own copy, and the next
/// GetAll result still holds the values written in the catalogue.
/// </summary>
public class AircraftDefinition
{
    /// <summary>
    /// Module identifier kept exactly as written, for example "FA-18C", "A-10C_2" or "Ka-50_3".
    /// Nothing here trims it or changes case or separators, so "A-10C_2" and "A-10C" are different
    /// values and any match against this property is a plain string comparison. Every aircraft in
    /// the catalogue has a distinct Id.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Label with spaces and punctuation, for example "F/A-18C Hornet", unlike the compact Id. No
    /// code here compares it or depends on it, so it can change freely without affecting any
    /// lookup.
    /// </summary>
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so a definition built without a Displays initializer still has a
    /// collection to iterate. In the catalogue, each aircraft's "Displays = new() { ... }" replaces
    /// this default with a filled list. Entries keep the order they are written in, and that is the
    /// order anyone iterating them sees.
    /// </summary>
    public List<ExportableDisplay> Displays { get; set; } = new();
}

/// <summary>
/// Describes one exportable screen. Id names the entry within its aircraft, ViewportName is the
/// name the game-side hook looks for, DefaultWidth and DefaultHeight give a starting size in
/// pixels, and RequiresModification with ModificationNote describe the setup needed. The note is
/// also filled in on several entries whose flag stays false, such as the Hornet DDIs, the Apache
/// MPDs and the F-4E helper, so reading it only when the flag is set would skip those caveats. The
/// AV-8B MPCDs set the flag for a keybind step, not a file edit.
/// </summary>
public class ExportableDisplay
{
    /// <summary>
    /// Short key for the screen within its aircraft. In the catalogue, no two entries of one
    /// aircraft share an Id, but the same Id appears under different aircraft: "RWR" is used by the
    /// F/A-18C, F-16C, A-10C II and F-4E, and "LEFT_MFCD" by both the A-10C II and JF-17. Finding
    /// one entry therefore needs the aircraft Id together with this one.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Label shown for the screen, often with the system name in brackets, for example "RWR
    /// (ALR-67)". Unlike Id, it can differ between aircraft even when Ids match, so code must not
    /// use it as a key.
    /// </summary>
    public string DisplayName { get; set; } = "";
    /// <summary>The DCS ViewportName for this display (used in export.lua hooks)</summary>
    public string ViewportName { get; set; } = "";
    /// <summary>Recommended default width in pixels</summary>
    public int DefaultWidth { get; set; }
    /// <summary>Recommended default height in pixels</summary>
    public int DefaultHeight { get; set; }
    /// <summary>True if this display requires a cockpit file modification to enable</summary>
    public bool RequiresModification { get; set; }
    /// <summary>If RequiresModification, explains what needs to happen</summary>
    public string ModificationNote { get; set; } = "";
}

/// <summary>
/// Holds no fields or state. The only member rebuilds the catalogue from literals each time, so
/// there is nothing to initialise first and no shared object that callers could change for one
/// another.
/// </summary>
public static class AircraftDatabase
{
    /// <summary>
    /// The expression body runs on every call. It allocates a new list of eleven AircraftDefinition
    /// objects and all their ExportableDisplay children, in the order written, using target-typed
    /// new() for each nested list and entry. Callers that want the same instances across calls have
    /// to keep the returned list themselves, because two calls return equal data in separate
    /// objects. Every entry here sets DefaultWidth and DefaultHeight to positive values, from 1 by
    /// 1 for the F-4E DSCG TV helper up to 1024 by 1024 for the large displays, so the int defaults
    /// of zero are never left in place.
    /// </summary>
    public static List<AircraftDefinition> GetAll() => new()
    {
        new AircraftDefinition
        {
            // Several aircraft reuse the same ViewportName: "LEFT_MFCD" appears for the F/A-18C,
            // F-16C, A-10C II, AH-64D, AV-8B and F-15E, and "RIGHT_MFCD" for those six plus the
            // M-2000C VTB. Only one aircraft is flown at a time, so the shared names do not clash
            // in practice, while screens that need a file edit get their own prefixed names such
            // as "F18_IFEI" or "AH64_KU". Within any one aircraft, every ViewportName is distinct.
            // The JF-17 uses prefixed names even for its MFCDs, so its entries cannot share the
            // generic names. Some notes warn that several game indicators draw into one viewport,
            // for example the F-14 radios.
            Id = "FA-18C", DisplayName = "F/A-18C Hornet",
            Displays = new()
            {
                new() { Id="LEFT_DDI", DisplayName="Left DDI", ViewportName="LEFT_MFCD", DefaultWidth=1024, DefaultHeight=1024, ModificationNote="No file edit needed. However, if you have set bakeToCockpitTexture = true in Mods/aircraft/FA-18C/Cockpit/Scripts/config.lua, this export will render black. That setting drops GENERAL from the render purposes and leaves only HUD_ONLY_VIEW, so the viewport is assigned but nothing draws into it. Set it back to false to export the DDIs. Default is false." },
                new() { Id="RIGHT_DDI", DisplayName="Right DDI", ViewportName="RIGHT_MFCD", DefaultWidth=1024, DefaultHeight=1024, ModificationNote="No file edit needed. However, if you have set bakeToCockpitTexture = true in Mods/aircraft/FA-18C/Cockpit/Scripts/config.lua, this export will render black. That setting drops GENERAL from the render purposes and leaves only HUD_ONLY_VIEW, so the viewport is assigned but nothing draws into it. Set it back to false to export the DDIs. Default is false." },
                new() { Id="AMPCD", DisplayName="AMPCD (Center)", ViewportName="CENTER_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="IFEI", DisplayName="IFEI", ViewportName="F18_IFEI", DefaultWidth=525, DefaultHeight=205,
                        RequiresModification=true, ModificationNote="Viewport name: F18_IFEI. Add the viewport call to Mods/aircraft/FA-18C/Cockpit/Scripts/IFEI/indicator/IFEI_init.lua. Overwritten on DCS updates." },
                new() { Id="RWR", DisplayName="RWR (ALR-67)", ViewportName="F18_RWR", DefaultWidth=400, DefaultHeight=400,
                        RequiresModification=true, ModificationNote="Viewport name: F18_RWR. There is no RWR folder — the ALR-67 lives under TEWS. DCS ships with bakeIndicators = true, so edit Mods/aircraft/FA-18C/Cockpit/Scripts/TEWS/indicator/BAKE/RWR_ALR67_bake_init.lua. Only if you set bakeIndicators = false in Scripts/config.lua do you edit TEWS/indicator/RWR_ALR67_init.lua instead. Overwritten on DCS updates." },
                new() { Id="UFC", DisplayName="UFC Display", ViewportName="F18_UFC", DefaultWidth=450, DefaultHeight=255,
                        RequiresModification=true, ModificationNote="Viewport name: F18_UFC. Add the viewport call to Mods/aircraft/FA-18C/Cockpit/Scripts/UFC/indicator/UFC_init.lua. Overwritten on DCS updates." },
            }
        },
        new AircraftDefinition
        {
            Id = "F-16C", DisplayName = "F-16C Viper",
            Displays = new()
            {
                new() { Id="LEFT_MFD", DisplayName="Left MFD", ViewportName="LEFT_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="RIGHT_MFD", DisplayName="Right MFD", ViewportName="RIGHT_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="EHSI", DisplayName="EHSI", ViewportName="EHSI", DefaultWidth=512, DefaultHeight=512 },
                new() { Id="DED", DisplayName="DED (ICP)", ViewportName="F16_DED", DefaultWidth=400, DefaultHeight=150,
                        RequiresModification=true, ModificationNote="Requires edit to Mods/aircraft/F-16C/Cockpit/Scripts/Displays/DED/indicator/DED_init.lua. Overwritten on DCS updates." },
                new() { Id="RWR", DisplayName="RWR (ALR-56M)", ViewportName="F16_RWR", DefaultWidth=400, DefaultHeight=400,
                        RequiresModification=true, ModificationNote="Requires edit to Mods/aircraft/F-16C/Cockpit/Scripts/EWS/RWR/indicator/RWR_ALR56_init.lua. Overwritten on DCS updates." },
                new() { Id="CMDS", DisplayName="CMDS (ALE-47)", ViewportName="F16_CMDS", DefaultWidth=400, DefaultHeight=200,
                        RequiresModification=true, ModificationNote="Requires edit to Mods/aircraft/F-16C/Cockpit/Scripts/EWS/CMDS/indicator/CMDS_ALE47_init.lua. Overwritten on DCS updates." },
                new() { Id="PFLD", DisplayName="PFLD (Fault List)", ViewportName="F16_PFLD", DefaultWidth=400, DefaultHeight=200,
                        RequiresModification=true, ModificationNote="Requires edit to Mods/aircraft/F-16C/Cockpit/Scripts/Displays/PFLD/indicator/PFLD_init.lua. Overwritten on DCS updates." },
                new() { Id="ARC164_PRESET", DisplayName="UHF Preset Channel (ARC-164)", ViewportName="F16_ARC164_PRESET", DefaultWidth=128, DefaultHeight=128,
                        RequiresModification=true, ModificationNote="Viewport name: F16_ARC164_PRESET. Aux comm panel preset channel window. Edit Mods/aircraft/F-16C/Cockpit/Scripts/AN_ARC164/indicator/preset_channel_init.lua. Note that AN_ARC164/indicator/common_init.lua does not load ViewportHandling.lua, so you must add that dofile as well as the try_find_assigned_viewport call. Default size is a starting guess — resize on the canvas to match your panel. Overwritten on DCS updates." },
                new() { Id="ARC164_FREQ", DisplayName="UHF Frequency Status (ARC-164)", ViewportName="F16_ARC164_FREQ", DefaultWidth=256, DefaultHeight=64,
                        RequiresModification=true, ModificationNote="Viewport name: F16_ARC164_FREQ. Aux comm panel frequency readout. Edit Mods/aircraft/F-16C/Cockpit/Scripts/AN_ARC164/indicator/freq_status_init.lua. Note that AN_ARC164/indicator/common_init.lua does not load ViewportHandling.lua, so you must add that dofile as well as the try_find_assigned_viewport call. Default size is a starting guess — resize on the canvas to match your panel. Overwritten on DCS updates." },
                new() { Id="ARC164_CHANMAP", DisplayName="UHF Channel Map (ARC-164)", ViewportName="F16_ARC164_CHANMAP", DefaultWidth=400, DefaultHeight=300,
                        RequiresModification=true, ModificationNote="Viewport name: F16_ARC164_CHANMAP. Aux comm panel channel map card. This is a mostly static reference sheet rather than a live readout, so it is only worth exporting on a full replica pit. Edit Mods/aircraft/F-16C/Cockpit/Scripts/AN_ARC164/indicator/channel_map_init.lua. Note that AN_ARC164/indicator/common_init.lua does not load ViewportHandling.lua, so you must add that dofile as well as the try_find_assigned_viewport call. Overwritten on DCS updates." },
            }
        },
        new AircraftDefinition
        {
            Id = "A-10C_2", DisplayName = "A-10C II Tank Killer",
            Displays = new()
            {
                new() { Id="LEFT_MFCD", DisplayName="Left MFCD", ViewportName="LEFT_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="RIGHT_MFCD", DisplayName="Right MFCD", ViewportName="RIGHT_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="CDU", DisplayName="CDU", ViewportName="A10_CDU", DefaultWidth=800, DefaultHeight=400,
                        RequiresModification=true, ModificationNote="Viewport name: A10_CDU. Add the viewport call to Mods/aircraft/A-10C_2/Cockpit/Scripts/CDU/indicator/CDU_init.lua. Overwritten on DCS updates." },
                new() { Id="RWR", DisplayName="RWR (ALR-69V)", ViewportName="A10_RWR", DefaultWidth=400, DefaultHeight=400,
                        RequiresModification=true, ModificationNote="Viewport name: A10_RWR. Add the viewport call to Mods/aircraft/A-10C_2/Cockpit/Scripts/AN_ALR69V/indicator/AN_ALR69V_init.lua. Overwritten on DCS updates." },
                new() { Id="CMSP", DisplayName="CMSP", ViewportName="A10_CMSP", DefaultWidth=512, DefaultHeight=128,
                        RequiresModification=true, ModificationNote="Viewport name: A10_CMSP. Add the viewport call to Mods/aircraft/A-10C_2/Cockpit/Scripts/CMSP/indicator/CMSP_init.lua. Overwritten on DCS updates." },
                new() { Id="CMSC", DisplayName="CMSC", ViewportName="A10_CMSC", DefaultWidth=512, DefaultHeight=160,
                        RequiresModification=true, ModificationNote="Viewport name: A10_CMSC. Add the viewport call to Mods/aircraft/A-10C_2/Cockpit/Scripts/CMSC/indicator/CMSC_init.lua. Overwritten on DCS updates." },
                new() { Id="ARC210", DisplayName="ARC-210 Radio", ViewportName="A10_ARC210", DefaultWidth=400, DefaultHeight=200,
                        RequiresModification=true, ModificationNote="Viewport name: A10_ARC210. Add the viewport call to Mods/aircraft/A-10C_2/Cockpit/Scripts/ARC_210/Indicator/ARC_210_Init.lua. Note the capital I in both Indicator and Init — this file breaks the module's naming convention. Overwritten on DCS updates." },
            }
        },
        new AircraftDefinition
        {
            Id = "AH-64D", DisplayName = "AH-64D Apache",
            Displays = new()
            {
                new() { Id="LEFT_MPD", DisplayName="Left MPD", ViewportName="LEFT_MFCD", DefaultWidth=1024, DefaultHeight=1024,
                        ModificationNote="No file edit needed — Displays/MFD/indicator/LCD/MFD_LCD.lua ships with the LEFT_MFCD hook already in it. Note that all four MPDs share this one script, so the left MPD viewport follows whichever seat you are sitting in. Pilot and CPG cannot be exported to separate monitors." },
                new() { Id="RIGHT_MPD", DisplayName="Right MPD", ViewportName="RIGHT_MFCD", DefaultWidth=1024, DefaultHeight=1024,
                        ModificationNote="No file edit needed — Displays/MFD/indicator/LCD/MFD_LCD.lua ships with the RIGHT_MFCD hook already in it. Note that all four MPDs share this one script, so the right MPD viewport follows whichever seat you are sitting in. Pilot and CPG cannot be exported to separate monitors." },
                new() { Id="TEDAC", DisplayName="TEDAC", ViewportName="TEDAC", DefaultWidth=1024, DefaultHeight=1024,
                        ModificationNote="No file edit needed — Displays/TEDAC/TEDAC_viewport_cfg.lua ships with the TEDAC hook already in it, falling back to CENTER_MFCD if TEDAC is unassigned. Reported to show a double image when exported (DCS-side issue, no workaround)." },
                new() { Id="PLT_EUFD", DisplayName="Pilot EUFD", ViewportName="AH64_PLT_EUFD", DefaultWidth=512, DefaultHeight=256,
                        RequiresModification=true, ModificationNote="Viewport name: AH64_PLT_EUFD. This file has no viewport hook at all. Edit Mods/aircraft/AH-64D/Cockpit/Scripts/Displays/EUFD/EUFD_plt_init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. Overwritten on DCS updates." },
                new() { Id="CPG_EUFD", DisplayName="CPG EUFD", ViewportName="AH64_CPG_EUFD", DefaultWidth=512, DefaultHeight=256,
                        RequiresModification=true, ModificationNote="Viewport name: AH64_CPG_EUFD. This file has no viewport hook at all. Edit Mods/aircraft/AH-64D/Cockpit/Scripts/Displays/EUFD/EUFD_cpg_init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. Overwritten on DCS updates." },
                new() { Id="KU", DisplayName="Keyboard Unit", ViewportName="AH64_KU", DefaultWidth=512, DefaultHeight=256,
                        RequiresModification=true, ModificationNote="Viewport name: AH64_KU. This file has no viewport hook at all. Edit Mods/aircraft/AH-64D/Cockpit/Scripts/Displays/KU/KU_init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. Both crew stations share KU_init.lua, so there is one KU viewport, not two. Overwritten on DCS updates." },
                new() { Id="CMWS", DisplayName="CMWS (Missile Warning)", ViewportName="AH64_CMWS", DefaultWidth=512, DefaultHeight=256,
                        RequiresModification=true, ModificationNote="EXPERIMENTAL — not yet confirmed working. Viewport name: AH64_CMWS. Edit Mods/aircraft/AH-64D/Cockpit/Scripts/ASE/CMWS/CMWS_init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. Unlike the EUFD and KU, this indicator is declared as SCREENSPACE_INSIDE_COCKPIT rather than GENERAL, so it may not export cleanly. If it renders wrong, remove the export and report it. Overwritten on DCS updates." },
            }
        },
        new AircraftDefinition
        {
            Id = "AV-8B", DisplayName = "AV-8B N/A Harrier II",
            Displays = new()
            {
                new() { Id="LEFT_MPCD", DisplayName="Left MPCD", ViewportName="LEFT_MFCD", DefaultWidth=1024, DefaultHeight=1024,
                        RequiresModification=true, ModificationNote="Requires in-game keybind activation (LAlt+LCtrl+Left Arrow). Must bind Export button in controls." },
                new() { Id="RIGHT_MPCD", DisplayName="Right MPCD", ViewportName="RIGHT_MFCD", DefaultWidth=1024, DefaultHeight=1024,
                        RequiresModification=true, ModificationNote="Requires in-game keybind activation (LAlt+LCtrl+Right Arrow). Must bind Export button in controls." },
            }
        },
        new AircraftDefinition
        {
            Id = "Ka-50_3", DisplayName = "Ka-50 Black Shark III",
            Displays = new()
            {
                new() { Id="SHKVAL", DisplayName="Shkval (Targeting)", ViewportName="Shkval", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="ABRIS", DisplayName="ABRIS (Moving Map)", ViewportName="ABRIS", DefaultWidth=1024, DefaultHeight=1024 },
            }
        },
        new AircraftDefinition
        {
            Id = "F-15E", DisplayName = "F-15E Strike Eagle",
            Displays = new()
            {
                new() { Id="PILOT_LEFT_MPD", DisplayName="Pilot Left MPCD", ViewportName="LEFT_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="PILOT_RIGHT_MPD", DisplayName="Pilot Right MPCD", ViewportName="RIGHT_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="PILOT_CENTER_MPD", DisplayName="Pilot Center MPCD", ViewportName="CENTER_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
            }
        },
        new AircraftDefinition
        {
            Id = "F-14", DisplayName = "F-14A/B Tomcat",
            Displays = new()
            {
                new() { Id="VDI", DisplayName="VDI (Vertical Display)", ViewportName="F14_VDI", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="TID", DisplayName="TID (Tactical Info)", ViewportName="F14_TID", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="DDD", DisplayName="DDD (Radar Display)", ViewportName="F14_DDD", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="ECMD", DisplayName="ECMD (ECM Display)", ViewportName="F14_ECMD", DefaultWidth=512, DefaultHeight=512 },
                new() { Id="HSD", DisplayName="HSD (Horiz Situation)", ViewportName="F14_HSD", DefaultWidth=512, DefaultHeight=512 },
                new() { Id="UHF_RADIO", DisplayName="UHF Radio (ARC-159)", ViewportName="F14_UHF_ARC159", DefaultWidth=256, DefaultHeight=64,
                        ModificationNote="No file edit needed. Be aware that three separate ARC-159 indicators claim this viewport name — the pilot main readout, the remote pilot readout and the remote RIO readout — and all three are registered by the module. They will render into the same viewport at once, so expect overlapping text." },
                new() { Id="VHF_RADIO", DisplayName="VHF Radio (ARC-182)", ViewportName="F14_VHF_ARC182", DefaultWidth=256, DefaultHeight=64,
                        ModificationNote="No file edit needed. Be aware that two separate ARC-182 indicators claim this viewport name — the RIO main readout and the remote pilot readout — and both are registered by the module. They will render into the same viewport at once, so expect overlapping text." },
                new() { Id="RWR_PILOT", DisplayName="Pilot RWR (ALR-67)", ViewportName="F14_RWR_PILOT", DefaultWidth=400, DefaultHeight=400,
                        RequiresModification=true, ModificationNote="Viewport name: F14_RWR_PILOT. This file has no viewport hook. Edit Mods/aircraft/F-14/Cockpit/Scripts/RWR/Indicator/Pilot/init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. The indicator is already declared with render_purpose.GENERAL so no purpose change is needed. Overwritten on DCS updates." },
                new() { Id="RWR_RIO", DisplayName="RIO RWR (ALR-67)", ViewportName="F14_RWR_RIO", DefaultWidth=400, DefaultHeight=400,
                        RequiresModification=true, ModificationNote="Viewport name: F14_RWR_RIO. This file has no viewport hook. Edit Mods/aircraft/F-14/Cockpit/Scripts/RWR/Indicator/RIO/init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. The indicator is already declared with render_purpose.GENERAL so no purpose change is needed. Use a different name from the pilot RWR or the two will stack into one viewport. Overwritten on DCS updates." },
                new() { Id="UHF_FREQ_CHART", DisplayName="UHF Frequency Card (ARC-159)", ViewportName="F14_UHF_FREQ_CHART", DefaultWidth=400, DefaultHeight=300,
                        RequiresModification=true, ModificationNote="Viewport name: F14_UHF_FREQ_CHART. The handwritten radio frequency card. Mostly static reference, so it is only worth exporting on a full replica pit. Edit Mods/aircraft/F-14/Cockpit/Scripts/UHF_Radio/Indicator/FreqChart/init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. Already declared with render_purpose.GENERAL. Overwritten on DCS updates." },
                new() { Id="VIDEO_EXPORT", DisplayName="TCS / LANTIRN Video", ViewportName="F14_VIDEO_EXPORT", DefaultWidth=1024, DefaultHeight=1024,
                        RequiresModification=true, ModificationNote="EXPERIMENTAL — not yet confirmed working. Viewport name: F14_VIDEO_EXPORT. Heatblur's dedicated video export indicator, showing the TCS or LANTIRN feed depending on what is active. Edit Mods/aircraft/F-14/Cockpit/Scripts/VideoExport/init.lua — add a dofile for ViewportHandling.lua and the try_find_assigned_viewport call using this exact name. You must ALSO add render_purpose.GENERAL to the purposes table, because this indicator ships with screenspace and HUD purposes only and will render black without it. Overwritten on DCS updates." },
            }
        },
        new AircraftDefinition
        {
            Id = "F-4E", DisplayName = "F-4E Phantom II",
            Displays = new()
            {
                new() { Id="DSCG_PILOT", DisplayName="Pilot DSCG (Radar/TV)", ViewportName="F4E_Dscg_Pilot", DefaultWidth=512, DefaultHeight=512 },
                new() { Id="DSCG_WSO", DisplayName="WSO DSCG (Radar/TV)", ViewportName="F4E_Dscg_Wso", DefaultWidth=512, DefaultHeight=512 },
                new() { Id="HUD", DisplayName="HUD", ViewportName="F4E_HeadUpDisplay", DefaultWidth=512, DefaultHeight=512 },
                new() { Id="RWR", DisplayName="RWR (ALR-46)", ViewportName="F4E_Rwr", DefaultWidth=400, DefaultHeight=400 },
                new() { Id="DSCG_TV_HELPER", DisplayName="DSCG TV Helper (Required)", ViewportName="F4E_Dscg_Tv", DefaultWidth=1, DefaultHeight=1,
                        ModificationNote="Required 1x1 pixel viewport — DSCG screens won't render without this. Assign to any monitor." },
            }
        },
        new AircraftDefinition
        {
            Id = "JF-17", DisplayName = "JF-17 Thunder",
            Displays = new()
            {
                new() { Id="LEFT_MFCD", DisplayName="Left MFCD", ViewportName="JF17_LEFT_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="RIGHT_MFCD", DisplayName="Right MFCD", ViewportName="JF17_RIGHT_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
                new() { Id="CENTER_MFCD", DisplayName="Center MFCD", ViewportName="JF17_CENTER_MFCD", DefaultWidth=1024, DefaultHeight=1024 },
            }
        },
        new AircraftDefinition
        {
            Id = "M-2000C", DisplayName = "M-2000C Mirage",
            Displays = new()
            {
                new() { Id="VTB", DisplayName="VTB (Radar Display)", ViewportName="RIGHT_MFCD", DefaultWidth=512, DefaultHeight=512,
                        ModificationNote="RAZBAM module — delisted from sale April 2025. Will not survive DCS Vulkan transition. Requires in-game keybind to enable VTB export." },
            }
        },
    };
}
