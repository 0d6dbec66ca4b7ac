/*
 * Window that edits one profile's settings for an RMP device: frequency display bindings, LED
 * bindings, per-mode definitions, brightness, aircraft presets, a device layer condition, and
 * button and encoder bindings. The constructor resolves the profile inheritance chain once, loads
 * the nearest enabled RmpState into _config and fills the controls. On Loaded it indexes the
 * tagged panel Borders and colours each by whether its binding is the profile's own or inherited.
 * Edits to _config stay in memory and set _hasChanges until SaveConfiguration writes them, while
 * button bindings, layer conditions and preset files are written as soon as their dialogs or
 * buttons confirm. _isLoading stops control-change handlers from treating programmatic control
 * fills as user edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.WingFlex;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.WingFlex;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Views.WingFlex
{
    public partial class WingFlexRmpConfigView : Window
    {
        /// <summary>
        /// Profile being edited; every write in this window (RMP state, button bindings, layer)
        /// targets this id, even when the displayed data came from an ancestor.
        /// </summary>
        private readonly System.Guid _profileId;
        /// <summary>
        /// Fixed device id combined with a profile id through ScopedIds.ForDevice to key this
        /// device's button bindings, and used in string form to build the layer key.
        /// </summary>
        private readonly Guid _deviceGuid = Guid.Parse("57494E47-464C-4558-524D-500000000002");
        /// <summary>
        /// Layer conditions are read and written directly through this store, independent of
        /// _config and of the Save button.
        /// </summary>
        private readonly Services.ControlBindings.DeviceLayerStore _layerStore = new Services.ControlBindings.DeviceLayerStore();
        /// <summary>
        /// Holds RmpState per profile id; LoadResolvedConfig reads it for the profile and its
        /// ancestors, SaveConfiguration writes it for _profileId.
        /// </summary>
        private readonly WingFlexRmpBindingsStore _store;
        /// <summary>
        /// Button and encoder bindings keyed by a device-scoped id and an input index; shared by
        /// highlights, summaries, the binding dialog, export and import.
        /// </summary>
        private readonly ButtonBindingStore _buttonStore;
        /// <summary>
        /// Working copy edited by every handler; it may be an ancestor's loaded state or a preset
        /// file's contents, and it is replaced wholesale by LoadUserPreset and import.
        /// </summary>
        private WingFlexRmpBindingsStore.RmpState _config;
        /// <summary>
        /// Starts true so that change events raised while InitializeComponent and the constructor
        /// fill sliders and the preset combo are ignored; the constructor clears it when loading is
        /// done.
        /// </summary>
        private bool _isLoading = true;
        /// <summary>
        /// Set by every in-memory edit and by button binding edits; read only by CloseButton_Click
        /// to offer saving, and cleared only by a successful save.
        /// </summary>
        private bool _hasChanges = false;
        /// <summary>
        /// Display-only flags set by LoadResolvedConfig; they pick the status message in
        /// LoadConfiguration and have no effect on where data is saved.
        /// </summary>
        private bool _configInherited;
        private string? _inheritedFromName;
        /// <summary>
        /// Ancestor profiles' device-scoped ids, nearest ancestor first; empty when the profile has
        /// no parents, which makes inherited lookups return null.
        /// </summary>
        private Guid[] _inheritanceScopedIds = Array.Empty<Guid>();

        /// <summary>
        /// Maps a panel element's Tag to its button index in _buttonStore. Tags missing here are
        /// ignored by the binding dialog and the highlight pass. Indices 25 to 28 are absent
        /// because EncoderMap uses them, and 29 appears both as button:ident and as each encoder's
        /// PowerIndex.
        /// </summary>
        private readonly Dictionary<string, int> ButtonMap = new()
        {
            { "button:transfer", 1 }, { "button:vhf1", 2 }, { "button:vhf2", 3 }, { "button:vhf3", 4 },
            { "button:load", 5 }, { "button:hf1", 6 }, { "button:hf2", 7 }, { "button:atc", 8 },
            { "button:nav", 9 }, { "button:vor", 10 }, { "button:ils", 11 }, { "button:gls", 12 },
            { "button:mls", 13 }, { "button:adf", 14 }, { "button:atc_msg", 15 }, { "button:auto_land", 16 },
            { "button:power_on", 17 }, { "button:power_off", 18 }, { "button:mode_stby", 19 },
            { "button:mode_on", 20 }, { "button:mode_auto", 21 }, { "button:tcas_stby", 22 },
            { "button:tcas_ta", 23 }, { "button:tcas_tara", 24 }, { "button:ident", 29 }, { "button:sel", 30 },
        };
        // Panel button borders are indexed once, together with their original
        // local border brush/thickness, so clearing a highlight can restore
        // them instead of forcing a hardcoded color/size.
        private readonly Dictionary<string, Border> _panelButtons = new();
        /// <summary>
        /// Values come from ReadLocalValue, so an entry holds DependencyProperty.UnsetValue when
        /// the XAML set no local value; RefreshButtonHighlights treats that as a cue to clear
        /// rather than set.
        /// </summary>
        private readonly Dictionary<string, (object Brush, object Thickness)> _panelButtonDefaults = new();
        /// <summary>
        /// Indexing walks the visual tree, which is only complete after the window has loaded, so
        /// it is done lazily on the first highlight pass.
        /// </summary>
        private bool _panelIndexed;

        /// <summary>
        /// Each encoder tag maps to the three indices handed to the encoder dialog; StateIndex is
        /// also the index whose Short action the summary reads back.
        /// </summary>
        private readonly Dictionary<string, (int StateIndex, int DotIndex, int PowerIndex)> EncoderMap = new()
        {
            { "encoder:freq_upper", (25, 26, 29) },
            { "encoder:freq_lower", (27, 28, 29) },
        };

        /// <summary>
        /// Counts a binding as active when at least one of Short, Long or Release has a Kind other
        /// than None. Sequences, step lists and conditional actions are not inspected, so a press
        /// configured purely as a sequence with a None spec reports false here.
        /// </summary>
        private static bool HasActions(ButtonBindingStore.ButtonBinding? b)
        {
            if (b == null) return false;
            return (b.Short != null && b.Short.Kind != ButtonBindingStore.ActionKind.None)
                || (b.Long != null && b.Long.Kind != ButtonBindingStore.ActionKind.None)
                || (b.Release != null && b.Release.Kind != ButtonBindingStore.ActionKind.None);
        }

        /// <summary>
        /// Loads a parent profile's binding for this button by walking the
        /// inheritance chain (scoped ids precomputed in the constructor),
        /// returning the nearest ancestor's binding.
        /// </summary>
        private ButtonBindingStore.ButtonBinding? LoadInheritedButtonBinding(int index)
        {
            // Walks nearest ancestor first and stops at the first non-null result. A stored
            // binding with no actions still ends the walk, because only null is skipped; callers
            // then apply HasActions to decide whether it counts.
            foreach (var id in _inheritanceScopedIds)
            {
                var b = _buttonStore.Load(id, index);
                if (b != null) return b;
            }
            return null;
        }

        public WingFlexRmpConfigView(System.Guid profileId)
        {
            // InitializeComponent must run first because every later step writes to named controls
            // created by the XAML.
            InitializeComponent();
            Helpers.ThemePalette.PinDark(this);
            _profileId = profileId;
            // The first chain entry is treated as the profile itself and skipped, so with a chain
            // of child, parent, grandparent the scoped ids are built for parent then grandparent;
            // a chain of one or zero gives an empty array.
            var chain = Services.ProfileInheritanceService.Instance.GetInheritanceChain(profileId);
            _inheritanceScopedIds = chain.Count > 1 ? chain.Skip(1).Select(pid => ScopedIds.ForDevice(pid, _deviceGuid)).ToArray() : Array.Empty<Guid>();
            _store = new WingFlexRmpBindingsStore();
            _buttonStore = new ButtonBindingStore();
            // _config must be resolved before LoadConfiguration, which fills sliders, texts and
            // the preset combo from it.
            _config = LoadResolvedConfig(profileId);
            RefreshLayerConditionUI();
            LoadConfiguration();
            // Cleared only after both UI fills, so the slider and preset handlers that fired
            // during construction did nothing.
            _isLoading = false;
            // Highlights are deferred to Loaded because IndexPanelButtons needs the realised
            // visual tree, which does not exist yet in the constructor.
            Loaded += (_, _) => RefreshButtonHighlights();
        }

        /// <summary>
        /// If this profile has its own RMP config, use it; otherwise walk up the
        /// inheritance chain and use the first (nearest) ancestor that has one.
        /// Recorded on <see cref="_configInherited"/>/<see cref="_inheritedFromName"/> for
        /// display only. Saving writes this <c>RmpState</c> to the opened
        /// profile's own store.
        /// </summary>
        private WingFlexRmpBindingsStore.RmpState LoadResolvedConfig(System.Guid profileId)
        {
            // The Enabled flag alone decides whether a profile counts as having its own
            // configuration; a saved but disabled state is passed over in favour of an ancestor's.
            var own = _store.Load(profileId);
            if (own.Enabled)
            {
                _configInherited = false;
                _inheritedFromName = null;
                return own;
            }
            // The profile itself is skipped by id comparison, so its position in the chain does
            // not matter. Ancestors are tried in chain order and the first enabled one wins.
            foreach (var ancestorId in Services.ProfileInheritanceService.Instance.GetInheritanceChain(profileId))
            {
                if (ancestorId == profileId) continue;
                var ancestor = _store.Load(ancestorId);
                if (ancestor.Enabled)
                {
                    _configInherited = true;
                    // The name may be null when the cache has no such profile; LoadConfiguration
                    // then shows "parent" in its place.
                    _inheritedFromName = Services.Caching.ProfileDataCache.Instance.GetProfile(ancestorId)?.Name;
                    return ancestor;
                }
            }
            // No enabled state anywhere in the chain: the profile's own, disabled state is
            // returned so edits still start from what it has stored.
            _configInherited = false;
            _inheritedFromName = null;
            return own;
        }

        private void LoadConfiguration()
        {
            // Set here as well as by the constructor because preset handlers call this method
            // later, when the flag is false; without it the slider assignments would mark changes
            // and push brightness to the device.
            _isLoading = true;
            try
            {
                // LoadPresets rebuilds the combo and reselects the current preset; the flag above
                // keeps that selection from re-applying the preset.
                LoadPresets();
                UpdateFreqBindingText(ActiveFreqText, "active");
                UpdateFreqBindingText(StbyFreqText, "stby");
                // Assigning a slider raises BrightnessSlider_Changed, which returns early while
                // _isLoading is true.
                LcdBrightnessSlider.Value = _config.LcdBrightness;
                BgBrightnessSlider.Value = _config.BackgroundBrightness;
                UpdateBindingSummary();
                StatusText.Text = _configInherited
                    ? $"Showing inherited configuration from \"{_inheritedFromName ?? "parent"}\" — edit any field to make it this profile's own copy"
                    : "Configuration loaded";
            }
            catch (Exception ex)
            {
                // An exception stops the refresh partway, so controls filled before the failure
                // keep their new values and later ones keep their old values.
                StatusText.Text = $"Error loading: {ex.Message}";
            }
            // Placed after the try/catch so the flag is cleared whether loading succeeded or
            // threw.
            _isLoading = false;
        }

        private void RefreshButtonHighlights()
        {
            // The one-time index captures each border's original local values before any highlight
            // pass changes them, which the restore branch below depends on.
            if (!_panelIndexed)
            {
                IndexPanelButtons(this);
                _panelIndexed = true;
            }
            // Bindings are looked up under this profile's device-scoped id; inherited ones are
            // found through _inheritanceScopedIds.
            var scopedId = ScopedIds.ForDevice(_profileId, _deviceGuid);
            foreach (var kvp in _panelButtons)
            {
                if (!ButtonMap.TryGetValue(kvp.Key, out var idx)) continue;
                var btnBorder = kvp.Value;
                // For example, if index 2 has no own binding and the parent stores a Short
                // SimConnect action there, hasOwn is false, effective is the parent's binding,
                // hasInherited is true and the border gets the blue inherited style.
                var stored = _buttonStore.Load(scopedId, idx);
                var hasOwn = HasActions(stored);
                var effective = hasOwn ? stored : LoadInheritedButtonBinding(idx);
                var hasInherited = !hasOwn && HasActions(effective);
                if (hasOwn)
                {
                    // Has its own active binding on this profile.
                    btnBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(192, 64, 0));
                    // Own bindings take precedence, so a button configured both here and on a
                    // parent shows as own.
                    btnBorder.BorderThickness = new Thickness(2);
                }
                else if (hasInherited)
                {
                    // Configured but on a parent profile.
                    btnBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 153, 204));
                    // Same thickness as the own style so the two states differ only by colour.
                    btnBorder.BorderThickness = new Thickness(2);
                }
                else
                {
                    // Undo whatever a previous highlight pass set, back to the
                    // panel element's original local border brush/thickness.
                    if (_panelButtonDefaults.TryGetValue(kvp.Key, out var def))
                    {
                        // ClearValue removes the local value so the style or default value applies
                        // again; an explicit value captured at index time is written back with
                        // SetValue instead.
                        if (ReferenceEquals(def.Brush, DependencyProperty.UnsetValue))
                            btnBorder.ClearValue(Border.BorderBrushProperty);
                        else
                            btnBorder.SetValue(Border.BorderBrushProperty, def.Brush);
                        if (ReferenceEquals(def.Thickness, DependencyProperty.UnsetValue))
                            btnBorder.ClearValue(Border.BorderThicknessProperty);
                        else
                            btnBorder.SetValue(Border.BorderThicknessProperty, def.Thickness);
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first walk over the visual tree. Matching Borders are still descended into, so
        /// nested tagged borders are also found; the first border seen for a tag keeps it and later
        /// duplicates are ignored.
        /// </summary>
        private void IndexPanelButtons(DependencyObject node)
        {
            if (node == null) return;
            int n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                // Only string tags starting with "button:" are collected, so display, encoder and
                // LED elements are never highlighted.
                if (child is Border b && b.Tag is string tag && tag.StartsWith("button:") && !_panelButtons.ContainsKey(tag))
                {
                    _panelButtons[tag] = b;
                    // Read before any highlight is applied; storing the brush after highlighting
                    // would make the highlight colour the "default".
                    _panelButtonDefaults[tag] = (b.ReadLocalValue(Border.BorderBrushProperty),
                        b.ReadLocalValue(Border.BorderThicknessProperty));
                }
                IndexPanelButtons(child);
            }
        }

        /// <summary>
        /// Shows the bound source name, or a placeholder when the key is missing or its SourceName
        /// is empty. For SourceType "SimVar", SourceName "COM ACTIVE FREQUENCY:1", Units "mhz" and
        /// Multiplier 1 the tooltip reads "SimVar: COM ACTIVE FREQUENCY:1 (mhz)"; with Multiplier
        /// 1000 it gains " × 1000".
        /// </summary>
        private void UpdateFreqBindingText(TextBlock textBlock, string targetKey)
        {
            if (_config.FrequencyBindings.TryGetValue(targetKey, out var binding) && !string.IsNullOrEmpty(binding.SourceName))
            {
                textBlock.Text = binding.SourceName;
                textBlock.FontSize = 12;
                textBlock.ToolTip = $"{binding.SourceType}: {binding.SourceName}{(string.IsNullOrEmpty(binding.Units) ? "" : $" ({binding.Units})")}{(binding.Multiplier != 1 ? $" × {binding.Multiplier}" : "")}";
            }
            else
            {
                textBlock.Text = "Not configured";
                textBlock.FontSize = 12;
                textBlock.ToolTip = null;
            }
        }

        private void UpdateBindingSummary()
        {
            // Both summary panels are cleared and rebuilt from scratch, so calling this repeatedly
            // does not accumulate rows.
            FrequencyBindingsSummary.Children.Clear();
            // One grey "(not configured)" row per display target, turned light grey with the
            // source when a binding with a non-empty SourceName exists.
            foreach (var (key, label) in new[] { ("active", "ACTIVE"), ("stby", "STBY") })
            {
                var text = "(not configured)";
                var color = Color.FromRgb(136, 136, 136);
                if (_config.FrequencyBindings.TryGetValue(key, out var binding) && !string.IsNullOrEmpty(binding.SourceName))
                {
                    text = $"{binding.SourceType}: {binding.SourceName}";
                    color = Color.FromRgb(221, 221, 221);
                }
                FrequencyBindingsSummary.Children.Add(new TextBlock
                {
                    Text = $"{label}: {text}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(color),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }

            // Encoder summaries read button bindings rather than _config, because encoder actions
            // are stored in _buttonStore under the encoder's StateIndex.
            EncoderBindingsSummary.Children.Clear();
            var scopedId = ScopedIds.ForDevice(_profileId, _deviceGuid);
            foreach (var (key, label) in new[] { ("encoder:freq_upper", "UPPER (Coarse)"), ("encoder:freq_lower", "LOWER (Fine)") })
            {
                var text = "(not configured)";
                var color = Color.FromRgb(136, 136, 136);
                if (EncoderMap.TryGetValue(key, out var ids))
                {
                    var stored = _buttonStore.Load(scopedId, ids.StateIndex);
                    // Only the Short action of the StateIndex binding is considered for encoders;
                    // Long, Release and sequences do not affect this summary.
                    var hasOwn = stored?.Short is { Kind: not ButtonBindingStore.ActionKind.None };
                    var effective = hasOwn ? stored : LoadInheritedButtonBinding(ids.StateIndex);
                    var hasInherited = !hasOwn && effective?.Short is { Kind: not ButtonBindingStore.ActionKind.None };
                    if (effective?.Short is { Kind: not ButtonBindingStore.ActionKind.None })
                    {
                        var sa = effective.Short;
                        // Shows the SimEvent if set, else the keyboard chord, else a generic
                        // "Configured".
                        text = sa.SimEvent ?? sa.KeyboardChord ?? "Configured";
                        // Keeps the row within 30 characters: a 40-character event name becomes
                        // its first 27 characters plus "...", exactly 30.
                        if (text.Length > 30) text = text[..27] + "...";
                        if (hasInherited) text += "  (inherited)";
                        // Inherited rows use the same blue as inherited button highlights.
                        color = hasInherited ? Color.FromRgb(0, 153, 204) : Color.FromRgb(221, 221, 221);
                    }
                }
                EncoderBindingsSummary.Children.Add(new TextBlock
                {
                    Text = $"{label}: {text}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(color),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged from any area that does not handle the
            // mouse-down itself.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // The glyph reflects the action the button will perform next, swapping between the two
            // symbols with each state change.
            if (WindowState == WindowState.Maximized) { WindowState = WindowState.Normal; MaximizeGlyph.Text = "▢"; }
            else { WindowState = WindowState.Maximized; MaximizeGlyph.Text = "❐"; }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Yes saves then closes, No closes and discards in-memory edits, Cancel keeps the
            // window open; without pending changes the window closes at once.
            if (_hasChanges)
            {
                var result = CustomMessageBox.Show(this, "You have unsaved changes. Save before closing?",
                    "Unsaved Changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) SaveConfiguration();
                else if (result == MessageBoxResult.Cancel) return;
            }
            Close();
        }

        /// <summary>
        /// Recomputed on each access from the profile id and the device id in "D" format, so every
        /// layer operation here uses the same key.
        /// </summary>
        private string LayerDeviceKey => Services.ControlBindings.DeviceLayerStore.KeyFromProfileDevice(_profileId, _deviceGuid.ToString("D"));

        /// <summary>
        /// The condition bar is shown only when a stored layer has a non-blank condition variable;
        /// otherwise the "set layer" button is offered instead.
        /// </summary>
        private void RefreshLayerConditionUI()
        {
            var devKey = LayerDeviceKey;
            var layer = _layerStore.Load(devKey);
            if (layer != null && !string.IsNullOrWhiteSpace(layer.ConditionVariable))
            {
                LayerConditionBar.Visibility = Visibility.Visible;
                BtnSetLayer.Visibility = Visibility.Collapsed;
                LayerConditionSummary.Text = Services.ControlBindings.DeviceLayerStore.GetConditionSummary(layer);
                // Reflects the stored Enabled flag in the checkbox.
                ChkLayerEnabled.IsChecked = layer.Enabled;
            }
            else
            {
                LayerConditionBar.Visibility = Visibility.Collapsed;
                BtnSetLayer.Visibility = Visibility.Visible;
            }
        }

        private void BtnLayerEdit_Click(object sender, RoutedEventArgs e)
        {
            var devKey = LayerDeviceKey;
            var existing = _layerStore.Load(devKey);
            // The editor is prefilled with the existing condition when there is one; with no layer
            // stored all three values are null.
            var editor = new UnifiedConditionEditorDialog(Guid.Empty, existing?.ConditionVariable,
                existing?.ConditionOperator, existing?.ConditionValue) { Owner = this };
            if (editor.ShowDialog() == true)
            {
                // Device-level layers: Buttons-only or All
                var modeResult = CustomMessageBox.Show(this, "Which inputs should this layer condition gate?\n\nYes = Buttons Only\nNo = All Inputs",
                    "Layer Mode", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Any answer other than Yes selects ButtonsAndAxes.
                var mode = modeResult == MessageBoxResult.Yes ? Services.ControlBindings.DeviceLayerStore.LayerMode.ButtonsOnly : Services.ControlBindings.DeviceLayerStore.LayerMode.ButtonsAndAxes;
                var newLayer = new Services.ControlBindings.DeviceLayerStore.DeviceLayer
                {
                    DeviceKey = devKey, ConditionVariable = editor.ResultVariable,
                    ConditionOperator = editor.ResultOperator, ConditionValue = editor.ResultValue,
                    Mode = mode, Enabled = existing?.Enabled ?? true,
                };
                // Saved immediately, independent of the window's Save button and _hasChanges.
                _layerStore.Save(newLayer);
                // Invalidated after each write so DeviceLayerGate does not keep using an entry
                // cached for this key.
                Services.ControlBindings.DeviceLayerGate.InvalidateCache(devKey);
                RefreshLayerConditionUI();
            }
        }

        private void BtnLayerClear_Click(object sender, RoutedEventArgs e)
        {
            var devKey = LayerDeviceKey;
            if (CustomMessageBox.Show(this, "Remove the layer condition from this device?", "Clear Layer Condition",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Deletion is immediate and cannot be undone by closing without saving.
                _layerStore.Delete(devKey);
                Services.ControlBindings.DeviceLayerGate.InvalidateCache(devKey);
                RefreshLayerConditionUI();
            }
        }

        private void ChkLayerEnabled_Changed(object sender, RoutedEventArgs e)
        {
            // The checkbox only updates an existing layer; when none is stored the change is
            // ignored.
            var devKey = LayerDeviceKey;
            var layer = _layerStore.Load(devKey);
            if (layer != null)
            {
                layer.Enabled = ChkLayerEnabled.IsChecked == true;
                _layerStore.Save(layer);
                Services.ControlBindings.DeviceLayerGate.InvalidateCache(devKey);
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e) => SaveConfiguration();

        /// <summary>
        /// Writes _config to the opened profile's own store, so a configuration shown as inherited
        /// becomes this profile's copy here. Button bindings are not part of this write. After a
        /// successful write the runtime is asked to reload; on failure _hasChanges stays set.
        /// </summary>
        private void SaveConfiguration()
        {
            try
            {
                _store.Save(_profileId, _config);
                _hasChanges = false;
                StatusText.Text = "Configuration saved";
                Services.WingFlex.WingFlexRmpRuntime.Instance.ReloadConfig();
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Error saving: {ex.Message}";
                CustomMessageBox.Show(this, $"Failed to save configuration: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shared by both sliders; it reads both values whichever one changed. The cast truncates,
        /// so 127.8 becomes 127.
        /// </summary>
        private void BrightnessSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isLoading) return;
            _config.LcdBrightness = (int)LcdBrightnessSlider.Value;
            _config.BackgroundBrightness = (int)BgBrightnessSlider.Value;
            _hasChanges = true;
            try
            {
                // Pushes the values to the device for live preview before they are saved; any
                // failure, such as no device connected, is swallowed.
                Services.WingFlex.WingFlexRmpRuntime.Instance.PushBrightness(_config.LcdBrightness, _config.BackgroundBrightness);
            }
            catch { /* ignore if device not connected */ }
        }

        // ========== PANEL ELEMENT CLICK HANDLERS ==========

        private void DisplayElement_Click(object sender, MouseButtonEventArgs e)
        {
            // Elements without a string Tag are ignored. A tag of "display:active" becomes
            // "active", matching the FrequencyBindings keys "active" and "stby".
            if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
            // Single-click on displays opens frequency binding
            var targetKey = tag.Replace("display:", "");
            ConfigureFrequencyBinding(targetKey);
        }

        private void ButtonElement_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
            // The tag is passed as is; OpenButtonBindingDialog ignores tags not in ButtonMap.
            OpenButtonBindingDialog(tag);
        }

        private void EncoderElement_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
            // Unknown encoder tags are ignored by OpenEncoderBindingDialog.
            OpenEncoderBindingDialog(tag);
        }

        private void LedElement_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
            // The full tag is used as the LED binding key, unlike display tags whose prefix is
            // removed.
            ConfigureLedBinding(tag);
        }

        private void ModeElement_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
            // "button:vhf1" becomes the mode key "VHF1"; the upper-cased key indexes
            // _config.Modes.
            var modeKey = tag.Replace("button:", "").ToUpperInvariant();
            OpenModeEditor(modeKey);
            // Marks the right-click handled so it does not bubble to parent elements' handlers.
            e.Handled = true;
        }

        private void OpenModeEditor(string modeKey)
        {
            // A missing mode yields a fresh definition used only to prefill the form; nothing is
            // stored unless Save is pressed.
            _config.Modes.TryGetValue(modeKey, out var existing);
            existing ??= new() { ModeName = modeKey };

            // The dialog is built entirely in code; its DialogResult is set by the three buttons
            // below.
            var dlg = new Window
            {
                Title = $"Edit Mode: {modeKey}",
                Width = 520, Height = 780,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                ResizeMode = ResizeMode.NoResize
            };

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(16)
            };

            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            var labelBrush = new SolidColorBrush(Color.FromRgb(204, 204, 204));
            var headerBrush = new SolidColorBrush(Color.FromRgb(170, 170, 170));
            // Appends a label and a text box to the stack in call order, so the order of calls
            // defines the form layout; a null value shows as empty.
            TextBox AddField(string label, string value)
            {
                stack.Children.Add(new TextBlock { Text = label, Foreground = labelBrush, FontSize = 11, Margin = new Thickness(0, 8, 0, 2) });
                var tb = new TextBox
                {
                    Text = value ?? "", FontSize = 12, Padding = new Thickness(4, 3, 4, 3),
                    Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                    Foreground = new SolidColorBrush(Color.FromRgb(238, 238, 238)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85))
                };
                stack.Children.Add(tb);
                return tb;
            }

            void AddSectionHeader(string text)
            {
                stack.Children.Add(new TextBlock { Text = text, Foreground = headerBrush, FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 14, 0, 2) });
                stack.Children.Add(new Separator { Margin = new Thickness(0, 0, 0, 4), Background = new SolidColorBrush(Color.FromRgb(68, 68, 68)) });
            }

            AddSectionHeader("Display Variables");

            // Source type picker
            var srcTypeCombo = new ComboBox
            {
                FontSize = 11, Width = 120, HorizontalAlignment = HorizontalAlignment.Left
            };
            srcTypeCombo.Items.Add("SimVar");
            srcTypeCombo.Items.Add("LVar");
            srcTypeCombo.Items.Add("Constant");
            // The shared source type, defaulting to SimVar; the per-side combos below fall back to
            // it.
            srcTypeCombo.SelectedItem = existing.FreqSourceType ?? "SimVar";
            stack.Children.Add(new TextBlock { Text = "Source Type", Foreground = labelBrush, FontSize = 11, Margin = new Thickness(0, 8, 0, 2) });
            stack.Children.Add(srcTypeCombo);

            var activeVarBox = AddField("Active Frequency Variable", existing.ActiveFreqVar);
            // Per-side units fall back to the shared FreqUnits when the side has none stored.
            var activeUnitsBox = AddField("Active Units (mhz, khz, number, gallons, pounds...)", existing.ActiveFreqUnits ?? existing.FreqUnits);
            var activeSrcCombo = new ComboBox { FontSize = 11, Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
            activeSrcCombo.Items.Add("SimVar");
            activeSrcCombo.Items.Add("LVar");
            activeSrcCombo.Items.Add("Constant");
            // Falls back from the side's own type to the shared type, then to SimVar.
            activeSrcCombo.SelectedItem = existing.ActiveFreqSourceType ?? existing.FreqSourceType ?? "SimVar";
            stack.Children.Add(new TextBlock { Text = "Active Source Type (leave as shared default unless different)", Foreground = labelBrush, FontSize = 11, Margin = new Thickness(0, 8, 0, 2) });
            stack.Children.Add(activeSrcCombo);

            var stbyVarBox = AddField("Standby Frequency Variable", existing.StandbyFreqVar);
            var stbyUnitsBox = AddField("Standby Units (mhz, khz, number, gallons, pounds...)", existing.StandbyFreqUnits ?? existing.FreqUnits);
            var stbySrcCombo = new ComboBox { FontSize = 11, Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
            stbySrcCombo.Items.Add("SimVar");
            stbySrcCombo.Items.Add("LVar");
            stbySrcCombo.Items.Add("Constant");
            stbySrcCombo.SelectedItem = existing.StandbyFreqSourceType ?? existing.FreqSourceType ?? "SimVar";
            stack.Children.Add(new TextBlock { Text = "Standby Source Type (leave as shared default unless different)", Foreground = labelBrush, FontSize = 11, Margin = new Thickness(0, 8, 0, 2) });
            stack.Children.Add(stbySrcCombo);

            var displayFormatCombo = new ComboBox
            {
                FontSize = 11, Width = 140, HorizontalAlignment = HorizontalAlignment.Left
            };
            displayFormatCombo.Items.Add("Frequency");
            displayFormatCombo.Items.Add("Code");
            displayFormatCombo.SelectedItem = existing.DisplayFormat ?? "Frequency";
            stack.Children.Add(new TextBlock { Text = "Display Format", Foreground = labelBrush, FontSize = 11, Margin = new Thickness(0, 8, 0, 2) });
            stack.Children.Add(displayFormatCombo);

            // Blank leaves decimals on auto (null); any number typed is clamped on save.
            var decimalsBox = AddField("Decimal Places (blank = auto, 0-3 for numeric display)",
                existing.FormatDecimals?.ToString() ?? "");

            // Calc hint
            stack.Children.Add(new TextBlock
            {
                Text = "Tip: Use expression syntax in the variable fields for calculated values.\n" +
                       "Example: {A:FUEL TOTAL CAPACITY in gallons} / {A:FUEL WEIGHT PER GALLON in pounds}\n" +
                       "Supported: {A:VAR in units}, {L:LVAR}, operators + - * / and parentheses.",
                Foreground = new SolidColorBrush(Color.FromRgb(119, 153, 187)),
                FontSize = 10, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4)
            });

            AddSectionHeader("Encoder Events (SimConnect)");
            var coarseIncBox = AddField("Upper Encoder CW (coarse increment)", existing.CoarseIncEvent);
            var coarseDecBox = AddField("Upper Encoder CCW (coarse decrement)", existing.CoarseDecEvent);
            var fineIncBox = AddField("Lower Encoder CW (fine increment)", existing.FineIncEvent);
            var fineDecBox = AddField("Lower Encoder CCW (fine decrement)", existing.FineDecEvent);

            AddSectionHeader("Transfer Button");
            var swapBox = AddField("Swap/Transfer Event", existing.SwapEvent);

            // Buttons
            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            var btnClear = new Button { Content = "Clear Mode", Padding = new Thickness(12, 6, 12, 6), FontSize = 11, Margin = new Thickness(0, 0, 8, 0), Background = new SolidColorBrush(Color.FromRgb(85, 34, 34)), Foreground = new SolidColorBrush(Color.FromRgb(255, 136, 136)), BorderBrush = new SolidColorBrush(Color.FromRgb(136, 51, 51)) };
            var btnCancel = new Button { Content = "Cancel", Padding = new Thickness(16, 6, 16, 6), FontSize = 12, Margin = new Thickness(0, 0, 8, 0), Background = new SolidColorBrush(Color.FromRgb(51, 51, 51)), Foreground = new SolidColorBrush(Color.FromRgb(204, 204, 204)), BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85)) };
            var btnSave = new Button { Content = "Save", Padding = new Thickness(16, 6, 16, 6), FontSize = 12, FontWeight = FontWeights.SemiBold, Background = new SolidColorBrush(Color.FromRgb(0, 120, 212)), Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(0, 90, 158)) };

            // Clearing removes the mode from _config right away and closes with DialogResult
            // false, so the save block after ShowDialog is skipped.
            btnClear.Click += (s, ev) =>
            {
                if (CustomMessageBox.Show(dlg, $"Remove mode definition for {modeKey}?", "Clear Mode",
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                {
                    _config.Modes.Remove(modeKey);
                    _hasChanges = true;
                    StatusText.Text = $"Mode cleared: {modeKey}";
                    dlg.DialogResult = false;
                }
            };
            // Setting DialogResult on a window shown with ShowDialog closes it.
            btnCancel.Click += (s, ev) => dlg.DialogResult = false;
            btnSave.Click += (s, ev) => dlg.DialogResult = true;

            btnPanel.Children.Add(btnClear);
            btnPanel.Children.Add(btnCancel);
            btnPanel.Children.Add(btnSave);
            stack.Children.Add(btnPanel);

            scroll.Content = stack;
            dlg.Content = scroll;

            // Only the Save button leads here; Cancel, Clear and closing the window skip it.
            if (dlg.ShowDialog() == true)
            {
                var activeUnits = activeUnitsBox.Text.Trim();
                var stbyUnits = stbyUnitsBox.Text.Trim();
                // Null selections fall back to SimVar for the shared type and to the shared type
                // for each side.
                var srcType = srcTypeCombo.SelectedItem?.ToString() ?? "SimVar";
                var srcTypeActive = activeSrcCombo.SelectedItem?.ToString() ?? srcType;
                var srcTypeStby = stbySrcCombo.SelectedItem?.ToString() ?? srcType;
                var freqUnits = string.Equals(activeUnits, stbyUnits, StringComparison.OrdinalIgnoreCase)
                    ? activeUnits
                    : activeUnits;
                // A new definition replaces the old one, so fields not set here take
                // ModeDefinition's own defaults. The shared FreqUnits receives the active side's
                // units.
                var mode = new WingFlexRmpBindingsStore.ModeDefinition
                {
                    ModeName = modeKey,
                    FreqSourceType = srcType,
                    ActiveFreqVar = activeVarBox.Text.Trim(),
                    StandbyFreqVar = stbyVarBox.Text.Trim(),
                    FreqUnits = freqUnits,
                    ActiveFreqUnits = activeUnits,
                    StandbyFreqUnits = stbyUnits,
                    ActiveFreqSourceType = string.Equals(srcTypeActive, srcType, StringComparison.OrdinalIgnoreCase) ? null : srcTypeActive,
                    StandbyFreqSourceType = string.Equals(srcTypeStby, srcType, StringComparison.OrdinalIgnoreCase) ? null : srcTypeStby,
                    DisplayFormat = displayFormatCombo.SelectedItem?.ToString() ?? "Frequency",
                    FormatDecimals = int.TryParse(decimalsBox.Text.Trim(), out var dec)
                        ? Math.Clamp(dec, 0, 3) : (int?)null,
                    CoarseIncEvent = coarseIncBox.Text.Trim(),
                    CoarseDecEvent = coarseDecBox.Text.Trim(),
                    FineIncEvent = fineIncBox.Text.Trim(),
                    FineDecEvent = fineDecBox.Text.Trim(),
                    SwapEvent = swapBox.Text.Trim(),
                    LedName = modeKey,
                    DotPosition = displayFormatCombo.SelectedItem?.ToString() == "Code" ? (byte)0 : (byte)3,
                    DigitMask = displayFormatCombo.SelectedItem?.ToString() == "Code" ? (byte)0x0F : (byte)0x3F,
                    HasStandby = !string.IsNullOrWhiteSpace(stbyVarBox.Text)
                };
                // Keyed by the upper-cased mode key, replacing any previous definition for it.
                _config.Modes[modeKey] = mode;
                _hasChanges = true;
                StatusText.Text = $"Mode updated: {modeKey}";
            }
        }

        /// <summary>
        /// Empty means null, or Kind None with no conditional actions; a None spec that carries
        /// conditional actions counts as configured.
        /// </summary>
        internal static bool IsBindingEmpty(ButtonBindingStore.ActionSpec? a) =>
            a == null || (a.Kind == ButtonBindingStore.ActionKind.None && (a.ConditionalActions == null || a.ConditionalActions.Count == 0));

        /// <summary>
        /// Turns stored sequence steps into numbered display rows. A step's delay becomes its own
        /// Pause row before the action. For example, Pause 200 then a non-canonical SimConnect step
        /// with DelayMs 100, SimEvent "EVT" and SimData 5 give rows 1 Pause "200 ms", 2 Pause "100
        /// ms", 3 SimConnect "EVT|5".
        /// </summary>
        internal static List<SequenceStepVm> DeserializeToSeqVms(List<ButtonBindingStore.SequenceStep>? steps)
        {
            var vms = new List<SequenceStepVm>();
            // A null list gives an empty list rather than null.
            if (steps == null) return vms;
            var idx = 1;
            foreach (var ss in steps)
            {
                if (ss.Action?.Kind == ButtonBindingStore.ActionKind.Pause)
                {
                    vms.Add(new SequenceStepVm { StepNumber = idx++, ActionType = "Pause", Command = $"{ss.DelayMs} ms", DelayMs = ss.DelayMs });
                    continue;
                }
                // Empty actions are dropped without consuming a step number, so numbering stays
                // contiguous.
                if (IsBindingEmpty(ss.Action)) continue;
                // A step delay is shown as its own Pause row before the action
                if (ss.DelayMs > 0 && ss.Action.Kind != ButtonBindingStore.ActionKind.Pause)
                {
                    vms.Add(new SequenceStepVm { StepNumber = idx++, ActionType = "Pause", Command = $"{ss.DelayMs} ms", DelayMs = ss.DelayMs });
                }
                if (StepActionEditDialog.IsCanonicalStepKind(ss.Action.Kind))
                {
                    // SpecToVm receives the current number before it is incremented for the row
                    // added below.
                    var vm = StepActionEditDialog.SpecToVm(ss.Action, idx);
                    vms.Add(new SequenceStepVm
                    {
                        StepNumber = idx++,
                        ActionType = vm.ActionType,
                        Command = vm.Command,
                        DelayMs = 0,
                        HoldMs = ss.HoldMs,
                        ChainedActions = vm.ChainedActions
                    });
                    continue;
                }
                // Keyboard steps show their chord; every other kind shows SimEvent, with null
                // shown as empty.
                var cmd = ss.Action.Kind == ButtonBindingStore.ActionKind.Keyboard
                    ? ss.Action.KeyboardChord ?? ""
                    : ss.Action.SimEvent ?? "";
                // Carry SimData in the command field as "EVENT|value".
                if (ss.Action.Kind != ButtonBindingStore.ActionKind.Keyboard &&
                    !string.IsNullOrWhiteSpace(cmd) &&
                    !cmd.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) &&
                    !cmd.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) &&
                    ss.Action.SimData is not null)
                {
                    cmd = $"{cmd}|{ss.Action.SimData.Value}";
                }
                var stepVm = new SequenceStepVm
                {
                    StepNumber = idx++,
                    ActionType = ss.Action.Kind == ButtonBindingStore.ActionKind.Keyboard ? "Keyboard" :
                                 ss.Action.Kind == ButtonBindingStore.ActionKind.XPlaneCommand ? "XPlaneCommand" :
                                 ss.Action.Kind == ButtonBindingStore.ActionKind.XPlaneDataRef ? "XPlaneDataRef" :
                                 ss.Action.Kind == ButtonBindingStore.ActionKind.DcsCommand ? "DcsCommand" :
                                 ss.Action.Kind == ButtonBindingStore.ActionKind.ProgressiveAxis ? "ProgressiveAxis" : "SimConnect",
                    Command = cmd,
                    DelayMs = 0,
                    HoldMs = ss.HoldMs,
                    DcsPulse = ss.Action.DcsPulse,
                    ChainedActions = ss.Action.ChainedActions != null && ss.Action.ChainedActions.Count > 0 ? new List<ButtonBindingStore.ActionSpec>(ss.Action.ChainedActions) : null
                };
                // Progressive axis rows carry their ramp settings in dedicated fields rather than
                // in Command.
                if (ss.Action.Kind == ButtonBindingStore.ActionKind.ProgressiveAxis)
                {
                    stepVm.ProgressiveAxisEvent = ss.Action.ProgressiveAxisEvent;
                    stepVm.ProgressiveAxisRampMs = ss.Action.ProgressiveAxisRampMs;
                    stepVm.ProgressiveAxisMaxValue = ss.Action.ProgressiveAxisMaxValue;
                    stepVm.ProgressiveAxisReleaseMode = ss.Action.ProgressiveAxisReleaseMode;
                    stepVm.ProgressiveAxisRampDownMs = ss.Action.ProgressiveAxisRampDownMs;
                    // Command shows the axis event, or "Not Set" when no event is stored.
                    stepVm.Command = ss.Action.ProgressiveAxisEvent ?? "Not Set";
                }
                vms.Add(stepVm);
            }
            return vms;
        }

        internal static List<ButtonBindingStore.SequenceStep>? SerializeFromSeqVms(List<SequenceStepVm>? steps)
        {
            // Null or empty input gives null, so an empty sequence is stored as no sequence at
            // all.
            if (steps == null || steps.Count == 0) return null;
            var sequenceSteps = new List<ButtonBindingStore.SequenceStep>();

            // Rows are written back one to one. A Pause row keeps its delay on a Pause step, so a
            // delay split out by DeserializeToSeqVms comes back as a separate Pause step rather
            // than on the following action.
            foreach (var step in steps)
            {
                ButtonBindingStore.ActionSpec action;
                // Canonical step types
                if (StepActionEditDialog.IsCanonicalStepType(step.ActionType))
                {
                    // Canonical types are rebuilt from type and command text only; chained actions
                    // are copied over afterwards.
                    action = StepActionEditDialog.VmToSpec(new KeyCaptureWindow.StepActionVm { ActionType = step.ActionType, Command = step.Command });
                    action.ChainedActions = step.ChainedActions != null && step.ChainedActions.Count > 0 ? new List<ButtonBindingStore.ActionSpec>(step.ChainedActions) : null;
                }
                else if (step.ActionType.Equals("Pause", StringComparison.OrdinalIgnoreCase))
                {
                    action = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.Pause
                    };
                }
                else if (step.ActionType.Equals("Keyboard", StringComparison.OrdinalIgnoreCase))
                {
                    action = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.Keyboard,
                        KeyboardChord = step.Command
                    };
                }
                else if (step.ActionType.Equals("DcsCommand", StringComparison.OrdinalIgnoreCase))
                {
                    // Splits at the first '|' only, so "EVT|0.5" gives SimEvent "EVT" and SimData
                    // 0.5; the value is parsed with the current culture, and unparsable text
                    // leaves SimData null.
                    var parts = step.Command?.Split('|', 2) ?? Array.Empty<string>();
                    double? dcsData = parts.Length > 1 && double.TryParse(parts[1], out var dv) ? dv : null;
                    action = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.DcsCommand,
                        SimEvent = parts[0],
                        SimData = dcsData,
                        DcsPulse = step.DcsPulse
                    };
                }
                else if (step.ActionType.Equals("XPlaneCommand", StringComparison.OrdinalIgnoreCase))
                {
                    action = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.XPlaneCommand,
                        SimEvent = step.Command
                    };
                }
                else if (step.ActionType.Equals("XPlaneDataRef", StringComparison.OrdinalIgnoreCase))
                {
                    // Same "name|value" split as DcsCommand, without the pulse flag.
                    var parts = step.Command?.Split('|', 2) ?? Array.Empty<string>();
                    double? xpData = parts.Length > 1 && double.TryParse(parts[1], out var xv) ? xv : null;
                    action = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.XPlaneDataRef,
                        SimEvent = parts[0],
                        SimData = xpData
                    };
                }
                else if (step.ActionType.Equals("ProgressiveAxis", StringComparison.OrdinalIgnoreCase))
                {
                    var evt = step.ProgressiveAxisEvent;
                    // The explicit event wins; otherwise Command is used unless it is blank or the
                    // "Not Set" placeholder.
                    if (string.IsNullOrWhiteSpace(evt) && !string.IsNullOrWhiteSpace(step.Command) && step.Command != "Not Set")
                        evt = step.Command;
                    action = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.ProgressiveAxis,
                        ProgressiveAxisEvent = evt,
                        ProgressiveAxisRampMs = step.ProgressiveAxisRampMs,
                        ProgressiveAxisMaxValue = step.ProgressiveAxisMaxValue,
                        ProgressiveAxisReleaseMode = step.ProgressiveAxisReleaseMode,
                        ProgressiveAxisRampDownMs = step.ProgressiveAxisRampDownMs
                    };
                }
                else
                {
                    // Fallback for SimConnect and any unrecognised type; splits on every '|', so
                    // "EVT|5|x" gives SimEvent "EVT" and SimData 5, ignoring the rest.
                    var parts = step.Command?.Split('|') ?? Array.Empty<string>();
                    var cmd = parts.Length > 0 ? parts[0] : step.Command;
                    double? data = null;
                    if (parts.Length > 1 && double.TryParse(parts[1], out var d))
                        data = d;
                    action = new ButtonBindingStore.ActionSpec
                    {
                        Kind = ButtonBindingStore.ActionKind.SimConnect,
                        SimEvent = cmd,
                        SimData = data
                    };
                }
                // Copies chained actions for the non-canonical branches, which do not set them;
                // the canonical branch has already decided.
                if (action.ChainedActions == null && step.ChainedActions != null && step.ChainedActions.Count > 0)
                    action.ChainedActions = new List<ButtonBindingStore.ActionSpec>(step.ChainedActions);
                sequenceSteps.Add(new ButtonBindingStore.SequenceStep
                {
                    DelayMs = step.DelayMs,
                    HoldMs = step.HoldMs,
                    Action = action
                });
            }

            return sequenceSteps;
        }

        // ========== BUTTON BINDING ==========

        private void OpenButtonBindingDialog(string targetKey)
        {
            // Tags missing from ButtonMap do nothing. A tag of "button:atc_msg" is labelled "ATC
            // MSG".
            if (!ButtonMap.TryGetValue(targetKey, out var idx)) return;
            var label = targetKey.Replace("button:", "").Replace("_", " ").ToUpper();
            var scopedId = Services.ScopedIds.ForDevice(_profileId, _deviceGuid);
            var existing = _buttonStore.Load(scopedId, idx);
            // Any non-null own binding, even one without actions, is used for prefill; only when
            // none is stored does the nearest ancestor's binding seed the dialog.
            var effective = existing ?? LoadInheritedButtonBinding(idx);
            var cfgs = effective != null ? BuildUnifiedConfigsFromStore(effective) : null;
            var dlg = new UnifiedBindingWindow(scopedId, idx, "RMP - " + label, cfgs) { Owner = this };
            // All three conditions are needed: dialog confirmed, saved, and with result configs.
            if (dlg.ShowDialog() == true && dlg.WasSaved && dlg.ResultConfigs != null)
            {
                // The result is written under this profile's scoped id, so editing an inherited
                // button creates this profile's own binding.
                var b = BuildStoreBindingFromUnified(idx, dlg.ResultConfigs, existing);
                // Written at once to _buttonStore; the window's Save button does not store button
                // bindings.
                _buttonStore.Save(scopedId, b);
                _hasChanges = true;
                UpdateBindingSummary();
                // Summaries and highlights are refreshed so the button switches to the own-binding
                // colour right away.
                RefreshButtonHighlights();
                StatusText.Text = $"Button binding updated: {label}";
            }
        }

        private void OpenEncoderBindingDialog(string encoderKey)
        {
            // Unknown encoder tags are ignored; known ones pass their three indices to the dialog.
            if (!EncoderMap.TryGetValue(encoderKey, out var ids)) return;
            var label = encoderKey.Replace("encoder:", "").Replace("_", " ").ToUpper();
            var dlg = new Views.WinWing.WinWingEncoderConfigDialog(
                ScopedIds.ForDevice(_profileId, _deviceGuid), label, ids.StateIndex, ids.DotIndex, ids.PowerIndex) { Owner = this };
            if (dlg.ShowDialog() == true)
            {
                // This view only refreshes the summary, reading the encoder's binding back through
                // _buttonStore.
                _hasChanges = true;
                UpdateBindingSummary();
                StatusText.Text = $"Encoder binding updated: {label}";
            }
        }

        private void ConfigureFrequencyBinding(string targetKey)
        {
            _config.FrequencyBindings.TryGetValue(targetKey, out var existing);
            var label = targetKey.ToUpper();

            var currentValue = existing?.SourceName ?? "";
            // Pre-seed the L: prefix if the binding is LVar
            var currentPicker = (existing?.SourceType ?? "SimVar").Equals("LVar", StringComparison.OrdinalIgnoreCase)
                ? currentValue.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? currentValue : "L:" + currentValue
                : currentValue;
            var dlg = new SimConnectPickerDialog(string.IsNullOrEmpty(currentPicker) ? "" : currentPicker, null) { Owner = this };
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedEventName))
            {
                // An L: prefix selects the LVar source type
                var selected = dlg.SelectedEventName;
                var sourceType = "SimVar";
                var sourceName = selected;
                // The reverse of the prefill: choosing "L:ABC" stores SourceType LVar with
                // SourceName "ABC"; any other name is stored as a SimVar.
                if (selected.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    sourceType = "LVar";
                    sourceName = selected[2..];
                }

                // Units are fixed to mhz and the multiplier to 1.0, replacing whatever the
                // previous binding held.
                _config.FrequencyBindings[targetKey] = new WingFlexRmpBindingsStore.FrequencyBinding
                {
                    TargetKey = targetKey,
                    SourceType = sourceType,
                    SourceName = sourceName,
                    Units = "mhz",
                    Multiplier = 1.0
                };
                _hasChanges = true;
                // Reloads the controls so the display text, tooltip and summary show the new
                // binding; it overwrites StatusText, which is set again on the next line.
                LoadConfiguration();
                StatusText.Text = $"Frequency binding updated: {label}";
            }
        }

        private void ConfigureLedBinding(string targetKey)
        {
            _config.LedBindings.TryGetValue(targetKey, out var existing);

            // Convert RMP LedBinding to FCU cube LedBinding for dialog compatibility
            WingFlexFcuCubeBindingsStore.LedBinding? fcuExisting = null;
            // The dialog works with the FCU cube LedBinding type, so the RMP binding is copied
            // field by field into that type and the result is copied back the same way.
            if (existing != null)
            {
                fcuExisting = new Services.WingFlex.WingFlexFcuCubeBindingsStore.LedBinding
                {
                    TargetKey = existing.TargetKey,
                    SourceType = existing.SourceType,
                    SourceName = existing.SourceName,
                    Units = existing.Units,
                    Threshold = existing.Threshold,
                    Invert = existing.Invert
                };
            }

            var dlg = new WingFlexLedBindingDialog(targetKey, fcuExisting);
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
            {
                // Clearing removes the key; a confirmed dialog with neither a clear nor a result
                // leaves bindings untouched but still marks changes.
                if (dlg.WasCleared)
                {
                    _config.LedBindings.Remove(targetKey);
                }
                else if (dlg.Result != null)
                {
                    _config.LedBindings[targetKey] = new WingFlexRmpBindingsStore.LedBinding
                    {
                        TargetKey = targetKey,
                        SourceType = dlg.Result.SourceType,
                        SourceName = dlg.Result.SourceName,
                        Units = dlg.Result.Units,
                        Threshold = dlg.Result.Threshold,
                        Invert = dlg.Result.Invert
                    };
                }
                _hasChanges = true;
                StatusText.Text = $"LED binding updated: {targetKey}";
            }
        }

        // ========== PRESETS ==========

        private void LoadPresets()
        {
            // Captured before the combo is rebuilt so the matching item can be reselected.
            var current = _config.AircraftPreset;
            PresetCombo.Items.Clear();
            // Two fixed entries come first: Generic with an empty tag and Custom; user presets
            // follow with "USER:" tags.
            PresetCombo.Items.Add(new ComboBoxItem { Content = "Generic (MSFS Default)", Tag = "" });
            PresetCombo.Items.Add(new ComboBoxItem { Content = "Custom", Tag = "Custom" });

            try
            {
                var presetsDir = GetPresetsFolder();
                if (System.IO.Directory.Exists(presetsDir))
                {
                    var files = System.IO.Directory.GetFiles(presetsDir, "*.json");
                    // One entry per .json file in the presets folder, named by file name without
                    // extension, so "A320.json" appears with tag "USER:A320".
                    foreach (var file in files)
                    {
                        var name = System.IO.Path.GetFileNameWithoutExtension(file);
                        PresetCombo.Items.Add(new ComboBoxItem { Content = $"📁 {name}", Tag = $"USER:{name}" });
                    }
                }
            }
            catch { }

            // Index 0 is the fallback; a null AircraftPreset matches no tag (Generic's is empty,
            // not null), so Generic stays selected.
            PresetCombo.SelectedIndex = 0;
            foreach (ComboBoxItem item in PresetCombo.Items)
            {
                // Tags are compared ignoring case.
                if (string.Equals(item.Tag?.ToString(), current, StringComparison.OrdinalIgnoreCase))
                {
                    PresetCombo.SelectedItem = item;
                    break;
                }
            }
        }

        private void PresetCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignored while code rebuilds the combo, so only user selections apply presets.
            if (_isLoading) return;
            var item = PresetCombo.SelectedItem as ComboBoxItem;
            var presetTag = item?.Tag?.ToString() ?? "";
            // The Generic entry's empty tag is stored as a null preset.
            _config.AircraftPreset = string.IsNullOrEmpty(presetTag) ? null : presetTag;

            ApplyPreset(presetTag);
            _hasChanges = true;
            StatusText.Text = $"Preset changed to: {item?.Content ?? "Generic"}";
        }

        private void ApplyPreset(string preset)
        {
            // "USER:A320" loads A320.json from the presets folder; the loaded state replaces
            // _config before the controls are refreshed.
            if (preset.StartsWith("USER:"))
            {
                LoadUserPreset(preset[5..]);
                LoadConfiguration();
                return;
            }

            // Any tag other than "USER:..." and "Custom", including the empty Generic tag, applies
            // the generic preset.
            if (preset == "Custom")
            {
                ApplyCustomPreset();
            }
            else
            {
                ApplyGenericPreset();
            }

            LoadConfiguration();
        }

        /// <summary>
        /// Generic clears modes and points both displays at COM frequency variables in mhz; LED
        /// bindings and brightness are left as they were.
        /// </summary>
        private void ApplyGenericPreset()
        {
            _config.AircraftPreset = null;
            _config.SuppressDefaultModes = false;
            _config.Modes.Clear();
            SetFreqBinding("active", "SimVar", "COM ACTIVE FREQUENCY:1", "mhz");
            SetFreqBinding("stby", "SimVar", "COM STANDBY FREQUENCY:1", "mhz");
        }

        /// <summary>
        /// Produces a blank configuration: no frequency, LED or mode entries, no default mode, and
        /// default modes suppressed.
        /// </summary>
        private void ApplyCustomPreset()
        {
            _config.AircraftPreset = "Custom";
            _config.SuppressDefaultModes = true;
            _config.FrequencyBindings.Clear();
            _config.LedBindings.Clear();
            _config.Modes.Clear();
            _config.DefaultMode = "";
            // Reloads the controls at once; ApplyPreset reloads them again after this returns.
            LoadConfiguration();
        }

        private void SetFreqBinding(string targetKey, string sourceType, string sourceName, string units)
        {
            _config.FrequencyBindings[targetKey] = new WingFlexRmpBindingsStore.FrequencyBinding
            {
                TargetKey = targetKey,
                SourceType = sourceType,
                SourceName = sourceName,
                Units = units,
                Multiplier = 1.0
            };
        }

        /// <summary>
        /// Presets live under the user's personal (Documents) folder, in a fixed subfolder.
        /// </summary>
        private static string GetPresetsFolder() => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "HangarControl", "presets", "rmp");

        /// <summary>
        /// Serializes the whole current _config to "&lt;name&gt;.json", overwriting a file of the
        /// same name; the typed name is used as the file name unchanged.
        /// </summary>
        private void SaveCustomPreset(string name)
        {
            var folder = GetPresetsFolder();
            System.IO.Directory.CreateDirectory(folder);
            var path = System.IO.Path.Combine(folder, $"{name}.json");
            // The AircraftPreset written is the value before the caller switches it to
            // "USER:<name>".
            var payload = JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(path, payload);
        }

        private void LoadUserPreset(string presetName)
        {
            try
            {
                var path = System.IO.Path.Combine(GetPresetsFolder(), $"{presetName}.json");
                // A missing file leaves _config unchanged.
                if (System.IO.File.Exists(path))
                {
                    var json = System.IO.File.ReadAllText(path);
                    var loaded = JsonSerializer.Deserialize<WingFlexRmpBindingsStore.RmpState>(json);
                    if (loaded != null)
                    {
                        // The preset file replaces the whole working state, then its
                        // AircraftPreset is set to the USER tag so the combo keeps it selected.
                        _config = loaded;
                        _config.AircraftPreset = $"USER:{presetName}";
                    }
                }
            }
            catch (Exception ex)
            {
                // Read or parse errors leave _config as it was.
                StatusText.Text = $"Error loading preset: {ex.Message}";
            }
        }

        // ========== PRESET I/O ==========

        private void BtnSavePreset_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new TextPromptDialog { Title = "Save Preset", Prompt = "Enter preset name:", Owner = this };
            // A cancelled dialog or blank name does nothing.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.InputText))
            {
                try
                {
                    var name = dlg.InputText.Trim();
                    SaveCustomPreset(name);
                    _config.AircraftPreset = $"USER:{name}";
                    // The combo is rebuilt under _isLoading so reselecting the new preset does not
                    // trigger ApplyPreset and reload the file just written.
                    _isLoading = true;
                    LoadPresets();
                    _isLoading = false;
                    StatusText.Text = $"Preset saved: {name}";
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Error saving preset: {ex.Message}";
                }
            }
        }

        private void BtnExportPreset_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                DefaultExt = ".json",
                FileName = "rmp_preset"
            };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    var scopedId = Services.ScopedIds.ForDevice(_profileId, _deviceGuid);
                    // Exports this profile's own button bindings only; bindings inherited from
                    // ancestors are not included.
                    var btnBindings = _buttonStore.LoadAll(scopedId);
                    // The export wraps both parts under "RmpState" and "ButtonBindings" keys;
                    // BtnImportPreset_Click reads this shape.
                    var combined = new Dictionary<string, object>
                    {
                        ["RmpState"] = _config,
                        ["ButtonBindings"] = btnBindings
                    };
                    var json = JsonSerializer.Serialize(combined, new JsonSerializerOptions { WriteIndented = true });
                    System.IO.File.WriteAllText(dlg.FileName, json);
                    StatusText.Text = $"Preset exported to {System.IO.Path.GetFileName(dlg.FileName)}";
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Export failed: {ex.Message}";
                }
            }
        }

        private void BtnImportPreset_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "JSON files (*.json)|*.json",
                DefaultExt = ".json"
            };
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    var json = System.IO.File.ReadAllText(dlg.FileName);
                    // Import accepts either the combined export shape or a bare RmpState document.
                    WingFlexRmpBindingsStore.RmpState? loaded = null;
                    List<ButtonBindingStore.ButtonBinding>? btnBindings = null;
                    try
                    {
                        // Parse or shape errors in this first attempt are swallowed, so the
                        // bare-format attempt below still runs.
                        using var jdoc = JsonDocument.Parse(json);
                        if (jdoc.RootElement.TryGetProperty("RmpState", out var rsProp))
                        {
                            loaded = JsonSerializer.Deserialize<WingFlexRmpBindingsStore.RmpState>(rsProp.GetRawText());
                            // Button bindings are read only when the document has an RmpState
                            // property.
                            if (jdoc.RootElement.TryGetProperty("ButtonBindings", out var bnProp))
                                btnBindings = JsonSerializer.Deserialize<List<ButtonBindingStore.ButtonBinding>>(bnProp.GetRawText());
                        }
                    }
                    catch { }
                    if (loaded == null)
                        loaded = JsonSerializer.Deserialize<WingFlexRmpBindingsStore.RmpState>(json);
                    if (loaded != null)
                    {
                        _config = loaded;
                        // Imported state is labelled Custom, since it does not come from a file in
                        // the presets folder.
                        _config.AircraftPreset = "Custom";
                        _hasChanges = true;
                        if (btnBindings != null && btnBindings.Count > 0)
                        {
                            var scopedId = Services.ScopedIds.ForDevice(_profileId, _deviceGuid);
                            // Imported button bindings are written to the store immediately, each
                            // under this profile's scoped id, before the user saves anything else.
                            foreach (var b in btnBindings) _buttonStore.Save(scopedId, b);
                        }
                        LoadConfiguration();
                        StatusText.Text = $"Preset imported from {System.IO.Path.GetFileName(dlg.FileName)}";
                    }
                }
                catch (Exception ex)
                {
                    StatusText.Text = $"Import failed: {ex.Message}";
                }
            }
        }

        private void BtnDeletePreset_Click(object sender, RoutedEventArgs e)
        {
            // With a user preset selected, the button deletes that preset's file; otherwise it
            // offers to clear the whole configuration.
            if (PresetCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag && tag.StartsWith("USER:"))
            {
                var name = tag[5..];
                if (CustomMessageBox.Show(this, $"Delete the preset '{name}'?", "Delete Preset",
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                {
                    try
                    {
                        var path = System.IO.Path.Combine(GetPresetsFolder(), $"{name}.json");
                        // A file already gone is not an error; the combo is rebuilt in either
                        // case.
                        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                        // The preset reference is dropped, so the rebuilt combo falls back to
                        // Generic.
                        _config.AircraftPreset = null;
                        _isLoading = true;
                        LoadPresets();
                        _isLoading = false;
                        StatusText.Text = $"Preset deleted: {name}";
                    }
                    catch (Exception ex)
                    {
                        StatusText.Text = $"Delete failed: {ex.Message}";
                    }
                }
            }
            else
            {
                if (CustomMessageBox.Show(this, "Clear all bindings and reset to blank configuration?", "Clear Configuration",
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                {
                    // Clearing uses the Custom preset, which blanks bindings and modes in memory;
                    // nothing is stored until saved.
                    ApplyCustomPreset();
                    _hasChanges = true;
                    StatusText.Text = "Configuration cleared";
                }
            }
        }

        private void TestMode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the first enumerated device whose id contains the given text and drives
                // every display and LED with fixed values.
                var provider = new WingFlexProvider();
                var devices = provider.Enumerate();
                foreach (var d in devices)
                {
                    if (d.Id.Contains("5750", StringComparison.OrdinalIgnoreCase))
                    {
                        // The using declaration disposes the device when the block ends, including
                        // after the return below.
                        using var dev = provider.OpenDuplex(d) as WingFlexRmpDevice;
                        if (dev != null)
                        {
                            dev.SetActiveDisplay(888, 888);
                            dev.SetStandbyDisplay(888, 888);
                            dev.SetDotPosition(3, 3);
                            dev.SetDigitSwitch(0x3F, 0x3F);
                            dev.SetBrightness(255, 255);
                            dev.SetLcdSwitch(true, true);
                            var names = new[] { "TRANSFER", "VHF1", "VHF2", "VHF3", "LOAD", "HF1", "SEL",
                                "HF2", "ATC", "NAV", "VOR", "ILS", "GLS", "MLS", "ADF", "ATC_MSG_UPPER",
                                "ATC_MSG_LOWER", "AUTO_LAND" };
                            // Each named LED is switched on before one commit sends the display
                            // state.
                            foreach (var name in names)
                                dev.SetLed(name, true);
                            dev.CommitDisplays();
                            StatusText.Text = "Test mode activated - all displays and LEDs on";
                            // Stops after the first matching device that opened as an RMP device.
                            return;
                        }
                    }
                }
                // Reached when no id matched or no match opened as an RMP device.
                StatusText.Text = "No RMP device found";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Test error: {ex.Message}";
            }
        }

        // ===== UNIFIED CONFIG BRIDGE (RMP) =====

        private static Dictionary<PressType, PressTypeConfig>? BuildUnifiedConfigsFromStore(ButtonBindingStore.ButtonBinding b)
        {
            // Converts a stored binding into one config per configured press type for the unified
            // dialog; returns null when no press type is configured so the dialog starts empty.
            var cfgs = new Dictionary<PressType, PressTypeConfig>();
            var storedDescription = b.Description ?? "";

            // Builds the dialog config for one press type from one action spec, copying the fields
            // that belong to its Kind.
            PressTypeConfig ToCfg(PressType pt, ButtonBindingStore.ActionSpec a)
            {
                // If conditional with a switch, show the switched action as primary
                if (a.ConditionalActions != null && a.ConditionalActions.Count > 0)
                {
                    // A spec with conditional actions is converted by DeviceConfigView's converter
                    // as if it were a Short press; its SinglePress result is reused with the press
                    // type and description rewritten.
                    var switched = DeviceConfigView.BuildUnifiedConfigsFromStore(
                        new ButtonBindingStore.ButtonBinding { Short = a, Description = storedDescription });
                    if (switched.TryGetValue(PressType.SinglePress, out var swCfg))
                        { swCfg.PressType = pt; swCfg.Description = storedDescription; return swCfg; }
                }
                var cfg = new PressTypeConfig { PressType = pt, Description = storedDescription };
                switch (a.Kind)
                {
                    case ButtonBindingStore.ActionKind.Keyboard:
                        cfg.ActionType = ActionType.Keyboard; cfg.KeyboardChord = a.KeyboardChord; cfg.KeyboardHold = a.KeyboardHold; break;
                    case ButtonBindingStore.ActionKind.SimConnect:
                        cfg.ActionType = ActionType.SimConnect; cfg.SimConnectEvent = a.SimEvent; cfg.SimConnectData = a.SimData?.ToString();
                        if (!string.IsNullOrWhiteSpace(a.SimDataSourceVar))
                        {
                            cfg.SimDataSourceVar = a.SimDataSourceVar;
                            cfg.SimDataSourceUnits = a.SimDataSourceUnits;
                            cfg.SimDataOffset = a.SimDataOffset;
                        }
                        break;
                    case ButtonBindingStore.ActionKind.XPlaneCommand:
                        cfg.ActionType = ActionType.XPlaneCommand; cfg.SimConnectEvent = a.SimEvent; break;
                    case ButtonBindingStore.ActionKind.XPlaneDataRef:
                        cfg.ActionType = ActionType.XPlaneDataRef; cfg.SimConnectEvent = a.SimEvent; cfg.SimConnectData = a.SimData?.ToString(); break;
                    case ButtonBindingStore.ActionKind.DcsCommand:
                        cfg.ActionType = ActionType.DcsCommand; cfg.SimConnectEvent = a.SimEvent; cfg.SimConnectData = a.SimData?.ToString();
                        cfg.DcsPulse = a.DcsPulse;
                        cfg.DcsSimTimedHold = a.DcsSimTimedHold;
                        cfg.DcsRelative = a.DcsRelative; cfg.DcsRelativeMin = a.DcsRelativeMin; cfg.DcsRelativeMax = a.DcsRelativeMax; cfg.DcsRelativeWrap = a.DcsRelativeWrap;
                        break;
                    case ButtonBindingStore.ActionKind.SetFlag:
                        cfg.ActionType = ActionType.SetFlag; cfg.FlagName = a.FlagName; break;
                    case ButtonBindingStore.ActionKind.ClearFlag:
                        cfg.ActionType = ActionType.ClearFlag; cfg.FlagName = a.FlagName; break;
                    case ButtonBindingStore.ActionKind.ToggleFlag:
                        cfg.ActionType = ActionType.ToggleFlag; cfg.FlagName = a.FlagName; break;
                    case ButtonBindingStore.ActionKind.VJoyButton:
                        cfg.ActionType = ActionType.VJoyButton; cfg.VJoyDeviceId = a.VJoyDeviceId; cfg.VJoyButtonNumber = a.VJoyButtonNumber; break;
                    case ButtonBindingStore.ActionKind.VJoyAxis:
                        cfg.ActionType = ActionType.VJoyAxis; cfg.VJoyDeviceId = a.VJoyDeviceId; cfg.VJoyAxisId = a.VJoyAxisId; cfg.VJoyAxisValue = a.VJoyAxisValue; break;
                    case ButtonBindingStore.ActionKind.Mouse:
                        cfg.ActionType = ActionType.Mouse; cfg.MouseAction = a.MouseAction; break;
                    case ButtonBindingStore.ActionKind.ProgressiveAxis:
                        cfg.ActionType = ActionType.ProgressiveAxis; cfg.ProgressiveAxisEvent = a.ProgressiveAxisEvent;
                        cfg.ProgressiveAxisRampMs = a.ProgressiveAxisRampMs; cfg.ProgressiveAxisMaxValue = a.ProgressiveAxisMaxValue;
                        cfg.ProgressiveAxisReleaseMode = a.ProgressiveAxisReleaseMode; cfg.ProgressiveAxisRampDownMs = a.ProgressiveAxisRampDownMs; break;
                    case ButtonBindingStore.ActionKind.RunExecutable:
                        cfg.ActionType = ActionType.RunExecutable; cfg.ExecutablePath = a.ExecutablePath;
                        cfg.ExecutableArgs = a.ExecutableArgs; cfg.ExecutableWorkingDir = a.ExecutableWorkingDir;
                        cfg.ExecutableWindowStyle = a.ExecutableWindowStyle; break;
                    case ButtonBindingStore.ActionKind.TacPadControls:
                        // The stored SimEvent text is turned into a mode index by the TacPad
                        // action list.
                        cfg.ActionType = ActionType.TacPadControls; cfg.TacPadMode = Services.TacPad.TacPadControlsAction.IndexOf(a.SimEvent); break;
                    case ButtonBindingStore.ActionKind.TouchPanelPageNav:
                        cfg.ActionType = ActionType.TouchPanelPage; cfg.TouchPanelTargetId = a.TouchPanelTargetId; cfg.TouchPanelPageTarget = a.TouchPanelPageTarget; break;
                    case ButtonBindingStore.ActionKind.SendNetwork:
                        cfg.ActionType = ActionType.SendNetwork; cfg.NetworkProtocol = a.NetworkProtocol;
                        cfg.NetworkHost = a.NetworkHost; cfg.NetworkPort = a.NetworkPort;
                        cfg.NetworkPayload = a.NetworkPayload; cfg.NetworkAppendNewline = a.NetworkAppendNewline; break;
                    case ButtonBindingStore.ActionKind.SetHcVar:
                    case ButtonBindingStore.ActionKind.IncrementHcVar:
                    case ButtonBindingStore.ActionKind.DecrementHcVar:
                        cfg.ActionType = ActionType.HcVariable; cfg.HcVarName = a.HcVarName;
                        // Set, increment and decrement share one dialog type, distinguished by
                        // HcVarAction 0, 1 and 2.
                        cfg.HcVarAction = a.Kind switch
                        {
                            ButtonBindingStore.ActionKind.IncrementHcVar => 1,
                            ButtonBindingStore.ActionKind.DecrementHcVar => 2,
                            _ => 0
                        };
                        // Invariant culture keeps the decimal point independent of the user's
                        // locale; a missing value shows as "0".
                        cfg.HcVarValue = a.HcVarValue?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "0";
                        cfg.HcVarMin = a.HcVarMin?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        cfg.HcVarMax = a.HcVarMax?.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case ButtonBindingStore.ActionKind.ReverseThrust:
                        cfg.ActionType = ActionType.ReverseThrust;
                        cfg.ReverseThrustProfileJson = a.ReverseThrustProfileJson;
                        break;
                    default:
                        // Kinds without a case, including None, are shown as SimConnect with their
                        // event and data.
                        cfg.ActionType = ActionType.SimConnect; cfg.SimConnectEvent = a.SimEvent; cfg.SimConnectData = a.SimData?.ToString(); break;
                }
                return cfg;
            }

            // Copies the mode number and the matching sequence, step and toggle lists for one
            // press type onto its config.
            void ApplyMode(PressType pt, PressTypeConfig cfg)
            {
                int m; List<ButtonBindingStore.SequenceStep>? seq; List<ButtonBindingStore.ActionSpec>? step;
                List<ButtonBindingStore.SequenceStep>? togOn; List<ButtonBindingStore.SequenceStep>? togOff;
                switch (pt)
                {
                    case PressType.SinglePress: m = b.ShortActionMode; seq = b.ShortSequence; step = b.ShortStep; togOn = b.ShortToggleOnSeq; togOff = b.ShortToggleOffSeq; break;
                    case PressType.LongPress: m = b.LongActionMode; seq = b.LongSequence; step = b.LongStep; togOn = b.LongToggleOnSeq; togOff = b.LongToggleOffSeq; break;
                    case PressType.Release: m = b.ReleaseActionMode; seq = b.ReleaseSequence; step = b.ReleaseStep; togOn = b.ReleaseToggleOnSeq; togOff = b.ReleaseToggleOffSeq; break;
                    default: return;
                }
                // The stored int is cast straight to ActionMode, so stored numbers must match the
                // enum values.
                cfg.ActionMode = (ActionMode)m;
                // Empty sequence and step lists are left unset, while toggle lists are converted
                // whenever non-null, even if empty.
                if (seq is not null && seq.Count > 0) cfg.SequenceSteps = DeserializeToSeqVms(seq);
                if (step is not null && step.Count > 0) cfg.StepActions = step;
                if (togOn is not null) cfg.ToggleOnSequence = DeserializeToSeqVms(togOn);
                if (togOff is not null) cfg.ToggleOffSequence = DeserializeToSeqVms(togOff);
            }

            // A press type is included when its spec is non-empty or its mode is above zero, so a
            // Short press with a None spec but a sequence mode still yields a config, holding just
            // the sequence rows.
            if (!IsBindingEmpty(b.Short) || b.ShortActionMode > 0)
            { var d = !IsBindingEmpty(b.Short) ? ToCfg(PressType.SinglePress, b.Short) : new PressTypeConfig { PressType = PressType.SinglePress, Description = storedDescription }; ApplyMode(PressType.SinglePress, d); cfgs[PressType.SinglePress] = d; }
            if (!IsBindingEmpty(b.Long) || b.LongActionMode > 0)
            { var d = !IsBindingEmpty(b.Long) ? ToCfg(PressType.LongPress, b.Long) : new PressTypeConfig { PressType = PressType.LongPress, Description = storedDescription }; ApplyMode(PressType.LongPress, d); cfgs[PressType.LongPress] = d; }
            if (!IsBindingEmpty(b.Release) || b.ReleaseActionMode > 0)
            { var d = !IsBindingEmpty(b.Release) ? ToCfg(PressType.Release, b.Release) : new PressTypeConfig { PressType = PressType.Release, Description = storedDescription }; ApplyMode(PressType.Release, d); cfgs[PressType.Release] = d; }
            // Gate settings from the stored binding are applied to every produced config.
            DeviceConfigView.ApplyGatesToConfigs(cfgs, b);
            return cfgs.Count > 0 ? cfgs : null;
        }

        private static ButtonBindingStore.ButtonBinding BuildStoreBindingFromUnified(int buttonIndex, Dictionary<PressType, PressTypeConfig> cfgs, ButtonBindingStore.ButtonBinding? existing)
        {
            // The result is built from scratch; press types absent from cfgs keep the new
            // binding's defaults.
            var b = new ButtonBindingStore.ButtonBinding { ButtonIndex = buttonIndex };
            foreach (var kvp in cfgs)
            {
                var cfg = kvp.Value;
                // Each mode fills only its own fields: Single the spec, Sequence the sequence,
                // Step the step list, Toggle the step list plus both toggle sequences; the others
                // stay null.
                var spec = cfg.ActionMode == ActionMode.Single ? ConfigToActionSpec(cfg) : null;
                var seq = cfg.ActionMode == ActionMode.Sequence ? SerializeFromSeqVms(cfg.SequenceSteps) : null;
                var step = (cfg.ActionMode == ActionMode.Step || cfg.ActionMode == ActionMode.Toggle) ? cfg.StepActions?.ToList() : null;
                var togOn = cfg.ActionMode == ActionMode.Toggle ? SerializeFromSeqVms(cfg.ToggleOnSequence) : null;
                var togOff = cfg.ActionMode == ActionMode.Toggle ? SerializeFromSeqVms(cfg.ToggleOffSequence) : null;
                var mi = (int)cfg.ActionMode;
                switch (kvp.Key)
                {
                    case PressType.SinglePress: b.Short = spec; b.ShortSequence = seq; b.ShortStep = step; b.ShortActionMode = mi; b.ShortToggleOnSeq = togOn; b.ShortToggleOffSeq = togOff; break;
                    case PressType.LongPress: b.Long = spec; b.LongSequence = seq; b.LongStep = step; b.LongActionMode = mi; b.LongToggleOnSeq = togOn; b.LongToggleOffSeq = togOff; break;
                    case PressType.Release: b.Release = spec; b.ReleaseSequence = seq; b.ReleaseStep = step; b.ReleaseActionMode = mi; b.ReleaseToggleOnSeq = togOn; b.ReleaseToggleOffSeq = togOff; break;
                }
            }
            // The first non-blank description found while enumerating the configs becomes the
            // binding's description.
            b.Description = cfgs.Values.Select(c => c.Description).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d));
            // Gate settings are written back from the configs onto the new binding.
            DeviceConfigView.ApplyGatesToStore(b, cfgs);
            return b;
        }

        /// <summary>
        /// Falls back to an empty ActionSpec when DeviceConfigView.ToActionSpec returns null.
        /// </summary>
        private static ButtonBindingStore.ActionSpec ConfigToActionSpec(PressTypeConfig cfg) =>
            DeviceConfigView.ToActionSpec(cfg) ?? new ButtonBindingStore.ActionSpec();
    }
}
