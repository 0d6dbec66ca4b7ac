/*
 * Edits the bindings of one PAP-3 panel within one profile: its buttons, rotary encoders, display
 * sources, brightness and a device layer condition. Panel elements carry string tags, and
 * ButtonMap, EncoderMap and DisplayMap turn those tags into input indices or display keys for the
 * click handlers, which then open binding dialogs. Display bindings and brightness live in _state,
 * which reaches disk only through SaveConfiguration. Button and encoder bindings are written
 * straight to _buttonStore under a key built from the profile id and GetDeviceGuid. Built-in
 * presets clear indices 0 to 49 and then write fixed event strings, while user presets are JSON
 * copies of _state. _isLoading and _brightnessInitialized stop control events raised during setup
 * from counting as edits, and _isDirty drives the unsaved-changes prompts.
 */
namespace HangarControl.Views.WinWing
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using HangarControl.Helpers;
    using HangarControl.Services;
    using HangarControl.Services.ControlBindings;
    using HangarControl.Services.WinWing;
    using HangarControl.Views.ControlBindings;
    using Microsoft.Win32;

    public partial class WinWingPap3ConfigView : Window
    {
        /// <summary>
        /// Profile whose bindings are edited; together with GetDeviceGuid it forms the scoped id
        /// used as the key for every button-store read and write in this window.
        /// </summary>
        private readonly Guid _profileId;
        /// <summary>
        /// String identity of the device, used by GetDeviceGuid only when _directInputGuid is
        /// Guid.Empty.
        /// </summary>
        private readonly string _deviceId;
        /// <summary>
        /// DirectInput instance GUID. When it is not empty, GetDeviceGuid returns it as is, and it
        /// is also passed to the layer condition editor.
        /// </summary>
        private readonly Guid _directInputGuid;
        /// <summary>
        /// Holds the per-device layer condition. It is read and written directly by the layer
        /// handlers, independent of _isDirty and Save.
        /// </summary>
        private readonly DeviceLayerStore _layerStore = new();

        /// <summary>
        /// Maps panel tags to device button indices. The numbering is not contiguous: 17 to 26, 38
        /// and 39 belong to encoders through EncoderMap, and 32 has no tag, so a preset is the only
        /// way shown to bind it. Only tags found here get the right-click copy and paste menu.
        /// </summary>
        private static readonly Dictionary<string, int> ButtonMap = new()
        {
            { "BTN_N1", 0 },
            { "BTN_SPEED", 1 },
            { "BTN_VNAV", 2 },
            { "BTN_LVL_CHG", 3 },
            { "BTN_HDG_SEL", 4 },
            { "BTN_LNAV", 5 },
            { "BTN_VOR_LOC", 6 },
            { "BTN_APP", 7 },
            { "BTN_ALT_HLD", 8 },
            { "BTN_VS", 9 },
            { "BTN_CMD_A", 10 },
            { "BTN_CWS_A", 11 },
            { "BTN_CMD_B", 12 },
            { "BTN_CWS_B", 13 },
            { "BTN_CO", 14 },
            { "BTN_SPD_INTV", 15 },
            { "BTN_ALT_INTV", 16 },
            { "BTN_FD_CAPT_ON", 27 },
            { "BTN_FD_CAPT_OFF", 28 },
            { "BTN_FD_FO_ON", 29 },
            { "BTN_FD_FO_OFF", 30 },
            { "BTN_AT_ARM", 40 },
            { "BTN_AT_OFF", 41 },
            { "BTN_DISENGAGE", 31 },
            { "BTN_BANK_10", 33 },
            { "BTN_BANK_15", 34 },
            { "BTN_BANK_20", 35 },
            { "BTN_BANK_25", 36 },
            { "BTN_BANK_30", 37 },
        };

        /// <summary>
        /// Maps encoder tags to the pair of indices raised by clockwise and counter-clockwise
        /// detents. In every entry the clockwise index is one higher than the counter-clockwise
        /// one, for example CRS CAPT is (18, 17).
        /// </summary>
        private static readonly Dictionary<string, (int cwIndex, int ccwIndex)> EncoderMap = new()
        {
            { "ENC_CRS_CAPT", (18, 17) },
            { "ENC_IAS", (20, 19) },
            { "ENC_HDG", (22, 21) },
            { "ENC_ALT", (24, 23) },
            { "ENC_VS", (39, 38) },
            { "ENC_CRS_FO", (26, 25) },
        };

        /// <summary>
        /// Maps display tags to the keys used in _state.DisplayBindings. Every key starts with
        /// "pap3:", which is the prefix that ApplyBlankPreset and BtnClearAll remove.
        /// </summary>
        private static readonly Dictionary<string, string> DisplayMap = new()
        {
            { "DISPLAY_IAS", "pap3:display:ias" },
            { "DISPLAY_HDG", "pap3:display:hdg" },
            { "DISPLAY_ALT", "pap3:display:alt" },
            { "DISPLAY_VS", "pap3:display:vs" },
            { "DISPLAY_CRS_CAPT", "pap3:display:crs_capt" },
            { "DISPLAY_CRS_FO", "pap3:display:crs_fo" },
        };

        /// <summary>
        /// Static, so every PAP-3 window in the process shares one copied binding. Null means
        /// nothing has been copied yet, and the Paste item is then disabled.
        /// </summary>
        private static string? _copiedButtonJson;

        /// <summary>
        /// Loads and saves the WinWingState for a profile. Its Save is reached only through
        /// SaveConfiguration.
        /// </summary>
        private readonly WinWingBindingsStore _bindingsStore;
        /// <summary>
        /// Button and encoder bindings store. Every Save and Clear here is issued immediately, not
        /// held back until the window's Save.
        /// </summary>
        private readonly ButtonBindingStore _buttonStore;
        /// <summary>
        /// Working copy of the profile's WinWing state. Loading a preset replaces the whole object,
        /// so code must not keep a reference to an older instance.
        /// </summary>
        private WinWingBindingsStore.WinWingState _state;
        /// <summary>
        /// Set by any edit and cleared only by SaveConfiguration. BtnClose_Click and
        /// BtnCancel_Click read it to decide whether to prompt.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// While true, PresetSelector_SelectionChanged and the brightness handlers ignore events
        /// caused by filling the controls from code.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Stays false until the constructor finishes, so slider and checkbox events raised by
        /// InitializeComponent or by the initial loads do not write back into _state.
        /// </summary>
        private bool _brightnessInitialized;

        /// <summary>
        /// _state must be loaded before InitializeComponent, because the later calls need both the
        /// XAML controls and the loaded state: LoadPresets reads AircraftPreset and LoadBindings
        /// reads the brightness values. The brightness controls are then set directly and
        /// _brightnessInitialized is turned on last, so none of this setup marks the window dirty
        /// or pushes brightness to the device.
        /// </summary>
        public WinWingPap3ConfigView(Guid profileId, Guid directInputGuid, string? deviceId = null)
        {
            this._profileId = profileId;
            this._directInputGuid = directInputGuid;
            this._deviceId = deviceId;
            this._bindingsStore = new WinWingBindingsStore();
            this._buttonStore = new ButtonBindingStore();
            this._state = this._bindingsStore.Load(profileId);
            // Any ValueChanged or Checked events raised here are ignored, since
            // _brightnessInitialized is still false.
            InitializeComponent();
            ThemePalette.PinDark(this);
            RefreshLayerConditionUI();
            LoadPresets();
            LoadBindings();
            this.UpdateBindingSummary();

            // Initialize brightness UI controls
            ChkFoBrightnessOverride.IsChecked = this._state.Pap3FoBrightnessOverride;
            SliderBrightnessStep.Value = this._state.Pap3BrightnessStep;
            TxtBrightnessStep.Text = $"{this._state.Pap3BrightnessStep}%";
            PanelBrightnessStep.Visibility = this._state.Pap3FoBrightnessOverride ? Visibility.Visible : Visibility.Collapsed;
            // From here on, brightness control changes are treated as user edits.
            this._brightnessInitialized = true;
        }

        // ---------- chrome / window controls ----------
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click toggles maximize and returns before DragMove. DragMove only works
            // while the left button is down, so the drag must come from this single-press path.
            if (e.ClickCount == 2) { BtnMaxRestore_Click(sender, e); return; }
            // Lets the custom title bar drag the window.
            DragMove();
        }
        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
            => WindowState = WindowState.Minimized;
        private void BtnMaxRestore_Click(object sender, RoutedEventArgs e)
        {
            // The glyph is swapped so the button shows the action that the next click will
            // perform.
            if (WindowState == WindowState.Maximized) { WindowState = WindowState.Normal; MaxGlyph.Text = "▢"; }
            else { WindowState = WindowState.Maximized; MaxGlyph.Text = "❐"; }
        }
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Without pending edits the window closes with no prompt. Button-store writes already
            // issued stay in place either way.
            if (this._isDirty)
            {
                var result = CustomMessageBox.Show(
                    this,
                    "You have unsaved changes. Save before closing?",
                    "Unsaved Changes",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                // Yes saves and then sets DialogResult. WPF allows DialogResult only on a window
                // opened with ShowDialog, and setting it also starts closing the window.
                if (result == MessageBoxResult.Yes)
                {
                    this.SaveConfiguration();
                    // Tells the caller the configuration was saved. No means close without saving.
                    this.DialogResult = true;
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }
            // Reached on Yes, on No, or when nothing is dirty. Only Cancel returns early above.
            Close();
        }

        // ---------- preset management ----------
        private static string GetPresetsFolder()
        {
            // The presets folder sits under the user's documents folder (SpecialFolder.Personal),
            // in HangarControl\Pap3Presets.
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "HangarControl", "Pap3Presets");
            // CreateDirectory does nothing when the folder already exists, so callers can rely on
            // the returned path being present.
            System.IO.Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Rebuilds the combo box. Indices 0 to 2 are always the built-in entries, and user presets
        /// follow from index 3 onward, each prefixed with the document emoji and a space. The
        /// selected index is worked out from _state.AircraftPreset. Any other value, including null
        /// or the name of a user preset, selects index 0.
        /// </summary>
        private void LoadPresets()
        {
            // Clearing the items and changing SelectedIndex both raise SelectionChanged. The flag
            // keeps the handler from applying a preset while the list is rebuilt, which would
            // otherwise wipe the bindings.
            this._isLoading = true;
            this.PresetSelector.Items.Clear();
            this.PresetSelector.Items.Add("(Unconfigured)");
            this.PresetSelector.Items.Add("MSFS Default (Generic)");
            this.PresetSelector.Items.Add("PMDG 737 NG3");

            // Select current preset if available
            if (string.Equals(this._state.AircraftPreset, "MSFS Default", StringComparison.OrdinalIgnoreCase))
            {
                this.PresetSelector.SelectedIndex = 1;
            }
            else if (string.Equals(this._state.AircraftPreset, "PMDG 737 NG3", StringComparison.OrdinalIgnoreCase))
            {
                this.PresetSelector.SelectedIndex = 2;
            }
            else
            {
                this.PresetSelector.SelectedIndex = 0;
            }

            // The flag is released before the user files are added. Adding items does not change
            // the selection, so no apply runs here.
            this._isLoading = false;

            // Load user presets from disk
            try
            {
                // Any error while listing the folder is swallowed, leaving only the built-in
                // entries in the list.
                string presetsFolder = GetPresetsFolder();
                if (System.IO.Directory.Exists(presetsFolder))
                {
                    // GetFiles returns files in no guaranteed order, so the order of user presets
                    // in the list may vary.
                    foreach (string file in System.IO.Directory.GetFiles(presetsFolder, "*.json"))
                    {
                        string presetName = System.IO.Path.GetFileNameWithoutExtension(file);
                        // The prefix is what PresetSelector_SelectionChanged checks to tell a user
                        // preset apart from the built-in entries.
                        this.PresetSelector.Items.Add("📄 " + presetName);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies whatever the user picked. Each built-in choice rewrites the button store at once
        /// and changes _state in memory, then marks the window dirty and redraws the summaries.
        /// </summary>
        private void PresetSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by LoadPresets itself.
            if (this._isLoading)
            {
                return;
            }

            string? selected = this.PresetSelector.SelectedItem?.ToString();
            // Setting index 0 here raises this handler again. That second call takes the
            // Unconfigured branch below and clears all bindings.
            if (string.IsNullOrEmpty(selected))
            {
                this.PresetSelector.SelectedIndex = 0;
                return;
            }

            // The built-in entries are identified by position, not by text, so they must stay at
            // indices 0 to 2 in LoadPresets.
            if (this.PresetSelector.SelectedIndex == 0)
            {
                // Unconfigured - clears all PAP-3 bindings
                ApplyBlankPreset();
                this._state.AircraftPreset = null;
                this._isDirty = true;
                this.UpdateBindingSummary();
            }
            else if (this.PresetSelector.SelectedIndex == 1)
            {
                // MSFS Default - generic SimConnect events and display bindings
                ApplyMsfsDefaultPreset();
                this._state.AircraftPreset = "MSFS Default";
                this._isDirty = true;
                this.UpdateBindingSummary();
            }
            else if (this.PresetSelector.SelectedIndex == 2)
            {
                // PMDG 737 NG3 - aircraft specific SDK events
                ApplyPmdg737Ng3Preset();
                this._state.AircraftPreset = "PMDG 737 NG3";
                this._isDirty = true;
                this.UpdateBindingSummary();
            }
            else
            {
                // User preset
                if (selected.StartsWith("📄 "))
                {
                    // The prefix is three UTF-16 chars long: the emoji is a surrogate pair,
                    // followed by a space. "📄 Night" becomes "Night". LoadBindings then pushes the
                    // loaded brightness values into the sliders.
                    LoadUserPreset(selected.Substring(3));
                    this.LoadBindings();
                }

                this._isDirty = true;
                this.UpdateBindingSummary();
            }
        }

        /// <summary>
        /// Clears this device's PAP-3 state. First it removes every display binding whose key
        /// starts with "pap3:", leaving other display bindings in _state untouched. Then it clears
        /// button indices 0 to 49 in the store. Both presets call this first, so any index they
        /// skip ends up unbound.
        /// </summary>
        private void ApplyBlankPreset()
        {
            // Clear all PAP-3 display bindings
            var toRemove = new List<string>();
            // The matching keys are collected first and removed afterward, because removing from a
            // Dictionary while enumerating its keys throws.
            foreach (var key in this._state.DisplayBindings.Keys)
            {
                if (key.StartsWith("pap3:"))
                {
                    toRemove.Add(key);
                }
            }
            foreach (var key in toRemove)
            {
                this._state.DisplayBindings.Remove(key);
            }

            // Clear all button bindings (0-49)
            var scopedId = ScopedIds.ForDevice(this._profileId, this.GetDeviceGuid());
            // 50 slots cover every index the presets and maps use, the highest being 41.
            for (int i = 0; i < 50; i++)
            {
                this._buttonStore.Clear(scopedId, i);
            }
        }

        /// <summary>
        /// Sets the six display bindings to generic autopilot and NAV OBS SimVars with a multiplier
        /// of 1.0, then binds the buttons. Each entry replaces whatever object was under its key.
        /// </summary>
        private void ApplyMsfsDefaultPreset()
        {
            // Starts from a cleared state, so the result does not depend on earlier bindings.
            ApplyBlankPreset();

            // Display bindings using generic SimVars
            this._state.DisplayBindings["pap3:display:ias"] = new WinWingBindingsStore.DisplayBinding
            {
                TargetKey = "pap3:display:ias",
                SourceType = "SimVar",
                SourceName = "AUTOPILOT AIRSPEED HOLD VAR",
                Units = "knots",
                Multiplier = 1.0,
            };
            this._state.DisplayBindings["pap3:display:hdg"] = new WinWingBindingsStore.DisplayBinding
            {
                TargetKey = "pap3:display:hdg",
                SourceType = "SimVar",
                SourceName = "AUTOPILOT HEADING LOCK DIR",
                Units = "degrees",
                Multiplier = 1.0,
            };
            this._state.DisplayBindings["pap3:display:alt"] = new WinWingBindingsStore.DisplayBinding
            {
                TargetKey = "pap3:display:alt",
                SourceType = "SimVar",
                SourceName = "AUTOPILOT ALTITUDE LOCK VAR",
                Units = "feet",
                Multiplier = 1.0,
            };
            this._state.DisplayBindings["pap3:display:vs"] = new WinWingBindingsStore.DisplayBinding
            {
                TargetKey = "pap3:display:vs",
                SourceType = "SimVar",
                SourceName = "AUTOPILOT VERTICAL HOLD VAR",
                Units = "feet per minute",
                Multiplier = 1.0,
            };
            this._state.DisplayBindings["pap3:display:crs_capt"] = new WinWingBindingsStore.DisplayBinding
            {
                TargetKey = "pap3:display:crs_capt",
                SourceType = "SimVar",
                SourceName = "NAV OBS:1",
                Units = "degrees",
                Multiplier = 1.0,
            };
            this._state.DisplayBindings["pap3:display:crs_fo"] = new WinWingBindingsStore.DisplayBinding
            {
                TargetKey = "pap3:display:crs_fo",
                SourceType = "SimVar",
                SourceName = "NAV OBS:2",
                Units = "degrees",
                Multiplier = 1.0,
            };

            // Button and encoder bindings using generic SimConnect events
            ApplyMsfsDefaultBindings();
        }

        /// <summary>
        /// Binds each index to one generic SimConnect event as a short-press action. Some events
        /// are shared: 2 and 3 both use FLIGHT_LEVEL_CHANGE, and 10 and 12 both use AP_MASTER.
        /// </summary>
        private void ApplyMsfsDefaultBindings()
        {
            var scopedId = ScopedIds.ForDevice(this._profileId, this.GetDeviceGuid());

            // Autothrottle
            SetSimEvent(scopedId, 0, "AUTO_THROTTLE_TO_GA");    // N1
            SetSimEvent(scopedId, 1, "AP_PANEL_SPEED_HOLD");    // SPEED

            // Navigation modes - use generic autopilot mode events
            SetSimEvent(scopedId, 2, "FLIGHT_LEVEL_CHANGE");    // VNAV
            SetSimEvent(scopedId, 3, "FLIGHT_LEVEL_CHANGE");    // LVL CHG
            SetSimEvent(scopedId, 4, "AP_HDG_HOLD");            // HDG SEL
            SetSimEvent(scopedId, 5, "AP_NAV1_HOLD");           // LNAV
            SetSimEvent(scopedId, 6, "AP_LOC_HOLD");            // VOR/LOC
            SetSimEvent(scopedId, 7, "AP_APR_HOLD");            // APP
            SetSimEvent(scopedId, 8, "AP_ALT_HOLD");            // ALT HLD
            SetSimEvent(scopedId, 9, "AP_VS_HOLD");             // VS
            SetSimEvent(scopedId, 10, "AP_MASTER");            // CMD Capt
            SetSimEvent(scopedId, 11, "YAW_DAMPER_TOGGLE");    // CWS Capt
            SetSimEvent(scopedId, 12, "AP_MASTER");            // CMD FO
            SetSimEvent(scopedId, 13, "YAW_DAMPER_TOGGLE");    // CWS FO
            SetSimEvent(scopedId, 14, "AUTOPILOT_OFF");        // CO
            SetSimEvent(scopedId, 15, "AP_PANEL_SPEED_HOLD");  // SPD INTV
            SetSimEvent(scopedId, 16, "AP_ALT_HOLD");          // ALT INTV

            // Encoders - CCW then CW
            SetSimEvent(scopedId, 17, "VOR1_OBS_DEC");         // CRS CAPT CCW
            SetSimEvent(scopedId, 18, "VOR1_OBS_INC");         // CRS CAPT CW
            SetSimEvent(scopedId, 19, "AP_SPD_VAR_DEC");       // IAS CCW
            SetSimEvent(scopedId, 20, "AP_SPD_VAR_INC");       // IAS CW
            SetSimEvent(scopedId, 21, "HEADING_BUG_DEC");      // HDG CCW
            SetSimEvent(scopedId, 22, "HEADING_BUG_INC");      // HDG CW
            SetSimEvent(scopedId, 23, "AP_ALT_VAR_DEC");       // ALT CCW
            SetSimEvent(scopedId, 24, "AP_ALT_VAR_INC");       // ALT CW
            SetSimEvent(scopedId, 25, "VOR2_OBS_DEC");         // CRS F/O CCW
            SetSimEvent(scopedId, 26, "VOR2_OBS_INC");         // CRS F/O CW

            // Flight Director (CAPT/FO) and Disengage
            SetSimEvent(scopedId, 27, "TOGGLE_FLIGHT_DIRECTOR"); // FD CAPT ON
            SetSimEvent(scopedId, 28, "TOGGLE_FLIGHT_DIRECTOR"); // FD CAPT OFF
            // With the F/O brightness override on, indices 29 and 30 are skipped and stay cleared
            // from ApplyBlankPreset.
            if (!this._state.Pap3FoBrightnessOverride)
            {
                SetSimEvent(scopedId, 29, "TOGGLE_FLIGHT_DIRECTOR"); // FD FO ON
                SetSimEvent(scopedId, 30, "TOGGLE_FLIGHT_DIRECTOR"); // FD FO OFF
            }
            SetSimEvent(scopedId, 31, "AUTOPILOT_OFF");        // A/P DISENGAGE
            // Index 32 has no tag in ButtonMap, so this is the only place shown that binds it.
            SetSimEvent(scopedId, 32, "AUTOPILOT_OFF");        // A/P DISENGAGE (second position)

            // Bank angle - select buttons
            SetSimEvent(scopedId, 33, "AP_MAX_BANK_SET", 10);  // BANK 10
            // Bank buttons send the same event with the angle as data, for example index 35 sends
            // AP_MAX_BANK_SET with SimData 20.
            SetSimEvent(scopedId, 34, "AP_MAX_BANK_SET", 15);  // BANK 15
            SetSimEvent(scopedId, 35, "AP_MAX_BANK_SET", 20);  // BANK 20
            SetSimEvent(scopedId, 36, "AP_MAX_BANK_SET", 25);  // BANK 25
            SetSimEvent(scopedId, 37, "AP_MAX_BANK_SET", 30);  // BANK 30

            // Encoders - V/S
            SetSimEvent(scopedId, 38, "AP_VS_VAR_DEC");      // V/S CCW
            SetSimEvent(scopedId, 39, "AP_VS_VAR_INC");      // V/S CW

            // A/T ARM and OFF
            SetSimEvent(scopedId, 40, "AUTO_THROTTLE_ARM");
            SetSimEvent(scopedId, 41, "AUTO_THROTTLE_DISCONNECT");
        }

        /// <summary>
        /// Builds a new binding holding only a short-press SimConnect action and saves it,
        /// replacing any earlier binding at that index, including its other press types. Passing
        /// null for data stores SimData as null.
        /// </summary>
        private void SetSimEvent(Guid scopedId, int buttonIndex, string simEvent, double? data = null)
        {
            var existing = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = buttonIndex,
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = simEvent,
                    SimData = data,
                },
            };
            this._buttonStore.Save(scopedId, existing);
        }

        /// <summary>
        /// Same clear-then-bind order as the MSFS preset, but it leaves _state.DisplayBindings
        /// empty for "pap3:" keys, because no display bindings are added.
        /// </summary>
        private void ApplyPmdg737Ng3Preset()
        {
            ApplyBlankPreset();
            ApplyPmdg737Ng3Bindings();
        }

        private void ApplyPmdg737Ng3Bindings()
        {
            var scopedId = ScopedIds.ForDevice(this._profileId, this.GetDeviceGuid());

            // Autothrottle
            SetPmdgEvent(scopedId, 0, 70013);    // N1
            SetPmdgEvent(scopedId, 1, 70014);    // SPEED

            // Navigation modes
            SetPmdgEvent(scopedId, 2, 70018);    // VNAV
            SetPmdgEvent(scopedId, 3, 70023);    // LVL CHG
            SetPmdgEvent(scopedId, 4, 70024);    // HDG SEL
            SetPmdgEvent(scopedId, 5, 70029);    // LNAV
            SetPmdgEvent(scopedId, 6, 70028);    // VOR/LOC
            SetPmdgEvent(scopedId, 7, 70025);    // APP
            SetPmdgEvent(scopedId, 8, 70026);    // ALT HLD
            SetPmdgEvent(scopedId, 9, 70027);    // VS
            SetPmdgEvent(scopedId, 10, 70034);   // CMD Capt
            SetPmdgEvent(scopedId, 11, 70036);   // CWS Capt
            SetPmdgEvent(scopedId, 12, 70035);   // CMD FO
            SetPmdgEvent(scopedId, 13, 70037);   // CWS FO
            SetPmdgEvent(scopedId, 14, 70015);   // CO
            SetPmdgEvent(scopedId, 15, 70019);   // SPD INTV
            SetPmdgEvent(scopedId, 16, 70517);   // ALT INTV

            // Rotary encoders - CCW then CW
            SetPmdgRotary(scopedId, 17, 70008, false);  // CRS CAPT CCW
            // For example, index 18 becomes "PMDG:70008.cw" and index 17 becomes "PMDG:70008.ccw".
            SetPmdgRotary(scopedId, 18, 70008, true);   // CRS CAPT CW
            SetPmdgRotary(scopedId, 19, 70016, false);  // IAS CCW
            SetPmdgRotary(scopedId, 20, 70016, true);   // IAS CW
            SetPmdgRotary(scopedId, 21, 70022, false);  // HDG CCW
            SetPmdgRotary(scopedId, 22, 70022, true);   // HDG CW
            SetPmdgRotary(scopedId, 23, 70032, false);  // ALT CCW
            SetPmdgRotary(scopedId, 24, 70032, true);   // ALT CW
            // With the F/O brightness override on, indices 25, 26, 29 and 30 are left unbound by
            // this preset.
            if (!this._state.Pap3FoBrightnessOverride)
            {
                SetPmdgRotary(scopedId, 25, 70041, false);  // CRS F/O CCW
                SetPmdgRotary(scopedId, 26, 70041, true);   // CRS F/O CW
            }
            SetPmdgRotary(scopedId, 38, 70033, false);  // V/S CCW
            SetPmdgRotary(scopedId, 39, 70033, true);   // V/S CW

            // Disengage and switches
            SetPmdgEvent(scopedId, 27, 70010);   // FD CAPT ON
            SetPmdgEvent(scopedId, 28, 70010);   // FD CAPT OFF
            if (!this._state.Pap3FoBrightnessOverride)
            {
                SetPmdgEvent(scopedId, 29, 70039);   // FD FO ON
                SetPmdgEvent(scopedId, 30, 70039);   // FD FO OFF
            }
            SetPmdgEvent(scopedId, 31, 70038);   // A/P DISENGAGE
            SetPmdgEvent(scopedId, 32, 70038);   // A/P DISENGAGE (second position)
            // Indices 40 and 41 share one event code. They differ only in that 40 carries SimData
            // 1 and 41 carries none.
            SetPmdgEvent(scopedId, 41, 70012);
            // The data value is stored as the nullable double SimData, so 1 becomes 1.0.
            SetPmdgEventWithData(scopedId, 40, 70012, 1);

            // Bank angle selector positions
            SetPmdgEventAtPosition(scopedId, 33, 70021, 0);   // BANK 10
            // Each bank button selects a fixed position of one event, for example index 34 becomes
            // "PMDG:70021@1".
            SetPmdgEventAtPosition(scopedId, 34, 70021, 1);   // BANK 15
            SetPmdgEventAtPosition(scopedId, 35, 70021, 2);   // BANK 20
            SetPmdgEventAtPosition(scopedId, 36, 70021, 3);   // BANK 25
            SetPmdgEventAtPosition(scopedId, 37, 70021, 4);   // BANK 30
        }

        /// <summary>
        /// Saves a short-press action "PMDG:&lt;code&gt;" with no data. For example, code 70013
        /// gives "PMDG:70013".
        /// </summary>
        private void SetPmdgEvent(Guid scopedId, int buttonIndex, int eventCode)
        {
            var existing = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = buttonIndex,
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = $"PMDG:{eventCode}",
                    SimData = null,
                },
            };
            this._buttonStore.Save(scopedId, existing);
        }

        /// <summary>
        /// Same as SetPmdgEvent, but it also stores data as SimData.
        /// </summary>
        private void SetPmdgEventWithData(Guid scopedId, int buttonIndex, int eventCode, int data)
        {
            var existing = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = buttonIndex,
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = $"PMDG:{eventCode}",
                    SimData = data,
                },
            };
            this._buttonStore.Save(scopedId, existing);
        }

        private void SetPmdgEventAtPosition(Guid scopedId, int buttonIndex, int eventCode, int position)
        {
            var existing = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = buttonIndex,
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = $"PMDG:{eventCode}@{position}",
                    SimData = null,
                },
            };
            this._buttonStore.Save(scopedId, existing);
        }

        /// <summary>
        /// Adds the direction to the event text. For example, code 70022 clockwise gives
        /// "PMDG:70022.cw".
        /// </summary>
        private void SetPmdgRotary(Guid scopedId, int buttonIndex, int eventCode, bool clockwise)
        {
            string suffix = clockwise ? ".cw" : ".ccw";
            var existing = new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = buttonIndex,
                Short = new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.SimConnect,
                    SimEvent = $"PMDG:{eventCode}{suffix}",
                    SimData = null,
                },
            };
            this._buttonStore.Save(scopedId, existing);
        }

        /// <summary>
        /// Replaces _state with the contents of &lt;name&gt;.json from the presets folder. A
        /// missing file, or JSON that deserializes to null, leaves _state unchanged with no
        /// message. Only read or parse errors are reported. Button-store bindings are not touched,
        /// because a preset file holds only the serialized _state.
        /// </summary>
        private void LoadUserPreset(string name)
        {
            try
            {
                string presetsFolder = GetPresetsFolder();
                string filePath = System.IO.Path.Combine(presetsFolder, name + ".json");
                if (System.IO.File.Exists(filePath))
                {
                    string json = System.IO.File.ReadAllText(filePath);
                    // Properties absent from the file take whatever defaults WinWingState gives
                    // them, so an older file can silently reset newer settings.
                    var loaded = JsonSerializer.Deserialize<WinWingBindingsStore.WinWingState>(json);
                    // A file whose content is the JSON literal null deserializes to null and is
                    // ignored.
                    if (loaded != null)
                    {
                        this._state = loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Failed to load preset: {ex.Message}", "Error", 
                                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes _state to &lt;name&gt;.json in the presets folder and rebuilds the preset list.
        /// An empty or whitespace name, or a cancelled dialog, does nothing.
        /// </summary>
        private void BtnSavePreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new TextPromptDialog
            {
                Owner = this,
                Prompt = "Enter preset name:",
                Title = "Save PAP-3 Preset",
            };

            // ShowDialog returns bool?, so it is compared with true to treat null the same as
            // cancel.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText))
            {
                return;
            }

            try
            {
                string presetsFolder = GetPresetsFolder();
                // The trimmed name is used unchanged as a file name. A name with characters that
                // are invalid in paths makes a call below throw, and the catch reports it.
                string fileName = dialog.InputText.Trim() + ".json";
                string filePath = System.IO.Path.Combine(presetsFolder, fileName);
                string json = JsonSerializer.Serialize(this._state, new JsonSerializerOptions { WriteIndented = true });
                // WriteAllText overwrites an existing preset of the same name without asking.
                System.IO.File.WriteAllText(filePath, json);
                // LoadPresets reselects the built-in entry matching AircraftPreset, so the new
                // file appears in the list but is not selected.
                LoadPresets();
                CustomMessageBox.Show(this, "Preset saved successfully.", "Success", 
                                              MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Failed to save preset: {ex.Message}", "Error", 
                                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads a state file from any path the user picks, starting in the presets folder. Unlike
        /// choosing a user preset in the combo, it does not go through PresetSelector, so the combo
        /// selection is left as it was.
        /// </summary>
        private void BtnLoadPreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Load PAP-3 Preset",
                Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = ".json",
                InitialDirectory = GetPresetsFolder(),
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // An unreadable file or malformed JSON is caught below and reported. A JSON null
                // is silently ignored.
                string json = System.IO.File.ReadAllText(dialog.FileName);
                var loaded = JsonSerializer.Deserialize<WinWingBindingsStore.WinWingState>(json);
                if (loaded != null)
                {
                    this._state = loaded;
                    // The window is marked dirty because the loaded state replaces _state in
                    // memory only.
                    this._isDirty = true;
                    this.LoadBindings();
                    this.UpdateBindingSummary();
                    CustomMessageBox.Show(this, "Preset loaded successfully.", "Success", 
                                                  MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Failed to load preset: {ex.Message}", "Error", 
                                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Serializes _state with indentation to a user-chosen path, using the same format
        /// BtnLoadPreset_Click reads. _isDirty is left unchanged, since exporting does not save the
        /// profile.
        /// </summary>
        private void BtnExportPreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export PAP-3 Preset",
                Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = ".json",
                FileName = "PAP3_Preset",
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Only _state is written. Nothing is read from _buttonStore, so button and encoder
                // bindings are not in the file.
                string json = JsonSerializer.Serialize(this._state, new JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(dialog.FileName, json);
                CustomMessageBox.Show(this, "Preset exported successfully.", "Success", 
                                              MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Failed to export preset: {ex.Message}", "Error", 
                                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Import has no separate logic and behaves exactly like Load.
        /// </summary>
        private void BtnImportPreset_Click(object sender, RoutedEventArgs e)
        {
            BtnLoadPreset_Click(sender, e);
        }

        /// <summary>
        /// Pushes the brightness values of _state into the sliders and the F/O override controls.
        /// </summary>
        private void LoadBindings()
        {
            // Stops the ValueChanged and Checked handlers from treating these assignments as user
            // edits.
            this._isLoading = true;
            
            // Load brightness settings
            this.SliderBacklight.Value = this._state.Pap3BacklightBrightness;
            this.SliderLcd.Value = this._state.Pap3LcdBrightness;
            this.SliderLed.Value = this._state.Pap3LedBrightness;
            
            // The labels read the slider value after assignment, so a stored value outside the
            // slider range shows as the value WPF coerced it to.
            this.TxtBacklight.Text = $"{(int)this.SliderBacklight.Value}%";
            this.TxtLcd.Text = $"{(int)this.SliderLcd.Value}%";
            this.TxtLed.Text = $"{(int)this.SliderLed.Value}%";

            this.ChkFoBrightnessOverride.IsChecked = this._state.Pap3FoBrightnessOverride;
            this.SliderBrightnessStep.Value = this._state.Pap3BrightnessStep;
            this.TxtBrightnessStep.Text = $"{this._state.Pap3BrightnessStep}%";
            this.PanelBrightnessStep.Visibility = this._state.Pap3FoBrightnessOverride ? Visibility.Visible : Visibility.Collapsed;

            this._isLoading = false;
        }

        /// <summary>
        /// Copies the slider positions into _state, truncated to int, and saves _state through
        /// _bindingsStore. This covers values set while the handlers were suppressed.
        /// </summary>
        private void SaveConfiguration()
        {
            // Save brightness settings
            this._state.Pap3BacklightBrightness = (int)this.SliderBacklight.Value;
            this._state.Pap3LcdBrightness = (int)this.SliderLcd.Value;
            this._state.Pap3LedBrightness = (int)this.SliderLed.Value;

            // Writes only _state. Button and encoder bindings went to _buttonStore when they were
            // edited.
            this._bindingsStore.Save(this._profileId, this._state);
            this._isDirty = false;
        }

        // ---------- binding dialogs ----------

        /// <summary>
        /// Right-click on any button control offers "Copy Binding" and "Paste Binding".
        /// The copied JSON lives in a static field so it survives across window opens during the
        /// session (useful for copying the same binding to multiple MCP buttons).
        /// </summary>
        private void Window_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walk up the visual tree from the click origin to find the nearest tagged element.
            string? tag = null;
            // OriginalSource may be a deep child such as a TextBlock, so the search moves up
            // through the parents. It stops at the first tag found in ButtonMap, or when a parent
            // is not a FrameworkElement.
            var el = e.OriginalSource as FrameworkElement;
            while (el != null && tag == null)
            {
                // Only ButtonMap tags qualify. Encoders and displays get no menu, and the event is
                // left unhandled for them.
                if (el.Tag is string t && ButtonMap.ContainsKey(t))
                    tag = t;
                el = VisualTreeHelper.GetParent(el) as FrameworkElement;
            }
            // Without a matching tag, the event is not marked handled, so normal right-click
            // behavior continues.
            if (tag == null) return;

            // The index and scoped id are computed once and captured by the lambdas below, so the
            // menu always acts on the button that was right-clicked.
            int buttonIndex = ButtonMap[tag];
            var scopedId = ScopedIds.ForDevice(_profileId, GetDeviceGuid());

            // The menu is built fresh on each right-click and opened from code, so no ContextMenu
            // needs to be declared in XAML.
            var ctx = new ContextMenu
            {
                Background = new SolidColorBrush(Color.FromRgb(28, 28, 28)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(64, 64, 64)),
                BorderThickness = new Thickness(1),
            };

            var copyItem = new MenuItem
            {
                Header = "Copy Binding",
                Foreground = System.Windows.Media.Brushes.Gainsboro,
                Background = System.Windows.Media.Brushes.Transparent,
            };
            // Copy serializes the stored binding at click time. When the button has no binding,
            // the clipboard keeps its previous content.
            copyItem.Click += (_, __) =>
            {
                // Copying does not mark the window dirty, since nothing changes.
                var binding = _buttonStore.Load(scopedId, buttonIndex);
                if (binding != null)
                    _copiedButtonJson = System.Text.Json.JsonSerializer.Serialize(binding);
            };

            // The enabled state is decided when the menu opens. A copy made from another window
            // counts, because the field is static.
            var pasteItem = new MenuItem
            {
                Header = "Paste Binding",
                Foreground = System.Windows.Media.Brushes.Gainsboro,
                Background = System.Windows.Media.Brushes.Transparent,
                IsEnabled = _copiedButtonJson != null,
            };
            // Paste writes straight to the button store. It then marks the window dirty and
            // redraws the summaries.
            pasteItem.Click += (_, __) =>
            {
                if (_copiedButtonJson == null) return;
                var copied = System.Text.Json.JsonSerializer.Deserialize<ButtonBindingStore.ButtonBinding>(_copiedButtonJson);
                if (copied == null) return;
                // The copied binding keeps its source index in the JSON, so it is overwritten
                // here. Without this, the paste would land on the original button.
                copied.ButtonIndex = buttonIndex;
                _buttonStore.Save(scopedId, copied);
                _isDirty = true;
                UpdateBindingSummary();
            };

            ctx.Items.Add(copyItem);
            ctx.Items.Add(pasteItem);
            ctx.IsOpen = true;
            // Marking the event handled stops the right-click from reaching the element
            // underneath.
            e.Handled = true;
        }

        /// <summary>
        /// Resolves a clicked Border's tag to a button index and opens the binding dialog for it.
        /// Clicks on non-Border senders, empty tags or unknown tags do nothing, apart from the
        /// disengage check below.
        /// </summary>
        private void Button_Click(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border == null)
                return;

            string? tag = border.Tag?.ToString();
            if (string.IsNullOrEmpty(tag))
                return;

            // The disengage dialog is reached only for a tag missing from ButtonMap. BTN_DISENGAGE
            // is currently in ButtonMap as index 31, so that tag goes through
            // OpenButtonBindingDialog instead.
            if (!ButtonMap.TryGetValue(tag, out int buttonIndex))
            {
                if (tag == "BTN_DISENGAGE")
                {
                    OpenDisengageBindingDialog();
                }
                return;
            }

            OpenButtonBindingDialog(buttonIndex, tag);
        }

        /// <summary>
        /// Resolves an encoder tag to its clockwise and counter-clockwise indices. Tags not in
        /// EncoderMap are ignored.
        /// </summary>
        private void Encoder_Click(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border == null)
                return;

            string? tag = border.Tag?.ToString();
            if (string.IsNullOrEmpty(tag))
                return;

            if (!EncoderMap.TryGetValue(tag, out var indices))
                return;

            // The order is clockwise first, then counter-clockwise, matching the parameter order
            // of OpenEncoderBindingDialog.
            OpenEncoderBindingDialog(indices.cwIndex, indices.ccwIndex, tag);
        }

        /// <summary>
        /// Resolves a display tag to its "pap3:display:" key. Unknown tags are ignored.
        /// </summary>
        private void Display_Click(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border == null)
                return;

            string? tag = border.Tag?.ToString();
            if (string.IsNullOrEmpty(tag))
                return;

            if (!DisplayMap.TryGetValue(tag, out string? targetKey))
                return;

            OpenDisplayBindingDialog(targetKey, tag);
        }

        /// <summary>
        /// Round-trips a stored binding through the unified editor. It converts the existing
        /// binding into per-press-type configs, shows UnifiedBindingWindow, and then converts the
        /// result back. Nothing is written unless the dialog reports a save with results.
        /// </summary>
        private void OpenButtonBindingDialog(int buttonIndex, string displayName)
        {
            var scopedId = ScopedIds.ForDevice(this._profileId, this.GetDeviceGuid());

            var existing = this._buttonStore.Load(scopedId, buttonIndex);
            // With no stored binding, the dialog gets null and opens empty.
            Dictionary<PressType, PressTypeConfig>? existingConfigs = existing != null ? DeviceConfigView.BuildUnifiedConfigsFromStore(existing) : null;

            var dialog = new UnifiedBindingWindow(this.GetDeviceGuid(), buttonIndex, GetFriendlyButtonName(displayName), existingConfigs)
            {
                Owner = this,
            };

            if (dialog.ShowDialog() == true && dialog.WasSaved && dialog.ResultConfigs != null)
            {
                // The previous binding is passed along with the new configs to build the stored
                // form.
                var resultBinding = DeviceConfigView.BuildStoreBindingFromUnified(buttonIndex, dialog.ResultConfigs, existing);
                // A result without a usable short action clears the slot instead of storing an
                // empty binding. This also drops any other press types built in the same result.
                if (resultBinding.Short == null || resultBinding.Short.Kind == ButtonBindingStore.ActionKind.None)
                {
                    this._buttonStore.Clear(scopedId, buttonIndex);
                }
                else
                {
                    this._buttonStore.Save(scopedId, resultBinding);
                }
                this._isDirty = true;
                this.UpdateBindingSummary();
            }
        }

        /// <summary>
        /// Passes the scoped id and both indices to WinWingEncoderConfigDialog. This method writes
        /// no binding itself and only reacts to a true DialogResult.
        /// </summary>
        private void OpenEncoderBindingDialog(int cwIndex, int ccwIndex, string displayName)
        {
            var scopedId = ScopedIds.ForDevice(this._profileId, this.GetDeviceGuid());

            // The friendly name turns "ENC_HDG" into "HDG Encoder".
            var dlg = new WinWingEncoderConfigDialog(scopedId, GetFriendlyEncoderName(displayName), cwIndex, ccwIndex)
            {
                Owner = this,
            };
            // The window is marked dirty only on a true result, and the summary reloads index data
            // from the store.
            if (dlg.ShowDialog() == true)
            {
                this._isDirty = true;
                this.UpdateBindingSummary();
            }
        }

        /// <summary>
        /// Opens the unified editor for index 31 with no existing configs. The dialog's
        /// ResultConfigs are not read here, so nothing is saved to the store by this method.
        /// </summary>
        private void OpenDisengageBindingDialog()
        {
            // Passing null means the editor starts blank even when index 31 already has a binding.
            var unifiedDialog = new UnifiedBindingWindow(this.GetDeviceGuid(), 31, "A/P Disengage Bar", null)
            {
                Owner = this,
            };
            // Marks the window dirty on a true result without checking WasSaved.
            if (unifiedDialog.ShowDialog() == true)
            {
                this._isDirty = true;
                this.UpdateBindingSummary();
            }
        }

        /// <summary>
        /// Edits a single display binding in _state. The existing entry, if any, is passed so the
        /// dialog can start from it. A cancelled dialog or a null Result leaves _state untouched.
        /// </summary>
        private void OpenDisplayBindingDialog(string targetKey, string displayName)
        {
            WinWingBindingsStore.DisplayBinding? existing = null;
            if (this._state.DisplayBindings.TryGetValue(targetKey, out var b))
                existing = b;

            var dialog = new WinWingDisplayBindingDialog(GetFriendlyDisplayName(displayName), existing) { Owner = this };

            // Result must be non-null as well as the dialog returning true before _state is
            // changed.
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                // The indexer adds or replaces the entry, so a first-time binding needs no
                // separate add path.
                this._state.DisplayBindings[targetKey] = dialog.Result;
                this._isDirty = true;
                this.UpdateBindingSummary();
            }
        }

        // ---------- brightness settings ----------
        private void SliderBacklight_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Each slider event updates its label and _state, marks the window dirty, and pushes
            // all three current levels to the device at once. The other two levels are read from
            // their sliders, not from _state.
            if (!this._brightnessInitialized || this._isLoading)
                return;

            // The cast truncates, so 42.7 becomes 42.
            int value = (int)e.NewValue;
            this.TxtBacklight.Text = $"{value}%";
            this._state.Pap3BacklightBrightness = value;
            this._isDirty = true;

            // Device errors are swallowed, so a missing or busy runtime does not block editing.
            // The value is still kept in _state.
            try
            {
                WinWingRuntime.Instance.SetPap3Brightness(value, (int)this.SliderLcd.Value, (int)this.SliderLed.Value);
            }
            catch { }
        }

        /// <summary>
        /// Same flow as the backlight handler, with the LCD level as the changed value.
        /// </summary>
        private void SliderLcd_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!this._brightnessInitialized || this._isLoading)
                return;

            int value = (int)e.NewValue;
            this.TxtLcd.Text = $"{value}%";
            this._state.Pap3LcdBrightness = value;
            this._isDirty = true;

            try
            {
                WinWingRuntime.Instance.SetPap3Brightness((int)this.SliderBacklight.Value, value, (int)this.SliderLed.Value);
            }
            catch { }
        }

        /// <summary>
        /// Same flow as the backlight handler, with the LED level as the changed value.
        /// </summary>
        private void SliderLed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!this._brightnessInitialized || this._isLoading)
                return;

            int value = (int)e.NewValue;
            this.TxtLed.Text = $"{value}%";
            this._state.Pap3LedBrightness = value;
            this._isDirty = true;

            try
            {
                WinWingRuntime.Instance.SetPap3Brightness((int)this.SliderBacklight.Value, (int)this.SliderLcd.Value, value);
            }
            catch { }
        }

        /// <summary>
        /// Updates the override flag and shows or hides the step slider. Existing bindings are not
        /// touched. The flag only changes which F/O indices the built-in presets bind the next time
        /// one is applied.
        /// </summary>
        private void ChkFoBrightnessOverride_Changed(object sender, RoutedEventArgs e)
        {
            if (!this._brightnessInitialized || this._isLoading)
                return;

            // IsChecked is bool?, so an indeterminate state counts as off.
            this._state.Pap3FoBrightnessOverride = this.ChkFoBrightnessOverride.IsChecked == true;
            this.PanelBrightnessStep.Visibility = this._state.Pap3FoBrightnessOverride 
                ? Visibility.Visible 
                : Visibility.Collapsed;
            this._isDirty = true;
        }

        /// <summary>
        /// Stores the step percentage in _state only. Unlike the level sliders, nothing is sent to
        /// the device here.
        /// </summary>
        private void SliderBrightnessStep_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!this._brightnessInitialized || this._isLoading)
                return;

            int value = (int)e.NewValue;
            this.TxtBrightnessStep.Text = $"{value}%";
            this._state.Pap3BrightnessStep = value;
            this._isDirty = true;
        }
        /// <summary>
        /// Rebuilds both summary panels from scratch from the current state and store. Configured
        /// rows are drawn in light grey and unset rows in darker grey.
        /// </summary>
        private void UpdateBindingSummary()
        {
            // Update display binding summary
            this.DisplayBindingsSummary.Children.Clear();
            // The order of this dictionary sets the row order. Its keys must match DisplayMap's
            // values, or a row will always show as not configured.
            var displayMapping = new Dictionary<string, string>
            {
                { "pap3:display:ias", "IAS" },
                { "pap3:display:hdg", "HDG" },
                { "pap3:display:alt", "ALT" },
                { "pap3:display:vs", "V/S" },
                { "pap3:display:crs_capt", "CRS CPT" },
                { "pap3:display:crs_fo", "CRS F/O" }
            };

            foreach (var kvp in displayMapping)
            {
                var display = kvp.Value;
                string sourceDisplay = "(not configured)";
                
                var targetKey = kvp.Key;
                Color textColor = Color.FromRgb(136, 136, 136);
                // An entry with an empty SourceName is shown as not configured, even though it
                // exists.
                if (this._state.DisplayBindings.TryGetValue(targetKey, out var binding) && !string.IsNullOrEmpty(binding.SourceName))
                {
                    sourceDisplay = $"{binding.SourceType}: {binding.SourceName}";
                    textColor = Color.FromRgb(221, 221, 221);
                }

                this.DisplayBindingsSummary.Children.Add(new TextBlock
                {
                    Text = $"{display}: {sourceDisplay}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(textColor),
                });
            }

            // Encoders are summarized by their clockwise index only. A binding present only on the
            // counter-clockwise index still shows as not configured.
            this.EncoderBindingsSummary.Children.Clear();
            var scopedId = ScopedIds.ForDevice(this._profileId, this.GetDeviceGuid());

            // These indices must stay in step with the clockwise halves of EncoderMap, for example
            // HDG is 22.
            var encoderMapping = new Dictionary<string, int>
            {
                { "IAS", 20 },
                { "HDG", 22 },
                { "ALT", 24 },
                { "V/S", 39 },
                { "CRS CPT", 18 },
                { "CRS F/O", 26 },
            };

            foreach (var kvp in encoderMapping)
            {
                var encoder = kvp.Key;
                int cwIndex = kvp.Value;
                string actionText = "(not configured)";
                Color textColor = Color.FromRgb(136, 136, 136);

                // Reads the binding straight from the store, so edits made by the encoder dialog
                // appear here without going through _state.
                var binding = this._buttonStore.Load(scopedId, cwIndex);
                if (binding?.Short != null && binding.Short.Kind != ButtonBindingStore.ActionKind.None)
                {
                    actionText = binding.Short.ToDisplay();
                    textColor = Color.FromRgb(221, 221, 221);
                }

                this.EncoderBindingsSummary.Children.Add(new TextBlock
                {
                    Text = $"{encoder}: {actionText}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(textColor),
                });
            }
        }

        // ---------- layer condition ----------

        private string LayerDeviceKey
            => DeviceLayerStore.KeyFromScopedId(ScopedIds.ForDevice(this._profileId, this.GetDeviceGuid()));

        /// <summary>
        /// Shows the condition bar with its summary and enabled checkbox when the device has a
        /// layer with a non-blank condition variable. Otherwise it shows only the button for
        /// setting one.
        /// </summary>
        private void RefreshLayerConditionUI()
        {
            var key = this.LayerDeviceKey;
            var layer = this._layerStore.Load(key);
            // A stored layer with a blank variable is treated as no layer.
            if (layer != null && !string.IsNullOrWhiteSpace(layer.ConditionVariable))
            {
                this.LayerConditionBar.Visibility = Visibility.Visible;
                this.BtnSetLayer.Visibility = Visibility.Collapsed;
                this.LayerConditionSummary.Text = DeviceLayerStore.GetConditionSummary(layer);
                this.ChkLayerEnabled.IsChecked = layer.Enabled;
            }
            else
            {
                this.LayerConditionBar.Visibility = Visibility.Collapsed;
                this.BtnSetLayer.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Edits the device's layer condition and then asks which inputs it gates. The new layer is
        /// saved at once, outside the Save and Cancel flow.
        /// </summary>
        private void BtnLayerEdit_Click(object sender, RoutedEventArgs e)
        {
            var key = this.LayerDeviceKey;
            var layer = this._layerStore.Load(key);
            // When no layer exists, the editor receives nulls and starts empty.
            var dlg = new UnifiedConditionEditorDialog(this._directInputGuid, layer?.ConditionVariable, layer?.ConditionOperator, layer?.ConditionValue);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                // Yes maps to ButtonsOnly. Any other result of the box maps to ButtonsAndAxes.
                var mode = CustomMessageBox.Show(this,
                    "Which inputs should this layer condition gate?\n\n" +
                    "Yes = Buttons Only: Axes always pass through, only buttons and encoders are gated.\n\n" +
                    "No = All Inputs: Both buttons and axes are gated by this condition.",
                    "Layer Mode",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes
                        ? DeviceLayerStore.LayerMode.ButtonsOnly
                        : DeviceLayerStore.LayerMode.ButtonsAndAxes;
                // The previous enabled flag is kept. A brand-new layer starts enabled.
                var newLayer = new DeviceLayerStore.DeviceLayer
                {
                    DeviceKey = key,
                    ConditionVariable = dlg.ResultVariable,
                    ConditionOperator = dlg.ResultOperator,
                    ConditionValue = dlg.ResultValue,
                    Mode = mode,
                    Enabled = layer?.Enabled ?? true,
                };
                // The gate cache is cleared after every save, so the running gate re-reads the
                // changed layer instead of using a stale copy.
                this._layerStore.Save(newLayer);
                // Without this call, the running gate could keep using the old condition.
                DeviceLayerGate.InvalidateCache(key);
                this.RefreshLayerConditionUI();
            }
        }

        /// <summary>
        /// Deletes the layer after a Yes confirmation, clears the gate cache and switches the UI
        /// back to the Set button. The deletion is not tied to _isDirty.
        /// </summary>
        private void BtnLayerClear_Click(object sender, RoutedEventArgs e)
        {
            var key = this.LayerDeviceKey;
            var confirm = CustomMessageBox.Show(this, "Remove the layer condition from this device?",
                                  "Clear Layer Condition", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm == MessageBoxResult.Yes)
            {
                // Deleted immediately, so Cancel on this window does not bring the layer back.
                this._layerStore.Delete(key);
                DeviceLayerGate.InvalidateCache(key);
                this.RefreshLayerConditionUI();
            }
        }

        /// <summary>
        /// Saves the enabled flag of an existing layer. When no layer exists, the change is
        /// ignored. RefreshLayerConditionUI setting IsChecked can raise this handler too, which
        /// then re-saves the same value.
        /// </summary>
        private void ChkLayerEnabled_Changed(object sender, RoutedEventArgs e)
        {
            var key = this.LayerDeviceKey;
            var layer = this._layerStore.Load(key);
            // The layer is loaded fresh each time, so the other condition fields are written back
            // as stored.
            if (layer != null)
            {
                layer.Enabled = this.ChkLayerEnabled.IsChecked == true;
                this._layerStore.Save(layer);
                DeviceLayerGate.InvalidateCache(key);
            }
        }
        /// <summary>
        /// Picks the device GUID in three steps: the DirectInput GUID when it is set, then a GUID
        /// derived from the string id, then one fixed GUID. Every scoped id and layer key in this
        /// window comes from this value, so changing the fallback would point them at different
        /// stored bindings.
        /// </summary>
        private Guid GetDeviceGuid()
        {
            // Guid.Empty counts as unset.
            if (this._directInputGuid != Guid.Empty)
                return this._directInputGuid;

            // Fallback for devices identified by string ID only
            if (!string.IsNullOrEmpty(this._deviceId))
            {
                // An MD5 hash is 16 bytes, exactly what the Guid(byte[]) constructor needs. The
                // same id always gives the same GUID.
                using var md5 = System.Security.Cryptography.MD5.Create();
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(this._deviceId)));
            }

            // Used when neither identifier is available, so all such PAP-3 panels share one set of
            // bindings per profile.
            return Guid.Parse("57494E57-494E-5041-5033-000000000001"); // Fixed PAP-3 MCP GUID
        }

        /// <summary>
        /// Strips the prefix and turns underscores into spaces, for example "BTN_LVL_CHG" becomes
        /// "LVL CHG".
        /// </summary>
        private static string GetFriendlyButtonName(string tag)
        {
            return tag.Replace("BTN_", "").Replace("_", " ");
        }

        /// <summary>
        /// For example, "ENC_CRS_CAPT" becomes "CRS CAPT Encoder".
        /// </summary>
        private static string GetFriendlyEncoderName(string tag)
        {
            return tag.Replace("ENC_", "").Replace("_", " ") + " Encoder";
        }

        /// <summary>
        /// For example, "DISPLAY_CRS_FO" becomes "CRS FO Display".
        /// </summary>
        private static string GetFriendlyDisplayName(string tag)
        {
            return tag.Replace("DISPLAY_", "").Replace("_", " ") + " Display";
        }

        /// <summary>
        /// After confirmation, removes the "pap3:" display bindings and clears button indices 0 to
        /// 49, the same work as ApplyBlankPreset. AircraftPreset and the combo selection are left
        /// as they are.
        /// </summary>
        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            var result = CustomMessageBox.Show(
                this,
                "Clear all PAP-3 MCP bindings for this profile?\n\nThis cannot be undone.",
                "Clear All Bindings",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes leaves everything unchanged.
            if (result == MessageBoxResult.Yes)
            {
                // Clear all display bindings
                var keysToRemove = new List<string>();
                foreach (var key in this._state.DisplayBindings.Keys)
                {
                    if (key.StartsWith("pap3:"))
                    {
                        keysToRemove.Add(key);
                    }
                }
                foreach (var key in keysToRemove)
                {
                    this._state.DisplayBindings.Remove(key);
                }

                // Clear all button bindings for PAP-3 device
                var scopedId = ScopedIds.ForDevice(this._profileId, this.GetDeviceGuid());
                // The store clears happen now. The warning's "cannot be undone" applies to them,
                // because Cancel afterward does not restore them.
                for (int i = 0; i < 50; i++)
                {
                    this._buttonStore.Clear(scopedId, i);
                }

                // Dirty because the display removals live only in _state until saved.
                this._isDirty = true;
                this.UpdateBindingSummary();
            }
        }

        /// <summary>
        /// Closes without saving _state after a confirmation when there are pending edits.
        /// Button-store writes already issued by presets, dialogs or paste are not reverted here.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (this._isDirty)
            {
                var result = CustomMessageBox.Show(
                    this,
                    "Discard unsaved changes?",
                    "Unsaved Changes",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                // Any answer but Yes keeps the window open.
                if (result != MessageBoxResult.Yes)
                    return;
            }
            // DialogResult false tells the caller nothing was saved. Setting it also closes a
            // window opened with ShowDialog.
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Saves _state, asks the runtime to reload this profile's bindings, and closes with a true
        /// result.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // This must run before the reload, so the runtime reads the saved state.
            this.SaveConfiguration();

            // Reload profile bindings so the runtime sees the new scoped IDs immediately.
            try { WinWingRuntime.Instance.ReloadBindingsForProfile(this._profileId); } catch { }

            // True tells the caller the configuration was saved.
            this.DialogResult = true;
            this.Close();
        }
    }
}
