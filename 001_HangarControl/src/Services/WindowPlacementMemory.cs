/*
 * Stores each window's bounds under a caller-chosen key in the cached UI settings when the window
 * closes, and applies them when its native handle is created, before it is first shown. Restore
 * clamps the saved size to the window's min/max and the virtual screen. It sets the position only
 * when the saved monitor signature matches and enough of the window would stay visible; otherwise
 * it applies the size alone. Exceptions in either path are caught and logged verbosely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using HangarControl.Services.Caching;

namespace HangarControl.Services;

/// <summary>Remembers and restores each window's last size and position (per monitor-setup "signature"), so it reopens where you left it.</summary>
public static class WindowPlacementMemory
{
    /// <summary>Wire a window up for size/position memory. Call once after construction.</summary>
    public static void Attach(Window window, string key)
    {
        if (window is null || string.IsNullOrWhiteSpace(key)) return;

        // SourceInitialized fires after the handle exists but before the window is shown, so the
        // restored bounds take effect without a visible jump.
        window.SourceInitialized += (_, _) => Restore(window, key);
        window.Closing += (_, _) => Save(window, key);
    }

    private static void Restore(Window w, string key)
    {
        try
        {
            var ui     = SettingsCache.Instance.GetUiSettings();
            var bounds = ui.WindowBounds;
            if (bounds is null || !bounds.TryGetValue(key, out var b) || b is null) return;   // no saved placement for this window — keep defaults
            if (b.Width <= 0 || b.Height <= 0) return;

            // Min limits apply first, then max. For example, a saved width of 300 with MinWidth
            // 400 becomes 400. MaxWidth defaults to Infinity, so that cap is usually skipped,
            // leaving only the virtual-screen cap.
            double width = System.Math.Max(b.Width, w.MinWidth);
            double height = System.Math.Max(b.Height, w.MinHeight);
            if (!double.IsNaN(w.MaxWidth) && !double.IsInfinity(w.MaxWidth)) width = System.Math.Min(width, w.MaxWidth);
            if (!double.IsNaN(w.MaxHeight) && !double.IsInfinity(w.MaxHeight)) height = System.Math.Min(height, w.MaxHeight);
            width  = System.Math.Min(width, SystemParameters.VirtualScreenWidth);
            height = System.Math.Min(height, SystemParameters.VirtualScreenHeight);

            // Ordinal comparison against the current arrangement. A saved signature of length zero
            // skips this check and goes on to the visibility test.
            if (b.DisplaySignature.Length > 0 && !string.Equals(b.DisplaySignature, CurrentDisplaySignature(), System.StringComparison.Ordinal))
            {
                // The monitor setup changed since this was saved — keep the new size, but let WPF position it (centred).
                w.Width  = width;
                w.Height = height;
                return;
            }

            double left = b.Left, top = b.Top;
            double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
            double vr = vl + SystemParameters.VirtualScreenWidth, vb = vt + SystemParameters.VirtualScreenHeight;
            // Horizontally, at least 80 units of the window must overlap the virtual screen. With
            // a screen spanning 0..1920, width 800 and left -750, we get -750 + 800 - 80 = -30,
            // which is not greater than 0, so only the size is applied.
            bool onScreenX = left + width - 80 > vl && left + 80 < vr;
            bool onScreenY = top + 80 > vt && top < vb - 10;
            if (!onScreenX || !onScreenY)
            {
                w.Width  = width;
                w.Height = height;
                return;
            }

            // Because width is at most the virtual width, vr - width is never below vl. The right
            // and bottom clamps therefore cannot undo the left and top ones.
            if (left < vl) left = vl;
            if (top < vt) top = vt;
            if (left + width > vr) left = vr - width;
            if (top + height > vb) top = vb - height;

            // Without Manual, a startup location such as CenterScreen would override Left and Top.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left   = left;
            w.Top    = top;
            w.Width  = width;
            w.Height = height;
            // Normal bounds are set first, so un-maximizing returns to the saved rectangle.
            if (b.Maximized) w.WindowState = WindowState.Maximized;
        }
        catch (System.Exception ex)
        {
            App.Logger?.LogVerbose("WindowPlacement", "WPM-RESTORE", $"Could not restore '{key}': {ex.Message}");
        }
    }

    private static void Save(Window w, string key)
    {
        try
        {
            // While minimized, Left/Top hold the off-screen (-32000) and ActualWidth/Height the caption height — record the restore rect instead.
            Rect rect;
            if (w.WindowState == WindowState.Normal)
            {
                // ActualWidth is 0 before layout, so the Width property is used then.
                rect = new Rect(w.Left, w.Top,
                                w.ActualWidth > 0 ? w.ActualWidth : w.Width,
                                w.ActualHeight > 0 ? w.ActualHeight : w.Height);
            }
            else if (w.RestoreBounds != Rect.Empty)
            {
                rect = w.RestoreBounds;
            }
            else
            {
                return;
            }

            // Left and Top are NaN on a window that was never explicitly positioned.
            if (double.IsNaN(rect.Left) || double.IsNaN(rect.Top) || rect.Width <= 0 || rect.Height <= 0) return;

            var cache = SettingsCache.Instance;
            var ui    = cache.GetUiSettings();
            ui.WindowBounds ??= new Dictionary<string, SettingsStore.SavedWindowBounds>(StringComparer.Ordinal);
            ui.WindowBounds[key] = new SettingsStore.SavedWindowBounds
            {
                Left             = rect.Left,
                Top              = rect.Top,
                Width            = rect.Width,
                Height           = rect.Height,
                Maximized        = w.WindowState == WindowState.Maximized,
                DisplaySignature = CurrentDisplaySignature()
            };
            cache.SaveUiSettings(ui);
        }
        catch (System.Exception ex)
        {
            App.Logger?.LogVerbose("WindowPlacement", "WPM-SAVE", $"Could not save '{key}': {ex.Message}");
        }
    }

    /// <summary>An identifier of the current monitor arrangement — used to detect a changed setup.</summary>
    private static string CurrentDisplaySignature()
    {
        try
        {
            // Sorting makes the signature independent of screen enumeration order. The primary
            // flag makes a change of primary monitor count as a new setup.
            var parts = Screen.AllScreens.Select(sc => $"{sc.Bounds.Left},{sc.Bounds.Top},{sc.Bounds.Width},{sc.Bounds.Height},{(sc.Primary ? 1 : 0)}")
                                         .OrderBy(p => p, StringComparer.Ordinal);
            return string.Join("|", parts);
        }
        catch
        {
            return "";
        }
    }
}
