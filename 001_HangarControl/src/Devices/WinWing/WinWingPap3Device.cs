/*
 * Drives a USB HID autopilot panel. TryCreate finds the matching HID interfaces, and the
 * constructor opens the output stream, sends a display init report, sets full brightness and
 * switches every annunciator off. The Set* methods only clamp and cache values, and nothing
 * reaches the hardware until UpdateDisplays turns that cache into a 32-byte segment bitmap, which
 * SendLcdPayload wraps in four 64-byte reports. Brightness, annunciator and solenoid changes go
 * out at once as short selector/value reports through SendLedCommand. All writes share _stream,
 * the rolling _packetNumber and the _disposed and _streamHealthy flags, so ResetDevice and Dispose
 * affect every other method.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Services;
using HidSharp;

namespace HangarControl.Devices.WinWing;

/// <summary>
/// When _stream is null or the object is disposed, every hardware write returns without writing. A
/// device whose stream failed to open can therefore still be built and called; it just sends
/// nothing.
/// </summary>
public sealed class WinWingPap3Device
    : IOutputDevice, IDisposable
{
    /// <summary>
    /// Vendor and product IDs that TryCreate matches against every local HID interface.
    /// </summary>
    private const int WINWING_VID = 0x4098;
    private const int PAP3_PID    = 0xBF0F;

    /// <summary>
    /// These equal the low and high bytes of PAP3_PID and are written into the header of the
    /// display and command reports.
    /// </summary>
    private const byte COMP1 = 0x0F;
    private const byte COMP2 = 0xBF;

    // Size of the LCD segment payload.
    private const int PAYLOAD_SIZE = 32;

    private readonly HidDevice _hidDevice;
    private readonly HidDevice? _inputHidDevice;
    /// <summary>
    /// Replaced by OpenStreams and closed by ResetDevice and Dispose; every write checks it for
    /// null first.
    /// </summary>
    private HidStream? _stream;
    private HidStream? _inputStream;
    private bool _inputActive;
    private bool _disposed;
    private bool _streamHealthy = true;

    /// <summary>
    /// Counts consecutive failed reads in OnInputReport; a successful read resets it to zero, and
    /// reaching MaxInputErrors ends the read loop.
    /// </summary>
    private int _inputErrorCount;
    private const int MaxInputErrors = 10;

    public DeviceDescriptor Descriptor { get; }
    public string DeviceId => Descriptor.Id;
    /// <summary>
    /// Recomputed from DeviceId on each access, so it is stable for a given id without being
    /// stored.
    /// </summary>
    private Guid DeviceGuid => ComputeDeviceGuid();
    /// <summary>
    /// A single buffer reused by every BeginRead in OnInputReport, so each read overwrites the
    /// previous contents.
    /// </summary>
    private byte[] _inputBuffer = new byte[64];

    /// <summary>
    /// The Set* methods store these already clamped, and UpdateDisplays reads them for each frame.
    /// A true dashes flag replaces that field's digits with middle-segment bars.
    /// </summary>
    private int  _ias, _heading, _altitude, _verticalSpeed, _crsCaptain, _crsFo;
    private bool _iasDashes, _headingDashes, _altitudeDashes, _vsDashes;

    /// <summary>
    /// Last brightness levels sent, on a 0–255 scale. SetBrightness compares against them to skip
    /// unchanged writes, and because they start at zero its first call sends all three.
    /// </summary>
    private byte _backlightBrightness, _lcdBrightness, _overallLedBrightness;

    private bool _ledN1, _ledSpeed, _ledVnav, _ledLvlChg, _ledHdgSel, _ledLnav;
    private bool _ledVorLoc, _ledApp, _ledAltHld, _ledVs, _ledCmdA, _ledCwsA;
    private bool _ledCmdB, _ledCwsB, _ledAtArm, _ledMaCapt, _ledMaFo;

    /// <summary>
    /// Bits within the G0 segment bytes. Each digit position owns one bit, so speed and captain
    /// course share G0 without overlapping.
    /// </summary>
    private const byte SPD_UNITS        = 0x01;
    private const byte SPD_TENS         = 0x02;
    private const byte SPD_HUNDREDS     = 0x04;
    private const byte SPD_KILO         = 0x08;
    private const byte CPT_CRS_UNITS    = 0x20;
    private const byte CPT_CRS_TENS     = 0x40;
    private const byte CPT_CRS_HUNDREDS = 0x80;

    /// <summary>
    /// G1 bits: the top three altitude digits and the three heading digits.
    /// </summary>
    private const byte ALT_HUNDREDS     = 0x01;
    private const byte ALT_KILO         = 0x02;
    private const byte ALT_TENS_KILO    = 0x04;
    private const byte HDG_UNITS        = 0x10;
    private const byte HDG_TENS         = 0x20;
    private const byte HDG_HUNDREDS     = 0x40;

    /// <summary>
    /// G2 bits: the vertical speed digits plus altitude tens and units, which is why altitude is
    /// drawn across both G1 and G2.
    /// </summary>
    private const byte VSPD_UNITS       = 0x01;
    private const byte VSPD_TENS        = 0x02;
    private const byte VSPD_HUNDREDS    = 0x04;
    private const byte VSPD_KILO        = 0x08;
    private const byte ALT_UNITS        = 0x40;
    private const byte ALT_TENS         = 0x80;

    /// <summary>
    /// G3 holds only the first officer course digits.
    /// </summary>
    private const byte FO_CRS_UNITS     = 0x10;
    private const byte FO_CRS_TENS      = 0x20;
    private const byte FO_CRS_HUNDREDS  = 0x40;

    /// <summary>
    /// Absolute offsets within the outgoing report, in the same coordinates as GroupOffsets; Idx
    /// turns them into payload indexes, so OFF_1F becomes 6.
    /// </summary>
    private const byte OFF_19 = 0x19;
    private const byte OFF_1A = 0x1A;
    private const byte OFF_1B = 0x1B;
    private const byte OFF_1C = 0x1C;
    private const byte OFF_1E = 0x1E;
    private const byte OFF_1F = 0x1F;
    private const byte OFF_22 = 0x22;
    private const byte OFF_26 = 0x26;
    private const byte OFF_28 = 0x28;
    private const byte OFF_2A = 0x2A;
    private const byte OFF_2C = 0x2C;
    private const byte OFF_2E = 0x2E;
    private const byte OFF_32 = 0x32;
    private const byte OFF_34 = 0x34;
    private const byte OFF_36 = 0x36;
    private const byte OFF_38 = 0x38;

    /// <summary>
    /// Sign bits for vertical speed. Both plus bits have the value 0x80 but are set at different
    /// offsets, 0x2C and 0x28.
    /// </summary>
    private const byte VSPD_MINUS    = 0x10;
    private const byte VSPD_PLUS_BOT = 0x80;
    private const byte VSPD_PLUS_TOP = 0x80;

    /// <summary>
    /// Masks for testing DigitSegments entries; DASH_SEGMENT has the same value as SEG_G.
    /// </summary>
    private const byte SEG_A = 0x01;
    private const byte SEG_B = 0x02;
    private const byte SEG_C = 0x04;
    private const byte SEG_D = 0x08;
    private const byte SEG_E = 0x10;
    private const byte SEG_F = 0x20;
    private const byte SEG_G = 0x40;
    private const byte DASH_SEGMENT = 0x40;

    /// <summary>
    /// If OpenStreams fails, the object is still returned with _stream null, so later writes are
    /// skipped and IsHealthy is false. On success the init report goes first, then SetBrightness
    /// sends all three levels because the cached values start at zero.
    /// </summary>
    public WinWingPap3Device(
        DeviceDescriptor descriptor,
        HidDevice hidDevice,
        HidDevice? inputHidDevice = null)
    {
        Descriptor = descriptor;
        _hidDevice = hidDevice;
        _inputHidDevice = inputHidDevice;

        HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] Creating device: {descriptor.DisplayName}");

        if (!OpenStreams())
        {
            HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Failed to open HID streams");
            return;
        }

        InitializeDisplays();
        SetBrightness(100, 100, 100);
        ClearAllLeds();

        HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Device initialized successfully");
    }

    /// <summary>
    /// Opens only the output stream. A successful open also sets _streamHealthy back to true, which
    /// is how ResetDevice clears an earlier write failure. Returns false on a failed TryOpen or on
    /// any exception.
    /// </summary>
    private bool OpenStreams()
    {
        try
        {
            if (_hidDevice.TryOpen(out _stream))
            {
                _streamHealthy = true;
                HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Output stream opened");
            }
            else
            {
                HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Failed to open output stream");
                return false;
            }
            HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Input handled by DirectInput (HID input disabled)");

            return true;
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] OpenStreams failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Completion callback of the asynchronous read loop: it ends the pending read and, unless the
    /// loop has stopped, starts the next read with itself as the callback. A TimeoutException
    /// neither counts as an error nor resets the counter.
    /// </summary>
    private void OnInputReport(IAsyncResult ar)
    {
        if (_disposed || !_inputActive || _inputStream == null)
            return;

        int read = 0;
        try
        {
            read = _inputStream.EndRead(ar);
            _inputErrorCount = 0;
        }
        catch (TimeoutException)
        {
            // no data
        }
        catch (Exception ex)
        {
            _inputErrorCount++;
            HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] Input read error ({_inputErrorCount}): {ex.Message}");
        }

        // Checked again after EndRead because Dispose can clear these flags while the read was
        // pending; without this check the loop would restart on a closed stream.
        if (_disposed || !_inputActive || _inputStream == null)
            return;

        // Ten consecutive failures other than timeouts end the loop by clearing _inputActive.
        if (_inputErrorCount >= MaxInputErrors)
        {
            HcLog.Trace(nameof(WinWingPap3Device),
                $"[PAP3] Input stream failed after {MaxInputErrors} errors");
            _inputActive = false;
            return;
        }

        try
        {
            // If starting the next read throws, the loop ends the same way.
            _inputStream.BeginRead(_inputBuffer, 0, _inputBuffer.Length, OnInputReport, null);
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] Failed to restart input read: {ex.Message}");
            _inputActive = false;
        }
    }

    /// <summary>
    /// Sends one 64-byte report whose unset bytes stay zero. It uses and then advances the shared
    /// _packetNumber, so it and SendLcdPayload draw from one running sequence. A write failure
    /// marks the stream unhealthy instead of throwing.
    /// </summary>
    public void InitializeDisplays()
    {
        if (_stream == null || _disposed) return;

        try
        {
            var buffer = new byte[0x40];

            buffer[0] = 0xF0;
            buffer[1] = 0x00;
            buffer[2] = _packetNumber;
            buffer[3] = 0x12;        // Length = 18

            buffer[4] = COMP1;
            buffer[5] = COMP2;

            buffer[8]  = 0x04;       // Count LSB
            buffer[9]  = 0x01;       // Count MSB

            buffer[12] = 0x26;       // B0 = '&'
            buffer[13] = 0xCC;       // B1 = 0xCC

            buffer[17] = 0x01;       // display selector
            buffer[21] = 0x03;       // fixed

            _stream.Write(buffer);
            IncrementPacketNumber();

            HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Displays initialized");
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] InitializeDisplays failed: {ex.Message}");
            _streamHealthy = false;
        }
    }

    /// <summary>
    /// Disabling drawing makes UpdateDisplays send an all-zero frame. The flag stays false, so
    /// later updates are also blank until SetDisplayEnabled(true).
    /// </summary>
    public void ClearDisplays()
    {
        _displayEnabled = false;
        UpdateDisplays();
    }

    public void SetIAS(int value, bool showDashes = false)
    {
        _ias = Math.Clamp(value, 0, 9999);
        _iasDashes = showDashes;
    }

    public void SetHeading(int value, bool showDashes = false)
    {
        // Capped at 360; Digits3 then splits 360 into 3, 6 and 0.
        _heading = Math.Clamp(value, 0, 360);
        _headingDashes = showDashes;
    }

    public void SetAltitude(int value, bool showDashes = false)
    {
        _altitude = Math.Clamp(value, 0, 99999);
        _altitudeDashes = showDashes;
    }

    public void SetVerticalSpeed(int value, bool showDashes = false)
    {
        // The sign is kept here; UpdateDisplays draws the magnitude and shows the sign through
        // separate bits.
        _verticalSpeed = Math.Clamp(value, -9999, 9999);
        _vsDashes = showDashes;
    }

    public void SetCrsCaptain(int value) => _crsCaptain = Math.Clamp(value, 0, 360);
    public void SetCrsFo(int value)     => _crsFo     = Math.Clamp(value, 0, 360);
    /// <summary>
    /// When false, UpdateDisplays still sends a frame, but every payload byte is zero.
    /// </summary>
    private bool _displayEnabled = true;

    public void SetDisplayEnabled(bool enabled)
    {
        _displayEnabled = enabled;
    }

    /// <summary>
    /// Builds a fresh zeroed payload on each call and only ORs bits in, so nothing from the
    /// previous frame survives and no bit ever needs clearing. Exceptions from SendLcdPayload are
    /// caught here and mark the stream unhealthy.
    /// </summary>
    public void UpdateDisplays()
    {
        if (_stream == null || _disposed) return;

        try
        {
            byte[] payload = new byte[PAYLOAD_SIZE];

            if (_displayEnabled) // Only draw values if display enabled
            {
                {
                    if (_iasDashes)
                    {
                        DrawDash(G0, payload, SPD_KILO);
                        DrawDash(G0, payload, SPD_HUNDREDS);
                        DrawDash(G0, payload, SPD_TENS);
                        DrawDash(G0, payload, SPD_UNITS);
                    }
                    else
                    {
                        // Leading zeros are blanked: thousands only when it is zero, hundreds only
                        // when both are zero. For 85, Digits4 gives 0,0,8,5 and only tens and
                        // units are drawn. For 1050 it gives 1,0,5,0 and the hundreds 0 is drawn.
                        Digits4(_ias, out int kilo, out int h, out int t, out int u);
                        if (kilo != 0) DrawDigit(G0, payload, SPD_KILO, kilo);
                        if (kilo != 0 || h != 0) DrawDigit(G0, payload, SPD_HUNDREDS, h);
                        DrawDigit(G0, payload, SPD_TENS, t);
                        DrawDigit(G0, payload, SPD_UNITS, u);
                    }

                    // Course always shows three digits, so 5 appears as 005.
                    Digits3(_crsCaptain, out int cptH, out int cptT, out int cptU);
                    DrawDigit(G0, payload, CPT_CRS_HUNDREDS, cptH);
                    DrawDigit(G0, payload, CPT_CRS_TENS, cptT);
                    DrawDigit(G0, payload, CPT_CRS_UNITS, cptU);
                }

                {
                    if (_headingDashes)
                    {
                        DrawDash(G1, payload, HDG_HUNDREDS);
                        DrawDash(G1, payload, HDG_TENS);
                        DrawDash(G1, payload, HDG_UNITS);
                    }
                    else
                    {
                        Digits3(_heading, out int h, out int t, out int u);
                        DrawDigit(G1, payload, HDG_HUNDREDS, h);
                        DrawDigit(G1, payload, HDG_TENS, t);
                        DrawDigit(G1, payload, HDG_UNITS, u);
                    }

                    if (_altitudeDashes)
                    {
                        DrawDash(G1, payload, ALT_TENS_KILO);
                        DrawDash(G1, payload, ALT_KILO);
                        DrawDash(G1, payload, ALT_HUNDREDS);
                        DrawDash(G2, payload, ALT_TENS);
                        DrawDash(G2, payload, ALT_UNITS);
                    }
                    else
                    {
                        // Only a zero ten-thousands digit is blanked. For 500, Digits5 gives
                        // 0,0,5,0,0, which shows as 0500 across G1 and G2; 12345 shows all five
                        // digits.
                        Digits5(_altitude, out int f, out int k, out int h, out int t, out int u);
                        if (f != 0) DrawDigit(G1, payload, ALT_TENS_KILO, f);
                        DrawDigit(G1, payload, ALT_KILO, k);
                        DrawDigit(G1, payload, ALT_HUNDREDS, h);
                        DrawDigit(G2, payload, ALT_TENS, t);
                        DrawDigit(G2, payload, ALT_UNITS, u);
                    }
                }

                {
                    if (_vsDashes)
                    {
                        DrawDash(G2, payload, VSPD_KILO);
                        DrawDash(G2, payload, VSPD_HUNDREDS);
                        DrawDash(G2, payload, VSPD_TENS);
                        DrawDash(G2, payload, VSPD_UNITS);
                    }
                    else
                    {
                        // Blanking here tests the magnitude, not the digits. For -1500 it draws
                        // 1,5,0,0; for 50 it draws only 5 and 0.
                        int av = Math.Abs(_verticalSpeed);
                        Digits4(av, out int kilo, out int h, out int t, out int u);
                        if (av >= 1000) DrawDigit(G2, payload, VSPD_KILO, kilo);
                        if (av >= 100) DrawDigit(G2, payload, VSPD_HUNDREDS, h);
                        DrawDigit(G2, payload, VSPD_TENS, t);
                        DrawDigit(G2, payload, VSPD_UNITS, u);

                        // VSPD_MINUS at OFF_1F is set for any non-zero value, and the two 0x80
                        // bits only for positive values. Zero sets none of them, and a positive
                        // value sets all three.
                        bool minus = _verticalSpeed < 0;
                        bool plus = _verticalSpeed > 0;
                        SetFlag(payload, OFF_1F, VSPD_MINUS, minus || plus);
                        SetFlag(payload, OFF_2C, VSPD_PLUS_BOT, plus);
                        SetFlag(payload, OFF_28, VSPD_PLUS_TOP, plus);
                    }
                }

                {
                    Digits3(_crsFo, out int h, out int t, out int u);
                    DrawDigit(G3, payload, FO_CRS_HUNDREDS, h);
                    DrawDigit(G3, payload, FO_CRS_TENS, t);
                    DrawDigit(G3, payload, FO_CRS_UNITS, u);
                }
            }

            SendLcdPayload(payload);
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] UpdateDisplays failed: {ex.Message}");
            _streamHealthy = false;
        }
    }

    /// <summary>
    /// Report offsets of the seven segment bytes of one digit group. Each byte holds the same
    /// segment for every digit position in the group, and a bit flag selects the position.
    /// </summary>
    private readonly struct GroupOffsets
    {
        public readonly byte Mid, TopL, BotL, Bot, BotR, TopR, Top;

        public GroupOffsets(byte mid, byte topL, byte botL,
                            byte bot, byte botR, byte topR, byte top)
        {
            Mid  = mid;  TopL = topL; BotL = botL; Bot  = bot;
            BotR = botR; TopR = topR; Top  = top;
        }
    }

    /// <summary>
    /// The four groups are interleaved: a group's segment bytes lie four apart, and G1 to G3 are G0
    /// shifted by 1, 2 and 3. All offsets therefore fall between 0x1D and 0x38.
    /// </summary>
    private static readonly GroupOffsets G0 = new(
        mid: 0x1D, topL: 0x21, botL: 0x25, bot: 0x29,
        botR: 0x2D, topR: 0x31, top: 0x35);

    private static readonly GroupOffsets G1 = new(
        mid: 0x1E, topL: 0x22, botL: 0x26, bot: 0x2A,
        botR: 0x2E, topR: 0x32, top: 0x36);

    private static readonly GroupOffsets G2 = new(
        mid: 0x1F, topL: 0x23, botL: 0x27, bot: 0x2B,
        botR: 0x2F, topR: 0x33, top: 0x37);

    private static readonly GroupOffsets G3 = new(
        mid: 0x20, topL: 0x24, botL: 0x28, bot: 0x2C,
        botR: 0x30, topR: 0x34, top: 0x38);

    /// <summary>
    /// Entry n is the SEG_A to SEG_G mask for digit n. For example, 1 is 0x06, which is SEG_B plus
    /// SEG_C, so DrawDigit sets the flag only in the TopR and BotR bytes.
    /// </summary>
    private static readonly byte[] DigitSegments =
    [
        0x3F, 0x06, 0x5B, 0x4F, 0x66,
        0x6D, 0x7D, 0x07, 0x7F, 0x6F
    ];

    /// <summary>
    /// Sequence byte written at index 2 of every display report; it starts at 1.
    /// </summary>
    private byte _packetNumber = 0x01;

    /// <summary>
    /// Wraps from 0xFF to 0x01, skipping 0, so the value is never zero.
    /// </summary>
    private void IncrementPacketNumber()
    {
        _packetNumber = (byte)(_packetNumber + 1);
        if (_packetNumber == 0x00)
            _packetNumber = 0x01;
    }

    /// <summary>
    /// Writes four reports in a fixed order, each taking the next packet number: a header report
    /// carrying the 32-byte payload, two reports with only the first four bytes set, and a closing
    /// report. Nothing is caught here, so a failed write ends the sequence and reaches the handler
    /// in UpdateDisplays.
    /// </summary>
    private void SendLcdPayload(byte[] payload)
    {
        if (_stream == null || _disposed) return;

        {
            {
                var packet1 = new byte[0x40];
                packet1[0]  = 0xF0;
                packet1[1]  = 0x00;
                packet1[2]  = _packetNumber;
                packet1[3]  = 0x38;      // Length = 56
                packet1[4]  = COMP1;
                packet1[5]  = COMP2;
                packet1[8]  = 0x02;      // Count MSB
                packet1[9]  = 0x01;      // Count LSB
                packet1[12] = 0xDF;      // B0
                packet1[13] = 0xA2;      // B1 = 0xA2
                packet1[14] = 0x50;
                packet1[17] = 0xB0;
                // Payload index 0 lands at report byte 25 (0x19), which is why Idx subtracts 0x19
                // from absolute offsets.
                Array.Copy(payload, 0, packet1, 25, PAYLOAD_SIZE);

                _stream.Write(packet1);
                IncrementPacketNumber();
            }

            for (int i = 0; i < 2; i++)
            {
                var keepAlive = new byte[0x40];
                keepAlive[0] = 0xF0;
                keepAlive[1] = 0x00;
                keepAlive[2] = _packetNumber;
                keepAlive[3] = 0x38;
                _stream.Write(keepAlive);
                IncrementPacketNumber();
            }

            {
                var packet3 = new byte[0x40];
                packet3[0]  = 0xF0;
                packet3[1]  = 0x00;
                packet3[2]  = _packetNumber;
                packet3[3]  = 0x2A;      // Length = 42
                // Here the fields sit 25 bytes later than in packet1; for example, COMP1 is at 29
                // instead of 4.
                packet3[29] = COMP1;
                packet3[30] = COMP2;
                packet3[33] = 0x03;      // Count MSB
                packet3[34] = 0x01;      // Count LSB
                packet3[37] = 0xDF;      // B0
                packet3[38] = 0xA2;      // B1 = 0xA2
                packet3[39] = 0x50;
                _stream.Write(packet3);
                IncrementPacketNumber();
            }
        }
    }

    /// <summary>
    /// Maps a report offset to a payload index: 0x1D gives 4 and 0x38 gives 31, the last valid
    /// index.
    /// </summary>
    private static int Idx(byte absOff) => absOff - 0x19;

    /// <summary>
    /// Only ever sets bits, so passing false leaves the byte unchanged; that is enough because each
    /// frame starts zeroed. Offsets outside the payload are ignored.
    /// </summary>
    private static void SetFlag(byte[] payload, byte absOffset, byte mask, bool enable)
    {
        int idx = Idx(absOffset);
        if (idx < 0 || idx >= PAYLOAD_SIZE) return;
        if (enable) payload[idx] |= mask;
    }

    /// <summary>
    /// ORing lets up to eight digit positions share one segment byte; out-of-range offsets are
    /// ignored as in SetFlag.
    /// </summary>
    private static void ApplyOnePos(
        byte[] payload, byte absOff, byte flag, bool on)
    {
        if (!on) return;
        int idx = Idx(absOff);
        if (idx < 0 || idx >= PAYLOAD_SIZE) return;
        payload[idx] |= flag;
    }

    /// <summary>
    /// A digit outside 0 to 9 is clamped rather than rejected. Each of the seven segment tests
    /// decides whether this position's flag is set in the matching group byte.
    /// </summary>
    private static void DrawDigit(GroupOffsets g, byte[] payload, byte flag, int digit)
    {
        digit = Math.Clamp(digit, 0, 9);
        byte seg = DigitSegments[digit];

        ApplyOnePos(payload, g.Mid,  flag, (seg & DASH_SEGMENT)   != 0);
        ApplyOnePos(payload, g.TopL, flag, (seg & SEG_F)          != 0);
        ApplyOnePos(payload, g.BotL, flag, (seg & SEG_E)          != 0);
        ApplyOnePos(payload, g.Bot,  flag, (seg & SEG_D)          != 0);
        ApplyOnePos(payload, g.BotR, flag, (seg & SEG_C)          != 0);
        ApplyOnePos(payload, g.TopR, flag, (seg & SEG_B)          != 0);
        ApplyOnePos(payload, g.Top,  flag, (seg & SEG_A)          != 0);
    }

    /// <summary>
    /// A dash lights only the middle segment at this position.
    /// </summary>
    private static void DrawDash(GroupOffsets g, byte[] payload, byte flag)
    {
        ApplyOnePos(payload, g.Mid, flag, true);
    }

    private static void Digits3(int value, out int h, out int t, out int u)
    {
        // Clamping first keeps negative input from giving negative digits; values above 999 become
        // 999.
        value = Math.Clamp(value, 0, 999);
        h =  (value / 100) % 10;
        t =  (value / 10)  % 10;
        u =   value        % 10;
    }

    private static void Digits4(int value, out int k, out int h, out int t, out int u)
    {
        value = Math.Clamp(value, 0, 9999);
        k =  (value / 1000) % 10;
        h =  (value / 100)  % 10;
        t =  (value / 10)   % 10;
        u =   value         % 10;
    }

    private static void Digits5(int value,
        out int t10k, out int k, out int h, out int t, out int u)
    {
        value = Math.Clamp(value, 0, 99999);
        t10k = (value / 10000) % 10;
        k    = (value / 1000)  % 10;
        h    = (value / 100)   % 10;
        t    = (value / 10)    % 10;
        u    =  value          % 10;
    }

    // =========================================================
    // BRIGHTNESS
    // =========================================================

    public void SetBrightness(int backlight, int lcd, int overallLed)
    {
        // Percentages are clamped, then scaled to 0–255 with integer math: 100 gives 255 and 50
        // gives 127.
        byte bl  = (byte)(Math.Clamp(backlight, 0, 100) * 255 / 100);
        byte dsp = (byte)(Math.Clamp(lcd, 0, 100) * 255 / 100);
        byte led = (byte)(Math.Clamp(overallLed, 0, 100) * 255 / 100);

        // Only changed levels are sent. The cache is updated even when no stream exists, so a
        // later identical call sends nothing.
        if (bl != _backlightBrightness)
        {
            _backlightBrightness = bl;
            SendLedCommand(0x00, _backlightBrightness);
        }
        if (dsp != _lcdBrightness)
        {
            _lcdBrightness = dsp;
            SendLedCommand(0x01, _lcdBrightness);
        }
        if (led != _overallLedBrightness)
        {
            _overallLedBrightness = led;
            SendLedCommand(0x02, _overallLedBrightness);
        }
    }

    /// <summary>
    /// Writes a 14-byte report in which byte 7 selects the target and byte 8 carries the value.
    /// Selectors 0x00 to 0x02 set brightness, the Pap3Led values switch LEDs and 0x1e drives the
    /// solenoid. Failures are only logged: _streamHealthy is left unchanged and _packetNumber is
    /// not advanced.
    /// </summary>
    private void SendLedCommand(byte selector, byte value)
    {
        if (_stream == null || _disposed) return;

        try
        {
            var buffer = new byte[0x0E];

            buffer[0]  = 0x02;
            buffer[1]  = COMP1;
            buffer[2]  = COMP2;
            buffer[3]  = 0x00;
            buffer[4]  = 0x00;

            buffer[5]  = 0x03;      // Count MSB
            buffer[6]  = 0x49;      // Count LSB
            buffer[7]  = selector;
            buffer[8]  = value;

            _stream.Write(buffer);
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] SendLedCommand failed: {ex.Message}");
        }
    }

    // =========================================================
    // LED CONTROL (AP/AT annunciators)
    // =========================================================

    public enum Pap3Led
    {
        /// <summary>
        /// Each value is a SendLedCommand selector; SetLed sends 1 for on and 0 for off.
        /// </summary>
        N1       = 0x03,
        Speed    = 0x04,
        Vnav     = 0x05,
        LvlChg   = 0x06,
        HdgSel   = 0x07,
        Lnav     = 0x08,
        VorLoc   = 0x09,
        App      = 0x0a,
        AltHld   = 0x0b,
        Vs       = 0x0c,
        CmdA     = 0x0d,
        CwsA     = 0x0e,
        CmdB     = 0x0f,
        CwsB     = 0x10,
        AtArm    = 0x11,
        MaCapt   = 0x12,
        MaFo     = 0x13,
    }

    public void SetLed(Pap3Led led, bool on)
    {
        SendLedCommand((byte)led, (byte)(on ? 1 : 0));
    }

    public void ClearAllLeds()
    {
        // Sends one command for each of the 17 enum members, whatever their current state.
        foreach (Pap3Led led in Enum.GetValues<Pap3Led>())
            SetLed(led, false);

        HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] All LEDs cleared");
    }

    /// <summary>
    /// Selector 0x1e: AT solenoid engage (0x01) / disengage (0x00).
    /// </summary>
    public void SetAtSolenoid(bool engaged)
    {
        SendLedCommand(0x1e, (byte)(engaged ? 1 : 0));
        HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] AT Solenoid: {(engaged ? "ENGAGED" : "DISENGAGED")}");
    }

    /// <summary>
    /// False after a display write failure, after Dispose, or when no output stream exists; a
    /// successful OpenStreams sets the health flag back to true.
    /// </summary>
    public bool IsHealthy => _streamHealthy && !_disposed && _stream != null;

    /// <summary>
    /// Blanks the displays, switches every annunciator off, zeroes the three brightness levels and
    /// releases the solenoid. The inline assignments also zero the cached levels, so a later
    /// SetBrightness resends them. _displayEnabled stays false afterwards.
    /// </summary>
    public void TurnOff()
    {
        HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Turning off device...");
        try
        {
            _displayEnabled = false;
            UpdateDisplays();
            ClearAllLeds();
            SendLedCommand(0x00, _backlightBrightness = 0);
            SendLedCommand(0x01, _lcdBrightness = 0);
            SendLedCommand(0x02, _overallLedBrightness = 0);
            SetAtSolenoid(false);
            HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Device turned off");
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] TurnOff failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Closes both streams, ignoring any errors, waits 100 ms and reopens. The cached brightness is
    /// zeroed before SetBrightness so that all three levels reach the new stream even if unchanged.
    /// If reopening fails, nothing is resent.
    /// </summary>
    public void ResetDevice()
    {
        HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Resetting device...");
        try
        {
            _stream?.Close();
            _stream?.Dispose();
            _inputStream?.Close();
            _inputStream?.Dispose();
        }
        catch { }

        Thread.Sleep(100);

        if (OpenStreams())
        {
            InitializeDisplays();
            _backlightBrightness = _lcdBrightness = _overallLedBrightness = 0;
            SetBrightness(100, 100, 100);
            ClearAllLeds();
            HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Device reset complete");
        }
    }

    public void Send(DeviceOutputCommand command)
    {
        HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] Send: {command.Control} = {command.Value}");
    }

    /// <summary>
    /// The 16-byte MD5 hash of the UTF-8 DeviceId fills the Guid exactly, so the same id always
    /// gives the same value.
    /// </summary>
    private Guid ComputeDeviceGuid()
    {
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(DeviceId));
        return new Guid(hash);
    }

    /// <summary>
    /// The flags are set first so that a pending read callback and any later call stop before
    /// touching the streams. Each close and dispose has its own try, so one failure does not skip
    /// the rest. Repeat calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _streamHealthy = false;
        _inputActive = false;

        HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Disposing...");

        try { Thread.Sleep(20); } catch { }

        try { _inputStream?.Close(); } catch { }
        try { _inputStream?.Dispose(); } catch { }
        try { _stream?.Close(); } catch { }
        try { _stream?.Dispose(); } catch { }

        HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] Disposed");
    }

    /// <summary>
    /// Returns null when no interface matches or enumeration throws. Among the matching interfaces,
    /// the one with the largest output report is used for output and the one with the largest input
    /// report for input; both may be the same interface.
    /// </summary>
    public static WinWingPap3Device? TryCreate(DeviceDescriptor descriptor)
    {
        try
        {
            var allPap3 = DeviceList.Local.GetHidDevices()
                .Where(d => d.VendorID == WINWING_VID && d.ProductID == PAP3_PID)
                .ToList();

            if (allPap3.Count == 0)
            {
                HcLog.Trace(nameof(WinWingPap3Device), "[PAP3] No PAP-3 device found");
                return null;
            }

            var outputDevice = allPap3
                .OrderByDescending(d => d.GetMaxOutputReportLength())
                .First();

            var inputDevice = allPap3
                .OrderByDescending(d => d.GetMaxInputReportLength())
                .First();

            return new WinWingPap3Device(descriptor, outputDevice, inputDevice);
        }
        catch (Exception ex)
        {
            HcLog.Trace(nameof(WinWingPap3Device), $"[PAP3] TryCreate failed: {ex.Message}");
            return null;
        }
    }
}
