/*
 * Shows ScanCandidate rows in a grid with a checkbox each, and a profile column only when asked
 * for. The candidates list is edited in place by the checkboxes and the select buttons, and OK
 * hands back the ticked ones in SelectedCandidates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Views.ModsHangar
{
    /// <summary>
    /// An addon folder found by a repository scan (a folder holding a manifest.json).
    /// </summary>
    public class ScanCandidate
    {
        /// <summary>
        /// Starts ticked, so every found folder is taken unless it is unticked.
        /// </summary>
        public bool IsSelected { get; set; } = true;
        public string Name { get; set; } = "";
        public string PathDisplay { get; set; } = "";
        public string Detail { get; set; } = "";
        /// <summary>
        /// The profile name, shown when a scan covers several profiles.
        /// </summary>
        public string Group { get; set; } = "";
        public Profile? TargetProfile { get; set; }
        public string SubDir { get; set; } = "";
        public string? RelativePath { get; set; }
        public bool IsRelative { get; set; }
        public string? Title { get; set; }
        public string? Creator { get; set; }
        public string? Version { get; set; }
    }

    public partial class ScanPreviewDialog : Window
    {
        private readonly List<ScanCandidate> _candidates;

        /// <summary>
        /// The ticked candidates; filled when OK is pressed.
        /// </summary>
        public List<ScanCandidate> SelectedCandidates { get; private set; } = new();

        public ScanPreviewDialog(List<ScanCandidate> candidates, string message, bool showProfile = false)
        {
            InitializeComponent();
            _candidates = candidates;
            TxtMessage.Text = message;
            // The profile column is hidden unless the caller asks for it.
            ColProfile.Visibility = showProfile ? Visibility.Visible : Visibility.Collapsed;
            CandidatesGrid.ItemsSource = _candidates;
        }

        private void SetAll(bool selected)
        {
            // A checkbox still being edited is committed before all values are set, so it doesn't
            // apply its own value afterwards.
            CandidatesGrid.CommitEdit();
            foreach (var c in _candidates) c.IsSelected = selected;
            // ScanCandidate raises no change notifications, so the grid is refreshed to show the
            // new values.
            CandidatesGrid.Items.Refresh();
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e) => SetAll(true);

        private void BtnSelectNone_Click(object sender, RoutedEventArgs e) => SetAll(false);

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Commits the last checkbox edit so it counts in the selection.
            CandidatesGrid.CommitEdit();
            SelectedCandidates = _candidates.Where(c => c.IsSelected).ToList();
            DialogResult = true;
        }
    }
}
