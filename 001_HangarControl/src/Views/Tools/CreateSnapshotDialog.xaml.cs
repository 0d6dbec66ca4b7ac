/*
 * Lets the user put together a list of files and directories and create a snapshot of them through
 * SnapshotService. The list can come from stored presets, from file and folder pickers, or from an
 * earlier snapshot's directory list. The _selectedDirectories list is the shared state: every add,
 * remove or preset pick redraws the list, re-estimates the size and re-checks whether Create is
 * allowed. _selectedPresetName records whether the list still matches a preset; any manual edit
 * resets it to "Custom". A successful create or "save as preset" writes the current list back into
 * that preset in the settings.
 */
using HangarControl.Models;
using HangarControl.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ookii.Dialogs.Wpf;
using System.Windows.Media;
using HangarControl.Helpers;

namespace HangarControl.Views.Tools
{
    public partial class CreateSnapshotDialog : Window
    {
        /// <summary>
        /// One service instance per dialog; the settings are reloaded from it on each use rather
        /// than kept in a field.
        /// </summary>
        private readonly SnapshotService _snapshotService;
        /// <summary>
        /// "Custom" marks a list that belongs to no preset. Any other value names the preset that
        /// BtnCreate_Click overwrites with the current list after a successful create.
        /// </summary>
        private string _selectedPresetName = "Custom";
        /// <summary>
        /// The working list that is drawn, estimated, validated and handed to the snapshot service.
        /// It is created empty in both constructors and never replaced.
        /// </summary>
        private readonly List<SnapshotDirectory> _selectedDirectories;

        /// <summary>
        /// With a null or empty presetName the form starts empty. Otherwise the matching preset is
        /// applied as if its button had been clicked, and an unknown name is ignored.
        /// </summary>
        public CreateSnapshotDialog(string presetName = null)
        {
            InitializeComponent();
            
            _snapshotService = new SnapshotService();
            _selectedDirectories = new List<SnapshotDirectory>();
            
            // Preset buttons must exist before SelectPreset runs. The size and space labels are
            // filled first so the empty state shows its hint text even when no preset matches.
            LoadPresets();
            UpdateEstimatedSize();
            UpdateAvailableSpace();
            
            // Select preset if specified
            if (!string.IsNullOrEmpty(presetName))
            {
                SelectPreset(presetName);
            }
        }

        /// <summary>
        /// Constructor for re-creating a snapshot from an existing snapshot's directory list.
        /// Pre-populates the form with the original snapshot's paths that still exist.
        /// </summary>
        public CreateSnapshotDialog(List<SnapshotDirectory> directories, string baseName)
        {
            // Builds a fresh list rather than reusing the caller's objects, so editing this form
            // leaves the source snapshot's entries untouched.
            InitializeComponent();

            _snapshotService = new SnapshotService();
            _selectedDirectories = new List<SnapshotDirectory>();

            LoadPresets();

            // Pre-populate directories from the original snapshot
            foreach (var dir in directories)
            {
                // Checks files and directories separately, going by IsFile. Entries whose path no
                // longer exists are dropped from the pre-filled list.
                var exists = dir.IsFile ? File.Exists(dir.Path) : Directory.Exists(dir.Path);
                if (!exists)
                    continue;
                // Display names saved earlier may carry the " (will be created)" marker, possibly
                // more than once.
                var displayName = dir.DisplayName;
                // Strip any pre-existing suffix to avoid doubling
                var suffix = " (will be created)";
                // Removes the marker repeatedly until none is left. For example, "Logs (will be
                // created) (will be created)" becomes "Logs".
                while (displayName.EndsWith(suffix))
                    displayName = displayName[..^suffix.Length];

                _selectedDirectories.Add(new HangarControl.Models.SnapshotDirectory
                {
                    Path = dir.Path,
                    RecursionDepth = dir.RecursionDepth,
                    IsFile = dir.IsFile,
                    DisplayName = exists ? displayName : displayName + suffix
                });
            }

            // Pre-populate name as a re-run
            TxtName.Text = $"{baseName} - {DateTime.Now:MMM dd, yyyy HH:mm}";
            // The name field gets the base name plus the current time, for example "Nightly - Mar
            // 04, 2025 14:30", so a re-run is not mistaken for the original.
            TxtDescription.Text = $"Re-run of: {baseName}";
            // A re-run is tied to no preset, so creating it will not overwrite any preset's
            // directory list.
            _selectedPresetName = "Custom";

            RefreshDirectoryList();
            UpdateEstimatedSize();
            UpdateAvailableSpace();
            // Called explicitly so the Create button reflects the pre-filled name and list as soon
            // as the dialog opens.
            ValidateForm();
        }

