/*
 * Edits the app's shared logging settings object and persists it through the App's save call. On
 * first load the window builds one check box per log area and fills every control from the current
 * settings. While the user picks a mode, a status line and the Troubleshoot duration picker
 * update. Saving parses and clamps the form values, writes them back into the same settings
 * instance and closes the window only if the save succeeded. Other buttons open the log and outbox
 * folders, send queued reports, reset the crash-report preference or copy a support bundle to a
 * chosen file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Services;

namespace HangarControl.Views
{
    /// <summary>
    /// Window for configuring logging mode and per-area capture levels.
    /// </summary>
    public partial class LoggingSettingsWindow : Window
    {
        /// <summary>
        /// Source tag passed to every HcLog call from this window, paired with a per-action event
        /// code.
        /// </summary>
        private const string MODULE_ID = "LoggingSettingsWindow";

        /// <summary>
        /// Each box's Tag holds its LogArea value, which LoadSettings and SaveSettings read back to
        /// match boxes to setting entries.
        /// </summary>
        private readonly List<CheckBox> _areaBoxes = new();
        /// <summary>
        /// Set on the first Loaded event. It stops a later Loaded from rebuilding the boxes and
        /// reloading saved values over the user's edits. It also keeps the mode handler quiet until
        /// the form is filled.
        /// </summary>
        private bool _isLoaded;

        public LoggingSettingsWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded more than once for the same window, so only the first call
            // builds and loads.
            if (_isLoaded) return;
            _isLoaded = true;
            BuildAreaBoxes();
            LoadSettings();
        }

        private void BuildAreaBoxes()
        {
            AreaPanel.Children.Clear();
            _areaBoxes.Clear();
            // Each LogAreas entry gives the enum value, the label text and the tooltip text for
            // one box.
            foreach (var (area, display, explain) in LogAreas.All)
            {
                var cb = new CheckBox
                {
                    Content = display,
                    Tag = area,
                    ToolTip = explain,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 12, 10),
                };
                _areaBoxes.Add(cb);
                AreaPanel.Children.Add(cb);
            }
        }

        private void LoadSettings()
        {
            try
            {
                // This is the App's live settings instance, the same object SaveSettings later
                // changes in place.
                var settings = ((App)Application.Current).LoggingSettings;

                // Mode combo box
                CmbMode.SelectedIndex = settings.Mode switch
                {
                    LogMode.Detailed => 1,
                    LogMode.Troubleshoot => 2,
                    _ => 0, // Normal
                };
                // The duration picker always starts at its first entry, whatever timer is already
                // running.
                CmbTroubleshootDuration.SelectedIndex = 0;

                // Boosted areas
                foreach (var cb in _areaBoxes)
                {
                    var area = (LogArea)cb.Tag;
                    // Areas are stored by enum name, so a box is checked only when its name is in
                    // the list. A null list leaves every box unchecked.
                    cb.IsChecked = settings.BoostedAreas?.Contains(area.ToString()) == true;
                }

                // Retention and size
                TxtRetentionDays.Text = settings.RetentionDays.ToString();
                TxtMaxSizeMB.Text = settings.MaxTotalSizeMB.ToString();

                // Log folder display
                TxtLogFolder.Text = StoragePaths.LoggingRootPath();

                // Crash reporting
                ChkAutoSend.IsChecked = settings.AutoSendReports;

                // Setting CmbMode above already triggers UpdateModeStatus through the selection
                // handler, because _isLoaded is true by now. This call makes sure the status is
                // shown even if the index did not change.
                UpdateModeStatus();
            }
            catch (Exception ex)
            {
                // Errors are reported and logged but not rethrown, so the window still opens with
                // whatever controls were filled before the failure.
                MessageBox.Show(this, "Error loading settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                HcLog.Error(MODULE_ID, "LSW-LOAD", "Failed to load logging settings", ex);
            }
        }

        private void CmbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised before OnLoaded has run are ignored, so no status is built
            // from an unfilled form.
            if (!_isLoaded) return;
            UpdateModeStatus();
        }

        private void UpdateModeStatus()
        {
            var settings = ((App)Application.Current).LoggingSettings;
            var selectedMode = SelectedMode();
            // The duration label and picker show only while Troubleshoot is picked.
            var troubleshootPicked = selectedMode == LogMode.Troubleshoot;
            LblTroubleshootFor.Visibility = troubleshootPicked ? Visibility.Visible : Visibility.Collapsed;
            CmbTroubleshootDuration.Visibility = troubleshootPicked ? Visibility.Visible : Visibility.Collapsed;

            // The live countdown message is used only when Troubleshoot is both saved and
            // currently picked, with a stored end time.
            if (settings.Mode == LogMode.Troubleshoot && settings.TroubleshootUntilUtc.HasValue &&
                selectedMode == LogMode.Troubleshoot)
            {
                // For example, an end time 90.5 minutes away gives "about 91 minutes", and 20
                // seconds away gives 1. A time already passed falls through to the run-out
                // message.
                var remaining = settings.TroubleshootUntilUtc.Value - DateTime.UtcNow;
                TxtModeStatus.Text = remaining > TimeSpan.Zero
                    ? $"Troubleshoot is on now and goes back to Normal in about {Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} minutes. Saving restarts the timer."
                    : "Troubleshoot timer has run out. Saving starts it again.";
            }
            else if (troubleshootPicked)
            {
                TxtModeStatus.Text = "Troubleshoot writes a lot. It goes back to Normal on its own when the timer runs out.";
            }
            else if (selectedMode == LogMode.Detailed)
            {
                TxtModeStatus.Text = "Detailed is fine to leave on for a while, but files are several times larger than Normal.";
            }
            else
            {
                TxtModeStatus.Text = string.Empty;
            }
        }

        /// <summary>
        /// Maps the picked item's Tag string to a mode. No selection, a missing Tag or any other
        /// text gives Normal. LoadSettings picks by index 0, 1, 2 instead, so the item order must
        /// match Normal, Detailed, Troubleshoot.
        /// </summary>
        private LogMode SelectedMode() =>
            (CmbMode.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
            {
                "Detailed" => LogMode.Detailed,
                "Troubleshoot" => LogMode.Troubleshoot,
                _ => LogMode.Normal,
            };

        private void SaveSettings()
        {
            try
            {
                var app = (App)Application.Current;
                var settings = app.LoggingSettings;

                // Mode
                settings.Mode = SelectedMode();

                // Troubleshoot is timed: (re)starting it resets the timer.
                // Any other mode saving clears a stale timer.
                if (settings.Mode == LogMode.Troubleshoot)
                {
                    // A missing or non-numeric duration Tag falls back to 1 hour. The value is
                    // then clamped to 1–24, so a Tag of 48 gives 24 hours from now.
                    if (!int.TryParse((CmbTroubleshootDuration.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var hours)) hours = 1;
                    settings.TroubleshootUntilUtc = DateTime.UtcNow.AddHours(Math.Clamp(hours, 1, 24));
                }
                else
                {
                    settings.TroubleshootUntilUtc = null;
                }

                // Boosted areas
                var boosted = new List<string>();
                foreach (var cb in _areaBoxes)
                    if (cb.IsChecked == true)
                        boosted.Add(((LogArea)cb.Tag).ToString());
                // The whole list is replaced, so unchecked areas drop out and an empty list means
                // no boosted areas.
                settings.BoostedAreas = boosted;

                // Retention and size
                if (!int.TryParse(TxtRetentionDays.Text?.Trim(), out var days)) days = 3;
                settings.RetentionDays = Math.Clamp(days, 1, 30);

                // Blank or non-numeric input gives 100 MB. The result is then clamped to 10–2000,
                // so "5" saves 10.
                if (!int.TryParse(TxtMaxSizeMB.Text?.Trim(), out var mb)) mb = 100;
                settings.MaxTotalSizeMB = Math.Clamp(mb, 10, 2000);

                // Crash reporting
                settings.AutoSendReports = ChkAutoSend.IsChecked == true;
                // Turning auto-send on clears NeverSendReports, so the two preferences are never
                // both set by a save.
                if (settings.AutoSendReports)
                    settings.NeverSendReports = false;

                // Save via the app
                app.SaveLoggingSettings();

                HcLog.Info(MODULE_ID, "LSW-SAVE",
                    $"Logging settings saved: mode {settings.Mode}, boosted [{string.Join(", ", boosted)}], keep {settings.RetentionDays} days, cap {settings.MaxTotalSizeMB} MB");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error saving settings: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                HcLog.Error(MODULE_ID, "LSW-SAVE-FAIL", "Failed to save logging settings", ex);
                // Rethrowing lets Save_Click skip setting DialogResult and closing, so the window
                // stays open after a failed save.
                throw;
            }
        }

        /// <summary>
        /// Only unchecks the boxes. Nothing is stored until Save.
        /// </summary>
        private void ClearAreas_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _areaBoxes) cb.IsChecked = false;
        }

        /// <summary>
        /// Clears both crash-report flags and saves at once, independent of the Save button, so the
        /// user is asked again at the next crash.
        /// </summary>
        private void ResetCrashPreference_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = (App)Application.Current;
                var settings = app.LoggingSettings;
                settings.AutoSendReports = false;
                settings.NeverSendReports = false;
                ChkAutoSend.IsChecked = false;
                app.SaveLoggingSettings();
                MessageBox.Show(this,
                    "Crash report preference has been reset.\n\n" +
                    "The next time a crash occurs, you will be asked whether to send the report.",
                    "Preference Reset", MessageBoxButton.OK, MessageBoxImage.Information);
                HcLog.Info(MODULE_ID, "LSW-CRASHPREF", "Crash report preference reset");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to reset preference:\n\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                HcLog.Error(MODULE_ID, "LSW-CRASHPREF-FAIL", "Failed to reset crash preference", ex);
            }
        }

        private async void SendPendingReports_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            // The button stays disabled during the await so a second click can't start another
            // send. It is re-enabled in finally whether the send succeeds or throws.
            btn.IsEnabled = false;
            try
            {
                // The send runs with CancellationToken.None, so closing this window does not
                // cancel it.
                var sent = await ((App)Application.Current).ReportOutbox.TrySendPendingAsync(CancellationToken.None);
                MessageBox.Show(this, $"Successfully sent {sent} report(s).", "Reports Sent",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                HcLog.Info(MODULE_ID, "LSW-OUTBOX", $"Sent {sent} pending report(s)");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to send reports:\n\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                HcLog.Error(MODULE_ID, "LSW-OUTBOX-FAIL", "Failed to send pending reports", ex);
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        private void OpenOutbox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var outboxPath = System.IO.Path.Combine(StoragePaths.LoggingRootPath(), "Outbox");
                // The folder is created first so the shell always has an existing folder to open.
                if (!System.IO.Directory.Exists(outboxPath))
                    System.IO.Directory.CreateDirectory(outboxPath);

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = outboxPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to open outbox folder:\n\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                HcLog.Error(MODULE_ID, "LSW-OUTBOX-OPEN", "Failed to open outbox", ex);
            }
        }

        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var logPath = StoragePaths.LoggingRootPath();
                if (!System.IO.Directory.Exists(logPath))
                    System.IO.Directory.CreateDirectory(logPath);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = logPath,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to open logs folder:\n\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                HcLog.Error(MODULE_ID, "LSW-FOLDER-OPEN", "Failed to open logs folder", ex);
            }
        }

        private async void CreateSupportBundle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            try
            {
                // The destination is chosen before the bundle is built. The default name uses the
                // local time, for example HangarControl_SupportBundle_2024-05-01_142530.zip.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save Support Bundle",
                    Filter = "ZIP files (*.zip)|*.zip",
                    FileName = $"HangarControl_SupportBundle_{DateTime.Now:yyyy-MM-dd_HHmmss}.zip",
                    DefaultExt = ".zip",
                };
                if (dialog.ShowDialog() == true)
                {
                    var bundlePath = await ((App)Application.Current).LogService.CreateSupportBundleAsync();
                    // A null, empty or missing bundle path shows an error box but is not logged,
                    // unlike a thrown exception.
                    if (!string.IsNullOrEmpty(bundlePath) && System.IO.File.Exists(bundlePath))
                    {
                        // The built bundle is copied to the chosen file, and an existing file
                        // there is overwritten.
                        System.IO.File.Copy(bundlePath, dialog.FileName, true);
                        var result = MessageBox.Show(this,
                            "Support bundle created.\n\n" + dialog.FileName + "\n\nOpen the folder?",
                            "Support Bundle Created", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        if (result == MessageBoxResult.Yes)
                        {
                            var folder = System.IO.Path.GetDirectoryName(dialog.FileName);
                            if (!string.IsNullOrEmpty(folder))
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = folder,
                                    UseShellExecute = true,
                                });
                        }
                    }
                    else
                    {
                        MessageBox.Show(this, "Failed to create support bundle.", "Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to create support bundle:\n\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                HcLog.Error(MODULE_ID, "LSW-BUNDLE-FAIL", "Failed to create support bundle", ex);
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // SaveSettings has already shown and logged any error before rethrowing. The empty
                // catch just keeps the window open in that case.
                SaveSettings();
                DialogResult = true;
                Close();
            }
            catch { }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void MinimizeWindow_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeWindow_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            // The title-bar close button behaves like Cancel, so nothing entered since opening is
            // saved.
            DialogResult = false;
            Close();
        }
    }
}
