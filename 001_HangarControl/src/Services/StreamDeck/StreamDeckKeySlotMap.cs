using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.StreamDeck
{
    /// <summary>
    /// Persistent per-key slot identities, keyed by each key's own stable UID and
    /// partitioned per device serial.
    ///
    /// A key that has been seen before always keeps its remembered slot; only its last
    /// observed physical position is updated. A new key takes its physical position as its
    /// slot when the caller allows it and no other key already holds that position;
    /// otherwise it gets the lowest free virtual slot (row >= VirtualRowBase).
    ///
    /// File shape:
    /// {
    ///   "devices": {
    ///     "<device-serial>": {
    ///       "<key-uid>": { "column": 0, "row": 0, "physColumn": 0, "physRow": 0, "isEncoder": false }
    ///     }
    ///   }
    /// }
    /// </summary>
    public sealed class StreamDeckKeySlotMap
    {
        private const string MODULE_ID = "StreamDeckKeySlotMap";

        // First row used for virtual slots; each virtual row holds RowStride columns.
        private const int VirtualRowBase = 64;
        private const int RowStride = 32;
        private const int MaxVirtualRow = 3000;

        public static StreamDeckKeySlotMap Instance { get; } = new StreamDeckKeySlotMap();

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

        public sealed class Slot
        {
            [JsonPropertyName("column")] public int Column { get; set; }
            [JsonPropertyName("row")] public int Row { get; set; }

            // Last known raw device position this key was observed at — advisory only, never
            // consulted when claiming or allocating slots.
            [JsonPropertyName("physColumn")] public int PhysColumn { get; set; }
            [JsonPropertyName("physRow")] public int PhysRow { get; set; }

            [JsonPropertyName("isEncoder")] public bool IsEncoder { get; set; }
        }

        private sealed class Root
        {
            [JsonPropertyName("devices")]
            public Dictionary<string, Dictionary<string, Slot>> Devices { get; set; } = new();
        }

        private readonly string _path;
        private Root? _root;

        // True once _root has been loaded from disk successfully or is otherwise known to
        // mirror _path (e.g. created fresh when _path doesn't exist). False when _root is a
        // defensive in-memory-only fallback (an I/O error on Load, not a missing/valid file) —
        // such a fallback must never be allowed to overwrite real slot data the next
        // time Save runs; see LoadRoot/SaveRoot.
        private bool _rootTrusted;

        private readonly object _lock = new();

        private StreamDeckKeySlotMap()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HangarControl");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "streamdeck-keyslots.json");
        }

        /// <summary>
        /// Null, empty and whitespace all map to "", and matching ignores case and surrounding
        /// spaces, so " AB " and "ab" name the same key or device.
        /// </summary>
        private static string Norm(string? s) => string.IsNullOrWhiteSpace(s) ? "" : s.Trim().ToLowerInvariant();

        private Root LoadRoot()
        {
            // Already have a trusted in-memory copy — reuse it rather than re-read the file every call.
            if (_root != null && _rootTrusted) return _root;

            try
            {
                // A file holding JSON null deserializes to null and is replaced by an empty Root
                // rather than failing.
                _root = File.Exists(_path)
                    ? JsonSerializer.Deserialize<Root>(ReadWithRetry(_path)) ?? new Root()
                    : new Root();
                _rootTrusted = true;
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "SDKS-R01", $"Failed to read Stream Deck key slot map: {ex.Message}", ex);
                _root = new Root();

                // Only a genuinely unparseable file (JsonException — bytes were read fine, the
                // content isn't valid JSON) is copied aside for manual recovery; after that the
                // empty map is trusted and saved normally. Any other read failure
                // (IOException, UnauthorizedAccessException — a transient lock/permission issue)
                // isn't evidence the data is missing, just temporarily unreadable; leave _rootTrusted
                // false so SaveRoot never overwrites a file it couldn't even read this session.
                if (ex is JsonException)
                {
                    try
                    {
                        // Each new parse failure overwrites the previous .corrupt.bak, so only the
                        // latest unreadable content is kept.
                        File.Copy(_path, _path + ".corrupt.bak", overwrite: true);
                    }
                    catch
                    {
                        // best-effort only
                    }
                    _rootTrusted = true;
                }
                else
                {
                    _rootTrusted = false;
                }
            }
            return _root;
        }

        // Retries transient I/O and access failures a few times with a growing back-off.
        private static string ReadWithRetry(string path)
        {
            // Up to four reads, sleeping 120, 240 and 360 ms between them (720 ms in all). A
            // fourth failure, or any other exception type, propagates to LoadRoot's catch.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return File.ReadAllText(path);
                }
                catch (Exception ex) when (attempt < 4 && (ex is IOException or UnauthorizedAccessException))
                {
                    Thread.Sleep(120 * attempt);
                }
            }
        }

        private void SaveRoot()
        {
            try
            {
                // Every shown caller holds _lock here, so _root cannot change between this check
                // and the serialization.
                if (_root == null || !_rootTrusted) return; // nothing trustworthy to save — leave the file untouched
                AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(_root, Json));
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "SDKS-W01", $"Failed to write Stream Deck key slot map: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Gets (or creates) the key's stable slot identity, keyed by its own device UID.
        /// A known key keeps its remembered slot; only its last observed physical position
        /// and encoder flag are updated. A key without a UID gets an unpersisted slot at its
        /// physical position.
        /// </summary>
        /// <param name="serial">Device serial/path (per-device file partition).</param>
        /// <param name="keyUid">The key's own UID — the map key itself.</param>
        /// <param name="physColumn">Device-reported column index for this key (negative values are clamped to 0).</param>
        /// <param name="physRow">Device-reported row index for this key (negative values are clamped to 0).</param>
        /// <param name="isEncoder">True if this key is an encoder.</param>
        /// <param name="mayClaimPhysical">
        /// True when a not-yet-known key may take its physical position as its slot, provided
        /// no other remembered key of the same kind already holds that position. Otherwise a
        /// new key gets a virtual slot.
        /// </param>
        public Slot Resolve(string serial, string keyUid, int physColumn, int physRow, bool isEncoder, bool mayClaimPhysical)
        {
            // Clamping happens before both the UID-less passthrough and the claim check, so a
            // reported (-1, 2) is stored and compared as (0, 2).
            if (physColumn < 0) physColumn = 0;
            if (physRow < 0) physRow = 0;

            string n = Norm(keyUid);
            if (n.Length == 0)
            {
                // No identity at all — best-effort passthrough, never persisted.
                return new Slot { Column = physColumn, Row = physRow, PhysColumn = physColumn, PhysRow = physRow, IsEncoder = isEncoder };
            }

            // _lock guards _root and _rootTrusted. Every public member loads and mutates them only
            // inside it.
            lock (_lock)
            {
                var root = LoadRoot();
                string devKey = Norm(serial);
                if (!root.Devices.TryGetValue(devKey, out var dev) || dev == null)
                {
                    dev = new Dictionary<string, Slot>();
                    root.Devices[devKey] = dev;
                }

                // The returned Slot is the live object held in the map, not a copy.
                if (dev.TryGetValue(n, out var existing) && existing != null)
                {
                    // Keep the last observed physical position in sync; the slot itself stays.
                    if (existing.PhysColumn != physColumn || existing.PhysRow != physRow || existing.IsEncoder != isEncoder)
                    {
                        existing.PhysColumn = physColumn;
                        existing.PhysRow = physRow;
                        existing.IsEncoder = isEncoder;
                        // The file is written only when something observable changed, so repeated
                        // resolves of a known key cause no disk writes.
                        SaveRoot();
                    }
                    return existing;
                }

                // Never seen this key before. It may take its physical position only when the
                // caller allows it and no other remembered key already holds that position.
                bool positionTaken = dev.Values.Any(s => s != null &&
                    s.Column == physColumn && s.Row == physRow && s.IsEncoder == isEncoder);

                var slot = (mayClaimPhysical && !positionTaken)
                    ? new Slot { Column = physColumn, Row = physRow, PhysColumn = physColumn, PhysRow = physRow, IsEncoder = isEncoder }
                    : AllocateVirtual(dev, physColumn, physRow, isEncoder);

                dev[n] = slot;
                SaveRoot();
                App.Logger?.LogVerbose(MODULE_ID, "SDKS-A01",
                    $"Allocated slot: serial={serial}, uid={n}, phys=({physColumn},{physRow}), " +
                    $"slot=({slot.Column},{slot.Row}), enc={isEncoder}, claimed={slot.Row < VirtualRowBase}");
                return slot;
            }
        }

        /// <summary>
        /// Moves the remembered slot from one key UID to another, updating its last observed
        /// physical position. Returns null when either UID is empty, both are equal, the source
        /// is unknown, or the target already has a slot.
        /// </summary>
        public Slot? Transfer(string serial, string? fromKeyUid, string? toKeyUid, int physColumn, int physRow, bool isEncoder)
        {
            string from = Norm(fromKeyUid);
            string to = Norm(toKeyUid);
            // These checks happen before locking and loading, so invalid arguments never touch the
            // file.
            if (from.Length == 0 || to.Length == 0 || from == to)
                return null;

            lock (_lock)
            {
                var root = LoadRoot();
                string key = Norm(serial);
                if (!root.Devices.TryGetValue(key, out var dev) || dev == null)
                    return null;

                if (!dev.TryGetValue(from, out var slot) || slot == null)
                    return null;
                // A target UID whose entry exists, even with a null value, blocks the transfer.
                if (dev.ContainsKey(to))
                    return null;

                // Remove-then-add under one lock keeps the map from ever holding the slot under
                // both UIDs.
                dev.Remove(from);
                // Unlike Resolve, negative positions here are not clamped. They leave the
                // previously observed value in place.
                if (physColumn >= 0)
                    slot.PhysColumn = physColumn;
                if (physRow >= 0)
                    slot.PhysRow = physRow;
                slot.IsEncoder = isEncoder;
                dev[to] = slot;
                SaveRoot();
                App.Logger?.LogVerbose(MODULE_ID, "SDKS-T01",
                    $"Transferred slot: serial={serial}, {from} -> {to}, " +
                    $"slot=({slot.Column},{slot.Row}), enc={isEncoder}");
                return slot;
            }
        }

        /// <summary>Read-only lookup by identity; never allocates.</summary>
        public Slot? Find(string serial, string keyUid)
        {
            string n = Norm(keyUid);
            // An empty UID yields null without loading the file.
            if (n.Length == 0) return null;
            lock (_lock)
            {
                var root = LoadRoot();
                if (!root.Devices.TryGetValue(Norm(serial), out var dev) || dev == null) return null;
                // A stored null value is returned as null, the same as an unknown key.
                return dev.TryGetValue(n, out var s) ? s : null;
            }
        }

        /// <summary>
        /// Forgets a key's remembered identity entirely, so its next appearance is treated as a
        /// brand new key by Resolve().
        /// </summary>
        public void Forget(string serial, string keyUid)
        {
            string n = Norm(keyUid);
            if (n.Length == 0) return;
            lock (_lock)
            {
                var root = LoadRoot();
                string devKey = Norm(serial);
                if (!root.Devices.TryGetValue(devKey, out var dev) || dev == null) return;
                if (!dev.Remove(n)) return;
                // An emptied device partition is dropped so the file carries no empty device
                // objects.
                if (dev.Count == 0) root.Devices.Remove(devKey);
                SaveRoot();
            }
        }

        private static Slot AllocateVirtual(Dictionary<string, Slot> dev, int physColumn, int physRow, bool isEncoder)
        {
            // Picks the lowest free virtual index; an index is
            // (row - VirtualRowBase) * RowStride + column.
            var occupied = new HashSet<int>(dev.Values
                .Where(s => s != null && s.Row >= VirtualRowBase)
                .Select(s => (s.Row - VirtualRowBase) * RowStride + s.Column));
            // (3000 - 64) * 32 = 93,952 virtual indices per device.
            int capacity = (MaxVirtualRow - VirtualRowBase) * RowStride;
            int slot = 0;
            while (slot < capacity && occupied.Contains(slot)) slot++;
            // For example, index 33 gives row 64 + 1 = 65 and column 1, and index 0 gives (0, 64).
            int vr = slot / RowStride;
            int vcol = slot % RowStride;

            return new Slot
            {
                Column = vcol,
                Row = VirtualRowBase + vr,
                PhysColumn = physColumn,
                PhysRow = physRow,
                IsEncoder = isEncoder,
            };
        }
    }
}
