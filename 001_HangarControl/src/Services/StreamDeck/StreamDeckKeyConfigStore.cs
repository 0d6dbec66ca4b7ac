using System.IO;
using System.Text.Json.Serialization;
using System.Threading;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.StreamDeck;

// Per key configurations of the Stream Deck devices, stored in
// %AppData%\HangarControl\streamdeck-keys.json (atomic writes).
//
// The top level dictionary is keyed by a scoped id built from the profile and the device serial.
// Within a device list, key index identifies a key.
public sealed class StreamDeckKeyConfigStore
{
    private const string MODULE_ID = nameof(StreamDeckKeyConfigStore);

    // One shared Root per process. The entry is dropped on every write and expires after the
    // window, so writes made outside this process still land within it.
    private static StreamDeckKeyConfigStore.Root? _cachedRoot;
    /// <summary>
    /// MinValue makes the very first cache check count as expired.
    /// </summary>
    private static DateTime _cacheTime = DateTime.MinValue;
    private static readonly object _cacheLock = new();
    // Serialises read-modify-write sequences on the shared cached Root.
    private static readonly object _writeLock = new();
    private const int CacheExpiryMs = 2000;

    private readonly string _path;

    public StreamDeckKeyConfigStore()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
        // A no-op when the folder exists; it keeps the first write from failing on a missing
        // folder.
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "streamdeck-keys.json");
    }

    private static StreamDeckBindingRegistry Reg => StreamDeckBindingRegistry.Instance;

    public Guid ScopedIdFor(Guid profileId, string? serial) => Reg.ScopedIdFor(profileId, serial);

    public int IndexFor(int column, int row, bool isEncoder = false) => Reg.ButtonIndexFor(column, row, isEncoder);

    private Root ReadRoot()
    {
        try
        {
            // The lock covers only the cache check, so the file read never blocks cache hits. If
            // several reads miss at once, each reads the file and the last one stored stays
            // cached.
            lock (_cacheLock)
            {
                // The cached instance itself is returned. Save and Delete edit it in place, and
                // WriteRoot then drops it.
                if (_cachedRoot != null &&
                    (DateTime.UtcNow - _cacheTime).TotalMilliseconds < CacheExpiryMs)
                    return _cachedRoot;
            }
            if (!File.Exists(_path))
            {
                var empty = new Root();
                // A missing file is cached as a plain empty root, not a failed read, so the first
                // save creates the file.
                lock (_cacheLock) { _cachedRoot = empty; _cacheTime = DateTime.UtcNow; }
                return empty;
            }
            var root = System.Text.Json.JsonSerializer.Deserialize<Root>(
                ReadWithRetry(_path), StreamDeckKeyConfig.WireJson) ?? new Root();
            lock (_cacheLock) { _cachedRoot = root; _cacheTime = DateTime.UtcNow; }
            return root;
        }
        catch (Exception ex)
        {
            var logger = App.Logger;
            logger?.LogError(MODULE_ID, "SDKC-R01",
                $"Failed to read Stream Deck key config: {ex.Message}", ex);
            // A malformed configuration file must not take down the whole panel. Set it aside and
            // start clean rather than leaving the user with an error on every key.
            if (ex is System.Text.Json.JsonException)
            {
                // Replaces any earlier backup, and a failed copy is ignored. The returned root is
                // not flagged, so the next save overwrites the unparsable file.
                try { File.Copy(_path, _path + ".corrupt.bak", true); } catch { }
                return new Root();
            }
            // An I/O failure is not corruption, so never copy the intact file aside, and flag the
            // empty return so a later write cannot overwrite the good file with it.
            return new Root { ReadFailed = true };
        }
    }

    // Retry a few times against a transient read failure before giving up.
    private static string ReadWithRetry(string path)
    {
        // Four attempts in total, waiting 120, 240 and 360 ms between them. The fourth failure, or
        // any other exception type, propagates.
        for (int attempt = 1; ; attempt++)
        {
            try { return File.ReadAllText(path); }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 4)
            {
                Thread.Sleep(120 * attempt);
            }
        }
    }

    // Writes the root atomically and drops the cached copy.
    private void WriteRoot(Root root)
    {
        if (root == null || root.ReadFailed)
        {
            App.Logger?.LogError(MODULE_ID, "SDKC-W02",
                "Skipped Stream Deck key config save: the file could not be read, refusing to overwrite it.");
            return;
        }
        try
        {
            var settings = StreamDeckKeyConfig.WireJson;
            var json = System.Text.Json.JsonSerializer.Serialize(root, settings);
            AtomicFile.WriteAllText(_path, json);
            // The cache is cleared only after a successful write.
            lock (_cacheLock) { _cachedRoot = null; _cacheTime = DateTime.MinValue; }
        }
        catch (Exception ex)
        {
            App.Logger?.LogError(MODULE_ID, "SDKC-W01",
                $"Failed to write Stream Deck key config: {ex.Message}", ex);
        }
    }

    // Every scoped id that still has a stored key config. Null means the file could not be read,
    // and callers must read that as unknown rather than as none. A non-trivial file that parsed
    // to nothing is treated as unreadable too.
    public IReadOnlyCollection<Guid>? AllScopedIds()
    {
        var root = ReadRoot();
        if (root.ReadFailed) return null;
        // An empty result from a file larger than 32 bytes counts as unreadable. Failing to stat
        // the file gives null too.
        try { if (root.Devices.Count == 0 && File.Exists(_path) && new FileInfo(_path).Length > 32) return null; }
        catch { return null; }
        return root.Devices.Keys.ToList();
    }

    public static void InvalidateCache()
    {
        lock (_cacheLock) { _cachedRoot = null; _cacheTime = DateTime.MinValue; }
    }

    public StreamDeckKeyConfig? Load(Guid profileId, string? serial, int column, int row, bool isEncoder = false)
    {
        var scopedId = ScopedIdFor(profileId, serial);
        var index = IndexFor(column, row, isEncoder);
        var root = ReadRoot();
        if (!root.Devices.TryGetValue(scopedId, out var list) || list == null) return null;
        // If duplicates exist, the first entry with the index is used.
        return list.FirstOrDefault(k => k != null && k.KeyIndex == index);
    }

    /// <summary>Every stored key config on a device.</summary>
    public List<StreamDeckKeyConfig> LoadAllForDevice(Guid profileId, string? serial)
    {
        // An empty profile id returns nothing without reading the file.
        if (profileId == Guid.Empty) return new List<StreamDeckKeyConfig>();
        var scopedId = ScopedIdFor(profileId, serial);
        var root = ReadRoot();
        if (!root.Devices.TryGetValue(scopedId, out var list) || list == null)
            return new List<StreamDeckKeyConfig>();
        return list.Where(k => k != null).ToList();
    }

    public void Save(Guid profileId, string? serial, int column, int row, StreamDeckKeyConfig config, bool isEncoder = false)
    {
        if (config == null) return;
        var scopedId = ScopedIdFor(profileId, serial);
        var index = IndexFor(column, row, isEncoder);
        // These assignments change the caller's object, which is the same instance that gets
        // stored.
        config.Column = column;
        config.Row = row;
        config.IsEncoder = isEncoder;
        // The stored position has to agree with where the config is being filed.
        config.KeyIndex = index;

        lock (_writeLock)
        {
            var root = ReadRoot();
            if (!root.Devices.TryGetValue(scopedId, out var list) || list == null)
            {
                list = new List<StreamDeckKeyConfig>();
                root.Devices[scopedId] = list;
            }
            // Overwrite any existing config at this key, then keep the list ordered.
            list.RemoveAll(k => k == null || k.KeyIndex == index);
            list.Add(config);
            list.Sort((a, b) => a.KeyIndex.CompareTo(b.KeyIndex));

            WriteRoot(root);
        }
    }

    public void Delete(Guid profileId, string? serial, int column, int row, bool isEncoder = false)
    {
        var scopedId = ScopedIdFor(profileId, serial);
        var index = IndexFor(column, row, isEncoder);
        lock (_writeLock)
        {
            var root = ReadRoot();
            if (!root.Devices.TryGetValue(scopedId, out var list) || list == null) return;
            // Nothing is written when no entry matched.
            if (list.RemoveAll(k => k == null || k.KeyIndex == index) == 0) return;
            // Dropping the emptied device keeps AllScopedIds from reporting it.
            if (list.Count == 0) root.Devices.Remove(scopedId);
            WriteRoot(root);
        }
    }

    public void DeleteAllForDevice(Guid profileId, string? serial)
    {
        if (profileId == Guid.Empty) return;
        var scopedId = ScopedIdFor(profileId, serial);
        lock (_writeLock)
        {
            var root = ReadRoot();
            if (!root.Devices.Remove(scopedId)) return;
            WriteRoot(root);
        }
    }

    // Copies every key config of a device from one profile to another, replacing the target's.
    public void CopyDevice(Guid fromProfileId, Guid toProfileId, string? serial)
    {
        if (fromProfileId == Guid.Empty || toProfileId == Guid.Empty || fromProfileId == toProfileId) return;
        var configs = LoadAllForDevice(fromProfileId, serial);
        if (configs.Count == 0) return;

        var toScoped = ScopedIdFor(toProfileId, serial);
        lock (_writeLock)
        {
            var root = ReadRoot();
            // Clones keep the two profiles from sharing instances. The target's previous list is
            // replaced entirely.
            root.Devices[toScoped] = configs.Select(k => k.Clone()).ToList();
            WriteRoot(root);
        }
    }

    // Adopts a key config from the deck mirror only when none is stored yet.
    public bool AdoptFromDeckMirror(Guid profileId, string? serial, int column, int row,
        StreamDeckKeyConfig? mirror, bool isEncoder = false)
    {
        if (mirror == null) return false;
        if (Load(profileId, serial, column, row, isEncoder) != null) return false;
        Save(profileId, serial, column, row, mirror, isEncoder);
        // Forces the next read to come from disk even if Save's write was skipped or threw, which
        // leaves the edited cached root in place.
        InvalidateCache();
        return true;
    }

    // Removes every persisted config of a profile for the given device serials.
    public void PurgeProfile(Guid profileId, IEnumerable<string?> knownSerials)
    {
        if (profileId == Guid.Empty || knownSerials == null) return;
        lock (_writeLock)
        {
            var root = ReadRoot();
            var changed = false;
            // Only the listed serials are purged, and all removals go out in one write.
            foreach (var serial in knownSerials)
                if (root.Devices.Remove(ScopedIdFor(profileId, serial))) changed = true;
            if (changed) WriteRoot(root);
        }
    }

    private sealed class Root
    {
        /// <summary>
        /// Never persisted, so every freshly parsed root starts unflagged.
        /// </summary>
        [JsonIgnore]
        public bool ReadFailed { get; set; }

        public Dictionary<Guid, List<StreamDeckKeyConfig>> Devices { get; set; } = new();
    }

}
