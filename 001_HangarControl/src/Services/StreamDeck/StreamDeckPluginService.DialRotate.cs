/*
 * Runs one dial rotation on a Stream Deck encoder by reading its JSON settings and choosing a mode
 * for either the primary layer or the second (alt) layer. An armed touch-panel zone may take the
 * ticks first. Otherwise the mode sends keyboard chords, X-Plane commands or datarefs, flags, sim
 * events, variable adjustments, conditional branch actions, DCS commands or a DCS axis value.
 * Stepped selectors, axis positions, library selector stops and tracked branches keep their state
 * between rotations in shared dictionaries keyed by context, aircraft and command. A conditional
 * second layer that the active branch lacks makes the method call itself once, with
 * ignoreBranchSecondLayer set, so that altEncoderMode handles the rotation.
 */
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.Input;
using HangarControl.Services.TouchPanel;
using HangarControl.Services.XPlane;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace HangarControl.Services.StreamDeck
{
    public sealed partial class StreamDeckPluginService : IDisposable
    {
        /// <summary>
        /// Handles a dial rotation: runs the configured encoder mode (actions/events, simvar,
        /// conditional branches, DCS commands or DCS axis) for the given number of ticks.
        /// </summary>
        private async Task ProcessDialRotateAsync(string clientId, JsonElement root, int ticks, bool pressed, string context, bool isAltMode, int capturedBranch, double? effectiveTicksOverride, bool ignoreBranchSecondLayer = false)
        {
            // The trace always logs the primary encoderMode, whatever the layer. When
            // conditionalBranches is present but is not an array, the log shows its ValueKind in
            // place of a count.
            HcLog.Trace(MODULE_ID, $"[SDPS-DIAL] ctx={context} ticks={ticks} pressed={pressed} encoderMode={(root.TryGetProperty("encoderMode", out var encModeEl) ? encModeEl.GetString() : "(absent)")} switchMode={(root.TryGetProperty("branchSwitchMode", out var switchModeEl) ? switchModeEl.GetString() : "(absent)")} branches={(!root.TryGetProperty("conditionalBranches", out var branchesInfoEl) ? "(absent)" : branchesInfoEl.ValueKind != JsonValueKind.Array ? branchesInfoEl.ValueKind.ToString() : branchesInfoEl.GetArrayLength().ToString())}");

            // When true, the alt rotation runs the second layer of the active conditional branch
            // and does not use altEncoderMode.
            bool branchSecondLayer = false;
            string mode;
            if (isAltMode)
            {
                // Branch second layers take over the alt rotation only when the primary mode is
                // conditional and at least one branch defines a second layer. The recursive call
                // sets ignoreBranchSecondLayer, which sends that call to altEncoderMode.
                if (!ignoreBranchSecondLayer && ReadJsonString(root, "encoderMode") == "conditional" && AnyBranchHasSecondLayer(root))
                {
                    mode = "conditional";
                    branchSecondLayer = true;
                }
                else
                {
                    // A missing altEncoderMode gives "none", so the rotation stops after the zone
                    // check.
                    mode = root.TryGetProperty("altEncoderMode", out var altModeEl) ? altModeEl.GetString() : "none";
                }
            }
            else
            {
                mode = root.TryGetProperty("encoderMode", out var modeEl) ? modeEl.GetString() : "none";
            }

            // Only a JSON true turns the override on; a string "true" or a number does not.
            bool zoneOverride = isAltMode
                ? root.TryGetProperty("altZoneOverride", out var altZoneEl) && altZoneEl.ValueKind == JsonValueKind.True
                : root.TryGetProperty("zoneOverride", out var zoneEl) && zoneEl.ValueKind == JsonValueKind.True;
            if (zoneOverride)
            {
                // Each tick steps the armed zone once in the direction of the sign. For ticks=-3
                // this makes three calls with -1. With ticks of zero, steps is 0, so there are no
                // calls and consumed stays false. The |= operator does not short-circuit, so every
                // step runs even after one returns true.
                int direction = ticks > 0 ? 1 : -1;
                int steps = Math.Abs(ticks);
                bool consumed = false;
                for (int s = 0; s < steps; s++)
                    consumed |= TouchPanelRuntime.Instance.StepArmedZone(direction);
                // The rotation ends only when a zone used at least one step. If no zone did, the
                // dial falls through to its normal mode.
                if (consumed)
                    return;
            }

            if (mode == "none")
                return;

            // Each action type below repeats its output once per tick. The DCS command type is the
            // exception: it hands the signed tick count to RotateDcsCommandAsync.
            if (mode == "events" || mode == "actions")
            {
                // In alt mode the settings keys carry an "alt" prefix. The plain cw/ccw keys
                // belong to the primary layer.
                string cwActionKey = isAltMode ? "altCwAction" : "cwAction";
                string ccwActionKey = isAltMode ? "altCcwAction" : "ccwAction";
                string cwEventKey = isAltMode ? "altCwEvent" : "cwEvent";
                string ccwEventKey = isAltMode ? "altCcwEvent" : "ccwEvent";
                // The sign of ticks picks the direction. Zero ticks picks CCW, but then iterations
                // is 0.
                string actionKey = ticks > 0 ? cwActionKey : ccwActionKey;
                int iterations = Math.Abs(ticks);

                // actionType stays null when the action or its type is missing, and that leads to
                // the event branch at the end.
                string actionType = null;
                if (root.TryGetProperty(actionKey, out var actionObj) && actionObj.TryGetProperty("type", out var typeEl))
                    actionType = typeEl.GetString();

                if (actionType == "keyboard")
                {
                    string chord = actionObj.TryGetProperty("chord", out var chordEl) ? chordEl.GetString() : null;
                    if (!string.IsNullOrEmpty(chord))
                    {
                        // The chord is sent once per tick, so a three-detent turn presses it three
                        // times.
                        for (int i = 0; i < iterations; i++)
                            KeyboardSender.SendChord(chord);
                    }
                }
                else if (actionType == "xplanecommand")
                {
                    string command = actionObj.TryGetProperty("command", out var commandEl) ? commandEl.GetString() : null;
                    if (!string.IsNullOrEmpty(command))
                    {
                        for (int i = 0; i < iterations; i++)
                            XPlaneService.SendCommand(command);
                    }
                }
                else if (actionType == "xplanedataref")
                {
                    string dataref = actionObj.TryGetProperty("dataref", out var datarefEl) ? datarefEl.GetString() : null;
                    // A value that is missing or not numeric becomes 0. The same value is sent on
                    // every tick; it is not added up per tick.
                    float value = actionObj.TryGetProperty("value", out var valueEl) && valueEl.ValueKind == JsonValueKind.Number ? (float)valueEl.GetDouble() : 0f;
                    if (!string.IsNullOrEmpty(dataref))
                    {
                        for (int i = 0; i < iterations; i++)
                            XPlaneService.SendDataRef(dataref, value);
                    }
                }
                else if (actionType == "flag")
                {
                    string flagName = actionObj.TryGetProperty("flagName", out var flagNameEl) ? flagNameEl.GetString() : null;
                    // A missing or null flagAction means toggle. Any value that is not toggle, set
                    // or clear matches no case, so nothing happens. An even tick count with toggle
                    // brings the flag back to its starting state.
                    string flagAction = actionObj.TryGetProperty("flagAction", out var flagActionEl) ? flagActionEl.GetString() ?? "toggle" : "toggle";
                    if (!string.IsNullOrEmpty(flagName))
                    {
                        var flags = FlagRuntimeService.Instance;
                        for (int i = 0; i < iterations; i++)
                        {
                            switch (flagAction)
                            {
                                case "toggle":
                                    flags.ToggleFlag(flagName);
                                    break;
                                case "set":
                                    flags.SetFlagState(flagName, true);
                                    break;
                                case "clear":
                                    flags.SetFlagState(flagName, false);
                                    break;
                            }
                        }
                    }
                }
                else if (actionType == "simvar" || actionType == "hcvar")
                {
                    // The actions run one after another, awaited once per tick. Null goes in where
                    // the branch path further down passes the rotation direction.
                    for (int i = 0; i < iterations; i++)
                        await ExecuteActionAsync(actionObj, null);
                }
                else if (actionType == "dcscommand")
                {
                    // The aircraft and command ids fall back to the dcs-prefixed keys when the
                    // plain keys are missing or empty. The value is taken from pressValue first,
                    // then from dcsValue. It stays null when neither is numeric, and the log shows
                    // that case as "(library)".
                    string aircraftId = actionObj.TryGetProperty("aircraftId", out var aircraftEl) ? aircraftEl.GetString() : null;
                    if (string.IsNullOrEmpty(aircraftId) && actionObj.TryGetProperty("dcsAircraftId", out var dcsAircraftEl))
                        aircraftId = dcsAircraftEl.GetString();
                    string commandId = actionObj.TryGetProperty("commandId", out var commandIdEl) ? commandIdEl.GetString() : null;
                    if (string.IsNullOrEmpty(commandId) && actionObj.TryGetProperty("dcsCommandId", out var dcsCommandIdEl))
                        commandId = dcsCommandIdEl.GetString();
                    float? value = actionObj.TryGetProperty("pressValue", out var pressValueEl) && pressValueEl.ValueKind == JsonValueKind.Number
                        ? (float)pressValueEl.GetDouble()
                        : (float?)null;
                    if (!value.HasValue && actionObj.TryGetProperty("dcsValue", out var dcsValueEl) && dcsValueEl.ValueKind == JsonValueKind.Number)
                        value = (float)dcsValueEl.GetDouble();

                    _log?.LogVerbose(MODULE_ID, "SDPS-DCSACT", $"DCS command as {(isAltMode ? "second layer " : "")}{(ticks > 0 ? "CW" : "CCW")} action: {aircraftId}/{commandId} val={(value.HasValue ? value.Value.ToString() : "(library)")} ticks={ticks}");
                    // The signed ticks go through as they are, so RotateDcsCommandAsync handles
                    // both the repetition and the direction.
                    await RotateDcsCommandAsync(aircraftId ?? "", commandId ?? "", value, ticks);
                }
                else
                {
                    // With no known type, the action is treated as a sim event, found under the
                    // action key or under the direction's event key.
                    var (eventName, eventValue) = ExtractActionEvent(root, actionKey, ticks > 0 ? cwEventKey : ccwEventKey);
                    if (!string.IsNullOrEmpty(eventName))
                    {
                        // PmdgTurnForDial may turn the event into a direction-specific one with
                        // its own value. A null result keeps the original name and value.
                        var (turnEvent, turnValue) = PmdgTurnForDial(eventName, eventValue, ticks > 0);
                        if (turnEvent != null)
                        {
                            eventName = turnEvent;
                            eventValue = turnValue;
                        }
                        // Each call to RouteEventAsync starts without being awaited, one per tick.
                        for (int i = 0; i < iterations; i++)
                            RouteEventAsync(eventName, eventValue, true);
                    }
                }
            }
            else if (mode == "simvar")
            {
                // The alt layer reads only alt-prefixed keys. The primary layer prefers the
                // encoder-prefixed keys and falls back to the generic simVar, increment and
                // fineIncrement keys. Each value must have the right JSON kind, or it falls back
                // to the next key. The defaults are 1 and 0.1.
                string simVar;
                double increment;
                double fineIncrement;
                if (isAltMode)
                {
                    simVar = ReadJsonString(root, "altEncoderSimVar");
                    increment = ReadJsonDouble(root, "altEncoderIncrement", 1d);
                    fineIncrement = ReadJsonDouble(root, "altEncoderFineIncrement", 0.1);
                }
                else
                {
                    simVar = root.TryGetProperty("encoderSimVar", out var encSimVarEl) && encSimVarEl.ValueKind == JsonValueKind.String
                        ? encSimVarEl.GetString()
                        : root.TryGetProperty("simVar", out var simVarEl) && simVarEl.ValueKind == JsonValueKind.String ? simVarEl.GetString() : null;
                    increment = root.TryGetProperty("encoderIncrement", out var encIncEl) && encIncEl.ValueKind == JsonValueKind.Number
                        ? encIncEl.GetDouble()
                        : root.TryGetProperty("increment", out var incEl) && incEl.ValueKind == JsonValueKind.Number ? incEl.GetDouble() : 1d;
                    fineIncrement = root.TryGetProperty("encoderFineIncrement", out var encFineEl) && encFineEl.ValueKind == JsonValueKind.Number
                        ? encFineEl.GetDouble()
                        : root.TryGetProperty("fineIncrement", out var fineEl) && fineEl.ValueKind == JsonValueKind.Number ? fineEl.GetDouble() : 0.1;
                }
                // A mode of simvar with no variable name does nothing.
                if (string.IsNullOrEmpty(simVar))
                    return;

                // Holding the dial down selects the fine increment. For ticks=-3 with the
                // defaults, delta is -0.3 when pressed and -3 when not.
                double step = pressed ? fineIncrement : increment;
                double delta = ticks * step;
                string minKey = isAltMode ? "altMinValue" : "minValue";
                string maxKey = isAltMode ? "altMaxValue" : "maxValue";
                string wrapKey = isAltMode ? "altWrapAround" : "wrapAround";
                bool wrapAround = root.TryGetProperty(wrapKey, out var wrapEl) && wrapEl.ValueKind == JsonValueKind.True;
                // Because ?: binds looser than ??, the alt layer reads only altEncoderSimVarUnits.
                // The primary layer falls back to simVarUnits when encoderSimVarUnits is missing.
                string units = isAltMode
                    ? ReadJsonString(root, "altEncoderSimVarUnits")
                    : ReadJsonString(root, "encoderSimVarUnits") ?? ReadJsonString(root, "simVarUnits");
                try
                {
                    // Min and max are nullable, so a missing bound passes as null. The last
                    // argument labels the source in logs. Any exception from the adjustment is
                    // caught and logged, so the rotation never throws out of this path.
                    await AdjustVariableAsync(simVar, units, delta, ReadJsonNullableDouble(root, minKey), ReadJsonNullableDouble(root, maxKey), wrapAround, isAltMode ? "second layer" : "dial");
                }
                catch (Exception ex)
                {
                    _log?.LogVerbose(MODULE_ID, "SDPS-E210", $"Dial rotate error: {ex.Message}");
                }
            }
            else if (mode == "conditional")
            {
                // If conditionalBranches is missing or not an array, a conditional dial does
                // nothing.
                if (root.TryGetProperty("conditionalBranches", out var branchesEl) && branchesEl.ValueKind == JsonValueKind.Array)
                {
                    // When no mode is given, switching goes by conditions. An unknown mode matches
                    // none of the cases below, so no branch is active.
                    string switchMode = root.TryGetProperty("branchSwitchMode", out var branchSwitchEl) ? branchSwitchEl.GetString() ?? "conditions" : "conditions";
                    var branches = branchesEl.EnumerateArray().ToList();
                    JsonElement? activeBranch = null;
                    int activeIndex = -1;

                    if (switchMode == "conditions")
                    {
                        // OrderBranchesDefaultLast yields index and branch pairs. The first branch
                        // whose conditions match becomes active, and the loop stops there.
                        foreach (var (index, branch) in OrderBranchesDefaultLast(branches))
                        {
                            if (await BranchMatchesAsync(branch))
                            {
                                activeBranch = branch;
                                activeIndex = index;
                                break;
                            }
                        }
                        // The active branch is reported on every rotation when a context exists.
                        // If no branch matched, the report carries index -1 and a null name.
                        if (!string.IsNullOrEmpty(context))
                            await ReportActiveBranchAsync(clientId, context, activeIndex, activeBranch.HasValue ? ReadJsonString(activeBranch.Value, "name") : null);
                    }
                    else if (switchMode == "press" || switchMode == "touch")
                    {
                        // In press and touch modes the branch chosen by earlier presses is used. A
                        // negative capturedBranch means branch 0. An index past the end, such as 5
                        // with three branches, leaves no active branch, so nothing runs.
                        int selected = capturedBranch >= 0 ? capturedBranch : 0;
                        if (selected >= 0 && selected < branches.Count)
                        {
                            activeBranch = branches[selected];
                            activeIndex = selected;
                        }
                    }
                    else if (switchMode == "conditions_press" || switchMode == "conditions_touch")
                    {
                        // Every matching branch is collected. The tracked branch stays active
                        // while it still matches; otherwise the first eligible branch takes over.
                        // For example, tracked 2 with eligible indexes [0, 3] gives position -1,
                        // then 0, so index 0 becomes active.
                        var eligible = new List<(int Index, JsonElement Branch)>();
                        foreach (var (index, branch) in OrderBranchesDefaultLast(branches))
                        {
                            if (await BranchMatchesAsync(branch))
                                eligible.Add((index, branch));
                        }
                        if (eligible.Count > 0)
                        {
                            int trackedIdx = capturedBranch;
                            int position = eligible.FindIndex(e => e.Index == trackedIdx);
                            if (position < 0)
                                position = 0;
                            activeBranch = eligible[position].Branch;
                            activeIndex = eligible[position].Index;
                            if (activeIndex != trackedIdx && !string.IsNullOrEmpty(context))
                            {
                                // TryUpdate is a compare-and-set on the old tracked index, and
                                // TryAdd is used when nothing was tracked. If another rotation
                                // already changed the entry, the call fails and no second change
                                // notice goes out.
                                bool changed = trackedIdx >= 0
                                    ? _encoderActiveBranch.TryUpdate(context, activeIndex, trackedIdx)
                                    : _encoderActiveBranch.TryAdd(context, activeIndex);
                                if (changed)
                                {
                                    string branchName = activeBranch.Value.TryGetProperty("name", out var branchNameEl) ? branchNameEl.GetString() ?? "" : "";
                                    await SendActiveBranchChangedAsync(clientId, context, activeIndex, branchName);
                                }
                            }
                        }
                    }

                    // The second layer was requested, but no branch is active or the active one
                    // has none. The whole rotation then reruns with second layers ignored, so it
                    // goes to altEncoderMode. The flag stops any further recursion.
                    if (branchSecondLayer && (!activeBranch.HasValue || !BranchHasSecondLayer(activeBranch.Value)))
                    {
                        await ProcessDialRotateAsync(clientId, root, ticks, pressed, context, isAltMode, capturedBranch, effectiveTicksOverride, true);
                        return;
                    }

                    if (activeBranch.HasValue)
                    {
                        // With the second layer on, the branch's second-layer view supplies all
                        // the settings below. A missing rotationMode means simvar.
                        var branchObj = branchSecondLayer ? BranchSecondLayerView(activeBranch.Value) : activeBranch.Value;
                        string rotationMode = branchObj.TryGetProperty("rotationMode", out var rotationEl) ? rotationEl.GetString() ?? "simvar" : "simvar";

                        if (rotationMode == "events" || rotationMode == "actions")
                        {
                            // Branch action keys never carry an alt prefix, because branchObj
                            // already selects the layer.
                            string branchActionKey = ticks > 0 ? "cwAction" : "ccwAction";
                            if (branchObj.TryGetProperty(branchActionKey, out var branchAction))
                            {
                                // If the action is not a JSON object, its type is null, so it goes
                                // to ExecuteActionAsync.
                                string branchActionType = branchAction.ValueKind == JsonValueKind.Object && branchAction.TryGetProperty("type", out var branchTypeEl) ? branchTypeEl.GetString() : null;
                                if (branchActionType == "dcscommand")
                                {
                                    // The id and value fallbacks are the same as in the top-level
                                    // dcscommand case, with the signed ticks passed through.
                                    string aircraftId = branchAction.TryGetProperty("aircraftId", out var aircraftEl) ? aircraftEl.GetString() : null;
                                    if (string.IsNullOrEmpty(aircraftId) && branchAction.TryGetProperty("dcsAircraftId", out var dcsAircraftEl))
                                        aircraftId = dcsAircraftEl.GetString();
                                    string commandId = branchAction.TryGetProperty("commandId", out var commandIdEl) ? commandIdEl.GetString() : null;
                                    if (string.IsNullOrEmpty(commandId) && branchAction.TryGetProperty("dcsCommandId", out var dcsCommandIdEl))
                                        commandId = dcsCommandIdEl.GetString();
                                    float? value = branchAction.TryGetProperty("pressValue", out var pressValueEl) && pressValueEl.ValueKind == JsonValueKind.Number
                                        ? (float)pressValueEl.GetDouble()
                                        : (float?)null;
                                    if (!value.HasValue && branchAction.TryGetProperty("dcsValue", out var dcsValueEl) && dcsValueEl.ValueKind == JsonValueKind.Number)
                                        value = (float)dcsValueEl.GetDouble();
                                    await RotateDcsCommandAsync(aircraftId ?? "", commandId ?? "", value, ticks);
                                }
                                else
                                {
                                    // Any other action runs once per tick, awaited in order, and
                                    // receives the rotation direction (true for CW).
                                    int count = Math.Abs(ticks);
                                    for (int i = 0; i < count; i++)
                                        await ExecuteActionAsync(branchAction, ticks > 0);
                                }
                            }
                        }
                        else if (rotationMode == "simvar")
                        {
                            // Any rotationMode other than actions, events or simvar does nothing,
                            // but it is still logged below.
                            await ExecuteBranchSimVarRotation(branchObj, ticks, pressed);
                        }

                        HcLog.Trace(MODULE_ID, $"[SDPS-DIAL] branch[{activeIndex}] rotationMode={rotationMode} cwAction={(branchObj.TryGetProperty("cwAction", out var cwEl) ? cwEl.ToString() : "(absent)")}");
                        _log?.LogVerbose(MODULE_ID, "SDPS-CE20", $"Conditional encoder: branch[{activeIndex}] '{(branchObj.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : "?")}', mode={rotationMode}, switchMode={switchMode}");
                    }
                }
            }
            else if (mode == "dcscommands")
            {
                // DCS modes do nothing while the DCS connection is down.
                var dcs = DcsControlService.Instance;
                if (!dcs.IsConnected)
                    return;

                // A stepped selector sends one absolute value per rotation, taken from stepValues.
                // Without at least two step values and a numeric effectiveTicks, commandValue is
                // sent as configured.
                if (root.TryGetProperty("stepped", out var steppedEl) && steppedEl.ValueKind == JsonValueKind.True)
                {
                    string aircraftId = root.TryGetProperty("aircraftId", out var aircraftEl) ? aircraftEl.GetString() ?? "" : "";
                    string commandId = root.TryGetProperty("commandId", out var commandIdEl) ? commandIdEl.GetString() ?? "" : "";
                    float value = root.TryGetProperty("commandValue", out var commandValueEl) && commandValueEl.ValueKind == JsonValueKind.Number ? (float)commandValueEl.GetDouble() : 0f;
                    double[] stepValues = ReadNumberArray(root, "stepValues");
                    if (stepValues != null && stepValues.Length >= 2 && root.TryGetProperty("effectiveTicks", out var effTicksEl) && effTicksEl.ValueKind == JsonValueKind.Number)
                    {
                        // effectiveTicksOverride takes priority over the JSON effectiveTicks, and
                        // either one is rounded to a whole step count.
                        int stepTicks = (int)Math.Round(effectiveTicksOverride ?? effTicksEl.GetDouble());
                        bool stepWrap = root.TryGetProperty("stepWrap", out var stepWrapEl) && stepWrapEl.ValueKind == JsonValueKind.True;
                        // The key includes the list length, so resizing stepValues starts a fresh
                        // index and does not reuse a stale one.
                        string stepKey = $"{context}|{aircraftId}|{commandId}|{stepValues.Length}";
                        int stepIdx;
                        // The next index comes from the first of these that applies: the stored
                        // index plus ticks; stepStart plus ticks when _dialStepsFromStart is set;
                        // stepIndex from the settings; or the position of commandValue in the
                        // list. The last two ignore ticks.
                        if (_dialStepIdx.TryGetValue(stepKey, out var previousIdx))
                        {
                            stepIdx = previousIdx + stepTicks;
                            if (stepWrap)
                                stepIdx = (stepIdx % stepValues.Length + stepValues.Length) % stepValues.Length;
                            else
                                stepIdx = Math.Max(0, Math.Min(stepValues.Length - 1, stepIdx));
                        }
                        else if (_dialStepsFromStart)
                        {
                            int start = root.TryGetProperty("stepStart", out var stepStartEl) && stepStartEl.ValueKind == JsonValueKind.Number
                                ? Math.Max(0, Math.Min(stepValues.Length - 1, (int)Math.Round(stepStartEl.GetDouble())))
                                : 0;
                            stepIdx = start + stepTicks;
                            if (stepWrap)
                                stepIdx = (stepIdx % stepValues.Length + stepValues.Length) % stepValues.Length;
                            else
                                stepIdx = Math.Max(0, Math.Min(stepValues.Length - 1, stepIdx));
                        }
                        else if (root.TryGetProperty("stepIndex", out var stepIndexEl) && stepIndexEl.ValueKind == JsonValueKind.Number)
                        {
                            stepIdx = Math.Max(0, Math.Min(stepValues.Length - 1, (int)Math.Round(stepIndexEl.GetDouble())));
                        }
                        else
                        {
                            // When commandValue is not in the list, the index falls back to 0.
                            int found = Array.IndexOf(stepValues, (double)value);
                            stepIdx = found >= 0 ? found : 0;
                        }
                        // The index is stored so that the next rotation moves on from this stop.
                        _dialStepIdx[stepKey] = stepIdx;
                        value = (float)stepValues[stepIdx];
                    }
                    // Ids are required before anything is sent. The stepped path returns either
                    // way, so the directional handling below never runs for it.
                    if (!string.IsNullOrEmpty(aircraftId) && !string.IsNullOrEmpty(commandId))
                    {
                        SendDcsById(aircraftId, commandId, value);
                        _log?.LogVerbose(MODULE_ID, "SDPS-DCSMP", $"DCS stepped selector: {aircraftId}/{commandId} val={value}");
                    }
                    return;
                }

                // Directional commands use cw or ccw settings based on the sign, and zero ticks
                // counts as CCW. Each direction's value defaults to 1.
                string dirAircraftId;
                string dirCommandId;
                float commandValue;
                if (ticks > 0)
                {
                    dirAircraftId = root.TryGetProperty("cwAircraftId", out var cwAircraftEl) ? cwAircraftEl.GetString() ?? "" : "";
                    dirCommandId = root.TryGetProperty("cwCommandId", out var cwCommandEl) ? cwCommandEl.GetString() ?? "" : "";
                    commandValue = root.TryGetProperty("cwValue", out var cwValueEl) && cwValueEl.ValueKind == JsonValueKind.Number ? (float)cwValueEl.GetDouble() : 1f;
                }
                else
                {
                    dirAircraftId = root.TryGetProperty("ccwAircraftId", out var ccwAircraftEl) ? ccwAircraftEl.GetString() ?? "" : "";
                    dirCommandId = root.TryGetProperty("ccwCommandId", out var ccwCommandEl) ? ccwCommandEl.GetString() ?? "" : "";
                    commandValue = root.TryGetProperty("ccwValue", out var ccwValueEl) && ccwValueEl.ValueKind == JsonValueKind.Number ? (float)ccwValueEl.GetDouble() : 1f;
                }

                // Commands that IsICommand accepts skip the aircraft id check and fire with the
                // pulse count from CapDcsPulses.
                if (IsICommand(dirCommandId))
                {
                    await FireICommandAsync(dirCommandId, commandValue, CapDcsPulses(ticks, dirCommandId));
                    return;
                }

                if (!string.IsNullOrEmpty(dirAircraftId) && !string.IsNullOrEmpty(dirCommandId))
                {
                    int iterations = Math.Abs(ticks);
                    // universalCmd is used only when sending the release of a momentary pulse.
                    var libCmd = LookupDcsCommand(dirAircraftId, dirCommandId, out bool universalCmd);
                    string controlType = libCmd?.ControlType ?? "momentary";
                    // A library entry with numeric positions is driven as a selector. The stop is
                    // tracked per aircraft and library id, with no context, so every dial bound to
                    // that command shares it. An unknown stop starts at 0. The lock keeps the
                    // read, clamp and write together. With five positions, stop 3 turned +4 clamps
                    // to stop 4.
                    float[] positions = GetNumericLibraryPositions(libCmd);
                    if (positions != null)
                    {
                        int direction = ticks > 0 ? 1 : -1;
                        string positionKey = dirAircraftId + "|" + libCmd.Id;
                        int fromStop;
                        int toStop;
                        lock (_dcsEncoderStepLock)
                        {
                            fromStop = _dcsEncoderStepIndex.TryGetValue(positionKey, out var storedStop) ? storedStop : 0;
                            toStop = Math.Max(0, Math.Min(positions.Length - 1, fromStop + direction * iterations));
                            _dcsEncoderStepIndex[positionKey] = toStop;
                        }
                        // This sends to the library device and command code directly, with the
                        // position's value.
                        dcs.SendCommand(libCmd.DeviceId, libCmd.CommandCode, positions[toStop]);
                        _log?.LogVerbose(MODULE_ID, "SDPS-DCSMP2", $"DCS encoder selector: {dirAircraftId}/{libCmd.Id} stop {fromStop}->{toStop} of {positions.Length - 1} val={positions[toStop]}");
                        return;
                    }

                    if (libCmd != null && libCmd.IsRelativeKnob())
                    {
                        // Relative knobs get one pulse per capped tick, with 30 ms between pulses
                        // and no delay after the last one.
                        int pulses = CapDcsPulses(ticks, dirCommandId);
                        for (int i = 0; i < pulses; i++)
                        {
                            dcs.SendCommandById(dirAircraftId, dirCommandId, commandValue);
                            if (i < pulses - 1)
                                await Task.Delay(30);
                        }
                        return;
                    }

                    // Toggle and multiposition controls get a single send, whatever the tick
                    // count.
                    if (string.Equals(controlType, "toggle", StringComparison.OrdinalIgnoreCase) || string.Equals(controlType, "multiposition", StringComparison.OrdinalIgnoreCase))
                    {
                        SendDcsById(dirAircraftId, dirCommandId, commandValue);
                        return;
                    }

                    // Momentary is the fallback, including when the library has no entry. Each
                    // pulse presses, waits 50 ms, then releases. The release value
                    // defaults to 0 without a library entry.
                    int momentaryPulses = CapDcsPulses(ticks, dirCommandId);
                    float releaseValue = libCmd?.ReleaseValue ?? 0f;
                    for (int i = 0; i < momentaryPulses; i++)
                    {
                        SendDcsById(dirAircraftId, dirCommandId, commandValue);
                        await Task.Delay(50);
                        SendDcsRelease(dirAircraftId, dirCommandId, libCmd, universalCmd, releaseValue);
                        // The 30 ms gap comes only between pulses, so the last release is not
                        // followed by a delay.
                        if (i < momentaryPulses - 1)
                            await Task.Delay(30);
                    }
                }
            }
            else if (mode == "dcsaxis")
            {
                // An axis dial sends one absolute value per rotation.
                var dcs = DcsControlService.Instance;
                if (!dcs.IsConnected)
                    return;

                string aircraftId = root.TryGetProperty("aircraftId", out var aircraftEl) ? aircraftEl.GetString() ?? "" : "";
                string axisId = root.TryGetProperty("axisId", out var axisIdEl) ? axisIdEl.GetString() ?? "" : "";
                float axisValue = root.TryGetProperty("axisValue", out var axisValueEl) && axisValueEl.ValueKind == JsonValueKind.Number ? (float)axisValueEl.GetDouble() : 0f;

                // Position tracking needs effectiveTicks, axisStep, axisMin and axisMax, all
                // numeric. Without them the configured axisValue is sent unchanged.
                if (root.TryGetProperty("effectiveTicks", out var effTicksEl) && effTicksEl.ValueKind == JsonValueKind.Number
                    && root.TryGetProperty("axisStep", out var axisStepEl) && axisStepEl.ValueKind == JsonValueKind.Number
                    && root.TryGetProperty("axisMin", out var axisMinEl) && axisMinEl.ValueKind == JsonValueKind.Number
                    && root.TryGetProperty("axisMax", out var axisMaxEl) && axisMaxEl.ValueKind == JsonValueKind.Number)
                {
                    double min = axisMinEl.GetDouble();
                    double max = axisMaxEl.GetDouble();
                    bool axisWrap = root.TryGetProperty("axisWrap", out var axisWrapEl) && axisWrapEl.ValueKind == JsonValueKind.True;
                    string axisKey = $"{context}|{aircraftId}|{axisId}";
                    double position;
                    // The first rotation for a context, aircraft and axis sends axisValue as the
                    // starting point and ignores the ticks. Later rotations add the rounded ticks
                    // multiplied by axisStep.
                    if (_dialAxisPos.TryGetValue(axisKey, out var previousPos))
                    {
                        position = previousPos + Math.Round(effectiveTicksOverride ?? effTicksEl.GetDouble()) * axisStepEl.GetDouble();
                        if (axisWrap)
                        {
                            // Wrapping jumps to the opposite end; it does not carry the overshoot
                            // over. With range 0 to 1, step 0.1 and position 0.95, one tick gives
                            // 1.05, which wraps to 0.
                            if (position > max)
                                position = min;
                            else if (position < min)
                                position = max;
                        }
                        else
                        {
                            position = Math.Max(min, Math.Min(max, position));
                        }
                    }
                    else
                    {
                        position = axisValue;
                    }
                    // The position is stored before the send, so the next rotation builds on it.
                    _dialAxisPos[axisKey] = position;
                    axisValue = (float)position;
                }

                // The axis value is sent only when both the aircraft id and the axis id are
                // present.
                if (!string.IsNullOrEmpty(aircraftId) && !string.IsNullOrEmpty(axisId))
                    dcs.SendAxisById(aircraftId, axisId, axisValue);
            }
        }
    }
}
