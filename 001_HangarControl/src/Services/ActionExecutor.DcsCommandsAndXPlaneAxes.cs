/*
 * Routes action bindings to simulator and system outputs. A DCS command passes the output gate,
 * then the connection check, then a dispatch on its ID prefix (DCS_AXIS:, MPOS:, ICMD:, LOSET_).
 * Any other ID is looked up in the current aircraft's library, and a value is chosen from its knob
 * type and the spec's relative settings. The two X-Plane overloads map a normalized input onto a
 * dataref's 0..1 or centered -1..+1 domain, optionally within a travel sub-range. A launcher
 * starts an executable on a background task, and the sending paths log failures instead of
 * throwing.
 */
using System;
using System.Linq;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.DCS;
using HangarControl.Services.DCS.AircraftLibrary;
using static HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace HangarControl.Services
{
    /// <summary>
    /// Executes action bindings (button actions and input effects).
    /// </summary>
    public static partial class ActionExecutor
    {
        // ─── DCS Command Execution ───────────────────────────────────────────

        /// <summary>
        /// Sends a DCS command by its ID from the aircraft library.
        /// Looks up the command in the currently loaded aircraft's library.
        /// </summary>
        private static void TrySendDcsCommand(string commandId, double? data, ActionSpec? spec = null)
        {
            // The catch below turns any failing lookup or send into an ACTEX-E520 log entry, so
            // the binding caller never sees an exception.
            try
            {
                // An empty or whitespace ID returns without any log entry.
                if (string.IsNullOrWhiteSpace(commandId)) return;

                // GATE: a command must NOT reach DCS when DCS output is not allowed.
                if (!Services.ServiceGate.IsDcsOutputAllowed)
                {
                    // The gate is checked before the connection, so a switched-off gate reports
                    // W530 even when DCS is also disconnected.
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, 
                        $"[AE] DCS not enabled, skipping: {commandId}");
                    LogDcsSkip("cmd-gate", "ACTEX-W530",
                        $"DCS command '{commandId}' was ignored because DCS output is switched off. " +
                        "Either the service is not running (press Start Service), or the active profile's hangar is not set to DCS and HangarControl is not connected to DCS. " +
                        $"Active simulator type is currently '{Services.ServiceGate.ActiveSimulatorType}'.");
                    return;
                }

                // Every path past this point, including the prefixed ones, needs a live
                // connection.
                var dcs = DcsControlService.Instance;
                if (!dcs.IsConnected)
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                        $"[AE] DCS not connected, skipping: {commandId}");
                    LogDcsSkip("cmd-conn", "ACTEX-W531",
                        $"DCS command '{commandId}' was ignored because HangarControl is not connected to DCS. " +
                        "Check the export script is deployed and a mission is running.");
                    return;
                }

                // DCS_AXIS:<channel> — streams a value into an exported axis channel.
                if (commandId.StartsWith("DCS_AXIS:", StringComparison.OrdinalIgnoreCase))
                {
                    var channel = commandId.Substring("DCS_AXIS:".Length);
                    // The prefix is stripped case-insensitively, so "dcs_axis:foo" yields channel
                    // "foo"; with no data the axis is sent 1.
                    var value = data.HasValue ? (float)data.Value : 1f;
                    TrySendDcsAxis(channel, value);
                    return;
                }

                // Multiposition selector: "MPOS:..." is handled by the multiposition sender.
                if (commandId.StartsWith("MPOS:", StringComparison.OrdinalIgnoreCase))
                {
                    // The remainder after "MPOS:" is passed with data unchanged, including null.
                    TrySendDcsMultiposition(commandId.Substring("MPOS:".Length), data);
                    return;
                }

                // iCommand: "ICMD:{iCommand}" sends a DCS iCommand, using the value
                // from the command library when the binding supplies none.
                if (commandId.StartsWith("ICMD:", StringComparison.OrdinalIgnoreCase))
                {
                    var iCmdName = commandId.Substring("ICMD:".Length);
                    // iCmdVal only feeds the log lines; the value actually sent is iPress.
                    var iCmdVal = data.HasValue ? (float)data.Value : 0f;
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, 
                        $"[AE] DCS iCommand: name={iCmdName} val={iCmdVal}");
                    // A zero data value counts as no press value: data 0 gives null, while data
                    // 0.5 gives 0.5.
                    float? iPress = (data.HasValue && data.Value != 0) ? (float)data.Value : (float?)null;
                    // The library fallback runs only when data is absent, so an explicit 0 still
                    // sends null.
                    if (!data.HasValue)
                    {
                        // No data -> use the library press value for this command, if any.
                        var iCurAc = dcs.CurrentAircraft;
                        var iCmd = string.IsNullOrEmpty(iCurAc) ? null
                            : AircraftLibraryService.Instance.GetCommand(iCurAc, commandId);
                        // A library press value of zero or NaN is ignored, leaving iPress null.
                        if (iCmd != null && iCmd.PressValue != 0 && !float.IsNaN(iCmd.PressValue))
                            iPress = iCmd.PressValue;
                    }
                    dcs.SendICommand(iCmdName, iPress);
                    _logger?.LogVerbose(MODULE_ID, "ACTEX-DCS525", $"DCS iCommand sent: name={iCmdName} val={iCmdVal}");
                    return;
                }

                // DCS LoSetCommand button: "LOSET_<n>", resolved through the universal
                // commands, the current aircraft's library, or as a bare command number.
                if (commandId.StartsWith("LOSET_", StringComparison.OrdinalIgnoreCase))
                {
                    // 1) Universal commands
                    var univ = AircraftLibraryService.GetUniversalCommands().FirstOrDefault(
                        c => string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase));
                    // Universal commands are checked before the aircraft library, so a universal
                    // entry wins over an aircraft entry with the same ID.
                    if (univ != null)
                    {
                        // dval is only a display string for the logs; SendLoSetButton receives the
                        // raw nullable data.
                        var dval = data.HasValue ? data.Value.ToString() : "(none)";
                        HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                            $"[AE] DCS LoSetCommand (button/universal): cmd={univ.CommandCode} val={dval}");
                        SendLoSetButton(dcs, univ.CommandCode, data);
                        _logger?.LogVerbose(MODULE_ID, "ACTEX-DCS522",
                            $"DCS LoSetCommand (button) sent: cmd={univ.CommandCode} val={dval}");
                        return;
                    }

                    // 2) Library lookup in the current aircraft.
                    var curAc = dcs.CurrentAircraft;
                    // With no aircraft reported, the library step is skipped and only the
                    // bare-number form can still match.
                    var libCmd = string.IsNullOrEmpty(curAc) ? null
                        : AircraftLibraryService.Instance.GetCommand(curAc, commandId);
                    if (libCmd != null)
                    {
                        // A library entry with device 0 has no device to address, so it goes out
                        // as a LoSet button carrying the raw data.
                        if (libCmd.DeviceId == 0)
                        {
                            // unknown device -> send as LoSet button
                            SendLoSetButton(dcs, libCmd.CommandCode, data);
                            _logger?.LogVerbose(MODULE_ID, "ACTEX-DCS523",
                                $"DCS LoSet (library) sent: {commandId} -> code={libCmd.CommandCode} val={(data.HasValue ? data.Value.ToString() : "(none)")}");
                            return;
                        }
                        // An entry with a real device sends data when present, otherwise the
                        // entry's PressValue.
                        var libVal = data.HasValue ? (float)data.Value : libCmd.PressValue;
                        dcs.SendCommand(libCmd.DeviceId, libCmd.CommandCode, libVal);
                        _logger?.LogVerbose(MODULE_ID, "ACTEX-DCS523",
                            $"DCS LoSet (library) sent: {commandId} -> dev={libCmd.DeviceId} code={libCmd.CommandCode} val={libVal}");
                        return;
                    }

                    // 3) LoSetCommand: the ID is a bare command number
                    if (int.TryParse(commandId.Substring(6), out int code) && code > 0)
                    {
                        var dval = data.HasValue ? data.Value.ToString() : "(none)";
                        HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                            $"[AE] DCS LoSetCommand (button): cmd={code} val={dval}");
                        SendLoSetButton(dcs, code, data);
                        _logger?.LogVerbose(MODULE_ID, "ACTEX-DCS522",
                            $"DCS LoSetCommand (button) sent: cmd={code} val={dval}");
                    }
                    else
                        _logger?.LogWarning(MODULE_ID, "ACTEX-W522", $"Invalid LoSetCommand button ID: {commandId}");
                    return;
                }

                // Resolve the command in the current aircraft's command library.
                var acName = dcs.CurrentAircraft;
                // Only IDs without any recognized prefix reach this point, and they need an
                // aircraft name to be looked up.
                if (string.IsNullOrEmpty(acName))
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                        $"[AE] DCS no aircraft loaded, skipping: {commandId}");
                    LogDcsSkip("cmd-noac", "ACTEX-W532",
                        $"DCS command '{commandId}' was ignored because DCS has not reported an aircraft yet. " +
                        "Normal while sitting in the menus. If it keeps happening inside the cockpit, " +
                        "redeploy the export script from the DCS settings page and restart DCS.");
                    return;
                }

                // A missing command logs W520 and a trace, but no LogDcsSkip entry, unlike the
                // gate, connection and no-aircraft cases.
                var cmd = AircraftLibraryService.Instance.GetCommand(acName, commandId);
                if (cmd == null)
                {
                    _logger?.LogWarning(MODULE_ID, "ACTEX-W520", $"DCS command not found: {commandId} for aircraft {acName}");
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[AE] DCS command not found: {commandId} for {acName}");
                    return;
                }

                float val;
                // Branch order sets precedence: a relative knob uses its own step even when the
                // spec also asks for relative mode.
                if (cmd.IsRelativeKnob())
                {
                    // Relative rotary knob: the command computes its own step.
                    val = cmd.RelativeStep(data.HasValue ? (float)data.Value : (float?)null);
                }
                else if (spec?.DcsRelative == true && IsDcsHeldTurnPair(cmd, acName))
                {
                    // Held-turn rotary command: send the command's press value, signed
                    // by the press value and scaled by |Data| when Data is given.
                    val = data.HasValue && data.Value != 0
                        ? Math.Sign(cmd.PressValue) * (float)Math.Abs(data.Value)
                        : cmd.PressValue;
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                        $"[AE] DCS held turn (Relative ignored): {cmd.DisplayName} dev={cmd.DeviceId} " +
                        $"code={cmd.CommandCode} -> val={val}");
                }
                else if (spec?.DcsRelative == true)
                {
                    // Relative step on an absolute command (default step 0.1).
                    var rel = data ?? 0.1;
                    // With no data the step is 0.1; ApplyDcsRelative gets the step together with
                    // the spec's bounds and wrap flag, and its result is the value sent.
                    val = ApplyDcsRelative(acName, cmd.DeviceId, cmd.CommandCode, rel,
                                           spec.DcsRelativeMin, spec.DcsRelativeMax,
                                           spec.DcsRelativeWrap);
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                        $"[AE] DCS relative: {cmd.DisplayName} dev={cmd.DeviceId} " +
                        $"code={cmd.CommandCode} step={rel} -> val={val}");
                }
                else
                    val = data.HasValue ? (float)data.Value : cmd.PressValue;
                {
                    // The braced block is not part of the preceding else, which covers only the
                    // single assignment, so it runs after all four branches and sends whichever
                    // value they chose.
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[AE] DCS sending: {cmd.DisplayName} dev={cmd.DeviceId} code={cmd.CommandCode} val={val}");
                    dcs.SendCommand(cmd.DeviceId, cmd.CommandCode, val);
                    _logger?.LogVerbose(MODULE_ID, "ACTEX-DCS520",
                        $"DCS command sent: {commandId} -> dev={cmd.DeviceId} code={cmd.CommandCode} val={val}");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with the original ID and not rethrown.
                _logger?.LogError(MODULE_ID, "ACTEX-E520", $"DCS command failed: {commandId}", ex);
            }
        }
