using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Services;

namespace HangarControl.Services.LogitechMultiPanel;

/// <summary>
/// Handles persistence of all Logitech MultiPanel bindings
/// Stores: enabled/disabled devices, mode configurations, and button bindings
/// </summary>
public sealed class LogitechMultiPanelBindingsStore
{
    /// <summary>
    /// Property names are written in camelCase and matched case-sensitively on read, so changing
    /// the naming policy would leave values in existing files unread.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string ProfileDir(Guid profileId) => StoragePaths.GetProfileFolder(profileId);
    /// <summary>
    /// All devices of a profile share this one file, and every setter reloads it and rewrites it
    /// whole.
    /// </summary>
    private static string FilePath(Guid profileId) => Path.Combine(ProfileDir(profileId), "logitech_multi_panel.json");

    /// <summary>
    /// Load bindings for a specific profile
    /// </summary>
    public State Load(Guid profileId)
    {
        try
        {
            var p = FilePath(profileId);
            if (!File.Exists(p))
                return CreateDefaultState();
            var bytes = File.ReadAllBytes(p);
            // The serializer fills the properties through their setters, so dictionaries read from
            // the file use its default case-sensitive key comparison, not the OrdinalIgnoreCase
            // comparers that CreateDefaultState and the mutators set up.
            var state = JsonSerializer.Deserialize<State>(bytes, Json);

            if (state != null)
            {
                // Migrate old path-based IDs and remove duplicates
                if (MigrateOldDeviceIds(state))
                {
                    // Loading can write: when migration changed anything, the rewritten state is
                    // saved at once. If that save fails, the migrated state is still returned.
                    try { Save(profileId, state); } catch { }
                }
            }

            return state ?? CreateDefaultState();
        }
        catch (Exception ex)
        {
            // Any exception yields an empty default state instead of propagating. An unparsable
            // file is set aside and replaced by the next save; after a read error the state is
            // marked so Save will not write it over the existing file.
            if (ex is JsonException)
            {
                try { File.Copy(FilePath(profileId), FilePath(profileId) + ".corrupt.bak", true); } catch { }
                return CreateDefaultState();
            }
            var failed = CreateDefaultState();
            failed.ReadFailed = true;
            return failed;
        }
    }

    /// <summary>
    /// Migrate old device_path-based IDs to the new "logitech:multipanel:0" format
    /// </summary>
    private static bool MigrateOldDeviceIds(State state)
    {
        bool modified = false;

        // Migrate EnabledDevices
        for (int i = 0; i < state.EnabledDevices.Count; i++)
        {
            var oldId = state.EnabledDevices[i];
            if (IsOldPathBasedId(oldId))
            {
                // Every old ID becomes index 0, so several old devices collapse into one entry.
                state.EnabledDevices[i] = "logitech:multipanel:0";
                modified = true;
                HangarControl.Diagnostics.Services.HcLog.Trace("Logitechmultipanelbindingsstore", $"[LMP-Migration] EnabledDevices: '{oldId}' -> 'logitech:multipanel:0'");
            }
        }

        // Remove duplicates after migration
        if (modified)
        {
            // Distinct keeps the first occurrence of each ID in the original order. It runs only
            // when an enabled ID was rewritten.
            var unique = state.EnabledDevices.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            state.EnabledDevices.Clear();
            state.EnabledDevices.AddRange(unique);
        }

        // Migrate ModeBindings keys and store in new dictionary
        var keysToMigrate = state.ModeBindings.Keys
            .Where(k => IsOldPathBasedId(k.Split('|').FirstOrDefault() ?? ""))
            .ToList();

        // The keys were copied to a list first because the dictionary is modified inside this
        // loop.
        foreach (var oldKey in keysToMigrate)
        {
            var parts = oldKey.Split('|');
            if (parts.Length >= 1 && IsOldPathBasedId(parts[0]))
            {
                // Replace device portion with the new device ID while keeping mode name
                parts[0] = "logitech:multipanel:0";
                var newKey = string.Join("|", parts);

                // Only migrate if new key doesn't already exist
                if (!state.ModeBindings.ContainsKey(newKey))
                {
                    // An existing new-format entry always wins. When several old keys map to the
                    // same new key, the one reached first in dictionary order is kept and the rest
                    // are dropped.
                    state.ModeBindings[newKey] = state.ModeBindings[oldKey];
                    HangarControl.Diagnostics.Services.HcLog.Trace("Logitechmultipanelbindingsstore", $"[LMP-Migration] ModeBindings: '{oldKey}' -> '{newKey}'");
                }

                // Remove old key regardless
                state.ModeBindings.Remove(oldKey);
                // This is set even when the old entry was dropped, so the file is rewritten
                // without it.
                modified = true;
            }
        }

        // Migrate ButtonBindings keys the same way
        foreach (var oldKey in state.ButtonBindings.Keys.Where(k => IsOldPathBasedId(k.Split('|')[0])).ToList())
        {
            var parts = oldKey.Split('|');
            parts[0] = "logitech:multipanel:0";
            var newKey = string.Join("|", parts);
            if (!state.ButtonBindings.ContainsKey(newKey))
                state.ButtonBindings[newKey] = state.ButtonBindings[oldKey];
            state.ButtonBindings.Remove(oldKey);
            modified = true;
        }

        return modified;
    }

