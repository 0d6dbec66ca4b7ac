/*
 * Fills the MCDU with a fixed home page: a title, a subtitle, a blinking status message, the first
 * connected simulator service and a hint line. Activate stores the screen buffer and driver, sets
 * brightness, turns the LEDs off and draws. OnTick then redraws every 20 ticks, which toggles the
 * status line. SetStatus redraws at once when a screen is attached. Deactivate drops both
 * references, so later redraws do nothing. Key presses are ignored.
 */
using HangarControl.Diagnostics.Services;
using HangarControl.Services.DCS;
using HangarControl.Services.SimConnect;
using HangarControl.Services.XPlane;

namespace HangarControl.Services.WinWing.Providers;

/// <summary>
/// Default MCDU display provider. Shows HangarControl status, simulator connection,
/// and a blinking status message.
/// </summary>
public sealed class HomeMcduProvider : IMcduContentProvider
{
    private const string TAG = "McduHome";

    private McduScreenBuffer? _screen;
    private McduHidDriver? _driver;
    private bool _active;
    /// <summary>
    /// Reset on each Activate. Both the redraw interval in OnTick and the blink phase in
    /// RedrawScreen are derived from it.
    /// </summary>
    private int _animCounter;
    private string _statusText = "WAITING FOR AIRCRAFT";
    private McduHidProtocol.McduColour _statusColour = McduHidProtocol.McduColour.Amber;

    public string ProviderId => "home";
    public string DisplayName => "HangarControl Home";

    public void SetStatus(string text, McduHidProtocol.McduColour colour = McduHidProtocol.McduColour.Amber)
    {
        _statusText = text;
        _statusColour = colour;
        // If no screen is attached, the text is only stored and appears at the next Activate.
        RedrawScreen();
    }

    public void Activate(McduScreenBuffer screen, McduHidDriver driver)
    {
        _screen = screen;
        _driver = driver;
        _animCounter = 0;
        _active = true;

        // Brightness and LEDs are set only on activation. Later redraws touch only the screen
        // buffer.
        driver.SetAllBrightness(60, 60, 60);
        driver.AllLedsOff();
        RedrawScreen();
				HcLog.Trace("Homemcduprovider",$"[{TAG}] Activated");
    }

    public void Deactivate()
    {
        _active = false;
        _screen = null;
        _driver = null;
		HcLog.Trace("Homemcduprovider",$"[{TAG}] Deactivated");
	}

    /// <summary>
    /// Advances the animation counter and redraws the screen every 20 ticks.
    /// </summary>
    public void OnTick()
    {
        if (!_active) return;

        _animCounter++;
        // For example, redraws happen at ticks 20, 40 and 60, with ticks 1–19 left unchanged.
        if (_animCounter % 20 == 0)
        {
            RedrawScreen();
        }
    }

    public void OnKeyDown(McduHidProtocol.McduKey key)
    {
        // Home screen doesn't respond to physical keys
    }

    public void OnKeyUp(McduHidProtocol.McduKey key)
    {
        // Home screen doesn't respond to physical keys
    }

    private void RedrawScreen()
    {
        var screen = _screen;
        if (screen == null) return;

        // Clearing first means any line skipped below, such as a hidden status or an empty sim
        // status, stays blank.
        screen.Clear();

        // Line 0: Title
        screen.Fg(McduHidProtocol.McduColour.White).Large()
            .WriteCentered(0, "HANGARCONTROL");

        // Line 2: Subtitle
        screen.Fg(McduHidProtocol.McduColour.Cyan).Small(true)
            .WriteCentered(2, "MCDU INTERFACE");

        // Line 5: Status message — blink on/off
        if ((_animCounter / 20) % 2 == 0)
        {
            // The status is shown when (_animCounter / 20) is even. For example, ticks 0–19 show
            // it, 20–39 hide it and 40–59 show it again, so each phase lasts one redraw interval.
            screen.Fg(_statusColour).Small(true)
                .WriteCentered(5, _statusText);
        }

        // Line 8: Sim connection status
        var simStatus = GetSimStatus();
        if (!string.IsNullOrEmpty(simStatus))
        {
            screen.Fg(McduHidProtocol.McduColour.Green).Small(true)
                .WriteCentered(8, simStatus);
        }

        // Line 12: Hint
        screen.Fg(McduHidProtocol.McduColour.White).Small(true)
            .WriteCentered(12, "AUTO-DETECT ACTIVE");
    }

    private static string GetSimStatus()
    {
        try
        {
            // The services are checked in a fixed order and the first one enabled and connected
            // wins. Each service instance is touched only when its gate is enabled.
            if (ServiceGate.IsSimConnectEnabled && SimConnectService.Instance.IsConnected)
                return "MSFS CONNECTED";
            if (ServiceGate.IsDcsEnabled && DcsControlService.Instance.IsConnected)
                return "DCS CONNECTED";
            if (ServiceGate.IsXPlaneEnabled && XPlaneService.Instance.IsConnected)
                return "X-PLANE CONNECTED";
            return "AWAITING SIM";
        }
        catch
        {
            return "";
        }
    }
}
