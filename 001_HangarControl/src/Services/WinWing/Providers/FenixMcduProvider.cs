/*
 * Maps a WinWing MCDU panel onto one Fenix A320 CDU. Activate picks CDU 1 or 2 from the device's
 * product id, starts a screen client that fills the shared screen buffer, draws a waiting page and
 * then marks the provider active. Deactivate undoes these steps. Key presses and releases are
 * turned into LVar names through the template tables and written through the bridge as 1 and 0.
 * OnTick is called from outside and polls the LED LVars on every fifth call. The _active flag
 * gates ticks and keys, so nothing is sent before Activate finishes or after Deactivate.
 */
using System;
using System.Collections.Generic;
using HangarControl.Diagnostics.Services;
using static HangarControl.Diagnostics.Services.HcLog;

namespace HangarControl.Services.WinWing.Providers;

/// <summary>
/// Bridges WinWing MCDU hardware to the Fenix A320 MCDU.
///
/// Physical keys are sent as LVars through the bridge (set to 1 on press, 0 on release).
/// MCDU screen content is supplied by the Fenix screen client.
/// Status LEDs are polled from LVar readback.
/// </summary>
public sealed class FenixMcduProvider : IMcduContentProvider
{
    /// <summary>
    /// Used as the bracketed prefix in this provider's log messages.
    /// </summary>
    private const string TAG = "FenixMcdu";

