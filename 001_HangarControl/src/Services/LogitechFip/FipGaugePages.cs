using System;
using System.Linq;
using Linq = System.Linq.Enumerable;
using Collections = System.Collections.Generic;
using HangarControl.Services.LogitechSwitchPanel;
using HangarControl.Services.TouchPanel;

namespace HangarControl.Services.LogitechFip;

/// <summary>The FIP gauge pages — one gauge on one touch-panel page. Creating a page builds its
/// panel so it can be port-attached in the FIP Layout Manager.</summary>
public static class FipGaugePages
{
    // Knob → SimConnect event defaults. Per ISA: the altimeter and
    // heading cards split the pair (inner = drift/baro bug, outer = altitude/heading);
    // airspeed and VSI drive their bugs on the right dial; the
    // turn-and-slip roller is the rudder trim. The attitude and e-att FIPs use their own
    // knob sets (gauges/fip-attitude, fip-electronic-attitude).
    private static (string Control, string Event)[] Altimeter => new[]
    {
        ("LeftCW", "AP_ALT_VAR_INC"), ("LeftCCW", "AP_ALT_VAR_DEC"),
        ("RightCW", "KOHLSMAN_INC"), ("RightCCW", "KOHLSMAN_DEC"),
    };
    private static (string Control, string Event)[] HeadingCard => new[]
    {
        ("LeftCW", "GYRO_DRIFT_INC"), ("LeftCCW", "GYRO_DRIFT_DEC"),
        ("RightCW", "HEADING_BUG_INC"), ("RightCCW", "HEADING_BUG_DEC"),
    };
    /// <summary>
    /// Airspeed, VSI and rudder-trim sets bind only the right knob.
    /// </summary>
    private static (string Control, string Event)[] SpeedBug => new[]
    {
        ("RightCW", "AP_SPD_VAR_INC"), ("RightCCW", "AP_SPD_VAR_DEC"),
    };
    private static (string Control, string Event)[] VsBug => new[]
    {
        ("RightCW", "AP_VS_VAR_INC"), ("RightCCW", "AP_VS_VAR_DEC"),
    };
    private static (string Control, string Event)[] RudderTrim => new[]
    {
        ("RightCW", "RUDDER_TRIM_RIGHT"), ("RightCCW", "RUDDER_TRIM_LEFT"),
    };

