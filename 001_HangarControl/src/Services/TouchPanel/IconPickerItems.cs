using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using HangarControl.Services.StreamDeck;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// The icon picker's rows: a small drawn thumbnail and the icon's name, tagged with its id.
    /// Thumbnails are drawn once per icon and kept; user icons are dropped when they are reloaded.
    /// </summary>
    internal static class IconPickerItems
    {
        private const int ThumbSize = 28;
        private static readonly Dictionary<string, BitmapImage?> _thumbs = new(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _userIds = new(StringComparer.OrdinalIgnoreCase);

        public static ComboBoxItem Make(IconDefinition icon)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var thumb = Thumbnail(icon);
            if (thumb != null)
                row.Children.Add(new Image { Source = thumb, Width = ThumbSize, Height = ThumbSize, Margin = new Thickness(0, 0, 6, 0) });
            row.Children.Add(new TextBlock { Text = icon.Name, VerticalAlignment = VerticalAlignment.Center });
            return new ComboBoxItem { Content = row, Tag = icon.Id, ToolTip = icon.Id };
        }

        public static void ClearUserThumbnails()
        {
            foreach (var id in _userIds) _thumbs.Remove(id);
            _userIds.Clear();
        }

        private static BitmapImage? Thumbnail(IconDefinition icon)
        {
            if (_thumbs.TryGetValue(icon.Id, out var cached)) return cached;
            BitmapImage? bmp = null;
            try
            {
                byte[] png = IconLibrary.Instance.RenderIcon(icon.Id, new IconRenderOptions { Size = ThumbSize * 2 });
                bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(png);
                bmp.EndInit();
                bmp.Freeze();
            }
            catch { bmp = null; }
            _thumbs[icon.Id] = bmp;
            if (icon.Category == IconCategory.UserIcons) _userIds.Add(icon.Id);
            return bmp;
        }
    }
}
