using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// A layer within a touch panel page. Layers control z-ordering and visibility.
    /// </summary>
    public class TouchPanelLayer
    {
        /// <summary>
        /// A new Guid is made for every new instance; a saved layer keeps its Id only because
        /// deserialization overwrites this value. Widgets refer to layers by this Id, so it must
        /// not change once saved.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "Layer 1";
        public bool Visible { get; set; } = true;
        public double Opacity { get; set; } = 1.0;
        public int ZIndex { get; set; }
        public bool Locked { get; set; }
        public string? DesignerColor { get; set; }

        /// <summary>
        /// Stored as the enum member name rather than its number, so renaming a LayerKind member
        /// breaks reading files that hold the old name.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LayerKind Kind { get; set; }
        public string? ConditionVariable { get; set; }
        /// <summary>
        /// Comparison operator applied between the condition variable and
        /// <see cref="ConditionValue"/>.
        /// </summary>
        public string ConditionOperator { get; set; } = "==";

        /// <summary>
        /// Right-hand side of the layer condition, stored as a string.
        /// </summary>
        public string ConditionValue { get; set; } = "0";
    }

    /// <summary>
    /// Persisted settings for one touch panel and its pages. TouchPanelLayoutMessage does not share
    /// these defaults (ShowHeader and ShowFooter are false here, true there), so a message's header
    /// and footer follow the config only when both values are copied over.
    /// </summary>
    public class TouchPanelConfig
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "Touch Panel 1";
        public bool Enabled { get; set; }
        /// <summary>Whether to open the panel in the default browser on start.</summary>
        public bool AutoOpenBrowser { get; set; }
        /// <summary>Whether to open the panel in a local viewing window on start.</summary>
        public bool AutoOpenLocalWindow { get; set; }
        public int Width { get; set; } = 1024;
        public int Height { get; set; } = 600;
        public int Port { get; set; } = 19860;
        public int LocalWindowMonitorIndex { get; set; } = 0;
        public int LocalWindowX { get; set; }
        public int LocalWindowY { get; set; }
        public int LocalWindowWidth { get; set; }
        public int LocalWindowHeight { get; set; }
        public bool LocalWindowMaximized { get; set; }
        public string? RefocusProcessName { get; set; }
        public string BackgroundColor { get; set; } = "#0D0D0D";
        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        /// <summary>
        /// Canvas padding around the layout. Default 10.
        /// </summary>
        public int CanvasMargin { get; set; } = 10;
        /// <summary>
        /// Grid display settings for the touch panel designer.
        /// </summary>
        public bool ShowGrid { get; set; }
        public bool SnapToGrid { get; set; }
        public bool LockAspectRatio { get; set; }
        public int GridRows { get; set; } = 4;
        public int GridColumns { get; set; } = 6;
        public bool ZoneFollow { get; set; }
        public bool HideCornerButtons { get; set; }
        /// <summary>
        /// Optional variable name used to select the displayed page.
        /// </summary>
        public string? PageVariable { get; set; }
        /// <summary>Show the drag bar on the local viewing window. Defaults to true.</summary>
        public bool LocalWindowShowBar { get; set; } = true;
        /// <summary>
        /// Starts as an empty list, and a file without a Pages key keeps it empty; an explicit null
        /// in the JSON still replaces it with null.
        /// </summary>
        public List<TouchPanelPage> Pages { get; set; } = new();
    }

    public class TouchPanelPage
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "Page 1";
        public int PageIndex { get; set; }
        public List<TouchPanelLayer> Layers { get; set; } = new();
        public List<TouchPanelWidget> Widgets { get; set; } = new();

        /// <summary>
        /// Ensures the page has at least one layer and that every widget points at a layer of this
        /// page. The first layer in list order, not the lowest ZIndex, is the default that stray
        /// widgets move to. A null Layers list is replaced, but a null Widgets list is left null.
        /// </summary>
        public void EnsureDefaultLayer()
        {
            // Work on snapshots of the lists so concurrent callers don't
            // trip over each other while enumerating.
            if (Layers == null) Layers = new List<TouchPanelLayer>();
            if (Layers.Count == 0)
                Layers.Add(new TouchPanelLayer { Name = "Default", ZIndex = 0 });

            var layersSnapshot = Layers.ToArray();
            if (layersSnapshot.Length == 0) return;

            var validLayerIds = new HashSet<Guid>(
                layersSnapshot.Where(l => l != null).Select(l => l.Id));
            // A null first entry gives Guid.Empty, and the method then stops without reassigning
            // anything, even when later layers are valid.
            Guid defaultId = layersSnapshot[0]?.Id ?? Guid.Empty;
            if (defaultId == Guid.Empty) return;

            // Widgets are never removed here; only orphaned LayerIds are
            // reassigned to the default layer.
            if (Widgets == null) return;
            var widgetsSnapshot = Widgets.ToArray();
            foreach (TouchPanelWidget w in widgetsSnapshot)
            {
                if (w == null) continue;
                // Guid.Empty is what LayerId holds until it is set, so new widgets and widgets
                // whose layer was removed both land on the default layer. Null widget entries are
                // skipped, not removed.
                if (w.LayerId == Guid.Empty || !validLayerIds.Contains(w.LayerId))
                    w.LayerId = defaultId;
            }
        }
    }

    /// <summary>
    /// Layout snapshot of a single page sent to the renderer.
    /// </summary>
    public class TouchPanelLayoutMessage
    {
        /// <summary>Message envelope type discriminator.</summary>
        public string Type { get; set; } = "layout";
        public string PanelName { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public string BackgroundColor { get; set; } = "#0D0D0D";
        /// <summary>
        /// Defaults to true here although TouchPanelConfig defaults to false, so the sender has to
        /// copy both flags for the config to take effect.
        /// </summary>
        public bool ShowHeader { get; set; } = true;
        public bool ShowFooter { get; set; } = true;
        public int CanvasMargin { get; set; } = 10;
        public bool ZoneFollow { get; set; }
        public bool HideCornerButtons { get; set; }
        public string PageName { get; set; } = "";
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public List<TouchPanelLayerState> Layers { get; set; } = new();
        public List<TouchPanelWidgetState> Widgets { get; set; } = new();
    }

    /// <summary>
    /// Renderer copy of a layer: Id carries the layer Guid as a string, and Kind is a plain string
    /// rather than LayerKind.
    /// </summary>
    public class TouchPanelLayerState
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Visible { get; set; } = true;
        public double Opacity { get; set; } = 1.0;
        public int ZIndex { get; set; }
        public string Kind { get; set; } = "normal";
    }

    /// <summary>
    /// Flat, string-typed copy of a widget for the renderer. Its defaults do not all match
    /// TouchPanelWidget (ImageFit is "contain" here and "fill" there), so each field the renderer
    /// relies on has to be copied explicitly.
    /// </summary>
    public class TouchPanelWidgetState
    {
        public string Id { get; set; } = "";
        public string LayerId { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
        /// <summary>Widget kind as a lowercase string.</summary>
        public string WidgetType { get; set; } = "button";
        public string ZoneShape { get; set; } = "rect";
        // Idle decorations
        public bool ZoneIdleShowFill { get; set; } = true;
        /// <summary>
        /// Idle and engaged fills and borders share one default color, so a zone looks the same in
        /// both states until one of them is changed.
        /// </summary>
        public string ZoneIdleFillColor { get; set; } = "#FF8800";
        public bool ZoneIdleShowBorder { get; set; } = true;
        public string ZoneIdleBorderColor { get; set; } = "#FF8800";
        public bool ZoneIdleShowLabel { get; set; } = true;
        // Engaged decorations
        public bool ZoneEngagedShowFill { get; set; } = true;
        public string ZoneEngagedFillColor { get; set; } = "#FF8800";
        public bool ZoneEngagedShowBorder { get; set; } = true;
        public string ZoneEngagedBorderColor { get; set; } = "#FF8800";
        public bool ZoneEngagedShowLabel { get; set; } = true;
        public double ZoneLabelFontSize { get; set; } = 11;
        public string? ZoneLabelFontFamily { get; set; }
        public string? ZoneIdleLabelColor { get; set; }
        public string? ZoneEngagedLabelColor { get; set; }
        public string Label { get; set; } = "";
        public string? TopLabel { get; set; }
        public string? TopLabelColor { get; set; }
        public double TopLabelOffsetX { get; set; }
        public double TopLabelOffsetY { get; set; }
        public double TopLabelFontSize { get; set; } = 10;
        public string LabelHAlign { get; set; } = "center";
        public string LabelVAlign { get; set; } = "center";
        public double LabelOffsetX { get; set; }
        public double LabelOffsetY { get; set; }
        public double ValueOffsetX { get; set; }
        public double ValueOffsetY { get; set; }
        public double ValueFontSize { get; set; }
        public string? FontFamily { get; set; }
        public string BackgroundColor { get; set; } = "#2D2D30";
        public string TextColor { get; set; } = "#FFFFFF";
        public double FontSize { get; set; } = 14;
        public double CornerRadius { get; set; } = 8;
        public string? BorderColor { get; set; }
        public double BorderWidth { get; set; } = 1;
        public bool PressAnimation { get; set; } = true;
        public string? PressBackgroundColor { get; set; }
        public string? PressTextColor { get; set; }
        public string? PressGlowColor { get; set; }
        public string? IconUrl { get; set; }
        public int IconSize { get; set; } = 36;
        public double IconOffsetX { get; set; }
        public double IconOffsetY { get; set; }
        public double IconWidthPercent { get; set; } = 100;
        public double IconHeightPercent { get; set; } = 100;
        public bool UseCustomStateIcons { get; set; }
        public string? IconOnUrl { get; set; }
        public string? IconOffUrl { get; set; }
        public bool IsActive { get; set; }
        public bool HasAction { get; set; }
        public string? DisplayValue { get; set; }
        /// <summary>Per-value multi-row display payload.</summary>
        public List<DisplayValueState>? DisplayValues { get; set; }
        public double GaugeMin { get; set; }
        public double GaugeMax { get; set; }
        public double GaugeValue { get; set; }
        public string? GaugeStyle { get; set; }
        public string? GaugeId { get; set; }
        public string? GaugeUrl { get; set; }
        public List<GaugeInputBinding>? GaugeInputs { get; set; }
        public double[]? GaugeHole { get; set; }
        public bool IsTemplate { get; set; }
        public string? ImageUrl { get; set; }
        public string ImageFit { get; set; } = "contain";
        public double Rotation { get; set; }
        public double CropTop { get; set; }
        public double CropRight { get; set; }
        public double CropBottom { get; set; }
        public double CropLeft { get; set; }
        public string? WebViewUrl { get; set; }
        /// <summary>Renderer behaviour for sliders, mirrored from
        /// TouchPanelWidget.</summary>
        public string SliderMode { get; set; } = "stepped";
        /// <summary>"horizontal" or "vertical".</summary>
        public string SliderOrientation { get; set; } = "horizontal";
        /// <summary>Pixels of drag = one increment.</summary>
        public int SliderSensitivity { get; set; } = 25;
        /// <summary>Visual style of the slider.</summary>
        public string SliderDisplayStyle { get; set; } = "slider";
        /// <summary>Inverts the vertical slider display, mirrored from
        /// TouchPanelWidget.</summary>
        public bool SliderInvert { get; set; }
    }

    /// <summary>
    /// Describes a single zone action bound to an input.
    /// </summary>
    public class ZoneAction
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>Joystick button index that triggers this action.</summary>
        public int ButtonIndex { get; set; } = -1;
        /// <summary>The trigger behavior for this button.</summary>
        public string Direction { get; set; } = "press";
        /// <summary>Whether this button's action fires on press (true) or release (false).</summary>
        public bool OnPress { get; set; } = true;
        /// <summary>The command executed when this button fires.</summary>
        public ButtonBindingStore.ActionSpec? Command { get; set; }
        /// <summary>Device ID of the triggering input.</summary>
        public string? DeviceId { get; set; }
        /// <summary>Human-readable device name shown in the UI.</summary>
        public string? DeviceLabel { get; set; }
        /// <summary>Input token (e.g. "B12") displayed in the UI.</summary>
        public string? InputToken { get; set; }
        /// <summary>Optional per-action label.</summary>
        public string? Label { get; set; }
    }

    public class WatchStateRule
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>Primary comparison value. For Between mode this is the lower bound.</summary>
        public double Value { get; set; }
        /// <summary>Second bound used only in Between mode (inclusive).</summary>
        public double Value2 { get; set; }
        /// <summary>
        /// One of <c>==</c>, <c>!=</c>, <c>&gt;</c>, <c>&gt;=</c>,
        /// <c>&lt;</c>, <c>&lt;=</c>, <c>between</c>. Default is <c>==</c>.
        /// </summary>
        public string Operator { get; set; } = "==";
        public string? BackgroundColor { get; set; }
        public string? TextColor { get; set; }
        public string? BorderColor { get; set; }
        public string? IconColor { get; set; }
        public string? Label { get; set; }
        public double LabelFontSize { get; set; }
        public double LabelOffsetX { get; set; }
        public double LabelOffsetY { get; set; }
        public bool LabelBold { get; set; }
        public string? IconAsset { get; set; }
        public int IconPosition { get; set; }
        public double Rotation { get; set; }
        public bool Highlight { get; set; } = true;
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        /// <summary>
        /// Evaluate this rule against the watched variable's <paramref name="current"/>
        /// value. Falls back to <c>==</c> semantics for unrecognized operators.
        /// </summary>
        public bool Matches(double current)
        {
            // Equality uses a tolerance of 0.001, but the ordering operators compare exactly. With
            // Value 1 and current 1.0004, "==" matches and "<=" does not. The operator is trimmed
            // and lower-cased, so " BETWEEN " works, and a null Operator acts as "==".
            try
            {
                string op = (Operator ?? "==").Trim().ToLowerInvariant();
                switch (op)
                {
                    case "!=":
                        // Exact complement of the equality branch, so a difference of exactly
                        // 0.001 counts as not equal. A NaN current makes this branch false, and
                        // every other branch as well.
                        return Math.Abs(current - Value) >= 0.001;
                    case ">":
                        return current > Value;
                    case ">=":
                        return current >= Value;
                    case "<":
                        return current < Value;
                    case "<=":
                        return current <= Value;
                    case "between":
                        // The bounds are ordered first, so Value 5 with Value2 2 tests 2..5
                        // inclusive, and current 3 matches.
                        double lo = Math.Min(Value, Value2);
                        double hi = Math.Max(Value, Value2);
                        return current >= lo && current <= hi;
                    case "==":
                    case "=":
                    // "=" and the empty string are accepted spellings of equality.
                    case "":
                    default:
                        return Math.Abs(current - Value) < 0.001;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
