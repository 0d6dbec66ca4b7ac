/*
 * Runs startup checks, then makes sure a Start Menu shortcut exists. The checks look for the two
 * SimConnect DLLs beside the executable, test that the Documents app folder can take a file, and
 * test the saved MSFS Community path. Every problem becomes one bullet, and all of them are shown
 * together in a single informational dialog. The shortcut step then runs whatever the checks
 * found, using WScript.Shell through late-bound COM, and its failures go only to the trace log.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.Caching;

namespace HangarControl.Services
{
    internal static class Preflight
    {
        // Minimal WScript.Shell interop via late binding to avoid extra NuGet
        [ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")]
        private interface IWshRuntimeLibrary_WshShell
        {
            [DispId(1000)] object CreateShortcut([MarshalAs(UnmanagedType.BStr)] string pathLink);
        }

        [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
        private interface IWshRuntimeLibrary_WshShortcut
        {
            [DispId(0)] string FullName { [return: MarshalAs(UnmanagedType.BStr)] get; }
            [DispId(1000)] string Arguments { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
            [DispId(1001)] string Description { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
            [DispId(1004)] string TargetPath { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
            [DispId(1007)] string WorkingDirectory { [return: MarshalAs(UnmanagedType.BStr)] get; [param: MarshalAs(UnmanagedType.BStr)] set; }
            [DispId(2000)] void Save();
        }

        public static void Run()
        {
            // Each failed check adds one bullet line, so an empty builder at the end means nothing
            // is reported and no dialog appears.
            var sb = new StringBuilder();
            var baseDir = AppContext.BaseDirectory;

            // Required SimConnect runtime next to exe
            var simConnectDll = Path.Combine(baseDir, "SimConnect.dll");
            var simConnectCs = Path.Combine(baseDir, "Microsoft.FlightSimulator.SimConnect.dll");
            // Only presence is tested; neither file is loaded here.
            if (!File.Exists(simConnectDll)) sb.AppendLine("• Missing SimConnect.dll next to HangarControl.exe");
            if (!File.Exists(simConnectCs)) sb.AppendLine("• Missing Microsoft.FlightSimulator.SimConnect.dll next to HangarControl.exe");

            // Writable documents folder check
            try
            {
                var docPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "HangarControl");
                Directory.CreateDirectory(docPath);
                // Writing and deleting a throwaway file tests real write access, which creating
                // the folder alone does not. An exception from the folder, the write or the delete
                // gives the permissions bullet.
                var probe = Path.Combine(docPath, "write_probe.tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch { sb.AppendLine("• Cannot write to Documents\\HangarControl (permissions)."); }

            // Community path hint from persisted settings
            try
            {
                var savedSimPaths = SettingsCache.Instance.GetSimPaths();
                // A null, empty or whitespace path and a path to a folder that doesn't exist all
                // produce the same hint.
                if (string.IsNullOrWhiteSpace(savedSimPaths.Msfs2020Community) || !Directory.Exists(savedSimPaths.Msfs2020Community))
                    sb.AppendLine("• MSFS Community folder not set/invalid (set it in Settings to enable the WASM bridge).");
            }
            catch { sb.AppendLine("• Could not read saved MSFS Community path (Settings)."); }

            if (sb.Length > 0)
            {
                // The dialog is modal, so startup waits here until the user closes it.
                MessageBox.Show(
                    "Preflight checks:\n\n" + sb.ToString(),
                    "HangarControl – Preflight",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // This runs after the dialog closes, even when checks reported problems.
            EnsureStartMenuShortcut();
        }

        private static void EnsureStartMenuShortcut()
        {
            try
            {
                var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                var legacyShortcut = Path.Combine(programs, "HangarControl.lnk");
                var groupFolder = Path.Combine(programs, "Example Sim Works");
                var groupedShortcut = Path.Combine(groupFolder, "HangarControl.lnk");
                var targetExe = Path.Combine(AppContext.BaseDirectory, "HangarControl.exe");

                // Without the executable at this path there is nothing to point a shortcut at, so
                // nothing is created.
                if (!File.Exists(targetExe))
                    return;

                // A valid shortcut in either place counts, so an existing top-level one prevents a
                // second copy in the group folder. A shortcut whose target differs from this
                // executable counts as missing, and the grouped one is then written over.
                if (IsValidShortcut(legacyShortcut, targetExe) || IsValidShortcut(groupedShortcut, targetExe))
                    return;

                // This does nothing if the folder already exists.
                Directory.CreateDirectory(groupFolder);
                CreateShortcut(groupedShortcut, targetExe, AppContext.BaseDirectory);
                HcLog.Trace("Preflight", $"[Preflight] Created Start Menu shortcut: {groupedShortcut}");
            }
            catch (Exception ex)
            {
                // Any failure is logged by message only and startup goes on.
                HcLog.Trace("Preflight", $"[Preflight] Start Menu shortcut failed: {ex.Message}");
            }
        }

        private static bool IsValidShortcut(string shortcutPath, string expectedTarget)
        {
            try
            {
                // A missing file returns early without starting COM.
                if (!File.Exists(shortcutPath))
                    return false;

                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                // The type is null when the WScript.Shell ProgID is not registered.
                if (shellType == null)
                    return false;

                dynamic shell = Activator.CreateInstance(shellType)!;
                // Calling CreateShortcut on an existing .lnk path loads its stored properties, so
                // TargetPath reads the current target.
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                return string.Equals((string)shortcut.TargetPath, expectedTarget, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any COM or cast error counts as not valid, which leads the caller to write a new
                // shortcut.
                return false;
            }
        }

        private static void CreateShortcut(string shortcutPath, string targetExe, string workingDir)
        {
            // If the ProgID is missing, Activator throws on the null type, and the caller's catch
            // logs it.
            var shellType = Type.GetTypeFromProgID("WScript.Shell")!;

            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetExe;
            shortcut.WorkingDirectory = workingDir;
            shortcut.Description = "HangarControl";
            // Save writes the .lnk file, replacing any file already at that path.
            shortcut.Save();
        }
    }
}
