using System;
using System.Threading;
using HangarControl.Diagnostics.Services;
using HidSharp;

namespace HangarControl.Services.WinWing;

/// <summary>
/// Talks to one WinWing MCDU over HID using <see cref="McduHidProtocol"/>: start-up packets,
/// display frames, legend LEDs, brightness and key reports.
/// </summary>
public sealed class McduHidDriver : IDisposable
{
    private const string MODULE_ID = "McduHidDriver";

    private HidStream _stream;
    /// <summary>Serialises writes from the runtime's tick and from providers' own threads.</summary>
    private readonly object _writeLock = new();
    private readonly byte[] _keyState = new byte[McduHidProtocol.KEY_REPORT_SIZE];
    private Thread? _readThread;
    private volatile bool _running;

    public int ProductId { get; }

    /// <summary>False from a failed write or read until the panel is open again.</summary>
    public bool IsHealthy { get; private set; } = true;

    /// <summary>True while the read thread tries to open the panel again after a failure.</summary>
    public bool IsReconnecting { get; private set; }

    /// <summary>Last frame and brightness sent, resent after a reconnect.</summary>
    private McduScreenBuffer? _lastScreen;
    private (int Keyboard, int Display, int Led)? _brightness;

    /// <summary>Raised on the read thread for every key that goes down (true) or up (false).</summary>
    public event Action<McduHidProtocol.McduKey, bool>? KeyStateChanged;

    public McduHidDriver(HidStream stream, int productId)
    {
        _stream = stream;
        ProductId = productId;
    }

    /// <summary>Sends the start-up sequence and starts reading key reports.</summary>
    public void Start()
    {
        SendInitPackets();
        _running = true;
        _readThread = new Thread(ReadLoop) { Name = $"McduHid-{ProductId:X4}", IsBackground = true };
        _readThread.Start();
    }

    private void SendInitPackets()
    {
        foreach (var hex in McduHidProtocol.GetInitPackets())
            Write(McduHidProtocol.HexToBytes(hex));
    }

    /// <summary>Writes the whole screen and marks it sent.</summary>
    public void SendDisplay(McduScreenBuffer screen)
    {
        lock (_writeLock)
        {
            _lastScreen = screen;
            var packets = screen.ToDisplayPackets();
            for (int i = 0; i < packets.Length; i++)
            {
                if (!Write(packets[i])) return;
                if (i < packets.Length - 1) Thread.Sleep(McduHidProtocol.DISPLAY_SEND_PAUSE_MS);
            }
            screen.MarkSent();
        }
    }

    public void SetLed(McduHidProtocol.McduLed led, bool on) =>
        SendLedPacket(McduHidProtocol.LedIndicatorCodes[(int)led], (byte)(on ? 1 : 0));

    /// <summary>Sets the nine legend LEDs in <see cref="McduHidProtocol.McduLed"/> order.</summary>
    public void SetAllLeds(bool[] states)
    {
        for (int i = 0; i < McduHidProtocol.MCDU_LED_COUNT && i < states.Length; i++)
            SetLed((McduHidProtocol.McduLed)i, states[i]);
    }

    public void AllLedsOff() => SetAllLeds(new bool[McduHidProtocol.MCDU_LED_COUNT]);

    /// <summary>Brightness of the key backlight, the display and the LEDs, each 0–100 %.</summary>
    public void SetAllBrightness(int keyboard, int display, int led)
    {
        _brightness = (keyboard, display, led);
        SendLedPacket(McduHidProtocol.BRIGHTNESS_KEYBOARD, McduHidProtocol.PercentToByte(keyboard));
        SendLedPacket(McduHidProtocol.BRIGHTNESS_DISPLAY, McduHidProtocol.PercentToByte(display));
        SendLedPacket(McduHidProtocol.BRIGHTNESS_LED, McduHidProtocol.PercentToByte(led));
    }

    private void SendLedPacket(byte indicator, byte value)
    {
        var packet = McduHidProtocol.BuildLedPacketTemplate();
        packet[McduHidProtocol.LED_INDICATOR_OFFSET] = indicator;
        packet[McduHidProtocol.LED_VALUE_OFFSET] = value;
        Write(packet);
    }

    private bool Write(byte[] packet)
    {
        if (!IsHealthy) return false;
        try
        {
            lock (_writeLock)
                _stream.Write(packet);
            return true;
        }
        catch (Exception ex)
        {
            IsHealthy = false;
            HcLog.Trace(MODULE_ID, $"[McduHidDriver] Write failed (PID=0x{ProductId:X4}): {ex.Message}");
            return false;
        }
    }

    private void ReadLoop()
    {
        _stream.ReadTimeout = Timeout.Infinite;
        while (_running)
        {
            try
            {
                var report = _stream.Read();
                if (report.Length > 0 && report[0] == McduHidProtocol.KEY_REPORT_ID)
                    ProcessKeyReport(report);
            }
            catch (TimeoutException) { }
            catch (Exception ex)
            {
                if (!_running) return;
                IsHealthy = false;
                HcLog.Trace(MODULE_ID, $"[McduHidDriver] Read failed (PID=0x{ProductId:X4}): {ex.Message}");
                Reconnect();
            }
        }
    }

    /// <summary>
    /// Waits for the panel to come back (unplugged or reset), then opens it again, repeats the
    /// start-up sequence and restores brightness and the last frame.
    /// </summary>
    private void Reconnect()
    {
        IsReconnecting = true;
        try { _stream.Close(); } catch { }
        while (_running)
        {
            Thread.Sleep(2000);
            var stream = WinWingMcduDevice.TryOpenStream(ProductId);
            if (stream == null) continue;
            lock (_writeLock)
            {
                _stream = stream;
                _stream.ReadTimeout = Timeout.Infinite;
                IsHealthy = true;
            }
            SendInitPackets();
            if (_brightness is { } b) SetAllBrightness(b.Keyboard, b.Display, b.Led);
            _lastScreen?.Invalidate();
            Array.Clear(_keyState);
            HcLog.Trace(MODULE_ID, $"[McduHidDriver] Reconnected (PID=0x{ProductId:X4})");
            break;
        }
        IsReconnecting = false;
    }

    /// <summary>Compares a key report with the previous one and raises a change per key.</summary>
    private void ProcessKeyReport(byte[] report)
    {
        foreach (McduHidProtocol.McduKey key in Enum.GetValues(typeof(McduHidProtocol.McduKey)))
        {
            var (flag, offset) = McduHidProtocol.GetKeyFlagAndOffset(key);
            bool now = McduHidProtocol.IsKeyPressed(report, flag, offset);
            bool before = McduHidProtocol.IsKeyPressed(_keyState, flag, offset);
            if (now != before) KeyStateChanged?.Invoke(key, now);
        }
        Array.Copy(report, _keyState, Math.Min(report.Length, _keyState.Length));
    }

    public void Dispose()
    {
        _running = false;
        try { _stream.Close(); } catch { }
        _readThread?.Join(1000);
    }
}
