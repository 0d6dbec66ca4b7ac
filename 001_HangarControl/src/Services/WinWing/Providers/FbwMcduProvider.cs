/*
 * Bridges a WinWing MCDU hardware unit to SimBridge. Activate keeps the screen buffer and HID
 * driver, paints a waiting splash and starts a screen client that writes SimBridge's MCDU page
 * into that same buffer. The client's DisplayUpdated event only raises a flag, and OnTick later
 * pushes the buffer to the device, so device display writes happen on the tick path. Key presses
 * are translated through a static table into SimBridge key names and sent on a thread-pool task.
 * Deactivate stops and disposes the client and drops every reference, after which OnTick and
 * OnKeyDown return early.
 */
using System;
using System.Collections.Generic;
using HangarControl.Diagnostics.Services;
using static HangarControl.Services.WinWing.McduHidProtocol;

namespace HangarControl.Services.WinWing.Providers;

/// <summary>
/// FlyByWire A32NX MCDU provider.
/// Shows the SimBridge MCDU screen on the hardware display and forwards key presses to SimBridge.
/// </summary>
public sealed class FbwMcduProvider : IMcduContentProvider
{
    private const string TAG = "FbwMcdu";

    public string ProviderId { get; }
    public string DisplayName { get; }

    private McduScreenBuffer? _screen;
    private McduHidDriver? _driver;
    private FbwMcduScreenClient? _screenClient;
    private bool _active;
    private int _ledTickCounter;

    /// <summary>
    /// The event handler sets this and OnTick reads and clears it; volatile so the write from the
    /// client's event is seen by the tick without a lock.
    /// </summary>
    private volatile bool _pendingDisplayUpdate;

    private string _side = "L";
    private bool _captainSide = true;

    public FbwMcduProvider(string providerId = "fbw_a32nx", string displayName = "FlyByWire A32NX")
    {
        ProviderId = providerId;
        DisplayName = displayName;
    }

    public void Activate(McduScreenBuffer screen, McduHidDriver driver)
    {
        _screen = screen;
        _driver = driver;
        // Only the captain product ID counts as captain side; any other PID is treated as the
        // right-hand unit.
        _captainSide = driver.ProductId == MCDU_PID_CAPTAIN;
        _side = _captainSide ? "left" : "right";
        _active = true;

        driver.SetAllBrightness(80, 80, 80);
        driver.AllLedsOff();
        // Brightness and LED reset come before the splash so the unit starts from a known state
        // whatever a previous provider left lit.
        screen.Clear();
        screen.Fg(McduColour.White).Large().WriteCentered(0, "HANGARCONTROL");
        screen.Fg(McduColour.Cyan).Small().WriteCentered(2, DisplayName.ToUpperInvariant());
        screen.Fg(McduColour.Amber).Small().WriteCentered(5, "WAITING FOR SIMBRIDGE");
        screen.Fg(McduColour.White).Small().WriteCentered(7, "ws://localhost:8380");

        // The side flag lets the client pick the left or right MCDU feed, and Start receives the
        // same buffer that OnTick later sends to the device.
        _screenClient = new FbwMcduScreenClient(_captainSide);
        _screenClient.OnConnected += () =>
        {
            HcLog.Trace("Fbwmcduprovider", $"[{TAG}] SimBridge connected, requestUpdate sent automatically");
        };
        // Only a flag is set here; the HID send is left to OnTick rather than done inside the
        // client's callback.
        _screenClient.DisplayUpdated += () => { _pendingDisplayUpdate = true; };
        _screenClient.Start(screen);

        HcLog.Trace("Fbwmcduprovider", $"[{TAG}] Activated: side={_side}, PID=0x{driver.ProductId:X4}");
    }

    public void Deactivate()
    {
        _active = false;
        // Stop precedes Dispose, and the null-conditional calls make a second Deactivate, or one
        // without Activate, harmless.
        _screenClient?.Stop();
        _screenClient?.Dispose();
        _screenClient = null;
        _screen = null;
        _driver = null;
        HcLog.Trace("Fbwmcduprovider", $"[{TAG}] Deactivated");
    }

    public void OnTick()
    {
        // Guards calls made before Activate or after Deactivate.
        if (!_active || _driver == null) return;

        // Push WebSocket display update when screen client has processed
        if (_pendingDisplayUpdate && _screen != null && _driver != null)
        {
            // Clearing the flag before sending means an update that arrives during SendDisplay
            // sets it again and is sent on the next tick, not lost.
            _pendingDisplayUpdate = false;
            // Skips the USB write when the client signalled but the buffer content did not
            // actually change.
            if (_screen.HasChanges())
            {
                _driver.SendDisplay(_screen);
            }
        }
    }

