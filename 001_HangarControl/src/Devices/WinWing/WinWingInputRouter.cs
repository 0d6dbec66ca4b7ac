/*
 * Turns raw button reports into press and release events by comparing each report's button bitmap
 * with the last one seen from the same device. Each changed bit becomes an absolute button index
 * sent to GlobalInputRuntime on both edges. Four of those indexes also switch barometer units, on
 * press only. Per-device history lives in a shared dictionary guarded by a lock.
 */
namespace HangarControl.Devices.WinWing;

using System;
using System.Collections.Generic;
using HangarControl.Services;
using HangarControl.Services.WinWing;

/// <summary>
/// Handles WinWing FCU/EFIS button input.
/// Tracks previous state and emits ON/OFF events via GlobalInputRuntime.
/// Directly triggers QNH handler logic for EFIS buttons 43/44/75/76.
/// </summary>
public static class WinWingInputRouter
{
    // Cache previous button states per WinWing device
    private static readonly object _gate = new();
    private static readonly Dictionary<Guid, byte[]> _last = new();
    /// <summary>
    /// Reuses the stored array unless the bitmap size changed. A fresh all-zero array, as on a
    /// device's first report, makes every held button look newly pressed.
    /// </summary>
    private static byte[] GetOrCreateLast(Guid deviceId, int length)
    {
        lock (_gate)
        {
            if (!_last.TryGetValue(deviceId, out var arr) || arr.Length != length)
            {
                arr = new byte[length];
                _last[deviceId] = arr;
            }
            return arr;
        }
    }

    // EFIS button indexes (absolute)
    private const int EFIS_L_INHG = 43;
    private const int EFIS_L_HPA  = 44;
    private const int EFIS_R_INHG = 75;
    private const int EFIS_R_HPA  = 76;

    /// <summary>
    /// Generic WinWing input router with ON→event and OFF→event state detection.
    /// EFIS buttons (43/44/75/76) call into WinWingRuntime.
    /// </summary>
    public static void Route(Guid deviceId, byte[] report)
    {
        // Byte 0 is never read; the bitmap starts at index 1.
        if (report == null || report.Length < 5)
            return;

        // bitmap byte count depending on device type
        int bitmapSize = 4;     // default EFIS
        // Size follows length alone: 13 or more bytes read 12 bitmap bytes, 9 to 12 bytes read 8,
        // and 5 to 8 bytes read 4.
        if (report.Length >= 13) bitmapSize = 12;  // Mode Selector
        else if (report.Length >= 9) bitmapSize = 8;  // Autopilot

        // The extra slot lets last[i] line up with report[i]; last[0] is never used.
        var last = GetOrCreateLast(deviceId, bitmapSize + 1);

        for (int i = 1; i <= bitmapSize && i < report.Length; i++)
        {
            byte cur  = report[i];
            byte prev = last[i];
            byte diff = (byte)(cur ^ prev);

            if (diff != 0)
            {
                for (int bit = 0; bit < 8; bit++)
                {
                    byte mask = (byte)(1 << bit);
                    if ((diff & mask) != 0)
                    {
                        // Bit 3 of report byte 6 gives (6-1)*8+3 = 43. So 43 and 44 need at least
                        // an 8-byte bitmap, and 75 and 76, in byte 10, need the 12-byte one.
                        int absoluteIndex = (i - 1) * 8 + bit;
                        bool isDown = (cur & mask) != 0;

                        // --- EFIS QNH events route to runtime ---
                        if (isDown)
                        {
                            // The unit change runs before the generic event and only on the down
                            // edge; releasing these buttons only emits the event.
                            switch (absoluteIndex)
                            {
                                case EFIS_L_INHG: WinWingRuntime.Instance.SetEfisLeftInHg(); break;
                                case EFIS_L_HPA:  WinWingRuntime.Instance.SetEfisLeftHPa(); break;
                                case EFIS_R_INHG: WinWingRuntime.Instance.SetEfisRightInHg(); break;
                                case EFIS_R_HPA:  WinWingRuntime.Instance.SetEfisRightHPa(); break;
                            }
                        }

                        // Emit normal button ON/OFF event
                        GlobalInputRuntime.Instance.InjectButton(deviceId, absoluteIndex, isDown);
                    }
                }
            }

            // Stored even when unchanged, so the next report is always compared against this one.
            last[i] = cur;
        }
    }
}
