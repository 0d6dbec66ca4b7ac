using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text.Json;
using System.Timers;
using System.Windows;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.XPlane;
using HangarControl.Services.SimConnect;
using HangarControl.Models;

namespace HangarControl.Views.ControlBindings
{
    /// <summary>
    /// Device configuration view for managing button bindings and actions
    /// </summary>
    public partial class DeviceConfigView : UserControl
    {
        /// <summary>
        /// Convert a persisted <see cref="ButtonBindingStore.ButtonBinding"/> into the
        /// unified per-press map of <see cref="PressTypeConfig"/>.
        /// </summary>
        internal static Dictionary<PressType, PressTypeConfig> BuildUnifiedConfigsFromStore(ButtonBindingStore.ButtonBinding b)
        {
            var dict = new Dictionary<PressType, PressTypeConfig>();
            var storedDescription = b.Description ?? "";

            // The builder reads the stored shape: per press an int mode with its single action,
            // sequence, step list and toggle sequences, then the press's reset/timing values.
            var builder = new PressConfigBuilder { storedDescription = storedDescription, dict = dict, b = b };
            builder.SetActionForPressType(PressType.SinglePress, b.Short,     b.ShortActionMode,     b.ShortSequence,     b.ShortStep,     b.ShortToggleOnSeq,     b.ShortToggleOffSeq,     builder.ApplyLongPressConfig);
            builder.SetActionForPressType(PressType.DoubleTap,   b.DoubleTap, b.DoubleTapActionMode, b.DoubleTapSequence, b.DoubleTapStep, b.DoubleTapToggleOnSeq, b.DoubleTapToggleOffSeq, builder.ApplyDoubleTapConfig);
            builder.SetActionForPressType(PressType.LongPress,   b.Long,      b.LongActionMode,      b.LongSequence,      b.LongStep,      b.LongToggleOnSeq,      b.LongToggleOffSeq,      builder.ApplyLongPressResetConfig);
            builder.SetActionForPressType(PressType.Release,     b.Release,   b.ReleaseActionMode,   b.ReleaseSequence,   b.ReleaseStep,   b.ReleaseToggleOnSeq,   b.ReleaseToggleOffSeq,   builder.ApplyReleaseConfig);
            builder.SetActionForPressType(PressType.Hold,        b.Hold,      b.HoldActionMode,      b.HoldSequence,      b.HoldStep,      b.HoldToggleOnSeq,      b.HoldToggleOffSeq,      builder.ApplyHoldConfig);

            // Per-press gate clauses
            foreach (var pair in new[]
            {
                (PressType.SinglePress,  b.ShortGate),
                (PressType.LongPress,    b.LongGate),
                (PressType.DoubleTap,    b.DoubleTapGate),
                (PressType.Release,      b.ReleaseGate),
                (PressType.Hold,         b.HoldGate),
            })
            {
                builder.ApplyConditionGateToSlot(pair.Item1, pair.Item2);
            }

            // Fallback (v1 legacy): if nothing bucketed into Single and the store still has a top-level Sequence/Step, use it
            if (!dict.ContainsKey(PressType.SinglePress) && b.Sequence is { Count: > 0 })
                builder.SetActionForPressType(PressType.SinglePress, null, (int)ActionMode.Sequence, b.Sequence, null);
            if (!dict.ContainsKey(PressType.SinglePress) && b.Step is { Count: > 0 })
                builder.SetActionForPressType(PressType.SinglePress, null, (int)ActionMode.Step, null, b.Step);

            // Thresholds apply to any config that uses press detection
            foreach (var cfg in dict.Values)
            {
                cfg.ShortPressMaxMs    = b.ShortPressMaxMs;
                cfg.LongPressMinMs     = b.LongPressMinMs;
                cfg.DoubleTapWindowMs  = b.DoubleTapWindowMs;
            }
            return dict;
        }
        #region Export helpers

        /// <summary>
        /// Deep clone an ActionSpec via JSON round-trip. Properties added to ActionSpec
        /// later don't need to be wired in here — map-clones via the shared serializer.
        /// </summary>
        private static ButtonBindingStore.ActionSpec CloneActionSpec(ButtonBindingStore.ActionSpec src)
        {
            var json = JsonSerializer.Serialize(src);
            return JsonSerializer.Deserialize<ButtonBindingStore.ActionSpec>(json)
                   ?? new ButtonBindingStore.ActionSpec { Kind = src.Kind };
        }

