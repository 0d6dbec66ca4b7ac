/*
 * Converts button-binding settings between the editor's configuration objects (ActionConfig,
 * PressTypeConfig, ConditionVm) and the stored ButtonBindingStore specs, in both directions, and
 * fills the view's encoder list and section. Actions map through ActionType/ActionKind switches,
 * and the three HC variable kinds fold into one ActionType plus a numeric HcVarAction code.
 * Condition lists become a single root ConditionSpec whose SubConditions hold the remaining
 * entries, and flag and button tests travel through the editor as encoded "FLAG:" and "BUTTON:"
 * variable strings that ParseSingleCondition decodes again. Encoders are gathered from the device
 * library, filtered by user suppression and overridden by user definitions, before their button
 * indices are recorded and the encoder rows are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Services.Hardware;
using HangarControl.Services.Input;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Keyboard;
using HangarControl.Services.SimConnect;
using Ookii.Dialogs.Wpf;
using Microsoft.Win32;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceConfigView : System.Windows.Controls.UserControl
    {
        #region Gate ↔ Config Conversion Helpers

        /// <summary>
        /// Builds a stored ActionSpec from an editor ActionConfig. It maps the type, copies the
        /// text fields as-is and parses the three HC numeric strings;
        /// ConvertActionSpecToActionConfig performs the reverse mapping.
        /// </summary>
        private static HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec? ConvertActionConfigToActionSpec(ActionConfig? actionCfg)
        {
            // A missing config yields no spec, so callers get null rather than a spec of kind
            // None.
            if (actionCfg == null) return null;

            var spec = new HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec();

            // 1. Determine exact Kind enum for non-flag target action types
            spec.Kind = actionCfg.ActionType switch
            {
                ActionType.Keyboard      => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.Keyboard,
                ActionType.SimConnect    => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect,
                ActionType.XPlaneCommand => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneCommand,
                ActionType.XPlaneDataRef => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneDataRef,
                ActionType.DcsCommand    => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DcsCommand,
                ActionType.SetFlag       => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SetFlag,
                ActionType.ClearFlag     => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ClearFlag,
                ActionType.ToggleFlag    => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ToggleFlag,
                _ => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.None
            };

            // 2. Assign whatever other fields are already set
            spec.KeyboardChord      = actionCfg.KeyboardChord;
            spec.SimEvent           = actionCfg.SimEvent;
            spec.SimData            = actionCfg.SimData;
            spec.FlagName           = actionCfg.FlagName;
            spec.DcsPulse           = actionCfg.DcsPulse;
            spec.DcsSimTimedHold    = actionCfg.DcsSimTimedHold;
            spec.HcVarName          = actionCfg.HcVarName;

            // Values parse with the invariant culture, and an empty or unparseable string becomes
            // null rather than zero. For example "2.5" gives 2.5, but "2,5" fails because
            // NumberStyles.Float does not allow group separators, so it gives null.
            spec.HcVarValue = !string.IsNullOrEmpty(actionCfg.HcVarValue) && double.TryParse(actionCfg.HcVarValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double valueNum) ? valueNum : null;
            spec.HcVarMin   = !string.IsNullOrWhiteSpace(actionCfg.HcVarMin) && double.TryParse(actionCfg.HcVarMin, NumberStyles.Float, CultureInfo.InvariantCulture, out double minNum) ? minNum : null;
            spec.HcVarMax   = !string.IsNullOrWhiteSpace(actionCfg.HcVarMax) && double.TryParse(actionCfg.HcVarMax, NumberStyles.Float, CultureInfo.InvariantCulture, out double maxNum) ? maxNum : null;

            // 3. Override Kind for HC:* SimConnect legacy pseudo type (where Kind remained None above)
            if (spec.Kind == HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.None && !string.IsNullOrWhiteSpace(actionCfg.HcVarName))
            {
                // ActionType.HcVariable is not listed in the switch above, so it lands here as
                // None. HcVarAction 1 means increment, 2 means decrement and any other value means
                // set. With an empty HcVarName the kind stays None.
                spec.Kind = actionCfg.HcVarAction switch
                {
                    1 => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.IncrementHcVar,
                    2 => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DecrementHcVar,
                    _ => HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SetHcVar
                };
            }

            // Returned even when Kind is None; the copied fields are kept either way.
            return spec;
        }

        /// <summary>
        /// Turns one stored conditional action into the editor's operation model: the condition
        /// fields, plus the primary action and its AltAction as the true and false branches. The
        /// result is null when there is no action or no condition.
        /// </summary>
        private static ConditionalOperationVm? ConvertConditionalActionToOperation(HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionalAction? condAction)
        {
            if (condAction == null || condAction.Condition == null) return null;

            var vm = new ConditionalOperationVm();
            var spec = condAction.Condition!;

            // Only one test is read, in the order Flag, then LVar, then DeviceId; fields of the
            // other kinds on the same spec are ignored.
            if (spec.Flag != null)
            {
                vm.ConditionType = "Flag";
                // The flag's expected boolean is shown as "1" or "0" in Value.
                vm.FlagName      = spec.Flag.Name!;
                vm.Value         = spec.Flag.ExpectedValue ? "1" : "0";
            }
            else if (spec.LVar != null)
            {
                string varNameStr = spec.LVar.Name ?? "";

                // The prefix check ignores case, and the full name including its prefix is kept as
                // VariableName. A name with none of the three prefixes leaves ConditionType and
                // VariableName unassigned by this method.
                if (varNameStr.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                {
                    vm.ConditionType = "HcVar";
                    vm.VariableName  = varNameStr;
                }
                else if (varNameStr.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    vm.ConditionType = "LVar";
                    vm.VariableName  = varNameStr;
                }
                else if (varNameStr.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    vm.ConditionType = "SimVar";
                    vm.VariableName  = varNameStr;
                }

                // Operators outside the six known values display as "==".
                vm.Operator = spec.LVar.Op switch
                {
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq => "==",
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ne => "!=",
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Gt => ">",
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Lt => "<",
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ge => ">=",
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Le => "<=",
                    _ => "=="
                };
                // This uses ToString() with no culture argument, whereas
                // ConditionSpecToConditionVm formats the same value with the invariant culture.
                vm.Value = spec.LVar.Value.ToString();
            }
            else if (spec.DeviceId != null)
            {
                vm.ConditionType = "ButtonState";
                vm.ButtonDeviceId = spec.DeviceId;
                vm.ButtonIndex    = spec.ButtonIndex;
                // RequireHeld false is shown as "NotHeld", meaning the condition expects the
                // button to be released.
                vm.ButtonState    = spec.RequireHeld ? "Held" : "NotHeld";
            }

            vm.ActionWhenTrue  = ConvertActionSpecToActionConfig(condAction.Action);
            // A null Action makes both branches null, because the null-conditional also stops the
            // AltAction lookup.
            vm.ActionWhenFalse = ConvertActionSpecToActionConfig(condAction.Action?.AltAction);
            return vm;
        }

        /// <summary>
        /// Flattens one ConditionSpec into a single editor row. Flag and button tests are packed
        /// into the Variable string so that ParseSingleCondition can unpack them, and the caller
        /// supplies the row's logic word.
        /// </summary>
        private static ConditionVm? ConditionSpecToConditionVm(HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec? cond, string logic = "AND")
        {
            if (cond == null) return null;

            // The check order here is LVar, Flag, DeviceId, which differs from
            // ConvertConditionalActionToOperation; a spec carrying both an LVar and a Flag is read
            // as the LVar test.
            if (cond.LVar != null)
            {
                string op = cond.LVar.Op switch
                {
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq => "==",
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ne => "!=",
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Gt => ">",
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Lt => "<",
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ge => ">=",
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Le => "<=",
                    _ => "=="
                };

                return new ConditionVm
                {
                    Variable = cond.LVar.Name ?? "",
                    Operator = op,
                    Value    = cond.LVar.Value.ToString(CultureInfo.InvariantCulture),
                    Logic    = logic
                };
            }
            else if (cond.Flag != null)
            {
                // Operator and Value are fixed placeholders; the real expectation lives in the
                // suffix. Example: flag "Gear" expecting true becomes "FLAG:Gear:Set", which
                // ParseSingleCondition splits into three parts and decodes back to Name "Gear",
                // ExpectedValue true.
                return new ConditionVm
                {
                    Variable = "FLAG:" + cond.Flag.Name + ":" + (cond.Flag.ExpectedValue ? "Set" : "Clear"),
                    Operator = "==",
                    Value    = "1",
                    Logic    = logic
                };
            }
            else if (cond.DeviceId != null)
            {
                string stateStr = cond.RequireHeld ? "Held" : "NotHeld";
                // Produces "BUTTON:<guid>:3:Held" for button index 3 on a device. A Guid's default
                // format has no colons, so ParseSingleCondition sees exactly four parts and takes
                // its device branch.
                return new ConditionVm
                {
                    Variable = $"BUTTON:{cond.DeviceId}:{cond.ButtonIndex}:{stateStr}",
                    Operator = "==",
                    Value    = "1",
                    Logic    = logic
                };
            }

            // A spec with no LVar, no Flag and no DeviceId gives no row, so
            // LoadConditionsIntoConfig simply skips it.
            return null;
        }

        /// <summary>
        /// Reverse of ConvertActionConfigToActionSpec. SetHcVar, IncrementHcVar and DecrementHcVar
        /// all become ActionType.HcVariable, and the specific kind is carried in HcVarAction (1
        /// increment, 2 decrement, 0 set). A null HcVarValue comes back as "0", while a null min or
        /// max stays null.
        /// </summary>
        private static ActionConfig? ConvertActionSpecToActionConfig(HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec? spec)
        {
            if (spec == null) return null;

            var actionCfg = new ActionConfig
            {
                ActionType = spec.Kind switch
                {
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.Keyboard      => ActionType.Keyboard,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SimConnect    => ActionType.SimConnect,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneCommand => ActionType.XPlaneCommand,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.XPlaneDataRef => ActionType.XPlaneDataRef,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DcsCommand    => ActionType.DcsCommand,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SetFlag       => ActionType.SetFlag,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ClearFlag     => ActionType.ClearFlag,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.ToggleFlag    => ActionType.ToggleFlag,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.SetHcVar      => ActionType.HcVariable,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.IncrementHcVar => ActionType.HcVariable,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DecrementHcVar => ActionType.HcVariable,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.None          => ActionType.None,
                    _ => ActionType.None
                },
                KeyboardChord      = spec.KeyboardChord,
                SimEvent           = spec.SimEvent,
                SimData            = spec.SimData,
                FlagName           = spec.FlagName,
                DcsPulse           = spec.DcsPulse,
                DcsSimTimedHold    = spec.DcsSimTimedHold,
                HcVarName          = spec.HcVarName,
                HcVarAction        = spec.Kind switch
                {
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.IncrementHcVar => 1,
                    HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind.DecrementHcVar => 2,
                    _ => 0
                },
                HcVarValue    = spec.HcVarValue?.ToString(CultureInfo.InvariantCulture) ?? "0",
                HcVarMin      = spec.HcVarMin?.ToString(CultureInfo.InvariantCulture) ?? null,
                HcVarMax      = spec.HcVarMax?.ToString(CultureInfo.InvariantCulture) ?? null
            };

            // Round trip example: an HcVariable config named "HC:x" with HcVarAction 1 becomes
            // IncrementHcVar and comes back as HcVariable with HcVarAction 1. If HcVarName is
            // empty, the type comes back as None.
            return actionCfg;
        }

        /// <summary>
        /// Overwrites all five gates on the binding from the per-press-type configs, pairing
        /// SinglePress with ShortGate and LongPress with LongGate. The pairing must stay identical
        /// to ApplyGatesToConfigs, or gates would load into the wrong press type.
        /// </summary>
        internal static void ApplyGatesToStore(HangarControl.Services.ControlBindings.ButtonBindingStore.ButtonBinding b, Dictionary<PressType, PressTypeConfig> cfgs)
        {
            b.ShortGate       = BuildGateSpec(PressType.SinglePress, cfgs);
            b.LongGate        = BuildGateSpec(PressType.LongPress, cfgs);
            b.DoubleTapGate   = BuildGateSpec(PressType.DoubleTap, cfgs);
            b.ReleaseGate     = BuildGateSpec(PressType.Release, cfgs);
            b.HoldGate        = BuildGateSpec(PressType.Hold, cfgs);
        }

        /// <summary>
        /// Mirror of ApplyGatesToStore: each stored gate is handed to the config for the same press
        /// type, using the same five pairings.
        /// </summary>
        internal static void ApplyGatesToConfigs(Dictionary<PressType, PressTypeConfig> dict, HangarControl.Services.ControlBindings.ButtonBindingStore.ButtonBinding b)
        {
            ApplyConditionTypeToConfig(PressType.SinglePress,  b.ShortGate,     dict);
            ApplyConditionTypeToConfig(PressType.LongPress,    b.LongGate,      dict);
            ApplyConditionTypeToConfig(PressType.DoubleTap,    b.DoubleTapGate, dict);
            ApplyConditionTypeToConfig(PressType.Release,      b.ReleaseGate,   dict);
            ApplyConditionTypeToConfig(PressType.Hold,         b.HoldGate,      dict);
        }

        /// <summary>
        /// Rebuilds a config's condition rows from a stored gate. The root spec becomes the first
        /// row and each SubConditions entry becomes a following row; only one level of nesting is
        /// read, which matches what ConvertToButtonStoreCondition produces.
        /// </summary>
        internal static void LoadConditionsIntoConfig(PressTypeConfig cfg, HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec gate)
        {
            cfg.ConditionsEnabled = true;
            cfg.ConditionLogic    = gate.LogicOperator == HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.LogicOp.Or ? "OR" : "AND";
            cfg.ConditionRetryIntervalMs = gate.RetryIntervalMs;
            cfg.ConditionRetryTimeoutMs  = gate.RetryTimeoutMs;
            // The list is replaced, not appended to, so loading twice does not duplicate rows.
            cfg.Conditions = new List<ConditionVm>();

            // The root row always takes the group logic. The first row's own Logic value is
            // therefore not preserved through a save and reload.
            var vm = ConditionSpecToConditionVm(gate, cfg.ConditionLogic);
            if (vm != null) cfg.Conditions.Add(vm);

            if (gate.SubConditions != null)
            {
                foreach (var subGate in gate.SubConditions)
                {
                    // With PerConditionLogic each sub-row keeps its own AND/OR; otherwise every
                    // row shows the group logic. Example: saved rows A(AND) and B(OR) under group
                    // "AND" reload as A "AND" and B "OR".
                    string operatorStr = gate.PerConditionLogic ? (subGate.LogicOperator == HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.LogicOp.Or ? "OR" : "AND") : cfg.ConditionLogic;
                    var subVm = ConditionSpecToConditionVm(subGate, operatorStr);
                    if (subVm != null) cfg.Conditions.Add(subVm);
                }
            }
        }

        /// <summary>
        /// Packs the editor rows into one gate. The first parsed row becomes the root and the
        /// remaining rows become its SubConditions, each carrying its own logic word. Retry
        /// settings are stored on the root only.
        /// </summary>
        internal static HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec? ConvertToButtonStoreCondition(List<ConditionVm> conditions, string logic, int retryIntervalMs, int retryTimeoutMs)
        {
            if (conditions == null || conditions.Count == 0) return null;
            // A lone condition gets the retry settings, but its LogicOperator and
            // PerConditionLogic are not assigned here.
            if (conditions.Count == 1)
            {
                var vm = ParseSingleCondition(conditions[0]);
                if (vm != null)
                {
                    vm.RetryIntervalMs = retryIntervalMs;
                    vm.RetryTimeoutMs  = retryTimeoutMs;
                }
                return vm;
            }

            var first = ParseSingleCondition(conditions[0]);
            // If the first row cannot be parsed, the whole gate is null even when later rows are
            // valid.
            if (first == null) return null;

            first.LogicOperator  = string.Equals(logic, "OR",  StringComparison.OrdinalIgnoreCase) ? HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.LogicOp.Or : HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.LogicOp.And;
            // Setting this flag tells LoadConditionsIntoConfig to read each sub-condition's own
            // LogicOperator instead of the group logic.
            first.PerConditionLogic  = true;
            first.RetryIntervalMs    = retryIntervalMs;
            first.RetryTimeoutMs     = retryTimeoutMs;
            first.SubConditions      = new List<HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec>();

            for (int i = 1; i < conditions.Count; i++)
            {
                var subGate = ParseSingleCondition(conditions[i]);
                // Rows that fail to parse are dropped silently, so the saved gate can have fewer
                // entries than the editor showed.
                if (subGate != null)
                {
                    subGate.LogicOperator = string.Equals(conditions[i].Logic, "OR", StringComparison.OrdinalIgnoreCase) ? HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.LogicOp.Or : HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.LogicOp.And;
                    first.SubConditions.Add(subGate);
                }
            }

            return first;
        }

        /// <summary>
        /// Decodes one editor row into a ConditionSpec. Variable names with L:, A: or HC: prefixes
        /// become comparison tests, while encoded "BUTTON:" and "FLAG:" strings become button and
        /// flag tests. An empty variable gives null.
        /// </summary>
        internal static HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec? ParseSingleCondition(ConditionVm vm)
        {
            if (string.IsNullOrWhiteSpace(vm.Variable)) return null;

            // Trimming lets stray spaces around the name still match the prefix checks; spaces
            // inside are kept.
            var v = vm.Variable.Trim();

            // L:, A: and HC: names become variable tests. Any other prefix not handled below
            // returns null.
            if (v.StartsWith("L:", StringComparison.OrdinalIgnoreCase) || v.StartsWith("A:", StringComparison.OrdinalIgnoreCase) || v.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
            {
                // The prefix stays part of the stored name, so "L:Foo" is saved as "L:Foo".
                string varName = v;
                var op = vm.Operator switch
                {
                    "==" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq,
                    "!=" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ne,
                    ">"  => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Gt,
                    "<"  => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Lt,
                    ">=" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Ge,
                    "<=" => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Le,
                    _    => HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp.Eq
                };
                double val = 0;
                // An empty or unparseable value leaves val at 0, because TryParse writes 0 on
                // failure. For example "L:Foo" with ">=" and "1.5" becomes Ge 1.5, while the value
                // "abc" becomes 0.
                if (!string.IsNullOrWhiteSpace(vm.Value)) double.TryParse(vm.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out val);
                
                return new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec { LVar = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.LVarTest { Name = varName, Op = op, Value = val } };
            }
            else if (v.StartsWith("BUTTON:", StringComparison.OrdinalIgnoreCase))
            {
                // Four parts decode to device, index and state. The three-part form
                // "BUTTON:3:Held" sets only the index and leaves DeviceId unset. Only "Held" (case
                // ignored) sets RequireHeld; "NotHeld" or any other word gives false.
                var parts = v.Split(':');
                if (parts.Length == 4 && Guid.TryParse(parts[1], out var guid) && int.TryParse(parts[2], out int idx))
                {
                    bool held = parts[3].Equals("Held", StringComparison.OrdinalIgnoreCase);
                    return new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec { DeviceId = guid, ButtonIndex = idx, RequireHeld = held, LVar = null };
                }
                else if (parts.Length == 3 && int.TryParse(parts[1], out int idx2))
                {
                    bool held = parts[2].Equals("Held", StringComparison.OrdinalIgnoreCase);
                    return new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec { ButtonIndex = idx2, RequireHeld = held, LVar = null };
                }
            }
            else if (v.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
            {
                // Exactly three parts are required, so a flag name containing ':' gives null. Only
                // "Set" (case ignored) expects the flag to be set; "Clear" or anything else
                // expects it clear.
                var parts = v.Split(':');
                if (parts.Length == 3)
                {
                    string fName = parts[1];
                    bool expected = parts[2].Equals("Set", StringComparison.OrdinalIgnoreCase);
                    return new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec { Flag = new HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.FlagTest { Name = fName, ExpectedValue = expected } };
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a starting SinglePress config from a bare name, always as a SimConnect action.
        /// L: names become variable writes, A: names become variable writes of type 1, and any
        /// other text is used as an event name.
        /// </summary>
        private static PressTypeConfig BuildSeedPressTypeConfigFromName(string? name)
        {
            var n = (name ?? string.Empty).Trim();
            var cfg = new PressTypeConfig { PressType = PressType.SinglePress };

            // The five-character "LVAR:" prefix is replaced with "L:". Example: "LVAR:Foo" becomes
            // "L:Foo", and "LVAR:L:Foo" also becomes "L:Foo" rather than gaining a second prefix.
            if (n.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase))
            {
                n = n.Substring(5);
                if (!n.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) n = "L:" + n;
            }

            if (n.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            {
                // For an L: name, SimVarType 0 and SimVarAction 0 are used with a default value of
                // "1".
                cfg.ActionType     = ActionType.SimConnect;
                cfg.SimVarType     = 0;
                cfg.SimVarName     = n;
                cfg.SimVarAction   = 0;
                cfg.SimVarValue    = "1";
                return cfg;
            }

            if (n.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
            {
                // For an A: name, SimVarType is 1 and SimVarValue is not set.
                cfg.ActionType     = ActionType.SimConnect;
                cfg.SimVarType     = 1;
                cfg.SimVarName     = n;
                cfg.SimVarAction   = 0;
                return cfg;
            }

            // A null or blank name reaches this point and yields an empty event name.
            cfg.ActionType         = ActionType.SimConnect;
            cfg.SimConnectEvent    = n;
            cfg.SimConnectData     = null;

            return cfg;
        }

        /// <summary>
        /// Recomputes the encoder list from scratch. Library encoders come first, minus any that
        /// the user suppressed by CW/CCW pair, then user definitions replace or add by the same
        /// pair. The button indices are filled before RebuildEncoderSection runs.
        /// </summary>
        private void LoadAndDisplayEncoders()
        {
            // Both collections are cleared first, so repeated calls replace the previous result
            // instead of adding to it.
            _activeEncoders.Clear();
            _encoderButtonIndices.Clear();

            // 2. Load library encoders from Layer 1
            try
            {
                if (_reader?.HardwareId != null)
                {
                    var deviceEntry = DeviceLibraryService.Instance.FindDevice(_reader.HardwareId);
                    if (deviceEntry?.Encoders != null)
                    {
                        // Suppressed entries are matched by their clockwise and counter-clockwise
                        // buttons together; the push button is not compared.
                        var suppressedStates = _userEncoderStore.LoadIncludingSuppressed(_deviceId)
                            .Where(e => e.Suppressed)
                            .ToList();

                        foreach (var encDef in deviceEntry.Encoders)
                        {
                            bool isSuppressed = suppressedStates.Any(s => 
                                s.CwButton == encDef.ClockwiseButton && 
                                s.CcwButton == encDef.CounterClockwiseButton);

                            if (isSuppressed) continue;

                            // Library entries get acceleration switched on and Speed 3, with no
                            // per-device override. An unlabeled encoder on zero-based buttons 4
                            // and 5 is labelled "Encoder (B5/B6)".
                            var ue = new UserEncoderDefinition
                            {
                                Label                  = string.IsNullOrWhiteSpace(encDef.Label) ? $"Encoder (B{encDef.ClockwiseButton + 1}/B{encDef.CounterClockwiseButton + 1})" : encDef.Label,
                                CwButton               = encDef.ClockwiseButton,
                                CcwButton              = encDef.CounterClockwiseButton,
                                PushButton             = encDef.PushButton,
                                PulsesPerDetent        = encDef.PulsesPerDetent,
                                MinPulseMs             = encDef.MinPulseMs,
                                AccelWindowMs          = encDef.AccelMs,
                                AccelerationEnabled    = true,
                                AccelerationMultiplier = encDef.FastMultiplier,
                                Speed                  = 3,
                                IsFromLibrary          = true
                            };
                            _activeEncoders.Add(ue);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged and the user layer still loads. Any encoders added
                // before the exception stay in the list.
                App.Logger?.LogWarning("DeviceConfig", "DC-ENC-LIB", $"Failed to load library encoders: {ex.Message}");
            }

            // 3. Overlay user encoders from Layer 2
            try
            {
                var userEncoders = _userEncoderStore.Load(_deviceId);
                foreach (var ue in userEncoders)
                {
                    // Removing by CW/CCW pair before adding makes a user definition replace a
                    // library entry, or an earlier user entry, on the same pair; the new entry
                    // goes to the end of the list.
                    _activeEncoders.RemoveAll(e => e.CwButton == ue.CwButton && e.CcwButton == ue.CcwButton);
                    _activeEncoders.Add(ue);
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("DeviceConfig", "DC-ENC-USR", $"Failed to load user encoders: {ex.Message}");
            }

            // 4. Build combined encoder button indices for QuickView exclusion
            foreach (var ue in _activeEncoders)
            {
                _encoderButtonIndices.Add(ue.CwButton);
                _encoderButtonIndices.Add(ue.CcwButton);
                // A negative PushButton means the encoder has no push switch, so no index is
                // recorded for it.
                if (ue.PushButton >= 0) _encoderButtonIndices.Add(ue.PushButton);
            }

            // 5. Show encoder section if any encoders found
            RebuildEncoderSection();
        }

        /// <summary>
        /// Redraws the encoder area from _activeEncoders. It hides the whole section when the list
        /// is empty; otherwise it sets the count header and the expand state, then adds one row per
        /// encoder in list order.
        /// </summary>
        private void RebuildEncoderSection()
        {
            // Rows are cleared before anything else, so calling this again after the list changes
            // never leaves stale rows.
            EncoderRowsPanel.Children.Clear();

            if (_activeEncoders.Count == 0)
            {
                EncoderSectionBorder.Visibility = Visibility.Collapsed;
                // Returning here also skips RefreshEncoderButtonVisuals when there are no
                // encoders.
                return;
            }

            EncoderSectionBorder.Visibility = Visibility.Visible;
            EncoderSectionHeader.Text       = $"ENCODERS ({_activeEncoders.Count})";
            // The expanded flag drives both the row panel's visibility and the toggle glyph, so
            // the two always agree.
            EncoderRowsPanel.Visibility     = _encoderSectionExpanded ? Visibility.Visible : Visibility.Collapsed;
            BtnEncoderToggle.Content        = _encoderSectionExpanded ? "▼" : "▶";

            foreach (var ue in _activeEncoders)
            {
                var row = BuildEncoderRow(ue);
                EncoderRowsPanel.Children.Add(row);
            }

            // Runs after all rows are added, so every row built above exists when the visuals are
            // refreshed.
            RefreshEncoderButtonVisuals();
        }
        #endregion
    }
}
