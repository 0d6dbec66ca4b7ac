/*
 * Moves a key's stored configuration between Stream Deck slots, pushes per-key configuration JSON
 * to connected plugin clients over WebSocket, and polls each bound key's state variable to switch
 * its icon. A config push for a context copies state-monitoring fields (state variable, units,
 * threshold, state rules, hybrid branches) onto the shared context object, and the timer-driven
 * state pass later reads those fields to decide what to poll. Bridge-backed variables are never
 * read inline: the state pass takes the last cached value and queues a refresh that a single
 * background pump drains. A migration saves the copied config and binding first, then pushes the
 * target slot so clients see the result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.StreamDeck
{
    public sealed partial class StreamDeckPluginService : IDisposable
    {
        /// <summary>
        /// Picks one of three routes from the message: an in-place transfer by key uid, a copy
        /// looked up by uids, or a copy between explicit coordinates. Any exception is logged and
        /// not rethrown.
        /// </summary>
        private void HandleMigrateHcKey(JsonElement root)
        {
            try
            {
                var serial = root.TryGetProperty("device", out var dEl) ? dEl.GetString() : null;
                // Only a literal JSON true counts; an absent, false or string value leaves this
                // false.
                var isEncoder = root.TryGetProperty("isEncoder", out var ieEl) && ieEl.ValueKind == JsonValueKind.True;
                var fromUid = root.TryGetProperty("fromKeyUid", out var fuEl) ? fuEl.GetString() : null;
                var toUid = root.TryGetProperty("toKeyUid", out var tuEl) ? tuEl.GetString() : null;
                var mode = root.TryGetProperty("mode", out var modeEl) ? (modeEl.GetString() ?? "") : "";

                // Transfer is tried first, and only in "transfer" mode with both uids present; if
                // Transfer returns null, control falls through to the copy path below.
                if (string.Equals(mode, "transfer", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(fromUid) && !string.IsNullOrWhiteSpace(toUid))
                {
                    // A missing or non-numeric column or row is passed as -1 here, while the copy
                    // path below defaults it to 0.
                    var toCol = root.TryGetProperty("column", out var tcEl) && tcEl.ValueKind == JsonValueKind.Number ? tcEl.GetInt32() : -1;
                    var toSlotRow = root.TryGetProperty("row", out var trEl) && trEl.ValueKind == JsonValueKind.Number ? trEl.GetInt32() : -1;
                    var xfer = StreamDeckKeySlotMap.Instance.Transfer(serial!, fromUid!, toUid!, toCol, toSlotRow, isEncoder);
                    if (xfer != null)
                    {
                        _log?.LogVerbose(MODULE_ID, "SDPS-MIG5",
                            $"Re-keyed HC key in place: serial={serial}, slot=({xfer.Column},{xfer.Row}), enc={xfer.IsEncoder}");
                        return;
                    }

                    _log?.LogVerbose(MODULE_ID, "SDPS-MIG6",
                        $"Transfer declined, falling back to copy: serial={serial}, from={fromUid}, to={toUid}");
                }

                int fromColumn, fromRow, toColumn, toRow;
                // In the uid-based copy, the source uid must map to a known slot and the target
                // uid must not already be allocated; the target slot is resolved from the column
                // and row hints.
                if (!string.IsNullOrWhiteSpace(fromUid) && !string.IsNullOrWhiteSpace(toUid))
                {
                    var src = StreamDeckKeySlotMap.Instance.Find(serial!, fromUid!);
                    if (src == null)
                    {
                        _log?.LogVerbose(MODULE_ID, "SDPS-MIG4", $"Migrate skipped, source key unknown: serial={serial}, fromUid={fromUid}");
                        return;
                    }
                    var xCol = root.TryGetProperty("column", out var xcEl) && xcEl.ValueKind == JsonValueKind.Number ? xcEl.GetInt32() : 0;
                    var xRow = root.TryGetProperty("row", out var xrEl) && xrEl.ValueKind == JsonValueKind.Number ? xrEl.GetInt32() : 0;
                    // Returning here stops an already allocated target slot from receiving the
                    // source's config.
                    if (StreamDeckKeySlotMap.Instance.Find(serial!, toUid!) != null)
                    {
                        _log?.LogVerbose(MODULE_ID, "SDPS-MIG7", $"Migrate skipped, target already allocated: serial={serial}, toUid={toUid}");
                        return;
                    }
                    var dst = StreamDeckKeySlotMap.Instance.Resolve(serial!, toUid!, xCol, xRow, src.IsEncoder, false);
                    // The encoder flag is taken from the source slot, replacing the message value,
                    // so the config load below reads the right kind of slot.
                    isEncoder = src.IsEncoder;
                    fromColumn = src.Column; fromRow = src.Row; toColumn = dst.Column; toRow = dst.Row;
                }
                else
                {
                    // Without uids, coordinates come straight from the message and a missing one
                    // becomes 0; for example, a message carrying only toColumn=2 copies (0,0) to
                    // (2,0).
                    fromColumn = root.TryGetProperty("fromColumn", out var fcEl) && fcEl.ValueKind == JsonValueKind.Number ? fcEl.GetInt32() : 0;
                    fromRow = root.TryGetProperty("fromRow", out var frEl) && frEl.ValueKind == JsonValueKind.Number ? frEl.GetInt32() : 0;
                    toColumn = root.TryGetProperty("toColumn", out var tocEl) && tocEl.ValueKind == JsonValueKind.Number ? tocEl.GetInt32() : 0;
                    toRow = root.TryGetProperty("toRow", out var torEl) && torEl.ValueKind == JsonValueKind.Number ? torEl.GetInt32() : 0;
                }

                // Same source and target, for example (1,2) to (1,2), means there is nothing to
                // copy.
                if (fromColumn == toColumn && fromRow == toRow) return;

                // Guid.Empty is used when no profile is active.
                var profileGuid = new ProfileStore().GetActiveProfile()?.Id ?? Guid.Empty;
                var loaded = _keyConfigStore.Load(profileGuid, serial!, fromColumn, fromRow, isEncoder);
                // With no stored key config, only the button binding is copied, and only when the
                // source has one and the target does not; nothing is pushed in this case.
                if (loaded == null)
                {
                    var pressReg = StreamDeckBindingRegistry.Instance;
                    var pressPid = pressReg.ScopedIdFor(profileGuid, serial!);
                    var pressFrom = pressReg.ButtonIndexFor(fromColumn, fromRow, isEncoder);
                    var pressTo = pressReg.ButtonIndexFor(toColumn, toRow, isEncoder);
                    var pressStore = new ButtonBindingStore();
                    if (pressStore.Load(pressPid, pressFrom) != null && pressStore.Load(pressPid, pressTo) == null)
                        pressStore.CopyBinding(pressPid, pressFrom, pressPid, pressTo);

                    _log?.LogVerbose(MODULE_ID, "SDPS-MIG1",
                        $"Migrate: no source config, press model only: serial={serial}, ({fromColumn},{fromRow})->({toColumn},{toRow}), enc={isEncoder}");
                    return;
                }

                // The serialize and deserialize round trip with the wire options yields a separate
                // object, so the saved target entry shares no instance with the loaded source.
                var movedCfg = JsonSerializer.Deserialize<StreamDeckKeyConfig>(
                    JsonSerializer.Serialize(loaded, StreamDeckKeyConfig.WireJson), StreamDeckKeyConfig.WireJson);
                if (movedCfg == null) return;
                // The source slot's entry is not removed here, so the key config ends up present
                // at both slots.
                _keyConfigStore.Save(profileGuid, serial!, toColumn, toRow, movedCfg, isEncoder);

                var reg = StreamDeckBindingRegistry.Instance;
                var profileId = reg.ScopedIdFor(profileGuid, serial!);
                var fromIndex = reg.ButtonIndexFor(fromColumn, fromRow, isEncoder);
                var toIndex = reg.ButtonIndexFor(toColumn, toRow, isEncoder);
                var bindStore = new ButtonBindingStore();
                // Unlike the press-only path above, the binding is copied without checking whether
                // the source or target already has one.
                bindStore.CopyBinding(profileId, fromIndex, profileId, toIndex);

                // The push below also invalidates the cache before loading, so it reads the config
                // just saved.
                StreamDeckKeyConfigStore.InvalidateCache();
                _log?.LogVerbose(MODULE_ID, "SDPS-MIG2",
                    $"Migrated HC key: serial={serial}, ({fromColumn},{fromRow})->({toColumn},{toRow}), enc={isEncoder}");

                // Not awaited; the per-context push catches and logs its own errors.
                _ = PushKeyConfigAsync(serial!, toColumn, toRow, isEncoder);
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "SDPS-MIG3", $"Migrate HC key error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Every connected client receives a message that carries only the eventKey.
        /// </summary>
        public Task NotifyUserIconsChangedAsync()
        {
            var payload = JsonSerializer.Serialize(new { eventKey = "userIconsChanged" });
            return BroadcastAsync(payload);
        }

        /// <summary>
        /// Quietly does nothing when the client id is unknown or its socket is not open, and send
        /// errors are logged rather than thrown, so callers looping over contexts keep going.
        /// </summary>
        private async Task SendToClientAsync(string clientId, string message)
        {
            try
            {
                if (!_clients.TryGetValue(clientId, out var ws)) return;
                if (ws.State != WebSocketState.Open) return;
                await RawSendAsync(ws, Encoding.UTF8.GetBytes(message));
            }
            catch (Exception ex)
            {
                _log?.LogVerbose(MODULE_ID, "SDPS-KC03", $"SendToClient error: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the stored config for one context, refreshes the monitoring fields on that
        /// context, resolves icon ids, and sends the config to the client that owns the context.
        /// </summary>
        private async Task PushKeyConfigAsync(string context)
        {
            try
            {
                if (string.IsNullOrEmpty(context)) return;
                if (!_buttonContexts.TryGetValue(context, out var bctx)) return;

                // Cleared before loading so that if the config is missing or loading throws, the
                // branch watcher skips this context instead of using an old branch list.
                bctx.HybridBranches = null;

                var profileGuid = new ProfileStore().GetActiveProfile()?.Id ?? Guid.Empty;
                var config = _keyConfigStore.Load(profileGuid, bctx.Serial, bctx.Column, bctx.Row, bctx.IsEncoder);
                if (config == null) return;

                // When state rules exist, the state pass skips the simple threshold monitor for
                // this context.
                bctx.HasStateRules = config.StateRules != null && config.StateRules.Count > 0;

                // Branches are kept only for encoders in "conditional" mode whose BranchSwitchMode
                // is exactly "conditions_press" or "conditions_touch" (case-sensitive, unlike
                // EncoderMode) with a non-empty branch list; ToList gives the watcher a list of
                // its own.
                bctx.HybridBranches = bctx.IsEncoder &&
                    string.Equals(config.EncoderMode, "conditional", StringComparison.OrdinalIgnoreCase) &&
                    (config.BranchSwitchMode == "conditions_press" ||
                     config.BranchSwitchMode == "conditions_touch") &&
                    config.ConditionalBranches != null && config.ConditionalBranches.Count > 0
                        ? config.ConditionalBranches.ToList()
                        : null;

                // State fields change only when StateMode is set; an empty StateMode leaves the
                // previous values in place. Any mode other than "simvar" clears StateSimVar, which
                // turns monitoring off. For example, StateMode "simvar" with blank units and a
                // null threshold gives units "number" and threshold 0.5.
                if (!string.IsNullOrEmpty(config.StateMode))
                {
                    var simvarMode = string.Equals(config.StateMode, "simvar", StringComparison.OrdinalIgnoreCase);
                    bctx.StateSimVar = simvarMode ? config.StateSimVar : null;
                    bctx.StateSimVarUnits = simvarMode
                        ? (string.IsNullOrWhiteSpace(config.StateSimVarUnits) ? "number" : config.StateSimVarUnits!)
                        : "number";
                    bctx.StateThreshold = simvarMode ? (config.StateThreshold ?? 0.5) : 0.5;
                    bctx.StateThresholdMax = simvarMode ? config.StateThresholdMax : null;
                    // Storing NaN as the last value makes the next state pass push an icon
                    // whatever the band, because a NaN previous value always counts as a change.
                    if (!string.IsNullOrEmpty(bctx.StateSimVar))
                        _lastStateValues[context] = double.NaN;
                    else
                        _lastStateValues.TryRemove(context, out _);
                }

                // Icon ids are resolved through the library, and the config is cloned only when an
                // id actually changes, so the loaded instance itself is left unaltered.
                var resolvedIconId = IconLibrary.Instance.ResolveIconId(config.IconId);
                var resolvedIconIdOff = IconLibrary.Instance.ResolveIconId(config.IconIdOff);
                if (!string.Equals(resolvedIconId, config.IconId, StringComparison.Ordinal) ||
                    !string.Equals(resolvedIconIdOff, config.IconIdOff, StringComparison.Ordinal))
                {
                    config = config.Clone();
                    config.IconId = resolvedIconId;
                    config.IconIdOff = resolvedIconIdOff;
                }

                var payload = JsonSerializer.Serialize(
                    new { eventKey = "hcKeyConfig", context, config },
                    StreamDeckKeyConfig.WireJson);

                await SendToClientAsync(bctx.ClientId, payload);
                _log?.LogVerbose(MODULE_ID, "SDPS-KC01",
                    $"Pushed key config: ctx={context}, col={bctx.Column}, row={bctx.Row}, mode={config.HcMode}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "SDPS-KC02", $"Push key config error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Pushes sequentially to every context whose action is "hcbinding"; each push handles its
        /// own errors.
        /// </summary>
        public async Task PushAllKeyConfigsAsync()
        {
            foreach (var kvp in _buttonContexts)
            {
                if (kvp.Value.Action == "hcbinding")
                    await PushKeyConfigAsync(kvp.Key);
            }
        }

        /// <summary>
        /// Chooses the read kind from the prefix: "DCS:", "HC:", "L:" and "B:" (both read as lvar),
        /// "FLAG:", and otherwise "simvar", which includes "A:". The full name, prefix included, is
        /// passed on, and blank units become "number".
        /// </summary>
        public async Task<double?> ReadPreviewValueAsync(string simVar, string units = "number")
        {
            if (string.IsNullOrWhiteSpace(simVar)) return null;
            string kind;
            if (simVar.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase)) kind = "dcsarg";
            else if (simVar.StartsWith("HC:", StringComparison.OrdinalIgnoreCase)) kind = "hcvar";
            else if (simVar.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) kind = "lvar";
            else if (simVar.StartsWith("B:", StringComparison.OrdinalIgnoreCase)) kind = "lvar";
            else if (simVar.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase)) kind = "flag";
            else kind = "simvar";
            return await ReadVariableValueAsync(kind, simVar, string.IsNullOrWhiteSpace(units) ? "number" : units);
        }

        /// <summary>
        /// Sends the given config without storing it, with the preview flag included. A context
        /// matches on action "hcbinding", the same column, row and encoder flag, and a
        /// case-insensitive serial; each matching context receives its own message.
        /// </summary>
        public async Task PushKeyConfigLiveAsync(string serial, int column, int row, StreamDeckKeyConfig config, bool preview, bool isEncoder = false)
        {
            if (config == null) return;
            try
            {
                foreach (var kvp in _buttonContexts)
                {
                    var bctx = kvp.Value;
                    if (bctx.Action != "hcbinding") continue;
                    if (bctx.Column != column || bctx.Row != row || bctx.IsEncoder != isEncoder) continue;
                    if (!string.Equals(bctx.Serial, serial, StringComparison.OrdinalIgnoreCase)) continue;

                    var payload = JsonSerializer.Serialize(
                        new { eventKey = "hcKeyConfig", context = kvp.Key, preview, config },
                        StreamDeckKeyConfig.WireJson);
                    await SendToClientAsync(bctx.ClientId, payload);
                }
            }
            catch (Exception ex)
            {
                _log?.LogVerbose(MODULE_ID, "SDPS-KC04", $"Live push error: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike the live push, this reloads from the store after invalidating the cache, using
        /// the same matching rules, and pushes each matching context in turn.
        /// </summary>
        public async Task PushKeyConfigAsync(string serial, int column, int row, bool isEncoder = false)
        {
            StreamDeckKeyConfigStore.InvalidateCache();
            foreach (var kvp in _buttonContexts)
            {
                var bctx = kvp.Value;
                if (bctx.Action != "hcbinding") continue;
                if (bctx.Column != column || bctx.Row != row || bctx.IsEncoder != isEncoder) continue;
                if (!string.Equals(bctx.Serial, serial, StringComparison.OrdinalIgnoreCase)) continue;
                await PushKeyConfigAsync(kvp.Key);
            }
        }

        /// <summary>
        /// Returns the last cached value at once, or null if the key has never been read, and
        /// queues a refresh. The pending set stops a key from being queued twice, and a pump is
        /// started only when none is running. For example, the first call for a key returns null,
        /// and later calls return whatever the pump last fetched.
        /// </summary>
        private double? ReadBridgePollCached(string key)
        {
            bool startPump = false;
            double? cached;
            lock (_bridgePollLock)
            {
                cached = _bridgePollCache.TryGetValue(key, out var v) ? v : (double?)null;
                if (BridgeService.IsReady && _bridgePollPending.Add(key))
                {
                    _bridgePollQueue.Enqueue(key);
                    if (!_bridgePollPumpRunning) { _bridgePollPumpRunning = true; startPump = true; }
                }
            }
            // Started after the lock is released, so the lock is not held while the pump is
            // scheduled.
            if (startPump) Task.Run(DrainBridgePollQueueAsync);
            return cached;
        }

        /// <summary>
        /// Works through the queue one key at a time. The running flag is cleared under the same
        /// lock as the empty check, so a key enqueued meanwhile is either picked up by this loop or
        /// starts a new pump.
        /// </summary>
        private async Task DrainBridgePollQueueAsync()
        {
            while (true)
            {
                string key;
                lock (_bridgePollLock)
                {
                    if (_bridgePollQueue.Count == 0)
                    {
                        _bridgePollPumpRunning = false;
                        return;
                    }
                    key = _bridgePollQueue.Dequeue();
                }
                // A failed read leaves the previous cached value in place, and the finally block
                // removes the key from the pending set so a later read can queue it again.
                try
                {
                    var val = await BridgeService.GetAsync(key);
                    lock (_bridgePollLock) { _bridgePollCache[key] = val; }
                }
                catch
                {
                }
                finally
                {
                    lock (_bridgePollLock) { _bridgePollPending.Remove(key); }
                }
            }
        }

        /// <summary>
        /// Timer callback: skips the tick while an earlier pass is still in progress, while the
        /// service is not running, or when there are no contexts. The flag is reset in the async
        /// pass's finally block.
        /// </summary>
        private void UpdateButtonStates(object? state)
        {
            if (_stateUpdateInProgress || !_isRunning || _buttonContexts.IsEmpty) return;
            _stateUpdateInProgress = true;
            _ = UpdateButtonStatesAsync();
        }

        private async Task UpdateButtonStatesAsync()
        {
            try
            {
                // Takes a snapshot so the pass iterates over a fixed list even if contexts are
                // added or removed meanwhile.
                var contexts = _buttonContexts.Values.ToList();

                // Runs the hybrid branch check every HYBRID_BRANCH_EVERY ticks, and only if no
                // earlier check still holds the flag. It runs on a background task that is not
                // awaited, so slow checks do not delay state polling, and an error in one context
                // is logged without stopping the others.
                if ((++_hybridBranchTick % HYBRID_BRANCH_EVERY) == 0 &&
                    Interlocked.CompareExchange(ref _hybridBranchRunning, 1, 0) == 0)
                {
                    var hybrids = contexts.Where(c => c.HybridBranches != null).ToList();
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            foreach (var hctx in hybrids)
                            {
                                try { await CheckHybridBranchAsync(hctx); }
                                catch (Exception ex) { _log?.LogVerbose(MODULE_ID, "SDPS-E501", $"Branch watch error for {hctx.Context}: {ex.Message}"); }
                            }
                        }
                        finally { Interlocked.Exchange(ref _hybridBranchRunning, 0); }
                    });
                }

                CheckServiceStateChanged(contexts);

                foreach (var ctx in contexts)
                {
                    // Contexts with no state variable, or with state rules, are not polled here.
                    if (string.IsNullOrEmpty(ctx.StateSimVar)) continue;
                    if (ctx.HasStateRules) continue;

                    try
                    {
                        double? currentValue = null;
                        var sv = ctx.StateSimVar!;

                        // A PMDG readout is tried first; a "PMDG:" name that is not a readout
                        // yields no value and is skipped.
                        if (TryReadPmdgReadout(sv, out var pmdgReadout, out _))
                        {
                            currentValue = pmdgReadout;
                        }
                        else if (sv.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase))
                        {
                        }
                        else if (sv.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                        {
                            // The "L:" prefix is stripped before the bridge key is formed, while
                            // "B:" names keep theirs. Both come from the poll cache, so they
                            // reflect the last completed bridge read.
                            currentValue = ReadBridgePollCached(sv.Substring(2));
                        }
                        else if (sv.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
                        {
                            currentValue = ReadBridgePollCached(sv);
                        }
                        else if (sv.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
                        {
                            // The flag state is mapped to 1.0 or 0.0.
                            var flagName = sv.Substring(5);
                            currentValue = FlagRuntimeService.Instance.GetFlagState(flagName) ? 1.0 : 0.0;
                        }
                        else if (sv.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                        {
                            // A numeric spec is read as a DCS argument number, and anything else
                            // as a LoGet name. The subscription is ensured on every pass before
                            // reading, and nothing is read while DCS is disconnected.
                            var spec = sv.Substring(4);
                            var dcs = DcsControlService.Instance;
                            if (dcs.IsConnected)
                            {
                                if (int.TryParse(spec, out int argNumber))
                                {
                                    EnsureDcsArgSubscribed(argNumber);
                                    currentValue = dcs.GetArgumentValue(argNumber);
                                }
                                else
                                {
                                    EnsureDcsLoGetSubscribed(spec);
                                    currentValue = dcs.GetLoGetValue(spec);
                                }
                            }
                        }
                        else if (sv.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                        {
                            currentValue = HcVariableRuntime.Instance.Get(sv.Substring(3));
                        }
                        else
                        {
                            // Anything else is read through SimConnect with an optional "A:"
                            // prefix stripped. The subscription is ensured first, so the reader
                            // may have no value yet on the first pass.
                            var varName = sv.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? sv.Substring(2) : sv;
                            var sc = SimConnectService.Instance;
                            if (sc.IsConnected)
                            {
                                await EnsureSimVarSubscribedAsync(varName, ctx.StateSimVarUnits);
                                if (sc.SimVarReader.TryGetValue(varName, ctx.StateSimVarUnits, out var val))
                                    currentValue = val;
                            }
                        }

                        // No value leaves both the stored last value and the icon unchanged.
                        if (!currentValue.HasValue) continue;

                        // An icon is pushed when there is no previous value or when band
                        // membership flips. The last value is stored only on a push, so changes
                        // that stay within the same band trigger nothing.
                        var prev = _lastStateValues.GetValueOrDefault(ctx.Context, double.NaN);
                        bool prevInBand = !double.IsNaN(prev) && InStateBand(prev, ctx);
                        bool currInBand = InStateBand(currentValue.Value, ctx);

                        if (double.IsNaN(prev) || prevInBand != currInBand)
                        {
                            _lastStateValues[ctx.Context] = currentValue.Value;
                            await PushIconUpdateAsync(ctx, currInBand);
                        }
                    }
                    catch (Exception ex)
                    {
                        _log?.LogVerbose(MODULE_ID, "SDPS-E500", $"State monitor error for {ctx.Context}: {ex.Message}");
                    }
                }
            }
            finally { _stateUpdateInProgress = false; }
        }
    }
}