        /// <summary>
        /// Normalize a parsed SimVar name and (when its prefix is missing) inject one based
        /// on the given variable type. Also sanitise the raw string from the UI
        /// — zero-width characters, word joiners and U+FEFF (BOM) are dropped and
        /// NBSP becomes a plain space.
        /// </summary>
        internal static string? NormalizeSimVarName(string? raw, int varType)
        {
            if (raw == null) return null;

            // Strip invisible characters that would survive .Trim()
            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (var ch in raw)
            {
                if (ch == '\u200B' || ch == '\u200C' || ch == '\u200D'   // ZWSP, ZWNJ, ZWJ
                 || ch == '\u2060'                                        // word joiner
                 || ch == '\uFEFF')                                       // BOM
                    continue;
                sb.Append(ch == '\u00A0' ? ' ' : ch);                     // NBSP (treat as space)
            }
            var cleaned = sb.ToString().Trim();
            if (cleaned.Length == 0) return cleaned;

            // If someone typed an LVAR:/AVAR:/BVAR: marker in the name itself, let the codec
            // strip the marker.
            if (cleaned.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                || cleaned.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                || cleaned.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase))
            {
                if (LVarActionCodec.TryDecode(cleaned, out var decoded) && !string.IsNullOrWhiteSpace(decoded.Name))
                    cleaned = decoded.Name.Trim();
            }

            if (cleaned.Length > 2 && cleaned[1] == ':' && "LlAaBb".IndexOf(cleaned[0]) >= 0)
                return cleaned;

            string? prefix = varType switch
            {
                0 => "L:",
                1 => "A:",
                2 => "B:",
                _ => null
            };
            if (prefix != null)
                cleaned = prefix + cleaned;

            return cleaned;
        }

