using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.Caching;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// Picks an L: or A: variable from the catalog ("LVAR", "AVAR", or null for both), with its
/// units when the catalog knows them.
/// </summary>
public class SimVarPickerDialog : Window
{
    private readonly List<SimConnectUnifiedCatalogCache.UnifiedRow> _rows;
    private readonly ListBox _list = new() { Height = 300, DisplayMemberPath = nameof(SimConnectUnifiedCatalogCache.UnifiedRow.Name) };

    public string? SelectedVariable { get; private set; }
    public string? SelectedUnits { get; private set; }
    public string? SelectedFormat { get; private set; }
    public string? SelectedSimVar => SelectedVariable;
    public bool IsLVar { get; private set; }

    public SimVarPickerDialog(string? current, string? variableType)
    {
        _rows = SimConnectUnifiedCatalogCache.Instance.GetAllRows()
            .Where(r => variableType == "LVAR" ? r.Kind == SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.L
                      : variableType == "AVAR" ? r.Kind == SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.A
                      : r.Kind is SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.L or SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.A)
            .OrderBy(r => r.Name).ToList();
        var stack = DialogKit.Init(this, "Select Variable", 480);
        var search = DialogKit.Text(stack, "Search:");
        stack.Children.Add(_list);
        var txt = DialogKit.Text(stack, "Variable:", current);
        search.TextChanged += (_, _) => Filter(search.Text);
        _list.SelectionChanged += (_, _) => { if (_list.SelectedItem is SimConnectUnifiedCatalogCache.UnifiedRow r) txt.Text = r.Name; };
        DialogKit.OkCancel(this, stack, () =>
        {
            if (string.IsNullOrWhiteSpace(txt.Text)) return false;
            SelectedVariable = txt.Text.Trim();
            var row = _rows.FirstOrDefault(r => r.Name.Equals(SelectedVariable, StringComparison.OrdinalIgnoreCase));
            SelectedUnits = string.IsNullOrWhiteSpace(row?.Units) ? null : row!.Units;
            IsLVar = row?.Kind == SimConnectUnifiedCatalogCache.UnifiedRow.RowKind.L || SelectedVariable.StartsWith("L:", StringComparison.OrdinalIgnoreCase);
            SelectedFormat = SelectedUnits == null ? null : "{value} " + SelectedUnits;
            return true;
        });
        Filter("");
    }

    private void Filter(string text) =>
        _list.ItemsSource = _rows.Where(r => text.Length == 0 || r.Name.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)).Take(2000).ToList();
}
