/*
 * Edits four path overrides held in SettingsManager.Current: an H:Events folder, the B:Events and
 * SimEvents catalog files, and a HangarControl install folder. The constructor copies the stored
 * values into text boxes. The browse handlers and Reset change only those boxes. Nothing reaches
 * the settings until Save copies the boxes back and calls SettingsManager.Save, so closing without
 * saving discards the edits.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using SimMonitor.Services;

namespace SimMonitor.Dialogs
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            LoadSettings();
        }

        private void LoadSettings()
        {
            SimMonitorSettings settings = SettingsManager.Current;

            // A null override shows as an empty box, and Save turns an empty box back into null.
            HEventsPathBox.Text = settings.HEventsPathOverride ?? "";
            BEventsPathBox.Text = settings.BEventsCatalogPathOverride ?? "";
            SimEventsPathBox.Text = settings.SimEventsCatalogPathOverride ?? "";
            HangarControlFolderBox.Text = settings.HangarControlAppFolderOverride ?? "";
        }

        private void BrowseHEvents_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new OpenFolderDialog
            {
                Title = "Select H:Events Folder"
            };

            // The picker starts in the typed folder only if that folder exists; otherwise the
            // system dialog picks its own starting place.
            if (!string.IsNullOrEmpty(HEventsPathBox.Text) && Directory.Exists(HEventsPathBox.Text))
            {
                dialog.InitialDirectory = HEventsPathBox.Text;
            }

            // ShowDialog returns true only when the user confirms, so cancelling leaves the box as
            // it was.
            if (dialog.ShowDialog() == true)
            {
                HEventsPathBox.Text = dialog.FolderName;
            }
        }

        private void BrowseBEvents_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Select B:Events Catalog File",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                DefaultExt = "json"
            };

            // A file picker starts in the directory of the current file, and only when that file
            // exists.
            if (!string.IsNullOrEmpty(BEventsPathBox.Text) && File.Exists(BEventsPathBox.Text))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(BEventsPathBox.Text);
            }

            if (dialog.ShowDialog() == true)
            {
                BEventsPathBox.Text = dialog.FileName;
            }
        }

        private void BrowseSimEvents_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Select SimEvents Catalog File",
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                DefaultExt = "json"
            };

            if (!string.IsNullOrEmpty(SimEventsPathBox.Text) && File.Exists(SimEventsPathBox.Text))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(SimEventsPathBox.Text);
            }

            if (dialog.ShowDialog() == true)
            {
                SimEventsPathBox.Text = dialog.FileName;
            }
        }

        private void BrowseHangarControl_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new OpenFolderDialog
            {
                Title = "Select HangarControl Install Folder"
            };

            if (!string.IsNullOrEmpty(HangarControlFolderBox.Text) && Directory.Exists(HangarControlFolderBox.Text))
            {
                dialog.InitialDirectory = HangarControlFolderBox.Text;
            }

            if (dialog.ShowDialog() == true)
            {
                HangarControlFolderBox.Text = dialog.FolderName;
            }
        }

        /// <summary>
        /// Clearing the boxes does not store anything by itself; the cleared overrides are saved
        /// only if Save follows.
        /// </summary>
        private void ResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = CustomMessageBox.Show(
                this,
                "Reset all paths to defaults?\n\nThis will clear any custom paths you've set.",
                "Reset to Defaults",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes leaves the paths untouched. That includes closing the box,
            // which yields None.
            if (result == MessageBoxResult.Yes)
            {
                HEventsPathBox.Text = "";
                BEventsPathBox.Text = "";
                SimEventsPathBox.Text = "";
                HangarControlFolderBox.Text = "";
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Every field is assigned before the single Save call, so all four overrides are
            // written together.
            SimMonitorSettings settings = SettingsManager.Current;

            // Blank or whitespace-only text becomes null, which removes the override. Other text
            // is stored trimmed, so " abc " is saved as "abc".
            settings.HEventsPathOverride = string.IsNullOrWhiteSpace(HEventsPathBox.Text) ? null : HEventsPathBox.Text.Trim();
            settings.BEventsCatalogPathOverride = string.IsNullOrWhiteSpace(BEventsPathBox.Text) ? null : BEventsPathBox.Text.Trim();
            settings.SimEventsCatalogPathOverride = string.IsNullOrWhiteSpace(SimEventsPathBox.Text) ? null : SimEventsPathBox.Text.Trim();
            settings.HangarControlAppFolderOverride = string.IsNullOrWhiteSpace(HangarControlFolderBox.Text) ? null : HangarControlFolderBox.Text.Trim();

            SettingsManager.Save();

            // A true DialogResult tells the caller the settings were saved; the close button
            // returns false.
            DialogResult = true;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
