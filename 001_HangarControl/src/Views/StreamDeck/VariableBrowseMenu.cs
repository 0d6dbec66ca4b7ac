using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.XPlane;
using HangarControl.Views.ControlBindings;
using HangarControl.Views.ControlBindings.DCS;

namespace HangarControl.Views.StreamDeck
{
    /// <summary>
    /// One Browse button that opens a menu listing every kind of variable HangarControl can
    /// read, and sends the picked name with its prefix already on. Same list everywhere, so
    /// nobody has to remember a prefix or write a formula first.
    ///
    /// Use the simpler overload when a field only takes text; the SimVar and PMDG entries
    /// need the overload that also takes a units box to fill in units.
    /// </summary>
    public static class VariableBrowseMenu
    {
        /// <summary>
        /// Passes null for units and format, so a SimVar pick fills only the name and a PMDG pick
        /// leaves units alone.
        /// </summary>
        public static ContextMenu Build(TextBox target, Action onChanged, bool includePmdg = false)
            => Build(target, units: null, format: null, onChanged, includePmdg);

        /// <summary>
        /// A pick writes target.Text and then calls onChanged. Cancelling any picker writes nothing
        /// and skips onChanged.
        /// </summary>
        public static ContextMenu Build(TextBox target, TextBox? units, TextBox? format, Action onChanged, bool includePmdg = false)
        {
            var menu = new ContextMenu();

            Add(menu, "SimVar / LVar (MSFS)…", () => BrowseSimVar(target, units, format, onChanged));

            if (includePmdg)
                menu.Items.Add(BuildPmdgMenu(target, units, onChanged));

            Add(menu, "DCS Export Value…", () => BrowseDcsExport(target, onChanged));
            Add(menu, "DCS Cockpit Indicator…", () => BrowseDcsIndicator(target, onChanged));

            menu.Items.Add(new Separator());

            Add(menu, "HC Variable…", () => BrowseHcVariable(target, onChanged));
            Add(menu, "Flag…", () => BrowseFlag(target, onChanged));

            menu.Items.Add(new Separator());

            // Writable from HangarControl but not readable back, so nothing is offered to
            // pick. Shown disabled rather than left out so the gap isn't invisible.
            menu.Items.Add(new MenuItem
            {
                Header = "X-Plane DataRef — not readable yet",
                IsEnabled = false,
                ToolTip = "HangarControl can write DataRefs but cannot read them back yet.",
            });

            return menu;
        }

        /// <summary>
        /// Pop the menu open under a Browse button and let the user pick. Does not consume the
        /// click, so callers that want more on click should handle <see cref="Button.Click"/>
        /// separately.
        /// </summary>
        public static void OpenUnder(Button b)
        {
            // A button with no ContextMenu does nothing, so assign the result of Build to it
            // before wiring this to a click.
            if (b.ContextMenu is null) return;
            // Bottom placement is measured from PlacementTarget, so the target must be set for the
            // menu to appear under this button.
            b.ContextMenu.PlacementTarget = b;
            b.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            b.ContextMenu.IsOpen = true;
        }

