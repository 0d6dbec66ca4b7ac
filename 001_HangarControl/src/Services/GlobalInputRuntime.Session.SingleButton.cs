using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Microsoft.FlightSimulator.SimConnect;
using System.Windows;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using System.Diagnostics;
using HangarControl.Services.WinWing;
using HangarControl.Diagnostics.Services;
using Whisper.net;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        // --- SESSION PER CONTROLLER ---
        private sealed partial class Session : IDisposable
        {
            /// <summary>
            /// Runs once per frame for button i. The order is: raw change tracking, debounce, pulse
            /// replay, baseline, the 600 ms activation gate, and then edge dispatch. i is used
            /// unchecked on _hwLast, _debounced, _prev, _buttonBaselineSet, _compiledBindings and
            /// _isEncoderButton, so it must be below all their lengths.
            /// </summary>
            private void ProcessSingleButton(int i, bool rawNow, Guid activeProfileId, long nowTicks)
            {
                // --- DEBOUNCE / ENCODER GUARD -----------------------------------------------
                // Encoder rotary switches map each position to a dedicated button, so their
                // detents are not debounced here: every detent must reach the binding 1:1.

                // RAW state change detection (always update hwChange for ALL buttons)
                if (rawNow != _hwLast[i])
                {
                    // Every raw flip restarts the stability window measured below, so a bouncing
                    // contact keeps pushing acceptance back.
                    _hwLast[i] = rawNow;
                    _hwChangeTicks[i] = nowTicks;
                    HangarControl.Services.Input.EncoderManager.Instance
                        .OnButtonChanged(_deviceId.ToString(), i, rawNow);
                }

                // A real hardware press arrived in this frame: replay mode ends.
                if (rawNow && i < _pulseInjected.Length && _pulseInjected[i])
                {
                    // Clearing the flag means the later hardware release goes through normal
                    // debounce instead of the zero-delay replay release.
                    _pulseInjected[i] = false;
                }

                // From here on the logic works on the debounced state b, not on rawNow.
                bool b = _debounced[i];


                if (rawNow != b)
                {
                    // NORMAL press debounce. Encoder switches use 0 to preserve 1:1 rotary detents.
                    long debounceTicks = b ? _releaseDebounceTicks : _pressDebounceTicks;
                    if (_isEncoderButton[i] || Input.EncoderManager.Instance.IsEncoderButton(_deviceId.ToString(), i))
                        debounceTicks = 0;

                    // SAFETY NET: the release of a replayed press does not wait for hardware stability.
                    if (b && !rawNow && i < _pulseInjected.Length && _pulseInjected[i])
                        debounceTicks = 0;

                    // INTER-PRESS SAFEGUARD: a pure press binding (no Long/Hold/DoubleTap in any form)
                    // uses the press debounce for its release too, so rapid taps are not held back.
                    if (b && !rawNow && debounceTicks > _pressDebounceTicks
                        && i < _compiledBindings.Length)
                    {
                        // This only applies when the release debounce is longer than the press
                        // debounce. It keeps a release fast when no multi-stage action has to
                        // measure the hold time.
                        var bCompiled = _compiledBindings[i];
                        if (bCompiled != null
                            && bCompiled.Long == null && bCompiled.LongSequence == null && bCompiled.LongStep == null
                            && bCompiled.Hold == null && bCompiled.HoldSequence == null && bCompiled.HoldStep == null
                            && bCompiled.DoubleTap == null && bCompiled.DoubleTapSequence == null && bCompiled.DoubleTapStep == null
                            && !bCompiled.LongToggleSeq && !bCompiled.HoldToggleSeq && !bCompiled.DoubleTapToggleSeq)
                        {
                            debounceTicks = _pressDebounceTicks;
                        }
                    }

                    // Only a press waits for _postReleaseLockUntil; a release is accepted as soon
                    // as the stable time is reached. For example, if raw flips at t=100 and
                    // debounceTicks is 30, the change is taken at t>=130 only if raw has not
                    // flipped again in between, since every raw flip restarts _hwChangeTicks.
                    if (nowTicks - _hwChangeTicks[i] >= debounceTicks
                        // Absorbs rebounds after the minimum injected hold.
                        && (!rawNow || nowTicks >= _postReleaseLockUntil[i]))
                    {
                        // b is updated as well, so an accepted change is dispatched in this same
                        // frame.
                        _debounced[i] = rawNow;
                        b = rawNow;

                        if (i < _missedPulses.Length)
                        {
                            if (rawNow)
                            {
                                // A processed real press clears pending replays.
                                _missedPulses[i] = 0;
                            }
                            else
                            {
                                // Real release processed.
                                if (!_pulseInjected[i]) _lastRealReleaseTicks[i] = nowTicks;
                                // A replayed release does not move _lastRealReleaseTicks, so that
                                // value only reflects hardware releases.
                                _pulseInjected[i] = false;
                            }
                        }
                    }
                }
                else if (!rawNow && !b && i < _missedPulses.Length && _missedPulses[i] > 0)
                {
                    // SAFETY NET: a pulse was swallowed by the debounce; replay it now that the button is released.
                    if (_buttonBaselineSet[i]
                        && (_primeCompletedTicks == 0
                            || (Stopwatch.GetTimestamp() - _primeCompletedTicks) * 1000.0
                               / Stopwatch.Frequency >= 600.0))
                    {
                        // A replayed pulse sets the debounced state to pressed while raw stays
                        // released. On the next frame the release path sees _pulseInjected and
                        // uses a debounce of 0, so each replay yields exactly one press frame
                        // followed by one release frame.
                        _missedPulses[i]--;
                        _pulseInjected[i] = true;
                        // Clearing the lock means a real press following the replay is not held
                        // back by a lock set by an earlier hold.
                        _postReleaseLockUntil[i] = 0;
                        // AND resets the SHORT cooldown: the taps came close together (that is precisely why they were lost).
                        if (i < _nextAllowedShortTicks.Length) _nextAllowedShortTicks[i] = 0;

                        b = true;
                        _debounced[i] = true;

                        if (_logVerboseDebug)
                        {
                            HcLog.Trace(MODULE_ID, $@"[PULSE] Button {i}: press too short for the debounce, played back ({_missedPulses[i]} more waiting)");
                        }
                    }
                    else
                    {
                        // All queued replays are dropped, not just one, so nothing from before the
                        // baseline or the gate is played back later.
                        _missedPulses[i] = 0; // during bootstrap no speculative injections are allowed
                    }
                }

                // BASELINE: the very first observation of each control sets its state as baseline and does NOT generate events.
                if (!_buttonBaselineSet[i])
                {
                    // The first observation returns without an event, so a button already held at
                    // startup never fires. This happens after debounce, so b may already include a
                    // change accepted this frame.
                    _buttonBaselineSet[i] = true;
                    _prev[i] = b; // Initialize _prev with current state, do NOT generate event
                    return;
                }

                // ACTIVATION GATE: during the first 600 ms after priming, only the
                // baseline advances — the edge is not processed.
                if (_primeCompletedTicks != 0
                    && (Stopwatch.GetTimestamp() - _primeCompletedTicks) * 1000.0
                       / Stopwatch.Frequency < 600.0)
                {
                    // _prev follows b during the gate, so when the gate opens, changes made during
                    // it produce no edge. Pulse replay uses the same 600 ms threshold.
                    _prev[i] = b;
                    return;
                }

                // State change detection
                bool now = b;
                bool was = _prev[i];

                if (_logVerboseDebug && i == 0 && now)
                {
                    HcLog.Trace(MODULE_ID, $@"[PROC] Button {i}: now={now}, was={was}, calling HandleHeld={now == was}");
                }

                if (now == was)
                {
                    HandleHeldButton(i, now, nowTicks, activeProfileId);

                    // SINGLE → DOUBLE disambiguation at window expiry (pending single window):
                    if (!now && i < _waitingForSecondTap.Length && _waitingForSecondTap[i])
                    {
                        // The double-tap timeout is only checked while the button is released. It
                        // fires on the first frame after the window strictly passes. For example,
                        // with a 300 ms window and a release at t, the single fires on the first
                        // frame later than t+300 ms.
                        var compiledForTimeout = _compiledBindings[i];
                        if (compiledForTimeout != null)
                        {
                            long windowTicks = MsToTicks(compiledForTimeout.DoubleTapWindowMs);
                            if (nowTicks - _lastTapReleaseTicks[i] > windowTicks)
                            {
                                _waitingForSecondTap[i] = false;
                                // Mode 0 bypasses the short gate entirely; other modes must pass
                                // GatePasses.
                                bool allowShortFromTimeout = compiledForTimeout.ShortActionMode == 0
                                    || GatePasses(compiledForTimeout.ShortGate, i, "Short");
                                
                                // Execute SHORT as a single
                                if (allowShortFromTimeout && !TryFireToggleSequence(i, compiledForTimeout.ShortActionMode, compiledForTimeout.ShortToggleOnSeq, compiledForTimeout.ShortToggleOffSeq, compiledForTimeout.ShortStep, nowTicks))
                                {
                                    // Priority order: ShortStep in mode 2 or higher, ShortSequence
                                    // in mode 1, then Step, Sequence, and finally Short in mode 0.
                                    // The first match wins.
                                    if (compiledForTimeout.ShortActionMode >= 2 && compiledForTimeout.ShortStep != null
                                        && compiledForTimeout.ShortStep.Count > 0)
                                    {
                                        // The modulo keeps a stale index in range if the step list
                                        // has shrunk. With Count 3 and an index of 2, step 2 fires
                                        // and the index wraps to 0.
                                        int stepIdx = _currentStepIndex[i] % compiledForTimeout.ShortStep.Count;
                                        var act = compiledForTimeout.ShortStep[stepIdx];
                                        var exec = EvaluateAction(act, _deviceId, i, nowTicks);
                                        if (exec != null)
                                        {
                                            if (exec.Kind == ActionKind.Keyboard && !string.IsNullOrWhiteSpace(exec.KeyboardChord))
                                                SendChordDebounced(exec.KeyboardChord, nowTicks, exec);
                                            else
                                                ExecuteSimDebounced(exec, nowTicks);
                                        }
                                        _currentStepIndex[i] = (stepIdx + 1) % compiledForTimeout.ShortStep.Count;
                                        _stepModeUsed[i] = true;
                                    }
                                    else if (compiledForTimeout.ShortActionMode == 1 && compiledForTimeout.ShortSequence != null
                                        && compiledForTimeout.ShortSequence.Count > 0)
                                    {
                                        // A running sequence is not restarted. Bumping the version
                                        // and clearing the release queue under _seqQueueGate
                                        // separates the new run from releases queued by an earlier
                                        // one.
                                        if (!_seqRunning[i])
                                        {
                                            _seqVersion[i]++;
                                            lock (_seqQueueGate) { _seqReleaseQueue[i].Clear(); }
                                            FireSequenceWithPulse(i, compiledForTimeout.ShortSequence);
                                        }
                                    }
                                    else if (compiledForTimeout.Step != null && compiledForTimeout.Step.Count > 0)
                                    {
                                        int stepIdx = _currentStepIndex[i] % compiledForTimeout.Step.Count;
                                        var act = compiledForTimeout.Step[stepIdx];
                                        var exec = EvaluateAction(act, _deviceId, i, nowTicks);
                                        if (exec != null)
                                        {
                                            if (exec.Kind == ActionKind.Keyboard && !string.IsNullOrWhiteSpace(exec.KeyboardChord))
                                                SendChordDebounced(exec.KeyboardChord, nowTicks, exec);
                                            else
                                                ExecuteSimDebounced(exec, nowTicks);
                                        }
                                        _currentStepIndex[i] = (stepIdx + 1) % compiledForTimeout.Step.Count;
                                        _stepModeUsed[i] = true;
                                    }
                                    else if (compiledForTimeout.Sequence != null && compiledForTimeout.Sequence.Count > 0)
                                    {
                                        if (!_seqRunning[i])
                                        {
                                            _seqVersion[i]++;
                                            lock (_seqQueueGate) { _seqReleaseQueue[i].Clear(); }
                                            FireSequenceWithPulse(i, compiledForTimeout.Sequence);
                                        }
                                    }
                                    else if (compiledForTimeout.Short != null
                                        && compiledForTimeout.ShortActionMode == 0)
                                    {
                                        var exec = EvaluateAction(compiledForTimeout.Short, _deviceId, i, nowTicks);
                                        if (exec != null)
                                        {
                                            if (exec.Kind == ActionKind.Keyboard && !string.IsNullOrWhiteSpace(exec.KeyboardChord))
                                            {
                                                SendChordDebounced(exec.KeyboardChord, nowTicks, exec);
                                                // The chord is held until its timed release
                                                _heldKeyboardChord[i] = exec.KeyboardChord;
                                                // The chord is released at _shortBurstReleaseTicks.
                                                // _heldChordHardReleaseTicks, set HeldChordSafetyMs
                                                // ahead, is a second deadline.
                                                _shortBurstReleaseTicks[i] = nowTicks + _shortBurstTicksConst;
                                                _heldChordHardReleaseTicks[i] = nowTicks + MsToTicks(HeldChordSafetyMs);
                                            }
                                            else
                                                ExecuteSimDebounced(exec, nowTicks);
                                        }
                                    }
                                }

                                // Event for Arm FlagTriggers (Single): evaluates AFTER executing the action
                                FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, i, "SinglePress");
                                // The reset overrides the index advance above, but only when the
                                // short was allowed to fire.
                                if (allowShortFromTimeout && compiledForTimeout.ShortResetStep)
                                    _currentStepIndex[i] = 0;
                            }
                        }
                    }

                    // Every exit from this method must set _prev[i] to the current debounced
                    // state. Otherwise the same edge is seen again on the next frame.
                    _prev[i] = now;
                    return;
                }

                
                // Edge listeners are raised before the window toggle, WinWing, zone and binding
                // checks, so they see every debounced edge, including ones suppressed below.
                _owner.RaiseEdge(_deviceId, i, now);

                // PER-EDGE GENERATION: increments with EVERY edge (press AND release).
                _edgeGen[i]++;
                // A new edge kills any previously pending queued release (the latest state always wins).
                _queuedReleaseGen[i] = -1;
                // Any real press counts as activity for the device layer gate.
                if (now) DeviceLayerGate.NotifyActivity(_layerDeviceKey);

                if (_logVerboseDebug && i == 0)
                {
                    HcLog.Trace(MODULE_ID, $@"[EDGE] Button {i}: now={now}, was={was}, calling HandleButtonPress={now && !was}, HandleButtonRelease={!now && was}");
                }

                // A window toggle consumes the edge before any binding is recompiled or run.
                if (HandleWindowToggle(i, now, was))
                {
                    _prev[i] = now;
                    return;
                }

                // Compilation lazy by profile
                var currentBinding = ResolveStoredBinding(i);
                // The stored binding is compared by reference; a different instance triggers
                // recompilation for the active profile.
                if (_compiledBindings[i] == null || _lastBindingRef[i] != currentBinding)
                {
                    RecompileBinding(i, activeProfileId);
                }

                var binding = _compiledBindings[i];

                // FIRST: WinWing baro brightness override takes precedence
                if (Input.EncoderManager.Instance.IsWinWingFcuDevice(_deviceId)
                    && WinWingRuntime.Instance.ShouldSuppressForBaroBrightnessOverride(i))
                {
                    HcLog.Trace(MODULE_ID, $@"[GIR] ProcessSingleButton {i} suppressed by EFIS baro brightness override");
                    _prev[i] = now;
                    return;
                }

                if (Input.EncoderManager.Instance.IsWinWingFcuDevice(_deviceId)
                    && WinWingRuntime.Instance.ShouldSuppressForPap3FoBrightnessOverride(i))
                {
                    // The F/O brightness override acts on the press edge only; the release edge is
                    // consumed without action.
                    if (now && !was)
                        WinWingRuntime.Instance.HandlePap3FoBrightnessSinglePress(i);

                    HcLog.Trace(MODULE_ID, $@"[GIR] ProcessSingleButton {i} handled by PAP-3 F/O brightness override");
                    _prev[i] = now;
                    return;
                }

                // SECOND: a control claimed by an engaged Target Zone must NOT also fire
                // the binding that normally owns this button.
                if (IsZoneClaimed(_deviceId, i))
                {
                    HcLog.Trace(MODULE_ID, $@"[GIR] ProcessSingleButton {i} claimed by engaged Target Zone, suppressing normal binding");
                    _prev[i] = now;
                    return;
                }

                // Arm FlagTriggers: Single press, Release, Hold (state trigger)
                if (now && !was)
                {
                    // Flag triggers run before the no-binding check, so unbound buttons still
                    // drive them. Buttons suppressed above do not.
                    FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, i, "SinglePress");
                    FlagRuntimeService.Instance.EvaluateHardwareTriggersWithState(_deviceId, i, "Hold", true);

                    // WinWing: EFIS baro unit buttons (inHg / hPa)
                    if (Input.EncoderManager.Instance.IsWinWingFcuDevice(_deviceId))
                    {
                        // These four indexes set EFIS baro units on a WinWing FCU. The edge then
                        // continues to the binding unless a brightness override suppresses it.
                        switch (i)
                        {
                            case 43: WinWingRuntime.Instance.SetEfisLeftInHg(); break;
                            case 44: WinWingRuntime.Instance.SetEfisLeftHPa(); break;
                            case 75: WinWingRuntime.Instance.SetEfisRightInHg(); break;
                            case 76: WinWingRuntime.Instance.SetEfisRightHPa(); break;
                        }

                        if (WinWingRuntime.Instance.ShouldSuppressForBaroBrightnessOverride(i))
                        {
                            HcLog.Trace(MODULE_ID, $@"[GIR] Button {i} suppressed by EFIS baro brightness override");
                            _prev[i] = now;
                            return;
                        }

                        if (WinWingRuntime.Instance.ShouldSuppressForPap3FoBrightnessOverride(i))
                        {
                            HcLog.Trace(MODULE_ID, $@"[GIR] Button {i} suppressed by PAP-3 F/O brightness override");
                            _prev[i] = now;
                            return;
                        }
                    }

                }
                else if (!now && was)
                {
                    FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, i, "Release");
                    FlagRuntimeService.Instance.EvaluateHardwareTriggersWithState(_deviceId, i, "Hold", false);
                }

                // When a button with no binding is released, everything a press may have left
                // active is released here.
                if (binding == null)
                {
                    // Release + no binding = we MUST release the virtual button (or the chord)
                    if (!now && was)
                    {
                        // Release a held keyboard chord right away.
                        if (i < _heldKeyboardChord.Length && _heldKeyboardChord[i] != null)
                        {
                            // Exceptions are swallowed and the slot is cleared either way, so a
                            // failed release is not retried.
                            try { Input.KeyboardSender.ReleaseChord(_heldKeyboardChord[i]); } catch { }
                            _heldKeyboardChord[i] = null;
                        }

                        ReleaseHeldVJoy(i);
                        // Stop remembered holds too when real button released
                        EndRememberedHold(i);
                        EndRememberedHoldSequence(i);
                        if (i < _holdSeqIndex.Length) _holdSeqIndex[i] = -1;
                        // long.MaxValue means no repeat will ever fall due.
                        if (i < _nextRepeatTicks.Length) _nextRepeatTicks[i] = long.MaxValue;

                        if (i < _holdPendingTicks.Length) _holdPendingTicks[i] = 0;
                        // Sends the pending release of a DCS action armed on the press and clears the slot.
                        if (i < _pendingDcsRelease.Length && _pendingDcsRelease[i] != null)
                        {
                            string releaseHex = _pendingDcsRelease[i];
                            // The slot is cleared before sending, so a throw cannot leave the
                            // release armed for a second send.
                            _pendingDcsRelease[i] = null;
                            try { ActionExecutor.TrySendDcsRelease(releaseHex); }
                            catch { /* fail-safe: do not abort the pipeline */ }
                        }
                    }
                    // This lookup is only used for the trace line.
                    var scopedId = ScopedIds.ForDevice(activeProfileId, _bindingKey);
                    HcLog.Trace(MODULE_ID, $@"[GIR] Button {i}: NO BINDING for device={_deviceId}, bindingKey={_bindingKey}, scopedId={scopedId}, profile={activeProfileId}");
                    _prev[i] = now;

                    return;
                }

                HcLog.Trace(MODULE_ID, $@"[GIR] Button {i}: Has binding, Short={binding.Short?.Kind.ToString() ?? "NULL"}");

                // DEBUG: Show Long state
                if (_logVerboseDebug && _pressStart[i] != 0)
                {
                    // Ticks are converted to milliseconds through Stopwatch.Frequency. At
                    // 10,000,000 ticks per second, 5,000,000 ticks is 500 ms.
                    var elapsedMs = (nowTicks - _pressStart[i]) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    HcLog.Trace(MODULE_ID, $@"[GIR-DEBUG] Button {i}: held for {elapsedMs:F0}ms, longFired={_longFired[i]}, binding.Long={(binding.Long != null ? "EXISTS" : "NULL")}");
                }

                // ENCODER BUTTON BYPASS: For encoder buttons with SHORT action, skip all hold/long/double-tap logic
                if ((_isEncoderButton[i] || Input.EncoderManager.Instance.IsEncoderButton(_deviceId.ToString(), i)) && binding.Short != null && binding.ShortActionMode == 0)
                {
                    // The SHORT fires once per edge generation and no sooner than the per-button cooldown.

                    // PMDG SimConnect bindings are skipped here
                    bool isPMDGBinding = binding.Short.Kind == ActionKind.SimConnect &&
                                        binding.Short.SimEvent?.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase) == true;

                    // Every edge, press or release, bumps _edgeGen, so an encoder SHORT can fire
                    // on both edges of one detent. The only limits are one firing per generation
                    // and the cooldown. PMDG SimConnect shorts are not fired here, yet this block
                    // still consumes the edge.
                    if (!isPMDGBinding
                        && nowTicks >= _nextAllowedShortTicks[i]
                        && _shotShortGen[i] != _edgeGen[i])
                    {
                        var exec = EvaluateAction(binding.Short, _deviceId, -1, 0);
                        if (exec != null)
                        {
                            if (exec.Kind == ActionKind.Keyboard && !string.IsNullOrWhiteSpace(exec.KeyboardChord))
                            {
                                // If a chord is already held, do NOT send a second one.
                                if (_shortBurstReleaseTicks[i] == 0 && _heldKeyboardChord[i] == null)
                                {
                                    // keydown + timed release
                                    SendChordDebounced(exec.KeyboardChord, nowTicks, exec);
                                    // Only one chord is held per button. While it is held or its
                                    // burst is pending, later edges queue a release instead of
                                    // sending again.
                                    _heldKeyboardChord[i] = exec.KeyboardChord;
                                    _shortBurstReleaseTicks[i] = nowTicks + _shortBurstTicksConst;
                                    _heldChordHardReleaseTicks[i] = nowTicks + MsToTicks(HeldChordSafetyMs);
                                }
                                else
                                {
                                    // A press is already underway: queue the release of the latest
                                    // request instead of sending another chord.
                                    _queuedReleaseChord[i] = exec.KeyboardChord;
                                    // The queued release is tied to this edge generation. Any
                                    // later edge resets _queuedReleaseGen to -1, so only the most
                                    // recent request can be released.
                                    _queuedReleaseGen[i] = _edgeGen[i];

                                    // Bring the release deadline forward so the tap does not wait.
                                    if (_shortBurstReleaseTicks[i] > nowTicks)
                                        _shortBurstReleaseTicks[i] = nowTicks;
                                }
                            }
                            else
                            {
                                ExecuteSimDebounced(exec, nowTicks);
                            }
                        }
                        FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, i, "SinglePress");
                        // Next press no sooner than the SHORT cooldown after this press.
                        _nextAllowedShortTicks[i] = nowTicks + _shortCooldownTicks;
                        _shotShortGen[i] = _edgeGen[i];
                        _shortFiredThisTap[i] = true;
                        _suppressShortOnRelease[i] = true;
                    }
                    // Track press state for encoder buttons
                    if (now && !was)
                    {
                        // Press bookkeeping is reset even though the bypass skips long and
                        // double-tap handling, so stale state cannot carry over.
                        _pressStart[i] = nowTicks;
                        _longFired[i] = false;
                        _doubleTapFired[i] = false;

                    }
                    _prev[i] = now;
                    return;
                }

                if (now && !was)
                {
                    HandleButtonPress(i, binding, nowTicks);
                }
                else if (!now && was)
                {
                    HandleButtonRelease(i, binding, nowTicks);
                }

                _prev[i] = now;
            }
        }
    }
}
