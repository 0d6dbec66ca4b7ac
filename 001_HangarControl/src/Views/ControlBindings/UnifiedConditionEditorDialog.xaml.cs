/*
 * Edits one binding condition and exposes it to the caller as ResultVariable, ResultOperator and
 * ResultValue. The constructor first prunes simulator-specific condition types, then fills the
 * device list, parses any existing condition string back into the controls, and finally shows the
 * matching panel and keyboard mode. The selected condition type decides which panel is visible and
 * how BtnOK_Click encodes the result: BUTTON:deviceId:index:state, FLAG:name:state, or an HC:, L:
 * or A: prefixed variable with an operator and a numeric value. Button indices are shown one-based
 * but stored zero-based, while keyboard keys are stored as raw key codes kept in _keyboardVk.
 */
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.Keyboard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Unified dialog for editing trigger/disable conditions.
    /// Supports variable conditions (L:Var, A:Var, HC Variable), Button State, and Flag.
    /// </summary>
    public partial class UnifiedConditionEditorDialog : Window
    {
        /// <summary>
        /// Devices offered in CmbDevice. LoadExistingCondition also searches this list by Guid for
        /// BUTTON conditions, so it must be filled before that method runs.
        /// </summary>
        private readonly List<DeviceInfo> _devices = new();
        /// <summary>
        /// Device the caller is editing for; it is preselected in CmbDevice when it appears in
        /// _devices.
        /// </summary>
        private readonly Guid _currentDeviceId;

        /// <summary>
        /// The caller reads these after a true DialogResult. For button and flag conditions,
        /// BtnOK_Click always sets the operator to == and the value to 1.
        /// </summary>
        public string ResultVariable { get; private set; } = "";
        public string ResultOperator { get; private set; } = "==";
        public string ResultValue { get; private set; } = "0";

        /// <summary>
        /// Key code of the picked keyboard key. -1 means none, and ApplyKeyboardMode and
        /// BtnOK_Click treat any value of 0 or below as no key.
        /// </summary>
        private int _keyboardVk = -1;
        /// <summary>
        /// Flag name from a loaded FLAG: condition. LoadFlags appends it to the list when the flag
        /// service no longer reports it, so the stored name stays selectable.
        /// </summary>
        private string? _missingFlagName;
        /// <summary>
        /// Original tooltip of TxtButtonIndex, captured once so it can be restored when the user
        /// switches back from a keyboard device.
        /// </summary>
        private object? _buttonIndexDefaultToolTip;
        private bool _buttonIndexToolTipCaptured;

        public UnifiedConditionEditorDialog(Guid currentDeviceId, string? existingVariable = null, string? existingOperator = null, string? existingValue = null)
        {
            InitializeComponent();
            _currentDeviceId = currentDeviceId;

            // Pruning must run before LoadExistingCondition, because SelectConditionTypeByTag
            // re-inserts an L:Var or A:Var entry only when that entry is missing.
            PruneConditionTypesForActiveSimulator();
            // Devices are loaded before the existing condition is parsed so that a BUTTON: device
            // Guid can be matched.
            LoadDevices();

            // Load existing condition if editing
            if (!string.IsNullOrWhiteSpace(existingVariable))
            {
                LoadExistingCondition(existingVariable, existingOperator, existingValue);
            }

            // Runs after loading so the visible panel matches the type chosen by
            // LoadExistingCondition; ApplyKeyboardMode then shows a key label instead of a number
            // for keyboard devices.
            UpdatePanelVisibility();
            ApplyKeyboardMode();
        }

        /// <summary>
        /// Removes the L:Var and A:Var condition types when X-Plane is the active simulator.
        ///
        /// If an existing condition uses a removed type, SelectConditionTypeByTag adds a
        /// temporary entry for it so the user can still see and edit its variable.
        /// </summary>
        private void PruneConditionTypesForActiveSimulator()
        {
            try
            {
                // Returns early when the X-Plane check is false. That is also the result when no
                // gate type is found, so both variable types stay listed.
                if (!IsXPlaneEnabledRuntime()) return;
                if (CmbConditionType == null) return;

                // Items are collected first and removed afterwards, because removing from Items
                // while enumerating it would throw.
                var toRemove = new List<object>();
                foreach (var it in CmbConditionType.Items)
                {
                    if (it is ComboBoxItem cbi)
                    {
                        var tag = cbi.Tag?.ToString();
                        if (tag == "LVar" || tag == "SimVar")   // A:Var
                            toRemove.Add(it);
                    }
                }
                foreach (var r in toRemove)
                    CmbConditionType.Items.Remove(r);

                // Ensure a sensible selection remains (default to first item).
                var sel = CmbConditionType.SelectedItem as ComboBoxItem;
                // If the current selection was one of the removed entries, or nothing is selected,
                // the first remaining type is selected instead.
                if (sel != null)
                {
                    var selTag = sel.Tag?.ToString();
                    if (selTag == "LVar" || selTag == "SimVar")
                        CmbConditionType.SelectedIndex = 0;
                }
                else if (CmbConditionType.Items.Count > 0)
                {
                    CmbConditionType.SelectedIndex = 0;
                }

                // UpdatePanelVisibility returns early while the panels are still null, so calling
                // it here during construction has no effect until they exist.
                UpdatePanelVisibility();
            }
            catch (Exception ex)
            {
                // Failures are only traced, and the combo keeps whatever items were left.
                HcLog.Trace(nameof(UnifiedConditionEditorDialog), $"[UnifiedConditionEditor] Failed to prune condition types: {ex.Message}");
            }
        }

        /// <summary>Reflection-safe read of ServiceGate.IsXPlaneEnabled</summary>
        private static bool IsXPlaneEnabledRuntime()
        {
            try
            {
                // The gate is found by type name alone across every loaded assembly. The first
                // type named ServiceGate, in any namespace, that has a public static bool
                // IsXPlaneEnabled decides the result.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type? gate = null;
                    // Assemblies whose types cannot be enumerated are skipped rather than ending
                    // the search.
                    try { gate = a.GetTypes().FirstOrDefault(x => x.Name == "ServiceGate"); } catch { continue; }
                    if (gate == null) continue;
                    var p = gate.GetProperty("IsXPlaneEnabled",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    // A missing property or a non-bool property falls through to the next
                    // assembly.
                    if (p != null && p.PropertyType == typeof(bool))
                    {
                        var v = p.GetValue(null);
                        if (v is bool b) return b;
                    }
                }
            }
            catch { }
            return false; // default: show LVar/SimVar
        }

        private void LoadDevices()
        {
            try
            {
                // Prefer the active profile devices so keyboard/custom devices are discoverable from this dialog.
                var profileStore = new Services.ProfileStore();
                // With an active profile, devices come from the cached profile configuration.
                // Otherwise only DirectInput hardware is listed, and no entry is marked as a
                // keyboard.
                var activeProfile = profileStore.GetActiveProfile();

                if (activeProfile != null)
                {
                    // Load from active profile (includes virtual devices like keyboard)
                    var dbDevices = Services.Caching.DeviceConfigCache.Instance.GetDevices(activeProfile.Id);
                    // Only active devices are offered. The shown name prefers FriendlyName and
                    // falls back to DisplayName, while keyboard detection always uses DisplayName.
                    foreach (var dbDevice in dbDevices.Where(d => d.IsActive))
                    {
                        _devices.Add(new DeviceInfo
                        {
                            Id = dbDevice.Id,
                            Name = dbDevice.FriendlyName ?? dbDevice.DisplayName,
                            IsKeyboard = KeyboardConditionHelper.IsKeyboardName(dbDevice.DisplayName)
                        });
                    }
                }
                else
                {
                    // Fallback: no profile, use hardware devices only
                    using var enumerator = new DirectInputEnumerator();
                    var hardwareDevices = enumerator.Enumerate();
                    foreach (var device in hardwareDevices)
                    {
                        _devices.Add(new DeviceInfo
                        {
                            Id = device.InstanceGuid,
                            Name = device.DisplayName
                        });
                    }
                }

                // If an exception occurs before this line, the combo is never bound to _devices;
                // the error is only traced.
                CmbDevice.ItemsSource = _devices;

                // Select current device if found
                var currentDevice = _devices.FirstOrDefault(d => d.Id == _currentDeviceId);
                // Falls back to the first device when the caller's device is not in the list, for
                // example because it is inactive.
                if (currentDevice != null)
                {
                    CmbDevice.SelectedItem = currentDevice;
                }
                else if (_devices.Count > 0)
                {
                    CmbDevice.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(UnifiedConditionEditorDialog), $"[UnifiedConditionEditor] Failed to load devices: {ex.Message}");
            }
        }

        /// <summary>
        /// Selects the condition type combo entry whose Tag matches. As a safety net, if the
        /// expected entry is missing (e.g. removed for X-Plane) we insert a temporary entry
        /// so the user can still see & edit the condition rather than silently saving it
        /// as another type.
        /// </summary>
        private void SelectConditionTypeByTag(string? tag)
        {
            if (CmbConditionType == null) return;

            // Try to find it first.
            for (int i = 0; i < CmbConditionType.Items.Count; i++)
            {
                // Tags are compared as exact text, so the tag passed in must match the item's Tag
                // string character for character.
                if ((CmbConditionType.Items[i] as ComboBoxItem)?.Tag?.ToString() == tag)
                {
                    CmbConditionType.SelectedIndex = i;
                    return;
                }
            }

            // Missing — inject a temp entry with a clear label so the stored condition is preserved.
            var label = tag switch
            {
                "LVar"    => "L:Var (Local Variable, or B: in front for a B:Var)",
                "SimVar"  => "A:Var (Aircraft SimVar)",
                _         => null
            };
            // Only LVar and SimVar get a temporary entry; any other missing tag leaves the current
            // selection unchanged.
            if (label == null) return;

            var item = new ComboBoxItem { Content = label, Tag = tag };
            // Insert near the front: L:Var first, A:Var after it.
            int insertAt = (tag == "LVar") ? 0 : Math.Min(1, CmbConditionType.Items.Count);
            CmbConditionType.Items.Insert(insertAt, item);
            CmbConditionType.SelectedItem = item;
        }

        private void LoadExistingCondition(string variable, string? op, string? value)
        {
            // The prefix decides the type. BUTTON:, FLAG:, A: and HC: are checked in that order,
            // and any other string, with or without an L: prefix, is read as an L:Var.
            if (variable.StartsWith("BUTTON:", StringComparison.OrdinalIgnoreCase))
            {
                SelectConditionTypeByTag("ButtonState");

                // BUTTON:deviceId:buttonIndex:state
                var parts = variable.Split(':');
                // If the second part is not a Guid, the older BUTTON:index:state layout is tried
                // below.
                if (parts.Length >= 4 && Guid.TryParse(parts[1], out var deviceId))
                {
                    var device = _devices.FirstOrDefault(d => d.Id == deviceId);
                    // A Guid not found in _devices leaves the device selection unchanged. Because
                    // device is then null, the index is shown as a one-based number.
                    if (device != null)
                    {
                        CmbDevice.SelectedItem = device;
                    }

                    if (int.TryParse(parts[2], out var buttonIdx))
                    {
                        if (device?.IsKeyboard == true)
                        {
                            _keyboardVk = buttonIdx;
                            TxtButtonIndex.Text = KeyboardConditionHelper.GetKeyLabel(buttonIdx);
                        }
                        else
                        {
                            TxtButtonIndex.Text = (buttonIdx + 1).ToString();
                        }
                    }

                    if (parts.Length >= 4)
                    {
                        // Any state other than NotHeld, compared case-insensitively, maps to index
                        // 0.
                        CmbButtonState.SelectedIndex = parts[3].Equals("NotHeld", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    }
                }
                else if (parts.Length >= 2 && int.TryParse(parts[1], out var legacyButtonIdx))
                {
                    // Old format BUTTON:index:state
                    TxtButtonIndex.Text = (legacyButtonIdx + 1).ToString();
                    // Legacy conditions carry no device, so the device chosen by LoadDevices stays
                    // selected and is written into the new format on save.
                    if (parts.Length >= 3)
                    {
                        CmbButtonState.SelectedIndex = parts[2].Equals("NotHeld", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    }
                }
            }
            else if (variable.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
            {
                SelectConditionTypeByTag("Flag");

                var parts = variable.Split(':');
                if (parts.Length >= 2)
                {
                    // Recorded before LoadFlags so that a flag that no longer exists is still
                    // appended and can be matched below.
                    _missingFlagName = parts[1];
                    LoadFlags();
                    var flagName = parts[1];
                    // Case-insensitive match; if nothing matches, the selection made by LoadFlags
                    // stands.
                    for (int i = 0; i < CmbFlag.Items.Count; i++)
                    {
                        if ((CmbFlag.Items[i] as FlagItem)?.Name?.Equals(flagName, StringComparison.OrdinalIgnoreCase) == true)
                        {
                            CmbFlag.SelectedIndex = i;
                            break;
                        }
                    }
                }
                if (parts.Length >= 3)
                {
                    // Clear maps to index 1; anything else, including Set, maps to index 0.
                    CmbFlagState.SelectedIndex = parts[2].Equals("Clear", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                }
            }
            else if (variable.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
            {
                SelectConditionTypeByTag("SimVar");
                // Substring(2) drops the A: prefix, and BtnOK_Click adds it back from the selected
                // type.
                TxtVariableName.Text = variable.Substring(2);

                if (!string.IsNullOrWhiteSpace(op))
                {
                    // An operator with no matching Tag leaves the operator combo's current
                    // selection in place.
                    for (int i = 0; i < CmbOperator.Items.Count; i++)
                    {
                        if ((CmbOperator.Items[i] as ComboBoxItem)?.Tag?.ToString() == op)
                        {
                            CmbOperator.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // A missing value is shown as 0.
                TxtValue.Text = value ?? "0";
            }
            else if (variable.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
            {
                // HC Variable

                // Select the HcVar item
                for (int i = 0; i < CmbConditionType.Items.Count; i++)
                {
                    // HC: selects the HcVar entry directly. Unlike SelectConditionTypeByTag, this
                    // adds no temporary entry when HcVar is absent.
                    if ((CmbConditionType.Items[i] as ComboBoxItem)?.Tag?.ToString() == "HcVar")
                    { CmbConditionType.SelectedIndex = i; break; }
                }

                // Substring(3) drops HC:, and the trimmed name is later used to look up enum
                // entries.
                TxtVariableName.Text = variable.Substring(3);

                if (!string.IsNullOrWhiteSpace(op))
                {
                    for (int i = 0; i < CmbOperator.Items.Count; i++)
                    {
                        if ((CmbOperator.Items[i] as ComboBoxItem)?.Tag?.ToString() == op)
                        { CmbOperator.SelectedIndex = i; break; }
                    }
                }

                // Set before ApplyHcEnumDropdown runs, because that method reads this text to
                // preselect the matching enum entry.
                TxtValue.Text = value ?? "0";

                // Show dropdown if enum entries exist
                ApplyHcEnumDropdown(variable.Substring(3).Trim());
            }
            else
            {
                // L:Var
                SelectConditionTypeByTag("LVar");
                // Example: L:MyVar and MyVar both load as MyVar. A name such as B:Foo stays B:Foo
                // in the box and is saved as L:B:Foo.
                var varName = variable.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? variable.Substring(2) : variable;
                TxtVariableName.Text = varName;

                if (!string.IsNullOrWhiteSpace(op))
                {
                    for (int i = 0; i < CmbOperator.Items.Count; i++)
                    {
                        if ((CmbOperator.Items[i] as ComboBoxItem)?.Tag?.ToString() == op)
                        {
                            CmbOperator.SelectedIndex = i;
                            break;
                        }
                    }
                }

                TxtValue.Text = value ?? "0";
            }
        }

        private void CmbConditionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePanelVisibility();
        }

        private void UpdatePanelVisibility()
        {
            // Called from constructor and early event handlers — panels may not be initialized yet.
            if(CmbConditionType == null) return;
            if(PanelVariable == null || PanelButtonState == null || PanelFlag == null) return;

            var selected = CmbConditionType.SelectedItem as ComboBoxItem;
            var type = selected?.Tag?.ToString();

            // The variable panel is shown for every type except ButtonState and Flag. HcVar is
            // hidden here and re-shown just below, so LVar, SimVar and an unknown or null tag all
            // use this panel.
            PanelVariable.Visibility = (type == "ButtonState" || type == "Flag" || type == "HcVar")
                ? Visibility.Collapsed : Visibility.Visible;
            PanelButtonState.Visibility = type == "ButtonState" ? Visibility.Visible : Visibility.Collapsed;
            PanelFlag.Visibility = type == "Flag" ? Visibility.Visible : Visibility.Collapsed;

            // HC variables use the variable panel too
            if(type == "HcVar")
            {
                PanelVariable.Visibility = Visibility.Visible;
            }
            else
            {
                // Hide enum dropdown if present
                var parent = TxtValue?.Parent as Panel;
                // Switching away from HcVar removes the injected enum combo and shows TxtValue
                // again, since only HC variables carry enum entries.
                if(parent != null)
                {
                    var existing = parent.Children.OfType<ComboBox>()
                        .FirstOrDefault(c => c.Name == "CmbHcEnumValue");
                    if(existing != null)
                    { parent.Children.Remove(existing); if(TxtValue != null) TxtValue.Visibility = Visibility.Visible; }
                }
            }

            if (type == "Flag")
            {
                // Flags are reloaded each time the Flag type is shown so that newly created flags
                // appear; LoadFlags keeps the current choice by name.
                LoadFlags();
            }
        }

        private void LoadFlags()
        {
            try
            {
                // Preserve currently selected flag (might be a temp entry)
                string? preserved = (CmbFlag.SelectedItem as FlagItem)?.Name;

                // The combo is rebuilt from scratch from the runtime list on every call.
                var flags = FlagRuntimeService.Instance.GetAllFlagNames();
                CmbFlag.Items.Clear();
                foreach (var name in flags)
                    CmbFlag.Items.Add(new FlagItem { Name = name });
                // A stored flag name missing from the runtime list is appended so the condition
                // being edited is not lost.
                if (!string.IsNullOrEmpty(_missingFlagName) &&
                    !flags.Any(n => string.Equals(n, _missingFlagName, StringComparison.OrdinalIgnoreCase)))
                    CmbFlag.Items.Add(new FlagItem { Name = _missingFlagName });

                // Match preserved name exactly first, then case-insensitively
                int found = -1;
                // Example: with flags Gear and GEAR, a preserved GEAR stays on GEAR rather than on
                // the first case-insensitive hit.
                if (!string.IsNullOrEmpty(preserved))
                {
                    for (int i = 0; i < CmbFlag.Items.Count && found < 0; i++)
                    {
                        var fi = CmbFlag.Items[i] as FlagItem;
                        if (fi != null && string.Equals(fi.Name, preserved, StringComparison.Ordinal))
                            found = i;
                    }
                    for (int i = 0; i < CmbFlag.Items.Count && found < 0; i++)
                    {
                        var fi = CmbFlag.Items[i] as FlagItem;
                        if (fi != null && string.Equals(fi.Name, preserved, StringComparison.OrdinalIgnoreCase))
                            found = i;
                    }
                }

                // With no preserved match, the first flag is selected. An empty list leaves
                // nothing selected, and BtnOK_Click then asks for a flag.
                if (found >= 0)
                    CmbFlag.SelectedIndex = found;
                else if (CmbFlag.Items.Count > 0)
                    CmbFlag.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Errors are only traced, and the combo may be left cleared or partly filled.
                HcLog.Trace(nameof(UnifiedConditionEditorDialog), $"[UnifiedConditionEditor] Failed to load flags: {ex.Message}");
            }
        }

        private void CmbDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyKeyboardMode();
        }

        private void ApplyKeyboardMode()
        {
            // Also runs from the constructor, where the text box may not exist yet.
            if (TxtButtonIndex == null) return;

            // Captured on the first call, before keyboard mode can replace the tooltip.
            if (!_buttonIndexToolTipCaptured)
            {
                _buttonIndexDefaultToolTip = TxtButtonIndex.ToolTip;
                _buttonIndexToolTipCaptured = true;
            }

            var dev = CmbDevice.SelectedItem as DeviceInfo;
            bool isKeyboard = dev?.IsKeyboard == true;

            // Keyboard keys are picked rather than typed, so the box becomes read-only and only
            // shows a key label.
            TxtButtonIndex.IsReadOnly = isKeyboard;
            TxtButtonIndex.ToolTip = isKeyboard
                ? "Click Pick and press the key you want."
                : _buttonIndexDefaultToolTip;

            if (isKeyboard)
            {
                // A key code of 0 or below shows an empty box.
                TxtButtonIndex.Text = _keyboardVk > 0 ? KeyboardConditionHelper.GetKeyLabel(_keyboardVk) : "";
            }
            else if (_keyboardVk > 0)
            {
                // Leaving a keyboard device with a picked key discards that key and resets the box
                // to 0. With no key picked, the text is left as it is.
                _keyboardVk = -1;
                TxtButtonIndex.Text = "0";
            }
        }

        private void BtnBrowseVariable_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedType = (CmbConditionType.SelectedItem as ComboBoxItem)?.Tag?.ToString();

                if (selectedType == "HcVar")
                {
                    var hcNames = HcVariableRuntime.Instance.GetAllNames();
                    // With no HC variables there is nothing to pick, so the user is pointed to the
                    // manager instead.
                    if (hcNames.Count == 0)
                    {
                        MessageBox.Show(this,
                            "No HC Variables defined yet.\n\nOpen the HC Variable Manager to create some.",
                            "No Variables", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    var hcPicker = new HcVariablePickerDialog(hcNames, TxtVariableName.Text)
                    {
                        Owner = this
                    };
                    // A cancelled picker or a blank choice leaves the name unchanged.
                    if (hcPicker.ShowDialog() == true && !string.IsNullOrWhiteSpace(hcPicker.SelectedName))
                    {
                        TxtVariableName.Text = hcPicker.SelectedName;
                        // If the variable has enum labels, show a dropdown
                        ApplyHcEnumDropdown(hcPicker.SelectedName);
                    }
                    return;
                }

                // Every type other than LVar, including SimVar, browses aircraft variables.
                var variableType = selectedType == "LVar" ? "LVAR" : "AVAR";

                var dialog = new SimVarPickerDialog(TxtVariableName.Text, variableType)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedVariable))
                {
                    // Strip the L:/A: prefix so the textbox shows the bare variable name
                    string varName = dialog.SelectedVariable;
                    // Only a leading L: or A: is removed, and BtnOK_Click re-adds the prefix of
                    // the selected type. For example, L:Foo becomes Foo and is saved again as
                    // L:Foo.
                    if (varName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                        varName = varName.Substring(2);
                    else if (varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                        varName = varName.Substring(2);

                    TxtVariableName.Text = varName;
                }
            }
            catch (Exception ex)
            {
                // Picker failures are shown to the user and leave the fields untouched.
                MessageBox.Show(this,
                    $"Failed to open variable picker:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnPickButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var device = CmbDevice.SelectedItem as DeviceInfo;
                // A device is required because the picker is created for that device's Guid.
                if (device == null)
                {
                    MessageBox.Show(this,
                        "Please select a device first.",
                        "No Device Selected",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var dialog = new ButtonPickerDialog(device.Id)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true)
                {
                    // The device and the picker must both report keyboard for the index to be kept
                    // as a raw key code; ApplyKeyboardMode then shows its label.
                    if (device.IsKeyboard && dialog.SelectedIsKeyboard)
                    {
                        _keyboardVk = dialog.SelectedButtonIndex;
                    }
                    else
                    {
                        _keyboardVk = -1;
                        // Picker indices are zero-based, so 0 is shown as 1.
                        TxtButtonIndex.Text = (dialog.SelectedButtonIndex + 1).ToString();
                    }
                    // Refreshes the read-only state and text so the box matches what was just
                    // stored.
                    ApplyKeyboardMode();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Failed to open button picker:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnManageFlags_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new FlagManagerDialog
                {
                    Owner = this
                };
                // The dialog is modal. Flags are reloaded afterwards whatever its result, keeping
                // the current selection by name when it still exists.
                dialog.ShowDialog();

                // Reload flags after management
                LoadFlags();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Failed to open flag manager:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            // The selected type decides the encoding. Any validation failure shows a message and
            // returns without closing.
            var selectedType = (CmbConditionType.SelectedItem as ComboBoxItem)?.Tag?.ToString();

            if (selectedType == "ButtonState")
            {
                // Button State condition
                var device = CmbDevice.SelectedItem as DeviceInfo;
                if (device == null)
                {
                    MessageBox.Show(this,
                        "Please select a device.",
                        "No Device Selected",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                int buttonIndexToSave;
                // Keyboard devices save the raw key code; other devices convert the one-based text
                // back to zero-based.
                if (device.IsKeyboard)
                {
                    // A key code of 0 or below means no key was picked.
                    if (_keyboardVk <= 0)
                    {
                        MessageBox.Show(this,
                            "Click Pick and press the key you want to use.",
                            "No Key Selected",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                    buttonIndexToSave = _keyboardVk;
                }
                else
                {
                    // Example: text 3 saves index 2, while 0, negative numbers and non-numbers are
                    // rejected.
                    if (!int.TryParse(TxtButtonIndex.Text, out int buttonIndexUser) || buttonIndexUser < 1)
                    {
                        MessageBox.Show(this,
                            "Please enter a valid button number (1 or greater).",
                            "Invalid Button Number",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                    buttonIndexToSave = buttonIndexUser - 1;
                }

                // Without a selected state, the condition defaults to Held.
                var stateType = (CmbButtonState.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Held";

                // Format: BUTTON:deviceId:buttonIndex:state
                ResultVariable = $"BUTTON:{device.Id}:{buttonIndexToSave}:{stateType}";
                // Button and flag conditions encode everything in the variable string, so the
                // operator and value are fixed.
                ResultOperator = "==";
                ResultValue = "1";
            }
            else if (selectedType == "Flag")
            {
                // Flag condition
                var flag = CmbFlag.SelectedItem as FlagItem;
                if (flag == null || string.IsNullOrWhiteSpace(flag.Name))
                {
                    MessageBox.Show(this,
                        "Please select a flag.",
                        "Flag Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Defaults to Set. For example, flag Gear with state tag Clear becomes
                // FLAG:Gear:Clear.
                var stateType = (CmbFlagState.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Set";

                // Format: FLAG:flagName:state
                ResultVariable = $"FLAG:{flag.Name}:{stateType}";
                ResultOperator = "==";
                ResultValue = "1";
            }
            else
            {
                // Variable condition (HC / Local / Aircraft)
                if (string.IsNullOrWhiteSpace(TxtVariableName.Text))
                {
                    MessageBox.Show(this,
                        "Please enter a variable name.",
                        "Variable Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // HcVar gives HC:, LVar gives L:, and every other type, including SimVar, gives
                // A:. For example, LVar with name MyVar saves L:MyVar.
                var prefix = selectedType switch
                {
                    "HcVar"  => "HC:",
                    "LVar"   => "L:",
                    _        => "A:"
                };
                ResultVariable = prefix + TxtVariableName.Text.Trim();

                // Falls back to == when no operator is selected.
                ResultOperator = (CmbOperator.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "==";
                ResultValue = TxtValue.Text.Trim();

                // Parsing uses the current culture and only checks validity; the trimmed text is
                // kept as entered. ResultVariable and ResultOperator are already assigned, so a
                // rejected value leaves them updated while the dialog stays open.
                if (!double.TryParse(ResultValue, out _))
                {
                    MessageBox.Show(this,
                        "Please enter a valid numeric value.",
                        "Invalid Value",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            // A true DialogResult tells the caller to read the Result properties.
            DialogResult = true;
            Close();
        }

        // Replaces TxtValue with a dropdown when the selected HC variable has enum entries
        private void ApplyHcEnumDropdown(string? variableName)
        {
            // Entries pair numeric values with labels. A null or empty list takes the else branch,
            // which shows the plain text box again.
            var entries = HangarControl.Services.ControlBindings.HcVariableRuntime.Instance.GetEnumEntries(variableName);

            if (entries != null && entries.Count > 0)
            {
                // Hide text box, show combo
                TxtValue.Visibility = Visibility.Collapsed;

                var parent = TxtValue.Parent as Panel;
                if(parent == null) return;

                // Remove any previously-injected enum combo
                var existing = parent.Children.OfType<ComboBox>()
                    .FirstOrDefault(c => c.Name == "CmbHcEnumValue");
                // Any earlier combo is removed first so repeated picks never leave two combos in
                // the panel.
                if(existing != null) parent.Children.Remove(existing);

                // The combo copies TxtValue's appearance and is found later by the name
                // CmbHcEnumValue.
                var cmb = new ComboBox
                {
                    Name       = "CmbHcEnumValue",
                    Background = TxtValue.Background,
                    Foreground = TxtValue.Foreground,
                    BorderBrush = TxtValue.BorderBrush,
                    Margin     = TxtValue.Margin,
                    MinWidth   = 120
                };

                foreach(var e in entries)
                    cmb.Items.Add(new ComboBoxItem { Content = $"{e.Label}  ({e.Value})", Tag = e.Value.ToString() });

                // Restore previously selected value
                if(double.TryParse(TxtValue.Text, out double cur))
                {
                    // Matches the current numeric value within 0.001; for example, TxtValue 2 with
                    // entries 0, 1 and 2 selects the third. With no match, the first entry is
                    // chosen below and its value overwrites TxtValue.
                    for(int i=0; i<entries.Count; i++)
                        if(Math.Abs(entries[i].Value - cur) < 0.001)
                        { cmb.SelectedIndex = i; break; }
                }
                if(cmb.SelectedIndex < 0 && cmb.Items.Count > 0) cmb.SelectedIndex = 0;

                // Sync back to TxtValue on change
                cmb.SelectionChanged += (_, __) =>
                {
                    // TxtValue stays hidden but is still the value BtnOK_Click reads, so each
                    // selection is copied into it.
                    if(cmb.SelectedItem is ComboBoxItem sel)
                        TxtValue.Text = sel.Tag?.ToString() ?? "0";
                };

                // Push initial selection into TxtValue
                if(cmb.SelectedItem is ComboBoxItem start)
                    TxtValue.Text = start.Tag?.ToString() ?? "0";

                // Insert after TxtValue in the parent panel
                int idx = parent.Children.IndexOf(TxtValue);
                // Inserted right after TxtValue so the combo takes that position in the panel
                // layout.
                parent.Children.Insert(idx + 1, cmb);
            }
            else
            {
                // Restore plain text box
                TxtValue.Visibility = Visibility.Visible;
                // Variables without enum entries show the text box again and drop any injected
                // combo.
                var parent = TxtValue.Parent as Panel;
                if(parent != null)
                {
                    var existing = parent.Children.OfType<ComboBox>()
                        .FirstOrDefault(c => c.Name == "CmbHcEnumValue");
                    if(existing != null) parent.Children.Remove(existing);
                }
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The Result properties keep their defaults or earlier values, and the caller sees a
            // false DialogResult.
            DialogResult = false;
            Close();
        }

        // ───────────────────────── Number-only input handlers ─────────────────────────

        private void NumberBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only the newly typed text is checked, so digits, dots and minus signs are allowed in
            // any order and count; BtnOK_Click does the real numeric check.
            var regex = new Regex(@"^[0-9.\-]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void IntBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Allows only digits in each typed chunk, so no sign or decimal point can be entered.
            var regex = new Regex(@"^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        // ───────────────────────── Inner classes ─────────────────────────

        private class DeviceInfo
        {
            /// <summary>
            /// Id is either the profile device Id or the DirectInput instance Guid, depending on
            /// which source LoadDevices used. IsKeyboard switches the button box into key-picking
            /// mode.
            /// </summary>
            public Guid Id { get; set; }
            public string Name { get; set; } = "";
            public bool IsKeyboard { get; set; }
        }

        private class FlagItem
        {
            /// <summary>
            /// Matched case-insensitively when a condition is loaded, and written as-is into
            /// FLAG:name:state on save.
            /// </summary>
            public string Name { get; set; } = "";
        }
    }
}
