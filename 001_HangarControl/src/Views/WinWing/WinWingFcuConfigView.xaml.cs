/*
 * Edits one profile's WinWing FCU and EFIS setup in a WPF window: display data sources, button and
 * encoder actions, brightness, EFIS panel visibility, presets and a device layer condition.
 * Display bindings, brightness levels and EFIS flags live in the in-memory _state and reach
 * WinWingBindingsStore only through SaveConfiguration. Button and encoder actions, brightness
 * bindings and the layer condition are written to their stores as soon as they are set, under keys
 * built from the profile and GetDeviceGuid. Presets either replace parts of _state or write button
 * bindings at fixed indexes. The _isLoading and _brightnessInitialized flags keep handlers quiet
 * while controls are filled, and _isDirty drives the unsaved-changes prompts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.IO.Ports;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Diagnostics;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.WinWing;
using HangarControl.Devices.WinWing;
using HangarControl.Services.ControlBindings;
using HangarControl.Views.ControlBindings;
using Microsoft.Win32;
using System.Windows.Media.Media3D;

namespace HangarControl.Views.WinWing
{
    public partial class WinWingFcuConfigView : Window
    {
        /// <summary>
        /// Profile whose bindings this window edits; it is part of every store key used below.
        /// </summary>
        private readonly Guid _profileId;
        /// <summary>
        /// Device identifier that GetDeviceGuid hashes into a GUID when no DirectInput GUID is
        /// given; may be null.
        /// </summary>
        private readonly string? _deviceId;
        /// <summary>
        /// Preferred device identity; Guid.Empty makes GetDeviceGuid fall back to _deviceId or to a
        /// fixed GUID. It is also handed to the layer condition editor.
        /// </summary>
        private readonly Guid _directInputGuid;
        /// <summary>
        /// Loads and saves _state, and also holds brightness bindings, which
        /// OpenBrightnessBindingDialog writes through directly instead of waiting for
        /// SaveConfiguration.
        /// </summary>
        private readonly WinWingBindingsStore _bindingsStore;
        /// <summary>
        /// Button and encoder actions, keyed by scoped id and button index; writes through it
        /// happen when called, independent of SaveConfiguration and of Cancel.
        /// </summary>
        private readonly ButtonBindingStore _buttonStore;
        /// <summary>
        /// Working copy of display bindings, brightness levels, EFIS flags and the preset name;
        /// replaced wholesale by LoadBindings, LoadUserPreset and BtnLoadPreset_Click, and written
        /// only by SaveConfiguration.
        /// </summary>
        private WinWingBindingsStore.WinWingState _state;
        /// <summary>
        /// Layer conditions keyed by LayerDeviceKey; saves and deletes here take effect without the
        /// window's Save button.
        /// </summary>
        private readonly DeviceLayerStore _layerStore = new();
        /// <summary>
        /// Clipboard for the right-click Copy and Paste menu, holding one serialized ButtonBinding.
        /// Being static, a binding copied in one instance of this view can be pasted in another.
        /// Null until the first copy, which keeps Paste disabled.
        /// </summary>
        private static string? _copiedButtonJson;
        /// <summary>
        /// Set by every edit and cleared only by SaveConfiguration; BtnClose_Click and
        /// BtnCancel_Click prompt only while it is set.
        /// </summary>
        private bool _isDirty;

        // Button ID mapping for FCU panel
        private static readonly Dictionary<string, int> ButtonMap = new()
        {
            // Speed/Heading/Altitude/VS buttons
            ["FCU_SPD_MACH"] = 1, ["FCU_HDG_TRK"] = 2, ["FCU_METRIC_ALT"] = 3, ["FCU_VS_FPA"] = 4,
            ["FCU_SPD_PULL"] = 5, ["FCU_SPD_PUSH"] = 6, ["FCU_HDG_PULL"] = 7, ["FCU_HDG_PUSH"] = 8,
            ["FCU_ALT_PULL"] = 11, ["FCU_ALT_PUSH"] = 12, ["FCU_VS_PULL"] = 15, ["FCU_VS_PUSH"] = 16,

            // Mode buttons
            ["FCU_AP1"] = 23, ["FCU_AP2"] = 24, ["FCU_ATHR"] = 25, ["FCU_LOC"] = 26, ["FCU_EXPED"] = 27, ["FCU_APPR"] = 28,

            // Left EFIS panel buttons
            ["EFIS_L_FD"] = 32, ["EFIS_L_LS"] = 33, ["EFIS_L_CSTR"] = 34, ["EFIS_L_WPT"] = 35, ["EFIS_L_VORD"] = 36, ["EFIS_L_NDB"] = 37, ["EFIS_L_ARPT"] = 38,
            ["EFIS_L_BARO_PUSH"] = 39, ["EFIS_L_BARO_PULL"] = 40, ["EFIS_L_INHG"] = 43, ["EFIS_L_HPA"] = 44,
            ["EFIS_L_ROSE_ILS"] = 45, ["EFIS_L_ROSE_VOR"] = 46, ["EFIS_L_ROSE_NAV"] = 47, ["EFIS_L_ARC"] = 48, ["EFIS_L_PLAN"] = 49,
            ["EFIS_L_RANGE_10"] = 50, ["EFIS_L_RANGE_20"] = 51, ["EFIS_L_RANGE_40"] = 52, ["EFIS_L_RANGE_80"] = 53, ["EFIS_L_RANGE_160"] = 54, ["EFIS_L_RANGE_320"] = 55,
            ["EFIS_L_ADF1"] = 56, ["EFIS_L_1OFF"] = 57, ["EFIS_L_VOR1"] = 58, ["EFIS_L_ADF2"] = 59, ["EFIS_L_2OFF"] = 60, ["EFIS_L_VOR2"] = 61,

            // Right EFIS panel buttons
            ["EFIS_R_FD"] = 64, ["EFIS_R_LS"] = 65, ["EFIS_R_CSTR"] = 66, ["EFIS_R_WPT"] = 67, ["EFIS_R_VORD"] = 68, ["EFIS_R_NDB"] = 69, ["EFIS_R_ARPT"] = 70,
            ["EFIS_R_BARO_PUSH"] = 71, ["EFIS_R_BARO_PULL"] = 72, ["EFIS_R_INHG"] = 75, ["EFIS_R_HPA"] = 76,
            ["EFIS_R_ROSE_ILS"] = 77, ["EFIS_R_ROSE_VOR"] = 78, ["EFIS_R_ROSE_NAV"] = 79, ["EFIS_R_ARC"] = 80, ["EFIS_R_PLAN"] = 81,
            ["EFIS_R_RANGE_10"] = 82, ["EFIS_R_RANGE_20"] = 83, ["EFIS_R_RANGE_40"] = 84, ["EFIS_R_RANGE_80"] = 85, ["EFIS_R_RANGE_160"] = 86, ["EFIS_R_RANGE_320"] = 87,
            ["EFIS_R_VOR1"] = 88, ["EFIS_R_1OFF"] = 89, ["EFIS_R_ADF1"] = 90,
            ["EFIS_R_VOR2"] = 91, ["EFIS_R_2OFF"] = 92, ["EFIS_R_ADF2"] = 93,
        };

        // Encoder button mapping for FCU (CW, CCW and push button indexes)
        private static readonly Dictionary<string, (int CW, int CCW, int Push)> EncoderMap = new()
        {
            ["SPD"] = (10, 9, 6),   // Speed encoder
            ["HDG"] = (14, 13, 8),   // Heading encoder
            ["ALT_INNER"] = (18, 17, 12),  // Inner altitude
            ["ALT_OUTER"] = (22, 21, 12),  // Outer altitude
            ["VS"] = (22, 21, 16),   // VS encoder
            ["EFIS_L"] = (42, 41, -1), // Left EFIS baro encoder
            ["EFIS_R"] = (74, 73, -1), // Right EFIS baro encoder
        };

        /// <summary>
        /// Builds the window for one profile and device; directInputGuid may be Guid.Empty, in
        /// which case deviceId, if given, identifies the device.
        /// </summary>
        public WinWingFcuConfigView(Guid profileId, Guid directInputGuid, string? deviceId = null)
        {
            // The identifiers are stored first because GetDeviceGuid and LayerDeviceKey read them
            // during the loading calls below.
            _profileId = profileId;
            _directInputGuid = directInputGuid;
            _deviceId = deviceId;
            _bindingsStore = new WinWingBindingsStore();
            _buttonStore = new ButtonBindingStore();
            // LoadPresets reads AircraftPreset from this load; LoadBindings below loads _state
            // from the store again and fills the controls from that copy.
            _state = _bindingsStore.Load(profileId);

            // InitializeComponent has to run before the calls below, which all touch named
            // controls.
            InitializeComponent();
            ThemePalette.PinDark(this);

            // RefreshLayerConditionUI picks between the layer bar and the Set button; LoadPresets
            // then selects the matching preset entry under _isLoading, so no preset is applied
            // while opening.
            RefreshLayerConditionUI();
            LoadPresets();
            LoadBindings();
            UpdateBindingSummary();
            // Slider handlers act only from here on, so the values LoadBindings put into the
            // sliders neither push brightness to the device nor mark the window dirty.
            _brightnessInitialized = true;
        }

        // --- Window chrome handlers (custom title bar) ---
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles maximize instead of starting a drag; DragMove needs the left
            // button held, which this event guarantees.
            if (e.ClickCount == 2) { BtnMaxRestore_Click(sender, e); return; }
            DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnMaxRestore_Click(object sender, RoutedEventArgs e)
        {
            // The glyph is switched together with the state so the button always matches the
            // window's current size mode.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                MaxGlyph.Text = "▢";
            }
            else
            {
                WindowState = WindowState.Maximized;
                MaxGlyph.Text = "❐";
            }
        }

        /// <summary>
        /// Yes saves _state and closes with a true dialog result, No closes without saving, Cancel
        /// keeps the window open. Button, brightness and layer changes already written to their
        /// stores remain whichever answer is given.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Check for unsaved changes
            if (_isDirty)
            {
                var result = CustomMessageBox.Show(this,
                    "You have unsaved changes. Save before closing?",
                    "Unsaved Changes",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    SaveConfiguration();
                    // Close below still runs, so the window closes with DialogResult true.
                    DialogResult = true;
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }
            Close();
        }

        /// <summary>
        /// The folder is HangarControl\WinWingPresets under the Documents folder
        /// (SpecialFolder.Personal); CreateDirectory does nothing when it already exists, so the
        /// path is always present on return.
        /// </summary>
        private static string GetPresetsFolder()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "HangarControl", "WinWingPresets");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Rebuilds the selector as two built-in entries at indexes 0 and 1, then one "📄 name"
        /// entry per .json file in the presets folder, then "Custom..." last. Clearing and
        /// selecting raise SelectionChanged; _isLoading makes those events return without applying
        /// a preset.
        /// </summary>
        private void LoadPresets()
        {
            _isLoading = true;
            PresetSelector.Items.Clear();

            // Add built-in presets
            PresetSelector.Items.Add("MSFS Default (GA/Airliners)");
            PresetSelector.Items.Add("Airbus A320 (Fenix)");

            // Determine which preset matches current state
            if (string.Equals(_state.AircraftPreset, "Fenix A320", StringComparison.OrdinalIgnoreCase))
            {
                PresetSelector.SelectedIndex = 1;
            }
            else
            {
                PresetSelector.SelectedIndex = 0;
            }

            _isLoading = false;

            // Add user presets from folder
            try
            {
                // Any folder or file listing error is swallowed so the built-in entries and
                // "Custom..." still appear.
                var folder = GetPresetsFolder();
                if (Directory.Exists(folder))
                {
                    foreach (var file in Directory.GetFiles(folder, "*.json"))
                    {
                        var name = Path.GetFileNameWithoutExtension(file);
                        PresetSelector.Items.Add($"📄 {name}");
                    }
                }
            }
            catch { }

            // Added after the user presets; PresetSelector_SelectionChanged recognises it by its
            // text, not by position.
            PresetSelector.Items.Add("Custom...");
        }

        private void PresetSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by LoadPresets and by this handler's own resets.
            if (_isLoading) return;

            var selected = PresetSelector.SelectedItem?.ToString();
            // With no selected item the selector snaps back to the default entry; setting
            // SelectedIndex raises this handler again with _isLoading clear, and that second call
            // applies the default preset.
            if (string.IsNullOrEmpty(selected))
            {
                PresetSelector.SelectedIndex = 0;
                return;
            }

            if (selected == "Custom...")
            {
                // Reset and prompt to save
                _isLoading = true;
                PresetSelector.SelectedIndex = 0;
                _isLoading = false;
                BtnSavePreset_Click(sender, e);
                return;
            }

            // Index 0 is the default entry and is handled here directly; index 1 and user entries
            // go through ApplyPreset by name.
            if (PresetSelector.SelectedIndex == 0)
            {
                ApplyDefaultAirbusPreset();
                _isDirty = true;
                UpdateBindingSummary();
                return;
            }


            // For example "Airbus A320 (Fenix)" contains "Fenix" and applies the Fenix preset,
            // while "📄 Night" loads Night.json from the presets folder.
            ApplyPreset(selected);
        }

        /// <summary>
        /// Chooses by substring tests in this order: FlyByWire, Fenix, Default, PMDG, then the
        /// user-file prefix. A user entry whose name contains an earlier word, such as "📄 Fenix
        /// Copy", takes the built-in branch and its file is not read. A name matching no test
        /// changes nothing but still marks the window dirty.
        /// </summary>
        private void ApplyPreset(string presetName)
        {
            if (presetName.Contains("FlyByWire"))
            {
                ApplyFlyByWirePreset();
            }
            else if (presetName.Contains("Fenix"))
            {
                ApplyFenixPreset();
            }
            else if (presetName.Contains("Default"))
            {
                ApplyDefaultAirbusPreset();
            }
            else if (presetName.Contains("PMDG"))
            {
                ApplyPmdg737Preset();
            }
            else if (presetName.StartsWith("📄 "))
            {
                // User preset - load from file
                var userPresetName = presetName.Substring(3);
                // "📄" is two UTF-16 chars, plus the space makes three, so Substring(3) of "📄
                // Night" gives "Night", which LoadUserPreset turns into Night.json.
                LoadUserPreset(userPresetName);
            }

            // Set even when a user file was missing or failed to load.
            _isDirty = true;
            UpdateBindingSummary();
        }

        /// <summary>
        /// Points the four FCU displays at A32NX LVars with multiplier 1 and clears AircraftPreset;
        /// the EFIS displays and all button bindings are left as they were.
        /// </summary>
        private void ApplyFlyByWirePreset()
        {
            // A null AircraftPreset makes LoadPresets select the default entry the next time the
            // list is rebuilt.
            _state.AircraftPreset = null;
            _state.DisplayBindings["display:spd"] = new() { TargetKey = "display:spd", SourceType = "LVar", SourceName = "A32NX_AUTOPILOT_SPEED_SELECTED", Multiplier = 1.0 };
            _state.DisplayBindings["display:hdg"] = new() { TargetKey = "display:hdg", SourceType = "LVar", SourceName = "A32NX_AUTOPILOT_HEADING_SELECTED", Multiplier = 1.0 };
            _state.DisplayBindings["display:alt"] = new() { TargetKey = "display:alt", SourceType = "LVar", SourceName = "A32NX_AUTOPILOT_ALTITUDE_SELECTED", Multiplier = 1.0 };
            _state.DisplayBindings["display:vs"] = new() { TargetKey = "display:vs", SourceType = "LVar", SourceName = "A32NX_AUTOPILOT_VS_SELECTED", Multiplier = 1.0 };
        }

        /// <summary>Apply the Fenix A320 preset: N_ LVars drive the displays, and the
        /// buttons and encoders get the Fenix LVar and B: event bindings.</summary>
        private void ApplyFenixPreset()
        {
            // This exact string is what LoadPresets compares against to reselect the Fenix entry.
            _state.AircraftPreset = "Fenix A320";
            _state.DisplayBindings["display:spd"] = new() { TargetKey = "display:spd", SourceType = "LVar", SourceName = "N_FCU_SPEED", Multiplier = 1.0 };
            _state.DisplayBindings["display:hdg"] = new() { TargetKey = "display:hdg", SourceType = "LVar", SourceName = "N_FCU_HEADING", Multiplier = 1.0 };
            _state.DisplayBindings["display:alt"] = new() { TargetKey = "display:alt", SourceType = "LVar", SourceName = "N_FCU_ALTITUDE", Multiplier = 1.0 };
            _state.DisplayBindings["display:vs"] = new() { TargetKey = "display:vs", SourceType = "LVar", SourceName = "N_FCU_VS", Multiplier = 1.0 };
            // The EFIS baro displays use SourceType "Preset" with only a name, unlike the
            // SimVar-based baro sources of the default preset, which carry units and a multiplier.
            _state.DisplayBindings["efis:left"] = new() { TargetKey = "efis:left", SourceType = "Preset", SourceName = "Fenix A320 EFIS1 Baro" };
            _state.DisplayBindings["efis:right"] = new() { TargetKey = "efis:right", SourceType = "Preset", SourceName = "Fenix A320 EFIS2 Baro" };

            // The button bindings go to the button store straight away rather than through _state,
            // so Cancel does not undo them.
            ApplyFenixEncoderBindings();
        }

        /// <summary>Per-button Fenix bindings: mode buttons are momentary LVars, selector positions
        /// set an LVar to a fixed value, and knob rotation and push/pull fire B: events.</summary>
        private void ApplyFenixEncoderBindings()
        {
            // Every binding below is stored under this one scoped id; GetDeviceGuid must return
            // the same GUID in later sessions for them to be found again. The indexes are literals
            // and are not looked up in ButtonMap.
            var scopedId = ScopedIds.ForDevice(_profileId, GetDeviceGuid());

            // FCU mode buttons (press sets 1, release sets 2).
            SetFenixLVar(scopedId, 0, "S_FCU_SPD_MACH");
            SetFenixLVar(scopedId, 1, "S_FCU_LOC");
            SetFenixLVar(scopedId, 2, "S_FCU_HDGVS_TRKFPA");
            SetFenixLVar(scopedId, 3, "S_FCU_AP1");
            SetFenixLVar(scopedId, 4, "S_FCU_AP2");
            SetFenixLVar(scopedId, 5, "S_FCU_ATHR");
            SetFenixLVar(scopedId, 6, "S_FCU_EXPED");
            SetFenixLVar(scopedId, 7, "S_FCU_METRIC_ALT");
            SetFenixLVar(scopedId, 8, "S_FCU_APPR");

            // Speed knob rotation and push/pull (B: events).
            SetFenixBinding(scopedId, 9,  "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_SPEED_KNOB_Dec");
            // Each knob uses four consecutive indexes in the order rotate down, rotate up, push,
            // pull: 9–12 speed, 13–16 heading, 17–20 altitude, 21–24 vertical speed.
            SetFenixBinding(scopedId, 10, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_SPEED_KNOB_Inc");
            SetFenixBinding(scopedId, 11, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_SPEED_PUSH_Inc");
            SetFenixBinding(scopedId, 12, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_SPEED_PULL_Inc");

            // Heading encoder.
            SetFenixBinding(scopedId, 13, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_HEADING_KNOB_Dec");
            SetFenixBinding(scopedId, 14, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_HEADING_KNOB_Inc");
            SetFenixBinding(scopedId, 15, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_HEADING_PUSH_Inc");
            SetFenixBinding(scopedId, 16, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_HEADING_PULL_Inc");

            // Altitude encoder.
            SetFenixBinding(scopedId, 17, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_ALTITUDE_KNOB_Dec");
            SetFenixBinding(scopedId, 18, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_ALTITUDE_KNOB_Inc");
            SetFenixBinding(scopedId, 19, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_ALTITUDE_PUSH_Inc");
            SetFenixBinding(scopedId, 20, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_ALTITUDE_PULL_Inc");

            // VS encoder.
            SetFenixBinding(scopedId, 21, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_VS_KNOB_Dec");
            SetFenixBinding(scopedId, 22, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_VS_KNOB_Inc");
            SetFenixBinding(scopedId, 23, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_VS_PUSH_Inc");
            SetFenixBinding(scopedId, 24, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_VS_PULL_Inc");

            // ALT 100/1000 scale (LVar S_FCU_ALTITUDE_SCALE = 0/1).
            SetFenixLVarSet(scopedId, 25, "S_FCU_ALTITUDE_SCALE", 0);
            // Two indexes set the same LVar to different values, so each physical switch position
            // writes its own value instead of toggling.
            SetFenixLVarSet(scopedId, 26, "S_FCU_ALTITUDE_SCALE", 1);

            // ── L EFIS panel ────────────────────────────────────────────────
            // Left Baro knob rotation and push/pull.
            SetFenixBinding(scopedId, 41, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_EFIS1_BARO_KNOB_Dec");
            // Left baro: rotation at 41 and 42, push at 39 and pull at 40, the same indexes as the
            // EFIS_L encoder entry and the EFIS_L_BARO_PUSH and EFIS_L_BARO_PULL keys of
            // ButtonMap.
            SetFenixBinding(scopedId, 42, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_EFIS1_BARO_KNOB_Inc");
            SetFenixBinding(scopedId, 39, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_EFIS1_BARO_PUSH_Inc");
            SetFenixBinding(scopedId, 40, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_EFIS1_BARO_PULL_Inc");

            // Left mode buttons.
            SetFenixLVar(scopedId, 32, "S_FCU_EFIS1_FD");
            SetFenixLVar(scopedId, 33, "S_FCU_EFIS1_LS");
            SetFenixLVar(scopedId, 34, "S_FCU_EFIS1_CSTR");
            SetFenixLVar(scopedId, 35, "S_FCU_EFIS1_WPT");
            SetFenixLVar(scopedId, 36, "S_FCU_EFIS1_VORD");
            SetFenixLVar(scopedId, 37, "S_FCU_EFIS1_NDB");
            SetFenixLVar(scopedId, 38, "S_FCU_EFIS1_ARPT");

            // Left Baro INHG/HPA mode, ND mode and zoom.
            SetFenixLVarSet(scopedId, 43, "S_FCU_EFIS1_BARO_MODE", 0);  // INHG
            SetFenixLVarSet(scopedId, 44, "S_FCU_EFIS1_BARO_MODE", 1);  // HPA
            SetFenixLVarSet(scopedId, 45, "S_FCU_EFIS1_ND_MODE", 0);    // ROSE_ILS
            // Every selector position writes a fixed value; for example button 48 (ARC) stores
            // "LVAR:L:S_FCU_EFIS1_ND_MODE|MODE=Set|VAL=3" as its press action.
            SetFenixLVarSet(scopedId, 46, "S_FCU_EFIS1_ND_MODE", 1);    // ROSE_VOR
            SetFenixLVarSet(scopedId, 47, "S_FCU_EFIS1_ND_MODE", 2);    // ROSE_NAV
            SetFenixLVarSet(scopedId, 48, "S_FCU_EFIS1_ND_MODE", 3);    // ARC
            SetFenixLVarSet(scopedId, 49, "S_FCU_EFIS1_ND_MODE", 4);    // PLAN
            SetFenixLVarSet(scopedId, 50, "S_FCU_EFIS1_ND_ZOOM", 0);    // ZOOM10
            SetFenixLVarSet(scopedId, 51, "S_FCU_EFIS1_ND_ZOOM", 1);    // ZOOM20
            SetFenixLVarSet(scopedId, 52, "S_FCU_EFIS1_ND_ZOOM", 2);    // ZOOM40
            SetFenixLVarSet(scopedId, 53, "S_FCU_EFIS1_ND_ZOOM", 3);    // ZOOM80
            SetFenixLVarSet(scopedId, 54, "S_FCU_EFIS1_ND_ZOOM", 4);    // ZOOM160
            SetFenixLVarSet(scopedId, 55, "S_FCU_EFIS1_ND_ZOOM", 5);    // ZOOM320

            // Left NAV selectors (ADF1/1OFF/VOR1 = NAV1; ADF2/2OFF/VOR2 = NAV2).
            SetFenixLVarSet(scopedId, 56, "S_FCU_EFIS1_NAV1", 0);       // ADF1
            // NAV1 and NAV2 use the same 0/1/2 scale: ADF is 0, OFF is 1, VOR is 2.
            SetFenixLVarSet(scopedId, 57, "S_FCU_EFIS1_NAV1", 1);       // 1OFF
            SetFenixLVarSet(scopedId, 58, "S_FCU_EFIS1_NAV1", 2);       // VOR1
            SetFenixLVarSet(scopedId, 59, "S_FCU_EFIS1_NAV2", 0);
            SetFenixLVarSet(scopedId, 60, "S_FCU_EFIS1_NAV2", 1);
            SetFenixLVarSet(scopedId, 61, "S_FCU_EFIS1_NAV2", 2);

            // ── R EFIS panel ────────────────────────────────────────────────
            // Right Baro knob rotation and push/pull.
            SetFenixBinding(scopedId, 73, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_EFIS2_BARO_KNOB_Dec");
            // The right panel mirrors the left at indexes 32 higher: rotation 73 and 74, push 71,
            // pull 72, mode buttons from 64.
            SetFenixBinding(scopedId, 74, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_EFIS2_BARO_KNOB_Inc");
            SetFenixBinding(scopedId, 71, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_EFIS2_BARO_PUSH_Inc");
            SetFenixBinding(scopedId, 72, "B:FNX320_INPUT_KNOB_PUSHPULL_E_FCU_EFIS2_BARO_PULL_Inc");

            // Right mode buttons.
            SetFenixLVar(scopedId, 64, "S_FCU_EFIS2_FD");
            SetFenixLVar(scopedId, 65, "S_FCU_EFIS2_LS");
            SetFenixLVar(scopedId, 66, "S_FCU_EFIS2_CSTR");
            SetFenixLVar(scopedId, 67, "S_FCU_EFIS2_WPT");
            SetFenixLVar(scopedId, 68, "S_FCU_EFIS2_VORD");
            SetFenixLVar(scopedId, 69, "S_FCU_EFIS2_NDB");
            SetFenixLVar(scopedId, 70, "S_FCU_EFIS2_ARPT");

            // Right Baro INHG/HPA mode (LVAR_SET 0/1).
            SetFenixLVarSet(scopedId, 75, "S_FCU_EFIS2_BARO_MODE", 0);  // INHG
            SetFenixLVarSet(scopedId, 76, "S_FCU_EFIS2_BARO_MODE", 1);  // HPA

            // Right ND mode / zoom.
            SetFenixLVarSet(scopedId, 77, "S_FCU_EFIS2_ND_MODE", 0);    // ROSE_ILS
            SetFenixLVarSet(scopedId, 78, "S_FCU_EFIS2_ND_MODE", 1);    // ROSE_VOR
            SetFenixLVarSet(scopedId, 79, "S_FCU_EFIS2_ND_MODE", 2);    // ROSE_NAV
            SetFenixLVarSet(scopedId, 80, "S_FCU_EFIS2_ND_MODE", 3);    // ARC
            SetFenixLVarSet(scopedId, 81, "S_FCU_EFIS2_ND_MODE", 4);    // PLAN
            SetFenixLVarSet(scopedId, 82, "S_FCU_EFIS2_ND_ZOOM", 0);    // ZOOM10
            SetFenixLVarSet(scopedId, 83, "S_FCU_EFIS2_ND_ZOOM", 1);    // ZOOM20
            SetFenixLVarSet(scopedId, 84, "S_FCU_EFIS2_ND_ZOOM", 2);    // ZOOM40
            SetFenixLVarSet(scopedId, 85, "S_FCU_EFIS2_ND_ZOOM", 3);    // ZOOM80
            SetFenixLVarSet(scopedId, 86, "S_FCU_EFIS2_ND_ZOOM", 4);    // ZOOM160
            SetFenixLVarSet(scopedId, 87, "S_FCU_EFIS2_ND_ZOOM", 5);    // ZOOM320

            // Right NAV selectors (VOR1/1OFF/ADF1 = NAV1; VOR2/2OFF/ADF2 = NAV2).
            SetFenixLVarSet(scopedId, 88, "S_FCU_EFIS2_NAV1", 2);       // VOR1
            // The right NAV buttons run VOR, OFF, ADF, so the values count down 2, 1, 0 and each
            // position still writes the same value as its left-panel counterpart.
            SetFenixLVarSet(scopedId, 89, "S_FCU_EFIS2_NAV1", 1);       // 1OFF
            SetFenixLVarSet(scopedId, 90, "S_FCU_EFIS2_NAV1", 0);       // ADF1
            SetFenixLVarSet(scopedId, 91, "S_FCU_EFIS2_NAV2", 2);       // VOR2
            SetFenixLVarSet(scopedId, 92, "S_FCU_EFIS2_NAV2", 1);       // 2OFF
            SetFenixLVarSet(scopedId, 93, "S_FCU_EFIS2_NAV2", 0);       // ADF2
        }

        /// <summary>
        /// Only a Short action is stored, so nothing is sent on release; SimData 1 goes with the
        /// event on every press.
        /// </summary>
        private void SetFenixBinding(Guid scopedId, int buttonIndex, string bEvent)
        {
            // B: events are single SimConnect events fired on press, with SimData = 1.
            var binding = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = buttonIndex,
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = bEvent,
                    SimData = 1
                }
            };
            _buttonStore.Save(scopedId, binding);
        }

        /// <summary>
        /// Momentary two-state button: SetFenixLVar(id, 3, "S_FCU_AP1") stores press
        /// "LVAR:L:S_FCU_AP1|MODE=Set|VAL=1" and release "LVAR:L:S_FCU_AP1|MODE=Set|VAL=2". The
        /// LVar name, mode and value are packed into SimEvent as one string rather than separate
        /// fields.
        /// </summary>
        private void SetFenixLVar(Guid scopedId, int buttonIndex, string lvarName)
        {
            // Press sets the LVar to 1, release sets it to 2.
            var binding = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = buttonIndex,
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = $"LVAR:L:{lvarName}|MODE=Set|VAL=1"
                },
                Release = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = $"LVAR:L:{lvarName}|MODE=Set|VAL=2"
                }
            };
            _buttonStore.Save(scopedId, binding);
        }

        /// <summary>LVar that is set to a fixed value on press (e.g. S_FCU_ALTITUDE_SCALE).</summary>
        private void SetFenixLVarSet(Guid scopedId, int buttonIndex, string lvarName, int value)
        {
            // With no Release action the LVar keeps the written value until another button sets
            // it.
            var binding = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = buttonIndex,
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = $"LVAR:L:{lvarName}|MODE=Set|VAL={value}"
                }
            };
            _buttonStore.Save(scopedId, binding);
        }

        /// <summary>
        /// Serves the "MSFS Default" entry and the PMDG branch: SimVar display sources with
        /// explicit units and multiplier 1, the two EFIS baro sources, then the default button
        /// events.
        /// </summary>
        private void ApplyDefaultAirbusPreset()
        {
            _state.AircraftPreset = null;
            _state.DisplayBindings["display:spd"] = new() { TargetKey = "display:spd", SourceType = "SimVar", SourceName = "AUTOPILOT AIRSPEED HOLD VAR", Units = "knots", Multiplier = 1.0 };
            _state.DisplayBindings["display:hdg"] = new() { TargetKey = "display:hdg", SourceType = "SimVar", SourceName = "AUTOPILOT HEADING LOCK DIR", Units = "degrees", Multiplier = 1.0 };
            _state.DisplayBindings["display:alt"] = new() { TargetKey = "display:alt", SourceType = "SimVar", SourceName = "AUTOPILOT ALTITUDE LOCK VAR", Units = "feet", Multiplier = 1.0 };
            _state.DisplayBindings["display:vs"] = new() { TargetKey = "display:vs", SourceType = "SimVar", SourceName = "AUTOPILOT VERTICAL HOLD VAR", Units = "feet per minute", Multiplier = 1.0 };

            // EFIS baro pressure sources, both read in inches of mercury:
            //   left:  ×33.8639 → hPa
            //   right: ×100     → inHg in hundredths
            _state.DisplayBindings["efis:left"] = new()
            {
                TargetKey = "efis:left",
                SourceType = "SimVar",
                SourceName = "KOHLSMAN SETTING HG",
                Units = "inches of mercury",
                Multiplier = 33.8639,
                Offset = 0.0
            };
            // Worked values: a setting of 29.92 inHg shows as 29.92 × 33.8639 ≈ 1013.2 on the left
            // display and 29.92 × 100 = 2992 on the right; Offset 0 adds nothing.
            _state.DisplayBindings["efis:right"] = new()
            {
                TargetKey = "efis:right",
                SourceType = "SimVar",
                SourceName = "KOHLSMAN SETTING HG",
                Units = "inches of mercury",
                Multiplier = 100.0,
                Offset = 0.0
            };

            // The button events go straight to the button store, unlike the display bindings
            // above, which wait for SaveConfiguration.
            ApplyDefaultMsfsBindings();
        }

        private void ApplyDefaultMsfsBindings()
        {
            // Uses the same index layout as ApplyFenixEncoderBindings, with mode buttons 0–8 and
            // knobs in groups of four from 9. Indexes this method does not write, such as 25, 26,
            // 40, 72 or the EFIS zoom and NAV buttons, keep whatever was stored for them before.
            var scopedId = ScopedIds.ForDevice(_profileId, GetDeviceGuid());

            // FCU mode buttons.
            SetSimEvent(scopedId, 0, "AP_PANEL_SPEED_HOLD");
            SetSimEvent(scopedId, 1, "AP_LOC_HOLD");
            SetSimEvent(scopedId, 2, "AP_HDG_HOLD");
            SetSimEvent(scopedId, 3, "AP_MASTER");
            SetSimEvent(scopedId, 4, "YAW_DAMPER_TOGGLE");
            SetSimEvent(scopedId, 5, "AUTO_THROTTLE_ARM");
            SetSimEvent(scopedId, 6, "FLIGHT_LEVEL_CHANGE");
            SetSimEvent(scopedId, 7, "AP_ALT_HOLD");
            SetSimEvent(scopedId, 8, "AP_APR_HOLD");

            // Speed encoder rotation and push/pull.
            SetSimEvent(scopedId, 9, "AP_SPD_VAR_DEC");
            SetSimEvent(scopedId, 10, "AP_SPD_VAR_INC");
            SetSimEvent(scopedId, 11, "AP_PANEL_SPEED_HOLD");
            SetSimEvent(scopedId, 12, "AP_PANEL_SPEED_HOLD_TOGGLE");

            // Heading encoder.
            SetSimEvent(scopedId, 13, "HEADING_BUG_DEC");
            SetSimEvent(scopedId, 14, "HEADING_BUG_INC");
            SetSimEvent(scopedId, 15, "AP_HDG_HOLD");
            SetSimEvent(scopedId, 16, "AP_PANEL_HEADING_HOLD");

            // Altitude encoder.
            SetSimEvent(scopedId, 17, "AP_ALT_VAR_DEC");
            SetSimEvent(scopedId, 18, "AP_ALT_VAR_INC");
            SetSimEvent(scopedId, 19, "AP_ALT_HOLD");
            SetSimEvent(scopedId, 20, "AP_PANEL_ALTITUDE_HOLD");

            // VS encoder.
            SetSimEvent(scopedId, 21, "AP_VS_VAR_DEC");
            SetSimEvent(scopedId, 22, "AP_VS_VAR_INC");
            // The only call here that passes data: 0 is sent with the event as SimData, while
            // every other call leaves SimData null.
            SetSimEvent(scopedId, 23, "AP_VS_VAR_SET_ENGLISH", 0);
            SetSimEvent(scopedId, 24, "AP_VS_HOLD");

            // Left EFIS baro encoder.
            SetSimEvent(scopedId, 41, "KOHLSMAN_DEC");
            SetSimEvent(scopedId, 42, "KOHLSMAN_INC");
            // Only the baro push indexes (39 and 71) get an event; the pull indexes 40 and 72 get
            // none in this preset.
            SetSimEvent(scopedId, 39, "BAROMETRIC");
            // Right EFIS baro encoder.
            SetSimEvent(scopedId, 73, "KOHLSMAN_DEC");
            SetSimEvent(scopedId, 74, "KOHLSMAN_INC");
            SetSimEvent(scopedId, 71, "BAROMETRIC");

            // Left EFIS mode buttons
            SetSimEvent(scopedId, 32, "TOGGLE_FLIGHT_DIRECTOR");
            SetSimEvent(scopedId, 33, "AP_BC_HOLD"); // LS
            // The four ND mode positions share one event here, so ILS, VOR, NAV and ARC all send
            // AP_NAV1_HOLD on press.
            SetSimEvent(scopedId, 45, "AP_NAV1_HOLD"); // ILS
            SetSimEvent(scopedId, 46, "AP_NAV1_HOLD"); // VOR
            SetSimEvent(scopedId, 47, "AP_NAV1_HOLD"); // NAV
            SetSimEvent(scopedId, 48, "AP_NAV1_HOLD"); // ARC
            SetSimEvent(scopedId, 49, "AP_WING_LEVELER"); // PLAN
            // Right EFIS panel
            SetSimEvent(scopedId, 64, "TOGGLE_FLIGHT_DIRECTOR");
            SetSimEvent(scopedId, 65, "AP_BC_HOLD"); // LS
            SetSimEvent(scopedId, 77, "AP_NAV1_HOLD"); // ILS
            SetSimEvent(scopedId, 78, "AP_NAV1_HOLD"); // VOR
            SetSimEvent(scopedId, 79, "AP_NAV1_HOLD"); // NAV
            SetSimEvent(scopedId, 80, "AP_NAV1_HOLD"); // ARC
            SetSimEvent(scopedId, 81, "AP_WING_LEVELER"); // PLAN
        }

        /// <summary>
        /// Single press-action helper for the default preset; with data null, SimData stays null
        /// and nothing extra is sent.
        /// </summary>
        private void SetSimEvent(Guid scopedId, int buttonIndex, string simEvent, double? data = null)
        {
            var binding = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = buttonIndex,
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = simEvent,
                    SimData = data
                }
            };
            _buttonStore.Save(scopedId, binding);
        }

        /// <summary>
        /// PMDG entries reuse the default preset, display sources and button events included, and
        /// AircraftPreset ends up null.
        /// </summary>
        private void ApplyPmdg737Preset()
        {
            // PMDG 737 uses the default bindings
            ApplyDefaultAirbusPreset();
        }

        /// <summary>
        /// Replaces the whole _state with the file's contents, so display bindings, brightness
        /// levels and EFIS flags all come from the file, while bindings already in the button store
        /// stay untouched. A missing file does nothing; read or parse errors show a message and
        /// leave _state unchanged.
        /// </summary>
        private void LoadUserPreset(string name)
        {
            try
            {
                var folder = GetPresetsFolder();
                var path = Path.Combine(folder, name + ".json");
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var preset = JsonSerializer.Deserialize<WinWingBindingsStore.WinWingState>(json);
                    // Deserialize returns null for a JSON document that is just null; that case
                    // keeps the current state.
                    if (preset != null)
                    {
                        _state = preset;
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Failed to load preset: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes _state as indented JSON to the trimmed name plus .json in the presets folder,
        /// replacing any file of that name; "  Night " becomes Night.json and is listed as "📄
        /// Night". Only _state is written, not the button store bindings.
        /// </summary>
        private void BtnSavePreset_Click(object sender, RoutedEventArgs e)
        {
            var prompt = new TextPromptDialog { Owner = this, Prompt = "Enter preset name:", Title = "Save Preset" };
            if (prompt.ShowDialog() == true && !string.IsNullOrWhiteSpace(prompt.InputText))
            {
                try
                {
                    var folder = GetPresetsFolder();
                    var path = Path.Combine(folder, prompt.InputText.Trim() + ".json");
                    var json = JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(path, json);
                    // Rebuilding the list reselects an entry from _state.AircraftPreset, not the
                    // user preset just saved.
                    LoadPresets();
                    CustomMessageBox.Show(this, "Preset saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(this, $"Failed to save preset: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Same as LoadUserPreset but for any file the user picks; a successful load marks the
        /// window dirty, and a file holding JSON null leaves everything as it was without a
        /// message.
        /// </summary>
        private void BtnLoadPreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Load WinWing Preset",
                Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = ".json",
                InitialDirectory = GetPresetsFolder()
            };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var json = File.ReadAllText(dialog.FileName);
                    var preset = JsonSerializer.Deserialize<WinWingBindingsStore.WinWingState>(json);
                    if (preset != null)
                    {
                        _state = preset;
                        _isDirty = true;
                        UpdateBindingSummary();
                        CustomMessageBox.Show(this, "Preset loaded successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(this, $"Failed to load preset: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Serializes the current _state, unsaved edits included, to a file the user chooses;
        /// nothing is marked dirty or reloaded.
        /// </summary>
        private void BtnExportPreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export WinWing Preset",
                Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = ".json",
                FileName = "WinWingFCU_Preset"
            };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var json = JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(dialog.FileName, json);
                    CustomMessageBox.Show(this, "Preset exported successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(this, $"Failed to export preset: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnImportPreset_Click(object sender, RoutedEventArgs e)
        {
            // Import and Load share one implementation.
            BtnLoadPreset_Click(sender, e);
        }

        // --- Brightness Binding ---

        private void ChkEfisBaroBrightness_Changed(object sender, RoutedEventArgs e)
        {
            // Skipped while LoadBindings fills the checkboxes, so loading does not mark the window
            // dirty.
            if (_isLoading) return;
            // Either checkbox can raise this event before the other has been created during
            // InitializeComponent; the null test covers that case.
            if (ChkEfisLeftBaroBrightness == null || ChkEfisRightBaroBrightness == null) return;
            // Both flags are copied on every change, whichever checkbox raised it.
            _state.EfisLeftBaroBrightnessOverride = ChkEfisLeftBaroBrightness.IsChecked == true;
            _state.EfisRightBaroBrightnessOverride = ChkEfisRightBaroBrightness.IsChecked == true;
            _isDirty = true;
        }
        private void ChkEfis_Changed(object sender, RoutedEventArgs e)
        {
            // During loading LoadBindings sets panel visibility itself, so nothing here is needed
            // then.
            if (_isLoading) return;
            LeftEfisPanel.Visibility = ChkLeftEfis.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            RightEfisPanel.Visibility = ChkRightEfis.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            _state.ShowLeftEfis = ChkLeftEfis.IsChecked == true;
            _state.ShowRightEfis = ChkRightEfis.IsChecked == true;
            _isDirty = true;
            // Refreshing the brightness summary enables or disables the EFIS brightness buttons to
            // match the new checkbox state.
            UpdateBrightnessBindingSummary();
        }

        /// <summary>
        /// Enumerates WinWing devices and ticks the EFIS checkboxes from their display names,
        /// matching "EFIS-32L" and "EFIS-32R" without regard to case. Any exception is shown as a
        /// warning, and the checkboxes keep their previous state if it happens before they are set.
        /// </summary>
        private void BtnAutoDetectEfis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Re-enumerate devices to find EFIS panels
                var provider = new HangarControl.Devices.WinWing.WinWingProvider();
                var devices = provider.Enumerate().ToList();

                // Check if any EFIS panel devices were detected
                bool hasLeft = devices.Any(d => d.DisplayName?.Contains("EFIS-32L", StringComparison.OrdinalIgnoreCase) == true);
                bool hasRight = devices.Any(d => d.DisplayName?.Contains("EFIS-32R", StringComparison.OrdinalIgnoreCase) == true);

                // Some devices report both EFIS panels as a single device
                if (!hasLeft && !hasRight)
                {
                    // Check if both EFIS-32L and EFIS-32R are reported as combined
                    if (devices.Any(d => d.DisplayName?.Contains("EFIS-32L") == true && d.DisplayName?.Contains("EFIS-32R") == true))
                    {
                        hasLeft = true;
                        hasRight = true;
                    }
                }

                ChkLeftEfis.IsChecked = hasLeft;
                ChkRightEfis.IsChecked = hasRight;

                // Only the right panel found gives "Detected: Right EFIS"; both give "Detected:
                // Left EFIS + Right EFIS"; neither gives the no-panels text.
                var message = (hasLeft || hasRight)
                    ? $"Detected: {(hasLeft ? "Left EFIS" : "")}{(hasLeft && hasRight ? " + " : "")}{(hasRight ? "Right EFIS" : "")}"
                    : "No EFIS panels detected. They may be integrated with the FCU.";

                CustomMessageBox.Show(this, message, "Auto-Detect", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Auto-detect failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // --- Display Bindings ---

        private void DisplaySpd_Click(object sender, MouseButtonEventArgs e)
        {
            // Each display click passes a fixed key; presets and UpdateBindingSummary use the same
            // keys, so a new display needs its key kept identical in all three places.
            OpenDisplayBindingDialog("display:spd", "Speed Display");
        }

        private void DisplayHdg_Click(object sender, MouseButtonEventArgs e)
        {
            OpenDisplayBindingDialog("display:hdg", "Heading Display");
        }

        private void DisplayAlt_Click(object sender, MouseButtonEventArgs e)
        {
            OpenDisplayBindingDialog("display:alt", "Altitude Display");
        }

        private void DisplayVs_Click(object sender, MouseButtonEventArgs e)
        {
            OpenDisplayBindingDialog("display:vs", "Vertical Speed Display");
        }

        private void EfisLeftQnh_Click(object sender, MouseButtonEventArgs e)
        {
            OpenDisplayBindingDialog("efis:left", "Left EFIS QNH Display");
        }

        private void EfisRightQnh_Click(object sender, MouseButtonEventArgs e)
        {
            OpenDisplayBindingDialog("efis:right", "Right EFIS QNH Display");
        }

        /// <summary>
        /// Opens the editor with the current binding, null when none exists, and on OK with a
        /// result stores it under targetKey in _state only; the store sees it when the window is
        /// saved.
        /// </summary>
        private void OpenDisplayBindingDialog(string targetKey, string displayName)
        {
            _state.DisplayBindings.TryGetValue(targetKey, out var existing);

            var dialog = new WinWingDisplayBindingDialog(displayName, existing) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                // The key is forced to targetKey so the stored binding always matches its
                // dictionary entry, whatever the dialog returned.
                dialog.Result.TargetKey = targetKey;
                _state.DisplayBindings[targetKey] = dialog.Result;
                _isDirty = true;
                UpdateBindingSummary();
            }
        }

        // --- Encoder Bindings ---

        private void EncoderSpd_Click(object sender, MouseButtonEventArgs e)
        {
            OpenEncoderBindingDialog("SPD", "Speed Encoder");
        }

        private void EncoderHdg_Click(object sender, MouseButtonEventArgs e)
        {
            OpenEncoderBindingDialog("HDG", "Heading Encoder");
        }

        private void EncoderAltInner_Click(object sender, MouseButtonEventArgs e)
        { OpenEncoderBindingDialog("ALT_INNER", "Altitude Inner Encoder"); }

        private void EncoderAltOuter_Click(object sender, MouseButtonEventArgs e)
        { OpenEncoderBindingDialog("ALT_OUTER", "Altitude Outer Encoder"); }

        private void EncoderVs_Click(object sender, MouseButtonEventArgs e)
        { OpenEncoderBindingDialog("VS", "V/S Encoder"); }

        /// <summary>
        /// Opens the ordinary button editor for the VS push index, 16; the Push &gt;= 0 test
        /// matters for the EFIS entries, whose push is -1.
        /// </summary>
        private void EncoderVsPush_Click(object sender, MouseButtonEventArgs e)
        {
            if (EncoderMap.TryGetValue("VS", out var enc) && enc.Push >= 0)
                OpenButtonBindingDialog(enc.Push, "V/S Push");
        }

        private void EfisLeftEncoder_Click(object sender, MouseButtonEventArgs e)
        { OpenEncoderBindingDialog("EFIS_L", "Left EFIS Baro Encoder"); }

        private void EfisRightEncoder_Click(object sender, MouseButtonEventArgs e)
        { OpenEncoderBindingDialog("EFIS_R", "Right EFIS Baro Encoder"); }

        /// <summary>
        /// Unknown keys do nothing. The dialog gets the scoped id plus the CW, CCW and push indexes
        /// and does its own storing; this view only marks itself dirty and refreshes the summaries
        /// when it returns true. ALT_OUTER and VS share rotation indexes 21 and 22, so both dialogs
        /// work on the same stored rotation bindings.
        /// </summary>
        private void OpenEncoderBindingDialog(string encoderKey, string displayName)
        {
            if (!EncoderMap.TryGetValue(encoderKey, out var encoder)) return;

            var scopedId = ScopedIds.ForDevice(_profileId, GetDeviceGuid());
            var dialog = new WinWingEncoderConfigDialog(scopedId, displayName, encoder.CW, encoder.CCW, encoder.Push) { Owner = this };
            var result = dialog.ShowDialog();
            if (result == true)
            {
                _isDirty = true;
                UpdateBindingSummary();
            }
        }
        // --- Brightness Bindings (Button/Encoder/Axis → FCU brightness) ---

        private void BtnBindFcuDisplay_Click(object sender, RoutedEventArgs e)
        {
            OpenBrightnessBindingDialog("fcu:display", "FCU Display Brightness");
        }

        private void BtnBindFcuButtons_Click(object sender, RoutedEventArgs e)
        {
            OpenBrightnessBindingDialog("fcu:buttons", "FCU Button Brightness");
        }

        private void BtnBindEfisDisplay_Click(object sender, RoutedEventArgs e)
        {
            OpenBrightnessBindingDialog("efis:display", "EFIS Display Brightness");
        }

        private void BtnBindEfisButtons_Click(object sender, RoutedEventArgs e)
        {
            OpenBrightnessBindingDialog("efis:buttons", "EFIS Button Brightness");
        }

        /// <summary>
        /// Edits one brightness binding and, unlike display edits, writes it to the bindings store
        /// at once while mirroring it into _state. A true dialog result with a null Result clears
        /// the binding; a false result changes nothing.
        /// </summary>
        private void OpenBrightnessBindingDialog(string targetKey, string displayName)
        {
            var existing = _bindingsStore.GetBrightnessBinding(_profileId, targetKey);
            var dialog = new WinWingBrightnessBindingDialog(displayName, existing) { Owner = this };
            
            if (dialog.ShowDialog() == true)
            {
                if (dialog.Result != null)
                {
                    // Same key forcing as for display bindings, so the store entry and its key
                    // always agree.
                    dialog.Result.TargetKey = targetKey;
                    _bindingsStore.SetBrightnessBinding(_profileId, dialog.Result);
                    (_state.BrightnessBindings ??= new(StringComparer.OrdinalIgnoreCase))[targetKey] = dialog.Result;
                    HangarControl.Diagnostics.Services.HcLog.Trace("WinWingFcuConfigView", $"[WinWingFcuConfig] Saved brightness binding: {targetKey} = {dialog.Result.BindingType}");
                }
                else
                {
                    // The ?. skips the removal when _state has no brightness dictionary yet.
                    _bindingsStore.ClearBrightnessBinding(_profileId, targetKey);
                    _state.BrightnessBindings?.Remove(targetKey);
                    HangarControl.Diagnostics.Services.HcLog.Trace("WinWingFcuConfigView", $"[WinWingFcuConfig] Cleared brightness binding: {targetKey}");
                }
                // The change is also made in _state in place, so a later save keeps it and the
                // window's unsaved edits are not replaced by the stored state.
                _isDirty = true;
                UpdateBrightnessBindingSummary();
                // The runtime reloads while the window is still open, so the device follows the
                // new binding before the window is saved.
                HangarControl.Services.WinWing.WinWingRuntime.Instance.ReloadBindingsForProfile(_profileId);
            }
        }

        /// <summary>
        /// Refreshes the four brightness labels from the bindings store and enables the EFIS
        /// brightness buttons only when at least one EFIS checkbox is ticked.
        /// </summary>
        private void UpdateBrightnessBindingSummary()
        {
            UpdateBrightnessBindingText(TxtFcuDisplayBinding, "fcu:display");
            UpdateBrightnessBindingText(TxtFcuButtonsBinding, "fcu:buttons");
            UpdateBrightnessBindingText(TxtEfisDisplayBinding, "efis:display");
            UpdateBrightnessBindingText(TxtEfisButtonsBinding, "efis:buttons");
            
            // Enable/disable EFIS binding buttons based on visibility
            bool showEfis = ChkLeftEfis.IsChecked == true || ChkRightEfis.IsChecked == true;
            BtnBindEfisDisplay.IsEnabled = showEfis;
            BtnBindEfisButtons.IsEnabled = showEfis;
            
            // This replaces the text UpdateBrightnessBindingText wrote for the two EFIS rows
            // above.
            if (!showEfis)
            {
                TxtEfisDisplayBinding.Text = "(no EFIS panels)";
                TxtEfisButtonsBinding.Text = "(no EFIS panels)";
            }
        }

        /// <summary>
        /// Reads the bindings store, not _state, so it shows what OpenBrightnessBindingDialog last
        /// wrote. No binding, or type None, shows grey "(not bound)"; otherwise light text such as
        /// "Button ±5%" for a StepPercent of 5 or "Axis (inverted)" for an inverted axis.
        /// </summary>
        private void UpdateBrightnessBindingText(System.Windows.Controls.TextBlock textBlock, string targetKey)
        {
            var binding = _bindingsStore.GetBrightnessBinding(_profileId, targetKey);
            if (binding == null || binding.BindingType == WinWingBindingsStore.BrightnessBindingType.None)
            {
                textBlock.Text = "(not bound)";
                textBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88));
            }
            else
            {
                string text = binding.BindingType switch
                {
                    WinWingBindingsStore.BrightnessBindingType.Button => $"Button ±{binding.StepPercent}%",
                    WinWingBindingsStore.BrightnessBindingType.Encoder => $"Encoder ±{binding.EncoderStepPercent}%",
                    WinWingBindingsStore.BrightnessBindingType.Axis => $"Axis{(binding.AxisInvert ? " (inverted)" : "")}",
                    _ => "(not bound)"
                };
                textBlock.Text = text;
                textBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xDD, 0xDD, 0xDD));
            }
        }

        // --- Button Bindings ---
        private void Window_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walk up the visual tree from the clicked element to find the one tagged
            // with a ButtonMap key, so clicks on an inner TextBlock still resolve.
            string? tag = null;
            var source = e.OriginalSource as FrameworkElement;
            // The walk stops at the first element whose Tag is a ButtonMap key, or when the parent
            // is null or not a FrameworkElement.
            while (source != null && tag == null)
            {
                if (source.Tag is string s && ButtonMap.ContainsKey(s)) tag = s;
                source = System.Windows.Media.VisualTreeHelper.GetParent(source) as FrameworkElement;
            }
            // Right clicks on anything without such a tag fall through to normal handling.
            if (tag == null) return;
            // ButtonMap keys are the Tag strings of panel elements; a right click inside the
            // element tagged "FCU_AP1" resolves to index 23.
            var buttonIndex = ButtonMap[tag];

            // Captured by both menu actions below, so they act on the device and button chosen at
            // right-click time.
            var scopedId = ScopedIds.ForDevice(_profileId, GetDeviceGuid());
            var ctx = new System.Windows.Controls.ContextMenu
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1C, 0x1C, 0x1C)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x40, 0x40, 0x40)),
                BorderThickness = new Thickness(1)
            };

            var copyItem = new System.Windows.Controls.MenuItem
            {
                Header = "Copy Binding",
                Foreground = System.Windows.Media.Brushes.Gainsboro,
                Background = System.Windows.Media.Brushes.Transparent
            };
            // Copies the stored binding; when nothing is stored for this button the previous
            // clipboard content is kept.
            copyItem.Click += (_, __) =>
            {
                var b = _buttonStore.Load(scopedId, buttonIndex);
                if (b != null) _copiedButtonJson = JsonSerializer.Serialize(b);
            };

            // Disabled when nothing has been copied yet in this process.
            var pasteItem = new System.Windows.Controls.MenuItem
            {
                Header = "Paste Binding",
                Foreground = System.Windows.Media.Brushes.Gainsboro,
                Background = System.Windows.Media.Brushes.Transparent,
                IsEnabled = _copiedButtonJson != null
            };
            pasteItem.Click += (_, __) =>
            {
                if (_copiedButtonJson == null) return;
                // A fresh object is deserialized for each paste, so pasting into several buttons
                // gives independent bindings.
                var pasted = JsonSerializer.Deserialize<ButtonBindingStore.ButtonBinding>(_copiedButtonJson);
                if (pasted == null) return;
                // The copy still carries its source index; rewriting it binds the copy to the
                // clicked button.
                pasted.ButtonIndex = buttonIndex;
                _buttonStore.Save(scopedId, pasted);
                _isDirty = true;
                UpdateBindingSummary();
            };

            ctx.Items.Add(copyItem);
            ctx.Items.Add(pasteItem);
            ctx.IsOpen = true;
            // Marked handled so no further right-click handling runs once this menu is open.
            e.Handled = true;
        }
        /// <summary>
        /// Left-click entry point for tagged buttons: Tag "EFIS_L_ARPT" opens index 38 with the
        /// title "EFIS L ARPT". Elements whose Tag is missing or not a ButtonMap key are ignored.
        /// </summary>
        private void FcuButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                var tag = fe.Tag as string;
                if (tag != null && ButtonMap.TryGetValue(tag, out var buttonIndex))
                {
                    OpenButtonBindingDialog(buttonIndex, tag.Replace("_", " "));
                }
            }
        }

        /// <summary>
        /// Loads the stored binding, converts it into per-press-type configs for
        /// UnifiedBindingWindow, and on a saved result converts back and stores it. The summaries
        /// are refreshed however the editor closes.
        /// </summary>
        private void OpenButtonBindingDialog(int buttonIndex, string displayName)
        {
            var scopedId = ScopedIds.ForDevice(_profileId, GetDeviceGuid());
            var existing = _buttonStore.Load(scopedId, buttonIndex);
            // With no stored binding the editor opens with no preloaded configs.
            Dictionary<PressType, PressTypeConfig>? preloaded = existing != null ? BuildUnifiedConfigsFromStore(existing) : null;

            var editor = new UnifiedBindingWindow(scopedId, buttonIndex, $"WinWing FCU - {displayName}", preloaded) { Owner = this };
            var ok = editor.ShowDialog();
            // The dialog result, editor.WasSaved and ResultConfigs must all hold before anything
            // is written.
            if (ok == true && editor.WasSaved && editor.ResultConfigs != null)
            {
                var saved = BuildStoreBindingFromUnified(buttonIndex, editor.ResultConfigs, existing);
                _buttonStore.Save(scopedId, saved);
                _isDirty = true;
            }
            UpdateBindingSummary();
        }

        /// <summary>
        /// Starts from DeviceConfigView's conversion and adds configs only for press types it left
        /// out. Add skips an action that is null, has a nonzero mode, already has an entry, or
        /// carries conditional actions; of the rest, only run-executable, TacPad, mouse,
        /// touch-panel page and network kinds produce a config, and any other kind adds nothing.
        /// </summary>
        private static Dictionary<PressType, PressTypeConfig>? BuildUnifiedConfigsFromStore(ButtonBindingStore.ButtonBinding b)
        {
            var dict = DeviceConfigView.BuildUnifiedConfigsFromStore(b);
            void Add(PressType pt, ButtonBindingStore.ActionSpec? a, int mode)
            {
                if (a == null || mode != 0 || dict.ContainsKey(pt)) return;
                if (a.ConditionalActions != null && a.ConditionalActions.Count > 0) return;
                // Every added press type shares the binding-level Description, with null turned
                // into an empty string.
                var cfg = new PressTypeConfig { PressType = pt, Description = b.Description ?? "" };
                switch (a.Kind)
                {
                    case ButtonBindingStore.ActionKind.RunExecutable:
                        cfg.ActionType = ActionType.RunExecutable;
                        cfg.ExecutablePath = a.ExecutablePath;
                        cfg.ExecutableArgs = a.ExecutableArgs;
                        cfg.ExecutableWorkingDir = a.ExecutableWorkingDir;
                        cfg.ExecutableWindowStyle = a.ExecutableWindowStyle;
                        break;
                    case ButtonBindingStore.ActionKind.TacPadControls:
                        cfg.ActionType = ActionType.TacPadControls;
                        // The stored SimEvent string is turned back into a TacPad mode number
                        // through IndexOf.
                        cfg.TacPadMode = Services.TacPad.TacPadControlsAction.IndexOf(a.SimEvent);
                        break;
                    case ButtonBindingStore.ActionKind.Mouse:
                        cfg.ActionType = ActionType.Mouse;
                        cfg.MouseAction = a.MouseAction;
                        break;
                    case ButtonBindingStore.ActionKind.TouchPanelPageNav:
                        cfg.ActionType = ActionType.TouchPanelPage;
                        cfg.TouchPanelTargetId = a.TouchPanelTargetId;
                        cfg.TouchPanelPageTarget = a.TouchPanelPageTarget;
                        break;
                    case ButtonBindingStore.ActionKind.SendNetwork:
                        cfg.ActionType = ActionType.SendNetwork;
                        cfg.NetworkProtocol = a.NetworkProtocol;
                        cfg.NetworkHost = a.NetworkHost;
                        cfg.NetworkPort = a.NetworkPort;
                        cfg.NetworkPayload = a.NetworkPayload;
                        cfg.NetworkAppendNewline = a.NetworkAppendNewline;
                        break;
                    default:
                        return;
                }
                dict[pt] = cfg;
            }
            // The five press types read the binding's Short, DoubleTap, Long, Release and Hold
            // actions, each with its own mode field.
            Add(PressType.SinglePress, b.Short, b.ShortActionMode);
            Add(PressType.DoubleTap, b.DoubleTap, b.DoubleTapActionMode);
            Add(PressType.LongPress, b.Long, b.LongActionMode);
            Add(PressType.Release, b.Release, b.ReleaseActionMode);
            Add(PressType.Hold, b.Hold, b.HoldActionMode);
            return dict;
        }

        /// <summary>
        /// Conversion is left entirely to DeviceConfigView, which receives null in place of
        /// existing, so the new binding comes only from buttonIndex and cfgs.
        /// </summary>
        private static ButtonBindingStore.ButtonBinding BuildStoreBindingFromUnified(int buttonIndex, Dictionary<PressType, PressTypeConfig> cfgs, ButtonBindingStore.ButtonBinding? existing)
        {
            return DeviceConfigView.BuildStoreBindingFromUnified(buttonIndex, cfgs, null);
        }

        /// <summary>
        /// Reloads _state from the store and pushes its values into the checkboxes, panels and
        /// sliders under _isLoading. Panel visibility is set here because ChkEfis_Changed returns
        /// early while loading. During construction the slider handlers also return, since
        /// _brightnessInitialized is still false.
        /// </summary>
        private void LoadBindings()
        {
            _isLoading = true;
            _state = _bindingsStore.Load(_profileId);

            ChkLeftEfis.IsChecked = _state.ShowLeftEfis;
            ChkRightEfis.IsChecked = _state.ShowRightEfis;
            LeftEfisPanel.Visibility = _state.ShowLeftEfis ? Visibility.Visible : Visibility.Collapsed;
            RightEfisPanel.Visibility = _state.ShowRightEfis ? Visibility.Visible : Visibility.Collapsed;

            SliderFcuDisplay.Value = _state.FcuDisplayBrightness;
            SliderFcuButtons.Value = _state.FcuButtonBrightness;
            SliderEfisDisplay.Value = _state.EfisDisplayBrightness;
            SliderEfisButtons.Value = _state.EfisButtonBrightness;
            ChkEfisLeftBaroBrightness.IsChecked = _state.EfisLeftBaroBrightnessOverride;
            ChkEfisRightBaroBrightness.IsChecked = _state.EfisRightBaroBrightnessOverride;

            _isLoading = false;
            // Runs after _isLoading is cleared; it only reads the store and writes labels and
            // button states.
            UpdateBrightnessBindingSummary();
        }

        /// <summary>
        /// Rebuilds two text lists: the four FCU display bindings from _state, then four encoders
        /// from the button store. A display counts as configured only with a non-empty SourceName;
        /// "display:spd" bound to the N_FCU_SPEED LVar shows "SPD: LVar: N_FCU_SPEED" in light
        /// text, otherwise grey "(not configured)".
        /// </summary>
        private void UpdateBindingSummary()
        {
            // Update display binding summary
            DisplayBindingsSummary.Children.Clear();
            var displayTargets = new[] { "display:spd", "display:hdg", "display:alt", "display:vs" };
            foreach (var target in displayTargets)
            {
                // "display:hdg" splits to "hdg", shown as "HDG".
                var label = target.Split(':')[1].ToUpper();
                var binding = "(not configured)";
                var color = Color.FromRgb(0x88, 0x88, 0x88);

                if (_state.DisplayBindings.TryGetValue(target, out var db) && !string.IsNullOrEmpty(db.SourceName))
                {
                    binding = $"{db.SourceType}: {db.SourceName}";
                    color = Color.FromRgb(0xDD, 0xDD, 0xDD);
                }

                DisplayBindingsSummary.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"{label}: {binding}",
                    FontSize = 11,
                    Foreground = new System.Windows.Media.SolidColorBrush(color)
                });
            }

            // Update encoder binding summary
            EncoderBindingsSummary.Children.Clear();
            var scopedId = ScopedIds.ForDevice(_profileId, GetDeviceGuid());
            // ALT_OUTER and the EFIS encoders are not listed, and each listed encoder is
            // summarised only by the Short action at its CW index.
            var encoderKeys = new[] { "SPD", "HDG", "ALT_INNER", "VS" };
            foreach (var key in encoderKeys)
            {
                // "ALT_INNER" is shown as "ALT".
                var label = key.Replace("_INNER", "");
                var binding = "(not configured)";
                var color = Color.FromRgb(0x88, 0x88, 0x88);

                if (EncoderMap.TryGetValue(key, out var enc))
                {
                    var cwBinding = _buttonStore.Load(scopedId, enc.CW);
                    // A stored binding whose Short action has Kind None counts as not configured.
                    if (cwBinding?.Short != null && cwBinding.Short.Kind != ButtonBindingStore.ActionKind.None)
                    {
                        binding = cwBinding.Short.ToDisplay();
                        color = Color.FromRgb(0xDD, 0xDD, 0xDD);
                    }
                }

                EncoderBindingsSummary.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"{label}: {binding}",
                    FontSize = 11,
                    Foreground = new System.Windows.Media.SolidColorBrush(color)
                });
            }
        }

        // --- Layer Condition ---

        private string LayerDeviceKey => DeviceLayerStore.KeyFromScopedId(
            ScopedIds.ForDevice(_profileId, GetDeviceGuid()));

        /// <summary>
        /// Shows the layer bar with its summary and enabled flag when a layer with a non-blank
        /// condition variable exists; otherwise only the Set button is shown.
        /// </summary>
        private void RefreshLayerConditionUI()
        {
            var key = LayerDeviceKey;
            var layer = _layerStore.Load(key);

            if (layer != null && !string.IsNullOrWhiteSpace(layer.ConditionVariable))
            {
                LayerConditionBar.Visibility = Visibility.Visible;
                BtnSetLayer.Visibility = Visibility.Collapsed;
                LayerConditionSummary.Text = DeviceLayerStore.GetConditionSummary(layer);
                ChkLayerEnabled.IsChecked = layer.Enabled;
            }
            else
            {
                LayerConditionBar.Visibility = Visibility.Collapsed;
                BtnSetLayer.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Edits the condition in UnifiedConditionEditorDialog, asks whether it gates buttons only
        /// or buttons and axes, and saves at once. A new layer starts enabled; an edited one keeps
        /// its Enabled value.
        /// </summary>
        private void BtnLayerEdit_Click(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            var existing = _layerStore.Load(key);

            var editor = new UnifiedConditionEditorDialog(_directInputGuid,
                existing?.ConditionVariable, existing?.ConditionOperator, existing?.ConditionValue);
            editor.Owner = this;
            var ok = editor.ShowDialog();
            if (ok == true)
            {
                var modeResult = CustomMessageBox.Show(this,
                    "Which inputs should this layer condition gate?\n\nYes = Buttons Only: Axes always pass through, only buttons and encoders are gated.\n\nNo = All Inputs: Both buttons and axes are gated by this condition.",
                    "Layer Mode",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Yes maps to ButtonsOnly; any other answer maps to ButtonsAndAxes.
                var mode = modeResult == MessageBoxResult.Yes
                    ? DeviceLayerStore.LayerMode.ButtonsOnly
                    : DeviceLayerStore.LayerMode.ButtonsAndAxes;

                var layer = new DeviceLayerStore.DeviceLayer
                {
                    DeviceKey = key,
                    ConditionVariable = editor.ResultVariable,
                    ConditionOperator = editor.ResultOperator,
                    ConditionValue = editor.ResultValue,
                    Mode = mode,
                    Enabled = existing?.Enabled ?? true
                };
                _layerStore.Save(layer);
                // The gate's cache for this key is invalidated after every layer save or delete
                // here, so it does not keep the layer it held before.
                DeviceLayerGate.InvalidateCache(key);
                RefreshLayerConditionUI();
            }
        }

        /// <summary>
        /// Deletes this device's layer after confirmation; the deletion does not depend on the
        /// window's Save or Cancel.
        /// </summary>
        private void BtnLayerClear_Click(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            var result = CustomMessageBox.Show(this,
                "Remove the layer condition from this device?",
                "Clear Layer Condition",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _layerStore.Delete(key);
                DeviceLayerGate.InvalidateCache(key);
                RefreshLayerConditionUI();
            }
        }

        /// <summary>
        /// Does nothing when no layer is stored; otherwise the new flag is saved immediately.
        /// </summary>
        private void ChkLayerEnabled_Changed(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            var layer = _layerStore.Load(key);
            if (layer != null)
            {
                layer.Enabled = ChkLayerEnabled.IsChecked == true;
                _layerStore.Save(layer);
                DeviceLayerGate.InvalidateCache(key);
            }
        }

        /// <summary>
        /// Identity behind every store key in this window, chosen in order: the DirectInput GUID if
        /// non-empty, else an MD5 of the UTF-8 device id, else one fixed GUID. The same inputs
        /// always give the same GUID, so bindings written in one session are found in the next.
        /// </summary>
        private Guid GetDeviceGuid()
        {
            if (_directInputGuid != Guid.Empty)
                return _directInputGuid;

            if (!string.IsNullOrEmpty(_deviceId))
            {
                // Generate deterministic GUID from device ID
                using var md5 = System.Security.Cryptography.MD5.Create();
                var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(_deviceId));
                // MD5 yields exactly 16 bytes, the length Guid's byte-array constructor requires.
                return new Guid(hash);
            }

            // Every device with neither identifier gets this one GUID and so shares one set of
            // bindings per profile.
            return new Guid("57494E57-494E-4743-4655-000000000001");
        }

        /// <summary>
        /// Shows help text only; nothing is changed.
        /// </summary>
        private void BtnViewAllBindings_Click(object sender, RoutedEventArgs e)
        {
            CustomMessageBox.Show(this,
                "Click on any display, encoder, or button in the visual panel above to configure its binding.\n\n" +
                "• Displays: Configure which SimVar or LVar shows on the FCU screen\n" +
                "• Encoders: Configure CW/CCW rotation actions\n" +
                "• Buttons: Configure press actions (AP1, AP2, LOC, APPR, etc.)",
                "How to Configure", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// After confirmation, clears display bindings in _state and button indexes 0 to 99 in the
        /// button store. The button part goes to the store at once; the display part only when the
        /// window is saved. The range covers every index used in this file, the highest being 93.
        /// </summary>
        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            var result = CustomMessageBox.Show(this,
                "Clear all WinWing FCU bindings for this profile?\n\nThis cannot be undone.",
                "Clear All Bindings",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                _state.DisplayBindings.Clear();
                var scopedId = ScopedIds.ForDevice(_profileId, GetDeviceGuid());
                for (int i = 0; i < 100; i++)
                {
                    _buttonStore.Clear(scopedId, i);
                }
                _isDirty = true;
                UpdateBindingSummary();
            }
        }

        /// <summary>
        /// Discarding only drops _state edits; button, brightness and layer changes already in
        /// their stores remain.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isDirty)
            {
                var result = CustomMessageBox.Show(this,
                    "Discard unsaved changes?",
                    "Unsaved Changes",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
            }
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Saves _state, then asks the runtime to reload the profile so the device picks up the new
        /// settings right away.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            SaveConfiguration();
            HangarControl.Services.WinWing.WinWingRuntime.Instance.ReloadBindingsForProfile(_profileId);
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Persists only _state; clearing _isDirty keeps the close prompt from asking again.
        /// </summary>
        private void SaveConfiguration()
        {
            _bindingsStore.Save(_profileId, _state);
            _isDirty = false;
        }
        // --- Brightness Sliders ---

        private bool _isLoading = false;
        /// <summary>
        /// Stays false through construction, so slider events raised while the window and its
        /// values are being set up are ignored.
        /// </summary>
        private bool _brightnessInitialized = false;

        /// <summary>
        /// Updates the label, sends the level to the active device if there is one, and records it
        /// in _state. SetBrightness takes display and button levels together, so the other slider's
        /// current value is read and sent with it.
        /// </summary>
        private void SliderFcuDisplay_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_brightnessInitialized) return;
            // The slider value is truncated, so 72.8 becomes 72.
            var value = (int)e.NewValue;
            TxtFcuDisplay.Text = $"{value}%";
            var device = WinWingRuntime.Instance.ActiveWinWingDevice;
            if (device != null)
            {
                var buttonVal = (int)SliderFcuButtons.Value;
                device.SetBrightness(value, buttonVal);
            }
            _state.FcuDisplayBrightness = value;
            _isDirty = true;
        }

        private void SliderFcuButtons_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_brightnessInitialized) return;
            var value = (int)e.NewValue;
            TxtFcuButtons.Text = $"{value}%";
            var device = WinWingRuntime.Instance.ActiveWinWingDevice;
            if (device != null)
            {
                var displayVal = (int)SliderFcuDisplay.Value;
                // The display slider's current value goes with the new button level, for the same
                // reason as in the display handler.
                device.SetBrightness(displayVal, value);
            }
            _state.FcuButtonBrightness = value;
            _isDirty = true;
        }

        /// <summary>
        /// EFIS levels go out through ApplyEfisBrightness, which reads both EFIS sliders, so the
        /// label and the device can change before _state does.
        /// </summary>
        private void SliderEfisDisplay_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_brightnessInitialized) return;
            var value = (int)e.NewValue;
            TxtEfisDisplay.Text = $"{value}%";
            ApplyEfisBrightness();
            _state.EfisDisplayBrightness = value;
            _isDirty = true;
        }

        private void SliderEfisButtons_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_brightnessInitialized) return;
            var value = (int)e.NewValue;
            TxtEfisButtons.Text = $"{value}%";
            ApplyEfisBrightness();
            _state.EfisButtonBrightness = value;
            _isDirty = true;
        }

        /// <summary>
        /// Sends both EFIS slider values together; with no active device only the _state update in
        /// the caller takes place.
        /// </summary>
        private void ApplyEfisBrightness()
        {
            // Apply to the connected EFIS panels
            var device = WinWingRuntime.Instance.ActiveWinWingDevice;
            if (device != null)
            {
                var displayVal = (int)SliderEfisDisplay.Value;
                var buttonVal = (int)SliderEfisButtons.Value;
                device.SetEFISBrightness(displayVal, buttonVal);
            }
        }
    }
}
