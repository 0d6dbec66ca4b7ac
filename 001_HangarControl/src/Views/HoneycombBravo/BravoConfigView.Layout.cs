/*
 * Builds the Bravo configuration window entirely in code and keeps the brushes and lookup tables
 * that colour panel borders by binding state. InitializeComponent creates every control, stores it
 * in an internal field, hooks its click handler and stacks the rows into a scrolling body docked
 * between the title bar and the OK and Cancel row. All panel borders share one style.
 * ApplyBindBorder and UpdateButtonBorder therefore set a local brush for the bound, inherited,
 * description-only or blocked states, and clear it otherwise so the style's grey 1-px default
 * shows. BravoAxisMap turns a 0-based slot into the stored DirectInput axis index, so slot 3
 * (index 2) becomes axis 5.
 */
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.HoneycombBravo;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HangarControl.Views.HoneycombBravo
{
    /// <summary>
    /// Photorealistic Honeycomb Bravo Throttle Quadrant configuration view.
    /// Each panel control opens <see cref="BravoButtonPopup"/> (SwitchProperties
    /// clone) to assign InputMapper / SimConnect bindings. Components are
    /// assigned via right-click context menus.
    /// </summary>
    public partial class BravoConfigView : Window
    {
        // ═══════════════════════════════════════════════════════════════════
        // Color constants
        // ═══════════════════════════════════════════════════════════════════
        private static readonly SolidColorBrush BtnActiveBrush = new SolidColorBrush(Color.FromRgb(0x6B, 0x3A, 0x00));
        /// <summary>
        /// Also used as the window background and as the fill of every panel border and axis slot,
        /// so an unbound control blends into the window.
        /// </summary>
        private static readonly SolidColorBrush BtnInactiveBrush = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A));

        // Maps Bravo axis index -> SharpDX DirectInput axis index.
        private static readonly int[] BravoAxisMap = [1, 0, 5, 4, 3, 2];
        /// <summary>
        /// Parallel to BravoAxisMap: entry i names DirectInput axis BravoAxisMap[i] in X, Y, Z, Rx,
        /// Ry, Rz order (Bravo axis 2 maps to 5, which is Rz). Both arrays must stay the same
        /// length and order.
        /// </summary>
        private static readonly string[] BravoAxisLabels = ["Y", "X", "Rz", "Ry", "Rx", "Z"];

        private static readonly SolidColorBrush BoundBorderBrush = new SolidColorBrush(Color.FromRgb(0xC0, 0x40, 0x00));
        /// <summary>
        /// Applied only through the panel style's setter, so it is what a border shows once its
        /// local BorderBrush is cleared.
        /// </summary>
        private static readonly SolidColorBrush UnboundBorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        /// <summary>
        /// Shown when the displayed binding comes from a parent entry rather than this device's own
        /// one.
        /// </summary>
        private static readonly SolidColorBrush InheritedBorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0xCC));
        /// <summary>
        /// Marks a control whose inherited binding is blocked in this profile. It is used only when
        /// there is no binding to show.
        /// </summary>
        private static readonly SolidColorBrush BlockedInheritedBorderBrush = new SolidColorBrush(Color.FromRgb(0x7A, 0x3B, 0x3B));

        /// <summary>
        /// A binding takes precedence: isInherited only picks the colour when hasBind is true, and
        /// blockedInherited only matters when it is false.
        /// </summary>
        internal static void ApplyBindBorder(Border border, bool hasBind, bool isInherited = false, bool blockedInherited = false)
        {
            if (hasBind)
            {
                border.BorderBrush = isInherited ? InheritedBorderBrush : BoundBorderBrush;
            }
            else if (blockedInherited)
            {
                // Unlike UpdateButtonBorder, this branch leaves BorderThickness alone, so a
                // blocked border keeps whatever thickness it already had.
                border.BorderBrush = BlockedInheritedBorderBrush;
            }
            else
            {
                // Clearing the local value, rather than assigning UnboundBorderBrush, lets the
                // panel style's setter apply again.
                border.ClearValue(Border.BorderBrushProperty);
            }
        }

        /// <summary>
        /// Besides the brush, this sets the thickness and tooltip for each state. Bound borders
        /// fall back to the style's 1-px thickness, while description-only and blocked borders are
        /// drawn 2 px thick.
        /// </summary>
        private void UpdateButtonBorder(Border border, int buttonIndex)
        {
            var (binding, isInherited) = ResolveButtonForDisplay(buttonIndex);
            // Despite the name, this is also true for a non-empty inherited binding. isInherited
            // tells the two apart.
            bool hasOwnBinding = binding != null && !IsEmpty(binding);
            // True for a binding object that IsEmpty reports as having no action but that carries
            // non-blank description text.
            bool hasDescriptionOnly = !hasOwnBinding && binding != null && !string.IsNullOrWhiteSpace(binding.Description);

            // Precedence: own or inherited binding, then description only, then blocked
            // inheritance, then unbound. A binding that has a description and is otherwise empty
            // gets the yellow border, not the blocked one.
            if (hasOwnBinding)
            {
                border.BorderBrush = isInherited ? InheritedBorderBrush : BoundBorderBrush;
                border.ClearValue(Border.BorderThicknessProperty);
                string summary = SummarizeButtonBinding(binding);
                if (!string.IsNullOrWhiteSpace(binding.Description))
                    summary = $"⚙ {binding.Description}\n{summary}";
                // Prepended last, so it becomes the first line, e.g. "[Inherited]\n⚙
                // desc\nsummary".
                if (isInherited) summary = "[Inherited]\n" + summary;
                // 30000 ms keeps the multi-line summary on screen for 30 seconds.
                ToolTipService.SetShowDuration(border, 30000);
                border.ToolTip = summary;
            }
            else if (hasDescriptionOnly)
            {
                border.BorderBrush = DescOnlyBrush;
                // The bound and unbound branches clear this local thickness, so a later change of
                // state returns the border to 1 px.
                border.BorderThickness = new Thickness(2);
                ToolTipService.SetShowDuration(border, 30000);
                border.ToolTip = $"⚙ Sim-bound: {binding.Description}";
            }
            else if (IsButtonBlocked(buttonIndex))
            {
                border.BorderBrush = BlockedInheritedBorderBrush;
                // Same 2-px emphasis as the description-only state, but with the reddish blocked
                // brush, so the two stay distinguishable.
                border.BorderThickness = new Thickness(2);
                ToolTipService.SetShowDuration(border, 30000);
                border.ToolTip = "Inherited binding blocked in this profile.\nRight-click and choose Restore inherited binding to use it again.";
            }
            else
            {
                // Clearing the local value lets the panel style's unbound brush show again.
                border.ClearValue(Border.BorderBrushProperty);
                border.ClearValue(Border.BorderThicknessProperty);
                // No show duration is set here, so a 30-second duration set by an earlier state
                // stays attached to the border.
                border.ToolTip = "Click to configure";
            }
        }

        /// <summary>
        /// Indexed by the 0-based axis slot, so slot 3's detent is entry 2,
        /// ButtonIndex.AXIS3_DETENT. AxisDetent_Click checks its index against this array's length.
        /// </summary>
        private static readonly int[] DetentButtonIndices = [ButtonIndex.AXIS1_DETENT, ButtonIndex.AXIS2_DETENT, ButtonIndex.AXIS3_DETENT, ButtonIndex.AXIS4_DETENT, ButtonIndex.AXIS5_DETENT, ButtonIndex.AXIS6_DETENT];

        /// <summary>
        /// Used only for the description-only state in UpdateButtonBorder.
        /// </summary>
        private static readonly SolidColorBrush DescOnlyBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xC0, 0x30));

        // Cached brushes for annunciator dot indicators
        private static readonly SolidColorBrush DotActive = new SolidColorBrush(Color.FromRgb(0x00, 0xFF, 0x00));
        /// <summary>
        /// Initial fill of every LED ellipse created in InitializeComponent.
        /// </summary>
        private static readonly SolidColorBrush DotInactive = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));

        private static readonly JsonSerializerOptions s_cloneJson = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        // ═══════════════════════════════════════════════════════════════════
        // Layout
        // ═══════════════════════════════════════════════════════════════════
        internal Border ProfileBadge;
        internal TextBlock ProfileNameText;
        internal Button BtnMinimize, BtnMaxRestore, BtnClose;
        internal TextBlock MaxGlyph;
        internal ComboBox CmbDevices, CmbPresets;
        internal CheckBox ChkEnabled;
        internal Button BtnLoadPreset, BtnSavePreset, BtnDeletePreset, BtnExportPreset, BtnImportPreset, BtnCopyFromProfile, BtnUseParent;
        internal Border LayerConditionBar;
        internal TextBlock LayerConditionSummary;
        internal CheckBox ChkLayerEnabled;
        internal Button BtnSetLayer;
        internal StackPanel LayerSelectorPanel;
        internal ComboBox CmbLayerSelector;
        internal TextBlock LayerInfoText;
        internal Border GearIndicatorArea;
        /// <summary>
        /// GearLed_Click marks the event handled, so clicking one LED does not also bubble up to
        /// GearIndicatorArea and open the gear dialog.
        /// </summary>
        internal Ellipse LedNoseGreen, LedNoseRed, LedLeftGreen, LedLeftRed, LedRightGreen, LedRightRed;
        internal Border GearLeverUp, GearLeverDown, TrimCW, TrimCCW;
        /// <summary>
        /// These mode dots get no click handler, so a click on a dot reaches the enclosing mode
        /// border and its handler.
        /// </summary>
        internal Ellipse DotALT, DotVS, DotHDG, DotCRS, DotIAS;
        internal CheckBox ChkModePopup;
        internal ComboBox CmbPopupMonitor, CmbLedLayout, CmbTrimSpeed;
        internal Button BtnTestAllLeds;
        internal Border BtnHDG, BtnNAV, BtnAPR, BtnREV, BtnALT, BtnVS, BtnIAS, BtnAutoPilot;
        internal Ellipse LedHDG, LedNAV, LedAPR, LedREV, LedALT, LedVS, LedIAS, LedAP;
        internal Border EncoderCW, EncoderCCW;
        /// <summary>
        /// Rocker handlers compute the button as SWITCH1_UP or SWITCH1_DOWN plus (n - 1) * 2. For
        /// example, switch 3 up gives SWITCH1_UP + 4.
        /// </summary>
        internal Border Switch1Up, Switch1Down, Switch2Up, Switch2Down, Switch3Up, Switch3Down, Switch4Up, Switch4Down;
        internal Border Switch5Up, Switch5Down, Switch6Up, Switch6Down, Switch7Up, Switch7Down;
        internal Border LedMasterWarn, LedEngineFire, LedOilPress, LedFuelPress, LedAntiIce, LedStarter, LedApu;
        internal Border LedMasterCaution, LedVacuum, LedHydPress, LedAuxFuel, LedParkBrake, LedLowVolts, LedDoor;
        internal Border FlapsUp, FlapsDown;
        /// <summary>
        /// Each slot holds a label above a 24 by 160 black track. The track's child indicator is a
        /// 4-px bar anchored to its bottom edge.
        /// </summary>
        internal Border Axis1Slot, Axis1Track, Axis1Indicator, Axis1Detent;
        internal Border Axis2Slot, Axis2Track, Axis2Indicator, Axis2Detent;
        internal Border Axis3Slot, Axis3Track, Axis3Indicator, Axis3Detent;
        internal Border Axis4Slot, Axis4Track, Axis4Indicator, Axis4Detent;
        internal Border Axis5Slot, Axis5Track, Axis5Indicator, Axis5Detent;
        internal Border Axis6Slot, Axis6Track, Axis6Indicator, Axis6Detent;
        internal TextBlock Axis1Label, Axis2Label, Axis3Label, Axis4Label, Axis5Label, Axis6Label;
        /// <summary>
        /// All seven lever buttons share LeverButton_Click, so that handler must tell them apart by
        /// the sender.
        /// </summary>
        internal Border LeverBtn28, LeverBtn8, LeverBtn9, LeverBtn10, LeverBtn11, LeverBtn29, LeverBtn47;

        /// <summary>
        /// Builds the window in code. Every panel border uses one shared style whose unbound brush
        /// and 1-px thickness are the defaults that ClearValue falls back to. ModeBorder detaches
        /// the caption from its border before adding it to the row, because an element can have
        /// only one parent.
        /// </summary>
        public void InitializeComponent()
        {
            WindowStyle = WindowStyle.None;
            Background = BtnInactiveBrush;
            PreviewMouseRightButtonDown += Window_PreviewMouseRightButtonDown;

            var panelStyle = new Style(typeof(Border));
            panelStyle.Setters.Add(new Setter(Border.BorderBrushProperty, UnboundBorderBrush));
            panelStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));

            Border PanelBorder(string caption, MouseButtonEventHandler handler)
            {
                var border = new Border
                {
                    Style = panelStyle,
                    Background = BtnInactiveBrush,
                    Margin = new Thickness(2),
                    Padding = new Thickness(6, 3, 6, 3),
                    Child = new TextBlock { Text = caption, Foreground = Brushes.White },
                };
                if (handler != null) border.MouseLeftButtonDown += handler;
                return border;
            }

            Ellipse Led(MouseButtonEventHandler handler)
            {
                var led = new Ellipse { Width = 12, Height = 12, Margin = new Thickness(3), Fill = DotInactive };
                if (handler != null) led.MouseLeftButtonDown += handler;
                return led;
            }

            Button CommandButton(string caption, RoutedEventHandler handler)
            {
                var button = new Button { Content = caption, Margin = new Thickness(2), Padding = new Thickness(8, 2, 8, 2) };
                button.Click += handler;
                return button;
            }

            CheckBox Check(string caption) => new CheckBox { Content = caption, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 2, 6, 2) };

            ComboBox Combo(double minWidth) => new ComboBox { MinWidth = minWidth, Margin = new Thickness(2) };

            WrapPanel Row(params UIElement[] children)
            {
                var row = new WrapPanel { Margin = new Thickness(4) };
                foreach (var child in children) row.Children.Add(child);
                return row;
            }

            StackPanel Column(params UIElement[] children)
            {
                var column = new StackPanel();
                foreach (var child in children) column.Children.Add(child);
                return column;
            }

            Border ModeBorder(string caption, Ellipse dot, MouseButtonEventHandler handler)
            {
                var border = PanelBorder(caption, handler);
                var label = border.Child;
                border.Child = null;
                border.Child = Row(dot, label);
                return border;
            }

            Border CreateAxisSlot(out TextBlock label, out Border track, out Border indicator)
            {
                label = new TextBlock { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
                indicator = new Border { Height = 4, Background = BtnActiveBrush, VerticalAlignment = VerticalAlignment.Bottom };
                track = new Border { Width = 24, Height = 160, Background = Brushes.Black, Child = indicator };
                var slot = new Border
                {
                    Style = panelStyle,
                    Background = BtnInactiveBrush,
                    Margin = new Thickness(4),
                    Padding = new Thickness(4),
                    Child = Column(label, track),
                };
                slot.MouseLeftButtonDown += AxisSlot_Click;
                return slot;
            }

            // Title bar
            var titleBar = new Grid { Height = 32 };
            titleBar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;
            titleBar.PreviewMouseRightButtonDown += Window_PreviewMouseRightButtonDown;
            ProfileNameText = new TextBlock { Foreground = Brushes.White };
            ProfileBadge = new Border { Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(6, 4, 6, 4), HorizontalAlignment = HorizontalAlignment.Left, Child = ProfileNameText };
            BtnMinimize = CommandButton("—", BtnMinimize_Click);
            MaxGlyph = new TextBlock { Text = "☐" };
            BtnMaxRestore = new Button { Content = MaxGlyph, Margin = new Thickness(2) };
            BtnMaxRestore.Click += BtnMaxRestore_Click;
            BtnClose = CommandButton("✕", BtnClose_Click);
            var windowButtons = Row(BtnMinimize, BtnMaxRestore, BtnClose);
            windowButtons.HorizontalAlignment = HorizontalAlignment.Right;
            windowButtons.Margin = new Thickness(0);
            titleBar.Children.Add(ProfileBadge);
            titleBar.Children.Add(windowButtons);

            // Device and presets
            CmbDevices = Combo(200);
            ChkEnabled = Check("Enabled");
            CmbPresets = Combo(160);
            BtnLoadPreset = CommandButton("Load", BtnLoadPreset_Click);
            BtnSavePreset = CommandButton("Save", BtnSavePreset_Click);
            BtnDeletePreset = CommandButton("Delete", BtnDeletePreset_Click);
            BtnExportPreset = CommandButton("Export", BtnExportPreset_Click);
            BtnImportPreset = CommandButton("Import", BtnImportPreset_Click);
            BtnCopyFromProfile = CommandButton("Copy from profile", BtnCopyFromProfile_Click);
            BtnUseParent = CommandButton("Use parent", BtnUseParent_Click);
            var presetRow = Row(CmbDevices, ChkEnabled, CmbPresets, BtnLoadPreset, BtnSavePreset, BtnDeletePreset,
                BtnExportPreset, BtnImportPreset, BtnCopyFromProfile, BtnUseParent);

            // Layers
            LayerConditionSummary = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0) };
            LayerConditionBar = new Border
            {
                Style = panelStyle,
                Margin = new Thickness(2),
                Child = Row(LayerConditionSummary, CommandButton("Edit", BtnLayerEdit_Click), CommandButton("Clear", BtnLayerClear_Click)),
            };
            ChkLayerEnabled = Check("Layer enabled");
            ChkLayerEnabled.Checked += ChkLayerEnabled_Changed;
            ChkLayerEnabled.Unchecked += ChkLayerEnabled_Changed;
            BtnSetLayer = CommandButton("Set layer", BtnLayerEdit_Click);
            CmbLayerSelector = Combo(140);
            LayerSelectorPanel = new StackPanel { Orientation = Orientation.Horizontal };
            LayerSelectorPanel.Children.Add(CmbLayerSelector);
            LayerSelectorPanel.Children.Add(CommandButton("Manage layers", BtnManageLayers_Click));
            LayerInfoText = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) };
            var layerRow = Row(LayerConditionBar, ChkLayerEnabled, BtnSetLayer, LayerSelectorPanel, LayerInfoText);

            // Landing gear and trim
            LedNoseGreen = Led(GearLed_Click);
            LedNoseRed = Led(GearLed_Click);
            LedLeftGreen = Led(GearLed_Click);
            LedLeftRed = Led(GearLed_Click);
            LedRightGreen = Led(GearLed_Click);
            LedRightRed = Led(GearLed_Click);
            GearIndicatorArea = new Border
            {
                Style = panelStyle,
                Margin = new Thickness(2),
                Padding = new Thickness(4),
                Child = Row(LedNoseGreen, LedNoseRed, LedLeftGreen, LedLeftRed, LedRightGreen, LedRightRed),
            };
            GearIndicatorArea.MouseLeftButtonDown += GearIndicator_Click;
            GearLeverUp = PanelBorder("GEAR UP", GearUp_Click);
            GearLeverDown = PanelBorder("GEAR DOWN", GearDown_Click);
            TrimCW = PanelBorder("TRIM CW", TrimCW_Click);
            TrimCCW = PanelBorder("TRIM CCW", TrimCCW_Click);
            var gearRow = Row(GearIndicatorArea, GearLeverUp, GearLeverDown, TrimCW, TrimCCW);

            // Mode selector
            DotALT = Led(null);
            DotVS = Led(null);
            DotHDG = Led(null);
            DotCRS = Led(null);
            DotIAS = Led(null);
            var modeRow = Row(
                ModeBorder("ALT", DotALT, ModeALT_Click),
                ModeBorder("VS", DotVS, ModeVS_Click),
                ModeBorder("HDG", DotHDG, ModeHDG_Click),
                ModeBorder("CRS", DotCRS, ModeCRS_Click),
                ModeBorder("IAS", DotIAS, ModeIAS_Click));

            // Options
            ChkModePopup = Check("Mode popup");
            ChkModePopup.Checked += ChkModePopup_Changed;
            ChkModePopup.Unchecked += ChkModePopup_Changed;
            CmbPopupMonitor = Combo(140);
            CmbPopupMonitor.SelectionChanged += CmbPopupMonitor_Changed;
            CmbLedLayout = Combo(140);
            CmbLedLayout.SelectionChanged += CmbLedLayout_Changed;
            CmbTrimSpeed = Combo(100);
            CmbTrimSpeed.SelectionChanged += CmbTrimSpeed_Changed;
            BtnTestAllLeds = CommandButton("Test all LEDs", BtnTestAllLeds_Click);
            var optionsRow = Row(ChkModePopup, CmbPopupMonitor, CmbLedLayout, CmbTrimSpeed, BtnTestAllLeds);

            // Autopilot
            BtnHDG = PanelBorder("HDG", ApButton_Click);
            LedHDG = Led(ApLed_Click);
            BtnNAV = PanelBorder("NAV", ApButton_Click);
            LedNAV = Led(ApLed_Click);
            BtnAPR = PanelBorder("APR", ApButton_Click);
            LedAPR = Led(ApLed_Click);
            BtnREV = PanelBorder("REV", ApButton_Click);
            LedREV = Led(ApLed_Click);
            BtnALT = PanelBorder("ALT", ApButton_Click);
            LedALT = Led(ApLed_Click);
            BtnVS = PanelBorder("VS", ApButton_Click);
            LedVS = Led(ApLed_Click);
            BtnIAS = PanelBorder("IAS", ApButton_Click);
            LedIAS = Led(ApLed_Click);
            EncoderCW = PanelBorder("ENC CW", EncoderCW_Click);
            EncoderCCW = PanelBorder("ENC CCW", EncoderCCW_Click);
            BtnAutoPilot = PanelBorder("AP", AutoPilotMaster_Click);
            LedAP = Led(ApLed_Click);
            var apRow = Row(BtnHDG, LedHDG, BtnNAV, LedNAV, BtnAPR, LedAPR, BtnREV, LedREV, BtnALT, LedALT,
                BtnVS, LedVS, BtnIAS, LedIAS, EncoderCW, EncoderCCW, BtnAutoPilot, LedAP);

            // Rocker switches
            Switch1Up = PanelBorder("SW1 ▲", RockerUp_Click);
            Switch1Down = PanelBorder("SW1 ▼", RockerDown_Click);
            Switch2Up = PanelBorder("SW2 ▲", RockerUp_Click);
            Switch2Down = PanelBorder("SW2 ▼", RockerDown_Click);
            Switch3Up = PanelBorder("SW3 ▲", RockerUp_Click);
            Switch3Down = PanelBorder("SW3 ▼", RockerDown_Click);
            Switch4Up = PanelBorder("SW4 ▲", RockerUp_Click);
            Switch4Down = PanelBorder("SW4 ▼", RockerDown_Click);
            Switch5Up = PanelBorder("SW5 ▲", RockerUp_Click);
            Switch5Down = PanelBorder("SW5 ▼", RockerDown_Click);
            Switch6Up = PanelBorder("SW6 ▲", RockerUp_Click);
            Switch6Down = PanelBorder("SW6 ▼", RockerDown_Click);
            Switch7Up = PanelBorder("SW7 ▲", RockerUp_Click);
            Switch7Down = PanelBorder("SW7 ▼", RockerDown_Click);
            var switchRow = Row(
                Column(Switch1Up, Switch1Down), Column(Switch2Up, Switch2Down), Column(Switch3Up, Switch3Down),
                Column(Switch4Up, Switch4Down), Column(Switch5Up, Switch5Down), Column(Switch6Up, Switch6Down),
                Column(Switch7Up, Switch7Down));

            // Annunciator panel
            LedMasterWarn = PanelBorder("MASTER WARNING", Annunciator_Click);
            LedEngineFire = PanelBorder("ENGINE FIRE", Annunciator_Click);
            LedOilPress = PanelBorder("LOW OIL PRESSURE", Annunciator_Click);
            LedFuelPress = PanelBorder("LOW FUEL PRESSURE", Annunciator_Click);
            LedAntiIce = PanelBorder("ANTI ICE", Annunciator_Click);
            LedStarter = PanelBorder("STARTER ENGAGED", Annunciator_Click);
            LedApu = PanelBorder("APU", Annunciator_Click);
            LedMasterCaution = PanelBorder("MASTER CAUTION", Annunciator_Click);
            LedVacuum = PanelBorder("VACUUM", Annunciator_Click);
            LedHydPress = PanelBorder("LOW HYD PRESSURE", Annunciator_Click);
            LedAuxFuel = PanelBorder("AUX FUEL PUMP", Annunciator_Click);
            LedParkBrake = PanelBorder("PARKING BRAKE", Annunciator_Click);
            LedLowVolts = PanelBorder("LOW VOLTS", Annunciator_Click);
            LedDoor = PanelBorder("DOOR", Annunciator_Click);
            var annunciatorRow = Row(
                Row(LedMasterWarn, LedEngineFire, LedOilPress, LedFuelPress, LedAntiIce, LedStarter, LedApu),
                Row(LedMasterCaution, LedVacuum, LedHydPress, LedAuxFuel, LedParkBrake, LedLowVolts, LedDoor));

            // Flaps
            FlapsUp = PanelBorder("FLAPS UP", FlapsUp_Click);
            FlapsDown = PanelBorder("FLAPS DOWN", FlapsDown_Click);
            var flapsRow = Row(FlapsUp, FlapsDown);

            // Axes
            Axis1Slot = CreateAxisSlot(out Axis1Label, out Axis1Track, out Axis1Indicator);
            Axis1Detent = PanelBorder("DETENT", AxisDetent_Click);
            Axis2Slot = CreateAxisSlot(out Axis2Label, out Axis2Track, out Axis2Indicator);
            Axis2Detent = PanelBorder("DETENT", AxisDetent_Click);
            Axis3Slot = CreateAxisSlot(out Axis3Label, out Axis3Track, out Axis3Indicator);
            Axis3Detent = PanelBorder("DETENT", AxisDetent_Click);
            Axis4Slot = CreateAxisSlot(out Axis4Label, out Axis4Track, out Axis4Indicator);
            Axis4Detent = PanelBorder("DETENT", AxisDetent_Click);
            Axis5Slot = CreateAxisSlot(out Axis5Label, out Axis5Track, out Axis5Indicator);
            Axis5Detent = PanelBorder("DETENT", AxisDetent_Click);
            Axis6Slot = CreateAxisSlot(out Axis6Label, out Axis6Track, out Axis6Indicator);
            Axis6Detent = PanelBorder("DETENT", AxisDetent_Click);
            var axisRow = Row(
                Column(Axis1Slot, Axis1Detent), Column(Axis2Slot, Axis2Detent), Column(Axis3Slot, Axis3Detent),
                Column(Axis4Slot, Axis4Detent), Column(Axis5Slot, Axis5Detent), Column(Axis6Slot, Axis6Detent));

            // Lever buttons
            LeverBtn28 = PanelBorder("BTN 28", LeverButton_Click);
            LeverBtn8 = PanelBorder("BTN 8", LeverButton_Click);
            LeverBtn9 = PanelBorder("BTN 9", LeverButton_Click);
            LeverBtn10 = PanelBorder("BTN 10", LeverButton_Click);
            LeverBtn11 = PanelBorder("BTN 11", LeverButton_Click);
            LeverBtn29 = PanelBorder("BTN 29", LeverButton_Click);
            LeverBtn47 = PanelBorder("BTN 47", LeverButton_Click);
            var leverRow = Row(LeverBtn28, LeverBtn8, LeverBtn9, LeverBtn10, LeverBtn11, LeverBtn29, LeverBtn47);

            // Dialog buttons
            var dialogButtons = Row(CommandButton("OK", OkButton_Click), CommandButton("Cancel", CancelButton_Click));
            dialogButtons.HorizontalAlignment = HorizontalAlignment.Right;

            var body = Column(presetRow, layerRow, gearRow, modeRow, optionsRow, apRow, switchRow,
                annunciatorRow, flapsRow, axisRow, leverRow);

            var root = new DockPanel();
            DockPanel.SetDock(titleBar, Dock.Top);
            DockPanel.SetDock(dialogButtons, Dock.Bottom);
            root.Children.Add(titleBar);
            root.Children.Add(dialogButtons);
            root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
        }
    }
}
