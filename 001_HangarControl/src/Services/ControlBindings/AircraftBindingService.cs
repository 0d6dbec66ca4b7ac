/*
 * Keeps a persisted table that maps aircraft identity keys to profile Guids, and resolves the
 * profile for an aircraft reported by MSFS through SimConnect, by X-Plane, or by a caller for DCS.
 * Each mutating method first calls RefreshIfStale, which reloads AircraftBindings.json when its
 * write time is newer than the last load or save. It then edits the in-memory Persist and calls
 * Save, which writes the whole state through a temp file. Keys are built from cleaned, upper-cased
 * identity fields in TITLE:, TITLE:…|LIV: and TM: forms, plus older category-prefixed forms that
 * TryResolveProfile still reads. Load sanitizes stored keys and may save the result.
 */
using HangarControl.Services.SimConnect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Several instances pointing at the same file stay in step only through the write-time check
    /// made before each edit; whichever instance saves last writes the full state.
    /// </summary>
    public sealed class AircraftBindingService
    {
        private readonly SimConnectService _sim;
        /// <summary>
        /// Taken from the X-Plane service singleton rather than passed in; it is used only when
        /// ServiceGate reports X-Plane enabled.
        /// </summary>
        private readonly Services.XPlane.XPlaneService _xplane;
        /// <summary>
        /// Fixed once in the constructor; it may sit under Documents, the temp folder or
        /// LocalApplicationData, depending on which fallback ran.
        /// </summary>
        private readonly string _filePath;

        /// <summary>
        /// Used only for Serialize; Load deserializes with default options, so property names in
        /// the file must match Persist's casing.
        /// </summary>
        private static readonly JsonSerializerOptions s_opts = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Shape of the JSON file. Map alone decides resolution; NameMap records the profile name
        /// beside a key and is pruned to Map's keys on save.
        /// </summary>
        private sealed class Persist
        {
            public bool AutoSwitchProfiles { get; set; } = true;  // Default: enabled
            /// <summary>
            /// Case-insensitive, so 'TITLE:c172' and 'TITLE:C172' hit the same entry; Load rebuilds
            /// the dictionary with this comparer after deserializing.
            /// </summary>
            public Dictionary<string, Guid> Map { get; set; } =
                new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> NameMap { get; set; } =
                new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaced wholesale by Load, so references to its dictionaries must not be held across a
        /// refresh.
        /// </summary>
        private Persist _state = new();
        /// <summary>
        /// MinValue makes any existing file count as newer on the first RefreshIfStale. Load and
        /// each Save update it, so this instance's own writes don't trigger a reload.
        /// </summary>
        private DateTime _loadedFileTimeUtc = DateTime.MinValue;

        /// <summary>
        /// Settles the storage folder through a chain of fallbacks, then loads existing bindings at
        /// once, so lookups work before any write.
        /// </summary>
        public AircraftBindingService(SettingsStore a, ProfileStore __, SimConnectService sim)
        {
            _sim = sim;
            _xplane = Services.XPlane.XPlaneService.Instance;

            // Personal is the user's Documents folder on Windows.
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "HangarControl"
            );

            // If Documents\HangarControl exists as a file, rename it with timestamp
            if (File.Exists(dir))
            {
                try
                {
                    // Ticks give each attempt a distinct backup name, so repeated conflicts don't
                    // collide.
                    string backupName = $"{dir}_backup_{DateTime.Now.Ticks}.txt";
                    File.Move(dir, backupName);
                    Diagnostics.Services.HcLog.Trace("AircraftBindingService", $"[AircraftBindingService] Moved conflicting file to: {backupName}");
                }
                catch (Exception ex)
                {
                    Diagnostics.Services.HcLog.Trace("AircraftBindingService", $"[AircraftBindingService] Failed to move conflicting file: {ex.Message}");
                    // If we can't rename it, fall back to temp directory
                    dir = Path.Combine(Path.GetTempPath(), "HangarControl");
                }
            }

            // This also covers the temp folder chosen above. The LocalApplicationData fallback
            // below is not wrapped, so a failure there propagates out of the constructor.
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception createDirEx) when (createDirEx is IOException || createDirEx is UnauthorizedAccessException || createDirEx is FileNotFoundException)
            {
                // If Documents folder is not accessible, fall back to LocalApplicationData
                Diagnostics.Services.HcLog.Trace("AircraftBindingService", $"[AircraftBindingService] Cannot access Documents folder: {createDirEx.Message}");
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HangarControl");
                Directory.CreateDirectory(dir);
            }
            _filePath = Path.Combine(dir, "AircraftBindings.json");
            // Runs before any public member can be used, so _state reflects the file from the
            // start.
            Load();
        }

        /// <summary>
        /// Reading returns the in-memory value with no staleness check. Setting refreshes first, so
        /// bindings another instance wrote meanwhile are kept, then saves the whole state.
        /// </summary>
        public bool AutoSwitchProfiles
        {
            get => _state.AutoSwitchProfiles;
            set
            {
                RefreshIfStale();
                _state.AutoSwitchProfiles = value;
                Save();
            }
        }

        /// <summary>
        /// Returns all saved “Aircraft → Profile” bindings in a human-friendly format
        /// that can be shown in a UI list or combo box.
        ///
        /// The returned key is the internal storage key used by
        /// <see cref="SetBinding(string,System.Guid,string)"/> and
        /// <see cref="ClearBindingByKey(string)"/>.
        /// </summary>
        public IReadOnlyList<(string key, string label)> ListBindingsForProfile(Guid profileId)
        {
            var results = new List<(string key, string label)>();

            // Reads the in-memory map as of the last load or refresh; this method does not call
            // RefreshIfStale itself.
            foreach (var kv in _state.Map)
            {
                if (kv.Value != profileId) continue;

                var key = kv.Key;
                // TM: keys are the automatic Type+Model fallbacks added beside each bind, so they
                // are hidden here. Clearing a listed key leaves its TM: companion in place,
                // whereas ClearAllForProfile removes both.
                if (key.StartsWith("TM:", StringComparison.OrdinalIgnoreCase)) continue;

                results.Add((key, FriendlyLabelFromKey(key)));
            }

            // Sorted by display label, so 'TITLE:B|LIV:A' shows as 'B (A)' and sorts among the
            // plain B entries.
            return results.OrderBy(t => t.label, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Removes a saved binding by its exact dictionary key.
        /// Returns true if a binding existed and was removed.
        /// </summary>
        public bool ClearBindingByKey(string key)
        {
            RefreshIfStale();

            // The Map removal alone decides the result and whether to save. A NameMap-only entry
            // is dropped in memory, but Save filters NameMap by Map, so it would not have reached
            // the file anyway.
            var removed = _state.Map.Remove(key);
            _state.NameMap.Remove(key);

            if (removed)
                Save();

            return removed;
        }

        /// <summary>
        /// Create or update a binding for a specific aircraft identity string.
        /// This is useful if you already have a stored key and want to migrate it.
        /// </summary>
        public void SetBinding(string key, Guid profileId, string? profileName = null)
        {
            RefreshIfStale();
            // The key is stored verbatim, not cleaned or upper-cased. Lookups still match because
            // the map ignores case, but a key holding characters that Clean strips is rewritten by
            // the next Load's sanitize pass.
            _state.Map[key] = profileId;
            // A blank name leaves any existing NameMap entry for this key untouched.
            if (!string.IsNullOrWhiteSpace(profileName))
                _state.NameMap[key] = profileName.Trim();
            Save();
        }

        /// <summary>
        /// Removes ALL aircraft bindings that map to the specified profile.
        /// Returns the number of bindings removed.
        /// </summary>
        public int ClearAllForProfile(Guid profileId)
        {
            RefreshIfStale();

            // Keys are copied to a list first, because removing from a dictionary while
            // enumerating it throws.
            var keysToRemove = _state.Map
                .Where(kv => kv.Value == profileId)
                .Select(kv => kv.Key)
                .ToList();

            foreach (var key in keysToRemove)
            {
                _state.Map.Remove(key);
                _state.NameMap.Remove(key);
            }

            // Nothing matched means no save, so the file's write time stays the same.
            if (keysToRemove.Count > 0)
                Save();

            return keysToRemove.Count;
        }

        /// <summary>
        /// Turns a storage key into a UI label. For example, 'TITLE:CESSNA 172|LIV:STOCK' splits
        /// into 'TITLE:CESSNA 172' and 'LIV:STOCK', giving 'CESSNA 172 (STOCK)'. A legacy key such
        /// as 'CAT|X' has no known prefix, so the label is just the first segment, 'CAT'.
        /// </summary>
        private static string FriendlyLabelFromKey(string? key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return "(Unknown Aircraft)";

            // Examples:
            // TITLE:CESSNA 172
            // TM:CESSNA 172
            // TTL:CESSNA 172         (legacy-ish)
            // TITLE:CESSNA 172|LIV:STOCK
            var parts = key.Split('|');
            var core = parts[0];
            string? liv = null;

            // Only the second segment is checked for a livery; in a legacy 'CAT|X|LIV:Y' key the
            // livery is the third segment and is not shown.
            if (parts.Length > 1 && parts[1].StartsWith("LIV:", StringComparison.OrdinalIgnoreCase))
                liv = Clean(parts[1].Substring("LIV:".Length));

            string title;
            if (core.StartsWith("TITLE:", StringComparison.OrdinalIgnoreCase))
                title = Clean(core.Substring("TITLE:".Length));
            else if (core.StartsWith("TM:", StringComparison.OrdinalIgnoreCase))
                title = Clean(core.Substring("TM:".Length));
            else if (core.StartsWith("TTL:", StringComparison.OrdinalIgnoreCase))
                title = Clean(core.Substring("TTL:".Length));
            else
                title = Clean(core);

            // Covers cores such as a bare 'TITLE:' with nothing after the prefix, or text that
            // Clean removes entirely.
            if (string.IsNullOrWhiteSpace(title))
                title = "(Unknown Aircraft)";

            // If it’s an exact livery binding, expose it in the label.
            if (!string.IsNullOrWhiteSpace(liv))
                title = $"{title} ({liv})";

            return title;
        }

        /// <summary>
        /// Asynchronous: it returns at once, and the binding is written later, when the simulator
        /// answers the identity request. Guid.Empty is refused because TryGetBindingByKey treats
        /// that value as no binding.
        /// </summary>
        public void BindProfileToCurrentAircraft(Guid profileId, string profileName, SimConnectBindingGranularity granularity = SimConnectBindingGranularity.Title)
        {
            if (profileId == Guid.Empty) return;

            // The platform is chosen at call time, and only one identity source is subscribed per
            // call.
            if (ServiceGate.IsXPlaneEnabled)
            {
                // X-Plane path: subscribe and request aircraft path / generic info
                EventHandler<Services.XPlane.XPlaneService.AircraftIdentity>? xpOnce = null;
                // Declared null first so the lambda can refer to itself. It unsubscribes on the
                // first identity received, whether or not that identity is accepted, so a rejected
                // identity ends this bind attempt.
                xpOnce = (_, xpIdentity) =>
                {
                    // Unsubscribing first keeps the handler one-shot even when a later check
                    // returns early. The X-Plane identity is then copied into the SimConnect
                    // identity type so the same key builders serve both simulators.
                    _xplane.AircraftIdentityReceived -= xpOnce;

                    // Convert X-Plane identity to SimConnect-compatible format
                    var id = new SimConnectService.AircraftIdentity
                    {
                        Title = xpIdentity.Title,
                        AtcType = xpIdentity.AtcType,
                        AtcModel = xpIdentity.AtcModel,
                        Category = xpIdentity.Category,
                        LiveryName = xpIdentity.LiveryName
                    };

                    // Validate identity - must have at least one non-empty meaningful field
                    var title = Clean(id.Title);
                    var type = Clean(id.AtcType);
                    var model = Clean(id.AtcModel);

                    if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(type) && string.IsNullOrWhiteSpace(model))
                    {
                        Diagnostics.Services.HcLog.Trace("AircraftBindingService", "[AircraftBinding] Rejected empty aircraft identity from X-Plane");
                        return; // Don't bind to completely empty identity
                    }

                    // Validate that the aircraft name looks reasonable (reasonable length, contains letters)
                    var titleValid = IsValidAircraftName(title);
                    // Either test passing is enough. Type 'Cessna' with model 'C172' passes even
                    // when the title is empty.
                    var typeModelValid = IsValidAircraftName($"{type} {model}".Trim());

                    if (!titleValid && !typeModelValid)
                    {
                        Diagnostics.Services.HcLog.Trace("AircraftBindingService",
                            $"[AircraftBinding] Rejected garbage aircraft data from X-Plane: title='{title}', type='{type}', model='{model}'");
                        return;
                    }

                    var key = BuildKeyNew(id, granularity);
                    // With Title or ExactLivery granularity and an empty cleaned title, the key is
                    // empty and nothing is saved, even though validation passed on type and model.
                    if (!string.IsNullOrEmpty(key))
                    {
                        // Refreshing only now, right before the edit, keeps changes another
                        // instance made while this handler waited for the simulator.
                        RefreshIfStale();
                        _state.Map[key] = profileId;
                        if (!string.IsNullOrWhiteSpace(profileName))
                            _state.NameMap[key] = profileName.Trim();

                        // Also create universal Type+Model binding as fallback
                        // This means one aircraft binding works everywhere (default, IFR, VFR)
                        var typeModelKey = Key_TypeModel(id);
                        if (!string.IsNullOrEmpty(typeModelKey))
                        {
                            // Only create Type+Model binding if it looks like a valid aircraft name
                            var typeModel = $"{type} {model}".Trim();
                            // The fallback is gated on its own. A valid title with type 'X' and an
                            // empty model still gets its primary key, but 'X' is under three
                            // characters, so no TM: entry is made.
                            if (IsValidAircraftName(typeModel))
                            {
                                // With TypeModel granularity, key and typeModelKey are the same
                                // string, so this rewrites the entry just set.
                                _state.Map[typeModelKey] = profileId;
                                if (!string.IsNullOrWhiteSpace(profileName))
                                    _state.NameMap[typeModelKey] = profileName.Trim();
                                Diagnostics.Services.HcLog.Trace("AircraftBindingService",
                                    $"[AircraftBinding] Created Type+Model fallback: '{typeModel}'");
                            }
                            else
                            {
                                Diagnostics.Services.HcLog.Trace("AircraftBindingService",
                                    $"[AircraftBinding] Skipped invalid Type+Model: '{typeModel}'");
                            }
                        }

                        // One save covers both the primary entry and the fallback entry.
                        Save();
                        Diagnostics.Services.HcLog.Trace("AircraftBindingService", $"[AircraftBinding] Bound X-Plane aircraft '{title}' to profile '{profileName}'");
                    }
                };

                // Subscribing before the request means a reply raised during the request call is
                // not missed.
                _xplane.AircraftIdentityReceived += xpOnce;
                _xplane.RequestAircraftIdentitySafe();
            }
            else
            {
                // MSFS path: subscribe to SimConnect identity
                EventHandler<SimConnectService.AircraftIdentity>? once = null;
                // SimConnect identities go straight to the key builders; the checks and writes
                // that follow match the X-Plane branch step for step.
                once = (_, id) =>
                {
                    _sim.AircraftIdentityReceived -= once;

                    // Validate identity - must have at least one non-empty meaningful field
                    var title = Clean(id.Title);
                    var type = Clean(id.AtcType);
                    var model = Clean(id.AtcModel);

                    if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(type) && string.IsNullOrWhiteSpace(model))
                    {
                        Diagnostics.Services.HcLog.Trace("AircraftBindingService", "[AircraftBinding] Rejected empty aircraft identity from SimConnect");
                        return; // Don't bind to completely empty identity
                    }

                    // Validate that the aircraft name looks reasonable (reasonable length, contains letters)
                    var titleValid = IsValidAircraftName(title);
                    var typeModelValid = IsValidAircraftName($"{type} {model}".Trim());

                    if (!titleValid && !typeModelValid)
                    {
                        Diagnostics.Services.HcLog.Trace("AircraftBindingService",
                            $"[AircraftBinding] Rejected garbage aircraft data from SimConnect: title='{title}', type='{type}', model='{model}'");
                        return;
                    }

                    // The same empty-key rule applies: Title granularity with no usable title
                    // saves nothing.
                    var key = BuildKeyNew(id, granularity);
                    if (!string.IsNullOrEmpty(key))
                    {
                        RefreshIfStale();
                        _state.Map[key] = profileId;
                        if (!string.IsNullOrWhiteSpace(profileName))
                            _state.NameMap[key] = profileName.Trim();

                        // Also create universal Type+Model binding as fallback
                        // This means one aircraft binding works everywhere (default, IFR, VFR)
                        var typeModelKey = Key_TypeModel(id);
                        if (!string.IsNullOrEmpty(typeModelKey))
                        {
                            // Only create Type+Model binding if it looks like a valid aircraft name
                            var typeModel = $"{type} {model}".Trim();
                            if (IsValidAircraftName(typeModel))
                            {
                                _state.Map[typeModelKey] = profileId;
                                if (!string.IsNullOrWhiteSpace(profileName))
                                    _state.NameMap[typeModelKey] = profileName.Trim();
                                Diagnostics.Services.HcLog.Trace("AircraftBindingService",
                                    $"[AircraftBinding] Created Type+Model fallback: '{typeModel}'");
                            }
                            else
                            {
                                Diagnostics.Services.HcLog.Trace("AircraftBindingService",
                                    $"[AircraftBinding] Skipped invalid Type+Model: '{typeModel}'");
                            }
                        }

                        Save();
                        Diagnostics.Services.HcLog.Trace("AircraftBindingService", $"[AircraftBinding] Bound MSFS aircraft '{title}' to profile '{profileName}'");
                    }
                };

                // Subscription again precedes the request, so an immediate reply still reaches the
                // handler.
                _sim.AircraftIdentityReceived += once;
                _sim.RequestAircraftIdentitySafe();
            }
        }

        /// <summary>
        /// A synchronous bind for a caller that already built the primary key; the identity feeds
        /// only the TM: fallback and the log line. Unlike the simulator paths, the fallback is
        /// added whenever type or model text exists, with no name-quality check.
        /// </summary>
        public void BindDcsAircraft(Guid profileId, string? profileName, string key, HangarControl.Services.SimConnect.SimConnectService.AircraftIdentity identity)
        {
            if (profileId == Guid.Empty || string.IsNullOrWhiteSpace(key))
                return;

            RefreshIfStale();
            _state.Map[key] = profileId;
            if (!string.IsNullOrWhiteSpace(profileName))
                _state.NameMap[key] = profileName.Trim();

            var typeModelKey = Key_TypeModel(identity);
            if (!string.IsNullOrEmpty(typeModelKey))
            {
                _state.Map[typeModelKey] = profileId;
                if (!string.IsNullOrWhiteSpace(profileName))
                    _state.NameMap[typeModelKey] = profileName.Trim();
            }

            Save();
            Diagnostics.Services.HcLog.Trace("AircraftBindingService", $"[AircraftBinding] Bound DCS aircraft '{Clean(identity.Title)}' to profile '{profileName}'");
        }

        /// <summary>
        /// Tries six keys from most to least specific and returns the first that holds a non-empty
        /// Guid. Title 'C172', livery 'Blue', type 'Cessna', model '172' and no category give
        /// 'TITLE:C172|LIV:BLUE', 'TITLE:C172', 'TM:CESSNA 172', then three empty legacy keys that
        /// are skipped.
        /// </summary>
        public bool TryResolveProfile(HangarControl.Services.SimConnect.SimConnectService.AircraftIdentity id, out Guid profileId)
        {
            RefreshIfStale();

            // With an empty livery this equals kNewTitle, so the first two lookups hit the same
            // entry.
            var kNewLivery = Key_TitleWithLivery(id);   // TITLE:X|LIV:Y
            var kNewTitle = Key_Title(id);             // TITLE:X

            var kNewTM = Key_TypeModel(id);            // TM:ICAO MODEL

            var kOldLivery = Legacy_TitleWithLivery(id); // CATEGORY|TITLE|LIV:Y
            var kOldTitle = Legacy_Title(id);         // CATEGORY|TITLE
            var kOldTM = Legacy_TypeModel(id);         // CATEGORY|ICAO MODEL

            if (TryGetBindingByKey(kNewLivery, out profileId)) return true;
            if (TryGetBindingByKey(kNewTitle, out profileId)) return true;
            if (TryGetBindingByKey(kNewTM, out profileId)) return true;

            // Legacy keys are read but never written by this class, and they match only when the
            // identity has a category.
            if (TryGetBindingByKey(kOldLivery, out profileId)) return true;
            if (TryGetBindingByKey(kOldTitle, out profileId)) return true;
            if (TryGetBindingByKey(kOldTM, out profileId)) return true;

            profileId = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Compares the file's UTC write time with the time recorded at the last Load or Save. A
        /// newer file replaces _state entirely, which discards any in-memory change not yet saved.
        /// A missing file or any I/O error leaves the state as it is.
        /// </summary>
        private void RefreshIfStale()
        {
            try
            {
                if (!File.Exists(_filePath)) return;

                var t = File.GetLastWriteTimeUtc(_filePath);
                if (t > _loadedFileTimeUtc)
                {
                    // Another instance wrote the file after our last load/save.
                    Load();
                }
            }
            catch { }
        }



        /// <summary>
        /// Reads the whole file and replaces _state. A missing file, or any failure including
        /// malformed JSON, leaves the previous state in memory.
        /// </summary>
        private void Load()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var json = File.ReadAllText(_filePath);
                    // Recorded before parsing, so RefreshIfStale does not retry a file that failed
                    // to parse until it is written again.
                    _loadedFileTimeUtc = File.GetLastWriteTimeUtc(_filePath);
                    // Check if AutoSwitchProfiles is explicitly in the file
                    var hasAutoSwitchKey = json.IndexOf("\"AutoSwitchProfiles\"", StringComparison.OrdinalIgnoreCase) >= 0;

                    // A JSON literal null deserializes to null and keeps the previous _state; the
                    // dictionaries below are normalized either way.
                    var loaded = JsonSerializer.Deserialize<Persist>(json);
                    if (loaded != null)
                    {
                        _state = loaded;

                        // If AutoSwitchProfiles wasn't in the file, default to true
                        if (!hasAutoSwitchKey)
                        {
                            _state.AutoSwitchProfiles = true;
                        }
                    }
                    // Dictionaries the deserializer builds need not carry the initializer's
                    // case-insensitive comparer, and an explicit JSON null would leave them null;
                    // copying restores both.
                    _state.Map = new Dictionary<string, Guid>(_state.Map ?? new(), StringComparer.OrdinalIgnoreCase);
                    _state.NameMap = new Dictionary<string, string>(_state.NameMap ?? new(), StringComparer.OrdinalIgnoreCase);

                    // Sanitize existing bindings to fix corrupted keys
                    SanitizeExistingBindings();
                }
            }
            catch { }
        }

        /// <summary>
        /// Cleans up corrupted keys in existing bindings
        /// </summary>
        private void SanitizeExistingBindings()
        {
            var sanitizedMap = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var keysToRemove = new List<string>();

            foreach (var kvp in _state.Map)
            {
                var cleanKey = CleanBindingKey(kvp.Key);
                if (string.IsNullOrWhiteSpace(cleanKey))
                {
                    // Empty key after cleaning - remove it
                    keysToRemove.Add(kvp.Key);
                    Diagnostics.Services.HcLog.Trace("AircraftBindingService", $"[AircraftBinding] Removing corrupted binding: {kvp.Key}");
                }
                else if (cleanKey != kvp.Key)
                {
                    // Key had garbage - replace with clean version
                    sanitizedMap[cleanKey] = kvp.Value;
                    // Collected and removed after the loop, because a dictionary cannot change
                    // while it is being enumerated.
                    keysToRemove.Add(kvp.Key);
                    Diagnostics.Services.HcLog.Trace("AircraftBindingService", $"[AircraftBinding] Cleaned binding: {kvp.Key} -> {cleanKey}");
                }
            }

            // Apply sanitized bindings
            foreach (var key in keysToRemove)
            {
                _state.Map.Remove(key);
                // NameMap entries of renamed keys are left for the second pass, which moves them
                // to the clean key; only keys that clean to nothing lose their name here.
                if (string.IsNullOrWhiteSpace(CleanBindingKey(key)))
                    _state.NameMap.Remove(key);
            }

            foreach (var kvp in sanitizedMap)
            {
                // If two raw keys clean to the same key, the one enumerated last wins, and it also
                // overwrites an existing entry under that clean key.
                _state.Map[kvp.Key] = kvp.Value;
            }

            // Also sanitize name map
            var sanitizedNameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            keysToRemove.Clear();

            foreach (var kvp in _state.NameMap)
            {
                var cleanKey = CleanBindingKey(kvp.Key);
                // A name that cleans to empty drops the entry, e.g. a profile name made only of
                // symbols that Clean does not keep.
                var cleanValue = Clean(kvp.Value);

                if (string.IsNullOrWhiteSpace(cleanKey) || string.IsNullOrWhiteSpace(cleanValue))
                {
                    keysToRemove.Add(kvp.Key);
                }
                else if (cleanKey != kvp.Key || cleanValue != kvp.Value)
                {
                    sanitizedNameMap[cleanKey] = cleanValue;
                    keysToRemove.Add(kvp.Key);
                }
            }

            foreach (var key in keysToRemove)
            {
                _state.NameMap.Remove(key);
            }

            foreach (var kvp in sanitizedNameMap)
            {
                _state.NameMap[kvp.Key] = kvp.Value;
            }

            // Save the cleaned version if we made changes
            if (sanitizedMap.Count > 0 || sanitizedNameMap.Count > 0)
            {
                // Only renamed entries trigger this save; entries that were only removed are gone
                // from memory and reach the file with the next Save.
                Diagnostics.Services.HcLog.Trace("AircraftBindingService", "[AircraftBinding] Saved sanitized bindings");
                Save();
            }
        }

        /// <summary>
        /// Cleans a binding key by removing control characters and garbage
        /// </summary>
        private static string CleanBindingKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return string.Empty;

            // Split by pipe to handle parts separately
            var parts = key.Split('|');
            var cleanedParts = new List<string>();

            foreach (var part in parts)
            {
                var cleanPart = Clean(part);
                if (!string.IsNullOrWhiteSpace(cleanPart))
                {
                    cleanedParts.Add(cleanPart);
                }
            }

            return cleanedParts.Count > 0
                ? string.Join("|", cleanedParts)
                : string.Empty;
        }

        /// <summary>
        /// Validates aircraft name/display is reasonable (not garbage)
        /// </summary>
        private static bool IsValidAircraftName(string? name)
        {
            // Examples: 'AB' fails on length, and '747' has no letter. 'A-_-.' has 1 alphanumeric
            // out of 5, under the half needed, and 'UNKNOWN C172' fails the word check.
            if (string.IsNullOrWhiteSpace(name))
                return false;

            // Must have reasonable length (at least 3 characters)
            if (name.Length < 3)
                return false;

            // Must contain at least one letter
            if (!name.Any(char.IsLetter))
                return false;

            // Must look like readable text (at least 50% alphanumeric)
            var alphanumericCount = name.Count(c => char.IsLetterOrDigit(c));
            if (alphanumericCount < name.Length * 0.5)
                return false;

            // Reject obvious garbage patterns
            var upper = name.ToUpperInvariant();
            // These are substring checks on the upper-cased text, so a name containing any of
            // these words anywhere is rejected.
            if (upper.Contains("NULL") || upper.Contains("UNKNOWN") || upper.Contains("ERROR") || upper.Contains("INVALID"))
                return false;

            return true;
        }

        /// <summary>
        /// Writes a fresh Persist built from _state, leaving _state itself unchanged. Every error
        /// is swallowed, so a failed write leaves the file as it was and the change only in memory.
        /// </summary>
        private void Save()
        {
            try
            {
                // Order keys deterministically so the file doesn't reorder itself every save.
                var orderedMap = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
                // Map already ignores case, so each group holds one entry; the sort gives the file
                // a stable key order.
                foreach (var kv in _state.Map
                    .GroupBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.Last())
                    .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                {
                    orderedMap[kv.Key] = kv.Value;
                }

                var orderedNameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Names for keys no longer in Map are left out of the file.
                foreach (var kv in _state.NameMap
                    .Where(kv => orderedMap.ContainsKey(kv.Key))
                    .GroupBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.Last())
                    .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                {
                    orderedNameMap[kv.Key] = kv.Value;
                }

                var orderedPersist = new Persist
                {
                    AutoSwitchProfiles = _state.AutoSwitchProfiles,
                    Map = orderedMap,
                    NameMap = orderedNameMap
                };

                var json = JsonSerializer.Serialize(orderedPersist, s_opts);
                SafeWriteAllText(_filePath, json);

                // Reading the time after the write keeps this instance's own save from looking
                // stale, while a later write by another instance still does.
                try { _loadedFileTimeUtc = File.GetLastWriteTimeUtc(_filePath); } catch { }
            }
            catch { }
        }

        // Atomic write helper
        private static void SafeWriteAllText(string path, string contents)
        {
            // The temp file sits beside the target, e.g. AircraftBindings.json.tmp, so the replace
            // stays within one folder.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var tmp = path + ".tmp";
            File.WriteAllText(tmp, contents);

            // Replace is atomic on NTFS and tolerates the old file existing.
            // If the destination doesn't exist, Replace throws FileNotFoundException, so fall back.
            try
            {
                // Passing null means no backup copy of the replaced file is kept.
                File.Replace(tmp, path, null);
            }
            catch (FileNotFoundException)
            {
                // The first save into a new folder lands here. If Move throws, the exception goes
                // on to Save's catch.
                File.Move(tmp, path);
            }
        }


        // ----------------------------
        // Key builders (from MSFS)
        // ----------------------------

        private static string Clean(string? s)
        {
            // Produces the form every key builder relies on. For example, 'Cessna/172
            // "Blue"\0junk' is cut at the NUL, loses '/' and the quotes, and yields 'Cessna172
            // Blue'.
            if (string.IsNullOrEmpty(s)) return string.Empty;

            // 1) Remove C-string terminator and everything after it (removes the ^@^ garbage).
            var terminatorIndex = s.IndexOf('\0');
            if (terminatorIndex >= 0) s = s.Substring(0, terminatorIndex);

            // 2) Strip control characters and other non-displayable chars.
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Remove control characters
                if (char.IsControl(c)) continue;

                // Remove other common display-breaking characters
                switch (char.GetUnicodeCategory(c))
                {
                    case System.Globalization.UnicodeCategory.Format:           // Cf - zero-width, etc.
                    case System.Globalization.UnicodeCategory.OtherNotAssigned: // Cn - unassigned
                    case System.Globalization.UnicodeCategory.PrivateUse:       // Co
                        continue;
                }

                // Keep only letters, digits, whitespace and a small set of punctuation
                if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) ||
                    c == '-' || c == '_' || c == '.' || c == '(' || c == ')' ||
                    c == '[' || c == ']' || c == '&' || c == '+' || c == ':')
                {
                    // ':' is kept so prefixes like 'TITLE:' survive cleaning, while '|' is not,
                    // which is why keys are cleaned segment by segment.
                    sb.Append(c);
                }
            }

            // Trim runs after filtering, so whitespace left exposed at either end by removed
            // characters is dropped too.
            return sb.ToString().Trim();
        }

        private static string? Key_Title(SimConnectService.AircraftIdentity id)
        {
            // Upper-casing matches the keys written by the bind paths: title 'Cessna 172' gives
            // 'TITLE:CESSNA 172', and a blank title gives '' rather than null.
            var title = Clean(id.Title).ToUpperInvariant();
            return !string.IsNullOrWhiteSpace(title) ? $"TITLE:{title}" : "";
        }

        private static string? Key_TitleWithLivery(SimConnectService.AircraftIdentity id)
        {
            var title = Clean(id.Title).ToUpperInvariant();
            var liv = Clean(id.LiveryName).ToUpperInvariant();
            // Without a title no key is built even if a livery exists; without a livery the result
            // equals Key_Title.
            if (string.IsNullOrWhiteSpace(title)) return "";
            return !string.IsNullOrWhiteSpace(liv) ? $"TITLE:{title}|LIV:{liv}" : $"TITLE:{title}";
        }

        private static string? Key_TypeModel(SimConnectService.AircraftIdentity id)
        {
            // ATC TYPE/MODEL is not livery-specific; keep it for fallback only.
            var type = Clean(id.AtcType).ToUpperInvariant();
            var model = Clean(id.AtcModel).ToUpperInvariant();
            // Trim absorbs a missing half: type 'Cessna' with an empty model gives 'TM:CESSNA',
            // and both empty gives ''.
            var tm = (type + " " + model).Trim();
            return !string.IsNullOrWhiteSpace(tm) ? $"TM:{tm}" : "";
        }




        /// <summary>
        /// Any granularity other than Title or ExactLivery falls to the Type+Model key.
        /// </summary>
        private static string? BuildKeyNew(SimConnectService.AircraftIdentity id, SimConnectBindingGranularity g) =>
            g switch
            {
                SimConnectBindingGranularity.Title => Key_Title(id),
                SimConnectBindingGranularity.ExactLivery => Key_TitleWithLivery(id),
                _ => Key_TypeModel(id)
            };

        // ----------------------------
        // Key builders (LEGACY - for migration)
        // ----------------------------

        private static string LegacyPrefix(SimConnectService.AircraftIdentity id)
        {
            // The category plus '|', e.g. 'CAT|'. With no category it is empty, and each legacy
            // builder then returns ''.
            var cat = Clean(id.Category).ToUpperInvariant();
            return !string.IsNullOrWhiteSpace(cat) ? $"{cat}|" : "";
        }

        private static string? Legacy_Title(SimConnectService.AircraftIdentity id)
        {
            var title = Clean(id.Title).ToUpperInvariant();
            var prefix = LegacyPrefix(id);
            return !string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(prefix) ? $"{prefix}{title}" : "";
        }

        private static string? Legacy_TitleWithLivery(SimConnectService.AircraftIdentity id)
        {
            var title = Clean(id.Title).ToUpperInvariant();
            var liv = Clean(id.LiveryName).ToUpperInvariant();
            var prefix = LegacyPrefix(id);
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(prefix)) return "";
            return !string.IsNullOrWhiteSpace(liv) ? $"{prefix}{title}|LIV:{liv}" : $"{prefix}{title}";
        }

        private static string? Legacy_TypeModel(SimConnectService.AircraftIdentity id)
        {
            var type = Clean(id.AtcType).ToUpperInvariant();
            var model = Clean(id.AtcModel).ToUpperInvariant();
            var tm = (type + " " + model).Trim();
            var prefix = LegacyPrefix(id);
            return !string.IsNullOrWhiteSpace(tm) && !string.IsNullOrWhiteSpace(prefix) ? $"{prefix}{tm}" : "";
        }

        // ----------------------------
        // Lookup (new first, legacy fallback)
        // ----------------------------

        private bool TryGetBindingByKey(string? key, out Guid pid)
        {
            // Null or empty keys from the builders count as misses, and a stored Guid.Empty counts
            // as no binding, so the caller moves on to its next candidate key.
            pid = Guid.Empty;
            if (string.IsNullOrEmpty(key)) return false;
            return _state.Map.TryGetValue(key, out pid) && pid != Guid.Empty;
        }
    }
}
