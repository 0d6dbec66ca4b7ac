/*
 * Shows a modal WPF picker that lists simulator events and variables of several kinds (K, A, L, H,
 * B, INP, PMDG), lets the user filter and search them, and hands one back through
 * SelectedEventName and SelectedData once DialogResult is true. The constructor records the
 * initial name and restores search and filter state kept in static fields. Loaded builds rows from
 * the unified catalogue cache and then queues the live L:Var scan, the live B:Var scan and the
 * aircraft-file scan. Each of these replaces or extends _allRows, rebuilds the view, refilters and
 * re-selects the wanted row.
 */
using HangarControl.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using HangarControl.Services.Caching;
using HangarControl.Services.SimConnect;


namespace HangarControl.Views.ControlBindings
{
    public partial class SimConnectPickerDialog : System.Windows.Window
    {
        /// <summary>
        /// View over _allRows that the grid binds to. It is replaced on every rebuild and stays
        /// null until the first one, so ApplyFilter does nothing before then.
        /// </summary>
        private ICollectionView? _view;
        /// <summary>
        /// Guards the live L:Var scan so it runs once. It is cleared again on failure, on an empty
        /// result and by Reload, so that a later request retries.
        /// </summary>
        private bool _lvarsLoadedOnce;
        /// <summary>
        /// Notes text for rows found by the aircraft-file scan.
        /// </summary>
        private const string FromAircraftFiles = "From the aircraft's files";

        /// <summary>
        /// Results the caller reads after DialogResult is true. SelectedEventName is also updated
        /// while rows are selected for K and PMDG rows, but BtnOk_Click or manual entry sets the
        /// final value.
        /// </summary>
        public string? SelectedEventName { get; private set; }
        public double? SelectedData { get; private set; }

        /// <summary>
        /// Removes one case-insensitive prefix if present; StripPrefix("k:GEAR_UP", "K:") gives
        /// "GEAR_UP", and any other string comes back unchanged.
        /// </summary>
        private static string StripPrefix(string s, string prefix) =>
            s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? s[prefix.Length..] : s;

        private static string EnsureLPrefix(string s) =>
            s.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? s : "L:" + s;

        /// <summary>
        /// Turns the caller's initial binding text into the key that RowNameMatches looks for. For
        /// example, "LVAR:FOO|2" gives "L:FOO", "L:BAR|1" gives "L:BAR" and "K:GEAR_UP" gives
        /// "GEAR_UP". A "PMDG:" path is returned as typed, and blank input gives null.
        /// </summary>
        private static string? PreselectKeyFromInitial(string? initial)
        {
            if (string.IsNullOrWhiteSpace(initial))
                return null;

            var s = initial.Trim();

            if (s.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase))
            {
                // Five is the length of "LVAR:"; whatever follows is the variable name, possibly
                // followed by a pipe and more text.
                s = s.Substring(5);

                // Only the part before the first pipe names the variable, so the rest is dropped
                // before the "L:" prefix is added.
                int pipe = s.IndexOf('|');
                if (pipe >= 0)
                    s = s.Substring(0, pipe);

                if (!s.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                    s = "L:" + s;

                return s;
            }

            if (s.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
            {
                int pipe = s.IndexOf('|');
                if (pipe >= 0)
                    s = s.Substring(0, pipe);

                return s;
            }

            // Only the first matching prefix is removed. "PMDG:" is not in this list, so PMDG
            // paths keep their prefix, which is the form PMDG rows use as their Name.
            string[] prefixes = { "K:", "A:", "H:", "B:", "INP:" };
            foreach (var p in prefixes)
            {
                if (s.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    s = s.Substring(p.Length);
                    break;
                }
            }

            return s;
        }

        /// <summary>
        /// Reduces any L:Var spelling to its bare name. It trims, drops an optional "LVAR:" and
        /// then an optional "L:", and cuts at the first pipe, so "LVAR:L:X|1" gives "X". Null or
        /// blank input gives an empty string.
        /// </summary>
        private static string LBare(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            var t = s.Trim();

            if (t.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(5);

            if (t.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(2);

            int pipe = t.IndexOf('|');
            if (pipe >= 0) t = t.Substring(0, pipe);

            return t;
        }

        private static string PmdgTitleFromKey(string key)
        {
            var parts = (key ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (parts.Count == 0) return key ?? "";
            var words = parts.Select(TitleCaseToken).ToList();
            if (words.Count >= 2 && (words[^1] == "+" || words[^1] == "−"))
            {
                var turn = words[^1];
                words.RemoveAt(words.Count - 1);
                return string.Join(" ", words) + " " + turn;
            }
            return string.Join(" ", words);
        }

        private static string TitleCaseToken(string t) => t.ToLowerInvariant() switch
        {
            "mcp"  => "MCP",   "spd"  => "Speed",   "hdg" => "Heading", "alt" => "Altitude",
            "cw"   => "+",     "ccw"  => "−" ,
            _      => char.ToUpperInvariant(t[0]) + t[1..]
        };
        /// <summary>
        /// Decides whether a row is the one named by want. It is used both to pick the row to
        /// select and, inside the filter, to keep a hidden guessed row visible. Blank want never
        /// matches.
        /// </summary>
        private static bool RowNameMatches(Row r, string want)
        {
            if (string.IsNullOrWhiteSpace(want)) return false;

            if (r.Kind == RowKind.L)
            {
                string wantBare = LBare(want);                 // RENDEZVOUS_WP_RELATIVE_TYPE
                string wantL = "L:" + wantBare;                // L:RENDEZVOUS_WP_RELATIVE_TYPE

                // L rows from the live scan and the file scan hold "L:X" in Name and "X" in Title,
                // so the bare form, the prefixed form and the title are all tried.
                return string.Equals(r.Name, wantBare, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.Name, wantL, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.Title, wantBare, StringComparison.OrdinalIgnoreCase);
            }

            // K/A/H/B (and other kinds): compare as the raw name, tolerate either direction.
            return string.Equals(r.Name, want, StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.Name, StripPrefix(want, "K:"), StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.Name, StripPrefix(want, "A:"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Selects and scrolls to the row named by _desiredSelectionKey. Every rebuild replaces the
        /// view, which clears the grid's selection, so each rebuild ends by calling this. It is
        /// async void, so callers go on before the selection lands.
        /// </summary>
        private async void ReapplyDesiredSelectionAsync()
        {
            var target = _desiredSelectionKey;
            
            // If desired key is empty but we loaded a pending L:var, use that
            if (string.IsNullOrWhiteSpace(target) && !string.IsNullOrWhiteSpace(_pendingPreselectLVarBare))
            {
                target = "L:" + _pendingPreselectLVarBare;
            }
            
            if (string.IsNullOrWhiteSpace(target)) return;

            // Let WPF finish applying filters/sort/virtualization first.
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);

            // The first match in _allRows wins, and _allRows is sorted by kind and then name, so a
            // K row would be chosen before a same-named row of a later kind.
            var match = _allRows.FirstOrDefault(r => RowNameMatches(r, target));
            if (match != null)
            {
                // If this is an L:Var, ensure we're filtered to show L:Vars
                if (match.Kind == RowKind.L)
                {
                    // Switching the type filter to L keeps the chosen L:Var from being hidden by
                    // another type filter.
                    EnsureTypeFilterShowsL();
                }
                
                Grid.SelectedItem = match;
                Grid.ScrollIntoView(match);
            }
        }

        /// <summary>
        /// Adds a default PMDG turn mode for keys that support modes. Only "cw" or "ccw" (any case)
        /// are kept, in lower case; any other value leaves _defaultPmdgMode null. It runs after the
        /// two-argument constructor, so the value is set before Loaded fires.
        /// </summary>
        public SimConnectPickerDialog(string? initialEventName, double? initialData, string? defaultPmdgMode)
            : this(initialEventName, initialData)
        {
            if (string.Equals(defaultPmdgMode, "cw", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(defaultPmdgMode, "ccw", StringComparison.OrdinalIgnoreCase))
                _defaultPmdgMode = defaultPmdgMode!.ToLowerInvariant();
        }

        /// <summary>
        /// All rows the view wraps. Loaders mostly swap in a new list instead of changing this one,
        /// and each swap is followed by RebuildViewFromAllRows.
        /// </summary>
        private List<Row> _allRows = new();
        /// <summary>
        /// Rows from the last aircraft-file scan, all of them, so that BuildUnifiedRows can add
        /// them back after a full reload.
        /// </summary>
        private List<Row> _fileRows = new();

        /// <summary>
        /// Input-event names from the last live B scan. Empty until that scan succeeds, which makes
        /// MatchesLiveInputEvent return false.
        /// </summary>
        private HashSet<string> _liveInputEventBases = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stays "click" unless the initial PMDG path carried a position or a turn direction.
        /// </summary>
        private readonly string? _initialPmdgMode = "click"; // overwritten in ctor

        /// <summary>
        /// Debounces the search box. Each keystroke restarts the timer, so ApplyFilter runs once,
        /// 200 ms after the last change.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _filterTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };

        /// <summary>
        /// InitializeComponent must run first so the named controls exist before the handlers are
        /// attached and the saved filter state is written into them. Catalogue loading waits for
        /// Loaded so the window can appear first.
        /// </summary>
        public SimConnectPickerDialog(string? initialEventName, double? initialData)
        {
            InitializeComponent();

            _initialData = initialData;
            _initialHint = PreselectKeyFromInitial(initialEventName);

            // A PMDG path carries its mode in the path itself (".cw", ".ccw", "@n"),
            // so open the dialog on the matching mode.
            if (!string.IsNullOrWhiteSpace(initialEventName)
                && initialEventName.Trim().StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase))
            {
                // The text after "PMDG:", trimmed, is checked against the PMDG command table
                // below.
                var p = initialEventName.Trim()["PMDG:".Length..].Trim();
                // Applies only when the whole path is not a known key itself but splits into a
                // known base key plus a mode. A position value selects "pos"; otherwise a positive
                // direction selects "cw" and any other direction selects "ccw".
                if (!HangarControl.Services.Pmdg.PmdgCommandService.TryGetCode(p, out _)
                    && HangarControl.Services.Pmdg.PmdgCommandService.TrySplitMode(p, out var pb, out var ppos, out int pdir)
                    && HangarControl.Services.Pmdg.PmdgCommandService.TryGetCode(pb, out _))
                {
                    _initialPmdgBase = pb;
                    _initialPmdgPosition = ppos;
                    _initialPmdgMode = ppos.HasValue ? "pos" : (pdir > 0 ? "cw" : "ccw");
                    // The hint is reduced to the base path so the plain PMDG row is the one
                    // preselected; the mode and position are applied when that row is selected.
                    _initialHint = "PMDG:" + pb;   // so it gets pre-selected in the list too
                }
            }

            // With no initial name, the row picked last in any earlier picker (a static field) is
            // preselected instead.
            _desiredSelectionKey = !string.IsNullOrWhiteSpace(_initialHint)
                ? _initialHint
                : _lastPickedName;

            // Stopping first makes the timer fire once per burst of typing instead of every 200
            // ms.
            _filterTimer.Tick += (_, __) =>
            {
                _filterTimer.Stop();
                ApplyFilter();
            };

            // Stops a pending tick from filtering a window that has already closed.
            Closed += (_, __) =>
            {
                _filterTimer.Stop();
            };


            // The data box accepts only text that keeps the whole box matching _numericPattern,
            // both when typing and when pasting.
            DataBox.PreviewTextInput += IntOnly_PreviewTextInput;
            DataObject.AddPastingHandler(DataBox, IntOnly_OnPaste);

            // Enter in the manual-entry box submits it, and Handled keeps the key from reaching
            // the window.
            ManualEntryBox.KeyDown += (s, args) =>
            {
                if (args.Key == System.Windows.Input.Key.Return)
                {
                    BtnManualEntry_Click(s, new RoutedEventArgs());
                    args.Handled = true;
                }
            };

            KeyDown += OnWindowKeyDown;

            // _lastSearch is static, so the search text carries over from the last time the picker
            // was open.
            if (!string.IsNullOrEmpty(_lastSearch))
                SearchBox.Text = _lastSearch;

            // Restores the last type filter by its tag. If no item carries that tag, the XAML
            // default stays selected.
            var item = TypeFilter.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), _lastTypeTag, StringComparison.OrdinalIgnoreCase));
            if (item != null)
                TypeFilter.SelectedItem = item;

            ChipEssentials.IsChecked = _lastEssentialsMode;

            // Placeholder until OnDialogLoaded has rows to count.
            CountLabel.Text = "Loading...";


            Loaded += OnDialogLoaded;
        }

        /// <summary>
        /// Loads the catalogue while the wait cursor shows, builds the view, and then queues the
        /// three background scans at Background priority so they start after the first view has
        /// been shown.
        /// </summary>
        private async void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                CountLabel.Text = "Loading catalogs...";
                Mouse.OverrideCursor = Cursors.Wait;

                // GetAllRows runs once on a worker so its first load stays off the UI thread;
                // BuildUnifiedRows then calls it again on the UI thread.
                await System.Threading.Tasks.Task.Run(() =>
                    SimConnectUnifiedCatalogCache.Instance.GetAllRows());

                ReloadCatalogIntoView();

                // Kick off L:Var enumeration (off-thread) only once the dialog is open.
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(EnsureLVarsLoadedAsync));
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(EnsureBVarsLoadedAsync));

                // Scan the aircraft's bundled XML files for L:Vars and H:Events, off-thread.
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(LoadAircraftFileVarsAsync));

