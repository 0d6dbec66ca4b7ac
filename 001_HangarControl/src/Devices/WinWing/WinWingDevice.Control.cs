/*
 * Drives the WinWing panel over HID. It receives input reports asynchronously, accepts display
 * values and flags from callers, and turns them into fixed-layout 64-byte output packets. Value
 * setters and Send update the shared display fields, and Send, CommitDisplays and InitializeFCU
 * push them through UpdateDisplays. LEDs, brightness and the EFIS QNH digits are written at once
 * by their own packet builders. InitializeFCU needs an open output stream and runs again after
 * ResetDevice reopens it. All output goes through _stream, and several methods catch and log write
 * exceptions instead of throwing.
 */
using System;
using System.Text;
using System.Threading;
using HidSharp;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Devices.WinWing
{
    public sealed partial class WinWingDevice
    {
        // ===== INPUT HANDLING =====

        private void OnInputReport(IAsyncResult ar)
        {  
            // Completion callback for BeginRead: it finishes one read, routes the report, then
            // starts the next read. Reads therefore form a chain that ends when input is turned
            // off, the device is disposed or errors pile up. Returning here skips EndRead for the
            // completed read.
            if (_disposed || !_inputActive || _inputStream == null) return;

            int bytesRead = 0;
            try
            {
                // EndRead yields the byte count. A success resets the error counter, so
                // MaxInputErrors counts consecutive failures, not total ones.
                bytesRead = _inputStream.EndRead(ar);
                _inputErrorCount = 0; 
            }
            catch (TimeoutException)
            {
            }
            catch (Exception ex)
            {
                // Timeouts are swallowed above without counting. Any other exception adds one, and
                // bytesRead stays 0 so nothing is routed.
                _inputErrorCount++;
                HcLog.Trace(nameof(WinWingDevice),
                    $"[WinWing] Input read error ({_inputErrorCount}): {ex.Message}");
            }

            if (bytesRead > 0)
            {
                // The whole 64-byte buffer is routed with this device's Guid, whatever the read
                // length. The next BeginRead reuses the same buffer, and only after Route returns.
                WinWingInputRouter.Route(DeviceId, _inputBuffer);
            }

            // Checked again because Dispose or a stop can happen while Route runs; re-arming here
            // would start a read on a stream that is being closed.
            if (_disposed || !_inputActive || _inputStream == null) return;

            // Ten failures in a row end the chain: _inputActive goes false and no further
            // BeginRead is issued. Nine failures followed by one success put the count back to 0.
            if (_inputErrorCount >= MaxInputErrors)
            {
                HcLog.Trace(nameof(WinWingDevice),
                    $"[WinWing] Input stream failed after {MaxInputErrors} errors - stopping input");
                _inputActive = false;
                return;
            }

            try
            {
                // Passes this method as the callback, so the next completion re-enters here. If
                // BeginRead itself throws, input stops instead of retrying.
                _inputStream.BeginRead(_inputBuffer, 0, _inputBuffer.Length, OnInputReport, null);
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] Failed to restart input read: {ex.Message}");
                _inputActive = false;
            }
        }

        /// <summary>
        /// These four setters only store the value and dash flag; nothing is sent until
        /// UpdateDisplays runs through CommitDisplays or Send. They do not clamp. For example,
        /// speed 1234 formats as "1234", and DataFromString keeps only the first three characters,
        /// "123".
        /// </summary>
        public void SetSpeed(int value, bool showDashes)
        {
            _currentSpeed = value;
            _speedDashes = showDashes;
        }

        public void SetHeading(int value, bool showDashes)
        {
            _currentHeading = value;
            _headingDashes = showDashes;
        }

        public void SetAltitude(int value, bool showDashes)
        {
            _currentAltitude = value;
            _altitudeDashes = showDashes;
        }

        /// <summary>
        /// A negative value is later shown as the digits of its absolute value plus a separate sign
        /// flag set in UpdateDisplays.
        /// </summary>
        public void SetVerticalSpeed(int value, bool showDashes)
        {
            _currentVSpeed = value;
            _vspeedDashes = showDashes;
        }

        /// <summary>
        /// Writes both EFIS QNH readouts straight to the device as two packets, left then right. It
        /// does not touch _qnhLeft/_qnhRight or go through UpdateDisplays. Values are clamped to
        /// 0..9999 and always formatted as four digits: 1013 stays "1013", 12345 becomes "9999".
        /// Write exceptions are not caught here.
        /// </summary>
        public void SetEfisQnh(int left, int right, bool leftIsInHg = false, bool rightIsInHg = false)
        {
            // Returns silently without a stream, so callers get no error before the device opens
            // or after Dispose.
            if (_disposed || _stream == null) return;

            left = Math.Clamp(left, 0, 9999);
            right = Math.Clamp(right, 0, 9999);

            byte[] outData_L = DataFromStringEFIS(4, left.ToString("0000"));
            byte[] outData_R = DataFromStringEFIS(4, right.ToString("0000"));

            /* EFIS offsets 29 (left) and 34 (right) select between 0 and 2. */
            byte val_l = 0x02;
            // The inHg flag is bit 0x80, OR'ed into the digit byte at offset 26 of that side's
            // packet; hPa leaves it clear.
            byte val_inHg_L = leftIsInHg ? (byte)0x80 : (byte)0x00;

            // Packet layout shared with BlankEfisDisplays: fixed header bytes, four digit bytes at
            // offsets 25..28, then a trailer. Between sides, only bytes 4 and 30 (0x0D here, 0x0E
            // on the right) and the digits differ.
            byte[] out_L = new byte[64];
            out_L[0] = 0xF0;
            out_L[1] = 0x00;
            out_L[2] = 0x01;
            out_L[3] = 0x1A;
            out_L[4] = 0x0D;
            out_L[5] = 0xBF;
            out_L[8] = 0x02;
            out_L[9] = 0x01;
            out_L[12] = 0xFF;
            out_L[13] = 0xFF;
            out_L[14] = 0x1D;
            out_L[17] = 0x09;

            // DataFromStringEFIS returns the digits last-first, so reading indices 3..0 puts the
            // first digit at offset 25. For 1013, offset 25 gets the encoded '1' and offset 28 the
            // encoded '3'.
            out_L[25] = outData_L[3];
            out_L[26] = (byte)(outData_L[2] | val_inHg_L);
            out_L[27] = outData_L[1];
            out_L[28] = outData_L[0];

            out_L[29] = val_l;
            out_L[30] = 0x0D;
            out_L[31] = 0xBF;

            out_L[34] = 0x03;
            out_L[35] = 0x01;

            out_L[38] = 0x4C;
            out_L[39] = 0x0C;
            out_L[40] = 0x1D;

            _stream.Write(out_L);

            // Same layout as the left packet, addressed with 0x0E instead of 0x0D in bytes 4 and
            // 30.
            byte val_r = 0x02;
            byte val_inHg_R = rightIsInHg ? (byte)0x80 : (byte)0x00;

            byte[] out_R = new byte[64];
            out_R[0] = 0xF0;
            out_R[1] = 0x00;
            out_R[2] = 0x01;
            out_R[3] = 0x1A;
            out_R[4] = 0x0E;
            out_R[5] = 0xBF;
            out_R[8] = 0x02;
            out_R[9] = 0x01;
            out_R[12] = 0xFF;
            out_R[13] = 0xFF;
            out_R[14] = 0x1D;
            out_R[17] = 0x09;

            out_R[25] = outData_R[3];
            out_R[26] = (byte)(outData_R[2] | val_inHg_R);
            out_R[27] = outData_R[1];
            out_R[28] = outData_R[0];

            out_R[29] = val_r;
            out_R[30] = 0x0E;
            out_R[31] = 0xBF;

            out_R[34] = 0x03;
            out_R[35] = 0x01;

            out_R[38] = 0x4C;
            out_R[39] = 0x0C;
            out_R[40] = 0x1D;

            _stream.Write(out_R);

            HcLog.Trace(nameof(WinWingDevice), $"[WinWing] EFIS QNH: L={left} R={right} (inHg: L={leftIsInHg} R={rightIsInHg})");
        }

        /// <summary>
        /// Encodes n characters like DataFromString, then moves the bits of every byte into the
        /// EFIS bit order. The value is left-padded with '0' to n; a longer value contributes only
        /// its first n characters. The result is in reverse character order: index 0 holds the last
        /// character.
        /// </summary>
        private static byte[] DataFromStringEFIS(int n, string value)
        {
            string padded = value.PadLeft(n, '0');
            var data = new byte[n];

            for (int i = 0; i < n; i++)
            {
                // Characters are looked up by char code in the 256-entry table. A character with
                // no entry encodes as 0, and a code above 255 throws IndexOutOfRangeException.
                data[n - 1 - i] = SevenSegmentTable[padded[i]];
            }

            var reordered = new byte[n];

            for (int i = 0; i < n; i++)
            {
                byte b = data[i];
                byte r = 0;

                // Each source bit moves to one fixed position, 0x08 to 0x01 through 0x01 to 0x80.
                // Example: byte 0x81 becomes 0x90, because 0x80 maps to 0x10 and 0x01 maps to
                // 0x80.
                if ((b & 0x8) != 0) r |= 0x1;
                if ((b & 0x4) != 0) r |= 0x2;
                if ((b & 0x2) != 0) r |= 0x4;
                if ((b & 0x10) != 0) r |= 0x8;
                if ((b & 0x80) != 0) r |= 0x10;
                if ((b & 0x40) != 0) r |= 0x20;
                if ((b & 0x20) != 0) r |= 0x40;
                if ((b & 0x1) != 0) r |= 0x80;

                reordered[i] = r;
            }

            return reordered;
        }

        /// <summary>
        /// The public and private entry points flush the same way: both send the current field
        /// state at once through UpdateDisplays, with no batching.
        /// </summary>
        public void CommitDisplays() { UpdateDisplays(); }
        private void RequestFlush() { UpdateDisplays(); }

        /// <summary>
        /// Hashes the UTF-8 bytes of s with MD5 and uses the 16-byte digest as a Guid, so the same
        /// descriptor Id maps to the same DeviceId on every run. Null is hashed as the empty
        /// string.
        /// </summary>
        private static Guid StableGuidFromString(string s)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            var bytes = System.Text.Encoding.UTF8.GetBytes(s ?? "");
            var hash = md5.ComputeHash(bytes);
            return new Guid(hash);
        }

        /// <summary>
        /// Reopen the device stream and initialize the FCU again
        /// </summary>
        public void ResetDevice()
        {
            try
            {
                HcLog.Trace(nameof(WinWingDevice), "[WinWing] Resetting device...");
                // Only the output stream is recycled. The input stream is left as is, and
                // InitializeFCU afterwards zeroes the four values and resends brightness and LEDs.
                _stream?.Dispose();
                _stream = null;
                // Waits half a second between closing and reopening the handle, blocking the
                // calling thread.
                Thread.Sleep(500);

                // TryOpen assigns the new handle directly to _stream. On failure only a log line
                // records it, and no exception reaches the caller.
                if (_hidDevice.TryOpen(out _stream))
                {
                    HcLog.Trace(nameof(WinWingDevice), "[WinWing] Device stream reopened");
                    InitializeFCU();
                    HcLog.Trace(nameof(WinWingDevice), "[WinWing] Device reset complete!");
                }
                else
                {
                    HcLog.Trace(nameof(WinWingDevice), "[WinWing] Failed to reopen device after reset");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from disposing or reopening end the reset here and are only logged.
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] Reset error: {ex.Message}");
            }
        }

        /// <summary>
        /// Brings a freshly opened FCU into a known state. It sends the LCD init packet, sets full
        /// FCU and EFIS brightness, turns off the six button LEDs, zeroes the four values and
        /// pushes one display frame. Dash flags and mode flags keep their current values. Failures
        /// are logged and swallowed.
        /// </summary>
        private void InitializeFCU()
        {
            try
            {
                HcLog.Trace(nameof(WinWingDevice), "[WinWing] InitializeFCU starting...");

                byte[] initData = new byte[64];
                initData[0] = 0xF0;
                initData[1] = 0x02;
                // Same two-byte packet as SendBlankFrame. With _stream null the ?. skips the write
                // silently.
                _stream?.Write(initData);
                HcLog.Trace(nameof(WinWingDevice), "[WinWing] Sent LCD init packet [0xF0, 0x02, ...]");
                Thread.Sleep(100);

                // SetBrightness also records 100/100 as the last percentages used by Send, and
                // already writes the left EFIS packets. SetEFISBrightness writes those again and
                // adds the right panel.
                SetBrightness(100, 100);
                SetEFISBrightness(100, 100);
                HcLog.Trace(nameof(WinWingDevice), "[WinWing] Brightness set to 100%");
                Thread.Sleep(50);

                SetLED(FcuLED.AP1, false);
                SetLED(FcuLED.AP2, false);
                SetLED(FcuLED.ATHR, false);
                SetLED(FcuLED.LOC, false);
                SetLED(FcuLED.APPR, false);
                SetLED(FcuLED.EXPED, false);
                HcLog.Trace(nameof(WinWingDevice), "[WinWing] LEDs cleared");
                Thread.Sleep(50);

                _currentSpeed = 0;
                _currentHeading = 0;
                _currentAltitude = 0;
                _currentVSpeed = 0;
                UpdateDisplays();
                HcLog.Trace(nameof(WinWingDevice), "[WinWing] Initial display update sent");

                HcLog.Trace(nameof(WinWingDevice), "[WinWing] FCU initialized successfully!");
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] InitializeFCU error: {ex.Message}");
            }
        }

        /// <summary>
        /// Routes one output command to the matching display field, mode flag, LED or brightness
        /// call. The address is Meta["address"] when present and non-empty, otherwise command.Kind.
        /// WinWingDisplayAddress.ParseAddress splits it into a display type and part, and the
        /// Unknown type falls back to the legacy Kind names. Exceptions are logged, not thrown.
        /// </summary>
        public void Send(DeviceOutputCommand command)
        {
            if (_disposed || _stream == null) return;

            try
            {
                string? address = null;
                // Meta values are objects, so ToString yields the address. A null entry leaves
                // address null, and Kind is used instead.
                if (command.Meta != null && command.Meta.TryGetValue("address", out var addrObj))
                {
                    address = addrObj?.ToString();
                }

                if (string.IsNullOrEmpty(address))
                {
                    address = command.Kind;
                }

                var (displayType, displayPart) = WinWingDisplayAddress.ParseAddress(address ?? "");

                switch (displayType)
                {
                    case WinWingDisplayAddress.DisplayType.FCU_Speed:
                        // Clamped to 0..399 so the value always fits the three speed digits.
                        _currentSpeed = Math.Clamp((int)command.Value, 0, 399);
                        _needsUpdate = true;
                        break;

                    case WinWingDisplayAddress.DisplayType.FCU_Heading:
                        // Wraps any heading into 0..359, with the +360 lifting negatives (-90
                        // gives 270), then shows 0 as 360. So 720 and 0 both display 360.
                        _currentHeading = ((int)command.Value % 360 + 360) % 360;
                        if (_currentHeading == 0) _currentHeading = 360;
                        _needsUpdate = true;
                        break;

                    case WinWingDisplayAddress.DisplayType.FCU_Altitude:
                        _currentAltitude = Math.Clamp((int)command.Value, 0, 99999);
                        _needsUpdate = true;
                        break;

                    case WinWingDisplayAddress.DisplayType.FCU_VSpeed:
                        // V/S keeps its sign here; UpdateDisplays shows the absolute value in four
                        // digits plus a separate sign flag.
                        _currentVSpeed = Math.Clamp((int)command.Value, -9999, 9999);
                        _needsUpdate = true;
                        break;

                    case WinWingDisplayAddress.DisplayType.FCU_ModeIndicator:
                        // Value above 0 counts as on, so 0 and negatives mean off.
                        UpdateModeIndicator(displayPart!, command.Value > 0);
                        break;

                    case WinWingDisplayAddress.DisplayType.EFIS_Left_Barometer:
                        // The part names the unit, "hpa" or "inhg". The FCU frame flushed
                        // afterwards carries no QNH digits; only SetEfisQnh writes those to the
                        // EFIS.
                        UpdateEFISBarometer(true, displayPart!, (int)command.Value);
                        break;

                    case WinWingDisplayAddress.DisplayType.EFIS_Right_Barometer:
                        UpdateEFISBarometer(false, displayPart!, (int)command.Value);
                        break;

                    case WinWingDisplayAddress.DisplayType.EFIS_Left_Mode:
                        UpdateEFISMode(true, displayPart!, command.Value > 0);
                        break;

                    case WinWingDisplayAddress.DisplayType.EFIS_Right_Mode:
                        UpdateEFISMode(false, displayPart!, command.Value > 0);
                        break;

                    // Changes one brightness channel and resends the other at its last recorded
                    // percentage, so adjusting the buttons keeps the display level. Any other part
                    // name does nothing.
                    case WinWingDisplayAddress.DisplayType.Brightness:
                        if (displayPart == "display")
                            SetBrightness((int)command.Value, _lastButtonBrightnessPct);
                        else if (displayPart == "buttons")
                            SetBrightness(_lastDisplayBrightnessPct, (int)command.Value);
                        break;

                    case WinWingDisplayAddress.DisplayType.Unknown:
                        // The address did not parse to a known type, so command.Kind is matched
                        // against the winwing.* names.
                        HandleLegacyCommand(command);
                        break;
                }

                // Flushes once per command, after any helper above has set the flag, then clears
                // it. The LED and brightness paths write on their own and do not set it.
                if (_needsUpdate)
                {
                    UpdateDisplays();
                    _needsUpdate = false;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] Error sending command: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the FCU annunciator flags named by indicator. Paired modes get opposite values; for
        /// example, "mach" on turns SPD off and the Mach decimal on. Unknown names change nothing
        /// and request no flush.
        /// </summary>
        private void UpdateModeIndicator(string indicator, bool value)
        {
            switch (indicator)
            {
                case "mach":
                    _machMode = value;
                    _spdMode = !value;
                    _machComma = value;
                    _needsUpdate = true;
                    break;
                case "spd":
                    _spdMode = value;
                    _machMode = !value;
                    _machComma = !value;
                    _needsUpdate = true;
                    break;
                case "spd_managed":
                    _spdManaged = value;
                    _needsUpdate = true;
                    break;
                case "hdg_managed":
                    _hdgManaged = value;
                    _needsUpdate = true;
                    break;
                case "hdg_dashes":
                    _headingDashes = value;
                    _needsUpdate = true;
                    break;
                // TRK on clears HDG and off sets it, so exactly one of the pair is lit after this
                // case.
                case "trk":
                    _trkMode = value;
                    _hdgMode = !value;
                    _needsUpdate = true;
                    break;
                case "alt_managed":
                    _altManaged = value;
                    _needsUpdate = true;
                    break;
                case "vs_dashes":
                    _vspeedDashes = value;
                    _needsUpdate = true;
                    break;
                // FPA on sets both FPA flags and the FPA decimal and clears both V/S flags; off
                // does the reverse.
                case "fpa":
                    _ffpaMode = value;
                    _ffpa2Mode = value;
                    _vsMode = !value;
                    _fvsMode = !value;
                    _fpaComma = value;
                    _needsUpdate = true;
                    break;
            }
        }

        /// <summary>
        /// Stores one side's QNH in hPa. "hpa" values are clamped to 0..9999. "inhg" values arrive
        /// in hundredths of inHg and are converted: 2992 gives 29.92 × 33.8639 = 1013.2, truncated
        /// to 1013. Any other unit leaves the value unchanged but still raises EfisQnhChanged and
        /// requests a flush.
        /// </summary>
        private void UpdateEFISBarometer(bool isLeft, string unit, int value)
        {
            if (unit == "hpa")
            {
                if (isLeft)
                    _qnhLeft = Math.Clamp(value, 0, 9999);
                else
                    _qnhRight = Math.Clamp(value, 0, 9999);
            }
            else if (unit == "inhg")
            {
                int hpa = (int)(value / 100.0 * 33.8639);
                if (isLeft)
                    _qnhLeft = Math.Clamp(hpa, 0, 9999);
                else
                    _qnhRight = Math.Clamp(hpa, 0, 9999);
            }

            EfisQnhChanged?.Invoke(_qnhLeft, _qnhRight);
            _needsUpdate = true;
        }

        private void UpdateEFISMode(bool isLeft, string mode, bool value)
        {
            HcLog.Trace(nameof(WinWingDevice), $"[WinWing] EFIS {(isLeft ? "Left" : "Right")} mode '{mode}' = {value}");
        }

        /// <summary>
        /// Each winwing.* Kind gets the same clamps and flags as Send's typed cases. LEDs are
        /// written at once, and everything else is flushed by Send afterwards. Unlisted names are
        /// ignored.
        /// </summary>
        private void HandleLegacyCommand(DeviceOutputCommand command)
        {
            switch (command.Kind)
            {
                case "winwing.altitude":
                    _currentAltitude = Math.Clamp((int)command.Value, 0, 99999);
                    _needsUpdate = true;
                    break;
                case "winwing.speed":
                    _currentSpeed = Math.Clamp((int)command.Value, 0, 399);
                    _needsUpdate = true;
                    break;
                case "winwing.heading":
                    _currentHeading = ((int)command.Value % 360 + 360) % 360;
                    if (_currentHeading == 0) _currentHeading = 360;
                    _needsUpdate = true;
                    break;
                case "winwing.vspeed":
                    _currentVSpeed = Math.Clamp((int)command.Value, -9999, 9999);
                    _needsUpdate = true;
                    break;
                // Raw hPa, clamped. Unlike the typed barometer path, the two QNH cases here raise
                // no EfisQnhChanged event.
                case "winwing.qnh.left":
                    _qnhLeft = Math.Clamp((int)command.Value, 0, 9999);
                    _needsUpdate = true;
                    break;
                case "winwing.qnh.right":
                    _qnhRight = Math.Clamp((int)command.Value, 0, 9999);
                    _needsUpdate = true;
                    break;
                // Unlike the "spd"/"mach" indicators, these two cases leave _machComma unchanged.
                case "winwing.mode.spd":
                    _spdMode = command.Value > 0;
                    _machMode = !(command.Value > 0);
                    _needsUpdate = true;
                    break;
                case "winwing.mode.mach":
                    _machMode = command.Value > 0;
                    _spdMode = !(command.Value > 0);
                    _needsUpdate = true;
                    break;
                // Sets only HDG; unlike winwing.mode.trk, it leaves the TRK flag as it is.
                case "winwing.mode.hdg":
                    _hdgMode = command.Value > 0;
                    _needsUpdate = true;
                    break;
                case "winwing.mode.trk":
                    _trkMode = command.Value > 0;
                    _hdgMode = !(command.Value > 0);
                    _needsUpdate = true;
                    break;
                case "winwing.mode.fpa":
                    UpdateModeIndicator("fpa", command.Value > 0);
                    break;
                case "winwing.mode.lat":
                    _latMode = command.Value > 0;
                    _needsUpdate = true;
                    break;
                case "winwing.managed.spd":
                    _spdManaged = command.Value > 0;
                    _needsUpdate = true;
                    break;
                case "winwing.managed.hdg":
                    _hdgManaged = command.Value > 0;
                    _needsUpdate = true;
                    break;
                case "winwing.managed.alt":
                    _altManaged = command.Value > 0;
                    _needsUpdate = true;
                    break;
                case "winwing.dashes.speed":
                    _speedDashes = command.Value > 0;
                    _needsUpdate = true;
                    break;
                case "winwing.dashes.heading":
                    _headingDashes = command.Value > 0;
                    _needsUpdate = true;
                    break;
                case "winwing.dashes.altitude":
                    _altitudeDashes = command.Value > 0;
                    _needsUpdate = true;
                    break;
                case "winwing.dashes.vspeed":
                    _vspeedDashes = command.Value > 0;
                    _needsUpdate = true;
                    break;
                case "winwing.led.ap1":
                    SetLED(FcuLED.AP1, command.Value > 0);
                    break;
                case "winwing.led.ap2":
                    SetLED(FcuLED.AP2, command.Value > 0);
                    break;
                case "winwing.led.athr":
                    SetLED(FcuLED.ATHR, command.Value > 0);
                    break;
                case "winwing.led.loc":
                    SetLED(FcuLED.LOC, command.Value > 0);
                    break;
                case "winwing.led.appr":
                    SetLED(FcuLED.APPR, command.Value > 0);
                    break;
                case "winwing.led.exped":
                    SetLED(FcuLED.EXPED, command.Value > 0);
                    break;
            }
        }

        /// <summary>
        /// Set individual FCU LED
        /// </summary>
        private void SetLED(FcuLED led, bool on)
        {
            // Each LED change is its own 64-byte packet: a fixed header, the FcuLED code at byte 7
            // and 1 or 0 at byte 8. With no stream the write is skipped, but the trace still logs
            // the new state.
            try
            {
                byte[] outData = new byte[64];
                outData[0] = 0x02;
                outData[1] = 0x10;
                outData[2] = 0xBB;
                outData[3] = 0x00;
                outData[4] = 0x00;
                outData[5] = 0x03;
                outData[6] = 0x49;
                outData[7] = (byte)led;
                outData[8] = (byte)(on ? 0x01 : 0x00);

                _stream?.Write(outData);
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] LED {led} set to {(on ? "ON" : "OFF")}");
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] SetLED error: {ex.Message}");
            }
        }

        /// <summary>
        /// Last clamped percentages passed to SetBrightness; Send's brightness case reuses the
        /// untouched channel from here. Both are 0 until SetBrightness first runs.
        /// </summary>
        private int _lastDisplayBrightnessPct;
        private int _lastButtonBrightnessPct;

        /// <summary>
        /// Set FCU brightness and button backlight brightness.
        /// </summary>
        public void SetBrightness(int displayBrightness, int buttonBrightness)
        {
            try
            {
                displayBrightness = Math.Clamp(displayBrightness, 0, 100);
                buttonBrightness = Math.Clamp(buttonBrightness, 0, 100);
                _lastDisplayBrightnessPct = displayBrightness;
                _lastButtonBrightnessPct = buttonBrightness;

                // Percent maps to 0..255 with integer math: 100 gives 255, 50 gives 12750/100 =
                // 127 (0x7F), and 1 gives 2.
                byte byteDisplay = (byte)(displayBrightness * 255 / 100);
                byte byteButton = (byte)(buttonBrightness * 255 / 100);

                // FCU
                byte[] fcuDisplayData = new byte[64];
                // FCU packets use the same bytes 1..2 as SetLED. Byte 7 picks the channel (0x01
                // display, 0x00 buttons) and byte 8 carries the level.
                fcuDisplayData[0] = 0x02;
                fcuDisplayData[1] = 0x10;
                fcuDisplayData[2] = 0xBB;
                fcuDisplayData[5] = 0x03;
                fcuDisplayData[6] = 0x49;
                fcuDisplayData[7] = 0x01;
                fcuDisplayData[8] = byteDisplay;
                _stream?.Write(fcuDisplayData);

                byte[] fcuButtonData = new byte[64];
                fcuButtonData[0] = 0x02;
                fcuButtonData[1] = 0x10;
                fcuButtonData[2] = 0xBB;
                fcuButtonData[5] = 0x03;
                fcuButtonData[6] = 0x49;
                fcuButtonData[7] = 0x00;
                fcuButtonData[8] = byteButton;
                _stream?.Write(fcuButtonData);

                // EFIS
                byte[] efisDisplayData = new byte[64];
                // The same two packets also go to the left EFIS (0x0D 0xBF), so this method dims
                // the left EFIS along with the FCU. Only SetEFISBrightness reaches the right EFIS.
                efisDisplayData[0] = 0x02;
                efisDisplayData[1] = 0x0D;
                efisDisplayData[2] = 0xBF;
                efisDisplayData[5] = 0x03;
                efisDisplayData[6] = 0x49;
                efisDisplayData[7] = 0x01;
                efisDisplayData[8] = byteDisplay;
                _stream?.Write(efisDisplayData);

                byte[] efisButtonData = new byte[64];
                efisButtonData[0] = 0x02;
                efisButtonData[1] = 0x0D;
                efisButtonData[2] = 0xBF;
                efisButtonData[5] = 0x03;
                efisButtonData[6] = 0x49;
                efisButtonData[7] = 0x00;
                efisButtonData[8] = byteButton;
                _stream?.Write(efisButtonData);

                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] Brightness set: Display={displayBrightness}% (0x{byteDisplay:X2}), Buttons={buttonBrightness}% (0x{byteButton:X2})");
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] SetBrightness error: {ex.Message}");
            }
        }

        /// <summary>
        /// Set EFIS brightness for the left (0x0D) and right (0x0E) panels.
        /// </summary>
        public void SetEFISBrightness(int displayBrightness, int buttonBrightness)
        {
            // Same percent-to-byte mapping as SetBrightness, applied to both EFIS panels. It does
            // not update the last-percent fields that Send reads.
            try
            {
                displayBrightness = Math.Clamp(displayBrightness, 0, 100);
                buttonBrightness = Math.Clamp(buttonBrightness, 0, 100);

                byte byteDisplay = (byte)(displayBrightness * 255 / 100);
                byte byteButton = (byte)(buttonBrightness * 255 / 100);

                // EFIS Left brightness
                byte[] efisLeftDisplay = new byte[64];
                efisLeftDisplay[0] = 0x02;
                efisLeftDisplay[1] = 0x0D;
                efisLeftDisplay[2] = 0xBF;
                efisLeftDisplay[5] = 0x03;
                efisLeftDisplay[6] = 0x49;
                efisLeftDisplay[7] = 0x01;
                efisLeftDisplay[8] = byteDisplay;
                _stream?.Write(efisLeftDisplay);

                byte[] efisLeftButton = new byte[64];
                efisLeftButton[0] = 0x02;
                efisLeftButton[1] = 0x0D;
                efisLeftButton[2] = 0xBF;
                efisLeftButton[5] = 0x03;
                efisLeftButton[6] = 0x49;
                efisLeftButton[7] = 0x00;
                efisLeftButton[8] = byteButton;
                _stream?.Write(efisLeftButton);

                // EFIS Right brightness
                byte[] efisRightDisplay = new byte[64];
                efisRightDisplay[0] = 0x02;
                efisRightDisplay[1] = 0x0E;
                efisRightDisplay[2] = 0xBF;
                efisRightDisplay[5] = 0x03;
                efisRightDisplay[6] = 0x49;
                efisRightDisplay[7] = 0x01;
                efisRightDisplay[8] = byteDisplay;
                _stream?.Write(efisRightDisplay);

                byte[] efisRightButton = new byte[64];
                efisRightButton[0] = 0x02;
                efisRightButton[1] = 0x0E;
                efisRightButton[2] = 0xBF;
                efisRightButton[5] = 0x03;
                efisRightButton[6] = 0x49;
                efisRightButton[7] = 0x00;
                efisRightButton[8] = byteButton;
                _stream?.Write(efisRightButton);

                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] EFIS Brightness set: Display={displayBrightness}% (0x{byteDisplay:X2}), Buttons={buttonBrightness}% (0x{byteButton:X2})");
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] SetEFISBrightness error: {ex.Message}");
            }
        }

        /// <summary>
        /// Darkens everything without closing the stream: brightness goes to 0, the six LEDs turn
        /// off and both EFIS readouts are blanked. The stored display values and flags are kept,
        /// and the last-percent fields become 0.
        /// </summary>
        public void TurnOff()
        {
            try
            {
                SetBrightness(0, 0);
                SetEFISBrightness(0, 0);
                Thread.Sleep(20);
                SetLED(FcuLED.AP1, false);
                SetLED(FcuLED.AP2, false);
                SetLED(FcuLED.ATHR, false);
                SetLED(FcuLED.LOC, false);
                SetLED(FcuLED.APPR, false);
                SetLED(FcuLED.EXPED, false);
                BlankEfisDisplays();
                HcLog.Trace(nameof(WinWingDevice), "[WinWing] FCU turned off (brightness 0, LEDs off)");
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] TurnOff error: {ex.Message}");
            }
        }

        /// <summary>
        /// Helper to blank EFIS 7-segment displays
        /// </summary>
        private void BlankEfisDisplays()
        {
            // Reuses the SetEfisQnh packet layout with all four digit bytes zero and byte 29 set
            // to 0x00 instead of 0x02, once per side. Write exceptions propagate to the caller,
            // such as TurnOff's catch.
            if (_disposed || _stream == null) return;

            byte[] blankData = new byte[4];

            byte[] outData_L = new byte[64];
            outData_L[0] = 0xF0;
            outData_L[1] = 0x00;
            outData_L[2] = 0x01;
            outData_L[3] = 0x1A;
            outData_L[4] = 0x0D;
            outData_L[5] = 0xBF;
            outData_L[8] = 0x02;
            outData_L[9] = 0x01;
            outData_L[12] = 0xFF;
            outData_L[13] = 0xFF;
            outData_L[14] = 0x1D;
            outData_L[17] = 0x09;

            outData_L[25] = blankData[3];
            outData_L[26] = blankData[2];
            outData_L[27] = blankData[1];
            outData_L[28] = blankData[0];

            outData_L[29] = 0x00;
            outData_L[30] = 0x0D;
            outData_L[31] = 0xBF;

            outData_L[34] = 0x03;
            outData_L[35] = 0x01;
            outData_L[38] = 0x4C;
            outData_L[39] = 0x0C;
            outData_L[40] = 0x1D;

            _stream.Write(outData_L);

            byte[] outData_R = new byte[64];
            outData_R[0] = 0xF0;
            outData_R[1] = 0x00;
            outData_R[2] = 0x01;
            outData_R[3] = 0x1A;
            outData_R[4] = 0x0E;
            outData_R[5] = 0xBF;
            outData_R[8] = 0x02;
            outData_R[9] = 0x01;
            outData_R[12] = 0xFF;
            outData_R[13] = 0xFF;
            outData_R[14] = 0x1D;
            outData_R[17] = 0x09;

            outData_R[25] = blankData[3];
            outData_R[26] = blankData[2];
            outData_R[27] = blankData[1];
            outData_R[28] = blankData[0];

            outData_R[29] = 0x00;
            outData_R[30] = 0x0E;
            outData_R[31] = 0xBF;

            outData_R[34] = 0x03;
            outData_R[35] = 0x01;
            outData_R[38] = 0x4C;
            outData_R[39] = 0x0C;
            outData_R[40] = 0x1D;

            _stream.Write(outData_R);
        }

    }
}
