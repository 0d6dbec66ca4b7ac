/*
 * Event handlers for a binding window that edits one set of settings per press type. The settings
 * cover a reverse thrust profile, HC variables, conditional and multi-conditional operations,
 * condition rows, step actions and toggle ON/OFF positions. All handlers share the
 * _pressTypeConfigs dictionary and the _currentPressType key. Edits that must persist right away
 * call SaveCurrentPressTypeConfig to write the UI back into that entry. Save first stores the
 * current tab, then validates every entry, then adds a Release binding for reverse thrust where
 * needed, and only then publishes ResultConfigs and closes the window. Test also saves first and
 * then fires the resulting action once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Unified button configuration window with support for:
    /// - Press/Hold binding
    /// - Conditional actions with logic operators (AND/OR)
    /// - Multiple action types per press type
    /// </summary>
    public partial class UnifiedBindingWindow : Window, INotifyPropertyChanged
    {
        #region Reverse Thrust Configuration

        /// <summary>
        /// Opens the Reverse Thrust Configuration dialog and stores the result in the press type config.
        /// </summary>
        private void BtnConfigureReverse_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from parsing the stored profile or from the dialog is caught and shown
            // in an error box, so the binding window stays open.
            try
            {
                // With no entry for the current press type, config is null, so
                // ReverseThrustProfile.FromJson receives null and its result seeds the dialog.
                var config = _pressTypeConfigs.ContainsKey(_currentPressType)
                    ? _pressTypeConfigs[_currentPressType]
                    : null;

                // The profile is kept as a JSON string on the press type config, so it is parsed
                // on every open rather than cached as an object.
                var existingProfile = ReverseThrustProfile.FromJson(config?.ReverseThrustProfileJson);

                // Owner is set so the dialog is modal over this window and centred with it.
                var dialog = new ReverseThrustConfigDialog(existingProfile)
                {
                    Owner = this
                };

                // Nothing changes unless the dialog is confirmed and returns a non-null profile,
                // so cancelling leaves any stored JSON untouched.
                if (dialog.ShowDialog() == true && dialog.ResultProfile != null)
                {
                    // The entry is created only here, after confirmation, so opening and
                    // cancelling the dialog never adds an empty config to _pressTypeConfigs.
                    if (!_pressTypeConfigs.ContainsKey(_currentPressType))
                    {
                        _pressTypeConfigs[_currentPressType] = new PressTypeConfig { PressType = _currentPressType };
                    }

                    // The profile is serialized back to JSON before storage, and the status text
                    // below re-parses that same JSON.
                    _pressTypeConfigs[_currentPressType].ReverseThrustProfileJson = dialog.ResultProfile.ToJson();
                    // The status line is refreshed from the just-stored config, so it shows what
                    // will be saved rather than the dialog's object.
                    UpdateReverseThrustDisplay(_pressTypeConfigs[_currentPressType]);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(
                    this,
                    $"Failed to open Reverse Thrust Configuration:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Updates the reverse thrust status text block with a summary of configured steps.
        /// </summary>
        private void UpdateReverseThrustDisplay(PressTypeConfig config)
        {
            // Returns without change while the status text block is null, so this can be called
            // before the XAML elements exist.
            if (TxtReverseThrustStatus == null) return;

            var profile = ReverseThrustProfile.FromJson(config.ReverseThrustProfileJson);
            // When FromJson yields null, the status reads "Not configured" instead of an empty
            // step summary.
            if (profile == null)
            {
                TxtReverseThrustStatus.Text = "Not configured";
                return;
            }

            // Engage and disengage steps are summarized separately by DescribeSteps and shown on
            // two lines.
            var engageSummary = DescribeSteps(profile.EngageSteps);
            var disengageSummary = DescribeSteps(profile.DisengageSteps);
            TxtReverseThrustStatus.Text = $"Engage: {engageSummary}\nDisengage: {disengageSummary}";
        }

        #endregion

        #region HC Variable Manager

        /// <summary>
        /// The manager dialog's result is not checked, so the reload below runs however the dialog
        /// was closed.
        /// </summary>
        private void BtnManageHcVars_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new HcVariableManagerDialog
                {
                    Owner = this
                };
                // Modal call; execution continues only after the manager dialog closes.
                dlg.ShowDialog();

                // Refresh the runtime so new/renamed/deleted variables are reflected
                Services.ControlBindings.HcVariableRuntime.Instance.ReloadDefinitions();

                // If a variable was selected, populate the text box
                if (!string.IsNullOrWhiteSpace(dlg.SelectedVariableName))
                {
                    // Only a non-blank selected name overwrites the text box; otherwise the
                    // existing variable name is kept.
                    TxtHcVarName.Text = dlg.SelectedVariableName;
                }
            }
            catch (Exception ex)
            {
                // This handler reports errors with the standard WPF MessageBox, not with the
                // CustomMessageBox used by the reverse thrust and test handlers.
                System.Windows.MessageBox.Show(this,
                    $"Failed to open HC Variable Manager:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The range panel is shown only for action indexes 1 and 2. Any other index, including -1
        /// when nothing is selected, collapses it.
        /// </summary>
        private void UpdateHcVarRangeVisibility(int actionIndex)
        {
            var visibility = (actionIndex == 1 || actionIndex == 2) ? Visibility.Visible : Visibility.Collapsed;
            // Null check covers calls made before the panel element exists.
            if (PanelHcVarRange != null) PanelHcVarRange.Visibility = visibility;
        }

        private void CmbHcVarAction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while _loadingConfig is set, so selection changes made in code during a load
            // do not run this handler.
            if (_loadingConfig) return;
            UpdateHcVarRangeVisibility(CmbHcVarAction.SelectedIndex);
        }

        #endregion

        #region Conditional Operations (If/Then/Else)

        /// <summary>
        /// Passing null as the existing operation opens the edit dialog in create mode.
        /// </summary>
        private void BtnCreateConditionalOperation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open conditional action edit dialog for new operation
                var dialog = new ConditionalActionEditDialog(_deviceId, null)
                {
                    Owner = this
                };

                // Only a confirmed dialog with a result adds anything; cancel leaves the list and
                // the config as they were.
                if (dialog.ShowDialog() == true && dialog.ResultOperation != null)
                {
                    // Add to current config
                    var items = ConditionalOperationsListControl.ItemsSource as ObservableCollection<ConditionalOperationVm>;
                    // The "as" cast yields null when ItemsSource is unset or not an
                    // ObservableCollection of this VM type, and in that case a fresh collection
                    // replaces it.
                    if (items == null)
                    {
                        items = new ObservableCollection<ConditionalOperationVm>();
                        ConditionalOperationsListControl.ItemsSource = items;
                    }

                    // Adding to the ObservableCollection updates the bound list at once.
                    items.Add(dialog.ResultOperation);

                    // Save to config immediately
                    SaveCurrentPressTypeConfig();
                    // The list is written back into the config first and the summary refreshed
                    // second, so the summary is built after the config holds the new operation.
                    UpdateBindingsSummary();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    $"Failed to add conditional operation:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnEditConditionalOperation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both the sender and its Tag are checked with "as", and a mismatch returns
                // silently without a message.
                var button = sender as Button;
                if (button == null) return;

                var operation = button.Tag as ConditionalOperationVm;
                if (operation == null) return;

                // Open edit dialog with existing operation
                var dialog = new ConditionalActionEditDialog(_deviceId, operation)
                {
                    Owner = this
                };

                // The edited values are copied field by field into the existing VM instead of
                // swapping in dialog.ResultOperation, so the same object stays in the bound
                // collection. Any property added to the VM must also be copied here, or edits to
                // it are lost.
                if (dialog.ShowDialog() == true && dialog.ResultOperation != null)
                {
                    // Trigger UI refresh
                    operation.ConditionType = dialog.ResultOperation.ConditionType;
                    operation.FlagName = dialog.ResultOperation.FlagName;
                    operation.VariableName = dialog.ResultOperation.VariableName;
                    operation.Operator = dialog.ResultOperation.Operator;
                    operation.Value = dialog.ResultOperation.Value;
                    operation.ButtonDeviceId = dialog.ResultOperation.ButtonDeviceId;
                    operation.ButtonIndex = dialog.ResultOperation.ButtonIndex;
                    operation.ButtonState = dialog.ResultOperation.ButtonState;
                    operation.ActionWhenTrue = dialog.ResultOperation.ActionWhenTrue;
                    operation.ActionWhenFalse = dialog.ResultOperation.ActionWhenFalse;
                    // Signals the display summary change once, after every field has been copied.
                    operation.RaiseDisplaySummaryChanged();

                    // Save to config immediately
                    SaveCurrentPressTypeConfig();
                    UpdateBindingsSummary();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    $"Failed to edit conditional operation:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDeleteConditionalOperation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender that is not a Button, or a Tag that is not a ConditionalOperationVm,
                // ends the handler with no change and no message.
                var button = sender as Button;
                if (button == null) return;

                var operation = button.Tag as ConditionalOperationVm;
                if (operation == null) return;

                // Remove from current config
                var items = ConditionalOperationsListControl.ItemsSource as ObservableCollection<ConditionalOperationVm>;
                // If ItemsSource is not an ObservableCollection, nothing is removed and nothing is
                // saved.
                if (items != null)
                {
                    // Removal is by reference. If the operation is not in the list, Remove does
                    // nothing, but the save and summary refresh still run.
                    items.Remove(operation);

                    // Save to config immediately
                    SaveCurrentPressTypeConfig();
                    UpdateBindingsSummary();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    $"Failed to delete conditional operation:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnMultiConditional_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The indexer throws KeyNotFoundException when the current press type has no
                // entry; the catch below shows that as an error box.
                var config = _pressTypeConfigs[_currentPressType];

                // The dialog is seeded with the config's current multi-conditional list, so it
                // edits the existing operations rather than starting empty.
                var dialog = new MultiConditionalActionDialog(config.MultiConditionalOperations)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && dialog.ResultOperations != null)
                {
                    // The whole list is replaced by the dialog result, and the action type is
                    // switched to MultiConditional in the same step.
                    config.MultiConditionalOperations = dialog.ResultOperations;
                    config.ActionType = ActionType.MultiConditional;

                    // Save immediately so list stays updated
                    SaveCurrentPressTypeConfig();
                    // Update action type selection
                    CmbActionType.SelectedIndex = 9; // Multi-conditional type
                    // The save runs before the combo index is set to 9, and the summary refresh
                    // runs last, after both the config and the combo are updated.
                    UpdateBindingsSummary();

                    // The trace records how many operations were stored and for which press type.
                    HcLog.Trace(nameof(UnifiedBindingWindow),
                        $"[UnifiedBinding] Configured {dialog.ResultOperations.Count} multi-conditional operations for {_currentPressType}");
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this,
                    $"Failed to configure multi-conditional actions:\n\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Conditions

        private void BtnEditCondition_Click(object sender, RoutedEventArgs e)
        {
            // This handler has no try/catch, so an exception from the editor dialog is not turned
            // into a message box here.
            var button = sender as FrameworkElement;
            if (button != null)
            {
                var condition = button.Tag as ConditionVm;
                if (condition != null)
                {
                    // Open unified conditional editor which includes variable + operator + value
                    var dialog = new UnifiedConditionEditorDialog(
                        _deviceId,
                        condition.Variable,
                        condition.Operator,
                        condition.Value)
                    {
                        Owner = this
                    };

                    // On confirm, the results are written straight into the ConditionVm. Unlike
                    // the conditional-operation handlers, no SaveCurrentPressTypeConfig call
                    // happens here.
                    if (dialog.ShowDialog() == true)
                    {
                        condition.Variable = dialog.ResultVariable;
                        condition.Operator = dialog.ResultOperator;
                        condition.Value = dialog.ResultValue;
                    }
                }
            }
        }

        /// <summary>
        /// The conditions list mixes ConditionVm and LogicOperatorRowVm rows under
        /// ConditionRowItemBase, and this handler removes only an operator row.
        /// </summary>
        private void BtnRemoveOperator_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unified ItemsControl handles both conditions and operators
                var button = sender as FrameworkElement;
                // Each failed cast below writes a trace line and returns, so a mismatch is visible
                // in the log instead of throwing.
                if (button == null)
                {
                    HcLog.Trace(nameof(UnifiedBindingWindow),
                        "[RemoveOperator] Sender is not FrameworkElement");
                    return;
                }

                var operatorRow = button.Tag as LogicOperatorRowVm;
                if (operatorRow == null)
                {
                    HcLog.Trace(nameof(UnifiedBindingWindow),
                        "[RemoveOperator] Tag is not LogicOperatorRowVm");
                    return;
                }

                // The cast matches only an ObservableCollection of ConditionRowItemBase, so any
                // other ItemsSource leaves the list untouched.
                var items = ConditionsListControl.ItemsSource as ObservableCollection<ConditionRowItemBase>;
                if (items == null)
                {
                    HcLog.Trace(nameof(UnifiedBindingWindow),
                        "[RemoveOperator] ItemsSource is not ObservableCollection");
                    return;
                }

                // Only the clicked row is removed. Neighbouring rows are not changed, and no save
                // runs here.
                items.Remove(operatorRow);
                HcLog.Trace(nameof(UnifiedBindingWindow),
                    $"[RemoveOperator] Successfully removed operator: {operatorRow.OperatorType}");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    $"Error removing operator:\n\n{ex.Message}",
                    "Remove Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnRemoveCondition_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unified ItemsControl handles both conditions and operators
                var button = sender as FrameworkElement;
                if (button == null)
                {
                    HcLog.Trace(nameof(UnifiedBindingWindow),
                        "[RemoveCondition] Sender is not FrameworkElement");
                    return;
                }

                // A ConditionVm tag is required here; operator rows are handled by
                // BtnRemoveOperator_Click.
                var condition = button.Tag as ConditionVm;
                if (condition == null)
                {
                    HcLog.Trace(nameof(UnifiedBindingWindow),
                        "[RemoveCondition] Tag is not ConditionVm");
                    return;
                }

                var items = ConditionsListControl.ItemsSource as ObservableCollection<ConditionRowItemBase>;
                if (items == null)
                {
                    HcLog.Trace(nameof(UnifiedBindingWindow),
                        "[RemoveCondition] ItemsSource is not ObservableCollection");
                    return;
                }

                // Removal is by reference from the mixed collection, with no save; the traced
                // variable name identifies which condition went.
                items.Remove(condition);
                HcLog.Trace(nameof(UnifiedBindingWindow),
                    $"[RemoveCondition] Successfully removed condition: {condition.Variable}");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    $"Error removing condition:\n\n{ex.Message}",
                    "Remove Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Test & Save

        private void BtnTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Save current state
                SaveCurrentPressTypeConfig();

                // The lookup runs after SaveCurrentPressTypeConfig, so it sees whatever the UI
                // currently holds. If there is still no entry for the press type, an information
                // box is shown.
                if (!_pressTypeConfigs.TryGetValue(_currentPressType, out var config))
                {
                    CustomMessageBox.Show(this, "No configuration to test.", "Test Binding",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Only support testing Single action mode
                if (config.ActionMode != ActionMode.Single)
                {
                    // Only Single mode is tested; Sequence, Step and Toggle modes stop here with
                    // an information box.
                    CustomMessageBox.Show(this,
                        "Test Binding currently supports Single action mode.\n\n" +
                        "Sequence, Step, and Toggle modes cannot be tested from this dialog.",
                        "Test Binding",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Convert config to ActionSpec
                var spec = DeviceConfigView.ToActionSpec(config);
                // A null spec and one whose Kind is None are both treated as "nothing to test".
                if (spec == null || spec.Kind == ActionKind.None)
                {
                    CustomMessageBox.Show(this,
                        "No action configured to test.\n\n" +
                        "Configure an action first, then press Test Binding.",
                        "Test Binding",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Log what we're about to execute
                HcLog.Trace(nameof(UnifiedBindingWindow),
                    $"[TEST] Firing test action: Kind={spec.Kind}, SimEvent={spec.SimEvent}, Chord={spec.KeyboardChord}");

                // For Keyboard actions, use the quick tap version (no release needed)
                // For other actions (SimConnect, vJoy), fire normally
                if (spec.Kind == ActionKind.Keyboard && !string.IsNullOrWhiteSpace(spec.KeyboardChord))
                {
                    // Press and release the key quickly
                    KeyboardSender.PressChord(spec.KeyboardChord);
                    // The chord is pressed, and its release is scheduled 80 ms later on a
                    // continuation, so the handler returns without blocking the UI thread. For
                    // example, press happens at t=0 and release at about t=80 ms.
                    Task.Delay(80).ContinueWith(_ =>
                    {
                        try
                        {
                            // Exceptions during release are swallowed inside the continuation, so
                            // a failed release produces no message and no faulted-task error.
                            KeyboardSender.ReleaseChord(spec.KeyboardChord);
                        }
                        catch
                        {
                        }
                    });
                }
                else
                {
                    // Fire other action types normally
                    ActionExecutor.Execute(spec);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this,
                    $"Error testing binding:\n\n{ex.Message}",
                    "Test Binding Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Save current press type config
            SaveCurrentPressTypeConfig();

            // Validate all configurations
            foreach (var kvp in _pressTypeConfigs)
            {
                // Validation may change a config in place, for example by falling back to Single
                // mode. The loop stops at the first failing entry, in the dictionary's enumeration
                // order.
                if (!ValidateConfiguration(kvp.Value, out string error))
                {
                    CustomMessageBox.Show(this,
                        $"Validation error in {GetPressTypeDisplayName(kvp.Key)} configuration:\n\n{error}",
                        "Validation Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // Switch to the tab with the error
                    _currentPressType = kvp.Key;
                    // The current tab was saved at the top of this method, so switching
                    // _currentPressType to the failing entry loses no edits. The buttons are
                    // refreshed before the failing config is loaded into the UI.
                    UpdatePressTypeButtons();
                    LoadCurrentPressTypeConfig();
                    // The window stays open and nothing is published while any entry fails
                    // validation.
                    return;
                }
            }

            // Auto-create Release binding for Reverse Thrust configured on another press type
            // so that the disengage steps run when the button is released
            foreach (var kvp in _pressTypeConfigs.ToList())
            {
                // The loop iterates a ToList snapshot because it assigns into _pressTypeConfigs,
                // which would throw during a live dictionary enumeration. For example, Press set
                // to ReverseThrust with a profile and Release missing or None produces a Release
                // entry carrying the same JSON. A Release bound to another action is left alone.
                // When several press types use reverse thrust, the last one enumerated writes
                // Release.
                if (kvp.Value.ActionType == ActionType.ReverseThrust &&
                    !string.IsNullOrWhiteSpace(kvp.Value.ReverseThrustProfileJson) &&
                    kvp.Key != PressType.Release)
                {
                    // If Release is not configured or is also Reverse Thrust (or not set), create the Release binding
                    if (!_pressTypeConfigs.ContainsKey(PressType.Release) ||
                        _pressTypeConfigs[PressType.Release].ActionType == ActionType.None ||
                        _pressTypeConfigs[PressType.Release].ActionType == ActionType.ReverseThrust)
                    {
                        // The auto entry is built fresh, so any other settings on an existing
                        // Release reverse thrust entry are replaced. Only these fields and the
                        // copied timing are carried over.
                        var releaseConfig = new PressTypeConfig
                        {
                            PressType = PressType.Release,
                            ActionType = ActionType.ReverseThrust,
                            ReverseThrustProfileJson = kvp.Value.ReverseThrustProfileJson,
                            Description = "Auto: Reverse Thrust Disengage"
                        };
                        // Timing comes from the source press type's config through
                        // CopyBindingTiming.
                        CopyBindingTiming(kvp.Value, releaseConfig);
                        // This assignment creates or overwrites the Release entry, and it happens
                        // before ResultConfigs copies the dictionary.
                        _pressTypeConfigs[PressType.Release] = releaseConfig;
                    }
                }
            }

            // Store results
            ResultConfigs = new(_pressTypeConfigs);

            // Sync linked voice parameters to Voice Command Reference
            CommitVoiceLinks();

            // WasSaved and DialogResult are set before Close. Setting DialogResult only works on a
            // window opened with ShowDialog; WPF throws otherwise.
            WasSaved = true;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel discards everything by leaving ResultConfigs unset and WasSaved false.
            WasSaved = false;
            DialogResult = false;
            Close();
        }

        private bool ValidateConfiguration(PressTypeConfig config, out string error)
        {
            // error stays empty whenever the method returns true.
            error = string.Empty;

            // If sequence is empty, silently fallback to Single
            if (config.ActionMode == ActionMode.Sequence)
            {
                // An empty or null sequence is not an error: the mode becomes Single and the list
                // is cleared on the config itself.
                if (config.SequenceSteps == null || !config.SequenceSteps.Any())
                {
                    // Fallback to Single instead of erroring
                    config.ActionMode = ActionMode.Single;
                    config.SequenceSteps = null;
                }
            }

            // If step actions are empty, silently fallback to Single
            if (config.ActionMode == ActionMode.Step)
            {
                // Step mode with no step actions falls back to Single in the same way, clearing
                // StepActions.
                if (config.StepActions == null || !config.StepActions.Any())
                {
                    // Fallback to Single instead of erroring
                    config.ActionMode = ActionMode.Single;
                    config.StepActions = null;
                }
            }

            // Toggle mode validation - check if we have enough to configure
            if (config.ActionMode == ActionMode.Toggle)
            {
                // Check if either StepActions or sequences are configured
                bool hasToggleConfig =
                    (config.StepActions != null && config.StepActions.Any()) ||
                    (config.ToggleOnSequence != null && config.ToggleOnSequence.Any()) ||
                    (config.ToggleOffSequence != null && config.ToggleOffSequence.Any());

                // Toggle is kept if any one of StepActions, ToggleOnSequence or ToggleOffSequence
                // is non-empty. Otherwise it falls back to Single and StepActions is cleared.
                if (!hasToggleConfig)
                {
                    // Fallback to Single instead of erroring
                    config.ActionMode = ActionMode.Single;
                    config.StepActions = null;
                }
            }

            // The only case that fails validation is a condition with a blank or whitespace
            // variable, and the first such condition returns false.
            if (config.Conditions?.Any() == true)
            {
                foreach (var condition in config.Conditions)
                {
                    if (string.IsNullOrWhiteSpace(condition.Variable))
                    {
                        error = "All conditions must have a variable specified.";
                        return false;
                    }
                }
            }

            // NOTE: ActionType.None is intentionally allowed! It means "No action" and is a valid state.

            return true;
        }

        #endregion

        #region Step Action Management

        private void BtnAddStepAction_Click(object sender, RoutedEventArgs e)
        {
            // The new step is numbered one past the current item count, for example 4 when three
            // steps exist, and uses the default sequence action type.
            var newStep = new KeyCaptureWindow.StepActionVm
            {
                StepNumber = StepActionsListView.Items.Count + 1,
                ActionType = GetDefaultSequenceActionType(),
                Command = ""
            };

            var dialog = new StepActionEditDialog(newStep, true, false)
            {
                Owner = this
            };

            if (dialog.ShowDialog() == true && dialog.ResultAction != null)
            {
                // The dialog's result object is added, not newStep, and renumbering then keeps the
                // numbers consecutive.
                StepActionsListView.Items.Add(dialog.ResultAction);
                RenumberStepActions();
            }
        }

        private void BtnRemoveStepAction_Click(object sender, RoutedEventArgs e)
        {
            // Acts only on the selected item; with no selection or a non-step item, nothing
            // happens.
            if (StepActionsListView.SelectedItem is KeyCaptureWindow.StepActionVm stepAction)
            {
                StepActionsListView.Items.Remove(stepAction);
                RenumberStepActions();
            }
        }

        private void BtnEditStepAction_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The row's DataContext identifies which step the clicked edit button belongs to.
            var stepAction = button?.DataContext as KeyCaptureWindow.StepActionVm;

            if (stepAction != null)
            {
                var dialog = new StepActionEditDialog(stepAction, true, false)
                {
                    Owner = this
                };
                // Values are copied back onto the existing VM so its list position and StepNumber
                // stay the same; a field left out of this copy would not be edited.
                if (dialog.ShowDialog() == true && dialog.ResultAction != null)
                {
                    // Copy values back to the editing action
                    stepAction.ActionType = dialog.ResultAction.ActionType;
                    stepAction.Command = dialog.ResultAction.Command;
                    stepAction.DcsPulse = dialog.ResultAction.DcsPulse;
                    stepAction.ChainedActions = dialog.ResultAction.ChainedActions;
                    stepAction.ProgressiveAxisEvent = dialog.ResultAction.ProgressiveAxisEvent;
                    stepAction.ProgressiveAxisRampMs = dialog.ResultAction.ProgressiveAxisRampMs;
                    stepAction.ProgressiveAxisMaxValue = dialog.ResultAction.ProgressiveAxisMaxValue;
                    stepAction.ProgressiveAxisReleaseMode = dialog.ResultAction.ProgressiveAxisReleaseMode;
                    stepAction.ProgressiveAxisRampDownMs = dialog.ResultAction.ProgressiveAxisRampDownMs;
                }
            }
        }

        private void BtnStepMoveUp_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var stepAction = button?.DataContext as KeyCaptureWindow.StepActionVm;

            if (stepAction != null)
            {
                var items = StepActionsListView.Items;
                var index = items.IndexOf(stepAction);
                // The guard keeps the first item in place. For example, index 2 is removed and
                // reinserted at index 1, then all steps are renumbered.
                if (index > 0)
                {
                    items.RemoveAt(index);
                    items.Insert(index - 1, stepAction);
                    RenumberStepActions();
                }
            }
        }

        private void BtnStepMoveDown_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var stepAction = button?.DataContext as KeyCaptureWindow.StepActionVm;

            if (stepAction != null)
            {
                var items = StepActionsListView.Items;
                var index = items.IndexOf(stepAction);
                // The guard keeps the last item in place, so with three items only indexes 0 and 1
                // can move down.
                if (index < items.Count - 1)
                {
                    items.RemoveAt(index);
                    items.Insert(index + 1, stepAction);
                    RenumberStepActions();
                }
            }
        }

        /// <summary>
        /// Numbers are rewritten from 1 in current list order. For example, after moving the third
        /// of three steps up, the steps read 1, 2, 3 in their new order.
        /// </summary>
        private void RenumberStepActions()
        {
            int number = 1;
            foreach (KeyCaptureWindow.StepActionVm action in StepActionsListView.Items)
            {
                action.StepNumber = number++;
            }
        }

        private void LoadToggleActionsIntoPanel(PressTypeConfig config)
        {
            // Display StepActions[0] (ON) and StepActions[1] (OFF) summaries
            var onSpec = config.StepActions?.Count > 0 ? config.StepActions[0] : null;
            // Index 0 holds the ON action and index 1 the OFF action; a missing index shows as
            // null.
            var offSpec = config.StepActions?.Count > 1 ? config.StepActions[1] : null;

            // Check if we're using sequences instead
            if (config.ToggleOnSequence?.Count > 0)
            {
                // A non-empty ON sequence is shown in preference to the single ON action, as its
                // step count.
                TxtToggleOnAction.Text = $"Sequence: {config.ToggleOnSequence.Count} step(s)";
            }
            else
            {
                // A single action whose Kind is None counts as not configured.
                TxtToggleOnAction.Text = onSpec != null && onSpec.Kind != ActionKind.None
                    ? onSpec.ToDisplay()
                    : "Not configured";
            }

            if (config.ToggleOffSequence?.Count > 0)
            {
                // The OFF side follows the same rule: a non-empty sequence wins, otherwise the
                // single action at index 1 is shown.
                TxtToggleOffAction.Text = $"Sequence: {config.ToggleOffSequence.Count} step(s)";
            }
            else
            {
                TxtToggleOffAction.Text = offSpec != null && offSpec.Kind != ActionKind.None
                    ? offSpec.ToDisplay()
                    : "Not configured";
            }
        }

        private void BtnEditToggleOn_Click(object sender, RoutedEventArgs e)
        {
            // The indexer assumes the current press type already has an entry.
            var config = _pressTypeConfigs[_currentPressType];
            EditTogglePosition(config, 0, "ON", TxtToggleOnAction);
        }

        private void BtnEditToggleOff_Click(object sender, RoutedEventArgs e)
        {
            var config = _pressTypeConfigs[_currentPressType];
            EditTogglePosition(config, 1, "OFF", TxtToggleOffAction);
        }

        /// <summary>
        /// Edit ON or OFF position of a toggle button
        /// </summary>
        /// <param name="config">Press type configuration</param>
        /// <param name="positionIndex">0 for ON (StepActions[0]), 1 for OFF (StepActions[1])</param>
        /// <param name="positionLabel">"ON" or "OFF" for display</param>
        /// <param name="displayText">The TextBlock to update with new configuration</param>
        private void EditTogglePosition(PressTypeConfig config, int positionIndex, string positionLabel, TextBlock displayText)
        {
            // Ensure StepActions list has at least 2 items
            if (config.StepActions == null)
            {
                // StepActions is created and padded with default ActionSpecs so indexes 0 and 1
                // both exist. For example, a list with one item gets one more. This padding stays
                // on the config even if the user cancels below.
                config.StepActions = new List<ActionSpec>();
            }
            while (config.StepActions.Count < 2)
            {
                config.StepActions.Add(new ActionSpec());
            }

            // Get the sequence for this position
            var sequence = positionIndex == 0 ? config.ToggleOnSequence : config.ToggleOffSequence;
            // hasSequence is true only for a non-null sequence with at least one step; a null
            // sequence yields false.
            var hasSequence = sequence?.Count > 0;

            // Show dialog to choose between single action and sequence
            var choiceDialog = new TogglePositionChoiceDialog(positionLabel, hasSequence)
            {
                Owner = this
            };

            // Cancelling the choice dialog returns before the display refresh at the end.
            if (choiceDialog.ShowDialog() != true)
            {
                return; // User cancelled
            }

            // The stored spec is converted to a step VM numbered position plus one, for example 2
            // for OFF, then edited and converted back.
            if (choiceDialog.SelectedChoice == TogglePositionChoice.SingleAction)
            {
                // Edit single action
                var dialog = new StepActionEditDialog(ConvertActionSpecToStepVm(config.StepActions[positionIndex], positionIndex + 1), true, false)
                {
                    Owner = this
                };

                if (dialog.ShowDialog() == true && dialog.ResultAction != null)
                {
                    // Setting a single action clears that position's sequence, because the display
                    // prefers a non-empty sequence over the single action.
                    config.StepActions[positionIndex] = ConvertStepVmToActionSpec(dialog.ResultAction);
                    // When setting single action, clear any sequence for this position
                    if (positionIndex == 0)
                        config.ToggleOnSequence = null;
                    else
                        config.ToggleOffSequence = null;
                }
            }
            else if (choiceDialog.SelectedChoice == TogglePositionChoice.Sequence)
            {
                // Edit sequence
                var dialog = new ToggleSequenceDialog(positionLabel, sequence)
                {
                    Owner = this
                };

                // Only the sequence for this position is replaced; the single action at the same
                // index is kept.
                if (dialog.ShowDialog() == true)
                {
                    // Update the appropriate sequence
                    if (positionIndex == 0)
                        config.ToggleOnSequence = dialog.ResultSteps;
                    else
                        config.ToggleOffSequence = dialog.ResultSteps;
                }
            }
            else if (choiceDialog.SelectedChoice == TogglePositionChoice.ClearSequence)
            {
                // Clear the sequence
                if (positionIndex == 0)
                    config.ToggleOnSequence = null;
                else
                    config.ToggleOffSequence = null;
            }

            // Always update the display after any edit
            LoadToggleActionsIntoPanel(config);
        }

        private ActionSpec ConvertStepVmToActionSpec(KeyCaptureWindow.StepActionVm vm)
        {
            // Conversion is delegated to StepActionEditDialog so the toggle panel and the step
            // dialog map fields the same way.
            return StepActionEditDialog.VmToSpec(vm);
        }

        private KeyCaptureWindow.StepActionVm ConvertActionSpecToStepVm(ActionSpec spec, int stepNumber)
        {
            // The reverse mapping also comes from StepActionEditDialog, with the given step number
            // attached to the VM.
            return StepActionEditDialog.SpecToVm(spec, stepNumber);
        }

        #endregion
    }
}
