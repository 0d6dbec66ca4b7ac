using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SimMonitor.Dialogs;
using SimMonitor.Models;
using SimMonitor.Services;

namespace SimMonitor;

public partial class MainWindow : Window
{
    private SimConnectManager _simConnect = null!;
    private LVarBridge _lvarBridge = null!;
    private ObservableCollection<SimVariable> _variables = null!;
    private ICollectionView _variablesView = null!;
    private DispatcherTimer _pollTimer = null!;
    private int _batchSize = 200;
    private int _currentBatchIndex;
    private int _totalPolledThisCycle;
    private int _lvarBatchIndex;
    private bool _isPollingLVars;
    private int _bvarBatchIndex;
    private bool _isPollingBVars;
    private int _inputEventBatchIndex;
    private double? _valueFilterTarget;
    private double _valueFilterRange = 10;

    // Initial scan tracking
    private bool _initialScanComplete;
    private int _initialScanTotal;
    private int _initialScanProgress;
    private bool _simVarScanComplete;
    private bool _lvarScanComplete;
    private bool _bvarScanComplete;

    public MainWindow()
    {
        InitializeComponent();
        StateChanged += MainWindow_StateChanged;

        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;

        // Initialize collections
        _variables = new ObservableCollection<SimVariable>();
        _variablesView = CollectionViewSource.GetDefaultView(_variables);
        _variablesView.Filter = VariableFilter;
        VariablesGrid.ItemsSource = _variablesView;

        // Initialize SimConnect
        _simConnect = new SimConnectManager();
        _simConnect.Connected += OnSimConnectConnected;
        _simConnect.Disconnected += OnSimConnectDisconnected;
        _simConnect.Error += OnSimConnectError;

        _lvarBridge = new LVarBridge();
        _lvarBridge.Connected += () => { /* LVar WASM bridge connected */ };
        _lvarBridge.Disconnected += () => { /* LVar WASM bridge disconnected */ };
        _lvarBridge.Error += (msg) => { /* WASM bridge errors suppressed - fallback to SimVar polling */ };

        // Polling timer
        _pollTimer = new DispatcherTimer();
        _pollTimer.Tick += PollTimer_Tick;
        UpdatePollInterval();

        // Keyboard shortcut: Ctrl+F to focus search
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Find, (s, e) => { SearchBox.Focus(); }));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, (s, e) => { Close(); }));
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The SimConnect manager is given the window here rather than in the constructor, because
        // WPF creates the window handle only once the window is shown.
        _simConnect.SetWindowHandle(this);
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // The timer is stopped before the connection is disposed so no tick runs against a
        // disposed connection.
        _pollTimer.Stop();
        _simConnect.Dispose();
        _lvarBridge.Dispose();
    }

    private bool VariableFilter(object item)
    {
        if (item is not SimVariable v) return false;

        // Type filter. The dropdown items map by index to the variable types.
        if (TypeFilterCombo.SelectedIndex > 0)
        {
            // The cast gives the switch a nullable type so its fallback arm can yield null. Index
            // 0 (All Types) never gets here.
            var sel = (VariableType?)(TypeFilterCombo.SelectedIndex switch
            {
                1 => VariableType.SimVar,
                2 => VariableType.LVar,
                3 => VariableType.BEvent,
                4 => VariableType.HEvent,
                _ => null
            });
            if (sel.HasValue && v.Type != sel.Value) return false;
        }

        // Source filter. The dropdown is populated from the Vendor values the variables carry,
        // so "Any" means no filtering. It is rebuilt in RefreshSourceFilterChoices.
        if (SourceFilterCombo != null && SourceFilterCombo.Visibility == Visibility.Visible)
        {
            // No selection or no tag is treated as Any.
            string sel = (SourceFilterCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ANY";
            // "Aircraft only" keeps rows with no vendor as well as rows labelled "Aircraft",
            // matched case-insensitively.
            if (sel == "AIRCRAFT")
            {
                // Only variables without a named vendor, or attributed to the aircraft itself.
                if (string.IsNullOrEmpty(v.Vendor) || string.Equals(v.Vendor, "Aircraft", StringComparison.OrdinalIgnoreCase)) { }
                else return false;
            }
            else if (sel != "ANY" && !string.Equals(v.Vendor, sel, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Changed only filter
        if (ShowChangedOnly.IsChecked == true && v.ChangeCount == 0) return false;

        // Watched only filter
        if (ShowWatchedOnly.IsChecked == true && !v.IsWatched) return false;

        // Name filter with wildcard, trimmed so a trailing space does not break matching
        string filter = SearchBox.Text?.Trim() ?? "";
        if (!string.IsNullOrEmpty(filter))
        {
            string name = v.Name;
            // Each piece between asterisks must occur somewhere in the name, in any order.
            // "AUTO*ALT" matches "ALT AUTO" as well. A filter of only asterisks has no pieces and
            // passes every row.
            if (filter.Contains('*'))
            {
                string[] parts = filter.Split('*', StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    if (name.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0)
                        return false;
                }
            }
            else if (name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
        }

        // Value filter
        if (_valueFilterTarget.HasValue)
        {
            // Inclusive window. Target 50 with range 10 keeps values from 40 to 60.
            double min = _valueFilterTarget.Value - _valueFilterRange;
            double max = _valueFilterTarget.Value + _valueFilterRange;
            if (v.Value < min || v.Value > max) return false;
        }

        return true;
    }

    // Guesses the vendor of an L:Var from well-known name patterns, then from an all-caps
    // prefix before the first underscore. Anything else is attributed to the aircraft.
    private static string GuessLVarVendor(string? lvarName)
    {
        if (string.IsNullOrWhiteSpace(lvarName)) return "Aircraft";

        // Names may arrive with or without the "L:" prefix; strip it before matching.
        string name = lvarName.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
            ? lvarName.Substring(2)
            : lvarName;
        if (name.Length == 0) return "Aircraft";

        string upper = name.ToUpperInvariant();
        if (IsWorkingTitleAvionicsPrefix(upper)) return "Working Title";

        // Known vendor patterns, checked one by one.
        if (upper.StartsWith("WT_") || upper.Contains("WORKINGTITLE")) return "Working Title";
        if (upper.Contains("A32NX") || upper.Contains("FBW")) return "FlyByWire";
        if (upper.Contains("PMDG") || upper.StartsWith("NGX_")) return "PMDG";
        if (upper.Contains("BKSQ") || upper.StartsWith("BKS_")) return "Black Square";
        if (upper.Contains("INIBUILDS") || upper.StartsWith("INI_")) return "iniBuilds";
        if (upper.Contains("FENIX")) return "Fenix";
        if (upper.Contains("LEONARDO")) return "Leonardo";
        if (upper.Contains("JUSTFLIGHT")) return "Just Flight";
        if (upper.Contains("ASOBO")) return "Asobo";

        // Otherwise use an all-caps, alphanumeric prefix of at least two characters.
        string prefix = name.Split('_')[0];
        // Tested on the original-case name, so a prefix with any lower-case letter is rejected.
        // Fewer than two characters is also rejected.
        if (prefix.Length >= 2 && string.Equals(prefix, prefix.ToUpperInvariant(), StringComparison.Ordinal)
            && prefix.All(char.IsLetterOrDigit)) return prefix;

        return "Aircraft";
    }

    // A Working Title avionics prefix is "AS", one or more digits, then an underscore.
    private static bool IsWorkingTitleAvionicsPrefix(string upper)
    {
        // The shortest match is "AS", one digit and "_", which is 4 characters. "AS1000_X"
        // matches, "AS_X" has no digit and "AS1000" has no underscore.
        if (upper.Length < 4) return false;
        if (upper[0] != 'A' || upper[1] != 'S') return false;
        int i = 2;
        while (i < upper.Length && char.IsDigit(upper[i])) i++;
        // i > 2 requires at least one digit; i < Length guards the underscore check.
        return i > 2 && i < upper.Length && upper[i] == '_';
    }

    // The Source dropdown is only offered for L:Vars, B:Vars and H:Events; SimVars carry no source.
    private VariableType? SourceFilterAppliesTo()
    {
        return TypeFilterCombo?.SelectedIndex switch
        {
            2 => VariableType.LVar,
            3 => VariableType.BEvent,
            4 => VariableType.HEvent,
            _ => null
        };
    }

    // Rebuilds the Source dropdown from the Vendors the current variables really carry.
    private void RebuildSourceFilterChoices()
    {
        // Filter handlers can be raised while InitializeComponent is still building the controls,
        // before the constructor has created the collection.
        if (SourceFilterCombo == null || _variables == null) return;

        var applies = SourceFilterAppliesTo();
        if (applies == null)
        {
            // Reset to Any before hiding so the hidden dropdown cannot keep filtering rows.
            SourceFilterCombo.Items.Clear();
            SourceFilterCombo.Items.Add(new ComboBoxItem { Tag = "ANY", Content = "Source: Any" });
            SourceFilterCombo.SelectedIndex = 0;
            SourceFilterCombo.Visibility = Visibility.Collapsed;
            return;
        }

        // The previous pick is kept by tag if that vendor still exists for the new type; otherwise
        // the selection falls back to Any.
        string? prev = (SourceFilterCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        SourceFilterCombo.Items.Clear();
        SourceFilterCombo.Items.Add(new ComboBoxItem { Tag = "ANY", Content = "Source: Any" });
        SourceFilterCombo.Items.Add(new ComboBoxItem { Tag = "AIRCRAFT", Content = "Source: Aircraft only" });

        var vendors = _variables
            .Where(v => v.Type == applies.Value)
            .Select(v => v.Vendor)
            .Where(s => !string.IsNullOrWhiteSpace(s) && !string.Equals(s, "Aircraft", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase);

        foreach (string v in vendors)
        {
            SourceFilterCombo.Items.Add(new ComboBoxItem { Tag = v, Content = "Source: " + v });
        }

        var match = SourceFilterCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), prev, StringComparison.OrdinalIgnoreCase));
        SourceFilterCombo.SelectedItem = match ?? SourceFilterCombo.Items[0];
        SourceFilterCombo.Visibility = Visibility.Visible;
    }

    // Clearing and refilling the Source dropdown fires SelectionChanged, and each Filter_Changed
    // refreshes the whole view. This guard makes Filter_Changed skip those intermediate events.
    private bool _rebuildingSourceFilter;

    private void RefreshSourceFilterChoices()
    {
        _rebuildingSourceFilter = true;
        // finally clears the flag even if the rebuild throws, so Filter_Changed is never left
        // switched off.
        try { RebuildSourceFilterChoices(); }
        finally { _rebuildingSourceFilter = false; }
    }

    private void TypeFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Rebuild for the new type first, so a source left over from another type does not
        // leave the view empty.
        RefreshSourceFilterChoices();
        // Runs after the flag is cleared, so this call does refresh the view.
        Filter_Changed(sender, e);
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (_rebuildingSourceFilter) return;       // the rebuild's own clears, not a user pick
        if (_variablesView == null) return;
        // Reset batch indices when filter changes to avoid index out of bounds
        _currentBatchIndex = 0;
        _lvarBatchIndex = 0;
        _bvarBatchIndex = 0;
        _variablesView.Refresh();
        UpdateFilteredCount();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_variablesView == null) return;
        _variablesView.Refresh();
        UpdateFilteredCount();
    }

    private void ValueFilter_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ValueFilterDialog(_valueFilterTarget, _valueFilterRange);
        dialog.Owner = this;
        if (dialog.ShowDialog() == true)
        {
            if (dialog.FilterCleared)
            {
                _valueFilterTarget = null;
                ValueFilterButton.Content = "🔢 Value Filter";
            }
            else
            {
                _valueFilterTarget = dialog.TargetValue;
                // The range is kept when the filter is cleared, so the dialog reopens with the
                // last range. The label rounds the target: 12.345 with range 5 shows "12.3 ±5".
                _valueFilterRange = dialog.Range;
                ValueFilterButton.Content = $"🔢 {_valueFilterTarget:F1} ±{_valueFilterRange}";
            }
            _variablesView?.Refresh();
            UpdateFilteredCount();
        }
    }

    private void StartInitialScan()
    {
        _initialScanComplete = false;
        _simVarScanComplete = false;
        _lvarScanComplete = false;
        _bvarScanComplete = false;
        _initialScanProgress = 0;
        // H:Events are left out because the poll loop never reads them, so they could never finish
        // a pass.
        _initialScanTotal = _variables.Count(v => v.Type == VariableType.LVar) +
                            _variables.Count(v => v.Type == VariableType.BEvent) +
                            _variables.Count(v => v.Type == VariableType.SimVar);

        // With nothing to scan the panel stays hidden.
        if (_initialScanTotal > 0)
        {
            ScanProgressPanel.Visibility = Visibility.Visible;
            UpdateScanProgress(0, _initialScanTotal, "variables");
        }
    }

    /// <summary>
    /// Every type reports into the same text and bar, so the last caller wins. Returns early once
    /// the scan is complete so late async slices do not redraw a hidden panel.
    /// </summary>
    private void UpdateScanProgress(int current, int total, string type)
    {
        if (_initialScanComplete) return;

        // Integer percent: 150 of 400 gives 37.
        int percent = total > 0 ? (current * 100 / total) : 0;
        ScanProgressText.Text = $"Initial scan: {percent}% ({current:N0} / {total:N0} {type})";

        // Progress bar spans the panel width minus its padding
        double maxWidth = ScanProgressPanel.ActualWidth > 24 ? ScanProgressPanel.ActualWidth - 24 : 0;
        double barWidth = maxWidth * percent / 100;
        ScanProgressBar.Width = Math.Max(0, barWidth);
    }

    /// <summary>
    /// For SimVars a batch index of 0 is taken to mean a full pass just ended; the L:Var and B:Var
    /// readers mark their own pass before calling. A type with no rows counts as done, and the panel is
    /// hidden once every type that has rows has finished a pass.
    /// </summary>
    private void CheckScanComplete()
    {
        // Check if each type has finished its initial scan
        bool hasSimVars = _variables.Any(v => v.Type == VariableType.SimVar);
        bool hasLVars = _variables.Any(v => v.Type == VariableType.LVar);
        bool hasBEvents = _variables.Any(v => v.Type == VariableType.BEvent);

        // Mark SimVar scan complete when we've polled all SimVars once
        if (_currentBatchIndex == 0 && hasSimVars)
            _simVarScanComplete = true;

        // L:Var and B:Var passes are marked by their own readers when their index wraps, since an
        // index of 0 here can also mean the first slice has not finished yet.

        // Check if all actual scans are complete
        bool allComplete = true;

        // Only require scans that have variables to scan
        if (hasSimVars && !_simVarScanComplete) allComplete = false;
        if (hasLVars && !_lvarScanComplete) allComplete = false;
        if (hasBEvents && !_bvarScanComplete) allComplete = false;

        if (allComplete)
        {
            _initialScanComplete = true;
            ScanProgressPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateFilteredCount()
    {
        if (_variables == null || _variablesView == null || FilteredCountText == null) return;

        int total = _variables.Count;
        int filtered = _variablesView is CollectionView cv ? cv.Count : _variablesView.Cast<SimVariable>().Count();

        if (filtered < total)
        {
            FilteredCountText.Text = $"Showing {filtered} of {total} variables";
        }
        else
        {
            FilteredCountText.Text = "";
        }
    }

    #region SimConnect Events

    private void OnSimConnectConnected()
    {
        Dispatcher.Invoke(() =>
        {
            StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0, 192, 64));
            StatusText.Text = "Connected";
            ConnectButton.Content = "Disconnect";

            // Register all SimVars that aren't yet registered
            foreach (var v in _variables.Where(v => v.Type == VariableType.SimVar && !v.IsRegistered))
            {
                // Picks up SimVars added while disconnected, which were left unregistered.
                _simConnect.RegisterSimVar(v);
            }

            // Reset batch index and start polling
            _currentBatchIndex = 0;
            _pollTimer.Start();
        });
    }

    private void OnSimConnectDisconnected()
    {
        // Runs before the UI update, and any failure is swallowed so the status and timer still
        // change.
        try { _lvarBridge.Reset(); }
        catch (Exception) { /* Bridge reset failures do not block the disconnect */ }

        Dispatcher.Invoke(() =>
        {
            StatusIndicator.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(102, 102, 102));
            StatusText.Text = "Disconnected";
            ConnectButton.Content = "Connect";
            PollingText.Text = "";
            _pollTimer.Stop();
        });
    }

    private void OnSimConnectError(string message)
    {
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = "Error: " + message;
        });
    }

    #endregion

    #region Polling

    private void UpdatePollInterval()
    {
        // The rate dropdown can fire during InitializeComponent, before the timer exists; the
        // constructor calls this again afterwards. The default of 250 ms matches the dropdown's
        // initial selection.
        if (_pollTimer == null || UpdateRateCombo == null) return;
        int intervalMs = UpdateRateCombo.SelectedIndex switch
        {
            0 => 100,   // Very Fast
            1 => 250,   // Fast
            2 => 500,   // Normal
            3 => 1000,  // Slow
            _ => 250    // Default to Fast
        };
        _pollTimer.Interval = TimeSpan.FromMilliseconds(intervalMs);
    }

    private void UpdateRateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePollInterval();
    }

    private int GetBatchSize()
    {
        // 200 matches the dropdown's initial selection and the field's starting value.
        if (BatchSizeCombo == null) return 200; // Default

        return BatchSizeCombo.SelectedIndex switch
        {
            0 => 100,   // Normal
            1 => 200,   // Fast
            2 => 300,   // Very Fast
            3 => 500,   // Turbo
            _ => 200    // Default to Fast
        };
    }

    private async void PollTimer_Tick(object? sender, EventArgs e)
    {
        // No requests are made while disconnected; the timer is also stopped on disconnect.
        if (!_simConnect.IsConnected) return;

        // Determine if we're in watch-only mode
        bool watchOnly = ShowWatchedOnly.IsChecked == true;

        // Poll SimVars via SimConnect
        var simVars = watchOnly
            ? _variables.Where(v => v.Type == VariableType.SimVar && v.IsRegistered && v.IsWatched).ToList()
            : _variables.Where(v => v.Type == VariableType.SimVar && v.IsRegistered).ToList();

        if (simVars.Count > 0)
        {
            // Read on every tick, so a change in the batch dropdown takes effect on the next tick
            // without its own handler.
            _batchSize = GetBatchSize();
            // The list is rebuilt every tick and can shrink (rows removed, Watched Only switched
            // on), so an index past its end restarts at 0.
            if (_currentBatchIndex >= simVars.Count)
                _currentBatchIndex = 0;

            // Round robin over the list. With 450 SimVars and a batch of 200, ticks request 0-199,
            // 200-399, then 400-449, and the index wraps. At 250 ms a full pass takes 750 ms.
            int batchEnd = Math.Min(_currentBatchIndex + _batchSize, simVars.Count);
            for (int i = _currentBatchIndex; i < batchEnd; i++)
            {
                _simConnect.RequestSimVarUpdate(simVars[i]);
            }

            _currentBatchIndex = batchEnd;

            // Track if we've completed one full cycle of SimVars for initial scan
            if (_currentBatchIndex >= simVars.Count)
            {
                _currentBatchIndex = 0;  // Reset for next cycle
                if (!_initialScanComplete && simVars.Count > 0)
                {
                    CheckScanComplete();
                }
            }

            // Update initial scan progress for SimVars
            if (!_initialScanComplete && simVars.Count > 0)
            {
                UpdateScanProgress(_currentBatchIndex, simVars.Count, "SimVars");
            }
        }
        else
        {
            _currentBatchIndex = 0;
        }

        // Poll LVars via WASM bridge
        if (!_isPollingLVars)
        {
            var lvars = watchOnly
                ? _variables.Where(v => v.Type == VariableType.LVar && v.IsWatched).ToList()
                : _variables.Where(v => v.Type == VariableType.LVar).ToList();
            if (lvars.Count > 0)
            {
                if (_lvarBatchIndex >= lvars.Count)
                    _lvarBatchIndex = 0;
                // The flag is set before the task starts and cleared only in its finally, so later
                // ticks skip L:Vars until this slice is done instead of starting overlapping
                // slices against the same index.
                _isPollingLVars = true; _ = PollLVarBatchAsync(lvars);
            }
            else
            {
                // Nothing of this type is polled (e.g. none watched), so it has no pass to finish.
                _lvarBatchIndex = 0;
                _lvarScanComplete = true;
            }
        }

        // Poll B:Vars
        var bvars = (watchOnly
            ? _variables.Where(v => v.Type == VariableType.BEvent && v.IsWatched)
            : _variables.Where(v => v.Type == VariableType.BEvent)).ToList();

        // Split by transport: names SimConnect knows as input events are read through SimConnect,
        // everything else through the WASM bridge.
        var simConnectPolled = new List<SimVariable>();
        var wasmPolled = new List<SimVariable>();
        // A name goes to exactly one transport each tick, never both.
        foreach (var v in bvars)
        {
            if (_simConnect.HasInputEvent(v.Name)) simConnectPolled.Add(v);
            else wasmPolled.Add(v);
        }

        // Make sure the input event list has been enumerated before B:Vars are classified.
        if (bvars.Count > 0)
        {
            _simConnect.EnsureInputEventsEnumerated(wasmPolled.Count > 0);
        }

        if (simConnectPolled.Count > 0)
        {
            if (_inputEventBatchIndex >= simConnectPolled.Count) _inputEventBatchIndex = 0;
            int end = Math.Min(_inputEventBatchIndex + GetBatchSize(), simConnectPolled.Count);
            for (int i = _inputEventBatchIndex; i < end; i++)
            {
                _simConnect.RequestInputEvent(simConnectPolled[i]);
            }
            // Wraps to 0 once the last input event has been requested, so the next tick starts a
            // new pass.
            _inputEventBatchIndex = end >= simConnectPolled.Count ? 0 : end;
            // With no bridge-read B:Vars there is no bridge slice to report a finished pass, so
            // finishing a SimConnect pass is the point where the scan state is checked.
            if (_inputEventBatchIndex == 0 && !_initialScanComplete && wasmPolled.Count == 0) { _bvarScanComplete = true; CheckScanComplete(); }
        }
        else
        {
            _inputEventBatchIndex = 0;
        }

        if (!_isPollingBVars)
        {
            if (wasmPolled.Count > 0)
            {
                if (_bvarBatchIndex >= wasmPolled.Count)
                    _bvarBatchIndex = 0;
                // The flag is set before the task starts, so a slow B:Var slice is never
                // overlapped by the next tick.
                _isPollingBVars = true; _ = PollBVarBatchAsync(wasmPolled);
            }
            else
            {
                _bvarBatchIndex = 0;
                if (simConnectPolled.Count == 0) _bvarScanComplete = true;
            }
        }

        // Update polling status. Count the set that is actually polled in watch-only mode.
        int sim = simVars.Count;
        // These totals count every L:Var and B:Var in the polled set, not just the slice read on
        // this tick.
        int local = watchOnly ? _variables.Count(v => v.Type == VariableType.LVar && v.IsWatched) : _variables.Count(v => v.Type == VariableType.LVar);
        int bEvent = watchOnly ? _variables.Count(v => v.Type == VariableType.BEvent && v.IsWatched) : _variables.Count(v => v.Type == VariableType.BEvent);
        int total = sim + local + bEvent;
        if (watchOnly)
        {
            PollingText.Text = $"Watching: {total} vars";
        }
        else if (total > 0)
        {
            var parts = new List<string>();
            if (sim > 0) parts.Add($"{sim} SimVars");
            if (local > 0) parts.Add($"{local} L:Vars");
            if (bEvent > 0) parts.Add($"{bEvent} B:Vars");
            PollingText.Text = "Polling: " + string.Join(", ", parts);
        }
        else
        {
            PollingText.Text = "No variables loaded";
        }

        // Refresh filters if we have a value filter set
        if (ShowChangedOnly.IsChecked == true || _valueFilterTarget.HasValue)
        {
            _variablesView?.Refresh();
            UpdateFilteredCount();
        }
    }

    /// <summary>
    /// Reads one slice of the L:Var list per call and moves the shared index forward, so successive
    /// calls walk the whole list over several ticks. The slice is min(50, batch size / 4): Normal
    /// 100 gives 25, and Fast, Very Fast and Turbo all give 50. Reads run one after another, each
    /// allowed up to 1500 ms, so a slice of 50 that all time out can take 75 s.
    /// </summary>
    private async Task PollLVarBatchAsync(List<SimVariable> lvars)
    {
        try
        {
            // Poll a limited batch of LVars per cycle
            int lvarBatchSize = Math.Min(50, GetBatchSize() / 4);  // Fewer LVars per cycle due to async overhead
            int batchStart = _lvarBatchIndex;
            int batchEnd = Math.Min(_lvarBatchIndex + lvarBatchSize, lvars.Count);

            // Poll each LVar in this batch
            for (int i = batchStart; i < batchEnd; i++)
            {
                try
                {
                    var lvar = lvars[i];
                    // ConfigureAwait(false) resumes off the UI thread, so the value is written
                    // through the dispatcher because the row is bound to the grid.
                    var value = await _lvarBridge.GetLVarAsync(lvar.Name, 1500).ConfigureAwait(false);
                    Dispatcher.Invoke(() => lvar.Value = value);
                }
                catch (TaskCanceledException) { /* Timeout, skip this LVar */ }
                catch (Exception) { /* Other errors, skip this LVar */ }
            }

            // Update batch index for next cycle
            _lvarBatchIndex = batchEnd;
            if (_lvarBatchIndex >= lvars.Count)
                _lvarBatchIndex = 0;  // Reset for next cycle

            // Refresh filters on UI thread after polling
            Dispatcher.Invoke(() =>
            {
                if (_valueFilterTarget.HasValue || ShowChangedOnly.IsChecked == true)
                {
                    _variablesView?.Refresh();
                    UpdateFilteredCount();
                }

                // Update initial scan progress for LVars
                if (!_initialScanComplete)
                {
                    int totalLVars = _variables.Count(v => v.Type == VariableType.LVar);
                    // A wrapped index of 0 means the last slice reached the end, so progress shows
                    // the full count rather than 0.
                    int scannedLVars = _lvarBatchIndex == 0 ? totalLVars : _lvarBatchIndex;
                    UpdateScanProgress(scannedLVars, totalLVars, "L:Vars");

                    // Check if initial scan is complete (one full cycle done)
                    if (_lvarBatchIndex == 0 && totalLVars > 0)
                    {
                        _lvarScanComplete = true;
                        CheckScanComplete();
                    }
                }
            });
        }
        finally
        {
            // Cleared in finally so an exception in the slice can never stop L:Var polling for the
            // rest of the session.
            _isPollingLVars = false;
        }
    }

    /// <summary>
    /// Same slice scheme as the L:Var reader but capped at min(30, batch size / 4): Normal gives
    /// 25, every larger setting gives 30.
    /// </summary>
    private async Task PollBVarBatchAsync(List<SimVariable> bvars)
    {
        try
        {
            // Poll a limited batch of BVars per cycle
            int bvarBatchSize = Math.Min(30, GetBatchSize() / 4);  // Fewer BVars per cycle due to async overhead
            int batchStart = _bvarBatchIndex;
            int batchEnd = Math.Min(_bvarBatchIndex + bvarBatchSize, bvars.Count);

            // Poll each BVar in this batch
            for (int i = batchStart; i < batchEnd; i++)
            {
                try
                {
                    var bvar = bvars[i];
                    var value = await _lvarBridge.GetBVarAsync(bvar.Name, 1500).ConfigureAwait(false);
                    Dispatcher.Invoke(() => bvar.Value = value);
                }
                catch (TaskCanceledException) { /* Timeout, skip this BVar */ }
                catch (Exception) { /* Other errors, skip this BVar */ }
            }

            // Update batch index for next cycle
            _bvarBatchIndex = batchEnd;
            if (_bvarBatchIndex >= bvars.Count)
                _bvarBatchIndex = 0;  // Reset for next cycle

            // Refresh filters on UI thread after polling
            Dispatcher.Invoke(() =>
            {
                if (_valueFilterTarget.HasValue || ShowChangedOnly.IsChecked == true)
                {
                    _variablesView?.Refresh();
                    UpdateFilteredCount();
                }

                // A slice that reached the end completes a full B:Var pass.
                if (!_initialScanComplete && batchEnd >= bvars.Count)
                {
                    _bvarScanComplete = true;
                    CheckScanComplete();
                }
            });
        }
        finally
        {
            // Cleared in finally so a failed slice never stops B:Var polling for good.
            _isPollingBVars = false;
        }
    }

    #endregion

    #region Button Handlers

    private void LoadAllSimVars_Click(object sender, RoutedEventArgs e)
    {
        if (_variables.Any(v => v.Type == VariableType.SimVar))
        {
            var result = CustomMessageBox.Show(this,
                "This will add all SimVars from the SDK catalog.\n\nExisting SimVars will be kept. Continue?",
                "Load All SimVars",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
        }

        // Only SimVar names are checked, so a SimVar may share a name with a row of another type.
        var existingNames = _variables.Where(v => v.Type == VariableType.SimVar).Select(v => v.Name).ToHashSet();
        int added = 0;

        foreach (var def in SimVarCatalog.SimVars)
        {
            if (!existingNames.Contains(def.Name))
            {
                var v = new SimVariable
                {
                    Name = def.Name,
                    Type = VariableType.SimVar,
                    Units = def.DefaultUnit
                };

                // Register if connected
                if (_simConnect.IsConnected)
                {
                    _simConnect.RegisterSimVar(v);
                }

                _variables.Add(v);
                added++;
            }
        }

        UpdateCount();
        _variablesView.Refresh();
        UpdateFilteredCount();
        StartInitialScan();
        CustomMessageBox.Show(this,
            $"Added {added} SimVars.\n\nTotal: {_variables.Count} variables\n\nThese are the standard variables that exist on every aircraft. For aircraft specific variables, click Load L:Vars.\n\nTip: Use 'Changed Only' filter to see only variables that are actively changing.",
            "Load Complete", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void LoadLVars_Click(object sender, RoutedEventArgs e)
    {
        if (!_simConnect.IsConnected)
        {
            CustomMessageBox.Show(this, "Please connect to the simulator first.", "Not Connected",
                           MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            StatusText.Text = "Loading L:Vars...";
            // A full L:Var listing can take a while, so allow a generous timeout.
            var lvars = await _lvarBridge.ListLVarsAsync(20000);

            // An empty list usually means no aircraft is loaded or the bridge module is not reachable.
            if (lvars.Count == 0)
            {
                CustomMessageBox.Show(this, "No L:Vars found.\n\n1. Make sure an aircraft is fully loaded and you are sitting in the cockpit. L:Vars do not exist until the aircraft creates them, so a scan from the main menu returns nothing.\n\n2. If you are in the cockpit and still get this message, the WASM bridge module is not reaching your simulator. In HangarControl, open Settings, check that the Community folder path for your simulator is correct, and click Save. Saving is what deploys the module.",
                    "No L:Vars", MessageBoxButton.OK, MessageBoxImage.Warning);
                StatusText.Text = "Connected";
                return;
            }
            var existingNames = _variables.Where(v => v.Type == VariableType.LVar).Select(v => v.Name).ToHashSet();
            int added = 0;

            foreach (var name in lvars)
            {
                if (!existingNames.Contains(name))
                {
                    var v = new SimVariable
                    {
                        Name = name,
                        Type = VariableType.LVar,
                        Units = "Number",
                        // Gives the Source filter something to group by.
                        Vendor = GuessLVarVendor(name)
                    };
                    _variables.Add(v);
                    added++;
                }
            }

            UpdateCount();
            RefreshSourceFilterChoices();
            _variablesView.Refresh();
            UpdateFilteredCount();
            StatusText.Text = "Connected";
            // Restarts scan progress over every polled type, not only L:Vars.
            StartInitialScan();
            CustomMessageBox.Show(this, $"Added {added} L:Vars.\n\nTotal L:Vars: {lvars.Count}\n\nTip: L:Vars are aircraft-specific. Use 'Changed Only' to find active switches.",
                "Load Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
            CustomMessageBox.Show(this, "Failed to load L:Vars:\n\n" + ex.Message, "Error",
                           MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Three sources in order: SimConnect input events, bridge-listed B:Vars, then the static
    /// catalog. Each failure is swallowed separately so the other sources still run. Names are
    /// added to the set as they go, so a later source never duplicates an earlier one, and only
    /// catalog rows get a vendor.
    /// </summary>
    private async void LoadBVars_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Loading B:Vars...";
        int wasmCount = 0;
        int catalogCount = 0;
        int added = 0;

        // First, track what's already in the list
        var existingNames = _variables.Where(v => v.Type == VariableType.BEvent).Select(v => v.Name).ToHashSet();

        // Source 1: input events enumerated through SimConnect.
        int simConnectCount = 0;
        if (_simConnect.IsConnected)
        {
            try
            {
                var simConnectEvents = await _simConnect.EnumerateInputEventsAsync(5000);
                simConnectCount = simConnectEvents.Count;
                foreach (var name in simConnectEvents)
                {
                    if (!existingNames.Contains(name))
                    {
                        _variables.Add(new SimVariable
                        {
                            Name = name,
                            Type = VariableType.BEvent,
                            Units = "Number"
                        });
                        existingNames.Add(name);
                        added++;
                    }
                }
            }
            catch (Exception) { /* If SimConnect method fails, move to WASM */ }
        }

        // Source 2: B:Vars listed by the WASM bridge, for names SimConnect did not return.
        if (_simConnect.IsConnected)
        {
            try
            {
                var wasmEvents = await _lvarBridge.ListBVarsAsync(20000);
                wasmCount = wasmEvents.Count;
                foreach (var name in wasmEvents)
                {
                    if (!existingNames.Contains(name))
                    {
                        var v = new SimVariable
                        {
                            Name = name,
                            Type = VariableType.BEvent,
                            Units = "Number"
                        };
                        _variables.Add(v);
                        existingNames.Add(name);
                        added++;
                    }
                }
            }
            catch (Exception) { /* B:var enumeration failed */ }
        }

        // Source 3: the static B:Event catalog.
        try
        {
            var catalogEvents = CatalogManager.LoadBEventsCatalog();
            catalogCount = catalogEvents.Count;
            foreach (var entry in catalogEvents)
            {
                if (!existingNames.Contains(entry.Name))
                {
                    var v = new SimVariable
                    {
                        Name = entry.Name,
                        Type = VariableType.BEvent,
                        Units = "Number",
                        Vendor = entry.Category
                    };
                    _variables.Add(v);
                    existingNames.Add(entry.Name);
                    added++;
                }
            }
        }
        catch (Exception) { /* Catalog load failed */ }

        UpdateCount();
        RefreshSourceFilterChoices();
        _variablesView.Refresh();
        UpdateFilteredCount();
        StatusText.Text = _simConnect.IsConnected ? "Connected" : "Disconnected";

        // Show combined results
        if (simConnectCount == 0 && wasmCount == 0 && catalogCount == 0)
        {
            CustomMessageBox.Show(this, "No B:Vars found.\n\nWASM: Not connected or no input events on current aircraft.\nCatalog: No bevents.json found in HangarControl paths.\n\nCheck Settings to configure catalog paths.",
                "No B:Vars", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
        {
            StartInitialScan();
            // The counts are source sizes, so they can add up to more than the number added.
            CustomMessageBox.Show(this, $"Added {added} B:Vars.\n\nFrom SimConnect: {simConnectCount}\nFrom WASM: {wasmCount}\nFrom Catalog: {catalogCount}",
                "Load Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void LoadHEvents_Click(object sender, RoutedEventArgs e)
    {
        var available = CatalogManager.GetAvailableHEventAircraft();
        if (available.Count == 0)
        {
            CustomMessageBox.Show(this, "No H:Event catalogs found.\n\nH:Events are loaded from HangarControl's custom event files.\n\nPath: Documents\\HangarControl\\CustomHEvents\\",
                "No H:Events Found", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var hEvents = CatalogManager.LoadAllHEvents();
        if (hEvents.Count == 0)
        {
            CustomMessageBox.Show(this, "H:Event files found but contained no events.",
                "No H:Events", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var existingNames = _variables.Where(v => v.Type == VariableType.HEvent).Select(v => v.Name).ToHashSet();
        int added = 0;

        foreach (var entry in hEvents)
        {
            if (!existingNames.Contains(entry.Name))
            {
                var v = new SimVariable
                {
                    Name = entry.Name,
                    Type = VariableType.HEvent,
                    Units = "Event",
                    Vendor = entry.Aircraft ?? entry.Category
                };
                _variables.Add(v);
                existingNames.Add(entry.Name);
                added++;
            }
        }

        UpdateCount();
        RefreshSourceFilterChoices();
        _variablesView.Refresh();
        UpdateFilteredCount();
        CustomMessageBox.Show(this, $"Added {added} H:Events from {available.Count} aircraft.\n\nAircraft: {string.Join(", ", available)}\n\nNote: H:Events are display-only for monitoring. Use HangarControl to trigger them.",
            "Load Complete", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void AddVariable_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AddVariableDialog();
        dialog.Owner = this;
        if (dialog.ShowDialog() == true)
        {
            if (dialog.TypedVariable is { } typed)
            {
                // Reuse an existing row with the same type and name, otherwise add one, and watch it.
                var existing = _variables.FirstOrDefault(v =>
                    v.Type == typed.Type && string.Equals(v.Name, typed.Name, StringComparison.Ordinal));
                if (existing == null)
                {
                    existing = new SimVariable
                    {
                        Name = typed.Name,
                        Type = typed.Type,
                        Units = "Number",
                        // Gives the Source filter something to group this L:Var under.
                        Vendor = typed.Type == VariableType.LVar ? GuessLVarVendor(typed.Name) : null
                    };
                    _variables.Add(existing);
                }
                existing.IsWatched = true;
                UpdateCount();
                RefreshSourceFilterChoices();
                _variablesView.Refresh();
                UpdateFilteredCount();

                // A binding name is read through a different name; tell the user which one.
                if (typed.Type == VariableType.BEvent && BEventNames.IsBinding(typed.Name))
                {
                    StatusText.Text = "Watching " + typed.Name + ". That is a binding, so its row shows the value of " + BEventNames.ReadName(typed.Name);
                }
                // A typed entry ends the dialog's handling here, so SimVar picks in the same
                // dialog are not added.
                return;
            }
            foreach (var simVarDef in dialog.SelectedSimVars)
            {
                if (!_variables.Any(v => v.Name == simVarDef.Name && v.Type == VariableType.SimVar))
                {
                    var v = new SimVariable
                    {
                        Name = simVarDef.Name,
                        Type = VariableType.SimVar,
                        Units = simVarDef.DefaultUnit
                    };

                    // Register if connected
                    if (_simConnect.IsConnected)
                    {
                        _simConnect.RegisterSimVar(v);
                    }

                    _variables.Add(v);
                }
            }
            UpdateCount();
            _variablesView.Refresh();
            UpdateFilteredCount();
        }
    }

    private void ClearChanges_Click(object sender, RoutedEventArgs e)
    {
        foreach (var v in _variables)
        {
            v.ResetChanges();
        }
        _variablesView.Refresh();
        UpdateFilteredCount();
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        // Copied first because removing rows changes SelectedItems while it is being enumerated.
        var selected = VariablesGrid.SelectedItems.Cast<SimVariable>().ToList();
        if (selected.Count == 0) return;

        foreach (var v in selected)
        {
            // The view follows the collection's own change notifications, so no refresh is needed.
            // The poll loop wraps any index that is now past the end.
            _variables.Remove(v);
        }

        UpdateCount();
        UpdateFilteredCount();
    }

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_simConnect.IsConnected)
        {
            _simConnect.Disconnect();
        }
        else
        {
            _simConnect.Connect();
        }
    }

    private void SetClipboardText(string text)
    {
        // The clipboard can be held open by another program, so retry a few times
        // instead of letting the exception crash the app.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // true keeps the text on the clipboard after the app exits.
                Clipboard.SetDataObject(text, true);
                return;
            }
            catch (Exception)
            {
                System.Threading.Thread.Sleep(60);
            }
        }
        StatusText.Text = "Could not copy - clipboard is in use by another program";
    }

    private void CopyName_Click(object sender, RoutedEventArgs e)
    {
        if (VariablesGrid.SelectedItem is SimVariable v)
        {
            SetClipboardText(v.Name);
        }
    }

    private void CopyValue_Click(object sender, RoutedEventArgs e)
    {
        if (VariablesGrid.SelectedItem is SimVariable v)
        {
            SetClipboardText(v.DisplayValue);
        }
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv",
            DefaultExt = "csv",
            FileName = $"SimMonitor_Export_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                using var writer = new StreamWriter(dialog.FileName);
                writer.WriteLine("Type,Name,Value,Previous,Unit,ChangeCount,Watched");
                // The flag is written as fixed True or False rather than a culture string.
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                foreach (var v in _variables)
                {
                    // Numbers use the invariant culture so a decimal comma never collides with the
                    // CSV separator; round trip ("R") keeps the exact value.
                    writer.WriteLine(string.Join(",",
                        CsvField(v.TypeDisplay), CsvField(v.Name), v.Value.ToString("R", culture),
                        v.PreviousValue.ToString("R", culture), CsvField(v.Units),
                        v.ChangeCount.ToString(culture), v.IsWatched ? "True" : "False"));
                }
                writer.Close();
                CustomMessageBox.Show(this, $"Exported {_variables.Count} variables to:\n{dialog.FileName}",
                    "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "Export failed: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    // Quotes a CSV field when it contains a comma, a quote or a line break.
    internal static string CsvField(string? field)
    {
        field ??= "";
        // Doubles inner quotes and wraps the field: a,b"c becomes "a,b""c". Null is written as an
        // empty field.
        if (!field.Contains(',') && !field.Contains('"') && !field.Contains('\n')) return field;
        return "\"" + field.Replace("\"", "\"\"") + "\"";
    }

    private void UpdateCount()
    {
        CountText.Text = $"{_variables.Count} variables";
        // Show the L:Var hint next to the counter while no L:Vars are loaded.
        if (LVarHintText != null)
        {
            bool hasLVars = _variables.Any(v => v.Type == VariableType.LVar);
            // The hint hides as soon as one L:Var row exists and returns when the last one is
            // removed.
            LVarHintText.Visibility = hasLVars ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        new Dialogs.SettingsWindow { Owner = this }.ShowDialog();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void AlwaysOnTop_Changed(object sender, RoutedEventArgs e)
    {
        Topmost = AlwaysOnTopCheck.IsChecked == true;
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        // Keeps the caption glyph in step with the window state; the restored glyph matches the
        // one set in XAML.
        MaximizeIcon.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }

    #endregion
}
