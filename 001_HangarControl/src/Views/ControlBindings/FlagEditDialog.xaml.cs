/*
 * Edits or creates a flag definition in a modal WPF window: its name, Toggle or OnOff behavior,
 * popup option, profile scope and a list of triggers. The constructor loads the active profile's
 * devices first, then the scope choices, then any existing flag, and finally sets panel and button
 * visibility. Triggers live in _triggers as TriggerViewModel wrappers. Every add, edit or delete
 * changes that list and then calls LstTriggers.Items.Refresh. OK builds a new FlagDefinition into
 * ResultFlag and closes with DialogResult true, so callers read ResultFlag only after ShowDialog
 * returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using static HangarControl.Services.ControlBindings.FlagStore;

namespace HangarControl.Views.ControlBindings;

public partial class FlagEditDialog : Window
{
    /// <summary>
    /// Stays null unless OK is pressed. It is always a new FlagDefinition, not the object passed to
    /// the constructor.
    /// </summary>
    public FlagDefinition? ResultFlag { get; private set; }

    /// <summary>
    /// Filled once by LoadDevices from the active profile. It is shared by every trigger
    /// description and by both quick-setup buttons.
    /// </summary>
    private readonly List<DeviceInfo> _devices = new();
    private readonly DeviceStore _deviceStore = new();
    /// <summary>
    /// A plain List bound as ItemsSource. It raises no change notifications, so each mutation below
    /// is followed by LstTriggers.Items.Refresh.
    /// </summary>
    private readonly List<TriggerViewModel> _triggers = new();

    public FlagEditDialog(FlagDefinition? existingFlag = null)
    {
        InitializeComponent();
        
        // Must run before LoadExistingFlag, because TriggerViewModel resolves device names from
        // _devices when it is built; an empty list would describe every hardware trigger as
        // "Unknown Device".
        LoadDevices();
        // Passing the flag's ProfileId lets the scope list include and preselect that profile even
        // when it is not the active one.
        LoadScopes(existingFlag?.ProfileId);

        // Setup trigger type options (legacy for backwards compatibility)
        if (CmbTriggerType != null)
        {
            CmbTriggerType.Items.Add(new ComboBoxItem { Content = "Hardware Button", Tag = "Hardware" });
            CmbTriggerType.Items.Add(new ComboBoxItem { Content = "L:Var", Tag = "LVar" });
            CmbTriggerType.Items.Add(new ComboBoxItem { Content = "SimVar", Tag = "SimVar" });
            CmbTriggerType.SelectedIndex = 0;
        }

        // Bind triggers list
        LstTriggers.ItemsSource = _triggers;

        if (existingFlag != null)
        {
            LoadExistingFlag(existingFlag);
        }
        else
        {
            // Set default behavior
            CmbBehavior.SelectedIndex = 0;
        }

        // Both are called explicitly so the initial visibility is right whether or not selection
        // events fired during construction.
        UpdatePanelVisibility();
        UpdateTriggerControls();
    }

    /// <summary>
    /// Builds up to three scope entries: "All profiles" with a null Tag, the active profile, and
    /// the flag's current profile if it differs from the active one. Example: current X and active
    /// Y give [All, Only Y, Only X], and index 2 is selected.
    /// </summary>
    private void LoadScopes(Guid? current)
    {
        try
        {
            CmbScope.Items.Clear();
            CmbScope.Items.Add(new ComboBoxItem { Content = "All profiles", Tag = null });

            var store = new ProfileStore();
            var data = store.Load();
            var active = store.GetActiveProfile();
            if (active != null)
            {
                CmbScope.Items.Add(new ComboBoxItem { Content = "Only " + GetProfileDisplayPath(active.Id, data), Tag = active.Id });
            }

            if (current.HasValue)
            {
                if (active == null || current.Value != active.Id)
                {
                    CmbScope.Items.Add(new ComboBoxItem { Content = "Only " + GetProfileDisplayPath(current.Value, data), Tag = current.Value });
                }
            }

            int selectedIndex = 0;
            for (int i = 0; i < CmbScope.Items.Count; i++)
            {
                if (CmbScope.Items[i] is ComboBoxItem cbi)
                {
                    // A boxed Guid unboxes to a Guid? here, while the null Tag of "All profiles"
                    // yields null. A null current therefore matches index 0 through lifted
                    // equality.
                    Guid? tag = cbi.Tag as Guid?;
                    if (tag == current)
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            // If no entry matched, selectedIndex is still 0, so "All profiles" is chosen.
            CmbScope.SelectedIndex = selectedIndex;
        }
        catch (Exception ex)
        {
            // Entries added before the failure are kept. Only an empty list gets the "All
            // profiles" fallback.
            HangarControl.Diagnostics.Services.HcLog.Trace("FlagEditDialog", $"[FlagEditDialog] Failed to load scopes: {ex.Message}");
            // Fallback: set at least "All profiles"
            if (CmbScope.Items.Count == 0)
            {
                CmbScope.Items.Add(new ComboBoxItem { Content = "All profiles", Tag = null });
            }
            CmbScope.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Returns "Hangar / Profile", or just the profile name when its hangar is not found, or a
    /// placeholder when the id is not among the loaded profiles.
    /// </summary>
    private static string GetProfileDisplayPath(Guid id, ProfileStore.Data data)
    {
        var profile = data.Profiles.FirstOrDefault(x => x.Id == id);
        if (profile == null)
        {
            return "Profile no longer exists";
        }

        var hanger = data.Hangers.FirstOrDefault(x => x.Id == profile.HangerId);
        if (hanger == null)
        {
            return profile.Name;
        }

        return hanger.Name + " / " + profile.Name;
    }

    /// <summary>
    /// Only the active profile's devices are loaded. With no active profile, _devices stays empty
    /// and CmbDevice gets no ItemsSource, so the quick-setup buttons will refuse to run.
    /// </summary>
    private void LoadDevices()
    {
        try
        {
            var profileStore = new ProfileStore();
            var activeProfile = profileStore.GetActiveProfile();
            
            if (activeProfile == null)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("FlagEditDialog", "[FlagEditDialog] No active profile found");
                return;
            }

            var devices = _deviceStore.Load(activeProfile.Id);
            
            foreach (var device in devices)
            {
                // A blank or whitespace FriendlyName falls back to DisplayName.
                var name = !string.IsNullOrWhiteSpace(device.FriendlyName) 
                    ? device.FriendlyName 
                    : device.DisplayName;
                    
                _devices.Add(new DeviceInfo
                {
                    Id = device.Id,
                    Name = name
                });
            }

            CmbDevice.ItemsSource = _devices;
            if (_devices.Count > 0)
            {
                CmbDevice.SelectedIndex = 0;
            }
        }
        catch (Exception ex)
        {
            HangarControl.Diagnostics.Services.HcLog.Trace("FlagEditDialog", $"[FlagEditDialog] Failed to load devices: {ex.Message}");
        }
    }

    /// <summary>
    /// Fills the controls from an existing flag. Any behavior other than Toggle maps to index 1.
    /// </summary>
    private void LoadExistingFlag(FlagDefinition flag)
    {
        TxtFlagName.Text = flag.Name;
        CmbBehavior.SelectedIndex = flag.Behavior == FlagBehavior.Toggle ? 0 : 1;
        ChkFlagPopup.IsChecked = flag.ShowPopup;

        // Load triggers
        if (flag.Triggers?.Count > 0)
        {
            _triggers.Clear();
            foreach (var trig in flag.Triggers)
            {
                // Each view model keeps a reference to the flag's own FlagTrigger object, not a
                // copy.
                _triggers.Add(new TriggerViewModel(trig, _devices));
            }
            LstTriggers.Items.Refresh();
        }
        // Legacy single trigger - migrate to list
        else if (flag.DeviceId.HasValue || flag.ButtonIndex.HasValue || !string.IsNullOrWhiteSpace(flag.VariableName))
        {
            var legacyTrigger = new FlagTrigger
            {
                Type = flag.Type,
                Action = "Toggle", // Legacy behavior
                DeviceId = flag.DeviceId,
                ButtonIndex = flag.ButtonIndex,
                PressType = flag.PressType,
                VariableName = flag.VariableName,
                Operator = flag.Operator,
                Value = flag.Value
            };
            _triggers.Add(new TriggerViewModel(legacyTrigger, _devices));
            LstTriggers.Items.Refresh();
        }
    }

    private void CmbTriggerType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePanelVisibility();
    }

    /// <summary>
    /// The null checks let this run before the named controls exist. With no selection, both panels
    /// collapse.
    /// </summary>
    private void UpdatePanelVisibility()
    {
        if (CmbTriggerType == null || PanelHardware == null || PanelVariable == null)
            return;

        var selected = (CmbTriggerType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        
        PanelHardware.Visibility = selected == "Hardware" ? Visibility.Visible : Visibility.Collapsed;
        PanelVariable.Visibility = (selected == "LVar" || selected == "SimVar") ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnPickButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectedDevice = CmbDevice.SelectedItem as DeviceInfo;
            if (selectedDevice == null)
            {
                MessageBox.Show(this, "Please select a device first.", 
                    "No Device Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new ButtonPickerDialog(selectedDevice.Id)
            {
                Owner = this
            };

            if (dlg.ShowDialog() == true)
            {
                // Fill in the button number (convert from 0-based to 1-based)
                TxtButtonIndex.Text = (dlg.SelectedButtonIndex + 1).ToString();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to open button picker:\n\n{ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnBrowseVariable_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The LVar entry asks the picker for LVAR; SimVar and Hardware both ask for AVAR.
            var varType = (CmbTriggerType.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "LVar" 
                ? "LVAR" 
                : "AVAR";

            var dlg = new SimVarPickerDialog(TxtVariableName.Text, varType)
            {
                Owner = this
            };

            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedVariable))
            {
                // Strip L: or A: prefix if user selected that
                var varName = dlg.SelectedVariable;
                // Only one leading prefix is removed, case-insensitively. For example, "l:FOO"
                // becomes "FOO", and the list description later adds its own L: or A: back.
                if (varName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    varName = varName.Substring(2);
                }
                else if (varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    varName = varName.Substring(2);
                }
                
                TxtVariableName.Text = varName;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to open variable picker:\n\n{ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Only the name is validated, so a flag with zero triggers is accepted. The single-trigger
    /// fields are not written to the new flag; only the Triggers list carries trigger data.
    /// </summary>
    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtFlagName.Text))
        {
            MessageBox.Show(this, "Please enter a flag name.", "Flag Name Required", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Any Tag other than "Toggle", including no selection, gives OnOff.
        var behavior = (CmbBehavior.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Toggle" 
            ? FlagBehavior.Toggle 
            : FlagBehavior.OnOff;

        var flag = new FlagDefinition
        {
            Name = TxtFlagName.Text.Trim(),
            Behavior = behavior,
            Triggers = _triggers.Select(t => t.Trigger).ToList(),
            ShowPopup = ChkFlagPopup.IsChecked == true,
            ProfileId = (CmbScope.SelectedItem as ComboBoxItem)?.Tag as Guid?
        };

        ResultFlag = flag;
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnManageFlags_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new FlagManagerDialog
            {
                Owner = this
            };
            // The manager runs modally. Nothing in this dialog is reloaded after it closes.
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to open Flag Manager:\n\n{ex.Message}", 
                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CmbBehavior_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateTriggerControls();
    }

    /// <summary>
    /// The quick buttons create SetOn/SetOff pairs, so they are shown only for OnOff behavior.
    /// </summary>
    private void UpdateTriggerControls()
    {
        // Guard against calls before components are initialized
        if (CmbBehavior == null || BtnQuickHoldRelease == null || BtnQuickPressRelease == null)
            return;

        // Guard against components not yet loaded
        if (CmbBehavior.Items.Count == 0 || CmbBehavior.SelectedIndex < 0)
            return;

        var behavior = (CmbBehavior.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        bool isOnOff = behavior == "OnOff";

        // Show/hide quick action buttons based on behavior
        BtnQuickHoldRelease.Visibility = isOnOff ? Visibility.Visible : Visibility.Collapsed;
        BtnQuickPressRelease.Visibility = isOnOff ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnAddTrigger_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new TriggerEditDialog(null)
            {
                Owner = this
            };

            if (dlg.ShowDialog() == true && dlg.ResultTrigger != null)
            {
                _triggers.Add(new TriggerViewModel(dlg.ResultTrigger, _devices));
                LstTriggers.Items.Refresh();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to add trigger:\n\n{ex.Message}", 
                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds a Hold=SetOn and Release=SetOff pair from the button number typed in TxtButtonIndex.
    /// It always uses the first entry of _devices, not the CmbDevice selection.
    /// </summary>
    private void BtnQuickHoldRelease_Click(object sender, RoutedEventArgs e)
    {
        if (_devices.Count == 0)
        {
            MessageBox.Show(this, "No devices available. Please configure a device first.", 
                "No Devices", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The "1" default applies only when the text box itself is absent. Empty text fails the
        // parse below.
        var buttonText = TxtButtonIndex?.Text ?? "1";
        var result = MessageBox.Show(this, 
            $"This will create Hold=SetOn and Release=SetOff triggers for button {buttonText}. Continue?", 
            "Quick Hold/Release Setup", 
            MessageBoxButton.YesNo, 
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        // The number is checked only after the user confirms. It rejects non-numeric input, 0 and
        // negatives; for example, "3" becomes ButtonIndex 2.
        if (!int.TryParse(buttonText, out var buttonNum) || buttonNum < 1)
        {
            MessageBox.Show(this, "Please enter a valid button number (1 or higher).", 
                "Invalid Button", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var device = _devices.First();

        // Both triggers share the device and the 0-based index, and differ only in Action and
        // PressType.
        var holdTrigger = new FlagTrigger
        {
            Type = TriggerType.Hardware,
            Action = "SetOn",
            DeviceId = device.Id,
            ButtonIndex = buttonNum - 1,
            PressType = "Hold"
        };

        var releaseTrigger = new FlagTrigger
        {
            Type = TriggerType.Hardware,
            Action = "SetOff",
            DeviceId = device.Id,
            ButtonIndex = buttonNum - 1,
            PressType = "Release"
        };

        _triggers.Add(new TriggerViewModel(holdTrigger, _devices));
        _triggers.Add(new TriggerViewModel(releaseTrigger, _devices));
        LstTriggers.Items.Refresh();
    }

    /// <summary>
    /// Same flow as the hold/release setup, but the ON trigger uses PressType "SinglePress".
    /// </summary>
    private void BtnQuickPressRelease_Click(object sender, RoutedEventArgs e)
    {
        if (_devices.Count == 0)
        {
            MessageBox.Show(this, "No devices available. Please configure a device first.", 
                "No Devices", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var buttonText = TxtButtonIndex?.Text ?? "1";
        var result = MessageBox.Show(this, 
            $"This will create SinglePress=SetOn and Release=SetOff triggers for button {buttonText}.\n\n" +
            "Flag will turn ON on any press, OFF on any release. Continue?", 
            "Quick Press/Release Setup", 
            MessageBoxButton.YesNo, 
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        if (!int.TryParse(buttonText, out var buttonNum) || buttonNum < 1)
        {
            MessageBox.Show(this, "Please enter a valid button number (1 or higher).", 
                "Invalid Button", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var device = _devices.First();

        var pressTrigger = new FlagTrigger
        {
            Type = TriggerType.Hardware,
            Action = "SetOn",
            DeviceId = device.Id,
            ButtonIndex = buttonNum - 1,
            PressType = "SinglePress"
        };

        var releaseTrigger = new FlagTrigger
        {
            Type = TriggerType.Hardware,
            Action = "SetOff",
            DeviceId = device.Id,
            ButtonIndex = buttonNum - 1,
            PressType = "Release"
        };

        // The two new triggers are appended after any existing ones. Earlier triggers for the same
        // button are not removed.
        _triggers.Add(new TriggerViewModel(pressTrigger, _devices));
        _triggers.Add(new TriggerViewModel(releaseTrigger, _devices));
        LstTriggers.Items.Refresh();
    }

    private void LstTriggers_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Each row's button carries its TriggerViewModel in Tag. A non-view-model Tag is ignored.
    /// </summary>
    private void BtnEditTrigger_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var vm = ((Button)sender).Tag as TriggerViewModel;
            if (vm == null) return;

            var dlg = new TriggerEditDialog(vm.Trigger)
            {
                Owner = this
            };

            if (dlg.ShowDialog() == true && dlg.ResultTrigger != null)
            {
                // The description is a cached string, so it must be rebuilt after Trigger is
                // replaced or the row would show the old text.
                vm.Trigger = dlg.ResultTrigger;
                vm.UpdateDescription(_devices);
                LstTriggers.Items.Refresh();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to edit trigger:\n\n{ex.Message}", 
                "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnDeleteTrigger_Click(object sender, RoutedEventArgs e)
    {
        var vm = ((Button)sender).Tag as TriggerViewModel;
        if (vm == null) return;

        var result = MessageBox.Show(this, $"Delete trigger: {vm.Description}?", 
            "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // Removes the trigger by reference, so only this row goes even if another trigger has
            // equal settings.
            _triggers.Remove(vm);
            LstTriggers.Items.Refresh();
        }
    }

    /// <summary>
    /// Pairs a device id with the name shown in CmbDevice and in trigger descriptions.
    /// </summary>
    private class DeviceInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Wraps a FlagTrigger with a display string. Setting Trigger does not refresh Description;
    /// callers must call UpdateDescription.
    /// </summary>
    private class TriggerViewModel
    {
        public FlagTrigger Trigger { get; set; }
        public string Description { get; set; } = "";

        public TriggerViewModel(FlagTrigger trigger, List<DeviceInfo> devices)
        {
            Trigger = trigger;
            UpdateDescription(devices);
        }

        public void UpdateDescription(List<DeviceInfo> devices)
        {
            var action = Trigger.Action;
            
            if (Trigger.Type == TriggerType.Hardware)
            {
                // A null DeviceId or an id missing from _devices shows "Unknown Device".
                var device = devices.FirstOrDefault(d => d.Id == Trigger.DeviceId)?.Name ?? "Unknown Device";
                
                // Truncate long device names
                if (device.Length > 25)
                {
                    device = device.Substring(0, 22) + "...";
                }
                
                // ButtonIndex is 0-based, so index 4 shows as Btn5, and a null index shows as
                // Btn1.
                var buttonNum = (Trigger.ButtonIndex ?? 0) + 1;
                Description = $"{action}: {device} Btn{buttonNum} {Trigger.PressType}";
            }
            else if (Trigger.Type == TriggerType.LVar)
            {
                // Trigger types other than these three leave Description unchanged, which is empty
                // for a newly built view model.
                Description = $"{action}: L:{Trigger.VariableName} {Trigger.Operator} {Trigger.Value}";
            }
            else if (Trigger.Type == TriggerType.SimVar)
            {
                Description = $"{action}: A:{Trigger.VariableName} {Trigger.Operator} {Trigger.Value}";
            }
        }
    }
}
