/*
 * Displays an on-screen keyboard for one keyboard device in one profile and lets the user bind and
 * unbind actions per virtual-key code. SetContext must run before keys work: it sets the
 * profile-scoped store id, resolves the parent profiles' scoped ids, builds the key buttons and
 * enables keys already found. While the view is loaded, a live keyboard device feeds presses into
 * OnKeyboardInput, which lights keys and enables any key pressed for the first time. Every edit
 * goes through ButtonBindingStore, then RefreshKeyBindingVisual, then RestartRuntimeIfNeeded, so
 * the running input runtime picks up the new bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using HangarControl;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.Keyboard;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Keyboard;

namespace HangarControl.Views.ControlBindings
{
    public partial class KeyboardConfigView : UserControl
    {
        /// <summary>
        /// Module name passed to App.Logger when starting the keyboard fails.
        /// </summary>
        private const string MODULE_ID = "KeyboardConfigView";

        private readonly ButtonBindingStore _bindingStore = new();
        private readonly DiscoveredKeysStore _discoveredKeysStore = new();
        private readonly DeviceExportService _exportService = new();

        /// <summary>
        /// Set by SetContext. _storeDeviceId is the profile-scoped id under which this view reads
        /// and writes its own bindings, while _deviceId alone keys the discovered-keys store.
        /// </summary>
        private Guid _profileId;
        private Guid _deviceId;
        private Guid _storeDeviceId;
        private string _deviceName = "";
        /// <summary>
        /// Scoped ids of parent profiles, searched in order by LoadInheritedBinding. This is empty
        /// when the profile has no parents.
        /// </summary>
        private Guid[] _inheritanceScopedIds = Array.Empty<Guid>();

        /// <summary>
        /// Maps each VK code to its on-screen button; filled once by AddKey. _discoveredKeys holds
        /// codes seen or persisted, including codes with no button.
        /// </summary>
        private readonly Dictionary<int, ToggleButton> _keyButtons = new();
        private readonly HashSet<int> _discoveredKeys = new();
        private IInputDevice? _keyboardDevice;
        /// <summary>
        /// While this is true, ChkOnlyWhenSimInFront_Changed returns at once, so applying the saved
        /// value does not write it back or change KeyboardRuntime.
        /// </summary>
        private bool _loadingSimOnly;

        public KeyboardConfigView()
        {
            InitializeComponent();

            // Load the persisted toggle state before the Loaded handler runs.
            _loadingSimOnly = true;
            try
            {
                // If loading the settings throws, the checkbox keeps its XAML default, and the
                // finally block still clears the guard.
                ChkOnlyWhenSimInFront.IsChecked = new SettingsStore().LoadUiSettings().KeyboardOnlyWhenSimInFront;
            }
            catch { }
            finally { _loadingSimOnly = false; }

            // The device is opened on each Loaded and released on each Unloaded, so reloading the
            // view reopens it.
            Loaded += (_, _) => StartKeyboard();
            Unloaded += (_, _) => StopKeyboard();
        }

        public KeyboardConfigView(Guid profileId, Guid deviceId, string deviceName) : this()
        {
            SetContext(profileId, deviceId, deviceName);
        }

        /// <summary>
        /// May run after construction, so a host can reuse the parameterless constructor. Each call
        /// rebuilds the layout via AddKey, so it is meant to run once per view instance.
        /// </summary>
        public void SetContext(Guid profileId, Guid deviceId, string deviceName)
        {
            _profileId = profileId;
            _deviceId = deviceId;
            _deviceName = deviceName;
            _storeDeviceId = ScopedIds.ForDevice(profileId, deviceId);

            // The first chain entry is skipped, because this view's own scope is _storeDeviceId.
            // For a chain of three profiles, the two remaining profiles become two scoped ids. A
            // chain of zero or one entries yields none.
            var chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId);
            _inheritanceScopedIds = chain.Count > 1
                ? chain.Skip(1).Select(pid => ScopedIds.ForDevice(pid, deviceId)).ToArray()
                : Array.Empty<Guid>();

            DeviceNameText.Text = deviceName;
            // The layout must exist before LoadDiscoveredKeys, because EnableKey only acts on
            // codes that already have a button.
            BuildKeyboardLayout();
            LoadDiscoveredKeys();
        }

        /// <summary>
        /// Each AddKey pairs a VK code with the label shown on its button. GetKeyStyle must give
        /// the same wide styles to the same codes, or a key changes width once it is discovered.
        /// </summary>
        private void BuildKeyboardLayout()
        {
            // Function row
            AddKey(FunctionRow, 27, "Esc");
            AddSpacer(FunctionRow, 26);
            AddKey(FunctionRow, 112, "F1");
            AddKey(FunctionRow, 113, "F2");
            AddKey(FunctionRow, 114, "F3");
            AddKey(FunctionRow, 115, "F4");
            AddSpacer(FunctionRow, 13);
            AddKey(FunctionRow, 116, "F5");
            AddKey(FunctionRow, 117, "F6");
            AddKey(FunctionRow, 118, "F7");
            AddKey(FunctionRow, 119, "F8");
            AddSpacer(FunctionRow, 13);
            AddKey(FunctionRow, 120, "F9");
            AddKey(FunctionRow, 121, "F10");
            AddKey(FunctionRow, 122, "F11");
            AddKey(FunctionRow, 123, "F12");

            // Number row
            AddKey(NumberRow, 192, "`");
            AddKey(NumberRow, 49, "1");
            AddKey(NumberRow, 50, "2");
            AddKey(NumberRow, 51, "3");
            AddKey(NumberRow, 52, "4");
            AddKey(NumberRow, 53, "5");
            AddKey(NumberRow, 54, "6");
            AddKey(NumberRow, 55, "7");
            AddKey(NumberRow, 56, "8");
            AddKey(NumberRow, 57, "9");
            AddKey(NumberRow, 48, "0");
            AddKey(NumberRow, 189, "-");
            AddKey(NumberRow, 187, "=");
            AddKey(NumberRow, 8, "Bksp", "KeyButtonExtraWide");

            // QWERTY row
            AddKey(QwertyRow, 9, "Tab", "KeyButtonWide");
            AddKey(QwertyRow, 81, "Q");
            AddKey(QwertyRow, 87, "W");
            AddKey(QwertyRow, 69, "E");
            AddKey(QwertyRow, 82, "R");
            AddKey(QwertyRow, 84, "T");
            AddKey(QwertyRow, 89, "Y");
            AddKey(QwertyRow, 85, "U");
            AddKey(QwertyRow, 73, "I");
            AddKey(QwertyRow, 79, "O");
            AddKey(QwertyRow, 80, "P");
            AddKey(QwertyRow, 219, "[");
            AddKey(QwertyRow, 221, "]");
            AddKey(QwertyRow, 220, "\\", "KeyButtonWide");

            // ASDF row
            AddKey(AsdfRow, 20, "Caps", "KeyButtonWide");
            AddKey(AsdfRow, 65, "A");
            AddKey(AsdfRow, 83, "S");
            AddKey(AsdfRow, 68, "D");
            AddKey(AsdfRow, 70, "F");
            AddKey(AsdfRow, 71, "G");
            AddKey(AsdfRow, 72, "H");
            AddKey(AsdfRow, 74, "J");
            AddKey(AsdfRow, 75, "K");
            AddKey(AsdfRow, 76, "L");
            AddKey(AsdfRow, 186, ";");
            AddKey(AsdfRow, 222, "'");
            AddKey(AsdfRow, 13, "Enter", "KeyButtonExtraWide");

            // ZXCV row
            AddKey(ZxcvRow, 160, "Shift", "KeyButtonExtraWide");
            AddKey(ZxcvRow, 90, "Z");
            AddKey(ZxcvRow, 88, "X");
            AddKey(ZxcvRow, 67, "C");
            AddKey(ZxcvRow, 86, "V");
            AddKey(ZxcvRow, 66, "B");
            AddKey(ZxcvRow, 78, "N");
            AddKey(ZxcvRow, 77, "M");
            AddKey(ZxcvRow, 188, ",");
            AddKey(ZxcvRow, 190, ".");
            AddKey(ZxcvRow, 191, "/");
            AddKey(ZxcvRow, 161, "RShift", "KeyButtonExtraWide");

            // Bottom row
            AddKey(BottomRow, 162, "Ctrl", "KeyButtonWide");
            AddKey(BottomRow, 91, "Win");
            AddKey(BottomRow, 164, "Alt", "KeyButtonWide");
            AddKey(BottomRow, 32, "Space", "KeyButtonSpace");
            AddKey(BottomRow, 165, "RAlt", "KeyButtonWide");
            AddKey(BottomRow, 92, "RWin");
            AddKey(BottomRow, 93, "Menu");
            AddKey(BottomRow, 163, "RCtrl", "KeyButtonWide");

            // Navigation cluster
            AddKey(NavRow1, 44, "PrtSc");
            AddKey(NavRow1, 145, "ScrLk");
            AddKey(NavRow1, 19, "Pause");
            AddKey(NavRow2, 45, "Ins");
            AddKey(NavRow2, 36, "Home");
            AddKey(NavRow2, 33, "PgUp");
            AddKey(ArrowKeys, 46, "Del");
            AddKey(ArrowKeys, 35, "End");
            AddKey(ArrowKeys, 34, "PgDn");
            AddSpacer(ArrowKeys, 52);
            AddKey(ArrowKeys, 38, "↑");
            AddSpacer(ArrowKeys, 52);

            // Arrow keys bottom row
            var arrowRowBottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            AddSpacer(arrowRowBottom, 156);
            AddKey(arrowRowBottom, 37, "←");
            AddKey(arrowRowBottom, 40, "↓");
            AddKey(arrowRowBottom, 39, "→");
            // Insert after ArrowKeys
            if (ArrowKeys.Parent is StackPanel parent)
            {
                int index = parent.Children.IndexOf(ArrowKeys);
                parent.Children.Insert(index + 1, arrowRowBottom);
            }

            // Numpad
            AddKey(NumpadRow1, 144, "Num");
            AddKey(NumpadRow1, 111, "NP/");
            AddKey(NumpadRow1, 106, "NP*");
            AddKey(NumpadRow1, 109, "NP-");
            AddKey(NumpadRow2, 103, "NP7");
            AddKey(NumpadRow2, 104, "NP8");
            AddKey(NumpadRow2, 105, "NP9");
            AddKey(NumpadRow2, 107, "NP+");
            AddKey(NumpadRow3, 100, "NP4");
            AddKey(NumpadRow3, 101, "NP5");
            AddKey(NumpadRow3, 102, "NP6");
            AddKey(NumpadRow4, 97, "NP1");
            AddKey(NumpadRow4, 98, "NP2");
            AddKey(NumpadRow4, 99, "NP3");
            AddKey(NumpadRow5, 96, "NP0", "KeyButtonExtraWide");
            AddKey(NumpadRow5, 110, "NP.");
        }

        /// <summary>
        /// Keys start disabled and unfocusable until discovered. Sized keys get their named style
        /// at once, and the rest get KeyButtonUndiscovered. A repeated vkCode would replace the
        /// earlier map entry while both buttons stay in the panel.
        /// </summary>
        private void AddKey(Panel parent, int vkCode, string label, string? styleName = null)
        {
            var button = new ToggleButton
            {
                Content = label,
                Style = (Style)FindResource(styleName ?? "KeyButtonUndiscovered"),
                Focusable = false,
                IsEnabled = false
            };

            // Each handler captures its own vkCode, so clicks and menu items act on the right key.
            button.Click += (_, _) => OnKeyButtonClick(vkCode);

            var ctxMenu = new ContextMenu
            {
                Background = ThemePalette.Bg(28, 28, 28),
                BorderBrush = ThemePalette.Line(192, 64, 0),
                BorderThickness = new Thickness(1)
            };
            var clearItem = new MenuItem { Header = "Clear binding", Foreground = ThemePalette.Fg(220) };
            clearItem.Click += (_, _) => ClearKeyBinding(vkCode);
            ctxMenu.Items.Add(clearItem);
            var removeItem = new MenuItem { Header = "Remove from keyboard", Foreground = ThemePalette.Fg(220) };
            removeItem.Click += (_, _) => RemoveKey(vkCode);
            ctxMenu.Items.Add(removeItem);
            button.ContextMenu = ctxMenu;

            _keyButtons[vkCode] = button;
            parent.Children.Add(button);
        }

        private void AddSpacer(Panel parent, double width)
        {
            parent.Children.Add(new Border { Width = width });
        }

        /// <summary>
        /// Restores keys found in earlier sessions for this device. Codes with no button are still
        /// kept in _discoveredKeys, so Clear All and Copy still refresh them.
        /// </summary>
        private void LoadDiscoveredKeys()
        {
            var discovered = _discoveredKeysStore.Load(_deviceId);
            foreach (var vkCode in discovered)
            {
                _discoveredKeys.Add(vkCode);
                EnableKey(vkCode);
            }
        }

        /// <summary>
        /// Switches the button from the undiscovered look to its active style and then applies its
        /// binding border and tooltip.
        /// </summary>
        private void EnableKey(int vkCode)
        {
            if (_keyButtons.TryGetValue(vkCode, out var button))
            {
                button.IsEnabled = true;
                button.Style = GetKeyStyle(vkCode);
                RefreshKeyBindingVisual(vkCode);
            }
        }

        /// <summary>
        /// For example, 13 (Enter) maps to KeyButtonExtraWide and 32 (Space) maps to
        /// KeyButtonSpace, matching the styles given in BuildKeyboardLayout.
        /// </summary>
        private Style GetKeyStyle(int vkCode) => vkCode switch
        {
            8 or 96 or 160 or 161 => (Style)FindResource("KeyButtonExtraWide"), // Bksp, NP0, Shift keys
            13 => (Style)FindResource("KeyButtonExtraWide"), // Enter
            9 or 20 or 162 or 163 or 164 or 165 or 220 => (Style)FindResource("KeyButtonWide"),
            32 => (Style)FindResource("KeyButtonSpace"),
            _ => (Style)FindResource("KeyButtonStyle")
        };

        /// <summary>
        /// Returns the first binding found walking the parent scopes in chain order, so the nearest
        /// ancestor wins. It returns null if none has one.
        /// </summary>
        private ButtonBindingStore.ButtonBinding? LoadInheritedBinding(int vkCode)
        {
            for (int i = 0; i < _inheritanceScopedIds.Length; i++)
            {
                var b = _bindingStore.Load(_inheritanceScopedIds[i], vkCode);
                if (b != null) return b;
            }
            return null;
        }

        /// <summary>
        /// Adds one tooltip line per press type. Mode 1 with steps shows a sequence count. Mode 3
        /// with three actions shows "Short: Toggle (3 actions)". If the mode's list is empty, it
        /// falls back to the single action, and it adds nothing when that is None.
        /// </summary>
        private static void AppendPressTooltip(
            List<string> parts,
            string label,
            ButtonBindingStore.ActionSpec? single,
            int actionMode,
            List<ButtonBindingStore.SequenceStep>? seq,
            List<ButtonBindingStore.ActionSpec>? step)
        {
            if (actionMode == 1 && seq is { Count: > 0 })
            {
                parts.Add($"{label}: Sequence ({seq.Count} steps)");
                return;
            }
            if ((actionMode == 2 || actionMode == 3) && step is { Count: > 0 })
            {
                parts.Add($"{label}: {(actionMode == 3 ? "Toggle" : "Step")} ({step.Count} actions)");
                return;
            }
            if (single != null && single.Kind != ButtonBindingStore.ActionKind.None)
                parts.Add(label + ": " + single.ToDisplay());
        }

        /// <summary>
        /// Resolves the effective binding in three cases. An own non-empty binding wins. An own
        /// tombstone (Cleared) hides all inheritance. An own binding that is absent, or empty and
        /// not cleared, falls through to the parent chain.
        /// </summary>
        private void RefreshKeyBindingVisual(int vkCode)
        {
            if (!_keyButtons.TryGetValue(vkCode, out var button)) return;

            var ownBinding = _bindingStore.Load(_storeDeviceId, vkCode);
            var hasCleared = ownBinding != null && ownBinding.Cleared;
            var ownNonEmpty = ownBinding != null && !IsBindingEmpty(ownBinding);
            // Mirror runtime chain resolution - only stop at an own TOMBSTONE,
            // not an own non-empty binding. This keeps the visual in sync with
            // what the runtime actually fires.
            ButtonBindingStore.ButtonBinding? effective;
            if (ownNonEmpty) effective = ownBinding;
            else if (hasCleared) effective = null;
            else effective = LoadInheritedBinding(vkCode);

            var hasEffective = effective != null && !IsBindingEmpty(effective);
            // A key counts as inherited only when its own binding is empty and the chain supplies
            // a non-empty one. Such keys get a different border colour and an "[Inherited]" prefix
            // on the tooltip.
            var isInherited = !ownNonEmpty && hasEffective;

            if (hasEffective && effective != null)
            {
                var tooltipParts = new List<string>();
                AppendPressTooltip(tooltipParts, "Short", effective.Short, effective.ShortActionMode, effective.ShortSequence, effective.ShortStep);
                AppendPressTooltip(tooltipParts, "Long", effective.Long, effective.LongActionMode, effective.LongSequence, effective.LongStep);
                AppendPressTooltip(tooltipParts, "Release", effective.Release, effective.ReleaseActionMode, effective.ReleaseSequence, effective.ReleaseStep);

                if (isInherited)
                {
                    button.BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0xcc));
                    button.BorderThickness = new Thickness(2);
                    button.ToolTip = "[Inherited]\n" + string.Join("\n", tooltipParts);
                }
                else
                {
                    button.BorderBrush = ThemePalette.Line(192, 64, 0);
                    button.BorderThickness = new Thickness(2);
                    button.ToolTip = string.Join("\n", tooltipParts);
                }
            }
            else
            {
                // Unbound keys get a thin border and a tooltip with the label and code, for
                // example "F1 (VK: 112)".
                button.BorderBrush = ThemePalette.Line(61, 61, 61);
                button.BorderThickness = new Thickness(1);
                button.ToolTip = $"{button.Content} (VK: {vkCode})";
            }
        }

        private void OnKeyButtonClick(int vkCode)
        {
            if (!_keyButtons.TryGetValue(vkCode, out var button)) return;
            // All other keys are unchecked first, so only the key being edited appears pressed
            // while the dialog is open.
            ClearAllSelections();
            button.IsChecked = true;
            try
            {
                var ownBinding = _bindingStore.Load(_storeDeviceId, vkCode);
                // When the key has no own binding, the dialog opens with the inherited one as its
                // starting point. The save below still merges into ownBinding only.
                var seedBinding = ownBinding ?? LoadInheritedBinding(vkCode);
                Dictionary<PressType, PressTypeConfig>? existing = null;
                if (seedBinding != null)
                    existing = DeviceConfigView.BuildUnifiedConfigsFromStore(seedBinding);

                var dlg = new UnifiedBindingWindow(_storeDeviceId, vkCode, _deviceName, existing)
                {
                    Owner = Window.GetWindow(this)
                };
                dlg.UseVoiceLinkTarget(_storeDeviceId, _profileId, isAxis: false);
                if (dlg.ShowDialog() == true && dlg.WasSaved && dlg.ResultConfigs != null)
                {
                    var updated = DeviceConfigView.BuildStoreBindingFromUnified(vkCode, dlg.ResultConfigs, ownBinding);
                    // A dialog result with no actions is stored as a tombstone instead of being
                    // deleted, so an inherited binding cannot reappear under the key.
                    if (IsBindingEmpty(updated))
                        _bindingStore.ClearWithTombstone(_storeDeviceId, vkCode);
                    else
                        _bindingStore.Save(_storeDeviceId, updated);
                    RestartRuntimeIfNeeded();
                }
            }
            finally
            {
                // This runs on cancel and on exceptions as well, so the key never stays checked
                // and its visual matches whatever was stored.
                button.IsChecked = false;
                RefreshKeyBindingVisual(vkCode);
            }
        }

        /// <summary>
        /// Bound to the key's "Clear binding" menu item.
        /// </summary>
        private void ClearKeyBinding(int vkCode)
        {
            // Write tombstone so inherited default underneath can't leak through.
            _bindingStore.ClearWithTombstone(_storeDeviceId, vkCode);
            RefreshKeyBindingVisual(vkCode);
            RestartRuntimeIfNeeded();
        }

        /// <summary>
        /// Unlike ClearKeyBinding, this uses Clear rather than a tombstone, and it also forgets the
        /// key as discovered. The button goes back to disabled until the key is pressed again on
        /// the device.
        /// </summary>
        private void RemoveKey(int vkCode)
        {
            _bindingStore.Clear(_storeDeviceId, vkCode);
            _discoveredKeysStore.RemoveKey(_deviceId, vkCode);
            _discoveredKeys.Remove(vkCode);
            if (_keyButtons.TryGetValue(vkCode, out var button))
            {
                button.IsEnabled = false;
                button.Style = (Style)FindResource("KeyButtonUndiscovered");
                button.BorderThickness = new Thickness(1);
                button.BorderBrush = ThemePalette.Line(45, 45, 45);
            }
            RestartRuntimeIfNeeded();
        }

        private void ClearAllSelections()
        {
            foreach (var button in _keyButtons.Values)
                button.IsChecked = false;
        }

        /// <summary>
        /// Opens only the first keyboard reported by KeyboardProvider. Any exception is logged and
        /// shown in the status text, leaving _keyboardDevice as it was.
        /// </summary>
        private void StartKeyboard()
        {
            try
            {
                var provider = new KeyboardProvider();
                var descriptor = provider.Enumerate().FirstOrDefault();
                if (descriptor == null)
                {
                    StatusText.Text = "Keyboard not found.";
                    return;
                }

                _keyboardDevice = provider.OpenInput(descriptor);
                if (_keyboardDevice == null)
                {
                    StatusText.Text = "Failed to open keyboard.";
                    return;
                }

                _keyboardDevice.Input += OnKeyboardInput;
                _keyboardDevice.Start();

                StatusText.Text = "Press any key to discover and bind it";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Failed to start keyboard.";
                App.Logger?.LogError(MODULE_ID, "KCV-ERROR", "Failed to start keyboard", ex, null);
            }
        }

        /// <summary>
        /// Safe to call twice, for example from BtnBack_Click and then Unloaded, because
        /// _keyboardDevice is null after the first successful stop.
        /// </summary>
        private void StopKeyboard()
        {
            if (_keyboardDevice != null)
            {
                try
                {
                    _keyboardDevice.Input -= OnKeyboardInput;
                    _keyboardDevice.Stop();
                    _keyboardDevice.Dispose();
                    _keyboardDevice = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Accepts only button events named "Key_&lt;code&gt;". For example, "Key_65" parses to 65,
        /// which is the button labelled A. A value above 0.5 counts as pressed.
        /// </summary>
        private void OnKeyboardInput(object? sender, DeviceInputEvent evt)
        {
            if (evt.Kind != "Button") return;
            if (!evt.Control.StartsWith("Key_")) return;
            if (!int.TryParse(evt.Control.Substring(4), out var keyCode)) return;

            bool isDown = evt.Value > 0.5;

            // The UI update is queued on the dispatcher, because buttons and the stores it touches
            // belong to the UI thread whichever thread raised the event.
            Dispatcher.BeginInvoke(() =>
            {
                if (_keyButtons.TryGetValue(keyCode, out var button))
                {
                    button.IsChecked = isDown;
                    // Discovery only happens on key-down, and only once per code. The code is
                    // saved to the store right away, so it survives reloads.
                    if (!_discoveredKeys.Contains(keyCode) && isDown)
                    {
                        _discoveredKeys.Add(keyCode);
                        _discoveredKeysStore.AddKey(_deviceId, keyCode);
                        EnableKey(keyCode);
                        StatusText.Text = $"Discovered: {button.Content}";
                    }
                }
            });
        }

        /// <summary>
        /// The new value takes effect at once in KeyboardRuntime. The settings are then loaded,
        /// modified and saved, so other UI settings are kept. A failed save is ignored.
        /// </summary>
        private void ChkOnlyWhenSimInFront_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingSimOnly) return;
            var val = ChkOnlyWhenSimInFront.IsChecked == true;
            KeyboardRuntime.OnlyWhenSimInFront = val;
            // Persist
            try
            {
                var store = new SettingsStore();
                var ui = store.LoadUiSettings();
                ui.KeyboardOnlyWhenSimInFront = val;
                store.SaveUiSettings(ui);
            }
            catch { }
        }

        /// <summary>
        /// Does nothing while the global runtime is stopped. Otherwise it stops both runtimes and
        /// restarts them on this view's profile, so the running runtimes pick up the store changes.
        /// </summary>
        private void RestartRuntimeIfNeeded()
        {
            if (GlobalInputRuntime.Instance.IsRunning)
            {
                GlobalInputRuntime.Instance.Stop();
                KeyboardRuntime.Instance.Stop();
                System.Threading.Thread.Sleep(100);
                GlobalInputRuntime.Instance.SetActiveProfile(_profileId);
                GlobalInputRuntime.Instance.Start();
                KeyboardRuntime.Instance.StartForProfile(_profileId);
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // The device is released before navigating away, rather than waiting for Unloaded.
            StopKeyboard();
            (Window.GetWindow(this) as MainWindow)?.NavigateBack();
        }

        private void BtnCopyFromProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new ProfileCopyDialog(_profileId, _deviceId, _deviceName)
                {
                    Owner = Window.GetWindow(this)
                };
                if (dlg.ShowDialog() != true) return;

                // Unlike SetContext, the whole source chain is kept, including its first entry, so
                // the copy uses the source profile's effective bindings. Existing bindings in this
                // scope are overwritten.
                var sourceChain = ProfileInheritanceService.Instance.GetInheritanceChain(dlg.SelectedProfileId);
                var sourceScopedIds = sourceChain.Select(pid => ScopedIds.ForDevice(pid, _deviceId)).ToArray();
                _exportService.CopyDirectInputDeviceFromProfileEffective(sourceScopedIds, _storeDeviceId, overwriteExisting: true);
                // Only discovered keys are refreshed, because buttons for other keys stay
                // disabled.
                foreach (var vk in _discoveredKeys) RefreshKeyBindingVisual(vk);
                CustomMessageBox.Show(Window.GetWindow(this), "Keyboard configuration copied successfully!", "Copy Successful", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Failed to copy configuration:\n\n" + ex.Message, "Copy Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reports the discovered-key count to the export dialog, with zero as its third
                // argument.
                new DeviceExportDialog(_deviceName, _discoveredKeys.Count, 0) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(Window.GetWindow(this), "Export failed:\n\n" + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnClearAllBindings_Click(object sender, RoutedEventArgs e)
        {
            var result = CustomMessageBox.Show(Window.GetWindow(this), "Clear all keyboard bindings for this profile?", "Confirm Clear", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;
            // Uses Clear without tombstones, so after the refresh a key shows any binding
            // inherited from a parent profile.
            foreach (var vkCode in _discoveredKeys)
            {
                _bindingStore.Clear(_storeDeviceId, vkCode);
                RefreshKeyBindingVisual(vkCode);
            }
            RestartRuntimeIfNeeded();
        }

        /// <summary>
        /// An action counts as empty only when it is null, or when its kind is None and it has no
        /// conditional actions. A None action with conditional actions still counts as bound.
        /// </summary>
        internal static bool IsActionEmpty(ButtonBindingStore.ActionSpec? a) =>
            a == null || (a.Kind == ButtonBindingStore.ActionKind.None && (a.ConditionalActions == null || a.ConditionalActions.Count == 0));

        /// <summary>
        /// A sequence counts as non-empty as soon as one step has a non-empty action. Null steps
        /// and steps with null actions are skipped.
        /// </summary>
        internal static bool IsSequenceEmpty(List<ButtonBindingStore.SequenceStep>? seq)
        {
            if (seq == null || seq.Count == 0) return true;
            foreach (var st in seq)
            {
                if (st?.Action != null && !IsActionEmpty(st.Action)) return false;
            }
            return true;
        }

        internal static bool IsStepListEmpty(List<ButtonBindingStore.ActionSpec>? steps)
        {
            if (steps == null || steps.Count == 0) return true;
            foreach (var st in steps)
            {
                if (!IsActionEmpty(st)) return false;
            }
            return true;
        }

        /// <summary>
        /// A binding is empty only if every single action, sequence, step list and toggle on/off
        /// sequence is empty, across Short, Long, Release, Hold, DoubleTap and the top-level
        /// Sequence and Step. This is the test that decides between tombstoning and saving, and
        /// between bound and unbound visuals.
        /// </summary>
        private bool IsBindingEmpty(ButtonBindingStore.ButtonBinding binding)
        {
            return IsActionEmpty(binding.Short) && IsActionEmpty(binding.Long) && IsActionEmpty(binding.Release) &&
                   IsSequenceEmpty(binding.ShortSequence) && IsSequenceEmpty(binding.LongSequence) && IsSequenceEmpty(binding.ReleaseSequence) &&
                   IsStepListEmpty(binding.ShortStep) && IsStepListEmpty(binding.LongStep) && IsStepListEmpty(binding.ReleaseStep) &&
                   IsSequenceEmpty(binding.ShortToggleOnSeq) && IsSequenceEmpty(binding.ShortToggleOffSeq) &&
                   IsSequenceEmpty(binding.LongToggleOnSeq) && IsSequenceEmpty(binding.LongToggleOffSeq) &&
                   IsSequenceEmpty(binding.ReleaseToggleOnSeq) && IsSequenceEmpty(binding.ReleaseToggleOffSeq) &&
                   IsActionEmpty(binding.Hold) && IsActionEmpty(binding.DoubleTap) &&
                   IsSequenceEmpty(binding.HoldSequence) && IsSequenceEmpty(binding.DoubleTapSequence) &&
                   IsStepListEmpty(binding.HoldStep) && IsStepListEmpty(binding.DoubleTapStep) &&
                   IsSequenceEmpty(binding.HoldToggleOnSeq) && IsSequenceEmpty(binding.HoldToggleOffSeq) &&
                   IsSequenceEmpty(binding.DoubleTapToggleOnSeq) && IsSequenceEmpty(binding.DoubleTapToggleOffSeq) &&
                   IsSequenceEmpty(binding.Sequence) && IsStepListEmpty(binding.Step);
        }
    }
}
