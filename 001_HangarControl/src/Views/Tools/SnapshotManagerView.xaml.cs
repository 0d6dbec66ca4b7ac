/*
 * Shows the snapshots from SnapshotService as grid rows of formatted text, each row keeping its
 * metadata so the buttons can act on the selection. Refresh re-reads the settings and the snapshot
 * list after every change. When the cleanup behaviour is PromptUser, OfferCleanup asks to delete
 * snapshots beyond the limits, both once the window has loaded and after a new snapshot is
 * created. Restore runs asynchronously behind a modeless progress dialog.
 */
using System;
using System.Linq;
using System.Windows;
using HangarControl.Models;
using HangarControl.Services;

namespace HangarControl.Views.Tools
{
    /// <summary>
    /// Lists the snapshots and creates, re-runs, restores and deletes them; opens the snapshot
    /// settings.
    /// </summary>
    public partial class SnapshotManagerView : Window
    {
        private readonly SnapshotService _service = new();

        /// <summary>
        /// The string fields are preformatted for display, and Snapshot is kept so Selected can
        /// return the metadata for the chosen row.
        /// </summary>
        private sealed record Row(SnapshotMetadata Snapshot, string Name, string Created, string Files, string Stored, string Description);

        public SnapshotManagerView()
        {
            InitializeComponent();
            Refresh();
            // The prompt waits until the window has loaded, so it appears over the list rather
            // than before it.
            Loaded += (_, _) => OfferCleanup();
        }

        private void Refresh()
        {
            var settings = _service.LoadSettings();
            TxtStorage.Text = $"Stored in: {settings.StorageLocation}";
            // Times are converted from UTC to local short date and time ("g"), and file counts use
            // group separators ("N0").
            SnapshotsGrid.ItemsSource = _service.ListSnapshots()
                .Select(s => new Row(s, s.Name, s.CreatedUtc.ToLocalTime().ToString("g"), s.FileCount.ToString("N0"),
                    FormatBytes(s.CompressedSizeBytes), s.Description))
                .ToList();
        }

        /// <summary>
        /// With "ask me" as the limit behaviour, offers to delete the snapshots beyond the limits.
        /// </summary>
        private void OfferCleanup()
        {
            var settings = _service.LoadSettings();
            if (settings.CleanupBehavior != CleanupBehavior.PromptUser) return;
            var beyond = _service.GetSnapshotsBeyondLimits(settings, 0);
            if (beyond.Count == 0) return;
            if (CustomMessageBox.Show(this,
                    $"{beyond.Count} snapshot(s) are beyond the limits set in Snapshot Settings:\n\n" +
                    string.Join("\n", beyond.Select(s => $"• {s.Name}")) + "\n\nDelete them now?",
                    "Snapshot Limits", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Deletes every listed snapshot after a single confirmation, then reloads the grid.
            foreach (var s in beyond) _service.DeleteSnapshot(s);
            Refresh();
        }

        private SnapshotMetadata? Selected => (SnapshotsGrid.SelectedItem as Row)?.Snapshot;

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            if (new CreateSnapshotDialog { Owner = this }.ShowDialog() == true)
            {
                Refresh();
                // Cleanup is offered only after a creation succeeds; re-running a snapshot does
                // not offer it.
                OfferCleanup();
            }
        }

        private void BtnRerun_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } snapshot) return;
            // Uses the preset name unless it is null, empty or "Custom". For example, PresetName
            // "Custom" with Name "Liveries" gives "Liveries".
            var baseName = snapshot.PresetName is { Length: > 0 } p && p != "Custom" ? p : snapshot.Name;
            if (new CreateSnapshotDialog(snapshot.Directories, baseName) { Owner = this }.ShowDialog() == true)
                Refresh();
        }

        private async void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } snapshot) return;
            if (CustomMessageBox.Show(this,
                    $"Restore '{snapshot.Name}'?\n\nIts {snapshot.FileCount:N0} files are written back to where they were taken from, " +
                    "replacing the current copies. Files added since then are left alone.",
                    "Restore Snapshot", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            var progressDialog = new SnapshotProgressDialog("Restoring Snapshot", snapshot.Name) { Owner = this };
            // Show rather than ShowDialog, so this handler can go on to await the restore while
            // the dialog stays visible.
            progressDialog.Show();
            try
            {
                // Created on the UI thread, so each report runs there and can update the dialog
                // directly.
                var progress = new Progress<SnapshotProgress>(p =>
                    progressDialog.UpdateProgress(p.FilesProcessed, p.TotalFiles, $"{p.RestorePhase}: {p.CurrentFile}"));
                await _service.RestoreSnapshotAsync(snapshot, progress);
                progressDialog.Close();
                CustomMessageBox.Show(this, $"'{snapshot.Name}' has been restored.", "Snapshot Restored",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The progress dialog is closed on both the success and the failure path before
                // any message appears.
                progressDialog.Close();
                CustomMessageBox.Show(this, $"Failed to restore the snapshot:\n\n{ex.Message}", "Restore Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not { } snapshot) return;
            if (CustomMessageBox.Show(this, $"Delete the snapshot '{snapshot.Name}'?", "Delete Snapshot",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                _service.DeleteSnapshot(snapshot);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Failed to delete the snapshot:\n\n{ex.Message}", "Delete Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs even when the delete failed, so the grid shows whatever the service now lists.
            Refresh();
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            if (new SnapshotSettingsDialog { Owner = this }.ShowDialog() == true)
                Refresh();
        }

        internal static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            // Divides by 1024 until the value is under 1024 or TB is reached, then keeps at most
            // one decimal: 1536 gives "1.5 KB", 5,000,000 gives 4.77 and so "4.8 MB", and 1023
            // stays "1023 B".
            while (size >= 1024 && unit < units.Length - 1) { size /= 1024; unit++; }
            return $"{size:0.#} {units[unit]}";
        }
    }
}
