/*
 * Builds the catalogue of supported aircraft modules and the cockpit displays each can send to a
 * DCS viewport, with default sizes and notes on what must change before a display renders. GetAll
 * builds the whole list from scratch on each call, then hands it to ApplyPatchFiles. That step
 * looks up each display in a private map keyed by aircraft Id and display Id, and attaches the Lua
 * script paths that need editing. AircraftUsingViewport is a separate read-only query over any
 * such list that reports which other aircraft preset the same viewport name. The map is the only
 * shared static data, and the shown code only reads it.
 */
using System;
using System.Collections.Generic;

namespace DCSExportManager.Models;

/// <summary>
/// Static, so the catalogue is reached without an instance. Apart from the constant below, its only
/// static data is PatchFileMap, which the shown methods read but never change, so results do not
/// depend on which calls came before.
/// </summary>
public static class AircraftDatabase
{
    // Sentinel Id for the "other modules" tab, which has no preset displays.
    public const string OtherModulesId = "OTHER";

    /// <summary>
    /// Returns a new list with new definition and display objects on each call, so a caller may
    /// edit what it gets without changing what later calls return. Entries keep the order written
    /// here, with the OTHER tab last. Before returning, each display that has a PatchFileMap entry
    /// gets its PatchFiles set. Displays without an entry are left as the initializer made them.
    /// </summary>
    public static List<AircraftDefinition> GetAll()
    {
        // Holds twelve definitions. Each aircraft Id must equal the prefix of its PatchFileMap
        // keys, and it is what AircraftUsingViewport compares against exceptAircraftId. Display
        // Ids only need to be unique within one aircraft, because both the map and saved entries
        // pair them with the aircraft Id. Viewport names do repeat across aircraft: LEFT_MFCD is
        // preset by the FA-18C, F-16C, A-10C_2, AH-64D, AV-8B and F-15E. The F-4E helper shows
        // that a default size can be as small as 1x1.
        var list = new List<AircraftDefinition>
        {
            new()
            {
                // RequiresModification and ModificationNote are set independently. LEFT_DDI
                // carries a note but no flag because it exports without edits, while the AV-8B
                // MPCDs carry the flag for an in-game keybind and have no PatchFileMap entry. A
                // display Id such as RWR below must stay identical to the text after the slash in
                // its map key, FA-18C/RWR. Otherwise ApplyPatchFiles attaches nothing and raises
                // no error.
                Id = "FA-18C", DisplayName = "F/A-18C Hornet",
                Displays = new List<ExportableDisplay>
                {
                    // Viewport resolutions confirmed via Viewports.lua (1024x1024).
                    // ExportableDisplay.Id is the stable identity that MasterExportProfile.cs
                    // matches saved exports back to — do not change without adding a migration.
                    new() { Id = "LEFT_DDI", DisplayName = "Left DDI", ViewportName = "LEFT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024,
                        ModificationNote = "No file edit needed. However, if you have set bakeToCockpitTexture = true in Mods/aircraft/FA-18C/Cockpit/Scripts/config.lua, this export will render black. That setting drops GENERAL from the render purposes and leaves only HUD_ONLY_VIEW, so the viewport is assigned but nothing draws into it. Set it back to false to export the DDIs. Default is false." },
                    new() { Id = "RIGHT_DDI", DisplayName = "Right DDI", ViewportName = "RIGHT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024,
                        ModificationNote = "No file edit needed. However, if you have set bakeToCockpitTexture = true in Mods/aircraft/FA-18C/Cockpit/Scripts/config.lua, this export will render black. That setting drops GENERAL from the render purposes and leaves only HUD_ONLY_VIEW, so the viewport is assigned but nothing draws into it. Set it back to false to export the DDIs. Default is false." },
                    new() { Id = "AMPCD", DisplayName = "AMPCD (Center)", ViewportName = "CENTER_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 },
                    // The following displays require manual script modification to get usable viewports
                    new() { Id = "IFEI", DisplayName = "IFEI", ViewportName = "F18_IFEI", DefaultWidth = 525, DefaultHeight = 205,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: F18_IFEI. Add the viewport call to Mods/aircraft/FA-18C/Cockpit/Scripts/IFEI/indicator/IFEI_init.lua. Overwritten on DCS updates." },
                    new() { Id = "RWR", DisplayName = "RWR (ALR-67)", ViewportName = "F18_RWR", DefaultWidth = 400, DefaultHeight = 400,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: F18_RWR. There is no RWR folder — the ALR-67 lives under TEWS. DCS ships with bakeIndicators = true, so edit Mods/aircraft/FA-18C/Cockpit/Scripts/TEWS/indicator/BAKE/RWR_ALR67_bake_init.lua. Only if you set bakeIndicators = false in Scripts/config.lua do you edit TEWS/indicator/RWR_ALR67_init.lua instead. Overwritten on DCS updates." },
                    new() { Id = "UFC", DisplayName = "UFC Display", ViewportName = "F18_UFC", DefaultWidth = 450, DefaultHeight = 255,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: F18_UFC. Add the viewport call to Mods/aircraft/FA-18C/Cockpit/Scripts/UFC/indicator/UFC_init.lua. Overwritten on DCS updates." }
                }
            },
            new()
            {
                Id = "F-16C", DisplayName = "F-16C Viper",
                Displays = new List<ExportableDisplay>
                {
                    // Viewport resolutions confirmed via ViewportHandling.lua (main MFDs 1024x1024).
                    new() { Id = "LEFT_MFD", DisplayName = "Left MFD", ViewportName = "LEFT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "RIGHT_MFD", DisplayName = "Right MFD", ViewportName = "RIGHT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "EHSI", DisplayName = "EHSI", ViewportName = "EHSI", DefaultWidth = 512, DefaultHeight = 512 },
                    new() { Id = "DED", DisplayName = "DED (ICP)", ViewportName = "F16_DED", DefaultWidth = 400, DefaultHeight = 150,
                        RequiresModification = true,
                        ModificationNote = "Requires edit to Mods/aircraft/F-16C/Cockpit/Scripts/Displays/DED/indicator/DED_init.lua. Overwritten on DCS updates." },
                    new() { Id = "RWR", DisplayName = "RWR (ALR-56M)", ViewportName = "F16_RWR", DefaultWidth = 400, DefaultHeight = 400,
                        RequiresModification = true,
                        ModificationNote = "Requires edit to Mods/aircraft/F-16C/Cockpit/Scripts/EWS/RWR/indicator/RWR_ALR56_init.lua. Overwritten on DCS updates." },
                    new() { Id = "CMDS", DisplayName = "CMDS (ALE-47)", ViewportName = "F16_CMDS", DefaultWidth = 400, DefaultHeight = 200,
                        RequiresModification = true,
                        ModificationNote = "Requires edit to Mods/aircraft/F-16C/Cockpit/Scripts/EWS/CMDS/indicator/CMDS_ALE47_init.lua. Overwritten on DCS updates." },
                    new() { Id = "PFLD", DisplayName = "PFLD (Fault List)", ViewportName = "F16_PFLD", DefaultWidth = 400, DefaultHeight = 200,
                        RequiresModification = true,
                        ModificationNote = "Requires edit to Mods/aircraft/F-16C/Cockpit/Scripts/Displays/PFLD/indicator/PFLD_init.lua. Overwritten on DCS updates." },
                    // ARC-164 UHF aux comm panel — three optional readouts, one per face of the panel.
                    new() { Id = "ARC164_PRESET", DisplayName = "UHF Preset Channel (ARC-164)", ViewportName = "F16_ARC164_PRESET", DefaultWidth = 128, DefaultHeight = 128,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: F16_ARC164_PRESET. Aux comm panel preset channel window. Edit Mods/aircraft/F-16C/Cockpit/Scripts/AN_ARC164/indicator/preset_channel_init.lua. Note that AN_ARC164/indicator/common_init.lua does not load ViewportHandling.lua, so you must add that dofile as well as the try_find_assigned_viewport call. Default size is a starting guess — resize on the canvas to match your panel. Overwritten on DCS updates." },
                    new() { Id = "ARC164_FREQ", DisplayName = "UHF Frequency Status (ARC-164)", ViewportName = "F16_ARC164_FREQ", DefaultWidth = 256, DefaultHeight = 64,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: F16_ARC164_FREQ. Aux comm panel frequency readout. Edit Mods/aircraft/F-16C/Cockpit/Scripts/AN_ARC164/indicator/freq_status_init.lua. Note that AN_ARC164/indicator/common_init.lua does not load ViewportHandling.lua, so you must add that dofile as well as the try_find_assigned_viewport call. Default size is a starting guess — resize on the canvas to match your panel. Overwritten on DCS updates." },
                    new() { Id = "ARC164_CHANMAP", DisplayName = "UHF Channel Map (ARC-164)", ViewportName = "F16_ARC164_CHANMAP", DefaultWidth = 400, DefaultHeight = 300,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: F16_ARC164_CHANMAP. Aux comm panel channel map card. This is a mostly static reference sheet rather than a live readout, so it is only worth exporting on a full replica pit. Edit Mods/aircraft/F-16C/Cockpit/Scripts/AN_ARC164/indicator/channel_map_init.lua. Note that AN_ARC164/indicator/common_init.lua does not load ViewportHandling.lua, so you must add that dofile as well as the try_find_assigned_viewport call. Overwritten on DCS updates." }
                }
            },
            new()
            {
                Id = "A-10C_2", DisplayName = "A-10C II Tank Killer",
                Displays = new List<ExportableDisplay>
                {
                    // Main MFCDs use same standard viewports as FA-18C (1024x1024)
                    new() { Id = "LEFT_MFCD", DisplayName = "Left MFCD", ViewportName = "LEFT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "RIGHT_MFCD", DisplayName = "Right MFCD", ViewportName = "RIGHT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "CDU", DisplayName = "CDU", ViewportName = "A10_CDU", DefaultWidth = 800, DefaultHeight = 400,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: A10_CDU. Add the viewport call to Mods/aircraft/A-10C_2/Cockpit/Scripts/CDU/indicator/CDU_init.lua. Overwritten on DCS updates." },
                    new() { Id = "RWR", DisplayName = "RWR (ALR-69V)", ViewportName = "A10_RWR", DefaultWidth = 400, DefaultHeight = 400,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: A10_RWR. Add the viewport call to Mods/aircraft/A-10C_2/Cockpit/Scripts/AN_ALR69V/indicator/AN_ALR69V_init.lua. Overwritten on DCS updates." },
                    new() { Id = "CMSP", DisplayName = "CMSP", ViewportName = "A10_CMSP", DefaultWidth = 512, DefaultHeight = 128,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: A10_CMSP. Add the viewport call to Mods/aircraft/A-10C_2/Cockpit/Scripts/CMSP/indicator/CMSP_init.lua. Overwritten on DCS updates." },
                    new() { Id = "CMSC", DisplayName = "CMSC", ViewportName = "A10_CMSC", DefaultWidth = 512, DefaultHeight = 160,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: A10_CMSC. Add the viewport call to Mods/aircraft/A-10C_2/Cockpit/Scripts/CMSC/indicator/CMSC_init.lua. Overwritten on DCS updates." },
                    new() { Id = "ARC210", DisplayName = "ARC-210 Radio", ViewportName = "A10_ARC210", DefaultWidth = 400, DefaultHeight = 200,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: A10_ARC210. Add the viewport call to Mods/aircraft/A-10C_2/Cockpit/Scripts/ARC_210/Indicator/ARC_210_Init.lua. Note the capital I in both Indicator and Init — this file breaks the module's naming convention. Overwritten on DCS updates." }
                }
            },
            new()
            {
                Id = "AH-64D", DisplayName = "AH-64D Apache",
                Displays = new List<ExportableDisplay>
                {
                    // LEFT and RIGHT MFCDs already assigned in MFD_LCD.lua — ready to use.
                    new() { Id = "LEFT_MPD", DisplayName = "Left MPD", ViewportName = "LEFT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024,
                        ModificationNote = "No file edit needed — Displays/MFD/indicator/LCD/MFD_LCD.lua ships with the LEFT_MFCD hook already in it. Note that all four MPDs share this one script, so the left MPD viewport follows whichever seat you are sitting in. Pilot and CPG cannot be exported to separate monitors." },
                    new() { Id = "RIGHT_MPD", DisplayName = "Right MPD", ViewportName = "RIGHT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024,
                        ModificationNote = "No file edit needed — Displays/MFD/indicator/LCD/MFD_LCD.lua ships with the RIGHT_MFCD hook already in it. Note that all four MPDs share this one script, so the right MPD viewport follows whichever seat you are sitting in. Pilot and CPG cannot be exported to separate monitors." },
                    // TEDAC already assigned in TEDAC_viewport_cfg.lua — falls back to CENTER_MFCD if the named viewport is unavailable.
                    new() { Id = "TEDAC", DisplayName = "TEDAC", ViewportName = "TEDAC", DefaultWidth = 1024, DefaultHeight = 1024,
                        ModificationNote = "No file edit needed — Displays/TEDAC/TEDAC_viewport_cfg.lua ships with the TEDAC hook already in it, falling back to CENTER_MFCD if TEDAC is unassigned. Reported to show a double image when exported (DCS-side issue, no workaround)." },
                    // The EUFD indicator scripts have no viewport hook.
                    new() { Id = "PLT_EUFD", DisplayName = "Pilot EUFD", ViewportName = "AH64_PLT_EUFD", DefaultWidth = 512, DefaultHeight = 256,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: AH64_PLT_EUFD. This file has no viewport hook at all. Edit Mods/aircraft/AH-64D/Cockpit/Scripts/Displays/EUFD/EUFD_plt_init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. Overwritten on DCS updates." },
                    new() { Id = "CPG_EUFD", DisplayName = "CPG EUFD", ViewportName = "AH64_CPG_EUFD", DefaultWidth = 512, DefaultHeight = 256,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: AH64_CPG_EUFD. This file has no viewport hook at all. Edit Mods/aircraft/AH-64D/Cockpit/Scripts/Displays/EUFD/EUFD_cpg_init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. Overwritten on DCS updates." },
                    // KU_init.lua is shared by both crew stations, so one export shows whichever seat is active.
                    new() { Id = "KU", DisplayName = "Keyboard Unit", ViewportName = "AH64_KU", DefaultWidth = 512, DefaultHeight = 256,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: AH64_KU. This file has no viewport hook at all. Edit Mods/aircraft/AH-64D/Cockpit/Scripts/Displays/KU/KU_init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. Both crew stations share KU_init.lua, so there is one KU viewport, not two. Overwritten on DCS updates." },
                    // CMWS — EXPERIMENTAL. ASE Missile Warning System, declared SCREENSPACE_INSIDE_COCKPIT rather than GENERAL.
                    new() { Id = "CMWS", DisplayName = "CMWS (Missile Warning)", ViewportName = "AH64_CMWS", DefaultWidth = 512, DefaultHeight = 256,
                        RequiresModification = true,
                        ModificationNote = "EXPERIMENTAL — not yet confirmed working. Viewport name: AH64_CMWS. Edit Mods/aircraft/AH-64D/Cockpit/Scripts/ASE/CMWS/CMWS_init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. Unlike the EUFD and KU, this indicator is declared as SCREENSPACE_INSIDE_COCKPIT rather than GENERAL, so it may not export cleanly. If it renders wrong, remove the export and report it. Overwritten on DCS updates." }
                }
            },
            new()
            {
                Id = "AV-8B", DisplayName = "AV-8B N/A Harrier II",
                Displays = new List<ExportableDisplay>
                {
                    // MPCD = Multi-Purpose Color Display (Harrier terminology).
                    // Requires in-game activation via keybind before export works.
                    new() { Id = "LEFT_MPCD", DisplayName = "Left MPCD", ViewportName = "LEFT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024,
                        RequiresModification = true, ModificationNote = "Requires in-game keybind activation (LAlt+LCtrl+Left Arrow). Must bind Export button in controls." },
                    new() { Id = "RIGHT_MPCD", DisplayName = "Right MPCD", ViewportName = "RIGHT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024,
                        RequiresModification = true, ModificationNote = "Requires in-game keybind activation (LAlt+LCtrl+Right Arrow). Must bind Export button in controls." }
                }
            },
            new()
            {
                Id = "Ka-50_3", DisplayName = "Ka-50 Black Shark III",
                Displays = new List<ExportableDisplay>
                {
                    // Shkval — targeting display; ABRIS — moving map.
                    new() { Id = "SHKVAL", DisplayName = "Shkval (Targeting)", ViewportName = "Shkval", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "ABRIS", DisplayName = "ABRIS (Moving Map)", ViewportName = "ABRIS", DefaultWidth = 1024, DefaultHeight = 1024 }
                }
            },
            new()
            {
                Id = "F-15E", DisplayName = "F-15E Strike Eagle",
                Displays = new List<ExportableDisplay>
                {
                    // Three pilot MPCDs — pilot seat only.
                    new() { Id = "PILOT_LEFT_MPD", DisplayName = "Pilot Left MPCD", ViewportName = "LEFT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "PILOT_RIGHT_MPD", DisplayName = "Pilot Right MPCD", ViewportName = "RIGHT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "PILOT_CENTER_MPD", DisplayName = "Pilot Center MPCD", ViewportName = "CENTER_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 }
                }
            },
            new()
            {
                Id = "F-14", DisplayName = "F-14A/B Tomcat",
                Displays = new List<ExportableDisplay>
                {
                    new() { Id = "VDI", DisplayName = "VDI (Vertical Display)", ViewportName = "F14_VDI", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "TID", DisplayName = "TID (Tactical Info)", ViewportName = "F14_TID", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "DDD", DisplayName = "DDD (Radar Display)", ViewportName = "F14_DDD", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "ECMD", DisplayName = "ECMD (ECM Display)", ViewportName = "F14_ECMD", DefaultWidth = 512, DefaultHeight = 512 },
                    new() { Id = "HSD", DisplayName = "HSD (Horiz Situation)", ViewportName = "F14_HSD", DefaultWidth = 512, DefaultHeight = 512 },
                    // Radio viewports need no file edit, but several indicators claim each viewport name.
                    new() { Id = "UHF_RADIO", DisplayName = "UHF Radio (ARC-159)", ViewportName = "F14_UHF_ARC159", DefaultWidth = 256, DefaultHeight = 64,
                        ModificationNote = "No file edit needed. Be aware that three separate ARC-159 indicators claim this viewport name — the pilot main readout, the remote pilot readout and the remote RIO readout — and all three are registered by the module. They will render into the same viewport at once, so expect overlapping text." },
                    new() { Id = "VHF_RADIO", DisplayName = "VHF Radio (ARC-182)", ViewportName = "F14_VHF_ARC182", DefaultWidth = 256, DefaultHeight = 64,
                        ModificationNote = "No file edit needed. Be aware that two separate ARC-182 indicators claim this viewport name — the RIO main readout and the remote pilot readout — and both are registered by the module. They will render into the same viewport at once, so expect overlapping text." },
                    // RWR indicators have no viewport hook and always need the manual try_find_assigned_viewport edit.
                    new() { Id = "RWR_PILOT", DisplayName = "Pilot RWR (ALR-67)", ViewportName = "F14_RWR_PILOT", DefaultWidth = 400, DefaultHeight = 400,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: F14_RWR_PILOT. This file has no viewport hook. Edit Mods/aircraft/F-14/Cockpit/Scripts/RWR/Indicator/Pilot/init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. The indicator is already declared with render_purpose.GENERAL so no purpose change is needed. Overwritten on DCS updates." },
                    new() { Id = "RWR_RIO", DisplayName = "RIO RWR (ALR-67)", ViewportName = "F14_RWR_RIO", DefaultWidth = 400, DefaultHeight = 400,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: F14_RWR_RIO. This file has no viewport hook. Edit Mods/aircraft/F-14/Cockpit/Scripts/RWR/Indicator/RIO/init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. The indicator is already declared with render_purpose.GENERAL so no purpose change is needed. Use a different name from the pilot RWR or the two will stack into one viewport. Overwritten on DCS updates." },
                    // Frequency card is a static reference display — mostly of interest for a replica pit.
                    new() { Id = "UHF_FREQ_CHART", DisplayName = "UHF Frequency Card (ARC-159)", ViewportName = "F14_UHF_FREQ_CHART", DefaultWidth = 400, DefaultHeight = 300,
                        RequiresModification = true,
                        ModificationNote = "Viewport name: F14_UHF_FREQ_CHART. The handwritten radio frequency card. Mostly static reference, so it is only worth exporting on a full replica pit. Edit Mods/aircraft/F-14/Cockpit/Scripts/UHF_Radio/Indicator/FreqChart/init.lua — add a dofile for ViewportHandling.lua, then add the try_find_assigned_viewport call using this exact name. Already declared with render_purpose.GENERAL. Overwritten on DCS updates." },
                    // Dedicated video export — EXPERIMENTAL.
                    new() { Id = "VIDEO_EXPORT", DisplayName = "TCS / LANTIRN Video", ViewportName = "F14_VIDEO_EXPORT", DefaultWidth = 1024, DefaultHeight = 1024,
                        RequiresModification = true,
                        ModificationNote = "EXPERIMENTAL — not yet confirmed working. Viewport name: F14_VIDEO_EXPORT. Heatblur's dedicated video export indicator, showing the TCS or LANTIRN feed depending on what is active. Edit Mods/aircraft/F-14/Cockpit/Scripts/VideoExport/init.lua — add a dofile for ViewportHandling.lua and the try_find_assigned_viewport call using this exact name. You must ALSO add render_purpose.GENERAL to the purposes table, because this indicator ships with screenspace and HUD purposes only and will render black without it. Overwritten on DCS updates." }
                }
            },
            new()
            {
                Id = "F-4E", DisplayName = "F-4E Phantom II",
                Displays = new List<ExportableDisplay>
                {
                    new() { Id = "DSCG_PILOT", DisplayName = "Pilot DSCG (Radar/TV)", ViewportName = "F4E_Dscg_Pilot", DefaultWidth = 512, DefaultHeight = 512 },
                    new() { Id = "DSCG_WSO", DisplayName = "WSO DSCG (Radar/TV)", ViewportName = "F4E_Dscg_Wso", DefaultWidth = 512, DefaultHeight = 512 },
                    new() { Id = "HUD", DisplayName = "HUD", ViewportName = "F4E_HeadUpDisplay", DefaultWidth = 512, DefaultHeight = 512 },
                    new() { Id = "RWR", DisplayName = "RWR (ALR-46)", ViewportName = "F4E_Rwr", DefaultWidth = 400, DefaultHeight = 400 },
                    // REQUIRED — any DSCG (Display Scope Group) export requires this 1x1 pixel helper viewport.
                    // Make this 1x1 in the canvas and assign it to any monitor — it just needs to exist.
                    new() { Id = "DSCG_TV_HELPER", DisplayName = "DSCG TV Helper (Required)", ViewportName = "F4E_Dscg_Tv", DefaultWidth = 1, DefaultHeight = 1,
                        ModificationNote = "Required 1x1 pixel viewport — DSCG screens won't render without this. Assign to any monitor." }
                }
            },
            new()
            {
                Id = "JF-17", DisplayName = "JF-17 Thunder",
                Displays = new List<ExportableDisplay>
                {
                    new() { Id = "LEFT_MFCD", DisplayName = "Left MFCD", ViewportName = "JF17_LEFT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "RIGHT_MFCD", DisplayName = "Right MFCD", ViewportName = "JF17_RIGHT_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 },
                    new() { Id = "CENTER_MFCD", DisplayName = "Center MFCD", ViewportName = "JF17_CENTER_MFCD", DefaultWidth = 1024, DefaultHeight = 1024 }
                }
            },
            new()
            {
                Id = "M-2000C", DisplayName = "M-2000C Mirage",
                Displays = new List<ExportableDisplay>
                {
                    new() { Id = "VTB", DisplayName = "VTB (Radar Display)", ViewportName = "RIGHT_MFCD", DefaultWidth = 512, DefaultHeight = 512,
                        ModificationNote = "RAZBAM module — delisted from sale April 2025. Will not survive DCS Vulkan transition. Requires in-game keybind to enable VTB export." }
                }
            },
            new()
            {
                Id = OtherModulesId, DisplayName = "Other Modules (Custom)",
                Displays = new List<ExportableDisplay>
                {
                    // No preset displays — this tab is for user-named viewports.
                }
            }
        };

        // Runs only after the whole list exists, because it finds displays by their final aircraft
        // and display Ids and edits those objects in place. Example: the FA-18C display RWR forms
        // the key FA-18C/RWR and receives two paths, the BAKE init first and the plain init
        // second, in the order of the map's array.
        ApplyPatchFiles(list);
        // Nothing is cached, so the next call repeats both the build and the patching and returns
        // separate objects.
        return list;
    }

    // Keyed by "{aircraft Id}/{display Id}" — display Id is only unique within one aircraft
    // (e.g. "RWR" appears in several definitions), so the key includes the aircraft Id.
    private static readonly Dictionary<string, string[]> PatchFileMap = new()
    {
        ["FA-18C/IFEI"] = new[] { "Mods/aircraft/FA-18C/Cockpit/Scripts/IFEI/indicator/IFEI_init.lua" },
        // The ALR-67 is under TEWS, not a dedicated RWR folder.
        // Bake is the DCS-shipped default; the plain init is the fallback if bakeIndicators is turned off.
        ["FA-18C/RWR"] = new[] { "Mods/aircraft/FA-18C/Cockpit/Scripts/TEWS/indicator/BAKE/RWR_ALR67_bake_init.lua",
                                  "Mods/aircraft/FA-18C/Cockpit/Scripts/TEWS/indicator/RWR_ALR67_init.lua" },
        ["FA-18C/UFC"] = new[] { "Mods/aircraft/FA-18C/Cockpit/Scripts/UFC/indicator/UFC_init.lua" },
        ["F-16C/DED"] = new[] { "Mods/aircraft/F-16C/Cockpit/Scripts/Displays/DED/indicator/DED_init.lua" },
        ["F-16C/RWR"] = new[] { "Mods/aircraft/F-16C/Cockpit/Scripts/EWS/RWR/indicator/RWR_ALR56_init.lua" },
        ["F-16C/CMDS"] = new[] { "Mods/aircraft/F-16C/Cockpit/Scripts/EWS/CMDS/indicator/CMDS_ALE47_init.lua" },
        ["F-16C/PFLD"] = new[] { "Mods/aircraft/F-16C/Cockpit/Scripts/Displays/PFLD/indicator/PFLD_init.lua" },
        ["F-16C/ARC164_PRESET"] = new[] { "Mods/aircraft/F-16C/Cockpit/Scripts/AN_ARC164/indicator/preset_channel_init.lua" },
        ["F-16C/ARC164_FREQ"] = new[] { "Mods/aircraft/F-16C/Cockpit/Scripts/AN_ARC164/indicator/freq_status_init.lua" },
        ["F-16C/ARC164_CHANMAP"] = new[] { "Mods/aircraft/F-16C/Cockpit/Scripts/AN_ARC164/indicator/channel_map_init.lua" },
        ["A-10C_2/CDU"] = new[] { "Mods/aircraft/A-10C_2/Cockpit/Scripts/CDU/indicator/CDU_init.lua" },
        ["A-10C_2/RWR"] = new[] { "Mods/aircraft/A-10C_2/Cockpit/Scripts/AN_ALR69V/indicator/AN_ALR69V_init.lua" },
        ["A-10C_2/CMSP"] = new[] { "Mods/aircraft/A-10C_2/Cockpit/Scripts/CMSP/indicator/CMSP_init.lua" },
        ["A-10C_2/CMSC"] = new[] { "Mods/aircraft/A-10C_2/Cockpit/Scripts/CMSC/indicator/CMSC_init.lua" },
        // The capital I is deliberate — this is the module's odd one out.
        ["A-10C_2/ARC210"] = new[] { "Mods/aircraft/A-10C_2/Cockpit/Scripts/ARC_210/Indicator/ARC_210_Init.lua" },
        // The AH-64D displays with no viewport hook at all — the two EUFDs and the KU plus the experimental CMWS.
        ["AH-64D/PLT_EUFD"] = new[] { "Mods/aircraft/AH-64D/Cockpit/Scripts/Displays/EUFD/EUFD_plt_init.lua" },
        ["AH-64D/CPG_EUFD"] = new[] { "Mods/aircraft/AH-64D/Cockpit/Scripts/Displays/EUFD/EUFD_cpg_init.lua" },
        ["AH-64D/KU"] = new[] { "Mods/aircraft/AH-64D/Cockpit/Scripts/Displays/KU/KU_init.lua" },
        ["AH-64D/CMWS"] = new[] { "Mods/aircraft/AH-64D/Cockpit/Scripts/ASE/CMWS/CMWS_init.lua" },
        // F-14 displays with no viewport hook — two RWR seats and the frequency card.
        ["F-14/RWR_PILOT"] = new[] { "Mods/aircraft/F-14/Cockpit/Scripts/RWR/Indicator/Pilot/init.lua" },
        ["F-14/RWR_RIO"] = new[] { "Mods/aircraft/F-14/Cockpit/Scripts/RWR/Indicator/RIO/init.lua" },
        ["F-14/UHF_FREQ_CHART"] = new[] { "Mods/aircraft/F-14/Cockpit/Scripts/UHF_Radio/Indicator/FreqChart/init.lua" }
    };

    /// <summary>
    /// Mutates the given definitions in place and returns nothing. A display whose key is absent
    /// keeps its PatchFiles as they were, so running this twice only reassigns equal content to the
    /// matches. Each match gets its own List copy of the map's array, so editing one display's
    /// PatchFiles cannot alter the map or the result of another GetAll call.
    /// </summary>
    private static void ApplyPatchFiles(List<AircraftDefinition> list)
    {
        // Expects every aircraft to have a non-null Displays list. The OTHER entry meets this with
        // an empty list, so the inner loop does nothing for it.
        foreach (var aircraft in list)
        {
            // Each display is looked up on its own, so order within an aircraft does not matter. A
            // newly added display needs a map entry only if it has script files to list.
            foreach (var display in aircraft.Displays)
            {
                // The slash joins the two Ids into a key that stays unique across aircraft:
                // F-16C/RWR and A-10C_2/RWR are separate entries even though both display Ids are
                // RWR. None of the shown Ids contains a slash, so the join cannot be ambiguous.
                // The dictionary uses its default case-sensitive ordinal comparer, so a key
                // written in a different case does not match.
                if (PatchFileMap.TryGetValue(aircraft.Id + "/" + display.Id, out var files))
                    display.PatchFiles = new List<string>(files);
            }
        }
    }

    /// <summary>
    /// Returns the display names of aircraft modules, other than exceptAircraftId, that include
    /// a preset export using the given viewport name. A pure function over the module data,
    /// no UI references.
    /// </summary>
    public static List<string> AircraftUsingViewport(IEnumerable<AircraftDefinition> all, string viewportName, string exceptAircraftId)
    {
        // Collects DisplayName values, not Ids, in the order the aircraft appear in all. When
        // nothing matches, the result is an empty list rather than null.
        var found = new List<string>();
        // The input can be any sequence of definitions, not only a GetAll result, and it is
        // enumerated once.
        foreach (var aircraft in all)
        {
            // Skips the aircraft the caller is editing, so its own presets never count as a clash.
            // The test is ordinal string equality, so an exceptAircraftId that matches no Id in
            // the list skips nothing.
            if (aircraft.Id == exceptAircraftId) continue;
            // Scans this aircraft's presets. The OTHER entry has none, so it never appears in the
            // result.
            foreach (var display in aircraft.Displays)
            {
                // The comparison is exact and case-sensitive, so a prefixed name such as
                // JF17_RIGHT_MFCD does not match RIGHT_MFCD. The break stops at the first matching
                // display, so an aircraft is listed once even if several of its presets use the
                // name. Example over the GetAll list with RIGHT_MFCD and exceptAircraftId FA-18C:
                // F-16C Viper, A-10C II Tank Killer, AH-64D Apache, AV-8B N/A Harrier II, F-15E
                // Strike Eagle, M-2000C Mirage.
                if (string.Equals(display.ViewportName, viewportName, StringComparison.Ordinal)) { found.Add(aircraft.DisplayName); break; }
            }
        }
        // The caller owns this new list, which holds at most one name per aircraft in the input.
        return found;
    }
}
