/*
 * A WPF dialog for choosing one DCS axis or command from the aircraft libraries, plus an optional
 * value and a pulse flag. On load it fills the aircraft list, restores the remembered tab, then
 * selects the remembered aircraft. That selection raises AircraftFilter_SelectionChanged, which
 * merges the aircraft's entries with the universal ones. Both lists are wrapped in collection
 * views whose predicates read the category combo and the debounced search box. Picking a row
 * writes its id into the manual entry box. OK reads that box, the value box and the pulse checkbox
 * into the public result properties.
 */
using HangarControl.Services;
using HangarControl.Services.DCS.AircraftLibrary;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace HangarControl.Views.ControlBindings.DCS
{
    public partial class DcsAxisPickerDialog : Window
    {
        /// <summary>
        /// Set only in BtnOk_Click from the trimmed manual entry text, so it stays null when the
        /// dialog is cancelled.
        /// </summary>
        public string? SelectedId { get; private set; }
        public double? SelectedValue { get; private set; }
        public bool SelectedPulse { get; private set; } = true;
        /// <summary>
        /// True when the confirmed id starts with the "DCS_AXIS:" prefix, which only axis rows
        /// write into the entry box.
        /// </summary>
        public bool IsAxisSelection { get; private set; }
        /// <summary>
        /// Set when a grid row is selected, not on OK, so it stays null if the id was only typed by
        /// hand.
        /// </summary>
        public string? SelectedDisplayName { get; private set; }
        /// <summary>
        /// Updated on every aircraft selection change, so it holds the current aircraft even when
        /// the dialog is cancelled.
        /// </summary>
        public string? SelectedAircraftId { get; private set; }

        private ICollectionView? _axesView;
        private ICollectionView? _commandsView;

        /// <summary>
        /// These static fields keep the last category, tab and aircraft across dialog instances in
        /// the same process. "ALL" means no category restriction, and the filter predicates read
        /// this field directly.
        /// </summary>
        private static string _lastCategory = "ALL";
        private static int _lastTabIndex = 0;
        private static string? _lastAircraftId;
        /// <summary>
        /// Raised only while the remembered aircraft is being restored, so the selection handler
        /// does not persist it again.
        /// </summary>
        private bool _restoringAircraft = false;

        // Debounce timer for search text changes
        private readonly DispatcherTimer _filterTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };

        private List<DcsAxis> _allAxes = new();
        private List<DcsCommand> _allCommands = new();

        /// <summary>
        /// The initial values pre-fill the inputs. For example, an initialValue of 0.5 shows as
        /// "0.5", formatted with the current culture.
        /// </summary>
        public DcsAxisPickerDialog(string? initialId = null, double? initialValue = null, bool initialPulse = true)
        {
            InitializeComponent();
            WindowPlacementMemory.Attach(this, nameof(DcsAxisPickerDialog));
            Loaded += OnLoaded;
            // The tick stops the timer first, so the filter runs once per pause in typing instead
            // of repeating every 200 ms.
            _filterTimer.Tick += (_, _) => { _filterTimer.Stop(); ApplyFilter(); };
            if (!string.IsNullOrEmpty(initialId)) ManualEntryBox.Text = initialId;
            if (initialValue.HasValue) ValueBox.Text = initialValue.Value.ToString();
            ChkPulse.IsChecked = initialPulse;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The aircraft items must exist before the restore step can match a stored id against
            // their tags.
            LoadAircraftList();
            // Restore tab first, so the data load below builds that tab's categories and
            // restores the stored category.
            MainTabs.SelectedIndex = _lastTabIndex;
            RestoreLastSelections();
        }

        private void LoadAircraftList()
        {
            AircraftFilter.Items.Clear();
            var aircraft = AircraftLibraryService.Instance.GetAllAircraft().OrderBy(a => a.DisplayName);
            foreach (var ac in aircraft)
            {
                AircraftFilter.Items.Add(new ComboBoxItem { Tag = ac.AircraftId, Content = ac.DisplayName });
            }

            // Add a fallback if empty
            if (AircraftFilter.Items.Count == 0)
            {
                // The fallback item has an empty tag, so selecting it loads only the universal
                // axes and commands.
                AircraftFilter.Items.Add(new ComboBoxItem { Tag = "", Content = "(No aircraft libraries found)" });
            }
        }

        private void RestoreLastSelections()
        {
            _restoringAircraft = true;
            try
            {
                // Setting SelectedItem raises the selection handler synchronously, so it still
                // sees the flag and skips saving.
                RestoreAircraftSelection();
                // The AircraftFilter_SelectionChanged handler will fire and load data.
            }
            finally { _restoringAircraft = false; }
        }

        private void RestoreAircraftSelection()
        {
            // Fall back to the persisted aircraft when none was chosen in this session
            if (string.IsNullOrEmpty(_lastAircraftId))
                _lastAircraftId = DcsAircraftMemory.Load();

            if (!string.IsNullOrEmpty(_lastAircraftId))
            {
                // The tag match ignores case. If the stored aircraft is no longer in the list, the
                // first item is selected instead.
                var match = AircraftFilter.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), _lastAircraftId, StringComparison.OrdinalIgnoreCase));
                if (match != null) { AircraftFilter.SelectedItem = match; }
            }

            // Default to first if nothing restored
            if (AircraftFilter.SelectedItem == null && AircraftFilter.Items.Count > 0)
                AircraftFilter.SelectedIndex = 0;
        }

        private void AircraftFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var aircraftId = (AircraftFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            _lastAircraftId = aircraftId;
            SelectedAircraftId = aircraftId;
            // Only changes made by the user are written to the persisted aircraft memory.
            if (!_restoringAircraft)
                DcsAircraftMemory.Save(aircraftId);
            LoadDataForAircraft(aircraftId);
        }

        private void LoadDataForAircraft(string? aircraftId)
        {
            _allAxes.Clear();
            _allCommands.Clear();

            // A null or empty id, or an id the library does not know, leaves only the universal
            // entries.
            if (!string.IsNullOrEmpty(aircraftId))
            {
                var airframe = AircraftLibraryService.Instance.GetAircraft(aircraftId);
                if (airframe != null)
                {
                    _allAxes.AddRange(airframe.Axes);
                    _allCommands.AddRange(airframe.Commands);
                }
            }

            // Add universal axes and commands
            _allAxes.AddRange(AircraftLibraryService.GetUniversalAxes());
            _allCommands.AddRange(AircraftLibraryService.GetUniversalCommands());

            // Setup Axes view
            _axesView = CollectionViewSource.GetDefaultView(_allAxes);
            // The filter is reassigned on every load, so a view over the same list keeps using
            // these predicates.
            _axesView.Filter = AxisFilterPredicate;
            AxesGrid.ItemsSource = _axesView;

            // Setup Commands view
            _commandsView = CollectionViewSource.GetDefaultView(_allCommands);
            _commandsView.Filter = CommandFilterPredicate;
            CommandsGrid.ItemsSource = _commandsView;

            // Rebuilding the category combo sets its selection, which raises
            // CategoryFilter_SelectionChanged and refreshes both views.
            RebuildCategoryFilter();
            UpdateCounts();
        }

        private void RebuildCategoryFilter()
        {
            // The previous category is captured before Items.Clear, because clearing drops the
            // selection. The selection handler would then reset _lastCategory to "ALL". On first
            // load there is no selection, so the stored static category is used.
            var prevCat = (CategoryFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? _lastCategory;
            CategoryFilter.Items.Clear();
            CategoryFilter.Items.Add(new ComboBoxItem { Tag = "ALL", Content = "All categories" });

            IEnumerable<string> ucats;

            // The category list is built from whichever tab is active, so the Axes and Commands
            // tabs can offer different categories.
            if (MainTabs.SelectedIndex == 0) // Axes tab
            {
                // Distinct ignores case and keeps the first spelling it meets, so "Engine" and
                // "ENGINE" appear once.
                ucats = _allAxes
                    .Where(a => !string.IsNullOrWhiteSpace(a.Category))
                    .Select(a => a.Category!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(c => c);
            }
            else // Commands tab
            {
                ucats = _allCommands
                    .Where(c => !string.IsNullOrWhiteSpace(c.Category))
                    .Select(c => c.Category!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(c => c);
            }

            foreach (var cat in ucats)
                CategoryFilter.Items.Add(new ComboBoxItem { Tag = cat, Content = cat });

            // Restore previous category selection
            var match = CategoryFilter.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), prevCat, StringComparison.OrdinalIgnoreCase));
            // If the previous category does not exist for this tab or aircraft, the selection
            // falls back to "All categories".
            CategoryFilter.SelectedItem = match ?? CategoryFilter.Items[0];
        }

        private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as the one raised while the items are cleared, is treated as
            // "ALL".
            _lastCategory = (CategoryFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
            ApplyFilter();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Debounce: reset timer on every keystroke
            _filterTimer.Stop();
            // Restarting the timer on each keystroke means filtering happens 200 ms after the last
            // key.
            _filterTimer.Start();
        }

        private void ApplyFilter()
        {
            // Both views are refreshed regardless of the active tab, because the category and
            // search text apply to each of them.
            _axesView?.Refresh();
            _commandsView?.Refresh();
            UpdateCounts();
        }

        private bool AxisFilterPredicate(object obj)
        {
            if (obj is not DcsAxis axis) return false;

            // Entries whose category starts with "Universal" skip the category check. For example,
            // with "Flight Controls" selected, a "Universal Axes" entry passes but an "Engine"
            // entry is rejected. Both are still subject to the search.
            var isUniversal = axis.Category != null && axis.Category.StartsWith("Universal", StringComparison.OrdinalIgnoreCase);

            if (_lastCategory != "ALL" && !isUniversal)
            {
                if (axis.Category == null) return false;
                if (!string.Equals(axis.Category, _lastCategory, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // The trimmed search text is checked against the id, display name, description and
            // category.
            var searchStr = SearchBox?.Text?.Trim() ?? "";
            return SearchHelper.Matches(searchStr, axis.Id, axis.DisplayName, axis.Description, axis.Category);
        }

        private bool CommandFilterPredicate(object obj)
        {
            if (obj is not DcsCommand cmd) return false;

            // These are the same category and search rules as the axis predicate, applied to
            // commands.
            var isUniversal = cmd.Category != null && cmd.Category.StartsWith("Universal", StringComparison.OrdinalIgnoreCase);

            if (_lastCategory != "ALL" && !isUniversal)
            {
                if (cmd.Category == null) return false;
                if (!string.Equals(cmd.Category, _lastCategory, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            var searchStr = SearchBox?.Text?.Trim() ?? "";
            return SearchHelper.Matches(searchStr, cmd.Id, cmd.DisplayName, cmd.Description, cmd.Category);
        }

        private void AxesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AxesGrid.SelectedItem is DcsAxis axis)
            {
                // The "DCS_AXIS:" prefix lets BtnOk_Click tell an axis apart from a command, whose
                // id is written without a prefix.
                ManualEntryBox.Text = "DCS_AXIS:" + axis.Id;
                SelectedDisplayName = $"{axis.DisplayName ?? axis.Id} (Dev {axis.DeviceId}, Code {axis.CommandCode})";
                // Clearing the other grid raises its handler with a null item, which the type
                // check ignores.
                CommandsGrid.SelectedItem = null; // clear other grid
            }
        }

        private void CommandsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CommandsGrid.SelectedItem is DcsCommand cmd)
            {
                ManualEntryBox.Text = cmd.Id;
                SelectedDisplayName = $"{cmd.DisplayName ?? cmd.Id} (Dev {cmd.DeviceId}, Code {cmd.CommandCode})";
                AxesGrid.SelectedItem = null; // clear other grid

                // Seed the pulse toggle from the command's control type:
                // momentary commands are pulsed.
                if (!string.IsNullOrEmpty(cmd.ControlType))
                    ChkPulse.IsChecked = string.Equals(
                        cmd.ControlType, "momentary", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click confirms only when a row is selected, and it goes through the same
            // validation as the OK button.
            if (AxesGrid.SelectedItem != null || CommandsGrid.SelectedItem != null)
                BtnOk_Click(sender, new RoutedEventArgs());
        }

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source != MainTabs) return; // ignore events bubbled from child DataGrids
            // The first tab is selected by layout before any data is loaded; rebuilding then
            // would overwrite the stored tab and category.
            if (_axesView == null) return;

            // The tab index is stored statically so the next dialog opens on the same tab.
            _lastTabIndex = MainTabs.SelectedIndex;
            RebuildCategoryFilter();
            UpdateCounts();
        }

        private void UpdateCounts()
        {
            // This returns early when the tab control is not yet available.
            if (MainTabs == null) return;

            if (MainTabs.SelectedIndex == 0)
            {
                // The count comes from enumerating the filtered view. For example, 1 gives "1
                // axis" and 3 gives "3 axes".
                var count = _axesView?.Cast<object>().Count() ?? 0;
                CountLabel.Text = $"{count} ax{(count == 1 ? "is" : "es")}";
            }
            else
            {
                var count = _commandsView?.Cast<object>().Count() ?? 0;
                CountLabel.Text = $"{count} command{(count == 1 ? "" : "s")}";
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The manual entry box is the only source of the id, so an id typed by hand is
            // accepted as well as a picked row.
            var text = ManualEntryBox.Text?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                MessageBox.Show(this, "Please select an axis or command.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedId = text;
            IsAxisSelection = text.StartsWith("DCS_AXIS:", StringComparison.OrdinalIgnoreCase);
            // An empty or unparseable value gives null. Parsing uses the current culture.
            SelectedValue = double.TryParse(ValueBox.Text, out var v) ? v : null;
            SelectedPulse = ChkPulse.IsChecked == true;

            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
