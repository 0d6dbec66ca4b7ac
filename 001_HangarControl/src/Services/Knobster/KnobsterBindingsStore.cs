/*
 * Persists each profile's Knobster (and serial encoder) setup as an indented camelCase JSON file
 * in that profile's folder: enabled device ids, per-control/direction action bindings and optional
 * per-device speed settings. It mirrors DedicatedEncoderBindingsStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Services.SimConnect;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Services.Knobster;

/// <summary>
/// Each call resolves the profile's file afresh and keeps nothing between calls, so what a Save
/// writes is exactly what the next Load for that profile returns.
/// </summary>
public sealed class KnobsterBindingsStore
{
    /// <summary>Action types for Knobster input (same set as the dedicated encoders)</summary>
    public enum ActionKind
    {
        /// <summary>
        /// Kinds are written by name through the JsonStringEnumConverter, so renaming a member
        /// makes older files fail to deserialize, and Load then falls back to an empty state.
        /// </summary>
        None, SimConnect, Keyboard, XPlaneCommand, XPlaneDataRef, SetFlag, ClearFlag, ToggleFlag,
        LVar, DcsCommand, SwitchToggle, VJoyButton,
    }

    public sealed class KnobsterBinding
    {
        public string DeviceId { get; set; } = "";
        /// <summary>Control name, e.g. "Encoder" or "Button".</summary>
        public string Control { get; set; } = "";
        public string Direction { get; set; } = "";
        /// <summary>
        /// A binding whose JSON omits kind reads back as SimConnect rather than None.
        /// </summary>
        public ActionKind Kind { get; set; } = ActionKind.SimConnect;
        public string? SimEvent { get; set; }
        public bool DcsPulse { get; set; } = true;
        public double? SimData { get; set; }
        public string? KeyboardChord { get; set; }
        public string? FlagName { get; set; }
        public List<ConditionalOperationVm>? Conditionals { get; set; }
        /// <summary>
        /// Both vJoy numbers start at 1, which passes the &gt;= 1 check in HasAction, so a fresh
        /// VJoyButton binding already counts as having an action.
        /// </summary>
        public uint VJoyDeviceId { get; set; } = 1;
        public uint VJoyButtonNumber { get; set; } = 1;

        /// <summary>A deep copy through JSON, so the two share no conditionals.</summary>
        public KnobsterBinding Clone() => JsonSerializer.Deserialize<KnobsterBinding>(JsonSerializer.SerializeToUtf8Bytes(this, Json), Json)!;

        /// <summary>
        /// Guarded cases drop through to "(not configured)" when their text is blank; for example,
        /// Keyboard with an empty chord gives that, not "Key: ".
        /// </summary>
        public string ToDisplayString()
        {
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
            // The suffix is pluralised from the count: 1 gives " (+1 conditional)", 3 gives " (+3
            // conditionals)".
            if (Conditionals != null && Conditionals.Count > 0)
                display += $" (+{Conditionals.Count} conditional{(Conditionals.Count > 1 ? "s" : "")})";
            return display;
        }

        /// <summary>
        /// Any conditional makes the binding count as having an action, whatever its Kind or fields
        /// hold.
        /// </summary>
        public bool HasAction()
        {
            if (Conditionals != null && Conditionals.Count > 0)
                return true;
            // Flag kinds need a name here, even though ToDisplayString shows "(unnamed)" for them;
            // None and any other value give false.
            return Kind switch
            {
                ActionKind.SimConnect or ActionKind.XPlaneCommand or ActionKind.XPlaneDataRef
                    or ActionKind.LVar or ActionKind.DcsCommand => !string.IsNullOrWhiteSpace(SimEvent),
                ActionKind.Keyboard => !string.IsNullOrWhiteSpace(KeyboardChord),
                ActionKind.SetFlag or ActionKind.ClearFlag or ActionKind.ToggleFlag => !string.IsNullOrWhiteSpace(FlagName),
                ActionKind.SwitchToggle => true,
                ActionKind.VJoyButton => VJoyDeviceId >= 1 && VJoyButtonNumber >= 1,
                _ => false
            };
        }
    }

    public sealed class EncoderDeviceSettings
    {
        /// <summary>
        /// With these defaults, GetSpeedFactors returns (1, 1), and acceleration is on at a
        /// multiplier of 3.
        /// </summary>
        public int Speed { get; set; } = 3;
        public bool AccelerationEnabled { get; set; } = true;
        public int AccelerationMultiplier { get; set; } = 3;

        /// <summary>Speed 1..5 as a ratio; 3 and anything else is 1:1.</summary>
        public (int numerator, int denominator) GetSpeedFactors() => Speed switch
        {
            1 => (3, 1),
            2 => (2, 1),
            4 => (1, 2),
            5 => (1, 3),
            _ => (1, 1)
        };
    }

    /// <summary>
    /// DeviceSettings sits outside the constructor parameters, so a file without it loads with a
    /// null dictionary, and callers must allow for that.
    /// </summary>
    public sealed record State(
        List<string> EnabledInputs,
        List<KnobsterBinding> Bindings
    )
    {
        public Dictionary<string, EncoderDeviceSettings>? DeviceSettings { get; set; }
    }

    static string ProfileDir(Guid profileId) => StoragePaths.GetProfileFolder(profileId);

    static string FilePath(Guid profileId) => Path.Combine(ProfileDir(profileId), "knobster.json");

    /// <summary>
    /// The same options serve Clone and the file I/O, so a cloned binding round-trips exactly as
    /// one saved and loaded would.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>A missing or unreadable file gives an empty state.</summary>
    public State Load(Guid profileId)
    {
        // A missing file, an I/O error and malformed JSON all yield the same empty state; a Save
        // after such a Load replaces the unreadable file.
        try
        {
            var path = FilePath(profileId);
            if (!File.Exists(path))
                return new State(new List<string>(), new List<KnobsterBinding>());
            // Deserialize gives null when the file holds the JSON literal null.
            return JsonSerializer.Deserialize<State>(File.ReadAllBytes(path), Json)
                ?? new State(new List<string>(), new List<KnobsterBinding>());
        }
        catch
        {
            return new State(new List<string>(), new List<KnobsterBinding>());
        }
    }

    public void Save(Guid profileId, State state)
    {
        var dir = ProfileDir(profileId);
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        File.WriteAllBytes(FilePath(profileId), JsonSerializer.SerializeToUtf8Bytes(state, Json));
    }

    public void DuplicateToProfile(Guid sourceProfileId, Guid targetProfileId)
    {
        var s = Load(sourceProfileId);
        // The target gets its own lists, cloned bindings and new settings objects, so later edits
        // to either profile's state leave the other alone.
        var copy = new State(new List<string>(s.EnabledInputs), s.Bindings.Select(b => b.Clone()).ToList())
        {
            // ToDictionary throws if two device ids differ only in case, because the comparer
            // ignores case; that comparer lasts only until the copy is saved and reloaded.
            DeviceSettings = s.DeviceSettings?.ToDictionary(kv => kv.Key, kv => new EncoderDeviceSettings
            {
                Speed = kv.Value.Speed,
                AccelerationEnabled = kv.Value.AccelerationEnabled,
                AccelerationMultiplier = kv.Value.AccelerationMultiplier
            }, StringComparer.OrdinalIgnoreCase)
        };
        // The target's existing knobster.json, if any, is overwritten in full.
        Save(targetProfileId, copy);
    }
}
