/*
 * Lists the system's MIDI input and output ports as device descriptors and opens them, through
 * NAudio, as input or output devices. Each id is a prefix plus a port name made unique within its
 * list. Every open or probe maps an id back to a port index by rebuilding that name list from the
 * current ports, so a port found by Enumerate is looked up again when it is used. Translate turns
 * incoming MIDI messages into device input events, and outgoing commands become note-on or
 * control-change messages. Failures while listing, opening and probing are caught and give empty
 * results or null; only the input device's Start throws, when its port is gone.
 */
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using NAudio.Midi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Devices.Midi
{
    /// <summary>
    /// MIDI ports through the system's MIDI API (NAudio). Inputs are named "MIDI In: &lt;port&gt;",
    /// outputs "MIDI Out: &lt;port&gt;"; ids carry the port name, so they survive reordering.
    /// Input events: Kind midi.note / midi.cc / midi.pitch / midi.program, Meta["channel"] (1-16).
    /// </summary>
    public sealed class MidiProvider : IDeviceProvider
    {
        private const string MODULE_ID = "MidiProvider";
        private static readonly ILogService? _log = App.Logger;
        /// <summary>
        /// Inputs and outputs are numbered separately by the system, so the prefix keeps an input
        /// and an output with the same port name apart.
        /// </summary>
        private const string InPrefix = "midi:in:", OutPrefix = "midi:out:";

        public static MidiProvider Instance { get; } = new();

        public string ProviderName => "midi";
        /// <summary>
        /// Runs a full enumeration on every read; true when at least one input or output port is
        /// listed.
        /// </summary>
        public bool IsAvailable => Enumerate().Any();

        public IEnumerable<DeviceDescriptor> Enumerate()
        {
            // Filled as it goes, so if listing the outputs throws, the inputs already found are
            // still returned.
            var list = new List<DeviceDescriptor>();
            try
            {
                foreach (var name in PortNames(MidiIn.NumberOfDevices, i => MidiIn.DeviceInfo(i).ProductName))
                    list.Add(new DeviceDescriptor(ProviderName, InPrefix + name, "MIDI In: " + name, DeviceCapabilities.Input));
                foreach (var name in PortNames(MidiOut.NumberOfDevices, i => MidiOut.DeviceInfo(i).ProductName))
                    list.Add(new DeviceDescriptor(ProviderName, OutPrefix + name, "MIDI Out: " + name, DeviceCapabilities.Output));
            }
            catch (Exception ex)
            {
                // No MIDI subsystem (or a driver fault) lists no ports.
                _log?.LogVerbose(MODULE_ID, "MIDI-001", $"MIDI enumeration unavailable: {ex.Message}");
            }
            return list;
        }

        /// <summary>Port names in port order; a repeated name gets " #2", " #3"…</summary>
        private static List<string> PortNames(int count, Func<int, string> nameOf)
        {
            var names = new List<string>();
            // Example with ports "X", "X", "x": the second becomes "X #2". The third clashes
            // case-insensitively with both "x" and "x #2", so it becomes "x #3". There is one name
            // per index, so a name's list position is its port index.
            for (int i = 0; i < count; i++)
            {
                string name = nameOf(i), unique = name;
                for (int n = 2; names.Contains(unique, StringComparer.OrdinalIgnoreCase); n++) unique = $"{name} #{n}";
                names.Add(unique);
            }
            return names;
        }

        private static int PortIndex(string id, string prefix, int count, Func<int, string> nameOf)
        {
            // Returns -1 when the prefix doesn't match or when no current port has that name.
            // Names are rebuilt from the live port list on each call, so an index only holds for
            // the port order at that moment.
            if (!id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return -1;
            return PortNames(count, nameOf).FindIndex(n => string.Equals(n, id.Substring(prefix.Length), StringComparison.OrdinalIgnoreCase));
        }

        private static int InIndex(DeviceDescriptor d) => PortIndex(d.Id, InPrefix, MidiIn.NumberOfDevices, i => MidiIn.DeviceInfo(i).ProductName);
        private static int OutIndex(DeviceDescriptor d) => PortIndex(d.Id, OutPrefix, MidiOut.NumberOfDevices, i => MidiOut.DeviceInfo(i).ProductName);

        /// <summary>The port opens on Start, so a port held by another program fails there.</summary>
        public IInputDevice? OpenInput(DeviceDescriptor descriptor)
        {
            // Only checks that the port exists; no MidiIn is opened until Start, and a missing
            // port returns null.
            try { return InIndex(descriptor) >= 0 ? new MidiInputDevice(descriptor) : null; }
            catch (Exception ex) { _log?.LogWarning(MODULE_ID, "MIDI-010", $"Cannot open {descriptor.DisplayName}: {ex.Message}"); return null; }
        }

        public IOutputDevice? OpenOutput(DeviceDescriptor descriptor)
        {
            try
            {
                int index = OutIndex(descriptor);
                // Unlike inputs, the output port is opened here; the MidiOut is handed to the
                // device, whose Dispose closes it.
                return index >= 0 ? new MidiOutputDevice(descriptor, new MidiOut(index)) : null;
            }
            catch (Exception ex) { _log?.LogWarning(MODULE_ID, "MIDI-011", $"Cannot open {descriptor.DisplayName}: {ex.Message}"); return null; }
        }

        /// <summary>
        /// MIDI ports are not paired into duplex devices; every descriptor gets null.
        /// </summary>
        public IDuplexDevice? OpenDuplex(DeviceDescriptor descriptor) => null;

        /// <summary>The output port with the same port name as an input's display name.</summary>
        public DeviceDescriptor? FindMatchingOutput(string inputDisplayName)
        {
            // Example: "MIDI In: Keys #2" looks for the id "midi:out:Keys #2", so a deduplicated
            // input only matches an output deduplicated the same way. A name without the prefix is
            // used whole, and the result is null when nothing matches.
            string port = inputDisplayName.StartsWith("MIDI In: ", StringComparison.OrdinalIgnoreCase)
                ? inputDisplayName.Substring("MIDI In: ".Length) : inputDisplayName;
            return Enumerate().FirstOrDefault(d => d.Capabilities.HasFlag(DeviceCapabilities.Output)
                && string.Equals(d.Id, OutPrefix + port, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Opens and closes the input port once; false with the reason when it can't be opened.</summary>
        public (bool accessible, string reason) TestInputAccess(DeviceDescriptor descriptor)
        {
            try
            {
                int index = InIndex(descriptor);
                if (index < 0) return (false, "device not found");
                // The using declaration closes the probe port as the method returns, so the test
                // leaves the port free.
                using var probe = new MidiIn(index);
                return (true, "");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        private sealed class MidiInputDevice : IInputDevice
        {
            /// <summary>
            /// Non-null only between a successful Start and Stop, so it also serves as the running
            /// flag.
            /// </summary>
            private MidiIn? _in;
            public DeviceDescriptor Descriptor { get; }
            public event EventHandler<DeviceInputEvent>? Input;

            public MidiInputDevice(DeviceDescriptor descriptor) { Descriptor = descriptor; }

            public void Start()
            {
                if (_in != null) return;
                // The index is resolved again here, so ports added or removed since enumeration
                // are taken into account.
                int index = InIndex(Descriptor);
                if (index < 0) throw new InvalidOperationException("MIDI device not found: " + Descriptor.DisplayName);
                var midiIn = new MidiIn(index);
                // Subscribed before Start so no message arrives unhandled. _in is set last, so if
                // opening or starting throws, the device stays stopped and Start can be tried
                // again.
                midiIn.MessageReceived += OnMessage;
                midiIn.Start();
                _in = midiIn;
            }

            private void OnMessage(object? sender, MidiInMessageEventArgs e)
            {
                var ev = Translate(e.MidiEvent);
                // Message types Translate doesn't handle give null and raise nothing.
                if (ev != null) Input?.Invoke(this, ev);
            }

            public void Stop()
            {
                var midiIn = _in;
                // Cleared before teardown so a repeated Stop or Dispose returns early; errors from
                // Stop are swallowed so the port is still disposed.
                _in = null;
                if (midiIn == null) return;
                midiIn.MessageReceived -= OnMessage;
                try { midiIn.Stop(); } catch { }
                midiIn.Dispose();
            }

            public void Dispose() => Stop();
        }

        /// <summary>A note-off is a note with value 0; pitch bend is 0..16383 under control "pitch".</summary>
        internal static DeviceInputEvent? Translate(MidiEvent? me)
        {
            if (me == null) return null;
            // Every event carries NAudio's channel number in its meta dictionary.
            var meta = new Dictionary<string, object> { ["channel"] = me.Channel };
            // The NoteOff case must come first: a note-off is also a NoteEvent, and the general
            // case would report its release velocity instead of 0. Example: control change 7 with
            // value 100 gives control "7", value 100, kind midi.cc; program change 5 gives control
            // "5" and value 5.
            return me switch
            {
                NoteEvent n when me.CommandCode == MidiCommandCode.NoteOff => new DeviceInputEvent(n.NoteNumber.ToString(), 0, "midi.note", meta),
                NoteEvent n => new DeviceInputEvent(n.NoteNumber.ToString(), n.Velocity, "midi.note", meta),
                ControlChangeEvent cc => new DeviceInputEvent(((int)cc.Controller).ToString(), cc.ControllerValue, "midi.cc", meta),
                PitchWheelChangeEvent p => new DeviceInputEvent("pitch", p.Pitch, "midi.pitch", meta),
                PatchChangeEvent pc => new DeviceInputEvent(pc.Patch.ToString(), pc.Patch, "midi.program", meta),
                _ => null
            };
        }

        private sealed class MidiOutputDevice : IOutputDevice
        {
            private readonly MidiOut _out;
            public DeviceDescriptor Descriptor { get; }

            public MidiOutputDevice(DeviceDescriptor descriptor, MidiOut midiOut) { Descriptor = descriptor; _out = midiOut; }

            /// <summary>midi.note sends a note-on (value = velocity), midi.cc a control change.</summary>
            public void Send(DeviceOutputCommand command)
            {
                // Channel defaults to 1 when Meta, or its "channel" entry, is missing or null.
                int channel = command.Meta != null && command.Meta.TryGetValue("channel", out var ch) && ch != null ? Convert.ToInt32(ch) : 1;
                // Controls that aren't integers are ignored. Value is truncated, so 99.7 sends 99.
                // Example: midi.note with control "60" and value 127 sends a note-on for note 60
                // at velocity 127 on channel 1; other kinds send nothing.
                if (!int.TryParse(command.Control, out int id)) return;
                int value = (int)command.Value;
                if (command.Kind == "midi.note") _out.Send(MidiMessage.StartNote(id, value, channel).RawData);
                else if (command.Kind == "midi.cc") _out.Send(MidiMessage.ChangeControl(id, value, channel).RawData);
            }

            /// <summary>
            /// Closes the port that OpenOutput opened.
            /// </summary>
            public void Dispose() => _out.Dispose();
        }
    }
}
