/*
 * Declares the constants, structs and user32 entry points of the Windows display configuration
 * (CCD) API, with no logic or state of its own. The usual call order is
 * GetDisplayConfigBufferSizes for array counts, then QueryDisplayConfig to fill path and mode
 * arrays of that size, then SetDisplayConfig to send edited arrays back with SDC_ flags. Paths
 * point at mode entries by index, so the two arrays travel together. DisplayConfigGetDeviceInfo
 * reads names through a request packet whose header is filled in first. Every call returns a Win32
 * error code that is compared with ERROR_SUCCESS.
 */
using System;
using System.Runtime.InteropServices;

namespace DCSExportManager.Services;

/// <summary>
/// P/Invoke declarations for user32.dll CCD APIs: GetDisplayConfigBufferSizes,
/// QueryDisplayConfig, SetDisplayConfig, and DisplayConfigGetDeviceInfo.
/// These let us manage resolution and position in one atomic call.
/// </summary>
internal static class Ccd
{
    // ── Constants ────────────────────────────────────────────────────────

    public const uint QDC_ALL_PATHS           = 0x00000001;
    /// <summary>
    /// Only paths that currently drive a display are returned with this flag; QDC_ALL_PATHS also
    /// lists inactive ones.
    /// </summary>
    public const uint QDC_ONLY_ACTIVE_PATHS   = 0x00000002;
    public const uint QDC_DATABASE_CURRENT    = 0x00000004;
    public const uint QDC_VIRTUAL_MODE_AWARE  = 0x00000010;

    public const uint SDC_TOPOLOGY_INTERNAL             = 0x00000001;
    public const uint SDC_TOPOLOGY_CLONE                = 0x00000002;
    public const uint SDC_TOPOLOGY_EXTEND               = 0x00000004;
    public const uint SDC_TOPOLOGY_EXTERNAL             = 0x00000008;
    public const uint SDC_TOPOLOGY_SUPPLIED             = 0x00000010;
    /// <summary>
    /// Applying caller-built arrays takes this flag together with SDC_APPLY, e.g. 0x20 | 0x80 =
    /// 0xA0; the API rejects it when combined with any SDC_TOPOLOGY_ flag.
    /// </summary>
    public const uint SDC_USE_SUPPLIED_DISPLAY_CONFIG   = 0x00000020;
    /// <summary>
    /// Checks a configuration without applying it, so one call can test arrays before an SDC_APPLY
    /// call.
    /// </summary>
    public const uint SDC_VALIDATE                      = 0x00000040;
    public const uint SDC_APPLY                         = 0x00000080;
    public const uint SDC_NO_OPTIMIZATION               = 0x00000100;
    public const uint SDC_SAVE_TO_DATABASE              = 0x00000200;
    public const uint SDC_ALLOW_CHANGES                 = 0x00000400;
    public const uint SDC_PATH_PERSIST_IF_REQUIRED      = 0x00000800;
    public const uint SDC_FORCE_MODE_ENUMERATION        = 0x00001000;
    public const uint SDC_ALLOW_PATH_ORDER_CHANGES      = 0x00002000;
    public const uint SDC_VIRTUAL_MODE_AWARE            = 0x00008000;

    /// <summary>
    /// Bit tested in DISPLAYCONFIG_PATH_INFO.flags to tell an active path from an inactive one.
    /// </summary>
    public const uint DISPLAYCONFIG_PATH_ACTIVE = 0x00000001;

    public const int DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME  = 1;
    public const int DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME  = 2;
    public const int DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME = 4;

    public const uint DISPLAYCONFIG_SOURCE_IN_USE    = 0x00000001;
    public const uint DISPLAYCONFIG_TARGET_IN_USE    = 0x00000001;
    /// <summary>
    /// A path's modeInfoIdx holds this value when it has no entry in the mode array, so check for
    /// it before indexing.
    /// </summary>
    public const uint DISPLAYCONFIG_PATH_MODE_IDX_INVALID = 0xFFFFFFFF;

    /// <summary>
    /// These values in DISPLAYCONFIG_MODE_INFO.infoType say which member of the mode union is
    /// valid.
    /// </summary>
    public const int DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE       = 1;
    public const int DISPLAYCONFIG_MODE_INFO_TYPE_TARGET       = 2;
    public const int DISPLAYCONFIG_MODE_INFO_TYPE_DESKTOP_IMAGE = 3;

    public const int ERROR_SUCCESS = 0;

