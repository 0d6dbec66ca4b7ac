/*
 * Builds a modal picker that merges standard DCS telemetry keys with the cockpit indicators of one
 * chosen aircraft into a single sortable, filterable grid. Nothing is loaded until the window's
 * Loaded event, when the aircraft list is filled and an item is selected. That selection drives a
 * fixed rebuild chain: rows, then category choices, then the filtered view and its item count.
 * Category changes refilter at once, while search typing is debounced through a timer. A grid
 * selection is mirrored into the manual text box, and OK or a double-click turns either the
 * selected row or the typed text into SelectedKey and IsIndicator before closing with a true
 * result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using HangarControl.Services;
using HangarControl.Services.DCS;
using HangarControl.Services.DCS.AircraftLibrary;

namespace HangarControl.Views.ControlBindings.DCS
{
    /// <summary>
    /// Dialog that lists both DCS cockpit indicators (from AircraftDefinition)
    /// and standard telemetry keys (from DcsExportCatalog).  The user can filter
    /// by category and search term, then pick an indicator to bind to a button.
    /// </summary>
    public class DcsIndicatorPickerDialog : Window
    {
        /// <summary>
        /// Row model for the grid.  Represents either a cockpit indicator (Source
        /// = "Cockpit Arg") or a standard DCS telemetry variable (Source = "Telemetry").
        /// </summary>
        private sealed class IndicatorRow
        {
            public string Key { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string Category { get; set; } = "";
            public string Type { get; set; } = "";
            public string Source { get; set; } = "";
            /// <summary>
            /// 0 for cockpit indicator rows and 1 for telemetry rows; as the first sort key it
            /// lists all cockpit indicators above telemetry.
            /// </summary>
            public int SortOrder { get; set; }
        }

        // ---- Theme accessors (sourced from App resources, which swap per theme) ----
        private static SolidColorBrush BgWindow => Helpers.ThemePalette.Bg(13, 13, 13);
        private static SolidColorBrush BgInput => Helpers.ThemePalette.Bg(26, 26, 26);
        private static SolidColorBrush BdInput => Helpers.ThemePalette.Line(58, 58, 58);
        private static SolidColorBrush FgNormal => Helpers.ThemePalette.Fg(220);
        private static SolidColorBrush FgDim => Helpers.ThemePalette.Fg(136, 136, 136);
        private static SolidColorBrush AccentBrush => Helpers.ThemePalette.Fg(192, 64, 0);

        private const double PickerWidth = 780;
        private const double PickerHeight = 560;

        /// <summary>
        /// The one list behind the grid's view; it is cleared and refilled in place on each
        /// aircraft change, so the same default collection view keeps being reused.
        /// </summary>
        private readonly List<IndicatorRow> _allRows = new();
        private ICollectionView? _view;
        /// <summary>
        /// Debounce timer for the search box: a refilter happens only after typing pauses for this
        /// interval.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _filterTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };

        // ---- Persisted user picks (survive dialog re-opens within a launch) ----
        // The dialog is re-opened with a fresh instance each time, so the last
        // picked module is kept here and used when DCS reports no aircraft.
        private static string? _lastAircraftId;

        // ---- Public result ----

        /// <summary>Selected ArgumentId or standard telemetry key (e.g. "331", "FLAPS_NONZERO").</summary>
        public string? SelectedKey { get; private set; }

        /// <summary>True when the user picked a cockpit indicator rather than a raw telemetry key.</summary>
        public bool IsIndicator { get; private set; }

        // ---- Controls ----
        private readonly ComboBox _cmbAircraft;
        private readonly ComboBox _cmbCategory;
        private readonly TextBox _txtSearch;
        private readonly DataGrid _grid;
        private readonly TextBlock _lblCount;
        private readonly TextBox _txtManual;

        /// <summary>
        /// Builds the whole layout in code. Dock order matters: the header is docked top, the
        /// footer bottom, and the grid is added last so it fills the remaining space. initialKey
        /// only pre-fills the manual box; the aircraft and row data wait for OnLoaded.
        /// </summary>
        public DcsIndicatorPickerDialog(string? initialKey = null)
        {
            Title = "DCS State Variable Picker";
            Width = PickerWidth;
            Height = PickerHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            Background = BgWindow;
            Foreground = FgNormal;

            var root = new DockPanel { Margin = new Thickness(16) };

            // ---- Top bar: aircraft + category + search ----
            var headerStack = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(headerStack, Dock.Top);

            // Aircraft selector
            var acRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var lblAc = new TextBlock
            {
                Text = "Aircraft:",
                Width = 65,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = FgDim
            };
            DockPanel.SetDock(lblAc, Dock.Left);
            _cmbAircraft = new ComboBox { Height = 28, FontSize = 13 };
            // Hooked before the combo has any items; the first selection, and so the first row
            // build, happens in OnLoaded.
            _cmbAircraft.SelectionChanged += OnAircraftChanged;
            StyleCombo(_cmbAircraft);
            acRow.Children.Add(lblAc);
            acRow.Children.Add(_cmbAircraft);
            headerStack.Children.Add(acRow);

            // Category filter
            var catRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var lblCat = new TextBlock
            {
                Text = "Category:",
                Width = 65,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = FgDim
            };
            DockPanel.SetDock(lblCat, Dock.Left);
            _cmbCategory = new ComboBox { Height = 28, FontSize = 13 };
            // Also fires while RebuildCategoryFilter clears and refills this combo; ApplyFilter
            // tolerates a null view before any aircraft has been chosen.
            _cmbCategory.SelectionChanged += (_, _) => ApplyFilter();
            StyleCombo(_cmbCategory);
            catRow.Children.Add(lblCat);
            catRow.Children.Add(_cmbCategory);
            headerStack.Children.Add(catRow);

            // Search box
            var srchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            var lblSrch = new TextBlock
            {
                Text = "Search:",
                Width = 65,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = FgDim
            };
            DockPanel.SetDock(lblSrch, Dock.Left);
            _txtSearch = new TextBox
            {
                Height = 28,
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 13,
                Background = BgInput,
                Foreground = FgNormal,
                BorderBrush = BdInput
            };
            _txtSearch.TextChanged += (_, _) =>
            {
                // Restarting on every keystroke means typing "fuel" refilters once, 200 ms after
                // the final "l", instead of four times.
                _filterTimer.Stop();
                _filterTimer.Start();
            };
            srchRow.Children.Add(lblSrch);
            srchRow.Children.Add(_txtSearch);
            headerStack.Children.Add(srchRow);

            root.Children.Add(headerStack);

            // ---- Bottom bar: count + manual entry + buttons ----
            var footerStack = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            // Right-docked children stack inward from the right edge in the order they are added,
            // so Cancel is outermost, then OK, then the count label, and the manual row added last
            // takes the remaining width.
            DockPanel.SetDock(footerStack, Dock.Bottom);

            var btnCancel = new Button
            {
                Content = "Cancel",
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(8, 0, 0, 0)
            };
            btnCancel.Click += (_, _) => { DialogResult = false; Close(); };
            DockPanel.SetDock(btnCancel, Dock.Right);
            footerStack.Children.Add(btnCancel);

            var btnOk = new Button
            {
                Content = "OK",
                Padding = new Thickness(14, 6, 14, 6),
                Background = AccentBrush,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0)
            };
            // OK and a grid double-click share AcceptSelection, so both follow the same row-first,
            // manual-text-second rule.
            btnOk.Click += (_, _) => AcceptSelection();
            DockPanel.SetDock(btnOk, Dock.Right);
            footerStack.Children.Add(btnOk);

            _lblCount = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = FgDim,
                Margin = new Thickness(0, 0, 12, 0)
            };
            DockPanel.SetDock(_lblCount, Dock.Right);
            footerStack.Children.Add(_lblCount);

            // Manual entry
            var manRow = new DockPanel();
            var lblMan = new TextBlock
            {
                Text = "Manual:",
                Width = 65,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = FgDim
            };
            DockPanel.SetDock(lblMan, Dock.Left);
            _txtManual = new TextBox
            {
                Height = 28,
                Padding = new Thickness(6, 4, 6, 4),
                FontSize = 13,
                Background = BgInput,
                Foreground = FgNormal,
                BorderBrush = BdInput,
                ToolTip = "Type an argument ID directly (e.g. 13)"
            };
            manRow.Children.Add(lblMan);
            manRow.Children.Add(_txtManual);
            footerStack.Children.Add(manRow);

            root.Children.Add(footerStack);

            // ---- DataGrid ----
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.None,
                CanUserSortColumns = true,
                FontSize = 13,
                RowHeight = 26,
                Background = BgInput,
                Foreground = FgNormal,
                BorderBrush = BdInput,
                BorderThickness = new Thickness(1)
            };

            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Key",
                Binding = new Binding("Key"),
                Width = new DataGridLength(90)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Name",
                Binding = new Binding("DisplayName"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Category",
                Binding = new Binding("Category"),
                Width = new DataGridLength(200)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Type",
                Binding = new Binding("Type"),
                Width = new DataGridLength(70)
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Source",
                Binding = new Binding("Source"),
                Width = new DataGridLength(90)
            });

            // A double-click with no row selected falls through to the manual text, and does
            // nothing if that is blank.
            _grid.MouseDoubleClick += (_, _) => AcceptSelection();
            _grid.SelectionChanged += OnGridSelectionChanged;
            root.Children.Add(_grid);

            Content = root;

            // ---- Events ----
            _filterTimer.Tick += (_, _) =>
            {
                // Stopped inside Tick so the timer acts as a one-shot per pause in typing.
                _filterTimer.Stop();
                ApplyFilter();
            };

            if (!string.IsNullOrEmpty(initialKey))
            {
                // With no row selected, pressing OK returns this pre-filled key unchanged.
                _txtManual.Text = initialKey;
            }

            // Focus search on open
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The list must be filled first; setting SelectedItem below raises OnAircraftChanged,
            // which builds the rows, the categories and the view.
            LoadAircraftList();

            // Prefer the aircraft currently reported by DCS; otherwise fall
            // back to the module that was last picked in this dialog.
            string? targetAircraftId = DcsControlService.Instance.CurrentAircraft;
            if (string.IsNullOrEmpty(targetAircraftId))
            {
                targetAircraftId = _lastAircraftId;
            }

            if (!string.IsNullOrEmpty(targetAircraftId))
            {
                // Matches on the item's Tag, ignoring case; an ID with no listed item, such as an
                // aircraft skipped for having no indicators, leaves nothing selected.
                var item = _cmbAircraft.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), targetAircraftId, StringComparison.OrdinalIgnoreCase));
                if (item != null) _cmbAircraft.SelectedItem = item;
            }

            // Falls back to the first entry, the universal telemetry item, so the grid is
            // populated even when no aircraft matches.
            if (_cmbAircraft.SelectedItem == null && _cmbAircraft.Items.Count > 0)
                _cmbAircraft.SelectedIndex = 0;

            _txtSearch.Focus();
        }

        // ---- Aircraft / category loading ----

        private void LoadAircraftList()
        {
            _cmbAircraft.Items.Clear();

            // "None / Universal" option — shows only DCS telemetry vars
            _cmbAircraft.Items.Add(new ComboBoxItem
            {
                Tag = "__NONE__",
                Content = "(Universal telemetry only)"
            });

            // Loading is ensured before asking the library for its aircraft.
            var lib = AircraftLibraryService.Instance;
            lib.EnsureLoaded();

            var aircraft = lib.GetAllAircraft()
                .OrderBy(a => a.DisplayName)
                .ToList();

            foreach (var a in aircraft)
            {
                // Aircraft with a null or empty indicator list are left out, because choosing one
                // would show only the telemetry rows that the universal entry already shows.
                if (a.Indicators == null || a.Indicators.Count == 0) continue;
                _cmbAircraft.Items.Add(new ComboBoxItem
                {
                    Tag = a.AircraftId,
                    Content = a.DisplayName
                });
            }
        }

        private void OnAircraftChanged(object sender, SelectionChangedEventArgs e)
        {
            // The Tag holds either an aircraft ID or the "__NONE__" marker of the universal entry.
            string? aircraftId = (_cmbAircraft.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // The telemetry-only fallback is not remembered as a module.
            _lastAircraftId = aircraftId == "__NONE__" ? null : aircraftId;
            // Rows come first because the category list is derived from them, and the filter reads
            // the category selection that RebuildCategoryFilter restores.
            RebuildRows(aircraftId);
            RebuildCategoryFilter();
            ApplyFilter();
        }

        private void RebuildRows(string? aircraftId)
        {
            _allRows.Clear();

            // DCS telemetry keys
            foreach (var v in DcsExportCatalog.GetAll())
            {
                // Telemetry types collapse to two labels: "Bool" becomes "bool" and any other
                // value becomes "gauge".
                _allRows.Add(new IndicatorRow
                {
                    Key = v.Key,
                    DisplayName = v.Title,
                    Category = v.Category,
                    Type = v.Type == "Bool" ? "bool" : "gauge",
                    Source = "Telemetry",
                    SortOrder = 1
                });
            }

            // Aircraft cockpit indicators
            if (!string.IsNullOrEmpty(aircraftId) && aircraftId != "__NONE__")
            {
                // A null definition or null indicator list adds no cockpit rows, leaving only
                // telemetry.
                var def = AircraftLibraryService.Instance.GetAircraft(aircraftId);
                if (def?.Indicators != null)
                {
                    foreach (var ind in def.Indicators)
                    {
                        // The key is the numeric argument ID as text, which AcceptSelection treats
                        // as an indicator; a missing type is shown as "lamp".
                        _allRows.Add(new IndicatorRow
                        {
                            Key = ind.ArgumentId.ToString(),
                            DisplayName = ind.DisplayName,
                            Category = ind.Category,
                            Type = ind.Type ?? "lamp",
                            Source = "Cockpit Arg",
                            SortOrder = 0
                        });
                    }
                }
            }

            // GetDefaultView returns the same view for the same list, and a plain List sends no
            // change notifications, so re-assigning Filter and the sort descriptions makes the
            // view re-read the refilled list.
            _view = CollectionViewSource.GetDefaultView(_allRows);
            _view.Filter = FilterPredicate;
            _view.SortDescriptions.Clear();
            // Sort order: SortOrder, then category, then name, e.g. a cockpit row in "Lights"
            // comes before a telemetry row in "Engine" because 0 sorts before 1.
            _view.SortDescriptions.Add(new System.ComponentModel.SortDescription("SortOrder", ListSortDirection.Ascending));
            _view.SortDescriptions.Add(new System.ComponentModel.SortDescription("Category", ListSortDirection.Ascending));
            _view.SortDescriptions.Add(new System.ComponentModel.SortDescription("DisplayName", ListSortDirection.Ascending));
            _grid.ItemsSource = _view;

            UpdateCount();
        }

        private void RebuildCategoryFilter()
        {
            // The previous tag is captured before Clear, because clearing drops the selection.
            string prev = (_cmbCategory.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";

            _cmbCategory.Items.Clear();
            _cmbCategory.Items.Add(new ComboBoxItem { Tag = "ALL", Content = "All categories" });

            // Category names that differ only in case collapse to one entry; the first spelling
            // encountered is kept.
            var cats = _allRows
                .Where(r => !string.IsNullOrWhiteSpace(r.Category))
                .Select(r => r.Category)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c);

            foreach (var c in cats)
                _cmbCategory.Items.Add(new ComboBoxItem { Tag = c, Content = c });

            var select = _cmbCategory.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), prev, StringComparison.OrdinalIgnoreCase));

            // Keeps the earlier category when the new rows still contain it, e.g. "Engine"
            // survives an aircraft switch only if some new row has that category; otherwise "All
            // categories" is selected.
            _cmbCategory.SelectedItem = select ?? _cmbCategory.Items[0];
        }

        // ---- Filtering ----

        private bool FilterPredicate(object obj)
        {
            // Any non-row object is hidden.
            if (obj is not IndicatorRow row) return false;

            // "ALL" disables the category test; otherwise the row's category must equal the tag,
            // ignoring case.
            string selCat = (_cmbCategory.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
            if (selCat != "ALL" && !string.Equals(row.Category, selCat, StringComparison.OrdinalIgnoreCase))
                return false;

            // Searches across all five visible columns, so a term can hit the key, name, category,
            // type or source.
            return SearchHelper.Matches(_txtSearch.Text,
                row.Key,
                row.DisplayName,
                row.Category,
                row.Type,
                row.Source);
        }

        private void ApplyFilter()
        {
            _view?.Refresh();
            UpdateCount();
        }

        private void UpdateCount()
        {
            // Counts only rows passing the filter, by enumerating the view; with no view yet the
            // count is 0.
            int visible = _view?.Cast<object>().Count() ?? 0;
            // Pluralizes by count: "1 item", but "0 items" and "2 items".
            _lblCount.Text = $"{visible} item{(visible == 1 ? "" : "s")}";
        }

        // ---- Selection ----

        private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_grid.SelectedItem is IndicatorRow row)
            {
                // Mirroring the key keeps the manual box in step with the grid, so editing it
                // afterwards starts from the picked key.
                _txtManual.Text = row.Key;
            }
        }

        private void AcceptSelection()
        {
            // A selected row wins over the manual text.
            if (_grid.SelectedItem is IndicatorRow row)
            {
                SelectedKey = row.Key;
                IsIndicator = row.Source == "Cockpit Arg";
            }
            else if (!string.IsNullOrWhiteSpace(_txtManual.Text))
            {
                SelectedKey = _txtManual.Text.Trim();
                // Manual text counts as a cockpit indicator when it parses as an integer: " 13 "
                // trims to "13" and gives true, while "FLAPS_NONZERO" gives false.
                IsIndicator = int.TryParse(SelectedKey, out _);
            }
            else
            {
                // With neither a row nor text, the dialog stays open and SelectedKey is left as it
                // was.
                return;
            }

            // A true DialogResult signals a pick; SelectedKey and IsIndicator are already set.
            DialogResult = true;
            Close();
        }

        // ---- Helpers ----

        private void StyleCombo(ComboBox cb)
        {
            // Gives combos the same input colors and font size as the text boxes.
            cb.Background = BgInput;
            cb.Foreground = FgNormal;
            cb.BorderBrush = BdInput;
            cb.FontSize = 13;
        }
    }
}
