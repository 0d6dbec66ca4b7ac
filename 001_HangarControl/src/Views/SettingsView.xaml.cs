/*
 * Builds the settings page. LoadLicence fills the licence status from TrialManager, and
 * LoadSettings fills the options and adds one folder row per path to _paths, whose order (nine
 * main folders, then MSFS 2020, MSFS 2024, X-Plane 12 and DCS) is what Save_Click and the install
 * buttons read by index. Registration calls the licence server, stores the result and starts the
 * licensed services when the new state allows it, while Save writes the UI options, the startup
 * task and all folders. Installs, backup and restore report through message boxes, and backup and
 * restore run their work on the thread pool while their buttons are disabled.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Licensing;
using HangarControl.Licensing.Trial;
using HangarControl.Services;
using HangarControl.Services.Caching;
using ModernWpf;

namespace HangarControl.Views
{
    /// <summary>
    /// The licensing page (register a licence key, or start the trial with an email only) and the
    /// application settings: theme, window and start-up behaviour, data and simulator folders,
    /// and the way to the logging settings.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Module name given to every log entry from this page.
        /// </summary>
        private const string MODULE_ID = "SettingsView";

        /// <summary>One folder row: its label, its text box, and where the value is kept.</summary>
        private sealed record PathRow(string Label, TextBox Box);

        /// <summary>
        /// One entry per AddPath call, in call order: indices 0 to 8 are the main folders and 9 to
        /// 12 the simulator folders.
        /// </summary>
        private readonly List<PathRow> _paths = new();
        /// <summary>
        /// True until the constructor finishes, so selecting the theme while loading doesn't apply
        /// and persist a theme.
        /// </summary>
        private bool _loading = true;

        public SettingsView()
        {
            InitializeComponent();
            LoadLicence();
            LoadSettings();
            _loading = false;
        }

        // ---- licence ------------------------------------------------------------------------

        private void LoadLicence()
        {
            var manager = new TrialManager();
            // The state is computed against App.TrialDays, while the stored licence data supplies
            // the email and the expiry.
            var state = manager.GetState(App.TrialDays);
            var data = manager.GetLicenseData();
            TxtEmail.Text = data?.Email ?? "";
            // A licence shows its expiry as a local short date when it has one; any kind other
            // than the three named gets the not-registered text.
            TxtLicenceStatus.Text = state.Kind switch
            {
                TrialStateKind.Licensed => "Licensed" + (data?.ExpiresAt is { } e ? $" until {e.ToLocalTime():d}." : "."),
                TrialStateKind.Active => $"Trial: {state.Days} day(s) left.",
                TrialStateKind.Expired => "The trial or licence has expired. Enter a licence key to continue.",
                _ => "Not registered. Enter your email to start the 5-day trial, or your email and licence key to activate.",
            };
        }

        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            var email = TxtEmail.Text.Trim();
            var key = TxtLicenceKey.Text.Trim();
            // An email is always needed; an empty key sends a trial request and a filled key a
            // licence activation.
            if (email.Length == 0)
            {
                TxtRegisterResult.Text = "Enter your email address.";
                return;
            }

            // Disabled during the request so a second click can't start another; the finally turns
            // it back on however the call ends.
            BtnRegister.IsEnabled = false;
            TxtRegisterResult.Text = "Contacting the licence server…";
            try
            {
                var manager = new TrialManager();
                var deviceId = manager.GetDeviceId();
                var response = key.Length == 0
                    ? await SimpleLicenseClient.ActivateTrialAsync(email, deviceId)
                    : await SimpleLicenseClient.ActivateLicenseAsync(email, key, deviceId);
                // The server's message is shown whether or not the activation succeeded.
                TxtRegisterResult.Text = response.Message;
                App.Logger?.LogInfo(MODULE_ID, "SV-REGISTER", $"Registration ({(key.Length == 0 ? "trial" : "licence")}): {response.Result}");
                // Nothing is saved for any result other than Success.
                if (response.Result != SimpleLicenseClient.ActivationResult.Success) return;

                // The expiry is stored in UTC, and the key is kept only for a licence, not for a
                // trial.
                manager.SaveLicenseData(new TrialManager.LicenseData
                {
                    IsTrial = response.IsTrial,
                    ExpiresAt = response.ExpiresAt?.ToUniversalTime(),
                    StartedAt = DateTime.UtcNow,
                    Email = email,
                    LicenseKey = response.IsTrial ? null : key,
                });
                // Only an active trial or a valid licence lifts restricted mode, by removing both
                // application properties and starting the licensed services.
                if (manager.GetState(App.TrialDays).Kind is TrialStateKind.Active or TrialStateKind.Licensed)
                {
                    Application.Current.Properties.Remove("RestrictedMode");
                    Application.Current.Properties.Remove("RestrictedReason");
                    (Application.Current as App)?.StartLicensedServices();
                }
                (Window.GetWindow(this) as MainWindow)?.UpdateTrialStatusDisplay();
                // Rereads the status text from the data just saved.
                LoadLicence();
            }
            finally
            {
                BtnRegister.IsEnabled = true;
            }
        }

        // ---- settings -----------------------------------------------------------------------

        private void LoadSettings()
        {
            // Index 1 is Light; any other current theme shows as index 0.
            CmbTheme.SelectedIndex = App.CurrentTheme == ApplicationTheme.Light ? 1 : 0;

            var ui = SettingsCache.Instance.GetUiSettings();
            ChkAlwaysOnTop.IsChecked = ui.AlwaysOnTop;
            ChkMinimizeToTray.IsChecked = ui.MinimizeToTray;
            ChkCloseToTray.IsChecked = ui.CloseToTray;
            ChkStartMinimized.IsChecked = ui.StartMinimized;
            ChkStartWithWindows.IsChecked = ui.StartWithWindows;
            ChkAutoStartService.IsChecked = ui.AutoStartService;
            // Read from the VR service rather than the settings cache; the checkbox writes it back
            // directly, not through Save.
            ChkVrHeadset.IsChecked = HangarControl.Services.VR.VrOverlayService.Instance.Enabled;

            var main = SettingsCache.Instance.GetMainSettings();
            var sim = SettingsCache.Instance.GetSimPaths();
            // The order of these calls fixes the indices PathText uses: 0 Profiles up to 8 MSFS
            // config profiles, then 9 MSFS 2020, 10 MSFS 2024, 11 X-Plane 12 and 12 DCS Saved
            // Games; adding or moving a row shifts every later index.
            AddPath("Profiles", main.ProfilesPath);
            AddPath("Calibration", main.CalibrationPath);
            AddPath("Snapshots", main.SnapshotPath);
            AddPath("App Hangar", main.AppHangarPath);
            AddPath("Device layouts", main.DeviceLayoutsPath);
            AddPath("Documentation", main.DocumentationPath);
            AddPath("Logging", main.LoggingPath);
            AddPath("Mods Hangar", main.ModsHangarPath);
            AddPath("MSFS config profiles", main.MsfsConfigProfilesPath);
            AddPath("MSFS 2020 Community", sim.Msfs2020Community);
            AddPath("MSFS 2024 Community", sim.Msfs2024Community);
            AddPath("X-Plane 12", sim.XPlane12Path);
            AddPath("DCS Saved Games", sim.DcsSavedGamesPath);
        }

        private void AddPath(string label, string? value)
        {
            // Each path gets a new auto-height grid row at the bottom, with label, box and browse
            // button in columns 0, 1 and 2.
            int row = PathGrid.RowDefinitions.Count;
            PathGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var text = new TextBlock { Text = label, Margin = new Thickness(0, 4, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            var box = new TextBox { Text = value ?? "", Margin = new Thickness(0, 2, 6, 2) };
            var browse = new Button { Content = "…", Width = 32, Margin = new Thickness(0, 2, 0, 2) };
            // The lambda captures this row's box and label, so each browse button fills its own
            // box and titles the dialog with its label.
            browse.Click += (_, _) =>
            {
                var dlg = new Microsoft.Win32.OpenFolderDialog { Title = label };
                if (dlg.ShowDialog(Window.GetWindow(this)) == true) box.Text = dlg.FolderName;
            };
            Grid.SetRow(text, row);
            Grid.SetRow(box, row); Grid.SetColumn(box, 1);
            Grid.SetRow(browse, row); Grid.SetColumn(browse, 2);
            PathGrid.Children.Add(text);
            PathGrid.Children.Add(box);
            PathGrid.Children.Add(browse);
            _paths.Add(new PathRow(label, box));
        }

        /// <summary>
        /// Trimmed text of the row at the given index; an index beyond the rows added throws.
        /// </summary>
        private string PathText(int index) => _paths[index].Box.Text.Trim();

        private void CmbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            // An item tagged "Light" picks Light and any other item picks Dark; the choice is
            // applied and persisted at once, outside Save.
            App.ApplyThemeAndPersist((CmbTheme.SelectedItem as ComboBoxItem)?.Tag as string == "Light"
                ? ApplicationTheme.Light : ApplicationTheme.Dark);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            try
            {
                var cache = SettingsCache.Instance;
                // The options are changed on the object from the cache and then saved back.
                var ui = cache.GetUiSettings();
                bool startWithWindows = ChkStartWithWindows.IsChecked == true;
                ui.AlwaysOnTop = ChkAlwaysOnTop.IsChecked == true;
                ui.MinimizeToTray = ChkMinimizeToTray.IsChecked == true;
                ui.CloseToTray = ChkCloseToTray.IsChecked == true;
                ui.StartMinimized = ChkStartMinimized.IsChecked == true;
                ui.AutoStartService = ChkAutoStartService.IsChecked == true;

                // The startup task is changed only when the box differs from the stored value; on
                // failure the stored value stays as it was and a warning is shown, while the other
                // settings are still saved.
                if (startWithWindows != ui.StartWithWindows)
                {
                    string error;
                    bool ok = startWithWindows
                        ? DCSExportManager.Services.StartupTaskService.Enable(out error)
                        : DCSExportManager.Services.StartupTaskService.Disable(out error);
                    if (ok) ui.StartWithWindows = startWithWindows;
                    else CustomMessageBox.Show(owner, "Start with Windows could not be changed.\n\n" + error, "Settings",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                cache.SaveUiSettings(ui);
                // Always-on-top is applied to the window right away.
                if (owner != null) owner.Topmost = ui.AlwaysOnTop;

                // Indices 0 to 8 are passed positionally in AddPath order, so that order and this
                // call's parameter order must agree.
                cache.SaveMainSettings(PathText(0), PathText(1), PathText(2), PathText(3), PathText(4),
                    PathText(5), PathText(6), PathText(7), PathText(8));
                // The simulator folders, indices 9 to 12.
                cache.SaveSimPaths(PathText(9), PathText(10), PathText(11), PathText(12));

                (owner as MainWindow)?.RefreshTraySettings();
                App.Logger?.LogInfo(MODULE_ID, "SV-SAVE", "Settings saved");
                CustomMessageBox.Show(owner, "Settings saved.", "Settings", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is logged and shown; the steps done before it
                // stay saved.
                App.Logger?.LogError(MODULE_ID, "SV-SAVE-FAIL", "Saving settings failed", ex);
                CustomMessageBox.Show(owner, "Settings could not be saved.\n\n" + ex.Message, "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ---- simulators ---------------------------------------------------------------------

        private void DetectMsfs_Click(object sender, RoutedEventArgs e)
        {
            // Only the boxes whose folder is detected change, and nothing is stored until Save.
            if (MsfsPathDetector.DetectMsfs2020Community() is { } c2020) _paths[9].Box.Text = c2020;
            if (MsfsPathDetector.DetectMsfs2024Community() is { } c2024) _paths[10].Box.Text = c2024;
        }

        private void InstallBridge_Click(object sender, RoutedEventArgs e) => RunInstall("MSFS bridge", () =>
        {
            // Uses the box text, so unsaved edits count; at least one Community folder is needed,
            // and each folder that is set gets the bridge for its simulator version.
            if (PathText(9).Length == 0 && PathText(10).Length == 0) throw new InvalidOperationException("Set a Community folder first.");
            if (PathText(9).Length > 0) BridgeInstaller.InstallOrUpdate(PathText(9), BridgeInstaller.SimVersion.MSFS2020);
            if (PathText(10).Length > 0) BridgeInstaller.InstallOrUpdate(PathText(10), BridgeInstaller.SimVersion.MSFS2024);
            return "The bridge is installed. Restart the simulator to load it.";
        });

        private void DeployDcs_Click(object sender, RoutedEventArgs e) => RunInstall("DCS plugin", () =>
        {
            // Reads the DCS Saved Games box, index 12; a failed result becomes an exception so
            // that RunInstall shows its message as a warning.
            var result = HangarControl.Services.DCS.DcsPluginDeploymentService.Deploy(PathText(12));
            if (!result.Success) throw new InvalidOperationException(result.Message);
            return result.Message;
        });

        private void InstallXPlane_Click(object sender, RoutedEventArgs e) => RunInstall("X-Plane plugin", () =>
        {
            // Reads the X-Plane 12 box, index 11.
            HangarControl.Services.XPlane.XPlanePluginInstaller.InstallOrUpdate(PathText(11));
            return "The plugin is installed. Restart X-Plane to load it.";
        });

        private void PmdgSdkBroadcast_Click(object sender, RoutedEventArgs e) => RunInstall("PMDG SDK Broadcast", () =>
        {
            var result = HangarControl.Services.Pmdg.PmdgIniTool.ApplySdkBroadcast();
            App.Logger?.LogInfo(MODULE_ID, "SV-PMDG-SDK", $"PMDG SDK Broadcast: {result.FoundIniFiles.Count} found, " +
                $"{result.UpdatedIniFiles.Count} updated, {result.SkippedIniFiles.Count} already on, {result.Errors.Count} failed");
            // With no options files found and no errors there is nothing to report, so this is
            // shown as a failure.
            if (result.FoundIniFiles.Count == 0 && result.Errors.Count == 0)
                throw new InvalidOperationException("No PMDG aircraft options were found. Load the aircraft in the simulator once, then try again.");
            var text = $"PMDG aircraft options found: {result.FoundIniFiles.Count}\nTurned on: {result.UpdatedIniFiles.Count}\n" +
                $"Already on: {result.SkippedIniFiles.Count}";
            if (result.Errors.Count > 0) text += "\n\nNot changed:\n" + string.Join("\n", result.Errors);
            // The reload hint appears only when at least one file was changed.
            return text + (result.UpdatedIniFiles.Count > 0 ? "\n\nReload the aircraft in the simulator to apply it." : "");
        });

        /// <summary>
        /// Runs install synchronously on the UI thread; the string it returns is the success
        /// message, and any exception becomes a logged warning showing its message.
        /// </summary>
        private void RunInstall(string what, Func<string> install)
        {
            var owner = Window.GetWindow(this);
            try
            {
                CustomMessageBox.Show(owner, install(), what, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning(MODULE_ID, "SV-INSTALL-FAIL", $"{what} install failed: {ex.Message}");
                CustomMessageBox.Show(owner, $"The {what} could not be installed.\n\n{ex.Message}", what,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ---- backup and restore -------------------------------------------------------------

        // A restore on a new PC, or a controller Windows gave a new id, is followed by this.
        private void ReconnectDevices_Click(object sender, RoutedEventArgs e) =>
            ControlBindings.ReconnectDevicesDialog.ShowFor(Window.GetWindow(this) ?? Application.Current.MainWindow);

        private async void Backup_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            SetBackupBusy(true, "Measuring your setup…");
            // The size estimate runs on the thread pool, then appears in the status line and in
            // the save dialog's title.
            long estimate = await Task.Run(HangarControl.Services.Backup.HcBackupService.EstimateBackupBytes);
            SetBackupBusy(false, $"A backup holds about {Tools.SnapshotManagerView.FormatBytes(estimate)} before compression.");

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = $"Back up HangarControl (about {Tools.SnapshotManagerView.FormatBytes(estimate)})",
                Filter = "HangarControl backup (*.zip)|*.zip",
                FileName = $"HangarControl-Backup-{DateTime.Now:yyyy-MM-dd}.zip",
            };
            // Cancelling leaves the estimate in the status line.
            if (dlg.ShowDialog(owner) != true) return;

            SetBackupBusy(true, "Backing up...");
            try
            {
                // Created on the UI thread, so reports from the worker update the status text
                // there.
                var progress = new Progress<string>(m => TxtBackupStatus.Text = m);
                var manifest = await Task.Run(() => HangarControl.Services.Backup.HcBackupService.CreateBackup(dlg.FileName, progress));
                App.Logger?.LogInfo(MODULE_ID, "SV-BACKUP", $"Backup written: {dlg.FileName}");
                // Files that were in use are left out of the backup and counted in the message.
                CustomMessageBox.Show(owner, $"Backed up {manifest.FileCount} files to\n{dlg.FileName}" +
                    (manifest.SkippedFiles.Count > 0 ? $"\n\n{manifest.SkippedFiles.Count} file(s) were in use and left out." : ""),
                    "Back up", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "SV-BACKUP-FAIL", "Backup failed", ex);
                TxtBackupStatus.Text = "The backup failed.";
                CustomMessageBox.Show(owner, "The backup could not be written.\n\n" + ex.Message, "Back up",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Null keeps the last status, either the last progress text or the failure line.
                SetBackupBusy(false, null);
            }
        }

        /// <summary>
        /// Stages the chosen backup (with a safety copy of the current setup), then starts a
        /// replacement copy and closes this one: the replacement applies the restore at its start.
        /// </summary>
        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Restore a HangarControl backup",
                Filter = "HangarControl backup (*.zip)|*.zip",
            };
            if (dlg.ShowDialog(owner) != true) return;

            HangarControl.Services.Backup.HcBackupService.BackupManifest manifest;
            // An unreadable or invalid file stops the restore with the reader's message.
            try { manifest = HangarControl.Services.Backup.HcBackupService.ReadManifest(dlg.FileName); }
            catch (Exception ex)
            {
                CustomMessageBox.Show(owner, ex.Message, "Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The question shows where, when and by which version the backup was made, and warns
            // when it comes from a newer version.
            var question = $"Restore this backup?\n\nMade {manifest.CreatedUtc.ToLocalTime():g} on {manifest.MachineName}" +
                $" by HangarControl {manifest.AppVersion}\n{manifest.FileCount} files, {Tools.SnapshotManagerView.FormatBytes(manifest.TotalBytes)}\n\n" +
                (HangarControl.Services.Backup.HcBackupService.IsFromNewerVersion(manifest) ? "It was made by a newer HangarControl than this one.\n\n" : "") +
                "Your current setup is saved first. HangarControl then restarts and replaces your profiles, devices and settings with the backup.";
            if (CustomMessageBox.Show(owner, question, "Restore", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            SetBackupBusy(true, "Preparing restore...");
            try
            {
                var progress = new Progress<string>(m => TxtBackupStatus.Text = m);
                // Staging runs on the thread pool and returns the path of the safety copy of the
                // current setup.
                string safety = await Task.Run(() => HangarControl.Services.Backup.HcBackupService.StageRestore(dlg.FileName, progress));
                App.Logger?.LogInfo(MODULE_ID, "SV-RESTORE", $"Restore staged from {dlg.FileName}");
                // When a replacement instance starts, this one shuts down so the replacement can
                // apply the restore; otherwise the user is told to restart by hand.
                if (HangarControl.Services.Backup.HcBackupService.LaunchReplacementInstance())
                {
                    Application.Current.Shutdown();
                    return;
                }
                CustomMessageBox.Show(owner, "The restore is ready. Close HangarControl and start it again to apply it.\n\n" +
                    $"Your current setup was saved to:\n{safety}", "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(MODULE_ID, "SV-RESTORE-FAIL", "Staging the restore failed", ex);
                CustomMessageBox.Show(owner, "The restore could not be prepared.\n\n" + ex.Message, "Restore",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The empty status clears the text.
                SetBackupBusy(false, "");
            }
        }

        /// <summary>A null status leaves the text as it is.</summary>
        private void SetBackupBusy(bool busy, string? status)
        {
            // Both buttons are switched together, so this page never runs a backup and a restore
            // at once.
            BtnBackup.IsEnabled = BtnRestore.IsEnabled = !busy;
            if (status != null) TxtBackupStatus.Text = status;
        }

        /// <summary>
        /// Applied immediately through the VR service, not kept for Save.
        /// </summary>
        private void ChkVrHeadset_Click(object sender, RoutedEventArgs e)
            => HangarControl.Services.VR.VrOverlayService.Instance.SetEnabled(ChkVrHeadset.IsChecked == true);

        private void LoggingSettings_Click(object sender, RoutedEventArgs e)
            => new LoggingSettingsWindow { Owner = Window.GetWindow(this) }.ShowDialog();

        private void Back_Click(object sender, RoutedEventArgs e)
            => (Window.GetWindow(this) as MainWindow)?.NavigateBack();
    }
}