        /// <summary>
        /// Appends one button per preset to PresetsPanel without clearing it first. Callers that
        /// reload must clear the panel themselves, as BtnSaveAsPreset_Click does.
        /// </summary>
        private void LoadPresets()
        {
            var settings = _snapshotService.LoadSettings();

            foreach (var preset in settings.Presets)
            {
                // The preset object is kept in Tag so the click handler can tell which preset was
                // pressed.
                var presetButton = new Button
                {
                    Content = $"📋 {preset.Name}",
                    Height = 36,
                    Margin = new Thickness(0, 0, 0, 8),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 0, 12, 0),
                    Background = ThemePalette.Bg(0x1A,0x1A,0x1A),
                    Foreground = ThemePalette.Fg(0xE0,0xE0,0xE0),
                    BorderBrush = ThemePalette.Line(0x33,0x33,0x33),
                    BorderThickness = new Thickness(1),
                    Tag = preset
                };
                
                presetButton.Click += PresetButton_Click;
                PresetsPanel.Items.Add(presetButton);
            }
        }

        /// <summary>
        /// Ignores clicks from any sender that is not a Button carrying a SnapshotPreset in Tag.
        /// </summary>
        private void PresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is SnapshotPreset preset)
            {
                SelectPreset(preset.Name);
            }
        }

        /// <summary>
        /// Looks the preset up by exact, case-sensitive name in freshly loaded settings, so a stale
        /// button still applies the stored version.
        /// </summary>
        private void SelectPreset(string presetName)
        {
            var preset = _snapshotService.LoadSettings().Presets
                .FirstOrDefault(p => p.Name == presetName);
            
            // An unknown name changes nothing, including the form fields and the preset marker.
            if (preset == null) return;
            
            // From here on, a successful create writes the whole current list back into this
            // preset. That list includes any entries added before the preset was picked.
            _selectedPresetName = preset.Name;
            
            // Auto-generate name
            TxtName.Text = $"{preset.Name} - {DateTime.Now:MMM dd, yyyy HH:mm}";
            // The preset overwrites any description and compression choice already entered.
            TxtDescription.Text = preset.Description;
            ChkCompress.IsChecked = preset.Compress;
            
            // Load preset directories (merge with existing, don't remove custom dirs)
            var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Merges rather than replaces: entries already in the list stay, and preset paths are
            // added only when missing.
            foreach (var dir in preset.Directories)
            {
                // The duplicate test ignores case, so "C:\Data" and "c:\data" count as the same
                // path.
                existingPaths.Add(dir.Path);
                
                // Only add if not already in list
                if (!_selectedDirectories.Any(d => d.Path.Equals(dir.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    // Paths that do not exist yet are kept but get the " (will be created)" marker
                    // in their display name. Saves strip the marker again before writing presets.
                    _selectedDirectories.Add(new SnapshotDirectory
                    {
                        Path = dir.Path,
                        RecursionDepth = dir.RecursionDepth,
                        IsFile = dir.IsFile,
                        DisplayName = !(dir.IsFile ? File.Exists(dir.Path) : Directory.Exists(dir.Path)) ? dir.DisplayName + " (will be created)" : dir.DisplayName
                    });
                }
            }
            
            RefreshDirectoryList();
            UpdateEstimatedSize();
            ValidateForm();
        }

        /// <summary>
        /// Multi-select picker. Each chosen file is added as an individual-file entry, and paths
        /// already in the list are skipped quietly.
        /// </summary>
        private void BtnAddFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select file to include in snapshot",
                Filter = "All Files (*.*)|*.*",
                Multiselect = true
            };

            var result = dialog.ShowDialog();
            if (result == true)
            {
                bool anyAdded = false;
                // anyAdded tracks whether the list changed. If every chosen file was a duplicate,
                // the preset marker and the display stay as they were.
                foreach (var filePath in dialog.FileNames)
                {
                    // Don't add duplicates
                    if (!_selectedDirectories.Any(d => d.Path.Equals(filePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        _selectedDirectories.Add(new SnapshotDirectory
                        {
                            Path = filePath,
                            DisplayName = System.IO.Path.GetFileName(filePath),
                            IsFile = true
                        });
                        anyAdded = true;
                    }
                }

                if (anyAdded)
                {
                    // A manual addition detaches the list from its preset, so a later create does
                    // not rewrite that preset.
                    _selectedPresetName = "Custom";
                    RefreshDirectoryList();
                    UpdateEstimatedSize();
                    ValidateForm();
                }
            }
        }

        /// <summary>
        /// Folder picker for a single directory. Unlike file adds, a duplicate here is reported to
        /// the user instead of being skipped quietly.
        /// </summary>
        private void BtnAddDirectory_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select directory to include in snapshot",
                ShowNewFolderButton = false
            };
            
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string path = dialog.SelectedPath;
                
                // Don't add duplicates
                if (_selectedDirectories.Any(d => d.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    CustomMessageBox.Show(this, "This directory is already included in the snapshot.",
                        "Directory Already Added", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                
                // GetFileName returns an empty string for a drive root. For "D:\" the display name
                // therefore falls back to the full path "D:\".
                var displayName = System.IO.Path.GetFileName(path);
                if (string.IsNullOrEmpty(displayName))
                {
                    displayName = path;
                }
                
                // A depth of -1 is shown in the list as "All subdirectories".
                _selectedDirectories.Add(new SnapshotDirectory
                {
                    Path = path,
                    RecursionDepth = -1,
                    DisplayName = displayName
                });
                
                _selectedPresetName = "Custom";
                RefreshDirectoryList();
                UpdateEstimatedSize();
                ValidateForm();
            }
        }

        /// <summary>
        /// Rebuilds the whole panel from _selectedDirectories on each call, so the panel always
        /// mirrors the list after any change.
        /// </summary>
        private void RefreshDirectoryList()
        {
            DirectoriesPanel.Items.Clear();
            
            // An empty list shows a hint text instead of rows and stops there.
            if (_selectedDirectories.Count == 0)
            {
                var emptyText = new TextBlock
                {
                    Text = "No directories or files selected. Click 'Add Directory', 'Add File', or choose a preset.",
                    FontSize = 12,
                    Foreground = ThemePalette.Fg(0x80),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(10)
                };
                DirectoriesPanel.Items.Add(emptyText);
                return;
            }
            
            foreach (var directory in _selectedDirectories)
            {
                var dirItem = CreateDirectoryItem(directory);
                DirectoriesPanel.Items.Add(dirItem);
            }
        }

        /// <summary>
        /// Builds one row: name, full path and a scope line on the left, with a remove button in an
        /// auto-width column on the right.
        /// </summary>
        private Border CreateDirectoryItem(SnapshotDirectory dir)
        {
            var border = new Border
            {
                Background = ThemePalette.Bg(0x1A,0x1A,0x1A),
                BorderBrush = ThemePalette.Line(0x33,0x33,0x33),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 0, 8)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infoPanel = new StackPanel();
            
            var nameText = new TextBlock
            {
                Text = dir.DisplayName,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemePalette.Fg(0xE0,0xE0,0xE0)
            };
            
            var pathText = new TextBlock
            {
                Text = dir.Path,
                FontSize = 11,
                Foreground = ThemePalette.Fg(0x99,0x99,0x99),
                Margin = new Thickness(0, 2, 0, 4)
            };
            
            // The scope line shows "Individual file" for files. For directories it shows "All
            // subdirectories" when the depth is -1, otherwise for example "Depth: 2 level(s)".
            var depthText = new TextBlock
            {
                Text = dir.IsFile ? "Individual file" :
                       dir.RecursionDepth == -1 ? "All subdirectories" : 
                       $"Depth: {dir.RecursionDepth} level(s)",
                FontSize = 10,
                Foreground = ThemePalette.Fg(0x99,0x99,0x99)
            };
            
            infoPanel.Children.Add(nameText);
            infoPanel.Children.Add(pathText);
            infoPanel.Children.Add(depthText);

            var removeButton = new Button
            {
                Content = "🗑️",
                Width = 30,
                Height = 30,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = ThemePalette.Line(0x33,0x33,0x33),
                BorderThickness = new Thickness(1),
                Foreground = ThemePalette.Fg(0xE0,0xE0,0xE0),
                Tag = dir
            };
            // The handler captures this row's entry and removes it from the list. Removal counts
            // as a manual edit, so the preset marker resets to "Custom" and the form is refreshed.
            removeButton.Click += (s, e) =>
            {
                _selectedDirectories.Remove(dir);
                _selectedPresetName = "Custom";
                RefreshDirectoryList();
                UpdateEstimatedSize();
                ValidateForm();
            };

            Grid.SetColumn(infoPanel, 0);
            Grid.SetColumn(removeButton, 1);
            
            grid.Children.Add(infoPanel);
            grid.Children.Add(removeButton);
            
            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Asks the service for an estimate of the current list. Any exception is shown in the
        /// label instead of being thrown.
        /// </summary>
        private void UpdateEstimatedSize()
        {
            if (_selectedDirectories.Count == 0)
            {
                TxtEstimatedSize.Text = "Select directories or files to estimate size";
                return;
            }

            try
            {
                var estimate = _snapshotService.EstimateSnapshot(_selectedDirectories);
                // Shows the estimated stored size with the file count grouped by thousands, for
                // example "~1.5 GB (12,345 files, before dedup)".
                TxtEstimatedSize.Text = $"~{FormatBytes(estimate.EstimatedStoredBytes)} ({estimate.FileCount:N0} files, before dedup)";
            }
            catch (Exception ex)
            {
                TxtEstimatedSize.Text = $"Unable to estimate: {ex.Message}";
            }
        }

        /// <summary>
        /// Shows free space on the drive that holds the configured storage location. If no location
        /// is set, the label is left as it is.
        /// </summary>
        private void UpdateAvailableSpace()
        {
            try
            {
                var settings = _snapshotService.LoadSettings();
                var storageLocation = settings.StorageLocation;
                
                if (string.IsNullOrEmpty(storageLocation))
                    return;
                
                // The volume root is taken from the storage path, for example "E:\" from
                // "E:\Snapshots". "C:\" is used only if no root can be found.
                var driveInfo = new DriveInfo(Path.GetPathRoot(storageLocation) ?? "C:\\");
                var availableSpace = driveInfo.AvailableFreeSpace;
                
                TxtAvailableSpace.Text = $"Available space: {FormatBytes(availableSpace)}";
            }
            catch
            {
                TxtAvailableSpace.Text = "Available space: Unknown";
            }
        }

        private void TxtName_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateForm();
        }

        /// <summary>
        /// Create is enabled only when the name has non-whitespace text and at least one entry is
        /// in the list.
        /// </summary>
        private void ValidateForm()
        {
            bool hasName = !string.IsNullOrWhiteSpace(TxtName.Text);
            bool hasDirectories = _selectedDirectories.Count > 0;
            
            BtnCreate.IsEnabled = hasName && hasDirectories;
        }

        /// <summary>
        /// Shows a progress window owned by this dialog, awaits the snapshot creation, then updates
        /// the linked preset and closes with DialogResult true.
        /// </summary>
        private async void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            SnapshotProgressDialog progressDialog = null;
            try
            {
                var name = TxtName.Text.Trim();
                var description = TxtDescription.Text.Trim();
                var compress = ChkCompress.IsChecked == true;
                
                // Show progress dialog
                progressDialog = new SnapshotProgressDialog("Creating Snapshot", name);
                
                progressDialog.Owner = this;
                progressDialog.Show();

                // Progress is created on the UI thread, so its callback is posted back to that
                // thread and can update the progress window directly.
                var progress = new Progress<SnapshotProgress>(p =>
                {
                    progressDialog.UpdateProgress(p.FilesProcessed, p.TotalFiles, $"Processing: {p.CurrentFile}");
                });

                // Create snapshot
                var metadata = await _snapshotService.CreateSnapshotAsync(
                    name, description, _selectedDirectories, compress, _selectedPresetName, progress);
                
                progressDialog.Close();
                // Cleared after closing so that, if a later step such as the settings save throws,
                // the catch block does not close the window a second time.
                progressDialog = null;

                // If a preset is selected, update it with the current directory list
                if (_selectedPresetName != "Custom")
                {
                    var settings = _snapshotService.LoadSettings();
                    var preset = settings.Presets.FirstOrDefault(p => p.Name == _selectedPresetName);
                    if (preset != null)
                    {
                        // Stored entries are copies with the " (will be created)" marker removed,
                        // so the marker is not saved into presets.
                        preset.Directories = _selectedDirectories.Select(d => new SnapshotDirectory
                        {
                            Path = d.Path,
                            RecursionDepth = d.RecursionDepth,
                            DisplayName = d.DisplayName?.Replace(" (will be created)", ""),
                            IsFile = d.IsFile
                        }).ToList();
                        _snapshotService.SaveSettings(settings);
                    }
                }

                // Show success
                CustomMessageBox.Show(this, 
                    $"Snapshot '{name}' has been successfully created!\n\n" +
                    $"Files: {metadata.FileCount:N0}\n" +
                    $"Size: {FormatBytes(metadata.CompressedSizeBytes)}",
                    "Snapshot Created", MessageBoxButton.OK, MessageBoxImage.Information);

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The progress window is closed only if it is still open. The error is then shown
                // and this dialog stays open so the user can retry.
                progressDialog?.Close();
                CustomMessageBox.Show(this, 
                    $"Failed to create snapshot:\n\n{ex.Message}",
                    "Snapshot Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves the current list, description and compression choice as a user preset, either new
        /// or overwriting an existing one of the same name.
        /// </summary>
        private void BtnSaveAsPreset_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDirectories.Count == 0)
            {
                CustomMessageBox.Show(this, "Add at least one directory before saving as a preset.",
                    "No Directories", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new TextPromptDialog
            {
                Title = "Save as Preset",
                Prompt = "Enter a name for this preset:",
                Owner = this
            };

            // A cancelled prompt or a blank name aborts without changes.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText))
                return;

            // Surrounding whitespace is trimmed, so " Daily " and "Daily" are saved under the same
            // name.
            var presetName = dialog.InputText.Trim();
            var settings = _snapshotService.LoadSettings();

            // Check if preset with this name already exists
            var existing = settings.Presets.FirstOrDefault(p =>
                p.Name.Equals(presetName, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                // Built-in presets are refused outright, before the overwrite confirmation is
                // offered.
                if (existing.IsBuiltIn)
                {
                    CustomMessageBox.Show(this,
                        $"'{presetName}' is a built-in preset and cannot be overwritten.\n\nPlease choose a different name.",
                        "Name Conflict", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var result = CustomMessageBox.Show(this,
                    $"A preset named '{presetName}' already exists.\n\nOverwrite it?",
                    "Preset Exists", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes) return;

                // Overwrite the existing custom preset
                existing.Description = TxtDescription.Text.Trim();
                existing.Directories = _selectedDirectories.Select(d => new SnapshotDirectory
                {
                    Path = d.Path,
                    RecursionDepth = d.RecursionDepth,
                    DisplayName = d.DisplayName?.Replace(" (will be created)", ""),
                    IsFile = d.IsFile
                }).ToList();
                existing.Compress = ChkCompress.IsChecked == true;
            }
            else
            {
                // Create new preset
                settings.Presets.Add(new SnapshotPreset
                {
                    Name = presetName,
                    Description = TxtDescription.Text.Trim(),
                    Directories = _selectedDirectories.Select(d => new SnapshotDirectory
                    {
                        Path = d.Path,
                        RecursionDepth = d.RecursionDepth,
                        DisplayName = d.DisplayName?.Replace(" (will be created)", ""),
                        IsFile = d.IsFile
                    }).ToList(),
                    Compress = ChkCompress.IsChecked == true,
                    IsBuiltIn = false
                });
            }

            // Settings are written once, after either branch has changed the loaded copy.
            _snapshotService.SaveSettings(settings);

            // The panel is cleared first because LoadPresets only appends; without it every preset
            // button would appear twice.
            PresetsPanel.Items.Clear();
            LoadPresets();
            // Links the form to the saved preset, so a following create writes the list back into
            // it.
            _selectedPresetName = presetName;

            CustomMessageBox.Show(this,
                $"Preset '{presetName}' has been saved.\n\nIt will appear in Quick Presets for future snapshots.",
                "Preset Saved", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes with a false DialogResult; nothing has been created or saved at this point.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Lets the user drag the window by its title area.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window is moved only while the left button is the one pressed.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the largest unit is reached, with at
        /// most two decimals. For example, 1536 gives "1.5 KB" and 5368709120 gives "5 GB".
        /// </summary>
        private string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // The loop stops at TB, so values of 1024 TB or more stay in TB. Negative input skips
            // the loop and is shown in B.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }
    }
}
