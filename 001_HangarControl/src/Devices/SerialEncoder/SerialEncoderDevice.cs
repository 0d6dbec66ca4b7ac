/*
 * Turns text lines arriving on a serial port into encoder and button input events. Start opens the
 * port and starts a background thread running ReadLoop. ReadLoop reads newline-terminated lines,
 * trims them and hands them to ProcessLine. ProcessLine matches each line against the configured
 * patterns and raises Input, either with a relative delta for rotation or with a press followed by
 * a release for the button. Stop clears the running flag, closes the port, waits briefly for the
 * thread and disposes the port, and Dispose calls Stop once. Input handlers therefore run on the
 * read thread, not on the thread that called Start.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Devices.SerialEncoder
{
    internal sealed class SerialEncoderDevice : IInputDevice, IDisposable
    {
        private static readonly ILogService _log = App.Logger;
        private const string MODULE_ID = "SerialEncoderDevice";

        private readonly SerialEncoderStore.SerialEncoderEntry _config;
        private SerialPort _port;
        private Thread _readThread;
        /// <summary>
        /// Start and Stop write this from other threads while the read thread checks it on every
        /// pass. Volatile makes a cleared flag visible, so the loop can exit.
        /// </summary>
        private volatile bool _running = false;
        private readonly object _bufferLock = new();
        /// <summary>
        /// The starting value of MinValue lies far in the past, so the first encoder event always
        /// passes the 10 ms throttle.
        /// </summary>
        private DateTime _lastEventTime = DateTime.MinValue;
        private bool _disposed;

        public DeviceDescriptor Descriptor { get; }

        public event EventHandler<DeviceInputEvent>? Input;

        public SerialEncoderDevice(DeviceDescriptor descriptor, SerialEncoderStore.SerialEncoderEntry config)
        {
            Descriptor = descriptor;
            _config = config;
        }

        public void Start()
        {
            // A second Start while running does nothing, so a second port and thread are never
            // created.
            if (_running) return;

            try
            {
                _port = new SerialPort(_config.ComPort, _config.BaudRate)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 100,
                    DtrEnable = false,
                    RtsEnable = false,
                    NewLine = "\n"
                };
                _port.Open();
                // The flag is set before the thread starts because ReadLoop exits at once if it
                // sees false.
                _running = true;

                _readThread = new Thread(ReadLoop)
                {
                    IsBackground = true,
                    Name = $"SerialEncoder-{_config.ComPort}"
                };
                _readThread.Start();

                _log?.LogVerbose(MODULE_ID, "SED-001", $"Started serial encoder: {_config.Name} on {_config.ComPort}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "SED-002", $"Failed to start serial encoder on {_config.ComPort}", ex);
                // Any port created before the failure is released, and the exception is rethrown
                // so the caller sees why the device did not start.
                _port?.Dispose();
                _port = null;
                throw;
            }
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;

            // The fields are copied to locals and cleared first, so the cleanup below works on the
            // captured objects while the fields already read as stopped.
            var port = _port;
            var thread = _readThread;
            _port = null;
            _readThread = null;

            // The port is closed before joining so a read in progress can end. The thread gets at
            // most 500 ms to finish, and any error during shutdown is ignored.
            try { port?.Close(); } catch { }
            try { thread?.Join(500); } catch { }
            try { port?.Dispose(); } catch { }

            _log?.LogVerbose(MODULE_ID, "SED-003", $"Stopped serial encoder: {_config.Name}");
        }

        private void ReadLoop()
        {
            // The loop works on the port captured at thread start, so Stop clearing the field
            // cannot cause a null dereference here.
            var port = _port;
            int consecutiveFailures = 0;
            const int MaxConsecutiveFailures = 20;
            while (_running && port != null)
            {
                try
                {
                    string line = port.ReadLine();
                    // A successful read resets the count, so only errors in an unbroken run count
                    // toward the limit.
                    consecutiveFailures = 0;
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        try { ProcessLine(line.Trim()); }
                        catch (Exception handlerEx)
                        {
                            // A single malformed line must not kill the read loop
                            // or the device would need an app restart to recover.
                            _log?.LogWarning(MODULE_ID, "SED-012", $"Serial encoder input handling failed: {handlerEx.GetType().Name}: {handlerEx.Message}");
                        }
                    }
                }
                catch (TimeoutException) { /* expected, no data */ }
                catch (Exception ex)
                {
                    // An exception after Stop is the expected result of closing the port, so the
                    // loop ends quietly.
                    if (!_running) break;
                    bool disconnected = false;
                    try { disconnected = !port.IsOpen; } catch { disconnected = true; }
                    // The loop gives up at once if the port is no longer open or its state cannot
                    // be read. Otherwise it gives up after 20 non-timeout errors in a row. For
                    // example, 19 errors, then a good line, then 19 more errors never end the
                    // loop.
                    if (disconnected || ++consecutiveFailures >= MaxConsecutiveFailures)
                    {
                        _log?.LogWarning(MODULE_ID, "SED-011",
                            $"Serial encoder {_config.Name} on {_config.ComPort} stopped responding " +
                            $"({ex.GetType().Name}: {ex.Message}). Reconnect it and restart the service or switch profiles to open it again.");
                        break;
                    }
                    _log?.LogWarning(MODULE_ID, "SED-010", $"Serial read error: {ex.GetType().Name}: {ex.Message}");
                    // A short pause keeps a port that keeps failing from spinning the loop.
                    try { Thread.Sleep(50); } catch { }
                }
            }
        }

        private void ProcessLine(string line)
        {
            _log?.LogVerbose(MODULE_ID, "SED-LINE", $"RX: {line}");

            var pat = _config.Patterns;
            // Patterns are checked in this order and only the first match fires, so if two
            // patterns share the same text the earlier one wins. A line that matches none is
            // ignored.
            if (MatchesPattern(line, pat.InnerCW))
                FireEncoderEvent("encoder_inner", 1);
            else if (MatchesPattern(line, pat.InnerCCW))
                FireEncoderEvent("encoder_inner", -1);
            else if (MatchesPattern(line, pat.OuterCW))
                FireEncoderEvent("encoder_outer", 1);
            else if (MatchesPattern(line, pat.OuterCCW))
                FireEncoderEvent("encoder_outer", -1);
            else if (MatchesPattern(line, pat.Button))
            {
                FireButtonEvent(true);
                // The press and release are raised 50 ms apart on the read thread, so no further
                // lines are read during that time.
                Thread.Sleep(50);
                FireButtonEvent(false);
            }
        }

        private bool MatchesPattern(string line, string? pattern)
        {
            // Null or empty patterns never match. A pattern of only spaces trims to empty and also
            // never matches, because blank lines never reach this method.
            if (string.IsNullOrEmpty(pattern)) return false;
            // The incoming line is already trimmed, and the comparison ignores case.
            return line.Equals(pattern.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void FireEncoderEvent(string control, int delta)
        {
            var now = DateTime.UtcNow;
            // Encoder events less than 10 ms after the previous one are dropped, across both
            // encoders and both directions. For example, events at 0, 4 and 12 ms raise the first
            // and third, since 12 − 0 ≥ 10. Button events are not throttled.
            if ((now - _lastEventTime).TotalMilliseconds < 10) return;
            _lastEventTime = now;

            Input?.Invoke(this, new DeviceInputEvent(
                control, delta, "relative",
                new Dictionary<string, object?> { ["delta"] = delta }));
        }

        private void FireButtonEvent(bool pressed)
        {
            Input?.Invoke(this, new DeviceInputEvent(
                "button", pressed ? 1 : 0, "digital",
                new Dictionary<string, object?> { ["pressed"] = pressed }));
        }

        public void Dispose()
        {
            // This guards against repeated Dispose, and Stop itself does nothing when the device
            // is not running.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
