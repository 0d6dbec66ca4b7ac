/*
 * Lets the user pick one hangar for a profile, keeping the copy button enabled only while a hangar
 * is selected and handing the pick back through SelectedHangar when the dialog ends with a true
 * result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using HangarControl.Models.AppHangar;

namespace HangarControl.Views.AppHangar
{
public partial class AppHangarSelectorDialog : Window
    {
        public Hangar? SelectedHangar { get; private set; }

        public AppHangarSelectorDialog(string profileName, IEnumerable<Hangar> availableHangars)
        {
            InitializeComponent();
            
            ProfileInfoText.Text = $"Profile: {profileName}";
            HangarList.ItemsSource = availableHangars.ToList();
            
            if (HangarList.Items.Count == 1)
            {
                // Setting the index raises SelectionChanged, whose handler is already wired by
                // InitializeComponent, so a lone hangar also enables the copy button.
                HangarList.SelectedIndex = 0;
            }
        }

        private void HangarList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            BtnCopy.IsEnabled = HangarList.SelectedItem != null;
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            if (HangarList.SelectedItem is Hangar selected)
            {
                // Stored before DialogResult so the caller can read it once the dialog returns.
                SelectedHangar = selected;
                DialogResult = true;
                Close();
            }
        }
    }
}
