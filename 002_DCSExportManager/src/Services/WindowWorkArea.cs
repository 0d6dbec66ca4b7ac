/*
 * Attach hooks a window's message procedure as soon as it has a handle, either at once or on
 * SourceInitialized. From then on every WM_GETMINMAXINFO is rewritten so that maximising fills
 * only the nearest monitor's work area. At hook time the window is shrunk to the work area. After
 * Loaded, and again after ContentRendered, it is clamped and moved inside. Work area sizes come
 * from the Win32 monitor info, converted from pixels to device-independent units by the window's
 * DPI scale, and any failure is swallowed so the window still opens unchanged.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace DCSExportManager.Services;

/// <summary>
/// Keeps a window inside the work area of the monitor it is on: maximising stops at the
/// taskbar, and a window that would open larger than the screen, or partly off it, is shrunk
/// and moved back inside.
/// </summary>
public static class WindowWorkArea
{
    /// <summary>
    /// Windows sends this message to ask for size and position limits before a window is sized or
    /// maximised.
    /// </summary>
    private const int WM_GETMINMAXINFO = 0x0024;
    /// <summary>
    /// Makes MonitorFromWindow fall back to the closest monitor instead of returning zero for a
    /// window that lies on no monitor.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    /// <summary>
    /// One shared delegate instance, so RemoveHook in HookNow finds the very instance an earlier
    /// AddHook registered.
    /// </summary>
    private static readonly HwndSourceHook _hook = WndProc;

    public static void Attach(Window? window)
    {
        if (window is null) return;

        // A window whose handle already exists has passed SourceInitialized, so waiting for that
        // event would never hook it.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            HookNow(window);
            return;
        }

        window.SourceInitialized += (s, _) => HookNow(s as Window);
    }

    private static void HookNow(Window? window)
    {
        if (window is null) return;
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;

            var source = HwndSource.FromHwnd(hwnd);
            if (source is null) return;

            // Remove first so attaching twice doesn't hook twice.
            source.RemoveHook(_hook);
            source.AddHook(_hook);

            // Runs before the first layout, so only an explicit Width or Height can be reduced
            // here.
            ShrinkToWorkArea(window, hwnd);

            // The final size is only known once the content has been laid out.
            RoutedEventHandler? onLoaded = null;
            // Each handler unsubscribes itself so it runs once, and ContentRendered repeats the
            // check because rendering can still change the size after Loaded.
            onLoaded = (_, _) =>
            {
                window.Loaded -= onLoaded;
                NudgeInside(window, new WindowInteropHelper(window).Handle);
            };
            window.Loaded += onLoaded;

            EventHandler? onRendered = null;
            onRendered = (_, _) =>
            {
                window.ContentRendered -= onRendered;
                NudgeInside(window, new WindowInteropHelper(window).Handle);
            };
            window.ContentRendered += onRendered;
        }
        catch { }
    }

    /// <summary>The work area of the monitor nearest the window, in device-independent units.</summary>
    private static bool TryGetWorkArea(Window window, IntPtr hwnd,
        out double left, out double top, out double width, out double height)
    {
        // The outs are zeroed first so every false return leaves zeros behind.
        left = top = width = height = 0;
        if (hwnd == IntPtr.Zero) return false;

        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (monitor == IntPtr.Zero) return false;

        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(monitor, ref info)) return false;

        // rcWork is in physical pixels. At a 1.5 scale, a 3840-pixel-wide work area becomes 2560
        // units. A zero scale is replaced by 1 to avoid dividing by zero.
        var dpi = VisualTreeHelper.GetDpi(window);
        var scaleX = dpi.DpiScaleX <= 0 ? 1.0 : dpi.DpiScaleX;
        var scaleY = dpi.DpiScaleY <= 0 ? 1.0 : dpi.DpiScaleY;

        left = info.rcWork.Left / scaleX;
        top = info.rcWork.Top / scaleY;
        width = (info.rcWork.Right - info.rcWork.Left) / scaleX;
        height = (info.rcWork.Bottom - info.rcWork.Top) / scaleY;
        // An empty area reports failure so callers never shrink a window to nothing.
        return width > 0 && height > 0;
    }

    private static void ShrinkToWorkArea(Window window, IntPtr hwnd)
    {
        try
        {
            // Maximised and minimised windows are sized by the WndProc limits, not here.
            if (window.WindowState != WindowState.Normal) return;
            if (!TryGetWorkArea(window, hwnd, out _, out _, out var areaWidth, out var areaHeight)) return;

            // An unset Height is NaN and ActualHeight is still 0 before layout, so such a window
            // is not shrunk at this point.
            var height = !double.IsNaN(window.Height) && window.Height > 0 ? window.Height : window.ActualHeight;
            var width = !double.IsNaN(window.Width) && window.Width > 0 ? window.Width : window.ActualWidth;

            if (height > areaHeight) window.Height = areaHeight;
            if (width > areaWidth) window.Width = areaWidth;
        }
        catch { }
    }

    private static void NudgeInside(Window window, IntPtr hwnd)
    {
        try
        {
            if (window.WindowState != WindowState.Normal) return;
            if (!TryGetWorkArea(window, hwnd, out var areaLeft, out var areaTop,
                                out var areaWidth, out var areaHeight)) return;

            // After layout the actual size is the real one, so it is preferred over the requested
            // size.
            var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
            var width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
            if (double.IsNaN(height) || double.IsNaN(width) || height <= 0 || width <= 0) return;

            // A dimension that sizes to content is left to the content.
            var heightFromContent = window.SizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight;
            var widthFromContent = window.SizeToContent is SizeToContent.Width or SizeToContent.WidthAndHeight;

            if (height > areaHeight && !heightFromContent)
            {
                window.Height = areaHeight;
                height = areaHeight;
            }
            if (width > areaWidth && !widthFromContent)
            {
                window.Width = areaWidth;
                width = areaWidth;
            }

            // Example: work area top 0 and height 1040, window top 800 and height 400. Since 1200
            // is over 1040, Top becomes max(0, 640) = 640. The Max keeps the title bar reachable
            // when a content-sized window is still taller than the area.
            if (!double.IsNaN(window.Top) && window.Top + height > areaTop + areaHeight)
                window.Top = Math.Max(areaTop, areaTop + areaHeight - height);
            if (!double.IsNaN(window.Left) && window.Left + width > areaLeft + areaWidth)
                window.Left = Math.Max(areaLeft, areaLeft + areaWidth - width);
            // The top and left checks come last, so when both edges are out the top-left corner
            // wins.
            if (!double.IsNaN(window.Top) && window.Top < areaTop)
                window.Top = areaTop;
            if (!double.IsNaN(window.Left) && window.Left < areaLeft)
                window.Left = areaLeft;
        }
        catch { }
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Returning zero without setting handled lets Windows handle every other message as usual.
        if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;

        try
        {
            var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(monitor, ref info))
                {
                    // Maximise to the work area, relative to the monitor's own origin.
                    var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                    // The maximised position is relative to the monitor. For a monitor at x 1920
                    // with a 48-pixel taskbar on its left, rcWork.Left is 1968, so X becomes 48.
                    mmi.ptMaxPosition.X = info.rcWork.Left - info.rcMonitor.Left;
                    mmi.ptMaxPosition.Y = info.rcWork.Top - info.rcMonitor.Top;
                    // Left in pixels, because Windows reads MINMAXINFO in pixels.
                    mmi.ptMaxSize.X = info.rcWork.Right - info.rcWork.Left;
                    mmi.ptMaxSize.Y = info.rcWork.Bottom - info.rcWork.Top;
                    // PtrToStructure returned a copy, so the changes must be written back into
                    // Windows' buffer.
                    Marshal.StructureToPtr(mmi, lParam, true);
                }
            }
        }
        catch { }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Field order must match the native MINMAXINFO, since the struct is marshalled sequentially.
    /// </summary>
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    private struct MONITORINFO
    {
        /// <summary>
        /// Must hold the struct size before GetMonitorInfo is called, as done where MONITORINFO is
        /// created.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
