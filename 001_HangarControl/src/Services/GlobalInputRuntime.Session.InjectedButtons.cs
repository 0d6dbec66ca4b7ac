/*
 * Turns each injected button edge for one device session into bound actions and keeps the
 * per-button state that later edges, debug tools and condition checks read. ProcessInjectedButton
 * is the main path: it grows the state arrays when needed, drops unchanged edges, looks up the
 * binding in the active profile and then in the inheritance chain, recompiles it when the loaded
 * binding object changes, and then sends the edge down the encoder, press or release branch. A
 * press can leave state behind (a held chord, a queued DCS release, a brake flag, held vJoy
 * buttons), and the matching release edge clears it. Prime must run before real input so that
 * _prev starts at the hardware state. ForceReleaseAllForDebug clears every held or queued output.
 * The read-only helpers return debounced, raw or diagnostic views of the same arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using HangarControl.Services.ControlBindings;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;
using HangarControl.Services.Input;

namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        private sealed partial class Session : IDisposable
        {
            /// <summary>
            /// Push entry point for a single button edge. Skips redundant edges,
            /// resolves the binding (falling back through the inheritance chain)
            /// and runs the press/release handling for that button.
            /// </summary>
            public void ProcessInjectedButton(int buttonIndex, bool pressed, System.Guid activeProfileId)
            {
                // A disposed session ignores all further edges. The timestamp is taken once here
                // so that the action evaluation and the press-start time on this edge share the
                // same tick value.
                if (_disposed) return;
                long nowTicks = Stopwatch.GetTimestamp();

                // Expansion guard: grow the state arrays so no button edge goes unrecorded.
                if (buttonIndex >= _prev.Length)
                {
                    // Grows by at least 32 slots, or doubles, whichever is larger. Example: with a
                    // 16-slot array and an edge for button 40, Math.Max(72, 32) gives 72 slots.
                    int expectedSize = Math.Max(buttonIndex + 32, _prev.Length * 2);
                    InitializeArrays(expectedSize);
                }

                // If this button is claimed elsewhere, skip normal processing.
                if (GlobalInputRuntime.IsZoneClaimed(_deviceId, buttonIndex))
                {
                    // A claimed button clears its ignored state and returns before _prev is
                    // updated. When the claim ends, the next edge is compared with the old value.
                    ClearIgnoredButtonState(buttonIndex);
                    return;
                }

                // _prev holds the last state this method accepted for the button, not the
                // debounced state.
                bool wasPressed = _prev[buttonIndex];

                // Only process if the pushed value actually changed relative to _prev.
                if (pressed == wasPressed)
                {
                    // A repeated press or a repeated release changes nothing. This keeps the edge
                    // counter, the encoder notification and the flag triggers to one call per real
                    // transition.
                    return; // No actual change — skip state-machine processing
                }

                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-INJECT] Device {_deviceId:D} button {buttonIndex}: {(pressed ? "PRESS" : "RELEASE")}");

                _prev[buttonIndex] = pressed;
                // Each accepted edge increments the per-button generation counter, in both
                // directions.
                _edgeGen[buttonIndex]++;

                // Notify encoders of the raw edge
                HangarControl.Services.Input.EncoderManager.Instance.OnButtonChanged(_deviceId.ToString(), buttonIndex, pressed);

                // Lookup binding from current profile
                var scopedDeviceId = ScopedIds.ForDevice(activeProfileId, _bindingKey);
                // The profile-scoped id is built from the active profile and this session's
                // binding key, so the same button can resolve differently after a profile switch.
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-INJECT] Looking up binding: profile={activeProfileId:D} device={_deviceId:D} scoped={scopedDeviceId:D} button={buttonIndex}");

                // Inheritance fallback lookup - walk parent chain if binding not found
                var binding = _store.Load(scopedDeviceId, buttonIndex);
                // The parents are tried in array order and the first non-null binding wins. The
                // fallback runs only when the active profile has no binding for this button.
                if (binding == null && _inheritanceScopedIds.Length > 0)
                {
                    for (int i = 0; i < _inheritanceScopedIds.Length; i++)
                    {
                        binding = _store.Load(_inheritanceScopedIds[i], buttonIndex);
                        if (binding != null)
                        {
                            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-INJECT] Inherited binding from parent chain index {i} for button {buttonIndex}");
                            break;
                        }
                    }
                }

                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-INJECT] Binding result: {(binding != null ? "FOUND" : "NULL")}");

                if (buttonIndex >= _compiledBindings.Length)
                {
                    // _compiledBindings and _lastBindingRef are sized separately from _prev, so
                    // they are grown here to buttonIndex + 32 before they are indexed.
                    Array.Resize(ref _compiledBindings, buttonIndex + 32);
                    Array.Resize(ref _lastBindingRef, buttonIndex + 32);
                }
                // The cast to object makes != compare references. A recompile happens when the
                // slot is empty or when the store returned a different binding object than last
                // time, even if its contents are equal. After a fallback, the parent's binding
                // counts as the new reference.
                if (_compiledBindings[buttonIndex] == null || _lastBindingRef[buttonIndex] != (object?)binding)
                {
                    RecompileBinding(buttonIndex, activeProfileId);
                }
                var compiled = _compiledBindings[buttonIndex];

                // Flag triggers fire only on an actual state change (edge).
                if (pressed && !wasPressed)
                {
                    // Flag triggers run before the compiled-binding check, so unbound buttons
                    // still drive flags. Any exception from flag evaluation is swallowed so that
                    // the button handling continues.
                    try { HangarControl.Services.ControlBindings.FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, buttonIndex, "SinglePress"); } catch { }
                }
                else if (!pressed && wasPressed)
                {
                    try { HangarControl.Services.ControlBindings.FlagRuntimeService.Instance.EvaluateHardwareTriggers(_deviceId, buttonIndex, "Release"); } catch { }
                }

                if (compiled == null)
                {
                    // Without a compiled binding, nothing beyond the flag triggers and the encoder
                    // notification happens on this edge.
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-INJECT] No compiled binding for button {buttonIndex}");
                    return;
                }

                // Encoder buttons: route press → short action directly
                bool isEncoderButton = (buttonIndex < _isEncoderButton.Length && _isEncoderButton[buttonIndex]) ||
                                       HangarControl.Services.Input.EncoderManager.Instance.IsEncoderButton(_deviceId.ToString(), buttonIndex);
                // The encoder branch does not check the edge direction. Every press edge and every
                // release edge of an encoder button with a short action reaches it and returns at
                // its end. Encoder buttons without a short action fall through to the normal press
                // and release handling.
                if (isEncoderButton && compiled.Short != null)
                {
                    // Managed encoders handle their own buttons.
                    if (HangarControl.Services.Input.EncoderManager.Instance.IsManagedEncoder(_deviceId.ToString(), buttonIndex))
                    {
                        // A managed encoder has already been notified through OnButtonChanged. No
                        // action runs here for it.
                        return;
                    }

                    // EvaluateAction can return null, for example when conditions exclude the
                    // action. In that case the branch still returns without running anything.
                    var effectiveShortHw = EvaluateAction(compiled.Short, _deviceId, buttonIndex, nowTicks);
                    if (effectiveShortHw != null)
                    {
                        HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-INJECT] Encoder action: {effectiveShortHw.Kind} {effectiveShortHw.SimEvent ?? effectiveShortHw.KeyboardChord}");
                        // For keyboard-chord actions, an encoder direction is a momentary
                        // press: send the chord and release it shortly afterwards.
                        if (effectiveShortHw.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(effectiveShortHw.KeyboardChord))
                        {
                            // The chord is pressed and its chain steps run right away, so the
                            // chain does not wait for the 40 ms release.
                            KeyboardSender.PressChord(effectiveShortHw.KeyboardChord!);
                            // Run chain steps only (no re-send of the primary KeyboardChord).
                            ActionExecutor.ExecuteChainOnly(effectiveShortHw);
                            // The release is fire-and-forget on the thread pool, 40 ms later.
                            // Failures are swallowed because no caller waits on the task.
                            _ = Task.Delay(40).ContinueWith(_ =>
                            {
                                try { KeyboardSender.ReleaseChord(effectiveShortHw.KeyboardChord!); } catch { }
                            });
                        }
                        else
                        {
                            ActionExecutor.Execute(effectiveShortHw);
                            // A delayed DCS release is queued only for DCS commands that are not
                            // relative and that carry a SimEvent. Relative commands get no
                            // release.
                            if (effectiveShortHw.Kind == ButtonBindingStore.ActionKind.DcsCommand
                                && !ActionExecutor.UsesDcsRelative(effectiveShortHw)
                                && !string.IsNullOrWhiteSpace(effectiveShortHw.SimEvent))
                            {
                                _ = Task.Delay(ReleaseAfterShortDelayMs).ContinueWith(_ =>
                                {
                                    // The release uses ReleaseAfterShortDelayMs instead of the 40
                                    // ms keyboard delay, and any send error is dropped.
                                    try { ActionExecutor.TrySendDcsRelease(effectiveShortHw.SimEvent!); } catch { }
                                });
                            }
                        }
                    }
                    return;
                }

                // Non-encoder path
                if (pressed && !wasPressed)
                {
                    // ── Standard press edge tracking ─────────────────────────
                    EnsureButtonStateArrays(buttonIndex);
                    // Each press resets the per-press flags and records the press start, so no
                    // flag from the previous cycle carries over. EnsureButtonStateArrays runs
                    // first because these arrays can be shorter than _prev.
                    _pressStart[buttonIndex] = nowTicks;
                    _longFired[buttonIndex] = false;
                    _doubleTapFired[buttonIndex] = false;
                    _suppressShortOnRelease[buttonIndex] = false;
                    _shortFiredThisTap[buttonIndex] = false;

                    // Short fires on press only when no hold, long or double-tap action is bound.
                    bool shortOnPressPreferred =
                        compiled.Hold == null
                        && compiled.Long == null
                        && compiled.DoubleTap == null
                        && compiled.Short != null;
                    
                    // Keyboard holds with mode 0 always fire on press.
                    if (compiled.Short != null 
                        && compiled.Short.Kind == ButtonBindingStore.ActionKind.Keyboard
                        && compiled.Short.KeyboardHold 
                        && compiled.ShortActionMode == 0)
                    {
                        // A keyboard short action in hold mode with ShortActionMode 0 fires on
                        // press even when a long, hold or double-tap action is also bound.
                        // Example: a button with both Short and Long would normally not fire on
                        // press, but this override makes it fire.
                        shortOnPressPreferred = true; // Keyboard holds always fire on press
                    }

                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-RT-DBG] Button {buttonIndex}: shortOnPressPreferred={shortOnPressPreferred} Hold={compiled.Hold != null} Long={compiled.Long != null} DoubleTap={compiled.DoubleTap != null} Short={compiled.Short != null} ShortKind={compiled.Short?.Kind}");
                    // When this is false, the press edge only records state and returns. This
                    // method's release branch does not run the short action.
                    if (shortOnPressPreferred)
                    {
                        var effectiveShortHw = EvaluateAction(compiled.Short, _deviceId, buttonIndex, nowTicks);
                        HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-RT-DBG] Button {buttonIndex}: EvaluateAction returned {(effectiveShortHw != null ? $"Kind={effectiveShortHw.Kind} RT_JSON={(!string.IsNullOrEmpty(effectiveShortHw.ReverseThrustProfileJson) ? true : false)}" : "NULL")}");
                        if (effectiveShortHw != null)
                        {
                            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-INJECT] Short action: {effectiveShortHw.Kind} {effectiveShortHw.SimEvent ?? effectiveShortHw.KeyboardChord}");
                            
                            // - Keyboard bindings: hold chord on press, release on button-up
                            // - DCS pulse: pair the press with a queued release on button-up
                            
                            if (effectiveShortHw.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(effectiveShortHw.KeyboardChord))
                            {
                                // Keyboard: hold the chord; release on button-up
                                KeyboardSender.PressChord(effectiveShortHw.KeyboardChord!);
                                // Chain/sequence steps fire once on the initial press edge.
                                ActionExecutor.ExecuteChainOnly(effectiveShortHw);
                                // Storing the chord ties the keyboard hold to this button. The
                                // release edge reads this slot to let go of exactly that chord.
                                _heldKeyboardChord[buttonIndex] = effectiveShortHw.KeyboardChord;
                            }
                            else
                            {
                                // Only DCS commands marked as pulse with a non-blank SimEvent arm
                                // a release. The stored value is sent, and then cleared, on the
                                // release edge below.
                                if (effectiveShortHw.Kind == ButtonBindingStore.ActionKind.DcsCommand && !string.IsNullOrWhiteSpace(effectiveShortHw.SimEvent) && effectiveShortHw.DcsPulse)
                            {
                                // DCS push button → queue "0" release for later
                                ArmDcsRelease(buttonIndex, effectiveShortHw.SimEvent!);
                            }

                            // Brake auto-release: remember to release brakes on button-up
                            if (effectiveShortHw.Kind == ButtonBindingStore.ActionKind.SimConnect && ActionExecutor.IsDigitalBrakeEventPublic(effectiveShortHw.SimEvent))
                            {
                                // Marks the button so that its release edge calls ReleaseBrakes.
                                // Only SimConnect events that ActionExecutor classifies as digital
                                // brake events set this flag.
                                _pendingBrakeRelease[buttonIndex] = true;
                            }

                                // vJoy press/hold: if the action holds vJoy buttons, hold them until
                                // the release edge instead of running the regular executor path.
                                if (!TryHoldVJoy(effectiveShortHw, buttonIndex))
                                {
                                    // When TryHoldVJoy takes the action, the held vJoy buttons
                                    // stay down until ReleaseHeldVJoy runs on release. Otherwise
                                    // the action runs once through the executor.
                                    ActionExecutor.Execute(effectiveShortHw);
                                }
                            }
                            
                            // Register the button push so axis LVAR sync doesn't override it.
                            if (effectiveShortHw.Kind == ButtonBindingStore.ActionKind.SimConnect
                                && effectiveShortHw.SimEvent != null)
                            {
                                // Only SimConnect events with an LVAR:, AVAR: or BVAR: prefix,
                                // checked without case, are decoded.
                                if (effectiveShortHw.SimEvent.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase)
                                    || effectiveShortHw.SimEvent.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase)
                                    || effectiveShortHw.SimEvent.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (HangarControl.Services.SimConnect.LVarActionCodec.TryDecode(
                                        effectiveShortHw.SimEvent, out var pushSpec))
                                    {
                                        // The decoded variable name is stored per button and added
                                        // to the shared suppressed set. The axis LVAR sync then
                                        // leaves this variable alone. This file does not clear
                                        // either entry.
                                        _buttonAxisSuppressVar[buttonIndex] = pushSpec.Name;
                                        _suppressedAxisVars.Add(pushSpec.Name);
                                    }
                                }
                            }

                            // Short fires once per physical press-cycle, on the press edge.
                                _shortFiredThisTap[buttonIndex] = true;
                                // Both flags are set only when the short action evaluated to
                                // non-null. A null evaluation leaves them false, as the press
                                // reset set them.
                                _suppressShortOnRelease[buttonIndex] = true;
                            }
                        else
                        {
                            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-RT-DBG] Button {buttonIndex}: evaluatedShort was NULL — action not executed");
                        }
                    }
                    else
                    {
                        HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-RT-DBG] Button {buttonIndex}: shortOnPressPreferred was FALSE — deferred to release logic");
                    }
                    // The press edge always ends here, whether or not an action ran.
                    return;
                }

                if (!pressed && wasPressed)
                {
                    // ── Standard release edge ────────────────────────────────
                    // Keyboard chord hold ends at button-up — the chord was asserted on press.
                    if (buttonIndex < _heldKeyboardChord.Length && _heldKeyboardChord[buttonIndex] != null)
                    {
                        // Release errors are swallowed. The slot is cleared either way, so a
                        // failed release is not retried on the next release edge.
                        try { KeyboardSender.ReleaseChord(_heldKeyboardChord[buttonIndex]!); } catch { }
                        _heldKeyboardChord[buttonIndex] = null;
                    }

                    // vJoy press/hold: release all buttons held by this physical button.
                    ReleaseHeldVJoy(buttonIndex);

                    // DCS auto-release: dispatch the queued "0" so the input returns to idle.
                    if (buttonIndex < _pendingDcsRelease.Length && _pendingDcsRelease[buttonIndex] != null)
                    {
                        // The slot is read and cleared before sending. A send error or a closed
                        // output gate still drops the queued release.
                        var dcsRelease = _pendingDcsRelease[buttonIndex];
                        _pendingDcsRelease[buttonIndex] = null;
                        try
                        {
                            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR] DCS auto-release: {dcsRelease}");
                            // When DCS output is not allowed, the queued release is discarded
                            // without being sent.
                            if (ServiceGate.IsDcsOutputAllowed)
                            {
                                SendDcsReleaseHeldMin(buttonIndex, dcsRelease);
                            }
                        }
                        catch (Exception ex)
                        {
                            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR] DCS auto-release error: {ex.Message}");
                        }
                    }

                    // Brake auto-release: if this button pressed brakes, release them on button-up
                    if (buttonIndex < _pendingBrakeRelease.Length && _pendingBrakeRelease[buttonIndex])
                    {
                        // The flag is cleared before ReleaseBrakes is called, so an exception does
                        // not leave the button armed for a later release.
                        _pendingBrakeRelease[buttonIndex] = false;
                        try
                        {
                            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR] Brake auto-release for button {buttonIndex}");
                            ActionExecutor.ReleaseBrakes();
                        }
                        catch (Exception ex)
                        {
                            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR] Brake auto-release error: {ex.Message}");
                        }
                    }

                    // release action (independent of double-tap/long)
                    if (compiled.Release != null)
                    {
                        // The release action runs on every release edge of a non-encoder button
                        // that has one, whether or not a short, long or double-tap action fired
                        // during the press.
                        var effectiveRelHw = EvaluateAction(compiled.Release, _deviceId, buttonIndex, nowTicks);
                        if (effectiveRelHw != null)
                        {
                            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[GIR-INJECT] Release action: {effectiveRelHw.Kind}");
                            if (effectiveRelHw.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(effectiveRelHw.KeyboardChord))
                            {
                                // Keyboard release: press and release
                                KeyboardSender.PressChord(effectiveRelHw.KeyboardChord!);
                                // Like the encoder path, this is a momentary press. The chain
                                // steps run now and the chord is released 40 ms later on a
                                // background task.
                                ActionExecutor.ExecuteChainOnly(effectiveRelHw);
                                // Async release so the press edge has time to land.
                                _ = Task.Delay(40).ContinueWith(_ =>
                                {
                                    try { KeyboardSender.ReleaseChord(effectiveRelHw.KeyboardChord!); } catch { }
                                });
                            }
                            else
                            {
                                ActionExecutor.Execute(effectiveRelHw);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Grows all per-press arrays together, and only when _pressStart is too short.
            /// Example: with a 40-slot array and button 50, every listed array becomes 82 slots.
            /// The arrays are assumed to share one length, because only _pressStart is checked.
            /// </summary>
            private void EnsureButtonStateArrays(int buttonIndex)
            {
                int requiredSize = buttonIndex + 32;
                if (_pressStart.Length <= buttonIndex)
                {
                    Array.Resize(ref _pressStart, requiredSize);
                    Array.Resize(ref _longFired, requiredSize);
                    Array.Resize(ref _doubleTapFired, requiredSize);
                    Array.Resize(ref _suppressShortOnRelease, requiredSize);
                    Array.Resize(ref _shortFiredThisTap, requiredSize);
                    Array.Resize(ref _heldKeyboardChord, requiredSize);
                    Array.Resize(ref _pendingDcsRelease, requiredSize);
                    Array.Resize(ref _pendingBrakeRelease, requiredSize);
                    Array.Resize(ref _edgeGen, requiredSize);
                    Array.Resize(ref _edgeGen, requiredSize);
                }
            }

            /// <summary>Applies default retry policy to all actions in a compiled binding.</summary>
            private static void ApplyRetryDefaults(CompiledBinding compiled)
            {
                // The defaults are applied to all five action slots of the compiled binding.
                // Whether a null slot is skipped depends on ApplyRetryDefaultsToAction.
                ApplyRetryDefaultsToAction(compiled.Short);
                ApplyRetryDefaultsToAction(compiled.Long);
                ApplyRetryDefaultsToAction(compiled.Release);
                ApplyRetryDefaultsToAction(compiled.Hold);
                ApplyRetryDefaultsToAction(compiled.DoubleTap);
            }

            /// <summary>
            /// Clears outputs in this order: active holds, then vJoy and mouse holds, then
            /// per-button chords and timers, and finally the shared axis queue together with a
            /// global ReleaseAllPressed.
            /// </summary>
            public void ForceReleaseAllForDebug()
            {
                EndAllHolds(true);
                // The union of the vJoy and mouse keys is copied into a list first, so the
                // dictionaries are not being enumerated while ReleaseHeldVJoy runs. Distinct
                // prevents a button from being released twice.
                foreach (var buttonIndex in _heldVJoy.Keys.Concat(_heldMouse.Keys).Distinct().ToList())
                {
                    ReleaseHeldVJoy(buttonIndex);
                }
                // The loop length comes from _heldKeyboardChord, and the same index is used in the
                // queue, tick and sequence arrays. Those arrays must be at least as long.
                for (int i = 0; i < _heldKeyboardChord.Length; i++)
                {
                    if (_heldKeyboardChord[i] != null)
                    {
                        try { KeyboardSender.ReleaseChord(_heldKeyboardChord[i]!); } catch { }
                        _heldKeyboardChord[i] = null;
                    }
                    // A queued release chord is released and then cleared. Its generation is set
                    // to -1, so no pending entry matches any edge generation.
                    if (_queuedReleaseChord[i] != null)
                    {
                        try { KeyboardSender.ReleaseChord(_queuedReleaseChord[i]!); } catch { }
                    }
                    _queuedReleaseChord[i] = null;
                    _queuedReleaseGen[i] = -1;
                    // The sequence release queues are shared with other code under _seqQueueGate.
                    // Each chord is released and the queue is emptied while holding the lock.
                    lock (_seqQueueGate)
                    {
                        var queue = _seqReleaseQueue[i];
                        for (int j = 0; j < queue.Count; j++)
                        {
                            try { KeyboardSender.ReleaseChord(queue[j].Item1); } catch { }
                        }
                        queue.Clear();
                    }
                    _shortBurstReleaseTicks[i] = 0;
                    // Setting the next repeat time to long.MaxValue and the sequence index to -1
                    // stops repeat and sequence timers for the button. The other tick fields are
                    // set to zero.
                    _nextRepeatTicks[i] = long.MaxValue;
                    _holdSeqIndex[i] = -1;
                    _holdSeqNextTicks[i] = 0;
                    _heldChordHardReleaseTicks[i] = 0;
                    _holdPendingTicks[i] = 0;
                }
                lock (_seqQueueGate)
                {
                    for (int i = 0; i < _axisReleaseQueue.Count; i++)
                    {
                        try { KeyboardSender.ReleaseChord(_axisReleaseQueue[i].Item1); } catch { }
                    }
                    _axisReleaseQueue.Clear();
                    // ReleaseAllPressed runs after the per-chord releases as a final sweep. It is
                    // inside the lock, so no queued release can run alongside it.
                    try { KeyboardSender.ReleaseAllPressed(); } catch { }
                }
            }

            /// <summary>Reads the debounced logical state. Returns false when the
            /// index is outside the state arrays.</summary>
            public bool TryGetDebounced(int idx, out bool state)
            {
                // Negative and out-of-range indexes return false, with state set to false. A true
                // result means state holds the debounced value.
                if (idx >= 0 && idx < _debounced.Length)
                {
                    state = _debounced[idx];
                    return true;
                }
                state = false;
                return false;
            }

            /// <summary>Suspect-aware raw mirror for condition/self-test logic.</summary>
            public bool TryGetRawFiltered(int idx, out bool state)
            {
                if (idx >= 0 && idx < _hwLast.Length)
                {
                    // A button the reader marks as suspect-held reads as released, and the method
                    // still returns true. Condition logic then treats the button as up instead of
                    // as unknown.
                    if (_reader.IsButtonSuspectHeld(idx))
                    {
                        state = false;
                        return true;
                    }
                    state = _hwLast[idx];
                    return true;
                }
                state = false;
                return false;
            }

            /// <summary>DEBUG: Check if button is held in this session.</summary>
            public bool IsButtonHeldInSession(System.Guid deviceId, int buttonIndex)
            {
                // Each session serves a single device. A query for another device id returns false
                // even if that button is held on its own device.
                if (_deviceId != deviceId)
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[Session] IsButtonHeld: Device mismatch (session={_deviceId}, requested={deviceId})");
                    return false;
                }
                if (buttonIndex >= 0 && buttonIndex < _debounced.Length)
                {
                    bool state = _debounced[buttonIndex];
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[Session] IsButtonHeld: Device={deviceId}, Button={buttonIndex}, State={state}");
                    return state;
                }
                // Out-of-range indexes, including negative ones, are logged with the highest valid
                // index and reported as not held.
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[Session] IsButtonHeld: Button {buttonIndex} out of range (max={_debounced.Length - 1})");
                return false;
            }

            /// <summary>
            /// DEBUG: Get diagnostic information about conditions in this session.
            /// </summary>
            public string GetConditionDiagnostics()
            {
                var lines = new List<string>();
                // Substring(0, 8) takes the first eight hex digits of the default GUID text for a
                // short label.
                lines.Add($"=== Condition Diagnostics for Device {_deviceId.ToString().Substring(0, 8)}... ===");
                lines.Add($"Total buttons: {_debounced.Length}");
                lines.Add("");

                // Button states
                var heldButtons = new List<int>();
                for (int i = 0; i < _debounced.Length; i++)
                {
                    if (_debounced[i])
                    {
                        heldButtons.Add(i);
                    }
                }
                if (heldButtons.Count > 0)
                {
                    lines.Add($"Currently held buttons: {string.Join(", ", heldButtons)}");
                }
                else
                {
                    lines.Add("Currently held buttons: (none)");
                }
                lines.Add("");

                // Active retries
                var activeRetries = new List<int>();
                // An index is listed as an active retry when its _retryQueue slot is non-null.
                for (int i = 0; i < _retryQueue.Length; i++)
                {
                    if (_retryQueue[i] != null)
                    {
                        activeRetries.Add(i);
                    }
                }
                if (activeRetries.Count > 0)
                {
                    lines.Add($"Active retries: {string.Join(", ", activeRetries)}");
                }
                else
                {
                    lines.Add("Active retries: (none)");
                }
                lines.Add("");

                // Flag states
                var flagNames = FlagRuntimeService.Instance.GetAllFlagNames();
                if (flagNames.Count > 0)
                {
                    lines.Add("Flag states:");
                    foreach (var name in flagNames)
                    {
                        bool state = FlagRuntimeService.Instance.GetFlagState(name);
                        lines.Add($"  {name}: {(state ? "ON" : "OFF")}");
                    }
                }
                else
                {
                    lines.Add("Flags: (none defined)");
                }

                // The lines are joined with the platform newline, and the result has no trailing
                // newline.
                return string.Join(Environment.NewLine, lines);
            }

            /// <summary>
            /// Reads device state once via the session's reader, resizes state arrays to
            /// the actual slot count, and sets _prev to the device's current state so
            /// no spurious edges fire on the first real input event.
            /// </summary>
            public void Prime()
            {
                // Priming runs at most once. When Poll returns null, _primed stays false, so a
                // later call can try again.
                if (_primed) return;
                var snap = _reader.Poll();
                if (snap == null) return;
                int topButtons = snap.Buttons?.Length ?? 0;
                int povBlocks = Math.Max(0, Math.Min(4, snap.Povs?.Length ?? 0));
                // Slot count is the number of buttons plus eight slots for each POV, with at most
                // four POVs counted. Example: 32 buttons and 2 POVs give 32 + 2 × 8 = 48 slots. A
                // snapshot with no buttons or POVs gives 0 slots.
                int expectedSize = topButtons + (povBlocks * 8);
                if (_prev!.Length != expectedSize)
                {
                    // The arrays are rebuilt only when the slot count differs from the current
                    // _prev length.
                    InitializeArrays(expectedSize);
                }
                
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[PRIME] Device {_deviceId}: Button 0 raw state = {(topButtons > 0 && snap.Buttons != null ? snap.Buttons[0] : false)}");
                // Resize scratch array to match button count.
                if (_burstsScratch.Length != topButtons)
                    _burstsScratch = new int[topButtons];
                long ts = Stopwatch.GetTimestamp();
                // Top-level buttons: raw mirror, logical state and _prev all start at the hardware state.
                for (int i = 0; i < topButtons; i++)
                {
                    // The raw mirror, the debounced state and _prev all start at the hardware
                    // value. A button held at startup therefore produces no press edge, and its
                    // first event is a release.
                    bool raw = snap.Buttons![i];
                    _hwLast![i] = raw;
                    _debounced![i] = raw;
                    _prev[i] = raw;
                    // Every button gets the same baseline timestamp and is marked as having a
                    // baseline.
                    _hwChangeTicks![i] = ts;
                    _buttonBaselineSet![i] = true;
                 }

                // POV zones: primed as neutral.
                for (int i = topButtons; i < expectedSize; i++)
                {
                    // POV slots start as not pressed, so a hat that is already deflected produces
                    // a press edge on its first report.
                    _prev[i] = false;
                    _buttonBaselineSet![i] = true;
                }

                var syntheticDrained = new int[_reader.ButtonCount];
                // Bursts counted before priming are drained into an array that is then thrown
                // away, so they are not counted later as input. The array is sized from the
                // reader's button count, not from the snapshot.
                _reader.ConsumeButtonBursts(syntheticDrained);

                _primed = true;
                // The completion time is recorded after _primed is set. Code that reads it can
                // measure time since priming.
                _primeCompletedTicks = Stopwatch.GetTimestamp();
            }
        }
    }
}
