/*
 * Lists every profile other than the current one so the user can pick where a device's bindings
 * are copied. On construction it loads the stored profiles. For each one it works out the scoped
 * id this device would have there and counts its button and axis bindings to build a short
 * summary. Choosing a row stores the profile and scoped device ids in public properties and
 * enables Copy, and Copy closes with a true result so the caller can read them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Helpers;

namespace HangarControl.Views.ControlBindings
{
    public partial class ProfileCopyDialog : Window
    {
        /// <summary>
        /// Both ids are set only by selection changes; read them only after ShowDialog returns
        /// true.
        /// </summary>
        public Guid SelectedProfileId { get; private set; }
        public Guid SelectedScopedDeviceId { get; private set; }

        public ProfileCopyDialog(Guid currentProfileId, Guid currentDeviceId, string deviceName)
        {
            InitializeComponent();
            DeviceNameText.Text = deviceName;
            LoadProfiles(currentProfileId, currentDeviceId);
        }

        private void LoadProfiles(Guid currentProfileId, Guid currentDeviceId)
        {
            var store = new HangarControl.Services.ProfileStore();
            var data = store.Load();
            var buttonStore = new HangarControl.Services.ControlBindings.ButtonBindingStore();
            var axisStore = new HangarControl.Services.ControlBindings.AxisBindingStore();

            var items = new System.Collections.Generic.List<ProfileItem>();
            foreach (var profile in data.Profiles)
            {
                if (profile.Id == currentProfileId)
                    continue; // Skip current profile

                // A profile whose hangar id matches no hangar is still listed, under "Unknown
                // Hangar".
                var hanger = data.Hangers.FirstOrDefault(h => h.Id == profile.HangerId);
                string hangarName = hanger?.Name ?? "Unknown Hangar";

                // The binding key depends only on the device, so every profile gets the same key.
                // The scoped ids differ only through each profile's own id.
                var currentDeviceName = DeviceConfigView.GetBindingKeyForDeviceStatic(currentDeviceId, DeviceNameText.Text);
                var targetScopedDeviceId = HangarControl.Services.ScopedIds.ForDevice(profile.Id, currentDeviceName);

                // Check if this device has bindings in this profile
                var btnCount = buttonStore.LoadAll(targetScopedDeviceId).Count;
                int axisCount = 0;
                // Axis slots 0 to 15 are checked one by one, and each slot with a stored binding
                // counts once.
                for (int i = 0; i < 16; i++)
                {
                    if (axisStore.Load(targetScopedDeviceId, i) != null) axisCount++;
                }

                string bindingSummary = "";
                // For example, 3 buttons and 2 axes give "3 btn, 2 axis", 3 buttons alone give "3
                // btn", and neither gives "no bindings".
                if (btnCount > 0 || axisCount > 0)
                {
                    var parts = new System.Collections.Generic.List<string>();
                    if (btnCount > 0) parts.Add($"{btnCount} btn");
                    if (axisCount > 0) parts.Add($"{axisCount} axis");
                    bindingSummary = string.Join(", ", parts);
                }
                else
                {
                    bindingSummary = "no bindings";
                }

                items.Add(new ProfileItem
                {
                    ProfileId = profile.Id,
                    ScopedDeviceId = targetScopedDeviceId,
                    ProfileName = profile.Name,
                    HangarName = hangarName,
                    BindingSummary = bindingSummary
                });
            }

            // Rows are grouped by hangar name, then ordered by profile name within each hangar.
            items = items.OrderBy(i => i.HangarName).ThenBy(i => i.ProfileName).ToList();
            ProfileList.ItemsSource = items;

            if (items.Count == 0)
            {
                var noProfilesText = new TextBlock
                {
                    Text = "No other profiles found",
                    Foreground = ThemePalette.Fg(128),
                    Margin = new Thickness(12),
                    FontSize = 12
                };
                // WPF does not allow direct Items changes while ItemsSource is set, so it is
                // cleared before the placeholder text is added. Disabling the list keeps the
                // placeholder from being selected.
                ProfileList.ItemsSource = null;
                ProfileList.Items.Add(noProfilesText);
                ProfileList.IsEnabled = false;
            }
        }

        private void ProfileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProfileList.SelectedItem is ProfileItem item)
            {
                SelectedProfileId = item.ProfileId;
                SelectedScopedDeviceId = item.ScopedDeviceId;
                BtnCopy.IsEnabled = true;
            }
            else
            {
                BtnCopy.IsEnabled = false;
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only single clicks drag the window; the second press of a double click is not passed
            // to DragMove.
            if (e.ClickCount == 1)
                DragMove();
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Copy is enabled only once a profile row is selected, so the selection properties
            // hold that row's ids here.
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Row model for the list. The ids feed the selection properties, and the names and summary
        /// are display text.
        /// </summary>
        public class ProfileItem
        {
            public Guid ProfileId { get; set; }
            public Guid ScopedDeviceId { get; set; }
            public string ProfileName { get; set; } = string.Empty;
            public string HangarName { get; set; } = string.Empty;
            public string BindingSummary { get; set; } = string.Empty;
        }
    }
}
