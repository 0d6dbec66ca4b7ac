/*
 * Copies a Profile's name and its repository, target and backup folders into text boxes, lets the
 * folders be picked with a folder dialog, and writes the trimmed values back into the same Profile
 * object only when Save passes validation.
 */
using System.Windows;
using System.Windows.Controls;
using HangarControl.Models.ModsHangar;
using HangarControl.Services.ModsHangar;

namespace HangarControl.Views.ModsHangar
{
    /// <summary>
    /// Edits a Mods Hangar profile's name and folders in place; Cancel leaves it untouched. An
    /// empty target is prefilled with the game's suggested folder.
    /// </summary>
    public partial class ProfileEditorDialog : Window
    {
        private readonly Profile _profile;

        public ProfileEditorDialog(Profile profile, Hangar hangar)
        {
            InitializeComponent();
            _profile = profile;
            TxtName.Text = profile.Name;
            TxtRepository.Text = profile.Paths.Repository;
            TxtTarget.Text = profile.Paths.Target;
            TxtBackup.Text = profile.Paths.Backup;

            // Only an empty target gets the suggestion, and when the hangar's adapter suggests
            // nothing the box stays empty.
            if (string.IsNullOrWhiteSpace(TxtTarget.Text))
                TxtTarget.Text = ModsHangarServiceProvider.Instance.GetAdapterForHangar(hangar).SuggestDefaultTarget() ?? "";
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Each browse button carries its TextBox in Tag, so one handler serves all three
            // folders; a button without one is ignored.
            if (sender is not Button { Tag: TextBox box }) return;
            var dialog = new Microsoft.Win32.OpenFolderDialog();
            // The picker starts in the current folder only when that folder exists.
            if (System.IO.Directory.Exists(box.Text))
                dialog.InitialDirectory = box.Text;
            if (dialog.ShowDialog(this) == true)
                box.Text = dialog.FolderName;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The name is the only required field; empty folders are accepted.
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show(this, "Profile name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtName.Focus();
                return;
            }

            // The trimmed values overwrite the profile's fields, then a true DialogResult closes
            // the dialog.
            _profile.Name = TxtName.Text.Trim();
            _profile.Paths.Repository = TxtRepository.Text.Trim();
            _profile.Paths.Target = TxtTarget.Text.Trim();
            _profile.Paths.Backup = TxtBackup.Text.Trim();
            DialogResult = true;
        }
    }
}
