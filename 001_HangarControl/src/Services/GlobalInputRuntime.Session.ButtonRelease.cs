/*
 * Handles the release edge of one physical button in an input session: it measures how long the
 * button was held, releases outputs that the press left held, and decides which configured
 * release-time actions fire. The steps run in a fixed order. First the axis suppression is
 * cleared, then held vJoy and pending DcsControlService releases go out, then the flag triggers
 * run. After that come long-press-on-release, the two short-press paths and the release action,
 * followed by keyboard chord cleanup, hold teardown, double-tap arming and the reset of per-press
 * state. All state lives in per-button arrays indexed by the button number and shared with the
 * rest of Session. Generation counters compared with _edgeGen[i] stop one edge from firing the
 * same action twice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;

namespace HangarControl.Services;

public sealed partial class GlobalInputRuntime : IDisposable
{
    private sealed partial class Session : IDisposable
    {
        /// <summary>
        /// Called once per release edge of button i, with nowTicks in Stopwatch ticks. When
        /// _pressStart[i] is 0 no press was recorded, so durMs stays 0 and the long, short and
        /// release blocks below are skipped; the cleanup and double-tap steps still run.
        /// </summary>
        private void HandleButtonRelease(int i, CompiledBinding binding, long nowTicks)
        {
            // Clear axis suppression marker for this physical button so the axis
            // DCS pipeline resumes driving its axis var on the next poll tick.
            if (i < _buttonAxisSuppressVar.Length && _buttonAxisSuppressVar[i] != null)
            {
                // The bounds check allows _buttonAxisSuppressVar to be shorter than the button
                // range; the marker is removed from the shared set first, then the per-button slot
                // is cleared so a later release finds nothing to remove.
                _suppressedAxisVars.Remove(_buttonAxisSuppressVar[i]!);
                _buttonAxisSuppressVar[i] = null;
            }

            // Compute edge time: use raw HW timestamp when plausible.
            // HidSharp timestamps can be stale or from a different clock base,
            // so we clamp: only use _hwChangeTicks[i] if it's between press-start and now.
            long releaseTicks = nowTicks;
            // Example with Stopwatch.Frequency 10,000,000: press at 1,000,000, hardware change at
            // 3,500,000 and now at 4,000,000 gives releaseTicks 3,500,000. If the hardware value
            // were 900,000 (before the press), nowTicks would be used instead.
            if (_pressStart[i] != 0 && _hwChangeTicks[i] >= _pressStart[i] && _hwChangeTicks[i] <= nowTicks)
                releaseTicks = _hwChangeTicks[i];
            // Continuing the example, (3,500,000 - 1,000,000) * 1000 / 10,000,000 = 250 ms; using
            // the now fallback it would be 300 ms.
            long durMs = _pressStart[i] != 0
                ? (long)((releaseTicks - _pressStart[i]) * 1000d / Stopwatch.Frequency)
                : 0;

            // ── Unified: release held vJoy + DCS release + FlagRuntime triggers ──
            ReleaseHeldVJoy(i);
            // Release DCS button on button up (HOTAS grab — flags are one-shot, must re-press to interact)
            if (i < _pendingDcsRelease.Length && _pendingDcsRelease[i] != null)
            {
                var relBtn = _pendingDcsRelease[i];
                // The slot is cleared before any send is attempted, so a release that is skipped
                // or throws is not retried on a later release.
                _pendingDcsRelease[i] = null;
                try
                {
                    HcLog.Trace(MODULE_ID, $"[GIR] DCS release on button up: {relBtn}");
                    // Without output permission, a connection or a current aircraft, the pending
                    // release is simply dropped, because its slot was already cleared above.
                    if (ServiceGate.IsDcsOutputAllowed)
                    {
                        var svc = DCS.DcsControlService.Instance;
                        if (svc.IsConnected && !string.IsNullOrEmpty(svc.CurrentAircraft))
                        {
                            HcLog.Trace(MODULE_ID, $"[GIR] DCS release sending: {relBtn}");
                            SendDcsReleaseHeldMin(i, relBtn);
                        }
                    }
                }
                catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[GIR] DCS release error: {ex.Message}"); }
            }

            try
            {
                // These flag triggers run on every release with a recorded press or not,
                // independent of the binding, and any exception is logged so the rest of the
                // release handling still runs.
                var frt = ControlBindings.FlagRuntimeService.Instance;
                frt.EvaluateHardwareTriggers(_deviceId, i, "Release");
                frt.EvaluateHardwareTriggersWithState(_deviceId, i, "Hold", false);
                // This LongPress trigger uses the global LongPressMs, not the per-binding
                // threshold computed below, so the two can disagree when LongPressMinMs is set.
                if (durMs >= LongPressMs)
                    frt.EvaluateHardwareTriggers(_deviceId, i, "LongPress");
            }
            catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[FLAG] Error evaluating release triggers for button {i}: {ex.Message}"); }

            // Example: LongPressMinMs 0 falls back to LongPressMs; LongPressMinMs 800 makes an 850
            // ms hold count as long and a 700 ms hold not.
            int longThreshold = binding.LongPressMinMs > 0 ? binding.LongPressMinMs : LongPressMs;
            // Si pasó el umbral de long press y no se ha disparado todavía → fire long
            if (_pressStart[i] != 0 && !_longFired[i] && durMs >= longThreshold)
            {
                // WindowToggle takes precedence
                var prevKey = $"{_deviceId}|{i}|1";
                // The key joins device id, button index and the literal 1; when a window toggle is
                // registered under it, the toggles replace every Long action mode and no LongPress
                // flag trigger is raised on this path.
                if (_owner._windowToggleBindings.TryGetValue(prevKey, out var wtsLong))
                {
                    foreach (var (winId, hwnd, panelName) in wtsLong)
                    {
                        try { WindowPositionManager.Instance.ToggleWindow(winId, hwnd, panelName); }
                        catch (Exception ex) { HcLog.Trace(MODULE_ID, $"[GIR] WindowToggle (long on release) error: {ex.Message}"); }
                    }
                }
                else
                {
                    // Mode 0 skips the gate check entirely; every other mode must pass GatePasses
                    // with the long gate before anything fires.
                    if (binding.LongActionMode == 0 || GatePasses(binding.LongGate, i, "Long"))
                    {
                        // A true return means the toggle-sequence path handled this press, so the
                        // step, sequence and simple branches below are not tried.
                        if (TryFireToggleSequence(i, binding.LongActionMode, binding.LongToggleOnSeq, binding.LongToggleOffSeq, binding.LongStep, nowTicks))
                        {
                            // ToggleSeq take priority over Step/Seq — toggle already fired, skip
                            // Flow triggers so flows with LongPress can activate (e.g. armed → latch)
                            ControlBindings.FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, i, "LongPress");
                        }
                        else if (binding.LongActionMode >= 2 && binding.LongStep != null && binding.LongStep.Count > 0)
                        {
                            // Step Mode — execute current step
                            int idx = _currentStepIndex[i] % binding.LongStep.Count;
                            // Step example: with 3 steps and _currentStepIndex[i] at 4, idx is 1,
                            // step 1 runs and the index becomes 2; the modulo keeps an index that
                            // was left over from a longer list in range.
                            var st = binding.LongStep[idx];
                            var resolved = EvaluateAction(st, _deviceId, i, nowTicks);
                            if (resolved != null)
                            {
                                if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                                    SendChordDebounced(resolved.KeyboardChord!, nowTicks, resolved);
                                else
                                    ExecuteSimDebounced(resolved, nowTicks);
                            }
                            // The index advances even when the step resolved to null, so a step
                            // that does not resolve is still consumed.
                            _currentStepIndex[i] = (idx + 1) % binding.LongStep.Count;
                            _stepModeUsed[i] = true;
                            ControlBindings.FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, i, "LongPress");
                        }
                        else if (binding.LongActionMode == 1 && binding.LongSequence != null && binding.LongSequence.Count > 0)
                        {
                            // Sequence mode — start only if no sequence is running
                            if (!_seqRunning[i])
                            {
                                // The version bump and the queue clear under _seqQueueGate happen
                                // before the new sequence starts; a sequence already running is
                                // left alone, but the LongPress flag trigger below still fires.
                                _seqVersion[i]++;
                                lock (_seqQueueGate) { _seqReleaseQueue[i].Clear(); }
                                FireSequenceWithPulse(i, binding.LongSequence);
                            }
                            ControlBindings.FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, i, "LongPress");
                        }
                        else if (binding.Long != null)
                        {
                            // Simple mode — original behavior
                            var resolved = EvaluateAction(binding.Long, _deviceId, i, nowTicks);
                            if (resolved != null)
                            {
                                if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                                {
                                    SendChordDebounced(resolved.KeyboardChord!, nowTicks, resolved);
                                    // The long chord stays held after sending: TrackHeldChord
                                    // records it, the burst deadline decides when the safety net
                                    // below may release it, and the hard deadline bounds how long
                                    // it can stay down.
                                    TrackHeldChord(i, resolved.KeyboardChord!);
                                    _shortBurstReleaseTicks[i] = nowTicks + _longBurstTicksConst;
                                    _heldChordHardReleaseTicks[i] = nowTicks + MsToTicks(HeldChordSafetyMs);
                                }
                                else
                                    ExecuteSimDebounced(resolved, nowTicks);
                            }
                            ControlBindings.FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, i, "LongPress");
                        }
                    }
                }
                // These flags are set whenever the long threshold was passed, even if the gate
                // failed or no action existed, so neither short path below can fire for this
                // press.
                _longFired[i] = true;
                _suppressShortOnRelease[i] = true;
                // Recording the edge generation marks that the long action has already been
                // handled for this edge.
                _shotLongGen[i] = _edgeGen[i];
                // Reset on Long too if configured
                if (binding.LongResetStep)
                    _currentStepIndex[i] = 0;
            }

            // Double Tap detection: detectar si hay que esperar un segundo tap
            bool hasDoubleTapAction = (binding.DoubleTap != null ||
                (binding.DoubleTapActionMode == 1 && binding.DoubleTapSequence != null && binding.DoubleTapSequence.Count > 0) ||
                (binding.DoubleTapActionMode >= 2 && binding.DoubleTapStep != null && binding.DoubleTapStep.Count > 0) ||
                binding.DoubleTapToggleSeq) && !_waitingForSecondTap[i];

            // Si fue un short press (corto y sin long fired) → ejecutar Short
            // Gate 1: suppress if Long already fired this press.
            // Gate 2: old gen = this edge already fired from KeyDown, skip.
            // Gate 3: cooldown blocks click-release bounces in DCS flags from toggling the short.
            // PMDG SimConnect Shorts are not fired here.
            bool isPmdgShort = binding.Short != null
                && binding.Short.Kind == ButtonBindingStore.ActionKind.SimConnect
                && binding.Short.SimEvent?.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase) == true;
            // Short fires only when every gate holds: a press was recorded, no long fired,
            // duration within ShortPressMaxMs, no suppression, no short or double tap yet this
            // tap, no double-tap action to wait for (hasDoubleTapAction is false while a second
            // tap is already awaited), not a SimConnect short with the prefixed event, cooldown
            // elapsed, and this edge not already shot.
            if (_pressStart[i] != 0 && !_longFired[i] && durMs <= binding.ShortPressMaxMs
                && !_suppressShortOnRelease[i]
                && !_shortFiredThisTap[i]
                && !_doubleTapFired[i]
                && !hasDoubleTapAction
                && !isPmdgShort
                && nowTicks >= _nextAllowedShortTicks[i]
                && _shotShortGen[i] != _edgeGen[i])
            {
                var resolvedShort = EvaluateAction(binding.Short, _deviceId, -1, 0);
                if (resolvedShort != null)
                {
                    if (resolvedShort.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolvedShort.KeyboardChord))
                    {
                        // With no burst pending and no chord held, the chord is sent and recorded
                        // as held with a burst deadline and a hard deadline, leaving the actual
                        // key-up to the safety net steps below.
                        if (_shortBurstReleaseTicks[i] == 0 && _heldKeyboardChord[i] == null)
                        {
                            // Short standalone — press + burst + release handled by fire-it-and-forget
                            SendChordDebounced(resolvedShort.KeyboardChord!, nowTicks, resolvedShort);
                            _heldKeyboardChord[i] = resolvedShort.KeyboardChord!;
                            _shortBurstReleaseTicks[i] = nowTicks + _shortBurstTicksConst;
                            _heldChordHardReleaseTicks[i] = nowTicks + MsToTicks(HeldChordSafetyMs);
                        }
                        else
                        {
                            // Long holding same chord — queue KeyUp for safety net
                            _queuedReleaseChord[i] = resolvedShort.KeyboardChord!;
                            // Otherwise a chord is already held on this button, so the short chord
                            // is queued for key-up under the current edge generation instead of
                            // being pressed again.
                            _queuedReleaseGen[i] = _edgeGen[i];
                            // Pulling the burst deadline back to now makes the key-up check
                            // further down release the held chord during this same call.
                            if (_shortBurstReleaseTicks[i] > nowTicks)
                                _shortBurstReleaseTicks[i] = nowTicks; // let safety net handle it
                        }
                    }
                    else
                        ExecuteSimDebounced(resolvedShort, nowTicks);
                }
                // The SinglePress flag trigger, the cooldown and the generation stamp are applied
                // even when the short action resolved to null; only the step reset depends on a
                // resolved action.
                ControlBindings.FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, i, "SinglePress");
                // Later shorts on this button are blocked until nowTicks reaches this value.
                _nextAllowedShortTicks[i] = nowTicks + _shortCooldownTicks;
                _shotShortGen[i] = _edgeGen[i];
                if (binding.ShortResetStep && resolvedShort != null)
                    _currentStepIndex[i] = 0;
            }

            // Short single press: fire short on SHORT tap only when no double tap configured
            if (_pressStart[i] != 0 && !_longFired[i] && durMs <= binding.ShortPressMaxMs
                && !_suppressShortOnRelease[i]
                && !_shortFiredThisTap[i]
                && !_doubleTapFired[i]
                && !hasDoubleTapAction)
            {
                // In exclusive mode (0) a short action exists only when Step or Sequence has
                // entries; any other mode counts as having one. The result only decides the step
                // reset at the end of this block, not whether the branches below run.
                bool hasShortAction = false;
                if (binding.ShortActionMode == 0) // exclusive
                    hasShortAction = (binding.Step != null && binding.Step.Count > 0) || (binding.Sequence != null && binding.Sequence.Count > 0);
                else
                    hasShortAction = true; // toggle modes always have actions

                // Gate check: modes other than Exclusive respect Gate
                bool allowShortFire = hasShortAction;

                // Non-exclusive modes must pass the short gate; a failing gate skips every branch
                // below and also prevents the step reset.
                if (binding.ShortActionMode != 0 && !GatePasses(binding.ShortGate, i, "Short"))
                    allowShortFire = false;
                else
                {
                    // Toggle Sequence (ShortActionMode = 3)
                    bool hasToggleSeq = binding.ShortActionMode == 3
                                     && ((binding.ShortToggleOnSeq != null && binding.ShortToggleOnSeq.Count > 0)
                                     || (binding.ShortToggleOffSeq != null && binding.ShortToggleOffSeq.Count > 0));
                    if (hasToggleSeq)
                    {
                        // The step index doubles as an on/off bit: an even index picks the ON
                        // sequence, an odd one the OFF sequence. Example: index 0 runs
                        // ShortToggleOnSeq and becomes 1; the next tap runs ShortToggleOffSeq and
                        // returns to 0.
                        int toggleState = _currentStepIndex[i] % 2; // 0=ON, 1=OFF
                        var seq = toggleState == 0 ? binding.ShortToggleOnSeq : binding.ShortToggleOffSeq;
                        // The ON or OFF sequence starts only when none is running; a sequence that
                        // exists but is blocked by a running one falls through without firing.
                        if (seq != null && seq.Count > 0 && !_seqRunning[i])
                        {
                            _seqVersion[i]++;
                            lock (_seqQueueGate) { _seqReleaseQueue[i].Clear(); }
                            FireSequenceWithPulse(i, seq);
                        }
                        else if (seq == null || seq.Count == 0)
                        {
                            // No sequence for this state — fire step
                            if (binding.ShortStep != null && toggleState < binding.ShortStep.Count)
                            {
                                // When the chosen state has no sequence, ShortStep entry 0 (ON) or
                                // 1 (OFF) is used instead, if the list is long enough to hold it.
                                var st = binding.ShortStep[toggleState];
                                var resolved = EvaluateAction(st, _deviceId, i, nowTicks);
                                if (resolved != null)
                                {
                                    if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                                        SendChordDebounced(resolved.KeyboardChord!, nowTicks, resolved);
                                    else
                                        ExecuteSimDebounced(resolved, nowTicks);
                                }
                            }
                        }
                        // The on/off bit flips after every evaluated toggle tap, including taps
                        // where a running sequence blocked the start.
                        _currentStepIndex[i] = (_currentStepIndex[i] + 1) % 2;
                    }
                    else if (binding.ShortActionMode >= 2 && binding.ShortStep != null && binding.ShortStep.Count > 0)
                    {
                        // Same modulo stepping as the long path: 4 steps with index 5 runs step 1
                        // and stores 2.
                        int idx = _currentStepIndex[i] % binding.ShortStep.Count;
                        var st = binding.ShortStep[idx];
                        var resolved = EvaluateAction(st, _deviceId, i, nowTicks);
                        if (resolved != null)
                        {
                            if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                                SendChordDebounced(resolved.KeyboardChord!, nowTicks, resolved);
                            else
                                ExecuteSimDebounced(resolved, nowTicks);
                        }
                        _currentStepIndex[i] = (idx + 1) % binding.ShortStep.Count;
                        _stepModeUsed[i] = true;
                    }
                    else if (binding.ShortActionMode == 1 && binding.ShortSequence != null && binding.ShortSequence.Count > 0)
                    {
                        // Sequence — start only if no sequence is running
                        if (!_seqRunning[i])
                        {
                            _seqVersion[i]++;
                            // As with the other sequence starts, the version bump and the queue
                            // clear under _seqQueueGate come before the new sequence starts.
                            lock (_seqQueueGate) { _seqReleaseQueue[i].Clear(); }
                            FireSequenceWithPulse(i, binding.ShortSequence);
                        }
                    }
                    else if (binding.Step != null && binding.Step.Count > 0)
                    {
                        // Step Mode (exclusive) — avanzar un paso por cada pulsación rápida
                        int idx = _currentStepIndex[i] % binding.Step.Count;
                        // Exclusive step mode advances one entry per short tap and wraps at the
                        // end of the list.
                        var st = binding.Step[idx];
                        var resolved = EvaluateAction(st, _deviceId, i, nowTicks);
                        if (resolved != null)
                        {
                            if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                                SendChordDebounced(resolved.KeyboardChord!, nowTicks, resolved);
                            else
                                ExecuteSimDebounced(resolved, nowTicks);
                        }
                        _currentStepIndex[i] = (idx + 1) % binding.Step.Count;
                        _stepModeUsed[i] = true;
                    }
                    else if (binding.Sequence != null && binding.Sequence.Count > 0 && !_seqRunning[i])
                    {
                        // Classic sequence — start only if no sequence is running
                        _seqVersion[i]++;
                        // Unlike the mode-1 branch, this classic path checks _seqRunning in its
                        // condition, so a running sequence makes the whole branch, version bump
                        // included, get skipped.
                        lock (_seqQueueGate) { _seqReleaseQueue[i].Clear(); }
                        FireSequenceWithPulse(i, binding.Sequence);
                    }
                }

                // Reset step index if configured
                if (allowShortFire && binding.ShortResetStep)
                    _currentStepIndex[i] = 0;
            }

            // Release backup: disparar release si no se disparó por onKeyDown
            // Check _shotReleaseGen first to avoid re-executing (e.g. double key repeat).
            bool hasReleaseAction = binding.Release != null
                || (binding.ReleaseActionMode == 1 && binding.ReleaseSequence != null && binding.ReleaseSequence.Count > 0)
                || (binding.ReleaseActionMode >= 2 && binding.ReleaseStep != null && binding.ReleaseStep.Count > 0)
                || binding.ReleaseToggleSeq;
            // The release action fires on release only when this edge has not already shot it; the
            // generation comparison stops it from executing a second time for the same edge.
            if (_pressStart[i] != 0 && hasReleaseAction && _shotReleaseGen[i] != _edgeGen[i])
            {
                // wasShort measures to nowTicks rather than to the hardware-adjusted releaseTicks,
                // so near the limit it can differ from the durMs used by the short gates above.
                bool wasShort = _pressStart[i] != 0 && !_longFired[i] &&
                    ((nowTicks - _pressStart[i]) * 1000.0 / Stopwatch.Frequency) <= binding.ShortPressMaxMs;
                // Mode 0 always allows the release; other modes need the release gate to pass.
                bool allowRelease = binding.ReleaseActionMode == 0 || GatePasses(binding.ReleaseGate, i, "Release");
                if (allowRelease)
                {
                    if (TryFireToggleSequence(i, binding.ReleaseActionMode, binding.ReleaseToggleOnSeq, binding.ReleaseToggleOffSeq, binding.ReleaseStep, nowTicks))
                    {
                        // ToggleSeq takes priority — already fired, skip
                    }
                    else if (binding.ReleaseActionMode >= 2 && binding.ReleaseStep != null && binding.ReleaseStep.Count > 0)
                    {
                        // Step Mode — execute current step on release
                        int idx = _currentStepIndex[i] % binding.ReleaseStep.Count;
                        // Release step mode uses the same per-button step index as the short and
                        // long step modes, so all three advance one shared counter.
                        var st = binding.ReleaseStep[idx];
                        var resolved = EvaluateAction(st, _deviceId, i, nowTicks);
                        if (resolved != null)
                        {
                            if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                                SendChordDebounced(resolved.KeyboardChord!, nowTicks, resolved);
                            else
                                ExecuteSimDebounced(resolved, nowTicks);
                        }
                        _currentStepIndex[i] = (idx + 1) % binding.ReleaseStep.Count;
                        _stepModeUsed[i] = true;
                    }
                    else if (binding.ReleaseActionMode == 1 && binding.ReleaseSequence != null && binding.ReleaseSequence.Count > 0)
                    {
                        // Sequence mode
                        if (!_seqRunning[i])
                        {
                            _seqVersion[i]++;
                            lock (_seqQueueGate) { _seqReleaseQueue[i].Clear(); }
                            FireSequenceWithPulse(i, binding.ReleaseSequence);
                        }
                    }
                    else if (binding.Release != null)
                    {
                        // Simple mode — original behavior
                        var resolved = EvaluateAction(binding.Release, _deviceId, i, nowTicks);
                        if (resolved != null)
                        {
                            if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                            {
                                // Release chord. Safety net handles burst management.
                                // If release during short burst, queue release chord (safety net releases short first).
                                // If release alone, send immediately.
                                if (wasShort)
                                {
                                    // After a short tap the release chord is not pressed now but
                                    // scheduled ReleaseAfterShortDelayMs later on the delayed
                                    // press queue.
                                    _delayedPressQueue.Add((resolved.KeyboardChord!, nowTicks + MsToTicks(ReleaseAfterShortDelayMs)));
                                }
                                else if (_shortBurstReleaseTicks[i] != 0)
                                {
                                    // While a burst is pending on this button, the release chord
                                    // is queued under the current edge generation instead of being
                                    // pressed.
                                    _queuedReleaseChord[i] = resolved.KeyboardChord!;
                                    _queuedReleaseGen[i] = _edgeGen[i];
                                }
                                else
                                {
                                    // With no burst pending, any chord still held is released
                                    // first so two chords are never held by one button; a failing
                                    // key-up is ignored.
                                    if (_heldKeyboardChord[i] != null)
                                    {
                                        try { KeyboardSender.ReleaseChord(_heldKeyboardChord[i]!); } catch { }
                                        _heldKeyboardChord[i] = null;
                                    }
                                    KeyboardSender.PressChord(resolved.KeyboardChord!);
                                    ActionExecutor.ExecuteChainOnly(resolved);
                                    _heldKeyboardChord[i] = resolved.KeyboardChord;
                                    // The new chord becomes the held chord with a fresh burst
                                    // deadline, so the key-up safety net below releases it only
                                    // once that deadline has passed.
                                    _shortBurstReleaseTicks[i] = nowTicks + _shortBurstTicksConst;
                                }
                            }
                            else
                            {
                                // SimConnect Release: skip a PMDG event that is identical
                                // to the Short event of this binding.
                                bool isSimConnectDuplicate = resolved.Kind == ButtonBindingStore.ActionKind.SimConnect
                                    && resolved.SimEvent?.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase) == true
                                    && binding.Short != null
                                    && binding.Short.Kind == ButtonBindingStore.ActionKind.SimConnect
                                    && string.Equals(binding.Short.SimEvent, resolved.SimEvent, StringComparison.OrdinalIgnoreCase);
                                // A prefixed SimConnect release event that equals the binding's
                                // Short event (ignoring case) is not executed.
                                if (!isSimConnectDuplicate)
                                    ExecuteSimDebounced(resolved, nowTicks);
                            }
                        }
                    }
                }
                // The generation is stamped even when the gate blocked the release, so this edge
                // cannot fire it again.
                _shotReleaseGen[i] = _edgeGen[i];
                // Reset Release (Step requires release-pulse; Exclusive/Latching need allowRelease gate)
                if (allowRelease && binding.ReleaseResetStep)
                    _currentStepIndex[i] = 0;
            }

            // ── KeyUp safety net: release held chord after burst or safety timeout ──
            // If a chord is still held, release it when no burst is pending
            // or the burst timestamp expires.
            // queuedReleaseChord handles the case where a release happened during burst
            // (e.g., Short press while Long holds the same chord).
            if (_heldKeyboardChord[i] != null)
            {
                // A held chord is released when no burst is pending or its deadline has passed; a
                // chord pressed in this call with a positive burst constant stays down until a
                // later check.
                if (_shortBurstReleaseTicks[i] == 0 || nowTicks >= _shortBurstReleaseTicks[i])
                {
                    // All three chord fields are cleared together so that neither the later hard
                    // timeout nor a later pass releases the same chord again.
                    try { KeyboardSender.ReleaseChord(_heldKeyboardChord[i]!); } catch { }
                    _heldKeyboardChord[i] = null;
                    _shortBurstReleaseTicks[i] = 0;
                    _heldChordHardReleaseTicks[i] = 0;
                }
            }

            // Desactivar continuous hold (owned check: pendant press or sequence)
            bool holdWasPending = _holdPendingTicks[i] != 0;
            // A hold that was still pending only needs its repeat timer stopped; setting it to
            // long.MaxValue means the repeat deadline can never be reached.
            _holdPendingTicks[i] = 0;
            if (holdWasPending) { _nextRepeatTicks[i] = long.MaxValue; }
            else if (_heldHoldSpec[i] != null)
            {
                var molhc = _heldHoldSpec[i];
                _heldHoldSpec[i] = null;
                // Keyboard hold specs are not passed to EndHold here; only non-keyboard specs are
                // ended through ActionExecutor.
                if (!(molhc.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(molhc.KeyboardChord)))
                    ActionExecutor.EndHold(molhc);
                _nextRepeatTicks[i] = long.MaxValue;
            }
            else if (_heldHoldSeq[i] != null || (binding.HoldActionMode == 1 && binding.HoldSequence != null && binding.HoldSequence.Count > 0))
            {
                // The binding's HoldSequence is used when no sequence was stored as held; with
                // _holdSeqIndex at -1 the drain is skipped and nothing is released.
                var activeSeq = _heldHoldSeq[i] ?? binding.HoldSequence;
                // Step 1: Drain — begin every Hold step that has not been started yet.
                if (_holdSeqIndex[i] >= 0)
                {
                    // Draining begins every remaining step so the release pass below can end all
                    // of them. Example: 4 steps and index 2 begins steps 2 and 3 and leaves the
                    // index at 4.
                    while (_holdSeqIndex[i] < activeSeq.Count)
                    {
                        var stepd = activeSeq[_holdSeqIndex[i]];
                        // Steps whose action is null, None or Pause are neither begun here nor
                        // released below.
                        if (stepd?.Action != null && stepd.Action.Kind != ButtonBindingStore.ActionKind.None && stepd.Action.Kind != ButtonBindingStore.ActionKind.Pause)
                        {
                            ActionExecutor.BeginHold(stepd.Action);
                        }
                        _holdSeqIndex[i]++;
                    }
                }
                // Step 2: Release — check drained indices (activeSeq[0..min(HoldSeqIndex, count))
                {
                    // The clamp turns an index of -1 into 0 and caps it at the list length, so
                    // only steps that were begun get released; in the example all 4 are released.
                    int drain = Math.Max(0, Math.Min(_holdSeqIndex[i], activeSeq.Count));
                    for (int d = 0; d < drain; d++)
                    {
                        var stepd = activeSeq[d];
                        if (stepd?.Action != null && stepd.Action.Kind != ButtonBindingStore.ActionKind.None && stepd.Action.Kind != ButtonBindingStore.ActionKind.Pause)
                        {
                            // Non-keyboard steps end through ActionExecutor.EndHold, while
                            // keyboard steps with a chord are released directly through
                            // KeyboardSender.
                            if (!(stepd.Action.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(stepd.Action.KeyboardChord)))
                                ActionExecutor.EndHold(stepd.Action);
                            else
                                KeyboardSender.ReleaseChord(stepd.Action.KeyboardChord!);
                        }
                    }
                }
                // Resetting the index to -1 and clearing the stored sequence marks the hold
                // sequence as idle for the next press.
                _holdSeqIndex[i] = -1;
                _holdSeqNextTicks[i] = 0;
                _heldHoldSeq[i] = null;
                _nextRepeatTicks[i] = long.MaxValue;
            }
            else if (binding.Hold != null)
                _nextRepeatTicks[i] = long.MaxValue;

            // ── Hard timeout: release held Long chord after safety window ──
            // Catches stuck keys if HW doesn't send the expected release edge.
            if (_heldKeyboardChord[i] != null && _heldChordHardReleaseTicks[i] != 0 && nowTicks >= _heldChordHardReleaseTicks[i])
            {
                // The hard timeout releases a chord whose safety deadline has passed even when its
                // burst deadline has not, clearing all three chord fields.
                try { KeyboardSender.ReleaseChord(_heldKeyboardChord[i]!); } catch { }
                _heldKeyboardChord[i] = null;
                _shortBurstReleaseTicks[i] = 0;
                _heldChordHardReleaseTicks[i] = 0;
            }

            // Lockout: block short until cooldown expires.
            // This prevents click-release bounces in DCS flags from spamming shorts.
            _postReleaseLockUntil[i] = nowTicks + _postReleaseLockoutTicks;

            // Manejo de Double Tap: preparar estado para segundo tap
            bool shouldWaitDoubleTap = (binding.DoubleTap != null ||
                (binding.DoubleTapActionMode == 1 && binding.DoubleTapSequence != null && binding.DoubleTapSequence.Count > 0) ||
                (binding.DoubleTapActionMode >= 2 && binding.DoubleTapStep != null && binding.DoubleTapStep.Count > 0) ||
                binding.DoubleTapToggleSeq);
            // Any kind of double-tap action makes the release decide whether to wait for a second
            // tap; without one, waiting is always turned off.
            if (shouldWaitDoubleTap)
            {
                // Waiting starts only when neither a double tap nor a long press fired on this
                // press, and the release time is stored for measuring the gap to the next tap.
                if (!_doubleTapFired[i] && !_longFired[i])
                {
                    _waitingForSecondTap[i] = true;
                    _lastTapReleaseTicks[i] = nowTicks;
                }
                else
                {
                    _waitingForSecondTap[i] = false;
                }
            }
            else
            {
                _waitingForSecondTap[i] = false;
            }

            // The per-tap suppression flags are cleared only after all the short and release gates
            // above have read them.
            _suppressShortOnRelease[i] = false;
            _shortFiredThisTap[i] = false;

            // Reset press state (after all gates have been evaluated)
            _pressStart[i] = 0;
            // The press start and long flag are reset last because every duration and gate check
            // above depends on them; a zero press start then blocks these actions until the next
            // press is recorded.
            _longFired[i] = false;
        } // end HandleButtonRelease

    } // end Session
} // end GlobalInputRuntime
