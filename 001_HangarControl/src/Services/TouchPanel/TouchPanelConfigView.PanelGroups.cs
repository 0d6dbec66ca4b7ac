/*
 * Manages panel groups in the touch panel configuration window: detaching a panel or group from
 * the current profile, moving panels between groups by drag and drop, creating groups, adding the
 * edited panel to a group, and deleting groups with or without their exclusive panels. The methods
 * share the window's cached lists (_allGroups, _allPanels, _profileRefs) and the edited panel
 * _config; each change is written through TouchPanelStore and then followed by RefreshPanelList.
 * Dragging has two paths: a local WPF drag carries the panel Id as a string to a group header's
 * Drop handler, while a remote-pointer drag records the Id and is resolved when RemotePointer
 * raises DragEnded, by hit-testing the headers registered in _groupDropTargets. The grid-size
 * helpers keep the last-used row and column counts as defaults for new panels.
 */
using System.Linq;

namespace HangarControl.Services.TouchPanel
{
    public partial class TouchPanelConfigView : System.Windows.Window
    {
        /// <summary>
        /// With a group header selected, the group is detached from the profile's group references;
        /// otherwise the edited panel is detached from the profile's panel references. In both
        /// cases an item that is not attached only produces an information message.
        /// </summary>
        private void DetachPanel()
        {
            if (_panelList.SelectedItem is global::System.Windows.Controls.ListBoxItem selItem && selItem.Tag is global::HangarControl.Services.TouchPanel.TouchPanelGroup selGroup)
            {
                // The check reads the group references from the store rather than from cached
                // state.
                var profileGroups = global::HangarControl.Services.TouchPanel.TouchPanelStore.LoadProfileGroupRefs(_profileId);
                if (!profileGroups.Contains(selGroup.Id))
                {
                    global::HangarControl.Views.CustomMessageBox.Show(
                        this,
                        $"Group '{selGroup.Name}' is not attached to this profile.",
                        "TouchPanel",
                        global::System.Windows.MessageBoxButton.OK,
                        global::System.Windows.MessageBoxImage.Information);
                    return;
                }
                global::HangarControl.Services.TouchPanel.TouchPanelStore.DetachGroupFromProfile(_profileId, selGroup.Id);
                // _profileRefs is re-read so the cached panel list matches the stored one before
                // the list is rebuilt.
                _profileRefs = global::HangarControl.Services.TouchPanel.TouchPanelStore.LoadProfileRefs(_profileId);
                RefreshPanelList();
                return;
            }
            // Reloading before the membership check means the decision and the later save both
            // rest on the stored list, not on a cached copy.
            _profileRefs = global::HangarControl.Services.TouchPanel.TouchPanelStore.LoadProfileRefs(_profileId);
            if (!_profileRefs.Contains(_config.Id))
            {
                global::HangarControl.Views.CustomMessageBox.Show(
                    this,
                    $"'{_config.Name}' is not attached to this profile.",
                    "TouchPanel",
                    global::System.Windows.MessageBoxButton.OK,
                    global::System.Windows.MessageBoxImage.Information);
                return;
            }
            _profileRefs.Remove(_config.Id);
            global::HangarControl.Services.TouchPanel.TouchPanelStore.SaveProfileRefs(_profileId, _profileRefs);
            RefreshPanelList();
        }
        private void EnablePanelDrag(global::System.Windows.Controls.ListBoxItem item, global::HangarControl.Services.TouchPanel.TouchPanelConfig panel)
        {
            // A remote-pointer drag records the panel Id only while _remoteDragPanel is null, so
            // holding the button across many MouseMove events subscribes OnRemotePanelDrop to
            // DragEnded once. A local drag passes the Id as a string, which the Drop handler in
            // EnableGroupDrop parses back.
            item.MouseMove += (s, e) =>
            {
                if (global::HangarControl.Services.Remote.RemotePointer.Active)
                {
                    if (global::HangarControl.Services.Remote.RemotePointer.LeftDown && _remoteDragPanel == null)
                    {
                        _remoteDragPanel = panel.Id;
                        global::HangarControl.Services.Remote.RemotePointer.DragEnded += OnRemotePanelDrop;
                    }
                    // While the remote pointer is active the local DoDragDrop path is skipped even
                    // when its button is not down.
                    return;
                }
                if (e.LeftButton == global::System.Windows.Input.MouseButtonState.Pressed)
                    global::System.Windows.DragDrop.DoDragDrop(item, panel.Id.ToString(), global::System.Windows.DragDropEffects.Move);
            };
        }
        /// <summary>
        /// Unsubscribing and clearing _remoteDragPanel first makes each remote drag end in at most
        /// one drop and lets the next MouseMove start a new drag.
        /// </summary>
        private void OnRemotePanelDrop()
        {
            global::HangarControl.Services.Remote.RemotePointer.DragEnded -= OnRemotePanelDrop;
            var panelId = _remoteDragPanel;
            _remoteDragPanel = null;
            if (panelId == null)
                return;
            // The loop walks a copy, so changes to the target list while a move runs cannot
            // disturb it; the first header under the pointer wins.
            foreach (var t in _groupDropTargets.ToList())
            {
                var item = t.Item1;
                var group = t.Item2;
                if (!item.IsVisible)
                    continue;
                // PointFromScreen throws for a visual that is not connected to a
                // PresentationSource, so such headers are skipped.
                if (global::System.Windows.PresentationSource.FromVisual(item) == null)
                    continue;
                var p = item.PointFromScreen(global::HangarControl.Services.Remote.RemotePointer.ScreenPx);
                // The hit area is half-open: for a header 200 by 30, a local point of (50, 30)
                // misses because 30 is not below ActualHeight.
                if (p.X < 0 || p.Y < 0 || p.X >= item.ActualWidth || p.Y >= item.ActualHeight)
                    continue;
                MovePanelToGroup(panelId.Value, group);
                return;
            }
        }
        /// <summary>
        /// The panel is removed from every group whose Id differs from the target and added to the
        /// target if missing; nothing is saved when neither step changed anything. Example: a panel
        /// in A and B dropped on B leaves B alone, removes it from A and saves; dropping it on B
        /// again saves nothing.
        /// </summary>
        private void MovePanelToGroup(global::System.Guid panelId, global::HangarControl.Services.TouchPanel.TouchPanelGroup group)
        {
            var changed = false;
            foreach (var g in _allGroups)
            {
                if (g.Id != group.Id && g.PanelIds.Remove(panelId))
                    changed = true;
            }
            if (!group.PanelIds.Contains(panelId))
            {
                group.PanelIds.Add(panelId);
                changed = true;
            }
            if (changed)
            {
                global::HangarControl.Services.TouchPanel.TouchPanelStore.SaveAllGroups(_allGroups);
                RefreshPanelList();
            }
        }

