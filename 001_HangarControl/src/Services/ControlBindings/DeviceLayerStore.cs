using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Keyboard;
using ButtonBindingStore = HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace HangarControl.Services.ControlBindings;

public class DeviceLayerStore
{
    // ── Serialization lock ────────────────────────────────────────────────────
    //
    // device-layers.json holds the layer configuration of every device and is
    // read and written from several places. Serialize the read-modify-write so
    // concurrent callers cannot lose each other's updates.
    private static readonly object s_ioLock = new();

    // ── Corruption-safe persistence fields ──

    // Last read that parsed cleanly. Shared by every instance because the file
    // is global. Raw TEXT is stashed, never a parsed Root: callers mutate
    // loaded roots, and a mutated copy here would resurface later.
    private static string? s_lastGoodJson;

    // Read backoff. A transient OPEN failure (sharing violation, momentary lock)
    // may not read a half-written file as empty, but must not re-hit the disk and
    // spam the log on every poll either. Until this moment a failed read serves
    // the last good copy without retrying.
    private static long s_readRetryAfterTicks;
    private const int ReadRetryMs = 750;

    // The live JSON lives in
    //   %APPDATA%\HangarControl\device-layers.json
    private readonly string _path;

    public DeviceLayerStore()
    {
        // CreateDirectory does nothing if the folder already exists. It ensures the first write
        // has somewhere to land.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "device-layers.json");
    }

    public class DeviceLayer
    {
        /// <summary>
        /// This default runs before deserialization. A stored layer with no Id in the file gets a
        /// new GUID on every load.
        /// </summary>
        public System.Guid Id { get; set; } = System.Guid.NewGuid();
        public string Name { get; set; } = "Default";
        public string DeviceKey { get; set; } = "";
        public int Order { get; set; }
        public bool IsDefault { get; set; }
        public bool FallThroughToDefault { get; set; }
        public string ConditionVariable { get; set; } = "";
        public string ConditionOperator { get; set; } = "==";
        public string ConditionValue { get; set; } = "0";
        public LayerMode Mode { get; set; } = LayerMode.ButtonsAndAxes;
        public bool Enabled { get; set; } = true;
        public bool AutoCancelEnabled { get; set; }
        public double AutoCancelSeconds { get; set; } = 10.0;
        public double AutoCancelResetValue { get; set; }
        public string AutoCancelResetKind { get; set; } = "";
        public string AutoCancelResetName { get; set; } = "";
    }

    public enum LayerMode { ButtonsOnly, ButtonsAndAxes }

    public class DeviceLayerConfig
    {
        public string DeviceKey { get; set; } = "";
        public List<DeviceLayer> Layers { get; set; } = [];
        public bool Enabled { get; set; } = true;
    } // end class DeviceLayerConfig

    /// <summary>The configuration key found for a device, how it is spelled
    /// (<c>scoped</c> or <c>profileDevice</c>), the raw-device suffix of a
    /// profile-device key, and the configuration stored under it.</summary>
    public sealed record LayerKeyInfo(string Key, string Kind, string? Suffix, DeviceLayerConfig Config);

    private class Root
    {
        public List<DeviceLayerConfig> Devices { get; set; } = [];

        // ── Runtime-only flag, never stored ──
        // Set when the file read as unknown (exists, unreadable) and the cached
        // copy could not stand in for it either. A Root holding this must never
        // be WRITTEN, which would erase real bindings under "file missing".
        // [JsonIgnore] keeps it out of the file, so any read that still succeeds
        // yields false.
        [System.Text.Json.Serialization.JsonIgnore]
        public bool LoadFailed { get; set; }
    } // end class Root

    // Shared options for both reading and writing the file.
    private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    // ── File I/O ──────────────────────────────────────────────────────────────