#pragma warning restore S3776

        // ─── X-Plane DataRef Execution ───────────────────────────────────────

        /// <summary>
        /// Heuristic for X-Plane "axis dataref" detection: ratio datarefs of the
        /// flight controls (roll/pitch/heading/yaw/elevator/rudder/aileron) need a
        /// CENTERED input domain (-1..+1) instead of the default 0..1.
        /// </summary>
        private static bool IsCenteredXPlaneAxis(string dataRefName)
        {
            // Matching is case-insensitive and by substring anywhere in the name, so
            // "sim/joystick/yoke_pitch_ratio" counts as centered; a null name throws here, and
            // both callers reject blank names first.
            string n = dataRefName.ToLowerInvariant();
            return n.Contains("yoke_roll_ratio") || n.Contains("yoke_pitch_ratio") ||
                   n.Contains("yoke_heading_ratio") || n.Contains("yoke_yaw_ratio") ||
                   n.Contains("aileron_ratio") || n.Contains("elevator_ratio") ||
                   n.Contains("rudder_ratio");
        }

        /// <summary>
        /// Sends an absolute X-Plane axis float directly. Maps the normalized 0..1
        /// binding value to the dataref's range (centered -1..+1 for ratio axes,
        /// 0..1 for the rest).
        /// </summary>
        public static void SendXPlaneAxisValue(string dataRefName, double normalized01)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dataRefName))
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, "[AE] SendXPlaneAxisValue called with EMPTY dataRefName!");
                    return;
                }

                // Extra diagnostics for X-Plane axis sending
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, 
                    $"[AE] SendXPlaneAxisValue ENTRY: dataRef={dataRefName}, value={normalized01:F4}, " +
                    $"IsXPlaneEnabled={ServiceGate.IsXPlaneEnabled}, " +
                    $"SimType={ServiceGate.ActiveSimulatorType}");

                // Unlike the DCS path, only the gate flag is checked here; there is no separate
                // connection test before SendDataRef.
                if (!ServiceGate.IsXPlaneEnabled)
                {
                    _logger?.LogWarning(MODULE_ID, "ACTEX-W552",
                        "X-Plane axis blocked: ServiceGate.IsXPlaneEnabled=false. Check profile simulator type!");
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[AE] ERROR: X-Plane axis BLOCKED - IsXPlaneEnabled=false, SimType={ServiceGate.ActiveSimulatorType}");
                    return;
                }

                // Input is clamped before mapping: 0.75 on a centered axis becomes 0.5, 0 becomes
                // -1, and 1.3 clamps to 1, which stays 1; on other axes 0.75 is sent as 0.75.
                var value = Math.Clamp(normalized01, 0.0, 1.0);
                bool centered = IsCenteredXPlaneAxis(dataRefName);
                var value01 = (float)(centered ? (value * 2.0 - 1.0) : value);

                // The per-call log goes through LogAxisSendThrottled rather than a plain verbose
                // entry.
                LogAxisSendThrottled(dataRefName,
                    $"X-Plane Axis: {dataRefName} = {value01:F4} (centered={centered}, raw={normalized01:F4})");
                XPlane.XPlaneService.SendDataRef(dataRefName, value01);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E552",
                    $"Error sending X-Plane axis value: {dataRefName}", ex);
            }
        }

        /// <summary>
        /// Sends an axis dataref using a physical travel sub-range. The raw normalized
        /// control input maps onto fromPercent..toPercent of the dataref's range.
        /// </summary>
        public static void SendXPlaneAxisValue(string dataRefName, double normalized01, double fromPercent, double toPercent)
        {
            try
            {
                // A blank name returns silently here, while the single-range overload traces it.
                if (string.IsNullOrWhiteSpace(dataRefName)) return;
                if (!ServiceGate.IsXPlaneEnabled)
                {
                    _logger?.LogWarning(MODULE_ID, "ACTEX-W553",
                        "X-Plane axis (ranged) blocked: ServiceGate.IsXPlaneEnabled=false. " +
                        $"SimType={ServiceGate.ActiveSimulatorType}");
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[AE] ERROR: X-Plane ranged axis BLOCKED - IsXPlaneEnabled=false, SimType={ServiceGate.ActiveSimulatorType}");
                    return;
                }

                // Percentages are clamped to 0..100 before becoming fractions, and a reversed
                // range is swapped, so from 80 and to 20 behave like 20..80.
                var fromFrac = Math.Max(0.0, Math.Min(100.0, fromPercent)) / 100.0;
                var toFrac = Math.Max(0.0, Math.Min(100.0, toPercent)) / 100.0;
                if (toFrac < fromFrac) (fromFrac, toFrac) = (toFrac, fromFrac);

                // Map the control input onto the profiled travel fraction.
                var rangedRaw = fromFrac + (toFrac - fromFrac) * Clamp01(normalized01);
                // With the range 20..80 and input 0.25, rangedRaw = 0.2 + 0.6 * 0.25 = 0.35; a
                // centered axis then gets 0.35 * 2 - 1 = -0.3.
                var value01 = (float)(IsCenteredXPlaneAxis(dataRefName) ? (rangedRaw * 2.0 - 1.0) : rangedRaw);

                // The log shows the percentages as given, before clamping or swapping.
                _logger?.LogVerbose(MODULE_ID, "ACTEX-553",
                    $"X-Plane Axis with range: {dataRefName} [{fromPercent}%-{toPercent}%] value={value01:F4}");
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[AE] X-Plane axis stream (ranged): {dataRefName} = {value01:F4}");
                XPlane.XPlaneService.SendDataRef(dataRefName, value01);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E553",
                    $"Error sending ranged X-Plane axis value: {dataRefName}", ex);
            }
        }

