/*
 * Lets the user edit process priority rules in a grid bound to an observable copy of what
 * ProcessPriorityStore loads. Added and removed rows change only that copy. Save persists the
 * rules that still have a name, tells the ProcessPriorityService singleton to reload, and closes
 * the dialog with a true result. The pin column is hidden when CpuCacheTopology reports that it
 * does not apply.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using HangarControl.Models;
using HangarControl.Services;

namespace HangarControl.Views.Tools
{
    /// <summary>
    /// Edits the rules ProcessPriorityService applies and hands them to it on Save.
    /// </summary>
    public partial class ProcessPriorityManager : Window
    {
        private readonly ProcessPriorityStore _store = new();
        private readonly ObservableCollection<ProcessPriorityRule> _rules;

        public ProcessPriorityManager()
        {
            InitializeComponent();
            _rules = new ObservableCollection<ProcessPriorityRule>(_store.LoadAll());
            RulesGrid.ItemsSource = _rules;
            ColPriority.ItemsSource = Enum.GetValues(typeof(ProcessPriorityClass));
            if (!CpuCacheTopology.Current.Applies)
                ColPin.Visibility = Visibility.Collapsed;
            // Reading ProcessName can throw for a process that has exited. Such entries become ""
            // and are filtered out. Each Process is disposed, and names are deduplicated ignoring
            // case.
            CmbProcess.ItemsSource = Process.GetProcesses()
                .Select(p => { try { return p.ProcessName; } catch { return ""; } finally { p.Dispose(); } })
                .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            var name = CmbProcess.Text.Trim();
            // Blank names and names that an existing rule already Matches are ignored, and the
            // text is cleared only when a rule is added.
            if (name.Length == 0 || _rules.Any(r => r.Matches(name))) return;
            _rules.Add(new ProcessPriorityRule { ProcessName = name });
            CmbProcess.Text = "";
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (RulesGrid.SelectedItem is ProcessPriorityRule rule)
                _rules.Remove(rule);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Pushes any cell edit still in progress into its rule, so the save includes it.
            RulesGrid.CommitEdit();
            try
            {
                // Rows whose name was blanked in the grid are dropped. DialogResult is set only if
                // both saving and reloading succeed; otherwise the window stays open.
                _store.SaveAll(_rules.Where(r => !string.IsNullOrWhiteSpace(r.ProcessName)).ToList());
                ProcessPriorityService.Instance.Reload();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this, $"Could not save the rules:\n\n{ex.Message}", "Process Priority Manager",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
