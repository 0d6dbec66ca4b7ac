/*
 * Edits a Hangar's name and description in a modal window. The dialog writes to the passed object
 * only when Save passes validation, so Cancel leaves it unchanged, and the caller reads
 * DialogResult to decide whether to persist it.
 */
using HangarControl.Models.AppHangar;
using System.Windows;

namespace HangarControl.Views.AppHangar
{
    public partial class HangarEditDialog : Window
    {
        private readonly Hangar _hangar;

        public HangarEditDialog(Hangar hangar)
        {
            InitializeComponent();
            _hangar = hangar;
            TxtName.Text = hangar.Name;
            TxtDescription.Text = hangar.Description;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only names trim to empty and are rejected, and the window stays open for
            // correction.
            string name = (TxtName.Text ?? "").Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show(this, "Please enter a hangar name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _hangar.Name = name;
            _hangar.Description = TxtDescription.Text ?? "";
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
