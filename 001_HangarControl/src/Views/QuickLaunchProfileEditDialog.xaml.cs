/*
 * Edits a QuickLaunchProfile in place in a modal window. LoadData fills every control from the
 * stored profile and from four sources: the control-bindings ProfileStore, the mods hangars, the
 * app hangars (shown as a checkbox tree) and the snapshot presets. The two hangar combos each
 * drive a dependent profile combo through their SelectionChanged handlers, which reselect the
 * profile's stored ids. The profile object is written only in BtnSave_Click, after the name is
 * validated, so the caller sees the edits through the reference it passed in; cancelling leaves
 * that object as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Helpers;
using HangarControl.Models;
using HangarControl.Services;
using HangarControl.Services.AppHangar;
using HangarControl.Services.ModsHangar;
using AppHangarProfile = HangarControl.Models.AppHangar.Profile;
using AppHangarHangar = HangarControl.Models.AppHangar.Hangar;

namespace HangarControl.Views
{
    public partial class QuickLaunchProfileEditDialog : Window
    {
        private readonly ProfileStore _controlBindingsStore = new ProfileStore();
        private readonly AppHangarStore _appHangarStore = new AppHangarStore();
        private readonly ModsHangarStore _modsHangarStore = new ModsHangarStore();
        private List<Models.ModsHangar.Hangar> _modsHangars = new();
        /// <summary>
        /// Keyed by app profile Id, and only profiles whose Id is non-null are added. Save walks
        /// this dictionary, so a checkbox that is missing from it has no effect, and a later
        /// profile with the same Id replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _appProfileCheckboxes = new();
        private List<AppHangarHangar> _appHangars = new();
        private readonly QuickLaunchProfile _profile;
        /// <summary>
        /// Set once in LoadData before any hangar is selected. CboControlHangar_SelectionChanged
        /// filters its Profiles list, so this must be loaded before that handler sees a hangar
        /// item.
        /// </summary>
        private ProfileStore.Data _controlBindingsData;
        /// <summary>
        /// True only when the presets loaded without an exception. If LoadSettings throws, the
        /// combo holds only "(None)", and Save then keeps the existing SnapshotPresetName instead
        /// of clearing it.
        /// </summary>
        private bool _snapshotPresetsLoaded;

        public QuickLaunchProfileEditDialog(QuickLaunchProfile profile)
        {
            InitializeComponent();
            _profile = profile;
            // Runs after InitializeComponent because it fills the named controls that
            // InitializeComponent creates.
            LoadData();
        }

        #region Dark Mode (DWM Titlebar)

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// The first call uses attribute 20; 19 is used only when that call returns a nonzero
        /// (failing) result.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        /// <summary>
        /// The HWND exists only from this point on, so the handle cannot be fetched in the
        /// constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Any theme other than Light asks for a dark title bar.
            int dark = App.CurrentTheme != ModernWpf.ApplicationTheme.Light ? 1 : 0;
            // The size is 4, the byte size of the int value passed by reference.
            if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4) != 0)
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref dark, 4);
        }
        #endregion

        private void LoadData()
        {
            TxtProfileName.Text = _profile.Name;
            ChkStartBridge.IsChecked = _profile.StartBridge;

            // Load Control Bindings Hangars
            _controlBindingsData = _controlBindingsStore.Load();

            CboControlHangar.Items.Clear();
            // The "(None)" entry carries a null Tag. Save treats any Tag that is not a HangerDto
            // as no hangar and clears all four control-binding fields.
            CboControlHangar.Items.Add(new ComboBoxItem { Content = "(None)", Tag = null });

            foreach (var hanger in _controlBindingsData.Hangers)
            {
                var item = new ComboBoxItem
                {
                    Content = $"{hanger.Name} ({hanger.SimulatorType.ToUpper()})",
                    Tag = hanger
                };
                CboControlHangar.Items.Add(item);

                // Matches by Id, and a later match replaces an earlier one. If the stored Id no
                // longer exists, the check below falls back to "(None)", so saving would clear the
                // stored hangar.
                if (_profile.ControlBindingsHangarId == hanger.Id)
                    CboControlHangar.SelectedItem = item;
            }

            if (CboControlHangar.SelectedItem == null)
                CboControlHangar.SelectedIndex = 0;

            // Load Mods Hangars
            LoadModsHangars();

            // Load App Hangar with tree view
            LoadAppHangarTree();

            // Load Snapshot Presets
            LoadSnapshotPresets();
        }

        private void LoadModsHangars()
        {
            // Follows the same pattern as the control-bindings combo: a null-tagged "(None)" entry
            // first, then the stored Id is preselected, falling back to index 0.
            _modsHangars = _modsHangarStore.LoadAllHangars();
            CboModsHangar.Items.Clear();
            CboModsHangar.Items.Add(new ComboBoxItem { Content = "(None)", Tag = null });

            foreach (var hangar in _modsHangars)
            {
                var item = new ComboBoxItem { Content = hangar.Name, Tag = hangar };
                CboModsHangar.Items.Add(item);
                if (_profile.ModsHangarId == hangar.Id)
                    CboModsHangar.SelectedItem = item;
            }

            if (CboModsHangar.SelectedItem == null)
                CboModsHangar.SelectedIndex = 0;

            ChkDisableActiveMods.IsChecked = _profile.DisableActiveModsFirst;
        }

        /// <summary>
        /// Rebuilds the mods profile list for the newly selected hangar. It preselects the profile
        /// stored in _profile, not the last one picked in the dialog, and otherwise picks the first
        /// profile. With "(None)" selected the list stays empty, so Save writes null profile
        /// fields.
        /// </summary>
        private void CboModsHangar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CboModsProfile.Items.Clear();

            if (CboModsHangar.SelectedItem is ComboBoxItem item && item.Tag is Models.ModsHangar.Hangar hangar)
            {
                foreach (var profile in hangar.Profiles)
                {
                    var profileItem = new ComboBoxItem { Content = profile.Name, Tag = profile };
                    CboModsProfile.Items.Add(profileItem);
                    if (_profile.ModsProfileId == profile.Id)
                        CboModsProfile.SelectedItem = profileItem;
                }

                if (CboModsProfile.SelectedItem == null && CboModsProfile.Items.Count > 0)
                    CboModsProfile.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Does the same for control bindings, keeping only the profiles whose HangerId equals the
        /// selected hangar's Id. For example, hangar 7 lists just the profiles with HangerId 7.
        /// </summary>
        private void CboControlHangar_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CboControlProfile.Items.Clear();

            if (CboControlHangar.SelectedItem is ComboBoxItem item && item.Tag is ProfileStore.HangerDto hangar)
            {
                var profiles = _controlBindingsData.Profiles.Where(p => p.HangerId == hangar.Id).ToList();

                foreach (var profile in profiles)
                {
                    var profileItem = new ComboBoxItem { Content = profile.Name, Tag = profile };
                    CboControlProfile.Items.Add(profileItem);

                    if (_profile.ControlBindingsProfileId == profile.Id)
                        CboControlProfile.SelectedItem = profileItem;
                }

                if (CboControlProfile.SelectedItem == null && CboControlProfile.Items.Count > 0)
                    CboControlProfile.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Builds one node per app hangar with a checkbox per profile, checking those already in
        /// _profile.AppProfiles. Ids are compared trimmed and lower-cased, so a stored " ABC "
        /// checks profile "abc".
        /// </summary>
        private void LoadAppHangarTree()
        {
            _appHangars = _appHangarStore.LoadAllHangars();
            var existingSelectedProfileIds = _profile.AppProfiles
                .Where(a => !string.IsNullOrEmpty(a.ProfileId))
                .Select(a => a.ProfileId!.Trim().ToLowerInvariant())
                .ToHashSet();

            AppProfileTree.Items.Clear();
            _appProfileCheckboxes.Clear();

            // With no hangars the dictionary stays empty, so a Save from this state clears every
            // stored app profile.
            if (_appHangars.Count == 0)
            {
                var emptyItem = new TreeViewItem
                {
                    Header = "No App Hangar profiles found",
                    Foreground = ThemePalette.Fg(0x80),
                    IsEnabled = false
                };
                AppProfileTree.Items.Add(emptyItem);
                return;
            }

            foreach (var hangar in _appHangars)
            {
                var hangarNode = new TreeViewItem
                {
                    Header = $"📁 {hangar.Name}",
                    IsExpanded = true,
                    Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("App.TextBrush")
                };

                if (hangar.Profiles.Count == 0)
                {
                    var noProfiles = new TreeViewItem
                    {
                        Header = "(no profiles)",
                        Foreground = ThemePalette.Fg(0x80),
                        FontStyle = System.Windows.FontStyles.Italic,
                        IsEnabled = false
                    };
                    hangarNode.Items.Add(noProfiles);
                }
                else
                {
                    foreach (var profile in hangar.Profiles)
                    {
                        var checkbox = new CheckBox
                        {
                            Content = $"{profile.Name} ({profile.Applications.Count} apps)",
                            IsChecked = !string.IsNullOrEmpty(profile.Id) &&
                                        existingSelectedProfileIds.Contains(profile.Id!.Trim().ToLowerInvariant()),
                            Tag = new AppProfileTag { Hangar = hangar, Profile = profile },
                            Margin = new Thickness(0, 2, 0, 2),
                            Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("App.TextBrush")
                        };

                        // A profile with a null Id still gets a checkbox, but it is not tracked
                        // here, so checking it is never saved.
                        if (profile.Id != null)
                            _appProfileCheckboxes[profile.Id] = checkbox;

                        var profileItem = new TreeViewItem { Header = checkbox };
                        hangarNode.Items.Add(profileItem);
                    }
                }

                AppProfileTree.Items.Add(hangarNode);
            }
        }

        private void LoadSnapshotPresets()
        {
            CboSnapshotPreset.Items.Clear();
            CboSnapshotPreset.Items.Add(new ComboBoxItem { Content = "(None)", Tag = null });

            // Any failure while loading the presets is swallowed, which leaves only "(None)" in
            // the list and _snapshotPresetsLoaded false.
            try
            {
                var snapshotService = new SnapshotService();
                var settings = snapshotService.LoadSettings();
                foreach (var preset in settings.Presets)
                {
                    var item = new ComboBoxItem { Content = preset.Name, Tag = preset };
                    CboSnapshotPreset.Items.Add(item);
                    // Presets are matched by Name, since the profile stores only the name.
                    if (_profile.SnapshotPresetName == preset.Name)
                        CboSnapshotPreset.SelectedItem = item;
                }
                _snapshotPresetsLoaded = true;
            }
            catch { }

            if (CboSnapshotPreset.SelectedItem == null)
                CboSnapshotPreset.SelectedIndex = 0;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var name = TxtProfileName.Text?.Trim();
            // A name that is null, empty or only whitespace fails here before any field is
            // written, so a rejected save leaves _profile unchanged.
            if (string.IsNullOrEmpty(name))
            {
                CustomMessageBox.Show(this, "Please enter a profile name.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _profile.Name = name;
            _profile.StartBridge = ChkStartBridge.IsChecked ?? false;

            // Control Bindings Hangar/Profile
            if (CboControlHangar.SelectedItem is ComboBoxItem controlBindingsItem &&
                controlBindingsItem.Tag is ProfileStore.HangerDto controlBindingsHangar)
            {
                _profile.ControlBindingsHangarId = controlBindingsHangar.Id;
                _profile.ControlBindingsHangarName = controlBindingsHangar.Name;

                // The profile combo is empty when the hangar has no profiles; in that case the
                // profile fields are set to null.
                if (CboControlProfile.SelectedItem is ComboBoxItem controlProfileItem &&
                    controlProfileItem.Tag is ProfileStore.ProfileDto controlProfile)
                {
                    _profile.ControlBindingsProfileId = controlProfile.Id;
                    _profile.ControlBindingsProfileName = controlProfile.Name;
                }
                else
                {
                    _profile.ControlBindingsProfileId = null;
                    _profile.ControlBindingsProfileName = null;
                }
            }
            else
            {
                _profile.ControlBindingsHangarId = null;
                _profile.ControlBindingsHangarName = null;
                _profile.ControlBindingsProfileId = null;
                _profile.ControlBindingsProfileName = null;
            }

            // Mods Hangar/Profile
            if (CboModsHangar.SelectedItem is ComboBoxItem modsItem &&
                modsItem.Tag is Models.ModsHangar.Hangar modsHangar)
            {
                _profile.ModsHangarId = modsHangar.Id;
                _profile.ModsHangarName = modsHangar.Name;

                if (CboModsProfile.SelectedItem is ComboBoxItem modsProfileItem &&
                    modsProfileItem.Tag is Models.ModsHangar.Profile modsProfile)
                {
                    _profile.ModsProfileId = modsProfile.Id;
                    _profile.ModsProfileName = modsProfile.Name;
                }
                else
                {
                    _profile.ModsProfileId = null;
                    _profile.ModsProfileName = null;
                }
            }
            else
            {
                _profile.ModsHangarId = null;
                _profile.ModsHangarName = null;
                _profile.ModsProfileId = null;
                _profile.ModsProfileName = null;
            }

            _profile.DisableActiveModsFirst = ChkDisableActiveMods.IsChecked ?? false;

            // Snapshot Preset
            if (CboSnapshotPreset.SelectedItem is ComboBoxItem snapItem && snapItem.Tag is SnapshotPreset snapPreset)
            {
                _profile.SnapshotPresetName = snapPreset.Name;
            }
            else if (_snapshotPresetsLoaded)
            {
                _profile.SnapshotPresetName = null;
            }

            // App Profiles from checkboxes
            _profile.AppProfiles.Clear();
            int applicationOrder = 0;
            foreach (var kvp in _appProfileCheckboxes)
            {
                if (kvp.Value.IsChecked == true && kvp.Value.Tag is AppProfileTag tag)
                {
                    _profile.AppProfiles.Add(new QuickLaunchAppItem
                    {
                        HangarId = tag.Hangar.Id,
                        HangarName = tag.Hangar.Name,
                        ProfileId = tag.Profile.Id,
                        ProfileName = tag.Profile.Name,
                        Order = applicationOrder++
                    });
                }
            }

            // Setting DialogResult requires that the window was opened with ShowDialog. The caller
            // reads true here as "profile updated".
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Nothing has been written to _profile outside Save, so cancelling needs no rollback.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Stored as each checkbox's Tag so that Save can record both the hangar and the profile id
        /// and name from a single checkbox. Both properties are always set when the checkbox is
        /// created.
        /// </summary>
        private class AppProfileTag
        {
            public AppHangarHangar? Hangar { get; set; }
            public AppHangarProfile? Profile { get; set; }
        }
    }
}
