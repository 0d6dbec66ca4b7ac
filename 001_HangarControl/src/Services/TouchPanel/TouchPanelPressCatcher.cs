using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using HangarControl.Services.Remote;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// Gives touch-panel interactive widgets an input bridge: each interactive spot
/// gets its own small, nearly transparent, always-on-top, non-activating WPF
/// window positioned over the spot's rect inside the owner window. That window's
/// TouchDown/Move/Up and mouse press/move/release events are forwarded as
/// (kind, widgetId, relativeX, relativeY), with the position relative to the
/// catcher window's own size.
/// </summary>
internal sealed class TouchPanelPressCatcher
{
    private readonly Window _owner;
    // Per-gesture forwarder (kind, widgetId, relativeX, relativeY).
    private readonly Action<string, string, double, double> _forward;
    // Backend panel logical size (from the last Update) — used in Reposition
    // to map logical spot rects onto the (possibly scaled) owner window.
    private int _refW;
    private int _refH;

    /// <summary>
    /// Moves and resizes without activating the window, so the owner keeps focus.
    /// </summary>
    private const uint SWP_NOACTIVATE = 0x0010;
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_NOACTIVATE = 0x08000000L; // a click/touch on it never takes focus
    private const long WS_EX_TOOLWINDOW = 0x00000080L; // no taskbar presence

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    private struct RECT { public int Left, Top, Right, Bottom; }

    // One catcher per spot (keyed by widget id).
    private readonly Dictionary<string, CatcherWindow> _windows = new(StringComparer.Ordinal);
    // Current spots from the last Update(): the logical rect per interactive
    // widget, used to (re)position its catcher.
    private List<Spot> _spots = new();

    /// <summary>
    /// The rect is in backend logical units; Reposition scales it by the owner size over refW/refH.
    /// </summary>
    public struct Spot
    {
        public string Id; // widget id
        public int X, Y, W, H; // backend panel logical rect
    }

    public TouchPanelPressCatcher(
        Window owner, Action<string, string, double, double> forward)
    {
        _owner = owner;
        _forward = forward;
    }

    /// <summary>Create/position one catcher per interactive spot.</summary>
    public void Update(List<Spot> spots, int refW, int refH)
    {
        // Null counts as no spots, so the following Reposition closes every catcher.
        _spots = spots ?? new List<Spot>();
        _refW = refW;
        _refH = refH;
        Reposition();
    }

    /// <summary>Remove all catchers.</summary>
    public void Clear()
    {
        _spots = new List<Spot>();
        foreach (var w in _windows.Values)
        {
            try { w.Close(); } catch { }
        }
        _windows.Clear();
    }

