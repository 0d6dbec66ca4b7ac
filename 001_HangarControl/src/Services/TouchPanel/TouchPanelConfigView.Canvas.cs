/*
 * Builds the designer surface: a zoomable canvas inside a scroll viewer that pans with the middle
 * button, and mouse handlers that select, drag and resize widgets and add or paste new ones from a
 * right-click menu. A drag or resize already under way is carried by shared fields (_isDragging,
 * _isResizing, _dragStart, the _dragOrig values, _multiDragOrigins, _dragElement). Each mouse move
 * writes positions straight into the widget models and their canvas elements. EndDragOrResize then
 * snaps to the grid and rebuilds everything. Layer commands and canvas edits act on the page from
 * GetCurrentPage and the layer in _activeLayerId, then refresh through RebuildLayerBar,
 * RebuildCanvas, UpdatePropsPanel and PushLiveUpdate. The toolbar helpers save the panel before
 * starting or showing it, and they detect and move port clashes among the panels of this profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Services.Caching;
using HangarControl.Services.Remote;
using HangarControl.Views;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// The designer's canvas area (drag, resize, pan, zoom, right-click to add or paste widgets), its
/// layer bar, the grid helpers and the toolbar's small builders and actions.
/// </summary>
public partial class TouchPanelConfigView
{
    /// <summary>
    /// Both maps are static, so every instance of this view shares them and they outlive any single
    /// window.
    /// </summary>
    private static readonly Dictionary<Guid, Guid> _lastPageByPanel = new();
    private static readonly Dictionary<Guid, Guid> _lastLayerByPage = new();

    /// <summary>
    /// The menu lists these in this order, and each name is both the "Add …" menu header and the
    /// new widget's starting Label.
    /// </summary>
    private static readonly (WidgetType Type, string Name)[] AddableWidgets =
    {
        (WidgetType.Button, "Button"), (WidgetType.Label, "Label"), (WidgetType.Display, "Display"),
        (WidgetType.Gauge, "Gauge"), (WidgetType.Image, "Image"), (WidgetType.Slider, "Slider"),
        (WidgetType.WebView, "Web View"), (WidgetType.TargetZone, "Target Zone"),
        (WidgetType.TransparentZone, "Transparent Zone"), (WidgetType.Spacer, "Spacer"),
    };

    /// <summary>The page being edited; an index past the end (after a panel switch) falls back to the first page.</summary>
    private TouchPanelPage? GetCurrentPage()
    {
        if (_config == null || _config.Pages.Count == 0) return null;
        // This writes the field back, so a negative index or one past the end is reset to 0 and
        // stays reset for later callers.
        if (_currentPageIndex < 0 || _currentPageIndex >= _config.Pages.Count) _currentPageIndex = 0;
        return _config.Pages[_currentPageIndex];
    }

    // ── Small builders ───────────────────────────────────────────────────────

    private static TextBlock MakeTbLabel(string text) => new()
    {
        Text = text, Foreground = FgDim, FontSize = 11,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 3, 0)
    };

    private static void StyleTb(TextBox tb)
    {
        tb.Background = BgInput;
        tb.Foreground = FgNormal;
        tb.CaretBrush = FgNormal;
        tb.BorderBrush = BdInput;
        tb.BorderThickness = new Thickness(1);
        tb.Padding = new Thickness(3, 1, 3, 1);
        tb.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// A primary button gets the accent background and border with white text, and any other button
    /// gets the dark neutral look.
    /// </summary>
    private static Button MakeButton(string text, bool primary = false) => new()
    {
        Content = text,
        Padding = new Thickness(12, 3, 12, 3),
        Margin = new Thickness(4, 0, 0, 0),
        Background = primary ? Accent : ThemePalette.Bg(48, 48, 48),
        Foreground = primary ? Brushes.White : FgNormal,
        BorderBrush = primary ? Accent : BdInput,
        BorderThickness = new Thickness(1),
        Cursor = Cursors.Hand,
        VerticalAlignment = VerticalAlignment.Center
    };

    private static Button MakeSmallButton(string text) => new()
    {
        Content = text,
        FontSize = 11,
        Height = 22,
        Padding = new Thickness(6, 0, 6, 0),
        Margin = new Thickness(0, 0, 3, 0),
        Background = ThemePalette.Bg(48, 48, 48),
        Foreground = FgNormal,
        BorderBrush = BdInput,
        BorderThickness = new Thickness(1),
        Cursor = Cursors.Hand,
        VerticalAlignment = VerticalAlignment.Center
    };

    private static Color ParseHexColor(string? hex)
    {
        // A null is passed on as an empty string, and any exception from the converter gives the
        // fixed fallback colour instead.
        try { return (Color)ColorConverter.ConvertFromString(hex ?? "")!; }
        catch { return Color.FromRgb(0xFF, 0x88, 0x00); }
    }

    // ── Canvas area ─────────────────────────────────────────────────────────

    private UIElement BuildCanvasArea()
    {
        // The transform is a LayoutTransform, so zooming changes the canvas's measured size and
        // the scroll viewer's extent and scrollbars follow it. ClipToBounds hides anything drawn
        // past the canvas edge.
        _designCanvas.LayoutTransform = _zoomTransform;
        _designCanvas.ClipToBounds = true;
        _canvasBorder.Child = _designCanvas;
        _canvasBorder.Padding = new Thickness(20);
        _canvasBorder.HorizontalAlignment = HorizontalAlignment.Center;
        _canvasBorder.VerticalAlignment = VerticalAlignment.Center;

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = BgWindow,
            Content = _canvasBorder
        };
        // ZoomToFit needs the viewport size from this field.
        _canvasScroll = scroll;

        // Ctrl + wheel zooms; the plain wheel scrolls.
        scroll.PreviewMouseWheel += (_, e) =>
        {
            // The preview event runs before the ScrollViewer's own wheel handling, and marking it
            // handled stops a zoom step from also scrolling.
            if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            // Each notch moves the zoom by 0.1, and SetZoom keeps it within 0.2 to 4.0.
            SetZoom(_zoomScale + (e.Delta > 0 ? 0.1 : -0.1));
            e.Handled = true;
        };
        // Middle button drags the view around.
        scroll.PreviewMouseDown += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.Middle) return;
            _isPanning = true;
            _panStart = e.GetPosition(scroll);
            _panOrigH = scroll.HorizontalOffset;
            _panOrigV = scroll.VerticalOffset;
            // Capturing the mouse lets the pan follow the pointer even after it leaves the scroll
            // viewer.
            scroll.CaptureMouse();
            e.Handled = true;
        };
        scroll.PreviewMouseMove += (_, e) =>
        {
            if (!_isPanning) return;
            var p = e.GetPosition(scroll);
            // Offsets are always computed from the values at the press, so the view does not
            // drift. Moving the pointer 50 px right lowers the horizontal offset by 50, and the
            // content follows the hand.
            scroll.ScrollToHorizontalOffset(_panOrigH - (p.X - _panStart.X));
            scroll.ScrollToVerticalOffset(_panOrigV - (p.Y - _panStart.Y));
        };
        scroll.PreviewMouseUp += (_, e) =>
        {
            // Releasing another button during a pan does not end it. Only the middle button does.
            if (!_isPanning || e.ChangedButton != MouseButton.Middle) return;
            _isPanning = false;
            scroll.ReleaseMouseCapture();
        };

        // A press on the empty canvas clears the selection.
        _designCanvas.MouseLeftButtonDown += (_, e) =>
        {
            // Presses on widget elements report those elements as the source, so only a press on
            // the bare canvas clears the selection.
            if (!ReferenceEquals(e.OriginalSource, _designCanvas)) return;
            // Any open property editor is committed before the selection it belongs to is dropped.
            CommitPaneEditor();
            _selectedWidget = null;
            _selectedWidgets.Clear();
            RebuildCanvas();
            UpdatePropsPanel();
        };
        _designCanvas.MouseMove += (_, e) => OnCanvasMouseMove(e);
        _designCanvas.MouseLeftButtonUp += (_, _) => EndDragOrResize();
        // EndDragOrResize clears both flags before releasing capture, so the LostMouseCapture
        // raised by that release finds them false and does not run a second time.
        _designCanvas.LostMouseCapture += (_, _) => { if (_isDragging || _isResizing) EndDragOrResize(); };
        // Right-click on the empty canvas offers the widgets to add, and Paste.
        _designCanvas.MouseRightButtonUp += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, _designCanvas)) return;
            // The point is in canvas coordinates, so a new widget lands under the click at any
            // zoom.
            var at = e.GetPosition(_designCanvas);
            var menu = new ContextMenu();
            foreach (var (type, name) in AddableWidgets)
            {
                var item = new MenuItem { Header = "Add " + name };
                item.Click += (_, _) => AddWidget(type, name, at);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            // Paste is greyed out unless at least one copied widget is held.
            var paste = new MenuItem { Header = "Paste", IsEnabled = _copiedWidgetsJson is { Count: > 0 } };
            paste.Click += (_, _) => PasteWidget();
            menu.Items.Add(paste);
            menu.IsOpen = true;
            e.Handled = true;
        };
        return scroll;
    }

    private void AddWidget(WidgetType type, string name, Point at)
    {
        var page = GetCurrentPage();
        if (page == null) return;
        page.EnsureDefaultLayer();
        // If no layer is active, or the active id belongs to a removed layer, the first layer in
        // the list becomes active.
        if (_activeLayerId == Guid.Empty || !page.Layers.Any(l => l.Id == _activeLayerId))
            _activeLayerId = page.Layers[0].Id;
        // The position is clamped to between 0 and the canvas size less 120 by 100. With a width
        // of 800, a click at X 750 gives 680. Math.Max is applied last, so a canvas narrower than
        // 120 puts the widget at 0.
        var w = new TouchPanelWidget
        {
            Type = type,
            Label = name,
            LayerId = _activeLayerId,
            X = Math.Max(0, Math.Min(at.X, _config.Width - 120)),
            Y = Math.Max(0, Math.Min(at.Y, _config.Height - 100)),
        };
        // Only the position snaps here, and the widget keeps its default size.
        SnapToGrid(w, false);
        page.Widgets.Add(w);
        _selectedWidget = w;
        _selectedWidgets.Clear();
        _selectedWidgets.Add(w);
        RebuildCanvas();
        UpdatePropsPanel();
        PushLiveUpdate();
    }

    private void OnCanvasMouseMove(MouseEventArgs e)
    {
        if (!_isDragging && !_isResizing) return;
        // If the left button is no longer held, for example because the release happened
        // elsewhere, the operation ends here instead of following the pointer.
        if (!RemotePointer.IsLeftDown(e)) { EndDragOrResize(); return; }
        var p = RemotePointer.GetPosition(e, _designCanvas);
        // The offset is measured from the press, not the previous move, and is applied to the
        // original geometry, so rounding never builds up.
        double dx = p.X - _dragStart.X, dy = p.Y - _dragStart.Y;

        if (_isDragging && _multiDragOrigins != null)
        {
            foreach (var (w, ox, oy) in _multiDragOrigins)
            {
                // Each widget is clamped by its own size. With a width of 800, a widget 100 wide
                // starting at 650 and a dx of 100 stops at 700, so a group pushed against an edge
                // can lose its spacing.
                w.X = Math.Max(0, Math.Min(ox + dx, _config.Width - w.W));
                w.Y = Math.Max(0, Math.Min(oy + dy, _config.Height - w.H));
                // Only the matching elements are repositioned during the drag. The full rebuild
                // waits for the end of the drag.
                foreach (var el in _designCanvas.Children.OfType<FrameworkElement>().Where(el => ReferenceEquals(el.Tag, w)))
                {
                    Canvas.SetLeft(el, w.X);
                    Canvas.SetTop(el, w.Y);
                }
                PushGeometryLive(w);
            }
            return;
        }

        if (_isResizing && _dragElement?.Tag is TouchPanelWidget rw)
        {
            // A null edge is treated as the bottom-right corner. Contains lets a corner name such
            // as "topleft" apply both its edges.
            string edge = _resizeEdge ?? "bottomright";
            double x = _dragOrigX, y = _dragOrigY, wd = _dragOrigW, ht = _dragOrigH;
            // Dragging a left edge keeps the right edge fixed, with a minimum width of 20. With
            // origX 100, origW 200 and dx 50, wd becomes 150 and x becomes 150. With dx 190, wd
            // stops at 20 and x becomes 280.
            if (edge.Contains("left")) { wd = Math.Max(20, _dragOrigW - dx); x = _dragOrigX + _dragOrigW - wd; }
            if (edge.Contains("right")) wd = Math.Max(20, _dragOrigW + dx);
            if (edge.Contains("top")) { ht = Math.Max(20, _dragOrigH - dy); y = _dragOrigY + _dragOrigH - ht; }
            if (edge.Contains("bottom")) ht = Math.Max(20, _dragOrigH + dy);
            // Locked aspect uses the ratio from the start of the resize. A pure top or bottom edge
            // derives the width from the height, and every other edge or corner derives the height
            // from the width. For example, 200 by 100 widened to 300 becomes 150 high. Top and
            // left are then re-anchored to the new size.
            if (_chkLockAspect.IsChecked == true && _dragOrigW > 0 && _dragOrigH > 0)
            {
                double ratio = _dragOrigW / _dragOrigH;
                if (edge is "top" or "bottom") wd = ht * ratio;
                else ht = wd / ratio;
                if (edge.Contains("top")) y = _dragOrigY + _dragOrigH - ht;
                if (edge.Contains("left")) x = _dragOrigX + _dragOrigW - wd;
            }
            // Model and element are updated together without snapping, and snapping is applied
            // only on release.
            rw.X = x; rw.Y = y; rw.W = wd; rw.H = ht;
            _dragElement.Width = wd;
            _dragElement.Height = ht;
            Canvas.SetLeft(_dragElement, x);
            Canvas.SetTop(_dragElement, y);
            PushGeometryLive(rw);
        }
    }

    private void EndDragOrResize()
    {
        // The flags are read before they are cleared, because the snapping below depends on which
        // operation was running.
        bool wasResizing = _isResizing;
        bool moved = _isDragging || _isResizing;
        _isDragging = false;
        _isResizing = false;
        if (_designCanvas.IsMouseCaptured) _designCanvas.ReleaseMouseCapture();
        // A release with nothing in progress only drops the capture and skips the rebuild.
        if (!moved) return;
        // Dragged widgets snap by position only. A resized widget then also snaps its size to
        // whole cells.
        foreach (var w in _multiDragOrigins?.Select(m => m.w) ?? Enumerable.Empty<TouchPanelWidget>())
            SnapToGrid(w, false);
        if (wasResizing && _dragElement?.Tag is TouchPanelWidget rw) SnapToGrid(rw, true);
        _multiDragOrigins = null;
        _dragElement = null;
        _resizeEdge = null;
        RebuildCanvas();
        UpdatePropsPanel();
        PushLiveUpdate();
    }

    private void SetZoom(double scale)
    {
        // The clamp runs before rounding to two decimals, so 0.1 becomes 0.2 and 1.234 becomes
        // 1.23. A scale of 1.25 shows as "125%".
        _zoomScale = Math.Round(Math.Clamp(scale, 0.2, 4.0), 2);
        _zoomTransform.ScaleX = _zoomScale;
        _zoomTransform.ScaleY = _zoomScale;
        _zoomLabel.Text = $"{_zoomScale * 100:0}%";
    }

    private void ZoomToFit()
    {
        if (_canvasScroll == null || _config.Width <= 0 || _config.Height <= 0) return;
        // Both sides of the border padding are counted, plus 4 px. With padding 20, a 1000 by 700
        // viewport and a 1920 by 1080 panel, the fit is min(956/1920, 656/1080), about 0.498,
        // which SetZoom rounds to 0.5.
        double pad = _canvasBorder.Padding.Left + _canvasBorder.Padding.Right + 4;
        double fit = Math.Min((_canvasScroll.ViewportWidth - pad) / _config.Width, (_canvasScroll.ViewportHeight - pad) / _config.Height);
        // Before layout, or when the viewport is smaller than the padding, the fit is not positive
        // and the zoom is left as it is.
        if (fit > 0) SetZoom(fit);
    }

    // ── Grid ─────────────────────────────────────────────────────────────────

    private (double W, double H) GridCell()
    {
        // The toolbar boxes take priority over the saved config values. Either source is raised to
        // at least 1, which keeps the division below from failing. A width of 1200 with 6 columns
        // gives 200 px cells.
        int rows = int.TryParse(_txtGridRows.Text, out var r) ? Math.Max(1, r) : Math.Max(1, _config.GridRows);
        int cols = int.TryParse(_txtGridCols.Text, out var c) ? Math.Max(1, c) : Math.Max(1, _config.GridColumns);
        return ((double)_config.Width / cols, (double)_config.Height / rows);
    }

    /// <summary>With Snap on, moves the widget to the nearest grid line, and with <paramref name="size"/> also rounds its size to whole cells.</summary>
    private void SnapToGrid(TouchPanelWidget w, bool size)
    {
        if (_chkSnapToGrid.IsChecked != true) return;
        var (cw, ch) = GridCell();
        // Math.Round rounds halves to even. With 200 px cells, X 310 goes to 400, X 290 to 200,
        // and X 500 (2.5 cells) to 400.
        w.X = Math.Round(w.X / cw) * cw;
        w.Y = Math.Round(w.Y / ch) * ch;
        if (size)
        {
            // A size rounds to at least one whole cell, so a widget is never shrunk to zero.
            w.W = Math.Max(1, Math.Round(w.W / cw)) * cw;
            w.H = Math.Max(1, Math.Round(w.H / ch)) * ch;
        }
    }

    /// <summary>
    /// This ignores the Snap checkbox. The widget moves to the top-left of the cell it is in and
    /// takes exactly cols by rows cells.
    /// </summary>
    private void SizeWidgetToGrid(TouchPanelWidget w, int cols, int rows)
    {
        var (cw, ch) = GridCell();
        w.X = Math.Floor(w.X / cw) * cw;
        w.Y = Math.Floor(w.Y / ch) * ch;
        w.W = cw * cols;
        w.H = ch * rows;
        // The final clamp pulls a widget that would overflow back inside. With 200 px cells on a
        // 1200 width, X 1150 and 2 columns floor to 1000, but the 400 px width moves it to 800.
        w.X = Math.Max(0, Math.Min(w.X, _config.Width - w.W));
        w.Y = Math.Max(0, Math.Min(w.Y, _config.Height - w.H));
    }

    // ── Layers ───────────────────────────────────────────────────────────────

    private UIElement BuildLayerBar()
    {
        var border = new Border
        {
            Background = BgCard, BorderBrush = BdCard,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 3, 8, 3),
        };
        var dock = new DockPanel();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        // Each button built by this helper goes into the right-docked strip in call order.
        void Add(string text, string tip, Action onClick)
        {
            var b = MakeSmallButton(text);
            b.ToolTip = tip;
            b.Click += (_, _) => onClick();
            buttons.Children.Add(b);
        }
        Add("+ Layer", "Add a layer on top", AddLayer);
        Add("-", "Remove this layer and its widgets", RemoveLayer);
        Add("Show/Hide", "Show or hide this layer", () => ChangeActiveLayer(l => l.Visible = !l.Visible));
        Add("Lock", "Lock or unlock this layer's widgets", () => ChangeActiveLayer(l => l.Locked = !l.Locked));
        // Up means a higher ZIndex, and a higher ZIndex is drawn later and covers lower layers.
        Add("▲", "Move this layer up", () => MoveActiveLayer(1));
        Add("▼", "Move this layer down", () => MoveActiveLayer(-1));
        Add("Rename", "Rename this layer", RenameLayer);
        Add("When…", "Show this layer only while a variable matches, e.g. L:MY_VAR == 1", EditLayerCondition);
        buttons.Children.Add(_layerLabel);
        dock.Children.Add(buttons);
        // Added last, the tab strip fills the DockPanel space the buttons leave, and
        // RebuildLayerBar fills it with tabs.
        dock.Children.Add(_layerBar);
        border.Child = dock;
        return border;
    }

    private void RebuildLayerBar()
    {
        _layerBar.Children.Clear();
        var page = GetCurrentPage();
        if (page == null) { _layerLabel.Text = ""; return; }
        // Tabs run from the highest ZIndex down, so the topmost layer's tab is leftmost.
        foreach (var layer in page.Layers.OrderByDescending(l => l.ZIndex))
        {
            bool active = layer.Id == _activeLayerId;
            string name = layer.Name + (layer.Visible ? "" : " (hidden)") + (layer.Locked ? " 🔒" : "")
                          + (layer.Kind == LayerKind.DrawOverlay ? " ✎" : "");
            var tab = new ToggleButton
            {
                Content = name,
                IsChecked = active,
                MinWidth = 60, Height = 22,
                Margin = new Thickness(0, 0, 2, 0),
                Padding = new Thickness(8, 0, 8, 0),
                Background = active ? Accent : ThemePalette.Bg(48, 48, 48),
                Foreground = active ? Brushes.White : FgNormal,
                BorderBrush = active ? Accent : BdInput,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, FontSize = 11,
            };
            var id = layer.Id;
            tab.Click += (_, _) =>
            {
                // Switching layers clears the selection because RebuildCanvas only lets widgets on
                // the active layer take mouse input.
                CommitPaneEditor();
                _activeLayerId = id;
                _selectedWidget = null;
                _selectedWidgets.Clear();
                RememberWhereWorking();
                RebuildLayerBar();
                RebuildCanvas();
                UpdatePropsPanel();
            };
            _layerBar.Children.Add(tab);
        }
        var cur = page.Layers.FirstOrDefault(l => l.Id == _activeLayerId);
        // The label shows the condition only when a variable is set, the same test
        // EditLayerCondition uses.
        _layerLabel.Text = cur == null ? "" : string.IsNullOrWhiteSpace(cur.ConditionVariable)
            ? $"Layer {cur.Name}"
            : $"Layer {cur.Name}: shown when {cur.ConditionVariable} {cur.ConditionOperator} {cur.ConditionValue}";
    }

    private void AddLayer() => AddLayerOfKind(LayerKind.Normal, null);

    private void AddDrawLayer() => AddLayerOfKind(LayerKind.DrawOverlay, "Draw");

    private void AddLayerOfKind(LayerKind kind, string? name)
    {
        var page = GetCurrentPage();
        if (page == null) return;
        // The new ZIndex comes from Max over the existing layers, which throws on an empty list,
        // so EnsureDefaultLayer runs first.
        page.EnsureDefaultLayer();
        var layer = new TouchPanelLayer
        {
            Name = name ?? $"Layer {page.Layers.Count + 1}",
            Kind = kind,
            ZIndex = page.Layers.Max(l => l.ZIndex) + 1
        };
        page.Layers.Add(layer);
        _activeLayerId = layer.Id;
        RememberWhereWorking();
        RebuildLayerBar();
        RebuildCanvas();
        PushLiveUpdate();
    }

    private void RemoveLayer()
    {
        var page = GetCurrentPage();
        var layer = page?.Layers.FirstOrDefault(l => l.Id == _activeLayerId);
        if (page == null || layer == null) return;
        // A page always keeps at least one layer.
        if (page.Layers.Count <= 1)
        {
            CustomMessageBox.Show(this, "Cannot remove the last layer.", "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        int count = page.Widgets.Count(w => w.LayerId == layer.Id);
        if (CustomMessageBox.Show(this, $"Remove layer '{layer.Name}'{(count > 0 ? $" and its {count} widget(s)" : "")}?",
                "TouchPanel", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The layer's widgets are removed along with it, and the confirmation above gave their
        // count.
        page.Widgets.RemoveAll(w => w.LayerId == layer.Id);
        page.Layers.Remove(layer);
        _selectedWidget = null;
        _selectedWidgets.Clear();
        // The first layer in list order becomes active, which is not necessarily the topmost.
        _activeLayerId = page.Layers[0].Id;
        RememberWhereWorking();
        RebuildLayerBar();
        RebuildCanvas();
        UpdatePropsPanel();
        PushLiveUpdate();
    }

    private void ChangeActiveLayer(Action<TouchPanelLayer> change)
    {
        var layer = GetCurrentPage()?.Layers.FirstOrDefault(l => l.Id == _activeLayerId);
        if (layer == null) return;
        change(layer);
        RebuildLayerBar();
        RebuildCanvas();
        PushLiveUpdate();
    }

    private void MoveActiveLayer(int direction)
    {
        var page = GetCurrentPage();
        if (page == null) return;
        var ordered = page.Layers.OrderBy(l => l.ZIndex).ToList();
        // The active layer's neighbour in draw order is at i+direction. The top layer cannot move
        // up and the bottom layer cannot move down, and those calls do nothing.
        int i = ordered.FindIndex(l => l.Id == _activeLayerId);
        int j = i + direction;
        if (i < 0 || j < 0 || j >= ordered.Count) return;
        // Renumber in order first, so layers that share a ZIndex still swap.
        for (int k = 0; k < ordered.Count; k++) ordered[k].ZIndex = k;
        (ordered[i].ZIndex, ordered[j].ZIndex) = (ordered[j].ZIndex, ordered[i].ZIndex);
        RebuildLayerBar();
        RebuildCanvas();
        PushLiveUpdate();
    }

    private void RenameLayer()
    {
        var layer = GetCurrentPage()?.Layers.FirstOrDefault(l => l.Id == _activeLayerId);
        if (layer == null) return;
        var dlg = new TextPromptDialog { Owner = this, Title = "Rename Layer", Prompt = "Layer name:", InputText = layer.Name };
        // A blank name or a cancelled dialog leaves the layer unchanged.
        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.InputText))
        {
            layer.Name = dlg.InputText.Trim();
            RebuildLayerBar();
            PushLiveUpdate();
        }
    }

    /// <summary>"VARIABLE OP VALUE" (e.g. "L:MY_VAR == 1", ops ==, !=, &gt;, &gt;=, &lt;, &lt;=); empty shows the layer always.</summary>
    private void EditLayerCondition()
    {
        var layer = GetCurrentPage()?.Layers.FirstOrDefault(l => l.Id == _activeLayerId);
        if (layer == null) return;
        string current = string.IsNullOrWhiteSpace(layer.ConditionVariable) ? "" : $"{layer.ConditionVariable} {layer.ConditionOperator} {layer.ConditionValue}";
        var dlg = new TextPromptDialog
        {
            Owner = this, Title = "Layer Condition",
            Prompt = "Show this layer while (e.g. L:MY_VAR == 1, HC:Mode != 0, DCS:123 > 0.5). Empty = always:",
            InputText = current
        };
        if (dlg.ShowDialog() != true) return;
        string text = (dlg.InputText ?? "").Trim();
        // Clearing sets only ConditionVariable to null. The operator and value stay stored but are
        // not shown, since display and editing check only the variable.
        if (text.Length == 0)
        {
            layer.ConditionVariable = null;
        }
        else
        {
            // Variable and value cannot contain whitespace. Two-character operators are tried
            // before their one-character prefixes, so "L:A >= 1" captures ">=".
            var m = System.Text.RegularExpressions.Regex.Match(text, @"^(\S+)\s*(==|!=|>=|<=|>|<|=)\s*(\S+)$");
            if (!m.Success)
            {
                CustomMessageBox.Show(this, "Write the condition as VARIABLE OPERATOR VALUE, for example L:MY_VAR == 1.",
                    "Layer Condition", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            layer.ConditionVariable = m.Groups[1].Value;
            // A single "=" is stored as "==".
            layer.ConditionOperator = m.Groups[2].Value == "=" ? "==" : m.Groups[2].Value;
            layer.ConditionValue = m.Groups[3].Value;
        }
        RebuildLayerBar();
        PushLiveUpdate();
    }

    // ── Toolbar actions ─────────────────────────────────────────────────────

    private void PopulateMonitorCombo()
    {
        // The flag's earlier value is restored in finally, so a nested call does not end
        // suppression early while the list is refilled.
        bool was = _suppressMonitorClear;
        _suppressMonitorClear = true;
        try
        {
            int keep = _cmbWindowMonitor.SelectedIndex;
            _cmbWindowMonitor.Items.Clear();
            // The screen list comes from Windows Forms and is numbered from 1 in the labels.
            var screens = System.Windows.Forms.Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
                _cmbWindowMonitor.Items.Add($"Screen {i + 1} ({screens[i].Bounds.Width}x{screens[i].Bounds.Height}){(screens[i].Primary ? " primary" : "")}");
            // The earlier index is clamped into the new list: -1 becomes 0, and an index past the
            // end becomes the last screen. With no screens the result is -1, which means no
            // selection.
            _cmbWindowMonitor.SelectedIndex = Math.Min(Math.Max(0, keep), _cmbWindowMonitor.Items.Count - 1);
        }
        finally { _suppressMonitorClear = was; }
    }

    private void PopulateLanAdapters()
    {
        _suppressLanAdapter = true;
        try
        {
            string? saved = null;
            // An unreadable setting counts as no saved adapter, and the first adapter is picked.
            try { saved = SettingsCache.Instance.GetUiSettings().TouchPanelLanAdapterId; } catch { }
            _cmbLanAdapter.Items.Clear();
            foreach (var (id, friendly, ip) in ListLanAdapters())
            {
                var item = new ComboBoxItem { Content = $"{friendly}  ({ip})", Tag = id };
                _cmbLanAdapter.Items.Add(item);
                // Items are matched on the adapter id kept in Tag, not on their display text.
                if (id == saved) _cmbLanAdapter.SelectedItem = item;
            }
            if (_cmbLanAdapter.SelectedItem == null && _cmbLanAdapter.Items.Count > 0)
                _cmbLanAdapter.SelectedIndex = 0;
        }
        finally { _suppressLanAdapter = false; }
    }

    /// <summary>This PC's address on the picked network, or "your-pc-ip" when it has none.</summary>
    private string GetLanIp()
    {
        var adapters = ListLanAdapters();
        string? picked = (_cmbLanAdapter.SelectedItem as ComboBoxItem)?.Tag as string;
        var hit = adapters.FirstOrDefault(a => a.Id == picked);
        // FirstOrDefault on a tuple list returns a default tuple with a null Ip when nothing
        // matches, so the null check detects a missing adapter.
        if (hit.Ip != null) return hit.Ip;
        return adapters.Count > 0 ? adapters[0].Ip : "your-pc-ip";
    }

    /// <summary>Saves the panel and starts it when it isn't running yet, for a look in a browser or window.</summary>
    private void RunCurrentPanel()
    {
        // The order matters: the open editor is committed, the UI is copied into the config, and
        // the config is saved before any start. A panel that is already running is not restarted.
        CommitPaneEditor();
        SaveUiToConfig();
        TouchPanelStore.SaveGlobal(_config);
        if (!TouchPanelRuntime.Instance.IsPanelServerRunning(_config.Id))
            TouchPanelRuntime.Instance.EnsurePanelRunning(_config);
    }

    private void OpenInBrowser()
    {
        RunCurrentPanel();
        // UseShellExecute makes the OS open the URL in the default browser. Failures are reported
        // instead of thrown.
        try { Process.Start(new ProcessStartInfo($"http://localhost:{_config.Port}") { UseShellExecute = true }); }
        catch (Exception ex)
        {
            CustomMessageBox.Show(this, "The browser could not be opened: " + ex.Message, "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenLocalWindow()
    {
        RunCurrentPanel();
        TouchPanelRuntime.Instance.LaunchLocalWindow(_config);
    }

    private void OpenVrDialog()
    {
        // The callback captures this panel, so it starts the panel the dialog was opened for even
        // if _config changes while the modeless dialog is open.
        var panel = _config;
        var dlg = new Views.VR.VrPanelDialog(panel.Id, panel.Name, panel.Width, panel.Height) { Owner = this };
        dlg.StartPanelRequested += () => TouchPanelRuntime.Instance.EnsurePanelRunning(panel);
        dlg.Show();
    }

    // ── Ports ─────────────────────────────────────────────────────────────────

    /// <summary>Another panel of this profile (attached directly or through a group) on <paramref name="port"/>, or null.</summary>
    private TouchPanelConfig? FindPortClash(TouchPanelConfig config, int port)
    {
        // The id set joins directly attached panels with the members of each attached group. Group
        // ids with no loaded group add nothing.
        var ids = new HashSet<Guid>(_profileRefs);
        foreach (var gid in TouchPanelStore.LoadProfileGroupRefs(_profileId))
            foreach (var pid in _allGroups.FirstOrDefault(g => g.Id == gid)?.PanelIds ?? new List<Guid>())
                ids.Add(pid);
        // A panel outside this profile never clashes.
        if (!ids.Contains(config.Id)) return null;
        return _allPanels.FirstOrDefault(p => p.Id != config.Id && p.Port == port && ids.Contains(p.Id));
    }

    /// <summary>Moves each of these panels that shares a port with another panel of this profile to a free port.</summary>
    private void MovePortClashesInThisProfile(IEnumerable<Guid> panelIds)
    {
        var moved = new List<string>();
        foreach (var id in panelIds)
        {
            var panel = _allPanels.FirstOrDefault(p => p.Id == id);
            // Each panel is re-checked after earlier moves are saved. If A and B share 8080 and
            // both are listed, A moves and B then no longer clashes and keeps 8080.
            if (panel == null || FindPortClash(panel, panel.Port) == null) continue;
            int old = panel.Port;
            // The new port comes from the store and is saved at once.
            panel.Port = TouchPanelStore.GetNextPort();
            TouchPanelStore.SaveGlobal(panel);
            moved.Add($"'{panel.Name}': {old} → {panel.Port}");
        }
        if (moved.Count == 0) return;
        // The port box is refreshed only when the panel being edited was in the list, so the UI
        // does not show a stale port.
        if (panelIds.Contains(_config.Id)) _txtPort.Text = _config.Port.ToString();
        CustomMessageBox.Show(this, "These panels shared a port with another panel of this profile and were moved:\n\n" + string.Join("\n", moved),
            "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
