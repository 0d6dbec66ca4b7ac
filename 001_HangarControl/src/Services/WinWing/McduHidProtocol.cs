using System;
using System.Runtime.InteropServices;

namespace HangarControl.Services.WinWing;

/// <summary>
/// WinWing MCDU HID protocol constants, enums, and byte-stream encoders.
/// The screen layout itself lives in <see cref="McduScreenBuffer"/> (14×24 character grid).
/// </summary>
public static class McduHidProtocol
{
    // ── USB Identifiers ──────────────────────────────────────────────────────────

    public const int WINWING_VID = 0x4098; // 16536

    /// <summary>
    /// The three seat variants share the vendor ID. IsMcduPid and SeatNameForPid recognise exactly
    /// these three values, so a new variant must be added to both.
    /// </summary>
    public const int MCDU_PID_CAPTAIN = 0xBB36; // 47926
    public const int MCDU_PID_FO = 0xBB3E; // 47934
    public const int MCDU_PID_OBSERVER = 0xBB3A; // 47930

    // ── Display Packet (MCDU, VID 0x4098 PID 0xBB36/0xBB3E/0xBB3A) ──────────────
    // 14 rows × 24 columns, padded to 64-byte packets.

    public const int SCREEN_ROWS = 14;
    public const int SCREEN_COLS = 24;
    /// <summary>
    /// Each cell goes out as two style bytes plus one to four UTF-8 bytes. An all-ASCII screen is
    /// 336 × 3 = 1008 bytes, which fills exactly 16 display packets of 63 payload bytes each.
    /// </summary>
    public const int SCREEN_CELLS = SCREEN_ROWS * SCREEN_COLS; // 336

    /// <summary>HID output report ID for display row data.</summary>
    public const byte DISPLAY_REPORT_ID = 0xF2;
    /// <summary>Standard HID packet size for WinWing MCDU.</summary>
    public const int PACKET_SIZE = 64;
    /// <summary>Pause between display packet writes.</summary>
    public const int DISPLAY_SEND_PAUSE_MS = 40;

    /// <summary>Command prefix byte in the init packets (always 0x32).</summary>
    public const byte COMMAND_PREFIX = 0x32;
    /// <summary>Command prefix as it appears in the hex init packets.</summary>
    public const string CP = "32bb";

    // ── Display Colours ──────────────────────────────────────────────────────────

    /// <summary>Number of display colours.</summary>
    public const int COLOUR_COUNT = 11;

    /// <summary>Display colour enum — 11 colours.</summary>
    public enum McduColour
    {
        /// <summary>
        /// Ordinals go straight into the EncodeCellStyle arithmetic, so renumbering or reordering
        /// changes the bytes sent. Keep the value count equal to COLOUR_COUNT.
        /// </summary>
        Black = 0,
        Amber = 1,
        White = 2,
        Cyan = 3,
        Green = 4,
        Magenta = 5,
        Red = 6,
        Yellow = 7,
        Brown = 8,
        Grey = 9,
        Khaki = 10
    }

    // ── LED Indicator Packet (report ID 2, 14 bytes total) ──────────────────────

    public const byte LED_REPORT_ID = 0x02;
    /// <summary>
    /// BuildLedPacketTemplate supplies seven fixed header bytes and the caller fills the other
    /// seven. The indicator goes at offset 7 and its value at offset 8.
    /// </summary>
    public const int LED_PACKET_SIZE = 14;

    public const int LED_INDICATOR_OFFSET = 7;
    public const int LED_VALUE_OFFSET = 8;

    /// <summary>Brightness slots.</summary>
    public const byte BRIGHTNESS_KEYBOARD = 0;
    /// <summary>
    /// Slot numbers 0–2 do not overlap the legend indicator codes 8–16.
    /// </summary>
    public const byte BRIGHTNESS_DISPLAY = 1;
    public const byte BRIGHTNESS_LED = 2;

