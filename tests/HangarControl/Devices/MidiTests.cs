/*
 * Checks the MIDI path from NAudio events to bound controls. MidiProvider.Translate turns an event
 * into a DeviceInputEvent carrying kind, control, value and a channel entry in Meta. A token built
 * from that event then finds the control in the X-TOUCH MINI definition. Devices without a
 * definition and button ids without a numeric tail are covered as well.
 */
using HangarControl.Devices.Midi;
using HangarControl.Services.Midi;
using NAudio.Midi;
using Xunit;

namespace Suite.Tests.HangarControl.Devices;

public class MidiTests
{
    /// <summary>The runtime's key for an incoming message (MidiRuntime.MakeToken).</summary>
    private static string Token(global::HangarControl.Devices.Abstractions.DeviceInputEvent e) =>
        e.Kind == "midi.cc" ? $"midi.cc?ch={e.Meta!["channel"]}&cc={e.Control}" : $"midi.note?ch={e.Meta!["channel"]}&note={e.Control}";

    [Fact]
    public void A_message_from_the_shipped_controller_maps_to_its_named_control()
    {
        var def = MidiDeviceDefinition.FindForDevice("MIDI In: X-TOUCH MINI");
        Assert.NotNull(def);
        // Keys every control of the definition by its token, so a translated message finds its
        // control id and input type in one lookup.
        var byToken = def!.GetControls().ToDictionary(MidiDeviceDefinition.MakeToken);

        // Channel 11, controller 1, value 70 should resolve to enc_a_1, with the raw value passed
        // through unchanged.
        var knob = MidiProvider.Translate(new ControlChangeEvent(0, 11, (MidiController)1, 70))!;
        var button = MidiProvider.Translate(new NoteOnEvent(0, 11, 40, 127, 0))!;

        Assert.Equal(("enc_a_1", MidiDeviceDefinition.InputType.EndlessKnob), (byToken[Token(knob)].ControlId, byToken[Token(knob)].Type));
        Assert.Equal(70, knob.Value);
        Assert.Equal("btn_b_9", byToken[Token(button)].ControlId);
        Assert.Equal(new[] { "a", "b" }, def.GetLayers());
        Assert.True(def.SupportsBanking);
    }

    [Fact]
    public void Releases_pitch_and_unknown_devices_follow_the_provider_rules()
    {
        // A NoteOff keeps its note number as the control but reports value 0, with channel 3 in
        // Meta.
        var off = MidiProvider.Translate(new NoteEvent(0, 3, MidiCommandCode.NoteOff, 60, 64))!;
        Assert.Equal(("midi.note", "60", 0.0, (object?)3), (off.Kind, off.Control, off.Value, off.Meta!["channel"]));

        // Pitch bend uses the fixed control name pitch and passes the 14-bit value through; 16383
        // is the top of that range.
        var bend = MidiProvider.Translate(new PitchWheelChangeEvent(0, 1, 16383))!;
        Assert.Equal(("midi.pitch", "pitch", 16383.0), (bend.Kind, bend.Control, bend.Value));

        // A controller without a definition runs as a generic one.
        Assert.Empty(MidiDeviceDefinition.FindAllForDevice("MIDI In: Some Keyboard"));
        // An input name with no attached device gets no matching output port.
        Assert.Null(MidiProvider.Instance.FindMatchingOutput("MIDI In: nothing attached"));
    }

    [Fact]
    public void A_button_id_without_a_numeric_tail_keeps_its_stored_index_across_sessions()
    {
        // The indexes such buttons were saved under in an earlier session.
        Assert.Equal(24545, global::HangarControl.Views.Midi.MidiDeviceConfigView.ControlIdToButtonIndex("btn_play"));
        // The expected numbers are the indexes already stored. Changing how ControlIdToButtonIndex
        // derives an index for ids like these would detach bindings saved earlier.
        Assert.Equal(7024, global::HangarControl.Views.Midi.MidiDeviceConfigView.ControlIdToButtonIndex("btn_a_play"));
    }
}
