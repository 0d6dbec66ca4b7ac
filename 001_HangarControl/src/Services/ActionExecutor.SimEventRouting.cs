/*
 * Takes an event name and optional numeric data, cleans the name, and dispatches it to exactly one
 * sender chosen by prefix. The branches are checked in this order: RPN code, legacy names carrying
 * |MODE=, HC: composed actions, B:, LVAR:/AVAR:/BVAR:, L:, H:, A:, then X-Plane or SimConnect for
 * plain names. The first branch that matches returns, so moving a branch changes which sender a
 * name reaches. Bridge sends are started without being awaited, and their continuations only log
 * the outcome. Every exception raised while dispatching is caught and logged, and none reaches the
 * caller. The branches share the static _logger, the s_simFallback sender and the ServiceGate
 * flags.
 */
using System;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.XPlane;

namespace HangarControl.Services
{
    public static partial class ActionExecutor
    {
        /// <summary>
        /// Returns nothing and gives the caller no success signal, because asynchronous sends
        /// finish after it returns. The only feedback is the log entries written here or in the
        /// continuations.
        /// </summary>
        private static void TrySendSimEvent(string eventName, double? data)
        {
            try
            {
                // A null name compares as null == false, which is false, so nothing is logged and
                // the blank check below returns. Names starting with AXIS_ are never logged
                // verbosely.
                if (eventName?.StartsWith("AXIS_", StringComparison.OrdinalIgnoreCase) == false)
                {
                    // Logs the raw name as received, before artifact stripping and prefix
                    // normalization.
                    _logger?.LogVerbose(MODULE_ID, "ACTEX-500", $"SimEvent: {eventName} data={data}");
                }

                if (string.IsNullOrWhiteSpace(eventName))
                    return;

                // ------------------------------------------------------------
                // CLEAN NAME
                // ------------------------------------------------------------
                var cleanName = SimEventText.StripEditorArtifacts(eventName);
                // If stripping leaves nothing, no sender is tried.
                if (cleanName.Length == 0)
                    return;

                // Runs before the K: strip, so that check sees the normalized name.
                cleanName = NormalizeRedundantVarPrefix(cleanName);

                // Accept K:-prefixed encoded actions from third-party apps,
                // but manual HangarControl events remain prefix-free.
                cleanName = cleanName.StartsWith("K:", StringComparison.OrdinalIgnoreCase)
                    ? cleanName.Substring(2)
                    : cleanName;

                // ------------------------------------------------------------
                // RPN CALCULATOR ({ ... } full-precision numeric evaluation)
                // ------------------------------------------------------------
                if (SimEventText.TryStripRpnPrefix(cleanName, out var rpnCode))
                {
                    // A prefix with an empty body sends nothing.
                    if (rpnCode.Length == 0)
                        return;

                    // Passes the whole cleanName, not just rpnCode, to the bridge along with 1500.
                    // The discarded task lets the method return at once, and the bool result is
                    // inspected only inside the continuation.
                    _ = BridgeService.ExecuteRpnAsync(cleanName, 1500).ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            // A faulted task and a false result get separate codes, W520 and W521,
                            // so logs show whether the call threw or was refused.
                            _logger?.LogWarning(MODULE_ID, "ACTEX-W520",
                                $"RPN failed: {rpnCode} - {t.Exception?.GetBaseException().Message}");
                        }
                        else if (t.IsCompletedSuccessfully && !t.Result)
                        {
                            _logger?.LogWarning(MODULE_ID, "ACTEX-W521",
                                $"RPN not delivered (bridge not ready or rejected): {rpnCode}");
                        }
                    });
                    // Any data value is ignored on this path.
                    return;
                }

