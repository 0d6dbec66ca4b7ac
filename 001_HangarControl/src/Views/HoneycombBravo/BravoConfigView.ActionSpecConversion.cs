/*
 * Translates the Bravo window's press-type settings into the persisted binding form, and rebuilds
 * the editor models from stored bindings. ConfigToActionSpec is the forward path: it either builds
 * a list of condition/action pairs from the per-press conditional operations, or fills a single
 * action from the selected ActionType and then wraps it in one conditional entry when simple
 * conditions are enabled. ConvertConditionalOperationToCondition supplies the conditions for the
 * first route. The reverse path runs ConvertConditionalActionToOperation, which calls
 * ConvertActionSpecToActionConfig for each branch. The variable-name prefixes and operator strings
 * written on one path are the ones parsed on the other, so both sides must change together.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.XPlane;
using HangarControl.Services.TacPad;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Views.HoneycombBravo;

/// <summary>
/// Configuration window for Honeycomb Bravo Throttle Quadrant.
/// Customize switches, buttons, rotary encoders, hall sensors, axes, and illumination.
/// </summary>
public partial class BravoConfigView : Window
{
    /// <summary>
    /// Converts a PressTypeConfig (UI model) to ActionSpec (binding persistence model).
    /// </summary>
    private static HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec? ConfigToActionSpec(PressTypeConfig cfg)
    {
        // The result is never null on any shown path; a press type that configures nothing still
        // yields a spec, with Kind left at None or at whatever a new ActionSpec starts with.
        var spec = new HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec();
        
        // Check if we have multiple conditional operations - build conditional actions array
        if (cfg.ConditionalOperations != null && cfg.ConditionalOperations.Count > 0)
        {
            // With conditional operations the top-level action is None, and all behaviour lives in
            // ConditionalActions. The ActionType switch and the single-condition block below are
            // skipped by the early return.
            spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.None;
            spec.ConditionalActions = new System.Collections.Generic.List<HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionalAction>();
            
            // Each operation adds zero, one or two entries in list order: the true branch under
            // the condition, then the false branch under an inverted copy of it.
            foreach (var condOp in cfg.ConditionalOperations)
            {
                // Returns null for an unrecognised ConditionType, which drops both branches of
                // this operation.
                var condition = ConvertConditionalOperationToCondition(condOp);
                var actionWhenTrue = ConvertActionConfigToActionSpec(condOp.ActionWhenTrue);
                var actionWhenFalse = ConvertActionConfigToActionSpec(condOp.ActionWhenFalse);
                
                // A condition with no true action adds no true entry, but its false action can
                // still be added below.
                if (condition != null && actionWhenTrue != null)
                {
                    spec.ConditionalActions.Add(new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionalAction
                    {
                        Condition = condition,
                        Action = actionWhenTrue
                    });
                }
                
                // The false branch is stored as its own entry under a negated condition, not as an
                // else clause. It is built from whichever test is present, checked in the order
                // flag, variable, then button state.
                if (condition != null && actionWhenFalse != null)
                {
                    // Create inverted condition for false case
                    var invertedCondition = (HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec?)null;
                    // Flag inversion keeps the name and flips the expected value, so a test for
                    // flag set becomes a test for flag clear.
                    if (condition.Flag != null)
                    {
                        invertedCondition = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec
                        {
                            Flag = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.FlagTest
                            {
                                Name = condition.Flag.Name,
                                ExpectedValue = !condition.Flag.ExpectedValue
                            }
                        };
                    }
                    else if (condition.LVar != null)
                    {
                        // Invert the operator
                        var invertedOp = condition.LVar.Op switch
                        {
                            HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ne,
                            HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ne => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq,
                            HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Gt => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Le,
                            HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Lt => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ge,
                            HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ge => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Lt,
                            HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Le => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Gt,
                            _ => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ne
                        };
                        // Each operator is replaced by its logical complement, and the name and
                        // value are kept. For example "Gt 5" becomes "Le 5", so exactly one of the
                        // two entries matches any reading. An operator outside the six known ones
                        // becomes Ne.
                        invertedCondition = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec
                        {
                            LVar = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.LVarTest
                            {
                                Name = condition.LVar.Name,
                                Op = invertedOp,
                                Value = condition.LVar.Value
                            }
                        };
                    }
                    else if (condition.DeviceId.HasValue)
                    {
                        // For button state, invert by checking the opposite state
                        invertedCondition = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec
                        {
                            DeviceId = condition.DeviceId,
                            ButtonIndex = condition.ButtonIndex,
                            RequireHeld = !condition.RequireHeld
                        };
                    }
                    
                    // A condition that carries none of the three tests gets no inverted form, and
                    // its false action is left out.
                    if (invertedCondition != null)
                    {
                        spec.ConditionalActions.Add(new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionalAction
                        {
                            Condition = invertedCondition,
                            Action = actionWhenFalse
                        });
                    }
                }
            }
            
            // This return keeps per-operation conditions and the single-condition wrap below from
            // both applying to the same press.
            return spec;
        }
        
        // Single operation or no conditional operations - use existing logic
        switch (cfg.ActionType)
        {
            // Keyboard is always written, even when the chord is empty.
            case ActionType.Keyboard:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.Keyboard;
                spec.KeyboardChord = cfg.KeyboardChord;
                spec.KeyboardHold = cfg.KeyboardHold;
                break;
            case ActionType.SimConnect:
                // Blank input and the "Not Selected" placeholder leave Kind unset, so a press with
                // no chosen event does nothing.
                if (string.IsNullOrWhiteSpace(cfg.SimConnectEvent) || cfg.SimConnectEvent.Trim() == "Not Selected")
                    break;
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect;
                // The event name is trimmed here, but the placeholder check above already trimmed
                // its own copy for the comparison.
                spec.SimEvent = cfg.SimConnectEvent.Trim();
                // SimConnectData is optional. Text that fails double.TryParse leaves SimData unset
                // and does not reject the binding.
                if (!string.IsNullOrEmpty(cfg.SimConnectData) && double.TryParse(cfg.SimConnectData, out var data))
                {
                    spec.SimData = data;
                }
                // Include data source variable settings if configured
                if (!string.IsNullOrWhiteSpace(cfg.SimDataSourceVar))
                {
                    spec.SimDataSourceVar = cfg.SimDataSourceVar;
                    spec.SimDataSourceUnits = cfg.SimDataSourceUnits;
                    spec.SimDataOffset = cfg.SimDataOffset;
                }
                break;
            // The X-Plane and DCS kinds reuse the SimConnectEvent field as the command or dataref
            // name and store it untrimmed in SimEvent.
            case ActionType.XPlaneCommand:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneCommand;
                spec.SimEvent = cfg.SimConnectEvent;
                break;
            case ActionType.XPlaneDataRef:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneDataRef;
                spec.SimEvent = cfg.SimConnectEvent;
                if (!string.IsNullOrEmpty(cfg.SimConnectData) && double.TryParse(cfg.SimConnectData, out var xplaneData))
                {
                    spec.SimData = xplaneData;
                }
                break;
            case ActionType.DcsCommand:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DcsCommand;
                spec.SimEvent = cfg.SimConnectEvent;
                if (!string.IsNullOrEmpty(cfg.SimConnectData) && double.TryParse(cfg.SimConnectData, out var dcsData))
                {
                    spec.SimData = dcsData;
                }
                // DcsPulse is copied whether or not data parsed.
                spec.DcsPulse = cfg.DcsPulse;
                break;
            // The shared device-config converter builds the spec for this case. Only its Kind,
            // SimEvent and SimData are copied over, and a null result leaves this spec's Kind
            // untouched.
            case ActionType.SimVar:
                var simConfig = HangarControl.Views.ControlBindings.DeviceConfigView.ToActionSpec(cfg);
                if (simConfig != null)
                {
                    spec.Kind = simConfig.Kind;
                    spec.SimEvent = simConfig.SimEvent;
                    spec.SimData = simConfig.SimData;
                }
                break;
            // The three flag kinds differ only in Kind; each stores the flag name as given.
            case ActionType.SetFlag:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SetFlag;
                spec.FlagName = cfg.FlagName;
                break;
            case ActionType.ClearFlag:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ClearFlag;
                spec.FlagName = cfg.FlagName;
                break;
            case ActionType.ToggleFlag:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ToggleFlag;
                spec.FlagName = cfg.FlagName;
                break;
            case ActionType.HcVariable:
                // HcVarAction is an index: 1 increments, 2 decrements, and 0 or any other value
                // sets. ConvertActionSpecToActionConfig maps the kinds back to the same numbers.
                spec.Kind = cfg.HcVarAction switch
                {
                    1 => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.IncrementHcVar,
                    2 => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DecrementHcVar,
                    _ => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SetHcVar
                };
                spec.HcVarName = cfg.HcVarName;
                // The value, minimum and maximum are parsed with the invariant culture. Text that
                // does not parse becomes null rather than 0; for example "1.5" gives 1.5 and ""
                // gives null.
                spec.HcVarValue = double.TryParse(cfg.HcVarValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var hcVal) ? hcVal : (double?)null;
                spec.HcVarMin = double.TryParse(cfg.HcVarMin, NumberStyles.Any, CultureInfo.InvariantCulture, out var hcMin) ? hcMin : (double?)null;
                spec.HcVarMax = double.TryParse(cfg.HcVarMax, NumberStyles.Any, CultureInfo.InvariantCulture, out var hcMax) ? hcMax : (double?)null;
                break;
            case ActionType.ReverseThrust:
                // With no profile JSON this case writes nothing, so the action stays empty.
                if (!string.IsNullOrWhiteSpace(cfg.ReverseThrustProfileJson))
                {
                    spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ReverseThrust;
                    spec.ReverseThrustProfileJson = cfg.ReverseThrustProfileJson;
                    // When bound to the release press type, the same profile is marked to
                    // disengage instead of engage.
                    spec.ReverseThrustDisengage = cfg.PressType == HangarControl.Views.ControlBindings.PressType.Release;
                }
                break;
            case ActionType.ProgressiveAxis:
                // The ramp and release settings are stored only when an event name is present.
                if (!string.IsNullOrWhiteSpace(cfg.ProgressiveAxisEvent))
                {
                    spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ProgressiveAxis;
                    spec.ProgressiveAxisEvent = cfg.ProgressiveAxisEvent;
                    spec.ProgressiveAxisRampMs = cfg.ProgressiveAxisRampMs;
                    spec.ProgressiveAxisMaxValue = cfg.ProgressiveAxisMaxValue;
                    spec.ProgressiveAxisReleaseMode = cfg.ProgressiveAxisReleaseMode;
                    spec.ProgressiveAxisRampDownMs = cfg.ProgressiveAxisRampDownMs;
                }
                break;
            // The vJoy and mouse cases copy their fields without checking them.
            case ActionType.VJoyButton:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.VJoyButton;
                spec.VJoyDeviceId = cfg.VJoyDeviceId;
                spec.VJoyButtonNumber = cfg.VJoyButtonNumber;
                break;
            case ActionType.Mouse:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.Mouse;
                spec.MouseAction = cfg.MouseAction;
                break;
            case ActionType.VJoyAxis:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.VJoyAxis;
                spec.VJoyDeviceId = cfg.VJoyDeviceId;
                spec.VJoyAxisId = cfg.VJoyAxisId;
                spec.VJoyAxisValue = cfg.VJoyAxisValue;
                break;
            case ActionType.RunExecutable:
                // A blank path stores no run action. Arguments, working directory and window style
                // go with the path as they are.
                if (!string.IsNullOrWhiteSpace(cfg.ExecutablePath))
                {
                    spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.RunExecutable;
                    spec.ExecutablePath = cfg.ExecutablePath;
                    spec.ExecutableArgs = cfg.ExecutableArgs;
                    spec.ExecutableWorkingDir = cfg.ExecutableWorkingDir;
                    spec.ExecutableWindowStyle = cfg.ExecutableWindowStyle;
                }
                break;
            case ActionType.TacPadControls:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.TacPadControls;
                // TacPad stores the value ModeAt gives for the selected mode index in SimEvent,
                // not a separate field.
                spec.SimEvent = TacPadControlsAction.ModeAt(cfg.TacPadMode);
                break;
            case ActionType.TouchPanelPage:
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.TouchPanelPageNav;
                // A blank touch-panel target is stored as null, not as whitespace.
                spec.TouchPanelTargetId = string.IsNullOrWhiteSpace(cfg.TouchPanelTargetId)
                    ? null
                    : cfg.TouchPanelTargetId;
                spec.TouchPanelPageTarget = cfg.TouchPanelPageTarget;
                break;
            case ActionType.SendNetwork:
                // A port of zero or less skips the network action entirely, leaving host and
                // payload unstored.
                if (cfg.NetworkPort <= 0)
                    break;
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SendNetwork;
                spec.NetworkProtocol = cfg.NetworkProtocol;
                spec.NetworkHost = cfg.NetworkHost;
                spec.NetworkPort = cfg.NetworkPort;
                spec.NetworkPayload = cfg.NetworkPayload;
                spec.NetworkAppendNewline = cfg.NetworkAppendNewline;
                break;
            default:
                // Any ActionType without a case, including None, gives an empty action.
                spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.None;
                break;
        }
        
        // Add conditions if enabled (single condition case)
        if (cfg.ConditionsEnabled && cfg.Conditions != null && cfg.Conditions.Count > 0)
        {
            // Conditions from the simple condition editor apply only when no conditional list
            // exists yet. On this path that list was never filled, because the multi-operation
            // route returned earlier.
            if (spec.ConditionalActions == null || spec.ConditionalActions.Count == 0)
            {
                // If the converter returns null, for example when no condition is usable, the
                // action built above stays unconditional.
                var condition = HangarControl.Views.ControlBindings.DeviceConfigView.ConvertToButtonStoreCondition(
                    cfg.Conditions, cfg.ConditionLogic, cfg.ConditionRetryIntervalMs, cfg.ConditionRetryTimeoutMs);
                if (condition != null)
                {
                    // The configured action is copied field by field into the inner spec. A field
                    // left off this list would be lost from the conditional action, so each new
                    // ActionSpec field must be added here.
                    var actionSpec = new HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec
                    {
                        Kind = spec.Kind,
                        KeyboardChord = spec.KeyboardChord,
                        KeyboardHold = spec.KeyboardHold,
                        SimEvent = spec.SimEvent,
                        SimData = spec.SimData,
                        DcsPulse = spec.DcsPulse,
                        FlagName = spec.FlagName,
                        HcVarName = spec.HcVarName,
                        HcVarValue = spec.HcVarValue,
                        ReverseThrustProfileJson = spec.ReverseThrustProfileJson,
                        ReverseThrustDisengage = spec.ReverseThrustDisengage,
                        VJoyDeviceId = spec.VJoyDeviceId,
                        VJoyButtonNumber = spec.VJoyButtonNumber,
                        VJoyAxisId = spec.VJoyAxisId,
                        VJoyAxisValue = spec.VJoyAxisValue,
                        MouseAction = spec.MouseAction,
                        MouseSpeed = spec.MouseSpeed,
                        MouseDeadZonePct = spec.MouseDeadZonePct,
                        SimDataSourceVar = spec.SimDataSourceVar,
                        SimDataSourceUnits = spec.SimDataSourceUnits,
                        SimDataOffset = spec.SimDataOffset,
                        HcVarMin = spec.HcVarMin,
                        HcVarMax = spec.HcVarMax,
                        ProgressiveAxisEvent = spec.ProgressiveAxisEvent,
                        ProgressiveAxisRampMs = spec.ProgressiveAxisRampMs,
                        ProgressiveAxisMaxValue = spec.ProgressiveAxisMaxValue,
                        ProgressiveAxisReleaseMode = spec.ProgressiveAxisReleaseMode,
                        ProgressiveAxisRampDownMs = spec.ProgressiveAxisRampDownMs,
                        ExecutablePath = spec.ExecutablePath,
                        ExecutableArgs = spec.ExecutableArgs,
                        ExecutableWorkingDir = spec.ExecutableWorkingDir,
                        ExecutableWindowStyle = spec.ExecutableWindowStyle,
                        NetworkProtocol = spec.NetworkProtocol,
                        NetworkHost = spec.NetworkHost,
                        NetworkPort = spec.NetworkPort,
                        NetworkPayload = spec.NetworkPayload,
                        NetworkAppendNewline = spec.NetworkAppendNewline,
                        TouchPanelTargetId = spec.TouchPanelTargetId,
                        TouchPanelPageTarget = spec.TouchPanelPageTarget
                    };
                    
                    // The outer spec now holds exactly one entry, with the condition guarding the
                    // copied action.
                    spec.ConditionalActions = new System.Collections.Generic.List<HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionalAction>
                    {
                        new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionalAction
                        {
                            // Condition logic and retry interval and timeout are handled inside
                            // the condition built above, not on the outer spec.
                            Condition = condition,
                            Action = actionSpec
                        }
                    };
                    
                    // The outer spec is reset to None so the action fires only through the
                    // condition. Only the chord, event and data are cleared; other copied fields
                    // stay on the outer spec.
                    spec.Kind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.None;
                    spec.KeyboardChord = null;
                    spec.SimEvent = null;
                    spec.SimData = null;
                }
            }
        }
        
        // Reached both by unconditional actions and by actions wrapped in a single condition.
        return spec;
    }

    /// <summary>
    /// Converts a stored ButtonBindingStore.ConditionalAction back to ConditionalOperationVm (UI model).
    /// </summary>
    private static HangarControl.Views.ControlBindings.ConditionalOperationVm? ConvertConditionalActionToOperation(
        HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionalAction? condAction)
    {
        // A missing action entry or one without a condition yields null.
        if (condAction?.Condition == null)
            return null;

        var condOp = new HangarControl.Views.ControlBindings.ConditionalOperationVm();
        // Tests are read in the same order ConfigToActionSpec wrote them: flag, then variable,
        // then button state. Only the first one present is restored.
        var condition = condAction.Condition;

        if (condition.Flag != null)
        {
            condOp.ConditionType = "Flag";
            condOp.FlagName = condition.Flag.Name;
            // The flag's expected value becomes "1" or "0", the strings
            // ConvertConditionalOperationToCondition compares against.
            condOp.Value = condition.Flag.ExpectedValue ? "1" : "0";
        }
        else if (condition.LVar != null)
        {
            // The editor type comes from the name prefix, ignoring case: "HC:" is HcVar, "L:" is
            // LVar, "A:" is SimVar. A name with no known prefix is shown as LVar.
            var varName = condition.LVar.Name ?? "";
            if (varName.StartsWith("HC:", System.StringComparison.OrdinalIgnoreCase))
                condOp.ConditionType = "HcVar";
            else if (varName.StartsWith("L:", System.StringComparison.OrdinalIgnoreCase))
                condOp.ConditionType = "LVar";
            else if (varName.StartsWith("A:", System.StringComparison.OrdinalIgnoreCase))
                condOp.ConditionType = "SimVar";
            else
                condOp.ConditionType = "LVar";
            // The name keeps its prefix, so saving again does not add a second "HC:".
            condOp.VariableName = varName;

            // Operators are turned back into the same strings the forward converter accepts; an
            // unknown value shows as "==".
            condOp.Operator = condition.LVar.Op switch
            {
                HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq => "==",
                HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ne => "!=",
                HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Gt => ">",
                HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Lt => "<",
                HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ge => ">=",
                HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Le => "<=",
                _ => "=="
            };
            // The number is formatted with the current culture. Saving parses it back with
            // double.TryParse, also current culture.
            condOp.Value = condition.LVar.Value.ToString();
        }
        else if (condition.DeviceId.HasValue)
        {
            // Button state becomes "Held" or "NotHeld"; only "Held" maps back to RequireHeld when
            // saved.
            condOp.ConditionType = "ButtonState";
            condOp.ButtonDeviceId = condition.DeviceId;
            condOp.ButtonIndex = condition.ButtonIndex;
            condOp.ButtonState = condition.RequireHeld ? "Held" : "NotHeld";
        }

        // A condition with no recognised test still returns an operation, with ConditionType left
        // at the editor model's default.
        condOp.ActionWhenTrue = ConvertActionSpecToActionConfig(condAction.Action);
        // The false branch is read from the stored action's AltAction and is null when that action
        // or its AltAction is missing.
        condOp.ActionWhenFalse = ConvertActionSpecToActionConfig(condAction.Action?.AltAction);
        return condOp;
    }

    /// <summary>
    /// Converts ButtonBindingStore.ActionSpec back to ActionConfig (UI model) for round-trip restoration.
    /// </summary>
    private static HangarControl.Views.ControlBindings.ActionConfig? ConvertActionSpecToActionConfig(
        HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec? spec)
    {
        // A null spec gives a null config, which leaves that branch empty in the editor.
        if (spec == null)
            return null;

        var actionConfig = new HangarControl.Views.ControlBindings.ActionConfig();

        // Only the kinds listed here keep their type. Any other kind, such as ReverseThrust, vJoy,
        // Mouse or RunExecutable, reloads as None, and its fields are not copied back.
        actionConfig.ActionType = spec.Kind switch
        {
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.Keyboard => HangarControl.Views.ControlBindings.ActionType.Keyboard,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect => HangarControl.Views.ControlBindings.ActionType.SimConnect,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneCommand => HangarControl.Views.ControlBindings.ActionType.XPlaneCommand,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneDataRef => HangarControl.Views.ControlBindings.ActionType.XPlaneDataRef,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DcsCommand => HangarControl.Views.ControlBindings.ActionType.DcsCommand,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SetFlag => HangarControl.Views.ControlBindings.ActionType.SetFlag,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ClearFlag => HangarControl.Views.ControlBindings.ActionType.ClearFlag,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ToggleFlag => HangarControl.Views.ControlBindings.ActionType.ToggleFlag,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SetHcVar => HangarControl.Views.ControlBindings.ActionType.HcVariable,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.IncrementHcVar => HangarControl.Views.ControlBindings.ActionType.HcVariable,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DecrementHcVar => HangarControl.Views.ControlBindings.ActionType.HcVariable,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.None => HangarControl.Views.ControlBindings.ActionType.None,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ProgressiveAxis => HangarControl.Views.ControlBindings.ActionType.ProgressiveAxis,
            _ => HangarControl.Views.ControlBindings.ActionType.None
        };

        // These fields are copied whatever the kind, so the config can carry values its type does
        // not use.
        actionConfig.KeyboardChord = spec.KeyboardChord;
        actionConfig.SimEvent = spec.SimEvent;
        actionConfig.SimData = spec.SimData;
        actionConfig.FlagName = spec.FlagName;
        actionConfig.DcsPulse = spec.DcsPulse;
        actionConfig.HcVarName = spec.HcVarName;
        // Inverse of the index mapping in ConfigToActionSpec: increment is 1, decrement is 2, and
        // all other kinds are 0.
        actionConfig.HcVarAction = spec.Kind switch
        {
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.IncrementHcVar => 1,
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DecrementHcVar => 2,
            _ => 0
        };
        // A missing value shows as "0", while missing min and max stay null. Invariant formatting
        // matches the invariant parsing used when saving.
        actionConfig.HcVarValue = spec.HcVarValue?.ToString(CultureInfo.InvariantCulture) ?? "0";
        actionConfig.HcVarMin = spec.HcVarMin?.ToString(CultureInfo.InvariantCulture);
        actionConfig.HcVarMax = spec.HcVarMax?.ToString(CultureInfo.InvariantCulture);
        return actionConfig;
    }

    /// <summary>
    /// Converts ConditionalOperationVm to ButtonBindingStore.ConditionSpec.
    /// </summary>
    private static HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec? ConvertConditionalOperationToCondition(
        HangarControl.Views.ControlBindings.ConditionalOperationVm condOp)
    {
        // An unrecognised ConditionType returns null instead of this empty spec, so callers skip
        // the operation.
        var condition = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec();
        
        switch (condOp.ConditionType)
        {
            // Only the exact string "1" means the flag is expected set; "0", "true" or an empty
            // value all mean clear.
            case "Flag":
            {
                condition.Flag = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.FlagTest
                {
                    Name = condOp.FlagName ?? "",
                    ExpectedValue = condOp.Value == "1"
                };
                break;
            }
            // Adds the "HC:" prefix when it is missing, ignoring case, so the reverse converter
            // classifies the name as HcVar again. For example "Gear" becomes "HC:Gear", while
            // "hc:Gear" stays as written.
            case "HcVar":
            {
                var varName = condOp.VariableName ?? "";
                if (!varName.StartsWith("HC:", System.StringComparison.OrdinalIgnoreCase))
                    varName = "HC:" + varName;
                condition.LVar = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.LVarTest
                {
                    Name = varName,
                    Op = condOp.Operator switch
                    {
                        "==" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq,
                        "!=" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ne,
                        ">" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Gt,
                        "<" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Lt,
                        ">=" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ge,
                        "<=" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Le,
                        _ => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq
                    },
                    Value = double.TryParse(condOp.Value, out var hcVal) ? hcVal : 0.0
                };
                break;
            }
            // LVar and SimVar names are stored exactly as typed with no prefix added. Their type
            // after reloading therefore depends on whether the user included "L:" or "A:".
            case "LVar" or "SimVar":
            {
                condition.LVar = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.LVarTest
                {
                    Name = condOp.VariableName ?? "",
                    Op = condOp.Operator switch
                    {
                        "==" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq,
                        "!=" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ne,
                        ">" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Gt,
                        "<" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Lt,
                        ">=" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ge,
                        "<=" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Le,
                        _ => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq
                    },
                    Value = double.TryParse(condOp.Value, out var lvVal) ? lvVal : 0.0
                };
                break;
            }
            case "ButtonState":
            {
                // The device id may be null, which leaves DeviceId unset. The inversion logic and
                // the reverse converter then do not treat this as a button test.
                condition.DeviceId = condOp.ButtonDeviceId;
                // A missing button index defaults to 0.
                condition.ButtonIndex = condOp.ButtonIndex ?? 0;
                // Any state other than the exact string "Held", including null, means not held.
                condition.RequireHeld = condOp.ButtonState == "Held";
                break;
            }
            default:
                // Unknown or null condition types produce no condition.
                return null;
        }
        
        return condition;
    }
}
