using System.Diagnostics;
using System.Reflection;
using HangarControl.Devices.Abstractions;
using HangarControl.Input;
using HangarControl.Services;
using HangarControl.Services.Caching;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.Input;
using HangarControl.Services.Knobster;
using HangarControl.Services.Midi;
using Suite.Tests.HangarControl.Core;
using Suite.Tests.HangarControl.Screens;
using Xunit;
using MidiKind = HangarControl.Services.Midi.MidiDeviceBindingsStore.ActionKind;

namespace Suite.Tests.HangarControl.Devices;

/// <summary>
/// The runtimes as MainWindow's auto-start runs them, in the shared home (the layer gate and the runtimes' stores
/// fix their folders on first use): StartForProfile reads the profile's files, then input
/// reaches the runtime's own handler. No Knobster or MIDI port is attached here, so the test hands the event to
/// the handler the runtime hooks to an opened device (MIDI: after the port's token lookup, which MidiTests covers;
/// a MIDI button finds its index through MidiDeviceConfigView, a WPF control this host cannot load, so knobs bound
/// to bank actions switch the banks here).
/// </summary>
[Collection(CoreHome.Name)]
public class DeviceRuntimeTests
{
    private sealed class Port(string id) : IInputDevice
    {
        public DeviceDescriptor Descriptor { get; } = new("test", id, id, DeviceCapabilities.Input);
        public event EventHandler<DeviceInputEvent>? Input { add { } remove { } }
        public void Start() { }
        public void Stop() { }
        public void Dispose() { }
    }

    private static void Feed(object runtime, string handler, params object?[] args) =>
        runtime.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(runtime, args);

    private static bool Flag(string name) => FlagRuntimeService.Instance.GetFlagState(name);

    [Fact]
    public void A_knobster_turn_runs_its_binding_at_the_profiles_speed()
    {
        ScreensHome.Enter();
        Guid profile = Guid.NewGuid();
        string turned = "turned-" + profile, pressed = "pressed-" + profile;
        new KnobsterBindingsStore().Save(profile, new KnobsterBindingsStore.State(new() { "knobster:0" }, new()
        {
            new() { DeviceId = "knobster:0", Control = "encoder_outer", Direction = "cw", Kind = KnobsterBindingsStore.ActionKind.SetFlag, FlagName = turned },
            new() { DeviceId = "knobster:0", Control = "button", Direction = "press", Kind = KnobsterBindingsStore.ActionKind.ToggleFlag, FlagName = pressed },
        })
        { DeviceSettings = new() { ["knobster:0"] = new() { Speed = 1 } } });   // one step per three clicks

        var runtime = KnobsterRuntime.Instance;
        ServiceGate.SetOverride(true);
        runtime.StartForProfile(profile);
        try
        {
            var knob = new Port("knobster:0");
            Feed(runtime, "OnInput", knob, new DeviceInputEvent("encoder_outer", 1, "relative"));
            Feed(runtime, "OnInput", knob, new DeviceInputEvent("encoder_outer", 1, "relative"));
            Assert.False(Flag(turned));
            Feed(runtime, "OnInput", knob, new DeviceInputEvent("encoder_outer", 1, "relative"));
            Assert.True(Flag(turned));

            // A release with no press before it (a bounce) runs nothing; the press runs once.
            Feed(runtime, "OnInput", knob, new DeviceInputEvent("button", 0, "digital"));
            Assert.False(Flag(pressed));
            Feed(runtime, "OnInput", knob, new DeviceInputEvent("button", 1, "digital"));
            Feed(runtime, "OnInput", knob, new DeviceInputEvent("button", 0, "digital"));
            Assert.True(Flag(pressed));
        }
        finally
        {
            runtime.Stop();
            ServiceGate.SetOverride(false);
        }
    }

    [Fact]
    public async Task A_knobster_detent_read_through_DirectInput_turns_one_step()
    {
        ScreensHome.Enter();
        var id = Guid.NewGuid();
        var knob = new SharpDX.DirectInput.AttachedController("Knobster", id, new Guid("0e8a16d0-0000-0000-0000-504944564944"), Array.Empty<Guid>(), buttons: 5);
        SharpDX.DirectInput.Controllers.Attach(knob);
        using var dev = new global::HangarControl.Devices.Knobster.KnobsterDirectInputDevice(new DeviceDescriptor("Knobster", $"knobster_di:{id}", "Knobster", DeviceCapabilities.Input), id);
        var steps = new List<double>();
        dev.Input += (_, e) => { lock (steps) if (e.Control == "encoder_inner") steps.Add(e.Value); };
        try
        {
            dev.Start();
            await Task.Delay(100);
            // One clockwise detent holds its bit across many 2 ms polls.
            knob.SetButton(0, true);
            await Task.Delay(100);
            knob.SetButton(0, false);
            await Task.Delay(100);
            lock (steps) Assert.Equal(new double[] { 1 }, steps);
        }
        finally { SharpDX.DirectInput.Controllers.Detach(knob); }
    }

