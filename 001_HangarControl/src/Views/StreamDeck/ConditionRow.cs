using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Views.StreamDeck
{
    /// <summary>
    /// One condition of a branch: variable, units, comparison and value. The variable's prefix
    /// (L:, FLAG:, DCS:, HC:) decides how it is read; a bare name is a SimVar.
    /// </summary>
    public sealed class ConditionRow : StackPanel
    {
        public Action Changed;
        public Action<ConditionRow> RemoveRequested;

        private readonly TextBox _txtVar, _txtUnits, _txtValue;
        private readonly ComboBox _cmbOp;
        private string _type;
        private bool _loading;

        private static readonly (string Tag, string Text)[] Operators =
        {
            ("eq", "="), ("ne", "≠"), ("gt", ">"), ("lt", "<"), ("ge", "≥"), ("le", "≤"),
        };

        public ConditionRow()
        {
            Orientation = Orientation.Horizontal;
            Margin = new Thickness(0, 0, 0, 6);

            _txtVar = new TextBox { Width = 200, ToolTip = "Variable: SimVar, L:, FLAG:, DCS: or HC:" };
            _txtVar.TextChanged += (_, __) => Fire();
            Children.Add(_txtVar);

            var browse = new Button { Content = "…", Width = 26, Margin = new Thickness(4, 0, 6, 0) };
            browse.Click += (s, __) => VariableBrowseMenu.OpenUnder((Button)s);
            Children.Add(browse);

            _txtUnits = new TextBox { Width = 70, Text = "number", ToolTip = "Units" };
            _txtUnits.TextChanged += (_, __) => Fire();
            Children.Add(_txtUnits);
            browse.ContextMenu = VariableBrowseMenu.Build(_txtVar, _txtUnits, null, Fire);

            _cmbOp = new ComboBox { Width = 50, Margin = new Thickness(6, 0, 6, 0) };
            foreach (var (tag, text) in Operators)
                _cmbOp.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
            _cmbOp.SelectedIndex = 0;
            _cmbOp.SelectionChanged += (_, __) => Fire();
            Children.Add(_cmbOp);

            _txtValue = new TextBox { Width = 70, Text = "1" };
            _txtValue.TextChanged += (_, __) => Fire();
            Children.Add(_txtValue);

            var del = new Button { Content = "✕", Width = 26, Margin = new Thickness(6, 0, 0, 0) };
            del.Click += (_, __) => RemoveRequested?.Invoke(this);
            Children.Add(del);
        }

        public void Load(StreamDeckCondition c)
        {
            _loading = true;
            _type = c.Type;
            _txtVar.Text = c.Variable ?? "";
            _txtUnits.Text = string.IsNullOrWhiteSpace(c.Units) ? "number" : c.Units;
            var i = Array.FindIndex(Operators, o => o.Tag == (c.Operator ?? "eq"));
            _cmbOp.SelectedIndex = i < 0 ? 0 : i;
            _txtValue.Text = c.Value?.ToString(CultureInfo.InvariantCulture) ?? "";
            _loading = false;
        }

        public StreamDeckCondition ToCondition()
        {
            var variable = _txtVar.Text.Trim();
            return new StreamDeckCondition
            {
                Type = TypeOf(variable) ?? _type ?? "simvar",
                Variable = variable,
                Units = string.IsNullOrWhiteSpace(_txtUnits.Text) ? "number" : _txtUnits.Text.Trim(),
                Operator = (_cmbOp.SelectedItem as ComboBoxItem)?.Tag as string ?? "eq",
                Value = double.TryParse(_txtValue.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null,
            };
        }

        /// <summary>Type named by the variable's prefix, or null for a bare name.</summary>
        private static string TypeOf(string variable)
        {
            if (variable.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) return "lvar";
            if (variable.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase)) return "flag";
            if (variable.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase)) return "dcsarg";
            if (variable.StartsWith("HC:", StringComparison.OrdinalIgnoreCase)) return "hcvar";
            return null;
        }

        private void Fire()
        {
            if (!_loading) Changed?.Invoke();
        }
    }
}
