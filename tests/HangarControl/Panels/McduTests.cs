/*
 * Drives the MCDU screen buffer and HID driver against the loopback device. The buffer is checked
 * as a producer of fixed-size display packets. The driver is started, given LED, brightness and
 * display calls, and fed key reports through the loopback input queue, whose KeyStateChanged
 * events the test collects under a lock. A third test makes every write fail and checks that the
 * driver reports itself unhealthy and leaves the buffer's changes pending.
 */
using HangarControl.Services.WinWing;
using Xunit;
using static HangarControl.Services.WinWing.McduHidProtocol;

namespace Suite.Tests.HangarControl.Panels;

public class McduTests
{
    [Fact]
    public void Screen_buffer_encodes_style_and_utf8_into_display_packets()
    {
        var screen = new McduScreenBuffer();
        Assert.Equal(16, screen.ToDisplayPackets().Length); // all ASCII: 336 cells × 3 bytes = 16 × 63

        // Goto, Fg and Small each return the buffer, so the style set in the chain is what the
        // first cell carries when Write puts A there.
        screen.Goto(0, 0).Fg(McduColour.Amber).Small().Write("A");
        var packets = screen.ToDisplayPackets();
        Assert.All(packets, p => Assert.Equal((64, DISPLAY_REPORT_ID), (p.Length, p[0])));
        // Amber on black, small, first cell: 33 + 363 + 1 = 397 = 0x018D.
        Assert.Equal(new byte[] { 0x8D, 0x01, (byte)'A' }, packets[0][1..4]);

        // A two-byte character pushes the frame into a 17th packet; text past the last column is dropped.
        screen.Goto(13, 23).Write("°XYZ");
        packets = screen.ToDisplayPackets();
        // The last cell normally takes 3 bytes; with the two-byte ° it takes 4. The stream grows
        // from 1008 to 1009 bytes and needs a 17th 63-byte payload.
        Assert.Equal(17, packets.Length);
        // The last cell starts at byte 335 × 3 = 1005, and its two style bytes fill 1005 and 1006.
        // The ° bytes 0xC2 and 0xB0 land on 1007 and 1008, which are the last byte of packet 15
        // and the first payload byte of packet 16, so one character can be split across packets.
        Assert.Equal((0xC2, 0xB0), (packets[15][63], packets[16][1]));
    }

    [Fact]
    public void Driver_sends_leds_brightness_and_frames_and_reports_keys()
    {
        var hid = new LoopbackHid();
        using var driver = new McduHidDriver(hid.Open(), MCDU_PID_CAPTAIN);
        var keys = new List<(McduKey, bool)>();
        driver.KeyStateChanged += (k, down) => { lock (keys) keys.Add((k, down)); };
        driver.Start();
        // Start writes the init sequence first, one write per init packet, before any of the calls
        // under test.
        Assert.Equal(GetInitPackets().Length, hid.Written.Count);
        hid.Written.Clear();

        driver.SetLed(McduLed.Fail, true);
        driver.SetAllBrightness(100, 50, 0);
        Assert.Equal(new byte[] { 0x02, 0x32, 0xBB, 0, 0, 0x03, 0x49, LED_FAIL, 1, 0, 0, 0, 0, 0 }, hid.Written[0]);
        // Brightness is passed as percentages and goes out as bytes: 100, 50 and 0 are expected as
        // 255, 127 and 0, one packet each.
        Assert.Equal(new byte[] { 255, 127, 0 }, hid.Written.Skip(1).Select(p => p[LED_VALUE_OFFSET]));

        hid.Written.Clear();
        var screen = new McduScreenBuffer();
        driver.SendDisplay(screen);
        Assert.Equal(16, hid.Written.Count);
        // After a send that goes through, the buffer no longer reports changes.
        Assert.False(screen.HasChanges());

        var report = new byte[KEY_REPORT_SIZE];
        report[0] = KEY_REPORT_ID;
        report[1] = 0x01;                 // LSK L1 down
        hid.Input.Add(report);
        hid.Input.Add(new byte[] { KEY_REPORT_ID });   // a short report: everything up
        // Key events are raised from the driver's reading of the input queue, not from this
        // thread, so the test polls for up to two seconds.
        Assert.True(SpinWait.SpinUntil(() => { lock (keys) return keys.Count == 2; }, 2000));
        Assert.Equal(new[] { (McduKey.LSK_L1, true), (McduKey.LSK_L1, false) }, keys);
    }

    [Fact]
    public void Driver_write_failure_marks_it_unhealthy_instead_of_throwing()
    {
        var hid = new LoopbackHid { FailWrites = true };
        using var driver = new McduHidDriver(hid.Open(), MCDU_PID_FO);
        driver.SetLed(McduLed.Rdy, true);
        var screen = new McduScreenBuffer();
        driver.SendDisplay(screen);
        // The IOException from the loopback write does not escape the driver: neither SetLed nor
        // SendDisplay throws, and IsHealthy turns false.
        Assert.False(driver.IsHealthy);
        Assert.True(screen.HasChanges());   // not marked sent, so it goes out again later
    }
}
