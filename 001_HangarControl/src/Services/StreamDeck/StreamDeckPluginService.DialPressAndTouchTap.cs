using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using HangarControl.Services.DCS;
using HangarControl.Services.DCS.AircraftLibrary;
using HangarControl.Services.VJoy;

namespace HangarControl.Services.StreamDeck;

/// <summary>
/// Stream Deck plugin bridge: dial press, touch tap and DCS encoder handling.
/// </summary>
public sealed partial class StreamDeckPluginService : IDisposable
{
    private async Task RotateDcsCommandAsync(string aircraftId, string commandId, float? commandValue, int ticks)
    {
        var dcs = DcsControlService.Instance;
        // The sign of ticks gives the direction and its size the detent count. Zero ticks does
        // nothing.
        if (!dcs.IsConnected || ticks == 0) return;

        // I-commands bypass the aircraft and catalogue lookup, so an empty aircraftId does not
        // block them.
        if (IsICommand(commandId))
        {
            await FireICommandAsync(commandId, commandValue, CapDcsPulses(ticks, commandId));
            return;
        }

        if (string.IsNullOrEmpty(aircraftId) || string.IsNullOrEmpty(commandId)) return;

        // At least 1 here, because zero ticks returned above.
        int iterations = CapDcsPulses(ticks, commandId);
        var libCmd = LookupDcsCommand(aircraftId, commandId, out bool universalCmd);
        // With no catalogue entry the command is handled as momentary.
        string ctrlType = libCmd?.ControlType ?? "momentary";

        // Numeric-position multiposition/toggle knobs use encoder STEP-INDEX mode:
        // track a per-aircraft/command index, move it by the detent count, clamp it
        // to the position range and send that position's value.
        var numericPositions = GetNumericLibraryPositions(libCmd);
        if (numericPositions != null)
        {
            int direction = ticks > 0 ? 1 : -1;
            // The key uses the catalogue entry's Id, not commandId, so step state is shared by
            // whatever resolves to the same catalogue command.
            string stateKey = aircraftId + "|" + libCmd!.Id;
            int newIdx;
            // The read, step and store must happen as one unit, so that two overlapping turns of
            // the same knob cannot both start from the same old index.
            lock (_dcsEncoderStepLock)
            {
                // A missing key yields index 0, so the first turn of a knob always steps from
                // position 0, whatever the cockpit currently shows.
                _dcsEncoderStepIndex.TryGetValue(stateKey, out int cur);
                // Clamps rather than wraps, so turning past either end stays on the end position.
                // With 4 positions, an index of 2 and +3 ticks, 2+3=5 becomes 3. With -5 ticks
                // from index 1, the result is 0.
                newIdx = Math.Max(0, Math.Min(numericPositions.Length - 1, cur + (direction * iterations)));
                _dcsEncoderStepIndex[stateKey] = newIdx;
            }
            // Only the final position is sent, not each position passed on the way.
            dcs.SendCommand(libCmd!.DeviceId!, libCmd.CommandCode!, numericPositions[newIdx]);
            return;
        }

        // Relative-knob aircraft commands: send the command once per detent.
        if (libCmd != null && libCmd.IsRelativeKnob())
        {
            // One send per detent, with a 30 ms gap between sends and none after the last.
            for (int i = 0; i < iterations; i++)
            {
                dcs.SendCommandById(aircraftId, commandId, commandValue);
                if (i < iterations - 1)
                    await Task.Delay(30);
            }
            return;
        }

        // Toggle or multiposition commands without usable numeric positions get one send per turn,
        // however many detents it had.
        if (string.Equals(ctrlType, "toggle", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ctrlType, "multiposition", StringComparison.OrdinalIgnoreCase))
        {
            SendDcsById(aircraftId, commandId, commandValue);
            return;
        }

        // Momentary: send press, hold briefly, release. Repeat for each detent.
        // Release uses the catalogue command's releaseValue, not the per-tick
        // direction value.
        float releaseValue = libCmd?.ReleaseValue ?? 0f;
        for (int i = 0; i < iterations; i++)
        {
            SendDcsById(aircraftId, commandId, commandValue);
            await Task.Delay(50);
            SendDcsRelease(aircraftId, commandId, libCmd, universalCmd, releaseValue);
            if (i < iterations - 1)
                await Task.Delay(30);
        }
    }

