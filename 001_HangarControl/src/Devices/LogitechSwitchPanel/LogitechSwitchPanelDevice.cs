using System;
using System.Linq;
using System.Threading;
using HidSharp;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Devices.Abstractions;
using static HangarControl.Diagnostics.Services.HcLog;

namespace HangarControl.Devices.LogitechSwitchPanel;

/// <summary>
/// Logitech G Flight Switch Panel device.
/// Input: switches and buttons
/// Output: 6 tri-color LEDs (3 gear x 2 colors: green/red)
/// </summary>
public sealed class LogitechSwitchPanelDevice : IDuplexDevice
{
    private const string MODULE_ID = nameof(LogitechSwitchPanelDevice);
    private static readonly ILogService? _log = App.Logger;

    private readonly HidDevice _hidDevice;
    private LogitechPanelLink _link;
    private readonly int _featureLen;
    private Thread? _readThread;
    private volatile bool _running;
    private bool _disposed;

    // Previous state for change detection
    private byte _prevByte1;
    private byte _prevByte2;
    private byte _prevByte3;

    // LED state: 6 bits for gear LEDs
    // Bit 0: NOSE GREEN, Bit 1: LEFT GREEN, Bit 2: RIGHT GREEN
    // Bit 3: NOSE RED, Bit 4: LEFT RED, Bit 5: RIGHT RED
    private byte _ledState;
    /// <summary>
    /// Guards _ledState, which is changed by the public LED setters from any thread and read by
    /// UpdateLeds.
    /// </summary>
    private readonly object _ledLock = new();

    public DeviceDescriptor Descriptor { get; }
    public event EventHandler<DeviceInputEvent>? Input;

    public LogitechSwitchPanelDevice(DeviceDescriptor descriptor, HidDevice hidDevice)
    {
        Descriptor = descriptor;
        _hidDevice = hidDevice;
        // A failed length query leaves _featureLen at 0, which disables LED output in UpdateLeds.
        try { _featureLen = _hidDevice.GetMaxFeatureReportLength(); } catch { _featureLen = 0; }
        _link = CreateLink();
        
        try
        {
            // LEDs are only cleared at startup when the link opened. Otherwise Start tries to open
            // it again.
            if (_link.Open())
            {
                _log?.LogVerbose(MODULE_ID, "LSPD-000", $"FeatureLen={_featureLen}");
                _log?.LogVerbose(MODULE_ID, "LSPD-001", $"Opened Logitech Switch Panel: {descriptor.DisplayName}");
                Initialize();
            }
            else
            {
                _log?.LogError(MODULE_ID, "LSPD-002", $"Failed to open Logitech Switch Panel: {descriptor.DisplayName}");
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "LSPD-003", $"Error opening Logitech Switch Panel: {ex.Message}");
        }
    }

    private LogitechPanelLink CreateLink()
    {
        return new LogitechPanelLink(_hidDevice, MODULE_ID, "LSPD", Descriptor.DisplayName, "gear LEDs");
    }

