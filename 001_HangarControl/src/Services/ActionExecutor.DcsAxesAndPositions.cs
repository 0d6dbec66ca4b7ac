/*
 * Sends bound actions to X-Plane and DCS from one partial class. X-Plane commands and DataRefs get
 * a sequence number and a timestamp, are traced, and are handed to XPlaneService. DCS axes pass
 * three checks in turn: the output gate, the connection and a loaded aircraft. They are then
 * resolved through the aircraft library, either as LoSetCommand axes or as device axes, with the
 * value rescaled. Multiposition binds are parsed into a list of position values and step through
 * it, keeping the current index per aircraft and command in _dcsMultiPosIndex under
 * _dcsMultiPosLock. Relative knobs keep their last position in _dcsKnobPos under _dcsKnobLock, and
 * ResetDcsRememberedPositions clears both stores.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.DCS.AircraftLibrary;
using HangarControl.Services.XPlane;

namespace HangarControl.Services
{
    /// <summary>
    /// Executes button bound actions
    /// </summary>
    public static partial class ActionExecutor
    {
        /// <summary>
        /// Blank or whitespace names are dropped without logging, and any exception from sending is
        /// logged and swallowed, so a failed send does not reach the caller.
        /// </summary>
        private static void TrySendXPlaneCommand(string commandName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(commandName))
                    return;

                // Interlocked gives each request its own increasing id, even when several threads
                // send at once, and the same id appears in both log lines so they can be matched.
                long reqId = Interlocked.Increment(ref _xplaneCommandReqSeq);
                DateTime sentAtUtc = DateTime.UtcNow;
                // The "O" round-trip format writes the UTC time with fractional seconds and a Z
                // suffix.
                string sentAtIso = sentAtUtc.ToString("O");

                _logger?.LogVerbose(MODULE_ID, "ACTEX-550", $"X-Plane CMD REQ[{reqId}] {sentAtIso} -> {commandName}");

                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[AE] X-Plane CMD REQ[{reqId}] {sentAtIso} -> {commandName}");

                HangarControl.Services.XPlane.XPlaneService.SendCommand(commandName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E550", $"Error sending X-Plane command: {commandName}", ex);
            }
        }

        /// <summary>
        /// Same flow as TrySendXPlaneCommand, but for writing one DataRef value, with its own
        /// request counter.
        /// </summary>
        private static void TrySendXPlaneDataRef(string dataRefName, double? value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dataRefName))
                    return;

                // A null value is sent as 0, and narrowing to float keeps about seven significant
                // digits, so 0.1234567891 goes out as roughly 0.12345679.
                float floatValue = (float)(value ?? 0);
                long reqId = Interlocked.Increment(ref _xplaneDataRefReqSeq);
                DateTime sentAtUtc = DateTime.UtcNow;
                string sentAtIso = sentAtUtc.ToString("O");

                _logger?.LogVerbose(MODULE_ID, "ACTEX-551", $"X-Plane DREF REQ[{reqId}] {sentAtIso} -> {dataRefName} = {floatValue}");

                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID, $"[AE] X-Plane DREF REQ[{reqId}] {sentAtIso} -> {dataRefName} = {floatValue}");

                HangarControl.Services.XPlane.XPlaneService.SendDataRef(dataRefName, floatValue);
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E551", $"Error sending X-Plane DataRef: {dataRefName}", ex);
            }
        }


        // ------------------------------------------------------------------
        // DCS skip diagnostics
        // ------------------------------------------------------------------
        /// <summary>
        /// Logs a warning for a skipped DCS action, but only once per reason in every 30 seconds,
        /// so that repeated presses do not flood the log.
        /// </summary>
        private static void LogDcsSkip(string reasonKey, string code, string message)
        {
            try
            {
                long now = DateTime.UtcNow.Ticks;
                // A stored value of 0 stands for "not logged yet", so the first skip for a reason
                // is always written.
                long lastTicks = _dcsSkipLogTicks.GetOrAdd(reasonKey, 0L);

                // With the last warning at time T, a skip at T+10s is suppressed and one at T+31s
                // is logged again.
                if (lastTicks != 0 && now - lastTicks < TimeSpan.FromSeconds(30).Ticks)
                    return;

                // The time is recorded before logging, so a logger that throws still starts the 30
                // second quiet period.
                _dcsSkipLogTicks[reasonKey] = now;
                _logger?.LogWarning(MODULE_ID, code, message);
            }
            catch
            {
                // Logging must never be able to break action execution
            }
        }

        /// <summary>
        /// Sends a button as a LoSetCommand with the given value; without a value the code is sent
        /// as an I command instead.
        /// </summary>
        private static void SendLoSetButton(DcsControlService dcs, int code, double? data = null)
        {
            if (data.HasValue)
            {
                dcs.SendLoSetCommand(code, (float)data.Value);
                return;
            }

            // The invariant culture keeps the number free of locale-specific formatting.
            dcs.SendICommand(code.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Sends a DCS continuous axis command. Axis values come in as 0..1; LoSetCommand axes and
        /// axes that send the full stick range are converted to -1..1.
        /// </summary>
        private static void TrySendDcsAxis(string axisId, float value)
        {
            // Every failure path returns early after a trace, and exceptions are logged as
            // ACTEX-E530 instead of being thrown.
            try
            {
                if (string.IsNullOrWhiteSpace(axisId))
                    return;

                // The gate is checked before the connection, so a disabled service is reported
                // with its own reason key and throttled separately from a lost connection.
                if (!ServiceGate.IsDcsOutputAllowed)
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                        $"[AE] DCS not enabled, skipping axis: {axisId}");
                    LogDcsSkip("axis-gate", "ACTEX-W530",
                        $"DCS axis '{axisId}' was ignored because DCS output is switched off. Either the service is not running (press Start Service), or the active profile's hangar is not set to DCS and HangarControl is not connected to DCS. Active simulator type is currently '{ServiceGate.ActiveSimulatorType}'.");
                    return;
                }

                var dcs = DcsControlService.Instance;
                if (!dcs.IsConnected)
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                        $"[AE] DCS not connected, skipping axis: {axisId}");
                    LogDcsSkip("axis-conn", "ACTEX-W531",
                        $"DCS axis '{axisId}' was ignored because HangarControl is not connected to DCS. Check the export script is deployed and a mission is running.");
                    return;
                }

                // LOSET_ axes do not need a loaded aircraft for a name-based resolution; only the
                // library fallback below uses the current aircraft.
                if (axisId.StartsWith("LOSET_", StringComparison.OrdinalIgnoreCase))
                {
                    // The return value is not used; a resolved command number above zero is what
                    // selects this branch.
                    AircraftLibraryService.TryResolveLoSetAxisCommand(axisId, out int loSetCommand);
                    if (loSetCommand > 0)
                    {
                        // Maps 0..1 onto -1..1: 0 gives -1, 0.5 gives 0, and 1 gives 1.
                        float loSetValue = value * 2f - 1f;
                        dcs.SendLoSetCommand(loSetCommand, loSetValue);
                        if (_logger != null)
                        {
                            _logger.LogVerbose(MODULE_ID, "ACTEX-DCS535",
                                $"DCS LoSetCommand sent: cmd={loSetCommand} val={loSetValue:F4}");
                        }
                    }
                    else
                    {
                        var aircraft = dcs.CurrentAircraft;
                        var libraryAxis = string.IsNullOrEmpty(aircraft) ? null
                            : AircraftLibraryService.Instance.GetAxis(aircraft, axisId);
                        // A library axis with device 0 and a positive command code is treated as a
                        // LoSetCommand axis; any other match is reported as an invalid ID.
                        if (libraryAxis != null && libraryAxis.DeviceId == 0 && libraryAxis.CommandCode > 0)
                        {
                            float loSetValue = value * 2f - 1f;
                            dcs.SendLoSetCommand(libraryAxis.CommandCode, loSetValue);
                            if (_logger != null)
                            {
                                _logger.LogVerbose(MODULE_ID, "ACTEX-DCS536",
                                    $"DCS LoSetCommand sent from library: {axisId} -> cmd={libraryAxis.CommandCode} val={loSetValue:F4}");
                            }
                        }
                        else if (_logger != null)
                        {
                            _logger.LogWarning(MODULE_ID, "ACTEX-W535",
                                $"Invalid LoSetCommand axis ID: {axisId}");
                        }
                    }
                    // The LOSET_ path always ends here, whether or not anything was sent.
                    return;
                }

                var currentAircraft = dcs.CurrentAircraft;
                if (string.IsNullOrEmpty(currentAircraft))
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                        $"[AE] DCS no aircraft loaded, skipping axis: {axisId}");
                    LogDcsSkip("axis-noac", "ACTEX-W532",
                        $"DCS axis '{axisId}' was ignored because DCS has not reported an aircraft yet. Normal while sitting in the menus. If it keeps happening inside the cockpit, redeploy the export script from the DCS settings page and restart DCS.");
                    return;
                }

                // Look up axis
                var axis = AircraftLibraryService.Instance.GetAxis(currentAircraft, axisId);
                if (axis == null)
                {
                    _logger?.LogWarning(MODULE_ID, "ACTEX-W530",
                        $"DCS axis not found: {axisId} for aircraft {currentAircraft}");
                    HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                        $"[AE] DCS axis not found: {axisId} for {currentAircraft}");
                    return;
                }

                // Inverting a 0..1 value is 1 - value. Axes that send the full stick range are
                // converted to -1..1.
                float outputValue = axis.Inverted ? 1f - value : value;
                if (axis.SendsFullStickRange)
                    outputValue = outputValue * 2f - 1f;

                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                    $"[AE] DCS axis sending: {axis.DisplayName} dev={axis.DeviceId} code={axis.CommandCode} val={outputValue}");

                dcs.SendAxis(axis.DeviceId, axis.CommandCode, outputValue);

                if (_logger != null)
                {
                    _logger.LogVerbose(MODULE_ID, "ACTEX-DCS530",
                        $"DCS axis sent: {axisId} -> dev={axis.DeviceId} code={axis.CommandCode} val={outputValue}");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(MODULE_ID, "ACTEX-E530",
                    $"DCS axis failed: {axisId}", ex);
            }
        }

        /// <summary>Numeric position values of a library command, or null when there are fewer than two or any is not a number.</summary>
        public static double[]? TryGetNumericLibraryPositions(DcsCommand? cmd)
        {
            // Parsing uses the invariant culture, so "0.5" reads the same on any locale, and a
            // single non-numeric entry makes the whole result null.
            var p = cmd?.Positions;
            if (p == null || p.Count < 2)
                return null;
            var a = new double[p.Count];
            for (int i = 0; i < a.Length; i++)
            {
                if (!double.TryParse(p[i], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out a[i]))
                    return null;
            }

            return a;
        }

        /// <summary>count evenly spaced 0..1 steps, inclusive of both ends.</summary>
        private static double[] BuildDcsEvenPositions(int count)
        {
            // The caller must pass at least 2; for example, 5 gives 0, 0.25, 0.5, 0.75 and 1.
            var values = new double[count];
            for (int i = 0; i < count; i++)
                values[i] = (double)i / (count - 1);
            return values;
        }

        /// <summary>cmdId[:count|:CSV][:W][:Sn] - numeric multiposition; W wraps, Sn sets the start index.</summary>
        private static bool TryParseDcsMultiposition(string payload, out string commandId, out double[] values, out bool wrap, out int startIndex)
        {
            // All outputs are set first, so each false return leaves defined defaults.
            commandId = "";
            values = Array.Empty<double>();
            wrap = false;
            startIndex = 0;

            // For example, "AP_MODE:5:W:S2" gives command AP_MODE, a count of 5, wrapping, and
            // start index 2.
            var parts = payload.Split(':');
            if (parts.Length == 0)
                return false;
            commandId = parts[0].Trim();
            if (string.IsNullOrWhiteSpace(commandId))
                return false;

            string? anchoring = null;
            // The first token that is neither W nor S followed by an integer becomes the anchoring
            // token, and later ones are ignored; "Sx" with no number is also taken as an anchoring
            // token.
            for (int i = 1; i < parts.Length; i++)
            {
                string t = parts[i].Trim();
                if (t.Length == 0)
                    continue;
                if (string.Equals(t, "W", StringComparison.OrdinalIgnoreCase))
                    wrap = true;
                else if ((t[0] == 'S' || t[0] == 's') && t.Length > 1 &&
                         int.TryParse(t.Substring(1), System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out int si))
                    startIndex = si;
                else if (anchoring == null)
                    anchoring = t;
            }
            // With no count or list, the positions come from the library entry for the current
            // aircraft: its own values if all are numeric, otherwise evenly spaced values of the
            // same count.
            if (string.IsNullOrEmpty(anchoring))
            {
                var acLib = DcsControlService.Instance.CurrentAircraft;
                if (string.IsNullOrEmpty(acLib))
                    return false;
                var libraryCommand = AircraftLibraryService.Instance.GetCommand(acLib, commandId);
                int libraryPositions = libraryCommand?.Positions?.Count ?? 0;
                if (libraryPositions < 2)
                    return false;

                values = TryGetNumericLibraryPositions(libraryCommand) ?? BuildDcsEvenPositions(libraryPositions);
                return true;
            }

            // A token without commas that parses as an integer is a count, so "3" gives 0, 0.5 and
            // 1; "0.5" fails this test and is read as a one-item list, which is rejected below.
            if (anchoring.IndexOf(',') < 0 &&
                int.TryParse(anchoring, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int count))
            {
                if (count < 2)
                    return false;
                values = BuildDcsEvenPositions(count);
                return true;
            }

            // The list keeps its written order and is not sorted, so "1,0,0.5" steps through 1, 0,
            // 0.5.
            var split = anchoring.Split(',');
            var list = new List<double>(split.Length);
            foreach (var s in split)
            {
                if (!double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v))
                    return false;
                list.Add(v);
            }

            if (list.Count < 2)
                return false;
            values = list.ToArray();
            return true;
        }

        /// <summary>Press steps through positions; at the end it wraps (if W) or stays at the end. Position is kept per aircraft and command.</summary>
        private static void TrySendDcsMultiposition(string payload, double? data)
        {
            // The spec must parse before any aircraft or connection check, so a malformed spec is
            // reported even without DCS running.
            if (!TryParseDcsMultiposition(payload, out string commandId, out double[] values, out bool wrap, out int startIndex))
            {
                _logger?.LogWarning(MODULE_ID, "ACTEX-W526",
                    $"DCS multiposition spec not usable: MPOS:{payload}");
                return;
            }

            var dcs = DcsControlService.Instance;
            var aircraft = dcs.CurrentAircraft;
            if (string.IsNullOrEmpty(aircraft))
            {
                HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                    $"[AE] DCS no aircraft loaded, skipping MPOS: {commandId}");
                return;
            }

            var cmd = AircraftLibraryService.Instance.GetCommand(aircraft, commandId);
            if (cmd == null)
            {
                _logger?.LogWarning(MODULE_ID, "ACTEX-W527",
                    $"DCS multiposition command not found: {commandId} for aircraft {aircraft}");
                return;
            }

            // with data, its sign is the step (so the same bind can also go back),
            // without it one press is one position up
            int step = data.HasValue ? Math.Sign(data.Value) : 1;
            if (step == 0)
                step = 1;
            int last = values.Length - 1;
            // An out-of-range start index is clamped; S9 with three values becomes index 2.
            if (startIndex < 0)
                startIndex = 0;
            if (startIndex > last)
                startIndex = last;
            // The count is part of the key, so two binds for the same command with different
            // position counts keep separate positions.
            string posKey = $"{aircraft}|{commandId}|{values.Length}";
            // The whole read-modify-write is one atomic step, so two presses handled at the
            // same moment cannot both read the same position.
            int from;
            int index;
            lock (_dcsMultiPosLock)
            {
                // startIndex is used only when the key is first seen; the first press moves away
                // from it, so with three values and no S the first press sends index 1, value 0.5.
                from = _dcsMultiPosIndex.GetOrAdd(posKey, startIndex);
                int next = from + step;
                // Without wrapping, a press past the end stays on the last position and sends it
                // again; with W, stepping past the last gives 0 and stepping below 0 gives the
                // last.
                if (next > last)
                    next = wrap ? 0 : last;
                else if (next < 0)
                    next = wrap ? last : 0;
                _dcsMultiPosIndex[posKey] = next;
                index = next;
            }

            // The value comes from the parsed spec, while the device and code always come from the
            // library command.
            float outVal = (float)values[index];
            HangarControl.Diagnostics.Services.HcLog.Trace(MODULE_ID,
                $"[AE] DCS MPOS: {commandId} pos {from}->{index}/{last} dev={cmd.DeviceId} code={cmd.CommandCode} val={outVal}");
            dcs.SendCommand(cmd.DeviceId, cmd.CommandCode, outVal);

            if (_logger != null)
            {
                _logger.LogVerbose(MODULE_ID, "ACTEX-DCS526",
                    $"DCS multiposition sent: {commandId} pos {from}->{index} of {last} val={outVal}");
            }
        }

        /// <summary>Clears the remembered multiposition and knob positions.</summary>
        public static void ResetDcsRememberedPositions()
        {
            // Each store is cleared under its own lock, matching the locks used when it is
            // written; _dcsHeldPairCache is left as it is.
            lock (_dcsMultiPosLock)
                _dcsMultiPosIndex.Clear();
            lock (_dcsKnobLock)
                _dcsKnobPos.Clear();
        }

        /// <summary>
        /// True when the command (not a relative knob, press value ±1) has a counterpart on the same
        /// device and code with the opposite press value.
        /// </summary>
        internal static bool IsDcsHeldTurnPair(DcsCommand command, string aircraft)
        {
            // A null command or one marked as a relative knob is never considered a held turn
            // pair.
            if (command == null || command.IsRelativeKnob())
                return false;

            // Only press values of magnitude 1 qualify, allowing for float rounding, so 1 and -1
            // pass but 0.5 does not.
            if (Math.Abs(Math.Abs(command.PressValue) - 1f) > 0.0001f)
                return false;

            // The answer is cached per aircraft and command id, including a false answer for an
            // aircraft the library does not know.
            string cacheKey = aircraft + "|" + command.Id;
            return _dcsHeldPairCache.GetOrAdd(cacheKey, _ =>
            {
                var ac = AircraftLibraryService.Instance.GetAircraft(aircraft);
                if (ac == null)
                    return false;

                // A counterpart is a different command on the same device and code whose press
                // value cancels this one, such as +1 paired with -1.
                return ac.Commands.Any(c =>
                    !ReferenceEquals(c, command)
                    && c.DeviceId == command.DeviceId
                    && c.CommandCode == command.CommandCode
                    && !c.IsRelativeKnob()
                    && Math.Abs(c.PressValue + command.PressValue) < 0.0001f);
            });
        }

        /// <summary>True when the bind uses DCS relative mode.</summary>
        public static bool UsesDcsRelative(ButtonBindingStore.ActionSpec? spec)
        {
            // Without a spec or the DcsRelative flag, relative mode is off.
            if (spec == null || !spec.DcsRelative)
                return false;

            // Only DcsCommand binds can be held turn pairs; other kinds keep the flag.
            if (spec.Kind != ButtonBindingStore.ActionKind.DcsCommand)
                return true;

            var simEvent = spec.SimEvent;
            if (string.IsNullOrWhiteSpace(simEvent))
                return true;

            try
            {
                var aircraft = DcsControlService.Instance.CurrentAircraft;
                if (string.IsNullOrEmpty(aircraft))
                    return true;

                var cmd = AircraftLibraryService.Instance.GetCommand(aircraft, simEvent);
                // Relative mode stays on unless the command resolves and forms a held turn pair;
                // an unknown command keeps the flag.
                return cmd == null || !IsDcsHeldTurnPair(cmd, aircraft);
            }
            catch
            {
                // Any lookup failure falls back to keeping relative mode on.
                return true;
            }
        }

        /// <summary>Works out the new knob position from the last remembered one and remembers it.</summary>
        private static float ApplyDcsRelative(string aircraft, int deviceId, int commandCode,
                                              double step, double min, double max, bool wrap)
        {
            // The whole read, step and store happens under one lock, so concurrent turns of the
            // same knob each build on the previous result.
            lock (_dcsKnobLock)
            {
                // Switching aircraft drops every remembered knob position, so knobs on the new
                // aircraft start again from their minimum.
                if (!string.Equals(_dcsKnobAircraft, aircraft, StringComparison.Ordinal))
                {
                    _dcsKnobPos.Clear();
                    _dcsKnobAircraft = aircraft;
                }

                // no usable range: fall back to 0..1
                if (max <= min)
                {
                    min = 0.0;
                    max = 1.0;
                }

                string key = $"{aircraft}|{deviceId}|{commandCode}";
                // A knob with no stored position is assumed to be at min, so the first step is
                // taken from there.
                double current = _dcsKnobPos.TryGetValue(key, out var known) ? known : min;
                double next = current + step;
                if (wrap)
                {
                    double span = max - min;
                    // The double % keeps the sign of the dividend, so adding span and taking %
                    // again brings negatives into range: with 0..1, 0.9 + 0.2 gives about 0.1, and
                    // 0 - 0.1 gives 0.9; exactly max maps to min.
                    next = min + (((next - min) % span) + span) % span;
                }
                else
                {
                    // Without wrapping the value is clamped, so 0.9 + 0.2 in 0..1 stops at 1.0.
                    if (next < min) next = min;
                    if (next > max) next = max;
                }

                // The unrounded double is stored, so repeated steps do not pick up float rounding
                // from the returned value.
                _dcsKnobPos[key] = next;
                return (float)next;
            }
        }
    }
}
