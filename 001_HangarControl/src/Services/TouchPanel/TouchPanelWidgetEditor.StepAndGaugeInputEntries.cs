/*
 * Holds the editor's private row models for sequence steps, step actions and gauge inputs.
 * StepActionEntry builds its list text from the editor's step display helpers and counts its
 * chained actions. GaugeInputRow keeps the live input controls for one gauge setter. ToBinding
 * reads those controls into a GaugeInputBinding and checks it against the gauge manifest's default
 * input for the same setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.TouchPanel;

public partial class TouchPanelWidgetEditor : UserControl
{

    private partial class SeqStepEntry
    {
        /// <summary>
        /// New steps start as SimConnect actions with an empty command, a 100 ms delay and DcsPulse
        /// on, until the editor fills them in.
        /// </summary>
        public string ActionType { get; set; } = "SimConnect";
        public string Command { get; set; } = "";
        public int DelayMs { get; set; } = 100;
        public bool DcsPulse { get; set; } = true;
    }

    private class StepActionEntry
    {
        public string ActionType { get; set; } = "SimConnect";
        public string Command { get; set; } = "";
        public double? Data { get; set; }
        public bool DcsPulse { get; set; } = true;

        /// <summary>Chained actions that fire after this step's primary action.</summary>
        public List<ButtonBindingStore.ActionSpec>? ChainedActions { get; set; }

        /// <summary>The loaded spec for this step, carrying its original chain.</summary>
        public ButtonBindingStore.ActionSpec? LoadedSpec { get; set; }

        private string ChainSuffix
        {
            get
            {
                // Counts only chained actions that are non-null and whose Kind is not None, so
                // three chained specs with one set to None show " (+2 more)". A null or empty list
                // gives an empty suffix.
                var count = ChainedActions?.Count(a => a != null && a.Kind != ButtonBindingStore.ActionKind.None) ?? 0;
                return count > 0 ? $" (+{count} more)" : "";
            }
        }

        /// <summary>
        /// The list text is the display form of the type, a colon, then the display form of the
        /// command, with the chain suffix added at the end.
        /// </summary>
        public override string ToString() =>
            TouchPanelWidgetEditor.StepTypeDisplay(ActionType, Command) + ": " +
            TouchPanelWidgetEditor.StepCommandDisplay(ActionType, Command) + ChainSuffix;
    }

    /// <summary>One gauge-input row: an editable display that maps onto a GaugeInputBinding.</summary>
    private class GaugeInputRow
    {
        public string Setter { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// ToBinding reads the var type from the Tag of the selected ComboBoxItem, not from the
        /// item's visible text.
        /// </summary>
        public System.Windows.Controls.ComboBox VarType { get; set; } = new();
        public System.Windows.Controls.TextBox Variable { get; set; } = new();
        public System.Windows.Controls.TextBox Units { get; set; } = new();
        public System.Windows.UIElement? UnitsRow { get; set; }
        public System.Windows.Controls.StackPanel? VariableRow { get; set; }
        public System.Windows.Controls.TextBox WriteEvent { get; set; } = new();
        public System.Windows.UIElement? WriteEventRow { get; set; }
        public bool LVarFiresEvent { get; set; }
        public bool HcVarFiresEvent { get; set; }
        /// <summary>Value sent on press for write-mode inputs.</summary>
        public System.Windows.Controls.TextBox WriteValue { get; set; } = new();
        public System.Windows.UIElement? WriteValueRow { get; set; }
        /// <summary>Optional value sent on release (momentary controls).</summary>
        public System.Windows.Controls.TextBox WriteValueRelease { get; set; } = new();
        public System.Windows.UIElement? WriteValueReleaseRow { get; set; }

        /// <summary>
        /// The row as the widget saves it. IsCustom tells whether it differs from the gauge's own
        /// input for this setter (null when the gauge has none).
        /// </summary>
        public GaugeInputBinding ToBinding(GaugeManifest? manifest)
        {
            // With no item selected or no Tag, the var type falls back to "simvar". Text fields
            // are trimmed, and a blank write event is stored as null, not as an empty string.
            var b = new GaugeInputBinding
            {
                Setter = Setter,
                VarType = (VarType.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "simvar",
                Variable = Variable.Text.Trim(),
                Units = Units.Text.Trim(),
                WriteEvent = string.IsNullOrWhiteSpace(WriteEvent.Text) ? null : WriteEvent.Text.Trim(),
                WriteValue = ParseGaugeWriteValue(WriteValue.Text),
                WriteValueRelease = ParseGaugeWriteValue(WriteValueRelease.Text),
            };
            // Looks up the gauge's own input by setter, ignoring case, and takes the first match.
            // With no manifest or no match, IsCustom is left unset.
            var def = manifest?.Inputs.FirstOrDefault(i => string.Equals(i.Setter, Setter, System.StringComparison.OrdinalIgnoreCase));
            // IsCustom is true when any field differs. Strings are compared ignoring case, with
            // nulls read as "simvar" or empty, so "A:X" matches "a:x". Write values must match
            // exactly.
            if (def != null)
                b.IsCustom = !(string.Equals(def.VarType ?? "simvar", b.VarType, System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(def.Variable ?? "", b.Variable, System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(def.Units ?? "", b.Units, System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(def.WriteEvent ?? "", b.WriteEvent ?? "", System.StringComparison.OrdinalIgnoreCase)
                    && def.WriteValue == b.WriteValue && def.WriteValueRelease == b.WriteValueRelease);
            return b;
        }
    }
}