        /// <summary>
        /// Convert a self-contained <see cref="PressTypeConfig"/> into an
        /// <see cref="ButtonBindingStore.ActionSpec"/> suitable for storing on a button binding.
        /// Returns null for ActionType.None and anything we can't express.
        /// </summary>
        internal static ButtonBindingStore.ActionSpec? ToActionSpec(PressTypeConfig cfg)
        {
            ButtonBindingStore.ActionSpec? spec = null;

            // ---------------- Conditional (multi-branch) ----------------
            if (cfg.ConditionalOperations != null && cfg.ConditionalOperations.Count > 0)
            {
                spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.None };
                spec.ConditionalActions = new List<ButtonBindingStore.ConditionalAction>();

                foreach (var condOp in cfg.ConditionalOperations)
                {
                    var condition = ConvertConditionalOperationToCondition(condOp);
                    var trueAction = ConvertActionConfigToActionSpec(condOp.ActionWhenTrue);
                    var falseAction = ConvertActionConfigToActionSpec(condOp.ActionWhenFalse);
                    if (condition == null)
                        continue;
                    if (trueAction == null && falseAction == null)
                        continue;

                    var branch = new ButtonBindingStore.ConditionalAction
                    {
                        Condition = condition,
                        Action    = trueAction ?? new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.None }
                    };
                    if (falseAction != null)
                        branch.Action.AltAction = falseAction;
                    spec.ConditionalActions.Add(branch);
                }
                return spec;
            }

            // ---------------- Single action ----------------
            switch (cfg.ActionType)
            {
                case ActionType.Keyboard:
                    if (!string.IsNullOrWhiteSpace(cfg.KeyboardChord))
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind         = ButtonBindingStore.ActionKind.Keyboard,
                            KeyboardChord= cfg.KeyboardChord,
                            KeyboardHold = cfg.KeyboardHold
                        };
                    break;

                case ActionType.SimConnect:
                    if (!string.IsNullOrWhiteSpace(cfg.SimConnectEvent) && cfg.SimConnectEvent != "Not Selected")
                    {
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind     = ButtonBindingStore.ActionKind.SimConnect,
                            SimEvent = cfg.SimConnectEvent?.Trim(),
                            SimData  = double.TryParse(cfg.SimConnectData, out var d) ? d : null
                        };
                        // Refresh-source (refresh indicators)
                        if (!string.IsNullOrWhiteSpace(cfg.SimDataSourceVar))
                        {
                            spec.SimDataSourceVar   = cfg.SimDataSourceVar;
                            spec.SimDataSourceUnits = cfg.SimDataSourceUnits;
                            spec.SimDataOffset      = cfg.SimDataOffset;
                        }
                    }
                    break;

                case ActionType.SimVar:
                    cfg.SimVarName = NormalizeSimVarName(cfg.SimVarName, cfg.SimVarType) ?? cfg.SimVarName;
                    if (!string.IsNullOrWhiteSpace(cfg.SimVarName))
                    {
                        // L: and A:/B: variables are encoded through LVarActionCodec with the
                        // selected action mode; anything else is sent as a bare SimConnect event.
                        if (cfg.SimVarName.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                            || cfg.SimVarName.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Strip the "LVAR:" marker BEFORE handing the name to the encoder.
                            var nameOnly = cfg.SimVarName.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                                ? cfg.SimVarName.Substring("LVAR:".Length)
                                : cfg.SimVarName;
                            var mode = cfg.SimVarAction switch
                            {
                                1 => HangarControl.Services.SimConnect.LVarActionCodec.Mode.Toggle,
                                2 => HangarControl.Services.SimConnect.LVarActionCodec.Mode.Increment,
                                3 => HangarControl.Services.SimConnect.LVarActionCodec.Mode.Decrement,
                                4 => HangarControl.Services.SimConnect.LVarActionCodec.Mode.Pulse,
                                _ => HangarControl.Services.SimConnect.LVarActionCodec.Mode.Set
                            };
                            var lvSpec = new HangarControl.Services.SimConnect.LVarActionCodec.Spec
                            {
                                Name   = nameOnly,
                                Action = mode
                            };
                            if (double.TryParse(cfg.SimVarValue,
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out var _sv))
                            {
                                if (mode == LVarActionCodec.Mode.Increment
                                    || mode == LVarActionCodec.Mode.Decrement)
                                    lvSpec.Step = _sv;
                                else
                                    lvSpec.Value = _sv;
                            }
                            spec = new ButtonBindingStore.ActionSpec
                            {
                                Kind     = ButtonBindingStore.ActionKind.SimConnect,
                                SimEvent = HangarControl.Services.SimConnect.LVarActionCodec.Encode(lvSpec)
                            };
                        }
                        else if (cfg.SimVarName.StartsWith("A:", StringComparison.OrdinalIgnoreCase)
                             ||  cfg.SimVarName.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                        {
                            var mode = cfg.SimVarAction switch
                            {
                                1 => HangarControl.Services.SimConnect.LVarActionCodec.Mode.Toggle,
                                2 => HangarControl.Services.SimConnect.LVarActionCodec.Mode.Increment,
                                3 => HangarControl.Services.SimConnect.LVarActionCodec.Mode.Decrement,
                                4 => HangarControl.Services.SimConnect.LVarActionCodec.Mode.Pulse,
                                _ => HangarControl.Services.SimConnect.LVarActionCodec.Mode.Set
                            };
                            var svSpec = new HangarControl.Services.SimConnect.LVarActionCodec.Spec
                            {
                                Name   = cfg.SimVarName,        // A:/B:, not L:
                                Action = mode
                            };
                            if (double.TryParse(cfg.SimVarValue,
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out var _avv))
                            {
                                if (mode == LVarActionCodec.Mode.Increment
                                    || mode == LVarActionCodec.Mode.Decrement)
                                    svSpec.Step = _avv;
                                else
                                    svSpec.Value = _avv;
                            }
                            spec = new ButtonBindingStore.ActionSpec
                            {
                                Kind     = ButtonBindingStore.ActionKind.SimConnect,
                                SimEvent = HangarControl.Services.SimConnect.LVarActionCodec.Encode(svSpec)
                            };
                        }
                        else
                        {
                            // Bare SimConnect event name.
                            spec = new ButtonBindingStore.ActionSpec
                            {
                                Kind     = ButtonBindingStore.ActionKind.SimConnect,
                                SimEvent = cfg.SimVarName
                            };
                        }
                    }
                    break;

                case ActionType.XPlaneCommand:
                    if (!string.IsNullOrWhiteSpace(cfg.SimConnectEvent))
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind     = ButtonBindingStore.ActionKind.XPlaneCommand,
                            SimEvent = cfg.SimConnectEvent?.Trim()
                        };
                    break;

                case ActionType.XPlaneDataRef:
                    if (!string.IsNullOrWhiteSpace(cfg.SimConnectEvent))
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind     = ButtonBindingStore.ActionKind.XPlaneDataRef,
                            SimEvent = cfg.SimConnectEvent?.Trim(),
                            SimData  = double.TryParse(cfg.SimConnectData, out var d) ? d : null
                        };
                    break;

                case ActionType.DcsCommand:
                    if (!string.IsNullOrWhiteSpace(cfg.SimConnectEvent))
                    {
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind        = ButtonBindingStore.ActionKind.DcsCommand,
                            SimEvent    = cfg.SimConnectEvent?.Trim(),
                            SimData     = double.TryParse(cfg.SimConnectData, out var dd) ? dd : null,
                            DcsPulse           = cfg.DcsPulse,
                            DcsSimTimedHold    = cfg.DcsSimTimedHold,
                            DcsRelative        = cfg.DcsRelative,
                            DcsRelativeMin     = cfg.DcsRelativeMin,
                            DcsRelativeMax     = cfg.DcsRelativeMax,
                            DcsRelativeWrap    = cfg.DcsRelativeWrap,
                        };
                    }
                    break;

                case ActionType.SetFlag:
                    if (!string.IsNullOrWhiteSpace(cfg.FlagName))
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind     = ButtonBindingStore.ActionKind.SetFlag,
                            FlagName = cfg.FlagName
                        };
                    break;

                case ActionType.ClearFlag:
                    if (!string.IsNullOrWhiteSpace(cfg.FlagName))
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind     = ButtonBindingStore.ActionKind.ClearFlag,
                            FlagName = cfg.FlagName
                        };
                    break;

                case ActionType.ToggleFlag:
                    if (!string.IsNullOrWhiteSpace(cfg.FlagName))
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind     = ButtonBindingStore.ActionKind.ToggleFlag,
                            FlagName = cfg.FlagName
                        };
                    break;

                case ActionType.HcVariable:
                    if (!string.IsNullOrWhiteSpace(cfg.HcVarName))
                    {
                        double.TryParse(cfg.HcVarValue, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double hcVal);
                        ButtonBindingStore.ActionKind hcKind = cfg.HcVarAction switch
                        {
                            2 => ButtonBindingStore.ActionKind.DecrementHcVar,
                            1 => ButtonBindingStore.ActionKind.IncrementHcVar,
                            _ => ButtonBindingStore.ActionKind.SetHcVar
                        };
                        double? hcMin = null, hcMax = null;
                        if (!string.IsNullOrWhiteSpace(cfg.HcVarMin) &&
                            double.TryParse(cfg.HcVarMin, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double mn)) hcMin = mn;
                        if (!string.IsNullOrWhiteSpace(cfg.HcVarMax) &&
                            double.TryParse(cfg.HcVarMax, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double mx)) hcMax = mx;
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind       = hcKind,
                            HcVarName  = cfg.HcVarName,
                            HcVarValue = hcVal,
                            HcVarMin   = hcMin,
                            HcVarMax   = hcMax
                        };
                    }
                    break;

                case ActionType.ReverseThrust:
                    if (!string.IsNullOrWhiteSpace(cfg.ReverseThrustProfileJson))
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind                  = ButtonBindingStore.ActionKind.ReverseThrust,
                            ReverseThrustProfileJson = cfg.ReverseThrustProfileJson,
                            ReverseThrustDisengage   = cfg.PressType == PressType.Release
                        };
                    break;

                case ActionType.VJoyButton:
                    spec = new ButtonBindingStore.ActionSpec
                    {
                        Kind           = ButtonBindingStore.ActionKind.VJoyButton,
                        VJoyDeviceId   = cfg.VJoyDeviceId,
                        VJoyButtonNumber = cfg.VJoyButtonNumber
                    };
                    break;

                case ActionType.VJoyAxis:
                    spec = new ButtonBindingStore.ActionSpec
                    {
                        Kind           = ButtonBindingStore.ActionKind.VJoyAxis,
                        VJoyDeviceId   = cfg.VJoyDeviceId,
                        VJoyAxisId     = cfg.VJoyAxisId,
                        VJoyAxisValue  = cfg.VJoyAxisValue
                    };
                    break;

                case ActionType.Mouse:
                    spec = new ButtonBindingStore.ActionSpec
                    {
                        Kind        = ButtonBindingStore.ActionKind.Mouse,
                        MouseAction = cfg.MouseAction
                    };
                    break;

                case ActionType.ProgressiveAxis:
                    if (!string.IsNullOrWhiteSpace(cfg.ProgressiveAxisEvent))
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind              = ButtonBindingStore.ActionKind.ProgressiveAxis,
                            ProgressiveAxisEvent = cfg.ProgressiveAxisEvent,
                            ProgressiveAxisRampMs = cfg.ProgressiveAxisRampMs,
                            ProgressiveAxisMaxValue = cfg.ProgressiveAxisMaxValue,
                            ProgressiveAxisReleaseMode = cfg.ProgressiveAxisReleaseMode,
                            ProgressiveAxisRampDownMs = cfg.ProgressiveAxisRampDownMs
                        };
                    break;

                case ActionType.RunExecutable:
                    if (!string.IsNullOrWhiteSpace(cfg.ExecutablePath))
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind                  = ButtonBindingStore.ActionKind.RunExecutable,
                            ExecutablePath        = cfg.ExecutablePath,
                            ExecutableArgs        = cfg.ExecutableArgs,
                            ExecutableWorkingDir  = cfg.ExecutableWorkingDir,
                            ExecutableWindowStyle = cfg.ExecutableWindowStyle
                        };
                    break;

                case ActionType.TacPadControls:
                    // The selected mode travels in SimEvent
                    spec = new ButtonBindingStore.ActionSpec
                    {
                        Kind     = ButtonBindingStore.ActionKind.TacPadControls,
                        SimEvent = HangarControl.Services.TacPad.TacPadControlsAction.ModeAt(cfg.TacPadMode)
                    };
                    break;

                case ActionType.TouchPanelPage:
                    spec = new ButtonBindingStore.ActionSpec
                    {
                        Kind                  = ButtonBindingStore.ActionKind.TouchPanelPageNav,
                        TouchPanelTargetId    = string.IsNullOrWhiteSpace(cfg.TouchPanelTargetId) ? null : cfg.TouchPanelTargetId,
                        TouchPanelPageTarget  = cfg.TouchPanelPageTarget
                    };
                    break;

                case ActionType.SendNetwork:
                    if (cfg.NetworkPort > 0)
                        spec = new ButtonBindingStore.ActionSpec
                        {
                            Kind                = ButtonBindingStore.ActionKind.SendNetwork,
                            NetworkProtocol     = cfg.NetworkProtocol,
                            NetworkHost         = cfg.NetworkHost,
                            NetworkPort         = cfg.NetworkPort,
                            NetworkPayload      = cfg.NetworkPayload,
                            NetworkAppendNewline = cfg.NetworkAppendNewline
                        };
                    break;
            }

            if (spec == null) return null;

            // Simple condition wrapping: when ConditionsEnabled is on and Conditions isn't
            // empty, fold the primary action into a single ConditionalAction branch with
            // the user's ConditionLogic and attach the retry interval + timeout.
            if (cfg.ConditionsEnabled && cfg.Conditions != null && cfg.Conditions.Count > 0)
            {
                spec.ConditionalActions = new List<ButtonBindingStore.ConditionalAction>();
                var cond = ConvertToButtonStoreCondition(
                    cfg.Conditions, cfg.ConditionLogic,
                    cfg.ConditionRetryIntervalMs, cfg.ConditionRetryTimeoutMs);

                var inner = CloneActionSpec(spec);
                inner.ConditionalActions = null;
                inner.AltAction          = null;
                spec.ConditionalActions.Add(new ButtonBindingStore.ConditionalAction
                {
                    Condition = cond,
                    Action    = inner
                });
                spec.ConditionRetryIntervalMs = cfg.ConditionRetryIntervalMs;
                spec.ConditionRetryTimeoutMs  = cfg.ConditionRetryTimeoutMs;
                spec.Kind              = ButtonBindingStore.ActionKind.None;
                spec.KeyboardChord     = null;
                spec.SimEvent          = null;
                spec.SimData           = null;
            }
            else
            {
                spec.ConditionalActions = null;
                spec.AltAction          = null;
            }

            return spec;
        }
        #endregion
        #region Convert ConditionalOperationVm to ButtonBindingStore.ConditionSpec
        private static ButtonBindingStore.ConditionSpec? ConvertConditionalOperationToCondition(ConditionalOperationVm? condOp)
        {
            if (condOp == null)
                return null;

            var spec = new ButtonBindingStore.ConditionSpec();

            switch (condOp.ConditionType?.ToUpperInvariant())
            {
                case "FLAG":
                    spec.Flag = new ButtonBindingStore.ConditionSpec.FlagTest
                    {
                        Name          = condOp.FlagName ?? "",
                        ExpectedValue = condOp.Value == "1" || condOp.Value?.ToUpperInvariant() == "TRUE"
                    };
                    break;

                case "HCVAR":
                {
                    string hcVarName = condOp.VariableName ?? "";
                    if (!hcVarName.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                        hcVarName = "HC:" + hcVarName;
                    var hcOp = condOp.Operator?.ToUpperInvariant() switch
                    {
                        "==" => ButtonBindingStore.ConditionSpec.CompareOp.Eq,
                        "!=" => ButtonBindingStore.ConditionSpec.CompareOp.Ne,
                        ">"  => ButtonBindingStore.ConditionSpec.CompareOp.Gt,
                        "<"  => ButtonBindingStore.ConditionSpec.CompareOp.Lt,
                        ">=" => ButtonBindingStore.ConditionSpec.CompareOp.Ge,
                        "<=" => ButtonBindingStore.ConditionSpec.CompareOp.Le,
                        _     => ButtonBindingStore.ConditionSpec.CompareOp.Eq
                    };
                    double.TryParse(condOp.Value, out double hcVal);
                    spec.LVar = new ButtonBindingStore.ConditionSpec.LVarTest
                    {
                        Name  = hcVarName,
                        Op    = hcOp,
                        Value = hcVal
                    };
                    break;
                }

                case "LVAR":
                case "SIMVAR":        // same shape as LVAR
                {
                    string varName = condOp.VariableName ?? "";

                    // Strip a prefix that belongs to the other variable kind.
                    if (condOp.ConditionType?.ToUpperInvariant() == "LVAR" &&
                        varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                        varName = varName.Substring(2);
                    else if (condOp.ConditionType?.ToUpperInvariant() == "SIMVAR" &&
                        varName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                        varName = varName.Substring(2);

                    // Auto-prefix by type.
                    if (condOp.ConditionType?.ToUpperInvariant() == "LVAR" &&
                        !varName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                        varName = "L:" + varName;
                    if (condOp.ConditionType?.ToUpperInvariant() == "SIMVAR" &&
                        !varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                        varName = "A:" + varName;

                    var op = condOp.Operator?.ToUpperInvariant() switch
                    {
                        "==" => ButtonBindingStore.ConditionSpec.CompareOp.Eq,
                        "!=" => ButtonBindingStore.ConditionSpec.CompareOp.Ne,
                        ">"  => ButtonBindingStore.ConditionSpec.CompareOp.Gt,
                        "<"  => ButtonBindingStore.ConditionSpec.CompareOp.Lt,
                        ">=" => ButtonBindingStore.ConditionSpec.CompareOp.Ge,
                        "<=" => ButtonBindingStore.ConditionSpec.CompareOp.Le,
                        _     => ButtonBindingStore.ConditionSpec.CompareOp.Eq
                    };
                    double.TryParse(condOp.Value, out double compareValue);

                    spec.LVar = new ButtonBindingStore.ConditionSpec.LVarTest
                    {
                        Name  = varName,
                        Op    = op,
                        Value = compareValue
                    };
                    break;
                }

                case "BUTTONSTATE":
                    spec.DeviceId    = condOp.ButtonDeviceId;
                    spec.ButtonIndex = condOp.ButtonIndex ?? 0;
                    spec.RequireHeld = condOp.ButtonState?.ToUpperInvariant() == "HELD";
                    break;
            }

            return spec;
        }
        #endregion
    }
}
