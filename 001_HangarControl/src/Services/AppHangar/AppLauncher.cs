/*
 * Starts and stops the apps of a launch profile and keeps a process-wide record of what it
 * started. LaunchProfile walks the apps by ascending SequenceNumber. For each it waits out the
 * delay and, if asked, the simulator connection, then skips apps already found running. It starts
 * the rest and records their processes in Launched, and records those flagged for auto-close in
 * AutoCloseIds as well. Window placement either holds up the sequence until the window appears or
 * runs in the background. CloseProfile walks the apps in descending order and closes each one
 * found running; CloseAutoCloseApps closes the recorded auto-close processes, and
 * WindowPositionManager reads and prunes Launched when it looks for running apps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using HangarControl.Helpers;
using HangarControl.Models.AppHangar;

namespace HangarControl.Services
{
    /// <summary>
    /// Starts a launch profile's apps in SequenceNumber order (each after its delay, optionally
    /// once the simulator is connected, optionally waiting for its window and placing it at its
    /// saved position) and closes them again in reverse order.
    /// </summary>
    public class AppLauncher
    {
        /// <summary>
        /// Processes started by any launcher, by app id.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, Process> Launched = new();
        /// <summary>
        /// Ids of launched apps that CloseAutoCloseApps must close; only the keys matter, so the
        /// dictionary serves as a concurrent set.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> AutoCloseIds = new();

        /// <summary>
        /// WaitForSimConnectAsync polls once a second, so it makes at most 180 polls (about three
        /// minutes) before the app is started anyway.
        /// </summary>
        private const int SimConnectWaitSeconds = 180;
        /// <summary>
        /// Milliseconds Close gives a process to exit after its main window is asked to close, and
        /// again after a kill.
        /// </summary>
        private const int CloseGraceMs = 5000;

        /// <summary>
        /// The running set is taken once before the loop, so an app started earlier in this same
        /// call is not counted as running by this call. An exception for one app is logged and the
        /// loop goes on with the next.
        /// </summary>
        public async Task LaunchProfile(Profile profile)
        {
            var running = new WindowPositionManager().FindRunningProcesses(profile);
            foreach (var app in profile.Applications.OrderBy(a => a.SequenceNumber).ToList())
            {
                try
                {
                    // Delays add up because each is awaited in turn: delays of 5 and 10 seconds
                    // start the second app about 15 seconds after the call.
                    if (app.DelaySeconds > 0)
                        await Task.Delay(TimeSpan.FromSeconds(app.DelaySeconds));
                    // If the connection does not come within the wait limit, the app is still
                    // started.
                    if (app.WaitForSimConnect)
                        await WaitForSimConnectAsync();

                    // The delay and the simulator wait have already passed even for an app that is
                    // then skipped here.
                    if (running.ContainsKey(app.Id))
                    {
                        Log.Info($"App '{app.Name}' is already running, not started again", "AppLauncher");
                        continue;
                    }

                    var process = Start(app);
                    Log.Info($"Launched '{app.Name}' ({app.LaunchType})", "AppLauncher");
                    // Web links return no process, so nothing is recorded, awaited or placed for
                    // them.
                    if (process == null)
                        continue;

                    // Recorded processes are what FindProcess checks first, before any search by
                    // executable name.
                    Launched[app.Id] = process;
                    if (app.AutoCloseOnServiceStop)
                        AutoCloseIds[app.Id] = 0;

                    // Waiting here holds back the following apps until this window appears or the
                    // timeout passes. The restore runs even after a timeout and then returns false
                    // when there is no main window.
                    if (app.WaitForWindow)
                    {
                        await WaitForWindowAsync(process, app.WaitForWindowTimeoutSeconds);
                        if (app.HasSavedPosition)
                            WindowPositionManager.Instance.RestoreWindowPosition(app, process);
                    }
                    else if (app.HasSavedPosition)
                    {
                        // The placement runs in the background and is not awaited, so the next app
                        // starts at once; PlaceWhenReadyAsync restores only when a window showed
                        // up in time.
                        _ = PlaceWhenReadyAsync(app, process);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "AppLauncher", $"Failed to launch '{app.Name}' from '{app.Path}'");
                }
            }
        }

        /// <summary>
        /// Apps close one at a time in reverse SequenceNumber order, whether this session started
        /// them or they were found by path. Close blocks for up to two grace periods (10 seconds),
        /// so it runs on the thread pool.
        /// </summary>
        public async Task CloseProfile(Profile profile)
        {
            var running = new WindowPositionManager().FindRunningProcesses(profile);
            foreach (var app in profile.Applications.OrderByDescending(a => a.SequenceNumber).ToList())
            {
                if (!running.TryGetValue(app.Id, out var process))
                    continue;
                await Task.Run(() => Close(process, CloseGraceMs));
                Launched.TryRemove(app.Id, out _);
                AutoCloseIds.TryRemove(app.Id, out _);
                Log.Info($"Closed '{app.Name}'", "AppLauncher");
            }
        }

        /// <summary>
        /// Closes the apps started with "close when the service stops".
        /// </summary>
        public static void CloseAutoCloseApps()
        {
            // The keys are copied before the loop, and each id is removed before its process is
            // closed. Ids whose process is no longer in Launched, for example after FindProcess
            // dropped an exited one, are simply discarded.
            foreach (var id in AutoCloseIds.Keys.ToList())
            {
                AutoCloseIds.TryRemove(id, out _);
                if (Launched.TryRemove(id, out var process))
                    Close(process, 2000);
            }
        }

        /// <summary>
        /// A Store app's files under WindowsApps cannot be started directly; its execution alias
        /// in %LOCALAPPDATA%\Microsoft\WindowsApps can. Other paths are returned unchanged.
        /// </summary>
        public static string ResolveWindowsAppsPath(string path)
        {
            // The alias is looked up by file name alone: ...\WindowsApps\SomePackage\Tool.exe maps
            // to %LOCALAPPDATA%\Microsoft\WindowsApps\Tool.exe if that file exists.
            if (path.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) < 0)
                return path;
            var alias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WindowsApps", Path.GetFileName(path));
            return File.Exists(alias) ? alias : path;
        }

        private static Process? Start(LaunchableApp app)
        {
            switch (app.LaunchType)
            {
                case AppLaunchType.WebUrl:
                    // With the new-window option and a default browser found, that browser is
                    // started directly with a --new-window argument. Otherwise the URL is handed
                    // to the shell, which opens it with whatever handles the link.
                    var browser = app.OpenInNewBrowserWindow ? DefaultBrowserPath() : null;
                    if (browser != null)
                        Process.Start(new ProcessStartInfo(browser, $"--new-window \"{app.Path}\"") { UseShellExecute = false });
                    else
                        Process.Start(new ProcessStartInfo(app.Path) { UseShellExecute = true });
                    return null;
                default:
                    // Executables go through the shell with their own folder as working directory,
                    // after a Store path is swapped for its alias.
                    var path = ResolveWindowsAppsPath(app.Path);
                    var psi = new ProcessStartInfo(path)
                    {
                        Arguments = app.Arguments ?? "",
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(path) ?? ""
                    };
                    return Process.Start(psi);
            }
        }

        /// <summary>
        /// The program registered for http links, read from the user's choice.
        /// </summary>
        private static string? DefaultBrowserPath()
        {
            // The registry lookup exists only on Windows.
            if (!OperatingSystem.IsWindows())
                return null;
            try
            {
                // Reads the ProgId of the user's http choice, then the default value of that
                // ProgId's open command under the classes root.
                using var choice = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
                var progId = choice?.GetValue("ProgId") as string;
                if (string.IsNullOrEmpty(progId)) return null;
                using var command = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey($@"{progId}\shell\open\command");
                var line = command?.GetValue(null) as string;
                if (string.IsNullOrEmpty(line)) return null;
                // The executable is the quoted part when the command starts with a quote, else the
                // text up to the first space: "C:\B\b.exe" --x "%1" gives C:\B\b.exe. If the
                // closing quote is missing, Substring throws and the catch returns null.
                var exe = line.StartsWith("\"") ? line.Substring(1, line.IndexOf('"', 1) - 1) : line.Split(' ')[0];
                return File.Exists(exe) ? exe : null;
            }
            catch
            {
                return null;
            }
        }

        private static async Task WaitForSimConnectAsync()
        {
            // Each poll checks IsConnected once a second and stops as soon as the connection is
            // up.
            SimConnect.SimConnectService.WarmUp();
            for (int waited = 0; waited < SimConnectWaitSeconds && !SimConnect.SimConnectService.Instance.IsConnected; waited++)
                await Task.Delay(1000);
        }

        private static async Task<bool> WaitForWindowAsync(Process process, int timeoutSeconds)
        {
            // The timeout is at least one second, so zero or negative settings still poll briefly.
            // Polling runs every 250 ms, and Refresh drops the cached process state so that
            // HasExited and MainWindowHandle are current. The result is true once a main window
            // handle exists; an exit, an error or the deadline gives false.
            var deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, timeoutSeconds));
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    process.Refresh();
                    if (process.HasExited) return false;
                    if (process.MainWindowHandle != IntPtr.Zero) return true;
                }
                catch
                {
                    return false;
                }
                await Task.Delay(250);
            }
            return false;
        }

        private static async Task PlaceWhenReadyAsync(LaunchableApp app, Process process)
        {
            if (await WaitForWindowAsync(process, app.WaitForWindowTimeoutSeconds))
                WindowPositionManager.Instance.RestoreWindowPosition(app, process);
        }

        /// <summary>
        /// The main window is asked to close first. If that message cannot be sent, or the process
        /// still runs after graceMs, the whole process tree is killed, followed by a further wait
        /// of up to graceMs. Any error is logged as a warning and not thrown.
        /// </summary>
        private static void Close(Process process, int graceMs)
        {
            try
            {
                if (process.HasExited) return;
                if (!process.CloseMainWindow() || !process.WaitForExit(graceMs))
                    process.Kill(entireProcessTree: true);
                process.WaitForExit(graceMs);
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not close process {SafeName(process)}: {ex.Message}", "AppLauncher");
            }
        }

        private static string SafeName(Process process)
        {
            // ProcessName throws for a process that has exited, so a placeholder goes into the
            // log.
            try { return process.ProcessName; } catch { return "?"; }
        }
    }
}
