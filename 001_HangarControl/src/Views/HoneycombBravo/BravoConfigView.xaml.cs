/*
 * Drives a WPF window for configuring a Honeycomb Bravo throttle quadrant for one profile and
 * device. The constructor builds LED visuals, loads devices and presets, starts axis polling and
 * restores the popup, LED-layout and trim-speed settings. SetContext then derives scoped GUIDs
 * from the profile, its inheritance chain and the selected layer. Those GUIDs are shared state:
 * _storeDeviceId is where edits are stored, and _inheritanceScopedIds is the ordered fallback list
 * searched when the active scope has no entry of its own. Each layer save or delete is followed by
 * DeviceLayerGate.InvalidateCache, and binding lookups treat an own entry marked Cleared as a
 * deliberate blank.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using HangarControl.Diagnostics.Services;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.SimConnect;
using HangarControl.Services.HoneycombBravo;
using HangarControl.Services.Hardware;
using HangarControl.Services.ControlBindings;
using HangarControl.Views.ControlBindings;
using Microsoft.Win32;
using DCSExportManager.Services;
using Microsoft.FlightSimulator.SimConnect;
using SharpDX.DirectInput;

namespace HangarControl.Views.HoneycombBravo
{
    public partial class BravoConfigView : Window
    {
        private const int VENDOR_ID = 10571;
        private const int PRODUCT_ID = 6401;
        private const string DEVICE_NAME = "Honeycomb Bravo Throttle Quadrant";

        /// <summary>
        /// Held in static fields, so the value is shared by every instance of this window and
        /// outlives any single one of them.
        /// </summary>
        private static string? _copiedLedJson;
        private static string? _copiedAxisJson;

        private readonly ButtonBindingStore _buttonStore = new();
        private readonly AxisBindingStore _axisStore = new();
        private readonly DeviceExportService _exportService = new();
        /// <summary>
        /// _storeDeviceId starts equal to _baseScopedId and is replaced by a layer-scoped ID when a
        /// layer is selected; the binding stores are read under it.
        /// </summary>
        private Guid _profileId, _deviceId, _storeDeviceId; // storeDeviceId = combined layer+conditions ID for persistence
        private Guid _baseScopedId; // raw device scoped ID for layer lookups

        /// <summary>
        /// Ordered fallback scopes searched after _storeDeviceId. With no layers this is just
        /// _parentBaseScopedIds; otherwise it is the list that
        /// DeviceLayerStore.BuildFallbackScopedIds returns for the active layer.
        /// </summary>
        private Guid[] _inheritanceScopedIds = Array.Empty<Guid>();
        private Guid[] _parentBaseScopedIds = Array.Empty<Guid>();

        // Layer conditions
        private readonly DeviceLayerStore _layerStore = new DeviceLayerStore();
        /// <summary>
        /// RefreshLayerSelector uses this layer's Id to keep the same layer selected after it
        /// reloads the layer list.
        /// </summary>
        private DeviceLayerStore.DeviceLayer? _activeEditingLayer;

        // LED and button visuals
        private Dictionary<string, Ellipse> _apLeds = new();
        private Dictionary<string, Ellipse> _gearLeds = new();
        private Dictionary<string, Border> _annunciatorLeds = new();
        private Dictionary<int, Border> _leverButtons = new();
        private Dictionary<int, Border> _activeStateButtons = new();

        // Axis polling
        private DirectInputReader? _axisReader;
        private CancellationTokenSource? _pollCts;
        private Task? _pollTask;
        private int[]? _latestAxes;
        private bool[]? _latestButtons;
        private bool _axisRenderHooked;
        private TimeSpan _lastAxisRenderTime = TimeSpan.Zero;
        private const double IndicatorMaxHeight = 200.0;

        // ---- HC status popup monitor selection ----

        private bool _loadingPopupMonitor;
        /// <summary>
        /// Device ID for which the stale-condition repair was last offered, so a repeated
        /// SetContext for the same device does not offer it again.
        /// </summary>
        private Guid _staleCheckDoneFor;

        private bool _testAllLedsOn;
        private bool _loadingTrimSpeed;
        private bool _loadingLedLayout;
        private const int BravoAxisCount = 6;

        public BravoConfigView()
        {
            InitializeComponent();
            ThemePalette.PinDark(this);
            DCSExportManager.Services.WindowWorkArea.Attach(this);
            InitializeLedMappings();
            LoadDevices();
            LoadPresets();
            StartAxisPolling();

            Closed += (_, _) =>
            {
                StopAxisPolling();
                // Clean up test mode if it was on
                if (_testAllLedsOn)
                {
                    // Test mode is switched off on close so the LEDs are not left lit. Any
                    // exception is ignored, so a failure here does not surface from the close.
                    try { BravoRuntime.Instance.TestAllLeds(false); } catch { }
                }
            };

            // Initialize HC status popup settings
            var settings = new SettingsStore().LoadUiSettings();
            ChkModePopup.IsChecked = settings.BravoModePopupEnabled;
            BravoModePopup.IsEnabled = settings.BravoModePopupEnabled;
            PopulatePopupMonitors(settings.BravoPopupMonitorIndex);

            // LED layout
            _loadingLedLayout = true;
            // Any value other than false selects index 1 (alternate); only false selects index 0.
            CmbLedLayout.SelectedIndex = settings.BravoAlternateLedLayout != false ? 1 : 0;
            _loadingLedLayout = false;

            // Trim wheel speed: dropdown (1–10).
            // File value larger than 10 is clamped to the biggest option.
            _loadingTrimSpeed = true;
            int trimSpeed = Math.Clamp(settings.BravoTrimWheelSpeed, 1, 10);
            int trimSpeedIndex = 0;
            // Picks the last item whose numeric Tag does not exceed the clamped speed. With tags
            // 1, 2, 5 and 10 and a saved 7, the item tagged 5 wins. Items without a numeric Tag
            // are skipped, and if none qualifies, index 0 stays selected.
            for (int i = 0; i < CmbTrimSpeed.Items.Count; i++)
            {
                if (CmbTrimSpeed.Items[i] is ComboBoxItem item
                    && int.TryParse(item.Tag?.ToString(), out int t) && t <= trimSpeed)
                    trimSpeedIndex = i;
            }
            CmbTrimSpeed.SelectedIndex = trimSpeedIndex;
            _loadingTrimSpeed = false;

        }

        private void PopulatePopupMonitors(int savedIndex)
        {
            // The flag is raised while items are rebuilt and reset in finally, so it clears even
            // when monitor enumeration throws; the exception itself is swallowed.
            _loadingPopupMonitor = true;
            try
            {
                CmbPopupMonitor.Items.Clear();
                var monitors = HcStatusPopup.GetMonitors();
                for (int i = 0; i < monitors.Count; i++)
                {
                    var m = monitors[i];
                    // Each item's Tag is the monitor's position in the GetMonitors list, which is
                    // also the index handed to HcStatusPopup.
                    CmbPopupMonitor.Items.Add(new ComboBoxItem
                    {
                        Content = $"{m.DisplayNumber}{(m.IsPrimary ? " (Primary)" : "")}  {m.Width}x{m.Height}",
                        Tag = i,
                    });
                }
                // When no monitors are reported, a single placeholder item keeps the combo
                // selectable at index 0.
                if (CmbPopupMonitor.Items.Count == 0)
                    CmbPopupMonitor.Items.Add(new ComboBoxItem { Content = "1 (Primary)", Tag = 0 });
                int selected = savedIndex;
                // A saved index outside the current item range, such as 2 when only two items
                // exist, falls back to 0.
                if (selected < 0 || selected >= CmbPopupMonitor.Items.Count) selected = 0;
                CmbPopupMonitor.SelectedIndex = selected;
                // The popup's static index is set together with the combo, so both hold the same
                // value after loading.
                HcStatusPopup.BravoMonitorIndex = selected;
            }
            catch { }
            finally { _loadingPopupMonitor = false; }
        }

        /// <summary>
        /// Chains to the parameterless constructor, so all of its setup, including a first
        /// LoadPresets while the IDs are still Guid.Empty, runs before SetContext.
        /// </summary>
        public BravoConfigView(Guid profileId, Guid deviceId) : this()
        {
            SetContext(profileId, deviceId);
        }

        public void SetContext(Guid profileId, Guid deviceId)
        {
            _profileId = profileId;
            _deviceId = deviceId;
            // Base scope for this device in this profile; the layer store key and all layer-scoped
            // IDs derive from it.
            _baseScopedId = ScopedIds.ForDevice(profileId, deviceId);
            _storeDeviceId = _baseScopedId;

            // Build parent fallback scoped IDs for inheritance
            var chain = Services.ProfileInheritanceService.Instance.GetInheritanceChain(profileId);
            // The first entry of the inheritance chain is skipped, and the rest are scoped to this
            // device in chain order. A chain with one entry or none yields no parents.
            _parentBaseScopedIds = chain.Count > 1
                ? chain.Skip(1).Select(pid => ScopedIds.ForDevice(pid, deviceId)).ToArray()
                : Array.Empty<Guid>();
            _inheritanceScopedIds = _parentBaseScopedIds;

            HcLog.Trace(nameof(BravoConfigView), $"[BravoConfig] SetContext: profileId={profileId}, deviceId={deviceId}, storeDeviceId={_storeDeviceId}");
            UpdateProfileBadge();
            // Runs before RefreshBindingIndicators because it may replace _storeDeviceId and
            // _inheritanceScopedIds with layer-scoped values that the indicators read.
            RefreshLayerSelector();
            LoadPresets();
            RefreshBindingIndicators();
            OfferStaleConditionRepair();
        }

        /// <summary>One-off per device: once the window is idle, offer to repair stale device conditions.</summary>
        private void OfferStaleConditionRepair()
        {
            // Skips an unset device and a device this window has already offered the repair for.
            if (_deviceId == Guid.Empty || _staleCheckDoneFor == _deviceId) return;
            _staleCheckDoneFor = _deviceId;
            var deviceId = _deviceId;
            // Queued at ApplicationIdle so the prompt waits until pending dispatcher work is done.
            // The captured deviceId lets the callback drop out if the context moved to another
            // device in the meantime.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_deviceId != deviceId) return; // context changed while idle
                StaleDeviceConditions.OfferRepair(this, deviceId, deviceId, "Bravo");
                // Indicators are redrawn after the offer, whatever the user chose.
                RefreshBindingIndicators();
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>Show the hanger and profile name being edited.</summary>
        private void UpdateProfileBadge()
        {
            try
            {
                // Loads the whole profile store on each call. The badge reads "Hanger › Profile"
                // when the profile's hanger is found and shows the profile name alone otherwise.
                // It is hidden when the profile is unknown or loading throws.
                var data = new ProfileStore().Load();
                var prof = data.Profiles.FirstOrDefault(p => p.Id == _profileId);
                if (prof != null)
                {
                    var hanger = data.Hangers.FirstOrDefault(h => h.Id == prof.HangerId);
                    ProfileNameText.Text = hanger != null ? hanger.Name + " › " + prof.Name : prof.Name;
                    ProfileBadge.Visibility = Visibility.Visible;
                }
                else
                {
                    ProfileBadge.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                ProfileBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>Get the raw device key for layer store lookups.</summary>
        private string LayerDeviceKey => DeviceLayerStore.KeyFromScopedId(_baseScopedId);

        // ---- Conditional layer UI helpers ----

        private void RefreshLayerConditionUI()
        {
            // With no context yet, neither the condition bar nor the Set Conditions button is
            // offered.
            if (_storeDeviceId == Guid.Empty)
            {
                LayerConditionBar.Visibility = Visibility.Collapsed;
                BtnSetLayer.Visibility = Visibility.Collapsed;
                return;
            }

            string deviceKey = LayerDeviceKey;
            var existingLayer = _layerStore.Load(deviceKey);
            // Only a stored layer with a non-blank ConditionVariable counts as conditioned; a
            // layer with a blank variable is shown as if there were no layer.
            if (existingLayer != null && !string.IsNullOrWhiteSpace(existingLayer.ConditionVariable))
            {
                // Has conditions: show summary bar, hide Set Conditions
                LayerConditionBar.Visibility = Visibility.Visible;
                BtnSetLayer.Visibility = Visibility.Collapsed;
                LayerConditionSummary.Text = DeviceLayerStore.GetConditionSummary(existingLayer);
                ChkLayerEnabled.IsChecked = existingLayer.Enabled;
            }
            else
            {
                // No conditions: hide bar, show Set Conditions
                LayerConditionBar.Visibility = Visibility.Collapsed;
                BtnSetLayer.Visibility = Visibility.Visible;
            }
        }

        private void BtnLayerEdit_Click(object sender, RoutedEventArgs e)
        {
            var config = _layerStore.LoadConfig(LayerDeviceKey);
            // With no layers configured, the click opens the layer manager instead of the
            // condition editor.
            if (config == null || config.Layers.Count == 0)
            {
                BtnManageLayers_Click(sender, e);
                return;
            }
            string deviceKey = LayerDeviceKey;
            var existing = _layerStore.Load(deviceKey);
            var dialog = new UnifiedConditionEditorDialog(_deviceId,
                existing?.ConditionVariable, existing?.ConditionOperator, existing?.ConditionValue) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                // Yes maps to ButtonsOnly, and any other result, including closing the box, maps
                // to ButtonsAndAxes.
                var mode = CustomMessageBox.Show(this,
                    "Which inputs should this layer condition gate?\n\nYes = Buttons Only: Axes always pass through, only buttons and encoders are gated.\n\nNo = All Inputs: Both buttons and axes are gated by this condition.",
                    "Layer Mode", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes
                    ? DeviceLayerStore.LayerMode.ButtonsOnly
                    : DeviceLayerStore.LayerMode.ButtonsAndAxes;
                // Enabled carries over from the existing layer, and a new layer starts enabled.
                var layer = new DeviceLayerStore.DeviceLayer
                {
                    DeviceKey = deviceKey,
                    ConditionVariable = dialog.ResultVariable,
                    ConditionOperator = dialog.ResultOperator,
                    ConditionValue = dialog.ResultValue,
                    Mode = mode,
                    Enabled = existing?.Enabled ?? true,
                };
                _layerStore.Save(layer);
                // Invalidation follows every save or delete so DeviceLayerGate does not keep
                // gating with the previous condition.
                DeviceLayerGate.InvalidateCache(deviceKey);
                RefreshLayerConditionUI();
            }
        }

        private void BtnLayerClear_Click(object sender, RoutedEventArgs e)
        {
            string deviceKey = LayerDeviceKey;
            if (CustomMessageBox.Show(this, "Remove the layer condition from this device?",
                "Clear Layer Condition", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _layerStore.Delete(deviceKey);
                DeviceLayerGate.InvalidateCache(deviceKey);
                RefreshLayerConditionUI();
            }
        }

        private void ChkLayerEnabled_Changed(object sender, RoutedEventArgs e)
        {
            string deviceKey = LayerDeviceKey;
            var layer = _layerStore.Load(deviceKey);
            // Nothing is created when no layer is stored; the checkbox only toggles an existing
            // layer.
            if (layer != null)
            {
                layer.Enabled = ChkLayerEnabled.IsChecked == true;
                _layerStore.Save(layer);
                DeviceLayerGate.InvalidateCache(deviceKey);
            }
        }

        // ── Layer selector for per-layer binding editing ──

        /// <summary>Show/hide layer selector dropdown.</summary>
        private void RefreshLayerSelector()
        {
            var config = _layerStore.LoadConfig(LayerDeviceKey);
            bool hasLayers = config != null && config.Layers.Count > 0;

            // Without layers, editing falls back to the base scope and its parent scopes, and the
            // single-condition bar takes over.
            if (!hasLayers)
            {
                LayerSelectorPanel.Visibility = Visibility.Collapsed;
                LayerInfoText.Visibility = Visibility.Collapsed;
                _activeEditingLayer = null;
                _storeDeviceId = _baseScopedId;
                _inheritanceScopedIds = _parentBaseScopedIds;
                RefreshLayerConditionUI();
                return;
            }

            // Hide the simple layer condition bar when device has multiple layers
            LayerConditionBar.Visibility = Visibility.Collapsed;
            BtnSetLayer.Visibility = Visibility.Collapsed;

            LayerSelectorPanel.Visibility = Visibility.Visible;
            LayerInfoText.Visibility = Visibility.Visible;

            var items = new List<LayerComboItem>();
            var activeLayer = _activeEditingLayer;
            int selectedIndex = 0;

            // Layers are listed by Order. The previously edited layer is reselected by Id, and if
            // it no longer exists the first layer is used.
            foreach (var layer in config!.Layers.OrderBy(l => l.Order))
            {
                var item = new LayerComboItem
                {
                    Layer = layer,
                    DisplayName = DeviceLayerStore.GetLayerDisplayName(layer),
                };
                items.Add(item);
                if (activeLayer != null && layer.Id == activeLayer.Id)
                    selectedIndex = items.Count - 1;
            }

            // The handler is detached while the source and index are set, so these assignments do
            // not trigger SwitchToLayer; it is then called once explicitly.
            CmbLayerSelector.SelectionChanged -= CmbLayerSelector_SelectionChanged;
            CmbLayerSelector.ItemsSource = items;
            CmbLayerSelector.SelectedIndex = selectedIndex;
            CmbLayerSelector.SelectionChanged += CmbLayerSelector_SelectionChanged;

            // items is non-empty here because hasLayers was true, so selectedIndex is always
            // valid.
            SwitchToLayer(items[selectedIndex].Layer);
        }

        private void SwitchToLayer(DeviceLayerStore.DeviceLayer layer)
        {
            _activeEditingLayer = layer;
            // Combine layer scoping with device conditions (e.g. "When LVar 0")
            // so bindings are precisely scoped to this layer + condition.
            // Because each condition gets its own scoped ID, we naturally get per-LVar/per-value layers.
            _inheritanceScopedIds = DeviceLayerStore.BuildFallbackScopedIds(_baseScopedId, _parentBaseScopedIds, layer, true);
            if (layer == null)
            {
                _storeDeviceId = _baseScopedId;
                LayerInfoText.Text = "";
            }
            else
            {
                _storeDeviceId = DeviceLayerStore.GetLayerScopedId(_baseScopedId, layer);
                string condSummary = DeviceLayerStore.GetConditionSummary(layer);
                string modeSummary = layer.Mode == DeviceLayerStore.LayerMode.ButtonsOnly ? "Buttons Only" : "Buttons + Axes";
                // There are three texts: a default layer with a condition, a default layer without
                // one, and a named layer with its condition and mode summaries.
                LayerInfoText.Text = layer.IsDefault
                    ? !string.IsNullOrWhiteSpace(layer.ConditionVariable) ? "Editing: Default layer (conditional)" : "Editing: Default layer (fallback — activates when no other layer matches)"
                    : $"Editing: {layer.Name} — {condSummary} — {modeSummary}";
            }
            RefreshBindingIndicators();
        }

        private void CmbLayerSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbLayerSelector.SelectedItem is LayerComboItem item)
                SwitchToLayer(item.Layer);
        }

        private void BtnManageLayers_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new DeviceLayerManagerDialog(_baseScopedId, _deviceId, LayerDeviceKey, DEVICE_NAME) { Owner = this };
            dialog.ShowDialog();
            // The layer gate and selector are refreshed only when the dialog reports a change.
            if (dialog.WasModified)
            {
                DeviceLayerGate.InvalidateCache(LayerDeviceKey);
                RefreshLayerSelector();
            }
        }

        /// <summary>Check if a binding is a deliberate empty override shadowing a parent binding for this (child layer) element.</summary>
        private bool IsButtonBlocked(int buttonIndex)
        {
            // An element is blocked when its own entry in the active scope is Cleared and an
            // inherited binding exists, meaning the blank hides a parent binding.
            var own = _buttonStore.Load(_storeDeviceId, buttonIndex);
            return own != null && own.Cleared && LoadInheritedButtonBindingOnly(buttonIndex) != null;
        }

        private bool IsAxisBlocked(int axisIndex)
        {
            var own = _axisStore.Load(_storeDeviceId, axisIndex);
            return own != null && own.Cleared && LoadInheritedAxisBindingOnly(axisIndex) != null;
        }

        /// <summary>The parent-fallback candidates decide whether a LED layer element is an empty override.</summary>
        private bool HasInheritedLedBinding(BravoLedBindingStore ledStore, string ledId)
        {
            // Index 0 of the candidates is skipped, so only parent scopes are checked. A parent
            // entry that is itself Cleared does not count.
            var candidates = BuildLedScopedCandidates();
            for (int i = 1; i < candidates.Count; i++)
            {
                var inherited = ledStore.GetOwnBinding(candidates[i], ledId);
                if (inherited != null && !inherited.Cleared) return true;
            }
            return false;
        }

        /// <summary>A LED binding keyed by (scoped ID, led ID) — the candidates are the active layer, then its parents.</summary>
        private bool IsLedBlocked(BravoLedBindingStore ledStore, IReadOnlyList<Guid> candidates, string ledId)
        {
            // Uses the same parent test as HasInheritedLedBinding, but applies it only when the
            // active scope's own entry is Cleared, and takes the candidate list from the caller.
            var own = ledStore.GetOwnBinding(_storeDeviceId, ledId);
            if (own == null || !own.Cleared) return false;
            for (int i = 1; i < candidates.Count; i++)
            {
                var inherited = ledStore.GetOwnBinding(candidates[i], ledId);
                if (inherited != null && !inherited.Cleared) return true;
            }
            return false;
        }

        private ButtonBindingStore.ButtonBinding? LoadButtonWithInheritance(int buttonIndex)
        {
            // An own entry always ends the search: a Cleared one returns null and masks every
            // parent. Otherwise the first scope in _inheritanceScopedIds with any entry wins, and
            // that entry is returned as stored, Cleared flag included.
            var own = _buttonStore.Load(_storeDeviceId, buttonIndex);
            if (own != null)
                return own.Cleared ? null : own;
            for (int i = 0; i < _inheritanceScopedIds.Length; i++)
            {
                var inherited = _buttonStore.Load(_inheritanceScopedIds[i], buttonIndex);
                if (inherited != null)
                    return inherited;
            }
            return null;
        }

        private AxisBindingStore.AxisBinding? LoadAxisWithInheritance(int axisIndex)
        {
            // Uses the same resolution order as LoadButtonWithInheritance, applied to axis
            // bindings.
            var own = _axisStore.Load(_storeDeviceId, axisIndex);
            if (own != null)
                return own.Cleared ? null : own;
            for (int i = 0; i < _inheritanceScopedIds.Length; i++)
            {
                var inherited = _axisStore.Load(_inheritanceScopedIds[i], axisIndex);
                if (inherited != null)
                    return inherited;
            }
            return null;
        }

        private (ButtonBindingStore.ButtonBinding? binding, bool isInherited) ResolveButtonForDisplay(int buttonIndex)
        {
            // An own entry reports isInherited false. For the first inherited entry found, a
            // Cleared one gives (null, false) and stops the search, and any other gives (binding,
            // true). For example, no own entry, a Cleared first parent and a bound second parent
            // yields (null, false).
            var own = _buttonStore.Load(_storeDeviceId, buttonIndex);
            if (own != null)
                return (own.Cleared ? null : own, false);
            for (int i = 0; i < _inheritanceScopedIds.Length; i++)
            {
                var inherited = _buttonStore.Load(_inheritanceScopedIds[i], buttonIndex);
                if (inherited != null)
                    return (inherited.Cleared ? null : inherited, !inherited.Cleared);
            }
            return (null, false);
        }
    }
}