                // The trace is skipped only when data is present and the name ends in _SET. For
                // example, "THROTTLE_SET" with data 5 is not traced, while the same name with null
                // data is.
                if (!data.HasValue || !cleanName.EndsWith("_SET", StringComparison.OrdinalIgnoreCase))
                {
                    HcLog.Trace(MODULE_ID, $"[VOICE-DBG] AE.TrySendSimEvent event={cleanName} data={data?.ToString() ?? "null"} simConnected={SimConnectService.Instance.IsConnected} bridgeReady={BridgeService.IsReady} thread={Environment.CurrentManagedThreadId}");
                }

                // ------------------------------------------------------------
                // Default brake variable SET actions are step actions into the sim's
                // normalized brake state in 16,383ths.
                // ------------------------------------------------------------
                var uppercaseEventName = cleanName.ToUpperInvariant();
                // The comparison uses the invariant upper-case copy, so "brakes_left" matches too.
                // The default applies only when no data was supplied, so an explicit 0 stays 0.
                if ((uppercaseEventName == "BRAKES" ||
                     uppercaseEventName == "BRAKES_APPLY" ||
                     uppercaseEventName == "BRAKES_LEFT" ||
                     uppercaseEventName == "BRAKES_LEFT_SET" ||
                     uppercaseEventName == "BRAKES_RIGHT" ||
                     uppercaseEventName == "BRAKES_RIGHT_SET") &&
                    data == null)
                {
                    // This binary literal equals 16383, the top of the 16,383ths range, so a bare
                    // brake event applies the full value.
                    data = 0b0011111111111111;
                }

