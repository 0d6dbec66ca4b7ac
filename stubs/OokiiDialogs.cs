// Stand-in for Ookii.Dialogs.Wpf (Vista-style folder browser for WPF), which no package registry here
// serves. The folder dialog hands on to WPF's own Microsoft.Win32.OpenFolderDialog. Only the members
// the suite calls are here.
using System.Windows;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = "";
        public bool UseDescriptionForTitle { get; set; }
        public string SelectedPath { get; set; } = "";
        public string[] SelectedPaths { get; private set; } = Array.Empty<string>();
        public bool Multiselect { get; set; }

        public bool? ShowDialog() => ShowDialog(null);

        public bool? ShowDialog(Window? owner)
        {
            var dialog = new OpenFolderDialog { Multiselect = Multiselect };
            if (UseDescriptionForTitle && !string.IsNullOrEmpty(Description)) dialog.Title = Description;
            if (!string.IsNullOrEmpty(SelectedPath))
            {
                if (System.IO.Directory.Exists(SelectedPath)) dialog.InitialDirectory = SelectedPath;
                else dialog.FolderName = SelectedPath;
            }
            var result = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            if (result == true)
            {
                SelectedPath = dialog.FolderName;
                SelectedPaths = dialog.FolderNames;
            }
            return result;
        }
    }
}
