using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.Updates;

/// <summary>
/// A small window shown at startup after an update while a copy of the
/// pre-update settings is being saved. Plain, neutral card.
/// </summary>
internal static class StartupSnapshotWindow
{
    /// <summary>
    /// Runs <paramref name="work"/> while showing the modal, up to
    /// <paramref name="maxWait"/>. Returns when the work finishes or the wait
    /// elapses, whichever comes first — either way, the caller continues.
    /// </summary>
    public static void ShowWhile(Task work, TimeSpan maxWait)
    {
        Window? window = null;
        var app = Application.Current;
        // Captured before the new Window exists, because WPF makes the first Window created the
        // application's MainWindow when none is set.
        var priorMain = app?.MainWindow;
        try
        {
            var accent = new SolidColorBrush(Color.FromRgb(0xC0, 0x40, 0x00));

            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 22) };
            panel.Children.Add(new TextBlock
            {
                Text = "Finishing the update",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 8),
            });
            panel.Children.Add(new TextBlock
            {
                Text = "HangarControl is saving a copy of your settings from before the update, so you can always go back. This only happens once and HangarControl opens as soon as it's done.",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
                Margin = new Thickness(0, 0, 0, 14),
            });
            panel.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Height = 4,
                Foreground = accent,
                Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A)),
                BorderThickness = new Thickness(0),
            });

            // Topmost and shown in the taskbar so the card stays findable while startup waits on
            // it.
            window = new Window
            {
                Title = "HangarControl",
                Width = 440,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ShowInTaskbar = true,
                Topmost = true,
                Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)),
                BorderBrush = accent,
                BorderThickness = new Thickness(1),
                Content = panel,
            };
            // Show, not ShowDialog. The nested frame below pumps messages so the card renders
            // while this method blocks its caller.
            window.Show();

            // PushFrame runs a nested message loop until frame.Continue is false. The timer or the
            // work's continuation clears it, whichever comes first.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = maxWait };
            timer.Tick += (_, __) => { timer.Stop(); frame.Continue = false; };
            timer.Start();

            var dispatcher = window.Dispatcher;
            // The continuation runs on a pool thread, so the flag is cleared through the
            // dispatcher. It also fires for faulted or cancelled work, ending the wait.
            work.ContinueWith(_ => dispatcher.InvokeAsync(() => { frame.Continue = false; }),
                TaskScheduler.Default);

            // If the work already finished, no frame is pushed. The continuation may still post
            // its harmless update later.
            if (!work.IsCompleted)
                Dispatcher.PushFrame(frame);

            // Stops the timer when the work ended the wait first, so Tick never fires after
            // return.
            timer.Stop();
        }
        catch (Exception ex)
        {
            // Never let the modal itself block startup: if anything about
            // showing it fails, fall back to simply waiting the same budget.
            try
            {
                HcLog.Trace("UpdateRollback", $"[UpdateRollback] Snapshot window failed: {ex.Message}");
            }
            catch { }
            // The fallback wait uses the same maxWait budget, and any exception from the work is
            // swallowed.
            try { work.Wait(maxWait); } catch { }
        }
        finally
        {
            // Runs on every path, including when the timeout ended the wait while the work is
            // still running.
            try { window?.Close(); } catch { }
            // Restore whatever window was real before this one borrowed the role.
            try { if (app != null && window != null && app.MainWindow == window) app.MainWindow = priorMain; } catch { }
        }
    }
}