                // ------------------------------------------------------------
                // LEGACY ENCODED-ACTION DETECTION & ROUTING
                //
                // Defensive path for pre-existing mappings saved on disk that still
                // carry the embedded |MODE= marker. Routes directly to the encoded
                // dispatcher. This branch runs BEFORE any custom "HC:" / plain-sim
                // branching.
                // ------------------------------------------------------------
                if (cleanName.IndexOf("|MODE=", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    !cleanName.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) &&
                    !cleanName.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) &&
                    !cleanName.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase))
                {
                    // Re-append the appropriate var prefix so SimConnectService.SendEvent can
                    // re-parse and route the |MODE= token.
                    string? encodedType = null;
                    // Applies only to names that contain |MODE= and lack the long prefixes. Maps
                    // the short prefix to its long form.
                    if (cleanName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                        encodedType = "LVAR:";
                    else if (cleanName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                        encodedType = "AVAR:";
                    else if (cleanName.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                        encodedType = "BVAR:";

                    // A |MODE= name with none of L:, A: or B: is not handled here and falls
                    // through to the later branches with the marker still in it.
                    if (encodedType != null)
                    {
                        try
                        {
                            // The long prefix is prepended without removing the short one. For
                            // example, "L:FOO|MODE=TRIGGER_PRESS" becomes
                            // "LVAR:L:FOO|MODE=TRIGGER_PRESS".
                            var reconstructedEvent = encodedType + cleanName;
                            HcLog.Trace(MODULE_ID, $"[AE] Legacy encoded action detected: {cleanName} -> {reconstructedEvent}");
                            // The cast truncates toward zero, so 0.9 sends 0 and -1.7 sends -1.
                            // This differs from the rounding used for plain SimConnect events
                            // below.
                            SimConnectService.SendEvent(reconstructedEvent, (int)(data ?? 0));
                            return;
                        }
                        catch (Exception ex)
                        {
                            _logger?.LogError(MODULE_ID, "ACTEX-E508",
                                $"Legacy encoded action failed: {cleanName}", ex);
                            return;
                        }
                    }
                }

                // ------------------------------------------------------------
                // HANGARCONTROL COMPOSED ACTION — the "HC:" marker.
                // Strip the "HC:" prefix and run the payload as the composed
                // action. This runs BEFORE every other prefix branch below.
                // ------------------------------------------------------------
                if (cleanName.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the text after "HC:" is passed, so "HC:X" runs "X". The data value is
                    // not forwarded.
                    ExecuteHcComposedAction(cleanName.Substring(3));
                    return;
                }

                // ------------------------------------------------------------
                // B: VARIABLE HANDLING
                // B: events are sent via the WASM bridge with the prefix stripped.
                // ------------------------------------------------------------
                if (cleanName.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Strips "B:" and trims the rest, so "B: FOO " becomes "FOO".
                        var bName = cleanName.Substring(2).Trim();

                        // Parameterized events carry their values in the event name.
                        if (bName.Contains("|"))
                        {
                            // Names containing '|' always send 1.0, whatever data holds.
                            HcLog.Trace(MODULE_ID, $"[AE] Sending B: parameterized via WASM: {bName}");
                            _ = BridgeService.TriggerBEventWithParamsAsync(bName, 1.0).ContinueWith(t =>
                            {
                                if (t.IsFaulted)
                                {
                                    _logger?.LogWarning(MODULE_ID, "ACTEX-W504",
                                        $"B: parameterized event failed: {bName} - {t.Exception?.GetBaseException().Message}");
                                }
                                else if (t.IsCompletedSuccessfully && !t.Result)
                                {
                                    _logger?.LogWarning(MODULE_ID, "ACTEX-W504",
                                        $"B: parameterized event returned false: {bName}");
                                }
                            }, TaskScheduler.Default);
                            return;
                        }

                        // B: variables that look like axis/throttle values (large numbers,
                        // especially negative) should be routed through SetBVar rather than
                        // as discrete button triggers (e.g. AXIS_LEFT_BRAKE = -16383).
                        // Signed values are mapped from -16383..16383 and unsigned values
                        // from 0..16383 onto a normalized 0.0-1.0 value.
                        if (data != null && Math.Abs(data.Value) > 50)
                        {
                            // Only values with magnitude above 50 reach here. A value of 30 takes
                            // the button path below with 30 as its payload.
                            var axisData = data.Value;
                            // Values with magnitude above 50 count as axis input. Negative input,
                            // and any input for a name whose axis policy ScaleForSimEvent sends
                            // as ±16383, maps -16383..16383 onto 0.0..1.0; other input maps
                            // 0..16383 onto 0.0..1.0. For example, -16383 gives 0.0 and -8192
                            // gives about 0.25; 8192 gives about 0.75 on a signed axis and about
                            // 0.5 on an unsigned one.
                            var axisPolicy = GetAxisPolicyForEvent(cleanName);
                            // The policy lookup uses cleanName with its B: prefix, not the
                            // stripped bName.
                            var payload = axisData < 0 || axisPolicy == AxisPolicy.Centered ||
                                          axisPolicy == AxisPolicy.BrakeToe || axisPolicy == AxisPolicy.CombinedBrake
                                ? (axisData + 16383.0) / 32766.0
                                : axisData / 16383.0;
                            // Clamps input beyond the expected range. For example, 20000 on an
                            // unsigned axis gives 20000 / 16383 ≈ 1.22, which is clamped to 1.0.
                            payload = Math.Clamp(payload, 0.0, 1.0);

                            HcLog.Trace(MODULE_ID, $"[AE] Sending B: axis via WASM: {cleanName} -> {bName} axisData={axisData} payload={payload:F4}");
                            // A false result is only logged. There is no retry and no fallback to
                            // the button path.
                            _ = BridgeService.SetBVarAsync(bName, payload).ContinueWith(t =>
                            {
                                if (t.IsFaulted)
                                {
                                    _logger?.LogWarning(MODULE_ID, "ACTEX-W503",
                                        $"B: axis SetBVar failed: {bName} (original={cleanName}) - {t.Exception?.GetBaseException().Message}");
                                }
                                else if (t.IsCompletedSuccessfully && !t.Result)
                                {
                                    _logger?.LogWarning(MODULE_ID, "ACTEX-W503",
                                        $"B: axis SetBVar returned false: {bName} (original={cleanName})");
                                }
                            }, TaskScheduler.Default);
                        }
                        else
                        {
                            var trigData = data;
                            HcLog.Trace(MODULE_ID, $"[AE] Sending B: button via WASM: {cleanName} -> {bName} with payload={(trigData == null ? "(none)" : trigData.Value.ToString())}");
                            // A value goes through SendBInputEventWithValueAsync. With no value,
                            // the params trigger receives the null data itself.
                            var sendTask = trigData.HasValue
                                ? SendBInputEventWithValueAsync(bName, trigData.Value)
                                : BridgeService.TriggerBEventWithParamsAsync(bName, trigData);
                            _ = sendTask.ContinueWith(t =>
                            {
                                if (t.IsFaulted)
                                {
                                    // A fault always writes a trace line, and also writes a
                                    // warning when a logger exists.
                                    HcLog.Trace(MODULE_ID, $"[VOICE-DBG] AE.B FAULTED {bName}: {t.Exception?.GetBaseException().Message}");
                                    if (_logger != null)
                                    {
                                        _logger.LogWarning(MODULE_ID, "ACTEX-W503",
                                            $"B: event failed: {bName} (original={cleanName}) - {t.Exception?.GetBaseException().Message}");
                                    }
                                }
                                else if (t.IsCompletedSuccessfully && !t.Result)
                                {
                                    HcLog.Trace(MODULE_ID, $"[VOICE-DBG] AE.B returned FALSE {bName} (bridge closed, timed out, or sim said ERROR)");
                                    if (_logger != null)
                                    {
                                        _logger.LogWarning(MODULE_ID, "ACTEX-W503",
                                            $"B: event returned false: {bName} (original={cleanName})");
                                    }
                                }
                                else
                                {
                                    // Both trace lines are written only when the task completed
                                    // successfully with a true result.
                                    HcLog.Trace(MODULE_ID, $"[VOICE-DBG] AE.B ACKED {bName}");
                                    HcLog.Trace(MODULE_ID, $"[AE] B: button sent successfully: {bName}");
                                }
                            }, TaskScheduler.Default);
                        }
                        // Returns as soon as the send is scheduled. The outcome is known only to
                        // the continuation.
                        return;
                    }
                    catch (Exception bEx)
                    {
                        // Catches exceptions thrown while starting a send. Faults inside the tasks
                        // are handled by the continuations instead.
                        _logger?.LogError(MODULE_ID, "ACTEX-E503",
                            $"B: event send failed: {cleanName}", bEx);
                        HcLog.Trace(MODULE_ID, $"[AE] B: event send failed: {cleanName} - {bEx.Message}");
                        return;
                    }
                }

                // ------------------------------------------------------------
                // LVAR / AVAR / BVAR ENCODED ACTIONS (including MODE fallthrough)
                // These arrive here with full name (e.g. "LVAR:NAME|MODE=TRIGGER_PRESS")
                // and MUST be routed through SimConnectService.SendEvent, which holds
                // the |MODE= parser.
                // ------------------------------------------------------------
                if (cleanName.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) ||
                    cleanName.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) ||
                    cleanName.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        HcLog.Trace(MODULE_ID, $"[AE] Routing encoded LVar/AVar/BVar action via SimConnect dispatcher: {cleanName}");
                        // The full prefixed name goes to SendEvent with data truncated to an int,
                        // and null becomes 0.
                        SimConnectService.SendEvent(cleanName, (int)(data ?? 0));
                        return;
                    }
                    catch (Exception lvEx)
                    {
                        _logger?.LogError(MODULE_ID, "ACTEX-E506",
                            $"Encoded LVar/AVar/BVar action failed: {cleanName}", lvEx);
                        return;
                    }
                }

                // ------------------------------------------------------------
                // L: VARIABLE HANDLING
                // L: variables are set via the bridge; the data is the value to
                // assign. They are always fire-and-forget (no chain continuation).
                // This branch runs BEFORE the sim-availability checks below.
                // ------------------------------------------------------------
                if (cleanName.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        HcLog.Trace(MODULE_ID, $"[AE] Routing L: prefix to bridge: {cleanName} data={data}");
                        // Unlike the B: and H: branches, the "L:" prefix is kept in the name
                        // passed on. Null data is sent as 0 and is not rounded.
                        BridgeService.SetFireAndForget(cleanName, data ?? 0);
                        return;
                    }
                    catch (Exception lEx)
                    {
                        _logger?.LogError(MODULE_ID, "ACTEX-E507",
                            $"L: prefix bridge send failed: {cleanName}", lEx);
                        return;
                    }
                }

                // ------------------------------------------------------------
                // H: EVENT HANDLING
                // H: events (e.g. H:A320_Neo_CDU_6_BTN_TopRow_2) are hidden UI
                // interactions sent via the WASM bridge. They carry a single data
                // word (default 1) and are fire-and-forget.
                // ------------------------------------------------------------
                if (cleanName.StartsWith("H:", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The prefix is stripped and the name trimmed. Null data becomes 1, but an
                        // explicit 0 is sent as 0.
                        var hName = cleanName.Substring(2).Trim();

                        HcLog.Trace(MODULE_ID, $"[AE] Sending H: event via WASM bridge: {hName}");
                        _ = BridgeService.TriggerHAsync(hName, data ?? 1).ContinueWith(t =>
                        {
                            if (t.IsFaulted)
                            {
                                _logger?.LogWarning(MODULE_ID, "ACTEX-W505",
                                    $"H: event failed: {hName} - {t.Exception?.GetBaseException().Message}");
                            }
                            else if (t.IsCompletedSuccessfully && !t.Result)
                            {
                                _logger?.LogWarning(MODULE_ID, "ACTEX-W505",
                                    $"H: event returned false: {hName}");
                            }
                            else
                            {
                                HcLog.Trace(MODULE_ID, $"[AE] H: event sent successfully: {hName}");
                            }
                        }, TaskScheduler.Default);
                        // Returns before the task completes, so success is only traced later by
                        // the continuation.
                        return;
                    }
                    catch (Exception hEx)
                    {
                        _logger?.LogError(MODULE_ID, "ACTEX-E505",
                            $"H: event send failed: {cleanName}", hEx);
                        HcLog.Trace(MODULE_ID, $"[AE] H: event send failed: {cleanName} - {hEx.Message}");
                        return;
                    }
                }

                // ------------------------------------------------------------
                // A: SIMVAR WRITE HANDLING (bypasses CalcExec / bridge)
                // A: events are written through the SimConnect service's SimVar
                // writer rather than the WASM bridge.
                // ------------------------------------------------------------
                if (cleanName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Null data writes 0.
                        var avarName = cleanName.Substring(2).Trim();
                        var avarData = data ?? 0;

                        HcLog.Trace(MODULE_ID, $"[AE] Routing A: prefix to SimVar write: {avarName} = {avarData}");

                        var svc = SimConnectService.Instance;
                        // This branch checks the connection itself instead of ServiceGate, so A:
                        // writes are tried even when the SimConnect gate is off. They are skipped
                        // with a warning when there is no connection or no SimVarReader.
                        if (svc != null && svc.IsConnected && svc.SimVarReader != null)
                        {
                            // The bool result only selects which log entry is written. Nothing is
                            // retried.
                            if (svc.SimVarReader.WriteSimVar(avarName, avarData, null))
                            {
                                if (_logger != null) _logger.LogVerbose(MODULE_ID, "ACTEX-510", $"A: SimVar write success: {avarName} = {avarData}");
                            }
                            else
                            {
                                if (_logger != null) _logger.LogWarning(MODULE_ID, "ACTEX-W510",
                                    $"A: SimVar write failed: {avarName} = {avarData}");
                            }
                        }
                        else
                        {
                            if (_logger != null) _logger.LogWarning(MODULE_ID, "ACTEX-W511",
                                $"A: SimVar write skipped (SimConnect not connected): {avarName}");
                        }
                        return;
                    }
                    catch (Exception avEx)
                    {
                        if (_logger != null) _logger.LogError(MODULE_ID, "ACTEX-E510",
                            $"A: SimVar write error: {cleanName}", avEx);
                        HcLog.Trace(MODULE_ID, $"[AE] A: SimVar write error: {cleanName} - {avEx.Message}");
                        // The exception is swallowed after logging, so the generic sim paths below
                        // are never tried for an A: name.
                        return;
                    }
                }

                // ------------------------------------------------------------
                // X-PLANE CHECK
                // ------------------------------------------------------------
                if (ServiceGate.IsXPlaneEnabled)
                {
                    try
                    {
                        // X-Plane is checked first, so it wins when both simulators are enabled.
                        // Nonzero data is written as a dataref. Null or 0 sends a command instead,
                        // so a value of 0 never reaches SendDataRef.
                        if (data.HasValue && data.Value != 0)
                            XPlaneService.SendDataRef(cleanName, (float)data.Value);
                        else
                            XPlaneService.SendCommand(cleanName);
                        return;
                    }
                    catch (Exception xpEx)
                    {
                        _logger?.LogError(MODULE_ID, "ACTEX-E502",
                            $"X-Plane command send failed: {cleanName}", xpEx);
                        HcLog.Trace(MODULE_ID, "[AE] X-Plane command send failed: " + xpEx.Message);
                        // A failed X-Plane send returns without trying SimConnect.
                        return;
                    }
                }

                // ------------------------------------------------------------
                // SIMCONNECT CHECK (plain events only)
                // ------------------------------------------------------------
                if (ServiceGate.IsSimConnectEnabled)
                {
                    // ---------- ATTEMPT 1: Direct send ----------
                    try
                    {
                        // Rounds away from zero, so 2.5 sends 3 and -2.5 sends -3. Default
                        // banker's rounding would send 2 for 2.5.
                        SimConnectService.SendEvent(cleanName, (int)Math.Round(data ?? 0, MidpointRounding.AwayFromZero));
                        return; // SUCCESS
                    }
                    catch (Exception simEx)
                    {
                        // The failure is logged but not returned, so control continues to the
                        // fallback sender.
                        _logger?.LogError(MODULE_ID, "ACTEX-E500",
                            $"Direct SimConnect send failed: {cleanName}", simEx);
                        HcLog.Trace(MODULE_ID, "[AE] Direct SimConnect send failed: " + simEx.Message);
                    }

                    // ---------- ATTEMPT 2: Last resort only — sender captured at executor setup ----------
                    var fallback = s_simFallback;

                    // The shared static is resolved lazily, and only when the direct send threw
                    // and no fallback is cached yet.
                    if (fallback == null)
                    {
                        ResolveSimSenderFallback();
                        fallback = s_simFallback;
                    }

                    if (fallback != null)
                    {
                        // Receives the same rounded value as the direct attempt. An exception from
                        // it is caught by the outer handler as E501.
                        fallback.Invoke(cleanName, (int)Math.Round(data ?? 0, MidpointRounding.AwayFromZero));
                    }
                    else
                    {
                        if (_logger != null)
                            _logger.LogWarning(MODULE_ID, "ACTEX-W501",
                                $"No SimConnect sender available: {cleanName}");
                        HcLog.Trace(MODULE_ID, $"[AE] No SimConnect sender available for: {cleanName}");
                    }

                    // Returns whether or not a sender was found, so plain events never reach the
                    // final log line when SimConnect is enabled.
                    return;
                }

                // ------------------------------------------------------------
                // NO SIMULATOR CONNECTED (final branch)
                // ------------------------------------------------------------
                if (_logger != null)
                    _logger.LogVerbose(MODULE_ID, "ACTEX-W500",
                        $"No simulator service enabled for: {cleanName}");
            }
            catch (Exception ex)
            {
                // Logs the original, uncleaned eventName, since cleanName is out of scope here.
                if (_logger != null)
                    _logger.LogError(MODULE_ID, "ACTEX-E501",
                        $"Error in TrySendSimEvent: {eventName}", ex);
            }
        }
    }
}
