/*
 * Sends a binding's action to its output for three input phases: a single press (Execute), the
 * start of a hold (BeginHold) and each hold repeat (BumpHold), with EndHold forwarding to an
 * overload that also releases DCS commands. Each entry point resolves conditional sub-actions,
 * switches on the action kind, then passes the binding's chained actions to RunChain with itself
 * as the callback, so every chained item fires in the same phase as its parent. RunChain shares
 * the _chainDepth counter with every nested call to limit recursion, and moves delayed chains onto
 * the thread pool. Errors are logged and swallowed, never rethrown. TrySendLVarAxisDirect
 * separately maps a 0..1 axis position onto an LVAR/AVAR/BVAR set value.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;
using HangarControl.Services.TacPad;
using HangarControl.Services.TouchPanel;
using HangarControl.Services.VJoy;

namespace HangarControl.Services;

public static partial class ActionExecutor
{
    /// <summary>
    /// Fires a binding's ChainedActions in list order. Runs synchronously except
    /// when delays are allowed and any queued item carries ChainDelayMs &gt; 0 - then the whole
    /// chain hops to the thread pool, so the caller's thread is never delayed.
    /// </summary>
    static void RunChain(ButtonBindingStore.ActionSpec spec, Action<ButtonBindingStore.ActionSpec> run, bool allowDelays, bool releaseDcsPulse = false)
    {
        // A null spec or a null or empty chain list is a no-op, so every entry point can call
        // RunChain unconditionally.
        if (spec?.ChainedActions == null || spec.ChainedActions.Count == 0) return;
        // run is the phase entry point (Execute, BeginHold or BumpHold). Each chained item is
        // handed to it, so a chained item's own chain runs one level deeper.
        if (run == null) return;

        // Each nested level raises _chainDepth by one before running its items and lowers it
        // afterwards, so the counter measures how deep the current chain recursion goes.
        if (_chainDepth.Value >= MaxChainDepth)
        {
            // A cycle (A -> B -> A) must not overflow the stack. Drop the rest
            // of this chain; the parent action has already fired.
            _logger?.LogWarning(MODULE_ID, "ACTEX-451",
                $"Chained action depth limit ({MaxChainDepth}) reached - remaining chain skipped");
            return;
        }

        var v = spec.ChainedActions;
        // When allowDelays is false, as it is for BumpHold, anyDelay is false, so ChainDelayMs is
        // ignored and the chain runs inline. Null items are skipped in the check.
        bool anyDelay = allowDelays && v.Any(a => a != null && a.ChainDelayMs > 0);

        if (!anyDelay)
        {
            // Synchronous in declaration order.
            _chainDepth.Value++;
            // try/finally keeps the increment and decrement paired, so the depth counter is
            // restored even if an item throws.
            try
            {
                foreach (var extra in v) RunChainItem(spec, extra, run, releaseDcsPulse);
            }
            finally
            {
                _chainDepth.Value--;
            }
            return;
        }

        // Hop to the pool so delayed steps can't stall the caller.
        var snapshot = v.ToList();
        // The list was copied into snapshot, so changes to ChainedActions after this point don't
        // alter the running chain. The parent reference is kept for RunChainItem's self-reference
        // check.
        var parent = spec;
        // Fire-and-forget: the caller returns at once. Delays add up along the list. For example,
        // items with ChainDelayMs 100 and 200 fire about 100 ms and 300 ms after the task starts,
        // plus each item's own run time.
        _ = Task.Run(async () =>
        {
            _chainDepth.Value++;
            try
            {
                // Items run in order, and each item's delay is waited after the previous item has
                // finished.
                foreach (var extra in snapshot)
                {
                    // A Pause item with a delay therefore acts as a wait, because RunChainItem
                    // then skips the Pause itself. On the synchronous path it has no effect.
                    if (extra != null && extra.ChainDelayMs > 0)
                        await Task.Delay(extra.ChainDelayMs).ConfigureAwait(false);
                    RunChainItem(parent, extra, run, releaseDcsPulse);
                }
            }
            finally
            {
                _chainDepth.Value--;
            }
        });
    }

    /// <summary>
    /// Runs one chained item through the phase callback, skipping null items, the parent itself,
    /// None and Pause. When asked, it also schedules a delayed release for DCS sequence taps.
    /// </summary>
    static void RunChainItem(ButtonBindingStore.ActionSpec parent, ButtonBindingStore.ActionSpec extra, Action<ButtonBindingStore.ActionSpec> run, bool releaseDcsPulse = false)
    {
        if (extra == null) return;
        // Self-reference guard: a binding that chains itself is skipped.
        if (ReferenceEquals(extra, parent)) return;
        if (extra.Kind == ButtonBindingStore.ActionKind.None) return;
        if (extra.Kind == ButtonBindingStore.ActionKind.Pause) return;

        try
        {
            _logger?.LogVerbose(MODULE_ID, "ACTEX-450",
                $"Chained action: {extra.Kind} event={extra.SimEvent ?? "none"}");
            // run re-enters the phase entry point. That entry point runs extra's own chain through
            // RunChain, which nests depth.
            run(extra);

            // A chained DCS sequence tap that asked for a pulse release gets
            // the matching release after a short delay.
            if (releaseDcsPulse
                && extra.Kind == ButtonBindingStore.ActionKind.DcsCommand
                && extra.DcsPulse
                && IsDcsSequenceTap(extra)
                && !string.IsNullOrWhiteSpace(extra.SimEvent))
            {
                // The command is copied to a local before the delayed continuation is scheduled,
                // so the release sends the same command that was tapped.
                string chainedCmd = extra.SimEvent!;
                // The release is scheduled on the default scheduler and not awaited, so the chain
                // moves to its next item without waiting for it. Only Execute passes
                // releaseDcsPulse as true.
                _ = Task.Delay(ChainedDcsReleaseMs).ContinueWith(_ =>
                {
                    TrySendDcsRelease(chainedCmd);
                }, TaskScheduler.Default);
            }
        }
        catch (Exception ex)
        {
            // Catching per item means one failing chained action doesn't stop the items after it.
            _logger?.LogError(MODULE_ID, "ACTEX-E450", "Error executing chained action", ex);
        }
    }

    /// <summary>
    /// A single press. Fires the action and then its whole chain, with delays and DCS pulse
    /// releases enabled.
    /// </summary>
    public static void Execute(ButtonBindingStore.ActionSpec spec)
    {
        ExecuteInternal(spec, runChain: true);
    }

    /// <summary>
    /// runChain is false when BeginHold or BumpHold fall back here. Those callers run the chain
    /// themselves, so the chain doesn't fire twice.
    /// </summary>
    static void ExecuteInternal(ButtonBindingStore.ActionSpec spec, bool runChain)
    {
        HcLog.Trace(MODULE_ID, "[ACTEX-DEBUG] === Execute START ===");
        if (spec == null)
        {
            HcLog.Trace(MODULE_ID, "[ACTEX-DEBUG] ERROR: spec is NULL!");
            return;
        }
        HcLog.Trace(MODULE_ID, $"[ACTEX-DEBUG] spec.Kind = {spec.Kind}");

        // All dispatch errors are logged as ACTEX-E300 and swallowed, so a bad binding can't throw
        // into the input loop.
        try
        {
            // Resolve any conditional sub-actions before dispatching.
            spec = ResolveConditional(spec);

            _logger?.LogVerbose(MODULE_ID, "ACTEX-300",
                $"Executing action: {spec.Kind} event={spec.SimEvent ?? "none"}");
            HcLog.Trace(MODULE_ID,
                $"[AE] Execute called: kind={spec.Kind} sim='{spec.SimEvent ?? ""}' data={spec.SimData?.ToString() ?? "null"} rtJson={(!string.IsNullOrEmpty(spec.ReverseThrustProfileJson) ? "YES" : "no")}");

            // Kinds with no case here send nothing, but their chain still runs below.
            switch (spec.Kind)
            {
                case ButtonBindingStore.ActionKind.Keyboard:
                    HcLog.Trace(MODULE_ID, "[ACTEX-DEBUG] Keyboard action detected");
                    HcLog.Trace(MODULE_ID, $"[ACTEX-DEBUG] KeyboardChord = '{spec.KeyboardChord}'");
                    HcLog.Trace(MODULE_ID, $"[ACTEX-DEBUG] IsNullOrWhiteSpace = {string.IsNullOrWhiteSpace(spec.KeyboardChord)}");
                    // An empty or whitespace chord sends no keys and only traces.
                    if (!string.IsNullOrWhiteSpace(spec.KeyboardChord))
                    {
                        HcLog.Trace(MODULE_ID, $"[ACTEX-DEBUG] Calling KeyboardSender.SendChord('{spec.KeyboardChord}')");
                        KeyboardSender.SendChord(spec.KeyboardChord);
                        HcLog.Trace(MODULE_ID, $"[ACTEX-DEBUG] KeyboardSender.SendChord returned");
                    }
                    else
                    {
                        HcLog.Trace(MODULE_ID, $"[ACTEX-DEBUG] ERROR: KeyboardChord is null or whitespace!");
                    }
                    break;

                case ButtonBindingStore.ActionKind.SimConnect:
                    // Nothing is sent when TryResolveSimData reports failure.
                    if (TryResolveSimData(spec, out double? simDataVal))
                        TrySendSimEvent(spec.SimEvent, simDataVal);
                    break;

                case ButtonBindingStore.ActionKind.XPlaneCommand:
                    TrySendXPlaneCommand(spec.SimEvent);
                    break;

                case ButtonBindingStore.ActionKind.XPlaneDataRef:
                    TrySendXPlaneDataRef(spec.SimEvent, spec.SimData);
                    break;

                case ButtonBindingStore.ActionKind.DcsCommand:
                    // The whole spec is passed as well, so TrySendDcsCommand can read further DCS
                    // settings from it.
                    TrySendDcsCommand(spec.SimEvent, spec.SimData, spec);
                    break;

                case ButtonBindingStore.ActionKind.StreamDeckPageNav:
                    LogWarningOnce("sd-pagenav", "ACTEX-W310",
                        "A Stream Deck page change action saved by an older version was ignored; this action type is no longer supported. Edit the binding and pick another action.");
                    break;

                case ButtonBindingStore.ActionKind.SetFlag:
                case ButtonBindingStore.ActionKind.ClearFlag:
                case ButtonBindingStore.ActionKind.ToggleFlag:
                    TryExecuteFlagOperation(spec);
                    break;

                case ButtonBindingStore.ActionKind.SetHcVar:
                    // A missing HcVarValue sets the variable to 0.0. For increment and decrement,
                    // the default step is 1.0.
                    if (!string.IsNullOrWhiteSpace(spec.HcVarName))
                        HcVariableRuntime.Instance.Set(spec.HcVarName, spec.HcVarValue ?? 0.0);
                    break;

                case ButtonBindingStore.ActionKind.IncrementHcVar:
                    if (!string.IsNullOrWhiteSpace(spec.HcVarName))
                        HcVariableRuntime.Instance.Increment(spec.HcVarName, spec.HcVarValue ?? 1.0, spec.HcVarMin, spec.HcVarMax);
                    break;

                case ButtonBindingStore.ActionKind.DecrementHcVar:
                    if (!string.IsNullOrWhiteSpace(spec.HcVarName))
                        HcVariableRuntime.Instance.Decrement(spec.HcVarName, spec.HcVarValue ?? 1.0, spec.HcVarMin, spec.HcVarMax);
                    break;

                case ButtonBindingStore.ActionKind.EnableAxis:
                    // Both the device id and the axis index must be set, otherwise the axis is
                    // left untouched.
                    if (spec.AxisDeviceId.HasValue && spec.AxisIndex.HasValue)
                        GlobalInputRuntime.SetAxisEnabled(spec.AxisDeviceId.Value, spec.AxisIndex.Value, true);
                    break;

                case ButtonBindingStore.ActionKind.DisableAxis:
                    if (spec.AxisDeviceId.HasValue && spec.AxisIndex.HasValue)
                        GlobalInputRuntime.SetAxisEnabled(spec.AxisDeviceId.Value, spec.AxisIndex.Value, false);
                    break;

                case ButtonBindingStore.ActionKind.ToggleAxis:
                    if (spec.AxisDeviceId.HasValue && spec.AxisIndex.HasValue)
                        GlobalInputRuntime.ToggleAxisEnabled(spec.AxisDeviceId.Value, spec.AxisIndex.Value);
                    break;

                case ButtonBindingStore.ActionKind.ReverseThrust:
                    // The trace shows at most 80 characters of the profile JSON. A null JSON makes
                    // the ?. chain yield null, which prints NULL.
                    HcLog.Trace(MODULE_ID,
                        $"[AE-RT] ReverseThrust action hit. Disengage={spec.ReverseThrustDisengage} JSON={spec.ReverseThrustProfileJson?.Substring(0, Math.Min(80, spec.ReverseThrustProfileJson?.Length ?? 0)) ?? "NULL"}");
                    var rtProfile = ReverseThrustProfile.FromJson(spec.ReverseThrustProfileJson);

                    HcLog.Trace(MODULE_ID,
                        $"[AE-RT] Profile parsed: {(rtProfile == null ? "NULL" :
                            $"{rtProfile.PresetName} engage={rtProfile.EngageSteps.Count} disengage={rtProfile.DisengageSteps.Count}")}");

                    // An unparsable or null profile makes the action do nothing.
                    if (rtProfile != null)
                    {
                        // The returned task isn't awaited, so the action returns while the engage
                        // or disengage steps run on.
                        if (spec.ReverseThrustDisengage)
                            ReverseThrustRuntime.DisengageAsync(rtProfile);
                        else
                            ReverseThrustRuntime.EngageAsync(rtProfile);
                    }
                    break;

                case ButtonBindingStore.ActionKind.VJoyButton:
                    // A press pulses the button. A hold (BeginHold) instead sets it down and
                    // leaves it held.
                    VJoyService.Instance.PulseButton(spec.VJoyDeviceId, spec.VJoyButtonNumber);
                    break;

                case ButtonBindingStore.ActionKind.Mouse:
                    MouseOutputService.Click(spec.MouseAction);
                    break;

                case ButtonBindingStore.ActionKind.VJoyAxis:
                    VJoyService.Instance.SetAxis(spec.VJoyDeviceId, (VJoyAxis)spec.VJoyAxisId, spec.VJoyAxisValue);
                    break;

                case ButtonBindingStore.ActionKind.RunExecutable:
                    TryRunExecutable(spec);
                    break;

                case ButtonBindingStore.ActionKind.TouchPanelPageNav:
                    {
                        // An empty or invalid target id becomes null, which is passed on as the
                        // panel target.
                        Guid? tid = Guid.TryParse(spec.TouchPanelTargetId, out var g) ? g : null;
                        TouchPanelRuntime.Instance.NavigatePanelPage(tid, spec.TouchPanelPageTarget);
                    }
                    break;

                case ButtonBindingStore.ActionKind.SendNetwork:
                    SendNetworkMessage(spec);
                    break;

                case ButtonBindingStore.ActionKind.TacPadControls:
                    // action code stored in the event field - see TacPadBridge.Command
                    TacPadBridge.Instance.Command(spec.SimEvent);
                    break;

                case ButtonBindingStore.ActionKind.ProgressiveAxis:
                    // A single press does nothing: the axis only ramps while the input is
                    // held, so this action belongs on a Hold binding.
                    LogWarningOnce("progressive-axis-press", "ACTEX-W311",
                        $"Progressive axis '{spec.ProgressiveAxisEvent}' was fired as a single press. It only ramps while held, so bind it to Hold.");
                    break;

            }

            // The press chain enables delays and the delayed DCS pulse release.
            if (runChain)
                RunChain(spec, Execute, allowDelays: true, releaseDcsPulse: true);
        }
        catch (Exception ex) { _logger?.LogError(MODULE_ID, "ACTEX-E300", "Error executing action", ex); }
    }

    /// <summary>
    /// Starts a hold. Kinds that can be held down (keys, brakes, vJoy buttons, mouse, progressive
    /// ramps) are pressed here, and other kinds fall back to a single press without their chain.
    /// </summary>
    public static void BeginHold(ButtonBindingStore.ActionSpec spec)
    {
        if (spec == null) return;

        try
        {
            spec = ResolveConditional(spec);

            _logger?.LogVerbose(MODULE_ID, "ACTEX-301", $"Begin hold: {spec.Kind}");

            switch (spec.Kind)
            {
                case ButtonBindingStore.ActionKind.Keyboard:
                    if (!string.IsNullOrWhiteSpace(spec.KeyboardChord))
                        KeyboardSender.SendChord(spec.KeyboardChord);
                    break;

                case ButtonBindingStore.ActionKind.SimConnect:
                    // A digital brake event is not sent as itself. Instead it drives the left,
                    // right and combined brake axes to 16383.
                    if (IsDigitalBrakeEvent(spec.SimEvent))
                    {
                        TrySendSimEvent("AXIS_LEFT_BRAKE_SET", 16383);
                        TrySendSimEvent("AXIS_RIGHT_BRAKE_SET", 16383);
                        TrySendSimEvent("AXIS_BRAKES_SET", 16383);
                    }
                    else
                    {
                        if (TryResolveSimData(spec, out double? simDataVal))
                            TrySendSimEvent(spec.SimEvent, simDataVal);
                    }
                    break;

                case ButtonBindingStore.ActionKind.XPlaneCommand:
                    TrySendXPlaneCommand(spec.SimEvent);
                    break;

                case ButtonBindingStore.ActionKind.XPlaneDataRef:
                    TrySendXPlaneDataRef(spec.SimEvent, spec.SimData);
                    break;

                case ButtonBindingStore.ActionKind.DcsCommand:
                    TrySendDcsCommand(spec.SimEvent, spec.SimData, spec);
                    break;

                case ButtonBindingStore.ActionKind.VJoyButton:
                    VJoyService.Instance.SetButton(spec.VJoyDeviceId, spec.VJoyButtonNumber, true);
                    break;

                case ButtonBindingStore.ActionKind.Mouse:
                    MouseOutputService.Press(spec.MouseAction);
                    break;

                case ButtonBindingStore.ActionKind.VJoyAxis:
                    VJoyService.Instance.SetAxis(spec.VJoyDeviceId, (VJoyAxis)spec.VJoyAxisId, spec.VJoyAxisValue);
                    break;

                case ButtonBindingStore.ActionKind.ProgressiveAxis:
                    // The ramp is keyed "PA_" plus the event name, so event X always gets the key
                    // PA_X and a second hold on X shares that key.
                    if (!string.IsNullOrWhiteSpace(spec.ProgressiveAxisEvent))
                        ProgressiveAxisRampService.StartRamp("PA_" + spec.ProgressiveAxisEvent, spec.ProgressiveAxisEvent,
                            spec.ProgressiveAxisRampMs, spec.ProgressiveAxisMaxValue,
                            (ProgressiveAxisRampService.ReleaseMode)spec.ProgressiveAxisReleaseMode,
                            spec.ProgressiveAxisRampDownMs);
                    break;

                default:
                    // Action kinds without hold handling fire once, without their chain;
                    // the chain runs below.
                    ExecuteInternal(spec, runChain: false);
                    break;
            }

            // The hold chain honours delays but doesn't schedule DCS pulse releases.
            RunChain(spec, BeginHold, allowDelays: true);
        }
        catch (Exception ex) { _logger?.LogError(MODULE_ID, "ACTEX-E301", "Error in BeginHold", ex); }
    }

    /// <summary>
    /// Runs on each hold repeat tick. Kinds without a branch here (for example vJoy, mouse and
    /// progressive axis) send nothing on repeat, but their chain still re-runs.
    /// </summary>
    public static void BumpHold(ButtonBindingStore.ActionSpec spec)
    {
        if (spec == null) return;

        try
        {
            spec = ResolveConditional(spec);

            if (spec.Kind == ButtonBindingStore.ActionKind.Keyboard && !string.IsNullOrWhiteSpace(spec.KeyboardChord))
            {
                string chordUpper = spec.KeyboardChord;
                // These are plain substring tests that ignore case. For example, "Ctrl+A" counts
                // as having modifiers, and so does any chord text that merely contains one of
                // these words.
                bool hasMods = chordUpper.IndexOf("SHIFT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               chordUpper.IndexOf("CTRL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               chordUpper.IndexOf("ALT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               chordUpper.IndexOf("WIN", StringComparison.OrdinalIgnoreCase) >= 0;

                if (hasMods)
                    KeyboardSender.PressModsAndTapMain(chordUpper);
                else
                    KeyboardSender.SendChord(spec.KeyboardChord);
            }
            else if (spec.Kind == ButtonBindingStore.ActionKind.SimConnect)
            {
                // Repeating the brake values keeps both brakes fully applied for as long as the
                // hold lasts.
                if (IsDigitalBrakeEvent(spec.SimEvent))
                {
                    TrySendSimEvent("AXIS_LEFT_BRAKE_SET", 16383);
                    TrySendSimEvent("AXIS_RIGHT_BRAKE_SET", 16383);
                    TrySendSimEvent("AXIS_BRAKES_SET", 16383);
                }
                else
                {
                    if (TryResolveSimData(spec, out double? simDataVal))
                        TrySendSimEvent(spec.SimEvent, simDataVal);
                }
            }
            else if (spec.Kind == ButtonBindingStore.ActionKind.XPlaneCommand)
            {
                TrySendXPlaneCommand(spec.SimEvent);
            }
            else if (spec.Kind == ButtonBindingStore.ActionKind.XPlaneDataRef)
            {
                TrySendXPlaneDataRef(spec.SimEvent, spec.SimData);
            }
            else if (spec.Kind == ButtonBindingStore.ActionKind.DcsCommand)
            {
                TrySendDcsCommand(spec.SimEvent, spec.SimData, spec);
            }
            else if (spec.Kind == ButtonBindingStore.ActionKind.IncrementHcVar || spec.Kind == ButtonBindingStore.ActionKind.DecrementHcVar)
            {
                // Re-execute to drive continuous adjustment while held; the chain
                // runs below.
                ExecuteInternal(spec, runChain: false);
            }

            // Each repeat tick re-runs the chain; delays are not honoured here.
            RunChain(spec, BumpHold, allowDelays: false);
        }
        catch (Exception ex) { _logger?.LogError(MODULE_ID, "ACTEX-E302", "Error in BumpHold", ex); }
    }

    /// <summary>
    /// Returns true only when the event decodes to an axis-enabled Set on an LVAR, AVAR or BVAR and
    /// a value has been sent. Any other input returns false, so the caller can take another path.
    /// </summary>
    static bool TrySendLVarAxisDirect(string eventName, double normalized01)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return false;
        string trimmed = eventName.Trim();
        // The text must contain '|' and start with one of the three prefixes before it is handed
        // to the codec.
        if (!trimmed.Contains("|")) return false;
        bool isLVar = trimmed.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase);
        bool isAvar = trimmed.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase);
        bool isBvar = trimmed.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase);
        if (!isLVar && !isAvar && !isBvar) return false;
        if (!LVarActionCodec.TryDecode(trimmed, out var spec)) return false;
        // Only specs with UseAxis set and Mode.Set can take a position, so other modes are
        // declined.
        if (!spec.UseAxis) return false;
        if (spec.Action != LVarActionCodec.Mode.Set) return false;
        // Out-of-range input is clamped, so values below 0 or above 1 map to the end values.
        double n = Math.Clamp(normalized01, 0, 1);
        double value;
        // Stepped mapping. For example, with PositionCount 3, MinValue 0 and MaxValue 10: n=0.2
        // gives idx 0 and value 0, n=0.5 gives idx 1 and value 5, and n=1.0 gives idx 3, which is
        // clamped to 2, giving value 10.
        if (spec.PositionCount > 0)
        {
            int idx = (int)(n * spec.PositionCount);
            if (idx >= spec.PositionCount) idx = spec.PositionCount - 1;
            // A single position always yields MinValue, which also avoids dividing by zero when
            // PositionCount - 1 is 0.
            value = spec.PositionCount <= 1
                ? spec.MinValue
                : spec.MinValue + (spec.MaxValue - spec.MinValue) * (idx / (double)(spec.PositionCount - 1));
        }
        else
        {
            // Continuous mapping. For example, with MinValue 0, MaxValue 100 and n=0.25, the value
            // is 25.
            value = spec.MinValue + (spec.MaxValue - spec.MinValue) * n;
        }
        _logger?.LogVerbose(MODULE_ID, "ACTEX-205",
            $"LVar axis direct: {spec.Name} norm={n:F4} -> value={value:F4} (range [{spec.MinValue}-{spec.MaxValue}])");
        // The set is fire-and-forget, so true means the value was sent, not that the variable
        // changed.
        BridgeService.SetFireAndForget(spec.Name, value);
        return true;
    }

    /// <summary>
    /// A plain EndHold always asks the overload to release the DCS command as well.
    /// </summary>
    public static void EndHold(ButtonBindingStore.ActionSpec spec) => EndHold(spec, releaseDcsCommand: true);
}
