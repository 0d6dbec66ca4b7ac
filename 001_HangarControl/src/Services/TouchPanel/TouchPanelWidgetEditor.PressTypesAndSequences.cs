/*
 * Edits the actions a touch panel button performs for each press type (short, long, hold, release,
 * double tap), kept in _pressTypeData keyed by press type. One shared set of form controls serves
 * every press type, so switching tabs first saves the controls into the old entry, then loads the
 * new entry with _isLoading raised, then rebuilds the sequence list, step list, toggle boxes and
 * tabs. The sequence, step and toggle editors change the active entry's lists directly, redraw
 * them and then call ApplyToLiveWidget. Any action the step dialog returns as a Progressive Axis
 * is refused before it is stored.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Views;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// Inline editor panel for Touch Panel Button Widgets.
    /// </summary>
    public partial class TouchPanelWidgetEditor : UserControl
    {
        // ─── BuildPressTypeTabs ───
        private void BuildPressTypeTabs()
        {
            // Tabs are rebuilt from scratch on every call, so their colours always match the
            // current _activePressType and the stored data. SwitchPressType calls this again after
            // each switch.
            _pressTypeBar.Children.Clear();
            // Each pair is a tab label and the dictionary key used in _pressTypeData and
            // _activePressType.
            var types = new[] { ("Short", "short"), ("Long", "long"), ("Hold", "hold"), ("Release", "release"), ("DblTap", "doubletap") };
            foreach (var (display, key) in types)
            {
                bool isActive = key == _activePressType;
                // A press type counts as configured when its stored ActionTag is anything but
                // "None". Such tabs are drawn bold even when they are not active.
                bool hasAction = _pressTypeData.ContainsKey(key) && _pressTypeData[key].ActionTag != "None";
                string capturedKey = key;
                var tb = new ToggleButton
                {
                    Content = display, IsChecked = isActive, MinWidth = 54, Height = 24,
                    Margin = new Thickness(0, 0, 2, 0), Padding = new Thickness(6, 1, 6, 1),
                    Background = isActive ? Accent : ThemePalette.Bg(48, 48, 48),
                    Foreground = isActive ? Brushes.White : (hasAction ? Brushes.Gainsboro : FgDim),
                    BorderBrush = isActive ? Accent : BdInput, BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                    FontSize = 11, FontWeight = hasAction ? FontWeights.Bold : FontWeights.Normal
                };
                // Clicking the tab that is already active still runs a full save and reload of the
                // same press type.
                tb.Click += (_, _) => SwitchPressType(capturedKey);
                _pressTypeBar.Children.Add(tb);
            }
        }

        // ─── SwitchPressType ───
        private void SwitchPressType(string newType)
        {
            // Saving must come before _activePressType changes, because the controls still show
            // the old type. In the other order, the old values would be written into the new
            // type's entry.
            SaveFieldsToPressType(_activePressType);
            _activePressType = newType;
            // The previous flag value is restored afterwards instead of false, so a switch that
            // runs inside an outer load leaves the flag raised for the outer caller.
            var wasLoading = _isLoading;
            _isLoading = true;
            try { LoadFieldsFromPressType(newType); }
            finally { _isLoading = wasLoading; }

            // A press type with no stored entry is shown as a fresh PressTypeData and is not added
            // here. The next SaveFieldsToPressType adds it.
            var data = _pressTypeData.ContainsKey(newType) ? _pressTypeData[newType] : new PressTypeData();
            RefreshSequenceList(data);
            RefreshStepList(data);
            RefreshToggleBoxes(data);
            // Rebuilt after the switch so the newly active tab gets the accent colour.
            BuildPressTypeTabs();
            ShowActiveActionPanel();
            // Runs after loading so the visible panels follow the new type's action mode.
            UpdateActionModeVisibility();
        }

        // ─── SaveFieldsToPressType ───
        private void SaveFieldsToPressType(string pressType)
        {
            // The entry is created on first save, so every press type that was ever shown gets an
            // entry. If no action is picked, ActionTag is "None".
            if (!_pressTypeData.ContainsKey(pressType))
                _pressTypeData[pressType] = new PressTypeData();
            var d = _pressTypeData[pressType];

            // Flag and HcVar are two-level choices: the outer combo picks the family and the inner
            // combo's tag replaces it. For example, "Flag" with inner "ToggleFlag" stores
            // "ToggleFlag". LoadFieldsFromPressType reverses this mapping.
            d.ActionTag = (_cmbActionType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "None";
            if (d.ActionTag == "Flag")
                d.ActionTag = (_cmbFlagAction.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "SetFlag";
            else if (d.ActionTag == "HcVar")
                d.ActionTag = (_cmbHcVarAction.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "SetHcVar";

            d.ExePath = _txtExePath.Text;
            d.ExeArgs = _txtExeArgs.Text;
            d.ExeWorkingDir = _txtExeWorkingDir.Text;
            // Math.Max turns a SelectedIndex of -1 (no selection) into 0.
            d.ExeWindowStyle = Math.Max(0, _cmbExeWindowStyle.SelectedIndex);
            d.NetProtocol = Math.Max(0, _cmbNetProtocol.SelectedIndex);
            d.NetHost = _txtNetHost.Text;
            d.NetPort = _txtNetPort.Text;
            d.NetPayload = _txtNetPayload.Text;
            d.NetAppendNewline = _chkNetNewline.IsChecked == true;
            d.TacPadMode = Math.Max(0, _cmbTacPadMode.SelectedIndex);
            d.ActionMode = _cmbActionMode.SelectedIndex;
            d.SimEvent = _txtSimEvent.Text;
            d.SimData = _txtSimData.Text;
            d.KeyboardChord = _txtKeyboard.Text;
            d.XPlaneCmd = _txtXPlaneCmd.Text;
            d.XPlaneDataRef = _txtXPlaneDataRef.Text;
            d.XPlaneDataRefValue = _txtXPlaneDataRefValue.Text;
            d.DcsCmd = _txtDcsCmd.Text;
            d.DcsValue = _txtDcsValue.Text;
            d.DcsPulse = _chkDcsPulse.IsChecked == true;
            d.FlagName = _txtFlagName.Text;
            d.HcVarName = _txtHcVarName.Text;
            d.HcVarValue = _txtHcVarValue.Text;
            d.HcVarMin = _txtHcVarMin.Text;
            d.HcVarMax = _txtHcVarMax.Text;
            // Next and previous are stored as the markers "-1" and "-2" in PageNavTarget. Index
            // mode stores the typed text as it is. LoadFieldsFromPressType decodes the markers.
            var navMode = (_cmbPageNavMode.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "index";
            d.PageNavTarget = navMode == "next" ? "-1" : navMode == "prev" ? "-2" : _txtPageNavTarget.Text;
            d.PanelNavTargetId = (_cmbPanelTarget.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            // The device id falls back to 1 when the selected tag is missing or does not parse as
            // a uint.
            d.VJoyDeviceId = uint.TryParse((_cmbVJoyDevice.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out uint vdid) ? vdid : 1u;
            // The button number changes only when the text parses within 1..128. Input such as
            // "0", "200" or "abc" keeps the previously stored number.
            if (uint.TryParse(_txtVJoyButtonNumber.Text, out uint bn) && bn >= 1 && bn <= 128) d.VJoyButtonNumber = bn;
            // The axis tag is a hex string with a default of "0x30". Convert.ToUInt16 with base 16
            // accepts the 0x prefix, so "0x30" becomes 48.
            var axisTag = (_cmbVJoyAxis.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "0x30";
            d.VJoyAxisId = Convert.ToUInt16(axisTag, 16);
            // A parsed value is clamped: 40000 becomes 32767 and -5 becomes 0. Unparseable text
            // keeps the previous value.
            if (int.TryParse(_txtVJoyAxisValue.Text, out int av)) d.VJoyAxisValue = Math.Clamp(av, 0, 32767);
            var vjoyCmdType = (_cmbVJoyType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // The vJoy type combo flips the tag only between VJoyButton and VJoyAxis. Any other
            // stored action is left as it is.
            if (vjoyCmdType == "Axis" && d.ActionTag == "VJoyButton") d.ActionTag = "VJoyAxis";
            else if (vjoyCmdType == "Button" && d.ActionTag == "VJoyAxis") d.ActionTag = "VJoyButton";

            // Guard condition fields
            d.HasGuard = _chkGuardEnabled.IsChecked == true;
            // Guard values are saved even when the guard is unchecked, so turning it back on
            // restores them.
            d.GuardVarType = (_cmbGuardVarType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "lvar";
            d.GuardVariable = _txtGuardVariable.Text;
            d.GuardOperator = (_cmbGuardOperator.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "!=";
            d.GuardValue = _txtGuardValue.Text;
        }

        // ─── LoadFieldsFromPressType ───
        private void LoadFieldsFromPressType(string pressType)
        {
            // Uses the same fresh default as SwitchPressType and does not add an entry.
            var d = _pressTypeData.ContainsKey(pressType) ? _pressTypeData[pressType] : new PressTypeData();

            // Inverse of the two-level mapping in SaveFieldsToPressType: a stored flag or HcVar
            // action selects its family in the outer combo and the exact action in the inner
            // combo.
            if (d.ActionTag == "SetFlag" || d.ActionTag == "ClearFlag" || d.ActionTag == "ToggleFlag")
                { SelectComboByTag(_cmbActionType, "Flag"); SelectComboByTag(_cmbFlagAction, d.ActionTag); }
            else if (d.ActionTag == "SetHcVar" || d.ActionTag == "IncrementHcVar" || d.ActionTag == "DecrementHcVar")
                { SelectComboByTag(_cmbActionType, "HcVar"); SelectComboByTag(_cmbHcVarAction, d.ActionTag); }
            else
                SelectComboByTag(_cmbActionType, d.ActionTag);

            _txtExePath.Text = d.ExePath;
            _txtExeArgs.Text = d.ExeArgs;
            _txtExeWorkingDir.Text = d.ExeWorkingDir;
            // Stored indices are clamped to a fixed range before they are assigned, so an
            // out-of-range value selects an end item.
            _cmbExeWindowStyle.SelectedIndex = Math.Clamp(d.ExeWindowStyle, 0, 3);
            _cmbNetProtocol.SelectedIndex = Math.Clamp(d.NetProtocol, 0, 1);
            _txtNetHost.Text = d.NetHost;
            _txtNetPort.Text = d.NetPort;
            _txtNetPayload.Text = d.NetPayload;
            _chkNetNewline.IsChecked = d.NetAppendNewline;
            _cmbTacPadMode.SelectedIndex = Math.Clamp(d.TacPadMode, 0, 2);
            // The range 0..4 covers the five modes that UpdateActionModeVisibility handles.
            _cmbActionMode.SelectedIndex = Math.Clamp(d.ActionMode, 0, 4);
            _txtSimEvent.Text = d.SimEvent;
            _txtSimData.Text = d.SimData;
            _txtKeyboard.Text = d.KeyboardChord;
            _txtXPlaneCmd.Text = d.XPlaneCmd;
            _txtXPlaneDataRef.Text = d.XPlaneDataRef;
            _txtXPlaneDataRefValue.Text = d.XPlaneDataRefValue;
            _txtDcsCmd.Text = d.DcsCmd;
            _txtDcsValue.Text = d.DcsValue;
            _chkDcsPulse.IsChecked = d.DcsPulse;
            _txtFlagName.Text = d.FlagName;
            _txtHcVarName.Text = d.HcVarName;
            _txtHcVarValue.Text = d.HcVarValue;
            _txtHcVarMin.Text = d.HcVarMin;
            _txtHcVarMax.Text = d.HcVarMax;
            // Decodes the "-1" and "-2" markers back into next and previous mode, with "0" shown
            // in the target box. Any other value is treated as a page index.
            if (d.PageNavTarget == "-1")
                { SelectComboByTag(_cmbPageNavMode, "next"); _txtPageNavTarget.Text = "0"; }
            else if (d.PageNavTarget == "-2")
                { SelectComboByTag(_cmbPageNavMode, "prev"); _txtPageNavTarget.Text = "0"; }
            else
                { SelectComboByTag(_cmbPageNavMode, "index"); _txtPageNavTarget.Text = d.PageNavTarget; }
            // Runs after the nav mode combo is set, so the visible target fields match the loaded
            // mode.
            UpdatePageNavModeVisibility();
            SelectComboByTag(_cmbPanelTarget, d.PanelNavTargetId);
            SelectComboByTag(_cmbVJoyDevice, d.VJoyDeviceId.ToString());
            _txtVJoyButtonNumber.Text = d.VJoyButtonNumber.ToString();
            // Formats the id back into tag form with at least two uppercase hex digits, so 48
            // becomes "0x30", the same form as the default tag used when saving.
            SelectComboByTag(_cmbVJoyAxis, $"0x{d.VJoyAxisId:X2}");
            _txtVJoyAxisValue.Text = d.VJoyAxisValue.ToString();
            // Every action other than VJoyAxis, including non-vJoy actions, selects Button and
            // shows the button sub-panel.
            bool isAxis = d.ActionTag == "VJoyAxis";
            SelectComboByTag(_cmbVJoyType, isAxis ? "Axis" : "Button");
            _vjoyButtonSubPanel.Visibility = isAxis ? Visibility.Collapsed : Visibility.Visible;
            _vjoyAxisSubPanel.Visibility = isAxis ? Visibility.Visible : Visibility.Collapsed;

            // Guard condition fields
            _chkGuardEnabled.IsChecked = d.HasGuard;
            // Panel visibility is set directly alongside the check box instead of being left to
            // follow it.
            _guardPanel.Visibility = d.HasGuard ? Visibility.Visible : Visibility.Collapsed;
            SelectComboByTag(_cmbGuardVarType, d.GuardVarType);
            _txtGuardVariable.Text = d.GuardVariable;
            SelectComboByTag(_cmbGuardOperator, d.GuardOperator);
            _txtGuardValue.Text = d.GuardValue;
        }

        // ─── ActionMode ───
        private void UpdateActionModeVisibility()
        {
            // Modes are 0 single, 1 sequence, 2 step, and 3 and 4 toggle, where 4 also shows the
            // hint. An index of -1 hides every panel. The hint is checked for null because it may
            // not exist.
            int mode = _cmbActionMode.SelectedIndex;
            _singleActionPanel.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
            _sequencePanel.Visibility = mode == 1 ? Visibility.Visible : Visibility.Collapsed;
            _stepPanel.Visibility = mode == 2 ? Visibility.Visible : Visibility.Collapsed;
            _togglePanel.Visibility = (mode == 3 || mode == 4) ? Visibility.Visible : Visibility.Collapsed;
            if (_toggleFromVarHint != null)
                _toggleFromVarHint.Visibility = mode == 4 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ─── Sequence ───
        private void AddSequenceStep()
        {
            // Get-or-create: the assignment expression stores a new entry and also yields it.
            var d = _pressTypeData.TryGetValue(_activePressType, out var existing) ? existing : (_pressTypeData[_activePressType] = new PressTypeData());
            d.SequenceSteps.Add(new SeqStepEntry { ActionType = "Keyboard", Command = "", DelayMs = 0 });
            RefreshSequenceList(d);
        }

        private void AddSequencePause()
        {
            var d = _pressTypeData.TryGetValue(_activePressType, out var existing) ? existing : (_pressTypeData[_activePressType] = new PressTypeData());
            // A pause keeps DelayMs and its display text in step, for example 100 and "100 ms".
            // EditSequenceStep updates both together.
            var entry = new SeqStepEntry { ActionType = "Pause", Command = "100 ms", DelayMs = 100 };
            d.SequenceSteps.Add(entry);
            RefreshSequenceList(d);
        }

        private void EditSequenceStep()
        {
            // The list box index is used directly in SequenceSteps, which relies on
            // RefreshSequenceList adding exactly one item per step in the same order.
            if (_sequenceListBox.SelectedIndex < 0) return;
            if (!_pressTypeData.TryGetValue(_activePressType, out var d)) return;
            var entry = d.SequenceSteps[_sequenceListBox.SelectedIndex];

            if (entry.ActionType == "Pause")
            {
                var w = new TextPromptDialog { Owner = Window.GetWindow(this), Title = "Edit Pause Duration",
                    Prompt = "Pause duration (milliseconds):", InputText = entry.DelayMs.ToString() };
                // Only positive integers are accepted. Zero, negative or non-numeric input leaves
                // the pause unchanged.
                if (w.ShowDialog() == true && int.TryParse(w.InputText, out int ms) && ms > 0)
                { entry.DelayMs = ms; entry.Command = $"{ms} ms"; RefreshSequenceList(d); }
                return;
            }

            // Non-pause steps are edited in the step action dialog, with a 1-based step number for
            // display.
            var vm = new KeyCaptureWindow.StepActionVm
            {
                StepNumber = _sequenceListBox.SelectedIndex + 1,
                ActionType = entry.ActionType, Command = entry.Command,
                DcsPulse = entry.DcsPulse, ChainedActions = entry.ChainedActions
            };
            var editW = new StepActionEditDialog(vm, true, false, false) { Owner = Window.GetWindow(this) };
            if (editW.ShowDialog() == true && editW.ResultAction != null)
            {
                // A refused Progressive Axis leaves the existing entry untouched.
                if (RefuseProgressiveAxis(editW.ResultAction)) return;
                entry.ActionType = editW.ResultAction.ActionType;
                entry.Command = editW.ResultAction.Command;
                entry.DcsPulse = editW.ResultAction.DcsPulse;
                entry.ChainedActions = editW.ResultAction.ChainedActions;
                // LoadedSpec and Data are cleared whenever the action is replaced, so nothing
                // attached to the previous action stays on the new one.
                entry.LoadedSpec = null;
                entry.Data = null;
                RefreshSequenceList(d);
            }
        }

        private void EditSequenceHoldTime()
        {
            if (_sequenceListBox.SelectedIndex < 0) return;
            if (!_pressTypeData.TryGetValue(_activePressType, out var d)) return;
            var idx = _sequenceListBox.SelectedIndex;
            // Bounds check against the list so a stale selection cannot index past the end.
            if (idx >= d.SequenceSteps.Count) return;

            var entry = d.SequenceSteps[idx];
            // Pauses have no hold time, so the command does nothing for them.
            if (entry.ActionType == "Pause") return;

            var w = new TextPromptDialog
            {
                Owner = Window.GetWindow(this),
                Title = "Hold Time",
                Prompt = "Keep the vJoy button or key down for (milliseconds, 0 = a normal tap):",
                InputText = entry.HoldMs.ToString()
            };
            // Zero is allowed and, per the prompt, means a normal tap. Larger values are capped,
            // so 90000 is stored as 60000.
            if (w.ShowDialog() == true && int.TryParse(w.InputText, out int ms) && ms >= 0)
            {
                entry.HoldMs = Math.Min(ms, 60000);
                RefreshSequenceList(d);
                // Refreshing clears the list box items, which loses the selection, so it is
                // restored here.
                _sequenceListBox.SelectedIndex = idx;
            }
        }

        private void RemoveSequenceStep()
        {
            if (_sequenceListBox.SelectedIndex < 0) return;
            if (!_pressTypeData.TryGetValue(_activePressType, out var d)) return;
            // Removing a step shifts later steps up one place, and the refresh renumbers them.
            d.SequenceSteps.RemoveAt(_sequenceListBox.SelectedIndex);
            RefreshSequenceList(d);
        }

        private void RefreshSequenceList(PressTypeData d)
        {
            // Items are numbered from 1 and show the step's ToString text, for example "2. …" for
            // the second step.
            _sequenceListBox.Items.Clear();
            for (int i = 0; i < d.SequenceSteps.Count; i++)
            {
                var s = d.SequenceSteps[i];
                _sequenceListBox.Items.Add(new ListBoxItem
                {
                    Content = $"{i + 1}. {s}", Foreground = FgNormal, Background = Brushes.Transparent
                });
            }
            // Every list rebuild, including the one done during SwitchPressType, is followed by
            // ApplyToLiveWidget.
            ApplyToLiveWidget();
        }

        // ─── Step Actions ───
        private void AddStepAction()
        {
            var d = _pressTypeData.TryGetValue(_activePressType, out var existing) ? existing : (_pressTypeData[_activePressType] = new PressTypeData());
            // A new step starts as SimConnect with an empty command until it is edited.
            d.StepActions.Add(new StepActionEntry { ActionType = "SimConnect", Command = "" });
            RefreshStepList(d);
        }

        private void EditStepAction()
        {
            if (_stepListBox.SelectedIndex < 0) return;
            if (!_pressTypeData.TryGetValue(_activePressType, out var d)) return;
            // As with sequences, this relies on list box items matching StepActions one to one.
            var entry = d.StepActions[_stepListBox.SelectedIndex];

            var vm = new KeyCaptureWindow.StepActionVm
            {
                StepNumber = _stepListBox.SelectedIndex + 1,
                ActionType = entry.ActionType, Command = entry.Command,
                DcsPulse = entry.DcsPulse, ChainedActions = entry.ChainedActions
            };
            var w = new StepActionEditDialog(vm, true, false, false) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.ResultAction != null)
            {
                if (RefuseProgressiveAxis(w.ResultAction)) return;
                entry.ActionType = w.ResultAction.ActionType;
                entry.Command = w.ResultAction.Command;
                entry.DcsPulse = w.ResultAction.DcsPulse;
                entry.ChainedActions = w.ResultAction.ChainedActions;
                entry.LoadedSpec = null;
                entry.Data = null;
                RefreshStepList(d);
            }
        }

        private void RemoveStepAction()
        {
            if (_stepListBox.SelectedIndex < 0) return;
            if (!_pressTypeData.TryGetValue(_activePressType, out var d)) return;
            d.StepActions.RemoveAt(_stepListBox.SelectedIndex);
            RefreshStepList(d);
        }

        private void RefreshStepList(PressTypeData d)
        {
            _stepListBox.Items.Clear();
            for (int i = 0; i < d.StepActions.Count; i++)
            {
                var s = d.StepActions[i];
                _stepListBox.Items.Add(new ListBoxItem
                {
                    Content = $"Step {i + 1}: {s}", Foreground = FgNormal, Background = Brushes.Transparent
                });
            }
            ApplyToLiveWidget();
        }

        // ─── Toggle ───
        private void EditToggleAction(bool isOn)
        {
            // Toggle editing may be the first edit of a press type, so its entry is created here
            // if it is missing.
            if (!_pressTypeData.TryGetValue(_activePressType, out var d))
            {
                d = new PressTypeData();
                _pressTypeData[_activePressType] = d;
            }

            // Toggle mode reuses StepActions: slot 0 holds the on action and slot 1 the off
            // action.
            var idx = isOn ? 0 : 1;
            var existing = d.StepActions.Count > idx ? d.StepActions[idx] : null;
            var actionType = existing?.ActionType;
            // A missing, empty or "(none)" type opens the editor as SimConnect. DcsPulse defaults
            // to true when the slot is empty.
            if (string.IsNullOrEmpty(actionType) || actionType == "(none)") actionType = "SimConnect";

            var vm = new KeyCaptureWindow.StepActionVm
            {
                StepNumber = isOn ? 1 : 2,
                ActionType = actionType,
                Command = existing?.Command ?? "",
                DcsPulse = existing?.DcsPulse ?? true,
                ChainedActions = existing?.ChainedActions
            };
            var w = new StepActionEditDialog(vm, true, false, false) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.ResultAction != null)
            {
                if (RefuseProgressiveAxis(w.ResultAction)) return;
                var result = new StepActionEntry
                {
                    ActionType = w.ResultAction.ActionType, Command = w.ResultAction.Command,
                    DcsPulse = w.ResultAction.DcsPulse, ChainedActions = w.ResultAction.ChainedActions
                };

                // The list is rebuilt as exactly two entries with the other slot kept. A missing
                // other slot becomes an empty placeholder, so editing off on an empty list gives
                // [empty, result]. Entries past the second are dropped.
                var oppositeIndex = isOn ? 1 : 0;
                var opposite = d.StepActions.Count > oppositeIndex
                    ? d.StepActions[oppositeIndex]
                    : new StepActionEntry { ActionType = "", Command = "" };
                d.StepActions.Clear();
                d.StepActions.Add(isOn ? result : opposite);
                d.StepActions.Add(isOn ? opposite : result);

                // RefreshToggleBoxes does not call ApplyToLiveWidget, so it is called explicitly
                // afterwards.
                RefreshToggleBoxes(d);
                ApplyToLiveWidget();
            }
        }

        private void RefreshToggleBoxes(PressTypeData d)
        {
            // A missing slot shows both of its boxes blank.
            var onStep = d.StepActions.Count > 0 ? d.StepActions[0] : null;
            var offStep = d.StepActions.Count > 1 ? d.StepActions[1] : null;
            _txtToggleOnType.Text = onStep != null ? StepTypeDisplay(onStep.ActionType, onStep.Command) : "";
            _txtToggleOnCmd.Text = onStep != null ? StepCommandDisplay(onStep.ActionType, onStep.Command) : "";
            _txtToggleOffType.Text = offStep != null ? StepTypeDisplay(offStep.ActionType, offStep.Command) : "";
            _txtToggleOffCmd.Text = offStep != null ? StepCommandDisplay(offStep.ActionType, offStep.Command) : "";
        }

        /// <summary>
        /// Touch Panel buttons cannot drive a Progressive Axis ramp, so such an action is refused here.
        /// </summary>
        /// <returns>True (and shows a notice) if the action is a Progressive Axis and must not be stored.</returns>
        private bool RefuseProgressiveAxis(KeyCaptureWindow.StepActionVm vm)
        {
            // The comparison ignores case. A null action is never refused.
            if (vm == null || !string.Equals(vm.ActionType, "ProgressiveAxis",
                    StringComparison.OrdinalIgnoreCase))
                return false;

            HangarControl.Views.CustomMessageBox.Show(Window.GetWindow(this),
                "Progressive Axis ramps an axis while a controller button is held down, and a Touch Panel button " +
                "cannot drive that ramp.\n\nFor an axis on a Touch Panel, use a Slider widget in Continuous mode. " +
                "Otherwise pick a different action for this step.",
                "Progressive Axis not available",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Returning true makes each caller return before it stores anything.
            return true;
        }

        /// <summary>
        /// Friendly action-type name for the on/off step boxes. A SimConnect step whose command is an encoded
        /// variable action is shown as "SimVar / LVar".
        /// </summary>
        private static string StepTypeDisplay(string actionType, string command)
        {
            // The type is trimmed and compared without case, and only SimConnect commands are
            // checked for the encoded variable form.
            if (string.Equals(actionType?.Trim(), "SimConnect", StringComparison.OrdinalIgnoreCase)
                && IsEncodedVarAction(command))
                return "SimVar / LVar";

            return ActionTypeNames.ForStepType(actionType);
        }

        /// <summary>
        /// Readable description of the step command. Falls back to the raw text when it cannot be described.
        /// </summary>
        private static string StepCommandDisplay(string actionType, string command)
        {
            // A null or empty command shows "(not set)". If describing the command throws, the raw
            // command text is shown instead.
            if (string.IsNullOrEmpty(command)) return "(not set)";
            try { return ActionTypeNames.DescribeStepCommand(actionType, command); }
            catch { return command; }
        }

        // ─── Guard ───
        private void BrowseGuardVariable()
        {
            // The variable type comes from the guard type combo's tag, and the chosen name is
            // written into the guard variable box.
            var varType = (_cmbGuardVarType.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            BrowseVariableByType(varType, _txtGuardVariable, null);
        }
    }
}
