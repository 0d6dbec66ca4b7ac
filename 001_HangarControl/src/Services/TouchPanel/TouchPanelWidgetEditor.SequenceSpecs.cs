/*
 * Converts between the touch-panel editor's per-press step entries and ButtonBindingStore action
 * specs, in both directions. On save, BuildSequenceFromPressData (ActionMode 1, timed steps) and
 * BuildStepListFromPressData (modes 2 to 4, a flat list) turn each entry into a spec and then
 * attach the entry's chained actions. An entry that still holds a LoadedSpec is cloned; one
 * without is parsed from its type name and command text. On load, LoadSequenceStepsInto and
 * LoadStepActionsInto render each spec back into type, command and data text and keep a clone as
 * LoadedSpec, so fields the text form does not carry survive while that clone stays set. Command
 * text uses "name|data" and "name|value|min|max" forms, written with the invariant culture and
 * read invariant-first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.TouchPanel;
using HangarControl.Views;
using HangarControl.Views.ControlBindings;
using SpecAction = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec;
using ActionKind = HangarControl.Services.ControlBindings.ButtonBindingStore.ActionKind;

namespace HangarControl.Services.TouchPanel
{
    public partial class TouchPanelWidgetEditor : UserControl
    {
        // ---- Editable actions --------------------------------------------
        private List<ButtonBindingStore.SequenceStep> BuildSequenceFromPressData(PressTypeData d)
        {
            // Returns null, not an empty list, both when the press is not in sequence mode and
            // when it has no steps.
            if (d.ActionMode != 1 || d.SequenceSteps.Count == 0) return null;
            return d.SequenceSteps.Select(s =>
            {
                // Cloning keeps the built step from sharing a spec instance with the editor entry,
                // so later edits to one do not change the other.
                var spec = s.LoadedSpec != null ? CloneSpec(s.LoadedSpec) : BuildSpecFromStep(s.ActionType, s.Command, s.Data, s.DcsPulse);
                // This overwrites any ChainedActions already on the cloned spec with the entry's
                // own chain, so the entry's list is the only source of chained actions.
                spec = AttachChain(spec, s.ChainedActions);
                return new ButtonBindingStore.SequenceStep { Action = spec, DelayMs = s.DelayMs, HoldMs = s.HoldMs };
            }).ToList();
        }

        /// <summary>Deep-clone an ActionSpec via JSON round-trip so the new step
        /// gets its own instance.</summary>
        private static SpecAction CloneSpec(SpecAction spec)
        {
            // On a serializer exception or a null result, the original instance is returned, so in
            // that case the caller ends up sharing it. Only what System.Text.Json serializes
            // (public properties by default) carries over to the copy.
            try
            {
                var json = JsonSerializer.Serialize(spec);
                return JsonSerializer.Deserialize<SpecAction>(json) ?? spec;
            }
            catch { return spec; }
        }

        /// <summary>Attach the step's chained-actions chain to the spec being
        /// queued. Empty/null chain → ChainedActions = null.</summary>
        private static SpecAction AttachChain(SpecAction spec, List<SpecAction> chain)
        {
            // The new list is a shallow copy: the chained specs inside it are the same objects as
            // in the source chain.
            spec.ChainedActions = (chain != null && chain.Count > 0)
                ? new List<SpecAction>(chain)
                : null;
            return spec;
        }

        /// <summary>Converts a step's raw fields (action type, display command,
        /// step Data) into an ActionSpec. <paramref name="dcsPulse"/> honours
        /// the step's "DCS Pulse ON/OFF" toggle.</summary>
        private static SpecAction BuildSpecFromStep(string actionType, string command, double? fallbackData, bool dcsPulse)
        {
            // The dialog's conversion is tried first; the switch below is only used when it yields
            // ActionKind.None.
            var vm = new KeyCaptureWindow.StepActionVm
            {
                ActionType = actionType ?? "",
                Command = command ?? "",
                DcsPulse = dcsPulse
            };
            var spec = StepActionEditDialog.VmToSpec(vm);
            if (spec.Kind != ActionKind.None)
            {
                // Fall back to the separate Data control when the command text had no value.
                if (spec.SimData == null && fallbackData != null
                    && !IsEncodedVarAction(spec.SimEvent))
                {
                    // Only these three kinds take the separate Data value. Example: SimConnect
                    // command "SOME_EVENT" with no "|value" and Data 5 gets SimData 5. Encoded
                    // LVAR:/AVAR:/BVAR: specs are excluded above because their value lives inside
                    // the encoded text.
                    if (spec.Kind == ActionKind.SimConnect
                        || spec.Kind == ActionKind.XPlaneDataRef
                        || spec.Kind == ActionKind.DcsCommand)
                        spec.SimData = fallbackData;
                }
                return spec;
            }
            // Any type name not listed, including null or empty, is treated as a SimConnect event
            // parsed from the command text.
            return actionType switch
            {
                "Keyboard"        => new SpecAction { Kind = ActionKind.Keyboard, KeyboardChord = NullIfEmpty(command) },
                "SimConnect"      => new SpecAction { Kind = ActionKind.SimConnect, SimEvent = EventNameFromCommand(command), SimData = EventDataFromCommand(command, fallbackData), DcsPulse = dcsPulse },
                "XPlaneCommand"   => new SpecAction { Kind = ActionKind.XPlaneCommand, SimEvent = NullIfEmpty(command) },
                "XPlaneDataRef"   => new SpecAction { Kind = ActionKind.XPlaneDataRef, SimEvent = EventNameFromCommand(command), SimData = EventDataFromCommand(command, fallbackData), DcsPulse = dcsPulse },
                "DcsCommand"      => new SpecAction { Kind = ActionKind.DcsCommand, SimEvent = EventNameFromCommand(command), SimData = EventDataFromCommand(command, fallbackData), DcsPulse = dcsPulse },
                "Pause"           => new SpecAction { Kind = ActionKind.Pause },
                "SetHcVar"        => new SpecAction
                {
                    Kind = ActionKind.SetHcVar,
                    HcVarName  = HcVarNameFromCommand(command),
                    HcVarValue = HcVarNumFromCommand(command, 1),
                    HcVarMin   = HcVarNumFromCommand(command, 2),
                    HcVarMax   = HcVarNumFromCommand(command, 3),
                },
                "IncrementHcVar"  => new SpecAction
                {
                    Kind = ActionKind.IncrementHcVar,
                    HcVarName  = HcVarNameFromCommand(command),
                    HcVarValue = HcVarNumFromCommand(command, 1),
                    HcVarMin   = HcVarNumFromCommand(command, 2),
                    HcVarMax   = HcVarNumFromCommand(command, 3),
                },
                "DecrementHcVar"  => new SpecAction
                {
                    Kind = ActionKind.DecrementHcVar,
                    HcVarName  = HcVarNameFromCommand(command),
                    HcVarValue = HcVarNumFromCommand(command, 1),
                    HcVarMin   = HcVarNumFromCommand(command, 2),
                    HcVarMax   = HcVarNumFromCommand(command, 3),
                },
                _                 => new SpecAction { Kind = ActionKind.SimConnect, SimEvent = EventNameFromCommand(command), SimData = EventDataFromCommand(command, fallbackData), DcsPulse = dcsPulse },
            };
        }

        /// <summary>
        /// The prefix match ignores case, so "lvar:x" counts. The text is not trimmed first, so
        /// leading spaces prevent a match.
        /// </summary>
        private static bool IsEncodedVarAction(string command)
        {
            return !string.IsNullOrWhiteSpace(command)
                && (command.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                    || command.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                    || command.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Event portion of a <c>name|data</c> command, or the encoded LVAR:/AVAR:/BVAR: spec verbatim.
        /// </summary>
        private static string EventNameFromCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            if (IsEncodedVarAction(command)) return command.Trim();
            // Example: "EVT|5" gives "EVT"; "|5" gives an empty name and therefore null.
            var name = command.Split('|')[0].Trim();
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        /// <summary>
        /// Data value embedded in a <c>name|data</c> command, or <paramref name="fallback"/> when there
        /// is none. Invariant dot first, then the locale parse.
        /// </summary>
        private static double? EventDataFromCommand(string command, double? fallback)
        {
            if (string.IsNullOrWhiteSpace(command)) return fallback;
            if (IsEncodedVarAction(command))
                return LVarActionCodec.TryDecode(command.Trim(), out var codec) ? codec.Value : fallback;
            var parts = command.Split('|');
            // Only the second segment is read. For example, "EVT|0.5" gives 0.5, "EVT|" gives the
            // fallback, and "EVT|1|2" gives 1.
            if (parts.Length > 1 && !string.IsNullOrWhiteSpace(parts[1]))
            {
                var v = parts[1].Trim();
                // The invariant format is tried before the current culture. Text that neither accepts,
                // such as "abc", ends at the fallback.
                if (double.TryParse(v, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var invariant)) return invariant;
                // This second parse covers locale formats. Under a culture with a comma decimal
                // separator, "0,5" fails the invariant parse above and is read here as 0.5.
                if (double.TryParse(v, out var local)) return local;
            }
            return fallback;
        }

        /// <summary>Build a flat list of ActionSpecs from StepActionEntries.
        /// Returns null when the press mode doesn't use a step list or the
        /// list is empty.</summary>
        private List<SpecAction> BuildStepListFromPressData(PressTypeData d)
        {
            // Modes 2, 3 and 4 share one flat list without delay or hold times; any other mode, or
            // an empty list, gives null.
            if ((d.ActionMode != 2
                && d.ActionMode != 3
                && d.ActionMode != 4)
                || d.StepActions.Count == 0) return null;
            return d.StepActions.Select(s =>
            {
                var spec = s.LoadedSpec != null ? CloneSpec(s.LoadedSpec) : BuildSpecFromStep(s.ActionType, s.Command, s.Data, s.DcsPulse);
                return AttachChain(spec, s.ChainedActions);
            }).ToList();
        }

        /// <summary>Populates d.SequenceSteps from the bound spec's
        /// sequence step list (one entry per step).</summary>
        private void LoadSequenceStepsInto(PressTypeData d, List<ButtonBindingStore.SequenceStep> steps)
        {
            if (steps == null) return;
            // This replaces the whole SequenceSteps list. A Pause step shows its delay as the
            // command text, so DelayMs 250 becomes "250 ms". DcsPulse defaults to true when a step
            // has no action.
            d.SequenceSteps = steps.Select(s => new SeqStepEntry
            {
                ActionType = StepTypeFromSpec(s.Action),
                Command    = s.Action?.Kind == ActionKind.Pause
                    ? $"{s.DelayMs} ms"
                    : CommandFromSpec(s.Action),
                Data       = s.Action?.SimData,
                DelayMs    = s.DelayMs,
                HoldMs     = s.HoldMs,
                DcsPulse   = s.Action?.DcsPulse ?? true,
                ChainedActions = s.Action?.ChainedActions != null && s.Action.ChainedActions.Count > 0
                    ? new List<ButtonBindingStore.ActionSpec>(s.Action.ChainedActions)
                    : null,
                LoadedSpec = s.Action != null ? CloneSpec(s.Action) : null,
            }).ToList();
        }

        /// <summary>Populates d.StepActions from a flat ActionSpec list (one
        /// per chain slot).</summary>
        private void LoadStepActionsInto(PressTypeData d, List<SpecAction> stepList)
        {
            if (stepList == null) return;
            // This replaces StepActions with one entry per spec. Each entry copies the spec's
            // chain shallowly and keeps a clone of it as LoadedSpec, which the build methods
            // prefer over the text fields.
            d.StepActions = stepList.Select(s => new StepActionEntry
            {
                ActionType = StepTypeFromSpec(s),
                Command    = CommandFromSpec(s),
                Data       = s.SimData,
                DcsPulse   = s.DcsPulse,
                ChainedActions = s.ChainedActions != null && s.ChainedActions.Count > 0
                    ? new List<ButtonBindingStore.ActionSpec>(s.ChainedActions)
                    : null,
                LoadedSpec = s != null ? CloneSpec(s) : null,
            }).ToList();
        }


        private static string StepTypeFromSpec(SpecAction a)
        {
            // For kinds the dialog handles, its own type naming is used so the text round-trips
            // through VmToSpec. A blank or "Unknown" result falls back to the kind table.
            if (a != null && StepActionEditDialog.IsCanonicalStepKind(a.Kind))
            {
                var vm = StepActionEditDialog.SpecToVm(a, 0);
                var t = vm.ActionType;
                if (!string.IsNullOrWhiteSpace(t) && t != "Unknown")
                    return t;
            }
            return StepTypeFromKind(a?.Kind);
        }

        /// <summary>
        /// A null kind, or one missing from this table, is shown as "SimConnect".
        /// </summary>
        private static string StepTypeFromKind(ActionKind? kind) => kind switch
        {
            ActionKind.Keyboard      => "Keyboard",
            ActionKind.SimConnect    => "SimConnect",
            ActionKind.XPlaneCommand => "XPlaneCommand",
            ActionKind.XPlaneDataRef => "XPlaneDataRef",
            ActionKind.DcsCommand    => "DcsCommand",
            ActionKind.Pause         => "Pause",
            ActionKind.SetHcVar      => "SetHcVar",
            ActionKind.IncrementHcVar => "IncrementHcVar",
            ActionKind.DecrementHcVar => "DecrementHcVar",
            ActionKind.SetFlag       => "SetFlag",
            ActionKind.ClearFlag     => "ClearFlag",
            ActionKind.ToggleFlag    => "ToggleFlag",
            ActionKind.VJoyButton    => "VJoyButton",
            ActionKind.VJoyAxis      => "VJoyAxis",
            ActionKind.RunExecutable => "RunExecutable",
            ActionKind.SendNetwork   => "SendNetwork",
            ActionKind.TouchPanelPageNav => "TouchPanelPageNav",
            ActionKind.TacPadControls    => "TacPadControls",
            ActionKind.ReverseThrust     => "ReverseThrust",
            ActionKind.ProgressiveAxis => "ProgressiveAxis",
            _ => "SimConnect",
        };

        /// <summary>Reconstructs the user-facing name/command pair from an
        /// ActionSpec loaded off disk. Mirror of <see cref="BuildSpecFromStep"/>.</summary>
        private static string CommandFromSpec(SpecAction a)
        {
            if (a == null) return "";
            // Canonical kinds take their command text from the dialog so it matches what VmToSpec
            // parses back.
            if (StepActionEditDialog.IsCanonicalStepKind(a.Kind))
            {
                var vm = StepActionEditDialog.SpecToVm(a, 0);
                return vm.Command ?? "";
            }
            // A null number leaves its slot empty. Value 200, no min and max 100 give
            // "Name|200||100"; HcVarNumFromCommand reads the empty slot back as null.
            if (a.Kind == ActionKind.SetHcVar
                || a.Kind == ActionKind.IncrementHcVar
                || a.Kind == ActionKind.DecrementHcVar)
            {
                var name = a.HcVarName  ?? "";
                var v    = a.HcVarValue?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
                var mn   = a.HcVarMin?.ToString(System.Globalization.CultureInfo.InvariantCulture)   ?? "";
                var mx   = a.HcVarMax?.ToString(System.Globalization.CultureInfo.InvariantCulture)   ?? "";
                return $"{name}|{v}|{mn}|{mx}";
            }
            if (a.Kind == ActionKind.Keyboard) return a.KeyboardChord ?? "";
            var evt = a.SimEvent ?? "";
            if (evt.Length == 0) return "";
            // Encoded var specs are returned whole, since their value is already part of the text.
            if (IsEncodedVarAction(evt)) return evt;
            // X-Plane commands never carry a data suffix.
            if (a.Kind == ActionKind.XPlaneCommand) return evt;
            if (a.SimData == null) return evt;
            // Invariant formatting keeps the decimal point, so SimData 0.5 gives "EVT|0.5"
            // whatever the current culture, and the invariant-first parse reads it back.
            return $"{evt}|{a.SimData!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Matches the three type names whose commands use the "name|value|min|max" form.
        /// </summary>
        private static bool IsHcVarType(string t)
            => t == "SetHcVar" || t == "IncrementHcVar" || t == "DecrementHcVar";

        /// <summary>Splits "VarName|200|0|100" into just the var name (portion before first '|').</summary>
        private static string HcVarNameFromCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            var parts = command.Split('|');
            // A blank first segment, as in "|200|0|100", gives null rather than an empty name.
            return parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]) ? parts[0].Trim() : null;
        }

        /// <summary>Parses numeric param at <paramref name="index"/> from "name|v|min|max" (1 = v, 2 = min, 3 = max).</summary>
        private static double? HcVarNumFromCommand(string command, int index)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            var parts = command.Split('|');
            // A missing slot gives null. For example, "Name|200" asked for index 2 (min) returns
            // null.
            if (parts.Length <= index) return null;
            if (double.TryParse(parts[index], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var inv)) return inv;
            // Text that neither parse accepts, including an empty slot, gives null rather than
            // zero.
            return double.TryParse(parts[index], out var n) ? n : (double?)null;
        }

        /// <summary>
        /// Uses the same four-slot text as CommandFromSpec for HcVar kinds. Any other kind falls
        /// back to its keyboard chord, then its sim event, then an empty string.
        /// </summary>
        private static string HcVarCommandOrDefault(SpecAction a)
        {
            if (a == null) return "";
            if (a.Kind == ActionKind.SetHcVar
                || a.Kind == ActionKind.IncrementHcVar
                || a.Kind == ActionKind.DecrementHcVar)
            {
                return $"{a.HcVarName ?? ""}|{a.HcVarValue?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""}|{a.HcVarMin?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""}|{a.HcVarMax?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""}";
            }
            return a.KeyboardChord ?? a.SimEvent ?? "";
        }
    }
}