    /// <summary>
    /// Check if a device ID is an old path-based ID
    /// </summary>
    private static bool IsOldPathBasedId(string deviceId)
    {
        // Match old multipanel IDs that are NOT the new simple "logitech:multipanel:0" format
        // Old format carried a device path instead of a number after the prefix
        if (!deviceId.StartsWith("logitech:multipanel:", StringComparison.OrdinalIgnoreCase))
            return false;

        // Only a suffix that parses as an int is the new form, so ":0" and ":12" are new, while a
        // path or an empty suffix is old. int.TryParse also accepts surrounding whitespace and a
        // sign, so ": 3" and ":-1" count as new.
        var suffix = deviceId.Substring("logitech:multipanel:".Length);
        return !int.TryParse(suffix, out _);
    }

    private static State CreateDefaultState()
    {
        return new State(
            enabledDevices: new List<string>(),
            modeBindings: new Dictionary<string, ModeConfiguration>(StringComparer.OrdinalIgnoreCase),
            buttonBindings: new Dictionary<string, ButtonBinding>(StringComparer.OrdinalIgnoreCase),
            lastPresetPerDevice: null);
    }

    /// <summary>
    /// Save bindings
    /// </summary>
    public void Save(Guid profileId, State state)
    {
        try
        {
            if (state.ReadFailed)
                throw new IOException("The existing bindings file could not be read, so it was left unchanged.");
            Directory.CreateDirectory(ProfileDir(profileId));
            var p = FilePath(profileId);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
            File.WriteAllBytes(p, bytes);
        }
        catch (Exception ex)
        {
            HangarControl.Diagnostics.Services.HcLog.Trace("Logitechmultipanelbindingsstore", $"[LogitechMultiPanelBindingsStore] Failed to save state: {ex.Message}");
            // The exception is rethrown so callers see the failure. When the caller is Load's
            // migration save, Load turns it into a default state.
            throw;
        }
    }

    /// <summary>
    /// Get mode configuration for a specific device and mode
    /// </summary>
    public ModeConfiguration GetModeConfig(Guid profileId, string deviceId, string mode)
    {
        var key = MakeModeKey(deviceId, mode);

        ModeConfiguration? incomplete = null;
        // The first profile in Chain order whose config has a binding wins. A config without
        // bindings is used only when it belongs to profileId itself and no profile in the chain
        // has a bound one. For example, a child config that only sets BottomRowDashes loses to a
        // parent config that sets TopRowDisplay.
        foreach (var pid in PanelInheritance.Chain(profileId))
        {
            if (!Load(pid).ModeBindings.TryGetValue(key, out var cfg) || cfg == null) continue;
            if (cfg.HasAnyBinding()) return cfg;           // 완전한 모드 — 이 프로파일이 상속
            if (pid == profileId) incomplete = cfg;        // 부분 설정은 자기 것만 참조
        }
        return incomplete ?? new ModeConfiguration();
    }

