/*
 * A modal window that fills its fields from an existing launchable app, or from a new
 * LaunchableApp's defaults. It shows or hides controls by launch type, and lets the path come from
 * a shortcut picker, a file dialog or a recent-apps list. On Save it checks the name, path and
 * numbers, and warns about a name already used in the same profile. It then writes the values
 * either into the app it was given or into a new one, which it exposes through NewApp. Closing
 * with DialogResult true is how the caller learns that Save went through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Models.AppHangar;

namespace HangarControl.Views.AppHangar
{
    /// <summary>
    /// Adds an app to a launch profile (NewApp is set on Save) or edits an existing one in place.
    /// </summary>
    public partial class AddApplicationDialog : Window
    {
        /// <summary>
        /// Null means add mode. Otherwise this object is changed in place when Save succeeds.
        /// </summary>
        private readonly LaunchableApp? _existing;
        /// <summary>
        /// Used for the duplicate-name check and to number a new app. A null argument becomes an
        /// empty list, so both still work: no duplicates, and sequence number 0.
        /// </summary>
        private readonly IList<LaunchableApp> _siblings;

        public LaunchableApp? NewApp { get; private set; }

        public AddApplicationDialog(LaunchableApp? app, IList<LaunchableApp>? siblings)
        {
            InitializeComponent();
            _existing = app;
            _siblings = siblings ?? new List<LaunchableApp>();

            var source = app ?? new LaunchableApp();
            TxtName.Text = source.Name;
            // The combo index is cast to and from AppLaunchType, so the combo items must be in the
            // enum's order.
            CmbLaunchType.SelectedIndex = (int)source.LaunchType;
            TxtPath.Text = source.Path;
            TxtArguments.Text = source.Arguments;
            TxtDelay.Text = source.DelaySeconds.ToString();
            ChkNewBrowserWindow.IsChecked = source.OpenInNewBrowserWindow;
            ChkWaitForWindow.IsChecked = source.WaitForWindow;
            TxtWaitTimeout.Text = source.WaitForWindowTimeoutSeconds.ToString();
            ChkWaitForSimConnect.IsChecked = source.WaitForSimConnect;
            ChkAutoClose.IsChecked = source.AutoCloseOnServiceStop;
            ChkToggleable.IsChecked = source.IsToggleable;
            UpdateForType();
        }

        /// <summary>
        /// An index of -1 (nothing selected) is clamped to 0, the first enum value.
        /// </summary>
        private AppLaunchType SelectedType => (AppLaunchType)Math.Max(0, CmbLaunchType.SelectedIndex);

        private void CmbLaunchType_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateForType();

        private void UpdateForType()
        {
            // Returns while the named controls are not yet assigned, so an early SelectionChanged
            // does not throw.
            if (LblPath == null || BtnRecent == null || BtnBrowse == null) return;
            var type = SelectedType;
            // A web URL shows "Web address" and the new-window option and hides Browse. Recent is
            // offered only for executables.
            LblPath.Text = type == AppLaunchType.WebUrl ? "Web address" : "Path";
            BtnBrowse.Visibility = type == AppLaunchType.WebUrl ? Visibility.Collapsed : Visibility.Visible;
            BtnRecent.Visibility = type == AppLaunchType.Executable ? Visibility.Visible : Visibility.Collapsed;
            ChkNewBrowserWindow.Visibility = type == AppLaunchType.WebUrl ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedType == AppLaunchType.Shortcut)
            {
                // Shortcuts from the desktop and the Start menu, the user's and everyone's.
                var folders = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
                };
                // Empty or missing folder paths are skipped. A folder that throws while being
                // enumerated adds nothing instead of ending the search. Every file is listed, then
                // only .lnk and .url are kept, in any letter case.
                var shortcuts = folders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
                    .SelectMany(f =>
                    {
                        try { return Directory.GetFiles(f, "*.*", SearchOption.AllDirectories); }
                        catch { return Array.Empty<string>(); }
                    })
                    .Where(f => f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                var picker = new ShortcutSelectionDialog(shortcuts) { Owner = this };
                if (picker.ShowDialog() == true && picker.SelectedShortcut != null)
                    SetPath(picker.SelectedShortcut, Path.GetFileNameWithoutExtension(picker.SelectedShortcut));
                return;
            }

            // Launch types other than Shortcut use a file dialog limited to .exe, .bat and .cmd,
            // with an all-files fallback.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Programs (*.exe;*.bat;*.cmd)|*.exe;*.bat;*.cmd|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) == true)
                SetPath(dialog.FileName, Path.GetFileNameWithoutExtension(dialog.FileName));
        }

        private void BtnRecent_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new RecentAppsDialog { Owner = this };
            if (dialog.ShowDialog() == true && dialog.SelectedAppPath != null)
                SetPath(dialog.SelectedAppPath, dialog.SelectedAppName ?? Path.GetFileNameWithoutExtension(dialog.SelectedAppPath));
        }

        /// <summary>
        /// The path is always replaced, but the name only when it is blank, so a name the user
        /// typed survives. Picking C:\Tools\Foo.exe with an empty name gives "Foo".
        /// </summary>
        private void SetPath(string path, string name)
        {
            TxtPath.Text = path;
            if (string.IsNullOrWhiteSpace(TxtName.Text))
                TxtName.Text = name;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = TxtName.Text.Trim();
            var path = TxtPath.Text.Trim();
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path))
            {
                MessageBox.Show(this, "Name and path are required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Because of short-circuiting, the timeout is parsed only after the delay passes. It
            // must be at least 1 even when waiting for a window is not ticked.
            if (!int.TryParse(TxtDelay.Text, out var delay) || delay < 0
                || !int.TryParse(TxtWaitTimeout.Text, out var timeout) || timeout < 1)
            {
                MessageBox.Show(this, "The delay must be 0 or more and the wait at least 1 second.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The app being edited is excluded by reference, so keeping its own name is not a
            // duplicate. Answering Yes still saves a duplicate name.
            if (_siblings.Any(a => a != _existing && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                && MessageBox.Show(this, $"This profile already has an app named '{name}'. Save anyway?", "Duplicate Name",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // A new app is numbered with the sibling count: three siblings give 3.
            var app = _existing ?? new LaunchableApp { SequenceNumber = _siblings.Count };
            app.Name = name;
            app.LaunchType = SelectedType;
            app.Path = path;
            app.Arguments = TxtArguments.Text.Trim();
            app.DelaySeconds = delay;
            app.OpenInNewBrowserWindow = ChkNewBrowserWindow.IsChecked == true;
            app.WaitForWindow = ChkWaitForWindow.IsChecked == true;
            app.WaitForWindowTimeoutSeconds = timeout;
            app.WaitForSimConnect = ChkWaitForSimConnect.IsChecked == true;
            app.AutoCloseOnServiceStop = ChkAutoClose.IsChecked == true;
            app.IsToggleable = ChkToggleable.IsChecked == true;
            // In edit mode NewApp stays null, and the caller sees the changes through its own
            // object.
            if (_existing == null)
                NewApp = app;
            DialogResult = true;
        }
    }
}
