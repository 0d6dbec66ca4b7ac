using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using HangarControl.Helpers;
using HangarControl.Services;
using HangarControl.Services.Caching;
using WebBrowser = System.Windows.Forms.WebBrowser;
using WpfBrush = System.Windows.Media.Brush;
using DataFormats = System.Windows.DataFormats;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Colors = System.Windows.Media.Colors;
using Brushes = System.Windows.Media.Brushes;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.IO.Path;
using Binding = System.Windows.Data.Binding;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBlock = System.Windows.Controls.TextBlock;
using ToolTip = System.Windows.Controls.ToolTip;
using StatusBar = System.Windows.Controls.Primitives.StatusBar;
using StatusBarItem = System.Windows.Controls.Primitives.StatusBarItem;

namespace HangarControl.Services.TouchPanel;

public partial class TouchPanelConfigView : Window
{
    private readonly Guid _profileId;
    private List<TouchPanelConfig> _allPanels;
    private List<Guid> _profileRefs;
    private TouchPanelConfig _config;
    private int _currentPageIndex;
    private TouchPanelWidget? _selectedWidget;
    private readonly HashSet<TouchPanelWidget> _selectedWidgets = new();
    // Pending commit for the widget currently focused in the properties panel. Lets us flush an in-flight edit before the focused TextBox is about to be destroyed by a context switch (e.g. switching to Layout).
    private Action? _pendingPropCommit;
    // Current selected pane editor (null = no EditorPane active).
    private TouchPanelWidgetEditor? _paneEditor;
    // The EditorPane widget that `_paneEditor` was rebuilt for, so the very same widget's existing editor is REUSED (and its unsaved edits preserved) across a full refresh - instead of rebuilt from the config and snapping to Saved. A different widget still gets a fresh editor. Cleared with the editor in ClearPropertiesPanelQuiet.
    private TouchPanelWidget? _paneEditorWidget;

    // Multi-select drag snapshot: each selected widget's origin (x,y) at DragStart.
    private List<(TouchPanelWidget w, double origX, double origY)>? _multiDragOrigins;
    private readonly ListBox _panelList = new();

