/*
 * Builds the editor's toolbar and page bar for one touch panel and manages its pages: switching,
 * adding, copying, removing and renaming. Toolbar controls feed the shared _config in two ways.
 * Some wait for lost focus and then call SaveUiToConfig and PushLiveUpdate; others write a field
 * straight away and persist with TouchPanelStore.SaveGlobal. Many handlers check _loadingConfig so
 * that filling the controls in code never saves, starts or stops anything. Every page operation
 * changes _config.Pages and then goes through SwitchToPage. That method closes out the old page,
 * picks a layer on the new one, and rebuilds tabs, layer bar, canvas and properties in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Views;

namespace HangarControl.Services.TouchPanel;

public partial class TouchPanelConfigView
{
    // ═══ UI builders ═══

    private UIElement BuildToolbar()
    {
        // Only the bottom edge is drawn, which separates the toolbar from the editor area below
        // it.
        var border = new Border
        {
            Background = BgCard, BorderBrush = BdCard,
            BorderThickness = new Thickness(0,0,0,1),
            Padding = new Thickness(10, 6, 10, 6),
        };

        // A WrapPanel lets the many controls flow onto extra rows when the window is narrow,
        // instead of clipping them.
        var toolbar = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };

        // Panel settings
        toolbar.Children.Add(MakeTbLabel("Name:"));
        // Each field text box is only sized, styled and placed here; most change events are wired
        // near the end of the method, after every control is in place.
        _txtName.Width = 140; StyleTb(_txtName); toolbar.Children.Add(_txtName);

        toolbar.Children.Add(MakeTbLabel("W:"));
        _txtWidth.Width = 50; StyleTb(_txtWidth); toolbar.Children.Add(_txtWidth);

        toolbar.Children.Add(MakeTbLabel("H:"));
        _txtHeight.Width = 50; StyleTb(_txtHeight); toolbar.Children.Add(_txtHeight);

        toolbar.Children.Add(MakeTbLabel("Port:"));
        _txtPort.Width = 55; StyleTb(_txtPort); toolbar.Children.Add(_txtPort);

        toolbar.Children.Add(MakeTbLabel("BG:"));
        _txtBgColor.Width = 70; StyleTb(_txtBgColor); toolbar.Children.Add(_txtBgColor);

        toolbar.Children.Add(MakeTbLabel("Margin:"));
        _txtMargin.Width = 30; StyleTb(_txtMargin); toolbar.Children.Add(_txtMargin);

        toolbar.Children.Add(MakeTbLabel("Rows:"));
        _txtGridRows.Width = 30; StyleTb(_txtGridRows);
        // Rows and Cols each get a second LostFocus handler further down (push live update,
        // remember grid size); both run, this canvas rebuild first, in subscription order.
        _txtGridRows.LostFocus += (_, __) => { RebuildCanvas(); };
        toolbar.Children.Add(_txtGridRows);

        toolbar.Children.Add(MakeTbLabel("Cols:"));
        _txtGridCols.Width = 30; StyleTb(_txtGridCols);
        _txtGridCols.LostFocus += (_, __) => { RebuildCanvas(); };
        toolbar.Children.Add(_txtGridCols);

        toolbar.Children.Add(MakeTbLabel("Page var:"));
        _txtPageVar.Width = 150; StyleTb(_txtPageVar);
        _txtPageVar.ToolTip =
            "Page follows a variable. When it changes to N, the panel shows page N (1 = first page).\n" +
            "Use L:Var, A:Var, HC:Var or DCS:arg, like layer conditions. Anything that can set the\n" +
            "variable can flip the page. Touch and page bindings still work in between. Empty = off.";
        // Only a live update is pushed for the page variable; the editor canvas is not rebuilt for
        // it.
        _txtPageVar.LostFocus += (_, __) => PushLiveUpdate();
        toolbar.Children.Add(_txtPageVar);

        _chkEnabled.Margin = new Thickness(10, 0, 0, 0);
        _chkShowHeader.Margin = new Thickness(6, 0, 0, 0);
        _chkShowFooter.Margin = new Thickness(6, 0, 0, 0);
        _chkZoneFollow.Margin = new Thickness(6, 0, 0, 0);
        _chkHideCorner.Margin = new Thickness(6, 0, 0, 0);
        _chkShowGrid.Margin = new Thickness(6, 0, 0, 0);
        _chkSnapToGrid.Margin = new Thickness(6, 0, 0, 0);
        _chkLockAspect.Margin = new Thickness(6, 0, 0, 0);
        // Show-grid redraws the editor canvas, while zone-follow and hide-corner only push a live
        // update; snap-to-grid and lock-aspect get no handler in this method.
        _chkShowGrid.Checked += (_, __) => RebuildCanvas();
        _chkShowGrid.Unchecked += (_, __) => RebuildCanvas();
        _chkZoneFollow.Checked += (_, __) => PushLiveUpdate();
        _chkZoneFollow.Unchecked += (_, __) => PushLiveUpdate();
        _chkHideCorner.Checked += (_, __) => PushLiveUpdate();
        _chkHideCorner.Unchecked += (_, __) => PushLiveUpdate();
        toolbar.Children.Add(_chkEnabled);
        toolbar.Children.Add(_chkShowHeader);
        toolbar.Children.Add(_chkShowFooter);
        toolbar.Children.Add(_chkZoneFollow);
        toolbar.Children.Add(_chkHideCorner);
        toolbar.Children.Add(_chkShowGrid);
        toolbar.Children.Add(_chkSnapToGrid);
        toolbar.Children.Add(_chkLockAspect);

        // The wider left margin starts a new group for the auto-open and window bar options.
        _chkAutoBrowser.Margin = new Thickness(10, 0, 0, 0);
        _chkAutoWindow.Margin = new Thickness(6, 0, 0, 0);
        _chkWindowBar.Margin = new Thickness(6, 0, 0, 0);
        toolbar.Children.Add(_chkAutoBrowser);
        toolbar.Children.Add(_chkAutoWindow);
        toolbar.Children.Add(_chkWindowBar);

        // ── Refocus on touch ─────────────────────────────────────────
        toolbar.Children.Add(MakeTbLabel("Refocus:"));
        var cmbRefocus = new ComboBox
        {
            Width = 160, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "After each touch, return focus to this application (for local touchscreens)",
        };
        cmbRefocus.Background = BgInput;
        cmbRefocus.Foreground = FgNormal;
        cmbRefocus.BorderBrush = BdInput;
        cmbRefocus.BorderThickness = new Thickness(1);

        // The "(Disabled)" entry carries an empty Tag, which the SelectionChanged handler turns
        // into a null RefocusProcessName.
        cmbRefocus.Items.Add(new ComboBoxItem { Content = "(Disabled)", Tag = "" });
        cmbRefocus.SelectedIndex = 0;

        // Populate with running apps (name + title)
        try
        {
            // Entries are keyed by process name, case-insensitively, so a program with several
            // processes shows once, as the first one found that has a main window and a title.
            var seenProc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var proc in System.Diagnostics.Process.GetProcesses())
            {
                // Reading window handle or title can throw for a process that has exited or cannot
                // be queried; the inner catch skips just that process, and the outer one covers
                // GetProcesses itself.
                try
                {
                    if (proc.MainWindowHandle == IntPtr.Zero) continue;
                    if (string.IsNullOrEmpty(proc.MainWindowTitle)) continue;
                    if (seenProc.Contains(proc.ProcessName)) continue;
                    seenProc.Add(proc.ProcessName);

                    var item = new ComboBoxItem
                    {
                        Content = proc.ProcessName + "  —  " + proc.MainWindowTitle,
                        Tag = proc.ProcessName,
                    };
                    cmbRefocus.Items.Add(item);

                    // The saved name is matched case-insensitively, so a stored "app" selects a
                    // running "App".
                    if (!string.IsNullOrEmpty(_config.RefocusProcessName) &&
                        proc.ProcessName.Equals(_config.RefocusProcessName, StringComparison.OrdinalIgnoreCase))
                        cmbRefocus.SelectedItem = item;
                }
                catch { }
            }
        }
        catch { }

        // Add current saved value if not found in running processes
        if (!string.IsNullOrEmpty(_config.RefocusProcessName))
        {
            // If the saved program was not found among the listed windows, an extra "(not
            // running)" entry keeps the setting visible and selected instead of falling back to
            // Disabled; e.g. saved "Foo" with no Foo window gives "Foo  —  (not running)" as the
            // selection.
            if (!string.Equals((cmbRefocus.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
                _config.RefocusProcessName, StringComparison.OrdinalIgnoreCase))
            {
                var saved = new ComboBoxItem
                {
                    Content = _config.RefocusProcessName + "  —  (not running)",
                    Tag = _config.RefocusProcessName,
                };
                cmbRefocus.Items.Add(saved);
                // These selections happen before SelectionChanged is subscribed below, so the
                // initial fill never writes back to _config.
                cmbRefocus.SelectedItem = saved;
            }
        }

        // The flag is shared by both lambdas: while the list is rebuilt, Clear and the
        // SelectedIndex/SelectedItem assignments raise SelectionChanged, and the flag keeps those
        // events from overwriting RefocusProcessName.
        bool refocusReloading = false;
        cmbRefocus.DropDownOpened += (_, __) =>
        {
            refocusReloading = true;
            // The saved config name wins; the current selection's tag is used only when nothing is
            // saved, e.g. config null with "(Disabled)" selected gives prev = "".
            var prev = string.IsNullOrEmpty(_config.RefocusProcessName)
                ? (cmbRefocus.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? ""
                : _config.RefocusProcessName;
            // The list is rebuilt on every drop-down so programs started after the toolbar was
            // built appear too.
            cmbRefocus.Items.Clear();
            cmbRefocus.Items.Add(new ComboBoxItem { Content = "(Disabled)", Tag = "" });
            cmbRefocus.SelectedIndex = 0;

            try
            {
                var seenProc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var proc in System.Diagnostics.Process.GetProcesses())
                {
                    try
                    {
                        if (proc.MainWindowHandle == IntPtr.Zero) continue;
                        if (string.IsNullOrEmpty(proc.MainWindowTitle)) continue;
                        if (seenProc.Contains(proc.ProcessName)) continue;
                        seenProc.Add(proc.ProcessName);

                        var item = new ComboBoxItem
                        {
                            Content = proc.ProcessName + "  —  " + proc.MainWindowTitle,
                            Tag = proc.ProcessName,
                        };
                        cmbRefocus.Items.Add(item);

                        if (proc.ProcessName.Equals(prev, StringComparison.OrdinalIgnoreCase))
                            cmbRefocus.SelectedItem = item;
                    }
                    catch { }
                }
            }
            catch { }

            // Same "(not running)" rule as the initial fill, now applied to prev.
            if (!string.IsNullOrEmpty(prev))
            {
                if (!string.Equals((cmbRefocus.SelectedItem as ComboBoxItem)?.Tag?.ToString(), prev, StringComparison.OrdinalIgnoreCase))
                {
                    var saved = new ComboBoxItem
                    {
                        Content = prev + "  —  (not running)",
                        Tag = prev,
                    };
                    cmbRefocus.Items.Add(saved);
                    cmbRefocus.SelectedItem = saved;
                }
            }
            // Cleared only after the final selection is set, so only choices the user makes from
            // the open list reach the config.
            refocusReloading = false;
        };

        cmbRefocus.SelectionChanged += (_, __) =>
        {
            // A real pick stores the tag, or null for the empty Disabled tag, and sends the change
            // to the running panel.
            if (refocusReloading) return;
            var selTag = (cmbRefocus.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            _config.RefocusProcessName = string.IsNullOrEmpty(selTag) ? null : selTag;
            PushLiveUpdate();
        };
        toolbar.Children.Add(cmbRefocus);

        var btnOpen = MakeButton("Open in Browser");
        btnOpen.Margin = new Thickness(10, 0, 0, 0);
        btnOpen.Click += (_, __) => OpenInBrowser();
        toolbar.Children.Add(btnOpen);

        var btnLan = MakeButton("Enable LAN Access");
        btnLan.Margin = new Thickness(4, 0, 0, 0);
        btnLan.ToolTip = "Lets phones and tablets on your WiFi open this panel (one Windows admin prompt)";
        btnLan.Click += (_, __) => EnableLanAccess();
        toolbar.Children.Add(btnLan);

        // Local fullscreen window monitor picker.
        _cmbWindowMonitor.Background = BgInput;
        _cmbWindowMonitor.Foreground = FgNormal;
        _cmbWindowMonitor.BorderBrush = BdInput;
        _cmbWindowMonitor.BorderThickness = new Thickness(1);
        _cmbWindowMonitor.Margin = new Thickness(10, 0, 0, 0);
        // The combo is filled before its handler is attached, so the initial selection does not
        // reset a saved window size.
        PopulateMonitorCombo();
        _cmbWindowMonitor.SelectionChanged += (_, __) =>
        {
            // While _suppressMonitorClear is set, selection changes are ignored completely and
            // nothing is saved.
            if (_suppressMonitorClear) return;
            // A negative index (no selection) is stored as monitor 0.
            _config.LocalWindowMonitorIndex = _cmbWindowMonitor.SelectedIndex < 0
                ? 0 : _cmbWindowMonitor.SelectedIndex;
            _config.LocalWindowWidth = 0; _config.LocalWindowHeight = 0; // back to fullscreen
            // Saved straight to the store; no live update is pushed for a monitor change.
            TouchPanelStore.SaveGlobal(_config);
        };
        toolbar.Children.Add(MakeTbLabel("Screen:"));
        toolbar.Children.Add(_cmbWindowMonitor);

        var btnWin = MakeButton("Open Window");
        btnWin.Margin = new Thickness(6, 0, 0, 0);
        btnWin.Click += (_, __) => OpenLocalWindow();
        toolbar.Children.Add(btnWin);

        _chkShowInVr.Margin = new Thickness(10, 0, 0, 0);
        // VR visibility is set on the VR overlay service's entry for this panel Id, not on
        // _config; _loadingConfig keeps a programmatic load from flipping it.
        _chkShowInVr.Checked += (_, __) =>
        {
            if (_loadingConfig) return;
            Services.VR.VrOverlayService.Instance.ChangePanel(_config.Id, v => v.Enabled = true);
        };
        _chkShowInVr.Unchecked += (_, __) =>
        {
            if (_loadingConfig) return;
            Services.VR.VrOverlayService.Instance.ChangePanel(_config.Id, v => v.Enabled = false);
        };
        toolbar.Children.Add(_chkShowInVr);
        var btnVr = MakeButton("VR");
        btnVr.Margin = new Thickness(6, 0, 0, 0);
        btnVr.ToolTip = "Where this panel sits in the headset: size, distance, angle, which eye, see through. " +
                        "Start the panel and put it where you're looking, or grab it with a hand controller";
        btnVr.Click += (_, __) => OpenVrDialog();
        toolbar.Children.Add(btnVr);

        // Editor zoom controls.
        var btnZoomOut = MakeSmallButton("−");
        btnZoomOut.Margin = new Thickness(14, 0, 0, 0);
        btnZoomOut.ToolTip = "Zoom Out";
        // Each click moves the zoom by 0.1, e.g. 1.0 to 0.9; any limit on the value is applied
        // inside SetZoom.
        btnZoomOut.Click += (_, __) => SetZoom(_zoomScale - 0.1);
        toolbar.Children.Add(btnZoomOut);
        toolbar.Children.Add(_zoomLabel);
        var btnZoomIn = MakeSmallButton("+");
        btnZoomIn.ToolTip = "Zoom In";
        btnZoomIn.Click += (_, __) => SetZoom(_zoomScale + 0.1);
        toolbar.Children.Add(btnZoomIn);
        var btnFit = MakeSmallButton("Fit");
        btnFit.Margin = new Thickness(4, 0, 0, 0);
        btnFit.ToolTip = "Fit panel to viewport";
        btnFit.Click += (_, __) => ZoomToFit();
        toolbar.Children.Add(btnFit);

        // Wire up change events.
        _txtName.TextChanged += (_, __) =>
        {
            _config.Name = _txtName.Text.Trim();
            UpdatePanelListName();
        };
        _txtName.LostFocus += (_, __) => { SaveUiToConfig(); PushLiveUpdate(); RefreshPanelList(); };
        _txtName.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                // Return runs the same three calls as lost focus and then clears keyboard focus
                // from the box.
                SaveUiToConfig(); PushLiveUpdate(); RefreshPanelList(); System.Windows.Input.Keyboard.ClearFocus();
            }
        };

        // Size and background changes affect the drawn panel, so the canvas is rebuilt after the
        // live push.
        _txtWidth.LostFocus += (_, __) => { PushLiveUpdate(); RebuildCanvas(); };
        _txtHeight.LostFocus += (_, __) => { PushLiveUpdate(); RebuildCanvas(); };
        _txtBgColor.LostFocus += (_, __) => { PushLiveUpdate(); RebuildCanvas(); };
        _txtMargin.LostFocus += (_, __) => PushLiveUpdate();
        _txtGridRows.LostFocus += (_, __) => { PushLiveUpdate(); RememberGridSize(); };
        _txtGridCols.LostFocus += (_, __) => { PushLiveUpdate(); RememberGridSize(); };
        // Enabling collects all UI values into the config and persists them before asking the
        // runtime to run the panel, so it starts with the current settings.
        _chkEnabled.Checked += (_, __) =>
        {
            if (_loadingConfig) return;
            SaveUiToConfig(); TouchPanelStore.SaveGlobal(_config);
            TouchPanelRuntime.Instance.EnsurePanelRunning(_config);
        };
        _chkEnabled.Unchecked += (_, __) =>
        {
            // Disabling also persists first, then stops the panel by Id.
            if (_loadingConfig) return; // programmatic load must not start/stop the panel
            SaveUiToConfig(); TouchPanelStore.SaveGlobal(_config);
            TouchPanelRuntime.Instance.StopPanel(_config.Id, true);
        };
        _chkShowHeader.Checked += (_, __) => PushLiveUpdate();
        _chkShowHeader.Unchecked += (_, __) => PushLiveUpdate();
        _chkShowFooter.Checked += (_, __) => PushLiveUpdate();
        _chkShowFooter.Unchecked += (_, __) => PushLiveUpdate();

        // The auto-open options only persist the flag; no live update is pushed and nothing is
        // opened now.
        _chkAutoBrowser.Checked += (_, __) =>
        {
            if (_loadingConfig) return;
            _config.AutoOpenBrowser = true; TouchPanelStore.SaveGlobal(_config);
        };
        _chkAutoBrowser.Unchecked += (_, __) =>
        {
            if (_loadingConfig) return;
            _config.AutoOpenBrowser = false; TouchPanelStore.SaveGlobal(_config);
        };

        _chkAutoWindow.Checked += (_, __) =>
        {
            if (_loadingConfig) return;
            _config.AutoOpenLocalWindow = true; TouchPanelStore.SaveGlobal(_config);
        };
        _chkAutoWindow.Unchecked += (_, __) =>
        {
            if (_loadingConfig) return;
            _config.AutoOpenLocalWindow = false; TouchPanelStore.SaveGlobal(_config);
        };

        // The window bar setting is persisted and also applied at once to the panel's local window
        // through the runtime.
        _chkWindowBar.Checked += (_, __) =>
        {
            if (_loadingConfig) return;
            _config.LocalWindowShowBar = true; TouchPanelStore.SaveGlobal(_config);
            TouchPanelRuntime.Instance.SetLocalWindowBar(_config.Id, true);
        };
        _chkWindowBar.Unchecked += (_, __) =>
        {
            if (_loadingConfig) return;
            _config.LocalWindowShowBar = false; TouchPanelStore.SaveGlobal(_config);
            TouchPanelRuntime.Instance.SetLocalWindowBar(_config.Id, false);
        };

        border.Child = toolbar;
        return border;
    }

    /// <summary>
    /// Builds the strip holding the page tabs on the left and page commands on the right.
    /// </summary>
    private UIElement BuildPageBar()
    {
        var border = new Border
        {
            Background = BgCard, BorderBrush = BdCard,
            BorderThickness = new Thickness(0,0,0,1),
            Padding = new Thickness(8, 3, 8, 3),
        };
        var dock = new DockPanel();

        // Page buttons on right side
        var btnPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
        };
        // The dock side must be set on btnPanel and btnPanel added before the tab bar, so the
        // buttons take the right edge and _pageTabBar, added last, fills the remaining width.
        DockPanel.SetDock(btnPanel, Dock.Right);

        var btnAdd = MakeSmallButton("+");
        btnAdd.ToolTip = "Add Page";
        btnAdd.Click += (_, __) => AddPage();
        btnPanel.Children.Add(btnAdd);

        var btnDraw = MakeSmallButton("✎ Draw");
        btnDraw.ToolTip = "Add Draw Overlay Layer";
        btnDraw.Click += (_, __) => AddDrawLayer();
        btnPanel.Children.Add(btnDraw);
        var btnRemove = MakeSmallButton("-");
        btnRemove.Click += (_, __) => RemovePage();
        btnPanel.Children.Add(btnRemove);
        var btnRename = MakeSmallButton("Rename");
        btnRename.Click += (_, __) => RenamePage();
        btnPanel.Children.Add(btnRename);
        var btnCopy = MakeSmallButton("Copy");
        btnCopy.ToolTip = "Duplicate this page (widgets, layers, bindings)";
        btnCopy.Click += (_, __) => CopyPage();
        btnPanel.Children.Add(btnCopy);
        btnPanel.Children.Add(_pageLabel);

        dock.Children.Add(btnPanel);
        dock.Children.Add(_pageTabBar);

        border.Child = dock;
        return border;
    }

    /// <summary>
    /// Recreates every tab from scratch, so tab order and highlighting always match _config.Pages
    /// and _currentPageIndex.
    /// </summary>
    private void RebuildPageTabs()
    {
        _pageTabBar.Children.Clear();
        for (int i = 0; i < _config.Pages.Count; i++)
        {
            var page = _config.Pages[i];
            // A copy per iteration: a for loop shares one i, so closures capturing i would all see
            // Pages.Count after the loop.
            int pageIdx = i;

            var tab = new ToggleButton
            {
                Content = page.Name,
                IsChecked = (i == _currentPageIndex),
                MinWidth = 60,
                Height = 24,
                Margin = new Thickness(0, 0, 2, 0),
                Padding = new Thickness(10, 1, 10, 1),
                Background = i == _currentPageIndex
                    ? Accent : HangarControl.Helpers.ThemePalette.Bg(48,48,48),
                Foreground = i == _currentPageIndex ? Brushes.White : FgNormal,
                BorderBrush = i == _currentPageIndex ? Accent : BdInput,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                FontSize = 12,
            };
            // Clicking toggles IsChecked on its own, but SwitchToPage rebuilds all tabs from
            // _currentPageIndex, so the checked state is reset correctly; clicking the current tab
            // runs a full switch to the same page.
            tab.Click += (_, __) => SwitchToPage(pageIdx);
            _pageTabBar.Children.Add(tab);
        }
        // Shown 1-based, e.g. index 0 of 3 pages gives "(1/3)".
        _pageLabel.Text = $"({_currentPageIndex + 1}/{_config.Pages.Count})";
    }

    private void SwitchToPage(int index)
    {
        // Out-of-range indexes are ignored with nothing saved or rebuilt.
        if (index < 0 || index >= _config.Pages.Count) return;
        // Both calls come before the index changes, so pending edits and the working position are
        // recorded against the page being left.
        CommitPaneEditor();          // a new page starts with an empty editor
        RememberWhereWorking();      // close out the page we're leaving
        _currentPageIndex = index;
        _selectedWidget = null;
        _selectedWidgets.Clear();
        var page = GetCurrentPage();
        if (page != null)
        {
            // A default layer is ensured before LayerToOpen chooses the active layer, and
            // RememberWhereWorking then records the new page's position.
            page.EnsureDefaultLayer();
            _activeLayerId = LayerToOpen(page);
            RememberWhereWorking();
        }
        // Tabs, layer bar, canvas and properties are rebuilt after the selection is cleared, so no
        // stale widget selection is drawn.
        RebuildPageTabs();
        RebuildLayerBar();
        RebuildCanvas();
        UpdatePropsPanel();

        // Instant page switch in the deployed window.
        if (_config.Enabled)
            TouchPanelRuntime.Instance.ShowDesignerPage(_config.Id, _currentPageIndex);
    }

    private void AddPage()
    {
        // Name and PageIndex come from the current count, e.g. with 2 pages the new one is "Page
        // 3" with PageIndex 2, appended at the end.
        var newPage = new TouchPanelPage { Name = $"Page {_config.Pages.Count + 1}", PageIndex = _config.Pages.Count };
        newPage.EnsureDefaultLayer();
        _config.Pages.Add(newPage);
        SwitchToPage(_config.Pages.Count - 1);
        PushLiveUpdate();
    }

    private void CopyPage()
    {
        if (_currentPageIndex < 0 || _currentPageIndex >= _config.Pages.Count) return;
        // Pending editor and toolbar values are committed first so the copy includes unsaved
        // edits.
        CommitPaneEditor();
        SaveUiToConfig();

        var src = _config.Pages[_currentPageIndex];

        // Deep copy via JSON round-trip (detaches all object references).
        var json = JsonSerializer.Serialize(src, _json);
        var copy = JsonSerializer.Deserialize<TouchPanelPage>(json, _json);
        if (copy == null) return;

        // Fresh GUIDs so the copy is a distinct page/layer/widget set.
        copy.Id = Guid.NewGuid();
        copy.Name = src.Name + " (Copy)";

        // Maps each old layer Id to its new one so widgets can be moved onto the copied layers.
        var layerMap = new Dictionary<Guid, Guid>();
        foreach (var layer in copy.Layers)
        {
            var oldId = layer.Id;
            layer.Id = Guid.NewGuid();
            layerMap[oldId] = layer.Id;
        }
        foreach (var w in copy.Widgets)
        {
            w.Id = Guid.NewGuid();
            // A widget whose LayerId is not among the page's layers keeps its old value.
            if (layerMap.TryGetValue(w.LayerId, out var newLayerId))
                w.LayerId = newLayerId;
        }

        // The copy goes right after the source, e.g. pages A,B,C with B current gives A,B,B
        // (Copy),C and opens the copy.
        int insertAt = _currentPageIndex + 1;
        copy.PageIndex = insertAt;
        _config.Pages.Insert(insertAt, copy);

        SwitchToPage(insertAt);
        PushLiveUpdate();
    }

    private void RemovePage()
    {
        // At least one page always remains; the last page cannot be removed.
        if (_config.Pages.Count <= 1)
        {
            CustomMessageBox.Show(this, "Cannot remove the last page.", "TouchPanel",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (CustomMessageBox.Show(this,
                $"Remove page '{_config.Pages[_currentPageIndex].Name}'?",
                "TouchPanel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // After removal the index is clamped: removing index 2 of 3 pages leaves 2 pages and index
        // 1; removing a middle page keeps the index, now showing the next page.
        _config.Pages.RemoveAt(_currentPageIndex);
        if (_currentPageIndex >= _config.Pages.Count)
            _currentPageIndex = _config.Pages.Count - 1;
        SwitchToPage(_currentPageIndex);
        PushLiveUpdate();
    }

    private void RenamePage()
    {
        if (_currentPageIndex < 0 || _currentPageIndex >= _config.Pages.Count) return;
        var page = _config.Pages[_currentPageIndex];

        // The dialog starts with the current name; cancelling or entering only whitespace leaves
        // the name unchanged.
        var dlg = new TextPromptDialog { Owner = this, Title = "Rename Page", Prompt = "Page name:", InputText = page.Name };
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.InputText))
        {
            // The name is trimmed and only the tab bar is rebuilt; no live update is pushed here.
            page.Name = dlg.InputText.Trim();
            RebuildPageTabs();
        }
    }
}