                // Not awaited; it yields to ContextIdle before selecting.
                ReapplyDesiredSelectionAsync();

                // An initial L: name switches the list to L:Vars and starts the scan at once, as a
                // call the user did not start, so an empty or disconnected result shows no message
                // box. If it succeeds, the queued call returns early because _lvarsLoadedOnce is
                // then set.
                if (!string.IsNullOrWhiteSpace(_initialHint) &&
                    _initialHint.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    EnsureTypeFilterShowsL();
                    EnsureLVarsLoadedAsync();
                }

                // Formatted with the invariant culture so the value uses a dot decimal, the only
                // separator _numericPattern and the later parsing accept.
                if (_initialData.HasValue)
                    DataBox.Text = _initialData.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

                UpdateCountLabel();
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("SimConnectPickerDialog",
                    $"[SimConnectPickerDialog] Error loading catalogs: {ex.Message}"
                );
                App.Logger?.LogError("SimConnectPickerDialog", "SCPD-001", "Error loading catalogs", ex, null);
                CountLabel.Text = "Error loading catalogs";
                System.Windows.MessageBox.Show(this,
                    $"Failed to load SimConnect catalogs:\n\n{ex.Message}",
                    "Loading Error", 
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Clears the wait cursor on every path, including after the error message.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Sorts rows by kind in enum order and then by name, and wraps them in a new
        /// ListCollectionView. The new view has no filter, so every caller follows this with
        /// ApplyFilter.
        /// </summary>
        private void RebuildViewFromAllRows()
        {
            _allRows.Sort((a, b) =>
            {
                var k = a.Kind.CompareTo(b.Kind);
                if (k != 0) return k;
                return StringComparer.CurrentCulture.Compare(a.Name, b.Name);
            });

            _view = new ListCollectionView(_allRows);
            Grid.ItemsSource = _view;
            
            // Show the Name column as sorted ascending
            var nameColumn = Grid.Columns.FirstOrDefault(c => c.SortMemberPath == "Name");
            // Only sets the header's arrow to match; the actual ordering comes from the Sort
            // above.
            if (nameColumn != null)
            {
                nameColumn.SortDirection = ListSortDirection.Ascending;
            }
        }

        /// <summary>
        /// Rebuilds everything from the cache, the custom stores and the saved file rows. Rows
        /// added by the live L:Var and B:Var scans are not part of this rebuild.
        /// </summary>
        private void ReloadCatalogIntoView()
        {
            _allRows = BuildUnifiedRows();
            RebuildViewFromAllRows();

            // The filter choices are rebuilt from the new rows before filtering so that each combo
            // box can reselect its previous tag when it still exists.
            RebuildVendorFilterChoices();
            RebuildCategoryFilterChoices();

            ApplyFilter();
        }

        /// <summary>
        /// Copies the cached catalogue rows, adds the custom H, B and A entries saved for the
        /// current aircraft title, and then adds file-scan rows whose names are not already
        /// present.
        /// </summary>
        private List<Row> BuildUnifiedRows()
        {
            var cached = HangarControl.Services.Caching.SimConnectUnifiedCatalogCache.Instance.GetAllRows();

            var list = new List<Row>(cached.Count);
            foreach (var r in cached)
            {
                list.Add(new Row
                {
                    Kind = (RowKind)r.Kind,
                    Category = r.Category,
                    Title = r.Title,
                    Name = r.Name,
                    Notes = r.Notes,
                    Vendor = r.Vendor,
                    Payload = r.Payload
                });
            }

            // Add per-aircraft custom B:Events, H:Events and A: vars
            try
            {
                // With no aircraft identity this is "Unknown Aircraft", and the custom stores are
                // read under that title.
                var title = GetCurrentAircraftTitle();

                var customHE = HangarControl.Services.SimConnect.CustomHEventStore.LoadForAircraft(title);
                foreach (var c in customHE)
                {
                    list.Add(new Row
                    {
                        Kind = RowKind.H,
                        Category = c.Category ?? "Custom H:Events",
                        Title = c.Name,
                        Name = c.Name,
                        Notes = c.Description ?? "",
                        Vendor = "Custom",
                        Payload = c
                    });
                }

                var customB = HangarControl.Services.SimConnect.CustomBEventStore.LoadForAircraft(title);
                foreach (var c in customB)
                {
                    list.Add(new Row
                    {
                        Kind = RowKind.B,
                        Category = c.Category ?? "Custom B:Events",
                        Title = c.Name,
                        Name = c.Name,
                        Notes = c.Description ?? "",
                        Vendor = "Custom",
                        Payload = c
                    });
                }

                var customA = HangarControl.Services.SimConnect.CustomAVarStore.LoadForAircraft(title);
                foreach (var c in customA)
                {
                    // Display name without A: prefix for cleaner UI
                    var displayName = c.Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase)
                        ? c.Name[2..]
                        : c.Name;

                    list.Add(new Row
                    {
                        Kind = RowKind.A,
                        Category = c.Category ?? "Custom",
                        Title = displayName,
                        Name = c.Name,
                        Notes = c.Description + " [" + c.Units + "]",
                        Vendor = "Custom",
                        Payload = c
                    });
                }
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("SimConnectPickerDialog",
                    $"[SimConnectPickerDialog] Failed to load per-aircraft custom vars: {ex.Message}"
                );
            }

            // Aircraft-bundled L:Vars/H:Events — only names the unified catalogue
            // doesn't already hold.
            list.AddRange(NewFileRows(list));

            return list;
        }

