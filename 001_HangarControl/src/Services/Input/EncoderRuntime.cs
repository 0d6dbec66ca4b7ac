using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.WinWing;

namespace HangarControl.Services.Input
{
    /// <summary>
    /// A process-wide singleton that maps each encoder step to the bound action for the active
    /// profile. It repeats the action per step and schedules delayed DCS releases.
    /// </summary>
    public sealed class EncoderRuntime
    {
        public static EncoderRuntime Instance { get; } = new();

        private const string MODULE_ID = "EncoderRuntime";
        private static readonly ILogService _logger = App.Logger;
        
        private bool _running;
        private readonly ButtonBindingStore _bindingStore = new();
        private Guid _activeProfileId = Guid.Empty;
        private readonly object _gate = new();

        // LVar condition evaluator cache — polled asynchronously, never blocks the encoder event
        private static readonly System.Collections.Generic.Dictionary<string, double> _lvarCondCache =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Generic.HashSet<string> _lvarCondPending =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lvarCondCacheLock = new();

        private EncoderRuntime()
        {
        }

        /// <summary>
        /// Start sets both the profile and the running state. SetActiveProfile changes only the
        /// profile.
        /// </summary>
        public void Start(Guid profileId)
        {
            lock (_gate)
            {
                _activeProfileId = profileId;
                _running = true;
                _logger?.LogVerbose(MODULE_ID, "ENCRT-001", $"EncoderRuntime started for profile {profileId:D}");
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Started for profile {profileId:D}");
            }
        }

        public void SetActiveProfile(Guid profileId)
        {
            lock (_gate)
            {
                _activeProfileId = profileId;
                _logger?.LogVerbose(MODULE_ID, "ENCRT-002", $"Active profile set to {profileId:D}");
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Profile changed to {profileId:D}");
            }
        }

        /// <summary>
        /// Stop keeps the active profile. Releases and LVar fetches already scheduled still run.
        /// </summary>
        public void Stop()
        {
            lock (_gate)
            {
                _running = false;
                _logger?.LogVerbose(MODULE_ID, "ENCRT-003", "EncoderRuntime stopped");
                Diagnostics.Services.HcLog.Trace(MODULE_ID, "[ENCRT] Stopped");
            }
        }

        public void OnEncoderStep(string deviceId, int cwButton, int ccwButton, int direction, int stepCount)
        {
            // _running is read without the gate. A step already past this check still completes
            // after Stop.
            if (!_running)
            {
                Diagnostics.Services.HcLog.Trace(MODULE_ID, "[ENCRT] Not running, ignoring step");
                return;
            }

            Guid profileId;
            // The profile is read once under the gate, so the whole step uses one profile even if
            // SetActiveProfile runs concurrently.
            lock (_gate) { profileId = _activeProfileId; }

            // Start(Guid.Empty) sets running, but every step is still dropped here.
            if (profileId == Guid.Empty)
            {
                Diagnostics.Services.HcLog.Trace(MODULE_ID, "[ENCRT] No active profile");
                return;
            }

            // Map direction to button index
            int buttonIndex = direction > 0 ? cwButton : ccwButton;

            // Target Zone claim: skip normal binding entirely
            if (GlobalInputRuntime.IsZoneClaimed(deviceId, buttonIndex))
            {
                // The zone claim is checked on the raw deviceId string before it is parsed, so
                // claimed steps are dropped even when the ID is not a Guid.
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button {buttonIndex} claimed by engaged Target Zone, skipping normal binding");
                return;
            }

            // Any direction that is not positive, including 0, maps to ccwButton.
            Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Step received: device={deviceId} dir={direction} steps={stepCount} -> button={buttonIndex}");

            if (!Guid.TryParse(deviceId, out var underlyingDeviceGuid))
            {
                _logger?.LogWarning(MODULE_ID, "ENCRT-W101", $"Invalid device ID: {deviceId}");
                return;
            }

            // EFIS baro brightness override: suppress normal Brightness/Pressure action
            if (HangarControl.Services.Input.EncoderManager.Instance.IsWinWingFcuDevice(underlyingDeviceGuid) &&
                WinWingRuntime.Instance.ShouldSuppressForBaroBrightnessOverride(buttonIndex))
            {
                // This suppression applies only to the WinWing FCU device, and the step is dropped
                // before any binding lookup.
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button {buttonIndex} suppressed by EFIS baro brightness override");
                return;
            }

            // Use Scoped device ID for binding lookup
            var scopedDeviceId = ScopedIds.ForDevice(profileId, underlyingDeviceGuid);
            // Bindings are keyed by the profile-scoped device ID, so the same physical encoder has
            // separate bindings per profile.
            var binding = _bindingStore.Load(scopedDeviceId, buttonIndex);
            if (binding == null)
            {
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] No binding for scoped={scopedDeviceId:D} button={buttonIndex}");
                return;
            }

