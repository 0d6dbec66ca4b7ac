/*
 * Shows a dialog that lets the user pick one input button from one device and returns the choice
 * through the Selected* properties. The constructor builds the device list by merging DirectInput
 * devices, dedicated encoders and store-only profile devices, then drops duplicates and
 * VID/PID-named entries. Each combo selection first calls StopReader and then starts one of four
 * modes: a polled DirectInput grid, a dedicated-encoder grid, a logical grid fed by button-edge
 * events, or a keyboard grid fed by key capture. Clicking a grid button or pressing a captured key
 * sets SelectedButtonIndex and DialogResult. Closing calls StopReader again, so timers, readers
 * and subscriptions are released.
 */
using HangarControl.Services;
using HangarControl.Services.DedicatedEncoders;
using HangarControl.Services.Hardware;
using HangarControl.Services.Keyboard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace HangarControl.Views.ControlBindings
{
    public partial class ButtonPickerDialog : Window
    {
        /// <summary>
        /// These device properties are written on every combo selection, not only on confirm, so
        /// they keep the last selected device even after the dialog is cancelled.
        /// </summary>
        public Guid? SelectedDeviceId { get; private set; }
        public string? SelectedDeviceName { get; private set; }
        public bool SelectedIsDirectInput { get; private set; }
        public bool SelectedIsKeyboard { get; private set; }
        /// <summary>
        /// Stays -1 until a choice is made; in keyboard mode it holds a Windows virtual-key code
        /// rather than a grid position.
        /// </summary>
        public int SelectedButtonIndex { get; private set; } = -1;

        /// <summary>
        /// Feeds the device combo; LoadDevices clears and refills it, and it holds DirectInput
        /// entries first, then dedicated encoders, then store-only entries.
        /// </summary>
        private readonly List<DeviceInfo> _devices = new();
        private readonly Guid _initialDeviceId;
        /// <summary>
        /// Only set while a DirectInput device is open; StopReader nulls both it and the timer.
        /// </summary>
        private DirectInputReader? _reader;
        private DispatcherTimer? _timer;
        private readonly DeviceStore _deviceStore = new();
        /// <summary>
        /// Parallel per-button arrays sized together by CreateButtonGrid, so index i in each array
        /// refers to grid button i.
        /// </summary>
        private bool[] _buttonStates = Array.Empty<bool>();
        private ToggleButton[] _buttonControls = Array.Empty<ToggleButton>();
        private IDisposable? _streamDeckDevice;
        private int[] _burstsScratch = Array.Empty<int>();
        /// <summary>
        /// Last raw hardware reading per button and the UtcNow tick count of its most recent
        /// change, both used by Timer_Tick.
        /// </summary>
        private bool[] _hwLast = Array.Empty<bool>();
        private long[] _hwChangeTicks = Array.Empty<long>();
        private bool[] _debounced = Array.Empty<bool>();
        private const long PressDebounceTicks = 3 * 100000L;
        private const long ReleaseDebounceTicks = 8 * 100000L;
        private bool _tokenWarningShown;
        /// <summary>
        /// Used by OnDedicatedEncoderButton to ignore events from encoders other than the selected
        /// one.
        /// </summary>
        private string? _currentDedicatedEncoderDeviceId;
        /// <summary>
        /// Gates the key handler so a key event that arrives after switching away from keyboard
        /// mode is ignored.
        /// </summary>
        private bool _keyCaptureActive;

        public ButtonPickerDialog(Guid initialDeviceId)
        {
            // The XAML controls must exist before LoadDevices fills the combo and sets its
            // selection.
            InitializeComponent();
            _initialDeviceId = initialDeviceId;
            LoadDevices();
            // Hooked after loading so that StopReader also releases whatever mode the initial
            // selection started.
            Closing += OnClosing;
        }

        private void LoadDevices()
        {
            try
            {
                // Cleared first so a reload does not duplicate entries.
                _devices.Clear();

                // Load device customizations so the picker shows friendly names.
                // Keyed by GUID; store-only entries are appended separately.
                var activeProfile = new ProfileStore().GetActiveProfile();
                // With no active profile the dictionary is empty, so no friendly names are applied
                // and no store-only entries are added.
                var profileId = activeProfile?.Id ?? Guid.Empty;
                var knownDevices = profileId != Guid.Empty
                    ? _deviceStore.Load(profileId).ToDictionary(d => d.Id)
                    : new Dictionary<Guid, DeviceStore.DeviceDto>();

                using (var enumerator = new DirectInputEnumerator())
                {
                    var directInputDevices = enumerator.Enumerate();

                    foreach (var dev in directInputDevices)
                    {
                        var displayName = dev.DisplayName;
                        // A stored friendly name overrides the enumerated name only when it is not
                        // blank.
                        if (knownDevices.TryGetValue(dev.InstanceGuid, out var ds)
                            && !string.IsNullOrWhiteSpace(ds.FriendlyName))
                            displayName = ds.FriendlyName!;

                        _devices.Add(new DeviceInfo
                        {
                            Id = dev.InstanceGuid,
                            DisplayName = displayName,
                            IsDirectInput = true,
                            LogicalButtonCount = 0 // Will be determined from DirectInput
                        });
                    }

                    // Add dedicated encoders as virtual devices with their logical button counts
                    try
                    {
                        // This inner try means a failure while listing encoders is only logged;
                        // DirectInput devices and store-only entries are still listed.
                        foreach (var encoder in DedicatedEncoderRuntime.Instance.EnumerateDevices())
                        {
                            var (deviceId, displayName, definition) = encoder;
                            
                            // Create virtual GUID: hash of device ID twice, followed by "DEDENC"
                            byte[] virtualGuidBytes = new byte[16];
                            // The virtual GUID is built from bytes: bytes 0–3 and 4–7 both hold
                            // the hash, bytes 8–13 hold the six ASCII bytes, and bytes 14–15 stay
                            // zero. The same encoder ID therefore always gives the same GUID
                            // across runs.
                            int hash = DedicatedEncoderRuntime.StableHash(deviceId);
                            BitConverter.GetBytes(hash).CopyTo(virtualGuidBytes, 0);
                            BitConverter.GetBytes(hash).CopyTo(virtualGuidBytes, 4);
                            System.Text.Encoding.UTF8.GetBytes("DEDENC").CopyTo(virtualGuidBytes, 8);
                            var virtualGuid = new Guid(virtualGuidBytes);
                            
                            // Calculate logical button count: highest referenced index + 1
                            int logicalButtonCount = 0;
                            // Item1 and Item2 are always counted, while Item3 to Item5 are counted
                            // only when they are not negative.
                            foreach (var cell in definition.ButtonLayout)
                            {
                                logicalButtonCount = Math.Max(logicalButtonCount, cell.Item1);
                                logicalButtonCount = Math.Max(logicalButtonCount, cell.Item2);
                                if (cell.Item3 >= 0)
                                    logicalButtonCount = Math.Max(logicalButtonCount, cell.Item3);
                                if (cell.Item4 >= 0)
                                    logicalButtonCount = Math.Max(logicalButtonCount, cell.Item4);
                                if (cell.Item5 >= 0)
                                    logicalButtonCount = Math.Max(logicalButtonCount, cell.Item5);
                            }
                            // For example, a layout whose highest referenced index is 11 gives 12
                            // buttons, and an empty layout gives 1.
                            logicalButtonCount++; // Convert max index to count

                            _devices.Add(new DeviceInfo
                            {
                                Id = virtualGuid,
                                DisplayName = displayName,
                                IsDirectInput = false, // Dedicated encoders use logical buttons
                                LogicalButtonCount = logicalButtonCount,
                                IsDedicatedEncoder = true,
                                DedicatedEncoderDeviceId = deviceId
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        HangarControl.Diagnostics.Services.HcLog.Trace("ButtonPickerDialog", $"[ButtonPicker] Error enumerating dedicated encoders: {ex.Message}");
                    }

                    // Store-only entries (non-DirectInput devices)
                    foreach (var kvp in knownDevices)
                    {
                        // This skips store entries whose ID was already added from DirectInput or
                        // as a virtual encoder GUID, so each device appears once.
                        if (!_devices.Any(d => d.Id == kvp.Key))
                        {
                            var ds = kvp.Value;
                            var displayName = !string.IsNullOrWhiteSpace(ds.FriendlyName)
                                ? ds.FriendlyName!
                                : "(Unnamed device)";
                            // Store-only devices have no enumerated button count, so every one
                            // gets a fixed grid of 20.
                            var logicalButtonCount = 20; // Default to 20 for non-DirectInput devices
                            // Keyboard detection looks at the stored DisplayName, not the friendly
                            // name shown in the list.
                            var isKeyboard = KeyboardConditionHelper.IsKeyboardName(ds.DisplayName);
                            _devices.Add(new DeviceInfo
                            {
                                Id = kvp.Key,
                                DisplayName = displayName,
                                IsDirectInput = false,
                                LogicalButtonCount = logicalButtonCount,
                                IsKeyboard = isKeyboard
                            });
                        }
                    }

                    // Filter out devices whose names match a dedicated encoder or carry a VID/PID name
                    FilterAndDeduplicateDevices();

                    // The combo is bound after filtering, so removed devices never appear in it.
                    CmbDevice.ItemsSource = _devices;
                    // The device passed to the constructor is preselected if it survived
                    // filtering; otherwise the first entry is selected, and an empty list selects
                    // nothing.
                    var initial = _devices.FirstOrDefault(d => d.Id == _initialDeviceId);
                    if (initial != null)
                        CmbDevice.SelectedItem = initial;
                    else if (_devices.Count > 0)
                        CmbDevice.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace("ButtonPickerDialog", $"[ButtonPicker] LoadDevices error: {ex.Message}");
                // Any failure in the outer block leaves the list as far as it got and shows this
                // warning in place of the instructions.
                TxtInstructions.Text = "⚠ Failed to load devices. Please try again.";
            }
        }

        /// <summary>
        /// Filters out devices whose names match a dedicated encoder
        /// and removes devices named with a VID/PID pattern.
        /// </summary>
        private void FilterAndDeduplicateDevices()
        {
            // This is case-insensitive, so two encoders whose names differ only in case count as
            // one name.
            var dedicatedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var device in _devices.Where(d => d.IsDedicatedEncoder))
            {
                var name = device.DisplayName;
                dedicatedNames.Add(name);
            }

            // For example, if an encoder is named "Knob Box", a non-encoder entry named "Knob Box
            // Joystick" or "Box" is removed, because the match is a substring match in either
            // direction.
            _devices.RemoveAll(dev =>
            {
                // NEVER filter out dedicated encoders!
                if (dev.IsDedicatedEncoder)
                    return false;
                
                var name = dev.DisplayName;

                // Check if this matches any dedicated encoder name (partial match for variations)
                if (dedicatedNames.Any(dn => 
                    name.Contains(dn, StringComparison.OrdinalIgnoreCase) || 
                    dn.Contains(name, StringComparison.OrdinalIgnoreCase)))
                    return true;

                // Filter out devices with VID:PID format names
                if (name.Contains("VID:", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("PID:", StringComparison.OrdinalIgnoreCase))
                    return true;

                return false;
            });
        }

        private void CmbDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Everything from the previous selection is torn down first, so only one mode is ever
            // active. This is also why the Start methods can subscribe without removing a handler
            // first.
            StopReader();

            // If nothing is selected, the dialog stays stopped and the Selected* properties keep
            // their earlier values.
            if (CmbDevice.SelectedItem is DeviceInfo device)
            {
                SelectedDeviceId = device.Id;
                SelectedDeviceName = device.DisplayName;
                SelectedIsDirectInput = device.IsDirectInput;
                SelectedIsKeyboard = device.IsKeyboard;
                
                // Only the first matching branch runs: keyboard, then DirectInput, then dedicated
                // encoder, and any other device falls back to the logical grid.
                if (device.IsKeyboard)
                {
                    StartKeyboardKeyGrid(device);
                }
                else if (device.IsDirectInput)
                {
                    StartDirectInputReader(device.Id);
                }
                else if (device.IsDedicatedEncoder)
                {
                    StartDedicatedEncoderGrid(device);
                }
                else
                {
                    StartLogicalButtonGrid(device);
                }
            }
        }

        private void StartDirectInputReader(Guid deviceId)
        {
            // A new reader is created for each selection; StopReader disposes the previous one.
            _reader = new DirectInputReader(deviceId);

            // The dialog's window handle is passed to the reader's open call.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            // On failure the reader is disposed and nulled and no timer is started, so Timer_Tick
            // and StopReader find nothing to clean up.
            if (!_reader.TryOpen(hwnd, out var error))
            {
                _reader.Dispose();
                _reader = null;
                TxtInstructions.Text = $"⚠ Failed to open device: {error}";
                return;
            }

            // The grid size follows the count reported by the open device.
            CreateButtonGrid(_reader.ButtonCount);

            // Start polling timer for physical button feedback
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
            _timer.Tick += Timer_Tick;
            _timer.Start();

            TxtInstructions.Text = "💡 Press a physical button on your device to see it light up, then click it to select";
        }

        private void StartLogicalButtonGrid(DeviceInfo device)
        {
            // A count of zero or less falls back to a 32-button grid.
            var buttonCount = device.LogicalButtonCount > 0 ? device.LogicalButtonCount : 32;
            CreateButtonGrid(buttonCount);
            
            // Subscribe to button edges from the global input runtime
            SetupStreamDeckEvents(device);
            
            // Removing the handler before adding it keeps this static event from holding a
            // duplicate subscription.
            GlobalInputRuntime.ZoneLearnInput -= OnUnsupportedTokenInput;
            GlobalInputRuntime.ZoneLearnInput += OnUnsupportedTokenInput;

            TxtInstructions.Text = $"💡 Press a button on {device.DisplayName} to see it light up, then click it to select";
        }

        private void OnUnsupportedTokenInput(string? deviceId, string? token, string? label)
        {
            // Shows a one-time hint when input arrives that the picker cannot map
            // to a button of this grid.
            if (_tokenWarningShown) return;
            _tokenWarningShown = true;
            // The text update is sent to the UI thread through the dispatcher, and any failure
            // there is ignored.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    TxtInstructions.Text =
                        $"⚠ Saw input from {label}. Devices that name their controls this way cannot be " +
                        "picked from this button grid. If that is the device you are binding, set it up " +
                        "from its own tab (Flag actions are available there) or use a Touch Panel Target Zone.";
                }
                catch { }
            }));
        }

        private void StartDedicatedEncoderGrid(DeviceInfo device)
        {
            // A count of zero or less falls back to a 32-button grid, the same rule as for logical
            // devices.
            var buttonCount = device.LogicalButtonCount > 0 ? device.LogicalButtonCount : 32;
            CreateButtonGrid(buttonCount);
            
            // Subscribe to dedicated encoder button events
            DedicatedEncoderRuntime.Instance.ButtonPressed += OnDedicatedEncoderButton;
            // The device ID is stored after subscribing; until it is set, the null ID matches no
            // real device ID.
            _currentDedicatedEncoderDeviceId = device.DedicatedEncoderDeviceId;
            
            TxtInstructions.Text = "💡 Turn an encoder or press a button to see it light up, then click it to select";
        }

        /// <summary>
        /// This handler filters by device before doing anything, and does all control work inside a
        /// dispatcher call.
        /// </summary>
        private void OnDedicatedEncoderButton(string deviceId, int buttonIndex, bool pressed)
        {
            // Filter by selected device
            if (_currentDedicatedEncoderDeviceId != deviceId)
                return;

            // Diagnostic logging
            HangarControl.Diagnostics.Services.HcLog.Trace(
                "ButtonPickerDialog",
                $"[ButtonPicker] DedicatedEncoder: Device={deviceId}, Button={buttonIndex}, Pressed={pressed}");

            // Dispatch to UI thread for visual feedback
            Dispatcher.BeginInvoke(() =>
            {
                // Bounds are checked inside the dispatched call because the grid may have been
                // rebuilt by the time it runs.
                if (buttonIndex >= 0 && buttonIndex < _buttonStates.Length)
                {
                    _buttonStates[buttonIndex] = pressed;
                    UpdateButtonVisual(buttonIndex, pressed);
                    
                    // Auto-release after brief flash for momentary buttons
                    if (pressed)
                    {
                        // Each press starts its own 150 ms timer that dims the button again. The
                        // timer only clears the button if it is still lit, so a release that came
                        // earlier is not applied twice.
                        var releaseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                        int idx = buttonIndex;
                        releaseTimer.Tick += (s, args) =>
                        {
                            releaseTimer.Stop();
                            if (idx < _buttonStates.Length && _buttonStates[idx])
                            {
                                _buttonStates[idx] = false;
                                UpdateButtonVisual(idx, false);
                            }
                        };
                        releaseTimer.Start();
                    }
                }
            });
        }
        
        /// <summary>
        /// Keyboard mode builds its own grid, so every per-button array is reset to empty. With
        /// empty arrays, the bounds checks in the timer and event handlers reject any index.
        /// </summary>
        private void StartKeyboardKeyGrid(DeviceInfo device)
        {
            // Build the grid from keys the user has pressed on this keyboard.
            // Any extra key is bindable too: pick it by pressing it.
            ButtonsPanel.Children.Clear();
            _buttonStates = Array.Empty<bool>();
            _buttonControls = Array.Empty<ToggleButton>();
            _burstsScratch = Array.Empty<int>();
            _hwLast = Array.Empty<bool>();
            _hwChangeTicks = Array.Empty<long>();
            _debounced = Array.Empty<bool>();

            List<int> discovered;
            // If loading the keys fails, the list is empty and the grid has no buttons; key
            // capture still works.
            try { discovered = new DiscoveredKeysStore().Load(device.Id); }
            catch { discovered = new List<int>(); }

            // Buttons are ordered by ascending virtual-key code.
            foreach (var vk in discovered.OrderBy(v => v))
            {
                int captured = vk;
                var btn = new ToggleButton
                {
                    Content = KeyboardConditionHelper.GetKeyLabel(captured),
                    ToolTip = $"VK {captured}",
                    MinWidth = 75, Height = 55, Margin = new Thickness(2),
                    Focusable = false,
                    Background = Brushes.Transparent,
                    Opacity = 0.85,
                    FontWeight = FontWeights.Normal
                };
                btn.Click += (_, _) =>
                {
                    // A keyboard choice returns the virtual-key code itself, not the button's
                    // position in the panel.
                    SelectedButtonIndex = captured;
                    DialogResult = true;
                };
                ButtonsPanel.Children.Add(btn);
            }

            // Listen for the next keypress anywhere in the dialog (WPF local capture).
            _keyCaptureActive = true;
            // Removing the handler before adding it keeps the capture handler from being attached
            // twice.
            PreviewKeyDown -= OnKeyboardCaptureKeyDown;
            PreviewKeyDown += OnKeyboardCaptureKeyDown;

            // Put keyboard focus into the dialog so the capture handler receives keys.
            Dispatcher.BeginInvoke(new Action(() => { try { Focus(); } catch { } }),
                DispatcherPriority.Input);

            TxtInstructions.Text = discovered.Count > 0
                ? "⌨ Press the key you want, or click one already used on this keyboard.  (Esc cancels)"
                : "⌨ Press the key you want to use.  (Esc cancels)";
        }

        private void OnKeyboardCaptureKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The handler ignores key events once the dialog has left keyboard mode.
            if (!_keyCaptureActive) return;
            // Typing into the device combo should not capture a key.
            if ((object?)CmbDevice != null && (CmbDevice.IsKeyboardFocusWithin || CmbDevice.IsDropDownOpen))
                return;

            // For Alt combinations WPF reports Key.System and puts the real key in SystemKey, so
            // SystemKey is used in that case.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            if (key == System.Windows.Input.Key.None) return;

            // The key is marked handled before the Escape and virtual-key checks, so even a key
            // that maps to no virtual-key code is consumed.
            e.Handled = true;
            if (key == System.Windows.Input.Key.Escape) { DialogResult = false; return; }
            int vk = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
            // VirtualKeyFromKey gives 0 for keys with no virtual-key code, and such keys do not
            // choose anything.
            if (vk <= 0) return;

            SelectedButtonIndex = vk;
            DialogResult = true;
        }

        /// <summary>
        /// This rebuilds the panel and all six per-button arrays at the new size, which drops any
        /// state from the previous device.
        /// </summary>
        private void CreateButtonGrid(int buttonCount)
        {
            ButtonsPanel.Children.Clear();
            _buttonStates = new bool[buttonCount];
            _buttonControls = new ToggleButton[buttonCount];
            _burstsScratch = new int[buttonCount];
            _hwLast = new bool[buttonCount];
            _hwChangeTicks = new long[buttonCount];
            _debounced = new bool[buttonCount];

            // Resolve user-assigned input names for the selected device, plus the
            // active profile ID so per-device overrides can be looked up.
            var devKey = Guid.Empty;
            string? modelKey = null;
            var activeProfileId = Guid.Empty;
            // If the profile lookup fails, the ID stays Guid.Empty and the name lookups still run
            // with it.
            try { activeProfileId = new ProfileStore().GetActiveProfile()?.Id ?? Guid.Empty; } catch { }
            // Custom input names are only looked up for DirectInput devices. For other devices
            // devKey stays empty, so each button shows only its plain label.
            if (SelectedIsDirectInput)
            {
                if (SelectedDeviceId.HasValue)
                {
                    devKey = InputNameStore.KeyFor(SelectedDeviceId.Value, SelectedDeviceName ?? "");
                    modelKey = InputNameStore.ModelKeyFor(SelectedDeviceId.Value, SelectedDeviceName ?? "");
                }
            }

            for (int i = 0; i < buttonCount; i++)
            {
                var btn = new ToggleButton();
                int buttonIndex = i;
                // The label is 1-based while the index is 0-based: index 0 shows "B1", and
                // clicking it returns 0.
                btn.Content = InputNameVisuals.BuildSlotContent(
                    $"B{buttonIndex + 1}",
                    devKey != Guid.Empty ? InputNameStore.GetButtonName(devKey, modelKey, buttonIndex, activeProfileId) : null,
                    11, 9, 68);
                btn.Width = 75;
                btn.Height = 55;
                btn.Margin = new Thickness(2);
                // Buttons are not focusable, so focus stays with the window and keyboard handling
                // there is not taken over.
                btn.Focusable = false;
                btn.Background = Brushes.Transparent;
                btn.Opacity = 0.7;
                btn.FontWeight = FontWeights.Normal;
                
                // The lambda captures the per-iteration copy buttonIndex, so each button returns
                // its own index.
                btn.Click += (_, _) =>
                {
                    SelectedButtonIndex = buttonIndex;
                    DialogResult = true;
                };
                
                ButtonsPanel.Children.Add(btn);
                _buttonControls[buttonIndex] = btn;
            }
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // A Tick already queued when StopReader ran finds _timer null and exits here.
            if (_timer == null) return;

            var reader = _reader;
            if (reader == null)
            {
                UpdateNonDirectInputButtons();
                return;
            }

            DeviceSnapshot snapshot;
            // A failed poll is skipped, and the next tick tries again.
            try { snapshot = reader.Poll(); }
            catch { return; }

            if (snapshot?.Buttons == null)
                return;

            // DateTime ticks are 100 ns, so 150 * 10000 ticks is 150 ms.
            var nowTicks = DateTime.UtcNow.Ticks;
            var buf = snapshot.Buttons;
            // The loop stops at the shorter of the hardware buffer and the grid, so a mismatch in
            // button counts cannot overrun either array.
            for (int i = 0; i < Math.Min(buf.Length, _buttonStates.Length); i++)
            {
                var hw = buf[i];
                var prevHw = _hwLast[i];

                // On a change in the hardware reading, the lit state follows it at once and the
                // time of the change is recorded.
                if (hw != prevHw)
                {
                    _hwLast[i] = hw;
                    _hwChangeTicks[i] = nowTicks;

                    _buttonStates[i] = hw;
                    UpdateButtonVisual(i, hw);
                }
                else
                {
                    // With no change, a button that is lit while the hardware reads released is
                    // dimmed once 150 ms have passed since the last recorded change.
                    if (_buttonStates[i] && !hw)
                    {
                        var held = nowTicks - _hwChangeTicks[i];
                        if (held > 150 * 10000L) // 150ms timeout (matching other handlers)
                        {
                            _buttonStates[i] = false;
                            UpdateButtonVisual(i, false);
                        }
                    }
                }
            }
        }

        private void UpdateNonDirectInputButtons()
        {
            // For non-DirectInput devices, buttons are updated via input events
        }

        private void UpdateButtonVisual(int buttonIndex, bool isPressed)
        {
            // Indexes beyond the current grid, or slots with no control (such as the empty arrays
            // of keyboard mode), are ignored.
            if (buttonIndex < _buttonControls.Length && _buttonControls[buttonIndex] != null)
            {
                var button = _buttonControls[buttonIndex];
                if (isPressed)
                {
                    // A pressed button uses the application's accent brush at full opacity and
                    // bold text; a released one goes back to the idle look set in
                    // CreateButtonGrid.
                    button.Background = (Brush)Application.Current.FindResource("App.AccentBrush");
                    button.Opacity = 1.0;
                    button.FontWeight = FontWeights.Bold;
                }
                else
                {
                    button.Background = Brushes.Transparent;
                    button.Opacity = 0.7;
                    button.FontWeight = FontWeights.Normal;
                }
            }
        }

        private void SetupStreamDeckEvents(DeviceInfo deviceInfo)
        {
            // Virtual devices report button edges through GlobalInputRuntime
            try
            {
                // Only reached through StartLogicalButtonGrid after StopReader has removed
                // OnButtonEdge, so the handler is attached at most once.
                var inputRuntime = GlobalInputRuntime.Instance;
                if (inputRuntime != null)
                {
                    inputRuntime.ButtonEdge += OnButtonEdge;
                    HangarControl.Diagnostics.Services.HcLog.Trace(
                        "ButtonPickerDialog",
                        $"[ButtonPicker] Subscribed to GlobalInputRuntime ButtonEdge for {deviceInfo.DisplayName}");
                }
            }
            catch (Exception ex)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace(
                    "ButtonPickerDialog",
                    $"[ButtonPicker] ButtonEdge subscription failed: {ex.Message}");
            }
        }

        private void OnButtonEdge(Guid deviceId, int buttonIndex, bool isPressed)
        {
            // Filter by selected device for all device types
            if (SelectedDeviceId != deviceId)
                return;
                
            // Diagnostic logging
            HangarControl.Diagnostics.Services.HcLog.Trace(
                "ButtonPickerDialog",
                $"[ButtonPicker] ButtonEdge: Device={deviceId}, Button={buttonIndex}, Pressed={isPressed}");
                
            // Dispatch to UI thread for visual feedback
            Dispatcher.BeginInvoke(() =>
            {
                // Bounds are checked on the UI thread because the grid may have changed since the
                // edge was raised.
                if (buttonIndex >= 0 && buttonIndex < _buttonStates.Length)
                {
                    _buttonStates[buttonIndex] = isPressed;
                    UpdateButtonVisual(buttonIndex, isPressed);
                }
            });
        }

        /// <summary>
        /// This maps control names to grid indexes. A plain number such as "3" maps to 3,
        /// "encoder2_button" maps to 10, a rotate event on "encoder1" maps to 13, and "touchstrip"
        /// maps to 16. A value above zero counts as pressed.
        /// </summary>
        private void OnStreamDeckInput(object? sender, Devices.Abstractions.DeviceInputEvent e)
        {
            HangarControl.Diagnostics.Services.HcLog.Trace(
                "ButtonPickerDialog",
                $"[ButtonPicker] OnStreamDeckInput: Control='{e.Control}', Value={e.Value}, Kind='{e.Kind}'");
            
            // Map Stream Deck control names to button indices
            int buttonIndex = -1;
            bool isPressed = e.Value > 0.0;
            
            // Handle Stream Deck button events (control names are button numbers)
            if (int.TryParse(e.Control, out int btnNum))
            {
                buttonIndex = btnNum;
                HangarControl.Diagnostics.Services.HcLog.Trace(
                    "ButtonPickerDialog",
                    $"[ButtonPicker] Parsed as direct button: {buttonIndex}");
            }
            // Map encoder button events to button indices (legacy)
            else if (e.Control.StartsWith("encoder") && e.Control.EndsWith("_button"))
            {
                // A name that starts with "encoder" and ends with "_button" but has no number
                // between them leaves the index at -1, so it is logged as invalid.
                var encoderStr = e.Control.Replace("encoder", "").Replace("_button", "");
                if (int.TryParse(encoderStr, out int encoderNum))
                {
                    buttonIndex = 8 + encoderNum; // Encoder buttons start at 8
                    HangarControl.Diagnostics.Services.HcLog.Trace(
                        "ButtonPickerDialog",
                        $"[ButtonPicker] Parsed as encoder button {encoderNum} -> button index {buttonIndex}");
                }
            }
            // Treat Stream Deck encoder rotation events as button presses
            else if (e.Control.StartsWith("encoder") && e.Kind == "streamdeck.encoder.rotate")
            {
                var encoderStr = e.Control.Replace("encoder", "");
                if (int.TryParse(encoderStr, out int encoderNum))
                {
                    buttonIndex = 12 + encoderNum; // Encoder rotations start at 12
                    HangarControl.Diagnostics.Services.HcLog.Trace(
                        "ButtonPickerDialog",
                        $"[ButtonPicker] Encoder rotation {encoderNum} -> button {buttonIndex} (value: {e.Value})");
                    
                    // Dispatch to UI thread for encoder rotation flash
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (buttonIndex < _buttonStates.Length)
                        {
                            _buttonStates[buttonIndex] = true;
                            UpdateButtonVisual(buttonIndex, true);
                            
                            // Flash for 150ms
                            var releaseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                            releaseTimer.Tick += (s, args) =>
                            {
                                releaseTimer.Stop();
                                if (buttonIndex < _buttonStates.Length)
                                {
                                    _buttonStates[buttonIndex] = false;
                                    UpdateButtonVisual(buttonIndex, false);
                                }
                            };
                            releaseTimer.Start();
                        }
                    });
                    return; // Handled separately
                }
            }
            // Handle touchstrip events by treating them as pressed (since it's an analog strip)
            else if (e.Control == "touchstrip")
            {
                buttonIndex = 16; // Use button 16 for touchstrip feedback
                HangarControl.Diagnostics.Services.HcLog.Trace(
                    "ButtonPickerDialog",
                    $"[ButtonPicker] Parsed as touchstrip -> button index {buttonIndex}");
                isPressed = true; // Treat touchstrip as always pressed for visual feedback
            }
            
            // This is checked here and read again on the UI thread. The dispatched update only
            // writes when the state differs, which avoids redrawing a button that is already in
            // that state.
            if (buttonIndex >= 0 && buttonIndex < _buttonStates.Length)
            {
                HangarControl.Diagnostics.Services.HcLog.Trace(
                    "ButtonPickerDialog",
                    $"[ButtonPicker] Updating button {buttonIndex}: {(isPressed ? "PRESSED" : "RELEASED")}");
                
                // Dispatch to UI thread for regular button events
                Dispatcher.BeginInvoke(() =>
                {
                    // Only update if the state actually changed
                    if (_buttonStates[buttonIndex] != isPressed)
                    {
                        _buttonStates[buttonIndex] = isPressed;
                        UpdateButtonVisual(buttonIndex, isPressed);
                    }
                });
            }
            else
            {
                HangarControl.Diagnostics.Services.HcLog.Trace(
                    "ButtonPickerDialog",
                    $"[ButtonPicker] Invalid button index: {buttonIndex} (Control: '{e.Control}')");
            }
        }

        private void StopReader()
        {
            // The fields are nulled before stopping and disposing, so a Tick or handler that runs
            // meanwhile sees no timer or reader.
            var timer = _timer;
            _timer = null;
            if (timer != null)
            {
                timer.Stop();
                timer.Tick -= Timer_Tick;
            }

            var reader = _reader;
            _reader = null;
            // A reader that is already disposed is tolerated, so this method can run on each
            // selection change and again on closing.
            try { reader?.Dispose(); }
            catch (ObjectDisposedException) { }

            // Stop keyboard key capture
            _keyCaptureActive = false;
            // Removing a handler that was never added does nothing, so every unsubscribe here is
            // harmless whichever mode was active.
            PreviewKeyDown -= OnKeyboardCaptureKeyDown;

            // Unsubscribe from GlobalInputRuntime
            var inputRuntime = GlobalInputRuntime.Instance;
            if (inputRuntime != null)
            {
                inputRuntime.ButtonEdge -= OnButtonEdge;
            }
            GlobalInputRuntime.ZoneLearnInput -= OnUnsupportedTokenInput;
            // The flag is reset so the next device selection can show the token hint again.
            _tokenWarningShown = false;

            // Unsubscribe from dedicated encoder events
            DedicatedEncoderRuntime.Instance.ButtonPressed -= OnDedicatedEncoderButton;
            _currentDedicatedEncoderDeviceId = null;

            // Dispose Stream Deck device
            _streamDeckDevice?.Dispose();
            _streamDeckDevice = null;
        }

        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing, whether by cancel, choosing a button or the window frame, releases the
            // active mode.
            StopReader();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Describes one combo entry: its display name, ID, which source it came from, the grid
        /// size for non-DirectInput devices, and the encoder ID used to filter encoder events.
        /// </summary>
        private sealed class DeviceInfo
        {
            public string DisplayName { get; set; } = "";
            public Guid Id { get; set; }
            public bool IsDirectInput { get; set; }
            public int LogicalButtonCount { get; set; }
            public bool IsDedicatedEncoder { get; set; }
            public string? DedicatedEncoderDeviceId { get; set; }
            public bool IsKeyboard { get; set; }
        }
    }
}
