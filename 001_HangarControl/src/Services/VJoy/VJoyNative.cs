/*
 * Wraps each vJoy binding call so that callers pass an untyped handle from TryCreate plus a device
 * id. Every method first pattern-matches that handle to vJoy, so a null or foreign object yields a
 * fallback value instead of a call. Status, capability and acquire, reset and relinquish calls
 * swallow exceptions into those fallbacks. SetButton and SetAxis have no catch, so exceptions from
 * the binding reach their caller.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using vJoyInterfaceWrap;

namespace HangarControl.Services.VJoy;

/// <summary>
/// Thin wrapper over the vJoyInterfaceWrap binding, with <see cref="MethodImplOptions.NoInlining"/>
/// on every method. Callers hold the device handle as a plain object, so they never
/// reference the vJoy types directly. Most calls are guarded and fall back to a neutral
/// result when the binding is unavailable.
/// </summary>
internal static class VJoyNative
{
    /// <summary>
    /// Returns null when constructing the binding object throws, and that null then drives every
    /// other method here to its fallback.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object? TryCreate()
    {
        try { return new vJoy(); }
        catch { return null; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool IsEnabled(object handle)
    {
        // False for a null or non-vJoy handle as well as when the call throws, so callers can't
        // tell these cases apart.
        try { return handle is vJoy vjoy && vjoy.vJoyEnabled(); }
        catch { return false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string DescribeDevice(object handle)
    {
        try
        {
            if (handle is not vJoy vjoy) return "unavailable";
            return $"Manufacturer: {vjoy.GetvJoyManufacturerString()}, Product: {vjoy.GetvJoyProductString()}";
        }
        catch { return "unavailable"; }
    }

    /// <summary>A short human-readable sub-status when the DLL and driver versions don't
    /// match (a common partial-install case that the plain "Enabled" line would
    /// otherwise hide), or null when versions agree / either side can't be read.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string? DescribeVersionMismatch(object handle)
    {
        try
        {
            if (handle is not vJoy vjoy) return null;
            uint dllVer = 0, drvVer = 0;
            // DriverMatch fills both versions by ref and returns true when they agree; otherwise
            // the versions print as uppercase hex without leading zeros, e.g. 537 shows as 0x219.
            if (vjoy.DriverMatch(ref dllVer, ref drvVer)) return null;
            return $"vJoy DLL version (0x{dllVer:X}) does not match driver version (0x{drvVer:X})";
        }
        catch { return null; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static VJoyStatus GetStatus(object? handle, uint deviceId)
    {
        try
        {
            // Statuses outside the four mapped values also become Unknown.
            if (handle is not vJoy vjoy) return VJoyStatus.Unknown;
            return vjoy.GetVJDStatus(deviceId) switch
            {
                VjdStat.VJD_STAT_OWN => VJoyStatus.Own,
                VjdStat.VJD_STAT_FREE => VJoyStatus.Free,
                VjdStat.VJD_STAT_BUSY => VJoyStatus.Busy,
                VjdStat.VJD_STAT_MISS => VJoyStatus.Missing,
                _ => VJoyStatus.Unknown,
            };
        }
        catch { return VJoyStatus.Unknown; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool Acquire(object? handle, uint deviceId)
    {
        try { return handle is vJoy vjoy && vjoy.AcquireVJD(deviceId); }
        catch { return false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Reset(object? handle, uint deviceId)
    {
        try { if (handle is vJoy vjoy) vjoy.ResetVJD(deviceId); }
        catch { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Relinquish(object? handle, uint deviceId)
    {
        try { if (handle is vJoy vjoy) vjoy.RelinquishVJD(deviceId); }
        catch { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetButton(object? handle, bool pressed, uint deviceId, uint buttonNumber)
    {
        // A handle that isn't vJoy makes this a silent no-op.
        if (handle is vJoy vjoy) vjoy.SetBtn(pressed, deviceId, buttonNumber);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetAxis(object? handle, int value, uint deviceId, int axisUsage)
    {
        // axisUsage is cast directly to HID_USAGES, so callers pass the numeric HID usage value of
        // the axis.
        if (handle is vJoy vjoy) vjoy.SetAxis(value, deviceId, (HID_USAGES)axisUsage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int GetButtonNumber(object? handle, uint deviceId)
    {
        // Zero doubles as the answer for no handle and for a failed call.
        try { return handle is vJoy vjoy ? vjoy.GetVJDButtonNumber(deviceId) : 0; }
        catch { return 0; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool AxisExists(object? handle, uint deviceId, int axis)
    {
        try { return handle is vJoy vjoy && vjoy.GetVJDAxisExist(deviceId, (HID_USAGES)axis); }
        catch { return false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static (int min, int max) GetAxisRange(object? handle, uint deviceId, int axis)
    {
        try
        {
            // The fallback range 0 to 32767 is returned for a missing handle and for any
            // exception.
            if (handle is not vJoy vjoy) return (0, 32767);
            long lo = 0, hi = 0;
            // The return values of both reads are ignored, so a bound that isn't written stays 0.
            vjoy.GetVJDAxisMin(deviceId, (HID_USAGES)axis, ref lo);
            vjoy.GetVJDAxisMax(deviceId, (HID_USAGES)axis, ref hi);
            // Bounds are read as long and narrowed to int for the returned tuple.
            return ((int)lo, (int)hi);
        }
        catch { return (0, 32767); }
    }
}
