/*
 * Drives the radio management panel over HID. A background thread reads input reports and turns
 * changes in button bits, selector positions and encoder counts into input events. Output calls
 * only stage LED, display and brightness state; CommitDisplays builds that state into one feature
 * report and sends it. The HID stream is opened in the constructor and Start needs it. Stop closes
 * the stream to end a blocked read, then reopens it so output keeps working. Dispose marks the
 * device disposed before stopping, so no reopen happens. Digits and LEDs are written under
 * _displayLock, which BuildReport also takes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using HangarControl.Devices.Abstractions;
using HidSharp;
using static HangarControl.Diagnostics.Services.HcLog;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Devices.WingFlex
{
    /// <summary>
    /// WingFlex A320 RMP Device.
    /// Reports follow the FCU CUBE layout: a 65-byte feature report (header F2 E1 03) carries the
    /// LEDs, brightness and both six-digit displays; input reports carry buttons, the two
    /// selectors and the two frequency encoders.
    /// The left (active) and right (standby) displays each show a value as "hi" (0–999) and "lo"
    /// (0–999) digits, e.g. 118 and 025 for 118.025 MHz.
    /// </summary>
    public sealed class WingFlexRmpDevice : IDuplexDevice
    {
        private const string MODULE_ID = "WingFlexRmp";

        private static readonly ILogService _log = App.Logger;

        private readonly HidDevice _hidDevice;
        /// <summary>
        /// Null when opening failed; Start then throws and CommitDisplays does nothing.
        /// </summary>
        private HidStream _stream;
        private Thread _readThread;
        /// <summary>
        /// Read by the read thread on every loop, so a Stop on another thread is seen without a
        /// lock.
        /// </summary>
        private volatile bool _running;
        private bool _disposed;

        private const byte HEADER_0 = 0xF2;
        private const byte HEADER_1 = 0xE1;
        private const byte HEADER_2 = 0x03;

        /// <summary>LED names in bit order across report bytes 7 to 9.</summary>
        private static readonly string[] LedNames =
        {
            "TRANSFER", "VHF1", "VHF2", "VHF3", "LOAD", "HF1", "SEL", "HF2",
            "ATC", "NAV", "VOR", "ILS", "GLS", "MLS", "ADF", "ATC_MSG_UPPER",
            "ATC_MSG_LOWER", "AUTO_LAND", "IDENT", "POWER_ON"
        };

        /// <summary>Buttons: (report byte, bit mask, control name).</summary>
        private static readonly (int Offset, byte Mask, string Control)[] Buttons =
        {
            (6, 0x01, "TRANSFER"), (6, 0x02, "VHF1"), (6, 0x04, "VHF2"), (6, 0x08, "VHF3"),
            (6, 0x10, "LOAD"), (6, 0x20, "HF1"), (6, 0x40, "HF2"), (6, 0x80, "ATC"),
            (7, 0x01, "NAV"), (7, 0x02, "VOR"), (7, 0x04, "ILS"), (7, 0x08, "GLS"),
            (7, 0x10, "MLS"), (7, 0x20, "ADF"), (7, 0x40, "ATC_MSG"), (7, 0x80, "AUTO_LAND"),
            (8, 0x01, "POWER_ON"), (8, 0x02, "POWER_OFF"), (8, 0x04, "IDENT"), (8, 0x08, "SEL"),
        };

        /// <summary>
        /// One flag per LedNames entry, in the same order; BuildReport packs them into bits.
        /// </summary>
        private readonly bool[] _leds = new bool[LedNames.Length];
        private readonly byte[] _activeDigits = new byte[6];
        private readonly byte[] _standbyDigits = new byte[6];
        /// <summary>
        /// 0x3F sets bits 0-5, lighting all six digits of each display; dot 3 puts the point after
        /// the third digit, as in 118.025.
        /// </summary>
        private byte _leftDigitSwitch = 0x3F, _rightDigitSwitch = 0x3F;
        private byte _leftDot = 3, _rightDot = 3;
        private bool _leftLcdOn = true, _rightLcdOn = true;
        private byte _lcdBrightness = 255, _backgroundBrightness = 255;

        /// <summary>
        /// Last seen values of input bytes 6-9. They start at zero, so buttons already held when
        /// the first report arrives are raised as pressed.
        /// </summary>
        private byte _prevByte6, _prevByte7, _prevByte8, _prevByte9;

        private readonly object _displayLock = new object();

        public DeviceDescriptor Descriptor { get; }
        public Guid DeviceId { get; }

        public event EventHandler<DeviceInputEvent>? Input;

        public WingFlexRmpDevice(DeviceDescriptor descriptor, HidDevice hidDevice)
        {
            Descriptor = descriptor;
            _hidDevice = hidDevice;
            // Hashes the descriptor id into the 16 bytes of a Guid, so the same id gives the same
            // DeviceId on every run.
            using (var md5 = System.Security.Cryptography.MD5.Create())
                DeviceId = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(descriptor.Id ?? "")));

            try
            {
                // Failure is only logged; the device is still built, with a null stream.
                if (_hidDevice.TryOpen(out _stream))
                    _log?.LogVerbose(MODULE_ID, "WFRM-001", $"Opened WingFlex RMP: {descriptor.DisplayName}");
                else
                    _log?.LogError(MODULE_ID, "WFRM-002", $"Failed to open WingFlex RMP: {descriptor.DisplayName}");
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "WFRM-003", $"Error opening WingFlex RMP: {ex.Message}");
            }
        }

        #region Input

        public void Start()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WingFlexRmpDevice));
            if (_running) return;
            if (_stream == null) throw new InvalidOperationException("Device stream not open");

            // An infinite timeout makes Read block until a report arrives; Stop ends that wait by
            // closing the stream.
            _stream.ReadTimeout = Timeout.Infinite;
            _running = true;
            // A background thread, so a running read loop doesn't keep the process alive.
            _readThread = new Thread(ReadLoop) { Name = "WingFlexRmp-Input-" + Descriptor.Id, IsBackground = true };
            _readThread.Start();
        }

        public void Stop()
        {
            if (!_running) return;
            // _running is cleared before closing, so the read loop exits and the error its closed
            // stream causes isn't traced.
            _running = false;
            try { _stream?.Close(); } catch { }
            // Waits up to 2 seconds for the loop to finish; on timeout it only logs and carries
            // on.
            if (_readThread != null && !_readThread.Join(2000))
                _log?.LogWarning(MODULE_ID, "WFRM-031", $"Read thread did not terminate gracefully: {Descriptor.DisplayName}");
            // Reopen so output reports and a later Start use a live stream.
            if (!_disposed)
            {
                try { _stream = _hidDevice.TryOpen(out var reopened) ? reopened : null; } catch { _stream = null; }
            }
        }

        private void ReadLoop()
        {
            var buffer = new byte[65];
            while (_running && _stream != null)
            {
                try
                {
                    // Reuses one buffer for every read; only a non-empty read is processed.
                    if (_stream.Read(buffer) > 0) ProcessInputReport(buffer);
                }
                catch (TimeoutException) { }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    if (_running)
                    {
                        Trace(MODULE_ID, $"[WingFlexRmp] Read error: {ex.Message}");
                        // Pauses after other errors so a failing device isn't read in a tight
                        // loop.
                        Thread.Sleep(100);
                    }
                }
            }
        }

        private void ProcessInputReport(byte[] buffer)
        {
            // A leading zero is taken as a report id byte and skipped, so byte positions count
            // from the byte after it.
            int offset = (buffer[0] == 0x00) ? 1 : 0;
            if (buffer.Length < offset + 13) return;

            // Each button bit is compared with the previous report, and only changes raise events.
            // Example: byte 6 going from 0x00 to 0x05 raises TRANSFER and VHF2 with 1; going back
            // to 0x00 raises both with 0.
            var now = new[] { buffer[offset + 6], buffer[offset + 7], buffer[offset + 8] };
            var prev = new[] { _prevByte6, _prevByte7, _prevByte8 };
            foreach (var (o, mask, control) in Buttons)
            {
                bool isDown = (now[o - 6] & mask) != 0;
                if (isDown != ((prev[o - 6] & mask) != 0))
                    Raise(control, isDown ? 1.0 : 0.0, "Button");
            }

            // Byte 9: transponder mode selector in bits 0-2 (STBY, ON, AUTO), TCAS in bits 3-5
            // (STBY, TA, TA/RA). A move raises the new position 0-2.
            byte byte9 = buffer[offset + 9];
            // Positions are one-hot. SelectorPosition gives -1 when no bit or several bits are
            // set; that raises nothing, though the byte is still remembered. Example: 0x02 in bits
            // 0-2 is position 1.
            int modePos = SelectorPosition(byte9 & 0x07), prevModePos = SelectorPosition(_prevByte9 & 0x07);
            int tcasPos = SelectorPosition((byte9 >> 3) & 0x07), prevTcasPos = SelectorPosition((_prevByte9 >> 3) & 0x07);
            if (modePos >= 0 && modePos != prevModePos) Raise("MODE_SELECTOR", modePos, "Selector");
            if (tcasPos >= 0 && tcasPos != prevTcasPos) Raise("TCAS_MODE", tcasPos, "Selector");

            // Encoder bytes are signed counts, e.g. 0xFE is -2. Any nonzero count is raised on
            // every report, not only when it changes.
            sbyte upper = (sbyte)buffer[offset + 11];
            sbyte lower = (sbyte)buffer[offset + 12];
            if (upper != 0) Raise("FREQ_UPPER_ENCODER", upper, "Encoder");
            if (lower != 0) Raise("FREQ_LOWER_ENCODER", lower, "Encoder");

            // Stored last, after all comparisons have used the old values.
            _prevByte6 = now[0]; _prevByte7 = now[1]; _prevByte8 = now[2]; _prevByte9 = byte9;
        }

        private static int SelectorPosition(int bits) => bits switch { 0x01 => 0, 0x02 => 1, 0x04 => 2, _ => -1 };

        private void Raise(string control, double value, string kind)
        {
            try
            {
                // Subscriber exceptions are traced and swallowed, so one failing handler doesn't
                // stop the read loop.
                Input?.Invoke(this, new DeviceInputEvent(control, value, kind));
            }
            catch (Exception ex)
            {
                Trace(MODULE_ID, $"[WingFlexRmp] Error raising input event: {ex.Message}");
            }
        }

        #endregion

        #region Output

        public void Send(DeviceOutputCommand command)
        {
            // Controls match case-insensitively; for example "led:vhf1" with value 1 lights VHF1.
            // Every branch except COMMIT only stages state, and nothing reaches the device until a
            // commit.
            var control = command.Control.ToUpperInvariant();
            if (control.StartsWith("LED:")) SetLed(control.Substring(4), command.Value != 0);
            else if (control == "DISPLAY:ACTIVE") SetActiveFrequency(command.Value);
            else if (control == "DISPLAY:STBY") SetStandbyFrequency(command.Value);
            else if (control == "COMMIT") CommitDisplays();
            else Trace(MODULE_ID, $"[WingFlexRmp] Unknown output control: {command.Control}");
        }

        /// <summary>Shows a frequency in MHz on the active display, e.g. 118.025 as 118 025.</summary>
        public void SetActiveFrequency(double mhz) => SetFrequency(_activeDigits, mhz);

        public void SetStandbyFrequency(double mhz) => SetFrequency(_standbyDigits, mhz);

        private void SetFrequency(byte[] digits, double mhz)
        {
            // Rounded to whole kHz first, so 118.025 (118024.99… kHz in binary) shows 025.
            var khz = (long)Math.Round(mhz * 1000.0);
            // Example: 118.025 gives 118025 kHz, so hi 118 and lo 25. A negative input clamps to 0
            // and 0; 1000.5 gives hi 999 after clamping and lo 500.
            SetDigits(digits, (ushort)Math.Clamp(khz / 1000, 0, 999), (ushort)Math.Clamp(khz % 1000, 0, 999));
        }

        public void SetActiveDisplay(ushort left, ushort right) => SetDigits(_activeDigits, left, right);

        public void SetStandbyDisplay(ushort left, ushort right) => SetDigits(_standbyDigits, left, right);

        private void SetDigits(byte[] digits, ushort hi, ushort lo)
        {
            lock (_displayLock)
            {
                // Digits are stored most significant first, one value 0-9 per byte. Example: hi
                // 118 and lo 25 give 118025, so the digits are 1,1,8,0,2,5.
                var value = Math.Min((int)hi, 999) * 1000 + Math.Min((int)lo, 999);
                for (int i = 5; i >= 0; i--) { digits[i] = (byte)(value % 10); value /= 10; }
            }
        }

        /// <summary>Bit i lights digit i counted from the right of each display.</summary>
        public void SetDigitSwitch(byte left, byte right) { _leftDigitSwitch = left; _rightDigitSwitch = right; }

        /// <summary>Number of digits before the decimal point; 0 shows none.</summary>
        public void SetDotPosition(byte left, byte right) { _leftDot = left; _rightDot = right; }

        /// <summary>
        /// Like the other setters here, this only stages the value; it is sent with the next
        /// CommitDisplays.
        /// </summary>
        public void SetLcdSwitch(bool left, bool right) { _leftLcdOn = left; _rightLcdOn = right; }

        public void SetBrightness(byte lcd, byte background) { _lcdBrightness = lcd; _backgroundBrightness = background; }

        /// <summary>Names match case-insensitively; ATC_MSG sets both of its LEDs, unknown names are ignored.</summary>
        public void SetLed(string led, bool on)
        {
            // Example: "atc_msg" sets both ATC_MSG_UPPER and ATC_MSG_LOWER.
            var name = led.ToUpperInvariant();
            lock (_displayLock)
            {
                for (int i = 0; i < LedNames.Length; i++)
                    if (LedNames[i] == name || (name == "ATC_MSG" && LedNames[i].StartsWith("ATC_MSG_")))
                        _leds[i] = on;
            }
        }

        /// <summary>Builds the output feature report from the staged state.</summary>
        private byte[] BuildReport()
        {
            // The shared lock makes the report a consistent snapshot while digits and LEDs are
            // changed from other threads.
            lock (_displayLock)
            {
                // Byte 0 stays zero as the report id, bytes 1-6 take fixed values, and every byte
                // after 28 stays zero.
                var report = new byte[65];
                report[1] = HEADER_0;
                report[2] = HEADER_1;
                report[3] = HEADER_2;
                report[4] = 0x03;
                report[5] = 0x01;
                report[6] = 0x05;
                for (int i = 0; i < _leds.Length; i++)
                    if (_leds[i]) report[7 + i / 8] |= (byte)(1 << (i % 8));
                // Bit 0 turns the left display on, bit 1 the right.
                report[10] = (byte)((_leftLcdOn ? 0x01 : 0) | (_rightLcdOn ? 0x02 : 0));
                report[11] = _lcdBrightness;
                report[12] = _backgroundBrightness;
                // Active digits fill bytes 13-18 and standby digits bytes 21-26; each block is
                // followed by its digit switch and dot position.
                Array.Copy(_activeDigits, 0, report, 13, 6);
                report[19] = _leftDigitSwitch;
                report[20] = _leftDot;
                Array.Copy(_standbyDigits, 0, report, 21, 6);
                report[27] = _rightDigitSwitch;
                report[28] = _rightDot;
                return report;
            }
        }

        /// <summary>Sends the staged displays, LEDs and brightness in one feature report.</summary>
        public void CommitDisplays()
        {
            // Does nothing after Dispose or without an open stream; write errors are traced, not
            // thrown.
            if (_disposed || _stream == null) return;
            try
            {
                _stream.SetFeature(BuildReport());
            }
            catch (Exception ex)
            {
                Trace(MODULE_ID, $"[WingFlexRmp] Display update error: {ex.Message}");
            }
        }

        #endregion

        public void Dispose()
        {
            if (_disposed) return;
            // Set before Stop so that Stop doesn't reopen the stream, which is closed next;
            // repeated calls return early.
            _disposed = true;
            try
            {
                Stop();
                _stream?.Close();
                _stream?.Dispose();
            }
            catch { }
        }
    }
}
