/*
 * Rebuilds editor state from a saved button binding and builds the editor's WPF controls in code,
 * each styled with the class's shared brushes. SpecToPressData maps an ActionSpec's kind to a
 * string tag and copies its fields into a PressTypeData, using empty strings for missing values.
 * It also decodes the first conditional action's condition into guard fields. The Make* helpers
 * return labeled rows, sections, colour rows, browse boxes, buttons and slider rows. Colour rows
 * and slider rows call ApplyToLiveWidget on every change, so the widget on the panel updates while
 * it is being edited.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using HangarControl.Helpers;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// WPF UserControl for editing a touch panel widget's properties.
    /// Programmatically composed to avoid XAML complexity across many widget types.
    /// </summary>
    public partial class TouchPanelWidgetEditor : UserControl
    {
        /// <summary>Convert an ActionSpec back into PressTypeData for the UI.</summary>
        private PressTypeData SpecToPressData(ButtonBindingStore.ActionSpec? spec)
        {
            var d = new PressTypeData();
            if (spec == null) return d;
            // Any kind not listed here, including None, falls through to the "None" tag.
            d.ActionTag = spec.Kind switch
            {
                ButtonBindingStore.ActionKind.SimConnect => "SimConnect",
                ButtonBindingStore.ActionKind.Keyboard => "Keyboard",
                ButtonBindingStore.ActionKind.XPlaneCommand => "XPlaneCommand",
                ButtonBindingStore.ActionKind.XPlaneDataRef => "XPlaneDataRef",
                ButtonBindingStore.ActionKind.DcsCommand => "DcsCommand",
                ButtonBindingStore.ActionKind.SetFlag => "SetFlag",
                ButtonBindingStore.ActionKind.ClearFlag => "ClearFlag",
                ButtonBindingStore.ActionKind.ToggleFlag => "ToggleFlag",
                ButtonBindingStore.ActionKind.SetHcVar => "SetHcVar",
                ButtonBindingStore.ActionKind.IncrementHcVar => "IncrementHcVar",
                ButtonBindingStore.ActionKind.DecrementHcVar => "DecrementHcVar",
                ButtonBindingStore.ActionKind.VJoyButton => "VJoyButton",
                ButtonBindingStore.ActionKind.VJoyAxis => "VJoyAxis",
                ButtonBindingStore.ActionKind.RunExecutable => "RunExecutable",
                ButtonBindingStore.ActionKind.SendNetwork => "SendNetwork",
                ButtonBindingStore.ActionKind.TacPadControls => "TacPadControls",
                _ => "None",
            };
            // SimEvent and SimData are copied whatever the kind. The nullable SimData becomes
            // text, and null becomes "".
            d.SimEvent = spec.SimEvent ?? "";
            d.SimData = spec.SimData?.ToString() ?? "";
            d.KeyboardChord = spec.KeyboardChord ?? "";
            // The X-Plane and DCS kinds store their command or dataref in SimEvent and their value
            // in SimData. These fields are filled only when the kind matches, so one kind's
            // SimEvent never shows up in another kind's box.
            d.XPlaneCmd = spec.Kind == ButtonBindingStore.ActionKind.XPlaneCommand ? (spec.SimEvent ?? "") : "";
            d.XPlaneDataRef = spec.Kind == ButtonBindingStore.ActionKind.XPlaneDataRef ? (spec.SimEvent ?? "") : "";
            d.XPlaneDataRefValue = spec.Kind == ButtonBindingStore.ActionKind.XPlaneDataRef ? (spec.SimData?.ToString() ?? "") : "";
            d.DcsCmd = spec.Kind == ButtonBindingStore.ActionKind.DcsCommand ? (spec.SimEvent ?? "") : "";
            d.DcsValue = spec.Kind == ButtonBindingStore.ActionKind.DcsCommand ? (spec.SimData?.ToString() ?? "") : "";
            // DcsPulse is copied as-is, so a spec with false overrides the PressTypeData default
            // of true.
            d.DcsPulse = spec.DcsPulse;
            d.FlagName = spec.FlagName ?? "";
            d.HcVarName = spec.HcVarName ?? "";
            // The HC variable value, min and max are nullable in the spec. Absent ones show as
            // empty text rather than "0".
            d.HcVarValue = spec.HcVarValue?.ToString() ?? "";
            d.HcVarMin = spec.HcVarMin?.ToString() ?? "";
            d.HcVarMax = spec.HcVarMax?.ToString() ?? "";
            d.VJoyDeviceId = spec.VJoyDeviceId;
            d.VJoyButtonNumber = spec.VJoyButtonNumber;
            d.VJoyAxisId = spec.VJoyAxisId;
            d.VJoyAxisValue = spec.VJoyAxisValue;
            d.ExePath = spec.ExecutablePath ?? "";
            d.ExeArgs = spec.ExecutableArgs ?? "";
            d.ExeWorkingDir = spec.ExecutableWorkingDir ?? "";
            d.ExeWindowStyle = spec.ExecutableWindowStyle;
            d.NetProtocol = spec.NetworkProtocol;
            d.NetHost = spec.NetworkHost ?? "127.0.0.1";
            // A port of zero or less shows as an empty box instead of "0". For example, 0 gives ""
            // and 5000 gives "5000".
            d.NetPort = spec.NetworkPort > 0 ? spec.NetworkPort.ToString() : "";
            d.NetPayload = spec.NetworkPayload ?? "";
            d.NetAppendNewline = spec.NetworkAppendNewline;
            // For TacPad actions the mode is the position of SimEvent in TacPadControlsAction.
            // Every other kind gets 0.
            d.TacPadMode = spec.Kind == ButtonBindingStore.ActionKind.TacPadControls
                ? HangarControl.Services.TacPad.TacPadControlsAction.IndexOf(spec.SimEvent)
                : 0;
            // Conditional guard
            if (spec.ConditionalActions != null && spec.ConditionalActions.Count > 0)
            {
                // Only the first conditional action's condition is read back into the guard
                // fields.
                var cond = spec.ConditionalActions[0].Condition;
                if (cond != null)
                {
                    d.HasGuard = true;
                    // When both a flag and an LVar condition are present, the flag wins. It is
                    // always shown as "==" with "1" for an expected true and "0" for false.
                    if (cond.Flag != null)
                    {
                        d.GuardVarType = "flag";
                        d.GuardVariable = cond.Flag.Name;
                        d.GuardOperator = "==";
                        d.GuardValue = cond.Flag.ExpectedValue ? "1" : "0";
                    }
                    else if (cond.LVar != null)
                    {
                        // The LVar name carries a case-insensitive prefix that picks the guard
                        // type, and the prefix is stripped. For example, "DCS:42" gives dcsarg
                        // with "42", "DCS:abc" gives dcsloget with "abc", "A:X" gives simvar with
                        // "X", "HC:X" gives hcvar with "X", and anything else is lvar with the
                        // full name.
                        var nm = cond.LVar.Name ?? "";
                        if (nm.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Substring(4) removes exactly the four characters of "DCS:". Whether
                            // the rest parses as an integer decides between dcsarg and dcsloget.
                            var rest = nm.Substring(4);
                            d.GuardVarType = int.TryParse(rest, out _) ? "dcsarg" : "dcsloget";
                            d.GuardVariable = rest;
                        }
                        else if (nm.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                        { d.GuardVarType = "simvar"; d.GuardVariable = nm.Substring(2); }
                        else if (nm.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                        { d.GuardVarType = "hcvar"; d.GuardVariable = nm.Substring(3); }
                        else
                        { d.GuardVarType = "lvar"; d.GuardVariable = nm; }
                        // An operator outside the six listed falls back to "!=", which is also the
                        // PressTypeData default.
                        d.GuardOperator = cond.LVar.Op switch
                        {
                            ButtonBindingStore.ConditionSpec.CompareOp.Eq => "==",
                            ButtonBindingStore.ConditionSpec.CompareOp.Ne => "!=",
                            ButtonBindingStore.ConditionSpec.CompareOp.Gt => ">",
                            ButtonBindingStore.ConditionSpec.CompareOp.Lt => "<",
                            ButtonBindingStore.ConditionSpec.CompareOp.Ge => ">=",
                            ButtonBindingStore.ConditionSpec.CompareOp.Le => "<=",
                            _ => "!=",
                        };
                        d.GuardValue = cond.LVar.Value.ToString();
                    }
                }
            }
            return d;
        }
        
        /// <summary>
        /// Returns a stack that already holds the header as its first child. Callers add rows after
        /// it and usually pass it to WrapSection.
        /// </summary>
        private StackPanel MakeSection(string header)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = header,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = FgDim,
                Margin = new Thickness(0, 0, 0, 6)
            });
            return sp;
        }

        /// <summary>
        /// Puts a finished section inside a bordered, padded box. The bottom margin spaces
        /// consecutive sections apart.
        /// </summary>
        private Border WrapSection(StackPanel section)
        {
            return new Border
            {
                Background = BgSection,
                BorderBrush = ThemePalette.Line(192, 64, 0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 10),
                Child = section
            };
        }

        /// <summary>
        /// The label sits above the control. Only a TextBox gets the shared input styling here;
        /// other controls are added as they are.
        /// </summary>
        private StackPanel MakeRow(string label, System.Windows.UIElement control)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            sp.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = FgDim,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 2)
            });
            // Style any text boxes among the row controls
            if (control is TextBox tb) StyleTextBox(tb);
            sp.Children.Add(control);
            return sp;
        }

        // An editable text box + small color swatch preview + click to open color picker.
        // The picker uses the shared ColorPickerDialog.
        private System.Windows.UIElement MakeColorRow(TextBox txt, Border preview, string defaultVal)
        {
            // Overwrites any existing text with the default before the first preview update, so
            // the swatch matches from the start.
            txt.Text = defaultVal;
            StyleTextBox(txt);
            // NaN width lets the box size itself to its layout instead of keeping a fixed width.
            txt.Width = double.NaN; // fill
            UpdateColorPreview(txt, preview);

            preview.Cursor = System.Windows.Input.Cursors.Hand;
            preview.ToolTip = "Click to open color picker";
            preview.MouseLeftButtonDown += (_, __) =>
            {
                // The dialog opens on the current trimmed text and is owned by the window that
                // hosts this editor.
                var dlg = new HangarControl.Views.ColorPickerDialog(txt.Text.Trim(), Window.GetWindow(this));
                // Each interim pick is pushed into the text, the swatch and the live widget while
                // the dialog is still open.
                dlg.ColorChanged = hex =>
                {
                    txt.Text = hex;
                    UpdateColorPreview(txt, preview);
                    ApplyToLiveWidget();
                };
                // On confirm, a non-empty SelectedHex is applied once more as the final value. A
                // cancelled or empty result skips this step.
                if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedHex))
                {
                    txt.Text = dlg.SelectedHex!;
                    UpdateColorPreview(txt, preview);
                    ApplyToLiveWidget();
                }
            };

            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            txt.MinWidth = 100;
            sp.Children.Add(txt);
            sp.Children.Add(preview);
            return sp;
        }

        /// <summary>
        /// The button is docked right and added before the text box. As the DockPanel's last child,
        /// the text box fills the remaining width.
        /// </summary>
        private UIElement MakeTextWithBrowse(TextBox txt, Action browseAction, string buttonText = "Browse")
        {
            StyleTextBox(txt);
            var dp = new DockPanel();
            var browseBtn = MakeButton(buttonText, false);
            browseBtn.Click += (_, __) => browseAction();
            browseBtn.Margin = new Thickness(4, 0, 0, 0);
            DockPanel.SetDock(browseBtn, Dock.Right);
            dp.Children.Add(browseBtn);
            dp.Children.Add(txt);
            return dp;
        }

        /// <summary>
        /// A primary button uses Accent for both its background and its border. Others use a
        /// neutral background with the input border brush.
        /// </summary>
        private Button MakeButton(string text, bool isPrimary = false)
        {
            return new Button
            {
                Content = text,
                MinWidth = 70,
                Height = 28,
                Margin = new Thickness(4, 0, 0, 0),
                Background = isPrimary ? Accent : ThemePalette.Bg(55, 57, 62),
                Foreground = FgNormal,
                BorderBrush = isPrimary ? Accent : BdInput,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(12, 2, 12, 2)
            };
        }

        private void StyleTextBox(TextBox tb)
        {
            tb.Background = BgInput;
            tb.Foreground = FgNormal;
            tb.BorderBrush = BdInput;
            tb.BorderThickness = new Thickness(1);
            tb.Padding = new Thickness(6, 4, 6, 4);
            tb.CaretBrush = FgNormal;
        }

        private void StyleCombo(ComboBox cb)
        {
            cb.Background = BgInput;
            cb.Foreground = FgNormal;
            cb.BorderBrush = BdInput;
            cb.BorderThickness = new Thickness(1);
        }

        /// <summary>True when a widget type matches an entry in the type picker.</summary>
        private bool ComboCanRepresent(WidgetType type)
        {
            // Compares the enum name with each ComboBoxItem tag, ignoring case. Items that are not
            // ComboBoxItem are skipped, so they can never match.
            var name = type.ToString();
            return _cmbWidgetType.Items.OfType<ComboBoxItem>().Any(i =>
                string.Equals(i.Tag?.ToString(), name, StringComparison.OrdinalIgnoreCase));
        }

        // ============================================================
        // Control helpers
        // ============================================================

        private static void SelectComboByTag(ComboBox combo, string tag)
        {
            // The first item whose tag matches, ignoring case, is selected. With no match the
            // current selection stays as it was.
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            // Fallback: leave the combo as it is — no item matched.
        }

        private static void UpdateColorPreview(TextBox txt, Border preview)
        {
            try
            {
                // ColorConverter accepts hex and named colours. Any text it cannot parse,
                // including empty text, throws, and the swatch becomes transparent instead.
                var color = (Color)ColorConverter.ConvertFromString(txt.Text.Trim());
                preview.Background = new SolidColorBrush(color);
            }
            catch
            {
                preview.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Whitespace-only or null input becomes null, and anything else is trimmed. For example, "
        /// #FF0000 " becomes "#FF0000".
        /// </summary>
        private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        // ---- Slider + numeric text combo --------------------------------
        // Wraps a slider control with a hidden backing TextBox that holds the
        // numeric value. Clicking ± or dragging the slider sets the text.
        private UIElement MakeSliderRow(string label, TextBox backingTxt, double min, double max, double step = 1)
        {
            // Builds a label row with "−", value and "+" controls above a slider. The value lives
            // in backingTxt, and the slider and text box keep each other in sync in both
            // directions.
            var outerStack = new StackPanel { Margin = new Thickness(0, 2, 0, 6), ClipToBounds = false };

            // Label + value display + ± buttons row
            var labelRow = new DockPanel();
            labelRow.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = FgDim,
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 2)
            });
            var valLabel = new TextBlock
            {
                Text = backingTxt.Text,
                Foreground = FgNormal,
                FontSize = 11,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 2, 2)
            };

            // ± buttons reference the slider through the outer variable below.
            Slider? sliderRef = null;

            // − button : decrement
            var minusBtn = new Button
            {
                Content = "−",
                Width = 18, Height = 18, FontSize = 10,
                Padding = new Thickness(0),
                Background = ThemePalette.Bg(48, 48, 48),
                Foreground = FgNormal,
                BorderBrush = BdInput,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            minusBtn.Click += (_, __) =>
            {
                // Both buttons step by the step argument and clamp to the range. For example, at
                // 9.5 with step 1 and max 10, "+" gives 10.
                if (sliderRef != null) sliderRef.Value = Math.Clamp(sliderRef.Value - step, min, max);
            };

            // + button : increment
            var plusBtn = new Button
            {
                Content = "+",
                Width = 18, Height = 18, FontSize = 10,
                Padding = new Thickness(0),
                Background = ThemePalette.Bg(48, 48, 48),
                Foreground = FgNormal,
                BorderBrush = BdInput,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0)
            };
            plusBtn.Click += (_, __) =>
            {
                if (sliderRef != null) sliderRef.Value = Math.Clamp(sliderRef.Value + step, min, max);
            };

            // Stack buttons to the right side so the value label is between them
            DockPanel.SetDock(plusBtn, Dock.Right);
            // Right-docked children stack leftward in the order they are added. Adding plus,
            // value, minus therefore lays them out as "− value +" from left to right.
            labelRow.Children.Add(plusBtn);
            DockPanel.SetDock(valLabel, Dock.Right);
            labelRow.Children.Add(valLabel);
            DockPanel.SetDock(minusBtn, Dock.Right);
            labelRow.Children.Add(minusBtn);

            outerStack.Children.Add(labelRow);

            // Text that cannot be parsed starts the slider at 0, and the starting value is then
            // clamped into range.
            double currentVal = ParseDecimal(backingTxt.Text, 0);

            // Set while a text edit moves the slider, so the slider handler does not rewrite the
            // text the user typed.
            bool syncingFromText = false;
            // Snapping to ticks is on only for whole-number steps. Fractional steps let the thumb
            // move freely.
            var slider = new Slider
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Clamp(currentVal, min, max),
                SmallChange = step,
                LargeChange = step * 5,
                IsSnapToTickEnabled = step >= 1,
                TickFrequency = step,
                Margin = new Thickness(8, 4, 8, 4),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            sliderRef = slider;

            slider.ValueChanged += (_, e) =>
            {
                if (!syncingFromText)
                {
                    // Fractional steps round to one decimal and whole steps to an integer. For
                    // example, dragging to 2.37 with step 0.5 writes "2.4", and 7.6 with step 1
                    // writes "8".
                    var rounded = Math.Round(e.NewValue, step < 1 ? 1 : 0);
                    backingTxt.Text = rounded.ToString(step < 1 ? "F1" : "F0");
                }
                // The label and live widget update even when the change came from the text box.
                valLabel.Text = backingTxt.Text;
                ApplyToLiveWidget();
            };
            backingTxt.TextChanged += (_, __) =>
            {
                // NaN marks unparsable text, which leaves the slider and label untouched.
                var v = ParseDecimal(backingTxt.Text, double.NaN);
                if (!double.IsNaN(v))
                {
                    var clamped = Math.Clamp(v, min, max);
                    // The 0.01 tolerance skips reassigning the slider when it already shows the
                    // value. For example, text "5" with the slider at 5.004 does nothing.
                    if (Math.Abs(slider.Value - clamped) > 0.01)
                    {
                        syncingFromText = true;
                        // The finally block clears the flag even if setting Value throws, so later
                        // drags still write text.
                        try { slider.Value = clamped; } finally { syncingFromText = false; }
                    }
                    // The label shows the raw text, not the clamped value. For example, "150" with
                    // max 100 puts the slider at 100 but the label reads "150".
                    valLabel.Text = backingTxt.Text;
                }
            };

            // Hide the backing text box so the user only sees the labeled value
            backingTxt.Visibility = System.Windows.Visibility.Collapsed;

            // The backing TextBox is collapsed and not added to this block, so it only carries the
            // value.
            outerStack.Children.Add(slider);

            // Return the combined slider block
            return outerStack;
        }

        // ============================================================
        // Nested types
        // ============================================================

        private class WatchStateEntry
        {
            /// <summary>
            /// Each entry gets a fresh Guid when created. The remaining properties hold references
            /// to this watch state's own controls.
            /// </summary>
            public System.Guid Id { get; set; } = System.Guid.NewGuid();
            public StackPanel? Panel { get; set; }
            public ComboBox? CmbOperator { get; set; }
            public TextBox? TxtValue { get; set; }
            public TextBox? TxtValue2 { get; set; }
            public StackPanel? RowValue2 { get; set; }
            public TextBox? TxtLabel { get; set; }
            public TextBox? TxtLabelFontSize { get; set; }
            public TextBox? TxtLabelOffsetX { get; set; }
            public TextBox? TxtLabelOffsetY { get; set; }
            public CheckBox? ChkLabelBold { get; set; }
            public TextBox? TxtBg { get; set; }
            public TextBox? TxtText { get; set; }
            public TextBox? TxtBorder { get; set; }
            public TextBox? TxtIconColor { get; set; }
            public TextBox? TxtIconAsset { get; set; }
            public CheckBox? ChkHighlight { get; set; }
            public TextBox? TxtRotation { get; set; }
            public TextBox? TxtOffsetX { get; set; }
            public TextBox? TxtOffsetY { get; set; }
        }

        /// <summary>
        /// Holds references to one display-value entry's controls. It is identified by its own
        /// Guid, created with the instance.
        /// </summary>
        private class DisplayValueEntry
        {
            public System.Guid Id { get; set; } = System.Guid.NewGuid();
            public StackPanel? Panel { get; set; }
            public ComboBox? CmbType { get; set; }
            public TextBox? TxtVariable { get; set; }
            public TextBox? TxtUnits { get; set; }
            public TextBox? TxtFormat { get; set; }
            public TextBox? TxtBlankWhen { get; set; }
            public TextBox? TxtLabel { get; set; }
            public TextBox? TxtLabelFontSize { get; set; }
            public TextBox? TxtLabelColor { get; set; }
            public TextBox? TxtLabelOffsetX { get; set; }
            public TextBox? TxtLabelOffsetY { get; set; }
            public TextBox? TxtFontSize { get; set; }
            public TextBox? TxtColor { get; set; }
            public ComboBox? CmbFontFamily { get; set; }
            public TextBox? TxtOffsetX { get; set; }
            public TextBox? TxtOffsetY { get; set; }
            public ComboBox? CmbAlign { get; set; }
        }

        /// <summary>
        /// These defaults are exactly what SpecToPressData returns for a null spec. That method
        /// never sets LoadedSpec, ActionMode, the step lists or the navigation targets.
        /// </summary>
        private class PressTypeData
        {
            public ButtonBindingStore.ActionSpec? LoadedSpec { get; set; }
            public string ActionTag { get; set; } = "None";
            public int ActionMode { get; set; }
            public List<SeqStepEntry> SequenceSteps { get; set; } = new();
            public List<StepActionEntry> StepActions { get; set; } = new();
            public string SimEvent { get; set; } = "";
            public string SimData { get; set; } = "";
            public string KeyboardChord { get; set; } = "";
            public string XPlaneCmd { get; set; } = "";
            public string XPlaneDataRef { get; set; } = "";
            public string XPlaneDataRefValue { get; set; } = "";
            public string DcsCmd { get; set; } = "";
            public string DcsValue { get; set; } = "";
            public bool DcsPulse { get; set; } = true;
            public string FlagName { get; set; } = "";
            public string HcVarName { get; set; } = "";
            public string HcVarValue { get; set; } = "";
            public string HcVarMin { get; set; } = "";
            public string HcVarMax { get; set; } = "";
            public string PageNavTarget { get; set; } = "0";
            public string PanelNavTargetId { get; set; } = "";
            public uint VJoyDeviceId { get; set; } = 1u;
            public uint VJoyButtonNumber { get; set; } = 1u;
            public ushort VJoyAxisId { get; set; } = 0x30; // X axis
            public int VJoyAxisValue { get; set; } = 16384;
            public string ExePath { get; set; } = "";
            public string ExeArgs { get; set; } = "";
            public string ExeWorkingDir { get; set; } = "";
            public int ExeWindowStyle { get; set; }
            public int NetProtocol { get; set; }
            public string NetHost { get; set; } = "127.0.0.1";
            public string NetPort { get; set; } = "";
            public string NetPayload { get; set; } = "";
            public bool NetAppendNewline { get; set; }
            public int TacPadMode { get; set; }
            public bool HasGuard { get; set; }
            /// <summary>
            /// The guard defaults to an LVar tested with "!=" against "0". HasGuard stays false
            /// until a condition is loaded.
            /// </summary>
            public string GuardVarType { get; set; } = "lvar";
            public string GuardVariable { get; set; } = "";
            public string GuardOperator { get; set; } = "!=";
            public string GuardValue { get; set; } = "0";
        }

        private partial class SeqStepEntry
        {
            public ButtonBindingStore.ActionSpec? LoadedSpec { get; set; }
            public System.Collections.Generic.List<ButtonBindingStore.ActionSpec>? ChainedActions { get; set; }
            public double? Data { get; set; }
            public int HoldMs { get; set; }
            /// <summary>
            /// Shows type, command, chain suffix and timing. For example, with DelayMs 100 and
            /// HoldMs 250 the bracket reads "[100ms delay, 250ms hold]", and with HoldMs 0 it reads
            /// "[100ms delay]".
            /// </summary>
            public override string ToString() => $"{StepTypeDisplay(ActionType, Command)}: {StepCommandDisplay(ActionType, Command)}{ChainSuffix} [{DelayMs}ms delay{(HoldMs > 0 ? $", {HoldMs}ms hold" : "")}]";

            private string ChainSuffix
            {
                get
                {
                    // Counts only chained actions that are non-null and whose kind is not None.
                    // For example, three entries with one None give " (+2 more)", and null or
                    // all-None lists give "".
                    var count = ChainedActions?.Count(a => a != null && a.Kind != ButtonBindingStore.ActionKind.None) ?? 0;
                    return count > 0 ? $" (+{count} more)" : "";
                }
            }
        }

        /// <summary>
        /// A single shared instance writes camelCase property names and enums as their names
        /// instead of numbers.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions _liveJson = new()
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        /// <summary>
        /// True only for a non-null list with at least one item. Null and empty lists both give
        /// false.
        /// </summary>
        internal static bool HasItems<T>(List<T>? list) => list is { Count: > 0 };
    }
}
