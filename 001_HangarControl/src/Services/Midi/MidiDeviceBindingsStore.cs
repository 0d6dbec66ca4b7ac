/*
 * Loads and saves one JSON file per profile that holds the whole MIDI controller setup, and
 * defines the data model nested inside it. Load never throws: a missing, unreadable or malformed
 * file comes back as an empty State. SetDeviceMode and DuplicateToProfile each load the whole
 * State, change it, and write the whole file back. They rebuild State because its two lists are
 * positional record parameters. The binding, encoder and LED types have Clone methods so a
 * duplicated profile shares no mutable objects with its source, and their ToDisplayString methods
 * turn stored settings into short labels for the user interface.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HangarControl.Services.Midi;

/// <summary>
/// Persists the per-profile MIDI device setup (enabled inputs, bindings, device
/// settings, modes, bank counts and LED configurations) to
/// <c>midi_device.json</c> in the profile folder.
/// </summary>
public sealed class MidiDeviceBindingsStore
{
    /// <summary>
    /// Shared by Load and Save. Property names become camelCase, and enums are written by member
    /// name. Renaming an ActionKind or MidiLedMode member therefore makes older files fail to
    /// deserialize, and Load then returns an empty State for them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Every profile id maps to exactly one folder, and FilePath adds a fixed file name, so each
    /// profile has a single settings file.
    /// </summary>
    private static string ProfileDir(Guid profileId) => StoragePaths.GetProfileFolder(profileId);
    private static string FilePath(Guid profileId) => Path.Combine(ProfileDir(profileId), "midi_device.json");

    /// <summary>
    /// Any failure is swallowed, whether IO, access or JSON. A corrupt file therefore looks like a
    /// profile with no inputs or bindings, and the next Save replaces it.
    /// </summary>
    public State Load(Guid profileId)
    {
        try
        {
            var path = FilePath(profileId);
            if (!File.Exists(path))
                return new State([], []);
            var json = File.ReadAllBytes(path);
            // Deserialize returns null when the file holds the JSON literal null, which is also
            // turned into an empty State. The four optional dictionaries stay null when absent
            // from the file, so callers must null-check them.
            return JsonSerializer.Deserialize<State>(json, Json) ?? new State([], []);
        }
        catch
        {
            return new State([], []);
        }
    }

    /// <summary>
    /// Unlike Load, Save lets exceptions propagate. It creates the profile folder if needed and
    /// overwrites the whole file with the given State.
    /// </summary>
    public void Save(Guid profileId, State state)
    {
        var folder = ProfileDir(profileId);
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);
        var path = FilePath(profileId);
        var json = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        File.WriteAllBytes(path, json);
    }

    /// <summary>
    /// Get the selected mode ID for a device from the specified profile.
    /// Returns null if no mode is set.
    /// </summary>
    public string? GetDeviceMode(Guid profileId, string deviceInputId)
    {
        var state = Load(profileId);
        // Returns null both when the file has no DeviceModes dictionary and when it has no entry
        // for this device.
        return (state.DeviceModes != null && state.DeviceModes.TryGetValue(deviceInputId, out var mode)) ? mode : null;
    }

    /// <summary>
    /// Set the selected mode ID for a device in the specified profile.
    /// </summary>
    public void SetDeviceMode(Guid profileId, string deviceInputId, string modeId)
    {
        var path = FilePath(profileId);
        // Read directly rather than through Load, so an unreadable file throws instead of being overwritten.
        var state = File.Exists(path)
            ? JsonSerializer.Deserialize<State>(File.ReadAllBytes(path), Json) ?? new State([], [])
            : new State([], []);
        // A fresh case-insensitive dictionary is made only when none was loaded. A loaded
        // dictionary is reused and changed in place.
        var deviceModes = state.DeviceModes ?? new(StringComparer.OrdinalIgnoreCase);
        deviceModes[deviceInputId] = modeId;
        
        // A positional new State leaves the four optional dictionaries null, so each one is copied
        // across here. Without this, saving a mode would erase the device settings, bank counts
        // and LED configurations from the file.
        var newState = new State(state.EnabledInputs, state.Bindings)
        {
            DeviceSettings = state.DeviceSettings,
            DeviceModes = deviceModes,
            BankCounts = state.BankCounts,
            LedConfigs = state.LedConfigs
        };
        Save(profileId, newState);
    }

    /// <summary>
    /// Duplicate bindings from source profile to target profile.
    /// </summary>
    public void DuplicateToProfile(Guid sourceProfileId, Guid targetProfileId)
    {
        // If the source has no file, or an unreadable one, the target is overwritten with an empty
        // State. Whatever the target held before is always replaced.
        var sourceState = Load(sourceProfileId);
        // The list of input names is copied into a new list, and every binding is cloned. Edits to
        // either profile afterwards do not reach the other.
        var targetState = new State(
            new(sourceState.EnabledInputs),
            sourceState.Bindings.Select(b => b.Clone()).ToList())
        {
            // Null dictionaries stay null. Copied dictionaries get case-insensitive keys, and
            // ToDictionary throws if two source keys differ only by case. Settings and LED objects
            // are cloned, while strings and ints are copied as values.
            DeviceSettings = sourceState.DeviceSettings?.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(), StringComparer.OrdinalIgnoreCase),
            DeviceModes = sourceState.DeviceModes?.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
            BankCounts = sourceState.BankCounts?.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
            LedConfigs = sourceState.LedConfigs?.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(), StringComparer.OrdinalIgnoreCase)
        };
        Save(targetProfileId, targetState);
    }

    // ---------------------------------------------------------------
    // Data model
    // ---------------------------------------------------------------

    public sealed class EncoderDeviceSettings
    {
        /// <summary>1..5: higher number = more sensitive (faster steps).</summary>
        public int Speed { get; set; } = 3;
        /// <summary>When true, fast turning applies a movement multiplier.</summary>
        public bool AccelerationEnabled { get; set; } = false;
        /// <summary>Multiplier applied to hardware movement when acceleration is enabled.</summary>
        public int AccelerationMultiplier { get; set; } = 3;

        /// <summary>Returns (numerator divisor, denominator divisor) for fractional speed scaling.</summary>
        public (int stepDiv, int timeDiv) GetSpeedFactors() => Speed switch
        {
            1 => (3, 1),  // slowest: 1/3 speed
            2 => (2, 1),  // slow: 1/2 speed
            3 => (1, 1),  // normal
            4 => (1, 2),  // fast: 2x speed
            5 => (1, 3),  // fastest: 3x speed
            _ => (1, 1)
        };

        /// <summary>
        /// Copies the values as they are, including a Speed outside 1..5. GetSpeedFactors treats
        /// such a value like 3, returning (1, 1). For example, Speed 4 gives (1, 2), and Speed 1
        /// gives (3, 1).
        /// </summary>
        public EncoderDeviceSettings Clone() => new()
        {
            Speed = Speed,
            AccelerationEnabled = AccelerationEnabled,
            AccelerationMultiplier = AccelerationMultiplier
        };
    }

    /// <summary>
    /// Record equality compares the two lists and the dictionaries by reference, not by content.
    /// Two States loaded from identical files are therefore not equal.
    /// </summary>
    public sealed record State(
        List<string> EnabledInputs,
        List<MidiDeviceBinding> Bindings)
    {
        public Dictionary<string, EncoderDeviceSettings>? DeviceSettings { get; set; }
        public Dictionary<string, string>? DeviceModes { get; set; }  // Maps device ID to selected mode ID
        public Dictionary<string, int>? BankCounts { get; set; }       // Maps "deviceId|modeId" to bank count (1-8)
        public Dictionary<string, MidiLedConfig>? LedConfigs { get; set; }  // Maps "deviceId|button|controlId" to LED configuration
    }

    /// <summary>
    /// Export format for bindings - supports single bank or all banks.
    /// </summary>
    public sealed class MidiExportData
    {
        /// <summary>
        /// Both defaults are applied when the object is constructed. A new export gets version
        /// "1.0" and the current UTC time unless the values are overwritten, including by
        /// deserialization.
        /// </summary>
        public string ExportVersion { get; set; } = "1.0";
        public DateTime ExportedUtc { get; set; } = DateTime.UtcNow;
        public string DeviceName { get; set; } = "";
        public string ModeId { get; set; } = "standard";
        public string Scope { get; set; } = "bank";  // "bank" or "all"
        public int SourceBank { get; set; }  // For bank scope: which bank to export
        public int BankCount { get; set; } = 1;   // For all scope: total banks
        public List<MidiDeviceBinding>? Bindings { get; set; }
        public Dictionary<string, string>? ButtonBindingsJson { get; set; }
        public Dictionary<string, string>? AxisBindingsJson { get; set; }
        public Dictionary<string, MidiLedConfig>? LedConfigs { get; set; }
        public EncoderDeviceSettings? EncoderSettings { get; set; }
    }

    /// <summary>
    /// Members are stored by name in the JSON file, so names, not numeric order, form the file
    /// format.
    /// </summary>
    public enum ActionKind
    {
        None,
        SimConnect,
        Keyboard,
        XPlaneCommand,
        XPlaneDataRef,
        SetFlag,
        ClearFlag,
        ToggleFlag,
        LVar,             // MSFS L:Var ("name|value|toggle"); not allowed in conditionals
        DcsCommand,       // DCS-BIOS one-shot command
        BankUp,           // Increase bank (clamped; may be clamped by caller)
        BankDown,         // Decrease bank (clamped)
        /// <summary>
        /// The target index is read from SimData. ToDisplayString shows it 1-based, so SimData 2 is
        /// displayed as "Bank → 3".
        /// </summary>
        BankSet,          // Set bank to specific value (0-based index)
        SwitchToggle,     // Toggle a shared boolean flag (bank-independent); paired with SwitchConfig if enabled
        VJoyButton,       // Emit press/release on a vJoy virtual controller button
    }

    /// <summary>
    /// Stored by name like ActionKind, so renaming a member changes how existing files are read.
    /// </summary>
    public enum MidiLedMode
    {
        Off,            // LED always off
        BoundState, // Mirror the bound ExecuteConditional state (0 or 127) — implicit, no operators
        AlwaysOn,       // Same as BoundState — On when any bound state is active (compat alias)
        Blink,          // Blinks on value change
        SimVar,     // LED state based on SimVar condition (n conditions)
        FlagState   // LED state based on shared flag state
    }

    /// <summary>
    /// One SimVar or FlagState condition combination for LED control in LedBindingsWindow.
    /// </summary>
    public sealed class MidiLedCondition
    {
        /// <summary>
        /// A new condition defaults to units "number" and operator "!= 0" with Value 0.
        /// </summary>
        public string SimVar { get; set; } = "";
        public string Units { get; set; } = "number";
        public string Operator { get; set; } = "!= 0";
        public double Value { get; set; }

        public MidiLedCondition Clone() => new() { SimVar = SimVar, Units = Units, Operator = Operator, Value = Value };
    }

    /// <summary>
    /// LED behavior configuration for a MIDI control.
    /// Supports SimVar (data file) and FlagState (flag bindings) modes with multiple conditions.
    /// </summary>
    public sealed class MidiLedConfig
    {
        /// <summary>
        /// ControlId this LED configuration is bound to (e.g., "btn1", "enc1L", "enc1R").
        /// Specifies which button/encoder this LED responds to.
        /// </summary>
        public string ControlId { get; set; } = "";

        /// <summary>
        /// LED operating mode: Off, AlwaysOn, Blink, SimVar, or FlagState.
        /// Determines how the LED behaves and responds to conditions.
        /// </summary>
        public MidiLedMode Mode { get; set; }

        /// <summary>
        /// Collection of conditions (1 or more) that drive the LED behavior in SimVar or FlagState modes.
        /// </summary>
        public List<MidiLedCondition>? Conditions { get; set; }

        /// <summary>When SimVar mode's single condition is empty ("—"), combine control press state with the condition.</summary>
        public string ConditionLogic { get; set; } = "Or";

        /// <summary>
        /// Name of the flag to monitor in FlagState mode.
        /// LED state determines by the flag's current state from SharedFlagsStore.
        /// </summary>
        public string? FlagName { get; set; }

        /// <summary>
        /// When true, inverts the LED state for all modes.
        /// For AlwaysOn: LED stays off while button is pressed.
        /// For Blink: LED stays off while button is pressed.
        /// For SimVar/FlagState: LED turns on when condition is false.
        /// </summary>
        public bool Inverted { get; set; }

        /// <summary>
        /// Conditions are cloned one by one into a new list, and a null list stays null.
        /// </summary>
        public MidiLedConfig Clone() => new()
        {
            ControlId = ControlId,
            Mode = Mode,
            Conditions = Conditions?.Select(c => c.Clone()).ToList(),
            ConditionLogic = ConditionLogic,
            FlagName = FlagName,
            Inverted = Inverted
        };

        /// <summary>
        /// Only the mode and, for SimVar, the first condition are shown; Inverted and
        /// ConditionLogic never appear. A condition FLAPS with operator "&gt;" and Value 5 reads
        /// "LED: FLAPS &gt; 5". SimVar with a null or empty Conditions list falls through to "LED:
        /// Off", and FlagState with a null FlagName reads "LED: Flag ".
        /// </summary>
        public string ToDisplayString() => Mode switch
        {
            MidiLedMode.Off => "LED: Off",
            MidiLedMode.BoundState => "LED: Bound State",
            MidiLedMode.AlwaysOn => "LED: Always On",
            MidiLedMode.Blink => "LED: Blink",
            MidiLedMode.SimVar when Conditions?.Count > 0 => $"LED: {Conditions[0].SimVar} {Conditions[0].Operator} {Conditions[0].Value}",
            MidiLedMode.FlagState => $"LED: Flag {FlagName}",
            _ => "LED: Off"
        };
    }

    /// <summary>
    /// A binding is placed by DeviceId, ControlId, Direction and Bank, and carries one action
    /// chosen by Kind. SimEvent holds the target text for several kinds: SimConnect, X-Plane
    /// command and dataref, LVar and DCS. SimData holds a value or, for BankSet, the bank index.
    /// </summary>
    public sealed class MidiDeviceBinding
    {
        public string DeviceId { get; set; } = "";
        public string ControlId { get; set; } = "";
        public string Direction { get; set; } = "";   // "" for buttons, "L"/"R" for encoders
        public int Bank { get; set; } = 0;             // 0-based bank index

        public ActionKind Kind { get; set; } = ActionKind.SimConnect;
        public string? SimEvent { get; set; }
        public double? SimData { get; set; }
        public string? KeyboardChord { get; set; }
        public string? FlagName { get; set; }

        // Conditional support
        public List<HangarControl.Views.ControlBindings.ConditionalOperationVm>? Conditionals { get; set; }

        /// <summary>vJoy logical device id (1-16); used when <see cref="Kind"/> is <see cref="ActionKind.VJoyButton"/>.</summary>
        public uint VJoyDeviceId { get; set; } = 1;
        /// <summary>1-based vJoy button number (up to 128).</summary>
        public uint VJoyButtonNumber { get; set; } = 1;

        /// <summary>
        /// The parameterless constructor is the one System.Text.Json uses when it reads bindings
        /// from the file.
        /// </summary>
        public MidiDeviceBinding() { }
        public MidiDeviceBinding(string deviceId, string controlId, string direction)
        { DeviceId = deviceId; ControlId = controlId; Direction = direction; }

        /// <summary>
        /// All scalar fields are copied, and Conditionals get a new list of rebuilt entries.
        /// Changing a conditional on the copy leaves the source binding unchanged.
        /// </summary>
        public MidiDeviceBinding Clone() => new()
        {
            DeviceId = DeviceId,
            ControlId = ControlId,
            Direction = Direction,
            Bank = Bank,
            Kind = Kind,
            SimEvent = SimEvent,
            SimData = SimData,
            KeyboardChord = KeyboardChord,
            FlagName = FlagName,
            VJoyDeviceId = VJoyDeviceId,
            VJoyButtonNumber = VJoyButtonNumber,
            Conditionals = Conditionals?.Select(c => CloneConditional(c)).ToList()
        };

        /// <summary>
        /// Each ActionConfig is rebuilt rather than shared. A null ActionWhenTrue or
        /// ActionWhenFalse stays null.
        /// </summary>
        private static HangarControl.Views.ControlBindings.ConditionalOperationVm CloneConditional(
            HangarControl.Views.ControlBindings.ConditionalOperationVm c)
        {
            return new HangarControl.Views.ControlBindings.ConditionalOperationVm
            {
                ConditionType = c.ConditionType,
                FlagName = c.FlagName,
                VariableName = c.VariableName,
                Operator = c.Operator,
                Value = c.Value,
                ButtonDeviceId = c.ButtonDeviceId,
                ButtonIndex = c.ButtonIndex,
                ButtonState = c.ButtonState,
                ActionWhenTrue = c.ActionWhenTrue == null ? null : new HangarControl.Views.ControlBindings.ActionConfig
                {
                    ActionType = c.ActionWhenTrue.ActionType,
                    KeyboardChord = c.ActionWhenTrue.KeyboardChord,
                    SimEvent = c.ActionWhenTrue.SimEvent,
                    SimData = c.ActionWhenTrue.SimData,
                    FlagName = c.ActionWhenTrue.FlagName
                },
                ActionWhenFalse = c.ActionWhenFalse == null ? null : new HangarControl.Views.ControlBindings.ActionConfig
                {
                    ActionType = c.ActionWhenFalse.ActionType,
                    KeyboardChord = c.ActionWhenFalse.KeyboardChord,
                    SimEvent = c.ActionWhenFalse.SimEvent,
                    SimData = c.ActionWhenFalse.SimData,
                    FlagName = c.ActionWhenFalse.FlagName
                }
            };
        }

        public string ToDisplayString()
        {
            // Kinds that need text fall to "(not configured)" when that text is empty or
            // whitespace. An XPlaneDataRef with no SimData shows "= 1". A DcsCommand shows "=
            // value" only when SimData is set. Flag kinds show "(unnamed)" when FlagName is null.
            var baseAction = Kind switch
            {
                ActionKind.Keyboard when !string.IsNullOrWhiteSpace(KeyboardChord) => $"Key: {KeyboardChord}",
                ActionKind.XPlaneCommand when !string.IsNullOrWhiteSpace(SimEvent)  => $"XP Cmd: {SimEvent}",
                ActionKind.XPlaneDataRef when !string.IsNullOrWhiteSpace(SimEvent)  => $"XP Ref: {SimEvent} = {SimData ?? 1.0}",
                ActionKind.SetFlag    => $"Set Flag: {FlagName ?? "(unnamed)"}",
                ActionKind.ClearFlag  => $"Clear Flag: {FlagName ?? "(unnamed)"}",
                ActionKind.ToggleFlag => $"Toggle Flag: {FlagName ?? "(unnamed)"}",
                ActionKind.LVar when !string.IsNullOrWhiteSpace(SimEvent) => FormatLVar(),
                ActionKind.DcsCommand when !string.IsNullOrWhiteSpace(SimEvent) =>
                    $"DCS: {SimEvent}" + (SimData.HasValue ? $" = {SimData}" : ""),
                ActionKind.SimConnect when !string.IsNullOrWhiteSpace(SimEvent) => FormatSimConnect(),
                ActionKind.BankUp => "Bank ▲",
                ActionKind.BankDown => "Bank ▼",
                ActionKind.BankSet => $"Bank → {(int)(SimData ?? 0) + 1}",
                ActionKind.SwitchToggle => $"Switch Toggle: {(FlagName ?? "(auto)")}",
                ActionKind.VJoyButton => $"vJoy: Device {VJoyDeviceId} Button {VJoyButtonNumber}",
                _ => "(not configured)"
            };

            // Add conditional indicator if present
            if (Conditionals != null && Conditionals.Count > 0)
                baseAction += $" (+{Conditionals.Count} conditional{(Conditionals.Count > 1 ? "s" : "")})";

            // By this point a count suffix has been added when conditionals exist; for example,
            // two conditionals append " (+2 conditionals)" and one appends " (+1 conditional)".
            return baseAction;
        }

        /// <summary>
        /// Describe a SimConnect-kind binding. Recognises L:/A:/B: variable
        /// encodings carrying a <c>|MODE=</c> token so the display names the
        /// variable and its mode instead of the raw token.
        /// </summary>
        private string FormatSimConnect()
        {
            if (string.IsNullOrWhiteSpace(SimEvent)) return "(sim event)";

            // Only text containing "|MODE=" in any case is decoded. Everything else goes straight
            // to the raw display at the end.
            if (SimEvent.IndexOf("|MODE=", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The decoder gets the stored text with LVAR:, AVAR: or BVAR: in front, chosen
                // from its first two characters. Text that starts with anything else skips
                // decoding even when it contains the mode token.
                var prefix = SimEvent.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? "LVAR:"
                           : SimEvent.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? "AVAR:"
                           : SimEvent.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? "BVAR:"
                           : null;
                if (prefix != null &&
                    HangarControl.Services.SimConnect.LVarActionCodec.TryDecode(prefix + SimEvent, out var spec))
                {
                    var modeText = spec.Action switch
                    {
                        HangarControl.Services.SimConnect.LVarActionCodec.Mode.Set       => $"Set {spec.Value}",
                        HangarControl.Services.SimConnect.LVarActionCodec.Mode.Increment => $"Inc {spec.Step}",
                        HangarControl.Services.SimConnect.LVarActionCodec.Mode.Decrement => $"Dec {spec.Step}",
                        HangarControl.Services.SimConnect.LVarActionCodec.Mode.Toggle    => "Toggle",
                        HangarControl.Services.SimConnect.LVarActionCodec.Mode.Pulse     => $"Pulse {spec.PulseMs}ms",
                        _ => "",
                    };
                    // The label comes from the decoded name, not from the prefix chosen above.
                    var prefixLabel = spec.Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? "A:Var"
                                     : spec.Name.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? "B:Event"
                                     : "L:Var";
                    return $"{prefixLabel}: {spec.Name} ({modeText})";
                }
            }

            // This is the fallback for undecodable text. SimData is appended only when it is set
            // and non-zero; for example, SimData 5 gives "EVENT (5)", and SimData 0 shows just
            // "EVENT".
            var display = SimEvent;
            if (SimData.HasValue && SimData.Value != 0) display += $" ({SimData.Value})";
            return display;
        }

        /// <summary>
        /// Unlike FormatSimConnect, this passes SimEvent to the decoder exactly as stored, with no
        /// prefix added and no "|MODE=" check.
        /// </summary>
        private string FormatLVar()
        {
            if (string.IsNullOrWhiteSpace(SimEvent)) return "(L:Var)";
            if (HangarControl.Services.SimConnect.LVarActionCodec.TryDecode(SimEvent, out var spec))
            {
                var mode = spec.Action switch
                {
                    HangarControl.Services.SimConnect.LVarActionCodec.Mode.Set => $"Set {spec.Value}",
                    HangarControl.Services.SimConnect.LVarActionCodec.Mode.Increment => $"Inc {spec.Step}",
                    HangarControl.Services.SimConnect.LVarActionCodec.Mode.Decrement => $"Dec {spec.Step}",
                    HangarControl.Services.SimConnect.LVarActionCodec.Mode.Toggle => "Toggle",
                    HangarControl.Services.SimConnect.LVarActionCodec.Mode.Pulse => $"Pulse {spec.PulseMs}ms",
                    _ => ""
                };
                var prefix = spec.Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? "A:Var"
                           : spec.Name.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? "B:Event"
                           : "L:Var";
                return $"{prefix}: {spec.Name} ({mode})";
            }
            // When decoding fails, the raw stored text is shown after "L:Var: ".
            return "L:Var: " + SimEvent;
        }

        /// <summary>
        /// A binding "fires" an effect when it has a main action <b>or</b> at least one conditional with an action.
        /// </summary>
        public bool HasAction()
        {
            // Any non-empty Conditionals list counts as an action, whatever its entries hold.
            if (Conditionals != null && Conditionals.Count > 0) return true;
            // Bank and SwitchToggle kinds always count, with no field required. For VJoyButton the
            // ids are unsigned, so 0 is the only value that fails the check. None, and any
            // unlisted value, returns false.
            return Kind switch
            {
                ActionKind.SimConnect     => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.Keyboard       => !string.IsNullOrWhiteSpace(KeyboardChord),
                ActionKind.XPlaneCommand  => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.XPlaneDataRef  => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.LVar           => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.DcsCommand     => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.SetFlag or ActionKind.ClearFlag or ActionKind.ToggleFlag => !string.IsNullOrWhiteSpace(FlagName),
                ActionKind.BankUp or ActionKind.BankDown or ActionKind.BankSet => true,
                ActionKind.SwitchToggle => true,
                ActionKind.VJoyButton   => VJoyDeviceId >= 1 && VJoyButtonNumber >= 1,
                _ => false
            };
        }
    }
}
