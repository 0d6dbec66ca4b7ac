/*
 * Converts a button's persisted binding, in both directions, between the flat store shape (one set
 * of fields per press type) and a dictionary of editable configs keyed by press type. Loading
 * reads each press type's stored mode number and fills in only the action data for that mode. It
 * then copies the shared description into every config and hands the result to DeviceConfigView
 * for gates. Saving clears every action slot on the binding and refills slots only from the
 * configs that are present. A press type missing from the dictionary is therefore written back
 * with mode 0 and no actions. A third helper turns a sequence step view model into a store action
 * spec by parsing its command text according to its action type.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.ControlBindings;
using HangarControl.Views.ControlBindings;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using ModernWpf;
using WpfTabItem = System.Windows.Controls.TabItem;
using WpfPanel = System.Windows.Controls.Panel;
using System.Windows.Threading;
using SharpDX.DirectInput;
using HangarControl.Services.SimConnect;
using HangarControl.Services.Backup;
namespace HangarControl.Views.HoneycombBravo
{
    public partial class BravoConfigView : Window
    {
        /// <summary>
        /// Turns the flat stored binding into one editable config per press type. A press type
        /// whose stored mode is no ActionMode gets no entry at all.
        /// </summary>
        private static Dictionary<PressType, PressTypeConfig> BuildUnifiedConfigsFromStore(ButtonBindingStore.ButtonBinding b)
        {
            var dict = new Dictionary<PressType, PressTypeConfig>();
            // Builds one press type's config from the raw stored number and all four possible
            // payloads, but reads only the payload that matches the mode. Timing fields that
            // belong to one press type come in through propertyInit.
            static void Add(Dictionary<PressType, PressTypeConfig> d, PressType pt, int modeInt, ButtonBindingStore.ActionSpec? single, List<ButtonBindingStore.SequenceStep>? seq, List<ButtonBindingStore.ActionSpec>? step, List<ButtonBindingStore.SequenceStep>? onSeq, List<ButtonBindingStore.SequenceStep>? offSeq, Action<PressTypeConfig>? propertyInit = null)
            {
                var m = (ActionMode)modeInt;
                // An undefined number returns before anything is added, so that press type is
                // absent from the result instead of present with an unusable mode. The legacy
                // fallback below depends on SinglePress being absent in that case.
                if (!Enum.IsDefined(m)) return;
                var cfg = new PressTypeConfig { PressType = pt, ActionMode = m };
                switch (m)
                {
                    case ActionMode.Single:
                        // A null payload still yields an entry with the mode set and no action
                        // data, so the editor shows the mode with nothing configured.
                        if (single != null) ActionSpecToActionConfig(single, cfg); break;
                    case ActionMode.Sequence:
                        if (seq != null) cfg.SequenceSteps = LoadSeqSteps(seq); break;
                    case ActionMode.Step:
                        // ToList gives the config its own list, so adding or removing steps in the
                        // editor leaves the store's list alone. The ActionSpec items themselves
                        // are the same objects.
                        if (step != null) cfg.StepActions = step.ToList(); break;
                    case ActionMode.Toggle:
                        // Toggle mode uses the step actions plus both the on and off sequences. A
                        // missing sequence is handed to LoadSeqSteps as an empty list rather than
                        // null.
                        if (step != null) cfg.StepActions = step.ToList();
                        cfg.ToggleOnSequence = LoadSeqSteps(onSeq ?? new List<ButtonBindingStore.SequenceStep>());
                        cfg.ToggleOffSequence = LoadSeqSteps(offSeq ?? new List<ButtonBindingStore.SequenceStep>());
                        break;
                }
                // Runs after the payload is loaded, and only for defined modes, so the timing
                // fields are copied whichever of the four modes is stored.
                propertyInit?.Invoke(cfg);
                d[pt] = cfg;
            }
            // Build configs one by one (helper so each load uses the exact persisted *ActionMode for this press type).
            var storedDescription = b.Description ?? "";
            // The short-press maximum and long-press minimum thresholds are kept on the
            // SinglePress config, and saving reads them back from there.
            Add(dict, PressType.SinglePress, b.ShortActionMode, b.Short, b.ShortSequence, b.ShortStep, b.ShortToggleOnSeq, b.ShortToggleOffSeq, cfg =>
            {
                cfg.ShortPressMaxMs = b.ShortPressMaxMs; cfg.LongPressMinMs = b.LongPressMinMs;
            });
            Add(dict, PressType.DoubleTap, b.DoubleTapActionMode, b.DoubleTap, b.DoubleTapSequence, b.DoubleTapStep, b.DoubleTapToggleOnSeq, b.DoubleTapToggleOffSeq, cfg =>
            {
                cfg.DoubleTapWindowMs = b.DoubleTapWindowMs;
            });
            // LongPress and Release carry no extra timing fields, so they pass no propertyInit.
            Add(dict, PressType.LongPress, b.LongActionMode, b.Long, b.LongSequence, b.LongStep, b.LongToggleOnSeq, b.LongToggleOffSeq);
            Add(dict, PressType.Release, b.ReleaseActionMode, b.Release, b.ReleaseSequence, b.ReleaseStep, b.ReleaseToggleOnSeq, b.ReleaseToggleOffSeq);
            Add(dict, PressType.Hold, b.HoldActionMode, b.Hold, b.HoldSequence, b.HoldStep, b.HoldToggleOnSeq, b.HoldToggleOffSeq, cfg =>
            {
                cfg.HoldRepeatMs = b.HoldRepeatMs;
            });

            // Legacy: Sequence stored in .Sequence but SinglePress wasn't created
            // (could happen if ShortActionMode == 0 but .Sequence has steps)
            if (!dict.ContainsKey(PressType.SinglePress))
            {
                // The old top-level lists are used only when SinglePress was not built. If both
                // lists have items, Sequence wins over Step.
                if (b.Sequence != null && b.Sequence.Any())
                {
                    var legacySeq = new PressTypeConfig { PressType = PressType.SinglePress, ActionMode = ActionMode.Sequence };
                    legacySeq.SequenceSteps = LoadSeqSteps(b.Sequence);
                    dict[PressType.SinglePress] = legacySeq;
                }
                else if (b.Step != null && b.Step.Any())
                {
                    var legacyStep = new PressTypeConfig { PressType = PressType.SinglePress, ActionMode = ActionMode.Step };
                    legacyStep.StepActions = b.Step.ToList();
                    dict[PressType.SinglePress] = legacyStep;
                }
            }
            // The stored description is copied into every config, so each press type's editor shows it.
            foreach (var cfg in dict.Values) cfg.Description = storedDescription;
            // Gates are applied last, to the finished dictionary, so they also reach a SinglePress
            // entry created by the legacy fallback.
            DeviceConfigView.ApplyGatesToConfigs(dict, b);
            return dict;
        }

        /// <summary>
        /// Converts the unified PressTypeConfig dictionary back to the flat
        /// ButtonBinding structure used by the store for persistence.
        /// Each PressTypeConfig maps to the corresponding slot on the store.
        /// </summary>
        private static ButtonBindingStore.ButtonBinding BuildStoreBindingFromUnified(
            int buttonIndex,
            Dictionary<PressType, PressTypeConfig> cfgs,
            ButtonBindingStore.ButtonBinding? existing)
        {
            // The existing binding is reused and changed in place, so the caller's object is
            // modified. Fields this method never assigns keep their old values.
            var b = existing ?? new ButtonBindingStore.ButtonBinding();
            b.ButtonIndex = buttonIndex;
            // The legacy lists are dropped only where the loader showed them as the single press (a
            // stored single-press mode it does not know); elsewhere the editor never showed them.
            if (!Enum.IsDefined((ActionMode)b.ShortActionMode)) { b.Sequence = null; b.Step = null; }

            // Reset all action slots
            b.Short = null; b.Long = null; b.Release = null; b.DoubleTap = null; b.Hold = null;
            // Every mode is set to 0 before refilling. A press type with no entry in cfgs keeps 0,
            // which the loader skips whenever 0 is not a defined ActionMode. The timing fields
            // (ShortPressMaxMs, LongPressMinMs, DoubleTapWindowMs, HoldRepeatMs) are not reset
            // here, so they keep their previous values when their press type is absent.
            b.ShortActionMode = 0; b.LongActionMode = 0; b.DoubleTapActionMode = 0;
            b.ReleaseActionMode = 0; b.HoldActionMode = 0;
            b.ShortSequence = null; b.LongSequence = null; b.DoubleTapSequence = null;
            b.ReleaseSequence = null; b.HoldSequence = null;
            b.ShortStep = null; b.LongStep = null; b.DoubleTapStep = null;
            b.ReleaseStep = null; b.HoldStep = null;
            // Reset toggle sequences
            b.ShortToggleOnSeq = null; b.ShortToggleOffSeq = null;
            b.LongToggleOnSeq = null; b.LongToggleOffSeq = null;
            b.DoubleTapToggleOnSeq = null; b.DoubleTapToggleOffSeq = null;
            b.ReleaseToggleOnSeq = null; b.ReleaseToggleOffSeq = null;
            b.HoldToggleOnSeq = null; b.HoldToggleOffSeq = null;

            // Each config produces at most one of spec, seq and step, chosen by its mode. The
            // switch below stores all three into that press type's slots, so the slots for the
            // other modes end up null.
            foreach (var (pressType, cfg) in cfgs)
            {
                var spec = cfg.ActionMode == ActionMode.Single ? ConfigToActionSpec(cfg) : null;
                List<ButtonBindingStore.SequenceStep>? seq = cfg.ActionMode == ActionMode.Sequence
                    ? SyncSeqSteps(cfg.SequenceSteps) : null;
                // Step and Toggle both write their actions into the same step list slot. Toggle
                // additionally stores its on and off sequences below.
                List<ButtonBindingStore.ActionSpec>? step = cfg.ActionMode == ActionMode.Step || cfg.ActionMode == ActionMode.Toggle
                    ? cfg.StepActions?.ToList() : null;

                switch (pressType)
                {
                    case PressType.SinglePress:
                        b.Short = spec; b.ShortActionMode = (int)cfg.ActionMode;
                        b.ShortSequence = seq; b.ShortStep = step;
                        // Toggle sequences are written only in Toggle mode. In any other mode they
                        // stay null from the reset above.
                        b.ShortToggleOnSeq = (cfg.ActionMode == ActionMode.Toggle) ? SyncSeqSteps(cfg.ToggleOnSequence) : null;
                        b.ShortToggleOffSeq = (cfg.ActionMode == ActionMode.Toggle) ? SyncSeqSteps(cfg.ToggleOffSequence) : null;
                        // The press thresholds are saved only from a SinglePress config, matching
                        // where the loader put them.
                        b.ShortPressMaxMs = cfg.ShortPressMaxMs;
                        b.LongPressMinMs = cfg.LongPressMinMs;
                        break;
                    case PressType.DoubleTap:
                        b.DoubleTap = spec; b.DoubleTapActionMode = (int)cfg.ActionMode;
                        b.DoubleTapSequence = seq; b.DoubleTapStep = step;
                        b.DoubleTapToggleOnSeq = (cfg.ActionMode == ActionMode.Toggle) ? SyncSeqSteps(cfg.ToggleOnSequence) : null;
                        b.DoubleTapToggleOffSeq = (cfg.ActionMode == ActionMode.Toggle) ? SyncSeqSteps(cfg.ToggleOffSequence) : null;
                        // The double-tap window is written only from a DoubleTap config, so it
                        // keeps its previous value when DoubleTap is absent.
                        b.DoubleTapWindowMs = cfg.DoubleTapWindowMs;
                        break;
                    case PressType.LongPress:
                        b.Long = spec; b.LongActionMode = (int)cfg.ActionMode;
                        b.LongSequence = seq; b.LongStep = step;
                        b.LongToggleOnSeq = (cfg.ActionMode == ActionMode.Toggle) ? SyncSeqSteps(cfg.ToggleOnSequence) : null;
                        b.LongToggleOffSeq = (cfg.ActionMode == ActionMode.Toggle) ? SyncSeqSteps(cfg.ToggleOffSequence) : null;
                        break;
                    case PressType.Release:
                        b.Release = spec; b.ReleaseActionMode = (int)cfg.ActionMode;
                        b.ReleaseSequence = seq; b.ReleaseStep = step;
                        b.ReleaseToggleOnSeq = (cfg.ActionMode == ActionMode.Toggle) ? SyncSeqSteps(cfg.ToggleOnSequence) : null;
                        b.ReleaseToggleOffSeq = (cfg.ActionMode == ActionMode.Toggle) ? SyncSeqSteps(cfg.ToggleOffSequence) : null;
                        break;
                    case PressType.Hold:
                        b.Hold = spec; b.HoldActionMode = (int)cfg.ActionMode;
                        b.HoldSequence = seq; b.HoldStep = step;
                        b.HoldToggleOnSeq = (cfg.ActionMode == ActionMode.Toggle) ? SyncSeqSteps(cfg.ToggleOnSequence) : null;
                        b.HoldToggleOffSeq = (cfg.ActionMode == ActionMode.Toggle) ? SyncSeqSteps(cfg.ToggleOffSequence) : null;
                        b.HoldRepeatMs = cfg.HoldRepeatMs;
                        // HoldContinuous is set to false on every save that includes a Hold
                        // config, whatever it was before.
                        b.HoldContinuous = false;
                        break;
                }
            }

            // The loader copies one description into every config, so the configs usually agree.
            // If they differ, the first non-blank one in dictionary enumeration order is kept: for
            // example "", "Gear", "Flaps" gives "Gear". If all are blank, the result is null.
            b.Description = cfgs.Values
                .Select(c => c.Description)
                .FirstOrDefault(d => !string.IsNullOrWhiteSpace(d));
            // Gates are written after the action slots and the description, so ApplyGatesToStore
            // sees the binding with its press-type slots already refilled.
            DeviceConfigView.ApplyGatesToStore(b, cfgs);
            return b;
        }

        /// <summary>
        /// Converts a SequenceStepVm to an ActionSpec, preserving LVAR metadata
        /// (the decoded L-Var value is carried in SimData).
        /// </summary>
        private static ButtonBindingStore.ActionSpec ConvertSequenceStepVmToActionSpec(
            HangarControl.Views.ControlBindings.SequenceStepVm step)
        {
            // Canonical step types are converted by StepActionEditDialog from only the action type
            // and command. Other view-model fields, such as DcsPulse or the progressive axis
            // settings, are not passed on this path.
            if (StepActionEditDialog.IsCanonicalStepType(step.ActionType))
            {
                var proto = new KeyCaptureWindow.StepActionVm
                {
                    ActionType = step.ActionType,
                    Command = step.Command
                };
                var canonicalSpec = StepActionEditDialog.VmToSpec(proto);
                // Chained actions go into a new list, and an empty list becomes null, the same as
                // on the non-canonical path below.
                canonicalSpec.ChainedActions = step.ChainedActions != null && step.ChainedActions.Count > 0
                    ? new System.Collections.Generic.List<ButtonBindingStore.ActionSpec>(step.ChainedActions)
                    : null;
                return canonicalSpec;
            }

            var spec = new ButtonBindingStore.ActionSpec();
            switch (step.ActionType)
            {
                case "Keyboard":
                    spec.Kind = ButtonBindingStore.ActionKind.Keyboard;
                    spec.KeyboardChord = step.Command;
                    break;
                case "SimConnect":
                    {
                        spec.Kind = ButtonBindingStore.ActionKind.SimConnect;
                        // The LVAR: and AVAR: prefixes are matched regardless of case. The whole
                        // command text stays in SimEvent, and only the decoded value is placed in
                        // SimData.
                        if (!string.IsNullOrWhiteSpace(step.Command) &&
                            (step.Command.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) ||
                             step.Command.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)))
                        {
                            if (LVarActionCodec.TryDecode(step.Command, out var lvarSpec))
                            {
                                spec.SimEvent = step.Command;
                                spec.SimData = lvarSpec.Value;
                            }
                            else
                            {
                                // If the command fails to decode, it is still saved as the event,
                                // with SimData cleared.
                                spec.SimEvent = step.Command;
                                spec.SimData = null;
                            }
                        }
                        else if (step.Command?.Contains('|') == true)
                        {
                            var parts = step.Command.Split('|', 2);
                            spec.SimEvent = parts[0];
                            if (parts.Length > 1 && double.TryParse(parts[1], out var data))
                                spec.SimData = data;
                        }
                        else
                            spec.SimEvent = step.Command;
                        break;
                    }
                case "XPlaneCommand":
                    spec.Kind = ButtonBindingStore.ActionKind.XPlaneCommand;
                    spec.SimEvent = step.Command;
                    break;
                case "XPlaneDataRef":
                    {
                        spec.Kind = ButtonBindingStore.ActionKind.XPlaneDataRef;
                        // DataRefs use the same "name|value" split as SimConnect events, without
                        // the L-Var prefix handling.
                        if (step.Command?.Contains('|') == true)
                        {
                            var parts = step.Command.Split('|', 2);
                            spec.SimEvent = parts[0];
                            if (parts.Length > 1 && double.TryParse(parts[1], out var data))
                                spec.SimData = data;
                        }
                        else
                            spec.SimEvent = step.Command;
                        break;
                    }
                case "DcsCommand":
                    spec.Kind = ButtonBindingStore.ActionKind.DcsCommand;
                    if (step.Command?.Contains('|') == true)
                    {
                        var parts = step.Command.Split('|', 2);
                        spec.SimEvent = parts[0];
                        if (parts.Length > 1 && double.TryParse(parts[1], out var data))
                            spec.SimData = data;
                    }
                    else
                        spec.SimEvent = step.Command;
                    // The pulse setting is copied for DCS commands only. No other kind reads it
                    // here.
                    spec.DcsPulse = step.DcsPulse;
                    break;
                case "Pause":
                    spec.Kind = ButtonBindingStore.ActionKind.Pause;
                    break;
                case "ProgressiveAxis":
                    {
                        var evt = step.ProgressiveAxisEvent;
                        // An empty ProgressiveAxisEvent falls back to the command text, unless
                        // that text is blank or is the literal "Not Set" shown for an unchosen
                        // event.
                        if (string.IsNullOrWhiteSpace(evt) && !string.IsNullOrWhiteSpace(step.Command) && step.Command != "Not Set")
                            evt = step.Command;
                        spec.Kind = ButtonBindingStore.ActionKind.ProgressiveAxis;
                        spec.ProgressiveAxisEvent = evt;
                        spec.ProgressiveAxisRampMs = step.ProgressiveAxisRampMs;
                        spec.ProgressiveAxisMaxValue = step.ProgressiveAxisMaxValue;
                        spec.ProgressiveAxisReleaseMode = step.ProgressiveAxisReleaseMode;
                        spec.ProgressiveAxisRampDownMs = step.ProgressiveAxisRampDownMs;
                        break;
                    }
                // An unrecognised action type becomes ActionKind.None, and its command text is
                // dropped.
                default:
                    spec.Kind = ButtonBindingStore.ActionKind.None;
                    break;
            }
            // Chained actions are attached after the switch, so every kind carries them, including
            // Pause and None.
            spec.ChainedActions = step.ChainedActions != null && step.ChainedActions.Count > 0
                ? new System.Collections.Generic.List<ButtonBindingStore.ActionSpec>(step.ChainedActions)
                : null;
            return spec;
        }
    }
}
