/*
 * Handles the later stages of a widget press: the deferred short press after a double-tap window
 * closes, the hold actions and repeat timer once a press is held long enough, running a press slot
 * by its mode, resolving conditional branches into the actions to fire, and undoing everything
 * latched at touch-up. Each step works on a shared WidgetInputState whose Gate lock guards
 * IsPressed, PressGeneration and the lists of held chords, vJoy buttons, pending DCS releases and
 * begun holds. Timer callbacks recheck IsPressed and the press generation under that lock, so a
 * timer left over from an earlier press does nothing. FireSlot picks the path by mode, RunSpec
 * resolves conditions through ResolveConditional, and RunResolved latches keys and vJoy buttons
 * while the widget is down. At release, TakeHeldLocked empties the lists into a snapshot under the
 * lock, and ReleaseHeld then undoes that snapshot outside it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.VJoy;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// Runtime engine that turns the stored panel definition + button bindings into
    /// touch behaviour on a phone / tablet: a short tap (Click action), a press-and-hold
    /// (Hold action, optionally continuous for keyboard chords) and a double-tap.
    /// Keys, vJoy buttons and hold actions stay latched while the widget is pressed
    /// and are released on touch-up.
    /// </summary>
    public sealed partial class TouchPanelRuntime : IDisposable
    {
        /// <summary>Fires the Short press once the double-tap window expires without a second tap.</summary>
        private void OnDoubleTapWindowExpired(
            Guid panelId,
            TouchPanelWidget widget,
            ButtonBindingStore.ButtonBinding binding,
            WidgetInputState state,
            long releaseTicks)
        {
            // Any exception is logged and swallowed, so a failing deferred short press cannot
            // escape this method.
            try
            {
                lock (state.Gate)
                {
                    // The release tick acts as a token for this tap. If anything has changed or
                    // cleared LastTapReleaseTicks since the window was armed, this expiry is stale
                    // and does nothing.
                    if (state.LastTapReleaseTicks != releaseTicks)
                    {
                        return;
                    }

                    // Clearing the token means a second expiry carrying the same ticks fails the
                    // check above, so the short press fires at most once per tap.
                    state.LastTapReleaseTicks = 0;

                    // Dispose failures are ignored because the timer is discarded either way.
                    try { state.DoubleTapTimer?.Dispose(); }
                    catch { }

                    state.DoubleTapTimer = null;
                }

                // The slot lookup and firing run outside the lock, which keeps the lock held only
                // for the token check.
                PressSlot shortSlot = GetSlot(binding, PressKind.Short);

                if (!shortSlot.HasAction)
                {
                    return;
                }

                if (_log is not null)
                {
                    _log.LogVerbose(MODULE_ID, "TPR-SHORT", $"Short press (no second tap): {widget.Id}");
                }

                // pressedCtx is false because the finger is already up, so keyboard-hold and vJoy
                // actions go through a plain Execute instead of latching. checkGate true lets a
                // guard condition skip a non-Single slot. The Short step index lives in state, so
                // a Cycle or Toggle advances from one tap to the next.
                FireSlot(shortSlot, ref state.StepIndex[(int)PressKind.Short], widget, state, pressedCtx: false, panelId, checkGate: true);
                RefocusSimIfNeeded(panelId);
            }
            catch (Exception ex)
            {
                if (_log is not null)
                {
                    _log.LogVerbose(MODULE_ID, "TPR-DTAP-E", $"Deferred short failed: {ex.Message}");
                }
            }
        }

        /// <summary>Arms hold-repeat actions once a Mixed press has been held past the threshold.</summary>
        private void StartHold(
            Guid panelId,
            TouchPanelWidget widget,
            ButtonBindingStore.ButtonBinding binding,
            WidgetInputState state,
            int gen)
        {
            try
            {
                // The state is read and changed under Gate because release and timer callbacks
                // touch the same fields.
                lock (state.Gate)
                {
                    // The press must still be down, must belong to the generation this hold was
                    // armed for, and must not already be converted. Otherwise a late call from an
                    // earlier press, or a second call for the same press, returns without effect.
                    if (!state.IsPressed || state.PressGeneration != gen || state.HoldStarted)
                    {
                        return;
                    }

                    state.HoldStarted = true;       // Mixed press converted to Hold: suppress the Short at release.

                    // The threshold timer has fired. Its field is cleared here because the repeat
                    // timer below is stored in the same HoldTimer field.
                    try { state.HoldTimer?.Dispose(); }
                    catch { }

                    state.HoldTimer = null;
                }

                // From here on the lock is released and taken again only around each state change.
                PressSlot holdSlot = GetSlot(binding, PressKind.Hold);

                // checkGate is false, so the Hold slot's guard condition is not evaluated here.
                // pressedCtx true lets keyboard-hold and vJoy steps latch until release.
                if (holdSlot.Mode != TouchPanelRuntime.PressMode.Single)
                {
                    // A held Toggle / Cycle / Sequence fires once, without hold-repeat.
                    FireSlot(holdSlot, ref state.StepIndex[(int)PressKind.Hold], widget, state, pressedCtx: true, panelId, checkGate: false);
                    return;
                }

                // Only the Single action is checked for needing the sim in front, and the refocus
                // happens before BeginHoldAction sends anything.
                if (NeedsForeground(holdSlot.Single, null, null))
                {
                    RefocusSimNow(panelId);
                }

                // A null result means a guard failed or nothing applies, so no hold is started at
                // all.
                List<ButtonBindingStore.ActionSpec> actions = ResolveConditional(holdSlot.Single);

                if (actions is null)
                {
                    return;
                }

                // A continuous hold needs both the widget's HoldContinuousSet flag and the
                // binding's HoldContinuous flag.
                bool continuous = widget.HoldContinuousSet && binding.HoldContinuous;
                // A positive HoldRepeatMs on the binding wins. Otherwise a widget with
                // HoldContinuousSet gets 0, meaning no repeat, and one without it gets 100 ms.
                // Example: HoldRepeatMs 0 with HoldContinuousSet false gives repeatMs 100.
                int repeatMs = binding.HoldRepeatMs > 0
                    ? binding.HoldRepeatMs
                    : (widget.HoldContinuousSet ? 0 : 100);

                // Every action is begun even after one has already returned true. The variable
                // only records whether at least one action asked for repeat ticks.
                bool any = false;

                foreach (ButtonBindingStore.ActionSpec a in actions)
                {
                    if (BeginHoldAction(a, continuous, repeatMs, state))
                    {
                        any = true;
                    }
                }

                // No action wants ticks, for example only vJoy buttons or axes. No repeat timer is
                // armed, and latched items are still released at touch-up.
                if (!any)
                {
                    return;
                }

                // Continuous holds tick at HoldContinuousMs and the others at repeatMs. A
                // non-positive period means no timer.
                int period = continuous ? HoldContinuousMs : repeatMs;

                if (period <= 0)
                {
                    return;
                }

                // The period is clamped to at least 10 ms. Example: a repeatMs of 5 becomes 10.
                period = Math.Max(10, period);

                lock (state.Gate)
                {
                    // Recheck needed: the finger may have lifted while the actions were being
                    // begun. A timer armed after the release snapshot was taken would not be
                    // stopped by it.
                    if (!state.IsPressed || state.PressGeneration != gen)
                    {
                        return;
                    }

                    // dueTime equals the period because BeginHoldAction has already made the first
                    // send, so the first repeat comes one period later. The captured gen stops
                    // ticks once a newer press changes PressGeneration.
                    state.HoldTimer = new Timer(
                        _ => HoldRepeatTick(binding, continuous, repeatMs, state, gen),
                        state: null,
                        dueTime: period,
                        period: period);
                }
            }
            catch (Exception ex)
            {
                if (_log is not null)
                {
                    _log.LogVerbose(MODULE_ID, "TPR-HOLD-E", $"Hold start failed: {ex.Message}");
                }
            }
        }

        /// <summary>Starts one Hold / Mixed-long action. Returns true when hold-repeat ticks are armed.</summary>
        private bool BeginHoldAction(
            ButtonBindingStore.ActionSpec a,
            bool continuous,
            int repeatMs,
            WidgetInputState state)
        {
            switch (a.Kind)
            {
                // None and Pause have nothing to hold or repeat.
                case ButtonBindingStore.ActionKind.None:
                case ButtonBindingStore.ActionKind.Pause:
                    return false;

                case ButtonBindingStore.ActionKind.Keyboard:
                {
                    string chord = a.KeyboardChord;

                    if (string.IsNullOrWhiteSpace(chord))
                    {
                        return false;
                    }

                    // repeating means a non-continuous hold with a positive interval. The chord is
                    // then bumped on each tick instead of being held down.
                    bool repeating = !continuous && repeatMs > 0;

                    lock (state.Gate)
                    {
                        // If the press ended while StartHold was running, nothing is started. This
                        // keeps a chord from going down after its release has already run.
                        if (!state.IsPressed)
                        {
                            return false;
                        }

                        // HeldChords is the list undone at touch-up, and a chord already in it is
                        // not pressed twice. In repeat mode the chord is recorded without a
                        // key-down, and ReleaseChord still runs for it at touch-up.
                        if (!state.HeldChords.Contains(chord))
                        {
                            if (!repeating)
                            {
                                KeyboardSender.PressChord(chord);   // continuous: holds until the release
                            }

                            state.HeldChords.Add(chord);
                        }

                        // Repeat mode makes its first bump now and returns true so StartHold arms
                        // the timer.
                        if (repeating)
                        {
                            ActionExecutor.BumpHold(a);
                            return true;
                        }
                    }

                    // This path is reached for continuous or zero-interval chords. The key stays
                    // down until release, so ExecuteChainOnly is called instead of Execute, as in
                    // RunResolved's held paths, and no ticks are requested.
                    ActionExecutor.ExecuteChainOnly(a);
                    return false;
                }

                case ButtonBindingStore.ActionKind.VJoyButton:
                    // RunResolved latches the button while the widget is pressed.
                    RunResolved(a, state, pressedCtx: true);
                    // A latched button needs no re-send, so no ticks are requested.
                    return false;

                case ButtonBindingStore.ActionKind.DcsCommand:
                    // Relative DCS commands are executed once here and return true, and
                    // HoldRepeatTick executes them again on every tick. Absolute DCS commands take
                    // the begin/end hold path below.
                    if (a.DcsRelative)
                    {
                        // Relative add/subtract fires once per press.
                        ActionExecutor.Execute(a);
                        return true;
                    }
                    goto case ButtonBindingStore.ActionKind.SimConnect;

                case ButtonBindingStore.ActionKind.SimConnect:
                case ButtonBindingStore.ActionKind.XPlaneCommand:
                case ButtonBindingStore.ActionKind.XPlaneDataRef:
                case ButtonBindingStore.ActionKind.VJoyAxis:
                case ButtonBindingStore.ActionKind.ProgressiveAxis:
                {
                    // HoldBegun is filled under the same lock as the IsPressed check. When the
                    // release takes its snapshot under Gate, it either finds the action and calls
                    // EndHold, or this code sees IsPressed false and never begins.
                    lock (state.Gate)
                    {
                        if (!state.IsPressed)
                        {
                            return false;
                        }

                        state.HoldBegun.Add(a);
                        ActionExecutor.BeginHold(a);
                    }

                    // Axis holds need no repeat ticks; the other kinds are re-sent each tick.
                    return a.Kind != ButtonBindingStore.ActionKind.VJoyAxis
                           && a.Kind != ButtonBindingStore.ActionKind.ProgressiveAxis;
                }

                case ButtonBindingStore.ActionKind.IncrementHcVar:
                case ButtonBindingStore.ActionKind.DecrementHcVar:
                    // Up / Down re-hit the target each tick; they release instantly, no hold state.
                    RunResolved(a, state, pressedCtx: true);
                    return true;

                // Other kinds run once with pressedCtx true and get no repeat ticks.
                default:
                    RunResolved(a, state, pressedCtx: true);
                    return false;
            }
        }

        /// <summary>One hold-repeat tick while the widget is still pressed.</summary>
        private void HoldRepeatTick(
            ButtonBindingStore.ButtonBinding binding,
            bool continuous,
            int repeatMs,
            WidgetInputState state,
            int gen)
        {
            try
            {
                // A quick exit before the conditions are resolved, which happens outside the lock.
                // The same check is repeated afterwards because the press can end in between.
                lock (state.Gate)
                {
                    if (!state.IsPressed || state.PressGeneration != gen)
                    {
                        return;
                    }
                }

                // Conditions are resolved again on every tick, so a branch that changes during the
                // hold changes which actions repeat.
                List<ButtonBindingStore.ActionSpec> actions = ResolveConditional(binding.Hold);

                if (actions is null)
                {
                    return;
                }

                // The sends run inside the lock, so a release snapshot cannot interleave with one
                // tick's sends.
                lock (state.Gate)
                {
                    if (!state.IsPressed || state.PressGeneration != gen)
                    {
                        return;
                    }

                    foreach (var a in actions)
                    {
                        switch (a.Kind)
                        {
                            // SimConnect holds were started with BeginHold, so each tick bumps
                            // that hold instead of executing it again.
                            case ButtonBindingStore.ActionKind.SimConnect:
                                ActionExecutor.BumpHold(a);
                                break;

                            case ButtonBindingStore.ActionKind.DcsCommand:
                            case ButtonBindingStore.ActionKind.XPlaneCommand:
                            case ButtonBindingStore.ActionKind.XPlaneDataRef:
                                ActionExecutor.Execute(a);
                                break;

                            case ButtonBindingStore.ActionKind.Keyboard:
                                // Only repeat-mode chords are bumped. Continuous or zero-interval
                                // chords are already held down and need nothing per tick.
                                if (continuous || repeatMs <= 0)
                                {
                                    continue;
                                }

                                if (string.IsNullOrWhiteSpace(a.KeyboardChord))
                                {
                                    continue;
                                }

                                // A chord that first appears on a later tick, for example after a
                                // conditional branch changes, is recorded so touch-up releases it.
                                if (!state.HeldChords.Contains(a.KeyboardChord))
                                {
                                    state.HeldChords.Add(a.KeyboardChord);
                                }

                                ActionExecutor.BumpHold(a);
                                break;

                            case ButtonBindingStore.ActionKind.IncrementHcVar:
                            case ButtonBindingStore.ActionKind.DecrementHcVar:
                                // Increment / Decrement re-send on every repeat so holding keeps stepping the value.
                                ActionExecutor.Execute(a);
                                break;

                            // Axes, vJoy buttons and other kinds keep their state between ticks
                            // without any send.
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.LogVerbose(MODULE_ID, "TPR-HOLD-E", ex.Message);
            }
        }

        /// <summary>
        /// A slot counts as having an action when it has a single spec, a non-empty sequence or a
        /// non-empty step list. Null and empty lists both count as nothing.
        /// </summary>
        private static bool SlotHasAction(
            ButtonBindingStore.ActionSpec spec,
            List<ButtonBindingStore.SequenceStep> sequence,
            List<ButtonBindingStore.ActionSpec> stepList)
        {
            if (spec is not null)
            {
                return true;
            }

            if (sequence is not null && sequence.Count > 0)
            {
                return true;
            }

            if (stepList is not null && stepList.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>Executes one resolved action - without the pressed-state bookkeeping.</summary>
        private void ExecuteAction(
            ButtonBindingStore.ActionSpec action,
            int actionMode,
            List<ButtonBindingStore.SequenceStep> sequence,
            List<ButtonBindingStore.ActionSpec> stepList,
            ref int stepIndex,
            TouchPanelWidget widget = null,
            ButtonBindingStore.ConditionSpec gate = null,
            Guid panelId = default)
        {
            // Builds a temporary PressSlot and fires it with no widget state and pressedCtx false,
            // so keys and vJoy buttons are sent as one-shot actions and never latched. checkGate
            // keeps its default of true. The ref lets the caller's own counter advance Cycle and
            // Toggle. Without a widget, ToggleFromVariable is ignored.
            FireSlot(new PressSlot(action, actionMode, sequence, stepList, gate, null, null), ref stepIndex, widget, null, false, panelId);
        }

        /// <summary>
        /// Runs a resolved press slot by its mode: a plain action, a sequence, a cycle,
        /// a toggle between on and off sequences, or a toggle driven by a watched variable.
        /// </summary>
        private void FireSlot(
            PressSlot slot,
            ref int stepIndex,
            TouchPanelWidget widget,
            WidgetInputState state,
            bool pressedCtx,
            Guid panelId,
            bool checkGate = true)
        {
            // A Single slot with no action has nothing to do. Non-Single modes go on even with
            // empty lists and then simply do nothing in their case.
            bool hasWork = slot.Single is not null || slot.Mode != TouchPanelRuntime.PressMode.Single;

            if (!hasWork)
            {
                return;
            }

            // The slot guard applies only to non-Single modes. A Single action's own conditions
            // are handled later by ResolveConditional inside RunSpec.
            if (slot.Mode != TouchPanelRuntime.PressMode.Single && checkGate && slot.Gate is not null)
            {
                if (!EvaluateGuardCondition(slot.Gate))
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-GATE", "Guard condition failed, skipping sequence/step");
                    return;
                }
            }

            // ToggleFromVariable always refocuses, whichever step it ends up sending. The other
            // modes refocus only when one of their actions or sequences needs the sim in front.
            if (slot.Mode == TouchPanelRuntime.PressMode.ToggleFromVariable
                || NeedsForeground(slot.Single, slot.Sequence, slot.Steps)
                || (slot.HasToggleSequences && (NeedsForeground(null, slot.ToggleOn, null)
                                                || NeedsForeground(null, slot.ToggleOff, null))))
            {
                // The sim must be focused before the action is sent; refocus immediately.
                RefocusSimNow(panelId);
            }

            switch (slot.Mode)
            {
                case TouchPanelRuntime.PressMode.Sequence:
                    if (slot.Sequence is not null && slot.Sequence.Count > 0)
                    {
                        ActionExecutor.ExecuteSequence(slot.Sequence);
                    }
                    break;

                case TouchPanelRuntime.PressMode.Toggle:
                    // Without on/off sequences a toggle acts as a cycle over Steps. slot.Mode is
                    // still Toggle there, so the StepModeUsed marking in the Cycle case is
                    // skipped.
                    if (!slot.HasToggleSequences)
                    {
                        goto case PressMode.Cycle;
                    }

                    // The double modulo maps any stepIndex, negatives included, to 0 or 1, and the
                    // other value is stored for next time. Example: stepIndex -3 gives (-1 + 2) %
                    // 2 = 1, so ToggleOff runs and stepIndex becomes 0.
                    int toggleTargetIndex = (stepIndex % 2 + 2) % 2;
                    stepIndex = (toggleTargetIndex + 1) % 2;

                    List<ButtonBindingStore.SequenceStep> seq = toggleTargetIndex == 0 ? slot.ToggleOn : slot.ToggleOff;

                    // Index 0 runs ToggleOn and index 1 runs ToggleOff. If the chosen sequence is
                    // empty, the Steps entry at the same index is used instead, if there is one.
                    if (seq is not null && seq.Count > 0)
                    {
                        ActionExecutor.ExecuteSequence(seq);
                    }
                    else if (slot.Steps is not null && toggleTargetIndex < slot.Steps.Count)
                    {
                        ButtonBindingStore.ActionSpec fb = slot.Steps[toggleTargetIndex];

                        if (fb is not null)
                        {
                            RunSpec(fb, state, pressedCtx);
                        }
                    }
                    break;

                case TouchPanelRuntime.PressMode.Cycle:
                    if (slot.Steps is not null && slot.Steps.Count > 0)
                    {
                        // Example: with 3 steps and stepIndex 4, idx = (4 % 3 + 3) % 3 = 1, so
                        // step 1 runs and stepIndex becomes 2. The double modulo keeps idx in
                        // range for negative values too.
                        int n = slot.Steps.Count;
                        int idx = (stepIndex % n + n) % n;
                        stepIndex = (idx + 1) % n;

                        if (slot.Mode == TouchPanelRuntime.PressMode.Cycle && state is not null)
                        {
                            // Unsafe.AreSame compares addresses to find which element of
                            // state.StepIndex the ref points at, and marks that press kind as
                            // using step mode. A ref to any other storage matches nothing and
                            // marks nothing.
                            for (int k = 0; k < state.StepIndex.Length; k++)
                            {
                                if (Unsafe.AreSame(ref state.StepIndex[k], ref stepIndex))
                                {
                                    state.StepModeUsed[k] = true;
                                    break;
                                }
                            }
                        }

                        // The index has already advanced, so the next press moves on to the
                        // following step even if this one fails.
                        RunSpec(slot.Steps[idx], state, pressedCtx);
                    }
                    break;

                case TouchPanelRuntime.PressMode.ToggleFromVariable:
                    // Needs at least two steps and a widget, because the watched variable, its
                    // units and the threshold come from the widget.
                    if (slot.Steps is not null && slot.Steps.Count >= 2 && widget is not null)
                    {
                        double? watchNow = ReadVariableValue(widget.WatchType, widget.WatchVariable, widget.WatchUnits);

                        if (watchNow is not double watchVal)
                        {
                            // No reading: skip rather than fire an action on an unknown state.
                            if (_log is not null)
                            {
                                _log.LogVerbose(
                                    MODULE_ID,
                                    "TPR-TFV-NOVAL",
                                    $"Toggle from variable skipped: no value for {widget.WatchType}:{widget.WatchVariable}");
                            }

                            break;
                        }

                        // A reading equal to the threshold counts as active. Example: with
                        // threshold 0.5, a reading of 1.0 sends Steps[1] and a reading of 0.2
                        // sends Steps[0].
                        bool active = watchVal >= widget.WatchActiveThreshold;
                        // Currently on -> send the OFF action; currently off -> send the ON action.
                        ButtonBindingStore.ActionSpec fire = active ? slot.Steps[1] : slot.Steps[0];

                        if (_log is not null)
                        {
                            _log.LogVerbose(
                                MODULE_ID,
                                "TPR-TFV",
                                $"Toggle from variable: {widget.WatchVariable}={watchVal:F3} -> sending {(active ? "OFF" : "ON")} action");
                        }

                        RunSpec(fire, state, pressedCtx);
                        break;
                    }

                    // This point is also reached when Steps has fewer than two entries. That case
                    // is skipped without a log line.
                    if (widget is null)
                    {
                        _log?.LogVerbose(MODULE_ID, "TPR-TFV-NOWIDGET", "Toggle from variable reached a caller with no widget context; ignored.");
                    }
                    break;

                // Single mode runs the plain action.
                default:
                    RunSpec(slot.Single, state, pressedCtx);
                    break;
            }
        }

        /// <summary>
        /// Executes one step's action. pressedCtx is true when the widget is
        /// currently held down, which turns Keyboard actions with KeyboardHold on and
        /// vJoy buttons into a true hold (held during the press rather than a timed tap).
        /// Conditional branches are resolved first; each resulting action is run in turn.
        /// </summary>
        private void RunSpec(
            ButtonBindingStore.ActionSpec spec,
            WidgetInputState state,
            bool pressedCtx)
        {
            // An unconditional action comes back as a one-element list. A failed guard or a None
            // action comes back as null.
            List<ButtonBindingStore.ActionSpec> resolved = ResolveConditional(spec);

            if (resolved is null)
            {
                return;
            }

            foreach (ButtonBindingStore.ActionSpec one in resolved)
            {
                // Each resolved action is tried on its own, so one failure is logged and the rest
                // still run.
                try
                {
                    RunResolved(one, state, pressedCtx);
                }
                catch (Exception ex)
                {
                    if (_log is not null)
                    {
                        _log.LogVerbose(MODULE_ID, "TPR-ACT-E", $"Action failed: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>Runs one already-resolved (unconditional) action. Handles
        /// press-and-hold tracking and DCS short-pulse auto-release on top of
        /// ActionExecutor.Execute.</summary>
        private void RunResolved(
            ButtonBindingStore.ActionSpec a,
            WidgetInputState state,
            bool pressedCtx)
        {
            // Latching happens only for a call from a pressed widget that has state. Every other
            // call falls through to a plain Execute.
            if (pressedCtx && state is not null)
            {
                // A hold chord is pressed once and recorded in HeldChords, so repeated steps in
                // the same press don't stack key-downs and touch-up releases it once.
                if (a.Kind == ButtonBindingStore.ActionKind.Keyboard
                    && a.KeyboardHold
                    && !string.IsNullOrWhiteSpace(a.KeyboardChord))
                {
                    bool heldOk = false;

                    lock (state.Gate)
                    {
                        // If the press has already ended, heldOk stays false and the action falls
                        // through to Execute as a one-shot, so no key is latched after its release
                        // has run.
                        if (state.IsPressed)
                        {
                            if (!state.HeldChords.Contains(a.KeyboardChord))
                            {
                                KeyboardSender.PressChord(a.KeyboardChord);
                                state.HeldChords.Add(a.KeyboardChord);
                            }

                            heldOk = true;
                        }
                    }

                    if (heldOk)
                    {
                        ActionExecutor.ExecuteChainOnly(a);
                        return;
                    }
                }
                else if (a.Kind == ButtonBindingStore.ActionKind.VJoyButton)
                {
                    // vJoy buttons stay latched while the widget is down and are released on touch-up.
                    bool heldOk = false;

                    lock (state.Gate)
                    {
                        if (state.IsPressed)
                        {
                            bool already = false;
                            // The match is by device and button only, not by latch time, so a
                            // button already latched earlier in this press is not set again.
                            foreach (var h in state.HeldVJoy)
                            {
                                if (h.DeviceId == a.VJoyDeviceId && h.ButtonId == a.VJoyButtonNumber)
                                {
                                    already = true;
                                    break;
                                }
                            }

                            if (!already)
                            {
                                VJoyService.Instance.SetButton(a.VJoyDeviceId, a.VJoyButtonNumber, true);
                                // The latch time is stored so ReleaseHeldVJoy can keep its minimum
                                // pulse length.
                                state.HeldVJoy.Add((a.VJoyDeviceId, a.VJoyButtonNumber, Stopwatch.GetTimestamp()));
                            }
                            heldOk = true;
                        }
                    }

                    if (heldOk)
                    {
                        ActionExecutor.ExecuteChainOnly(a);
                        return;
                    }
                }
            }

            // This is reached for every non-latching case, including a keyboard-hold or vJoy
            // action whose press ended before it could latch.
            ActionExecutor.Execute(a);

            // Pulse DCS commands get a matching release. Relative commands and commands without a
            // name are left alone.
            if (a.Kind == ButtonBindingStore.ActionKind.DcsCommand
                && a.DcsPulse
                && !a.DcsRelative
                && !string.IsNullOrEmpty(a.SimEvent))
            {
                const int holdMs = 150;
                string cmdToRelease = a.SimEvent;
                bool deferred = false;

                // While the widget is still down, the release is queued in PendingDcsRelease and
                // sent by ReleaseHeld at touch-up, and the fixed 150 ms delay does not apply.
                if (pressedCtx && state is not null)
                {
                    lock (state.Gate)
                    {
                        if (state.IsPressed)
                        {
                            state.PendingDcsRelease.Add(cmdToRelease);
                            deferred = true;
                        }
                    }
                }

                // Otherwise the release is sent 150 ms after the Execute call above.
                if (!deferred)
                {
                    // Released on a detached task so quick taps overlap without cancelling each other.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(holdMs);

                        try
                        {
                            // Release failures are swallowed, and the log line is still written.
                            ActionExecutor.TrySendDcsRelease(cmdToRelease);
                        }
                        catch { }

                        if (_log is not null)
                        {
                            _log.LogVerbose(MODULE_ID, "TPR-DCS-REL", $"DCS auto-release: {cmdToRelease}");
                        }
                    });
                }
            }
        }


        /// <summary>Evaluates a conditional / Else chain and returns the actions to fire now.
        /// Returns a one-element list when the action has no conditional branches;
        /// returns null when nothing should fire.</summary>
        private List<ButtonBindingStore.ActionSpec> ResolveConditional(ButtonBindingStore.ActionSpec action)
        {
            if (action is null)
            {
                return null;
            }

            List<ButtonBindingStore.ConditionalAction> ca = action.ConditionalActions;

            // With no branches, the action itself fires unless its Kind is None.
            if (ca is null || ca.Count == 0)
            {
                return action.Kind != ButtonBindingStore.ActionKind.None
                    ? new List<ButtonBindingStore.ActionSpec> { action }
                    : null;
            }

            // Branches that carry only a condition act as a plain gate: all conditions must
            // pass for the action itself to fire.
            bool legacy = true;

            // The flag stays true only when every branch is non-null, has a condition and has no
            // action of its own. The list is non-empty at this point.
            foreach (ButtonBindingStore.ConditionalAction b in ca)
            {
                if (b is null || b.Action is not null || b.Condition is null)
                {
                    legacy = false;
                    break;
                }
            }

            if (legacy)
            {
                // Conditions are checked in order, and the check stops at the first one that
                // fails.
                foreach (ButtonBindingStore.ConditionalAction b in ca)
                {
                    if (!EvaluateGuardCondition(b.Condition))
                    {
                        _log?.LogVerbose(MODULE_ID, "TPR-GUARD", "Guard condition failed, skipping action");
                        return null;
                    }
                }

                return action.Kind != ButtonBindingStore.ActionKind.None
                    ? new List<ButtonBindingStore.ActionSpec> { action }
                    : null;
            }

            // Otherwise the branches are alternatives, chosen by EvaluationMode. FirstMatch also
            // handles any mode this switch does not list.
            switch (action.EvaluationMode)
            {
                // Every passing branch adds its action and every failing branch adds its
                // AltAction, if it has one. A branch without a condition is an Else that always
                // passes. Example: A passes, B fails with alt B2, Else C gives [A, B2, C].
                case ButtonBindingStore.ConditionEvaluationMode.AllMatch:
                {
                    List<ButtonBindingStore.ActionSpec> matched = [];

                    foreach (ButtonBindingStore.ConditionalAction b in ca)
                    {
                        if (b is null)
                        {
                            continue;
                        }

                        bool isElse = b.Condition is null;
                        bool ok = isElse || EvaluateGuardCondition(b.Condition);

                        if (ok)
                        {
                            if (b.Action is not null)
                            {
                                matched.Add(b.Action);
                            }
                        }
                        else if (b.Action?.AltAction is not null)
                        {
                            matched.Add(b.Action.AltAction);
                        }
                    }

                    // If nothing was collected, control leaves the switch and the parent action
                    // decides.
                    if (matched.Count > 0)
                    {
                        return matched;
                    }

                    break;
                }

                case ButtonBindingStore.ConditionEvaluationMode.FirstMatch:
                default:
                {
                    ButtonBindingStore.ActionSpec fallback = null;

                    // Branches are scanned in order. A passing branch with a real action, or a
                    // failing branch with a real AltAction, is returned at once. A passing branch
                    // whose action is a no-op is kept as a fallback, and the scan goes on.
                    foreach (ButtonBindingStore.ConditionalAction b in ca)
                    {
                        if (b is null)
                        {
                            continue;
                        }

                        // The first Else ends the scan, so later branches are never seen. An Else
                        // without an action returns null, so nothing fires, not even the parent
                        // action.
                        if (b.Condition is null)
                        {
                            return b.Action is not null
                                ? new List<ButtonBindingStore.ActionSpec> { b.Action }
                                : null;
                        }

                        if (EvaluateGuardCondition(b.Condition))
                        {
                            ButtonBindingStore.ActionSpec chosen = b.Action;

                            if (chosen is not null && !IsNoOpAction(chosen))
                            {
                                return new List<ButtonBindingStore.ActionSpec> { chosen };
                            }

                            // Only the first passing no-op is kept. Example: branch 1 passes with
                            // a blank keyboard chord and branch 2 passes with a named SimConnect
                            // event, so branch 1 is remembered and branch 2 is returned.
                            if (fallback is null && chosen is not null)
                            {
                                fallback = chosen;
                            }

                            continue;
                        }

                        if (b.Action?.AltAction is not null && !IsNoOpAction(b.Action.AltAction))
                        {
                            return new List<ButtonBindingStore.ActionSpec> { b.Action.AltAction };
                        }
                    }

                    // A passing no-op still takes priority over the parent action when no real
                    // action was found.
                    if (fallback is not null)
                    {
                        return new List<ButtonBindingStore.ActionSpec> { fallback };
                    }

                    break;
                }
            }

            // No branch chose anything, so the action's own Kind decides, and None gives null.
            return action.Kind != ButtonBindingStore.ActionKind.None
                ? new List<ButtonBindingStore.ActionSpec> { action }
                : null;
        }

        private static bool IsNoOpAction(ButtonBindingStore.ActionSpec spec)
        {
            // A null spec, a None kind, or a kind whose required name field is blank counts as a
            // no-op. Page navigation needs a page id or a next/previous flag. Kinds not listed
            // return false.
            if (spec is null)
            {
                return true;
            }

            switch (spec.Kind)
            {
                case ButtonBindingStore.ActionKind.None:
                    return true;
                case ButtonBindingStore.ActionKind.SimConnect:
                case ButtonBindingStore.ActionKind.XPlaneCommand:
                case ButtonBindingStore.ActionKind.XPlaneDataRef:
                    return string.IsNullOrWhiteSpace(spec.SimEvent);
                case ButtonBindingStore.ActionKind.Keyboard:
                    return string.IsNullOrWhiteSpace(spec.KeyboardChord);
                case ButtonBindingStore.ActionKind.SetFlag:
                case ButtonBindingStore.ActionKind.ClearFlag:
                case ButtonBindingStore.ActionKind.ToggleFlag:
                    return string.IsNullOrWhiteSpace(spec.FlagName);
                case ButtonBindingStore.ActionKind.StreamDeckPageNav:
                    return spec.PageId is null && !spec.IsNextPage && !spec.IsPreviousPage;
                default:
                    return false;
            }
        }

        /// <summary>Captures and clears the press state under the lock.</summary>
        private static HeldSnapshot TakeHeldLocked(WidgetInputState s)
        {
            // IsPressed is cleared first, in the same locked section, so every later IsPressed
            // check under Gate in this file sees the press as over.
            s.IsPressed = false;
            s.StopPressTimers();

            // Each list is copied and then cleared, so the snapshot owns the items and a second
            // release finds nothing left to undo.
            HeldSnapshot snap = new HeldSnapshot();

            snap.Chords.AddRange(s.HeldChords);
            s.HeldChords.Clear();

            snap.VJoy.AddRange(s.HeldVJoy);
            s.HeldVJoy.Clear();

            snap.Dcs.AddRange(s.PendingDcsRelease);
            s.PendingDcsRelease.Clear();

            snap.HoldBegun.AddRange(s.HoldBegun);
            s.HoldBegun.Clear();

            return snap;
        }

        /// <summary>Releases hold actions first, then chords, vJoy buttons and pending DCS releases.</summary>
        private void ReleaseHeld(HeldSnapshot snap)
        {
            // Each item is released inside its own try, so one failure does not leave the other
            // items latched.
            foreach (ButtonBindingStore.ActionSpec a in snap.HoldBegun)
            {
                try
                {
                    ActionExecutor.EndHold(a);
                }
                catch (Exception ex)
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-HOLD-END-E", ex.Message);
                }
            }

            foreach (string chord in snap.Chords)
            {
                try
                {
                    KeyboardSender.ReleaseChord(chord);
                }
                catch (Exception ex)
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-KEY-REL-E", ex.Message);
                }
            }

            // vJoy releases handle their own errors and may finish after this method returns.
            foreach ((uint DeviceId, uint ButtonId, long LatchedAt) held in snap.VJoy)
            {
                ReleaseHeldVJoy(held);
            }

            // These are the pulse DCS releases that RunResolved deferred while the widget was
            // held.
            foreach (string command in snap.Dcs)
            {
                try
                {
                    ActionExecutor.TrySendDcsRelease(command);

                    if (_log is not null)
                    {
                        _log.LogVerbose(MODULE_ID, "TPR-DCS-REL", $"DCS release on touch up: {command}");
                    }
                }
                catch (Exception ex)
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-DCS-REL-E", ex.Message);
                }
            }
        }

        /// <summary>Releases one held vJoy button, keeping it pressed at least 80 ms
        /// after it was latched. Fire-and-forget when the minimum has not yet passed.</summary>
        private static void ReleaseHeldVJoy((uint DeviceId, uint ButtonId, long LatchedAt) held)
        {
            const double minPulseMs = 80d;

            // Example: a button latched 30 ms ago waits ceil(80 - 30) = 50 ms before it is
            // released. At 80 ms or more it is released at once.
            double elapsedMs = TicksToMs(Stopwatch.GetTimestamp() - held.LatchedAt);

            if (elapsedMs >= minPulseMs)
            {
                try { VJoyService.Instance.SetButton(held.DeviceId, held.ButtonId, false); }
                catch { }

                return;
            }

            int wait = (int)Math.Ceiling(minPulseMs - elapsedMs);

            // The delayed release is not awaited, so the caller goes on at once. The continuation
            // swallows errors just as the immediate path does.
            Task.Delay(wait).ContinueWith(_ =>
            {
                try { VJoyService.Instance.SetButton(held.DeviceId, held.ButtonId, false); }
                catch { }
            });
        }
    }
}
