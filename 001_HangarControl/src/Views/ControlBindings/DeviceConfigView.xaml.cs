/*
 * Edits the button and axis bindings of one input device within one profile, backed by separate
 * per-device stores for bindings, calibration, visibility, order and layers. SetContext derives a
 * name-stable binding key, the profile's own scoped store id and the ancestor profiles' scoped
 * ids; every load and clear helper reads the active store id first, then walks those fallback ids
 * in order. A Cleared row acts as a tombstone that hides anything inherited. Choosing a layer
 * swaps the active store id for a layer-scoped id, rebuilds the fallback list and refreshes the
 * visuals. SetContext also creates a dispatcher timer that runs TickPoll, and hooks the reader to
 * start on Loaded and stop on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using HangarControl.Devices.Abstractions;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Services.Input;
using HangarControl.Services.Keyboard;
using UserControl = System.Windows.Controls.UserControl;
using WpfApplication = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace HangarControl.Views.ControlBindings
{
    public partial class DeviceConfigView : UserControl
    {
        /// <summary>
        /// Static, so it is shared by every instance of this view: a binding held here is still
        /// there when another device's view is opened.
        /// </summary>
        private static AxisBindingStore.AxisBinding _copiedAxisBinding;

        private bool _showHiddenAxes;
        public bool ShowHiddenAxes
        {
            get => _showHiddenAxes;
            set
            {
                // Returns early on an unchanged value, so RefreshAxisVisibility runs only when the
                // flag actually flips.
                if (_showHiddenAxes == value) return;
                _showHiddenAxes = value;
                RefreshAxisVisibility();
            }
        }

        private Guid _profileId;
        private Guid _deviceId;
        /// <summary>
        /// Index into TileSizes rather than a pixel size; SetContext clamps it to a valid index.
        /// </summary>
        private int _tileSize;
        private DirectInputReader _reader;
        private IInputDevice _keyboardDevice;
        private bool _isKeyboardDevice;
        private DispatcherTimer _timer;
        private CancellationTokenSource _pollCts;
        private Task _pollTask;

        private readonly ButtonBindingStore _bindingStore = new ButtonBindingStore();
        private readonly AxisBindingStore _axisStore = new AxisBindingStore();
        private readonly CalibrationStore _calStore = new CalibrationStore();
        private readonly DiscoveredKeysStore _discoveredKeysStore = new DiscoveredKeysStore();
        private readonly DeviceExportService _exportService = new DeviceExportService();
        private readonly ObservableCollection<AxisVm> _axes = new ObservableCollection<AxisVm>();
        private readonly AxisVisibilityStore _axisVisStore = new AxisVisibilityStore();
        private readonly DeviceLayerStore _layerStore = new DeviceLayerStore();
        /// <summary>
        /// Compared case-insensitively, so two entries that differ only in letter case count as the
        /// same entry.
        /// </summary>
        private HashSet<string> _hiddenAxes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _deviceName = "";

        // Layer state: the active editing layer and its effective scoped ID.
        private DeviceLayerStore.DeviceLayer? _activeEditingLayer;
        private Guid _baseScopedId;       // Original unscoped device GUID.
        private Guid _nameKey;            // Name-stable binding key for this device.
        private string _nameModelKey;     // "name__model" key for InputNames lookup.
        /// <summary>
        /// Every binding Load and Clear in this view goes through this id. SwitchToLayer replaces
        /// it with a layer-scoped id, and RefreshLayerSelector resets it to _baseScopedId when the
        /// device has no layers.
        /// </summary>
        private Guid _storeDeviceId;      // Effective scoped ID for binding stores (_baseScopedId when no layers).

        // Slot-content signature cache: avoids redundant UI template rebuilds when
        // the binding visuals are refreshed for an unchanged slot.
        private readonly ConditionalWeakTable<ToggleButton, string> _slotContentSig =
            new ConditionalWeakTable<ToggleButton, string>();

        // Resolved inheritance chain scoped IDs (parent + layer fallbacks appended).
        private Guid[] _inheritanceScopedIds = Array.Empty<Guid>();
        // Just the parent profile's scoped IDs (used for BuildFallbackScopedIds when switching layers).
        private Guid[] _parentBaseScopedIds = Array.Empty<Guid>();

        // Buttons/encoders already confirmed to be wired encoder physical ticks.
        private readonly HashSet<int> _confirmedEncoders = new HashSet<int>();
        // User-confirmed encoders providing the declared result button indices. Cached here so the
        // live poll doesn't re-read the per-profile encoder store on every tick.
        private List<UserEncoderDefinition> _activeEncoders = new List<UserEncoderDefinition>();
        private readonly UserEncoderStore _userEncoderStore = new UserEncoderStore();
        // Encoder settings section state:
        private bool _encoderSectionExpanded = true;
        private HashSet<int> _encoderButtonIndices = new HashSet<int>();
        // Keyboard auto-discovery: tracks which keyboard keys have been created so new keys
        // can be added live without re-rendering the whole view.
        private HashSet<int> _keyboardKeysCreated = new HashSet<int>();
        private DirectInputReader.AxisDescriptor[] _axisMap = Array.Empty<DirectInputReader.AxisDescriptor>();
        private bool[] _prevButtons = Array.Empty<bool>();
        private long[] _pressStartTicks = Array.Empty<long>();
        private bool[] _longFired = Array.Empty<bool>();
        private long[] _nextRepeatTicks = Array.Empty<long>();
        private string[] _heldKeyboardChord = Array.Empty<string>();
        private bool[] _suppressShortOnRelease = Array.Empty<bool>();
        private readonly AxisOrderStore _axisOrderStore = new AxisOrderStore();
        private bool _isViewVisible = true;
        /// <summary>
        /// Keyed by each calibration's SourceIndex. It is rebuilt from _calStore whenever the view
        /// becomes visible again.
        /// </summary>
        private Dictionary<int, CalibrationStore.AxisCal> _calCache =
            new Dictionary<int, CalibrationStore.AxisCal>();
        private int[] _burstsScratch = Array.Empty<int>();

        private readonly object _pollLock = new object();
        private readonly HashSet<string> _warnedAxisOverflow = new HashSet<string>();
        private int[] _latestAxes;
        private bool[] _latestButtons;
        private int[] _latestPovs;
        private bool _deviceResponsive;
        private bool _renderHooked;
        private TimeSpan _lastRenderTime;
        private long _lastEncoderCacheRefresh;
        private Guid _staleCheckDoneFor; // device id the stale-claim probe last ran for.
        private int _buttonSlots;

        // Visual sweep animation state. One button per tick marches down the grid
        // while dirty so the player sees inputs land in order rather than all at
        // once. Slow rate: this is a settings UI, not a real-time reaction surface.
        private const int VisualSweepPerTick = 8;
        private int _visualSweepIndex;

        // Materialization weight for the two columns. ApplySavedPanelSplit
        // re-applies the user's saved pair when the view is opened.
        private const double DefaultAxesWeight = 2;

        /// <summary>
        /// Wires the size and visibility handlers and subscribes to the static
        /// AxisOrderStore.OrderChanged event. The static event would otherwise keep this view
        /// reachable, so DeviceConfigView_Unloaded removes the subscription.
        /// </summary>
        public DeviceConfigView()
        {
            InitializeComponent();
            SizeChanged += (_, __) =>
            {
                // Caps the encoder list at 40% of the view's height, but never below 160. A
                // 300-pixel view gives max(160, 120) = 160; a 1000-pixel view gives 400.
                if (EncoderScroll != null)
                    EncoderScroll.MaxHeight = Math.Max(160, ActualHeight * 0.40);
            };
            IsVisibleChanged += (s, e) =>
            {
                // Track visibility so the live display can early-out when nothing's
                // being displayed. The calibration cache is also reloaded here.
                _isViewVisible = IsVisible;
                // Only the timer's interval changes. The timer keeps ticking while the view is
                // hidden, just at 500 ms instead of LivePollInterval.
                if (!IsVisible)
                {
                    // Tab/window switched away: slow the tick down while the view is hidden.
                    if (_timer != null)
                        _timer.Interval = TimeSpan.FromMilliseconds(500);
                }
                else
                {
                    // Returning to the view: snap back to the live cadence and reload the
                    // calibration cache — it may have been edited while we were navigated away.
                    if (_timer != null) _timer.Interval = LivePollInterval;
                    // An empty id means SetContext has not run yet, so there is no device to load
                    // calibrations for.
                    if (_deviceId != Guid.Empty)
                    {
                        var cals = _calStore.Load(_deviceId);
                        // ToDictionary throws if two stored calibrations share a SourceIndex.
                        _calCache = cals.ToDictionary(c => c.SourceIndex);
                    }
                }
            };
            // The handler filters by device name, so every open view receives every order change
            // but only acts on its own device.
            AxisOrderStore.OrderChanged += OnAxisOrderChanged;
            Unloaded += DeviceConfigView_Unloaded;
        }

        private void DeviceConfigView_Unloaded(object sender, RoutedEventArgs e)
        {
            AxisOrderStore.OrderChanged -= OnAxisOrderChanged;
        }

        /// <summary>
        /// Matches device names case-insensitively, while the later lookup by axis label uses the
        /// dictionary's default case-sensitive comparison.
        /// </summary>
        private void OnAxisOrderChanged(string deviceName, string[] order)
        {
            // Re-sort the axes when the saved axis order for a device with this name changes.
            if (!string.Equals(deviceName, _deviceName, StringComparison.OrdinalIgnoreCase))
                return;
            // The rebuild is posted to this view's dispatcher at Background priority, so the
            // ObservableCollection bound to AxesItems is changed on its own thread and after
            // pending input work.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
            {
                if (_axes == null || _axes.Count == 0) return;
                // ToDictionary throws if two axes share a Label. Example: axes X, Y, Z with the
                // saved order [Z, X] come out as Z, X, Y.
                var byLabel = _axes.ToDictionary(a => a.Label, a => a);
                var ordered = new List<AxisVm>(_axes.Count);
                foreach (var name in order)
                    if (byLabel.TryGetValue(name, out var vm))
                        ordered.Add(vm);
                // Anything not in the saved order (e.g. newly-discovered axis) trails.
                foreach (var vm in _axes)
                    if (!ordered.Contains(vm)) ordered.Add(vm);

                // Clearing and re-adding the same AxisVm instances reorders the bound list without
                // recreating the view models.
                _axes.Clear();
                foreach (var vm in ordered) _axes.Add(vm);
            }));
        }

        public DeviceConfigView(Guid profileId, Guid deviceId, string deviceName) : this()
        {
            // Same as creating the view and then calling SetContext yourself.
            SetContext(profileId, deviceId, deviceName);
        }

        /// <summary>
        /// Must run before the view is used: it sets every id that the load, clear and layer
        /// helpers read, and it creates the poll timer.
        /// </summary>
        public void SetContext(Guid profileId, Guid deviceId, string deviceName)
        {
            _profileId = profileId;
            _deviceId = deviceId;
            _deviceName = deviceName;

            // All binding stores save/load under a name-stable key.
            var bindingKey = GetBindingKeyForDeviceStatic(deviceId, deviceName);
            // Combines the profile id with the name-stable key. _storeDeviceId starts equal to it
            // and only diverges when a layer is selected.
            _baseScopedId = ScopedIds.ForDevice(profileId, bindingKey);
            _storeDeviceId = _baseScopedId;
            _nameKey = bindingKey;
            _nameModelKey = InputNameStore.ModelKeyFor(deviceId, deviceName);

            // Any failure reading settings falls back to index 0. With three tile sizes, a saved
            // value of 7 is clamped to 2.
            try { _tileSize = Math.Clamp(new SettingsStore().LoadUiSettings().ButtonTileSize, 0, TileSizes.Length - 1); }
            catch { _tileSize = 0; }
            UpdateTileSizeControls();

            ApplySavedPanelSplit();

            var chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId);
            // The first entry of the chain is dropped, and the rest become fallback ids in chain
            // order. A chain of three profiles yields two fallback ids; a chain of one yields
            // none.
            _parentBaseScopedIds = chain.Count > 1
                ? chain.Skip(1).Select(pid => ScopedIds.ForDevice(pid, bindingKey)).ToArray()
                : Array.Empty<Guid>();
            // This is the fallback list used while no layer is active; SwitchToLayer rebuilds it
            // from _parentBaseScopedIds.
            _inheritanceScopedIds = _parentBaseScopedIds;

            DeviceNameText.Text = deviceName;
            // Any failure loading profiles simply hides the badge instead of failing SetContext.
            try
            {
                var data = new ProfileStore().Load();
                var prof = data.Profiles.FirstOrDefault(p => p.Id == profileId);
                if (prof != null)
                {
                    var hanger = data.Hangers.FirstOrDefault(h => h.Id == prof.HangerId);
                    // With hanger "Main" and profile "Flight" this shows "Main › Flight"; with no
                    // matching hanger it shows just "Flight".
                    ProfileNameText.Text = hanger != null ? $"{hanger.Name} › {prof.Name}" : prof.Name;
                    ProfileBadge.Visibility = Visibility.Visible;
                }
                else ProfileBadge.Visibility = Visibility.Collapsed;
            }
            catch { ProfileBadge.Visibility = Visibility.Collapsed; }

            AxesItems.ItemsSource = _axes;

            // Must come after the scoped ids above are set, because it may call SwitchToLayer,
            // which reads _baseScopedId and _parentBaseScopedIds.
            RefreshLayerSelector();

            // Created here rather than in the constructor so it only exists once a device context
            // is known.
            _timer = new DispatcherTimer(DispatcherPriority.Input) { Interval = LivePollInterval };
            _timer.Tick += (_, __) => TickPoll();
            Loaded   += (_, __) => StartReader();
            Unloaded += (_, __) => StopReader();

            // Passes the same binding key the stores use, so the repair sees the same rows this
            // view edits.
            OfferStaleConditionRepair(bindingKey);
        }

        // One-time per device-view: offer to repair stale conditions on this device.
        // Deferred to ApplicationIdle so it never blocks navigation.
        private void OfferStaleConditionRepair(Guid bindingKey)
        {
            // Runs at most once per device id. Calling SetContext again for the same device does
            // not offer the repair a second time.
            if (_deviceId == Guid.Empty || _staleCheckDoneFor == _deviceId) return;
            _staleCheckDoneFor = _deviceId;
            // Copied into locals so the deferred callback uses the device that was current when it
            // was queued, not whatever SetContext set later.
            var deviceId = _deviceId;
            var name = _deviceName;
            Dispatcher.BeginInvoke(
                new System.Action(() =>
                {
                    // Compares the live field with the captured id, so a repair queued for one
                    // device is dropped if the view has since switched to another.
                    if (_deviceId != deviceId) return; // navigated away meanwhile
                    StaleDeviceConditions.OfferRepair(
                        Window.GetWindow(this), deviceId, bindingKey, name);
                }),
                DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// The own row always wins. A Cleared own row returns null without consulting ancestors,
        /// which is how a tombstone blocks an inherited binding. With no own row, the result comes
        /// from the fallback walk.
        /// </summary>
        private ButtonBindingStore.ButtonBinding LoadBindingWithInheritance(int buttonIndex)
        {
            var own = _bindingStore.Load(_storeDeviceId, buttonIndex);
            if (own != null) return own.Cleared ? null : own;

            return LoadInheritedBindingOnly(buttonIndex);
        }

        private ButtonBindingStore.ButtonBinding LoadInheritedBindingOnly(int buttonIndex)
        {
            // Walks the fallback ids in order, and the first row found decides. A Cleared row in a
            // nearer id also returns null, so it hides bindings from ids further down the list.
            foreach (var pid in _inheritanceScopedIds)
            {
                var r = _bindingStore.Load(pid, buttonIndex);
                if (r != null) return r.Cleared ? null : r;
            }

            return null;
        }

        /// <summary>
        /// Same resolution rule as LoadBindingWithInheritance, applied to axis bindings.
        /// </summary>
        private AxisBindingStore.AxisBinding LoadAxisBindingWithInheritance(int axisIndex)
        {
            var own = _axisStore.Load(_storeDeviceId, axisIndex);
            if (own != null) return own.Cleared ? null : own;

            return LoadInheritedAxisBindingOnly(axisIndex);
        }

        /// <summary>
        /// Same ordered fallback walk as LoadInheritedBindingOnly, over the axis store.
        /// </summary>
        private AxisBindingStore.AxisBinding LoadInheritedAxisBindingOnly(int axisIndex)
        {
            foreach (var pid in _inheritanceScopedIds)
            {
                var r = _axisStore.Load(pid, axisIndex);
                if (r != null) return r.Cleared ? null : r;
            }

            return null;
        }

        /// <summary>
        /// Picks the clear action from the current state. A set own row is cleared, letting
        /// inheritance show through. No own row but an inherited binding writes a tombstone to
        /// block it. An existing tombstone, or nothing anywhere, is plainly cleared, which matches
        /// the labels GetButtonClearHeader offers.
        /// </summary>
        private void ClearButtonSlotSmart(int index)
        {
            var own = _bindingStore.Load(_storeDeviceId, index);
            bool isCleared = own != null && own.Cleared;

            // Checked first, so a local binding is never tombstoned even when an ancestor also has
            // one.
            if (own != null && !own.Cleared)
            {
                _bindingStore.Clear(_storeDeviceId, index);
            }
            else if (!isCleared && LoadInheritedBindingOnly(index) != null)
            {
                // No local binding, but one in ancestor / layer — block inherited binding.
                _bindingStore.ClearWithTombstone(_storeDeviceId, index);
            }
            else
            {
                _bindingStore.Clear(_storeDeviceId, index);
            }
        }

        /// <summary>
        /// Same three-way choice as ClearButtonSlotSmart, for axes, plus an unconditional runtime
        /// unregister.
        /// </summary>
        private void ClearAxisSlotSmart(int sourceIndex)
        {
            var own = _axisStore.Load(_storeDeviceId, sourceIndex);
            bool isCleared = own != null && own.Cleared;

            if (own != null && !own.Cleared)
            {
                _axisStore.Clear(_storeDeviceId, sourceIndex);
            }
            else if (!isCleared && LoadInheritedAxisBindingOnly(sourceIndex) != null)
            {
                // No local binding, but one in ancestor / layer — block inherited binding.
                _axisStore.ClearWithTombstone(_storeDeviceId, sourceIndex);
            }
            else
            {
                _axisStore.Clear(_storeDeviceId, sourceIndex);
            }

            // Always unregister the axis toggle binding so no ghost triggers remain.
            GlobalInputRuntime.RegisterAxisToggleBinding(_storeDeviceId, sourceIndex, null, null, null);
        }
        /// <summary>
        /// The check order matters. With nothing to inherit, the label is "Clear all bindings" even
        /// if a tombstone exists. Only when inheritance exists does the own row pick between
        /// restoring, clearing to inherited, or blocking.
        /// </summary>
        private string GetButtonClearHeader(int index)
        {
            var own = _bindingStore.Load(_storeDeviceId, index);
            bool isCleared = own != null && own.Cleared;
            bool isSet = own != null && !own.Cleared;

            if (LoadInheritedBindingOnly(index) == null)
                return "Clear all bindings";

            if (isCleared)
                return "Restore inherited binding";
            if (isSet)
                return "Clear binding (use inherited)";
            return "Block inherited binding";
        }
        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Stops the reader before navigating, so polling does not outlive the visible view.
            StopReader();
            (Window.GetWindow(this) as MainWindow)?.NavigateBack();
        }

        // ==================== LAYER OPERATIONS ====================

        // Stable key for layer operations: extract device body from base scoped ID.
        // Layer IDs are derived later via DeviceLayerStore.GetLayerScopedId(baseId, layer).
        private string LayerDeviceKey => DeviceLayerStore.KeyFromScopedId(_baseScopedId);

        /// <summary>
        /// Shows the condition bar only when a stored layer has a non-blank ConditionVariable;
        /// otherwise it offers the button for setting a condition.
        /// </summary>
        private void RefreshLayerConditionUI()
        {
            var layer = _layerStore.Load(LayerDeviceKey);
            if (layer != null && !string.IsNullOrWhiteSpace(layer.ConditionVariable))
            {
                LayerConditionBar.Visibility = Visibility.Visible;
                BtnSetLayer.Visibility = Visibility.Collapsed;
                LayerConditionSummary.Text = DeviceLayerStore.GetConditionSummary(layer);
                ChkLayerEnabled.IsChecked = layer.Enabled;
            }
            else
            {
                LayerConditionBar.Visibility = Visibility.Collapsed;
                BtnSetLayer.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Without any configured layers, the manager dialog opens instead. Otherwise the condition
        /// editor is pre-filled from the stored layer, and cancelling it changes nothing.
        /// </summary>
        private void BtnLayerEdit_Click(object sender, RoutedEventArgs e)
        {
            var config = _layerStore.LoadConfig(LayerDeviceKey);
            if (config == null || config.Layers.Count == 0)
            {
                BtnManageLayers_Click(sender, e);
                return;
            }

            var existing = _layerStore.Load(LayerDeviceKey);
            var dlg = new UnifiedConditionEditorDialog(
                _deviceId, existing?.ConditionVariable, existing?.ConditionOperator, existing?.ConditionValue)
            { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;

            // OverrideMode selection (All Inputs vs Buttons Only)
            var modeResult = CustomMessageBox.Show(
                Window.GetWindow(this),
                "Which inputs should this layer condition gate?\n\n" +
                "Yes = Buttons Only: Axes always pass through, only buttons and encoders are gated.\n\n" +
                "No = All Inputs: Both buttons and axes are gated by this condition.",
                "Layer Mode",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Yes maps to ButtonsOnly; No, or closing the box, maps to ButtonsAndAxes.
            var mode = modeResult == MessageBoxResult.Yes
                ? DeviceLayerStore.LayerMode.ButtonsOnly
                : DeviceLayerStore.LayerMode.ButtonsAndAxes;

            // A new layer object is saved. Only Enabled is carried over from the existing one,
            // defaulting to true when none existed.
            var layer = new DeviceLayerStore.DeviceLayer
            {
                ConditionVariable = dlg.ResultVariable,
                ConditionOperator = dlg.ResultOperator,
                ConditionValue    = dlg.ResultValue,
                Mode              = mode,
                Enabled           = existing?.Enabled ?? true
            };
            _layerStore.Save(layer);
            // Invalidated after every save or delete, so the runtime gate re-reads the changed
            // layer.
            DeviceLayerGate.InvalidateCache(LayerDeviceKey);
            RefreshLayerConditionUI();
        }

        private void BtnLayerClear_Click(object sender, RoutedEventArgs e)
        {
            // Anything but an explicit Yes leaves the condition in place.
            if (CustomMessageBox.Show(Window.GetWindow(this), "Remove the layer condition from this device?",
                "Clear Layer Condition", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            _layerStore.Delete(LayerDeviceKey);
            DeviceLayerGate.InvalidateCache(LayerDeviceKey);
            RefreshLayerConditionUI();
        }

        private void ChkLayerEnabled_Changed(object sender, RoutedEventArgs e)
        {
            // Does nothing when no layer is stored, so toggling the box then has no effect.
            var layer = _layerStore.Load(LayerDeviceKey);
            if (layer != null)
            {
                layer.Enabled = ChkLayerEnabled.IsChecked == true;
                _layerStore.Save(layer);
                DeviceLayerGate.InvalidateCache(LayerDeviceKey);
            }
        }

        /// <summary>
        /// With no layers, it resets the active store id and fallback list to the plain profile
        /// values. With layers, it fills the selector and switches to a layer.
        /// </summary>
        private void RefreshLayerSelector()
        {
            var config = _layerStore.LoadConfig(LayerDeviceKey);
            if (config == null || config.Layers.Count == 0)
            {
                LayerSelectorPanel.Visibility = Visibility.Collapsed;
                LayerInfoText.Visibility = Visibility.Collapsed;
                _activeEditingLayer = null;
                _storeDeviceId = _baseScopedId;
                _inheritanceScopedIds = _parentBaseScopedIds;
                RefreshLayerConditionUI();
                return;
            }

            LayerConditionBar.Visibility = Visibility.Collapsed;
            BtnSetLayer.Visibility = Visibility.Collapsed;

            LayerSelectorPanel.Visibility = Visibility.Visible;
            LayerInfoText.Visibility = Visibility.Visible;

            var items = new List<LayerComboItem>();
            var currentLayer = _activeEditingLayer;
            int selIndex = 0;
            // Items are listed by Order, and the previously active layer is reselected by Id.
            // Example: layers B (Order 2) and A (Order 1) with B active give items [A, B] and
            // selIndex 1. Index 0 is used when nothing matches.
            foreach (var layer in config.Layers.OrderBy(l => l.Order))
            {
                var item = new LayerComboItem
                {
                    Layer = layer,
                    DisplayName = DeviceLayerStore.GetLayerDisplayName(layer)
                };
                items.Add(item);
                if (currentLayer != null && layer.Id == currentLayer.Id)
                    selIndex = items.Count - 1;
            }

            // The handler is detached while the items and selection are replaced, so SwitchToLayer
            // runs once, explicitly, below instead of also from the event.
            CmbLayerSelector.SelectionChanged -= CmbLayerSelector_SelectionChanged;
            CmbLayerSelector.ItemsSource = items;
            CmbLayerSelector.SelectedIndex = selIndex;
            CmbLayerSelector.SelectionChanged += CmbLayerSelector_SelectionChanged;

            SwitchToLayer(items[selIndex].Layer);
        }

        private void SwitchToLayer(DeviceLayerStore.DeviceLayer? layer)
        {
            _activeEditingLayer = layer;

            // Hierarchy order: Layer -> Profile -> Inherited ancestors -> Default
            _inheritanceScopedIds = DeviceLayerStore.BuildFallbackScopedIds(
                _baseScopedId, _parentBaseScopedIds, layer, true);

            if (layer == null)
            {
                // Without a layer, edits go to the profile's own scoped id.
                _storeDeviceId = _baseScopedId;
                LayerInfoText.Text = "";
            }
            else
            {
                // A selected layer gets its own scoped id derived from the base id, so its
                // bindings are stored apart from the profile's own rows.
                _storeDeviceId = DeviceLayerStore.GetLayerScopedId(_baseScopedId, layer);
                var cond = DeviceLayerStore.GetConditionSummary(layer);
                var mode = layer.Mode == DeviceLayerStore.LayerMode.ButtonsOnly ? "Buttons Only" : "Buttons + Axes";
                LayerInfoText.Text = layer.IsDefault
                    ? $"Editing: Default layer (fallback when no other layer matches)"
                    : $"Editing: {layer.Name} — {cond} — {mode}";
            }

            // Both visual sets are refreshed, since button and axis resolution depend on the ids
            // just changed.
            RefreshAllButtonBindingVisuals();
            RefreshAllAxisBindingVisuals();
        }

        private void CmbLayerSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections that are not LayerComboItem, such as a cleared selection.
            if (CmbLayerSelector.SelectedItem is LayerComboItem item)
                SwitchToLayer(item.Layer);
        }

        private void BtnManageLayers_Click(object sender, RoutedEventArgs e)
        {
            // Open the layer manager using the stable device key.
            var dlg = new DeviceLayerManagerDialog(_baseScopedId, _deviceId, LayerDeviceKey, _deviceName)
            {
                Owner = Window.GetWindow(this)
            };
            dlg.ShowDialog();

            // Layer state is only reloaded when the dialog reports a change.
            if (dlg.WasModified)
            {
                DeviceLayerGate.InvalidateCache(LayerDeviceKey);
                RefreshLayerSelector();
            }
        }

        private void BtnCopyFromProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Cancelling the dialog returns without copying anything.
                var profileDlg = new ProfileCopyDialog(_profileId, _deviceId, _deviceName)
                {
                    Owner = Window.GetWindow(this)
                };
                if (profileDlg.ShowDialog() != true)
                    return;

                var copyBindingKey = GetBindingKeyForDeviceStatic(_deviceId, _deviceName);
                // "From Profile" is an override across the source's whole inheritance
                // chain, not just its own raw rows: a binding inherited from a hanger
                // parent is what the user sees in the UI, and it must survive this copy.
                var sourceChain = ProfileInheritanceService.Instance
                    .GetInheritanceChain(profileDlg.SelectedProfileId)
                    .Select(pid => ScopedIds.ForDevice(pid, copyBindingKey))
                    .ToArray();
                // Writes into _storeDeviceId, so with a layer selected the copy lands in that
                // layer rather than in the profile's base rows.
                _exportService.CopyDirectInputDeviceFromProfileEffective(sourceChain, _storeDeviceId, false);

                RefreshAllButtonBindingVisuals();
                RefreshAllAxisBindingVisuals();

                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    "Device configuration copied successfully from the selected profile!",
                    "Copy Successful",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception from the dialog, the chain lookup or the copy is reported with its
                // message instead of propagating.
                CustomMessageBox.Show(
                    Window.GetWindow(this),
                    "Failed to copy device configuration:\n\n" + ex.Message,
                    "Copy Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