    // Parse text into a Root, normalising the null collections an absent key
    // leaves behind. Null when the text is not usable as the live roster.
    private static Root? ParseRoot(string json)
    {
        var root = JsonSerializer.Deserialize<Root>(json, s_json);
        if (root == null)
            return null;
        root.Devices ??= new List<DeviceLayerConfig>();

        // Drop null entries before the loop below touches them.
        root.Devices.RemoveAll(d => d == null);

        foreach (var d in root.Devices)
            d.Layers ??= new List<DeviceLayer>();
        return root;
    }

    // What to hand back when the file cannot be read and nothing trustworthy
    // cached. An EMPTY roster, not null: every caller treats null as "key
    // missing" and CREATES one, and the next write would then land on disk as
    // `{"Devices": []}`, destroying the real configuration the instant a single
    // read hiccups. LoadFailed marks it so no write ever happens. Callers that
    // only read see the same roster an empty file already gives them.
    private static Root LastGoodOrEmpty()
    {
        Root? cached = null;
        var lastGood = s_lastGoodJson;      // read once into a local
        // The cached text is parsed afresh on every call, so each caller gets its own Root to
        // mutate. A parse exception here is treated the same as having no cache.
        try { if (lastGood != null) cached = ParseRoot(lastGood); }
        catch { cached = null; }
        cached ??= new Root();
        cached.LoadFailed = true;
        return cached;
    }

