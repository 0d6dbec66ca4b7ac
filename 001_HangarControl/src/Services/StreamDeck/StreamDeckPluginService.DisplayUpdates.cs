/*
 * Answers Stream Deck plugin requests for icon lists, icon previews and batches of display
 * readouts, and replies over the requesting client's WebSocket only if that socket is still open.
 * For a display batch, each requested display is either a plain readout, whose variable source is
 * chosen by the prefix of its simVar string, or a conditional encoder, which picks one branch and
 * emits one update per slot of that branch. Variable subscriptions are created on first read and
 * recorded in sets guarded by locks. Those sets are cleared when a disconnected-to-connected
 * change is seen. Errors are caught per display and per slot, and logged at a limited rate, so one
 * bad entry does not drop the whole batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.IO;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.DCS;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.StreamDeck
{
    /// <summary>
    /// Stream Deck Plugin Service
    /// Handles WebSocket communication with Stream Deck plugin
    /// Sends telemetry data to plugin
    /// </summary>
    public sealed partial class StreamDeckPluginService : IDisposable
    {
        #region Request Handlers
        
        /// <summary>
        /// Handle request for icon list from plugin
        /// </summary>
        private async Task HandleGetIconList(string clientId, JsonElement root)
        {
            // Extract context to include in response
            string? context = root.TryGetProperty("context", out var contextElement) ? contextElement.GetString() : null;
            
            // The context is echoed in the reply so the plugin can match the icon list to the
            // action that asked for it; when the request has no context the reply carries a null
            // context.
            try
            {
                // Anonymous property names become the JSON keys exactly as written (id, name,
                // category), because JsonSerializer uses member names unless told otherwise.
                var iconInfoList = IconLibrary.Instance.GetAllIcons()
                    .Select(i => new { id = i.Id, name = i.Name, category = i.DisplayCategory })
                    .ToList();
                
                var json = JsonSerializer.Serialize(new { type = "iconList", context = context, icons = iconInfoList });
                
                // The client is looked up only after the reply is built, so a client that closed
                // meanwhile is silently skipped.
                if (_clients.TryGetValue(clientId, out var client) && client.State == WebSocketState.Open)
                {
                    var buffer = Encoding.UTF8.GetBytes(json);
                    await RawSendAsync(client, buffer);
                }
            }
            catch (Exception ex)
            {
                // On failure no reply is sent; the plugin only sees the absence of an iconList
                // message.
                _log?.LogError(MODULE_ID, "SDPS-E301", $"Get icon list error: {ex.Message}", ex, null);
            }
        }

        /// <summary>
        /// A request without a "displays" array gets no reply at all. Once the array exists a
        /// displayBatchUpdate is always sent, even with an empty list, because every entry is
        /// wrapped in its own try.
        /// </summary>
        private async Task HandleGetDisplayValues(string clientId, JsonElement root)
        {
            if (!root.TryGetProperty("displays", out var displaysElement) ||
                displaysElement.ValueKind != JsonValueKind.Array)
                return;

            try
            {
                var simConnect = SimConnectService.Instance;

                var updates = new List<object>();


                // Updates keep the order of the requested displays; a conditional encoder can add
                // several entries, one per slot, and a plain display adds at most one.
                foreach (var display in displaysElement.EnumerateArray())
                {
                    try
                    {
                        if (display.ValueKind != JsonValueKind.Object)
                            continue;

                        // Only a JSON true selects encoder handling; a string "true" or the number
                        // 1 falls through to the plain path.
                        if (display.TryGetProperty("isConditionalEncoder", out var ceEl) &&
                            ceEl.ValueKind == JsonValueKind.True)
                        {
                            await AddConditionalDisplayUpdatesAsync(clientId, display, updates);
                            continue;
                        }

                        await AddPlainDisplayUpdateAsync(display, updates, simConnect);
                    }
                    catch (Exception itemEx)
                    {
                        // The context is read again from the raw element so the warning is keyed
                        // per display even when the failure happened before the handler parsed it.
                        LogDisplayErrorRateLimited(ReadJsonString(display, "context"), itemEx);
                    }
                }

                var response = new
                {
                    type = "displayBatchUpdate",
                    displays = updates
                };

                var json = JsonSerializer.Serialize(response);

                if (_clients.TryGetValue(clientId, out var client) && client.State == WebSocketState.Open)
                {
                    var buffer = Encoding.UTF8.GetBytes(json);
                    await RawSendAsync(client, buffer);
                }
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "SDPS-E400", $"Get display values error: {ex.Message}", ex, null);
            }
        }

        /// <summary>
        /// Allows at most one warning per context key every 30 seconds; a null context shares the
        /// key "" with every other null context. The stored time is updated only when a warning is
        /// written, so for errors at 0 s, 10 s and 31 s only the ones at 0 s and 31 s are logged
        /// (31 − 0 ≥ 30).
        /// </summary>
        private void LogDisplayErrorRateLimited(string? context, Exception ex)
        {
            var key = context ?? "";
            var now = DateTime.UtcNow.Ticks;
            if (_displayErrorLogged.TryGetValue(key, out var last) &&
                now - last < TimeSpan.FromSeconds(30).Ticks)
                return;

            _displayErrorLogged[key] = now;
            _log?.LogWarning(MODULE_ID, "SDPS-W400", $"Stream Deck readout skipped for {key}: {ex.Message}", null, null);
        }

        /// <summary>
        /// Requires a non-empty context and a "branches" array, and otherwise adds nothing. It
        /// picks one branch, reports it to the client, and then reads every display slot of that
        /// branch.
        /// </summary>
        private async Task AddConditionalDisplayUpdatesAsync(
            string clientId,
            JsonElement display,
            List<object> updates)
        {
            var ceContext = ReadJsonString(display, "context");
            if (string.IsNullOrEmpty(ceContext))
                return;

            if (!display.TryGetProperty("branches", out var branchesElement) ||
                branchesElement.ValueKind != JsonValueKind.Array)
                return;

            // Non-object branch entries are dropped, and branches are later identified by their
            // "originalIndex" property rather than by their position in this list, so a stored pin
            // refers to the configured index.
            var branchList = branchesElement.EnumerateArray()
                .Where(b => b.ValueKind == JsonValueKind.Object)
                .ToList();

            // R4: honor encoder branch-switch mode
            var switchMode = ReadJsonString(display, "branchSwitchMode") ?? "conditions";
            // −1 means "no pinned branch", and the loop below then evaluates conditions. Any value
            // of 0 or more forces that originalIndex to win.
            int targetBranchOrigIdx = -1;

            // "press" and "touch" follow the stored branch for this context. Any other mode except
            // "conditions" uses the stored branch when there is one, and −1 otherwise.
            if (switchMode == "press" || switchMode == "touch")
            {
                _encoderActiveBranch.TryGetValue(ceContext, out targetBranchOrigIdx);
            }
            else if (switchMode != "conditions")
            {
                // pin the stored branch; none stored yet = fall back to conditions
                targetBranchOrigIdx = _encoderActiveBranch.GetValueOrDefault(ceContext, -1);
            }

            // For conditions_press / conditions_touch: check if current pin is still valid
            if (switchMode == "conditions_press" || switchMode == "conditions_touch")
            {
                // A pin holds only while its branch still matches its conditions. A pinned index
                // that no branch carries gives a default JsonElement (Undefined), counts as valid,
                // and then no branch wins in the loop below.
                if (targetBranchOrigIdx >= 0)
                {
                    var pinned = branchList.FirstOrDefault(b => ReadJsonInt(b, "originalIndex", -1) == targetBranchOrigIdx);
                    bool pinStillValid = pinned.ValueKind != JsonValueKind.Object
                                         || await BranchMatchesAsync(pinned);
                    if (!pinStillValid)
                        targetBranchOrigIdx = -1; // condition flipped - revert to normal eval
                }
            }

            // Evaluate branches in order; first true wins (OrderedBranchIndex semantics)
            JsonElement? winner = null;
            // It stays −1 when no branch wins; that value is reported to the client as is.
            int winnerIdx = -1;

            // Branches are visited in the sequence OrderBranchesDefaultLast yields; the first
            // match wins and ends the loop.
            foreach (var (_, branch) in OrderBranchesDefaultLast(branchList))
            {
                var originalIdx = ReadJsonInt(branch, "originalIndex", -1);
                bool match;

                // With a pin, conditions are not evaluated at all; only the originalIndex is
                // compared.
                if (targetBranchOrigIdx >= 0)
                {
                    match = originalIdx == targetBranchOrigIdx;
                }
                else
                {
                    match = await BranchMatchesAsync(branch);
                }

                if (match)
                {
                    winner = branch;
                    winnerIdx = originalIdx;
                    break;
                }
            }

            // The active branch is reported before any slot is read, and also when nothing won
            // (−1, null name), so the plugin learns of a branch change even if every slot then
            // fails or has no value.
            await ReportActiveBranchAsync(clientId, ceContext, winnerIdx, winner != null ? ReadJsonString(winner.Value, "name") : null);

            if (winner == null) return;

            // A winning branch without a displaySlots array produces no updates beyond the branch
            // report.
            if (!winner.Value.TryGetProperty("displaySlots", out var slotsElement) ||
                slotsElement.ValueKind != JsonValueKind.Array)
                return;

            // The slot counter advances in finally for every element, including skipped or failing
            // ones, so slot numbers keep their configured positions: for slots [no simVar, "A:X"]
            // the second one is sent as slot 1.
            var slotIdx = 0;
            foreach (var slot in slotsElement.EnumerateArray())
            {
                try
                {
                    var dSimVar = ReadJsonString(slot, "simVar");
                    if (string.IsNullOrEmpty(dSimVar)) continue;

                    var dUnits = ReadJsonString(slot, "units") ?? "number";
                    var dLabel = ReadJsonString(slot, "label") ?? "";
                    var dFormat = ReadJsonString(slot, "format") ?? "{value}";
                    var dFontSize = ReadJsonInt(slot, "fontSize", 24);
                    var dColor = ReadJsonString(slot, "color") ?? "#FFFFFF";
                    var dX = ReadJsonInt(slot, "x", 100);
                    var dY = ReadJsonInt(slot, "y", 50);
                    var dLabelFontSize = ReadJsonInt(slot, "labelFontSize", 11);
                    var dLabelColor = ReadJsonString(slot, "labelColor") ?? "#AAAAAA";
                    var dLabelX = ReadJsonInt(slot, "labelX", dX);
                    // The label defaults to 16 px above the value but never above y = 4: y = 50
                    // gives 34, and y = 10 gives Math.Max(4, −6) = 4.
                    var dLabelY = ReadJsonInt(slot, "labelY", Math.Max(4, dY - 16));
                    var dDecimals = "0";
                    // A numeric decimals value is rounded and sent as a string; Math.Round rounds
                    // half to even, so 2.6 gives "3" and 2.5 gives "2". A string value is passed
                    // through unchanged.
                    if (slot.TryGetProperty("decimals", out var ddEl))
                    {
                        if (ddEl.ValueKind == JsonValueKind.Number)
                        {
                            int ddInt = (int)Math.Round(ddEl.GetDouble());
                            dDecimals = ddInt.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else if (ddEl.ValueKind == JsonValueKind.String)
                        {
                            dDecimals = ddEl.GetString() ?? "0";
                        }
                    }

                    string? dValueText = null;
                    double? dValue;
                    // DCS text readouts take priority. A null text leaves the value null, so no
                    // update is added, and a non-null text is carried with a placeholder value of
                    // 0.
                    if (TryReadDcsTextReadout(dSimVar, out var dText))
                    {
                        dValue = dText == null ? null : 0.0;
                        dValueText = dText;
                    }
                    else if (TryReadPmdgReadout(dSimVar, out var pmdgValue, out var pmdgText))
                    {
                        dValue = pmdgValue;
                        dValueText = pmdgText;
                    }
                    else
                    {
                        // Prefix to variable type: DCS: gives dcsarg, HC: gives hcvar, L: and B:
                        // both give lvar, FLAG: gives flag, and anything else, including A: or no
                        // prefix, gives simvar. This path reads through ReadVariableValueAsync
                        // rather than the per-source branches that plain displays use.
                        var dVarType = dSimVar.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase) ? "dcsarg" :
                                       dSimVar.StartsWith("HC:", StringComparison.OrdinalIgnoreCase) ? "hcvar" :
                                       dSimVar.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? "lvar" :
                                       dSimVar.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? "lvar" :
                                       dSimVar.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase) ? "flag" : "simvar";
                        dValue = await ReadVariableValueAsync(dVarType, dSimVar, dUnits);
                    }

                    // HC variables that define display text get formatted text in addition to the
                    // numeric value, whatever path produced that value.
                    if (dValue.HasValue && dSimVar.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                    {
                        var hcName = dSimVar.Substring(3);
                        var hcRuntime = HangarControl.Services.ControlBindings.HcVariableRuntime.Instance;
                        if (hcRuntime.HasDisplayText(hcName))
                            dValueText = hcRuntime.FormatValue(hcName, dValue.Value);
                    }

                    // A slot whose value could not be read adds no entry, so the plugin receives
                    // nothing for that slot in this batch.
                    if (dValue.HasValue)
                    {
                        // Slot updates carry their layout in slotConfig and always set isSlot to
                        // true, unlike plain display updates.
                        updates.Add(new
                        {
                            context = ceContext,
                            value = dValue.Value,
                            valueText = dValueText,
                            label = dLabel,
                            format = dFormat,
                            decimals = dDecimals,
                            slotConfig = new
                            {
                                fontSize = dFontSize,
                                color = dColor,
                                x = dX,
                                y = dY,
                                labelFontSize = dLabelFontSize,
                                labelColor = dLabelColor,
                                labelX = dLabelX,
                                labelY = dLabelY,
                            },
                            slot = slotIdx,
                            isSlot = true
                        });
                    }
                }
                catch (Exception slotEx)
                {
                    LogDisplayErrorRateLimited(ceContext, slotEx);
                }
                finally
                {
                    slotIdx++;
                }
            }
        }

        /// <summary>
        /// Needs both a context and a simVar, and otherwise adds nothing. The if/else chain below
        /// picks exactly one source by prefix, in the order written, and only a non-null value
        /// produces an update.
        /// </summary>
        private async Task AddPlainDisplayUpdateAsync(
            JsonElement display,
            List<object> updates,
            SimConnectService simConnect)
        {
            var context = ReadJsonString(display, "context");
            var simVar = ReadJsonString(display, "simVar");
            var units = ReadJsonString(display, "units") ?? "number";
            var label = ReadJsonString(display, "label") ?? "";
            var format = ReadJsonString(display, "format") ?? "{value}";
            // A slot is used only when it is a JSON number; otherwise the update is built without
            // slot or isSlot fields.
            int? slot = display.TryGetProperty("slot", out var slotProp) &&
                        slotProp.ValueKind == JsonValueKind.Number
                ? ReadJsonInt(display, "slot", 0)
                : null;
            bool isSlot = display.TryGetProperty("isSlot", out var isSlotProp) &&
                          isSlotProp.ValueKind == JsonValueKind.True;

            if (string.IsNullOrEmpty(context) || string.IsNullOrEmpty(simVar))
                return;

            double? value = null;
            string? valueText = null;

            // If the DCS text reader claims the simVar but returns null text, the value stays null
            // and this display is skipped.
            if (TryReadDcsTextReadout(simVar, out var text))
            {
                if (text != null)
                {
                    value = 0;
                    valueText = text;
                }
            }
            else if (simVar.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
            {
                var dcsName = simVar.Substring(4);
                var dcs = DcsControlService.Instance;
                // While DCS is disconnected nothing is subscribed or read, and the display gets no
                // update.
                if (dcs.IsConnected)
                {
                    // A numeric name such as "DCS:123" is a cockpit argument id; any other name is
                    // read as a LoGet value. In both cases the subscription is made before the
                    // read.
                    if (int.TryParse(dcsName, out int argId))
                    {
                        EnsureDcsArgSubscribed(argId);
                        value = dcs.GetArgumentValue(argId);
                    }
                    else
                    {
                        EnsureDcsLoGetSubscribed(dcsName);
                        value = dcs.GetLoGetValue(dcsName);
                    }
                }
            }
            else if (simVar.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
            {
                var hcName = simVar.Substring(3);
                var hcRt = HangarControl.Services.ControlBindings.HcVariableRuntime.Instance;
                value = hcRt.Get(hcName);
                // Formatted text is produced only when the runtime holds a value and the variable
                // defines display text.
                if (value.HasValue && hcRt.HasDisplayText(hcName))
                    valueText = hcRt.FormatValue(hcName, value.Value);
            }
            else if (simVar.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
            {
                var flagName = simVar.Substring(5);
                bool flagState = HangarControl.Services.ControlBindings.FlagRuntimeService.Instance.GetFlagState(flagName);
                // A flag is sent as 1.0 when set and 0.0 when clear, so a FLAG display always gets
                // an update.
                value = flagState ? 1.0 : 0.0;
            }
            else if (TryReadPmdgReadout(simVar, out var pmdgValue, out var pmdgText))
            {
                value = pmdgValue;
                valueText = pmdgText;
            }
            else if (!simVar.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase))
            {
                // L: and B: values come from a bridge poll cache, but they are still read only
                // while SimConnect is connected.
                if (simConnect.IsConnected)
                {
                    try
                    {
                        // L: names are looked up without the prefix, while B: names are looked up
                        // with the full "B:" string, so the cache keys differ by kind.
                        if (simVar.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                        {
                            var varName = simVar.Substring(2);
                            value = ReadBridgePollCached(varName);
                            _log?.LogVerbose(MODULE_ID, "SDPS-410", $"L:var read (cached): {simVar} = {value}", null, null);
                        }
                        else if (simVar.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                        {
                            value = ReadBridgePollCached(simVar);
                            _log?.LogVerbose(MODULE_ID, "SDPS-411", $"B:var read (cached): {simVar} = {value}", null, null);
                        }
                        else
                        {
                            var varToSubscribe = simVar;
                            // Only A: and K: prefixes are stripped, so "A:PLANE ALTITUDE" and
                            // "PLANE ALTITUDE" share one subscription key for the same units.
                            if (simVar.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                                simVar.StartsWith("K:", StringComparison.OrdinalIgnoreCase))
                            {
                                varToSubscribe = simVar.Substring(2);
                            }
                            await EnsureSimVarSubscribedAsync(varToSubscribe, units);
                            // Right after a first subscription the reader may have no value yet,
                            // and the display is then skipped until a later batch.
                            if (simConnect.SimVarReader.TryGetValue(varToSubscribe, units, out var variableValue))
                            {
                                value = variableValue;
                                _log?.LogVerbose(MODULE_ID, "SDPS-412", $"A:var read: {varToSubscribe} ({units}) = {value}", null, null);
                            }
                            else
                            {
                                _log?.LogVerbose(MODULE_ID, "SDPS-413", $"A:var NOT FOUND in reader: {varToSubscribe} ({units})", null, null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _log?.LogVerbose(MODULE_ID, "SDPS-401", $"Error reading {simVar}: {ex.Message}", null, null);
                    }
                }
                else
                {
                    _log?.LogVerbose(MODULE_ID, "SDPS-414", $"SimConnect not connected - cannot read {simVar}", null, null);
                }
            }

            if (!value.HasValue) return;

            var numValue = value.Value;
            // A reading in degrees with magnitude below 0.5 is shown as 360: 0.3 and −0.4 become
            // 360.0, while 0.5 stays 0.5.
            if (string.Equals(units, "degrees", StringComparison.OrdinalIgnoreCase) &&
                Math.Abs(numValue) < 0.5)
            {
                numValue = 360.0;
            }

            // Two JSON shapes are produced, one with slot and isSlot fields and one without,
            // depending on whether the request carried a numeric slot.
            if (slot.HasValue)
            {
                updates.Add(new
                {
                    context,
                    value = numValue,
                    valueText,
                    label,
                    format,
                    slot = slot.Value,
                    isSlot
                });
            }
            else
            {
                updates.Add(new
                {
                    context,
                    value = numValue,
                    valueText,
                    label,
                    format
                });
            }
        }
        
        /// <summary>
        /// Handle request for PNG preview of an icon
        /// </summary>
        private async Task HandleGetIconPreview(string clientId, JsonElement root)
        {
            // Both iconId and context are required; without either, no reply is sent.
            string? iconId = ReadJsonString(root, "iconId");
            string? context = ReadJsonString(root, "context");
            bool forVariant = root.TryGetProperty("forVariant", out var fvEl) && fvEl.ValueKind == JsonValueKind.True;
            
            if (string.IsNullOrEmpty(iconId) || string.IsNullOrEmpty(context))
                return;
            
            try
            {
                // Previews are rendered at 144 px on a dark background with a white icon and no
                // state indicator, whatever the display's own settings are.
                var render = new IconRenderOptions { Size = 144, ShowStateIndicator = false, BackgroundColor = "#1a1a1a", IconColor = "#ffffff" };
                var png = IconLibrary.Instance.RenderIcon(iconId, render);
                // The PNG bytes are embedded as a data URI so the plugin can use them without a
                // separate fetch; forVariant is echoed so the reply can be routed back.
                var pngData = Convert.ToBase64String(png);
                
                var json = JsonSerializer.Serialize(new
                {
                    type = "iconPreview",
                    context = context,
                    iconId = iconId,
                    dataUri = $"data:image/png;base64,{pngData}",
                    forVariant
                });
                
                await SendToClientAsync(clientId, json);
            }
            catch (Exception ex)
            {
                // Preview failures are logged only at verbose level, and the plugin receives no
                // reply.
                _log?.LogVerbose(MODULE_ID, "SDPS-E305", $"Get icon preview error for '{iconId}': {ex.Message}", null, null);
            }
        }
        
        #endregion
        
        #region Display Updates

        /// <summary>
        /// Ensure a SimVar variable is subscribed for display updates
        /// </summary>
        private async Task EnsureSimVarSubscribedAsync(string varName, string units)
        {
            // The key combines name and units, so the same variable read in two units is tracked
            // twice, e.g. "AIRSPEED INDICATED|knots" and "AIRSPEED INDICATED|mph".
            var key = $"{varName}|{units}";

            var simConnect = SimConnectService.Instance;
            var currentSimConnectState = simConnect.IsConnected;

            // A reconnect is detected only here, by comparing the current state with the last one
            // this method saw. On a false-to-true change, the tracked set and the reader's
            // registrations are reset, with any exception ignored, so subscriptions are rebuilt as
            // displays ask for them.
            lock (_subscriptionLock)
            {
                if (currentSimConnectState && !_lastSimConnectState)
                {
                    _log?.LogWarning(MODULE_ID, "SDPS-404", $"SimConnect reconnected - clearing {_subscribedSimVars.Count} stale SimVar subscriptions", null, null);
                    _subscribedSimVars.Clear();
                    try { simConnect.SimVarReader.InvalidateAllRegistrations(); } catch { }
                }
                else if (!currentSimConnectState && _lastSimConnectState)
                {
                    _log?.LogVerbose(MODULE_ID, "SDPS-405", "SimConnect disconnected - subscriptions will be re-established on reconnect", null, null);
                }

                _lastSimConnectState = currentSimConnectState;

                // The set only records the key. SubscribeAsync below runs on every call while
                // connected, whether or not the key was new.
                if (!_subscribedSimVars.Contains(key))
                {
                    _subscribedSimVars.Add(key);
                    _log?.LogVerbose(MODULE_ID, "SDPS-407", $"Queuing SimVar subscription: {varName} ({units}) - total tracked: {_subscribedSimVars.Count}", null, null);
                }
            }
            
            try
            {
                if (simConnect.IsConnected)
                {
                    await simConnect.SimVarReader.SubscribeAsync(varName, units);
                    _log?.LogVerbose(MODULE_ID, "SDPS-402", $"Subscribed to SimVar: {varName} ({units})", null, null);
                }
            }
            catch (Exception ex)
            {
                _log?.LogVerbose(MODULE_ID, "SDPS-403", $"Failed to subscribe to {varName}: {ex.Message}", null, null);
                // A failed subscription removes its key so the set does not keep a variable that
                // was never registered.
                lock (_subscriptionLock)
                {
                    _subscribedSimVars.Remove(key);
                }
            }
        }
        
        private void EnsureDcsArgSubscribed(int argumentId)
        {
            var dcs = DcsControlService.Instance;
            var currentState = dcs.IsConnected;
            
            // The argument lock is held while the LoGet lock is taken inside it, so the reconnect
            // clear covers both sets at once.
            lock (_dcsSubscriptionLock)
            {
                // Same reconnect rule as SimVars: after DCS comes back, all tracked argument ids
                // and LoGet names are cleared and re-subscribed on demand.
                if (currentState && !_lastDcsConnectedState)
                {
                    _log?.LogVerbose(MODULE_ID, "SDPS-DCS10", $"DCS reconnected - clearing {_subscribedDcsArgs.Count} stale DCS subscriptions", null, null);
                    _subscribedDcsArgs.Clear();
                    lock (_dcsLoGetSubscriptionLock)
                    {
                        _subscribedDcsLoGets.Clear();
                    }
                }
                _lastDcsConnectedState = currentState;
                
                // While DCS is disconnected nothing is tracked; the id is recorded only when
                // connected, and dcs.Subscribe is called outside the lock at most once per id
                // between resets.
                if (!currentState) return;
                if (_subscribedDcsArgs.Contains(argumentId)) return;
                _subscribedDcsArgs.Add(argumentId);
            }
            
            dcs.Subscribe(argumentId);
            _log?.LogVerbose(MODULE_ID, "SDPS-DCS11", $"Subscribed to DCS argument {argumentId}", null, null);
        }
        
        /// <summary>
        /// Skipped while DCS is disconnected. The state it checks is the last state recorded by
        /// EnsureDcsArgSubscribed, which is the only method that updates it; if that state is
        /// false, the LoGet set is cleared before the name is added.
        /// </summary>
        private void EnsureDcsLoGetSubscribed(string name)
        {
            var dcs = DcsControlService.Instance;
            if (!dcs.IsConnected) return;
            lock (_dcsLoGetSubscriptionLock)
            {
                if (!_lastDcsConnectedState)
                {
                    _subscribedDcsLoGets.Clear();
                }
                if (_subscribedDcsLoGets.Contains(name)) return;
                _subscribedDcsLoGets.Add(name);
            }
            dcs.SubscribeLoGet(name);
            _log?.LogVerbose(MODULE_ID, "SDPS-DCS20", $"Subscribed to DCS LoGet: {name}", null, null);
        }
        
        private void SendDisplayUpdates(object? state)
        {
        }

        #endregion
    }
}
