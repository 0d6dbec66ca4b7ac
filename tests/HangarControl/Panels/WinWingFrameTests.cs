/*
 * Builds a WinWing FCU bridge over a WinWing device whose two HID ends are the same loopback, then
 * checks what it writes. It looks at a display frame after a speed value is set and flushed, and
 * at LED packets after one LED is set and flushed. It also checks the mapping between encoder
 * control keys and button indices.
 */
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.WinWing;
using HangarControl.Services.WinWing;
using Xunit;

namespace Suite.Tests.HangarControl.Panels;

public class WinWingFrameTests
{
    [Fact]
    public void An_fcu_shows_a_sim_speed_in_seven_segments_and_lights_only_the_set_leds()
    {
        var hid = new LoopbackHid();
        var descriptor = new DeviceDescriptor("WinWing", "winwing:fcu:test", "WinWing FCU", DeviceCapabilities.Output);
        using var bridge = new WinWingFrontpanelBridge(new WinWingDevice(descriptor, hid, hid), descriptor);
        // Clearing here leaves only the packets caused by the calls below.
        hid.Written.Clear();

        bridge.SetDisplayValue("display:spd", 250);
        bridge.FlushDisplay();
        // The display frame is found by its header bytes rather than its position in the log.
        var frame = hid.Written.First(p => p[0] == 0xF0 && p[3] == 0x31);
        Assert.Equal(new byte[] { 0b11010110, 0b10111100, 0b11111010 }, frame[25..28]);   // 2 5 0

        hid.Written.Clear();
        bridge.SetLed("led:ap1", true);
        bridge.FlushLeds();
        // Each LED packet is read as the pair of bytes 7 and 8, the LED and its state, which the
        // assertions below compare against.
        var leds = hid.Written.Where(p => p[0] == 0x02).Select(p => (p[7], p[8])).ToList();
        Assert.Equal(6, leds.Count);                      // all six go out, the unset ones off
        Assert.Equal(new[] { ((byte)5, (byte)1) }, leds.Where(l => l.Item2 == 1));   // AP1
    }

    [Fact]
    public void An_fcu_vs_encoder_index_finds_the_vs_slot_turning_the_right_way()
    {
        var hid = new LoopbackHid();
        var descriptor = new DeviceDescriptor("WinWing", "winwing:fcu:test", "WinWing FCU", DeviceCapabilities.Output);
        using var bridge = new WinWingFrontpanelBridge(new WinWingDevice(descriptor, hid, hid), descriptor);

        // The null-forgiving operator assumes both slots exist; a missing one would fail at the
        // dereference on the following lines.
        var cw = bridge.GetControlSlot("vs_enc_cw")!;
        var ccw = bridge.GetControlSlot("vs_enc_ccw")!;
        Assert.Equal("vs_enc_cw", bridge.GetControlByButtonIndex(cw.ButtonIndex)?.Key);
        Assert.Equal("vs_enc_ccw", bridge.GetControlByButtonIndex(ccw.ButtonIndex)?.Key);
        Assert.True(cw.ButtonIndex > ccw.ButtonIndex);    // CW is the higher index, as on the other encoders
    }
}
