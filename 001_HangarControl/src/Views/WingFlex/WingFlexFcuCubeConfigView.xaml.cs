/*
 * Edits one FCU CUBE panel's setup within a profile, using three stores. Display and LED source
 * bindings live in an in-memory state object that one store persists only when Save is pressed.
 * Button and encoder bindings go straight to a per-device button store as soon as their dialogs
 * return. The layer condition goes straight to a layer store. Almost every edit changes _config,
 * sets _hasChanges and calls LoadConfiguration, which rebuilds the preset dropdown, the LED texts
 * and the summaries, while _isLoading stops the dropdown's selection handler from firing during
 * those rebuilds. The lower half converts between the flat stored button binding
 * (Short/Long/Release slots, each with per-mode lists) and the per-press-type dictionary that the
 * unified binding window edits, in both directions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Services;
using HangarControl.Services.WingFlex;
using HangarControl.Services.WinWing;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Views.ControlBindings;
using HangarControl.Views.WinWing;

namespace HangarControl.Views.WingFlex
{
    /// <summary>
    /// Unified configuration view for WingFlex FCU CUBE device.
    /// </summary>
    public partial class WingFlexFcuCubeConfigView : Window
    {
        /// <summary>
        /// Profile this window edits; together with _deviceGuid it forms both the button-store
        /// scope id and the layer-store key, so both must stay fixed for the window's lifetime.
        /// </summary>
        private readonly Guid _profileId;
        /// <summary>
        /// Fixed device identity parsed once in the constructor; every scope id and layer key in
        /// this view derives from it.
        /// </summary>
        private readonly Guid _deviceGuid;
        /// <summary>
        /// Persists the whole FcuCubeState for the profile; in this view only SaveConfiguration
        /// writes through it.
        /// </summary>
        private readonly WingFlexFcuCubeBindingsStore _store;
        /// <summary>
        /// Per-button bindings keyed by device scope id and button index; loaded and saved
        /// immediately by the button dialog, independent of the window's Save button.
        /// </summary>
        private readonly ButtonBindingStore _buttonStore;
        // Store for the inline layer-condition banner.
        private readonly DeviceLayerStore _layerStore = new DeviceLayerStore();

        /// <summary>
        /// Working copy of the display, LED and mode bindings. Import and user-preset loading
        /// replace it wholesale, and every other edit mutates it in place until SaveConfiguration
        /// writes it.
        /// </summary>
        private WingFlexFcuCubeBindingsStore.FcuCubeState _config;
        /// <summary>
        /// Set by every edit path and cleared only after a successful store save; CloseButton_Click
        /// prompts when it is true.
        /// </summary>
        private bool _hasChanges;
        /// <summary>
        /// Starts true so the programmatic selection made while the constructor populates the
        /// dropdown is ignored by PresetCombo_SelectionChanged instead of being treated as a user
        /// choice.
        /// </summary>
        private bool _isLoading = true;

        // Button key → device button index
        private static readonly Dictionary<string, int> ButtonMap = new Dictionary<string, int>
        {
            { "button:ap1", 1 },
            { "button:ap2", 2 },
            { "button:athr", 3 },
            { "button:loc", 4 },
            { "button:appr", 5 },
            { "button:exped", 6 },
            { "button:spdmach", 7 },
            { "button:hdgvs", 8 },
            { "button:metric", 9 },
            { "encoder:spd:push", 10 },
            { "encoder:hdg:push", 11 },
            { "encoder:alt:push", 12 },
            { "encoder:vs:push", 13 }
        };

        // Encoder key → (clockwise, counter-clockwise, push) button indices
        private static readonly Dictionary<string, (int cw, int ccw, int push)> EncoderMap = new Dictionary<string, (int cw, int ccw, int push)>
        {
            { "encoder:spd", (14, 15, 10) },
            { "encoder:hdg", (16, 17, 11) },
            { "encoder:alt", (18, 19, 12) },
            { "encoder:vs", (20, 21, 13) }
        };

        /// <summary>
        /// Order matters: _config must be loaded before LoadConfiguration reads it, and _deviceGuid
        /// must be assigned before RefreshLayerConditionUI, because LayerDeviceKey is built from
        /// it.
        /// </summary>
        public WingFlexFcuCubeConfigView(Guid profileId)
        {
            InitializeComponent();
            Helpers.ThemePalette.PinDark(this);
            _profileId = profileId;
            _store = new WingFlexFcuCubeBindingsStore();
            _buttonStore = new ButtonBindingStore();
            // The code below dereferences _config and its dictionaries without null checks, so it
            // relies on Load returning a populated state object.
            _config = _store.Load(profileId);
            // WingFlex FCU CUBE device GUID (fixed at init)
            _deviceGuid = Guid.Parse("57494E47-464C-4558-4355-424500000001");

            // Load inline layer-condition banner state before LoadConfiguration
            RefreshLayerConditionUI();
            // LoadConfiguration sets and clears _isLoading itself; the assignment after it only
            // restates the final value.
            LoadConfiguration();
            _isLoading = false;
        }

        #region Load & Display

        /// <summary>
        /// Rebuilds every config-driven part of the window from _config. Presets are loaded first
        /// so the dropdown selection matches _config.AircraftPreset before the texts are refreshed.
        /// Any exception is shown in the status bar instead of being thrown. On return _isLoading
        /// is always false, whatever value the caller had set.
        /// </summary>
        private void LoadConfiguration()
        {
            // Raising the flag keeps the SelectedIndex changes made inside LoadPresets from
            // reaching PresetCombo_SelectionChanged. That handler would otherwise apply a preset
            // and call LoadConfiguration again from inside this method.
            _isLoading = true;
            try
            {
                // Load presets first (so dropdown is populated)
                LoadPresets();

                // Load LED binding texts (these update when a preset is selected)
                UpdateLedBindingText(Ap1LedText, "led:ap1");
                // Only these six led: keys get a text row; managed-dot entries in the same
                // LedBindings dictionary are not shown here.
                UpdateLedBindingText(Ap2LedText, "led:ap2");
                UpdateLedBindingText(AthrLedText, "led:athr");
                UpdateLedBindingText(LocLedText, "led:loc");
                UpdateLedBindingText(ApprLedText, "led:appr");
                UpdateLedBindingText(ExpedLedText, "led:exped");

                // Update binding summary
                UpdateBindingSummary();

                // If an earlier step throws, this line is skipped and the catch writes the error
                // text instead.
                StatusText.Text = "Configuration loaded";
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; whatever UI updates had already run before
                // the failure stay in place.
                StatusText.Text = $"Error loading: {ex.Message}";
            }
            // The catch swallows every exception, so this reset is reached even after a failure,
            // although it is not in a finally block.
            _isLoading = false;
        }

        /// <summary>
        /// Update the display and encoder bindings summary panels
        /// </summary>
        private void UpdateBindingSummary()
        {
            // Display bindings summary
            DisplayBindingsSummary.Children.Clear();
            // The four display keys are fixed here, and their order is the order of the summary
            // rows.
            var displayKeys = new[] { "display:spd", "display:hdg", "display:alt", "display:vs" };
            foreach (var key in displayKeys)
            {
                // The label is the text after the first colon, upper-cased; for example
                // "display:vs" becomes "VS".
                var displayName = key.Split(':')[1].ToUpper();
                // Grey "(not configured)" is the default, kept when the key is missing or its
                // SourceName is empty.
                var display = "(not configured)";
                var color = Color.FromRgb(136, 136, 136);

                // A binding that exists but has an empty SourceName still counts as not
                // configured, so a cleared name reads the same as a missing entry.
                if (_config.DisplayBindings.TryGetValue(key, out var binding) &&
                    !string.IsNullOrEmpty(binding.SourceName))
                {
                    display = $"{binding.SourceType}: {binding.SourceName}";
                    color = Color.FromRgb(221, 221, 221);
                }

                // New TextBlocks are created on every call; the Children.Clear above keeps
                // repeated refreshes from stacking duplicate rows.
                DisplayBindingsSummary.Children.Add(new TextBlock
                {
                    Text = $"{displayName}: {display}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(color),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }

            // Encoder bindings summary
            EncoderBindingsSummary.Children.Clear();
            // This is the same scope id that OpenButtonBindingDialog and OpenEncoderBindingDialog
            // pass to their dialogs, so the summary reads what those dialogs write.
            var deviceScopeId = ScopedIds.ForDevice(_profileId, _deviceGuid);
            var encoderDefs = new[]
            {
                ("encoder:spd", "SPD"),
                ("encoder:hdg", "HDG"),
                ("encoder:alt", "ALT"),
                ("encoder:vs", "V/S")
            };

            // Labels are given separately from the keys so that, for example, "encoder:vs" can
            // display as "V/S".
            foreach (var (encoderKey, encoderName) in encoderDefs)
            {
                var display = "(not configured)";
                var color = Color.FromRgb(136, 136, 136);

                // Only the clockwise button index is read, so an encoder shows as configured only
                // when its clockwise Short slot holds a non-None action.
                if (EncoderMap.TryGetValue(encoderKey, out var bindings))
                {
                    // Load may return null when nothing is stored, so the check below uses a
                    // null-conditional test before reading Kind.
                    var buttonBinding = _buttonStore.Load(deviceScopeId, bindings.cw);
                    if (buttonBinding?.Short != null && buttonBinding.Short.Kind != ButtonBindingStore.ActionKind.None)
                    {
                        // Shows SimEvent if set, else the keyboard chord, else the generic word
                        // "Configured" for kinds that carry neither.
                        display = buttonBinding.Short.SimEvent ?? buttonBinding.Short.KeyboardChord ?? "Configured";
                        // Long texts are cut to 27 characters plus "..."; a 40-character event
                        // name becomes a 30-character string.
                        if (display.Length > 30) display = display.Substring(0, 27) + "...";
                        color = Color.FromRgb(221, 221, 221);
                    }
                }

                EncoderBindingsSummary.Children.Add(new TextBlock
                {
                    Text = $"{encoderName}: {display}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(color),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
        }

        /// <summary>
        /// Fills a display text block from DisplayBindings. For example, SourceType "SimVar",
        /// SourceName "X", Units "knots" and Multiplier 2 give the tooltip "SimVar: X (knots) × 2".
        /// Empty units and a multiplier of exactly 1.0 are left out of the tooltip.
        /// </summary>
        private void UpdateBindingText(TextBlock textBlock, string targetKey)
        {
            if (_config.DisplayBindings.TryGetValue(targetKey, out var binding))
            {
                textBlock.Text = binding.SourceName;
                textBlock.ToolTip = $"{binding.SourceType}: {binding.SourceName}" +
                    (string.IsNullOrEmpty(binding.Units) ? "" : $" ({binding.Units})") +
                    (binding.Multiplier != 1.0 ? $" × {binding.Multiplier}" : "");
            }
            else
            {
                // A missing key resets both text and tooltip, so a block that showed an earlier
                // binding does not keep its old tooltip.
                textBlock.Text = "Not configured";
                textBlock.ToolTip = null;
            }
        }

        /// <summary>
        /// LED variant: the threshold is always listed in the tooltip, and " [inverted]" is
        /// appended only when Invert is true.
        /// </summary>
        private void UpdateLedBindingText(TextBlock textBlock, string targetKey)
        {
            if (_config.LedBindings.TryGetValue(targetKey, out var binding))
            {
                textBlock.Text = binding.SourceName;
                textBlock.ToolTip = $"{binding.SourceType}: {binding.SourceName} (threshold: {binding.Threshold})" +
                    (binding.Invert ? " [inverted]" : "");
            }
            else
            {
                // Reached after a binding is removed by the LED dialog's Clear, which is how the
                // row returns to "Not configured".
                textBlock.Text = "Not configured";
                textBlock.ToolTip = null;
            }
        }

        #endregion

        #region Window Chrome

        /// <summary>
        /// DragMove is called only while the left button is down, because WPF's DragMove requires
        /// the left mouse button to be pressed.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Yes runs SaveConfiguration and then closes, No closes without saving, and Cancel keeps
        /// the window open. Button, encoder and layer edits are already stored by this point, so
        /// only changes to _config are at stake.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_hasChanges)
            {
                // The prompt appears only when _hasChanges is true; otherwise the window closes at
                // once.
                var result = CustomMessageBox.Show(this, "You have unsaved changes. Save before closing?",
                    "Unsaved Changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) SaveConfiguration();
                else if (result == MessageBoxResult.Cancel) return;
            }
            Close();
        }

        #endregion

        #region Device Layer (Multi-Layer Config) — inline bar

        /// <summary>
        /// Layer key for this CUBE panel.
        /// </summary>
        private string LayerDeviceKey =>
            DeviceLayerStore.KeyFromProfileDevice(_profileId, _deviceGuid.ToString("D"));

        /// <summary>
        /// Inline layer-condition banner: shows the condition bar when a condition
        /// is set, otherwise the "Set Layer Condition" button.
        /// </summary>
        private void RefreshLayerConditionUI()
        {
            // The key is recomputed from profile and device on each call rather than cached; it
            // always yields the same value for this window.
            string layerKey = LayerDeviceKey;
            DeviceLayerStore.DeviceLayer layer = _layerStore.Load(layerKey);

            // A stored layer counts only when its ConditionVariable is non-blank; a layer record
            // with a blank variable shows the "Set" button, as if no layer existed.
            bool hasCondition = layer != null && !string.IsNullOrWhiteSpace(layer.ConditionVariable);
            if (hasCondition)
            {
                LayerConditionBar.Visibility = Visibility.Visible;
                BtnSetLayer.Visibility = Visibility.Collapsed;
                LayerConditionSummary.Text = DeviceLayerStore.GetConditionSummary(layer);
                // Checkbox state mirrors the stored Enabled flag; the summary text comes from the
                // layer store's own formatter.
                ChkLayerEnabled.IsChecked = layer.Enabled;
            }
            else
            {
                // In this branch the checkbox and summary keep whatever they last showed; they are
                // only hidden.
                LayerConditionBar.Visibility = Visibility.Collapsed;
                BtnSetLayer.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Edit the layer condition.
        /// </summary>
        private void BtnLayerEdit_Click(object sender, RoutedEventArgs e)
        {
            string layerKey = LayerDeviceKey;
            // May be null when no condition is stored yet, which is why every read below uses the
            // null-conditional operator.
            DeviceLayerStore.DeviceLayer layer = _layerStore.Load(layerKey);

            // The editor is prefilled with the stored variable, operator and value, or with nulls
            // when there is no layer yet.
            var dialog = new UnifiedConditionEditorDialog(
                Guid.Empty,
                layer?.ConditionVariable,
                layer?.ConditionOperator,
                layer?.ConditionValue)
            {
                Owner = this
            };

            // Cancelling the condition editor leaves the stored layer untouched; the mode question
            // is asked only after OK.
            if (dialog.ShowDialog() == true)
            {
                // Mode is chosen after the condition itself, so every saved layer gets an explicit
                // mode.
                var modeResult = CustomMessageBox.Show(this,
                    "Which inputs should this layer condition gate?\n\n" +
                    "Yes = Buttons Only: Axes always pass through, only buttons and encoders are gated.\n\n" +
                    "No = All Inputs: Both buttons and axes are gated by this condition.",
                    "Layer Mode",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                // Yes maps to ButtonsOnly; any other result, including No, maps to ButtonsAndAxes.
                var mode = (modeResult == MessageBoxResult.Yes)
                    ? DeviceLayerStore.LayerMode.ButtonsOnly
                    : DeviceLayerStore.LayerMode.ButtonsAndAxes;

                // A fresh record replaces the stored one. Only Enabled is carried over from the
                // earlier layer, and it defaults to true when there was none.
                var newLayer = new DeviceLayerStore.DeviceLayer
                {
                    DeviceKey = layerKey,
                    ConditionVariable = dialog.ResultVariable,
                    ConditionOperator = dialog.ResultOperator,
                    ConditionValue = dialog.ResultValue,
                    Mode = mode,
                    Enabled = layer?.Enabled ?? true
                };

                // The layer is written immediately, not on the window's Save button, and
                // _hasChanges is not touched.
                _layerStore.Save(newLayer);
                // Every write or delete in this region is followed by InvalidateCache with the
                // same key, then a UI refresh.
                DeviceLayerGate.InvalidateCache(layerKey);
                RefreshLayerConditionUI();
            }
        }

        /// <summary>
        /// Clear the layer condition.
        /// </summary>
        private void BtnLayerClear_Click(object sender, RoutedEventArgs e)
        {
            string layerKey = LayerDeviceKey;

            // Only an explicit Yes removes the layer; any other answer leaves it stored.
            if (CustomMessageBox.Show(this,
                    "Remove the layer condition from this device?",
                    "Clear Layer Condition", MessageBoxButton.YesNo, MessageBoxImage.Question)
                == MessageBoxResult.Yes)
            {
                // After deletion, RefreshLayerConditionUI finds no layer and swaps the bar back to
                // the "Set Layer Condition" button.
                _layerStore.Delete(layerKey);
                DeviceLayerGate.InvalidateCache(layerKey);
                RefreshLayerConditionUI();
            }
        }

        /// <summary>
        /// Toggle layer enabled checkbox.
        /// </summary>
        private void ChkLayerEnabled_Changed(object sender, RoutedEventArgs e)
        {
            string layerKey = LayerDeviceKey;
            // With no stored layer the toggle has nothing to update, so it is ignored rather than
            // creating a layer without a condition.
            DeviceLayerStore.DeviceLayer existing = _layerStore.Load(layerKey);
            if (existing != null)
            {
                // An indeterminate (null) checkbox state is stored as disabled.
                existing.Enabled = ChkLayerEnabled.IsChecked ?? false;
                _layerStore.Save(existing);
                DeviceLayerGate.InvalidateCache(layerKey);
            }
        }

        #endregion

        #region Save

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveConfiguration();
        }

        /// <summary>
        /// Writes only _config; button, encoder and layer bindings were stored when they were
        /// edited. _hasChanges is cleared only after the store save returns. If Save throws, the
        /// flag stays set, the runtime is not reloaded, and the error goes to both the status bar
        /// and a dialog.
        /// </summary>
        private void SaveConfiguration()
        {
            try
            {
                _store.Save(_profileId, _config);
                _hasChanges = false;
                StatusText.Text = "Configuration saved";
                // Runs after the store write so that the runtime's reload reads the configuration
                // just saved.
                WingFlexFcuCubeRuntime.Instance.ReloadConfig();
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error saving: {ex.Message}";
                CustomMessageBox.Show(this, $"Failed to save configuration: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Maximize/Restore

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// The glyph is switched together with the state so that it always shows the action the
        /// next click will perform.
        /// </summary>
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                MaximizeGlyph.Text = "▢";
            }
            else
            {
                WindowState = WindowState.Maximized;
                MaximizeGlyph.Text = "❐";
            }
        }

        #endregion

        #region Presets

        private void BtnSavePreset_Click(object sender, RoutedEventArgs e)
        {
            // Ask for preset name
            var dialog = new TextPromptDialog
            {
                Title = "Save Preset",
                Prompt = "Enter preset name:",
                Owner = this
            };

            // Cancel or a blank name does nothing; no file is written and the config is unchanged.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
            {
                try
                {
                    // The trimmed name becomes the file name, so "  Jet " is saved as "Jet.json"
                    // and listed as "Jet".
                    var presetName = dialog.InputText.Trim();
                    // SaveCustomPreset serializes _config before AircraftPreset is changed below,
                    // so the file keeps the earlier preset tag. LoadUserPreset puts the right tag
                    // back when the file is loaded.
                    SaveCustomPreset(presetName);

                    // Pointing the tag at the new user entry lets LoadPresets select it, because
                    // that entry's Tag is "USER:" plus the same name.
                    _config.AircraftPreset = $"USER:{presetName}";
                    // LoadPresets is called directly rather than through LoadConfiguration, so the
                    // flag is raised here to keep the rebuilt selection from triggering
                    // ApplyPreset.
                    _isLoading = true;
                    LoadPresets();
                    _isLoading = false;
                    StatusText.Text = $"Preset saved: {presetName}";
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Error saving preset: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// Exports the whole _config, including its AircraftPreset tag, as indented JSON; the file
        /// name defaults to fcucube_preset.json.
        /// </summary>
        private void BtnExportPreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                DefaultExt = ".json",
                FileName = "fcucube_preset"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Serialization and the write share one try, so a serializer or file error
                    // ends up in the status bar and no message box is shown.
                    var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(dialog.FileName, json);
                    StatusText.Text = $"Preset exported to {Path.GetFileName(dialog.FileName)}";
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Export failed: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// Imports a JSON state file and replaces _config with it; the result is marked as unsaved
        /// and re-rendered. JSON that deserializes to null leaves everything unchanged and shows no
        /// message.
        /// </summary>
        private void BtnImportPreset_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                DefaultExt = ".json"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var json = File.ReadAllText(dialog.FileName);
                    // Uses the same default serializer options as export, so a file exported here
                    // reads back with the same property names.
                    var loaded = JsonSerializer.Deserialize<WingFlexFcuCubeBindingsStore.FcuCubeState>(json);
                    if (loaded != null)
                    {
                        _config = loaded;
                        // The imported tag is overwritten with "Custom", so the dropdown shows
                        // Custom whatever preset the file was exported from.
                        _config.AircraftPreset = "Custom";
                        _hasChanges = true;
                        // LoadConfiguration writes "Configuration loaded" to the status bar; the
                        // next line replaces it with the import message.
                        LoadConfiguration();
                        StatusText.Text = $"Preset imported from {Path.GetFileName(dialog.FileName)}";
                    }
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Import failed: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// The button behaves in two ways. With a user preset selected it deletes that preset's
        /// file. With any built-in entry selected it offers to clear all display, LED and mode
        /// bindings instead.
        /// </summary>
        private void BtnDeletePreset_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = PresetCombo.SelectedItem as ComboBoxItem;
            if (selectedItem?.Tag is string tag && tag.StartsWith("USER:"))
            {
                // Strips the five-character "USER:" prefix; for example "USER:MyJet" gives
                // "MyJet", which maps back to MyJet.json.
                var presetName = tag.Substring(5);
                var confirm = CustomMessageBox.Show(this, $"Delete the preset '{presetName}'?\n\nThis cannot be undone.",
                    "Delete Preset", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (confirm == MessageBoxResult.Yes)
                {
                    try
                    {
                        var presetsFolder = GetPresetsFolder();
                        var filePath = Path.Combine(presetsFolder, $"{presetName}.json");
                        // A file that is already gone is not an error; the list is rebuilt either
                        // way.
                        if (File.Exists(filePath))
                            File.Delete(filePath);
                        // Deleting a preset file leaves the current bindings in _config as they
                        // are. A null tag matches no item Tag (Generic's Tag is "", not null), so
                        // LoadPresets falls back to index 0.
                        _config.AircraftPreset = null;
                        _isLoading = true;
                        LoadPresets();
                        _isLoading = false;
                        StatusText.Text = $"Preset deleted: {presetName}";
                    }
                    catch (Exception ex)
                    {
                        StatusText.Text = $"Delete failed: {ex.Message}";
                    }
                }
            }
            else
            {
                // Reached for every non-user selection, including Generic and Custom.
                var confirm = CustomMessageBox.Show(this, "Clear all bindings and reset to blank configuration?",
                    "Clear Configuration", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm == MessageBoxResult.Yes)
                {
                    // ApplyCustomPreset empties the three binding dictionaries and re-renders;
                    // button and encoder bindings in the button store are not affected.
                    ApplyCustomPreset();
                    _hasChanges = true;
                    StatusText.Text = "Configuration cleared";
                }
            }
        }

        /// <summary>
        /// Preset files sit under the user's Personal (Documents) folder, in
        /// HangarControl\presets\fcucube, one JSON file per preset.
        /// </summary>
        private static string GetPresetsFolder()
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "HangarControl", "presets", "fcucube");
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, and WriteAllText overwrites
        /// a same-named preset without asking.
        /// </summary>
        private void SaveCustomPreset(string name)
        {
            var folder = GetPresetsFolder();
            Directory.CreateDirectory(folder);

            var filePath = Path.Combine(folder, $"{name}.json");

            // Save current config as preset file
            var jsonString = JsonSerializer.Serialize(_config, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(filePath, jsonString);
        }

        /// <summary>
        /// Rebuilds the dropdown: five fixed entries, then one entry per .json file in the presets
        /// folder. It then selects the item whose Tag equals _config.AircraftPreset, ignoring case,
        /// or index 0 when none matches. Callers must hold _isLoading true, because every selection
        /// change here raises PresetCombo_SelectionChanged.
        /// </summary>
        private void LoadPresets()
        {
            // Read before the list is rebuilt; only this captured value is used to pick the
            // selection below.
            var currentPreset = _config.AircraftPreset;

            // Rebuild the dropdown
            PresetCombo.Items.Clear();
            // Generic uses an empty Tag; a null AircraftPreset never equals it, so Generic is
            // selected only through the index-0 fallback.
            PresetCombo.Items.Add(new ComboBoxItem { Content = "Generic (MSFS Default)", Tag = "" });
            PresetCombo.Items.Add(new ComboBoxItem { Content = "Fenix A320", Tag = "Fenix A320" });
            PresetCombo.Items.Add(new ComboBoxItem { Content = "FlyByWire A32NX", Tag = "FBW A320" });
            PresetCombo.Items.Add(new ComboBoxItem { Content = "iniBuilds A320neo", Tag = "iniBuilds A320" });
            PresetCombo.Items.Add(new ComboBoxItem { Content = "Custom", Tag = "Custom" });

            // Add user preset files from the presets folder
            try
            {
                var presetsFolder = GetPresetsFolder();
                if (System.IO.Directory.Exists(presetsFolder))
                {
                    // Each file name without its extension becomes one entry, in the order
                    // Directory.GetFiles returns them.
                    foreach (var file in System.IO.Directory.GetFiles(presetsFolder, "*.json"))
                    {
                        var name = System.IO.Path.GetFileNameWithoutExtension(file);
                        // The "USER:" prefix on Tag is what ApplyPreset and BtnDeletePreset test
                        // to tell user files from built-in presets.
                        PresetCombo.Items.Add(new ComboBoxItem { Content = $"📁 {name}", Tag = $"USER:{name}" });
                    }
                }
            }
            catch { }

            // Default to Generic
            PresetCombo.SelectedIndex = 0;

            // Find matching preset by Tag (case-insensitive)
            for (int i = 0; i < PresetCombo.Items.Count; i++)
            {
                if (PresetCombo.Items[i] is ComboBoxItem item)
                {
                    var tag = item.Tag?.ToString() ?? "";
                    // Case-insensitive, so a stored tag that differs from an item's Tag only in
                    // letter case still selects that item.
                    if (string.Equals(tag, currentPreset, StringComparison.OrdinalIgnoreCase))
                    {
                        PresetCombo.SelectedIndex = i;
                        // The first match wins; user Tags always start with "USER:", so a user
                        // entry never shadows a built-in one.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces _config with the named preset file when it exists and parses to a non-null
        /// state. A missing file, or JSON that reads as null, leaves _config unchanged; read or
        /// parse errors are only reported in the status bar.
        /// </summary>
        private void LoadUserPreset(string presetName)
        {
            try
            {
                var presetsFolder = GetPresetsFolder();
                var filePath = System.IO.Path.Combine(presetsFolder, $"{presetName}.json");
                if (System.IO.File.Exists(filePath))
                {
                    var json = System.IO.File.ReadAllText(filePath);
                    var loaded = JsonSerializer.Deserialize<WingFlexFcuCubeBindingsStore.FcuCubeState>(json);
                    if (loaded != null)
                    {
                        _config = loaded;
                        // The tag is set again because the file stores whatever tag was current
                        // when it was saved, not its own "USER:" name.
                        _config.AircraftPreset = $"USER:{presetName}";
                    }
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error loading preset: {ex.Message}";
            }
        }

        /// <summary>
        /// Empties display, LED and mode bindings; button and encoder bindings in the button store
        /// are not cleared.
        /// </summary>
        private void ApplyCustomPreset()
        {
            _config.AircraftPreset = "Custom";
            _config.DisplayBindings.Clear();
            _config.LedBindings.Clear();
            _config.ModeBindings.Clear();
            // Re-rendering here shows "Not configured" rows at once; callers that render again
            // afterwards only repeat the work.
            LoadConfiguration();
        }

        /// <summary>
        /// Runs only for selections made by the user; while _isLoading is true the programmatic
        /// selections made by LoadPresets are ignored.
        /// </summary>
        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading) return;

            var selectedItem = PresetCombo.SelectedItem as ComboBoxItem;
            // A missing item or Tag becomes "", which ApplyPreset treats as Generic.
            var preset = selectedItem?.Tag?.ToString() ?? "";

            // This tag is provisional; every ApplyPreset branch writes AircraftPreset again, for
            // example ApplyGenericPreset resets it to null.
            _config.AircraftPreset = string.IsNullOrEmpty(preset) ? null : preset;
            ApplyPreset(preset);
            _hasChanges = true;
            // The status shows the item's display text, or "Generic" when no item is selected.
            StatusText.Text = $"Preset changed to: {selectedItem?.Content ?? "Generic"}";
        }

        /// <summary>
        /// Dispatches on the combo Tag. A "USER:" prefix loads that file; otherwise an exact,
        /// case-sensitive switch picks a built-in preset, and any tag without its own case falls to
        /// the generic preset. Every path ends in LoadConfiguration so the UI reflects the new
        /// bindings.
        /// </summary>
        private void ApplyPreset(string preset)
        {
            // Check for user preset files
            if (preset != null && preset.StartsWith("USER:"))
            {
                // Drops the "USER:" prefix; LoadUserPreset re-adds it to AircraftPreset after a
                // successful load.
                var name = preset.Substring(5);
                LoadUserPreset(name);
                LoadConfiguration();
                return;
            }

            // Unlike the case-insensitive matching in LoadPresets, these cases compare exactly.
            switch (preset)
            {
                case "Fenix A320":
                    ApplyFenixPreset();
                    break;
                case "Custom":
                    ApplyCustomPreset();
                    break;
                case "":
                default:
                    ApplyGenericPreset();
                    break;
            }

            LoadConfiguration();
        }

        /// <summary>
        /// Writes the four display keys and six LED keys through the setters, replacing those
        /// entries. Other entries, such as mode bindings or managed-dot LEDs, are kept. The AP1 and
        /// AP2 LEDs are bound to the same variable.
        /// </summary>
        private void ApplyGenericPreset()
        {
            _config.AircraftPreset = null;
            // Units are given here so that the display tooltip shows them; the multiplier keeps
            // its default of 1.0.
            SetDisplayBinding("display:spd", "SimVar", "AUTOPILOT AIRSPEED HOLD VAR", "knots");
            SetDisplayBinding("display:hdg", "SimVar", "AUTOPILOT HEADING LOCK DIR", "degrees");
            SetDisplayBinding("display:alt", "SimVar", "AUTOPILOT ALTITUDE LOCK VAR", "feet");
            SetDisplayBinding("display:vs", "SimVar", "AUTOPILOT VERTICAL HOLD VAR", "feet per minute");
            SetLedBinding("led:ap1", "SimVar", "AUTOPILOT MASTER");
            SetLedBinding("led:ap2", "SimVar", "AUTOPILOT MASTER");
            SetLedBinding("led:athr", "SimVar", "AUTOPILOT THROTTLE ARM");
            SetLedBinding("led:loc", "SimVar", "AUTOPILOT NAV1 LOCK");
            SetLedBinding("led:appr", "SimVar", "AUTOPILOT APPROACH HOLD");
            SetLedBinding("led:exped", "SimVar", "AUTOPILOT FLIGHT LEVEL CHANGE");
        }

        /// <summary>
        /// Same ten keys as the generic preset, but with LVar sources and no units; entries for
        /// other keys are kept.
        /// </summary>
        private void ApplyFenixPreset()
        {
            _config.AircraftPreset = "Fenix A320";
            SetDisplayBinding("display:spd", "LVar", "N_FCU_SPEED");
            SetDisplayBinding("display:hdg", "LVar", "N_FCU_HEADING");
            SetDisplayBinding("display:alt", "LVar", "N_FCU_ALTITUDE");
            SetDisplayBinding("display:vs", "LVar", "N_FCU_VS");
            SetLedBinding("led:ap1", "LVar", "I_FCU_AP1");
            SetLedBinding("led:ap2", "LVar", "I_FCU_AP2");
            SetLedBinding("led:athr", "LVar", "I_FCU_ATHR");
            SetLedBinding("led:loc", "LVar", "I_FCU_LOC");
            SetLedBinding("led:appr", "LVar", "I_FCU_APPR");
            SetLedBinding("led:exped", "LVar", "I_FCU_EXPED");
        }

        /// <summary>
        /// Binds the same ten keys to LVar names and leaves AircraftPreset null.
        /// </summary>
        private void ApplyFbwPreset()
        {
            _config.AircraftPreset = null;
            // FlyByWire A320 LVars
            SetDisplayBinding("display:spd", "LVar", "A32NX_AUTOPILOT_SPEED_SELECTED");
            SetDisplayBinding("display:hdg", "LVar", "A32NX_AUTOPILOT_HEADING_SELECTED");
            SetDisplayBinding("display:alt", "LVar", "A32NX_AUTOPILOT_ALTITUDE_SELECTED");
            SetDisplayBinding("display:vs", "LVar", "A32NX_AUTOPILOT_VS_SELECTED");
            SetLedBinding("led:ap1", "LVar", "A32NX_AUTOPILOT_1_ACTIVE");
            SetLedBinding("led:ap2", "LVar", "A32NX_AUTOPILOT_2_ACTIVE");
            SetLedBinding("led:athr", "LVar", "A32NX_AUTOTHRUST_STATUS");
            SetLedBinding("led:loc", "LVar", "A32NX_FCU_LOC_MODE_ACTIVE");
            SetLedBinding("led:appr", "LVar", "A32NX_FCU_APPR_MODE_ACTIVE");
            SetLedBinding("led:exped", "LVar", "A32NX_FMA_EXPEDITE_MODE");
        }

        /// <summary>
        /// Delegates so that both presets share one variable set.
        /// </summary>
        private void ApplyIniBuildPreset()
        {
            // Uses the FlyByWire variable set
            ApplyFbwPreset();
        }

        /// <summary>
        /// Creates or replaces the entry for targetKey. Offset is not set, so it takes the type's
        /// default. With units null and multiplier 1.0, UpdateBindingText's tooltip is just
        /// "SourceType: SourceName".
        /// </summary>
        private void SetDisplayBinding(string targetKey, string sourceType, string sourceName, string units = null, double multiplier = 1.0)
        {
            _config.DisplayBindings[targetKey] = new WingFlexFcuCubeBindingsStore.DisplayBinding
            {
                TargetKey = targetKey,
                SourceType = sourceType,
                SourceName = sourceName,
                Units = units,
                Multiplier = multiplier
            };
        }

        /// <summary>
        /// Creates or replaces an LED entry. The threshold defaults to 0.5, and Invert is left at
        /// the type's default, so UpdateLedBindingText shows no " [inverted]" suffix.
        /// </summary>
        private void SetLedBinding(string targetKey, string sourceType, string sourceName, double threshold = 0.5)
        {
            _config.LedBindings[targetKey] = new WingFlexFcuCubeBindingsStore.LedBinding
            {
                TargetKey = targetKey,
                SourceType = sourceType,
                SourceName = sourceName,
                Threshold = threshold
            };
        }

        #endregion

        #region Binding Actions

        private void ConfigureDisplay_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the display key, for example "display:hdg"; a sender
            // without a string Tag is ignored.
            if (sender is Button btn && btn.Tag is string targetKey)
            {
                OpenDisplayBindingDialog(targetKey);
            }
        }

        /// <summary>
        /// Edits one display binding through the display dialog, which takes and returns a
        /// different binding type, so the six fields are copied across on the way in and back out.
        /// For example, "display:alt" gets the title "ALT Display".
        /// </summary>
        private void OpenDisplayBindingDialog(string targetKey)
        {
            var displayName = targetKey.Replace("display:", "").ToUpper() + " Display";

            // Convert existing binding from FcuCube type to WinWing type for the dialog
            WinWingBindingsStore.DisplayBinding existingWinWing = null;
            // A missing key leaves existingWinWing null, so the dialog opens without a prefill.
            if (_config.DisplayBindings.TryGetValue(targetKey, out var displayBinding))
            {
                existingWinWing = new WinWingBindingsStore.DisplayBinding
                {
                    TargetKey = displayBinding.TargetKey,
                    SourceType = displayBinding.SourceType,
                    SourceName = displayBinding.SourceName,
                    Units = displayBinding.Units,
                    Multiplier = displayBinding.Multiplier,
                    Offset = displayBinding.Offset
                };
            }

            var dialog = new WinWingDisplayBindingDialog(displayName, existingWinWing)
            {
                Owner = this
            };

            // Cancelling, or OK with a null Result, leaves the stored binding untouched.
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                // Convert result back to FcuCube type and store
                _config.DisplayBindings[targetKey] = new WingFlexFcuCubeBindingsStore.DisplayBinding
                {
                    TargetKey = targetKey,
                    SourceType = dialog.Result.SourceType,
                    SourceName = dialog.Result.SourceName,
                    Units = dialog.Result.Units,
                    Multiplier = dialog.Result.Multiplier,
                    Offset = dialog.Result.Offset
                };
                _hasChanges = true;
                LoadConfiguration();
                StatusText.Text = $"Display binding updated: {targetKey}";
            }
        }

        /// <summary>
        /// Edits one LED binding. Clear removes the entry; otherwise a non-null Result replaces it.
        /// Any OK marks the config changed and re-renders, even when neither applies.
        /// </summary>
        private void ConfigureLed_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string targetKey)
            {
                WingFlexFcuCubeBindingsStore.LedBinding existing = null;
                // TryGetValue sets existing to null when the key is absent, so the dialog opens
                // empty for a new binding.
                _config.LedBindings.TryGetValue(targetKey, out existing);
                var dialog = new WingFlexLedBindingDialog(targetKey, existing)
                {
                    Owner = this
                };
                if (dialog.ShowDialog() == true)
                {
                    if (dialog.WasCleared)
                    {
                        // User hit Clear — remove the binding so UpdateLedBindingText renders
                        // "Not configured".
                        _config.LedBindings.Remove(targetKey);
                    }
                    else if (dialog.Result != null)
                    {
                        // The dialog's object is stored as returned, not copied.
                        _config.LedBindings[targetKey] = dialog.Result;
                    }
                    _hasChanges = true;
                    LoadConfiguration();
                    StatusText.Text = $"LED binding updated: {targetKey}";
                }
            }
        }

        /// <summary>
        /// Looks for the panel through a fresh provider and pushes a fixed test pattern to it. Only
        /// the first device whose Id contains the marker, ignoring case, and that opens as an FCU
        /// CUBE device is used. Errors at any step are reported in the status bar.
        /// </summary>
        private void TestMode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var provider = new Devices.WingFlex.WingFlexProvider();
                // ToList materializes the enumeration once before any device is opened.
                var devices = provider.Enumerate().ToList();
                foreach (var dev in devices)
                {
                    if (dev.Id.Contains("C787", StringComparison.OrdinalIgnoreCase))
                    {
                        // The `as` cast yields null for any other device type; that device is
                        // skipped and the loop moves on. using disposes whichever object was
                        // opened.
                        using (var device = provider.OpenDuplex(dev) as Devices.WingFlex.WingFlexFcuCubeDevice)
                        {
                            if (device != null)
                            {
                                device.SetSpeed(888, false);
                                device.SetHeading(888, false);
                                device.SetAltitude(88888, false);
                                device.SetVerticalSpeed(8888, false);
                                device.SetLed("LOC", true);
                                device.SetLed("AP1", true);
                                device.SetLed("AP2", true);
                                device.SetLed("ATHR", true);
                                device.SetLed("EXPED", true);
                                device.SetLed("APPR", true);
                                device.SetManagedDot("SPD", true);
                                device.SetManagedDot("HDG", true);
                                device.SetManagedDot("ALT", true);
                                device.SetBrightness(255, 255);
                                // All setters run before this one commit call.
                                device.CommitDisplays();
                                StatusText.Text = "Test mode activated - all displays and LEDs on";
                                // Returning inside the using block still disposes the device
                                // handle before the method exits.
                                return;
                            }
                        }
                    }
                }
                // Reached only when no device matched or none opened as the expected type.
                StatusText.Text = "No FCU CUBE device found";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Test error: {ex.Message}";
            }
        }

        #endregion

        #region WinWing-style Clickable Element Handlers

        /// <summary>
        /// The clickable-element handlers wrap the element's Tag in a throwaway Button so they can
        /// reuse the Click handlers, which accept only a Button sender.
        /// </summary>
        private void DisplayElement_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Tag contains the target key (e.g., "display:spd")
            if (sender is FrameworkElement fe && fe.Tag is string targetKey)
            {
                ConfigureDisplay_Click(new Button { Tag = targetKey }, new RoutedEventArgs());
            }
        }

        private void EncoderElement_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Tag contains the encoder key (e.g., "encoder:spd") - mapped to button indices internally
            if (sender is FrameworkElement fe && fe.Tag is string encoderKey)
            {
                // ":cw" is appended and ConfigureEncoder_Click strips it again, so "encoder:hdg"
                // arrives as "encoder:hdg", the EncoderMap key.
                ConfigureEncoder_Click(new Button { Tag = encoderKey + ":cw" }, new RoutedEventArgs());
            }
        }

        private void ButtonElement_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Tag contains the button key (e.g., "button:ap1")
            if (sender is FrameworkElement fe && fe.Tag is string buttonKey)
            {
                // The button key must be a ButtonMap key, or OpenButtonBindingDialog returns
                // without opening anything.
                ConfigureButton_Click(new Button { Tag = buttonKey }, new RoutedEventArgs());
            }
        }

        private void SwitchElement_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Tag contains the button key (e.g., "button:loc") for the toggle switch
            if (sender is FrameworkElement fe && fe.Tag is string buttonKey)
            {
                ConfigureSwitch_Click(new Button { Tag = buttonKey }, new RoutedEventArgs());
            }
        }

        private void ManagedDot_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Tag contains the LED key for the managed dot (e.g., "managed:spd")
            if (sender is FrameworkElement fe && fe.Tag is string managedKey)
            {
                // Managed-dot keys go into the same LedBindings dictionary as the LEDs, through
                // ConfigureManaged_Click.
                ConfigureManaged_Click(new Button { Tag = managedKey }, new RoutedEventArgs());
            }
        }

        #endregion

        #region Encoder Bindings

        /// <summary>
        /// Reduces a tag to its encoder key by removing a trailing ":cw" or ":ccw"; any other tag
        /// is passed through as is. Only keys present in EncoderMap open a dialog.
        /// </summary>
        private void ConfigureEncoder_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
            {
                // Tag is like "encoder:spd:cw" or "encoder:spd:ccw" or "encoder:spd:press"
                var encoderKey = tag;
                if (tag.EndsWith(":cw") || tag.EndsWith(":ccw"))
                {
                    // Cuts at the last colon; for example "encoder:vs:ccw" becomes "encoder:vs".
                    encoderKey = tag.Substring(0, tag.LastIndexOf(':'));
                }
                OpenEncoderBindingDialog(encoderKey);
            }
        }

        /// <summary>
        /// Opens the encoder dialog with the encoder's clockwise, counter-clockwise and push button
        /// indices. This method writes no binding itself; after OK it only marks changes and
        /// refreshes the summary, which re-reads the button store.
        /// </summary>
        private void OpenEncoderBindingDialog(string encoderKey)
        {
            if (!EncoderMap.TryGetValue(encoderKey, out var bindings))
                return;

            // The label is the key without its prefix, upper-cased; "encoder:alt" becomes "ALT".
            var encoderLabel = encoderKey.Replace("encoder:", "").ToUpper();

            // Same scope id as the button dialogs and the summary, so all of them address one set
            // of stored buttons.
            var deviceScopeId = ScopedIds.ForDevice(_profileId, _deviceGuid);

            var dialog = new WinWingEncoderConfigDialog(deviceScopeId, encoderLabel, bindings.cw, bindings.ccw, bindings.push, null)
            {
                Owner = this
            };

            // The summary is refreshed directly instead of through LoadConfiguration, because only
            // button-store data changed.
            if (dialog.ShowDialog() == true)
            {
                _hasChanges = true;
                UpdateBindingSummary();
                StatusText.Text = $"Encoder binding updated: {encoderLabel}";
            }
        }

        #endregion

        #region Button Bindings

        private void ConfigureButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string targetKey)
            {
                OpenButtonBindingDialog(targetKey);
            }
        }

        /// <summary>
        /// Edits the stored binding for one physical button through the unified window. The key is
        /// looked up in ButtonMap and unknown keys do nothing. The stored flat record is converted
        /// to per-press configs for the window, and the result is converted back and saved to the
        /// button store at once.
        /// </summary>
        private void OpenButtonBindingDialog(string targetKey)
        {
            if (!ButtonMap.TryGetValue(targetKey, out var buttonIndex))
                return;

            // Both prefix removal and colon replacement are applied, so "button:spdmach" becomes
            // "SPDMACH" and "encoder:alt:push" becomes "ENCODER ALT PUSH".
            var buttonName = targetKey.Replace("button:", "").Replace(":", " ").ToUpper();

            // Get card ID from device scope
            Guid cardId = ScopedIds.ForDevice(_profileId, _deviceGuid);
            // Null when this button has no stored binding yet; the window then opens with no
            // prefill.
            var existing = _buttonStore.Load(cardId, buttonIndex);

            // Convert flat store binding → dict of PressTypeConfigs for the unified window
            Dictionary<PressType, PressTypeConfig>? existingConfigs = existing != null
                ? BuildUnifiedConfigsFromStore(existing)
                : null;

            // The title embeds the derived button name.
            var dialog = new UnifiedBindingWindow(cardId, buttonIndex, $"FCU CUBE - {buttonName}", existingConfigs)
            {
                Owner = this
            };

            // All three conditions must hold; a window closed without saving leaves the stored
            // binding untouched.
            if (dialog.ShowDialog() == true && dialog.WasSaved && dialog.ResultConfigs != null)
            {
                // Convert dict of PressTypeConfigs → flat ButtonBinding store format
                var newBinding = BuildStoreBindingFromUnified(buttonIndex, dialog.ResultConfigs, existing);
                // Saved straight to the button store, so the window's Save button and its
                // unsaved-changes prompt have no effect on this write.
                _buttonStore.Save(cardId, newBinding);
                _hasChanges = true;
                StatusText.Text = $"Button binding updated: {buttonName}";
            }
        }

        /// <summary>
        /// Toggle switches are plain ButtonMap keys, so they reuse the button path.
        /// </summary>
        private void ConfigureSwitch_Click(object sender, RoutedEventArgs e)
        {
            // Toggle switches use the same binding logic as buttons
            if (sender is Button btn && btn.Tag is string targetKey)
            {
                OpenButtonBindingDialog(targetKey);
            }
        }

        /// <summary>
        /// Managed dots are edited like LEDs and stored in LedBindings under their own key.
        /// LoadConfiguration renders only the six led: rows, so a managed-dot binding does not
        /// appear in those texts.
        /// </summary>
        private void ConfigureManaged_Click(object sender, RoutedEventArgs e)
        {
            // Managed dots are LED indicators - open LED binding dialog
            if (sender is Button btn && btn.Tag is string targetKey)
            {
                WingFlexFcuCubeBindingsStore.LedBinding existing = null;
                // A missing entry leaves existing null, so the dialog opens empty.
                _config.LedBindings.TryGetValue(targetKey, out existing);
                var dialog = new WingFlexLedBindingDialog(targetKey, existing)
                {
                    Owner = this
                };
                if (dialog.ShowDialog() == true)
                {
                    // Clear removes the entry, a non-null Result replaces it, and every OK marks
                    // the config as changed.
                    if (dialog.WasCleared)
                    {
                        // User hit Clear — remove the binding.
                        _config.LedBindings.Remove(targetKey);
                    }
                    else if (dialog.Result != null)
                    {
                        _config.LedBindings[targetKey] = dialog.Result;
                    }
                    _hasChanges = true;
                    LoadConfiguration();
                    StatusText.Text = $"Managed dot binding updated: {targetKey}";
                }
            }
        }

        #endregion

        #region Unified Binding Conversion Helpers

        /// <summary>
        /// Convert a ButtonBindingStore.ButtonBinding flat record into a Dictionary of PressTypeConfig
        /// (so UnifiedBindingWindow can prefill its 3-tab UI).
        /// </summary>
        private static Dictionary<PressType, PressTypeConfig>? BuildUnifiedConfigsFromStore(ButtonBindingStore.ButtonBinding b)
        {
            // Builds the per-press-type dictionary the unified window edits. Each of the three
            // slots becomes an entry only if it holds content for its stored mode. If SinglePress
            // is still empty, the older slot-less Sequence list is tried, then the older Step
            // list. Shared gates are then copied onto every entry.
            var dict = new Dictionary<PressType, PressTypeConfig>();
            // One description is stored per button, so the same text is copied to every tab.
            string storedDescription = b.Description ?? "";

            // SinglePress (Short)
            ConvertBindingSlotToVm(PressType.SinglePress, b.Short, b.ShortActionMode,
                b.ShortSequence, b.ShortStep, b.ShortToggleOnSeq, b.ShortToggleOffSeq, b.ShortResetStep, dict, storedDescription);

            // LongPress (Long)
            ConvertBindingSlotToVm(PressType.LongPress, b.Long, b.LongActionMode,
                b.LongSequence, b.LongStep, b.LongToggleOnSeq, b.LongToggleOffSeq, b.LongResetStep, dict, storedDescription);

            // Release (Release)
            ConvertBindingSlotToVm(PressType.Release, b.Release, b.ReleaseActionMode,
                b.ReleaseSequence, b.ReleaseStep, b.ReleaseToggleOnSeq, b.ReleaseToggleOffSeq, b.ReleaseResetStep, dict, storedDescription);

            // Legacy fallback into SinglePress if it's empty and legacy slots have data
            if (!dict.ContainsKey(PressType.SinglePress) && b.Sequence is { Count: > 0 })
            {
                // The older Sequence list is checked before the older Step list, so when both hold
                // data the sequence wins.
                var cfg = new PressTypeConfig { PressType = PressType.SinglePress, ActionMode = ActionMode.Sequence, Description = storedDescription };
                // Conversion can produce no rows, for example when every step is empty; no entry
                // is added then and the Step fallback below still gets its turn.
                cfg.SequenceSteps = ConvertSequenceStoreToVm(b.Sequence);
                // Added only when at least one row survives the conversion.
                if (cfg.SequenceSteps.Count > 0)
                    dict[PressType.SinglePress] = cfg;
            }
            // Runs only if neither the Short slot nor the older Sequence list produced a
            // SinglePress entry.
            if (!dict.ContainsKey(PressType.SinglePress) && b.Step is { Count: > 0 })
            {
                var cfg = new PressTypeConfig { PressType = PressType.SinglePress, ActionMode = ActionMode.Step, Description = storedDescription };
                // Empty or None actions are dropped, so a list of only empty entries yields no
                // config.
                cfg.StepActions = new List<ButtonBindingStore.ActionSpec>(b.Step.Where(a => !IsEmptyActionSpec(a)));
                if (cfg.StepActions.Count > 0)
                    dict[PressType.SinglePress] = cfg;
            }

            // Lift shared conditions/feedback onto every configured slot so all
            // three tabs show/edit the same list.
            DeviceConfigView.ApplyGatesToConfigs(dict, b);

            // Returns null instead of an empty dictionary when nothing is configured, the same
            // value the caller passes when no binding is stored.
            return dict.Count > 0 ? dict : null;
        }

        /// <summary>
        /// Convert the dict returned by UnifiedBindingWindow back into a flat ButtonBindingStore.ButtonBinding
        /// (which still has 12 slots Short/Long/Release x Single/Seq/Step/Toggle).
        /// </summary>
        private static ButtonBindingStore.ButtonBinding BuildStoreBindingFromUnified(
            int buttonIndex,
            Dictionary<PressType, PressTypeConfig> cfgs,
            ButtonBindingStore.ButtonBinding? existing)
        {
            // Builds the flat record from scratch. For each press type, only the field that
            // belongs to its mode is filled and the rest are nulled. For example, a SinglePress in
            // Toggle mode fills ShortStep, ShortToggleOnSeq and ShortToggleOffSeq and leaves Short
            // and ShortSequence null.
            var result = new ButtonBindingStore.ButtonBinding { ButtonIndex = buttonIndex };

            // For each PressType, serialize the mode-specific slot and clear the others.
            if (cfgs.TryGetValue(PressType.SinglePress, out var s))
            {
                // The enum is stored as an int; ConvertBindingSlotToVm casts it back on load.
                result.ShortActionMode = (int)s.ActionMode;
                // Single mode stores one ActionSpec; ConfigToActionSpec returns an empty spec
                // rather than null for a None action.
                result.Short = s.ActionMode == ActionMode.Single ? ConfigToActionSpec(s) : null;
                result.ShortSequence = s.ActionMode == ActionMode.Sequence ? ConvertSequenceVmToStore(s.SequenceSteps) : null;
                // Step and Toggle share the step list; ToList copies it so the stored record does
                // not alias the window's list.
                result.ShortStep = (s.ActionMode == ActionMode.Step || s.ActionMode == ActionMode.Toggle)
                    ? s.StepActions?.ToList() : (List<ButtonBindingStore.ActionSpec>?)null;
                result.ShortToggleOnSeq = s.ActionMode == ActionMode.Toggle ? ConvertSequenceVmToStore(s.ToggleOnSequence) : null;
                result.ShortToggleOffSeq = s.ActionMode == ActionMode.Toggle ? ConvertSequenceVmToStore(s.ToggleOffSequence) : null;
                // The reset flag is stored for every mode, not only Step and Toggle.
                result.ShortResetStep = s.ResetStepIndex;
            }
            else
            {
                // An absent press type is written as mode 0 with every list null and reset false.
                result.Short = null;
                result.ShortSequence = null;
                result.ShortStep = null;
                result.ShortActionMode = 0;
                result.ShortToggleOnSeq = null;
                result.ShortToggleOffSeq = null;
                result.ShortResetStep = false;
            }

            if (cfgs.TryGetValue(PressType.LongPress, out var l))
            {
                // Same mode-specific mapping as the SinglePress block, written to the Long fields.
                result.LongActionMode = (int)l.ActionMode;
                result.Long = l.ActionMode == ActionMode.Single ? ConfigToActionSpec(l) : null;
                result.LongSequence = l.ActionMode == ActionMode.Sequence ? ConvertSequenceVmToStore(l.SequenceSteps) : null;
                result.LongStep = (l.ActionMode == ActionMode.Step || l.ActionMode == ActionMode.Toggle)
                    ? l.StepActions?.ToList() : (List<ButtonBindingStore.ActionSpec>?)null;
                result.LongToggleOnSeq = l.ActionMode == ActionMode.Toggle ? ConvertSequenceVmToStore(l.ToggleOnSequence) : null;
                result.LongToggleOffSeq = l.ActionMode == ActionMode.Toggle ? ConvertSequenceVmToStore(l.ToggleOffSequence) : null;
                result.LongResetStep = l.ResetStepIndex;
            }
            else
            {
                // No LongPress entry means the Long slot is written fully empty.
                result.Long = null;
                result.LongSequence = null;
                result.LongStep = null;
                result.LongActionMode = 0;
                result.LongToggleOnSeq = null;
                result.LongToggleOffSeq = null;
                result.LongResetStep = false;
            }

            if (cfgs.TryGetValue(PressType.Release, out var r))
            {
                // Same mode-specific mapping, written to the Release fields.
                result.ReleaseActionMode = (int)r.ActionMode;
                result.Release = r.ActionMode == ActionMode.Single ? ConfigToActionSpec(r) : null;
                result.ReleaseSequence = r.ActionMode == ActionMode.Sequence ? ConvertSequenceVmToStore(r.SequenceSteps) : null;
                result.ReleaseStep = (r.ActionMode == ActionMode.Step || r.ActionMode == ActionMode.Toggle)
                    ? r.StepActions?.ToList() : (List<ButtonBindingStore.ActionSpec>?)null;
                result.ReleaseToggleOnSeq = r.ActionMode == ActionMode.Toggle ? ConvertSequenceVmToStore(r.ToggleOnSequence) : null;
                result.ReleaseToggleOffSeq = r.ActionMode == ActionMode.Toggle ? ConvertSequenceVmToStore(r.ToggleOffSequence) : null;
                result.ReleaseResetStep = r.ResetStepIndex;
            }
            else
            {
                // No Release entry means the Release slot is written fully empty.
                result.Release = null;
                result.ReleaseSequence = null;
                result.ReleaseStep = null;
                result.ReleaseActionMode = 0;
                result.ReleaseToggleOnSeq = null;
                result.ReleaseToggleOffSeq = null;
                result.ReleaseResetStep = false;
            }

            // Description: take first non-empty from any slot's config.
            result.Description = cfgs.Values.Select(c => c.Description).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d));

            // Layer / combo / feedback gates (shared across SinglePress/Long/Release).
            DeviceConfigView.ApplyGatesToStore(result, cfgs);

            return result;
        }

        /// <summary>
        /// Converts one press config to a single ActionSpec with its conditions left out, since
        /// those are written separately at slot level. ConditionsEnabled is turned off for the call
        /// and restored in finally, so the window's config object is left as it was even if
        /// conversion throws. A null or None result becomes a fresh empty ActionSpec.
        /// </summary>
        private static ButtonBindingStore.ActionSpec ConfigToActionSpec(PressTypeConfig cfg)
        {
            // Convert with conditions disabled; the shared gates are written
            // at slot level by ApplyGatesToStore.
            bool prev = cfg.ConditionsEnabled;
            ButtonBindingStore.ActionSpec result;
            try
            {
                cfg.ConditionsEnabled = false;
                result = DeviceConfigView.ToActionSpec(cfg);
            }
            finally
            {
                cfg.ConditionsEnabled = prev;
            }
            // The empty result keeps the Short, Long or Release field non-null whenever the slot
            // is in Single mode.
            return result == null || result.Kind == ButtonBindingStore.ActionKind.None
                ? new ButtonBindingStore.ActionSpec()
                : result;
        }

        /// <summary>
        /// Converts editor sequence rows to stored steps. Canonical action types go through the
        /// shared step mapper; the rest are matched by ActionType name, ignoring case; anything
        /// unmatched is treated as SimConnect. Null or empty input returns null, so an empty
        /// sequence is stored as null, not as an empty list.
        /// </summary>
        private static List<ButtonBindingStore.SequenceStep>? ConvertSequenceVmToStore(
            List<SequenceStepVm>? vms)
        {
            if (vms == null || vms.Count == 0) return null;
            var result = new List<ButtonBindingStore.SequenceStep>();
            foreach (var vm in vms)
            {
                // Canonical step types (those shared with KeyCaptureWindow's step designer) go
                // through the shared mapper; the check requires the exact canonical token.
                ButtonBindingStore.ActionSpec spec;
                // Tested first, so a type the canonical check accepts never reaches the name
                // comparisons below.
                if (StepActionEditDialog.IsCanonicalStepType(vm.ActionType))
                {
                    spec = StepActionEditDialog.VmToSpec(new KeyCaptureWindow.StepActionVm
                    {
                        ActionType = vm.ActionType,
                        Command = vm.Command
                    });
                }
                else if (vm.ActionType.Equals("Keyboard", StringComparison.OrdinalIgnoreCase))
                {
                    spec = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.Keyboard,
                        KeyboardChord = vm.Command
                    };
                }
                else if (vm.ActionType.Equals("DcsCommand", StringComparison.OrdinalIgnoreCase))
                {
                    // Keep the DCS pulse toggle through the conversion.
                    var parts = vm.Command?.Split('|', 2) ?? Array.Empty<string>();
                    // The value is split off at the first '|' only; for example "CMD|1.5" gives
                    // name "CMD" and SimData 1.5. A null Command leaves parts empty, and the name
                    // is then null.
                    string name = parts.Length > 0 ? parts[0] : vm.Command!;
                    double? val = null;
                    // A missing or unparsable value leaves SimData null. TryParse without a
                    // culture uses the current culture's number format.
                    if (parts.Length > 1 && double.TryParse(parts[1], out var v)) val = v;
                    spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.DcsCommand, SimEvent = name, SimData = val, DcsPulse = vm.DcsPulse };
                }
                else if (vm.ActionType.Equals("XPlaneCommand", StringComparison.OrdinalIgnoreCase))
                {
                    spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.XPlaneCommand, SimEvent = vm.Command };
                }
                else if (vm.ActionType.Equals("XPlaneDataRef", StringComparison.OrdinalIgnoreCase))
                {
                    // Same "name|value" split as the DcsCommand branch; for example "ref|3" gives
                    // SimEvent "ref" and SimData 3.
                    var xpParts = vm.Command?.Split('|', 2) ?? Array.Empty<string>();
                    string xpName = xpParts.Length > 0 ? xpParts[0] : vm.Command!;
                    double? valNum = null;
                    if (xpParts.Length > 1 && double.TryParse(xpParts[1], out var xpVal)) valNum = xpVal;
                    spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.XPlaneDataRef, SimEvent = xpName, SimData = valNum };
                }
                else if (vm.ActionType.Equals("Pause", StringComparison.OrdinalIgnoreCase))
                {
                    // Pause steps: DelayMs carries the wait value; ActionSpec is a no-op
                    spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.Pause };
                }
                else if (vm.ActionType.Equals("ProgressiveAxis", StringComparison.OrdinalIgnoreCase))
                {
                    // The dedicated event field wins. Command is used only when that field is
                    // blank and Command is not the "Not Set" placeholder that
                    // ConvertSequenceStoreToVm writes, so the placeholder never becomes a stored
                    // event name.
                    var evt = vm.ProgressiveAxisEvent;
                    if (string.IsNullOrWhiteSpace(evt) && !string.IsNullOrWhiteSpace(vm.Command)
                        && vm.Command != "Not Set")
                        evt = vm.Command;
                    spec = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.ProgressiveAxis,
                        ProgressiveAxisEvent = evt,
                        ProgressiveAxisRampMs = vm.ProgressiveAxisRampMs,
                        ProgressiveAxisMaxValue = vm.ProgressiveAxisMaxValue,
                        ProgressiveAxisReleaseMode = vm.ProgressiveAxisReleaseMode,
                        ProgressiveAxisRampDownMs = vm.ProgressiveAxisRampDownMs,
                    };
                }
                else
                {
                    // SimConnect fallback.
                    //
                    // LVAR:/AVAR: wire strings carry their value inline ("LVAR:7=2"), so they
                    // are decoded through LVarActionCodec rather than the generic "cmd|value" split.
                    if (!string.IsNullOrWhiteSpace(vm.Command) &&
                        (vm.Command.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) ||
                         vm.Command.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)))
                    {
                        // SimEvent keeps the full original string and only the decoded value goes
                        // into SimData, so the reverse path can show the string without adding a
                        // "|value" suffix.
                        if (LVarActionCodec.TryDecode(vm.Command, out var lvSpec))
                        {
                            spec = new ButtonBindingStore.ActionSpec
                            {
                                Kind = ButtonBindingStore.ActionKind.SimConnect,
                                SimEvent = vm.Command,           // canonical LVar:N=V form
                                SimData = lvSpec.Value,
                            };
                        }
                        else
                        {
                            // Invalid LVAR/AVAR — store raw with no SimData.
                            spec = new ButtonBindingStore.ActionSpec
                            {
                                Kind = ButtonBindingStore.ActionKind.SimConnect,
                                SimEvent = vm.Command,
                                SimData = null,
                            };
                        }
                    }
                    else
                    {
                        // Splits on every '|' and keeps only the first two parts; for example
                        // "EVT|5|x" gives SimEvent "EVT" and SimData 5, and the third part is
                        // dropped.
                        var parts = vm.Command?.Split('|') ?? Array.Empty<string>();
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind = ButtonBindingStore.ActionKind.SimConnect,  // default for SimConnect events
                            SimEvent = parts.Length > 0 ? parts[0] : vm.Command,
                            SimData = parts.Length > 1 && double.TryParse(parts[1], out var val) ? val : (double?)null
                        };
                    }
                }

                // Serialize ChainedActions if present
                if (vm.ChainedActions != null && vm.ChainedActions.Count > 0)
                    spec.ChainedActions = new List<ButtonBindingStore.ActionSpec>(vm.ChainedActions);

                // Delay and hold timing stay on the step, not on the action, which is how Pause
                // rows carry their wait.
                result.Add(new ButtonBindingStore.SequenceStep
                {
                    DelayMs = vm.DelayMs,
                    HoldMs = vm.HoldMs,
                    Action = spec
                });
            }
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// Converts stored steps to editor rows and never returns null; null input gives an empty
        /// list. Row numbers start at 1 and count every emitted row, including synthetic Pause
        /// rows. For example, stored steps [A delay 200, B delay 0] become rows 1 Pause "200 ms", 2
        /// A, 3 B.
        /// </summary>
        private static List<SequenceStepVm> ConvertSequenceStoreToVm(List<ButtonBindingStore.SequenceStep>? steps)
        {
            var result = new List<SequenceStepVm>();
            if (steps == null) return result;
            int n = 1;
            foreach (var s in steps)
            {
                // A stored Pause step becomes its own row, with the wait shown as text and kept in
                // DelayMs.
                if (s.Action?.Kind == ButtonBindingStore.ActionKind.Pause)
                {
                    // Pause step: render as Pause with wait value in Command
                    result.Add(new SequenceStepVm
                    {
                        StepNumber = n++,
                        ActionType = "Pause",
                        Command = $"{s.DelayMs} ms",
                        DelayMs = s.DelayMs,
                        HoldMs = 0
                    });
                    continue;
                }

                // Skip empty action steps.
                if (IsEmptyActionSpec(s.Action))
                    continue;

                // Emit a synthetic preceding Pause step if DelayMs > 0 (legacy format where delay
                // was attached to the previous step; new UI exposes Pause as its own step type)
                if (s.DelayMs > 0 && s.Action.Kind != ButtonBindingStore.ActionKind.Pause)
                {
                    // A delay stored on an action step becomes a separate Pause row, and the
                    // action row gets DelayMs 0 so the wait is not counted twice. For example, [A
                    // delay 200] becomes rows [Pause 200, A 0], which store back as [Pause delay
                    // 200, A delay 0].
                    result.Add(new SequenceStepVm
                    {
                        StepNumber = n++,
                        ActionType = "Pause",
                        Command = $"{s.DelayMs} ms",
                        DelayMs = s.DelayMs,
                        HoldMs = 0
                    });
                }

                // Canonical action kinds go through the shared StepActionEditDialog mapper.
                if (StepActionEditDialog.IsCanonicalStepKind(s.Action.Kind))
                {
                    // The shared mapper receives the current row number; its type, command and
                    // chained actions are copied, and the stored HoldMs is kept.
                    var vm = StepActionEditDialog.SpecToVm(s.Action, n);
                    result.Add(new SequenceStepVm
                    {
                        StepNumber = n++,
                        ActionType = vm.ActionType,
                        Command = vm.Command,
                        DelayMs = 0,
                        HoldMs = s.HoldMs,
                        ChainedActions = vm.ChainedActions
                    });
                    continue;
                }

                string cmd;
                // Keyboard steps show their chord; every other kind shows SimEvent, with a value
                // suffix added where it applies.
                if (s.Action.Kind == ButtonBindingStore.ActionKind.Keyboard)
                    cmd = s.Action.KeyboardChord ?? "";
                else
                {
                    cmd = s.Action.SimEvent ?? "";
                    // LVAR:/AVAR: wire-format strings carry their value inline (e.g. "LVAR:7=1"),
                    // so no "|<value>" suffix is appended for them.
                    if (!string.IsNullOrWhiteSpace(cmd) &&
                        !cmd.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) &&
                        !cmd.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) &&
                        s.Action.SimData != null)
                    {
                        // For example, SimEvent "EVT" with SimData 5 gives "EVT|5", the same form
                        // the reverse path splits back apart.
                        cmd += "|" + s.Action.SimData.Value;
                    }
                }
                // Kinds not named in the switch are labelled "SimConnect", which the reverse path
                // handles in its fallback branch.
                result.Add(new SequenceStepVm
                {
                    StepNumber = n++,
                    ActionType = s.Action.Kind switch
                    {
                        ButtonBindingStore.ActionKind.Keyboard => "Keyboard",
                        ButtonBindingStore.ActionKind.XPlaneCommand => "XPlaneCommand",
                        ButtonBindingStore.ActionKind.XPlaneDataRef => "XPlaneDataRef",
                        ButtonBindingStore.ActionKind.DcsCommand => "DcsCommand",
                        ButtonBindingStore.ActionKind.ProgressiveAxis => "ProgressiveAxis",
                        _ => "SimConnect"
                    },
                    Command = cmd,
                    DelayMs = 0,  // Pause steps carry delays now
                    HoldMs = s.HoldMs,
                    DcsPulse = s.Action.DcsPulse,
                    // Preserve existing chained actions through the conversion.
                    ChainedActions = s.Action.ChainedActions != null && s.Action.ChainedActions.Count > 0
                        ? new List<ButtonBindingStore.ActionSpec>(s.Action.ChainedActions)
                        : null
                });
                // Populate ProgressiveAxis fields
                if (s.Action.Kind == ButtonBindingStore.ActionKind.ProgressiveAxis)
                {
                    // The row was added just above, so the last element is that row. Its Command
                    // is replaced by the axis event name, or by "Not Set" when there is none.
                    var lastVm = result[result.Count - 1];
                    // The progressive-axis settings are copied onto the row just added, so the
                    // editor shows the stored ramp, maximum and release settings.
                    lastVm.ProgressiveAxisEvent = s.Action.ProgressiveAxisEvent;
                    lastVm.ProgressiveAxisRampMs = s.Action.ProgressiveAxisRampMs;
                    lastVm.ProgressiveAxisMaxValue = s.Action.ProgressiveAxisMaxValue;
                    lastVm.ProgressiveAxisReleaseMode = s.Action.ProgressiveAxisReleaseMode;
                    lastVm.ProgressiveAxisRampDownMs = s.Action.ProgressiveAxisRampDownMs;
                    // With no stored event name the row shows "Not Set", which the reverse
                    // conversion refuses to store as an event name.
                    lastVm.Command = s.Action.ProgressiveAxisEvent ?? "Not Set";
                }
            }
            return result;
        }

        /// <summary>
        /// Null and Kind None both count as empty; the filters and emptiness checks in this region
        /// rely on this one test.
        /// </summary>
        internal static bool IsEmptyActionSpec(ButtonBindingStore.ActionSpec? a) =>
            a == null || a.Kind == ButtonBindingStore.ActionKind.None;

        /// <summary>
        /// Maps one stored action to a press config by its Kind and copies the fields that kind
        /// uses. Numeric SimData values become strings with the current culture, while HcVar
        /// numbers use the invariant culture. Kinds without a case are shown as SimConnect, so
        /// their stored event and data stay visible.
        /// </summary>
        private static PressTypeConfig BuildPressCfgFromSingleAction(
            PressType pressType,
            ButtonBindingStore.ActionSpec a,
            string storedDescription)
        {
            var cfg = new PressTypeConfig { PressType = pressType, Description = storedDescription };
            switch (a.Kind)
            {
                case ButtonBindingStore.ActionKind.Keyboard:
                    cfg.ActionType = ActionType.Keyboard;
                    cfg.KeyboardChord = a.KeyboardChord;
                    cfg.KeyboardHold = a.KeyboardHold;   // Release on button up
                    break;
                case ButtonBindingStore.ActionKind.SimConnect:
                    cfg.ActionType = ActionType.SimConnect;
                    cfg.SimConnectEvent = a.SimEvent;
                    // Null SimData stays null rather than becoming an empty string.
                    cfg.SimConnectData = a.SimData?.ToString();
                    // Preserve companion source var config (LVAR display readout) so
                    // it survives the unified window round-trip.
                    if (!string.IsNullOrWhiteSpace(a.SimDataSourceVar))
                    {
                        cfg.SimDataSourceVar = a.SimDataSourceVar;
                        cfg.SimDataSourceUnits = a.SimDataSourceUnits;
                        cfg.SimDataOffset = a.SimDataOffset;
                    }
                    break;
                case ButtonBindingStore.ActionKind.XPlaneCommand:
                    cfg.ActionType = ActionType.XPlaneCommand;
                    cfg.SimConnectEvent = a.SimEvent;
                    break;
                case ButtonBindingStore.ActionKind.XPlaneDataRef:
                    cfg.ActionType = ActionType.XPlaneDataRef;
                    cfg.SimConnectEvent = a.SimEvent;
                    cfg.SimConnectData = a.SimData?.ToString();
                    break;
                case ButtonBindingStore.ActionKind.DcsCommand:
                    cfg.ActionType = ActionType.DcsCommand;
                    cfg.SimConnectEvent = a.SimEvent;
                    cfg.SimConnectData = a.SimData?.ToString();
                    // Carry the DCS pulse, timed hold and relative settings through the round-trip.
                    cfg.DcsPulse = a.DcsPulse;
                    cfg.DcsSimTimedHold = a.DcsSimTimedHold;
                    cfg.DcsRelative = a.DcsRelative;
                    cfg.DcsRelativeMin = a.DcsRelativeMin;
                    cfg.DcsRelativeMax = a.DcsRelativeMax;
                    cfg.DcsRelativeWrap = a.DcsRelativeWrap;
                    break;
                case ButtonBindingStore.ActionKind.SetHcVar:
                case ButtonBindingStore.ActionKind.IncrementHcVar:
                case ButtonBindingStore.ActionKind.DecrementHcVar:
                    cfg.ActionType = ActionType.HcVariable;
                    cfg.HcVarName = a.HcVarName;
                    // Three stored kinds share one action type and are told apart by a code: Set
                    // gives 0, Increment gives 1, Decrement gives 2.
                    cfg.HcVarAction = a.Kind == ButtonBindingStore.ActionKind.IncrementHcVar ? 1
                        : a.Kind == ButtonBindingStore.ActionKind.DecrementHcVar ? 2 : 0;
                    // A missing value shows as "0"; a missing min or max stays null.
                    cfg.HcVarValue = a.HcVarValue?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "0";
                    cfg.HcVarMin = a.HcVarMin?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    cfg.HcVarMax = a.HcVarMax?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case ButtonBindingStore.ActionKind.ReverseThrust:
                    cfg.ActionType = ActionType.ReverseThrust;
                    cfg.ReverseThrustProfileJson = a.ReverseThrustProfileJson;
                    break;
                case ButtonBindingStore.ActionKind.SetFlag:
                    cfg.ActionType = ActionType.SetFlag;
                    cfg.FlagName = a.FlagName;
                    break;
                case ButtonBindingStore.ActionKind.ClearFlag:
                    cfg.ActionType = ActionType.ClearFlag;
                    cfg.FlagName = a.FlagName;
                    break;
                case ButtonBindingStore.ActionKind.ToggleFlag:
                    cfg.ActionType = ActionType.ToggleFlag;
                    cfg.FlagName = a.FlagName;
                    break;
                case ButtonBindingStore.ActionKind.VJoyButton:
                    cfg.ActionType = ActionType.VJoyButton;
                    cfg.VJoyDeviceId = a.VJoyDeviceId;
                    cfg.VJoyButtonNumber = a.VJoyButtonNumber;
                    break;
                case ButtonBindingStore.ActionKind.VJoyAxis:
                    cfg.ActionType = ActionType.VJoyAxis;
                    cfg.VJoyDeviceId = a.VJoyDeviceId;
                    cfg.VJoyAxisId = a.VJoyAxisId;
                    cfg.VJoyAxisValue = a.VJoyAxisValue;
                    break;
                case ButtonBindingStore.ActionKind.Mouse:
                    cfg.ActionType = ActionType.Mouse;
                    cfg.MouseAction = a.MouseAction;
                    break;
                case ButtonBindingStore.ActionKind.ProgressiveAxis:
                    cfg.ActionType = ActionType.ProgressiveAxis;
                    cfg.ProgressiveAxisEvent = a.ProgressiveAxisEvent;
                    cfg.ProgressiveAxisRampMs = a.ProgressiveAxisRampMs;
                    cfg.ProgressiveAxisMaxValue = a.ProgressiveAxisMaxValue;
                    cfg.ProgressiveAxisReleaseMode = a.ProgressiveAxisReleaseMode;
                    cfg.ProgressiveAxisRampDownMs = a.ProgressiveAxisRampDownMs;
                    break;
                case ButtonBindingStore.ActionKind.RunExecutable:
                    cfg.ActionType = ActionType.RunExecutable;
                    cfg.ExecutablePath = a.ExecutablePath;
                    cfg.ExecutableArgs = a.ExecutableArgs;
                    cfg.ExecutableWorkingDir = a.ExecutableWorkingDir;
                    cfg.ExecutableWindowStyle = a.ExecutableWindowStyle;
                    break;
                case ButtonBindingStore.ActionKind.TacPadControls:
                    cfg.ActionType = ActionType.TacPadControls;
                    // TacPadMode is the position that TacPadControlsAction.IndexOf reports for the
                    // stored SimEvent.
                    cfg.TacPadMode = Services.TacPad.TacPadControlsAction.IndexOf(a.SimEvent);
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
                    // Unknown / unsupported kind — present it as SimConnect so the user sees what's stored
                    cfg.ActionType = ActionType.SimConnect;
                    cfg.SimConnectEvent = a.SimEvent;
                    cfg.SimConnectData = a.SimData?.ToString();
                    break;
            }
            return cfg;
        }

        /// <summary>
        /// Adds one press-type config to dict when the stored slot has content for its mode. Single
        /// needs a non-empty action; Sequence and Step need a non-empty list; Toggle needs any one
        /// of its three lists. Lists that belong to other modes are ignored, so leftover data from
        /// an earlier mode never appears in the window.
        /// </summary>
        private static void ConvertBindingSlotToVm(
            PressType pressType,
            ButtonBindingStore.ActionSpec? singleAction,
            int actionMode,
            List<ButtonBindingStore.SequenceStep>? seqSteps,
            List<ButtonBindingStore.ActionSpec>? stepActions,
            List<ButtonBindingStore.SequenceStep>? toggleOnSeq,
            List<ButtonBindingStore.SequenceStep>? toggleOffSeq,
            bool resetStep,
            Dictionary<PressType, PressTypeConfig> dict,
            string storedDescription)
        {
            // The int is cast back to the enum; a value with no branch in the switch below emits
            // nothing.
            var mode = (ActionMode)actionMode;

            bool shouldEmit = mode switch
            {
                ActionMode.Single => !IsEmptyActionSpec(singleAction),
                ActionMode.Sequence => seqSteps is { Count: > 0 },
                ActionMode.Step => stepActions is { Count: > 0 },
                ActionMode.Toggle => (stepActions is { Count: > 0 }) ||
                                     (toggleOnSeq is { Count: > 0 }) ||
                                     (toggleOffSeq is { Count: > 0 }),
                _ => false
            };
            // Nothing is added for an empty slot, so the window shows that tab as unconfigured.
            if (!shouldEmit) return;
            // Only Single mode reads the action itself; the other modes start from a SimConnect
            // placeholder config whose content comes from the lists below.
            var cfg = (mode == ActionMode.Single && singleAction != null)
                ? BuildPressCfgFromSingleAction(pressType, singleAction, storedDescription)
                : new PressTypeConfig
                {
                    PressType = pressType,
                    ActionType = ActionType.SimConnect,
                    Description = storedDescription
                };

            // The mode is set after construction, because BuildPressCfgFromSingleAction does not
            // set it.
            cfg.ActionMode = mode;
            if (mode == ActionMode.Sequence)
            {
                // The sequence is converted row by row, which may add synthetic Pause rows for
                // stored delays.
                cfg.SequenceSteps = ConvertSequenceStoreToVm(seqSteps);
            }
            else if (mode == ActionMode.Step || mode == ActionMode.Toggle)
            {
                // Empty or None actions are dropped from the step list.
                if (stepActions != null)
                    cfg.StepActions = new List<ButtonBindingStore.ActionSpec>(
                        stepActions.Where(a => !IsEmptyActionSpec(a)));
            }

            if (mode == ActionMode.Toggle)
            {
                var onVm = ConvertSequenceStoreToVm(toggleOnSeq);
                var offVm = ConvertSequenceStoreToVm(toggleOffSeq);
                // An empty toggle sequence becomes null rather than an empty list.
                cfg.ToggleOnSequence = onVm.Count > 0 ? onVm : null;
                cfg.ToggleOffSequence = offVm.Count > 0 ? offVm : null;
            }

            // The reset flag is copied for every mode, the same way BuildStoreBindingFromUnified
            // writes it back.
            cfg.ResetStepIndex = resetStep;
            // Replaces any existing entry for this press type; each press type is converted once
            // per call to BuildUnifiedConfigsFromStore.
            dict[pressType] = cfg;
        }

        #endregion
    }
}
