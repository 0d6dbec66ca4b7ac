/*
 * Edits the action bound to one direction of one ring of a dedicated encoder, and returns it as a
 * new EncoderBinding. The constructor adds two extra action kinds ("Switch / Toggle" and "vJoy
 * Button") and their panels to the XAML layout, then fills the fields either from an existing
 * binding or by selecting the first action kind. Changing the action type hides every editor panel
 * except the one whose name matches the selected item's Tag. Browse buttons open picker dialogs
 * that write into the text boxes. Save turns the selected Tag and the visible fields into a
 * binding, exposes it through ResultBinding and closes with DialogResult true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Helpers;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DedicatedEncoders;
using HangarControl.Views.ControlBindings;
using HangarControl.Views.ControlBindings.DCS;
using HangarControl.Views.XPlane;

namespace HangarControl.Views.DedicatedEncoders
{
    public partial class DedicatedEncoderBindingDialog : Window
    {
        /// <summary>
        /// Zero-based encoder index; it is shown to the user and used in flag names as index + 1.
        /// </summary>
        private readonly int _encoderIndex;
        private readonly string _ring;
        private readonly string _direction;
        /// <summary>
        /// Built in code rather than XAML, so it stays null until the constructor assigns it.
        /// </summary>
        private StackPanel _panelSwitchInfo;

        /// <summary>
        /// Stays null unless Save is clicked; Cancel and Close leave it unset.
        /// </summary>
        public DedicatedEncoderBindingsStore.EncoderBinding ResultBinding { get; private set; }

        /// <summary>
        /// Backs ConditionalsList; Save copies it into the binding only when it has entries.
        /// </summary>
        private readonly ObservableCollection<ConditionalOperationVm> _conditionals = new();

        /// <summary>
        /// The picker's controls join the layout in the constructor, next to the switch info panel.
        /// </summary>
        private readonly VJoyButtonPicker _vjoyPicker = new VJoyButtonPicker();

        public DedicatedEncoderBindingDialog(
            int encoderIndex,
            string ring,
            string direction,
            DedicatedEncoderBindingsStore.EncoderBinding existing)
        {
            // Has to run first, because every named control used below (CmbActionType,
            // PanelSimConnect, TxtTitle and others) is created here.
            InitializeComponent();

            // Add switch/toggle option to action type dropdown
            CmbActionType.Items.Add(new ComboBoxItem { Content = "Switch / Toggle", Tag = "SwitchToggle", Foreground = ThemePalette.Fg(220) });

            // Build switch info panel (hidden by default)
            _panelSwitchInfo = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // The flag name uses encoderIndex + 1, so encoder 0 shows SWITCH_ENC1; BtnSave_Click
            // builds the same name with the same formula, and the two have to stay in step.
            _panelSwitchInfo.Children.Add(new TextBlock
            {
                Text = $"This switch will toggle flag:  SWITCH_ENC{encoderIndex + 1}",
                Foreground = ThemePalette.Fg(220),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            _panelSwitchInfo.Children.Add(new TextBlock
            {
                Text = "Use this flag name in your CW/CCW conditional operations to change encoder behavior based on switch state.",
                Foreground = new System.Windows.Media.SolidColorBrush(ThemePalette.FgColor(160, 160, 160)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });

            // Append switch info panel to the container of the action panels
            if (PanelSimConnect.Parent is Panel parentPanel)
            {
                // The panel only appears if PanelSimConnect sits directly inside a Panel;
                // otherwise it is never added to the window and the SwitchToggle choice shows no
                // info.
                parentPanel.Children.Add(_panelSwitchInfo);
            }

            // Add vJoy Button option to action type dropdown
            CmbActionType.Items.Add(new ComboBoxItem { Content = "vJoy Button", Tag = "VJoyButton", Foreground = ThemePalette.Fg(220) });

            // Insert vJoy picker after switch info panel
            _vjoyPicker.InsertAfter(_panelSwitchInfo);

            // Only BtnSave_Click reads these three values, where they identify which encoder slot
            // the new binding belongs to.
            _encoderIndex = encoderIndex;
            _ring = ring;
            _direction = direction;

            // Unknown ring or direction strings pass through unchanged. For example, index 2,
            // "inner", "ccw" gives "ENCODER 3 - INNER COUNTER-CW".
            var ringLabel = ring switch { "outer" => "Outer", "inner" => "Inner", "push" => "Push", _ => ring };
            var dirLabel = direction switch { "cw" => "Clockwise", "ccw" => "Counter-CW", "press" => "Press", "release" => "Release", "longpress" => "Long Press", _ => direction };
            TxtTitle.Text = $"ENCODER {encoderIndex + 1} - {ringLabel} {dirLabel}".ToUpperInvariant();

            ConditionalsList.ItemsSource = _conditionals;

            // For a new binding the first action type is selected, so
            // CmbActionType_SelectionChanged shows that type's panel straight away.
            if (existing != null)
                LoadExisting(existing);
            else
                CmbActionType.SelectedIndex = 0;

            // Shows the "no conditions" placeholder when the list starts empty.
            UpdateConditionalsVisibility();
        }

        /// <summary>
        /// Restores the selected action kind, that kind's fields and the conditional list from a
        /// saved binding.
        /// </summary>
        private void LoadExisting(DedicatedEncoderBindingsStore.EncoderBinding binding)
        {
            // The ComboBox Tag strings must equal the ActionKind names for this lookup to work;
            // BtnSave_Click maps the same strings back to kinds. If no item matches, the selection
            // is left as it was.
            var kindStr = binding.Kind.ToString();
            for (int i = 0; i < CmbActionType.Items.Count; i++)
            {
                if (CmbActionType.Items[i] is ComboBoxItem item && item.Tag?.ToString() == kindStr)
                {
                    CmbActionType.SelectedIndex = i;
                    break;
                }
            }

            // Only the selected kind's fields are filled; the other editors keep their XAML
            // defaults. A missing SimData shows as "0" for SimConnect, "1" for a DataRef and empty
            // for DCS.
            switch (binding.Kind)
            {
                case DedicatedEncoderBindingsStore.ActionKind.SimConnect:
                    // SimConnect and the X-Plane, LVar and DCS kinds all keep their target name in
                    // SimEvent; the kind decides which text box it belongs in.
                    TxtSimEvent.Text = binding.SimEvent ?? "";
                    TxtSimData.Text = binding.SimData?.ToString() ?? "0";
                    break;
                case DedicatedEncoderBindingsStore.ActionKind.Keyboard:
                    TxtKeyboard.Text = binding.KeyboardChord ?? "";
                    break;
                case DedicatedEncoderBindingsStore.ActionKind.XPlaneCommand:
                    TxtXPlaneCommand.Text = binding.SimEvent ?? "";
                    break;
                case DedicatedEncoderBindingsStore.ActionKind.XPlaneDataRef:
                    TxtXPlaneDataRef.Text = binding.SimEvent ?? "";
                    TxtXPlaneDataRefValue.Text = binding.SimData?.ToString() ?? "1";
                    break;
                case DedicatedEncoderBindingsStore.ActionKind.LVar:
                    TxtLVar.Text = binding.SimEvent ?? "";
                    break;
                case DedicatedEncoderBindingsStore.ActionKind.DcsCommand:
                    TxtDcsCommand.Text = binding.SimEvent ?? "";
                    TxtDcsValue.Text = binding.SimData?.ToString() ?? "";
                    ChkDcsPulse.IsChecked = binding.DcsPulse;
                    break;
                case DedicatedEncoderBindingsStore.ActionKind.SetFlag:
                case DedicatedEncoderBindingsStore.ActionKind.ClearFlag:
                case DedicatedEncoderBindingsStore.ActionKind.ToggleFlag:
                    TxtFlagName.Text = binding.FlagName ?? "";
                    break;
                case DedicatedEncoderBindingsStore.ActionKind.VJoyButton:
                    // SwitchToggle has no fields to restore, because its flag name is derived from
                    // the encoder index when saving.
                    _vjoyPicker.Load(binding.VJoyDeviceId, binding.VJoyButtonNumber);
                    break;
            }

            // The same view-model objects are placed in the list. Editing a condition replaces the
            // entry instead of changing the object.
            if (binding.Conditionals != null)
                foreach (var c in binding.Conditionals)
                    _conditionals.Add(c);
        }

        /// <summary>
        /// Keeps exactly one action editor visible for the chosen tag. An unrecognised tag hides
        /// all of them.
        /// </summary>
        private void CmbActionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores moments when nothing is selected, which also leaves all panels as they are.
            if (CmbActionType.SelectedItem is not ComboBoxItem item) return;
            var tag = item.Tag?.ToString() ?? "";

            PanelSimConnect.Visibility = tag == "SimConnect" ? Visibility.Visible : Visibility.Collapsed;
            PanelKeyboard.Visibility = tag == "Keyboard" ? Visibility.Visible : Visibility.Collapsed;
            PanelXPlaneCommand.Visibility = tag == "XPlaneCommand" ? Visibility.Visible : Visibility.Collapsed;
            PanelXPlaneDataRef.Visibility = tag == "XPlaneDataRef" ? Visibility.Visible : Visibility.Collapsed;
            PanelLVar.Visibility = tag == "LVar" ? Visibility.Visible : Visibility.Collapsed;
            PanelDcsCommand.Visibility = tag == "DcsCommand" ? Visibility.Visible : Visibility.Collapsed;
            PanelFlag.Visibility = (tag == "SetFlag" || tag == "ClearFlag" || tag == "ToggleFlag") ? Visibility.Visible : Visibility.Collapsed;
            // The null check covers a selection change that fires before the constructor has
            // created the switch info panel.
            if (_panelSwitchInfo != null)
                _panelSwitchInfo.Visibility = tag == "SwitchToggle" ? Visibility.Visible : Visibility.Collapsed;

            _vjoyPicker.Show(tag == "VJoyButton");
        }

        private void UpdateConditionalsVisibility()
        {
            TxtNoConditions.Visibility = _conditionals.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Names starting with L:, A: or B: (compared without regard to case) are variables, not
        /// events. They are sent to the LVar action editor and the action type switches to LVar.
        /// Any other name simply fills the SimConnect event box.
        /// </summary>
        private void BtnBrowseSimEvent_Click(object sender, RoutedEventArgs e)
        {
            var picker = new SimConnectPickerDialog(TxtSimEvent.Text, null) { Owner = this };
            if (picker.ShowDialog() == true && !string.IsNullOrEmpty(picker.SelectedEventName))
            {
                var selected = picker.SelectedEventName;
                if (selected.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
                    selected.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                    selected.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                {
                    // Existing LVar text is passed on only if it is already an encoded action
                    // (LVAR:/AVAR:/BVAR: prefix), so the action dialog can start from it; plain
                    // text is dropped.
                    var existingLVarValue = TxtLVar.Text.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                        || TxtLVar.Text.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                        || TxtLVar.Text.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase)
                        ? TxtLVar.Text : null;
                    var actionDlg = new LVarActionDialog(selected, existingLVarValue) { Owner = this };
                    if (actionDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(actionDlg.Encoded))
                    {
                        TxtLVar.Text = actionDlg.Encoded;
                        // The action type changes only when the LVar dialog returns a non-blank
                        // encoding; a cancelled dialog leaves the SimConnect selection in place.
                        for (int i = 0; i < CmbActionType.Items.Count; i++)
                        {
                            if (CmbActionType.Items[i] is ComboBoxItem item && item.Tag?.ToString() == "LVar")
                            {
                                CmbActionType.SelectedIndex = i;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    TxtSimEvent.Text = selected;
                }
            }
        }

        private void BtnClearSimEvent_Click(object sender, RoutedEventArgs e) => TxtSimEvent.Text = "";

        private void BtnRecordKeyboard_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new KeyCaptureWindow { Owner = this };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.ResultChord))
                TxtKeyboard.Text = dlg.ResultChord;
        }

        private void BtnClearKeyboard_Click(object sender, RoutedEventArgs e) => TxtKeyboard.Text = "";

        private void BtnBrowseXPlaneCommand_Click(object sender, RoutedEventArgs e)
        {
            var picker = new XPlaneCommandPickerDialog { Owner = this };
            if (picker.ShowDialog() == true && !string.IsNullOrEmpty(picker.SelectedCommand))
                TxtXPlaneCommand.Text = picker.SelectedCommand;
        }

        private void BtnClearXPlaneCommand_Click(object sender, RoutedEventArgs e) => TxtXPlaneCommand.Text = "";

        private void BtnBrowseXPlaneDataRef_Click(object sender, RoutedEventArgs e)
        {
            // The same picker as for X-Plane commands, created with "DREF" instead of no argument;
            // its result goes into the DataRef box.
            var picker = new XPlaneCommandPickerDialog("DREF") { Owner = this };
            if (picker.ShowDialog() == true && !string.IsNullOrEmpty(picker.SelectedCommand))
                TxtXPlaneDataRef.Text = picker.SelectedCommand;
        }

        private void BtnClearXPlaneDataRef_Click(object sender, RoutedEventArgs e) => TxtXPlaneDataRef.Text = "";

        /// <summary>
        /// Works out which variable to configure. Encoded text has its name decoded and is passed
        /// on for editing. Plain text gets "L:" added unless it already has it, so "MY_VAR" becomes
        /// "L:MY_VAR". Empty text, or a failed decode, falls back to picking a variable.
        /// </summary>
        private void BtnConfigureLVar_Click(object sender, RoutedEventArgs e)
        {
            var current = TxtLVar.Text;
            string varName = null;
            string existingEncoded = null;
            if (!string.IsNullOrWhiteSpace(current))
            {
                if (current.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) ||
                    current.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) ||
                    current.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase))
                {
                    if (Services.SimConnect.LVarActionCodec.TryDecode(current, out var spec))
                        varName = spec.Name;
                    // The encoded text is kept even if decoding fails; in that case varName stays
                    // null and the picker path below throws it away.
                    existingEncoded = current;
                }
                else
                {
                    varName = current.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                        ? current
                        : "L:" + current;
                }
            }
            if (string.IsNullOrWhiteSpace(varName))
            {
                // The picker is seeded with "L:". Cancelling it, or choosing nothing, leaves the
                // LVar text unchanged.
                var picker = new SimConnectPickerDialog("L:", null) { Owner = this };
                if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedEventName))
                    return;
                varName = picker.SelectedEventName;
                // A freshly picked variable has nothing to do with the old encoding, so none is
                // passed to the action dialog.
                existingEncoded = null;
            }
            var dlg = new LVarActionDialog(varName, existingEncoded) { Owner = this };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.Encoded))
                TxtLVar.Text = dlg.Encoded;
        }

        private void BtnClearLVar_Click(object sender, RoutedEventArgs e) => TxtLVar.Text = "";

        private void BtnBrowseDcsCommand_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DcsCommandPickerDialog(TxtDcsCommand.Text, null, true) { Owner = this };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedCommandId))
            {
                TxtDcsCommand.Text = dlg.SelectedCommandId;
                // The value suggested by the picker fills the value box only when it is blank, so
                // a value the user typed is not overwritten.
                if (dlg.SelectedValue.HasValue && string.IsNullOrWhiteSpace(TxtDcsValue.Text))
                    TxtDcsValue.Text = dlg.SelectedValue.Value.ToString();
            }
        }

        private void BtnClearDcsCommand_Click(object sender, RoutedEventArgs e)
        {
            // The value is cleared too, because it belongs to the command being removed.
            TxtDcsCommand.Text = "";
            TxtDcsValue.Text = "";
        }

        private void BtnSelectFlag_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new FlagSelectionDialog(TxtFlagName.Text) { Owner = this };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedFlagName))
                TxtFlagName.Text = dlg.SelectedFlagName;
        }

        private void BtnClearFlag_Click(object sender, RoutedEventArgs e) => TxtFlagName.Text = "";

        private void BtnAddCondition_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the condition editor for a new entry; cancelling or a null result
            // adds nothing.
            var dlg = new ConditionalActionEditDialog(null) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultOperation != null)
            {
                _conditionals.Add(dlg.ResultOperation);
                UpdateConditionalsVisibility();
            }
        }

        private void BtnEditCondition_Click(object sender, RoutedEventArgs e)
        {
            // Each row's Edit and Delete buttons carry their ConditionalOperationVm in Tag; clicks
            // without one are ignored.
            if (sender is Button btn && btn.Tag is ConditionalOperationVm vm)
            {
                var dlg = new ConditionalActionEditDialog(vm) { Owner = this };
                if (dlg.ShowDialog() == true && dlg.ResultOperation != null)
                {
                    // The edited result replaces the old entry at the same index, which keeps the
                    // order of the conditions. If the original is no longer in the list, the
                    // result is discarded.
                    int idx = _conditionals.IndexOf(vm);
                    if (idx >= 0)
                        _conditionals[idx] = dlg.ResultOperation;
                }
            }
        }

        private void BtnDeleteCondition_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is ConditionalOperationVm vm)
            {
                _conditionals.Remove(vm);
                // Refreshes the placeholder, which reappears once the last condition is deleted.
                UpdateConditionalsVisibility();
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // A new binding is built on every save; the binding passed to the constructor is never
            // changed.
            var binding = new DedicatedEncoderBindingsStore.EncoderBinding
            {
                EncoderIndex = _encoderIndex,
                Ring = _ring,
                Direction = _direction
            };

            if (CmbActionType.SelectedItem is ComboBoxItem item)
            {
                var tag = item.Tag?.ToString() ?? "";
                // A tag with no mapping becomes ActionKind.None, and no action fields are copied
                // for it.
                binding.Kind = tag switch
                {
                    "SimConnect" => DedicatedEncoderBindingsStore.ActionKind.SimConnect,
                    "Keyboard" => DedicatedEncoderBindingsStore.ActionKind.Keyboard,
                    "XPlaneCommand" => DedicatedEncoderBindingsStore.ActionKind.XPlaneCommand,
                    "XPlaneDataRef" => DedicatedEncoderBindingsStore.ActionKind.XPlaneDataRef,
                    "LVar" => DedicatedEncoderBindingsStore.ActionKind.LVar,
                    "SetFlag" => DedicatedEncoderBindingsStore.ActionKind.SetFlag,
                    "ClearFlag" => DedicatedEncoderBindingsStore.ActionKind.ClearFlag,
                    "DcsCommand" => DedicatedEncoderBindingsStore.ActionKind.DcsCommand,
                    "ToggleFlag" => DedicatedEncoderBindingsStore.ActionKind.ToggleFlag,
                    "SwitchToggle" => DedicatedEncoderBindingsStore.ActionKind.SwitchToggle,
                    "VJoyButton" => DedicatedEncoderBindingsStore.ActionKind.VJoyButton,
                    _ => DedicatedEncoderBindingsStore.ActionKind.None
                };

                switch (binding.Kind)
                {
                    case DedicatedEncoderBindingsStore.ActionKind.SimConnect:
                        binding.SimEvent = TxtSimEvent.Text;
                        // double.TryParse uses the current culture. Text that does not parse
                        // leaves SimData at its default instead of failing the save. The same
                        // applies to the DataRef and DCS values below.
                        if (double.TryParse(TxtSimData.Text, out var simData))
                            binding.SimData = simData;
                        break;
                    case DedicatedEncoderBindingsStore.ActionKind.Keyboard:
                        binding.KeyboardChord = TxtKeyboard.Text;
                        break;
                    case DedicatedEncoderBindingsStore.ActionKind.XPlaneCommand:
                        binding.SimEvent = TxtXPlaneCommand.Text;
                        break;
                    case DedicatedEncoderBindingsStore.ActionKind.XPlaneDataRef:
                        binding.SimEvent = TxtXPlaneDataRef.Text;
                        if (double.TryParse(TxtXPlaneDataRefValue.Text, out var xdValue))
                            binding.SimData = xdValue;
                        break;
                    case DedicatedEncoderBindingsStore.ActionKind.LVar:
                        binding.SimEvent = TxtLVar.Text;
                        break;
                    case DedicatedEncoderBindingsStore.ActionKind.DcsCommand:
                        binding.SimEvent = TxtDcsCommand.Text;
                        if (double.TryParse(TxtDcsValue.Text, out var dcsValue))
                            binding.SimData = dcsValue;
                        // An indeterminate check box counts as false.
                        binding.DcsPulse = ChkDcsPulse.IsChecked == true;
                        break;
                    case DedicatedEncoderBindingsStore.ActionKind.SetFlag:
                    case DedicatedEncoderBindingsStore.ActionKind.ClearFlag:
                    case DedicatedEncoderBindingsStore.ActionKind.ToggleFlag:
                        binding.FlagName = TxtFlagName.Text;
                        break;
                    case DedicatedEncoderBindingsStore.ActionKind.VJoyButton:
                        binding.VJoyDeviceId = _vjoyPicker.DeviceId;
                        binding.VJoyButtonNumber = _vjoyPicker.ButtonNumber;
                        break;
                    case DedicatedEncoderBindingsStore.ActionKind.SwitchToggle:
                        // Derived the same way as the switch info text, so encoder index 0 always
                        // toggles SWITCH_ENC1.
                        var autoFlagName = $"SWITCH_ENC{_encoderIndex + 1}";
                        binding.FlagName = autoFlagName;

                        // Auto-create flag definition if it doesn't exist
                        try
                        {
                            var flagStore = new FlagStore();
                            var existingFlags = flagStore.LoadAll();
                            // Names are compared without regard to case. A definition is saved
                            // only when none exists, and the runtime flag service reloads only
                            // after a save.
                            if (!existingFlags.Any(f => f.Name.Equals(autoFlagName, StringComparison.OrdinalIgnoreCase)))
                            {
                                flagStore.Save(new FlagStore.FlagDefinition
                                {
                                    Name = autoFlagName,
                                    Behavior = FlagStore.FlagBehavior.Toggle
                                });
                                // The runtime service may not exist; then only the stored
                                // definition is written.
                                FlagRuntimeService.Instance?.ReloadDefinitions();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure here is only logged. The binding is still saved with its
                            // flag name, even if no definition for the flag was created.
                            HcLog.Trace(nameof(DedicatedEncoderBindingDialog), $"[DedEncDialog] Failed to auto-create flag: {ex.Message}");
                        }
                        break;
                }
            }

            // With no conditions, Conditionals is left unset, which LoadExisting accepts through
            // its null check. A new list keeps later changes to the dialog's collection out of the
            // result.
            if (_conditionals.Count > 0)
                binding.Conditionals = new System.Collections.Generic.List<ConditionalOperationVm>(_conditionals);

            // ResultBinding is set before DialogResult, so the caller can read it as soon as
            // ShowDialog returns true.
            ResultBinding = binding;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling leaves ResultBinding null.
            DialogResult = false;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window counts as a cancel.
            DialogResult = false;
            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is held down, so the window is dragged
            // only for left-button presses on the title bar.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
