/*
 * Fills the snapshot dialog's controls from the snapshot settings held by SnapshotService and from
 * the storage path kept in the main settings cache, then writes both back when Save is pressed.
 * LoadSettings runs once from the constructor. RefreshPresetsList rebuilds one radio button per
 * preset and tracks the checked preset in _selectedPresetName, which the delete handler reads.
 * Save first checks the storage path by creating the folder and writing and deleting a test file,
 * and stores nothing if that fails. It then reloads the snapshot settings, overwrites only the
 * limit, cleanup and compression fields, and hands every main setting back unchanged except the
 * snapshot path.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using HangarControl.Models;
using HangarControl.Services;
using HangarControl.Services.Caching;
using Ookii.Dialogs.Wpf;

namespace HangarControl.Views.Tools
{
    public partial class SnapshotSettingsDialog : Window
    {
        private readonly SnapshotService _snapshotService;
        /// <summary>
        /// Name of the checked preset, or null when none is checked; it is cleared on every list
        /// rebuild and set by each radio button's Checked handler.
        /// </summary>
        private string? _selectedPresetName;
        
        public SnapshotSettingsDialog()
        {
            InitializeComponent();
            
            // Must be assigned before LoadSettings, which reads settings through it.
            _snapshotService = new SnapshotService();
            
            LoadSettings();
        }

        private void LoadSettings()
        {
            var settings = _snapshotService.LoadSettings();
            var mainSettings = SettingsCache.Instance.GetMainSettings();

            // Snapshot storage location (from Settings > Preferences)
            TxtSnapshotPath.Text = string.IsNullOrWhiteSpace(mainSettings.SnapshotPath) 
                ? SettingsStore.Defaults().SnapshotPath 
                : mainSettings.SnapshotPath;

            // Limits
            ChkLimitCount.IsChecked = settings.MaxSnapshotCount > 0;
            // A stored value of zero or less means no limit, so the box is unchecked and the text
            // shows a fallback of 10, giving a starting value if the limit is switched on later.
            TxtMaxCount.Text = settings.MaxSnapshotCount > 0 ? settings.MaxSnapshotCount.ToString() : "10";
            
            ChkLimitAge.IsChecked = settings.MaxAgeDays > 0;
            TxtMaxAge.Text = settings.MaxAgeDays > 0 ? settings.MaxAgeDays.ToString() : "90";
            
            ChkLimitSize.IsChecked = settings.MaxStorageSizeBytes > 0;
            // Bytes are shown as whole gigabytes, e.g. 53687091200 / 1073741824 = 50, shown as
            // "50"; "F0" rounds any fraction to a whole number.
            var sizeGb = settings.MaxStorageSizeBytes / (1024.0 * 1024.0 * 1024.0);
            TxtMaxSize.Text = settings.MaxStorageSizeBytes > 0 ? sizeGb.ToString("F0") : "50";

            // Cleanup behavior
            switch (settings.CleanupBehavior)
            {
                // A stored value that matches no case sets no radio button here, and Save then
                // keeps the stored value because its if-chain assigns only when one button is
                // checked.
                case CleanupBehavior.DeleteOldest:
                    RbDeleteOldest.IsChecked = true;
                    break;
                case CleanupBehavior.PromptUser:
                    RbPrompt.IsChecked = true;
                    break;
                case CleanupBehavior.PreventNew:
                    RbPrevent.IsChecked = true;
                    break;
            }

            // Compression
            ChkCompress.IsChecked = settings.CompressEnabled;
            ChkSkipCompressed.IsChecked = settings.SkipCompressedFiles;

            // Presets
            RefreshPresetsList(settings);
        }

        private void RefreshPresetsList(SnapshotSettings? settings = null)
        {
            // Null means read the settings again; LoadSettings passes its own copy so the service
            // is read only once.
            settings ??= _snapshotService.LoadSettings();
            
            // The old radio buttons are discarded, so the selection and the delete button are
            // reset to match an empty choice.
            PresetsList.Items.Clear();
            _selectedPresetName = null;
            BtnDeletePreset.IsEnabled = false;
            
            foreach (var preset in settings.Presets)
            {
                // Tag carries the preset so the Checked handler can find it, and the shared
                // GroupName makes the buttons mutually exclusive.
                var radioButton = new System.Windows.Controls.RadioButton
                {
                    GroupName = "Presets",
                    Margin = new Thickness(0, 0, 0, 6),
                    Tag = preset
                };
                
                var stackPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
                var nameText = new System.Windows.Controls.TextBlock 
                { 
                    Text = (preset.IsBuiltIn ? "🔒 " : "📋 ") + preset.Name,
                    FontSize = 12,
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E0E0E0")),
                    FontWeight = preset.IsBuiltIn ? FontWeights.Normal : FontWeights.SemiBold
                };
                // Singular or plural wording, e.g. 1 gives "1 directory" and 3 gives "3
                // directories".
                var infoText = new System.Windows.Controls.TextBlock 
                { 
                    Text = $"{preset.Directories.Count} director{(preset.Directories.Count == 1 ? "y" : "ies")}" + (preset.IsBuiltIn ? " (built-in)" : " (custom)"),
                    FontSize = 10,
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#999999"))
                };
                
                stackPanel.Children.Add(nameText);
                stackPanel.Children.Add(infoText);
                radioButton.Content = stackPanel;
                
                // Only custom presets can be deleted, so the delete button is enabled only when
                // the checked preset is not built in.
                radioButton.Checked += (s, e) => {
                    if (s is System.Windows.Controls.RadioButton rb && rb.Tag is SnapshotPreset p)
                    {
                        _selectedPresetName = p.Name;
                        BtnDeletePreset.IsEnabled = !p.IsBuiltIn;
                    }
                };
                
                PresetsList.Items.Add(radioButton);
            }
        }

        private void BtnDeletePreset_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedPresetName))
                return;
            
            // Settings are read again and the preset is matched by name, so the removal acts on
            // the same instance that is then saved; if names repeat, the first match is removed.
            var settings = _snapshotService.LoadSettings();
            var preset = settings.Presets.FirstOrDefault(p => p.Name == _selectedPresetName);
            
            // Checks again for a built-in preset, apart from the button's enabled state.
            if (preset == null || preset.IsBuiltIn)
                return;
            
            var result = CustomMessageBox.Show(
                this,
                $"Delete the preset '{preset.Name}'?\n\nThis will not affect any existing snapshots.",
                "Delete Preset",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
                
            if (result != MessageBoxResult.Yes)
                return;
            
            settings.Presets.Remove(preset);
            _snapshotService.SaveSettings(settings);
            // The rebuild clears the selection and disables the delete button again.
            RefreshPresetsList(settings);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validate path first before saving anything
                var path = TxtSnapshotPath.Text.Trim();
                // The text is trimmed first, so a path made only of spaces is rejected here.
                if (string.IsNullOrWhiteSpace(path))
                {
                    CustomMessageBox.Show(this, 
                        "Snapshot storage location cannot be empty.",
                        "Invalid Path",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                
                // CreateDirectory has no effect on an existing folder; any failure while creating
                // it, writing the ".write_test" file or deleting it is treated as an unusable
                // location, and nothing is saved.
                try
                {
                    // Try to create the directory to validate the path
                    Directory.CreateDirectory(path);
                    
                    // Try to write a test file to verify write permissions
                    var testFile = Path.Combine(path, ".write_test");
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);
                }
                catch
                {
                    CustomMessageBox.Show(this,
                        $"Cannot write to the selected location:\n\n{path}\n\nPlease choose a different location or check folder permissions.",
                        "Invalid Path",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                
                // Loading a fresh copy keeps the presets and any fields this dialog does not edit.
                var settings = _snapshotService.LoadSettings();
                
                // Limits
                if (ChkLimitCount.IsChecked == true && int.TryParse(TxtMaxCount.Text, out var maxCount))
                    settings.MaxSnapshotCount = maxCount;
                else
                    settings.MaxSnapshotCount = 0;
                    
                // An unchecked box or text that does not parse stores 0, which LoadSettings reads
                // back as no limit, e.g. a checked age limit with text "abc" saves 0.
                if (ChkLimitAge.IsChecked == true && int.TryParse(TxtMaxAge.Text, out var maxAge))
                    settings.MaxAgeDays = maxAge;
                else
                    settings.MaxAgeDays = 0;
                    
                // Gigabytes become bytes, and fractions are allowed, e.g. 50 gives 53687091200 and
                // 1.5 gives 1610612736.
                if (ChkLimitSize.IsChecked == true && double.TryParse(TxtMaxSize.Text, out var maxSizeGb))
                    settings.MaxStorageSizeBytes = (long)(maxSizeGb * 1024 * 1024 * 1024);
                else
                    settings.MaxStorageSizeBytes = 0;

                // Cleanup behavior
                if (RbDeleteOldest.IsChecked == true)
                    settings.CleanupBehavior = CleanupBehavior.DeleteOldest;
                else if (RbPrompt.IsChecked == true)
                    settings.CleanupBehavior = CleanupBehavior.PromptUser;
                else if (RbPrevent.IsChecked == true)
                    settings.CleanupBehavior = CleanupBehavior.PreventNew;

                // Compression
                settings.CompressEnabled = ChkCompress.IsChecked == true;
                settings.SkipCompressedFiles = ChkSkipCompressed.IsChecked == true;

                // Snapshot settings are stored before the main settings, so if the later save
                // throws, these changes stay stored and the error message is shown.
                _snapshotService.SaveSettings(settings);

                // Save snapshot path to the main settings (Settings > Preferences)
                var currentMainSettings = SettingsCache.Instance.GetMainSettings();
                // Every argument is the current value except the third, which is the path checked
                // above.
                SettingsCache.Instance.SaveMainSettings(
                    currentMainSettings.ProfilesPath,
                    currentMainSettings.CalibrationPath,
                    path, // Save the validated path
                    currentMainSettings.AppHangarPath,
                    currentMainSettings.DeviceLayoutsPath,
                    currentMainSettings.DocumentationPath,
                    currentMainSettings.LoggingPath,
                    currentMainSettings.ModsHangarPath,
                    currentMainSettings.MsfsConfigProfilesPath);

                CustomMessageBox.Show(this, "Settings have been saved successfully.", "Settings Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reached only after both saves succeed, so a true result tells the caller the
                // settings were stored.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure from loading, saving or showing the message lands here, and the
                // dialog stays open so the user can retry.
                CustomMessageBox.Show(this, $"Failed to save settings:\n\n{ex.Message}", "Save Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving; DialogResult is left unset.
            Close();
        }

        private void BtnBrowseSnapshot_Click(object sender, RoutedEventArgs e)
        {
            // The browser opens at the path now in the text box.
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "Select snapshot storage location",
                UseDescriptionForTitle = true,
                SelectedPath = TxtSnapshotPath.Text
            };

            if (dialog.ShowDialog(this) == true)
            {
                // The text changes only when the user confirms a folder; the choice is not checked
                // until Save.
                TxtSnapshotPath.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Enables dragging the window by the title bar
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so the move starts only for a left-button
            // press.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                this.DragMove();
            }
        }
    }
}
