/*
 * Edits one device's encoder and button bindings, its speed and acceleration settings, and its
 * layer condition inside a profile. Bindings are kept in a case-insensitive dictionary keyed by
 * control and direction. They are filled from KnobsterBindingsStore on open, changed by the
 * binding dialog, the clear buttons and a copy/paste context menu, and written back only by
 * BtnSave_Click, which also starts KnobsterRuntime for the profile. The settings row is built in
 * code and inserted into the XAML root grid, so it must exist before stored settings are applied
 * to it. Layer condition edits are saved to DeviceLayerStore at once and the gate cache is
 * invalidated, so Cancel does not undo them.
 */
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.Knobster;
using HangarControl.Services.ControlBindings;
using HangarControl.Views.ControlBindings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static HangarControl.Services.Knobster.KnobsterBindingsStore;

namespace HangarControl.Views.Knobster
{
    public partial class KnobsterConfigView : Window
    {
        /// <summary>
        /// Holds the layer condition for this profile and device pair; the layer handlers read and
        /// write it immediately rather than on Save.
        /// </summary>
        private readonly DeviceLayerStore _layerStore = new();
        /// <summary>
        /// Holds the profile's bindings, enabled inputs and per-device settings; it is read in
        /// LoadBindings and twice in BtnSave_Click.
        /// </summary>
        private readonly KnobsterBindingsStore _store = new();
        /// <summary>
        /// Working copy of this device's bindings, keyed by MakeKey as "control|direction"; with
        /// OrdinalIgnoreCase, "Button|Press" and "button|press" land in one slot. Nothing here is
        /// persisted until Save.
        /// </summary>
        private readonly Dictionary<string, KnobsterBinding> _bindings = new(StringComparer.OrdinalIgnoreCase);
        private readonly Guid _profileId;
        private readonly string _deviceId;
        /// <summary>
        /// Starts as a default object and is replaced only when the store holds an entry for this
        /// device.
        /// </summary>
        private EncoderDeviceSettings _deviceSettings = new();

        // Copy/paste buffer for bindings — share across all instances
        private static KnobsterBinding? _copiedBinding;

        // Settings panel controls (created in code-behind)
        private ComboBox? _speedCombo;
        /// <summary>
        /// Toggling this enables or disables the strength combo through the handlers attached in
        /// BuildSettingsPanel.
        /// </summary>
        private CheckBox? _accelCheckBox;
        /// <summary>
        /// Items run from 2x to 10x with tags 2 to 10, so the selected index is always the
        /// multiplier minus two.
        /// </summary>
        private ComboBox? _accelMultiplierCombo;

        /// <summary>
        /// deviceName only fills the title text; bindings, settings and the layer key are all
        /// matched on deviceId.
        /// </summary>
        public KnobsterConfigView(Guid profileId, string deviceId, string deviceName)
        {
            // Must run first, since every later call reaches controls declared in the XAML.
            InitializeComponent();
            _profileId = profileId;
            _deviceId = deviceId;
            RefreshLayerConditionUI();
            TxtDeviceName.Text = deviceName;
            UpdateProfileBadge();
            // BuildSettingsPanel has to come before LoadBindings. ApplySettingsToUi skips any
            // combo that is still null, so swapping the two calls would leave the stored speed and
            // acceleration unshown, and Save would then write the control defaults back.
            BuildSettingsPanel();
            LoadBindings();
        }

        // ====================================================================
        // Settings panel — built in code behind
        // ====================================================================

