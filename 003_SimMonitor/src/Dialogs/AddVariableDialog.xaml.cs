/*
 * Lets the user pick variables to monitor and returns the choice through public properties.
 * Catalog entries chosen by double-click or the Add button go into SelectedSimVars. A qualified
 * name typed in the search box and confirmed with the name button is parsed into TypedVariable
 * instead. Each edit of the search box refilters the catalog list and enables the name button only
 * when the text parses. These properties are filled only on paths that set DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SimMonitor.Models;

namespace SimMonitor.Dialogs
{
    public partial class AddVariableDialog : Window
    {
        public List<SimVarCatalog.SimVarDefinition> SelectedSimVars { get; private set; } = new List<SimVarCatalog.SimVarDefinition>();
        /// <summary>
        /// Null unless the dialog closed through the typed-name path; then it holds the parsed
        /// prefix type and the text after the colon.
        /// </summary>
        public (VariableType Type, string Name)? TypedVariable { get; private set; }

        /// <summary>
        /// The search filter always rebuilds the list from this full array, so emptying the box
        /// shows every entry again.
        /// </summary>
        private SimVarCatalog.SimVarDefinition[] _allSimVars;

        public AddVariableDialog()
        {
            InitializeComponent();
            _allSimVars = SimVarCatalog.SimVars;            
            SimVarList.ItemsSource = _allSimVars;            
            SimVarList.SelectionChanged += SimVarList_SelectionChanged;
        }

        // Accept qualified forms like "L:Var" or "B:Event",
        // optionally wrapped as a command such as "(>L:Var)".
        internal static bool TryParseTypedName(string text, out VariableType type, out string name)
        {
            type = VariableType.LVar;
            name = string.Empty;

            string raw = (text ?? string.Empty).Trim();
            // Strips command wrappers: "(>L:Var)" loses the leading "(>" and the trailing ")" and
            // becomes "L:Var".
            string normalized = raw.TrimStart('(', '>', ' ').TrimEnd(')', ' ');

            // Support trailing descriptions such as:
            // "L:P3D_AC_ENG_FUEL_TANK_SELECTOR_1, enum"
            // by stripping the suffix after the first comma.
            int comma = normalized.IndexOf(',');
            if (comma >= 0)
                normalized = normalized.Substring(0, comma).Trim();

            // Needs a one-letter prefix, a colon and at least one more character; "L:" fails here.
            if (normalized.Length < 3 || normalized[1] != ':')
                return false;

            // The prefix is case-insensitive, so "l:Var" is accepted as an L:Var, while the name
            // keeps its own case.
            char prefix = char.ToUpperInvariant(normalized[0]);
            switch (prefix)
            {
                case 'L': type = VariableType.LVar; break;
                case 'B': type = VariableType.BEvent; break;
                default: return false;
            }

            // Whitespace after the colon is dropped, so "B: X" yields the name "X".
            name = normalized.Substring(2).Trim();
            return name.Length > 0;
        }

        private void AddNameButton_Click(object sender, RoutedEventArgs e)
        {
            // Text that does not parse leaves the dialog open without setting TypedVariable.
            if (!TryParseTypedName(SearchBox.Text, out VariableType parsedType, out string parsedName))
                return;

            TypedVariable = (parsedType, parsedName);
            DialogResult = true;
            Close();
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The button field can still be null if this handler runs while the XAML is loading.
            if (AddNameButton != null)
            {
                AddNameButton.IsEnabled = TryParseTypedName(
                    SearchBox.Text,
                    out _,
                    out _
                );
            }

            // The query and each catalog name are both upper-cased with the invariant culture, so
            // matching ignores case.
            string search = SearchBox.Text.ToUpperInvariant();
            
            if (string.IsNullOrWhiteSpace(search))
            {
                SimVarList.ItemsSource = _allSimVars;
                return;
            }
            
            if (search.Contains('*'))
            {
                // Wildcard search: every part between '*' must appear in the name
                string[] parts = search.Split('*', StringSplitOptions.RemoveEmptyEntries);

                SimVarList.ItemsSource = _allSimVars
                    .Where(v => parts.All(p => v.Name.ToUpperInvariant().Contains(p)))
                    .ToArray();
            }
            else
            {
                // Normal "Contains" search
                SimVarList.ItemsSource = _allSimVars
                    .Where(v => v.Name.ToUpperInvariant().Contains(search))
                    .ToArray();
            }
        }
        
        private void SimVarList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            CountLabel.Text = $"{SimVarList.SelectedItems.Count} selected";
        }
        
        private void SimVarList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // With several entries selected, SelectedItem is the first of them, so a double-click
            // adds just that one.
            if (SimVarList.SelectedItem is SimVarCatalog.SimVarDefinition simVar)
            {
                SelectedSimVars.Add(simVar);
                DialogResult = true;
                Close();
            }
        }
        
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (object item in SimVarList.SelectedItems)
            {
                if (item is SimVarCatalog.SimVarDefinition simVar)
                {
                    SelectedSimVars.Add(simVar);
                }
            }

            // With nothing selected, the dialog stays open instead of returning an empty success.
            if (SelectedSimVars.Count > 0)
            {
                DialogResult = true;
                Close();
            }
        }
        
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