    /// <summary>
    /// Re-position every catcher over its scaled rect within the owner window,
    /// showing or hiding it with the owner. Catchers whose spot is no longer
    /// present are closed.
    /// </summary>
    public void Reposition()
    {
        try
        {
            var handle = new WindowInteropHelper(_owner).Handle;
            // Without a native handle or a rect, nothing changes and the catchers keep their last
            // placement.
            if (handle == IntPtr.Zero || !GetWindowRect(handle, out var o)) return;

            // This is the outer rect, frame included, so spots map onto the whole window, not just
            // its client area.
            int ow = o.Right - o.Left, oh = o.Bottom - o.Top;
            bool ownerVisible = _owner.IsVisible
                && _owner.WindowState != WindowState.Minimized
                && ow > 0 && oh > 0;

            // Logical panel px → owner window pixels. Falls back to 1:1 without
            // a reference size.
            double scaleX = _refW > 0 ? (double)ow / _refW : 1.0;
            double scaleY = _refH > 0 ? (double)oh / _refH : 1.0;

            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var spot in _spots)
            {
                // Spots with no id or no area get no catcher, and because they aren't in wanted,
                // an existing one is closed below.
                if (string.IsNullOrEmpty(spot.Id) || spot.W <= 0 || spot.H <= 0) continue;
                wanted.Add(spot.Id);

                if (!_windows.TryGetValue(spot.Id, out var w))
                {
                    // Owned by the panel window, so it closes together with it; existing catchers
                    // are reused across updates.
                    w = new CatcherWindow(spot.Id, _forward) { Owner = _owner };
                    _windows[spot.Id] = w;
                }
                // Example: ref 800x480 and owner 1600x960 give scale 2, so spot (100,50,40,20)
                // lands at o.Left+200, o.Top+100, sized 80x40.
                int x = o.Left + (int)Math.Round(spot.X * scaleX);
                int y = o.Top + (int)Math.Round(spot.Y * scaleY);
                int cw = Math.Max(1, (int)Math.Round(spot.W * scaleX));
                int ch = Math.Max(1, (int)Math.Round(spot.H * scaleY));
                // Hide rather than Close when the owner's hidden, so re-showing the
                // owner restores the catchers.
                w.Place(x, y, cw, ch, ownerVisible);
            }

            // Drop catchers for widgets no longer present.
            var drop = new List<string>();
            foreach (var kv in _windows)
                if (!wanted.Contains(kv.Key)) drop.Add(kv.Key);
            foreach (var id in drop)
            {
                try { _windows[id].Close(); } catch { }
                _windows.Remove(id);
            }
        }
        catch { }
    }

    /// <summary>
    /// One nearly transparent, topmost, non-activating window sitting over one
    /// widget. Touch and mouse gestures are captured and forwarded to the bridge
    /// as (kind, id, relativeX, relativeY).
    /// </summary>
    private sealed class CatcherWindow : Window
    {
        private readonly string _id;
        private readonly Action<string, string, double, double> _forward;
        // One gesture at a time: set on the forwarded "down", cleared on
        // "up"/"cancel".
        private bool _down;
        // Set once touch input has arrived: mouse events promoted from a stylus
        // device are then ignored, so a touch isn't forwarded twice.
        private bool _sawTouch;

        public CatcherWindow(string id, Action<string, string, double, double> forward)
        {
            _id = id;
            _forward = forward;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Nearly invisible fill (alpha 1) so the window still receives input.
            AllowsTransparency = true;
            Background = new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0));
            ShowInTaskbar = false;
            ShowActivated = false; // no focus steal
            Topmost = true;
            Focusable = false; // never take keyboard focus either
            Width = 1.0;
            Height = 1.0;
            // Turned off so touches arrive as plain TouchDown/Move/Up, without system gestures or
            // drawn feedback.
            System.Windows.Input.Stylus.SetIsPressAndHoldEnabled(this, false);
            System.Windows.Input.Stylus.SetIsFlicksEnabled(this, false);
            System.Windows.Input.Stylus.SetIsTapFeedbackEnabled(this, false);
            System.Windows.Input.Stylus.SetIsTouchFeedbackEnabled(this, false);

            SourceInitialized += (_, _) =>
            {
                var h = new WindowInteropHelper(this).Handle;
                if (h == IntPtr.Zero) return;
                long ex = GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64();
                SetWindowLongPtr(h, GWL_EXSTYLE,
                    new IntPtr(ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
            };

            this.TouchDown += (_, e) =>
            {
                _sawTouch = true;
                e.Handled = true;
                // Capture keeps moves and the release coming here after the finger leaves the
                // window.
                CaptureTouch(e.TouchDevice);
                Send("down", e.GetTouchPoint(this).Position);
            };
            this.TouchMove += (_, e) =>
            {
                e.Handled = true;
                if (_down) Send("move", e.GetTouchPoint(this).Position);
            };
            this.TouchUp += (_, e) =>
            {
                e.Handled = true;
                if (_down) Send("up", e.GetTouchPoint(this).Position);
                // Up is sent before releasing capture, so the LostTouchCapture that follows finds
                // _down false and sends no cancel.
                ReleaseTouchCapture(e.TouchDevice);
            };
            this.LostTouchCapture += (_, e) =>
            {
                // A cancel has no real position, so it reports the window centre.
                if (_down) Send("cancel", new Point(0.5 * ActualWidth, 0.5 * ActualHeight));
            };

            // Mouse path (mice and pens); stylus-promoted mouse events are skipped
            // once touch has been seen.
            this.MouseLeftButtonDown += (_, e) =>
            {
                if (e.StylusDevice != null && _sawTouch) return;
                e.Handled = true;
                CaptureMouse();
                Send("down", RemotePointer.GetPosition(e, this));
            };
            this.MouseMove += (_, e) =>
            {
                if (e.StylusDevice != null && _sawTouch) return;
                if (_down) Send("move", RemotePointer.GetPosition(e, this));
            };
            this.MouseLeftButtonUp += (_, e) =>
            {
                if (e.StylusDevice != null && _sawTouch) return;
                e.Handled = true;
                if (_down) Send("up", RemotePointer.GetPosition(e, this));
                // As with touch, "up" goes out before the capture is released, so LostMouseCapture
                // sends no cancel.
                if (IsMouseCaptured) ReleaseMouseCapture();
            };
            this.LostMouseCapture += (_, _) =>
            {
                // Once touch has been seen, a lost mouse capture never cancels; the touch path
                // owns the gesture.
                if (_down && !_sawTouch) Send("cancel",
                    new Point(0.5 * ActualWidth, 0.5 * ActualHeight));
            };
        }

        private void Send(string kind, Point p)
        {
            // State-edge kinds only fire on the edge — extra downs/ups are dropped.
            if (kind == "down") { if (_down) return; _down = true; }
            else if (kind == "up" || kind == "cancel") { if (!_down) return; _down = false; }
            // Relative position against this window's own size.
            double rx = ActualWidth > 0.0 ? p.X / ActualWidth : 0.5;
            double ry = ActualHeight > 0.0 ? p.Y / ActualHeight : 0.5;
            // _down is already updated, so a throwing forwarder doesn't leave the gesture stuck.
            try { _forward(kind, _id, rx, ry); }
            catch { }
        }

        /// <summary>Move (and show/hide) this catcher window to an absolute screen rect.</summary>
        public void Place(int x, int y, int w, int h, bool show)
        {
            try
            {
                // A hidden catcher returns before SetWindowPos and keeps its old rect until the
                // owner shows again.
                if (!show) { if (IsVisible) Hide(); return; }
                // Shown first, since the native handle is created by the first Show.
                if (!IsVisible) Show();
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                // Sizes are physical pixels and bypass WPF layout; HWND_TOPMOST re-raises the
                // window within the topmost band on each placement.
                SetWindowPos(hwnd, HWND_TOPMOST, x, y, w, h, SWP_NOACTIVATE);
            }
            catch { }
        }
    }
}
