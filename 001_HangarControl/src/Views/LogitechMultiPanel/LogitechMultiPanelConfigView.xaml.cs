/*
 * Edits one profile's Multi Panel settings held in a LogitechMultiPanelBindingsStore. The device
 * combo picks a panel, the mode combo picks which display and knob config is shown, and the
 * control combo picks which button or switch binding is shown. LoadSelection copies the stored
 * values for the current three selections into the text boxes. Each save or enable click writes
 * the boxes back to the store and then asks the running LogitechMultiPanelRuntime to reload, so a
 * change takes effect without a restart.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.LogitechMultiPanel;
using HangarControl.Services.Input;
using HangarControl.Services.LogitechMultiPanel;
using static HangarControl.Services.LogitechMultiPanel.LogitechMultiPanelBindingsStore;

namespace HangarControl.Views.LogitechMultiPanel
{
    /// <summary>
    /// Per profile: which Multi Panels run, per selector mode what the two rows show and what the
    /// knob sends, and per button or switch its event and LED source.
    /// </summary>
    public partial class LogitechMultiPanelConfigView : Window
    {
        /// <summary>
        /// The five selector modes, shown in the combo in this order; the selected string itself is
        /// the mode key passed to the store.
        /// </summary>
        private static readonly string[] Modes = { "ALT", "VS", "IAS", "HDG", "CRS" };
        /// <summary>
        /// Every button and switch position that can hold an event and an LED source; the selected
        /// name is passed to the store as the control key.
        /// </summary>
        private static readonly string[] Controls =
        {
            "Button_AP", "Button_HDG", "Button_NAV", "Button_IAS", "Button_ALT", "Button_VS", "Button_APR", "Button_REV",
            "Switch_AT_ARM_On", "Switch_AT_ARM_Off", "Switch_Flaps_UP", "Switch_Flaps_DOWN", "Switch_Trim_UP", "Switch_Trim_DOWN"
        };
        private readonly Guid _profileId;
        private readonly LogitechMultiPanelBindingsStore _store = new();
        /// <summary>
        /// True while the constructor fills and preselects the combos, so the selection events this
        /// raises don't reload against half-set combos; LoadSelection then runs once at the end.
        /// </summary>
        private bool _loading;

        public LogitechMultiPanelConfigView(Guid profileId)
        {
            _profileId = profileId;
            InitializeComponent();
            _loading = true;
            foreach (var m in Modes) CmbMode.Items.Add(m);
            foreach (var c in Controls) CmbControl.Items.Add(c);
            CmbMode.SelectedIndex = 0;
            CmbControl.SelectedIndex = 0;
            // Lists the connected panels; when the list is empty no device is selected, Device is
            // null and LoadSelection disables the enable checkbox.
            CmbDevice.ItemsSource = new LogitechMultiPanelProvider().Enumerate().ToList();
            CmbDevice.SelectedIndex = 0;
            _loading = false;
            LoadSelection();
        }

        private DeviceDescriptor? Device => CmbDevice.SelectedItem as DeviceDescriptor;

        private void Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_loading) LoadSelection();
        }

        private void LoadSelection()
        {
            // Without a selected panel there is nothing to read, so the checkbox is disabled and
            // the text boxes keep whatever they showed.
            if (Device is not { } dev)
            {
                ChkEnabled.IsEnabled = false;
                return;
            }
            ChkEnabled.IsChecked = _store.IsDeviceEnabled(_profileId, dev.Id);
            // The mode combo holds plain strings, so the cast yields the mode key directly.
            var cfg = _store.GetModeConfig(_profileId, dev.Id, (string)CmbMode.SelectedItem);
            TxtTop.Text = FormatSource(cfg.TopRowDisplay);
            TxtBottom.Text = FormatSource(cfg.BottomRowDisplay);
            TxtCW.Text = cfg.EncoderCW ?? "";
            TxtCCW.Text = cfg.EncoderCCW ?? "";
            // b is null when the control has no binding, and both the event box and the LED box
            // are then cleared.
            var b = _store.GetButtonBinding(_profileId, dev.Id, (string)CmbControl.SelectedItem);
            TxtEvent.Text = b?.EventName ?? "";
            TxtLed.Text = FormatSource(b?.LedSource);
        }

        /// <summary>"name|units|multiplier"; a multiplier of 1 is left out.</summary>
        private static string FormatSource(DisplaySource? s) => s == null ? ""
            : string.Join("|", s.SourceName, s.Units ?? "", s.Multiplier == 1.0 ? "" : s.Multiplier.ToString(CultureInfo.InvariantCulture)).TrimEnd('|');

        /// <summary>
        /// Reverses FormatSource: "NAME| Feet |0.5" trims to NAME, Feet and 0.5 and gives a SimVar
        /// source NAME in Feet with multiplier 0.5; "NAME" alone gives no units and multiplier 1.0,
        /// and a third part that doesn't parse with the invariant culture also falls back to 1.0.
        /// </summary>
        private static DisplaySource? ParseSource(string text)
        {
            var parts = text.Split('|').Select(p => p.Trim()).ToArray();
            // An empty or whitespace box splits to one empty part, which means no source.
            if (parts[0].Length == 0) return null;
            double mult = parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : 1.0;
            return new DisplaySource("SimVar", parts[0], parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null, mult);
        }

        /// <summary>
        /// Empty or whitespace boxes become null, so a cleared box stores no event name rather than
        /// an empty one.
        /// </summary>
        private static string? Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        /// <summary>
        /// Enabling or disabling is stored and applied at once, independent of the save buttons.
        /// </summary>
        private void ChkEnabled_Click(object sender, RoutedEventArgs e)
        {
            if (Device is not { } dev) return;
            if (ChkEnabled.IsChecked == true) _store.EnableDevice(_profileId, dev.Id);
            else _store.DisableDevice(_profileId, dev.Id);
            LogitechMultiPanelRuntime.Instance.ReloadConfigurations();
        }

        private void BtnSaveMode_Click(object sender, RoutedEventArgs e)
        {
            if (Device is not { } dev) return;
            // All four fields of the selected mode are written together, so a cleared box stores
            // null for that field, and a config with every field empty is still stored.
            _store.SetModeConfig(_profileId, dev.Id, (string)CmbMode.SelectedItem, new ModeConfiguration
            {
                TopRowDisplay = ParseSource(TxtTop.Text),
                BottomRowDisplay = ParseSource(TxtBottom.Text),
                EncoderCW = Blank(TxtCW.Text),
                EncoderCCW = Blank(TxtCCW.Text),
            });
            LogitechMultiPanelRuntime.Instance.ReloadConfigurations();
        }

        private void BtnSaveControl_Click(object sender, RoutedEventArgs e)
        {
            if (Device is not { } dev) return;
            var control = (string)CmbControl.SelectedItem;
            var led = ParseSource(TxtLed.Text);
            // With both the event and the LED cleared, the binding is removed instead of being
            // stored empty.
            if (Blank(TxtEvent.Text) == null && led == null)
                _store.RemoveButtonBinding(_profileId, dev.Id, control);
            else
                _store.SetButtonBinding(_profileId, dev.Id, control, new ButtonBinding { EventName = Blank(TxtEvent.Text), LedSource = led });
            LogitechMultiPanelRuntime.Instance.ReloadConfigurations();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