    // ── Key → LVar mapping ───────────────────────────────────────
    // CDU number is substituted at runtime (CDU1 or CDU2).
    // {0} = CDU number (1 or 2).
    private static readonly Dictionary<McduHidProtocol.McduKey, string> KeyToLVar = new()
    {
        // Line select left (6 keys)
        [McduHidProtocol.McduKey.LSK_L1] = "S_CDU{0}_KEY_LSK1L",
        [McduHidProtocol.McduKey.LSK_L2] = "S_CDU{0}_KEY_LSK2L",
        [McduHidProtocol.McduKey.LSK_L3] = "S_CDU{0}_KEY_LSK3L",
        [McduHidProtocol.McduKey.LSK_L4] = "S_CDU{0}_KEY_LSK4L",
        [McduHidProtocol.McduKey.LSK_L5] = "S_CDU{0}_KEY_LSK5L",
        [McduHidProtocol.McduKey.LSK_L6] = "S_CDU{0}_KEY_LSK6L",

        // Line select right (6 keys)
        [McduHidProtocol.McduKey.LSK_R1] = "S_CDU{0}_KEY_LSK1R",
        [McduHidProtocol.McduKey.LSK_R2] = "S_CDU{0}_KEY_LSK2R",
        [McduHidProtocol.McduKey.LSK_R3] = "S_CDU{0}_KEY_LSK3R",
        [McduHidProtocol.McduKey.LSK_R4] = "S_CDU{0}_KEY_LSK4R",
        [McduHidProtocol.McduKey.LSK_R5] = "S_CDU{0}_KEY_LSK5R",
        [McduHidProtocol.McduKey.LSK_R6] = "S_CDU{0}_KEY_LSK6R",

        // Function keys
        [McduHidProtocol.McduKey.Dir]      = "S_CDU{0}_KEY_DIR",
        [McduHidProtocol.McduKey.Prog]     = "S_CDU{0}_KEY_PROG",
        [McduHidProtocol.McduKey.Perf]     = "S_CDU{0}_KEY_PERF",
        [McduHidProtocol.McduKey.Init]     = "S_CDU{0}_KEY_INIT",
        [McduHidProtocol.McduKey.Data]     = "S_CDU{0}_KEY_DATA",
        [McduHidProtocol.McduKey.FPln]     = "S_CDU{0}_KEY_FPLN",
        [McduHidProtocol.McduKey.RadNav]   = "S_CDU{0}_KEY_RAD_NAV",
        [McduHidProtocol.McduKey.FuelPred] = "S_CDU{0}_KEY_FUEL_PRED",
        [McduHidProtocol.McduKey.SecFPln]  = "S_CDU{0}_KEY_SEC_FPLN",
        [McduHidProtocol.McduKey.AtcComm]  = "S_CDU{0}_KEY_ATC_COM",
        [McduHidProtocol.McduKey.McduMenu] = "S_CDU{0}_KEY_MENU",
        [McduHidProtocol.McduKey.Airport]  = "S_CDU{0}_KEY_AIRPORT",

        // Arrow keys
        [McduHidProtocol.McduKey.LeftArrow]  = "S_CDU{0}_KEY_ARROW_LEFT",
        [McduHidProtocol.McduKey.RightArrow] = "S_CDU{0}_KEY_ARROW_RIGHT",
        [McduHidProtocol.McduKey.UpArrow]    = "S_CDU{0}_KEY_ARROW_UP",
        [McduHidProtocol.McduKey.DownArrow]  = "S_CDU{0}_KEY_ARROW_DOWN",

        // Brightness keys
        [McduHidProtocol.McduKey.Brt] = "S_CDU{0}_BRIGHTNESS_UP",
        [McduHidProtocol.McduKey.Dim] = "S_CDU{0}_BRIGHTNESS_DOWN",

        // Numeric keypad (0-9)
        [McduHidProtocol.McduKey.Digit0] = "S_CDU{0}_KEY_0",
        [McduHidProtocol.McduKey.Digit1] = "S_CDU{0}_KEY_1",
        [McduHidProtocol.McduKey.Digit2] = "S_CDU{0}_KEY_2",
        [McduHidProtocol.McduKey.Digit3] = "S_CDU{0}_KEY_3",
        [McduHidProtocol.McduKey.Digit4] = "S_CDU{0}_KEY_4",
        [McduHidProtocol.McduKey.Digit5] = "S_CDU{0}_KEY_5",
        [McduHidProtocol.McduKey.Digit6] = "S_CDU{0}_KEY_6",
        [McduHidProtocol.McduKey.Digit7] = "S_CDU{0}_KEY_7",
        [McduHidProtocol.McduKey.Digit8] = "S_CDU{0}_KEY_8",
        [McduHidProtocol.McduKey.Digit9] = "S_CDU{0}_KEY_9",

        // Decimal point, negative
        [McduHidProtocol.McduKey.DecimalPoint]  = "S_CDU{0}_KEY_DOT",
        [McduHidProtocol.McduKey.PositiveNegative] = "S_CDU{0}_KEY_MINUS",

        // Letter keys
        [McduHidProtocol.McduKey.A] = "S_CDU{0}_KEY_A",
        [McduHidProtocol.McduKey.B] = "S_CDU{0}_KEY_B",
        [McduHidProtocol.McduKey.C] = "S_CDU{0}_KEY_C",
        [McduHidProtocol.McduKey.D] = "S_CDU{0}_KEY_D",
        [McduHidProtocol.McduKey.E] = "S_CDU{0}_KEY_E",
        [McduHidProtocol.McduKey.F] = "S_CDU{0}_KEY_F",
        [McduHidProtocol.McduKey.G] = "S_CDU{0}_KEY_G",
        [McduHidProtocol.McduKey.H] = "S_CDU{0}_KEY_H",
        [McduHidProtocol.McduKey.I] = "S_CDU{0}_KEY_I",
        [McduHidProtocol.McduKey.J] = "S_CDU{0}_KEY_J",
        [McduHidProtocol.McduKey.K] = "S_CDU{0}_KEY_K",
        [McduHidProtocol.McduKey.L] = "S_CDU{0}_KEY_L",
        [McduHidProtocol.McduKey.M] = "S_CDU{0}_KEY_M",
        [McduHidProtocol.McduKey.N] = "S_CDU{0}_KEY_N",
        [McduHidProtocol.McduKey.O] = "S_CDU{0}_KEY_O",
        [McduHidProtocol.McduKey.P] = "S_CDU{0}_KEY_P",
        [McduHidProtocol.McduKey.Q] = "S_CDU{0}_KEY_Q",
        [McduHidProtocol.McduKey.R] = "S_CDU{0}_KEY_R",
        [McduHidProtocol.McduKey.S] = "S_CDU{0}_KEY_S",
        [McduHidProtocol.McduKey.T] = "S_CDU{0}_KEY_T",
        [McduHidProtocol.McduKey.U] = "S_CDU{0}_KEY_U",
        [McduHidProtocol.McduKey.V] = "S_CDU{0}_KEY_V",
        [McduHidProtocol.McduKey.W] = "S_CDU{0}_KEY_W",
        [McduHidProtocol.McduKey.X] = "S_CDU{0}_KEY_X",
        [McduHidProtocol.McduKey.Y] = "S_CDU{0}_KEY_Y",
        [McduHidProtocol.McduKey.Z] = "S_CDU{0}_KEY_Z",

        // Special keys
        [McduHidProtocol.McduKey.Slash] = "S_CDU{0}_KEY_SLASH",
        [McduHidProtocol.McduKey.Space] = "S_CDU{0}_KEY_SPACE",
        [McduHidProtocol.McduKey.Ovfy]  = "S_CDU{0}_KEY_OVFLY",
        [McduHidProtocol.McduKey.Clr]   = "S_CDU{0}_KEY_CLEAR",
    };

