/*
 * Decides which bound action a button runs, retries conditions that read live sim values, and
 * pushes the current positions of two-position switches to the sim. EvaluateAction walks a
 * binding's conditional actions in FirstMatch or AllMatch mode. When none match and a condition is
 * retryable, it parks the action in _retryQueue through QueueRetry. ProcessRetryQueue then re-runs
 * EvaluateAction on each parked entry until it resolves, times out into the primary action, or is
 * dropped after the origin button is released. A retry success stamps _lastRetrySuccessTicks, and
 * EvaluateAction then refuses that button for ActiveBurstMs. SyncSwitches picks switches with
 * IsSwitchPair and fires each side through SyncFire, which also goes through EvaluateAction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using SharpDX.DirectInput;
using HangarControl.Diagnostics.Services;
using HangarControl.Models;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;

namespace HangarControl.Services
{
    public sealed partial class GlobalInputRuntime : IDisposable
    {
        /// <summary>Per-device polling session.</summary>
        private sealed partial class Session : IDisposable
        {
            /// <summary>Evaluates a ButtonAction and its conditions.</summary>
            private ButtonBindingStore.ActionSpec? EvaluateAction(ButtonBindingStore.ActionSpec? action, Guid deviceId,
                int buttonIndex = -1, long nowTicks = 0)
            {
                // A null result always means there is nothing for the caller to run, either
                // because nothing applies or because the actions were already executed here.
                if (action == null) 
                    return null;

                // Check if this button is in retry cooldown (just fired successfully)
                if (buttonIndex >= 0 && buttonIndex < _lastRetrySuccessTicks.Length)
                {
                    // Ticks are Stopwatch ticks and zero means no success yet. Callers that omit
                    // buttonIndex skip this check, because the default -1 fails the bounds test.
                    // Example: if ActiveBurstMs were 150, a call 100 ms after a retry success
                    // returns null at once, and a call 200 ms after it goes on to the conditions.
                    var lastRetryTicks = _lastRetrySuccessTicks[buttonIndex];
                    if (lastRetryTicks > 0 && (nowTicks - lastRetryTicks) < GlobalInputRuntime.MsToTicks(ActiveBurstMs))
                    {
                        HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: In retry cooldown, skipping evaluation");
                        return null;
                    }
                }

                // If conditional actions are configured, evaluate conditions
                if (action.ConditionalActions != null && action.ConditionalActions.Count > 0)
                {
                    HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Evaluating {action.ConditionalActions.Count} conditional action(s) in {action.EvaluationMode} mode");

                    // AllMatch mode: Execute ALL matching actions
                    if (action.EvaluationMode == ButtonBindingStore.ConditionEvaluationMode.AllMatch)
                    {
                        // Every condition is evaluated and the batch is collected before any
                        // action runs, so an action executed early in the list cannot change the
                        // outcome of a later condition in the same press.
                        var actionsToExecute = new List<ButtonBindingStore.ActionSpec>();
                        int conditionIndex = 0;

                        foreach (var conditionalAction in action.ConditionalActions)
                        {
                            conditionIndex++;

                            // ELSE clause always matches in AllMatch mode
                            if (conditionalAction.Condition == null)
                            {
                                // An ELSE entry with a null Action adds nothing but still does not
                                // stop the loop.
                                HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Condition {conditionIndex} is ELSE clause - adding to batch");
                                if (conditionalAction.Action != null)
                                    actionsToExecute.Add(conditionalAction.Action);
                                continue;
                            }

                            string conditionDesc = FormatCondition(conditionalAction.Condition);
                            bool conditionPassed = EvaluateConditionRecursive(conditionalAction.Condition, deviceId);

                            HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Condition {conditionIndex}/{action.ConditionalActions.Count}: {conditionDesc} → {(conditionPassed ? "✓ PASSED" : "✗ FAILED")}");

                            // A passing entry contributes its own Action and a failing one its
                            // AltAction. Unlike FirstMatch, no-op actions are not deferred here,
                            // and the batch runs in list order.
                            if (conditionPassed && conditionalAction.Action != null)
                            {
                                actionsToExecute.Add(conditionalAction.Action);
                            }
                            else if (!conditionPassed && conditionalAction.Action?.AltAction != null)
                            {
                                actionsToExecute.Add(conditionalAction.Action.AltAction);
                            }
                        }

                        // An empty batch does not return here. It drops through to the all-failed
                        // handling below, which may queue a retry or fall back to the primary
                        // action.
                        if (actionsToExecute.Count > 0)
                        {
                            HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Executing {actionsToExecute.Count} matching action(s) in AllMatch mode");
                            foreach (var actionToExec in actionsToExecute)
                            {
                                ActionExecutor.Execute(actionToExec);
                                // Schedule release only for pulsed DCS commands
                                // Sequences and keyboard actions must remain held until user releases button
                                if (actionToExec.Kind == ButtonBindingStore.ActionKind.DcsCommand && 
                                    !string.IsNullOrWhiteSpace(actionToExec.SimEvent) && 
                                    actionToExec.DcsPulse)
                                {
                                    // Track for proper release if we know which button fired
                                    if (buttonIndex >= 0)
                                    {
                                        // With a known button, the release is tied to that button
                                        // through ArmDcsRelease, after the per-button arrays are
                                        // grown to cover the index. Without one (buttonIndex -1),
                                        // a timed auto-release after ReleaseAfterShortDelayMs is
                                        // scheduled instead.
                                        EnsureButtonStateArrays(buttonIndex);
                                        if (buttonIndex >= _pendingDcsRelease!.Length)
                                            Array.Resize(ref _pendingDcsRelease, buttonIndex + 32);
                                        ArmDcsRelease(buttonIndex, actionToExec.SimEvent);
                                        HcLog.Trace(MODULE_ID, $"[GIR] DCS AllMatch tracking button {buttonIndex} for release: {actionToExec.SimEvent}");
                                    }
                                    else
                                    {
                                        ScheduleDcsAutoRelease(actionToExec.SimEvent, ReleaseAfterShortDelayMs);
                                    }
                                }
                            }
                            // A queued retry for this button is now satisfied: free it and start the cooldown.
                            if (buttonIndex >= 0 && buttonIndex < _retryQueue!.Length && _retryQueue[buttonIndex] != null)
                            {
                                // When ProcessRetryQueue re-evaluates an AllMatch action, the
                                // batch runs here and this slot is cleared here. The null returned
                                // to ProcessRetryQueue then only reschedules an entry that is no
                                // longer in the queue.
                                _retryQueue[buttonIndex] = null;
                                if (buttonIndex < _lastRetrySuccessTicks.Length)
                                    _lastRetrySuccessTicks[buttonIndex] = nowTicks;
                            }
                            return null; // Actions already executed, return null to skip default behavior
                        }
                    }
                    else // FirstMatch mode (original behavior)
                    {
                        int conditionIndex = 0;
                        // Holds the first passing entry whose action is a no-op. It is used only
                        // if the loop ends without any other result, so a no-op placed early
                        // cannot shadow a real action further down.
                        ButtonBindingStore.ActionSpec? deferredNoOpAction = null;
                        int deferredNoOpConditionIndex = -1;

                        foreach (var conditionalAction in action.ConditionalActions)
                        {
                            conditionIndex++;

                            // ELSE clause always matches
                            if (conditionalAction.Condition == null)
                            {
                                HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Condition {conditionIndex} is ELSE clause - executing action");
                                // The first ELSE entry ends the search even if an earlier no-op
                                // was deferred, and its Action may be null. An ELSE placed first
                                // therefore hides every later condition.
                                return conditionalAction.Action;
                            }

                            string conditionDesc = FormatCondition(conditionalAction.Condition);
                            HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Condition {conditionIndex}/{action.ConditionalActions.Count}: {conditionDesc}");

                            // Evaluate condition (recursively handles nested _and_/_or_ conditions)
                            bool conditionPassed = EvaluateConditionRecursive(conditionalAction.Condition, deviceId);
                            HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Condition {conditionIndex} result: {(conditionPassed ? "✓ PASSED" : "✗ FAILED")}");

                            // Example: entry 1 passes with a no-op and entry 2 passes with a
                            // keyboard action, so the keyboard action is returned. If entry 2
                            // failed instead and no AltAction applied, the no-op from entry 1
                            // would be returned after the loop.
                            if (conditionPassed)
                            {
                                // If primary is no-op, keep iterating to find a later matching condition
                                // so no-op conditions placed before actual conditions don't shadow them
                                var resolvedAction = conditionalAction.Action;
                                
                                if (IsNoOpInjectedAction(resolvedAction))
                                {
                                    if (deferredNoOpAction == null && resolvedAction != null)
                                    {
                                        deferredNoOpAction = resolvedAction;
                                        deferredNoOpConditionIndex = conditionIndex;
                                        HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Condition {conditionIndex} passed with no-op action; deferring in case of later non no-op match");
                                    }
                                    else
                                    {
                                        HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Condition {conditionIndex} passed with no-op action; already have earlier no-op candidate");
                                    }
                                    continue;
                                }
                                
                                HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Executing primary action for condition {conditionIndex}");
                                return resolvedAction;
                            }
                            else if (conditionalAction.Action?.AltAction != null)
                            {
                                // A failed condition with a real AltAction returns at once. If
                                // entry 1 fails with AltAction X and entry 2 would pass with Y, X
                                // runs and entry 2 is never evaluated. No-op AltActions are passed
                                // over rather than deferred.
                                if (!IsNoOpInjectedAction(conditionalAction.Action.AltAction))
                                {
                                    HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Executing AltAction for condition {conditionIndex} ({conditionalAction.Action.AltAction.Kind})");
                                    return conditionalAction.Action.AltAction;
                                }
                                else
                                {
                                    HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Condition {conditionIndex} failed, AltAction is no-op - continuing to next condition");
                                }
                            }
                            else
                            {
                                HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Condition {conditionIndex} failed, no AltAction defined");
                            }
                        }

                        // This point is reached only when no entry returned, so the deferred no-op
                        // is the sole match.
                        if (deferredNoOpAction != null)
                        {
                            HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Executing deferred no-op action from condition {deferredNoOpConditionIndex}");
                            return deferredNoOpAction;
                        }
                    }

                    // No conditions matched - execute primary if it exists, or open retry window if conditions are retryable
                    HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: All {action.ConditionalActions.Count} condition(s) failed");

                    // Check if retry is enabled and conditions are retryable (not button-based)
                    if (buttonIndex >= 0 && buttonIndex < _retryQueue!.Length &&
                        action.ConditionRetryIntervalMs > 0 &&
                        action.ConditionRetryTimeoutMs > 0 &&
                        HasRetryableCondition(action))
                    {
                        // Queuing requires a button index that fits _retryQueue, positive interval
                        // and timeout, and at least one retryable condition. The primary action is
                        // held back. It runs later only through the timeout fallback in
                        // ProcessRetryQueue.
                        HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Queuing retry (has retryable conditions)");
                        QueueRetry(buttonIndex, action, nowTicks);
                        return null; // Don't execute primary yet, retry queue will handle it
                    }

                    // ActionKind.None counts as having no primary action, so nothing is returned
                    // for it.
                    if (action.Kind != ButtonBindingStore.ActionKind.None)
                    {
                        HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: Falling back to primary action ({action.Kind})");
                        return action;
                    }

                    HcLog.Trace(MODULE_ID, $"[EvalAction] Button {buttonIndex}: No primary action defined, returning NULL");
                    return null; // No match, no primary action
                }

                // No conditional actions - use primary action
                return action;
            }

            /// <summary>Returns true if any condition references a retryable runtime value (LVar or held button).</summary>
            private bool HasRetryableCondition(ButtonBindingStore.ActionSpec action)
            {
                // One retryable leaf anywhere under any entry makes the whole action retryable.
                // ELSE entries have a null Condition and contribute nothing.
                if (action.ConditionalActions == null)
                    return false;

                foreach (var conditionalAction in action.ConditionalActions)
                {
                    if (HasRetryableConditionRecursive(conditionalAction.Condition))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// The checks run in a fixed order and each returns early. A node with a Flag, an LVar
            /// or a button index is decided by itself, and its SubConditions are inspected only
            /// when none of these is set.
            /// </summary>
            private bool HasRetryableConditionRecursive(ButtonBindingStore.ConditionSpec? condition)
            {
                if (condition == null)
                    return false;

                // Flag values are treated as fixed for the press, so waiting would not change the
                // result.
                if (condition.Flag != null)
                    return false; // FLAG: is non-retryable

                // An LVar whose name carries the FLAG: prefix, in any letter case, is treated like
                // a Flag and is not retried.
                if (condition.LVar != null && condition.LVar.Name.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Any other LVar is a sim value that can change between checks, so waiting on it
                // can succeed.
                if (condition.LVar != null)
                    return true; // LVar is retryable (runtime variable)

                // A button condition is retried only with RequireHeld set. The other button
                // conditions are not retryable.
                if (condition.ButtonIndex >= 0)
                    return condition.RequireHeld; // Button conditions are retryable only if using hold logic
                
                // A group node is retryable when any child is, for example an AND of a Flag and an
                // LVar.
                if (condition.SubConditions != null)
                {
                    foreach (var sub in condition.SubConditions)
                    {
                        if (HasRetryableConditionRecursive(sub))
                            return true;
                    }
                }

                return false;
            }

            /// <summary>Queues an action for condition retry.</summary>
            private void QueueRetry(int buttonIndex, ButtonBindingStore.ActionSpec action, long nowTicks)
            {
                // The index is bounded by _debounced, the array ProcessRetryQueue reads for the
                // held state of the origin button.
                if (buttonIndex < 0 || buttonIndex >= _debounced!.Length)
                    return;

                // Ignore duplicate queue attempts while this button is already retrying
                if (_retryQueue![buttonIndex] != null)
                    return;

                // The first re-check is one interval after queuing because the evaluation that led
                // here has just failed. This duplicate guard also makes the QueueRetry call
                // reached from a failed re-evaluation in ProcessRetryQueue do nothing, so
                // StartTicks keeps counting from the first press.
                _retryQueue[buttonIndex] = new RetryEntry
                {
                    Action = action,
                    StartTicks = nowTicks,
                    NextCheckTicks = nowTicks + GlobalInputRuntime.MsToTicks(action.ConditionRetryIntervalMs),
                    IntervalMs = action.ConditionRetryIntervalMs,
                    TimeoutMs = action.ConditionRetryTimeoutMs,
                    OriginButtonIndex = buttonIndex  // Track which button triggered this retry
                };

                HcLog.Trace(MODULE_ID, $"[Retry] Button {buttonIndex}: Queued retry (interval={action.ConditionRetryIntervalMs}ms, timeout={action.ConditionRetryTimeoutMs}ms)");
            }

            /// <summary>Processes the retry queue, checks expired entries and executes conditions.</summary>
            private void ProcessRetryQueue(long nowTicks)
            {
                // Entries are indexed by button, and each OriginButtonIndex equals its slot
                // because QueueRetry sets both from the same index.
                for (int i = 0; i < _retryQueue!.Length; i++)
                {
                    var entry = _retryQueue[i];
                    if (entry == null)
                        continue;

                    // nowTicks are Stopwatch ticks, so dividing by Stopwatch.Frequency gives
                    // seconds. Example: with a frequency of 10,000,000, a difference of 5,000,000
                    // ticks gives 500 ms.
                    double elapsedMs = (nowTicks - entry.StartTicks) * 1000.0 / Stopwatch.Frequency;
                    
                    // Check if origin button still held - cancel if released after grace period
                    bool originButtonStillHeld = entry.OriginButtonIndex >= 0 && 
                                                 entry.OriginButtonIndex < _debounced!.Length && 
                                                 _debounced[entry.OriginButtonIndex];
                    
                    HcLog.Trace(MODULE_ID, $"[Retry] Button {i}: Checking origin button {entry.OriginButtonIndex}, held={originButtonStillHeld}, elapsed={elapsedMs:F0}ms");
                    
                    // Grace period: 500ms to allow quick tap + final click workflow
                    if (!originButtonStillHeld && elapsedMs > 500)
                    {
                        // The release check runs before the timeout check, so a released entry is
                        // dropped without the primary fallback. Example: with a 400 ms timeout and
                        // a release at 100 ms, elapsed never exceeds 500 ms before the timeout, so
                        // the fallback still runs at 400 ms.
                        HcLog.Trace(MODULE_ID, $"[Retry] Button {i}: Cancelled (grace period expired after {elapsedMs:F0}ms, origin button {entry.OriginButtonIndex} released)");
                        _retryQueue[i] = null;
                        continue;
                    }
                    
                    // Check if timeout expired
                    if (elapsedMs >= entry.TimeoutMs)
                    {
                        // On timeout the slot is freed before executing, and the primary action
                        // runs without re-evaluating conditions. An entry with ActionKind.None
                        // simply disappears.
                        HcLog.Trace(MODULE_ID, $"[Retry] Button {i}: Timeout after {elapsedMs:F0}ms (max={entry.TimeoutMs}ms)");
                        _retryQueue[i] = null;
                        if (entry.Action != null && entry.Action.Kind != ButtonBindingStore.ActionKind.None)
                        {
                            HcLog.Trace(MODULE_ID, $"[Retry] Button {i}: Falling back to primary action ({entry.Action.Kind})");
                            ActionExecutor.Execute(entry.Action);
                        }
                        continue;
                    }

                    // Check if it's time for next condition check
                    if (nowTicks >= entry.NextCheckTicks)
                    {
                        // The origin button index is passed, so the cooldown check, retry
                        // re-queuing and DCS release tracking in EvaluateAction apply to this call
                        // as they do to a press.
                        HcLog.Trace(MODULE_ID, $"[Retry] Button {i}: Re-evaluating conditions at {elapsedMs:F0}ms");
                        // Re-evaluate the action with current LVar values (tick-fresh read at execution time)
                        var resolvedAction = EvaluateAction(entry.Action, _deviceId, entry.OriginButtonIndex, nowTicks);
                        
                        // A non-null result means FirstMatch picked an action, an ELSE fired, or
                        // the primary was returned. Example: interval 200 ms, timeout 2000 ms, and
                        // the LVar changes at 650 ms; the checks at 200, 400 and 600 ms fail, and
                        // the check at about 800 ms runs the action.
                        if (resolvedAction != null)
                        {
                            HcLog.Trace(MODULE_ID, $"[Retry] Button {i}: ✓ Condition passed after {elapsedMs:F0}ms - executing action");
                            // Condition passed! Execute and remove from queue
                            ActionExecutor.Execute(resolvedAction);
                            _retryQueue[i] = null;
                            
                            // Set cooldown: block immediate button re-fire after retry succeeds
                            if (entry.OriginButtonIndex >= 0 && entry.OriginButtonIndex < _lastRetrySuccessTicks.Length)
                            {
                                // This stamp makes EvaluateAction ignore the same button for
                                // ActiveBurstMs, so the press that is still held does not trigger
                                // the action a second time.
                                _lastRetrySuccessTicks[entry.OriginButtonIndex] = nowTicks;
                            }
                        }
                        else
                        {
                            // Condition still failed, schedule next check
                            entry.NextCheckTicks = nowTicks + GlobalInputRuntime.MsToTicks(entry.IntervalMs);
                            // The next check is counted from now rather than from the previous
                            // schedule, so a late poll shifts all later checks back instead of
                            // bunching them together.
                            HcLog.Trace(MODULE_ID, $"[Retry] Button {i}: ✗ Condition still failing, next check in {entry.IntervalMs}ms");
                        }
                    }
                }
            }

            /// <summary>
            /// Brings the sim in line with the physical switch positions. For each eligible button
            /// with a baseline, the on-side action is sent if _prev shows it held and the off-side
            /// action if not. The press bookkeeping for held buttons is then marked as consumed so
            /// that normal gesture handling does not fire it again.
            /// </summary>
            private void SyncSwitches(Guid activeProfileId, long nowTicks)
            {
                // Only indices covered by both arrays are visited. Buttons past either length are
                // not synced.
                int count = Math.Min(_prev!.Length, _buttonBaselineSet!.Length);
                var simFront = SimForeground.IsSimInFront();
                int onFired = 0, offFired = 0;
                for (int i = 0; i < count; i++)
                {
                    if (!_buttonBaselineSet[i]) continue; // no baseline yet, don't touch the sim
                    if (i < _isEncoderButton!.Length && _isEncoderButton[i] || _ignoredButtons!.Contains(i)) continue;
                    if (i < _tpLatch!.Length && _tpLatch[i]) continue; // hold latch: switching it wouldn't un-latch the button

                    // A button with no stored binding is skipped. The compiled binding is rebuilt
                    // when the cache lacks an entry or when the stored binding is no longer the
                    // same object reference.
                    var stored = ResolveStoredBinding(i);
                    if (stored == null) continue;
                    if (i >= _compiledBindings!.Length || _compiledBindings[i] == null || _lastBindingRef![i] != stored)
                        RecompileBinding(i, activeProfileId);
                    // The bounds check is repeated because _compiledBindings may still not cover
                    // this index after recompiling.
                    if (i >= _compiledBindings.Length) continue;
                    var b = _compiledBindings[i];
                    if (b == null || !IsSwitchPair(b)) continue;

                    // _prev holds the last held state of the button, which is the physical
                    // position of the switch.
                    bool held = _prev[i];
                    if (held)
                    {
                        // Mode 1 means the press side is a sequence. A failed ShortGate or a
                        // sequence already running for the button skips it, with no fallback to
                        // Short.
                        if (b.ShortActionMode == 1)
                        {
                            if (b.ShortSequence?.Count > 0)
                            {
                                if (!GatePasses(b.ShortGate, i, "Short") || _seqRunning![i]) continue;
                                // Before each sequence starts, the version counter is incremented
                                // and the button's pending sequence releases are cleared under
                                // _seqQueueGate. The new run therefore starts with an empty
                                // release queue.
                                _seqVersion![i]++;
                                lock (_seqQueueGate) { _seqReleaseQueue![i].Clear(); }
                                FireSequenceWithPulse(i, b.ShortSequence);
                            }
                            else if (b.Short != null)
                            {
                                // A false result from SyncFire skips the button. Nothing is
                                // counted and the press flags below stay untouched.
                                if (!SyncFire(b.Short, i, nowTicks, simFront)) continue;
                            }
                            else
                            {
                                // No Short action: the binding's main sequence is the switch's on-side step.
                                if (!(b.Sequence?.Count > 0) || _seqRunning![i]) continue;
                                _seqVersion![i]++;
                                lock (_seqQueueGate) { _seqReleaseQueue![i].Clear(); }
                                FireSequenceWithPulse(i, b.Sequence);
                            }
                        }
                        else if (b.Short != null)
                        {
                            if (!SyncFire(b.Short, i, nowTicks, simFront)) continue;
                        }
                        else
                        {
                            // No Short action: the binding's main sequence is the switch's on-side step.
                            if (!(b.Sequence?.Count > 0) || _seqRunning![i]) continue;
                            _seqVersion![i]++;
                            lock (_seqQueueGate) { _seqReleaseQueue![i].Clear(); }
                            FireSequenceWithPulse(i, b.Sequence);
                        }
                        // The hold is handled: LongFire won't run it again on qualification,
                        // the gesture can't fall through to a hold latch, and no Short tap
                        // can ever fire on the release.
                        _pressStart![i] = nowTicks;
                        // Only the on side sets these flags. The off side needs none, because no
                        // press is in progress.
                        _longFired![i] = true;
                        _shortFiredThisTap![i] = true;
                        _suppressShortOnRelease![i] = true;
                        onFired++;
                    }
                    else
                    {
                        // The release side follows the same mode-1 rule using ReleaseGate and
                        // ReleaseSequence. A binding with nothing to send on release is skipped
                        // and not counted.
                        if (b.ReleaseActionMode == 1)
                        {
                            if (b.ReleaseSequence?.Count > 0)
                            {
                                if (!GatePasses(b.ReleaseGate, i, "Release") || _seqRunning![i]) continue;
                                _seqVersion![i]++;
                                lock (_seqQueueGate) { _seqReleaseQueue![i].Clear(); }
                                FireSequenceWithPulse(i, b.ReleaseSequence);
                            }
                            else if (b.Release != null)
                            {
                                if (!SyncFire(b.Release, i, nowTicks, simFront)) continue;
                            }
                            else
                                continue;
                        }
                        else if (b.Release != null)
                        {
                            if (!SyncFire(b.Release, i, nowTicks, simFront)) continue;
                        }
                        else
                            continue;
                        // Only releases that actually fired are counted, for the trace summary
                        // below.
                        offFired++;
                    }
                }

                // Nothing is logged when no switch fired, so a sync with nothing to do leaves no
                // trace line.
                if (onFired + offFired > 0)
                    HcLog.Trace(MODULE_ID, $"[SYNC] {_deviceId:D}: sent {onFired} switch(es) on, {offFired} off{(simFront ? "" : " (keyboard keys skipped, the sim isn't in front)")}");
            }

            /// <summary>Runs a switch's press or release action for startup sync. Keyboard chords are sent only while the sim is in front; other actions go through the debounced sim path. False when the action resolved to nothing or was skipped.</summary>
            private bool SyncFire(ButtonBindingStore.ActionSpec action, int i, long nowTicks, bool keysOk)
            {
                // Conditions, the retry cooldown and retry queuing all apply here. A retryable
                // condition that fails now queues a retry and returns false, and the retry may
                // fire later through ProcessRetryQueue.
                var resolved = EvaluateAction(action, _deviceId, i, nowTicks);
                if (resolved == null) return false;
                // Keyboard chords go to the focused window, so they are skipped unless the sim is
                // in front. The rest of the action is then handed to
                // ActionExecutor.ExecuteChainOnly.
                if (resolved.Kind == ButtonBindingStore.ActionKind.Keyboard)
                {
                    if (!keysOk || string.IsNullOrWhiteSpace(resolved.KeyboardChord)) return false;
                    KeyboardSender.SendChord(resolved.KeyboardChord);
                    ActionExecutor.ExecuteChainOnly(resolved);
                }
                else
                    ExecuteSimDebounced(resolved, nowTicks, -1); // the sim must catch up now, not at the next restart
                // True means something was sent now. The caller counts it and, on the press side,
                // marks the press as handled.
                return true;
            }

            /// <summary>A button is a switch when it has a press action and a different release action, with no long, double-tap, hold or step gestures. Pulsed DCS commands and no-op presses are left out.</summary>
            private static bool IsSwitchPair(CompiledBinding b)
            {
                // Any long, double-tap or hold gesture rules the button out, whether it is set as
                // a single action, a mode-1 sequence, a mode-2-or-higher step list or a toggle
                // sequence. A step list on the binding itself also rules it out.
                if (b.Long != null || (b.LongActionMode == 1 && b.LongSequence?.Count > 0) ||
                    (b.LongActionMode >= 2 && b.LongStep?.Count > 0) || b.LongToggleSeq) return false;
                if (b.DoubleTap != null || (b.DoubleTapActionMode == 1 && b.DoubleTapSequence?.Count > 0) ||
                    (b.DoubleTapActionMode >= 2 && b.DoubleTapStep?.Count > 0) || b.DoubleTapToggleSeq) return false;
                if (b.Hold != null || (b.HoldActionMode == 1 && b.HoldSequence?.Count > 0) ||
                    (b.HoldActionMode >= 2 && b.HoldStep?.Count > 0) || b.HoldToggleSeq) return false;
                if (b.Step?.Count > 0) return false;
                // In mode 0 the single action is the side's action. In mode 1 only a non-empty
                // sequence counts, and other modes give no press or release side.
                bool shortIsAction = b.ShortActionMode == 0 && b.Short != null;
                bool releaseIsAction = b.ReleaseActionMode == 0 && b.Release != null;
                // The press side may also come from the main Sequence when mode is 0 and Short is
                // empty, which matches the fallback SyncSwitches uses.
                bool hasShort = (b.ShortActionMode == 1 && b.ShortSequence?.Count > 0) || shortIsAction || (b.ShortActionMode == 0 && b.Short == null && b.Sequence?.Count > 0);
                bool hasRelease = (b.ReleaseActionMode == 1 && b.ReleaseSequence?.Count > 0) || releaseIsAction;
                if (!hasShort || !hasRelease) return false;
                // A pulsed DCS press has no lasting state to sync, and a press of kind None sends
                // nothing, so neither side makes a switch.
                if (shortIsAction && b.Short!.Kind == ButtonBindingStore.ActionKind.DcsCommand && b.Short.DcsPulse) return false;
                if (shortIsAction && b.Short!.Kind == ButtonBindingStore.ActionKind.None) return false;
                // Identical press and release actions describe a button that sends the same thing
                // both ways, not a two-position switch. Example: Short and Release set to the same
                // DCS command are rejected, while two different non-pulsed commands are accepted.
                if (shortIsAction && releaseIsAction && SameAction(b.Short!, b.Release!)) return false;
                return true;
            }
        }
    }
}
