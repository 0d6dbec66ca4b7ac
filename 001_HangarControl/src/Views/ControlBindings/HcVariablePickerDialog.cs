/*
 * Shows a modal list of the supplied names and reports the one the user picks. The initial
 * selection is the current name when it appears in the list, otherwise the first item, and nothing
 * when the list is empty. The Select button and a double-click both go through Confirm, which
 * closes the dialog only when an item is selected. SelectedName therefore stays null after Cancel.
 * MakeButton gives both buttons the same padding, margin and border, with accent colours for the
 * primary one.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;

namespace HangarControl.Views.ControlBindings;

/// <summary>
/// Modal dialog that lists all currently defined HC variable names.
/// The user selects one and clicks Select (or double-clicks) to confirm.
/// </summary>
public class HcVariablePickerDialog : Window
{
    private readonly ListBox _list;

    /// <summary>The name chosen by the user, or null if the dialog was cancelled.</summary>
    public string? SelectedName { get; private set; }

    /// <summary>
    /// Names are copied into the ListBox once, so later changes to the list passed in are not
    /// reflected, and duplicate names appear as separate rows.
    /// </summary>
    public HcVariablePickerDialog(List<string> names, string? current)
    {
        Title               = "Select HC Variable";
        Width               = 360;
        Height              = 340;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background          = ThemePalette.Bg(18, 20, 23);
        Foreground          = ThemePalette.Fg(220);

        if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style chromeStyle)
            Style = chromeStyle;

        // ── Layout ─────────────────────────────────────────────────────────
        var dock = new DockPanel { Margin = new Thickness(16) };

        // ── Buttons ─────────────────────────────────────────────────────────
        var btnPanel = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new Thickness(0, 8, 0, 0)
        };
        DockPanel.SetDock(btnPanel, Dock.Bottom);

        var btnSelect = MakeButton("Select", primary: true);

        var btnCancel = MakeButton("Cancel", primary: false);

        btnPanel.Children.Add(btnSelect);
        btnPanel.Children.Add(btnCancel);

        // ── Label ────────────────────────────────────────────────────────────
        var lbl = new TextBlock
        {
            Text         = "HC Variables",
            FontSize     = 13,
            FontWeight   = FontWeights.SemiBold,
            Foreground   = ThemePalette.Fg(220),
            Margin       = new Thickness(0, 0, 0, 6)
        };
        DockPanel.SetDock(lbl, Dock.Top);

        // ── List ─────────────────────────────────────────────────────────────
        _list = new ListBox
        {
            Background      = ThemePalette.Bg(28, 30, 34),
            Foreground      = ThemePalette.Fg(220),
            BorderBrush     = ThemePalette.Line(64, 64, 64),
            Margin          = new Thickness(0)
        };
        foreach (string n in names) _list.Items.Add(n);
        // List.Contains is an exact, case-sensitive match, so a current value of "fuel" does not
        // preselect "FUEL".
        if (!string.IsNullOrWhiteSpace(current) && names.Contains(current))
            _list.SelectedItem = current;
        else if (_list.Items.Count > 0)
            _list.SelectedIndex = 0;

        // Fires for a double-click anywhere in the ListBox and confirms whatever item is selected
        // at that moment.
        _list.MouseDoubleClick += (_, __) => Confirm();

        // ── Assemble ─────────────────────────────────────────────────────────
        dock.Children.Add(btnPanel);
        // Order matters: DockPanel fills the remaining space with its last child, so the list must
        // be added after the docked button row and label to sit between them.
        dock.Children.Add(lbl);
        dock.Children.Add(_list);
        Content = dock;

        btnSelect.Click += (_, __) => Confirm();
        btnCancel.Click += (_, __) => { DialogResult = false; Close(); };
    }

    /// <summary>
    /// With no selection this does nothing and the dialog stays open.
    /// </summary>
    private void Confirm()
    {
        if (_list.SelectedItem is string sel)
        {
            SelectedName = sel;
            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Both buttons get the same 8-pixel right margin, including the last one in the row.
    /// </summary>
    private static Button MakeButton(string text, bool primary) => new()
    {
        Content = text,
        Padding = new Thickness(12, 5, 12, 5)
        ,
        Margin  = new Thickness(0, 0, 8, 0),
        Background = primary ? ThemePalette.Bg(192, 64, 0) : ThemePalette.Bg(40, 42, 48),
        Foreground = primary ? Brushes.White : ThemePalette.Fg(255),
        BorderBrush = ThemePalette.Line(64, 64, 64),
        BorderThickness = new Thickness(1)
    };
}
