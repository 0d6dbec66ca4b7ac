using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// Win32 pieces behind the link service: directory junctions, hard links, link-safe folder
    /// removal and network path detection.
    /// </summary>
    public static class Win32LinkHelper
    {
        private const uint GenericWrite = 0x40000000;
        private const uint OpenExisting = 3;
        private const uint FileFlagBackupSemantics = 0x02000000;
        private const uint FileFlagOpenReparsePoint = 0x00200000;
        private const uint FsctlSetReparsePoint = 0x000900A4;
        private const uint IoReparseTagMountPoint = 0xA0000003;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, byte[] lpInBuffer,
            int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// Makes junctionPath (which must not exist yet, or be an empty folder) a mount-point
        /// reparse point to targetPath. Windows only; returns false elsewhere or on failure.
        /// </summary>
        public static bool CreateJunction(string junctionPath, string targetPath)
        {
            if (!OperatingSystem.IsWindows())
                return false;

            bool created = false;
            try
            {
                if (!Directory.Exists(junctionPath))
                {
                    Directory.CreateDirectory(junctionPath);
                    created = true;
                }

                string target = Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar);
                byte[] subst = Encoding.Unicode.GetBytes(@"\??\" + target);
                byte[] print = Encoding.Unicode.GetBytes(target);
                int dataLength = 8 + subst.Length + 2 + print.Length + 2;
                var buffer = new byte[8 + dataLength];
                BitConverter.GetBytes(IoReparseTagMountPoint).CopyTo(buffer, 0);
                BitConverter.GetBytes((ushort)dataLength).CopyTo(buffer, 4);
                BitConverter.GetBytes((ushort)0).CopyTo(buffer, 8);
                BitConverter.GetBytes((ushort)subst.Length).CopyTo(buffer, 10);
                BitConverter.GetBytes((ushort)(subst.Length + 2)).CopyTo(buffer, 12);
                BitConverter.GetBytes((ushort)print.Length).CopyTo(buffer, 14);
                subst.CopyTo(buffer, 16);
                print.CopyTo(buffer, 16 + subst.Length + 2);

                using var handle = CreateFileW(junctionPath, GenericWrite, 0, IntPtr.Zero, OpenExisting,
                    FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
                if (handle.IsInvalid || !DeviceIoControl(handle, FsctlSetReparsePoint, buffer, buffer.Length, IntPtr.Zero, 0, out _, IntPtr.Zero))
                {
                    handle.Dispose();
                    if (created) Directory.Delete(junctionPath);
                    return false;
                }
                return true;
            }
            catch
            {
                try { if (created && Directory.Exists(junctionPath)) Directory.Delete(junctionPath); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Creates a hard link at linkPath for the existing file targetPath. Windows only.
        /// </summary>
        public static bool CreateHardLink(string linkPath, string targetPath)
        {
            if (!OperatingSystem.IsWindows())
                return false;
            try { return CreateHardLinkW(linkPath, targetPath, IntPtr.Zero); }
            catch { return false; }
        }

        public static bool IsReparsePoint(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return false; }
        }

        /// <summary>
        /// Removes a junction or directory symlink without touching what it points to.
        /// </summary>
        public static void RemoveDirectoryLink(string path)
        {
            if (OperatingSystem.IsWindows())
                Directory.Delete(path, false);
            else
                File.Delete(path);
        }

        /// <summary>
        /// Deletes a folder. A junction or symlink loses only the link; a real folder is removed
        /// with its contents, links inside it are removed as links and never followed. When
        /// boundRoot is given, a path that is not strictly inside it is refused. Returns true when
        /// the path is gone.
        /// </summary>
        public static bool SafeDeleteDirectory(string path, string? boundRoot)
        {
            try
            {
                var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!string.IsNullOrWhiteSpace(boundRoot))
                {
                    var root = Path.GetFullPath(boundRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        return false;
                }

                if (IsReparsePoint(full))
                {
                    RemoveDirectoryLink(full);
                    return !Directory.Exists(full);
                }
                if (!Directory.Exists(full))
                    return true;

                FileOps.ClearReadOnlyTree(full);
                Directory.Delete(full, true);
                return !Directory.Exists(full);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True for UNC paths and for drive letters mapped to a network share.
        /// </summary>
        public static bool IsNetworkPath(string path)
        {
            try
            {
                if (path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith(@"\\?\", StringComparison.Ordinal) && !path.StartsWith(@"\\.\", StringComparison.Ordinal))
                    return true;
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root) || !OperatingSystem.IsWindows())
                    return false;
                return new DriveInfo(root).DriveType == DriveType.Network;
            }
            catch
            {
                return false;
            }
        }
    }
}
