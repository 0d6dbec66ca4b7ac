/*
 * Fills an MCDU screen with a diagnostic page and steps through the LEDs. Activate stores the
 * screen buffer and HID driver, resets every counter, restarts the uptime stopwatch and draws the
 * fixed labels once. Each OnTick then repaints the value rows, and every 20th tick lights the next
 * LED. Key callbacks only record the key and count presses; the shown values change on the
 * following tick. Deactivate drops both references, so later ticks return at once.
 */
using System.Diagnostics;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.WinWing;

public sealed class TestMcduProvider : IMcduContentProvider
{
    /// <summary>
    /// Restarted by each Activate, so the shown uptime counts from the latest activation rather
    /// than from object creation.
    /// </summary>
    private readonly Stopwatch _uptime = new();
    private McduScreenBuffer? _screen;
    private McduHidDriver? _driver;
    private bool _active;
    private int _tickCount;
    private McduHidProtocol.McduKey? _lastKeyDown;
    private McduHidProtocol.McduKey? _lastKeyUp;
    private int _keyPressCount;
    private bool _ledToggle;
    private int _ledCycleIndex;

    public string ProviderId => "test";
    public string DisplayName => "Test Display";

    public void Activate(McduScreenBuffer screen, McduHidDriver driver)
    {
        _screen = screen;
        _driver = driver;
        _active = true;
        _tickCount = 0;
        _keyPressCount = 0;
        _lastKeyDown = null;
        _lastKeyUp = null;
        _ledToggle = false;
        _ledCycleIndex = 0;
        _uptime.Restart();
        DrawStaticContent();
        HcLog.Trace(nameof(TestMcduProvider), "[TestMcdu] Activated");
    }

    public void Deactivate()
    {
        // After this, OnTick returns early, but the key callbacks do not check _active and still
        // update the last key and the press count.
        _active = false;
        _uptime.Stop();
        _screen = null;
        _driver = null;
        HcLog.Trace(nameof(TestMcduProvider), "[TestMcdu] Deactivated");
    }

    public void OnTick()
    {
        // Ticks before Activate or after Deactivate are ignored because _screen is null then.
        if (!_active || _screen == null) return;
        _tickCount++;
        DrawDynamicContent();
        
        // Cycle LEDs every 20 ticks
        if (_tickCount % 20 == 0)
        {
            // _tickCount is incremented before the test, so the first cycle runs on tick 20, then
            // on ticks 40, 60 and so on.
            CycleLeds();
        }
    }

    public void OnKeyDown(McduHidProtocol.McduKey key)
    {
        // Only the key-down value appears on screen, and it is drawn on the next tick rather than
        // here.
        _lastKeyDown = key;
        _keyPressCount++;
        HcLog.Trace(nameof(TestMcduProvider), $"[TestMcdu] KeyDown: {key}");
    }

    public void OnKeyUp(McduHidProtocol.McduKey key)
    {
        _lastKeyUp = key;
        HcLog.Trace(nameof(TestMcduProvider), $"[TestMcdu] KeyUp: {key}");
    }

    private void DrawStaticContent()
    {
        if (_screen == null) return;
        
        // Clearing first removes earlier content; these labels are drawn only here and are not
        // repainted on tick.
        _screen.Clear();
        
        // Header with large white text
        _screen.Fg(McduHidProtocol.McduColour.White).Large().WriteCentered(0, "HANGARCONTROL");
        _screen.Fg(McduHidProtocol.McduColour.Cyan).Small(true).WriteCentered(1, "MCDU TEST PROVIDER");
        
        // Separator line
        _screen.Fg(McduHidProtocol.McduColour.White).Large().Goto(2, 0).Write("".PadRight(24, '-'));
        
        // Status row labels
        _screen.Fg(McduHidProtocol.McduColour.Amber).Small(true).Goto(4, 0).Write("STATUS");
        // Labels sit on even rows, and DrawDynamicContent writes each value on the odd row below;
        // the tick value shares row 12 with its label.
        _screen.Fg(McduHidProtocol.McduColour.Amber).Small(true).Goto(6, 0).Write("UPTIME");
        _screen.Fg(McduHidProtocol.McduColour.Amber).Small(true).Goto(8, 0).Write("LAST KEY");
        _screen.Fg(McduHidProtocol.McduColour.Amber).Small(true).Goto(10, 0).Write("KEY COUNT");
        _screen.Fg(McduHidProtocol.McduColour.Amber).Small(true).Goto(12, 0).Write("TICK");
        
        // Separator line
        _screen.Fg(McduHidProtocol.McduColour.White).Large().Goto(13, 0).Write("".PadRight(24, '-'));
    }

    private void DrawDynamicContent()
    {
        if (_screen == null) return;
        
        // Status row with large green text
        _screen.Fg(McduHidProtocol.McduColour.Green).Large().Goto(5, 0).Write("CONNECTED               ");
        
        // Uptime with large green text
        var uptime = _uptime.Elapsed;
        // Total minutes are used, so the count runs past 59: 75 s shows 01:15 and 3725 s shows
        // 62:05.
        var uptimeText = $"{(int)uptime.TotalMinutes:D2}:{uptime.Seconds:D2}";
        // Padding to 24 characters overwrites whatever a longer value left on the row during an
        // earlier tick.
        _screen.Fg(McduHidProtocol.McduColour.Green).Large().Goto(7, 0).Write(uptimeText.PadRight(24));
        
        // Last key with large white text
        var lastKeyText = _lastKeyDown?.ToString() ?? "---";
        // Shows "---" until the first key-down after activation.
        _screen.Fg(McduHidProtocol.McduColour.White).Large().Goto(9, 0).Write(lastKeyText.PadRight(24));
        
        // Key count with large white text
        _screen.Fg(McduHidProtocol.McduColour.White).Large().Goto(11, 0).Write(_keyPressCount.ToString().PadRight(24));
        
        // Tick counter
        var tickText = _tickCount.ToString();
        // Right-aligned on row 12, so the counter sits opposite the left-aligned TICK label.
        _screen.Fg(McduHidProtocol.McduColour.Cyan).Small(true).WriteRight(12, tickText);
    }


    private void CycleLeds()
    {
        if (_driver == null) return;
        
        // Cycle through the 9 LEDs one at a time
        var leds = new bool[9];
        // A fresh all-false array plus the modulo lights exactly one LED per call, in the range 0
        // to 8. For example, index 10 lights LED 1.
        leds[_ledCycleIndex % 9] = true;
        
        _ledCycleIndex++;
        _driver.SetAllLeds(leds);
    }
}
