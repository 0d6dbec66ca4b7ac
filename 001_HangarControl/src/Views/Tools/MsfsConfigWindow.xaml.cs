/*
 * Finds the simulator's UserCfg.opt and shows its text for editing. It writes the text back after
 * copying the old file to a .bak, and keeps named copies as .opt files in a profiles folder for
 * each simulator version. _configPath is the state every handler shares: while it is null, editing
 * is disabled and Save and Apply do nothing. Applying a profile loads its text into the editor and
 * then goes through the same save path as a manual save.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using HangarControl.Services;

namespace HangarControl.Views.Tools
{
    /// <summary>
    /// Edits the simulator's UserCfg.opt and keeps named copies of it (configuration profiles) in
    /// the MSFS configuration profiles folder, one subfolder per simulator version.
    /// </summary>
    public partial class MsfsConfigWindow : Window
    {
        private readonly bool _msfs2024;
        private string? _configPath;

        private string SimName => _msfs2024 ? "MSFS 2024" : "MSFS 2020";
        private string ProfilesFolder => Path.Combine(StoragePaths.MsfsConfigProfilesRootPath(), _msfs2024 ? "MSFS2024" : "MSFS2020");

        public MsfsConfigWindow(bool msfs2024)
        {
            InitializeComponent();
            // Must be set before Title, DetectUserCfg and LoadProfiles, because SimName,
            // ProfilesFolder and the candidate list all read it.
            _msfs2024 = msfs2024;
            Title = $"{SimName} Configuration Manager";
            _configPath = DetectUserCfg();
            LoadConfig();
            LoadProfiles();
        }

        /// <summary>
        /// The Microsoft Store copy keeps UserCfg.opt in its package's LocalCache, the Steam copy
        /// in Roaming AppData.
        /// </summary>
        private string? DetectUserCfg()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var candidates = _msfs2024
                ? new[]
                {
                    Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
                    Path.Combine(roaming, "Microsoft Flight Simulator 2024", "UserCfg.opt")
                }
                : new[]
                {
                    Path.Combine(local, "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
                    Path.Combine(roaming, "Microsoft Flight Simulator", "UserCfg.opt")
                };
            // Returns the first candidate that exists, so the Microsoft Store path wins over the
            // Roaming path when both exist; null when neither does.
            return candidates.FirstOrDefault(File.Exists);
        }

        private void LoadConfig()
        {
            TxtConfigPath.Text = _configPath ?? "(not found - use Browse)";
            // The editor is empty when no path is known or the file no longer exists. Only a null
            // path disables it.
            TxtConfig.Text = _configPath != null && File.Exists(_configPath) ? File.ReadAllText(_configPath) : "";
            TxtConfig.IsEnabled = _configPath != null;
            // Checked on every load. The empty string in the other branch also clears any earlier
            // save message.
            TxtStatus.Text = SimRunning() ? $"{SimName} is running: it writes UserCfg.opt when it exits, replacing changes made now." : "";
        }

        private void LoadProfiles()
        {
            // Profile names are the .opt file names without their extension, sorted. A missing
            // folder gives an empty list, since the folder is only created on the first profile
            // save.
            LstProfiles.ItemsSource = Directory.Exists(ProfilesFolder)
                ? Directory.GetFiles(ProfilesFolder, "*.opt").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToList()
                : new System.Collections.Generic.List<string?>();
        }

        private bool SimRunning()
        {
            var names = _msfs2024 ? new[] { "FlightSimulator2024" } : new[] { "FlightSimulator" };
            // GetProcessesByName takes the executable name without ".exe"; any running instance
            // counts.
            return names.Any(n => Process.GetProcessesByName(n).Length > 0);
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "UserCfg.opt|UserCfg.opt|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != true) return;
            // The browsed file replaces the detected one for this window only, because it is held
            // in _configPath alone.
            _configPath = dialog.FileName;
            LoadConfig();
        }

        private void BtnReload_Click(object sender, RoutedEventArgs e) => LoadConfig();

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_configPath == null) return;
            try
            {
                // The backup comes first with overwrite on, so only the most recent previous
                // version survives. If the copy throws, for example because the file is missing,
                // nothing is written and the error dialog shows.
                File.Copy(_configPath, _configPath + ".bak", true);
                File.WriteAllText(_configPath, TxtConfig.Text);
                TxtStatus.Text = $"Saved. The previous file was kept as {Path.GetFileName(_configPath)}.bak.";
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Could not save UserCfg.opt:\n\n{ex.Message}", Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_configPath == null) return;
            var prompt = new TextPromptDialog { Owner = this, Title = "Save Profile", Prompt = "Name for this configuration profile:" };
            if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.InputText)) return;
            // Splitting on invalid file-name characters and joining removes them, e.g.
            // "Night/VR:1" becomes "NightVR1". A name made only of such characters becomes empty.
            var name = string.Concat(prompt.InputText.Split(Path.GetInvalidFileNameChars()));
            try
            {
                Directory.CreateDirectory(ProfilesFolder);
                // Stores the editor text, including unsaved edits, not the file on disk. An
                // existing profile with the same name is overwritten without asking.
                File.WriteAllText(Path.Combine(ProfilesFolder, name + ".opt"), TxtConfig.Text);
                LoadProfiles();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Could not save the profile:\n\n{ex.Message}", Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnApplyProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_configPath == null || LstProfiles.SelectedItem is not string name) return;
            if (CustomMessageBox.Show(this, $"Replace {SimName}'s UserCfg.opt with the profile '{name}'?\n\nThe current file is kept as UserCfg.opt.bak.",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            TxtConfig.Text = File.ReadAllText(Path.Combine(ProfilesFolder, name + ".opt"));
            // Reuses the save handler so the profile text gets the same .bak backup and error
            // handling as a manual save.
            BtnSave_Click(sender, e);
        }

        private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            if (LstProfiles.SelectedItem is not string name) return;
            if (CustomMessageBox.Show(this, $"Delete the profile '{name}'?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Does not need a config path, because deleting only touches the profiles folder.
            File.Delete(Path.Combine(ProfilesFolder, name + ".opt"));
            LoadProfiles();
        }
    }
}
