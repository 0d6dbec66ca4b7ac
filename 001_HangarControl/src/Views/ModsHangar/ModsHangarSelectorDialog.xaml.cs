/*
 * Lists the hangars that the named profile can be copied into. Once Copy closes the dialog with a
 * true result, SelectedHangar holds the chosen hangar. Copy is enabled only while an item is
 * selected.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Views.ModsHangar
{
    public partial class ModsHangarSelectorDialog : Window
    {
        public Hangar? SelectedHangar { get; private set; }

        public ModsHangarSelectorDialog(string profileName, System.Collections.Generic.IEnumerable<Hangar> availableHangars)
        {
            InitializeComponent();
            ProfileInfoText.Text = $"Profile: {profileName}";
            HangarList.ItemsSource = availableHangars.ToList();
            
            // Auto-select the first one if it's the only one
            if (HangarList.Items.Count == 1)
            {
                // With two or more hangars nothing is preselected, so the user must choose one.
                HangarList.SelectedIndex = 0;
            }
        }

        private void HangarList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BtnCopy.IsEnabled = HangarList.SelectedItem != null;
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // The type check makes a click with no selected hangar do nothing and leaves the
            // dialog open.
            if (HangarList.SelectedItem is Hangar h)
            {
                SelectedHangar = h;
                DialogResult = true;
                Close();
            }
        }
    }
}
