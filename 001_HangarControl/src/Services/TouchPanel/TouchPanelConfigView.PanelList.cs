/*
 * Builds the left sidebar of the touch panel config window and handles the panel and group actions
 * started from it. The sidebar can be resized and collapsed, and its width and hidden state are
 * saved to the UI settings cache. RefreshPanelList fills the list from _allGroups and _allPanels,
 * marking each row by whether its id is in _profileRefs. Picking a panel row, and each of the add,
 * copy, import and script-build actions, saves the editor into the outgoing panel before making
 * another panel current in _config. Those actions then persist through TouchPanelStore and reload
 * the UI and canvas. _suppressPanelSelection stops a list rebuild from counting as a user
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Services;
using HangarControl.Views;
using HangarControl.Helpers;
using HangarControl.Services.Caching;

namespace HangarControl.Services.TouchPanel;

public partial class TouchPanelConfigView : Window
{
    // ── Left panel list ──────────────────────────────────────────────────────
    private UIElement BuildPanelListBar()
    {
        // The 280 width is only a starting value; it is replaced further down by the saved width,
        // clamped to the min/max range.
        var bar = new Border
        {
            Background      = BgCard,
            BorderBrush     = BdCard,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Width           = 280,
            MinWidth        = PanelListMinWidth,
            MaxWidth        = PanelListMaxWidth
        };
        // A DockPanel gives each child an edge in the order it is added, and its last child
        // (_panelList) fills the space left over. Because of this, the rows docked to the bottom
        // stack upward from the bottom edge in the order they are added.
        var dock = new DockPanel();

        // collapse arrow + title - the title line also carries the arrow
        var titleRow = new DockPanel { Margin = new Thickness(10, 4, 6, 2) };
        // The click handler for this button is attached near the end of the method, after the grip
        // and strip that ApplyPanelListVisibility toggles have been created.
        var collapseBtn = new Button
        {
            Content    = "«",
            ToolTip    = "Hide the panel list",
            Width      = 22,
            Height     = 20,
            Padding    = new Thickness(0),
            FontSize   = 12,
            Cursor     = Cursors.Hand
        };
        // The button is docked right before the title is added, so the title, as the last child,
        // takes the rest of the row's width.
        DockPanel.SetDock(collapseBtn, Dock.Right);
        titleRow.Children.Add(collapseBtn);
        var title = new TextBlock
        {
            Text                = "PANELS",
            FontSize            = 11,
            FontWeight          = FontWeights.SemiBold,
            Foreground          = Accent,
            VerticalAlignment   = VerticalAlignment.Center,
            Margin              = new Thickness(0, 4, 0, 2)
        };
        titleRow.Children.Add(title);
        DockPanel.SetDock(titleRow, Dock.Top);
        dock.Children.Add(titleRow);

        // panel actions
        var panelRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(8, 4, 8, 4)
        };
        // This is the first row docked to the bottom, so it sits lowest in the bar.
        DockPanel.SetDock(panelRow, Dock.Bottom);
        // These buttons act on the panel loaded in _config, not necessarily on the row selected in
        // the list.
        var addBtn    = MakeSmallButton("Add");    addBtn.Click    += (_, _) => AddPanel();    panelRow.Children.Add(addBtn);
        var removeBtn = MakeSmallButton("Remove"); removeBtn.Click  += (_, _) => RemovePanel(); panelRow.Children.Add(removeBtn);
        var attachBtn = MakeSmallButton("Attach"); attachBtn.Click  += (_, _) => AttachPanel(); panelRow.Children.Add(attachBtn);
        var detachBtn = MakeSmallButton("Detach"); detachBtn.Click  += (_, _) => DetachPanel(); panelRow.Children.Add(detachBtn);
        var copyBtn   = MakeSmallButton("Copy");   copyBtn.ToolTip   = "Duplicate this panel"; copyBtn.Click    += (_, _) => CopyPanel();   panelRow.Children.Add(copyBtn);
        var deleteBtn = MakeSmallButton("Delete"); deleteBtn.ToolTip = "Permanently delete this panel"; deleteBtn.Click += (_, _) => DeletePanel(); panelRow.Children.Add(deleteBtn);
        dock.Children.Add(panelRow);

        // group lifecycle
        var groupRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(8, 0, 8, 4)
        };
        // Docked to the bottom after panelRow, so it sits directly above the panel action row.
        DockPanel.SetDock(groupRow, Dock.Bottom);

        var newGroupBtn = MakeSmallButton("New Group"); newGroupBtn.Click += (_, _) => CreateGroup(); groupRow.Children.Add(newGroupBtn);
        var addToGroupBtn = MakeSmallButton("To Group");
        addToGroupBtn.ToolTip = "Add selected panel to a group";
        addToGroupBtn.Click += (_, _) => AddPanelToGroup(); groupRow.Children.Add(addToGroupBtn);
        var deleteGroupBtn = MakeSmallButton("Del Group"); deleteGroupBtn.Click += (_, _) => DeleteSelectedGroup(); groupRow.Children.Add(deleteGroupBtn);
        dock.Children.Add(groupRow);

        // import/export - a part-finished panel moves between PCs as one file
        var shareRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(8, 0, 8, 4)
        };
        // Docked last of the bottom rows, so it sits just below the list and above the group row.
        DockPanel.SetDock(shareRow, Dock.Bottom);
        var exportBtn = MakeSmallButton("Export");
        exportBtn.ToolTip = "Save this panel to a file you can share, with its images and custom gauges";
        exportBtn.Click += (_, _) => ExportPanel();
        shareRow.Children.Add(exportBtn);
        var importBtn = MakeSmallButton("Import");
        importBtn.ToolTip = "Add a panel from a shared .hcpanel file";
        importBtn.Click += (_, _) => ImportPanel();
        shareRow.Children.Add(importBtn);
        var buildScriptBtn = MakeSmallButton("Build From Script");
        buildScriptBtn.ToolTip = "Build a panel from a panel script";
        buildScriptBtn.Click += (_, _) => BuildPanelFromScript();
        buildScriptBtn.Visibility = Visibility.Collapsed;
        shareRow.Children.Add(buildScriptBtn);
        dock.Children.Add(shareRow);

        // AllowDrop lets the drag and drop set up by EnablePanelDrag and EnableGroupDrop take
        // place inside the list.
        _panelList.Background  = Brushes.Transparent;
        _panelList.Foreground  = FgNormal;
        _panelList.BorderThickness   = new Thickness(0);
        _panelList.AllowDrop   = true;
        _panelList.SelectionChanged += (_, _) =>
        {
            // RefreshPanelList raises this flag while it clears and refills the items and sets
            // SelectedIndex, so a rebuild does not trigger a save and reload.
            if (_suppressPanelSelection) return;
            // Only rows tagged with a TouchPanelConfig switch the editor. Group headers are tagged
            // with a TouchPanelGroup, and the UNGROUPED header has no tag, so selecting either
            // changes nothing here.
            if (_panelList.SelectedItem is ListBoxItem { Tag: TouchPanelConfig panel })
            {
                // Picking the panel already loaded leaves the editor as it is and skips the save
                // and reload.
                if (_config is not null && ReferenceEquals(panel, _config))
                    return;
                // This save has to run before _config is reassigned; otherwise the editor's
                // contents would be written into the newly picked panel instead of the one being
                // left.
                SaveUiToConfig();
                _config = panel;
                LoadConfigToUi();
                RebuildCanvas();
            }
        };

        // Added last, so the list fills the height left between the title row and the bottom
        // button rows.
        dock.Children.Add(_panelList);
        bar.Child = dock;

        // a dedicated grip for resizing the list
        var resizeGrip = new Thumb
        {
            Width     = 5,
            Cursor    = Cursors.SizeWE,
            Background = ThemePalette.Bg(38, 38, 38),
            BorderThickness = new Thickness(0),
            ToolTip   = "Drag to resize the panel list"
        };
        // Each drag step adds its horizontal change to the current width. For example, a width of
        // 280 dragged 50 to the right becomes 330, unless that is above PanelListMaxWidth.
        resizeGrip.DragDelta     += (_, e) =>
            bar.Width = Math.Clamp(bar.Width + e.HorizontalChange, PanelListMinWidth, PanelListMaxWidth);
        // The layout is saved once, when the drag ends, rather than on every step. The grip is
        // only visible while the bar is, so the hidden flag passed here is normally false.
        resizeGrip.DragCompleted += (_, _) => SavePanelListLayout(bar.Width, bar.Visibility != Visibility.Visible);

        var expandBtn = new Button
        {
            Content    = "»",
            ToolTip    = "Show the panel list",
            Width      = 20,
            Height     = 20,
            Padding    = new Thickness(0),
            FontSize   = 12,
            Cursor     = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            Margin     = new Thickness(0, 6, 0, 0)
        };
        // A narrow 24-wide strip holding the expand button; it is shown in place of the bar and
        // grip while the list is hidden.
        var expandStrip = new Border
        {
            Background      = BgCard,
            BorderBrush     = BdCard,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Width           = 24,
            Child           = expandBtn,
            ToolTip         = "Panel list (hidden)"
        };

        // LastChildFill is off so the last child, the strip, is not stretched over the rest of the
        // row. All three children stay at their own widths on the left.
        var row = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(bar,       Dock.Left);
        DockPanel.SetDock(resizeGrip, Dock.Left);
        DockPanel.SetDock(expandStrip, Dock.Left);
        row.Children.Add(bar);
        row.Children.Add(resizeGrip);
        row.Children.Add(expandStrip);

        // remembered from last time
        double savedWidth = 280;
        // These defaults apply when the settings cannot be read or hold no width.
        bool savedHidden = false;
        // Any failure while reading settings is swallowed, leaving the defaults above in place.
        try
        {
            var saved = HangarControl.Services.Caching.SettingsCache.Instance.GetUiSettings();
            // A stored width of 0 or less counts as never saved and keeps the 280 default, instead
            // of being clamped up to the minimum.
            if (saved.TouchPanelListWidth > 0) savedWidth = saved.TouchPanelListWidth;
            savedHidden = saved.TouchPanelListHidden;
        }
        catch { }
        // Clamping keeps a stored width that is out of range from sizing the bar outside
        // PanelListMinWidth..PanelListMaxWidth.
        bar.Width = Math.Clamp(savedWidth, PanelListMinWidth, PanelListMaxWidth);
        // This call also saves the layout, but SavePanelListLayout returns early when the values
        // match what is already stored.
        ApplyPanelListVisibility(savedHidden);

        collapseBtn.Click += (_, _) => ApplyPanelListVisibility(true);
        expandBtn.Click   += (_, _) => ApplyPanelListVisibility(false);

        return row;

        // Hide/show the panel list and its grip; the narrow strip stands in while it is hidden.
        void ApplyPanelListVisibility(bool hidden)
        {
            bar.Visibility         = hidden ? Visibility.Collapsed : Visibility.Visible;
            resizeGrip.Visibility  = hidden ? Visibility.Collapsed : Visibility.Visible;
            expandStrip.Visibility = hidden ? Visibility.Visible  : Visibility.Collapsed;
            // Every hide or show is saved straight away, together with the bar's current width.
            SavePanelListLayout(bar.Width, hidden);
        }
    }

    /// <summary>
    /// Reads the stored UI settings and writes them back only when something changed. The width
    /// counts as unchanged within half a pixel: a stored 280.2 against 280 gives a difference of
    /// 0.2 &lt; 0.5, so nothing is written if the hidden flag also matches.
    /// </summary>
    private static void SavePanelListLayout(double width, bool hidden)
    {
        // Failures are swallowed so that saving the layout never interrupts the window.
        try
        {
            var cache = HangarControl.Services.Caching.SettingsCache.Instance;
            var ui = cache.GetUiSettings();
            if (Math.Abs(ui.TouchPanelListWidth - width) < 0.5 && ui.TouchPanelListHidden == hidden) return;
            ui.TouchPanelListWidth  = width;
            ui.TouchPanelListHidden = hidden;
            cache.SaveUiSettings(ui);
        }
        catch { }
    }

    /// <summary>Expand or collapse a group, and keep it selected while doing it.</summary>
    private void ToggleGroupCollapsed(TouchPanelGroup group)
    {
        // The new collapsed state is saved for all groups before the list is rebuilt from it.
        group.Collapsed = !group.Collapsed;
        TouchPanelStore.SaveAllGroups(_allGroups);
        // RefreshPanelList selects the header of this group. The finally clears the field even if
        // the rebuild throws, so later refreshes do not select it again.
        _selectedGroupAfterRefresh = group;
        try { RefreshPanelList(); }
        finally { _selectedGroupAfterRefresh = null; }
    }

    /// <summary>
    /// Rebuilds every row. listIndex always holds the index the next added row will get, so it must
    /// go up for every item added, headers included, for selectIndex to point at the right row.
    /// </summary>
    private void RefreshPanelList()
    {
        _suppressPanelSelection = true;
        _panelList.Items.Clear();

        // Collects the id of every panel that belongs to any group, including collapsed ones, so
        // that hidden members do not show up again under UNGROUPED.
        var panelsInGroups = new HashSet<Guid>();
        // Group attachment is read fresh from the store on each rebuild, unlike panel attachment,
        // which uses the in-memory _profileRefs.
        var profileGroupRefs = TouchPanelStore.LoadProfileGroupRefs(_profileId);
        int listIndex = 0;
        int selectIndex = -1;
        int groupSelectIndex = -1;

        foreach (var group in _allGroups)
        {
            bool attached = profileGroupRefs.Contains(group.Id);
            var headerPanel = new StackPanel { Orientation = Orientation.Horizontal };

            // The toggle is its own element; handling its click keeps the
            // list item underneath from taking it as a selection.
            var chevron = new TextBlock
            {
                Text = group.Collapsed ? "▶" : "▼",
                Width = 16,
                Cursor = Cursors.Hand,
                ToolTip = group.Collapsed ? "Expand group" : "Collapse group",
                Background = Brushes.Transparent
            };
            // This group is captured by both the chevron click and the header double-click
            // handlers below.
            var toggleGroup = group;
            chevron.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                ToggleGroupCollapsed(toggleGroup);
            };
            headerPanel.Children.Add(chevron);

            // A collapsed group shows its member count, e.g. "Left  (3)" for three ids. The count
            // is PanelIds.Count, so it includes ids whose panel is not in _allPanels.
            var nameText = new TextBlock
            {
                Text = group.Name + (group.Collapsed ? $"  ({group.PanelIds.Count})" : "")
            };
            headerPanel.Children.Add(nameText);

            // Attached groups are drawn in the accent colour, and unattached ones dim.
            var groupItem = new ListBoxItem
            {
                Content    = headerPanel,
                Foreground = attached ? Accent : FgDim,
                Background = Brushes.Transparent,
                Padding    = new Thickness(4, 4, 4, 2),
                FontWeight = FontWeights.SemiBold,
                FontSize   = 12,
                Tag        = group,
                // must stay hit-testable - panels drop onto the header item
                IsHitTestVisible = true
            };
            // Double-click toggles collapse too, on any part of the row
            groupItem.MouseDoubleClick += (_, e) =>
            {
                e.Handled = true;
                ToggleGroupCollapsed(toggleGroup);
            };
            EnableGroupDrop(groupItem, group);
            _panelList.Items.Add(groupItem);

            // Notes the row index of the group just toggled, so that its header can take the
            // selection at the end.
            if (group == _selectedGroupAfterRefresh)
                groupSelectIndex = listIndex;
            listIndex++;

            foreach (var panelId in group.PanelIds)
            {
                panelsInGroups.Add(panelId);
                // The id is recorded before the collapsed check, so members of a collapsed group
                // are still kept out of the ungrouped list.
                if (group.Collapsed) continue;
                var panel = _allPanels.FirstOrDefault(p => p.Id == panelId);
                // Ids with no matching panel in _allPanels are skipped without a row.
                if (panel is null) continue;
                bool isAttached = _profileRefs.Contains(panel.Id);
                // Disabled takes priority over detached in the suffix. A panel that is both gets "
                // (disabled)", but still gets the detached colour, because the colour is chosen by
                // isAttached first.
                string suffix = !panel.Enabled ? " (disabled)" : !isAttached ? " (detached)" : "";
                // The four-space indent marks a group member; UpdatePanelListName uses the same
                // indent when it renames a row.
                var item = new ListBoxItem
                {
                    Content    = "    " + panel.Name + suffix,
                    Foreground = isAttached
                        ? (panel.Enabled ? FgNormal : FgDim)
                        : new SolidColorBrush(Color.FromRgb(0x55, 0x44, 0x33)),
                    Background = Brushes.Transparent,
                    Padding    = new Thickness(16, 3, 4, 3),
                    Tag        = panel
                };
                EnablePanelDrag(item, panel);
                _panelList.Items.Add(item);

                // A panel listed in more than one group gets a row in each, and selectIndex ends
                // at its last row.
                if (panel == _config) selectIndex = listIndex;
                listIndex++;
            }
        }

        // Panels not in any group appear under an "Ungrouped" header
        var ungrouped = _allPanels.Where(p => !panelsInGroups.Contains(p.Id)).ToList();
        // The UNGROUPED header is added only when at least one group exists; without groups, every
        // panel is listed plainly with no header.
        if (ungrouped.Count > 0 && _allGroups.Count > 0)
        {
            var header = new ListBoxItem
            {
                Content    = "UNGROUPED",
                Foreground = FgDim,
                Background = Brushes.Transparent,
                Padding    = new Thickness(4, 6, 4, 2),
                FontSize   = 10,
                IsHitTestVisible = false
            };
            _panelList.Items.Add(header);
            // The header takes a list index, so the counter has to go up to keep later row indices
            // correct.
            listIndex++;
        }

        foreach (var panel in ungrouped)
        {
            bool isAttached = _profileRefs.Contains(panel.Id);
            string suffix = !panel.Enabled ? " (disabled)" : !isAttached ? " (detached)" : "";
            // Ungrouped rows use the same suffix and colour rules as group members, but have no
            // indent.
            var item = new ListBoxItem
            {
                Content    = panel.Name + suffix,
                Foreground = isAttached
                    ? (panel.Enabled ? FgNormal : FgDim)
                    : new SolidColorBrush(Color.FromRgb(0x55, 0x44, 0x33)),
                Background = Brushes.Transparent,
                Padding    = new Thickness(8, 4, 8, 4),
                Tag        = panel
            };
            EnablePanelDrag(item, panel);
            _panelList.Items.Add(item);

            if (panel == _config) selectIndex = listIndex;
            listIndex++;
        }

        // A just-toggled group header takes the selection
        if (groupSelectIndex >= 0)
            selectIndex = groupSelectIndex;

        // With nothing to select, no row is selected after Items.Clear. Setting SelectedIndex
        // while the flag is still up keeps this change from reloading the editor.
        if (selectIndex >= 0)
            _panelList.SelectedIndex = selectIndex;

        _suppressPanelSelection = false;
    }

    /// <summary>
    /// Updates only the text of the first row whose tag is _config, using the same suffix and
    /// indent rules as RefreshPanelList. It does not rebuild the list, and it changes nothing if
    /// the panel has no row, for example inside a collapsed group.
    /// </summary>
    private void UpdatePanelListName()
    {
        foreach (var item in _panelList.Items)
        {
            if (item is ListBoxItem li && li.Tag == _config)
            {
                bool isAttached = _profileRefs.Contains(_config.Id);
                string suffix = !_config.Enabled ? " (disabled)" : !isAttached ? " (detached)" : "";
                bool inGroup = _allGroups.Any(g => g.PanelIds.Contains(_config.Id));
                li.Content = (inGroup ? "    " : "") + _config.Name + suffix;
                break;
            }
        }
    }

    // ── Panel management ─────────────────────────────────────────────────────
    private void AddPanel()
    {
        // Pending pane edits and the editor state are committed to the current panel before a new
        // panel replaces it.
        CommitPaneEditor();
        SaveUiToConfig();
        // The name comes from the count: with three panels the new one is "Touch Panel 4". The
        // port comes from TouchPanelStore.GetNextPort.
        var panel = new TouchPanelConfig
        {
            Name = $"Touch Panel {_allPanels.Count + 1}",
            Port = TouchPanelStore.GetNextPort()
        };
        ApplyDefaultGridSize(panel);
        // Every new panel starts with one page, and _currentPageIndex is set to 0 to match it.
        panel.Pages.Add(new TouchPanelPage { Name = "Page 1", PageIndex = 0 });
        _allPanels.Add(panel);
        // The new panel is saved to the global list but is not added to _profileRefs here, unlike
        // import and Build From Script.
        TouchPanelStore.SaveAllGlobal(_allPanels);
        _config = panel;
        _currentPageIndex = 0;
        LoadConfigToUi();
        RebuildCanvas();
    }

    private void CopyPanel()
    {
        CommitPaneEditor();
        SaveUiToConfig();
        // A JSON round trip with the _json options gives a deep copy. Because it runs after
        // SaveUiToConfig, the copy carries the latest edits.
        var json = JsonSerializer.Serialize(_config, _json);
        var clone = JsonSerializer.Deserialize<TouchPanelConfig>(json, _json);
        if (clone is null) return;

        // The panel, each page, each layer and each widget get new ids, so the copy shares no ids
        // with the original. The copy also gets a new name and the next free port.
        clone.Id   = Guid.NewGuid();
        clone.Name = _config.Name + " (Copy)";
        clone.Port = TouchPanelStore.GetNextPort();
        foreach (var page in clone.Pages)
        {
            page.Id = Guid.NewGuid();
            // The map is built per page, because a widget's LayerId refers to a layer on its own
            // page.
            var layerMap = new Dictionary<Guid, Guid>();
            foreach (var layer in page.Layers)
            {
                var oldId = layer.Id;
                layer.Id = Guid.NewGuid();
                layerMap[oldId] = layer.Id;
            }
            foreach (var widget in page.Widgets)
            {
                widget.Id = Guid.NewGuid();
                // Each widget's LayerId is pointed at the new id of the same layer. A widget whose
                // LayerId matches no layer on its page keeps the value it had.
                if (layerMap.TryGetValue(widget.LayerId, out var newLayerId))
                    widget.LayerId = newLayerId;
            }
        }

        _allPanels.Add(clone);
        TouchPanelStore.SaveAllGlobal(_allPanels);
        _config = clone;
        _currentPageIndex = 0;
        LoadConfigToUi();
        RebuildCanvas();
    }

    // ── Import/export ────────────────────────────────────────────────────────
    // A part-finished panel is worth sharing: one panel travels as one file.
    private void ExportPanel()
    {
        // The panel is saved first so that the exported file contains the current edits.
        CommitPaneEditor();
        SaveUiToConfig();
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title      = "Export Touch Panel",
            Filter     = "HangarControl Touch Panel (*.hcpanel)|*.hcpanel",
            DefaultExt = ".hcpanel",
            FileName   = TouchPanelShareService.SuggestedFileName(_config.Name)
        };
        // A dialog result of false or null both count as cancel, and nothing is written.
        if (!dlg.ShowDialog(this).GetValueOrDefault()) return;

        try
        {
            // Any exception from the export is shown to the user with its message instead of being
            // rethrown.
            TouchPanelShareService.Export(_config, dlg.FileName);
            CustomMessageBox.Show(this,
                $"'{_config.Name}' was exported.\n\n" +
                "Its images and any custom gauges it uses are included in the file.",
                "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(this, $"The panel could not be exported.\n\n{ex.Message}",
                "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ImportPanel()
    {
        CommitPaneEditor();
        SaveUiToConfig();
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Import Touch Panel",
            Filter = "HangarControl Touch Panel (*.hcpanel)|*.hcpanel"
        };
        // A dialog result of false or null both count as cancel.
        if (!dlg.ShowDialog(this).GetValueOrDefault()) return;

        TouchPanelShareService.ImportResult result;
        try
        {
            // If the import throws, the user sees the error and nothing is added or attached.
            result = TouchPanelShareService.Import(dlg.FileName);
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(this, $"The panel could not be imported.\n\n{ex.Message}",
                "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The imported panel is added to the global list, attached to this profile if it is not
        // already, and then made the current panel.
        var panel = result.Panel;
        _allPanels.Add(panel);
        TouchPanelStore.SaveAllGlobal(_allPanels);

        // attach, so there is somewhere to listen for it
        if (!_profileRefs.Contains(panel.Id))
        {
            _profileRefs.Add(panel.Id);
            TouchPanelStore.SaveProfileRefs(_profileId, _profileRefs);
        }

        _config = panel;
        _currentPageIndex = 0;
        LoadConfigToUi();
        RebuildCanvas();

        var msg = $"'{panel.Name}' was imported and attached to this profile.\n\n" +
                  "It starts disabled. Turn on Enabled when you are ready to use it.";
        // Each note from the import is added to the message as its own paragraph.
        if (result.Notes.Count > 0)
            msg += "\n\n" + string.Join("\n\n", result.Notes);

        CustomMessageBox.Show(this, msg, "TouchPanel",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Build a panel from a panel script - write the layout, check it, build it.</summary>
    private void BuildPanelFromScript()
    {
        CommitPaneEditor();
        SaveUiToConfig();
        var dlg = new PanelScriptDialog { Owner = this };
        // Returns when the dialog is cancelled or gives no built panel.
        if (dlg.ShowDialog() != true || dlg.Result?.Panel is null) return;
        var build = dlg.Result;

        // Commit runs before the panel is added, so a failed commit leaves the panel list and
        // profile unchanged.
        try { PanelScriptBuilder.Commit(build); }
        catch (Exception ex)
        {
            CustomMessageBox.Show(this, $"The panel could not be built.\n\n{ex.Message}",
                "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var panel = build.Panel;
        _allPanels.Add(panel);
        TouchPanelStore.SaveAllGlobal(_allPanels);

        if (!_profileRefs.Contains(panel.Id))
        {
            _profileRefs.Add(panel.Id);
            TouchPanelStore.SaveProfileRefs(_profileId, _profileRefs);
        }

        _config = panel;
        _currentPageIndex = 0;
        // Clears the active layer, so it does not point at a layer of the panel that was loaded
        // before.
        _activeLayerId = Guid.Empty;
        LoadConfigToUi();
        RebuildCanvas();

        // The plural follows the count: 1 gives "1 control", 5 gives "5 controls". The two
        // messages below use the same rule.
        var msg = $"'{panel.Name}' was built with {build.ControlsBuilt} control{(build.ControlsBuilt == 1 ? "" : "s")} and attached to this profile.\n\n" +
                  "It starts disabled. Check it over, then turn on Enabled when you are ready to use it.";
        if (build.ControlsUnbound > 0)
            msg += $"\n\n{build.ControlsUnbound} control{(build.ControlsUnbound == 1 ? " has" : "s have")} nothing bound yet. Click {(build.ControlsUnbound == 1 ? "it" : "them")} to bind.";
        if (build.LayoutFixes.Count > 0)
            msg += $"\n\nThe layout was tidied in {build.LayoutFixes.Count} place{(build.LayoutFixes.Count == 1 ? "" : "s")}. If something landed somewhere odd, move it in the designer or turn that clean up off in Build From Script and build again.";

        CustomMessageBox.Show(this, msg, "TouchPanel",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void DeletePanel()
    {
        // Finds every group that lists this panel, both for the warning message and for the log
        // entry.
        var memberGroups = _allGroups
            .Where(g => g.PanelIds.Contains(_config.Id))
            .ToList();

        var message = $"Permanently delete panel '{_config.Name}'?\n\nThis cannot be undone.";
        // The groups are listed in the message only when more than one group contains the panel.
        if (memberGroups.Count > 1)
        {
            message += $"\n\nThis panel is used by {memberGroups.Count} groups:\n" +
                       string.Join("\n", memberGroups.Select(g => "  • " + g.Name)) +
                       "\n\nAll of them will lose this panel and open to a blank canvas.";
        }

        if (CustomMessageBox.Show(this, message,
                "Delete Panel", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        HangarControl.App.Logger?.LogWarning(nameof(TouchPanelStore), "TPS-PNL-DEL", $"Deleting panel '{_config.Name}' ({_config.Id}). Referenced by {memberGroups.Count} group(s): [{string.Join(", ", memberGroups.Select(g => g.Name))}]");
        // Group membership and the profile reference are removed and saved before the panel itself
        // is taken out of the global list.
        foreach (var g in _allGroups) g.PanelIds.Remove(_config.Id);
        TouchPanelStore.SaveAllGroups(_allGroups);

        _profileRefs.Remove(_config.Id);
        TouchPanelStore.SaveProfileRefs(_profileId, _profileRefs);

        // Stop it listening - and drop its units - before deleting.
        TouchPanelRuntime.Instance.StopPanel(_config.Id, closeLocalWindow: true);

        _allPanels.Remove(_config);
        TouchPanelStore.SaveAllGlobal(_allPanels);
        // After the delete, the first remaining panel becomes current; if none remain,
        // CreateDefaultPanel supplies the panel.
        _config = _allPanels.Count > 0 ? _allPanels[0] : CreateDefaultPanel();
        _currentPageIndex = 0;
        LoadConfigToUi();
        RebuildCanvas();
    }

    /// <summary>
    /// When the current panel is attached, this only offers to detach it. When it is not attached,
    /// it offers a permanent delete that follows the same steps as DeletePanel, without the group
    /// list or the log entry.
    /// </summary>
    private void RemovePanel()
    {
        if (_allPanels.Count == 0) return;
        if (_profileRefs.Contains(_config.Id))
        {
            var result = CustomMessageBox.Show(this,
                $"'{_config.Name}' is attached to this profile.\n\n" +
                $"Yes: Detach from this profile (panel is kept).\nNo: Cancel.",
                "TouchPanel", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                _profileRefs.Remove(_config.Id);
                TouchPanelStore.SaveProfileRefs(_profileId, _profileRefs);
                // After a detach, only the list is rebuilt; the same panel stays loaded in the
                // editor.
                RefreshPanelList();
            }
        }
        else
        {
            var result = CustomMessageBox.Show(this,
                $"Permanently delete panel '{_config.Name}'?",
                "TouchPanel", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            foreach (var g in _allGroups) g.PanelIds.Remove(_config.Id);
            TouchPanelStore.SaveAllGroups(_allGroups);
            TouchPanelRuntime.Instance.StopPanel(_config.Id, closeLocalWindow: true);
            _allPanels.Remove(_config);
            TouchPanelStore.SaveAllGlobal(_allPanels);
            _config = _allPanels.Count > 0 ? _allPanels[0] : CreateDefaultPanel();
            _currentPageIndex = 0;
            LoadConfigToUi();
            RebuildCanvas();
        }
    }

    /// <summary>
    /// With a group header selected, this attaches the group. Otherwise it attaches the current
    /// panel. Either way, MovePortClashesInThisProfile is then called for the panels that were
    /// newly attached.
    /// </summary>
    private void AttachPanel()
    {
        // If the selected item is a group, attach the group instead
        if (_panelList.SelectedItem is ListBoxItem { Tag: TouchPanelGroup group })
        {
            if (TouchPanelStore.LoadProfileGroupRefs(_profileId).Contains(group.Id))
            {
                CustomMessageBox.Show(this, $"Group '{group.Name}' is already attached to this profile.",
                    "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A snapshot of the refs taken before the group is attached, so that the newly
            // attached panels can be worked out afterwards.
            var before = new HashSet<Guid>(_profileRefs);
            TouchPanelStore.AttachGroupToProfile(_profileId, group.Id);
            // Re-resolve before refreshing: attaching may re-home a member
            // panel's port, and the rows below render _profileRefs' state.
            _profileRefs = TouchPanelStore.LoadProfileRefs(_profileId);
            // The newly attached ids are the reloaded refs minus the snapshot. For example, before
            // {A} and after {A, B, C} gives [B, C].
            MovePortClashesInThisProfile(_profileRefs.Where(id => !before.Contains(id)).ToList());
            RefreshPanelList();
            return;
        }
        // The refs are reloaded from the store before the check, so both the check and the save
        // below start from the stored state.
        _profileRefs = TouchPanelStore.LoadProfileRefs(_profileId);
        if (_profileRefs.Contains(_config.Id))
        {
            CustomMessageBox.Show(this, $"'{_config.Name}' is already attached to this profile.",
                "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _profileRefs.Add(_config.Id);
        TouchPanelStore.SaveProfileRefs(_profileId, _profileRefs);
        MovePortClashesInThisProfile(new[] { _config.Id });
        RefreshPanelList();
    }
}
