/*
 * Drives the left and right barometer displays over a single HID stream. TryOpenByPath finds the
 * device by its HID path, and the constructor either opens the stream or throws. After that,
 * SetQnh, ShowDashes and TurnOff each build one 64-byte report per side, write left then right,
 * and pause briefly after each write. Characters pass through DataFromStringEFIS, which looks each
 * one up in a static segment table and reorders the bits into the report layout. Dispose closes
 * the stream, after which every output method returns without writing.
 */
namespace HangarControl.Devices.WinWing;

using HangarControl.Diagnostics.Services;
using System;
using System.Linq;
using Abstractions;
using HidSharp;

public sealed class WinWingEfisDevice : IOutputDevice, IDisposable
{
    public DeviceDescriptor Descriptor {get;}
    
    private readonly HidDevice _hidDevice;
    /// <summary>
    /// Null after Dispose; every output method checks it together with _disposed before writing.
    /// </summary>
    private HidStream _stream;
    private bool _disposed;
    
    /// <summary>
    /// Both start true and nothing in this class changes them, so SetQnh always sets bit 0x02 in
    /// each side's flags byte, report byte 29.
    /// </summary>
    private bool   _leftQnh = true;
    private bool   _rightQnh = true;
    /// <summary>
    /// Hold the unit flags from the last SetQnh call; they decide whether 0x80 is ORed into the
    /// second digit's byte.
    /// </summary>
    private bool   _leftHpaDec;
    private bool   _rightHpaDec;

    /// <summary>
    /// Private, so instances only come from TryOpenByPath. The Descriptor id is the path prefixed
    /// with "efis:", which gives panels on different paths distinct ids.
    /// </summary>
    private WinWingEfisDevice(string devicePath, HidDevice hid)
    {
        _hidDevice = hid;

        Descriptor = new DeviceDescriptor(
            "WinWing",
            "efis:" + devicePath,
            "WinWing EFIS Panels",
            DeviceCapabilities.Output
        );
        
        if (_hidDevice.TryOpen(out _stream))
        {HcLog.Trace("WinWingEfisDevice", "[WinWingEFIS] Opened EFIS HID stream");}
        else
        {
            // Because this throws, a device that is found but cannot be opened reaches the caller
            // of TryOpenByPath as an exception, not as a null result.
            throw new InvalidOperationException("Unable to open EFIS HID stream.");
        }
    }

    /// <summary>
    /// Scans local HID devices for an exact path match and returns null when none matches.
    /// </summary>
    public static WinWingEfisDevice TryOpenByPath(string devicePath)
    {
        var deviceList = DeviceList.Local.GetHidDevices();
        var target = deviceList.FirstOrDefault(d => d.DevicePath == devicePath);

        if (target == null)
            return null;

        return new WinWingEfisDevice(devicePath, target);
    }
    
    /// <summary>
    /// Shows a raw four-digit number on each side with no unit conversion: for inHg the caller
    /// passes digits such as 2992, and the flag only adds the 0x80 bit. Returns silently once
    /// disposed.
    /// </summary>
    public void SetQnh(int leftHpa, int rightHpa, bool leftIsInHg = false, bool rightIsInHg = false)
    {
        if (_disposed || _stream == null)
            return;

        // Clamp to sane range
        leftHpa  = Math.Clamp(leftHpa,  0, 9999);
        rightHpa = Math.Clamp(rightHpa, 0, 9999);
        
        _leftHpaDec  = leftIsInHg;
        _rightHpaDec = rightIsInHg;

        // ---- Convert text to EFIS segment data (4 bytes) ----
        byte[] leftData  = DataFromStringEFIS(4, leftHpa.ToString("0000"));
        byte[] rightData = DataFromStringEFIS(4, rightHpa.ToString("0000"));

        byte leftFlags =0;
        if (_leftQnh)  leftFlags |= 0x02;
        byte leftHpaDec = 0;
        if (_leftHpaDec) leftHpaDec |= 0x80;
        byte rightFlags = 0;
        if (_rightQnh) rightFlags |= 0x02;
        byte rightHpaDec = 0;
        if (_rightHpaDec) rightHpaDec |= 0x80;
        
        // LEFT PANEL (display 13)
        var leftReport = new byte[64];
        leftReport[0]  = 0xF0;
        leftReport[1]  = 0x00;
        leftReport[2]  = 0x01;
        leftReport[3]  = 0x1A;
        leftReport[4]  = 0x0D;      // display id

        leftReport[5]  = 0xBF;      // constant
        leftReport[8]  = 0x02;
        leftReport[9]  = 0x01;
        leftReport[12] = 0xFF;
        leftReport[13] = 0xFF;
        leftReport[14] = 0x1D;      // end index
        leftReport[17] = 0x09;

        // Payload (digits + flags)
        leftReport[25] = leftData[3];
        // No table entry has bit 0x01 set, so after reordering no digit byte has 0x80. This OR
        // only adds the flag and never merges with a digit bit.
        leftReport[26] = (byte)(leftData[2] | leftHpaDec);
        leftReport[27] = leftData[1];
        leftReport[28] = leftData[0];
        leftReport[29] = leftFlags;

        leftReport[30] = 0x0D;
        leftReport[31] = 0xBF;
        leftReport[34] = 0x03;
        leftReport[35] = 0x01;
        leftReport[38] = 0x4C;
        leftReport[39] = 0x0C;
        leftReport[40] = 0x1D;

        // The 5 ms sleep after each write spaces the two reports apart, and the call blocks its
        // thread for about 10 ms in total.
        _stream.Write(leftReport);
        System.Threading.Thread.Sleep(5);

        // RIGHT PANEL (display 14)
        var rightReport = new byte[64];
        rightReport[0]  = 0xF0;
        rightReport[1]  = 0x00;
        rightReport[2]  = 0x01;
        rightReport[3]  = 0x1A;
        rightReport[4]  = 0x0E;     // display id

        rightReport[5]  = 0xBF;
        rightReport[8]  = 0x02;
        rightReport[9]  = 0x01;
        rightReport[12] = 0xFF;
        rightReport[13] = 0xFF;
        rightReport[14] = 0x1D;
        rightReport[17] = 0x09;

        // Payload (digits + flags)
        rightReport[25] = rightData[3];
        rightReport[26] = (byte)(rightData[2] | rightHpaDec);
        rightReport[27] = rightData[1];
        rightReport[28] = rightData[0];
        rightReport[29] = rightFlags;

        rightReport[30] = 0x0E;     // display index
        rightReport[31] = 0xBF;
        rightReport[34] = 0x03;
        rightReport[35] = 0x01;
        rightReport[38] = 0x4C;
        rightReport[39] = 0x0C;
        rightReport[40] = 0x1D;

        _stream.Write(rightReport);
        System.Threading.Thread.Sleep(5);
    }
    
