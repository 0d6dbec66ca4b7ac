/*
 * Binds a window toggle to one physical button on a DirectInput device. The constructor fills the
 * device combo from DirectInputEnumerator. Each device selection disposes the old reader and
 * timer, opens the new device, and builds one ToggleButton per device button. A 16 ms timer then
 * mirrors the polled button states onto those buttons. Clicking a button checks whether the active
 * profile already binds that device button and passes the result to TriggerSelectionDialog. The
 * dialog then closes with Result holding a new binding, or null for Clear. StopReader releases the
 * reader and timer on every device change and on closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;
using HangarControl.Models.AppHangar;
using HangarControl.Services.Hardware;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Views.AppHangar;

public partial class WindowToggleBindingDialog : Window
{
    /// <summary>
    /// Combo box entry that pairs a device instance GUID with its display name; the constructor
    /// matches an existing binding against Id.
    /// </summary>
    public class DeviceItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
    }

    private DirectInputReader? _reader;
    private DispatcherTimer? _pollTimer;
    private readonly List<DeviceItem> _devices = new();
    /// <summary>
    /// When this is null, CheckControlBindingsConflict always reports no conflict.
    /// </summary>
    private readonly Guid? _activeProfileId;
    private readonly ButtonBindingStore _bindingStore;
    /// <summary>
    /// _buttonStates and _buttonControls are parallel arrays indexed by zero-based device button
    /// number; CreateButtonGrid sizes both from the reader's ButtonCount.
    /// </summary>
    private bool[] _buttonStates = Array.Empty<bool>();
    private ToggleButton[] _buttonControls = Array.Empty<ToggleButton>();

    public LaunchableApp.WindowToggleBinding? Result { get; private set; }

    public WindowToggleBindingDialog(LaunchableApp.WindowToggleBinding? existingBinding = null, Guid? activeProfileId = null)
    {
        InitializeComponent();
        _activeProfileId = activeProfileId;
        _bindingStore = new ButtonBindingStore();
        LoadDevices();

        if (existingBinding != null)
        {
            // Only the device of an existing binding is restored; if that device is no longer
            // enumerated, the first device selected by LoadDevices stays selected.
            var device = _devices.FirstOrDefault(d => d.Id == existingBinding.DeviceId);
            if (device != null)
            {
                CmbDevice.SelectedItem = device;
            }
        }
    }

    private void LoadDevices()
    {
        using var enumerator = new DirectInputEnumerator();
        var devices = enumerator.Enumerate();

        foreach (var device in devices)
        {
            _devices.Add(new DeviceItem
            {
                Id = device.InstanceGuid,
                Name = device.DisplayName
            });
        }

        CmbDevice.ItemsSource = _devices;
        if (_devices.Any())
        {
            CmbDevice.SelectedIndex = 0;
        }
    }

    private void CmbDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The previous reader and timer are always torn down first, so at most one device is
        // polled at a time.
        StopReader();

        if (CmbDevice.SelectedItem is DeviceItem deviceItem)
        {
            StartReader(deviceItem.Id);
        }
    }

    private void StartReader(Guid deviceId)
    {
        _reader = new DirectInputReader(deviceId);

        var helper = new WindowInteropHelper(this);
        var hwnd = helper.Handle;

        // On failure the reader is disposed and nulled, so PollTimer_Tick and StopReader skip it,
        // and no new timer or button grid is created.
        if (!_reader.TryOpen(hwnd, out var error))
        {
            _reader.Dispose();
            _reader = null;
            TxtInstructions.Text = $"⚠ Failed to open device: {error}";
            return;
        }

        CreateButtonGrid(_reader.ButtonCount);

        // 16 ms gives roughly 60 polls per second, enough for the highlight to follow a press
        // without visible lag.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _pollTimer.Tick += PollTimer_Tick;
        _pollTimer.Start();

        TxtInstructions.Text = "💡 Press a physical button on your device to see it light up, then click it";
    }

    private void CreateButtonGrid(int buttonCount)
    {
        ButtonsPanel.Children.Clear();
        _buttonStates = new bool[buttonCount];
        _buttonControls = new ToggleButton[buttonCount];

        for (int i = 0; i < buttonCount; i++)
        {
            // A for-loop variable is shared across iterations, so without this copy every click
            // handler would see the final value of i.
            int buttonIndex = i;
            var button = new ToggleButton
            {
                Content = $"B{i + 1}",
                Style = (Style)FindResource("LiveButtonStyle"),
                Focusable = false
            };
            button.Click += (_, _) => ButtonClicked(buttonIndex);
            ButtonsPanel.Children.Add(button);
            _buttonControls[i] = button;
        }
    }

    private void PollTimer_Tick(object? sender, EventArgs e)
    {
        if (_reader == null) return;

        var snapshot = _reader.Poll();
        if (snapshot?.Buttons == null) return;

        // Math.Min keeps indexing in range when the snapshot reports a different button count from
        // the grid, for example 40 buttons polled against a 32-button grid.
        for (int i = 0; i < Math.Min(snapshot.Buttons.Length, _buttonStates.Length); i++)
        {
            bool currentlyPressed = snapshot.Buttons[i];
            // IsChecked is written only when a physical state changes, so a toggle the user
            // clicked is not overwritten on every tick.
            if (_buttonStates[i] != currentlyPressed)
            {
                _buttonStates[i] = currentlyPressed;
                if (i < _buttonControls.Length && _buttonControls[i] != null)
                {
                    _buttonControls[i].IsChecked = currentlyPressed;
                }
            }
        }
    }

    private void ButtonClicked(int buttonIndex)
    {
        if (CmbDevice.SelectedItem is not DeviceItem deviceItem) return;

        // This is non-null when the active profile already has a non-empty action on this button;
        // the trigger dialog receives it as a warning.
        var conflictingProfile = CheckControlBindingsConflict(deviceItem.Id, buttonIndex);

        var triggerDialog = new TriggerSelectionDialog(conflictingProfile)
        {
            Owner = this
        };

        // If the trigger dialog is cancelled, this dialog stays open so another button can be
        // picked.
        if (triggerDialog.ShowDialog() == true)
        {
            // Clear in the trigger dialog also returns true; it closes as this dialog's Clear does.
            Result = triggerDialog.Tag as string == "CLEAR" ? null : new LaunchableApp.WindowToggleBinding
            {
                DeviceId = deviceItem.Id,
                ButtonIndex = buttonIndex,
                Trigger = triggerDialog.SelectedTrigger
            };
            DialogResult = true;
            Close();
        }
    }

    private string? CheckControlBindingsConflict(Guid deviceId, int buttonIndex)
    {
        if (_activeProfileId == null) return null;

        // Bindings are stored per profile and device, so the lookup key combines both ids.
        var scopedId = ScopedIds.ForDevice(_activeProfileId.Value, deviceId);
        var binding = _bindingStore.Load(scopedId, buttonIndex);
        if (binding == null) return null;

        // Hold is read by reflection: if the binding type has no Hold property, or its value is
        // not an ActionSpec, hold is null and counts as empty.
        var hold = binding.GetType().GetProperty("Hold")?.GetValue(binding) as ButtonBindingStore.ActionSpec;

        bool hasConflict = (binding.Short != null && !IsEmptyAction(binding.Short)) ||
                          (binding.Long != null && !IsEmptyAction(binding.Long)) ||
                          (binding.Release != null && !IsEmptyAction(binding.Release)) ||
                          (hold != null && !IsEmptyAction(hold));

        // The conflict text is the first eight characters of the profile GUID's string form
        // followed by "...".
        return hasConflict ? _activeProfileId.Value.ToString().Substring(0, 8) + "..." : null;
    }

    /// <summary>
    /// A Keyboard action needs a non-blank chord and a SimConnect action a non-blank event; any
    /// other kind counts as empty.
    /// </summary>
    private static bool IsEmptyAction(ButtonBindingStore.ActionSpec? action)
    {
        if (action == null) return true;

        return action.Kind switch
        {
            ButtonBindingStore.ActionKind.Keyboard => string.IsNullOrWhiteSpace(action.KeyboardChord),
            ButtonBindingStore.ActionKind.SimConnect => string.IsNullOrWhiteSpace(action.SimEvent),
            _ => true
        };
    }

    /// <summary>
    /// Clear returns true with a null Result, so the caller can tell "remove the binding" apart
    /// from Cancel, which returns false.
    /// </summary>
    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        Result = null;
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Null-conditional calls make this a no-op when nothing is running, so it can run on every
    /// selection change and again on closing.
    /// </summary>
    private void StopReader()
    {
        _pollTimer?.Stop();
        _pollTimer = null;
        _reader?.Dispose();
        _reader = null;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Stopping the timer before the window closes keeps Tick from polling a disposed reader.
        StopReader();
        base.OnClosing(e);
    }
}
