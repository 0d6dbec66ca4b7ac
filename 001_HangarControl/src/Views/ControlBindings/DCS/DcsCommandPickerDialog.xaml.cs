/*
 * Lets the user choose a DCS command for a binding, either by picking a row from a filterable grid
 * or by typing a command ID. The grid shows the chosen aircraft's library commands merged with the
 * universal commands. On load the aircraft list is filled and the remembered aircraft is selected,
 * which raises AircraftFilter_SelectionChanged; that handler reloads the commands, rebuilds the
 * categories, refilters and reselects the preferred row. Category, search text, aircraft and last
 * pick live in static fields, so the next picker opened in the same session starts from them. OK,
 * a double-click or manual entry fill the Selected* outputs, may turn a multiposition or rotary
 * command into an "MPOS:" stepped selector, and set DialogResult. Custom commands can be added,
 * edited or deleted through CustomDcsCommandStore, after which the library is reloaded and the
 * grid is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;
using System.Windows.Input;
using System.Windows.Threading;
using HangarControl.Services.DCS.AircraftLibrary;

namespace HangarControl.Views.ControlBindings.DCS
{
    public partial class DcsCommandPickerDialog : Window
    {
        /// <summary>
        /// Default collection view over _allCommands that carries the filter and the DisplayName
        /// sort, and that the grid binds to. It stays null until an aircraft with a non-empty ID
        /// has been loaded.
        /// </summary>
        private ICollectionView? _view;
        /// <summary>
        /// Aircraft whose commands are shown. The custom command buttons refuse to act while it is
        /// null or empty, as it is for the placeholder entry whose Tag is "".
        /// </summary>
        private string? _currentAircraftId;

        // Cached display name for the last row the user picked. Surfaced
        // through SelectedDisplayName so callers can read it after the dialog closes.
        private string? _lastSelectedDisplayName;
        /// <summary>
        /// After a stepped selector setup this holds the "MPOS:..." ID followed by " (stepped
        /// selector)" instead of the row label.
        /// </summary>
        public string? SelectedDisplayName => _lastSelectedDisplayName;

        // Static fields remember the user's last choice across dialog opens within
        // the same app session so every new picker comes up where the user left off.
        private static string? _lastAircraftId;
        /// <summary>
        /// Written whenever a grid row is selected. TrySelectPreferredRow uses it only when the
        /// manual entry box is blank.
        /// </summary>
        private static string? _lastPickedCommandId;

        // Set true while the picker selects a remembered row itself so the
        // pulse checkbox keeps its current value.
        private bool _suppressAutoPulse;

        // Set true while RestoreLastSelections runs so the aircraft SelectionChanged
        // handler knows not to overwrite the memory we're reading.
        private bool _restoringAircraft;

        // Outputs
        public string? SelectedCommandId { get; private set; }
        /// <summary>
        /// Null when ValueBox does not parse as a double in the current culture. It is forced to 1
        /// for stepped selectors.
        /// </summary>
        public double? SelectedValue { get; private set; }
        public string? SelectedAircraftId { get; private set; }
        public string? SelectedControlType { get; private set; }
        /// <summary>
        /// Stays 0 unless the chosen ID is found among the loaded commands or comes from a grid
        /// row.
        /// </summary>
        public float SelectedReleaseValue { get; private set; }
        /// <summary>
        /// Defaults to 1 and, like the release value, is only replaced by a matched command's
        /// values.
        /// </summary>
        public float SelectedPressValue { get; private set; } = 1f;
        /// <summary>
        /// Taken from the pulse checkbox on confirm and forced to false for stepped selectors.
        /// </summary>
        public bool SelectedPulse { get; private set; } = true;
        /// <summary>
        /// Position values of the matched command. OfferSteppedSelectorSetup uses them to prefill
        /// its prompt.
        /// </summary>
        public List<string>? SelectedPositions { get; private set; }

        /// <summary>
        /// The same list instance is cleared and refilled for each aircraft, so
        /// CollectionViewSource.GetDefaultView keeps handing back the same view for it.
        /// </summary>
        private List<DcsCommand> _allCommands = new();
        /// <summary>
        /// Debounces the search box: filtering runs only after 200 ms with no further typing.
        /// </summary>
        private readonly DispatcherTimer _filterTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };

        /// <summary>
        /// The initial values only prefill the controls. A prefilled command ID later makes
        /// TrySelectPreferredRow jump to that command instead of the remembered one.
        /// </summary>
        public DcsCommandPickerDialog(string? initialCommandId = null, double? initialValue = null, bool initialPulse = true)
        {
            InitializeComponent();
            Services.WindowPlacementMemory.Attach(this, "DcsCommandPickerDialog");
            Loaded += OnLoaded;

            // Stopping the timer first makes each burst of typing produce exactly one filter pass.
            _filterTimer.Tick += (_, _) =>
            {
                _filterTimer.Stop();
                ApplyFilter();
            };

            if (!string.IsNullOrEmpty(initialCommandId))
            {
                ManualEntryBox.Text = initialCommandId;
            }
            if (initialValue.HasValue)
            {
                // Formatted in the current culture, the same culture the confirm handlers use when
                // they parse ValueBox.
                ValueBox.Text = initialValue.Value.ToString();
            }
            // Selecting a grid row can still change this, except while TrySelectPreferredRow sets
            // _suppressAutoPulse.
            ChkPulse.IsChecked = initialPulse;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The aircraft items must exist before the restore step can match a remembered ID
            // against their Tags.
            LoadAircraftList();
            RestoreLastSelections();
        }

        private void LoadAircraftList()
        {
            // Clearing first keeps the list from doubling if Loaded fires again.
            AircraftFilter.Items.Clear();
            var library = AircraftLibraryService.Instance;
            foreach (var aircraft in library.GetAllAircraft().OrderBy(a => a.DisplayName))
            {
                AircraftFilter.Items.Add(new ComboBoxItem
                {
                    Tag = aircraft.AircraftId,
                    Content = aircraft.DisplayName
                });
            }

            // The placeholder has an empty Tag, so selecting it loads no commands and blocks the
            // custom command buttons.
            if (AircraftFilter.Items.Count == 0)
            {
                AircraftFilter.Items.Add(new ComboBoxItem
                {
                    Tag = "",
                    Content = "(No aircraft libraries found)"
                });
            }
        }

        // Restore the user's last aircraft and search text so reopening
        // the picker lands them right where they were.
        private void RestoreLastSelections()
        {
            // Tells AircraftFilter_SelectionChanged not to write the restored aircraft back to
            // disk.
            _restoringAircraft = true;
            try
            {
                RestoreAircraftSelection();
            }
            finally
            {
                // Reset in finally so a throwing selection handler cannot leave disk saving
                // switched off.
                _restoringAircraft = false;
            }
            SearchBox.Text = _lastSearch;
        }

        private void RestoreAircraftSelection()
        {
            // Prefer the static in-session memory; fall back to the on-disk file
            // the first time the picker opens in a fresh app session.
            if (string.IsNullOrEmpty(_lastAircraftId))
                _lastAircraftId = DcsAircraftMemory.Load();

            if (!string.IsNullOrEmpty(_lastAircraftId))
            {
                // Tags are compared case-insensitively, so "f-16c" matches "F-16C".
                var match = AircraftFilter.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), _lastAircraftId, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    AircraftFilter.SelectedItem = match;
                }
            }

            // With no remembered or matching aircraft, the first item is selected: the
            // alphabetically first aircraft or the placeholder.
            if (AircraftFilter.SelectedItem == null && AircraftFilter.Items.Count > 0)
            {
                AircraftFilter.SelectedIndex = 0;
            }
        }

        private void AircraftFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A missing item or Tag gives a null ID, which LoadCommandsForAircraft treats as "no
            // commands".
            string? aircraftId = (AircraftFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            _lastAircraftId = aircraftId;
            SelectedAircraftId = aircraftId;
            _currentAircraftId = aircraftId;
            // Only selections the user makes persist to disk. The restore path already read its
            // value from there.
            if (!_restoringAircraft)
                DcsAircraftMemory.Save(aircraftId);
            // The order matters. Categories are derived from the freshly loaded _allCommands, and
            // the preferred row is looked up in the filtered view, so both must follow the load
            // and the filter.
            LoadCommandsForAircraft(aircraftId);
            RebuildCategoryFilter();
            ApplyFilter();

            // After the grid is repopulated, land the user on the typed or last
            // picked command so they don't have to scroll and re-click it.
            TrySelectPreferredRow();
        }

        private void LoadCommandsForAircraft(string? aircraftId)
        {
            // Cleared before the ID check, so an empty ID leaves no commands in the list.
            _allCommands.Clear();
            if (string.IsNullOrEmpty(aircraftId))
            {
                return;
            }

            var library = AircraftLibraryService.Instance;
            var aircraft = library.GetAircraft(aircraftId);
            // An unknown aircraft or one with no command list still gets the universal commands.
            if (aircraft?.Commands != null)
            {
                _allCommands.AddRange(aircraft.Commands);
            }
            // Merge the universal DCS commands shared by every aircraft.
            _allCommands.AddRange(AircraftLibraryService.GetUniversalCommands());

            _view = CollectionViewSource.GetDefaultView(_allCommands);
            // Filter and sort are reapplied on every load. Because the view instance is reused,
            // this replaces the earlier settings rather than stacking them.
            _view.Filter = FilterPredicate;
            _view.SortDescriptions.Clear();
            _view.SortDescriptions.Add(new SortDescription(nameof(DcsCommand.DisplayName), ListSortDirection.Ascending));
            Grid.ItemsSource = _view;
            UpdateCount();
        }

        private void RebuildCategoryFilter()
        {
            // The ID is read before Items.Clear, because clearing can raise
            // CategoryFilter_SelectionChanged with no selection, which resets _lastCategory to
            // "ALL".
            var prevTag = (CategoryFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? _lastCategory;
            CategoryFilter.Items.Clear();
            CategoryFilter.Items.Add(new ComboBoxItem { Tag = "ALL", Content = "All categories" });

            // Categories are de-duplicated case-insensitively, so "Radio" and "RADIO" produce one
            // entry, spelled as first seen. Blank categories are skipped.
            var cats = _allCommands
                .Where(c => !string.IsNullOrWhiteSpace(c.Category))
                .Select(c => c.Category!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c);

            foreach (var c in cats)
            {
                CategoryFilter.Items.Add(new ComboBoxItem { Tag = c, Content = c });
            }

            // Restore the previously-selected category if it still exists; otherwise fall back to ALL.
            var match = CategoryFilter.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), prevTag, StringComparison.OrdinalIgnoreCase));
            // Setting SelectedItem raises CategoryFilter_SelectionChanged, which records the
            // category and refilters. A category missing from the new aircraft falls back to ALL.
            CategoryFilter.SelectedItem = match ?? CategoryFilter.Items[0];
        }

        /// <summary>
        /// Static, so the category carries over to the next picker opened in this session. "ALL"
        /// disables category filtering.
        /// </summary>
        private static string _lastCategory = "ALL";
        private static string _lastSearch = "";

        private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, as happens while the items are cleared, is stored as "ALL".
            _lastCategory = (CategoryFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
            ApplyFilter();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Restarting on every keystroke pushes the filter back each time. For example, typing
            // "flap" quickly filters once, 200 ms after the "p".
            _filterTimer.Stop();
            _filterTimer.Start();
        }

        private void ApplyFilter()
        {
            // SearchBox can still be null when handlers fire during InitializeComponent.
            if (SearchBox == null)
            {
                return;
            }
            _lastSearch = SearchBox.Text;
            // With no view loaded yet, only the count is updated, and it shows 0.
            _view?.Refresh();
            UpdateCount();
        }

        private bool FilterPredicate(object obj)
        {
            if (!(obj is DcsCommand c))
            {
                return false;
            }

            // Category is checked first, so rows in another category are rejected before any text
            // matching.
            if (_lastCategory != "ALL" && !string.Equals(c.Category, _lastCategory, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Reads the live SearchBox text, trimmed, rather than _lastSearch. ID, display name,
            // description and category are all passed to SearchHelper.Matches.
            return Services.SearchHelper.Matches(SearchBox?.Text?.Trim() ?? "", c.Id, c.DisplayName, c.Description, c.Category);
        }

        private void UpdateCount()
        {
            // Enumerating the view yields only rows that pass the filter, so this counts the
            // visible commands.
            var n = _view?.Cast<object>().Count() ?? 0;
            // Gives "1 command" for one row and "12 commands" for twelve.
            CountLabel.Text = $"{n} command{(n == 1 ? "" : "s")}";
        }

        private void TrySelectPreferredRow()
        {
            if (_view == null) return;

            // Priority: text box content (if user typed something) > last picked command.
            string? key = ManualEntryBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(key))
                key = _lastPickedCommandId;
            if (string.IsNullOrWhiteSpace(key)) return;

            // Only the filtered view is searched, so a command hidden by the current category or
            // search is not selected.
            var match = _view.Cast<object>().OfType<DcsCommand>()
                .FirstOrDefault(c => string.Equals(c.Id, key, StringComparison.OrdinalIgnoreCase));
            if (match == null) return;

            // The grid raises Grid_SelectionChanged synchronously. The flag stops that handler
            // from overwriting the pulse checkbox for a row the picker chose itself.
            _suppressAutoPulse = true;
            try
            {
                Grid.SelectedItem = match;
                Grid.ScrollIntoView(match);
            }
            finally
            {
                _suppressAutoPulse = false;
            }
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = Grid.SelectedItem as DcsCommand;
            if (selected != null)
            {
                // Copying the ID into the manual box means BtnOk_Click takes its manual branch
                // after any grid pick. That branch then recovers metadata through FillMetadataFor.
                ManualEntryBox.Text = selected.Id;
                // Cache a "Display Name (Dev X, Code Y)" label so callers can show
                // a human readable name without re-querying the dialog after it closes.
                _lastSelectedDisplayName = $"{selected.DisplayName ?? selected.Id} (Dev {selected.DeviceId}, Code {selected.CommandCode})";
                _lastPickedCommandId = selected.Id;
                // Momentary controls default to pulse, all other control types don't.
                // The user can still change the checkbox afterwards.
                if (!_suppressAutoPulse && !string.IsNullOrEmpty(selected.ControlType))
                {
                    // Only "momentary" turns pulse on. Every other non-empty control type turns it
                    // off, and an empty type leaves the checkbox alone.
                    ChkPulse.IsChecked = string.Equals(selected.ControlType, "momentary", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem != null)
            {
                // Double-click reuses the OK logic, including the stepped selector offer and
                // validation.
                BtnOk_Click(sender, new RoutedEventArgs());
            }
        }

        // Multiposition and rotary selectors can be set up to step one position at a
        // time from an encoder or a pair of buttons instead of sending a fixed value.
        // Returns false when the user cancels the setup.
        private bool OfferSteppedSelectorSetup()
        {
            // Returning true here means nothing needs setting up and the caller may close the
            // dialog.
            if (string.IsNullOrWhiteSpace(SelectedCommandId)) return true;
            // An ID already in MPOS form is not wrapped a second time.
            if (SelectedCommandId.StartsWith("MPOS:", StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.Equals(SelectedControlType, "multiposition", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(SelectedControlType, "rotary", StringComparison.OrdinalIgnoreCase))
                return true;

            var offer = CustomMessageBox.Show(this,
                $"'{SelectedCommandId}' is a {SelectedControlType} selector.\n\n" +
                "Set it up so an encoder (or a pair of buttons) steps it one position at a time?\n\n" +
                "Select 'No' to send a single fixed value instead.",
                "DCS Selector Setup", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Answering No keeps the single fixed value, and the caller still closes the dialog.
            if (offer != MessageBoxResult.Yes) return true;

            // Seed example: Positions ["0","0.10","0.2"] prefill as "0,0.1,0.2". If any entry
            // fails to parse, the prompt shows the count "3". Fewer than two positions leave the
            // box empty.
            int knownCount = SelectedPositions?.Count ?? 0;
            string? seed = null;
            if (knownCount >= 2)
            {
                var cleaned = new List<string>(knownCount);
                bool ok = true;
                foreach (var p in SelectedPositions!)
                {
                    // Parsed and reformatted with the invariant culture, so the seed always uses
                    // "." and commas stay free to act as separators.
                    if (!double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) { ok = false; break; }
                    cleaned.Add(d.ToString(CultureInfo.InvariantCulture));
                }
                if (ok) seed = string.Join(",", cleaned);
            }

            var prompt = new TextPromptDialog
            {
                Owner        = this,
                Title        = "Selector Positions",
                Prompt       = "How many positions does this selector have?\n\n" +
                               "Enter a count (for example 9) and the positions are spread evenly from 0 to 1.\n" +
                               "If the switch uses its own values, type them separated by commas, for example:\n" +
                               "-0.1,0,0.1,0.2\n\n" +
                               "Add ,W on the end to wrap from the last position back to the first.",
                InputText    = seed ?? (knownCount >= 2 ? knownCount.ToString(CultureInfo.InvariantCulture) : "")
            };
            // Cancelling the prompt returns false, so the caller leaves the picker open.
            if (prompt.ShowDialog() != true) return false;

            string raw = (prompt.InputText ?? "").Trim();
            if (string.IsNullOrWhiteSpace(raw)) return false;

            bool wrap = false;
            // A trailing ",W" marks wrap-around. "9,W" becomes raw "9" with wrap on, while ",W"
            // alone leaves nothing and is rejected below.
            if (raw.EndsWith(",W", StringComparison.OrdinalIgnoreCase))
            {
                wrap = true;
                raw = raw.Substring(0, raw.Length - 2).Trim();
            }
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // For example, ID "SW1" with input "9,W" becomes "MPOS:SW1:9:W". The position text is
            // not validated here.
            SelectedCommandId = "MPOS:" + SelectedCommandId + ":" + raw + (wrap ? ":W" : "");
            // A stepped selector sends a direction rather than a value, so the value becomes 1 and
            // pulse is turned off.
            SelectedValue     = 1;
            SelectedPulse     = false;
            _lastSelectedDisplayName = SelectedCommandId + " (stepped selector)";
            CustomMessageBox.Show(this,
                "Set up as a stepped selector.\n\n" +
                "Use value 1 for the clockwise / up direction and value -1 for counter clockwise / down.\n\n" +
                "Both directions must use the exact same command text so they share one position.",
                "DCS Selector Setup", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        private void BtnManualEntry_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(ManualEntryBox.Text))
            {
                SelectedCommandId = ManualEntryBox.Text.Trim();
                // Parsed in the current culture. Unparseable text gives a null value rather than
                // an error.
                SelectedValue = double.TryParse(ValueBox.Text, out double v) ? v : null;
                SelectedPulse = ChkPulse.IsChecked == true;
                // Metadata is looked up before the stepped offer, which needs SelectedControlType
                // and SelectedPositions.
                FillMetadataFor(SelectedCommandId);
                if (!OfferSteppedSelectorSetup()) return;
                DialogResult = true;
            }
        }

        /// <summary>
        /// Back-fills ControlType / Press / Release / Positions when the user typed a command
        /// ID manually instead of picking it from the grid, so the binding still respects the
        /// button's real press and release values.
        /// </summary>
        private void FillMetadataFor(string commandId)
        {
            if (string.IsNullOrWhiteSpace(commandId)) return;
            // Only the loaded aircraft and universal commands are searched, so aircraft-specific
            // commands are first in line when IDs repeat. On no match, the control type, press,
            // release and positions keep their earlier or default values.
            var match = _allCommands.FirstOrDefault(c =>
                string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase));
            if (match == null) return;
            SelectedControlType = match.ControlType;
            SelectedPressValue  = match.PressValue;
            SelectedReleaseValue = match.ReleaseValue;
            SelectedPositions   = match.Positions;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Check if there's a manual entry first
            if (!string.IsNullOrWhiteSpace(ManualEntryBox.Text))
            {
                // Same steps as BtnManualEntry_Click. This branch also runs after a grid pick,
                // because row selection fills the manual box.
                SelectedCommandId = ManualEntryBox.Text.Trim();
                SelectedValue = double.TryParse(ValueBox.Text, out double v) ? v : null;
                SelectedPulse = ChkPulse.IsChecked == true;
                FillMetadataFor(SelectedCommandId);
                if (!OfferSteppedSelectorSetup()) return;
                DialogResult = true;
                return;
            }

            // Otherwise use the row selected in the grid.
            if (Grid.SelectedItem is DcsCommand selected)
            {
                SelectedCommandId = selected.Id;
                SelectedValue = double.TryParse(ValueBox.Text, out double v) ? v : null;
                SelectedPulse = ChkPulse.IsChecked == true;
                SelectedControlType = selected.ControlType;
                SelectedPressValue = selected.PressValue;
                SelectedReleaseValue = selected.ReleaseValue;
                SelectedPositions = selected.Positions;
                if (!OfferSteppedSelectorSetup()) return;
                DialogResult = true;
                return;
            }

            // Reached when the manual box is blank and no row is selected.
            CustomMessageBox.Show(this,
                "Please select a command or enter one manually.",
                "No Selection",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void BtnAddCustomCommand_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentAircraftId))
            {
                CustomMessageBox.Show(this,
                    "Please select an aircraft first.",
                    "No Aircraft",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Adding from the picker keeps the current aircraft context so the new
            // command is attached to the aircraft the user is inspecting.
            var dialog = new CustomDcsCommandEditDialog(null) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                // The store is written before the library reloads, and the list, categories and
                // filter are then rebuilt from the reloaded library.
                CustomDcsCommandStore.AddOrUpdate(_currentAircraftId, dialog.Result);
                AircraftLibraryService.Instance.Reload();
                LoadCommandsForAircraft(_currentAircraftId);
                RebuildCategoryFilter();
                ApplyFilter();
                CustomMessageBox.Show(this,
                    $"Custom command '{dialog.Result.DisplayName}' added to {_currentAircraftId}.",
                    "Command Added",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        private void BtnEditCustomCommand_Click(object sender, RoutedEventArgs e)
        {
            // Unlike Add, this returns silently when no aircraft is selected.
            if (string.IsNullOrEmpty(_currentAircraftId))
            {
                return;
            }

            if (!(Grid.SelectedItem is DcsCommand cmd))
            {
                CustomMessageBox.Show(this,
                    "Please select a command to edit.",
                    "No Selection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Only commands that CustomDcsCommandStore reports as custom for this aircraft can be
            // edited.
            if (!CustomDcsCommandStore.IsCustomCommand(_currentAircraftId, cmd.Id))
            {
                CustomMessageBox.Show(this,
                    "Only custom commands can be edited. Library commands are read-only.\n\n" +
                    "To override a library command, add a custom command with the same values and make your changes there.",
                    "Cannot Edit",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The stored copy is edited rather than the grid row. If the store no longer has the
            // ID, nothing happens.
            var existing = CustomDcsCommandStore.LoadForAircraft(_currentAircraftId)
                .Find(c => string.Equals(c.Id, cmd.Id, StringComparison.OrdinalIgnoreCase));
            if (existing == null) return;

            var dialog = new CustomDcsCommandEditDialog(existing) { Owner = this };
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                CustomDcsCommandStore.AddOrUpdate(_currentAircraftId, dialog.Result);
                AircraftLibraryService.Instance.Reload();
                LoadCommandsForAircraft(_currentAircraftId);
                RebuildCategoryFilter();
                ApplyFilter();
            }
        }

        private void BtnDeleteCustomCommand_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_currentAircraftId))
            {
                return;
            }

            if (!(Grid.SelectedItem is DcsCommand cmd))
            {
                CustomMessageBox.Show(this,
                    "Please select a command to delete.",
                    "No Selection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (!CustomDcsCommandStore.IsCustomCommand(_currentAircraftId, cmd.Id))
            {
                CustomMessageBox.Show(this,
                    "Only custom commands can be deleted. Library commands are managed by HangarControl updates.",
                    "Cannot Delete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var result = CustomMessageBox.Show(this,
                $"Delete custom command '{cmd.DisplayName}'?\n\nThis cannot be undone.",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Removed from the store, then the library reloads and the grid, categories and
                // filter are rebuilt as after an add.
                CustomDcsCommandStore.Remove(_currentAircraftId, cmd.Id);
                AircraftLibraryService.Instance.Reload();
                LoadCommandsForAircraft(_currentAircraftId);
                RebuildCategoryFilter();
                ApplyFilter();
            }
        }
    }
}
