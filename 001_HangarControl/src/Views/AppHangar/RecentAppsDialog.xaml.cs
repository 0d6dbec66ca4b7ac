/*
 * Builds a pick list of applications and hands back the chosen executable path and display name.
 * Once the window has loaded, LoadApplications merges processes that own a main window with
 * executables targeted by recent-item shortcuts, keeps one entry per path, sorts running entries
 * first and passes the result to ApplyFilter. ApplyFilter binds a subset of the shared _allApps
 * list to the grid according to the radio buttons, and it runs again whenever the filter changes.
 * Double-clicking a row or pressing Select stores the highlighted row and closes the dialog with a
 * true result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Helpers;
using HangarControl.Services;

namespace HangarControl.Views.AppHangar
{
    public partial class RecentAppsDialog : Window
    {
        public string? SelectedAppPath { get; private set; }
        public string? SelectedAppName { get; private set; }

        /// <summary>
        /// Shared state: LoadApplications replaces it and ApplyFilter reads it. It starts empty, so
        /// a filter change before loading binds an empty list.
        /// </summary>
        private List<AppInfo> _allApps = new();

        public RecentAppsDialog()
        {
            InitializeComponent();
            // Loading waits for Loaded, so the named controls exist and any error box has a shown
            // owner window.
            Loaded += (s, e) => LoadApplications();
        }

        private void LoadApplications()
        {
            try
            {
                _allApps = new List<AppInfo>();

                // Get running applications
                var runningApps = GetRunningApplications();
                _allApps.AddRange(runningApps);

                // Get recent applications from Windows Recent Items
                var recentApps = GetRecentApplications();
                foreach (var recentApp in recentApps)
                {
                    // Running entries go in first, so a recent shortcut to an executable that is
                    // already running is dropped. Each accepted recent entry also joins _allApps,
                    // so repeated shortcut targets are dropped too. Paths compare
                    // case-insensitively.
                    if (!_allApps.Any(a => a.Path.Equals(recentApp.Path, StringComparison.OrdinalIgnoreCase)))
                    {
                        _allApps.Add(recentApp);
                    }
                }

                // Sort by running first, then by name
                _allApps = _allApps.OrderByDescending(a => a.IsRunning).ThenBy(a => a.Name).ToList();

                // The sorted list is a new instance, so binding must come after the sort. For
                // example, a running app named Beta lands above a recent Alpha because the
                // descending IsRunning key puts true first.
                ApplyFilter();
            }
            catch (Exception ex)
            {
                // Any failure while merging is logged and reported to the user instead of escaping
                // the Loaded handler, and the grid keeps whatever source it had.
                Log.Error(ex);
                MessageBox.Show(this, $"Error loading applications: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private List<AppInfo> GetRunningApplications()
        {
            var apps = new List<AppInfo>();

            // Each process is disposed in finally, which also runs on the continue paths.
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // Filter to viable applications
                    if (process.MainWindowHandle == IntPtr.Zero)
                        continue;

                    // Reading MainModule can throw for processes this one cannot inspect; the bare
                    // catch below drops only that process.
                    var path = process.MainModule?.FileName;
                    if (string.IsNullOrEmpty(path))
                        continue;

                    // Resolve Windows Store app paths
                    path = AppLauncher.ResolveWindowsAppsPath(path);

                    // Skip system processes
                    if (path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The window title is preferred, so a process whose title is empty or
                    // whitespace shows its process name instead.
                    var name = !string.IsNullOrWhiteSpace(process.MainWindowTitle)
                        ? process.MainWindowTitle
                        : process.ProcessName;

                    // Running entries are not checked against each other, so two windowed
                    // processes of the same executable give two rows.
                    apps.Add(new AppInfo
                    {
                        Name = name,
                        Path = path,
                        IsRunning = true
                    });
                }
                catch { }
                finally
                {
                    process.Dispose();
                }
            }

            return apps;
        }

        private List<AppInfo> GetRecentApplications()
        {
            var apps = new List<AppInfo>();

            try
            {
                // Get recent items from Windows Recent folder
                var recentFolder = Environment.GetFolderPath(Environment.SpecialFolder.Recent);

                if (Directory.Exists(recentFolder))
                {
                    // Only the 50 newest shortcuts by last write time are considered, which bounds
                    // how many shortcuts get resolved.
                    var shortcuts = Directory.GetFiles(recentFolder, "*.lnk")
                        .OrderByDescending(f => new FileInfo(f).LastWriteTime)
                        .Take(50);

                    foreach (var shortcut in shortcuts)
                    {
                        try
                        {
                            var targetPath = ResolveShortcut(shortcut);
                            // Keeps targets that still exist and end in .exe, so shortcuts to
                            // documents or folders are skipped.
                            if (!string.IsNullOrEmpty(targetPath) && File.Exists(targetPath) &&
                                targetPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            {
                                // The row name comes from the shortcut file, so Editor.lnk shows
                                // as Editor whatever its target is called.
                                apps.Add(new AppInfo
                                {
                                    Name = Path.GetFileNameWithoutExtension(shortcut),
                                    Path = targetPath,
                                    IsRunning = false
                                });
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while listing the folder is logged, and whatever was gathered so far
                // is returned, so loading still shows running apps.
                Log.Error(ex);
            }

            return apps;
        }

        private string? ResolveShortcut(string shortcutPath)
        {
            try
            {
                // Uses the WScript.Shell COM class late-bound through dynamic, creating a new
                // instance for each shortcut. Returns null if the class is not registered, cannot
                // be created or any call fails, and callers treat null as no target.
                var shell = Type.GetTypeFromProgID("WScript.Shell");
                if (shell == null) return null;

                dynamic? shellObj = Activator.CreateInstance(shell);
                if (shellObj == null) return null;

                dynamic shortcut = shellObj.CreateShortcut(shortcutPath);
                string targetPath = shortcut.TargetPath;

                // Release COM objects
                Marshal.ReleaseComObject(shortcut);
                Marshal.ReleaseComObject(shellObj);

                return targetPath;
            }
            catch
            {
                return null;
            }
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Returns early while any named control is still null, which happens if a filter event
            // fires before InitializeComponent has assigned them.
            if (RbRunning == null || RbRecent == null || DgApps == null)
                return;

            if (RbRunning.IsChecked == true)
            {
                // Each filtered view is a fresh list snapshot, while the unfiltered case binds
                // _allApps itself.
                DgApps.ItemsSource = _allApps.Where(a => a.IsRunning).ToList();
            }
            else if (RbRecent.IsChecked == true)
            {
                DgApps.ItemsSource = _allApps.Where(a => !a.IsRunning).ToList();
            }
            else
            {
                // When neither filter button is checked, every entry is shown.
                DgApps.ItemsSource = _allApps;
            }
        }

        private void DgApps_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking selects the highlighted application and closes the dialog
            if (DgApps.SelectedItem is AppInfo selected)
            {
                SelectedAppPath = selected.Path;
                SelectedAppName = selected.Name;
                DialogResult = true;
                Close();
            }
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            // Both exits follow one rule: SelectedAppPath and SelectedAppName are set only
            // together with a true dialog result, so callers read them after a true result.
            if (DgApps.SelectedItem is AppInfo selected)
            {
                SelectedAppPath = selected.Path;
                SelectedAppName = selected.Name;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show(this, "Please select an application.", "Selection Required",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves both selection properties null.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Row model bound by the grid; StatusIcon picks one of two glyphs from IsRunning for
        /// display.
        /// </summary>
        public class AppInfo
        {
            public string Name { get; set; } = "";
            public string Path { get; set; } = "";
            public bool IsRunning { get; set; }
            public string StatusIcon => IsRunning ? "▶" : "📁";
        }
    }
}
