using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace HangarControl.Services
{
    /// <summary>
    /// Safe file operations that handle NTFS read-only attributes.
    /// Use these instead of raw File.Copy/Delete when dealing with user-owned files.
    /// </summary>
    internal static class FileOps
    {
        /// <summary>
        /// Clears the read-only attribute if set. Safe to call on non-existent files.
        /// </summary>
        public static void ClearReadOnly(string path)
        {
            try
            {
                // Every failure is swallowed, so a later write or delete may still throw on a file
                // that stays read-only.
                if (!File.Exists(path))
                    return;

                var attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Safely removes a file before overwriting (deletes if exists, clearing read-only first).
        /// </summary>
        public static void RemoveBeforeOverwrite(string destination)
        {
            if (!File.Exists(destination))
                return;

            ClearReadOnly(destination);
            // Unlike SafeDeleteFile, this lets a delete failure reach the caller.
            File.Delete(destination);
        }

        /// <summary>
        /// Clears read-only attributes for all files in a directory tree.
        /// </summary>
        public static void ClearReadOnlyTree(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                    return;

                // An enumeration error stops the walk part-way, leaving the remaining files
                // unchanged.
                foreach (var f in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                    ClearReadOnly(f);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Copies a file, overwriting any existing destination, after clearing read-only.
        /// Clears read-only on destination after copy to prevent NTFS-locked files.
        /// </summary>
        public static void CopyOverwrite(string source, string destination)
        {
            // File.Copy with overwrite fails on a read-only destination, so the flag is cleared
            // first.
            ClearReadOnly(destination);
            File.Copy(source, destination, overwrite: true);
            // The copy takes the source's attributes, including read-only, so the flag is cleared
            // again.
            ClearReadOnly(destination); // Clear after copy so destination is never left locked
        }

        /// <summary>
        /// Copies a file, overwriting the destination, and keeps the attributes the copy carries over
        /// from the source (including read-only).
        /// </summary>
        public static void CopyOverwriteKeepSourceAttributes(string source, string destination)
        {
            ClearReadOnly(destination);
            File.Copy(source, destination, overwrite: true);
        }

        /// <summary>
        /// Copies a file, overwriting the destination, and mirrors the source attributes
        /// except read-only, so the destination stays writable.
        /// </summary>
        public static void CopyOverwritePreservingAttributes(string source, string destination)
        {
            ClearReadOnly(destination);
            File.Copy(source, destination, overwrite: true);

            try
            {
                var srcAttrs = File.GetAttributes(source) & ~FileAttributes.ReadOnly;
                // If this fails, the destination keeps the attributes the copy gave it, which may
                // include read-only.
                File.SetAttributes(destination, srcAttrs);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Deletes a file, clearing read-only attributes first. Never throws.
        /// </summary>
        public static void SafeDeleteFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                ClearReadOnly(path);
                File.Delete(path);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Clears read-only on all files and folders in a directory tree (including root).
        /// Needed because deleting a directory fails if any folder or subfolder has ReadOnly.
        /// </summary>
        public static void ClearReadOnlyTreeIncludingFolders(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                    return;

                // Files first, then every subfolder, then the root itself, so no read-only flag is
                // left anywhere in the tree.
                ClearReadOnlyTree(directory);

                foreach (var dir in Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories))
                    ClearReadOnlyFolder(dir);

                ClearReadOnlyFolder(directory);
            }
            catch { /* ignore */ }
        }

        private static void ClearReadOnlyFolder(string dir)
        {
            try
            {
                var info = new DirectoryInfo(dir);
                if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    info.Attributes &= ~FileAttributes.ReadOnly;
            }
            catch { /* ignore */ }
        }

        // Backoff: 0, 150ms, 350ms, 700ms, 1200ms, 2500ms
        private static readonly int[] DeleteBackoffMs = new[] { 0, 150, 350, 700, 1200, 2500 };

        /// <summary>
        /// Deletes a directory with retries and optional "park" fallback (move to quarantine).
        /// Use parkRoot to pass a fallback directory under app data if deletion remains locked.
        /// </summary>
        /// <returns>True if directory is gone (deleted or moved) or holds no files; false if still locked.</returns>
        public static bool DeleteDirectoryRobust(string directory, string? parkRoot, out Exception? lastError)
        {
            lastError = null;
            if (!Directory.Exists(directory))
                return true;

            foreach (var msDelay in DeleteBackoffMs)
            {
                if (msDelay > 0)
                    Thread.Sleep(msDelay);

                try
                {
                    // The flags are cleared on every attempt because the tree may have changed
                    // since the last one.
                    ClearReadOnlyTreeIncludingFolders(directory);
                    Directory.Delete(directory, recursive: true);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }

                // Success is judged by whether the folder still exists, not by whether Delete
                // threw.
                if (!Directory.Exists(directory))
                    return true;
            }

            // Last-resort parking (overwrite-friendly because it's in quarantine)
            if (!string.IsNullOrWhiteSpace(parkRoot))
            {
                try
                {
                    Directory.CreateDirectory(parkRoot);

                    // Trimming a trailing separator keeps GetFileName from returning an empty
                    // name.
                    var name = Path.GetFileName(directory.TrimEnd('\\', '/'));
                    // The Guid suffix keeps a new parked folder from colliding with earlier ones
                    // under the same root.
                    var parkTarget = Path.Combine(parkRoot, $"{name}_{Guid.NewGuid():N}");
                    Directory.Move(directory, parkTarget);

                    // Best-effort cleanup from park area (may still fail if locked)
                    SafeDeleteDirectory(parkTarget);
                    // Once the move succeeds the original path is free, even if the parked copy
                    // cannot be deleted.
                    return true;
                }
                catch (Exception ex)
                {
                    // keep the most useful error
                    if (lastError == null)
                        lastError = ex;
                }
            }

            // If still exists, we're locked.
            try
            {
                // A tree that still exists but holds only empty folders counts as deleted.
                if (!Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Any())
                    return true;
            }
            catch { /* ignore */ }

            return false;
        }

        /// <summary>
        /// Deletes a directory after clearing read-only. Never throws.
        /// </summary>
        public static void SafeDeleteDirectory(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                    return;

                ClearReadOnlyTreeIncludingFolders(directory);
                Directory.Delete(directory, recursive: true);
            }
            catch { /* ignore */ }
        }
    }
}
