using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.TouchPanel;

public sealed partial class TouchPanelRuntime : IDisposable
{
    private IntPtr ResolveSimWindow(string procName, long now)
    {
        // Rescan when nothing is cached, when the process name changed, or when 5 s have passed.
        // While no window is found the cached handle is Zero, so every call rescans.
        if (_simWindowHandle == IntPtr.Zero || !string.Equals(_simWindowProc, procName, StringComparison.OrdinalIgnoreCase)
            || TicksToMs(now - _lastSimScanTicks) > 5000)
        {
            _lastSimScanTicks = now;
            _simWindowProc = procName;
            _simWindowHandle = FindProcessWindow(procName);
        }
        return _simWindowHandle;
    }

    /// <summary>
    /// Returns the main window of the first process whose name matches and which has a window, or
    /// Zero if none does. ProcessName carries no file extension.
    /// </summary>
    private static IntPtr FindProcessWindow(string processName)
    {
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (p.MainWindowHandle == IntPtr.Zero) continue;
                if (p.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                    return p.MainWindowHandle;
            }
            catch { }
        }
        return IntPtr.Zero;
    }

    private void OnButtonReleased(Guid panelId, int row, int col, string? clientId)
    {
    }

    private void OnPageNavRequested(Guid panelId, int pageIndex)
    {
        if (!_panels.TryGetValue(panelId, out var panel)) return;

        var config = panel.Config;
        // -1 and -2 wrap. With 3 pages, next from 2 goes to 0 and previous from 0 goes to 2. With
        // no pages both results fail the range check in NavigateToPage.
        if (pageIndex == -1)
        {
            // Next page
            int next = panel.CurrentPage + 1;
            if (next >= config.Pages.Count) next = 0;
            NavigateToPage(panel, next);
        }
        else if (pageIndex == -2)
        {
            // Previous page
            int prev = panel.CurrentPage - 1;
            if (prev < 0) prev = config.Pages.Count - 1;
            NavigateToPage(panel, prev);
        }
        else
        {
            // Any other value, including other negatives, is taken as an absolute index and
            // range-checked by NavigateToPage.
            NavigateToPage(panel, pageIndex);
        }
    }

    public void NavigatePanelPage(Guid? panelId, int pageTarget)
    {
        // pageTarget: -1 = next, -2 = prev, >=0 = absolute index
        try
        {
            // A null or empty Guid applies the request to every panel.
            if (panelId.HasValue && panelId.Value != Guid.Empty)
            {
                OnPageNavRequested(panelId.Value, pageTarget);
                return;
            }

            // Fall back to all connected panels (updateAll or unspecified targetPanelId)
            foreach (var pid in _panels.Keys)
                OnPageNavRequested(pid, pageTarget);
        }
        catch (Exception ex)
        {
            // Failures are only logged at verbose level and never reach the caller.
            _log?.LogVerbose(MODULE_ID, "TPR-NAV-EXT", $"External page nav failed: {ex.Message}");
        }
    }

    /// <summary>Designer preview only: navigate a panel to a page directly.</summary>
    public void ShowDesignerPage(Guid panelId, int pageIndex)
    {
        if (!_panels.TryGetValue(panelId, out var panel)) return;
        // STALE GUARD: a designer page-click can fire for a panel that was just
        // removed/renamed, or — the real hazard — set CurrentPage to an index that
        // is out of range FOR THE CONFIG'S CURRENT Pages.Count, after which
        // GetCurrentPage/BroadcastLayoutCoreAsync read back a different (blank) page
        // than the designer shows. Range-check against panel.Config and only ever
        // navigate, never assign raw.
        var cfg = panel.Config;
        // After CyclePanel or SwitchToPanel swaps Config, the _panels key no longer equals
        // Config.Id, so designer clicks for that key are ignored until the designer's panel is
        // showing again.
        if (cfg is null || cfg.Id != panelId) return;
        if (panel.CurrentPage == pageIndex) return;          // no-op reset
        NavigateToPage(panel, pageIndex);
    }

    private void NavigateToPage(PanelInstance panel, int pageIndex)
    {
        // An out-of-range index is ignored silently, and the current page stays as it is.
        if (pageIndex < 0 || pageIndex >= panel.Config.Pages.Count) return;

        panel.CurrentPage = pageIndex;
        // TrackedState is cleared here and again after the layout send in
        // BroadcastLayoutCoreAsync.
        panel.TrackedState.Clear();
        ReleaseZonesForPanel(panel);

        _log?.LogVerbose(MODULE_ID, "TPR-NAV001",
            $"Panel '{panel.Config.Name}' navigated to page {pageIndex}");

        // The send is fire-and-forget on the thread pool. Rapid navigations can overlap, and each
        // send reads CurrentPage when it runs. BroadcastLayoutAsync catches its own faults, so the
        // discarded task never faults.
        _ = Task.Run(() => BroadcastLayoutAsync(panel));
    }

    /// <summary>Adds or replaces a panel (by Id) in the profile ring used by cycle/search.</summary>
    private void UpsertPanelInRing(TouchPanelConfig config)
    {
        lock (_panelRingLock)
        {
            // Replacing in place keeps ring order, so cycle positions don't shift when an existing
            // panel is re-saved.
            int idx = _profilePanelConfigs.FindIndex(c => c.Id == config.Id);
            if (idx >= 0) _profilePanelConfigs[idx] = config;
            else          _profilePanelConfigs.Add(config);
        }
    }

    private void CyclePanel(PanelInstance panel, int direction)
    {
        List<TouchPanelConfig> snapshot;
        lock (_panelRingLock)
        {
            // Copy under the lock so FindIndex and indexing run on a stable list while other
            // threads upsert.
            snapshot = _profilePanelConfigs.ToList();
        }

        // With fewer than two configs in the ring, cycling does nothing, with no reset and no
        // broadcast.
        if (snapshot.Count < 2) return; // nothing to cycle to inside attachment set

        int currentIdx = snapshot.FindIndex(c => c.Id == panel.Config.Id);
        // A config that is missing from the ring is treated as index 0, so "next" lands on ring
        // entry 1, not entry 0.
        if (currentIdx < 0) currentIdx = 0;

        // The wrap jumps to the other end rather than taking a modulo. With 4 configs, index 3 + 1
        // goes to 0 and index 0 - 1 goes to 3, which only matches a true wrap for a step of one.
        int nextIdx = currentIdx + direction;
        if (nextIdx >= snapshot.Count) nextIdx = 0;
        if (nextIdx < 0) nextIdx = snapshot.Count - 1;

        var nextConfig = snapshot[nextIdx];

        // Direct config swap — all panels in profile are pre-attached
        panel.Config = nextConfig;
        // The old page index may not exist in the new config, so a panel swap always restarts at
        // page 0.
        panel.CurrentPage = 0;
        panel.TrackedState.Clear();
        ReleaseZonesForPanel(panel);

        _log?.LogVerbose(MODULE_ID, "TPR-CYCLE001",
            $"Panel cycled {(direction > 0 ? "next" : "prev")} -> '{nextConfig.Name}' (index {nextIdx}/{snapshot.Count})");

        _ = Task.Run(() => BroadcastLayoutAsync(panel));
    }

    /// <summary>
    /// Memory-DB direct jump to a specific panel by Guid. Only switches
    /// if targetId is already in this profile's ring — profile-local panels only.
    /// </summary>
    private void SwitchToPanel(PanelInstance panel, Guid targetId)
    {
        // Switching to the current panel keeps the current page and sends nothing.
        if (targetId == panel.Config.Id) return; // already on it

        TouchPanelConfig? target;
        lock (_panelRingLock)
        {
            target = _profilePanelConfigs.FirstOrDefault(c => c.Id == targetId);
        }
        if (target is null)
        {
            _log?.LogVerbose(MODULE_ID, "TPR-SWITCH-MISS",
                $"Panel switch target {targetId} not attached to this profile — ignoring");
            return;
        }

        panel.Config = target;
        panel.CurrentPage = 0;
        panel.TrackedState.Clear();
        ReleaseZonesForPanel(panel);
        _log?.LogVerbose(MODULE_ID, "TPR-SWITCH001", $"Panel switched directly -> '{target.Name}'");
        _ = Task.Run(() => BroadcastLayoutAsync(panel));
    }

    /// <summary>
    /// Start failures are logged and the server is left unstarted. The caller returns before Start
    /// runs and is never told the outcome.
    /// </summary>
    private void StartServerInBackground(TouchPanelServer server, TouchPanelConfig config)
    {
        // Start() = HttpListener.Prefixes.Add (ACL arbitration reset loop vs AnyIP) +
        // BuildDashboardHtml. Never call it on the thread that applied panel payloads.
        _ = Task.Run(() =>
        {
            try
            {
                server.Start(config.Port, config.Name, config.Width, config.Height);
            }
            catch (FileNotFoundException fnf) when ((fnf.FileName ?? fnf.Message)
                .Contains("System.Net.HttpListener", StringComparison.OrdinalIgnoreCase))
            {
                _log?.LogError(MODULE_ID, "TPR-E-RUNTIME", $"TouchPanel '{config.Name}' could not start: the .NET 8 Desktop Runtime on this PC is missing System.Net.HttpListener.dll. Repair or reinstall the .NET 8 Desktop Runtime (x64) from Microsoft, then restart HangarControl.", fnf);
            }
            catch (Exception tpEx)
            {
                _log?.LogError(MODULE_ID, "TPR-E003", $"TouchPanel '{config.Name}' could not start on port {config.Port}: {tpEx.Message}", tpEx);
                HcLog.Trace(MODULE_ID, $"[TPR-DEBUG] Panel '{config.Name}' could not start on port {config.Port}: {tpEx}");
            }
        });
    }

    /// <summary>
    /// This getter has a side effect: an index past the end of a shrunken page list is written back
    /// as 0, with no broadcast and no state clear. An empty page list returns null and leaves
    /// CurrentPage as it was.
    /// </summary>
    private TouchPanelPage? GetCurrentPage(PanelInstance panel)
    {
        // Config.Pages can be mutated (multi-page → single-page) by the designer save path while
        // the 250ms poll is iterating; bounds-check against the live list and clamp instead of
        // indexing on a stale CurrentPage.
        if (panel.Config.Pages.Count == 0) return null;
        if (panel.CurrentPage >= panel.Config.Pages.Count) panel.CurrentPage = 0;
        return panel.Config.Pages[panel.CurrentPage];
    }

    private async Task BroadcastLayoutAsync(PanelInstance panel)
    {
        // One unwatched fault here used to rethrow as the worker's WaitAsync result and,
        // with NotifyExceptions, propagate to the dispatcher thread and crash the app.
        // The phone keeps its last-good layout; the next config change will re-send.
        try
        {
            await BroadcastLayoutCoreAsync(panel).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "TPR-BCAST-E", $"Layout send skipped for '{panel?.Config?.Name}': {ex.Message}");
        }
    }

    private async Task BroadcastLayoutCoreAsync(PanelInstance panel)
    {
        var page = GetCurrentPage(panel);
        var config = panel.Config;

        var msg = new TouchPanelLayoutMessage
        {
            PanelName    = config.Name,
            Width        = config.Width,
            Height       = config.Height,
            BackgroundColor = config.BackgroundColor,
            ShowHeader      = config.ShowHeader,
            ShowFooter      = config.ShowFooter,
            ZoneFollow      = config.ZoneFollow,
            HideCornerButtons = config.HideCornerButtons,
            CanvasMargin = config.CanvasMargin,
            CurrentPage  = panel.CurrentPage,
            TotalPages   = config.Pages.Count,
            PageName     = page?.Name ?? "Empty"
        };

        // With no page, a message with PageName "Empty" and no layers or widgets is still sent.
        if (page != null)
        {
            // This runs before the layer snapshot, so any layer it adds is included in this
            // message.
            page.EnsureDefaultLayer();

            // Copy the layer and widget lists (List<T>.ToArray)
            // instead of enumerating Layers/Widgets live: the designer thread adds, removes,
            // resizes and reorders widgets while this pass runs (every 8ms local sim poll).
            // An enumeration-version InvalidOperationException here used to escape
            // PollAllPanels' per-panel catch — the poll delegate aborted on its thread and
            // nothing downstream ran, which is a panel going dark mid-flight.
            // The null filter guards the reverse race (Clear() landing between the count
            // read and the index read, leaving default slots).
            var layers  = page.Layers.ToArray().Where(l => l != null).ToArray();
            var widgets = page.Widgets.ToArray().Where(w => w != null).ToArray();

            // OrderBy is stable, so layers with equal ZIndex keep their list order.
            foreach (var layer in layers.OrderBy(l => l.ZIndex))
            {
                // Per-layer VisibleWhen overrides the stored designer flag.
                bool visible = layer.Visible;
                // Only layers with a condition are written to LayerVisibility. The others send the
                // stored designer flag.
                if (!string.IsNullOrWhiteSpace(layer.ConditionVariable))
                {
                    visible = EvaluateLayerCondition(layer);
                    panel.LayerVisibility[layer.Id.ToString()] = visible;
                }
                msg.Layers.Add(new TouchPanelLayerState
                {
                    Id      = layer.Id.ToString(),
                    Name    = layer.Name,
                    ZIndex  = layer.ZIndex,
                    Visible = visible,
                    Opacity = layer.Opacity,
                    Kind    = layer.Kind.ToString().ToLowerInvariant()
                });
            }

            foreach (var widget in widgets)
            {
                string? iconUrl = null;
                // An IconSize of 0 or less falls back to 36.
                int iconSize = widget.IconSize > 0 ? widget.IconSize : 36;
                if (!string.IsNullOrEmpty(widget.IconId))
                {
                    // Icons are vectors rasterised at the requested size — render large so the
                    // phone can scale the bitmap DOWN without shimmer.
                    int renderSize = Math.Max(iconSize * 2, 72);
                    // The '#' is stripped because it would start a URL fragment and cut off the
                    // rest of the query.
                    string bg = (widget.BackgroundColor ?? "#2D2D30").TrimStart('#');
                    string fg = (widget.IconColor ?? widget.TextColor ?? "#FFFFFF").TrimStart('#');
                    iconUrl = $"/icon/{widget.IconId}?size={renderSize}&bg={bg}&fg={fg}";
                }

                // Append custom ON/OFF text overrides to the rasterised-icon URL so the phone
                // shows the operator label (e.g. "NO MAIN POWER") instead of the raw state.
                if (iconUrl != null && iconUrl.StartsWith("/icon/", StringComparison.Ordinal))
                    iconUrl += IconTextArgs(widget);

                msg.Widgets.Add(new TouchPanelWidgetState
                {
                    Id                        = widget.Id.ToString(),
                    LayerId                   = widget.LayerId.ToString(),
                    X                         = widget.X,
                    Y                         = widget.Y,
                    W                         = widget.W,
                    H                         = widget.H,
                    WidgetType                = widget.Type.ToString().ToLowerInvariant(),
                    ZoneShape                 = widget.ZoneShape,
                    ZoneIdleShowFill          = widget.ZoneIdleShowFill,
                    ZoneIdleFillColor         = widget.ZoneIdleFillColor,
                    ZoneIdleShowBorder        = widget.ZoneIdleShowBorder,
                    ZoneIdleBorderColor       = widget.ZoneIdleBorderColor,
                    ZoneIdleShowLabel         = widget.ZoneIdleShowLabel,
                    ZoneEngagedShowFill       = widget.ZoneEngagedShowFill,
                    ZoneEngagedFillColor      = widget.ZoneEngagedFillColor,
                    ZoneEngagedShowBorder     = widget.ZoneEngagedShowBorder,
                    ZoneEngagedBorderColor    = widget.ZoneEngagedBorderColor,
                    ZoneEngagedShowLabel      = widget.ZoneEngagedShowLabel,
                    ZoneLabelFontSize         = widget.ZoneLabelFontSize,
                    ZoneLabelFontFamily       = widget.ZoneLabelFontFamily,
                    ZoneIdleLabelColor        = widget.ZoneIdleLabelColor,
                    ZoneEngagedLabelColor     = widget.ZoneEngagedLabelColor,
                    Label                     = widget.Label,
                    TopLabel                  = widget.TopLabel,
                    TopLabelColor             = widget.TopLabelColor,
                    TopLabelFontSize          = widget.TopLabelFontSize,
                    LabelHAlign               = widget.LabelHAlign,
                    LabelVAlign               = widget.LabelVAlign,
                    TopLabelOffsetX           = widget.TopLabelOffsetX,
                    TopLabelOffsetY           = widget.TopLabelOffsetY,
                    LabelOffsetX              = widget.LabelOffsetX,
                    LabelOffsetY              = widget.LabelOffsetY,
                    ValueOffsetX              = widget.ValueOffsetX,
                    ValueOffsetY              = widget.ValueOffsetY,
                    BackgroundColor           = widget.BackgroundColor,
                    TextColor                 = widget.TextColor,
                    FontSize                  = widget.FontSize,
                    ValueFontSize             = widget.ValueFontSize,
                    FontFamily                = widget.FontFamily,
                    CornerRadius              = widget.CornerRadius,
                    BorderColor               = widget.BorderColor,
                    BorderWidth               = widget.BorderWidth,
                    PressAnimation            = widget.PressAnimation,
                    PressBackgroundColor      = widget.PressBackgroundColor,
                    PressTextColor            = widget.PressTextColor,
                    PressGlowColor            = widget.PressGlowColor,
                    IconUrl                   = iconUrl,
                    IconSize                  = iconSize,
                    IconWidthPercent          = widget.IconWidthPercent,
                    IconHeightPercent         = widget.IconHeightPercent,
                    IconOffsetX               = widget.IconOffsetX,
                    IconOffsetY               = widget.IconOffsetY,
                    UseCustomStateIcons       = widget.UseCustomStateIcons,
                    IconOnUrl                 = !string.IsNullOrEmpty(widget.IconAssetOn) ? "/asset/" + widget.IconAssetOn : null,
                    IconOffUrl                = !string.IsNullOrEmpty(widget.IconAssetOff) ? "/asset/" + widget.IconAssetOff : null,
                    // A synthetic LIVE-miss here painted phantom-OFF colours onto physically-ON
                    // buttons (live-validated) — false now; the first poll supplies authority.
                    IsActive                  = false,
                    HasAction                 = widget.HasAnyAction(),
                    DisplayValues             = BuildInitialDisplayValues(widget),
                    GaugeMin                  = widget.GaugeMin,
                    GaugeMax                  = widget.GaugeMax,
                    GaugeStyle                = widget.GaugeStyle,
                    GaugeId                   = widget.GaugeId,
                    GaugeUrl                  = !string.IsNullOrEmpty(widget.GaugeId)
                                                ? "/gauge/" + widget.GaugeId + GaugeLibraryStore.SettingsQuery(widget.GaugeSettings)
                                                : null,
                    IsTemplate                = !string.IsNullOrEmpty(widget.GaugeId) &&
                                                string.Equals(GaugeLibraryStore.GetManifest(widget.GaugeId)?.Category, "Templates",
                                                              StringComparison.OrdinalIgnoreCase),
                    GaugeHole                 = !string.IsNullOrEmpty(widget.GaugeId) && !GaugeLibraryStore.IsBuiltInGauge(widget.GaugeId)
                                                ? GaugeLibraryStore.GetManifest(widget.GaugeId)?.ScreenCutout?.ToPercent() : null,
                    GaugeInputs               = widget.GaugeInputs,
                    ImageUrl                  = !string.IsNullOrEmpty(widget.ImageAsset)
                                                ? "/asset/" + widget.ImageAsset : null,
                    ImageFit                  = widget.ImageFit ?? "contain",
                    WebViewUrl                = EnsureGlassOutFit(LocalHostToLoopback(widget.WebViewUrl)),
                    SliderMode                = widget.SliderMode,
                    SliderOrientation         = widget.SliderOrientation,
                    SliderSensitivity         = widget.SliderSensitivity,
                    SliderInvert              = widget.SliderInvert,
                    SliderDisplayStyle        = widget.SliderDisplayStyle,
                    Rotation                  = widget.Rotation,
                    CropTop                   = widget.CropTop,
                    CropRight                 = widget.CropRight,
                    CropBottom                = widget.CropBottom,
                    CropLeft                  = widget.CropLeft
                });
            }
        }

        // Every connected device skins its own /overlay page (its default, or — multi-device —
        // the page named by its identify token). Reconcile overlay modes BEFORE the broadcast so
        // every layout message can carry the device's resolved mode and the phone never renders
        // the default-HUD flash in pass-through spaces. Per-device rules mean no single
        // aggregate gates this.
        SyncOverlayMode(panel.Config.Id, page);

        // SyncOverlayMode has already run, so each layout carries the device's resolved overlay
        // mode.
        await panel.Server.BroadcastLayoutAsync(msg);

        // Cleared after the send so the forced poll below starts with no tracked state from before
        // this layout.
        panel.TrackedState.Clear();

        // Drag cached the sim value 100ms ago; that can be seconds-stale now (e.g.
        // a minute-old power_battery sample green-lights a dead aircraft). Force a
        // synchronous SimPoll so every widget is truthed against the live sim before
        // the phone ever sees this layout.
        ForceFullPoll(panel);
    }

    // ── Network helpers ──

    private static HashSet<string> GetLocalAddresses()
    {
        lock (_localAddrLock)
        {
            // Results are cached for 30 s under a static lock. A partial set from a failed
            // enumeration is cached just the same.
            if ((DateTime.UtcNow - _localAddrsAt).TotalSeconds < 30)
                return _localAddrs!;

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only IPv4 addresses are collected. An IPv6 host in a widget URL is never
                    // rewritten.
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                        if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            set.Add(ua.Address.ToString());
                }
            }
            catch { }

            try
            {
                var mn = Environment.MachineName;
                if (!string.IsNullOrEmpty(mn))
                {
                    // The machine name and name.local are added so host-name URLs are rewritten as
                    // well as IP ones.
                    set.Add(mn);
                    set.Add(mn + ".local");
                }
            }
            catch { }

            _localAddrs = set;
            _localAddrsAt = DateTime.UtcNow;
            return set;
        }
    }

    /// <summary>
    /// This runs before EnsureGlassOutFit, so the fit check sees the rewritten URL.
    /// </summary>
    private static string LocalHostToLoopback(string? url)
    {
        // Null and whitespace pass through unchanged. Relative or malformed strings make the Uri
        // constructor throw and are returned as given.
        if (string.IsNullOrWhiteSpace(url)) return url!;
        try
        {
            var u = new Uri(url);
            // Already loopback — the iOS WebView is running in-process, 127.0.0.1 is
            // the correct address. A PanelOverlay widget NEEDS it, not 40 seconds
            // later.
            if (u.IsLoopback) return url;
            // Any of this PC's own addresses (the designer pastes the LAN IP) — on the
            // device that IP is the GlassPanDar box itself. Rewrite.
            if (!GetLocalAddresses().Contains(u.Host)) return url;
            return new UriBuilder(u) { Host = "127.0.0.1" }.Uri.AbsoluteUri;
        }
        catch { return url!; }
    }

    /// <summary>
    /// WebView URL gets fit=stretch — a page sized for Glass Out (desk + ATA key row)
    /// is clipped by <c>object-fit: cover</c> to its centre. Focused DA:CF: the BIT
    /// page is 1024×472, the widget 1002×1276 — aspect is 0.47 of 2.36; cover crops
    /// the vertical to 856 of 1216, removing 180px from each end and putting both the
    /// desk command chain AND the key row off-screen. 0.3 deg X / 182 deg over target
    /// on the far button, which at 1.7% button height is dead. Stretching 1.21x vertical
    /// preserves horizontal overscan (0.39 deg) and vertical content (0.04 deg).
    /// Scoped to /panel/ paths — never touch other widget URLs.
    /// </summary>
    private static string EnsureGlassOutFit(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return url!;
        try
        {
            var u = new Uri(url);
            // The match is on "/panel/" anywhere in the path, case-insensitively.
            if (u.AbsolutePath.IndexOf("/panel/", StringComparison.OrdinalIgnoreCase) < 0)
                return url;
            // An existing fit value is kept as set.
            if (u.Query.IndexOf("fit=", StringComparison.OrdinalIgnoreCase) >= 0)
                return url;
            // For example, .../panel/a becomes .../panel/a?fit=stretch, and .../panel/a?x=1
            // becomes .../panel/a?x=1&fit=stretch.
            return url + (string.IsNullOrEmpty(u.Query) ? "?" : "&") + "fit=stretch";
        }
        catch { return url!; }
    }

    /// <summary>Builds the icon URL's optional &amp;on=/&amp;off= display-text query.</summary>
    private static string IconTextArgs(TouchPanelWidget w)
    {
        // The result is empty when neither text is set. Each part starts with '&', which relies on
        // the icon URL already carrying ?size=.
        var sb = new StringBuilder();
        // The text is trimmed and then escaped, so spaces and reserved characters can't break the
        // query.
        if (!string.IsNullOrWhiteSpace(w.IconOnText))  sb.Append("&on=").Append(Uri.EscapeDataString(w.IconOnText.Trim()));
        if (!string.IsNullOrWhiteSpace(w.IconOffText)) sb.Append("&off=").Append(Uri.EscapeDataString(w.IconOffText.Trim()));
        return sb.ToString();
    }

    // ── Poll all panels ──
    private void PollAllPanels(object? state)
    {
        if (!_isRunning) return;
        // This is a skip-if-busy guard. A tick that arrives while a pass is still running is
        // dropped, not queued, and the finally block always clears the flag.
        if (_pollInProgress) return;

        _pollInProgress = true;
        try
        {
            foreach (var panel in _panels.Values)
            {
                // Panels with no connected clients skip everything, layer and page-variable
                // evaluation included.
                if (panel.Server.ClientCount == 0) continue;
                var page = GetCurrentPage(panel);
                if (page == null) continue;

                // Layer VisibleWhen — evaluate ~4 Hz instead of every 100ms poll. Only on a
                // change does the full (and pricey) re-broadcast fire; the phone gates the
                // layer's widgets and overlays on its side, so this stays bandwidth-free.
                try
                {
                    long now = Stopwatch.GetTimestamp();
                    if (now >= panel.NextLayerEvalTicks)
                    {
                        EvaluateLayerConditions(panel, page);
                        EvaluatePageVariable(panel);
                        // Converts 250 ms to Stopwatch ticks. At a Frequency of 10,000,000 that is
                        // 2,500,000 ticks.
                        panel.NextLayerEvalTicks = now + (long)(250 * (Stopwatch.Frequency / 1000.0));
                    }
                }
                catch (Exception layerEx)
                {
                    HcLog.Trace(MODULE_ID, $"[TPR-POLL] Layer eval failed: {layerEx.Message}");
                }

                try
                {
                    // Snapshot BOTH sides — page.Widgets is the live List<TouchPanelWidget>,
                    // so a direct foreach enumerates while the designer thread adds/removes/
                    // reorders widgets mid-flight. The resulting InvalidOperationException,
                    // untreated, terminated the poll delegate — a panel going dark mid-flight.
                    List<TouchPanelWidgetUpdate>? pollBatch = null;
                    foreach (var widget in page.Widgets.ToArray())
                    {
                        // A per-widget catch, so one failing widget doesn't drop the other
                        // widgets' updates from this pass.
                        try
                        {
                            var update = PollWidgetState(panel, widget, widget.Id.ToString());
                            if (update != null)
                            {
                                pollBatch ??= new List<TouchPanelWidgetUpdate>();
                                pollBatch.Add(update);
                            }
                        }
                        catch (Exception pollEx)
                        {
                            HcLog.Trace(MODULE_ID, $"[TPR-POLL] Widget {widget.Id} poll failed: {pollEx.Message}");
                        }
                    }
                    // One batch per panel per pass, and only when at least one widget produced an
                    // update. The send isn't awaited, so the loop never waits on the network.
                    if (pollBatch != null && pollBatch.Count > 0)
                        _ = panel.Server.BroadcastWidgetBatchAsync(pollBatch);
                }
                catch (Exception ex)
                {
                    _log?.LogVerbose(MODULE_ID, "TPR-POLL-E001", $"State poll error: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "TPR-POLL-FATAL", $"Poll loop guard caught: {ex.Message}");
        }
        finally
        {
            _pollInProgress = false;
        }
    }
}
