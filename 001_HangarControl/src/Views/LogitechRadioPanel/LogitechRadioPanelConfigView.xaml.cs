/*
 * Edits one profile's Radio Panel settings in a LogitechRadioPanelBindingsStore, keyed by panel,
 * stack and mode. The device, stack and mode combos choose the entry, LoadSelection copies it into
 * the seven text boxes, and BtnSave_Click writes them back as one ModeConfiguration. Every store
 * write is followed by a reload of the running LogitechRadioPanelRuntime.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.LogitechRadioPanel;
using HangarControl.Services.Input;
using HangarControl.Services.LogitechRadioPanel;
using static HangarControl.Services.LogitechRadioPanel.LogitechRadioPanelBindingsStore;

namespace HangarControl.Views.LogitechRadioPanel
{
    /// <summary>
    /// Per profile: which Radio Panels run, and per stack and mode what the two displays show and
    /// what the knobs and the ACT/STBY button send (SimConnect event names).
    /// </summary>
    public partial class LogitechRadioPanelConfigView : Window
    {
        /// <summary>
        /// Radio modes offered for either stack; the selected string is the mode key given to the
        /// store.
        /// </summary>
        private static readonly string[] Modes = { "COM1", "COM2", "NAV1", "NAV2", "ADF", "DME", "XPDR" };
        private readonly Guid _profileId;
        private readonly LogitechRadioPanelBindingsStore _store = new();
        /// <summary>
        /// Holds off selection-driven reloads while the constructor preselects the combos;
        /// LoadSelection then runs once at the end.
        /// </summary>
        private bool _loading;

        public LogitechRadioPanelConfigView(Guid profileId)
        {
            _profileId = profileId;
            InitializeComponent();
            _loading = true;
            foreach (var m in Modes) CmbMode.Items.Add(m);
            CmbMode.SelectedIndex = 0;
            CmbDevice.ItemsSource = new LogitechRadioPanelProvider().Enumerate().ToList();
            CmbDevice.SelectedIndex = 0;
            _loading = false;
            LoadSelection();
        }

        private DeviceDescriptor? Device => CmbDevice.SelectedItem as DeviceDescriptor;
        /// <summary>
        /// The stack number comes from the selected ComboBoxItem's Tag, which must be a string
        /// holding an integer, or the cast or int.Parse throws.
        /// </summary>
        private int Stack => int.Parse((string)((ComboBoxItem)CmbStack.SelectedItem).Tag);
        private string Mode => (string)CmbMode.SelectedItem;

        private void Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_loading) LoadSelection();
        }

        private void LoadSelection()
        {
            // With no panel selected the enable checkbox is disabled and the boxes keep whatever
            // they showed.
            if (Device is not { } dev)
            {
                ChkEnabled.IsEnabled = false;
                return;
            }
            ChkEnabled.IsChecked = _store.IsDeviceEnabled(_profileId, dev.Id);
            // Stack and mode together select the config, so the same mode on the two stacks can be
            // bound differently.
            var cfg = _store.GetModeConfig(_profileId, dev.Id, Stack, Mode);
            TxtActive.Text = FormatSource(cfg.ActiveDisplay);
            TxtStandby.Text = FormatSource(cfg.StandbyDisplay);
            TxtOuterCW.Text = cfg.OuterEncoderCW ?? "";
            TxtOuterCCW.Text = cfg.OuterEncoderCCW ?? "";
            TxtInnerCW.Text = cfg.InnerEncoderCW ?? "";
            TxtInnerCCW.Text = cfg.InnerEncoderCCW ?? "";
            TxtSwap.Text = cfg.SwapEvent ?? "";
        }

        /// <summary>"name|units|format|multiplier"; blank parts are left out at the end.</summary>
        internal static string FormatSource(DisplaySource? s) => s == null ? ""
            : string.Join("|", s.SourceName, s.Units ?? "", s.Format ?? "",
                s.Multiplier == 1.0 ? "" : s.Multiplier.ToString(CultureInfo.InvariantCulture)).TrimEnd('|');

        /// <summary>
        /// Same layout as FormatSource, with the format third and the multiplier fourth:
        /// "NAME||FMT" gives no units, format FMT and multiplier 1.0, while "NAME|Feet||2" gives
        /// units Feet, no format and multiplier 2; a multiplier that doesn't parse falls back to
        /// 1.0.
        /// </summary>
        internal static DisplaySource? ParseSource(string text)
        {
            var parts = text.Split('|').Select(p => p.Trim()).ToArray();
            if (parts.Length == 0 || parts[0].Length == 0) return null;
            double mult = parts.Length > 3 && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : 1.0;
            return new DisplaySource("SimVar", parts[0], parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null, mult, 0.0,
                parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null);
        }

        /// <summary>
        /// Blank or whitespace text becomes null, so an emptied event box clears that event.
        /// </summary>
        private static string? Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        /// <summary>
        /// Enable and disable are stored and applied at once, independent of Save.
        /// </summary>
        private void ChkEnabled_Click(object sender, RoutedEventArgs e)
        {
            if (Device is not { } dev) return;
            if (ChkEnabled.IsChecked == true) _store.EnableDevice(_profileId, dev.Id);
            else _store.DisableDevice(_profileId, dev.Id);
            LogitechRadioPanelRuntime.Instance.ReloadConfigurations();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (Device is not { } dev) return;
            var cfg = new ModeConfiguration
            {
                ActiveDisplay = ParseSource(TxtActive.Text),
                StandbyDisplay = ParseSource(TxtStandby.Text),
                OuterEncoderCW = Blank(TxtOuterCW.Text),
                OuterEncoderCCW = Blank(TxtOuterCCW.Text),
                InnerEncoderCW = Blank(TxtInnerCW.Text),
                InnerEncoderCCW = Blank(TxtInnerCCW.Text),
                SwapEvent = Blank(TxtSwap.Text),
            };
            // A config with nothing bound is removed from the store instead of being kept as an
            // empty entry.
            if (cfg.HasAnyBinding()) _store.SetModeConfig(_profileId, dev.Id, Stack, Mode, cfg);
            else _store.RemoveModeConfig(_profileId, dev.Id, Stack, Mode);
            LogitechRadioPanelRuntime.Instance.ReloadConfigurations();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