    public void Send(DeviceOutputCommand command)
    {
        // All output is done via SetQnh()
    }
    
    /// <summary>
    /// Shows dashes on both EFIS panels using the standard 0xBF control report.
    /// Sends "----" with all flags cleared to display 13 and 14.
    /// </summary>
    public void ShowDashes()
    {
        if (_disposed || _stream == null)
            return;
        // Each '-' goes through the same table lookup and bit reorder as a digit. All four bytes
        // are equal, so the reversed order makes no difference here.
        byte[] b = DataFromStringEFIS(4,"----");
        // ---------------- LEFT PANEL (display 13 = 0x0D) ----------------
        var left = new byte[64];
        left[0]  = 0xF0;
        left[1]  = 0x00;
        left[2]  = 0x01;
        left[3]  = 0x1A;
        left[4]  = 0x0D;        // display id

        left[5]  = 0xBF;
        left[8]  = 0x02;
        left[9]  = 0x01;
        left[12] = 0xFF;
        left[13] = 0xFF;
        left[14] = 0x1D;
        left[17] = 0x09;

        // payload: "----" + no flags
        left[25] = b[3];
        left[26] = b[2];
        left[27] = b[1];
        left[28] = b[0];
        // Clearing the flags also drops the 0x02 bit that SetQnh always sets. The stored unit
        // flags are left unchanged, so the next SetQnh still uses them.
        left[29] = 0x00;        // flags off
        left[30] = 0x0D;        // display index
        left[31] = 0xBF;
        left[34] = 0x03;
        left[35] = 0x01;
        left[38] = 0x4C;
        left[39] = 0x0C;
        left[40] = 0x1D;

        _stream.Write(left);
        System.Threading.Thread.Sleep(5);

        // ---------------- RIGHT PANEL (display 14 = 0x0E) ----------------
        var right = new byte[64];
        right[0]  = 0xF0;
        right[1]  = 0x00;
        right[2]  = 0x01;
        right[3]  = 0x1A;
        right[4]  = 0x0E;       // display id

        right[5]  = 0xBF;
        right[8]  = 0x02;
        right[9]  = 0x01;
        right[12] = 0xFF;
        right[13] = 0xFF;
        right[14] = 0x1D;
        right[17] = 0x09;

        // payload: "----" + no flags
        right[25] = b[3];
        right[26] = b[2];
        right[27] = b[1];
        right[28] = b[0];
        right[29] = 0x00;       // flags off
        right[30] = 0x0E;       // display index
        right[31] = 0xBF;
        right[34] = 0x03;
        right[35] = 0x01;
        right[38] = 0x4C;
        right[39] = 0x0C;
        right[40] = 0x1D;

        _stream.Write(right);
        System.Threading.Thread.Sleep(5);

        HcLog.Trace("WinWingEfisDevice", "[WinWingEFIS] Displayed dashes on both panels");
    }

