/*
 * Wraps Win32LinkHelper so deploys can place folder links and file hard links and take them down
 * again. Folder links try a junction before a directory symlink. Hard-link checks need Windows and
 * a local NTFS or ReFS volume, and the two-path form also needs both ends on one drive root.
 * RemoveLink deletes only the link entry for folders, judges success by whether the path is gone,
 * and turns failures into a logged warning and false instead of throwing. No state is kept between
 * calls.
 */
using System;
using HangarControl.Diagnostics.Services;
using System.IO;

namespace HangarControl.Services.ModsHangar
{
    /// <summary>
    /// Links for deploys: junctions and directory symlinks for folders, hard links for files.
    /// </summary>
    public class LinkService : ILinkService
    {
        public bool CreateJunction(string junctionPath, string targetPath)
            => Win32LinkHelper.CreateJunction(junctionPath, targetPath);

        public bool CreateHardLink(string linkPath, string targetPath)
            => Win32LinkHelper.CreateHardLink(linkPath, targetPath);

        public bool RemoveLink(string path, bool isDirectory)
        {
            try
            {
                if (isDirectory)
                {
                    // Either check is enough to try removal; on Windows RemoveDirectoryLink
                    // deletes non-recursively, so the link's target keeps its contents.
                    if (Directory.Exists(path) || Win32LinkHelper.IsReparsePoint(path))
                        Win32LinkHelper.RemoveDirectoryLink(path);
                    // Success means the path no longer exists, so a path that was never there also
                    // returns true.
                    return !Directory.Exists(path);
                }

                // File.Delete fails on a read-only file, so the flag is cleared first.
                FileOps.ClearReadOnly(path);
                if (File.Exists(path))
                    File.Delete(path);
                return !File.Exists(path);
            }
            catch (Exception ex)
            {
                // Every exception ends here as false, so callers must check the result rather than
                // expect a throw.
                HcLog.Logger?.LogWarning("ModsHangar", "MH-1401", $"Could not remove link '{path}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Hard links need a local NTFS or ReFS volume.
        /// </summary>
        public bool CanCreateHardLink(string path)
        {
            try
            {
                // Non-Windows systems and network paths are refused before any drive is inspected.
                if (!OperatingSystem.IsWindows() || Win32LinkHelper.IsNetworkPath(path))
                    return false;
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root))
                    return false;
                // DriveInfo on a missing or unready drive can throw; the catch below turns that
                // into false.
                var format = new DriveInfo(root).DriveFormat;
                return string.Equals(format, "NTFS", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(format, "ReFS", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both ends must be on the same volume.
        /// </summary>
        public bool CanCreateHardLink(string linkPath, string targetPath)
        {
            // The link side gets the full volume check; the target side is only checked for being
            // a network path, then the roots must match.
            if (!CanCreateHardLink(linkPath) || Win32LinkHelper.IsNetworkPath(targetPath))
                return false;
            try
            {
                // Roots are compared ignoring case, e.g. "C:\Mods\a.dll" and "c:\Sim\b.dll" both
                // give a root of C:\ and pass.
                return string.Equals(Path.GetPathRoot(Path.GetFullPath(linkPath)), Path.GetPathRoot(Path.GetFullPath(targetPath)),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A junction first; where one cannot be made (another OS, a network source) a directory
        /// symlink.
        /// </summary>
        public bool CreateDirectoryLink(string linkPath, string targetPath, out string linkKind, out string failureReason)
        {
            linkKind = "";
            failureReason = "";
            // On other operating systems CreateJunction returns false at once, so the symlink
            // branch is taken.
            if (CreateJunction(linkPath, targetPath))
            {
                linkKind = "Junction";
                return true;
            }
            try
            {
                Directory.CreateSymbolicLink(linkPath, targetPath);
                linkKind = "Symlink";
                return true;
            }
            catch (Exception ex)
            {
                // Only the symlink's exception message is reported; a failed junction attempt
                // leaves no reason of its own.
                failureReason = ex.Message;
                return false;
            }
        }
    }
}
