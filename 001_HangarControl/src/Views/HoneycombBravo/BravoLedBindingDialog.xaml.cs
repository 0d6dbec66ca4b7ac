using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace HangarControl.Views.HoneycombBravo
{
    /// <summary>
    /// Edits one Bravo LED's own binding in the BravoLedBindingStore. The candidates are the
    /// scoped ids it would inherit from (nearest first); their binding is shown when there is no
    /// own one. DialogResult is true when the store changed.
    /// </summary>
    public partial class BravoLedBindingDialog : Window
    {
        private static readonly string[] Conditions = { "!= 0", "=", "!=", ">", ">=", "<", "<=" };
        private readonly string _ledId;
        private readonly Guid _deviceId;
        private readonly IReadOnlyList<Guid> _inheritFrom;
        private readonly BravoLedBindingStore _store = new();

        public BravoLedBindingDialog(string ledId, Guid deviceId, IReadOnlyList<Guid>? inheritFrom = null)
        {
            _ledId = ledId;
            _deviceId = deviceId;
            _inheritFrom = inheritFrom ?? Array.Empty<Guid>();
            InitializeComponent();
            foreach (var c in Conditions) CmbCondition.Items.Add(c);
            TxtHeader.Text = "LED: " + ledId;

            var own = _store.GetOwnBinding(deviceId, ledId);
            var (inherited, _) = _store.ResolveBinding(_inheritFrom, ledId);
            if (own == null && inherited != null) TxtInherited.Text = "Inherited: " + Describe(inherited);
            else if (own?.Cleared == true) TxtInherited.Text = "Cleared here (dark even where inherited).";
            ShowBinding(own is { Cleared: false } ? own : inherited);
        }

        internal static string Describe(BravoLedBinding b) => b.BindingType == LedBindingType.Button
            ? $"button {(int.TryParse(b.ButtonId, out var n) ? n + 1 : 0)}{(b.ToggleMode ? " (toggle)" : "")}"
            : b.Conditions is { Count: > 0 } ? $"{b.Conditions.Count} conditions ({b.Logic})" : $"{b.SimVar} {b.Condition} {b.ConditionValue}";

        private void ShowBinding(BravoLedBinding? b)
        {
            CmbType.SelectedIndex = b?.BindingType == LedBindingType.Button ? 1 : 0;
            TxtSimVar.Text = b?.SimVar ?? "";
            CmbCondition.SelectedItem = Array.IndexOf(Conditions, b?.Condition) >= 0 ? b!.Condition : Conditions[0];
            TxtValue.Text = (b?.ConditionValue ?? 0).ToString(CultureInfo.InvariantCulture);
            TxtButton.Text = b != null && int.TryParse(b.ButtonId, out var n) ? (n + 1).ToString() : "";
            ChkToggle.IsChecked = b?.ToggleMode == true;
            ChkInverted.IsChecked = b?.Inverted == true;
        }

        private void CmbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PnlButton == null) return;
            bool button = CmbType.SelectedIndex == 1;
            PnlButton.Visibility = button ? Visibility.Visible : Visibility.Collapsed;
            PnlSimVar.Visibility = button ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var binding = new BravoLedBinding { LedId = _ledId, Inverted = ChkInverted.IsChecked == true };
            if (CmbType.SelectedIndex == 1)
            {
                if (!int.TryParse(TxtButton.Text, out var n) || n < 1) { TxtButton.Focus(); return; }
                binding.BindingType = LedBindingType.Button;
                binding.ButtonId = (n - 1).ToString();
                binding.ToggleMode = ChkToggle.IsChecked == true;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(TxtSimVar.Text)) { TxtSimVar.Focus(); return; }
                binding.BindingType = LedBindingType.SimVar;
                binding.SimVar = TxtSimVar.Text.Trim();
                binding.Condition = (string)CmbCondition.SelectedItem;
                binding.ConditionValue = double.TryParse(TxtValue.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            }
            _store.SetBinding(_deviceId, binding);
            DialogResult = true;
        }

        /// <summary>
        /// With something to inherit, Clear leaves a tombstone so the LED stays dark; otherwise it
        /// removes the own binding.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (_store.ResolveBinding(_inheritFrom, _ledId).binding != null) _store.ClearWithTombstone(_deviceId, _ledId);
            else _store.Clear(_deviceId, _ledId);
            DialogResult = true;
        }
    }
}
