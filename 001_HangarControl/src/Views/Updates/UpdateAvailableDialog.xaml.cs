/*
 * Shows the details of an available update and runs the install flow. The constructor stores the
 * update info and fills the text fields from it. The install click clears any skipped version and
 * saves a rollback point on a background thread, asking the user whether to continue if that
 * fails. It then downloads the update with progress reporting and passes the file to
 * UpdateService.InstallUpdate. If the user declines, the download fails or an exception occurs,
 * the buttons are re-enabled and the progress panel is hidden so the user can try again.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using HangarControl.Services.Updates;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Views.Updates
{
    public partial class UpdateAvailableDialog : Window
    {
        /// <summary>
        /// Set once in the constructor and read by LoadUpdateInfo and the install handler.
        /// </summary>
        private readonly UpdateInfo _updateInfo;

        public UpdateAvailableDialog(UpdateInfo updateInfo)
        {
            // Must run first, because the named controls that LoadUpdateInfo writes to do not
            // exist until the XAML is loaded.
            InitializeComponent();
            _updateInfo = updateInfo;
            // Runs after _updateInfo is assigned, because it reads every displayed value from that
            // field.
            LoadUpdateInfo();
        }

        private void LoadUpdateInfo()
        {
            string currentVersion = UpdateService.GetCurrentVersionShort();
            
            // Update UI with version info
            TxtVersionInfo.Text = $"Version {_updateInfo.LatestVersion} is now available (you have {currentVersion})";
            TxtVersion.Text = _updateInfo.LatestVersion;
            TxtReleaseDate.Text = _updateInfo.ReleaseDate.ToString("MMMM dd, yyyy");
            TxtFileSize.Text = FormatFileSize(_updateInfo.FileSizeBytes);
            // A null, empty or whitespace-only changelog is replaced with a generic line rather
            // than leaving the box blank.
            TxtChangelog.Text = string.IsNullOrWhiteSpace(_updateInfo.Changelog) 
                ? "Bug fixes and improvements" 
                : _updateInfo.Changelog;
        }

        private async void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disable buttons
                BtnInstall.IsEnabled = false;
                // Both buttons stay disabled for the whole run so a second click can't start a
                // parallel install, and every path that keeps the dialog open turns them back on.
                BtnLater.IsEnabled = false;
                
                // Show progress
                ProgressPanel.Visibility = Visibility.Visible;

                // A genuine update was chosen; clear any prior "skip this version".
                UpdateRollbackService.ClearSkippedVersion();

                // Snapshot the currently installed copy before it gets overwritten, so
                // it can be restored if this update goes wrong.
                ProgressBar.IsIndeterminate = true;
                TxtDownloadStatus.Text = "Saving a rollback point before updating...";
                // Stays null when the rollback point was saved; otherwise it holds the exception
                // message that is shown to the user below.
                string? rollbackError = null;
                try
                {
                    // A Progress<string> created here on the UI thread posts its callbacks back to
                    // that thread, so the status text can be set safely from the Task.Run worker.
                    var rollbackProgress = new Progress<string>(s => TxtDownloadStatus.Text = s);
                    string latest = _updateInfo.LatestVersion;
                    await Task.Run(() => UpdateRollbackService.CreateRollbackPoint(latest, rollbackProgress));
                }
                catch (Exception rbEx)
                {
                    // A failed rollback point does not abort the update; it is logged and the user
                    // decides what happens next.
                    rollbackError = rbEx.Message;
                    HangarControl.App.Logger?.LogWarning("UpdateDialog", "UPDATE-DIALOG-RB",
                        $"Rollback point could not be saved: {rbEx.Message}");
                }

                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = 0;

                if (rollbackError != null)
                {
                    // No is the default result, so only an explicit Yes continues the update
                    // without a rollback point.
                    var proceed = MessageBox.Show(this,
                        "HangarControl couldn't save a rollback point, so if this update causes " +
                        "a problem there would be no one click way back.\n\n" + rollbackError +
                        "\n\nUpdate anyway?",
                        "Rollback Point Not Saved",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    // Any answer other than Yes restores the dialog to its idle state and stops
                    // before downloading.
                    if (proceed != MessageBoxResult.Yes)
                    {
                        BtnInstall.IsEnabled = true;
                        BtnLater.IsEnabled = true;
                        ProgressPanel.Visibility = Visibility.Collapsed;
                        return;
                    }
                }

                // Create progress handler
                var progress = new Progress<int>(percent =>
                {
                    // Sets the bar and the percentage text on the dialog's UI thread.
                    Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = percent;
                        TxtDownloadStatus.Text = $"Downloading update... {percent}%";
                    });
                });

                // Download using the async method
                string? filePath = await UpdateService.DownloadUpdateAsync(_updateInfo, progress);

                // DownloadUpdateAsync signals a failed download with null rather than an
                // exception, and that case is handled in the else branch.
                if (filePath != null)
                {
                    // Install
                    UpdateService.InstallUpdate(filePath, this);
                }
                else
                {
                    MessageBox.Show(
                        this,
                        "Failed to download the update. Please try again later or download manually from the website.",
                        "Download Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );

                    // Re-enable buttons
                    BtnInstall.IsEnabled = true;
                    BtnLater.IsEnabled = true;

                    // Hide progress
                    ProgressPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from the download and the install steps; rollback errors
                // never reach here because the inner catch above handles them.
                HangarControl.App.Logger?.LogError("UpdateDialog", "UPDATE-DIALOG-001", $"Error during update installation: {ex.Message}");

                MessageBox.Show(
                    this,
                    $"An error occurred during the update process:\n\n{ex.Message}",
                    "Update Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                // Re-enable buttons
                BtnInstall.IsEnabled = true;
                BtnLater.IsEnabled = true;

                // Hide progress
                ProgressPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private static string FormatFileSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;

            // Divides by 1024 until the value drops below 1024 or reaches GB, so 1536 gives 1.5 KB
            // and 5242880 gives 5 MB. Values at or beyond a terabyte stay in GB, and negative
            // sizes stay in B.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }

            // The "0.##" format shows at most two decimals and drops trailing zeros, so 5.0 is
            // shown as 5.
            return $"{len:0.##} {sizes[order]}";
        }
    }
}
