/*
 * Converts sequence steps between their stored form and the editable row view models. On load, a
 * stored step with a delay before its action becomes two rows, a pause row and then the action
 * row. On save, each row becomes one stored step. It also builds labeled summaries of press-type
 * actions and decides whether an action has any configuration. It declares helper types for a
 * layer combo entry, a snapshot of button, axis and LED bindings, and a flags enum of binding
 * groups.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Helpers;
using HangarControl.Services.TacPad;
using ButtonStore = HangarControl.Services.ControlBindings.ButtonBindingStore;
using ConditionalOperationVm = HangarControl.Views.ControlBindings.ConditionalOperationVm;
using AxisStore = HangarControl.Services.ControlBindings.AxisBindingStore;
using Layers = HangarControl.Services.ControlBindings.DeviceLayerStore;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using KeyCaptureAnchor = HangarControl.Views.ControlBindings.KeyCaptureWindow.KeyCaptureResult.KeyCaptureAnchorOption;

namespace HangarControl.Views.HoneycombBravo;

public partial class BravoConfigView : Window
{
    /// <summary>
    /// Converts SequenceStep list to SequenceStepVm list for UI editing.
    /// Handles both Pause actions (which set DelayMs) and other actions (which are executed with optional HoldMs).
    /// </summary>
    internal static List<ControlBindings.SequenceStepVm> LoadSeqSteps(List<ButtonStore.SequenceStep> steps)
    {
        // A null input gives an empty list, whereas SyncSeqSteps turns an empty or null input into
        // null.
        if (steps == null)
        {
            return new List<ControlBindings.SequenceStepVm>();
        }

        var result = new List<ControlBindings.SequenceStepVm>();
        // Step numbers are 1-based and count rows, not stored steps. For example, stored steps
        // [500 ms delay + keyboard, explicit 200 ms pause] become rows 1 Pause "500 ms", 2
        // keyboard, 3 Pause "200 ms".
        int stepNumber = 1;

        foreach (var step in steps)
        {
            // A step with a null Action has a null Kind, so it takes the else branch. It still
            // gets a pause row if DelayMs > 0, plus an action row built from the null kind and
            // spec.
            if (step.Action?.Kind == ButtonStore.ActionKind.Pause)
            {
                // This is an explicit pause action - add pause row
                result.Add(new ControlBindings.SequenceStepVm
                {
                    StepNumber = stepNumber++,
                    ActionType = "Pause",
                    Command = $"{step.DelayMs} ms",
                    DelayMs = step.DelayMs,
                    HoldMs = 0
                });
            }
            else
            {
                // Regular action with optional pause before it
                if (step.DelayMs > 0)
                {
                    // Add pause row before the action (execution order: pause first, then action)
                    result.Add(new ControlBindings.SequenceStepVm
                    {
                        StepNumber = stepNumber++,
                        ActionType = "Pause",
                        Command = $"{step.DelayMs} ms",
                        DelayMs = step.DelayMs,
                        HoldMs = 0
                    });
                }

                // Use canonical CommandText for step kinds so Otto-path steps survive round-trip.
                if (step.Action != null && StepActionEditDialog.IsCanonicalStepKind(step.Action.Kind))
                {
                    // The step number passed here is not copied back. Only ActionType, Command and
                    // ChainedActions are taken from the returned row, and DcsPulse is left unset
                    // on this path.
                    var vm = StepActionEditDialog.SpecToVm(step.Action, stepNumber);
                    result.Add(new ControlBindings.SequenceStepVm
                    {
                        StepNumber = stepNumber++,
                        DelayMs = 0,
                        HoldMs = step.HoldMs,
                        ActionType = vm.ActionType,
                        Command = vm.Command,
                        ChainedActions = vm.ChainedActions
                    });
                }
                else
                {
                    // Add the action row
                    var actionRow = new ControlBindings.SequenceStepVm
                    {
                        StepNumber = stepNumber++,
                        DelayMs = 0,
                        HoldMs = step.HoldMs,
                        ActionType = ConvertActionKindToString(step.Action?.Kind),
                        Command = ConvertActionSpecToCommand(step.Action),
                        DcsPulse = step.Action?.DcsPulse ?? true,
                        ChainedActions = step.Action?.ChainedActions != null && step.Action.ChainedActions.Count > 0
                            ? new List<ButtonStore.ActionSpec>(step.Action.ChainedActions)
                            : null
                    };
                    // ProgressiveAxis replaces the generic type and command with its event name,
                    // or "Not Set" when that is null, and copies the ramp and release settings
                    // the editor needs.
                    if (step.Action?.Kind == ButtonStore.ActionKind.ProgressiveAxis)
                    {
                        actionRow.ActionType = "ProgressiveAxis";
                        actionRow.ProgressiveAxisEvent = step.Action.ProgressiveAxisEvent;
                        actionRow.ProgressiveAxisRampMs = step.Action.ProgressiveAxisRampMs;
                        actionRow.ProgressiveAxisMaxValue = step.Action.ProgressiveAxisMaxValue;
                        actionRow.ProgressiveAxisReleaseMode = step.Action.ProgressiveAxisReleaseMode;
                        actionRow.ProgressiveAxisRampDownMs = step.Action.ProgressiveAxisRampDownMs;
                        actionRow.Command = step.Action.ProgressiveAxisEvent ?? "Not Set";
                    }
                    result.Add(actionRow);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Converts SequenceStepVm list back to SequenceStep list for storage.
    /// Pause rows are converted to SequenceStep with DelayMs; action rows become SequenceStep with DelayMs=0.
    /// </summary>
    internal static List<ButtonStore.SequenceStep>? SyncSeqSteps(List<ControlBindings.SequenceStepVm>? steps)
    {
        // Both null and empty inputs return null rather than an empty list, so a sequence with no
        // rows is stored as absent.
        if (steps == null || !steps.Any())
        {
            return null;
        }

        // Writes one stored step per row, in list order; StepNumber is not written back. Action
        // rows carry DelayMs 0 as set on load, so a step loaded as delay + action is saved as two
        // steps: the pause row, then the action row.
        return steps.Select(step => new ButtonStore.SequenceStep
        {
            DelayMs = step.DelayMs,
            HoldMs = step.HoldMs,
            Action = ConvertSequenceStepVmToActionSpec(step)
        }).ToList();
    }

    /// <summary>
    /// Adds nothing for a null action; otherwise appends "label: text". For example, label "Long"
    /// with a Keyboard action whose chord is null gives "Long: Key". A flag action with a null name
    /// gives "Set " with a trailing space, and kinds not listed here, such as ProgressiveAxis, give
    /// "Action".
    /// </summary>
    private static void BuildPressTypeSummary(string label, ButtonStore.ActionSpec? a, ref System.Collections.Generic.List<string> parts)
    {
        if (a == null) return;
        string actionStr;
        switch (a.Kind)
        {
            case ButtonStore.ActionKind.Keyboard:
                actionStr = a.KeyboardChord ?? "Key";
                break;
            case ButtonStore.ActionKind.SimConnect:
                actionStr = a.SimEvent ?? "SimConnect";
                break;
            case ButtonStore.ActionKind.XPlaneCommand:
                actionStr = a.SimEvent ?? "X-Plane Cmd";
                break;
            case ButtonStore.ActionKind.XPlaneDataRef:
                actionStr = a.SimEvent ?? "X-Plane DR";
                break;
            case ButtonStore.ActionKind.DcsCommand:
                actionStr = a.SimEvent ?? "DCS Cmd";
                break;
            case ButtonStore.ActionKind.SetFlag:
                actionStr = "Set " + (a.FlagName ?? "");
                break;
            case ButtonStore.ActionKind.ClearFlag:
                actionStr = "Clear " + (a.FlagName ?? "");
                break;
            case ButtonStore.ActionKind.ToggleFlag:
                actionStr = "Toggle " + (a.FlagName ?? "");
                break;
            default:
                actionStr = "Action";
                break;
        }
        parts.Add(label + ": " + actionStr);
    }

    /// <summary>Returns true if the action is null or has no actual configuration.</summary>
    internal static bool IsActionEmpty(ButtonStore.ActionSpec? a)
    {
        // A null action counts as empty.
        if (a == null) return true;

        // Check conditional-only actions first
        if (a.ConditionalActions != null && a.ConditionalActions.Count > 0)
            return false;

        switch (a.Kind)
        {
            // None is empty unless conditional actions exist.
            case ButtonStore.ActionKind.None:
                return true;
            case ButtonStore.ActionKind.Keyboard:
                return string.IsNullOrWhiteSpace(a.KeyboardChord);
            case ButtonStore.ActionKind.SimConnect:
            case ButtonStore.ActionKind.XPlaneCommand:
            case ButtonStore.ActionKind.XPlaneDataRef:
            case ButtonStore.ActionKind.DcsCommand:
                return string.IsNullOrWhiteSpace(a.SimEvent);
            case ButtonStore.ActionKind.SetFlag:
            case ButtonStore.ActionKind.ClearFlag:
            case ButtonStore.ActionKind.ToggleFlag:
                return string.IsNullOrWhiteSpace(a.FlagName);
            case ButtonStore.ActionKind.SetHcVar:
            case ButtonStore.ActionKind.IncrementHcVar:
            case ButtonStore.ActionKind.DecrementHcVar:
                return string.IsNullOrWhiteSpace(a.HcVarName);
            // Axis actions are judged only by whether AxisDeviceId is set; the other fields are
            // not checked.
            case ButtonStore.ActionKind.EnableAxis:
            case ButtonStore.ActionKind.DisableAxis:
            case ButtonStore.ActionKind.ToggleAxis:
                return a.AxisDeviceId == null;
            case ButtonStore.ActionKind.ReverseThrust:
                return string.IsNullOrWhiteSpace(a.ReverseThrustProfileJson);
            case ButtonStore.ActionKind.ProgressiveAxis:
                return string.IsNullOrWhiteSpace(a.ProgressiveAxisEvent);
            // These kinds always count as configured; none of their fields are inspected here.
            case ButtonStore.ActionKind.VJoyButton:
            case ButtonStore.ActionKind.VJoyAxis:
            case ButtonStore.ActionKind.Mouse:
                // These have their own validation, assume they're configured if they exist
                return false;
            // Any kind not listed above counts as empty when SimEvent is blank.
            default:
                // For SimConnect, LVAR, AVAR, BVAR, and other SimConnect-like actions
                return string.IsNullOrWhiteSpace(a.SimEvent);
        }
    }

    /// <summary>
    /// A layer combo entry whose ToString returns DisplayName, so the list shows that text while
    /// Layer holds the layer the entry stands for.
    /// </summary>
    private sealed class LayerComboItem
    {
        public string DisplayName { get; set; } = "";
        public Layers.DeviceLayer Layer { get; set; }
        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Holds the button, axis and LED binding lists. Each list is created once and is get-only, so
    /// its contents can change but the list reference cannot be replaced.
    /// </summary>
    private sealed class BravoSnapshot
    {
        public List<ButtonStore.ButtonBinding> Buttons { get; } = new();
        public List<AxisStore.AxisBinding> Axes { get; } = new();
        public List<BravoLedBinding> Leds { get; } = new();
    }

    /// <summary>
    /// Each group is a separate bit, so groups combine with | and are tested with &amp;. For
    /// example, Buttons | GearLeds = 1 + 8 = 9.
    /// </summary>
    [Flags]
    internal enum BravoGroups
    {
        None        = 0,
        Buttons     = 1 << 0,
        Axes        = 1 << 1,
        ApLeds      = 1 << 2,
        GearLeds    = 1 << 3,
        AnnunciatorLeds = 1 << 4,
        /// <summary>
        /// All sets every group bit: 1 + 2 + 4 + 8 + 16 = 31.
        /// </summary>
        All         = Buttons | Axes | ApLeds | GearLeds | AnnunciatorLeds,
    }
}
