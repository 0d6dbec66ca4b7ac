/*
 * Holds the state and encoding for a WinWing FCU/EFIS output device: the values, dash flags and
 * annunciator flags that the control methods set, and a static character-to-segment table. The
 * constructor derives a stable DeviceId, opens only the output HID stream and, if that works, runs
 * InitializeFCU. UpdateDisplays packs the current fields into one 64-byte frame, with digits and
 * indicator bits sharing bytes, then writes a confirm packet. A failed write marks the device
 * unhealthy.
 */
using System;
using System.Linq;
using HidSharp;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Devices.WinWing
{
    /// <summary>
    /// Complete WinWing FCU and EFIS controller with all displays and indicators.
    /// </summary>
    public sealed partial class WinWingDevice : IOutputDevice, IDisposable
    {
        private readonly HidDevice _hidDevice;
        private readonly HidDevice _inputHidDevice;
        private HidStream? _stream;
        private HidStream? _inputStream;
        /// <summary>
        /// Reused by every input read; all 64 bytes are handed to the input router.
        /// </summary>
        private byte[] _inputBuffer = new byte[64];
        /// <summary>
        /// Gate for the input read chain in OnInputReport. It starts false, and the constructor
        /// here opens no input stream.
        /// </summary>
        private bool _inputActive = false;
        private bool _disposed = false;
        /// <summary>
        /// Cleared when the output stream fails to open, when UpdateDisplays finds no stream or a
        /// write fails, and on Dispose.
        /// </summary>
        private bool _streamHealthy = true;

        /// <summary>
        /// Indicates whether the FCU is actually connected and in command mode.
        /// Returns false when stream is null or disposed.
        /// </summary>
        public bool IsHealthy => _streamHealthy && _stream != null && !_disposed;

        /// <summary>
        /// Derived by StableGuidFromString from descriptor.Id, so it is the same for the same Id.
        /// </summary>
        public Guid DeviceId { get; }

        public DeviceDescriptor Descriptor { get; }

        /// <summary>
        /// Fires when an EFIS barometer value changes. Args: (left, right) in hPa.
        /// </summary>
        public event Action<int, int>? EfisQnhChanged;

        private int _inputErrorCount = 0;
        /// <summary>
        /// Compared with _inputErrorCount, which resets on every successful EndRead, so this bounds
        /// consecutive failures.
        /// </summary>
        private const int MaxInputErrors = 10;

        // FCU Display State
        private int _currentSpeed = 0;
        private int _currentHeading = 0;
        private int _currentAltitude = 0;
        private int _currentVSpeed = 0;
        private bool _speedDashes = false;
        private bool _headingDashes = false;
        private bool _altitudeDashes = false;
        private bool _vspeedDashes = false;

        // Mode indicators
        private bool _spdMode = true;
        private bool _machMode = false;
        private bool _latMode = true;
        private bool _hdgMode = false;
        private bool _trkMode = false;
        private bool _ftrkMode = false;
        private bool _vshdgMode = true;
        private bool _vsMode = true;
        private bool _ffpaMode = false;
        private bool _altMode = true;

        // Managed indicators
        private bool _hdgManaged = false;
        private bool _spdManaged = false;
        private bool _altManaged = false;

        // Special indicators
        private bool _lvl = true;
        private bool _lvlLeft = true;
        private bool _lvlRight = true;
        private bool _vsHorz = true;
        private bool _vsVert = false;
        private bool _fvsMode = true;
        private bool _ffpa2Mode = false;

        // Comma/decimal indicators
        private bool _machComma = false;
        private bool _fpaComma = false;

        // EFIS displays
        private int _qnhLeft = 1013;
        private int _qnhRight = 1013;

        // Update throttling
        private bool _needsUpdate = false;

        // 7-segment display encoding table
        private static readonly byte[] SevenSegmentTable = new byte[256];

        /// <summary>
        /// Fills the table once per process. Only the digits, '-' and space get entries, so every
        /// other character encodes as 0.
        /// </summary>
        static WinWingDevice()
        {
            // Standard 7-segment encoding
            SevenSegmentTable['0'] = 0b11111010;
            SevenSegmentTable['1'] = 0b01100000;
            SevenSegmentTable['2'] = 0b11010110;
            SevenSegmentTable['3'] = 0b11110100;
            SevenSegmentTable['4'] = 0b01101100;
            SevenSegmentTable['5'] = 0b10111100;
            SevenSegmentTable['6'] = 0b10111110;
            SevenSegmentTable['7'] = 0b11100000;
            SevenSegmentTable['8'] = 0b11111110;
            SevenSegmentTable['9'] = 0b11111100;
            SevenSegmentTable['-'] = 0b00000100;
            SevenSegmentTable[' '] = 0b00000000;
        }

        /// <summary>
        /// Opens only the output device. The input device is stored, but no input stream or read is
        /// started here. Open failures are logged, not thrown, and leave IsHealthy false.
        /// </summary>
        public WinWingDevice(DeviceDescriptor descriptor, HidDevice outputHidDevice, HidDevice inputHidDevice)
        {
            Descriptor = descriptor;
            _hidDevice = outputHidDevice;
            _inputHidDevice = inputHidDevice;
            // Computed before opening, so DeviceId is set even when TryOpen fails or throws.
            DeviceId = StableGuidFromString(descriptor.Id);

            try
            {
                if (_hidDevice.TryOpen(out _stream))
                {
                    _streamHealthy = true;
                    HcLog.Trace(nameof(WinWingDevice), $"[WinWing] Opened OUTPUT: {descriptor.DisplayName}");
                }
                else
                {
                    _streamHealthy = false;
                    HcLog.Trace(nameof(WinWingDevice), $"[WinWing] Failed to open OUTPUT: {descriptor.DisplayName}");
                }

                HcLog.Trace(nameof(WinWingDevice), "[WinWing] Input handled by DirectInput (HID input disabled)");

                if (_stream != null)
                {
                    // Initialization runs only with an open stream; ResetDevice repeats it after
                    // reopening.
                    InitializeFCU();
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] Error opening device: {ex.Message}");
            }
        }

        /// <summary>
        /// LED command bytes
        /// </summary>
        private enum FcuLED : byte
        {
            /// <summary>
            /// SetLED writes the chosen member into byte 7 of its packet. SetBrightness uses that
            /// same byte with 0x00 and 0x01 for its two channels.
            /// </summary>
            IntegLight = 0,       // Integrity light
            ScreenBacklight = 1,  // Screen backlight
            LOC = 3,              // LOC button
            AP1 = 5,              // AP1 button
            AP2 = 7,              // AP2 button
            ATHR = 9,             // A/THR button
            EXPED = 11,           // EXPED button
            APPR = 13,            // APPR button
        }

        /// <summary>
        /// Exchanges the high and low four bits: 0xAB becomes 0xBA.
        /// </summary>
        private static byte SwapNibbles(byte b)
        {
            return (byte)(((b & 0x0F) << 4) | ((b & 0xF0) >> 4));
        }

        /// <summary>
        /// Left-pads value with '0' to numSegments and returns one table byte per character in
        /// reverse order, so "123" gives the codes for '3', '2', '1'. A longer value is cut to its
        /// first numSegments characters, since the loop reads only that many.
        /// </summary>
        private static byte[] DataFromString(int numSegments, string value)
        {
            byte[] data = new byte[numSegments];
            string padded = value.PadLeft(numSegments, '0');

            for (int i = 0; i < numSegments; i++)
            {
                char c = padded[i];
                data[numSegments - 1 - i] = SevenSegmentTable[c];
            }

            return data;
        }

        /// <summary>
        /// Returns numSegments+1 bytes with the encoded digits shifted by one nibble. Traced with
        /// arbitrary input [0xAB, 0xCD, 0xEF]: the nibble swap gives [0xBA, 0xDC, 0xFE, 0x00], and
        /// the shift yields [0x0A, 0xBC, 0xDE, 0xF0]. Index 0 always ends with a free high nibble
        /// and the last index with a free low nibble.
        /// </summary>
        private static byte[] DataFromStringSwapped(int numSegments, string value)
        {
            var data = DataFromString(numSegments, value).ToList();
            data.Add(0x00);

            int ptr = numSegments;

            // Swap nibbles
            for (int i = 0; i < data.Count; i++)
            {
                data[i] = SwapNibbles(data[i]);
            }

            // Shift nibbles
            for (int i = 0; i < data.Count - 1; i++)
            {
                // The loop walks from the end toward the front, so each byte's high nibble is read
                // before the step that clears it. Walking forward would copy nibbles that were
                // already moved.
                data[ptr - i] = (byte)((data[ptr - i] & 0x0F) | (data[ptr - 1 - i] & 0xF0));
                data[ptr - 1 - i] = (byte)(data[ptr - 1 - i] & 0x0F);
            }

            return data.ToArray();
        }

        /// <summary>
        /// Builds the whole FCU frame from the current fields and sends it, followed by a confirm
        /// packet; the EFIS is not part of this frame. Speed uses the plain encoding, while
        /// heading, altitude and V/S use the nibble-shifted one. Any write failure clears
        /// _streamHealthy and skips the confirm.
        /// </summary>
        private void UpdateDisplays()
        {
            try
            {
                // Encode FCU values (7-segment)
                byte[] speedData = DataFromString(3, _speedDashes ? "---" : _currentSpeed.ToString("000"));
                byte[] headingData = DataFromStringSwapped(3, _headingDashes ? "---" : _currentHeading.ToString("000"));
                byte[] altitudeData = DataFromStringSwapped(5, _altitudeDashes ? "-----" : _currentAltitude.ToString("00000"));

                // Digits show the magnitude only, and the sign goes into vsSignLight below. For
                // example, -700 shows "0700" with the sign bit clear.
                int vsValue = Math.Abs(_currentVSpeed);
                string vsStr = _vspeedDashes ? "----" : vsValue.ToString("0000");
                byte[] vspeedData = DataFromStringSwapped(4, vsStr);

                // Build display command
                byte[] outData = new byte[64];
                outData[0] = 0xF0;
                outData[1] = 0x00;
                outData[2] = 0x01;
                outData[3] = 0x31;
                outData[4] = 0x10;
                outData[5] = 0xBB;
                outData[8] = 0x02;
                outData[9] = 0x01;
                outData[12] = 0xFF;
                outData[13] = 0xFF;
                outData[14] = 0x02;
                outData[17] = 0x20;

                // Speed
                byte decimalSpeed = 0;
                // Speed bytes are plain table bytes, so the Mach decimal is OR'ed in as bit 0x01
                // of the middle digit.
                if (_machComma) decimalSpeed |= 0x01;
                outData[25] = speedData[2];
                outData[26] = (byte)(speedData[1] | decimalSpeed);
                outData[27] = speedData[0];

                // Heading (shifted nibbles)
                byte speedLight = 0;
                if (_spdMode) speedLight |= 0x08;
                if (_machMode) speedLight |= 0x04;
                if (_spdManaged) speedLight |= 0x02;

                byte headingLight = 0;
                if (_hdgMode) headingLight |= 0x80;
                if (_trkMode) headingLight |= 0x40;
                if (_latMode) headingLight |= 0x20;
                if (_hdgManaged) headingLight |= 0x10;

                // After the shift, headingData[3] has an empty low nibble and headingData[0] an
                // empty high nibble. The SPD/MACH/managed flags (0x08..0x02) and the
                // HDG/TRK/LAT/managed flags (0x80..0x10) fill them.
                outData[28] = (byte)(headingData[3] | speedLight);
                outData[29] = headingData[2];
                outData[30] = headingData[1];
                outData[31] = (byte)(headingData[0] | headingLight);

                // Altitude (shifted nibbles)
                byte vsLight = 0;
                if (_vshdgMode) vsLight |= 0x08;
                if (_vsMode) vsLight |= 0x04;
                if (_ftrkMode) vsLight |= 0x02;
                if (_ffpaMode) vsLight |= 0x01;

                byte altLight = 0;
                if (_altMode) altLight |= 0x10;

                byte lvlLightLeft = 0;
                if (_lvlLeft) lvlLightLeft |= 0x10;

                byte lvlLight = 0;
                if (_lvl) lvlLight |= 0x10;

                byte lvlLightRight = 0;
                if (_lvlRight) lvlLightRight |= 0x10;

                byte vsHorzLight = 0;
                if (_vsHorz) vsHorzLight |= 0x10;

                // The last altitude byte's free low nibble takes the vsLight bits; the middle
                // bytes get their 0x10 flags OR'ed in.
                outData[32] = (byte)(altitudeData[5] | vsLight);
                outData[33] = (byte)(altitudeData[4] | altLight);
                outData[34] = (byte)(altitudeData[3] | lvlLightLeft);
                outData[35] = (byte)(altitudeData[2] | lvlLight);
                outData[36] = (byte)(altitudeData[1] | lvlLightRight);
                // Altitude and V/S meet in this byte: altitudeData[0] supplies its low nibble and
                // vspeedData[4] its high nibble, plus the 0x10 flag.
                outData[37] = (byte)(altitudeData[0] | vspeedData[4] | vsHorzLight);

                // VSpeed (shifted nibbles)
                byte vsSignLight = 0;
                // Set for zero or positive V/S, and also whenever _vsVert is on; _vsVert starts
                // false.
                if (_currentVSpeed >= 0) vsSignLight |= 0x10;
                if (_vsVert) vsSignLight |= 0x10;

                byte altManagedBar = 0;
                if (_altManaged) altManagedBar |= 0x10;

                byte fvsLight = 0;
                if (_fvsMode) fvsLight |= 0x40;
                if (_ffpa2Mode) fvsLight |= 0x80;

                byte fpaDecimalLight = 0;
                if (_fpaComma) fpaDecimalLight |= 0x10;

                outData[38] = (byte)(vspeedData[3] | fpaDecimalLight);
                outData[39] = (byte)(vspeedData[2] | vsSignLight);
                outData[40] = (byte)(vspeedData[1] | altManagedBar);
                outData[41] = (byte)(vspeedData[0] | fvsLight);

                // Checked after the frame is built. With no stream or after Dispose, the device is
                // marked unhealthy and nothing is sent.
                if (_stream == null || _disposed)
                {
                    _streamHealthy = false;
                    return;
                }

                try
                {
                    _stream.Write(outData);
                }
                catch (Exception writeEx)
                {
                    _streamHealthy = false;
                    HcLog.Trace(nameof(WinWingDevice), $"[WinWing] HID write failed (data): {writeEx.Message}");
                    return;
                }

                // Confirm packet
                byte[] confirm = new byte[64];
                // Sent only after the data packet was written. It differs from the data header in
                // bytes 3, 8 and 17 and carries no payload.
                confirm[0] = 0xF0;
                confirm[1] = 0x00;
                confirm[2] = 0x01;
                confirm[3] = 0x11;
                confirm[4] = 0x10;
                confirm[5] = 0xBB;
                confirm[8] = 0x03;
                confirm[9] = 0x01;
                confirm[12] = 0xFF;
                confirm[13] = 0xFF;
                confirm[14] = 0x02;
                try
                {
                    _stream.Write(confirm);
                }
                catch (Exception confirmEx)
                {
                    _streamHealthy = false;
                    HcLog.Trace(nameof(WinWingDevice), $"[WinWing] HID write failed (confirm): {confirmEx.Message}");
                    return;
                }

                // QNH values appear only in this log line, not in the FCU frame.
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] Displays updated: SPD={_currentSpeed} HDG={_currentHeading} ALT={_currentAltitude} VS={_currentVSpeed} QNH-L={_qnhLeft} QNH-R={_qnhRight}");
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] UpdateDisplays error: {ex.Message}");
            }
        }

        /// <summary>
        /// Send a blank frame on this FCU's own HID handle to wipe any displays the
        /// firmware is still showing.
        /// </summary>
        public void SendBlankFrame()
        {
            try
            {
                // Same two-byte packet that InitializeFCU sends first. A null stream skips the
                // write, and errors are logged.
                byte[] outData = new byte[64];
                outData[0] = 0xF0;
                outData[1] = 0x02;
                _stream?.Write(outData);
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(WinWingDevice), $"[WinWing] SendBlankFrame error: {ex.Message}");
            }
        }
    }
}