    // Key mapping: HID key → SimBridge HCVAR key name
    private static readonly Dictionary<McduKey, string> KeyMap = new()
    {
        { McduKey.LSK_L1, "LSK1" }, { McduKey.LSK_L2, "LSK2" }, { McduKey.LSK_L3, "LSK3" },
        { McduKey.LSK_L4, "LSK4" }, { McduKey.LSK_L5, "LSK5" }, { McduKey.LSK_L6, "LSK6" },
        { McduKey.LSK_R1, "RSK1" }, { McduKey.LSK_R2, "RSK2" }, { McduKey.LSK_R3, "RSK3" },
        { McduKey.LSK_R4, "RSK4" }, { McduKey.LSK_R5, "RSK5" }, { McduKey.LSK_R6, "RSK6" },
        { McduKey.Dir, "DIR" }, { McduKey.Prog, "PROG" }, { McduKey.Perf, "PERF" },
        { McduKey.Init, "INIT" }, { McduKey.Data, "DATA" }, { McduKey.FPln, "FPLN" },
        { McduKey.RadNav, "RAD" }, { McduKey.FuelPred, "FUEL" }, { McduKey.SecFPln, "SEC" },
        { McduKey.AtcComm, "ATC" }, { McduKey.McduMenu, "MENU" }, { McduKey.Airport, "AIRPORT" },
        { McduKey.Clr, "CLR" }, { McduKey.Del, "DEL" }, { McduKey.Space, "SP" }, { McduKey.Ovfy, "OVFY" },
        { McduKey.PositiveNegative, "PLUSMINUS" }, { McduKey.Slash, "DIV" },
        { McduKey.UpArrow, "UP" }, { McduKey.DownArrow, "DOWN" },
        { McduKey.LeftArrow, "PREVPAGE" }, { McduKey.RightArrow, "NEXTPAGE" },
        { McduKey.Digit0, "0" }, { McduKey.Digit1, "1" }, { McduKey.Digit2, "2" },
        { McduKey.Digit3, "3" }, { McduKey.Digit4, "4" }, { McduKey.Digit5, "5" },
        { McduKey.Digit6, "6" }, { McduKey.Digit7, "7" }, { McduKey.Digit8, "8" },
        { McduKey.Digit9, "9" }, { McduKey.DecimalPoint, "DOT" },
        { McduKey.A, "A" }, { McduKey.B, "B" }, { McduKey.C, "C" }, { McduKey.D, "D" },
        { McduKey.E, "E" }, { McduKey.F, "F" }, { McduKey.G, "G" }, { McduKey.H, "H" },
        { McduKey.I, "I" }, { McduKey.J, "J" }, { McduKey.K, "K" }, { McduKey.L, "L" },
        { McduKey.M, "M" }, { McduKey.N, "N" }, { McduKey.O, "O" }, { McduKey.P, "P" },
        { McduKey.Q, "Q" }, { McduKey.R, "R" }, { McduKey.S, "S" }, { McduKey.T, "T" },
        { McduKey.U, "U" }, { McduKey.V, "V" }, { McduKey.W, "W" }, { McduKey.X, "X" },
        { McduKey.Y, "Y" }, { McduKey.Z, "Z" },
    };

    // LED mapping: HID LED → SimBridge variable name template
    private static readonly Dictionary<McduLed, string> LedMap = new()
    {
        { McduLed.Rdy, "A32NX_MCDU_{0}_EXEC_LIGHT" },
        { McduLed.Ind, "A32NX_MCDU_{0}_MSG_LIGHT" },
        { McduLed.Fail, "A32NX_MCDU_{0}_FMGC_LIGHT" },
        { McduLed.Fm, "A32NX_MCDU_{0}_OFFSET_LIGHT" },
    };

    public void OnKeyDown(McduKey key)
    {
        if (!_active || _screenClient == null) return;
        // Keys absent from KeyMap are logged and dropped.
        if (!KeyMap.TryGetValue(key, out var keyName))
        {
            HcLog.Trace("Fbwmcduprovider", $"[{TAG}] No mapping for key: {key}");
            return;
        }

        HcLog.Trace("Fbwmcduprovider", $"[{TAG}] Key {key} -> {keyName}");
        // The send runs off the caller's thread so the key handler does not wait on the WebSocket
        // round trip.
        System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await _screenClient!.SendKeyAsync(keyName);
            }
            catch (Exception ex)
            {
                // A failed send is logged and not retried, so that key press is lost.
                HcLog.Trace("Fbwmcduprovider", $"[{TAG}] Key send failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// SimBridge receives one event per press, sent on key down; releases need nothing.
    /// </summary>
    public void OnKeyUp(McduKey key) { }
}
