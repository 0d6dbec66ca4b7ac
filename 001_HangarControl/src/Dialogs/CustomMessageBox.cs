using System.Windows;

namespace HangarControl.Views
{
    /// <summary>
    /// HangarControl's name for the suite's message box, SimMonitor.Dialogs.CustomMessageBox
    /// (linked from 003), with HangarControl as the default title.
    /// </summary>
    public static class CustomMessageBox
    {
        public static MessageBoxResult Show(Window? owner, string message, string title = "HangarControl",
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
            => SimMonitor.Dialogs.CustomMessageBox.Show(owner, message, title, buttons, icon);
    }
}