    [Fact]
    public void Midi_bank_actions_switch_which_binding_a_knob_runs()
    {
        ScreensHome.Enter();
        Guid profile = Guid.NewGuid();
        const string dev = "midi:in:X-TOUCH MINI";
        string Bank(int n) => $"bank{n}-{profile}";
        MidiDeviceBindingsStore.MidiDeviceBinding Knob(string knob, int bank, MidiKind kind) =>
            new() { DeviceId = dev, ControlId = knob, Direction = "cw", Bank = bank, Kind = kind, FlagName = Bank(bank), SimData = 7 };   // only Bank Set reads SimData
        new MidiDeviceBindingsStore().Save(profile, new MidiDeviceBindingsStore.State(new() { dev }, new()
        {
            Knob("enc_a_1", 0, MidiKind.SetFlag), Knob("enc_a_1", 1, MidiKind.SetFlag), Knob("enc_a_1", 2, MidiKind.SetFlag),
            Knob("enc_a_2", 0, MidiKind.BankUp), Knob("enc_a_2", 1, MidiKind.BankSet), Knob("enc_a_2", 2, MidiKind.BankUp),
        })
        { BankCounts = new() { [dev] = 3 } });

        var runtime = MidiRuntime.Instance;
        runtime.StartForProfile(profile);
        try
        {
            void Turn(string knob) => Feed(runtime, "HandleStructuredInput", dev, knob, MidiDeviceDefinition.InputType.EndlessKnob,
                new DeviceInputEvent("1", 1, "midi.cc"), "Relative");

            Turn("enc_a_2");
            Turn("enc_a_1");
            Assert.Equal((false, true), (Flag(Bank(0)), Flag(Bank(1))));

            // Bank 8 of 3 selects the last bank; Bank Up from there wraps to the first.
            Turn("enc_a_2");
            Turn("enc_a_1");
            Assert.True(Flag(Bank(2)));
            Turn("enc_a_2");
            Turn("enc_a_1");
            Assert.True(Flag(Bank(0)));
        }
        finally { runtime.Stop(); }
    }

    [Fact]
    public void A_button_pair_becomes_an_encoder_whose_detents_run_the_cw_binding()
    {
        ScreensHome.Enter();
        Guid profile = Guid.NewGuid(), stick = Guid.NewGuid();
        string heading = "hdg-" + profile;
        new ButtonBindingStore().Save(ScopedIds.ForDevice(profile, stick), new ButtonBindingStore.ButtonBinding
        {
            ButtonIndex = 4,
            Short = new() { Kind = ButtonBindingStore.ActionKind.IncrementHcVar, HcVarName = heading, HcVarValue = 1 },
        });

        var encoder = EncoderManager.Instance.GetOrCreate(stick.ToString(), 4, 5);
        (encoder.PulsesPerDetent, encoder.FastMultiplier, encoder.MinPulseSpacing) = (2, 1, TimeSpan.Zero);
        EncoderRuntime.Instance.Start(profile);
        try
        {
            Assert.True(EncoderManager.Instance.IsEncoderButton(stick, 5));   // the plain button path skips the pair
            foreach (var down in new[] { true, false, true, false, true })
                EncoderManager.Instance.OnButtonChanged(stick.ToString(), 4, down);
            Assert.Equal(1, HcVariableRuntime.Instance.Get(heading));   // two pulses make one detent, the third waits
        }
        finally
        {
            EncoderRuntime.Instance.Stop();
            EncoderManager.Instance.UnregisterEncoder(stick.ToString(), 4, 5);
        }

        // Contact bounce: a pulse within the minimum spacing is dropped.
        var knob = new LogicalEncoder("knob", 0, 1) { MinPulseSpacing = TimeSpan.FromMilliseconds(4) };
        int steps = 0;
        knob.Stepped += d => steps += d;
        long ms = Stopwatch.Frequency / 1000, t = Stopwatch.GetTimestamp();
        knob.OnButtonChanged(0, true, t);
        knob.OnButtonChanged(0, true, t + ms);
        knob.OnButtonChanged(0, true, t + 200 * ms);
        Assert.Equal(2, steps);
    }

    [Fact]
    public void Unregistering_one_encoder_keeps_a_push_button_another_encoder_shares()
    {
        string stick = Guid.NewGuid().ToString();
        EncoderManager.Instance.GetOrCreate(stick, 0, 1, 4);   // outer and inner knob, one push button
        EncoderManager.Instance.GetOrCreate(stick, 2, 3, 4);
        EncoderManager.Instance.UnregisterEncoder(stick, 0, 1);
        Assert.True(EncoderManager.Instance.IsEncoderButton(stick, 4));   // else the plain button path runs it too
        Assert.False(EncoderManager.Instance.IsEncoderButton(stick, 0));
        EncoderManager.Instance.UnregisterEncoder(stick, 2, 3);
    }

    [Fact]
    public void A_controller_is_found_in_the_profiles_that_use_it()
    {
        ScreensHome.Enter();
        var hangar = ScreensHome.NewHangar();
        var stick = ScreensHome.Stick("Stick", 0xB10A);
        Guid profile = ScreensHome.NewProfile(hangar, "C172", null, stick);
        ScreensHome.NewProfile(hangar, "PA28");

        Assert.Equal(new[] { profile }, DeviceIdentityService.FindProfilesUsingDevice(stick.Id));
        Assert.Empty(DeviceIdentityService.FindProfilesUsingDevice(Guid.Empty));   // a controller with no id matches none
        // ReplaceDevice keys bindings through DeviceConfigView (a WPF control), which this test host cannot load.
    }
}
