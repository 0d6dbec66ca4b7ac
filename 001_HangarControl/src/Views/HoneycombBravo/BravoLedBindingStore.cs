using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Diagnostics.Models;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.HoneycombBravo
{
    /// <summary>
    /// Manages per-device LED bindings for Honeycomb Bravo.
    /// Bindings are stored in a separate file from controls and indexed by "{deviceId}_{ledId}".
    /// </summary>
    public class BravoLedBindingStore
    {
        private const string MODULE_ID = "BravoLedBindingStore";
        /// <summary>
        /// Enums are written by member name, so renaming an enum member makes existing files fail
        /// to parse.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

        private readonly string _storePath;
        /// <summary>
        /// Keys compare ordinally and case-sensitively, so LED ids that differ only in case are
        /// separate entries.
        /// </summary>
        private Dictionary<string, BravoLedBinding> _bindings = new();
        private bool _isDirty, _loadFailed;
        private string _lastGoodJson;

        public BravoLedBindingStore()
        {
            _storePath = Path.Combine(StoragePaths.ProfilesRootPath(), "BravoLedBindings.json");
            Load();
        }

        /// <summary>
        /// Example: a device Guid plus "Gear" gives "&lt;guid&gt;_Gear". A Guid in this format
        /// contains no underscore, so the first '_' always separates the device from the LED id,
        /// even when the LED id contains underscores.
        /// </summary>
        private string MakeKey(Guid deviceId, string ledId) => $"{deviceId}_{ledId}";

        /// <summary>Gets the binding for a specific LED on a specific device. Returns null if unbound.</summary>
        public BravoLedBinding GetBinding(Guid deviceId, string ledId)
        {
            var key = MakeKey(deviceId, ledId);
            return _bindings.TryGetValue(key, out var binding) ? binding : null;
        }

        /// <summary>Sets a binding for an LED on a device.</summary>
        public void SetBinding(Guid deviceId, BravoLedBinding binding)
        {
            var key = MakeKey(deviceId, binding.LedId);
            // Overwrites any existing entry, including a tombstone, and saves immediately.
            _bindings[key] = binding;
            _isDirty = true;
            Save();
        }

        /// <summary>Removes the binding for an LED on a device.</summary>
        public void RemoveBinding(Guid deviceId, string ledId)
        {
            var key = MakeKey(deviceId, ledId);
            if (_bindings.Remove(key))
            {
                _isDirty = true;
                Save();
            }
        }

        /// <summary>Removes all LED bindings for a device (e.g., when clearing a mapping).</summary>
        public void RemoveAllForDevice(Guid deviceId)
        {
            var prefix = $"{deviceId}_";
            var keysToRemove = new List<string>();
            foreach (var key in _bindings.Keys)
            {
                if (key.StartsWith(prefix))
                    keysToRemove.Add(key);
            }
            if (keysToRemove.Count > 0)
            {
                foreach (var key in keysToRemove)
                    _bindings.Remove(key);
                _isDirty = true;
                Save();
            }
        }

        /// <summary>Gets all bindings for a specific device.</summary>
        public IEnumerable<BravoLedBinding> GetAllBindings(Guid deviceId)
        {
            var prefix = $"{deviceId}_";
            foreach (var kvp in _bindings)
            {
                if (kvp.Key.StartsWith(prefix))
                    yield return kvp.Value;
            }
        }

        /// <summary>
        /// Resolves the binding for one LED against a device's ordered candidate scoped-keys.
        /// Returns the first candidate's binding for <paramref name="ledId"/>; if that binding is a
        /// cleared tombstone, nothing is returned. <paramref name="inheritedFromClass"/> is true when
        /// the hit was not the first candidate.
        /// </summary>
        public (BravoLedBinding binding, bool inheritedFromClass) ResolveBinding(IReadOnlyList<Guid> candidateScopedIds, string ledId)
        {
            // A null list or an empty LED id is treated as unbound.
            if (candidateScopedIds == null || string.IsNullOrEmpty(ledId)) return (null, false);

            for (var i = 0; i < candidateScopedIds.Count; i++)
            {
                var hit = GetBinding(candidateScopedIds[i], ledId);
                if (hit != null)
                {
                    // A tombstone on a higher-priority key blocks inheritance just like an own
                    // binding would — the LED stays in its default (off) state.
                    if (hit.Cleared)
                        return (null, false);
                    // i > 0 means the hit came from a lower-priority candidate, not the first one.
                    return (hit, i > 0);
                }
            }
            return (null, false);
        }

        /// <summary>
        /// Batch form of <see cref="ResolveBinding(IReadOnlyList{Guid}, string)"/>: walks the ordered
        /// candidate scoped-keys once and returns the first non-cleared hit per LedId. The first entry
        /// (highest priority) for an LED wins; if that entry is a tombstone, the LED is dropped and later
        /// candidates cannot supply it.
        /// </summary>
        public List<BravoLedBinding> ResolveAllBindings(IReadOnlyList<Guid> candidateScopedIds)
        {
            // LED ids are compared case-insensitively here even though store keys are not.
            // Example: with candidates [device, class], if the device holds a tombstone for "Gear"
            // and the class binds "Gear", then "Gear" is absent from the result, while class-only
            // LEDs still come through.
            var result = new Dictionary<string, BravoLedBinding>(StringComparer.OrdinalIgnoreCase);
            var tombstoned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null list yields an empty list, never null.
            if (candidateScopedIds == null) return new List<BravoLedBinding>();

            foreach (var candidate in candidateScopedIds)
            {
                foreach (var b in GetAllBindings(candidate))
                {
                    if (b == null || string.IsNullOrEmpty(b.LedId)) continue;
                    if (result.ContainsKey(b.LedId) || tombstoned.Contains(b.LedId)) continue;
                    if (b.Cleared) { tombstoned.Add(b.LedId); continue; }
                    result[b.LedId] = b;
                }
            }
            return new List<BravoLedBinding>(result.Values);
        }

        /// <summary>
        /// Removes the LED's own binding (including a tombstone) for the device, so the LED
        /// falls back to whatever it would inherit.
        /// </summary>
        public void Clear(Guid deviceId, string ledId)
        {
            if (string.IsNullOrEmpty(ledId)) return;

            var key = MakeKey(deviceId, ledId);
            if (_bindings.Remove(key))
            {
                _isDirty = true;
                Save();
                App.Logger?.LogVerbose(MODULE_ID, "BLS-031", $"Cleared LED '{ledId}' for device '{deviceId}' (inheritance restored)");
            }
        }

        /// <summary>Returns THIS device's own binding for <paramref name="ledId"/>, never an inherited model one.</summary>
        public BravoLedBinding GetOwnBinding(Guid deviceId, string ledId)
        {
            if (string.IsNullOrEmpty(ledId)) return null;
            return GetBinding(deviceId, ledId);
        }

        /// <summary>
        /// Clears an LED to dark by inserting a "Cleared" tombstone binding under the device's own key.
        ///
        /// Unlike <see cref="Clear"/> (which removes the own binding so inheritance applies again), this
        /// method always writes a tombstone so the LED does not inherit a colour from a later candidate.
        /// </summary>
        /// <remarks>
        /// The tombstone (<see cref="BravoLedBinding.Cleared"/>) is stored under the device's own key.
        /// <see cref="ResolveBinding"/> and <see cref="ResolveAllBindings"/> treat it as unbound, so the LED
        /// falls to its default (off) state.
        /// Idempotent: calling it on an already-cleared LED just overwrites the same tombstone.
        /// </remarks>
        public void ClearWithTombstone(Guid deviceId, string ledId)
        {
            if (string.IsNullOrEmpty(ledId)) return;

            var key = MakeKey(deviceId, ledId);
            // Insert or overwrite with the tombstone.
            _bindings[key] = new BravoLedBinding { LedId = ledId, Cleared = true };
            // Saves and logs even when the same tombstone was already present.
            _isDirty = true;
            Save();
            App.Logger?.LogVerbose(MODULE_ID, "BLS-030", $"Tombstoned LED '{ledId}' for device '{deviceId}'");
        }

        /// <summary>Returns the device Guids of all devices that have bindings.</summary>
        public IReadOnlyCollection<Guid> GetAllDeviceIds()
        {
            var deviceIds = new HashSet<Guid>();
            foreach (var key in _bindings.Keys)
            {
                // Key format: "{deviceGuid}_{ledId}"
                var idx = key.IndexOf('_');
                // idx > 0 skips keys that begin with '_'. Keys whose prefix does not parse as a
                // Guid are ignored.
                if (idx > 0 && Guid.TryParse(key[..idx], out var deviceId))
                    deviceIds.Add(deviceId);
            }
            return deviceIds;
        }

        private void Load()
        {
            try
            {
                var result = BindingFileSafety.Load(_storePath, "Bravo LED bindings", ParseBindings, _lastGoodJson);
                // A null Value leaves an empty store that can still be saved. Only an exception
                // sets _loadFailed and blocks saving.
                _bindings = result.Value ?? new Dictionary<string, BravoLedBinding>();
                _lastGoodJson = result.Json;
                _loadFailed = false;
                if (result.Value != null)
                    App.Logger?.LogVerbose(MODULE_ID, "BLS-010", $"Loaded {_bindings.Count} LED bindings from {_storePath}");
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "BLS-E010", $"Failed to load LED bindings: {ex.Message}");
                _bindings = new Dictionary<string, BravoLedBinding>();
                // _lastGoodJson is left as it was, so a later rollback restores the last text that
                // loaded or saved cleanly.
                _loadFailed = true;
            }
        }

        // Parses a bindings document as all-or-nothing — a value the UI reads must never be a partial set
        // of LEDs a device used to light. Used by the startup load and by the save that reads back what it
        // just wrote.
        private static Dictionary<string, BravoLedBinding> ParseBindings(string json) =>
            JsonSerializer.Deserialize<Dictionary<string, BravoLedBinding>>(json, JsonOptions);

        private void Save()
        {
            // Mutators set _isDirty just before calling, so a call with nothing changed writes
            // nothing.
            if (!_isDirty) return;

            // A store whose startup load failed holds an EMPTY in-memory model, so serializing it would write
            // an empty bindings file over a real one. Leave the file untouched and load it fresh — which
            // replaces the model with the real content — instead of persisting the empty model.
            if (_loadFailed)
            {
                App.Logger?.LogError(MODULE_ID, "BLS-E021", "Save refused: BravoLedBindings.json could not be read, so nothing was written over it.");
                // The caller's change is discarded here. Load replaces the in-memory model, and if
                // it succeeds, _loadFailed clears so the next change can be saved.
                _isDirty = false;
                Load();
                BindingFileSafety.Raise(BindingFileSafety.NoticeKind.SaveRefused, "Bravo LED bindings", _storePath, null);
                return;
            }

            var saved = false;
            string json = null;

            try
            {
                var dir = Path.GetDirectoryName(_storePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir!);

                json = JsonSerializer.Serialize(_bindings, JsonOptions);
                // Verify the serialized text before promoting it over the file: a temp that will not read
                // back is discarded and the final file is never touched.
                saved = ParseBindings(json) != null
                        && BindingFileSafety.WriteText(_storePath, json, true);
            }
            catch (Exception ex)
            {
                // Any exception during directory creation, serialization or the write counts as a
                // failed save and goes through the rollback below.
                saved = false;
                App.Logger?.LogError(MODULE_ID, "BLS-E020", $"Failed to save LED bindings: {ex.Message}");
            }

            // The pending change has now been attempted; clear the flag so a failed write is not
            // retried on every subsequent operation.
            _isDirty = false;

            if (saved)
            {
                // Only a confirmed-clean write advances the last-known-good text.
                _lastGoodJson = json;
                App.Logger?.LogVerbose(MODULE_ID, "BLS-020", $"Saved {_bindings.Count} LED bindings to {_storePath}");
            }
            else
            {
                // The write failed or could not be verified, so the file on disk still holds _lastGoodJson.
                // Restore the in-memory bindings to that same state rather than leaving them ahead of the
                // file — otherwise the next successful save would silently persist a change the caller
                // already treated as failed. Re-parsing (instead of sharing one structure) keeps the UI's
                // bindings and store independent, so a mid-edit object the UI still references can never be
                // mutated under it.
                Dictionary<string, BravoLedBinding> restored = null;
                try
                {
                    if (_lastGoodJson != null)
                        restored = ParseBindings(_lastGoodJson);
                }
                catch { restored = null; }

                // With no last-good text, or text that no longer parses, the store ends up empty
                // and every in-memory binding is dropped.
                _bindings = restored ?? new Dictionary<string, BravoLedBinding>();
                App.Logger?.LogError(MODULE_ID, "BLS-E022", "LED bindings were not saved. The change was rolled back.");
                BindingFileSafety.Raise(BindingFileSafety.NoticeKind.SaveFailed, "Bravo LED bindings", _storePath, null);
            }
        }
    }
}
