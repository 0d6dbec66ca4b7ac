/*
 * Reads a Knobster encoder through a DirectInputReader opened by instance GUID and turns its
 * button bits into input events. Start opens the reader against the current process's main window
 * and starts a background thread that polls every few milliseconds. Each snapshot goes through
 * edge detection and raises Input on that thread: buttons 0–3 become ±1 relative steps on the
 * inner and outer encoders, and button 4 becomes a digital press or release. Stop clears the
 * running flag, waits for the thread and then disposes the reader; Dispose runs Stop once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using SharpDX.DirectInput;
using HangarControl.Devices.Abstractions;
using HangarControl.Services.Hardware;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Devices.Knobster;

/// <summary>
/// Input device that polls a Knobster encoder via DirectInput (SharpDX).
/// Used when the native libknobster.dll is not available but the device
/// is enumerated as a DirectInput game controller (HID gamepad compatible mode).
/// </summary>
internal sealed class KnobsterDirectInputDevice : IInputDevice
{
    private const string MODULE_ID = "KnobsterDIDevice";

    private readonly Guid _instanceGuid;
    private DirectInputReader? _reader;
    private Thread? _pollThread;
    /// <summary>
    /// Volatile because Stop writes it on the caller's thread while PollLoop reads it on the poll
    /// thread.
    /// </summary>
    private volatile bool _running;
    private bool _disposed;

    // Encoder button state tracking
    private bool _lastButtonState;
    /// <summary>
    /// Last seen state of buttons 0–3, indexed by the BTN_ constants; IsNewPress reads and
    /// overwrites each slot.
    /// </summary>
    private readonly bool[] _lastRotationState = new bool[4];

    // Button indices
    private const int BTN_INNER_CW = 0;
    private const int BTN_INNER_CCW = 1;
    private const int BTN_OUTER_CW = 2;
    private const int BTN_OUTER_CCW = 3;
    private const int BTN_PUSH = 4;

    private static readonly ILogService? _log = App.Logger;

    public DeviceDescriptor Descriptor { get; }
    public event EventHandler<DeviceInputEvent>? Input;

    public KnobsterDirectInputDevice(DeviceDescriptor descriptor, Guid instanceGuid)
    {
        Descriptor = descriptor;
        _instanceGuid = instanceGuid;
    }

    public void Start()
    {
        // A Start call while already running returns without creating a second reader or poll
        // thread.
        if (_running) return;

        try
        {
            _reader = new DirectInputReader(_instanceGuid);
            var proc = Process.GetCurrentProcess();
            var hwnd = proc.MainWindowHandle;

            if (!_reader.TryOpen(hwnd, out var error))
                throw new Exception($"Failed to open DirectInput device: {error}");

            if (_log != null)
            {
                _log.LogVerbose(MODULE_ID, "KBDI-001", $"Opened Knobster: {Descriptor.DisplayName}, Buttons: {_reader.ButtonCount}");
            }

            // Set before the thread starts so PollLoop's while condition holds on its first check.
            _running = true;
            _pollThread = new Thread(PollLoop) { IsBackground = true, Name = $"Knobster-{_instanceGuid}" };
            _pollThread.Start();
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "KBDI-002", $"Failed to start Knobster: {Descriptor.DisplayName}", ex);
            // On any failure the half-opened reader is released and the exception rethrown,
            // leaving _running false so Start can be tried again.
            _reader?.Dispose();
            _reader = null;
            throw;
        }
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        // Gives the poll loop up to one second to see _running false and exit before the reader it
        // uses is disposed.
        _pollThread?.Join(1000);
        _reader?.Dispose();
        _reader = null;

        if (_log != null)
        {
            _log.LogVerbose(MODULE_ID, "KBDI-003", $"Stopped Knobster: {Descriptor.DisplayName}");
        }
    }

    private void PollLoop()
    {
        _log?.LogVerbose(MODULE_ID, "KBDI-010", "Knobster poll loop started");

        // The loop ends when Stop clears _running or the reader becomes null.
        while (_running && _reader != null)
        {
            try
            {
                var snapshot = _reader.Poll();
                if (snapshot == null)
                {
                    // Device unplugged or lost
                    Thread.Sleep(5);
                    continue;
                }

                ProcessSnapshot(snapshot);

                // A 2 ms pause between good polls; a lost device is retried after 5 ms and an
                // exception after 50 ms.
                Thread.Sleep(2);
            }
            catch (Exception ex)
            {
                // Exceptions raised while stopping end the loop without being logged.
                if (!_running) break;
                _log?.LogError(MODULE_ID, "KBDI-011", "Knobster poll error", ex);
                Thread.Sleep(50);
            }
        }

        _log?.LogVerbose(MODULE_ID, "KBDI-012", "Knobster poll loop exited");
    }

    private void ProcessSnapshot(DeviceSnapshot snapshot)
    {
        var buttons = snapshot.Buttons;
        // Snapshots with fewer than 5 buttons are dropped whole, push button included. Each
        // rotation bit fires one step only when it changes from released to pressed, so a bit
        // held across polls fires once.
        if (buttons == null || buttons.Length < 5) return;

        // Encoder rotation buttons
        if (buttons.Length > BTN_INNER_CW && IsNewPress(BTN_INNER_CW, buttons[BTN_INNER_CW]))
            FireEncoderEvent("encoder_inner", 1);
        if (buttons.Length > BTN_INNER_CCW && IsNewPress(BTN_INNER_CCW, buttons[BTN_INNER_CCW]))
            FireEncoderEvent("encoder_inner", -1);
        if (buttons.Length > BTN_OUTER_CW && IsNewPress(BTN_OUTER_CW, buttons[BTN_OUTER_CW]))
            FireEncoderEvent("encoder_outer", 1);
        if (buttons.Length > BTN_OUTER_CCW && IsNewPress(BTN_OUTER_CCW, buttons[BTN_OUTER_CCW]))
            FireEncoderEvent("encoder_outer", -1);

        // Push button (press and release)
        if (buttons.Length > BTN_PUSH)
        {
            // _lastButtonState starts false, so a released button on the first poll emits nothing
            // and the first press emits 1.0; each later change emits one event, 1.0 for press and
            // 0.0 for release.
            bool pressed = buttons[BTN_PUSH];
            if (pressed != _lastButtonState)
            {
                _lastButtonState = pressed;
                Input?.Invoke(this, new DeviceInputEvent("button", pressed ? 1.0 : 0.0, "digital", new Dictionary<string, object?>
                {
                    ["pressed"] = pressed
                }));

                if (_log != null)
                {
                    _log.LogVerbose(MODULE_ID, "KBDI-020", $"Knobster button: {(pressed ? "pressed" : "released")}");
                }
            }
        }
    }

    /// <summary>
    /// Always stores the new state and returns true only on a released-to-pressed edge. Example:
    /// successive values false, true, true, false, true return true on the second and fifth calls
    /// only.
    /// </summary>
    private bool IsNewPress(int index, bool pressed)
    {
        bool wasPressed = _lastRotationState[index];
        _lastRotationState[index] = pressed;
        return pressed && !wasPressed;
    }

    private void FireEncoderEvent(string control, int delta)
    {
        // Raised on the poll thread; the value is the step +1 or -1, and the same step is stored
        // under "delta".
        Input?.Invoke(this, new DeviceInputEvent(control, (double)delta, "relative", new Dictionary<string, object?>
        {
            ["delta"] = delta
        }));

        if (_log != null)
        {
            _log.LogVerbose(MODULE_ID, "KBDI-021", $"Knobster {control}: {(delta > 0 ? "CW" : "CCW")}");
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        if (_log != null)
        {
            _log.LogVerbose(MODULE_ID, "KBDI-030", $"Disposed Knobster: {Descriptor.DisplayName}");
        }
    }
}