    /// <summary>Indicator codes of the MCDU legend LEDs.</summary>
    public const byte LED_FAIL = 8;
    public const byte LED_FM = 9;
    public const byte LED_MCDU = 10;
    public const byte LED_MENU = 11;
    public const byte LED_FM1 = 12;
    public const byte LED_IND = 13;
    public const byte LED_RDY = 14;
    public const byte LED_LINE = 15;
    public const byte LED_FM2 = 16;

    /// <summary>
    /// MCDU indicator light names; each value indexes <see cref="LedIndicatorCodes"/>.
    /// </summary>
    public enum McduLed
    {
        /// <summary>
        /// Each ordinal indexes LedIndicatorCodes, so the code is ordinal + 8 (Fail → 8, Fm2 → 16).
        /// Adding or reordering entries needs the same change there and in MCDU_LED_COUNT.
        /// </summary>
        Fail = 0,
        Fm = 1,
        Mcdu = 2,
        Menu = 3,
        Fm1 = 4,
        Ind = 5,
        Rdy = 6,
        Line = 7,
        Fm2 = 8
    }

    /// <summary>Legend LED indicator codes, in <see cref="McduLed"/> order.</summary>
    public static readonly byte[] LedIndicatorCodes = [8, 9, 10, 11, 12, 13, 14, 15, 16];

    /// <summary>
    /// Must equal both LedIndicatorCodes.Length and the number of McduLed values.
    /// </summary>
    public const int MCDU_LED_COUNT = 9; // FAIL .. FM2

    // ── Button / Key Input ───────────────────────────────────────────────────────

    /// <summary>Key input report ID.</summary>
    public const byte KEY_REPORT_ID = 0x01;
    /// <summary>Total key-report packet length.</summary>
    public const int KEY_REPORT_SIZE = 25;

    /// <summary>Abstract MCDU key enum.</summary>
    public enum McduKey
    {
        /// <summary>
        /// These ordinals are not report positions. The byte and bit for each key come only from
        /// GetKeyFlagAndOffset, which gives NextPage, Blank2, Clb, Crz and Des no position.
        /// </summary>
        LSK_L1 = 0,
        LSK_L2 = 1,
        LSK_L3 = 2,
        LSK_L4 = 3,
        LSK_L5 = 4,
        LSK_L6 = 5,
        LSK_R1 = 6,
        LSK_R2 = 7,
        LSK_R3 = 8,
        LSK_R4 = 9,
        LSK_R5 = 10,
        LSK_R6 = 11,
        Dir = 12,
        Prog = 13,
        Perf = 14,
        Init = 15,
        Data = 16,
        FPln = 17,
        Airport = 18,
        RadNav = 19,
        SecFPln = 20,
        AtcComm = 21,
        McduMenu = 22,
        FuelPred = 23,
        Clb = 24,
        Crz = 25,
        Des = 26,
        UpArrow = 27,
        DownArrow = 28,
        LeftArrow = 29,
        RightArrow = 30,
        NextPage = 31,
        PrevPage = 32,
        Digit0 = 33,
        Digit1 = 34,
        Digit2 = 35,
        Digit3 = 36,
        Digit4 = 37,
        Digit5 = 38,
        Digit6 = 39,
        Digit7 = 40,
        Digit8 = 41,
        Digit9 = 42,
        DecimalPoint = 43,
        PositiveNegative = 44,
        A = 45,
        B = 46,
        C = 47,
        D = 48,
        E = 49,
        F = 50,
        G = 51,
        H = 52,
        I = 53,
        J = 54,
        K = 55,
        L = 56,
        M = 57,
        N = 58,
        O = 59,
        P = 60,
        Q = 61,
        R = 62,
        S = 63,
        T = 64,
        U = 65,
        V = 66,
        W = 67,
        X = 68,
        Y = 69,
        Z = 70,
        Space = 71,
        Slash = 72,
        Clr = 73,
        Ovfy = 74,
        Del = 75,
        Blank1 = 76,
        Blank2 = 77,
        Brt = 78,
        Dim = 79
    }

