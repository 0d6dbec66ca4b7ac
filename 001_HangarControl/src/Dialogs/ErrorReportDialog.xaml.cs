/*
 * Shows a saved crash report in a preview box and lets the user send or decline it. It records
 * consent and the remember-choice checkbox for the caller to read after the dialog closes. Send
 * disables its button and uploads through the shared HTTP crash reporter. The dialog then closes
 * with DialogResult true whether the upload worked or not. The local report file is deleted only
 * after a successful upload, and failures are logged as warnings.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Dialogs
{
    public partial class ErrorReportDialog : Window
    {
        /// <summary>
        /// The same path is used for the preview, the upload and the delete that follows a
        /// successful send.
        /// </summary>
        private readonly string _crashReportPath;
        private readonly ILogService _logService;

        /// <summary>
        /// Set true as soon as Send is clicked, before the upload runs, so it stays true even if
        /// sending fails.
        /// </summary>
        public bool UserConsented { get; private set; }
        public bool RememberChoice { get; private set; }

        public ErrorReportDialog(string crashReportPath, ILogService logService)
        {
            InitializeComponent();

            _crashReportPath = crashReportPath;
            _logService = logService;

            LoadReportPreview();
        }

        private void LoadReportPreview()
        {
            try
            {
                // A missing or unreadable file puts the exception message in the preview instead
                // of throwing out of the constructor.
                var content = File.ReadAllText(_crashReportPath);
                ReportPreviewTextBox.Text = content;
            }
            catch (Exception ex)
            {
                ReportPreviewTextBox.Text = $"Unable to load report preview: {ex.Message}";
            }
        }

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            UserConsented = true;
            RememberChoice = ChkRememberChoice.IsChecked ?? false;

            // Whitespace-only input trims to an empty string, which is passed to the uploader
            // unchanged.
            string? userEmail = UserEmailTextBox.Text?.Trim();

            BtnSend.IsEnabled = false;
            ProgressText.Text = "Sending crash report...";

            try
            {
                await SendCrashReportAsync(userEmail);
                MessageBox.Show(
                    "Thank you! Your crash report has been sent successfully.",
                    "Report Sent",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to send crash report: {ex.Message}\n\nThe report has been saved locally and you can manually send it later.",
                    "Send Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                _logService.LogWarning("ErrorReportDialog", "ERD-001", "Failed to send crash report", ex);
            }
            finally
            {
                // This runs in finally, so the dialog closes with true on both success and
                // failure; the caller can't learn the upload result from it.
                DialogResult = true;
                Close();
            }
        }

        private void BtnDontSend_Click(object sender, RoutedEventArgs e)
        {
            UserConsented = false;
            RememberChoice = ChkRememberChoice.IsChecked ?? false;

            DialogResult = false;
            Close();
        }

        private async System.Threading.Tasks.Task SendCrashReportAsync(string? userEmail)
        {
            _logService.LogVerbose("ErrorReportDialog", "ERD-001", "Starting crash report send via SMTP...");

            // Uses the shared crash-report pipeline.
            var success = await HttpCrashReporter.UploadCrashReportAsync(_crashReportPath, userEmail,
                msg => { if (msg != null && (msg.StartsWith("ERROR", StringComparison.Ordinal) || msg.StartsWith("WARNING", StringComparison.Ordinal))) _logService.LogWarning("ErrorReportDialog", "ERD-HTTP", msg); else _logService.LogVerbose("ErrorReportDialog", "ERD-HTTP", msg ?? string.Empty); });

            // A false result is turned into an exception so the click handler's catch shows the
            // failure message, and the report file stays on disk.
            if (!success)
            {
                throw new Exception("Failed to send crash report via SMTP. Report saved locally for retry.");
            }

            _logService.LogVerbose("ErrorReportDialog", "ERD-002", "Crash report uploaded successfully via HTTP");

            // A failed delete is only logged, so a report that was already sent doesn't become a
            // user-visible error.
            try
            {
                File.Delete(_crashReportPath);
            }
            catch (Exception deleteEx)
            {
                _logService.LogWarning("ErrorReportDialog", "ERD-003", $"Failed to delete crash report file after successful send: {deleteEx.Message}");
            }
        }

        private string GetAppVersion()
        {
            // Falls back to "Unknown" when the assembly name carries no version.
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
        }


        /// <summary>Best-effort read of the ReportDestination URL straight from settings.ini, for
        /// diagnostics that must not depend on the App singleton being initialized.</summary>
        private static string TryReadUrlFromSettings()
        {
            return LoggingSettingsStore.TryReadDestinationUrl();
        }
    }
}
