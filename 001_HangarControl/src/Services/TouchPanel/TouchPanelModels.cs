/*
 * Holds the settings for each value a display widget shows, and a static test that decides from a
 * comma-separated rule string whether a numeric value should be blanked. DisplayValueState carries
 * the resolved text and styling of one value, and TouchPanelGroup keeps an ordered list of panel
 * ids under one name. The defaults on VarType, Units and Format match those
 * GetEffectiveDisplayValues uses when it builds a binding from a widget's single-variable fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// One value shown by a display widget.
    /// </summary>
    public class DisplayValueBinding
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string VarType { get; set; } = "simvar";
        public string Variable { get; set; } = "";
        public string Units { get; set; } = "number";
        public string Format { get; set; } = "F1";
        public string Align { get; set; } = "center";
        public string? Label { get; set; }
        public double LabelFontSize { get; set; }
        public string? LabelColor { get; set; }
        public double LabelOffsetX { get; set; }
        public double LabelOffsetY { get; set; }
        /// <summary>Comma-separated rules; see <see cref="MatchesBlankRule"/>.</summary>
        public string? BlankWhen { get; set; }
        public double FontSize { get; set; }
        public string? Color { get; set; }
        public string? FontFamily { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }

        /// <summary>
        /// Returns true when <paramref name="value"/> satisfies any of the
        /// comma-separated rules in <paramref name="rules"/> (e.g. "0", "&lt;=0", "!=1").
        /// A rule without an operator compares for equality.
        /// </summary>
        public static bool MatchesBlankRule(string? rules, double value)
        {
            // Null, empty or whitespace-only rules never blank a value.
            if (string.IsNullOrWhiteSpace(rules)) return false;
            const double Epsilon = 1e-6;
            // Two-character operators come first so that "<=5" is read as "<=" with 5; trying "<"
            // first would leave "=5", which fails to parse and drops the rule.
            string[] operators = { "<=", ">=", "!=", "==", "<", ">", "=" };
            foreach (string part in rules.Split(',', StringSplitOptions.None))
            {
                // All spaces are removed, so "<= 0" is read the same as "<=0".
                string rule = part.Trim().Replace(" ", "");
                // Empty pieces, such as the one between the commas of "0,,1", are skipped.
                if (rule.Length == 0) continue;
                string op = "==";
                foreach (string candidate in operators)
                {
                    if (rule.StartsWith(candidate, StringComparison.Ordinal))
                    {
                        // A single "=" is treated as "==".
                        op = candidate == "=" ? "==" : candidate;
                        rule = rule.Substring(candidate.Length);
                        break;
                    }
                }
                // A rule whose remainder is not a number is skipped without failing the rest, so
                // "abc,0" still matches 0.
                if (!double.TryParse(rule, NumberStyles.Float, CultureInfo.InvariantCulture, out double threshold))
                    continue;
                // The tolerance widens "<=" and ">=" but narrows "<" and ">": with "<0", a value
                // of -0.0000005 is not below -0.000001 and does not match, while "<=0" matches it.
                bool hit = op switch
                {
                    "<=" => value <= threshold + Epsilon,
                    ">=" => value >= threshold - Epsilon,
                    "<" => value < threshold - Epsilon,
                    ">" => value > threshold + Epsilon,
                    "!=" => Math.Abs(value - threshold) > Epsilon,
                    _ => Math.Abs(value - threshold) <= Epsilon
                };
                // Rules are combined with OR, so the first rule that matches returns true.
                if (hit) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Per-value payload pushed to the front-end for a display widget's
    /// <see cref="TouchPanelWidget.DisplayValues"/>.
    /// </summary>
    public class DisplayValueState
    {
        public string Id { get; set; } = "";
        public string? Label { get; set; }
        public string Value { get; set; } = "";
        public string Align { get; set; } = "center";
        public double FontSize { get; set; }
        public string? Color { get; set; }
        public string? FontFamily { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double LabelFontSize { get; set; }
        public string? LabelColor { get; set; }
        public double LabelOffsetX { get; set; }
        public double LabelOffsetY { get; set; }
    }

    public class TouchPanelGroup
    {
        /// <summary>Unique identifier for this group.</summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>Display name of the group.</summary>
        public string Name { get; set; } = "Panel Group";
        /// <summary>Panel IDs that belong to this group, in order.</summary>
        public List<Guid> PanelIds { get; set; } = new();
        /// <summary>Whether the group is collapsed.</summary>
        public bool Collapsed { get; set; } = false;
    }
}
