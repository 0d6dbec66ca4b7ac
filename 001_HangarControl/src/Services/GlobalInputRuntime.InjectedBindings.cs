/*
 * Turns injected press and release events for a device button into binding actions. Each event
 * loads the button's binding, either directly by a forced scope or through profile inheritance
 * from the active profile, then works out which slots are configured and decides whether Short,
 * Long, DoubleTap, Hold or Release fires. Per-button state lives in concurrent dictionaries keyed
 * by "deviceId|buttonIndex", together with timers for long press, hold repeat and deferred Short.
 * Every timer callback takes the same per-key lock and checks that it is still the stored timer
 * before acting. Release handling reads flags set by the preceding press. FireBindingSlot fires a
 * single slot for linked voice commands.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using HangarControl.Diagnostics.Interfaces;
using static HangarControl.Diagnostics.Services.HcLog;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Voice;

namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        /// <summary>
        /// Handles one press (pressed true) or release of an injected button. A non-null
        /// forcedScopeId loads the binding from that scope and skips both profile inheritance and
        /// the active-profile check.
        /// </summary>
        private void ExecuteInjectedBinding(Guid deviceId, int buttonIndex, bool pressed, Guid? forcedScopeId = null)
        {
            // The key is the D-formatted device GUID, a bar and the index, so button 3 becomes
            // "<guid>|3"; every per-button dictionary and timer below uses it.
            string injKey = $"{deviceId:D}|{buttonIndex}";
            // Outputs are released before the profile check, so a release still frees them when no
            // profile is active.
            if (!pressed) ReleaseInjectedOutputs(injKey);
            // With no forced scope and no active profile there is nothing to resolve a binding
            // from.
            if (forcedScopeId == null && _activeProfileId == Guid.Empty) return;
            // Press, release and all timer callbacks for this key lock on what InjectedKeyLock
            // returns for it, so they are handled one at a time.
            lock (InjectedKeyLock(injKey))
            {
                try
            {
                // Load the injected binding. When an explicit scopeId arrives
                // (voice invocation) we take it at face value; otherwise resolve
                // it through profile inheritance.
                ButtonBindingStore.ButtonBinding binding;
                if (forcedScopeId != null)
                {
                    binding = _bindingStore.Load(forcedScopeId.Value, buttonIndex);
                    // A Cleared binding in the forced scope counts as no binding at all.
                    if (binding != null && binding.Cleared) binding = null;
                }
                else
                {
                    var resolved = Services.ProfileInheritanceService.Instance
                        .ResolveWithInheritance(
                            _activeProfileId,
                            deviceId,
                            scopedId => _bindingStore.Load(scopedId, buttonIndex));
                    // Item2 of the inheritance result is the resolved binding; it is null when no
                    // scope in the chain has one.
                    binding = resolved.Item2;
                }
                if (binding == null)
                {
                    Trace(MODULE_ID, $"[VOICE-DBG] GIR.Execute NO BINDING device={deviceId:D} button={buttonIndex} activeProfile={_activeProfileId:D}");
                    Trace(MODULE_ID, $"[GIR-INJECT] No binding for device {deviceId:D} button {buttonIndex}");
                    return;
                }

                Trace(MODULE_ID, $"[VOICE-DBG] GIR.Execute button={buttonIndex} pressed={pressed} cleared={binding.Cleared} shortMode={binding.ShortActionMode} short={binding.Short?.Kind.ToString() ?? "null"}:{binding.Short?.SimEvent ?? ""} data={binding.Short?.SimData?.ToString() ?? "null"} long={binding.Long != null} dt={binding.DoubleTap != null} hold={binding.Hold != null} rel={binding.Release != null} seq={binding.ShortSequence?.Count ?? 0} step={binding.ShortStep?.Count ?? 0} cond={binding.Short?.ConditionalActions?.Count ?? 0}");

                // Slot specs and timing values are read by property name, so a missing property
                // yields null and falls back to the defaults below.
                var bt = binding.GetType();
                var longSpec    = (bt.GetProperty("Long")?.GetValue(binding)       as ButtonBindingStore.ActionSpec);
                var releaseSpec = (bt.GetProperty("Release")?.GetValue(binding)    as ButtonBindingStore.ActionSpec);
                var dtSpec      = (bt.GetProperty("DoubleTap")?.GetValue(binding)  as ButtonBindingStore.ActionSpec);
                var holdSpec    = (bt.GetProperty("Hold")?.GetValue(binding)       as ButtonBindingStore.ActionSpec);

                // A slot counts as configured when it has either a single spec or a sequence
                // according to SlotHasSequence.
                bool hasLong    = longSpec    != null || SlotHasSequence(binding, bt, "Long");
                bool hasDT      = dtSpec      != null || SlotHasSequence(binding, bt, "DoubleTap");
                bool hasHold    = holdSpec    != null || SlotHasSequence(binding, bt, "Hold");
                bool hasRelease = releaseSpec != null || SlotHasSequence(binding, bt, "Release");

                // Fallbacks: LongPressMs for long press, 300 ms for the double-tap window,
                // ShortBurstMs for hold repeat, and continuous hold.
                int longMin     = (bt.GetProperty("LongPressMinMs")?.GetValue(binding)  as int?) ?? LongPressMs;
                int dtWindow    = (bt.GetProperty("DoubleTapWindowMs")?.GetValue(binding) as int?) ?? 300;
                int holdRepeat  = (bt.GetProperty("HoldRepeatMs")?.GetValue(binding)    as int?) ?? ShortBurstMs;
                bool holdContinuous = (bt.GetProperty("HoldContinuous")?.GetValue(binding) as bool?) ?? true;

                // Keyboard-hold mode applies only in ShortActionMode 0, with a keyboard Short that
                // holds or a DCS command that is both timed-hold and pulse. In this mode Short
                // fires on press rather than release.
                bool isKeyboardHold = binding.ShortActionMode == 0
                    && binding.Short != null
                    && ((binding.Short.Kind == ButtonBindingStore.ActionKind.Keyboard && binding.Short.KeyboardHold)
                        || (binding.Short.Kind == ButtonBindingStore.ActionKind.DcsCommand
                            && binding.Short.DcsSimTimedHold
                            && binding.Short.DcsPulse));

                // The empty slot name is also checked, so a sequence under "" makes Short count as
                // present.
                bool hasShort = binding.Short != null
                    || SlotHasSequence(binding, bt, "Short")
                    || SlotHasSequence(binding, bt, "");

                // When both Hold and Short exist outside keyboard-hold mode, Hold waits out the
                // short window first, so a quick release can still fire Short.
                bool holdAfterShort = hasHold && hasShort && !isKeyboardHold;
                int shortWindowMs = (bt.GetProperty("ShortPressMaxMs")?.GetValue(binding) as int?) ?? 500;
                // Zero or negative values fall back to 500 ms.
                if (shortWindowMs <= 0) shortWindowMs = 500;

                if (pressed)
                {
                    // Per-press flags are reset here; the release branch reads them to decide
                    // whether Short was already used up.
                    _injectedPressState[injKey] = true;
                    _injectedLongFired[injKey] = false;
                    _injectedHoldStarted[injKey] = false;

                    // Check for double-tap before anything else on press. Only
                    // look for one when it is configured.
                    if (hasDT && _injectedLastReleaseTicks.TryGetValue(injKey, out long lastReleaseTicks))
                    {
                        // Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000
                        // and a gap of 2,500,000 ticks, the result is 250 ms, which is inside the
                        // default 300 ms window.
                        double elapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - lastReleaseTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                        if (elapsedMs <= dtWindow)
                        {
                            // Second press within the window → cancel pending Short, fire DoubleTap.
                            if (_injectedDoubleTapTimers.TryGetValue(injKey, out var pendingTimer))
                            {
                                // Stopping the pending timer cancels the Short that the first
                                // release deferred.
                                pendingTimer.Stop(); pendingTimer.Dispose();
                                _injectedDoubleTapTimers.TryRemove(injKey, out _);
                            }
                            _injectedLastReleaseTicks.TryRemove(injKey, out _);
                            // Marks the press as consumed so the coming release neither fires
                            // Short nor starts a new deferral.
                            _injectedDoubleTapConsumed[injKey] = true;
                            Trace(MODULE_ID, $"[GIR-INJECT] Double-tap: device {deviceId:D} button {buttonIndex}");
                            FireInjectedSlot(binding, bt, deviceId, buttonIndex, "DoubleTap");
                            // Returning here starts no hold or long timers for this second press.
                            return;
                        }
                    }

                    // In keyboard-hold mode, fire Short immediately on press.
                    if (isKeyboardHold)
                    {
                        FireInjectedShort(binding, bt, deviceId, buttonIndex);
                        // Tells the release branch that Short already fired for this press.
                        _injectedShortFiredOnPress[injKey] = true;
                    }

                    // Fire Hold spec while held.
                        if (hasHold)
                        {
                            // HoldActionMode 0 means no gate; any other mode lets PassesGate
                            // decide whether Hold may run.
                            bool holdPass = binding.HoldActionMode == 0
                                || PassesGate(binding.HoldGate, deviceId, $"Device {deviceId:D} button {buttonIndex} Hold");
                            if (holdPass)
                            {
                                // Replaces a leftover hold timer for this key; its callbacks then
                                // fail the identity check below.
                                if (_injectedHoldTimers.TryGetValue(injKey, out var existingHold))
                                {
                                    existingHold.Stop(); existingHold.Dispose();
                                    _injectedHoldTimers.TryRemove(injKey, out _);
                                }
                                // Continuous hold ticks at ContinuousHoldMs; otherwise a positive
                                // HoldRepeatMs is used, else ShortBurstMs.
                                int holdIntervalMs = holdContinuous ? ContinuousHoldMs : (holdRepeat > 0 ? holdRepeat : ShortBurstMs);
                                // In hold-after-short mode the first tick waits the short window,
                                // which is 500 ms by default, and the interval then switches to
                                // the hold interval. Otherwise every tick uses the hold interval,
                                // never below 10 ms.
                                var holdTimer = new Timer(holdAfterShort ? shortWindowMs : Math.Max(10, holdIntervalMs));
                                holdTimer.AutoReset = true;
                                // These locals are captured per timer, so each press has its own
                                // first-tick and repeat state.
                                bool firstTick = true;
                                bool repeatHold = false;
                                holdTimer.Elapsed += (s, args) =>
                                {
                                    lock (InjectedKeyLock(injKey))
                                    {
                                        // Ticks after release, or from a timer that has since been
                                        // replaced, do nothing.
                                        if (!(_injectedPressState.TryGetValue(injKey, out var ps) && ps))
                                            return;
                                        if (!_injectedHoldTimers.TryGetValue(injKey, out var current) || !ReferenceEquals(current, holdTimer))
                                            return;

                                        if (firstTick)
                                        {
                                            firstTick = false;
                                            // Once set, a later release skips Short when in
                                            // hold-after-short mode.
                                            _injectedHoldStarted[injKey] = true;
                                            if (holdAfterShort)
                                            {
                                                try
                                                {
                                                    // The timer may be disposed between the tick firing
                                                    // and this call; in that case the tick is abandoned.
                                                    holdTimer.Interval = Math.Max(10, holdIntervalMs);
                                                }
                                                catch (ObjectDisposedException)
                                                {
                                                    return;
                                                }
                                            }
                                            // BeginInjectedHold reports whether later ticks should
                                            // repeat; if not, the timer stops after this single
                                            // start.
                                            repeatHold = BeginInjectedHold(binding, bt, deviceId, buttonIndex, injKey, holdContinuous);
                                            if (!repeatHold)
                                            {
                                                try { holdTimer.Stop(); } catch (ObjectDisposedException) { }
                                            }
                                        }
                                        else if (repeatHold)
                                        {
                                            RepeatInjectedHold(injKey);
                                        }
                                    }
                                };
                                holdTimer.Start();
                                // Callbacks compare themselves against this stored entry, which is
                                // how replaced timers are recognised.
                                _injectedHoldTimers[injKey] = holdTimer;
                            }
                        }

                    // Start long press timer if we have a long action.
                    if (hasLong)
                    {
                        if (_injectedLongTimers.TryGetValue(injKey, out var existing))
                        {
                            existing.Stop(); existing.Dispose();
                            _injectedLongTimers.TryRemove(injKey, out _);
                        }

                        // A one-shot timer, never shorter than 50 ms.
                        var timer = new Timer(Math.Max(50, longMin));
                        timer.AutoReset = false;
                        timer.Elapsed += (s, args) =>
                        {
                            lock (InjectedKeyLock(injKey))
                            {
                                // A timer replaced by a newer press exits without firing.
                                if (!_injectedLongTimers.TryGetValue(injKey, out var current) ||
                                    !ReferenceEquals(current, timer))
                                    return;
                                timer.Stop();
                                timer.Dispose();
                                _injectedLongTimers.TryRemove(injKey, out _);

                                // Long fires only if the button is still down; the flag stops the
                                // release from also firing Short.
                                if (_injectedPressState.TryGetValue(injKey, out var stillPressed) && stillPressed)
                                {
                                    _injectedLongFired[injKey] = true;
                                    Trace(MODULE_ID, $"[GIR-INJECT] Long press: device {deviceId:D} button {buttonIndex}");
                                    FireInjectedSlot(binding, bt, deviceId, buttonIndex, "Long");
                                }
                            }
                        };
                        timer.Start();
                        _injectedLongTimers[injKey] = timer;
                    }
                    else if (!hasDT && !isKeyboardHold && !holdAfterShort)
                    {
                        // No Long/DT configured, hold-short disabled, and no
                        // Keyboard-hold mode → fire Short immediately on press.
                        Trace(MODULE_ID, $"[VOICE-DBG] GIR.Execute firing Short now button={buttonIndex}");
                        // Nothing can reinterpret this press, so Short fires at once instead of
                        // waiting for release.
                        FireInjectedShort(binding, bt, deviceId, buttonIndex);
                    }
                    else
                    {
                        // Short is decided on release, by the Long timer outcome, the double-tap
                        // window or the hold window.
                        Trace(MODULE_ID, $"[VOICE-DBG] GIR.Execute Short DEFERRED to release button={buttonIndex} hasLong={hasLong} hasDoubleTap={hasDT}");
                    }
                }
                else
                {
                    // TryRemove both reads and clears the fired-on-press flag.
                    bool shortAlreadyFired = _injectedShortFiredOnPress.TryRemove(injKey, out _);
                    // True only when a hold actually began in hold-after-short mode; the hold then
                    // replaces Short.
                    bool shortAfterHoldFired =
                        _injectedHoldStarted.TryRemove(injKey, out bool holdStarted) &&
                        holdStarted &&
                        holdAfterShort;
                    // The long flag is only read here; the next press resets it.
                    bool longAlreadyFired = _injectedLongFired.TryGetValue(injKey, out bool lf) && lf;
                    bool dbAlreadyFired = _injectedDoubleTapConsumed.TryGetValue(injKey, out bool dbf) && dbf;
                    // Cleared so that the next release is judged normally.
                    _injectedDoubleTapConsumed.TryRemove(injKey, out _);

                    // Short fires on release only if no Long, DoubleTap, press-time Short or hold
                    // already claimed this press.
                    if (!longAlreadyFired && !dbAlreadyFired && !shortAlreadyFired && !shortAfterHoldFired)
                    {
                        if (hasDT)
                        {
                            // Double-tap requested: defer Short until dtWindow confirms no second press.
                            _injectedLastReleaseTicks[injKey] = System.Diagnostics.Stopwatch.GetTimestamp();
                            if (_injectedDoubleTapTimers.TryGetValue(injKey, out var existingDt))
                            {
                                existingDt.Stop(); existingDt.Dispose();
                                _injectedDoubleTapTimers.TryRemove(injKey, out _);
                            }
                            // With a 300 ms window, Short fires 300 ms after release unless a
                            // second press stops this timer first; the floor is 50 ms.
                            var pendingTimer = new Timer(Math.Max(50, dtWindow));
                            pendingTimer.AutoReset = false;
                            pendingTimer.Elapsed += (s, args) =>
                            {
                                lock (InjectedKeyLock(injKey))
                                {
                                    if (!_injectedDoubleTapTimers.TryGetValue(injKey, out var cur) ||
                                        !ReferenceEquals(cur, pendingTimer))
                                        return;
                                    pendingTimer.Stop(); pendingTimer.Dispose();
                                    _injectedDoubleTapTimers.TryRemove(injKey, out _);
                                    _injectedLastReleaseTicks.TryRemove(injKey, out _);
                                    // No second press arrived in the window, so the deferred Short
                                    // fires now.
                                    FireInjectedShort(binding, bt, deviceId, buttonIndex);
                                }
                            };
                            pendingTimer.Start();
                            _injectedDoubleTapTimers[injKey] = pendingTimer;
                        }
                        else if (hasLong)
                        {
                            // Released before the long threshold; the Long timer then finds the
                            // button up and does nothing.
                            Trace(MODULE_ID, $"[GIR-INJECT] Short (long released early): device {deviceId:D} button {buttonIndex}");
                            FireInjectedShort(binding, bt, deviceId, buttonIndex);
                        }
                        else if (holdAfterShort)
                        {
                            // Released before the hold window ended, so the hold never started and
                            // Short fires instead.
                            FireInjectedShort(binding, bt, deviceId, buttonIndex);
                        }
                    }

                    // Release fires on every release, whatever happened to Short, Long or
                    // DoubleTap.
                    if (hasRelease)
                    {
                        Trace(MODULE_ID, $"[GIR-INJECT] Release: device {deviceId:D} button {buttonIndex}");
                        FireInjectedSlot(binding, bt, deviceId, buttonIndex, "Release");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are traced and swallowed, so a bad binding cannot stop input handling.
                Trace(MODULE_ID, $"[GIR-INJECT] Error executing binding: {ex.Message}");
            }
        }
    }

        // Fires one slot of a stored binding once. Used for linked voice
        // commands.
        public bool FireBindingSlot(Guid scopeId, int buttonIndex, string slot)
        {
            try
            {
                // Loads directly by scope, without inheritance. It returns false when there is no
                // binding, VoiceLinks finds no action in the slot, or the device layer gate blocks
                // buttons.
                var binding = _bindingStore.Load(scopeId, buttonIndex);
                if (binding == null || !VoiceLinks.HasAction(binding, slot)) return false;
                if (!ControlBindings.DeviceLayerGate.ShouldProcessButtons(
                        DeviceLayerStore.KeyFromScopedId(scopeId))) return false;
                var bt = binding.GetType();
                // Short goes through FireInjectedShort so that step reset applies; the scope id
                // stands in as the device id.
                if (slot == "Short") FireInjectedShort(binding, bt, scopeId, buttonIndex);
                else FireInjectedSlot(binding, bt, scopeId, buttonIndex, slot);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and reported as false instead of being thrown.
                _logger?.LogWarning(MODULE_ID, "GIR-W-VLINK", $"Linked voice command failed: {scopeId:D} button {buttonIndex} {slot}: {ex.Message}");
                return false;
            }
        }

        // Fires the Short slot; learned steps are reset afterwards when the
        // binding asks for it.
        private void FireInjectedShort(ButtonBindingStore.ButtonBinding binding, System.Type bt,
                                       Guid deviceId, int buttonIndex)
        {
            // Steps are reset only when the core call returns true and the binding has
            // ShortResetStep set.
            if (FireInjectedShortCore(binding, bt, deviceId, buttonIndex) && binding.ShortResetStep)
                ResetInjectedSteps(deviceId, buttonIndex);
        }
    }
}
