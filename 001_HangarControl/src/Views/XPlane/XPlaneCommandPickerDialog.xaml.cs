/*
 * Lets the user browse the X-Plane command catalog, narrow it by search text, category and type,
 * and pick one entry. When the window loads, the catalog is copied into _allItems and the category
 * list is filled. The initial type filter is then selected, and ApplyFilters rebuilds
 * _filteredItems and rebinds the grid. Every search or filter change runs ApplyFilters again. A
 * double-click, the Select button or Enter stores SelectedCommand and SelectedIsDataRef and closes
 * with DialogResult true, while Escape or Cancel closes with false. The file also holds a small
 * converter that maps null to false and anything else to true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using HangarControl.Services.XPlane;
using HangarControl.Diagnostics.Interfaces; using HangarControl.Diagnostics.Models;

namespace HangarControl.Views.XPlane
{
    /// <summary>
    /// Dialog for picking X-Plane commands from the built-in catalog.
    /// Also supports DataRefs.
    /// </summary>
    public partial class XPlaneCommandPickerDialog : Window
    {
        /// <summary>
        /// Stays empty unless an item was chosen, so callers should check DialogResult before
        /// reading it.
        /// </summary>
        public string SelectedCommand { get; private set; } = "";
        public bool SelectedIsDataRef { get; private set; }
        private const string MODULE_ID = "XPlaneCommandPicker";
        private static readonly ILogService _logger = App.Logger;

        private List<DisplayItem> _allItems = new();
        private List<DisplayItem> _filteredItems = new();
        /// <summary>
        /// Compared with the Tag of each TypeFilter item; ApplyFilters acts on "CMD" and "DREF",
        /// and any other value shows both types.
        /// </summary>
        private string _initialTypeFilter = "ALL";

        public XPlaneCommandPickerDialog()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            _logger?.LogVerbose(MODULE_ID, "XPCP-001", "XPlaneCommandPickerDialog created");
        }

        /// <summary>
        /// A null filter falls back to "ALL". The value is stored before Loaded fires, so OnLoaded
        /// sees it.
        /// </summary>
        public XPlaneCommandPickerDialog(string filterType) : this()
        {
            _initialTypeFilter = filterType ?? "ALL";
        }

        /// <summary>
        /// Order matters: the catalog must be loaded before the combo selections change, because
        /// changing a selection raises a handler that runs ApplyFilters. The final explicit call
        /// still fills the grid when no selection changed.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadCatalog();
            PopulateCategories();

            // Set initial type filter
            if (TypeFilter != null)
            {
                // If no item's Tag matches _initialTypeFilter, the combo keeps whatever selection
                // it already had.
                foreach (ComboBoxItem item in TypeFilter.Items)
                {
                    if (item.Tag as string == _initialTypeFilter)
                    {
                        TypeFilter.SelectedItem = item;
                        break;
                    }
                }
            }

            ApplyFilters();
            SearchBox.Focus();
            _logger?.LogVerbose(MODULE_ID, "XPCP-100", $"Dialog loaded with {_allItems.Count} commands (filter: {_initialTypeFilter})");
        }

        /// <summary>
        /// Wraps each catalog entry in a DisplayItem so the grid can also bind TypeDisplay.
        /// </summary>
        private void LoadCatalog()
        {
            _allItems.Clear();

            foreach (var cmd in XPlaneCommandCatalog.GetAll())
            {
                _allItems.Add(new DisplayItem
                {
                    Command = cmd.Command,
                    Category = cmd.Category,
                    Description = cmd.Description,
                    IsDataRef = cmd.IsDataRef
                });
            }

            _logger?.LogVerbose(MODULE_ID, "XPCP-101", $"Loaded {_allItems.Count} items from catalog");
        }

        private void PopulateCategories()
        {
            CategoryFilter.Items.Clear();

            // The "ALL" entry is added first, so SelectedIndex 0 below means no category
            // filtering.
            ComboBoxItem allItem = new() { Content = "All Categories", Tag = "ALL" };
            CategoryFilter.Items.Add(allItem);

            List<string> categories = XPlaneCommandCatalog.GetCategories().ToList();
            foreach (string cat in categories)
            {
                ComboBoxItem item = new() { Content = cat, Tag = cat };
                CategoryFilter.Items.Add(item);
            }

            CategoryFilter.SelectedIndex = 0;
            _logger?.LogVerbose(MODULE_ID, "XPCP-102", $"Populated {categories.Count} categories");
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void TypeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void ApplyFilters()
        {
            // With an empty catalog, the grid is still rebound so it shows zero rows and "Showing
            // 0 of 0".
            if (_allItems == null || _allItems.Count == 0)
            {
                _filteredItems.Clear();
                UpdateResultsGrid();
                return;
            }

            // Returns without touching the grid if any filter control is still null.
            if (SearchBox == null || CategoryFilter == null || TypeFilter == null)
            {
                return; // Controls not yet initialized
            }

            // Missing selections and null text fall back to "ALL" and an empty search, so nothing
            // is filtered out on their account.
            string searchText = SearchBox?.Text?.Trim().ToLowerInvariant() ?? "";
            string selectedCategory = (CategoryFilter?.SelectedItem as ComboBoxItem)?.Tag as string ?? "ALL";
            string selectedType = (TypeFilter?.SelectedItem as ComboBoxItem)?.Tag as string ?? "ALL";

            // An item survives only if it passes all three tests. For example, with type "DREF"
            // and category "ALL", only datarefs whose fields match the search text remain. The
            // category comparison ignores case.
            _filteredItems = _allItems.Where(item =>
            {
                // Search filter
                if (!Services.SearchHelper.Matches(searchText, item.Command, item.Description, item.Category))
                    return false;

                // Category filter
                if (selectedCategory != "ALL" && !item.Category.Equals(selectedCategory, StringComparison.OrdinalIgnoreCase))
                    return false;

                // Type filter
                if (selectedType == "CMD" && item.IsDataRef)
                    return false;
                if (selectedType == "DREF" && !item.IsDataRef)
                    return false;

                return true;
            }).ToList();

            UpdateResultsGrid();
            _logger?.LogVerbose(MODULE_ID, "XPCP-200", $"Filters applied: {_filteredItems.Count} of {_allItems.Count} items shown");
        }

        private void UpdateResultsGrid()
        {
            if (ResultsGrid == null) return;
            // In the empty-catalog path, the same list instance is cleared in place, so assigning
            // it again without first setting null would not make the grid re-read it.
            ResultsGrid.ItemsSource = null; // Force refresh
            ResultsGrid.ItemsSource = _filteredItems;

            if (CountLabel != null)
            {
                // Shows the filtered count against the full catalog size, for example "Showing 12
                // of 340".
                CountLabel.Text = $"Showing {_filteredItems.Count} of {_allItems.Count}";
            }
        }

        private void ResultsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectCurrentItem();
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            SelectCurrentItem();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _logger?.LogVerbose(MODULE_ID, "XPCP-900", "Dialog cancelled");
            DialogResult = false;
            Close();
        }

        private void SelectCurrentItem()
        {
            // With no row selected, a warning is logged and the dialog stays open.
            if (ResultsGrid.SelectedItem is not DisplayItem item)
            {
                _logger?.LogWarning(MODULE_ID, "XPCP-W300", "No item selected");
                return;
            }

            SelectedCommand = item.Command;
            SelectedIsDataRef = item.IsDataRef;

            _logger?.LogVerbose(MODULE_ID, "XPCP-300", $"Selected: {SelectedCommand} (IsDataRef={SelectedIsDataRef})");
            DialogResult = true;
            Close();
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Enter acts only when a row is selected; otherwise it falls through to the other
            // checks. Escape reuses the Cancel button path.
            if (e.Key == System.Windows.Input.Key.Enter && ResultsGrid.SelectedItem != null)
            {
                SelectCurrentItem();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                BtnCancel_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.F && Services.Remote.RemotePointer.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// One grid row. TypeDisplay is computed from IsDataRef and has no setter.
        /// </summary>
        public class DisplayItem
        {
            public string Command { get; set; } = "";
            public string Category { get; set; } = "";
            public string Description { get; set; } = "";
            public bool IsDataRef { get; set; }
            public string TypeDisplay => IsDataRef ? "DataRef" : "Command";
        }
    }

    /// <summary>
    /// One-way converter: any non-null value becomes true and null becomes false. ConvertBack
    /// throws, so it must not be used in a two-way binding.
    /// </summary>
    public class NullToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
