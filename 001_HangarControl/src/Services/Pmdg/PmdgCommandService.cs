/*
 * Turns action keys into simulator commands: a key resolves through a lazily built,
 * case-insensitive key-to-code map, and the code decides whether it goes out as a ROTOR_BRAKE
 * event or as a direct event with mouse-style flags. The map is filled once under a shared lock
 * from built-in defaults, the embedded 737 and 777 catalogs and a user overrides JSON in AppData.
 * RegisterOrOverride and the vendor files read by EnumerateActionSets can add to it later. Send
 * strips a PMDG: prefix, splits @position and .cw/.ccw suffixes when the plain key is unknown,
 * caps and coalesces repeats per key, then hands off to SendCode, which paces the individual
 * events with sleeps. The catalog readers also supply the display metadata behind GetActionEntries
 * and the per-aircraft action sets.
 */
using HangarControl.Diagnostics.Services;
using HangarControl.Services.SimConnect;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace HangarControl.Services.Pmdg
{
    /// <summary>
    /// PMDG command routing:
    /// - rotor brake codes below DirectEventMin are sent as "ROTOR_BRAKE"
    /// - direct event codes at or above DirectEventMin are sent as PMDG events with mouse flags
    /// </summary>
    internal static class PmdgCommandService
    {
        // Short windows keep repeats responsive while preserving burst coalescing.
        private const int BurstCoalesceMs = 12;

        // Enough spacing for devices/sims to register a second distinct step.
        private const int InterClickDelayMs = 12;

        private const int Pmdg777EventIdMin = 69632;

        /// <summary>
        /// Passed as the event parameter of direct events: SendCode sends LEFTSINGLE then
        /// LEFTRELEASE for one click, WHEEL_UP for each .cw step and WHEEL_DOWN for each .ccw step.
        /// </summary>
        private const uint MOUSE_FLAG_LEFTSINGLE = 536870912u;
        private const uint MOUSE_FLAG_LEFTRELEASE = 131072u;
        private const uint MOUSE_FLAG_WHEEL_UP = 16384u;
        private const uint MOUSE_FLAG_WHEEL_DOWN = 8192u;

        /// <summary>
        /// Routing threshold used throughout: codes at or above it go out through SendPmdg777Event,
        /// and codes below it go out as the parameter of ROTOR_BRAKE. It also decides which generic
        /// action set a code without metadata lands in.
        /// </summary>
        public const int DirectEventMin = 69632;

        /// <summary>
        /// Guards _map, _entries and _burstState. Every method ending in _NoLock expects its caller
        /// to already hold it. SendCode runs outside the lock, so its sleeps never block lookups
        /// from other threads.
        /// </summary>
        private static readonly object Gate = new();

        // Per-key burst state: highest repeat count already sent, tick at which the burst window expires
        private static readonly Dictionary<string, (int releaseTick, long engageExpiresAt)> _burstState =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Converts milliseconds to Stopwatch timestamp units. For example, at a frequency of
        /// 10,000,000 ticks per second, 12 ms becomes 12 * 10,000,000 / 1000 = 120,000 ticks.
        /// </summary>
        private static long MsToTicks(int ms) =>
            (long)(ms * (double)Stopwatch.Frequency / 1000.0);

        /// <summary>
        /// Stays null until the first lookup, and EnsureLoaded_NoLock uses that null as its "not
        /// loaded yet" flag. Once loaded, it holds the merged key-to-code table with
        /// case-insensitive keys.
        /// </summary>
        private static Dictionary<string, int>? _map;

        /// <summary>
        /// action keys with better aircraft/event metadata where we could resolve it
        /// </summary>
        private static Dictionary<string, PmdgActionEntry>? _entries;

        /// <summary>
        /// Seeded into _map first, so these codes remain whenever the embedded catalogs or
        /// overrides are missing or fail to parse. Every value here is below DirectEventMin, so
        /// these keys go out as ROTOR_BRAKE.
        /// </summary>
        private static readonly Dictionary<string, int> Defaults = new(StringComparer.OrdinalIgnoreCase)
        {
            ["mcp.spd.cw"] = 38407, ["mcp.spd.ccw"] = 38408,
            ["mcp.hdg.cw"] = 39007, ["mcp.hdg.ccw"] = 39008,
            ["mcp.alt.cw"] = 40008, ["mcp.alt.ccw"] = 40007,
        };

        // -----------------------------------------------------------------------
        // Public: Send
        // -----------------------------------------------------------------------

        /// <param name="repeat">Times to send the resolved default step.</param>
        public static void Send(string action, int repeat = 1)
        {
            // Null, empty or whitespace actions are dropped silently rather than logged.
            if (string.IsNullOrWhiteSpace(action)) return;

            // A leading "PMDG:" is optional and case-insensitive, so "PMDG: mcp.hdg.cw" and
            // "mcp.hdg.cw" both end up as the key "mcp.hdg.cw".
            string key = action.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase)
                ? action.Substring("PMDG:".Length).Trim()
                : action.Trim();

            // Catches input that was only the prefix, such as "PMDG:" followed by spaces.
            if (string.IsNullOrEmpty(key)) return;

            // Plain key resolves; keys with a target or direction suffix only
            // resolve as their unsuffixed base and are routed afterwards
            if (!TryResolve(key, out int code))
            {
                // Reached only when the whole key is unknown. A key with no usable suffix, or one
                // whose base is also unknown, is logged and nothing is sent.
                if (!TrySplitMode(key, out string baseKey, out int? sliceTarget, out int direction)
                    || !TryResolve(baseKey, out code))
                {
                    HcLog.Trace("PmdgCommandService", $"[PMDG] Unknown action '{key}', nothing sent");
                    return;
                }

                if (sliceTarget.HasValue)
                {
                    // Rotary-style selectors set their driving parameter to an
                    // absolute value through a direct event; rotor brake is a
                    // brake command with no position notion, so refuse
                    if (code >= DirectEventMin)
                    {
                        HcLog.Trace("PmdgCommandService",
                            $"[PMDG] {baseKey}: set position {sliceTarget.Value}");
                        // For a position target, the target number takes the place of a mouse flag
                        // as the event parameter, and it is sent once with no repeat or
                        // coalescing.
                        SimConnectService.SendPmdg777Event(code, (uint)sliceTarget.Value);
                    }
                    else
                    {
                        HcLog.Trace("PmdgCommandService",
                            $"[PMDG] {baseKey}: ROTOR_BRAKE control cannot set a position, nothing sent");
                    }
                    return;
                }

                // Worked example for a rotor-brake base code of 39012: 39012 / 100 = 390, times
                // 100 is 39000, plus 7 gives 39007 for .cw or plus 8 gives 39008 for .ccw.
                // Direct-event codes are not changed here, because their direction travels in the
                // wheel flag instead.
                if (code < DirectEventMin)
                {
                    // .cw/.ccw resolve to parameter 7 or 8 inside a group
                    code = ((code / 100) * 100) + (direction > 0 ? 7 : 8);
                }

                // The direction suffix is put back in canonical lower-case form. This lets
                // SendCode pick the wheel flags from the key, and it gives each direction its own
                // burst state.
                key = baseKey + (direction > 0 ? ".cw" : ".ccw");
            }

            // Clamps the repeat count to the range 1 to 100, so a repeat of 0 or -5 sends once and
            // a repeat of 250 sends 100.
            int n = repeat <= 0 ? 1 : Math.Min(repeat, 100);

            // Per-key burst coalescing
            int sendN = n;
            // The timestamp is taken before entering the lock, so time spent waiting for Gate
            // counts against the coalescing window.
            long nowTick = Stopwatch.GetTimestamp();
            lock (Gate)
            {
                // The tuple's first item holds the highest repeat count already sent in this
                // burst, not a tick. A call inside the window sends only the excess over that
                // count. Example with the 12 ms window: n=3 sends 3, then n=5 inside the window
                // sends 5-3=2, then n=2 inside the window sends 0. Each of these calls pushes the
                // window out another 12 ms from its own timestamp.
                if (_burstState.TryGetValue(key, out var burst) && nowTick <= burst.engageExpiresAt)
                {
                    sendN = Math.Max(0, n - burst.releaseTick);
                    _burstState[key] = (Math.Max(n, burst.releaseTick), nowTick + MsToTicks(BurstCoalesceMs));
                }
                else
                {
                    // A first call for a key, or a call after the window has lapsed, starts a
                    // fresh burst and sends the full n.
                    _burstState[key] = (n, nowTick + MsToTicks(BurstCoalesceMs));
                }
            }

            // A fully coalesced call returns here, after the burst state has already been updated.
            if (sendN <= 0) return;

            // Any exception from sending is swallowed here. The burst state recorded above still
            // counts those repeats as sent.
            try
            {
                HcLog.Trace("PmdgCommandService",
                    $"[PMDG] {key}: requested n={n}, coalesced sendN={sendN}");
                SendCode(code, sendN, key);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>Send a directly resolved code, honoring .cw/.ccw press timing</summary>
        public static void SendCode(int code, int repeat = 1, string? actionKey = null)
        {
            // A repeat of 0 or below still sends once. Unlike Send, this method applies no upper
            // cap and no burst coalescing when it is called directly.
            repeat = Math.Max(1, repeat);

            if (code >= DirectEventMin)
            {
                // Direction comes only from the key's suffix. A null actionKey, or one with no
                // suffix, falls through to the click path below.
                bool isCw  = actionKey?.EndsWith(".cw",  StringComparison.OrdinalIgnoreCase) == true;
                bool isCcw = actionKey?.EndsWith(".ccw", StringComparison.OrdinalIgnoreCase) == true;

                if (isCw || isCcw)
                {
                    uint flag = isCw ? MOUSE_FLAG_WHEEL_UP : MOUSE_FLAG_WHEEL_DOWN;
                    // Each step is one wheel event, with a 12 ms gap between steps and none after
                    // the last step. For example, repeat 3 sends 3 events and sleeps twice.
                    for (int i = 0; i < repeat; i++)
                    {
                        SimConnectService.SendPmdg777Event(code, flag);
                        if (i + 1 < repeat) Thread.Sleep(InterClickDelayMs);
                    }
                }
                else
                {
                    // Each click is a press followed by a release, with a 12 ms sleep between them
                    // and another between clicks. For example, repeat 3 sends 6 events and sleeps
                    // 5 times, about 60 ms in total, all on the calling thread.
                    for (int i = 0; i < repeat; i++)
                    {
                        SimConnectService.SendPmdg777Event(code, MOUSE_FLAG_LEFTSINGLE);
                        Thread.Sleep(InterClickDelayMs);
                        SimConnectService.SendPmdg777Event(code, MOUSE_FLAG_LEFTRELEASE);
                        if (i + 1 < repeat) Thread.Sleep(InterClickDelayMs);
                    }
                }
            }
            else
            {
                for (int i = 0; i < repeat; i++)
                {
                    // The resolved code is sent as the ROTOR_BRAKE parameter. For these codes,
                    // direction is already folded into the code itself by Send.
                    SimConnectService.SendEvent("ROTOR_BRAKE", code);
                    if (i + 1 < repeat) Thread.Sleep(InterClickDelayMs);
                }
            }
        }

        // -----------------------------------------------------------------------
        // Overrides + catalog
        // -----------------------------------------------------------------------

        public static void RegisterOrOverride(string action, int rotorBrakeParam)
        {
            // Throws on an empty action instead of returning silently, unlike Send and TryGetCode.
            if (string.IsNullOrWhiteSpace(action))
                throw new ArgumentException("Action name cannot be empty.", nameof(action));

            lock (Gate)
            {
                // Loading runs before the write, so the lazy catalog merge cannot run later and
                // overwrite this entry. This updates only the in-memory map.
                EnsureLoaded_NoLock();
                _map![action.Trim()] = rotorBrakeParam;
            }
        }

        /// <summary>key -> code snapshot across builtins, catalog aircraft files, and user overrides</summary>
        public static IReadOnlyDictionary<string, int> GetActionMap()
        {
            lock (Gate)
            {
                EnsureLoaded_NoLock();
                // Returns a copy taken under the lock, so later overrides do not show up in it.
                // The copied dictionary is built without a comparer, so lookups on the snapshot
                // are case-sensitive.
                return new System.Collections.ObjectModel.ReadOnlyDictionary<string, int>(
                    new Dictionary<string, int>(_map!));
            }
        }

        /// <summary>key -> friendly metadata for actions that have any beyond the bare code</summary>
        public static IReadOnlyDictionary<string, PmdgActionEntry> GetActionEntries()
        {
            lock (Gate)
            {
                EnsureLoaded_NoLock();
                // Falls back to an empty dictionary if _entries is still null, although
                // EnsureLoaded_NoLock sets it whenever it builds the map.
                return new System.Collections.ObjectModel.ReadOnlyDictionary<string, PmdgActionEntry>(
                    new Dictionary<string, PmdgActionEntry>(
                        _entries ?? new Dictionary<string, PmdgActionEntry>()));
            }
        }

        /// <summary>
        /// Readable title for a builder tile. Aircraft prefix is left to the category chip
        /// </summary>
        public static string FormatFriendlyTitle(string? keyOrEvent)
        {
            if (string.IsNullOrWhiteSpace(keyOrEvent))
                return "(PMDG action)";
            string key = keyOrEvent.Trim();
            if (key.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase))
                key = key.Substring("PMDG:".Length).Trim();

            // Each dot-separated token is mapped exactly as written, and any other token is
            // capitalised. For example, "PMDG:mcp.hdg.cw" gives MCP, Heading and + and becomes
            // "MCP Heading +", while "xpdr.mode" becomes "Xpdr Mode". The switch is
            // case-sensitive, so "MCP" reaches the capitalising branch.
            var parts = key
                .Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t switch
                {
                    "mcp" => "MCP",
                    "spd" => "Speed",
                    "hdg" => "Heading",
                    "alt" => "Altitude",
                    "cw" => "+",
                    "ccw" => "−",
                    _ => char.ToUpperInvariant(t[0]) + t.Substring(1)
                })
                .ToList();

            if (parts.Count == 0)
                return "(PMDG action)";

            // Keep a trailing sign (+/−) as the last word
            if (parts.Count >= 2 && (parts[parts.Count - 1] == "+" || parts[parts.Count - 1] == "−"))
            {
                var sign = parts[parts.Count - 1];
                parts.RemoveAt(parts.Count - 1);
                return string.Join(" ", parts) + " " + sign;
            }

            return string.Join(" ", parts);
        }

        private static string GetOverrideJsonPath()
        {
            // Points to the same vendors folder as GetVendorsRoot and creates it as a side effect.
            // The file named here is the user overrides file that EnsureLoaded_NoLock merges last,
            // and that EnumerateActionSets skips.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl", "catalog", "vendors");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "pmdg-737-actions.json");
        }

        /// <summary>
        /// key -> code set for one aircraft, built from the catalog or read from
        /// catalog/vendors/pmdg-*-actions.json (aircraft inferred from filename).
        /// </summary>
        public sealed class PmdgActionSet
        {
            public string Aircraft { get; init; } = "PMDG";
            public IReadOnlyDictionary<string, int> Map { get; init; }
                = new Dictionary<string, int>();
            /// <summary>Friendly metadata keyed by the same action key</summary>
            public IReadOnlyDictionary<string, PmdgActionEntry> Entries { get; init; }
                = new Dictionary<string, PmdgActionEntry>();
        }

        /// <summary>
        /// Metadata for a catalog action: its display name, the event id it maps to and its category
        /// </summary>
        public sealed class PmdgActionEntry
        {
            public string Id { get; init; } = "";
            public string DisplayName { get; init; } = "";
            public int EventId { get; init; }
            public string Category { get; init; } = "";
        }

        public static IReadOnlyList<PmdgActionSet> EnumerateActionSets()
        {
            static string InferAircraftLabelFromFileName(string lowerName)
            {
                // Removes every occurrence of the prefix and suffix. For example,
                // "pmdg-747-actions.json" gives "747", which becomes "PMDG 747", and
                // "pmdg--actions.json" leaves nothing and falls back to "PMDG".
                string prefix = lowerName.Replace("pmdg-", "", StringComparison.OrdinalIgnoreCase)
                    .Replace("-actions.json", "", StringComparison.OrdinalIgnoreCase);
                if (string.IsNullOrWhiteSpace(prefix))
                    return "PMDG";
                return "PMDG " + prefix.ToUpperInvariant();
            }

            Dictionary<string, int> ReadMapObject(JsonElement obj)
            {
                var m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in obj.EnumerateObject())
                {
                    // Keeps only properties whose values fit in a 32-bit integer, so a string
                    // property such as "aircraft" in a flat file is skipped rather than failing
                    // the read.
                    if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out int code))
                        m[prop.Name] = code;
                }
                return m;
            }

            // Catalog entries and rotor-brake keys go to the 737 set,
            // remaining direct-event keys to "PMDG 777"
            var generic737 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var generic777 = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var generic737Entries = new Dictionary<string, PmdgActionEntry>(StringComparer.OrdinalIgnoreCase);
            var generic777Entries = new Dictionary<string, PmdgActionEntry>(StringComparer.OrdinalIgnoreCase);
            // These snapshots are taken before the vendor files below are registered, so vendor
            // keys reach the two generic sets only on a later call.
            IReadOnlyDictionary<string, int> catalogMap = GetActionMap();
            IReadOnlyDictionary<string, PmdgActionEntry> catalogEntries = GetActionEntries();

            foreach (var kv in catalogMap)
            {
                // A key with catalog metadata goes to the 737 set even if its code is a direct
                // event. Only keys with no metadata are split by DirectEventMin.
                if (catalogEntries.TryGetValue(kv.Key, out PmdgActionEntry? entry))
                {
                    generic737[kv.Key] = kv.Value;
                    generic737Entries[kv.Key] = entry;
                }
                else if (kv.Value >= DirectEventMin)
                {
                    generic777[kv.Key] = kv.Value;
                }
                else
                {
                    generic737[kv.Key] = kv.Value;
                }
            }

            var sets = new List<PmdgActionSet>
            {
                new() { Aircraft = "PMDG 737", Map = generic737, Entries = generic737Entries },
                new() { Aircraft = "PMDG 777", Map = generic777, Entries = generic777Entries }
            };

            try
            {
                string dir = GetVendorsRoot();
                if (!Directory.Exists(dir))
                    return sets;

                // Only files matching pmdg-*-actions.json are read, and the search is
                // non-recursive. A file that fails to open or parse is logged and skipped without
                // stopping the others.
                foreach (string file in Directory.GetFiles(dir, "pmdg-*-actions.json"))
                {
                    string fileName = Path.GetFileName(file).ToLowerInvariant();
                    if (fileName == "pmdg-737-actions.json")
                        continue; // merged into the generic 737 map
                    try
                    {
                        using var fs = File.OpenRead(file);
                        using var doc = JsonDocument.Parse(fs);
                        string aircraft = InferAircraftLabelFromFileName(fileName);
                        Dictionary<string, int> map;

                        // A root that is not an object, such as an array, is skipped. Otherwise
                        // the map is taken from "map", then "actions", and finally the root object
                        // itself.
                        if (doc.RootElement.ValueKind == JsonValueKind.Object)
                        {
                            if (doc.RootElement.TryGetProperty("aircraft", out JsonElement acEl)
                                && acEl.ValueKind == JsonValueKind.String)
                            {
                                aircraft = acEl.GetString() ?? aircraft;
                            }

                            if (doc.RootElement.TryGetProperty("map", out JsonElement mapEl)
                                && mapEl.ValueKind == JsonValueKind.Object)
                            {
                                map = ReadMapObject(mapEl);
                            }
                            else if (doc.RootElement.TryGetProperty("actions", out JsonElement actionsEl)
                                     && actionsEl.ValueKind == JsonValueKind.Object)
                            {
                                map = ReadMapObject(actionsEl);
                            }
                            else
                            {
                                map = ReadMapObject(doc.RootElement);
                            }
                        }
                        else
                        {
                            continue;
                        }

                        // Each entry is also written into the shared map, so Send can resolve
                        // vendor keys afterwards and a vendor code replaces any existing code for
                        // the same key. An empty map adds no set.
                        if (map.Count > 0)
                        {
                            foreach (var kv in map)
                            {
                                try { RegisterOrOverride(kv.Key, kv.Value); }
                                catch { }
                            }
                            sets.Add(new PmdgActionSet { Aircraft = aircraft, Map = map });
                        }
                    }
                    catch (Exception ex)
                    {
                        HcLog.Trace("PmdgCommandService", $"[PmdgCommandService] Failed to load vendor file '{file}': {ex.Message}");
                    }
                }
            }
            catch { }

            return sets;
        }

        // -----------------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------------

        public static bool TryGetCode(string key, out int code)
        {
            code = 0;
            // Resolves the trimmed key exactly as written. Unlike Send, it does no prefix
            // stripping and no suffix splitting.
            if (string.IsNullOrWhiteSpace(key)) return false;
            return TryResolve(key.Trim(), out code);
        }

        /// <summary>
        /// Split a "@target" position suffix or a ".cw"/".ccw" direction suffix off an action key
        /// </summary>
        public static bool TrySplitMode(string key, out string baseKey, out int? position, out int direction)
        {
            baseKey = key ?? "";
            position = null;
            direction = 0;
            if (string.IsNullOrWhiteSpace(key)) return false;

            // The last '@' wins and is checked before any direction suffix. For example, "knob@3"
            // gives base "knob" with position 3, and "knob.cw@2" gives base "knob.cw". A
            // non-numeric or signed target such as "knob@-1" returns false without trying the
            // suffixes. An '@' at index 0 is ignored.
            int atIdx = key.LastIndexOf('@');
            if (atIdx > 0)
            {
                if (int.TryParse(key.Substring(atIdx + 1).Trim(),
                        NumberStyles.None, CultureInfo.InvariantCulture, out int p) && p >= 0)
                {
                    baseKey = key.Substring(0, atIdx).Trim();
                    position = p;
                    return baseKey.Length > 0;
                }
                return false;
            }
            // For example, "mcp.alt.ccw" gives base "mcp.alt" with direction -1. A bare ".ccw"
            // leaves an empty base and returns false.
            if (key.EndsWith(".ccw", StringComparison.OrdinalIgnoreCase))
            {
                baseKey = key.Substring(0, key.Length - 4).Trim();
                direction = -1;
                return baseKey.Length > 0;
            }
            if (key.EndsWith(".cw", StringComparison.OrdinalIgnoreCase))
            {
                baseKey = key.Substring(0, key.Length - 3).Trim();
                direction = 1;
                return baseKey.Length > 0;
            }
            return false;
        }

        private static bool TryResolve(string key, out int code)
        {
            lock (Gate)
            {
                // Every lookup triggers the one-time lazy load, so the first caller bears the cost
                // of reading the embedded catalogs and the overrides file.
                EnsureLoaded_NoLock();
                return _map!.TryGetValue(key, out code);
            }
        }

        private static void EnsureLoaded_NoLock()
        {
            if (_map != null) return;

            // The map is assigned before any merge runs, so a merge that throws is not retried and
            // the map keeps whatever was loaded up to that point.
            _map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _entries = new Dictionary<string, PmdgActionEntry>(StringComparer.OrdinalIgnoreCase);
            // Order sets precedence, with later writes winning: defaults, then the 737 catalog,
            // then the 777 catalog, then the user overrides.
            foreach (var kv in Defaults)
                _map[kv.Key] = kv.Value;

            // Builtin 737 entries from the embedded catalog JSON
            MergeEmbedded737Catalog_NoLock();
            // 777 selector map from the embedded catalog JSON
            MergeEmbedded777Catalog_NoLock();
            SeedDefaultVendorJsons_NoLock();

            // User overrides from AppData
            try
            {
                string secondaryOverridesPath = GetOverrideJsonPath();
                if (File.Exists(secondaryOverridesPath))
                {
                    // The overrides file is a flat JSON object of key to integer code. A malformed
                    // file is ignored as a whole, leaving the catalog values in place.
                    var overrides = JsonSerializer.Deserialize<Dictionary<string, int>>(
                        File.ReadAllText(secondaryOverridesPath));
                    if (overrides != null)
                    {
                        foreach (var kv in overrides)
                            _map[kv.Key] = kv.Value;
                    }
                }
            }
            catch { }
        }

        private static void MergeEmbedded737Catalog_NoLock()
        {
            try
            {
                var asm = typeof(PmdgCommandService).Assembly;
                // Matches any embedded resource whose name ends with the catalog file name, and
                // takes the first such match.
                string? manifest = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("pmdg_737_all_actions.json", StringComparison.OrdinalIgnoreCase));
                if (manifest == null)
                    return;

                using Stream? s = asm.GetManifestResourceStream(manifest);
                if (s == null)
                    return;

                using var sr = new StreamReader(s);
                string json = sr.ReadToEnd();
                using JsonDocument doc = JsonDocument.Parse(json);

                // catalog shape: { "actions": [ { "id", "eventId", ...? } ] }
                if (doc.RootElement.TryGetProperty("actions", out JsonElement arr)
                    && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement item in arr.EnumerateArray())
                    {
                        // An item is used only if it has a string id and an integer eventId. Its
                        // displayName defaults to the id, and its category defaults to "PMDG 737".
                        if (item.TryGetProperty("id", out JsonElement idEl)
                            && item.TryGetProperty("eventId", out JsonElement evEl)
                            && idEl.ValueKind == JsonValueKind.String
                            && evEl.TryGetInt32(out int code))
                        {
                            string? id = idEl.GetString();
                            if (!string.IsNullOrEmpty(id))
                            {
                                _map![id] = code;
                                string dispName = item.TryGetProperty("displayName", out JsonElement dn)
                                    && dn.ValueKind == JsonValueKind.String
                                    ? dn.GetString() ?? id : id;
                                string category = item.TryGetProperty("category", out JsonElement cat)
                                    && cat.ValueKind == JsonValueKind.String
                                    ? (cat.GetString() ?? "PMDG 737") : "PMDG 737";
                                _entries![id] = new PmdgActionEntry
                                {
                                    Id = id,
                                    DisplayName = dispName,
                                    EventId = code,
                                    Category = category
                                };
                            }
                        }
                    }
                    // The short mcp.* keys are re-pointed at the catalog's selector keys when
                    // those keys exist. Otherwise they fall back to the same numbers as Defaults,
                    // which also overwrites any catalog entry that used a short key.
                    _map!["mcp.hdg.cw"]  = _map.GetValueOrDefault("mcp.heading_selector.cw",  39007);
                    _map["mcp.hdg.ccw"] = _map.GetValueOrDefault("mcp.heading_selector.ccw", 39008);
                    _map["mcp.spd.cw"]  = _map.GetValueOrDefault("mcp.speed_selector.cw",    38407);
                    _map["mcp.spd.ccw"] = _map.GetValueOrDefault("mcp.speed_selector.ccw",   38408);
                    _map["mcp.alt.cw"]  = _map.GetValueOrDefault("mcp.altitude_selector.cw", 40008);
                    _map["mcp.alt.ccw"] = _map.GetValueOrDefault("mcp.altitude_selector.ccw",40007);
                }
                else
                {
                    // A catalog without an actions array is read as a flat key-to-code object.
                    // That read throws unless every value is an integer, and in that case the
                    // aliases below are not applied.
                    var dict = JsonSerializer.Deserialize<Dictionary<string, int>>(json);
                    if (dict != null)
                    {
                        foreach (var kv in dict)
                            _map![kv.Key] = kv.Value;
                    }

                    _map!["mcp.hdg.cw"]  = _map.GetValueOrDefault("mcp.heading_selector.cw", 39007);
                    _map["mcp.hdg.ccw"] = _map.GetValueOrDefault("mcp.heading_selector.ccw", 39008);
                    _map["mcp.spd.cw"]  = _map.GetValueOrDefault("mcp.speed_selector.cw",    38407);
                    _map["mcp.spd.ccw"] = _map.GetValueOrDefault("mcp.speed_selector.ccw",   38408);
                    _map["mcp.alt.cw"]  = _map.GetValueOrDefault("mcp.altitude_selector.cw",   40008);
                    _map["mcp.alt.ccw"] = _map.GetValueOrDefault("mcp.altitude_selector.ccw",  40007);
                }
            }
            catch
            {
                // Keep defaults and user overrides
            }
        }

        private static void MergeEmbedded777Catalog_NoLock()
        {
            try
            {
                var asm = typeof(PmdgCommandService).Assembly;
                string? manifest = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("pmdg_777_all_actions.json", StringComparison.OrdinalIgnoreCase));
                if (manifest == null)
                    return;

                using Stream? s = asm.GetManifestResourceStream(manifest);
                if (s == null)
                    return;

                using var sr = new StreamReader(s);
                string json = sr.ReadToEnd();
                using JsonDocument doc = JsonDocument.Parse(json);
                // Only the "map" object is read, and its integer values are copied into the shared
                // map, replacing any 737 codes under the same key.
                if (!doc.RootElement.TryGetProperty("map", out JsonElement mapEl))
                    return;

                foreach (var prop in mapEl.EnumerateObject())
                {
                    if (prop.Value.TryGetInt32(out int code))
                        _map![prop.Name] = code;
                }
            }
            catch
            {
                // Missing/unreadable catalog leaves the built-in defaults untouched
            }
        }

        private static void SeedDefaultVendorJsons_NoLock()
        {
        }


        /// <summary>
        /// Creates the vendors folder if it is missing. EnumerateActionSets therefore finds it
        /// existing after this call and goes on to list it.
        /// </summary>
        private static string GetVendorsRoot()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl", "catalog", "vendors");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
