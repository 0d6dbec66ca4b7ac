/*
 * Persists per-profile WinWing settings as JSON in a winwing.json file inside the profile folder.
 * Every public getter and setter calls Load, works on the state it returns and then calls Save, so
 * each call is a full read-modify-write of the file and nothing is cached between calls. Load
 * supplies default display bindings when no file exists, adds missing EFIS bindings to older files
 * and returns a fresh state on failure. States from non-JSON read failures are tagged in a weak
 * table, so Save skips them and the stored file survives. Save writes a temporary file first and
 * then swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.WinWing;

public sealed class WinWingBindingsStore
{
    /// <summary>
    /// Case-insensitive property matching lets files with differently cased property names still
    /// load; output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() 
    { 
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Fallback states returned after a failed load; Save never writes these.</summary>
    private static readonly ConditionalWeakTable<WinWingState, object> FailedLoadStates = new();

    /// <summary>Binding source for a WinWing display target (FCU, EFIS, PAP-3).</summary>
    public sealed class DisplayBinding
    {
        public string TargetKey { get; set; } = "";
        /// <summary>
        /// These initializers serve as defaults for properties missing from the JSON, because the
        /// deserializer starts from a new instance.
        /// </summary>
        public string SourceType { get; set; } = "SimVar";
        public string SourceName { get; set; } = "";
        public double Multiplier { get; set; } = 1.0;
        public double Offset { get; set; }
        public double? Threshold { get; set; }
        public string? Units { get; set; }
    }

    /// <summary>
    /// None is the BindingType a new BrightnessBinding starts with.
    /// </summary>
    public enum BrightnessBindingType
    {
        None,
        Button,
        Encoder,
        Axis
    }

    /// <summary>Brightness binding configuration for a WinWing hardware control.</summary>
    public sealed class BrightnessBinding
    {
        public string TargetKey { get; set; } = "";
        public BrightnessBindingType BindingType { get; set; }
        public Guid? ButtonDeviceId { get; set; }
        public int? ButtonIndexUp { get; set; }
        public int? ButtonIndexDown { get; set; }
        public int StepPercent { get; set; } = 10;
        public Guid? EncoderDeviceId { get; set; }
        public int? EncoderIndexCw { get; set; }
        public int? EncoderIndexCcw { get; set; }
        public int EncoderStepPercent { get; set; } = 5;
        public Guid? AxisDeviceId { get; set; }
        public int? AxisIndex { get; set; }
        public bool AxisInvert { get; set; }
    }

    /// <summary>Per-profile WinWing state persisted to JSON.</summary>
    public sealed class WinWingState
    {
        /// <summary>
        /// These initializers create dictionaries with the default case-sensitive comparer, unlike
        /// those built in Load's null guards, the setters and DuplicateToProfile. Key casing
        /// therefore matters for default and deserialized states.
        /// </summary>
        public List<string> EnabledDevices { get; set; } = new();
        public Dictionary<string, DisplayBinding> DisplayBindings { get; set; } = new();
        public Dictionary<string, BrightnessBinding> BrightnessBindings { get; set; } = new();
        public string? EfisDevicePath { get; set; }
        /// <summary>
        /// Brightness values start at 100; SetBrightnessValue keeps the four FCU and EFIS values
        /// within 0 to 100.
        /// </summary>
        public int FcuDisplayBrightness { get; set; } = 100;
        public int FcuButtonBrightness { get; set; } = 100;
        public int EfisDisplayBrightness { get; set; } = 100;
        public int EfisButtonBrightness { get; set; } = 100;
        public int Pap3BrightnessStep { get; set; } = 5;
        public int Pap3BacklightBrightness { get; set; } = 100;
        public int Pap3LcdBrightness { get; set; } = 100;
        public int Pap3LedBrightness { get; set; } = 100;
        public string? AircraftPreset { get; set; }
        public bool ShowLeftEfis { get; set; } = false;
        public bool ShowRightEfis { get; set; } = false;
        public bool EfisLeftBaroBrightnessOverride { get; set; } = false;
        public bool EfisRightBaroBrightnessOverride { get; set; } = false;
        public bool Pap3FoBrightnessOverride { get; set; } = false;
    }

    public WinWingState Load(Guid profileId)
    {
        var filePath = GetFilePath(profileId);
        // Only a missing file yields the six default bindings. They are not written here; they
        // reach disk only on a later Save.
        if (!File.Exists(filePath))
        {
            HcLog.Trace(nameof(WinWingBindingsStore),
                $"[WinWingBindingsStore] No config file for profile {profileId}, creating defaults");
            return new WinWingState
            {
                DisplayBindings =
                {
                    ["display:spd"] = new DisplayBinding
                        { TargetKey = "display:spd", SourceType = "SimVar", SourceName = "AUTOPILOT AIRSPEED HOLD VAR", Units = "knots", Multiplier = 1.0, Offset = 0.0 },
                    ["display:hdg"] = new DisplayBinding
                        { TargetKey = "display:hdg", SourceType = "SimVar", SourceName = "AUTOPILOT HEADING LOCK DIR", Units = "degrees", Multiplier = 1.0, Offset = 0.0 },
                    ["display:alt"] = new DisplayBinding
                        { TargetKey = "display:alt", SourceType = "SimVar", SourceName = "AUTOPILOT ALTITUDE LOCK VAR", Units = "feet", Multiplier = 1.0, Offset = 0.0 },
                    ["display:vs"] = new DisplayBinding
                        { TargetKey = "display:vs", SourceType = "SimVar", SourceName = "AUTOPILOT VERTICAL HOLD VAR", Units = "feet per minute", Multiplier = 1.0, Offset = 0.0 },
                    ["efis:left"] = new DisplayBinding
                        { TargetKey = "efis:left", SourceType = "SimVar", SourceName = "KOHLSMAN SETTING HG", Units = "inches of mercury", Multiplier = 33.8639, Offset = 0.0 },
                    ["efis:right"] = new DisplayBinding
                        { TargetKey = "efis:right", SourceType = "SimVar", SourceName = "KOHLSMAN SETTING HG", Units = "inches of mercury", Multiplier = 100.0, Offset = 0.0 }
                }
            };
        }

        try
        {
            var json = File.ReadAllText(filePath);
            // A JSON literal null deserializes to null, which is replaced by an empty state.
            var state = JsonSerializer.Deserialize<WinWingState>(json, JsonOptions) ?? new WinWingState();

            // Ensure dictionaries are never null
            state.DisplayBindings ??= new Dictionary<string, DisplayBinding>(StringComparer.OrdinalIgnoreCase);
            // A null stored in the file overwrites the initializer, so the dictionary must be
            // replaced after deserializing.
            state.BrightnessBindings ??= new Dictionary<string, BrightnessBinding>(StringComparer.OrdinalIgnoreCase);

            // Backfill EFIS L/R bindings for profiles saved before they existed.
            if (!state.DisplayBindings.ContainsKey("efis:left"))
                state.DisplayBindings["efis:left"] = new DisplayBinding
                    { TargetKey = "efis:left", SourceType = "SimVar", SourceName = "KOHLSMAN SETTING HG", Units = "inches of mercury", Multiplier = 33.8639, Offset = 0.0 };
            // Each side is checked on its own, so a file that holds only one EFIS binding gets
            // just the other one added. Added entries are saved only by a later Save.
            if (!state.DisplayBindings.ContainsKey("efis:right"))
                state.DisplayBindings["efis:right"] = new DisplayBinding
                    { TargetKey = "efis:right", SourceType = "SimVar", SourceName = "KOHLSMAN SETTING HG", Units = "inches of mercury", Multiplier = 100.0, Offset = 0.0 };

            HcLog.Trace(nameof(WinWingBindingsStore),
                $"[WinWingBindingsStore] Loaded {state.EnabledDevices.Count} enabled device(s)");
            return state;
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(WinWingBindingsStore),
                $"[WinWingBindingsStore] Error loading: {ex.Message}");
            // An unparsable file is set aside and replaced by the next save. After a read error
            // the fallback state has no display bindings, and Save refuses to write it, so the
            // stored file is kept.
            if (ex is JsonException)
            {
                // The copy overwrites any earlier backup, and a failed copy is ignored. The
                // returned state is not tagged, so the next Save replaces the unparsable file.
                try { File.Copy(filePath, filePath + ".corrupt.bak", true); } catch { }
                return new WinWingState();
            }
            // Any other exception, such as an I/O error, returns a tagged empty state, so the file
            // on disk is not overwritten by it.
            var fallback = new WinWingState();
            // The weak table keys by reference and does not keep the state alive, so tagged states
            // need no cleanup.
            FailedLoadStates.Add(fallback, new object());
            return fallback;
        }
    }

    public void Save(Guid profileId, WinWingState state)
    {
        // The match is by object identity. A new object with the same contents, such as the one
        // DuplicateToProfile builds, is still written.
        if (FailedLoadStates.TryGetValue(state, out _))
        {
            HcLog.Trace(nameof(WinWingBindingsStore),
                $"[WinWingBindingsStore] Not saving profile {profileId}: config could not be loaded");
            return;
        }

        var filePath = GetFilePath(profileId);
        // The null-forgiving operator relies on GetFilePath always returning a file inside a
        // folder.
        var dir = Path.GetDirectoryName(filePath)!;
        // CreateDirectory does nothing if the folder exists, which lets the first save for a
        // profile create it. A failure here is outside the try, so it reaches the caller.
        Directory.CreateDirectory(dir);

        try
        {
            var json = JsonSerializer.Serialize(state, JsonOptions);
            SafeWriteAllText(filePath, json);

            HcLog.Trace(nameof(WinWingBindingsStore),
                $"[WinWingBindingsStore] Saved {state.EnabledDevices.Count} enabled device(s)");
        }
        catch (Exception ex)
        {
            // Serialization and write errors are only logged; the caller gets no signal that the
            // file was not updated.
            HcLog.Trace(nameof(WinWingBindingsStore),
                $"[WinWingBindingsStore] Error saving: {ex.Message}");
        }
    }

    private static string GetFilePath(Guid profileId)
    {
        return Path.Combine(StoragePaths.GetProfileFolder(profileId), "winwing.json");
    }

    private static void SafeWriteAllText(string path, string contents)
    {
        // The temp file sits beside the target, so Replace and Move work within the same folder; a
        // leftover temp file from an earlier run is overwritten.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, contents);

        // Atomic-ish replace on Windows.
        // Important: File.Replace throws if the destination doesn't exist.
        try
        {
            // A null backup path means no backup copy is kept; on success the temp file no longer
            // exists.
            File.Replace(tmp, path, null);
        }
        catch (FileNotFoundException)
        {
            // This is the first save for a profile: no target exists yet, so the temp file is
            // renamed into place.
            File.Move(tmp, path);
        }
    }

    public DisplayBinding? GetDisplayBinding(Guid profileId, string targetKey)
    {
        var state = Load(profileId);
        // Comparing with true turns both a missing dictionary and a missing key into null; the
        // lookup uses whatever comparer the loaded dictionary carries.
        return state.DisplayBindings?.TryGetValue(targetKey, out var binding) == true ? binding : null;
    }

    public void SetDisplayBinding(Guid profileId, DisplayBinding binding)
    {
        // Validated before loading, so a bad binding causes no file access.
        if (string.IsNullOrWhiteSpace(binding.TargetKey))
            throw new ArgumentException("binding.TargetKey is required");

        var state = Load(profileId);
        // Load already ensures a dictionary exists, so this only acts if that ever changes.
        state.DisplayBindings ??= new Dictionary<string, DisplayBinding>(StringComparer.OrdinalIgnoreCase);
        // Indexer assignment replaces any existing binding for the same key instead of throwing.
        state.DisplayBindings[binding.TargetKey] = binding;
        // If Load hit a read error, this Save is skipped and the change is lost; only the log
        // records it.
        Save(profileId, state);
    }

    public void SetEfisDevicePath(Guid profileId, string devicePath)
    {
        var state = Load(profileId);
        // Save runs even when the path is unchanged.
        state.EfisDevicePath = devicePath;
        Save(profileId, state);
    }

    public BrightnessBinding? GetBrightnessBinding(Guid profileId, string targetKey)
    {
        var state = Load(profileId);
        return state.BrightnessBindings?.TryGetValue(targetKey, out var binding) == true ? binding : null;
    }

    public void SetBrightnessBinding(Guid profileId, BrightnessBinding binding)
    {
        if (string.IsNullOrWhiteSpace(binding.TargetKey))
            throw new ArgumentException("binding.TargetKey is required");

        var state = Load(profileId);
        state.BrightnessBindings ??= new Dictionary<string, BrightnessBinding>(StringComparer.OrdinalIgnoreCase);
        state.BrightnessBindings[binding.TargetKey] = binding;
        Save(profileId, state);
    }

    public void ClearBrightnessBinding(Guid profileId, string targetKey)
    {
        var state = Load(profileId);
        // Saves only when an entry was actually removed, so clearing an unknown key leaves the
        // file untouched.
        if (state.BrightnessBindings?.Remove(targetKey) == true)
        {
            Save(profileId, state);
        }
    }

    public void SetBrightnessValue(Guid profileId, string targetKey, int value)
    {
        var state = Load(profileId);
        // Clamped before use: 150 becomes 100 and -5 becomes 0.
        value = Math.Clamp(value, 0, 100);

        // Lowercasing lets "FCU:Display" match. Any other key changes no field, but Save still
        // runs and writes the loaded state, including any backfilled bindings.
        switch (targetKey.ToLowerInvariant())
        {
            case "fcu:display":
                state.FcuDisplayBrightness = value;
                break;
            case "fcu:buttons":
                state.FcuButtonBrightness = value;
                break;
            case "efis:display":
                state.EfisDisplayBrightness = value;
                break;
            case "efis:buttons":
                state.EfisButtonBrightness = value;
                break;
        }

        Save(profileId, state);
    }

    public void EnableDevice(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        // The duplicate check ignores case, so enabling "fcu" while "FCU" is listed does nothing
        // and skips the save.
        if (!state.EnabledDevices.Contains(deviceId, StringComparer.OrdinalIgnoreCase))
        {
            state.EnabledDevices.Add(deviceId);
            Save(profileId, state);
            HcLog.Trace(nameof(WinWingBindingsStore),
                $"[WinWingBindingsStore] Enabled device {deviceId} for profile {profileId}");
        }
    }

    public void DisableDevice(Guid profileId, string deviceId)
    {
        var state = Load(profileId);
        // The stored spelling is looked up first because List.Remove compares case-sensitively;
        // only the first match is removed.
        var found = state.EnabledDevices.FirstOrDefault(d =>
            string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase));

        if (found != null)
        {
            state.EnabledDevices.Remove(found);
            Save(profileId, state);
            HcLog.Trace(nameof(WinWingBindingsStore),
                $"[WinWingBindingsStore] Disabled device {deviceId} for profile {profileId}");
        }
    }

    public void DuplicateToProfile(Guid sourceProfileId, Guid targetProfileId)
    {
        // Loading applies defaults and backfills, so a source with no file gives the copy the
        // default display bindings.
        var state = Load(sourceProfileId);

        // Bindings are rebuilt field by field, so a property added to either binding class must
        // also be added here or copies will drop it.
        var newState = new WinWingState
        {
            EnabledDevices = new List<string>(state.EnabledDevices),
            DisplayBindings = state.DisplayBindings.ToDictionary(
                kvp => kvp.Key,
                kvp => new DisplayBinding
                {
                    TargetKey = kvp.Value.TargetKey,
                    SourceType = kvp.Value.SourceType,
                    SourceName = kvp.Value.SourceName,
                    Units = kvp.Value.Units,
                    Multiplier = kvp.Value.Multiplier,
                    Offset = kvp.Value.Offset,
                    Threshold = kvp.Value.Threshold
                }, StringComparer.OrdinalIgnoreCase),
            BrightnessBindings = state.BrightnessBindings?.ToDictionary(
                kvp => kvp.Key,
                kvp => new BrightnessBinding
                {
                    TargetKey = kvp.Value.TargetKey,
                    BindingType = kvp.Value.BindingType,
                    ButtonDeviceId = kvp.Value.ButtonDeviceId,
                    ButtonIndexUp = kvp.Value.ButtonIndexUp,
                    ButtonIndexDown = kvp.Value.ButtonIndexDown,
                    StepPercent = kvp.Value.StepPercent,
                    EncoderDeviceId = kvp.Value.EncoderDeviceId,
                    EncoderIndexCw = kvp.Value.EncoderIndexCw,
                    EncoderIndexCcw = kvp.Value.EncoderIndexCcw,
                    EncoderStepPercent = kvp.Value.EncoderStepPercent,
                    AxisDeviceId = kvp.Value.AxisDeviceId,
                    AxisIndex = kvp.Value.AxisIndex,
                    AxisInvert = kvp.Value.AxisInvert
                }, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, BrightnessBinding>(StringComparer.OrdinalIgnoreCase),
            EfisDevicePath = state.EfisDevicePath,
            FcuDisplayBrightness = state.FcuDisplayBrightness,
            FcuButtonBrightness = state.FcuButtonBrightness,
            EfisDisplayBrightness = state.EfisDisplayBrightness,
            EfisButtonBrightness = state.EfisButtonBrightness,
            Pap3BrightnessStep = state.Pap3BrightnessStep,
            Pap3BacklightBrightness = state.Pap3BacklightBrightness,
            Pap3LcdBrightness = state.Pap3LcdBrightness,
            Pap3LedBrightness = state.Pap3LedBrightness,
            Pap3FoBrightnessOverride = state.Pap3FoBrightnessOverride,
            EfisLeftBaroBrightnessOverride = state.EfisLeftBaroBrightnessOverride,
            EfisRightBaroBrightnessOverride = state.EfisRightBaroBrightnessOverride,
            ShowLeftEfis = state.ShowLeftEfis,
            ShowRightEfis = state.ShowRightEfis,
            AircraftPreset = state.AircraftPreset
        };

        // Overwrites the target profile's file. If the source could not be read, the copy holds
        // empty defaults and is still saved, because the new object is not tagged.
        Save(targetProfileId, newState);
    }
}
