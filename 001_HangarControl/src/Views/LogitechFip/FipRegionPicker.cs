using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HangarControl.Views.LogitechFip
{
    /// <summary>
    /// Covers every screen with a dim layer; the rectangle dragged on it becomes Result, in screen
    /// pixels (what the FIP screen-region page copies). Esc cancels.
    /// </summary>
    public class FipRegionPicker : Window
    {
        private readonly Canvas _canvas = new() { Background = new SolidColorBrush(Color.FromArgb(0x60, 0, 0, 0)) };
        private readonly Rectangle _box = new() { Stroke = Brushes.OrangeRed, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0x45, 0)) };
        private Point _start;
        private bool _dragging;

        public Int32Rect Result { get; private set; }

        public FipRegionPicker()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Cross;
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            _canvas.Children.Add(_box);
            _canvas.Children.Add(new TextBlock { Text = "Drag over the area to show on the FIP — Esc cancels", Foreground = Brushes.White, FontSize = 16, Margin = new Thickness(20) });
            Content = _canvas;
            MouseLeftButtonDown += (_, e) => { _start = e.GetPosition(_canvas); _dragging = true; CaptureMouse(); Update(_start); };
            MouseMove += (_, e) => { if (_dragging) Update(e.GetPosition(_canvas)); };
            MouseLeftButtonUp += (_, e) => Finish(e.GetPosition(_canvas));
            KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
        }

        private void Update(Point p)
        {
            Canvas.SetLeft(_box, Math.Min(p.X, _start.X));
            Canvas.SetTop(_box, Math.Min(p.Y, _start.Y));
            _box.Width = Math.Abs(p.X - _start.X);
            _box.Height = Math.Abs(p.Y - _start.Y);
        }

        private void Finish(Point end)
        {
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();
            var a = _canvas.PointToScreen(_start);
            var b = _canvas.PointToScreen(end);
            int x = (int)Math.Round(Math.Min(a.X, b.X)), y = (int)Math.Round(Math.Min(a.Y, b.Y));
            int w = (int)Math.Round(Math.Abs(b.X - a.X)), h = (int)Math.Round(Math.Abs(b.Y - a.Y));
            if (w < 4 || h < 4) return;
            Result = new Int32Rect(x, y, w, h);
            DialogResult = true;
        }
    }
}