    /// <summary>
    /// Returns the bit flag and byte offset of each key within the MCDU
    /// input report. Keys not carried in the report return (0, 0).
    /// </summary>
    public static (int flag, int offset) GetKeyFlagAndOffset(McduKey key) => key switch
    {
        // byte 01 — 0x01–0x80
        McduKey.LSK_L1 => (0x01, 1),
        McduKey.LSK_L2 => (0x02, 1),
        McduKey.LSK_L3 => (0x04, 1),
        McduKey.LSK_L4 => (0x08, 1),
        McduKey.LSK_L5 => (0x10, 1),
        McduKey.LSK_L6 => (0x20, 1),
        McduKey.LSK_R1 => (0x40, 1),
        McduKey.LSK_R2 => (0x80, 1),
        // byte 02 — 0x01–0x80
        McduKey.LSK_R3 => (0x01, 2),
        McduKey.LSK_R4 => (0x02, 2),
        McduKey.LSK_R5 => (0x04, 2),
        McduKey.LSK_R6 => (0x08, 2),
        McduKey.Dir => (0x10, 2),
        McduKey.Prog => (0x20, 2),
        McduKey.Perf => (0x40, 2),
        McduKey.Init => (0x80, 2),
        // byte 03 — 0x01–0x80
        McduKey.Data => (0x01, 3),
        McduKey.Blank1 => (0x02, 3),
        McduKey.Brt => (0x04, 3),
        McduKey.FPln => (0x08, 3),
        McduKey.RadNav => (0x10, 3),
        McduKey.FuelPred => (0x20, 3),
        McduKey.SecFPln => (0x40, 3),
        McduKey.AtcComm => (0x80, 3),
        // byte 04 — 0x01–0x80
        McduKey.McduMenu => (0x01, 4),
        McduKey.Dim => (0x02, 4),
        McduKey.Airport => (0x04, 4),
        McduKey.PrevPage => (0x08, 4),
        McduKey.LeftArrow => (0x10, 4),
        McduKey.UpArrow => (0x20, 4),
        McduKey.RightArrow => (0x40, 4),
        McduKey.DownArrow => (0x80, 4),
        // byte 05 — 0x01–0x80
        McduKey.Digit1 => (0x01, 5),
        McduKey.Digit2 => (0x02, 5),
        McduKey.Digit3 => (0x04, 5),
        McduKey.Digit4 => (0x08, 5),
        McduKey.Digit5 => (0x10, 5),
        McduKey.Digit6 => (0x20, 5),
        McduKey.Digit7 => (0x40, 5),
        McduKey.Digit8 => (0x80, 5),
        // byte 06 — 0x01–0x80
        McduKey.Digit9 => (0x01, 6),
        McduKey.DecimalPoint => (0x02, 6),
        McduKey.Digit0 => (0x04, 6),
        McduKey.PositiveNegative => (0x08, 6),
        McduKey.A => (0x10, 6),
        McduKey.B => (0x20, 6),
        McduKey.C => (0x40, 6),
        McduKey.D => (0x80, 6),
        // byte 07 — 0x01–0x80
        McduKey.E => (0x01, 7),
        McduKey.F => (0x02, 7),
        McduKey.G => (0x04, 7),
        McduKey.H => (0x08, 7),
        McduKey.I => (0x10, 7),
        McduKey.J => (0x20, 7),
        McduKey.K => (0x40, 7),
        McduKey.L => (0x80, 7),
        // byte 08 — 0x01–0x80
        McduKey.M => (0x01, 8),
        McduKey.N => (0x02, 8),
        McduKey.O => (0x04, 8),
        McduKey.P => (0x08, 8),
        McduKey.Q => (0x10, 8),
        McduKey.R => (0x20, 8),
        McduKey.S => (0x40, 8),
        McduKey.T => (0x80, 8),
        // byte 09 — 0x01–0x80
        McduKey.U => (0x01, 9),
        McduKey.V => (0x02, 9),
        McduKey.W => (0x04, 9),
        McduKey.X => (0x08, 9),
        McduKey.Y => (0x10, 9),
        McduKey.Z => (0x20, 9),
        McduKey.Slash => (0x40, 9),
        McduKey.Space => (0x80, 9),
        // byte 10 — 0x01–0x04
        McduKey.Ovfy => (0x01, 10),
        McduKey.Clr => (0x02, 10),
        McduKey.Del => (0x04, 10),
        // Virtual keys — not carried in this report
        McduKey.NextPage => (0, 0),
        McduKey.Blank2 => (0, 0),
        McduKey.Clb => (0, 0),
        McduKey.Crz => (0, 0),
        McduKey.Des => (0, 0),
        _ => (0, 0)
    };