    // ── Structs ─────────────────────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTL
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECTL
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        /// <summary>
        /// With the Unicode char set this is an inline buffer of 32 UTF-16 chars (64 bytes), so the
        /// struct size matches the native packet.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        public uint connectorInstance;
        /// <summary>
        /// 64 UTF-16 chars take 128 bytes inline; the 128-char path below takes 256 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string monitorDevicePath;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        /// <summary>
        /// Set to one of the DISPLAYCONFIG_DEVICE_INFO_GET_ constants, matching the struct passed,
        /// e.g. 2 with the target-name struct.
        /// </summary>
        public uint type;
        public uint size; // sizeof(the complete struct)
        public LUID adapterId;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LUID
    {
        /// <summary>
        /// Adapter ids are equal only when both LowPart and HighPart match.
        /// </summary>
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID adapterId;
        public uint id;
        /// <summary>
        /// Index into the mode array returned with this path, or
        /// DISPLAYCONFIG_PATH_MODE_IDX_INVALID.
        /// </summary>
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public DISPLAYCONFIG_RATIONAL refreshRate;
        public uint scanLineOrdering;
        /// <summary>
        /// Declared as int because the native BOOL is four bytes; any nonzero value means true.
        /// </summary>
        public int targetAvailable; // BOOL
        public uint statusFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_RATIONAL
    {
        /// <summary>
        /// A rate is Numerator / Denominator, e.g. 60000 / 1000 = 60 Hz; dividing needs a nonzero
        /// Denominator.
        /// </summary>
        public uint Numerator;
        public uint Denominator;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_2DREGION
    {
        public uint cx;
        public uint cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_MODE_INFO
    {
        public uint infoType;
        public uint id;
        public LUID adapterId;
        /// <summary>
        /// The explicit-layout union takes the size of its largest member, the 48-byte video signal
        /// info, which makes each mode entry 64 bytes.
        /// </summary>
        public DISPLAYCONFIG_MODE_INFO_UNION modeInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct DISPLAYCONFIG_MODE_INFO_UNION
    {
        /// <summary>
        /// All three members start at offset 0 and overlay the same bytes, so only the one named by
        /// infoType holds meaningful data.
        /// </summary>
        [FieldOffset(0)] public DISPLAYCONFIG_TARGET_MODE targetMode;
        [FieldOffset(0)] public DISPLAYCONFIG_SOURCE_MODE sourceMode;
        [FieldOffset(0)] public DISPLAYCONFIG_DESKTOP_IMAGE_INFO desktopImageInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_TARGET_MODE
    {
        public DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetVideoSignalInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
    {
        public ulong pixelRate;
        public DISPLAYCONFIG_RATIONAL hSyncFreq;
        public DISPLAYCONFIG_RATIONAL vSyncFreq;
        public DISPLAYCONFIG_2DREGION activeSize;
        public DISPLAYCONFIG_2DREGION totalSize;
        public uint videoStandard;
        public uint scanLineOrdering;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_SOURCE_MODE
    {
        public uint width;
        public uint height;
        public uint pixelFormat;
        /// <summary>
        /// Top-left of this source in desktop coordinates; signed because displays left of or above
        /// the primary have negative positions.
        /// </summary>
        public POINTL position;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DISPLAYCONFIG_DESKTOP_IMAGE_INFO
    {
        public POINTL PathSourceSize;
        public RECTL DesktopImageRegion;
        public RECTL DesktopImageClip;
    }

    // ── P/Invoke ───────────────────────────────────────────────────────

    [DllImport("user32.dll")]
    public static extern int GetDisplayConfigBufferSizes(
        uint flags,
        out uint numPathArrayElements,
        out uint numModeInfoArrayElements);

    /// <summary>
    /// Both counts are in/out: on entry they give the array capacity, on return the number of
    /// elements filled. currentTopologyId must be zero unless QDC_DATABASE_CURRENT is passed. If
    /// the configuration changes after GetDisplayConfigBufferSizes, the call can fail for lack of
    /// room and has to be retried.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int QueryDisplayConfig(
        uint flags,
        ref uint numPathArrayElements,
        [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements,
        [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
        nint currentTopologyId);

    /// <summary>
    /// Arrays are marshalled in only; the edited copies the caller holds are not written back.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int SetDisplayConfig(
        uint numPathArrayElements,
        [In] DISPLAYCONFIG_PATH_INFO[] pathArray,
        uint numModeInfoArrayElements,
        [In] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
        uint flags);

    /// <summary>
    /// Both overloads reach the same native function; C# picks one by the packet type, and
    /// header.type and header.size must describe that same struct.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int DisplayConfigGetDeviceInfo(
        ref DISPLAYCONFIG_TARGET_DEVICE_NAME requestPacket);

    [DllImport("user32.dll")]
    public static extern int DisplayConfigGetDeviceInfo(
        ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);
}
