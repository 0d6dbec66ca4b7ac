/*
 * Cdecl P/Invoke entry points of the native libknobster library, with each device handle passed as
 * IntPtr and integer results returned unchanged; KnobsterEvent gives names to integer codes
 * ranging from connection states and errors to dial turns and button edges.
 */
using System;
using System.Runtime.InteropServices;

namespace HangarControl.Devices.Knobster;

/// <summary>P/Invoke to libknobster.dll</summary>
internal static class KnobsterNative
{
    /// <summary>
    /// Every import resolves against this one library name through the normal DLL search order on
    /// first call.
    /// </summary>
    private const string DLL = "libknobster.dll";

    /// <summary>
    /// Explicit values pin each name to its integer, so reordering members cannot change them.
    /// </summary>
    public enum KnobsterEvent
    {
        NotConnected = 0,
        Initializing = 1,
        Channel = 2,
        ErrorNoResponse = 3,
        ErrorTransfer = 4,
        NoEvent = 5,
        DialMinorCW = 6,
        DialMinorCCW = 7,
        DialMajorCW = 8,
        DialMajorCCW = 9,
        ButtonPressed = 10,
        ButtonReleased = 11
    }

    /// <summary>
    /// [Out] makes the marshaller copy the handles written natively back into the managed array
    /// after the call.
    /// </summary>
    [DllImport(DLL, EntryPoint = "libknobster_scan", CallingConvention = CallingConvention.Cdecl)]
    public static extern int KB_Scan([Out] IntPtr[] list, int len);

    [DllImport(DLL, EntryPoint = "libknobster_connect", CallingConvention = CallingConvention.Cdecl)]
    public static extern int KB_Connect(IntPtr knobster);

    [DllImport(DLL, EntryPoint = "libknobster_disconnect", CallingConvention = CallingConvention.Cdecl)]
    public static extern void KB_Disconnect(IntPtr knobster);

    [DllImport(DLL, EntryPoint = "libknobster_poll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int KB_Poll(IntPtr knobster);

    [DllImport(DLL, EntryPoint = "libknobster_get_channel", CallingConvention = CallingConvention.Cdecl)]
    public static extern int KB_GetChannel(IntPtr knobster);

    [DllImport(DLL, EntryPoint = "libknobster_set_channel", CallingConvention = CallingConvention.Cdecl)]
    public static extern void KB_SetChannel(IntPtr knobster, int channel);

    [DllImport(DLL, EntryPoint = "libknobster_close", CallingConvention = CallingConvention.Cdecl)]
    public static extern void KB_Close(IntPtr knobster);
}
