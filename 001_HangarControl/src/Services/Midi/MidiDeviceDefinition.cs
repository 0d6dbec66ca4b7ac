using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HangarControl.Services.Midi
{
    /// <summary>
    /// A named MIDI controller in one of its modes: its controls (what each MIDI message means)
    /// and its LED outputs. Definitions are JSON files in the MidiDevices folder beside the program;
    /// a file holds one definition or a list of them (one per mode). A device matches a definition
    /// when its name contains the definition's InstanceName.
    /// </summary>
    public sealed class MidiDeviceDefinition
    {
        private const string MODULE_ID = "MidiDeviceDef";

        public enum InputType { Button, Fader, EndlessKnob }
        public enum MessageKind { Note, CC, Pitch }

        public sealed class ControlDescriptor
        {
            /// <summary>"&lt;kind&gt;_&lt;layer&gt;_&lt;n&gt;", e.g. enc_a_1, encbtn_a_1, btn_b_16, fader_a.</summary>
            public string ControlId { get; set; } = "";
            public string Label { get; set; } = "";
            public string Layer { get; set; } = "";
            public InputType Type { get; set; }
            public MessageKind MsgType { get; set; }
            /// <summary>1-16, as the MIDI provider reports it.</summary>
            public int Channel { get; set; } = 1;
            public int MessageId { get; set; }
        }

        /// <summary>
        /// One group of LEDs: MessageIds[i] lights the input RelatedIds[i] (named LabelIds[i]) of the
        /// kind RelatedInputLabel names; entries without a RelatedInputLabel are mode selectors.
        /// </summary>
        public sealed class MidiOutputDef
        {
            public string Layer { get; set; } = "";
            public MessageKind MessageType { get; set; } = MessageKind.Note;
            public int MessageChannel { get; set; } = 1;
            public List<int> MessageIds { get; set; } = new();
            public List<string> LabelIds { get; set; } = new();
            public List<string>? RelatedIds { get; set; }
            public string? RelatedInputLabel { get; set; }
            public int ValueOn { get; set; } = 127;
            public int ValueOff { get; set; }
            public int ValueBlinkOn { get; set; } = 127;
        }

        public string InstanceName { get; set; } = "";
        public string ModeId { get; set; } = "default";
        public string ModeLabel { get; set; } = "Default";
        /// <summary>"Absolute" (direction from successive values) or "Relative" (1-64 cw, 65-127 ccw).</summary>
        public string EncoderMode { get; set; } = "Absolute";
        public int EncoderNeutralPosition { get; set; } = 64;
        public string InitialLayer { get; set; } = "";
        public bool SupportsBanking { get; set; }
        public int MaxBanks { get; set; } = 1;
        public List<ControlDescriptor> Controls { get; set; } = new();
        public List<MidiOutputDef> Outputs { get; set; } = new();

        public List<ControlDescriptor> GetControls() => Controls;

        /// <summary>The layers in the order their first control appears.</summary>
        public List<string> GetLayers() => Controls.Select(c => c.Layer).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>The same token the runtime builds from an incoming message, e.g. midi.cc?ch=11&amp;cc=1.</summary>
        public static string MakeToken(ControlDescriptor c) => c.MsgType switch
        {
            MessageKind.CC => $"midi.cc?ch={c.Channel}&cc={c.MessageId}",
            MessageKind.Pitch => $"midi.pitch?ch={c.Channel}",
            _ => $"midi.note?ch={c.Channel}&note={c.MessageId}"
        };

        public static string DefinitionsFolder => Path.Combine(AppContext.BaseDirectory, "MidiDevices");

        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            Converters = { new JsonStringEnumConverter() }
        };

        private static List<MidiDeviceDefinition>? _all;

        /// <summary>Every mode defined for this device, longest InstanceName first.</summary>
        public static List<MidiDeviceDefinition> FindAllForDevice(string deviceName)
            => LoadAll().Where(d => !string.IsNullOrEmpty(d.InstanceName)
                    && (deviceName ?? "").Contains(d.InstanceName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.InstanceName.Length).ToList();

        public static MidiDeviceDefinition? FindForDevice(string deviceName) => FindAllForDevice(deviceName).FirstOrDefault();

        private static List<MidiDeviceDefinition> LoadAll()
        {
            if (_all != null) return _all;
            var list = new List<MidiDeviceDefinition>();
            if (Directory.Exists(DefinitionsFolder))
            {
                foreach (var file in Directory.GetFiles(DefinitionsFolder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        var text = File.ReadAllText(file).TrimStart();
                        if (text.StartsWith("["))
                            list.AddRange(JsonSerializer.Deserialize<List<MidiDeviceDefinition>>(text, Json) ?? new());
                        else if (JsonSerializer.Deserialize<MidiDeviceDefinition>(text, Json) is { } one)
                            list.Add(one);
                    }
                    catch (Exception ex)
                    {
                        App.Logger?.LogWarning(MODULE_ID, "MDD-001", $"Skipping MIDI definition {Path.GetFileName(file)}: {ex.Message}");
                    }
                }
            }
            return _all = list;
        }
    }
}
