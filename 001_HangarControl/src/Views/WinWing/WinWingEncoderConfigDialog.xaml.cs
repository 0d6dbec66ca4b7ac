/*
 * Edits what one rotary encoder on a scoped device does: its clockwise and counter-clockwise
 * turns, an optional push switch, and optional turn-speed settings. The constructor reads the
 * saved Short actions for the CW and CCW button indices from a ButtonBindingStore into fields.
 * Each button handler opens a sub-dialog and stages its result in those fields or in the pending
 * push binding, then refreshes the summary texts. This dialog writes bindings to the store only in
 * SaveBindings, which runs from the OK handler after the turn-speed settings are read into
 * TurnSpeedResult. Cancel and the close button discard everything staged here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using HangarControl.Services.ControlBindings;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Views.WinWing;

public partial class WinWingEncoderConfigDialog : Window
{
    /// <summary>
    /// Used only to title the push-switch binding window; the window title is built from the
    /// constructor argument directly.
    /// </summary>
    private readonly string _encoderName;
    private readonly ButtonBindingStore _store;
    /// <summary>
    /// Staged CW action, saved on OK as the Short action of the CW binding; null means the turn
    /// does nothing.
    /// </summary>
    private ButtonBindingStore.ActionSpec? _cwAction;
    private ButtonBindingStore.ActionSpec? _ccwAction;
    /// <summary>
    /// Key for every Load, Save and Clear against the store in this dialog.
    /// </summary>
    private readonly Guid _scopedDeviceId;
    private readonly int _cwButtonIndex;
    private readonly int _ccwButtonIndex;
    /// <summary>
    /// A negative value means the encoder has no push switch, which hides the push section and
    /// skips all push handling.
    /// </summary>
    private readonly int _pushButtonIndex;
    /// <summary>
    /// Push binding staged this session; null together with _pushChanged set means the push binding
    /// is to be cleared on OK.
    /// </summary>
    private ButtonBindingStore.ButtonBinding? _pendingPush;
    /// <summary>
    /// Tells "not edited" apart from "edited to nothing", because _pendingPush is null in both
    /// cases; CurrentPush and SaveBindings rely on it.
    /// </summary>
    private bool _pushChanged;

    // Per-axis turn-speed mechanic state (null when this encoder doesn't expose the mechanic).
    // TurnSpeedResult is null when this encoder has no turn-speed section, else the config read on OK.
    private readonly Services.Input.EncoderClickAccel? _turnSpeed;
    /// <summary>
    /// Set only when OK is clicked, so it stays null after Cancel or when no turn-speed settings
    /// were passed in.
    /// </summary>
    public Services.Input.EncoderClickAccel? TurnSpeedResult { get; private set; }

    /// <summary>
    /// Pass a negative pushButtonIndex (the default) for an encoder without a push switch, and null
    /// turnSpeed to hide the turn-speed section.
    /// </summary>
    public WinWingEncoderConfigDialog(Guid scopedDeviceId, string encoderName, int cwButtonIndex, int ccwButtonIndex, int pushButtonIndex = -1,
        Services.Input.EncoderClickAccel? turnSpeed = null)
    {
        InitializeComponent();
        // In the light theme the Clear All button gets a dark red text and border.
        if (Helpers.ThemePalette.IsLight)
        {
            var red = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xA8, 0x1E, 0x1E));
            BtnClearAll.Foreground = red; BtnClearAll.BorderBrush = red;
        }

        _scopedDeviceId = scopedDeviceId;
        _encoderName = encoderName;
        _cwButtonIndex = cwButtonIndex;
        _ccwButtonIndex = ccwButtonIndex;
        _pushButtonIndex = pushButtonIndex;
        // Each dialog opens its own store instance and reads saved bindings from it.
        _store = new ButtonBindingStore();

        TitleText.Text = $"CONFIGURE {encoderName.ToUpper()} ENCODER";
        PushSection.Visibility = _pushButtonIndex >= 0 ? Visibility.Visible : Visibility.Collapsed;

        // Turn-speed mechanic section (per-axis). Hidden for other encoders.
        _turnSpeed = turnSpeed?.Clone();
        TurnSpeedSection.Visibility = _turnSpeed != null ? Visibility.Visible : Visibility.Collapsed;
        // Runs after InitializeComponent because it fills combo boxes defined in the XAML.
        if (_turnSpeed != null) LoadTurnSpeed(_turnSpeed);

        // Loads before summarising so the summaries show the saved actions; the push summary reads
        // the store itself through CurrentPush.
        LoadExistingBindings();
        UpdateActionSummaries();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => DragMove();
    /// <summary>
    /// Closing from the title bar counts as cancel; nothing is saved.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    /// <summary>
    /// Reads only the Short action of each turn binding; a binding with no Short action leaves the
    /// field null and shows "No action".
    /// </summary>
    private void LoadExistingBindings()
    {
        // Scoped device id (not the bare VID/PID) — an unqualified 044F:B305 lookup
        // could surface another instance's binding.
        var cwBinding = _store.Load(_scopedDeviceId, _cwButtonIndex);
        if (cwBinding?.Short != null)
        {
            _cwAction = cwBinding.Short;
        }

        var ccwBinding = _store.Load(_scopedDeviceId, _ccwButtonIndex);
        if (ccwBinding?.Short != null)
        {
            _ccwAction = ccwBinding.Short;
        }
    }

    private void SaveBindings()
    {
        // Save CW binding - only Short action (MMU route).
        var cwBinding = _store.Load(_scopedDeviceId, _cwButtonIndex) ?? new ButtonBindingStore.ButtonBinding { ButtonIndex = _cwButtonIndex };
        cwBinding.ButtonIndex = _cwButtonIndex; // Ensure correct index
        // Only Short is replaced; other fields of a loaded binding are written back as they were
        // loaded.
        cwBinding.Short = _cwAction;
        // Only stamp Cleared=false when a real action exists; a blank CW must
        // still save as a dead/cleared CW, otherwise it'd fire the CCW payload.
        if (_cwAction != null) cwBinding.Cleared = false;
        // Saved even when the CW action is null, so the CW record stays separate from the CCW one.
        _store.Save(_scopedDeviceId, cwBinding);

        // Save CCW binding - only Short action (MMU route).
        var ccwBinding = _store.Load(_scopedDeviceId, _ccwButtonIndex) ?? new ButtonBindingStore.ButtonBinding { ButtonIndex = _ccwButtonIndex };
        ccwBinding.ButtonIndex = _ccwButtonIndex; // Ensure correct index
        ccwBinding.Short = _ccwAction;
        if (_ccwAction != null) ccwBinding.Cleared = false;
        _store.Save(_scopedDeviceId, ccwBinding);

        // Push-switch binding — written only when changed this session; an empty
        // binding clears it.
        if (_pushButtonIndex >= 0 && _pushChanged)
        {
            // Clears the stored push binding when Clear All left it null, or when the edit holds
            // no actions and no description; a description alone keeps the binding saved.
            if (_pendingPush is null || (DeviceConfigView.IsEmpty(_pendingPush) && string.IsNullOrWhiteSpace(_pendingPush.Description)))
            {
                _store.Clear(_scopedDeviceId, _pushButtonIndex);
            }
            else
            {
                _store.Save(_scopedDeviceId, _pendingPush);
            }
        }
    }

    /// <summary>Current push binding: the pending edit if changed this session,
    /// else the saved one (null when none).</summary>
    private ButtonBindingStore.ButtonBinding? CurrentPush()
    {
        // Order matters: no push switch gives null, a session edit wins over the store, and only
        // then is the store read.
        if (_pushButtonIndex < 0) return null;
        if (_pushChanged) return _pendingPush;
        var loaded = _store.Load(_scopedDeviceId, _pushButtonIndex);
        // A stored binding flagged Cleared counts as no binding.
        return loaded is null || loaded.Cleared ? null : loaded;
    }

    /// <summary>Configure the encoder push switch with the unified binding window.</summary>
    private void BtnConfigPush_Click(object sender, RoutedEventArgs e)
    {
        if (_pushButtonIndex < 0) return;
        var existing = CurrentPush();
        // With no current binding the unified window opens with no preset configs.
        var presetConfigs = existing != null
            ? DeviceConfigView.BuildUnifiedConfigsFromStore(existing)
            : null;
        var dialog = new UnifiedBindingWindow(
            _scopedDeviceId, _pushButtonIndex,
            $"{_encoderName} Push", presetConfigs)
        { Owner = this };
        // Stages nothing unless the window returned true, reports WasSaved and supplied
        // ResultConfigs; otherwise the earlier push state stands.
        if (dialog.ShowDialog() == true && dialog.WasSaved && dialog.ResultConfigs != null)
        {
            _pendingPush = DeviceConfigView.BuildStoreBindingFromUnified(
                _pushButtonIndex, dialog.ResultConfigs, existing);
            _pushChanged = true;
            UpdateActionSummaries();
        }
    }

    private void BtnConfigCW_Click(object sender, RoutedEventArgs e)
    {
        // ConfigureAction returns the previous action on cancel, so this assignment leaves a
        // cancelled edit unchanged.
        _cwAction = ConfigureAction(_cwAction);
        UpdateActionSummaries();
    }

    private void BtnConfigCWConditional_Click(object sender, RoutedEventArgs e)
    {
        // A conditional result replaces the whole CW action, including any plain action staged
        // before.
        _cwAction = ConfigureConditionalAction(_cwAction);
        UpdateActionSummaries();
    }

    private void BtnConfigCCW_Click(object sender, RoutedEventArgs e)
    {
        _ccwAction = ConfigureAction(_ccwAction);
        UpdateActionSummaries();
    }

    private void BtnConfigCCWConditional_Click(object sender, RoutedEventArgs e)
    {
        _ccwAction = ConfigureConditionalAction(_ccwAction);
        UpdateActionSummaries();
    }

    /// <summary>
    /// Returns null only when the selection dialog chose Clear All, a new spec when a sub-dialog
    /// completes, and the action passed in when any step is cancelled. For example, picking
    /// Keyboard and then cancelling the key capture falls through to the final return and keeps the
    /// old action.
    /// </summary>
    private ButtonBindingStore.ActionSpec? ConfigureAction(ButtonBindingStore.ActionSpec? action)
    {
        var dlg = new EncoderActionSelectionDialog(action) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            var actionType = dlg.SelectedActionType;
            // A null selected type is how the selection dialog signals Clear All.
            if (actionType == null) return null; // Clear All
            
            // Handle different action types
            if (actionType == "Keyboard")
            {
                var keyCaptureDlg = new KeyCaptureWindow { Owner = this };
                if (keyCaptureDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(keyCaptureDlg.ResultChord))
                {
                    return new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.Keyboard,
                        KeyboardChord = keyCaptureDlg.ResultChord
                    };
                }
            }
            else if (actionType == "SimConnect" || actionType == "SimVar")
            {
                var isSimVar = actionType == "SimVar";
                var currentName = action?.SimEvent ?? string.Empty;
                // When the stored SimEvent decodes as an encoded variable action, the picker is
                // preselected with the decoded variable name instead of the encoded string.
                if (isSimVar && Services.SimConnect.LVarActionCodec.TryDecode(action?.SimEvent, out var current))
                    currentName = current.Name;   // preselect the actual / bare simvar
                var simDlg = new SimConnectPickerDialog(currentName, action?.SimData)
                    { Owner = this };

                if (simDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(simDlg.SelectedEventName))
                {
                    string eventName = simDlg.SelectedEventName;

                    // L-var / A-var: open the action dialog (time-period / 3-way, and
                    // animation-duration for A-vars).
                    bool isLVar = eventName.StartsWith("L:", System.StringComparison.OrdinalIgnoreCase)
                               || eventName.StartsWith("LVAR:", System.StringComparison.OrdinalIgnoreCase);
                    var aVarBare = eventName.StartsWith("A:", System.StringComparison.OrdinalIgnoreCase)
                                || eventName.StartsWith("B:", System.StringComparison.OrdinalIgnoreCase);
                    if (isLVar || (isSimVar && aVarBare))
                    {
                        // A "LVAR:" prefix is stripped before the name goes to the variable-action
                        // dialog, so "LVAR:FOO" becomes "FOO"; "L:" names pass through as picked.
                        var encodedName = eventName.StartsWith("LVAR:", System.StringComparison.OrdinalIgnoreCase)
                            ? eventName.Substring("LVAR:".Length)
                            : eventName;
                        var lvarDlg = new LVarActionDialog(encodedName, action?.SimEvent)
                            { Owner = this };
                        // The dialog's Encoded string becomes the SimEvent and SimData is left
                        // null.
                        if (lvarDlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(lvarDlg.Encoded))
                        {
                            return new ButtonBindingStore.ActionSpec
                            {
                                Kind = ButtonBindingStore.ActionKind.SimConnect,
                                SimEvent = lvarDlg.Encoded,
                                SimData = null
                            };
                        }
                    }
                    else
                    {
                        // A plain event keeps whatever data value the picker returned.
                        return new ButtonBindingStore.ActionSpec
                        {
                            Kind = ButtonBindingStore.ActionKind.SimConnect,
                            SimEvent = eventName,
                            SimData = simDlg.SelectedData
                        };
                    }
                }
            }
            else
            {
                // X-Plane / vJoy (and anything else): create/edit in the shared
                // step action editor.
                var edited = EditInStepEditor(action, actionType);
                if (edited != null) return edited;
            }
        }
        return action;
    }

    /// <summary>
    /// Maps an action's kind to the type string the selection dialog uses, so the editor can tell
    /// whether the same type was picked again. Conditional actions and kinds not listed give null,
    /// which never matches, so they open a blank editor.
    /// </summary>
    private static string? SelectionTypeOf(ButtonBindingStore.ActionSpec? action)
    {
        if (action == null) return null;
        if (action.ConditionalActions is { Count: > 0 }) return null; // conditional isn't a single type
        return action.Kind switch
        {
            ButtonBindingStore.ActionKind.XPlaneCommand => "XPlaneCommand",
            ButtonBindingStore.ActionKind.XPlaneDataRef => "XPlaneDataRef",
            ButtonBindingStore.ActionKind.DcsCommand    => "DcsCommand",
            ButtonBindingStore.ActionKind.SetFlag or ButtonBindingStore.ActionKind.ClearFlag or ButtonBindingStore.ActionKind.ToggleFlag => "Flag",
            ButtonBindingStore.ActionKind.SetHcVar or ButtonBindingStore.ActionKind.IncrementHcVar or ButtonBindingStore.ActionKind.DecrementHcVar => "HcVariable",
            ButtonBindingStore.ActionKind.VJoyButton or ButtonBindingStore.ActionKind.VJoyAxis => "VJoy",
            _ => null
        };
    }

    /// <summary>Edit the current binding in the shared step action editor and return
    /// the result. When the selected type is the current one, pre-fills with its
    /// values; otherwise opens blank for the new type.</summary>
    private ButtonBindingStore.ActionSpec? EditInStepEditor(
        ButtonBindingStore.ActionSpec? action, string selectedType)
    {
        KeyCaptureWindow.StepActionVm seed;
        // Example: a saved VJoyAxis action with "VJoy" picked gives "VJoy" on both sides and opens
        // the editor prefilled; a saved Keyboard action with "XPlaneCommand" picked opens a blank
        // XPlaneCommand step.
        if (action != null && SelectionTypeOf(action) == selectedType)
        {
            seed = StepActionEditDialog.SpecToVm(action, 1); // edit existing — pre-filled
        }
        else
        {
            // Group names become their first concrete action type; any other type string is used
            // as given.
            string actionTypeString = selectedType switch
            {
                "Flag" => "SetFlag",
                "HcVariable" => "SetHcVar",
                "VJoy" => "VJoyButton",
                _ => selectedType
            };
            seed = new KeyCaptureWindow.StepActionVm { StepNumber = 1, ActionType = actionTypeString, Command = "" };
        }

        var dlg = new StepActionEditDialog(seed) { Owner = this };
        // Cancelling returns null, which ConfigureAction treats as "keep the previous action".
        if (dlg.ShowDialog() is not true || dlg.ResultAction == null) return null;
        var resultSpec = StepActionEditDialog.VmToSpec(dlg.ResultAction);
        // Don't stage an empty action.
        return IsUsableAction(resultSpec) ? resultSpec : null;
    }

    /// <summary>An action is worth staging only if it carries enough to actually fire.</summary>
    private static bool IsUsableAction(ButtonBindingStore.ActionSpec? spec)
    {
        if (spec == null) return false;
        return spec.Kind switch
        {
            ButtonBindingStore.ActionKind.None => false,
            ButtonBindingStore.ActionKind.Pause => false,
            ButtonBindingStore.ActionKind.Keyboard => !string.IsNullOrWhiteSpace(spec.KeyboardChord),
            ButtonBindingStore.ActionKind.SimConnect or ButtonBindingStore.ActionKind.XPlaneCommand or ButtonBindingStore.ActionKind.XPlaneDataRef or ButtonBindingStore.ActionKind.DcsCommand => !string.IsNullOrWhiteSpace(spec.SimEvent),
            ButtonBindingStore.ActionKind.SetFlag or ButtonBindingStore.ActionKind.ClearFlag or ButtonBindingStore.ActionKind.ToggleFlag => !string.IsNullOrWhiteSpace(spec.FlagName),
            ButtonBindingStore.ActionKind.SetHcVar or ButtonBindingStore.ActionKind.IncrementHcVar or ButtonBindingStore.ActionKind.DecrementHcVar => !string.IsNullOrWhiteSpace(spec.HcVarName),
            _ => true
        };
    }

    /// <summary>
    /// Existing rules are turned into editor rows; a plain, non-conditional action gives an empty
    /// list. On OK a fresh spec is built from the rows, dropping any row whose condition or
    /// true-action converts to null. OK with no valid rows still returns a spec with Kind None and
    /// an empty rule list, which the summary shows as "Configured". Cancel returns the existing
    /// action unchanged.
    /// </summary>
    private ButtonBindingStore.ActionSpec? ConfigureConditionalAction(ButtonBindingStore.ActionSpec? existing)
    {
        var operations = new List<ConditionalOperationVm>();

        // If editing existing, convert ConditionalActions to ConditionalOperationVm
        if (existing?.ConditionalActions != null)
        {
            foreach (var condAction in existing.ConditionalActions)
            {
                var op = ConvertConditionalActionToOperation(condAction);
                if (op != null)
                {
                    operations.Add(op);
                }
            }
        }

        var dialog = new MultiConditionalActionDialog(operations) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.ResultOperations != null)
        {
            // Convert ConditionalOperationVm operations to ConditionalAction list.
            var resultAction = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.None };
            resultAction.ConditionalActions = new();

            foreach (var op in dialog.ResultOperations)
            {
                var condition = ConvertConditionalOperationToCondition(op);
                var actionWhenTrue = ConvertActionConfigToActionSpec(op.ActionWhenTrue);
                var actionWhenFalse = ConvertActionConfigToActionSpec(op.ActionWhenFalse);

                if (condition != null && actionWhenTrue != null)
                {
                    var conditionalAction = new ButtonBindingStore.ConditionalAction
                    {
                        Condition = condition,
                        Action = actionWhenTrue
                    };

                    // Set alt action (else action) on the action spec
                    if (actionWhenFalse != null)
                    {
                        // The else action is stored as AltAction on the true-action spec, not on
                        // the rule; ConvertConditionalActionToOperation reads it back from the
                        // same place.
                        conditionalAction.Action.AltAction = actionWhenFalse;
                    }

                    resultAction.ConditionalActions.Add(conditionalAction);
                }
            }

            return resultAction;
        }
        return existing;
    }

    // Convert ConditionalOperationVm to ConditionSpec (v2 schema).
    private static ButtonBindingStore.ConditionSpec? ConvertConditionalOperationToCondition(ConditionalOperationVm condOp)
    {
        // Condition types other than flag, L-var and sim-var give an empty, non-null
        // ConditionSpec, so such a row is still kept.
        if (condOp == null) return null;
        var cond = new ButtonBindingStore.ConditionSpec();
        var conditionType = condOp.ConditionType?.ToUpperInvariant();
        if (conditionType == "FLAG")
        {
            cond.Flag = new ButtonBindingStore.ConditionSpec.FlagTest
            {
                Name = condOp.FlagName ?? "",
                ExpectedValue = condOp.Value == "1" || condOp.Value?.ToUpperInvariant() == "TRUE"
            };
        }
        else if (conditionType == "LVAR" || conditionType == "SIMVAR")
        {
            // LVar and SimVar both map to LVarTest; prefix by source for round-trip fidelity.
            var name = condOp.VariableName ?? "";
            // These prefix checks are case-sensitive; for example a sim-var named "FOO" is stored
            // as "A:FOO".
            if (conditionType == "LVAR" && !name.StartsWith("L:")) name = "L:" + name;
            if (conditionType == "SIMVAR" && !name.StartsWith("A:")) name = "A:" + name;
            // An unknown or missing operator falls back to equality.
            var op = condOp.Operator?.ToUpperInvariant() switch
            {
                "==" => ButtonBindingStore.ConditionSpec.CompareOp.Eq,
                "!=" => ButtonBindingStore.ConditionSpec.CompareOp.Ne,
                ">" => ButtonBindingStore.ConditionSpec.CompareOp.Gt,
                "<" => ButtonBindingStore.ConditionSpec.CompareOp.Lt,
                ">=" => ButtonBindingStore.ConditionSpec.CompareOp.Ge,
                "<=" => ButtonBindingStore.ConditionSpec.CompareOp.Le,
                _ => ButtonBindingStore.ConditionSpec.CompareOp.Eq
            };
            // Parsed with the current culture; missing or unparsable text leaves the value at 0.
            double.TryParse(condOp.Value, out var value);
            cond.LVar = new ButtonBindingStore.ConditionSpec.LVarTest { Name = name, Op = op, Value = value };
        }
        return cond;
    }

    // Convert ActionConfig to ActionSpec (v2 schema).
    private static ButtonBindingStore.ActionSpec? ConvertActionConfigToActionSpec(ActionConfig? actionCfg)
    {
        // Kinds outside the eight listed map to None, and only the chord, event, data and flag
        // fields are copied.
        if (actionCfg == null) return null;
        var spec = new ButtonBindingStore.ActionSpec();
        spec.Kind = actionCfg.ActionType switch
        {
            ActionType.Keyboard => ButtonBindingStore.ActionKind.Keyboard,
            ActionType.SimConnect => ButtonBindingStore.ActionKind.SimConnect,
            ActionType.XPlaneCommand => ButtonBindingStore.ActionKind.XPlaneCommand,
            ActionType.XPlaneDataRef => ButtonBindingStore.ActionKind.XPlaneDataRef,
            ActionType.DcsCommand => ButtonBindingStore.ActionKind.DcsCommand,
            ActionType.SetFlag => ButtonBindingStore.ActionKind.SetFlag,
            ActionType.ClearFlag => ButtonBindingStore.ActionKind.ClearFlag,
            ActionType.ToggleFlag => ButtonBindingStore.ActionKind.ToggleFlag,
            _ => ButtonBindingStore.ActionKind.None
        };
        spec.KeyboardChord = actionCfg.KeyboardChord;
        spec.SimEvent = actionCfg.SimEvent;
        spec.SimData = actionCfg.SimData;
        spec.FlagName = actionCfg.FlagName;
        return spec;
    }

    // Convert ConditionalAction to ConditionalOperationVm for editing (v2 schema).
    private static ConditionalOperationVm? ConvertConditionalActionToOperation(ButtonBindingStore.ConditionalAction condAction)
    {
        // A rule without a condition gives null and so is not passed to the editor.
        if (condAction?.Condition == null) return null;
        var vm = new ConditionalOperationVm();
        var cond = condAction.Condition;
        if (cond.Flag != null)
        {
            vm.ConditionType = "Flag";
            vm.FlagName = cond.Flag.Name;
            vm.Value = cond.Flag.ExpectedValue ? "1" : "0";
        }
        else if (cond.LVar != null)
        {
            var name = cond.LVar.Name ?? "";
            // Names starting "L:" in any case come back as LVar rows and all others as SimVar
            // rows, so an "A:" name returns to the SimVar branch it came from.
            vm.ConditionType = name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? "LVar" : "SimVar";
            vm.VariableName = name;
            vm.Operator = cond.LVar.Op switch
            {
                ButtonBindingStore.ConditionSpec.CompareOp.Ne => "!=",
                ButtonBindingStore.ConditionSpec.CompareOp.Gt => ">",
                ButtonBindingStore.ConditionSpec.CompareOp.Lt => "<",
                ButtonBindingStore.ConditionSpec.CompareOp.Ge => ">=",
                ButtonBindingStore.ConditionSpec.CompareOp.Le => "<=",
                _ => "=="
            };
            // Formatted with the current culture, matching how the value is parsed on the way
            // back.
            vm.Value = cond.LVar.Value.ToString();
        }
        if (condAction.Action != null)
        {
            vm.ActionWhenTrue = ConvertActionSpecToActionConfig(condAction.Action);
        }
        if (condAction.Action?.AltAction != null)
        {
            vm.ActionWhenFalse = ConvertActionSpecToActionConfig(condAction.Action.AltAction);
        }
        return vm;
    }

    // Convert ActionSpec to ActionConfig (v2 schema) so it can be seeded into editors.
    private static ActionConfig? ConvertActionSpecToActionConfig(ButtonBindingStore.ActionSpec? spec)
    {
        if (spec == null) return null;
        var cfg = new ActionConfig();
        cfg.ActionType = spec.Kind switch
        {
            ButtonBindingStore.ActionKind.Keyboard => ActionType.Keyboard,
            ButtonBindingStore.ActionKind.SimConnect => ActionType.SimConnect,
            ButtonBindingStore.ActionKind.XPlaneCommand => ActionType.XPlaneCommand,
            ButtonBindingStore.ActionKind.XPlaneDataRef => ActionType.XPlaneDataRef,
            ButtonBindingStore.ActionKind.DcsCommand => ActionType.DcsCommand,
            ButtonBindingStore.ActionKind.SetFlag => ActionType.SetFlag,
            ButtonBindingStore.ActionKind.ClearFlag => ActionType.ClearFlag,
            ButtonBindingStore.ActionKind.ToggleFlag => ActionType.ToggleFlag,
            _ => ActionType.None
        };
        cfg.KeyboardChord = spec.KeyboardChord;
        cfg.SimEvent = spec.SimEvent;
        cfg.SimData = spec.SimData;
        cfg.FlagName = spec.FlagName;
        return cfg;
    }

    /// <summary>
    /// The push summary uses CurrentPush, so it reflects an unsaved edit or a staged clear.
    /// </summary>
    private void UpdateActionSummaries()
    {
        CWActionText.Text = GetActionSummary(_cwAction);
        CCWActionText.Text = GetActionSummary(_ccwAction);
        if (_pushButtonIndex >= 0) PushActionText.Text = GetPushSummary(CurrentPush());
    }

    /// <summary>One-line summary of configured press types for the push switch.</summary>
    private string GetPushSummary(ButtonBindingStore.ButtonBinding? b)
    {
        // Only the Short action is described in full; other press types are listed by name only.
        if (b == null || DeviceConfigView.IsEmpty(b)) return "No action";
        var parts = new List<string>();
        if (b.Short != null) parts.Add($"Short: {GetActionSummary(b.Short)}");
        if (b.Long != null) parts.Add("Long");
        if (b.DoubleTap != null) parts.Add("Double tap");
        if (b.Hold != null) parts.Add("Hold");
        if (b.Release != null) parts.Add("Release");
        // "Configured" covers a binding that IsEmpty does not treat as empty but that has none of
        // these press types set.
        return parts.Count > 0 ? string.Join(", ", parts) : "Configured";
    }

    private string GetActionSummary(ButtonBindingStore.ActionSpec? action)
    {
        if (action == null) return "No action";
        // A non-empty rule list takes precedence over Kind, whose value is None for conditional
        // specs.
        if (action.ConditionalActions != null && action.ConditionalActions.Count > 0)
        {
            return $"Conditional: {action.ConditionalActions.Count} rule(s)";
        }

        return action.Kind switch
        {
            ButtonBindingStore.ActionKind.SimConnect => $"SimEvent: {action.SimEvent}",
            ButtonBindingStore.ActionKind.Keyboard => $"Key: {action.KeyboardChord}",
            ButtonBindingStore.ActionKind.SetFlag => $"Set: {action.FlagName}",
            ButtonBindingStore.ActionKind.ClearFlag => $"Clear: {action.FlagName}",
            ButtonBindingStore.ActionKind.ToggleFlag => $"Toggle: {action.FlagName}",
            ButtonBindingStore.ActionKind.XPlaneCommand => $"X-Plane: {action.SimEvent}",
            ButtonBindingStore.ActionKind.XPlaneDataRef => $"DataRef: {action.SimEvent}",
            ButtonBindingStore.ActionKind.DcsCommand => $"DCS: {action.SimEvent}",
            ButtonBindingStore.ActionKind.SetHcVar => $"HC Set: {action.HcVarName}",
            ButtonBindingStore.ActionKind.IncrementHcVar => $"HC Increase: {action.HcVarName}",
            ButtonBindingStore.ActionKind.DecrementHcVar => $"HC Decrease: {action.HcVarName}",
            ButtonBindingStore.ActionKind.VJoyButton => $"vJoy {action.VJoyDeviceId} Button {action.VJoyButtonNumber}",
            ButtonBindingStore.ActionKind.VJoyAxis => $"vJoy {action.VJoyDeviceId} Axis",
            _ => "Configured"
        };
    }

    /// <summary>
    /// Any exception while opening the flag manager is shown to the user instead of escaping the
    /// click handler.
    /// </summary>
    private void BtnManageFlags_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var flagManager = new FlagManagerDialog { Owner = this };
            flagManager.ShowDialog();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(
                this,
                $"Failed to open Flag Manager:\n\n{ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only stages the clear; the store is unchanged until OK, and Cancel keeps the saved bindings.
    /// Turn-speed settings are not touched.
    /// </summary>
    private void BtnClearAll_Click(object sender, RoutedEventArgs e)
    {
        var result = CustomMessageBox.Show(
            this,
            "Clear all actions for this encoder?",
            "Clear All",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            _cwAction = null;
            _ccwAction = null;
            if (_pushButtonIndex >= 0)
            {
                _pendingPush = null;
                // Marking the push as changed makes SaveBindings clear the stored push binding.
                _pushChanged = true;
            }
            UpdateActionSummaries();
        }
    }

    // ── Per-axis turn-speed mechanic ──────────────────────────────────────────
    // Sequence steps x time window.

    /// <summary>Time-window choices in ms.</summary>
    private static readonly int[] TurnSpeedWindows = { 60, 90, 120, 160, 200, 250, 300 };

    private void LoadTurnSpeed(Services.Input.EncoderClickAccel ts)
    {
        CmbTurnSpeedMultiplier.Items.Clear();
        // Items run from 2 to 10 steps, so item index equals multiplier minus 2; for example a
        // multiplier of 4 selects index 2, and 15 is clamped to index 8, "10 steps".
        for (int n = 2; n <= 10; n++)
            CmbTurnSpeedMultiplier.Items.Add(new ComboBoxItem { Content = $"{n} steps", Tag = n });
        CmbTurnSpeedMultiplier.SelectedIndex = Math.Clamp(ts.SafeMultiplier - 2, 0, 8);

        CmbTurnSpeedWindow.Items.Clear();
        // Picks the nearest listed window; the strict comparison keeps the earlier entry on a tie,
        // so 140 ms, 20 away from both 120 and 160, selects 120.
        int best = 0, bestDiff = int.MaxValue;
        for (int i = 0; i < TurnSpeedWindows.Length; i++)
        {
            int w = TurnSpeedWindows[i];
            CmbTurnSpeedWindow.Items.Add(new ComboBoxItem { Content = $"{w} ms", Tag = w });
            int d = Math.Abs(w - ts.SafeFastMs);
            if (d < bestDiff) { bestDiff = d; best = i; }
        }
        CmbTurnSpeedWindow.SelectedIndex = best;

        ChkTurnSpeed.IsChecked = ts.Enabled;
        // The step and window options are disabled while the mechanic is switched off.
        TurnSpeedOptions.IsEnabled = ts.Enabled;
    }

    private void ChkTurnSpeed_Changed(object sender, RoutedEventArgs e)
    {
        // Guards against the handler running before TurnSpeedOptions has been set.
        if (TurnSpeedOptions != null)
            TurnSpeedOptions.IsEnabled = ChkTurnSpeed.IsChecked == true;
    }

    private Services.Input.EncoderClickAccel? ReadTurnSpeed()
    {
        if (_turnSpeed == null) return null;
        // With no selection, or an item without an int tag, the clone's safe values are used
        // instead.
        int mult = (CmbTurnSpeedMultiplier.SelectedItem as ComboBoxItem)?.Tag is int m ? m : _turnSpeed.SafeMultiplier;
        int win = (CmbTurnSpeedWindow.SelectedItem as ComboBoxItem)?.Tag is int w ? w : _turnSpeed.SafeFastMs;
        // Only these three properties are set on the returned instance.
        return new Services.Input.EncoderClickAccel
        {
            Enabled = ChkTurnSpeed.IsChecked == true,
            Multiplier = mult,
            FastMs = win,
        };
    }

    /// <summary>
    /// Turn-speed settings are read before the bindings are written, then DialogResult true ends
    /// the dialog.
    /// </summary>
    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
        TurnSpeedResult = ReadTurnSpeed();
        SaveBindings();
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Staged edits are dropped and TurnSpeedResult stays null.
        DialogResult = false;
        Close();
    }
}