#pragma warning disable S3776 // Executable runner
        // ─── Run Executable ──────────────────────────────────────────────────

        private static void TryRunExecutable(ActionSpec spec)
        {
            var path = spec.ExecutablePath;
            // A blank path logs W900 and returns before any task is started.
            if (string.IsNullOrWhiteSpace(path))
            {
                _logger?.LogWarning(MODULE_ID, "ACTEX-W900", "Run Executable action requested but no path specified");
                return;
            }
            // The launch runs on the thread pool, so a slow Process.Start does not block the
            // caller; the task is discarded, and its failures are caught inside it.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // With UseShellExecute set, the path is opened through the shell, an empty
                    // working directory leaves the default in place, and any window style other
                    // than 1, 2 or 3, including 0, maps to Normal.
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = path,
                        Arguments = spec.ExecutableArgs ?? string.Empty,
                        UseShellExecute = true,
                        WorkingDirectory = string.IsNullOrWhiteSpace(spec.ExecutableWorkingDir)
                                            ? ""
                                            : spec.ExecutableWorkingDir,
                        WindowStyle = spec.ExecutableWindowStyle switch
                        {
                            1 => System.Diagnostics.ProcessWindowStyle.Hidden,
                            2 => System.Diagnostics.ProcessWindowStyle.Minimized,
                            3 => System.Diagnostics.ProcessWindowStyle.Maximized,
                            _ => System.Diagnostics.ProcessWindowStyle.Normal,
                        },
                    };
                    // The using disposes only the Process object returned here, which may be null
                    // under shell execution; the started program keeps running.
                    using var _ = System.Diagnostics.Process.Start(startInfo);
                    _logger?.LogVerbose(MODULE_ID, "ACTEX-900", $"Launched executable: {path}");
                }
                catch (Exception ex)
                {
                    _logger?.LogError(MODULE_ID, "ACTEX-E900", $"Failed to launch executable: {path}", ex);
                }
            });
        }
#pragma warning restore S3776
    }
}
