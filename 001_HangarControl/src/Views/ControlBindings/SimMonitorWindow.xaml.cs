/*
 * Shows a live, filterable grid of simulator variables and events and polls their values on a
 * timer. On load it lists L:Var names through a bridge, builds SimEventEntry rows for the chosen
 * type filter, and wraps them in a ListCollectionView. That view's predicate applies the source,
 * text, changed-only and watched-only filters, and a DispatcherTimer then starts. Each tick
 * refreshes the watched rows plus the first 50 visible rows: L:Vars and B:Vars through async
 * bridge calls, SimVars from the SimVarReader's stored values, and H:Events from trigger trackers
 * reached by reflection. _allEntries, _view and _lvarValueCache are shared by loading, ticking and
 * filtering, and a reload replaces the list and the view. When the window is shown as a dialog, it
 * can hand a normalized event name back to its caller through SelectedEventName.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;
using System.Runtime.CompilerServices;
using HangarControl.Services.SimConnect;
using HangarControl.Services;

namespace HangarControl.Views.ControlBindings
{
    public partial class SimMonitorWindow : Window
    {
        // MARK: - Event Type Enum

        public enum EventType
        {
            /// <summary>
            /// Each value picks a TypeBadge and a name rule. Only LVar, SimVar, BEvent and HEvent
            /// rows are ever built and polled here; the other values appear only in the badge and
            /// binding-name mappings.
            /// </summary>
            LVar,
            SimVar,
            BEvent,
            HEvent,
            InputEvent,
            PMDG,
            KEvent
        }

        // MARK: - Simple Event Model (no framework converters needed)

        public class SimEventEntry : INotifyPropertyChanged
        {
            /// <summary>
            /// Type decides the badge, how DisplayName trims the name, and which updater a tick
            /// calls for the row.
            /// </summary>
            public EventType Type { get; set; }
            /// <summary>
            /// Name keeps the full prefixed identifier, such as "A:NAME, units" for SimVars, and
            /// the updaters parse it back apart.
            /// </summary>
            public string Name { get; set; } = "";
            /// <summary>
            /// "Aircraft" is the value the source filter treats as generic. Only L:Var rows ever
            /// get another vendor, through GuessVendor.
            /// </summary>
            public string Vendor { get; set; } = "Aircraft";
            /// <summary>
            /// DisplayName is computed on each read and raises no PropertyChanged of its own, so it
            /// only follows Type and Name as they were when the binding read it.
            /// </summary>
            public string DisplayName => FormatDisplayName();

            /// <summary>
            /// Backing fields. The setters below raise notifications so grid cells update in place
            /// without rebuilding the view.
            /// </summary>
            private double _currentValue;
            private double _previousValue;
            private bool _hasChanged;
            private bool _isWatched;
            private int _changeCount;

            public double CurrentValue
            {
                get => _currentValue;
                set
                {
                    // Changes of 0.0001 or less are ignored. For example, going from 1.0 to
                    // 1.00005 leaves PreviousValue, HasChanged and ChangeCount untouched. A new
                    // row assigned 0 also counts nothing, because the backing field already holds
                    // 0.
                    if (Math.Abs(_currentValue - value) > 0.0001)
                    {
                        _previousValue = _currentValue;
                        _currentValue = value;
                        _hasChanged = true;
                        _changeCount++;
                        // One assignment alters five bound values at once, so each is announced
                        // separately.
                        OnPropertyChanged(nameof(CurrentValue));
                        OnPropertyChanged(nameof(PreviousValue));
                        OnPropertyChanged(nameof(HasChanged));
                        OnPropertyChanged(nameof(ChangeIndicator));
                        OnPropertyChanged(nameof(ChangeCount));
                    }
                }
            }

            /// <summary>
            /// The public setter lets an updater replace the previous value, for example with a
            /// cached one, without touching the change flag or the counter.
            /// </summary>
            public double PreviousValue
            {
                get => _previousValue;
                set
                {
                    _previousValue = value;
                    OnPropertyChanged(nameof(PreviousValue));
                }
            }

            /// <summary>
            /// ChangeIndicator is derived from this flag, so it must be announced together with it.
            /// </summary>
            public bool HasChanged
            {
                get => _hasChanged;
                set
                {
                    _hasChanged = value;
                    OnPropertyChanged(nameof(HasChanged));
                    OnPropertyChanged(nameof(ChangeIndicator));
                }
            }

            /// <summary>
            /// Bound to the row's checkbox. Watched rows are refreshed on every tick, whether or
            /// not they fall in the visible slice.
            /// </summary>
            public bool IsWatched
            {
                get => _isWatched;
                set
                {
                    _isWatched = value;
                    OnPropertyChanged(nameof(IsWatched));
                }
            }

            /// <summary>
            /// The setter writes the count directly. H:Event trackers and the reset button use it
            /// to replace the counter that the CurrentValue setter keeps.
            /// </summary>
            public int ChangeCount
            {
                get => _changeCount;
                set
                {
                    _changeCount = value;
                    OnPropertyChanged(nameof(ChangeCount));
                }
            }

            // Visual indicator for changes
            public string ChangeIndicator => HasChanged ? "●" : "";

            // For showing type badge
            public string TypeBadge => Type switch
            {
                EventType.LVar => "L:",
                EventType.SimVar => "A:",
                EventType.BEvent => "B:",
                EventType.HEvent => "H:",
                EventType.InputEvent => "INP",
                EventType.PMDG => "PMDG",
                EventType.KEvent => "K:",
                _ => "?"
            };

            /// <summary>
            /// Strips a two-character prefix, ignoring case, for four types. For example, "l:FOO"
            /// becomes "FOO" and "A:NAME, units" becomes "NAME, units". Other types, and names
            /// without the matching prefix, are returned as they are.
            /// </summary>
            private string FormatDisplayName()
            {
                return Type switch
                {
                    EventType.LVar => Name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? Name.Substring(2) : Name,
                    EventType.SimVar => Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? Name.Substring(2) : Name,
                    EventType.BEvent => Name.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? Name.Substring(2) : Name,
                    EventType.HEvent => Name.StartsWith("H:", StringComparison.OrdinalIgnoreCase) ? Name.Substring(2) : Name,
                    _ => Name
                };
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            // Mark as unchanged (to show "fresh" state in UI)
            public void ClearChangeFlag()
            {
                // Clears only the flash flag. ChangeCount and PreviousValue keep their values, so
                // the changed-only filter still shows the row.
                HasChanged = false;
                OnPropertyChanged(nameof(ChangeIndicator));
            }
        }

        // MARK: - Collections & State

        private ICollectionView? _view;
        /// <summary>
        /// Replaced as a whole on each reload. The view, the status text, the source list, the tick
        /// and the background scan all read it.
        /// </summary>
        private List<SimEventEntry> _allEntries = new();
        /// <summary>
        /// Holds the names from the last successful scan. While no scan has succeeded it stays
        /// empty, and L:Var lists come out empty.
        /// </summary>
        private List<string> _scannedLVarNames = new();
        /// <summary>
        /// Stays true after a successful scan so later reloads reuse the names. It is reset to
        /// false on failure so F5 or a filter change can try again.
        /// </summary>
        private bool _lvarsLoadedOnce = false;
        /// <summary>
        /// DispatcherTimer ticks run on the UI thread, so the tick handler can touch controls and
        /// entries directly.
        /// </summary>
        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// Besides setting the timer interval, this caps how long a tick waits for its async reads:
        /// the interval minus 50 ms.
        /// </summary>
        private int _updateIntervalMs = 500;
        private readonly SimConnectService _simConnect;
        /// <summary>
        /// Taken from the service once. While it is null, SimVar rows are neither listed nor
        /// updated.
        /// </summary>
        private SimVarReader? _simVarReader;
        /// <summary>
        /// 0 means idle and 1 means a tick is running. It is swapped atomically so a tick that is
        /// still awaiting makes the next one return at once.
        /// </summary>
        private int _isUpdating = 0; // Flag to prevent overlapping updates
        /// <summary>
        /// Holds the last L:Var value per full name. It survives reloads, so rows rebuilt at 0 are
        /// compared against the last known reading.
        /// </summary>
        private readonly Dictionary<string, double> _lvarValueCache = new();

        public SimMonitorWindow(SimConnectService simConnect)
        {
            // Must run first so the named controls exist before handlers and fields use them.
            InitializeComponent();
            KeyDown += OnWindowKeyDown;
            _simConnect = simConnect;
            _simVarReader = simConnect.SimVarReader;

            // The timer is created stopped. It starts only in the Loaded handler, once entries
            // exist.
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(_updateIntervalMs)
            };
            _updateTimer.Tick += UpdateTimer_Tick;

            // Loading and scanning wait for Loaded, so the window is already on screen while the
            // slow L:Var scan runs.
            Loaded += SimMonitorWindow_Loaded;
            Closing += SimMonitorWindow_Closing;
        }

        /// <summary>
        /// The order matters. Building the entries must finish before subscriptions, because
        /// EnsureSimVarSubscriptionsAsync reads _allEntries. The timer starts only after both
        /// steps. Because the method is async void, its own failures are caught here and shown in
        /// the status bar.
        /// </summary>
        private async void SimMonitorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Try to seed aircraft title/type context
                _simConnect.RequestAircraftIdentitySafe();

                StatusText.Text = "Loading events...";
                // Awaits the scan and the row build, so _allEntries holds the new rows before the
                // subscription step.
                await ReloadEventsAsync();

                // Ensure SimVars are subscribed
                await EnsureSimVarSubscriptionsAsync();

                // Update window title with aircraft info
                UpdateWindowTitle();

                StatusText.Text = "Starting monitoring...";
                // Ticks begin here and first run once the handler yields.
                _updateTimer.Start();

                // Do an immediate scan of all LVARs after a short delay
                _ = Task.Run(async () =>
                {
                    await Task.Delay(2000); // Wait for connection to stabilize
                    // This runs on the thread pool. UpdateAllLVarsInBackground sends each batch to
                    // the dispatcher because the entries are bound to the grid.
                    await UpdateAllLVarsInBackground();
                    // After the awaits above, the code is off the UI thread, so the status text is
                    // set through the dispatcher.
                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        StatusText.Text = $"Monitoring active - all LVARs scanned";
                    }));
                });
            }
            catch (Exception ex)
            {
                // Only failures in the awaited start-up steps land here. Errors inside the
                // background Task.Run are not observed by this catch.
                StatusText.Text = $"Error: {ex.Message}";
            }
        }

        private void SimMonitorWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stops further ticks when the window closes.
            _updateTimer.Stop();
        }

        // MARK: - Data Loading

        private async Task ReloadEventsAsync()
        {
            // Get filter value
            var filter = (EventTypeFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ALL";

            // Defer the expensive LVar scan until after the window is visible
            await EnsureLiveLVarsScannedOnceAsync();

            // Build the list we bind to the grid (for the selected filter)
            _allEntries = BuildEntriesForFilter(filter);

            // Create and apply the CollectionViewSource for filtering
            _view = new ListCollectionView(_allEntries);
            // The predicate runs per row whenever the view is refreshed.
            _view.Filter = FilterPredicate;

            // (Re)bind the grid
            EventGrid.ItemsSource = null;
            // ItemsSource is cleared first because WPF throws when Items is changed while
            // ItemsSource is in use.
            EventGrid.Items.Clear();
            // Binds the new view. The previous view and its list are dropped.
            EventGrid.ItemsSource = _view;

            // Runs after _allEntries is replaced, because the vendor choices come from the new
            // rows.
            RebuildSourceFilter();
            // Uses the same filter tag as the build step, so per-type counts appear only for
            // "ALL".
            UpdateStatusText(filter);
        }

        // MARK: - LVAR seeding (Standard + live MSFS list)
        private async Task EnsureLiveLVarsScannedOnceAsync()
        {
            // After a successful scan this returns at once, and reloads reuse _scannedLVarNames.
            if (_lvarsLoadedOnce) return;

            try
            {
                // Set before the first await, so a reload that starts during the scan does not
                // begin a second one.
                _lvarsLoadedOnce = true;
                // The wait cursor is reset in finally on every outcome, including failure.
                Mouse.OverrideCursor = Cursors.Wait;
                StatusText.Text = "Scanning L:Vars…";

                // The bridge is disposed as soon as the list has been read.
                using (var bridge = new HcLVarBridge())
                {
                    IReadOnlyList<string> lvars = await bridge.ListLVarsAsync(8000);
                    // Blank names are dropped from the grid list, while the unfiltered list is
                    // what gets merged into the catalog.
                    _scannedLVarNames = lvars.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

                    // Merge into catalog cache on disk (once per session)
                    LVarCatalog.MergeAndSave(lvars);
                }
            }
            catch (Exception)
            {
                // If this times out or fails, we still keep the seed-only fallback
                // Do not throw.
                _lvarsLoadedOnce = false; // allow retry on next Reload/F5
            }
            finally
            {
                // Without this reset the wait cursor would stay on after a failed scan.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Builds fresh rows for a filter tag. "ALL" adds L:Vars, then SimVars, H:Events and B:Vars
        /// in that order. "INPUT" and "PMDG" only write a status message, and an unknown tag
        /// returns an empty list.
        /// </summary>
        private List<SimEventEntry> BuildEntriesForFilter(string filter)
        {
            var entries = new List<SimEventEntry>();

            // The tag comes from the type combo box. ReloadEventsAsync passes "ALL" when nothing
            // is selected.
            switch (filter)
            {
                case "ALL":
                    AddLVarsToList(entries);
                    AddSimVarsToList(entries);
                    AddHEventsToList(entries);
                    AddBEventsToList(entries);
                    break;
                case "LVAR":
                    AddLVarsToList(entries);
                    break;
                case "SIMVAR":
                    AddSimVarsToList(entries);
                    break;
                case "BEVENT":
                    AddBEventsToList(entries);
                    break;
                case "HEVENT":
                    AddHEventsToList(entries);
                    break;
                case "INPUT":
                    StatusText.Text = "Input Events not yet implemented";
                    break;
                case "PMDG":
                    StatusText.Text = "PMDG Events not yet implemented";
                    break;
            }

            return entries;
        }

        // Heuristic mapping: many aircraft name their L:Vars starting with a vendor ID (e.g., A32NX_...)
        private static string GuessVendor(string lvarTitleNoPrefix)
        {
            // Empty input falls back to the generic source.
            if (string.IsNullOrEmpty(lvarTitleNoPrefix)) return "Aircraft";

            // Take leading token before first underscore, e.g., "A32NX_..." -> "A32NX"
            var head = lvarTitleNoPrefix.Split('_')[0];
            // For example, "ABC_DEF" gives "ABC", "Abc_DEF" gives "Aircraft" because the head is
            // not upper case, "X_Y" gives "Aircraft" because the head is too short, "_ABC" gives
            // "Aircraft" because the head is empty, and "ABC" with no underscore gives "ABC". A
            // digit head such as "12" is accepted, since digits do not change under
            // ToUpperInvariant.
            if (string.IsNullOrEmpty(head)) return "Aircraft";

            // Only accept vendor-like tokens: uppercase letters/digits, length >= 2
            if (head.Length >= 2 && head == head.ToUpperInvariant() && head.All(ch => char.IsLetterOrDigit(ch)))
                return head;

            // Otherwise treat as generic aircraft var
            return "Aircraft";
        }

        /// <summary>
        /// Builds one row per scanned name. The rows start at 0 and are filled in by ticks and the
        /// background scan.
        /// </summary>
        private void AddLVarsToList(List<SimEventEntry> entries)
        {
            // Add all scanned L:Vars (no caching needed - we want fresh data)
            foreach (var lvarName in _scannedLVarNames)
            {
                // The prefix is stripped only to guess the vendor. The row's Name keeps the prefix
                // for later lookups.
                var displayName = lvarName.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? lvarName.Substring(2) : lvarName;
                var vendor = GuessVendor(displayName);
                // Assigning 0 to a new row changes nothing, so rows start with a count of 0 and no
                // flash.
                entries.Add(new SimEventEntry { Type = EventType.LVar, Name = lvarName, Vendor = vendor, CurrentValue = 0 });
                // Pre-populate cache with 0
                if (!_lvarValueCache.ContainsKey(lvarName))
                {
                    // Seeded only when absent, so a value cached before a reload is kept. A first
                    // non-zero read then counts as a change against 0.
                    _lvarValueCache[lvarName] = 0;
                }
            }
        }

        /// <summary>
        /// Starts a subscription for each catalog SimVar without awaiting it, and writes the
        /// "A:NAME, units" form that the other SimVar code later splits.
        /// </summary>
        private void AddSimVarsToList(List<SimEventEntry> entries)
        {
            // With no reader, no SimVar rows are listed at all.
            if (_simVarReader == null) return;

            // Add all catalog SimVars with value reading
            foreach (var simVar in SimVarCatalog.GetAll())
            {
                // Subscribe to this SimVar so we can read its value
                _ = _simVarReader.SubscribeAsync(simVar.Name, simVar.Units);

                // The name is split back at the first comma, so the comma written here must be the
                // first one in the string.
                entries.Add(new SimEventEntry
                {
                    Type = EventType.SimVar,
                    Name = $"A:{simVar.Name}, {simVar.Units}"
                });
            }
        }

        /// <summary>
        /// Subscribes again, this time awaited and one at a time, for every SimVar row in the
        /// current list. A failing entry is skipped without stopping the rest.
        /// </summary>
        private async Task EnsureSimVarSubscriptionsAsync()
        {
            if (_simVarReader == null) return;

            // Get all SimVar entries and subscribe to them
            var simVarEntries = _allEntries.Where(e => e.Type == EventType.SimVar).ToList();

            foreach (var entry in simVarEntries)
            {
                try
                {
                    // Split "A:NAME, Units" into parts
                    var parts = entry.Name.Split(new[] { ',' }, 2);
                    // Rows without a comma cannot be split into a name and units, so they are
                    // skipped.
                    if (parts.Length != 2) continue;

                    // Substring(2) relies on the "A:" prefix that AddSimVarsToList always writes.
                    var nameWithPrefix = parts[0].Substring(2).Trim(); // Remove "A:" prefix
                    var units = parts[1].Trim();

                    // Subscribe to this SimVar
                    await _simVarReader.SubscribeAsync(nameWithPrefix, units);
                }
                catch (Exception)
                {
                    // Ignore subscription errors
                }
            }
        }

        /// <summary>
        /// Reads the private static "_bridge" field of BridgeService by reflection, calls its
        /// GetRecentHEvents, and expects a dictionary of tracker objects that have Name and
        /// TriggerCount. If any step is missing, the method returns quietly with no H:Event rows,
        /// so only events already seen by the bridge appear.
        /// </summary>
        private void AddHEventsToList(List<SimEventEntry> entries)
        {
            try
            {
                // The lease is held until the method returns, which covers every reflective call
                // below.
                using var lease = BridgeService.AcquireLease();

                // Get H:Event data from BridgeService
                // Note: This uses reflection to access the internal _recentHEvents dictionary
                var bridgeType = typeof(BridgeService);
                var bridgeField = bridgeType.GetField("_bridge",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var bridge = bridgeField?.GetValue(null);

                // If the field is absent or still null, no H:Event rows are added.
                if (bridge == null) return;

                var getRecentHEventsMethod = bridge.GetType().GetMethod("GetRecentHEvents");
                if (getRecentHEventsMethod == null) return;

                var hEvents = getRecentHEventsMethod.Invoke(bridge, null) as System.Collections.IDictionary;
                if (hEvents == null) return;

                // Convert to our entry format
                foreach (System.Collections.DictionaryEntry kvp in hEvents)
                {
                    var tracker = kvp.Value;
                    // Null trackers are skipped. The other entries are still processed.
                    if (tracker == null) continue;

                    var trackerType = tracker.GetType();
                    var nameProperty = trackerType.GetProperty("Name");
                    var triggerCountProperty = trackerType.GetProperty("TriggerCount");

                    // Trackers without both properties are skipped rather than failing the whole
                    // list.
                    if (nameProperty == null || triggerCountProperty == null) continue;

                    var name = nameProperty.GetValue(tracker) as string ?? "";
                    // The unboxing cast needs an int. Any other type throws, and the catch then
                    // drops the remaining rows.
                    var triggerCount = (int)(triggerCountProperty.GetValue(tracker) ?? 0);

                    // Seeding ChangeCount with the trigger count shows past triggers at once and
                    // keeps these rows under the changed-only filter.
                    entries.Add(new SimEventEntry
                    {
                        Type = EventType.HEvent,
                        Name = $"H:{name}",
                        ChangeCount = triggerCount
                    });
                }
            }
            catch
            {
                // Ignore errors
            }
        }

        // Known B:Variables that exist in standard aircraft
        // These are the most common panel switches and indicators
        private void AddBEventsToList(List<SimEventEntry> entries)
        {
            // A fixed list of B:Var names. These rows are added whether or not the sim is
            // connected, and their values come later from UpdateBEventValue.
            var knownBEvents = new[]
            {
                // Electrical
                "ELECTRICAL MASTER BATTERY:1",
                "ELECTRICAL MASTER BATTERY:2",
                "AVIONICS MASTER SWITCH:1",
                "AVIONICS MASTER SWITCH:2",

                // Lights
                "NAV LIGHTS",
                "BEACON LIGHTS",
                "LANDING LIGHTS",
                "TAXI LIGHTS",
                "STROBE LIGHTS",
                "PANEL LIGHTS",

                // Systems
                "PITOT HEAT",
                "GEAR HANDLE POSITION",
                "PARKING BRAKE",

                // Autopilot
                "AUTOPILOT MASTER",
                "AUTOPILOT HEADING LOCK",
                "AUTOPILOT ALTITUDE LOCK",
                "AUTOPILOT NAV1 LOCK",
                "AUTOPILOT APPROACH ACTIVE",
                "AUTOPILOT BACKCOURSE HOLD"
            };

            // Each name gets the "B:" prefix, which UpdateBEventValue removes again before the
            // bridge call.
            foreach (var eventName in knownBEvents)
            {
                entries.Add(new SimEventEntry
                {
                    Type = EventType.BEvent,
                    Name = $"B:{eventName}"
                });
            }
        }

        // MARK: - UI Updates

        private void RebuildSourceFilter()
        {
            // Returns if the control does not exist yet.
            if (SourceFilter is null) return;

            // The previous choice is read by tag before the items are cleared, so it can be
            // restored afterwards.
            var prevTag = (SourceFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            SourceFilter.Items.Clear();

            // Add fixed options
            SourceFilter.Items.Add(new ComboBoxItem { Tag = "ANY", Content = "Source: Any" });
            // "ANY" and "AIRCRAFT" are fixed tags that FilterPredicate checks by value. Vendor
            // tags hold the vendor string itself.
            SourceFilter.Items.Add(new ComboBoxItem { Tag = "AIRCRAFT", Content = "Source: Aircraft only" });

            // Gather distinct vendors from current entries (skip "Aircraft" itself here)
            var vendors = _allEntries
                .Where(e => e.Type == EventType.LVar && e.Vendor != "Aircraft")
                .Select(e => e.Vendor)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase);

            foreach (var v in vendors)
            {
                // Vendor choices are built only from L:Var rows, because FilterPredicate applies
                // the source filter only to those rows.
                SourceFilter.Items.Add(new ComboBoxItem { Tag = v, Content = $"Source: {v}" });
            }

            // Restore previous selection if still available, otherwise pick "Any"
            var match = SourceFilter.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), prevTag, StringComparison.OrdinalIgnoreCase));
            // If the old vendor, say "XYZ", no longer appears after a reload, the selection falls
            // back to the first item, "ANY".
            SourceFilter.SelectedItem = match ?? SourceFilter.Items[0];
        }

        /// <summary>
        /// The counts come from the whole list, not the filtered view.
        /// </summary>
        private void UpdateStatusText(string filter)
        {
            var lvarCount = _allEntries.Count(e => e.Type == EventType.LVar);
            var simvarCount = _allEntries.Count(e => e.Type == EventType.SimVar);
            var hEventCount = _allEntries.Count(e => e.Type == EventType.HEvent);
            var bEventCount = _allEntries.Count(e => e.Type == EventType.BEvent);

            if (filter == "ALL")
            {
                StatusText.Text = $"Monitoring {_allEntries.Count} events: {lvarCount} L:Vars, {simvarCount} A:SimVars, {hEventCount} H:Events, {bEventCount} B:Vars";
            }
            else
            {
                StatusText.Text = $"Monitoring {_allEntries.Count} events";
            }
        }

        /// <summary>
        /// A tick runs in this order: check the connection, ask the reader for one SimVar batch,
        /// pick the rows, start the reads, wait with a bound, then schedule the flash clear.
        /// Because the handler is async void and yields at its awaits, the interlocked flag is what
        /// keeps two ticks from overlapping.
        /// </summary>
        private async void UpdateTimer_Tick(object? sender, EventArgs e)
        {
            // Guard against overlapping updates
            if (Interlocked.Exchange(ref _isUpdating, 1) == 1)
                return;

            try
            {
                // Don't update if not connected
                if (!_simConnect.IsConnected)
                {
                    // When the sim is disconnected, the tick does no work. The flag is still
                    // released in finally.
                    StatusText.Text = "Not connected to MSFS";
                    return;
                }

                // Request a fresh batch from SimVarReader once per tick
                if (_simVarReader != null)
                {
                    // Requested once per tick. UpdateSimVarValue then only reads the values the
                    // reader holds.
                    await _simVarReader.RequestUpdateAllAsync();
                }


                // Update watched items + a rotating slice of visible rows
                var visibleList = (_view as IEnumerable)?.Cast<SimEventEntry>().ToList() ?? new List<SimEventEntry>();
                // Watched rows are taken from the whole list, so they refresh even when the
                // current filters hide them.
                var watchedList = _allEntries.Where(i => i.IsWatched).ToList();
                // Take(50) picks the first 50 rows in the view's current order. Rows further down
                // refresh only when they are watched.
                var visibleSlice = visibleList.Take(50).ToList(); // limit work per tick

                // Distinct compares by reference, so a row that is both watched and visible is
                // updated once.
                var entriesToUpdate = watchedList.Concat(visibleSlice).Distinct().ToList();

                // Update values concurrently
                var lvarTasks = new List<Task>();
                var bEventTasks = new List<Task>();

                foreach (var entry in entriesToUpdate)
                {
                        // SimVar and H:Event updates run at once on this thread. L:Var and B:Var
                        // reads start here and run at the same time as each other. Rows of other
                        // types are not updated.
                        switch (entry.Type)
                        {
                            case EventType.LVar:
                                lvarTasks.Add(UpdateLVarValue(entry));
                                break;
                            case EventType.SimVar:
                                UpdateSimVarValue(entry);
                                break;
                            case EventType.HEvent:
                                UpdateHEventValue(entry);
                                break;
                            case EventType.BEvent:
                                bEventTasks.Add(UpdateBEventValue(entry));
                                break;
                }
                }

                // A lazy concatenation, enumerated once by Task.WhenAll.
                var allTasks = lvarTasks.Concat(bEventTasks);

                // Wait for tasks to complete (with max timeout)
                var timeoutTask = Task.Delay(_updateIntervalMs - 50);
                // At the default 500 ms this waits at most 450 ms, and at 100 ms only 50 ms. Reads
                // that are still running are not cancelled and may finish after the flag is
                // released.
                var completedTask = await Task.WhenAny(Task.WhenAll(allTasks), timeoutTask);

                // Clear change flags after a short delay (for visual flash effect)
                _ = timeoutTask;

                // After 100 ms the flags are cleared, giving the changed cells a short flash. Only
                // the rows picked this tick are cleared, and their counters are kept.
                _ = Task.Delay(100).ContinueWith(_ =>
                {
                    // ContinueWith runs on the thread pool, so the clearing is sent back to the
                    // dispatcher.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        foreach (var entry in entriesToUpdate)
                        {
                            entry.ClearChangeFlag();
                        }
                    }));
                });
            }
            catch (Exception ex)
            {
                // The message stays until something else writes to the status bar.
                StatusText.Text = $"Update error: {ex.Message}";
            }
            finally
            {
                // Released on every path, including the early return when disconnected, so later
                // ticks can run.
                Interlocked.Exchange(ref _isUpdating, 0);
            }
        }

        /// <summary>
        /// Reads one L:Var through a leased bridge and records the change both in the entry's own
        /// setter and against the shared cache. The cache is needed because rebuilt rows start at 0
        /// while the cache holds the last reading.
        /// </summary>
        private async Task UpdateLVarValue(SimEventEntry entry)
        {
            try
            {
                // Acquire a lease to keep the bridge connection alive
                using var lease = BridgeService.AcquireLease();

                // Fetch the current value
                var value = await lease.GetAsync(entry.Name, 200);

                // The setter runs its own comparison against the entry's previous value; the
                // cache check below only counts a change the setter did not already count.
                var countBefore = entry.ChangeCount;
                // For example, with a cached 0, a current value of 0 and a read of 5, the setter
                // raises the count to 1 and stores 0 as the previous value. The cache check then
                // sees 5 against 0 but does not count again, since the count has already moved.
                entry.CurrentValue = value;

                // Check if value changed against the cache
                if (_lvarValueCache.TryGetValue(entry.Name, out var cachedValue))
                {
                    // This branch catches a change against the cache that the setter may not see,
                    // for instance when another pass has already set CurrentValue.
                    if (Math.Abs(value - cachedValue) > 0.0001)
                    {
                        // The cached value becomes the previous value, so the grid shows the value
                        // from before the last reading.
                        entry.PreviousValue = cachedValue;
                        entry.HasChanged = true;
                        if (entry.ChangeCount == countBefore) entry.ChangeCount++;
                    }
                }
                else if (Math.Abs(value) > 0.0001)
                {
                    // Used for names with no cache entry. Any non-zero first reading counts as a
                    // change from 0.
                    entry.HasChanged = true;
                    if (entry.ChangeCount == countBefore) entry.ChangeCount++;
                }

                // The cache is updated after every successful read, changed or not.
                _lvarValueCache[entry.Name] = value;
            }
            catch (Exception)
            {
                // Ignore errors for individual values
            }
        }

        /// <summary>
        /// Walks the current L:Var rows in batches of 20 by index, so 45 rows become batches of 20,
        /// 20 and 5. Each batch is started on the dispatcher, and the method pauses 200 ms between
        /// batches. The rows are captured at the start, so a reload during the pass does not change
        /// which rows it updates, although the shared cache still receives the values.
        /// </summary>
        private async Task UpdateAllLVarsInBackground()
        {
            // This method scans ALL LVARs in the background to keep the cache warm

            if (!_simConnect.IsConnected)
                return;

            var allLVars = _allEntries.Where(e => e.Type == EventType.LVar).ToList();
            var lvarBatches = allLVars.Select((entry, index) => new { entry, index })
                .GroupBy(x => x.index / 20)
                .Select(g => g.Select(x => x.entry).ToList())
                .ToList();

            foreach (var batch in lvarBatches)
            {
                // InvokeAsync returns a task of a task. The outer await waits for the dispatcher
                // to start the batch, and the inner one waits for all reads in it.
                await await Dispatcher.InvokeAsync(() => Task.WhenAll(batch.Select(entry => UpdateLVarValue(entry))));
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// Reads only the value the reader already holds, never the sim. A name or unit the reader
        /// has no value for leaves the row as it is.
        /// </summary>
        private void UpdateSimVarValue(SimEventEntry entry)
        {
            if (_simVarReader == null) return;
            try
            {
                // Parse the SimVar name (e.g., "A:ELECTRICAL BATTERY VOLTAGE, volts" -> "ELECTRICAL BATTERY VOLTAGE, volts")
                var parts = entry.Name.Split(new[] { ',' }, 2);
                // Rows without a comma cannot be parsed, so they are left as they are.
                if (parts.Length != 2) return;

                // Relies on the "A:" prefix that AddSimVarsToList writes.
                var nameWithPrefix = parts[0].Substring(2).Trim(); // Remove "A:" prefix
                var units = parts[1].Trim();
                // Try to get the value from cache
                if (_simVarReader.TryGetValue(nameWithPrefix, units, out var value))
                {
                    // The setter decides whether this counts as a change, with its 0.0001
                    // threshold.
                    entry.CurrentValue = value;
                }
            }
            catch
            {
                // Ignore errors for individual values
            }
        }

        /// <summary>
        /// Refreshes an H:Event row from the bridge's tracker, reached by the same reflection as
        /// AddHEventsToList. The row takes the tracker's last value, and its counter is brought in
        /// line with the tracker's trigger total.
        /// </summary>
        private void UpdateHEventValue(SimEventEntry entry)
        {
            try
            {
                // Extract H: event name directly (e.g., "H:Generic_ELEC_Battery_Bus_1" -> "Generic_ELEC_Battery_Bus_1")
                var hEventName = entry.Name.Substring(2).Trim(); // Remove "H:" prefix

                // H:Events trigger pulses in MSFS
                // We track them by counting how often they're triggered
                using var lease = BridgeService.AcquireLease();

                // If the field, the method or the dictionary is missing, the row is left
                // unchanged.
                var bridgeType = typeof(BridgeService);
                var bridgeField = bridgeType.GetField("_bridge",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var bridge = bridgeField?.GetValue(null);

                if (bridge == null) return;

                var getRecentHEventsMethod = bridge.GetType().GetMethod("GetRecentHEvents");
                if (getRecentHEventsMethod == null) return;

                var hEvents = getRecentHEventsMethod.Invoke(bridge, null) as System.Collections.IDictionary;
                if (hEvents == null) return;

                // Direct lookup instead of iterating through all events
                // Normalize the name to uppercase for dictionary lookup (BridgeService uses uppercase keys)
                string upperName = hEventName.ToUpperInvariant();

                // For example, "H:Foo_Bar" is looked up as "FOO_BAR". Events the bridge has not
                // recorded leave the row as it is.
                if (hEvents.Contains(upperName))
                {
                    var tracker = hEvents[upperName];
                    var trackerType = tracker?.GetType();
                    var lastValueProperty = trackerType?.GetProperty("LastValue");
                    var triggerCountProperty = trackerType?.GetProperty("TriggerCount");

                    if (lastValueProperty != null && triggerCountProperty != null)
                    {
                        // The unboxing cast needs LastValue to be a double. Any other type throws,
                        // and the catch leaves the row unchanged.
                        entry.CurrentValue = (double)(lastValueProperty.GetValue(tracker) ?? 0);
                        var triggerCount = (int)(triggerCountProperty.GetValue(tracker) ?? 0);

                        // HasChanged is automatically set by CurrentValue setter
                        // Update click count if it increased
                        if (triggerCount != entry.ChangeCount)
                        {
                            // The tracker's total replaces whatever the setter counted. For
                            // example, with a count of 3 and a new value, the setter makes it 4;
                            // if the tracker reports 5, the row shows 5.
                            entry.ChangeCount = triggerCount;
                            // Flashes the row when the trigger count moved, even if the value
                            // itself did not.
                            entry.HasChanged = true;
                        }
                    }
                }
            }
            catch
            {
                // Ignore errors for individual values
            }
        }

        /// <summary>
        /// Calls the bridge's GetBVarAsync by reflection with the name and 500, and awaits the
        /// result when it is a Task&lt;double&gt;. Any other return type makes the cast null, and
        /// the row is left unchanged.
        /// </summary>
        private async Task UpdateBEventValue(SimEventEntry entry)
        {
            try
            {
                // Extract B:Variable name (remove "B:" prefix)
                var bVarName = entry.Name.Substring(2).Trim();

                // Use BridgeService to fetch the value
                using var lease = BridgeService.AcquireLease();

                // Get the bridge instance and call BVAR method
                var bridgeType = typeof(BridgeService);
                var bridgeField = bridgeType.GetField("_bridge",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                var bridge = bridgeField?.GetValue(null);

                if (bridge == null) return;
                var bvarMethod = bridge.GetType().GetMethod("GetBVarAsync");
                if (bvarMethod == null) return;

                // The arguments must match the target parameters exactly, or Invoke throws and the
                // catch leaves the row unchanged.
                var task = bvarMethod.Invoke(bridge, new object[] { bVarName, 500 }) as Task<double>;
                if (task != null)
                {
                    var value = await task;

                    // Check if value changed
                    if (Math.Abs(entry.CurrentValue - value) > 0.001)
                    {
                        entry.HasChanged = true;
                    }

                    // The setter stores the previous value and raises the count when the reading
                    // differs by more than 0.0001.
                    entry.CurrentValue = value;
                }
            }
            catch
            {
                // Ignore errors for individual values
            }
        }

        /// <summary>
        /// Builds the header from the selected item's Content. Every label other than "All Events"
        /// is shown after the "Sim Monitor - " prefix.
        /// </summary>
        private void UpdateWindowTitle()
        {
            var filterText = (EventTypeFilter.SelectedItem as ComboBoxItem)?.Content?.ToString();
            HeaderText.Text = filterText == "All Events"
                ? "Sim Monitor - All Events"
                : $"Sim Monitor - {filterText}";
        }

        /// <summary>
        /// A row is shown only if it passes every check in order: the source filter (for L:Vars
        /// only), the text search, changed-only and watched-only.
        /// </summary>
        private bool FilterPredicate(object obj)
        {
            if (obj is not SimEventEntry entry) return false;

            // Source filter for LVARs
            if (entry.Type == EventType.LVar && SourceFilter is not null)
            {
                // With no source selected, every vendor passes.
                var src = (SourceFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ANY";
                // "AIRCRAFT" keeps only L:Vars whose vendor is the generic "Aircraft".
                if (src == "AIRCRAFT" && !string.Equals(entry.Vendor, "Aircraft", StringComparison.OrdinalIgnoreCase))
                    return false;
                // Any other tag is a vendor name and must match the row's vendor, ignoring case.
                if (src != "ANY" && src != "AIRCRAFT" && !string.Equals(entry.Vendor, src, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // Text filter (wildcard support)
            var searchText = (SearchBox?.Text ?? "").Trim() ?? "";
            // An empty or whitespace-only search matches every row.
            if (!string.IsNullOrEmpty(searchText))
            {
                // Support wildcard: Convert "L:*_FCU_*" to regex pattern
                var pattern = searchText;
                // For example, "A:*LIGHT*" becomes "^A:.*LIGHT.*$". Other characters are escaped,
                // so a "." in the search matches only a literal dot.
                if (pattern.Contains('*'))
                {
                    // Convert wildcard to regex: * -> .*
                    pattern = Regex.Escape(pattern).Replace("\\*", ".*");
                    pattern = "^" + pattern + "$";
                    // The match is anchored against the full Name, including its prefix and, for
                    // SimVars, the ", units" part, so a pattern must cover those parts too.
                    if (!Regex.IsMatch(entry.Name, pattern, RegexOptions.IgnoreCase))
                        return false;
                }
                else
                {
                    // Simple substring search
                    if (entry.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) < 0)
                        return false;
                }
            }

            // Changed only filter
            if (ShowOnlyChangedCheck?.IsChecked == true && entry.ChangeCount == 0)
                return false;

            // Watched only filter
            if (ShowOnlyWatchedCheck?.IsChecked == true && !entry.IsWatched)
                return false;

            // The row passed every active filter.
            return true;
        }

        // MARK: - Event Handlers

        private async void EventTypeFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML sets the initial selection, before Loaded.
            // Skipping it here leaves the first load to the Loaded handler.
            if (!IsLoaded) return;
            StatusText.Text = "Loading...";
            await ReloadEventsAsync();   // heavy work moves off UI start-up
            // The header is rebuilt after the reload so it names the new filter.
            UpdateWindowTitle();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh runs the predicate over every row on each keystroke.
            _view?.Refresh();
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // Shared by the changed-only and watched-only checkboxes.
            _view?.Refresh();
        }

        private void SourceFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-applies the predicate so the new vendor choice takes effect.
            _view?.Refresh();
        }

        private void UpdateRateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns if the control does not exist yet.
            if (UpdateRateCombo is null) return;
            var selected = UpdateRateCombo.SelectedIndex;
            // For example, index 3 gives 1000 ms, while index -1 (no selection) or any unknown
            // index gives 250 ms. The tick's wait cap follows the new value, so at 100 ms it
            // becomes 50 ms.
            _updateIntervalMs = selected switch
            {
                0 => 100,
                1 => 250,
                2 => 500,
                3 => 1000,
                _ => 250
            };
            // This handler can run during InitializeComponent, before the constructor assigns the
            // timer, so the null check is needed even though the field is readonly.
            if (_updateTimer is not null)
            {
                // Stopping and starting applies the new interval from now on.
                _updateTimer.Stop();
                _updateTimer.Interval = TimeSpan.FromMilliseconds(_updateIntervalMs);
                _updateTimer.Start();
            }
        }

        private void WatchCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Watch state is handled by binding, no additional action needed
        }

        private void WatchSelected_Click(object sender, RoutedEventArgs e)
        {
            // Only rows selected in the grid are marked as watched.
            foreach (var item in EventGrid.SelectedItems.OfType<SimEventEntry>())
            {
                item.IsWatched = true;
            }
        }

        private void UnwatchAll_Click(object sender, RoutedEventArgs e)
        {
            // Clears the flag on every row, including rows the current filters hide.
            foreach (var item in _allEntries)
            {
                item.IsWatched = false;
            }
        }

        private void ResetChanges_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _allEntries)
            {
                // The view is not refreshed here, so the changed-only filter hides these rows only
                // on its next Refresh.
                item.ChangeCount = 0;
                item.HasChanged = false;
            }
            StatusText.Text = "Change counters reset";
        }

        private void CopyName_Click(object sender, RoutedEventArgs e)
        {
            // The name comes from the button's Tag. Other senders or tag types are ignored.
            if (sender is Button btn && btn.Tag is string name)
            {
                try
                {
                    // Clipboard.SetText can throw when another process holds the clipboard. The
                    // error is shown in the status bar instead.
                    System.Windows.Clipboard.SetText(name);
                    StatusText.Text = $"Copied: {name}";
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Copy failed: {ex.Message}";
                }
            }
        }

        // Add "Use in Binding" that sets a selected event name for the caller
        public string? SelectedEventName { get; private set; }

        private void UseInBinding_Click(object sender, RoutedEventArgs e)
        {
            // Normalizes the clicked row's name, stores it and ends the dialog. For example, the
            // L:Var "L:FOO" is kept as it is, while "FOO" becomes "LVAR:L:FOO". SimVar names keep
            // their ", units" part.
            if (sender is Button btn && btn.DataContext is SimEventEntry entry)
            {
                // Normalize to how bindings are typically stored
                var normalized = entry.Type switch
                {
                    EventType.LVar => entry.Name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? entry.Name : $"LVAR:{(entry.Name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? entry.Name : "L:" + entry.Name)}",
                    EventType.SimVar => entry.Name.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? entry.Name  : "A:" + entry.Name,
                    EventType.BEvent => entry.Name.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? entry.Name  : "B:" + entry.Name,
                    EventType.HEvent => entry.Name.StartsWith("H:", StringComparison.OrdinalIgnoreCase) ? entry.Name  : "H:" + entry.Name,
                    EventType.PMDG => entry.Name.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase) ? entry.Name : "PMDG:" + entry.Name,
                    _ => entry.Name
                };

                // The caller reads this property after the dialog closes.
                SelectedEventName = normalized;
                // WPF only lets DialogResult be set on a window opened with ShowDialog, and
                // setting it closes that window.
                DialogResult = true; // Close the dialog when 'Use in Binding' is clicked
            }
        }

        private void ExportCSV_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The default file name is stamped with the current local time.
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                    DefaultExt = ".csv",
                    FileName = $"SimEvents_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
                };

                if (saveDialog.ShowDialog() == true)
                {
                    var sb = new System.Text.StringBuilder();
                    // Header row, in the same order as the values written below.
                    sb.AppendLine("Type,Name,CurrentValue,PreviousValue,ChangeCount,IsWatched");

                    // Exports every row in the list, not only the rows the filters show.
                    foreach (var entry in _allEntries)
                    {
                        // Doubles and bools are formatted with the invariant culture; only Name is
                        // quoted.
                        sb.AppendLine(FormattableString.Invariant($"{entry.TypeBadge},\"{entry.Name}\",{entry.CurrentValue},{entry.PreviousValue},{entry.ChangeCount},{entry.IsWatched}"));
                    }

                    // Overwrites any existing file at the chosen path.
                    System.IO.File.WriteAllText(saveDialog.FileName, sb.ToString());
                    StatusText.Text = $"Exported to {System.IO.Path.GetFileName(saveDialog.FileName)}";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Export failed: {ex.Message}";
                // The failure is reported both in the status bar and in a message box.
                MessageBox.Show($"Failed to export CSV: {ex.Message}", "Export Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises the Closing handler, which stops the timer.
            Close();
        }

        private async System.Threading.Tasks.Task ReloadAsync()
        {
            await ReloadEventsAsync();
        }

        /// <summary>
        /// Handles window-wide shortcuts: Ctrl+F focuses the search box, F5 reloads and Escape
        /// closes.
        /// </summary>
        private void OnWindowKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl+F -> focus search
            if ((System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) &&
                e.Key == System.Windows.Input.Key.F)
            {
                // SelectAll lets a new search replace the old text at once.
                SearchBox?.Focus();
                SearchBox?.SelectAll();
                e.Handled = true;
            }
            // F5 -> reload
            else if (e.Key == System.Windows.Input.Key.F5)
            {
                // Queues the reload on the dispatcher. A new L:Var scan happens only if every
                // earlier attempt failed.
                _ = Dispatcher.InvokeAsync(async () => await ReloadEventsAsync());
                e.Handled = true;
            }
            // Escape -> close
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Closing raises the Closing handler, which stops the timer.
                Close();
                e.Handled = true;
            }
        }
    }
}
