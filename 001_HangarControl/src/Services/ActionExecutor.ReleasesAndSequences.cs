/*
 * Releases held actions and plays timed action sequences for the static ActionExecutor. EndHold
 * and ExecuteStepRelease each switch on the action kind to undo what a press left active, such as
 * a keyboard chord, a vJoy button, a mouse button, digital brakes or a DCS release. Both then walk
 * the action's chain with delays disabled, so chained actions are undone too. ExecuteSequence runs
 * steps in order, waiting out each delay and hold and releasing held steps when the hold ends;
 * pulsed DCS steps that IsDcsSequenceTap accepts get a short tap before their release.
 * TrySendDcsRelease turns a command id into the DCS release to send, and the remaining helpers run
 * HC: composed actions and resolve SimVar-sourced values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.DCS.AircraftLibrary;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;
using HangarControl.Services.VJoy;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace HangarControl.Services
{
    /// <summary>
    /// Executes button action specifications.
    /// </summary>
    public static partial class ActionExecutor
    {
        /// <summary>
        /// Stops the ongoing action for a specific button.
        /// </summary>
        public static void EndHold(ActionSpec? spec,
            bool releaseDcsCommand)
        {
            // A null spec has nothing held, so the call does nothing.
            if (spec == null) return;

            try
            {
                // The spec is replaced by ResolveConditional's result before the switch, so the
                // kind and fields released are those of the resolved action, not of the wrapper.
                spec = ResolveConditional(spec);

                _logger?.LogVerbose(MODULE_ID, "ACTEX-302", $"End hold: {spec.Kind}");

                switch (spec.Kind)
                {
                    case ActionKind.Keyboard:
                        // A blank chord had nothing pressed, so no release is sent.
                        if (!string.IsNullOrWhiteSpace(spec.KeyboardChord))
                        {
                            KeyboardSender.ReleaseChord(spec.KeyboardChord);
                        }
                        break;

                    case ActionKind.SimConnect:
                        // Only digital brake events leave state behind here; FanoutZeroBrakes sets
                        // the brakes back to zero, and other SimConnect events need no release.
                        if (IsDigitalBrakeEvent(spec.SimEvent))
                        {
                            FanoutZeroBrakes();
                        }
                        break;

                    case ActionKind.DcsCommand:
                        // The caller decides whether a DCS release goes out, and commands for
                        // which UsesDcsRelative is true are skipped even when releaseDcsCommand is
                        // set.
                        if (releaseDcsCommand && !UsesDcsRelative(spec))
                            TrySendDcsRelease(spec.SimEvent);
                        break;

                    case ActionKind.VJoyButton:
                        // A momentary hold must clear immediately when the button is released.
                        VJoyService.Instance.SetButton(spec.VJoyDeviceId, spec.VJoyButtonNumber, false);
                        break;

                    case ActionKind.Mouse:
                        // Stop any Hold-Down rate timer and release the buttons.
                        MouseOutputService.Release(spec.MouseAction);
                        break;

                    case ActionKind.ProgressiveAxis:
                        // The ramp is stopped by the key "PA_" plus the event name, so a blank
                        // event has no ramp to stop and is skipped.
                        if (!string.IsNullOrWhiteSpace(spec.ProgressiveAxisEvent))
                            Services.ControlBindings.ProgressiveAxisRampService.StopRamp("PA_" + spec.ProgressiveAxisEvent);
                        break;
                }

                // Chained actions are ended by recursing through RunChain after this spec's own
                // release, with delays disabled so ending a hold never waits.
                RunChain(spec, s => EndHold(s), allowDelays: false);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failing release cannot propagate to the
                // caller.
                _logger?.LogError(MODULE_ID, "ACTEX-E303", "Error in EndHold", ex);
            }
        }

        /// <summary>
        /// An action counts as a sequence tap only if it is not relative and its command id passes
        /// the string check below.
        /// </summary>
        public static bool IsDcsSequenceTap(ActionSpec? action)
            => action != null && !UsesDcsRelative(action) && IsDcsSequenceTap(action.SimEvent);

        public static bool IsDcsSequenceTap(string? commandId)
        {
            try
            {
                // Checks run in order and the first match decides. Empty, multi-position and axis
                // ids are never taps, ICMD and LOSET ids always are, and any other id is looked up
                // in the current aircraft's library.
                if (string.IsNullOrWhiteSpace(commandId)) return false;
                if (commandId.StartsWith("MPOS:", StringComparison.OrdinalIgnoreCase)) return false;
                if (commandId.StartsWith("DCS_AXIS:", StringComparison.OrdinalIgnoreCase)) return false;
                if (commandId.StartsWith("ICMD:", StringComparison.OrdinalIgnoreCase)) return true;
                // Universal /devices/0 events are always single taps.
                if (commandId.StartsWith("LOSET_", StringComparison.OrdinalIgnoreCase)) return true;
                var aircraft = DcsControlService.Instance.CurrentAircraft;
                // With no current aircraft the id cannot be looked up, so it is not treated as a
                // tap.
                if (string.IsNullOrEmpty(aircraft)) return false;
                var svc = AircraftLibraryService.Instance;
                var action = svc.GetCommand(aircraft, commandId);
                // To qualify, a library command needs a release value that is not NaN, must not be
                // a relative knob and must be momentary.
                if (action == null || float.IsNaN(action.ReleaseValue)) return false;
                if (action.IsRelativeKnob()) return false;
                if (!string.Equals(action.ControlType, "momentary", StringComparison.OrdinalIgnoreCase)) return false;
                // A release sent through a DIFFERENT command code is a distinct release control.
                // A ReleaseCommandCode that merely equals the press code is NOT.
                if (action.ReleaseCommandCode != 0 && action.ReleaseCommandCode != action.CommandCode)
                    return true;
                // The code then scans sibling commands with the same device and code. Any stateful
                // sibling, or one whose press value equals this command's release value, means the
                // release would land on another control position. Example: release value 0 plus a
                // sibling pressing 0 on the same code returns false.
                var cmds = svc.GetAircraft(aircraft)?.Commands;
                if (cmds != null)
                {
                    foreach (var alt in cmds)
                    {
                        if (ReferenceEquals(alt, action)) continue;
                        if (alt.DeviceId != action.DeviceId || alt.CommandCode != action.CommandCode) continue;
                        // Multi-position / toggle siblings mean this code is stateful —
                        // never treat it as a momentary press/release tap.
                        if (string.Equals(alt.ControlType, "multiposition", StringComparison.OrdinalIgnoreCase)) return false;
                        if (string.Equals(alt.ControlType, "toggle", StringComparison.OrdinalIgnoreCase)
                            && alt.Positions != null && alt.Positions.Count >= 2) return false;
                        if (Math.Abs(alt.PressValue - action.ReleaseValue) < 0.0001f) return false;
                    }
                }
                // When no sibling disqualifies it, or the aircraft has no command list, the
                // command is a tap.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Executes a sequence of actions with delays.
        /// </summary>
        public static async Task ExecuteSequence(IEnumerable<SequenceStep> steps)
        {
            // A null sequence does nothing, and null steps inside it are skipped.
            if (steps == null) return;

            try
            {
                _logger?.LogVerbose(MODULE_ID, "ACTEX-400", "Executing action sequence");

                // Steps run strictly in order in one async flow. ConfigureAwait(false) lets later
                // steps continue on a thread-pool thread.
                foreach (var step in steps)
                {
                    if (step == null) continue;

                    // Check for pause action (legacy kind)
                    if (step.Action != null && step.Action.Kind == ActionKind.Pause)
                    {
                        // A Pause step only waits its DelayMs and executes nothing; a zero or
                        // negative delay makes it a no-op.
                        if (step.DelayMs > 0)
                            await Task.Delay(step.DelayMs).ConfigureAwait(false);
                        continue;
                    }

                    // Normal delay before the action
                    if (step.DelayMs > 0)
                        await Task.Delay(step.DelayMs).ConfigureAwait(false);

                    // Held vJoy steps are checked first, so they press and release through their
                    // own helpers rather than through Execute.
                    if (step.Action != null && IsHeldVJoyStep(step.Action, step.HoldMs))
                    {
                        // Held vJoy step: keep the button pressed for the hold, then release it.
                        PressHeldVJoyStep(step.Action);
                        await Task.Delay(step.HoldMs).ConfigureAwait(false);
                        ReleaseHeldVJoyStep(step.Action);
                        continue;
                    }

                    // For Keyboard steps with HoldMs, treat the chord as a hold.
                    // Press immediately, wait holdMs, release. No auto-repeat — if the
                    // user wants repeated keystrokes they should use Key Repeat (per-button).
                    if (step.Action != null
                        && step.HoldMs > 0
                        && step.Action.Kind == ActionKind.Keyboard
                        && !string.IsNullOrWhiteSpace(step.Action.KeyboardChord)
                        && (step.Action.ConditionalActions == null || step.Action.ConditionalActions.Count == 0))
                    {
                        // This branch runs only for a keyboard step with a chord, a positive hold
                        // and no conditional actions. Conditional ones fall through to Execute, so
                        // their condition is resolved there.
                        KeyboardSender.PressChord(step.Action.KeyboardChord);
                        try
                        {
                            // Chained actions run once, right after the press, while the chord is
                            // still down.
                            ExecuteChainOnly(step.Action);
                            // The hold is capped at 60000 ms, so HoldMs 90000 keeps the chord down
                            // for one minute.
                            await Task.Delay(Math.Min(step.HoldMs, 60000)).ConfigureAwait(false);
                        }
                        finally
                        {
                            // The finally releases the chord even if the chain or the delay
                            // throws, and a failing release is swallowed so the original exception
                            // still surfaces.
                            try { KeyboardSender.ReleaseChord(step.Action.KeyboardChord); } catch { }
                        }
                        continue;
                    }

                    if (step.Action != null)
                    {
                        HcLog.Trace(MODULE_ID, $"[SEQ] Step: Kind={step.Action.Kind} Event={step.Action.SimEvent} DelayMs={step.DelayMs} HoldMs={step.HoldMs}");

                        // Execute the action (without per-action hold)
                        Execute(step.Action);

                        // If step has HoldMs, wait then release
                        if (step.HoldMs > 0)
                        {
                            HcLog.Trace(MODULE_ID, $"[SEQ] Holding for {step.HoldMs}ms then releasing...");
                            // Example: DelayMs 100 with HoldMs 500 waits 100 ms, executes the
                            // action, waits 500 ms and then releases it through
                            // ExecuteStepRelease.
                            await Task.Delay(step.HoldMs).ConfigureAwait(false);
                            HcLog.Trace(MODULE_ID, "[SEQ] Hold expired, calling ExecuteStepRelease");
                            ExecuteStepRelease(step.Action);
                        }
                        else if (step.Action.Kind == ActionKind.DcsCommand
                                 && step.Action.DcsPulse
                                 && IsDcsSequenceTap(step.Action))
                        {
                            // Momentary DCS steps are held briefly before the release.
                            await Task.Delay(DcsSequenceTapMs).ConfigureAwait(false);
                            // Only pulsed DCS commands that pass IsDcsSequenceTap get the
                            // DcsSequenceTapMs pause and a release; other zero-hold steps are left
                            // as Execute left them.
                            ExecuteStepRelease(step.Action);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch sits outside the loop, so an exception in one step stops all later
                // steps; the error is logged, not rethrown.
                _logger?.LogError(MODULE_ID, "ACTEX-E400", "Error executing sequence", ex);
            }
        }

        /// <summary>
        /// Releases a held step if the action requires explicit release.
        /// </summary>
        internal static void ExecuteStepRelease(ActionSpec spec)
        {
            try
            {
                _logger?.LogVerbose(MODULE_ID, "ACTEX-401", $"Releasing held step: {spec.Kind}");

                // Unlike EndHold, the spec is not passed through ResolveConditional, the DCS
                // release is always attempted, and ProgressiveAxis has no case.
                switch (spec.Kind)
                {
                    case ActionKind.Keyboard:
                        if (!string.IsNullOrWhiteSpace(spec.KeyboardChord))
                            KeyboardSender.ReleaseChord(spec.KeyboardChord);
                        break;

                    case ActionKind.DcsCommand:
                        if (!UsesDcsRelative(spec))
                            TrySendDcsRelease(spec.SimEvent);
                        break;

                    case ActionKind.VJoyButton:
                        VJoyService.Instance.SetButton(spec.VJoyDeviceId, spec.VJoyButtonNumber, false);
                        break;

                    case ActionKind.Mouse:
                        // Mirrors EndHold: step-held mouse buttons must be released too.
                        MouseOutputService.Release(spec.MouseAction);
                        break;

                    case ActionKind.SimConnect:
                        // Mirrors EndHold: a digital brake event needs the brakes set back to zero.
                        if (IsDigitalBrakeEvent(spec.SimEvent))
                            FanoutZeroBrakes();
                        break;

                    // Page navigation and X-Plane actions have nothing to release, and any kind
                    // without a case passes through without a release.
                    case ActionKind.StreamDeckPageNav:
                    case ActionKind.XPlaneCommand:
                    case ActionKind.XPlaneDataRef:
                        break;
                }

                // Chained actions are released recursively without delays, and null chain entries
                // are skipped.
                RunChain(spec, s =>
                {
                    if (s != null) ExecuteStepRelease(s);
                }, allowDelays: false);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E401", "Error releasing held step", ex);
            }
        }

        /// <summary>
        /// Sends a DCS release event if the command expects a corresponding
        /// release (momentary tumbler, extinguisher arm, etc.). Looks up the command
        /// in the current aircraft library using its CommandId key.
        /// </summary>
        public static void TrySendDcsRelease(string? commandId)
        {
            try
            {
                // These gates run before any lookup: an empty id, blocked DCS output, an axis or
                // multi-position id, or a disconnected DCS link each end the call without sending.
                if (string.IsNullOrWhiteSpace(commandId)) return;
                if (!ServiceGate.IsDcsOutputAllowed) return;
                // Axis bindings are sent continuously every poll — never fire one-shot releases.
                if (commandId.StartsWith("DCS_AXIS:", StringComparison.OrdinalIgnoreCase)) return;
                if (commandId.StartsWith("MPOS:", StringComparison.OrdinalIgnoreCase)) return;

                var svc = DcsControlService.Instance;
                if (!svc.IsConnected) return;

                // Built-in ICMD releases (e.g. SET_MASTER_WARNING false)
                if (commandId.StartsWith("ICMD:", StringComparison.OrdinalIgnoreCase))
                {
                    // The text after "ICMD:" is passed on as the command name.
                    var action = commandId.Substring("ICMD:".Length);
                    svc.SendICommandRelease(action);
                    return;
                }

                // Universal /devices/0 release. Unresolved LOSET_ ids fall back to the
                // numeric code in the id.
                if (commandId.StartsWith("LOSET_", StringComparison.OrdinalIgnoreCase))
                {
                    // Prefer the universal-commands library entry.
                    var uni = AircraftLibraryService.GetUniversalCommands().FirstOrDefault(c =>
                        string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase));
                    // A universal entry wins outright. It sends only when its ReleaseCommandCode
                    // is positive, and otherwise returns without trying the aircraft library or
                    // the numeric fallback.
                    if (uni != null)
                    {
                        if (uni.ReleaseCommandCode > 0)
                        {
                            HcLog.Trace(MODULE_ID, $"[AE] DCS LoSetCommand release (universal): cmd={uni.ReleaseCommandCode}");
                            SendLoSetButton(svc, uni.ReleaseCommandCode);
                        }
                        return;
                    }

                    // Next, the current aircraft's library may define the same LOSET_ id, which
                    // counts only when its release value is not NaN.
                    var curName = svc.CurrentAircraft;
                    var curAc = string.IsNullOrEmpty(curName)
                        ? null
                        : AircraftLibraryService.Instance.GetCommand(curName, commandId);
                    if (curAc != null && !float.IsNaN(curAc.ReleaseValue))
                    {
                        // Library actions may target any device id.
                        var relCode = curAc.ReleaseCommandCode > 0
                            ? curAc.ReleaseCommandCode : curAc.CommandCode;
                        // On device 0 a release needs an explicit positive ReleaseCommandCode,
                        // sent as a LoSet button. Other devices get SendCommand with the release
                        // code, falling back to the press code, plus the release value.
                        if (curAc.DeviceId == 0)
                        {
                            if (curAc.ReleaseCommandCode <= 0) return; // nothing to release here
                            SendLoSetButton(svc, relCode);
                            _logger?.LogVerbose(MODULE_ID, "ACTEX-DCS524",
                                $"DCS LoSet release (library): {commandId} -> code={relCode}");
                        }
                        else
                        {
                            svc.SendCommand(curAc.DeviceId, relCode, curAc.ReleaseValue);
                            _logger?.LogVerbose(MODULE_ID, "ACTEX-DCS524",
                                $"DCS LoSet release (library): {commandId} -> dev={curAc.DeviceId} code={relCode} val={curAc.ReleaseValue}");
                        }
                        return;
                    }

                    // As a last resort the digits after "LOSET_" are parsed as the code, so
                    // "LOSET_77" sends a LoSet button with code 77. A non-numeric or non-positive
                    // suffix sends nothing.
                    if (int.TryParse(commandId.Substring("LOSET_".Length), out var loCode) && loCode > 0)
                    {
                        HcLog.Trace(MODULE_ID, $"[AE] DCS LoSetCommand release: cmd={loCode}");
                        SendLoSetButton(svc, loCode);
                    }
                    return;
                }

                // Plain ids are looked up in the current aircraft's library; without an aircraft
                // or a matching command nothing is sent.
                var aircraft = svc.CurrentAircraft;
                if (string.IsNullOrEmpty(aircraft)) return;

                var command = AircraftLibraryService.Instance.GetCommand(aircraft, commandId);
                if (command == null) return;
                // ReleaseValue == NaN means this command has no release event
                if (float.IsNaN(command.ReleaseValue))
                {
                    HcLog.Trace(MODULE_ID, $"[AE] DCS release skipped (no release configured): {command.DisplayName}");
                    return;
                }
                if (command.IsRelativeKnob())
                {
                    HcLog.Trace(MODULE_ID, $"[AE] DCS release skipped (relative knob): {command.DisplayName}");
                    return;
                }

                // Any nonzero ReleaseCommandCode, even a negative one, overrides the press code,
                // unlike the > 0 test in the LOSET_ path. Example: CommandCode 3001,
                // ReleaseCommandCode 0 and ReleaseValue 0 send code 3001 with value 0 to the
                // command's device.
                var releaseCode = command.ReleaseCommandCode != 0 ? command.ReleaseCommandCode : command.CommandCode;
                HcLog.Trace(MODULE_ID, $"[AE] DCS release: {command.DisplayName} dev={command.DeviceId} code={releaseCode} val={command.ReleaseValue}");
                svc.SendCommand(command.DeviceId, releaseCode, command.ReleaseValue);
                _logger?.LogVerbose(MODULE_ID, "ACTEX-DCS521",
                    $"DCS release sent: {commandId} -> dev={command.DeviceId} code={releaseCode} val={command.ReleaseValue}");
            }
            catch (Exception ex)
            {
                // Failures are logged together with the id and never thrown to the caller.
                _logger?.LogError(MODULE_ID, "ACTEX-E521", $"DCS release failed: {commandId}", ex);
            }
        }

        /// <summary>
        /// Executes HC: composed actions (heading bug sync, variable OSD toggle).
        /// </summary>
        public static void ExecuteHcComposedAction(string? hcAction)
        {
            if (string.IsNullOrWhiteSpace(hcAction)) return;

            // Surrounding whitespace and an optional "HC:" prefix in any letter case are stripped,
            // so " hc: sync_heading_bug " and "SYNC_HEADING_BUG" pick the same action.
            var name = hcAction.Trim();
            if (name.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                name = name.Substring("HC:".Length).Trim();

            if (name.Equals("SYNC_HEADING_BUG", StringComparison.OrdinalIgnoreCase))
            {
                SyncHeadingBugToCurrentHeading();
                return;
            }

            if (name.Equals("TOGGLE_VAR_OSD", StringComparison.OrdinalIgnoreCase))
            {
                Views.ControlBindings.HcVariableOsdWindow.Toggle();
                return;
            }

            // An unmatched name is logged as a warning and does nothing. This method has no
            // try/catch, so an exception from the chosen action reaches the caller.
            _logger?.LogWarning(MODULE_ID, "ACTEX-W529", $"Unknown HC composed action: {name}");
        }

        /// <summary>
        /// Reads the current magnetic heading from SimVarReader (PLANE HEADING DEGREES MAGNETIC,
        /// degrees) and sends HEADING_BUG_SET with that integer.
        /// </summary>
        private static void SyncHeadingBugToCurrentHeading()
        {
            var sc = SimConnectService.Instance;
            // Without a connected SimConnect reader, the sync is skipped with a warning.
            if (sc == null || !sc.IsConnected || sc.SimVarReader == null)
            {
                _logger?.LogWarning(MODULE_ID, "ACTEX-W531",
                    "Heading sync skipped: SimConnect not connected");
                return;
            }

            // Fast path: the variable is already subscribed.
            if (sc.SimVarReader.TryGetValue("PLANE HEADING DEGREES MAGNETIC", "degrees", out var heading))
            {
                SendHeadingBug(heading);
                return;
            }

            // Bootstrap fallback: subscribe, force one read cycle, retry once ~250ms
            // later; if still unavailable WARN and skip.
            Task.Run(async () =>
            {
                try
                {
                    // The task is not awaited, so this method returns before the heading is read,
                    // and the bug is set later from a thread-pool thread.
                    await sc.SimVarReader.SubscribeAsync("PLANE HEADING DEGREES MAGNETIC", "degrees");
                    sc.SimVarReader.TriggerImmediateUpdate();
                    await Task.Delay(250);
                    // Only one retry is made. If the value still has not arrived, the sync is
                    // dropped with a warning and no guessed heading is sent.
                    if (sc.SimVarReader.TryGetValue("PLANE HEADING DEGREES MAGNETIC", "degrees", out var hdg))
                    {
                        SendHeadingBug(hdg);
                    }
                    else
                    {
                        _logger?.LogWarning(MODULE_ID, "ACTEX-W530",
                            "Heading sync: PLANE HEADING DEGREES MAGNETIC not available after subscribe");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "ACTEX-E530", "Heading sync bootstrap failed", ex);
                }
            });
        }

        /// <summary>Normalizes degrees into [0,360) and emits HEADING_BUG_SET.</summary>
        private static void SendHeadingBug(double headingDeg)
        {
            // The remainder keeps the input's sign, so -10 stays -10 here and is then shifted to
            // 350.
            var h = headingDeg % 360.0;
            if (h < 0) h += 360.0;
            // Adding 360 to a tiny negative remainder can round to exactly 360.0 in double
            // arithmetic, and this line maps that back to 0.
            if (h >= 360.0) h = 0.0;
            // Round to nearest integer degree (359.5 → 360 → 0)
            var intHdg = (int)Math.Round(h);
            // Math.Round rounds halves to even by default, so 358.5 gives 358 and 359.5 gives 360,
            // which is wrapped to 0 here.
            if (intHdg >= 360) intHdg = 0;

            _logger?.LogVerbose(MODULE_ID, "ACTEX-525",
                $"Heading sync -> HEADING_BUG_SET deg={intHdg}");
            // The event receives the whole-degree heading, always between 0 and 359.
            TrySendSimEvent("HEADING_BUG_SET", intHdg);
        }

        /// <summary>
        /// Resolves the value DCS should receive: the spec's own value, or a live SimVar
        /// read for SimData-sourced ones. Returns false when the sim hasn't sent the source
        /// variable yet — the caller must then skip the DCS send.
        /// </summary>
        private static bool TryResolveSimData(ActionSpec spec, out double? data)
        {
            // data starts as the spec's fixed SimData. With no source variable, or with a null
            // spec, that value is used and the call succeeds.
            data = spec?.SimData;
            if (spec == null || string.IsNullOrWhiteSpace(spec.SimDataSourceVar)) return true;

            var varName = spec.SimDataSourceVar!;
            // Units default to "number". The key joins name and units, so the same variable read
            // in different units is tracked separately.
            var units = spec.SimDataSourceUnits ?? "number";
            var key = "simdata|" + varName + "|" + units;

            var sc = SimConnectService.Instance;
            // When MSFS is not connected the call returns false, and the skip is logged under the
            // key plus "|conn".
            if (sc == null || !sc.IsConnected || sc.SimVarReader == null)
            {
                LogDcsSkip(key + "|conn", "ACTEX-W540",
                    $"'{spec.SimEvent}' was not sent: its value comes from {varName} ({units}) and MSFS is not connected.");
                return false;
            }
            var reader = sc.SimVarReader;

            if (reader.TryGetValue(varName, units, out double raw))
            {
                // The offset is added to the live reading, so a raw 120 with offset -5 resolves to
                // 115.
                var final = raw + spec.SimDataOffset;
                HcLog.Trace(MODULE_ID, $"[AE] SimData resolved from variable: {varName} ({units}) = {raw}, offset={spec.SimDataOffset}, final={final}");
                data = final;
                return true;
            }

            // No value yet — make sure the source variable is being read, then tell
            // the user what is missing instead of silently sending a zero.
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            // A subscribe is requested at most once every two seconds per key, since
            // Stopwatch.Frequency is the tick count for one second. A missing entry reads as 0, so
            // the first miss always subscribes.
            var last = _simDataSubscribeTicks.GetOrAdd(key, 0L);
            if (last == 0L || now - last > System.Diagnostics.Stopwatch.Frequency * 2L)
            {
                _simDataSubscribeTicks[key] = now;
                // The subscribe runs in the background and is not awaited, and this call still
                // returns false, so the current press is skipped even if the value arrives soon
                // after.
                Task.Run(async () =>
                {
                    try { await reader.SubscribeAsync(varName, units).ConfigureAwait(false); reader.TriggerImmediateUpdate(); }
                    catch (Exception ex)
                    {
                        _logger?.LogWarning(MODULE_ID, "ACTEX-W541",
                            $"Could not subscribe {varName} ({units}): {ex.Message}");
                    }
                });
            }
            // The skip is reported on every miss, not only when a new subscribe was started.
            LogDcsSkip(key, "ACTEX-W520",
                $"'{spec.SimEvent}' was not sent: its value comes from {varName} ({units}), which has not arrived from the sim yet. It is subscribed now; press again in a moment.");
            return false;
        }
    }
}
