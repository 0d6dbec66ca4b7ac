/*
 * Persists each profile's encoder setup as an indented camelCase JSON file in that profile's
 * folder, holding enabled device ids, per-direction action bindings and optional per-device speed
 * settings. Load reads the file, rewrites old four-part "ded:" device ids to three parts, and
 * saves straight back when any id changed, so the rewrite happens once. Save creates the folder if
 * needed and overwrites the file. DuplicateToProfile chains Load and Save, deep-copying bindings
 * so the two profiles share no mutable objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Services.SimConnect;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Services.DedicatedEncoders;

public sealed class DedicatedEncoderBindingsStore
{
    /// <summary>Action types for encoder input</summary>
    public enum ActionKind
    {
        None,          // No action - binding will be treated as not configured
        SimConnect,    // SimConnect event (default)
        Keyboard,      // Keyboard chord
        XPlaneCommand, // X-Plane command
        XPlaneDataRef, // X-Plane dataref
        SetFlag,       // Set flag to true
        ClearFlag,     // Set flag to false
        ToggleFlag,    // Toggle flag
        LVar,          // L:VAR calculator code
        DcsCommand,    // DCS command
        SwitchToggle,  // Toggle a switch
        VJoyButton,    // Fire a virtual joystick button
    }

    /// <summary>Encoder binding model</summary>
    public sealed class EncoderBinding
    {
        /// <summary>
        /// Together with EncoderIndex, Ring and Direction this locates the physical input the
        /// binding answers to; Load may rewrite it during migration.
        /// </summary>
        public string DeviceId { get; set; } = "";
        public int EncoderIndex { get; set; }
        public string Ring { get; set; } = "";
        public string Direction { get; set; } = "";
        /// <summary>
        /// Defaults to SimConnect, so a binding with only its location set still reports "(not
        /// configured)" until SimEvent is filled.
        /// </summary>
        public ActionKind Kind { get; set; } = ActionKind.SimConnect;
        public string? SimEvent { get; set; }
        /// <summary>
        /// Defaults to true, and Clone carries the value over.
        /// </summary>
        public bool DcsPulse { get; set; } = true;
        public double? SimData { get; set; }
        public string? KeyboardChord { get; set; }
        public string? FlagName { get; set; }
        public List<ConditionalOperationVm>? Conditionals { get; set; }
        /// <summary>
        /// Both vJoy numbers start at 1, so a new binding switched to VJoyButton already passes
        /// HasAction.
        /// </summary>
        public uint VJoyDeviceId { get; set; } = 1;
        public uint VJoyButtonNumber { get; set; } = 1;

        /// <summary>
        /// With two public constructors, System.Text.Json uses this parameterless one and then sets
        /// properties.
        /// </summary>
        public EncoderBinding() { }

        public EncoderBinding(string deviceId, int encoderIndex, string ring, string direction)
        {
            DeviceId = deviceId;
            EncoderIndex = encoderIndex;
            Ring = ring;
            Direction = direction;
        }

        /// <summary>
        /// Conditionals are rebuilt item by item rather than sharing the list, so editing a clone's
        /// conditionals leaves the source untouched; a null list stays null.
        /// </summary>
        public EncoderBinding Clone() => new()
        {
            DeviceId = DeviceId,
            EncoderIndex = EncoderIndex,
            Ring = Ring,
            Direction = Direction,
            Kind = Kind,
            SimEvent = SimEvent,
            SimData = SimData,
            KeyboardChord = KeyboardChord,
            FlagName = FlagName,
            DcsPulse = DcsPulse,
            VJoyDeviceId = VJoyDeviceId,
            VJoyButtonNumber = VJoyButtonNumber,
            Conditionals = Conditionals != null 
                ? Conditionals.Select(c => CloneConditional(c)).ToList() 
                : null
        };

        /// <summary>
        /// Copies each conditional field by field and gives ActionWhenTrue and ActionWhenFalse
        /// fresh ActionConfig objects, keeping only the listed members; a null action stays null.
        /// </summary>
        private static ConditionalOperationVm CloneConditional(ConditionalOperationVm c) => new()
        {
            ConditionType = c.ConditionType,
            FlagName = c.FlagName,
            VariableName = c.VariableName,
            Operator = c.Operator,
            Value = c.Value,
            ButtonDeviceId = c.ButtonDeviceId,
            ButtonIndex = c.ButtonIndex,
            ButtonState = c.ButtonState,
            ActionWhenTrue = c.ActionWhenTrue != null ? new ActionConfig
            {
                ActionType = c.ActionWhenTrue.ActionType,
                KeyboardChord = c.ActionWhenTrue.KeyboardChord,
                SimEvent = c.ActionWhenTrue.SimEvent,
                SimData = c.ActionWhenTrue.SimData,
                FlagName = c.ActionWhenTrue.FlagName
            } : null,
            ActionWhenFalse = c.ActionWhenFalse != null ? new ActionConfig
            {
                ActionType = c.ActionWhenFalse.ActionType,
                KeyboardChord = c.ActionWhenFalse.KeyboardChord,
                SimEvent = c.ActionWhenFalse.SimEvent,
                SimData = c.ActionWhenFalse.SimData,
                FlagName = c.ActionWhenFalse.FlagName
            } : null
        };

        public string ToDisplayString()
        {
            // Each guarded arm applies only when its text is non-blank; otherwise the switch falls
            // to "(not configured)", so Keyboard with an empty chord shows that.
            var display = Kind switch
            {
                ActionKind.Keyboard when !string.IsNullOrWhiteSpace(KeyboardChord) => "Key: " + KeyboardChord,
                ActionKind.XPlaneCommand when !string.IsNullOrWhiteSpace(SimEvent) => "XP Cmd: " + SimEvent,
                ActionKind.XPlaneDataRef when !string.IsNullOrWhiteSpace(SimEvent) => "XP Ref: " + SimEvent,
                ActionKind.SetFlag => "Set Flag: " + (FlagName ?? "(unnamed)"),
                ActionKind.ClearFlag => "Clear Flag: " + (FlagName ?? "(unnamed)"),
                ActionKind.ToggleFlag => "Toggle Flag: " + (FlagName ?? "(unnamed)"),
                ActionKind.LVar when !string.IsNullOrWhiteSpace(SimEvent) => "L:Var: " + LVarActionCodec.ToFriendlyDisplay(SimEvent),
                ActionKind.DcsCommand when !string.IsNullOrWhiteSpace(SimEvent) => "DCS: " + SimEvent,
                ActionKind.SwitchToggle => "Switch Toggle: " + (FlagName ?? "(auto)"),
                ActionKind.VJoyButton => $"vJoy: Device {VJoyDeviceId} Button {VJoyButtonNumber}",
                ActionKind.SimConnect when !string.IsNullOrWhiteSpace(SimEvent) => SimEvent,
                _ => "(not configured)"
            };

            // Appends a count suffix, e.g. two conditionals give "Key: Ctrl+A (+2 conditionals)",
            // one gives "(+1 conditional)".
            if (Conditionals != null && Conditionals.Count > 0)
                display += $" (+{Conditionals.Count} conditional{(Conditionals.Count > 1 ? "s" : "")})";

            return display;
        }

        public bool HasAction()
        {
            // Any conditional makes the binding count as configured even if Kind is None or its
            // own fields are blank.
            if (Conditionals != null && Conditionals.Count > 0)
                return true;

            // SwitchToggle needs no data and is always configured; VJoyButton needs both numbers
            // nonzero, since a uint cannot be below zero.
            return Kind switch
            {
                ActionKind.SimConnect => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.Keyboard => !string.IsNullOrWhiteSpace(KeyboardChord),
                ActionKind.XPlaneCommand => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.XPlaneDataRef => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.LVar => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.DcsCommand => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.SetFlag or ActionKind.ClearFlag or ActionKind.ToggleFlag => !string.IsNullOrWhiteSpace(FlagName),
                ActionKind.SwitchToggle => true,
                ActionKind.VJoyButton => VJoyDeviceId >= 1 && VJoyButtonNumber >= 1,
                _ => false
            };
        }
    }

    static string ProfileDir(Guid profileId) => StoragePaths.GetProfileFolder(profileId);

    /// <summary>
    /// One file per profile, always named dedicated-encoders.json inside the profile folder.
    /// </summary>
    static string FilePath(Guid profileId) =>
        Path.Combine(ProfileDir(profileId), "dedicated-encoders.json");

    public sealed class EncoderDeviceSettings
    {
        /// <summary>
        /// Speed picks a ratio in GetSpeedFactors; 3 and any value outside 1 to 5 map to (1, 1).
        /// </summary>
        public int Speed { get; set; } = 3;
        public bool AccelerationEnabled { get; set; } = true;
        public int AccelerationMultiplier { get; set; } = 3;

        /// <summary>Get the baseline speed factors (without acceleration)</summary>
        public (int numerator, int denominator) GetSpeedFactors() => Speed switch
        {
            1 => (3, 1),
            2 => (2, 1),
            4 => (1, 2),
            5 => (1, 3),
            _ => (1, 1)  // 1:1 (Normal) or default
        };

        /// <summary>
        /// All three members are value types, so a memberwise copy is fully independent.
        /// </summary>
        public EncoderDeviceSettings Clone() => new()
        {
            Speed = Speed,
            AccelerationEnabled = AccelerationEnabled,
            AccelerationMultiplier = AccelerationMultiplier
        };
    }

    /// <summary>
    /// Lists come through the constructor; DeviceSettings is a settable property, so it stays null
    /// when the file lacks it.
    /// </summary>
    public sealed record State(
        List<string> EnabledDevices,
        List<EncoderBinding> Bindings
    )
    {
        public Dictionary<string, EncoderDeviceSettings>? DeviceSettings { get; set; }
    }

    /// <summary>
    /// Enums are written by name, so files show "VJoyButton" rather than its number.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Any read or parse exception ends in the catch and yields an empty state rather than
    /// propagating; a failed migration Save still returns the migrated state.
    /// </summary>
    public State Load(Guid profileId)
    {
        try
        {
            var path = FilePath(profileId);
            // A profile with no file yet gets fresh empty lists, not null.
            if (!File.Exists(path))
                return new State(new List<string>(), new List<EncoderBinding>());

            var bytes = File.ReadAllBytes(path);
            var s = JsonSerializer.Deserialize<State>(bytes, Json) ?? new State(new List<string>(), new List<EncoderBinding>());
            
            bool needsSave = false;
            
            // Bindings are classes, so assigning DeviceId changes the object held in the list.
            foreach (var binding in s.Bindings)
            {
                var originalDeviceId = binding.DeviceId;
                binding.DeviceId = MigrateDeviceId(binding.DeviceId);
                if (binding.DeviceId != originalDeviceId)
                {
                    needsSave = true;
                }
            }
            
            // Strings must be written back by index, since a foreach variable cannot replace the
            // list element.
            for (int i = 0; i < s.EnabledDevices.Count; i++)
            {
                var originalDeviceId = s.EnabledDevices[i];
                s.EnabledDevices[i] = MigrateDeviceId(s.EnabledDevices[i]);
                if (s.EnabledDevices[i] != originalDeviceId)
                {
                    needsSave = true;
                }
            }
            
            // Writing only when an id changed keeps ordinary loads from touching the file.
            if (needsSave)
            {
                try
                {
                    Save(profileId, s);
                }
                catch
                {
                    // Keep the state that was read; the rewrite is retried on a later load.
                }
            }
            
            return s;
        }
        catch
        {
            return new State(new List<string>(), new List<EncoderBinding>());
        }
    }

    /// <summary>
    /// Only ids beginning with "ded:" in any case and splitting into exactly four colon-separated
    /// parts change: "ded:a:b:c" becomes "ded:a:b"; three-part ids, null and empty pass through
    /// unchanged.
    /// </summary>
    static string MigrateDeviceId(string deviceId)
    {
        if (string.IsNullOrEmpty(deviceId))
            return deviceId;
        
        if (deviceId.StartsWith("ded:", StringComparison.OrdinalIgnoreCase))
        {
            var parts = deviceId.Split(':');
            if (parts.Length == 4)
            {
                return $"{parts[0]}:{parts[1]}:{parts[2]}";
            }
        }
        
        return deviceId;
    }

    public void Save(Guid profileId, State state)
    {
        var dir = ProfileDir(profileId);
        // Creating the folder first lets the first save for a new profile succeed.
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        var path = FilePath(profileId);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state, Json);
        // Replaces any existing file wholesale; nothing is merged.
        File.WriteAllBytes(path, bytes);
    }

    public void DuplicateToProfile(Guid sourceProfileId, Guid targetProfileId)
    {
        // Going through Load means the source gets migrated, and possibly rewritten, before
        // copying.
        var s = Load(sourceProfileId);
        // New lists plus cloned bindings keep the target's state independent of the source's
        // objects.
        var copy = new State(
            new List<string>(s.EnabledDevices),
            s.Bindings.Select(b => b.Clone()).ToList()
        )
        {
            DeviceSettings = s.DeviceSettings?.ToDictionary(kv => kv.Key, kv => kv.Value.Clone())
        };
        // Overwrites any existing bindings file of the target profile.
        Save(targetProfileId, copy);
    }
}