    private int CapDcsPulses(int ticks, string commandId)
    {
        int abs = Math.Abs(ticks);
        // The result is the magnitude only; the caller takes the direction from the sign of ticks.
        // The log line is written only when the cap applies.
        if (abs <= MAX_DCS_PULSES_PER_TURN) return abs;

        _log?.LogVerbose(MODULE_ID, "SDPS-DCSCAP",
            $"DCS dial turn of {abs} detents on {commandId} limited to {MAX_DCS_PULSES_PER_TURN} pulses");
        return MAX_DCS_PULSES_PER_TURN;
    }

    private static double[]? ReadNumberArray(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.Array)
            return null;

        var values = new List<double>();
        foreach (var item in element.EnumerateArray())
        {
            // One non-number or non-finite element rejects the whole array. An empty array gives
            // an empty result, not null.
            if (item.ValueKind != JsonValueKind.Number) return null;
            double value = item.GetDouble();
            if (double.IsNaN(value) || double.IsInfinity(value)) return null;
            values.Add(value);
        }

        return values.ToArray();
    }

    // Step-index mode requires every position of a multiposition/toggle command
    // to parse as a number; otherwise null is returned and the caller falls back
    // to the other dispatch paths.
    private static float[]? GetNumericLibraryPositions(HangarControl.Services.DCS.AircraftLibrary.DcsCommand? cmd)
    {
        // A single position leaves nothing to step between, so step-index mode needs at least two.
        if (cmd == null || cmd.Positions == null || cmd.Positions.Count < 2) return null;
        if (!string.Equals(cmd.ControlType, "multiposition", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(cmd.ControlType, "toggle", StringComparison.OrdinalIgnoreCase))
            return null;
        var arr = new float[cmd.Positions.Count];
        for (int i = 0; i < arr.Length; i++)
        {
            // Invariant culture makes "0.5" parse the same under any system locale. A single
            // unparsable position rejects the whole list.
            if (!float.TryParse(cmd.Positions[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out arr[i]))
                return null;
        }
        return arr;
    }

    // True when the dial press runs the press model: a "binding" press, or a plain
    // simconnect press without double-tap, without an encoder press event and without
    // press-triggered branch switching.
    private static bool DialPressRunsPressModel(JsonElement root, string? pressMode, bool doubleTapEnabled)
    {
        if (pressMode == "binding") return true;
        // Any other named mode runs its own dispatch instead of the press model.
        if (!string.IsNullOrEmpty(pressMode) && pressMode != "simconnect") return false;
        if (doubleTapEnabled) return false;                               // DT-CYCLE: double-tap toggles alt layer
        // A blank or whitespace-only event counts as no encoder press event.
        if (!string.IsNullOrWhiteSpace(root.TryGetProperty("encoderPressEvent", out var pe) && pe.ValueKind == JsonValueKind.String ? pe.GetString() : null)) return false;  // SimConnect encoder-remap press
        string? bm = root.TryGetProperty("branchSwitchMode", out var bmEl) && bmEl.ValueKind == JsonValueKind.String ? bmEl.GetString() : null;
        return bm != "press" && bm != "conditions_press";                 // branch dial cycles the branch on press
    }

    private async Task HandleDialPress(string clientId, JsonElement root)
    {
        string context = root.TryGetProperty("context", out var ctx) ? ctx.GetString() ?? "" : "";
        // GetBoolean throws unless the property is a JSON true or false.
        bool doubleTapEnabled = root.TryGetProperty("doubleTapEnabled", out var dtEl) && dtEl.GetBoolean();
        bool pressed = root.TryGetProperty("pressed", out var prEl) && prEl.GetBoolean();
        // An absent pressMode means "simconnect". A JSON null gives null, which the checks below
        // also treat as simconnect.
        string? pressMode = root.TryGetProperty("pressMode", out var pressModeEl) ? pressModeEl.GetString() : "simconnect";

        // Binding dials forward both press and release edges to the binding handler.
        if ((root.TryGetProperty("action", out var actEl) ? actEl.GetString() : null) == "hcbinding" && !string.IsNullOrEmpty(context) &&
            DialPressRunsPressModel(root, pressMode, doubleTapEnabled))
        {
            HandleHcBindingEdge(clientId, root, pressed);
            return;
        }
        // ── Ctrl (second layer) toggle: hold or double-tap to activate ──────────
        if (pressMode == "altmode" && !string.IsNullOrEmpty(context))
        {
            if (pressed)
            {
                // The held flag is set on every press, including the one that completes a double
                // tap.
                _encoderAltHeld[context] = true;
                // Double-tap latches the second layer; holding the dial engages it only while held.
                if (doubleTapEnabled)
                {
                    var now = DateTime.UtcNow;
                    if (_lastDialPress.TryGetValue(context, out var last) &&
                        (now - last).TotalMilliseconds < DOUBLE_TAP_THRESHOLD_MS)
                    {
                        bool cur = _encoderAltMode.TryGetValue(context, out var c) && c;
                        _encoderAltMode[context] = !cur;
                        // Resetting to MinValue keeps a third quick tap from toggling the latch
                        // again.
                        _lastDialPress[context] = DateTime.MinValue;
                        if (_log != null) _log.LogVerbose(MODULE_ID, "SDPS-ALT2",
                            $"Second layer {(cur ? "unlatched" : "latched")} by double tap: context={context}");
                    }
                    else
                    {
                        _lastDialPress[context] = now;
                    }
                }
            }
            else
            {
                _encoderAltHeld.TryRemove(context, out _);
            }
            if (_log != null) _log.LogVerbose(MODULE_ID, "SDPS-ALT1",
                $"Second layer {(pressed ? "engaged (dial held)" : "released")}: context={context}");
            return;
        }

        string? branchSwitchModePress = root.TryGetProperty("branchSwitchMode", out var bsmPress) ? bsmPress.GetString() : null;
        bool branchPressFires = branchSwitchModePress == "press" || branchSwitchModePress == "conditions_press";

        // vJoy virtual button (plain press, no branch cycling on press): hold the button
        // on press and release it on dialUp. Skips DT-CYCLE — a double-tap can't reliably
        // distinguish press from hold on the vJoy bit.
        if (pressMode == "vjoy" && !doubleTapEnabled && !branchPressFires)
        {
            var (vjDev, vjBtn) = ReadVJoyButton(root, "pressVJoyDevice", "pressVJoyButton");
            if (pressed)
            {
                _vjoyDialDown[context] = DateTime.UtcNow;
                _heldVJoyDials[context] = new HeldVJoyDial { ClientId = clientId, Device = vjDev, Button = vjBtn };
                VJoyService.Instance.SetButton(vjDev, vjBtn, pressed: true);
            }
            else
            {
                _heldVJoyDials.TryRemove(context, out _);
                // Enforce a minimum hold so a quick press/release can't flip the bit before
                // a consumer polls it. Held duration = elapsed since dialDown; if shorter
                // than the floor, wait out the difference before release.
                double heldMs = _vjoyDialDown.TryRemove(context, out var downAt)
                    ? (DateTime.UtcNow - downAt).TotalMilliseconds
                    : VJOY_MIN_HOLD_MS;
                int remaining = (int)(VJOY_MIN_HOLD_MS - heldMs);
                if (remaining > 0) await Task.Delay(remaining);
                VJoyService.Instance.SetButton(vjDev, vjBtn, pressed: false);
            }
            if (_log != null) _log.LogVerbose(MODULE_ID, "SDPS-VJ01",
                $"DialPress vJoy: context={context}, device={vjDev}, button={vjBtn}, pressed={pressed}");
            return;
        }

        // Everything below acts on the press edge only; release edges end here.
        if (!pressed) return;

        string? singlePressEvent = root.TryGetProperty("encoderPressEvent", out var pev) ? pev.GetString() : null;
        // GetDouble throws if these values are present but not numbers.
        double singlePressValue = root.TryGetProperty("encoderPressValue", out var pvv) ? pvv.GetDouble() : 0;
        string? altPressEvent = root.TryGetProperty("altEncoderPressEvent", out var apev) ? apev.GetString() : null;
        double altPressValue = root.TryGetProperty("altEncoderPressValue", out var apvv) ? apvv.GetDouble() : 0;

        // ── Ctrl (second layer) routing/double-tap ───────────
        if (_log != null) _log.LogVerbose(MODULE_ID, "SDPS-DT00",
            $"DialPress: context={context}, doubleTapEnabled={doubleTapEnabled}");

        if (doubleTapEnabled && !string.IsNullOrEmpty(context))
        {
            var now = DateTime.UtcNow;

            // Attempt to cancel a pending single-tap (means: second tap within threshold)
            if (_pendingSingleTap.TryRemove(context, out var pendingCts))
            {
                pendingCts.Cancel();
                if (_lastDialPress.TryGetValue(context, out var last))
                {
                    var elapsed = now - last;
                    if (_log != null) _log.LogVerbose(MODULE_ID, "SDPS-DT02",
                        $"Elapsed since last press: {elapsed.TotalMilliseconds}ms (threshold: {DOUBLE_TAP_THRESHOLD_MS}ms)");

                    // If a timer was still pending but the window had already passed, the earlier
                    // tap's action stays cancelled and this press opens a new window.
                    if (elapsed.TotalMilliseconds < DOUBLE_TAP_THRESHOLD_MS)
                    {
                        // Double tap confirmed — toggle second layer and return (no command)
                        bool curMode = _encoderAltMode.GetOrAdd(context, false);
                        _encoderAltMode[context] = !curMode;
                        // MinValue makes a third quick tap start a fresh window instead of pairing
                        // with the second tap.
                        _lastDialPress[context] = DateTime.MinValue;
                        if (_log != null) _log.LogVerbose(MODULE_ID, "SDPS-DT01",
                            $"Double-tap confirmed: context={context}, altMode={!curMode}");
                        return;
                    }
                }
            }

            _lastDialPress[context] = now;

            // Determine command to fire after the delay
            bool altMode = IsOnSecondLayer(context);
            string? eventToFire = altMode && !string.IsNullOrEmpty(altPressEvent) ? altPressEvent : singlePressEvent;
            double valueToFire = altMode && !string.IsNullOrEmpty(altPressEvent) ? altPressValue : singlePressValue;

            // Capture pressMode so delayed task dispatches the correct action type
            string pressModeForDt = root.TryGetProperty("pressMode", out var pmDt) ? pmDt.GetString() ?? "simconnect" : "simconnect";
            string pressDcsAircraftId = root.TryGetProperty("pressDcsAircraftId", out var paEl) ? paEl.GetString() ?? "" : "";
            string pressDcsCommandId = root.TryGetProperty("pressDcsCommandId", out var pcEl) ? pcEl.GetString() ?? "" : "";
            float pressDcsValue = root.TryGetProperty("pressDcsValue", out var pvDt) && pvDt.ValueKind == JsonValueKind.Number ? (float)pvDt.GetDouble() : 1f;
            string pressDcsButtonMode = ReadJsonString(root, "pressDcsButtonMode") ?? "momentary";
            var (dtVJoyDev, dtVJoyBtn) = ReadVJoyButton(root, "pressVJoyDevice", "pressVJoyButton");

            // DT + DIAL branch cycling (DT-CYCLE): a branch dial cycles its branch on a
            // confirmed single tap instead of firing SimConnect/DCS/vJoy. Captured here so
            // the delayed single-tap task uses the right cycle mode.
            string? bmDt = root.TryGetProperty("branchSwitchMode", out var bmEl) ? bmEl.GetString() : null;
            // A branch dial cycles on press when switchMode is "press"/"conditions_press"
            // OR pressMode is explicitly "branch".
            bool dtCycles = bmDt == "press" || bmDt == "conditions_press" || pressModeForDt == "branch";
            // "conditions" with a "branch" press mode cycles as "conditions_press". An absent
            // switch mode cycles as "press".
            string dtCycleMode = (bmDt == "press" || bmDt == "conditions_press") ? bmDt : BranchCycleModeFor(bmDt);
            // JsonElement.Clone gives a copy that stays usable after the message's document is
            // gone. The delayed task needs this, because it reads the element after this handler
            // has returned.
            JsonElement dtCycleRoot = dtCycles ? root.Clone() : default;
            JsonElement dtBranchRoot = pressModeForDt == "branchaction" ? root.Clone() : default;

            var cts = new CancellationTokenSource();
            _pendingSingleTap[context] = cts;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Cancelling the token makes this delay throw TaskCanceledException, which is
                    // caught below. The single-tap action then never runs.
                    await Task.Delay(DOUBLE_TAP_THRESHOLD_MS, cts.Token);
                    // Timer expired — no second tap; execute the single-tap action.
                    _pendingSingleTap.TryRemove(context, out _);
                    if (_log != null) _log.LogVerbose(MODULE_ID, "SDPS-DT03",
                        $"Single-tap confirmed: context={context}, event={eventToFire}");

                    // Branch cycling takes priority over every press mode, including "none".
                    if (dtCycles)
                    {
                        await CycleBranchIndex(clientId, context, dtCycleRoot, dtCycleMode);
                    }
                    else if (pressModeForDt == "none")
                    {
                        // No press action configured — dial turning is the only function.
                    }
                    else if (pressModeForDt == "branchaction")
                    {
                        // Display-data ACTION, run after the double-tap window — same as the press path.
                        await RunBranchActionAsync(context, dtBranchRoot, "pressAction");
                    }
                    else if (pressModeForDt == "dcscommand")
                    {
                        FireDialDcsPress(context, pressDcsAircraftId, pressDcsCommandId, pressDcsValue, pressDcsButtonMode);
                    }
                    else if (pressModeForDt == "vjoy")
                    {
                        VJoyService.Instance.PulseButton(dtVJoyDev, dtVJoyBtn, holdMs: VJOY_MIN_HOLD_MS);
                    }
                    else if (!string.IsNullOrEmpty(eventToFire))
                    {
                        await RouteEventAsync(eventToFire, valueToFire);
                    }
                }
                catch (TaskCanceledException)
                {
                    if (_log != null) _log.LogVerbose(MODULE_ID, "SDPS-DT04",
                        $"Single-tap cancelled (double-tap detected): context={context}");
                    // Cancelled — second tap already handled above
                }
            });

            return; // Don't fire immediately; wait for confirmation window
        }

        // ── Branch switching on press (press / conditions_press) ──
        // When press-triggered branch switching is configured, a press cycles the branch
        // instead of running the press action. Must run before the press-action dispatch below.
        string? branchSwitchModePressFirst = root.TryGetProperty("branchSwitchMode", out var bsmPressFirst) ? bsmPressFirst.GetString() : null;
        if (branchSwitchModePressFirst == "press" || branchSwitchModePressFirst == "conditions_press")
        {
            await CycleBranchIndex(clientId, context, root, branchSwitchModePressFirst);
            return;
        }

        // Press action from pressMode; simconnect is the default.
        string? pressaction = root.TryGetProperty("pressMode", out var prA) ? prA.GetString() : "simconnect";
        // A plain "branch" press mode maps its cycle mode through BranchCycleModeFor. A null
        // switch mode gives "press".
        if (pressaction == "branch")
        {
            // Press-triggered branch cycling for a dial whose press action is "branch".
            await CycleBranchIndex(clientId, context, root, BranchCycleModeFor(branchSwitchModePressFirst));
            return;
        }
        if (pressaction == "none")
        {
            // No press action configured — the dial only turns.
            return;
        }
        else if (pressaction == "branchaction")
        {
            // Display-data ACTION (single-tap path; the double-tap path dispatches
            // from its delayed task above).
            await RunBranchActionAsync(context, root, "pressAction");
        }
        else if (pressaction == "dcscommand")
        {
            string pressDcsAircraftId = root.TryGetProperty("pressDcsAircraftId", out var paEl) ? paEl.GetString() ?? "" : "";
            string pressDcsCommandId = root.TryGetProperty("pressDcsCommandId", out var pcEl) ? pcEl.GetString() ?? "" : "";
            float pressDcsValue = root.TryGetProperty("pressDcsValue", out var pvDt) && pvDt.ValueKind == JsonValueKind.Number ? (float)pvDt.GetDouble() : 1f;
            string pressDcsButtonMode = root.TryGetProperty("pressDcsButtonMode", out var pbEl) ? pbEl.GetString() ?? "momentary" : "momentary";
            FireDialDcsPress(context, pressDcsAircraftId, pressDcsCommandId, pressDcsValue, pressDcsButtonMode);
        }
        else if (pressaction == "vjoy")
        {
            var (vjDev, vjBtn) = ReadVJoyButton(root, "pressVJoyDevice", "pressVJoyButton");
            VJoyService.Instance.PulseButton(vjDev, vjBtn, holdMs: VJOY_MIN_HOLD_MS);
        }
        else
        {
            // The alternate event is used only when it is non-empty; otherwise the second layer
            // falls back to the single-press event.
            bool vjAltMode = IsOnSecondLayer(context);
            string? vjActiveEvent = vjAltMode && !string.IsNullOrEmpty(altPressEvent) ? altPressEvent : singlePressEvent;
            double vjActiveValue = vjAltMode && !string.IsNullOrEmpty(altPressEvent) ? altPressValue : singlePressValue;
            if (!string.IsNullOrEmpty(vjActiveEvent))
                await RouteEventAsync(vjActiveEvent, vjActiveValue);
        }
    }

    private async Task HandleTouchTap(string clientId, JsonElement root)
    {
        string context = root.TryGetProperty("context", out var ctx) ? ctx.GetString() ?? "" : "";

        // Touch-triggered branch switching: a touch cycles the branch instead of running
        // the touch action.
        string? branchSwitchModeTouch = root.TryGetProperty("branchSwitchMode", out var bsmTouch) ? bsmTouch.GetString() : null;
        if (branchSwitchModeTouch == "touch" || branchSwitchModeTouch == "conditions_touch")
        {
            await CycleBranchIndex(clientId, context, root, branchSwitchModeTouch);
            return;
        }

        // Touch action from touchMode; simconnect is the default.
        string? touchAction = root.TryGetProperty("touchMode", out var tmA) ? tmA.GetString() : "simconnect";
        if (touchAction == "none")
        {
            return;
        }
        else if (touchAction == "altmode")
        {
            if (string.IsNullOrEmpty(context)) return;
            // Touch only flips the latch and leaves the held flag as it is.
            bool current = _encoderAltMode.TryGetValue(context, out var cur) && cur;
            _encoderAltMode[context] = !current;
            if (_log != null) _log.LogVerbose(MODULE_ID, "SDPS-ALT3",
                $"Second layer {(current ? "off" : "on")} by touch: context={context}");
            return;
        }
        else if (touchAction == "branch")
        {
            // A touch cycles the active branch forward.
            await CycleBranchIndex(clientId, context, root, BranchCycleModeFor(branchSwitchModeTouch));
            return;
        }
        else if (touchAction == "branchaction")
        {
            // Display-data ACTION triggered by touch.
            await RunBranchActionAsync(context, root, "touchAction");
            return;
        }
        else if (touchAction == "dcscommand")
        {
            string touchDcsAircraftId = root.TryGetProperty("touchDcsAircraftId", out var taEl) ? taEl.GetString() ?? "" : "";
            string touchDcsCommandId = root.TryGetProperty("touchDcsCommandId", out var tcEl) ? tcEl.GetString() ?? "" : "";
            float touchDcsValue = root.TryGetProperty("touchDcsValue", out var tvEl) && tvEl.ValueKind == JsonValueKind.Number ? (float)tvEl.GetDouble() : 1f;
            string touchDcsButtonMode = root.TryGetProperty("touchDcsButtonMode", out var tbEl) ? tbEl.GetString() ?? "momentary" : "momentary";
            // The "_touch" suffix keeps touch toggle state apart from the dial press toggle state
            // of the same context. An empty context gives an empty key, and FireDialDcsPress then
            // sends a momentary press.
            FireDialDcsPress(string.IsNullOrEmpty(context) ? "" : context + "_touch", touchDcsAircraftId, touchDcsCommandId, touchDcsValue, touchDcsButtonMode);
        }
        else if (touchAction == "vjoy")
        {
            var (vjDev, vjBtn) = ReadVJoyButton(root, "touchVJoyDevice", "touchVJoyButton");
            VJoyService.Instance.PulseButton(vjDev, vjBtn, holdMs: VJOY_MIN_HOLD_MS);
            if (_log != null) _log.LogVerbose(MODULE_ID, "SDPS-VJ02",
                $"TouchTap vJoy: context={context}, device={vjDev}, button={vjBtn}");
        }
        else
        {
            // simconnect (default, also for payloads that predate the touchMode field)
            string? touchEvent = root.TryGetProperty("touchEvent", out var tev) ? tev.GetString() : null;
            // GetDouble throws if touchValue is present but not a number.
            double touchValue = root.TryGetProperty("touchValue", out var tv) ? tv.GetDouble() : 0;
            if (!string.IsNullOrEmpty(touchEvent))
                await RouteEventAsync(touchEvent, touchValue);
        }
    }

    private static (uint device, uint button) ReadVJoyButton(JsonElement root, string deviceKey, string buttonKey)
    {
        int ReadInt(JsonElement d, string key, int fallback)
        {
            if (!d.TryGetProperty(key, out var el)) return fallback;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int n)) return n;
            // Fractional numbers truncate toward zero, so 3.9 reads as 3.
            if (el.ValueKind == JsonValueKind.Number) return (int)el.GetDouble();
            // Numeric strings are accepted too. Any other value falls back to the default.
            if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out int s)) return s;
            return fallback;
        }
        int device = ReadInt(root, deviceKey, 1);
        int button = ReadInt(root, buttonKey, 1);
        // Values outside the range reset to 1 instead of being clamped to the nearest valid value:
        // device 17 becomes 1, and button 0 becomes 1.
        if (device < 1 || device > 16) device = 1;
        if (button < 1 || button > 128) button = 1;
        return ((uint)device, (uint)button);
    }

    private void FireDialDcsPress(string stateKey, string aircraftId, string commandId, float value, string buttonMode)
    {
        // Toggle mode needs a state key. Without one the press is sent as momentary. With value 1,
        // the first press sends 1 and the next sends 0.
        if (buttonMode == "toggle" && !string.IsNullOrEmpty(stateKey))
        {
            bool current = _dcsToggleState.GetOrAdd(stateKey, false);
            float newValue = current ? 0f : value;
            SendDcsById(aircraftId, commandId, newValue);
            // The state flips only after the send, so the value sent reflects the old state.
            _dcsToggleState[stateKey] = !current;
            _log?.LogVerbose(MODULE_ID, "SDPS-DCST",
                $"DCS toggle: {aircraftId}/{commandId} val={newValue} (was {(current ? "on" : "off")})");
        }
        else
        {
            FireDcsMomentary(aircraftId, commandId, value);
        }
    }

    // Maps a branch switch mode to the cycle mode used on press: any conditions mode
    // cycles as "conditions_press", everything else as "press".
    private static string BranchCycleModeFor(string? switchMode) =>
        switchMode == "conditions" || switchMode == "conditions_press" || switchMode == "conditions_touch"
            ? "conditions_press"
            : "press";

    // True when the branch record is flagged as the element's default branch.
    private static bool IsDefaultBranch(JsonElement b) =>
        b.ValueKind == JsonValueKind.Object &&
        b.TryGetProperty("isDefault", out var d) && d.ValueKind == JsonValueKind.True;
}
