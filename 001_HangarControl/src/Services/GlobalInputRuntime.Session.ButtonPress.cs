/*
 * Handles the press edge of one button on this joystick session. It clears the per-button gesture
 * flags, raises the press flag triggers, then decides in order: complete a pending double-tap and
 * stop; otherwise fire an immediate short action; otherwise run gated primary toggle, step or
 * sequence content when no double-tap or hold is configured; and finally either start the hold
 * phase or defer it. HasShortAction decides whether that deferral applies, and StartHold begins
 * the hold work. All state lives in arrays indexed by the button number, and the values left in
 * fields such as _suppressShortOnRelease, _longFired, _holdPendingTicks and _nextRepeatTicks carry
 * this press forward to later events for the same button.
 */
using System;
using System.Collections.Concurrent;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.Input;

namespace HangarControl.Services
{
    /// <summary>Shared host-wide input runtime.</summary>
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        /// <summary>State and binding logic for one allocated joystick.</summary>
        private sealed partial class Session : IDisposable
        {
            // ─── Engagement-based processing ─────────────────────────────

            private void HandleButtonPress(int i, CompiledBinding binding, long nowTicks)
            {
                // Record press start
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[PRESS] Button {i}: Setting _pressStart={nowTicks:X}, _nextRepeatTicks will be set in {binding.HoldRepeatMs}ms");
                // The press start is stored in the same tick units as nowTicks, which every
                // deadline computed below is also based on.
                _pressStart[i] = nowTicks;
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[PRESS-CONFIRM] Button {i}: _pressStart set to {nowTicks:X}");
                // Clearing these four flags makes every press begin with no gesture fired; the
                // double-tap, short and gate branches below set them again as they decide.
                _longFired[i] = false;
                _doubleTapFired[i] = false;
                _shortFiredThisTap[i] = false;
                _suppressShortOnRelease[i] = false;

                // Evaluate flag triggers for button press event
                try
                {
                    // Flag triggers run on every press before any action is chosen: a
                    // "SinglePress" event and a "Hold" state of true. An exception from either
                    // call is logged and swallowed, so the button's own actions below still run.
                    HangarControl.Services.ControlBindings.FlagRuntimeService.Instance
                        .EvaluateHardwareTriggers(_deviceId, i, "SinglePress");
                    // Also evaluate HOLD state (true on press, false on release)
                    HangarControl.Services.ControlBindings.FlagRuntimeService.Instance
                        .EvaluateHardwareTriggersWithState(_deviceId, i, "Hold", true);
                }
                catch (Exception ex)
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[FLAG] Error evaluating press triggers for button {i}: {ex.Message}");
                }

                // Optional: log the conditional actions of the primary binding
                // (Diagnostic logging on every press spams buffer, disabled by default)
                // Enable via: _logVerboseDebug = true; for short-term troubleshooting
                if (_logVerboseDebug && binding.Short?.ConditionalActions != null && binding.Short.ConditionalActions.Count > 0)
                {
                    // This block runs only when _logVerboseDebug is set and Short has at least one
                    // conditional action; it writes a header, one line per entry and the primary
                    // kind.
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[DIAG] Button {i} has {binding.Short.ConditionalActions.Count} conditional action(s):");
                    for (int j = 0; j < binding.Short.ConditionalActions.Count; j++)
                    {
                        var ca = binding.Short.ConditionalActions[j];
                        HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"  [DIAG] ConditionalAction[{j}]: Condition={(ca.Condition != null ? "EXISTS" : "NULL")}, Action={ca.Action?.Kind.ToString() ?? "NULL"}");
                    }
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[DIAG] Button {i} PRIMARY action: Kind={binding.Short.Kind}");
                }