            // Get the short action for this encoder step
            var action = binding.Short;
            // Only the Short action is used for encoder steps.
            if (action == null)
            {
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] No Short action for button={buttonIndex}");
                return;
            }

            // Handle multiple steps (inertia)
            int totalSteps = Math.Abs(stepCount);

            // Outer burst: coalesce the N-step replay into one SimConnect round-trip.
            using (var burst = HangarControl.Services.SimConnect.ApBugBurst.Repeat(totalSteps))
            {
                // Only the sign of direction picks the button, and stepCount's sign is ignored. A
                // stepCount of 0 fires nothing. Math.Abs(int.MinValue) throws OverflowException
                // before the loop starts.
                for (int i = 0; i < totalSteps; i++)
                {
                    // The try is per step, so one failing step is logged and the remaining steps
                    // still run.
                    try
                    {
                        // Evaluate conditional actions if present
                        var actionToExecute = EvaluateEncoderAction(action, underlyingDeviceGuid, buttonIndex);

                        // Conditions are evaluated again on every step, so a flag or variable that
                        // changes mid-burst can switch the action partway through.
                        if (actionToExecute != null)
                        {
                            ActionExecutor.Execute(actionToExecute);
                            Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Fired: {actionToExecute.Kind} {(actionToExecute.SimEvent ?? actionToExecute.KeyboardChord)}");

                            // Schedule DCS release for momentary encoder outputs.
                            // Relative DCS actions get no release — firing a release after an
                            // increment causes an extra increment per step.
                            if (actionToExecute.Kind == ButtonBindingStore.ActionKind.DcsCommand
                                && !string.IsNullOrWhiteSpace(actionToExecute.SimEvent)
                                && actionToExecute.DcsPulse
                                && !ActionExecutor.UsesDcsRelative(actionToExecute))
                            {
                                // A release is scheduled on every step, but the generation counter
                                // leaves only the last step's release in effect.
                                ReleaseDcsAfterHold(actionToExecute.SimEvent);
                            }
                        }
                        else
                        {
                            Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] No action after conditional evaluation for button={buttonIndex}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(MODULE_ID, "ENCRT-E100", $"Failed to execute encoder action: device={deviceId} button={buttonIndex}", ex);
                    }
                }
            }
        }

        // Per-command latest-wins generation counter used by ReleaseDcsAfterHold.
        // A new encoder step for the same command id bumps the generation; pending
        // delayed releases bail out if their generation is no longer current. This
        // debounces a burst of N encoder steps into ONE release instead of N.
        private static readonly ConcurrentDictionary<string, int> _dcsReleaseGen
            = new(StringComparer.Ordinal);

        // Floor on the inc-to-rel interval, so the game samples the "press"
        // once before we drop it.
        private const int MinDcsHoldMs = 100;

        /// <summary>
        /// Latest-wins release. Three steps of the same command within 100 ms take generations 1, 2
        /// and 3; only the continuation holding 3 sends the release, about 100 ms after the last
        /// step. One counter entry per distinct command id stays in the dictionary for the life of
        /// the process.
        /// </summary>
        private static void ReleaseDcsAfterHold(string commandId)
        {
            // Bump latest-wins gen.
            int gen = _dcsReleaseGen.AddOrUpdate(commandId, 1, (_, g) => g + 1);

            // The delay sets the earliest time the release can fire after the newest step for this
            // command.
            var dcsDelayTask = Task.Delay(MinDcsHoldMs);
            // One delayed release per burst: only the latest gen fires it.
            dcsDelayTask.ContinueWith(_ =>
                {
                    try
                    {
                        // Skip-if-superseded: another encoder step arrived since we scheduled.
                        if (_dcsReleaseGen.TryGetValue(commandId, out var currentGen) && currentGen == gen)
                        {
                            ActionExecutor.TrySendDcsRelease(commandId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] DCS release error: {ex.Message}");
                    }
                });
        }

        /// <summary>
        /// Evaluates conditional actions for an encoder and returns the appropriate action to execute.
        /// 1. Evaluate conditions in order (first match wins)
        /// 2. If condition passes, use primary action
        /// 3. If condition fails, use AltAction unless it is a no-op
        /// 4. Continue to next conditional action until a match is found or all conditions fail
        /// </summary>
        private ButtonBindingStore.ActionSpec EvaluateEncoderAction(
            ButtonBindingStore.ActionSpec action,
            Guid deviceId,
            int buttonIndex)
        {
            if (action == null)
                return null;

            // If no conditional actions, execute primary action directly
            if (action.ConditionalActions == null || action.ConditionalActions.Count == 0)
            {
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button {buttonIndex}: No conditional actions, executing primary action");
                return action;
            }

            Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button {buttonIndex}: Evaluating {action.ConditionalActions.Count} conditional action(s)");

            // Evaluate each conditional action in order
            int index = 0;
            foreach (var condAction in action.ConditionalActions)
            {
                index++;

                // ELSE clause (null condition) - always matches
                if (condAction.Condition == null)
                {
                    Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button {buttonIndex}: Condition {index} is ELSE clause - executing action");
                    return condAction.Action;
                }

                // Evaluate the condition
                bool conditionPassed = EvaluateCondition(condAction.Condition, deviceId);

                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button {buttonIndex}: Condition {index} result: {(conditionPassed ? "✓ PASSED" : "✗ FAILED")}");

                // If condition passed, execute primary action
                if (conditionPassed)
                {
                    Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button {buttonIndex}: Executing primary action for condition {index}");
                    return condAction.Action;
                }

                // Condition failed - check for AltAction
                if (condAction.Action?.AltAction != null)
                {
                    // A null AltAction means no AltAction defined
                    if (condAction.Action.AltAction.Kind != ButtonBindingStore.ActionKind.None)
                    {
                        Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button {buttonIndex}: Executing AltAction for condition {index}");
                        return condAction.Action.AltAction;
                    }
                    else
                    {
                        Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button {buttonIndex}: Condition {index} failed, AltAction is no-op - continuing");
                    }
                }
            }

            // Edge case: All conditions failed and no ELSE clause
            Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button {buttonIndex}: All {action.ConditionalActions.Count} condition(s) failed - returning primary action as fallback");
            // Falling through returns the binding's own Short action, so its own Kind and SimEvent
            // still fire. This is never null.
            return action;
        }

        private bool EvaluateCondition(ButtonBindingStore.ConditionSpec condition, Guid deviceId)
        {
            if (condition == null)
                return false;

            bool result;

            // Evaluate base condition (Flag, LVar, or Button State)
            if (condition.Flag != null)
            {
                // Flag test: check if flag state matches expected value
                bool flagState = FlagRuntimeService.Instance.GetFlagState(condition.Flag.Name);
                result = (flagState == condition.Flag.ExpectedValue);
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Flag check: {condition.Flag.Name} = {flagState}, expected={condition.Flag.ExpectedValue}, result={result}");
            }
            else if (condition.LVar != null)
            {
                // LVar test: resolve HC:, L:, or A: prefix and compare against literal
                result = EvaluateLVarCondition(condition.LVar);
            }
            else
            {
                // Button state test: check if button is currently held or released
                Guid deviceIdToCheck = condition.DeviceId ?? deviceId;
                // With no DeviceId on the condition, the encoder's own unscoped device Guid is
                // checked.
                bool isHeld = GlobalInputRuntime.Instance.IsHeld(deviceIdToCheck, condition.ButtonIndex);
                // With RequireHeld false, the test passes while the button is released.
                result = condition.RequireHeld ? isHeld : !isHeld;
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Button state: device={deviceIdToCheck}, button={condition.ButtonIndex}, held={isHeld}, requireHeld={condition.RequireHeld}, result={result}");
            }

            // Apply negation if needed
            if (condition.Negate)
            {
                result = !result;
            }

            // Evaluate sub-conditions if present
            if (condition.SubConditions != null && condition.SubConditions.Count > 0)
            {
                // Per-condition mode folds left to right with no precedence, using each
                // sub-condition's own operator against the running result. For example, base true
                // with [OR x, AND y] gives (true OR x) AND y, so x is skipped and y decides. A
                // skipped sub-condition is not evaluated at all, so it schedules no L: refresh.
                if (condition.PerConditionLogic)
                {
                    // Per-condition logic mode: each sub-condition has its own connector
                    bool runningResult = result;
                    foreach (var subCond in condition.SubConditions)
                    {
                        if (subCond.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.And)
                        {
                            // AND: both current result and next condition must pass
                            if (runningResult)
                            {
                                runningResult = EvaluateCondition(subCond, deviceId);
                            }
                        }
                        else // OR
                        {
                            // OR: current result OR next condition must pass
                            if (!runningResult)
                            {
                                runningResult = EvaluateCondition(subCond, deviceId);
                            }
                        }
                    }
                    Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] Per-condition logic: result={runningResult}");
                    return runningResult;
                }
                else
                {
                    // Top-level logic mode: all sub-conditions use LogicOperator
                    if (condition.LogicOperator == ButtonBindingStore.ConditionSpec.LogicOp.And)
                    {
                        // AND logic: all sub-conditions must be true
                        if (!result) return false;
                        // Top-level mode uses only this condition's LogicOperator. A
                        // sub-condition's own operator matters only inside its own nested
                        // sub-conditions.
                        foreach (var subCond in condition.SubConditions)
                        {
                            if (!EvaluateCondition(subCond, deviceId))
                                return false;
                        }
                        return true;
                    }
                    else // OR logic
                    {
                        // OR logic: at least one condition must be true
                        if (result) return true;
                        foreach (var subCond in condition.SubConditions)
                        {
                            if (EvaluateCondition(subCond, deviceId))
                                return true;
                        }
                        return false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Evaluates an LVar condition by resolving the variable prefix and performing comparison.
        /// FLAG: prefix tests a flag state.
        /// HC: prefix reads from HC Variable registry (instant, non-blocking).
        /// A: prefix reads SimVar directly via SimConnect.
        /// L: prefix initiates async fetch and uses cached value.
        /// </summary>
        private bool EvaluateLVarCondition(ButtonBindingStore.ConditionSpec.LVarTest lvar)
        {
            try
            {
                string varName = lvar.Name;

                // Check if it's a FLAG: prefix instead of LVar
                if (varName.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
                {
                    // The expected format is FLAG:name:Set|Clear. Any third part other than "Set"
                    // means Clear. A name containing ':' gives a part count other than 3 and
                    // yields false. Op and Value are ignored here.
                    var flagParts = varName.Split(':');
                    if (flagParts.Length == 3)
                    {
                        string flagName = flagParts[1];
                        bool expectedValue = flagParts[2].Equals("Set", StringComparison.OrdinalIgnoreCase);
                        bool flagState = FlagRuntimeService.Instance.GetFlagState(flagName);
                        // Match if: (Set and flag is set) OR (Clear and flag is clear)
                        bool result = (expectedValue && flagState) || (!expectedValue && !flagState);
                        Diagnostics.Services.HcLog.Trace(MODULE_ID,
                            $"[ENCRT] FLAG:{flagName} is {(flagState ? "SET" : "CLEAR")}, require {(expectedValue ? "SET" : "CLEAR")}, result={result}");
                        return result;
                    }
                    return false;
                }

                double value;

                // Check for HC: prefix first (local variables)
                if (varName.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                {
                    var hcVarName = varName.Substring(3).Trim();
                    value = HcVariableRuntime.Instance.Get(hcVarName);
                    // Eq and Ne use a 0.001 tolerance, so 1.0005 == 1 is true and Ne is its exact
                    // complement. Gt, Lt, Ge and Le compare exactly.
                    bool hcResult = lvar.Op switch
                    {
                        ButtonBindingStore.ConditionSpec.CompareOp.Eq => Math.Abs(value - lvar.Value) < 0.001,
                        ButtonBindingStore.ConditionSpec.CompareOp.Ne => Math.Abs(value - lvar.Value) >= 0.001,
                        ButtonBindingStore.ConditionSpec.CompareOp.Gt => value > lvar.Value,
                        ButtonBindingStore.ConditionSpec.CompareOp.Lt => value < lvar.Value,
                        ButtonBindingStore.ConditionSpec.CompareOp.Ge => value >= lvar.Value,
                        ButtonBindingStore.ConditionSpec.CompareOp.Le => value <= lvar.Value,
                        _ => false
                    };
                    Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] HC:{hcVarName} {lvar.Op} {lvar.Value}: current={value}, result={hcResult}");
                    return hcResult;
                }
                else if (!varName.StartsWith("L:", StringComparison.OrdinalIgnoreCase) &&
                         !varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    // Unprefixed names are treated as L:, so "Foo" and "L:Foo" share one cache
                    // entry.
                    varName = "L:" + varName;
                }

                // Resolve value using non-blocking async cache pattern
                value = 0;
                if (varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    var simVarName = varName.Substring(2).Trim();
                    // A: variables are read directly from SimConnect DataCache
                    if (!Services.SimConnect.SimConnectService.Instance.SimVarReader.TryGetValue(simVarName, "number", out value))
                    {
                        value = 0;
                    }
                }
                else
                {
                    // L: variables use bridge
                    lock (_lvarCondCacheLock)
                    {
                        if (_lvarCondCache.TryGetValue(varName, out var cachedVal))
                            value = cachedVal;
                    }
                    // Non-blocking kick — refresh cache for next encoder step
                    ScheduleLVarCondRefresh(varName);
                }

                // Apply comparison operator
                bool lvarResult = lvar.Op switch
                {
                    ButtonBindingStore.ConditionSpec.CompareOp.Eq => Math.Abs(value - lvar.Value) < 0.001,
                    ButtonBindingStore.ConditionSpec.CompareOp.Ne => Math.Abs(value - lvar.Value) >= 0.001,
                    ButtonBindingStore.ConditionSpec.CompareOp.Gt => value > lvar.Value,
                    ButtonBindingStore.ConditionSpec.CompareOp.Lt => value < lvar.Value,
                    ButtonBindingStore.ConditionSpec.CompareOp.Ge => value >= lvar.Value,
                    ButtonBindingStore.ConditionSpec.CompareOp.Le => value <= lvar.Value,
                    _ => false
                };

                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] {varName} {lvar.Op} {lvar.Value}: current={value}, result={lvarResult}");
                return lvarResult;
            }
            catch (Exception ex)
            {
                Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[ENCRT] LVar condition evaluation failed: {ex.Message}");
                // Any failure, such as a null name, counts as a false test rather than stopping
                // the step.
                return false;
            }
        }

        /// <summary>Resolve the current value of a A:/L:/HC: variable name and return it
        /// clamped to [1, 50] for use as an encoder speed multiplier.
        /// Returns 1 if the variable is absent, not a number, or at most 1.
        /// Always non-blocking: uses the DataCache for A: vars and the async LVar
        /// cache for L: vars (refreshed on a background thread).</summary>
        public static int ResolveSpeedMultiplier(string variable)
        {
            if (string.IsNullOrWhiteSpace(variable)) return 1;
            try
            {
                var v = variable.Trim();
                double raw = 0;
                if (v.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                {
                    raw = HangarControl.Services.ControlBindings.HcVariableRuntime.Instance.Get(v.Substring(3).Trim());
                }
                else if (v.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    var reader = HangarControl.Services.SimConnect.SimConnectService.Instance.SimVarReader;
                    var name   = v.Substring(2).Trim();
                    // When a value is missing, the multiplier is 1 for this call. The subscription
                    // only helps later calls.
                    if (reader == null || !reader.TryGetValue(name, "number", out raw))
                    {
                        raw = 0;
                        // Request subscription so the DataCache gets filled for later reads
                        reader?.SubscribeAsync(name, "number");
                    }
                }
                else
                {
                    if (!v.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                        v = "L:" + v;
                    lock (_lvarCondCacheLock)
                    {
                        if (_lvarCondCache.TryGetValue(v, out var cached))
                            raw = cached;
                    }
                    ScheduleLVarCondRefresh(v);
                }
                // NaN, values at or below 1 and missing variables all give 1. Otherwise the value
                // is rounded to even and capped: 3.6 gives 4, 2.5 gives 2, 1.4 gives 1, and 120
                // gives 50.
                if (double.IsNaN(raw) || raw <= 1) return 1;
                return (int)Math.Min(50, Math.Round(raw));
            }
            catch { return 1; }
        }

        private static void ScheduleLVarCondRefresh(string varName)
        {
            lock (_lvarCondCacheLock)
            {
                // At most one bridge fetch is in flight per name. Calls made meanwhile keep the
                // cached value, and nothing is ever evicted from the cache. Removing the name in
                // finally lets a failed fetch be retried on the next call.
                if (_lvarCondPending.Contains(varName)) return;
                _lvarCondPending.Add(varName);
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    // The cache and pending set are static and case-insensitive. Condition tests
                    // and ResolveSpeedMultiplier share them, so "L:x" and "l:X" are one entry.
                    var val = await BridgeService.GetAsync(varName).ConfigureAwait(false);
                    lock (_lvarCondCacheLock)
                    {
                        _lvarCondCache[varName] = val;
                    }
                }
                catch { /* timeout/error — keep stale cached value */ }
                finally
                {
                    lock (_lvarCondCacheLock) _lvarCondPending.Remove(varName);
                }
            });
        }
    }
}
