/*
 * Locates the running processes of a profile's apps and moves, shows and hides their main windows
 * through user32 calls. The lookup is shared by FindRunningProcesses and the toggles: it prefers a
 * process recorded in AppLauncher.Launched and otherwise searches by executable name and full
 * path. Capture writes the window rectangle into the app's Saved fields and Restore applies them,
 * while Center puts a window in the middle of the primary work area. The toggle methods reload the
 * app from the stored hangar by id on each call. They keep hidden windows' handles in a static map
 * shared by all instances, because a hidden window is no longer reported as the process's main
 * window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using HangarControl.Helpers;
using HangarControl.Models.AppHangar;
using HangarControl.Services.AppHangar;

namespace HangarControl.Services
{
    /// <summary>
    /// Finds a profile's running apps and reads, restores, centres, shows and hides their main
    /// windows. Instance serves the device-button window toggles.
    /// </summary>
    public class WindowPositionManager
    {
        /// <summary>
        /// Lazy creates the shared instance on first use; AppLauncher also creates its own
        /// instances, which share the static HiddenWindows.
        /// </summary>
        private static readonly Lazy<WindowPositionManager> _instance = new(() => new WindowPositionManager());
        public static WindowPositionManager Instance => _instance.Value;

        // Windows hidden by a toggle no longer count as a process's main window, so their handle
        // is kept here to show them again.
        private static readonly ConcurrentDictionary<string, IntPtr> HiddenWindows = new();

        /// <summary>
        /// The sequential layout matches the four-int rectangle that the user32 calls fill in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// The bool results of these calls report success; the methods below either return them or
        /// ignore them.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint action, uint param, out RECT rect, uint winIni);

        /// <summary>
        /// SetWindowPos flags: keep the z-order, keep the current size, and do not activate the
        /// window.
        /// </summary>
        private const uint SwpNoZOrder = 0x0004, SwpNoSize = 0x0001, SwpNoActivate = 0x0010;
        /// <summary>
        /// ShowWindow commands: hide, show in its current state, and restore from minimized.
        /// </summary>
        private const int SwHide = 0, SwShow = 5, SwRestore = 9;
        /// <summary>
        /// This SystemParametersInfo action reads the primary display's work area, which is the
        /// desktop without the taskbar.
        /// </summary>
        private const uint SpiGetWorkArea = 0x0030;

        /// <summary>
        /// Running processes of the profile's apps by app id: those this session started, else an
        /// executable found by its file name and path.
        /// </summary>
        public Dictionary<string, Process> FindRunningProcesses(Profile profile)
        {
            // Apps with no running process are left out, so callers test for them with ContainsKey
            // or TryGetValue.
            var result = new Dictionary<string, Process>();
            foreach (var app in profile.Applications)
            {
                var process = FindProcess(app);
                if (process != null)
                    result[app.Id] = process;
            }
            return result;
        }

        private static Process? FindProcess(LaunchableApp app)
        {
            // A recorded process that has exited, or whose state cannot be read, is removed from
            // Launched, and the search by name follows.
            if (AppLauncher.Launched.TryGetValue(app.Id, out var launched))
            {
                try { if (!launched.HasExited) return launched; } catch { }
                AppLauncher.Launched.TryRemove(app.Id, out _);
            }
            // Only executables with a path are searched for; web links are found only through
            // Launched.
            if (app.LaunchType != AppLaunchType.Executable || string.IsNullOrWhiteSpace(app.Path))
                return null;

            var path = AppLauncher.ResolveWindowsAppsPath(app.Path);
            // Candidates are matched by process name, the file name without its extension
            // (Tool.exe gives Tool). Each match is confirmed by comparing its main module path,
            // ignoring case, with either the resolved alias or the configured path. Processes
            // whose module cannot be read are skipped.
            foreach (var candidate in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
            {
                try
                {
                    var file = candidate.MainModule?.FileName;
                    if (file != null && (string.Equals(file, path, StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(file, app.Path, StringComparison.OrdinalIgnoreCase)))
                        return candidate;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// The outer window rectangle becomes position and size: Left 100 and Right 900 give SavedX
        /// 100 and SavedWidth 800. Without a main window, or when the read fails, it returns false
        /// and leaves the app unchanged.
        /// </summary>
        public bool CaptureWindowPosition(LaunchableApp app, Process process)
        {
            try
            {
                process.Refresh();
                var hwnd = process.MainWindowHandle;
                if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var r))
                    return false;
                app.SavedX = r.Left;
                app.SavedY = r.Top;
                app.SavedWidth = r.Right - r.Left;
                app.SavedHeight = r.Bottom - r.Top;
                app.HasSavedPosition = true;
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not read window position of '{app.Name}': {ex.Message}", "WindowPositionManager");
                return false;
            }
        }

        /// <summary>
        /// Applies the saved rectangle without changing the z-order or activating the window; it
        /// returns false when there is no main window or no saved position.
        /// </summary>
        public bool RestoreWindowPosition(LaunchableApp app, Process process)
        {
            try
            {
                process.Refresh();
                var hwnd = process.MainWindowHandle;
                if (hwnd == IntPtr.Zero || !app.HasSavedPosition)
                    return false;
                return SetWindowPos(hwnd, IntPtr.Zero, app.SavedX, app.SavedY, app.SavedWidth, app.SavedHeight, SwpNoZOrder | SwpNoActivate);
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not place window of '{app.Name}': {ex.Message}", "WindowPositionManager");
                return false;
            }
        }

        /// <summary>
        /// A minimized window is restored first, but the size used is the one read before the
        /// restore. With a work area of 1920 by 1040 at the origin, an 800x600 window gets x = 560
        /// and y = 220, and only its position changes.
        /// </summary>
        public bool CenterWindowToPrimaryDisplay(Process process)
        {
            try
            {
                process.Refresh();
                var hwnd = process.MainWindowHandle;
                if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out var w) || !SystemParametersInfo(SpiGetWorkArea, 0, out var area, 0))
                    return false;
                if (IsIconic(hwnd))
                    ShowWindow(hwnd, SwRestore);
                int width = w.Right - w.Left, height = w.Bottom - w.Top;
                int x = area.Left + (area.Right - area.Left - width) / 2;
                int y = area.Top + (area.Bottom - area.Top - height) / 2;
                return SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0, SwpNoZOrder | SwpNoSize);
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not center window: {ex.Message}", "WindowPositionManager");
                return false;
            }
        }

        /// <summary>
        /// A window counts as shown only when it is visible and not minimized. A hidden or
        /// minimized window is shown, and a shown one is hidden. A handle remembered from an
        /// earlier hide takes priority over a fresh lookup.
        /// </summary>
        public void ToggleWindow(Guid hangarId, Guid profileId, string appId)
        {
            var hwnd = ResolveWindow(hangarId, profileId, appId, out _);
            if (hwnd == IntPtr.Zero) return;
            if (IsWindowVisible(hwnd) && !IsIconic(hwnd))
                HideWindow(hangarId, profileId, appId);
            else
                ShowWindow(hangarId, profileId, appId);
        }

        /// <summary>
        /// The window is restored or shown, the saved rectangle is applied (this time allowing
        /// activation), and the window is brought to the front. The remembered handle is then
        /// dropped, so later lookups go through the process again.
        /// </summary>
        public void ShowWindow(Guid hangarId, Guid profileId, string appId)
        {
            var hwnd = ResolveWindow(hangarId, profileId, appId, out var app);
            if (hwnd == IntPtr.Zero) return;
            ShowWindow(hwnd, IsIconic(hwnd) ? SwRestore : SwShow);
            if (app != null && app.HasSavedPosition)
                SetWindowPos(hwnd, IntPtr.Zero, app.SavedX, app.SavedY, app.SavedWidth, app.SavedHeight, SwpNoZOrder);
            SetForegroundWindow(hwnd);
            HiddenWindows.TryRemove(appId, out _);
        }

        public void HideWindow(Guid hangarId, Guid profileId, string appId)
        {
            var hwnd = ResolveWindow(hangarId, profileId, appId, out _);
            if (hwnd == IntPtr.Zero) return;
            // The handle is stored before hiding, because afterwards the process reports no main
            // window and ResolveWindow could not find the window.
            HiddenWindows[appId] = hwnd;
            ShowWindow(hwnd, SwHide);
        }

        /// <summary>
        /// A remembered hidden handle is used first, but the app is still loaded so that ShowWindow
        /// can reapply its saved position; otherwise the app's process is looked up. Returns
        /// IntPtr.Zero when the app, process or window is not found or a step throws.
        /// </summary>
        private IntPtr ResolveWindow(Guid hangarId, Guid profileId, string appId, out LaunchableApp? app)
        {
            app = null;
            try
            {
                if (HiddenWindows.TryGetValue(appId, out var hidden))
                {
                    app = FindApp(hangarId, profileId, appId);
                    return hidden;
                }
                app = FindApp(hangarId, profileId, appId);
                var process = app != null ? FindProcess(app) : null;
                if (process == null) return IntPtr.Zero;
                process.Refresh();
                return process.MainWindowHandle;
            }
            catch (Exception ex)
            {
                Log.Warn($"Window toggle: could not find the window of app {appId}: {ex.Message}", "WindowPositionManager");
                return IntPtr.Zero;
            }
        }

        private static LaunchableApp? FindApp(Guid hangarId, Guid profileId, string appId)
        {
            // Each call reads the hangar from AppHangarStore again; the profile id is matched
            // ignoring case, the app id exactly.
            var hangar = new AppHangarStore().LoadHangar(hangarId.ToString());
            var profile = hangar?.Profiles.FirstOrDefault(p => string.Equals(p.Id, profileId.ToString(), StringComparison.OrdinalIgnoreCase));
            return profile?.Applications.FirstOrDefault(a => a.Id == appId);
        }
    }
}
