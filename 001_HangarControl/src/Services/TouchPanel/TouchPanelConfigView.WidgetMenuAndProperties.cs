/*
 * Supports editing the touch panel designer canvas: it lays out the hit areas used to resize a
 * widget, starts a resize, builds each widget's right-click menu, opens the modal widget editor,
 * builds the resizable properties sidebar, and saves the inline pane editor back to the page.
 * Editing replaces a widget with a new object that keeps the same Id, so later actions look
 * widgets up again in the current page by Id. Selection state is shared between these methods:
 * _selectedWidget is the primary widget and _selectedWidgets is the full set. Most actions follow
 * the same order: call CommitPaneEditor first, then change the page's Widgets list, then call
 * RebuildCanvas, UpdatePropsPanel and PushLiveUpdate. DesignerRotationFor and ReadDesignerVariable
 * work out a preview rotation from live simulator or runtime values, and fall back to the saved
 * angle when those values are missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;
using HangarControl;
using HangarControl.Helpers;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// Design-time touch panel editor.
/// Canvas editing with drag-to-move and per-widget properties.
/// </summary>
public partial class TouchPanelConfigView : Window
{
    /// <summary>
    /// Shared serializer options, used both for the JSON copy buffer and for the
    /// serialize-then-deserialize round trip that clones widgets in Duplicate.
    /// </summary>
    private static readonly JsonSerializerOptions _json;

    /// <summary>
    /// Places eight handles: four edge bands centred on the widget's edges and four corner squares
    /// centred on its corners. The edge bands are shortened by the corner size at each end so they
    /// do not overlap the corners. Example: for X=100, Y=50, W=200, H=80, the top band sits at
    /// (122, 43) with size 156x14, and the top-left square sits at (89, 39) with size 22x22.
    /// </summary>
    private void AddResizeHandle(TouchPanelWidget widget, Border border)
    {
        const int hit = 14;          // thick edge bands
        int corner = 22;             // big corner hit squares

        AddEdgeHandle(widget, border, widget.X + corner, widget.Y - hit / 2, widget.W - corner * 2, hit, Cursors.SizeNS, "top");
        AddEdgeHandle(widget, border, widget.X + corner, widget.Y + widget.H - hit / 2, widget.W - corner * 2, hit, Cursors.SizeNS, "bottom");
        AddEdgeHandle(widget, border, widget.X - hit / 2, widget.Y + corner, hit, widget.H - corner * 2, Cursors.SizeWE, "left");
        AddEdgeHandle(widget, border, widget.X + widget.W - hit / 2, widget.Y + corner, hit, widget.H - corner * 2, Cursors.SizeWE, "right");
        AddEdgeHandle(widget, border, widget.X - corner / 2, widget.Y - corner / 2, corner, corner, Cursors.SizeNWSE, "topleft");
        AddEdgeHandle(widget, border, widget.X + widget.W - corner / 2, widget.Y - corner / 2, corner, corner, Cursors.SizeNESW, "topright");
        AddEdgeHandle(widget, border, widget.X - corner / 2, widget.Y + widget.H - corner / 2, corner, corner, Cursors.SizeNESW, "bottomleft");
        AddEdgeHandle(widget, border, widget.X + widget.W - corner / 2, widget.Y + widget.H - corner / 2, corner, corner, Cursors.SizeNWSE, "bottomright");
    }

    /// <summary>
    /// Switches the canvas into resize mode. The edge name and the widget's starting geometry are
    /// stored so that later mouse moves can compute the new size from the distance moved since
    /// _dragStart.
    /// </summary>
    private void StartEdgeResize(MouseButtonEventArgs e, TouchPanelWidget widget, Border border, string edge)
    {
        _isResizing = true;
        // Dragging is cleared so that the move handler does not also treat this press as a drag.
        _isDragging = false;
        _resizeEdge = edge;
        _dragElement = border;
        _dragStart = HangarControl.Services.Remote.RemotePointer.GetPosition(e, _designCanvas);
        _dragOrigW = widget.W;
        _dragOrigH = widget.H;
        _dragOrigX = widget.X;
        _dragOrigY = widget.Y;
        // Capturing the mouse on the canvas keeps move and up events arriving even after the
        // pointer leaves the small handle.
        _designCanvas.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Builds a new menu for one widget. The item counts in the headers reflect the selection at
    /// the moment the menu is built, not when an item is clicked.
    /// </summary>
    private ContextMenu BuildWidgetContextMenu(TouchPanelWidget widget)
    {
        var menu = new ContextMenu
        {
            Background = ThemePalette.Bg(28, 28, 28),
            BorderBrush = ThemePalette.Line(64, 64, 64),
            BorderThickness = new Thickness(1),
        };
        var editItem = new MenuItem
        {
            Header = "Edit Widget",
            Foreground = FgNormal,
            Background = Brushes.Transparent,
        };
        editItem.Click += (_, _) =>
        {
            EditWidget(widget);
        };
        // The count is the full selection size only when this widget is part of the selection.
        // Example: three widgets selected including this one gives "Copy (3)"; right-clicking a
        // widget outside the selection gives "Copy".
        int copyCount = _selectedWidgets.Contains(widget) ? _selectedWidgets.Count : 1;
        var copyItem = new MenuItem
        {
            Header = copyCount > 1 ? $"Copy ({copyCount})" : "Copy",
            Foreground = FgNormal,
            Background = Brushes.Transparent,
        };
        copyItem.Click += (_, _) =>
        {
            // Always operate on the LIVE widget for this page, not the captured
            // closure. Otherwise "Copy" after Edit copies the pre-Edit snapshot
            // while Edit replaced the widget in the page list with a new object.
            CommitPaneEditor();
            var page = GetCurrentPage();
            if (page == null) return;
            // Looks the widget up by Id because Edit may have swapped in a new object. If it is
            // not found, the captured widget is used.
            var liveWidget = page.Widgets.FirstOrDefault(x => x.Id == widget.Id) ?? widget;
            // Selection membership is tested by Id, which still matches after a widget object has
            // been replaced.
            var ids = _selectedWidgets.Select(x => x.Id).ToHashSet();
            List<TouchPanelWidget> toCopy;
            if (!ids.Contains(liveWidget.Id) || ids.Count <= 1)
            {
                toCopy = new List<TouchPanelWidget> { liveWidget };
            }
            else
            {
                // When several are selected, widgets are taken from the page list in page order.
                // This copies their current state, and any selected widget no longer on the page
                // is left out.
                toCopy = page.Widgets.Where(x => ids.Contains(x.Id)).ToList();
            }
            // Each widget is stored as its own JSON string, so later edits on the canvas do not
            // change what was copied. The source config and page ids are kept next to the copied
            // text.
            _copiedWidgetsJson = toCopy.Select(x => System.Text.Json.JsonSerializer.Serialize(x, _json)).ToList();
            _copiedFromPage = (_config.Id, page.Id);
        };
        int dupCount = _selectedWidgets.Contains(widget) ? _selectedWidgets.Count : 1;
        var dupItem = new MenuItem
        {
            Header = dupCount > 1 ? $"Duplicate ({dupCount})" : "Duplicate",
            Foreground = FgNormal,
            Background = Brushes.Transparent,
        };
        dupItem.Click += (_, _) =>
        {
            // Always operate on the LIVE widget for this page (see Copy above).
            CommitPaneEditor();
            var page = GetCurrentPage();
            if (page == null) return;
            var liveWidget = page.Widgets.FirstOrDefault(x => x.Id == widget.Id) ?? widget;
            List<TouchPanelWidget> original;
            // Unlike Copy, membership here is an object-reference test. A multi-duplicate happens
            // only when the live object itself is selected and more than one widget is selected.
            if (!_selectedWidgets.Contains(liveWidget) || _selectedWidgets.Count <= 1)
                original = new() { liveWidget };
            else
                original = _selectedWidgets.ToList();
            // The selection is cleared before cloning so that afterwards only the new copies are
            // selected.
            _selectedWidgets.Clear();
            TouchPanelWidget? lastDup = null;
            foreach (var w in original)
            {
                // A JSON round trip produces a deep copy. If deserialization returns null, that
                // widget is skipped.
                var clone = JsonSerializer.Deserialize<TouchPanelWidget>(JsonSerializer.Serialize(w, _json), _json);
                if (clone != null)
                {
                    // A fresh Id keeps Id-based lookups, such as those in Copy and Edit, from
                    // finding the source widget instead of the clone.
                    clone.Id = Guid.NewGuid();
                    clone.LayerId = _activeLayerId;
                    // Offsets by 20 so the copy does not hide its source. Example: (100, 50)
                    // becomes (120, 70).
                    clone.X += 20;
                    clone.Y += 20;
                    page.Widgets.Add(clone);
                    _selectedWidgets.Add(clone);
                    lastDup = clone;
                }
            }
            // The last clone becomes the primary selection; this stays null if every clone failed.
            _selectedWidget = lastDup;
            RebuildCanvas();
            UpdatePropsPanel();
            PushLiveUpdate();
        };
        int delCount = _selectedWidgets.Contains(widget) ? _selectedWidgets.Count : 1;
        var deleteItem = new MenuItem
        {
            Header = delCount > 1 ? $"Delete ({delCount})" : "Delete",
            Foreground = FgNormal,
            Background = Brushes.Transparent,
        };
        // Uses the widget captured when the menu was built and removes by reference. The pane
        // editor is not committed first, and a widget no longer in the list is left where it is.
        deleteItem.Click += (_, _) =>
        {
            var page = GetCurrentPage();
            if (page == null) return;
            List<TouchPanelWidget> toDelete;
            if (!_selectedWidgets.Contains(widget) || _selectedWidgets.Count <= 1)
                toDelete = new() { widget };
            else
                toDelete = _selectedWidgets.ToList();
            foreach (var w in toDelete) page.Widgets.Remove(w);
            _selectedWidget = null;
            _selectedWidgets.Clear();
            RebuildCanvas();
            UpdatePropsPanel();
            PushLiveUpdate();
        };
        var sizeToGridItem = new MenuItem
        {
            Header = "Size to Grid Cell",
            Foreground = FgNormal,
            Background = Brushes.Transparent,
        };
        sizeToGridItem.Click += (_, _) =>
        {
            // The cell counts are passed in the same order as the menu header, so "2x1" passes (2,
            // 1).
            SizeWidgetToGrid(widget, 1, 1);
            RebuildCanvas();
            UpdatePropsPanel();
            PushLiveUpdate();
        };

        var sizeTo2x1Item = new MenuItem
        {
            Header = "Size 2x1 Cells",
            Foreground = FgNormal,
            Background = Brushes.Transparent,
        };
        sizeTo2x1Item.Click += (_, _) =>
        {
            SizeWidgetToGrid(widget, 2, 1);
            RebuildCanvas();
            UpdatePropsPanel();
            PushLiveUpdate();
        };

        var sizeTo1x2Item = new MenuItem
        {
            Header = "Size 1x2 Cells",
            Foreground = FgNormal,
            Background = Brushes.Transparent,
        };
        sizeTo1x2Item.Click += (_, _) =>
        {
            SizeWidgetToGrid(widget, 1, 2);
            RebuildCanvas();
            UpdatePropsPanel();
            PushLiveUpdate();
        };

        var sizeTo2x2Item = new MenuItem
        {
            Header = "Size 2x2 Cells",
            Foreground = FgNormal,
            Background = Brushes.Transparent,
        };
        sizeTo2x2Item.Click += (_, _) =>
        {
            SizeWidgetToGrid(widget, 2, 2);
            RebuildCanvas();
            UpdatePropsPanel();
            PushLiveUpdate();
        };

        var sizeTo3x3Item = new MenuItem
        {
            Header = "Size 3x3 Cells",
            Foreground = FgNormal,
            Background = Brushes.Transparent,
        };
        sizeTo3x3Item.Click += (_, _) =>
        {
            SizeWidgetToGrid(widget, 3, 3);
            RebuildCanvas();
            UpdatePropsPanel();
            PushLiveUpdate();
        };

        var fitToCanvasItem = new MenuItem
        {
            Header = "Fit to Canvas",
            Foreground = FgNormal,
            Background = Brushes.Transparent,
        };
        fitToCanvasItem.Click += (_, _) =>
        {
            // Fills the whole panel. Example: on a 1280x800 config the widget becomes X=0, Y=0,
            // W=1280, H=800. Selection is not changed.
            widget.X = 0;
            widget.Y = 0;
            widget.W = _config.Width;
            widget.H = _config.Height;
            RebuildCanvas();
            UpdatePropsPanel();
            PushLiveUpdate();
        };

        void AddSep(ContextMenu m) => m.Items.Add(new Separator());

        // Menu order: the editing actions, a separator, the sizing actions, a separator, then
        // Delete last.
        menu.Items.Add(editItem);
        menu.Items.Add(copyItem);
        menu.Items.Add(dupItem);
        AddSep(menu);
        menu.Items.Add(fitToCanvasItem);
        menu.Items.Add(sizeToGridItem);
        menu.Items.Add(sizeTo2x1Item);
        menu.Items.Add(sizeTo1x2Item);
        menu.Items.Add(sizeTo2x2Item);
        menu.Items.Add(sizeTo3x3Item);
        AddSep(menu);
        menu.Items.Add(deleteItem);

        return menu;
    }

    /// <summary>
    /// WORLD rotation for the designer's widget preview.
    /// Prefers the LIVE watch variable while the runtime is running; when the
    /// variable is offline, falls back to the saved rotation.
    /// </summary>
    private static double DesignerRotationFor(TouchPanelWidget widget)
    {
        try
        {
            // With neither dynamic mode enabled, the saved angle is used even while the runtime is
            // running.
            if (!widget.RotateWithWatch && !widget.RotateFromStates)
                return widget.Rotation;
            if (!TouchPanelRuntime.Instance.IsRunning)
                return widget.Rotation; // SIM-only: saved angle
            var liveValue = ReadDesignerVariable(widget.WatchType, widget.WatchVariable, widget.WatchUnits);
            if (!liveValue.HasValue)
                return widget.Rotation; // SIM-only / variable offline: no dynamic input
            // State-based rotation takes precedence over RotateWithWatch when both are set. The
            // first matching state wins, and if none match the saved angle is used.
            if (widget.RotateFromStates && widget.WatchStates != null)
            {
                foreach (var s in widget.WatchStates)
                {
                    if (s.Matches(liveValue.Value)) return s.Rotation;
                }
                return widget.Rotation;
            }
            if (widget.RotateWithWatch)
            {
                // A linear mapping from the live value. Example: base 0, zero value 10, 3 degrees
                // per unit and a live value of 40 give 90, which min 0 and max 60 then clamp to
                // 60.
                var angle = widget.RotateBaseDegrees +
                            (liveValue.Value - widget.RotateZeroValue) * widget.RotateDegreesPerUnit;
                // Taking the min and max first means a reversed range, with min greater than max,
                // still clamps correctly.
                var lo = Math.Min(widget.RotateMinDegrees, widget.RotateMaxDegrees);
                var hi = Math.Max(widget.RotateMinDegrees, widget.RotateMaxDegrees);
                return Math.Clamp(angle, lo, hi);
            }
        }
        catch { }
        // Reached after an exception, or when RotateFromStates is set with null WatchStates and
        // RotateWithWatch is off.
        return widget.Rotation;
    }

    /// <summary>
    /// Best-effort live variable read for the DESIGNER preview. Reads the same
    /// source the panel would at runtime while connected; null when the source is offline.
    /// </summary>
    private static double? ReadDesignerVariable(string? type, string? variable, string? units)
    {
        // An empty or null variable name means there is no live input to read.
        if (string.IsNullOrEmpty(variable)) return null;
        try
        {
            // The type is compared case-insensitively. A null type falls through to the default
            // SimVar branch.
            switch (type?.ToLowerInvariant())
            {
                case "toggle": return null; // interactive only -- ignore changes
                case "lvar":
                {
                    return null; // L: cache reads are async; preview can't wait -- fall back to saved
                }
                case "hcvar":
                    return HangarControl.Services.ControlBindings.HcVariableRuntime.Instance.Get(variable);
                case "flag":
                {
                    // Removes an optional five-character "FLAG:" prefix, then maps the flag's
                    // state to 1.0 or 0.0.
                    var fn = variable.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase) ? variable[5..] : variable;
                    return HangarControl.Services.ControlBindings.FlagRuntimeService.Instance.GetFlagState(fn) ? 1.0 : 0.0;
                }
                case "dcsarg":
                {
                    var dcs = HangarControl.Services.DCS.DcsControlService.Instance;
                    if (!dcs.IsConnected) return null;
                    var dn = variable.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase) ? variable[4..] : variable;
                    // A numeric name is read as a DCS argument number; any other name is read as a
                    // LoGet value. Example: "DCS:123" reads argument 123.
                    return int.TryParse(dn, out int argNum) ? dcs.GetArgumentValue(argNum) : (double)dcs.GetLoGetValue(dn);
                }
                case "dcsloget":
                {
                    var dcs = HangarControl.Services.DCS.DcsControlService.Instance;
                    if (!dcs.IsConnected) return null;
                    var ln = variable.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase) ? variable[4..] : variable;
                    return dcs.GetLoGetValue(ln);
                }
                default: // SimVar / A: / K:
                {
                    var simName = variable;
                    // Removes a two-character "A:" or "K:" prefix so the plain SimVar name is
                    // looked up.
                    if (variable.StartsWith("A:", StringComparison.OrdinalIgnoreCase) || variable.StartsWith("K:", StringComparison.OrdinalIgnoreCase))
                        simName = variable.Substring(2);
                    var sim = HangarControl.Services.SimConnect.SimConnectService.Instance;
                    if (sim == null || !sim.IsConnected) return null;
                    // Units default to "number", and "freq" or "frequency" is read in MHz.
                    var u = string.IsNullOrEmpty(units) ? "number" : units;
                    if (u.Equals("freq", StringComparison.OrdinalIgnoreCase) || u.Equals("frequency", StringComparison.OrdinalIgnoreCase))
                        u = "MHz";
                    return sim.SimVarReader.TryGetValue(simName, u, out double dv) ? dv : null;
                }
            }
        }
        catch { return null; }
    }

    private void EditWidget(TouchPanelWidget widget)
    {
        // TargetZone: edit the live widget, no gauge/size tricks.
        if (widget.Type == WidgetType.TargetZone)
        {
            _selectedWidget = widget;
            _selectedWidgets.Clear(); _selectedWidgets.Add(widget);
            RebuildCanvas();
            UpdatePropsPanel();
            return;
        }
        // Saves any open pane edits and then finds the current object by Id, so the dialog starts
        // from the latest state.
        CommitPaneEditor();
        widget = GetCurrentPage()?.Widgets.FirstOrDefault(x => x.Id == widget.Id) ?? widget;

        // The gauge and size are captured before the dialog opens, because the dialog edits this
        // widget and redraws the canvas through its callback while it is open.
        var oldGaugeId = widget.GaugeId;
        var oldW = widget.W;
        var oldH = widget.H;

        var dialog = new TouchPanelButtonEditDialog(widget, 0, 0, this, () => { RebuildCanvas(); PushLiveUpdate(); }, _allPanels);
        // On cancel or a null result, the page list is left as is and only the properties panel is
        // refreshed.
        if (dialog.ShowDialog() != true || dialog.Result == null)
        {
            // User cancelled -- just refresh the panel
            UpdatePropsPanel();
            return;
        }

        // Preserve ID, Layer, and position from the original
        dialog.Result.X = widget.X;
        dialog.Result.Y = widget.Y;
        dialog.Result.W = oldW;  // preserve user's resized dimensions unless gauge changed
        dialog.Result.H = oldH;
        // Keeping the Id means selection and Id-based lookups still match the replacement.
        dialog.Result.Id = widget.Id;
        dialog.Result.LayerId = widget.LayerId;

        // If gauge changed, fit to canvas
        if (!string.IsNullOrEmpty(dialog.Result.GaugeId) && dialog.Result.GaugeId != oldGaugeId)
        {
            var (natW, natH) = GaugeLibraryStore.GetGaugeNaturalSize(dialog.Result.GaugeId);
            HangarControl.App.Logger?.LogVerbose("TouchPanel", "TP-GAUGE-RESIZE",
                $"Gauge resize: id={dialog.Result.GaugeId}, nat={natW}x{natH}, origSize={oldW}x{oldH}");
            // A non-positive natural size leaves the earlier width and height unchanged.
            if (natW > 0 && natH > 0)
            {
                // 90% of canvas, keep aspect ratio
                double maxW = _config.Width * 0.9, maxH = _config.Height * 0.9;
                // Example: a 1000x600 canvas gives limits of 900x540. A 300x200 gauge then gets
                // scale min(3, 2.7) = 2.7, so it becomes 810x540 placed at (95, 30).
                double scale = Math.Min(maxW / natW, maxH / natH);
                dialog.Result.W = natW * scale;
                dialog.Result.H = natH * scale;
                dialog.Result.X = (_config.Width - dialog.Result.W) / 2;
                dialog.Result.Y = (_config.Height - dialog.Result.H) / 2;
            }
        }

        // Update in the widget list
        var page = GetCurrentPage();
        if (page != null)
        {
            // The replacement happens only if the original object is still in the list, matched by
            // reference.
            var idx = page.Widgets.IndexOf(widget);
            if (idx >= 0) page.Widgets[idx] = dialog.Result;
        }

        _selectedWidget = dialog.Result;
        _selectedWidgets.Clear();
        _selectedWidgets.Add(dialog.Result);
        RebuildCanvas();
        UpdatePropsPanel();
        PushLiveUpdate();
    }

    // -- Widget Properties Panel (right side) --

    private UIElement BuildPropertiesPanel()
    {
        // The sidebar starts 420 wide, and the splitter keeps its width between 300 and 760.
        var bar = new Border
        {
            Background = BgCard,
            BorderBrush = BdCard,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Width = 420,
            MinWidth = 300,
            MaxWidth = 760
        };
        var dock = new DockPanel { LastChildFill = true };

        // Drag strip on the left edge -- drag to resize the properties sidebar.
        var split = new Thumb
        {
            Width = 6,
            Cursor = Cursors.SizeWE,
            Background = ThemePalette.Bg(38, 38, 38),
            BorderThickness = new Thickness(0)
        };
        split.DragDelta += (_, e) =>
        {
            // The thumb sits on the left edge, so dragging left (a negative change) widens the
            // bar. Example: a 420 wide bar dragged -50 becomes 470, clamped to 300..760.
            double w = bar.Width - e.HorizontalChange;
            bar.Width = Math.Max(bar.MinWidth, Math.Min(bar.MaxWidth, w));
        };
        DockPanel.SetDock(split, Dock.Left);
        dock.Children.Add(split);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(14, 8, 20, 8)
        };

        // Mouse wheel scroll (like Button Editor)
        scroll.PreviewMouseWheel += (_, e) =>
        {
            // The wheel delta is used directly as a pixel offset, so a 120 notch upward scrolls up
            // 120. Marking the preview event handled stops inner controls from scrolling as well.
            scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta);
            e.Handled = true;
        };

        _propsPanel.Children.Add(_propsTitle);
        scroll.Content = _propsPanel;

        dock.Children.Add(scroll);
        bar.Child = dock;
        return bar;
    }

    /// Save edits made in the inline pane editor back onto the live widget.
    /// Identity/position/size are preserved (the pane only carries type/label/etc.).
    private void CommitPaneEditor()
    {
        // Does nothing when no pane editor is open, so callers can call this before any action
        // without checking first.
        if (_paneEditor == null || _paneEditorWidget == null) return;
        var orig = _paneEditorWidget;
        // BuildResult returns a new widget object, which then takes over the old one's identity
        // and geometry and its slot in the page list.
        var edited = _paneEditor.BuildResult();
        edited.Id = orig.Id;        // preserve identity so selection/related widgets stay bound
        edited.LayerId = orig.LayerId;
        edited.X = orig.X;
        edited.Y = orig.Y;
        edited.W = orig.W;
        edited.H = orig.H;
        var page = GetCurrentPage();
        if (page != null)
        {
            var idx = page.Widgets.IndexOf(orig);
            if (idx >= 0) page.Widgets[idx] = edited;
        }
        // Re-point selection bookkeeping at the edited widget
        if (ReferenceEquals(_selectedWidget, orig)) _selectedWidget = edited;
        if (_selectedWidgets.Remove(orig)) _selectedWidgets.Add(edited);
        // Clearing the editor makes any further call a no-op until a new pane edit begins.
        _paneEditor = null;
        _paneEditorWidget = null;
        RebuildCanvas();
        PushLiveUpdate();
    }
}