    /// <summary>
    /// Set mode configuration
    /// </summary>
    public void SetModeConfig(Guid profileId, string deviceId, string mode, ModeConfiguration config)
    {
        var state = Load(profileId);
        var key = MakeModeKey(deviceId, mode);
        // This writes only the profile's own file, so the value overrides anything inherited for
        // this key.
        state.ModeBindings[key] = config;
        Save(profileId, state);
    }

    /// <summary>
    /// Get button binding for a specific device and button name
    /// </summary>
    public ButtonBinding? GetButtonBinding(Guid profileId, string deviceId, string buttonName)
    {
        // The first profile in Chain order that has the key wins, even when its stored binding is
        // null.
        var key = MakeButtonKey(deviceId, buttonName);
        // 자기 것 → 상속 체인(정: 가장 가까운 프로파일이 우선)
        foreach (var pid in PanelInheritance.Chain(profileId))
            if (Load(pid).ButtonBindings.TryGetValue(key, out var hit)) return hit;
        return null;
    }

    /// <summary>
    /// Set button binding
    /// </summary>
    public void SetButtonBinding(Guid profileId, string deviceId, string buttonName, ButtonBinding binding)
    {
        var state = Load(profileId);
        var key = MakeButtonKey(deviceId, buttonName);
        state.ButtonBindings[key] = binding;
        Save(profileId, state);
    }

    /// <summary>
    /// Remove button binding
    /// </summary>
    public void RemoveButtonBinding(Guid profileId, string deviceId, string buttonName)
    {
        var state = Load(profileId);
        var key = MakeButtonKey(deviceId, buttonName);
        // Only the profile's own entry is removed, so an ancestor's binding for the same key shows
        // through GetButtonBinding again.
        state.ButtonBindings.Remove(key);
        Save(profileId, state);
    }

