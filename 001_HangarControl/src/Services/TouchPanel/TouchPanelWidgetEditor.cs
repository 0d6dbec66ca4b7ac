/*
 * Holds state for a user control: readonly position, widget and snapshot fields that can only be
 * set during construction, nullable references to UI elements and bindings that stay null until
 * assigned, several boolean flags, and theme brushes computed through ThemePalette. No methods
 * appear here, so every field keeps its initializer or default value until the class assigns it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HangarControl.Helpers;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// Per-widget editor for the touch-panel button at a given row and column.
/// </summary>
public partial class TouchPanelWidgetEditor : UserControl
{
    /// <summary>
    /// Readonly, so the row and column can be set only in a constructor or initializer and stay
    /// fixed for the editor's lifetime.
    /// </summary>
    private readonly int _row, _col;
    private readonly TouchPanelWidget? _liveWidget;
    private string? _armedAxisEvent;
    private StackPanel? _pageNavIndexRow;
    private UIElement? _rowThreshold, _rowActiveBg, _rowActiveText, _rowActiveIconColor, _rowActiveLabel;
    private TextBlock? _multiStateHeader;
    private bool _autoSeededPositions = false;
    private bool _suppressIconReset = false;
    private bool _isLoading;
    private HangarControl.Services.ControlBindings.ButtonBindingStore.ButtonBinding? _loadedBinding;
    private TextBlock? _toggleFromVarHint;
    private Button? _btnDeletePreset;
    private readonly string? _snapshot;
    private Action? _onLiveUpdate;

    /// <summary>
    /// These are expression-bodied properties, so ThemePalette is called again on every read and
    /// the result is never cached in a field.
    /// </summary>
    private static SolidColorBrush BgWindow => ThemePalette.Bg(0x0D, 0x0D, 0x0D);
    private static SolidColorBrush BgSection => ThemePalette.Bg(0x14, 0x14, 0x14);
    private static SolidColorBrush BgInput => ThemePalette.Bg(0x1A, 0x1A, 0x1A);
    private static SolidColorBrush BdInput => ThemePalette.Line(0x3A, 0x3A, 0x3A);
    private static SolidColorBrush FgNormal => ThemePalette.Fg(0xDC);
    private static SolidColorBrush FgDim => ThemePalette.Fg(0x88, 0x88, 0x88);
    private static SolidColorBrush Accent => ThemePalette.Fg(0xC0, 0x40, 0x00);

    // ─── Gauge widget variant row fields ────────────────────────────

    // Gauge widget: selected gauge, variant and per-gauge settings.
    private UIElement? _gaugeVariantRow;
    private string? _selectedGaugeId;
    private string? _selectedGaugeVariant;
    /// <summary>
    /// Starts as an empty dictionary rather than null, so it can be read or added to without a null
    /// check.
    /// </summary>
    private Dictionary<string, double> _gaugeSettings = new();
    private Button? _btnGaugeSettings;
    private GaugeManifest? _gaugeRowsManifest;
    private bool _isPopulatingVariants;

    // ─── Axis-cut Range section ─────────────────────────────────────
    private Button? _btnCutDetect, _btnCutSave, _btnCutRemove;

    // Slider widget: inc/dec bindings and axis event.
    private HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec? _sliderIncSpec;
    /// <summary>
    /// Both slider specs are nullable and start as null.
    /// </summary>
    private HangarControl.Services.ControlBindings.ButtonBindingStore.ActionSpec? _sliderDecSpec;
    private string? _sliderAxisEvent;
}