    /// <summary>
    /// Returns <c>true</c> if the given key flag is set in an input report.
    /// </summary>
    public static bool IsKeyPressed(byte[] report, int flag, int offset)
    {
        // A zero flag marks a key the report does not carry, and offset 0 is the report ID byte,
        // so both read as not pressed. The length check makes a short report return false instead
        // of throwing.
        if (flag == 0 || offset <= 0 || offset >= report.Length) return false;
        return (report[offset] & flag) != 0;
    }

    // ── Ambient Sensors ──────────────────────────────────────────────────────────

    public const int AMBIENT_LEFT_OFFSET = 17;
    public const int AMBIENT_RIGHT_OFFSET = 19;

    /// <summary>Reads a little-endian uint16 at the given offset (17 = left, 19 = right).</summary>
    public static ushort ReadAmbientSensor(byte[] report, int offset)
    {
        // Both bytes must lie inside the report. A short report yields 0, which looks the same as
        // a zero reading. Example: bytes 0x34, 0x12 at offset 17 give 0x1234 = 4660.
        if (offset + 1 >= report.Length) return 0;
        return (ushort)(report[offset] | (ushort)(report[offset + 1] << 8));
    }

    // ── Initialisation Sequence ──────────────────────────────────────────────────

    /// <summary>
    /// Returns the 0xF0-prefixed hex packets of the initialisation sequence (17 packets).
    /// </summary>
    public static string[] GetInitPackets() =>
    [
        "f000013832bb00001e0100005f633100000000000032bb0000180100005f6331000008000000340018000e00180032bb0000190100005f633100000e00000000",
        "f0000238000000010005000000020000000000000032bb0000190100005f633100000e000000010006000000030000000000000032bb00001901000000000000",
        "f00003385f633100000e0000000200000000ff040000000000000032bb0000190100005f633100000e000000020000a5ffff050000000000000032bb00000000",
        "f00004380000190100005f633100000e0000000200ffffffff060000000000000032bb0000190100005f633100000e0000000200ffff00ff0700000000000000",
        "f00005380000000032bb0000190100005f633100000e00000002003dff00ff080000000000000032bb0000190100005f633100000e0000000200ff6300000000",
        "f0000638ffff090000000000000032bb0000190100005f633100000e00000002000000ffff0a0000000000000032bb0000190100005f633100000e0000000000",
        "f00007380000020000ffffff0b0000000000000032bb0000190100005f633100000e0000000200425c61ff0c0000000000000032bb0000190100005f00000000",
        "f0000838633100000e0000000200777777ff0d0000000000000032bb0000190100005f633100000e00000002005e7379ff0e0000000000000032bb00000000",
        "f000093800190100005f633100000e0000000300000000ff0f0000000000000032bb0000190100005f633100000e000000030000a5ffff100000000000000000",
        "f0000a3800000032bb0000190100005f633100000e0000000300ffffffff110000000000000032bb0000190100005f633100000e0000000300ffff0000000000",
        "f0000b38ff120000000000000032bb0000190100005f633100000e00000003003dff00ff130000000000000032bb0000190100005f633100000e000000000000",
        "f0000c38000300ff63ffff140000000000000032bb0000190100005f633100000e00000003000000ffff150000000000000032bb0000190100005f6300000000",
        "f0000d383100000e000000030000ffffff160000000000000032bb0000190100005f633100000e0000000300425c61ff170000000000000032bb000000000000",
        "f0000e38190100005f633100000e0000000300777777ff180000000000000032bb0000190100005f633100000e00000003005e7379ff19000000000000000000",
        "f0000f38000032bb0000190100005f633100000e0000000400000000001a0000000000000032bb0000190100005f633100000e00000004000100000000000000",
        "f00010381b0000000000000032bb0000190100005f633100000e0000000400020000001c0000000000000032bb00001a0100005f633100000100000000000000",
        "f00011120232bb00001c0100005f6331000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000",
    ];

