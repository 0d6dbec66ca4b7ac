/*
 * Shows a list of shortcut paths, each named by its file name without extension and sorted by that
 * name, and returns the path the user picks in SelectedShortcut. The constructor binds the list
 * and preselects the first row. Select or a double-click stores the highlighted path and closes
 * with a true result, while Cancel closes with false and leaves SelectedShortcut null.
 */
using System.Linq;
using System.Windows;

namespace HangarControl.Views.AppHangar
{
    public partial class ShortcutSelectionDialog : Window
    {
        public string? SelectedShortcut { get; private set; }

        public ShortcutSelectionDialog(string[] shortcutPaths)
        {
            InitializeComponent();

            // Create shortcut items sorted by name
            var items = shortcutPaths.Select(path => new ShortcutItem
            {
                Name = System.IO.Path.GetFileNameWithoutExtension(path),
                Path = path
            }).OrderBy(x => x.Name).ToList();

            // shortcutPaths must be non-null because Select is called on it. For example, paths
            // ending in Zeta.lnk and Alpha.lnk list as Alpha then Zeta, and equal names keep their
            // input order.
            ShortcutsList.ItemsSource = items;

            // Select first item by default
            if (items.Count > 0)
            {
                // Preselecting lets Select work at once; an empty array leaves nothing selected,
                // so Select shows the prompt instead.
                ShortcutsList.SelectedIndex = 0;
            }
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            if (ShortcutsList.SelectedItem is ShortcutItem selected)
            {
                SelectedShortcut = selected.Path;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show(this, "Please select a shortcut.", "Selection Required",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ShortcutsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (ShortcutsList.SelectedItem is ShortcutItem selected)
            {
                SelectedShortcut = selected.Path;
                DialogResult = true;
                Close();
            }
        }

        private class ShortcutItem
        {
            public string Name { get; set; } = "";
            public string Path { get; set; } = "";
        }
    }
}
