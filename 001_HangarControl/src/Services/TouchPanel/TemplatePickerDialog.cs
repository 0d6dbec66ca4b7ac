/*
 * Builds a modal window in code that lets the user pick one GaugeManifest from a supplied list,
 * grouped by category. Rows are sorted by Category and then by Name. Each row's Tag holds the
 * template's Id, and both the description text and confirmation map the selected row back to a
 * template by matching that Id. Confirming with the Select button or a double-click sets
 * SelectedTemplate and a true DialogResult. Cancel sets DialogResult to false and leaves
 * SelectedTemplate null.
 */
namespace HangarControl.Services.TouchPanel;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;

public class TemplatePickerDialog : Window
{
    private readonly ListBox _list;
    private readonly TextBlock _txtDescription;
    private readonly List<GaugeManifest> _templates;

    /// <summary>
    /// Stays null unless Confirm finds a template for the selected row, so callers should read it
    /// only after a true dialog result.
    /// </summary>
    public GaugeManifest? SelectedTemplate { get; private set; }

    public TemplatePickerDialog(List<GaugeManifest> templates)
    {
        _templates = templates;

        Title = "Select Template";
        Width = 440; Height = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = ThemePalette.Bg(13, 13, 13);
        Foreground = ThemePalette.Fg(220);

        if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style chromeStyle)
            Style = chromeStyle;

        var docked = new DockPanel { Margin = new Thickness(16) };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        DockPanel.SetDock(buttonRow, Dock.Bottom);

        var selectButton = MakeButton("Select", primary: true);
        var cancelButton = MakeButton("Cancel", primary: false);
        buttonRow.Children.Add(selectButton);
        buttonRow.Children.Add(cancelButton);

        docked.Children.Add(buttonRow);

        _txtDescription = new TextBlock
        {
            Text = "",
            FontSize = 12,
            Foreground = ThemePalette.Fg(160, 160, 160),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Height = 40
        };
        DockPanel.SetDock(_txtDescription, Dock.Bottom);
        docked.Children.Add(_txtDescription);

        var listHeader = new TextBlock
        {
            Text = "TEMPLATES",
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = ThemePalette.Fg(220),
            Margin = new Thickness(0, 0, 0, 6)
        };
        DockPanel.SetDock(listHeader, Dock.Top);
        docked.Children.Add(listHeader);

        _list = new ListBox
        {
            Background = ThemePalette.Bg(20, 20, 20),
            Foreground = ThemePalette.Fg(220),
            BorderBrush = ThemePalette.Line(64, 64, 64)
        };

        // Only the first row of each category gets a bracketed header prefix, and later rows in
        // the same category are indented. For Engines A, Engines B and Lights C, the rows read
        // "[Engines] A", "    B" and "[Lights] C". A null Category sorts ahead of every named one
        // and is shown as Uncategorized.
        string? lastCategory = null;
        foreach (var t in _templates.OrderBy(t => t.Category).ThenBy(t => t.Name))
        {
            var cat = t.Category ?? "Uncategorized";
            var rowText = lastCategory != cat ? $"[{cat}] {t.Name}" : $"    {t.Name}";
            lastCategory = cat;
            _list.Items.Add(new ListBoxItem
            {
                Content = rowText,
                Tag = t.Id,
                Foreground = ThemePalette.Fg(220)
            });
        }

        // This selection happens before the SelectionChanged handler is attached, which is why
        // UpdateDescription is called explicitly at the end of the constructor.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;

        _list.SelectionChanged += (_, _) => UpdateDescription();
        _list.MouseDoubleClick += (_, _) => Confirm();

        // Added last, so the DockPanel gives the list the space left over by the bottom-docked and
        // top-docked elements added before it.
        docked.Children.Add(_list);
        Content = docked;

        selectButton.Click += (_, _) => Confirm();
        cancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        UpdateDescription();
    }

    private void UpdateDescription()
    {
        var item = _list.SelectedItem as ListBoxItem;
        var id = item?.Tag?.ToString();
        // With duplicate Ids, the first matching template in the supplied list wins. With no
        // selection or no match, the text is cleared.
        var tpl = _templates.FirstOrDefault(t => t.Id == id);
        _txtDescription.Text = tpl?.Description ?? "";
    }

    private void Confirm()
    {
        var item = _list.SelectedItem as ListBoxItem;
        var id = item?.Tag?.ToString();
        var tpl = _templates.FirstOrDefault(t => t.Id == id);
        // With nothing selected or no matching Id, Confirm does nothing and the window stays open.
        if (tpl != null)
        {
            SelectedTemplate = tpl;
            DialogResult = true;
            Close();
        }
    }

    private static Button MakeButton(string text, bool primary) => new()
    {
        Content = text,
        Padding = new Thickness(12, 5, 12, 5),
        Margin = new Thickness(0, 0, 8, 0),
        Background = primary ? ThemePalette.Bg(192, 64, 0) : ThemePalette.Bg(40, 42, 48),
        Foreground = primary ? Brushes.White : ThemePalette.Fg(255),
        BorderBrush = ThemePalette.Line(64, 64, 64),
        BorderThickness = new Thickness(1)
    };
}
