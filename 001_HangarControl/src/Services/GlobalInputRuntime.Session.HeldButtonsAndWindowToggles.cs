/*
 * Runs the per-button logic of one device session: on each poll while a button is down it fires
 * long-press window toggles, long-press actions (single, sequence, step or toggle sequence),
 * deferred hold starts, hold-sequence steps and timed hold repeats. Per-button state lives in
 * arrays indexed by the button number i, chiefly _pressStart, _longFired, _shotLongGen compared
 * with _edgeGen, and _nextRepeatTicks. Window toggles are looked up in the owner's
 * _windowToggleBindings under keys of the form "device|button|mode": modes 0, 2 and 3 are handled
 * on press and release edges, and mode 1 is handled as a long press while held. NormalizeAction
 * returns null for any spec that has nothing to dispatch.
 */
using System;
using System.Diagnostics;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        // ── Per-device active session ───────────────────────────────────────

        private sealed partial class Session : IDisposable
        {
            /// <summary>
            /// Does nothing unless the button is down. Elapsed time is (nowTicks - _pressStart[i])
            /// * 1000 / Stopwatch.Frequency, so with a 10,000,000 Hz clock, 5,000,000 ticks is 500
            /// ms.
            /// </summary>
            private void HandleHeldButton(int i, bool now, long nowTicks, Guid activeProfileId)
            {
                if (!now) return;

                // ── Long-press window toggles (run before the action-binding guard) ──
                if (!_longFired[i] && _pressStart[i] != 0 &&
                    (nowTicks - _pressStart[i]) * 1000.0 / Stopwatch.Frequency >= LongPressMs &&
                    _shotLongGen[i] != _edgeGen[i])
                {
                    // A long-press window toggle consumes the press: no further handling.
                    var longBtnKey = $"{_deviceId}|{i}|1";
                    // Key suffix 1 selects long-press window toggles. This check uses the global
                    // LongPressMs rather than the binding's LongPressMinMs, and a match returns
                    // before any control binding is compiled or run.
                    if (_owner._windowToggleBindings.TryGetValue(longBtnKey, out var longToggles))
                    {
                        // Each toggle is tried on its own, so an exception is traced and the
                        // remaining windows are still toggled.
                        foreach (var (hostId, targetId, windowId) in longToggles)
                        {
                            try { WindowPositionManager.Instance.ToggleWindow(hostId, targetId, windowId); }
                            catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[GIR] WindowToggle (long) error: {ex.Message}"); }
                        }
                        // Setting _longFired and copying _edgeGen into _shotLongGen stops the same
                        // press from firing again until _edgeGen changes.
                        _longFired[i] = true;
                        _shotLongGen[i] = _edgeGen[i];
                        return;
                    }
                }

                // Re-compile binding if it changed (reference comparison catches all changes)
                if (_lastBindingRef[i] != ResolveStoredBinding(i))
                    RecompileBinding(i, activeProfileId);

                // Read after the possible recompile so the compiled binding matches the stored
                // one.
                var cb = _compiledBindings[i];
                if (cb == null) return;  // no action bound to this button

                // Deferred hold start: fire once its delay has elapsed.
                if (_holdPendingTicks[i] != 0 && nowTicks >= _holdPendingTicks[i])
                {
                    // Clearing the pending tick makes the deferred hold start fire once, and
                    // suppressing the short press keeps the release from also firing the short
                    // action.
                    _holdPendingTicks[i]         = 0;
                    _suppressShortOnRelease[i]  = true;
                    StartHold(i, cb, nowTicks, hasHoldAction: true);
                }

                // DIAG: Hold state
                if (_logVerboseDebug && _pressStart[i] != 0)
                {
                    // Diagnostic only; it repeats the elapsed-time formula and changes no state.
                    double held = (nowTicks - _pressStart[i]) * 1000.0 / Stopwatch.Frequency;
                    HcLog.Trace(MODULE_ID, $"[DIAG] Button {i}: held={held:F0}ms, Hold={cb.Hold != null}, Long={cb.Long != null}, HoldRepeatMs={cb.HoldRepeatMs}, nextRepeat={nowTicks >= _nextRepeatTicks[i]}, _nextRepeatTicks={_nextRepeatTicks[i]:X}");
                }

                if (!_longFired[i] && _pressStart[i] != 0)
                {
                    double heldMs = (nowTicks - _pressStart[i]) * 1000.0 / Stopwatch.Frequency;
                    // A positive LongPressMinMs on the binding overrides the global threshold;
                    // with LongPressMinMs 0 and LongPressMs 500, a press counts as long at 500 ms.
                    int longThreshold = cb.LongPressMinMs > 0 ? cb.LongPressMinMs : LongPressMs;
                    if (heldMs >= longThreshold && _shotLongGen[i] != _edgeGen[i])
                    {
                        // A long action exists if there is a single Long action, a non-empty
                        // sequence in mode 1, a non-empty step list in mode 2 or above, or a
                        // toggle sequence.
                        bool hasLong = cb.Long != null
                            || (cb.LongActionMode == 1 && cb.LongSequence != null && cb.LongSequence.Count > 0)
                            || (cb.LongActionMode >= 2 && cb.LongStep != null && cb.LongStep.Count > 0)
                            || cb.LongToggleSeq;
                        // Gate for Sequence and Step mode, evaluated once per press (per _edgeGen).
                        if (hasLong && cb.LongActionMode != 0 && !GatePasses(cb.LongGate, i, "Long"))
                        {
                            // Consume the gen (so we don't re-evaluate every poll during a
                            // long held press) without firing. Also suppress Short Press.
                            _longFired[i]               = true;
                            // A failed gate still counts as the long press for this edge, so the
                            // short action is not fired on release either.
                            _suppressShortOnRelease[i]  = true;
                            _shotLongGen[i]             = _edgeGen[i];
                            hasLong                     = false;
                        }
                        if (hasLong)
                        {
                            // The toggle sequence is tried first; the step, sequence and
                            // single-action paths run only when it reports that it did not fire.
                            if (!TryFireToggleSequence(i, cb.LongActionMode, cb.LongToggleOnSeq, cb.LongToggleOffSeq, cb.LongStep, nowTicks))
                            {
                                // Step mode (ActionMode >= 2): fire the current step, then advance by one.
                                if (cb.LongActionMode >= 2 && cb.LongStep != null && cb.LongStep.Count > 0)
                                {
                                    // The modulo keeps the stored index in range if the step list
                                    // has shrunk: with Count 3 and a stored index of 5, idx is 2
                                    // and the next index becomes 0.
                                    int idx = _currentStepIndex[i] % cb.LongStep.Count;
                                    var step = cb.LongStep[idx];
                                    // Keyboard steps with a chord go through SendChordDebounced
                                    // and every other kind goes through ExecuteSimDebounced, both
                                    // using the current tick.
                                    var stepAction = EvaluateAction(step, _deviceId, i, nowTicks);
                                    if (stepAction != null)
                                    {
                                        if (stepAction.Kind == ButtonBindingStore.ActionKind.Keyboard &&
                                            !string.IsNullOrWhiteSpace(stepAction.KeyboardChord))
                                            SendChordDebounced(stepAction.KeyboardChord, nowTicks, stepAction);
                                        else
                                            ExecuteSimDebounced(stepAction, nowTicks);
                                    }
                                    // The step advances even when the step evaluates to null, so
                                    // an empty step is skipped rather than retried.
                                    _currentStepIndex[i] = (idx + 1) % cb.LongStep.Count;
                                    _stepModeUsed[i] = true;
                                }
                                else if (cb.LongActionMode == 1 && cb.LongSequence != null && cb.LongSequence.Count > 0)
                                {
                                    // Sequence mode: only start if not already running
                                    if (!_seqRunning[i])
                                    {
                                        // The version is bumped and this button's queued releases
                                        // are cleared under _seqQueueGate before the new sequence
                                        // starts.
                                        _seqVersion[i]++;
                                        lock (_seqQueueGate) _seqReleaseQueue[i].Clear();
                                        FireSequenceWithPulse(i, cb.LongSequence);
                                    }
                                }
                                else if (cb.Long != null)
                                {
                                    // The single long action is evaluated with button -1 and
                                    // without the tick argument that the step and hold paths pass.
                                    var spec = EvaluateAction(cb.Long, _deviceId, -1);
                                    if (spec != null)
                                    {
                                        if (spec.Kind == ButtonBindingStore.ActionKind.Keyboard &&
                                            !string.IsNullOrWhiteSpace(spec.KeyboardChord))
                                        {
                                            SendChordDebounced(spec.KeyboardChord, nowTicks, spec);
                                            // The chord is tracked so it can be released on
                                            // physical release; the two deadlines set below bound
                                            // how long it can stay down if that release is missed.
                                            TrackHeldChord(i, spec.KeyboardChord); // release directly on physical release
                                            _shortBurstReleaseTicks[i] = nowTicks + _longBurstTicksConst; // safety-net auto-release
                                            _heldChordHardReleaseTicks[i] = nowTicks + MsToTicks(HeldChordSafetyMs);
                                        }
                                        else
                                        {
                                            ExecuteSimDebounced(spec, nowTicks);
                                        }
                                    }
                                }
                            } // end !TryFireToggleSequence
                        }
                        // These run even when nothing fired or the gate failed, so each press
                        // crosses the long threshold only once and still raises the LongPress flag
                        // trigger.
                        _longFired[i] = true;
                        _suppressShortOnRelease[i] = true;
                        _shotLongGen[i] = _edgeGen[i];
                        FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, i, "LongPress");
                        // With LongResetStep the step index returns to 0 after the long press,
                        // overriding the advance made in step mode.
                        if (cb.LongResetStep) _currentStepIndex[i] = 0;
                    }
                }

                // Continue the hold sequence while the button is held
                if (cb.HoldActionMode == 1 && cb.HoldSequence != null && cb.HoldSequence.Count > 0 &&
                    _holdSeqIndex[i] >= 0 && _holdSeqIndex[i] < cb.HoldSequence.Count)
                {
                    // Runs only while _holdSeqIndex points inside the sequence; a negative or
                    // past-the-end index means no sequence is in progress.
                    AdvanceHoldSequence(i, cb, nowTicks);
                }

                // Re-fire hold sequence actions while held, at the hold repeat rate.
                if (cb.HoldActionMode == 1 && cb.HoldSequence != null && cb.HoldSequence.Count > 0 &&
                    nowTicks >= _nextRepeatTicks[i] && _nextRepeatTicks[i] != long.MaxValue)
                {
                    // Skip None/Pause steps; other actions run only if repeatable.
                    foreach (var step in cb.HoldSequence)
                    {
                        // Null steps and steps without an action are skipped, as are None and
                        // Pause steps, which have nothing to repeat.
                        if (step?.Action == null) continue;
                        if (step.Action.Kind == ButtonBindingStore.ActionKind.None ||
                            step.Action.Kind == ButtonBindingStore.ActionKind.Pause) continue;

                        // KeyChord: burst via BumpHold() in ActionExecutor
                        if (step.Action.Kind == ButtonBindingStore.ActionKind.Keyboard &&
                            !string.IsNullOrWhiteSpace(step.Action.KeyboardChord))
                        {
                            // Keyboard chords and SimConnect actions are refreshed through
                            // BumpHold instead of being executed again.
                            ActionExecutor.BumpHold(step.Action);
                        }
                        // SimConnect actions: burst via BumpHold()
                        else if (step.Action.Kind == ButtonBindingStore.ActionKind.SimConnect)
                        {
                            ActionExecutor.BumpHold(step.Action);
                        }
                        // Other repeatable actions
                        else if (ActionExecutor.IsHoldRepeatable(step.Action))
                        {
                            // Other kinds are re-executed only if ActionExecutor reports them as
                            // hold-repeatable; the rest are silently skipped.
                            ActionExecutor.Execute(step.Action);
                        }
                    }

                    // Schedule next repeat (Continuous → ContinuousHoldMs, else HoldRepeatMs or ShortBurstMs)
                    _nextRepeatTicks[i] = nowTicks + MsToTicks(cb.HoldContinuous ? ContinuousHoldMs : (cb.HoldRepeatMs > 0 ? cb.HoldRepeatMs : ShortBurstMs));
                }

                // Hold action repeat while held
                if (cb.Hold != null &&
                    nowTicks >= _nextRepeatTicks[i] && _nextRepeatTicks[i] != long.MaxValue)
                {
                    // Shares _nextRepeatTicks with the hold sequence above; long.MaxValue in that
                    // field disables repeats for this button.
                    var holdSpec = EvaluateAction(cb.Hold, _deviceId, i, nowTicks);
                    if (holdSpec != null)
                    {
                        // KeyChord via simple BumpHold()
                        if (holdSpec.Kind == ButtonBindingStore.ActionKind.Keyboard &&
                            !string.IsNullOrWhiteSpace(holdSpec.KeyboardChord))
                        {
                            // Keyboard chords and SimConnect actions are kept alive with BumpHold
                            // rather than sent again.
                            ActionExecutor.BumpHold(holdSpec);
                        }
                        else if (holdSpec.Kind == ButtonBindingStore.ActionKind.SimConnect)
                        {
                            ActionExecutor.BumpHold(holdSpec);
                        }
                        // Non-chord: standard execution
                        else if (ActionExecutor.IsHoldRepeatable(holdSpec))
                        {
                            // Any other action runs again only if it is hold-repeatable; the Hold
                            // flag trigger below is raised either way.
                            ActionExecutor.Execute(holdSpec);
                        }
                        // Emit Hold trigger for flags system
                        FlagRuntimeService.Instance.EvaluateHardwareTriggersWithState(_deviceId, i, "Hold", true);

                        // The interval is ContinuousHoldMs when HoldContinuous is set, else
                        // HoldRepeatMs if positive, else ShortBurstMs; with HoldRepeatMs 150 the
                        // next repeat is 150 ms away. The timer moves only when the spec is
                        // non-null, so a null evaluation is retried on the next poll.
                        _nextRepeatTicks[i] = nowTicks + MsToTicks(cb.HoldContinuous ? ContinuousHoldMs : (cb.HoldRepeatMs > 0 ? cb.HoldRepeatMs : ShortBurstMs));
                    }
                }
            }

            /// <summary>
            /// Returns the action if it has something to dispatch, otherwise null.
            /// </summary>
            private static ButtonBindingStore.ActionSpec? NormalizeAction(ButtonBindingStore.ActionSpec? action)
            {
                // Each check below rejects a spec whose kind needs text that is missing or blank.
                if (action == null) return null;
                // A None spec is kept only when it carries at least one conditional action.
                if (action.Kind == ButtonBindingStore.ActionKind.None)
                {
                    // A None spec is still dispatchable if conditional actions
                    // hang off it.
                    if (action.ConditionalActions is not { Count: > 0 }) return null;
                }
                // DcsCommand, SimConnect and both X-Plane kinds carry their command in SimEvent,
                // so a blank SimEvent leaves nothing to send.
                if (action.Kind == ButtonBindingStore.ActionKind.DcsCommand &&
                    string.IsNullOrWhiteSpace(action.SimEvent)) return null;
                // SimConnect events must also be non-empty after SimEventText.StripEditorArtifacts
                // removes editor artifacts.
                if (action.Kind == ButtonBindingStore.ActionKind.SimConnect &&
                    string.IsNullOrWhiteSpace(action.SimEvent)) return null;
                // Also reject events that are empty once editor artifacts are stripped.
                if (action.Kind == ButtonBindingStore.ActionKind.SimConnect &&
                    SimEventText.StripEditorArtifacts(action.SimEvent).Length == 0) return null;
                if (action.Kind == ButtonBindingStore.ActionKind.Keyboard &&
                    string.IsNullOrWhiteSpace(action.KeyboardChord)) return null;
                if (action.Kind == ButtonBindingStore.ActionKind.XPlaneCommand &&
                    string.IsNullOrWhiteSpace(action.SimEvent)) return null;
                if (action.Kind == ButtonBindingStore.ActionKind.XPlaneDataRef &&
                    string.IsNullOrWhiteSpace(action.SimEvent)) return null;
                // Kinds not named above pass through unchanged.
                return action;
            }

            /// <summary>
            /// Fires the window toggle for a button press/hold, if one is bound.
            /// Returns true if a window toggle was found and executed.
            /// </summary>
            private bool HandleWindowToggle(int i, bool now, bool was)
            {
                // The App Hangar layer consumes this input transition — common
                // logging point for all trigger paths below.
                void LogClaim(string trigger) =>
                    _owner._logger?.LogWarning(
                        MODULE_ID,
                        "GIR-WT-001",
                        $"Button {i} on device {_deviceId:D} consumed by an App Hangar " +
                        $"window toggle ({trigger}). " +
                        $"Any control binding on this button will not run.");

                // Only edges are handled; while the state is unchanged the method returns false.
                if (now && !was)
                {
                    // Press edge → Short Press window toggles (triggerMode 0)
                    var pressKey = $"{_deviceId}|{i}|0";
                    // Mode 0 toggles win on the press edge; when they exist, mode 3 is not checked
                    // for that press.
                    if (_owner._windowToggleBindings.TryGetValue(pressKey, out var pressToggles))
                    {
                        LogClaim("Short Press");
                        foreach (var (hostId, targetId, windowId) in pressToggles)
                        {
                            try { WindowPositionManager.Instance.ToggleWindow(hostId, targetId, windowId); }
                            catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[GIR] WindowToggle error: {ex.Message}"); }
                        }
                        // True reports that a window toggle claimed this transition, and the
                        // warning above states that any control binding on the button will not
                        // run.
                        return true;
                    }

                    // Held window toggles (triggerMode 3) – press edge shows window
                    var heldPressKey = $"{_deviceId}|{i}|3";
                    // Mode 3 shows the windows on press and hides them on release, so they stay
                    // visible only while the button is down.
                    if (_owner._windowToggleBindings.TryGetValue(heldPressKey, out var heldPressToggles))
                    {
                        LogClaim("While Held");
                        foreach (var (hostId, targetId, windowId) in heldPressToggles)
                        {
                            try { WindowPositionManager.Instance.ShowWindow(hostId, targetId, windowId); }
                            catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[GIR] WindowToggle (held) error: {ex.Message}"); }
                        }
                        return true;
                    }
                }
                else if (!now && was)
                {
                    // Release edge → On Release window toggles (triggerMode 2)
                    var relKey = $"{_deviceId}|{i}|2";
                    // Mode 2 toggles win on the release edge over the mode 3 hide.
                    if (_owner._windowToggleBindings.TryGetValue(relKey, out var relToggles))
                    {
                        LogClaim("On Release");
                        foreach (var (hostId, targetId, windowId) in relToggles)
                        {
                            try { WindowPositionManager.Instance.ToggleWindow(hostId, targetId, windowId); }
                            catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[GIR] WindowToggle (release) error: {ex.Message}"); }
                        }
                        return true;
                    }

                    // Held window toggles (triggerMode 3) – release edge hides window
                    var heldRelKey = $"{_deviceId}|{i}|3";
                    // This release hides what the mode 3 press showed.
                    if (_owner._windowToggleBindings.TryGetValue(heldRelKey, out var heldRelToggles))
                    {
                        LogClaim("While Held release");
                        foreach (var (hostId, targetId, windowId) in heldRelToggles)
                        {
                            try { WindowPositionManager.Instance.HideWindow(hostId, targetId, windowId); }
                            catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[GIR] WindowToggle (held release) error: {ex.Message}"); }
                        }
                        return true;
                    }
                }

                // Reached when there was no edge or no binding matched the edge, so the button's
                // control bindings can handle it.
                return false;
            }
        }
    }
}