    // ── Helpers ──────────────────────────────────────────────────────────────────

    /// <summary>Converts a hex-string packet to bytes.</summary>
    public static byte[] HexToBytes(string hex)
    {
        // Null or empty input gives an empty array. An odd length drops the final character, since
        // the byte count is Length / 2.
        if (string.IsNullOrEmpty(hex)) return [];
        var result = new byte[hex.Length / 2];
        for (int i = 0; i < result.Length; i++)
            result[i] = (byte)((HexNibble(hex[i * 2]) << 4) | HexNibble(hex[i * 2 + 1]));
        return result;
    }

    /// <summary>
    /// Any non-hex character becomes 0 rather than raising an error.
    /// </summary>
    private static byte HexNibble(char c) => c switch
    {
        >= '0' and <= '9' => (byte)(c - '0'),
        >= 'a' and <= 'f' => (byte)(c - 'a' + 10),
        >= 'A' and <= 'F' => (byte)(c - 'A' + 10),
        _ => 0
    };

    /// <summary>
    /// Encodes the cell style as a 16-bit value split into low and high bytes:
    /// fgOrdinal * 33 + bgOrdinal * 3, plus 363 for small font, plus 1 for the first cell
    /// or 2 for the last cell.
    /// </summary>
    public static (byte style, byte charlo) EncodeCellStyle(int fgOrdinal, int bgOrdinal, bool isSmall, bool isFirst, bool isLast)
    {
        // Example: Amber (1) on Black (0), small, first cell: 33 + 0 + 363 + 1 = 397 = 0x018D. The
        // largest value is Khaki on Khaki, small, last cell: 330 + 30 + 363 + 2 = 725, so the high
        // byte is at most 2.
        var val = fgOrdinal * 33 + bgOrdinal * 3;
        if (isSmall) val += 363;
        // A cell that is both first and last gets only the +1. This never happens on the 14×24
        // grid.
        if (isFirst) val += 1;
        else if (isLast) val += 2;
        // The first element is the low byte and the second the high byte. ToDisplayPackets writes
        // them in that order.
        return ((byte)(val & 0xFF), (byte)((val >> 8) & 0xFF));
    }

    /// <summary>Builds a blank 14-byte LED report template for the caller to fill in.</summary>
    public static byte[] BuildLedPacketTemplate() =>
    [
        LED_REPORT_ID,
        COMMAND_PREFIX,
        0xBB,           // command
        0x00,
        0x00,
        0x03,
        0x49,
        0, 0, 0, 0, 0, 0, 0 // filled in by caller
    ];

    /// <summary>Maps a brightness percentage (0–100) to a light-level byte value.</summary>
    public static byte PercentToByte(int percent)
    {
        // Out-of-range input is clamped and the cast truncates: 50 gives 127.5 → 127, and 100
        // gives 255.
        percent = Math.Clamp(percent, 0, 100);
        return (byte)(255d * (percent / 100d));
    }

    /// <summary>Determines whether a HID PID belongs to a WinWing MCDU panel.</summary>
    public static bool IsMcduPid(int productId) =>
        productId is MCDU_PID_CAPTAIN or MCDU_PID_FO or MCDU_PID_OBSERVER;

    /// <summary>Returns a human-readable seat label for a WinWing MCDU HID PID.</summary>
    public static string SeatNameForPid(int productId) => productId switch
    {
        MCDU_PID_CAPTAIN => "Captain",
        MCDU_PID_FO => "First Officer",
        MCDU_PID_OBSERVER => "Observer",
        _ => "Unknown"
    };
}
