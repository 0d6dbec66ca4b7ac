/*
 * Opens a HID device through HidSharp and reads its input reports on a background thread, but
 * decodes nothing: each non-empty report only produces a verbose log entry, and this class never
 * raises Input. Start opens the stream with a 100 ms read timeout and starts the thread. Stop
 * clears the running flag, waits up to 500 ms and then closes the stream.
 */
using System;
using System.Threading;
using HidSharp;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Devices.Knobster;

/// <summary>
/// Knobster HID fallback. Uses HidSharp for raw HID reads.
/// </summary>
internal sealed class KnobsterHidDevice : IInputDevice
{
    private const string MODULE_ID = "KnobsterHidDevice";

    private static readonly ILogService? _log = App.Logger;

    private readonly HidDevice _hidDevice;
    private HidStream? _stream;
    private Thread? _readThread;
    private volatile bool _running;
    private bool _disposed;

    private byte _lastReport;

    public DeviceDescriptor Descriptor { get; }
    public event EventHandler<DeviceInputEvent>? Input;

    public KnobsterHidDevice(DeviceDescriptor descriptor, HidDevice hidDevice)
    {
        Descriptor = descriptor;
        _hidDevice = hidDevice;
    }

    public void Start()
    {
        if (_running) return;

        try
        {
            if (!_hidDevice.TryOpen(out _stream))
                throw new Exception("Failed to open HID stream for Knobster");

            // The timeout bounds how long Read blocks, so while the device is silent the loop
            // rechecks _running at least this often.
            _stream.ReadTimeout = 100; // 100ms read timeout

            _running = true;
            _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "KnobsterHid-Read" };
            _readThread.Start();

            if (_log != null)
            {
                _log.LogVerbose(MODULE_ID, "KBHD-001", $"Started HID Knobster: {Descriptor.DisplayName}");
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "KBHD-002", "Failed to start HID Knobster", ex);
            throw;
        }
    }

    public void Stop()
    {
        if (!_running) return;
        _running = false;
        // Waits up to 500 ms, longer than the read timeout, before closing the stream the thread
        // may still be reading.
        _readThread?.Join(500);

        // Errors from closing the stream are swallowed so Stop does not throw.
        try
        {
            _stream?.Close();
            _stream = null;
        }
        catch { }

        _log?.LogVerbose(MODULE_ID, "KBHD-003", "Stopped HID Knobster");
    }

    private void ReadLoop()
    {
        // The buffer is sized once to the device's largest input report and reused for every read.
        var maxInputLength = _hidDevice.GetMaxInputReportLength();
        var buffer = new byte[maxInputLength];

        while (_running && _stream != null)
        {
            try
            {
                // HidSharp stream.Read() blocks until data received or timeout
                int bytesRead = _stream.Read(buffer, 0, buffer.Length);
                if (bytesRead > 0)
                {
                    ProcessReport(buffer, bytesRead);
                }
            }
            catch (TimeoutException)
            {
                // Expected during polling — not an error
            }
            catch (Exception ex)
            {
                // A failure after Stop cleared the flag ends the loop; otherwise it is logged as a
                // warning and reading resumes after 50 ms.
                if (!_running) break;
                if (_log != null)
                {
                    _log.LogWarning(MODULE_ID, "KBHD-010", $"HID read error: {ex.Message}");
                }
                Thread.Sleep(50);
            }
        }

        _log?.LogVerbose(MODULE_ID, "KBHD-011", "HID read loop exited");
    }

    private void ProcessReport(byte[] buffer, int length)
    {
        // The report format is not decoded here; only note that data arrived.
        _log?.LogVerbose(MODULE_ID, "KBHD-012", "Knobster HID fallback received data but cannot decode without libknobster.dll");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        _log?.LogVerbose(MODULE_ID, "KBHD-020", "Disposed HID Knobster");
    }
}
