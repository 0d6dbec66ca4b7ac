/*
 * Pre-warms the sim variables and L:vars that a device's compiled bindings refer to, checks the
 * gate for each press type, and sends keyboard chords and sim actions through a shared throttle.
 * PreSubscribeConditionSimVars walks every binding's five actions and five gates. It gathers
 * distinct (name, unit) pairs through the two Extract helpers, subscribes each pair, then blocks
 * for a bounded refresh. SendChordDebounced and ExecuteSimDebounced each build a key and ask
 * ShouldThrottle, which shares the ring buffer _throttleCache and its write index. DCS pulse
 * commands are then armed for release on a tracked button, or released after a delay on a
 * background continuation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace HangarControl.Services;

public sealed partial class GlobalInputRuntime : IDisposable
{
    private sealed partial class Session : IDisposable
    {
        private void PreSubscribeConditionSimVars()
        {
            // Pairs are collapsed by NameUnitComparer, so a variable that many bindings mention is
            // subscribed once for each distinct pair.
            var simVars = new HashSet<(string Name, string Unit)>(new NameUnitComparer());

            for (int i = 0; i < _compiledBindings.Length; i++)
            {
                var cb = _compiledBindings[i];
                // A null entry in the compiled array has nothing to collect and is skipped.
                if (cb == null) continue;

                ExtractSimVarsFromAction(cb.Short, simVars);
                ExtractSimVarsFromAction(cb.Long, simVars);
                ExtractSimVarsFromAction(cb.Release, simVars);
                ExtractSimVarsFromAction(cb.Hold, simVars);
                ExtractSimVarsFromAction(cb.DoubleTap, simVars);

                ExtractSimVarsFromCondition(cb.ShortGate, simVars);
                ExtractSimVarsFromCondition(cb.LongGate, simVars);
                ExtractSimVarsFromCondition(cb.DoubleTapGate, simVars);
                ExtractSimVarsFromCondition(cb.ReleaseGate, simVars);
                ExtractSimVarsFromCondition(cb.HoldGate, simVars);

                // L:var warming covers only the five gates. Conditions inside an action's
                // ConditionalActions add A:vars above but are not warmed.
                WarmGateLVars(cb.ShortGate);
                WarmGateLVars(cb.LongGate);
                WarmGateLVars(cb.DoubleTapGate);
                WarmGateLVars(cb.ReleaseGate);
                WarmGateLVars(cb.HoldGate);
            }

            foreach (var (simVar, unit) in simVars)
            {
                try
                {
                    // The returned task is not awaited, so this catch sees only exceptions thrown
                    // before the call returns, and the loop does not wait for each subscription.
                    HangarControl.Services.SimConnect.SimConnectService.Instance.SimVarReader.SubscribeAsync(simVar, unit);
                    HcLog.Trace(MODULE_ID, $"[Session] Pre-subscribed to A:Var: {simVar} ({unit})");
                }
                catch (Exception ex)
                {
                    HcLog.Trace(MODULE_ID, $"[Session] Failed to pre-subscribe {simVar}: {ex.Message}");
                }
            }

            if (simVars.Count > 0)
            {
                try
                {
                    // Blocks the calling thread for at most HeldChordSafetyMs. On timeout Wait
                    // returns false and the method carries on; a faulted task surfaces here as an
                    // exception and is logged.
                    HangarControl.Services.SimConnect.SimConnectService.Instance.SimVarReader.RequestUpdateAllAsync().Wait(HeldChordSafetyMs);
                    HcLog.Trace(MODULE_ID, $"[Session] Requested immediate update for {simVars.Count} A:Vars");
                }
                catch (Exception ex)
                {
                    HcLog.Trace(MODULE_ID, $"[Session] Failed to request A:Var update: {ex.Message}");
                }
            }

            if (simVars.Count > 0)
            {
                HcLog.Trace(MODULE_ID, $"[Session] Pre-subscribed to {simVars.Count} A:Vars for device {_deviceId}");
            }
        }

        /// <summary>
        /// Adds the action's data-source variable, using its declared units or else DetermineUnit.
        /// It then goes one level into ConditionalActions, taking each condition's A:vars and each
        /// nested action's data-source variable, but it does not walk the nested action's own
        /// ConditionalActions.
        /// </summary>
        private void ExtractSimVarsFromAction(ActionSpec action, HashSet<(string, string)> simVars)
        {
            if (action == null) return;

            if (!string.IsNullOrWhiteSpace(action.SimDataSourceVar))
            {
                var unit = action.SimDataSourceUnits ?? DetermineUnit(action.SimDataSourceVar);
                simVars.Add((action.SimDataSourceVar, unit));
            }

            if (action.ConditionalActions != null)
            {
                foreach (var condAction in action.ConditionalActions)
                {
                    // A null Condition is fine, because ExtractSimVarsFromCondition returns at
                    // once for null.
                    ExtractSimVarsFromCondition(condAction.Condition, simVars);

                    if (condAction.Action != null && !string.IsNullOrWhiteSpace(condAction.Action.SimDataSourceVar))
                    {
                        var unit = condAction.Action.SimDataSourceUnits ?? DetermineUnit(condAction.Action.SimDataSourceVar);
                        simVars.Add((condAction.Action.SimDataSourceVar, unit));
                    }
                }
            }
        }

        /// <summary>
        /// A missing gate always lets the press through. An exception during evaluation counts as
        /// not met, so a broken condition blocks the action instead of firing it. Both failure
        /// paths are logged with the button index and press type.
        /// </summary>
        private bool GatePasses(ConditionSpec gate, int buttonIndex, string pressType)
        {
            if (gate == null) return true;
            bool passes;
            try { passes = EvaluateConditionRecursive(gate, _deviceId); }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[GIR-GATE] Button {buttonIndex} {pressType}: evaluation error {ex.Message}");
                passes = false;
            }
            if (!passes)
            {
                // The logger is optional, and with no logger the skip is simply silent.
                _owner._logger?.LogVerbose(MODULE_ID, "GIR-GATE-01",
                    $"Button {buttonIndex} on device {_deviceId:D}: {pressType} condition not met, skipped");
            }
            return passes;
        }

        /// <summary>
        /// Schedules a refresh for every gate variable that is not an A:, FLAG: or HC: name, adding
        /// the L: prefix when it is missing. For example, "FUEL_PUMP" becomes "L:FUEL_PUMP", while
        /// "l:Fuel_Pump" is kept as written. It then recurses into sub-conditions so that compound
        /// gates are warmed too.
        /// </summary>
        private static void WarmGateLVars(ConditionSpec condition)
        {
            if (condition == null) return;

            var logicalVar = condition.LVar?.Name;
            if (!string.IsNullOrWhiteSpace(logicalVar) &&
                !logicalVar.StartsWith("A:", StringComparison.OrdinalIgnoreCase) &&
                !logicalVar.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase) &&
                !logicalVar.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
            {
                ScheduleLVarConditionRefresh(logicalVar.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                    ? logicalVar
                    : "L:" + logicalVar);
            }

            if (condition.SubConditions != null)
            {
                foreach (var subCondition in condition.SubConditions)
                {
                    WarmGateLVars(subCondition);
                }
            }
        }

        /// <summary>
        /// Collects only A: variables from a condition tree. Adding the L: prefix serves only the
        /// A: test; L:, FLAG: and HC: names are ignored here.
        /// </summary>
        private void ExtractSimVarsFromCondition(ConditionSpec condition, HashSet<(string, string)> simVars)
        {
            if (condition == null) return;

            if (condition.LVar != null)
            {
                var simVar = condition.LVar.Name;
                if (!simVar.StartsWith("L:", StringComparison.OrdinalIgnoreCase) &&
                    !simVar.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                    simVar = "L:" + simVar;
                if (simVar.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    // Strips the prefix and surrounding spaces, so "A: GEAR HANDLE POSITION"
                    // becomes "GEAR HANDLE POSITION", and the unit is inferred from that bare
                    // name.
                    var actualVar = simVar.Substring(2).Trim();
                    var unit = DetermineUnit(actualVar);
                    simVars.Add((actualVar, unit));
                }
            }

            if (condition.SubConditions != null)
            {
                foreach (var sub in condition.SubConditions)
                {
                    ExtractSimVarsFromCondition(sub, simVars);
                }
            }
        }

        /// <summary>
        /// With accelerated repeat on, nothing is throttled. Otherwise the fixed cache is searched
        /// by key. A hit less than 8 ms after the last accepted send is suppressed unless
        /// _encoderClickFire is set; any other hit records the new time and passes.
        /// </summary>
        private bool ShouldThrottle(string key, long nowTicks)
        {
            if (_accelRepeat)
                return false;

            for (int i = 0; i < _throttleCache.Length; i++)
            {
                if (_throttleCache[i].Key == key)
                {
                    // A suppressed call leaves the timestamp alone, so the window counts from the
                    // last accepted send. A send at t0 followed by tries at t0+5 ms and t0+9 ms
                    // gives suppressed, then passed.
                    if (!_encoderClickFire && nowTicks - _throttleCache[i].LastTicks < MsToTicks(8))
                        return true;
                    _throttleCache[i].LastTicks = nowTicks;
                    return false;
                }
            }

            // An unknown key is never throttled. It takes the slot at the write index, overwriting
            // whatever entry was there.
            _throttleCache[_throttleCacheIndex] = new ThrottleEntry { Key = key, LastTicks = nowTicks };
            // The index wraps round-robin, so with N slots the (N+1)th new key evicts the oldest
            // one and that key starts fresh.
            _throttleCacheIndex = (_throttleCacheIndex + 1) % _throttleCache.Length;
            return false;
        }

        /// <summary>
        /// The chord text is itself the throttle key, sharing the cache with the sim action keys.
        /// The chained actions run only when the chord was actually pressed.
        /// </summary>
        private void SendChordDebounced(string chord, long nowTicks, ActionSpec chainSource = null)
        {
            if (string.IsNullOrWhiteSpace(chord))
                return;

            if (ShouldThrottle(chord, nowTicks))
                return;

            HangarControl.Services.Input.KeyboardSender.PressChord(chord);
            ActionExecutor.ExecuteChainOnly(chainSource);
        }

        private void ExecuteSimDebounced(ActionSpec spec, long nowTicks, int dcsTrackButton = -1)
        {
            if (spec == null)
                return;

            // Sim, X-Plane and DCS kinds have nothing to send without an event name.
            if ((spec.Kind == ActionKind.SimConnect || spec.Kind == ActionKind.XPlaneCommand || spec.Kind == ActionKind.XPlaneDataRef || spec.Kind == ActionKind.DcsCommand)
                && string.IsNullOrWhiteSpace(spec.SimEvent))
                return;

            // These kinds return before any key is built or any execution happens.
            if ((spec.Kind == ActionKind.None || spec.Kind == ActionKind.Pause || spec.Kind == ActionKind.Keyboard))
                return;

            // The key decides which actions count as repeats of each other. A PMDG event is keyed
            // by its name alone, so two sends of one PMDG event with different SimData throttle
            // each other. DcsCommand falls to the default form of kind, event and data.
            string key = spec.Kind switch
            {
                ActionKind.SimConnect => (spec.SimEvent?.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase) ?? false)
                    ? spec.SimEvent ?? ""
                    : $"{spec.SimEvent}|{spec.SimData}",
                ActionKind.XPlaneCommand or ActionKind.XPlaneDataRef => $"{spec.SimEvent}|{spec.SimData}",
                ActionKind.Keyboard => spec.KeyboardChord ?? "",
                ActionKind.StreamDeckPageNav => $"SD|{(spec.IsNextPage ? "Next" : spec.IsPreviousPage ? "Prev" : spec.PageId)}|{spec.TargetDeviceId}",
                ActionKind.SetFlag or ActionKind.ClearFlag or ActionKind.ToggleFlag => $"{spec.Kind}|{spec.FlagName ?? ""}",
                ActionKind.SetHcVar or ActionKind.IncrementHcVar or ActionKind.DecrementHcVar => $"{spec.Kind}|{spec.HcVarName ?? ""}",
                ActionKind.ReverseThrust => $"RT|{spec.ReverseThrustProfileJson?.GetHashCode() ?? 0}|{spec.ReverseThrustDisengage}",
                ActionKind.RunExecutable => $"EXE|{spec.ExecutablePath}|{spec.ExecutableArgs}",
                ActionKind.SendNetwork => $"NET|{spec.NetworkProtocol}|{spec.NetworkHost}|{spec.NetworkPort}|{spec.NetworkPayload}",
                ActionKind.TouchPanelPageNav => $"TPNAV|{spec.TouchPanelTargetId}|{spec.TouchPanelPageTarget}",
                ActionKind.EnableAxis or ActionKind.DisableAxis or ActionKind.ToggleAxis =>
                    $"{spec.Kind}|{spec.AxisDeviceId}|{spec.AxisIndex}",
                _ => $"{spec.Kind}|{spec.SimEvent}|{spec.SimData}"
            };

            if (ShouldThrottle(key, nowTicks))
                return;

            HcLog.Trace(MODULE_ID, $"[EXEC] Device={_deviceId:D}, Event={spec.SimEvent}, Data={spec.SimData}, Profile={_activeProfileId:D}, Kind={spec.Kind}, Key={key}");

            // When a button is tracked and TryHoldVJoy handles the action, the normal Execute path
            // is skipped.
            if (dcsTrackButton >= 0 && TryHoldVJoy(spec, dcsTrackButton))
                return;

            ActionExecutor.Execute(spec);

            // Only non-relative DCS pulse commands with an event need a later release.
            if (spec.Kind == ActionKind.DcsCommand
                && !ActionExecutor.UsesDcsRelative(spec)
                && !string.IsNullOrWhiteSpace(spec.SimEvent)
                && spec.DcsPulse)
            {
                if (dcsTrackButton >= 0)
                {
                    EnsureButtonStateArrays(dcsTrackButton);
                    // EnsureButtonStateArrays runs first, then the release array is grown with 32
                    // slots of headroom past the tracked index so that ArmDcsRelease can index it.
                    if (dcsTrackButton >= _pendingDcsRelease.Length)
                        Array.Resize(ref _pendingDcsRelease, dcsTrackButton + 32);

                    ArmDcsRelease(dcsTrackButton, spec.SimEvent);
                    HcLog.Trace(MODULE_ID, $"[GIR] DCS tracking button {dcsTrackButton} for release: {spec.SimEvent}");
                }
                else
                {
                    // With no button to tie the release to, it is sent on a timer instead.
                    ScheduleDcsAutoRelease(spec.SimEvent, ReleaseAfterShortDelayMs);
                }
            }
        }

        /// <summary>
        /// Fire-and-forget: the continuation runs after the delay and cannot be cancelled. The
        /// output gate, connection and aircraft are checked when it fires, not when it is
        /// scheduled, and any error is only logged.
        /// </summary>
        private void ScheduleDcsAutoRelease(string commandId, int delayMs = ReleaseAfterShortDelayMs)
        {
            if (string.IsNullOrWhiteSpace(commandId)) return;

            Task.Delay(delayMs).ContinueWith(_ =>
            {
                try
                {
                    if (!ServiceGate.IsDcsOutputAllowed)
                        return;

                    var dcsService = HangarControl.Services.DCS.DcsControlService.Instance;
                    if (!dcsService.IsConnected || string.IsNullOrEmpty(dcsService.CurrentAircraft))
                        return;

                    HcLog.Trace(MODULE_ID, $"[GIR] DCS auto-release: {commandId}");
                    ActionExecutor.TrySendDcsRelease(commandId);
                }
                catch (Exception ex)
                {
                    HcLog.Trace(MODULE_ID, $"[GIR] DCS auto-release error: {ex.Message}");
                }
            });
        }
    }
}
