/*
 * Manages the stored list of quick launch profiles. The full configuration is loaded once when the
 * dialog is built, and each profile is shown through a small list item holding its Id, name and
 * one-line summary. New and Edit hand a profile object to the edit dialog, and Delete asks for
 * confirmation first. Each change the user confirms adds to or removes from the in-memory
 * configuration, then saves the whole configuration and rebuilds the list. The title bar follows
 * the app theme through a DWM window attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using HangarControl.Models;
using HangarControl.Services;

namespace HangarControl.Views
{
    public partial class QuickLaunchConfigDialog : Window
    {
        /// <summary>
        /// Native call used to ask Windows to draw this window's title bar in dark mode. It returns
        /// 0 on success.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        private readonly QuickLaunchStore _store = new QuickLaunchStore();
        /// <summary>
        /// Holds the whole loaded configuration. Each edit changes it in place and is followed by a
        /// full save.
        /// </summary>
        private QuickLaunchConfig _config;

        public QuickLaunchConfigDialog()
        {
            InitializeComponent();
            _config = _store.Load();
            RefreshList();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new WindowInteropHelper(this).Handle;
            // Dark mode is requested whenever the app theme is anything other than the default
            // value of its type.
            int useDark = HangarControl.App.CurrentTheme == default ? 0 : 1;
            // If attribute 20 is rejected (non-zero result), the same request is retried with
            // attribute 19.
            if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref useDark, sizeof(int));
            }
        }

        private void RefreshList()
        {
            // The list shows projections, not the profiles themselves. Selection is mapped back to
            // a profile by Id.
            var items = _config.Profiles.Select(p => new ProfileListItem
            {
                Id = p.Id,
                Name = p.Name,
                Summary = BuildSummary(p)
            }).ToList();

            ProfileList.ItemsSource = items;
            TxtEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateButtonStates();
        }

        private string BuildSummary(QuickLaunchProfile profile)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(profile.ControlBindingsProfileName))
                parts.Add("Bindings: " + profile.ControlBindingsProfileName);
            if (profile.AppProfiles.Count > 0)
                parts.Add($"{profile.AppProfiles.Count} app profile(s)");
            if (!string.IsNullOrEmpty(profile.SnapshotPresetName))
                parts.Add("Snapshot: " + profile.SnapshotPresetName);
            // For example, a profile with bindings "Default" and two app profiles reads "Bindings:
            // Default • 2 app profile(s)". A profile with none of the three parts reads "Not
            // configured".
            return parts.Count > 0 ? string.Join(" • ", parts) : "Not configured";
        }

        private void UpdateButtonStates()
        {
            var hasSelection = ProfileList.SelectedItem != null;
            BtnEdit.IsEnabled = hasSelection;
            BtnDelete.IsEnabled = hasSelection;
        }

        private void ProfileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtonStates();
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            var newProfile = new QuickLaunchProfile { Name = "New Profile" };
            var dialog = new QuickLaunchProfileEditDialog(newProfile)
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
            {
                // The new profile joins the configuration only after the edit dialog returns true.
                // Cancelling discards it.
                _config.Profiles.Add(newProfile);
                _store.Save(_config);
                RefreshList();
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            if (ProfileList.SelectedItem is not ProfileListItem selected) return;
            // If no profile still has the selected Id, nothing happens.
            var profile = _config.Profiles.FirstOrDefault(p => p.Id == selected.Id);
            if (profile == null) return;

            var dialog = new QuickLaunchProfileEditDialog(profile)
            {
                Owner = this
            };
            if (dialog.ShowDialog() == true)
            {
                // The edit dialog worked on the same profile object held in _config, so saving the
                // configuration stores its changes.
                _store.Save(_config);
                RefreshList();
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (ProfileList.SelectedItem is not ProfileListItem selected) return;
            var result = CustomMessageBox.Show(
                this,
                $"Delete quick launch profile '{selected.Name}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // Every profile with the selected Id is removed, duplicates included.
                _config.Profiles.RemoveAll(p => p.Id == selected.Id);
                _store.Save(_config);
                RefreshList();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Display-only row bound by the list. Its Id is the only link back to the stored profile.
        /// </summary>
        private class ProfileListItem
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string Summary { get; set; } = "";
        }
    }
}
