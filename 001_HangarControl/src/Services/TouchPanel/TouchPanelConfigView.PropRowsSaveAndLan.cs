/*
 * Provides this configuration window's property-row builders, the zone input-learning dialog and
 * shape picker, the bottom bar, panel switching, form load and save, saving with runtime
 * reconciliation, live pushes to the running panel, and LAN access setup. Row edits report through
 * callbacks, and most of them end in UpdatePropsPanel, RebuildCanvas and PushLiveUpdate so the
 * editor, canvas and running panel stay in step. A focused text row stores its commit action in
 * the shared _pendingPropCommit field so the edit can be flushed from elsewhere. SaveUiToConfig
 * validates the form fields and copies them into _config before any persist, panel switch or live
 * push, and LoadConfigToUi fills the form from _config. SaveAll persists everything, then stops
 * disabled panels and starts enabled ones without putting two on the same port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using HangarControl.Helpers;
using HangarControl.Services.VR;
using HangarControl.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// TouchPanel configuration window. Three sections:
///   • Panel List — left sidebar, switch between panels
///   • Canvas — drag & resize widgets
///   • Settings — right sidebar, multi-tab property editor
/// </summary>
public partial class TouchPanelConfigView : Window
{
    /// <summary>
    /// Opens a modal dialog that listens to GlobalInputRuntime.ZoneLearnInput. The action is
    /// changed only if the dialog returns true with a non-null device and token. It then takes the
    /// captured device, token and label, gets ButtonIndex -1, and the props panel, canvas and
    /// running panel are refreshed. Cancel, or closing the window, leaves the action untouched.
    /// </summary>
    private void PickZoneLearnedInput(ZoneAction action)
    {
        // These locals are shared by the learn handler and the code after ShowDialog. Each input
        // received overwrites them, so the last input before Use This is the one applied.
        string? capturedDevice = null, capturedToken = null, capturedLabel = null;

        var win = new Window {
            Title = "Learn Zone Input", Width = 440, Height = 210,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            Background = BgWindow, Foreground = FgNormal, ResizeMode = ResizeMode.NoResize
        };
        // The chrome style is optional: if the lookup throws or finds no Style, the dialog keeps
        // the plain settings from its initializer.
        try
        {
            if (Application.Current.TryFindResource("App.ChromeDialogStyle") is Style chrome)
                win.Style = chrome;
        }
        catch { }
        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock { Text = "Turn the knob or press the control you want on your Knobster or MIDI device.",
            Foreground = FgNormal, TextWrapping = TextWrapping.Wrap, FontSize = 13 });
        var status = new TextBlock { Text = "Waiting for input…", Foreground = FgDim, FontSize = 12,
            Margin = new Thickness(0, 14, 0, 0) };
        stack.Children.Add(status);
        var btns = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        // Use This starts disabled, and only the learn handler enables it, so the dialog cannot be
        // accepted before an input has been captured.
        var btnUse = new Button { Content = "Use This", IsEnabled = false,
            Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 0),
            Background = Accent, Foreground = Brushes.White, BorderThickness = new Thickness(0) };
        var btnCancel = new Button { Content = "Cancel", Padding = new Thickness(12, 6, 12, 6) };
        btns.Children.Add(btnUse);
        btns.Children.Add(btnCancel);
        stack.Children.Add(btns);
        win.Content = stack;

        // The handler marshals onto the dialog's dispatcher with BeginInvoke, so the captured
        // locals and the status controls are only touched on the UI thread, whatever thread raises
        // the event.
        Action<string, string, string> onLearn = (dev, tok, lbl) =>
        {
            win.Dispatcher.BeginInvoke(() =>
            {
                capturedDevice = dev; capturedToken = tok; capturedLabel = lbl;
                status.Text = "Captured: " + lbl;
                status.Foreground = FgNormal;
                btnUse.IsEnabled = true;
            });
        };
        GlobalInputRuntime.ZoneLearnInput += onLearn;
        // Unsubscribing on Closed covers Use This, Cancel and the title-bar close alike. Without
        // it, the static event would keep calling into a closed dialog.
        win.Closed += (_, _) => GlobalInputRuntime.ZoneLearnInput -= onLearn;

        btnUse.Click += (_, _) => { win.DialogResult = true; win.Close(); };
        btnCancel.Click += (_, _) => { win.DialogResult = false; win.Close(); };

        // ShowDialog blocks until the dialog closes, and DialogResult is true only when Use This
        // was clicked.
        if (win.ShowDialog() == true && capturedDevice != null && capturedToken != null)
        {
            action.DeviceId = capturedDevice;
            action.InputToken = capturedToken;
            action.DeviceLabel = capturedLabel;
            action.ButtonIndex = -1;
            UpdatePropsPanel();
            RebuildCanvas();
            PushLiveUpdate();
        }
    }

    // Pick Shape chip row (applies to the whole zone at runtime).
    private UIElement MakeZoneShapeRow(TouchPanelWidget w)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        wrap.Children.Add(new TextBlock { Text = "Shape", FontSize = 10, Foreground = FgDim });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        row.Children.Add(Chip("Rectangle", "rect"));
        row.Children.Add(Chip("Circle", "circle"));
        wrap.Children.Add(row);
        return wrap;

        // The local function captures w, so every chip reads and writes the same widget. The chip
        // whose shape equals the current ZoneShape is filled with Accent, and the others get the
        // neutral grey.
        Border Chip(string label, string shape)
        {
            bool active = w.ZoneShape == shape;
            var chip = new Border {
                Background = active ? Accent : ThemePalette.Bg(48, 48, 48),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(8, 3, 8, 3),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = label, FontSize = 10, Foreground = Brushes.White },
                Tag = shape
            };
            chip.MouseLeftButtonUp += (_, _) =>
            {
                // Clicking the shape that is already active returns early, so it triggers no
                // rebuild or live push.
                if (w.ZoneShape == shape) return;
                w.ZoneShape = shape;
                // Chip colours are fixed when the chips are built, so the props panel is rebuilt
                // to move the Accent highlight onto the newly chosen chip.
                UpdatePropsPanel();
                RebuildCanvas();
                PushLiveUpdate();
            };
            return chip;
        }
    }

    /// <summary>
    /// IsChecked is set in the initializer before the handlers are attached, so building the row
    /// does not call onChange. After that, each toggle reports true or false straight to onChange.
    /// </summary>
    private UIElement MakeZoneCheckRow(string label, bool value, Action<bool> onChange)
    {
        var cb = new CheckBox {
            Content = label, IsChecked = value, Foreground = FgNormal, FontSize = 11,
            Margin = new Thickness(0, 4, 0, 0), VerticalContentAlignment = VerticalAlignment.Center,
        };
        cb.Checked += (_, _) => onChange(true);
        cb.Unchecked += (_, _) => onChange(false);
        return cb;
    }

    // ── Settings property row helpers ────────────────────────────────────────

    private UIElement MakePropRow(string label, string value, Action<string> onChange)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        wrap.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = FgDim });
        var tb = new TextBox {
            Text = value, Background = BgInput,
            Foreground = FgNormal, BorderBrush = BdInput, BorderThickness = new Thickness(1),
            Padding = new Thickness(4, 2, 4, 2), CaretBrush = FgNormal, FontSize = 12,
        };
        // Commit when this row loses focus; while it has focus the commit is kept
        // as the pending one so it can be flushed from elsewhere.
        Action commit = () => {
            // PresentationSource is null once the box is no longer in a displayed visual tree, for
            // example a box from a props panel that has since been rebuilt, so a late commit from
            // a discarded row is ignored.
            if (System.Windows.PresentationSource.FromVisual(tb) == null) return;
            // The text is trimmed before it is reported, so "  Main  " is committed as "Main".
            onChange(tb.Text.Trim());
        };
        tb.GotKeyboardFocus += (_, _) => _pendingPropCommit = commit;
        // The pending slot is cleared only if it still holds this row's commit, so a row that has
        // already taken focus keeps its registration. The commit then runs once on leaving focus.
        tb.LostFocus += (_, _) => { if (_pendingPropCommit == commit) _pendingPropCommit = null; commit(); };
        wrap.Children.Add(tb);
        return wrap;
    }

    /// <summary>
    /// Builds a labelled slider, a typed value box and −/+ buttons that all drive one value. step
    /// sets the precision: below 1, values are shown as F1 and rounded to one decimal; otherwise
    /// they are shown as F0, rounded to whole numbers, and the slider snaps to ticks.
    /// </summary>
    private UIElement MakePropSliderRow(string label, double value, double min, double max,
                                        Action<double> onChange, double step = 1)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 4, 0, 0), ClipToBounds = false };

        // Selectable value box + inline −/+ nudge buttons (no mouse wheel). Docked
        // flush Right so the + button sits at the row's far-right edge.
        var header = new DockPanel();
        // For example, a value of 12.345 shows as 12.3 with step 0.5 and as 12 with step 1.
        var valBox = new TextBox {
            Text = value.ToString(step < 1 ? "F1" : "F0"),
            FontSize = 10, Foreground = FgNormal, Background = BgInput,
            BorderBrush = BdInput, BorderThickness = new Thickness(1), CaretBrush = FgNormal,
            Width = 46, Height = 18, Padding = new Thickness(2, 0, 2, 0),
            TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        };
        // sliderRef is declared before the buttons so their click handlers can reach the slider,
        // which is created further down.
        Slider? sliderRef = null;

        var btnDec = new Button { Content = "−", Width = 18, Height = 18, FontSize = 10,
            Padding = new Thickness(0), Background = ThemePalette.Bg(48, 48, 48), Foreground = FgNormal,
            BorderBrush = BdInput, BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center };
        // Nudges set Slider.Value, so the ValueChanged handler updates the box and calls onChange.
        // The clamp holds the range: 99 plus step 5 with a max of 100 gives 100.
        btnDec.Click += (_, _) => { if (sliderRef != null) sliderRef.Value = Math.Clamp(sliderRef.Value - step, min, max); };
        var btnInc = new Button { Content = "+", Width = 18, Height = 18, FontSize = 10,
            Padding = new Thickness(0), Background = ThemePalette.Bg(48, 48, 48), Foreground = FgNormal,
            BorderBrush = BdInput, BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        btnInc.Click += (_, _) => { if (sliderRef != null) sliderRef.Value = Math.Clamp(sliderRef.Value + step, min, max); };

        // Right-docked children line up from the right edge in the order they are added, so +,
        // box, − are laid out as − box + from left to right. The label is added last and fills the
        // remaining width.
        DockPanel.SetDock(btnInc, Dock.Right); header.Children.Add(btnInc);
        DockPanel.SetDock(valBox, Dock.Right); header.Children.Add(valBox);
        DockPanel.SetDock(btnDec, Dock.Right); header.Children.Add(btnDec);
        header.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = FgDim });
        wrap.Children.Add(header);

        // The initial value is clamped into range, LargeChange is five steps, and tick snapping
        // applies only when step is 1 or more.
        var slider = new Slider {
            Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max),
            SmallChange = step, LargeChange = step * 5, IsSnapToTickEnabled = step >= 1, TickFrequency = step,
            Margin = new Thickness(8, 2, 14, 2), VerticalAlignment = VerticalAlignment.Center
        };
        sliderRef = slider;
        // suppressSync is a re-entry guard shared by the slider handler and the typed commit.
        bool suppressSync = false;

        slider.ValueChanged += (_, e) => {
            // When the typed commit sets slider.Value, the flag is raised, so this handler skips
            // and onChange is called once, from the commit, not twice.
            if (suppressSync) return;
            // Dragged values are rounded to the same precision as the box. For example, 7.46 with
            // step 0.1 becomes 7.5, and 7.46 with step 1 becomes 7.
            var v = Math.Round(e.NewValue, step < 1 ? 1 : 0);
            suppressSync = true;
            valBox.Text = v.ToString(step < 1 ? "F1" : "F0");
            suppressSync = false;
            onChange(v);
        };

        Action commit = () => {
            if (System.Windows.PresentationSource.FromVisual(valBox) == null) return; // detached
            // The box text is parsed with the current culture. Text that doesn't parse is left as
            // typed, and nothing is reported. Parsed text is clamped, so 250 with a max of 200
            // sets both slider and box to 200 before onChange.
            if (double.TryParse(valBox.Text, out var typed))
            {
                var clamped = Math.Clamp(typed, min, max);
                suppressSync = true;
                slider.Value = clamped;
                suppressSync = false;
                valBox.Text = clamped.ToString(step < 1 ? "F1" : "F0");
                onChange(clamped);
            }
        };
        valBox.GotKeyboardFocus += (_, _) => _pendingPropCommit = commit;
        valBox.LostFocus += (_, _) => { if (_pendingPropCommit == commit) _pendingPropCommit = null; commit(); };
        // Return moves focus to the next control. That raises LostFocus, which commits the typed
        // value.
        valBox.KeyDown += (_, e) => { if (e.Key == Key.Return) valBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); };

        wrap.Children.Add(slider);
        return wrap;
    }

    // ── Bottom bar ───────────────────────────────────────────────────────────

    private UIElement BuildBottomBar()
    {
        var bar = new Border
        {
            Background = BgCard,
            BorderBrush = BdCard,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 6, 12, 6)
        };

        var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        var save = MakeButton("Save", true);
        save.Click += (_, _) => SaveAll();
        var close = MakeButton("Close", false);
        // Close saves first. Setting DialogResult throws InvalidOperationException when the window
        // was not opened with ShowDialog; the exception is swallowed so Close still runs.
        close.Click += (_, _) => { SaveAll(); try { DialogResult = true; } catch (InvalidOperationException) { } Close(); };

        stack.Children.Add(save);
        stack.Children.Add(close);
        bar.Child = stack;
        return bar;
    }

    // ── Panel switching ──────────────────────────────────────────────────────

    /// <summary>Called externally to switch to a specific panel (e.g. from main app).</summary>
    public void ShowPanel(Guid panelId)
    {
        // Unknown ids and the panel already shown are ignored. Before _config is swapped, the pane
        // editor is committed and the form is written into the outgoing panel, so unsaved edits
        // carry over. The page index then resets to the first page.
        var target = _allPanels.FirstOrDefault(p => p.Id == panelId);
        if (target == null || target == _config) return;

        CommitPaneEditor();
        SaveUiToConfig();
        _config = target;
        _currentPageIndex = 0;
        LoadConfigToUi();
        RebuildCanvas();
    }

    // ── Load / Save UI ───────────────────────────────────────────────────────

    private void LoadConfigToUi()
    {
        // _loadingConfig stays true across every field assignment and rebuild below and is lowered
        // at the end, so code that checks it can tell load-driven changes apart from user edits.
        _loadingConfig = true;
        _txtName.Text = _config.Name;
        _txtWidth.Text = _config.Width.ToString();
        _txtHeight.Text = _config.Height.ToString();
        _txtPort.Text = _config.Port.ToString();
        _txtBgColor.Text = _config.BackgroundColor;
        _txtMargin.Text = _config.CanvasMargin.ToString();
        _txtGridRows.Text = _config.GridRows.ToString();
        _txtGridCols.Text = _config.GridColumns.ToString();
        _txtPageVar.Text = _config.PageVariable ?? "";
        _chkEnabled.IsChecked = _config.Enabled;
        _chkShowHeader.IsChecked = _config.ShowHeader;
        _chkShowFooter.IsChecked = _config.ShowFooter;
        _chkZoneFollow.IsChecked = _config.ZoneFollow;
        _chkHideCorner.IsChecked = _config.HideCornerButtons;
        _chkShowGrid.IsChecked = _config.ShowGrid;
        _chkSnapToGrid.IsChecked = _config.SnapToGrid;
        _chkLockAspect.IsChecked = _config.LockAspectRatio;
        _chkAutoBrowser.IsChecked = _config.AutoOpenBrowser;
        _chkAutoWindow.IsChecked = _config.AutoOpenLocalWindow;
        _chkWindowBar.IsChecked = _config.LocalWindowShowBar;
        // VR visibility is read from VrOverlayService by panel id, not from the panel config.
        _chkShowInVr.IsChecked = VrOverlayService.Instance.GetPanel(_config.Id).Enabled;

        // Monitor picker reads the screens this machine actually has right now.
        if (_cmbWindowMonitor.Items.Count == 0)
            PopulateMonitorCombo();
        _suppressMonitorClear = true;
        // The stored index is clamped into the combo's range. With two monitors listed, a stored 3
        // selects 1, and a negative value selects 0. _suppressMonitorClear is raised only around
        // this assignment.
        _cmbWindowMonitor.SelectedIndex = Math.Min(
            Math.Max(0, _config.LocalWindowMonitorIndex),
            Math.Max(0, _cmbWindowMonitor.Items.Count - 1));
        _suppressMonitorClear = false;

        RefreshPanelList();
        RebuildPageTabs();
        var page = GetCurrentPage();
        if (page != null)
        {
            // Only a non-null current page has its default layer ensured and its active layer
            // rechecked. With no page, _activeLayerId keeps its previous value.
            page.EnsureDefaultLayer();
            // Reopen the layer that was open last time while it still exists,
            // otherwise pick the layer to open for this page.
            if (_activeLayerId == Guid.Empty || !page.Layers.Any(l => l.Id == _activeLayerId))
                _activeLayerId = LayerToOpen(page);
        }
        RebuildLayerBar();
        UpdateConnectionInfo();
        _loadingConfig = false;
    }

    private void SaveUiToConfig()
    {
        _config.Name = _txtName.Text.Trim();
        // Numbers that don't parse fall back to defaults, and valid ones are clamped. Width "5000"
        // becomes 4096 and "abc" becomes 1024. Height is clamped to 240–4096 with a fallback of
        // 600.
        _config.Width = int.TryParse(_txtWidth.Text, out var w) ? Math.Clamp(w, 320, 4096) : 1024;
        _config.Height = int.TryParse(_txtHeight.Text, out var h) ? Math.Clamp(h, 240, 4096) : 600;
        // This runs when the text is not a number or differs from the current port. An in-range
        // port that FindPortClash reports no clash for is accepted. Otherwise, if the trimmed text
        // differs, the box is reset and a warning names the clash or the range. For example,
        // typing 80 while on 8080 resets the box to 8080 and shows the range message.
        if (!int.TryParse(_txtPort.Text, out var newPort) || newPort != _config.Port)
        {
            // Two panels can share a port when they are under different profiles, so a
            // port only has to be free of the panels that would run alongside this one.
            if (int.TryParse(_txtPort.Text, out newPort) && newPort >= 1024 && newPort <= 65535 &&
                FindPortClash(_config, newPort) == null)
            {
                _config.Port = newPort;
            }
            else if (_txtPort.Text.Trim() != _config.Port.ToString())
            {
                var asked = _txtPort.Text.Trim();
                _txtPort.Text = _config.Port.ToString();
                // FindPortClash is asked again only for an in-range number, so the warning can
                // name the clashing panel. Anything else gets the range message.
                var clash = int.TryParse(asked, out var p) && p >= 1024 && p <= 65535
                    ? FindPortClash(_config, p)
                    : null;
                CustomMessageBox.Show(this,
                    clash != null
                        ? $"Port {asked} is already used by '{clash.Name}', and a profile has both panels attached, so they would run at the same time and fight over it. Panels can share a port only when they are attached to different profiles. This one stays on {_config.Port}."
                        : $"'{asked}' is not a usable port (1024 to 65535). This panel stays on {_config.Port}.",
                    "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        // A blank colour falls back to #0D0D0D. The margin is clamped to 0–200 with a fallback of
        // 10, and grid rows and columns to 1–50 with fallbacks of 4 and 6.
        _config.BackgroundColor = string.IsNullOrWhiteSpace(_txtBgColor.Text) ? "#0D0D0D" : _txtBgColor.Text.Trim();
        _config.CanvasMargin = int.TryParse(_txtMargin.Text, out var m) ? Math.Clamp(m, 0, 200) : 10;
        _config.GridRows = int.TryParse(_txtGridRows.Text, out var gr) ? Math.Clamp(gr, 1, 50) : 4;
        _config.GridColumns = int.TryParse(_txtGridCols.Text, out var gc) ? Math.Clamp(gc, 1, 50) : 6;
        // A blank page variable is stored as null, not as an empty string.
        _config.PageVariable = string.IsNullOrWhiteSpace(_txtPageVar.Text) ? null : _txtPageVar.Text.Trim();
        _config.Enabled = _chkEnabled.IsChecked == true;
        _config.ShowHeader = _chkShowHeader.IsChecked == true;
        _config.ShowFooter = _chkShowFooter.IsChecked == true;
        _config.ZoneFollow = _chkZoneFollow.IsChecked == true;
        _config.HideCornerButtons = _chkHideCorner.IsChecked == true;
        _config.ShowGrid = _chkShowGrid.IsChecked == true;
        _config.SnapToGrid = _chkSnapToGrid.IsChecked == true;
        _config.LockAspectRatio = _chkLockAspect.IsChecked == true;
        _config.AutoOpenBrowser = _chkAutoBrowser.IsChecked == true;
        _config.AutoOpenLocalWindow = _chkAutoWindow.IsChecked == true;
        _config.LocalWindowShowBar = _chkWindowBar.IsChecked == true;
        // A combo with no selection (index -1) is stored as monitor 0.
        _config.LocalWindowMonitorIndex = _cmbWindowMonitor.SelectedIndex < 0 ? 0 : _cmbWindowMonitor.SelectedIndex;
    }

    // ── Save ─────────────────────────────────────────────────────────────────

    private void SaveAll()
    {
        // Both Save and Close come here. The pane editor and form are committed first so the
        // written panels include every edit. Then all panels, all groups and this profile's panel
        // references are persisted before runtime state is reconciled.
        CommitPaneEditor();
        SaveUiToConfig();
        TouchPanelStore.SaveAllGlobal(_allPanels);
        TouchPanelStore.SaveAllGroups(_allGroups);
        TouchPanelStore.SaveProfileRefs(_profileId, _profileRefs);

        // Reconcile running state to config.
        //
        // Pass 1: stop panels the user disabled.
        foreach (var p in _allPanels)
        {
            // Disabled panels are stopped, with their local windows closed, before the running
            // snapshot is taken, so their ports are not counted as taken.
            if (!p.Enabled)
                TouchPanelRuntime.Instance.StopPanel(p.Id, closeLocalWindow: true);
        }

        // Snapshot who is listening right now, so a panel whose port is already
        // taken by a running one is not started on top of it.
        var running = TouchPanelRuntime.Instance.GetRunningPanels();
        // runningIds lets a panel that is already running be passed to EnsurePanelRunning again,
        // even though its own port is already in runningPorts.
        var runningIds = new HashSet<Guid>(running.Select(r => r.Id));
        var runningPorts = new HashSet<int>(running.Select(r => r.Port));

        // Order matters: the profile's own panels claim their ports first, so a panel
        // that is merely enabled cannot take one away from an attached panel.
        foreach (var p in _allPanels
                     .Where(p => p.Enabled)
                     .OrderBy(p => _profileRefs.Contains(p.Id) ? 0 : 1))
        {
            // HashSet.Add returns false for a port already held, so a panel that isn't running is
            // skipped on a taken port. Each panel started also claims its port for the ones after
            // it. For example, attached A and unattached B both on 8080, neither running: A sorts
            // first and starts, and B is skipped.
            if (runningIds.Contains(p.Id) || runningPorts.Add(p.Port))
                TouchPanelRuntime.Instance.EnsurePanelRunning(p);
        }

        RefreshPanelList();
    }

    /// <summary>
    /// Push the widget's position to the running panel while the user is dragging,
    /// capped at 20 Hz, and schedule the regular throttled live update.
    /// </summary>
    private void PushGeometryLive(TouchPanelWidget w)
    {
        // The regular update is rescheduled on every drag step, whatever the cap does below, so
        // the full update still lands about 100 ms after the last move.
        PushLiveUpdate();

        if (!_config.Enabled) return;
        var now = DateTime.UtcNow;
        // Geometry pushes within 50 ms of the previous one are dropped. Moves at 0, 30 and 60 ms
        // send at 0 and 60 only, and the final position still reaches the panel through the live
        // update.
        if ((now - _lastGeomPush).TotalMilliseconds < 50) return;   // 20 Hz soft cap
        _lastGeomPush = now;
        TouchPanelRuntime.Instance.PushWidgetGeometry(_config.Id, w.Id, w.X, w.Y, w.W, w.H);
    }

    /// <summary>Push current in-memory changes to the running panel, throttled to 100 ms.</summary>
    private void PushLiveUpdate()
    {
        // The timer is created once, lazily, and reused. Each call restarts it, so a burst of
        // calls at 0, 60 and 120 ms leads to one PushLiveUpdateCore at about 220 ms.
        if (_liveUpdateThrottle == null)
        {
            _liveUpdateThrottle = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _liveUpdateThrottle.Tick += (_, _) =>
            {
                // Stopping inside Tick makes the timer fire once per burst instead of repeating
                // every 100 ms.
                _liveUpdateThrottle.Stop();
                PushLiveUpdateCore();
            };
        }
        _liveUpdateThrottle.Stop();
        _liveUpdateThrottle.Start();
    }

    private void PushLiveUpdateCore()
    {
        // Each live update writes the form into the config and saves this panel with SaveGlobal,
        // so live edits are persisted even without pressing Save. The port warning from
        // SaveUiToConfig can appear from here too. A disabled panel is saved but not refreshed.
        SaveUiToConfig();
        TouchPanelStore.SaveGlobal(_config);
        if (_config.Enabled)
            TouchPanelRuntime.Instance.RefreshPanel(_config.Id, _config);
    }

    private void EnableLanAccess()
    {
        // The form is saved first so a port just typed for this panel is already in _config.
        SaveUiToConfig();

        // Every panel binds its own port, so LAN access has to reserve all of
        // them, not just the one this window happens to show.
        var ports = _allPanels.Select(p => p.Port).Distinct().ToList();
        // The shown panel's port is added if no panel in _allPanels carries it, so the displayed
        // port is covered.
        if (!ports.Contains(_config.Port))
            ports.Add(_config.Port);

        try
        {
            // Builds a single cmd.exe command line that, for each port, deletes and then re-adds
            // the URL reservation and the firewall rule. Steps are joined with a single '&', so
            // each one runs even if the one before it failed, and the output of the delete steps
            // is sent to nul.
            var sb = new System.Text.StringBuilder();
            foreach (var port in ports)
            {
                // URL ACL: allows HttpListener to bind to all interfaces for this port.
                sb.Append($"netsh http delete urlacl url=http://+:{port}/ >nul 2>&1 & ");
                sb.Append($"netsh http add urlacl url=http://+:{port}/ sddl=D:(A;;GX;;;WD) & ");
                // Firewall: remove any existing rule first, then add fresh.
                sb.Append($"netsh advfirewall firewall delete rule name=\"HangarControl TouchPanel {port}\" >nul 2>&1 & ");
                sb.Append($"netsh advfirewall firewall add rule name=\"HangarControl TouchPanel {port}\" dir=in action=allow protocol=tcp localport={port} & ");
            }

            // Verb "runas" takes effect only with UseShellExecute true. Process.Start can return
            // null, hence the null-conditional call, and the elevated command is awaited for at
            // most 15 seconds.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/C {sb}",
                Verb = "runas",        // UAC prompt; no need to pre-elevate the whole app
                UseShellExecute = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };
            System.Diagnostics.Process.Start(psi)?.WaitForExit(15000);

            // Restart the servers so HttpListener picks up the new URL ACL.
            System.Threading.Tasks.Task.Run(() =>
            {
                // Enabled panels are restarted on a worker thread, with a wait of at most 5
                // seconds. If that times out, the message below still shows while restarts
                // continue. An exception from a restart arrives as AggregateException and reaches
                // the general catch.
                foreach (var panel in _allPanels.Where(p => p.Enabled))
                {
                    TouchPanelRuntime.Instance.StopPanel(panel.Id, closeLocalWindow: false);
                    TouchPanelRuntime.Instance.EnsurePanelRunning(panel);
                }
            }).Wait(5000);

            var ip = GetLanIp();
            var portList = string.Join(", ", ports);
            // The URL uses a [port] placeholder because each panel listens on its own port; the
            // reserved ports are listed just before it.
            CustomMessageBox.Show(this,
                $"LAN access configured for {ports.Count} panel port(s): {portList}\n\nConnect from any device on your network:\nhttp://{ip}:[port]\n\nIf the connection still fails, ensure your PC and device are on the same WiFi network.",
                "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // User clicked No on the UAC prompt.
            CustomMessageBox.Show(this,
                "LAN setup was cancelled. You can still use TouchPanel on this PC via localhost.",
                "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show(this, "Failed to enable LAN access: " + ex.Message, "TouchPanel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateConnectionInfo()
    {
        // Picks one of three lines. LAN is shown as working when the runtime reports LAN enabled
        // for this panel. The LAN address is shown as inactive when an address was found.
        // Otherwise only the local URL is offered.
        var ip = GetLanIp();
        var localUrl = $"http://localhost:{_config.Port}";
        var actualOk = TouchPanelRuntime.Instance.IsPanelLanEnabled(_config.Id);
        // lanFound is false only when GetLanIp returned exactly the text "your-pc-ip".
        var lanFound = ip != "your-pc-ip";

        if (actualOk)
            _connectionInfo.Text = $"Local: {localUrl}     |     Wi-Fi / LAN: http://{ip}:{_config.Port}     |     Open this URL in any browser on the same network";
        else if (lanFound)
            _connectionInfo.Text = $"Local: {localUrl}     |     Wi-Fi / LAN: http://{ip}:{_config.Port}     |     LAN not active - start the panel, or click Enable LAN Access for remote devices";
        else
            _connectionInfo.Text = $"Local: {localUrl}     |     LAN: No network adapter found (click Enable LAN Access for remote devices)";
    }

    /// <summary>Enumerates active non-loopback IPv4 adapters in a stable order.</summary>
    private static List<(string Id, string Friendly, string Ip)> ListLanAdapters()
    {
        // Skips interfaces that are not Up, and loopback ones. From each remaining adapter it
        // takes the first IPv4 unicast address outside 169.254.x.x, and adapters without one are
        // left out. Order follows GetAllNetworkInterfaces.
        var list = new List<(string, string, string)>();
        try
        {
            foreach (var iface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || iface.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;
                var addr = iface.GetIPProperties().UnicastAddresses
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                      && !a.ToString().StartsWith("169.254."));
                if (addr != null)
                    list.Add((iface.Id, iface.Name, addr.ToString()));
            }
        }
        catch { }
        return list;
    }
}