    // Canvas preview
    private readonly Canvas _designCanvas = new();
    private readonly Border _canvasBorder = new();
    private double _zoomScale = 1.0;
    private readonly ScaleTransform _zoomTransform = new(1.0, 1.0);
    private readonly TextBlock _zoomLabel = new()
    {
        Text = "100%", Foreground = FgDim, FontSize = 11,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0)
    };

    private ScrollViewer? _canvasScroll;
    private bool _isPanning;
    private Point _panStart;
    private double _panOrigH, _panOrigV;

    // Drag state
    private bool _isDragging;
    private bool _isResizing;
    private Point _dragStart;
    private double _dragOrigX, _dragOrigY, _dragOrigW, _dragOrigH;
    private FrameworkElement? _dragElement;

    private readonly TextBox _txtName = new();
    private readonly TextBox _txtWidth = new();
    private readonly TextBox _txtHeight = new();
    private readonly TextBox _txtPort = new();
    private readonly TextBox _txtBgColor = new();
    private readonly TextBox _txtMargin = new();
    private readonly TextBox _txtGridRows = new();
    private readonly TextBox _txtPageVar = new();
    private readonly TextBox _txtGridCols = new();
    private readonly CheckBox _chkEnabled = new() { Content = "Enabled", Foreground = FgNormal, VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _chkShowHeader = new() { Content = "Header", Foreground = FgNormal, VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _chkShowFooter = new() { Content = "Footer", Foreground = FgNormal, VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _chkHideCorner = new()
    {
        Content = "Hide Corner Buttons",
        Foreground = FgNormal,
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = "Hide the page, fullscreen and settings buttons in the top right corner and the connection dot in the bottom right, on every browser, tablet and window showing this panel. Off leaves them to each browser's own settings"
    };
    private readonly CheckBox _chkZoneFollow = new()
    {
        Content = "Zone Following",
        Foreground = FgNormal,
        VerticalAlignment = VerticalAlignment.Center,
        ToolTip = "Only one knob is ever active. Engaging a target zone or lighting a gauge knob ring (G1000, GNS 530, GNS 430, GTN 750) releases every other zone and lit ring, on this panel and on any other open panel that also has Zone Following on."
    };
    private readonly CheckBox _chkShowGrid = new() { Content = "Grid", Foreground = FgNormal, VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _chkSnapToGrid = new() { Content = "Snap", Foreground = FgNormal, VerticalAlignment = VerticalAlignment.Center };

    private readonly CheckBox _chkLockAspect = new() { Content = "Lock Aspect", Foreground = FgNormal, VerticalAlignment = VerticalAlignment.Center,
        ToolTip = "Maintain aspect ratio while resizing any widget (gauges, webviews, images, etc.)" };

    private readonly CheckBox _chkAutoBrowser = new() { Content = "Auto Browser", Foreground = FgNormal, VerticalAlignment = VerticalAlignment.Center,
        ToolTip = "Auto-open this panel in the default browser when its profile is selected" };

    private readonly CheckBox _chkAutoWindow = new() { Content = "Auto Window", Foreground = FgNormal, VerticalAlignment = VerticalAlignment.Center,
        ToolTip = "Auto-open this panel as a borderless local window when its profile is selected" };

    private readonly CheckBox _chkShowInVr = new() { Content = "Show in VR", Foreground = FgNormal, VerticalAlignment = VerticalAlignment.Center,
        ToolTip = "Show this panel in your VR headset in DCS or MSFS while its profile runs. Hand controllers can press it. Turn VR on under Settings first; the VR button sets where it sits" };

    private readonly CheckBox _chkWindowBar = new() { Content = "Window Bar", Foreground = FgNormal, VerticalAlignment = VerticalAlignment.Center,
        ToolTip = "Show the move, maximize and close bar when the cursor reaches the top of the local window. Turn it off to keep the top of the panel clear" };

    private readonly ComboBox _cmbWindowMonitor = new() { Width = 120, VerticalAlignment = VerticalAlignment.Center,
        ToolTip = "Which monitor the local window opens on" };

    private readonly ComboBox _cmbLanAdapter = new() { Width = 280, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 2, 8, 2),
        ToolTip = "Which network's address to show for phones and tablets. Panels answer on every network, this only picks the address HangarControl gives you. Pick the one your phone or tablet is connected to." };

    private readonly TextBlock _connectionInfo = new()
    {
        Foreground = FgDim, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 4, 10, 4)
    };

    private readonly StackPanel _pageTabBar = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _pageLabel = new() { Foreground = FgDim, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

    private List<TouchPanelGroup> _allGroups;
    private readonly StackPanel _layerBar = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _layerLabel = new() { Foreground = FgDim, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
    private Guid _activeLayerId = Guid.Empty;

    private bool _loadingConfig;

    private readonly StackPanel _propsPanel = new();
    private readonly TextBlock _propsTitle = new() { Text = "No Selection", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = FgNormal };

    private readonly List<WebBrowser> _activeGaugeWebBrowsers = new();

    private readonly GaugeWebViewRenderer _gaugeRenderer = new();
    private readonly Dictionary<string, BitmapImage> _gaugeBitmapCache = new();
    private readonly HashSet<string> _gaugeRendersInFlight = new();
    private readonly Dictionary<string, BitmapSource> _webViewSnapshotCache = new();
    private readonly HashSet<string> _webViewSnapshotsInFlight = new();
    private readonly Dictionary<string, DateTime> _webViewSnapshotNextRetry = new();
    private readonly List<(ListBoxItem item, TouchPanelGroup group)> _groupDropTargets = new();
    private TouchPanelGroup? _selectedGroupAfterRefresh;
    private DateTime _lastGeomPush = DateTime.MinValue;
    private Guid? _remoteDragPanel;
    private string? _resizeEdge;
    private DispatcherTimer? _liveUpdateThrottle;
    // Suppresses the panel-list SelectionChanged handler the next time RebuildPanelList + re-select fires.
    private bool _suppressPanelSelection;
    // Suppresses the ClearPropertiesPanelQuiet call from SelectPanel.
    // When AddPage / AddLayer / other modification ops call RebuildPanelList, the WPF SelectedIndex assignment may fire SelectionChanged, which then calls
    // ClearPropertiesPanelQuiet and wipes out the per-page/per-layer controls the refresh just rebuilt. With this flag set, SelectPanel skips the cleanup.
    private bool _suppressMonitorClear;
    // Suppresses the selector handler the next time the adapter list is rebuilt, so filling the list does not count as the person choosing the address.
    private bool _suppressLanAdapter;

    // Widget clipboard survives closing and reopening the designer. Static so a new dialog sees it, and across panels and pages so widgets can be moved between them.
    private static List<string>? _copiedWidgetsJson;
    private static (Guid panelId, Guid pageId)? _copiedFromPage;

    // Minimum widths for the panel-list column buttons before the layout clamps.
    // Below 150 the list width has nothing left to reclaim, and above 600 the toolbar and page bar start clipping on reduced size monitors.
    private const double PanelListMinWidth = 150;
    private const double PanelListMaxWidth = 600;

    internal const bool ShowBuildWithAi = false;

    // Single source of truth for UI colours lives in Helpers.ThemePalette so future theme changes are one edit instead of scattered literals across the codebase.
    private static Color AccentColor => ThemePalette.BgColor(0xC0, 0x40, 0x00);
    private static SolidColorBrush Accent => new(AccentColor);
    private static SolidColorBrush AccentHover => ThemePalette.Bg(0xD0, 0x48, 0x00);
    private static SolidColorBrush BgWindow => ThemePalette.Bg(0x0D, 0x0D, 0x0D);      // #0D0D0D - near black chrome
    private static SolidColorBrush BgCard => ThemePalette.Bg(0x14, 0x14, 0x14);        // #141414 - card
    private static SolidColorBrush BgInput => ThemePalette.Bg(0x1A, 0x1A, 0x1A);       // #1A1A1A - input field
    private static SolidColorBrush BdCard => new(AccentColor);      // #C04000 - hard orange border
    private static SolidColorBrush BdInput => ThemePalette.Line(0x3A, 0x3A, 0x3A);      // #3A3A3A - subtle gray border
    private static SolidColorBrush FgNormal => ThemePalette.Fg(0xDC);                  // #DCDCDC
    private static SolidColorBrush FgDim => ThemePalette.Fg(0x88, 0x88, 0x88);         // #888888
    private static SolidColorBrush BgWidget => ThemePalette.Bg(0x2D, 0x2D, 0x30);      // #2D2D30
    private static SolidColorBrush BdWidget => new(AccentColor);    // #C04000

    /// <summary>
    /// Records the page and layer the designer is on for this panel, so PageToOpen and LayerToOpen
    /// can return to them. The maps are read from static methods, so they outlive this window and
    /// apply when the designer is reopened.
    /// </summary>
    private void RememberWhereWorking()
    {
        TouchPanelPage? page = GetCurrentPage();
        // No current page means nothing is recorded, and any earlier entry for this panel is kept.
        if (page == null)
        {
            return;
        }

        _lastPageByPanel[_config.Id] = page.Id;
        // The layer is stored only if it belongs to the current page, so a layer id left over from
        // another page is never filed under this one. Guid.Empty means no active layer and is
        // never stored.
        if (_activeLayerId != Guid.Empty && page.Layers.Any(l => l.Id == _activeLayerId))
        {
            _lastLayerByPage[page.Id] = _activeLayerId;
        }
    }

    // The layer to open for this page. The one the designer was last on if it is still there, otherwise the first. Empty when the page has none.
    private static Guid LayerToOpen(TouchPanelPage page)
    {
        // The remembered layer may since have been deleted, so it is checked against the page
        // before being reused.
        if (_lastLayerByPage.TryGetValue(page.Id, out Guid layerId) && page.Layers.Any(l => l.Id == layerId))
        {
            return layerId;
        }
        // Guid.Empty is the same "no layer" value that _activeLayerId starts with.
        return page.Layers.Count > 0 ? page.Layers[0].Id : Guid.Empty;
    }

    // The page to open for this panel. The one the designer was last on if it is still there, otherwise the first.
    private static int PageToOpen(TouchPanelConfig panel)
    {
        // A remembered page that has since been deleted gives index -1 and falls through to the
        // first page.
        if (_lastPageByPanel.TryGetValue(panel.Id, out Guid pageId))
        {
            int index = panel.Pages.FindIndex(pg => pg.Id == pageId);
            if (index >= 0)
            {
                return index;
            }
        }

        // This is returned even when the panel has no pages, so a caller must handle an empty
        // Pages list before using the index.
        return 0;
    }

    private void DisposeGaugeEngines()
    {
        // Dispose any gauge WebViews that were lazily created for rendering, so a closing designer doesn't leak them.
        foreach (WebBrowser wb in _activeGaugeWebBrowsers.ToArray())
        {
            try { wb.Dispose(); }
            catch { }
        }

        // Cleared so a second call disposes nothing twice.
        _activeGaugeWebBrowsers.Clear();

        try { _gaugeRenderer.Dispose(); }
        catch { }
    }
    // Warns once that the Touch Panel file could not be read this session.
    private void ShowLoadFailedWarningOnce(object? sender, RoutedEventArgs e)
    {
        // Detached before the box is shown, so another Loaded event cannot show it again.
        Loaded -= ShowLoadFailedWarningOnce;

        // A failure to show the box is swallowed so it cannot stop the window from loading.
        try
        {
            MessageBox.Show(
                "HangarControl could not read your Touch Panel file, so your saved panels are not loaded and you are looking at a blank default panel.\n\n" +
                "This usually means another program had the file open, such as antivirus or a cloud sync folder like OneDrive or Dropbox.\n\n" +
                "Your panels have NOT been lost and the file has NOT been changed. Saving is blocked so nothing here can overwrite them. Close and reopen HangarControl to load them.",
                "Touch Panel Data Not Loaded", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch
        {
        }
    }

    public TouchPanelConfigView(Guid profileId)
    {
        _profileId = profileId;
        // Disposal is tied to Unloaded, so the gauge engines live exactly as long as the window is
        // shown.
        Unloaded += (_, _) => DisposeGaugeEngines();
        Unloaded += (_, _) => Loaded -= ShowLoadFailedWarningOnce;

        // Refresh the connection line _on_ while the designer is open, so plugging in a second adapter shows it without reopening the window. Refreshing it while closed would cost a sweep for nobody to look at, and CPU use is a stated constraint. The timer stops when the window closes, or a closed window would keep sweeping forever.
        DispatcherTimer lanStatusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
        lanStatusTimer.Tick += (_, _) =>
        {
            if (_config != null)
            {
                UpdateConnectionInfo();
            }
        };
        Loaded += (_, _) => lanStatusTimer.Start();
        Unloaded += (_, _) => lanStatusTimer.Stop();

        TouchPanelStore.MigrateIfNeeded(profileId);
        _allPanels = TouchPanelStore.LoadAllGlobal();
        // True when the file could not be read this session. The canvas still renders the blank default panel, but the warning tells the person their really panels were not loaded and SaveAllGlobal has been told not to overwrite them.
        bool loadFailed = TouchPanelStore.GlobalLoadPoisoned;
        _allGroups = TouchPanelStore.LoadAllGroups();
        _profileRefs = TouchPanelStore.LoadProfileRefs(profileId);

        // An empty store would leave nothing to select below, so a default panel with one page is
        // created.
        if (_allPanels.Count == 0)
        {
            TouchPanelConfig bootstrap = new();
            // Pre-shrink to roughly a single gauge footprint so the default panel feels active before the user lays anything out.
            ApplyDefaultGridSize(bootstrap);
            bootstrap.Pages.Add(new TouchPanelPage { Name = "Page 1", PageIndex = 0 });
            _allPanels.Add(bootstrap);
            // When the load failed, the blank default is kept in memory only, so the unreadable
            // file is not replaced by it.
            if (!loadFailed)
            {
                TouchPanelStore.SaveAllGlobal(_allPanels);
            }
        }

        if (loadFailed)
        {
            // Shown from Loaded rather than constructor because a MessageBox needs its owner window to exist. Unloaded drops it if the window closes before that happens.
            Loaded += ShowLoadFailedWarningOnce;
        }

        // Never out of range: the list has at least the bootstrap panel by this point.
        _config = _allPanels[0];

        // Size the window to the panel at 10 px per panel unit so the canvas is never smaller than its panel.
        // The panel list, page bar and properties panel ride on top of the design area, so the window has to be at least the design area plus a margin for them.
        // The old 55% screen cap was what kept a full-size panel from fitting and left a scrollbar, so it is 90% here and anything beyond that scrolls.
        const double canvasChrome = 710;    // panel list, gaps and the properties panel beside the design area
        const double vChrome = 180;         // title, toolbar, page bar and status bar above and below it
        const double screenCap = 0.9;
        const double minWindowWidth = 800;
        const double minWindowHeight = 500;

        double screenWidth = SystemParameters.PrimaryScreenWidth;
        double screenHeight = SystemParameters.PrimaryScreenHeight;

        double desiredWidth = _config.Width + _config.CanvasMargin * 2 + canvasChrome;
        double desiredHeight = _config.Height + _config.CanvasMargin * 2 + vChrome;

        Title = "TouchPanel Designer";
        Width = 1400; Height = 900;
        MinWidth = minWindowWidth; MinHeight = minWindowHeight;
        // The screen cap can only shrink the window. MinWidth and MinHeight still win in WPF, so
        // it never goes below 800 x 500 even on a small screen.
        Width = Math.Min(desiredWidth, screenWidth * screenCap);
        Height = Math.Min(desiredHeight, screenHeight * screenCap);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = BgWindow; Foreground = FgNormal;

        // Match the Flight Profiles flyout chrome (#0D0D11 base, hard 1px orange border, square edges) so this dialog reads as part of the same app instead of sitting on the stock Factorio 1.1 panel colour.
        // Still Factorio 1.1: orange accent, near black fields, no rounded corners. Keep this in sync with the flyout style key.
        Style? flyoutChromeStyle = Application.Current.TryFindResource("App.ChromeDialogStyle") as Style;
        // TryFindResource gives null when the key is absent, and the window then keeps its default
        // style.
        if (flyoutChromeStyle != null) Style = flyoutChromeStyle;

        // The dialog covers the desktop and hides the taskbar, so it has to be stopped from opening over it. Without this it filled the primary screen and the only way back was alt-tab.
        DCSExportManager.Services.WindowWorkArea.Attach(this);

        // Panel list on the left, toolbar on top, properties right, bottom status bar.
        DockPanel root = new();
        // DockPanel lays out children in the order they are added. The panel list, docked first,
        // takes the full height on the left, and every bar added after it sits to its right. The
        // canvas area, added last with no dock, fills whatever space remains.
        root.Children.Add(BuildPanelListBar());
        // [^1] is the element just added, so each SetDock must directly follow its Add.
        DockPanel.SetDock(root.Children[^1], Dock.Left);

        root.Children.Add(BuildToolbar());
        DockPanel.SetDock(root.Children[^1], Dock.Top);

        // Connection line with the network picker beside it.
        // The picker shares the line rather than sitting on its own, so the toolbar buttons above lose no height.
        Border connectionRow = new()
        {
            Background = ThemePalette.Bg(0x11, 0x11, 0x11),
            BorderBrush = BdInput,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        DockPanel connectionDock = new();
        StackPanel lanPicker = new() { Orientation = Orientation.Horizontal };
        lanPicker.Children.Add(new TextBlock() { Text = "Network:", Foreground = FgDim, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        lanPicker.Children.Add(_cmbLanAdapter);
        // The picker is added before the text so it takes the right edge, and the connection text,
        // as the last child, fills the rest of the line.
        DockPanel.SetDock(lanPicker, Dock.Right);
        connectionDock.Children.Add(lanPicker);
        connectionDock.Children.Add(_connectionInfo);
        // The list is filled here and again each time it opens, so an adapter connected while the
        // designer is open shows up without reopening the window.
        PopulateLanAdapters();
        _cmbLanAdapter.DropDownOpened += (_, _) => PopulateLanAdapters();
        // The handler is attached after the first fill, so that fill cannot save a choice. Later
        // refills depend on _suppressLanAdapter.
        _cmbLanAdapter.SelectionChanged += (_, _) =>
        {
            // Filling the list is not the person choosing, so it must not save and not louder the address line.
            if (_suppressLanAdapter)
            {
                return;
            }

            try
            {
                SettingsCache cache = SettingsCache.Instance;
                SettingsStore.UiSettings ui = cache.GetUiSettings();
                // No selection, or an item without a string Tag, gives null, and null is saved as
                // the adapter id.
                string? picked = (_cmbLanAdapter.SelectedItem as ComboBoxItem)?.Tag as string;
                // Saving only on a real change avoids rewriting the settings when the same adapter
                // is picked again.
                if (ui.TouchPanelLanAdapterId != picked)
                {
                    ui.TouchPanelLanAdapterId = picked;
                    cache.SaveUiSettings(ui);
                }
            }
            catch
            {
                // Keep what was already saved.
            }

            // This runs whether or not the save succeeded.
            UpdateConnectionInfo();
        };
        connectionRow.Child = connectionDock;
        root.Children.Add(connectionRow);
        DockPanel.SetDock(root.Children[^1], Dock.Top);
        // Called once the picker is filled, so the line has text before the first timer tick two
        // seconds after Loaded.
        UpdateConnectionInfo();
        root.Children.Add(BuildPageBar());
        DockPanel.SetDock(root.Children[^1], Dock.Top);
        root.Children.Add(BuildLayerBar());
        DockPanel.SetDock(root.Children[^1], Dock.Top);

        root.Children.Add(BuildPropertiesPanel());
        DockPanel.SetDock(root.Children[^1], Dock.Right);

        root.Children.Add(BuildBottomBar());
        DockPanel.SetDock(root.Children[^1], Dock.Bottom);

        // Center area: button outside (left) + canvas follows page orientation + outside (right).
        root.Children.Add(BuildCanvasArea());

        Content = root;

        // Defensive: ensure EVERY loaded page has at least one layer before we show the UI. Earlier saves may have landed empty Layers lists; if a page has zero layers the Layer bar shows nothing to activate and the user can't add anything by hand. EnsureDefaultLayer() also ensures the first layer is visible AND enabled, fixing the "everything looks hidden" first impression.
        foreach (TouchPanelPage page in _config.Pages)
        {
            // Only the pages of _config, the first panel, are handled here. Other panels in
            // _allPanels are left as loaded.
            page.EnsureDefaultLayer();
        }

        // Runs after Content is set, so every control built above exists when it is filled.
        LoadConfigToUi();
        RebuildCanvas();
    }

}
