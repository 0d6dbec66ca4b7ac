using System.Windows;

namespace HangarControl.Helpers
{
    /// <summary>
    /// The hidden window that WebView2 renderers draw in: shown (a WebView2 only draws what is on
    /// screen) but placed left of the whole virtual screen, so no monitor displays it.
    /// </summary>
    internal static class OffscreenHostWindow
    {
        public static Window Show(string title, UIElement content)
        {
            var host = new Window
            {
                Title = title,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                SizeToContent = SizeToContent.WidthAndHeight,
                Left = SystemParameters.VirtualScreenLeft - 30000,
                Top = SystemParameters.VirtualScreenTop - 5000,
                Content = content
            };
            host.Show();
            return host;
        }
    }
}
