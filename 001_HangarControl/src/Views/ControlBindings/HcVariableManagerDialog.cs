/*
 * Builds a code-only modal window listing HC variables from HcVariableStore, sorted by name. Each
 * row's text is produced by HcVarRow.ToString from HcVariableRuntime, so the 200 ms timer only
 * re-renders the list to show current values. Add, Edit and Delete each write the store, then call
 * HcVariableRuntime.ReloadDefinitions, then rebuild the rows, keeping runtime and list in step
 * with the saved data. Bind Toggle writes a short-press SimConnect action into the active
 * profile's ButtonBindingStore entry for a picked DirectInput button. Closing through the Close
 * button exposes the selected row's name.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using HangarControl.Helpers;
using HangarControl.Models;
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.Hardware;
using HangarControl.Views.AppHangar;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// Modal list editor for named HC variables. Add / Edit / Delete each opens its own small modal;
/// this dialog stays open behind them. The list shows live values via a refresh timer so users can
/// verify their values update as expected. Persists via HcVariableStore and reloads the runtime
/// definitions after each change.
/// </summary>
public class HcVariableManagerDialog : Window
{
    /// <summary>
    /// Set only by the Close button handler; it stays null if no row is selected or the window is
    /// closed another way.
    /// </summary>
    public string? SelectedVariableName { get; private set; }

    private readonly HcVariableStore _store = new();
    private readonly ObservableCollection<HcVarRow> _rows = new();
    private ListBox? _listBox;
    private DispatcherTimer? _liveTimer;

    public HcVariableManagerDialog()
    {
        Title = "HC Variable Manager";
        Width = 530;
        Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = ThemePalette.Bg(18, 20, 23);                              // theme: chrome bg
        Foreground = ThemePalette.Fg(220);                                     // theme: chrome fg

        // Background and Foreground above are local values, so in WPF they take precedence over
        // any setters for them in this style.
        if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style chromeStyle)
            Style = chromeStyle;

        var root = new DockPanel { Margin = new Thickness(16) };

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        DockPanel.SetDock(btnPanel, Dock.Bottom);

        var btnAdd = MakeButton("Add");
        var btnEdit = MakeButton("Edit");
        var btnDel = MakeButton("Delete");
        var btnRefresh = MakeButton("Refresh");
        var btnBindToggle = MakeButton("Bind Toggle");
        var btnOsd = MakeButton("Show OSD");
        var btnClose = MakeButton("Close");

        btnPanel.Children.Add(btnAdd);
        btnPanel.Children.Add(btnEdit);
        btnPanel.Children.Add(btnDel);
        btnPanel.Children.Add(btnRefresh);
        btnPanel.Children.Add(btnBindToggle);
        btnPanel.Children.Add(btnOsd);
        btnPanel.Children.Add(btnClose);

        _listBox = new ListBox
        {
            Background = ThemePalette.Bg(28, 30, 34),                          // theme: panel bg behind rows
            Foreground = ThemePalette.Fg(220),                                 // theme: row primary text
            BorderBrush = ThemePalette.Line(64, 64, 64),                       // theme: listbox border
            Margin = new Thickness(0, 8, 0, 0),
            ItemsSource = _rows,
        };

        var hint = new TextBlock
        {
            Text = "HC Variables (named numeric values, accessible in bindings and conditions)",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemePalette.Fg(136, 136, 136),                       // theme: muted hint text
            Margin = new Thickness(0, 0, 0, 4),
        };
        DockPanel.SetDock(hint, Dock.Top);

        // DockPanel fills its last child with the remaining space, so the list is added after the
        // bottom button row and the top hint.
        root.Children.Add(btnPanel);
        root.Children.Add(hint);
        root.Children.Add(_listBox);
        Content = root;

        btnAdd.Click += BtnAdd_Click;
        btnEdit.Click += BtnEdit_Click;
        btnDel.Click += BtnDelete_Click;
        btnRefresh.Click += (_, _) => Reload();
        btnBindToggle.Click += BtnBindToggle_Click;
        btnOsd.Click += (_, _) => HcVariableOsdWindow.Toggle();
        btnClose.Click += (_, _) =>
        {
            // Remember which variable was selected so the caller (e.g. a binding dialog) can
            // auto-fill the selection after Close, instead of showing "Select variable...".
            if (_listBox?.SelectedItem is HcVarRow row)
                SelectedVariableName = row.Name;
            Close();
        };

        // Rows are loaded before the timer starts, so the first refresh already has data.
        Reload();

        _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _liveTimer.Tick += (_, _) =>
        {
            if (_listBox == null) return;
            // Items.Refresh re-renders every row so ToString runs again with fresh runtime values;
            // the selected index is saved and restored around it so the selection survives each
            // refresh.
            var selectedIndex = _listBox.SelectedIndex;
            _listBox.Items.Refresh();
            _listBox.SelectedIndex = selectedIndex;
        };
        _liveTimer.Start();
        // Stops the refresh once the window is closed.
        Closed += (_, _) => _liveTimer?.Stop();
    }

    /// <summary>
    /// Shared factory so every button in the row gets the same padding, spacing and theme colours.
    /// </summary>
    private static Button MakeButton(string text) => new()
    {
        Content = text,
        Padding = new Thickness(12, 5, 12, 5),
        Margin = new Thickness(0, 0, 8, 0),
        Background = ThemePalette.Bg(40, 42, 48),                              // theme: button fill
        Foreground = ThemePalette.Fg(220),                                     // theme: button text
        BorderBrush = ThemePalette.Line(64, 64, 64),                           // theme: button border
        BorderThickness = new Thickness(1),
    };

    private void Reload()
    {
        _rows.Clear();
        // Rows are a snapshot of the stored definitions; only the displayed current value changes
        // between reloads.
        foreach (var v in _store.LoadAll().OrderBy(v => v.Name))
            _rows.Add(new HcVarRow
            {
                Name = v.Name,
                DefaultValue = v.DefaultValue,
                EnumCount = v.EnumEntries?.Count ?? 0,
                SourceExpression = v.SourceExpression,
            });
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new HcVariableEditDialog(null) { Owner = this };
        // Cancel, or a dialog that produced no definition, leaves the store untouched.
        if (dlg.ShowDialog() != true || dlg.ResultDefinition == null) return;

        var newName = dlg.ResultDefinition.Name;
        // The duplicate check is case-insensitive against the rows from the last Reload, so adding
        // "flaps" is refused when "Flaps" exists.
        if (_rows.Any(r => r.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this,
                $"Variable '{newName}' already exists.",
                "Duplicate", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _store.Save(dlg.ResultDefinition);
        HcVariableRuntime.Instance.ReloadDefinitions();
        Reload();
    }

    private void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_listBox?.SelectedItem is not HcVarRow row) return;

        // Rows carry only display fields, so the full definition is re-read from the store; if it
        // is gone, Edit does nothing.
        var def = _store.LoadAll().FirstOrDefault(v => v.Name.Equals(row.Name, StringComparison.OrdinalIgnoreCase));
        if (def == null) return;

        var dlg = new HcVariableEditDialog(def) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.ResultDefinition == null) return;

        // Unlike Add, Edit saves without the duplicate-name check.
        _store.Save(dlg.ResultDefinition);
        HcVariableRuntime.Instance.ReloadDefinitions();
        Reload();
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_listBox?.SelectedItem is not HcVarRow row) return;

        var confirm = MessageBox.Show(this,
            $"Delete variable '{row.Name}'? This cannot be undone.",
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        // Deletion is keyed by the row's name; the runtime reload afterwards drops the variable
        // from live evaluation.
        _store.Delete(row.Name);
        HcVariableRuntime.Instance.ReloadDefinitions();
        Reload();
    }

    private void BtnBindToggle_Click(object sender, RoutedEventArgs e)
    {
        // Let the user pick a physical button, then bind it to the "Toggle HC Variables OSD"
        // SimConnect action so the bound device toggles the overlay through the normal input pipeline.
        var picker = new ButtonPickerDialog(Guid.Empty) { Owner = this };
        if (picker.ShowDialog() != true) return;

        // A picker that returns true without a device or with a negative button index is treated
        // as no choice.
        if (!picker.SelectedDeviceId.HasValue || picker.SelectedButtonIndex < 0)
            return;

        // Only DirectInput buttons are bound here; for any other device the handler explains where
        // to bind the same action and stops.
        if (!picker.SelectedIsDirectInput)
        {
            // HID encoders/knobs are configured in their own device panel, not the
            // button-binding dialog. Guide the user there rather than bailing silently.
            MessageBox.Show(this,
                $"'{picker.SelectedDeviceName}' is configured in its own panel, not here.\n\n" +
                "Open that device's configuration, pick any button or encoder, and bind it to " +
                "the SimConnect action \"On-Screen Display: Toggle HC Variables & Flags\" (search \"OSD\"). " +
                "That toggles the overlay on and off from the device.",
                "Use The Device's Own Config",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var deviceId = picker.SelectedDeviceId.Value;
            // A missing active profile and a profile whose Id is Guid.Empty both take the error
            // path below.
            var activeProfileId = new ProfileStore().GetActiveProfile()?.Id ?? Guid.Empty;
            if (activeProfileId == Guid.Empty)
            {
                MessageBox.Show(this, "No active profile. Activate a profile first, then bind the OSD toggle.",
                    "No Active Profile", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var scopedId = ScopedIds.ForDevice(activeProfileId, deviceId);
            var store = new ButtonBindingStore();
            var existing = store.Load(scopedId, picker.SelectedButtonIndex);

            // Reusing an existing binding keeps its long, release and other actions; only Short is
            // replaced.
            var binding = existing ?? new ButtonBindingStore.ButtonBinding
            {
                ButtonIndex = picker.SelectedButtonIndex
            };
            // Map a single short press onto the action so the user gets one quick toggle. They can
            // refine further (long/release/etc.) in the per-device binding dialog later.
            binding.ButtonIndex = picker.SelectedButtonIndex;
            binding.Short = new ButtonBindingStore.ActionSpec
            {
                Kind = ButtonBindingStore.ActionKind.SimConnect,
                SimEvent = "HC:TOGGLE_VAR_OSD",
                DisplayName = "Toggle HC Variables & Flags OSD",
            };

            store.Save(scopedId, binding);
            MessageBox.Show(this,
                $"'{picker.SelectedDeviceName}' button {picker.SelectedButtonIndex + 1} now toggles the HC Variable OSD.",
                "Toggle Bound", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not save the toggle binding:\n{ex.Message}",
                "Bind Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Display-only row. With no item template, the ListBox shows each row's ToString, which reads
    /// the live value on every refresh.
    /// </summary>
    private class HcVarRow
    {
        public string Name { get; set; } = "";
        public double DefaultValue { get; set; }
        public int EnumCount { get; set; }
        public string? SourceExpression { get; set; }
        public override string ToString()
        {
            var current = HcVariableRuntime.Instance.Get(Name);
            var display = HcVariableRuntime.Instance.FormatValue(Name, current);
            var enumSuffix = EnumCount > 0 ? $"  [{EnumCount} named values]" : "";
            var srcSuffix = string.IsNullOrWhiteSpace(SourceExpression) ? "" : $"  [follows {SourceExpression}]";
            // For example, a row named gear with default 0, three enum entries and FormatValue
            // returning 1 renders as "gear  = 1  (default: 0)  [3 named values]".
            return $"{Name}  = {display}  (default: {DefaultValue}){enumSuffix}{srcSuffix}";
        }
    }
}