        private static void Add(ContextMenu menu, string header, Action onClick)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, __) => onClick();
            menu.Items.Add(item);
        }

        /// <summary>
        /// Opens the SimVar / LVar picker (its own searchable list — too many to fit in a flat
        /// menu) and fills the variable, units, and format for the chosen value. Shared by this
        /// menu and by button edit windows that put their own Browse button next to the box,
        /// which is where people look for it.
        /// </summary>
        public static void BrowseSimVar(TextBox target, TextBox? units, TextBox? format, Action onChanged)
        {
            // Any exception is logged under VBM-01 and swallowed. Boxes written before the failure
            // keep their new text.
            try
            {
                var dlg = new SimVarPickerDialog(target.Text?.Trim(), null) { Owner = Window.GetWindow(target) };
                // Cancel or a blank selection leaves every box untouched.
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.SelectedVariable)) return;

                target.Text = dlg.SelectedVariable;
                // A blank units result keeps whatever the user had typed.
                if (units is not null && !string.IsNullOrWhiteSpace(dlg.SelectedUnits))
                    units.Text = dlg.SelectedUnits;
                // "{value}" counts as the untouched default, so a picked format replaces it, just
                // as it fills an empty box.
                if (format is not null && !string.IsNullOrWhiteSpace(dlg.SelectedFormat)
                    && ((format.Text?.Trim() ?? "") is "" or "{value}"))
                    format.Text = dlg.SelectedFormat; // don't overwrite a custom format
                // Runs only after all three boxes are written, so the listener sees a consistent
                // set.
                onChanged();
            }
            catch (Exception ex) { App.Logger?.LogWarning(moduleId: "VariableBrowseMenu", eventId: "VBM-01", message: $"SimVar picker: {ex.Message}"); }
        }

        // ---------------------------------------------------------------------
        // Per-sim pickers. Each uses that simulator's own reference window, so you see what
        // each variable does rather than guessing from a name.
        // ---------------------------------------------------------------------

        private static void BrowseDcsExport(TextBox target, Action onChanged)
        {
            try
            {
                // Strip is case-insensitive and the prefix is re-added in upper case, so "dcs:RPM"
                // opens the picker at "RPM" and comes back as "DCS:RPM".
                var dlg = new DcsExportPickerDialog(Strip(target.Text, "DCS:")) { Owner = Window.GetWindow(target) };
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.SelectedKey)) return;
                target.Text = "DCS:" + dlg.SelectedKey;
                onChanged();
            }
            catch (Exception ex) { App.Logger?.LogWarning(moduleId: "VariableBrowseMenu", eventId: "VBM-02", message: $"DCS export picker: {ex.Message}"); }
        }

        private static void BrowseDcsIndicator(TextBox target, Action onChanged)
        {
            try
            {
                // Shares the "DCS:" prefix with export values, so SourceOf reports both as "DCS".
                var dlg = new DcsIndicatorPickerDialog(Strip(target.Text, "DCS:")) { Owner = Window.GetWindow(target) };
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.SelectedKey)) return;
                target.Text = "DCS:" + dlg.SelectedKey;
                onChanged();
            }
            catch (Exception ex) { App.Logger?.LogWarning(moduleId: "VariableBrowseMenu", eventId: "VBM-03", message: $"DCS indicator picker: {ex.Message}"); }
        }

        private static void BrowseHcVariable(TextBox target, Action onChanged)
        {
            try
            {
                // Offers the ones defined already.
                var dlg = new HcVariablePickerDialog(Services.ControlBindings.HcVariableRuntime.Instance.GetAllNames(), Strip(target.Text, "HC:")) { Owner = Window.GetWindow(target) };
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.SelectedName)) return;
                target.Text = "HC:" + dlg.SelectedName;
                onChanged();
            }
            catch (Exception ex) { App.Logger?.LogWarning(moduleId: "VariableBrowseMenu", eventId: "VBM-04", message: $"HC variable picker: {ex.Message}"); }
        }

        private static void BrowseFlag(TextBox target, Action onChanged)
        {
            try
            {
                var dlg = new FlagSelectionDialog(Strip(target.Text, "FLAG:")) { Owner = Window.GetWindow(target) };
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.SelectedFlagName)) return;
                target.Text = "FLAG:" + dlg.SelectedFlagName;
                onChanged();
            }
            catch (Exception ex) { App.Logger?.LogWarning(moduleId: "VariableBrowseMenu", eventId: "VBM-05", message: $"Flag picker: {ex.Message}"); }
        }

        private static MenuItem BuildPmdgMenu(TextBox target, TextBox? units, Action onChanged)
        {
            var pmdg = new MenuItem
            {
                Header = "PMDG 737 Data",
                ToolTip = "Values straight from the PMDG 737 data broadcast. Turn it on in Settings, PMDG SDK Broadcast.",
            };

            // Grouped by the part of the name before the first underscore so the long list
            // stays navigable instead of one long scroll.
            var groups = new System.Collections.Generic.SortedDictionary<string, MenuItem>(StringComparer.OrdinalIgnoreCase);
            // Case-insensitive sorted keys make the submenus alphabetical. Heads that differ only
            // in case share one submenu, headed with the first spelling seen.
            foreach (var f in Integration.PMDG.Pmdg737SdkFields.All)
            {
                int cut = f.Name.IndexOf('_');
                // Only an underscore after the first character splits the name. "MCP_Heading" goes
                // under "MCP", while "_X" or a name with no underscore becomes its own head.
                string head = cut > 0 ? f.Name[..cut] : f.Name;
                if (!groups.TryGetValue(head, out var sub))
                    groups[head] = sub = new MenuItem { Header = head };

                // A blank note becomes null so no empty tooltip appears.
                string? tip = string.IsNullOrWhiteSpace(f.Note) ? null : f.Note;
                var names = new System.Collections.Generic.List<string>(Integration.PMDG.Pmdg737SdkFields.PickNames(f));
                if (names.Count == 1)
                {
                    sub.Items.Add(PmdgItem(names[0], tip, target, units, onChanged));
                }
                else
                {
                    // A field with several names offers each under the field's own name
                    // rather than mixing them into one flat list.
                    var group = new MenuItem { Header = f.Name.Replace("_", "__"), ToolTip = tip };
                    foreach (var n in names)
                        group.Items.Add(PmdgItem(n, tip, target, units, onChanged));
                    sub.Items.Add(group);
                }
            }
            // Submenus are added after the loop so they follow the sorted key order, not field
            // order.
            foreach (var sub in groups.Values)
                pmdg.Items.Add(sub);

            return pmdg;
        }

        private static MenuItem PmdgItem(string name, string? tip, TextBox target, TextBox? units, Action onChanged)
        {
            // WPF reads a single underscore in a header as an access-key marker. Doubling it makes
            // "MCP_Heading" display as written, and the name put in the box keeps single
            // underscores.
            var item = new MenuItem { Header = name.Replace("_", "__"), ToolTip = tip };
            item.Click += (_, __) =>
            {
                target.Text = "PMDG:" + name;
                // Any PMDG pick overwrites the units box with "number" when one is given.
                if (units is not null)
                    units.Text = "number";
                onChanged();
            };
            return item;
        }

        /// <summary>Which source a typed variable name falls into, for labels that want to say so.</summary>
        public static string SourceOf(string? variable)
        {
            // Null or blank input gives "". Prefixes match case-insensitively, and anything
            // without a listed prefix counts as "SimVar".
            string v = variable?.Trim() ?? "";
            if (v.Length == 0) return "";
            if (v.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase)) return "DCS";
            if (v.StartsWith("HC:", StringComparison.OrdinalIgnoreCase)) return "HC Variable";
            if (v.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase)) return "Flag";
            if (v.StartsWith("PMDG:", StringComparison.OrdinalIgnoreCase)) return "PMDG 737";
            if (v.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) return "LVar";
            return "SimVar";
        }

        // The pickers want the name without its prefix.
        private static string? Strip(string? s, string prefix)
            => string.IsNullOrWhiteSpace(s) ? null : s.Trim() switch { var v when v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) => v[prefix.Length..], var v => v };
    }
}