    /// <summary>
    /// Writes the same frame as ShowDashes, but with four zero bytes and the flags cleared, so
    /// every payload bit is off on both sides.
    /// </summary>
    public void TurnOff()
    {
        if (_disposed || _stream == null)
            return;

        byte[] z = new byte[4]; // all zeros

        // ---------------- LEFT PANEL ----------------
        var left = new byte[64];
        left[0]  = 0xF0;
        left[1]  = 0x00;
        left[2]  = 0x01;
        left[3]  = 0x1A;
        left[4]  = 0x0D;      // left display id

        left[5]  = 0xBF;
        left[8]  = 0x02;
        left[9]  = 0x01;
        left[12] = 0xFF;
        left[13] = 0xFF;
        left[14] = 0x1D;
        left[17] = 0x09;

        left[25] = z[3];
        left[26] = z[2];
        left[27] = z[1];
        left[28] = z[0];
        left[29] = 0x00;

        left[30] = 0x0D;
        left[31] = 0xBF;
        left[34] = 0x03;
        left[35] = 0x01;
        left[38] = 0x4C;
        left[39] = 0x0C;
        left[40] = 0x1D;

        _stream.Write(left);
        System.Threading.Thread.Sleep(5);

        // ---------------- RIGHT PANEL ----------------
        var right = new byte[64];
        right[0]  = 0xF0;
        right[1]  = 0x00;
        right[2]  = 0x01;
        right[3]  = 0x1A;
        right[4]  = 0x0E;     // right display id

        right[5]  = 0xBF;
        right[8]  = 0x02;
        right[9]  = 0x01;
        right[12] = 0xFF;
        right[13] = 0xFF;
        right[14] = 0x1D;
        right[17] = 0x09;

        right[25] = z[3];
        right[26] = z[2];
        right[27] = z[1];
        right[28] = z[0];
        right[29] = 0x00;

        right[30] = 0x0E;
        right[31] = 0xBF;
        right[34] = 0x03;
        right[35] = 0x01;
        right[38] = 0x4C;
        right[39] = 0x0C;
        right[40] = 0x1D;

        _stream.Write(right);
        System.Threading.Thread.Sleep(5);

        HcLog.Trace("WinWingEfisDevice", "[WinWingEFIS] Turned off both panels");
    }

    // =====================================================
    // Dispose
    // =====================================================
    public void Dispose()
    {
        // Repeat calls return here. Errors from closing the stream are swallowed, and _stream is
        // nulled so the output methods stop writing.
        if (_disposed)
            return;

        _disposed = true;

        try {_stream?.Dispose();} catch {}
        _stream = null;
    }

    // ================================================================
    // EFIS-Specific Logic
    // ================================================================

    /// <summary>Full 7-segment LUT (standard encoding).</summary>
    private static readonly byte[] SevenSegmentTable = BuildTable();

    /// <summary>
    /// Has 256 entries so any char code below 256 indexes it directly. Characters not listed map to
    /// 0 and produce a byte with no bits set.
    /// </summary>
    private static byte[] BuildTable()
    {
        var t = new byte[256];
        t['0'] = 0xFA; t['1'] = 0x60; t['2'] = 0xD6; t['3'] = 0xF4;
        t['4'] = 0x6C; t['5'] = 0xBC; t['6'] = 0xBE; t['7'] = 0xE0;
        t['8'] = 0xFE; t['9'] = 0xFC; t['-'] = 0x04; t[' '] = 0x00;
        t['S'] = 0xBC; t['t'] = 0x1E; t['d'] = 0x76;
        return t;
    }

    /// <summary>
    /// Converts a numeric or "-" string into HID 7-segment bytes for EFIS.
    /// </summary>
    private static byte[] DataFromStringEFIS(int n, string value)
    {
        // PadLeft fills short input with '0' but never truncates; only the first n characters are
        // read, and each must have a code below 256 to index the table.
        string s = value.PadLeft(n, '0');
        // seg is filled back to front, so seg[0] holds the last character; SetQnh undoes this when
        // it copies the bytes into the report.
        byte[] seg = new byte[n];

        // segment decode
        for (int i = 0; i < n; i++)
            seg[n - 1 - i] = SevenSegmentTable[s[i]];

        // Reorder into HID segment bit layout
        var result = new byte[n];
        // Each source bit moves to one target bit, and all eight are used, so 0 stays 0 and the
        // number of set bits is kept. For example, 0x60 has 0x40 and 0x20, which swap places, so
        // it stays 0x60, while 0x04 becomes 0x02.
        for (int i = 0; i < n; i++)
        {
            byte b = seg[i], r = 0;
            if ((b & 0x08) != 0) r |= 0x01;
            if ((b & 0x04) != 0) r |= 0x02;
            if ((b & 0x02) != 0) r |= 0x04;
            if ((b & 0x10) != 0) r |= 0x08;
            if ((b & 0x80) != 0) r |= 0x10;
            if ((b & 0x40) != 0) r |= 0x20;
            if ((b & 0x20) != 0) r |= 0x40;
            if ((b & 0x01) != 0) r |= 0x80;
            result[i] = r;
        }
        return result;
    }
}
