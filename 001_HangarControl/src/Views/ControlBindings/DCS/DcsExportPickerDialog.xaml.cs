/*
 * Modal picker for DCS export variables: the constructor snapshots the catalog and prefills the
 * manual entry box, while OnLoaded builds the category toggle buttons, wraps the list in a
 * filtered collection view and preselects a matching row. Category clicks refilter at once,
 * whereas typing in the search box restarts a 200 ms timer so the view refreshes only after a
 * pause. AcceptSelection prefers the grid row over the typed text and sets DialogResult true only
 * when one of them yields a key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using HangarControl.Services.DCS;

namespace HangarControl.Views.ControlBindings.DCS
{
    /// <summary>
    /// Browse/search dialog for DCS Export.lua variables. Filters by category + free
    /// text, returns the selected key.
    /// </summary>
    public partial class DcsExportPickerDialog : Window
    {
        private readonly List<DcsExportCatalog.DcsExportVar> _allVars;
        private ICollectionView _view;
        /// <summary>
        /// An empty string means no category filter; the "All" button resets the filter to it.
        /// </summary>
        private string _selectedCategory = "";
        /// <summary>
        /// Debounce timer: each keystroke restarts it, and its Tick handler stops it so the filter
        /// runs once per pause in typing.
        /// </summary>
        private readonly DispatcherTimer _filterTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };

        /// <summary>The selected variable key, or null/empty if cancelled.</summary>
        public string SelectedKey { get; private set; }

        public DcsExportPickerDialog(string initialKey = null)
        {
            InitializeComponent();
            _allVars = DcsExportCatalog.GetAll().ToList();
            _filterTimer.Tick += (_, _) => { _filterTimer.Stop(); ApplyFilter(); };

            if (!string.IsNullOrEmpty(initialKey))
            {
                // Strip DCS: prefix if user passed "DCS:LightStrip0_R"
                var key = initialKey.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase) ? initialKey[4..] : initialKey;
                ManualEntryBox.Text = key;
            }

            // Defer VarsGrid.ItemsSource + ApplyFilter to Loaded so the dialog
            // can paint before the grid is built.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BuildCategoryButtons();
            // The default view wraps _allVars, and FilterItem is called for every item on each
            // Refresh.
            _view = CollectionViewSource.GetDefaultView(_allVars);
            _view.Filter = FilterItem;
            VarsGrid.ItemsSource = _view;
            UpdateCount();

            // If initial key matches one of our variables, select it
            if (!string.IsNullOrEmpty(ManualEntryBox.Text))
            {
                // Case-insensitive lookup of the prefilled text. With no match the grid stays
                // unselected, but the text remains as the manual fallback for AcceptSelection.
                var match = _allVars.FirstOrDefault(v => v.Key.Equals(ManualEntryBox.Text, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    VarsGrid.SelectedItem = match;
                    VarsGrid.ScrollIntoView(match);
                }
            }
            SearchBox.Focus();
        }

        private void BuildCategoryButtons()
        {
            var allBtn = new ToggleButton { Content = "All", IsChecked = true };
            allBtn.SetResourceReference(Control.StyleProperty, "CategoryToggle");
            allBtn.Style = (Style)FindResource("CategoryToggle");
            allBtn.Click += (s, e) => { _selectedCategory = ""; SetActiveCategory(allBtn); ApplyFilter(); };
            CategoryPanel.Children.Add(allBtn);

            foreach (var cat in DcsExportCatalog.GetCategories())
            {
                var btn = new ToggleButton { Content = cat };
                btn.Style = (Style)FindResource("CategoryToggle");
                var catLocal = cat; // capture
                btn.Click += (s, e) => { _selectedCategory = catLocal; SetActiveCategory(btn); ApplyFilter(); };
                CategoryPanel.Children.Add(btn);
            }
        }

        private void SetActiveCategory(ToggleButton active)
        {
            // Gives the buttons radio-like behaviour: every other toggle is unchecked and the
            // clicked one is forced on. Without this, clicking the active button would toggle it
            // off.
            foreach (var child in CategoryPanel.Children)
            {
                if (child is ToggleButton b)
                    b.IsChecked = (b == active);
            }
        }

        private bool FilterItem(object obj)
        {
            if (obj is not DcsExportCatalog.DcsExportVar v) return false;
            if (!string.IsNullOrEmpty(_selectedCategory) &&
                !v.Category.Equals(_selectedCategory, StringComparison.OrdinalIgnoreCase))
                return false;

            // The query is trimmed and lower-cased, so " RPM " matches any key, title, category,
            // units or description containing "rpm". Units and Description are coalesced because
            // they may be null.
            var q = SearchBox.Text?.Trim().ToLowerInvariant() ?? "";
            if (string.IsNullOrEmpty(q)) return true;

            return v.Key.ToLowerInvariant().Contains(q)
                || v.Title.ToLowerInvariant().Contains(q)
                || v.Category.ToLowerInvariant().Contains(q)
                || (v.Units ?? "").ToLowerInvariant().Contains(q)
                || (v.Description ?? "").ToLowerInvariant().Contains(q);
        }

        private void ApplyFilter()
        {
            // _view is null until OnLoaded runs, so a timer tick before that only sets the label
            // to "0 items".
            _view?.Refresh();
            UpdateCount();
        }

        private void UpdateCount()
        {
            // The view exposes no count, so the filtered items are enumerated, which takes a full
            // pass per refresh.
            var filtered = _view?.Cast<object>().Count() ?? 0;
            CountLabel.Text = $"{filtered} items";
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _filterTimer.Stop();
            _filterTimer.Start();
        }

        private void VarsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AcceptSelection();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            AcceptSelection();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // SelectedKey is left untouched, so it stays null after a cancel.
            DialogResult = false;
            Close();
        }

        private void AcceptSelection()
        {
            // A selected row wins over typed text: with a row selected and "Foo" in the manual
            // box, the row's key is returned.
            if (VarsGrid.SelectedItem is DcsExportCatalog.DcsExportVar v)
            {
                SelectedKey = v.Key;
            }
            else if (!string.IsNullOrWhiteSpace(ManualEntryBox.Text))
            {
                SelectedKey = ManualEntryBox.Text.Trim();
            }
            else
            {
                // The dialog stays open with SelectedKey unset, so OK does nothing until something
                // is chosen or typed.
                return; // nothing selected or typed
            }
            DialogResult = true;
            Close();
        }
    }
}