        private void EnableGroupDrop(global::System.Windows.Controls.ListBoxItem item, global::HangarControl.Services.TouchPanel.TouchPanelGroup group)
        {
            // Headers that are neither connected nor loaded are pruned before the new item is
            // added, so the new header, which may not be loaded yet, is not removed with them.
            _groupDropTargets.RemoveAll(t => global::System.Windows.PresentationSource.FromVisual(t.Item1) == null && !t.Item1.IsLoaded);
            _groupDropTargets.Add((item, group));
            item.AllowDrop = true;
            item.DragEnter += (s, e) =>
            {
                // Only string data is accepted; the header is tinted while such a drag hovers, and
                // the tint is cleared on leave or drop.
                if (e.Data.GetDataPresent(global::System.Windows.DataFormats.StringFormat))
                {
                    item.Background = global::HangarControl.Helpers.ThemePalette.Ov(40, 0xC0, 0x40, 0x00);
                    e.Effects = global::System.Windows.DragDropEffects.Move;
                }
                else
                {
                    e.Effects = global::System.Windows.DragDropEffects.None;
                }
                e.Handled = true;
            };
            item.DragLeave += (s, e) => item.Background = global::System.Windows.Media.Brushes.Transparent;
            item.Drop += (s, e) =>
            {
                item.Background = global::System.Windows.Media.Brushes.Transparent;
                // Text that is not a Guid is ignored, but the event is still marked handled.
                if (e.Data.GetDataPresent(global::System.Windows.DataFormats.StringFormat) &&
                    global::System.Guid.TryParse(e.Data.GetData(global::System.Windows.DataFormats.StringFormat) as string, out var dropPanelId))
                {
                    MovePanelToGroup(dropPanelId, group);
                }
                e.Handled = true;
            };
        }
        /// <summary>
        /// Cancelling the prompt or entering only whitespace creates nothing; the name is trimmed,
        /// and an existing group with the same name does not block creation.
        /// </summary>
        private void CreateGroup()
        {
            var dlg = new global::HangarControl.Views.TextPromptDialog
            {
                Owner = this,
                Title = "New Panel Group",
                Prompt = "Group name:",
                InputText = "New Group"
            };
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.InputText))
                return;
            var group = new global::HangarControl.Services.TouchPanel.TouchPanelGroup { Name = dlg.InputText.Trim() };
            _allGroups.Add(group);
            global::HangarControl.Services.TouchPanel.TouchPanelStore.SaveAllGroups(_allGroups);
            RefreshPanelList();
        }
        /// <summary>
        /// The prompt lists all group names and starts with the first one. Matching trims the input
        /// and ignores case, so " hangar " selects the group "Hangar", and with duplicate names the
        /// first one in _allGroups is picked.
        /// </summary>
        private void AddPanelToGroup()
        {
            if (_allGroups.Count == 0)
            {
                global::HangarControl.Views.CustomMessageBox.Show(this, "Create a group first.", "TouchPanel", global::System.Windows.MessageBoxButton.OK, global::System.Windows.MessageBoxImage.Information);
                return;
            }
            var names = _allGroups.Select(g => g.Name).ToList();
            var picker = new global::HangarControl.Views.TextPromptDialog
            {
                Owner = this,
                Title = "Add to Group",
                Prompt = $"Type group name to add '{_config.Name}' to:\n\n{string.Join("\n", names.Select((n, i) => $"  {n}"))}",
                InputText = _allGroups[0].Name
            };
            if (picker.ShowDialog() != true) return;
            var match = _allGroups.FirstOrDefault(g => g.Name.Equals(picker.InputText.Trim(), global::System.StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                global::HangarControl.Views.CustomMessageBox.Show(
                    this,
                    "Group not found.",
                    "TouchPanel",
                    global::System.Windows.MessageBoxButton.OK,
                    global::System.Windows.MessageBoxImage.Warning);
                return;
            }
            // An existing member is not added twice and nothing is saved; a new member expands the
            // group by clearing Collapsed before the save.
            if (!match.PanelIds.Contains(_config.Id))
            {
                match.PanelIds.Add(_config.Id);
                match.Collapsed = false;
                global::HangarControl.Services.TouchPanel.TouchPanelStore.SaveAllGroups(_allGroups);
            }
            RefreshPanelList();
        }
        private void DeleteSelectedGroup()
        {
            global::HangarControl.Services.TouchPanel.TouchPanelGroup? selectedGroup = null;
            if (_panelList.SelectedItem is global::System.Windows.Controls.ListBoxItem li && li.Tag is global::HangarControl.Services.TouchPanel.TouchPanelGroup directGroup)
                selectedGroup = directGroup;
            else if (_panelList.SelectedItem is global::System.Windows.Controls.ListBoxItem { Tag: global::HangarControl.Services.TouchPanel.TouchPanelConfig })
            {
                // A panel belongs to the group header it is listed under; a panel in several
                // groups is listed under each. Ungrouped panels stop at the untagged header.
                int hi = _panelList.SelectedIndex - 1;
                while (hi >= 0 && _panelList.Items[hi] is global::System.Windows.Controls.ListBoxItem { Tag: global::HangarControl.Services.TouchPanel.TouchPanelConfig }) hi--;
                // Example: items [GroupA header, P1, P2] with P2 selected at index 2 step back
                // past P1 to index 0 and resolve GroupA.
                if (hi >= 0 && _panelList.Items[hi] is global::System.Windows.Controls.ListBoxItem { Tag: global::HangarControl.Services.TouchPanel.TouchPanelGroup headerGroup })
                    selectedGroup = headerGroup;
            }
            if (selectedGroup == null)
            {
                global::HangarControl.Views.CustomMessageBox.Show(
                    this,
                    "Select a group header or a panel inside a group.",
                    "TouchPanel",
                    global::System.Windows.MessageBoxButton.OK,
                    global::System.Windows.MessageBoxImage.Information);
                return;
            }
            // Holds every panel Id referenced by any other group, excluding the selected group
            // both by reference and by Id.
            var sharedWithOtherGroups = new global::System.Collections.Generic.HashSet<global::System.Guid>(
                _allGroups
                    .Where(g => !object.ReferenceEquals(g, selectedGroup) && g.Id != selectedGroup.Id)
                    .SelectMany(g => g.PanelIds));
            // Example: a group holding P1, P2 and P3 where P2 is also in group B gives deletable
            // P1 and P3, and keptCount 1. Distinct keeps repeated Ids from being counted twice.
            var deletable = selectedGroup.PanelIds
                .Where(pid => !sharedWithOtherGroups.Contains(pid))
                .Distinct()
                .ToList();
            var keptCount = selectedGroup.PanelIds.Distinct().Count() - deletable.Count;
            var msg = $"Delete group '{selectedGroup.Name}'?\n\n";
            if (deletable.Count > 0)
                msg += $"Yes: Delete group AND {deletable.Count} panel(s) used only by this group.\n";
            else
                msg += "Yes: Delete group only (no panels are used exclusively by it).\n";
            if (keptCount > 0)
                msg += $"      {keptCount} panel(s) are also used by other groups and will be KEPT.\n";
            msg += "No: Ungroup only (panels are kept).\nCancel: Do nothing.";
            // Yes deletes the group and its exclusive panels, No deletes only the group and keeps
            // every panel, and Cancel leaves everything unchanged.
            var dr = global::HangarControl.Views.CustomMessageBox.Show(this, msg, "Delete Group", global::System.Windows.MessageBoxButton.YesNoCancel, global::System.Windows.MessageBoxImage.Question);
            if (dr == global::System.Windows.MessageBoxResult.Cancel)
                return;
            if (dr == global::System.Windows.MessageBoxResult.Yes)
            {
                foreach (var pid in deletable)
                {
                    // Each deleted panel's runtime is stopped with its local window closed; a
                    // failure there is ignored so the remaining deletions still run.
                    try { global::HangarControl.Services.TouchPanel.TouchPanelRuntime.Instance.StopPanel(pid, closeLocalWindow: true); } catch { }
                    _allPanels.RemoveAll(p => p.Id == pid);
                    _profileRefs.Remove(pid);
                }
                // Panels and profile references are saved only when at least one panel was
                // removed.
                if (deletable.Count > 0)
                {
                    global::HangarControl.Services.TouchPanel.TouchPanelStore.SaveAllGlobal(_allPanels);
                    global::HangarControl.Services.TouchPanel.TouchPanelStore.SaveProfileRefs(_profileId, _profileRefs);
                }

                if (global::HangarControl.App.Logger is { } log)
                {
                    log.LogWarning(nameof(TouchPanelStore), "TPS-GRP-DEL",
                        $"Deleted group '{selectedGroup.Name}' ({selectedGroup.Id}) with panels. " +
                        $"Deleted panel ids: [{string.Join(", ", deletable)}]. " +
                        $"Kept {keptCount} panel(s) still referenced by other groups.");
                }
            }
            else
            {
                if (global::HangarControl.App.Logger is { } log)
                {
                    log.LogWarning(nameof(TouchPanelStore), "TPS-GRP-DEL",
                        $"Deleted group '{selectedGroup.Name}' ({selectedGroup.Id}) - ungroup only, panels kept.");
                }
            }
            // Both Yes and No reach this point: the group leaves the global list, and the
            // profile's group references are saved only if they held it.
            _allGroups.Remove(selectedGroup);
            global::HangarControl.Services.TouchPanel.TouchPanelStore.SaveAllGroups(_allGroups);
            var groupRefs = global::HangarControl.Services.TouchPanel.TouchPanelStore.LoadProfileGroupRefs(_profileId);
            if (groupRefs.Remove(selectedGroup.Id))
                global::HangarControl.Services.TouchPanel.TouchPanelStore.SaveProfileGroupRefs(_profileId, groupRefs);
            // When the edited panel was among those deleted, editing switches to the first
            // remaining panel, or to a newly created and saved default panel, starting on page 0.
            if (!_allPanels.Contains(_config))
            {
                _config = _allPanels.Count > 0 ? _allPanels[0] : CreateDefaultPanel();
                _currentPageIndex = 0;
                LoadConfigToUi();
            }
            RefreshPanelList();
            RebuildCanvas();
        }

        /// <summary>
        /// Stores the grid size typed for the edited panel as the default for new panels; it does
        /// nothing while a configuration is being loaded, so loading a panel does not overwrite the
        /// defaults.
        /// </summary>
        private void RememberGridSize()
        {
            if (_loadingConfig || _config == null)
                return;
            try
            {
                var cache = global::HangarControl.Services.Caching.SettingsCache.Instance;
                // Unparseable text falls back to 4 rows and 6 columns, and numbers are clamped to
                // 1..50, so "80" stores 50 and "0" stores 1.
                var rows = int.TryParse(_txtGridRows.Text, out var r) ? global::System.Math.Clamp(r, 1, 50) : 4;
                var cols = int.TryParse(_txtGridCols.Text, out var c) ? global::System.Math.Clamp(c, 1, 50) : 6;
                var settings = cache.GetUiSettings();
                // Settings are written only when the values differ from those already stored; any
                // exception in reading or saving is swallowed.
                if (settings.TouchPanelDefaultGridRows == rows && settings.TouchPanelDefaultGridColumns == cols)
                    return;
                settings.TouchPanelDefaultGridRows = rows;
                settings.TouchPanelDefaultGridColumns = cols;
                cache.SaveUiSettings(settings);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A stored value of zero or less leaves the panel's own grid size unchanged; positive
        /// values are clamped to 1..50.
        /// </summary>
        private static void ApplyDefaultGridSize(global::HangarControl.Services.TouchPanel.TouchPanelConfig panel)
        {
            try
            {
                var settings = global::HangarControl.Services.Caching.SettingsCache.Instance.GetUiSettings();
                if (settings.TouchPanelDefaultGridRows > 0)
                    panel.GridRows = global::System.Math.Clamp(settings.TouchPanelDefaultGridRows, 1, 50);
                if (settings.TouchPanelDefaultGridColumns > 0)
                    panel.GridColumns = global::System.Math.Clamp(settings.TouchPanelDefaultGridColumns, 1, 50);
            }
            catch { }
        }

        /// <summary>
        /// Builds a panel with the remembered grid size and one page named "Page 1" at index 0,
        /// then adds it to _allPanels and saves all panels before returning it.
        /// </summary>
        private global::HangarControl.Services.TouchPanel.TouchPanelConfig CreateDefaultPanel()
        {
            var panel = new global::HangarControl.Services.TouchPanel.TouchPanelConfig();
            ApplyDefaultGridSize(panel);
            panel.Pages.Add(new global::HangarControl.Services.TouchPanel.TouchPanelPage { Name = "Page 1", PageIndex = 0 });
            _allPanels.Add(panel);
            global::HangarControl.Services.TouchPanel.TouchPanelStore.SaveAllGlobal(_allPanels);
            return panel;
        }
    }
}
