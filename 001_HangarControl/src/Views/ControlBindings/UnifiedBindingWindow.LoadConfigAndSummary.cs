/*
 * Loads the stored settings for the selected press type into the window's controls, lists a
 * one-line summary for every press type, copies those summaries to the clipboard, and formats
 * chained actions as indented text. LoadCurrentPressTypeConfig reads
 * _pressTypeConfigs[_currentPressType] and works in a fixed order. It shows the panel for the
 * action mode, blanks every action input, and then fills only the inputs for the stored action
 * type. After that it loads the step, toggle or sequence list, the conditions and the
 * de-duplicated conditional operations, and it ends by calling UpdateActionPanelVisibility and
 * UpdateBindingsSummary. _loadingConfig stays true for the whole load. UpdateBindingsSummary and
 * the copy handler both walk the press types in key order through GetConfigSummary.
 */
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HangarControl.Views.ControlBindings
{
    public partial class UnifiedBindingWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Copies one press type's config into the editor controls. It reads the config and does
        /// not write it back. Freshly built view models go into the lists, so the controls are
        /// rebuilt on every call.
        /// </summary>
        private void LoadCurrentPressTypeConfig()
        {
            // The flag is raised before any control is touched, and the finally block clears it,
            // so an exception partway through the load never leaves it set.
            _loadingConfig = true;
            try
            {
                // The lookup needs an entry for _currentPressType to already exist in
                // _pressTypeConfigs.
                var config = _pressTypeConfigs[_currentPressType];

                TxtCurrentPressType.Text = $"Configuring: {GetPressTypeDisplayName(_currentPressType)}";

                UpdateVoiceLinkButton();

                // Configure panel visibility based on mode
                var isSequence = config.ActionMode == ActionMode.Sequence;
                var isStep = config.ActionMode == ActionMode.Step;
                var isToggle = config.ActionMode == ActionMode.Toggle;
                var isSingle = config.ActionMode == ActionMode.Single;

                // At most one of these four panels is visible, matching the mode. A mode outside
                // the four collapses all of them.
                PanelSequence.Visibility = isSequence ? Visibility.Visible : Visibility.Collapsed;
                PanelStep.Visibility = isStep ? Visibility.Visible : Visibility.Collapsed;
                PanelToggle.Visibility = isToggle ? Visibility.Visible : Visibility.Collapsed;
                PanelBasicAction.Visibility = isSingle ? Visibility.Visible : Visibility.Collapsed;
                // Hold-repeat settings only make sense for a Hold press in Single mode, so every
                // other combination hides them.
                PanelHoldRepeat.Visibility = _currentPressType == PressType.Hold && isSingle ? Visibility.Visible : Visibility.Collapsed;

                // Action Mode
                CmbActionMode.SelectedIndex = (int)config.ActionMode;
                // The action mode combo just above uses the enum's numeric value as its index, so
                // its items must follow ActionMode's declaration order. ResetStepIndex is loaded
                // whatever the mode is.
                ChkResetStepIndex.IsChecked = config.ResetStepIndex;

                if (CmbItemProgressiveAxis != null)
                {
                    // The progressive-axis item is offered for Hold presses, and also whenever
                    // this config already uses ProgressiveAxis, so a stored selection can still be
                    // shown on other press types.
                    CmbItemProgressiveAxis.Visibility = (_currentPressType == PressType.Hold || config.ActionType == ActionType.ProgressiveAxis)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
                if (_txtProgressiveAxisHoldNote != null)
                {
                    // The note follows the inverse rule: it is hidden for Hold presses and shown
                    // for all others.
                    _txtProgressiveAxisHoldNote.Visibility = _currentPressType == PressType.Hold
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }

                // Action Type
                CmbActionType.SelectedIndex = config.ActionType switch
                {
                    ActionType.Keyboard => 0,
                    ActionType.SimConnect => 1,
                    ActionType.SimVar => 2,
                    ActionType.XPlaneCommand => 3,
                    ActionType.XPlaneDataRef => 4,
                    ActionType.DcsCommand => 5,
                    ActionType.SetFlag or ActionType.ClearFlag or ActionType.ToggleFlag => 6,
                    ActionType.MultiConditional => 9,
                    ActionType.HcVariable => 10,
                    ActionType.ReverseThrust => 11,
                    ActionType.VJoyButton => 12,
                    ActionType.VJoyAxis => 13,
                    ActionType.ProgressiveAxis => 14,
                    ActionType.RunExecutable => 15,
                    ActionType.SendNetwork => 16,
                    ActionType.TouchPanelPage => 17,
                    ActionType.TacPadControls => 18,
                    ActionType.Mouse => 19,
                    _ => 1
                };

                // Clear all inputs first
                TxtKeyboardDisplay.Text = "Not Bound";
                // The action type switch just above never produces indexes 7 or 8. It maps all
                // three flag types to 6 and falls back to 1 for any other type. Blanking every
                // input here means that fields for other action types never keep text from a
                // previously loaded press type.
                TxtKeyboardDisplay.Foreground = FindResource("App.TextSecondaryBrush") as System.Windows.Media.Brush;
                ChkKeyboardHold.IsChecked = false;
                // The keyboard hold option is only offered for SinglePress bindings.
                ChkKeyboardHold.Visibility = _currentPressType == PressType.SinglePress ? Visibility.Visible : Visibility.Collapsed;
                TxtSimEventName.Text = "";
                TxtSimEventData.Text = "";
                TxtVarName.Text = "";
                TxtVarValue.Text = "";
                TxtFlagName.Text = "";
                // Controls guarded with null checks, here and below, may not exist when this runs,
                // so they are skipped rather than dereferenced.
                if (CmbFlagOperation != null)
                {
                    CmbFlagOperation.SelectedIndex = 0;
                }
                TxtDcsCommand.Text = "";
                TxtDcsValue.Text = "";
                TxtXPlaneCommand.Text = "";
                TxtXPlaneDataRef.Text = "";
                TxtXPlaneDataRefValue.Text = "";
                TxtHcVarName.Text = "";
                TxtHcVarValue.Text = "";
                TxtHcVarMin.Text = "";
                TxtHcVarMax.Text = "";
                TxtExePath.Text = "";
                TxtExeArgs.Text = "";
                TxtExeWorkingDir.Text = "";
                TxtNetworkHost.Text = "";
                TxtNetworkPort.Text = "";
                TxtNetworkPayload.Text = "";
                if (_txtVarDataSource != null) _txtVarDataSource.Text = "";
                if (_txtVarDataUnits != null) _txtVarDataUnits.Text = "";
                if (_chkUseVarData != null) _chkUseVarData.IsChecked = false;
                if (_txtProgressiveAxisEvent != null) _txtProgressiveAxisEvent.Text = "";
                if (TxtVJoyButtonNumber != null) TxtVJoyButtonNumber.Text = "";
                if (TxtVJoyAxisValue != null) TxtVJoyAxisValue.Text = "";

                // Set action content based on type
                switch (config.ActionType)
                {
                    case ActionType.Keyboard:
                        // Only a null chord shows "Not Bound". An empty chord shows empty text,
                        // but it still gets the secondary brush, because the colour test treats
                        // null and empty alike.
                        TxtKeyboardDisplay.Text = config.KeyboardChord ?? "Not Bound";
                        ChkKeyboardHold.IsChecked = config.KeyboardHold;
                        TxtKeyboardDisplay.Foreground = string.IsNullOrEmpty(config.KeyboardChord)
                            ? FindResource("App.TextSecondaryBrush") as System.Windows.Media.Brush
                            : FindResource("App.TextBrush") as System.Windows.Media.Brush;
                        break;
                    case ActionType.SimConnect:
                        TxtSimEventName.Text = SimEventText.StripEditorArtifacts(config.SimConnectEvent);
                        TxtSimEventData.Text = config.SimConnectData ?? "";
                        var hasVarData = !string.IsNullOrWhiteSpace(config.SimDataSourceVar);
                        if (_chkUseVarData != null) _chkUseVarData.IsChecked = hasVarData;
                        if (_txtVarDataSource != null) _txtVarDataSource.Text = config.SimDataSourceVar ?? "";
                        // With no saved units, the units box shows "degrees".
                        if (_txtVarDataUnits != null) _txtVarDataUnits.Text = config.SimDataSourceUnits ?? "degrees";
                        if (_txtVarDataOffset != null) _txtVarDataOffset.Text = config.SimDataOffset.ToString();
                        // The variable-data panel is opened or closed to match whether a source
                        // variable is stored, so the checkbox and panel agree.
                        ToggleVarDataPanel(hasVarData);
                        UpdateLVarEditButtonVisibility();
                        break;
                    case ActionType.SimVar:
                        // The stored integers are used directly as combo indexes. A missing
                        // variable name shows the placeholder "L:VARIABLE_NAME", and a missing
                        // value shows "1".
                        CmbVarType.SelectedIndex = config.SimVarType;
                        TxtVarName.Text = config.SimVarName ?? "L:VARIABLE_NAME";
                        CmbVarAction.SelectedIndex = config.SimVarAction;
                        TxtVarValue.Text = config.SimVarValue ?? "1";
                        break;
                    case ActionType.XPlaneCommand:
                        // X-Plane and DCS bindings reuse the SimConnectEvent and SimConnectData
                        // fields for their command, dataref and value.
                        TxtXPlaneCommand.Text = config.SimConnectEvent ?? "";
                        break;
                    case ActionType.XPlaneDataRef:
                        TxtXPlaneDataRef.Text = config.SimConnectEvent ?? "";
                        TxtXPlaneDataRefValue.Text = config.SimConnectData ?? "";
                        break;
                    case ActionType.DcsCommand:
                        TxtDcsCommand.Text = config.SimConnectEvent ?? "";
                        TxtDcsValue.Text = config.SimConnectData ?? "";
                        ChkDcsPulse.IsChecked = config.DcsPulse;
                        ChkDcsSimTimedHold.IsChecked = config.DcsSimTimedHold;
                        // Invariant culture keeps '.' as the decimal separator whatever the user's
                        // locale is.
                        TxtDcsRelativeMin.Text = config.DcsRelativeMin.ToString(CultureInfo.InvariantCulture);
                        TxtDcsRelativeMax.Text = config.DcsRelativeMax.ToString(CultureInfo.InvariantCulture);
                        ChkDcsRelativeWrap.IsChecked = config.DcsRelativeWrap;
                        ChkDcsRelative.IsChecked = config.DcsRelative;
                        break;
                    case ActionType.SetFlag:
                    case ActionType.ClearFlag:
                    case ActionType.ToggleFlag:
                        TxtFlagName.Text = config.FlagName ?? "";
                        if (CmbFlagOperation != null)
                        {
                            // The operation combo is derived from the action type: ClearFlag gives
                            // 1, ToggleFlag gives 2, and SetFlag gives 0.
                            CmbFlagOperation.SelectedIndex = config.ActionType == ActionType.ClearFlag ? 1
                                : config.ActionType == ActionType.ToggleFlag ? 2
                                : 0;
                        }
                        break;
                    case ActionType.HcVariable:
                        TxtHcVarName.Text = config.HcVarName ?? "";
                        CmbHcVarAction.SelectedIndex = config.HcVarAction;
                        TxtHcVarValue.Text = config.HcVarValue ?? "0";
                        TxtHcVarMin.Text = config.HcVarMin ?? "";
                        TxtHcVarMax.Text = config.HcVarMax ?? "";
                        // Whether the min and max boxes are visible depends on the selected HC
                        // variable action.
                        UpdateHcVarRangeVisibility(config.HcVarAction);
                        break;
                    case ActionType.ReverseThrust:
                        UpdateReverseThrustDisplay(config);
                        break;
                    case ActionType.VJoyButton:
                        BuildVJoyPanel();
                        // Stored device ids start at 1 and combo indexes start at 0, so device 1
                        // selects index 0 and device 2 selects index 1.
                        if (CmbVJoyDevice != null) CmbVJoyDevice.SelectedIndex = (int)config.VJoyDeviceId - 1;
                        // In both vJoy branches the type combo uses 0 for a button and 1 for an
                        // axis.
                        if (CmbVJoyType != null) CmbVJoyType.SelectedIndex = 0;
                        if (TxtVJoyButtonNumber != null) TxtVJoyButtonNumber.Text = config.VJoyButtonNumber.ToString();
                        UpdateVJoyTypeVisibility();
                        break;
                    case ActionType.VJoyAxis:
                        BuildVJoyPanel();
                        if (CmbVJoyDevice != null) CmbVJoyDevice.SelectedIndex = (int)config.VJoyDeviceId - 1;
                        if (CmbVJoyType != null) CmbVJoyType.SelectedIndex = 1;
                        // The stored axis id is converted through GetVJoyAxisComboIndex rather
                        // than used directly as an index.
                        if (CmbVJoyAxis != null) CmbVJoyAxis.SelectedIndex = GetVJoyAxisComboIndex(config.VJoyAxisId);
                        if (TxtVJoyAxisValue != null) TxtVJoyAxisValue.Text = config.VJoyAxisValue.ToString();
                        UpdateVJoyTypeVisibility();
                        break;
                    case ActionType.ProgressiveAxis:
                        // The panel is built before its fields are filled. Its controls are the
                        // null-checked fields that follow.
                        BuildProgressiveAxisPanel();
                        if (_txtProgressiveAxisEvent != null) _txtProgressiveAxisEvent.Text = config.ProgressiveAxisEvent ?? "";
                        if (_txtProgressiveAxisRampMs != null) _txtProgressiveAxisRampMs.Text = config.ProgressiveAxisRampMs.ToString();
                        // The "F2" format with invariant culture shows a max value of 0.5 as
                        // "0.50".
                        if (_txtProgressiveAxisMaxValue != null) _txtProgressiveAxisMaxValue.Text = config.ProgressiveAxisMaxValue.ToString("F2", CultureInfo.InvariantCulture);
                        if (_cmbProgressiveAxisReleaseMode != null) _cmbProgressiveAxisReleaseMode.SelectedIndex = config.ProgressiveAxisReleaseMode;
                        if (_txtProgressiveAxisRampDownMs != null) _txtProgressiveAxisRampDownMs.Text = config.ProgressiveAxisRampDownMs.ToString();
                        UpdateProgressiveAxisRampDownVisibility();
                        break;
                    case ActionType.RunExecutable:
                        TxtExePath.Text = config.ExecutablePath ?? "";
                        TxtExeArgs.Text = config.ExecutableArgs ?? "";
                        TxtExeWorkingDir.Text = config.ExecutableWorkingDir ?? "";
                        CmbExeWindowStyle.SelectedIndex = config.ExecutableWindowStyle;
                        break;
                    case ActionType.TacPadControls:
                        if (CmbTacPadMode != null)
                        {
                            // Clamping keeps a stored value outside 0–2 on an existing entry: 5
                            // selects 2, and -1 selects 0.
                            CmbTacPadMode.SelectedIndex = Math.Clamp(config.TacPadMode, 0, 2);
                        }
                        break;
                    case ActionType.Mouse:
                        if (CmbMouseAction != null)
                        {
                            // The mouse action is clamped to combo indexes 0–6, so an out-of-range
                            // enum value selects the nearest end.
                            CmbMouseAction.SelectedIndex = Math.Clamp((int)config.MouseAction, 0, 6);
                        }
                        break;
                    case ActionType.TouchPanelPage:
                        PopulateTouchPanelTargets(config.TouchPanelTargetId);
                        if (CmbTouchPanelPageMode != null)
                        {
                            // Negative targets encode modes: -1 gives mode 0 and -2 gives mode 1.
                            // Any other value, including 0 and other negatives, gives mode 2.
                            CmbTouchPanelPageMode.SelectedIndex = config.TouchPanelPageTarget switch
                            {
                                -1 => 0,
                                -2 => 1,
                                _ => 2
                            };
                        }
                        if (TxtTouchPanelPageNumber != null)
                        {
                            // Page numbers are stored from 0 and shown from 1: a target of 4 shows
                            // "5". Any negative target shows "1", so -3 gives mode 2 with page
                            // "1".
                            TxtTouchPanelPageNumber.Text = config.TouchPanelPageTarget < 0
                                ? "1"
                                : (config.TouchPanelPageTarget + 1).ToString();
                        }
                        UpdateTouchPanelPageNumberVisibility();
                        break;
                    case ActionType.SendNetwork:
                        CmbNetworkProtocol.SelectedIndex = config.NetworkProtocol;
                        // A blank host shows the loopback address. A port of zero or below shows
                        // an empty box rather than "0".
                        TxtNetworkHost.Text = string.IsNullOrWhiteSpace(config.NetworkHost) ? "127.0.0.1" : config.NetworkHost;
                        TxtNetworkPort.Text = config.NetworkPort > 0 ? config.NetworkPort.ToString() : "";
                        TxtNetworkPayload.Text = config.NetworkPayload ?? "";
                        ChkNetworkNewline.IsChecked = config.NetworkAppendNewline;
                        break;
                    // MultiConditional has no fields of its own here. Its operations are loaded
                    // with the conditional operations further down.
                    case ActionType.MultiConditional:
                        // Will be populated below
                        break;
                }

                // Load step actions if in Step mode
                if (config.ActionMode == ActionMode.Step)
                {
                    // Clearing first stops a reload from appending to rows already shown. Steps
                    // are numbered from 1 in stored order.
                    StepActionsListView.Items.Clear();
                    if (config.StepActions != null)
                    {
                        int stepNum = 1;
                        foreach (var action in config.StepActions)
                        {
                            StepActionsListView.Items.Add(ConvertActionSpecToStepVm(action, stepNum++));
                        }
                    }
                }

                // Load toggle actions
                if (config.ActionMode == ActionMode.Toggle)
                {
                    LoadToggleActionsIntoPanel(config);
                }

                // Timing thresholds are loaded for every mode and action type.
                TxtShortPressMax.Text = config.ShortPressMaxMs.ToString();
                TxtLongPressMin.Text = config.LongPressMinMs.ToString();
                TxtDoubleTapWindow.Text = config.DoubleTapWindowMs.ToString();
                TxtHoldRepeat.Text = config.HoldRepeatMs.ToString();

                // Load sequence steps
                if (config.ActionMode == ActionMode.Sequence)
                {
                    // Each stored step is copied field by field into a new SequenceStepVm.
                    // ChainedActions is assigned by reference, so the view model and the config
                    // share that list. A null SequenceSteps gives an empty grid.
                    var steps = config.SequenceSteps?.Select(s => new SequenceStepVm
                    {
                        StepNumber = s.StepNumber,
                        ActionType = s.ActionType,
                        Command = s.Command,
                        DelayMs = s.DelayMs,
                        HoldMs = s.HoldMs,
                        DcsPulse = s.DcsPulse,
                        ChainedActions = s.ChainedActions,
                        ProgressiveAxisEvent = s.ProgressiveAxisEvent,
                        ProgressiveAxisRampMs = s.ProgressiveAxisRampMs,
                        ProgressiveAxisMaxValue = s.ProgressiveAxisMaxValue,
                        ProgressiveAxisReleaseMode = s.ProgressiveAxisReleaseMode,
                        ProgressiveAxisRampDownMs = s.ProgressiveAxisRampDownMs
                    }) ?? Enumerable.Empty<SequenceStepVm>();
                    GridSequence.ItemsSource = new ObservableCollection<SequenceStepVm>(steps);
                }

                // Load conditions with interleaved logic operators for display
                var conditionItems = new ObservableCollection<ConditionRowItemBase>();
                // A null condition list is treated as empty, which leaves the conditions list
                // blank.
                var conditions = config.Conditions ?? new List<ConditionVm>();
                for (int i = 0; i < conditions.Count; i++)
                {
                    var c = conditions[i];
                    // Conditions are copied into new view models, so editing a row does not change
                    // the stored ConditionVm objects.
                    var conditionVm = new ConditionVm
                    {
                        Variable = c.Variable,
                        Operator = c.Operator,
                        Value = c.Value,
                        Logic = c.Logic
                    };
                    conditionItems.Add(conditionVm);
                    
                    // Add logic operator if not the last item
                    if (i < conditions.Count - 1)
                    {
                        // Each operator row takes the Logic of the condition that follows it,
                        // defaulting to AND. For example, A, B(OR) and C(null) display as A, OR,
                        // B, AND, C. The first condition's Logic is therefore never shown.
                        conditionItems.Add(new LogicOperatorRowVm { OperatorType = conditions[i + 1].Logic ?? "AND" });
                    }
                }
                ConditionsListControl.ItemsSource = conditionItems;
                ChkEnableConditions.IsChecked = config.ConditionsEnabled;
                TxtConditionRetryInterval.Text = config.ConditionRetryIntervalMs.ToString();
                TxtConditionRetryTimeout.Text = config.ConditionRetryTimeoutMs.ToString();

                // Load conditional operations
                var conditionalOps = config.ConditionalOperations ?? new List<ConditionalOperationVm>();
                
                // If this is a MultiConditional action with populated MultiConditionalOperations, also load those
                if (config.ActionType == ActionType.MultiConditional && (conditionalOps.Count == 0 || conditionalOps == null))
                {
                    // For MultiConditional bindings, the separate MultiConditionalOperations list
                    // is only used when ConditionalOperations is empty, and only when that list is
                    // not null.
                    if (config.MultiConditionalOperations != null)
                    {
                        conditionalOps = config.MultiConditionalOperations;
                    }
                }

                // De-duplicate ops in case they were saved twice into both lists (desired behavior: preserve ones created via the
                // first Add operation button, which are initially saved into both lists)
                var condOpsList = conditionalOps;
                // Operations count as duplicates when their condition fields match and their true
                // and false actions give the same pipe-joined string of type, chord, sim event,
                // data, flag, pulse and HC variable fields. Only the first of each group is kept,
                // and groups appear in order of first occurrence. Differences in any action field
                // outside that string do not keep two operations apart.
                if (conditionalOps != null && conditionalOps.Count > 0)
                {
                    condOpsList = conditionalOps
                        .GroupBy(op => new
                        {
                            op.ConditionType,
                            op.FlagName,
                            op.VariableName,
                            op.Operator,
                            op.Value,
                            op.ButtonDeviceId,
                            op.ButtonIndex,
                            op.ButtonState,
                            TrueAction = op.ActionWhenTrue == null ? "<null>" : $"{op.ActionWhenTrue.ActionType}|{op.ActionWhenTrue.KeyboardChord}|{op.ActionWhenTrue.SimEvent}|{op.ActionWhenTrue.SimData}|{op.ActionWhenTrue.FlagName}|{op.ActionWhenTrue.DcsPulse}|{op.ActionWhenTrue.HcVarName}|{op.ActionWhenTrue.HcVarAction}|{op.ActionWhenTrue.HcVarValue}|{op.ActionWhenTrue.HcVarMin}|{op.ActionWhenTrue.HcVarMax}",
                            FalseAction = op.ActionWhenFalse == null ? "<null>" : $"{op.ActionWhenFalse.ActionType}|{op.ActionWhenFalse.KeyboardChord}|{op.ActionWhenFalse.SimEvent}|{op.ActionWhenFalse.SimData}|{op.ActionWhenFalse.FlagName}|{op.ActionWhenFalse.DcsPulse}|{op.ActionWhenFalse.HcVarName}|{op.ActionWhenFalse.HcVarAction}|{op.ActionWhenFalse.HcVarValue}|{op.ActionWhenFalse.HcVarMin}|{op.ActionWhenFalse.HcVarMax}"
                        })
                        .Select(g => g.First())
                        .ToList();
                }

                // Operations are copied into new view models for display. ActionWhenTrue and
                // ActionWhenFalse are assigned by reference, so those action objects stay shared
                // with the config.
                var newConditionalOpsCollection = new ObservableCollection<ConditionalOperationVm>(
                    condOpsList.Select(op => new ConditionalOperationVm
                    {
                        ConditionType = op.ConditionType,
                        FlagName = op.FlagName,
                        VariableName = op.VariableName,
                        Operator = op.Operator,
                        Value = op.Value,
                        ButtonDeviceId = op.ButtonDeviceId,
                        ButtonIndex = op.ButtonIndex,
                        ButtonState = op.ButtonState,
                        ActionWhenTrue = op.ActionWhenTrue,
                        ActionWhenFalse = op.ActionWhenFalse
                    })
                );
                ConditionalOperationsListControl.ItemsSource = newConditionalOpsCollection;

                TxtDescription.Text = config.Description ?? "";

                // The visibility pass and the summary refresh run last, after every control holds
                // the loaded values, and still while _loadingConfig is true.
                UpdateActionPanelVisibility();
                UpdateBindingsSummary();
            }
            finally
            {
                _loadingConfig = false;
            }
        }

        /// <summary>
        /// Builds one summary row per press type, ordered by key. Each call creates a new list and
        /// replaces ItemsSource, so the display is rebuilt from the current configs each time.
        /// </summary>
        private void UpdateBindingsSummary()
        {
            var summariesList = new List<BindingSummaryVm>();

            foreach (var kvp in _pressTypeConfigs.OrderBy(x => x.Key))
            {
                var pressType = kvp.Key;
                var config = kvp.Value;

                var summary = GetConfigSummary(config);
                summariesList.Add(new BindingSummaryVm
                {
                    PressTypeName = GetPressTypeDisplayName(pressType),
                    Summary = summary
                });
            }

            // Assigning a fresh list is what makes the control show the new rows, because a plain
            // List raises no change notifications.
            BindingsSummaryList.ItemsSource = summariesList;
        }

        /// <summary>
        /// Builds the same text the summary list shows, as "display name: summary" lines in key
        /// order, and places it on the clipboard. Any exception, including a clipboard failure, is
        /// written to the trace log and swallowed, so the click never throws.
        /// </summary>
        private void BtnCopyBindingSummary_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var lines = new List<string>();
                foreach (var kvp in _pressTypeConfigs.OrderBy(x => x.Key))
                {
                    var pressType = kvp.Key;
                    var config = kvp.Value;
                    var summary = GetConfigSummary(config);
                    lines.Add(GetPressTypeDisplayName(pressType) + ": " + summary);
                }

                var text = string.Join(Environment.NewLine, lines);
                // With no press types the joined text is empty, and the clipboard is left
                // untouched.
                if (string.IsNullOrWhiteSpace(text)) return;
                System.Windows.Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                HcLog.Trace("UnifiedBindingWindow", $"[UnifiedBindingWindow] Copy binding summary failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Renders a chain of actions as indented lines for a summary. It returns an empty string
        /// when the chain is null or empty, or when every entry is skipped.
        /// </summary>
        private static string FormatChainDetail(List<ButtonBindingStore.ActionSpec> chain, string indent)
        {
            if (chain == null || chain.Count == 0) return "";
            var lines = new List<string>();
            foreach (var c in chain)
            {
                // Null entries and entries whose Kind is None are skipped rather than printed.
                if (c == null || c.Kind == ButtonBindingStore.ActionKind.None) continue;
                // The display is chosen by priority. A sim event wins, shown through
                // LVarActionCodec.ToFriendlyDisplay. Next comes the keyboard chord, then "name =
                // value" for an HC variable, with "?" when the value is null. After that comes the
                // progressive-axis event, and last the entry's own ToDisplay().
                var display = string.IsNullOrEmpty(c.SimEvent)
                    ? string.IsNullOrEmpty(c.KeyboardChord)
                        ? (string.IsNullOrEmpty(c.HcVarName)
                            ? (!string.IsNullOrEmpty(c.ProgressiveAxisEvent) ? c.ProgressiveAxisEvent : c.ToDisplay())
                            : $"{c.HcVarName} = {c.HcVarValue?.ToString(CultureInfo.InvariantCulture) ?? "?"}")
                        : c.KeyboardChord
                    : LVarActionCodec.ToFriendlyDisplay(c.SimEvent);
                // The wait suffix appears only for a positive delay: 250 gives " [wait 250ms]",
                // while 0 gives nothing.
                var delay = c.ChainDelayMs > 0 ? $" [wait {c.ChainDelayMs}ms]" : "";
                lines.Add($"{indent}+ {display}{delay}");
            }
            // The leading "\n" lets the result be appended straight after a summary line. An
            // indent of two spaces and one 100 ms "Ctrl+A" chord gives "\n  + Ctrl+A [wait
            // 100ms]".
            return lines.Count > 0 ? "\n" + string.Join("\n", lines) : "";
        }
    }
}
