/*
 * Stores the radio panel settings for each profile in a JSON file in that profile's folder. These
 * cover which devices are turned on or off, the bindings for each device, stack and mode
 * (displays, encoders and swap), and power-follow settings. Nothing is cached: every getter and
 * setter calls Load, and setters change the loaded State and hand it to Save, so each change reads
 * and rewrites the whole file. Getters walk PanelInheritance.Chain so that a nearer profile's
 * entry wins, while setters only touch the given profile's own file. Presets are kept as separate
 * JSON files in one folder that all profiles share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.LogitechRadioPanel;

public sealed class LogitechRadioPanelBindingsStore
{
    /// <summary>
    /// Profile files and presets share these settings: camelCase property names and indented
    /// output. Reading uses the same naming policy, so the names that were written are matched on
    /// load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string ProfileDir(Guid profileId) => StoragePaths.GetProfileFolder(profileId);
    /// <summary>
    /// Each profile has exactly one bindings file under a fixed name; every device's settings for
    /// that profile live in it.
    /// </summary>
    private static string FilePath(Guid profileId) => Path.Combine(ProfileDir(profileId), "logitech_radio_panel.json");

    public State Load(Guid profileId)
    {
        try
        {
            var path = FilePath(profileId);
            // A missing file, a JSON "null", or any read or parse error yields a fresh empty
            // state. An unparsable file is set aside and replaced by the next save. After a read
            // error the state is marked so Save will not write it over the existing file.
            if (!File.Exists(path)) return CreateDefaultState();
            var json = File.ReadAllBytes(path);
            var state = JsonSerializer.Deserialize<State>(json, Json);
            if (state is null) return CreateDefaultState();
            // The deserializer builds the dictionary with a case-sensitive comparer, so the
            // bindings are copied into a case-insensitive one and MakeModeKey lookups match
            // whatever casing was stored. If two stored keys differ only in case, the one read
            // later wins.
            var bindings = new Dictionary<string, ModeConfiguration>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in state.ModeBindings) bindings[kvp.Key] = kvp.Value;
            state = state with { ModeBindings = bindings };

            // The migrated state is written back straight away, so later loads don't repeat the
            // migration. If that write fails, the migrated state is still returned.
            if (MigrateOldDeviceIds(state))
                try { Save(profileId, state); } catch { }

            return state;
        }
        catch (Exception ex)
        {
            if (ex is JsonException)
            {
                // The backup copy overwrites any earlier .corrupt.bak, so only the most recent
                // unparsable file is kept. If the copy fails, that failure is ignored.
                try { File.Copy(FilePath(profileId), FilePath(profileId) + ".corrupt.bak", true); } catch { }
                return CreateDefaultState();
            }
            return CreateDefaultState() with { ReadFailed = true };
        }
    }

    /// <summary>
    /// Rewrites device ids in the old format to the fixed id "logitech:radiopanel:0", both in
    /// EnabledDevices and in the first segment of ModeBindings keys. For example,
    /// "logitech:radiopanel:XYZ|Stack1|COM1" becomes "logitech:radiopanel:0|Stack1|COM1". Returns
    /// true if anything changed, so that Load saves the result.
    /// </summary>
    private static bool MigrateOldDeviceIds(State state)
    {
        var changed = false;

        for (var i = 0; i < state.EnabledDevices.Count; i++)
        {
            var id = state.EnabledDevices[i];
            if (IsOldPathBasedId(id))
            {
                state.EnabledDevices[i] = "logitech:radiopanel:0";
                changed = true;
                HcLog.Trace(nameof(LogitechRadioPanelBindingsStore), $"[LRP-Migration] EnabledDevices: '{id}' -> 'logitech:radiopanel:0'");
            }
        }
        if (changed)
        {
            // Several old ids can all map to the same new id. Distinct keeps the first occurrence
            // and drops the later duplicates, ignoring case, and the list is refilled in place.
            var distinctDevices = state.EnabledDevices.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            state.EnabledDevices.Clear();
            state.EnabledDevices.AddRange(distinctDevices);
        }

        // The keys are copied with ToList first, because adding and removing entries while
        // enumerating the live key collection would throw.
        foreach (var key in state.ModeBindings.Keys.Where(k => IsOldPathBasedId(k.Split('|').FirstOrDefault() ?? "")).ToList())
        {
            var parts = key.Split('|');
            if (parts.Length >= 1 && IsOldPathBasedId(parts[0]))
            {
                parts[0] = "logitech:radiopanel:0";
                var newKey = string.Join("|", parts);

                // If the new key already exists, its existing binding is kept and the old entry is
                // simply dropped.
                if (!state.ModeBindings.ContainsKey(newKey))
                {
                    state.ModeBindings[newKey] = state.ModeBindings[key];
                    HcLog.Trace(nameof(LogitechRadioPanelBindingsStore), $"[LRP-Migration] ModeBindings: '{key}' -> '{newKey}'");
                }
                state.ModeBindings.Remove(key);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// An id counts as old when it has the radio panel prefix and its suffix is neither numeric nor
    /// begins with "path:". For example, "…:3" and "…:path:x" return false, while "…:abc" returns
    /// true. An empty suffix also returns true, because int.TryParse fails on "".
    /// </summary>
    private static bool IsOldPathBasedId(string deviceId)
    {
        if (!deviceId.StartsWith("logitech:radiopanel:", StringComparison.OrdinalIgnoreCase))
            return false;
        var suffix = deviceId["logitech:radiopanel:".Length..];
        if (suffix.StartsWith("path:", StringComparison.OrdinalIgnoreCase))
            return false;
        if (int.TryParse(suffix, out _))
            return false;
        return true;
    }

    /// <summary>
    /// The bindings dictionary is created case-insensitive to match Load; PowerFollow and
    /// DisabledDevices start as null.
    /// </summary>
    private static State CreateDefaultState() => new(new List<string>(), new Dictionary<string, ModeConfiguration>(StringComparer.OrdinalIgnoreCase));

    public void Save(Guid profileId, State state)
    {
        try
        {
            // This throw goes through the catch below, so it is logged and reaches the caller just
            // like a real write failure.
            if (state.ReadFailed)
                throw new IOException("The existing bindings file could not be read, so it was left unchanged.");
            // The folder may not exist yet when a profile saves for the first time.
            Directory.CreateDirectory(ProfileDir(profileId));
            var path = FilePath(profileId);
            var json = JsonSerializer.SerializeToUtf8Bytes(state, Json);
            File.WriteAllBytes(path, json);
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(LogitechRadioPanelBindingsStore), $"[LogitechRadioPanelBindingsStore] Failed to save state: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Walks the profiles in the order Chain yields them and returns the first config for the key
    /// that has any binding. An empty config stored in the requested profile itself is kept only as
    /// a fallback. So an empty own entry does not hide an ancestor's bindings, but it is returned
    /// instead of a new blank config when no profile has any.
    /// </summary>
    public ModeConfiguration GetModeConfig(Guid profileId, string deviceId, int stackIndex, string mode)
    {
        var key = MakeModeKey(deviceId, stackIndex, mode);
        ModeConfiguration? fallback = null;
        foreach (var pid in PanelInheritance.Chain(profileId))
        {
            var s = Load(pid);
            if (s.ModeBindings.TryGetValue(key, out var cfg) && cfg is not null)
            {
                if (cfg.HasAnyBinding()) return cfg;
                if (pid == profileId) fallback = cfg;
            }
        }
        return fallback ?? new ModeConfiguration();
    }

    /// <summary>
    /// Writes only to the given profile; the config object is stored whole and replaces any earlier
    /// one for that key.
    /// </summary>
    public void SetModeConfig(Guid profileId, string deviceId, int stackIndex, string mode, ModeConfiguration config)
    {
        var state = Load(profileId);
        var key = MakeModeKey(deviceId, stackIndex, mode);
        state.ModeBindings[key] = config;
        Save(profileId, state);
    }

    /// <summary>
    /// Removing the own entry lets GetModeConfig fall back to inherited configs again. The file is
    /// saved even if the key was absent.
    /// </summary>
    public void RemoveModeConfig(Guid profileId, string deviceId, int stackIndex, string mode)
    {
        var state = Load(profileId);
        var key = MakeModeKey(deviceId, stackIndex, mode);
        state.ModeBindings.Remove(key);
        Save(profileId, state);
    }

    /// <summary>
    /// Saves only when something actually changed; the checks ignore case.
    /// </summary>
    public void EnableDevice(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        var changed = false;
        if (!state.EnabledDevices.Contains(deviceId, StringComparer.OrdinalIgnoreCase))
        {
            state.EnabledDevices.Add(deviceId);
            changed = true;
        }
        if (state.DisabledDevices is { } dis && dis.RemoveAll(id => string.Equals(id, deviceId, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            // A list that ends up empty is set back to null, so the property is omitted when the
            // file is written.
            if (dis.Count == 0) state.DisabledDevices = null;
            changed = true;
        }
        if (changed) Save(profileId, state);
    }

    /// <summary>
    /// The device is removed from the own enable list. An explicit entry in DisabledDevices is
    /// added only when AncestorEnables reports true, since otherwise removing it from the own list
    /// is enough. The file is always saved.
    /// </summary>
    public void DisableDevice(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        state.EnabledDevices.RemoveAll(id => string.Equals(id, deviceId, StringComparison.OrdinalIgnoreCase));
        if (PanelInheritance.AncestorEnables(profileId, deviceId, OwnEnableLists))
        {
            state.DisabledDevices ??= new List<string>();
            if (!state.DisabledDevices.Contains(deviceId, StringComparer.OrdinalIgnoreCase))
                state.DisabledDevices.Add(deviceId);
        }
        Save(profileId, state);
    }

    /// <summary>
    /// Returns this profile's own lists only. The disabled list may be null when no device is
    /// explicitly disabled.
    /// </summary>
    private (IEnumerable<string> enabled, IEnumerable<string> disabled) OwnEnableLists(Guid profileId)
    {
        var s = Load(profileId);
        return (s.EnabledDevices, s.DisabledDevices);
    }

    public bool IsDeviceEnabled(Guid profileId, string deviceId) => PanelInheritance.IsEnabled(profileId, deviceId, OwnEnableLists);

    /// <summary>
    /// The merged keys have the device prefix removed, for example "Stack1|COM1". Entries with no
    /// binding are treated as absent, so inherited values can show through them.
    /// </summary>
    public Dictionary<string, ModeConfiguration> GetAllModeConfigs(Guid profileId, string deviceId)
        => PanelInheritance.MergeNearestFirst(profileId, id => GetOwnModeConfigs(id, deviceId), c => c is not null && c.HasAnyBinding());

    private Dictionary<string, ModeConfiguration> GetOwnModeConfigs(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        // The trailing '|' stops, for example, "logitech:radiopanel:1" from matching keys that
        // begin with "logitech:radiopanel:10|".
        var prefix = deviceId + "|";
        return state.ModeBindings
            .Where(kvp => kvp.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(kvp => kvp.Key[prefix.Length..], kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Enables the device and replaces all of its own bindings with the preset's. Stack1Modes goes
    /// to stack index 1 and Stack2Modes to stack index 2.
    /// </summary>
    public void ApplyPreset(Guid profileId, string deviceId, RadioPanelPreset preset)
    {
        var state = Load(profileId);
        if (!state.EnabledDevices.Contains(deviceId, StringComparer.OrdinalIgnoreCase))
            state.EnabledDevices.Add(deviceId);
        foreach (var key in state.ModeBindings.Keys.Where(k => k.StartsWith(deviceId + "|", StringComparison.OrdinalIgnoreCase)).ToList())
            state.ModeBindings.Remove(key);
        foreach (var (mode, config) in preset.Stack1Modes)
        {
            var key1 = MakeModeKey(deviceId, 1, mode);
            state.ModeBindings[key1] = config;
        }
        foreach (var (mode, config) in preset.Stack2Modes)
        {
            var key2 = MakeModeKey(deviceId, 2, mode);
            state.ModeBindings[key2] = config;
        }
        Save(profileId, state);
    }

    public void ClearDevice(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        // Only this profile's bindings are removed; inherited bindings still appear through
        // GetModeConfig and GetAllModeConfigs.
        foreach (var key in state.ModeBindings.Keys.Where(k => k.StartsWith(deviceId + "|", StringComparison.OrdinalIgnoreCase)).ToList())
            state.ModeBindings.Remove(key);
        Save(profileId, state);
    }

    public void DuplicateToProfile(Guid sourceProfileId, Guid targetProfileId)
    {
        var source = Load(sourceProfileId);
        // The lists and dictionaries are newly created, so later in-memory changes to one state do
        // not touch the other. The ModeConfiguration objects are shared references until the
        // target is saved.
        var target = new State(new List<string>(source.EnabledDevices), new Dictionary<string, ModeConfiguration>(source.ModeBindings, StringComparer.OrdinalIgnoreCase))
        {
            PowerFollow = CopyPowerFollow(source.PowerFollow),
            DisabledDevices = source.DisabledDevices is null ? null : new List<string>(source.DisabledDevices)
        };
        Save(targetProfileId, target);
    }

    /// <summary>
    /// A linear scan that ignores case is used because PowerFollow read from disk has a
    /// case-sensitive comparer. The first profile in the chain with a non-null entry wins. If none
    /// has one, the defaults are returned: Enabled false and DefaultSimVar.
    /// </summary>
    public PowerSettings GetPowerSettings(Guid profileId, string deviceId)
    {
        foreach (var pid in PanelInheritance.Chain(profileId))
        {
            var s = Load(pid);
            if (s.PowerFollow is not null)
                foreach (var kvp in s.PowerFollow)
                    if (kvp.Value is not null && string.Equals(kvp.Key, deviceId, StringComparison.OrdinalIgnoreCase))
                        return kvp.Value;
        }
        return new PowerSettings();
    }

    /// <summary>
    /// The map is rebuilt case-insensitive without null values or any case variant of deviceId.
    /// This way the new entry cannot sit next to an old key that differs only in casing.
    /// </summary>
    public void SetPowerSettings(Guid profileId, string deviceId, PowerSettings settings)
    {
        var state = Load(profileId);
        var dict = new Dictionary<string, PowerSettings>(StringComparer.OrdinalIgnoreCase);
        if (state.PowerFollow is not null)
            foreach (var kvp in state.PowerFollow)
                if (kvp.Value is not null && !string.Equals(kvp.Key, deviceId, StringComparison.OrdinalIgnoreCase))
                    dict[kvp.Key] = kvp.Value;
        dict[deviceId] = settings;
        state.PowerFollow = dict;
        Save(profileId, state);
    }

    /// <summary>
    /// Makes a new PowerSettings for each entry and drops null values, so that edits to the copy
    /// never reach the source.
    /// </summary>
    private static Dictionary<string, PowerSettings>? CopyPowerFollow(Dictionary<string, PowerSettings>? source)
    {
        if (source is null) return null;
        var copy = new Dictionary<string, PowerSettings>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in source)
            if (v is not null)
                copy[k] = new PowerSettings { Enabled = v.Enabled, SimVar = v.SimVar };
        return copy;
    }

    /// <summary>
    /// For example, ("dev", 1, "COM1") gives "dev|Stack1|COM1". GetOwnModeConfigs and
    /// CreatePresetFromDevice split keys apart on this format.
    /// </summary>
    private static string MakeModeKey(string deviceId, int stackIndex, string mode)
        => $"{deviceId}|Stack{stackIndex}|{mode}";

    /// <summary>
    /// Exactly what Load reads and Save writes. Its two constructor parameters are the required
    /// lists, and the init and set properties carry the optional parts.
    /// </summary>
    public sealed record State(List<string> EnabledDevices, Dictionary<string, ModeConfiguration> ModeBindings)
    {
        public Dictionary<string, PowerSettings>? PowerFollow { get; set; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? DisabledDevices { get; set; }

        // Set when Load could not read the file; such a state is never written back.
        [System.Text.Json.Serialization.JsonIgnore]
        internal bool ReadFailed { get; init; }
    }

    public sealed class PowerSettings
    {
        /// <summary>
        /// Used whenever a stored or new entry has no SimVar of its own.
        /// </summary>
        public const string DefaultSimVar = "CIRCUIT AVIONICS ON";

        public bool Enabled { get; set; }
        public string SimVar { get; set; } = DefaultSimVar;
    }

    /// <summary>
    /// Null or empty strings count as unset, so such a config is treated as having no binding when
    /// configs are merged.
    /// </summary>
    public sealed class ModeConfiguration
    {
        public DisplaySource? ActiveDisplay { get; set; }
        public DisplaySource? StandbyDisplay { get; set; }
        public string? OuterEncoderCW { get; set; }
        public string? OuterEncoderCCW { get; set; }
        public string? InnerEncoderCW { get; set; }
        public string? InnerEncoderCCW { get; set; }
        public string? SwapEvent { get; set; }

        /// <summary>
        /// True when this config has at least one display, encoder, or swap binding (not just ModeBindings entry exists).
        /// </summary>
        public bool HasAnyBinding() =>
            ActiveDisplay is not null ||
            StandbyDisplay is not null ||
            !string.IsNullOrEmpty(OuterEncoderCW) ||
            !string.IsNullOrEmpty(OuterEncoderCCW) ||
            !string.IsNullOrEmpty(InnerEncoderCW) ||
            !string.IsNullOrEmpty(InnerEncoderCCW) ||
            !string.IsNullOrEmpty(SwapEvent);
    }

    public sealed class DisplaySource
    {
        public string SourceType { get; set; } = "SimVar";
        public string SourceName { get; set; } = "";
        public string? Units { get; set; }
        public double Multiplier { get; set; } = 1.0;
        public double Offset { get; set; } = 0.0;
        public string? Format { get; set; }

        public DisplaySource() { }

        /// <summary>
        /// The deserializer uses the parameterless constructor. This one sets every field, with
        /// offset and format optional.
        /// </summary>
        public DisplaySource(string sourceType, string sourceName, string? units, double multiplier, double offset = 0.0, string? format = null)
        {
            SourceType = sourceType;
            SourceName = sourceName;
            Units = units;
            Multiplier = multiplier;
            Offset = offset;
            Format = format;
        }
    }

    public sealed class RadioPanelPreset
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// These dictionaries start case-insensitive for presets built in code. Presets read back
        /// by LoadUserPresets get the dictionaries the deserializer creates.
        /// </summary>
        public Dictionary<string, ModeConfiguration> Stack1Modes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ModeConfiguration> Stack2Modes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A single folder under the profiles root, shared by all profiles and independent of any
    /// instance.
    /// </summary>
    private static string PresetsFolder => Path.Combine(StoragePaths.ProfilesRootPath(), "RadioPanelPresets");

    public static void SavePreset(RadioPanelPreset preset)
    {
        try
        {
            Directory.CreateDirectory(PresetsFolder);
            // The same sanitizing is used by DeletePreset, so the two agree on the file. Names
            // that sanitize to the same string overwrite each other; for example, "COM/NAV" saves
            // as "COMNAV.json".
            var fileName = SanitizeFileName(preset.Name) + ".json";
            var path = Path.Combine(PresetsFolder, fileName);
            var json = JsonSerializer.SerializeToUtf8Bytes(preset, Json);
            File.WriteAllBytes(path, json);
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(LogitechRadioPanelBindingsStore), $"[LogitechRadioPanelBindingsStore] Failed to save preset: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Files that cannot be read or parsed, and presets without a name, are skipped one by one. Any
    /// error at folder level returns whatever was collected up to that point.
    /// </summary>
    public static List<RadioPanelPreset> LoadUserPresets()
    {
        var presets = new List<RadioPanelPreset>();
        try
        {
            if (!Directory.Exists(PresetsFolder)) return presets;
            foreach (var file in Directory.GetFiles(PresetsFolder, "*.json"))
            {
                try
                {
                    var json = File.ReadAllBytes(file);
                    var preset = JsonSerializer.Deserialize<RadioPanelPreset>(json, Json);
                    if (preset is not null && !string.IsNullOrEmpty(preset.Name))
                        presets.Add(preset);
                }
                catch { }
            }
        }
        catch { }
        return presets;
    }

    /// <summary>
    /// Unlike SavePreset, a failure here is only logged and not rethrown.
    /// </summary>
    public static void DeletePreset(string presetName)
    {
        try
        {
            var fileName = SanitizeFileName(presetName) + ".json";
            var path = Path.Combine(PresetsFolder, fileName);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(LogitechRadioPanelBindingsStore), $"[LogitechRadioPanelBindingsStore] Failed to delete preset: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the merged, inherited configs rather than only the profile's own. A mode name
    /// containing '|' splits into more than two parts and is skipped, and stacks other than 1 and 2
    /// are dropped.
    /// </summary>
    public RadioPanelPreset CreatePresetFromDevice(Guid profileId, string deviceId, string presetName, string description)
    {
        var preset = new RadioPanelPreset { Name = presetName, Description = description };
        var allModes = GetAllModeConfigs(profileId, deviceId);
        foreach (var kvp in allModes)
        {
            var parts = kvp.Key.Split('|');
            if (parts.Length != 2) continue;
            var stackInfo = parts[0];
            var mode = parts[1];
            if (stackInfo.Equals("Stack1", StringComparison.OrdinalIgnoreCase)) preset.Stack1Modes[mode] = kvp.Value;
            else if (stackInfo.Equals("Stack2", StringComparison.OrdinalIgnoreCase)) preset.Stack2Modes[mode] = kvp.Value;
        }
        return preset;
    }

    /// <summary>
    /// Creates the folder first so the window can open even before any preset exists; launch errors
    /// are ignored.
    /// </summary>
    public static void OpenPresetsFolder()
    {
        try
        {
            Directory.CreateDirectory(PresetsFolder);
            System.Diagnostics.Process.Start("explorer.exe", PresetsFolder);
        }
        catch { }
    }

    /// <summary>
    /// Removes characters that are invalid in file names. A name that comes out blank or
    /// whitespace-only becomes "preset", so an empty name maps to "preset.json".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(name.Where(c => !invalid.Contains(c)).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "preset" : sanitized;
    }
}