    private Root ReadRoot()
    {
        var now = DateTime.UtcNow;
        // During the backoff window the disk is not touched at all. The cached roster comes back
        // marked LoadFailed, so any save attempted in these 750 ms is refused rather than written.
        if (now.Ticks < Interlocked.Read(ref s_readRetryAfterTicks))
            return LastGoodOrEmpty();

        try
        {
            lock (s_ioLock)
            {
                var r = BindingFileSafety.Load(_path, "device layers", ParseRoot, s_lastGoodJson);
                s_lastGoodJson = r.Json;
                // A null value becomes a fresh Root with LoadFailed false. Unlike the catch path
                // below, that empty roster is writable.
                return r.Value ?? new Root();
            }
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(DeviceLayerStore), $"[DeviceLayerStore] Failed to read: {ex.Message}");
            Interlocked.Exchange(ref s_readRetryAfterTicks, DateTime.UtcNow.AddMilliseconds(ReadRetryMs).Ticks);
            BindingFileSafety.LogThrottled("DLS-040", $"read|{_path}",
                $"Could not read device-layers.json, treating it as unknown (not empty): {ex.Message}");
            return LastGoodOrEmpty();
        }
    }

    private void WriteRoot(Root root)
    {
        // A Root that never parsed must never be written back. Turning "file
        // missing" into `{"Devices": []}` on disk would destroy the real roster
        // permanently.
        if (root.LoadFailed)
        {
            BindingFileSafety.LogThrottled("DLS-041", $"refused|{_path}",
                "Save refused: device-layers.json could not be read, so nothing was written over it.");
            BindingFileSafety.Raise(BindingFileSafety.NoticeKind.SaveRefused, "device layers", _path);
            return;
        }

        var wroteOk = false;
        try
        {
            lock (s_ioLock)
            {
                var text = JsonSerializer.Serialize(root, s_json);
                // The serialized text is parsed back before it goes to disk. Text that would not
                // load again is never written and never becomes the last-good copy.
                wroteOk = ParseRoot(text) != null
                    && BindingFileSafety.WriteText(_path, text, rotateBackup: true);
                // The cache only advances after the write succeeds. A failed write leaves the
                // previous good text to fall back on.
                if (wroteOk)
                    s_lastGoodJson = text;
            }
        }
        catch (Exception ex)
        {
            wroteOk = false;
            HcLog.Trace(nameof(DeviceLayerStore), $"[DeviceLayerStore] Save failed: {ex.Message}");
            BindingFileSafety.LogThrottled("DLS-042", $"save|{_path}",
                $"Saving device-layers.json failed: {ex.Message}");
        }
        if (!wroteOk)
            BindingFileSafety.Raise(BindingFileSafety.NoticeKind.SaveFailed, "device layers", _path);
    }

    // ── Per-device configuration API ──────────────────────────────────────────

    public DeviceLayerConfig? LoadConfig(string deviceKey)
    {
        try
        {
            // Keys are matched case-insensitively. If several entries differ only in case, the
            // first one in file order wins.
            return ReadRoot().Devices.Find(d => string.Equals(d.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) { HcLog.Trace(nameof(DeviceLayerStore), $"[DeviceLayerStore] Failed to load config: {ex.Message}"); return null; }
    }

    /// <summary>The active layers for a key, or <c>null</c> when persistence cannot
    /// prove whether that key has any.
    /// <para>
    /// Returns <c>false</c> when the file could not be read, even if a cached
    /// roster was served: "no configuration" would otherwise make a caller fall
    /// back to the device's own bindings. The caller must hold on the last
    /// proven-good answer instead of inventing an empty one.
    /// </para>
    /// <para>Callers that do not drive device output keep using
    /// <see cref="LoadConfig"/>.</para>
    /// </summary>
    public bool TryLoadConfig(string deviceKey, out DeviceLayerConfig? config)
    {
        config = null;
        try
        {
            var root = ReadRoot();
            config = root.Devices.Find(d => string.Equals(d.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase));
            // A roster served from cache still returns false here, even when the key was found in
            // it. The config may be outdated, so the caller has to keep its last proven answer.
            return !root.LoadFailed;
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(DeviceLayerStore), $"[DeviceLayerStore] Failed to load config: {ex.Message}");
            return false;
        }
    }

    /// <summary>Snapshot of the live file. The poller compares two to skip its
    /// periodic layer re-resolve when nothing on disk changed.</summary>
    public BindingFileStamp ReadFileStamp() => BindingFileStamp.Read(_path);

    public void SaveConfig(DeviceLayerConfig config)
    {
        try
        {
            lock (s_ioLock)
            {
                var root = ReadRoot();
                // Keys are matched case-insensitively, so every stored spelling that differs only in
                // case is replaced by this one entry.
                root.Devices.RemoveAll(d => string.Equals(d.DeviceKey, config.DeviceKey, StringComparison.OrdinalIgnoreCase));
                root.Devices.Add(config);
                WriteRoot(root);
            }
        }
        catch (Exception ex) { HcLog.Trace(nameof(DeviceLayerStore), $"[DeviceLayerStore] Failed to save config: {ex.Message}"); }
    }

    public void DeleteConfig(string deviceKey)
    {
        try
        {
            lock (s_ioLock)
            {
                var root = ReadRoot();
                root.Devices.RemoveAll(d => string.Equals(d.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase));
                WriteRoot(root);
            }
        }
        catch (Exception ex) { HcLog.Trace(nameof(DeviceLayerStore), $"[DeviceLayerStore] Failed to delete config: {ex.Message}"); }
    }

    public IReadOnlyCollection<string> GetAllDeviceKeys()
    {
        // Blank keys are skipped. Any failure gives an empty list, which FindConfigKey reads as no
        // legacy keys.
        try { return ReadRoot().Devices.Select(d => d.DeviceKey).Where(k => !string.IsNullOrWhiteSpace(k)).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    // ── Public API (legacy compatibility methods) ─────────────────────────────

    public DeviceLayer? Load(string deviceKey)
    {
        // For backwards compatibility, return the first non-default layer that has a condition
        var config = LoadConfig(deviceKey);
        if (config == null) return null;
        // This picks the lowest-Order non-default layer that has a condition variable, or null if
        // there is none.
        return config.Layers.Where(l => !l.IsDefault && !string.IsNullOrWhiteSpace(l.ConditionVariable)).OrderBy(l => l.Order).FirstOrDefault();
    }

    public void Save(DeviceLayer layer)
    {
        // Replaces the layer inside the device configuration that already holds it.
        try
        {
            var config = LoadConfig(layer.Id.ToString());
            if (config == null)
            {
                config = new DeviceLayerConfig();
            }
            
            lock (s_ioLock)
            {
                var root = ReadRoot();
                // Only the first device config that already holds a layer with this Id is updated. A
                // layer found in no config is not added anywhere.
                var existingConfig = root.Devices.Find(d => d.Layers.Any(l => l.Id == layer.Id));
                if (existingConfig != null)
                {
                    var idx = existingConfig.Layers.FindIndex(l => l.Id == layer.Id);
                    if (idx >= 0) existingConfig.Layers[idx] = layer;
                    else existingConfig.Layers.Add(layer);
                }

                WriteRoot(root);
            }
        }
        catch (Exception ex) { HcLog.Trace(nameof(DeviceLayerStore), $"[DeviceLayerStore] Failed to save layer: {ex.Message}"); }
    }

    public void Delete(string deviceKey)
    {
        DeleteConfig(deviceKey);
    }

    // ── Key helpers (for callers that need to compute the same key) ──────────

    /// <summary>The profile-scoped configuration key, as a STRING: the GUID formatted with
    /// "D" (8-4-4-4-12 lower-case hex).</summary>
    public static string KeyFromScopedId(System.Guid scopedDeviceId) => scopedDeviceId.ToString("D");

    /// <summary>The legacy profile-device key "{profileId}:{deviceId}".</summary>
    public static string KeyFromProfileDevice(System.Guid profileId, string deviceId) => $"{profileId:D}:{deviceId}";

    /// <summary>Finds the configuration key that holds layers for a device.</summary>
    ///
    /// <remarks>
    /// <para>The profile-scoped key is authoritative once present. Otherwise the keys of
    /// this profile spelled "{profileId}:{deviceId}" are scanned for one whose suffix is
    /// the raw device GUID. Returns null when neither holds any layers or the lookup
    /// fails.</para>
    ///
    /// <para>A positive hit names a real configured spelling, but is not proof that the
    /// same spelling is unique across profiles.</para>
    /// </remarks>
    public LayerKeyInfo? FindConfigKey(System.Guid profileId, System.Guid baseScopedId, System.Guid rawDeviceId)
    {
        try
        {
            // Profile-scoped key authoritative once present.
            var scoped = KeyFromScopedId(baseScopedId);
            var cfg = LoadConfig(scoped);
            // A scoped config with no layers does not count as present, so the legacy scan still
            // runs.
            if (cfg != null && cfg.Layers.Count > 0)
                return new(scoped, "scoped", null, cfg);

            // Legacy profile-device spelling "{profileId}:{deviceId}": scan this profile's
            // keys for one whose suffix is a raw GUID matching this exact device. The caller
            // gets the exact key AND the suffix, so it can rebuild the key with
            // KeyFromProfileDevice.
            var ownPrefix = $"{profileId:D}:";
            var keys = GetAllDeviceKeys();
            foreach (var key in keys)
            {
                if (!key.StartsWith(ownPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                var suffix = key.Substring(ownPrefix.Length);
                // Guid.TryParse accepts several spellings, such as braces or no hyphens. The
                // suffix is therefore returned exactly as stored, so a rebuilt key matches the
                // real one character for character.
                if (!System.Guid.TryParse(suffix, out var suffixGuid) || suffixGuid != rawDeviceId)
                    continue;
                // Each matching key triggers a separate file read through LoadConfig.
                var profileScopedCfg = LoadConfig(key);
                if (profileScopedCfg != null && profileScopedCfg.Layers.Count > 0)
                    return new(key, "profileDevice", suffix, profileScopedCfg);
            }
        }
        catch (Exception ex)
        {
            // Callers treat a null return as "no config", so the failure is logged here.
            HcLog.Trace(nameof(DeviceLayerStore), $"[DeviceLayerStore] FindConfigKey failed: {ex.Message}");
        }
        return null;
    }

    /// <summary>Rebuilds a device's config key from a <c>kind</c>/<c>suffix</c> pair as
    /// returned by FindConfigKey: the profile-device key for <c>profileDevice</c> with a
    /// suffix, otherwise the scoped key.</summary>
    public static string RebuildKey(string kind, string? suffix, System.Guid profileId, System.Guid baseScopedId)
    {
        // The kind is compared case-insensitively. Any other kind, or a missing suffix, yields the
        // scoped key.
        if (!string.Equals(kind, "profileDevice", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(suffix))
            return KeyFromScopedId(baseScopedId);
        return KeyFromProfileDevice(profileId, suffix);
    }

    /// <summary>The scoped id of a LAYER.
    /// Returns the device's base scoped id unchanged for the default layer, so
    /// existing device bindings keep their keys until a non-default layer is
    /// created.</summary>
    public static System.Guid GetLayerScopedId(System.Guid baseScopedId, DeviceLayer layer) =>
        layer.IsDefault ? baseScopedId : ScopedIds.ForLayer(baseScopedId, layer.Id);

    /// <summary>Ordered scoped-id PROBE list for resolving a layer's bindings at
    /// poll time. For a missing or default layer this is the given base ids. For
    /// any other layer, the layer's scoped id on each base leads; with
    /// fall-through the own base id and then the base ids follow.</summary>
    /// <remarks>
    /// <paramref name="includeParentBasesWhenStandalone"/>: without fall-through, the base
    /// ids are appended after the layer ids only when this is true.
    /// </remarks>
    public static System.Guid[] BuildFallbackScopedIds(
        System.Guid ownBaseScopedId,
        IReadOnlyList<System.Guid> parentBaseScopedIds,
        DeviceLayer? layer,
        bool includeParentBasesWhenStandalone = true)
    {
        // The own base id is not added here. For a null or default layer only the parent bases are
        // probed.
        if (layer == null || layer.IsDefault)
            return parentBaseScopedIds.ToArray();

        // Example with parents [P1, P2] and a non-default layer L. With fall-through the list is
        // [L(P1), L(P2), own, P1, P2]. Without fall-through it is [L(P1), L(P2), P1, P2], or just
        // [L(P1), L(P2)] when includeParentBasesWhenStandalone is false. The capacity, Count*2+1,
        // fits the longest case.
        var ids = new List<System.Guid>(parentBaseScopedIds.Count * 2 + 1);
        foreach (var parent in parentBaseScopedIds)
            ids.Add(GetLayerScopedId(parent, layer));

        if (layer.FallThroughToDefault)
        {
            // The own base id is only probed when the layer falls through to default.
            ids.Add(ownBaseScopedId);
            ids.AddRange(parentBaseScopedIds);
        }
        else if (includeParentBasesWhenStandalone)
        {
            ids.AddRange(parentBaseScopedIds);
        }
        return ids.ToArray();
    }

    public static ButtonBindingStore.ConditionSpec? ParseCondition(string variable, string op, string value)
    {
        if (string.IsNullOrWhiteSpace(variable)) return null;
        var v = variable.Trim();
        // For L:, A: and HC: variables the trimmed name, prefix included, is passed on as the
        // variable name.
        if (v.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
            v.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ||
            v.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
        {
            // An unrecognised operator falls back to equality.
            var parsedOp = op switch
            {
                "==" => ButtonBindingStore.ConditionSpec.CompareOp.Eq,
                "!=" => ButtonBindingStore.ConditionSpec.CompareOp.Ne,
                ">" => ButtonBindingStore.ConditionSpec.CompareOp.Gt,
                "<" => ButtonBindingStore.ConditionSpec.CompareOp.Lt,
                ">=" => ButtonBindingStore.ConditionSpec.CompareOp.Ge,
                "<=" => ButtonBindingStore.ConditionSpec.CompareOp.Le,
                _ => ButtonBindingStore.ConditionSpec.CompareOp.Eq
            };
            // An unparsable value leaves dVal at 0. The invariant culture means "1.5" parses but
            // "1,5" does not.
            double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dVal);
            
            return new ButtonBindingStore.ConditionSpec { LVar = new ButtonBindingStore.ConditionSpec.LVarTest { Name = v, Op = parsedOp, Value = dVal } };
        }
        if (v.StartsWith("BUTTON:", StringComparison.OrdinalIgnoreCase))
        {
            // The expected forms are BUTTON:{deviceGuid}:{index}:{state} and
            // BUTTON:{index}:{state}. Any state other than "Held" (case-insensitive) sets
            // RequireHeld to false. Anything else falls through and returns null.
            var parts = v.Split(':');
            if (parts.Length == 4 && System.Guid.TryParse(parts[1], out var targetDevId) && int.TryParse(parts[2], out int expectedBtn))
            {
                return new ButtonBindingStore.ConditionSpec 
                { 
                    DeviceId = targetDevId, 
                    ButtonIndex = expectedBtn, 
                    RequireHeld = parts[3].Equals("Held", StringComparison.OrdinalIgnoreCase)
                };
            }
            else if (parts.Length == 3 && int.TryParse(parts[1], out int fallbackBtn))
            {
                return new ButtonBindingStore.ConditionSpec 
                { 
                    ButtonIndex = fallbackBtn, 
                    RequireHeld = parts[2].Equals("Held", StringComparison.OrdinalIgnoreCase)
                };
            }
        }
        if (v.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
        {
            var parts = v.Split(':');
            // The expected form is FLAG:{name}:{state}. A name containing a colon produces more
            // parts and returns null. Any state other than "Set" expects the flag to be clear.
            if (parts.Length == 3)
            {
                return new ButtonBindingStore.ConditionSpec
                {
                    Flag = new ButtonBindingStore.ConditionSpec.FlagTest
                    {
                        Name = parts[1],
                        ExpectedValue = parts[2].Equals("Set", StringComparison.OrdinalIgnoreCase)
                    }
                };
            }
        }
        return null;
    }

    /// <summary>Human-readable condition summary for UI.</summary>
    public static string GetConditionSummary(DeviceLayer layer)
    {
        if (layer == null) return "";
        // A default layer that does have a condition is summarised like any other layer.
        if (layer.IsDefault && string.IsNullOrWhiteSpace(layer.ConditionVariable))
            return "Default (fallback — no condition)";
        if (string.IsNullOrWhiteSpace(layer.ConditionVariable)) return "No condition";

        var cond = layer.ConditionVariable;
        string condPart;
        if (cond.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
        {
            var parts = cond.Split(':');
            condPart = parts.Length >= 3 ? $"Flag \"{parts[1]}\" = {parts[2]}" : cond;
        }
        else if (cond.StartsWith("BUTTON:", StringComparison.OrdinalIgnoreCase))
        {
            var parts = cond.Split(':');
            if (parts.Length >= 4)
            {
                var isBtnNum = int.TryParse(parts[2], out int btnNum);
                // The keyboard label is only used when the target parses as a GUID, belongs to the
                // keyboard device, and the index is numeric.
                if (Guid.TryParse(parts[1], out var targetDevId) && KeyboardConditionHelper.IsKeyboardDeviceSync(targetDevId) && isBtnNum)
                    condPart = $"Key {KeyboardConditionHelper.GetKeyLabel(btnNum)} {parts[3]}";
                else
                    condPart = $"Button {(isBtnNum ? (btnNum + 1).ToString() : parts[2])} {parts[3]}";
            }
            else condPart = cond;
        }
        else
        {
            // The operator and value are shown as stored, not as ParseCondition normalises them.
            // An unknown operator therefore still appears here as written.
            condPart = $"{cond} {layer.ConditionOperator} {layer.ConditionValue}";
        }
        return $"{condPart} ({(layer.Mode == LayerMode.ButtonsOnly ? "Buttons" : "All Inputs")})";
    }

    public static string GetLayerDisplayName(DeviceLayer layer)
    {
        if (layer.IsDefault) return $"{layer.Name} (Default)";
        return layer.Name;
    }
}
