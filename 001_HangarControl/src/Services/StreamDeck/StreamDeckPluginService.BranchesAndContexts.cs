/*
 * Tracks which conditional branch each Stream Deck key context shows. It also registers and
 * unregisters key contexts, resolves the page-local slot a key message acts on, and deletes a
 * key's stored configuration. Registration fills _buttonContexts, which ResolveHcKeyTarget checks
 * first, so later key messages for that context act on the registered slot. Branch cycling stores
 * its choice in _encoderActiveBranch and reports it through SendActiveBranchChangedAsync. That
 * method records the index in _reportedBranch, so ReportActiveBranchAsync can skip unchanged
 * reports. Registration and unregistration both clear _reportedBranch for the context, so the next
 * report is sent again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;


namespace HangarControl.Services.StreamDeck;

/// <summary>
/// WebSocket server and Stream Deck plugin protocol handler.
/// Listens for connections from the Stream Deck Properties Inspector
/// and can toggle the HangarControl service remotely.
/// </summary>
public sealed partial class StreamDeckPluginService : IDisposable
{
    /// <summary>
    /// Reorders branches stably: non-default branches first in their original order, then default
    /// ones, each paired with its original index. For example, [default, A, B] becomes [(1, A), (2,
    /// B), (0, default)], so callers still address branches by their position in the JSON array.
    /// </summary>
    private static List<(int Index, System.Text.Json.JsonElement Element)> OrderBranchesDefaultLast(
        List<System.Text.Json.JsonElement> branchList)
    {
        var ordered = new List<(int, System.Text.Json.JsonElement)>(branchList.Count);
        for (int i = 0; i < branchList.Count; i++)
            if (!IsDefaultBranch(branchList[i])) ordered.Add((i, branchList[i]));
        for (int i = 0; i < branchList.Count; i++)
            if (IsDefaultBranch(branchList[i])) ordered.Add((i, branchList[i]));
        return ordered;
    }

    /// <summary>
    /// A default branch matches unconditionally. Any other branch is judged by its "conditions"
    /// element and its "conditionLogic", which defaults to "and" when absent.
    /// </summary>
    private async Task<bool> BranchMatchesAsync(System.Text.Json.JsonElement b)
    {
        if (IsDefaultBranch(b)) return true;
        // The object check comes first because TryGetProperty throws on a JsonElement that is not
        // an object. A non-object branch, or one without "conditions", passes a default
        // (Undefined) element to the evaluator.
        var conditions = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("conditions", out var cEl)
            ? cEl : default;
        var logic = ReadJsonString(b, "conditionLogic") ?? "and";
        return await EvaluateConditionsAsync(conditions, logic);
    }

    /// <summary>
    /// Skips the send when this index was already reported for the context, so repeated evaluations
    /// of an unchanged branch produce no traffic.
    /// </summary>
    private async Task ReportActiveBranchAsync(string clientId, string context, int branchIndex, string branchName)
    {
        // An empty context cannot be keyed in _reportedBranch, so nothing is reported.
        if (string.IsNullOrEmpty(context)) return;
        if (_reportedBranch.TryGetValue(context, out var reported) && reported == branchIndex) return;
        await SendActiveBranchChangedAsync(clientId, context, branchIndex, branchName);
    }

    private async Task SendActiveBranchChangedAsync(string clientId, string context, int branchIndex, string branchName)
    {
        // The index is recorded before the socket check, so it counts as reported even when the
        // message is dropped because the client is gone.
        _reportedBranch[context] = branchIndex;
        var msg = JsonSerializer.Serialize(new
        {
            type = "activeBranchChanged",
            context,
            branchIndex,
            branchName
        });
        // The message goes only to the client that owns the context, and only while its socket is
        // open. Otherwise it is silently discarded.
        if (_clients.TryGetValue(clientId, out var ws) && ws.State == WebSocketState.Open)
            await RawSendAsync(ws, Encoding.UTF8.GetBytes(msg));
    }

    /// <summary>
    /// Advances a context's active branch. Press and touch step through every branch in array
    /// order. Any other switch mode steps only through branches whose conditions currently match,
    /// with default branches last. Either way, the result is always sent to the client, even when
    /// it did not change.
    /// </summary>
    private async Task CycleBranchIndex(string clientId, string context, System.Text.Json.JsonElement root, string switchMode)
    {
        if (!root.TryGetProperty("conditionalBranches", out var branches) ||
            branches.ValueKind != JsonValueKind.Array) return;
        var branchList = branches.EnumerateArray().ToList();
        if (branchList.Count == 0) return;

        bool isFire = switchMode == "press" || switchMode == "touch";
        // With no stored index, press mode starts from 0 and other modes from -1. The value -1 is
        // never an eligible index, which triggers the first-step rule below.
        int currentIdx = _encoderActiveBranch.TryGetValue(context, out var ci) ? ci : (isFire ? 0 : -1);

        if (isFire)
        {
            // Example with 3 branches: no stored index gives 0, so the next index is 1. A stored 2
            // wraps to (2+1)%3 = 0. The first press therefore lands on the second branch.
            int nextIdx = (Math.Max(currentIdx, 0) + 1) % branchList.Count;
            _encoderActiveBranch[context] = nextIdx;
            var nb = branchList[nextIdx];
            // A branch without a "name" is labelled by its 1-based position, e.g. index 1 becomes
            // "Branch 2".
            var bName = nb.TryGetProperty("name", out var nn) ? nn.GetString() : $"Branch {nextIdx + 1}";
            _log?.LogVerbose(MODULE_ID, "SDPS-CE30", $"Branch cycle: {context} → [{nextIdx}] '{bName}'");
        }
        else
        {
            // Holds original array indices in default-last order, so the cycle visits conditional
            // branches before the default.
            var eligible = new List<int>();
            foreach (var (i, b) in OrderBranchesDefaultLast(branchList))
                if (await BranchMatchesAsync(b)) eligible.Add(i);
            // With no matching branch, the stored index is left as is and no message is sent.
            if (eligible.Count == 0) return;

            int pos = eligible.IndexOf(currentIdx);
            // Example: the eligible list is [2, 0]. A current index of -1 is not found, so the
            // cycle moves to the second entry and picks branch 0. From 2 (pos 0) it moves to 0,
            // and from 0 (pos 1) it wraps to 2. With a single eligible branch, that branch is
            // always chosen.
            int nextPos = pos < 0 ? (eligible.Count > 1 ? 1 : 0) : (pos + 1) % eligible.Count;
            _encoderActiveBranch[context] = eligible[nextPos];
            var nb = branchList[eligible[nextPos]];
            var bName = nb.TryGetProperty("name", out var nn) ? nn.GetString() : $"Branch {eligible[nextPos] + 1}";
            _log?.LogVerbose(MODULE_ID, "SDPS-CE31", $"Branch cycle (filtered): {context} → [{eligible[nextPos]}] '{bName}', {eligible.Count} eligible");
        }

        // Reads back the index just stored by either path above.
        var activeIdx = _encoderActiveBranch.GetValueOrDefault(context, 0);
        // The bounds check covers the case where the stored index lies outside the current array.
        // A branch without a name reports an empty string.
        var activeName = activeIdx < branchList.Count && branchList[activeIdx].TryGetProperty("name", out var an)
            ? an.GetString() : "";
        // Sends directly rather than through ReportActiveBranchAsync, so a cycle that lands on the
        // same branch still notifies the client.
        await SendActiveBranchChangedAsync(clientId, context, activeIdx, activeName ?? "");
    }

    /// <summary>
    /// Registers or re-registers a key context from an inspector message. Missing fields fall back
    /// to defaults: units "number", threshold 0.5, and column and row 0 when they are not numbers.
    /// For "hcbinding" keys it also resolves the page slot, adopts the deck mirror, and pushes the
    /// key config. Service-toggle and window-toggle keys get their current state sent immediately.
    /// </summary>
    private void HandleRegisterContext(string clientId, System.Text.Json.JsonElement root)
    {
        var context = root.TryGetProperty("context", out var ctxEl) ? ctxEl.GetString() : null;
        var action = root.TryGetProperty("action", out var actEl) ? actEl.GetString() : null;
        var isEncoder = root.TryGetProperty("isEncoder", out var encEl) && encEl.GetBoolean();
        var iconId = root.TryGetProperty("iconId", out var iconEl) ? iconEl.GetString() : null;
        var stateSimVar = root.TryGetProperty("stateSimVar", out var svEl) ? svEl.GetString() : null;
        var stateSimVarUnits = root.TryGetProperty("stateSimVarUnits", out var suEl)
            ? suEl.GetString() ?? "number" : "number";
        var stateThreshold = root.TryGetProperty("stateThreshold", out var stEl) ? stEl.GetDouble() : 0.5;
        double? stateThresholdMax = root.TryGetProperty("stateThresholdMax", out var sxEl) && sxEl.ValueKind == JsonValueKind.Number
            ? sxEl.GetDouble() : null;
        var stateCompare = root.TryGetProperty("stateCompare", out var scEl) && scEl.ValueKind == JsonValueKind.String
            ? scEl.GetString() : null;
        var device = root.TryGetProperty("device", out var devEl) ? devEl.GetString() : null;

        // Optional physical coordinates. When the plugin has a recorded page
        // assignment for (serial, uid) it overrides the sanitized declaration.
        var column = root.TryGetProperty("column", out var colEl) && colEl.ValueKind == JsonValueKind.Number
            ? colEl.GetInt32() : 0;
        var row = root.TryGetProperty("row", out var rowEl) && rowEl.ValueKind == JsonValueKind.Number
            ? rowEl.GetInt32() : 0;
        var keyUid = root.TryGetProperty("keyUid", out var uidEl) ? uidEl.GetString() : null;

        var hasStateRules = root.TryGetProperty("hasStateRules", out var hrEl)
            && hrEl.ValueKind == JsonValueKind.True;

        var freshDrop = root.TryGetProperty("freshDrop", out var fdEl)
            && fdEl.ValueKind == JsonValueKind.True;

        // Does the inspector still own the legacy per-key file for this key?
        // Only a pre-migration key does. A key that was created, moved, or dropped
        // under the new format has no legacy file, so its mirror is the authority.
        var legacyKey = !root.TryGetProperty("legacyKey", out var lkEl) || lkEl.ValueKind == JsonValueKind.True;

        // Returns before the slot map is touched, so a message without a context changes nothing.
        if (string.IsNullOrEmpty(context)) return;

        var resolvedColumn = column;
        var resolvedRow = row;
        // Migration runs only when the message names a source key UID and this key's UID is not
        // yet in the slot map. Resolve then runs after any migration has recorded the key.
        if (action == "hcbinding")
        {
            var fromKeyUid = root.TryGetProperty("fromKeyUid", out var fkuEl) && fkuEl.ValueKind == JsonValueKind.String
                ? fkuEl.GetString() : null;
            if (!string.IsNullOrWhiteSpace(fromKeyUid) && !string.IsNullOrWhiteSpace(keyUid) &&
                StreamDeckKeySlotMap.Instance.Find(device, keyUid) == null)
                HandleMigrateHcKey(root);

            // A freshly dropped key may not claim a physical position. The resolved page-local
            // coordinates can differ from the physical ones, and both are kept in the context.
            var slot = StreamDeckKeySlotMap.Instance.Resolve(device, keyUid, column, row, isEncoder, mayClaimPhysical: !freshDrop);
            resolvedColumn = slot.Column;
            resolvedRow    = slot.Row;
        }

        if (string.IsNullOrEmpty(context)) return;

        // Replaces any earlier registration under the same context string.
        _buttonContexts[context] = new ButtonContext
        {
            Context = context,
            Action = action ?? "",
            IsEncoder = isEncoder,
            ClientId = clientId,
            IconId = iconId,
            StateSimVar = stateSimVar,
            StateSimVarUnits = stateSimVarUnits,
            StateThreshold = stateThreshold,
            StateThresholdMax = stateThresholdMax,
            StateCompare = stateCompare,
            HasStateRules = hasStateRules,
            Serial = device,
            Column = resolvedColumn,
            Row = resolvedRow,
            PhysColumn = column,
            PhysRow = row,
            KeyUid = keyUid
        };

        // Seeds the last value with NaN, which compares unequal to every number, including another
        // NaN.
        if (!string.IsNullOrEmpty(stateSimVar))
            _lastStateValues[context] = double.NaN;

        // Alt mode, held state and the reported branch restart for every registration.
        // _encoderActiveBranch is kept, so an encoder's chosen branch survives re-registration and
        // is re-sent below.
        _encoderAltMode.TryRemove(context, out _);
        _encoderAltHeld.TryRemove(context, out _);
        _reportedBranch.TryRemove(context, out _);
        if (isEncoder && _encoderActiveBranch.TryGetValue(context, out var regBranch))
            _ = SendActiveBranchChangedAsync(clientId, context, regBranch, null!);

        _log?.LogVerbose(MODULE_ID, "SDPS-110", $"Registered context: {context}, stateVar: {stateSimVar ?? "(none)"}");
        Console.WriteLine($"[SDPS] RegisterContext: ctx={context}, stateVar={stateSimVar ?? "(none)"}, icon={iconId ?? "(none)"}, threshold={stateThreshold}");

        if (action == "hcbinding")
        {
            // Falls back to Guid.Empty when there is no active profile.
            var hcProfileId = new ProfileStore().GetActiveProfile()?.Id ?? Guid.Empty;

            // The deck's mirror is authoritative unless the inspector still owns a
            // legacy key file that could be newer. Once a key has been created, moved,
            // or dropped under the new format, the legacy file is a frozen ghost and
            // must never override what the user is looking at.
            if (root.TryGetProperty("mirror", out var mirrorEl) && mirrorEl.ValueKind == JsonValueKind.Object)
            {
                try
                {
                    // A deserialization or adopt failure here is caught below and only logged, and
                    // registration carries on with legacy recovery and the config push.
                    var mirrorCfg = JsonSerializer.Deserialize<StreamDeckKeyConfig>(mirrorEl.GetRawText(), StreamDeckKeyConfig.WireJson);
                    if (mirrorCfg != null && _keyConfigStore.AdoptFromDeckMirror(hcProfileId, device, resolvedColumn, resolvedRow, mirrorCfg, isEncoder))
                    {
                        _log?.LogVerbose(MODULE_ID, "SDPS-ADO1",
                            $"Adopted key config from deck mirror: serial={device}, col={resolvedColumn}, row={resolvedRow}, enc={isEncoder}");

                        // A key copied onto a page that previously had no key there must
                        // take the source key's press model as well, or it inherits the
                        // destination's stale one.
                        if (legacyKey && (resolvedColumn != column || resolvedRow != row))
                        {
                            // The press model is looked up by button index within the
                            // profile-scoped device id, both for the page-local slot and for the
                            // physical slot.
                            var registry = StreamDeckBindingRegistry.Instance;
                            var scoped = registry.ScopedIdFor(hcProfileId, device);
                            var toIdx = registry.ButtonIndexFor(resolvedColumn, resolvedRow, isEncoder);
                            var fromIdx = registry.ButtonIndexFor(column, row, isEncoder);
                            var store = new ButtonBindingStore();
                            // The copy happens only when the destination has no binding and the
                            // source has one, so an existing destination binding is never
                            // overwritten.
                            if (store.Load(scoped, toIdx) == null && store.Load(scoped, fromIdx) != null)
                            {
                                store.CopyBinding(scoped, fromIdx, scoped, toIdx);
                                _log?.LogVerbose(MODULE_ID, "SDPS-ADO3",
                                    $"Split page key: copied press model ({column},{row})->({resolvedColumn},{resolvedRow}), serial={device}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from deserializing, adopting or copying is logged at verbose
                    // level and not rethrown.
                    _log?.LogVerbose(MODULE_ID, "SDPS-ADO2", $"Mirror adopt failed: {ex.Message}");
                }
            }

            // Legacy recovery runs after adopt, so it never overwrites the deck's mirror.
            StreamDeckBindingRegistry.Instance.AdoptLegacyBinding(hcProfileId, device, resolvedColumn, resolvedRow, isEncoder);

            // Fire-and-forget. Registration does not wait for the config to reach the deck.
            _ = PushKeyConfigAsync(context);
        }
        if (action == "hcservicetoggle")
        {
            // A newly registered service-toggle key immediately receives the current running
            // state.
            BroadcastServiceState(GlobalInputRuntime.Instance.IsRunning);
            return;
        }
        if (action == "hcwindowtoggle")
        {
            // Work on the main window is posted to the WPF dispatcher, which runs it
            // asynchronously on the UI thread. Any exception inside is discarded.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var main = Application.Current?.MainWindow;
                    var shown = main != null && IsMainWindowShown(main);
                    if (main != null) HookMainWindowState(main);
                    SendWindowState(shown);
                }
                catch { }
            });
            return;
        }
    }

    /// <summary>
    /// Drops all per-context state except _encoderActiveBranch. A later registration of the same
    /// context therefore resumes that branch.
    /// </summary>
    private void HandleUnregisterContext(System.Text.Json.JsonElement root)
    {
        var context = root.TryGetProperty("context", out var ctxEl) ? ctxEl.GetString() : null;
        if (!string.IsNullOrEmpty(context))
        {
            _buttonContexts.TryRemove(context, out _);
            _lastStateValues.TryRemove(context, out _);
            _encoderAltMode.TryRemove(context, out _);
            _encoderAltHeld.TryRemove(context, out _);
            _lastDialPress.TryRemove(context, out _);
            _reportedBranch.TryRemove(context, out _);
        }
    }

    /// <summary>
    /// Resolves the page-local position a deck key message should act on.
    /// Prefers the context's live registration, then the key's recorded slot,
    /// and finally the coordinates carried by the message itself.
    /// </summary>
    (string serial, int col, int row, bool isEncoder, int physCol, int physRow) ResolveHcKeyTarget(System.Text.Json.JsonElement root)
    {
        // Missing numeric coordinates default to 0.
        var device     = root.TryGetProperty("device", out var dEl) ? dEl.GetString() : null;
        var physColumn = root.TryGetProperty("column", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
        var physRow    = root.TryGetProperty("row",    out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt32() : 0;
        var keyUid     = root.TryGetProperty("keyUid", out var u) ? u.GetString() : null;

        // Ground truth: whatever the context is still registered under.
        var ctx = root.TryGetProperty("context", out var cEl) ? cEl.GetString() : null;
        // Only a live "hcbinding" registration counts. Its serial falls back to the message's
        // device when the registration has none.
        if (!string.IsNullOrEmpty(ctx) && _buttonContexts.TryGetValue(ctx, out var live) && live.Action == "hcbinding")
            return (live.Serial ?? device, live.Column, live.Row, live.IsEncoder, live.PhysColumn, live.PhysRow);

        // Resolve from the key's own identity.
        var slot = StreamDeckKeySlotMap.Instance.Find(device, keyUid);
        // A slot-map hit returns the message's device as the serial, together with the recorded
        // page-local and physical positions.
        if (slot != null) return (device, slot.Column, slot.Row, slot.IsEncoder, slot.PhysColumn, slot.PhysRow);

        // Fall back to the message coordinates; it counts as an encoder when the
        // message says so or a registered encoder sits at that physical position.
        var isEncoder = (root.TryGetProperty("isEncoder", out var e) &&
                         e.ValueKind == JsonValueKind.True) ||
                        _buttonContexts.Values.Any(b => b.Action == "hcbinding" && b.PhysColumn == physColumn && b.PhysRow == physRow && string.Equals(b.Serial, device, StringComparison.OrdinalIgnoreCase) && b.IsEncoder);

        // In the fallback, the page-local position equals the physical one.
        return (device, physColumn, physRow, isEncoder, physColumn, physRow);
    }

    /// <summary>
    /// Deletes a key's stored config, tombstones its press binding, and forgets its slot. The one
    /// exception is a delete marked "freshDrop" for a key that still has data: the first such
    /// delete only re-pushes the config and keeps the data.
    /// </summary>
    private void HandleDeleteHcKey(JsonElement root)
    {
        try
        {
            var (serial, col, row, isEncoder, _, _) =
                ResolveHcKeyTarget(root);
            var uid = root.TryGetProperty("keyUid", out var uidEl) ? uidEl.GetString() : null;

            // A delete for a context that is neither registered nor resolvable from
            // its UID is ignored.
            if (root.TryGetProperty("context", out var _ctxEl))
            {
                // The guard applies only when the message carries a "context" property. Messages
                // without one skip it and proceed.
                var ctxForGuard = _ctxEl.ValueKind == JsonValueKind.String ? _ctxEl.GetString() : null;
                bool liveForGuard = !string.IsNullOrEmpty(ctxForGuard) && _buttonContexts.ContainsKey(ctxForGuard);
                bool resolvableForGuard = StreamDeckKeySlotMap.Instance.Find(serial, uid) != null;
                if (!liveForGuard && !resolvableForGuard)
                {
                    _log?.LogVerbose(MODULE_ID, "SDPS-DEL4", $"Delete ignored, key not resolvable: serial={serial}, uid={uid}");
                    return;
                }
            }

            var profileId = new ProfileStore().GetActiveProfile()?.Id ?? Guid.Empty;

            // The reason is compared without regard to case.
            var freshRepair = root.TryGetProperty("reason", out var reasonEl)
                && string.Equals(reasonEl.GetString() ?? "", "freshDrop", StringComparison.OrdinalIgnoreCase);

            var registry = StreamDeckBindingRegistry.Instance;
            var buttonIndex = registry.ButtonIndexFor(col, row, isEncoder);
            var scopedDevice = registry.ScopedIdFor(profileId, serial);

            if (freshRepair)
            {
                var cfg = _keyConfigStore.Load(profileId, serial, col, row, isEncoder);
                bool bindingExisting = registry.HasBinding(profileId, serial, col, row, isEncoder);
                var guardKey = $"{serial}|{col}|{row}|{isEncoder}";
                // One-shot guard per serial|col|row|encoder. The first fresh-drop delete for a key
                // with config or a binding adds the guard, pushes the config when there is one,
                // and keeps everything. A second fresh-drop delete for the same key fails TryAdd,
                // removes the guard, and deletes. A key with nothing stored also removes the guard
                // and deletes.
                if ((cfg != null || bindingExisting) && _freshDropRepaired.TryAdd(guardKey, true))
                {
                    _log?.LogVerbose(MODULE_ID, "SDPS-DEL3",
                        $"One-shot repair of fresh-drop delete: serial={serial}, col={col}, row={row}, enc={isEncoder}, cfg={cfg != null}, press={bindingExisting}");
                    if (cfg != null) _ = PushKeyConfigAsync(serial, col, row, isEncoder);
                    return;
                }
                _freshDropRepaired.TryRemove(guardKey, out _);
            }

            // Deletion order: key config, then the binding with a tombstone, then the slot-map
            // entry.
            _keyConfigStore.Delete(profileId, serial, col, row, isEncoder);

            // The tombstone marks the key as deliberately cleared so a later sync
            // does not re-import its binding.
            var store = new HangarControl.Services.ControlBindings.ButtonBindingStore();
            store.ClearWithTombstone(scopedDevice, buttonIndex);

            StreamDeckKeySlotMap.Instance.Forget(serial, uid);

            _log?.LogVerbose(MODULE_ID, "SDPS-DEL1", $"Deleted HC key: serial={serial}, col={col}, row={row}, reason={(freshRepair ? "freshDrop" : "authoritative")}");
        }
        catch (Exception ex)
        {
            // Any failure is logged as an error and not rethrown, so the message loop continues.
            _log?.LogError(MODULE_ID, "SDPS-DEL2", $"Delete HC key error: {ex.Message}", ex);
        }
    }
}