    // ── LED status lights ───────────────────────────────────────
    private static readonly Dictionary<McduHidProtocol.McduLed, string> LedToLVar = new()
    {
        [McduHidProtocol.McduLed.Fm1]  = "I_CDU{0}_FM1",
        [McduHidProtocol.McduLed.Fm2]  = "I_CDU{0}_FM2",
        [McduHidProtocol.McduLed.Fm]   = "I_CDU{0}_FM",
        [McduHidProtocol.McduLed.Ind]  = "I_CDU{0}_IND",
        [McduHidProtocol.McduLed.Rdy]  = "I_CDU{0}_RDY",
        [McduHidProtocol.McduLed.Fail] = "I_CDU{0}_FAIL",
        [McduHidProtocol.McduLed.Mcdu] = "I_CDU{0}_MCDU_MENU",
        [McduHidProtocol.McduLed.Menu] = "I_CDU{0}_MCDU_MENU",
        [McduHidProtocol.McduLed.Line] = "I_CDU{0}_DASH",
    };

    // ── State ────────────────────────────────────────────────────

    private McduScreenBuffer? _screen;
    /// <summary>
    /// Kept so OnTick and the LED reads can reach the hardware, and nulled on Deactivate so late
    /// reads do nothing.
    /// </summary>
    private McduHidDriver? _driver;
    /// <summary>
    /// Owned by this provider: created in Activate and stopped and disposed in Deactivate.
    /// </summary>
    private FenixMcduScreenClient? _screenClient;
    /// <summary>
    /// Set only at the end of Activate and cleared first in Deactivate, so key and tick handlers
    /// never run on a half-built state.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Set by Activate to 1 or 2 and substituted for {0} in every template.
    /// </summary>
    private int _cduNumber;
    /// <summary>
    /// Counts OnTick calls since the last LED poll; it is reset to 0 on Activate and after each
    /// poll.
    /// </summary>
    private int _ledPollCounter;

    public string ProviderId => "fenix_a32x";
    public string DisplayName => "Fenix A320 Family";

    public void Activate(McduScreenBuffer screen, McduHidDriver driver)
    {
        _screen = screen;
        _driver = driver;
        _ledPollCounter = 0;

        // Determine CDU number from PID: 0xBB3E = CDU2, anything else = CDU1
        _cduNumber = driver.ProductId == McduHidProtocol.MCDU_PID_FO ? 2 : 1;

        // Start screen client for CDU screen content
        _screenClient = new FenixMcduScreenClient(_cduNumber);
        // Subscribed before Start, so the handler is in place for the first connection.
        _screenClient.OnConnected += () =>
        {
            try
            {
                // Poke brightness up and down to trigger an initial display refresh
                string brtLVar = string.Format(KeyToLVar[McduHidProtocol.McduKey.Brt], _cduNumber);
                string dimLVar = string.Format(KeyToLVar[McduHidProtocol.McduKey.Dim], _cduNumber);

                // Each key gets a 1 then a 0 to mimic a press and release, Brt first and then Dim.
                // The Thread.Sleep calls block the thread that raised OnConnected for about 200 ms
                // in total.
                BridgeService.SetFireAndForget(brtLVar, 1);
                System.Threading.Thread.Sleep(50);
                BridgeService.SetFireAndForget(brtLVar, 0);
                System.Threading.Thread.Sleep(100);
                BridgeService.SetFireAndForget(dimLVar, 1);
                System.Threading.Thread.Sleep(50);
                BridgeService.SetFireAndForget(dimLVar, 0);

                HcLog.Trace("Fenixmcduprovider", "[FenixMcdu] Poked brightness to trigger initial display refresh");
            }
            catch (Exception e)
            {
                // An exception at any step ends the sequence there and is only logged.
                HcLog.Trace("Fenixmcduprovider", $"[{TAG}] Brightness poke failed (bridge not ready?): {e.Message}");
            }
        };
        // The client gets the same buffer that this method writes the placeholder into.
        _screenClient.Start(screen);

        // Initial screen: show disconnected prompt until Fenix connects and sends content
        screen.Clear();
        screen.Fg(McduHidProtocol.McduColour.White).Large().WriteCentered(0, "FENIX A320");
        screen.Fg(McduHidProtocol.McduColour.Cyan).Small(true).WriteCentered(2, $"CDU {_cduNumber}");
        screen.Fg(McduHidProtocol.McduColour.Amber).Small(true).WriteCentered(6, "WAITING FOR");
        screen.Fg(McduHidProtocol.McduColour.Amber).Small(true).WriteCentered(7, "FENIX CONNECTION");
        screen.Fg(McduHidProtocol.McduColour.Green).Small(true).WriteCentered(10, "ws://localhost:8083");

        // Set brightness halo to active
        driver.SetAllBrightness(0x50, 0x50, 0x50);

        // Set last so key events and ticks arriving during setup are ignored.
        _active = true;
        HcLog.Trace("Fenixmcduprovider", $"[{TAG}] Activated for CDU{_cduNumber} (PID=0x{driver.ProductId:X4})");
    }

