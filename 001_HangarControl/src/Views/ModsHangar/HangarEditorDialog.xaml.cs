/*
 * Edits a hangar's name and game key, either on a hangar passed in or on a new one, and the caller
 * reads the Hangar property after a true dialog result. Save writes into that same object, so an
 * existing hangar is changed in place. Cancel and a failed name check write nothing. The game key
 * travels through the combo items' tags, which are matched when the dialog opens and read back on
 * save.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Views.ModsHangar
{
    public partial class HangarEditorDialog : Window
    {
        public Hangar? Hangar { get; private set; }

        public HangarEditorDialog(Hangar? existingHangar)
        {
            InitializeComponent();

            if (existingHangar != null)
            {
                Hangar = existingHangar;
                TxtName.Text = Hangar.Name;

                // Set ComboBox selection by tag
                var selectedItem = CmbGameKey.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(i => i.Tag?.ToString() == Hangar.GameKey);
                // A game key that matches no item's tag leaves the combo's selection as it was.
                if (selectedItem != null)
                {
                    CmbGameKey.SelectedItem = selectedItem;
                }
            }
            else
            {
                Hangar = new Hangar();
                // A new hangar starts on the first listed game key.
                CmbGameKey.SelectedIndex = 0;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (Hangar == null) return;

            // A blank or whitespace-only name keeps the dialog open and returns the focus to the
            // name box.
            if (string.IsNullOrWhiteSpace(TxtName.Text))
            {
                MessageBox.Show(this, "Hangar name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtName.Focus();
                return;
            }

            Hangar.Name = TxtName.Text.Trim();
            if (CmbGameKey.SelectedItem is ComboBoxItem selectedBoxItem)
            {
                // An item without a tag stores "generic". With no item selected, the game key
                // keeps its previous value.
                Hangar.GameKey = selectedBoxItem.Tag?.ToString() ?? "generic";
            }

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
