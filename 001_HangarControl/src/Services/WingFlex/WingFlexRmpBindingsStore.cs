/*
 * Persists one JSON document of RMP settings per profile and hands it back as an RmpState. Load
 * reads the profile's file and fills in null collections. Unless the profile suppresses them, it
 * merges in the built-in modes, then repairs swapped encoder events. It falls back to
 * CreateDefaultState when the file is missing or broken. Each Set* method loads through
 * LoadForUpdate, changes one part and writes the whole state back with Save, so nothing is cached
 * and every read or update goes to the file. DuplicateToProfile deep-copies one profile's state
 * into another profile's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.WingFlex
{
    /// <summary>
    /// Stores RMP bindings, frequency sources, and display settings per profile.
    /// </summary>
    public sealed class WingFlexRmpBindingsStore
    {
        /// <summary>
        /// Indented output keeps the saved file readable. Case-insensitive matching applies on
        /// read, so property names in a hand-edited file may differ in case from the C# names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Load RMP state for a profile.
        /// </summary>
        public RmpState Load(Guid profileId)
        {
            // Each call reads the file afresh and deserializes a new object, so callers can change
            // the result without affecting other callers.
            var path = GetFilePath(profileId);
            if (!File.Exists(path))
            {
                HcLog.Trace("WingFlexRmpBindingsStore", $"[WingFlexRmpBindingsStore] No config file for profile {profileId}, creating defaults");
                // A missing file is not created here; the defaults reach disk only when a Save
                // follows.
                return CreateDefaultState();
            }

            // Any read or parse failure falls back to defaults. The Set* methods first check that
            // the file can be read, so only a file that cannot be parsed is replaced by defaults
            // plus the one change.
            try
            {
                var json = File.ReadAllText(path);
                var data = JsonSerializer.Deserialize<RmpState>(json, JsonOptions);
                if (data == null) return CreateDefaultState();

                // These only fire when the JSON holds an explicit null. A property left out of the
                // file keeps the instance's initializer value. After this block none of the four
                // is null.
                data.FrequencyBindings ??= new Dictionary<string, FrequencyBinding>(StringComparer.OrdinalIgnoreCase);
                data.LedBindings ??= new Dictionary<string, LedBinding>(StringComparer.OrdinalIgnoreCase);
                data.Modes ??= new Dictionary<string, ModeDefinition>(StringComparer.OrdinalIgnoreCase);
                data.Display ??= new DisplayConfig();

                // Only merge defaults if user hasn't opted out via SuppressDefaultModes
                if (!data.SuppressDefaultModes)
                {
                    // Merge in default modes that aren't already present in the user's saved modes
                    var defaults = CreateDefaultState();
                    // Only keys missing from the saved modes are added, so a user's edited VHF1
                    // wins over the built-in one. A built-in mode the user deleted comes back on
                    // the next load unless SuppressDefaultModes is set.
                    foreach (var kvp in defaults.Modes)
                    {
                        if (!data.Modes.ContainsKey(kvp.Key))
                            data.Modes[kvp.Key] = kvp.Value;
                    }
                    // If user has no DefaultMode set, apply the "VHF1" fallback
                    if (string.IsNullOrEmpty(data.DefaultMode))
                        data.DefaultMode = defaults.DefaultMode;
                }

                // Migration: fix swapped encoder events. Only swaps when a mode looks like
                // it had the encoders accidentally swapped (coarse contains FRACT and fine contains WHOLE).
                foreach (var kvp in data.Modes)
                {
                    // Example: a mode saved with CoarseIncEvent COM_RADIO_FRACT_INC and
                    // FineIncEvent COM_RADIO_WHOLE_INC passes all four checks, so after the swap
                    // coarse holds the WHOLE event. The Dec pair is swapped along with it without
                    // a check of its own. A mode matching only one half, such as FRACT in both, is
                    // left alone. The repair lives only in memory until some Save writes the
                    // state.
                    var m = kvp.Value;
                    if (string.IsNullOrEmpty(m.CoarseIncEvent)) continue;
                    if (!m.CoarseIncEvent.Contains("FRACT", StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrEmpty(m.FineIncEvent)) continue;
                    if (!m.FineIncEvent.Contains("WHOLE", StringComparison.OrdinalIgnoreCase)) continue;
                    // Looks swapped — restore the canonical mapping.
                    (m.CoarseIncEvent, m.FineIncEvent) = (m.FineIncEvent, m.CoarseIncEvent);
                    (m.CoarseDecEvent, m.FineDecEvent) = (m.FineDecEvent, m.CoarseDecEvent);
                    HcLog.Trace("WingFlexRmpBindingsStore", $"[WingFlexRmpBindingsStore] Migrated swapped encoder events for mode {kvp.Key}");
                }

                HcLog.Trace("WingFlexRmpBindingsStore", $"[WingFlexRmpBindingsStore] Loaded config: {data.FrequencyBindings.Count} freq, {data.LedBindings.Count} LED bindings");
                return data;
            }
            catch (Exception ex)
            {
                // The exception stops here, so callers of Load cannot tell a corrupt or unreadable
                // file from a missing one. LoadForUpdate lets read errors escape before this
                // point.
                HcLog.Trace("WingFlexRmpBindingsStore", $"[WingFlexRmpBindingsStore] Error loading: {ex.Message}");
                return CreateDefaultState();
            }
        }

        /// <summary>
        /// Save RMP state for a profile.
        /// </summary>
        public void Save(Guid profileId, RmpState state)
        {
            var path = GetFilePath(profileId);
            // This runs outside the try, so a failure to create the profile folder reaches the
            // caller. Serialize and write failures below are only logged.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            try
            {
                var json = JsonSerializer.Serialize(state, JsonOptions);
                // Save is the only caller, so the write strategy of this whole store is set by
                // this one helper.
                SafeWriteAllText(path, json);
                HcLog.Trace("WingFlexRmpBindingsStore", "[WingFlexRmpBindingsStore] Saved config");
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so Set* methods and DuplicateToProfile return
                // normally even when nothing was written.
                HcLog.Trace("WingFlexRmpBindingsStore", $"[WingFlexRmpBindingsStore] Error saving: {ex.Message}");
            }
        }

        /// <summary>
        /// Create default RMP state with common aircraft modes.
        /// </summary>
        static RmpState CreateDefaultState()
        {
            // Builds a fresh object graph on every call, so callers may change the result. Load
            // relies on this when it places default ModeDefinition instances straight into a
            // user's Modes. There are eight modes. NAV, VOR and ILS read the same NAV 1 variables
            // and send the same events; they differ only in name and LED. ATC shows the
            // transponder code with no standby, and its DigitMask 0x0F sets the four low bits
            // where the default 0x3F sets six. The FrequencyBindings initializer adds entries to
            // the dictionary that RmpState already created.
            return new RmpState
            {
                DefaultMode = "VHF1",
                Modes = new Dictionary<string, ModeDefinition>(StringComparer.OrdinalIgnoreCase)
                {
                    ["VHF1"] = new ModeDefinition
                    {
                        ModeName = "VHF1",
                        ActiveFreqVar = "COM ACTIVE FREQUENCY:1",
                        StandbyFreqVar = "COM STANDBY FREQUENCY:1",
                        FreqUnits = "mhz",
                        CoarseIncEvent = "COM_RADIO_WHOLE_INC",
                        CoarseDecEvent = "COM_RADIO_WHOLE_DEC",
                        FineIncEvent = "COM_RADIO_FRACT_INC",
                        FineDecEvent = "COM_RADIO_FRACT_DEC",
                        SwapEvent = "COM_STBY_RADIO_SWAP",
                        LedName = "VHF1",
                        DotPosition = 3
                    },
                    ["VHF2"] = new ModeDefinition
                    {
                        ModeName = "VHF2",
                        ActiveFreqVar = "COM ACTIVE FREQUENCY:2",
                        StandbyFreqVar = "COM STANDBY FREQUENCY:2",
                        FreqUnits = "mhz",
                        CoarseIncEvent = "COM2_RADIO_WHOLE_INC",
                        CoarseDecEvent = "COM2_RADIO_WHOLE_DEC",
                        FineIncEvent = "COM2_RADIO_FRACT_INC",
                        FineDecEvent = "COM2_RADIO_FRACT_DEC",
                        SwapEvent = "COM2_RADIO_SWAP",
                        LedName = "VHF2",
                        DotPosition = 3
                    },
                    ["VHF3"] = new ModeDefinition
                    {
                        ModeName = "VHF3",
                        ActiveFreqVar = "COM ACTIVE FREQUENCY:3",
                        StandbyFreqVar = "COM STANDBY FREQUENCY:3",
                        FreqUnits = "mhz",
                        CoarseIncEvent = "COM3_RADIO_WHOLE_INC",
                        CoarseDecEvent = "COM3_RADIO_WHOLE_DEC",
                        FineIncEvent = "COM3_RADIO_FRACT_INC",
                        FineDecEvent = "COM3_RADIO_FRACT_DEC",
                        SwapEvent = "COM3_RADIO_SWAP",
                        LedName = "VHF3",
                        DotPosition = 3
                    },
                    ["NAV"] = new ModeDefinition
                    {
                        ModeName = "NAV",
                        ActiveFreqVar = "NAV ACTIVE FREQUENCY:1",
                        StandbyFreqVar = "NAV STANDBY FREQUENCY:1",
                        FreqUnits = "mhz",
                        CoarseIncEvent = "NAV1_RADIO_WHOLE_INC",
                        CoarseDecEvent = "NAV1_RADIO_WHOLE_DEC",
                        FineIncEvent = "NAV1_RADIO_FRACT_INC",
                        FineDecEvent = "NAV1_RADIO_FRACT_DEC",
                        SwapEvent = "NAV1_RADIO_SWAP",
                        LedName = "NAV",
                        DotPosition = 3
                    },
                    ["VOR"] = new ModeDefinition
                    {
                        ModeName = "VOR",
                        ActiveFreqVar = "NAV ACTIVE FREQUENCY:1",
                        StandbyFreqVar = "NAV STANDBY FREQUENCY:1",
                        FreqUnits = "mhz",
                        CoarseIncEvent = "NAV1_RADIO_WHOLE_INC",
                        CoarseDecEvent = "NAV1_RADIO_WHOLE_DEC",
                        FineIncEvent = "NAV1_RADIO_FRACT_INC",
                        FineDecEvent = "NAV1_RADIO_FRACT_DEC",
                        SwapEvent = "NAV1_RADIO_SWAP",
                        LedName = "VOR",
                        DotPosition = 3
                    },
                    ["ILS"] = new ModeDefinition
                    {
                        ModeName = "ILS",
                        ActiveFreqVar = "NAV ACTIVE FREQUENCY:1",
                        StandbyFreqVar = "NAV STANDBY FREQUENCY:1",
                        FreqUnits = "mhz",
                        CoarseIncEvent = "NAV1_RADIO_WHOLE_INC",
                        CoarseDecEvent = "NAV1_RADIO_WHOLE_DEC",
                        FineIncEvent = "NAV1_RADIO_FRACT_INC",
                        FineDecEvent = "NAV1_RADIO_FRACT_DEC",
                        SwapEvent = "NAV1_RADIO_SWAP",
                        LedName = "ILS",
                        DotPosition = 3
                    },
                    ["ADF"] = new ModeDefinition
                    {
                        ModeName = "ADF",
                        ActiveFreqVar = "ADF ACTIVE FREQUENCY:1",
                        StandbyFreqVar = "ADF STANDBY FREQUENCY:1",
                        FreqUnits = "khz",
                        CoarseIncEvent = "ADF_100_INC",
                        CoarseDecEvent = "ADF_100_DEC",
                        FineIncEvent = "ADF_1_INC",
                        FineDecEvent = "ADF_1_DEC",
                        SwapEvent = "ADF1_RADIO_SWAP",
                        LedName = "ADF",
                        DotPosition = 0
                    },
                    ["ATC"] = new ModeDefinition
                    {
                        ModeName = "ATC",
                        ActiveFreqVar = "TRANSPONDER CODE:1",
                        StandbyFreqVar = "",
                        FreqSourceType = "SimVar",
                        FreqUnits = "number",
                        CoarseIncEvent = "XPNDR_1000_INC",
                        CoarseDecEvent = "XPNDR_1000_DEC",
                        FineIncEvent = "XPNDR_100_INC",
                        FineDecEvent = "XPNDR_100_DEC",
                        SwapEvent = "XPNDR_IDENT_ON",
                        LedName = "ATC",
                        DotPosition = 0,
                        DisplayFormat = "Code",
                        DigitMask = 0x0F,
                        HasStandby = false
                    }
                },
                FrequencyBindings =
                {
                    ["active"] = new FrequencyBinding
                    {
                        TargetKey = "active",
                        SourceType = "SimVar",
                        SourceName = "COM ACTIVE FREQUENCY:1",
                        Units = "mhz",
                        Multiplier = 1.0
                    },
                    ["stby"] = new FrequencyBinding
                    {
                        TargetKey = "stby",
                        SourceType = "SimVar",
                        SourceName = "COM STANDBY FREQUENCY:1",
                        Units = "mhz",
                        Multiplier = 1.0
                    }
                },
                Display = new DisplayConfig
                {
                    LeftDotPosition = 3,
                    RightDotPosition = 3,
                    LeftDigitSwitch = 0b00111111,
                    RightDigitSwitch = 0b00111111,
                    LeftLcdOn = true,
                    RightLcdOn = true
                }
            };
        }

        /// <summary>
        /// Get a file path for a profile's RMP bindings.
        /// </summary>
        static string GetFilePath(Guid profileId)
        {
            // Each profile keeps its file in its own profile folder. Load, Save, LoadForUpdate and
            // DuplicateToProfile all resolve the file through this method.
            return Path.Combine(StoragePaths.GetProfileFolder(profileId), "wingflex_rmp.json");
        }

        /// <summary>
        /// Safe file write.
        /// </summary>
        static void SafeWriteAllText(string path, string contents)
        {
            AtomicFile.WriteAllText(path, contents);
        }

        /// <summary>
        /// Load for a read-modify-write. A file that exists but cannot be read throws instead of yielding defaults.
        /// </summary>
        private RmpState LoadForUpdate(Guid profileId)
        {
            // The text read here is discarded. The read only lets I/O errors, such as a locked or
            // unreadable file, escape to the caller. Load would turn them into defaults, and the
            // following Save would then overwrite the user's file with them. A missing file still
            // yields defaults. An existing file is read a second time by Load.
            var path = GetFilePath(profileId);
            if (File.Exists(path))
                File.ReadAllText(path);
            return Load(profileId);
        }

        /// <summary>
        /// Update RMP enabled state.
        /// </summary>
        public void SetEnabled(Guid profileId, bool enabled)
        {
            // If LoadForUpdate throws, nothing is saved and the exception reaches the caller.
            var state = LoadForUpdate(profileId);
            state.Enabled = enabled;
            Save(profileId, state);
        }

        /// <summary>
        /// Update aircraft preset.
        /// </summary>
        public void SetAircraftPreset(Guid profileId, string? preset)
        {
            // Null is accepted and stored as is, which clears the preset.
            var state = LoadForUpdate(profileId);
            state.AircraftPreset = preset;
            Save(profileId, state);
        }

        /// <summary>
        /// Update display brightness settings.
        /// </summary>
        public void SetBrightness(Guid profileId, int lcd, int background)
        {
            var state = LoadForUpdate(profileId);
            // Example: lcd 150 is stored as 100 and background -5 as 0. Values already within
            // 0..100 pass unchanged.
            state.LcdBrightness = Math.Clamp(lcd, 0, 100);
            state.BackgroundBrightness = Math.Clamp(background, 0, 100);
            Save(profileId, state);
        }

        /// <summary>
        /// Get frequency binding for a target key.
        /// </summary>
        public FrequencyBinding? GetFrequencyBinding(Guid profileId, string targetKey)
        {
            // Reads the whole file for one lookup. Returns null when the key is absent. When the
            // file is missing or broken, the defaults apply and only active and stby exist.
            var state = Load(profileId);
            return state.FrequencyBindings.TryGetValue(targetKey, out var binding) ? binding : null;
        }

        /// <summary>
        /// Update a frequency binding.
        /// </summary>
        public void SetFrequencyBinding(Guid profileId, FrequencyBinding binding)
        {
            // Checked before any file access, so a blank key throws without reading or writing
            // anything.
            if (string.IsNullOrWhiteSpace(binding.TargetKey))
                throw new ArgumentException("binding.TargetKey is required");
            var state = LoadForUpdate(profileId);
            // A binding whose key already exists is replaced outright, not merged field by field.
            state.FrequencyBindings[binding.TargetKey] = binding;
            Save(profileId, state);
        }

        /// <summary>
        /// Get LED binding for a target key.
        /// </summary>
        public LedBinding? GetLedBinding(Guid profileId, string targetKey)
        {
            // The default state has no LED bindings, so this returns null for every key until one
            // has been saved.
            var state = Load(profileId);
            return state.LedBindings.TryGetValue(targetKey, out var binding) ? binding : null;
        }

        /// <summary>
        /// Update an LED binding.
        /// </summary>
        public void SetLedBinding(Guid profileId, LedBinding binding)
        {
            // Same rule as SetFrequencyBinding: a blank key throws before the file is touched.
            if (string.IsNullOrWhiteSpace(binding.TargetKey))
                throw new ArgumentException("binding.TargetKey is required");
            var state = LoadForUpdate(profileId);
            // Replaces any existing LED binding under the same key.
            state.LedBindings[binding.TargetKey] = binding;
            Save(profileId, state);
        }

        /// <summary>
        /// Copy bindings from one profile to another.
        /// </summary>
        public void DuplicateToProfile(Guid sourceProfileId, Guid targetProfileId)
        {
            // Uses plain Load, so an unreadable source yields the defaults and those are copied.
            // The copy already includes merged default modes and the encoder repair.
            var sourceState = Load(sourceProfileId);
            // Every nested object is rebuilt rather than referenced, so the new state shares no
            // mutable objects with sourceState. The dictionaries are rebuilt with a
            // case-insensitive comparer. ToDictionary throws if two source keys differ only in
            // case.
            var newState = new RmpState
            {
                Enabled = sourceState.Enabled,
                AircraftPreset = sourceState.AircraftPreset,
                DefaultMode = sourceState.DefaultMode,
                SuppressDefaultModes = sourceState.SuppressDefaultModes,
                Modes = sourceState.Modes.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new ModeDefinition
                    {
                        ModeName = kvp.Value.ModeName,
                        ActiveFreqVar = kvp.Value.ActiveFreqVar,
                        StandbyFreqVar = kvp.Value.StandbyFreqVar,
                        FreqSourceType = kvp.Value.FreqSourceType,
                        FreqUnits = kvp.Value.FreqUnits,
                        ActiveFreqUnits = kvp.Value.ActiveFreqUnits,
                        StandbyFreqUnits = kvp.Value.StandbyFreqUnits,
                        ActiveFreqSourceType = kvp.Value.ActiveFreqSourceType,
                        StandbyFreqSourceType = kvp.Value.StandbyFreqSourceType,
                        FormatDecimals = kvp.Value.FormatDecimals,
                        CoarseIncEvent = kvp.Value.CoarseIncEvent,
                        CoarseDecEvent = kvp.Value.CoarseDecEvent,
                        FineIncEvent = kvp.Value.FineIncEvent,
                        FineDecEvent = kvp.Value.FineDecEvent,
                        SwapEvent = kvp.Value.SwapEvent,
                        LedName = kvp.Value.LedName,
                        DotPosition = kvp.Value.DotPosition,
                        DisplayFormat = kvp.Value.DisplayFormat,
                        DigitMask = kvp.Value.DigitMask,
                        HasStandby = kvp.Value.HasStandby
                    },
                    StringComparer.OrdinalIgnoreCase),
                FrequencyBindings = sourceState.FrequencyBindings.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new FrequencyBinding
                    {
                        TargetKey = kvp.Value.TargetKey,
                        SourceType = kvp.Value.SourceType,
                        SourceName = kvp.Value.SourceName,
                        Units = kvp.Value.Units,
                        Multiplier = kvp.Value.Multiplier,
                        Offset = kvp.Value.Offset
                    },
                    StringComparer.OrdinalIgnoreCase),
                Display = new DisplayConfig
                {
                    LeftDotPosition = sourceState.Display.LeftDotPosition,
                    RightDotPosition = sourceState.Display.RightDotPosition,
                    LeftDigitSwitch = sourceState.Display.LeftDigitSwitch,
                    RightDigitSwitch = sourceState.Display.RightDigitSwitch,
                    LeftLcdOn = sourceState.Display.LeftLcdOn,
                    RightLcdOn = sourceState.Display.RightLcdOn
                },
                LcdBrightness = sourceState.LcdBrightness,
                BackgroundBrightness = sourceState.BackgroundBrightness,
                LedBindings = sourceState.LedBindings.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new LedBinding
                    {
                        TargetKey = kvp.Value.TargetKey,
                        SourceType = kvp.Value.SourceType,
                        SourceName = kvp.Value.SourceName,
                        Units = kvp.Value.Units,
                        Threshold = kvp.Value.Threshold,
                        Invert = kvp.Value.Invert
                    },
                    StringComparer.OrdinalIgnoreCase)
            };

            // The target's file is replaced as a whole; nothing already stored for the target
            // profile is kept.
            Save(targetProfileId, newState);
        }

        /// <summary>
        /// RMP state for a profile.
        /// </summary>
        public sealed class RmpState
        {
            /// <summary>
            /// The whole object is serialized as one JSON document; the property names are the JSON
            /// names.
            /// </summary>
            public bool Enabled { get; set; }
            public string? AircraftPreset { get; set; }
            /// <summary>
            /// When true, Load leaves the saved mode set and an empty DefaultMode untouched, so
            /// deleted built-in modes stay deleted.
            /// </summary>
            public bool SuppressDefaultModes { get; set; }

            /// <summary>
            /// Created with the default comparer, unlike Modes. CreateDefaultState adds its active
            /// and stby entries to this instance.
            /// </summary>
            public Dictionary<string, FrequencyBinding> FrequencyBindings { get; set; } =
                new Dictionary<string, FrequencyBinding>();

            public Dictionary<string, LedBinding> LedBindings { get; set; } =
                new Dictionary<string, LedBinding>();
            public Dictionary<string, ModeDefinition> Modes { get; set; } =
                new Dictionary<string, ModeDefinition>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Load replaces an empty value with VHF1 unless SuppressDefaultModes is set.
            /// </summary>
            public string DefaultMode { get; set; } = "VHF1";

            public DisplayConfig Display { get; set; } = new DisplayConfig();

            /// <summary>
            /// SetBrightness keeps both values within 0..100. Values edited into the file are not
            /// clamped on load.
            /// </summary>
            public int LcdBrightness { get; set; } = 100;
            public int BackgroundBrightness { get; set; } = 100;
        }

        /// <summary>
        /// Frequency source binding.
        /// </summary>
        public sealed class FrequencyBinding
        {
            public string TargetKey { get; set; } = "";     // e.g. "active" or "stby"
            public string SourceType { get; set; } = "SimVar";
            public string SourceName { get; set; } = "";
            public string Units { get; set; } = "mhz";
            public double Multiplier { get; set; } = 1.0;
            public double Offset { get; set; }
        }

        /// <summary>
        /// LED indicator binding.
        /// </summary>
        public sealed class LedBinding
        {
            public string TargetKey { get; set; } = "";
            public string SourceType { get; set; } = "SimVar";
            public string SourceName { get; set; } = "";
            public string? Units { get; set; }
            /// <summary>
            /// A binding whose JSON omits these gets a threshold of 0.5 and no inversion.
            /// </summary>
            public double Threshold { get; set; } = 0.5;
            public bool Invert { get; set; }
        }

        /// <summary>
        /// Radio mode definition.
        /// </summary>
        public sealed class ModeDefinition
        {
            public string ModeName { get; set; } = "";
            public string ActiveFreqVar { get; set; } = "";
            public string StandbyFreqVar { get; set; } = "";
            public string FreqSourceType { get; set; } = "SimVar";
            public string FreqUnits { get; set; } = "mhz";
            /// <summary>
            /// These four start as null despite the non-nullable type and stay null unless the file
            /// or a caller sets them. CreateDefaultState never sets them, so readers must handle
            /// null.
            /// </summary>
            public string ActiveFreqUnits { get; set; } = null!;
            public string StandbyFreqUnits { get; set; } = null!;
            public string ActiveFreqSourceType { get; set; } = null!;
            public string StandbyFreqSourceType { get; set; } = null!;
            public int? FormatDecimals { get; set; }
            public string CoarseIncEvent { get; set; } = "";
            public string CoarseDecEvent { get; set; } = "";
            public string FineIncEvent { get; set; } = "";
            public string FineDecEvent { get; set; } = "";
            public string SwapEvent { get; set; } = "";
            public string LedName { get; set; } = "";
            /// <summary>
            /// Three is the default; the built-in ADF and ATC modes set 0 instead.
            /// </summary>
            public byte DotPosition { get; set; } = 3;
            public string DisplayFormat { get; set; } = "Frequency";
            public byte DigitMask { get; set; } = 0x3F; // all 6 digits = 0b111111
            /// <summary>
            /// Among the built-in modes, only ATC sets this to false.
            /// </summary>
            public bool HasStandby { get; set; } = true;
        }

        /// <summary>
        /// Display configuration per RMP socket.
        /// </summary>
        public sealed class DisplayConfig
        {
            /// <summary>
            /// These initial values match the ones CreateDefaultState sets explicitly, so a file
            /// without a Display section loads with the default display.
            /// </summary>
            public byte LeftDotPosition { get; set; } = 3;
            public byte RightDotPosition { get; set; } = 3;
            /// <summary>
            /// 0b00111111 sets the six low bits, the same value as the default DigitMask of 0x3F.
            /// </summary>
            public byte LeftDigitSwitch { get; set; } = 0b00111111;
            public byte RightDigitSwitch { get; set; } = 0b00111111;
            public bool LeftLcdOn { get; set; } = true;
            public bool RightLcdOn { get; set; } = true;
        }
    }
}
