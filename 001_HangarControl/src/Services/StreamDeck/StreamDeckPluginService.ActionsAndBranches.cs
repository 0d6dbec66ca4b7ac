/*
 * Turns Stream Deck action JSON into effects: SimConnect events, sim and bridge variables,
 * HangarControl variables, keystrokes, X-Plane commands and datarefs, DCS commands and flags. The
 * JSON helpers read values loosely, so a missing or malformed field becomes null or a default
 * instead of an exception. For conditional branches, RunBranchActionAsync asks
 * ResolveActiveBranchAsync for the branch and then passes its action to ExecuteActionAsync.
 * ExecuteBranchSimVarRotation turns dial ticks into a delta for AdjustVariableAsync. Shared
 * dictionaries pair each press with its release by key context, and _lastAdjustWrite lets quick
 * dial clicks build on the last value written.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Input;
using HangarControl.Services.SimConnect;
using HangarControl.Services.XPlane;

namespace HangarControl.Services.StreamDeck;

    public sealed partial class StreamDeckPluginService : IDisposable
    {
        /// <summary>
        /// Dispatches on the action's "type" string. A non-null dialClockwise means the call comes
        /// from a dial turn, and only then does a SimConnect event go through PmdgTurnForDial. A
        /// missing field ends the call quietly, while an unknown type logs a warning.
        /// </summary>
        private async Task ExecuteActionAsync(JsonElement action, bool? dialClockwise = null)
        {
            // Arrays, strings and null actions do nothing.
            if (action.ValueKind != JsonValueKind.Object) return;

            var type = action.TryGetProperty("type", out var t) ? t.GetString() : null;
            if (string.IsNullOrEmpty(type)) return;

            switch (type)
            {
                case "simconnect":
                    {
                        // A missing prefix reads as "none", which means no prefix is added.
                        var prefix = action.TryGetProperty("prefix", out var p) ? p.GetString() : "none";
                        var evName = action.TryGetProperty("event", out var e) ? e.GetString() : null;
                        double val;
                        // Only a JSON number counts, so a string such as "5" sends 0.
                        if (action.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number)
                            val = v.GetDouble();
                        else
                            val = 0;

                        // An empty name stops here, before the prefix is added. For example,
                        // prefix "K:" and event "AP_MASTER" become "K:AP_MASTER", while "L:FOO"
                        // stays as it is because it already has a colon.
                        if (string.IsNullOrEmpty(evName)) return;

                        // Apply prefix only if the event doesn't already contain ':'
                        if (!string.IsNullOrEmpty(prefix) && prefix != "none" && !evName.Contains(":"))
                            evName = prefix + evName;

                        if (dialClockwise.HasValue)
                        {
                            // A non-null name from PmdgTurnForDial replaces both the event name
                            // and the value. When the name is null, the original event and value
                            // are sent.
                            var resolved = PmdgTurnForDial(evName, val, dialClockwise.Value);
                            if (resolved.Item1 != null) { evName = resolved.Item1; val = resolved.Item2; }
                        }
                        await RouteEventAsync(evName, val, true);
                        break;
                    }

                case "simvar":
                    // The whole action object is passed on unchanged.
                    await HandleSimVarAction(action);
                    break;

                case "hcvar":
                    // A value held on HangarControl itself.
                    ExecuteHcVariableAction(action);
                    break;

                case "keyboard":
                    {
                        var chord = action.TryGetProperty("chord", out var c) ? c.GetString() : null;
                        if (string.IsNullOrEmpty(chord)) break;
                        KeyboardSender.SendChord(chord);
                        break;
                    }

                case "xplanecommand":
                    {
                        var cmd = action.TryGetProperty("command", out var c) ? c.GetString() : null;
                        if (string.IsNullOrEmpty(cmd)) break;
                        XPlaneService.SendCommand(cmd);
                        break;
                    }

                case "xplanedataref":
                    {
                        var dr = action.TryGetProperty("dataref", out var d) ? d.GetString() : null;
                        // A missing or non-numeric value sends 0. Converting to float can round
                        // large or very precise values.
                        float val = action.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number ? (float)v.GetDouble() : 0f;
                        if (string.IsNullOrEmpty(dr)) break;
                        XPlaneService.SendDataRef(dr, val);
                        break;
                    }

                case "dcscommand":
                    {
                        // Read aircraftId/commandId, falling back to dcsAircraftId/dcsCommandId.
                        var aircraftId = action.TryGetProperty("aircraftId", out var a) ? a.GetString() : null;
                        // The dcs-prefixed fields are only read when the plain field is missing or
                        // empty.
                        if (string.IsNullOrEmpty(aircraftId) && action.TryGetProperty("dcsAircraftId", out var da))
                            aircraftId = da.GetString();
                        var commandId = action.TryGetProperty("commandId", out var cmd) ? cmd.GetString() : null;
                        if (string.IsNullOrEmpty(commandId) && action.TryGetProperty("dcsCommandId", out var dc))
                            commandId = dc.GetString();

                        // A non-numeric pressValue counts as absent, so dcsValue is tried next. If
                        // both are absent, null is passed and the callee's default applies.
                        float? pressValue = action.TryGetProperty("pressValue", out var pv) && pv.ValueKind == JsonValueKind.Number
                            ? (float)pv.GetDouble() : null;
                        if (pressValue == null && action.TryGetProperty("dcsValue", out var vl) && vl.ValueKind == JsonValueKind.Number)
                            pressValue = (float)vl.GetDouble();

                        // This check runs before the aircraft check, so a command that IsICommand
                        // accepts fires with +1 even when no aircraft id is given.
                        if (IsICommand(commandId))
                        {
                            await FireICommandAsync(commandId, pressValue, +1);
                            break;
                        }
                        // Both ids are needed. If either is empty after the fallbacks, only a
                        // warning is logged.
                        if (!string.IsNullOrEmpty(aircraftId) && !string.IsNullOrEmpty(commandId))
                        {
                            _log?.LogVerbose(MODULE_ID, "SDPS-ACT-DCS",
                                $"Stream Deck DCS command: {aircraftId} / {commandId} val={(pressValue.HasValue ? pressValue.Value.ToString() : "(default)")}");
                            await TapDcsCommandAsync(aircraftId, commandId, pressValue);
                        }
                        else
                            _log?.LogWarning(MODULE_ID, "SDPS-ACT-DCSW",
                                $"Stream Deck DCS command ignored: aircraft='{aircraftId}' command='{commandId}'. The action carried neither aircraftId/commandId nor dcsAircraftId/dcsCommandId.");
                        break;
                    }
                case "flag":
                    {
                        var flagName = action.TryGetProperty("flagName", out var fn) ? fn.GetString() : null;
                        // A missing flagAction toggles the flag. Any value other than toggle, set
                        // or clear does nothing and logs nothing.
                        var flagAction = action.TryGetProperty("flagAction", out var fa) ? fa.GetString() : "toggle";
                        if (string.IsNullOrEmpty(flagName)) return;
                        var flags = FlagRuntimeService.Instance;
                        switch (flagAction)
                        {
                            case "toggle": flags.ToggleFlag(flagName); break;
                            case "set": flags.SetFlagState(flagName, true); break;
                            case "clear": flags.SetFlagState(flagName, false); break;
                        }
                        break;
                    }
                default:
                    _log?.LogWarning(MODULE_ID, "SDPS-W213", $"Stream Deck action type '{type}' is not supported here, nothing was sent.");
                    break;
            }
        }

        private void ExecuteHcVariableAction(JsonElement action)
        {
            // Strip an "HC:" prefix so every way of writing the name lands on the same variable.
            string? name = (ReadJsonString(action, "hcVarName") ?? "").Trim();
            // Example: "  hc: Gear " is trimmed to "hc: Gear". The prefix match ignores case, so
            // it becomes "Gear".
            if (!string.IsNullOrEmpty(name) && name.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                name = name[3..].Trim();
            if (string.IsNullOrEmpty(name))
            {
                _log?.LogWarning(MODULE_ID, "SDPS-W214", "HC Variable action skipped: no variable name configured.");
                return;
            }

            // The value is lower-cased, so "Increase" and "SET" also match below. A missing action
            // means set.
            string? act = (ReadJsonString(action, "hcVarAction") ?? "set").Trim().ToLowerInvariant();
            // A missing, non-numeric, NaN or infinite bound reads as null, which means no bound on
            // that side.
            double? min = ReadJsonNullableDouble(action, "hcVarMin");
            double? max = ReadJsonNullableDouble(action, "hcVarMax");
            var reg = HcVariableRuntime.Instance;

            // Only "set" uses this clamp. With min 0 and max 10, a target of 15 stores 10. If min
            // is greater than max, max wins: with min 5 and max 3, the value 4 becomes 5 and then
            // 3.
            void ClampInto(double v)
            {
                if (min.HasValue && v < min.Value) v = min.Value;
                if (max.HasValue && v > max.Value) v = max.Value;
                reg.Set(name, v);
            }

            switch (act)
            {
                case "increase":
                case "increment":
                    // The step defaults to 1.0. The bounds are passed to the registry rather than
                    // applied here.
                    reg.Increment(name, ReadJsonDouble(action, "hcVarValue", 1.0), min, max);
                    break;
                case "decrease":
                case "decrement":
                    reg.Decrement(name, ReadJsonDouble(action, "hcVarValue", 1.0), min, max);
                    break;
                case "set":
                    {
                        // A missing hcVarValue sets the variable to 0, clamped into the bounds.
                        double target = ReadJsonDouble(action, "hcVarValue", 0.0);
                        ClampInto(target);
                        break;
                    }
                default:
                    {
                        _log?.LogWarning(MODULE_ID, "SDPS-W215",
                            $"HC Variable action '{act}' is not supported (set, increase or decrease). Variable '{name}' was not changed.");
                        break;
                    }
            }
        }

        /// <summary>
        /// Only JSON strings are returned. A number or boolean gives null, not its text.
        /// </summary>
        private static string? ReadJsonString(JsonElement e, string name)
            => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;

        /// <summary>
        /// Accepts a JSON number or a numeric string parsed with the invariant culture. "1.5" gives
        /// 1.5, but "1,5" fails because NumberStyles.Float allows no group separators, so it gives
        /// null.
        /// </summary>
        private static double? ReadJsonNullableDouble(JsonElement e, string name)
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)) return null;
            double val;
            if (p.ValueKind == JsonValueKind.Number) val = p.GetDouble();
            else if (p.ValueKind == JsonValueKind.String &&
                     double.TryParse(p.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)) val = parsed;
            else return null;
            // double.TryParse accepts text such as "NaN" and "Infinity". This check makes those
            // read as absent.
            return double.IsNaN(val) || double.IsInfinity(val) ? null : val;
        }

        private static double ReadJsonDouble(JsonElement e, string name, double fallback)
            => ReadJsonNullableDouble(e, name) ?? fallback;

        /// <summary>
        /// Clamps to the int range before rounding so the cast cannot overflow. For example, 3e10
        /// gives int.MaxValue. Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private static int ReadJsonInt(JsonElement e, string name, int fallback)
        {
            double? v = ReadJsonNullableDouble(e, name);
            return v is double d
                ? (int)Math.Round(Math.Max(int.MinValue, Math.Min(int.MaxValue, d)))
                : fallback;
        }

        /// <summary>
        /// Adds <paramref name="delta"/> to a runtime variable and clamps it into
        /// <paramref name="min"/>..<paramref name="max"/>, with optional wrap around.
        /// </summary>
        private async Task AdjustVariableAsync(string simVar, string? units, double delta,
            double? min, double? max, bool wrap, string where)
        {
            // Input is trimmed first. An empty name returns without a log.
            simVar = simVar.Trim();
            if (simVar.Length == 0) return;

            // An L: variable is read and written through the bridge.
            if (simVar.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            {
                // Only the part after "L:" goes to the bridge. If current is 5 and delta is 1,
                // WrapOrClamp receives 6 together with the bounds.
                string name = simVar[2..];
                double current = await BridgeService.GetAsync(name);
                // A failed read (NaN) writes nothing rather than a value computed from it.
                if (double.IsNaN(current)) return;
                await BridgeService.SetAsync(name, WrapOrClamp(current + delta, min, max, wrap));
                return;
            }

            // A B: variable fires its event with the adjusted value.
            if (simVar.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
            {
                // The read uses the full "B:" name, but the event that fires drops the prefix.
                double current = await BridgeService.GetAsync(simVar);
                // A failed read (NaN) writes nothing rather than a value computed from it.
                if (double.IsNaN(current)) return;
                await BridgeService.TriggerBEventWithParamsAsync(simVar[2..], WrapOrClamp(current + delta, min, max, wrap));
                return;
            }

            // An HC: variable lives in the runtime registry instead of the simulator.
            if (simVar.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
            {
                // The text after "HC:" is trimmed. The same registry variable is used by
                // ExecuteHcVariableAction.
                string name = simVar[3..].Trim();
                if (name.Length == 0) return;
                var reg = HcVariableRuntime.Instance;
                reg.Set(name, WrapOrClamp(reg.Get(name) + delta, min, max, wrap));
                return;
            }

            // An explicit "A:" name or a name with no colon is treated as a SimConnect variable.
            // Other prefixes fall through to the warning below.
            bool explicitA = simVar.StartsWith("A:", StringComparison.OrdinalIgnoreCase);
            if (explicitA || !simVar.Contains(':'))
            {
                string name = explicitA ? simVar[2..].Trim() : simVar;
                if (name.Length == 0) return;
                var sim = SimConnectService.Instance;
                // Being offline only logs a verbose message, so each dial turn made while
                // disconnected is dropped.
                if (!sim.IsConnected)
                {
                    _log?.LogVerbose(MODULE_ID, "SDPS-V215", $"Adjust variable ({where}) skipped, not connected to the sim: {name}");
                    return;
                }
                var reader = sim.SimVarReader;
                if (reader == null) return;

                // Reads fall back to "number" units. Writes pass null when no units are
                // configured.
                string readUnits  = string.IsNullOrWhiteSpace(units) ? "number" : units.Trim();
                string? writeUnits = string.IsNullOrWhiteSpace(units) ? null : units.Trim();

                // On the first turn for a variable with no value yet, it subscribes, waits 120 ms
                // and tries once more. If there is still no value, that turn is lost and a warning
                // is logged.
                if (!reader.TryGetValue(name, readUnits, out double current))
                {
                    await reader.SubscribeAsync(name, readUnits);
                    await Task.Delay(120);
                    if (!reader.TryGetValue(name, readUnits, out current))
                    {
                        _log?.LogWarning(MODULE_ID, "SDPS-W216", $"Adjust variable ({where}) skipped, no live value available yet for A:{name} ({readUnits}).");
                        return;
                    }
                }

                // Compound on the client's own last write while that write is still
                // fresh, otherwise quick encoder clicks resend one target. A pause
                // longer than half a second falls back to a fresh simulator read.
                string pendingKey = name + "|" + readUnits;
                // TicksPerSecond / 2 is half a second. Example: the sim reports 4 and a click
                // writes 5. A second click 200 ms later starts from 5 and writes 6, even though
                // the sim may still report 4. The key includes the units, so the same variable
                // read in different units is tracked separately.
                long now = DateTime.UtcNow.Ticks;
                if (_lastAdjustWrite.TryGetValue(pendingKey, out var tracked)
                    && now - tracked.Item2 < TimeSpan.TicksPerSecond / 2)
                    current = tracked.Item1;

                double target = WrapOrClamp(current + delta, min, max, wrap);
                reader.WriteSimVar(name, target, writeUnits);
                // Stores the target and the time of this write. The next click within half a
                // second starts from this target.
                _lastAdjustWrite[pendingKey] = (target, now);
                return;
            }

            // For example, a "K:" event name reaches this warning.
            _log?.LogWarning(MODULE_ID, "SDPS-W217",
                $"Adjust variable ({where}): '{simVar}' cannot be adjusted by turning a dial. Use an L:, A:, B: or HC: variable, or Execute Actions mode.");
        }

        /// <summary>
        /// A branch has a second layer only when altRotationMode is a non-empty string other than
        /// "none".
        /// </summary>
        private static bool BranchHasSecondLayer(JsonElement b)
        {
            var m = ReadJsonString(b, "altRotationMode");
            return !string.IsNullOrEmpty(m) && m != "none";
        }

        private static bool AnyBranchHasSecondLayer(JsonElement root)
        {
            // A missing or non-array conditionalBranches means no second layer.
            if (root.TryGetProperty("conditionalBranches", out var arr) && arr.ValueKind == JsonValueKind.Array)
                return arr.EnumerateArray().Any(BranchHasSecondLayer);
            return false;
        }

        /// <summary>
        /// Builds a branch-shaped element from the alt* fields so that the code for normal branches
        /// can run the second layer. Values are copied through their raw JSON text, so their types
        /// stay the same. Absent fields are left out, so readers such as
        /// ExecuteBranchSimVarRotation fall back to their defaults, for example an increment of
        /// 1.0.
        /// </summary>
        private static JsonElement BranchSecondLayerView(JsonElement b)
        {
            var o = new JsonObject();

            void Copy(string from, string to)
            {
                if (b.TryGetProperty(from, out var v))
                    o[to] = JsonNode.Parse(v.GetRawText());
            }

            Copy("name", "name");
            // A missing or non-string altRotationMode gives a null rotationMode.
            o["rotationMode"] = (JsonNode?)ReadJsonString(b, "altRotationMode");
            Copy("altSimVar", "simVar");
            Copy("altSimVarUnits", "simVarUnits");
            Copy("altIncrement", "increment");
            Copy("altFineIncrement", "fineIncrement");
            Copy("altMinValue", "minValue");
            Copy("altMaxValue", "maxValue");
            // Only JSON true or the string "yes" gives true. The string "true" or the number 1
            // gives false.
            o["wrapAround"] = (JsonNode?)(b.TryGetProperty("altWrapAround", out var wa) && (wa.ValueKind == JsonValueKind.True || (wa.ValueKind == JsonValueKind.String && wa.GetString() == "yes")));
            Copy("altCwAction", "cwAction");
            Copy("altCcwAction", "ccwAction");
            // The result is a new standalone element, built only from the copied values.
            return JsonSerializer.SerializeToElement(o);
        }

        /// <summary>
        /// Resolves which branch of an action's conditionalBranches set is active for a key.
        /// <para>In "press"/"touch" modes the branch tracked for the key context is used.</para>
        /// <para>In condition modes the branches are evaluated with Default last; the first
        /// matching one wins, or in "conditions_press"/"conditions_touch" the tracked branch
        /// while it still matches.</para>
        /// <para>When no branches are configured or none matches, no branch is returned.</para>
        /// </summary>
        private async Task<(int index, JsonElement? branch)> ResolveActiveBranchAsync(
            string? context, JsonElement root)
        {
            // Returns index -1 and no branch when the array is missing, not an array, or empty.
            if (!root.TryGetProperty("conditionalBranches", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return (-1, null);
            var branches = arr.EnumerateArray().ToList();
            if (branches.Count == 0) return (-1, null);

            // A missing mode means "conditions". Any mode other than the four named below takes
            // the plain first-match path at the end.
            string switchMode = ReadJsonString(root, "branchSwitchMode") ?? "conditions";
            // The tracked index comes from _encoderActiveBranch under this key's context. It is -1
            // when there is no context or nothing has been tracked.
            int tracked = !string.IsNullOrEmpty(context) && _encoderActiveBranch.TryGetValue(context, out var cur) ? cur : -1;

            // Press and touch stepping pick the branch directly, never the conditions.
            if (switchMode == "press" || switchMode == "touch")
            {
                // A tracked index out of range, such as 3 when only two branches remain, falls
                // back to branch 0.
                int chosen = tracked >= 0 && tracked < branches.Count ? tracked : 0;
                return (chosen, branches[chosen]);
            }

            // A condition mode evaluates every branch, Default last as its fallback.
            var eligible = new List<int>();
            // Every branch's condition is awaited. The eligible list holds original indices in
            // evaluation order, so Default comes last.
            foreach (var (i, b) in OrderBranchesDefaultLast(branches))
                if (await BranchMatchesAsync(b)) eligible.Add(i);
            if (eligible.Count == 0)
                return (-1, null);

            if (switchMode == "conditions_press" || switchMode == "conditions_touch")
            {
                // Example: with eligible [2, 0], a tracked 0 stays on branch 0, while a tracked 1
                // moves to branch 2.
                int chosen = eligible.Contains(tracked) ? tracked : eligible[0];
                return (chosen, branches[chosen]);
            }

            // Plain condition mode takes the first match in evaluation order.
            return (eligible[0], branches[eligible[0]]);
        }

        /// <summary>
        /// Runs the action stored under <paramref name="actionProp"/> on the currently
        /// winning conditional branch, or does nothing when no branch has one.
        /// </summary>
        private async Task RunBranchActionAsync(string? context, JsonElement root, string actionProp)
        {
            var (idx, branch) = await ResolveActiveBranchAsync(context, root);
            // A missing branch, or a branch whose actionProp is not an object, is logged at
            // verbose level with the resolved index.
            if (branch is not JsonElement b || !b.TryGetProperty(actionProp, out var act) || act.ValueKind != JsonValueKind.Object)
            {
                _log?.LogVerbose(MODULE_ID, "SDPS-BA01", $"Branch {actionProp}: nothing to run (branch {idx}), context={context}");
                return;
            }
            string? type = ReadJsonString(act, "type");
            // "none" means no action is configured.
            if (string.IsNullOrEmpty(type) || type == "none") return;

            // DCS commands go to FireDialDcsPress as a momentary press instead of
            // ExecuteActionAsync, and IsICommand is not checked here. The value falls back from
            // pressValue to dcsValue to 1.0, and numeric strings are accepted. The press key is
            // the context and the property name joined by an underscore, such as "ctx1_cwAction".
            if (type == "dcscommand")
            {
                string? aircraft = ReadJsonString(act, "aircraftId");
                if (string.IsNullOrEmpty(aircraft)) aircraft = ReadJsonString(act, "dcsAircraftId");
                string? command = ReadJsonString(act, "commandId");
                if (string.IsNullOrEmpty(command)) command = ReadJsonString(act, "dcsCommandId");
                double val = ReadJsonNullableDouble(act, "pressValue") ?? ReadJsonNullableDouble(act, "dcsValue") ?? 1.0;
                FireDialDcsPress($"{context}_{actionProp}", aircraft ?? "", command ?? "", (float)val, "momentary");
            }
            else
            {
                // No dial direction is passed, so PMDG turn resolution is not applied to branch
                // actions.
                await ExecuteActionAsync(act);
            }
            _log?.LogVerbose(MODULE_ID, "SDPS-BA02", $"Branch {actionProp}: ran {type} on branch {idx}, context={context}");
        }

        // Rotates a simVar by the turns delivered this message, using the branch's
        // own step sizes (a branch may have its own increment/fineIncrement).
        private async Task ExecuteBranchSimVarRotation(JsonElement branch, int ticks, bool pressed)
        {
            // A branch without a simVar does nothing.
            string? simVar = ReadJsonString(branch, "simVar");
            if (string.IsNullOrEmpty(simVar)) return;
            double increment = ReadJsonDouble(branch, "increment", 1.0);
            double fine = ReadJsonDouble(branch, "fineIncrement", 0.1);
            // Holding the dial down switches to the fine step. Example: -3 ticks with increment 2
            // gives -6. With the dial held and fineIncrement 0.1, it gives -0.3.
            double perTick = pressed ? fine : increment;
            double delta = ticks * perTick;
            // Any exception from the adjustment is caught and logged at verbose level only, so the
            // dial keeps working.
            try
            {
                // Only JSON true turns wrapping on here. BranchSecondLayerView has already turned
                // "yes" into true.
                bool wrap = branch.TryGetProperty("wrapAround", out var wr) && wr.ValueKind == System.Text.Json.JsonValueKind.True;
                await AdjustVariableAsync(simVar, ReadJsonString(branch, "simVarUnits"), delta,
                    ReadJsonNullableDouble(branch, "minValue"), ReadJsonNullableDouble(branch, "maxValue"), wrap, "branch");
            }
            catch (Exception ex)
            {
                _log?.LogVerbose(MODULE_ID, "SDPS-CE10", $"Branch SimVar rotation error: {ex.Message}");
            }
        }

        private async Task HandleKeyUp(string clientId, JsonElement root)
        {
            // Any action other than the four handled below is ignored on key-up.
            var action = root.TryGetProperty("action", out var a) ? a.GetString() : null;

            if (action == "hcbinding")
            {
                HandleHcBindingEdge(clientId, root, pressed: false);
                return;
            }

            // A DCS command held by this key is released by its context, so a tap on
            // one key cannot release another key's hold.
            if (action == "dcscommand")
            {
                var ctx = ReadJsonString(root, "context") ?? "";
                // This removes the hold only when this key's context had one. An empty context
                // never matches.
                bool releasedHeld = !string.IsNullOrEmpty(ctx) && _heldDcsKeys.TryRemove(ctx, out _);

                // A release replayed after a reconnect that matches no hold is stale.
                if (root.TryGetProperty("replayed", out var rr)
                    && rr.ValueKind == JsonValueKind.True && !releasedHeld)
                {
                    _log?.LogVerbose(MODULE_ID, "SDPS-DCS07",
                        $"DCS release replayed after reconnect skipped, already released: context={ctx}");
                    return;
                }

                // A release that is not a replay reaches here even without a recorded hold, such
                // as after a plain tap.
                HandleDcsCommandKeyUp(root);
            }
            else if (action == "simvar")
            {
                // The same handler as for a press gets the full message.
                await HandleSimVarAction(root);
            }
            else if (action == "simconnect")
            {
                await HandleSimConnectAction(root);
            }
        }

        /// <summary>
        /// Feeds a non-streaming key's press or release into the live binding engines,
        /// so a virtual button drives exactly the bindings a physical one drives.
        /// </summary>
        private void HandleHcBindingEdge(string clientId, JsonElement root, bool pressed)
        {
            // An edge is resolved in one of three ways: with no context, every edge resolves the
            // key again; a press resolves it and stores it; a release reuses what its press
            // stored.
            string? key = ReadJsonString(root, "context");
            string? serial;
            int column;
            int row;
            bool isEncoder;

            if (string.IsNullOrEmpty(key))
            {
                // Without a context the key is resolved on every edge.
                var identity = ResolveHcKeyTarget(root);
                serial = identity.Item1;
                column = identity.Item2;
                row = identity.Item3;
                isEncoder = identity.Item4;
            }
            else if (pressed)
            {
                // Resolved once, here, and remembered so the release pairs by context.
                var identity = ResolveHcKeyTarget(root);
                serial = identity.Item1;
                column = identity.Item2;
                row = identity.Item3;
                isEncoder = identity.Item4;
                // A second press with the same context overwrites the stored entry. The release
                // then injects the coordinates seen at the press, even if the message would now
                // resolve to a different key.
                _heldHcKeys[key] = new HeldHcKey { ClientId = clientId, Serial = serial, Column = column, Row = row, IsEncoder = isEncoder };
            }
            else
            {
                if (!_heldHcKeys.TryRemove(key, out var held))
                {
                    // The press never arrived, so there is nothing to release.
                    _log?.LogVerbose(MODULE_ID, "SDPS-HCB2",
                        $"HC Binding release ignored, its press was never seen: context={key}");
                    return;
                }
                serial = held.Serial;
                column = held.Column;
                row = held.Row;
                isEncoder = held.IsEncoder;
            }

            // With a context, press and release send the same serial, column, row and encoder
            // flag.
            StreamDeckBindingRegistry.Instance.Inject(serial, column, row, pressed, isEncoder);
        }
    }
