/*
 * Translates button-binding data between the editor's row view models and their stored form, and
 * builds summary text and display state for the device configuration view. SequenceToStore and
 * ToSequenceStepVms are the two directions for timed sequences. On the way into the editor, a
 * stored step's delay becomes its own Pause row; on the way back, each Pause row becomes a Pause
 * step. IsEmptyAction is the shared test that the emptiness checks, the summaries and the row
 * conversion use to skip unset actions. Condition gates move between a press type's config and the
 * store only when its mode is not Both, and AxisVm holds per-axis display state whose setters
 * notify every label that depends on them.
 */
using HangarControl.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;
using Microsoft.Win32;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceConfigView : UserControl
    {
        /// <summary>Converts edit-row VMs to store sequence steps.</summary>
        internal static List<ButtonBindingStore.SequenceStep>? SequenceToStore(List<SequenceStepVm> steps)
        {
            // Null or empty input returns null rather than an empty list, so callers can treat "no
            // sequence" as unset.
            if (steps == null || steps.Count == 0) return null;
            var stepsOut = new List<ButtonBindingStore.SequenceStep>();
            // Rows are converted in order with no filtering, so a row whose action is blank still
            // produces a step with an empty spec.
            foreach (var row in steps)
            {
                ButtonBindingStore.ActionSpec spec;
                // Canonical step types go through the step dialog's own VM-to-spec conversion;
                // only the remaining types are matched by name below, case-insensitively.
                if (StepActionEditDialog.IsCanonicalStepType(row.ActionType))
                    spec = StepActionEditDialog.VmToSpec(new KeyCaptureWindow.StepActionVm { ActionType = row.ActionType, Command = row.Command });
                else if (row.ActionType.Equals("Keyboard", StringComparison.OrdinalIgnoreCase))
                    spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.Keyboard, KeyboardChord = row.Command };
                else if (row.ActionType.Equals("DcsCommand", StringComparison.OrdinalIgnoreCase))
                {
                    // The command is split at the first pipe only. "EVT|0.5" gives SimEvent "EVT"
                    // and SimData 0.5, "EVT" alone gives no data, and "EVT|1|x" gives no data
                    // because "1|x" does not parse. A null command yields an empty array, so evt
                    // falls back to the null command.
                    var parts = row.Command?.Split('|', 2) ?? Array.Empty<string>();
                    var evt = parts.Length > 0 ? parts[0] : row.Command;
                    double? data = null;
                    // double.TryParse here uses the current culture, and a value that fails to
                    // parse is stored as null rather than as an error.
                    if (parts.Length > 1 && double.TryParse(parts[1], out var d)) data = d;
                    spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.DcsCommand, SimEvent = evt, SimData = data, DcsPulse = row.DcsPulse };
                }
                else if (row.ActionType.Equals("XPlaneCommand", StringComparison.OrdinalIgnoreCase))
                    spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.XPlaneCommand, SimEvent = row.Command };
                else if (row.ActionType.Equals("XPlaneDataRef", StringComparison.OrdinalIgnoreCase))
                {
                    // Same first-pipe split as DcsCommand, producing an event name and an optional
                    // number, but without the pulse setting.
                    var parts = row.Command?.Split('|', 2) ?? Array.Empty<string>();
                    var evt = parts.Length > 0 ? parts[0] : row.Command;
                    double? data = null;
                    if (parts.Length > 1 && double.TryParse(parts[1], out var d)) data = d;
                    spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.XPlaneDataRef, SimEvent = evt, SimData = data };
                }
                else if (row.ActionType.Equals("Pause", StringComparison.OrdinalIgnoreCase))
                    spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.Pause };
                else if (row.ActionType.Equals("ProgressiveAxis", StringComparison.OrdinalIgnoreCase))
                {
                    // A blank ProgressiveAxisEvent falls back to the Command text, except for "Not
                    // Set", which ToSequenceStepVms writes into Command when there is no event.
                    // That placeholder is therefore never saved as an event name.
                    var eventName = row.ProgressiveAxisEvent;
                    if (string.IsNullOrWhiteSpace(eventName) && !string.IsNullOrWhiteSpace(row.Command) && row.Command != "Not Set")
                        eventName = row.Command;
                    spec = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.ProgressiveAxis,
                        ProgressiveAxisEvent = eventName,
                        ProgressiveAxisRampMs = row.ProgressiveAxisRampMs,
                        ProgressiveAxisMaxValue = row.ProgressiveAxisMaxValue,
                        ProgressiveAxisReleaseMode = row.ProgressiveAxisReleaseMode,
                        ProgressiveAxisRampDownMs = row.ProgressiveAxisRampDownMs,
                    };
                }
                else
                {
                    // Any type not matched above is stored as a SimConnect action. Commands that
                    // begin with LVAR: or AVAR: are kept whole as the event string.
                    if (!string.IsNullOrWhiteSpace(row.Command)
                        && (row.Command.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                            || row.Command.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)))
                    {
                        // When the codec can decode the string, its decoded value is copied into
                        // SimData; the full original string is still stored as SimEvent.
                        if (LVarActionCodec.TryDecode(row.Command, out var lv))
                        {
                            spec = new ButtonBindingStore.ActionSpec
                            {
                                Kind = ButtonBindingStore.ActionKind.SimConnect,
                                SimEvent = row.Command,
                                SimData = lv.Value,
                            };
                        }
                        else
                        {
                            // An LVAR/AVAR string that does not decode is still saved, with no
                            // data value.
                            spec = new ButtonBindingStore.ActionSpec
                            {
                                Kind = ButtonBindingStore.ActionKind.SimConnect,
                                SimEvent = row.Command,
                                SimData = null,
                            };
                        }
                    }
                    else
                    {
                        // Unlike the branches above, this split has no limit, so "EVT|1|x" yields
                        // SimEvent "EVT" and SimData 1, and any parts after the second are
                        // ignored.
                        var parts = row.Command?.Split('|') ?? Array.Empty<string>();
                        var evt = parts.Length > 0 ? parts[0] : row.Command;
                        double? data = null;
                        if (parts.Length > 1 && double.TryParse(parts[1], out var d)) data = d;
                        spec = new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.SimConnect, SimEvent = evt, SimData = data };
                    }
                }
                // The chained actions are put into a new list holding the same spec objects, so
                // adding to or removing from the row's list afterwards does not change the stored
                // step's list. An empty list is stored as null.
                spec.ChainedActions = row.ChainedActions != null && row.ChainedActions.Count > 0
                    ? new List<ButtonBindingStore.ActionSpec>(row.ChainedActions)
                    : null;
                // Delay and hold are copied from the row as they are. For a Pause row, DelayMs is
                // the pause length.
                stepsOut.Add(new ButtonBindingStore.SequenceStep
                {
                    DelayMs = row.DelayMs,
                    HoldMs = row.HoldMs,
                    Action = spec,
                });
            }
            // The output has exactly one step per input row, in the same order.
            return stepsOut;
        }

        // ── conditions conversion ────────────────────────────────────────────

        static ButtonBindingStore.ActionSpec? ConvPt(PressType pt, Dictionary<PressType, PressTypeConfig> cfgs)
        {
            // Only Both-mode press types convert to an action spec here; the other modes are
            // handled by BuildGateSpec.
            if (!cfgs.TryGetValue(pt, out var c)) return null;
            // Only Both-mode press types get an action spec here. This is the opposite of
            // BuildGateSpec's test, so a press type gets at most one of the two.
            if (c.ActionMode != FlowMode.Both) return null;
            return ToActionSpec(c);
        }

        /// <summary>
        /// Builds the condition gate for a non-Both press type from its edited condition rows,
        /// returning the converted spec.
        /// </summary>
        internal static ButtonBindingStore.ConditionSpec? BuildGateSpec(PressType pt, Dictionary<PressType, PressTypeConfig> cfgs)
        {
            if (!cfgs.TryGetValue(pt, out var c)) return null;
            // Both-mode press types never have a gate. ApplyConditionTypeToConfig skips them as
            // well, so this check and that one must stay in step.
            if (c.ActionMode == FlowMode.Both) return null;
            // Conditions that are disabled, null or empty yield no gate, even when the mode would
            // allow one.
            if (!c.ConditionsEnabled || c.Conditions == null || c.Conditions.Count == 0) return null;
            return ConvertToButtonStoreCondition(c.Conditions, c.ConditionLogic, c.ConditionRetryIntervalMs, c.ConditionRetryTimeoutMs);
        }

        /// <summary>
        /// True when there is no sequence or every step is null, has no action, or has an empty
        /// action.
        /// </summary>
        internal static bool IsAllEmptySequence(List<ButtonBindingStore.SequenceStep>? seq)
        {
            if (seq == null || seq.Count == 0) return true;
            foreach (var st in seq)
            {
                // IsEmptyAction has no case for Pause, so it treats a Pause action as empty. A
                // sequence made only of pauses therefore counts as empty here.
                if (st?.Action != null && !IsEmptyAction(st.Action)) return false;
            }

            return true;
        }

        /// <summary>
        /// The same test for a plain list of action specs. A null entry counts as empty because
        /// IsEmptyAction returns true for null.
        /// </summary>
        internal static bool IsAllEmptyActionSteps(List<ButtonBindingStore.ActionSpec>? steps)
        {
            if (steps == null || steps.Count == 0) return true;
            foreach (var st in steps)
            {
                if (!IsEmptyAction(st)) return false;
            }

            return true;
        }

        /// <summary>
        /// Adds a labelled block for a sequence, one line per non-empty step showing that step's
        /// own delay, e.g. "  +250 ms   " followed by the action's display text.
        /// </summary>
        private static void AppendModeSummary(List<string> lines, string label, List<ButtonBindingStore.SequenceStep>? seq)
        {
            if (seq == null || seq.Count == 0) return;
            var stepLines = new List<string>();
            for (var i = 0; i < seq.Count; i++)
            {
                var st = seq[i];
                // Pause steps count as empty and are skipped, so the delay a pause adds does not
                // appear in the summary.
                if (st?.Action == null || IsEmptyAction(st.Action)) continue;
                stepLines.Add($"  +{st.DelayMs} ms   {st.Action.ToDisplay()}");
            }

            // The heading is written only if at least one step survives, so an all-empty sequence
            // adds nothing to the lines.
            if (stepLines.Count > 0)
            {
                lines.Add(label + " (Sequence):");
                lines.AddRange(stepLines);
            }
        }

        /// <summary>
        /// Adds a labelled block for a step cycle. Steps are numbered only among the non-empty
        /// ones, so the numbers have no gaps.
        /// </summary>
        private static void AppendStepSummary(List<string> lines, string label, List<ButtonBindingStore.ActionSpec>? steps)
        {
            if (steps == null || steps.Count == 0) return;
            var stepLines = new List<string>();
            var n = 1;
            foreach (var sp in steps)
            {
                if (IsEmptyAction(sp)) continue;
                // With three specs where the second is empty, the lines read "Step 1" and "Step
                // 2".
                stepLines.Add($"  Step {n++}:   {sp.ToDisplay()}");
            }

            if (stepLines.Count > 0)
            {
                lines.Add(label + " (Step cycle):");
                lines.AddRange(stepLines);
            }
        }

        /// <summary>
        /// Decides whether an action has anything to run. This single test decides what the
        /// emptiness checks, the summaries and ToSequenceStepVms drop.
        /// </summary>
        internal static bool IsEmptyAction(ButtonBindingStore.ActionSpec? action)
        {
            if (action == null) return true;
            // Any conditional actions make the spec non-empty whatever its kind and other fields.
            if (action.ConditionalActions != null && action.ConditionalActions.Count > 0) return false;
            // For most kinds, the action is empty when its key field is blank. VJoy, mouse,
            // page-nav and TacPad kinds are never empty. Any kind without a case, Pause included,
            // counts as empty.
            return action.Kind switch
            {
                ButtonBindingStore.ActionKind.Keyboard => string.IsNullOrWhiteSpace(action.KeyboardChord),
                ButtonBindingStore.ActionKind.SimConnect => string.IsNullOrWhiteSpace(action.SimEvent),
                ButtonBindingStore.ActionKind.XPlaneCommand => string.IsNullOrWhiteSpace(action.SimEvent),
                ButtonBindingStore.ActionKind.XPlaneDataRef => string.IsNullOrWhiteSpace(action.SimEvent),
                ButtonBindingStore.ActionKind.DcsCommand => string.IsNullOrWhiteSpace(action.SimEvent),
                ButtonBindingStore.ActionKind.SetFlag => string.IsNullOrWhiteSpace(action.FlagName),
                ButtonBindingStore.ActionKind.ClearFlag => string.IsNullOrWhiteSpace(action.FlagName),
                ButtonBindingStore.ActionKind.ToggleFlag => string.IsNullOrWhiteSpace(action.FlagName),
                ButtonBindingStore.ActionKind.SetHcVar => string.IsNullOrWhiteSpace(action.HcVarName),
                ButtonBindingStore.ActionKind.IncrementHcVar => string.IsNullOrWhiteSpace(action.HcVarName),
                ButtonBindingStore.ActionKind.DecrementHcVar => string.IsNullOrWhiteSpace(action.HcVarName),
                ButtonBindingStore.ActionKind.ReverseThrust => string.IsNullOrWhiteSpace(action.ReverseThrustProfileJson),
                ButtonBindingStore.ActionKind.VJoyButton => false,
                ButtonBindingStore.ActionKind.VJoyAxis => false,
                ButtonBindingStore.ActionKind.Mouse => false,
                ButtonBindingStore.ActionKind.ProgressiveAxis => string.IsNullOrWhiteSpace(action.ProgressiveAxisEvent),
                ButtonBindingStore.ActionKind.RunExecutable => string.IsNullOrWhiteSpace(action.ExecutablePath),
                ButtonBindingStore.ActionKind.SendNetwork => string.IsNullOrWhiteSpace(action.NetworkHost),
                ButtonBindingStore.ActionKind.TouchPanelPageNav => false,
                ButtonBindingStore.ActionKind.TacPadControls => false,
                _ => true,
            };
        }

        /// <summary>Store → edit-row VMs.</summary>
        internal static List<SequenceStepVm> ToSequenceStepVms(List<ButtonBindingStore.SequenceStep>? steps)
        {
            // A null input gives an empty list, never null.
            var list = new List<SequenceStepVm>();
            if (steps == null) return list;
            // The counter n numbers the output rows, not the stored steps, because one stored step
            // can produce two rows.
            var n = 1;
            foreach (var st in steps)
            {
                // Pause steps are checked before IsEmptyAction, which would otherwise drop them.
                // They become a Pause row whose text shows the length, e.g. "400 ms".
                if (st.Action?.Kind == ButtonBindingStore.ActionKind.Pause)
                {
                    list.Add(new SequenceStepVm
                    {
                        StepNumber = n++,
                        ActionType = "Pause",
                        Command = $"{st.DelayMs} ms",
                        DelayMs = st.DelayMs,
                        HoldMs = 0,
                    });
                    continue;
                }
                // Empty actions are dropped from the editor rows, so empty stored steps do not
                // survive a round trip through the editor.
                if (IsEmptyAction(st.Action)) continue;
                // A non-zero delay is split out into its own Pause row ahead of the action. A
                // Keyboard step with DelayMs 250 becomes row 1, Pause "250 ms", and row 2,
                // Keyboard with DelayMs 0. SequenceToStore turns these back into a 250 ms Pause
                // step followed by a step with no delay.
                if (st.DelayMs > 0 && st.Action.Kind != ButtonBindingStore.ActionKind.Pause)
                    list.Add(new SequenceStepVm
                    {
                        StepNumber = n++,
                        ActionType = "Pause",
                        Command = $"{st.DelayMs} ms",
                        DelayMs = st.DelayMs,
                        HoldMs = 0,
                    });

                // Canonical kinds use the step dialog's conversion for type, command and chained
                // actions. The row's delay is zeroed because any delay was already emitted as a
                // Pause row.
                if (StepActionEditDialog.IsCanonicalStepKind(st.Action.Kind))
                {
                    var vm = StepActionEditDialog.SpecToVm(st.Action, n);
                    list.Add(new SequenceStepVm
                    {
                        StepNumber = n++,
                        ActionType = vm.ActionType,
                        Command = vm.Command,
                        DelayMs = 0,
                        HoldMs = st.HoldMs,
                        ChainedActions = vm.ChainedActions,
                    });
                    continue;
                }

                string cmd;
                if (st.Action.Kind == ButtonBindingStore.ActionKind.Keyboard)
                    cmd = st.Action.KeyboardChord ?? "";
                else
                {
                    // Non-keyboard kinds show the event with its number appended after a pipe,
                    // e.g. SimEvent "EVT" with SimData 0.5 becomes "EVT|0.5", which the pipe split
                    // in SequenceToStore reads back.
                    cmd = st.Action.SimEvent ?? "";
                    // LVAR and AVAR strings get no suffix, because SequenceToStore keeps them
                    // whole and takes their value from the string itself. Appending the number
                    // would put an extra part onto the command.
                    if (!string.IsNullOrWhiteSpace(cmd)
                        && !cmd.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                        && !cmd.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                        && st.Action.SimData != null)
                        cmd += "|" + st.Action.SimData.Value;
                }

                // Kinds without their own name are labelled "SimConnect", which SequenceToStore's
                // final fallback converts back to a SimConnect spec.
                var v = new SequenceStepVm
                {
                    StepNumber = n++,
                    ActionType = st.Action.Kind switch
                    {
                        ButtonBindingStore.ActionKind.Keyboard => "Keyboard",
                        ButtonBindingStore.ActionKind.XPlaneCommand => "XPlaneCommand",
                        ButtonBindingStore.ActionKind.XPlaneDataRef => "XPlaneDataRef",
                        ButtonBindingStore.ActionKind.DcsCommand => "DcsCommand",
                        ButtonBindingStore.ActionKind.ProgressiveAxis => "ProgressiveAxis",
                        _ => "SimConnect",
                    },
                    Command = cmd,
                    DelayMs = 0,
                    HoldMs = st.HoldMs,
                    DcsPulse = st.Action.DcsPulse,
                    ChainedActions = st.Action.ChainedActions != null && st.Action.ChainedActions.Count > 0
                        ? new List<ButtonBindingStore.ActionSpec>(st.Action.ChainedActions)
                        : null,
                };
                // Progressive-axis settings live in their own fields, so they are copied over
                // individually instead of being encoded in Command.
                if (st.Action.Kind == ButtonBindingStore.ActionKind.ProgressiveAxis)
                {
                    v.ProgressiveAxisEvent = st.Action.ProgressiveAxisEvent;
                    v.ProgressiveAxisRampMs = st.Action.ProgressiveAxisRampMs;
                    v.ProgressiveAxisMaxValue = st.Action.ProgressiveAxisMaxValue;
                    v.ProgressiveAxisReleaseMode = st.Action.ProgressiveAxisReleaseMode;
                    v.ProgressiveAxisRampDownMs = st.Action.ProgressiveAxisRampDownMs;
                    // The Command column shows the event name, or "Not Set" when there is none.
                    v.Command = st.Action.ProgressiveAxisEvent ?? "Not Set";
                }
                list.Add(v);
            }

            return list;
        }

        // ── shared helpers ───────────────────────────────────────────────────

        private static void ApplyConditionTypeToConfig(PressType pt, ButtonBindingStore.ConditionSpec? gate, Dictionary<PressType, PressTypeConfig> dict)
        {
            // Both-mode entries are skipped, matching BuildGateSpec, which never produces a
            // gate for them. Any conditions already on the entry are replaced, not merged.
            if (gate == null || !dict.TryGetValue(pt, out var c) || c.ActionMode == FlowMode.Both) return;
            c.ConditionsEnabled = true;
            // Any operator other than Or is shown as "AND".
            c.ConditionLogic = gate.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.Or ? "OR" : "AND";
            c.ConditionRetryIntervalMs = gate.RetryIntervalMs;
            c.ConditionRetryTimeoutMs = gate.RetryTimeoutMs;
            c.Conditions = new List<ConditionVm>();
            // The gate itself becomes the first condition row, and its sub-conditions follow in
            // their stored order. A gate or sub-condition that converts to null is left out.
            var top = ConditionSpecToConditionVm(gate, c.ConditionLogic);
            if (top != null) c.Conditions.Add(top);
            if (gate.SubConditions != null)
            {
                foreach (var sub in gate.SubConditions)
                {
                    // With per-condition logic on, each sub-condition keeps its own operator;
                    // otherwise every row uses the gate's overall operator.
                    var fromPc = gate.PerConditionLogic
                        ? (sub.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.Or ? "OR" : "AND")
                        : c.ConditionLogic;
                    var vm = ConditionSpecToConditionVm(sub, fromPc);
                    if (vm != null) c.Conditions.Add(vm);
                }
            }
        }

        /// <summary>
        /// An entry for a layer picker. ToString returns the display name so a list control shows
        /// that text without a template.
        /// </summary>
        private sealed class LayerComboItem
        {
            public string DisplayName { get; set; } = "";
            /// <summary>
            /// May be null, for an entry that has no layer attached.
            /// </summary>
            public DeviceLayerStore.DeviceLayer? Layer { get; set; }
            public override string ToString() => DisplayName;
        }

        private sealed partial class AxisVm : System.ComponentModel.INotifyPropertyChanged
        {
            double _percent;
            bool _isHidden;
            /// <summary>
            /// Starts as "Unbound" until a binding sets a tooltip.
            /// </summary>
            string _tooltip = "Unbound";
            string _bindingSummary = "";
            string? _customName;
            bool _hasBinding;
            bool _bindingInvert;
            bool _isInherited;
            bool _isBlocked;
            string _clearMenuHeader = "Clear axis binding";
            /// <summary>
            /// Label and SourceIndex are fixed when the object is built; the custom name only
            /// changes what is displayed.
            /// </summary>
            public string Label { get; }
            public int SourceIndex { get; }
            public bool IsHidden
            {
                get => _isHidden;
                set
                {
                    if (_isHidden == value) return;
                    _isHidden = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsHidden)));
                    // DisplayLabel depends on the hidden flag, so it is raised here too or bound
                    // labels would miss the "(hidden)" suffix.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisplayLabel)));
                }
            }

            public string? CustomName
            {
                get => _customName;
                set
                {
                    // Blank or whitespace text is stored as null, so entering spaces clears the
                    // custom name rather than saving a blank one.
                    var v = string.IsNullOrWhiteSpace(value) ? null : value;
                    if (_customName == v) return;
                    _customName = v;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CustomName)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasCustomName)));
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisplayLabel)));
                    // Four properties read _customName, so all four are raised together.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NameHint)));
                }
            }

            public bool HasCustomName => _customName != null;
            /// <summary>
            /// Shows the original label only when a custom name hides it, and is empty otherwise.
            /// </summary>
            public string NameHint => _customName != null ? Label : "";
            /// <summary>
            /// Label "Axis 1" renamed to "Throttle" and hidden shows "Throttle (hidden)". Unrenamed
            /// and visible, it shows "Axis 1".
            /// </summary>
            public string DisplayLabel => _isHidden ? (_customName ?? Label) + " (hidden)" : _customName ?? Label;

            public AxisVm(string label, int sourceIndex) { Label = label; SourceIndex = sourceIndex; }

            /// <summary>
            /// Unlike the setters, this raises the change event on every call, even when the value
            /// is the same.
            /// </summary>
            public void SetPercent(double pct)
            {
                _percent = pct;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Percent)));
            }

            public double Percent => _percent;

            /// <summary>
            /// HasBinding, BindingTooltip, BindingSummary, IsInherited and IsBlocked have private
            /// setters, so only code inside this class can change them.
            /// </summary>
            public bool HasBinding
            {
                get => _hasBinding;
                private set
                {
                    if (_hasBinding == value) return;
                    _hasBinding = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasBinding)));
                }
            }

            public string BindingTooltip
            {
                get => _tooltip;
                private set
                {
                    if (Equals(_tooltip, value)) return;
                    _tooltip = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BindingTooltip)));
                }
            }

            public string BindingSummary
            {
                get => _bindingSummary;
                private set
                {
                    if (_bindingSummary == value) return;
                    _bindingSummary = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BindingSummary)));
                }
            }

            /// <summary>
            /// Read-only view of _bindingInvert, with no change notification of its own.
            /// </summary>
            public bool BindingInvert => _bindingInvert;

            public bool IsInherited
            {
                get => _isInherited;
                private set
                {
                    if (_isInherited == value) return;
                    _isInherited = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsInherited)));
                }
            }

            public bool IsBlocked
            {
                get => _isBlocked;
                private set
                {
                    if (_isBlocked == value) return;
                    _isBlocked = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsBlocked)));
                }
            }

            /// <summary>
            /// A settable menu caption that starts as "Clear axis binding".
            /// </summary>
            public string ClearMenuHeader
            {
                get => _clearMenuHeader;
                set
                {
                    if (_clearMenuHeader == value) return;
                    _clearMenuHeader = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ClearMenuHeader)));
                }
            }

            /// <summary>
            /// True only when exactly one non-null segment uses the axis value with a range, and
            /// that range is inverted and covers the full span.
            /// </summary>
            private static bool IsSoleFullRangeSegmentInverted(AxisBindingStore.AxisBinding? b)
            {
                if (b?.Segments == null) return false;
                // Segments with no range, or that do not use the axis value, are ignored. Two or
                // more qualifying segments give false.
                var withAxis = b.Segments.Where(s => s != null && s.UseAxisValue && s.AxisRange != null).ToList();
                if (withAxis.Count != 1) return false;
                var ar = withAxis[0].AxisRange!;
                var (lo, hi) = ar.EffectiveRange();
                // The 0.001 tolerance allows for rounding at the ends. An inverted range of 0 to
                // 100 gives true; 0 to 50, or a range that is not inverted, gives false.
                return ar.InvertSegment && lo <= 0.001 && hi >= 99.999;
            }
        }
    }
}
