/*
 * Modal WPF dialog that edits one conditional operation: a condition (Flag, LVar, SimVar, HcVar or
 * ButtonState) plus one action to run when it is true and another when it is false. The
 * constructor fills the device and flag lists, then copies any existing operation into the
 * controls, then syncs which panels are visible. Each action side has its own controls, but both
 * share the load and build helpers, which pick the matching control set through an isTrue
 * argument. On OK the controls are read into a new ConditionalOperationVm, and ResultOperation is
 * set only when every part passes validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.SimConnect;
using HangarControl.Views.XPlane;

namespace HangarControl.Views.ControlBindings
{
    public partial class ConditionalActionEditDialog : Window
    {
        /// <summary>
        /// Set once by the constructor; it is Guid.Empty when the constructor without a device id
        /// is used.
        /// </summary>
        private readonly Guid _deviceId;
        /// <summary>
        /// Used to load the flag list into CmbFlag and to save flags made through
        /// BtnCreateFlag_Click.
        /// </summary>
        private readonly FlagStore _flagStore = new();
        /// <summary>
        /// Backs CmbConditionDevice by reference and is searched by LoadExisting to reselect a
        /// stored ButtonDeviceId, so it must be filled before LoadExisting runs.
        /// </summary>
        private readonly List<DeviceInfo> _devices = new();
        // Preserved min/max from loaded action — cleared if the HC variable name is manually changed
        private string? _loadedHcMinTrue, _loadedHcMaxTrue;
        private string? _loadedHcMinFalse, _loadedHcMaxFalse;
        /// <summary>
        /// Trimmed action names recorded by LoadActionConfig. BuildActionConfig compares them
        /// case-insensitively against the current name to decide whether the loaded min and max
        /// still apply, since no control on the dialog shows those two values.
        /// </summary>
        private string? _loadedHcNameTrue, _loadedHcNameFalse;

        /// <summary>
        /// Null until BtnOK_Click validates every part; callers should read it only after
        /// ShowDialog returns true.
        /// </summary>
        public ConditionalOperationVm? ResultOperation { get; private set; }

        /// <summary>
        /// The order matters here. Devices and flags are loaded before LoadExisting, because that
        /// method selects items out of those lists. Visibility is synced last, so the panels match
        /// the final selections even when no SelectionChanged event fired.
        /// </summary>
        public ConditionalActionEditDialog(Guid deviceId, ConditionalOperationVm? existing = null)
        {
            InitializeComponent();
            _deviceId = deviceId;

            // If loading fails, both loaders log or swallow the error, so the dialog still opens,
            // possibly with empty lists.
            LoadDevices();
            LoadFlags();

            // Without an existing operation, the controls keep their XAML defaults plus the first
            // device and flag chosen by the loaders.
            if (existing != null)
            {
                LoadExisting(existing);
            }

            // Update UI visibility based on selections
            UpdateConditionPanelVisibility();
            UpdateActionPanelVisibilityTrue();
            UpdateActionPanelVisibilityFalse();
        }

        /// <summary>
        /// Chains to the main constructor with Guid.Empty as the device id.
        /// </summary>
        public ConditionalActionEditDialog(ConditionalOperationVm? existing = null)
            : this(Guid.Empty, existing)
        {
        }

        /// <summary>
        /// Fills _devices from the active profile's cached device configs when a profile exists, or
        /// else from a live joystick enumeration. Afterwards it binds the list to the condition
        /// device combo and preselects the first entry.
        /// </summary>
        private void LoadDevices()
        {
            try
            {
                // Load devices from active profile, or fall back to DirectInput enumeration
                var active = new ProfileStore().GetActiveProfile();
                if (active != null)
                {
                    // Only devices flagged IsActive are offered. The display name prefers
                    // FriendlyName and falls back to DisplayName when that is null.
                    var devices = DeviceConfigCache.Instance.GetDevices(active.Id).Where(d => d.IsActive);
                    foreach (var d in devices)
                    {
                        _devices.Add(new DeviceInfo { Id = d.Id, Name = d.FriendlyName ?? d.DisplayName });
                    }
                }
                else
                {
                    // Fall back to DirectInput enumeration when no profile is active
                    using var enumerator = new DirectInputEnumerator();
                    // The enumerator is declared with using, so it is disposed when the else block
                    // ends, after its results have been copied into _devices.
                    var joysticks = enumerator.Enumerate();
                    foreach (var joy in joysticks)
                    {
                        _devices.Add(new DeviceInfo { Id = joy.InstanceGuid, Name = joy.DisplayName });
                    }
                }

                // Binding the same list instance means LoadExisting can later select an item by
                // reference out of _devices.
                CmbConditionDevice.ItemsSource = _devices;

                // An empty device list leaves SelectedIndex at -1, so BtnOK_Click rejects a
                // ButtonState condition with a "select a device" message.
                if (_devices.Count > 0)
                {
                    CmbConditionDevice.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the profile store, the cache or the enumerator, is only
                // traced. Devices already added stay in _devices, and the combo may be left
                // unbound if the failure came before the binding line.
                HcLog.Trace(nameof(ConditionalActionEditDialog), $"[ConditionalActionEditDialog] Failed to load devices: {ex.Message}");
            }
        }

        /// <summary>
        /// Reloads all flags into CmbFlag while keeping the current selection when it still exists.
        /// Otherwise it falls back to the first flag. It is called at startup and again after a new
        /// flag is created.
        /// </summary>
        private void LoadFlags()
        {
            try
            {
                // The name is captured before ItemsSource is replaced, because replacing the
                // source drops the old selected item.
                var previousName = (CmbFlag.SelectedItem as FlagStore.FlagDefinition)?.Name;
                var flags = _flagStore.LoadAll();
                CmbFlag.ItemsSource = flags;
                // SelectFlagInList returns false both for a null name (the first load) and for a
                // flag that no longer exists. In either case the first flag is selected, if there
                // is one.
                if (!SelectFlagInList(previousName) && flags.Count > 0)
                {
                    CmbFlag.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(ConditionalActionEditDialog), $"[ConditionalActionEditDialog] Failed to load flags: {ex.Message}");
            }
        }

        /// <summary>
        /// Selects a flag by name in whatever list CmbFlag currently shows, and returns whether it
        /// found one. A null or empty name, or a source that is not a flag sequence, returns false
        /// without changing the selection.
        /// </summary>
        private bool SelectFlagInList(string? flagName)
        {
            if (string.IsNullOrEmpty(flagName)) return false;
            if (CmbFlag.ItemsSource is not IEnumerable<FlagStore.FlagDefinition> flags) return false;
            // An exact ordinal match wins over a case-insensitive one. For example, with flags
            // "gear" and "Gear" and the name "Gear", the second flag is chosen. With only "gear"
            // in the list, "Gear" still selects it.
            var flag = flags.FirstOrDefault(f => string.Equals(f.Name, flagName, StringComparison.Ordinal))
                    ?? flags.FirstOrDefault(f => string.Equals(f.Name, flagName, StringComparison.OrdinalIgnoreCase));
            if (flag == null) return false;
            CmbFlag.SelectedItem = flag;
            return true;
        }

        /// <summary>
        /// Copies a stored operation into the condition controls and then into both action panels.
        /// Combo boxes are matched by the Tag string of their ComboBoxItems, so a stored value with
        /// no matching tag leaves that combo on its current selection.
        /// </summary>
        private void LoadExisting(ConditionalOperationVm existing)
        {
            // Load condition settings
            if (!string.IsNullOrEmpty(existing.ConditionType))
            {
                // Select condition type
                for (int i = 0; i < CmbConditionType.Items.Count; i++)
                {
                    // Selecting the type fires CmbConditionType_SelectionChanged, which shows the
                    // right condition panel before the fields below are filled.
                    if ((CmbConditionType.Items[i] as ComboBoxItem)?.Tag?.ToString() == existing.ConditionType)
                    {
                        CmbConditionType.SelectedIndex = i;
                        break;
                    }
                }

                switch (existing.ConditionType)
                {
                    case "Flag":
                        SelectFlagInList(existing.FlagName);
                        break;

                    case "HcVar":
                        // The text box shows the name without its "HC:" prefix, which is matched
                        // case-insensitively. For example, "HC:Mode" and "hc:Mode" both display as
                        // "Mode". BtnOK_Click adds the prefix back when saving.
                        TxtConditionVarName.Text = existing.VariableName?.StartsWith("HC:", StringComparison.OrdinalIgnoreCase) == true
                            ? existing.VariableName.Substring(3)
                            : existing.VariableName ?? "";
                        for (int i = 0; i < CmbConditionOperator.Items.Count; i++)
                        {
                            if ((CmbConditionOperator.Items[i] as ComboBoxItem)?.Tag?.ToString() == existing.Operator)
                            {
                                CmbConditionOperator.SelectedIndex = i;
                                break;
                            }
                        }
                        // The value must be set before the enum dropdown is built, because
                        // ApplyHcEnumDropdownToCondition parses this text to preselect the
                        // matching entry.
                        TxtConditionValue.Text = existing.Value ?? "0";
                        // The name is stripped of its prefix the same way as above and also
                        // trimmed before the enum lookup. When the name has no enum entries, the
                        // plain value text box stays visible.
                        ApplyHcEnumDropdownToCondition((existing.VariableName?.StartsWith("HC:", StringComparison.OrdinalIgnoreCase) == true
                            ? existing.VariableName.Substring(3) : existing.VariableName ?? "").Trim());
                        break;

                    case "LVar":
                    case "SimVar":
                        // LVar and SimVar names are shown exactly as stored, with no prefix
                        // handling.
                        TxtConditionVarName.Text = existing.VariableName ?? "";
                        for (int i = 0; i < CmbConditionOperator.Items.Count; i++)
                        {
                            if ((CmbConditionOperator.Items[i] as ComboBoxItem)?.Tag?.ToString() == existing.Operator)
                            {
                                CmbConditionOperator.SelectedIndex = i;
                                break;
                            }
                        }
                        TxtConditionValue.Text = existing.Value ?? "0";
                        break;

                    case "ButtonState":
                        if (existing.ButtonDeviceId.HasValue)
                        {
                            // The device is looked up in the loaded list. A stored device that is
                            // no longer present or active leaves the first device selected.
                            var device = _devices.FirstOrDefault(d => d.Id == existing.ButtonDeviceId.Value);
                            if (device != null)
                            {
                                CmbConditionDevice.SelectedItem = device;
                            }
                        }
                        if (existing.ButtonIndex.HasValue)
                        {
                            // ButtonIndex is stored zero-based but shown one-based. For example, a
                            // stored 4 appears as "5", and BtnOK_Click subtracts 1 again on save.
                            TxtConditionButtonIndex.Text = (existing.ButtonIndex.Value + 1).ToString();
                        }
                        for (int i = 0; i < CmbConditionButtonState.Items.Count; i++)
                        {
                            if ((CmbConditionButtonState.Items[i] as ComboBoxItem)?.Tag?.ToString() == existing.ButtonState)
                            {
                                CmbConditionButtonState.SelectedIndex = i;
                                break;
                            }
                        }
                        break;
                }
            }

            // Load "When True" action
            if (existing.ActionWhenTrue != null)
            {
                // Each side is loaded only when present. A null action leaves that side's controls
                // on their XAML defaults.
                LoadActionConfig(existing.ActionWhenTrue, true);
            }

            // Load "When False" action
            if (existing.ActionWhenFalse != null)
            {
                LoadActionConfig(existing.ActionWhenFalse, false);
            }
        }

        /// <summary>
        /// Puts one ActionConfig into either the true or false control set. The action combo is set
        /// by fixed index, so this relies on the XAML item order: 0 none, 1 keyboard, 2 SimConnect,
        /// 3 XPlaneCommand, 4 XPlaneDataRef, 5 DcsCommand, 6 flag and 9 HcVariable.
        /// BuildActionConfig reads the selected item's Tag, not its index.
        /// </summary>
        private void LoadActionConfig(ActionConfig action, bool isTrue)
        {
            var cmbAction = isTrue ? CmbActionTypeTrue : CmbActionTypeFalse;
            var txtKeyboard = isTrue ? TxtKeyboardDisplayTrue : TxtKeyboardDisplayFalse;
            var txtSimEvent = isTrue ? TxtSimEventNameTrue : TxtSimEventNameFalse;
            var txtSimData = isTrue ? TxtSimEventDataTrue : TxtSimEventDataFalse;
            var txtFlag = isTrue ? TxtFlagNameTrue : TxtFlagNameFalse;

            switch (action.ActionType)
            {
                case ActionType.None:
                    cmbAction.SelectedIndex = 0;
                    break;

                case ActionType.Keyboard:
                    cmbAction.SelectedIndex = 1;
                    txtKeyboard.Text = action.KeyboardChord ?? "Not Bound";
                    break;

                case ActionType.SimConnect:
                    cmbAction.SelectedIndex = 2;
                    // When the codec recognises SimEvent as encoded, the raw encoded string lives
                    // in Tag and the box shows only the friendly form, made read-only so the two
                    // cannot drift apart. BuildActionConfig prefers Tag over Text.
                    if (LVarActionCodec.TryDecode(action.SimEvent, out _))
                    {
                        // LVAR action — display friendly, store encoded in Tag
                        txtSimEvent.Tag = action.SimEvent;
                        txtSimEvent.Text = LVarActionCodec.ToFriendlyDisplay(action.SimEvent);
                        txtSimEvent.IsReadOnly = true;
                    }
                    else
                    {
                        // A plain event clears any leftover Tag and unlocks the box, so the typed
                        // text is what gets saved.
                        txtSimEvent.Tag = null;
                        txtSimEvent.Text = action.SimEvent ?? "";
                        txtSimEvent.IsReadOnly = false;
                    }
                    // An absent SimData shows as an empty box, which BuildActionConfig then leaves
                    // unset rather than defaulting.
                    txtSimData.Text = action.SimData?.ToString() ?? "";
                    break;

                case ActionType.SetFlag:
                case ActionType.ClearFlag:
                case ActionType.ToggleFlag:
                    // All three flag action types share one combo entry, and the operation combo
                    // below tells them apart.
                    cmbAction.SelectedIndex = 6;
                    txtFlag.Text = action.FlagName ?? "";
                    var cmbFlagOp = isTrue ? CmbFlagOperationTrue : CmbFlagOperationFalse;
                    // The index mapping is ClearFlag to 1, ToggleFlag to 2, and SetFlag to 0. It
                    // mirrors the switch in BuildActionConfig's "Flag" case.
                    cmbFlagOp.SelectedIndex = action.ActionType == ActionType.ClearFlag ? 1
                        : action.ActionType == ActionType.ToggleFlag ? 2 : 0;
                    break;

                case ActionType.HcVariable:
                    cmbAction.SelectedIndex = 9;
                    var txtHcNameP = isTrue ? TxtHcVarNameTrue : TxtHcVarNameFalse;
                    var cmbHcAction = isTrue ? CmbHcVarActionTrue : CmbHcVarActionFalse;
                    var txtHcVal = isTrue ? TxtHcVarValueTrue : TxtHcVarValueFalse;
                    txtHcNameP.Text = action.HcVarName ?? "";
                    // Out-of-range stored actions are pulled into the combo's three slots. For
                    // example, 5 becomes 2 and -1 becomes 0.
                    cmbHcAction.SelectedIndex = Math.Clamp(action.HcVarAction, 0, 2);
                    // A blank or whitespace value is shown as "0".
                    txtHcVal.Text = string.IsNullOrWhiteSpace(action.HcVarValue) ? "0" : action.HcVarValue;
                    // Preserve min/max for reassembly
                    if (isTrue)
                    {
                        // The name is trimmed here because BuildActionConfig compares it against a
                        // trimmed text box value.
                        _loadedHcNameTrue = action.HcVarName?.Trim();
                        _loadedHcMinTrue  = action.HcVarMin;
                        _loadedHcMaxTrue  = action.HcVarMax;
                    }
                    else
                    {
                        _loadedHcNameFalse = action.HcVarName?.Trim();
                        _loadedHcMinFalse  = action.HcVarMin;
                        _loadedHcMaxFalse  = action.HcVarMax;
                    }
                    break;

                case ActionType.XPlaneCommand:
                    cmbAction.SelectedIndex = 3;
                    var txtXPlaneCmd = isTrue ? TxtXPlaneCommandTrue : TxtXPlaneCommandFalse;
                    txtXPlaneCmd.Text = action.SimEvent ?? "";
                    break;

                case ActionType.XPlaneDataRef:
                    cmbAction.SelectedIndex = 4;
                    var txtXDr = isTrue ? TxtXPlaneDataRefTrue : TxtXPlaneDataRefFalse;
                    var txtXDrValue = isTrue ? TxtXPlaneDataRefValueTrue : TxtXPlaneDataRefValueFalse;
                    txtXDr.Text = action.SimEvent ?? "";
                    // An XPlaneDataRef action with no stored SimData shows "1", the same default
                    // BuildActionConfig applies to unparseable input.
                    txtXDrValue.Text = action.SimData?.ToString() ?? "1";
                    break;

                case ActionType.DcsCommand:
                    cmbAction.SelectedIndex = 5;
                    var txtDcsCmd = isTrue ? TxtDcsCommandTrue : TxtDcsCommandFalse;
                    var txtDcsValue = isTrue ? TxtDcsValueTrue : TxtDcsValueFalse;
                    var chkPulse = isTrue ? ChkDcsPulseTrue : ChkDcsPulseFalse;
                    txtDcsCmd.Text = action.SimEvent ?? "";
                    txtDcsValue.Text = action.SimData?.ToString() ?? "";
                    // Copies the stored DcsPulse flag into the check box. BuildActionConfig later
                    // saves it as true only when the box is checked.
                    chkPulse.IsChecked = action.DcsPulse;
                    break;
            }
        }

        private void CmbConditionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateConditionPanelVisibility();
        }

        /// <summary>
        /// Shows the condition panel that belongs to the selected type tag and collapses the
        /// others. LVar, SimVar and HcVar share one variable panel.
        /// </summary>
        private void UpdateConditionPanelVisibility()
        {
            // Guard against calls during InitializeComponent before all controls are created
            if (CmbConditionType == null) return;
            if (PanelConditionFlag == null || PanelConditionVariable == null || PanelConditionButton == null) return;

            var selectedType = (CmbConditionType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            PanelConditionFlag.Visibility = selectedType == "Flag" ? Visibility.Visible : Visibility.Collapsed;
            PanelConditionVariable.Visibility = (selectedType == "LVar" || selectedType == "SimVar" || selectedType == "HcVar")
                ? Visibility.Visible : Visibility.Collapsed;
            PanelConditionButton.Visibility = selectedType == "ButtonState" ? Visibility.Visible : Visibility.Collapsed;
            // For any type other than HcVar, the plain value box is restored and any enum dropdown
            // added earlier is removed, so it cannot linger under a LVar or SimVar condition.
            // Switching back to HcVar does not rebuild it; only ApplyHcEnumDropdownToCondition
            // does.
            if (selectedType != "HcVar" && TxtConditionValue?.Parent is Panel valuePanel)
            {
                TxtConditionValue.Visibility = Visibility.Visible;
                var enumCombo = valuePanel.Children.OfType<ComboBox>().FirstOrDefault(c => c.Name == "CmbHcEnumConditionValue");
                if (enumCombo != null) valuePanel.Children.Remove(enumCombo);
            }
        }

        /// <summary>
        /// Opens the flag editor with no existing flag. It then saves the result, reloads the
        /// runtime flag definitions, rebuilds the list and selects the new flag. The last call
        /// overrides LoadFlags' attempt to keep the previous selection.
        /// </summary>
        private void BtnCreateFlag_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new FlagEditDialog(null) { Owner = this };
                if (dialog.ShowDialog() == true && dialog.ResultFlag != null)
                {
                    _flagStore.Save(dialog.ResultFlag);
                    FlagRuntimeService.Instance.ReloadDefinitions();
                    LoadFlags();
                    SelectFlagInList(dialog.ResultFlag.Name);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to create flag:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// For an HcVar condition, replaces the free-text value with a dropdown when the variable
        /// has enum entries. The hidden TxtConditionValue stays the single value source that
        /// BtnOK_Click reads, and the dropdown only writes its selected entry's value into it.
        /// </summary>
        private void ApplyHcEnumDropdownToCondition(string variableName)
        {
            // The dropdown is used only when entries are returned and the list is not empty. A
            // null or empty result takes the else branch, which shows the text box again.
            var entries = HcVariableRuntime.Instance.GetEnumEntries(variableName);

            if (entries != null && entries.Count > 0)
            {
                TxtConditionValue.Visibility = Visibility.Collapsed;
                var parentPanel = TxtConditionValue.Parent as Panel;
                if (parentPanel == null) return;

                // The combo is found by its Name, so at most one exists at a time. Calling this
                // again for another variable replaces it instead of stacking a second dropdown.
                var existing = parentPanel.Children.OfType<ComboBox>().FirstOrDefault(c => c.Name == "CmbHcEnumConditionValue");
                if (existing != null) parentPanel.Children.Remove(existing);

                var cmb = new ComboBox
                {
                    Name = "CmbHcEnumConditionValue",
                    Background = TxtConditionValue.Background,
                    Foreground = TxtConditionValue.Foreground,
                    BorderBrush = TxtConditionValue.BorderBrush,
                    Margin = TxtConditionValue.Margin,
                    MinWidth = 120,
                };
                foreach (var entry in entries)
                    cmb.Items.Add(new ComboBoxItem { Content = $"{entry.Label}  ({entry.Value})", Tag = entry.Value.ToString() });

                // Preselects the entry whose value is within 0.001 of the current text. For
                // example, "2" matches an entry valued 2.0. The parse uses the current culture.
                if (double.TryParse(TxtConditionValue.Text, out var current))
                    for (int i = 0; i < entries.Count; i++)
                        if (Math.Abs(entries[i].Value - current) < 0.001) { cmb.SelectedIndex = i; break; }
                // If the text does not parse or matches no entry, the first entry is selected, and
                // the lines below overwrite the text box with that entry's value.
                if (cmb.SelectedIndex < 0 && cmb.Items.Count > 0) cmb.SelectedIndex = 0;

                // Each Tag holds entry.Value as text, so choosing an item writes that number into
                // the hidden text box. A missing Tag writes "0".
                cmb.SelectionChanged += (_, _) =>
                {
                    if (cmb.SelectedItem is ComboBoxItem sel)
                        TxtConditionValue.Text = sel.Tag?.ToString() ?? "0";
                };
                // This initial write keeps the text box in step with the preselected item, since
                // setting SelectedIndex above happened before the handler was attached.
                if (cmb.SelectedItem is ComboBoxItem init)
                    TxtConditionValue.Text = init.Tag?.ToString() ?? "0";

                // The dropdown is inserted directly after the hidden text box, so it takes the
                // same place in the layout.
                int idx = parentPanel.Children.IndexOf(TxtConditionValue);
                parentPanel.Children.Insert(idx + 1, cmb);
            }
            else
            {
                TxtConditionValue.Visibility = Visibility.Visible;
                if (TxtConditionValue.Parent is Panel pnl)
                {
                    var combo = pnl.Children.OfType<ComboBox>().FirstOrDefault(c => c.Name == "CmbHcEnumConditionValue");
                    if (combo != null) pnl.Children.Remove(combo);
                }
            }
        }

        /// <summary>
        /// Browses for the condition variable. HcVar uses the HC variable name picker and then
        /// rebuilds the enum dropdown. Every other type uses the SimVar picker, and any "L:" or
        /// "A:" prefix is stripped from the result.
        /// </summary>
        private void BtnBrowseConditionVar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var conditionType = (CmbConditionType.SelectedItem as ComboBoxItem)?.Tag?.ToString();

                if (conditionType == "HcVar")
                {
                    // When no HC variables exist, the user gets an information message and no
                    // picker opens.
                    var names = HcVariableRuntime.Instance.GetAllNames();
                    if (names.Count == 0)
                    {
                        MessageBox.Show(this, "No HC Variables defined yet.\n\nOpen the HC Variable Manager to create some.",
                            "No Variables", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    var dlg = new HcVariablePickerDialog(names, TxtConditionVarName.Text) { Owner = this };
                    if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedName))
                    {
                        TxtConditionVarName.Text = dlg.SelectedName;
                        ApplyHcEnumDropdownToCondition(dlg.SelectedName);
                    }
                    return;
                }

                // Any condition type other than LVar, including SimVar, opens the picker in "AVAR"
                // mode.
                var simVarType = conditionType == "LVar" ? "LVAR" : "AVAR";
                var dialog = new SimVarPickerDialog(TxtConditionVarName.Text, simVarType)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedVariable))
                {
                    var varName = dialog.SelectedVariable;
                    // The prefix is removed because names are stored bare for these types. For
                    // example, "L:Name" and "a:Name" both become "Name".
                    if (varName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                    {
                        varName = varName.Substring(2);
                    }
                    else if (varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                    {
                        varName = varName.Substring(2);
                    }
                    TxtConditionVarName.Text = varName;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to browse variables:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens a button picker for the selected device and shows the chosen zero-based index as a
        /// one-based number. Without a selected device, it only shows a message.
        /// </summary>
        private void BtnPickConditionButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedDevice = CmbConditionDevice.SelectedItem as DeviceInfo;
                if (selectedDevice == null)
                {
                    MessageBox.Show(this, "Please select a device first.",
                        "No Device Selected", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dialog = new ButtonPickerDialog(selectedDevice.Id)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true)
                {
                    // For example, SelectedButtonIndex 0 is displayed as "1".
                    TxtConditionButtonIndex.Text = (dialog.SelectedButtonIndex + 1).ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to pick button:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CmbActionTypeTrue_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateActionPanelVisibilityTrue();
        }

        /// <summary>
        /// Collapses every true-side action panel for "DoNothing". Otherwise it shows only the
        /// panel whose tag matches, and the legacy flag tags share the flag panel. PanelHcVarTrue
        /// gets its own null check because the guards above do not cover it.
        /// </summary>
        private void UpdateActionPanelVisibilityTrue()
        {
            // Guard against calls during InitializeComponent before all controls are created
            if (CmbActionTypeTrue == null) return;
            if (PanelKeyboardTrue == null || PanelSimConnectTrue == null || PanelFlagTrue == null) return;

            var selectedType = (CmbActionTypeTrue.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            if (selectedType == "DoNothing")
            {
                PanelKeyboardTrue.Visibility = Visibility.Collapsed;
                PanelSimConnectTrue.Visibility = Visibility.Collapsed;
                PanelFlagTrue.Visibility = Visibility.Collapsed;
                PanelXPlaneCommandTrue.Visibility = Visibility.Collapsed;
                PanelXPlaneDataRefTrue.Visibility = Visibility.Collapsed;
                PanelDcsCommandTrue.Visibility = Visibility.Collapsed;
                if (PanelHcVarTrue != null) PanelHcVarTrue.Visibility = Visibility.Collapsed;
            }
            else
            {
                PanelKeyboardTrue.Visibility = selectedType == "Keyboard" ? Visibility.Visible : Visibility.Collapsed;
                PanelSimConnectTrue.Visibility = selectedType == "SimConnect" ? Visibility.Visible : Visibility.Collapsed;
                PanelFlagTrue.Visibility = (selectedType == "Flag" || selectedType == "SetFlag" ||
                    selectedType == "ClearFlag" || selectedType == "ToggleFlag") ? Visibility.Visible : Visibility.Collapsed;
                if (PanelHcVarTrue != null) PanelHcVarTrue.Visibility = selectedType == "HcVar" ? Visibility.Visible : Visibility.Collapsed;
                PanelXPlaneCommandTrue.Visibility = selectedType == "XPlaneCommand" ? Visibility.Visible : Visibility.Collapsed;
                PanelXPlaneDataRefTrue.Visibility = selectedType == "XPlaneDataRef" ? Visibility.Visible : Visibility.Collapsed;
                PanelDcsCommandTrue.Visibility = selectedType == "DcsCommand" ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A cancelled capture or a null chord leaves the current text, possibly "Not Bound", which
        /// BuildActionConfig rejects for keyboard actions.
        /// </summary>
        private void BtnBindKeyTrue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var captureWindow = new KeyCaptureWindow { Owner = this };
                if (captureWindow.ShowDialog() == true && captureWindow.ResultChord != null)
                {
                    TxtKeyboardDisplayTrue.Text = captureWindow.ResultChord;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to bind key:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the SimConnect picker seeded with the current event and numeric data. L:, A: and
        /// B: selections go on to LVarActionDialog, which produces an encoded string. Any other
        /// selection is stored as a plain, editable event name.
        /// </summary>
        private void BtnBrowseEventsTrue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                double? currentData = null;
                if (double.TryParse(TxtSimEventDataTrue.Text, out var parsedValue))
                {
                    currentData = parsedValue;
                }

                // The encoded Tag is passed in preference to the friendly text, so the picker gets
                // the stored form when the field holds an encoded action.
                var sourceText = TxtSimEventNameTrue.Tag as string ?? TxtSimEventNameTrue.Text;

                var dialog = new SimConnectPickerDialog(sourceText, currentData)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedEventName))
                {
                    var selected = dialog.SelectedEventName;

                    if (selected.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
                        selected.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                        selected.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Cancelling this second dialog, or getting an empty encoding, leaves the
                        // field exactly as it was before browsing.
                        var actionDialog = new LVarActionDialog(selected, null) { Owner = this };
                        if (actionDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(actionDialog.Encoded))
                        {
                            TxtSimEventNameTrue.Tag = actionDialog.Encoded;
                            TxtSimEventNameTrue.Text = LVarActionCodec.ToFriendlyDisplay(actionDialog.Encoded);
                            TxtSimEventNameTrue.IsReadOnly = true;
                            // SimData field no longer used for LVARs; the codec carries everything.
                            TxtSimEventDataTrue.Text = "";
                        }
                    }
                    else
                    {
                        // Normal event — wipe any LVAR tag and unlock the field
                        TxtSimEventNameTrue.Tag    = null;
                        // Data from the picker replaces the data box only when the picker returned
                        // a value. Otherwise the old data text is kept.
                        TxtSimEventNameTrue.Text   = selected;
                        TxtSimEventNameTrue.IsReadOnly = false;

                        if (dialog.SelectedData.HasValue)
                            TxtSimEventDataTrue.Text = dialog.SelectedData.Value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to browse events:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CmbActionTypeFalse_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateActionPanelVisibilityFalse();
        }

        /// <summary>
        /// Mirrors UpdateActionPanelVisibilityTrue for the false-side controls, so changes to one
        /// should be copied to the other.
        /// </summary>
        private void UpdateActionPanelVisibilityFalse()
        {
            // Guard against calls during InitializeComponent before all controls are created
            if (CmbActionTypeFalse == null) return;
            if (PanelKeyboardFalse == null || PanelSimConnectFalse == null || PanelFlagFalse == null) return;

            var selectedType = (CmbActionTypeFalse.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            if (selectedType == "DoNothing")
            {
                PanelKeyboardFalse.Visibility = Visibility.Collapsed;
                PanelSimConnectFalse.Visibility = Visibility.Collapsed;
                PanelFlagFalse.Visibility = Visibility.Collapsed;
                PanelXPlaneCommandFalse.Visibility = Visibility.Collapsed;
                PanelXPlaneDataRefFalse.Visibility = Visibility.Collapsed;
                PanelDcsCommandFalse.Visibility = Visibility.Collapsed;
                if (PanelHcVarFalse != null) PanelHcVarFalse.Visibility = Visibility.Collapsed;
            }
            else
            {
                PanelKeyboardFalse.Visibility = selectedType == "Keyboard" ? Visibility.Visible : Visibility.Collapsed;
                PanelSimConnectFalse.Visibility = selectedType == "SimConnect" ? Visibility.Visible : Visibility.Collapsed;
                PanelFlagFalse.Visibility = (selectedType == "Flag" || selectedType == "SetFlag" ||
                    selectedType == "ClearFlag" || selectedType == "ToggleFlag") ? Visibility.Visible : Visibility.Collapsed;
                if (PanelHcVarFalse != null) PanelHcVarFalse.Visibility = selectedType == "HcVar" ? Visibility.Visible : Visibility.Collapsed;
                PanelXPlaneCommandFalse.Visibility = selectedType == "XPlaneCommand" ? Visibility.Visible : Visibility.Collapsed;
                PanelXPlaneDataRefFalse.Visibility = selectedType == "XPlaneDataRef" ? Visibility.Visible : Visibility.Collapsed;
                PanelDcsCommandFalse.Visibility = selectedType == "DcsCommand" ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void BtnBindKeyFalse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var captureWindow = new KeyCaptureWindow { Owner = this };
                if (captureWindow.ShowDialog() == true && captureWindow.ResultChord != null)
                {
                    TxtKeyboardDisplayFalse.Text = captureWindow.ResultChord;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to bind key:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow as BtnBrowseEventsTrue_Click, applied to the false-side event and data boxes.
        /// </summary>
        private void BtnBrowseEventsFalse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                double? currentData = null;
                if (double.TryParse(TxtSimEventDataFalse.Text, out var parsedValue))
                {
                    currentData = parsedValue;
                }

                var sourceText = TxtSimEventNameFalse.Tag as string ?? TxtSimEventNameFalse.Text;

                var dialog = new SimConnectPickerDialog(sourceText, currentData)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedEventName))
                {
                    var selected = dialog.SelectedEventName;

                    if (selected.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
                        selected.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                        selected.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                    {
                        var actionDialog = new LVarActionDialog(selected, null) { Owner = this };
                        if (actionDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(actionDialog.Encoded))
                        {
                            TxtSimEventNameFalse.Tag = actionDialog.Encoded;
                            TxtSimEventNameFalse.Text = LVarActionCodec.ToFriendlyDisplay(actionDialog.Encoded);
                            TxtSimEventNameFalse.IsReadOnly = true;
                            TxtSimEventDataFalse.Text = "";
                        }
                    }
                    else
                    {
                        TxtSimEventNameFalse.Tag    = null;
                        TxtSimEventNameFalse.Text   = selected;
                        TxtSimEventNameFalse.IsReadOnly = false;

                        if (dialog.SelectedData.HasValue)
                            TxtSimEventDataFalse.Text = dialog.SelectedData.Value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to browse events:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the picked command into the true-side box. Cancelling or choosing blank leaves
        /// the box unchanged.
        /// </summary>
        private void BtnBrowseXPlaneCommandTrue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Views.XPlane.XPlaneCommandPickerDialog()
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCommand))
                {
                    TxtXPlaneCommandTrue.Text = dialog.SelectedCommand;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to browse X-Plane commands:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnBrowseXPlaneDataRefTrue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The picker is opened with "DREF", unlike the command browsers, which use the
                // parameterless constructor.
                var dialog = new Views.XPlane.XPlaneCommandPickerDialog("DREF")
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCommand))
                {
                    TxtXPlaneDataRefTrue.Text = dialog.SelectedCommand;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to browse X-Plane DataRefs:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnBrowseXPlaneCommandFalse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Views.XPlane.XPlaneCommandPickerDialog()
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCommand))
                {
                    TxtXPlaneCommandFalse.Text = dialog.SelectedCommand;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to browse X-Plane commands:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnBrowseXPlaneDataRefFalse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Views.XPlane.XPlaneCommandPickerDialog("DREF")
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCommand))
                {
                    TxtXPlaneDataRefFalse.Text = dialog.SelectedCommand;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to browse X-Plane DataRefs:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Seeds the picker with the current text. The picked value overwrites the value box only
        /// when the picker returns one.
        /// </summary>
        private void BtnBrowseDcsCommandTrue_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var currentText = TxtDcsCommandTrue.Text;
                var dialog = new Views.ControlBindings.DCS.DcsCommandPickerDialog(currentText, null)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCommandId))
                {
                    TxtDcsCommandTrue.Text = dialog.SelectedCommandId;
                    if (dialog.SelectedValue.HasValue)
                    {
                        TxtDcsValueTrue.Text = dialog.SelectedValue.Value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to browse DCS commands:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnBrowseDcsCommandFalse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var currentText = TxtDcsCommandFalse.Text;
                var dialog = new Views.ControlBindings.DCS.DcsCommandPickerDialog(currentText, null)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.SelectedCommandId))
                {
                    TxtDcsCommandFalse.Text = dialog.SelectedCommandId;
                    if (dialog.SelectedValue.HasValue)
                    {
                        TxtDcsValueFalse.Text = dialog.SelectedValue.Value.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to browse DCS commands:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a new operation from the controls. It validates the condition first, then the
        /// true action, then the false one. Any failure shows a message and returns with the dialog
        /// still open and ResultOperation unchanged.
        /// </summary>
        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var operation = new ConditionalOperationVm();

                var conditionType = (CmbConditionType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
                // With no condition type selected, the type is saved as "Flag", but the switch
                // below has no case for null.
                operation.ConditionType = conditionType ?? "Flag";

                switch (conditionType)
                {
                    case "Flag":
                        var flag = CmbFlag.SelectedItem as FlagStore.FlagDefinition;
                        if (flag == null)
                        {
                            MessageBox.Show(this, "Please select a flag.",
                                "Flag Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        operation.FlagName = flag.Name;
                        operation.Value = "1"; // Not used for flags, but required field
                        break;

                    case "LVar":
                    case "SimVar":
                        if (string.IsNullOrWhiteSpace(TxtConditionVarName.Text))
                        {
                            MessageBox.Show(this, "Please enter a variable name.",
                                "Variable Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        operation.VariableName = TxtConditionVarName.Text.Trim();
                        // A missing operator selection falls back to "==".
                        operation.Operator = (CmbConditionOperator.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "==";
                        operation.Value = TxtConditionValue.Text.Trim();
                        break;

                    case "HcVar":
                        if (string.IsNullOrWhiteSpace(TxtConditionVarName.Text))
                        {
                            MessageBox.Show(this, "Please enter an HC variable name.",
                                "Variable Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        // Store with "HC:" prefix so SimConnectService routes it to HC runtime
                        var hcBase = TxtConditionVarName.Text.Trim();
                        // A name typed with its prefix is not doubled. For example, "hc: Mode"
                        // becomes "Mode" after Substring and Trim, and is saved as "HC:Mode".
                        if (hcBase.StartsWith("HC:", StringComparison.OrdinalIgnoreCase)) hcBase = hcBase.Substring(3).Trim();
                        operation.VariableName = "HC:" + hcBase;
                        operation.Operator = (CmbConditionOperator.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "==";
                        operation.Value = TxtConditionValue.Text.Trim();
                        break;

                    case "ButtonState":
                        var selectedDevice = CmbConditionDevice.SelectedItem as DeviceInfo;
                        if (selectedDevice == null)
                        {
                            MessageBox.Show(this, "Please select a device.",
                                "Device Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // The input must be a whole number of at least 1. For example, "0", "-2"
                        // and "abc" are all rejected.
                        if (!int.TryParse(TxtConditionButtonIndex.Text, out var buttonNumber) || buttonNumber < 1)
                        {
                            MessageBox.Show(this, "Please enter a valid button number.",
                                "Button Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        operation.ButtonDeviceId = selectedDevice.Id;
                        // Converts back to zero-based. For example, "5" is saved as 4, matching
                        // the +1 applied when loading and picking.
                        operation.ButtonIndex = buttonNumber - 1;
                        // A missing state selection falls back to "Held".
                        operation.ButtonState = (CmbConditionButtonState.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Held";
                        break;
                }

                // Build "When True" action
                operation.ActionWhenTrue = BuildActionConfig(isTrue: true);
                // BuildActionConfig returns null only after it has shown its own warning.
                if (operation.ActionWhenTrue == null)
                {
                    return; // Error occurred, message already shown
                }

                // Build "When False" action
                operation.ActionWhenFalse = BuildActionConfig(isTrue: false);
                if (operation.ActionWhenFalse == null)
                {
                    return; // Error occurred, message already shown
                }

                // ResultOperation is assigned before DialogResult, so it is already set when the
                // caller's ShowDialog returns true.
                ResultOperation = operation;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to save operation:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads one side's action controls into a new ActionConfig, chosen by the selected item's
        /// Tag. It returns null after showing a warning when a required field is blank. An
        /// unrecognised or missing tag matches no case and returns the new config with its
        /// defaults.
        /// </summary>
        private ActionConfig? BuildActionConfig(bool isTrue)
        {
            var cmbAction = isTrue ? CmbActionTypeTrue : CmbActionTypeFalse;
            var txtKeyboard = isTrue ? TxtKeyboardDisplayTrue : TxtKeyboardDisplayFalse;
            var txtSimEvent = isTrue ? TxtSimEventNameTrue : TxtSimEventNameFalse;
            var txtSimData = isTrue ? TxtSimEventDataTrue : TxtSimEventDataFalse;
            var txtFlag = isTrue ? TxtFlagNameTrue : TxtFlagNameFalse;

            // Cases are matched on the Tag string, not the combo index that LoadActionConfig sets.
            var actionTypeTag = (cmbAction.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            var config = new ActionConfig();

            switch (actionTypeTag)
            {
                case "DoNothing":
                    // All payload fields are nulled explicitly for a "do nothing" action.
                    config.ActionType = ActionType.None;
                    config.KeyboardChord = null;
                    config.SimEvent = null;
                    config.SimData = null;
                    config.FlagName = null;
                    break;

                case "Keyboard":
                    // "Not Bound" is the placeholder LoadActionConfig puts in when no chord is
                    // stored, so comparing against it detects that no key was bound.
                    if (txtKeyboard.Text == "Not Bound")
                    {
                        MessageBox.Show(this, $"Please bind a key for the {(isTrue ? "TRUE" : "FALSE")} action.",
                            "Key Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    config.ActionType = ActionType.Keyboard;
                    config.KeyboardChord = txtKeyboard.Text;
                    break;

                case "SimConnect":
                    if (string.IsNullOrWhiteSpace(txtSimEvent.Text))
                    {
                        MessageBox.Show(this, $"Please enter an event name for the {(isTrue ? "TRUE" : "FALSE")} action.",
                            "Event Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    config.ActionType = ActionType.SimConnect;
                    // If the field holds LVAR-encoded text, store that; otherwise store plain event name
                    config.SimEvent = (txtSimEvent.Tag as string) ?? txtSimEvent.Text;
                    // SimData is set only when the data box parses with the current culture. An
                    // empty box, as left after choosing an encoded action, keeps the default.
                    if (double.TryParse(txtSimData.Text, out var simValue))
                        config.SimData = simValue;
                    break;

                case "Flag":
                    if (string.IsNullOrWhiteSpace(txtFlag.Text))
                    {
                        MessageBox.Show(this, $"Please enter a flag name for the {(isTrue ? "TRUE" : "FALSE")} action.",
                            "Flag Name Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    var cmbFlagOp = isTrue ? CmbFlagOperationTrue : CmbFlagOperationFalse;
                    // Index 1 maps to ClearFlag, 2 to ToggleFlag, and anything else, including -1
                    // for no selection, to SetFlag.
                    config.ActionType = cmbFlagOp.SelectedIndex switch
                    {
                        1 => ActionType.ClearFlag,
                        2 => ActionType.ToggleFlag,
                        _ => ActionType.SetFlag
                    };
                    config.FlagName = txtFlag.Text.Trim();
                    break;

                // Legacy support - map to new dropdown options
                case "SetFlag":
                    if (string.IsNullOrWhiteSpace(txtFlag.Text))
                    {
                        MessageBox.Show(this, $"Please enter a flag name for the {(isTrue ? "TRUE" : "FALSE")} action.",
                            "Flag Name Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    // The tags "SetFlag", "ClearFlag" and "ToggleFlag" each map straight to their
                    // own action type, with the same name check as the "Flag" case.
                    config.ActionType = ActionType.SetFlag;
                    config.FlagName = txtFlag.Text.Trim();
                    break;

                case "ClearFlag":
                    if (string.IsNullOrWhiteSpace(txtFlag.Text))
                    {
                        MessageBox.Show(this, $"Please enter a flag name for the {(isTrue ? "TRUE" : "FALSE")} action.",
                            "Flag Name Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    config.ActionType = ActionType.ClearFlag;
                    config.FlagName = txtFlag.Text.Trim();
                    break;

                case "ToggleFlag":
                    if (string.IsNullOrWhiteSpace(txtFlag.Text))
                    {
                        MessageBox.Show(this, $"Please enter a flag name for the {(isTrue ? "TRUE" : "FALSE")} action.",
                            "Flag Name Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    config.ActionType = ActionType.ToggleFlag;
                    config.FlagName = txtFlag.Text.Trim();
                    break;

                case "HcVar":
                    var txtHcNameC = isTrue ? TxtHcVarNameTrue : TxtHcVarNameFalse;
                    var cmbHcActionC = isTrue ? CmbHcVarActionTrue : CmbHcVarActionFalse;
                    var txtHcValC = isTrue ? TxtHcVarValueTrue : TxtHcVarValueFalse;
                    if (string.IsNullOrWhiteSpace(txtHcNameC.Text))
                    {
                        MessageBox.Show(this, $"Please enter an HC variable name for the {(isTrue ? "TRUE" : "FALSE")} action.",
                            "Variable Name Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    config.ActionType  = ActionType.HcVariable;
                    config.HcVarName   = txtHcNameC.Text.Trim();
                    // The selected index is saved directly, so -1 is possible when nothing is
                    // selected. LoadActionConfig clamps it to 0 on the next load.
                    config.HcVarAction = cmbHcActionC.SelectedIndex;
                    config.HcVarValue  = txtHcValC.Text.Trim();
                    // Preserve min/max only when the name matches what was loaded
                    bool hcNameMatchC = string.Equals(config.HcVarName, isTrue ? _loadedHcNameTrue : _loadedHcNameFalse, StringComparison.OrdinalIgnoreCase);
                    // Min and max come back only when the name still matches the loaded one. For
                    // example, loaded "Mode" with min "0" and max "3" keeps them for " mode " but
                    // drops them to null for "Mode2". A side that was never loaded as HcVariable
                    // has a null loaded name, so its min and max are null.
                    config.HcVarMin    = hcNameMatchC ? (isTrue ? _loadedHcMinTrue : _loadedHcMinFalse) : null;
                    config.HcVarMax    = hcNameMatchC ? (isTrue ? _loadedHcMaxTrue : _loadedHcMaxFalse) : null;
                    break;

                case "XPlaneCommand":
                    var txtXPlaneCmd = isTrue ? TxtXPlaneCommandTrue : TxtXPlaneCommandFalse;
                    if (string.IsNullOrWhiteSpace(txtXPlaneCmd.Text))
                    {
                        MessageBox.Show(this, $"Please enter an X-Plane command for the {(isTrue ? "TRUE" : "FALSE")} action.",
                            "Command Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    config.ActionType = ActionType.XPlaneCommand;
                    config.SimEvent = txtXPlaneCmd.Text.Trim();
                    break;

                case "XPlaneDataRef":
                    var txtXDrCond = isTrue ? TxtXPlaneDataRefTrue : TxtXPlaneDataRefFalse;
                    var txtXDrValueCond = isTrue ? TxtXPlaneDataRefValueTrue : TxtXPlaneDataRefValueFalse;
                    if (string.IsNullOrWhiteSpace(txtXDrCond.Text))
                    {
                        MessageBox.Show(this, $"Please enter an X-Plane DataRef for the {(isTrue ? "TRUE" : "FALSE")} action.",
                            "DataRef Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    config.ActionType = ActionType.XPlaneDataRef;
                    config.SimEvent = txtXDrCond.Text.Trim();
                    // Unlike the SimConnect and DcsCommand cases, an unparseable or empty value
                    // here saves 1 instead of leaving SimData unset.
                    if (double.TryParse(txtXDrValueCond.Text, out var xDrValCond))
                        config.SimData = xDrValCond;
                    else
                        config.SimData = 1; // Default to 1
                    break;

                case "DcsCommand":
                    var txtDcsCmdCond = isTrue ? TxtDcsCommandTrue : TxtDcsCommandFalse;
                    var txtDcsValueCond = isTrue ? TxtDcsValueTrue : TxtDcsValueFalse;
                    var chkPulseCond = isTrue ? ChkDcsPulseTrue : ChkDcsPulseFalse;
                    
                    if (string.IsNullOrWhiteSpace(txtDcsCmdCond.Text))
                    {
                        MessageBox.Show(this, $"Please enter a DCS command for the {(isTrue ? "TRUE" : "FALSE")} action.",
                            "DCS Command Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    config.ActionType = ActionType.DcsCommand;
                    config.SimEvent = txtDcsCmdCond.Text.Trim();
                    // An empty or unparseable value leaves SimData unset. The pulse check box is
                    // saved as true only when it is checked, not when it is indeterminate.
                    if (double.TryParse(txtDcsValueCond.Text, out var dcsValueCond))
                        config.SimData = dcsValueCond;
                    config.DcsPulse = chkPulseCond.IsChecked == true;
                    break;
            }

            // Every case that reaches this point has passed its validation.
            return config;
        }

        /// <summary>
        /// ResultOperation stays null, and the caller sees ShowDialog return false.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Item type bound to CmbConditionDevice. Id is compared against stored ButtonDeviceId
        /// values, and Name defaults to an empty string.
        /// </summary>
        private class DeviceInfo
        {
            public Guid Id { get; set; }
            public string Name { get; set; } = "";
        }
    }
}