    /// <summary>
    /// Clear all mode configs for a device (used when clearing all mode bindings)
    /// </summary>
    public void ClearAllModeConfigs(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        // The separator is part of the prefix, so clearing "logitech:multipanel:1" leaves keys of
        // "logitech:multipanel:10" alone. Ancestors' entries stay in their own files.
        var prefix = $"{deviceId}|";
        var keysToRemove = state.ModeBindings.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var key in keysToRemove)
        {
            state.ModeBindings.Remove(key);
        }
        Save(profileId, state);
    }

    /// <summary>
    /// Clear all button bindings for a device
    /// </summary>
    public void ClearAllButtonBindings(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        // The separator in the prefix keeps IDs that merely start with deviceId untouched.
        var prefix = $"{deviceId}|";
        var keysToRemove = state.ButtonBindings.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var key in keysToRemove)
        {
            state.ButtonBindings.Remove(key);
        }
        Save(profileId, state);
    }

    /// <summary>
    /// Save the last used preset for a device
    /// </summary>
    public void SetLastPreset(Guid profileId, string deviceId, string presetName)
    {
        var state = Load(profileId);
        // This is needed because the file may hold an explicit null for this property, which the
        // serializer keeps.
        state.LastPresetPerDevice ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        state.LastPresetPerDevice[deviceId] = presetName;
        Save(profileId, state);
    }

    /// <summary>
    /// Get the last used preset for a device
    /// </summary>
    public string? GetLastPreset(Guid profileId, string deviceId)
    {
        // The last preset is read from this profile only, with no inheritance.
        var state = Load(profileId);
        if (state.LastPresetPerDevice != null && state.LastPresetPerDevice.TryGetValue(deviceId, out var preset))
        {
            return preset;
        }
        return null;
    }

    /// <summary>
    /// Enable/disable a device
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
        // Re-enabling clears any inherited-disable override
        if (state.DisabledDevices != null && state.DisabledDevices.RemoveAll(id => string.Equals(id, deviceId, StringComparison.OrdinalIgnoreCase)) > 0)
        {
            // An empty list would still be written, but null keeps the property out of the file.
            if (state.DisabledDevices.Count == 0) state.DisabledDevices = null;
            changed = true;
        }
        // Nothing is written when the device was already enabled and had no override.
        if (changed) Save(profileId, state);
    }

    public void DisableDevice(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        // The own enabled entry always goes. Whether an override is also needed depends only on
        // ancestors.
        state.EnabledDevices.RemoveAll(id => string.Equals(id, deviceId, StringComparison.OrdinalIgnoreCase));
        // Only override when an ancestor would otherwise enable it; a device
        // this profile never enabled needs no override (avoids stray persisted entries).
        if (PanelInheritance.AncestorEnables(profileId, deviceId, OwnEnableLists))
        {
            state.DisabledDevices ??= new();
            if (!state.DisabledDevices.Contains(deviceId, StringComparer.OrdinalIgnoreCase))
                state.DisabledDevices.Add(deviceId);
        }
        // This always saves, even when nothing changed.
        Save(profileId, state);
    }

    private (IEnumerable<string> enabled, IEnumerable<string>? disabled) OwnEnableLists(Guid profileId)
    {
        // Each call reloads the profile's file and returns that copy's live lists.
        var s = Load(profileId);
        return (s.EnabledDevices, s.DisabledDevices);
    }

    public bool IsDeviceEnabled(Guid profileId, string deviceId)
        => PanelInheritance.IsEnabled(profileId, deviceId, OwnEnableLists);

    /// <summary>
    /// Get all mode configurations for a device
    /// </summary>
    public Dictionary<string, ModeConfiguration> GetAllModeConfigs(Guid profileId, string deviceId)
    {
        // Mode configs are judged by the same HasAnyBinding test GetModeConfig uses. Button
        // bindings below get no such test.
        return PanelInheritance.MergeNearestFirst(profileId,
            id => GetOwnModeConfigs(id, deviceId),
            c => c != null && c.HasAnyBinding());
    }

    // One profile's OWN mode configs for the device (no inheritance).
    private Dictionary<string, ModeConfiguration> GetOwnModeConfigs(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        var prefix = $"{deviceId}|";
        var result = new Dictionary<string, ModeConfiguration>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in state.ModeBindings)
        {
            if (kvp.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // The result is case-insensitive, so stored keys that differ only in case collapse
                // to one mode, and the later one in dictionary order wins.
                var modeName = kvp.Key.Substring(prefix.Length);
                result[modeName] = kvp.Value;
            }
        }
        return result;
    }

    /// <summary>
    /// Get all button bindings for a device
    /// </summary>
    public Dictionary<string, ButtonBinding> GetAllButtonBindings(Guid profileId, string deviceId)
    {
        return PanelInheritance.MergeNearestFirst(profileId,
            id => GetOwnButtonBindings(id, deviceId));
    }

    // One profile's OWN bindings for the device (no inheritance).
    private Dictionary<string, ButtonBinding> GetOwnButtonBindings(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        var prefix = $"{deviceId}|";
        var result = new Dictionary<string, ButtonBinding>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in state.ButtonBindings)
        {
            if (kvp.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                var buttonName = kvp.Key.Substring(prefix.Length);
                result[buttonName] = kvp.Value;
            }
        }
        return result;
    }

    /// <summary>
    /// Make unique key for mode configuration
    /// </summary>
    private static string MakeModeKey(string deviceId, string mode)
    {
        // The '|' separator is what the migration and the prefix scans rely on.
        return $"{deviceId}|{mode}";
    }

    /// <summary>
    /// Make unique key for button binding
    /// </summary>
    private static string MakeButtonKey(string deviceId, string buttonName)
    {
        return $"{deviceId}|{buttonName}";
    }

    // ===== PRESET MANAGEMENT =====

    private static string PresetsFolder => Path.Combine(StoragePaths.ProfilesRootPath(), "MultiPanelPresets");

    /// <summary>
    /// Save a preset to file
    /// </summary>
    public static void SavePreset(MultiPanelPreset preset)
    {
        try
        {
            Directory.CreateDirectory(PresetsFolder);
            // Names that differ only in characters invalid for file names share a file and
            // overwrite each other. On Windows, "A:B" and "AB" both become "AB.json".
            var filename = SanitizeFileName(preset.Name) + ".json";
            var presetPath = Path.Combine(PresetsFolder, filename);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(preset, Json);
            File.WriteAllBytes(presetPath, bytes);
        }
        catch (Exception ex)
        {
            HangarControl.Diagnostics.Services.HcLog.Trace("Logitechmultipanelbindingsstore", $"[LogitechMultiPanelBindingsStore] Failed to save preset: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Load all user presets from disk
    /// </summary>
    public static List<MultiPanelPreset> LoadUserPresets()
    {
        var presets = new List<MultiPanelPreset>();
        try
        {
            if (!Directory.Exists(PresetsFolder))
                return presets;

            var files = Directory.GetFiles(PresetsFolder, "*.json");
            foreach (var file in files)
            {
                try
                {
                    var bytes = File.ReadAllBytes(file);
                    var preset = JsonSerializer.Deserialize<MultiPanelPreset>(bytes, Json);
                    // The returned Name comes from the file's contents, not from its file name.
                    // Files with an empty Name are skipped.
                    if (preset != null && !string.IsNullOrEmpty(preset.Name))
                    {
                        presets.Add(preset);
                    }
                }
                catch
                {
                    // Skip invalid preset files
                }
            }
        }
        catch
        {
            // Return what we have
        }
        return presets;
    }

    /// <summary>
    /// Delete a preset by name
    /// </summary>
    public static void DeletePreset(string presetName)
    {
        try
        {
            // The file is located from the sanitized name, so a preset whose file name differs
            // from its stored Name is not reached. A missing file is a no-op, and errors are
            // logged rather than rethrown, unlike SavePreset.
            var filename = SanitizeFileName(presetName) + ".json";
            var presetPath = Path.Combine(PresetsFolder, filename);
            if (File.Exists(presetPath))
                File.Delete(presetPath);
        }
        catch (Exception ex)
        {
            HangarControl.Diagnostics.Services.HcLog.Trace("Logitechmultipanelbindingsstore", $"[LogitechMultiPanelBindingsStore] Failed to delete preset: {ex.Message}");
        }
    }

    /// <summary>
    /// Create a preset from current device bindings
    /// </summary>
    public MultiPanelPreset CreatePresetFromDevice(Guid profileId, string deviceId, string presetName, string description)
    {
        var preset = new MultiPanelPreset
        {
            Name = presetName,
            Description = description
        };

        // Copy all mode configurations (APP modes)
        var modeBindings = GetAllModeConfigs(profileId, deviceId);
        // This uses the merged views, so the preset includes values inherited from ancestor
        // profiles.
        foreach (var kvp in modeBindings)
        {
            preset.Modes[kvp.Key] = kvp.Value;
        }

        // Copy all button bindings
        var buttonBindings = GetAllButtonBindings(profileId, deviceId);
        foreach (var kvp in buttonBindings)
        {
            preset.Buttons[kvp.Key] = kvp.Value;
        }

        return preset;
    }

    /// <summary>
    /// Open the presets folder in Windows Explorer
    /// </summary>
    public static void OpenPresetsFolder()
    {
        try
        {
            // The folder is created first so Explorer is never given a missing path.
            Directory.CreateDirectory(PresetsFolder);
            System.Diagnostics.Process.Start("explorer.exe", PresetsFolder);
        }
        catch
        {
            // Ignore if folder doesn't exist or can't be opened
        }
    }

    /// <summary>
    /// Sanitize filename for filesystem
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(name.Where(c => !invalid.Contains(c)).ToArray());
        // A name that is empty, whitespace, or made only of invalid characters becomes "preset".
        return string.IsNullOrWhiteSpace(sanitized) ? "preset" : sanitized;
    }

    // Data structures
    public sealed class State
    {
        public List<string>                                       EnabledDevices    { get; set; }
        public Dictionary<string, ModeConfiguration>              ModeBindings      { get; set; }
        public Dictionary<string, ButtonBinding>                  ButtonBindings    { get; set; }
        public Dictionary<string, string>?                        LastPresetPerDevice { get; set; }
        // Per-device explicit DISABLE overrides. WhenWritingNull keeps files written
        // before this existed (and the inherit-all default) byte-identical, so the
        // known-good enabled list/mode/preset semantics are untouched.
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public List<string>?                                      DisabledDevices   { get; set; }

        // Set when Load could not read the file; such a state is never written back.
        [System.Text.Json.Serialization.JsonIgnore]
        internal bool ReadFailed { get; set; }

        // Parameterless constructor for JSON deserialization (CRITICAL for persistence)
        public State() : this(new List<string>(), new Dictionary<string, ModeConfiguration>(), new Dictionary<string, ButtonBinding>(), new Dictionary<string, string>())
        {
        }

        // Main constructor for explicit initialization
        public State(List<string> enabledDevices, Dictionary<string, ModeConfiguration> modeBindings,
                     Dictionary<string, ButtonBinding> buttonBindings, Dictionary<string, string>? lastPresetPerDevice = null)
        {
            EnabledDevices = enabledDevices;
            ModeBindings = modeBindings;
            ButtonBindings = buttonBindings;
            // A null argument becomes an empty case-insensitive dictionary. After construction
            // only a JSON null can leave this property null.
            LastPresetPerDevice = lastPresetPerDevice ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    // Encoder actions - mirrors BackPanel EncoderAction exactly (incl. LVar + direct full-binding storage).
    public sealed class EncoderAction
    {
        /// <summary>
        /// These numbers match the switches in HasBinding and GetDisplayString below.
        /// </summary>
        public int    ActionType       { get; set; } = 1; // EncoderActionType.SimConnect (0=Keyboard,1=SimConnect,2=LVar,3=XPlane,4=XPlaneDataRef)
        public string? SimConnectEvent { get; set; }
        public string? SimConnectData  { get; set; }
        public string? KeyboardChord   { get; set; }
        public string? XPlaneCommand   { get; set; }   // XPlane command path (e.g., "sim/flight_controls/flaps_up")
        public string? XPlaneDataRef   { get; set; }   // XPlane dataref path for set operation
        public string? XPlaneDataRefValue { get; set; } // Value to set on dataref
        public string? LVarName        { get; set; }
        public string? LVarValue       { get; set; }
        public HangarControl.Services.ControlBindings.ButtonBindingStore.ButtonBinding? Full { get; set; }

        public static EncoderAction FromSimConnect(string eventName, string? data = null)
            => new() { ActionType = 1, SimConnectEvent = eventName, SimConnectData = data }; // SimConnect

        public static EncoderAction FromKeyboard(string chord)
            => new() { ActionType = 0, KeyboardChord = chord }; // Keyboard

        public bool HasBinding()
        {
            // Any action in Full's Short slot, short sequence or short step counts, regardless of
            // ActionType.
            if (Full?.Short != null || (Full?.ShortSequence?.Count ?? 0) > 0 ||
                (Full?.ShortStep?.Count ?? 0) > 0)
            {
                return true;
            }

            return ActionType switch
            {
                0 => !string.IsNullOrEmpty(KeyboardChord),   // Keyboard
                1 => !string.IsNullOrEmpty(SimConnectEvent), // SimConnect
                2 => !string.IsNullOrEmpty(LVarName),        // LVar
                3 => !string.IsNullOrEmpty(XPlaneCommand),   // XPlane
                4 => !string.IsNullOrEmpty(XPlaneDataRef),   // XPlane DataRef
                _ => false
            };
        }

        public string GetDisplayString()
        {
            // Full is ignored here, so an action bound only through Full displays by its
            // ActionType with an empty name.
            return ActionType switch
            {
                0 => $"⌨️ {KeyboardChord}",          // Keyboard
                1 => $"✈️ {SimConnectEvent}",       // SimConnect
                2 => $"📊 L:{LVarName}",            // LVar
                3 => $"🛫 {XPlaneCommand}",         // XPlane
                4 => $"📈 {XPlaneDataRef}",         // XPlane DataRef
                _ => "(none)"
            };
        }
    }

    // Display sources
    public sealed class DisplaySource
    {
        public string SourceType { get; set; } = "SimVar"; // SimVar, LVar, XPlaneDataRef
        public string SourceName { get; set; } = "";       // Variable name
        public string? Units { get; set; }                 // Display units
        public double Multiplier { get; set; } = 1.0;      // Scaling factor
        public double Offset { get; set; } = 0;            // Offset

        public DisplaySource() { }

        public DisplaySource(string sourceType, string sourceName, string? units, double multiplier, double offset = 0)
        {
            SourceType = sourceType;
            SourceName = sourceName;
            Units = units;
            Multiplier = multiplier;
            Offset = offset;
        }
    }

    // Button bindings
    public sealed class ButtonBinding
    {
        public int ActionType { get; set; } = 1; // Simconnect=1, KeyboardChord=0, LVar=2, XPlaneCommand=3
        public string? EventName { get; set; }
        public string? KeyboardChord { get; set; }
        public string? XPlaneCommand { get; set; }
        public double LedThreshold { get; set; } = 0.5; // Default threshold
        public DisplaySource? LedSource { get; set; } // Assign variable to control LED brightness
        public ButtonBinding? LongPressAction { get; set; } // For long-press support
        public ButtonBinding? HoldAction { get; set; } // For continuous hold support
        public HangarControl.Services.ControlBindings.ButtonBindingStore.ButtonBinding? Full { get; set; } // canonical Short/Long/Hold/Release/DoubleTap
        /// <summary>
        /// This is true when Full holds any of the five single actions or any listed sequence, step
        /// or toggle list is non-empty.
        /// </summary>
        public bool HasFullAction() => Full != null && (Full is { Short: null, Long: null, Hold: null, Release: null, DoubleTap: null } == false
            || (Full?.ShortSequence?.Count ?? 0) > 0 || (Full?.LongSequence?.Count ?? 0) > 0
            || (Full?.HoldSequence?.Count ?? 0) > 0 || (Full?.ReleaseSequence?.Count ?? 0) > 0
            || (Full?.DoubleTapSequence?.Count ?? 0) > 0
            || (Full?.ShortStep?.Count ?? 0) > 0 || (Full?.LongStep?.Count ?? 0) > 0
            || (Full?.HoldStep?.Count ?? 0) > 0  || (Full?.ReleaseStep?.Count ?? 0) > 0
            || (Full?.DoubleTapStep?.Count ?? 0) > 0 || (Full?.ShortToggleOnSeq?.Count ?? 0) > 0
            || (Full?.ShortToggleOffSeq?.Count ?? 0) > 0);

        public ButtonBinding() { }

        public ButtonBinding(string eventName)
        {
            EventName = eventName;
            ActionType = 1; // SimConnect
        }

        // For compatibility: get the action string based on type
        public string? GetEffectiveAction()
        {
            // LVar (2) and unknown types fall back to EventName.
            return ActionType switch
            {
                0 => KeyboardChord,    // Keyboard
                1 => EventName,        // SimConnect
                3 => XPlaneCommand,    // XPlane
                _ => EventName
            };
        }
    }

    // Switch bindings for 2-position switches
    public sealed class SwitchBinding
    {
        public string? OnEvent { get; set; }
        public string? OffEvent { get; set; }

        public SwitchBinding() { }

        public SwitchBinding(string onEvent, string offEvent)
        {
            OnEvent = onEvent;
            OffEvent = offEvent;
        }
    }

    // Mode configuration
    public sealed class ModeConfiguration
    {
        // Display sources instead of static text
        public DisplaySource? TopRowDisplay { get; set; }
        public DisplaySource? BottomRowDisplay { get; set; }

        // Encoders
        public string? EncoderCW { get; set; }        // CW rotation event (legacy SimConnect)
        public string? EncoderCCW { get; set; }       // CCW rotation event (legacy SimConnect)
        public EncoderAction? EncoderCWAction { get; set; }   // CW rotation with execution type
        public EncoderAction? EncoderCCWAction { get; set; }  // CCW rotation with execution type

        // Display mode
        public bool BottomRowDashes { get; set; } // Bottom row mode toggle

        /// <summary>
        /// BottomRowDashes is not counted. An encoder action counts as soon as it is non-null, even
        /// if its own HasBinding is false.
        /// </summary>
        public bool HasAnyBinding()
        {
            return TopRowDisplay != null ||
                   BottomRowDisplay != null ||
                   !string.IsNullOrEmpty(EncoderCW) ||
                   !string.IsNullOrEmpty(EncoderCCW) ||
                   EncoderCWAction != null ||
                   EncoderCCWAction != null;
        }
    }

    // Preset structure
    public sealed class MultiPanelPreset
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// As with State, these comparers hold only for presets built in code. A deserialized
        /// preset gets the serializer's dictionaries.
        /// </summary>
        public Dictionary<string, ModeConfiguration> Modes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, ButtonBinding> Buttons { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
