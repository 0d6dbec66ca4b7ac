using System.Windows;

namespace HangarControl.Views.Tools
{
    /// <summary>
    /// Modeless progress window for creating or restoring a snapshot.
    /// </summary>
    public partial class SnapshotProgressDialog : Window
    {
        public SnapshotProgressDialog(string title, string name)
        {
            InitializeComponent();
            Title = title;
            TxtName.Text = name;
        }

        public void UpdateProgress(int processed, int total, string status)
        {
            ProgressBar.IsIndeterminate = total <= 0;
            ProgressBar.Maximum = total > 0 ? total : 1;
            ProgressBar.Value = processed;
            TxtStatus.Text = total > 0 ? $"{processed:N0} / {total:N0}  {status}" : status;
        }
    }
}
