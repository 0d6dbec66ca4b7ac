/*
 * Stores per-profile FCU cube settings as one indented JSON file in the profile folder: display,
 * LED and mode bindings, an enabled flag, an aircraft preset and two brightness levels. Every read
 * goes through LoadState, which falls back to a built-in default state when the file is missing or
 * unusable. Every setter reloads the whole state, changes one part and writes it all back through
 * Save. Nothing is cached between calls, so each Get or Set reads the file again. Setters stop
 * without writing when the file exists but an I/O or access error blocks reading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.WingFlex;

public sealed class WingFlexFcuCubeBindingsStore
{
    /// <summary>
    /// Case-insensitive property matching lets JSON with differently cased property names still
    /// bind, and indented output keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Maps a display target key to a named source value; Multiplier, Offset and Units are only
    /// stored here for the code that consumes the binding.
    /// </summary>
    public sealed class DisplayBinding
    {
        public string TargetKey { get; set; } = "";
        public string SourceType { get; set; } = "SimVar";
        public string SourceName { get; set; } = "";
        public double Multiplier { get; set; } = 1.0;
        public string? Units { get; set; }
        public double Offset { get; set; }
    }

    /// <summary>
    /// Maps an LED target key to a named source; Threshold defaults to 0.5 and Invert to false when
    /// absent from the JSON.
    /// </summary>
    public sealed class LedBinding
    {
        public string TargetKey { get; set; } = "";
        public string SourceType { get; set; } = "SimVar";
        public string SourceName { get; set; } = "";
        public double Threshold { get; set; } = 0.5;
        public string? Units { get; set; }
        public bool Invert { get; set; }
    }

    /// <summary>
    /// Same shape as LedBinding without Invert; the default state defines none, so ModeBindings
    /// starts empty.
    /// </summary>
    public sealed class ModeBinding
    {
        public string TargetKey { get; set; } = "";
        public string SourceType { get; set; } = "SimVar";
        public string SourceName { get; set; } = "";
        public double Threshold { get; set; } = 0.5;
        public string? Units { get; set; }
    }

    /// <summary>
    /// Root of the serialized document; bindings written through the setters are keyed by their own
    /// TargetKey.
    /// </summary>
    public sealed class FcuCubeState
    {
        public bool Enabled { get; set; }
        public string? AircraftPreset { get; set; }
        public Dictionary<string, DisplayBinding> DisplayBindings { get; set; } = new();
        public Dictionary<string, LedBinding> LedBindings { get; set; } = new();
        public Dictionary<string, ModeBinding> ModeBindings { get; set; } = new();
        /// <summary>
        /// SetBrightness keeps both values in 0..100, but values read from the file are not clamped
        /// on load.
        /// </summary>
        public int BackgroundBrightness { get; set; } = 100;
        public int LcdBrightness { get; set; } = 100;
    }

    /// <summary>
    /// Every failure path returns defaults. Set calls leave the file untouched when it exists but
    /// cannot be read.
    /// </summary>
    public FcuCubeState Load(Guid profileId)
    {
        return LoadState(profileId, false)!;
    }

    /// <summary>
    /// The forUpdate flag selects the failure policy. With false, a state is always returned. With
    /// true, I/O and access errors return null so a setter does not replace an existing but
    /// unreadable file with defaults. Malformed JSON still yields defaults in both modes, so a
    /// following setter rewrites that file with defaults plus its one change.
    /// </summary>
    private FcuCubeState? LoadState(Guid profileId, bool forUpdate)
    {
        var filePath = GetFilePath(profileId);
        // A missing file is not created here; defaults reach disk only once a setter or Save runs.
        if (!File.Exists(filePath))
        {
            HcLog.Trace("WingFlexFcuCubeBindingsStore", $"[WingFlexFcuCubeBindingsStore] No config file for profile {profileId}, creating defaults");
            return CreateDefaultState();
        }

        try
        {
            var json = File.ReadAllText(filePath);
            var state = JsonSerializer.Deserialize<FcuCubeState>(json, JsonOptions);
            // A JSON document that is the literal null deserializes to null instead of throwing.
            if (state == null)
                return CreateDefaultState();

            // Ensure dictionaries are not null
            state.DisplayBindings ??= new Dictionary<string, DisplayBinding>(StringComparer.OrdinalIgnoreCase);
            // Only a dictionary that came back null gets the case-insensitive comparer;
            // dictionaries filled from the JSON keep the default comparer from the property
            // initializer.
            state.LedBindings ??= new Dictionary<string, LedBinding>(StringComparer.OrdinalIgnoreCase);
            state.ModeBindings ??= new Dictionary<string, ModeBinding>(StringComparer.OrdinalIgnoreCase);

            HcLog.Trace("WingFlexFcuCubeBindingsStore", $"[WingFlexFcuCubeBindingsStore] Loaded config: {state.DisplayBindings.Count} display, {state.LedBindings.Count} LED bindings");
            return state;
        }
        catch (Exception ex)
        {
            HcLog.Trace("WingFlexFcuCubeBindingsStore", $"[WingFlexFcuCubeBindingsStore] Error loading: {ex.Message}");
            // Only IOException and UnauthorizedAccessException count as unreadable; a
            // JsonException falls through to defaults even when forUpdate is true.
            if (forUpdate && (ex is IOException || ex is UnauthorizedAccessException))
                return null;
            return CreateDefaultState();
        }
    }

    public void Save(Guid profileId, FcuCubeState state)
    {
        var filePath = GetFilePath(profileId);
        // Directory creation sits outside the try, so a failure here reaches the caller, while
        // serialize and write failures below are only logged.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

        try
        {
            var json = JsonSerializer.Serialize(state, JsonOptions);
            SafeWriteAllText(filePath, json);
            HcLog.Trace("WingFlexFcuCubeBindingsStore", "[WingFlexFcuCubeBindingsStore] Saved config");
        }
        catch (Exception ex)
        {
            HcLog.Trace("WingFlexFcuCubeBindingsStore", $"[WingFlexFcuCubeBindingsStore] Error saving: {ex.Message}");
        }
    }

    private static FcuCubeState CreateDefaultState()
    {
        // Binds the four autopilot readouts and six LEDs to simulator variables; led:ap1 and
        // led:ap2 share AUTOPILOT MASTER, Enabled stays false and both brightness values stay 100.
        return new FcuCubeState
        {
            DisplayBindings =
            {
                ["display:spd"] = new DisplayBinding { TargetKey = "display:spd", SourceType = "SimVar", SourceName = "AUTOPILOT AIRSPEED HOLD VAR", Units = "knots", Multiplier = 1.0 },
                ["display:hdg"] = new DisplayBinding { TargetKey = "display:hdg", SourceType = "SimVar", SourceName = "AUTOPILOT HEADING LOCK DIR", Units = "degrees", Multiplier = 1.0 },
                ["display:alt"] = new DisplayBinding { TargetKey = "display:alt", SourceType = "SimVar", SourceName = "AUTOPILOT ALTITUDE LOCK VAR", Units = "feet", Multiplier = 1.0 },
                ["display:vs"] = new DisplayBinding { TargetKey = "display:vs", SourceType = "SimVar", SourceName = "AUTOPILOT VERTICAL HOLD VAR", Units = "feet per minute", Multiplier = 1.0 }
            },
            LedBindings =
            {
                ["led:ap1"] = new LedBinding { TargetKey = "led:ap1", SourceType = "SimVar", SourceName = "AUTOPILOT MASTER" },
                ["led:ap2"] = new LedBinding { TargetKey = "led:ap2", SourceType = "SimVar", SourceName = "AUTOPILOT MASTER" },
                ["led:athr"] = new LedBinding { TargetKey = "led:athr", SourceType = "SimVar", SourceName = "AUTOPILOT THROTTLE ARM" },
                ["led:loc"] = new LedBinding { TargetKey = "led:loc", SourceType = "SimVar", SourceName = "AUTOPILOT NAV1 LOCK" },
                ["led:appr"] = new LedBinding { TargetKey = "led:appr", SourceType = "SimVar", SourceName = "AUTOPILOT APPROACH HOLD" },
                ["led:exped"] = new LedBinding { TargetKey = "led:exped", SourceType = "SimVar", SourceName = "AUTOPILOT FLIGHT LEVEL CHANGE" }
            }
        };
    }

    private static string GetFilePath(Guid profileId)
    {
        // One file per profile, named wingflex_fcucube.json, inside the folder StoragePaths
        // returns for that profile id.
        return Path.Combine(StoragePaths.GetProfileFolder(profileId), "wingflex_fcucube.json");
    }

    private static void SafeWriteAllText(string path, string contents)
    {
        // Save sends every write through AtomicFile.WriteAllText by way of this wrapper.
        AtomicFile.WriteAllText(path, contents);
    }

    public DisplayBinding? GetDisplayBinding(Guid profileId, string targetKey)
    {
        var state = Load(profileId);
        // The lookup uses the dictionary's own comparer; a missing key returns null, and a null
        // targetKey makes TryGetValue throw ArgumentNullException.
        return state.DisplayBindings.TryGetValue(targetKey, out var binding) ? binding : null;
    }

    public void SetDisplayBinding(Guid profileId, DisplayBinding binding)
    {
        // Validation runs before any file access, so an empty or whitespace key throws without
        // reading or writing the file.
        if (string.IsNullOrWhiteSpace(binding.TargetKey))
            throw new ArgumentException("binding.TargetKey is required");

        // Null means the file exists but could not be read; the change is dropped without an error
        // and nothing is written.
        var state = LoadState(profileId, true);
        if (state == null)
            return;
        // Assigning through the indexer adds the key or replaces the whole binding stored under
        // it; the caller's object is stored as given and then serialized.
        state.DisplayBindings[binding.TargetKey] = binding;
        Save(profileId, state);
    }

    public LedBinding? GetLedBinding(Guid profileId, string targetKey)
    {
        var state = Load(profileId);
        return state.LedBindings.TryGetValue(targetKey, out var binding) ? binding : null;
    }

    public void SetLedBinding(Guid profileId, LedBinding binding)
    {
        if (string.IsNullOrWhiteSpace(binding.TargetKey))
            throw new ArgumentException("binding.TargetKey is required");

        var state = LoadState(profileId, true);
        if (state == null)
            return;
        // Same add-or-replace rule as SetDisplayBinding; this class has no single-binding setter
        // for ModeBindings, so they change only through a whole-state Save.
        state.LedBindings[binding.TargetKey] = binding;
        Save(profileId, state);
    }

    public void SetBrightness(Guid profileId, int background, int lcd)
    {
        var state = LoadState(profileId, true);
        if (state == null)
            return;
        // Out-of-range values are pinned rather than rejected: a background of 150 becomes 100 and
        // an lcd of -5 becomes 0.
        state.BackgroundBrightness = Math.Clamp(background, 0, 100);
        state.LcdBrightness = Math.Clamp(lcd, 0, 100);
        Save(profileId, state);
    }

    public void SetEnabled(Guid profileId, bool enabled)
    {
        var state = LoadState(profileId, true);
        if (state == null)
            return;
        state.Enabled = enabled;
        Save(profileId, state);
    }

    public void SetAircraftPreset(Guid profileId, string? preset)
    {
        var state = LoadState(profileId, true);
        if (state == null)
            return;
        // Passing null clears the preset, which is then written as null in the JSON.
        state.AircraftPreset = preset;
        Save(profileId, state);
    }

    public void DuplicateToProfile(Guid sourceProfileId, Guid targetProfileId)
    {
        // Load never returns null, so a missing or unreadable source profile copies the default
        // state to the target.
        var source = Load(sourceProfileId);
        // Each binding is copied field by field into new objects so the two states share no
        // instances; keys are re-added with a case-insensitive comparer, and ToDictionary throws
        // ArgumentException when two source keys differ only by case.
        var target = new FcuCubeState
        {
            Enabled = source.Enabled,
            AircraftPreset = source.AircraftPreset,
            BackgroundBrightness = source.BackgroundBrightness,
            LcdBrightness = source.LcdBrightness,
            DisplayBindings = source.DisplayBindings.ToDictionary(kvp => kvp.Key, kvp => new DisplayBinding
            {
                TargetKey = kvp.Value.TargetKey,
                SourceType = kvp.Value.SourceType,
                SourceName = kvp.Value.SourceName,
                Units = kvp.Value.Units,
                Multiplier = kvp.Value.Multiplier,
                Offset = kvp.Value.Offset
            }, StringComparer.OrdinalIgnoreCase),
            LedBindings = source.LedBindings.ToDictionary(kvp => kvp.Key, kvp => new LedBinding
            {
                TargetKey = kvp.Value.TargetKey,
                SourceType = kvp.Value.SourceType,
                SourceName = kvp.Value.SourceName,
                Units = kvp.Value.Units,
                Threshold = kvp.Value.Threshold,
                Invert = kvp.Value.Invert
            }, StringComparer.OrdinalIgnoreCase),
            ModeBindings = source.ModeBindings.ToDictionary(kvp => kvp.Key, kvp => new ModeBinding
            {
                TargetKey = kvp.Value.TargetKey,
                SourceType = kvp.Value.SourceType,
                SourceName = kvp.Value.SourceName,
                Units = kvp.Value.Units,
                Threshold = kvp.Value.Threshold
            }, StringComparer.OrdinalIgnoreCase)
        };
        // Any existing target file is replaced outright, not merged; Save swallows write errors,
        // so a failed copy shows only in the trace log.
        Save(targetProfileId, target);
    }
}
