/*
 * Runs the actions bound to injected button presses, reading each slot's settings from the binding
 * by reflection on property names built from a slot prefix. Short presses go through
 * FireInjectedShortCore, while Long, DoubleTap, Release and Hold go through FireInjectedSlot,
 * which may clear step counters after a successful fire. Both share _injectedStepIndex to keep
 * step positions and toggle phases between presses. Short uses the key "device|button" and other
 * slots use "device|button|prefix". Hold output is recorded in _injectedHoldSpec so
 * RepeatInjectedHold and EndInjectedHold can bump or end it, and ReleaseInjectedOutputs tears down
 * everything for a key under a per-key lock.
 */
using System;
using System.Collections.Concurrent;
using System.Timers;
using System.Windows;
using WinInput = System.Windows.Input;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using static HangarControl.Diagnostics.Services.HcLog;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;

namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime
    {
        /// <summary>
        /// Any Short ActionMode other than 0 must pass ShortGate first.
        /// Short = ActionMode 1: fires ShortSequence.
        /// Short = ActionMode 2: fires ShortStep[step index], advances the step index.
        /// Short = ActionMode 3: alternates ShortToggleOnSeq / ShortToggleOffSeq per press.
        /// Otherwise falls back to the legacy Sequence / Step, then to the single Short action.
        /// </summary>
        private bool FireInjectedShortCore(
            ButtonBindingStore.ButtonBinding binding, Type bt,
            Guid deviceId, int buttonIndex)
        {
            // A missing property or a non-int value yields null, which becomes mode 0, so the gate
            // is skipped and only the legacy Sequence, Step and single Short paths can fire.
            var injectedShortMode =
                bt.GetProperty("ShortActionMode")?.GetValue(binding) as int?;
            int shortMode = injectedShortMode ?? 0;

            // Mode 0 bindings fire without consulting ShortGate, and a failing gate is the one
            // case besides "nothing configured" that returns false.
            if (shortMode != 0)
            {
                if (!PassesGate(binding.ShortGate, deviceId,
                        $"Device {deviceId:D} button {buttonIndex} Short"))
                    return false;
            }

            if (shortMode == 1)
            {
                var seq = bt.GetProperty("ShortSequence")
                            ?.GetValue(binding)
                            as System.Collections.Generic.List<ButtonBindingStore.SequenceStep>;
                // An empty mode-1 sequence falls through: since 1 is below 2 the ShortStep branch
                // is skipped and the legacy lists or the single Short action are tried instead.
                if (seq != null && seq.Count > 0)
                {
                    Trace(MODULE_ID, $"[GIR-INJECT] Firing ShortSequence ({seq.Count} steps) for device {deviceId:D} button {buttonIndex}");
                    FireInjectedSequence(seq, $"{deviceId:D}|{buttonIndex}|Short");
                    return true;
                }
            }

            if (shortMode == 3)
            {
                var onSeq = bt.GetProperty("ShortToggleOnSeq")
                    ?.GetValue(binding)
                    as System.Collections.Generic.List<ButtonBindingStore.SequenceStep>;
                var offSeq = bt.GetProperty("ShortToggleOffSeq")
                    ?.GetValue(binding)
                    as System.Collections.Generic.List<ButtonBindingStore.SequenceStep>;

                // With both toggle lists empty, mode 3 falls through to the step branch below,
                // because 3 satisfies shortMode >= 2.
                if ((onSeq != null && onSeq.Count > 0) ||
                    (offSeq != null && offSeq.Count > 0))
                {
                    // Toggle phase and step index share one counter under the same key, so a value
                    // stored while in step mode is reused here as a phase.
                    string sKey = $"{deviceId:D}|{buttonIndex}";
                    if (!_injectedStepIndex.TryGetValue(sKey, out int phase)) phase = 0;
                    // Taking phase % 2 copes with a leftover step index, e.g. a stored 3 gives
                    // active 1 and selects the OFF side.
                    int active = phase % 2;
                    var seq = active == 0 ? onSeq : offSeq;

                    if (seq != null && seq.Count > 0)
                    {
                        Trace(MODULE_ID, $"[GIR-INJECT] Toggle {(active == 0 ? "ON" : "OFF")} sequence ({seq.Count} steps) for device {deviceId:D} button {buttonIndex}");

                        // The phase only advances when FireInjectedSequence reports success, so a
                        // refused sequence retries the same side on the next press.
                        if (FireInjectedSequence(seq, $"{deviceId:D}|{buttonIndex}|Short"))
                            _injectedStepIndex[sKey] = (phase + 1) % 2;
                    }
                    else
                    {
                        // When the current side has no sequence, the phase advances
                        // unconditionally and ShortStep[0] or ShortStep[1] stands in as the ON or
                        // OFF action.
                        _injectedStepIndex[sKey] = (phase + 1) % 2;
                        var shortSteps = bt.GetProperty("ShortStep")
                                     ?.GetValue(binding)
                                     as System.Collections.Generic.List<ButtonBindingStore.ActionSpec>;
                        // A ShortStep list with one entry gives an ON fallback but no OFF
                        // fallback, since active 1 fails the bounds check.
                        if (shortSteps != null && active < shortSteps.Count && shortSteps[active] != null)
                        {
                            Trace(MODULE_ID, $"[GIR-INJECT] Toggle {(active == 0 ? "ON" : "OFF")} single action fallback");
                            var resolvedFallback = ResolveInjectedConditional(
                                shortSteps[active], deviceId,
                                $"{deviceId:D}|{buttonIndex}");
                            if (resolvedFallback != null)
                            {
                                ActionExecutor.Execute(resolvedFallback);
                                TrackInjectedDcsPulse($"{deviceId:D}|{buttonIndex}", resolvedFallback);
                            }
                        }
                    }
                    // Returns true even when neither a sequence nor a fallback action ran, so
                    // later Short paths are never tried for a configured toggle.
                    return true;
                }
            }

            // Reached by mode 2, by mode 3 with empty toggle lists, and by any higher mode.
            if (shortMode >= 2)
            {
                var stepList = bt.GetProperty("ShortStep")
                           ?.GetValue(binding)
                           as System.Collections.Generic.List<ButtonBindingStore.ActionSpec>;
                if (stepList != null && stepList.Count > 0)
                {
                    string sKey = $"{deviceId:D}|{buttonIndex}";
                    if (!_injectedStepIndex.TryGetValue(sKey, out int cur)) cur = 0;
                    // The modulo keeps a stale counter in range, e.g. a stored 5 with 3 entries
                    // selects index 2 and stores 0 for the next press.
                    cur = cur % stepList.Count;
                    var stepped = stepList[cur];
                    // The counter wraps so a 3-entry list cycles 0, 1, 2, 0 across presses.
                    _injectedStepIndex[sKey] = (cur + 1) % stepList.Count;
                    _injectedStepModeKeys[sKey] = 0;

                    Trace(MODULE_ID, $"[GIR-INJECT] Step {cur + 1}/{stepList.Count}: {stepped?.Kind} {stepped?.SimEvent ?? stepped?.KeyboardChord}");

                    // A null result means AllMatch already ran its matches inside the resolver, or
                    // nothing applies; the press still counts as handled.
                    var resolved = ResolveInjectedConditional(stepped, deviceId, $"{deviceId:D}|{buttonIndex}");
                    if (resolved != null) { ActionExecutor.Execute(resolved); TrackInjectedDcsPulse($"{deviceId:D}|{buttonIndex}", resolved); }
                    return true;
                }
            }

            // Legacy lists are reached when the mode is 0 or the mode's own list is empty, so with
            // mode 0 they fire without any gate check.
            var legacySeq = bt.GetProperty("Sequence")
                             ?.GetValue(binding)
                             as System.Collections.Generic.List<ButtonBindingStore.SequenceStep>;
            if (legacySeq != null && legacySeq.Count > 0)
            {
                Trace(MODULE_ID, $"[GIR-INJECT] Firing legacy Sequence ({legacySeq.Count} steps) for device {deviceId:D} button {buttonIndex}");
                FireInjectedSequence(legacySeq, $"{deviceId:D}|{buttonIndex}|Short");
                return true;
            }

            var legacyStepList = bt.GetProperty("Step")
                                ?.GetValue(binding)
                                as System.Collections.Generic.List<ButtonBindingStore.ActionSpec>;
            if (legacyStepList != null && legacyStepList.Count > 0)
            {
                // Legacy Step uses the same counter key as ShortStep, so switching between them
                // continues from the stored position.
                string sKey = $"{deviceId:D}|{buttonIndex}";
                if (!_injectedStepIndex.TryGetValue(sKey, out int cur)) cur = 0;
                cur = cur % legacyStepList.Count;
                var stepped = legacyStepList[cur];
                _injectedStepIndex[sKey] = (cur + 1) % legacyStepList.Count;
                _injectedStepModeKeys[sKey] = 0;
                Trace(MODULE_ID, $"[GIR-INJECT] Legacy Step {cur + 1}/{legacyStepList.Count}: {stepped?.Kind} {stepped?.SimEvent ?? stepped?.KeyboardChord}");
                var legacyResolved = ResolveInjectedConditional(stepped, deviceId, $"{deviceId:D}|{buttonIndex}");
                if (legacyResolved != null) { ActionExecutor.Execute(legacyResolved); TrackInjectedDcsPulse($"{deviceId:D}|{buttonIndex}", legacyResolved); }
                return true;
            }

            // Last resort after every mode and legacy list came up empty.
            var injectedShort =
                bt.GetProperty("Short")
                  ?.GetValue(binding)
                  as ButtonBindingStore.ActionSpec;

            if (injectedShort == null)
            {
                Trace(MODULE_ID, $"[GIR-INJECT] No Short action for device {deviceId:D} button {buttonIndex}");
                return false;
            }

            Trace(MODULE_ID, $"[GIR-INJECT] Executing: device {deviceId:D} button {buttonIndex}: {injectedShort.Kind} {injectedShort.SimEvent ?? injectedShort.KeyboardChord}");

            Trace(MODULE_ID, $"[VOICE-DBG] GIR.FireInjectedShort single action button={buttonIndex} kind={injectedShort.Kind} event={injectedShort.SimEvent} data={injectedShort.SimData?.ToString() ?? "null"} thread={Environment.CurrentManagedThreadId}");

            ExecuteInjectedAction(injectedShort, $"{deviceId:D}|{buttonIndex}", deviceId);
            return true;
        }

        /// <summary>
        /// Slot engine for Long / DoubleTap / Release / Hold.
        /// Returns early if PassesGate fails — slot cannot fire this press.
        /// ResetStep clears all step counters at the end of every successful fire.
        /// </summary>
        private void FireInjectedSlot(
            ButtonBindingStore.ButtonBinding binding, Type bt,
            Guid deviceId, int buttonIndex, string prefix)
        {
            // ResetStep is read only after the core reports a fire, so gate failures and empty
            // slots leave counters untouched.
            if (FireInjectedSlotCore(binding, bt, deviceId, buttonIndex, prefix))
            {
                // The reset also removes the counter the slot just advanced, so a Step slot with
                // ResetStep set always fires its first entry.
                bool doReset = (bt.GetProperty(prefix + "ResetStep")?.GetValue(binding) as bool?) ?? false;
                if (doReset) ResetInjectedSteps(deviceId, buttonIndex);
            }
        }

        private bool FireInjectedSlotCore(
            ButtonBindingStore.ButtonBinding binding, Type bt,
            Guid deviceId, int buttonIndex, string prefix)
        {
            // A missing or non-int property gives mode 0, which skips the gate and goes straight
            // to the single action named by the prefix.
            int slotMode = (bt.GetProperty(prefix + "ActionMode")?.GetValue(binding) as int?) ?? 0;
            // Including the prefix gives each slot its own counter, independent of the Short
            // counter and of the other slots.
            string slotKey = $"{deviceId:D}|{buttonIndex}|{prefix}";

            // Hold slots never check a gate here, and mode 0 slots of any kind are ungated.
            if (slotMode != 0 && prefix != "Hold")
            {
                var gate = bt.GetProperty(prefix + "Gate")
                             ?.GetValue(binding)
                             as ButtonBindingStore.ConditionSpec;
                if (!PassesGate(gate, deviceId,
                        $"Device {deviceId:D} button {buttonIndex} {prefix}"))
                    return false;
            }

            if (slotMode == 1)
            {
                var seq = bt.GetProperty(prefix + "Sequence")
                            ?.GetValue(binding)
                            as System.Collections.Generic.List<ButtonBindingStore.SequenceStep>;
                // As with Short, an empty mode-1 sequence skips the step branch (1 < 2) and ends
                // at the single action.
                if (seq != null && seq.Count > 0)
                {
                    FireInjectedSequence(seq, slotKey);
                    return true;
                }
            }

            if (slotMode == 3)
            {
                var onSeq = bt.GetProperty(prefix + "ToggleOnSeq")
                    ?.GetValue(binding)
                    as System.Collections.Generic.List<ButtonBindingStore.SequenceStep>;
                var offSeq = bt.GetProperty(prefix + "ToggleOffSeq")
                    ?.GetValue(binding)
                    as System.Collections.Generic.List<ButtonBindingStore.SequenceStep>;

                if ((onSeq != null && onSeq.Count > 0) ||
                    (offSeq != null && offSeq.Count > 0))
                {
                    // The phase defaults to 0, so the first press of a fresh or reset slot plays
                    // the ON sequence.
                    if (!_injectedStepIndex.TryGetValue(slotKey, out int phase)) phase = 0;
                    var seq = phase % 2 == 0 ? onSeq : offSeq;

                    if (seq != null && seq.Count > 0)
                    {
                        if (FireInjectedSequence(seq, slotKey))
                            _injectedStepIndex[slotKey] = (phase + 1) % 2;
                    }
                    else
                    {
                        // An empty side flips the phase with no fallback action, unlike Short,
                        // which falls back to ShortStep.
                        _injectedStepIndex[slotKey] = (phase + 1) % 2;
                    }
                    return true;
                }
            }

            if (slotMode >= 2)
            {
                var stepList = bt.GetProperty(prefix + "Step")
                           ?.GetValue(binding)
                           as System.Collections.Generic.List<ButtonBindingStore.ActionSpec>;
                if (stepList != null && stepList.Count > 0)
                {
                    if (!_injectedStepIndex.TryGetValue(slotKey, out int cur)) cur = 0;
                    cur = cur % stepList.Count;
                    var stepped = stepList[cur];
                    _injectedStepIndex[slotKey] = (cur + 1) % stepList.Count;
                    _injectedStepModeKeys[slotKey] = 0;

                    // A null entry still advances the counter and reports a fire, so the next
                    // press moves on to the following entry.
                    if (stepped != null)
                        ExecuteInjectedAction(stepped, $"{deviceId:D}|{buttonIndex}", deviceId);
                    return true;
                }
            }

            // The bare prefix names the single-action property, for example "Long" or "Release".
            var single = bt.GetProperty(prefix)
                           ?.GetValue(binding)
                           as ButtonBindingStore.ActionSpec;
            // Returning false here also keeps FireInjectedSlot from applying ResetStep.
            if (single == null)
                return false;

            ExecuteInjectedAction(single, $"{deviceId:D}|{buttonIndex}", deviceId);
            return true;
        }

        /// <summary>
        /// Reports whether any of the slot's four list properties holds entries, without looking at
        /// the slot's ActionMode.
        /// </summary>
        private static bool SlotHasSequence(
            ButtonBindingStore.ButtonBinding binding, Type bt, string prefix)
        {
            // Casting to ICollection accepts any list type; a missing property or null list yields
            // a null Count, and the lifted comparison with 0 is then false.
            bool Any(string p) =>
                (bt.GetProperty(p)?.GetValue(binding) as System.Collections.ICollection)?.Count > 0;

            return Any(prefix + "Sequence")
                || Any(prefix + "ToggleOnSeq")
                || Any(prefix + "ToggleOffSeq")
                || Any(prefix + "Step");
        }

        /// <summary>
        /// Resets per-button step counters for Short, Long, Double Tap, Release, Hold.
        /// </summary>
        private void ResetInjectedSteps(Guid deviceId, int buttonIndex)
        {
            // The Short counter sits under the bare key and each slot under a suffixed key;
            // removing them makes the next press start at index 0 or the ON phase.
            // _injectedStepModeKeys is left as is.
            string baseKey = $"{deviceId:D}|{buttonIndex}";
            _injectedStepIndex.TryRemove(baseKey, out _);

            foreach (var slot in new[] { "Long", "DoubleTap", "Release", "Hold" })
                _injectedStepIndex.TryRemove($"{baseKey}|{slot}", out _);
        }

        /// <summary>
        /// One lock object per key, created on first use and kept; ConcurrentDictionary.GetOrAdd
        /// hands every caller the same stored object even if the factory runs twice.
        /// </summary>
        private object InjectedKeyLock(string injKey)
            => _injectedKeyLocks.GetOrAdd(injKey, _ => new object());

        /// <summary>
        /// Starts hold output for a key and returns true only when the caller should keep repeating
        /// the hold, which is the bumped keyboard case or a repeatable spec.
        /// </summary>
        private bool BeginInjectedHold(
            ButtonBindingStore.ButtonBinding binding,
            Type bt,
            Guid deviceId,
            int buttonIndex,
            string injKey,
            bool holdContinuous)
        {
            // Ends any hold already active on this key first, so a chord or hold from an earlier
            // press is not left running.
            EndInjectedHold(injKey);

            // A non-zero HoldActionMode hands off to the slot engine, which fires once; returning
            // false means no repeat.
            if (binding.HoldActionMode != 0)
            {
                FireInjectedSlot(binding, bt, deviceId, buttonIndex, "Hold");
                return false;
            }

            var action = binding.Hold;
            if (action == null)
                return false;

            // Null here covers both "nothing to run" and AllMatch having already executed its
            // actions, so no hold is recorded.
            var resolved = ResolveInjectedConditional(action, deviceId, injKey);
            if (resolved == null)
                return false;

            // This path bypasses FireInjectedSlot, so ResetStep is applied here, before the action
            // runs.
            if (binding.HoldResetStep)
                ResetInjectedSteps(deviceId, buttonIndex);

            // vJoy and mouse actions run once and are not stored in _injectedHoldSpec, so
            // EndInjectedHold does nothing for them.
            if (resolved.Kind == ButtonBindingStore.ActionKind.VJoyButton ||
                resolved.Kind == ButtonBindingStore.ActionKind.Mouse)
            {
                ExecuteResolvedInjectedAction(resolved, injKey);
                return false;
            }

            // A keyboard spec with a blank chord skips this branch and is handled by BeginHold
            // below.
            if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard &&
                !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
            {
                // Stored before pressing so EndInjectedHold can release the chord whether it was
                // held down or bumped.
                _injectedHoldSpec[injKey] = resolved;
                // Continuous mode keeps the chord pressed until EndInjectedHold releases it, so no
                // repeats are requested.
                if (holdContinuous)
                {
                    KeyboardSender.PressChord(resolved.KeyboardChord);
                    ActionExecutor.ExecuteChainOnly(resolved);
                    return false;
                }
                ActionExecutor.BumpHold(resolved);
                return true;
            }

            // Every other kind starts an executor hold and repeats only if the executor says the
            // spec is repeatable.
            ActionExecutor.BeginHold(resolved);
            _injectedHoldSpec[injKey] = resolved;
            return ActionExecutor.IsHoldRepeatable(resolved);
        }

        private void RepeatInjectedHold(string injKey)
        {
            // Does nothing once EndInjectedHold has removed the spec, so a late repeat cannot
            // restart output.
            if (_injectedHoldSpec.TryGetValue(injKey, out var spec))
                ActionExecutor.BumpHold(spec);
        }

        private void EndInjectedHold(string injKey)
        {
            // TryRemove makes ending idempotent: a second call for the same key finds nothing and
            // returns.
            if (!_injectedHoldSpec.TryRemove(injKey, out var prev))
                return;

            try
            {
                // Keyboard holds end by releasing the chord, covering both the continuous press
                // and the bumped case.
                if (prev.Kind == ButtonBindingStore.ActionKind.Keyboard)
                {
                    KeyboardSender.ReleaseChord(prev.KeyboardChord);
                    return;
                }

                // The second argument is true for every non-DCS kind, and for DCS commands only
                // when DcsPulse is set.
                ActionExecutor.EndHold(
                    prev,
                    prev.Kind != ButtonBindingStore.ActionKind.DcsCommand || prev.DcsPulse);
            }
            catch (Exception ex)
            {
                // Errors are only traced; the spec has already been removed, so the hold counts as
                // ended anyway.
                Trace(MODULE_ID, $"[GIR-INJECT] End hold error: {ex.Message}");
            }
        }

        /// <summary>
        /// Undoes all output for a key under its lock: clears the press flag, stops both timers,
        /// ends the hold, then sends a pending DCS release, releases vJoy and releases any held
        /// chord.
        /// </summary>
        private void ReleaseInjectedOutputs(string injKey)
        {
            lock (InjectedKeyLock(injKey))
            {
                _injectedPressState[injKey] = false;

                // Removing the timer from the dictionary before stopping it means each timer is
                // stopped and disposed at most once; errors from a timer already disposed are
                // ignored.
                if (_injectedHoldTimers.TryRemove(injKey, out var holdTimer))
                {
                    try { holdTimer.Stop(); holdTimer.Dispose(); } catch { }
                }

                if (_injectedLongTimers.TryRemove(injKey, out var longTimer))
                {
                    try { longTimer.Stop(); longTimer.Dispose(); } catch { }
                }

                EndInjectedHold(injKey);

                // DCS pulse release on button release
                if (_injectedPendingDcsRelease.TryRemove(injKey, out var dcsCode))
                {
                    try
                    {
                        Trace(MODULE_ID, $"[GIR-INJECT] DCS pulse release: {dcsCode}");
                        ActionExecutor.TrySendDcsRelease(dcsCode);
                    }
                    catch (Exception ex)
                    {
                        Trace(MODULE_ID, $"[GIR-INJECT] DCS pulse release error: {ex.Message}");
                    }
                }

                ReleaseInjectedVJoy(injKey);

                if (_injectedHeldChord.TryRemove(injKey, out var chord))
                {
                    try { KeyboardSender.ReleaseChord(chord); }
                    catch (Exception ex)
                    {
                        Trace(MODULE_ID, $"[GIR-INJECT] Held key release error: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the action the caller should execute, or null when there is nothing to run or
        /// AllMatch has already executed its matches itself.
        /// </summary>
        private HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec? ResolveInjectedConditional(
            HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec? action,
            Guid deviceId,
            string injKey)
        {
            if (action == null)
                return null;

            if (action.ConditionalActions == null || action.ConditionalActions.Count == 0)
                return action;

            Trace(MODULE_ID, $"[GIR-INJECT-COND] Evaluating {action.ConditionalActions.Count} condition(s) in {action.EvaluationMode} mode");

            // AllMatch gathers the action of every entry whose condition is absent or passes, plus
            // the AltAction of every failing entry, and runs them all here in order.
            if (action.EvaluationMode == ButtonBindingStore.ConditionEvaluationMode.AllMatch)
            {
                var matchedActions = new System.Collections.Generic.List<ButtonBindingStore.ActionSpec>();

                foreach (var ca in action.ConditionalActions)
                {
                    if (ca is null)
                        continue;

                    if (ca.Condition == null)
                    {
                        if (ca.Action is not null)
                            matchedActions.Add(ca.Action);
                        continue;
                    }

                    bool passed = EvaluateInjectedCondition(ca.Condition, deviceId);
                    if (passed)
                    {
                        if (ca.Action is not null)
                            matchedActions.Add(ca.Action);
                    }
                    else
                    {
                        if (ca.Action?.AltAction is not null)
                            matchedActions.Add(ca.Action.AltAction);
                    }
                }

                // If nothing was gathered, control falls through to the base action check at the
                // end.
                if (matchedActions.Count > 0)
                {
                    Trace(MODULE_ID, $"[GIR-INJECT-COND] AllMatch: executing {matchedActions.Count} action(s)");

                    foreach (var matched in matchedActions)
                        ExecuteResolvedInjectedAction(matched, injKey);

                    return null;
                }
            }
            else
            {
                // Holds the first passing action that was itself a no-op, used only when no other
                // entry yields a real action.
                ButtonBindingStore.ActionSpec? firstNonNoOpFallback = null;

                foreach (var ca in action.ConditionalActions)
                {
                    if (ca is null)
                        continue;

                    if (ca.Condition == null)
                    {
                        Trace(MODULE_ID, "[GIR-INJECT-COND] ELSE clause matched");
                        // An unconditional entry ends evaluation at once, even when its action is
                        // null; entries after it are never evaluated.
                        return ca.Action;
                    }

                    bool result = EvaluateInjectedCondition(ca.Condition, deviceId);
                    Trace(MODULE_ID, $"[GIR-INJECT-COND] Condition {(result ? "PASSED" : "FAILED")}");

                    if (result)
                    {
                        var matched = ca.Action;
                        if (!IsNoOpInjectedAction(matched))
                            return matched;

                        if (firstNonNoOpFallback is null && matched is not null)
                            firstNonNoOpFallback = matched;
                    }
                    else
                    {
                        // A failing condition can still win through its AltAction. For entries [A
                        // passes with a no-op, B fails with real AltAction X], X is returned and A
                        // is kept only as a spare.
                        if (ca.Action?.AltAction is not null && !IsNoOpInjectedAction(ca.Action!.AltAction))
                            return ca.Action.AltAction;
                    }
                }

                if (firstNonNoOpFallback is not null)
                    return firstNonNoOpFallback;
            }

            // Reached with no conditional match: a base action of kind None yields null, and any
            // other base action is returned.
            if (action.Kind == ButtonBindingStore.ActionKind.None)
                return null;

            return action;
        }

        /// <summary>
        /// Treats null, kind None, kinds whose required field (SimEvent, KeyboardChord or FlagName)
        /// is blank, and page navigation with no target as no-ops; all other kinds count as real
        /// actions.
        /// </summary>
        private static bool IsNoOpInjectedAction(ButtonBindingStore.ActionSpec? spec)
        {
            if (spec is null)
                return true;

            if (spec.Kind == ButtonBindingStore.ActionKind.None)
                return true;

            return spec.Kind switch
            {
                ButtonBindingStore.ActionKind.SimConnect => string.IsNullOrWhiteSpace(spec.SimEvent),
                ButtonBindingStore.ActionKind.XPlaneCommand => string.IsNullOrWhiteSpace(spec.SimEvent),
                ButtonBindingStore.ActionKind.XPlaneDataRef => string.IsNullOrWhiteSpace(spec.SimEvent),
                ButtonBindingStore.ActionKind.Keyboard => string.IsNullOrWhiteSpace(spec.KeyboardChord),
                ButtonBindingStore.ActionKind.SetFlag => string.IsNullOrWhiteSpace(spec.FlagName),
                ButtonBindingStore.ActionKind.ClearFlag => string.IsNullOrWhiteSpace(spec.FlagName),
                ButtonBindingStore.ActionKind.ToggleFlag => string.IsNullOrWhiteSpace(spec.FlagName),
                ButtonBindingStore.ActionKind.StreamDeckPageNav => spec.PageId == null && !spec.IsNextPage && !spec.IsPreviousPage,
                _ => false
            };
        }
    }
}