        /// <summary>
        /// Strips a two-character "H:" or "L:" prefix in either case: "L:FOO" gives "FOO" and "h:X"
        /// gives "X". Other prefixes and the bare "L:" (length 2) come back unchanged.
        /// </summary>
        private static string Bare(string? name)
        {
            var n = (name ?? "").Trim();
            bool prefixed = n.Length > 2 && n[1] == ':' && n[0] is 'H' or 'L' or 'h' or 'l';
            return prefixed ? n.Substring(2) : n;
        }

        /// <summary>
        /// The file-scan rows a catalogue can't already supply — matched by kind + bare
        /// name, case-insensitively.
        /// </summary>
        private List<Row> NewFileRows(IEnumerable<Row> rows)
        {
            // No file scan yet, or an empty one, means nothing to add.
            if (_fileRows.Count == 0) return new();

            // Keys are the kind plus the bare name, such as "L|FOO". A catalogue "L:FOO" and a
            // file row "L:foo" share a key under this comparer, so the file row is dropped.
            var have = new HashSet<string>(
                rows.Where(r => r.Kind is RowKind.L or RowKind.H)
                    .Select(r => r.Kind + "|" + Bare(r.Name)),
                StringComparer.OrdinalIgnoreCase);

            return _fileRows.Where(r => !have.Contains(r.Kind + "|" + Bare(r.Name))).ToList();
        }

        /// <summary>
        /// Scans the loaded aircraft's files on a worker and returns to the UI thread
        /// (ConfigureAwait(true)) to change the rows. It saves all found rows in _fileRows and then
        /// appends only the names the list lacks.
        /// </summary>
        private async void LoadAircraftFileVarsAsync()
        {
            try
            {
                var file = SimConnectService.Instance.LoadedAircraftFile;
                // No aircraft file known to SimConnectService means nothing to scan.
                if (string.IsNullOrWhiteSpace(file))
                    return;

                var res = await System.Threading.Tasks.Task.Run(() =>
                    AircraftFileVarScanner.ScanLoadedAircraft(file)).ConfigureAwait(true);

                if (res == null || (res.LVars.Count == 0 && res.HEvents.Count == 0))
                    return;

                var fileRows = new List<Row>(res.LVars.Count + res.HEvents.Count);

                // H rows keep the bare name as Title and Payload and "H:" plus the name as Name. L
                // rows below use "L:" plus the name for both Name and Payload.
                foreach (var h in res.HEvents)
                    fileRows.Add(new Row
                    {
                        Kind = RowKind.H,
                        Category = "H:Events (aircraft files)",
                        Title = h,
                        Name = "H:" + h,
                        Notes = FromAircraftFiles,
                        Vendor = GuessVendor(h),
                        Payload = h
                    });

                foreach (var l in res.LVars)
                    fileRows.Add(new Row
                    {
                        Kind = RowKind.L,
                        Category = "L:Vars",
                        Title = l,
                        Name = "L:" + l,
                        Notes = FromAircraftFiles,
                        Vendor = GuessVendor(l),
                        Payload = "L:" + l
                    });

                // All scanned rows are kept, including ones already listed, so later full reloads
                // and L:Var rescans can add back whichever are missing then.
                _fileRows = fileRows;

                // Only the names the current rows don't already hold.
                var fresh = NewFileRows(_allRows);
                // When every name is already listed, the view is left as it is, with no rebuild.
                if (fresh.Count == 0) return;

                // A new list replaces _allRows, and the rebuild that follows wraps it in a new
                // view.
                _allRows = _allRows.Concat(fresh).ToList();

                RebuildViewFromAllRows();
                RebuildVendorFilterChoices();
                RebuildCategoryFilterChoices();
                ApplyFilter();
                UpdateCountLabel();
                // The rebuild cleared the grid's selection, so the wanted row is selected again.
                ReapplyDesiredSelectionAsync();
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("SimConnectPickerDialog",
                    $"[SimConnectPickerDialog] Aircraft file vars failed: {ex.Message}");
            }
        }

        /// <summary>
        /// The same resolver labels H:Event names too; its result becomes the row's Vendor, which
        /// the source filter compares.
        /// </summary>
        private static string GuessVendor(string lvarTitleNoPrefix) =>
            Services.Caching.LVarSourceResolver.Resolve(lvarTitleNoPrefix);

        /// <summary>
        /// Keeps the "No L:Vars" message box to one showing until Reload clears it.
        /// </summary>
        private bool _lvarEmptyNoticeShown;
        private string? _pendingPreselectLVarBare;

        /// <summary>
        /// Key of the row to reselect after every rebuild; set only in the constructor.
        /// </summary>
        private string? _desiredSelectionKey;
        /// <summary>
        /// Static, so the last pick survives into the next picker and is preselected when the
        /// caller gives no initial name.
        /// </summary>
        private static string? _lastPickedName;
        /// <summary>
        /// Guards the live B scan the same way _lvarsLoadedOnce guards the L scan.
        /// </summary>
        private bool _bvarsLoadedOnce;
        private readonly string? _initialHint;
        private readonly double? _initialData;

        // A PMDG path typed/loaded with a mode ("sys.x.cw") opens on that mode.
        private readonly string? _initialPmdgBase;
        private readonly int? _initialPmdgPosition;
        /// <summary>
        /// Makes the initial or default PMDG mode apply only on the first qualifying row selection,
        /// so later clicks keep the user's mode.
        /// </summary>
        private bool _initialPmdgApplied;
        private readonly string? _defaultPmdgMode;