    public void Deactivate()
    {
        // Cleared before teardown so concurrent ticks or key events return early.
        _active = false;
        // Stop runs before Dispose, and both are skipped if Activate never ran.
        _screenClient?.Stop();
        _screenClient?.Dispose();
        _screenClient = null;
        _screen = null;
        _driver = null;
        HcLog.Trace("Fenixmcduprovider", $"[{TAG}] Deactivated");
    }

    public void OnTick()
    {
        // Does nothing before Activate, after Deactivate, or when no driver is held.
        if (!_active || _driver == null) return;

        _ledPollCounter++;
        // With the counter starting at 0, calls 1 to 4 only count up, and the fifth call polls and
        // resets it.
        if (_ledPollCounter >= 5)
        {
            _ledPollCounter = 0;
            PollLeds();
        }
    }

    private void PollLeds()
    {
        if (_driver == null) return;

        // There is one read per table entry, nine in all. Mcdu and Menu share one LVar, so both
        // LEDs always show the same state.
        foreach (var (led, lvarTemplate) in LedToLVar)
        {
            string lvar = string.Format(lvarTemplate, _cduNumber);
            // PollSingleLed is async void and is not awaited, so all reads of a cycle start at
            // once and finish independently.
            PollSingleLed(led, lvar);
        }
    }

    private async void PollSingleLed(McduHidProtocol.McduLed led, string lvar)
    {
        try
        {
            // The lease is released when the method leaves. When no lease is available the LED is
            // left unchanged.
            using var lease = BridgeService.AcquireLease();
            if (lease == null) return;

            // Any positive value lights the LED, and zero or a negative value turns it off.
            double val = await lease.GetAsync(lvar, 500);
            // The null-conditional covers Deactivate clearing the driver while the read was
            // pending.
            _driver?.SetLed(led, val > 0);
        }
        catch { /* LED read fail is non-critical */ }
    }

    public void OnKeyDown(McduHidProtocol.McduKey key)
    {
        // Keys are dropped while inactive, so nothing is written to the bridge.
        if (!_active) return;

        // For a key that has no template in the table, nothing is sent.
        string? lvar = ResolveLVar(key);
        if (lvar == null)
        {
            HcLog.Trace("Fenixmcduprovider", $"[{TAG}] Unmapped key: {key}");
            return;
        }

        try
        {
            // The LVar stays at 1 until OnKeyUp writes 0 for the same key.
            BridgeService.SetFireAndForget(lvar, 1);
            HcLog.Trace("Fenixmcduprovider", $"[{TAG}] Key DOWN: {key} → {lvar} = 1");
        }
        catch (Exception ex) { HcLog.Trace("Fenixmcduprovider", $"[{TAG}] Key down error: {ex.Message}"); }
    }

    public void OnKeyUp(McduHidProtocol.McduKey key)
    {
        if (!_active) return;

        string? lvar = ResolveLVar(key);
        // Unmapped keys are skipped without logging here, because OnKeyDown already logged them.
        if (lvar == null) return;

        try
        {
            BridgeService.SetFireAndForget(lvar, 0);
            HcLog.Trace("Fenixmcduprovider", $"[{TAG}] Key UP: {key} → {lvar} = 0");
        }
        catch (Exception ex) { HcLog.Trace("Fenixmcduprovider", $"[{TAG}] Key up error: {ex.Message}"); }
    }

    /// <summary>
    /// Resolves a McduKey to its Fenix LVar name, substituting the CDU number.
    /// LVar names use {0} placeholder for CDU number (1 or 2).
    /// </summary>
    private string? ResolveLVar(McduHidProtocol.McduKey key)
    {
        // For example, Dir on CDU 2 resolves to "S_CDU2_KEY_DIR". Keys with no entry return null,
        // and callers treat that as unmapped.
        if (KeyToLVar.TryGetValue(key, out var template))
            return string.Format(template, _cduNumber);
        return null;
    }
}
