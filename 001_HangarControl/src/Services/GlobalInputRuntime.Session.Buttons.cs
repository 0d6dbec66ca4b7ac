/*
 * Turns one device's per-tick snapshot into button, hat and encoder actions. ProcessButtons first
 * resets step progressions when the spawn generation changes. It then drains the reader's burst
 * counts and zeroes the counts of TacPad-owned buttons before EncoderManager sees them. Each of up
 * to four hats is then run as eight virtual buttons at index count + pov*8, and each physical
 * button follows. Bursting encoder buttons go through claims, translations, WinWing brightness
 * overrides or HandleEncoderBurst; everything else goes to ProcessSingleButton. Every helper reads
 * and writes the same per-index state arrays, and the sequence release queues are guarded by
 * _seqQueueGate.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;
using HangarControl.Services.TacPad;

namespace HangarControl.Services
{
    /// <summary>
    /// Background input runtime: maps input-device events through the compiled binding model into actions.
    /// </summary>
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        /// <summary>One open input device being mapped: its own reader, prev[]/debounced[] baselines and
        ///  compiled-action cache. Down/up edges are detected in managed code against each device's own
        ///  prev[]/debounced[].</summary>
        private sealed partial class Session : IDisposable
        {
            /// <summary>
            /// True only while TacPad is active, its rules list physical button i, and that button
            /// is not in the handover set, which gives it back to its own binding.
            /// </summary>
            private bool TacPadHoldsButton(int i)
            {
                return _tpActive && _tpRules != null && _tpRules.Buttons.Contains(i) && !_tpHandover.Contains(i);
            }

            /// <summary>
            /// Hat ownership works per direction. The handover set stores hats as virtual indices
            /// _tpPhysCount + pov*8 + dir, so with 32 buttons, pov 1 dir 2 is checked as 42. Only
            /// pov 0..3 can be held.
            /// </summary>
            private bool TacPadHoldsHat(int pov, int dir)
            {
                return _tpActive && _tpRules != null && pov >= 0 && pov < 4
                    && (_tpRules.HatMasks[pov] & TacPadBridge.HatDirMask(dir)) != 0
                    && !_tpHandover.Contains(_tpPhysCount + pov * 8 + dir);
            }

            /// <summary>
            /// An out-of-range index, or any exception while resolving the stored binding, counts
            /// as not a handover slot.
            /// </summary>
            private bool IsHandoverSlot(int index)
            {
                if (index < 0 || index >= _compiledBindings.Length) return false;
                try { return TacPadBridge.IsHandover(ResolveStoredBinding(index)); }
                catch { return false; }
            }

            /// <summary>
            /// A button is checked by its index directly. A hat counts as handover if any direction
            /// set in its HatMask maps to a virtual index in the set. Other kinds and hat indices
            /// outside 0..3 give false.
            /// </summary>
            private bool IsHandoverControl(TacPadBridge.Control c, HashSet<int> handover)
            {
                if (c.Kind == TacPadBridge.ControlKind.Button)
                    return handover.Contains(c.Index);
                if (c.Kind != TacPadBridge.ControlKind.Hat || c.Index < 0 || c.Index >= 4)
                    return false;
                int baseIdx = _tpPhysCount + c.Index * 8;
                for (int dir = 0; dir < 8; dir++)
                {
                    if ((TacPadBridge.HatDirMask(dir) & c.HatMask) != 0 && handover.Contains(baseIdx + dir))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Returns the button state consumers should see. While TacPad holds the slot, a raw
            /// press is latched and reported as released. Once TacPad lets go, the latch keeps
            /// reporting released while the switch is still down. The first raw-up clears it, so
            /// the next real press comes through as a fresh down. A negative slot passes through
            /// unchanged.
            /// </summary>
            private bool TacPadFilter(int slot, bool rawNow, bool heldByTacPad)
            {
                if (slot < 0) return rawNow;
                if (heldByTacPad)
                {
                    // Latch the press so the physical release is swallowed once TacPad lets go.
                    if (rawNow)
                    {
                        // The latch array grows lazily, to at least the size of _prev, so later
                        // slots rarely force another resize.
                        if (_tpLatch.Length <= slot)
                            Array.Resize(ref _tpLatch, Math.Max(slot + 1, _prev.Length));
                        _tpLatch[slot] = true;
                    }
                    return false;
                }
                // This is a latched slot whose TacPad hold has ended; it stays suppressed until
                // the physical release.
                if (slot < _tpLatch.Length && _tpLatch[slot])
                {
                    if (rawNow) return false;
                    _tpLatch[slot] = false;
                }
                return rawNow;
            }

            /// <summary>
            /// True when the slot index is in range and resolves to a non-null stored binding;
            /// exceptions count as unbound.
            /// </summary>
            private bool HasButtonBinding(int index)
            {
                if (index < 0 || index >= _compiledBindings.Length) return false;
                try { return ResolveStoredBinding(index) != null; }
                catch { return false; }
            }

            /// <summary>
            /// True when any direction selected in mask has a binding at its virtual index. For
            /// example, mask bits for dirs 0 and 1 on pov 2 check _tpPhysCount+16 and +17.
            /// </summary>
            private bool HasHatBinding(int pov, int mask)
            {
                if (pov < 0 || pov >= 4) return false;
                int baseIdx = _tpPhysCount + pov * 8;
                for (int dir = 0; dir < 8; dir++)
                {
                    if ((TacPadBridge.HatDirMask(dir) & mask) != 0 && HasButtonBinding(baseIdx + dir))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Looks in the active scope first, then walks the inheritance scopes in order until
            /// one yields a binding. A binding counts only if it has at least one segment or a
            /// non-blank RPN expression. Any exception reads as no binding.
            /// </summary>
            private bool HasAxisBinding(int axisIndex)
            {
                try
                {
                    var binding = _axisStore.Load(_activeAxisScopedId, axisIndex);
                    for (int k = 0; binding == null && k < _inheritanceAxisScopedIds.Length; k++)
                        binding = _axisStore.Load(_inheritanceAxisScopedIds[k], axisIndex);
                    if (binding == null) return false;
                    // Both properties are read by reflection at runtime; if a property is absent,
                    // the lookup gives null and that test simply fails.
                    var segments = binding.GetType().GetProperty("Segments")?.GetValue(binding) as ICollection;
                    if (segments != null && segments.Count > 0) return true;
                    return !string.IsNullOrWhiteSpace(binding.GetType().GetProperty("RpnExpression")?.GetValue(binding) as string);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Called once per tick with the latest device snapshot. The work order matters: bursts
            /// are drained and stripped before EncoderManager sees them, and hats are processed
            /// before physical buttons.
            /// </summary>
            private void ProcessButtons(DeviceSnapshot snap, Guid activeProfileId, long nowTicks)
            {
                var tmp = snap.Buttons;
                if (tmp == null) return;
                int count = tmp.Length;
                // The scratch array is reallocated only when the button count changes, so it
                // always has exactly one slot per HID button.
                if (_burstsScratch.Length != count)
                    _burstsScratch = new int[count];

                // A new spawn generation resets every step-progression slot that was used, so the
                // next press resolves as the first command in its progression.
                int gen = DcsSpawnGeneration;
                // _seenSpawnGen keeps the reset to once per generation change rather than once per
                // tick.
                if (gen != _seenSpawnGen)
                {
                    _seenSpawnGen = gen;
                    // Taking the shorter of the two arrays keeps the reset loop in bounds if their
                    // lengths ever differ.
                    int n = Math.Min(_stepModeUsed.Length, _currentStepIndex.Length);
                    for (int i = 0; i < n; i++)
                    {
                        if (_stepModeUsed[i])
                        {
                            _currentStepIndex[i] = 0;
                            _stepModeUsed[i] = false;
                        }
                    }
                }

                // Drain-and-clear this tick's burst counts.
                _reader.ConsumeButtonBursts(_burstsScratch);

                // Physical-control count = the snapshot's HID button count; POV-8 positions follow at
                // base index count + pov*8.
                _tpPhysCount = count;
                // TacPad: strip owned primary physicals from this device's per-tick bursts BEFORE the encoder
                // pipeline sees them — an owned button IS the quadrant press, and an un-stripped burst
                // would fire the original encoder binding in ADDITION to the quadrant.
                if (_tpRules != null || _tpLatch.Length > 0)
                    for (int i = 0; i < _burstsScratch.Length; i++)
                        if (TacPadHoldsButton(i) || (i < _tpLatch.Length && _tpLatch[i]))
                            _burstsScratch[i] = 0;
                // EncoderManager receives the stripped counts; the same array is read again below
                // for per-button dispatch.
                EncoderManager.Instance.OnButtonBursts(_deviceId.ToString(), _burstsScratch);
                int physCount = tmp.Length;

                // Process each POV-8 position as if it were a discrete button.
                int povN = Math.Max(0, Math.Min(4, snap.Povs?.Length ?? 0));
                // At most four hats are processed, even if the snapshot reports more.
                for (int p = 0; p < povN; p++)
                {
                    // Hat virtual indices sit directly after the physical buttons, eight per hat,
                    // matching the layout TacPadHoldsHat and HasHatBinding use.
                    int baseIdx = physCount + p * 8;
                    int hat = snap.Povs[p];
                    // The position is divided by 4500 and rounded, wrapping at 8. For example,
                    // 9000 gives slice 2, and 35000 gives 7.78, which rounds to 8 and wraps to 0.
                    // Negative values mean centered and give -1, so no slice is down.
                    int hatSlice = hat < 0 ? -1 : (int)Math.Round(hat / 4500.0) % 8;
                    for (int s = 0; s < 8; s++)
                    {
                        int vIdx = baseIdx + s;
                        // An ignored index has its outputs and tracking reset, then is skipped.
                        if (_ignoredButtons.Contains(vIdx))
                        {
                            ClearIgnoredButtonState(vIdx);
                            continue;
                        }
                        // At most one of the eight virtual buttons is down per hat per tick.
                        bool down = (hatSlice == s);
                        // TacPad POV: while a hat quadrant owns the slice it holds the pad; once released
                        // the original HAT assignment resumes. Sequence releases still drain.
                        if (_tpRules != null || _tpLatch.Length > 0)
                            down = TacPadFilter(vIdx, down, TacPadHoldsHat(p, s));
                        // Due sequence releases and scheduled burst releases are flushed before
                        // the new state is evaluated, so they go out on time even while the
                        // position is unchanged.
                        DrainSequenceReleaseQueue(vIdx, nowTicks);
                        HandleScheduledBurstRelease(vIdx, nowTicks);
                        ProcessSingleButton(vIdx, down, activeProfileId, nowTicks);
                    }
                }

                // Physical buttons are processed after the hats.
                for (int i = 0; i < count; i++)
                {
                    // Logs only button 0's burst, and only when verbose debugging is on.
                    if (_logVerboseDebug && i == 0 && _burstsScratch[i] > 0)
                        HcLog.Trace(MODULE_ID, $"[BURST] Button 0 has burst count = {_burstsScratch[i]}");

                    // An ignored button has its outputs and tracking reset, then is skipped.
                    if (_ignoredButtons.Contains(i))
                    {
                        ClearIgnoredButtonState(i);
                        continue;
                    }
                    // TacPadFilter runs even when the raw state is up, so a latch can be cleared
                    // on release. This branch is taken only when the filter suppresses a raw
                    // press.
                    if ((_tpRules != null || _tpLatch.Length > 0) && !TacPadFilter(i, tmp[i], TacPadHoldsButton(i)) && tmp[i])
                    {
                        // Quadrant(s) own this switch — surface it as released to every consumer below.
                        if (i < _burstsScratch.Length) _burstsScratch[i] = 0;
                        ProcessSingleButton(i, false, activeProfileId, nowTicks);
                        continue;
                    }
                    DrainSequenceReleaseQueue(i, nowTicks);
                    HandleScheduledBurstRelease(i, nowTicks);
                    // A burst is any non-zero count, in either direction.
                    bool hasBurst = (i < _burstsScratch.Length && _burstsScratch[i] != 0);
                    // The local flag is set by HandleEncoderBurst, so after one burst a control is
                    // treated as an encoder even when EncoderManager does not list it.
                    bool isEncBtn = _isEncoderButton[i] || EncoderManager.Instance.IsEncoderButton(_deviceId.ToString(), i);
                    if (hasBurst && isEncBtn)
                    {
                        // A claimed zone receives whole detents instead of actions. For example,
                        // with no exact pulses-per-detent value the divisor is 2, so 5 pulses give
                        // 2 detents and 1 pulse still gives 1.
                        if (GlobalInputRuntime.IsZoneClaimed(_deviceId, i))
                        {
                            int pulses = Math.Abs(_burstsScratch[i]);
                            int detents = Math.Max(1, pulses / (EncoderManager.Instance.ExactPulsesPerDetent(_deviceId, i) ?? 2));
                            _owner.RaiseClaimedEncoderSteps(_deviceId, i, detents);
                            _burstsScratch[i] = 0;
                            // Clearing _prev leaves no down state behind, so the next ordinary
                            // tick starts from released.
                            _prev[i] = false;
                            continue;
                        }
                        // The burst is left unzeroed here and is not dispatched through this path.
                        if (EncoderManager.Instance.HasBurstTranslation(_deviceId.ToString(), i))
                        {
                            _prev[i] = false;
                            continue;
                        }
                        // Brightness override on the WinWing FCU: pulses are halved into steps,
                        // with at least one step per burst.
                        if (EncoderManager.Instance.IsWinWingFcuDevice(_deviceId)
                            && HangarControl.Services.WinWing.WinWingRuntime.Instance.ShouldSuppressForBaroBrightnessOverride(i))
                        {
                            int pulses = Math.Abs(_burstsScratch[i]);
                            int detents = Math.Max(1, pulses / 2);
                            HangarControl.Services.WinWing.WinWingRuntime.Instance.HandleBaroBrightnessEncoderBurst(i, detents);
                            HcLog.Trace(MODULE_ID,
                                $"[GIR] Encoder {i} brightness override: {detents} step(s)");
                            _burstsScratch[i] = 0;
                            _prev[i] = false;
                            continue;
                        }
                        // Same override pattern for the PAP-3 F/O brightness, also at two pulses
                        // per step.
                        if (EncoderManager.Instance.IsWinWingFcuDevice(_deviceId)
                            && HangarControl.Services.WinWing.WinWingRuntime.Instance.ShouldSuppressForPap3FoBrightnessOverride(i))
                        {
                            int pulses = Math.Abs(_burstsScratch[i]);
                            int detents = Math.Max(1, pulses / 2);
                            HangarControl.Services.WinWing.WinWingRuntime.Instance.HandlePap3FoBrightnessEncoderBurst(i, detents);
                            HcLog.Trace(MODULE_ID,
                                $"[GIR] Encoder {i} PAP-3 F/O brightness override: {detents} step(s)");
                            _burstsScratch[i] = 0;
                            _prev[i] = false;
                            continue;
                        }

                        // For a control EncoderManager does not register, this only updates the
                        // local flag and the last burst count, and then the block below fires the
                        // binding.
                        HandleEncoderBurst(i, activeProfileId, nowTicks);

                        // A bursting control not registered as an encoder fires its short action once per
                        // two pulses.
                        if (!EncoderManager.Instance.IsEncoderButton(_deviceId.ToString(), i))
                        {
                            // Bindings are compiled lazily on first use.
                            if (_compiledBindings[i] == null) RecompileBinding(i, activeProfileId);
                            var cb = _compiledBindings[i];
                            if (cb != null && (cb.Short != null || cb.ShortActionMode != ShortActionModeKind.Normal))
                            {
                                int pulses = Math.Abs(_burstsScratch[i]);
                                // Two pulses make one press, with at least one: 5 pulses give 2
                                // presses, 1 pulse gives 1.
                                int pressCount = Math.Max(1, pulses / 2);
                                // A single pulsed DCS command is executed directly through ActionExecutor;
                                // everything else runs a press/release cycle per pulse.
                                bool singleDcs = cb.ShortActionMode == ShortActionModeKind.Normal
                                    && cb.Short != null
                                    && cb.Short.Kind == ButtonBindingStore.ActionKind.DcsCommand
                                    && !string.IsNullOrWhiteSpace(cb.Short.SimEvent)
                                    && cb.Short.DcsPulse;
                                // The repeat scope is held by using, so it stays open for every
                                // press in the loop and is disposed when the block ends.
                                using var _burst = ApBugBurst.Repeat(pressCount);
                                // The caller's repeat flag is saved here and restored in the
                                // finally, even if an action throws.
                                bool wasRepeat = this._accelRepeat;
                                try
                                {
                                for (int p = 0; p < pressCount; p++)
                                {
                                    // The first press keeps the caller's repeat flag; every later
                                    // press is marked as a repeat.
                                    this._accelRepeat = wasRepeat || p > 0;
                                    if (singleDcs)
                                    {
                                        // Re-evaluate per pulse so each pulse can pick the next step.
                                        var spec = EvaluateAction(cb.Short!, _deviceId, i, nowTicks);
                                        // The DCS command is given an automatic release after the
                                        // short delay, since no physical release will follow.
                                        if (spec != null) { ActionExecutor.Execute(spec); ScheduleDcsAutoRelease(spec.SimEvent, ReleaseAfterShortDelayMs); }
                                    }
                                    else
                                    {
                                        // Press and release run back to back in the same tick,
                                        // giving one full cycle per pulse.
                                        HandleButtonPress(i, cb, nowTicks);
                                        HandleButtonRelease(i, cb, nowTicks);
                                    }
                                }
                                }
                                finally { this._accelRepeat = wasRepeat; }
                            }
                        }
                        // A bursting encoder button is never left held, so edge detection on later
                        // ticks starts from released.
                        _prev[i] = false;
                    }
                    else
                    {
                        // Bursts on non-encoder buttons are recorded as counted presses before the
                        // raw state goes through normal edge handling.
                        if (hasBurst && !isEncBtn) NoteCountedPresses(i, _burstsScratch[i], nowTicks);
                        ProcessSingleButton(i, tmp[i], activeProfileId, nowTicks);
                    }
                }

            }          
            /// <summary>
            /// A _holdSeqIndex below zero means no sequence is running. Action steps begin a hold
            /// at once and advance. An empty or pause step with DelayMs &gt; 0 sets a deadline and
            /// returns. For example, with [A, pause 200ms, B] at t0: A begins and the wait ends at
            /// t0+200ms. A call at that time passes the pause, begins B, and schedules the next
            /// repeat.
            /// </summary>
            private void AdvanceHoldSequence(int i, CompiledBinding binding, long nowTicks)
            {
                if (_holdSeqIndex[i] < 0) return;
                var seq = binding.HoldSequence;
            if (seq == null || seq.Count == 0) return;

            // Loop through steps if nowTicks > nextTicks
            while (_holdSeqIndex[i] < seq.Count)
            {
                // A deadline of 0 means no wait is pending; otherwise the loop stops until the
                // deadline passes.
                if (_holdSeqNextTicks[i] != 0 && nowTicks < _holdSeqNextTicks[i]) return;
                
                // When an earlier call set this step's deadline, it is not zero here, so the pause
                // step is stepped past instead of starting another wait.
                var step = seq[_holdSeqIndex[i]];
                bool isEmptyOrDelay = step == null || step.Action == null || step.Action.Kind == ButtonBindingStore.ActionKind.None || step.Action.Kind == ButtonBindingStore.ActionKind.Pause;
                
                if (isEmptyOrDelay)
                {
                    if (step != null && step.DelayMs > 0 && _holdSeqNextTicks[i] == 0)
                    {
                        _holdSeqNextTicks[i] = nowTicks + GlobalInputRuntime.MsToTicks(step.DelayMs);
                        return; 
                    }
                }
                else
                {
                    ActionExecutor.BeginHold(step.Action);
                }

                _holdSeqIndex[i]++;
                _holdSeqNextTicks[i] = 0;
            }

            // Once all steps are done, the next repeat is scheduled. Continuous holds use
            // ContinuousHoldMs, otherwise HoldRepeatMs when it is positive, falling back to
            // ShortBurstMs. This is re-applied on each call after completion.
            _nextRepeatTicks[i] = nowTicks + GlobalInputRuntime.MsToTicks(binding.HoldContinuous ? ContinuousHoldMs : (binding.HoldRepeatMs > 0 ? binding.HoldRepeatMs : ShortBurstMs));
        }           
        
            /// <summary>
            /// Held outputs are released first (vJoy, remembered holds and hold sequences, keyboard
            /// chord), and then every per-index tracker is reset, so an ignored control leaves
            /// nothing stuck down.
            /// </summary>
            private void ClearIgnoredButtonState(int i)
            {
                ReleaseHeldVJoy(i);
                EndRememberedHold(i);
                EndRememberedHoldSequence(i);
                if (_heldKeyboardChord[i] != null)
                {
                    try { KeyboardSender.ReleaseChord(_heldKeyboardChord[i]!); } catch { }
                    _heldKeyboardChord[i] = null;
                }
                _prev[i] = false;
                _debounced[i] = false;
                _hwLast[i] = false;
                // _missedPulses may be shorter than the other per-index arrays, so it is
                // bounds-checked.
                if (i < _missedPulses.Length) { _missedPulses[i] = 0; _pulseInjected[i] = false; }
                _pressStart[i] = 0;
                _longFired[i] = false;
                _shortBurstReleaseTicks[i] = 0;
                // long.MaxValue pushes the next repeat out of reach, so no repeat fires.
                _nextRepeatTicks[i] = long.MaxValue;
                _holdSeqIndex[i] = -1;
                _holdSeqNextTicks[i] = 0;
                _holdPendingTicks[i] = 0;
                _suppressShortOnRelease[i] = false;
                _shortFiredThisTap[i] = false;
                _queuedReleaseChord[i] = null;
                // A null chord with generation -1 marks that no release is queued.
                _queuedReleaseGen[i] = -1;
                _retryQueue[i] = null;
                _lastRetrySuccessTicks[i] = 0;
                // The release queue is cleared under the same lock DrainSequenceReleaseQueue uses.
                if (_seqRunning[i])
                {
                    _seqRunning[i] = false;
                    lock (_seqQueueGate) _seqReleaseQueue[i].Clear();
                }
            }
            /// <summary>
            /// Entries are sorted by due time, then every entry whose time has come is released
            /// from the front. A release that throws is still removed, so one bad chord cannot
            /// block the queue.
            /// </summary>
            private void DrainSequenceReleaseQueue(int i, long nowTicks)
            {
                lock (_seqQueueGate)
                {
                    var q = _seqReleaseQueue[i];
                    if (q.Count > 1)
                        q.Sort((a, b) => a.due.CompareTo(b.due));
                    while (q.Count > 0 && nowTicks >= q[0].due)
                    {
                        try { KeyboardSender.ReleaseChord(q[0].chord); } catch { }
                        q.RemoveAt(0);
                    }
                }
            }
            /// <summary>
            /// The previous chord is released only when it differs, compared case-insensitively, so
            /// re-tracking the same chord keeps it held.
            /// </summary>
            private void TrackHeldChord(int i, string chord)
            {
                var old = _heldKeyboardChord[i];
                if (old != null && !string.Equals(old, chord, StringComparison.OrdinalIgnoreCase))
                {
                    try { KeyboardSender.ReleaseChord(old); } catch { }
                }
                _heldKeyboardChord[i] = chord;
            }
            /// <summary>
            /// Nothing happens until the scheduled time arrives. Then the held chord is released
            /// and its timers are cleared.
            /// </summary>
            private void HandleScheduledBurstRelease(int i, long nowTicks)
            {
                if (_shortBurstReleaseTicks[i] == 0 || nowTicks < _shortBurstReleaseTicks[i]) return;
                try { if (_heldKeyboardChord[i] != null) KeyboardSender.ReleaseChord(_heldKeyboardChord[i]!); } catch { }
                _heldKeyboardChord[i] = null;
                _shortBurstReleaseTicks[i] = 0;
                _heldChordHardReleaseTicks[i] = 0;
                try
                {
                    // A queued chord is sent only if it was queued in the current edge generation;
                    // a stale one is dropped. When sent, it is held for another short burst, with
                    // a hard-release deadline as a backstop.
                    if (_queuedReleaseChord[i] != null && _queuedReleaseGen[i] == _edgeGen[i])
                    {
                        SendChordDebounced(_queuedReleaseChord[i]!, nowTicks);
                        _heldKeyboardChord[i] = _queuedReleaseChord[i];
                        _shortBurstReleaseTicks[i] = nowTicks + _shortBurstTicksConst;
                        _heldChordHardReleaseTicks[i] = nowTicks + GlobalInputRuntime.MsToTicks(HeldChordSafetyMs);
                    }
                }
                catch { }
                // The queue is cleared in every case, whether the chord was sent, stale, or its
                // send threw.
                _queuedReleaseChord[i] = null;
                _queuedReleaseGen[i] = -1;
            }
            /// <summary>
            /// The control is marked as an encoder, and its burst is recorded, before any early
            /// return. Unregistered controls and rotary air-panel devices stop here.
            /// </summary>
            private void HandleEncoderBurst(int i, Guid activeProfileId, long nowTicks)
            {
                _isEncoderButton[i] = true;
                _lastBurstCount[i] = _burstsScratch[i];
                if (!EncoderManager.Instance.IsEncoderButton(_deviceId.ToString(), i)) return;
                // Rotary air-panel encoders are handled elsewhere; suppress all burst dispatch for them here.
                if (EncoderManager.Instance.IsRotAirDevice(_deviceId)) return;

                // Bindings are compiled lazily on first use.
                if (_compiledBindings[i] == null) RecompileBinding(i, activeProfileId);
                var binding = _compiledBindings[i];
                if (binding == null) return;

                int pulses = Math.Abs(_burstsScratch[i]);
                if (pulses <= 0) return;

                // Non-normal short-action modes run one press/release cycle per click.
                if (binding.ShortActionMode != ShortActionModeKind.Normal)
                {
                    // WinWing FCU: one cycle per pulse; other devices: one cycle per detent.
                    int clickPulses = EncoderManager.Instance.IsWinWingFcuDevice(_deviceId)
                        ? pulses
                        : Math.Max(1, pulses / (EncoderManager.Instance.ExactPulsesPerDetent(_deviceId, i) ?? 2));
                    // On other devices pulses become detents, so 6 pulses at the default 2 per
                    // detent give 3 cycles, while the FCU gives 6.
                    for (int p = 0; p < clickPulses; p++) { HandleButtonPress(i, binding, nowTicks); HandleButtonRelease(i, binding, nowTicks); }
                    return;
                }

                // Normal mode needs a short action; without one there is nothing to fire.
                if (binding.Short == null) return;

                // Turn the burst into a step count; larger bursts are boosted.
                int count = pulses;
                if (EncoderManager.Instance.IsWinWingFcuDevice(_deviceId))
                {
                    // FCU boost works on raw pulses: 20 pulses become 30, and 30 pulses become 60.
                    if (pulses >= 14 && pulses < 28) count += pulses / 2;
                    else if (pulses >= 28) count += pulses;
                }
                else
                {
                    int ppd = EncoderManager.Instance.ExactPulsesPerDetent(_deviceId, i) ?? 2;
                    // Other devices boost detents instead: 10 pulses at 2 per detent give 5
                    // detents, boosted to 7; 16 pulses give 8, doubled to 16.
                    count = Math.Max(1, pulses / ppd);
                    if (count >= 4 && count < 8) count += count / 2;
                    else if (count >= 8) count += count;
                }

                // Click-speed acceleration: clicks within the fast window multiply the step count.
                var accel = EncoderManager.Instance.ClickAcceleration(_deviceId, i);
                if (accel != null)
                {
                    // The first burst has no stored time and is never fast. The timestamp is
                    // updated on every burst, so only back-to-back fast clicks are multiplied.
                    bool fast = _knobLastClickTicks.TryGetValue(i, out var lastT)
                                && (nowTicks - lastT) <= GlobalInputRuntime.MsToTicks(accel.SafeFastMs);
                    _knobLastClickTicks[i] = nowTicks;
                    if (fast) count *= accel.SafeMultiplier;
                }

                // The per-control step multiplier is applied last, and the result is capped at 200
                // steps; for example, 60 × 4 = 240 becomes 200.
                count = Math.Min(200, count * EncoderManager.Instance.StepMultiplier(_deviceId, i));

                // Encoders with exactly one pulse per detent flag the first emission of each click.
                bool exact1PpdClickFire = EncoderManager.Instance.ExactPulsesPerDetent(_deviceId, i) == 1;

                // Keyboard actions fire once per burst, outside the per-step loop.
                if (binding.Short.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(binding.Short.KeyboardChord))
                {
                    // The step count is not used for keyboard actions: one evaluated spec is
                    // executed per burst.
                    var accelSpec = EvaluateAction(binding.Short, _deviceId, i, nowTicks);
                    if (accelSpec != null) ExecuteSimDebounced(accelSpec, nowTicks);
                    return;
                }
                // Other actions are re-evaluated and executed once per step; every step after the
                // first counts as an acceleration repeat.
                using var _burst = ApBugBurst.Repeat(count);
                var wasRepeat = this._accelRepeat;
                try
                {
                for (int p = 0; p < count; p++)
                {
                    // Each step re-evaluates the action, so progressions can advance per step.
                    this._accelRepeat = wasRepeat || p > 0;
                    this._encoderClickFire = exact1PpdClickFire && p == 0;
                    var spec = EvaluateAction(binding.Short, _deviceId, i, nowTicks);
                    if (spec != null) ExecuteSimDebounced(spec, nowTicks);
                }
                }
                finally { this._accelRepeat = wasRepeat; this._encoderClickFire = false; }
            }
            /// <summary>
            /// Accumulates burst pulses seen on a non-encoder button into _missedPulses, capped at
            /// MaxMissedPulses. For example, 3 stored plus a count of -2 gives 5.
            /// </summary>
            private void NoteCountedPresses(int i, int count, long nowTicks)
            {
                if (count == 0 || i >= _missedPulses.Length) return;
                // A button that is already debounced down is skipped, unless that down came from
                // an injected pulse.
                if (_debounced[i] && !_pulseInjected[i]) return;
                // Bursts arriving within the release debounce window after a real release are
                // skipped.
                if (_lastRealReleaseTicks[i] != 0 && (nowTicks - _lastRealReleaseTicks[i]) < _releaseDebounceTicks) return;
                // The tick difference is converted to milliseconds through Stopwatch.Frequency;
                // bursts within 600 ms of priming completing are ignored.
                if (_primeCompletedTicks != 0 && (nowTicks - _primeCompletedTicks) * 1000.0 / Stopwatch.Frequency < 600.0) return;
                _missedPulses[i] = Math.Min(MaxMissedPulses, _missedPulses[i] + Math.Abs(count));
            }
        }
    }
}
