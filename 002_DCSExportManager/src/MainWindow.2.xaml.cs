/*
 * Code-behind for the main window of a tool that manages DCS export settings. It loads the app
 * settings, mirrors them into the checkboxes and writes each checkbox change back at once. It also
 * runs a tray icon that the window can hide into, picks and checks the DCS Saved Games folder, and
 * turns Display Guard on or off against a captured monitor layout. While DCS runs, timer ticks
 * keep moving its window to a target point taken from the active export profile. At startup it can
 * restore a locked monitor layout after a short delay, telling Display Guard that this change is
 * intended.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DCSExportManager.Models;
using DCSExportManager.Services;
using DCSExportManager.Views;
using Microsoft.Win32;

namespace DCSExportManager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Per-user Run key under HKEY_CURRENT_USER; a value stored here makes Windows start the
    /// program at logon.
    /// </summary>
    private const string StartupKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Created in SetupTrayIcon and disposed on a real close. It is set back to null after
    /// disposal, and each use checks for null.
    /// </summary>
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Number of fast, two-second repositioning tries after DCS is first seen, which is about one
    /// minute. After that the watcher slows to ten-second ticks.
    /// </summary>
    private const int MaxRepositionAttempts = 30;

    // ── DCS window mover P/Invoke ──────────────────────────────────
    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool DCSEnumWindows(DCSEnumWindowsProc lpEnumFunc, IntPtr lParam);

    /// <summary>
    /// Win32 SetWindowPos, used to move the DCS window to the computed target while keeping its
    /// size.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool DCSSetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>
    /// Sequential layout so the fields match the Win32 RECT structure of four ints: left, top,
    /// right, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DCSRECT { public int Left, Top, Right, Bottom; }

    public MainWindow()
    {
        // The command bindings make the window's own caption buttons work through the standard
        // SystemCommands.
        InitializeComponent();

        CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand,
            (s, e) => SystemCommands.MinimizeWindow(this)));
        CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand,
            (s, e) => SystemCommands.MaximizeWindow(this)));
        CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand,
            (s, e) => SystemCommands.RestoreWindow(this)));
        CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand,
            (s, e) => SystemCommands.CloseWindow(this)));

        // Settings must be loaded before anything below, because every later step reads _settings.
        _settings = AppSettings.Load();
        LoadSettingsToUI();
        SetupTrayIcon();
        // Detection runs before the status update so that a folder found here is shown straight
        // away.
        AutoDetectDcsPath();
        UpdateDcsPathStatus();

        StateChanged += MainWindow_StateChanged;

        InitDisplayGuard();

        // The repositioning watcher starts on every launch, whatever the settings say.
        StartDcsLaunchWatcher();

        RestoreLayoutOnStartup();

        // When starting minimized with minimize-to-tray on, the window is also hidden and only the
        // tray icon stays visible.
        if (_settings.StartMinimized)
        {
            WindowState = WindowState.Minimized;
            if (_settings.MinimizeToTray)
            {
                Hide();
                ShowTrayIcon();
            }
        }
    }

    private void InitDisplayGuard()
    {
        _displayGuard = DisplayGuardService.Instance;
        // Dispatcher.Invoke puts the status text update onto the window's UI thread, so the event
        // can be raised from any thread.
        _displayGuard.StatusChanged += msg =>
            Dispatcher.Invoke(() => TxtDisplayGuardStatus.Text = msg);
        // When the guard is off, the status line still shows what layout has been captured.
        if (_settings.DisplayGuardEnabled)
            _displayGuard.Start();
        else
            UpdateDisplayGuardStatus();
    }

    private void UpdateDisplayGuardStatus()
    {
        // The saved default profile is the layout Display Guard enforces. Without one, the status
        // says nothing is captured yet.
        var store = new DisplayProfileStore();
        var profile = store.GetDefault();
        if (profile is null)
        {
            TxtDisplayGuardStatus.Text = "No layout captured yet";
            return;
        }
        // Uses the friendly name of the primary display, or "none" when no display is marked
        // primary.
        string primary = profile.Displays.FirstOrDefault(d => d.IsPrimary)?.FriendlyName ?? "none";
        TxtDisplayGuardStatus.Text =
            $"{profile.Displays.Count} display(s) captured {profile.CapturedUtc.ToLocalTime():g}\nPrimary: {primary}";
    }

    private void BtnCaptureDisplayProfile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var service = new DisplayProfileService();
            var profile = service.CaptureProfile("Default");
            // An empty capture is refused before the confirmation dialog, so no empty profile is
            // ever saved.
            if (profile.Displays.Count == 0)
            {
                System.Windows.MessageBox.Show("No active displays were found. Nothing captured.",
                    "Capture Failed", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            var summary = new System.Text.StringBuilder();
            summary.AppendLine("This will be saved as the layout Display Guard enforces:");
            summary.AppendLine();
            // Each display is numbered by the digits in its GDI name, not by capture order. For
            // example, "DISPLAY3" gives 3. Names with no digits, or digits that overflow int, sort
            // last as int.MaxValue.
            var menuOrder = profile.Displays
                .OrderBy(d =>
                {
                    var digits = new string((d.GdiName ?? "").Where(char.IsDigit).ToArray());
                    return int.TryParse(digits, out var n) ? n : int.MaxValue;
                })
                .ToList();
            // Lines are listed in capture order, but each label uses the display's position in
            // menuOrder plus one.
            foreach (var d in profile.Displays)
            {
                int num = menuOrder.IndexOf(d) + 1;
                string label = string.IsNullOrEmpty(d.FriendlyName)
                    ? $"Monitor {num}"
                    : $"Monitor {num} ({d.FriendlyName})";
                summary.AppendLine($"   {label} @ {d.Left},{d.Top} ({d.Width}x{d.Height}){(d.IsPrimary ? "   PRIMARY" : "")}");
            }
            summary.AppendLine();
            summary.AppendLine("Save it?");

            var result = System.Windows.MessageBox.Show(summary.ToString(), "Capture Current Layout",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            // Saving happens only on Yes. Closing or answering No keeps the earlier default
            // profile.
            if (result != System.Windows.MessageBoxResult.Yes) return;

            var store = new DisplayProfileStore();
            // The capture is marked as the default so that GetDefault returns it for the guard and
            // for the status line.
            profile.IsDefault = true;
            store.SaveProfile(profile);
            UpdateDisplayGuardStatus();
        }
        catch (Exception ex)
        {
            // Any failure during capture or save is shown with its full exception text, and
            // nothing is partly applied after it.
            System.Windows.MessageBox.Show(ex.ToString(), "Capture Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Turning the guard on needs a saved default layout. If there is none, the box is unchecked
    /// and the method returns before saving, so the stored setting stays as it was.
    /// </summary>
    private void ChkDisplayGuard_Click(object sender, RoutedEventArgs e)
    {
        if (ChkDisplayGuard.IsChecked == true)
        {
            var store = new DisplayProfileStore();
            if (store.GetDefault() is null)
            {
                System.Windows.MessageBox.Show(
                    "Capture a layout first.\n\nArrange your monitors in Windows exactly how you want them, then click 'Capture Current Layout' above.",
                    "Nothing To Enforce",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                ChkDisplayGuard.IsChecked = false;
                return;
            }
            _displayGuard?.Start();
        }
        else
        {
            _displayGuard?.Stop();
        }
        _settings.DisplayGuardEnabled = ChkDisplayGuard.IsChecked == true;
        _settings.Save();
    }

    private void LoadSettingsToUI()
    {
        // The startup checkbox reflects the registry value, not the saved StartWithWindows
        // setting, so edits made outside the app show up here.
        var startupEnabled = IsStartupEnabled();
        ChkStartWithWindows.IsChecked = startupEnabled;
        ChkStartMinimized.IsChecked = _settings.StartMinimized;
        ChkMinimizeToTray.IsChecked = _settings.MinimizeToTray;
        ChkCloseToTray.IsChecked = _settings.CloseToTray;
        ChkRestoreOnStart.IsChecked = _settings.RestoreLayoutOnStart;
        ChkDisplayGuard.IsChecked = _settings.DisplayGuardEnabled;
    }

    private void ChkStartWithWindows_Click(object sender, RoutedEventArgs e)
    {
        // The setting is saved before the registry is touched. If the Run key can't be opened,
        // only the setting changes.
        var enable = ChkStartWithWindows.IsChecked == true;
        _settings.StartWithWindows = enable;
        _settings.Save();

        using var key = Registry.CurrentUser.OpenSubKey(StartupKeyPath, true);
        if (key is null) return;

        if (enable)
        {
            // The path is written inside quotes so that a path containing spaces still runs as one
            // command. If no path is found, nothing is written.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (!string.IsNullOrEmpty(exePath))
                key.SetValue(StartupValueName, $"\"{exePath}\"");
        }
        else
        {
            // The false argument makes the delete quietly do nothing when the value is already
            // missing.
            key.DeleteValue(StartupValueName, false);
        }
    }

    private void ChkStartMinimized_Click(object sender, RoutedEventArgs e)
    {
        _settings.StartMinimized = ChkStartMinimized.IsChecked == true;
        _settings.Save();
    }

    private void ChkMinimizeToTray_Click(object sender, RoutedEventArgs e)
    {
        _settings.MinimizeToTray = ChkMinimizeToTray.IsChecked == true;
        _settings.Save();
    }

    private void ChkCloseToTray_Click(object sender, RoutedEventArgs e)
    {
        _settings.CloseToTray = ChkCloseToTray.IsChecked == true;
        _settings.Save();
    }

    private void ChkRestoreOnStart_Click(object sender, RoutedEventArgs e)
    {
        _settings.RestoreLayoutOnStart = ChkRestoreOnStart.IsChecked == true;
        _settings.Save();
    }

    private bool IsStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(StartupKeyPath, false);
        // Any value under the name counts as enabled, whatever path it holds.
        return key?.GetValue(StartupValueName) is not null;
    }

    #region Tray Icon

    private void SetupTrayIcon()
    {
        // A new NotifyIcon starts hidden. It is shown only when the window goes to the tray.
        _trayIcon = new System.Windows.Forms.NotifyIcon();
        _trayIcon.Text = "DCS Export Manager";

        try
        {
            // The icon is taken from the running executable. The generic application icon is used
            // only when extraction throws; an empty path leaves the icon unset.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (!string.IsNullOrEmpty(exePath))
                _trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
        }
        catch
        {
            _trayIcon.Icon = System.Drawing.SystemIcons.Application;
        }

        _trayIcon.DoubleClick += TrayIcon_DoubleClick;

        var menu = new System.Windows.Forms.ContextMenuStrip();
        var openItem = new System.Windows.Forms.ToolStripMenuItem("Open DCS Export Manager");
        openItem.Click += (s, e) => RestoreFromTray();
        menu.Items.Add(openItem);

        var repoItem = new System.Windows.Forms.ToolStripMenuItem("Pull DCS Window");
        // This menu item does the same one-off move as the watcher ticks, with no check for
        // whether DCS is running.
        repoItem.Click += (s, e) => TryRepositionDcsWindow();
        menu.Items.Add(repoItem);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        var exitItem = new System.Windows.Forms.ToolStripMenuItem("Exit");
        // Exit goes through ForceClose so that OnClosing really closes instead of hiding the
        // window again.
        exitItem.Click += (s, e) => ForceClose();
        menu.Items.Add(exitItem);

        _trayIcon.ContextMenuStrip = menu;
    }

    public void ShowTrayNotification(string title, string message, int timeoutMs = 3000)
    {
        // Balloons appear only while the tray icon is visible. When the window is showing, the
        // call does nothing.
        if (_trayIcon is not null && _trayIcon.Visible)
        {
            _trayIcon.BalloonTipTitle = title;
            _trayIcon.BalloonTipText = message;
            _trayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            _trayIcon.ShowBalloonTip(timeoutMs);
        }
    }

    private void ShowTrayIcon()
    {
        if (_trayIcon is not null) _trayIcon.Visible = true;
    }

    private void HideTrayIcon()
    {
        if (_trayIcon is not null) _trayIcon.Visible = false;
    }

    private void RestoreFromTray()
    {
        // Show comes before setting Normal state because a hidden window must be shown before it
        // can be restored and activated.
        Show();
        WindowState = WindowState.Normal;
        Activate();
        HideTrayIcon();
    }

    private void ForceClose()
    {
        // The flag must be set before Close, because OnClosing reads it to choose between hiding
        // and shutting down.
        _forceClose = true;
        HideTrayIcon();
        _trayIcon?.Dispose();
        _trayIcon = null;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // With close-to-tray on, every ordinary close, including the caption button, is cancelled
        // and turned into a hide. Only ForceClose gets past this.
        if (_settings.CloseToTray && !_forceClose)
        {
            e.Cancel = true;
            WindowState = WindowState.Minimized;
            Hide();
            ShowTrayIcon();
        }
        else
        {
            // Shutdown path: the guard and the tray icon are disposed and cleared before base
            // handling, so later null checks skip them.
            _displayGuard?.Dispose();
            _displayGuard = null;
            HideTrayIcon();
            _trayIcon?.Dispose();
            _trayIcon = null;
            base.OnClosing(e);
        }
    }

    #endregion

    #region DCS Path

    private void BtnSetDcsPath_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select your DCS World Saved Games folder",
            UseDescriptionForTitle = true
        };

        // The dialog opens at the saved folder if it still exists, otherwise at the user's Saved
        // Games folder.
        if (!string.IsNullOrEmpty(_settings.DcsSavedGamesPath) && Directory.Exists(_settings.DcsSavedGamesPath))
            dlg.SelectedPath = _settings.DcsSavedGamesPath;
        else
            dlg.SelectedPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games");

        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            _settings.DcsSavedGamesPath = dlg.SelectedPath;
            _settings.Save();
            UpdateDcsPathStatus();
        }
    }

    private void AutoDetectDcsPath()
    {
        // An existing, valid saved path is kept and never replaced by detection.
        if (!string.IsNullOrEmpty(_settings.DcsSavedGamesPath) && Directory.Exists(_settings.DcsSavedGamesPath))
            return;

        var savedGames = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games");

        // "DCS" is tried before "DCS.openbeta", and the first folder that exists wins. If neither
        // exists, nothing is saved and the path stays as it was.
        foreach (var variant in new[] { "DCS", "DCS.openbeta" })
        {
            var candidate = Path.Combine(savedGames, variant);
            if (Directory.Exists(candidate))
            {
                _settings.DcsSavedGamesPath = candidate;
                _settings.Save();
                return;
            }
        }
    }

    private void UpdateDcsPathStatus()
    {
        if (string.IsNullOrEmpty(_settings.DcsSavedGamesPath))
        {
            TxtDcsPathStatus.Text = "Not Set";
            // The fallback gray brush is used when the resource exists but is not a Brush.
            TxtDcsPathStatus.Foreground = FindResource("App.TextSecondaryBrush") as System.Windows.Media.Brush
                ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 177, 185));
        }
        else
        {
            var folderName = Path.GetFileName(_settings.DcsSavedGamesPath);
            TxtDcsPathStatus.Text = folderName;
            TxtDcsPathStatus.ToolTip = _settings.DcsSavedGamesPath;
            // Only the folder name is shown; the full path goes in the tooltip.
            TxtDcsPathStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(192, 64, 0));
        }
    }

    #endregion

    #region DCS Window Mover & Repositioner

    /// <summary>
    /// Each tick checks whether a process named "DCS" exists and runs a small state machine. On
    /// first detection it resets the counter and switches to 2-second ticks. It then repositions up
    /// to MaxRepositionAttempts times, after which it uses 10-second ticks. When DCS exits it goes
    /// back to 3-second polling.
    /// </summary>
    private void DcsLaunchWatcher_Tick(object? sender, EventArgs e)
    {
        bool dcsRunning = false;
        try
        {
            var processes = Process.GetProcessesByName("DCS");
            dcsRunning = processes.Length > 0;
            // Each Process object is disposed right away; only the count is kept.
            foreach (var proc in processes) proc.Dispose();
        }
        catch { }

        if (dcsRunning && !_dcsDetected)
        {
            _dcsDetected = true;
            _repositionAttempts = 0;
            _dcsLaunchTimer!.Interval = TimeSpan.FromSeconds(2);
        }

        // Worked trace: with the count at 29, this block raises it to 30 and repositions. The next
        // block then also matches, switches to 10 seconds and repositions a second time on the
        // same tick.
        if (_dcsDetected && dcsRunning && _repositionAttempts < MaxRepositionAttempts)
        {
            _repositionAttempts++;
            TryRepositionDcsWindow();
        }

        if (_dcsDetected && dcsRunning && _repositionAttempts >= MaxRepositionAttempts)
        {
            _dcsLaunchTimer!.Interval = TimeSpan.FromSeconds(10);
            TryRepositionDcsWindow();
        }

        // Clearing the detected flag lets the next DCS launch start a fresh series of fast
        // attempts.
        if (!dcsRunning && _dcsDetected)
        {
            _dcsDetected = false;
            _repositionAttempts = 0;
            _dcsLaunchTimer!.Interval = TimeSpan.FromSeconds(3);
        }
    }

    // Returns the active export profile, or the first one when none is active; null if there are none.
    private MasterExportProfile? GetActiveExportProfile()
    {
        var exportStore = new ExportConfigStore();
        var all = exportStore.LoadAll();
        if (all.Count == 0) return null;

        // Worked example: if three profiles are stored and none is active, the first stored
        // profile is used.
        return all.FirstOrDefault(p => p.IsActive) ?? all[0];
    }

    // Resolves the top-left position the DCS window must sit at so that it covers the main view
    // and all export windows. Returns false when there is no main view or the target point
    // lies on a monitor excluded from DCS.
    private bool GetDcsWindowTarget(MasterExportProfile profile, out int targetX, out int targetY)
    {
        // The out values are set even on paths that return false, so callers must check the return
        // value before using them.
        targetX = profile.MainViewX;
        targetY = profile.MainViewY;

        if (profile.MainViewWidth == 0 || profile.MainViewHeight == 0)
            return false;

        var allExports = profile.AircraftConfigs.SelectMany(ac => ac.Exports).ToList();

        // In VR mode without a kept main view, only the export windows decide the anchor.
        if (profile.IsVrMode && !profile.VrKeepMainView && allExports.Count > 0)
        {
            targetX = allExports.Min(e => e.X);
            targetY = allExports.Min(e => e.Y);
        }
        else
        {
            // The anchor is the top-left of the main view and every export. For example, a main
            // view at (0,0) with an export at (-1920,200) gives (-1920,0).
            foreach (var entry in allExports)
            {
                if (entry.X < targetX) targetX = entry.X;
                if (entry.Y < targetY) targetY = entry.Y;
            }
        }

        int tx = targetX, ty = targetY;
        var layoutStore = new LayoutStore();
        var layouts = layoutStore.LoadAll();
        // Only the anchor point is tested against each saved layout's excluded monitors. The
        // bounds are half-open, so a point on a monitor's right or bottom edge belongs to its
        // neighbour. A match in any layout blocks the move.
        foreach (var l in layouts)
        {
            var excluded = l.Monitors.FirstOrDefault(m =>
                m.IsExcludedFromDcs &&
                (tx >= m.Left && tx < m.Left + m.Width) &&
                (ty >= m.Top && ty < m.Top + m.Height));
            if (excluded is not null) return false;
        }

        return true;
    }

    private void TryRepositionDcsWindow()
    {
        var activeProfile = GetActiveExportProfile();
        if (activeProfile is null) return;

        if (!GetDcsWindowTarget(activeProfile, out int targetX, out int targetY))
            return;

        try
        {
            var dcsProcesses = Process.GetProcessesByName("DCS");
            if (dcsProcesses.Length == 0) return;

            var dcsPids = new HashSet<uint>();
            foreach (var proc in dcsProcesses)
            {
                dcsPids.Add((uint)proc.Id);
                proc.Dispose();
            }

            IntPtr dcsHandle = IntPtr.Zero;
            // The first DCS process with a non-zero main window handle is the one moved; other DCS
            // processes are ignored.
            foreach (var proc in Process.GetProcessesByName("DCS"))
            {
                if (proc.MainWindowHandle != IntPtr.Zero)
                {
                    dcsHandle = proc.MainWindowHandle;
                    proc.Dispose();
                    break;
                }
                proc.Dispose();
            }

            if (dcsHandle != IntPtr.Zero)
            {
                DCSGetWindowRect(dcsHandle, out var currentRect);
                // Width and height come from the current rectangle, so only the position changes.
                int width = currentRect.Right - currentRect.Left;
                int height = currentRect.Bottom - currentRect.Top;

                // The call is skipped when the window already sits at the target, so repeated
                // timer ticks make no redundant moves. Flags 0x0014 are SWP_NOZORDER and
                // SWP_NOACTIVATE, so z-order and focus stay as they are and the null insert-after
                // handle is ignored.
                if (currentRect.Left != targetX || currentRect.Top != targetY)
                    DCSSetWindowPos(dcsHandle, IntPtr.Zero, targetX, targetY, width, height, 0x0014);
            }
        }
        catch { }
    }

    #endregion

    #region Repair DCS Position — Manual Button

    /// <summary>
    /// Runs the same checks as the automatic path, one at a time, so the status line can name the
    /// exact reason a pull cannot happen.
    /// </summary>
    private void BtnRepositionDcs_Click(object sender, RoutedEventArgs e)
    {
        bool dcsRunning = false;
        try
        {
            var processes = Process.GetProcessesByName("DCS");
            dcsRunning = processes.Length > 0;
            foreach (var proc in processes) proc.Dispose();
        }
        catch { }

        if (!dcsRunning)
        {
            TxtDcsRepoStatus.Text = "DCS is not running";
            return;
        }

        var activeProfile = GetActiveExportProfile();
        if (activeProfile is null)
        {
            TxtDcsRepoStatus.Text = "No export profile found";
            return;
        }

        // This repeats the first check in GetDcsWindowTarget so that a missing main view gets its
        // own message. Otherwise a false result there would be reported as an excluded monitor.
        if (activeProfile.MainViewWidth == 0 || activeProfile.MainViewHeight == 0)
        {
            TxtDcsRepoStatus.Text = "No main view configured";
            return;
        }

        if (!GetDcsWindowTarget(activeProfile, out int targetX, out int targetY))
        {
            TxtDcsRepoStatus.Text = "Target monitor is excluded from DCS — un-exclude it in Monitor Setup";
            return;
        }

        bool dcsHasWindow = false;
        try
        {
            foreach (var proc in Process.GetProcessesByName("DCS"))
            {
                if (proc.MainWindowHandle != IntPtr.Zero) dcsHasWindow = true;
                proc.Dispose();
            }
        }
        catch { }

        if (!dcsHasWindow)
        {
            TxtDcsRepoStatus.Text = "DCS window not found yet";
            return;
        }

        TryRepositionDcsWindow();
        // The status shows the computed target. TryRepositionDcsWindow does not report whether the
        // move was made.
        TxtDcsRepoStatus.Text = $"Pulled to ({targetX}, {targetY})";
    }

    #endregion

    #region Restore Layout on Startup

    private void RestoreLayoutOnStartup()
    {
        // Restoring needs both the option and a locked profile name. The layout is matched by
        // exact name, first match wins, and a layout with no monitors is skipped.
        if (!_settings.RestoreLayoutOnStart) return;
        if (string.IsNullOrEmpty(_settings.LockedProfileName)) return;

        var layoutStore = new LayoutStore();
        var layouts = layoutStore.LoadAll();
        var target = layouts.FirstOrDefault(l => l.ProfileName == _settings.LockedProfileName);
        if (target is null || target.Monitors.Count == 0) return;

        // The restore waits three seconds after startup. Each timer stops itself in its own tick,
        // so it fires only once.
        var startupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        startupTimer.Tick += (s, e) =>
        {
            startupTimer.Stop();
            // Tell the display guard that the following layout change is intended.
            DisplayGuardService.Instance.BeginExternalChange();
            DisplayRestoreService.RestoreLayout(target);

            // Let the display change settle before the guard takes over again.
            var guardSettleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            guardSettleTimer.Tick += (s2, e2) =>
            {
                guardSettleTimer.Stop();
                DisplayGuardService.Instance.EndExternalChange();
            };
            guardSettleTimer.Start();

            // The notification only appears if the tray icon is visible at that moment, for
            // example after a start minimized to the tray.
            ShowTrayNotification("Layout Restored", $"Restored profile '{target.ProfileName}' on startup", 3000);
        };
        startupTimer.Start();
    }

    #endregion
}
