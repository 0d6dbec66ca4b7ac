/*
 * Opens a WingFlex RMP device over the loopback and checks both directions. Frequency and LED
 * setters stage values that CommitDisplays sends together as a single feature report. Queued input
 * reports come back as Button, Selector and Encoder events.
 */
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.WingFlex;
using Xunit;

namespace Suite.Tests.HangarControl.Panels;

public class WingFlexRmpDeviceTests
{
    private static WingFlexRmpDevice Open(LoopbackHid hid) =>
        new(new DeviceDescriptor("WingFlex", "wingflex:pid:5750", "WingFlex A320 RMP", DeviceCapabilities.Duplex), hid);

    [Fact]
    public void Frequencies_and_leds_go_out_in_one_feature_report()
    {
        var hid = new LoopbackHid();
        using var rmp = Open(hid);
        rmp.SetActiveFrequency(118.025);   // 118024.99… kHz in binary
        rmp.SetStandbyFrequency(121.5);
        rmp.SetLed("vhf1", true);
        rmp.SetLed("ATC_MSG", true);       // both halves of the message light
        rmp.SetLed("NO_SUCH_LED", true);   // ignored
        rmp.CommitDisplays();

        var r = Assert.Single(hid.Features);
        // The active frequency appears one digit per byte as 1 1 8 0 2 5, so the binary value just
        // under 118.025 is rounded rather than cut to 118024.
        Assert.Equal(new byte[] { 1, 1, 8, 0, 2, 5 }, r[13..19]);
        // The standby 121.5 is padded to six digits: 1 2 1 5 0 0.
        Assert.Equal(new byte[] { 1, 2, 1, 5, 0, 0 }, r[21..27]);
        Assert.Equal(new byte[] { 0x02, 0x80, 0x01 }, r[7..10]);
    }

    [Fact]
    public void Buttons_selectors_and_encoders_become_input_events()
    {
        var hid = new LoopbackHid();
        using var rmp = Open(hid);
        var events = new List<DeviceInputEvent>();
        rmp.Input += (_, e) => { lock (events) events.Add(e); };
        rmp.Start();

        var report = new byte[14];
        report[1 + 6] = 0x04;   // VHF2
        report[1 + 9] = 0x02;   // transponder ON
        // 0xFE read as a signed byte is −2, hence the expected encoder value of −2.0.
        report[1 + 11] = 0xFE;  // upper knob two detents back
        hid.Input.Add(report);
        // Events come from the reading started by Start, not from this thread, so the test polls
        // for up to two seconds.
        Assert.True(SpinWait.SpinUntil(() => { lock (events) return events.Count == 3; }, 2000));
        Assert.Equal(new[] { ("VHF2", 1.0, "Button"), ("MODE_SELECTOR", 1.0, "Selector"), ("FREQ_UPPER_ENCODER", -2.0, "Encoder") },
            events.Select(e => (e.Control, e.Value, e.Kind)));
    }
}
