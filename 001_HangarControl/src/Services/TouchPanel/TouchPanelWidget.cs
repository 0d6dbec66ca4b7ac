using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// Designer model of one widget as stored in a page. The renderer receives a
    /// TouchPanelWidgetState built from it.
    /// </summary>
    public class TouchPanelWidget
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Guid.Empty until assigned. TouchPanelPage.EnsureDefaultLayer moves such widgets, and
        /// widgets whose layer no longer exists, onto the page's first layer.
        /// </summary>
        public Guid LayerId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; } = 120;
        public double H { get; set; } = 100;
        public int Row { get; set; }
        public int Column { get; set; }

        /// <summary>
        /// Stored by member name, so renaming a WidgetType member breaks reading saved widgets of
        /// that type.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public WidgetType Type { get; set; }
        public string Label { get; set; } = "";
        /// <summary>
        /// Optional secondary label shown above the primary <see cref="Label"/>.
        /// </summary>
        public string? TopLabel { get; set; }
        /// <summary>Hex color for the top label.</summary>
        public string? TopLabelColor { get; set; }
        /// <summary>Font size (px) for the top label.</summary>
        public double TopLabelFontSize { get; set; } = 10;
        /// <summary>Horizontal alignment for the primary label, e.g. "center".</summary>
        public string LabelHAlign { get; set; } = "center";
        /// <summary>Vertical alignment for the primary label, e.g. "center".</summary>
        public string LabelVAlign { get; set; } = "center";
        /// <summary>Horizontal offset of the top label.</summary>
        public double TopLabelOffsetX { get; set; }
        /// <summary>Vertical offset of the top label.</summary>
        public double TopLabelOffsetY { get; set; }
        public double LabelOffsetX { get; set; }
        public double LabelOffsetY { get; set; }
        public double ValueOffsetX { get; set; }
        public double ValueOffsetY { get; set; }
        public double ValueFontSize { get; set; }
        public string? FontFamily { get; set; }

        /// <summary>
        /// Icon identifier selected via the icon picker.
        /// </summary>
        public string? IconId { get; set; }
        /// <summary>
        /// Hex color for the icon when <see cref="IconId"/> is set.
        /// </summary>
        public string? IconColor { get; set; }
        /// <summary>Horizontal icon offset.</summary>
        public double IconOffsetX { get; set; }
        /// <summary>Vertical icon offset.</summary>
        public double IconOffsetY { get; set; }
        public bool UseCustomStateIcons { get; set; }
        public string? IconAssetOn { get; set; }
        public string? IconAssetOff { get; set; }
        public string? IconOnText { get; set; }
        public string? IconOffText { get; set; }
        public string BackgroundColor { get; set; } = "#2D2D30";
        public string TextColor { get; set; } = "#FFFFFF";
        public double FontSize { get; set; } = 14;
        public int IconSize { get; set; } = 36;
        /// <summary>Horizontal icon stretch percentage. 100 = full width.</summary>
        public double IconWidthPercent { get; set; } = 100;
        /// <summary>Vertical icon stretch percentage. 100 = full height.</summary>
        public double IconHeightPercent { get; set; } = 100;
        public double CornerRadius { get; set; } = 8;
        public string? BorderColor { get; set; }
        public double BorderWidth { get; set; } = 1;
        public bool PressAnimation { get; set; } = true;
        public string? PressBackgroundColor { get; set; }
        public string? PressTextColor { get; set; }
        public string? PressGlowColor { get; set; }
        public double Rotation { get; set; }

        // ---- Zone widget -----------------------------------------------
        /// <summary>Zone shape, "rect" by default.</summary>
        public string ZoneShape { get; set; } = "rect";
        /// <summary>Per-zone list of input → command bindings.</summary>
        public List<ZoneAction>? ZoneActions { get; set; }
        public bool ZoneAcceleration { get; set; }
        /// <summary>Acceleration multiplier.</summary>
        public int ZoneAccelMultiplier { get; set; } = 3;
        // ---- Idle appearance (default state) ---------------------------
        /// <summary>Show the tinted fill in the idle state. Default true.</summary>
        public bool ZoneIdleShowFill { get; set; } = true;
        /// <summary>Hex fill tint in the idle state.</summary>
        public string ZoneIdleFillColor { get; set; } = "#FF8800";
        /// <summary>Show the border in the idle state. Default true.</summary>
        public bool ZoneIdleShowBorder { get; set; } = true;
        /// <summary>Hex border color in the idle state.</summary>
        public string ZoneIdleBorderColor { get; set; } = "#FF8800";
        /// <summary>Show the label in the idle state. Default true.</summary>
        public bool ZoneIdleShowLabel { get; set; } = true;
        // ---- Engaged appearance ----------------------------------------
        /// <summary>Show the tinted fill while engaged. Default true.</summary>
        public bool ZoneEngagedShowFill { get; set; } = true;
        /// <summary>Hex fill tint while engaged.</summary>
        public string ZoneEngagedFillColor { get; set; } = "#FF8800";
        /// <summary>Show the border while engaged. Default true.</summary>
        public bool ZoneEngagedShowBorder { get; set; } = true;
        /// <summary>Hex border color while engaged.</summary>
        public string ZoneEngagedBorderColor { get; set; } = "#FF8800";
        /// <summary>Show the label while engaged. Default true.</summary>
        public bool ZoneEngagedShowLabel { get; set; } = true;
        /// <summary>Font size for the zone label.</summary>
        public double ZoneLabelFontSize { get; set; } = 11;
        /// <summary>Override font family for the zone label.</summary>
        public string? ZoneLabelFontFamily { get; set; }
        /// <summary>Override idle label text color.</summary>
        public string? ZoneIdleLabelColor { get; set; }
        /// <summary>Override engaged label text color.</summary>
        public string? ZoneEngagedLabelColor { get; set; }
        /// <summary>Optional image asset for the widget.</summary>
        public string? ImageAsset { get; set; }
        /// <summary>How the image fills the widget, e.g. "fill" or "contain".</summary>
        public string ImageFit { get; set; } = "fill";
        /// <summary>Percent to crop off the top of the source image.</summary>
        public double CropTop { get; set; }
        /// <summary>Percent to crop off the left.</summary>
        public double CropLeft { get; set; }
        /// <summary>Percent to crop off the bottom.</summary>
        public double CropBottom { get; set; }
        /// <summary>Percent to crop off the right.</summary>
        public double CropRight { get; set; }

        /// <summary>URL rendered inside a web view widget.</summary>
        public string? WebViewUrl { get; set; }

        // ---- Designer-driven action bindings ---------------------------
        /// <summary>
        /// Legacy single-action kind. <see cref="GetEffectiveBinding"/> synthesises
        /// a binding from these fields when no full Binding is set.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ButtonBindingStore.ActionKind ActionKind { get; set; }
        /// <summary>
        /// SimEvent through FlagName, plus DcsPulse, are the legacy single-action fields.
        /// ToActionSpec copies them as they are, nulls included, and GetEffectiveBinding uses them
        /// only when Binding carries nothing it recognises.
        /// </summary>
        public string? SimEvent { get; set; }
        public double? SimData { get; set; }
        public string? KeyboardChord { get; set; }
        /// <summary>
        /// Name of the variable used by the legacy variable action.
        /// </summary>
        public string? HcVarName { get; set; }
        public double? HcVarValue { get; set; }
        public double? HcVarMin { get; set; }
        public double? HcVarMax { get; set; }
        /// <summary>
        /// Name of the touch panel flag used by the legacy flag action.
        /// </summary>
        public string? FlagName { get; set; }
        /// <summary>
        /// Full binding configuration with per-event actions
        /// (short / long / hold / release / double-tap).
        /// </summary>
        public ButtonBindingStore.ButtonBinding? Binding { get; set; }
        public bool HoldContinuousSet { get; set; }
        /// <summary>
        /// Target page index for page navigation.
        /// </summary>
        public int? PageNavTarget { get; set; }
        /// <summary>
        /// Any value here, even 0, makes HasAnyAction return true. The same applies to any
        /// PanelNavTargetId, including Guid.Empty.
        /// </summary>
        public int? PanelNavDirection { get; set; }
        public Guid? PanelNavTargetId { get; set; }
        public string? WatchType { get; set; }
        /// <summary>
        /// Variable name to watch.
        /// </summary>
        public string? WatchVariable { get; set; }
        /// <summary>Active background color override (empty = no override).</summary>
        public string? ActiveBackgroundColor { get; set; }
        /// <summary>Active text color override (empty = no override).</summary>
        public string? ActiveTextColor { get; set; }
        /// <summary>Active icon color override (empty = no override).</summary>
        public string? ActiveIconColor { get; set; }
        /// <summary>Active label text.</summary>
        public string? ActiveLabel { get; set; }
        /// <summary>Per-value state rules. See <see cref="WatchStateRule"/>.</summary>
        public List<WatchStateRule>? WatchStates { get; set; }
        /// <summary>Unit label for the watched value.</summary>
        public string WatchUnits { get; set; } = "number";
        public double WatchActiveThreshold { get; set; } = 0.5;
        public bool RotateFromStates { get; set; }
        public bool RotateWithWatch { get; set; }
        public double RotateZeroValue { get; set; }
        public double RotateDegreesPerUnit { get; set; } = 15;
        public double RotateMinDegrees { get; set; } = -360;
        public double RotateMaxDegrees { get; set; } = 360;
        public double RotateBaseDegrees { get; set; }
        public string? SelectionGroup { get; set; }
        public string? ArmedAxisEvent { get; set; }
        // ---- Display widget ---------------------------------------------
        /// <summary>
        /// Variable type for display, "simvar" by default.
        /// </summary>
        public string? DisplayType { get; set; }
        /// <summary>The selected variable name to pull the value from.</summary>
        public string? DisplayVariable { get; set; }
        /// <summary>Numeric format string.</summary>
        public string? DisplayFormat { get; set; }
        /// <summary>
        /// Unit label for the display value.
        /// </summary>
        public string? DisplayUnits { get; set; } = "number";
        /// <summary>Multi-value display bindings.</summary>
        public List<DisplayValueBinding>? DisplayValues { get; set; }

        /// <summary>
        /// Returns the effective display values list. Prefers
        /// <see cref="DisplayValues"/>; otherwise synthesises a single item
        /// from the legacy <see cref="DisplayVariable"/> fields.
        /// </summary>
        public List<DisplayValueBinding> GetEffectiveDisplayValues()
        {
            // The DisplayValues list itself is returned, not a copy, so changes made by the caller
            // change the widget. The legacy path builds a new item on every call, with a new Id
            // each time, so that Id cannot match values across calls. An empty DisplayValues list
            // counts as unset, and the result is never null.
            if (DisplayValues != null && DisplayValues.Count > 0)
                return DisplayValues;
            if (!string.IsNullOrEmpty(DisplayVariable))
            {
                return new List<DisplayValueBinding>
                {
                    new DisplayValueBinding
                    {
                        // These fallbacks equal the DisplayValueBinding defaults, so an unset
                        // legacy field reads the same as a freshly created binding.
                        VarType = DisplayType ?? "simvar",
                        Variable = DisplayVariable,
                        Units = DisplayUnits ?? "number",
                        Format = DisplayFormat ?? "F1"
                    }
                };
            }
            return new List<DisplayValueBinding>();
        }

        /// <summary>Minimum gauge value. Defaults to 0.</summary>
        public double GaugeMin { get; set; } = 0;
        /// <summary>Maximum gauge value. Defaults to 100.</summary>
        public double GaugeMax { get; set; } = 100;
        public string? GaugeStyle { get; set; }
        /// <summary>Library gauge id.</summary>
        public string? GaugeId { get; set; }
        public string? GaugeVariant { get; set; }
        /// <summary>List of inputs wired to the gauge.</summary>
        public List<GaugeInputBinding>? GaugeInputs { get; set; }
        public Dictionary<string, double>? GaugeSettings { get; set; }

        // ---- Slider widget ----------------------------------------------
        /// <summary>
        /// Slider behaviour, "stepped" by default.
        /// </summary>
        public string SliderMode { get; set; } = "stepped";
        /// <summary>Slider orientation: "horizontal" or "vertical".</summary>
        public string SliderOrientation { get; set; } = "horizontal";
        /// <summary>Pixel distance of drag that equals one increment.</summary>
        public int SliderSensitivity { get; set; } = 25;
        /// <summary>Visual style of the slider.</summary>
        public string SliderDisplayStyle { get; set; } = "slider";
        /// <summary>Invert the vertical slider display.</summary>
        public bool SliderInvert { get; set; }
        /// <summary>Action fired on increment.</summary>
        public ButtonBindingStore.ActionSpec? SliderIncAction { get; set; }
        /// <summary>Action fired on decrement.</summary>
        public ButtonBindingStore.ActionSpec? SliderDecAction { get; set; }
        public string? SliderAxisEvent { get; set; }
        /// <summary>
        /// Display name for the axis this slider drives.
        /// </summary>
        public string? SliderAxisDisplay { get; set; }
        public string? SliderFollowGroup { get; set; }
        public bool SliderUseArmedTarget { get; set; }

        /// <summary>
        /// Returns the widget's effective <see cref="ButtonBindingStore.ButtonBinding"/> across all five input events.
        /// </summary>
        public ButtonBindingStore.ButtonBinding GetEffectiveBinding()
        {
            // Binding wins only when it has an event action or a non-zero action mode. Sequences
            // or steps alone do not count here, unlike in HasAnyAction, so such a Binding is
            // passed over in favour of the legacy fields. A Binding that wins is returned as the
            // same instance, and the result is never null.
            if (Binding != null && (
                Binding.Short != null || Binding.Long != null || Binding.Hold != null ||
                Binding.Release != null || Binding.DoubleTap != null ||
                Binding.ShortActionMode != 0 || Binding.LongActionMode != 0 || Binding.HoldActionMode != 0 ||
                Binding.ReleaseActionMode != 0 || Binding.DoubleTapActionMode != 0))
                return Binding;
            var b = new ButtonBindingStore.ButtonBinding();
            if (ActionKind != ButtonBindingStore.ActionKind.None)
                b.Short = ToActionSpec();
            return b;
        }

        /// <summary>
        /// Builds an <see cref="ButtonBindingStore.ActionSpec"/> from the legacy single-action fields on this widget.
        /// </summary>
        public ButtonBindingStore.ActionSpec ToActionSpec() => new ButtonBindingStore.ActionSpec
        {
            Kind = ActionKind,
            SimEvent = SimEvent,
            SimData = SimData,
            KeyboardChord = KeyboardChord,
            HcVarName = HcVarName,
            HcVarValue = HcVarValue,
            HcVarMin = HcVarMin,
            HcVarMax = HcVarMax,
            FlagName = FlagName,
            DcsPulse = DcsPulse,
        };

        /// <summary>
        /// Defaults to true, and every spec built by ToActionSpec copies it. ToActionSpec creates a
        /// new spec on each call.
        /// </summary>
        public bool DcsPulse { get; set; } = true;

        /// <summary>
        /// Returns true when the widget has at least one action defined in any channel
        /// (navigation, <see cref="Binding"/>, slider actions or legacy <see cref="ActionKind"/>).
        /// </summary>
        public bool HasAnyAction()
        {
            // Navigation targets count as actions.
            if (PageNavTarget.HasValue) return true;
            if (PanelNavDirection.HasValue) return true;
            if (PanelNavTargetId.HasValue) return true;

            // This check is wider than GetEffectiveBinding: sequences, steps and toggle sequences
            // all count, but a non-zero action mode on its own does not. ZoneActions are never
            // consulted.
            if (Binding != null)
            {
                if (Binding.Short != null || Binding.Long != null || Binding.Hold != null ||
                    Binding.Release != null || Binding.DoubleTap != null) return true;
                if ((Binding.ShortSequence != null && Binding.ShortSequence.Count > 0) ||
                    (Binding.LongSequence != null && Binding.LongSequence.Count > 0) ||
                    (Binding.HoldSequence != null && Binding.HoldSequence.Count > 0) ||
                    (Binding.ReleaseSequence != null && Binding.ReleaseSequence.Count > 0) ||
                    (Binding.DoubleTapSequence != null && Binding.DoubleTapSequence.Count > 0))
                    return true;
                if ((Binding.ShortStep != null && Binding.ShortStep.Count > 0) ||
                    (Binding.LongStep != null && Binding.LongStep.Count > 0) ||
                    (Binding.HoldStep != null && Binding.HoldStep.Count > 0) ||
                    (Binding.ReleaseStep != null && Binding.ReleaseStep.Count > 0) ||
                    (Binding.DoubleTapStep != null && Binding.DoubleTapStep.Count > 0))
                    return true;
                // A toggle mode counts only when it has toggle-on or toggle-off steps; see
                // HasToggleSequences.
                if (HasToggleSequences(Binding.ShortActionMode, Binding.ShortToggleOnSeq, Binding.ShortToggleOffSeq) ||
                    HasToggleSequences(Binding.LongActionMode, Binding.LongToggleOnSeq, Binding.LongToggleOffSeq) ||
                    HasToggleSequences(Binding.HoldActionMode, Binding.HoldToggleOnSeq, Binding.HoldToggleOffSeq) ||
                    HasToggleSequences(Binding.ReleaseActionMode, Binding.ReleaseToggleOnSeq, Binding.ReleaseToggleOffSeq) ||
                    HasToggleSequences(Binding.DoubleTapActionMode, Binding.DoubleTapToggleOnSeq, Binding.DoubleTapToggleOffSeq))
                    return true;
            }
            // Slider fields are ignored unless Type is Slider, so a non-slider widget with a
            // leftover SliderIncAction gets no action from them.
            if (Type == WidgetType.Slider)
            {
                // A slider qualifies as having an action if it follows an armed
                // target, has step actions, or has an axis event.
                if (SliderUseArmedTarget) return true;
                if (SliderIncAction != null || SliderDecAction != null) return true;
                if (!string.IsNullOrEmpty(SliderAxisEvent)) return true;
            }
            // Last fallback is the legacy ActionKind. It is consulted even when a Binding exists
            // but holds nothing counted above.
            return ActionKind != ButtonBindingStore.ActionKind.None;
        }

        /// <summary>
        /// True only for mode 3 with at least one step in either list. Any other mode returns false
        /// whatever the lists hold, and null lists count as empty.
        /// </summary>
        internal static bool HasToggleSequences(int mode, List<ButtonBindingStore.SequenceStep> on, List<ButtonBindingStore.SequenceStep> off)
            => mode == 3 && ((on != null && on.Count > 0) || (off != null && off.Count > 0));
    }
}
