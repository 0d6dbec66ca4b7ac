/*
 * Builds a window that edits the bindings and motion settings of one encoder device within one
 * profile. Binding and settings edits stay in memory until Save writes them through the bindings
 * store. The constructor builds a settings strip and per-encoder tabs of binding rows in code,
 * then loads stored bindings into a dictionary keyed by encoder, ring and direction. That key ties
 * each row's display box, activity dot and buttons together, and configure, clear, copy/paste,
 * import, export and copy-from-profile all edit the dictionary and then redraw the rows. Input
 * from the shared encoder runtime flashes the matching row's dot, while the layer condition is
 * saved at once through its own store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.DedicatedEncoders;
using System.Text.Json;

namespace HangarControl.Views.DedicatedEncoders
{
    public partial class DedicatedEncoderConfigView : Window
    {
        /// <summary>
        /// Profile whose stored bindings, layer condition and badge this window reads and writes.
        /// </summary>
        private readonly Guid _profileId;
        /// <summary>
        /// Stored bindings and settings are filtered by this id with a case-insensitive comparison,
        /// and every binding created, pasted, imported or copied here is stamped with it.
        /// </summary>
        private readonly string _deviceId;
        /// <summary>
        /// EncoderCount decides which tabs stay visible, and ButtonLayout gives each encoder's raw
        /// button indices per ring direction and push. A negative index makes the builder skip that
        /// section.
        /// </summary>
        private readonly DedicatedEncoderRegistry.EncoderDefinition _definition;
        /// <summary>
        /// One store instance serves every load and save of the whole per-profile state, for this
        /// profile and for a source profile during copy.
        /// </summary>
        private readonly DedicatedEncoderBindingsStore _store = new();
        /// <summary>
        /// Working copy keyed by MakeKey, such as "0|outer|cw". It ignores case, so a stored Ring
        /// of "Outer" still lands on the row built with "outer". An entry may exist with no row
        /// built for it, and it is still saved.
        /// </summary>
        private readonly Dictionary<string, DedicatedEncoderBindingsStore.EncoderBinding> _bindings = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One read-only text box per built row, under the same key; RefreshAllDisplays walks this
        /// dictionary, so only rows that exist are redrawn.
        /// </summary>
        private readonly Dictionary<string, TextBox> _displayBoxes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts as a fresh instance so ApplySettingsToUi has values even when the store holds
        /// none for this device; LoadBindings replaces it when a stored entry exists.
        /// </summary>
        private DedicatedEncoderBindingsStore.EncoderDeviceSettings _deviceSettings = new();
        /// <summary>
        /// Row dots looked up by key in OnEncoderInput to flash on hardware input.
        /// </summary>
        private readonly Dictionary<string, Border> _activityIndicators = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These controls are nullable because they are created in BuildSettingsPanel after field
        /// initialisation, so every reader checks them for null.
        /// </summary>
        private ComboBox? _speedCombo;
        private CheckBox? _accelCheckBox;
        private ComboBox? _accelMultiplierCombo;
        /// <summary>
        /// Static, so it is shared by every instance of this window in the process: a binding
        /// copied in one device's window can be pasted in another opened later. It always holds a
        /// separate instance made by a JSON round trip.
        /// </summary>
        private static DedicatedEncoderBindingsStore.EncoderBinding? _copiedBinding;

        public DedicatedEncoderConfigView(Guid profileId, string deviceId, string deviceName, DedicatedEncoderRegistry.EncoderDefinition definition)
        {
            InitializeComponent();
            _profileId = profileId;
            _deviceId = deviceId;
            // Uses only _profileId and _deviceId, which are already set, so it can run before
            // _definition is assigned.
            RefreshLayerConditionUI();
            _definition = definition;
            TxtDeviceName.Text = deviceName.ToUpperInvariant();
            UpdateProfileBadge();
            // Both builders must run before LoadBindings, which pushes settings into the combo
            // boxes and redraws display boxes that exist only after the builds.
            BuildSettingsPanel();
            BuildEncoderPanels();
            LoadBindings();
            
            // Start listening for encoder input to highlight active controls
            DedicatedEncoderRuntime.Instance.StartForProfile(_profileId);
            // Subscribing gives the runtime singleton a reference to this window, so the Closed
            // handler below removes it to stop input reaching a closed window.
            DedicatedEncoderRuntime.Instance.ButtonPressed += OnEncoderInput;
            
            this.Closed += (s, e) =>
            {
                DedicatedEncoderRuntime.Instance.ButtonPressed -= OnEncoderInput;
            };
        }
/// <summary>
/// Build the settings panel for speed and acceleration controls.
/// </summary>
private void BuildSettingsPanel()
{
    // Strip holding the speed and acceleration controls, placed into row 1 of the window's root
    // grid at the end of this method.
    var panel = new Border
    {
        Background = (System.Windows.Media.Brush)FindResource("App.SurfaceAltBrush"),
        BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush"),
        BorderThickness = new Thickness(0, 0, 0, 1),
        Padding = new Thickness(20, 10, 20, 10)
    };
    
    var grid = new System.Windows.Controls.Grid();
    // Eight columns: 0 and 1 hold speed, 2 is a 20-pixel gap, 3 holds the checkbox, 4 is an empty
    // auto column that takes no width, 5 is a second gap, and 6 and 7 hold the strength label and
    // combo.
    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(20) });
    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(20) });
    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
    
    // Speed label
    var speedLabel = new System.Windows.Controls.TextBlock
    {
        Text = "Speed:",
        FontSize = 12,
        Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0)
    };
    System.Windows.Controls.Grid.SetColumn(speedLabel, 0);
    
    // Speed ComboBox
    _speedCombo = new System.Windows.Controls.ComboBox
    {
        Width = 120,
        FontSize = 12,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Background = (System.Windows.Media.Brush)FindResource("App.SurfaceBrush"),
        Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush"),
        BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush")
    };
    // The Tag holds the speed value 1 to 5 that ReadSettingsFromUi saves. The order matters
    // because ApplySettingsToUi selects the item at index value minus 1.
    _speedCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Very Slow", Tag = 1 });
    _speedCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Slow", Tag = 2 });
    _speedCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Normal", Tag = 3 });
    _speedCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Fast", Tag = 4 });
    _speedCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = "Very Fast", Tag = 5 });
    _speedCombo.SelectedIndex = 2; // Default to Normal
    System.Windows.Controls.Grid.SetColumn(_speedCombo, 1);
    
    // Acceleration Checkbox
    _accelCheckBox = new System.Windows.Controls.CheckBox
    {
        Content = "Acceleration",
        FontSize = 12,
        Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        IsChecked = true
    };
    // IsChecked is set in the initializer before these handlers attach, so they only react to
    // later toggles. The null check covers toggles before the multiplier combo exists.
    _accelCheckBox.Checked += (s, e) => { if (_accelMultiplierCombo != null) _accelMultiplierCombo.IsEnabled = true; };
    _accelCheckBox.Unchecked += (s, e) => { if (_accelMultiplierCombo != null) _accelMultiplierCombo.IsEnabled = false; };
    System.Windows.Controls.Grid.SetColumn(_accelCheckBox, 3);
    
    // Strength label
    var strengthLabel = new System.Windows.Controls.TextBlock
    {
        Text = "Strength:",
        FontSize = 12,
        Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"),
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0)
    };
    System.Windows.Controls.Grid.SetColumn(strengthLabel, 6);
    
    // Acceleration Multiplier ComboBox
    _accelMultiplierCombo = new System.Windows.Controls.ComboBox
    {
        Width = 70,
        FontSize = 12,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Background = (System.Windows.Media.Brush)FindResource("App.SurfaceBrush"),
        Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush"),
        BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush")
    };
    // Nine items, 2x to 10x, whose index equals value minus 2; a stored multiplier of 3 selects
    // index 1.
    for (int i = 2; i <= 10; i++)
    {
        _accelMultiplierCombo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = $"{i}x", Tag = i });
    }
    _accelMultiplierCombo.SelectedIndex = 1; // Default to 3x
    System.Windows.Controls.Grid.SetColumn(_accelMultiplierCombo, 7);
    
    grid.Children.Add(speedLabel);
    grid.Children.Add(_speedCombo);
    grid.Children.Add(_accelCheckBox);
    grid.Children.Add(strengthLabel);
    grid.Children.Add(_accelMultiplierCombo);
    
    panel.Child = grid;
    
    // Insert the panel after the title but before the TabControl (row 1)
    var mainGrid = (System.Windows.Controls.Grid)((Border)this.Content).Child;
    // Casts the window content to a Border whose Child is a Grid, so it fails if the window is
    // shaped otherwise. The inserted Auto row at index 1 sits between the title row and everything
    // after it.
    mainGrid.RowDefinitions.Insert(1, new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
    
    // Move existing content down
    foreach (var child in mainGrid.Children)
    {
        // Each child already in row 1 or later moves down one so the new row is free; row 0 stays
        // put. The panel is added after this loop, so it is not shifted itself.
        if (child is System.Windows.UIElement element)
        {
            int currentRow = System.Windows.Controls.Grid.GetRow(element);
            if (currentRow >= 1)
            {
                System.Windows.Controls.Grid.SetRow(element, currentRow + 1);
            }
        }
    }
    
    // Set new position
    System.Windows.Controls.Grid.SetRow(panel, 1);
    mainGrid.Children.Add(panel);
}

        /// <summary>
        /// Fills the four fixed XAML panels with sections built from the device definition, then
        /// hides tabs past the device's encoder count.
        /// </summary>
        private void BuildEncoderPanels()
        {
            // Fill each encoder tab's panel with its sections
            var panels = new[] { PanelEncoder0, PanelEncoder1, PanelEncoder2, PanelEncoder3 };
            
            // At most four encoders get sections, because only four panels exist. ButtonLayout is
            // read at the same index, so it needs at least that many entries.
            for (int i = 0; i < Math.Min(_definition.EncoderCount, 4); i++)
            {
                var panel = panels[i];
                var label = i < _definition.EncoderLabels.Length ? _definition.EncoderLabels[i] : $"Encoder {i + 1}";
                (int outer, int outerCCW, int inner, int innerCCW, int push) layout = _definition.ButtonLayout[i];
                
                // Outer ring section
                panel.Children.Add(CreateSection("OUTER ENCODER", i, "outer", false));

                // The outer section is always added. The inner section appears only when at least
                // one inner direction has a non-negative button index.
                if (layout.inner >= 0 || layout.innerCCW >= 0)
                {
                    panel.Children.Add(CreateSection("INNER ENCODER", i, "inner", false));
                }

                // Push button section
                if (layout.push >= 0)
                {
                    // The push section is added only for encoders whose push index is zero or
                    // more.
                    panel.Children.Add(CreatePushSection(i));
                }
            }
            
            // Hide unused tabs
            var tabItems = TabEncoders.Items.Cast<TabItem>().ToList();
            for (int i = 0; i < tabItems.Count; i++)
            {
                // Visibility follows EncoderCount directly, so a count of 2 leaves tabs 0 and 1
                // visible and collapses the rest.
                tabItems[i].Visibility = i < _definition.EncoderCount ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Builds a framed section with an accent bar and title, then two binding rows for the
        /// given ring.
        /// </summary>
        private Border CreateSection(string title, int encoderIndex, string ring, bool hasPush)
        {
            var border = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("App.SurfaceAltBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var panel = new StackPanel();

            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var indicator = new Border
            {
                Background = ThemePalette.Bg(192, 64, 0),
                Width = 4,
                Height = 16,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(indicator, 0);

            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemePalette.Fg(192, 64, 0)
            };
            Grid.SetColumn(titleText, 1);

            headerGrid.Children.Add(indicator);
            headerGrid.Children.Add(titleText);
            panel.Children.Add(headerGrid);

            // "cw" and "ccw" become the last key part and must match the strings OnEncoderInput
            // builds for its lookups.
            panel.Children.Add(CreateBindingRow(encoderIndex, ring, "cw", "Clockwise"));
            panel.Children.Add(CreateBindingRow(encoderIndex, ring, "ccw", "Counter-CW"));

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Builds the same kind of framed section as CreateSection, holding three rows that all use
        /// ring "push" with directions press, release and longpress.
        /// </summary>
        private Border CreatePushSection(int encoderIndex)
        {
            var border = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("App.SurfaceAltBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var panel = new StackPanel();

            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var indicator = new Border
            {
                Background = ThemePalette.Bg(192, 64, 0),
                Width = 4,
                Height = 16,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(indicator, 0);

            var titleText = new TextBlock
            {
                Text = "PUSH BUTTON",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemePalette.Fg(192, 64, 0)
            };
            Grid.SetColumn(titleText, 1);

            headerGrid.Children.Add(indicator);
            headerGrid.Children.Add(titleText);
            panel.Children.Add(headerGrid);

            // OnEncoderInput only ever builds the "press" key, so the release and long-press rows
            // never flash.
            panel.Children.Add(CreateBindingRow(encoderIndex, "push", "press", "Press"));
            panel.Children.Add(CreateBindingRow(encoderIndex, "push", "release", "Release"));
            panel.Children.Add(CreateBindingRow(encoderIndex, "push", "longpress", "Long Press"));

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Builds one row and registers its dot and text box under the row key. Both buttons carry
        /// the key in Tag, so the shared click handlers know which row was used. Building the same
        /// key twice replaces the earlier registry entries.
        /// </summary>
        private Border CreateBindingRow(int encoderIndex, string ring, string direction, string label)
        {
            var key = MakeKey(encoderIndex, ring, direction);
            var rowBorder = new Border
            {
                Background = ThemePalette.Ov(26, 255, 255, 255),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Activity indicator (8px circle)
            var indicator = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Background = ThemePalette.Bg(61, 61, 61),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(indicator, 0);
            // Registered here so OnEncoderInput can find the dot from a key it builds itself.
            _activityIndicators[key] = indicator;

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = ThemePalette.Fg(136,136,136),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(labelText, 1);

            // Placeholder shown until UpdateDisplay runs for this key, which LoadBindings does for
            // every row.
            var textBox = new TextBox
            {
                Text = "(not configured)",
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush"),
                BorderThickness = new Thickness(0),
                IsReadOnly = true,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textBox, 2);
            _displayBoxes[key] = textBox;

            // Tag carries the row key that BtnConfigure_Click parses back into encoder index, ring
            // and direction.
            var btnConfigure = new Button
            {
                Content = "Configure",
                Background = ThemePalette.Bg(192, 64, 0),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 8, 16, 8),
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(8, 0, 0, 0),
                Tag = key
            };
            btnConfigure.Click += BtnConfigure_Click;
            Grid.SetColumn(btnConfigure, 3);

            // Tag carries the same key, which BtnClear_Click removes from the working copy.
            var btnClear = new Button
            {
                Content = "×",
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = ThemePalette.Fg(136,136,136),
                BorderThickness = new Thickness(0),
                FontSize = 14,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                Width = 28,
                Height = 28,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Clear binding",
                Margin = new Thickness(4, 0, 0, 0),
                Tag = key
            };
            btnClear.Click += BtnClear_Click;
            Grid.SetColumn(btnClear, 4);

            grid.Children.Add(indicator);
            grid.Children.Add(labelText);
            grid.Children.Add(textBox);
            grid.Children.Add(btnConfigure);
            grid.Children.Add(btnClear);

            // Context menu for copy/paste
            var ctxMenu = new ContextMenu
            {
                Background = ThemePalette.Bg(28, 28, 28),
                BorderBrush = ThemePalette.Line(64, 64, 64),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(0)
            };
            var miCopy = new MenuItem
            {
                Header = "Copy binding",
                Foreground = ThemePalette.Fg(220),
                Background = System.Windows.Media.Brushes.Transparent,
                Focusable = false
            };
            // Copy works only when the row has a binding. Serialising and deserialising makes a
            // new instance of its JSON-visible properties, so later edits to the row do not change
            // the copied value.
            miCopy.Click += (_, __) =>
            {
                if (_bindings.TryGetValue(key, out var b))
                {
                    var json = JsonSerializer.Serialize(b);
                    _copiedBinding = JsonSerializer.Deserialize<DedicatedEncoderBindingsStore.EncoderBinding>(json);
                }
            };
            var miPaste = new MenuItem
            {
                Header = "Paste binding",
                Foreground = ThemePalette.Fg(220),
                Background = System.Windows.Media.Brushes.Transparent,
                Focusable = false
            };
            // Paste round-trips again, so each paste gets its own instance and the copied value
            // stays intact. It then stamps the target row's identity: a binding copied from
            // "0|outer|cw" and pasted on "2|push|press" is stored with EncoderIndex 2, Ring "push"
            // and Direction "press".
            miPaste.Click += (_, __) =>
            {
                if (_copiedBinding != null)
                {
                    var json = JsonSerializer.Serialize(_copiedBinding);
                    var newBinding = JsonSerializer.Deserialize<DedicatedEncoderBindingsStore.EncoderBinding>(json);
                    // Deserialisation can yield null; in that case paste does nothing.
                    if (newBinding != null)
                    {
                        newBinding.DeviceId = _deviceId;
                        newBinding.EncoderIndex = encoderIndex;
                        newBinding.Ring = ring;
                        newBinding.Direction = direction;
                        _bindings[key] = newBinding;
                        if (_displayBoxes.TryGetValue(key, out var tb))
                            UpdateDisplay(key, tb);
                    }
                }
            };
            ctxMenu.Items.Add(miCopy);
            ctxMenu.Items.Add(miPaste);
            rowBorder.ContextMenu = ctxMenu;
            // Menu items are enabled as the menu opens: Copy needs a binding with an action, and
            // Paste needs something already copied.
            rowBorder.ContextMenuOpening += (_, __) =>
            {
                miCopy.IsEnabled = _bindings.ContainsKey(key) && _bindings[key].HasAction();
                miPaste.IsEnabled = _copiedBinding != null;
            };

            rowBorder.Child = grid;
            return rowBorder;
        }

        /// <summary>
        /// Reads the profile state, keeps only this device's bindings and settings, then pushes
        /// them into the controls built earlier.
        /// </summary>
        private void LoadBindings()
        {
            var state = _store.Load(_profileId);
            // If two stored bindings give the same key, the later one wins. Bindings for encoders
            // or rings without a row are kept in memory and saved back unchanged.
            foreach (var b in state.Bindings.Where(b => string.Equals(b.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)))
            {
                var key = MakeKey(b.EncoderIndex, b.Ring, b.Direction);
                _bindings[key] = b;
            }
            // With no stored settings, or no entry for this device, the defaults from the field
            // initializer stay.
            if (state.DeviceSettings != null && state.DeviceSettings.TryGetValue(_deviceId, out var ds))
            {
                _deviceSettings = ds;
            }
            ApplySettingsToUi();
            RefreshAllDisplays();
        }
/// <summary>
/// Selects combo items from the stored values, clamped into each list's range. Speed 0 becomes 1,
/// index 0, "Very Slow"; speed 9 becomes 5, index 4, "Very Fast".
/// </summary>
private void ApplySettingsToUi()
{
    if (_speedCombo != null)
    {
        int index = Math.Clamp(_deviceSettings.Speed, 1, 5) - 1;
        _speedCombo.SelectedIndex = index;
    }
    if (_accelCheckBox != null)
    {
        _accelCheckBox.IsChecked = _deviceSettings.AccelerationEnabled;
    }
    if (_accelMultiplierCombo != null)
    {
        // A multiplier of 1 becomes 2, index 0, "2x"; a multiplier of 15 becomes 10, index 8,
        // "10x".
        int index = Math.Clamp(_deviceSettings.AccelerationMultiplier, 2, 10) - 2;
        _accelMultiplierCombo.SelectedIndex = index;
        // Set directly because the checkbox handlers fire only when IsChecked actually changes.
        // Without this, an unchanged checked state after a disabled combo could leave the two out
        // of step.
        _accelMultiplierCombo.IsEnabled = _deviceSettings.AccelerationEnabled;
    }
}

/// <summary>
/// Builds new settings from the selected items' integer Tags. When nothing is selected or a Tag is
/// not an int, that field keeps the value a new settings object starts with.
/// </summary>
private DedicatedEncoderBindingsStore.EncoderDeviceSettings ReadSettingsFromUi()
{
    var settings = new DedicatedEncoderBindingsStore.EncoderDeviceSettings();
    if (_speedCombo?.SelectedItem is System.Windows.Controls.ComboBoxItem speedItem && speedItem.Tag is int speedVal)
    {
        settings.Speed = speedVal;
    }
    // An indeterminate or missing checkbox counts as acceleration enabled.
    settings.AccelerationEnabled = _accelCheckBox?.IsChecked ?? true;
    if (_accelMultiplierCombo?.SelectedItem is System.Windows.Controls.ComboBoxItem multItem && multItem.Tag is int multVal)
    {
        settings.AccelerationMultiplier = multVal;
    }
    return settings;
}

        private void RefreshAllDisplays()
        {
            foreach (var kvp in _displayBoxes)
            {
                UpdateDisplay(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Shows the binding's display string, or the placeholder. A binding that exists but has no
        /// action looks the same as a missing one, and Save and export also skip it.
        /// </summary>
        private void UpdateDisplay(string key, TextBox textBox)
        {
            if (_bindings.TryGetValue(key, out var binding) && binding.HasAction())
            {
                textBox.Text = binding.ToDisplayString();
                textBox.Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush");
            }
            else
            {
                textBox.Text = "(not configured)";
                textBox.Foreground = ThemePalette.Fg(102,102,102);
            }
        }

        /// <summary>
        /// Encoder 1, ring "outer" and direction "ccw" give "1|outer|ccw". Ring and direction must
        /// not contain '|', or ParseKey would split the key into the wrong parts.
        /// </summary>
        private static string MakeKey(int encoderIndex, string ring, string direction)
        {
            return $"{encoderIndex}|{ring}|{direction}";
        }

        /// <summary>
        /// Reverses MakeKey: "1|outer|ccw" gives (1, "outer", "ccw"). int.Parse throws if the first
        /// part is not a number, and keys here only come from MakeKey.
        /// </summary>
        private static (int encoderIndex, string ring, string direction) ParseKey(string key)
        {
            var parts = key.Split('|');
            return (int.Parse(parts[0]), parts[1], parts[2]);
        }

        /// <summary>
        /// Opens the binding dialog for the row named by the button's Tag and stores its result
        /// under that row's key.
        /// </summary>
        private void BtnConfigure_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            
            var key = button.Tag as string;
            if (key == null) return;

            var (encoderIndex, ring, direction) = ParseKey(key);
            // existing stays null when the row has no binding, and the dialog receives that null.
            _bindings.TryGetValue(key, out var existing);

            var dialog = new DedicatedEncoderBindingDialog(encoderIndex, ring, direction, existing)
            {
                Owner = this
            };

            // Cancelling, or an OK with no result, leaves the working copy unchanged.
            if (dialog.ShowDialog() == true && dialog.ResultBinding != null)
            {
                var resultBinding = dialog.ResultBinding;
                // Identity fields are overwritten so the stored binding always matches the row it
                // was opened for, whatever the dialog returned.
                resultBinding.DeviceId = _deviceId;
                resultBinding.EncoderIndex = encoderIndex;
                resultBinding.Ring = ring;
                resultBinding.Direction = direction;
                
                _bindings[key] = resultBinding;
                if (_displayBoxes.TryGetValue(key, out var textBox))
                {
                    UpdateDisplay(key, textBox);
                }
            }
        }

        /// <summary>
        /// Removes the binding from memory only. Save rewrites all of this device's stored bindings
        /// from the working copy, so the cleared row disappears from the store on Save.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            
            var key = button.Tag as string;
            if (key == null) return;

            _bindings.Remove(key);
            if (_displayBoxes.TryGetValue(key, out var textBox))
            {
                UpdateDisplay(key, textBox);
            }
        }

        /// <summary>
        /// Writes this device's configured bindings to a JSON file chosen by the user; the working
        /// copy is not changed.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Collect only configured bindings
                var bindingsToExport = _bindings.Values.Where(b => b.HasAction()).ToList();
                
                // With nothing configured, an info box appears before any file dialog opens.
                if (bindingsToExport.Count == 0)
                {
                    CustomMessageBox.Show(this,
                        "There are no bindings to export.",
                        "Nothing to Export",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Create export data structure
                var exportData = new EncoderExportData
                {
                    DeviceName = TxtDeviceName.Text,
                    DeviceId = _deviceId,
                    Bindings = bindingsToExport.Select(b => b.Clone()).ToList()
                };

                // Show save dialog
                var saveDialog = new SaveFileDialog
                {
                    Title = "Export Encoder Configuration",
                    Filter = "HangarControl Encoder Config (*.hcencoder)|*.hcencoder|All Files (*.*)|*.*",
                    FileName = $"{TxtDeviceName.Text.Replace(" ", "_")}_Bindings.hcencoder",
                    DefaultExt = ".hcencoder"
                };

                // The suggested file name swaps spaces in the upper-cased device name for
                // underscores, so "MY PANEL" proposes "MY_PANEL_Bindings.hcencoder". Nothing is
                // written if the dialog is cancelled.
                if (saveDialog.ShowDialog() == true)
                {
                    // Uses ExportJson, so property names are camelCase and enums are written as
                    // strings, which import reads back with the same options.
                    var json = JsonSerializer.Serialize(exportData, ExportJson);
                    File.WriteAllText(saveDialog.FileName, json);
                    
                    CustomMessageBox.Show(this,
                        $"Encoder configuration exported successfully!\n\n{bindingsToExport.Count} binding(s) saved.",
                        "Export Successful",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any exception while building, serialising or writing is shown in a message box
                // instead of being rethrown.
                CustomMessageBox.Show(this,
                    $"Failed to export encoder configuration:\n\n{ex.Message}",
                    "Export Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the whole working copy with bindings read from a file, after the user confirms.
        /// Nothing is stored until Save.
        /// </summary>
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Show open dialog
                var openDialog = new OpenFileDialog
                {
                    Title = "Import Encoder Configuration",
                    Filter = "HangarControl Encoder Config (*.hcencoder)|*.hcencoder|All Files (*.*)|*.*",
                    DefaultExt = ".hcencoder"
                };

                if (openDialog.ShowDialog() != true)
                    return;

                // Load and deserialize
                var json = File.ReadAllText(openDialog.FileName);
                // Uses the same options as export so camelCase names and string enums map back
                // onto the properties.
                var importData = JsonSerializer.Deserialize<EncoderExportData>(json, ExportJson);

                // A file that reads as null or has no bindings shows a warning and leaves current
                // bindings untouched.
                if (importData?.Bindings == null || importData.Bindings.Count == 0)
                {
                    CustomMessageBox.Show(this,
                        "The selected file contains no encoder bindings.",
                        "Nothing to Import",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Confirm overwrite
                var result = CustomMessageBox.Show(this,
                    $"Import {importData.Bindings.Count} binding(s) from:\n\n" +
                    $"Device: {importData.DeviceName}\n" +
                    $"Exported: {importData.ExportedAt:g}\n\n" +
                    $"This will replace all current bindings. Continue?",
                    "Confirm Import",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Only Yes continues; every answer before this point leaves the working copy as it
                // was.
                if (result != MessageBoxResult.Yes)
                    return;

                // Clear and load
                _bindings.Clear();
                // Entries are not filtered by HasAction. Bindings sharing a key keep only the
                // last, so the reported count can exceed the rows filled. Keys with no row stay in
                // memory and are saved.
                foreach (var binding in importData.Bindings)
                {
                    // Encoder index, ring and direction come from the file unchanged; only the
                    // device id is replaced, so an export from another device attaches here.
                    binding.DeviceId = _deviceId; // Ensure correct device ID
                    var key = MakeKey(binding.EncoderIndex, binding.Ring, binding.Direction);
                    _bindings[key] = binding;
                }

                RefreshAllDisplays();

                CustomMessageBox.Show(this,
                    $"Successfully imported {importData.Bindings.Count} binding(s)!",
                    "Import Successful",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this,
                    $"Failed to import encoder configuration:\n\n{ex.Message}",
                    "Import Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the user pick another profile in a small custom dialog and replaces this device's
        /// working bindings with that profile's bindings for the same device id.
        /// </summary>
        private void BtnCopyFromProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The profile list is read fresh on each click; the current profile is excluded
                // and the rest are sorted by name.
                var profileStore = new ProfileStore();
                var data = profileStore.Load();
                
                // Get all profiles except the current one
                var availableProfiles = data.Profiles
                    .Where(p => p.Id != _profileId)
                    .OrderBy(p => p.Name)
                    .ToList();

                // With no other profile, an info box appears and the picker never opens.
                if (availableProfiles.Count == 0)
                {
                    CustomMessageBox.Show(this,
                        "No other profiles available to copy from.",
                        "No Profiles",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Show profile picker dialog
                var listWindow = new Window
                {
                    Title = "Copy Encoder Bindings from Profile",
                    Width = 400,
                    Height = 350,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize
                };

                var dialogBorder = new Border
                {
                    Background = (System.Windows.Media.Brush)FindResource("App.SurfaceBrush"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("App.AccentBrush"),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(20)
                };

                var dialogPanel = new StackPanel();

                var titleText = new TextBlock
                {
                    Text = "SELECT SOURCE PROFILE",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = ThemePalette.Fg(192, 64, 0),
                    Margin = new Thickness(0, 0, 0, 4)
                };
                dialogPanel.Children.Add(titleText);

                var descText = new TextBlock
                {
                    Text = "Choose a profile to copy encoder bindings from:",
                    FontSize = 11,
                    Foreground = ThemePalette.Fg(153,153,153),
                    Margin = new Thickness(0, 0, 0, 12)
                };
                dialogPanel.Children.Add(descText);

                var listBox = new ListBox
                {
                    Height = 200,
                    Background = ThemePalette.Bg(26,26,26),
                    BorderBrush = ThemePalette.Line(51,51,51),
                    Foreground = ThemePalette.Fg(224,224,224),
                    FontSize = 13
                };

                foreach (var profile in availableProfiles)
                {
                    // Each item's Tag holds the profile's Guid, read back after the picker closes.
                    listBox.Items.Add(new ListBoxItem { Content = profile.Name, Tag = profile.Id });
                }

                dialogPanel.Children.Add(listBox);

                var buttonsPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 12, 0, 0)
                };

                var copyBtn = new Button
                {
                    Content = "Copy",
                    Style = (Style)FindResource("ConfigureButton"),
                    Padding = new Thickness(24, 8, 24, 8),
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                // Copy closes the picker with a true result even when nothing is selected; the
                // selection is checked after ShowDialog returns.
                copyBtn.Click += (s, args) =>
                {
                    listWindow.DialogResult = true;
                    listWindow.Close();
                };

                var cancelBtn = new Button
                {
                    Content = "Cancel",
                    Style = (Style)FindResource("FooterButton"),
                    Padding = new Thickness(24, 8, 24, 8),
                    FontSize = 13
                };
                cancelBtn.Click += (s, args) =>
                {
                    listWindow.DialogResult = false;
                    listWindow.Close();
                };

                buttonsPanel.Children.Add(copyBtn);
                buttonsPanel.Children.Add(cancelBtn);
                dialogPanel.Children.Add(buttonsPanel);

                dialogBorder.Child = dialogPanel;
                listWindow.Content = dialogBorder;

                // The picker has no window chrome, so pressing the left button anywhere on it
                // drags it.
                listWindow.MouseLeftButtonDown += (s, args) =>
                {
                    if (args.ChangedButton == System.Windows.Input.MouseButton.Left)
                        listWindow.DragMove();
                };

                if (listWindow.ShowDialog() != true)
                    return;

                // The pattern needs a selected ListBoxItem whose Tag is a boxed Guid; otherwise a
                // warning appears and nothing changes.
                if (!((listBox.SelectedItem as ListBoxItem)?.Tag is Guid selectedProfileId))
                {
                    CustomMessageBox.Show(this,
                        "Please select a profile.",
                        "No Selection",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Load encoder bindings from selected profile
                var sourceBindings = _store.Load(selectedProfileId).Bindings;
                // Only bindings whose device id matches this device, ignoring case, are taken from
                // the source profile.
                var sourceEncoderBindings = sourceBindings.Where(b => string.Equals(b.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)).ToList();

                // A source profile with nothing for this device leaves the current bindings
                // untouched.
                if (sourceEncoderBindings.Count == 0)
                {
                    CustomMessageBox.Show(this,
                        "The selected profile has no encoder bindings for this device.",
                        "No Bindings Found",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Clear current and copy from selected
                _bindings.Clear();
                // Each binding is cloned before being restamped, so the loaded source state is not
                // edited. As with import, the last binding wins on a duplicate key.
                foreach (var binding in sourceEncoderBindings)
                {
                    var clonedBinding = binding.Clone();
                    clonedBinding.DeviceId = _deviceId; // Ensure correct device ID
                    var key = MakeKey(clonedBinding.EncoderIndex, clonedBinding.Ring, clonedBinding.Direction);
                    _bindings[key] = clonedBinding;
                }

                RefreshAllDisplays();

                CustomMessageBox.Show(this,
                    $"Successfully copied {sourceEncoderBindings.Count} binding(s) from the selected profile!",
                    "Copy Successful",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this,
                    $"Failed to copy from profile:\n\n{ex.Message}",
                    "Copy Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Empties the working copy only; the stored bindings change when Save runs.
        /// </summary>
        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            _bindings.Clear();
            RefreshAllDisplays();
        }

        /// <summary>
        /// Shows "hanger › profile" when the profile's hanger is found, or just the profile name
        /// otherwise. It hides the badge when the profile is missing or loading throws.
        /// </summary>
        private void UpdateProfileBadge()
        {
            try
            {
                var ps = new ProfileStore();
                var data = ps.Load();
                var prof = data.Profiles.FirstOrDefault(p => p.Id == _profileId);
                if (prof != null)
                {
                    var hanger = data.Hangers.FirstOrDefault(h => h.Id == prof.HangerId);
                    ProfileNameText.Text = hanger != null ? hanger.Name + " › " + prof.Name : prof.Name;
                    ProfileBadge.Visibility = Visibility.Visible;
                }
                else
                {
                    ProfileBadge.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                ProfileBadge.Visibility = Visibility.Collapsed;
            }
        }

        // === LAYER CONDITION ===

        private readonly Services.ControlBindings.DeviceLayerStore _layerStore = new();

        /// <summary>
        /// Recomputed on each access from the profile and device ids, so every layer call uses the
        /// same key.
        /// </summary>
        private string LayerDeviceKey => Services.ControlBindings.DeviceLayerStore.KeyFromProfileDevice(_profileId, _deviceId);

        /// <summary>
        /// Shows the condition bar with its summary and enabled state when a layer exists, or the
        /// set button when there is none.
        /// </summary>
        private void RefreshLayerConditionUI()
        {
            var key = LayerDeviceKey;
            var layer = _layerStore.Load(key);
            // A stored layer with a blank ConditionVariable is treated as no layer.
            if (layer != null && !string.IsNullOrWhiteSpace(layer.ConditionVariable))
            {
                LayerConditionBar.Visibility = Visibility.Visible;
                BtnSetLayer.Visibility = Visibility.Collapsed;
                LayerConditionSummary.Text = Services.ControlBindings.DeviceLayerStore.GetConditionSummary(layer);
                ChkLayerEnabled.IsChecked = layer.Enabled;
            }
            else
            {
                LayerConditionBar.Visibility = Visibility.Collapsed;
                BtnSetLayer.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Edits or creates this device's layer condition and saves it immediately, outside Save
        /// and Cancel.
        /// </summary>
        private void BtnLayerEdit_Click(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            var layer = _layerStore.Load(key);
            // The current variable, operator and value, or nulls when there is no layer, prefill
            // the editor.
            var dlg = new Views.ControlBindings.UnifiedConditionEditorDialog(Guid.Empty,
                layer?.ConditionVariable, layer?.ConditionOperator, layer?.ConditionValue)
            { Owner = this };
            // Cancelling the editor leaves the stored layer and the bar unchanged.
            if (dlg.ShowDialog() == true)
            {
                // Yes gives ButtonsOnly; any other answer, including closing the box, gives
                // ButtonsAndAxes.
                var layerModeDlg = CustomMessageBox.Show(this,
                    "Which inputs should this layer condition gate?\n\n" +
                    "Yes = Buttons Only: Axes always pass through, only buttons and encoders are gated.\n\n" +
                    "No = All Inputs: Both buttons and axes are gated by this condition.",
                    "Layer Mode", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
                    ? Services.ControlBindings.DeviceLayerStore.LayerMode.ButtonsOnly
                    : Services.ControlBindings.DeviceLayerStore.LayerMode.ButtonsAndAxes;
                // The new layer replaces the old one. Mode is always taken from the question just
                // asked, and Enabled is kept from the previous layer or starts true for a new one.
                var newLayer = new Services.ControlBindings.DeviceLayerStore.DeviceLayer
                {
                    DeviceKey = key,
                    ConditionVariable = dlg.ResultVariable,
                    ConditionOperator = dlg.ResultOperator,
                    ConditionValue = dlg.ResultValue,
                    Mode = layerModeDlg,
                    Enabled = layer?.Enabled ?? true
                };
                _layerStore.Save(newLayer);
                // Each save or delete invalidates the gate's cache for this key, so the gate does
                // not keep using the previous layer.
                Services.ControlBindings.DeviceLayerGate.InvalidateCache(key);
                RefreshLayerConditionUI();
            }
        }

        private void BtnLayerClear_Click(object sender, RoutedEventArgs e)
{
            var key = LayerDeviceKey;
            // Only Yes deletes; the delete happens at once, not on Save.
            var result = CustomMessageBox.Show(this, "Remove the layer condition from this device?", "Clear Layer Condition", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
                {
                    _layerStore.Delete(key);
                    Services.ControlBindings.DeviceLayerGate.InvalidateCache(key);
                    RefreshLayerConditionUI();
                }
            }

        /// <summary>
        /// Saves the checkbox state into an existing layer right away; with no layer it does
        /// nothing. An indeterminate state counts as disabled.
        /// </summary>
        private void ChkLayerEnabled_Changed(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            var layer = _layerStore.Load(key);
            if (layer != null)
            {
                layer.Enabled = ChkLayerEnabled.IsChecked == true;
                _layerStore.Save(layer);
                Services.ControlBindings.DeviceLayerGate.InvalidateCache(key);
            }
        }

        /// <summary>
        /// Merges this device's working bindings and settings into the stored profile state, saves
        /// it, restarts the runtime and closes with a true result.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Load existing state for other devices, replace this device's bindings
            var state = _store.Load(_profileId);
            // Remove existing bindings for this device
            var otherBindings = state.Bindings
                .Where(b => !string.Equals(b.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Add current bindings
            otherBindings.AddRange(_bindings.Values.Where(b => b.HasAction()));

            // Update device enabled list
            var enabled = state.EnabledDevices.ToList();
            // The device is added to the enabled list once, checked case-insensitively, so
            // repeated saves add no duplicates.
            if (!enabled.Contains(_deviceId, StringComparer.OrdinalIgnoreCase))
            {
                enabled.Add(_deviceId);
            }

            // Save device settings for this device
            var allSettings = _store.Load(_profileId).DeviceSettings ?? new Dictionary<string, DedicatedEncoderBindingsStore.EncoderDeviceSettings>(StringComparer.OrdinalIgnoreCase);
            // Settings come from a second load of the state; a missing dictionary becomes a new
            // case-insensitive one. Only this device's entry is replaced.
            allSettings[_deviceId] = ReadSettingsFromUi();
            // The new state holds the other devices' bindings plus this device's bindings that
            // have an action, so the cleared rows are dropped.
            var newState = new DedicatedEncoderBindingsStore.State(enabled, otherBindings)
            {
                DeviceSettings = allSettings
            };
            _store.Save(_profileId, newState);

            // Restart runtime to pick up new bindings
            DedicatedEncoderRuntime.Instance.StartForProfile(_profileId);
            
            // Closing raises Closed, which detaches OnEncoderInput from the runtime.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Discards all in-memory binding and settings edits; a layer change made here has already
        /// been saved.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Behaves the same as Cancel.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Lets the user drag the window by pressing the left mouse button on it.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Handle encoder input events from runtime to highlight active controls.
        /// </summary>
        private void OnEncoderInput(string deviceId, int buttonIndex, bool pressed)
        {
            // Only handle input for this device and only on press
            if (deviceId != _deviceId || !pressed) return;
            
            // Find which encoder and control this button belongs to
            string? matchedKey = null;
            // -1 marks no match. The loop covers every encoder in EncoderCount, not only the four
            // with tabs. Each encoder is tested in the order outer, outerCCW, inner, innerCCW,
            // push, and the first match wins: with layout (4, 5, -1, -1, 6), button 5 gives key
            // "i|outer|ccw".
            int encoderIndex = -1;
            
            for (int i = 0; i < _definition.EncoderCount; i++)
            {
                (int outer, int outerCCW, int inner, int innerCCW, int push) layout = _definition.ButtonLayout[i];
                
                // Check each button type in the layout
                if (buttonIndex == layout.outer)
                {
                    matchedKey = MakeKey(i, "outer", "cw");
                    encoderIndex = i;
                    break;
                }
                if (buttonIndex == layout.outerCCW)
                {
                    matchedKey = MakeKey(i, "outer", "ccw");
                    encoderIndex = i;
                    break;
                }
                if (buttonIndex == layout.inner)
                {
                    matchedKey = MakeKey(i, "inner", "cw");
                    encoderIndex = i;
                    break;
                }
                if (buttonIndex == layout.innerCCW)
                {
                    matchedKey = MakeKey(i, "inner", "ccw");
                    encoderIndex = i;
                    break;
                }
                if (buttonIndex == layout.push)
                {
                    matchedKey = MakeKey(i, "push", "press");
                    encoderIndex = i;
                    break;
                }
            }
            
            // Buttons outside every layout leave the window unchanged.
            if (matchedKey == null)
                return;
            
            // Switch to the correct tab first (for immediate visual feedback)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The bounds check skips the tab switch for an encoder index with no tab.
                if (encoderIndex >= 0 && encoderIndex < TabEncoders.Items.Count)
                {
                    TabEncoders.SelectedIndex = encoderIndex;
                }
            }));
            
            // Highlight the indicator
            if (!_activityIndicators.TryGetValue(matchedKey, out var indicator))
                return;
            
            // UI changes are queued through the dispatcher because the event may arrive on another
            // thread. Each press creates its own 150 ms timer, which stops after its first tick,
            // so each press flashes the dot once.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Change to bright orange when active
                indicator.Background = ThemePalette.Bg(192, 64, 0);
                
                // Reset back to dark after 150ms (brief flash)
                var timer = new System.Windows.Threading.DispatcherTimer 
                { 
                    Interval = TimeSpan.FromMilliseconds(150) 
                };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    indicator.Background = ThemePalette.Bg(61, 61, 61);
                };
                timer.Start();
            }));
        }

        // ── Export / Import / Copy all serialization types ────────────────

        /// <summary>Shared serializer options — camelCase props, string enums for KeyCode.</summary>
        private static readonly System.Text.Json.JsonSerializerOptions ExportJson = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        /// <summary>
        /// Root object of an exported file. FormatVersion is written but not checked on import.
        /// ExportedAt is set to the current UTC time when constructed, and import replaces it with
        /// the file's value when the file has one.
        /// </summary>
        private sealed class EncoderExportData
        {
            public string FormatVersion { get; set; } = "1.0";
            public string DeviceName { get; set; } = "";
            public string DeviceId { get; set; } = "";
            public DateTime ExportedAt { get; set; } = DateTime.UtcNow;
            public List<DedicatedEncoderBindingsStore.EncoderBinding> Bindings { get; set; } = new();
        }
    }
}
