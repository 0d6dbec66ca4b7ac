/*
 * Turns Stream Deck plugin messages, read as JSON elements, into simulator input: SimConnect
 * events, L:/A:/B: variable writes through the bridge or SimVar reader, keyboard chords, X-Plane
 * commands and datarefs, runtime flags, conditional branches and DCS commands. Presses that need a
 * matching release are recorded per client in the held-key dictionaries, so ReleaseHeldForClient
 * can send the key-ups when that client disconnects. DCS momentary presses schedule their own
 * release on a background task after a short delay. DCS commands are looked up in the aircraft
 * library first, and the universal command list is the fallback.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.DCS.AircraftLibrary;
using HangarControl.Services.SimConnect;
using HangarControl.Services.Input;
using HangarControl.Services.VJoy;
using HangarControl.Services.XPlane;

namespace HangarControl.Services.StreamDeck;

public sealed partial class StreamDeckPluginService : IDisposable
{
    /// <summary>
    /// Records a DCS press that carries holdsRelease=true, keyed by its context, so a disconnect
    /// can still send its key-up; any other press removes that context's entry. Clone() is needed
    /// because the stored element must outlive the JsonDocument the message was parsed from.
    /// </summary>
    private void TrackDcsKeyHold(string clientId, JsonElement root)
    {
        string? context = ReadJsonString(root, "context");
        // A press without a context is never tracked, so it cannot be released on disconnect.
        if (string.IsNullOrEmpty(context)) return;
        if (root.TryGetProperty("holdsRelease", out JsonElement h)
            && h.ValueKind == JsonValueKind.True)
            _heldDcsKeys[context] = new HeldDcsKey { ClientId = clientId, Press = root.Clone() };
        else
            _heldDcsKeys.TryRemove(context, out _);
    }

    /// <summary>
    /// Releases every input the given client left held, across HC Binding keys, DCS keys and vJoy
    /// dial buttons. It then drops that client's queued dial turns. Each loop walks a ToArray
    /// snapshot so entries can be removed while iterating. TryRemove is checked so an entry already
    /// released elsewhere is not released twice. A failed release is logged and the loop moves on
    /// to the next entry.
    /// </summary>
    private void ReleaseHeldForClient(string clientId)
    {
        int n = 0;
        foreach (var kv in _heldHcKeys.ToArray())
        {
            if (kv.Value.ClientId != clientId) continue;
            if (!_heldHcKeys.TryRemove(kv.Key, out var h)) continue;
            // Injecting with pressed=false sends the release for the recorded key or encoder
            // position.
            try
            { StreamDeckBindingRegistry.Instance.Inject(h.Serial, h.Column, h.Row, false, h.IsEncoder); n++; }
            catch (Exception ex)
            { _log?.LogWarning(MODULE_ID, "SDPS-W220", $"Release of a held HC Binding key failed: {ex.Message}"); }
        }
        foreach (var kv in _heldDcsKeys.ToArray())
        {
            if (kv.Value.ClientId != clientId) continue;
            if (!_heldDcsKeys.TryRemove(kv.Key, out var held)) continue;
            // The stored press message is replayed through the normal key-up handler, which sends
            // the matching DCS release.
            try { HandleDcsCommandKeyUp(held.Press); n++; }
            catch (Exception ex)
            { _log?.LogWarning(MODULE_ID, "SDPS-W221", $"Release of a held DCS key failed: {ex.Message}"); }
        }
        foreach (var kv in _heldVJoyDials.ToArray())
        {
            if (kv.Value.ClientId != clientId) continue;
            if (!_heldVJoyDials.TryRemove(kv.Key, out var h)) continue;
            // The dial's down marker under the same key is cleared as well, so a later press
            // starts from a released state.
            _vjoyDialDown.TryRemove(kv.Key, out _);
            try { VJoyService.Instance.SetButton(h.Device, h.Button, false); n++; }
            catch (Exception ex)
            { _log?.LogWarning(MODULE_ID, "SDPS-W222", $"Release of a held vJoy dial button failed: {ex.Message}"); }
        }
        // Only turns queued by this client are removed, under each queue's Gate lock, and other
        // clients' pending turns stay queued.
        foreach (var q in _dialQueues.Values)
            lock (q.Gate) q.Turns.RemoveAll(t => t.ClientId == clientId);
        // Nothing is logged when the client held nothing or every release failed.
        if (n > 0) _log?.LogInfo(MODULE_ID, "SDPS-REL1",
            $"Stream Deck plugin {clientId} dropped while holding {n} input(s); released them.");
    }

    /// <summary>
    /// Opens the HC binding editor for the key or encoder in the message. The window is created
    /// inside Dispatcher.BeginInvoke because WPF windows must be built on the UI thread. When
    /// Application.Current is null, nothing opens. Errors are caught inside the queued callback,
    /// because they happen there and not in this method.
    /// </summary>
    private void HandleOpenHcBinding(JsonElement root)
    {
        var (serial, column, row, encoder, pc, pr) = ResolveHcKeyTarget(root);
        string displayName = root.TryGetProperty("name", out JsonElement name)
            ? (name.GetString() ?? "Stream Deck Key") : "Stream Deck Key";
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // Without an active profile, the editor receives Guid.Empty as the profile id.
                Guid profileId = new ProfileStore().GetActiveProfile()?.Id ?? Guid.Empty;
                Views.StreamDeck.StreamDeckBindingWindow.ShowFor(
                    profileId, serial, column, row,
                    encoderContext: encoder,
                    keyName: displayName,
                    physicalColumn: pc, physicalRow: pr);
            }
            catch (Exception ex)
            { _log?.LogError(MODULE_ID, "SDPS-HCB1", $"Open HC binding editor error: {ex.Message}", ex); }
        }));
    }

    /// <summary>
    /// Routes by a case-insensitive prefix, which is stripped before dispatch except for A:. For
    /// example, "K:AP_MASTER" with value 1.7 becomes SendEvent("AP_MASTER", 1), because the int
    /// cast truncates. A non-numeric "value" makes GetDouble throw.
    /// </summary>
    private async Task HandleSimConnectAction(JsonElement root)
    {
        string? evt = root.TryGetProperty("event", out var a) ? a.GetString() : null;
        double value = root.TryGetProperty("value", out var v) ? v.GetDouble() : 0;

        if (string.IsNullOrEmpty(evt)) return;

        if (evt.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
        {
            ActionExecutor.ExecuteHcComposedAction(evt.Substring(3));
        }
        else if (evt.StartsWith("K:", StringComparison.OrdinalIgnoreCase))
        {
            SimConnectService.SendEvent(evt.Substring(2), (int)value);
        }
        else if (evt.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
        {
            await BridgeService.SetAsync(evt.Substring(2), value);
        }
        else if (evt.StartsWith("H:", StringComparison.OrdinalIgnoreCase))
        {
            await BridgeService.TriggerHAsync(evt.Substring(2), value);
        }
        else if (evt.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
        {
            string varName = evt.Substring(2);
            // A value of 0 is passed as no parameter, so a B: event cannot be sent with an
            // explicit 0 argument.
            double? p = value != 0 ? value : null;
            await BridgeService.TriggerBEventWithParamsAsync(varName, p);
        }
        else if (evt.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
        {
            // Aircraft variable: the full reference, prefix included
            await BridgeService.SetAsync(evt, value);
        }
        else
        {
            // A string without a known prefix is sent whole as a SimConnect event name.
            SimConnectService.SendEvent(evt, (int)value);
        }
    }

    /// <summary>
    /// Handles a SimVar write. Missing fields default to type lvar, action set and value 0, and a
    /// missing name does nothing. Type names are compared case-insensitively. In the L:Var branch
    /// the action is compared exactly, so an unrecognised action such as "Toggle" ends up writing
    /// varValue as if it were set.
    /// </summary>
    private async Task HandleSimVarAction(JsonElement root)
    {
        string varType = ReadJsonString(root, "varType") ?? "lvar";
        string? varName = ReadJsonString(root, "varName");
        string varAction = ReadJsonString(root, "varAction") ?? "set";
        double varValue = ReadJsonDouble(root, "varValue", 0);
        string? varUnits = ReadJsonString(root, "varUnits");

        if (string.IsNullOrEmpty(varName)) return;

        if (string.Equals(varType, "avar", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(varType, "custom", StringComparison.OrdinalIgnoreCase))
        {
            // Aircraft SimVar writes: toggle/pulse go through the live reader,
            // everything else is encoded with LVarActionCodec.
            await HandleSimVarAVarAction(varName.Trim(), varAction, varValue, varUnits);
        }
        else if (string.Equals(varType, "bvar", StringComparison.OrdinalIgnoreCase))
        {
            await HandleSimVarBVarAction(varName.Trim(), varAction, varValue);
        }
        else if (string.Equals(varType, "lvar", StringComparison.OrdinalIgnoreCase))
        {
            // Normalised to lowercase so the later == "lvar" checks match even when the incoming
            // type was "LVar".
            varType = "lvar";

            double currentValue = 0;
            double newValue = varValue;

            // The current value is read only for non-set actions. If the read fails, toggle,
            // increment and decrement are skipped rather than computed from 0.
            if (varAction != "set")
            {
                try
                {
                    if (varType == "lvar")
                    {
                        currentValue = await BridgeService.GetAsync(varName);
                    }
                }
                catch { currentValue = double.NaN; }
                // A failed read comes back as NaN.
                if (double.IsNaN(currentValue) && varAction is "toggle" or "increment" or "decrement")
                {
                    _log?.LogWarning(MODULE_ID, "SDPS-W213", $"L:Var {varAction} skipped, could not read {varName}");
                    return;
                }
            }

            switch (varAction)
            {
                case "toggle":
                    // A value above 0.5 counts as on: 0.7 becomes 0, and 0.3 becomes 1.
                    newValue = currentValue > 0.5 ? 0 : 1;
                    break;
                case "increment":
                    // No clamping is applied: current 2 with step 0.5 writes 2.5, and decrement
                    // would write 1.5.
                    newValue = currentValue + varValue;
                    break;
                case "decrement":
                    newValue = currentValue - varValue;
                    break;
                // The pulse writes varValue and waits 50 ms. The final write below then sets 0, so
                // varValue 1 produces the sequence 1, then 0.
                case "pulse":
                    await BridgeService.SetAsync(varName, varValue);
                    await Task.Delay(50);
                    newValue = 0;
                    break;
            }

            if (varType == "lvar")
            {
                // For set, and for actions without a case, newValue is still varValue.
                await BridgeService.SetAsync(varName, newValue);
            }
        }
        else
        {
            _log?.LogWarning(MODULE_ID, "SDPS-W211", $"SimVar Write type '{varType}' is not supported, nothing was written to '{varName}'. Use LVar, AVar, BVar or Custom SimVar.");
        }
    }

    /// <summary>
    /// Writes an aircraft SimVar, accepting the name with or without the A: prefix. Toggle and
    /// pulse need the live value from the SimVarReader. If that value is not cached, the method
    /// subscribes, waits 120 ms and retries once, then gives up with a warning. Without a reader,
    /// the method returns silently.
    /// </summary>
    private async Task HandleSimVarAVarAction(string varName, string varAction, double varValue, string? varUnits)
    {
        string fullName = varName.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? varName : "A:" + varName;
        string bare = fullName.Substring(2);
        string units = string.IsNullOrWhiteSpace(varUnits) ? string.Empty : varUnits.Trim();
        string mode = (varAction ?? "set").ToLowerInvariant();

        if (mode == "toggle" || mode == "pulse")
        {
            SimVarReader? reader = SimConnectService.Instance.SimVarReader;
            if (reader == null) return;

            // Reads default to the "number" unit when none is given, while writes pass null,
            // leaving the unit choice to WriteSimVar.
            string readUnits = units.Length > 0 ? units : "number";
            string? writeUnits = units.Length > 0 ? units : null;

            if (!reader.TryGetValue(bare, readUnits, out double current))
            {
                await reader.SubscribeAsync(bare, readUnits);
                await Task.Delay(120);
                if (!reader.TryGetValue(bare, readUnits, out current))
                {
                    _log?.LogWarning(MODULE_ID, "SDPS-W210", $"A:Var {mode} skipped, no live value available yet for: {bare}");
                    return;
                }
            }

            if (mode == "toggle")
            {
                // Toggle compares the absolute value with 0.5: -1 writes 0, and 0.2 writes 1.
                reader.WriteSimVar(bare, Math.Abs(current) < 0.5 ? 1d : 0d, writeUnits);
                return;
            }

            // A pulse writes varValue, waits 50 ms and then restores the value read before the
            // pulse, rather than writing 0.
            reader.WriteSimVar(bare, varValue, writeUnits);
            await Task.Delay(50);
            reader.WriteSimVar(bare, current, writeUnits);
            return;
        }

        // Set, increment and decrement are encoded by LVarActionCodec into one event string sent
        // with parameter 0. Any unrecognised mode falls to Set, and varUnits is not included in
        // the spec.
        var spec = new LVarActionCodec.Spec { Name = fullName };
        switch (mode)
        {
            case "increment":
                spec.Action = LVarActionCodec.Mode.Increment;
                spec.Step = varValue;
                break;
            case "decrement":
                spec.Action = LVarActionCodec.Mode.Decrement;
                spec.Step = varValue;
                break;
            default:
                spec.Action = LVarActionCodec.Mode.Set;
                spec.Value = varValue;
                break;
        }
        SimConnectService.SendEvent(LVarActionCodec.Encode(spec), 0);
    }

    /// <summary>
    /// Writes a B: variable, accepting the name with or without the prefix; only a prefixed name is
    /// trimmed. Toggle, increment and decrement first read the current value, and a failed read
    /// skips the write with a warning. Set, pulse and unknown modes write without reading.
    /// </summary>
    private async Task HandleSimVarBVarAction(string varName, string varAction, double varValue)
    {
        string bare = varName.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? varName.Substring(2).Trim() : varName;
        if (bare.Length == 0) return;

        string mode = (varAction ?? "set").ToLowerInvariant();
        double currentValue = 0;

        if (mode == "toggle" || mode == "increment" || mode == "decrement")
        {
            // BEventReadWrite supplies separate names for reading and writing. When the write name
            // ends in "_Toggle" (ordinal, case-sensitive), a toggle just fires that event with no
            // read.
            var (readBare, writeBare) = HcLVarBridge.BEventReadWrite(bare);
            if (mode == "toggle" && writeBare.EndsWith("_Toggle", StringComparison.Ordinal))
            {
                await BridgeService.TriggerBEventAsync(writeBare, null);
                return;
            }
            // From here on, writes go to the write name while the read still uses readBare.
            bare = writeBare;
            try
            {
                currentValue = await BridgeService.GetAsync("B:" + readBare);
                // The bridge reports a failed read as NaN rather than throwing.
                if (double.IsNaN(currentValue)) throw new InvalidOperationException("no value");
            }
            catch (Exception ex)
            {
                _log?.LogWarning(MODULE_ID, "SDPS-W212", $"B:Var {mode} skipped, could not read B:{readBare}: {ex.Message}");
                return;
            }
        }

        switch (mode)
        {
            case "toggle":
                // Same 0.5 threshold as the L:Var toggle: a read of 1 writes 0.
                await BridgeService.SetBVarAsync(bare, currentValue > 0.5 ? 0 : 1);
                break;
            case "increment":
                await BridgeService.SetBVarAsync(bare, currentValue + varValue);
                break;
            case "decrement":
                await BridgeService.SetBVarAsync(bare, currentValue - varValue);
                break;
            case "pulse":
                // The pulse writes varValue, waits 50 ms and then writes 0.
                await BridgeService.SetBVarAsync(bare, varValue);
                await Task.Delay(50);
                await BridgeService.SetBVarAsync(bare, 0);
                break;
            default:
                // Set and any unrecognised mode write varValue directly.
                await BridgeService.SetBVarAsync(bare, varValue);
                break;
        }
    }

    /// <summary>
    /// The chord string is passed to KeyboardSender unchanged; a missing or empty chord sends
    /// nothing.
    /// </summary>
    private void HandleKeyboardAction(JsonElement root)
    {
        string? chord = root.TryGetProperty("chord", out var c) ? c.GetString() : null;
        if (!string.IsNullOrEmpty(chord))
            KeyboardSender.SendChord(chord);
    }

    private void HandleXPlaneCommandAction(JsonElement root)
    {
        // A missing or empty command is ignored.
        string? command = root.TryGetProperty("command", out var c) ? c.GetString() : null;
        if (!string.IsNullOrEmpty(command))
            XPlaneService.SendCommand(command);
    }

    private void HandleXPlaneDataRefAction(JsonElement root)
    {
        string? dataRef = root.TryGetProperty("dataref", out var d) ? d.GetString() : null;
        // The value is narrowed to float, so doubles beyond float precision are rounded, and a
        // missing value sends 0.
        float value = root.TryGetProperty("value", out var v) ? (float)v.GetDouble() : 0f;
        if (!string.IsNullOrEmpty(dataRef))
            XPlaneService.SendDataRef(dataRef, value);
    }

    /// <summary>
    /// Applies a flag action. "toggle" is the default only when flagAction is absent. A JSON null
    /// or an unknown action matches no case and changes nothing.
    /// </summary>
    private void HandleFlagAction(JsonElement root)
    {
        string? flagName = root.TryGetProperty("flagName", out var n) ? n.GetString() : null;
        string? flagAction = root.TryGetProperty("flagAction", out var a) ? a.GetString() : "toggle";
        if (string.IsNullOrEmpty(flagName)) return;

        var flags = FlagRuntimeService.Instance;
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

    /// <summary>
    /// Execute a `kind:"conditional"` action by evaluating conditions
    /// against live simulator state, then running the corresponding true/false branch.
    /// </summary>
    /// <param name="clientId">WebSocket client the action came from.</param>
    /// <param name="root">JSON root element with context, conditionLogic, conditions, trueAction, falseAction.</param>
    private async Task HandleConditionalAction(string clientId, JsonElement root)
    {
        string? context = root.TryGetProperty("context", out var c) ? c.GetString() : null;
        string logic = root.TryGetProperty("conditionLogic", out var l) ? (l.GetString() ?? "and") : "and";

        // Without a conditions property the result is false, so the falseAction branch runs.
        bool conditionsMet = false;
        if (root.TryGetProperty("conditions", out var conditions))
            conditionsMet = await EvaluateConditionsAsync(conditions, logic);

        _log?.LogVerbose(MODULE_ID, "SDPS-CA01", $"Conditional action: context={context}, result={conditionsMet}");

        string branch = conditionsMet ? "trueAction" : "falseAction";
        // A branch runs only when it is a JSON object; a missing branch or a non-object value does
        // nothing.
        if (root.TryGetProperty(branch, out var action) && action.ValueKind == JsonValueKind.Object)
            await ExecuteActionAsync(action, null);

        if (!string.IsNullOrEmpty(context))
        {
            // The result is sent to every open client, not only the sender, so any key showing
            // this context can update. Each send's exceptions are swallowed so one failing socket
            // does not stop the others.
            string message = JsonSerializer.Serialize(new { type = "conditionResult", context, conditionMet = conditionsMet });
            foreach (var ws in _clients.Values.Where(w => w.State == WebSocketState.Open))
            {
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    await RawSendAsync(ws, bytes);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Recognises the case-insensitive "ICMD:" prefix; null or empty ids are not iCommands.
    /// </summary>
    private static bool IsICommand(string? commandId)
    {
        return !string.IsNullOrEmpty(commandId) && commandId.StartsWith("ICMD:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Taps a DCS iCommand, named by the text after "ICMD:". Each tap is press, 50 ms, release,
    /// with 30 ms between taps. Times below 1 are raised to 1. For example, times=3 takes about
    /// 3×50 + 2×30 = 210 ms. Nothing is sent while DCS is disconnected.
    /// </summary>
    private async Task FireICommandAsync(string commandId, float? value, int times = 1)
    {
        var dcs = DcsControlService.Instance;
        if (!dcs.IsConnected || !IsICommand(commandId)) return;

        string name = commandId.Substring("ICMD:".Length);
        times = Math.Max(1, times);
        for (int i = 0; i < times; i++)
        {
            dcs.SendICommand(name, value);
            await Task.Delay(50);
            dcs.SendICommandRelease(name);
            if (i < times - 1)
                await Task.Delay(30);
        }
        _log?.LogVerbose(MODULE_ID, "SDPS-DCSI1",
            $"DCS iCommand tap: {name} x{times} val={(value.HasValue ? value.Value.ToString() : "(default)")}");
    }

    /// <summary>
    /// Sends a DCS press and schedules its release. iCommands are tapped, and universal commands
    /// get a LoSet press plus a release 150 ms later. Relative knobs send a scaled step with no
    /// release. All other commands are released after 150 ms, using ReleaseCommandCode when it is
    /// non-zero and otherwise the press code with ReleaseValue.
    /// </summary>
    private void FireDcsMomentary(string aircraftId, string commandId, float pressValue)
    {
        var dcs = DcsControlService.Instance;
        if (!dcs.IsConnected || string.IsNullOrEmpty(commandId)) return;

        if (IsICommand(commandId))
        {
            // The tap task is not awaited, so this method returns at once while the tap runs.
            _ = FireICommandAsync(commandId, pressValue);
            return;
        }

        // The aircraft id is only required for library commands, not for iCommands.
        if (string.IsNullOrEmpty(aircraftId)) return;

        DcsCommand? command = LookupDcsCommand(aircraftId, commandId, out bool universal);
        if (command == null)
        {
            _log?.LogWarning(MODULE_ID, "SDPS-DCSM1", $"DCS command not found: {aircraftId}/{commandId}");
            return;
        }

        if (universal)
        {
            SendUniversalLoSetPress(command, pressValue);
            _log?.LogVerbose(MODULE_ID, "SDPS-DCSM2", $"DCS momentary press (universal): {commandId} val={pressValue}");
            _ = Task.Run(async () =>
            {
                await Task.Delay(150);
                SendDcsRelease(aircraftId, commandId, command, true, null);
            });
            return;
        }

        // The press value is converted into a knob step, and because knobs take no release, the
        // method returns right after sending.
        if (command.IsRelativeKnob())
            pressValue = command.RelativeStep(pressValue);

        dcs.SendCommand(command.DeviceId, command.CommandCode, pressValue);
        _log?.LogVerbose(MODULE_ID, "SDPS-DCSM2", $"DCS momentary press: {aircraftId}/{commandId} val={pressValue}");

        if (command.IsRelativeKnob()) return;

        _ = Task.Run(async () =>
        {
            await Task.Delay(150);
            if (command.ReleaseCommandCode != 0)
                dcs.SendCommand(command.DeviceId, command.ReleaseCommandCode, command.ReleaseValue);
            else
                dcs.SendCommand(command.DeviceId, command.CommandCode, command.ReleaseValue);
            _log?.LogVerbose(MODULE_ID, "SDPS-DCSM3", $"DCS momentary release: {aircraftId}/{commandId} val={command.ReleaseValue}");
        });
    }

    /// <summary>
    /// Finds a DCS command. For any aircraft other than UNIVERSAL_DCS_AIRCRAFT, the aircraft's own
    /// library is tried first. The universal list is consulted only when that lookup fails and the
    /// id starts with "LOSET_". The universal aircraft id goes straight to the universal list. The
    /// universal flag is true only for a match from that list.
    /// </summary>
    private static DcsCommand? LookupDcsCommand(string? aircraftId, string? commandId, out bool universal)
    {
        universal = false;
        if (string.IsNullOrEmpty(commandId)) return null;

        if (!string.Equals(aircraftId, UNIVERSAL_DCS_AIRCRAFT, StringComparison.OrdinalIgnoreCase))
        {
            DcsCommand? command = string.IsNullOrEmpty(aircraftId)
                ? null
                : AircraftLibraryService.Instance.GetCommand(aircraftId, commandId);
            if (command != null || !commandId.StartsWith("LOSET_", StringComparison.OrdinalIgnoreCase))
                return command;
        }

        DcsCommand? match = AircraftLibraryService.GetUniversalCommands()
            .FirstOrDefault(c => string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase));
        universal = match != null;
        return match;
    }

    /// <summary>
    /// Succeeds only when the command resolves from the universal list. The early check skips the
    /// lookup when neither the universal aircraft nor a "LOSET_" id is involved. A command found in
    /// an aircraft library is reported as no match here.
    /// </summary>
    private static bool TryGetUniversalDcsCommand(string? aircraftId, string? commandId, out DcsCommand? command)
    {
        command = null;
        if (string.IsNullOrEmpty(commandId)) return false;
        if (!string.Equals(aircraftId, UNIVERSAL_DCS_AIRCRAFT, StringComparison.OrdinalIgnoreCase)
            && !commandId.StartsWith("LOSET_", StringComparison.OrdinalIgnoreCase))
            return false;

        command = LookupDcsCommand(aircraftId, commandId, out bool universal);
        if (!universal)
            command = null;
        return universal;
    }

    /// <summary>
    /// Sends a universal command's press. When no value is given, the command's PressValue is used.
    /// A press of NaN, or exactly 1, is sent as an iCommand named by CommandCode formatted with
    /// invariant culture and no value. Any other value goes out as a LoSet command carrying that
    /// value, for example 0.5.
    /// </summary>
    private static void SendUniversalLoSetPress(DcsCommand command, float? value)
    {
        var dcs = DcsControlService.Instance;
        float press = value ?? command.PressValue;
        if (float.IsNaN(press) || press == 1f)
        {
            dcs.SendICommand(command.CommandCode.ToString(CultureInfo.InvariantCulture), null);
            return;
        }
        dcs.SendLoSetCommand(command.CommandCode, press);
    }
}