                // ── Double-tap ───────────────────────────────────────────
                bool dtConfigured = binding.DoubleTap != null
                               || (binding.DoubleTapActionMode == 1 && binding.DoubleTapSequence != null && binding.DoubleTapSequence.Count > 0)
                               || (binding.DoubleTapActionMode >= 2 && binding.DoubleTapStep != null && binding.DoubleTapStep.Count > 0)
                               || binding.DoubleTapToggleSeq;
                // dtConfigured is true for a plain DoubleTap action, a non-empty sequence in mode
                // 1, a non-empty step list in mode 2 or above, or the toggle-sequence flag. A
                // second tap is only considered when _waitingForSecondTap was left set for this
                // button.
                if (dtConfigured && _waitingForSecondTap[i])
                {
                    // The window is measured from the previous release, not the previous press.
                    // Example: a 300 ms window and a release at T; a press at T+250 ms is a
                    // double-tap, while one at T+350 ms falls through as a fresh first tap.
                    long window = MsToTicks(binding.DoubleTapWindowMs);
                    long releaseTicks = _lastTapReleaseTicks[i];
                    if (nowTicks - releaseTicks <= window)
                    {
                        // Mode 0 skips the gate entirely; any other mode must pass GatePasses for
                        // the "DoubleTap" event before anything fires.
                        bool dtGatePass = binding.DoubleTapActionMode == 0
                                        || GatePasses(binding.DoubleTapGate, i, "DoubleTap");
                        // The toggle sequence is tried first; only when it returns false do the
                        // step, sequence and plain action branches run, in that priority.
                        if (dtGatePass && !TryFireToggleSequence(i, binding.DoubleTapActionMode,
                                binding.DoubleTapToggleOnSeq, binding.DoubleTapToggleOffSeq,
                                binding.DoubleTapStep, nowTicks))
                        {
                            if (binding.DoubleTapActionMode >= 2 && binding.DoubleTapStep != null && binding.DoubleTapStep.Count > 0)
                            {
                                // The modulo keeps the index in range even when the stored value
                                // is larger than this list, since _currentStepIndex is one counter
                                // per button shared by short, double-tap and hold steps. Example:
                                // index 5 with 3 steps fires step 2 and stores 0.
                                int stepIndex = _currentStepIndex[i] % binding.DoubleTapStep.Count;
                                var doubleTapAction = binding.DoubleTapStep[stepIndex];
                                var resolvedAction = EvaluateAction(doubleTapAction, _deviceId, i, nowTicks);
                                if (resolvedAction != null)
                                {
                                    if (resolvedAction.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolvedAction.KeyboardChord))
                                        SendChordDebounced(resolvedAction.KeyboardChord, nowTicks, resolvedAction);
                                    else
                                        ExecuteSimDebounced(resolvedAction, nowTicks);
                                }
                                // The index advances whether or not the step resolved to an
                                // action, so a step that yields null is still skipped past.
                                _currentStepIndex[i] = (stepIndex + 1) % binding.DoubleTapStep.Count;
                                _stepModeUsed[i] = true;
                            }
                            else if (binding.DoubleTapActionMode == 1 && binding.DoubleTapSequence != null && binding.DoubleTapSequence.Count > 0)
                            {
                                // A sequence already running on this button is not restarted.
                                // Otherwise the version counter is bumped and the button's release
                                // queue is cleared under _seqQueueGate before the new sequence
                                // fires, the same order every sequence start in this method uses.
                                if (!_seqRunning[i])
                                {
                                    _seqVersion[i]++;
                                    lock (_seqQueueGate) _seqReleaseQueue[i].Clear();
                                    FireSequenceWithPulse(i, binding.DoubleTapSequence);
                                }
                            }
                            else if (binding.DoubleTap != null)
                            {
                                var dtResolved = EvaluateAction(binding.DoubleTap, _deviceId, i, nowTicks);
                                if (dtResolved != null)
                                {
                                    if (dtResolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(dtResolved.KeyboardChord))
                                    {
                                        // Unlike the step branch, a keyboard double-tap chord is
                                        // also tracked as held and given a burst release deadline
                                        // of nowTicks plus _shortBurstTicksConst.
                                        SendChordDebounced(dtResolved.KeyboardChord, nowTicks, dtResolved);
                                        // Treat DT chords as held with hard safety release
                                        TrackHeldChord(i, dtResolved.KeyboardChord);
                                        _shortBurstReleaseTicks[i] = nowTicks + _shortBurstTicksConst;
                                    }
                                    else ExecuteSimDebounced(dtResolved, nowTicks);
                                }
                            }
                        }

                        // Evaluate TRIGGER conditions for DoubleTap event
                        try
                        {
                            // The DoubleTap trigger event is raised for every second tap inside
                            // the window, even when the gate failed or nothing resolved.
                            HangarControl.Services.ControlBindings.FlagRuntimeService.Instance
                                .EvaluateHardwareTriggers(_deviceId, i, "DoubleTap");
                        }
                        catch (Exception ex)
                        {
                            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[FLAG] Error evaluating DoubleTap triggers for button {i}: {ex.Message}");
                        }
                        // The step reset applies only after a passing gate. The flags set next
                        // mark the gesture as consumed, and the return skips all short and hold
                        // setup for this press.
                        if (dtGatePass && binding.DoubleTapResetStep) _currentStepIndex[i] = 0;
                        _doubleTapFired[i] = true;
                        _waitingForSecondTap[i] = false;
                        _suppressShortOnRelease[i] = true;
                        _longFired[i] = true; // prevent sub-timer from firing HOLD
                        return;
                    }
                }
                // Any press reaching this point ends a pending second-tap wait, whether the window
                // expired or double-tap is not configured.
                _waitingForSecondTap[i] = false;
                // fall through to treat this press as a fresh 1st tap

                // ── Fire SHORT action BEFORE starting HOLD phase ──────────
                bool hasShortAction = binding.Hold == null
                                   && binding.HoldSequence == null
                                   && binding.HoldStep == null
                                   && binding.Long == null
                                   && binding.LongSequence == null
                                   && binding.LongStep == null
                                   && binding.DoubleTap == null
                                   && binding.DoubleTapSequence == null
                                   && binding.DoubleTapStep == null
                                   && !binding.LongToggleSeq
                                   && !binding.HoldToggleSeq
                                   && !binding.DoubleTapToggleSeq
                                   && (binding.Sequence == null || binding.Sequence.Count == 0)
                                   && (binding.Step == null || binding.Step.Count == 0)
                                   && binding.ShortActionMode == 0
                                   && binding.Short != null;
                // hasShortAction above is true only for a Short action in mode 0 with no hold,
                // long, double-tap, step, sequence or toggle content, so nothing can be ambiguous
                // and it fires on press. These two overrides also force it, in mode 0, for a DCS
                // command with timed hold and pulse, or a keyboard action marked KeyboardHold,
                // even when other gestures exist.
                if (binding.Short != null && binding.Short.Kind == ButtonBindingStore.ActionKind.DcsCommand && binding.Short.DcsSimTimedHold && binding.Short.DcsPulse
                    && binding.ShortActionMode == 0)
                {
                    hasShortAction = true;
                }
                if (binding.Short != null && binding.Short.Kind == ButtonBindingStore.ActionKind.Keyboard && binding.Short.KeyboardHold
                    && binding.ShortActionMode == 0)
                {
                    hasShortAction = true;
                }

                // Inside the cooldown this whole block is skipped, and _suppressShortOnRelease
                // keeps the false value set at the top of the method.
                if (hasShortAction && nowTicks >= _nextAllowedShortTicks[i])
                {
                    // Comparing _shotShortGen with _edgeGen lets the short action fire once per
                    // edge generation; if it already fired for this generation, only suppression
                    // and the cooldown are refreshed below.
                    if (_shotShortGen[i] != _edgeGen[i])
                    {
                        // Determine burst count based on stimulus magnitude
                        int burstCount = 1;
                        // A button counts as an encoder either from the cached per-button flag or
                        // from an EncoderManager lookup by the device id string.
                        bool isEnc = _isEncoderButton[i] ||
                                     EncoderManager.Instance.IsEncoderButton(_deviceId.ToString(), i);
                        if (isEnc)
                        {
                            // Use per-device lastBurstCount as proxy for magnitude tiers:
                            // 1‑2 → 1 AP change, 3‑5 → 2, 6‑11 → 4, 12+ → 8
                            int magnitude = Math.Abs(_lastBurstCount[i]);
                            // Magnitude comes from the absolute _lastBurstCount. Example: a count
                            // of -7 gives magnitude 7, in the 6 to 11 tier, so the action repeats
                            // 4 times; a count of 2 stays at 1.
                            if (magnitude >= 3 && magnitude < 6) burstCount = 2;
                            else if (magnitude >= 6 && magnitude < 12) burstCount = 4;
                            else if (magnitude >= 12) burstCount = 8;
                        }

                        // The scope from ApBugBurst.Repeat lives until the end of the enclosing
                        // block, covering the repeat loop and the generation update after it.
                        using var burstScope = ApBugBurst.Repeat(burstCount); // dispose scope at end of block
                        // _accelRepeat is forced true for every repeat after the first and
                        // restored in the finally block, so an exception in the loop cannot leave
                        // it changed.
                        bool prevAccelRepeat = _accelRepeat;
                        try
                        {
                            for (int repeat = 0; repeat < burstCount; repeat++)
                            {
                                _accelRepeat = prevAccelRepeat || repeat > 0;
                                // The action is resolved again for each repeat; a null result
                                // skips only that repeat.
                                var shortResolved = EvaluateAction(binding.Short, _deviceId, i, nowTicks);
                                if (shortResolved == null) continue;
                                if (shortResolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(shortResolved.KeyboardChord))
                                {
                                    // Keyboard chords fire at most once per press, whatever
                                    // burstCount is.
                                    if (repeat > 0) break; // keyboard bursts are suppressed
                                    // A new chord is sent only when no burst release is pending
                                    // and no chord is held. With KeyboardHold both deadlines are
                                    // zero; otherwise a burst release follows after
                                    // _shortBurstTicksConst and a hard release after
                                    // HeldChordSafetyMs.
                                    if (_shortBurstReleaseTicks[i] == 0 && _heldKeyboardChord[i] == null)
                                    {
                                        SendChordDebounced(shortResolved.KeyboardChord, nowTicks, shortResolved);
                                        _heldKeyboardChord[i] = shortResolved.KeyboardChord;
                                        if (shortResolved.KeyboardHold)
                                        {
                                            _shortBurstReleaseTicks[i] = 0; // held until button release
                                            _heldChordHardReleaseTicks[i] = 0;
                                        }
                                        else
                                        {
                                            _shortBurstReleaseTicks[i] = nowTicks + _shortBurstTicksConst;
                                            _heldChordHardReleaseTicks[i] = nowTicks + MsToTicks(HeldChordSafetyMs);
                                        }
                                    }
                                    else
                                    {
                                        // While a chord is still pending, the new one is queued
                                        // with the current edge generation, and any future burst
                                        // release deadline is pulled back to nowTicks so the
                                        // pending chord is due at once.
                                        _queuedReleaseChord[i] = shortResolved.KeyboardChord;
                                        _queuedReleaseGen[i] = _edgeGen[i];
                                        if (_shortBurstReleaseTicks[i] > nowTicks)
                                            _shortBurstReleaseTicks[i] = nowTicks;
                                    }
                                }
                                else
                                {
                                    // Only this call passes the button index to
                                    // ExecuteSimDebounced; the other calls in this file omit it.
                                    ExecuteSimDebounced(shortResolved, nowTicks, i);
                                }
                            }
                        }
                        finally
                        {
                            _accelRepeat = prevAccelRepeat;
                        }
                        // The generation is recorded after the loop, so a later call for the same
                        // edge does not fire again.
                        _shotShortGen[i] = _edgeGen[i];
                        _shortFiredThisTap[i] = true;
                        if (binding.ShortResetStep) _currentStepIndex[i] = 0;
                    }
                    _suppressShortOnRelease[i] = true;
                    // The cooldown restarts whenever it had expired, including presses whose
                    // generation had already fired.
                    _nextAllowedShortTicks[i] = nowTicks + _shortCooldownTicks;
                }

                // ── Now setup HOLD phase (for timing) ────────────────────
                bool longConfigured = binding.Long != null
                                   || binding.LongSequence != null
                                   || binding.LongStep != null
                                   || binding.Hold != null
                                   || binding.HoldSequence != null
                                   || binding.HoldStep != null
                                   || binding.LongToggleSeq
                                   || binding.HoldToggleSeq;

                // shortOnlyCandidate marks a binding whose only content is primary but not
                // immediate: a nonzero ShortActionMode, or a non-empty Step or Sequence list.
                bool shortOnlyCandidate = !dtConfigured
                                       && !longConfigured
                                       && !hasShortAction
                                       && (binding.ShortActionMode != 0
                                           || (binding.Step != null && binding.Step.Count > 0)
                                           || (binding.Sequence != null && binding.Sequence.Count > 0));

                // Primary toggle, step and sequence content fires on press only when neither
                // double-tap nor long or hold content is configured; otherwise this block is
                // skipped.
                if (!dtConfigured && !longConfigured)
                {
                    // Mode 0 needs no gate. A failing gate suppresses the short action on release
                    // and cancels the step reset below.
                    bool gatePasses = binding.ShortActionMode == 0
                        || GatePasses(binding.ShortGate, i, "Short");
                    if (!gatePasses)
                    {
                        _suppressShortOnRelease[i] = true;
                        shortOnlyCandidate = false;
                    }
                    else
                    {
                        // Toggle mode: the parity of _currentStepIndex picks the on or off
                        // sequence. Example: index 0 fires the on sequence and stores 1; the next
                        // press fires the off sequence and stores 0. An empty chosen sequence
                        // falls back to ShortStep at that parity.
                        if (binding.ShortActionMode == 3 // Toggle
                            && (binding.ShortToggleOnSeq != null && binding.ShortToggleOnSeq.Count > 0
                                || binding.ShortToggleOffSeq != null && binding.ShortToggleOffSeq.Count > 0))
                        {
                            int toggleIdx = _currentStepIndex[i] % 2;
                            var seq = toggleIdx == 0 ? binding.ShortToggleOnSeq : binding.ShortToggleOffSeq;
                            if (seq != null && seq.Count > 0 && !_seqRunning[i])
                            {
                                _seqVersion[i]++;
                                lock (_seqQueueGate) _seqReleaseQueue[i].Clear();
                                FireSequenceWithPulse(i, seq);
                            }
                            else if (seq == null || seq.Count == 0)
                            {
                                if (binding.ShortStep != null && toggleIdx < binding.ShortStep.Count)
                                {
                                    var toggleStep = binding.ShortStep[toggleIdx];
                                    var resolved = EvaluateAction(toggleStep, _deviceId, i, nowTicks);
                                    if (resolved != null)
                                    {
                                        if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                                            SendChordDebounced(resolved.KeyboardChord, nowTicks, resolved);
                                        else
                                            ExecuteSimDebounced(resolved, nowTicks);
                                    }
                                }
                            }
                            // The parity flips even when a running sequence blocked the start, so
                            // the next press picks the other side.
                            _currentStepIndex[i] = (_currentStepIndex[i] + 1) % 2;
                            _suppressShortOnRelease[i] = true;
                        }
                        else if (binding.ShortActionMode >= 2 && binding.ShortStep != null && binding.ShortStep.Count > 0)
                        {
                            // Indexed step action
                            int stepIndex = _currentStepIndex[i] % binding.ShortStep.Count;
                            var stepAction = binding.ShortStep[stepIndex];
                            var resolved = EvaluateAction(stepAction, _deviceId, i, nowTicks);
                            if (resolved != null)
                            {
                                if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                                    SendChordDebounced(resolved.KeyboardChord, nowTicks, resolved);
                                else
                                    ExecuteSimDebounced(resolved, nowTicks);
                            }
                            // Example: with 3 steps and a stored index of 2, step 2 fires and 0 is
                            // stored for the next press.
                            _currentStepIndex[i] = (stepIndex + 1) % binding.ShortStep.Count;
                            _stepModeUsed[i] = true;
                            _suppressShortOnRelease[i] = true;
                        }
                        else if (binding.ShortActionMode == 1 && binding.ShortSequence != null && binding.ShortSequence.Count > 0)
                        {
                            // When a sequence is already running the press does nothing here, and
                            // _suppressShortOnRelease stays false.
                            if (!_seqRunning[i])
                            {
                                _seqVersion[i]++;
                                _suppressShortOnRelease[i] = true;
                                lock (_seqQueueGate) _seqReleaseQueue[i].Clear();
                                FireSequenceWithPulse(i, binding.ShortSequence);
                            }
                        }
                        else if (binding.Step != null && binding.Step.Count > 0)
                        {
                            // The plain Step list is reached only when none of the mode-specific
                            // branches above matched, so those take priority.
                            int stepIndex = _currentStepIndex[i] % binding.Step.Count;
                            var stepAction = binding.Step[stepIndex];
                            var resolved = EvaluateAction(stepAction, _deviceId, i, nowTicks);
                            if (resolved != null)
                            {
                                if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                                    SendChordDebounced(resolved.KeyboardChord, nowTicks, resolved);
                                else
                                    ExecuteSimDebounced(resolved, nowTicks);
                            }
                            _currentStepIndex[i] = (stepIndex + 1) % binding.Step.Count;
                            _stepModeUsed[i] = true; // let gesture arbiter skip universal fallback
                            _suppressShortOnRelease[i] = true;
                        }
                        else if (binding.Sequence != null && binding.Sequence.Count > 0 && !_seqRunning[i])
                        {
                            // Unlike the mode 1 branch, a running sequence makes this condition
                            // false, so the press is not suppressed.
                            _seqVersion[i]++;
                            _suppressShortOnRelease[i] = true;
                            lock (_seqQueueGate) _seqReleaseQueue[i].Clear();
                            FireSequenceWithPulse(i, binding.Sequence);
                        }
                    }
                }

                // Reset step index after a gated primary action when configured
                if (shortOnlyCandidate && binding.ShortResetStep)
                    _currentStepIndex[i] = 0;

                // ── Long-press: start HOLD evaluation for timing ────
                // HOLD is HOLD when timeout occurs WITHOUT button release
                bool longOnly = binding.Hold != null
                             || (binding.HoldActionMode == 1 && binding.HoldSequence != null && binding.HoldSequence.Count > 0)
                             || (binding.HoldActionMode >= 2 && binding.HoldStep != null && binding.HoldStep.Count > 0)
                             || binding.HoldToggleSeq;

                // Gate the HOLD action too. Must happen BEFORE the ShortThenLong deferral —
                // otherwise the deferral sets _holdPendingTicks, then StartHold's gate-strip
                // coerces HoldActionMode to 0 (which has no short-action content of its own)
                // and silently drops whatever's still sitting in the Hold* fields.
                if (longOnly && binding.HoldActionMode != 0
                    && !GatePasses(binding.HoldGate, i, "Hold"))
                {
                    // In any nonzero hold mode a failing hold gate disables the hold for this
                    // press only.
                    longOnly = false;
                }

                // ShortThenLong gesture: if the button has BOTH a short action AND a hold
                // action configured, defer hold until ShortPressMaxMs elapses with button
                // still pressed. A tap in that window releases the button and fires only
                // the primary action — unambiguous to the user.
                _holdPendingTicks[i] = 0;
                // _holdPendingTicks is cleared first so a press without deferral never keeps an
                // older deadline. With both hold and primary content, the hold waits
                // ShortPressMaxMs (example: press at T with 250 ms gives T+250 ms) and repeats are
                // disabled meanwhile.
                if (longOnly && HasShortAction(binding))
                {
                    _holdPendingTicks[i] = nowTicks + MsToTicks(binding.ShortPressMaxMs);
                    _nextRepeatTicks[i] = long.MaxValue;
                    return;
                }

                // longOnly may be false here, in which case StartHold only disables the repeat
                // timer.
                StartHold(i, binding, nowTicks, longOnly);
            }

            /// <summary>True when the binding has any primary (tap-like) action configured.
            /// Used to gate ShortThenLong gesture activation.</summary>
            private static bool HasShortAction(CompiledBinding binding)
            {
                // Unlike the local hasShortAction in HandleButtonPress, this counts any primary
                // content, including steps, sequences and toggles, regardless of other configured
                // gestures; it returns false only when none exists.
                if (binding.Short != null) return true;
                if (binding.ShortActionMode == 1 && binding.ShortSequence != null && binding.ShortSequence.Count > 0) return true;
                if (binding.ShortActionMode >= 2 && binding.ShortStep != null && binding.ShortStep.Count > 0) return true;
                if (binding.ShortActionMode == 3 && (
                        (binding.ShortToggleOnSeq?.Count > 0) ||
                        (binding.ShortToggleOffSeq?.Count > 0))) return true;
                if (binding.Sequence != null && binding.Sequence.Count > 0) return true;
                if (binding.Step != null && binding.Step.Count > 0) return true;
                return false;
            }

            /// <summary>Begin the HOLD phase — either immediately (plain hold binding) or
            /// after the ShortThenLong deferral window elapses without a button release.</summary>
            private void StartHold(int i, CompiledBinding binding, long nowTicks, bool hasHoldAction)
            {
                // Without a hold action the only effect is disabling repeats; with one, the
                // toggle, step, sequence and plain branches are tried in that priority.
                if (hasHoldAction)
                {
                    // A toggle that fired is one-shot, so no repeat is scheduled.
                    if (TryFireToggleSequence(i, binding.HoldActionMode, binding.HoldToggleOnSeq, binding.HoldToggleOffSeq, binding.HoldStep, nowTicks))
                    {
                        _nextRepeatTicks[i] = long.MaxValue;
                    }
                    else if (binding.HoldActionMode >= 2 && binding.HoldStep != null && binding.HoldStep.Count > 0)
                    {
                        // The same shared per-button index and modulo as the other step lists; a
                        // hold step fires once per hold and schedules no repeat.
                        int stepIndex = _currentStepIndex[i] % binding.HoldStep.Count;
                        var holdAction = binding.HoldStep[stepIndex];
                        var resolved = EvaluateAction(holdAction, _deviceId, i, nowTicks);
                        if (resolved != null)
                        {
                            if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(resolved.KeyboardChord))
                                SendChordDebounced(resolved.KeyboardChord, nowTicks, resolved);
                            else
                                ExecuteSimDebounced(resolved, nowTicks);
                        }
                        _currentStepIndex[i] = (stepIndex + 1) % binding.HoldStep.Count;
                        _stepModeUsed[i] = true;
                        _nextRepeatTicks[i] = long.MaxValue;
                    }
                    else if (binding.HoldActionMode == 1 && binding.HoldSequence != null && binding.HoldSequence.Count > 0)
                    {
                        // The sequence starts at index 0 with no pending time, is stored in
                        // _heldHoldSeq and advanced once right away; the regular repeat is
                        // disabled because the sequence keeps its own timing fields.
                        _holdSeqIndex[i] = 0;
                        _holdSeqNextTicks[i] = 0;
                        _nextRepeatTicks[i] = long.MaxValue;
                        _heldHoldSeq[i] = binding.HoldSequence;
                        AdvanceHoldSequence(i, binding, nowTicks);
                    }
                    else if (binding.Hold != null)
                    {
                        var holdResolved = EvaluateAction(binding.Hold, _deviceId, i, nowTicks);
                        if (holdResolved != null)
                        {
                            if (holdResolved.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(holdResolved.KeyboardChord))
                            {
                                // Three keyboard variants: continuous sends once and tracks the
                                // chord; a positive HoldRepeatMs tracks it, calls BumpHold instead
                                // of sending, and schedules the next repeat; otherwise the chord
                                // is sent once. All three zero the burst release and set a hard
                                // release after HeldChordSafetyMs.
                                if (binding.HoldContinuous)
                                {
                                    SendChordDebounced(holdResolved.KeyboardChord, nowTicks, holdResolved);
                                    TrackHeldChord(i, holdResolved.KeyboardChord);
                                    _nextRepeatTicks[i] = long.MaxValue;
                                    _shortBurstReleaseTicks[i] = 0;
                                    _heldChordHardReleaseTicks[i] = nowTicks + MsToTicks(HeldChordSafetyMs);
                                }
                                else if (binding.HoldRepeatMs > 0)
                                {
                                    TrackHeldChord(i, holdResolved.KeyboardChord);
                                    ActionExecutor.BumpHold(holdResolved);
                                    _nextRepeatTicks[i] = nowTicks + MsToTicks(binding.HoldRepeatMs);
                                    _shortBurstReleaseTicks[i] = 0;
                                    _heldChordHardReleaseTicks[i] = nowTicks + MsToTicks(HeldChordSafetyMs);
                                }
                                else
                                {
                                    SendChordDebounced(holdResolved.KeyboardChord, nowTicks, holdResolved);
                                    TrackHeldChord(i, holdResolved.KeyboardChord);
                                    _nextRepeatTicks[i] = long.MaxValue;
                                    _shortBurstReleaseTicks[i] = 0;
                                    _heldChordHardReleaseTicks[i] = nowTicks + MsToTicks(HeldChordSafetyMs);
                                }
                            }
                            else
                            {
                                // Any remembered hold on this button is ended before the new one
                                // begins, and the resolved spec is kept in _heldHoldSpec. The next
                                // repeat uses ContinuousHoldMs when continuous, else HoldRepeatMs
                                // when positive, else never.
                                EndRememberedHold(i);
                                ActionExecutor.BeginHold(holdResolved);
                                _heldHoldSpec[i] = holdResolved;
                                if (binding.HoldContinuous)
                                {
                                    _nextRepeatTicks[i] = nowTicks + MsToTicks(ContinuousHoldMs);
                                }
                                else if (binding.HoldRepeatMs > 0)
                                {
                                    _nextRepeatTicks[i] = nowTicks + MsToTicks(binding.HoldRepeatMs);
                                }
                                else
                                {
                                    _nextRepeatTicks[i] = long.MaxValue;
                                }
                            }
                        }
                    }

                    // The reset runs after every hold branch, including the step branch that just
                    // advanced the index, so with HoldResetStep set the next hold fires step 0
                    // again.
                    if (binding.HoldResetStep) _currentStepIndex[i] = 0;
                }
                else
                {
                    _nextRepeatTicks[i] = long.MaxValue; // no hold fires
                }
            }
        }
    }
}
