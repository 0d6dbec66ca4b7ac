/*
 * A WPF modal dialog that builds a FlagTrigger from one of two kinds of input: a hardware button
 * (device, 1-based button number, press type) or a variable comparison (LVar or SimVar name,
 * operator, numeric value). The constructor fills the device list from the active profile. If it
 * is given an existing trigger, it then sets the controls from that trigger, and finally it syncs
 * panel visibility and the preview text. Every input change handler rebuilds a one-line preview.
 * OK validates the inputs for the chosen type, publishes the trigger through ResultTrigger and
 * closes with DialogResult true. Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using static HangarControl.Services.ControlBindings.FlagStore;

namespace HangarControl.Views.ControlBindings;

public partial class TriggerEditDialog : Window
{
    /// <summary>
    /// Backs CmbDevice.ItemsSource. Its instances are also what LoadExistingTrigger selects, so
    /// SelectedItem matches by reference.
    /// </summary>
    private readonly List<DeviceInfo> _devices = new();
    private readonly DeviceStore _deviceStore = new();

    /// <summary>
    /// Stays null unless BtnOK_Click passes validation, so callers should read it only after
    /// ShowDialog returns true.
    /// </summary>
    public FlagTrigger? ResultTrigger { get; private set; }

    public TriggerEditDialog(FlagTrigger? existingTrigger = null)
    {
        InitializeComponent();
        // Devices must load before LoadExistingTrigger runs, because that method looks the
        // trigger's DeviceId up in _devices.
        LoadDevices();

        if (existingTrigger != null)
        {
            LoadExistingTrigger(existingTrigger);
        }

        // These calls are explicit because the selection-changed handlers may have fired during
        // InitializeComponent, before every control field was assigned, and returned early through
        // their null guards.
        UpdatePanelVisibility();
        UpdatePreview();
    }

    private void LoadDevices()
    {
        try
        {
            var profileStore = new ProfileStore();
            var profile = profileStore.GetActiveProfile();

            // With no active profile the device combo stays unbound and empty, so OK on a hardware
            // trigger later stops at "Please select a device."
            if (profile == null)
            {
                HcLog.Trace(nameof(TriggerEditDialog), "[TriggerEditDialog] No active profile found");
                return;
            }

            var deviceList = _deviceStore.Load(profile.Id);
            foreach (var device in deviceList)
            {
                // The friendly name wins unless it is null, empty or whitespace, in which case
                // DisplayName is shown.
                var displayName = !string.IsNullOrWhiteSpace(device.FriendlyName) ? device.FriendlyName : device.DisplayName;
                _devices.Add(new DeviceInfo
                {
                    Id = device.Id,
                    Name = displayName
                });
            }

            CmbDevice.ItemsSource = _devices;
            // The first device is preselected so a new hardware trigger has a usable default.
            if (_devices.Count > 0)
            {
                CmbDevice.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            // The error is only logged and the dialog still opens. ItemsSource is assigned after
            // the loop, so a failure inside it leaves the combo unbound.
            HcLog.Trace(nameof(TriggerEditDialog), $"[TriggerEditDialog] Failed to load devices: {ex.Message}");
        }
    }

    private void LoadExistingTrigger(FlagTrigger trigger)
    {
        // Set trigger type
        foreach (ComboBoxItem item in CmbTriggerType.Items)
        {
            // Items are matched by comparing their Tag text to the enum name. If none matches, the
            // selection keeps its XAML default.
            if (item.Tag?.ToString() == trigger.Type.ToString())
            {
                CmbTriggerType.SelectedItem = item;
                break;
            }
        }

        // Set action
        foreach (ComboBoxItem item in CmbAction.Items)
        {
            if (item.Tag?.ToString() == trigger.Action)
            {
                CmbAction.SelectedItem = item;
                break;
            }
        }

        if (trigger.Type == TriggerType.Hardware)
        {
            // Set device
            var device = _devices.FirstOrDefault(d => d.Id == trigger.DeviceId);
            if (device != null)
            {
                CmbDevice.SelectedItem = device;
            }

            // Set button
            if (trigger.ButtonIndex.HasValue)
            {
                // ButtonIndex is stored 0-based but shown 1-based, so a stored 0 appears as "1".
                TxtButtonIndex.Text = (trigger.ButtonIndex.Value + 1).ToString();
            }

            // Set press type
            if (!string.IsNullOrEmpty(trigger.PressType))
            {
                foreach (ComboBoxItem item in CmbPressType.Items)
                {
                    if (item.Tag?.ToString() == trigger.PressType)
                    {
                        CmbPressType.SelectedItem = item;
                        break;
                    }
                }
            }
        }
        else
        {
            // Set variable
            TxtVariableName.Text = trigger.VariableName ?? "";
            // A missing Value shows as "0", matching the preview's fallback.
            TxtValue.Text = trigger.Value ?? "0";

            // Set operator
            if (!string.IsNullOrEmpty(trigger.Operator))
            {
                foreach (ComboBoxItem item in CmbOperator.Items)
                {
                    if (item.Tag?.ToString() == trigger.Operator)
                    {
                        CmbOperator.SelectedItem = item;
                        break;
                    }
                }
            }
        }
    }

    private void CmbTriggerType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePanelVisibility();
        UpdatePreview();
    }

    private void UpdatePanelVisibility()
    {
        // Returns early when called during InitializeComponent, before these named elements exist.
        if (CmbTriggerType == null || PanelHardware == null || PanelVariable == null)
            return;

        var triggerType = (CmbTriggerType.SelectedItem as ComboBoxItem)?.Tag?.ToString();

        PanelHardware.Visibility = triggerType == "Hardware" ? Visibility.Visible : Visibility.Collapsed;
        // A tag other than these three, including no selection, collapses both panels.
        PanelVariable.Visibility = triggerType == "LVar" || triggerType == "SimVar" 
            ? Visibility.Visible 
            : Visibility.Collapsed;
    }

    private void UpdatePreview()
    {
        if (TxtPreview == null)
            return;

        try
        {
            var triggerType = (CmbTriggerType?.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // The preview shows the action's display Content, while BtnOK_Click saves its Tag. The
            // two can differ in wording.
            var action = (CmbAction?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Toggle";

            if (triggerType == "Hardware")
            {
                var deviceName = (CmbDevice?.SelectedItem as DeviceInfo)?.Name ?? "Unknown Device";
                // Raw, unvalidated text is shown, so the preview may display a button number that
                // OK will later reject.
                var button = TxtButtonIndex?.Text ?? "1";
                var pressType = (CmbPressType?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Single Press";
                
                TxtPreview.Text = $"{action}: {deviceName} Button {button} {pressType}";
            }
            else
            {
                // Any type other than LVar gets "A:", including no selection. For example, LVar
                // with name FLAG, operator tag ">" and value 1 yields "{action}: L:FLAG > 1".
                var prefix = triggerType == "LVar" ? "L:" : "A:";
                var varName = TxtVariableName?.Text ?? "VARIABLE_NAME";
                var op = (CmbOperator?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "==";
                var value = TxtValue?.Text ?? "0";

                TxtPreview.Text = $"{action}: {prefix}{varName} {op} {value}";
            }
        }
        catch
        {
            // Any exception while building the text falls back to this fixed message instead of
            // propagating out of an event handler.
            TxtPreview.Text = "Preview unavailable";
        }
    }

    private void BtnPickButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectedDevice = CmbDevice.SelectedItem as DeviceInfo;
            if (selectedDevice == null)
            {
                MessageBox.Show(this, "Please select a device first.", "No Device Selected",
                               MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The picker receives the device Id and returns a 0-based SelectedButtonIndex, which
            // is shown with 1 added.
            var picker = new ButtonPickerDialog(selectedDevice.Id)
            {
                Owner = this
            };

            if (picker.ShowDialog() == true)
            {
                TxtButtonIndex.Text = (picker.SelectedButtonIndex + 1).ToString();
                UpdatePreview();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to open button picker:\n\n{ex.Message}", "Error",
                           MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnBrowseVariable_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var triggerType = (CmbTriggerType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // Every type other than LVar browses AVAR, matching the "A:" prefix used in the
            // preview.
            var varType = triggerType == "LVar" ? "LVAR" : "AVAR";

            var picker = new SimVarPickerDialog(TxtVariableName.Text, varType)
            {
                Owner = this
            };

            if (picker.ShowDialog() == true && !string.IsNullOrWhiteSpace(picker.SelectedVariable))
            {
                // Extract just the variable name without L: or A: prefix
                var varName = picker.SelectedVariable;
                // The prefix is stripped case-insensitively, so "L:FOO" or "l:FOO" becomes "FOO".
                // The prefix is implied by the trigger type and is added back only for display.
                if (varName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    varName = varName.Substring(2);
                }
                else if (varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    varName = varName.Substring(2);
                }

                TxtVariableName.Text = varName;
                UpdatePreview();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to open variable picker:\n\n{ex.Message}", "Error",
                           MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var triggerTypeTag = (CmbTriggerType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // The saved action is the item's Tag, defaulting to "Toggle" when nothing is selected.
            var action = (CmbAction.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Toggle";

            // A null tag, meaning no type selected, fails TryParse and is reported here.
            if (!Enum.TryParse<TriggerType>(triggerTypeTag, out var triggerType))
            {
                MessageBox.Show(this, "Invalid trigger type selected.", "Validation Error",
                               MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var trigger = new FlagTrigger
            {
                Type = triggerType,
                Action = action
            };

            if (triggerType == TriggerType.Hardware)
            {
                // Validate and set hardware trigger
                var selectedDevice = CmbDevice.SelectedItem as DeviceInfo;
                if (selectedDevice == null)
                {
                    MessageBox.Show(this, "Please select a device.", "Validation Error",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Blank text, non-integers, 0 and negative numbers are rejected. A valid entry of
                // "3" is saved as ButtonIndex 2.
                if (!int.TryParse(TxtButtonIndex.Text, out var buttonNum) || buttonNum < 1)
                {
                    MessageBox.Show(this, "Please enter a valid button number (1 or higher).", "Validation Error",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                trigger.DeviceId = selectedDevice.Id;
                trigger.ButtonIndex = buttonNum - 1; // Convert to 0-based
                // With no press-type selection the stored tag falls back to "SinglePress".
                trigger.PressType = (CmbPressType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "SinglePress";
            }
            else
            {
                // Validate and set variable trigger
                if (string.IsNullOrWhiteSpace(TxtVariableName.Text))
                {
                    MessageBox.Show(this, "Please enter a variable name.", "Validation Error",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The value only has to parse as a double under the current culture. It is then
                // saved in the normalized form from ToString, so "1.50" is stored as "1.5".
                if (!double.TryParse(TxtValue.Text, out var numericValue))
                {
                    MessageBox.Show(this, "Please enter a valid numeric value.", "Validation Error",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A whitespace-only name was rejected above. Surrounding spaces are trimmed, so "
                // FOO " is stored as "FOO".
                trigger.VariableName = TxtVariableName.Text.Trim();
                // A missing operator selection is stored as "==", the same default the preview
                // uses.
                trigger.Operator = (CmbOperator.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "==";
                trigger.Value = numericValue.ToString();
            }

            ResultTrigger = trigger;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to create trigger:\n\n{ex.Message}", "Error",
                           MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // ResultTrigger is left null, so a caller that checks only that property also sees no
        // result.
        DialogResult = false;
        Close();
    }

    // Event handlers for live preview updates
    private void CmbAction_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
    /// <summary>
    /// Each remaining input keeps the preview in step with the values BtnOK_Click will read.
    /// </summary>
    private void CmbDevice_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
    private void TxtButtonIndex_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();
    private void CmbPressType_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
    private void TxtVariableName_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();
    private void CmbOperator_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
    private void TxtValue_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

    /// <summary>
    /// A private id-and-name pair for the device combo. The displayed name is resolved once, in
    /// LoadDevices.
    /// </summary>
    private class DeviceInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
    }
}
