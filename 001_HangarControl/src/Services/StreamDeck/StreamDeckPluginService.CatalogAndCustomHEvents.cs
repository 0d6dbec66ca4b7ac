/*
 * Runs the Stream Deck plugin's conditional-branch watch, state-band tests, icon or state
 * broadcasts, and catalog and custom H:Event requests from plugin clients. Hybrid buttons keep
 * their current branch index in _encoderActiveBranch and a count of consecutive failed checks in
 * _hybridBranchMisses. Catalog requests merge the unified cache, a throttled live L:Var scan,
 * per-aircraft custom H/B/A entries and HC variables into one catalogData reply. The live scan
 * result and its timestamp are shared fields guarded by _sdLvarScanGate. Every reply is sent
 * through RawSendAsync, and only to sockets in _clients whose state is Open.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.Caching;
using HangarControl.Services.SimConnect;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;
using HangarControl.Services.ControlBindings;
using System.IO;
using SimConnectService = HangarControl.Services.SimConnect.SimConnectService;

namespace HangarControl.Services.StreamDeck;

/// <summary>Local WebSocket server for Stream Deck plugin connections.</summary>
public sealed partial class StreamDeckPluginService : IDisposable
{
    /// <summary>
    /// Acts only on a button that already has a tracked branch, and switches only after two checks
    /// in a row fail. For example, tracked branch 1 fails once and the miss count becomes 1, so
    /// nothing changes. If it fails again the count reaches 2 and the other branches are searched.
    /// If none qualifies, the count keeps growing and every later check searches again.
    /// </summary>
    private async Task CheckHybridBranchAsync(ButtonContext ctx)
    {
        var branches = ctx.HybridBranches;
        if (branches == null || branches.Count == 0)
            return;
        if (!_encoderActiveBranch.TryGetValue(ctx.Context, out var tracked))
            return;
        // A stored index outside the branch list counts as a failed check, not as an error.
        bool trackedQualifies = tracked >= 0 && tracked < branches.Count && await BranchQualifiesAsync(branches[tracked]);
        if (trackedQualifies)
        {
            // Clearing the count on success means only consecutive misses add up toward a switch.
            _hybridBranchMisses.TryRemove(ctx.Context, out _);
            return;
        }
        int miss = _hybridBranchMisses.AddOrUpdate(ctx.Context, 1, (_, n) => n + 1);
        if (miss < 2)
            return;
        // Non-default branches are tried first in index order, then default ones. Since a default
        // always qualifies, a default wins only when no other condition holds. With branches
        // [default, A, B] and A failing, B is tried before index 0.
        foreach (int i in Enumerable.Range(0, branches.Count).Where(k => !branches[k].IsDefault)
                   .Concat(Enumerable.Range(0, branches.Count).Where(k => branches[k].IsDefault)))
        {
            if (i == tracked)
                continue;
            if (!await BranchQualifiesAsync(branches[i]))
                continue;
            // Resets the miss count before switching, so the new branch also needs two misses
            // before it can be replaced.
            _hybridBranchMisses.TryRemove(ctx.Context, out _);
            _encoderActiveBranch[ctx.Context] = i;
            _log?.LogVerbose(MODULE_ID, "SDPS-CE32", $"Branch watch: {ctx.Context} [{tracked}] no longer qualifies, now [{i}] '{branches[i].Name}'");
            await SendActiveBranchChangedAsync(ctx.ClientId, ctx.Context, i, branches[i].Name ?? "");
            return;
        }
    }

    /// <summary>
    /// Default branches qualify without evaluation. Other branches have their conditions serialized
    /// to a JsonElement so they go through the same EvaluateConditionsAsync path as conditions sent
    /// as JSON. Missing conditions become an empty list and a missing logic becomes "and".
    /// </summary>
    private Task<bool> BranchQualifiesAsync(StreamDeckConditionalBranch branch)
    {
        if (branch.IsDefault)
            return Task.FromResult(true);
        var condElement = JsonSerializer.SerializeToElement(branch.Conditions ?? new List<StreamDeckCondition>());
        return EvaluateConditionsAsync(condElement, branch.ConditionLogic ?? "and");
    }

    /// <summary>
    /// The compare mode is trimmed and case-insensitive. "below" is inclusive, and "equal" and
    /// "notequal" allow StateEqualTolerance. Any other value, including empty, is a range test.
    /// With a max set, the range is inclusive and order-free: th=10 and max=5 accept 5 through 10.
    /// With no max, the test is value &gt;= th.
    /// </summary>
    private static bool InStateBand(double value, ButtonContext ctx)
    {
        var th = ctx.StateThreshold;
        var thMax = ctx.StateThresholdMax;
        var cmp = (ctx.StateCompare ?? "").Trim().ToLowerInvariant();
        return cmp switch
        {
            "below" => value <= th,
            "equal" => Math.Abs(value - th) <= StateEqualTolerance,
            "notequal" => Math.Abs(value - th) > StateEqualTolerance,
            _ => thMax.HasValue
                ? (value >= Math.Min(th, thMax.Value) && value <= Math.Max(th, thMax.Value))
                : value >= th
        };
    }

    /// <summary>
    /// Sends a 144-pixel rendered PNG as a data URL in an iconData message when the button has an
    /// icon other than "none". Otherwise it sends a bare stateUpdate. The message goes to every
    /// open client, not only the button's owner.
    /// </summary>
    private async Task PushIconUpdateAsync(ButtonContext ctx, bool isOn)
    {
        try
        {
            string message;
            if (!string.IsNullOrEmpty(ctx.IconId) && !string.Equals(ctx.IconId, "none", StringComparison.OrdinalIgnoreCase))
            {
                var renderOptions = new IconRenderOptions
                {
                    Size = 144,
                    ShowStateIndicator = isOn,
                    BackgroundColor = "#1a1a1a",
                    IconColor = "#ffffff"
                };
                var pngData = IconLibrary.Instance.RenderIcon(ctx.IconId, renderOptions);
                var dataUrl = "data:image/png;base64," + Convert.ToBase64String(pngData);
                message = JsonSerializer.Serialize(new { command = "iconData", context = ctx.Context, data = dataUrl, isOn });
            }
            else
            {
                message = JsonSerializer.Serialize(new { command = "stateUpdate", context = ctx.Context, isOn });
            }
            // ToList takes a snapshot of the open clients, so the loop works on a fixed list while
            // _clients may change.
            var clients = _clients.Values.Where(c => c.State == WebSocketState.Open).ToList();
            foreach (var client in clients)
            {
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(message);
                    await RawSendAsync(client, bytes);
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            _log?.LogVerbose(MODULE_ID, "SDPS-E501", $"Icon push error: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the last good scan while it is younger than SdLvarScanTtl. When the sim is
    /// disconnected, the scan finds nothing or the scan throws, it returns the old cache unchanged,
    /// which is null before the first good scan.
    /// </summary>
    private async Task<List<SimConnectUnifiedCatalogCache.UnifiedRow>?> GetLiveLVarRowsAsync()
    {
        // Throttle: live L:Var scans are reused until SdLvarScanTtl has elapsed.
        if (_sdLvarScanCache != null && (DateTime.UtcNow - _sdLvarScanTime) < SdLvarScanTtl)
            return _sdLvarScanCache;

        await _sdLvarScanGate.WaitAsync();
        try
        {
            // Checked again after taking the gate, so callers that queued behind a running scan
            // reuse its result and don't start another.
            if (_sdLvarScanCache != null && (DateTime.UtcNow - _sdLvarScanTime) < SdLvarScanTtl)
                return _sdLvarScanCache;

            if (!SimConnectService.Instance.IsConnected) return _sdLvarScanCache; // Return stale if disconnected

            using var bridge = new HcLVarBridge();
            var names = await bridge.ListLVarsAsync(20000);
            if (names == null) names = Array.Empty<string>();

            var prefixed = new List<string>();
            foreach (var raw in names)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                var t = raw.Trim();
                // Removes an L: prefix to get the body. Names whose body starts with B:, A:, K: or
                // H: are dropped, so "L:A:X" and "H:Y" are skipped.
                var body = t.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? t[2..] : t;
                if (body.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ||
                    body.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
                    body.StartsWith("K:", StringComparison.OrdinalIgnoreCase) ||
                    body.StartsWith("H:", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Makes sure each kept name has exactly one L: prefix: "foo" becomes "L:foo" and "
                // L:bar " becomes "L:bar".
                var payload = t.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? t : "L:" + body;
                // Duplicates are removed case-insensitively, and the first spelling seen is kept.
                if (!prefixed.Contains(payload, StringComparer.OrdinalIgnoreCase))
                    prefixed.Add(payload);
            }

            // An empty scan leaves the cache and its timestamp alone, so the next call scans
            // again.
            if (prefixed.Count == 0)
                return _sdLvarScanCache; // Return stale if scan returned nothing

            LVarCatalog.MergeAndSave(prefixed);
            var rows = prefixed.Select(nn =>
            {
                // Title shows the name without the prefix, while Name and Payload keep the full
                // "L:" form.
                var t = nn.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? nn[2..] : nn;
                return new SimConnectUnifiedCatalogCache.UnifiedRow
                {
                    Kind = SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.L,
                    Category = "L:Vars",
                    Title = t,
                    Name = nn,
                    Notes = "Scanned",
                    Vendor = "Aircraft",
                    Payload = nn
                };
            }).ToList();

            _sdLvarScanCache = rows;
            // The timestamp moves only here, after a non-empty scan, so the TTL counts from the
            // last successful scan.
            _sdLvarScanTime = DateTime.UtcNow;
            return rows;
        }
        catch (Exception ex)
        {
            _log?.LogVerbose(MODULE_ID, "SDPS-E551", $"Live L:Var scan for catalog failed: {ex.Message}");
            return _sdLvarScanCache; // Return stale cache on error
        }
        finally
        {
            // The gate is released on every path, including the early returns and errors, so later
            // scans don't block.
            _sdLvarScanGate.Release();
        }
    }

    private async Task HandleGetCatalog(string clientId, JsonElement root)
    {
        try
        {
            var context = root.TryGetProperty("context", out var ctxElem) ? ctxElem.GetString() : null;
            // A missing typeFilter defaults to "ALL", and a JSON null gives null, which later
            // checks also treat as unfiltered.
            var typeFilter = root.TryGetProperty("typeFilter", out var typeElem) ? typeElem.GetString() : "ALL";
            var searchQuery = root.TryGetProperty("search", out var searchElem) ? searchElem.GetString() : "";

            var cache = SimConnectUnifiedCatalogCache.Instance;
            // Get unified rows
            var allRows = cache.GetAllRows();

            var customRows = new List<SimConnectUnifiedCatalogCache.UnifiedRow>();
            try
            {
                var currentAircraft = SimConnectService.Instance.LastIdentity?.Title ?? "";
                // Custom stores are looked up under "Unknown Aircraft" when no title is known,
                // unlike HandleGetCustomHEvents, which uses an empty string.
                if (string.IsNullOrWhiteSpace(currentAircraft)) currentAircraft = "Unknown Aircraft";

                // Inject per-aircraft H:Events
                var customH = CustomHEventStore.LoadForAircraft(currentAircraft);
                foreach (var e in customH)
                {
                    customRows.Add(new SimConnectUnifiedCatalogCache.UnifiedRow
                    {
                        Kind = SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.H,
                        Category = e.Category ?? "Custom H:Events",
                        Title = e.Name,
                        Name = e.Name,
                        Notes = e.Description ?? "",
                        Vendor = "Custom"
                    });
                }

                // Inject per-aircraft B:Events
                var customBs = CustomBEventStore.LoadForAircraft(currentAircraft);
                foreach (var e in customBs)
                {
                    customRows.Add(new SimConnectUnifiedCatalogCache.UnifiedRow
                    {
                        Kind = SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.B,
                        Category = e.Category ?? "Custom B:Events",
                        Title = e.Name,
                        Name = e.Name,
                        Notes = e.Description ?? "",
                        Vendor = "Custom"
                    });
                }

                // Inject per-aircraft A:Vars
                var customAll = CustomAVarStore.LoadForAircraft(currentAircraft);
                foreach (var e in customAll)
                {
                    // Strip A: prefix for display
                    var cleanName = e.Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? e.Name[2..] : e.Name;
                    customRows.Add(new SimConnectUnifiedCatalogCache.UnifiedRow
                    {
                        Kind = SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.A,
                        Category = e.Category ?? "Custom",
                        Title = cleanName,
                        Name = e.Name,
                        Notes = e.Description + " [" + e.Units + "]",
                        Vendor = "Custom"
                    });
                }
            }
            catch (Exception ex)
            {
                // Custom rows added before the failure stay in the list, and the catalog is still
                // sent.
                _log?.LogError(MODULE_ID, "SDPS-E550", $"Failed to load per-aircraft custom vars for catalog: {ex.Message}", ex);
            }

            // Merge L: rows generated live from the current aircraft via SimConnect
            // Only fetch if we are actually looking at L:Vars (ALL or L)
            List<SimConnectUnifiedCatalogCache.UnifiedRow>? liveLVars = null;
            // The "ALL" check is case-sensitive. A filter of "all" skips the live scan, but later
            // reaches the switch's fallback, which passes all rows through.
            if (string.IsNullOrEmpty(typeFilter) || typeFilter == "ALL" || string.Equals(typeFilter, "L", StringComparison.OrdinalIgnoreCase))
            {
                liveLVars = await GetLiveLVarRowsAsync();
            }
            
            // When no live scan is available, the cached rows are used as they are, including any
            // cached L: rows.
            var cachedRows = liveLVars ?? allRows;
            // If liveLVars is null, we just use the standard cached rows plus the custom rows
            IEnumerable<SimConnectUnifiedCatalogCache.UnifiedRow> combinedRows = cachedRows;
            // When a live scan exists, it replaces every cached L: row, so only L:Vars from the
            // current scan appear.
            if (liveLVars != null)
            {
                // If we have live L:Vars, replace the cached L:Vars with the live ones
                combinedRows = allRows.Where(r => r.Kind != SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.L).Concat(liveLVars);
            }

            combinedRows = combinedRows.Concat(customRows); // append per-aircraft custom rows

            // Filter by typeFilter
            if (!string.IsNullOrEmpty(typeFilter) && typeFilter != "ALL")
            {
                // "HC" empties the catalog rows here because HC variables are added later from
                // HcVariableStore. Unknown tags filter nothing.
                combinedRows = typeFilter.ToUpperInvariant() switch
                {
                    "K"    => combinedRows.Where(r => r.Kind == SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.K),
                    "A"    => combinedRows.Where(r => r.Kind == SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.A),
                    "L"    => combinedRows.Where(r => r.Kind == SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.L),
                    "B"    => combinedRows.Where(r => r.Kind == SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.B),
                    "H"    => combinedRows.Where(r => r.Kind == SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.H),
                    "PMDG" => combinedRows.Where(r => r.Kind == SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.PMDG),
                    "HC"   => Enumerable.Empty<SimConnectUnifiedCatalogCache.UnifiedRow>(),
                    _      => combinedRows
                };
            }

            // Filter by search query
            if (!string.IsNullOrEmpty(searchQuery))
            {
                // Search is a case-insensitive substring match on Name, Title or Category.
                var query = searchQuery.ToLowerInvariant();
                combinedRows = combinedRows.Where(r => 
                    (r.Name?.ToLowerInvariant().Contains(query) ?? false) ||
                    (r.Title?.ToLowerInvariant().Contains(query) ?? false) ||
                    (r.Category?.ToLowerInvariant().Contains(query) ?? false));
            }

            // Limit to first 500
            const int maxResults = 500;
            // The 500 cap applies before HC variables are added, so the reply can hold more than
            // 500 items.
            var limitedRows = combinedRows.Take(maxResults).ToList();

            // Convert to response format
            var items = limitedRows.Select(r => new
            {
                typeTag = r.TypeTag,
                name = r.Name,
                title = r.Title,
                category = r.Category,
                notes = r.Notes
            }).ToList();

            // Also include HC: variables if filtering for HC: type, or if unfiltered
            if (string.IsNullOrEmpty(typeFilter) || typeFilter == "ALL" || string.Equals(typeFilter, "HC", StringComparison.OrdinalIgnoreCase))
            {
                // HC variables match on name only and are included for an empty filter, "ALL" or
                // "HC" in any case.
                var hcQuery = (searchQuery ?? "").ToLowerInvariant();
                var hcStore = new HcVariableStore();
                var hcVars = hcStore.LoadAll();
                foreach (var v in hcVars)
                {
                    var name = v.Name;
                    if (string.IsNullOrEmpty(name)) continue;
                    if (hcQuery.Length > 0 && !name!.ToLowerInvariant().Contains(hcQuery)) continue;
                    items.Add(new
                    {
                        typeTag = "HC:",
                        name = name,
                        title = name,
                        category = "HC Variable",
                        notes = ""
                    });
                }
            }

            // totalCount is the number of items sent after the cap, not the number of matches.
            var response = JsonSerializer.Serialize(new
            {
                command = "catalogData",
                context = context,
                totalCount = items.Count,
                items = items
            });

            // If the requesting client has closed, the reply is dropped without any message.
            if (_clients.TryGetValue(clientId, out var ws) && ws.State == WebSocketState.Open)
            {
                var buf = Encoding.UTF8.GetBytes(response);
                await RawSendAsync(ws, buf);
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "SDPS-E500", $"Get catalog error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Replies with the sim's last aircraft title, or an empty string when no identity is known
    /// yet.
    /// </summary>
    private async Task HandleGetCurrentAircraft(string clientId)
    {
        try
        {
            var currentAircraft = SimConnectService.Instance.LastIdentity?.Title ?? "";
            var response = JsonSerializer.Serialize(new
            {
                command = "currentAircraft",
                aircraft = currentAircraft
            });

            if (_clients.TryGetValue(clientId, out var ws) && ws.State == WebSocketState.Open)
            {
                var buf = Encoding.UTF8.GetBytes(response);
                await RawSendAsync(ws, buf);
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "SDPS-E600", $"Get current aircraft error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Lists the custom H:Events stored for the current title, using an empty title when none is
    /// known.
    /// </summary>
    private async Task HandleGetCustomHEvents(string clientId)
    {
        try
        {
            var currentAircraft = SimConnectService.Instance.LastIdentity?.Title ?? "";
            var customEvents = CustomHEventStore.LoadForAircraft(currentAircraft);

            var response = JsonSerializer.Serialize(new
            {
                command = "customHEvents",
                aircraft = currentAircraft,
                events = customEvents.Select(e => new
                {
                    name = e.Name,
                    description = e.Description,
                    category = e.Category
                }).ToList()
            });

            if (_clients.TryGetValue(clientId, out var ws) && ws.State == WebSocketState.Open)
            {
                var buf = Encoding.UTF8.GetBytes(response);
                await RawSendAsync(ws, buf);
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "SDPS-E601", $"Get custom H events error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Adds or updates a custom H:Event for the loaded aircraft and saves it. It then reloads the
    /// catalog cache and sends the result followed by the refreshed list. The request is rejected
    /// when the name is blank or no aircraft title is known.
    /// </summary>
    private async Task HandleSaveCustomHEvent(string clientId, JsonElement root)
    {
        try
        {
            var name = root.TryGetProperty("name", out var nameElem) ? nameElem.GetString() ?? "" : "";
            var description = root.TryGetProperty("description", out var descElem) ? descElem.GetString() ?? "" : "";
            // A missing or null category becomes "Custom".
            var category = root.TryGetProperty("category", out var catElem) ? catElem.GetString() ?? "Custom" : "Custom";

            if (string.IsNullOrWhiteSpace(name))
            {
                await SendCustomHEventResult(clientId, false, "Event name is required");
                return;
            }

            var currentAircraft = SimConnectService.Instance.LastIdentity?.Title ?? "";
            if (string.IsNullOrWhiteSpace(currentAircraft))
            {
                await SendCustomHEventResult(clientId, false, "No aircraft loaded");
                return;
            }

            // Load existing, update/add, save
            var events = CustomHEventStore.LoadForAircraft(currentAircraft);
            // Names match case-insensitively. Saving "apu_start" when "APU_START" exists updates
            // its description and category but keeps the stored spelling.
            var existing = events.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Description = description;
                existing.Category = category;
            }
            else
            {
                events.Add(new CustomHEventStore.CustomHEvent
                {
                    Name = name,
                    Description = description,
                    Category = category
                });
            }

            CustomHEventStore.SaveForAircraft(currentAircraft, events);

            // Invalidate catalog cache so it refreshes
            SimConnectUnifiedCatalogCache.Instance.ForceReload();

            await SendCustomHEventResult(clientId, true, $"Saved H:{name}");

            // Also send updated list back
            await HandleGetCustomHEvents(clientId);
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "SDPS-E602", $"Save custom H event error: {ex.Message}", ex);
            // Errors are also sent back to the client as a failed result carrying the exception
            // message.
            await SendCustomHEventResult(clientId, false, ex.Message);
        }
    }
}