    /// <summary>Built-in gauge id → its default knob bindings.</summary>
    private static readonly Collections.Dictionary<string, (string Control, string Event)[]> KnobDefaults =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["fip-altimeter"] = Altimeter, ["c172-altimeter"] = Altimeter, ["altimeter"] = Altimeter,
            ["fip-heading"] = HeadingCard, ["c172-hsi"] = HeadingCard, ["heading"] = HeadingCard,
            ["fip-airspeed"] = SpeedBug, ["c172-airspeed"] = SpeedBug, ["airspeed"] = SpeedBug,
            ["fip-vsi"] = VsBug, ["c172-vsi"] = VsBug, ["vsi"] = VsBug,
            ["fip-turn-coordinator"] = RudderTrim, ["c172-turn-coordinator"] = RudderTrim,
            ["fip-attitude"] = new[]
            {
                ("RightCW", "ATTITUDE_BARS_POSITION_UP"), ("RightCCW", "ATTITUDE_BARS_POSITION_DOWN"),
            },
            ["fip-electronic-attitude"] = new[]
            {
                ("LeftCW", "HEADING_BUG_INC"), ("LeftCCW", "HEADING_BUG_DEC"),
                ("RightCW", "KOHLSMAN_INC"), ("RightCCW", "KOHLSMAN_DEC"),
            },
            ["fip-wb-altimeter"] = new[]
            {
                ("RightCW", "KOHLSMAN_INC"), ("RightCCW", "KOHLSMAN_DEC"),
            },
            ["fip-wb-dg"] = new[]
            {
                ("RightCW", "GYRO_DRIFT_INC"), ("RightCCW", "GYRO_DRIFT_DEC"),
            },
            ["fip-wb-attitude"] = new[]
            {
                ("RightCW", "ATTITUDE_BARS_POSITION_UP"), ("RightCCW", "ATTITUDE_BARS_POSITION_DOWN"),
            },
            ["fip-wb-turn-bank"] = RudderTrim,
        };

    /// <summary>The FIP's knob controls.</summary>
    private static readonly string[] KnobControls = { "LeftCW", "LeftCCW", "RightCW", "RightCCW" };

    /// <summary>The gauge a FIP page drives — resolved from its touch panel.</summary>
    public static string? GaugeOf(FipPage page) => GaugeWidgetOf(page)?.GaugeId;

    private static TouchPanelWidget? GaugeWidgetOf(FipPage page) =>
        GaugeTarget(page)?.Widget;

    /// <summary>The gauge a FIP page drives — its touch panel's first gauge widget,
    /// resolved from the global touch-panel store (FIP panels are global).</summary>
    public static (TouchPanelConfig Panel, TouchPanelWidget Widget)? GaugeTarget(FipPage page)
    {
        // A page without a touch panel has no gauge, so GaugeOf, IsDcs and HasSettings all see a
        // null gauge id.
        if (page.TouchPanelId == null)
            return null;
        var panel = TouchPanelStore.LoadAllGlobal()
            .FirstOrDefault(p => p.Id == page.TouchPanelId.Value);
        var widget = panel?.Pages
            .SelectMany(p => p.Widgets)
            .FirstOrDefault(w => w.Type == WidgetType.Gauge && !string.IsNullOrEmpty(w.GaugeId));
        // Yields a result only when both the panel and a gauge widget with a gauge id exist. The
        // first such widget wins, in page order.
        return panel == null || widget == null ? null : (panel, widget);
    }

    /// <summary>Whether the page's gauge has declared settings (the circle-gear toggle).</summary>
    public static bool HasSettings(FipPage page) =>
        GaugeLibraryStore.GetSettings(GaugeOf(page)).Count > 0;

    /// <summary>Whether the page's gauge is the active DCS art variant (its manifest variant
    /// "DCS", picked per panel page via the gauge's options dialog). Runtime-only:
    /// the flag isn't stored on the page.</summary>
    public static bool IsDcs(FipPage page) => IsDcsSet(GaugeWidgetOf(page)?.GaugeVariant);

    /// <summary>
    /// A null variant never counts as DCS.
    /// </summary>
    private static bool IsDcsSet(string? variant) =>
        string.Equals(variant, "DCS", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the gauge has built-in default knob bindings — or is a VFIP import
    /// declaring knob controls — so its adjust controls are knobs to bind.</summary>
    public static bool HasKnobDefaults(string? gaugeId) =>
        gaugeId != null &&
        (KnobDefaults.ContainsKey(gaugeId) || VfipControls(gaugeId).Keys.Any(IsKnob));

    private static bool IsKnob(string control) =>
        Linq.Contains(KnobControls, control, StringComparer.OrdinalIgnoreCase);

    /// <summary>A VFIP import's manifest <c>fipControls</c> mapping — control name → SimVar/NAV
    /// id (e.g. {"LeftCW","AP_ALT_VAR_INC"}). Empty for built-in gauges and non-VFIP imports.</summary>
    private static Collections.Dictionary<string, string> VfipControls(string gaugeId)
    {
        // Keys are matched case-insensitively, so "leftcw" still counts as a knob.
        var map = new Collections.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Built-in gauges never contribute manifest controls.
        if (GaugeLibraryStore.IsBuiltInGauge(gaugeId))
            return map;
        var manifest = GaugeLibraryStore.GetManifest(gaugeId);
        if (!VfipGaugeImporter.IsVfip(manifest) || manifest.FipControls == null)
            return map;
        // Ids that fail the pattern are dropped without notice. Keys differing only by case
        // collapse, and the last one wins.
        foreach (var kv in manifest.FipControls)
            // Validate the id — it reaches SimConnect via the switch mapper (match that gate).
            if (!string.IsNullOrWhiteSpace(kv.Value) &&
                System.Text.RegularExpressions.Regex.IsMatch(kv.Value, "^[A-Za-z0-9_]+$"))
                map[kv.Key] = kv.Value;
        return map;
    }

    /// <summary>Whether <paramref name="gaugeId"/> is a VFIP import (a third-party panel).</summary>
    public static bool IsVfip(string? gaugeId) =>
        gaugeId != null && !GaugeLibraryStore.IsBuiltInGauge(gaugeId) &&
        VfipGaugeImporter.IsVfip(GaugeLibraryStore.GetManifest(gaugeId));

    /// <summary>Re-seed a FIP page's knob bindings (own-cockpit style: these live in the
    /// managed bindings store, so the switch-panel pages editor shows and manages them) — any
    /// existing knob bindings are cleared, then the gauge's built-in defaults are applied, else
    /// the knob controls its VFIP manifest declares.</summary>
    public static void ApplyKnobDefaults(FipPage page, string? gaugeId)
    {
        // All four knob controls are cleared first, so switching to a gauge that binds fewer knobs
        // leaves no stale binding. For example, after a speed bug gauge the left knob stays
        // unbound.
        foreach (var c in KnobControls)
            page.Bindings.Remove(c);
        if (KnobDefaults.TryGetValue(gaugeId!, out var d))
        {
            foreach (var (control, evt) in d)
                page.Bindings[control] = new LogitechSwitchPanelBindingsStore.SwitchBinding
                    { ActionType = (int)HangarControl.Views.ControlBindings.ActionType.SimConnect, EventName = evt };
        }
        else
        {
            // For a gauge with no built-in defaults, only the knob controls from its manifest are
            // bound. Built-in gauges without defaults get none, because VfipControls returns an
            // empty map for them.
            foreach (var kv in VfipControls(gaugeId!))
            {
                if (IsKnob(kv.Key))
                    page.Bindings[kv.Key] = new LogitechSwitchPanelBindingsStore.SwitchBinding
                        { ActionType = (int)HangarControl.Views.ControlBindings.ActionType.SimConnect, EventName = kv.Value };
            }
        }
    }

    /// <summary>
    /// Strips one leading "FIP " in any case, so "FIP Altimeter" becomes "Altimeter". Create then
    /// puts the prefix back on the panel name exactly once.
    /// </summary>
    public static string PageName(string gaugeName) =>
        gaugeName.StartsWith("FIP ", StringComparison.OrdinalIgnoreCase) ? gaugeName[4..] : gaugeName;

    public static FipPage Create(Guid profileId, string gaugeId, string gaugeName, string? variant = null)
    {
        var panel = NewPanel("FIP " + PageName(gaugeName));
        // NewPanel always creates exactly one page with a default layer, which this method relies
        // on.
        var tp = panel.Pages[0];
        // The panel canvas is built at the FIP's panel's own 320×240. The gauge widget
        // fills it with a uniform (contained) scale that preserves the gauge's aspect ratio
        // (GaugeRenderer paints with a uniform scale) — so the gauge is NEVER stretched
        // non-uniformly, whatever its artwork's shape (a wide tape, a tall reel, a square body).
        // A VFIP takes the 320×240 default (no catalog lookup): its real size is
        // display-engine-specific and it may not be catalogued (A32NX). The knob-control
        // kind (regular vs Thrustmaster conic) is chosen in Layout Manager every time a
        // page is added — not here.
        bool isVfip = IsVfip(gaugeId);
        (double w, double h) size = isVfip ? (320, 240) : GaugeLibraryStore.GetGaugeNaturalSize(gaugeId);
        // Used as-is when the natural size has a zero or negative side.
        double nw = 320, nh = 240;
        // A zero-size gauge would otherwise blow up the fit to infinity — keep the 320×240 default.
        if (size.w > 0 && size.h > 0)
        {
            // Contained fit: a 400×200 gauge gives fit = min(0.8, 1.2) = 0.8, so it becomes
            // 320×160 and is centred at Y = 40.
            double fit = Math.Min(320 / size.w, 240 / size.h);
            nw = size.w * fit;
            nh = size.h * fit;
        }
        // The widget is centred on the canvas, so at most one axis has a margin.
        tp.Widgets.Add(new TouchPanelWidget
        {
            Type = WidgetType.Gauge, LayerId = tp.Layers[0].Id,
            X = (320 - nw) / 2, Y = (240 - nh) / 2, W = nw, H = nh,
            Label = gaugeName, GaugeId = gaugeId,
            // Gauge widgets are transparent by default — only the gauge renders.
            BackgroundColor = "transparent", BorderColor = "transparent",
            BorderWidth = 0, CornerRadius = 0,
            // A non-default pick carries its variant on the panel widget.
            GaugeVariant = IsDefaultSet(gaugeId, variant) ? null : variant,
            // VFIPs: the "look" setting defaults on; the toggle stays available.
            GaugeSettings = isVfip ? new Collections.Dictionary<string, double> { ["look"] = 1 } : null,
        });
        // The panel is saved globally before it is attached, so the profile refers to a stored
        // panel.
        TouchPanelStore.SaveGlobal(panel);       // panels are global — one per FIP (TAS.FIP*) pane
        TouchPanelStore.AttachToProfile(profileId, panel.Id);

        var page = new FipPage { Name = PageName(gaugeName), Kind = FipPageKind.TouchPanel, TouchPanelId = panel.Id };
        // A selected DCS variant carries its own cockpit's assignments — seeding the
        // built-in defaults would hand those back.
        if (!IsDcsSet(variant))
            ApplyKnobDefaults(page, gaugeId);
        // Touch controls are bindable too (pre-filled from the VFIP's manifest, editable).
        foreach (var kv in VfipControls(gaugeId))
        {
            // Knob entries are handled by ApplyKnobDefaults, or skipped for a DCS variant, so only
            // touch controls are added here. This runs even when a DCS variant is picked.
            if (!IsKnob(kv.Key))
                page.Bindings[kv.Key] = new LogitechSwitchPanelBindingsStore.SwitchBinding
                    { ActionType = (int)HangarControl.Views.ControlBindings.ActionType.SimConnect, EventName = kv.Value };
        }
        return page;
    }

    /// <summary>Whether <paramref name="variant"/> is the gauge's default — no pick, no declared
    /// variants, or its FIRST declared variant.</summary>
    private static bool IsDefaultSet(string gaugeId, string? variant) =>
        string.IsNullOrEmpty(variant) ||
        GaugeLibraryStore.GetManifest(gaugeId)?.Variants is not { Count: > 0 } vs
        || string.Equals(vs[0], variant, StringComparison.OrdinalIgnoreCase);

    public static TouchPanelConfig NewPanel(string name)
    {
        // The 320×240 size here must match the constants Create uses to fit and centre the gauge.
        var panel = new TouchPanelConfig
        {
            Name = name, Port = TouchPanelStore.GetNextPort(),
            Width = 320, Height = 240, CanvasMargin = 0,   // flush with the gauge
            BackgroundColor = "#000000", Enabled = true,
        };
        // The layer is ensured before the page is added, because Create uses Layers[0] as the
        // widget's layer.
        var page = new TouchPanelPage { Name = "Page 1", PageIndex = 0 };
        page.EnsureDefaultLayer();
        panel.Pages.Add(page);
        return panel;
    }

    /// <summary>Gauges grouped FIP-first then by category — what the New Page dialog offers.</summary>
    public static Collections.List<GaugeManifest> GaugeChoices()
    {
        // Seeding runs before listing so the choices include any seeded gauges.
        GaugeLibraryStore.SeedDefaultsIfNeeded();
        var all = GaugeLibraryStore.ListAll();
        // The FIP group keeps the order of FipGaugeIds, and ids with no matching gauge are
        // skipped.
        var fip = GaugeLibraryStore.FipGaugeIds.Select(id => all.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase)))
                             .Where(g => g != null).Select(g => g!).ToList();
        // A null category sorts as empty, so it comes ahead of named categories.
        var rest = all.Where(g => !fip.Contains(g)).OrderBy(g => g.Category ?? "").ThenBy(g => g.Name).ToList();
        return fip.Concat(rest).ToList();
    }
}
