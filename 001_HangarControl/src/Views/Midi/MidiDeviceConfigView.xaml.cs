/*
 * Configures one MIDI input device for a profile. It builds tabs of encoder, button and fader
 * editors per layer from the device definition, tracks banks, and edits per-control LED behaviour.
 * It exports and imports settings as a JSON file, and echoes live MIDI input so the user can see
 * which control fired. Encoder bindings, LED configs and the bank count live in memory and reach
 * MidiDeviceBindingsStore only when BtnSave_Click runs. Button and fader bindings go to
 * ButtonBindingStore and AxisBindingStore at once, under a scoped id derived from the profile and
 * the current bank. _currentBank is the shared state that every key, display refresh and scoped id
 * depends on. The constructor stops the global MIDI runtime before opening its own listener, and
 * either Save or OnClosed starts that runtime again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.Midi;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Midi;
using Microsoft.Win32;
using NAudio.Midi;

namespace HangarControl.Views.Midi
{
    public partial class MidiDeviceConfigView : System.Windows.Window
    {
        /// <summary>
        /// Fixed identity of the device being edited. _midiInputId is the port id used to find the
        /// device, filter the profile's stored bindings and prefix persisted LED keys.
        /// _midiDeviceGuid is derived from it and is the device guid for bank 0.
        /// </summary>
        private readonly Guid _profileId;
        private readonly Guid _midiDeviceGuid;
        private readonly string _deviceName;
        private readonly string _midiInputId;
        private readonly MidiDeviceDefinition _definition;

        /// <summary>
        /// _store loads and saves the profile's whole MIDI state, covering every device;
        /// _layerStore holds the optional layer condition keyed by profile and input id.
        /// </summary>
        private readonly MidiDeviceBindingsStore _store = new();
        private readonly DeviceLayerStore _layerStore = new();
        /// <summary>
        /// In-memory encoder bindings keyed "{bank}|{controlId}|{direction}", for example
        /// "1|btn_a_7|press" for a bank action on bank 1. Matching ignores case. Entries for every
        /// bank sit here together; the bank prefix is what separates them.
        /// </summary>
        private readonly Dictionary<string, MidiDeviceBindingsStore.MidiDeviceBinding> _bindings = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Display boxes use three key shapes: "{controlId}|{direction}" for encoder rows,
        /// "btn:{controlId}" for unified button rows and "fader:{controlId}" for fader rows. Each
        /// shape has its own refresh method that strips or extends the key.
        /// </summary>
        private readonly Dictionary<string, TextBox> _displayBoxes = new(StringComparer.OrdinalIgnoreCase);
        private readonly MidiProvider _midiProvider = MidiProvider.Instance;
        /// <summary>
        /// Non-null only between a successful StartMidiListener and StopMidiListener.
        /// </summary>
        private IInputDevice? _listener;
        /// <summary>
        /// Replaced by loaded or imported settings and pushed into the combos by ApplySettingsToUi;
        /// saving and export read the controls instead, through ReadSettingsFromUi.
        /// </summary>
        private MidiDeviceBindingsStore.EncoderDeviceSettings _deviceSettings = new();
        private ComboBox? _speedCombo;
        private CheckBox? _accelCheckBox;
        private ComboBox? _accelMultiplierCombo;
        /// <summary>
        /// _bankCount stays at least 1; SwitchBank keeps _currentBank within 0.._bankCount-1 by
        /// wrapping.
        /// </summary>
        private int _bankCount = 1;
        private int _currentBank;
        /// <summary>
        /// LED configs keyed "{bank}|{controlId}", with no device prefix; the device prefix is
        /// added on save and stripped on load.
        /// </summary>
        private readonly Dictionary<string, MidiDeviceBindingsStore.MidiLedConfig> _ledConfigs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One toggle slot per button control id, used both for visuals and as the list of button
        /// indices to walk when a whole bank's stored button bindings are copied, shifted or
        /// cleared.
        /// </summary>
        private readonly Dictionary<string, ToggleButton> _buttonSlots = new(StringComparer.OrdinalIgnoreCase);
        private TextBlock? _bankLabel;

        /// <summary>
        /// Maps the token from MidiDeviceDefinition.MakeToken to a control id and input type;
        /// OnMidiInput looks it up with the query-style string it builds from each event.
        /// </summary>
        private readonly Dictionary<string, (string controlId, MidiDeviceDefinition.InputType type)> _tokenToControl = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fallback map keyed "{messageKind}|{messageId}", for example "midi.cc|20", used when the
        /// channel-specific lookup misses.
        /// </summary>
        private readonly Dictionary<string, (string controlId, MidiDeviceDefinition.InputType type)> _tokenToControlNoChannel = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once BtnSave_Click has restarted the MIDI runtime, so OnClosed does not start it a
        /// second time.
        /// </summary>
        private bool _runtimeRestarted;

        public MidiDeviceConfigView(Guid profileId, string deviceName, string midiInputId, MidiDeviceDefinition definition)
        {
            InitializeComponent();
            _profileId = profileId; _deviceName = deviceName;
            _midiInputId = midiInputId; _definition = definition;
            // Bank 0 uses this guid; every other bank n uses the hash of "{midiInputId}|bank{n}",
            // the same rule repeated wherever a bank's scoped id is built.
            _midiDeviceGuid = GenerateGuidFromString(midiInputId);

            TxtDeviceName.Text = definition.InstanceName.ToUpperInvariant();
            // Touches only XAML-declared elements, so it can run before the dynamic panels exist.
            RefreshLayerConditionUI();

            foreach (var d in _definition.GetControls())
            {
                var token = MidiDeviceDefinition.MakeToken(d);
                // The active mode's controls are written with the indexer, so they take precedence
                // over any variant entry added later with TryAdd.
                _tokenToControl[token] = (d.ControlId, d.Type);

                // The message kind is turned into the same "midi.cc", "midi.pitch" or "midi.note"
                // strings that arrive as DeviceInputEvent.Kind, so the fallback key can be rebuilt
                // from an event.
                var msgTypeToken = d.MsgType == MidiDeviceDefinition.MessageKind.CC ? "midi.cc" :
                                   d.MsgType == MidiDeviceDefinition.MessageKind.Pitch ? "midi.pitch" : "midi.note";
                var noChannelToken = $"{msgTypeToken}|{d.MessageId}";
                // TryAdd keeps the first control seen for a kind and id, so when two controls
                // share a message id on different channels, the channel-less fallback resolves to
                // the first one.
                _tokenToControlNoChannel.TryAdd(noChannelToken, (d.ControlId, d.Type));
            }

            // Controls from the device's other modes are registered too, but only with TryAdd.
            // Input sent while the hardware is in another mode is still recognised, and it never
            // displaces a mapping from the active mode.
            foreach (var variant in MidiDeviceDefinition.FindAllForDevice(_deviceName))
            {
                if (!string.Equals(variant.ModeId, _definition.ModeId, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var d in variant.GetControls())
                    {
                        var token = MidiDeviceDefinition.MakeToken(d);
                        _tokenToControl.TryAdd(token, (d.ControlId, d.Type));

                        var msgTypeToken = d.MsgType == MidiDeviceDefinition.MessageKind.CC ? "midi.cc" :
                                           d.MsgType == MidiDeviceDefinition.MessageKind.Pitch ? "midi.pitch" : "midi.note";
                        var noChannelToken = $"{msgTypeToken}|{d.MessageId}";
                        _tokenToControlNoChannel.TryAdd(noChannelToken, (d.ControlId, d.Type));
                    }
                }
            }

            // Stop the global MIDI listener — this window captures MIDI exclusively
            // while open. StartMidiListener() hooks the per-device listener directly.
            try { MidiRuntime.Instance.Stop(); } catch { }
            // Order matters: the settings combos and the layer tabs with their display boxes and
            // button slots must exist before LoadBindings applies settings and refreshes displays.
            BuildSettingsPanel();
            BuildLayerTabs();
            LoadBindings();
            // When access fails the status bar already shows why and no listener is opened; the
            // window stays usable for editing bindings.
            if (!TestDeviceAccess()) return;
            StartMidiListener();
        }

        /// <summary>
        /// Builds the encoder settings strip (speed, acceleration toggle and strength) into
        /// SettingsHost, and adds the bank bar below it for banking devices.
        /// </summary>
        private void BuildSettingsPanel()
        {
            var settingsBar = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("App.SurfaceAltBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 8, 20, 8),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Columns 2 and 5 are 20-pixel spacers; the controls occupy columns 0, 1, 3, 6 and 7,
            // and column 4 holds nothing.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var speedLabel = new TextBlock
            {
                Text = "Encoder Speed:",
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            Grid.SetColumn(speedLabel, 0);
            _speedCombo = new ComboBox
            {
                Width = 120, FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Background = (System.Windows.Media.Brush)FindResource("App.SurfaceBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush"),
            };
            // Each Tag carries the speed value 1..5 that ReadSettingsFromUi stores.
            // ApplySettingsToUi maps it back as index = speed - 1, so the default index 2 is speed
            // 3, "Normal".
            _speedCombo.Items.Add(new ComboBoxItem { Content = "Very Slow", Tag = 1 });
            _speedCombo.Items.Add(new ComboBoxItem { Content = "Slow", Tag = 2 });
            _speedCombo.Items.Add(new ComboBoxItem { Content = "Normal", Tag = 3 });
            _speedCombo.Items.Add(new ComboBoxItem { Content = "Fast", Tag = 4 });
            _speedCombo.Items.Add(new ComboBoxItem { Content = "Very Fast", Tag = 5 });
            _speedCombo.SelectedIndex = 2;
            Grid.SetColumn(_speedCombo, 1);

            _accelCheckBox = new CheckBox
            {
                Content = "Acceleration", FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = false,
            };
            // The strength combo is live only while acceleration is checked; ApplySettingsToUi
            // sets the same state directly when loading.
            _accelCheckBox.Checked += (s, e) => { if (_accelMultiplierCombo != null) _accelMultiplierCombo.IsEnabled = true; };
            _accelCheckBox.Unchecked += (s, e) => { if (_accelMultiplierCombo != null) _accelMultiplierCombo.IsEnabled = false; };
            Grid.SetColumn(_accelCheckBox, 3);

            var multLabel = new TextBlock
            {
                Text = "Strength:", FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            Grid.SetColumn(multLabel, 6);
            _accelMultiplierCombo = new ComboBox
            {
                Width = 70, FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Background = (System.Windows.Media.Brush)FindResource("App.SurfaceBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush"),
                IsEnabled = false,
            };
            // Items run 2x..10x with the multiplier as Tag, so index = multiplier - 2 and the
            // default index 1 means 3x.
            for (int i = 2; i <= 10; i++) _accelMultiplierCombo.Items.Add(new ComboBoxItem { Content = $"{i}x", Tag = i });
            _accelMultiplierCombo.SelectedIndex = 1;
            Grid.SetColumn(_accelMultiplierCombo, 7);

            grid.Children.Add(speedLabel); grid.Children.Add(_speedCombo);
            grid.Children.Add(_accelCheckBox); grid.Children.Add(multLabel);
            grid.Children.Add(_accelMultiplierCombo);

            settingsBar.Child = grid;
            SettingsHost.Children.Add(settingsBar);

            // Non-banking definitions get no bank bar, so _bankLabel stays null and
            // UpdateBankLabel does nothing.
            if (_definition.SupportsBanking) BuildBankBar();
        }

        /// <summary>
        /// Bank bar with previous and next, a "Bank n / N" label, and add, copy and remove buttons.
        /// Each button acts on _bankCount and _currentBank and then calls SwitchBank to redraw.
        /// </summary>
        private void BuildBankBar()
        {
            var bar = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("App.SurfaceAltBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 6, 20, 6),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var bankIcon = new TextBlock
            {
                Text = "⊞", FontSize = 16,
                Foreground = HangarControl.Helpers.ThemePalette.Fg(0xC0, 0x40, 0x00),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            Grid.SetColumn(bankIcon, 0);

            var prevBtn = MakeBankBarButton("◀");
            // Previous and next pass indices that may be -1 or _bankCount; SwitchBank wraps them.
            prevBtn.Click += (a, _) => SwitchBank(_currentBank - 1);
            Grid.SetColumn(prevBtn, 1);

            _bankLabel = new TextBlock
            {
                Text = "Bank 1 / 1", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0),
                MinWidth = 80,
                TextAlignment = TextAlignment.Center,
            };
            Grid.SetColumn(_bankLabel, 2);

            var nextBtn = MakeBankBarButton("▶");
            nextBtn.Click += (a, _) => SwitchBank(_currentBank + 1);
            Grid.SetColumn(nextBtn, 3);

            var addBtn = MakeBankBarButton("+ Add Bank");
            addBtn.Padding = new Thickness(10, 4, 10, 4);
            addBtn.Click += (a, _) =>
            {
                // The add handler appends a bank at index _bankCount, up to _definition.MaxBanks,
                // and switches to it.
                if (_bankCount >= _definition.MaxBanks)
                {
                    CustomMessageBox.Show(this, $"Maximum of {_definition.MaxBanks} banks reached.", "Limit", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                int newBankIdx = _bankCount;
                // Any MIDI bindings, stored button bindings and LED configs still sitting under
                // the new index are removed first, so the new bank starts empty even if data for
                // that index was left behind earlier.
                foreach (var k in _bindings.Keys.Where(k => k.StartsWith($"{newBankIdx}|", StringComparison.OrdinalIgnoreCase)).ToList())
                    _bindings.Remove(k);
                var newBankGuid = newBankIdx > 0 ? GenerateGuidFromString($"{_midiInputId}|bank{newBankIdx}") : _midiDeviceGuid;
                var newBankScoped = ScopedIds.ForDevice(_profileId, newBankGuid);
                var buttonStore = new ButtonBindingStore();
                foreach (var kvp in _buttonSlots) buttonStore.Clear(newBankScoped, ControlIdToButtonIndex(kvp.Key));
                foreach (var k in _ledConfigs.Keys.Where(k => k.StartsWith($"{newBankIdx}|", StringComparison.OrdinalIgnoreCase)).ToList())
                    _ledConfigs.Remove(k);
                // The count is raised only after clearing, and SwitchBank(_bankCount - 1) then
                // lands on the new bank.
                _bankCount++;
                SwitchBank(_bankCount - 1);
            };
            Grid.SetColumn(addBtn, 5);

            var copyBtn = MakeBankBarButton("⧉ Copy Bank");
            copyBtn.Padding = new Thickness(10, 4, 10, 4);
            copyBtn.Margin = new Thickness(6, 0, 0, 0);
            copyBtn.Click += (a, _) => CopyCurrentBank();
            Grid.SetColumn(copyBtn, 6);

            var removeBtn = MakeBankBarButton("✕ Remove");
            removeBtn.Padding = new Thickness(10, 4, 10, 4);
            removeBtn.Margin = new Thickness(6, 0, 0, 0);
            removeBtn.Click += (a, _) => RemoveCurrentBank();
            Grid.SetColumn(removeBtn, 7);

            grid.Children.Add(bankIcon); grid.Children.Add(prevBtn);
            grid.Children.Add(_bankLabel); grid.Children.Add(nextBtn);
            grid.Children.Add(addBtn); grid.Children.Add(copyBtn); grid.Children.Add(removeBtn);

            bar.Child = grid;
            SettingsHost.Children.Add(bar);
        }

        /// <summary>
        /// Shared look for bank bar buttons: theme brushes, hand cursor and the rounded template
        /// below.
        /// </summary>
        private Button MakeBankBarButton(string content)
        {
            return new Button
            {
                Content = content,
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush"),
                Background = (System.Windows.Media.Brush)FindResource("App.SurfaceBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("App.BorderBrush"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 4, 8, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Template = CreateBankButtonTemplate(),
            };
        }

        /// <summary>
        /// Rounded template whose Border takes background, border brush, thickness and padding from
        /// the button via template bindings. The hover trigger sets the button's BorderBrush, which
        /// flows through to the Border.
        /// </summary>
        private ControlTemplate CreateBankButtonTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            template.VisualTree = bd;
            var hover = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, HangarControl.Helpers.ThemePalette.Bg(0xC0, 0x40, 0x00)));
            template.Triggers.Add(hover);
            return template;
        }

        /// <summary>
        /// Wraps any index into range. With 3 banks, -1 gives ((-1 % 3) + 3) % 3 = 2, and 3 gives
        /// 0, so previous and next cycle.
        /// </summary>
        private void SwitchBank(int newBank)
        {
            if (_bankCount <= 0) _bankCount = 1;
            newBank = ((newBank % _bankCount) + _bankCount) % _bankCount;
            _currentBank = newBank;
            UpdateBankLabel();
            // Every display type is keyed by bank in its own way, so all four refreshes are needed
            // after a bank change or stale bindings remain visible.
            RefreshAllDisplays();
            RefreshAllButtonDisplays();
            RefreshAllButtonSlotVisuals();
            RefreshAllFaderDisplays();
        }

        private void UpdateBankLabel()
        {
            if (_bankLabel != null) _bankLabel.Text = $"Bank {_currentBank + 1} / {_bankCount}";
        }

        private void RefreshAllButtonSlotVisuals()
        {
            foreach (var kvp in _buttonSlots) RefreshButtonSlotVisual(kvp.Value, kvp.Key);
        }

        /// <summary>
        /// Walks only "fader:" display keys and strips the six-character prefix to get the control
        /// id.
        /// </summary>
        private void RefreshAllFaderDisplays()
        {
            foreach (var kvp in _displayBoxes)
            {
                if (kvp.Key.StartsWith("fader:", StringComparison.OrdinalIgnoreCase))
                {
                    var ctrlId = kvp.Key.Substring(6);
                    RefreshFaderDisplay(ctrlId);
                }
            }
        }

        /// <summary>
        /// LED button for an encoder or button header. It is highlighted in yellow when _ledConfigs
        /// holds a non-Off config for the current bank, and its tooltip then shows that config. The
        /// look is set once when built.
        /// </summary>
        private Button BuildLedConfigButton(string controlId)
        {
            var ledKey = $"{_currentBank}|{controlId}";
            bool hasLed;
            MidiDeviceBindingsStore.MidiLedConfig? existing;
            hasLed = _ledConfigs.TryGetValue(ledKey, out existing) && existing.Mode != MidiDeviceBindingsStore.MidiLedMode.Off;

            var btn = new Button
            {
                Content = "💡",
                FontSize = 13,
                Width = 32,
                Height = 24,
                Cursor = Cursors.Hand,
                ToolTip = hasLed ? existing!.ToDisplayString() : "Configure LED"
            };
            btn.Tag = controlId;
            btn.Background = hasLed 
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(48, 255, 204, 0))
                : (System.Windows.Media.Brush)FindResource("App.SurfaceBrush");
            btn.Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush");
            btn.BorderBrush = hasLed 
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 204, 0))
                : (System.Windows.Media.Brush)FindResource("App.BorderBrush");
            btn.BorderThickness = new Thickness(1);
            btn.Template = CreateBankButtonTemplate();

            btn.Click += (s, _) =>
            {
                // The control id travels in Tag rather than being captured, so the handler reads
                // it back from the clicked button.
                var ctrl = (s as Button)?.Tag as string;
                if (ctrl != null) ShowLedConfigDialog(ctrl);
            };

            return btn;
        }

        /// <summary>
        /// Modal LED editor for one control on the current bank. It prefills from any existing
        /// config, and on Save it stores the new config, or removes it when the mode is Off.
        /// </summary>
        private void ShowLedConfigDialog(string controlId)
        {
            var ledKey = $"{_currentBank}|{controlId}";
            _ledConfigs.TryGetValue(ledKey, out var existing);

            var dlg = new Window
            {
                Title = $"LED Configuration",
                Width = 500, Height = 520,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            // Set only by the Save handler, so Cancel, closing or a failed dialog leaves
            // _ledConfigs untouched.
            MidiDeviceBindingsStore.MidiLedConfig? result = null;

            var outerBorder = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("App.SurfaceBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("App.AccentBrush"),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
            };
            outerBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = HangarControl.Helpers.ThemePalette.BgColor(0xC0, 0x40, 0x00),
                Opacity = 0.3,
                BlurRadius = 20,
                ShadowDepth = 0
            };

            var dialogGrid = new Grid();
            dialogGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            dialogGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            dialogGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Title bar
            var titleBar = new Grid();
            titleBar.SetResourceReference(Panel.BackgroundProperty, "App.SurfaceAltBrush");

            var titleContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var accentBar = new Border
            {
                Background = HangarControl.Helpers.ThemePalette.Bg(0xC0, 0x40, 0x00),
                Width = 4,
                Height = 24,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 12, 0)
            };
            titleContent.Children.Add(accentBar);

            var titleLabel = new TextBlock
            {
                Text = $"LED — {controlId.ToUpperInvariant()}",
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = HangarControl.Helpers.ThemePalette.Fg(0xC0, 0x40, 0x00)
            };
            titleContent.Children.Add(titleLabel);

            titleBar.Children.Add(titleContent);
            // Borderless window, so dragging is done by hand; DragMove's exception when no button
            // is pressed is swallowed.
            titleBar.MouseLeftButtonDown += (s, e) => { try { dlg.DragMove(); } catch { } };
            Grid.SetRow(titleBar, 0);

            // Content
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(20, 16, 20, 16)
            };

            var content = new StackPanel();

            var modeTitle = new TextBlock
            {
                Text = "LED MODE", FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = HangarControl.Helpers.ThemePalette.Fg(0xC0, 0x40, 0x00),
                Margin = new Thickness(0, 0, 0, 8)
            };
            content.Children.Add(modeTitle);

            var modeCombo = new ComboBox
            {
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 16)
            };
            modeCombo.SetResourceReference(Control.BackgroundProperty, "App.SurfaceBrush");
            modeCombo.SetResourceReference(Control.ForegroundProperty, "App.TextBrush");
            modeCombo.Items.Add(new ComboBoxItem { Content = "Off", Tag = MidiDeviceBindingsStore.MidiLedMode.Off });
            modeCombo.Items.Add(new ComboBoxItem { Content = "Bound State (on when binding exists)", Tag = MidiDeviceBindingsStore.MidiLedMode.BoundState });
            modeCombo.Items.Add(new ComboBoxItem { Content = "Always On", Tag = MidiDeviceBindingsStore.MidiLedMode.AlwaysOn });
            modeCombo.Items.Add(new ComboBoxItem { Content = "Blink", Tag = MidiDeviceBindingsStore.MidiLedMode.Blink });
            modeCombo.Items.Add(new ComboBoxItem { Content = "SimVar Condition", Tag = MidiDeviceBindingsStore.MidiLedMode.SimVar });
            modeCombo.Items.Add(new ComboBoxItem { Content = "Flag State", Tag = MidiDeviceBindingsStore.MidiLedMode.FlagState });
            modeCombo.SelectedIndex = 0;
            content.Children.Add(modeCombo);

            var simVarPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
            var conditionBorder = new Border { Padding = new Thickness(12), CornerRadius = new CornerRadius(6) };
            conditionBorder.SetResourceReference(Border.BackgroundProperty, "App.SurfaceAltBrush");
            conditionBorder.SetResourceReference(Border.BorderBrushProperty, "App.BorderBrush");
            conditionBorder.BorderThickness = new Thickness(1);

            var conditionContent = new StackPanel();
            conditionContent.Children.Add(new TextBlock
            {
                Text = "SIMVAR CONDITION", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = HangarControl.Helpers.ThemePalette.Fg(0xC0, 0x40, 0x00),
                Margin = new Thickness(0, 0, 0, 8)
            });

            var varNameGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            varNameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            varNameGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Read-only: the variable name can come only from an existing config or the SimVar
            // picker.
            var svNameBox = new TextBox { IsReadOnly = true, Text = existing?.Conditions?.FirstOrDefault()?.SimVar ?? "", Padding = new Thickness(8, 6, 8, 6), FontSize = 12 };
            svNameBox.SetResourceReference(Control.BackgroundProperty, "App.SurfaceBrush");
            svNameBox.SetResourceReference(Control.ForegroundProperty, "App.TextBrush");
            Grid.SetColumn(svNameBox, 0);
            var browseBtn = new Button { Content = "Browse...", FontSize = 12, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand };
            browseBtn.SetResourceReference(Control.BackgroundProperty, "App.SurfaceAltBrush");
            browseBtn.SetResourceReference(Control.ForegroundProperty, "App.TextBrush");
            browseBtn.Template = CreateBankButtonTemplate();
            // Units default to "number" when no existing condition supplies them.
            var svUnitsBox = new TextBox { Text = existing?.Conditions?.FirstOrDefault()?.Units ?? "number", Padding = new Thickness(8, 6, 8, 6), FontSize = 12, Width = 150, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
            svUnitsBox.SetResourceReference(Control.BackgroundProperty, "App.SurfaceBrush");
            svUnitsBox.SetResourceReference(Control.ForegroundProperty, "App.TextBrush");
            browseBtn.Click += (_, __) =>
            {
                // The picker's units replace the units box only when it returns some; otherwise
                // the typed units stay.
                var picker = new Views.ControlBindings.SimVarPickerDialog(null, null) { Owner = dlg };
                if (picker.ShowDialog() == true && !string.IsNullOrEmpty(picker.SelectedVariable))
                {
                    svNameBox.Text = picker.SelectedVariable;
                    if (!string.IsNullOrEmpty(picker.SelectedUnits)) svUnitsBox.Text = picker.SelectedUnits;
                }
            };
            Grid.SetColumn(browseBtn, 1);
            varNameGrid.Children.Add(svNameBox);
            varNameGrid.Children.Add(browseBtn);
            conditionContent.Children.Add(varNameGrid);

            conditionContent.Children.Add(new TextBlock { Text = "Units:", FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"), Margin = new Thickness(0, 0, 0, 4) });
            conditionContent.Children.Add(svUnitsBox);

            var conditionRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var svOperatorCombo = new ComboBox { Width = 100, FontSize = 12, Margin = new Thickness(0, 0, 8, 0) };
            svOperatorCombo.SetResourceReference(Control.BackgroundProperty, "App.SurfaceBrush");
            svOperatorCombo.SetResourceReference(Control.ForegroundProperty, "App.TextBrush");
            // The Tag is the operator string stored in the condition; "not zero" stores "!= 0",
            // the same value used as the fallback on save.
            foreach (var (label, op) in new[] { ("not zero", "!= 0"), ("equal to", "="), ("not equal to", "!="), ("greater than", ">"), ("equal or greater than", ">="), ("less than", "<"), ("equal or less than", "<=") })
                svOperatorCombo.Items.Add(new ComboBoxItem { Content = label, Tag = op });
            svOperatorCombo.SelectedIndex = 0;
            var svValueBox = new TextBox { Text = "0", Width = 100, Padding = new Thickness(8, 6, 8, 6), FontSize = 12 };
            svValueBox.SetResourceReference(Control.BackgroundProperty, "App.SurfaceBrush");
            svValueBox.SetResourceReference(Control.ForegroundProperty, "App.TextBrush");
            conditionRow.Children.Add(new TextBlock { Text = "Operator:", FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            conditionRow.Children.Add(svOperatorCombo);
            conditionRow.Children.Add(new TextBlock { Text = "Value:", FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) });
            conditionRow.Children.Add(svValueBox);
            conditionContent.Children.Add(conditionRow);

            var logicRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            var svLogicCombo = new ComboBox { Width = 80, FontSize = 12 };
            svLogicCombo.SetResourceReference(Control.BackgroundProperty, "App.SurfaceBrush");
            svLogicCombo.SetResourceReference(Control.ForegroundProperty, "App.TextBrush");
            svLogicCombo.Items.Add(new ComboBoxItem { Content = "OR", Tag = "Or" });
            svLogicCombo.Items.Add(new ComboBoxItem { Content = "AND", Tag = "And" });
            svLogicCombo.SelectedIndex = 0;
            logicRow.Children.Add(new TextBlock { Text = "Multi-condition logic:", FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            logicRow.Children.Add(svLogicCombo);
            conditionContent.Children.Add(logicRow);

            conditionBorder.Child = conditionContent;
            simVarPanel.Children.Add(conditionBorder);
            content.Children.Add(simVarPanel);

            var flagPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
            flagPanel.Children.Add(new TextBlock { Text = "Flag Name:", FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"), Margin = new Thickness(0, 0, 0, 4) });
            var flagCombo = new ComboBox { FontSize = 12, DisplayMemberPath = "Name" };
            flagCombo.SetResourceReference(Control.BackgroundProperty, "App.SurfaceBrush");
            flagCombo.SetResourceReference(Control.ForegroundProperty, "App.TextBrush");
            // A missing or unreadable flag store leaves the combo empty; saving FlagState then
            // stores no flag name.
            try { var flags = new Services.ControlBindings.FlagStore().LoadAll(); flagCombo.ItemsSource = flags; if (flags.Count > 0) flagCombo.SelectedIndex = 0; } catch { }
            flagPanel.Children.Add(flagCombo);
            content.Children.Add(flagPanel);

            var invertCheck = new CheckBox { Content = "Invert (flip on/off)", FontSize = 12, IsChecked = existing?.Inverted ?? false, Margin = new Thickness(0, 8, 0, 0) };
            invertCheck.SetResourceReference(Control.ForegroundProperty, "App.TextSecondaryBrush");
            content.Children.Add(invertCheck);

            scroll.Content = content;
            Grid.SetRow(scroll, 1);

            // Footer
            var footerBorder = new Border { Padding = new Thickness(20, 12, 20, 12) };
            footerBorder.SetResourceReference(Panel.BackgroundProperty, "App.SurfaceAltBrush");
            var footerGrid = new Grid();
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var saveBtn = new Button { Content = "Save", FontSize = 13, Padding = new Thickness(32, 8, 32, 8), Cursor = Cursors.Hand, Background = (System.Windows.Media.Brush)HangarControl.Helpers.ThemePalette.Bg(0xC0, 0x40, 0x00), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0) };
            saveBtn.Template = CreateBankButtonTemplate();
            saveBtn.Click += (_, __) =>
            {
                // The mode comes from the selected item's Tag and falls back to Off when nothing
                // valid is selected.
                var selMode = (modeCombo.SelectedItem as ComboBoxItem)?.Tag is MidiDeviceBindingsStore.MidiLedMode m ? m : MidiDeviceBindingsStore.MidiLedMode.Off;
                var cfg = new MidiDeviceBindingsStore.MidiLedConfig { ControlId = controlId, Mode = selMode, Inverted = invertCheck.IsChecked == true };
                if (selMode == MidiDeviceBindingsStore.MidiLedMode.SimVar)
                {
                    var op = (svOperatorCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "!= 0";
                    // A value that does not parse leaves val at 0, so "abc" saves as 0.
                    double.TryParse(svValueBox.Text, out var val);
                    // Only one condition is edited and saved; any further conditions in an
                    // existing config are replaced by this single-entry list.
                    cfg.Conditions = new List<MidiDeviceBindingsStore.MidiLedCondition>
                    {
                        new MidiDeviceBindingsStore.MidiLedCondition { SimVar = svNameBox.Text, Units = svUnitsBox.Text, Operator = op, Value = val }
                    };
                    cfg.ConditionLogic = (svLogicCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Or";
                }
                else if (selMode == MidiDeviceBindingsStore.MidiLedMode.FlagState)
                {
                    var selFlag = flagCombo.SelectedItem as Services.ControlBindings.FlagStore.FlagDefinition;
                    if (selFlag != null) cfg.FlagName = selFlag.Name;
                }
                result = cfg;
                dlg.DialogResult = true;
                dlg.Close();
            };
            Grid.SetColumn(saveBtn, 1);

            var cancelBtn = new Button { Content = "Cancel", FontSize = 13, Padding = new Thickness(24, 8, 24, 8), Cursor = Cursors.Hand, Margin = new Thickness(8, 0, 0, 0) };
            cancelBtn.SetResourceReference(Control.BackgroundProperty, "App.SurfaceAltBrush");
            cancelBtn.SetResourceReference(Control.ForegroundProperty, "App.TextBrush");
            cancelBtn.SetResourceReference(Control.BorderBrushProperty, "App.BorderBrush");
            cancelBtn.BorderThickness = new Thickness(1);
            cancelBtn.Template = CreateBankButtonTemplate();
            cancelBtn.Click += (_, __) => { dlg.DialogResult = false; dlg.Close(); };
            Grid.SetColumn(cancelBtn, 2);

            footerGrid.Children.Add(saveBtn);
            footerGrid.Children.Add(cancelBtn);
            footerBorder.Child = footerGrid;
            Grid.SetRow(footerBorder, 2);

            dialogGrid.Children.Add(titleBar);
            dialogGrid.Children.Add(scroll);
            dialogGrid.Children.Add(footerBorder);
            outerBorder.Child = dialogGrid;
            dlg.Content = outerBorder;

            // The handler is attached before the existing mode is preselected, so selecting that
            // mode below also reveals the matching SimVar or flag panel.
            modeCombo.SelectionChanged += (_, __) =>
            {
                var m = (modeCombo.SelectedItem as ComboBoxItem)?.Tag is MidiDeviceBindingsStore.MidiLedMode mm ? mm : MidiDeviceBindingsStore.MidiLedMode.Off;
                simVarPanel.Visibility = m == MidiDeviceBindingsStore.MidiLedMode.SimVar ? Visibility.Visible : Visibility.Collapsed;
                flagPanel.Visibility = m == MidiDeviceBindingsStore.MidiLedMode.FlagState ? Visibility.Visible : Visibility.Collapsed;
            };

            if (existing != null)
            {
                for (int i = 0; i < modeCombo.Items.Count; i++)
                    if ((modeCombo.Items[i] as ComboBoxItem)?.Tag is MidiDeviceBindingsStore.MidiLedMode m && m == existing.Mode)
                    { modeCombo.SelectedIndex = i; break; }
                if (existing.Mode == MidiDeviceBindingsStore.MidiLedMode.SimVar && existing.Conditions?.Count > 0)
                {
                    var cond = existing.Conditions[0];
                    // The first condition's fields overwrite the defaults set when the boxes were
                    // created, including the value box's "0".
                    svNameBox.Text = cond.SimVar; svUnitsBox.Text = cond.Units; svValueBox.Text = cond.Value.ToString();
                    for (int i = 0; i < svOperatorCombo.Items.Count; i++)
                        if ((svOperatorCombo.Items[i] as ComboBoxItem)?.Tag?.ToString() == cond.Operator) { svOperatorCombo.SelectedIndex = i; break; }
                    for (int i = 0; i < svLogicCombo.Items.Count; i++)
                        if ((svLogicCombo.Items[i] as ComboBoxItem)?.Tag?.ToString() == existing.ConditionLogic) { svLogicCombo.SelectedIndex = i; break; }
                }
                if (existing.Mode == MidiDeviceBindingsStore.MidiLedMode.FlagState && !string.IsNullOrEmpty(existing.FlagName))
                {
                    for (int i = 0; i < flagCombo.Items.Count; i++)
                        if (flagCombo.Items[i] is Services.ControlBindings.FlagStore.FlagDefinition fd && string.Equals(fd.Name, existing.FlagName, StringComparison.OrdinalIgnoreCase)) { flagCombo.SelectedIndex = i; break; }
                }
            }

            // Saving Off deletes the key, so "no entry" and "Off" look the same to every reader of
            // _ledConfigs.
            if (dlg.ShowDialog() == true && result != null)
            {
                if (result.Mode == MidiDeviceBindingsStore.MidiLedMode.Off)
                    _ledConfigs.Remove(ledKey);
                else
                    _ledConfigs[ledKey] = result;
            }
        }

        /// <summary>
        /// Asks for a scope only when the device banks and has more than one bank. Yes means "bank"
        /// and No means "device"; otherwise the scope stays "device".
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var isMultiBank = _definition.SupportsBanking && _bankCount > 1;
            var scope = "device";

            if (isMultiBank)
            {
                var choice = CustomMessageBox.Show(this,
                    $"Export just Bank {_currentBank + 1}?\n\nYes = Current Bank only\nNo = All {_bankCount} Banks",
                    "Export Scope", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (choice == MessageBoxResult.Cancel) return;
                scope = choice == MessageBoxResult.Yes ? "bank" : "device";
            }

            // The data is gathered before the save dialog opens, so cancelling the dialog only
            // discards it.
            var exportData = BuildExportData(scope);

            var saveDialog = new SaveFileDialog
            {
                Title = "Export MIDI Configuration",
                Filter = "HangarControl MIDI Config (*.hcmidi)|*.hcmidi",
                FileName = $"{_definition.InstanceName}_{(isMultiBank && scope == "bank" ? $"Bank{_currentBank + 1}" : "AllBanks")}_{DateTime.Now:yyyyMMdd}.hcmidi"
            };
            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(exportData, _exportJson);
                    System.IO.File.WriteAllText(saveDialog.FileName, json);
                    CustomMessageBox.Show(this, "Configuration exported successfully.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show(this, "Export failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Collects everything for the chosen banks into one export object. Bank numbers are
        /// rebased to start at 0, so exporting bank 2 alone writes its entries as bank 0, which is
        /// what ImportBankData expects for "bank" files.
        /// </summary>
        private MidiDeviceBindingsStore.MidiExportData BuildExportData(string scope)
        {
            var exportData = new MidiDeviceBindingsStore.MidiExportData
            {
                DeviceName = _definition.InstanceName,
                ModeId = _definition.ModeId,
                Scope = scope,
                EncoderSettings = ReadSettingsFromUi(),
            };

            int startBank, endBank;
            if (scope == "bank")
            {
                startBank = _currentBank;
                endBank = _currentBank;
                exportData.SourceBank = _currentBank;
                exportData.BankCount = 1;
            }
            else
            {
                startBank = 0;
                endBank = _bankCount - 1;
                exportData.SourceBank = 0;
                exportData.BankCount = _bankCount;
            }

            var bindings = new List<MidiDeviceBindingsStore.MidiDeviceBinding>();
            var buttonBindingsJson = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var axisBindingsJson = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ledConfigs = new Dictionary<string, MidiDeviceBindingsStore.MidiLedConfig>(StringComparer.OrdinalIgnoreCase);

            var buttonStore = new ButtonBindingStore();
            var axisStore = new AxisBindingStore();

            // For each bank, output bank = bank - startBank; in device scope that leaves numbers
            // unchanged.
            for (int bank = startBank; bank <= endBank; bank++)
            {
                int outputBank = bank - startBank;

                // MIDI binding dictionary entries
                var bankPref = $"{bank}|";
                // Only bindings that have an action are exported; empty placeholders stay behind.
                var matchingPairs = _bindings
                    .Where(kvp => kvp.Key.StartsWith(bankPref, StringComparison.OrdinalIgnoreCase) && kvp.Value.HasAction())
                    .ToList();
                foreach (var kvp in matchingPairs)
                {
                    var b = kvp.Value.Clone();
                    b.Bank = outputBank;
                    b.DeviceId = ""; // device id is reassigned at import
                    bindings.Add(b);
                }

                // Button bindings (ButtonBindingStore)
                var bankGuid = bank > 0 ? GenerateGuidFromString($"{_midiInputId}|bank{bank}") : _midiDeviceGuid;
                // The scoped id for this bank follows the same guid rule as everywhere else, so
                // the stores are read under the id they were written with.
                var bankScoped = ScopedIds.ForDevice(_profileId, bankGuid);
                foreach (var kvp in _buttonSlots)
                {
                    var btnIndex = ControlIdToButtonIndex(kvp.Key);
                    var buttonBinding = buttonStore.Load(bankScoped, btnIndex);
                    if (buttonBinding != null && HasAnyAction(buttonBinding))
                    {
                        // Stored button bindings are exported as nested JSON strings keyed
                        // "{outputBank}|{buttonIndex}", for example "0|107". Only slots with at
                        // least one action are included.
                        var exportKey = $"{outputBank}|{btnIndex}";
                        buttonBindingsJson[exportKey] = System.Text.Json.JsonSerializer.Serialize(buttonBinding, _exportJson);
                    }
                }

                // Axis bindings
                foreach (var ctrl in _definition.GetControls().Where(c => c.Type == MidiDeviceDefinition.InputType.Fader))
                {
                    // Axis bindings are keyed "{outputBank}|{axisIndex}", with the index from
                    // FaderControlIdToAxisIndex, and any non-null binding is exported.
                    var axisIndex = FaderControlIdToAxisIndex(ctrl.ControlId);
                    var axisBinding = axisStore.Load(bankScoped, axisIndex);
                    if (axisBinding != null)
                    {
                        var exportKey = $"{outputBank}|{axisIndex}";
                        axisBindingsJson[exportKey] = System.Text.Json.JsonSerializer.Serialize(axisBinding, _exportJson);
                    }
                }

                // LED configs
                var ledPref = $"{bank}|";
                foreach (var kvp in _ledConfigs.Where(k => k.Key.StartsWith(ledPref, StringComparison.OrdinalIgnoreCase)))
                {
                    // The bank prefix is stripped and replaced with the output bank; configs are
                    // cloned so the export does not share instances with _ledConfigs.
                    var controlId = kvp.Key.Substring(ledPref.Length);
                    ledConfigs[$"{outputBank}|{controlId}"] = kvp.Value.Clone();
                }
            }

            exportData.Bindings = bindings;
            // Empty collections are left unset rather than written as empty dictionaries.
            if (buttonBindingsJson.Count > 0) exportData.ButtonBindingsJson = buttonBindingsJson;
            if (axisBindingsJson.Count > 0) exportData.AxisBindingsJson = axisBindingsJson;
            if (ledConfigs.Count > 0) exportData.LedConfigs = ledConfigs;

            return exportData;
        }

        /// <summary>
        /// Reads a .hcmidi file and replaces either the current bank or the whole device. It asks
        /// for confirmation on a mode mismatch and before overwriting, then applies encoder
        /// settings and refreshes every display.
        /// </summary>
        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            var openDialog = new OpenFileDialog
            {
                Title = "Import MIDI Configuration",
                Filter = "HangarControl MIDI Config (*.hcmidi)|*.hcmidi|All Files (*.*)|*.*"
            };
            if (openDialog.ShowDialog() != true) return;

            MidiDeviceBindingsStore.MidiExportData data;
            try
            {
                var json = System.IO.File.ReadAllText(openDialog.FileName);
                // A file that parses to null is turned into an exception so it takes the same
                // error path as unreadable JSON.
                data = System.Text.Json.JsonSerializer.Deserialize<MidiDeviceBindingsStore.MidiExportData>(json, _importJson)
                    ?? throw new InvalidOperationException("Invalid file format");
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, "Import failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Validate mode compatibility
            if (!string.Equals(data.ModeId, _definition.ModeId, StringComparison.OrdinalIgnoreCase))
            {
                var result = CustomMessageBox.Show(this,
                    $"This file was exported from '{data.ModeId}' mode but this device is in '{_definition.ModeId}' mode. Import anyway?",
                    "Mode Mismatch", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result != MessageBoxResult.Yes) return;
            }

            if (data.Scope == "bank")
            {
                var confirm = CustomMessageBox.Show(this,
                    $"Import bank configuration into Bank {_currentBank + 1}? This will replace existing bindings on this bank.",
                    "Confirm Import", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
                // Bank-scope files always hold their data as bank 0, because BuildExportData
                // rebases it, and that data lands on whichever bank is showing.
                ImportBankData(data, sourceBank: 0, targetBank: _currentBank);
            }
            else
            {
                var confirm = CustomMessageBox.Show(this,
                    $"Import full device configuration ({data.BankCount} banks)? This will replace ALL existing bindings.",
                    "Confirm Import", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;

                // Clear all bindings
                _bindings.Clear();
                // A full import wipes in-memory bindings and LED configs for all banks before
                // rebuilding banks 0..BankCount-1 from the file.
                _ledConfigs.Clear();
                // A file with BankCount 0 still leaves one bank.
                _bankCount = Math.Max(1, data.BankCount);
                for (int b = 0; b < data.BankCount; b++)
                    ImportBankData(data, sourceBank: b, targetBank: b);
                // The view returns to bank 0; the refreshes below redraw it, and SwitchBank is not
                // called.
                _currentBank = 0;
                UpdateBankLabel();
            }

            // Apply encoder settings
            if (data.EncoderSettings != null)
            {
                // The imported settings object replaces the current one and is pushed into the
                // combos.
                _deviceSettings = data.EncoderSettings;
                ApplySettingsToUi();
            }

            RefreshAllDisplays();
            RefreshAllButtonDisplays();
            RefreshAllButtonSlotVisuals();
            RefreshAllFaderDisplays();
            CustomMessageBox.Show(this, "Configuration imported successfully.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Indented camelCase output with enums written as names. This applies to the file and to
        /// the nested button and axis JSON strings inside it.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions _exportJson = new()
        {
            WriteIndented = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        /// <summary>
        /// Case-insensitive names let the camelCase export be read back; enums are accepted as
        /// names.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions _importJson = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        /// <summary>
        /// Replaces one bank from export data. Entries tagged sourceBank are rewritten to
        /// targetBank, and existing MIDI bindings, stored button bindings and LED configs for the
        /// target are cleared first.
        /// </summary>
        private void ImportBankData(MidiDeviceBindingsStore.MidiExportData data, int sourceBank, int targetBank)
        {
            var targetPrefix = $"{targetBank}|";

            // Clear existing bindings for target bank
            foreach (var k in _bindings.Keys.Where(k => k.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase)).ToList())
                _bindings.Remove(k);

            // MIDI bindings
            if (data.Bindings != null)
            {
                // Each imported binding is cloned, given this device's input id and moved to the
                // target bank; the key matches the "{bank}|{controlId}|{direction}" shape used
                // everywhere.
                foreach (var b in data.Bindings.Where(b => b.Bank == sourceBank))
                {
                    var clone = b.Clone();
                    clone.DeviceId = _midiInputId;
                    clone.Bank = targetBank;
                    var key = $"{targetBank}|{clone.ControlId}|{clone.Direction}";
                    _bindings[key] = clone;
                }
            }

            // Build target GUID and scoped ID
            var targetGuid = targetBank > 0 ? GenerateGuidFromString($"{_midiInputId}|bank{targetBank}") : _midiDeviceGuid;
            // The target scoped id follows the bank guid rule, so imported button and axis data is
            // filed under the bank it now belongs to.
            var targetScoped = ScopedIds.ForDevice(_profileId, targetGuid);

            var buttonStore = new ButtonBindingStore();

            // Clear existing button bindings for target bank
            foreach (var kvp in _buttonSlots)
            {
                var btnIndex = ControlIdToButtonIndex(kvp.Key);
                // Every known button slot is cleared on the target bank before importing, so
                // buttons absent from the file end up unbound.
                buttonStore.Clear(targetScoped, btnIndex);
            }

            // Import button bindings
            if (data.ButtonBindingsJson != null)
            {
                foreach (var kvp in data.ButtonBindingsJson)
                {
                    // Keys must be exactly "{bank}|{index}" with both parts numeric and the bank
                    // equal to sourceBank; anything else is skipped.
                    var parts = kvp.Key.Split('|');
                    if (parts.Length != 2) continue;
                    if (!int.TryParse(parts[0], out var bank) || bank != sourceBank) continue;
                    if (!int.TryParse(parts[1], out var btnIndex)) continue;

                    // Each value is a nested JSON string. A malformed one is skipped.
                    ButtonBindingStore.ButtonBinding? binding;
                    // The binding is saved as deserialized; the index parsed from the key is used
                    // only for filtering.
                    try { binding = System.Text.Json.JsonSerializer.Deserialize<ButtonBindingStore.ButtonBinding>(kvp.Value, _importJson); }
                    catch (System.Text.Json.JsonException) { continue; }
                    if (binding != null)
                        buttonStore.Save(targetScoped, binding);
                }
            }

            // Import axis bindings
            var axisStore = new AxisBindingStore();
            if (data.AxisBindingsJson != null)
            {
                foreach (var kvp in data.AxisBindingsJson)
                {
                    var parts = kvp.Key.Split('|');
                    if (parts.Length != 2) continue;
                    if (!int.TryParse(parts[0], out var bank) || bank != sourceBank) continue;
                    if (!int.TryParse(parts[1], out var axisIndex)) continue;

                    AxisBindingStore.AxisBinding? axisBinding;
                    try { axisBinding = System.Text.Json.JsonSerializer.Deserialize<AxisBindingStore.AxisBinding>(kvp.Value, _importJson); }
                    catch (System.Text.Json.JsonException) { continue; }
                    if (axisBinding != null)
                    {
                        // Axis bindings are re-homed explicitly: the device id becomes the target
                        // scope and the source index comes from the key.
                        axisBinding.DeviceId = targetScoped;
                        axisBinding.SourceIndex = axisIndex;
                        axisStore.Save(axisBinding);
                    }
                }
            }

            // LED configs
            var ledTargetPrefix = $"{targetBank}|";
            // The target bank's LED configs are dropped first so the bank ends up holding only
            // what the file carries.
            foreach (var k in _ledConfigs.Keys.Where(k => k.StartsWith(ledTargetPrefix, StringComparison.OrdinalIgnoreCase)).ToList())
                _ledConfigs.Remove(k);

            if (data.LedConfigs != null)
            {
                foreach (var kvp in data.LedConfigs)
                {
                    // Splitting into at most two parts keeps the rest of the key whole as the
                    // control id, even if it contains further '|' characters.
                    var parts = kvp.Key.Split('|', 2);
                    if (parts.Length != 2) continue;
                    if (!int.TryParse(parts[0], out var bank) || bank != sourceBank) continue;
                    _ledConfigs[$"{targetBank}|{parts[1]}"] = kvp.Value.Clone();
                }
            }
        }

        /// <summary>
        /// Appends a new bank that copies the current bank's MIDI bindings and stored button
        /// bindings, then switches to it; the bank limit is checked first.
        /// </summary>
        private void CopyCurrentBank()
        {
            if (_bankCount >= _definition.MaxBanks)
            {
                CustomMessageBox.Show(this, $"Maximum of {_definition.MaxBanks} banks reached.", "Limit", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The new bank takes index _bankCount, and the count is raised before copying so the
            // new bank is in range when SwitchBank runs.
            int sourceBank = _currentBank;
            int newBank = _bankCount;
            _bankCount++;

            // MIDI bindings — copy from source to new bank
            foreach (var kvp in _bindings.Where(kv => kv.Key.StartsWith($"{sourceBank}|", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // The key's first segment is the bank, so the text after the first '|' is
                // "{controlId}|{direction}", and re-prefixing it gives the new key.
                var dataPart = kvp.Key.Substring(kvp.Key.IndexOf('|') + 1);
                var newKey = $"{newBank}|{dataPart}";
                var binding = kvp.Value.Clone();
                binding.Bank = newBank;
                _bindings[newKey] = binding;
            }

            // Button bindings — copy from old bank to new bank
            var sourceScoped = ScopedDeviceId;
            // The source is ScopedDeviceId, which is still the current bank because _currentBank
            // has not changed yet; the target uses the new bank's guid.
            var targetGuid = newBank > 0 ? GenerateGuidFromString($"{_midiInputId}|bank{newBank}") : _midiDeviceGuid;
            var targetScoped = ScopedIds.ForDevice(_profileId, targetGuid);

            var buttonStore = new ButtonBindingStore();
            foreach (var ctrl in _buttonSlots)
            {
                var btnIndex = ControlIdToButtonIndex(ctrl.Key);
                var binding = buttonStore.Load(sourceScoped, btnIndex);
                // Only button bindings with at least one action are copied.
                if (binding != null && HasAnyAction(binding))
                    buttonStore.Save(targetScoped, binding);
            }

            SwitchBank(newBank);
        }

        /// <summary>
        /// Removes the current bank and shifts every later bank down by one, so bank indices stay
        /// contiguous from 0. This covers MIDI bindings, stored button and axis bindings and LED
        /// configs.
        /// </summary>
        private void RemoveCurrentBank()
        {
            if (_bankCount <= 1)
            {
                CustomMessageBox.Show(this, "Cannot remove the last bank.", "Remove Bank", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = CustomMessageBox.Show(this, $"Remove Bank {_currentBank + 1} and all its bindings?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Example with 4 banks, removing bank 1: bank 1 is cleared, banks 2 and 3 move to 1
            // and 2, bank 3's stored button slots are cleared, the count becomes 3 and the view
            // switches to min(1, 2) = 1.
            int removing = _currentBank;

            // Clear MIDI and button bindings for the bank being removed
            var buttonStore = new ButtonBindingStore();
            var axisStore = new AxisBindingStore();
            // Fader controls are collected once because axis bindings are cleared and shifted per
            // fader for each bank.
            var faderControls = _definition.GetControls().Where(c => c.Type == MidiDeviceDefinition.InputType.Fader).ToList();
            foreach (var k in _bindings.Keys.Where(k => k.StartsWith($"{removing}|", StringComparison.OrdinalIgnoreCase)).ToList())
                _bindings.Remove(k);

            // The removed bank's stored button and axis bindings are cleared under its own scoped
            // id before anything shifts into it.
            var srcGuid = removing > 0 ? GenerateGuidFromString($"{_midiInputId}|bank{removing}") : _midiDeviceGuid;
            var srcScoped = ScopedIds.ForDevice(_profileId, srcGuid);
            foreach (var kvp in _buttonSlots)
            {
                var btnIndex = ControlIdToButtonIndex(kvp.Key);
                buttonStore.Clear(srcScoped, btnIndex);
            }
            foreach (var ctrl in faderControls)
                axisStore.Clear(srcScoped, FaderControlIdToAxisIndex(ctrl.ControlId));

            // LED configs
            foreach (var k in _ledConfigs.Keys.Where(k => k.StartsWith($"{removing}|", StringComparison.OrdinalIgnoreCase)).ToList())
                _ledConfigs.Remove(k);

            // Shift MIDI bindings from b+1..N to b..N-1
            for (int b = removing + 1; b < _bankCount; b++)
            {
                // Each later bank b moves down to b - 1. Because the removed bank was cleared
                // first and each source is cleared after moving, every target is empty when it
                // receives data.
                int targetBank = b - 1;
                // Keys are listed before the loop body so entries can be removed and re-added
                // during iteration.
                foreach (var k in _bindings.Keys.Where(k => k.StartsWith($"{b}|", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    var binding = _bindings[k];
                    _bindings.Remove(k);
                    binding.Bank = targetBank;
                    var dataPart = k.Substring(k.IndexOf('|') + 1);
                    _bindings[$"{targetBank}|{dataPart}"] = binding;
                }
                // Shift button bindings
                var fromGuid = b > 0 ? GenerateGuidFromString($"{_midiInputId}|bank{b}") : _midiDeviceGuid;
                var toGuid = targetBank > 0 ? GenerateGuidFromString($"{_midiInputId}|bank{targetBank}") : _midiDeviceGuid;
                var fromScoped = ScopedIds.ForDevice(_profileId, fromGuid);
                var toScoped = ScopedIds.ForDevice(_profileId, toGuid);

                foreach (var kvp in _buttonSlots)
                {
                    var btnIndex = ControlIdToButtonIndex(kvp.Key);
                    var binding = buttonStore.Load(fromScoped, btnIndex);
                    // A slot with no action is not carried over, but the source is still cleared.
                    if (binding != null && HasAnyAction(binding))
                        buttonStore.Save(toScoped, binding);
                    buttonStore.Clear(fromScoped, btnIndex);
                }

                // Shift axis bindings
                foreach (var ctrl in faderControls)
                {
                    var axisIndex = FaderControlIdToAxisIndex(ctrl.ControlId);
                    var axisBinding = axisStore.Load(fromScoped, axisIndex);
                    // Axis bindings are moved by changing their DeviceId to the lower bank's scope
                    // and saving, then clearing the old scope.
                    if (axisBinding != null)
                    {
                        axisBinding.DeviceId = toScoped;
                        axisStore.Save(axisBinding);
                    }
                    axisStore.Clear(fromScoped, axisIndex);
                }

                // Shift LED configs
                foreach (var k in _ledConfigs.Keys.Where(k => k.StartsWith($"{b}|", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    var val = _ledConfigs[k];
                    _ledConfigs.Remove(k);
                    var dataPart = k.Substring(k.IndexOf('|') + 1);
                    _ledConfigs[$"{targetBank}|{dataPart}"] = val;
                }
            }

            // Clear button bindings for the last bank, which no longer exists
            int lastBank = _bankCount - 1;
            // After the shift, the highest old index still holds a copy of its button bindings
            // under its own guid, so those slots are cleared before the count drops.
            var lastGuid = lastBank > 0 ? GenerateGuidFromString($"{_midiInputId}|bank{lastBank}") : _midiDeviceGuid;
            var lastScoped = ScopedIds.ForDevice(_profileId, lastGuid);
            foreach (var kvp in _buttonSlots)
            {
                var btnIndex = ControlIdToButtonIndex(kvp.Key);
                buttonStore.Clear(lastScoped, btnIndex);
            }

            _bankCount--;
            // Stays on the same index when it still exists, otherwise moves to the new last bank.
            SwitchBank(Math.Min(removing, _bankCount - 1));
        }

        /// <summary>
        /// Builds one tab per definition layer. Each tab holds encoder sections, with their push
        /// button where one is found, a wrap panel of the remaining buttons, and fader sections, in
        /// that order.
        /// </summary>
        private void BuildLayerTabs()
        {
            var layers = _definition.GetLayers();
            var allControls = _definition.GetControls();

            foreach (var layer in layers)
            {
                var tab = new TabItem
                {
                    Header = "LAYER " + layer,
                    Style = (System.Windows.Style)FindResource("LayerTab"),
                };

                var scroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(20, 16, 20, 16),
                };

                var content = new StackPanel();

                // Layers are matched by name without regard to case.
                var layerControls = allControls.Where(c =>
                    string.Equals(c.Layer, layer, StringComparison.OrdinalIgnoreCase)).ToList();

                var encoders = layerControls.Where(c => c.Type == MidiDeviceDefinition.InputType.EndlessKnob).ToList();
                if (encoders.Count > 0)
                {
                    content.Children.Add(BuildSectionHeader("ENCODERS"));
                    foreach (var enc in encoders)
                    {
                        // An encoder's push button is a Button in the same layer whose id starts
                        // with "encbtn" and ends with "_" plus the encoder id's last segment; for
                        // an encoder ending "_3", "encbtn_a_3" matches.
                        var pushBtn = layerControls.FirstOrDefault(c =>
                            c.Type == MidiDeviceDefinition.InputType.Button &&
                            c.ControlId.StartsWith("encbtn", StringComparison.OrdinalIgnoreCase) &&
                            c.ControlId.EndsWith("_" + enc.ControlId.Split('_').Last(), StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(c.Layer, enc.Layer, StringComparison.OrdinalIgnoreCase));
                        content.Children.Add(BuildEncoderSection(enc, pushBtn));
                    }
                }

                // "encbtn" controls are excluded here, so push buttons appear only inside their
                // encoder's section.
                var buttons = layerControls.Where(c =>
                    c.Type == MidiDeviceDefinition.InputType.Button &&
                    !c.ControlId.StartsWith("encbtn", StringComparison.OrdinalIgnoreCase)).ToList();
                if (buttons.Count > 0)
                {
                    content.Children.Add(BuildSectionHeader("BUTTONS"));
                    var btnPanel = new Border
                    {
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 12),
                    };
                    btnPanel.SetResourceReference(Border.BackgroundProperty, "App.SurfaceAltBrush");
                    btnPanel.SetResourceReference(Border.BorderBrushProperty, "App.BorderBrush");
                    var wp = new WrapPanel();
                    foreach (var btn in buttons) wp.Children.Add(BuildButtonSlot(btn));
                    btnPanel.Child = wp;
                    content.Children.Add(btnPanel);
                }

                var faders = layerControls.Where(c => c.Type == MidiDeviceDefinition.InputType.Fader).ToList();
                if (faders.Count > 0)
                {
                    content.Children.Add(BuildSectionHeader("FADERS"));
                    foreach (var f in faders) content.Children.Add(BuildFaderSection(f));
                }

                scroll.Content = content;
                tab.Content = scroll;
                LayerTabs.Items.Add(tab);
            }
            // The first layer is selected so the window opens on content.
            if (LayerTabs.Items.Count > 0) LayerTabs.SelectedIndex = 0;
        }

        private UIElement BuildSectionHeader(string text)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 4) };
            var label = new TextBlock
            {
                Text = text, FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush"),
                Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(label);
            return panel;
        }

        /// <summary>
        /// Card for one encoder: a header with its label and an LED button when the definition has
        /// outputs, clockwise and counter-clockwise rows bound through _bindings, and the push
        /// button slot when one is given.
        /// </summary>
        private Border BuildEncoderSection(MidiDeviceDefinition.ControlDescriptor encoder, MidiDeviceDefinition.ControlDescriptor? pushButton)
        {
            var section = new Border
            {
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12),
            };
            section.SetResourceReference(Border.BackgroundProperty, "App.SurfaceAltBrush");
            section.SetResourceReference(Border.BorderBrushProperty, "App.BorderBrush");

            var inner = new StackPanel();
            var encLabelPanel = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            encLabelPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            encLabelPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            encLabelPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var accentBar = new Border { Background = HangarControl.Helpers.ThemePalette.Bg(0xC0, 0x40, 0x00), Width = 4, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 10, 0) };
            Grid.SetColumn(accentBar, 0);
            var encLabel = new TextBlock { Text = encoder.Label.ToUpperInvariant(), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = HangarControl.Helpers.ThemePalette.Fg(0xC0, 0x40, 0x00) };
            Grid.SetColumn(encLabel, 1);

            // The LED button takes column 2; children are added in a different order, but their
            // grid columns decide placement.
            if (_definition.Outputs.Count > 0)
            {
                var ledBtn = BuildLedConfigButton(encoder.ControlId);
                Grid.SetColumn(ledBtn, 2);
                encLabelPanel.Children.Add(ledBtn);
            }
            encLabelPanel.Children.Add(accentBar); encLabelPanel.Children.Add(encLabel);
            inner.Children.Add(encLabelPanel);

            // These rows register display keys "{controlId}|cw" and "{controlId}|ccw", which
            // RefreshAllDisplays pairs with the current bank.
            inner.Children.Add(BuildBindingRow(encoder.ControlId, "cw", "Clockwise"));
            inner.Children.Add(BuildBindingRow(encoder.ControlId, "ccw", "Counter-CW"));
            if (pushButton != null)
            {
                var pushPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                var pushLabel = new TextBlock { Text = "PUSH:", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("App.TextSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
                pushPanel.Children.Add(pushLabel); pushPanel.Children.Add(BuildButtonSlot(pushButton));
                inner.Children.Add(pushPanel);
            }

            section.Child = inner;
            return section;
        }

        /// <summary>
        /// Card for a standalone button with an LED button and a unified button row backed by
        /// ButtonBindingStore.
        /// </summary>
        private Border BuildButtonSection(MidiDeviceDefinition.ControlDescriptor button)
        {
            var section = new Border
            {
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12),
            };
            section.SetResourceReference(Border.BackgroundProperty, "App.SurfaceAltBrush");
            section.SetResourceReference(Border.BorderBrushProperty, "App.BorderBrush");

            var inner = new StackPanel();
            var headerPanel = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var accentBar = new Border { Background = HangarControl.Helpers.ThemePalette.Bg(0xC0, 0x40, 0x00), Width = 4, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 10, 0) };
            Grid.SetColumn(accentBar, 0);
            var labelText = new TextBlock { Text = button.Label.ToUpperInvariant(), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = HangarControl.Helpers.ThemePalette.Fg(0xC0, 0x40, 0x00) };
            Grid.SetColumn(labelText, 1);

            if (_definition.Outputs.Count > 0)
            {
                var ledBtn = BuildLedConfigButton(button.ControlId);
                Grid.SetColumn(ledBtn, 2);
                headerPanel.Children.Add(ledBtn);
            }
            headerPanel.Children.Add(accentBar); headerPanel.Children.Add(labelText);
            inner.Children.Add(headerPanel);

            inner.Children.Add(BuildUnifiedButtonRow(button.ControlId));

            section.Child = inner;
            return section;
        }

        /// <summary>
        /// Card for a fader: a display box, a Configure button opening AxisBindDialog and a clear
        /// button, all working on the AxisBindingStore entry for the current bank.
        /// </summary>
        private Border BuildFaderSection(MidiDeviceDefinition.ControlDescriptor fader)
        {
            var section = new Border
            {
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12),
            };
            section.SetResourceReference(Border.BackgroundProperty, "App.SurfaceAltBrush");
            section.SetResourceReference(Border.BorderBrushProperty, "App.BorderBrush");

            var inner = new StackPanel();
            var faderHeaderPanel = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            faderHeaderPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            faderHeaderPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var accentBar = new Border { Background = HangarControl.Helpers.ThemePalette.Bg(0xC0, 0x40, 0x00), Width = 4, Height = 16, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 10, 0) };
            Grid.SetColumn(accentBar, 0);
            var faderLabel = new TextBlock { Text = fader.Label.ToUpperInvariant(), FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = HangarControl.Helpers.ThemePalette.Fg(0xC0, 0x40, 0x00) };
            Grid.SetColumn(faderLabel, 1);
            faderHeaderPanel.Children.Add(accentBar); faderHeaderPanel.Children.Add(faderLabel);
            inner.Children.Add(faderHeaderPanel);

            var axisRow = new Grid();
            axisRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            axisRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            axisRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var faderCtrlId = fader.ControlId;
            var axisIndex = FaderControlIdToAxisIndex(faderCtrlId);
            var displayKey = $"fader:{faderCtrlId}";
            var displayBox = new TextBox { Text = "(not configured)", Style = (System.Windows.Style)FindResource("BindingDisplay") };
            Grid.SetColumn(displayBox, 0); _displayBoxes[displayKey] = displayBox;

            var configBtn = new Button { Content = "Configure", Style = (System.Windows.Style)FindResource("ConfigureButton"), Margin = new Thickness(8, 0, 0, 0), Tag = faderCtrlId };
            configBtn.Click += (s, _) =>
            {
                if (s is not Button btn) return;
                if (btn.Tag is not string ctrl) return;
                var ai = FaderControlIdToAxisIndex(ctrl);
                // The dialog gets the bank 0 guid, which OnMidiInput uses for live values, plus
                // the scoped id of the current bank for storage.
                var dlg = new Views.ControlBindings.AxisBindDialog(_midiDeviceGuid, ScopedDeviceId, ai, fader.Label, _definition.InstanceName) { Owner = this };
                if (dlg.ShowDialog() == true) RefreshFaderDisplay(ctrl);
            };
            Grid.SetColumn(configBtn, 1);

            var clearBtn = new Button { Content = "✕", Style = (System.Windows.Style)FindResource("ClearButton"), Margin = new Thickness(4, 0, 0, 0), Tag = faderCtrlId };
            clearBtn.Click += (s, _) =>
            {
                if (s is not Button btn) return;
                if (btn.Tag is not string ctrl) return;
                var ai = FaderControlIdToAxisIndex(ctrl);
                // Clearing acts on the current bank's scoped id only.
                var store = new AxisBindingStore(); store.Clear(ScopedDeviceId, ai); RefreshFaderDisplay(ctrl);
            };
            Grid.SetColumn(clearBtn, 2);

            axisRow.Children.Add(displayBox); axisRow.Children.Add(configBtn); axisRow.Children.Add(clearBtn);
            inner.Children.Add(axisRow);

            section.Child = inner;
            // The first refresh is queued on the dispatcher; the display box is already
            // registered, so RefreshFaderDisplay finds it when it runs.
            Dispatcher.BeginInvoke(() => RefreshFaderDisplay(faderCtrlId));
            return section;
        }

        /// <summary>
        /// Creates the clickable toggle for one button. A click opens the unified binding editor
        /// for the current bank, and the context menu offers copy, paste, clear, LED setup and, on
        /// banking devices, bank actions.
        /// </summary>
        private ToggleButton BuildButtonSlot(MidiDeviceDefinition.ControlDescriptor button)
        {
            string controlId = button.ControlId;
            int buttonIndex = ControlIdToButtonIndex(controlId);
            // Labels: "encbtn…" ids show "Push", ids with three or more parts show their last part
            // ("btn_a_7" shows "7"), and any other id shows in full.
            var parts = controlId.Split('_');
            string label = parts[0].Equals("encbtn", StringComparison.OrdinalIgnoreCase) ? "Push" :
                           parts.Length >= 3 ? parts[parts.Length - 1] : controlId;

            var btn = new ToggleButton
            {
                Content = label, Tag = controlId,
                Width = 54, Height = 36, Margin = new Thickness(4),
                FontWeight = FontWeights.SemiBold, FontSize = 11,
                Focusable = false, Cursor = Cursors.Hand,
            };
            btn.Template = CreateButtonSlotTemplate();
            btn.Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush");
            btn.Background = (System.Windows.Media.Brush)FindResource("App.SurfaceAltBrush");

            // Registered before the first visual refresh; a later slot built for the same id
            // replaces this entry.
            _buttonSlots[controlId] = btn;
            RefreshButtonSlotVisual(btn, controlId);

            btn.Click += (_, __) =>
            {
                // ToggleButton flips IsChecked on every click. It is reset because the checked
                // look is reserved for bank actions and live MIDI presses, and
                // RefreshButtonSlotVisual sets it again in the finally block.
                btn.IsChecked = false;

                // Check if this button has a MIDI bank action assigned
                var midiKey = $"{_currentBank}|{controlId}|press";
                // A bank action on the current bank's press binding takes over the button, so the
                // editor is not opened and the user is pointed to the context menu.
                if (_bindings.TryGetValue(midiKey, out var midiBinding) &&
                    (midiBinding.Kind == MidiDeviceBindingsStore.ActionKind.BankUp ||
                     midiBinding.Kind == MidiDeviceBindingsStore.ActionKind.BankDown ||
                     midiBinding.Kind == MidiDeviceBindingsStore.ActionKind.BankSet))
                {
                    CustomMessageBox.Show(this,
                        $"This button is assigned to {midiBinding.ToDisplayString()}.\nRight-click to change or clear the bank action.",
                        "Bank Action", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Non-bank binding: open UnifiedBindingWindow via ButtonBindingStore
                try
                {
                // The editor works on the current bank: its guid and scoped id come from
                // _currentBank at click time.
                var scopedId = ScopedDeviceId;
                var ownerGuid = EffectiveDeviceGuid;
                var buttonStore = new ButtonBindingStore();
                var existing = buttonStore.Load(scopedId, buttonIndex);
                Dictionary<Views.ControlBindings.PressType, Views.ControlBindings.PressTypeConfig>? initial = null;
                if (existing != null)
                    initial = BuildUnifiedConfigsFromStore(existing);

                var dlg = new Views.ControlBindings.UnifiedBindingWindow(ownerGuid, buttonIndex, _definition.InstanceName, initial) { Owner = this };
                dlg.UseVoiceLinkTarget(scopedId, _profileId, false);

                // Only a confirmed and saved result is written; it is merged with the existing
                // stored binding by BuildStoreBindingFromUnified.
                if (dlg.ShowDialog() == true && dlg.WasSaved && dlg.ResultConfigs != null)
                {
                    var binding = BuildStoreBindingFromUnified(buttonIndex, dlg.ResultConfigs, existing);
                    buttonStore.Save(scopedId, binding);
                }
                }
                finally
                {
                    // The visual is refreshed even if the editor or store throws, so the slot
                    // never stays checked from the click.
                    RefreshButtonSlotVisual(btn, controlId);
                }
            };

            var contextMenu = new ContextMenu
            {
                Background = HangarControl.Helpers.ThemePalette.Bg(0x1C, 0x1C, 0x1C),
                BorderBrush = HangarControl.Helpers.ThemePalette.Line(0x40, 0x40, 0x40), BorderThickness = new Thickness(1),
            };

            var miCopy = new MenuItem { Header = "Copy Binding", Foreground = HangarControl.Helpers.ThemePalette.Fg(0xDC), Background = System.Windows.Media.Brushes.Transparent };
            miCopy.Click += (_, __) =>
            {
                var buttonStore = new ButtonBindingStore();
                var binding = buttonStore.Load(ScopedDeviceId, buttonIndex);
                // The copy goes into a static field, so it survives closing this window and can be
                // pasted into another device's window. Default serializer options are used on both
                // the copy and the paste side.
                if (binding != null)
                    _copiedButtonJson = System.Text.Json.JsonSerializer.Serialize(binding);
            };

            var miPaste = new MenuItem { Header = "Paste Binding", Foreground = HangarControl.Helpers.ThemePalette.Fg(0xDC), Background = System.Windows.Media.Brushes.Transparent };
            miPaste.Click += (_, __) =>
            {
                if (_copiedButtonJson == null) return;
                var pasted = System.Text.Json.JsonSerializer.Deserialize<ButtonBindingStore.ButtonBinding>(_copiedButtonJson);
                if (pasted == null) return;

                // The pasted binding is re-pointed at this slot's index before saving, and is
                // filed under the current bank's scoped id.
                pasted.ButtonIndex = buttonIndex;
                var buttonStore = new ButtonBindingStore();
                buttonStore.Save(ScopedDeviceId, pasted);
                RefreshButtonSlotVisual(btn, controlId);
            };

            var miClear = new MenuItem { Header = "Clear all bindings", Foreground = HangarControl.Helpers.ThemePalette.Fg(0xDC), Background = System.Windows.Media.Brushes.Transparent };
            miClear.Click += (_, __) =>
            {
                var buttonStore = new ButtonBindingStore();
                buttonStore.Clear(ScopedDeviceId, buttonIndex);
                RefreshButtonSlotVisual(btn, controlId);
            };

            contextMenu.ContextMenuOpening += (_, __) =>
            {
                // Paste is enabled only once something has been copied.
                miPaste.IsEnabled = _copiedButtonJson != null;
            };

            contextMenu.Items.Add(miCopy);
            contextMenu.Items.Add(miPaste);
            contextMenu.Items.Add(new Separator());
            contextMenu.Items.Add(miClear);

            if (_definition.Outputs.Count > 0)
            {
                contextMenu.Items.Add(new Separator());
                var miLed = new MenuItem { Header = "Configure LED 💡", Foreground = HangarControl.Helpers.ThemePalette.Fg(0xDC), Background = System.Windows.Media.Brushes.Transparent };
                miLed.Click += (_, __) =>
                {
                    ShowLedConfigDialog(controlId);
                    RefreshButtonSlotVisual(btn, controlId);
                };
                contextMenu.Items.Add(miLed);
            }

            // Bank switch action (banked devices only)
            if (_definition.SupportsBanking)
            {
                contextMenu.Items.Add(new Separator());

                var miBankUp = new MenuItem
                {
                    Header = "Assign Bank Up ▲",
                    Foreground = HangarControl.Helpers.ThemePalette.Fg(0xDC),
                    Background = System.Windows.Media.Brushes.Transparent,
                };
                miBankUp.Click += (_, __) =>
                {
                    // Assigning a bank action replaces the press binding in _bindings and clears
                    // the stored button binding, so the slot carries one kind of binding at a
                    // time.
                    var key = $"{_currentBank}|{controlId}|press";
                    _bindings[key] = new MidiDeviceBindingsStore.MidiDeviceBinding
                    {
                        DeviceId = _midiInputId, ControlId = controlId, Direction = "press",
                        Bank = _currentBank, Kind = MidiDeviceBindingsStore.ActionKind.BankUp
                    };
                    var store = new ButtonBindingStore();
                    store.Clear(ScopedDeviceId, buttonIndex);
                    RefreshButtonSlotVisual(btn, controlId);
                };

                var miBankDown = new MenuItem
                {
                    Header = "Assign Bank Down ▼",
                    Foreground = HangarControl.Helpers.ThemePalette.Fg(0xDC),
                    Background = System.Windows.Media.Brushes.Transparent,
                };
                miBankDown.Click += (_, __) =>
                {
                    var key = $"{_currentBank}|{controlId}|press";
                    _bindings[key] = new MidiDeviceBindingsStore.MidiDeviceBinding
                    {
                        DeviceId = _midiInputId, ControlId = controlId, Direction = "press",
                        Bank = _currentBank, Kind = MidiDeviceBindingsStore.ActionKind.BankDown
                    };
                    var store = new ButtonBindingStore();
                    store.Clear(ScopedDeviceId, buttonIndex);
                    RefreshButtonSlotVisual(btn, controlId);
                };

                var miBankClear = new MenuItem
                {
                    Header = "Clear Bank Action",
                    Foreground = HangarControl.Helpers.ThemePalette.Fg(0xDC),
                    Background = System.Windows.Media.Brushes.Transparent,
                };
                miBankClear.Click += (_, __) =>
                {
                    var key = $"{_currentBank}|{controlId}|press";
                    // Only the in-memory bank action is removed; any stored button binding was
                    // already cleared when the action was assigned.
                    _bindings.Remove(key);
                    RefreshButtonSlotVisual(btn, controlId);
                };

                contextMenu.Items.Add(miBankUp);
                contextMenu.Items.Add(miBankDown);
                contextMenu.Items.Add(miBankClear);
            }

            btn.ContextMenu = contextMenu;
            return btn;
        }

        /// <summary>
        /// Bank actions win and show a blue border with the slot checked. Otherwise a stored
        /// binding with actions gives a theme-coloured border and a summary tooltip, and an unbound
        /// slot is yellow-bordered when it has an LED config.
        /// </summary>
        private void RefreshButtonSlotVisual(ToggleButton btn, string controlId)
        {
            // Check for MIDI bank action first — overrides Button Studio binding display
            var midiKey = $"{_currentBank}|{controlId}|press";
            if (_bindings.TryGetValue(midiKey, out var midiBinding) &&
                (midiBinding.Kind == MidiDeviceBindingsStore.ActionKind.BankUp ||
                 midiBinding.Kind == MidiDeviceBindingsStore.ActionKind.BankDown ||
                 midiBinding.Kind == MidiDeviceBindingsStore.ActionKind.BankSet))
            {
                btn.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x00, 0x99, 0xcc));
                btn.BorderThickness = new System.Windows.Thickness(2);
                btn.ToolTip = midiBinding.ToDisplayString();
                // IsChecked drives the template's check trigger, so bank-action buttons show the
                // 0.8 opacity overlay.
                btn.IsChecked = true;
                return;
            }

            // Fall back to Button Studio binding display
            btn.IsChecked = false;
            int buttonIndex = ControlIdToButtonIndex(controlId);
            var store = new ButtonBindingStore();
            // The stored binding is read for the current bank, so slots change appearance when
            // banks switch.
            var binding = store.Load(ScopedDeviceId, buttonIndex);

            // Check for LED config
            var ledKey = $"{_currentBank}|{controlId}";
            bool hasLed;
            MidiDeviceBindingsStore.MidiLedConfig? led;
            // Only a non-Off LED config counts; its summary is appended to whichever tooltip is
            // shown.
            hasLed = _ledConfigs.TryGetValue(ledKey, out led) && led.Mode != MidiDeviceBindingsStore.MidiLedMode.Off;
            string ledPart = hasLed ? "\n💡 " + led!.ToDisplayString() : "";

            if (binding != null && HasAnyAction(binding))
            {
                btn.BorderBrush = HangarControl.Helpers.ThemePalette.Line(0xC0, 0x40, 0x00);
                btn.BorderThickness = new Thickness(2);
                // The tooltip stays up for 30 seconds so long binding summaries can be read.
                System.Windows.Controls.ToolTipService.SetShowDuration(btn, 30000);
                btn.ToolTip = SummarizeButtonBinding(binding) + ledPart;
            }
            else
            {
                btn.BorderBrush = hasLed 
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 204, 0))
                    : (System.Windows.Media.Brush)FindResource("App.BorderBrush");
                btn.BorderThickness = new Thickness(hasLed ? 2 : 1);
                btn.ToolTip = hasLed ? "Unbound" + ledPart : "Unbound — click to configure\nRight-click for LED config";
            }
        }

        /// <summary>
        /// Slot template with four layers: the bound background border, a "Hover" tint shown on
        /// mouse-over, a "StateOverlay" filled on press (0.5 opacity) or when checked (0.8
        /// opacity), and centred content.
        /// </summary>
        private ControlTemplate CreateButtonSlotTemplate()
        {
            var template = new ControlTemplate(typeof(ToggleButton));
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            var border = new FrameworkElementFactory(typeof(Border), "Bg");
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            var hover = new FrameworkElementFactory(typeof(Border), "Hover");
            hover.SetValue(Border.BackgroundProperty, HangarControl.Helpers.ThemePalette.Ov(0x1A,0xC0,0x40,0x00));
            hover.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            hover.SetValue(UIElement.OpacityProperty, 0.0);
            var stateOverlay = new FrameworkElementFactory(typeof(Border), "StateOverlay");
            stateOverlay.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            stateOverlay.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            stateOverlay.SetValue(UIElement.OpacityProperty, 0.0);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            grid.AppendChild(border); grid.AppendChild(hover); grid.AppendChild(stateOverlay); grid.AppendChild(content);
            template.VisualTree = grid;

            var hoverTrigger = new Trigger { Property = ButtonBase.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0, "Hover"));
            hoverTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, HangarControl.Helpers.ThemePalette.Bg(0xD0, 0x48, 0x00)));
            template.Triggers.Add(hoverTrigger);

            var pressTrigger = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressTrigger.Setters.Add(new Setter(Border.BackgroundProperty, HangarControl.Helpers.ThemePalette.Bg(0xC0, 0x40, 0x00), "StateOverlay"));
            pressTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "StateOverlay"));
            template.Triggers.Add(pressTrigger);

            var checkTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            checkTrigger.Setters.Add(new Setter(Border.BackgroundProperty, HangarControl.Helpers.ThemePalette.Bg(0xC0, 0x40, 0x00), "StateOverlay"));
            checkTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.8, "StateOverlay"));
            template.Triggers.Add(checkTrigger);

            return template;
        }

        /// <summary>
        /// One encoder direction row. The Configure and clear buttons carry the display key
        /// "{controlId}|{direction}" in Tag, and BtnConfigure_Click and BtnClearBinding_Click split
        /// it back apart.
        /// </summary>
        private Border BuildBindingRow(string controlId, string direction, string directionLabel)
        {
            var displayKey = MakeDisplayKey(controlId, direction);
            var row = new Border { Style = (System.Windows.Style)FindResource("BindingRow") };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var dirLabel = new TextBlock { Text = directionLabel, Style = (System.Windows.Style)FindResource("DirectionLabel") };
            Grid.SetColumn(dirLabel, 0);
            var displayBox = new TextBox { Text = "(not configured)", Style = (System.Windows.Style)FindResource("BindingDisplay") };
            Grid.SetColumn(displayBox, 1); _displayBoxes[displayKey] = displayBox;
            var configBtn = new Button { Content = "Configure", Style = (System.Windows.Style)FindResource("ConfigureButton"), Margin = new Thickness(8, 0, 0, 0), Tag = displayKey };
            configBtn.Click += BtnConfigure_Click;
            Grid.SetColumn(configBtn, 2);
            var clearBtn = new Button { Content = "✕", Style = (System.Windows.Style)FindResource("ClearButton"), Margin = new Thickness(4, 0, 0, 0), Tag = displayKey };
            clearBtn.Click += BtnClearBinding_Click;
            Grid.SetColumn(clearBtn, 3);

            grid.Children.Add(dirLabel); grid.Children.Add(displayBox); grid.Children.Add(configBtn); grid.Children.Add(clearBtn);
            row.Child = grid;
            return row;
        }

        /// <summary>
        /// Unified button row whose buttons carry the bare control id in Tag; its display box is
        /// registered under "btn:{controlId}".
        /// </summary>
        private Border BuildUnifiedButtonRow(string controlId)
        {
            var displayKey = $"btn:{controlId}";
            var row = new Border { Style = (System.Windows.Style)FindResource("BindingRow") };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var displayBox = new TextBox { Text = "(not configured)", Style = (System.Windows.Style)FindResource("BindingDisplay") };
            Grid.SetColumn(displayBox, 0);
            _displayBoxes[displayKey] = displayBox;

            var configBtn = new Button { Content = "Configure", Style = (System.Windows.Style)FindResource("ConfigureButton"), Margin = new Thickness(8, 0, 0, 0), Tag = controlId };
            configBtn.Click += BtnConfigureButton_Click;
            Grid.SetColumn(configBtn, 1);

            var clearBtn = new Button { Content = "✕", Style = (System.Windows.Style)FindResource("ClearButton"), Margin = new Thickness(4, 0, 0, 0), Tag = controlId };
            clearBtn.Click += BtnClearButton_Click;
            Grid.SetColumn(clearBtn, 2);

            grid.Children.Add(displayBox); grid.Children.Add(configBtn); grid.Children.Add(clearBtn);
            row.Child = grid;
            return row;
        }

        /// <summary>
        /// Opens the unified editor for the current bank's stored binding, saves a confirmed result
        /// and refreshes only this row's display.
        /// </summary>
        private void BtnConfigureButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string controlId) return;
            int buttonIndex = ControlIdToButtonIndex(controlId);
            var scopedId = ScopedDeviceId;
            var ownerGuid = EffectiveDeviceGuid;
            var store = new ButtonBindingStore();
            var existing = store.Load(scopedId, buttonIndex);
            Dictionary<Views.ControlBindings.PressType, Views.ControlBindings.PressTypeConfig>? initial = null;
            if (existing != null)
                initial = BuildUnifiedConfigsFromStore(existing);

            var dlg = new Views.ControlBindings.UnifiedBindingWindow(ownerGuid, buttonIndex, _definition.InstanceName, initial) { Owner = this };
            dlg.UseVoiceLinkTarget(scopedId, _profileId, false);
            if (dlg.ShowDialog() == true && dlg.WasSaved && dlg.ResultConfigs != null)
            {
                var binding = BuildStoreBindingFromUnified(buttonIndex, dlg.ResultConfigs, existing);
                store.Save(scopedId, binding);
                RefreshButtonDisplay(controlId);
            }
        }

        private void BtnClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string controlId) return;
            int buttonIndex = ControlIdToButtonIndex(controlId);
            var scopedId = ScopedDeviceId;
            var store = new ButtonBindingStore();
            // Clears only the current bank's slot for this button.
            store.Clear(scopedId, buttonIndex);
            RefreshButtonDisplay(controlId);
        }

        /// <summary>
        /// Shows the stored binding summary for the current bank, or a greyed "(not configured)"
        /// when none with an action exists.
        /// </summary>
        private void RefreshButtonDisplay(string controlId)
        {
            var displayKey = $"btn:{controlId}";
            if (!_displayBoxes.TryGetValue(displayKey, out var displayBox)) return;

            int buttonIndex = ControlIdToButtonIndex(controlId);
            var scopedId = ScopedDeviceId;
            var store = new ButtonBindingStore();
            var binding = store.Load(scopedId, buttonIndex);

            if (binding != null && HasAnyAction(binding))
            {
                displayBox.Text = SummarizeButtonBinding(binding);
                displayBox.Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush");
            }
            else
            {
                displayBox.Text = "(not configured)";
                displayBox.Foreground = HangarControl.Helpers.ThemePalette.Fg(0x66, 0x66, 0x66);
            }
        }

        /// <summary>
        /// A binding counts as set when any press slot is filled or its sequence or step list has
        /// at least one entry.
        /// </summary>
        private static bool HasAnyAction(ButtonBindingStore.ButtonBinding b)
        {
            return b.Short != null || b.Long != null || b.Release != null || b.DoubleTap != null || b.Hold != null
                || (b.ShortSequence?.Count > 0) || (b.ShortStep?.Count > 0);
        }

        /// <summary>
        /// A non-zero short action mode replaces the plain "Press" part, and the other slots
        /// follow. For example, a keyboard short press plus a long press with no event name gives
        /// "Press: &lt;chord&gt; | Long: SimConnect".
        /// </summary>
        private static string SummarizeButtonBinding(ButtonBindingStore.ButtonBinding b)
        {
            var parts = new List<string>();
            if (b.ShortActionMode == 1) parts.Add($"Sequence ({b.ShortSequence?.Count ?? 0} steps)");
            else if (b.ShortActionMode == 2) parts.Add($"Step ({b.ShortStep?.Count ?? 0} actions)");
            else if (b.ShortActionMode == 3) parts.Add("Toggle (ON/OFF)");
            else AppendPart(parts, "Press", b.Short);
            AppendPart(parts, "Long", b.Long);
            AppendPart(parts, "Release", b.Release);
            AppendPart(parts, "DblTap", b.DoubleTap);
            AppendPart(parts, "Hold", b.Hold);

            return parts.Count > 0 ? string.Join(" | ", parts) : "(not configured)";
        }
        private static void AppendPart(List<string> parts, string label, ButtonBindingStore.ActionSpec? a)
        {
            if (a == null) return;
            // The event or chord name is used when present; otherwise a generic label per kind is
            // shown.
            string desc = a.Kind switch
            {
                ButtonBindingStore.ActionKind.Keyboard => a.KeyboardChord ?? "Key",
                ButtonBindingStore.ActionKind.SimConnect => a.SimEvent ?? "SimConnect",
                ButtonBindingStore.ActionKind.XPlaneCommand => a.SimEvent ?? "X-Plane Cmd",
                ButtonBindingStore.ActionKind.XPlaneDataRef => a.SimEvent ?? "X-Plane DR",
                ButtonBindingStore.ActionKind.DcsCommand => a.SimEvent ?? "DCS Cmd",
                ButtonBindingStore.ActionKind.SetFlag => "Set " + a.FlagName,
                ButtonBindingStore.ActionKind.ClearFlag => "Clear " + a.FlagName,
                ButtonBindingStore.ActionKind.ToggleFlag => "Toggle " + a.FlagName,
                _ => "Action"
            };
            parts.Add(label + ": " + desc);
        }

        private static string MakeDisplayKey(string controlId, string direction)
        {
            return $"{controlId}|{direction}";
        }

        /// <summary>
        /// Builds the _bindings key for the current bank; this is the only helper that bakes
        /// _currentBank in.
        /// </summary>
        private string MakeKey(string controlId, string direction)
        {
            return $"{_currentBank}|{controlId}|{direction}";
        }

        /// <summary>
        /// Loads this device's part of the profile state into memory: bindings, LED configs with
        /// the device prefix stripped, bank count and encoder settings. It then resets to bank 0
        /// and refreshes the displays.
        /// </summary>
        private void LoadBindings()
        {
            var state = _store.Load(_profileId);
            // Bindings from other devices in the profile stay in the store and are merged back in
            // on save.
            foreach (var b in state.Bindings.Where(b =>
                string.Equals(b.DeviceId, _midiInputId, StringComparison.OrdinalIgnoreCase)))
            {
                // The key is rebuilt from each binding's own fields, so a later duplicate for the
                // same bank, control and direction replaces an earlier one.
                var key = $"{b.Bank}|{b.ControlId}|{b.Direction}";
                _bindings[key] = b;
            }

            _ledConfigs.Clear();
            if (state.LedConfigs != null)
            {
                var prefix = _midiInputId + "|";
                foreach (var kvp in state.LedConfigs)
                    if (kvp.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        _ledConfigs[kvp.Key.Substring(prefix.Length)] = kvp.Value;
            }

            // A stored count of 0 or less is raised to 1; without a stored count the device starts
            // with one bank.
            if (state.BankCounts != null && state.BankCounts.TryGetValue(_midiInputId, out var storedBankCount))
                _bankCount = Math.Max(1, storedBankCount);
            else
                _bankCount = _definition.SupportsBanking ? 1 : 1;
            _currentBank = 0;
            UpdateBankLabel();

            // Settings are replaced only when stored for this input; otherwise the defaults from
            // field initialisation are applied.
            if (state.DeviceSettings != null && state.DeviceSettings.TryGetValue(_midiInputId, out var ds))
                _deviceSettings = ds;
            ApplySettingsToUi();

            RefreshAllDisplays();
            RefreshAllButtonDisplays();
            RefreshAllFaderDisplays();
        }

        private void RefreshAllButtonDisplays()
        {
            foreach (var kvp in _displayBoxes)
            {
                if (kvp.Key.StartsWith("btn:", StringComparison.OrdinalIgnoreCase))
                {
                    var ctrlId = kvp.Key.Substring(4);
                    RefreshButtonDisplay(ctrlId);
                }
            }
        }

        /// <summary>
        /// Out-of-range values are clamped before becoming indices. A stored speed of 7 selects
        /// index 4 ("Very Fast"), and a multiplier of 1 selects index 0 ("2x").
        /// </summary>
        private void ApplySettingsToUi()
        {
            if (_speedCombo != null)
            {
                int idx = Math.Clamp(_deviceSettings.Speed, 1, 5) - 1;
                _speedCombo.SelectedIndex = idx;
            }
            if (_accelCheckBox != null)
            {
                _accelCheckBox.IsChecked = _deviceSettings.AccelerationEnabled;
            }
            if (_accelMultiplierCombo != null)
            {
                int idx = Math.Clamp(_deviceSettings.AccelerationMultiplier, 2, 10) - 2;
                _accelMultiplierCombo.SelectedIndex = idx;
                _accelMultiplierCombo.IsEnabled = _deviceSettings.AccelerationEnabled;
            }
        }

        /// <summary>
        /// Starts from a new settings object, so any value whose combo has no valid selection keeps
        /// the type's default.
        /// </summary>
        private MidiDeviceBindingsStore.EncoderDeviceSettings ReadSettingsFromUi()
        {
            var s = new MidiDeviceBindingsStore.EncoderDeviceSettings();
            if (_speedCombo?.SelectedItem is ComboBoxItem speedItem && speedItem.Tag is int spd)
                s.Speed = spd; // 1-5
            s.AccelerationEnabled = _accelCheckBox?.IsChecked == true;
            if (_accelMultiplierCombo?.SelectedItem is ComboBoxItem multItem && multItem.Tag is int mult)
                s.AccelerationMultiplier = mult; // 2-10
            return s;
        }

        /// <summary>
        /// Handles only encoder direction boxes: "{controlId}|{direction}" plus the current bank
        /// prefix gives the exact _bindings key.
        /// </summary>
        private void RefreshAllDisplays()
        {
            foreach (var kvp in _displayBoxes)
            {
                // Skip button and fader display boxes — they have their own refresh methods
                if (kvp.Key.StartsWith("btn:", StringComparison.OrdinalIgnoreCase) ||
                    kvp.Key.StartsWith("fader:", StringComparison.OrdinalIgnoreCase)) continue;
                var bindingKey = $"{_currentBank}|{kvp.Key}";
                if (_bindings.TryGetValue(bindingKey, out var b) && b.HasAction())
                {
                    kvp.Value.Text = b.ToDisplayString();
                    kvp.Value.Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush");
                }
                else
                {
                    kvp.Value.Text = "(not configured)";
                    kvp.Value.Foreground = HangarControl.Helpers.ThemePalette.Fg(0x66, 0x66, 0x66);
                }
            }
        }

        /// <summary>
        /// Single-box version of RefreshAllDisplays, used after one row is configured or cleared.
        /// </summary>
        private void UpdateDisplay(string displayKey)
        {
            if (!_displayBoxes.TryGetValue(displayKey, out var displayBox)) return;
            var bindingKey = $"{_currentBank}|{displayKey}";
            if (_bindings.TryGetValue(bindingKey, out var binding) && binding.HasAction())
            {
                displayBox.Text = binding.ToDisplayString();
                displayBox.Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush");
            }
            else
            {
                displayBox.Text = "(not configured)";
                displayBox.Foreground = HangarControl.Helpers.ThemePalette.Fg(0x66, 0x66, 0x66);
            }
        }

        /// <summary>
        /// Opens MidiBindingDialog for one encoder direction on the current bank and stores the
        /// result under the matching key.
        /// </summary>
        private void BtnConfigure_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string displayKey) return;
            var parts = displayKey.Split('|');
            // A control id containing '|' would give more than two parts; such a tag is ignored.
            if (parts.Length != 2) return;
            string controlId = parts[0], direction = parts[1];

            var key = MakeKey(controlId, direction);
            _bindings.TryGetValue(key, out var existing);

            var dlg = new MidiBindingDialog(controlId, direction, existing) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.ResultBinding != null)
            {
                var b = dlg.ResultBinding;
                // The dialog result is stamped with this device, control, direction and bank, so
                // its fields always agree with the key it is stored under.
                b.DeviceId = _midiInputId;
                b.ControlId = controlId;
                b.Direction = direction;
                b.Bank = _currentBank;
                _bindings[key] = b;
                UpdateDisplay(displayKey);
            }
        }

        private void BtnClearBinding_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string displayKey) return;
            var parts = displayKey.Split('|');
            if (parts.Length == 2)
            {
                var key = MakeKey(parts[0], parts[1]);
                _bindings.Remove(key);
            }
            UpdateDisplay(displayKey);
        }

        // ───────── MIDI LISTENING ─────────

        private void StartMidiListener()
        {
            // Opens the device's input port through MidiProvider and routes its events to
            // OnMidiInput. A device missing from enumeration, or lacking the Input capability,
            // only updates the status text.
            try
            {
                var inputPort = _midiProvider.Enumerate()
                    .FirstOrDefault(d => string.Equals(d.Id, _midiInputId, StringComparison.OrdinalIgnoreCase));
                if (inputPort == null || !inputPort.Capabilities.HasFlag(DeviceCapabilities.Input))
                {
                    TxtStatus.Text = "MIDI device not found";
                    return;
                }
                _listener = _midiProvider.OpenInput(inputPort);
                if (_listener == null)
                {
                    TxtStatus.Text = "Could not open MIDI device";
                    return;
                }
                _listener.Input += OnMidiInput;
                _listener.Start();
                TxtStatus.Text = "● Listening";
                TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x00, 0xCC, 0x66));
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "MIDI error: " + ex.Message;
                HangarControl.App.Logger?.LogWarning("MidiDeviceConfig", "MDC-001",
                    "Failed to start MIDI listener", ex);
            }
        }

        /// <summary>
        /// Checks that the input port exists and can be opened before listening. It returns false,
        /// after setting a warning status, when the port is missing, blocked or the check throws.
        /// </summary>
        private bool TestDeviceAccess()
        {
            try
            {
                var inputPort = _midiProvider.Enumerate()
                    .FirstOrDefault(d => string.Equals(d.Id, _midiInputId, StringComparison.OrdinalIgnoreCase));
                if (inputPort == null)
                {
                    TxtStatus.Text = "⚠ MIDI device not found";
                    TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xFF, 0xCC, 0x00));
                    return false;
                }

                var (accessible, reason) = _midiProvider.TestInputAccess(inputPort);

                if (!accessible)
                {
                    TxtStatus.Text = "⚠ MIDI device is in use by another application. Close the other application and reopen this window.";
                    TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xFF, 0x44, 0x44));

                    HangarControl.App.Logger?.LogWarning("MidiDeviceConfig", "MDC-010",
                        $"MIDI input blocked for {_deviceName}: {reason}");

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "⚠ Error testing device: " + ex.Message;
                TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0x44, 0x44));
                HangarControl.App.Logger?.LogWarning("MidiDeviceConfig", "MDC-011",
                    $"Error testing MIDI device access for {_deviceName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Detaches the handler first so no events arrive during shutdown. The finally block nulls
        /// and disposes the listener even when Stop throws.
        /// </summary>
        private void StopMidiListener()
        {
            try
            {
                if (_listener != null)
                {
                    _listener.Input -= OnMidiInput;
                    try { _listener.Stop(); }
                    finally
                    {
                        var listener = _listener;
                        _listener = null;
                        listener.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "MIDI error: " + ex.Message;
            }
        }

        /// <summary>
        /// Turns each device event into a lookup string, resolves it to a control, feeds fader
        /// values to AxisBindDialog's live-value pipeline and posts status and button-slot feedback
        /// to the UI thread.
        /// </summary>
        private void OnMidiInput(object? sender, DeviceInputEvent e)
        {
            string channel = "";
            // The channel comes from the event's metadata and stays empty when absent, which makes
            // the channel-specific lookup miss and drop to the fallback.
            if (e.Meta != null && e.Meta.TryGetValue("channel", out var ch) && ch != null)
                channel = ch.ToString() ?? "";
            // For example, CC 20 on channel 1 becomes "midi.cc?ch=1&cc=20"; pitch and program
            // messages carry only the channel. Other kinds are ignored.
            var msgType = e.Kind switch
            {
                "midi.cc"      => "midi.cc?ch=" + channel + "&cc=" + e.Control,
                "midi.note"    => "midi.note?ch=" + channel + "&note=" + e.Control,
                "midi.pitch"   => "midi.pitch?ch=" + channel,
                "midi.program" => "midi.program?ch=" + channel,
                _              => ""
            };
            if (string.IsNullOrEmpty(msgType)) return;
            if (!_tokenToControl.TryGetValue(msgType, out var match))
            {
                // The fallback key uses the event kind and control number, matching the
                // "{kind}|{messageId}" shape built in the constructor.
                var noChannelToken = $"{e.Kind}|{e.Control}";
                if (!_tokenToControlNoChannel.TryGetValue(noChannelToken, out match))
                {
                    // Unmatched input is shown in the status bar so the user can see what the
                    // device actually sent.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TxtStatus.Text = $"⚠ Unmatched: {e.Kind} ch={channel} ctl={e.Control} val={e.Value:F0}";
                        TxtStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xFF, 0xCC, 0x00));
                    }));
                    return;
                }
            }

            // MIDI faders: push raw values through the shared axis value pipeline
            if (match.type == MidiDeviceDefinition.InputType.Fader)
            {
                // Pitch bend is 14-bit and other messages are 7-bit, so values are scaled to 0..1:
                // CC 64 gives 64/127 ≈ 0.504, and pitch 8192 gives ≈ 0.500.
                double value = e.Kind == "midi.pitch"
                    ? ((int)e.Value) / 16383.0
                    : ((int)e.Value) / 127.0;
                var axisIdx = FaderControlIdToAxisIndex(match.controlId);
                HangarControl.Views.ControlBindings.AxisBindDialog.PushExternalAxisValue(_midiDeviceGuid, axisIdx, value);
                // Also push to the paired index, offset by 100.
                var inputIdx = axisIdx >= 600 ? axisIdx - 100 : axisIdx + 100;
                // The value goes to both indices of a pair that are 100 apart: axis 503 also feeds
                // 603, and 603 also feeds 503.
                HangarControl.Views.ControlBindings.AxisBindDialog.PushExternalAxisValue(_midiDeviceGuid, inputIdx, value);
            }

            // UI changes are posted through the dispatcher so they run on the window's thread
            // whichever thread raised Input.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TxtStatus.Text = $"● {match.controlId} ({e.Kind} = {e.Value})";
                if (match.type == MidiDeviceDefinition.InputType.Button &&
                    _buttonSlots.TryGetValue(match.controlId, out var slot))
                {
                    // A button slot shows checked while the incoming value is above 0.5, so a
                    // press lights it and a zero-value release clears it.
                    slot.IsChecked = e.Value > 0.5;
                }
            }));
        }

        // ───────── BUTTONS ─────────

        private void BtnTestLed_Click(object sender, RoutedEventArgs e)
        {
            // Sends two raw short messages to output device number 1, two seconds apart on the
            // calling thread, then disposes it. Failures are only traced.
            try
            {
                var m = new MidiOut(1);
                m.Send(0x10090); // Note On: note 0, vel 1, ch 1
                HangarControl.Diagnostics.Services.HcLog.Trace(nameof(MidiDeviceConfigView), "[MIDI-TEST] Sent raw Note On: note=0, vel=1, ch=1");
                System.Threading.Thread.Sleep(2000);
                m.Send(0x90); // Note On with velocity 0 (note off)
                m.Dispose();
                HangarControl.Diagnostics.Services.HcLog.Trace(nameof(MidiDeviceConfigView), "[MIDI-TEST] Sent Note Off and disposed");
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace(nameof(MidiDeviceConfigView), $"[MIDI-TEST] ERROR: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes this device's share of the profile state: the in-memory bindings for existing
        /// banks, encoder settings, bank count and LED configs. It then hands the port back to the
        /// MIDI runtime and closes the window.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var state = _store.Load(_profileId);
            var list = new List<MidiDeviceBindingsStore.MidiDeviceBinding>(
                state.Bindings.Where(b => !string.Equals(b.DeviceId, _midiInputId, StringComparison.OrdinalIgnoreCase)));
            // Bindings with no action, or tagged with a bank at or beyond _bankCount, are dropped
            // here.
            list.AddRange(_bindings.Values.Where(b => b.HasAction() && b.Bank < _bankCount));

            // Clean up button bindings for banks that were removed
            var buttonStore = new ButtonBindingStore();
            // Walks banks upward from _bankCount, clearing any stored button bindings, and stops
            // at the first bank that has none or after 32 banks.
            for (int rb = _bankCount; rb < _bankCount + 32; rb++)
            {
                var rbGuid = rb > 0 ? GenerateGuidFromString($"{_midiInputId}|bank{rb}") : _midiDeviceGuid;
                var rbScoped = ScopedIds.ForDevice(_profileId, rbGuid);
                bool bankHadBindings = false;
                foreach (var kvp in _buttonSlots)
                {
                    var btnIndex = ControlIdToButtonIndex(kvp.Key);
                    if (buttonStore.Load(rbScoped, btnIndex) != null)
                    {
                        buttonStore.Clear(rbScoped, btnIndex);
                        bankHadBindings = true;
                    }
                }
                if (!bankHadBindings) break;
            }

            var enabled = new List<string>(state.EnabledInputs);
            // Saving marks this input as enabled in the profile, adding it only once.
            if (!enabled.Contains(_midiInputId, StringComparer.OrdinalIgnoreCase)) enabled.Add(_midiInputId);
            var deviceSettings = state.DeviceSettings ?? new Dictionary<string, MidiDeviceBindingsStore.EncoderDeviceSettings>(StringComparer.OrdinalIgnoreCase);
            deviceSettings[_midiInputId] = ReadSettingsFromUi();
            var bankCounts = state.BankCounts ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            bankCounts[_midiInputId] = _bankCount;
            var deviceModes = state.DeviceModes ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ledConfigs = state.LedConfigs ?? new Dictionary<string, MidiDeviceBindingsStore.MidiLedConfig>(StringComparer.OrdinalIgnoreCase);
            // This device's old LED entries are removed by prefix and rewritten from _ledConfigs,
            // so configs removed in the window disappear from the store.
            var devicePrefix = _midiInputId + "|";
            foreach (var k in ledConfigs.Keys.Where(k => k.StartsWith(devicePrefix, StringComparison.OrdinalIgnoreCase)).ToList())
                ledConfigs.Remove(k);
            foreach (var kvp in _ledConfigs)
                ledConfigs[_midiInputId + "|" + kvp.Key] = kvp.Value;
            var newState = new MidiDeviceBindingsStore.State(enabled, list) { DeviceSettings = deviceSettings, BankCounts = bankCounts, DeviceModes = deviceModes, LedConfigs = ledConfigs };
            _store.Save(_profileId, newState);
            // The window's listener is released before the runtime restarts for the profile, so
            // this window no longer holds the port.
            StopMidiListener();
            try
            {
                MidiRuntime.Instance.Stop();
                MidiRuntime.Instance.StartForProfile(_profileId);
                // Recording the restart stops OnClosed from starting the runtime a second time.
                _runtimeRestarted = true;
            }
            catch { }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Clears every in-memory MIDI binding across all banks, but stored button bindings only
        /// for the current bank's slots.
        /// </summary>
        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (CustomMessageBox.Show(this, "Clear all bindings for this device?", "Confirm",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _bindings.Clear();

            var store = new ButtonBindingStore();
            var scoped = ScopedDeviceId;
            foreach (var kvp in _buttonSlots)
            {
                var buttonIndex = ControlIdToButtonIndex(kvp.Key);
                store.Clear(scoped, buttonIndex);
                RefreshButtonSlotVisual(kvp.Value, kvp.Key);
            }

            RefreshAllDisplays();
        }

        // ───────── LAYER CONDITION ─────────

        private string LayerDeviceKey => DeviceLayerStore.KeyFromProfileDevice(_profileId, _midiInputId);

        /// <summary>
        /// Shows the condition bar with its summary and enabled state when a layer condition exists
        /// for this device, and otherwise shows the button for creating one.
        /// </summary>
        private void RefreshLayerConditionUI()
        {
            var key = LayerDeviceKey;
            var layer = _layerStore.Load(key);
            if (layer != null && !string.IsNullOrWhiteSpace(layer.ConditionVariable))
            {
                LayerConditionBar.Visibility = System.Windows.Visibility.Visible;
                BtnSetLayer.Visibility = System.Windows.Visibility.Collapsed;
                LayerConditionSummary.Text = DeviceLayerStore.GetConditionSummary(layer);
                ChkLayerEnabled.IsChecked = layer.Enabled;
            }
            else
            {
                LayerConditionBar.Visibility = System.Windows.Visibility.Collapsed;
                BtnSetLayer.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Edits the device's layer condition, then asks whether it gates buttons only (Yes) or
        /// buttons and axes (No). A new condition starts enabled and an edited one keeps its
        /// enabled state.
        /// </summary>
        private void BtnLayerEdit_Click(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            var existing = _layerStore.Load(key);
            var dlg = new Views.ControlBindings.UnifiedConditionEditorDialog(
                Guid.Empty,
                existing?.ConditionVariable, existing?.ConditionOperator, existing?.ConditionValue)
            {
                Owner = this
            };
            if (dlg.ShowDialog() == true)
            {
                var result = CustomMessageBox.Show(this,
                    "Which inputs should this layer condition gate?\n\nYes = Buttons Only: Axes always pass through, only buttons and encoders are gated.\n\nNo = All Inputs: Both buttons and axes are gated by this condition.",
                    "Layer Mode", MessageBoxButton.YesNo, MessageBoxImage.Question);
                var mode = result == MessageBoxResult.Yes ? DeviceLayerStore.LayerMode.ButtonsOnly : DeviceLayerStore.LayerMode.ButtonsAndAxes;
                var layer = new DeviceLayerStore.DeviceLayer
                {
                    DeviceKey = key,
                    ConditionVariable = dlg.ResultVariable,
                    ConditionOperator = dlg.ResultOperator,
                    ConditionValue = dlg.ResultValue,
                    Mode = mode,
                    Enabled = existing?.Enabled ?? true
                };
                _layerStore.Save(layer);
                // The gate's cache for this device is dropped after every change so the new
                // condition takes effect.
                DeviceLayerGate.InvalidateCache(key);
                RefreshLayerConditionUI();
            }
        }

        private void BtnLayerClear_Click(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            var result = CustomMessageBox.Show(this, "Remove the layer condition from this device?",
                "Clear Layer Condition", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _layerStore.Delete(key);
                DeviceLayerGate.InvalidateCache(key);
                RefreshLayerConditionUI();
            }
        }

        private void ChkLayerEnabled_Changed(object sender, RoutedEventArgs e)
        {
            var key = LayerDeviceKey;
            var layer = _layerStore.Load(key);
            // Without a stored layer there is nothing to enable or disable, so the change is
            // ignored.
            if (layer != null)
            {
                layer.Enabled = ChkLayerEnabled.IsChecked == true;
                _layerStore.Save(layer);
                DeviceLayerGate.InvalidateCache(key);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void BtnClose_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click toggles maximised state instead of dragging.
            if (e.ClickCount == 2) { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; return; }
            try { DragMove(); } catch { }
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (e.ChangedButton == System.Windows.Input.MouseButton.Left) try { DragMove(); } catch { } }

        /// <summary>
        /// Releases the listener and the live fader values published under this device's guid. If
        /// Save did not already restart the MIDI runtime, it restarts it here, so the runtime runs
        /// again however the window closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopMidiListener();
            HangarControl.Views.ControlBindings.AxisBindDialog.ClearExternalAxisValues(_midiDeviceGuid);
            if (!_runtimeRestarted)
            {
                try { MidiRuntime.Instance.StartForProfile(_profileId); } catch { }
            }
            base.OnClosed(e);
        }

        // ───────── Fader binding via AxisBindDialog ─────────

        internal static int FaderControlIdToAxisIndex(string controlId)
        {
            // Fader ids map to axis indices from 500: "fader_a_3" gives 503 and "fader_b_3" gives
            // 603. Ids with fewer than three parts, or a non-numeric last part, give 500.
            var parts = controlId.Split('_');
            if (parts.Length < 3) return 500;
            int bankOffset = parts[1].Equals("b", StringComparison.OrdinalIgnoreCase) ? 100 : 0;
            if (int.TryParse(parts[parts.Length - 1], out int num))
                return 500 + bankOffset + num;
            return 500;
        }

        /// <summary>
        /// Shows the current bank's fader binding: its SimEvent, or else the distinct segment
        /// targets joined by " | ", or "Configured", or "(not configured)" when no segment has an
        /// action.
        /// </summary>
        private void RefreshFaderDisplay(string controlId)
        {
            var displayKey = $"fader:{controlId}";
            if (!_displayBoxes.TryGetValue(displayKey, out TextBox? displayBox)) return;
            var axisIndex = FaderControlIdToAxisIndex(controlId);
            var axisStore = new AxisBindingStore();
            var axisBinding = axisStore.Load(ScopedDeviceId, axisIndex);

            if (axisBinding?.Segments != null && axisBinding.Segments.Any(s => s.Action != null))
            {
                var display = axisBinding.SimEvent;
                if (string.IsNullOrWhiteSpace(display) && axisBinding.Segments != null)
                {
                    var bindingNames = axisBinding.Segments
                        .Where(s => s.Action != null && (s.Action.Kind == ButtonBindingStore.ActionKind.VJoyAxis ||
                                                        !string.IsNullOrWhiteSpace(s.Action.SimEvent)))
                        .Select(s => s.Action!.Kind == ButtonBindingStore.ActionKind.VJoyAxis
                            ? $"vJoy: Device {s.Action.VJoyDeviceId} {(s.Action.VJoyAxisId >= 48 && s.Action.VJoyAxisId <= 55 ? new[]{"X","Y","Z","RX","RY","RZ","Slider","Dial"}[s.Action.VJoyAxisId - 48] : "X")} axis"
                            : s.Action.SimEvent!)
                        .Distinct()
                        .ToList();
                    if (bindingNames.Count > 0)
                        display = string.Join(" | ", bindingNames);
                }
                displayBox.Text = !string.IsNullOrWhiteSpace(display) ? display : "Configured";
                displayBox.Foreground = (System.Windows.Media.Brush)FindResource("App.TextBrush");
                return;
            }

            displayBox.Text = "(not configured)";
            displayBox.Foreground = HangarControl.Helpers.ThemePalette.Fg(0x66, 0x66, 0x66);
        }

        /// <summary>
        /// Both converters defer to DeviceConfigView, so stored button bindings convert the same
        /// way in this window and in the general device view.
        /// </summary>
        private static Dictionary<Views.ControlBindings.PressType, Views.ControlBindings.PressTypeConfig> BuildUnifiedConfigsFromStore(ButtonBindingStore.ButtonBinding b)
            => Views.ControlBindings.DeviceConfigView.BuildUnifiedConfigsFromStore(b);

        private static ButtonBindingStore.ButtonBinding BuildStoreBindingFromUnified(int index, Dictionary<Views.ControlBindings.PressType, Views.ControlBindings.PressTypeConfig> cfgs,
            ButtonBindingStore.ButtonBinding? existing)
            => Views.ControlBindings.DeviceConfigView.BuildStoreBindingFromUnified(index, cfgs, existing);


        /// <summary>
        /// Deterministic guid: the 16-byte MD5 digest of the UTF-8 string becomes the guid, so the
        /// same input id and bank text give the same guid in every session. An empty input gives
        /// Guid.Empty.
        /// </summary>
        private static Guid GenerateGuidFromString(string input)
        {
            if (string.IsNullOrEmpty(input)) return Guid.Empty;
            using var md5 = MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(input)));
        }

        /// <summary>
        /// Example: "btn_a_7" → 7, "btn_b_7" → 107, "encbtn_b_3" → 303 (200 for encbtn, 100 for
        /// bank letter b). Ids with fewer than three parts, or with a non-numeric last part, use
        /// a stable MD5-based hash of the string masked to 0..32767.
        /// </summary>
        internal static int ControlIdToButtonIndex(string controlId)
        {
            var parts = controlId.Split('_');
            if (parts.Length < 3) return StableHash(controlId) & 0x7FFF;

            int layerBit = parts[0].Equals("encbtn", StringComparison.OrdinalIgnoreCase) ? 200 : 0;
            int bankBit = parts[1].Equals("b", StringComparison.OrdinalIgnoreCase) ? 100 : 0;

            var numStr = parts[parts.Length - 1];
            if (int.TryParse(numStr, out var num))
                return layerBit + bankBit + num;

            return StableHash(controlId) & 0x7FFF;
        }

        /// <summary>
        /// Takes the first four bytes of the MD5 digest as an int, which can be negative; callers
        /// mask it to 0..32767.
        /// </summary>
        private static int StableHash(string input)
        {
            using var md5 = MD5.Create();
            return BitConverter.ToInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(input)), 0);
        }

        /// <summary>
        /// Bank 0 uses the device guid itself; every other bank uses the hash of
        /// "{midiInputId}|bank{n}".
        /// </summary>
        private Guid EffectiveDeviceGuid => _currentBank <= 0
            ? _midiDeviceGuid
            : GenerateGuidFromString($"{_midiInputId}|bank{_currentBank}");

        /// <summary>
        /// Every stored button and axis operation keyed to "the current bank" goes through this id,
        /// so it changes whenever _currentBank does.
        /// </summary>
        private Guid ScopedDeviceId => ScopedIds.ForDevice(_profileId, EffectiveDeviceGuid);

        // ───────── BINDING CLIPBOARD ─────────

        private static string? _copiedButtonJson;
    }
}
