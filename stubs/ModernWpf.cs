// Stand-in for ModernWpfUI (namespace ModernWpf, Fluent-style theming for WPF),
// which no package registry here serves. Holds the application and element theme values and stores an
// element's requested theme; it does not restyle anything. Only the members the suite calls are here.
using System.Windows;

namespace ModernWpf
{
    public enum ApplicationTheme { Light = 0, Dark = 1 }

    public enum ElementTheme { Default = 0, Light = 1, Dark = 2 }

    public class ThemeManager
    {
        public static readonly DependencyProperty RequestedThemeProperty = DependencyProperty.RegisterAttached(
            "RequestedTheme", typeof(ElementTheme), typeof(ThemeManager), new PropertyMetadata(ElementTheme.Default));

        public static ElementTheme GetRequestedTheme(FrameworkElement element) => (ElementTheme)element.GetValue(RequestedThemeProperty);

        public static void SetRequestedTheme(FrameworkElement element, ElementTheme value) => element.SetValue(RequestedThemeProperty, value);
    }
}
