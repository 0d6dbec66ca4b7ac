/*
 * Shows a deploy's progress as a bar, a count and the current item's name.
 */
using System.Windows;

namespace HangarControl.Views.ModsHangar
{
    public partial class DeployProgressDialog : Window
    {
        public DeployProgressDialog()
        {
            InitializeComponent();
        }

        public void UpdateProgress(int current, int total, string currentItem, string status)
        {
            // A call from a background thread re-runs this method on the UI thread and waits until
            // the controls are updated.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateProgress(current, total, currentItem, status));
                return;
            }

            TxtStatus.Text = status;
            // A total of zero keeps the maximum at 100, so 0 of 0 shows an empty bar.
            ProgressBar.Maximum = total > 0 ? total : 100;
            ProgressBar.Value = current;
            TxtProgress.Text = $"{current} / {total}";
            TxtCurrentItem.Text = currentItem;
        }
    }
}
