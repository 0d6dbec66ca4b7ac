/*
 * A WPF window lets the user pick a MIDI input and listen to it. Each incoming message is shown as
 * readable text and as a token string, and the token can be bound to a SimConnect event name plus
 * an optional integer parameter for one profile. The profile's state is loaded once in the
 * constructor, changed in place by the checkbox and binding handlers, and saved through the store
 * after each change. At most one input is open at a time, in _current. StopCurrent closes it on
 * Refresh, on Stop, before another device opens, and when the window closes, and UpdateButtons
 * reads _current to set the Start/Stop buttons.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HangarControl.Devices.Midi;
using HangarControl.Devices.Abstractions;
using HangarControl.Services.Midi;

namespace HangarControl.Views.Midi
{
    public partial class MidiLearnWindow : Window
    {
        private readonly MidiProvider _provider = MidiProvider.Instance;
        /// <summary>
        /// The open, subscribed device, or null when nothing is listening; UpdateButtons treats
        /// non-null as running.
        /// </summary>
        private IInputDevice? _current;

        // --- bindings store (per-profile) ---
        private readonly MidiBindingsStore _store = new MidiBindingsStore();
        /// <summary>
        /// Mutated in place by the handlers below and always saved whole through _store.
        /// </summary>
        private MidiBindingsStore.State _state;
        /// <summary>
        /// Guid.Empty means no profile: the enable checkbox is disabled and binding is refused.
        /// </summary>
        private readonly Guid _profileId;

        public MidiLearnWindow(Guid profileId)
        {
            _profileId = profileId;
            // Must be loaded before LoadInputs and UpdateEnableCheckbox, which read EnabledInputs.
            _state = _store.Load(profileId);

            InitializeComponent();

            // Order matters: LoadInputs sets the selection, which the two calls after it read.
            LoadInputs();
            UpdateEnableCheckbox();
            UpdateButtons();         // reflect Start/Stop initial state
        }

        // ----- Title bar plumbing -----
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click on the title bar toggles between maximized and normal instead of
            // dragging.
            if (e.ClickCount == 2)
            {
                if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
                else SystemCommands.MaximizeWindow(this);
                return;
            }

            // Normal drag move
            try { DragMove(); } catch { /* ignore if maximized */ }
        }

        private void BtnMin_Click(object sender, RoutedEventArgs e) =>
            SystemCommands.MinimizeWindow(this);

        private void BtnMaxRestore_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
                SystemCommands.RestoreWindow(this);
            else
                SystemCommands.MaximizeWindow(this);

            UpdateMaxGlyph();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) =>
            SystemCommands.CloseWindow(this);

        private void UpdateMaxGlyph()
        {
            // Guarded because a state change can arrive before the named element exists.
            if (MaxGlyph != null)
                MaxGlyph.Text = (WindowState == WindowState.Maximized) ? "❐" : "▢";
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            UpdateMaxGlyph();
        }

        /// <summary>
        /// Without a profile the window still monitors and shows tokens, but enabling and binding
        /// are off.
        /// </summary>
        public MidiLearnWindow() : this(Guid.Empty) { }

        // ---- Device list ----
        private void LoadInputs()
        {
            InputDevices.Items.Clear();
            var list = _provider.Enumerate()
                .Where(d => d.Capabilities.HasFlag(DeviceCapabilities.Input))
                .ToList();

            // A disabled placeholder item fails the DeviceDescriptor test, so Start stays disabled
            // until a refresh finds a device.
            if (list.Count == 0)
            {
                var noDevice = new ComboBoxItem
                {
                    Content = "No MIDI inputs found — plug device and click Refresh",
                    IsEnabled = false
                };
                InputDevices.Items.Add(noDevice);
                InputDevices.SelectedIndex = 0;
                LastMsg.Text = "No MIDI inputs detected.";
                TokenBox.Text = "";
                EnableForProfile.IsEnabled = false;
            }
            else
            {
                foreach (var d in list) InputDevices.Items.Add(d);

                // Select the first enabled device for this profile if any
                var enabledId = _state.EnabledInputs.FirstOrDefault();
                // Only the first enabled id is tried, matched case-insensitively; if it is not
                // plugged in, the first device is selected instead.
                if (enabledId != null)
                {
                    var match = list.FirstOrDefault(i => string.Equals(i.Id, enabledId, StringComparison.OrdinalIgnoreCase));
                    if (match != null) InputDevices.SelectedItem = match;
                }
                if (InputDevices.SelectedItem == null)
                    InputDevices.SelectedIndex = 0;

                // The checkbox can only be used when there is a profile to save into.
                EnableForProfile.IsEnabled = _profileId != Guid.Empty;
                // Setting IsChecked raises the Checked/Unchecked handlers when the value changes;
                // because the value mirrors _state, Checked adds nothing, and Unchecked removes
                // nothing but still saves.
                UpdateEnableCheckbox();

                LastMsg.Text = "(waiting for input…)";
                TokenBox.Text = "";
            }
        }

        private void UpdateEnableCheckbox()
        {
            if (_profileId == Guid.Empty || InputDevices.SelectedItem is not DeviceDescriptor d)
            {
                EnableForProfile.IsChecked = false;
                return;
            }
            EnableForProfile.IsChecked = _state.EnabledInputs.Contains(d.Id, StringComparer.OrdinalIgnoreCase);
        }

        // ---- Start / Stop / Refresh Handlers ----
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The open device is closed first because it may be missing from the new list.
            StopCurrent();
            LoadInputs();
            UpdateButtons();
        }

        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // The "no inputs" placeholder is a ComboBoxItem, so it is rejected here.
            if (InputDevices.SelectedItem is not DeviceDescriptor d ||
                !d.Capabilities.HasFlag(DeviceCapabilities.Input))
            {
                MessageBox.Show(this, "Select a valid MIDI input device.", "Hangar Control",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // If the same device id is already open, nothing happens; a different device is closed
            // before the new one opens.
            if (_current != null && _current.Descriptor.Id == d.Id)
                return; // already running

            StopCurrent();
            _current = _provider.OpenInput(d);
            // OpenInput can return null, in which case nothing is subscribed or started.
            if (_current == null)
            {
                MessageBox.Show(this, "Unable to open the selected MIDI device.", "Hangar Control",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The handler is attached before Start so that the first messages are not lost.
            _current.Input += OnMidiInput;

            // The filter catches only an MmException whose message contains "AlreadyAllocated" and
            // retries once after 150 ms, blocking the UI thread; any other error goes to the
            // general catch.
            try { _current.Start(); }
            catch (NAudio.MmException ex) when (ex.Message.Contains("AlreadyAllocated"))
            {
                // Try one quick retry after a short delay
                Thread.Sleep(150);
                try { _current.Start(); }
                catch
                {
                    MessageBox.Show(this, "The MIDI device is still in use. Please wait a moment and try again.",
                        "Hangar Control", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Clearing _current lets UpdateButtons re-enable Start after a failed open.
                    _current?.Dispose();
                    _current = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Error starting MIDI device: {ex.Message}",
                    "Hangar Control", MessageBoxButton.OK, MessageBoxImage.Error);
                _current?.Dispose();
                _current = null;
            }

            UpdateButtons();
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            StopCurrent();
            UpdateButtons();
        }

        private void StopCurrent()
        {
            try
            {
                if (_current != null)
                {
                    // Unsubscribing first stops messages from reaching the UI while the device
                    // shuts down.
                    _current.Input -= OnMidiInput;
                    // The finally block clears and disposes the device even if Stop throws; that
                    // exception then reaches the outer catch and is shown in LastMsg.
                    try { _current.Stop(); }
                    finally
                    {
                        var device = _current;
                        _current = null;
                        device.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LastMsg.Text = $"Error stopping MIDI device: {ex.Message}";
            }
        }

        // build token from a midi DeviceInputEvent
        private static string MakeToken(DeviceInputEvent e)
        {
            // When Meta has no channel, ch stays empty, giving tokens such as "midi.cc?ch=&cc=74".
            string ch = "";
            if (e.Meta != null && e.Meta.TryGetValue("channel", out var v) && v != null)
                ch = v.ToString() ?? "";

            // The value is left out, so one control always gives the same token: CC 74 on channel
            // 1 yields "midi.cc?ch=1&cc=74" at any position. Pitch and program tokens carry only
            // the channel.
            switch (e.Kind)
            {
                case "midi.cc": return $"midi.cc?ch={ch}&cc={e.Control}";
                case "midi.note": return $"midi.note?ch={ch}&note={e.Control}";
                case "midi.pitch": return $"midi.pitch?ch={ch}";
                case "midi.program": return $"midi.program?ch={ch}";
                // Unknown kinds keep their kind and control number, without the channel.
                default: return $"midi.raw?kind={e.Kind}&ctl={e.Control}";
            }
        }

        // show readable text + token on the UI thread
        private void OnMidiInput(object? sender, DeviceInputEvent e)
        {
            string ch = "";
            if (e.Meta != null && e.Meta.TryGetValue("channel", out var v) && v != null)
                ch = v.ToString() ?? "";

            // Unlike the token, the readable text includes the value, for example "CC 74  value 64
            // (ch 1)".
            string readable = e.Kind switch
            {
                "midi.cc" => $"CC {e.Control}  value {e.Value}  (ch {ch})",
                "midi.note" => $"NOTE {e.Control}  vel {e.Value} (ch {ch})",
                "midi.pitch" => $"PITCH {e.Value} (ch {ch})",
                "midi.program" => $"PROGRAM {e.Value} (ch {ch})",
                _ => $"{e.Kind} {e.Control} {e.Value} (ch {ch})"
            };

            // Input may be raised off the UI thread; Invoke runs the update on the window's
            // dispatcher and blocks the caller until it finishes.
            Dispatcher.Invoke(() =>
            {
                LastMsg.Text = readable;
                TokenBox.Text = MakeToken(e);
            });
        }

        private void CopyToken_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are swallowed, and the copy is simply skipped.
            try { Clipboard.SetText(TokenBox.Text ?? ""); } catch { }
        }

        // ----- Enable for Profile checkbox -----
        private void EnableForProfile_Checked(object sender, RoutedEventArgs e)
        {
            if (_profileId == Guid.Empty || InputDevices.SelectedItem is not DeviceDescriptor d) return;
            // The check is case-insensitive, so the same id in another casing is not added twice.
            if (!_state.EnabledInputs.Contains(d.Id, StringComparer.OrdinalIgnoreCase))
            {
                _state.EnabledInputs.Add(d.Id);
                _store.Save(_profileId, _state);
            }
        }

        private void EnableForProfile_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_profileId == Guid.Empty || InputDevices.SelectedItem is not DeviceDescriptor d) return;
            // Removes every casing of the id, matching how it is compared when checking.
            _state.EnabledInputs.RemoveAll(id => string.Equals(id, d.Id, StringComparison.OrdinalIgnoreCase));
            _store.Save(_profileId, _state);
        }

        // ----- Bind to SimConnect Event -----
        /// <summary>
        /// Prompts for a SimConnect event (+ optional parameter) and stores the mapping
        /// Token (e.g., midi.cc?ch=1&cc=74) -> EventName (+ Param) in the current profile.
        /// </summary>
        private void BindToEvent_Click(object sender, RoutedEventArgs e)
        {
            if (_profileId == Guid.Empty)
            {
                MessageBox.Show(this,
                    "Open this window from a profile to bind events (right-click a profile → MIDI Learn / Bindings…).",
                    "Hangar Control", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The token is whatever TokenBox holds, trimmed; it is empty until a message has
            // arrived.
            string token = (TokenBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(token))
            {
                CustomMessageBox.Show(this, "Move a MIDI control first to capture a token.", "Hangar Control", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The prompts are owned by this window's owner when it has one, otherwise by this
            // window.
            var owner = this.Owner ?? this;

            // Ask for SimConnect event name
            var eventPrompt = new TextPromptDialog
            {
                Owner = owner,
                Prompt = "SimConnect event name (e.g., K:GEAR_TOGGLE or custom):",
                InputText = ""
            };
            // Cancelling either the dialog or a blank name leaves the bindings unchanged.
            if (eventPrompt.ShowDialog() != true) return;

            string eventName = (eventPrompt.InputText ?? "").Trim();
            if (string.IsNullOrWhiteSpace(eventName)) return;

            // Optional parameter
            var paramPrompt = new TextPromptDialog
            {
                Owner = owner,
                Prompt = "Optional event parameter (integer). Leave blank for none:",
                InputText = ""
            };
            int? param = null;
            // A cancelled, blank or non-integer parameter gives null and the binding is still
            // saved: "5" gives 5, "abc" gives null.
            if (paramPrompt.ShowDialog() == true && int.TryParse(paramPrompt.InputText ?? "", out int p))
                param = p;

            // Upsert binding and persist
            var existing = _state.Bindings.FirstOrDefault(b => string.Equals(b.Token, token, StringComparison.OrdinalIgnoreCase));
            // This keeps one binding per token, compared case-insensitively; a replaced binding
            // moves to the end of the list.
            if (existing != null) _state.Bindings.Remove(existing);

            _state.Bindings.Add(new MidiBindingsStore.MidiBinding(token, eventName, param));
            _store.Save(_profileId, _state);

            CustomMessageBox.Show(this, "Binding saved to this profile.", "Hangar Control",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---- UI Helper ----
        private void UpdateButtons()
        {
            bool running = _current != null;
            // Start needs a real device selected and nothing running; Stop is enabled only while
            // running.
            BtnStart.IsEnabled = !running && InputDevices.SelectedItem is DeviceDescriptor;
            BtnStop.IsEnabled = running;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The device is released on close so it is not left open.
            StopCurrent();
            base.OnClosed(e);
        }
    }
}
