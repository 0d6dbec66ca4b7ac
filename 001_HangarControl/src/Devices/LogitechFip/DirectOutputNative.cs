/*
 * Finds DirectOutput.dll on disk, loads it at run time and binds its exports to managed delegates,
 * so callers drive the panels through plain methods that return uint codes. TryLoad drives the
 * flow. FindDlls gathers candidate paths from registry values and fixed Program Files folders, and
 * each candidate is loaded with NativeLibrary. The private constructor then binds exports through
 * Bind and throws if either required export is absent, which makes TryLoad free that handle and
 * try the next path. Optional exports that are not found stay null, their wrapper methods return
 * E_NOTIMPL instead of throwing, and their names are collected in MissingExports.
 */
using HangarControl.Devices.Abstractions;
using HangarControl.Diagnostics.Interfaces;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace HangarControl.Devices.LogitechFip
{
    /// <summary>
    /// Thin P/Invoke wrapper around Logitech/Saitek DirectOutput.dll.
    ///
    /// DirectOutput.dll lives under Program Files\Logitech\DirectOutput\ or
    /// Saitek\DirectOutput\; there is no managed wrapper. We load it dynamically
    /// via NativeLibrary so a missing DLL does not break the whole provider.
    /// </summary>
    internal sealed class DirectOutputNative
    {
        // HRESULTs
        public const uint S_OK = 0x00000000;
        public const uint E_PAGENOTACTIVE = 0xFF040001;
        public const uint E_HANDLE = 0x80070006;
        /// <summary>
        /// Every optional wrapper below returns E_NOTIMPL when its export was not bound, so a
        /// missing function shows up as a failure code rather than a NullReferenceException.
        /// </summary>
        public const uint E_NOTIMPL = 0x80004001;

        // AddPage flags
        public const uint FLAG_SET_AS_ACTIVE = 0x00000001;

        // Device types (GUIDs) we care about for the FIP family.
        public static readonly System.Guid DeviceTypeFip = new System.Guid("3E083CD8-6A37-4A58-80A8-3D6A2C07513E");
        /// <summary>
        /// DeviceType returns Guid.Empty on any failure, so a failed lookup never matches either of
        /// these GUIDs.
        /// </summary>
        public static readonly System.Guid DeviceTypeX52Pro = new System.Guid("29DAD506-F93B-4F20-85FA-1E02C04FAC17");

        // Callback delegates (UnmanagedFunctionPointer = stdcall, DirectOutput convention).
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DeviceChange(IntPtr device, byte added, IntPtr context);

        /// <summary>
        /// This class does not store the callback delegates passed to the Register methods or to
        /// EnumerateDevices. The caller must keep a reference for as long as native code may call
        /// back, or the garbage collector can collect a delegate whose function pointer the DLL
        /// still holds.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void PageChange(IntPtr device, uint page, byte active, IntPtr context);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SoftButtonChange(IntPtr device, uint buttons, IntPtr context);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void Enumerate(IntPtr device, IntPtr context);

        // --- Delegate prototypes (pinvoke types resolved at bind time) ---
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint InitializeFn([MarshalAs(UnmanagedType.LPWStr)] string name);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint DeinitializeFn();
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint RegisterDeviceFn(DeviceChange callback, IntPtr context);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint EnumerateFn(Enumerate callback, IntPtr context);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint RegisterPageFn(IntPtr device, PageChange callback, IntPtr context);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint RegisterSoftButtonFn(IntPtr device, SoftButtonChange callback, IntPtr context);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint GetDeviceTypeFn(IntPtr device, out System.Guid type);
        /// <summary>
        /// The StringBuilder is marshalled as a writable wide-character buffer, and the size
        /// argument tells the native side its capacity. SerialNumber keeps that argument equal to
        /// the builder's capacity of 64.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint GetSerialFn(IntPtr device, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder serial, uint size);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint AddPageFn(IntPtr device, uint page, [MarshalAs(UnmanagedType.LPWStr)] string name, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint RemovePageFn(IntPtr device, uint page);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint SetLedFn(IntPtr device, uint page, uint index, uint value);

        // Display image data is passed as a raw byte buffer.
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint SetImageFn(IntPtr device, uint page, uint index, uint size, byte[] data);

        // Bound delegates (null when the export is missing)
        private readonly InitializeFn _initialize;
        /// <summary>
        /// _initialize and _enumerate are non-nullable because the constructor throws when either
        /// is missing. Every other delegate may be null and is invoked only through a null check.
        /// </summary>
        private readonly DeinitializeFn? _deinitialize;
        private readonly RegisterDeviceFn? _registerDevice;
        private readonly EnumerateFn _enumerate;
        private readonly RegisterPageFn? _registerPage;
        private readonly RegisterSoftButtonFn? _registerSoftButton;
        private readonly GetDeviceTypeFn? _getDeviceType;
        private readonly GetSerialFn? _getSerial;
        private readonly AddPageFn? _addPage;
        private readonly RemovePageFn? _removePage;
        private readonly SetLedFn? _setLed;
        private readonly SetImageFn? _setImage;

        public string DllPath { get; }
        /// <summary>
        /// Holds the first candidate name of each optional export that failed to bind, separated by
        /// ", ", and is empty when all of them bound. Required exports never appear here, because
        /// the constructor throws before this is assigned.
        /// </summary>
        public string MissingExports { get; }

        /// <summary>
        /// Required exports are bound first, so a DLL that lacks them fails before any optional
        /// lookups. The library handle is not kept in a field, so once construction succeeds the
        /// DLL stays loaded for the rest of the process.
        /// </summary>
        private DirectOutputNative(IntPtr lib, string path)
        {
            DllPath = path;
            var missing = new StringBuilder();

            _initialize = Bind<InitializeFn>(lib, missing, "DirectOutput_Initialize") ?? throw new EntryPointNotFoundException("DirectOutput_Initialize");
            _enumerate = Bind<EnumerateFn>(lib, missing, "DirectOutput_Enumerate") ?? throw new EntryPointNotFoundException("DirectOutput_Enumerate");
            _deinitialize = Bind<DeinitializeFn>(lib, missing, "DirectOutput_Deinitialize");
            // Each callback registration tries two export names, and the first one found wins. If
            // neither exists, only the first name is recorded as missing.
            _registerDevice = Bind<RegisterDeviceFn>(lib, missing, "DirectOutput_RegisterDeviceCallback", "DirectOutput_RegisterDeviceChangeCallback");
            _registerPage = Bind<RegisterPageFn>(lib, missing, "DirectOutput_RegisterPageCallback", "DirectOutput_RegisterPageChangeCallback");
            _registerSoftButton = Bind<RegisterSoftButtonFn>(lib, missing, "DirectOutput_RegisterSoftButtonCallback", "DirectOutput_RegisterSoftButtonChangeCallback");
            _getDeviceType = Bind<GetDeviceTypeFn>(lib, missing, "DirectOutput_GetDeviceType");
            _getSerial = Bind<GetSerialFn>(lib, missing, "DirectOutput_GetSerialNumber");
            _addPage = Bind<AddPageFn>(lib, missing, "DirectOutput_AddPage");
            _removePage = Bind<RemovePageFn>(lib, missing, "DirectOutput_RemovePage");
            _setLed = Bind<SetLedFn>(lib, missing, "DirectOutput_SetLed");
            _setImage = Bind<SetImageFn>(lib, missing, "DirectOutput_SetImage");

            MissingExports = missing.ToString();
        }

        /// <summary>Loads DirectOutput.dll via registry discovery then validates exports.
        /// Returns null with an error message if the DLL isn't found or fails to export
        /// required symbols.</summary>
        public static DirectOutputNative? TryLoad(out string? error)
        {
            // Collects one "path: reason; " entry per rejected candidate, and these entries become
            // the error text if no candidate works.
            var tried = new StringBuilder();
            var dlls = FindDlls();
            if (dlls.Count == 0) { error = "not found"; return null; }

            foreach (var path in dlls)
            {
                try
                {
                    // NativeLibrary.TryLoad returns false, rather than throwing, for a file it
                    // cannot map into this process, such as a DLL built for a different
                    // architecture.
                    if (!NativeLibrary.TryLoad(path, out var lib))
                    {
                        tried.Append($"{path}: could not load (32 bit or damaged); ");
                        continue;
                    }
                    try
                    {
                        error = "";
                        return new DirectOutputNative(lib, path);
                    }
                    catch (Exception ex)
                    {
                        // Reached when the constructor throws, usually EntryPointNotFoundException
                        // for a required export. The loaded handle is released before the next
                        // path is tried.
                        tried.Append($"{path}: {ex.Message}; ");
                        // We have the lib handle but can't use it; free it immediately.
                        try { NativeLibrary.Free(lib); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Catches exceptions thrown by NativeLibrary.TryLoad itself, for example for a
                    // malformed path, so one bad candidate does not stop the loop.
                    tried.Append($"{path}: {ex.Message}; ");
                }
            }

            // For example, with candidates A and B both failing, the error reads "no usable
            // DirectOutput.dll. A: reason; B: reason", with the final "; " trimmed off.
            error = "no usable DirectOutput.dll. " + tried.ToString().TrimEnd(' ', ';');
            return null;
        }

        // Registry + filesystem sweep: checks HKLM and HKCU Logitech/Saitek registry
        // keys (64-bit and 32-bit hives) for the install path, then scans common
        // Program Files locations. DirectOutput.dll is a single known filename,
        // no glob needed.
        private static List<string> FindDlls()
        {
            var found = new List<string>();

            // Order sets priority: HKLM before HKCU, the 64-bit view before the 32-bit view,
            // registry hits before the Program Files paths. TryLoad tries candidates in exactly
            // this order. In all, 2 hives × 2 views × 2 subkeys × 4 value names gives up to 32
            // value reads.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        // The empty catch below skips only the current hive/view pair when opening
                        // or reading it fails, for example from lack of access.
                        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                        foreach (var subPath in new[] {
                            @"SOFTWARE\Logitech\DirectOutput",
                            @"SOFTWARE\Saitek\DirectOutput" })
                        {
                            using var key = baseKey.OpenSubKey(subPath);
                            if (key == null) continue;
                            // Try common value names for the install dir / dll path.
                            AddDll(key.GetValue("DirectOutput") as string, found);
                            AddDll(key.GetValue("DirectOutput_Saitek") as string, found);
                            AddDll(key.GetValue("InstallDir") as string, found);
                            AddDll(key.GetValue("Path") as string, found);
                        }
                    }
                    catch { }
                }
            }

            // In a 32-bit process on 64-bit Windows this returns the x86 Program Files folder, so
            // only the folder matching the process bitness is scanned.
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            AddDll(System.IO.Path.Combine(pf, @"Logitech\DirectOutput\DirectOutput.dll"), found);
            AddDll(System.IO.Path.Combine(pf, @"Saitek\DirectOutput\DirectOutput.dll"), found);
            // Flight Instrument Panel driver subfolder:
            AddDll(System.IO.Path.Combine(pf, @"Logitech\Flight Instrument Panel\DirectOutput.dll"), found);
            return found;
        }

        private static void AddDll(string? path, List<string> found)
        {
            // Null or blank input is ignored, so absent registry values cost nothing.
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // Expand environment vars, strip quotes.
                path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                // A directory gets the fixed file name appended; for example "C:\X\DirectOutput"
                // becomes "C:\X\DirectOutput\DirectOutput.dll".
                if (System.IO.Directory.Exists(path))
                    path = System.IO.Path.Combine(path, "DirectOutput.dll");
                // Only files that exist are added, and duplicates are compared case-insensitively,
                // so a DLL found through both the registry and Program Files is kept once, at its
                // earlier position.
                if (System.IO.File.Exists(path) && !found.Exists(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)))
                    found.Add(path);
            }
            catch { }
        }

        /// <summary>
        /// Tries each name in turn and returns a delegate for the first export found. If none is
        /// found, names[0] is appended to missing and null is returned, leaving the caller to
        /// decide whether that is fatal.
        /// </summary>
        private static T? Bind<T>(IntPtr lib, StringBuilder missing, params string[] names) where T : Delegate
        {
            foreach (var name in names)
            {
                if (NativeLibrary.TryGetExport(lib, name, out var fp))
                    return Marshal.GetDelegateForFunctionPointer<T>(fp);
            }
            if (missing.Length > 0) missing.Append(", ");
            missing.Append(names[0]);
            return null;
        }

        // --- It's DLL time ---
        public uint Initialize(string name) => _initialize(name);
        public uint Deinitialize() => _deinitialize?.Invoke() ?? E_NOTIMPL;
        /// <summary>
        /// Every wrapper passes IntPtr.Zero as the native context pointer, so callbacks always
        /// receive zero as context and must tell devices apart by their handle argument.
        /// </summary>
        public uint RegisterDeviceCallback(DeviceChange cb) =>
            _registerDevice?.Invoke(cb, IntPtr.Zero) ?? E_NOTIMPL;
        /// <summary>
        /// Initialize and EnumerateDevices call their delegates without a null check, because the
        /// constructor guarantees both are bound.
        /// </summary>
        public uint EnumerateDevices(Enumerate cb) => _enumerate(cb, IntPtr.Zero);
        public uint RegisterPageCallback(IntPtr device, PageChange cb) =>
            _registerPage?.Invoke(device, cb, IntPtr.Zero) ?? E_NOTIMPL;
        public uint RegisterSoftButtonCallback(IntPtr device, SoftButtonChange cb) =>
            _registerSoftButton?.Invoke(device, cb, IntPtr.Zero) ?? E_NOTIMPL;
        public uint AddPage(IntPtr device, uint page, string name, uint flags) =>
            _addPage?.Invoke(device, page, name, flags) ?? E_NOTIMPL;
        public uint RemovePage(IntPtr device, uint page) =>
            _removePage?.Invoke(device, page) ?? E_NOTIMPL;
        public uint SetLed(IntPtr device, uint page, uint index, uint value) =>
            _setLed?.Invoke(device, page, index, value) ?? E_NOTIMPL;
        /// <summary>
        /// The native index argument is always 0 here; only the page, buffer size and data vary.
        /// </summary>
        public uint SetImage(IntPtr device, uint page, uint size, byte[] data) =>
            _setImage?.Invoke(device, page, 0, size, data) ?? E_NOTIMPL;

        public System.Guid DeviceType(IntPtr device)
        {
            // Returns Guid.Empty when the export is missing, when the call returns a nonzero code,
            // or when it throws.
            if (_getDeviceType is null) return System.Guid.Empty;
            try
            {
                return _getDeviceType(device, out var t) == 0 ? t : System.Guid.Empty;
            }
            catch { return System.Guid.Empty; }
        }

        public string SerialNumber(IntPtr device)
        {
            if (_getSerial is null) return "";
            try
            {
                // The buffer holds 64 characters and the result is trimmed. A missing export, a
                // nonzero return or an exception all give an empty string.
                var sb = new StringBuilder(64);
                return _getSerial(device, sb, 64) == 0 ? sb.ToString().Trim() : "";
            }
            catch { return ""; }
        }
    }

}
