/*
 * Drives the radio, multi and switch panel devices over a LoopbackHid. Byte reports queued on
 * hid.Input come back as named control events, and display calls are checked as feature reports
 * collected in hid.Features. Events go into a BlockingCollection and are taken with a timeout, so
 * an event that never arrives shows up as a wrong entry instead of a hang.
 */
using System.Collections.Concurrent;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.LogitechMultiPanel;
using HangarControl.Devices.LogitechRadioPanel;
using HangarControl.Devices.LogitechSwitchPanel;
using Suite.Tests.HangarControl.Panels;
using Xunit;

namespace Suite.Tests.HangarControl.Devices;

public class LogitechPanelTests
{
    /// <summary>
    /// The provider name serves as the id prefix and the display name, with Duplex capability
    /// because each panel both reports input and takes display writes.
    /// </summary>
    private static DeviceDescriptor Desc(string provider) => new(provider, provider + ":loopback", provider, DeviceCapabilities.Duplex);

    /// <summary>
    /// Locks the Features list while scanning it and retries for up to 3000 ms; returns false if no
    /// written report matches in that time.
    /// </summary>
    private static bool FeatureArrives(LoopbackHid hid, Func<byte[], bool> match) =>
        SpinWait.SpinUntil(() => { lock (hid.Features) return hid.Features.Any(match); }, 3000);

    [Fact]
    public void Radio_panel_reports_selectors_buttons_and_knobs_and_shows_frequencies()
    {
        var hid = new LoopbackHid();
        using var panel = new LogitechRadioPanelDevice(Desc("LogitechRadioPanel"), hid);
        var seen = new BlockingCollection<string>();
        panel.Input += (_, e) => seen.Add(e.Control);
        panel.Start();

        hid.Input.Add(new byte[] { 0, 0x04, 0x40, 0x80 });   // upper NAV1, upper ACT/STBY, lower outer CCW
        // Takes three events, waiting up to 2000 ms for each; a missing event becomes an empty
        // string, so the assertion shows which control did not arrive.
        var controls = Enumerable.Range(0, 3).Select(_ => seen.TryTake(out var c, 2000) ? c : "").ToList();
        Assert.Equal(new[] { "Switch1_NAV1", "ActStdby1", "Encoder2_Outer_CCW" }, controls);

        // "18.025" lights the point on its second digit; a frequency without a point gets one after
        // the third digit; blanks fill from the left.
        panel.SetDisplay(0, "18.025", true);
        panel.SetDisplay(1, "11030", true);
        panel.SetDisplay(2, "42", false);
        // The three five-byte slices from index 1 carry the three SetDisplay calls in order. The
        // length check keeps the slicing in range for shorter reports.
        Assert.True(FeatureArrives(hid, f => f.Length > 15
            && f[1..6].SequenceEqual(new byte[] { 1, 8 | 0xD0, 0, 2, 5 })
            && f[6..11].SequenceEqual(new byte[] { 1, 1, 0xD0, 3, 0 })
            && f[11..16].SequenceEqual(new byte[] { 15, 15, 15, 4, 2 })));
    }

    [Fact]
    public void Multi_panel_rows_and_switch_panel_switches()
    {
        var multiHid = new LoopbackHid();
        using (var multi = new LogitechMultiPanelDevice(Desc("LogitechMultiPanel"), multiHid))
        {
            multi.SetTopRow("-250");
            // The top row is expected in bytes 1 to 5 of a feature report, checked while the multi
            // panel is still open.
            Assert.True(FeatureArrives(multiHid, f => f[1..6].SequenceEqual(new byte[] { 15, 222, 2, 5, 0 })));
        }

        var hid = new LoopbackHid();
        using var panel = new LogitechSwitchPanelDevice(Desc("LogitechSwitchPanel"), hid);
        var seen = new BlockingCollection<string>();
        panel.Input += (_, e) => seen.Add(e.Control);
        panel.Start();
        hid.Input.Add(new byte[] { 0, 0x01, 0x20, 0x04 });   // BAT on, magneto OFF, gear up
        hid.Input.Add(new byte[] { 0, 0x00, 0x20, 0x04 });   // BAT off
        // The first report yields its three set positions and the second changes only the BAT bit,
        // so only Switch_BAT_Off follows.
        var controls = Enumerable.Range(0, 4).Select(_ => seen.TryTake(out var c, 2000) ? c : "").ToList();
        Assert.Equal(new[] { "Switch_BAT_On", "Magneto_OFF", "Gear_UP", "Switch_BAT_Off" }, controls);
    }
}
