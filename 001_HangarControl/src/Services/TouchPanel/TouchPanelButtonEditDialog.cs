/*
 * Hosts a TouchPanelWidgetEditor in a modal window for the widget at a given grid cell and turns
 * the user's choice into Result. Save takes the widget the editor builds. Clear substitutes an
 * empty widget that keeps only the row and column. Both close with a true DialogResult. Every
 * other way of closing leaves Result unset and lets the Closed handler revert the editor's live
 * preview.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Helpers;

namespace HangarControl.Services.TouchPanel;

public class TouchPanelButtonEditDialog : Window
{
    private readonly TouchPanelWidgetEditor _editor;

    /// <summary>
    /// Remains null after Cancel or any other close, since only the Save and Clear handlers assign
    /// it.
    /// </summary>
    public TouchPanelWidget Result { get; private set; }

    private static SolidColorBrush BgWindow => ThemePalette.Bg(13, 13, 13);
    private static SolidColorBrush BdInput => ThemePalette.Line(58, 58, 58);
    private static SolidColorBrush FgNormal => ThemePalette.Fg(220);
    private static SolidColorBrush Accent => ThemePalette.Fg(192, 64, 0);

    public TouchPanelButtonEditDialog(TouchPanelWidget existing, int row, int col, Window owner, Action onLiveUpdate = null, List<TouchPanelConfig> availablePanels = null)
    {
        // Row and column are shown one-based, so cell (0, 2) is titled [1, 3].
        Title = $"TouchPanel Widget [{row + 1}, {col + 1}]";
        Width = 520;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = BgWindow;
        Foreground = FgNormal;
        if (owner != null)
            Owner = owner;
        if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style chromeStyle)
            Style = chromeStyle;

        // onLiveUpdate and availablePanels are passed straight to the editor and may be null,
        // since both default to null.
        _editor = new TouchPanelWidgetEditor(existing, row, col, onLiveUpdate, availablePanels);
        // Any close other than Save or Clear undoes whatever the live preview pushed while editing.
        Closed += (_, _) => { if (DialogResult != true) _editor.RevertLiveWidget(); };

        var dock = new DockPanel();
        var btnBar = BuildButtonBar(row, col);
        btnBar.Margin = new Thickness(16, 8, 16, 12);
        DockPanel.SetDock(btnBar, Dock.Bottom);
        // The bar is added before the editor so it docks at the bottom, while the editor, as the
        // last child, fills the rest.
        dock.Children.Add(btnBar);
        dock.Children.Add(_editor);
        Content = dock;
    }

    private FrameworkElement BuildButtonBar(int row, int col)
    {
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 4)
        };

        var saveBtn = MakeButton("Save", isPrimary: true);
        saveBtn.Click += (_, _) =>
        {
            Result = _editor.BuildResult();
            DialogResult = true;
            Close();
        };

        var clearBtn = MakeButton("Clear", isPrimary: false);
        clearBtn.Click += (_, _) =>
        {
            // Only Row and Column are set, so the caller receives a blank widget for the same cell
            // rather than a null Result.
            Result = new TouchPanelWidget { Row = row, Column = col };
            DialogResult = true;
            Close();
        };

        var cancelBtn = MakeButton("Cancel", isPrimary: false);
        // The Closed handler undoes whatever the live preview pushed while editing.
        cancelBtn.Click += (_, _) => { DialogResult = false; Close(); };

        bar.Children.Add(saveBtn);
        bar.Children.Add(clearBtn);
        bar.Children.Add(cancelBtn);
        return bar;
    }

    private Button MakeButton(string text, bool isPrimary)
    {
        return new Button
        {
            Content = text,
            MinWidth = 70,
            Height = 28,
            Margin = new Thickness(4, 0, 0, 0),
            Background = isPrimary ? Accent : ThemePalette.Bg(55, 57, 62),
            Foreground = FgNormal,
            BorderBrush = isPrimary ? Accent : BdInput,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Padding = new Thickness(12, 2, 12, 2)
        };
    }
}