        /// <summary>
        /// Reports that no L:Vars could be loaded. The notice dialog is shown once,
        /// and only when the user asked for L:Vars and none are listed.
        /// </summary>
        private void ReportLVarsUnavailable(bool userInitiated, string reason, string previousCountText)
        {
            // Clearing the flag lets the next L request try again.
            _lvarsLoadedOnce = false;

            int lVarRows = _allRows.Count(r => r.Kind == RowKind.L);
            // With cached or file L:Vars already listed, the earlier count text is kept instead of
            // showing the failure reason.
            CountLabel.Text = lVarRows > 0 ? previousCountText : "No L:Vars available — " + reason;

            if (userInitiated && lVarRows == 0 && !_lvarEmptyNoticeShown)
            {
                _lvarEmptyNoticeShown = true;

                System.Windows.MessageBox.Show(this,
                    "No L:Vars could be read from the simulator.\n\n"
                    + reason +
                    "\n\nL:Vars are read live from the aircraft, so the simulator needs to be running with "
                    + "your aircraft loaded in the cockpit and the HangarControl WASM module installed.\n\n"
                    + "Once that's the case, press Reload to scan again.",
                    "No L:Vars Found",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Parameterless form for Dispatcher.BeginInvoke and OnDialogLoaded; it runs as a load the
        /// user did not start, so no empty-result message box appears.
        /// </summary>
        private void EnsureLVarsLoadedAsync() => EnsureLVarsLoadedAsync(userInitiated: false);

        /// <summary>
        /// Lists L:Vars live through the bridge, normalizes and saves them, and replaces every L
        /// row with the live set plus file-only names. The flag is set before the first await, so a
        /// second call during the scan (such as picking L in the type filter) returns at once.
        /// </summary>
        private async void EnsureLVarsLoadedAsync(bool userInitiated)
        {
            if (_lvarsLoadedOnce) return;

            // Without a connection the flag stays false, so the scan can run later.
            if (!SimConnectService.Instance.IsConnected)
            {
                ReportLVarsUnavailable(userInitiated, "The simulator is not connected.", CountLabel.Text);
                return;
            }

            _lvarsLoadedOnce = true;
            var prev = CountLabel.Text;

            try
            {
                CountLabel.Text = "Loading L:Vars…";
                Mouse.OverrideCursor = Cursors.Wait;

                // The bridge is created and disposed on the worker, with a 20-second limit. A null
                // result counts as an empty list.
                var lvars = await System.Threading.Tasks.Task.Run(async () =>
                {
                    using var bridge = new HangarControl.Services.SimConnect.HcLVarBridge();
                    var result = await bridge.ListLVarsAsync(timeoutMs: 20000).ConfigureAwait(false);
                    return result ?? Array.Empty<string>();
                }).ConfigureAwait(true);

                var live = new System.Collections.Generic.List<string>();
                // Normalizes each entry: blanks are skipped, the bare form must pass
                // IsPlainLVarName, names without a prefix gain "L:", and a typed "l:" prefix keeps
                // its case. Duplicates that differ only in case are dropped, so "L:Foo" then
                // "l:FOO" keeps "L:Foo" only.
                foreach (var raw in lvars)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var item = raw.Trim();
                    var stripped = item.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? item.Substring(2) : item;
                    if (!LVarCatalog.IsPlainLVarName(stripped)) continue;
                    var norm = item.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? item : "L:" + stripped;
                    if (!live.Contains(norm, StringComparer.OrdinalIgnoreCase)) live.Add(norm);
                }

                // An empty live list leaves the current rows alone and reports through
                // ReportLVarsUnavailable.
                if (live.Count == 0)
                {
                    UpdateCountLabel();
                    ReportLVarsUnavailable(userInitiated, "The simulator returned no L:Vars.", CountLabel.Text);
                    return;
                }

                // Stores the live names in LVarCatalog before the rows are built.
                LVarCatalog.MergeAndSave(live);

                var rowsLive = live
                    .Select(nn =>
                    {
                        var title = nn.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? nn.Substring(2) : nn;
                        var vendor = GuessVendor(title);
                        return new Row
                        {
                            Kind = RowKind.L,
                            Category = "L:Vars",
                            Title = title,
                            Name = nn,
                            Notes = "Scanned",
                            Vendor = vendor,
                            Payload = nn
                        };
                    })
                    .ToList();

                // Every L row, whether from the catalogue or the file scan, is replaced by the
                // live ones, and file names the live list lacks are then added back. Live "L:A"
                // plus file names A and B gives "L:A" (Scanned) and "L:B" (from the aircraft's
                // files).
                _allRows = _allRows.Where(r => r.Kind != RowKind.L).Concat(rowsLive).ToList();
                _allRows.AddRange(NewFileRows(_allRows).Where(r => r.Kind == RowKind.L));

                // The category choices are not rebuilt here because L rows never feed them.
                RebuildViewFromAllRows();
                RebuildVendorFilterChoices();
                ApplyFilter();
                UpdateCountLabel();

                ReapplyDesiredSelectionAsync();

                _pendingPreselectLVarBare = null;

                // Writes the count again, after the selection has been reapplied.
                UpdateCountLabel();
            }
            catch (TaskCanceledException)
            {
                bool moduleSilent = !Services.SimConnect.HcLVarBridge.ModuleHasEverResponded;
                Dispatcher.Invoke(() =>
                {
                    if (moduleSilent)
                    {
                        // A quiet notice pointed at the real cause (the module).
                        Services.SimConnect.HcLVarBridge.ShowSilentModuleNotice(this,
                            "No response from the HangarControl module inside MSFS, so the L:Var list could not be loaded.\n\n",
                            "\n\nUntil then you can still type an L:Var name manually, and any cached L:Vars in the list remain usable.");
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(this,
                            "L:Var listing timed out.\n\n"
                            + "The MSFS module is responding but did not finish the list in time. "
                            + "This can happen with complex aircraft, or while an aircraft is still loading into the cockpit.\n\n"
                            + "You can:\n"
                            + "• Use the Reload button to try again\n"
                            + "• Type the L:Var name manually if you know it\n"
                            + "• Use cached L:Vars from the list (if any)",
                            "L:Var Timeout",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                    }
                    UpdateCountLabel();
                });
                // Cleared so Reload, or picking L again, retries the scan.
                _lvarsLoadedOnce = false;
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("SimConnectPickerDialog",
                    $"[SimConnectPickerDialog] Bridge scan failed: {ex.Message}"
                );
                Dispatcher.Invoke(() =>
                {
                    System.Windows.MessageBox.Show(this,
                        "Failed to load L:Vars:\n\n" + ex.Message + "\n\nThe picker will show cached L:Vars if available.",
                        "L:Var Loading Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    CountLabel.Text = prev;
                });
                // Cleared after any other failure too, and the count is restored to match the
                // current rows.
                _lvarsLoadedOnce = false;
                UpdateCountLabel();
            }
            finally
            {
                // The wait cursor is cleared on every path, including returns made from inside the
                // try block.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Lists input events from the live sim. Each name gives one live row plus nine guessed
        /// rows with common suffixes; the filter hides the guessed rows unless the search names
        /// their suffix. There is no connection check here, and any failure clears the flag so a
        /// later request retries.
        /// </summary>
        private async void EnsureBVarsLoadedAsync()
        {
            if (_bvarsLoadedOnce) return;
            _bvarsLoadedOnce = true;
            var prev = CountLabel.Text;

            try
            {
                CountLabel.Text = "Loading B:Vars…";
                Mouse.OverrideCursor = Cursors.Wait;

                // 1. Ask the live sim which input events exist right now.
                var live = await HangarControl.Services.SimConnect.SimConnectService.Instance
                    .EnumerateInputEventsAsync(timeoutMs: 10000) ?? new List<string>();

                // Common input-event endings; rows built from them are guessed names.
                var suffixes = new[] { "", "_Set", "_Inc", "_Dec", "_Toggle", "_On", "_Off", "_TOGGLE", "_ON", "_OFF" };

                // Bases of the live names, for the manual-entry guesser.
                _liveInputEventBases = new HashSet<string>(
                    live.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                var liveB = new List<Row>();
                foreach (var nm in live)
                {
                    if (string.IsNullOrWhiteSpace(nm)) continue;
                    var b = nm.Trim();

                    foreach (var suffix in suffixes)
                    {
                        var n = b + suffix;
                        // The empty suffix is the name the sim actually reported; every other
                        // suffix makes a guess.
                        var notes = suffix.Length == 0
                            ? "Live from this aircraft"
                            : "Guessed name: works only if this aircraft has it";

                        liveB.Add(new Row
                        {
                            Kind = RowKind.B,
                            Category = "B:Vars (Live)",
                            Title = n,
                            Name = n,
                            Notes = notes,
                            Vendor = "Aircraft",
                            Payload = n,
                            GuessSuffix = suffix
                        });
                    }
                }

                // Catalogue or custom B rows whose names equal a live or guessed name are
                // replaced. A catalogue "X_Set" and a live base "X" leave only the guessed
                // "X_Set", which stays hidden until the search contains "_set".
                var liveNames = new HashSet<string>(liveB.Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
                _allRows = _allRows.Where(r => r.Kind != RowKind.B || !liveNames.Contains(r.Name)).Concat(liveB).ToList();

                // Vendor and category choices are left alone because B rows do not feed them.
                RebuildViewFromAllRows();
                ApplyFilter();
                UpdateCountLabel();
                ReapplyDesiredSelectionAsync();

                UpdateCountLabel();
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("SimConnectPickerDialog",
                    $"[SimConnectPickerDialog] B:Var scan failed: {ex.Message}");
                _bvarsLoadedOnce = false;
                UpdateCountLabel();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Reads every filter control, saves the values to the static fields for the next picker,
        /// installs one predicate and refreshes the view. The predicate checks, in order, guessed
        /// suffixes, essentials, type, category, source (L rows only) and the search terms.
        /// </summary>
        private void ApplyFilter()
        {
            if (_view is null) return;

            var q = (SearchBox.Text ?? String.Empty).Trim();
            var qTerms = SearchHelper.SplitTerms(q);

            var typeTag = (TypeFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
            var vendorTag = (VendorFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ANY";
            var categoryTag = (CategoryFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
            bool essentialsMode = ChipEssentials?.IsChecked == true;

            var qLower = q.ToLowerInvariant();
            // Captured once so the row to be preselected stays visible even when it is a hidden
            // guessed row.
            var wanted = _desiredSelectionKey;

            _lastTypeTag = typeTag;
            _lastVendorTag = vendorTag;
            _lastCategoryTag = categoryTag;
            _lastEssentialsMode = essentialsMode;

            _view.Filter = o =>
            {
                if (o is not Row r) return false;

                // Guessed-suffix rows show only when the search names the suffix,
                // or when the row is the one to be selected.
                if (r.GuessSuffix.Length > 0 && !qLower.Contains(r.GuessSuffix.ToLowerInvariant()))
                {
                    if (wanted == null || !RowNameMatches(r, wanted))
                        return false;
                }

                // Essentials mode: only show essential control events
                if (essentialsMode)
                {
                    // Essentials mode overrides the type choice: with type "L" and essentials on,
                    // no row passes.
                    if (r.Kind != RowKind.K) return false;  // Only K:Events in essentials mode
                    if (!EssentialEventPatterns.Contains(r.Name)) return false;
                }
                
                // A tag outside this list filters out nothing here.
                if (typeTag != "ALL")
                {
                    if (typeTag == "K" && r.Kind != RowKind.K) return false;
                    if (typeTag == "A" && r.Kind != RowKind.A) return false;
                    if (typeTag == "L" && r.Kind != RowKind.L) return false;
                    if (typeTag == "H" && r.Kind != RowKind.H) return false;
                    if (typeTag == "B" && r.Kind != RowKind.B) return false;
                    if (typeTag == "INP" && r.Kind != RowKind.INP) return false;
                    if (typeTag == "PMDG" && r.Kind != RowKind.PMDG) return false;
                }

                // Category filter: applies to K:, A:, B: and PMDG rows
                if (categoryTag != "ALL" &&
                    (r.Kind == RowKind.K || r.Kind == RowKind.A || r.Kind == RowKind.B || r.Kind == RowKind.PMDG))
                {
                    if (!string.Equals(r.Category, categoryTag, StringComparison.OrdinalIgnoreCase)) return false;
                }

                // The source filter applies only to L rows. "AIRCRAFT" keeps rows whose Vendor is
                // "Aircraft" (the Row default), and any other tag except "ANY" needs an exact,
                // case-insensitive vendor match.
                if (r.Kind == RowKind.L)
                {
                    if (vendorTag == "AIRCRAFT" &&
                        !string.Equals(r.Vendor, "Aircraft", StringComparison.OrdinalIgnoreCase))
                        return false;

                    if (vendorTag != "ANY" && vendorTag != "AIRCRAFT" &&
                        !string.Equals(r.Vendor, vendorTag, StringComparison.OrdinalIgnoreCase))
                        return false;
                }

                // Every remaining row is judged by the search terms against its name, title,
                // category, notes and kind tag.
                return SearchHelper.MatchesTerms(qTerms, r.Name, r.Title, r.Category, r.Notes, r.TypeTag);
            };

            _view.Refresh();
            UpdateCountLabel();
        }

        /// <summary>
        /// "Shown" is the filtered count from the CollectionView, and "total" counts every row,
        /// including hidden guessed B rows. So 100 live input events alone add 1000 to the total.
        /// </summary>
        private void UpdateCountLabel()
        {
            int total = _allRows.Count;
            int shown = (_view as System.Windows.Data.CollectionView)?.Count ?? (_view?.Cast<object>().Count() ?? 0);
            CountLabel.Text = $"Showing {shown} of {total}";
        }


        /// <summary>
        /// Open the Custom B:Event manager dialog and refresh if changes were made
        /// </summary>
        private void BtnManageCustom_Click(object sender, RoutedEventArgs e)
        {
            var aircraftTitle = GetCurrentAircraftTitle();
            var dialog = new CustomBEventManagerDialog(aircraftTitle);
            dialog.Owner = this;
            
            if (dialog.ShowDialog() == true)
            {
                // Refresh the catalog to show new/updated custom events
                BtnReload_Click(null, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Open the per-aircraft Custom A:Var manager dialog and refresh after changes are closed.
        /// </summary>
        private void BtnManageCustomAVars_Click(object sender, RoutedEventArgs e)
        {
            var aircraftTitle = GetCurrentAircraftTitle();
            var dialog = new CustomAVarManagerDialog(aircraftTitle);
            dialog.Owner = this;

            if (dialog.ShowDialog() == true)
            {
                BtnReload_Click(null, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Open the Custom H:Event manager dialog and refresh if changes were made
        /// </summary>
        private void BtnManageCustomHEvents_Click(object sender, RoutedEventArgs e)
        {
            var aircraftTitle = GetCurrentAircraftTitle();
            var dialog = new CustomHEventManagerDialog(aircraftTitle);
            dialog.Owner = this;
            
            if (dialog.ShowDialog() == true)
            {
                // Refresh the catalog to show new/updated custom H events
                BtnReload_Click(null, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Get the current loaded aircraft title from SimConnect, or fallback to configured title
        /// </summary>
        private string GetCurrentAircraftTitle()
        {
            try
            {
                // Try to get current loaded aircraft from SimConnect service
                var identity = SimConnectService.Instance.LastIdentity;
                if (identity != null && !string.IsNullOrWhiteSpace(identity.Title))
                {
                    return identity.Title;
                }
            }
            catch
            {
                // Fallback to default if SimConnect not available
            }
            
            // Fallback: use a default value
            return "Unknown Aircraft";
        }

        /// <summary>
        /// True when a manually-typed B: name matches an event this aircraft publishes,
        /// either as the bare event name or with one of MSFS's input-event suffixes
        /// (e.g. B:LNG_ENGINE_RUN_SWITCH_2 + _RUN = B:LNG_ENGINE_RUN_SWITCH_2_RUN).
        /// Only K: rows count as catalogue collisions — A: and L: rows share the space
        /// but are separate namespaces in MSFS.
        /// </summary>
        private bool MatchesLiveInputEvent(string typed)
        {
            // Before a B scan succeeds the base set is empty, so bare names fall through to K.
            if (string.IsNullOrWhiteSpace(typed) || _liveInputEventBases.Count == 0)
                return false;

            var name = typed.Trim();

            if (_allRows.Any(r => r.Kind == RowKind.K
                && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                return false; // a genuine Event ID, leave it as K:

            if (_liveInputEventBases.Contains(name))
                return true;

            foreach (var b in _liveInputEventBases)
            {
                // With base "ENG_SW" (length 6), "ENG_SW_RUN" passes: it is longer than 7, starts
                // with the base and has '_' at index 6. "ENG_SW_" fails the length test, and
                // "ENG_SWX" fails the underscore test.
                if (name.Length > b.Length + 1
                    && name.StartsWith(b, StringComparison.OrdinalIgnoreCase)
                    && name[b.Length] == '_')
                    return true; // live name + an input-event suffix
            }

            return false;
        }

        /// <summary>
        /// Chooses the kind from the typed prefix, case-insensitively, and keeps prefixed text
        /// exactly as typed. A bare name matching a live input event becomes "B:" plus that name;
        /// any other bare name becomes an upper-case K event. It closes the dialog without a grid
        /// selection.
        /// </summary>
        private void BtnManualEntry_Click(object sender, RoutedEventArgs e)
        {
            var manualName = ManualEntryBox.Text?.Trim() ?? "";

            if (string.IsNullOrWhiteSpace(manualName))
            {
                System.Windows.MessageBox.Show(this,
                    "Please enter an event name.\n\n" +
                    "Examples:\n" +
                    "• K:TOGGLE_MASTER_BATTERY\n" +
                    "• H:A320_Neo_MCP_Speed_Push\n" +
                    "• L:MyCustomVar\n" +
                    "• B:AVIONICS_MASTER_SWITCH\n\n" +
                    "Aircraft often add their own input event endings that the sim does not\n" +
                    "publish — for example B:LNG_ENGINE_RUN_SWITCH_2_RUN. Type those in full\n" +
                    "with the B: prefix and set Data to the value the switch expects.",
                    "Manual Entry", MessageBoxButton.OK, MessageBoxImage.Information);
                ManualEntryBox.Focus();
                return;
            }

            // The single-letter prefixes are tried before "PMDG:"; none of them begins with "P",
            // so PMDG paths still reach their branch.
            var upper = manualName.ToUpperInvariant();
            RowKind kind;
            string eventName;
            
            if (upper.StartsWith("K:"))
            {
                kind = RowKind.K;
                eventName = manualName;
            }
            else if (upper.StartsWith("H:"))
            {
                kind = RowKind.H;
                eventName = manualName;
            }
            else if (upper.StartsWith("L:"))
            {
                kind = RowKind.L;
                eventName = manualName;
            }
            else if (upper.StartsWith("B:"))
            {
                kind = RowKind.B;
                eventName = manualName;
            }
            else if (upper.StartsWith("A:"))
            {
                kind = RowKind.A;
                eventName = manualName;
            }
            else if (upper.StartsWith("PMDG:"))
            {
                kind = RowKind.PMDG;
                eventName = manualName;
            }
            else if (MatchesLiveInputEvent(manualName))
            {
                // A bare name that matches an input event this aircraft publishes
                // is a B:Var, not a K: event, even when the picker has no row for it.
                kind = RowKind.B;
                eventName = "B:" + manualName;
            }
            else
            {
                // No prefix: default to K: SimConnect Event
                kind = RowKind.K;
                // Only this default K branch upper-cases the name; prefixed entries keep the
                // user's casing.
                eventName = manualName.ToUpperInvariant();
            }

            SelectedEventName = eventName;

            // Unparsable data gives null for B and A and 1 for the other kinds. An empty box gives
            // 1 for "L:Foo" and null for "B:X", and a lone "-" or "." fails to parse too.
            SelectedData =
                double.TryParse(DataBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)
                    ? d
                    : (kind == RowKind.B || kind == RowKind.A)
                        ? (double?)null
                        : 1;
            DialogResult = true;
        }

        /// <summary>
        /// Import HubHop catalog JSON or InputEvents.txt and save to disk
        /// </summary>
        private void BtnImport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import HubHop or InputEvents",
                Filter = "Supported (*.json;*.csv;*.txt)|*.json;*.csv;*.txt|JSON (*.json)|*.json|CSV (*.csv)|*.csv|Text (*.txt)|*.txt",
                CheckFileExists = true
            };

            if (dlg.ShowDialog() != true)
                return;

            // Only a .txt file is read as InputEvents; .json and .csv both go to the HubHop
            // importer.
            var result = Path.GetExtension(dlg.FileName).ToLowerInvariant() == ".txt"
                ? SimEventCatalog.ImportInputEvents(dlg.FileName, enableByDefault: false)
                : SimEventCatalog.ImportHubHop(dlg.FileName, enableByDefault: false);

            System.Windows.MessageBox.Show(this,
                result.ok
                    ? result.message + "\nSaved to: " + result.savedTo + "\nPress Reload to refresh the list."
                    : "Import failed: " + result.message,
                "Import", MessageBoxButton.OK, result.ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void ChipPmdg_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Checking the chip selects the PMDG type item and unchecking selects the "ALL" item;
            // either way the filter then runs.
            bool v = ChipPmdg.IsChecked == true;

            // Force TypeFilter into PMDG-only mode
            var tag = v ? "PMDG" : "ALL";

            for (int i = 0; i < TypeFilter.Items.Count; i++)
            {
                if (TypeFilter.Items[i] is ComboBoxItem it &&
                    string.Equals(it.Tag as string ?? "", tag, StringComparison.OrdinalIgnoreCase))
                {
                    TypeFilter.SelectedIndex = i;
                    break;
                }
            }

            ApplyFilter();
        }

        private void ChipCustom_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Checking picks the "Custom" category item if one exists. Unchecking picks index 0,
            // which RebuildCategoryFilterChoices always fills with "ALL".
            if (ChipCustom.IsChecked == true)
            {
                // Select "Custom" category
                for (int i = 0; i < CategoryFilter.Items.Count; i++)
                {
                    if (CategoryFilter.Items[i] is ComboBoxItem it &&
                        string.Equals(it.Tag as string ?? "", "Custom", StringComparison.OrdinalIgnoreCase))
                    {
                        CategoryFilter.SelectedIndex = i;
                        break;
                    }
                }
                _lastCategoryTag = "Custom";
            }
            else
            {
                CategoryFilter.SelectedIndex = 0;
                _lastCategoryTag = "ALL";
            }

            ApplyFilter();
        }

        private void ChipEssentials_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplyFilter();
        }

        private void CategoryFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The category tag is stored for the next picker before the filter reruns.
            _lastCategoryTag = (CategoryFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";
            ApplyFilter();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The search text is stored at once, and the filter waits for the debounce timer.
            _lastSearch = SearchBox.Text ?? "";
            _filterTimer.Stop();
            _filterTimer.Start();
        }

        /// <summary>
        /// Resets the data box and PMDG mode box, remembers the pick, and then sets the defaults
        /// and hint for the row's kind. Data defaults are written only into an empty box, so a
        /// typed value survives moving between rows, except for A and INP rows, which clear it.
        /// </summary>
        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataBox.IsEnabled = true;
            PmdgModeBox.Visibility = Visibility.Collapsed;

            if (Grid.SelectedItem is Row rr)
            {
                // L picks are stored as "L:" plus the bare name so the next picker's
                // RowNameMatches finds the row whichever L spelling it holds.
                _lastPickedName =
                    rr.Kind == RowKind.L
                        ? "L:" + LBare(rr.Name)
                        : rr.Name;
            }

            if (Grid.SelectedItem is Row r)
            {
                switch (r.Kind)
                {
                    case RowKind.K:
                    {
                        if (r.Payload is SimEventCatalog.SimEvent ev)
                        {
                            SelectedEventName = ev.Name;

                            // A K event's own default data fills the box only when the box is
                            // empty.
                            if (string.IsNullOrWhiteSpace(DataBox.Text) && ev.DefaultData.HasValue)
                                DataBox.Text = ev.DefaultData.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

                            Hint.Text = "SimConnect Event: Leave data blank if not required.";
                        }
                        break;
                    }

                    case RowKind.PMDG:
                    {
                        var key = PmdgKeyOf(r);
                        bool hasModes = PmdgRowHasModes(r);

                        // The mode box is shown only for keys that accept click, turn or
                        // set-position modes.
                        PmdgModeBox.Visibility = hasModes ? Visibility.Visible : Visibility.Collapsed;

                        // Once: pre-select the mode the initial PMDG path carried (with its
                        // position filled in), or else the caller's default turn mode.
                        if (hasModes && !_initialPmdgApplied && _initialPmdgBase != null
                            && string.Equals(key, _initialPmdgBase, StringComparison.OrdinalIgnoreCase))
                        {
                            _initialPmdgApplied = true;
                            SelectPmdgMode(_initialPmdgMode);
                            if (_initialPmdgPosition.HasValue)
                                DataBox.Text = _initialPmdgPosition.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else if (hasModes && !_initialPmdgApplied && _defaultPmdgMode != null)
                        {
                            _initialPmdgApplied = true;
                            SelectPmdgMode(_defaultPmdgMode);
                        }

                        // An empty box becomes 1, the repeat count used by the click and turn
                        // modes.
                        if (string.IsNullOrWhiteSpace(DataBox.Text)) DataBox.Text = "1";
                        
                        // Keys without modes always compose as a click, which is "PMDG:" plus the
                        // key.
                        string modeNow = hasModes ? CurrentPmdgMode() : "click";
                        SelectedEventName = ComposePmdgName(key, modeNow, DataBox.Text, out _);
                        Hint.Text = PmdgHintFor(modeNow, hasModes);
                        break;
                    }

                    case RowKind.L:
                    {
                        if (string.IsNullOrWhiteSpace(DataBox.Text)) DataBox.Text = "1";
                        Hint.Text = "L:Var (Local Variable): Value to set (typically 0=Off, 1=On).";
                        break;
                    }

                    // A:Vars take no data, so the box is cleared and disabled; the next selection
                    // enables it again at the top of this handler.
                    case RowKind.A:
                    {
                        DataBox.Text = "";
                        DataBox.IsEnabled = false;
                        Hint.Text = "A:Var (SimVar): SimConnect will read this variable. No data parameter needed.";
                        break;
                    }

                    case RowKind.B:
                    {
                        if (string.IsNullOrWhiteSpace(DataBox.Text)) DataBox.Text = "1";
                        Hint.Text = "B:Event (Binary Variable): Value to set (typically 0=Off, 1=On).";
                        break;
                    }

                    case RowKind.H:
                    {
                        if (string.IsNullOrWhiteSpace(DataBox.Text)) DataBox.Text = "1";
                        Hint.Text = "H:Event (HTML Event): Trigger value (default 1).";
                        break;
                    }

                    // Input presets get no data and no SelectedEventName; BtnOk_Click shows the
                    // unsupported-type message for them.
                    case RowKind.INP:
                    {
                        DataBox.Text = "";
                        DataBox.IsEnabled = false;
                        Hint.Text = "Input Preset: Not yet supported.";
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The PMDG event key of a PMDG row — payload is the bare key, Name is PMDG:key.
        /// </summary>
        private static string PmdgKeyOf(Row r) =>
            r.Payload as string ?? r.Name?.Replace("PMDG:", "", StringComparison.OrdinalIgnoreCase) ?? "";

        /// <summary>
        /// A key offers modes when it resolves to a code at or above 0x11000 and does not
        /// already carry a mode of its own (@position, .cw, .ccw).
        /// </summary>
        private static bool PmdgRowHasModes(Row r)
        {
            if (r.Kind != RowKind.PMDG) return false;
            var key = PmdgKeyOf(r);
            if (string.IsNullOrWhiteSpace(key) || key.Contains('@')
                || key.EndsWith(".cw", StringComparison.OrdinalIgnoreCase)
                || key.EndsWith(".ccw", StringComparison.OrdinalIgnoreCase)) return false;
            // Keys that fail TryGetCode have no modes.
            return HangarControl.Services.Pmdg.PmdgCommandService.TryGetCode(key, out var c)
                   && c >= 0x11000;
        }

        /// <summary>
        /// Falls back to "click" when nothing is selected or the selected item has no string tag.
        /// </summary>
        private string CurrentPmdgMode() =>
            (PmdgModeBox?.SelectedItem as ComboBoxItem)?.Tag as string ?? "click";

        /// <summary>Selects the pmdg mode box item carrying this tag (click / cw / ccw / pos).</summary>
        private void SelectPmdgMode(string? mode)
        {
            foreach (var item in PmdgModeBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag as string, mode, StringComparison.OrdinalIgnoreCase))
                {
                    PmdgModeBox.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>Builds the final PMDG path for a key and mode.</summary>
        private static string ComposePmdgName(string key, string mode, string dataText, out bool positionError)
        {
            positionError = false;
            switch (mode)
            {
                case "cw":  return "PMDG:" + key + ".cw";
                case "ccw": return "PMDG:" + key + ".ccw";
                case "pos":
                    if (int.TryParse((dataText ?? "").Trim(), System.Globalization.NumberStyles.None,
                                     System.Globalization.CultureInfo.InvariantCulture, out int pos))
                        return "PMDG:" + key + "@" + pos.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    positionError = true;
                    return "PMDG:" + key;
                default:    return "PMDG:" + key;
            }
        }

        private static string PmdgHintFor(string mode, bool hasModes)
        {
            // Without modes, Data is a repeat count.
            if (!hasModes) return "PMDG: Data = repeat count (e.g., 5 = turn five detents).";
            return mode switch
            {
                "pos"  => "PMDG Set position: Data = the position, as listed in PMDG's SDK (0 is usually the first).",
                "cw"   => "PMDG Turn clockwise: Data = detents per press.",
                "ccw"  => "PMDG Turn counter clockwise: Data = detents per press.",
                _      => "PMDG Click: one left click per press, Data = clicks. Use Set position or Turn for selectors and knobs.",
            };
        }

        private void PmdgModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the event being raised before the named controls have been assigned.
            if (Grid == null || Hint == null) return;

            if (Grid.SelectedItem is not Row r || !PmdgRowHasModes(r)) return;

            string mode = CurrentPmdgMode();
            Hint.Text = PmdgHintFor(mode, true);

            // Moving to Set position: default to 0 and focus the Data box
            // (the position is the only input this mode needs).
            if (mode == "pos")
            {
                // Switching into set-position turns a data value of 1 (or empty) into 0. Switching
                // to another mode turns 0 (or empty) back into 1, so the usual defaults of each
                // mode follow the switch.
                if (string.IsNullOrWhiteSpace(DataBox.Text) || DataBox.Text.Trim() == "1")
                    DataBox.Text = "0";
                DataBox.Focus();
                DataBox.SelectAll();
            }
            else if (string.IsNullOrWhiteSpace(DataBox.Text) || DataBox.Text.Trim() == "0")
            {
                DataBox.Text = "1";
            }

            // Keeps SelectedEventName in step with the mode as it changes.
            SelectedEventName = ComposePmdgName(PmdgKeyOf(r), mode, DataBox.Text, out _);
        }

        /// <summary>
        /// Stores and applies the type choice, starts the matching live scan for L (started by the
        /// user, so an empty result shows the notice) or B, and keeps the PMDG chip in step. The
        /// scan guards stop repeated picks from rescanning after a success.
        /// </summary>
        private void TypeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _lastTypeTag = (TypeFilter.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "ALL";
            ApplyFilter();

            var cur = (TypeFilter.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
            if (cur == "L")
                EnsureLVarsLoadedAsync(userInitiated: true);
            if (cur == "B")
                EnsureBVarsLoadedAsync();

            var tag = (TypeFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            if (ChipPmdg != null)
                ChipPmdg.IsChecked = string.Equals(tag ?? "", "PMDG", StringComparison.OrdinalIgnoreCase);
        }


        
        private void VendorFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The source tag is stored for the next picker before the filter reruns.
            _lastVendorTag =(VendorFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ANY";
            ApplyFilter();
        }

        /// <summary>
        /// Builds the final name and data for the selected row's kind and closes with DialogResult
        /// true. A K row whose payload is not a SimEvent, and every INP row, reach the
        /// unsupported-type message at the end.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            var chosen = Grid.SelectedItem as Row;
            if (chosen is null)
            {
                System.Windows.MessageBox.Show(this, "Please select an item.", "Picker", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (chosen.Kind == RowKind.K)
            {
                if (chosen.Payload is SimEventCatalog.SimEvent ev)
                {
                    SelectedEventName = ev.Name;
                    // For K events, unparsable data gives null.
                    SelectedData = double.TryParse(DataBox.Text, System.Globalization.NumberStyles.Float,
                                                   System.Globalization.CultureInfo.InvariantCulture, out var dd) ? dd : null;

                    if (string.IsNullOrWhiteSpace(SelectedEventName))
                    {
                        System.Windows.MessageBox.Show(this, "Please select a SimConnect event.", "Picker", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    DialogResult = true;
                    return;
                }
            }

            if (chosen.Kind == RowKind.PMDG)
            {
                // The same key lookup as PmdgKeyOf: the payload string first, then the Name with
                // "PMDG:" removed.
                var emuId = chosen.Payload as string
                            ?? chosen.Name?.Replace("PMDG:", "", StringComparison.OrdinalIgnoreCase)
                            ?? "";

                if (string.IsNullOrWhiteSpace(emuId))
                {
                    System.Windows.MessageBox.Show(this, "Invalid PMDG action.", "Picker", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string mode = PmdgRowHasModes(chosen) ? CurrentPmdgMode() : "click";
                var name = ComposePmdgName(emuId, mode, DataBox.Text, out bool positionError);

                // Set-position needs a whole number in the data box; otherwise the dialog stays
                // open with the data box focused.
                if (positionError)
                {
                    System.Windows.MessageBox.Show(this,
                        "Type the position to set in the Data box, as a whole number (0, 1, 2 ...).\n\n" +
                        "The position numbers for each switch are listed in PMDG's SDK file next to that switch. 0 is usually the first position.",
                        "Set position", MessageBoxButton.OK, MessageBoxImage.Information);
                    DataBox.Focus();
                    return;
                }

                SelectedEventName = name;

                // A set-position path carries its position in the name; the other
                // modes repeat as many times as Data says.
                SelectedData = (mode == "pos") ? 1
                    : (double.TryParse(DataBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pon) ? pon : 1);

                DialogResult = true;
                return;
            }

            if (chosen.Kind == RowKind.L)
            {
                var raw = chosen.Name ?? string.Empty;
                // Removes every leading "L:", so "L:L:X" still gives "L:X".
                while (raw.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                    raw = raw.Substring(2);

                SelectedEventName = "L:" + raw;
                // L:Vars default to 1 when the data box does not parse.
                SelectedData = double.TryParse(DataBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dl) ? dl : 1;
                DialogResult = true;
                return;
            }

            if (chosen.Kind == RowKind.A)
            {
                var raw = chosen.Name ?? string.Empty;
                var name = raw.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? raw : "A:" + raw;

                SelectedEventName = name;
                // A:Vars never carry data.
                SelectedData = null;
                DialogResult = true;
                return;
            }

            if (chosen.Kind == RowKind.B)
            {
                var raw = chosen.Name ?? string.Empty;
                var name = raw.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? raw : "B:" + raw;

                SelectedEventName = name;
                // B events leave data null when the box does not parse, matching manual entry.
                SelectedData = double.TryParse(DataBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ddb) ? ddb : (double?)null;
                DialogResult = true;
                return;
            }

            if (chosen.Kind == RowKind.H)
            {
                var raw = chosen.Name ?? string.Empty;
                var name = raw.StartsWith("H:", StringComparison.OrdinalIgnoreCase) ? raw : "H:" + raw;

                SelectedEventName = name;
                // H events default to 1.
                SelectedData = double.TryParse(DataBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ddh) ? ddh : 1;
                DialogResult = true;
                return;
            }

            System.Windows.MessageBox.Show(this,
                "This item type is not yet supported.\n\n" +
                "Supported types:\n" +
                "• K: SimConnect Events\n" +
                "• L: Local Variables\n" +
                "• A: SimVars\n" +
                "• B: Binary Variables\n" +
                "• H: HTML Events\n" +
                "• PMDG: PMDG Aircraft Actions",
                "Unsupported Type", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Ignores double-clicks on headers, scrollbars or empty space. A click whose source is not
        /// a DependencyObject still goes on to BtnOk_Click.
        /// </summary>
        private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.OriginalSource is System.Windows.DependencyObject dep &&
                ItemsControl.ContainerFromElement(Grid, dep) is not DataGridRow)
            {
                return;
            }

            BtnOk_Click(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// Force-reloads the cache on a worker, clears the scan guards and the notice flag, and
        /// starts both live scans before rebuilding. Each scan runs only until its first await, so
        /// the rebuild below replaces _allRows first, and the scans merge their results into the
        /// rebuilt list when they finish.
        /// </summary>
        private async void BtnReload_Click(object? sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            var oldContent = btn?.Content;
            if (btn is not null)
            {
                btn.IsEnabled = false;
                btn.Content = "Loading…";
            }

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                await System.Threading.Tasks.Task.Run(() =>
                    SimConnectUnifiedCatalogCache.Instance.ForceReload());

                _lvarsLoadedOnce = false;
                _bvarsLoadedOnce = false;
                // Clearing the notice flag lets this user-started reload show the "No L:Vars"
                // message again.
                _lvarEmptyNoticeShown = false;

                EnsureLVarsLoadedAsync(userInitiated: true);
                EnsureBVarsLoadedAsync();

                // Rebuilds the items and re-applies the aircraft's L:Vars.
                ReloadCatalogIntoView();

                ReapplyDesiredSelectionAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Reload failed.\n\n" + ex.Message, "Catalog", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                if (btn is not null)
                {
                    // Restores the button only when the reload came from a button; keyboard and
                    // manager-dialog reloads pass null.
                    btn.Content = oldContent;
                    btn.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Selects the L type item if it exists and is not already selected.
        /// </summary>
        private void EnsureTypeFilterShowsL()
        {
            if (TypeFilter == null) return;

            var lItem = TypeFilter.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), "L", StringComparison.OrdinalIgnoreCase));

            if (lItem != null && TypeFilter.SelectedItem != lItem)
                TypeFilter.SelectedItem = lItem;
        }


        /// <summary>
        /// Rebuilds the source choices: "Any", "Aircraft only", then each distinct vendor of L rows
        /// other than "Aircraft", sorted without regard to case. The previous tag is reselected
        /// when present, or else "Any".
        /// </summary>
        private void RebuildVendorFilterChoices()
        {
            if (VendorFilter == null) return;

            var prevTag = (VendorFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString();

            VendorFilter.Items.Clear();
            VendorFilter.Items.Add(new ComboBoxItem { Tag = "ANY", Content = "Source: Any" });
            VendorFilter.Items.Add(new ComboBoxItem { Tag = "AIRCRAFT", Content = "Source: Aircraft only" });

            foreach (var v in _allRows
                         .Where(r => r.Kind == RowKind.L && r.Vendor != "Aircraft")
                         .Select(r => r.Vendor)
                         .Where(v => !string.IsNullOrWhiteSpace(v))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(v => v, StringComparer.OrdinalIgnoreCase))
            {
                VendorFilter.Items.Add(new ComboBoxItem { Tag = v, Content = "Source: " + v });
            }

            var reselect = VendorFilter.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), prevTag, StringComparison.OrdinalIgnoreCase));

            VendorFilter.SelectedItem = reselect ?? VendorFilter.Items[0];
        }

        /// <summary>
        /// Categories come only from K, A and PMDG rows. The previous choice is kept when still
        /// present, or else "All categories".
        /// </summary>
        private void RebuildCategoryFilterChoices()
        {
            if (CategoryFilter == null) return;

            var prevTag = (CategoryFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString();

            CategoryFilter.Items.Clear();
            CategoryFilter.Items.Add(new ComboBoxItem { Tag = "ALL", Content = "All categories" });

            foreach (var cat in _allRows
                         .Where(r => (r.Kind == RowKind.K || r.Kind == RowKind.A || r.Kind == RowKind.PMDG)
                                     && !string.IsNullOrWhiteSpace(r.Category))
                         .Select(r => r.Category)
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                CategoryFilter.Items.Add(new ComboBoxItem { Tag = cat, Content = cat });
            }

            var reselect = CategoryFilter.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), prevTag, StringComparison.OrdinalIgnoreCase));

            CategoryFilter.SelectedItem = reselect ?? CategoryFilter.Items[0];
        }

        /// <summary>
        /// Exact event names, compared without regard to case, and checked only against K rows when
        /// the essentials chip is on.
        /// </summary>
        private static readonly HashSet<string> EssentialEventPatterns = new(StringComparer.OrdinalIgnoreCase)
        {
            // Flight control axes
            "AXIS_AILERONS_SET", "AXIS_ELEVATOR_SET", "AXIS_RUDDER_SET",
            "AXIS_ELEV_TRIM_SET", "AXIS_LEFT_BRAKE_SET", "AXIS_RIGHT_BRAKE_SET",
            "AXIS_FLAPS_SET", "AXIS_SPOILER_SET",
            
            // Engines (single or multi)
            "AXIS_THROTTLE1_SET", "AXIS_THROTTLE2_SET", "AXIS_THROTTLE3_SET", "AXIS_THROTTLE4_SET",
            "AXIS_MIXTURE1_SET", "AXIS_MIXTURE2_SET", "AXIS_MIXTURE3_SET", "AXIS_MIXTURE4_SET",
            "AXIS_PROPELLER1_SET", "AXIS_PROPELLER2_SET", "AXIS_PROPELLER3_SET", "AXIS_PROPELLER4_SET",
            
            // Throttle set events (non-axis)
            "THROTTLE_SET", "THROTTLE1_SET", "THROTTLE2_SET", "THROTTLE3_SET", "THROTTLE4_SET",
            "MIXTURE_SET", "MIXTURE1_SET", "MIXTURE2_SET", "MIXTURE3_SET", "MIXTURE4_SET",
            "PROP_PITCH_SET", "PROP_PITCH1_SET", "PROP_PITCH2_SET", "PROP_PITCH3_SET", "PROP_PITCH4_SET",
            
            // Engine start/stop
            "ENGINE_AUTO_START", "ENGINE_AUTO_SHUTDOWN", "MAGNETO_SET", "MAGNETO1_START", "MAGNETO2_START",
            
            // Electrical
            "TOGGLE_MASTER_BATTERY", "MASTER_BATTERY_ON", "MASTER_BATTERY_OFF", "BATTERY1_SET", "BATTERY2_SET",
            "TOGGLE_MASTER_ALTERNATOR", "ALTERNATOR1_SET", "ALTERNATOR2_SET",
            "AVIONICS_MASTER_SET", "AVIONICS_MASTER_1_SET", "AVIONICS_MASTER_2_SET",
            
            // Lighting
            "ALL_LIGHTS_TOGGLE", "BEACON_LIGHTS_SET", "NAV_LIGHTS_SET", "STROBE_LIGHTS_SET",
            "LANDING_LIGHTS_SET", "TAXI_LIGHTS_SET", "PANEL_LIGHTS_TOGGLE",
            
            // Flight controls
            "GEAR_UP", "GEAR_DOWN", "GEAR_TOGGLE", "PARKING_BRAKES_SET", "PARKING_BRAKES_ON", "PARKING_BRAKES_OFF",
            "FLAPS_INCR", "FLAPS_DECR", "FLAPS_SET", "SPOILERS_ARM_TOGGLE", "SPOILERS_TOGGLE",
            "ELEV_TRIM_UP", "ELEV_TRIM_DN", "ELEVATOR_TRIM_SET", "RUDDER_TRIM_LEFT", "RUDDER_TRIM_RIGHT",
            
            // Autopilot
            "AP_MASTER", "AUTOPILOT_ON", "AUTOPILOT_OFF", "AP_PANEL_HEADING_HOLD", "AP_HDG_HOLD",
            "HEADING_BUG_INC", "HEADING_BUG_DEC", "HEADING_BUG_SET",
            "AP_NAV1_HOLD", "AP_LOC_HOLD", "AP_APR_HOLD", "AP_ALT_HOLD",
            "AP_PANEL_ALTITUDE_SET", "AP_ALT_VAR_INC", "AP_ALT_VAR_DEC",
            "AP_PANEL_VS_SET", "AP_VS_VAR_INC", "AP_VS_VAR_DEC",
            "YAW_DAMPER_TOGGLE",
            
            // Instruments & Navigation
            "KOHLSMAN_INC", "KOHLSMAN_DEC", "KOHLSMAN_SET", "BAROMETRIC", "BAROMETRIC_STD_PRESSURE",
            
            // Misc critical
            "PITOT_HEAT_TOGGLE", "PITOT_HEAT_ON", "PITOT_HEAT_OFF", "FUEL_PUMP", "TOGGLE_ELECT_FUEL_PUMP"
        };

        /// <summary>
        /// One list entry. Name is what the dialog matches and returns, Title is the shown label,
        /// and Payload is the source object: a SimEvent for K catalogue rows, a custom-store entry,
        /// or a name string. Its properties are init-only, so loaders build new rows rather than
        /// change existing ones.
        /// </summary>
        private sealed class Row
        {
            public RowKind Kind { get; init; }
            public string Category { get; init; } = "";
            public string Title { get; init; } = "";
            public string Name { get; init; } = ""; 
            public string Notes { get; init; } = "";
            /// <summary>
            /// Rows without a vendor count as "Aircraft", so the "Aircraft only" source filter
            /// keeps them.
            /// </summary>
            public string Vendor { get; init; } = "Aircraft";
            public object? Payload { get; init; }

            /// <summary>
            /// Passed to the search so the kind tag can be matched as a term.
            /// </summary>
            public string TypeTag => Kind switch
            {
                RowKind.K => "K:",
                RowKind.A => "A:",
                RowKind.L => "L:",
                RowKind.H => "H:",
                RowKind.B => "B:",
                RowKind.INP => "INP",
                RowKind.PMDG => "PMDG",
                _ => "?"
            };

            /// <summary>
            /// Non-empty only on guessed B rows; the filter uses it to hide them unless the search
            /// names the suffix.
            /// </summary>
            public string GuessSuffix { get; init; } = "";
        }
        /// <summary>
        /// The enum order sets the grouping of the grid's sort and must match the numbering of the
        /// cached kinds.
        /// </summary>
        private enum RowKind { K, A, L, H, B, INP, PMDG }
        /// <summary>
        /// Static so search and filter choices last for the application's lifetime, across picker
        /// instances.
        /// </summary>
        private static string _lastSearch = "";
        private static string _lastTypeTag = "ALL";
        private static string _lastVendorTag = "ANY";
        private static string _lastCategoryTag = "ALL";
        private static bool _lastEssentialsMode = false;

        /// <summary>
        /// Allows an optional leading minus, digits and at most one dot, and also matches partial
        /// text such as "", "-" and ".". "-1.5" passes, while "1e3" and "1.2.3" fail.
        /// </summary>
        private static readonly Regex _numericPattern = new(@"^-?[0-9]*\.?[0-9]*$");
    
        private void IntOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!(sender is System.Windows.Controls.TextBox tb))
                return;

            // The text the box would hold after the input replaces the current selection; the
            // keystroke is refused unless that whole text matches.
            var proposedText = tb.Text.Substring(0, tb.SelectionStart) + e.Text + tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);

            e.Handled = !_numericPattern.IsMatch(proposedText);
        }

        private void IntOnly_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text pastes are refused.
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            var pastedText = (string)e.DataObject.GetData(DataFormats.Text) ?? "";

            if (!(sender is System.Windows.Controls.TextBox tb))
            {
                e.CancelCommand();
                return;
            }

            // The pasted text is spliced in at the selection, and the paste is refused if the
            // result would not match.
            var newText = tb.Text.Substring(0, tb.SelectionStart) + pastedText + tb.Text.Substring(tb.SelectionStart + tb.SelectionLength);

            if (!_numericPattern.IsMatch(newText))
                e.CancelCommand();
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+F needs exactly Control as reported by RemotePointer.Modifiers, then focuses
            // and selects the search text. F5 reloads with a null sender and Escape closes with
            // DialogResult false.
            if (Services.Remote.RemotePointer.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.F5)
            {
                BtnReload_Click(null, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        }
    }
}
