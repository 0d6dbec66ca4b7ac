/*
 * Builds the editor rows for a widget's watch-state rules and the input panels for each action
 * type. AddWatchStateEntry creates one rule editor, optionally fills it from a saved
 * WatchStateRule, and appends it to both _watchStateEntries and _multiStateListPanel.
 * CollectWatchStates later reads those same entries back, in list order, into new WatchStateRule
 * objects. The Build*Panel methods lay out controls that already exist as fields, fill their combo
 * lists, and hook edits to ApplyToLiveWidget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using HangarControl.Helpers;
using HangarControl.Models;
using Microsoft.Win32;

namespace HangarControl.Services.TouchPanel;

public partial class TouchPanelWidgetEditor : UserControl
{
    /// <summary>
    /// Passing null adds a blank rule with default values and Highlight checked. Passing a saved
    /// rule copies its values into the controls and keeps its Id, so the collected rule carries the
    /// same Id back out.
    /// </summary>
    private void AddWatchStateEntry(WatchStateRule? existing)
    {
        var entry = new WatchStateEntry();
        // A new entry keeps whatever Id WatchStateEntry assigns by default; only an existing
        // rule's Id is copied over.
        if (existing != null) entry.Id = existing.Id;

        var entryPanel = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 8),
            Background = ThemePalette.Bg(26, 26, 26)
        };
        entry.Panel = entryPanel;

        // ---- header row ----
        var headerRow = new DockPanel { Margin = new Thickness(4, 4, 4, 2) };
        // The header number comes from the list count before this entry is added, so it is the new
        // entry's zero-based index. With two entries already present, PositionHeaderText(2) is
        // used.
        var lblNum = new TextBlock
        {
            Text = PositionHeaderText(_watchStateEntries.Count),
            Foreground = Accent,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var btnRemove = MakeButton("Remove", false);
        btnRemove.MinWidth = 60;
        btnRemove.HorizontalAlignment = HorizontalAlignment.Right;
        // The Remove button is docked right and added before the label, so the label, as the last
        // child, fills the rest of the DockPanel row.
        DockPanel.SetDock(btnRemove, Dock.Right);
        headerRow.Children.Add(btnRemove);
        headerRow.Children.Add(lblNum);
        entryPanel.Children.Add(headerRow);

        // ---- value & operator ----
        entry.CmbOperator = new ComboBox();
        // Each item's Tag holds the operator token that CollectWatchStates stores in
        // WatchStateRule.Operator; the Content is only display text.
        entry.CmbOperator.Items.Add(new ComboBoxItem { Content = "Equals (==)", Tag = "==" });
        entry.CmbOperator.Items.Add(new ComboBoxItem { Content = "Not Equals (!=)", Tag = "!=" });
        entry.CmbOperator.Items.Add(new ComboBoxItem { Content = "Greater Than (>)", Tag = ">" });
        entry.CmbOperator.Items.Add(new ComboBoxItem { Content = "Greater or Equal (>=)", Tag = ">=" });
        entry.CmbOperator.Items.Add(new ComboBoxItem { Content = "Less Than (<)", Tag = "<" });
        entry.CmbOperator.Items.Add(new ComboBoxItem { Content = "Less or Equal (<=)", Tag = "<=" });
        entry.CmbOperator.Items.Add(new ComboBoxItem { Content = "Between (inclusive)", Tag = "between" });
        entry.CmbOperator.SelectedIndex = 0;
        StyleCombo(entry.CmbOperator);
        entryPanel.Children.Add(MakeRow("Match When Value", entry.CmbOperator));

        entry.TxtValue = new TextBox { Text = "0" };
        StyleTextBox(entry.TxtValue);
        entryPanel.Children.Add(MakeRow("Value", entry.TxtValue));

        entry.TxtValue2 = new TextBox { Text = "0" };
        StyleTextBox(entry.TxtValue2);
        // The upper-bound row is kept on the entry so the operator handler can show it for
        // "between" and collapse it otherwise.
        entry.RowValue2 = MakeRow("Upper Value (Between only)", entry.TxtValue2);
        entry.RowValue2.Visibility = Visibility.Collapsed;
        entryPanel.Children.Add(entry.RowValue2);

        entry.TxtLabel = new TextBox();
        StyleTextBox(entry.TxtLabel);
        entryPanel.Children.Add(MakeRow("Label (blank = widget label)", entry.TxtLabel));

        entry.TxtLabelFontSize = new TextBox { Text = "0" };
        // The slider range of 0 to 200 matches the clamp CollectWatchStates applies to
        // LabelFontSize.
        entryPanel.Children.Add(MakeSliderRow("Label Size (0 = widget font size)", entry.TxtLabelFontSize, 0, 200, 1));
        entry.TxtLabelOffsetX = new TextBox { Text = "0" };
        entryPanel.Children.Add(MakeSliderRow("Label X", entry.TxtLabelOffsetX, -500, 500, 1));
        entry.TxtLabelOffsetY = new TextBox { Text = "0" };
        entryPanel.Children.Add(MakeSliderRow("Label Y", entry.TxtLabelOffsetY, -500, 500, 1));
        entry.ChkLabelBold = new CheckBox { Content = "Bold label", Foreground = FgNormal, Margin = new Thickness(0, 2, 0, 4) };
        entryPanel.Children.Add(entry.ChkLabelBold);

        // ---- rotate icon ----
        entry.TxtRotation = new TextBox { Text = "0" };
        entryPanel.Children.Add(MakeSliderRow("Rotation (degrees)", entry.TxtRotation, -360, 360, 1));

        // ---- icon slew ----
        entry.TxtOffsetX = new TextBox { Text = "0" };
        entryPanel.Children.Add(MakeSliderRow("Slew X", entry.TxtOffsetX, -500, 500, 1));
        entry.TxtOffsetY = new TextBox { Text = "0" };
        entryPanel.Children.Add(MakeSliderRow("Slew Y", entry.TxtOffsetY, -500, 500, 1));

        // ---- colors ----
        entry.TxtBg = new TextBox();
        // Each colour text box gets its own 24x24 swatch. The swatch starts white and is
        // recoloured by UpdateColorPreview when the rule is filled in and on every later edit of
        // that box.
        var bgPrev = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(3),
            BorderBrush = BdInput, BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 0, 0, 0), Background = Brushes.White
        };
        entryPanel.Children.Add(MakeRow("Background", MakeColorRow(entry.TxtBg, bgPrev, "")));

        entry.TxtText = new TextBox();
        var txtPrev = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(3),
            BorderBrush = BdInput, BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 0, 0, 0), Background = Brushes.White
        };
        entryPanel.Children.Add(MakeRow("Text Color", MakeColorRow(entry.TxtText, txtPrev, "")));

        entry.TxtBorder = new TextBox();
        var bdrPrev = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(3),
            BorderBrush = BdInput, BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 0, 0, 0), Background = Brushes.White
        };
        entryPanel.Children.Add(MakeRow("Border Color (needs Border Width > 0)", MakeColorRow(entry.TxtBorder, bdrPrev, "")));

        // ---- icon color tint ----
        entry.TxtIconColor = new TextBox();
        var icoPrev = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(3),
            BorderBrush = BdInput, BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 0, 0, 0), Background = Brushes.White
        };
        entryPanel.Children.Add(MakeRow("Icon Color", MakeColorRow(entry.TxtIconColor, icoPrev, "")));

        // ---- highlight ----
        entry.ChkHighlight = new CheckBox
        {
            Content = "Highlight (glow border + icon state dot)",
            Foreground = FgNormal,
            Margin = new Thickness(0, 2, 0, 4),
            IsChecked = true
        };
        entryPanel.Children.Add(entry.ChkHighlight);

        // ---- custom image ----
        entry.TxtIconAsset = new TextBox { IsReadOnly = true };
        StyleTextBox(entry.TxtIconAsset);
        var assetEntry = entry;
        entryPanel.Children.Add(MakeRow("Custom Image (optional)",
            MakeTextWithBrowse(entry.TxtIconAsset, () => BrowseWatchStateIcon(assetEntry), "Browse")));

        // ---- events on entry ----
        entry.CmbOperator.SelectionChanged += (_, _) =>
        {
            string? s = (entry.CmbOperator.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            entry.RowValue2.Visibility = s == "between" ? Visibility.Visible : Visibility.Collapsed;
            ApplyToLiveWidget();
        };

        if (existing != null)
        {
            // A rule with a null Operator is shown as Equals.
            SelectComboByTag(entry.CmbOperator, existing.Operator ?? "==");
            entry.TxtValue.Text = existing.Value.ToString(CultureInfo.InvariantCulture);
            entry.TxtValue2.Text = existing.Value2.ToString(CultureInfo.InvariantCulture);
            // The row visibility is set directly here and compares the saved operator without
            // regard to case.
            entry.RowValue2.Visibility =
                string.Equals(existing.Operator, "between", StringComparison.OrdinalIgnoreCase)
                    ? Visibility.Visible : Visibility.Collapsed;
            entry.TxtLabel.Text = existing.Label ?? "";
            // The "F0" format rounds to a whole number in the current culture, so a saved 12.6
            // shows as "13" and is collected back as 13.
            entry.TxtLabelFontSize.Text = existing.LabelFontSize.ToString("F0");
            entry.TxtLabelOffsetX.Text = existing.LabelOffsetX.ToString("F0");
            entry.TxtLabelOffsetY.Text = existing.LabelOffsetY.ToString("F0");
            entry.ChkLabelBold.IsChecked = existing.LabelBold;
            entry.TxtBg.Text = existing.BackgroundColor ?? "";
            UpdateColorPreview(entry.TxtBg, bgPrev);
            entry.TxtText.Text = existing.TextColor ?? "";
            UpdateColorPreview(entry.TxtText, txtPrev);
            entry.TxtBorder.Text = existing.BorderColor ?? "";
            UpdateColorPreview(entry.TxtBorder, bdrPrev);
            entry.TxtIconColor.Text = existing.IconColor ?? "";
            UpdateColorPreview(entry.TxtIconColor, icoPrev);
            entry.TxtIconAsset.Text = existing.IconAsset ?? "";
            entry.ChkHighlight.IsChecked = existing.Highlight;
            // Rotation uses round-trip "R" formatting with the invariant culture, so a fractional
            // angle such as 22.5 survives reloading unchanged.
            entry.TxtRotation.Text = existing.Rotation.ToString("R", CultureInfo.InvariantCulture);
            entry.TxtOffsetX.Text = existing.OffsetX.ToString("F0");
            entry.TxtOffsetY.Text = existing.OffsetY.ToString("F0");
        }

        // These text and checkbox handlers are attached only after the fill above, so loading a
        // saved rule does not trigger them.
        entry.TxtValue.TextChanged += (_, _) => ApplyToLiveWidget();
        entry.TxtValue2.TextChanged += (_, _) => ApplyToLiveWidget();
        entry.TxtLabel.TextChanged += (_, _) => ApplyToLiveWidget();
        entry.TxtBg.TextChanged += (_, _) => { UpdateColorPreview(entry.TxtBg, bgPrev); ApplyToLiveWidget(); };
        entry.TxtText.TextChanged += (_, _) => { UpdateColorPreview(entry.TxtText, txtPrev); ApplyToLiveWidget(); };
        entry.TxtBorder.TextChanged += (_, _) => { UpdateColorPreview(entry.TxtBorder, bdrPrev); ApplyToLiveWidget(); };
        entry.TxtIconColor.TextChanged += (_, _) => { UpdateColorPreview(entry.TxtIconColor, icoPrev); ApplyToLiveWidget(); };
        entry.TxtIconAsset.TextChanged += (_, _) => ApplyToLiveWidget();
        entry.ChkHighlight.Checked += (_, _) => ApplyToLiveWidget();
        entry.ChkHighlight.Unchecked += (_, _) => ApplyToLiveWidget();
        entry.ChkLabelBold.Checked += (_, _) => ApplyToLiveWidget();
        entry.ChkLabelBold.Unchecked += (_, _) => ApplyToLiveWidget();

        // Removal clears _autoSeededPositions, takes the entry out of both the list and the visual
        // panel, and then re-evaluates the position mode before refreshing.
        btnRemove.Click += (_, _) =>
        {
            _autoSeededPositions = false;
            _watchStateEntries.Remove(entry);
            _multiStateListPanel.Children.Remove(entryPanel);
            UpdatePositionMode(); // re-check after removal
            ApplyToLiveWidget();
        };

        _watchStateEntries.Add(entry);
        _multiStateListPanel.Children.Add(entryPanel);
    }

    /// <summary>
    /// Rewrites each entry's header so it matches the entry's current index in _watchStateEntries.
    /// It relies on the layout from AddWatchStateEntry: the first child of the entry panel must be
    /// the header DockPanel. Entries without that header are skipped.
    /// </summary>
    private void RenumberWatchStateEntries()
    {
        for (int i = 0; i < _watchStateEntries.Count; i++)
        {
            var entryPanel = _watchStateEntries[i].Panel;
            if (entryPanel.Children[0] is not DockPanel headerRow) continue;
            foreach (UIElement child in headerRow.Children)
            {
                // The SemiBold check picks out the number label. The Remove button is not a
                // TextBlock, so it never matches. For example, the entry now at index 1 gets
                // PositionHeaderText(1).
                if (child is TextBlock tb && tb.FontWeight == FontWeights.SemiBold)
                {
                    tb.Text = PositionHeaderText(i);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Opens an image picker owned by this control's window. On confirm it stores the asset name
    /// returned by TouchPanelStore.ImportAsset in the entry's read-only box. Cancelling leaves the
    /// entry unchanged.
    /// </summary>
    private void BrowseWatchStateIcon(WatchStateEntry entry)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select State Image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.svg|All files|*.*"
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        entry.TxtIconAsset.Text = TouchPanelStore.ImportAsset(dlg.FileName);
        ApplyToLiveWidget();
    }

    /// <summary>
    /// Turns every entry, in list order, into a new WatchStateRule. It returns null when there are
    /// no entries, so "no rules" is null rather than an empty list.
    /// </summary>
    private List<WatchStateRule>? CollectWatchStates()
    {
        if (_watchStateEntries.Count == 0) return null;

        int index = 0;
        var list = new List<WatchStateRule>();

        foreach (var entry in _watchStateEntries)
        {
            // An unparsable value falls back to 0 through ParseDecimal's default argument.
            double v1 = ParseDecimal(entry.TxtValue.Text, 0);
            double v2 = ParseDecimal(entry.TxtValue2.Text, 0);
            // If no operator item is selected, or it has no Tag, the rule gets "==".
            string? op = (entry.CmbOperator.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "==";

            list.Add(new WatchStateRule
            {
                Id = entry.Id,
                Operator = op,
                Value = v1,
                Value2 = v2,
                BackgroundColor = NullIfEmpty(entry.TxtBg.Text),
                TextColor = NullIfEmpty(entry.TxtText.Text),
                BorderColor = NullIfEmpty(entry.TxtBorder.Text),
                IconColor = NullIfEmpty(entry.TxtIconColor.Text),
                Label = NullIfEmpty(entry.TxtLabel.Text),
                LabelFontSize = double.TryParse(entry.TxtLabelFontSize.Text, out double lfs) ? Math.Clamp(lfs, 0, 200) : 0,
                LabelOffsetX = double.TryParse(entry.TxtLabelOffsetX.Text, out double lox) ? lox : 0,
                LabelOffsetY = double.TryParse(entry.TxtLabelOffsetY.Text, out double loy) ? loy : 0,
                LabelBold = entry.ChkLabelBold.IsChecked == true,
                IconAsset = NullIfEmpty(entry.TxtIconAsset.Text),
                IconPosition = _positionCount > 1 ? index + 1 : 0,
                Highlight = entry.ChkHighlight.IsChecked == true,
                Rotation = ParseDecimal(entry.TxtRotation.Text, 0d),
                OffsetX = double.TryParse(entry.TxtOffsetX.Text, out double eox) ? eox : 0,
                OffsetY = double.TryParse(entry.TxtOffsetY.Text, out double eoy) ? eoy : 0
            });

            // The index counts entries, not distinct positions, so it follows the list order shown
            // in the editor.
            index++;
        }

        return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// The LVar button is docked right and added first, so the event text box with its Browse
    /// button fills the remaining width.
    /// </summary>
    private StackPanel BuildSimConnectPanel()
    {
        var panel = new StackPanel();
        var eventDock = new DockPanel();
        var btnLVar = MakeButton("LVar", false);
        btnLVar.MinWidth = 45;
        btnLVar.ToolTip = "Browse LVars for write actions";
        btnLVar.Click += (_, _) => BrowseLVarForAction();
        DockPanel.SetDock(btnLVar, Dock.Right);
        eventDock.Children.Add(btnLVar);
        eventDock.Children.Add(MakeTextWithBrowse(_txtSimEvent, BrowseSimConnect, "Browse"));
        panel.Children.Add(MakeRow("Event", eventDock));
        panel.Children.Add(MakeRow("Data", _txtSimData));
        return panel;
    }
    private StackPanel BuildKeyboardPanel()
    {
        // This panel wraps the existing _txtKeyboard field; its button is labelled Record and runs
        // BrowseKeyboard.
        return new StackPanel { Children = {
            MakeRow("Key Chord", MakeTextWithBrowse(_txtKeyboard, BrowseKeyboard, "Record"))
        }};
    }
    private StackPanel BuildXPlaneCommandPanel()
    {
        return new StackPanel { Children = {
            MakeRow("Command", MakeTextWithBrowse(_txtXPlaneCmd, BrowseXPlaneCommand, "Browse")) }};
    }
    private StackPanel BuildXPlaneDataRefPanel()
    {
        return new StackPanel { Children = {
            MakeRow("DataRef", MakeTextWithBrowse(_txtXPlaneDataRef, BrowseXPlaneDataRef, "Browse")),
            MakeRow("Value", _txtXPlaneDataRefValue) }};
    }
    /// <summary>
    /// The value row and the pulse checkbox both belong to the DCS command; the checkbox gets a top
    /// margin to separate it from the value row.
    /// </summary>
    private StackPanel BuildDcsPanel()
    {
        var panel = new StackPanel { Children = {
            MakeRow("Command", MakeTextWithBrowse(_txtDcsCmd, BrowseDcsCommand, "Browse")),
            MakeRow("Value", _txtDcsValue) }};
        _chkDcsPulse.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(_chkDcsPulse);
        return panel;
    }
    private StackPanel BuildFlagPanel()
    {
        var panel = new StackPanel();
        // Clearing first means a rebuilt panel shows exactly three operations, not repeated ones.
        // Each Tag is the action name, and Set is selected by default.
        _cmbFlagAction.Items.Clear();
        _cmbFlagAction.Items.Add(new ComboBoxItem { Content = "Set", Tag = "SetFlag" });
        _cmbFlagAction.Items.Add(new ComboBoxItem { Content = "Clear", Tag = "ClearFlag" });
        _cmbFlagAction.Items.Add(new ComboBoxItem { Content = "Toggle", Tag = "ToggleFlag" });
        _cmbFlagAction.SelectedIndex = 0;
        StyleCombo(_cmbFlagAction);
        _cmbFlagAction.SelectionChanged += (_, _) => ApplyToLiveWidget();
        panel.Children.Add(MakeRow("Operation", _cmbFlagAction));
        panel.Children.Add(MakeRow("Flag", MakeTextWithBrowse(_txtFlagName, BrowseFlag, "Browse")));
        return panel;
    }
    private StackPanel BuildHcVarPanel()
    {
        var panel = new StackPanel();
        // Like the flag panel, the combo is refilled from scratch each time. The Tag carries the
        // HcVar operation, and the Value, Min and Max boxes sit under it.
        _cmbHcVarAction.Items.Clear();
        _cmbHcVarAction.Items.Add(new ComboBoxItem { Content = "Set", Tag = "SetHcVar" });
        _cmbHcVarAction.Items.Add(new ComboBoxItem { Content = "Increase", Tag = "IncrementHcVar" });
        _cmbHcVarAction.Items.Add(new ComboBoxItem { Content = "Decrease", Tag = "DecrementHcVar" });
        _cmbHcVarAction.SelectedIndex = 0;
        StyleCombo(_cmbHcVarAction);
        _cmbHcVarAction.SelectionChanged += (_, _) => ApplyToLiveWidget();
        panel.Children.Add(MakeRow("Operation", _cmbHcVarAction));
        panel.Children.Add(MakeRow("Variable", MakeTextWithBrowse(_txtHcVarName, BrowseHcVar, "Browse")));
        panel.Children.Add(MakeRow("Value", _txtHcVarValue));
        panel.Children.Add(MakeRow("Min", _txtHcVarMin));
        panel.Children.Add(MakeRow("Max", _txtHcVarMax));
        return panel;
    }
    private StackPanel BuildRunProgramPanel()
    {
        // The program, argument and start-folder boxes are shared fields, so the text they hold
        // persists across rebuilds of this panel.
        var panel = new StackPanel
        {
            Children =
            {
                MakeRow("Program", MakeTextWithBrowse(_txtExePath, BrowseExecutable, "Browse"))
            }
        };

        StyleTextBox(_txtExeArgs);
        panel.Children.Add(MakeRow("Arguments", _txtExeArgs));
        StyleTextBox(_txtExeWorkingDir);
        panel.Children.Add(MakeRow("Start In", _txtExeWorkingDir));

        _cmbExeWindowStyle.Items.Clear();
        // The tag strings "0" to "3" follow the numeric order of
        // System.Diagnostics.ProcessWindowStyle: Normal, Hidden, Minimized, Maximized.
        _cmbExeWindowStyle.Items.Add(new ComboBoxItem { Content = "Normal", Tag = "0" });
        _cmbExeWindowStyle.Items.Add(new ComboBoxItem { Content = "Hidden", Tag = "1" });
        _cmbExeWindowStyle.Items.Add(new ComboBoxItem { Content = "Minimized", Tag = "2" });
        _cmbExeWindowStyle.Items.Add(new ComboBoxItem { Content = "Maximized", Tag = "3" });
        _cmbExeWindowStyle.SelectedIndex = 0;
        StyleCombo(_cmbExeWindowStyle);
        panel.Children.Add(MakeRow("Window", _cmbExeWindowStyle));

        // The text fields refresh only on LostFocus, not on each keystroke, while a window style
        // change applies immediately.
        _txtExePath.LostFocus += (_, _) => ApplyToLiveWidget();
        _txtExeArgs.LostFocus += (_, _) => ApplyToLiveWidget();
        _txtExeWorkingDir.LostFocus += (_, _) => ApplyToLiveWidget();
        _cmbExeWindowStyle.SelectionChanged += (_, _) => ApplyToLiveWidget();
        return panel;
    }
    /// <summary>
    /// Fills the program path from a file picker owned by this control's window. Cancelling leaves
    /// the path as it was.
    /// </summary>
    private void BrowseExecutable()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select Program",
            Filter = "Programs|*.exe;*.bat;*.cmd;*.lnk|All files|*.*"
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        _txtExePath.Text = dlg.FileName;
        ApplyToLiveWidget();
    }

    private StackPanel BuildSendNetworkPanel()
    {
        var panel = new StackPanel();

        // The protocol Tag is "0" for UDP and "1" for TCP, and UDP is preselected.
        _cmbNetProtocol.Items.Clear();
        _cmbNetProtocol.Items.Add(new ComboBoxItem { Content = "UDP", Tag = "0" });
        _cmbNetProtocol.Items.Add(new ComboBoxItem { Content = "TCP", Tag = "1" });
        _cmbNetProtocol.SelectedIndex = 0;
        StyleCombo(_cmbNetProtocol);
        panel.Children.Add(MakeRow("Protocol", _cmbNetProtocol));

        StyleTextBox(_txtNetHost);
        panel.Children.Add(MakeRow("Host", _txtNetHost));
        StyleTextBox(_txtNetPort);
        panel.Children.Add(MakeRow("Port", _txtNetPort));
        StyleTextBox(_txtNetPayload);
        panel.Children.Add(MakeRow("Message", _txtNetPayload));
        panel.Children.Add(_chkNetNewline);

        _cmbNetProtocol.SelectionChanged += (_, _) => ApplyToLiveWidget();
        // As in the Run Program panel, host, port and message apply when the box loses focus; the
        // protocol and newline controls apply at once.
        _txtNetHost.LostFocus += (_, _) => ApplyToLiveWidget();
        _txtNetPort.LostFocus += (_, _) => ApplyToLiveWidget();
        _txtNetPayload.LostFocus += (_, _) => ApplyToLiveWidget();
        _chkNetNewline.Checked += (_, _) => ApplyToLiveWidget();
        _chkNetNewline.Unchecked += (_, _) => ApplyToLiveWidget();
        return panel;
    }

    private StackPanel BuildTacPadControlsPanel()
    {
        var panel = new StackPanel();

        // These items carry no Tag, so the chosen mode is identified only by its index in
        // TacPadControlsAction.Labels.
        _cmbTacPadMode.Items.Clear();
        foreach (string label in HangarControl.Services.TacPad.TacPadControlsAction.Labels)
            _cmbTacPadMode.Items.Add(new ComboBoxItem { Content = label });
        _cmbTacPadMode.SelectedIndex = 0;
        StyleCombo(_cmbTacPadMode);
        _cmbTacPadMode.SelectionChanged += (_, _) => ApplyToLiveWidget();
        panel.Children.Add(MakeRow("Mode", _cmbTacPadMode));

        panel.Children.Add(new TextBlock
        {
            Text = "Buttons, hats and axes bound in both HangarControl and TacPad work TacPad " +
                   "while TacPad has them and your jet the rest of the time. Showing TacPad's VR " +
                   "map hands them to TacPad and hiding it hands them back; this flips them at " +
                   "any time. TacPad has to be running on this PC.",
            Foreground = FgDim,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });

        return panel;
    }

    private StackPanel BuildGoToPanelPanel()
    {
        var panel = new StackPanel();

        _cmbPanelTarget.Items.Clear();
        // Each item's Tag is the panel Id as a string, and the Content is its name. No item is
        // preselected, and an empty _availablePanels leaves the combo empty.
        foreach (var tp in _availablePanels)
            _cmbPanelTarget.Items.Add(new ComboBoxItem { Content = tp.Name, Tag = tp.Id.ToString() });

        StyleCombo(_cmbPanelTarget);
        panel.Children.Add(MakeRow("Target Panel", _cmbPanelTarget));

        panel.Children.Add(new TextBlock
        {
            Text = "Jumps straight to the selected panel (must be attached to this profile). "
                 + "Set Background to transparent for an invisible hotspot.",
            Foreground = FgDim,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        return panel;
    }
}
