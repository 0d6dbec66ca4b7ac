/*
 * Evaluates condition trees and runs button actions and step sequences that are injected rather
 * than read from a device. ExecuteInjectedAction resolves a conditional action and hands it to
 * ExecuteResolvedInjectedAction. When _injectedPressState marks the injection key as down,
 * keyboard, vJoy and mouse outputs are held, and the held output is recorded in concurrent maps
 * keyed by that key; otherwise they are pulsed. ReleaseInjectedVJoy frees held mouse and vJoy
 * outputs and enforces a minimum vJoy hold. FireInjectedSequence plays steps on a background
 * thread that stops once _injectedSeqEpoch changes. IsHeld and IsHeldRaw read button state from
 * the device sessions under _gate.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using SharpDX.DirectInput;
using HangarControl.Diagnostics.Interfaces;
using static HangarControl.Diagnostics.Services.HcLog;
using CompareOp = HangarControl.Services.ControlBindings.ButtonBindingStore.ConditionSpec.CompareOp;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.Input;
using HangarControl.Services.Keyboard;
using HangarControl.Services.VJoy;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services;

/// <summary>
/// Background production runtime for button bindings and injected sequence steps.
/// </summary>
public sealed partial class GlobalInputRuntime : IDisposable
{
#region Constants

    /// <summary>
    /// Shortest time an injected vJoy button stays pressed; ReleaseInjectedVJoy delays the release
    /// until this many milliseconds have passed since the press.
    /// </summary>
    private const int VJoyMinHoldMs = 80;

#endregion

#region Injected condition evaluation

    /// <summary>
    /// A null condition fails here, although PassesGate lets a null gate pass. The primary test is
    /// the flag if set, else the LVar test, else a button. Negate applies to that test alone,
    /// before the sub-conditions are combined.
    /// </summary>
    private bool EvaluateInjectedCondition(ControlBindings.ButtonBindingStore.ConditionSpec? condition, Guid deviceId)
    {
        if (condition == null)
            return false;

        bool current;
        if (condition.Flag != null)
        {
            var flagState = ControlBindings.FlagRuntimeService.Instance.GetFlagState(condition.Flag.Name);
            current = flagState == condition.Flag.ExpectedValue;
            Trace(
                MODULE_ID,
                $"[GIR-INJECT-COND] Flag {condition.Flag.Name}={flagState}, expected={condition.Flag.ExpectedValue}, result={current}");
        }
        else if (condition.LVar != null)
        {
            current = EvaluateInjectedLVarCondition(condition.LVar);
        }
        else
        {
            // The condition's own device overrides the device that triggered the action.
            var effectiveDevice = condition.DeviceId ?? deviceId;
            var held = KeyboardConditionHelper.IsKeyboardDevice(effectiveDevice)
                ? KeyboardConditionHelper.IsKeyHeld(condition.ButtonIndex)
                : IsHeld(effectiveDevice, condition.ButtonIndex);
            // With RequireHeld false the test passes while the button is released.
            current = condition.RequireHeld ? held : !held;
            Trace(
                MODULE_ID,
                $"[GIR-INJECT-COND] Button dev={effectiveDevice} idx={condition.ButtonIndex} held={held} requireHeld={condition.RequireHeld} result={current}");
        }

        // Negation happens before sub-conditions combine, so it never inverts the whole group.
        if (condition.Negate)
            current = !current;

        if (condition.SubConditions == null || condition.SubConditions.Count == 0)
            return current;

        // And short-circuits on the first false; any other operator is handled as Or below.
        if (condition.LogicOperator == ControlBindings.ButtonBindingStore.ConditionSpec.LogicOp.And)
        {
            if (!current)
                return false;

            foreach (var sub in condition.SubConditions)
            {
                // Sub-conditions are evaluated recursively with the caller's device as their
                // fallback.
                if (!EvaluateInjectedCondition(sub, deviceId))
                    return false;
            }

            return true;
        }

        // Or example: own result false, subs [false, true], so the loop reaches the second sub and
        // returns true.
        if (current)
            return true;

        foreach (var sub in condition.SubConditions)
        {
            if (EvaluateInjectedCondition(sub, deviceId))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Routes on the name prefix: "FLAG:", "HC:", "A:", otherwise an L:var. Any exception makes the
    /// condition fail.
    /// </summary>
    private static bool EvaluateInjectedLVarCondition(
        ControlBindings.ButtonBindingStore.ConditionSpec.LVarTest lvar)
    {
        try
        {
            var name = lvar.Name;

            if (name.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
            {
                // Expects exactly "FLAG:name:state", so a flag name containing ':' is rejected. A
                // state other than "Set" (case-insensitive) expects the flag cleared, and Op and
                // Value are ignored in this branch.
                var parts = name.Split(':');
                if (parts.Length != 3)
                {
                    Trace(MODULE_ID, $"[GIR-INJECT-COND] Invalid flag format: {name}");
                    return false;
                }
                var flagName = parts[1];
                var expectedState = parts[2].Equals("Set", StringComparison.OrdinalIgnoreCase);
                var currentState = ControlBindings.FlagRuntimeService.Instance.GetFlagState(flagName);
                return expectedState ? currentState : !currentState;
            }

            if (name.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
            {
                // HC variables use the same operator comparison as L: and A: values.
                var varName = name.Substring(3).Trim();
                var hcValue = ControlBindings.HcVariableRuntime.Instance.Get(varName);
                return CompareInjectedValue(hcValue, lvar);
            }

            if (!name!.StartsWith("L:", StringComparison.OrdinalIgnoreCase) &&
                !name!.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
            {
                // An unprefixed name is read as an L:var, so "X" becomes "L:X".
                name = "L:" + name;
            }

            // Stays 0.0 when no cached L:var value exists, so a missing value compares as zero.
            double currentValue = 0.0;
            if (name.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
            {
                var simVarName = name.Substring(2).Trim();
                var unit = GlobalInputRuntime.Session.DetermineUnit(simVarName);
                // An A:var not yet read makes this evaluation fail. A subscription and refresh are
                // started without awaiting, so a later evaluation can see the value.
                if (!SimConnectService.Instance.SimVarReader.TryGetValue(simVarName, unit, out currentValue))
                {
                    Trace(MODULE_ID, $"[GIR-INJECT-COND] A:Var not available: {name}, auto-subscribing");
                    try
                    {
                        SimConnectService.Instance.SimVarReader.SubscribeAsync(simVarName, unit);
                        SimConnectService.Instance.SimVarReader.RequestUpdateAllAsync();
                    }
                    catch (Exception ex)
                    {
                        Trace(MODULE_ID, $"[GIR-INJECT-COND] Subscribe failed for {name}: {ex.Message}");
                    }
                    return false;
                }
            }
            else
            {
                // Uses whatever the cache holds now, then schedules a refresh, so the comparison
                // reflects an earlier read.
                GlobalInputRuntime.Session._lvarConditionCache.TryGetValue(name, out currentValue);
                GlobalInputRuntime.Session.ScheduleLVarConditionRefresh(name);
            }

            var result = CompareInjectedValue(currentValue, lvar);
            Trace(
                MODULE_ID,
                $"[GIR-INJECT-COND] {name} {lvar.Op} {lvar.Value}: current={currentValue}, result={result}");
            return result;
        }
        catch (Exception ex)
        {
            Trace(MODULE_ID, $"[GIR-INJECT-COND] LVar condition error: {ex.Message}");
            return false;
        }
    }

#endregion

#region Injected actions

#region Gate evaluation (shared for module handlers and bus active-control resolution)

    /// <summary>
    /// Evaluates a condition spec, including its sub-conditions, in injected/bus context.
    /// Returns false fail-closed on any evaluation problem.
    /// </summary>
    public static bool PassesGate(
        ControlBindings.ButtonBindingStore.ConditionSpec? gate,
        Guid deviceId,
        string? context = null)
    {
        // A null gate always passes.
        if (gate == null)
            return true;

        bool passed;
        // Any exception counts as a failed gate and is logged with the context, or the device id
        // when no context is given.
        try
        {
            passed = Instance.EvaluateInjectedCondition(gate, deviceId);
        }
        catch (Exception ex)
        {
            Trace(MODULE_ID, $"[GIR-GATE] {(context ?? deviceId.ToString("D"))}: evaluation error {ex.Message}");
            passed = false;
        }

        if (!passed)
        {
            // The logger is optional; a failed gate is only logged when one is present.
            Instance._logger?.LogVerbose(
                MODULE_ID,
                "GIR-GATE-02",
                $"{context ?? deviceId.ToString("D")}: condition not met, skipped");
        }

        return passed;
    }

#endregion

    /// <summary>
    /// Eq and Ne use a 0.001 tolerance: current 1.0004 against 1 gives Eq true, and 1.002 gives Ne
    /// true. An unknown operator yields false.
    /// </summary>
    private static bool CompareInjectedValue(double currentValue, ControlBindings.ButtonBindingStore.ConditionSpec.LVarTest lvar)
    {
        return lvar.Op switch
        {
            CompareOp.Eq => Math.Abs(currentValue - lvar.Value) < 0.001,
            CompareOp.Ne => Math.Abs(currentValue - lvar.Value) >= 0.001,
            CompareOp.Gt => currentValue > lvar.Value,
            CompareOp.Lt => currentValue < lvar.Value,
            CompareOp.Ge => currentValue >= lvar.Value,
            CompareOp.Le => currentValue <= lvar.Value,
            _ => false
        };
    }

    /// <summary>
    /// ResolveInjectedConditional returns null when nothing should run, in which case the action is
    /// dropped.
    /// </summary>
    private void ExecuteInjectedAction(
        ControlBindings.ButtonBindingStore.ActionSpec action,
        string? injKey = null,
        Guid deviceId = default)
    {
        var resolved = ResolveInjectedConditional(action, deviceId, injKey);
        if (resolved == null)
            return;

        ExecuteResolvedInjectedAction(resolved, injKey);
    }

    /// <summary>
    /// Branch order matters. The three hold-style branches apply only with a key whose press state
    /// is down; a keyboard chord otherwise gets a short press, and every other case runs once
    /// through ActionExecutor.
    /// </summary>
    private void ExecuteResolvedInjectedAction(
        ControlBindings.ButtonBindingStore.ActionSpec action,
        string? injKey = null)
    {
        // ── Keyboard hold-style: press on key-down, release on key-up ──────
        if (action.Kind == ControlBindings.ButtonBindingStore.ActionKind.Keyboard &&
            action.KeyboardHold &&
            !string.IsNullOrWhiteSpace(action.KeyboardChord) &&
            injKey != null &&
            _injectedPressState.TryGetValue(injKey, out var isDown) && isDown)
        {
            // A repeat key-down while the chord is already held does nothing, so the chord is
            // never pressed twice.
            if (_injectedHeldChord.ContainsKey(injKey))
                return;
            KeyboardSender.PressChord(action.KeyboardChord);
            ActionExecutor.ExecuteChainOnly(action);
            // Records the chord held for this key; its presence is what makes a repeat key-down
            // return early.
            _injectedHeldChord[injKey] = action.KeyboardChord;
            return;
        }

        // ── VJoy hold-style: press on key-down, release on key-up ──────────
        if (action.Kind == ControlBindings.ButtonBindingStore.ActionKind.VJoyButton &&
            injKey != null &&
            _injectedPressState.TryGetValue(injKey, out var vjDown) && vjDown)
        {
            // The same vJoy device and button already held for this key makes the call a no-op.
            if (_injectedHeldVJoy.TryGetValue(injKey, out var heldVj) &&
                heldVj.DeviceId == action.VJoyDeviceId &&
                heldVj.Button == action.VJoyButtonNumber)
            {
                return;
            }

            // Frees any mouse or vJoy output this key held before pressing the new button.
            ReleaseInjectedVJoy(injKey);
            VJoyService.Instance.SetButton(action.VJoyDeviceId, action.VJoyButtonNumber, true);
            // The press timestamp lets ReleaseInjectedVJoy enforce VJoyMinHoldMs.
            _injectedHeldVJoy[injKey] = (action.VJoyDeviceId, action.VJoyButtonNumber, Stopwatch.GetTimestamp());
            ActionExecutor.ExecuteChainOnly(action);
            return;
        }

        // ── Mouse button hold-style: press on key-down, release on key-up ──
        if (action.Kind == ControlBindings.ButtonBindingStore.ActionKind.Mouse &&
            ControlBindings.MouseOutputService.IsButton(action.MouseAction) &&
            injKey != null &&
            _injectedPressState.TryGetValue(injKey, out var md) && md)
        {
            // The same mouse action already held for this key is ignored.
            if (_injectedHeldMouse.TryGetValue(injKey, out var heldMouseAction) && heldMouseAction == action.MouseAction)
                return;

            // Releases any vJoy or mouse output this key already holds before the new mouse press.
            ReleaseInjectedVJoy(injKey);
            ControlBindings.MouseOutputService.Press(action.MouseAction);
            _injectedHeldMouse[injKey] = action.MouseAction;
            ActionExecutor.ExecuteChainOnly(action);
            return;
        }

        // ── Keyboard press-style (key-down + detached key-up after 50 ms) ──────
        if (action.Kind == ControlBindings.ButtonBindingStore.ActionKind.Keyboard &&
            !string.IsNullOrWhiteSpace(action.KeyboardChord))
        {
            KeyboardSender.PressChord(action.KeyboardChord);
            ActionExecutor.ExecuteChainOnly(action);
            // The release runs detached 50 ms later, and its exceptions are swallowed.
            _ = Task.Delay(50).ContinueWith(_ =>
            {
                try { KeyboardSender.ReleaseChord(action.KeyboardChord); } catch { }
            });
            return;
        }

        // Covers every kind not handled above; an absolute DCS pulse is then armed for release.
        ActionExecutor.Execute(action);
        TrackInjectedDcsPulse(injKey, action);
    }

    private void ReleaseInjectedVJoy(string injKey)
    {
        // A held mouse button is released first and independently of any vJoy state.
        if (_injectedHeldMouse.TryRemove(injKey, out var heldMouse))
            ControlBindings.MouseOutputService.Release(heldMouse);

        if (!_injectedHeldVJoy.TryRemove(injKey, out var held))
            return;

        // Converts Stopwatch ticks to elapsed milliseconds.
        var pressedMs = (Stopwatch.GetTimestamp() - held.PressedTimestamp) * 1000.0 / Stopwatch.Frequency;
        if (pressedMs >= VJoyMinHoldMs)
        {
            try
            {
                VJoyService.Instance.SetButton(held.DeviceId, held.Button, false);
            }
            catch
            {
            }
            return;
        }

        // Example: pressed 30 ms ago gives a wait of ceil(80 - 30) = 50 ms. The callback skips the
        // release if any key now holds the same device and button.
        _ = Task.Delay((int)Math.Ceiling(VJoyMinHoldMs - pressedMs)).ContinueWith(_ =>
        {
            if (_injectedHeldVJoy.Values.Any(v =>
                    v.DeviceId == held.DeviceId && v.Button == held.Button))
            {
                return;
            }

            try
            {
                VJoyService.Instance.SetButton(held.DeviceId, held.Button, false);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Acts only on absolute DCS commands marked DcsPulse that have a SimEvent. While the key is
    /// down, the release is stored in _injectedPendingDcsRelease for key-up; otherwise it is
    /// auto-released.
    /// </summary>
    private void TrackInjectedDcsPulse(string? injKey, ControlBindings.ButtonBindingStore.ActionSpec action)
    {
        if (action == null || action.Kind != ControlBindings.ButtonBindingStore.ActionKind.DcsCommand)
            return;

        if (ActionExecutor.UsesDcsRelative(action))
            return;

        if (!action.DcsPulse)
            return;

        if (string.IsNullOrWhiteSpace(action.SimEvent))
            return;

        if (injKey != null && _injectedPressState.TryGetValue(injKey, out var isDown) && isDown)
        {
            _injectedPendingDcsRelease[injKey] = action.SimEvent;
            Trace(MODULE_ID, $"[GIR-INJECT] DCS pulse armed for key-up release: {action.SimEvent}");
        }
        else
        {
            ScheduleInjectedDcsAutoRelease(action.SimEvent);
        }
    }

    /// <summary>
    /// Sends a DCS release after delayMs, 200 by default, on a detached task; errors are only
    /// traced.
    /// </summary>
    private static void ScheduleInjectedDcsAutoRelease(string commandId, int delayMs = 200)
    {
        if (string.IsNullOrWhiteSpace(commandId))
            return;

        _ = Task.Delay(delayMs).ContinueWith(_ =>
        {
            try
            {
                Trace(MODULE_ID, $"[GIR-INJECT] DCS auto-release: {commandId}");
                ActionExecutor.TrySendDcsRelease(commandId);
            }
            catch (Exception ex)
            {
                Trace(MODULE_ID, $"[GIR-INJECT] DCS auto-release error: {ex.Message}");
            }
        });
    }

#endregion

#region Injected sequences

    /// <summary>
    /// Null steps are dropped, and an empty list returns false. A runKey already in
    /// _injectedSeqRunning rejects the press. The epoch captured here stops the worker once
    /// _injectedSeqEpoch changes.
    /// </summary>
    private bool FireInjectedSequence(
        List<ControlBindings.ButtonBindingStore.SequenceStep> seq,
        string? runKey = null)
    {
        var steps = new List<ControlBindings.ButtonBindingStore.SequenceStep>(seq.Count);
        foreach (var step in seq)
        {
            if (step != null)
                steps.Add(step);
        }

        if (steps.Count == 0)
            return false;

        var epoch = Volatile.Read(ref _injectedSeqEpoch);
        if (runKey != null && !_injectedSeqRunning.TryAdd(runKey, epoch))
        {
            Trace(MODULE_ID, $"[GIR-INJECT-SEQ] {runKey}: sequence still running, press ignored");
            return false;
        }

        var worker = new Thread(() =>
        {
            try
            {
                foreach (var step in steps)
                {
                    if (Volatile.Read(ref _injectedSeqEpoch) != epoch)
                        break;

                    var delay = 0;
                    try
                    {
                        // The delay is read by reflection from a DelayMs or Delay property; a
                        // missing or non-int value means no delay, and negatives become 0.
                        var prop = step.GetType().GetProperty("DelayMs") ?? step.GetType().GetProperty("Delay");
                        if (prop != null)
                        {
                            var value = prop.GetValue(step);
                            if (value is int d)
                                delay = Math.Max(0, d);
                        }
                    }
                    catch
                    {
                    }

                    if (delay > 0)
                        Thread.Sleep(delay);

                    // Checked again after the delay so that a change made during the wait skips
                    // this step's action.
                    if (Volatile.Read(ref _injectedSeqEpoch) != epoch)
                        break;

                    var action = step.Action;
                    // Pause steps and steps without an action contribute only their delay.
                    if (action == null || action.Kind == ControlBindings.ButtonBindingStore.ActionKind.Pause)
                        continue;

                    // A held vJoy step is pressed, kept for HoldMs and released on this thread.
                    if (ActionExecutor.IsHeldVJoyStep(action, step.HoldMs))
                    {
                        ActionExecutor.PressHeldVJoyStep(action);
                        Thread.Sleep(step.HoldMs);
                        ActionExecutor.ReleaseHeldVJoyStep(action);
                        continue;
                    }

                    if (action.Kind == ControlBindings.ButtonBindingStore.ActionKind.Keyboard &&
                        !string.IsNullOrWhiteSpace(action.KeyboardChord))
                    {
                        KeyboardSender.PressChord(action.KeyboardChord);
                        ActionExecutor.ExecuteChainOnly(action);
                        // Example: HoldMs 90000 holds the chord for 60000 ms, while HoldMs 0 uses
                        // ShortBurstMs.
                        Thread.Sleep(step.HoldMs > 0 ? Math.Min(step.HoldMs, 60000) : ShortBurstMs);
                        try { KeyboardSender.ReleaseChord(action.KeyboardChord); } catch { }
                        continue;
                    }

                    ActionExecutor.Execute(action);

                    // Other actions with a hold wait HoldMs, then release an absolute DCS command.
                    if (step.HoldMs > 0)
                    {
                        Thread.Sleep(step.HoldMs);
                        if (action.Kind == ControlBindings.ButtonBindingStore.ActionKind.DcsCommand &&
                            !string.IsNullOrWhiteSpace(action.SimEvent))
                        {
                            try
                            {
                                if (!ActionExecutor.UsesDcsRelative(action))
                                    ActionExecutor.TrySendDcsRelease(action.SimEvent);
                            }
                            catch { }
                        }
                        else if (action.Kind == ControlBindings.ButtonBindingStore.ActionKind.Keyboard &&
                                 !string.IsNullOrWhiteSpace(action.KeyboardChord))
                        {
                            try { KeyboardSender.ReleaseChord(action.KeyboardChord); } catch { }
                        }
                    }
                    else if (action.Kind == ControlBindings.ButtonBindingStore.ActionKind.DcsCommand &&
                             action.DcsPulse &&
                             ActionExecutor.IsDcsSequenceTap(action))
                    {
                        // A zero-hold DCS pulse tap is released after ActiveBurstMs.
                        Thread.Sleep(ActiveBurstMs);
                        ActionExecutor.TrySendDcsRelease(action.SimEvent);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace(MODULE_ID, $"[GIR-INJECT-SEQ] Error: {ex.Message}");
            }
            finally
            {
                // Removes the entry only if it still carries this epoch, so a newer run under the
                // same key keeps its entry.
                if (runKey != null)
                    _injectedSeqRunning.TryRemove(new KeyValuePair<string, int>(runKey, epoch));
            }
        })
        {
            // A background thread does not keep the process alive.
            IsBackground = true,
            Name = "GIR-InjectSeq",
            Priority = ThreadPriority.BelowNormal
        };

        worker.Start();
        return true;
    }

#endregion

#region Held state queries

    public bool IsRunning => _running;

    /// <summary>
    /// Reports debounced state. A null device matches every session, and alias resolution lets
    /// either the given or the resolved id match. A negative index or a stopped runtime returns
    /// false.
    /// </summary>
    public bool IsHeld(Guid? deviceId, int buttonIndex)
    {
        if (buttonIndex < 0 || !_running)
            return false;

        lock (_gate)
        {
            Guid? resolvedId = deviceId.HasValue ? DeviceIdAliases.Resolve(deviceId.Value) : deviceId;
            foreach (var session in _sessions)
            {
                if (deviceId.HasValue &&
                    session.DeviceId != deviceId.Value &&
                    session.DeviceId != resolvedId)
                {
                    continue;
                }

                if (session.TryGetDebounced(buttonIndex, out var down) && down)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same matching as IsHeld, but reads the raw filtered state instead of the debounced one.
    /// </summary>
    public bool IsHeldRaw(Guid? deviceId, int buttonIndex)
    {
        if (buttonIndex < 0 || !_running)
            return false;

        lock (_gate)
        {
            Guid? resolvedId = deviceId.HasValue ? DeviceIdAliases.Resolve(deviceId.Value) : deviceId;
            foreach (var session in _sessions)
            {
                if (deviceId.HasValue &&
                    session.DeviceId != deviceId.Value &&
                    session.DeviceId != resolvedId)
                {
                    continue;
                }

                if (session.TryGetRawFiltered(buttonIndex, out var down) && down)
                    return true;
            }
        }

        return false;
    }

#endregion
}
