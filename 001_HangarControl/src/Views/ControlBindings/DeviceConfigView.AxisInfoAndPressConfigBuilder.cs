/*
 * Turns stored binding data into the view models the binding editor displays. For an axis,
 * SetBindingInfo builds a tooltip and a short summary from the binding and the global calibration,
 * reading optional properties by reflection so that fields the binding type lacks are skipped. For
 * buttons, PressConfigBuilder converts each ActionSpec into a PressTypeConfig. Conditional actions
 * are handled first, in one of three shapes, and otherwise the action kind decides.
 * SetActionForPressType builds one slot, lets a caller-supplied callback add press timing through
 * one of the Apply*Config methods, and stores the result in dict. ApplyConditionGateToSlot only
 * acts on slots that are already stored, so it must run after SetActionForPressType for that press
 * type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.SimConnect;
using HangarControl.Services.TacPad;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;


namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceConfigView : UserControl
    {
        private sealed partial class AxisVm : INotifyPropertyChanged
        {
            /// <summary>
            /// Sets HasBinding, IsInherited, IsBlocked, BindingTooltip and BindingSummary in one of
            /// two ways: an empty binding shows only calibration or "Unbound", and a bound one adds
            /// whichever binding properties exist on its runtime type.
            /// </summary>
            public void SetBindingInfo(AxisBindingStore.AxisBinding b, CalibrationStore.AxisCal cal, bool isInherited = false, bool isBlocked = false)
            {
                // XOR lets the two inversions cancel, so a binding with Invert true and a sole
                // inverted full-range segment ends up false. A null binding makes the first
                // operand false. This is computed before the empty check so that both paths set
                // it.
                _bindingInvert = (b?.Invert ?? false) ^ IsSoleFullRangeSegmentInverted(b);
                // On the empty path the isInherited argument is ignored and IsInherited is forced
                // false, while isBlocked is passed through.
                if (IsAxisBindingEmpty(b))
                {
                    HasBinding = false;
                    IsInherited = false;
                    IsBlocked = isBlocked;
                    if (cal != null)
                    {
                        // The "Inverted" line appears only when calibration is inverted. TrimEnd
                        // removes the trailing newline that AppendLine leaves on the last line.
                        var sb = new System.Text.StringBuilder();
                        sb.AppendLine("=== CALIBRATION (GLOBAL) ===");
                        sb.AppendLine($"Min: {cal.Min}");
                        sb.AppendLine($"Max: {cal.Max}");
                        if (cal.Invert) sb.AppendLine("Inverted: Yes");
                        BindingTooltip = sb.ToString().TrimEnd();
                    }
                    else
                    {
                        BindingTooltip = "Unbound";
                    }
                    // The blocked notice is prepended after the rest of the tooltip is built, so
                    // it sits above either the calibration block or "Unbound".
                    if (isBlocked)
                    {
                        BindingTooltip = "Inherited binding blocked in this profile.\nRight-click and choose Restore inherited binding to use it again.\n\n" + BindingTooltip;
                    }
                    // Returning here keeps the bound-path code below from running for an empty
                    // binding.
                    BindingSummary = "";
                    return;
                }

                // The runtime type is captured so AppendIf can look up properties by name on
                // whatever binding type is passed.
                var t = b.GetType();
                var sb2 = new System.Text.StringBuilder();

                // Include calibration info if available
                if (cal != null)
                {
                    sb2.AppendLine("=== CALIBRATION (GLOBAL) ===");
                    sb2.AppendLine($"Min: {cal.Min}");
                    sb2.AppendLine($"Max: {cal.Max}");
                    if (cal.Invert) sb2.AppendLine("Inverted: Yes");
                    sb2.AppendLine();
                    // The binding header is written only together with the calibration block, so
                    // without calibration the tooltip has no section headers at all.
                    sb2.AppendLine("=== BINDING (THIS PROFILE) ===");
                }

                // Adds "label: value" only when the property exists, is readable, is non-null and
                // formats to non-whitespace text. Missing properties are skipped silently rather
                // than raising an error.
                void AppendIf(string label, string prop)
                {
                    var pi = t.GetProperty(prop);
                    if (pi == null || !pi.CanRead) return;
                    var v = pi.GetValue(b);
                    if (v == null) return;

                    // Numbers keep at most two decimals with the current culture's separator, so
                    // 0.333 shows "0.33" and 2.0 shows "2". Bools become Yes/No, and anything else
                    // uses ToString.
                    string s = v switch
                    {
                        double dv => dv.ToString("0.##"),
                        float fv => fv.ToString("0.##"),
                        bool bv => bv ? "Yes" : "No",
                        _ => v.ToString() ?? ""
                    };

                    if (!string.IsNullOrWhiteSpace(s)) sb2.AppendLine($"{label}: {s}");
                }

                // Each label is tried under alternative property names. A name the type lacks adds
                // nothing, but if both names of a pair exist with non-null values, the label
                // appears twice.
                AppendIf("Mode", "Mode");      // if your type uses Mode
                AppendIf("Mode", "AxisMode");  // if your type uses AxisMode
                AppendIf("Kind", "Kind");
                AppendIf("Scale", "Scale");
                AppendIf("Invert", "Invert");
                // This reports inversion when any segment that uses the axis value has an
                // AxisRange with InvertSegment set. Null segments and null ranges count as not
                // inverted.
                if (b.Segments != null &&
                    b.Segments.Any(s => s?.UseAxisValue == true && (s.AxisRange?.InvertSegment ?? false)))
                    sb2.AppendLine("Segment inverted (Axis Range): Yes");
                AppendIf("Deadzone", "Deadzone");
                AppendIf("Deadzone", "DeadZone");
                AppendIf("Curve", "Curve");
                AppendIf("Curve", "Curvature");
                AppendIf("Curve kind", "CurveKind");
                AppendIf("Sat X", "SaturationX");
                AppendIf("Sat Y", "SaturationY");

                // If no calibration and no readable properties were appended, the text is empty
                // and the tooltip falls back to "Bound".
                var final = sb2.ToString().TrimEnd();
                BindingTooltip = string.IsNullOrEmpty(final) ? "Bound" : final;
                HasBinding = true;
                IsInherited = isInherited;
                // The bound path always clears IsBlocked, whatever was passed as isBlocked.
                IsBlocked = false;
                
                // Add inherited warning to tooltip
                if (isInherited)
                {
                    // The inherited banner is prepended last, so it tops the calibration block as
                    // well.
                    BindingTooltip = $"[Inherited from parent profile]\n\n{BindingTooltip}";
                }

                // The summary is the first segment's SimEvent, cut to 20 characters plus "...". A
                // 25-character event shows its first 20 characters and then "...", while a
                // 20-character one is unchanged. A null first segment or action gives an empty
                // summary, not "Bound".
                if (b.Segments != null && b.Segments.Count > 0)
                {
                    var action = b.Segments[0]?.Action?.SimEvent ?? "";
                    BindingSummary = !string.IsNullOrEmpty(action) && action.Length > 20 ? action.Substring(0, 20) + "..." : action;
                }
                else
                {
                    BindingSummary = "Bound";
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// The methods read their fields without checks. storedDescription feeds
        /// ConvertActionToPressConfig, dict must be set before SetActionForPressType or
        /// ApplyConditionGateToSlot, and b must be set before any Apply*Config method.
        /// </summary>
        private sealed class PressConfigBuilder
        {
            public string storedDescription;
            public Dictionary<PressType, PressTypeConfig> dict;
            public ButtonBindingStore.ButtonBinding b;

            /// <summary>
            /// A non-empty ConditionalActions list is always handled first and returns early, so
            /// the outer action's own Kind is never used in that case. Every path returns a
            /// non-null config, including the recursive one, which is what lets
            /// SetActionForPressType use the null-forgiving operator.
            /// </summary>
            internal PressTypeConfig? ConvertActionToPressConfig(PressType pressType, ButtonBindingStore.ActionSpec action)
            {
                var result = new PressTypeConfig
                {
                    PressType = pressType,
                    Description = storedDescription
                };

                if (action.ConditionalActions != null && action.ConditionalActions.Count > 0)
                {
                    // firstCa is null unless there is exactly one entry. Both halves of the test
                    // below therefore require a single entry, and a list of two or more always
                    // goes to one of the operation branches.
                    var firstCa = action.ConditionalActions.Count == 1 ? action.ConditionalActions[0] : null;
                    // Check if this is a "Conditions" type binding:
                    // - Has Condition and Action but not AltAction and action kind is NOT a conditional operation kind
                    // - OR has exactly 1 ConditionalAction with SubConditions (new format)
                    var isConditionsBinding = (firstCa?.Condition != null && 
                                               firstCa.Action != null && 
                                               firstCa.Action.AltAction == null &&
                                               !IsConditionalOperationKind(firstCa.Action.Kind)) ||
                                              (action.ConditionalActions.Count == 1 && 
                                               action.ConditionalActions[0].Condition?.SubConditions != null && 
                                               action.ConditionalActions[0].Condition.SubConditions.Count > 0);

                    // A conditions binding is a single entry whose condition guards one plain
                    // action. The first condition becomes the first row, its sub-conditions
                    // follow, and the inner action supplies the slot's action fields.
                    if (isConditionsBinding)
                    {
                        var condition = action.ConditionalActions[0].Condition;
                        var innerAction = action.ConditionalActions[0].Action;

                        // Convert the inner action to PressTypeConfig
                        if (innerAction != null)
                        {
                            // ConditionalActions and AltAction are cleared on the clone so that
                            // the recursive call goes straight to the kind switch instead of
                            // re-entering a condition branch, which limits recursion to one level.
                            var innerActionClone = CloneActionSpec(innerAction);
                            innerActionClone.ConditionalActions = null;
                            innerActionClone.AltAction = null;
                            
                            // The recursive call sets PressType and Description again. If
                            // innerAction is null, result keeps only those two fields plus the
                            // conditions set below, with no action type.
                            result = ConvertActionToPressConfig(pressType, innerActionClone);
                        }

                        // condition is never null here, because both halves of the conditions test
                        // dereference Condition.
                        result.ConditionsEnabled = true;
                        // Only LogicOp.Or maps to "OR"; every other operator value maps to "AND".
                        result.ConditionLogic = condition.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.Or ? "OR" : "AND";
                        result.ConditionRetryIntervalMs = condition.RetryIntervalMs;
                        result.ConditionRetryTimeoutMs = condition.RetryTimeoutMs;
                        result.Conditions = new List<ConditionVm>();

                        // Add the first condition
                        var firstCondVm = ConditionSpecToConditionVm(condition, result.ConditionLogic);
                        // ConditionSpecToConditionVm may return null, and such conditions are
                        // dropped, so Conditions can end up shorter than the stored list.
                        if (firstCondVm != null) result.Conditions.Add(firstCondVm);

                        // Add sub-conditions if any
                        foreach (var subCond in condition.SubConditions ?? new List<ButtonBindingStore.ConditionSpec>())
                        {
                            // With PerConditionLogic each sub-condition keeps its own operator;
                            // otherwise it takes the top-level one. For example, with a top-level
                            // Or, PerConditionLogic false and a sub-condition using And, the
                            // sub-condition shows "OR".
                            var subLogic = condition.PerConditionLogic 
                                ? (subCond.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.Or ? "OR" : "AND")
                                : result.ConditionLogic;
                            var subCondVm = ConditionSpecToConditionVm(subCond, subLogic);
                            if (subCondVm != null) result.Conditions.Add(subCondVm);
                        }

                        return result;
                    }
                    else if (action.ConditionalActions.Any(ca => ca.Action?.AltAction != null))
                    {
                        // CONDITIONS MODE: Every ConditionalAction is one operation. 
                        // Do NOT group by condition type as different actions should be independent.
                        result.ConditionalOperations = new List<ConditionalOperationVm>();

                        // Operations mode applies when any entry has an AltAction. Each entry
                        // becomes its own operation in stored order, entries that convert to null
                        // are dropped, and nothing is merged.
                        foreach (var ca in action.ConditionalActions)
                        {
                            var opVm = ConvertConditionalActionToOperation(ca);
                            if (opVm != null) result.ConditionalOperations.Add(opVm);
                        }

                        return result;
                    }
                    else
                    {
                        // Group conditional actions by condition and share actions within the group
                        var operationMap = new Dictionary<string, ConditionalOperationVm>();

                        // Grouping mode covers lists with no AltAction that are not a conditions
                        // binding, such as two or more entries. Entries with the same condition
                        // key are merged into one operation holding a true action and a false
                        // action.
                        foreach (var ca in action.ConditionalActions)
                        {
                            var opVm = ConvertConditionalActionToOperation(ca);
                            if (opVm != null)
                            {
                                // Create a unique key for this condition type
                                var key = opVm.ConditionType switch
                                {
                                    "Flag" => $"FLAG:{opVm.FlagName}",
                                    "LVar" => $"LVAR:{opVm.VariableName}:{opVm.Value}",
                                    "SimVar" => $"SIMVAR:{opVm.VariableName}:{opVm.Value}",
                                    "ButtonState" => $"BTN:{opVm.ButtonDeviceId}:{opVm.ButtonIndex}",
                                    _ => Guid.NewGuid().ToString()
                                };

                                // A flag named Gear keys as "FLAG:Gear". The LVar and SimVar keys
                                // include the value but not the operator, and the button key
                                // excludes the state, so entries that differ only in those fields
                                // merge. Unknown condition types get a fresh Guid and never merge.
                                if (!operationMap.TryGetValue(key, out var existingOp))
                                {
                                    // Only condition fields are copied, taken from the first entry
                                    // with this key. Later entries with the same key add actions
                                    // but never change the operator or button state.
                                    existingOp = new ConditionalOperationVm
                                    {
                                        ConditionType = opVm.ConditionType,
                                        FlagName = opVm.FlagName,
                                        VariableName = opVm.VariableName,
                                        Operator = opVm.Operator,
                                        Value = opVm.Value,
                                        ButtonDeviceId = opVm.ButtonDeviceId,
                                        ButtonIndex = opVm.ButtonIndex,
                                        ButtonState = opVm.ButtonState,
                                    };
                                    operationMap[key] = existingOp;
                                }

                                // Assign actions to the operation
                                // We fill ActionWhenTrue first, then ActionWhenFalse
                                // This handles both fresh loading (disk has True then False) 
                                // and immediate UI adds
                                if (opVm.ActionWhenTrue != null)
                                {
                                    // True actions fill ActionWhenTrue first and overflow into
                                    // ActionWhenFalse. For example, two Flag entries for the same
                                    // flag with true actions A and B give A as the true action and
                                    // B as the false action. A third such entry is dropped because
                                    // both slots are full.
                                    if (existingOp.ActionWhenTrue == null) existingOp.ActionWhenTrue = opVm.ActionWhenTrue;
                                    else if (existingOp.ActionWhenFalse == null) existingOp.ActionWhenFalse = opVm.ActionWhenTrue;
                                }
                                
                                if (opVm.ActionWhenFalse != null)
                                {
                                    // False actions fill their own slot first and overflow into
                                    // ActionWhenTrue when that slot is taken.
                                    if (existingOp.ActionWhenFalse == null) existingOp.ActionWhenFalse = opVm.ActionWhenFalse;
                                    else if (existingOp.ActionWhenTrue == null) existingOp.ActionWhenTrue = opVm.ActionWhenFalse;
                                }
                            }
                        }

                        // Only ConditionalOperations is filled. ActionType and the other action
                        // fields of result stay unset on this path.
                        result.ConditionalOperations = operationMap.Values.ToList();
                        return result;
                    }
                }

                // Each case sets ActionType and copies just the fields that action type's editor
                // uses. Several cases reuse SimConnectEvent and SimConnectData as generic path and
                // value holders.
                switch (action.Kind)
                {
                    case ButtonBindingStore.ActionKind.Keyboard:
                        result.ActionType = ActionType.Keyboard;
                        result.KeyboardChord = action.KeyboardChord;
                        result.KeyboardHold = action.KeyboardHold;
                        break;

                    case ButtonBindingStore.ActionKind.SimConnect:
                        // These prefixes are matched case-insensitively, and only events carrying
                        // one of them are passed to LVarActionCodec.
                        if (!string.IsNullOrWhiteSpace(action.SimEvent) && 
                            (action.SimEvent.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) || 
                             action.SimEvent.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) || 
                             action.SimEvent.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase)))
                        {
                            if (LVarActionCodec.TryDecode(action.SimEvent, out var spec))
                            {
                                result.SimConnectEvent = action.SimEvent;
                                // The variable type comes from the decoded name, not from the
                                // event prefix: "A:" gives 1, "B:" gives 2, and anything else
                                // gives 0.
                                result.SimVarType = spec.Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? 1 :
                                                   spec.Name.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? 2 : 0; // 2=B Var
                                result.SimVarName = spec.Name;
                                // Doubled prefixes are collapsed two characters at a time, so
                                // "L:L:L:X" becomes "L:X".
                                while (result.SimVarName.StartsWith("L:L:", StringComparison.OrdinalIgnoreCase))
                                    result.SimVarName = result.SimVarName.Substring(2);

                                // An unrecognised mode maps to null. That still shows as action 0,
                                // but it also disqualifies the simple SimVar editor below.
                                int? actionIdx = spec.Action switch
                                {
                                    LVarActionCodec.Mode.Set => 0,
                                    LVarActionCodec.Mode.Toggle => 1,
                                    LVarActionCodec.Mode.Increment => 2,
                                    LVarActionCodec.Mode.Decrement => 3,
                                    LVarActionCodec.Mode.Pulse => 4,
                                    _ => null
                                };
                                int actionTypeIdx = actionIdx ?? 0;

                                bool isIncDec = spec.Action == LVarActionCodec.Mode.Increment || spec.Action == LVarActionCodec.Mode.Decrement;

                                result.SimVarAction = actionTypeIdx;
                                // Increment and Decrement show the step size; other modes show the
                                // target value. The invariant culture keeps "0.5" regardless of
                                // locale.
                                result.SimVarValue = (isIncDec ? spec.Step : spec.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
                                
                                // The simple SimVar editor is used only for a known mode with no
                                // axis, no bounds, no positions, no data source variable, and, for
                                // Pulse, exactly 250 ms. Anything else falls back to the
                                // SimConnect editor with raw SimData kept, while the decoded
                                // SimVar fields above stay filled.
                                bool fitsHomogeneous = actionIdx.HasValue && !spec.UseAxis && !spec.HasMinBound && !spec.HasMaxBound && spec.PositionCount == 0 && 
                                                     (spec.Action != LVarActionCodec.Mode.Pulse || spec.PulseMs == 250) &&
                                                     string.IsNullOrWhiteSpace(action.SimDataSourceVar);

                                result.ActionType = fitsHomogeneous ? ActionType.SimVar : ActionType.SimConnect;
                                
                                if (!fitsHomogeneous)
                                {
                                    result.SimConnectData = action.SimData?.ToString();
                                }
                            }
                            else
                            {
                                // If the event carries a variable prefix but fails to decode, it
                                // is shown as a raw SimConnect event.
                                result.ActionType = ActionType.SimConnect;
                                result.SimConnectEvent = action.SimEvent;
                                result.SimConnectData = action.SimData?.ToString();
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(action.SimEvent) && 
                            action.SimEvent.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                        {
                            // A bare "A:" event is treated as setting an A variable, with its
                            // value taken directly from SimData.
                            result.ActionType = ActionType.SimVar;
                            result.SimVarType = 1; // A Var
                            result.SimVarName = action.SimEvent;
                            result.SimVarAction = 0; // Set
                            result.SimVarValue = action.SimData?.ToString();
                        }
                        else
                        {
                            result.ActionType = ActionType.SimConnect;
                            result.SimConnectEvent = action.SimEvent;
                            result.SimConnectData = action.SimData?.ToString();
                        }
                        // This runs after all three SimConnect sub-branches, so a data source is
                        // copied whenever one is set, even on the raw SimConnect path.
                        if (!string.IsNullOrWhiteSpace(action.SimDataSourceVar))
                        {
                            result.SimDataSourceVar = action.SimDataSourceVar;
                            result.SimDataSourceUnits = action.SimDataSourceUnits;
                            result.SimDataOffset = action.SimDataOffset;
                        }
                        break;

                    case ButtonBindingStore.ActionKind.XPlaneCommand:
                        result.ActionType = ActionType.XPlaneCommand;
                        result.SimConnectEvent = action.SimEvent; // Reuse SimConnectEvent for command path
                        break;

                    case ButtonBindingStore.ActionKind.XPlaneDataRef:
                        result.ActionType = ActionType.XPlaneDataRef;
                        result.SimConnectEvent = action.SimEvent; // Reuse SimConnectEvent for dataref path
                        result.SimConnectData = action.SimData?.ToString(); // Reuse SimConnectData for value
                        break;

                    case ButtonBindingStore.ActionKind.DcsCommand:
                        result.ActionType = ActionType.DcsCommand;
                        result.SimConnectEvent = action.SimEvent; // Reuse SimConnectEvent for DCS device:command string
                        result.SimConnectData = action.SimData?.ToString(); // Reuse SimConnectData for analog value
                        result.DcsPulse = action.DcsPulse;
                        result.DcsSimTimedHold = action.DcsSimTimedHold;
                        result.DcsRelative = action.DcsRelative;
                        result.DcsRelativeMin = action.DcsRelativeMin;
                        result.DcsRelativeMax = action.DcsRelativeMax;
                        result.DcsRelativeWrap = action.DcsRelativeWrap;
                        break;

                    case ButtonBindingStore.ActionKind.SetFlag:
                        result.ActionType = ActionType.SetFlag;
                        result.FlagName = action.FlagName;
                        break;

                    case ButtonBindingStore.ActionKind.ClearFlag:
                        result.ActionType = ActionType.ClearFlag;
                        result.FlagName = action.FlagName;
                        break;

                    case ButtonBindingStore.ActionKind.ToggleFlag:
                        result.ActionType = ActionType.ToggleFlag;
                        result.FlagName = action.FlagName;
                        break;

                    // The three kinds share one editor, with HcVarAction set to 0 for set, 1 for
                    // increment and 2 for decrement. Numbers use the invariant culture, and null
                    // values stay null.
                    case ButtonBindingStore.ActionKind.SetHcVar:
                    case ButtonBindingStore.ActionKind.IncrementHcVar:
                    case ButtonBindingStore.ActionKind.DecrementHcVar:
                        result.ActionType = ActionType.HcVariable;
                        result.HcVarName = action.HcVarName;
                        result.HcVarAction = action.Kind == ButtonBindingStore.ActionKind.IncrementHcVar ? 1
                            : action.Kind == ButtonBindingStore.ActionKind.DecrementHcVar ? 2 : 0;
                        result.HcVarValue = action.HcVarValue?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        result.HcVarMin = action.HcVarMin?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        result.HcVarMax = action.HcVarMax?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        break;

                    case ButtonBindingStore.ActionKind.ReverseThrust:
                        result.ActionType = ActionType.ReverseThrust;
                        result.ReverseThrustProfileJson = action.ReverseThrustProfileJson;
                        break;

                    case ButtonBindingStore.ActionKind.VJoyButton:
                        result.ActionType = ActionType.VJoyButton;
                        result.VJoyDeviceId = action.VJoyDeviceId;
                        result.VJoyButtonNumber = action.VJoyButtonNumber;
                        break;

                    case ButtonBindingStore.ActionKind.VJoyAxis:
                        result.ActionType = ActionType.VJoyAxis;
                        result.VJoyDeviceId = action.VJoyDeviceId;
                        result.VJoyAxisId = action.VJoyAxisId;
                        result.VJoyAxisValue = action.VJoyAxisValue;
                        break;

                    case ButtonBindingStore.ActionKind.Mouse:
                        result.ActionType = ActionType.Mouse;
                        result.MouseAction = action.MouseAction;
                        break;


                    case ButtonBindingStore.ActionKind.ProgressiveAxis:
                        result.ActionType = ActionType.ProgressiveAxis;
                        result.ProgressiveAxisEvent = action.ProgressiveAxisEvent;
                        result.ProgressiveAxisRampMs = action.ProgressiveAxisRampMs;
                        result.ProgressiveAxisMaxValue = action.ProgressiveAxisMaxValue;
                        result.ProgressiveAxisReleaseMode = action.ProgressiveAxisReleaseMode;
                        result.ProgressiveAxisRampDownMs = action.ProgressiveAxisRampDownMs;
                        break;

                    case ButtonBindingStore.ActionKind.RunExecutable:
                        result.ActionType = ActionType.RunExecutable;
                        result.ExecutablePath = action.ExecutablePath;
                        result.ExecutableArgs = action.ExecutableArgs;
                        result.ExecutableWorkingDir = action.ExecutableWorkingDir;
                        result.ExecutableWindowStyle = action.ExecutableWindowStyle;
                        break;

                    case ButtonBindingStore.ActionKind.TacPadControls:
                        result.ActionType = ActionType.TacPadControls;
                        result.TacPadMode = TacPadControlsAction.IndexOf(action.SimEvent);
                        break;

                    case ButtonBindingStore.ActionKind.TouchPanelPageNav:
                        result.ActionType = ActionType.TouchPanelPage;
                        result.TouchPanelTargetId = action.TouchPanelTargetId;
                        result.TouchPanelPageTarget = action.TouchPanelPageTarget;
                        break;

                    case ButtonBindingStore.ActionKind.SendNetwork:
                        result.ActionType = ActionType.SendNetwork;
                        result.NetworkProtocol = action.NetworkProtocol;
                        result.NetworkHost = action.NetworkHost;
                        result.NetworkPort = action.NetworkPort;
                        result.NetworkPayload = action.NetworkPayload;
                        result.NetworkAppendNewline = action.NetworkAppendNewline;
                        break;

                    // Any kind not listed above is shown as a raw SimConnect event with its data.
                    default:
                        result.ActionType = ActionType.SimConnect;
                        result.SimConnectEvent = action.SimEvent;
                        result.SimConnectData = action.SimData?.ToString();
                        break;
                }

                return result;
            }

            /// <summary>
            /// Does nothing when the selected mode has no content, leaving any existing dict entry
            /// untouched. An actionMode that does not name a listed ActionMode counts as having no
            /// content.
            /// </summary>
            internal void SetActionForPressType(
                PressType pressType, ButtonBindingStore.ActionSpec? singleAction,
                int actionMode, List<ButtonBindingStore.SequenceStep>? seqSteps,
                List<ButtonBindingStore.ActionSpec>? stepActions,
                List<ButtonBindingStore.SequenceStep>? toggleOnSeq = null,
                List<ButtonBindingStore.SequenceStep>? toggleOffSeq = null,
                Action<PressTypeConfig>? extra = null)
            {
                var am = (ActionMode)actionMode;
                // Toggle counts as set if any one of its step actions, on-sequence or off-sequence
                // is non-empty.
                bool hasAction = am switch
                {
                    ActionMode.Single   => !IsEmptyAction(singleAction),
                    ActionMode.Sequence => seqSteps != null && seqSteps.Count > 0,
                    ActionMode.Step     => stepActions != null && stepActions.Count > 0,
                    ActionMode.Toggle   => (stepActions != null && stepActions.Count > 0) || (toggleOnSeq != null && toggleOnSeq.Count > 0) || (toggleOffSeq != null && toggleOffSeq.Count > 0),
                    _ => false
                };

                if (!hasAction) return;

                PressTypeConfig result;
                // Only Single mode converts an action. The other modes start from a SimConnect
                // placeholder config and rely on the lists below.
                if (am == ActionMode.Single && singleAction != null)
                {
                    result = ConvertActionToPressConfig(pressType, singleAction)!;
                }
                else
                {
                    result = new PressTypeConfig { PressType = pressType, ActionType = ActionType.SimConnect };
                }

                // ActionMode is assigned after conversion, so it overrides whatever the converted
                // config held.
                result.ActionMode = am;

                if (am == ActionMode.Sequence)
                {
                    result.SequenceSteps = ToSequenceStepVms(seqSteps);
                }
                else if (am == ActionMode.Step || am == ActionMode.Toggle)
                {
                    if (stepActions != null)
                    {
                        // Empty actions are filtered out here, even though a list made only of
                        // empty actions already counted as content above. Toggle stores its
                        // actions in the same StepActions list.
                        result.StepActions = stepActions.Where(a => !IsEmptyAction(a)).ToList();
                    }
                }

                if (am == ActionMode.Toggle)
                {
                    var onSeqVm = ToSequenceStepVms(toggleOnSeq);
                    var offSeqVm = ToSequenceStepVms(toggleOffSeq);
                    // Empty toggle sequences are stored as null rather than as empty lists.
                    result.ToggleOnSequence = onSeqVm.Count > 0 ? onSeqVm : null;
                    result.ToggleOffSequence = offSeqVm.Count > 0 ? offSeqVm : null;
                }

                // extra runs after all mode fields are set. Storing by key replaces any earlier
                // config for this press type.
                extra?.Invoke(result);
                dict[pressType] = result;
            }

            /// <summary>
            /// Passed as the extra callback for long-press slots. It copies both timing thresholds
            /// from the binding, and the reset step comes from ShortResetStep.
            /// </summary>
            internal void ApplyLongPressConfig(PressTypeConfig c)
            {
                c.ShortPressMaxMs = b.ShortPressMaxMs;
                c.LongPressMinMs = b.LongPressMinMs;
                c.ResetStepIndex = b.ShortResetStep;  // reused short-reset step for long-press
            }

            /// <summary>
            /// Double-tap slots need the tap window as well as both press thresholds, and use their
            /// own reset step.
            /// </summary>
            internal void ApplyDoubleTapConfig(PressTypeConfig c)
            {
                c.DoubleTapWindowMs = b.DoubleTapWindowMs;
                c.ShortPressMaxMs = b.ShortPressMaxMs;
                c.LongPressMinMs = b.LongPressMinMs;
                c.ResetStepIndex = b.DoubleTapResetStep;
            }

            /// <summary>
            /// Only the reset step is per-slot data for long-press reset; nothing else is copied.
            /// </summary>
            internal void ApplyLongPressResetConfig(PressTypeConfig c)
            {
                c.ResetStepIndex = b.LongResetStep;
            }

            internal void ApplyReleaseConfig(PressTypeConfig c)
            {
                c.ResetStepIndex = b.ReleaseResetStep;
            }

            /// <summary>
            /// Hold slots carry their repeat interval alongside the reset step.
            /// </summary>
            internal void ApplyHoldConfig(PressTypeConfig c)
            {
                c.HoldRepeatMs = b.HoldRepeatMs;
                c.ResetStepIndex = b.HoldResetStep;
            }

            /// <summary>
            /// Adds a gate's conditions to an already stored slot. It does nothing for a null gate,
            /// a press type missing from dict, or a Single-mode slot. Any existing Conditions list
            /// is replaced, and sub-conditions follow the same per-condition or inherited logic as
            /// in ConvertActionToPressConfig.
            /// </summary>
            internal void ApplyConditionGateToSlot(PressType pt, ButtonBindingStore.ConditionSpec? gate)
            {
                if (gate == null || !dict.TryGetValue(pt, out var cfg)) return;
                if (cfg.ActionMode == ActionMode.Single) return;
                cfg.ConditionsEnabled = true;
                cfg.ConditionLogic = gate.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.Or ? "OR" : "AND";
                cfg.ConditionRetryIntervalMs = gate.RetryIntervalMs;
                cfg.ConditionRetryTimeoutMs = gate.RetryTimeoutMs;
                cfg.Conditions = new List<ConditionVm>();
                var op = ConditionSpecToConditionVm(gate, cfg.ConditionLogic);
                if (op != null) cfg.Conditions.Add(op);
                if (gate.SubConditions != null)
                {
                    foreach (var sub in gate.SubConditions)
                    {
                        var subLogic = gate.PerConditionLogic
                            ? (sub.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.Or ? "OR" : "AND")
                            : cfg.ConditionLogic;
                        var subOp = ConditionSpecToConditionVm(sub, subLogic);
                        if (subOp != null) cfg.Conditions.Add(subOp);
                    }
                }
            }
        }
    }
}
