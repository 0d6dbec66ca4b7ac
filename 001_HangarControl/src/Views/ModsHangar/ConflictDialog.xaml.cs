/*
 * Shows the conflicts a ConflictAnalysis found for a container about to be enabled, one grid row
 * per conflicting file together with the container that already deployed it, and returns the
 * chosen handling in SelectedResolution.
 */
using System.Linq;
using System.Windows;
using HangarControl.Services.ModsHangar;

namespace HangarControl.Views.ModsHangar
{
    /// <summary>
    /// Lists the files an enable would take over from other enabled containers and lets the user
    /// skip them or overwrite them.
    /// </summary>
    public partial class ConflictDialog : Window
    {
        /// <summary>
        /// Stays SkipConflicts unless Overwrite is pressed.
        /// </summary>
        public ConflictResolution SelectedResolution { get; private set; } = ConflictResolution.SkipConflicts;

        public ConflictDialog(ConflictAnalysis analysis)
        {
            InitializeComponent();
            TxtSummary.Text = $"{analysis.TotalConflicts} file(s) of this container are already deployed by " +
                              $"{analysis.ConflictingContainerCount} other container(s). Skip them, or overwrite them " +
                              "(the other container gets them back when this one is disabled).";
            // Flattens the per-container conflicts into one row per file.
            ConflictsGrid.ItemsSource = analysis.Conflicts
                .SelectMany(c => c.FileConflicts.Select(f => new { Container = c.ContainerName, f.FilePath, f.ExistingOperation }))
                .ToList();
        }

        private void BtnSkip_Click(object sender, RoutedEventArgs e)
        {
            SelectedResolution = ConflictResolution.SkipConflicts;
            // Setting DialogResult closes the dialog with a true result; both buttons do this and
            // differ only in the resolution they set.
            DialogResult = true;
        }

        private void BtnOverwrite_Click(object sender, RoutedEventArgs e)
        {
            SelectedResolution = ConflictResolution.Overwrite;
            DialogResult = true;
        }
    }
}