    private void Initialize()
    {
        try
        {
            // Clear all LEDs on startup
            UpdateLeds();

            _log?.LogVerbose(MODULE_ID, "LSPD-010", "Logitech Switch Panel initialized successfully");
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "LSPD-011", $"Initialize error: {ex.Message}");
        }
    }

    public void Start()
    {
        if (_disposed) throw new ObjectDisposedException(MODULE_ID);
        if (_running) return;

        try
        {
            _log?.LogVerbose(MODULE_ID, "LSPD-020", $"Starting Logitech Switch Panel input: {Descriptor.DisplayName}");

            // Reopen stream if it was closed (e.g., after Stop())
            if (_link.IsClosed)
            {
                _link = CreateLink();
            }

            if (!_link.IsOpen && !_link.Open())
            {
                _log?.LogError(MODULE_ID, "LSPD-021", $"Cannot start: stream not open for {Descriptor.DisplayName}");
                throw new InvalidOperationException("Device stream not open");
            }

            // Set _running before starting the thread, or ReadLoop would see false and exit at
            // once.
            _running = true;
            _readThread = new Thread(ReadLoop)
            {
                Name = $"LogitechSwitchPanel-Input-{Descriptor.Id}",
                IsBackground = true
            };
            _readThread.Start();

            _log?.LogVerbose(MODULE_ID, "LSPD-022", $"Logitech Switch Panel input started: {Descriptor.DisplayName}");
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "LSPD-023", $"Failed to start Logitech Switch Panel input: {Descriptor.DisplayName}", ex);
            // The failure is logged and then rethrown so the caller sees it.
            throw;
        }
    }

    public void Stop()
    {
        if (!_running) return;

        try
        {
            _log?.LogVerbose(MODULE_ID, "LSPD-030", $"Stopping Logitech Switch Panel input: {Descriptor.DisplayName}");
            // Clear the flag and close the link before joining, so the read loop sees both its
            // exit condition and a closed link. Join waits up to 2000 ms and then only warns.
            _running = false;

            _link.Close(500);

            if (_readThread != null && !_readThread.Join(2000))
            {
                _log?.LogWarning(MODULE_ID, "LSPD-031", $"Read thread did not stop gracefully for {Descriptor.DisplayName}");
            }

            _log?.LogVerbose(MODULE_ID, "LSPD-032", $"Logitech Switch Panel input stopped: {Descriptor.DisplayName}");
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "LSPD-033", $"Error stopping Logitech Switch Panel input: {Descriptor.DisplayName}", ex);
        }
    }

    private void ReadLoop()
    {
        _log?.LogVerbose(MODULE_ID, "LSPD-040", $"Switch Panel input read loop started for {Descriptor.DisplayName}");

        // Keep a local copy of the link, because Start can replace _link with a new one. This loop
        // keeps reading from the link it was started with.
        var stream = _link;
        var maxInputReportLen = _hidDevice.GetMaxInputReportLength();
        // Use at least 4 bytes so that data[1]..data[3] are always valid indexes, even if the
        // reported maximum is smaller.
        var bufferSize = Math.Max(maxInputReportLen, 4);
        var data = new byte[bufferSize];

        Trace(MODULE_ID, $"[LSP-DEVICE] MaxInputReportLength={maxInputReportLen}, using buffer size={data.Length}");

        while (_running)
        {
            var n = stream.Read(data, () => _running);
            // A negative count ends the loop. Reads shorter than 4 bytes are only logged.
            if (n < 0) break;
            if (n >= 4)
            {
                // Runs on the read thread, so Input handlers run there too. If a handler throws,
                // the exception is logged here, but the previous-state bytes are not updated. The
                // same changes are then detected again on the next report.
                try { ProcessInputData(data[1], data[2], data[3]); }
                catch (Exception ex) { _log?.LogWarning(MODULE_ID, "LSPD-048", $"Error handling input from {Descriptor.DisplayName}: {ex.Message}"); }
            }
            else if (n > 0)
            {
                _log?.LogVerbose(MODULE_ID, "LSPD-041", $"Unexpected input data length: {n} bytes (expected 4+)");
            }
        }

        _log?.LogVerbose(MODULE_ID, "LSPD-044", $"Switch Panel input read loop ended for {Descriptor.DisplayName}");
    }

    /// <summary>
    /// The previous bytes start at zero. So on the first report, every switch that is already on
    /// raises its _On event, and the current magneto and gear positions are reported.
    /// </summary>
    private void ProcessInputData(byte byte1, byte byte2, byte byte3)
    {
        // Byte 1 switches
        ProcessSwitchBit(byte1, _prevByte1, (byte)0x01, "Switch_BAT");
        ProcessSwitchBit(byte1, _prevByte1, (byte)0x02, "Switch_ALT");
        ProcessSwitchBit(byte1, _prevByte1, (byte)0x04, "Switch_AVIONICS");
        ProcessSwitchBit(byte1, _prevByte1, (byte)0x08, "Switch_FUEL");
        ProcessSwitchBit(byte1, _prevByte1, (byte)0x10, "Switch_DEICE");
        ProcessSwitchBit(byte1, _prevByte1, (byte)0x20, "Switch_PITOT");
        ProcessSwitchBit(byte1, _prevByte1, (byte)0x40, "Switch_COWL");
        ProcessSwitchBit(byte1, _prevByte1, (byte)0x80, "Switch_PANEL");

        // Byte 2 switches
        ProcessSwitchBit(byte2, _prevByte2, (byte)0x01, "Switch_BEACON");
        ProcessSwitchBit(byte2, _prevByte2, (byte)0x02, "Switch_NAV");
        ProcessSwitchBit(byte2, _prevByte2, (byte)0x04, "Switch_STROBE");
        ProcessSwitchBit(byte2, _prevByte2, (byte)0x08, "Switch_TAXI");
        ProcessSwitchBit(byte2, _prevByte2, (byte)0x10, "Switch_LANDING");

        // Magneto (rotary: OFF, R, L, BOTH, START)
        //   OFF:   byte2 bit 0x20 (32)
        //   R:     byte2 bit 0x40 (64)
        //   L:     byte2 bit 0x80 (128)
        //   BOTH:  byte3 bit 0x01 (1)
        //   START: byte3 bit 0x02 (2)
        ProcessMagnetoSwitch(byte2, byte3, _prevByte2, _prevByte3);

        // Byte 3: Gear lever UP/DOWN only
        // UP:   byte3 bit 0x04 (4)
        // DOWN: byte3 bit 0x08 (8)
        ProcessGearLever(byte3, _prevByte3);

        // Update previous state
        _prevByte1 = byte1;
        _prevByte2 = byte2;
        _prevByte3 = byte3;
    }

    private void ProcessSwitchBit(byte current, byte previous, byte mask, string switchName)
    {
        var currentState = (current & mask) != 0;
        var previousState = (previous & mask) != 0;

        if (currentState != previousState)
        {
            var eventName = currentState ? $"{switchName}_On" : $"{switchName}_Off";
            RaiseInputEvent(eventName);
            _log?.LogVerbose(MODULE_ID, "LSPD-050", $"Switch event: {eventName}");
        }
    }

    /// <summary>
    /// Process magneto switch position.
    /// OFF, R, L use byte2 bits, BOTH and START use byte3 bits.
    /// </summary>
    private void ProcessMagnetoSwitch(byte byte2, byte byte3, byte prevByte2, byte prevByte3)
    {
        // Decode current magneto position - priority order: OFF, R, L, BOTH, START
        string? currentPosition = null;
        // If more than one position bit is set, the first match in this order wins. For example,
        // byte2=0x20 with byte3=0x01 decodes as OFF.
        if ((byte2 & 0x20) != 0) currentPosition = "OFF";    // byte2 bit 0x20
        else if ((byte2 & 0x40) != 0) currentPosition = "R"; // byte2 bit 0x40
        else if ((byte2 & 0x80) != 0) currentPosition = "L"; // byte2 bit 0x80
        else if ((byte3 & 0x01) != 0) currentPosition = "BOTH";  // byte3 bit 0x01
        else if ((byte3 & 0x02) != 0) currentPosition = "START"; // byte3 bit 0x02

        // Decode previous magneto position
        string? previousPosition = null;
        if ((prevByte2 & 0x20) != 0) previousPosition = "OFF";
        else if ((prevByte2 & 0x40) != 0) previousPosition = "R";
        else if ((prevByte2 & 0x80) != 0) previousPosition = "L";
        else if ((prevByte3 & 0x01) != 0) previousPosition = "BOTH";
        else if ((prevByte3 & 0x02) != 0) previousPosition = "START";

        // Send change notification
        if (currentPosition != null && currentPosition != previousPosition)
        {
            RaiseInputEvent($"Magneto_{currentPosition}");
            _log?.LogVerbose(MODULE_ID, "LSPD-051", $"Magneto position changed: {previousPosition ?? "unknown"} -> {currentPosition}");
        }

        // Note: We do NOT resend notifications while the switch is held in the same position.
        // Only notify on actual position change to avoid spamming.
    }

    /// <summary>
    /// Process gear lever UP/DOWN only.
    /// </summary>
    private void ProcessGearLever(byte byte3, byte prevByte3)
    {
        // Gear lever UP (byte3 bit 0x04)
        var currentUp = (byte3 & 0x04) != 0;
        var prevUp = (prevByte3 & 0x04) != 0;
        // If UP and DOWN both become set in the same report, only Gear_UP is raised. Each event
        // fires only on a 0-to-1 edge of its bit. Releasing a bit raises nothing.
        if (currentUp && !prevUp)
        {
            RaiseInputEvent("Gear_UP");
            _log?.LogVerbose(MODULE_ID, "LSPD-052", $"Gear lever moved to UP");
            return;
        }

        // Gear lever DOWN (byte3 bit 0x08)
        var currentDown = (byte3 & 0x08) != 0;
        var prevDown = (prevByte3 & 0x08) != 0;
        if (currentDown && !prevDown)
        {
            RaiseInputEvent("Gear_DOWN");
            _log?.LogVerbose(MODULE_ID, "LSPD-053", $"Gear lever moved to DOWN");
        }
    }

    private void RaiseInputEvent(string controlName)
    {
        // The value is always 1.0. On/off state and position are carried in the control name.
        var evt = new DeviceInputEvent(
            control: controlName,
            value: 1.0,
            kind: "Button"
        );
        Input?.Invoke(this, evt);
    }

    public void Send(DeviceOutputCommand command)
    {
        // LED updates are done via SetGearLeds/SetGearLed methods
    }

    /// <summary>
    /// Update LED state by sending feature report to device.
    /// </summary>
    private void UpdateLeds()
    {
        try
        {
            byte[] featureBuffer;
            byte currentState;
            
            // Build the buffer and snapshot the state under the lock, then stage it outside the
            // lock. Device I/O does not hold _ledLock, and the logged value matches the bytes
            // sent.
            lock (_ledLock)
            {
                // Needs room for the report ID plus one LED byte. _featureLen is 0 when the length
                // query failed, so every LED call becomes a no-op.
                if (_featureLen < 2) return;
                
                featureBuffer = new byte[_featureLen];
                // Report ID 0 is in byte 0 and the LED bit mask is in byte 1. The remaining bytes
                // stay zero.
                featureBuffer[0] = 0; // ReportId
                featureBuffer[1] = _ledState;
                currentState = _ledState;
            }
            
            if (_link.Stage(featureBuffer))
            {
                _log?.LogVerbose(MODULE_ID, "LSPD-060", $"LED state updated: 0x{currentState:X2}");
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "LSPD-061", $"Error updating LEDs: {ex.Message}");
        }
    }

    /// <summary>
    /// Set gear LEDs directly using bit mask.
    /// </summary>
    /// <param name="noseGreen">Nose LED green state</param>
    /// <param name="leftGreen">Left LED green state</param>
    /// <param name="rightGreen">Right LED green state</param>
    /// <param name="noseRed">Nose LED red state</param>
    /// <param name="leftRed">Left LED red state</param>
    /// <param name="rightRed">Right LED red state</param>
    public void SetGearLeds(bool noseGreen, bool leftGreen, bool rightGreen, bool noseRed, bool leftRed, bool rightRed)
    {
        lock (_ledLock)
        {
            // This replaces all six bits at once. Passing green and red true for the same gear
            // gives amber.
            _ledState = 0;
            if (noseGreen) _ledState |= 0x01;
            if (leftGreen) _ledState |= 0x02;
            if (rightGreen) _ledState |= 0x04;
            if (noseRed) _ledState |= 0x08;
            if (leftRed) _ledState |= 0x10;
            if (rightRed) _ledState |= 0x20;
        }
        UpdateLeds();
    }

    /// <summary>
    /// Set individual gear LED color.
    /// </summary>
    /// <param name="gear">"N" for nose, "L" for left, "R" for right</param>
    /// <param name="color">"GREEN", "RED", "YELLOW"/"AMBER", or "OFF"</param>
    public void SetGearLed(string gear, string color)
    {
        lock (_ledLock)
        {
            byte greenMask;
            byte redMask;

            // Matching is case-insensitive. An unknown gear returns before the state changes and
            // nothing is sent.
            switch (gear.ToUpperInvariant())
            {
                case "N":
                case "NOSE":
                    greenMask = 0x01;
                    break;
                case "L":
                case "LEFT":
                    greenMask = 0x02;
                    break;
                case "R":
                case "RIGHT":
                    greenMask = 0x04;
                    break;
                default:
                    return; // Invalid gear
            }

            switch (gear.ToUpperInvariant())
            {
                case "N":
                case "NOSE":
                    redMask = 0x08;
                    break;
                case "L":
                case "LEFT":
                    redMask = 0x10;
                    break;
                case "R":
                case "RIGHT":
                    redMask = 0x20;
                    break;
                default:
                    return;
            }

            // Clear both first
            _ledState &= unchecked((byte)~(greenMask | redMask));

            // Set the requested color
            switch (color.ToUpperInvariant())
            {
                case "GREEN":
                    _ledState |= greenMask;
                    break;
                case "RED":
                    _ledState |= redMask;
                    break;
                case "YELLOW":
                // Amber is shown by lighting the green and red bits of the same gear together.
                case "AMBER":
                    _ledState |= greenMask;
                    _ledState |= redMask;
                    break;
                // Any colour not listed, not just "OFF", leaves this gear dark.
                default:
                    // OFF - already cleared above
                    break;
            }
        }
        UpdateLeds();
    }

    /// <summary>
    /// Set all gear LEDs to a single color.
    /// </summary>
    public void SetAllGearLeds(string color)
    {
        // Each call sends its own feature report, so three reports go out.
        SetGearLed("N", color);
        SetGearLed("L", color);
        SetGearLed("R", color);
    }

    /// <summary>
    /// Clear all LEDs.
    /// </summary>
    public void ClearLeds()
    {
        lock (_ledLock)
        {
            _ledState = 0;
        }
        UpdateLeds();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try
        {
            _log?.LogVerbose(MODULE_ID, "LSPD-100", $"Disposing Logitech Switch Panel: {Descriptor.DisplayName}");

            // Clear LEDs before disposal
            ClearLeds();

            Stop();

            // Stop returns early when input was never started, so the link is closed here as well.
            _link.Close(500);

            _log?.LogVerbose(MODULE_ID, "LSPD-101", $"Logitech Switch Panel disposed: {Descriptor.DisplayName}");
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "LSPD-102", $"Error disposing Logitech Switch Panel: {Descriptor.DisplayName}", ex);
        }
    }
}
