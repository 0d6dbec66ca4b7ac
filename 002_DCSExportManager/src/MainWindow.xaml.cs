using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DCSExportManager.Models;
using DCSExportManager.Services;
using DCSExportManager.Views;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace DCSExportManager
{
    public partial class MainWindow : Window
    {
        private const string StartupKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupValueName = "DCSExportManager";

        private AppSettings _settings;
        private WinForms.NotifyIcon? _trayIcon;
        private bool _forceClose;
        private DispatcherTimer? _dcsLaunchTimer;
        private bool _dcsDetected;
        private int _repositionAttempts;
        private const int MaxRepositionAttempts = 30;
        // Finish early once DCS is found already sitting in place for a few checks
        // in a row, so a ground start settles within a couple of seconds instead of
        // running the whole loop out.
        private int _inPlaceStreak;
        private bool _pullFinished;
        private const int InPlaceChecksNeeded = 3;
        private DisplayGuardService? _displayGuard;

        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        private delegate bool DCSEnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool DCSEnumWindows(DCSEnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint DCSGetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool DCSIsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool DCSIsIconic(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool DCSGetWindowRect(IntPtr hWnd, out DCSRECT lpRect);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool DCSSetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [StructLayout(LayoutKind.Sequential)]
        private struct DCSRECT { public int Left; public int Top; public int Right; public int Bottom; }

        // What the DCS pull found and did on one pass.
        private enum PullResult { Skipped, NoWindow, Moved, InPlace }

        public MainWindow()
        {
            InitializeComponent();

            // The window is borderless (WindowStyle="None" in XAML), which kills the
            // standard minimize/maximize/close chrome. Wire up the title-bar
            // buttons via Windows' own SystemCommands. Doing it here, rather than
            // as RoutedEventHandler attributes on the Button elements, dodges MC3074
            // (can't target an inherited public Click event) while keeping the
            // buttons' enabled/disabled state correct.
            DCSExportManager.Services.WindowWorkArea.Attach(this);

            CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand,
                (s, e) => SystemCommands.MinimizeWindow(this)));
            CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand,
                (s, e) => SystemCommands.MaximizeWindow(this)));
            CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand,
                (s, e) => SystemCommands.RestoreWindow(this)));
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand,
                (s, e) => SystemCommands.CloseWindow(this)));

            _settings = AppSettings.Load();

            StartupTaskService.SelfHeal();

            LoadSettingsToUI();
            SetupTrayIcon();
            AutoDetectDcsPath();
            UpdateDcsPathStatus();
            AutoDetectDcsInstall();
            RefreshDcsInstallStatus();
            // Subscribed after the settings are loaded, because the handler reads _settings.
            StateChanged += MainWindow_StateChanged;

            // The setup pages go in the Frame's back stack when you leave
            // them. Toggling between Aircraft Exports and Monitor Setup then
            // quietly stacks up copies of the Monitor Setup page, and any
            // stray Back would drop you a step behind in Setup. Clear the
            // stack on every navigation instead.
            MainFrame.Navigated += (s, e) =>
            {
                while (MainFrame.CanGoBack) MainFrame.RemoveBackEntry();
            };

            InitDisplayGuard();

            // Watch for DCS launching so we can reposition its window
            StartDcsLaunchWatcher();

            // Put the monitors back where they belong at sign-in, so an ejection
            // or a sleep doesn't need the app open to be put right.
            RestoreLayoutOnStartup();

            // The window only leaves the taskbar when Minimize to tray is also on. Otherwise it
            // starts minimized in the usual way.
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

        /// <summary>
        /// Wire the monitor-layout lock: it reports into the status line, and it
        /// starts with the app if it was left on.
        /// </summary>
        private void InitDisplayGuard()
        {
            _displayGuard = DisplayGuardService.Instance;
            // InvokeAsync lets these events be raised from any thread; the control updates
            // themselves always run on the UI thread.
            _displayGuard.StatusChanged += msg => Dispatcher.InvokeAsync(() => TxtDisplayGuardStatus.Text = msg);

            // Something other than this window can flip the lock, and the checkbox
            // is the only place you'd notice. Keep it showing what is actually true.
            _displayGuard.LockChanged += () => Dispatcher.InvokeAsync(SyncDisplayGuardCheckbox);

            // A comeback or a sleep/wake put the layout right, so the app may be
            // closed and the tray icon hidden. Say it on the tray icon.
            _displayGuard.Notify += (title, text) => Dispatcher.InvokeAsync(() => ShowTrayNotification(title, text));

            // Start the service before reading its status and syncing the checkbox. This overrides
            // the saved value LoadSettingsToUI put there, so the box shows whether the lock really
            // came up.
            _displayGuard.StartIfEnabled();
            TxtDisplayGuardStatus.Text = _displayGuard.LastStatus;
            SyncDisplayGuardCheckbox();
        }

        /// <summary>Show the lock's real state without firing its Click handler.</summary>
        private void SyncDisplayGuardCheckbox()
        {
            // A missing guard reads as unchecked.
            ChkDisplayGuard.IsChecked = _displayGuard?.IsEnforcing == true;
        }

        /// <summary>
        /// Records the layout the monitors are in right now, so you never have to
        /// lock a state by hand. It checks for monitors you've been relying on
        /// before saving over a layout that may hold settings you can't see.
        /// </summary>
        private void BtnCaptureDisplayProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var live = DCSExportManager.Services.DisplayArranger.Query();
                // Return before anything is loaded or saved, so a failed query never empties a
                // stored layout.
                if (live.Count == 0)
                {
                    MessageBox.Show("No active displays were found. Nothing captured.",
                        "Capture Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Read from disk rather than _settings, so a profile name chosen on another page
                // is picked up. With none set, the capture goes to "Main Layout".
                var app = DCSExportManager.Services.AppSettings.Load();
                string name = string.IsNullOrEmpty(app.LockedProfileName) ? "Main Layout" : app.LockedProfileName;
                var store = new DCSExportManager.Services.LayoutStore();
                // An existing layout with this name is reused, so settings held in its entries
                // carry over. Without one, the new layout is empty and every live display comes
                // through as Extra.
                var layout = store.LoadAll().FirstOrDefault(l => l.ProfileName == name)
                             ?? new DCSExportManager.Models.MonitorLayout { ProfileName = name };

                var match = DCSExportManager.Services.DisplayGuardService.Match(layout, live);
                // Displays are numbered by the digits in their GDI name, so \\.\DISPLAY3 sorts as
                // 3. A name with no digits, or with too many digits to fit an int, sorts last. The
                // shown number is the 1-based position in this order, so DISPLAY1 and DISPLAY3
                // show up as Monitor 1 and Monitor 2.
                var order = live.OrderBy(d =>
                    int.TryParse(new string((d.GdiName ?? "").Where(char.IsDigit).ToArray()), out int n) ? n : int.MaxValue).ToList();

                var msg = new System.Text.StringBuilder();
                msg.AppendLine($"This saves your screens as they sit right now into '{name}', the layout the lock keeps:");
                msg.AppendLine();
                // The list reads left to right, then top to bottom, while each entry keeps the
                // number from the GDI ordering. A monitor's number and its place in the list can
                // therefore differ.
                foreach (var c in live.OrderBy(x => x.Left).ThenBy(x => x.Top))
                {
                    int num = order.IndexOf(c) + 1;
                    // The saved entry for a live display is found by object identity against the
                    // entries in live, the same list given to Match.
                    var m = match.Pairs.FirstOrDefault(p => ReferenceEquals(p.Live, c)).Saved;
                    string who = m != null && !string.IsNullOrEmpty(m.FriendlyName) ? $"Monitor {num} ({m.FriendlyName})"
                              : string.IsNullOrEmpty(c.MonitorName) ? $"Monitor {num}" : $"Monitor {num} ({c.MonitorName})";
                    msg.AppendLine($"   {who} @ {c.Left},{c.Top} ({c.Width}x{c.Height}){(c.IsPrimary ? "   PRIMARY" : "")}");
                }
                if (match.Missing.Count > 0)
                {
                    msg.AppendLine();
                    msg.AppendLine("Not connected right now, so they come out of this layout:");
                    foreach (var m in match.Missing) msg.AppendLine($"   {(string.IsNullOrEmpty(m.FriendlyName) ? m.DeviceName : m.FriendlyName)}");
                    msg.AppendLine("If one is just switched off, say No, turn it on, and capture again.");
                }
                msg.AppendLine();
                msg.AppendLine("Save it?");

                if (MessageBox.Show(msg.ToString(), "Capture Current Layout",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                // Order matters here. Paired entries are refreshed first, then missing ones are
                // dropped, then new displays are appended. The index passed for each new display
                // is the count after the removals, and it grows with each add. With 3 saved, 1
                // missing and 2 new, the new ones get 2 and then 3.
                foreach (var (saved, fresh) in match.Pairs)
                    DCSExportManager.Services.DisplayGuardService.UpdateEntryFromLive(saved, fresh);

                foreach (var m in match.Missing) layout.Monitors.Remove(m);
                foreach (var c in match.Extra)
                    layout.Monitors.Add(DCSExportManager.Services.DisplayGuardService.EntryFromLive(c, layout.Monitors.Count));

                store.SaveLayout(layout);
                _displayGuard?.ChooseProfile(name);
                TxtDisplayGuardStatus.Text = _displayGuard?.IsEnforcing == true
                    ? $"Captured into '{name}'. The lock keeps this layout."
                    : $"Captured into '{name}'. Tick Enforce Layout to keep it that way.";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{ex}", "Capture Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ChkDisplayGuard_Click(object sender, RoutedEventArgs e)
        {
            if (_displayGuard == null) return;

            if (ChkDisplayGuard.IsChecked == true)
            {
                // Refuse to lock nothing. With no profile saved, the service would
                // stand the lock up and then tear it straight down, which just ends
                // in dark screens and the same reboot this guard exists to prevent.
                string name = AppSettings.Load().LockedProfileName;
                // A profile only counts if it exists and holds at least one monitor.
                bool hasLayout = !string.IsNullOrEmpty(name)
                    && new DCSExportManager.Services.LayoutStore().LoadAll()
                        .Any(l => l.ProfileName == name && l.Monitors.Count > 0);

                if (!hasLayout)
                {
                    MessageBox.Show(
                        "Capture a layout first.\n\n" +
                        "Arrange your monitors the way you want them, then click " +
                        "'Capture Current Layout' above, or save and lock a profile in Monitor Setup.",
                        "Nothing To Enforce", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Untick the box again, since the lock was never started.
                    ChkDisplayGuard.IsChecked = false;
                    return;
                }

                _displayGuard.LockTo(name);
            }
            else
            {
                _displayGuard.Unlock();
            }

            _settings.DisplayGuardEnabled = _displayGuard.IsEnforcing;
        }

        /// <summary>
        /// The change runs twice: once on the in-memory copy and once on a fresh copy read from
        /// disk. It must therefore be a plain assignment with no side effects, because something
        /// like a counter increment would land on two different starting values. Callers read the
        /// value they want before calling, so both copies get the same one.
        /// </summary>
        private void UpdateSettings(Action<AppSettings> change)
        {
            change(_settings);

            // settings.json is one file shared by this window, the Monitor Setup
            // page and the tray shim, and the shim can be running. A stale
            // in-memory copy here would quietly wind back whatever they saved,
            // and with DisplayGuardEnabled that reads as the lock switching
            // itself off. So apply our one change to a fresh copy from disk and
            // write THAT back, instead of replacing the whole file with ours.
            var disk = AppSettings.Load();
            change(disk);
            disk.Save();
        }

        private void LoadSettingsToUI()
        {
            ChkStartWithWindows.IsChecked = StartupTaskService.IsEnabled();
            ChkStartMinimized.IsChecked = _settings.StartMinimized;
            ChkMinimizeToTray.IsChecked = _settings.MinimizeToTray;
            ChkCloseToTray.IsChecked = _settings.CloseToTray;
            ChkRestoreOnStart.IsChecked = _settings.RestoreLayoutOnStart;
            ChkDisplayGuard.IsChecked = _settings.DisplayGuardEnabled;
            ChkAutoPullDcs.IsChecked = _settings.AutoPullDcsWindow;
            ChkKeepPullingDcs.IsChecked = _settings.KeepPullingDcsWindow;
            ChkKeepPullingDcs.IsEnabled = _settings.AutoPullDcsWindow;
        }

        private void ChkStartWithWindows_Click(object sender, RoutedEventArgs e)
        {
            // One autostart path, not two. Turning it on enables the Task Scheduler
            // task and removes the HKCU Run value, so the app can't be launched
            // twice; turning it off undoes both. If it can't be set up (no admin
            // consent at install), we say so rather than silently doing nothing.
            bool on = ChkStartWithWindows.IsChecked == true;
            bool ok = on ? StartupTaskService.Enable(out string reason) : StartupTaskService.Disable(out reason);

            if (!ok)
            {
                // On failure, the checkbox is set back to what the task service reports. That real
                // state, not the requested one, is what gets saved below.
                ChkStartWithWindows.IsChecked = StartupTaskService.IsEnabled();
                MessageBox.Show(reason, "Start with Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Read once so both copies inside UpdateSettings receive the same value.
            bool now = ChkStartWithWindows.IsChecked == true;
            UpdateSettings(s => s.StartWithWindows = now);
        }

        private void ChkStartMinimized_Click(object sender, RoutedEventArgs e)
        {
            UpdateSettings(s => s.StartMinimized = ChkStartMinimized.IsChecked == true);
        }

        private void ChkMinimizeToTray_Click(object sender, RoutedEventArgs e)
        {
            UpdateSettings(s => s.MinimizeToTray = ChkMinimizeToTray.IsChecked == true);
        }

        private void ChkCloseToTray_Click(object sender, RoutedEventArgs e)
        {
            UpdateSettings(s => s.CloseToTray = ChkCloseToTray.IsChecked == true);
        }

        private void ChkRestoreOnStart_Click(object sender, RoutedEventArgs e)
        {
            UpdateSettings(s => s.RestoreLayoutOnStart = ChkRestoreOnStart.IsChecked == true);
        }

        private void ChkAutoPullDcs_Click(object sender, RoutedEventArgs e)
        {
            bool on = ChkAutoPullDcs.IsChecked == true;
            UpdateSettings(s => s.AutoPullDcsWindow = on);

            // Keep Checking only means something while Pull is on.
            ChkKeepPullingDcs.IsEnabled = on;

            // Let a fresh launch get pulled even if one was handled earlier.
            _pullFinished = false;
            _inPlaceStreak = 0;
            _repositionAttempts = 0;
        }

        private void ChkKeepPullingDcs_Click(object sender, RoutedEventArgs e)
        {
            bool on = ChkKeepPullingDcs.IsChecked == true;
            UpdateSettings(s => s.KeepPullingDcsWindow = on);

            // Turning it on while DCS is still running should put the window
            // straight back if it drifted.
            if (on) _pullFinished = false;
        }

        #region System Tray

        private void SetupTrayIcon()
        {
            _trayIcon = new WinForms.NotifyIcon();

            try
            {
                // MainModule can throw when the process can't read its own module, which falls
                // through to the stock application icon. An empty path leaves the icon unset.
                string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                if (!string.IsNullOrEmpty(exePath))
                    _trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            }
            catch
            {
                _trayIcon.Icon = System.Drawing.SystemIcons.Application;
            }

            _trayIcon.Text = "DCS Export Manager";
            _trayIcon.DoubleClick += TrayIcon_DoubleClick;

            var contextMenu = new WinForms.ContextMenuStrip();

            var openItem = new WinForms.ToolStripMenuItem("Open DCS Export Manager");
            openItem.Click += (_, _) => RestoreFromTray();
            contextMenu.Items.Add(openItem);

            var pullItem = new WinForms.ToolStripMenuItem("Pull DCS Window");
            pullItem.Click += (_, _) => TryRepositionDcsWindow();
            contextMenu.Items.Add(pullItem);

            contextMenu.Items.Add(new WinForms.ToolStripSeparator());

            var exitItem = new WinForms.ToolStripMenuItem("Exit");
            exitItem.Click += (_, _) => ForceClose();
            contextMenu.Items.Add(exitItem);

            _trayIcon.ContextMenuStrip = contextMenu;
        }

        /// <summary>
        /// Pops a message on the tray icon. Only works while the tray icon is
        /// showing, which is the point: it's how you hear about something the
        /// app did while its window is closed and the icon is hidden.
        /// </summary>
        public void ShowTrayNotification(string title, string message, int timeoutMs = 3000)
        {
            // Nothing is shown, and nothing is queued, while the icon is hidden.
            if (_trayIcon != null && _trayIcon.Visible)
            {
                // timeoutMs goes straight to ShowBalloonTip.
                _trayIcon.BalloonTipTitle = title;
                _trayIcon.BalloonTipText = message;
                _trayIcon.BalloonTipIcon = WinForms.ToolTipIcon.Info;
                _trayIcon.ShowBalloonTip(timeoutMs);
            }
        }

        private void ShowTrayIcon()
        {
            if (_trayIcon != null)
                _trayIcon.Visible = true;
        }

        private void HideTrayIcon()
        {
            if (_trayIcon != null)
                _trayIcon.Visible = false;
        }

        private void TrayIcon_DoubleClick(object? sender, EventArgs e)
        {
            RestoreFromTray();
        }

        private void RestoreFromTray()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            HideTrayIcon();
        }

        private void ForceClose()
        {
            // The flag is set before Close so OnClosing skips the close-to-tray path and the
            // window really closes.
            _forceClose = true;
            HideTrayIcon();
            _trayIcon?.Dispose();
            _trayIcon = null;
            Close();
        }

        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized && _settings.MinimizeToTray)
            {
                Hide();
                ShowTrayIcon();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the process, the DCS watcher and the display guard
            // running behind the tray icon.
            if (_settings.CloseToTray && !_forceClose)
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
                Hide();
                ShowTrayIcon();
                return;
            }
            else
            {
                // Stop the monitor-layout watchers before the process exits.
                _displayGuard?.Dispose();
                _displayGuard = null;

                HideTrayIcon();
                _trayIcon?.Dispose();
                _trayIcon = null;
            }

            base.OnClosing(e);
        }

        #endregion

        #region DCS Path Detection

        private void BtnSetDcsPath_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Select your DCS World Saved Games folder",
                UseDescriptionForTitle = true
            };

            if (!string.IsNullOrEmpty(_settings.DcsSavedGamesPath) && Directory.Exists(_settings.DcsSavedGamesPath))
                dialog.SelectedPath = _settings.DcsSavedGamesPath;
            else
                dialog.SelectedPath = SavedGamesFolder();

            if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;

            // Accept the DCS folder itself, or a Saved Games folder holding it.
            string picked = dialog.SelectedPath;
            // A folder with Config directly inside is taken as it stands. Otherwise DCS is tried
            // before DCS.openbeta, and the first with a Config folder wins, so picking Saved Games
            // with both present gives DCS.
            if (!Directory.Exists(Path.Combine(picked, "Config")))
            {
                string? nested = new[] { "DCS", "DCS.openbeta" }
                    .Select(n => Path.Combine(picked, n))
                    .FirstOrDefault(d => Directory.Exists(Path.Combine(d, "Config")));

                if (nested != null)
                    picked = nested;
                else if (MessageBox.Show(
                        "That folder has no Config folder inside, so it doesn't look like a DCS Saved Games folder (usually Saved Games\\DCS). DCS makes Config the first time it runs.\n\nUse it anyway?",
                        "DCS Directory", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            UpdateSettings(s => s.DcsSavedGamesPath = picked);
            UpdateDcsPathStatus();
        }

        private void BtnSetDcsInstall_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Select the folder DCS World is installed in (the one with Mods and bin inside)",
                UseDescriptionForTitle = true
            };

            // A saved path is the thing to verify, not to start from: a bad one needs
            // replacing, not echoing straight back into the next dialog.
            string existing = AppSettings.Load().DcsInstallPath;
            // The dialog starts at a valid saved path, then at a detected install, then at Program
            // Files.
            dialog.SelectedPath = FilePatcher.IsValidInstallPath(existing)
                ? existing
                : FilePatcher.DetectInstallPath() ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;

            // An invalid choice is rejected outright, so the saved install path is never replaced
            // with a bad one.
            if (!FilePatcher.IsValidInstallPath(dialog.SelectedPath))
            {
                MessageBox.Show(
                    "That folder doesn't have Mods\\aircraft inside it, so it isn't a DCS install folder.\n\n" +
                    "Pick the folder DCS World is installed in, not Saved Games.",
                    "DCS Install Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var chosen = dialog.SelectedPath;
            UpdateSettings(s => s.DcsInstallPath = chosen);
            RefreshDcsInstallStatus();
        }

        /// <summary>
        /// Show the install folder the way the Saved Games one is shown, and say
        /// so plainly when it isn't set. This is the value the file patches read,
        /// so a bad one would otherwise just surface as a patch that silently did
        /// nothing.
        /// </summary>
        public void RefreshDcsInstallStatus()
        {
            // Read from disk, not _settings. Another page can write this value
            // through its own settings object, so our copy here can be carrying
            // a stale blank that wins the next save and throws the install path away.
            string path = AppSettings.Load().DcsInstallPath;
            // Keep the in-memory copy in step with the disk value just read.
            _settings.DcsInstallPath = path;

            if (FilePatcher.IsValidInstallPath(path))
            {
                // Trim first so that a path ending in a separator, such as D:\DCS World\, still
                // shows "DCS World" rather than an empty name.
                TxtDcsInstallStatus.Text = Path.GetFileName(path.TrimEnd('\\', '/'));
                TxtDcsInstallStatus.ToolTip = path;
                TxtDcsInstallStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(192, 64, 0));
            }
            else
            {
                TxtDcsInstallStatus.Text = "Install folder not set (only needed for file edits)";
                TxtDcsInstallStatus.ToolTip = null;
                TxtDcsInstallStatus.Foreground = FindResource("App.TextSecondaryBrush") as System.Windows.Media.Brush
                    ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 177, 185));
            }
        }

        private void AutoDetectDcsPath()
        {
            // A saved path that still exists is kept. Detection only runs when the path is unset
            // or its folder is gone.
            if (!string.IsNullOrEmpty(_settings.DcsSavedGamesPath) && Directory.Exists(_settings.DcsSavedGamesPath))
                return;

            // Follow Windows' actual Saved Games location (including
            // OneDrive-redirected setups) and accept either variant.
            string savedGames = SavedGamesFolder();
            // The stable DCS folder is preferred over DCS.openbeta when both exist.
            string[] candidates = { Path.Combine(savedGames, "DCS"), Path.Combine(savedGames, "DCS.openbeta") };
            foreach (var path in candidates)
            {
                if (Directory.Exists(path))
                {
                    UpdateSettings(s => s.DcsSavedGamesPath = path);
                    return;
                }
            }
        }

        private static string SavedGamesFolder()
        {
            var known = new Guid("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4"); // FOLDERID_SavedGames
            IntPtr ptr = IntPtr.Zero;
            try
            {
                // Zero is S_OK. The returned buffer belongs to the caller and is freed with
                // FreeCoTaskMem in the finally block, even when it ends up unused.
                if (SHGetKnownFolderPath(known, 0, IntPtr.Zero, out ptr) == 0 && ptr != IntPtr.Zero)
                {
                    string? path = Marshal.PtrToStringUni(ptr);
                    if (!string.IsNullOrEmpty(path)) return path;
                }
            }
            catch { }
            finally { if (ptr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptr); }

            // If the known-folder lookup fails, fall back to the default Saved Games folder under
            // the user profile.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games");
        }

        private void AutoDetectDcsInstall()
        {
            // A valid saved install path is never overwritten by detection.
            if (FilePatcher.IsValidInstallPath(_settings.DcsInstallPath))
                return;

            var found = FilePatcher.DetectInstallPath();
            if (found != null)
                UpdateSettings(s => s.DcsInstallPath = found);
        }

        private void UpdateDcsPathStatus()
        {
            if (string.IsNullOrEmpty(_settings.DcsSavedGamesPath))
            {
                TxtDcsPathStatus.Text = "Not Set";
                TxtDcsPathStatus.Foreground = FindResource("App.TextSecondaryBrush") as System.Windows.Media.Brush
                    ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 177, 185)); // TextSecondary
            }
            else
            {
                var folderName = Path.GetFileName(_settings.DcsSavedGamesPath);
                TxtDcsPathStatus.Text = folderName;
                TxtDcsPathStatus.ToolTip = _settings.DcsSavedGamesPath;
                TxtDcsPathStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(192, 64, 0)); // Orange
            }
        }

        #endregion

        #region DCS Launch Watcher

        private void StartDcsLaunchWatcher()
        {
            // Idle poll while DCS isn't running.
            _dcsLaunchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _dcsLaunchTimer.Tick += DcsLaunchWatcher_Tick;
            _dcsLaunchTimer.Start();
        }

        private void DcsLaunchWatcher_Tick(object? sender, EventArgs e)
        {
            bool dcsRunning = false;
            try
            {
                // The process name is matched without its .exe extension. The Process objects are
                // only counted here and are disposed right away.
                var procs = Process.GetProcessesByName("DCS");
                dcsRunning = procs.Length > 0;
                foreach (var p in procs) p.Dispose();
            }
            catch { }

            if (dcsRunning && !_dcsDetected)
            {
                _dcsDetected = true;
                _repositionAttempts = 0;
                _inPlaceStreak = 0;
                _pullFinished = false;
                // Detection does not return, so the first pull is tried on the same tick that
                // notices DCS. From then on the checks run every 2 seconds.
                _dcsLaunchTimer!.Interval = TimeSpan.FromSeconds(2);
            }

            if (!dcsRunning && _dcsDetected)
            {
                // DCS closed, reset
                _dcsDetected = false;
                _repositionAttempts = 0;
                _inPlaceStreak = 0;
                _pullFinished = false;
                // Back to the idle 3 second poll. All three counters were cleared above, so the
                // next launch starts a full pull cycle.
                _dcsLaunchTimer!.Interval = TimeSpan.FromSeconds(3);
                return;
            }

            if (!_dcsDetected || !dcsRunning) return;

            // DCS is up. Keep re-checking the front panel window for the whole
            // session, so one that drifted is put back. One that is already in
            // place is counted rather than touched, and once it has settled a few
            // times in a row with Keep Pulling off we can stop.
            if (!_settings.AutoPullDcsWindow || _pullFinished) return;

            var result = TryRepositionDcsWindow();
            // Any result other than InPlace drops the streak back to zero, so it takes three
            // in-place ticks in a row. At the 2 second cadence, that settles about 6 seconds after
            // the first in-place check.
            _inPlaceStreak = result == PullResult.InPlace ? _inPlaceStreak + 1 : 0;

            if (!_settings.KeepPullingDcsWindow && _inPlaceStreak >= InPlaceChecksNeeded)
            {
                _pullFinished = true;
                // _dcsDetected stays true. This poll now only watches for DCS exiting, and a later
                // launch is only picked up after a tick has seen DCS gone.
                _dcsLaunchTimer!.Interval = TimeSpan.FromSeconds(3);
                return;
            }

            // This counts ticks, not actual moves. After 30 ticks at 2 seconds, about a minute,
            // the counter stops rising and every later tick falls through to the 10 second
            // cadence.
            if (_repositionAttempts < MaxRepositionAttempts)
            {
                _repositionAttempts++;
                return;
            }

            // Past the first attempts, keep going at a relaxed cadence, so a
            // window that wasn't up yet (user profile load, multiplayer connect)
            // still gets checked.
            _dcsLaunchTimer!.Interval = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// If several profiles are marked active, the first one stored wins.
        /// </summary>
        private MasterExportProfile? GetActiveExportProfile()
        {
            var store = new ExportConfigStore();
            var profiles = store.LoadAll();
            return profiles.FirstOrDefault(p => p.IsActive);
        }

        /// <summary>
        /// Where the DCS window should be, and how big it comes out. Read from an
        /// export profile that has actually been generated, falling back to the
        /// view calculators' math only when there isn't one yet.
        /// </summary>
        private bool GetDcsWindowTarget(MasterExportProfile profile,
            out int targetX, out int targetY, out int expectedW, out int expectedH)
        {
            // Every false return below leaves all four outputs at 0.
            targetX = targetY = expectedW = expectedH = 0;

            // The frame geometry the generated Lua is baked for is the window's
            // real size, so use it first.
            if (profile.GeneratedWidth > 0 && profile.GeneratedHeight > 0)
            {
                targetX = profile.GeneratedX;
                targetY = profile.GeneratedY;
                expectedW = profile.GeneratedWidth;
                expectedH = profile.GeneratedHeight;
                return true;
            }

            // Not generated yet: fall back to the calculators' math, which needs the
            // view sizes or at least one placed instrument.
            var allExports = profile.AircraftConfigs.SelectMany(ac => ac.Exports).ToList();
            // The fallback needs either both main view sizes or at least one placed export. With
            // neither, there is nothing to compute bounds from.
            if ((profile.MainViewWidth == 0 || profile.MainViewHeight == 0) && allExports.Count == 0)
                return false;

            var bounds = LuaGenerator.GetWindowBounds(profile, allExports);
            if (bounds.Width <= 0 || bounds.Height <= 0) return false;

            targetX = bounds.MinX;
            targetY = bounds.MinY;
            expectedW = bounds.Width;
            expectedH = bounds.Height;
            return true;
        }

        /// <summary>
        /// Finds DCS's front panel window, and moves it to slot 1 if it has drifted.
        /// A window already in place is left alone rather than moved, because
        /// SetWindowPos recalculates the window and resizes it, which looks like
        /// someone shrank the panel.
        /// </summary>
        private PullResult TryRepositionDcsWindow()
        {
            try
            {
                var profile = GetActiveExportProfile();
                if (profile == null) return PullResult.Skipped;

                if (!GetDcsWindowTarget(profile, out int targetX, out int targetY,
                        out int expectedW, out int expectedH))
                    return PullResult.Skipped;

                var procs = Process.GetProcessesByName("DCS");
                if (procs.Length == 0) return PullResult.Skipped;

                var dcsPids = new HashSet<uint>();
                foreach (var p in procs) { dcsPids.Add((uint)p.Id); p.Dispose(); }

                // Take the main window of the first DCS process that has one.
                IntPtr dcsHwnd = IntPtr.Zero;
                // The process list is fetched again for the window handle. Every Process object is
                // disposed, and the handle value is copied out before the break.
                foreach (var p in Process.GetProcessesByName("DCS"))
                {
                    if (p.MainWindowHandle != IntPtr.Zero) { dcsHwnd = p.MainWindowHandle; p.Dispose(); break; }
                    p.Dispose();
                }

                if (dcsHwnd == IntPtr.Zero)
                    return PullResult.NoWindow;

                // Never move or resize a minimized window. SetWindowPos still resizes
                // a minimized one, and it reads as the front panel window shrinking.
                if (DCSIsIconic(dcsHwnd) || !DCSGetWindowRect(dcsHwnd, out var rect))
                    return PullResult.NoWindow;

                // The window only counts as in place when both sides reach 90% of the expected
                // size. For 1920x1080 that means at least 1728x972. A window at the right spot but
                // smaller than that is reported as Moved without being touched, so the in-place
                // streak restarts and the watcher keeps checking.
                int curW = rect.Right - rect.Left;
                int curH = rect.Bottom - rect.Top;
                bool posMismatch = rect.Left != targetX || rect.Top != targetY;

                if (posMismatch)
                {
                    // Position only. SetWindowPos under DCS has a way of recalculating
                    // the window's size, so the size flags are left off to rule that out.
                    if (!DCSSetWindowPos(dcsHwnd, IntPtr.Zero, targetX, targetY, 0, 0,
                            SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE))
                        return PullResult.Skipped;

                    // The new position isn't read back here; the next tick checks it and, if it
                    // stuck, counts it as InPlace.
                    return PullResult.Moved;
                }

                // Already where it belongs. Telling this apart from "moved" lets the
                // launch watcher give up once the window has settled for good.
                return curW >= expectedW * 0.90 && curH >= expectedH * 0.90
                    ? PullResult.InPlace
                    : PullResult.Moved;
            }
            catch { return PullResult.Skipped; }
        }

        private void BtnRepositionDcs_Click(object sender, RoutedEventArgs e)
        {
            bool dcsRunning = false;
            try
            {
                var procs = Process.GetProcessesByName("DCS");
                dcsRunning = procs.Length > 0;
                foreach (var p in procs) p.Dispose();
            }
            catch { }

            if (!dcsRunning)
            {
                TxtDcsRepoStatus.Text = "DCS is not running";
                return;
            }

            var profile = GetActiveExportProfile();
            // This resolves the same target TryRepositionDcsWindow uses, only so its coordinates
            // can go in the status text.
            if (profile == null || !GetDcsWindowTarget(profile, out int targetX, out int targetY, out _, out _))
            {
                TxtDcsRepoStatus.Text = "Generate an export profile first";
                return;
            }

            var result = TryRepositionDcsWindow();
            TxtDcsRepoStatus.Text = result switch
            {
                // In place counts as a pull, not as nothingness: the window is at slot 1.
                PullResult.Moved or PullResult.InPlace => $"Pulled to ({targetX}, {targetY})",
                PullResult.NoWindow => "DCS window not found yet (or it's minimized)",
                _ => "Couldn't move the DCS window. Is DCS running as administrator?"
            };
        }

        #endregion

        #region Startup Restore

        /// <summary>
        /// Puts the monitors back into the locked layout when the app starts, so
        /// the state is right before anyone looks at it. It works while enforcing
        /// is off too.
        ///
        /// When the app went up with the login it tries after 5 seconds and again
        /// after 30, giving the shell time to settle. Launched by hand one try
        /// after 3 seconds is enough.
        /// </summary>
        private void RestoreLayoutOnStartup()
        {
            var s = AppSettings.Load();
            // Settings are read from disk here, and nothing is scheduled without a locked profile
            // name.
            if (!s.RestoreLayoutOnStart || string.IsNullOrEmpty(s.LockedProfileName)) return;

            // Each delay counts from the constructor, not from the previous try, so at logon the
            // two restores fire at 5 and 30 seconds after start. Every timer stops itself on its
            // first tick, so each fires exactly once.
            foreach (int delay in DCSExportManager.Services.StartupTaskService.LaunchedAtLogon ? new[] { 5, 30 } : new[] { 3 })
            {
                var startupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(delay) };
                startupTimer.Tick += (_, _) =>
                {
                    startupTimer.Stop();
                    try { DCSExportManager.Services.DisplayGuardService.Instance.RestoreOnce(); }
                    catch (Exception ex) { App.Log("Startup restore: " + ex); }
                };
                startupTimer.Start();
            }
        }

        #endregion

        #region Navigation

        private void BtnMonitorSetup_Click(object sender, RoutedEventArgs e)
        {
            // A fresh page is built on every click; the Navigated handler above keeps the previous
            // ones out of the back stack.
            MainFrame.Content = new MonitorSetupView();
        }

        private void BtnAircraftExports_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Content = new AircraftExportsView();
        }

        #endregion
    }
}