        private void BuildSettingsPanel()
        {
            // Settings bar Border
            var settingsBorder = new Border
            {
                Background = (Brush)FindResource("App.SurfaceAltBrush"),
                BorderBrush = (Brush)FindResource("App.BorderBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 10, 20, 10)
            };

            // Eight columns: the speed label and combo sit in 0 and 1, the checkbox in 3, and the
            // strength label and combo in 6 and 7; columns 2 and 5 are fixed 20-pixel gaps.
            var fieldGrid = new Grid();
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Speed controls
            var speedLabel = new TextBlock
            {
                Text = "Speed:",
                FontSize = 12,
                Foreground = (Brush)FindResource("App.TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(speedLabel, 0);

            _speedCombo = new ComboBox
            {
                Width = 120,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Background = (Brush)FindResource("App.SurfaceBrush"),
                Foreground = (Brush)FindResource("App.TextBrush"),
                BorderBrush = (Brush)FindResource("App.BorderBrush")
            };
            // Tags 1 to 5 are the stored Speed values. ApplySettingsToUi maps Speed to index Speed
            // minus one, and ReadSettingsFromUi reads the tag back.
            _speedCombo.Items.Add(new ComboBoxItem { Content = "Very Slow", Tag = 1 });
            _speedCombo.Items.Add(new ComboBoxItem { Content = "Slow", Tag = 2 });
            _speedCombo.Items.Add(new ComboBoxItem { Content = "Normal", Tag = 3 });
            _speedCombo.Items.Add(new ComboBoxItem { Content = "Fast", Tag = 4 });
            _speedCombo.Items.Add(new ComboBoxItem { Content = "Very Fast", Tag = 5 });
            // This is only the initial pick; LoadBindings overwrites it with the stored or default
            // settings right after.
            _speedCombo.SelectedIndex = 2; // Normal default
            Grid.SetColumn(_speedCombo, 1);

            // Acceleration controls
            _accelCheckBox = new CheckBox
            {
                Content = "Acceleration",
                FontSize = 12,
                Foreground = (Brush)FindResource("App.TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = false
            };
            // Checking the box enables the strength combo, including when ApplySettingsToUi sets
            // IsChecked. The null test covers the combo being created after these handlers are
            // attached.
            _accelCheckBox.Checked += (s, e) => { if (_accelMultiplierCombo != null) _accelMultiplierCombo.IsEnabled = true; };
            _accelCheckBox.Unchecked += (s, e) => { if (_accelMultiplierCombo != null) _accelMultiplierCombo.IsEnabled = false; };
            Grid.SetColumn(_accelCheckBox, 3);

            var accelMultLabel = new TextBlock
            {
                Text = "Strength:",
                FontSize = 12,
                Foreground = (Brush)FindResource("App.TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(accelMultLabel, 6);

            _accelMultiplierCombo = new ComboBox
            {
                Width = 70,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Background = (Brush)FindResource("App.SurfaceBrush"),
                Foreground = (Brush)FindResource("App.TextBrush"),
                BorderBrush = (Brush)FindResource("App.BorderBrush"),
                IsEnabled = false
            };
            // Adds nine items, i from 2 to 10, giving index = multiplier − 2; for example, 3x is
            // index 1.
            for (int i = 2; i <= 10; i++)
                _accelMultiplierCombo.Items.Add(new ComboBoxItem { Content = $"{i}x", Tag = i });
            _accelMultiplierCombo.SelectedIndex = 1; // 3x default
            Grid.SetColumn(_accelMultiplierCombo, 7);

            fieldGrid.Children.Add(speedLabel);
            fieldGrid.Children.Add(_speedCombo);
            fieldGrid.Children.Add(_accelCheckBox);
            fieldGrid.Children.Add(accelMultLabel);
            fieldGrid.Children.Add(_accelMultiplierCombo);

            settingsBorder.Child = fieldGrid;

            // Insert into the root Grid as row 1, directly below the header
            var rootGrid = (Grid)((Border)Content!).Child;
            // The cast above assumes the window content is a Border whose child is a Grid, and any
            // other layout throws InvalidCastException. A new Auto row is inserted at index 1 so
            // the bar sits under the header row.
            rootGrid.RowDefinitions.Insert(1, new RowDefinition { Height = GridLength.Auto });
            // Shift existing rows down
            foreach (UIElement child in rootGrid.Children)
            {
                // Every child already in row 1 or below moves down one, so a body in row 1 goes to
                // row 2 and the inserted row stays free; row 0 stays put.
                var row = Grid.GetRow(child);
                if (row >= 1) Grid.SetRow(child, row + 1);
            }
            // The settings border is added only after the shift loop, so the loop does not move it
            // to row 2.
            Grid.SetRow(settingsBorder, 1);
            rootGrid.Children.Add(settingsBorder);
        }

        // ====================================================================
        // Load / Save
        // ====================================================================

        private void LoadBindings()
        {
            // Loads the whole profile state, of which only entries whose DeviceId matches this
            // device case-insensitively are kept.
            var state = _store.Load(_profileId);

            // Load bindings for this device
            foreach (var binding in state.Bindings.Where(b =>
                string.Equals(b.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)))
            {
                // If two stored bindings share a control and direction, the later one in the list
                // overwrites the earlier one.
                var key = MakeKey(binding.Control, binding.Direction);
                _bindings[key] = binding;
            }

            // Load device settings
            if (state.DeviceSettings != null &&
                state.DeviceSettings.TryGetValue(_deviceId, out var settings))
            {
                // This lookup uses whatever comparer the loaded dictionary carries, unlike the
                // OrdinalIgnoreCase comparison used for bindings above.
                _deviceSettings = settings;
            }

            // Settings are pushed to the UI before the displays and context menus are refreshed,
            // once the window is fully built.
            ApplySettingsToUi();
            RefreshAllDisplays();
        }

        private void ApplySettingsToUi()
        {
            if (_speedCombo != null)
            {
                // Out-of-range values are clamped rather than rejected: Speed 0 becomes 1 → index
                // 0 (Very Slow), Speed 7 becomes 5 → index 4 (Very Fast), and Speed 3 → index 2
                // (Normal).
                var idx = Math.Clamp(_deviceSettings.Speed, 1, 5) - 1;
                _speedCombo.SelectedIndex = idx;
            }
            if (_accelCheckBox != null)
                _accelCheckBox.IsChecked = _deviceSettings.AccelerationEnabled;
            if (_accelMultiplierCombo != null)
            {
                // The same clamp applies to the 2–10 range: 1 becomes 2 → index 0, 12 becomes 10 →
                // index 8, and 3 → index 1.
                var idx = Math.Clamp(_deviceSettings.AccelerationMultiplier, 2, 10) - 2;
                _accelMultiplierCombo.SelectedIndex = idx;
                // Set directly as well as through the checkbox handlers, because no Checked or
                // Unchecked event fires when IsChecked already equals the stored value.
                _accelMultiplierCombo.IsEnabled = _deviceSettings.AccelerationEnabled;
            }
        }

        /// <summary>
        /// Builds a fresh settings object from the controls; any field with no selection or a
        /// non-int tag keeps the EncoderDeviceSettings default.
        /// </summary>
        private EncoderDeviceSettings ReadSettingsFromUi()
        {
            var settings = new EncoderDeviceSettings();
            if (_speedCombo?.SelectedItem is ComboBoxItem comboItem && comboItem.Tag is int tagVal)
                settings.Speed = tagVal;

            // A null (indeterminate) checkbox state counts as disabled.
            settings.AccelerationEnabled = _accelCheckBox?.IsChecked == true;
            if (_accelMultiplierCombo?.SelectedItem is ComboBoxItem multItem && multItem.Tag is int multVal)
                settings.AccelerationMultiplier = multVal;

            return settings;
        }

        /// <summary>
        /// Refreshes all seven slots and rebuilds each text box's context menu, so a later call, as
        /// from Clear All, replaces the previous menus.
        /// </summary>
        private void RefreshAllDisplays()
        {
            UpdateDisplay("encoder_outer", "cw", TxtOuterCW);
            UpdateDisplay("encoder_outer", "ccw", TxtOuterCCW);
            UpdateDisplay("encoder_inner", "cw", TxtInnerCW);
            UpdateDisplay("encoder_inner", "ccw", TxtInnerCCW);
            UpdateDisplay("button", "press", TxtButtonPress);
            UpdateDisplay("button", "release", TxtButtonRelease);
            UpdateDisplay("button", "longpress", TxtButtonLongPress);

            AttachBindingContextMenu(TxtOuterCW, "encoder_outer", "cw");
            AttachBindingContextMenu(TxtOuterCCW, "encoder_outer", "ccw");
            AttachBindingContextMenu(TxtInnerCW, "encoder_inner", "cw");
            AttachBindingContextMenu(TxtInnerCCW, "encoder_inner", "ccw");
            AttachBindingContextMenu(TxtButtonPress, "button", "press");
            AttachBindingContextMenu(TxtButtonRelease, "button", "release");
            AttachBindingContextMenu(TxtButtonLongPress, "button", "longpress");
        }

        /// <summary>
        /// Shows the binding text only when the slot has a binding whose HasAction is true; a
        /// stored binding without an action shows the same grey placeholder as an empty slot.
        /// </summary>
        private void UpdateDisplay(string control, string direction, TextBox textBox)
        {
            var key = MakeKey(control, direction);
            if (_bindings.TryGetValue(key, out var binding) && binding.HasAction())
            {
                textBox.Text = binding.ToDisplayString();
                textBox.Foreground = (Brush)FindResource("App.TextBrush");
            }
            else
            {
                textBox.Text = "(not configured)";
                textBox.Foreground = ThemePalette.Fg(0x66, 0x66, 0x66);
            }
        }

        /// <summary>
        /// For example, ("encoder_outer", "cw") → "encoder_outer|cw"; loading, editing, copying and
        /// clearing all use this same format.
        /// </summary>
        private static string MakeKey(string control, string direction) =>
            $"{control}|{direction}";

        /// <summary>
        /// existing is null when the slot is empty, and the dialog receives it as is.
        /// </summary>
        private void OpenBindingDialog(string control, string direction, TextBox textBox)
        {
            var key = MakeKey(control, direction);
            _bindings.TryGetValue(key, out var existing);

            var dialog = new KnobsterBindingDialog(control, direction, existing)
            {
                Owner = this
            };

            // A cancelled dialog or a null result leaves the slot unchanged.
            if (dialog.ShowDialog() == true && dialog.ResultBinding != null)
            {
                var binding = dialog.ResultBinding;
                // Device, control and direction are overwritten with this slot's values, so the
                // stored binding always matches its key whatever the dialog returned.
                binding.DeviceId = _deviceId;
                binding.Control = control;
                binding.Direction = direction;
                // Only the in-memory dictionary changes here; the binding reaches the store on
                // Save.
                _bindings[key] = binding;
                UpdateDisplay(control, direction, textBox);
            }
        }

        private void ClearBinding(string control, string direction, TextBox textBox)
        {
            var key = MakeKey(control, direction);
            // Remove does nothing if the slot was empty, and the display still refreshes to the
            // placeholder.
            _bindings.Remove(key);
            UpdateDisplay(control, direction, textBox);
        }

        /// <summary>
        /// Builds a two-item menu for one slot. The lambdas capture control, direction and textBox,
        /// so each menu always acts on its own slot.
        /// </summary>
        private void AttachBindingContextMenu(TextBox textBox, string control, string direction)
        {
            var menu = new ContextMenu
            {
                Background = ThemePalette.Bg(0x1C, 0x1C, 0x1C),
                BorderBrush = ThemePalette.Line(0x40, 0x40, 0x40),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0)
            };

            var miCopy = new MenuItem
            {
                Header = "Copy binding",
                Foreground = ThemePalette.Fg(0xDC),
                Background = Brushes.Transparent,
                Focusable = false
            };
            miCopy.Click += (_, __) =>
            {
                var key = MakeKey(control, direction);
                if (_bindings.TryGetValue(key, out var b))
                {
                    // The JSON round trip makes a separate copy, so later edits to this slot's
                    // binding do not change the buffer. The copy holds only the properties the
                    // serializer writes.
                    _copiedBinding = JsonSerializer.Deserialize<KnobsterBinding>(
                        JsonSerializer.Serialize(b));
                }
            };

            var miPaste = new MenuItem
            {
                Header = "Paste binding",
                Foreground = ThemePalette.Fg(0xDC),
                Background = Brushes.Transparent,
                Focusable = false
            };
            miPaste.Click += (_, __) =>
            {
                if (_copiedBinding == null) return;
                // Copied again on each paste, so several slots pasted from one buffer get
                // independent objects. The buffer is static, so a binding copied in one device's
                // window can be pasted into another's.
                var b = JsonSerializer.Deserialize<KnobsterBinding>(
                    JsonSerializer.Serialize(_copiedBinding));
                if (b != null)
                {
                    // The pasted binding takes this device and slot, replacing the device, control
                    // and direction it was copied from.
                    b.DeviceId = _deviceId;
                    b.Control = control;
                    b.Direction = direction;
                    var key = MakeKey(control, direction);
                    _bindings[key] = b;
                    UpdateDisplay(control, direction, textBox);
                }
            };

            menu.Items.Add(miCopy);
            menu.Items.Add(miPaste);
            textBox.ContextMenu = menu;

            // Enable/disable items based on state
            menu.Opened += (_, __) =>
            {
                var key = MakeKey(control, direction);
                // Recomputed on every open: Copy is enabled only for a slot whose binding has an
                // action, and Paste only once something has been copied.
                miCopy.IsEnabled = _bindings.ContainsKey(key) && _bindings[key].HasAction();
                miPaste.IsEnabled = _copiedBinding != null;
            };
        }

        // ====================================================================
        // Event Handlers
        // ====================================================================

        private void BtnOuterCW_Click(object sender, RoutedEventArgs e) =>
            OpenBindingDialog("encoder_outer", "cw", TxtOuterCW);
        /// <summary>
        /// Each handler passes a fixed control and direction with the matching text box. These
        /// strings must match those in RefreshAllDisplays, or a slot will display and save under
        /// different keys.
        /// </summary>
        private void BtnOuterCCW_Click(object sender, RoutedEventArgs e) =>
            OpenBindingDialog("encoder_outer", "ccw", TxtOuterCCW);
        private void BtnClearOuterCW_Click(object sender, RoutedEventArgs e) =>
            ClearBinding("encoder_outer", "cw", TxtOuterCW);
        private void BtnClearOuterCCW_Click(object sender, RoutedEventArgs e) =>
            ClearBinding("encoder_outer", "ccw", TxtOuterCCW);

        private void BtnInnerCW_Click(object sender, RoutedEventArgs e) =>
            OpenBindingDialog("encoder_inner", "cw", TxtInnerCW);
        private void BtnInnerCCW_Click(object sender, RoutedEventArgs e) =>
            OpenBindingDialog("encoder_inner", "ccw", TxtInnerCCW);
        private void BtnClearInnerCW_Click(object sender, RoutedEventArgs e) =>
            ClearBinding("encoder_inner", "cw", TxtInnerCW);
        private void BtnClearInnerCCW_Click(object sender, RoutedEventArgs e) =>
            ClearBinding("encoder_inner", "ccw", TxtInnerCCW);

        /// <summary>
        /// Button slots have three events, press, release and longpress, each stored as a separate
        /// binding.
        /// </summary>
        private void BtnButtonPress_Click(object sender, RoutedEventArgs e) =>
            OpenBindingDialog("button", "press", TxtButtonPress);
        private void BtnButtonRelease_Click(object sender, RoutedEventArgs e) =>
            OpenBindingDialog("button", "release", TxtButtonRelease);
        private void BtnButtonLongPress_Click(object sender, RoutedEventArgs e) =>
            OpenBindingDialog("button", "longpress", TxtButtonLongPress);
        private void BtnClearButtonPress_Click(object sender, RoutedEventArgs e) =>
            ClearBinding("button", "press", TxtButtonPress);
        private void BtnClearButtonRelease_Click(object sender, RoutedEventArgs e) =>
            ClearBinding("button", "release", TxtButtonRelease);
        private void BtnClearButtonLongPress_Click(object sender, RoutedEventArgs e) =>
            ClearBinding("button", "longpress", TxtButtonLongPress);

        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            // Empties only the working dictionary; the store keeps the old bindings until Save,
            // and Cancel leaves them untouched.
            _bindings.Clear();
            RefreshAllDisplays();
        }

        private void UpdateProfileBadge()
        {
            // Any exception while loading profiles hides the badge instead of failing the window.
            try
            {
                var prof = new ProfileStore().Load();
                var p = prof.Profiles.FirstOrDefault(x => x.Id == _profileId);
                if (p != null)
                {
                    // The name shows as "hangar › profile" when the profile's HangerId matches a
                    // hangar, and otherwise as just the profile name.
                    var h = prof.Hangers.FirstOrDefault(x => x.Id == p.HangerId);
                    ProfileNameText.Text = h != null ? $"{h.Name} › {p.Name}" : p.Name;
                    ProfileBadge.Visibility = Visibility.Visible;
                }
                else { ProfileBadge.Visibility = Visibility.Collapsed; }
            }
            catch { ProfileBadge.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Recomputed from profile and device on each access; each layer handler reads it once and
        /// reuses it for load, save, delete and cache invalidation.
        /// </summary>
        private string LayerDeviceKey => DeviceLayerStore.KeyFromProfileDevice(_profileId, _deviceId);

        private void RefreshLayerConditionUI()
        {
            var key = LayerDeviceKey;
            var layer = _layerStore.Load(key);
            // A stored layer with a blank ConditionVariable is treated as no layer: the bar is
            // hidden and the set button is shown.
            if (layer != null && !string.IsNullOrWhiteSpace(layer.ConditionVariable))
            {
                LayerConditionBar.Visibility = Visibility.Visible;
                BtnSetLayer.Visibility = Visibility.Collapsed;
                LayerConditionSummary.Text = DeviceLayerStore.GetConditionSummary(layer);
                // Updated only when a layer exists; otherwise the checkbox keeps its previous
                // state while hidden.
                ChkLayerEnabled.IsChecked = layer.Enabled;
            }
            else
            {
                LayerConditionBar.Visibility = Visibility.Collapsed;
                BtnSetLayer.Visibility = Visibility.Visible;
            }
        }

        private void BtnLayerEdit_Click(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            var layer = _layerStore.Load(key);
            // Guid.Empty is passed as the first argument. The current variable, operator and value
            // prefill the editor, and each is null when no layer is stored.
            var dlg = new UnifiedConditionEditorDialog(Guid.Empty, layer?.ConditionVariable, layer?.ConditionOperator, layer?.ConditionValue);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                var modeResult = CustomMessageBox.Show(this,
                    "Which inputs should this layer condition gate?\n\n" +
                    "Yes = Buttons Only: Axes always pass through, only buttons and encoders are gated.\n\n" +
                    "No = All Inputs: Both buttons and axes are gated by this condition.",
                    "Layer Mode", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any result other than Yes, including a dismissed box, selects ButtonsAndAxes.
                var mode = modeResult == MessageBoxResult.Yes
                    ? DeviceLayerStore.LayerMode.ButtonsOnly
                    : DeviceLayerStore.LayerMode.ButtonsAndAxes;
                // A new layer object replaces the stored one. Enabled carries over from the old
                // layer, or is true for a first condition.
                var newLayer = new DeviceLayerStore.DeviceLayer
                {
                    DeviceKey = key,
                    ConditionVariable = dlg.ResultVariable,
                    ConditionOperator = dlg.ResultOperator,
                    ConditionValue = dlg.ResultValue,
                    Mode = mode,
                    Enabled = layer?.Enabled ?? true
                };
                // Saved immediately rather than on the window's Save, so Cancel keeps this change.
                _layerStore.Save(newLayer);
                // Invalidated after the save, so the next gate lookup for this key does not use a
                // cached copy of the old condition.
                DeviceLayerGate.InvalidateCache(key);
                RefreshLayerConditionUI();
            }
        }

        private void BtnLayerClear_Click(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            if (CustomMessageBox.Show(this, "Remove the layer condition from this device?",
                "Clear Layer Condition", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Deletes at once after confirmation, whether or not the window is later saved or
                // cancelled.
                _layerStore.Delete(key);
                DeviceLayerGate.InvalidateCache(key);
                RefreshLayerConditionUI();
            }
        }

        private void ChkLayerEnabled_Changed(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            var layer = _layerStore.Load(key);
            // With no stored layer, the toggle is not persisted.
            if (layer != null)
            {
                layer.Enabled = ChkLayerEnabled.IsChecked == true;
                _layerStore.Save(layer);
                DeviceLayerGate.InvalidateCache(key);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Reloads state from the store rather than reusing what LoadBindings read, so the save
            // starts from the store's current entries for other devices.
            var state = _store.Load(_profileId);

            // Remove existing entries for this device
            var remaining = state.Bindings
                .Where(b => !string.Equals(b.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Add current (non-empty) bindings
            remaining.AddRange(_bindings.Values.Where(b => b.HasAction()));

            // Add to input list if not already present
            var inputs = state.EnabledInputs.ToList();
            // Device ids starting with "serial_encoder:" (any case) are never added to
            // EnabledInputs. Other ids are added once, compared case-insensitively.
            if (!_deviceId.StartsWith("serial_encoder:", StringComparison.OrdinalIgnoreCase) &&
                !inputs.Contains(_deviceId, StringComparer.OrdinalIgnoreCase))
            {
                inputs.Add(_deviceId);
            }

            // Save per-device settings
            var deviceSettings = _store.Load(_profileId).DeviceSettings
                ?? new Dictionary<string, EncoderDeviceSettings>(StringComparer.OrdinalIgnoreCase);
            // Reads the profile again for its settings map, falling back to a new case-insensitive
            // dictionary when none is stored. Only this device's entry is replaced, and other
            // devices' settings stay as stored.
            deviceSettings[_deviceId] = ReadSettingsFromUi();

            // The new state holds other devices' bindings unchanged plus this device's bindings
            // that have an action, so cleared or action-less slots drop out of the store.
            var newState = new State(inputs, remaining)
            {
                DeviceSettings = deviceSettings
            };

            _store.Save(_profileId, newState);
            // Called only after the save has returned, so the runtime is started against the newly
            // written state.
            KnobsterRuntime.Instance.StartForProfile(_profileId);
            // In WPF, setting DialogResult is valid only when the window was opened with
            // ShowDialog; otherwise it throws InvalidOperationException.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Unsaved binding and settings changes are discarded, but layer condition changes were
            // already written to DeviceLayerStore.
            DialogResult = false;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Same outcome as Cancel.
            DialogResult = false;
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check; it lets the window
            // be dragged from whatever element raises this handler.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}
