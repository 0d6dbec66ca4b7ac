using System;
using System.Collections.Generic;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using HangarControl.Dialogs;
using HangarControl.Views;

namespace HangarControl.Diagnostics.Services;

/// <summary>
/// Routes dispatcher, AppDomain and unobserved-task faults. Resource exhaustion and transient
/// composition failures are suppressed, persistent render failures arm software rendering, and
/// everything else writes a JSON crash bundle and follows the user's send preference.
/// </summary>
public sealed class UnhandledExceptionHandler
{
    private readonly ILogService _logService;
    private bool _isHandlingException;
    private static int _renderFailureNotified;

    // Composition (DUCE channel) out-of-memory is fatal only when persistent.
    // A single failure is often transient — the GPU momentarily cannot supply
    // a render target; WPF recovers on a later frame. N failures inside a
    // window means the display pipeline is genuinely unable to render and the
    // software-rendering fallback has to be armed.
    private const int CompositionFailureThreshold = 3;
    private static readonly TimeSpan CompositionFailureWindow = TimeSpan.FromMinutes(5);
    private static readonly object _compositionGateLock = new();
    /// <summary>
    /// The MinValue start makes the first failure of the session always land outside the window, so
    /// counting starts from zero.
    /// </summary>
    private static DateTime _lastCompositionFailureUtc = DateTime.MinValue;
    private static int _compositionFailureCount;

    // Unobserved-task faults: bundles per session are capped and
    // deduplicated so a fault that fires every few seconds cannot flood
    // the crash-report queue.
    private const int MaxUnobservedBundlesPerSession = 5;
    private static readonly object _unobservedGateLock = new();
    private static readonly HashSet<string> _seenUnobservedFaults = new(StringComparer.Ordinal);
    private static int _unobservedBundleCount;

    [DllImport("user32.dll")]
    private static extern uint GetGuiResources(IntPtr hProcess, int uiFlags);

    public UnhandledExceptionHandler(ILogService logService)
    {
        _logService = logService;
    }

    /// <summary>
    /// If no Application exists yet, only the AppDomain handler is attached. Calling this twice
    /// subscribes both handlers twice.
    /// </summary>
    public void Register()
    {
        // Register for Dispatcher unhandled exceptions (UI thread)
        if (Application.Current != null)
        {
            Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        // Register for AppDomain unhandled exceptions (all threads)
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // A second dispatcher exception raised while a report is in progress returns without
        // setting Handled, so WPF's default handling applies to it. This can happen, for example,
        // while a dialog is pumping messages.
        if (_isHandlingException) return;

        // Suppress Accessibility.dll load failures (clipboard accessibility hooks on .NET 8)
        if (e.Exception is FileNotFoundException fnfe && (fnfe.FileName?.Contains("Accessibility") ?? false))
        {
            // Marking it handled keeps the app running. Accessibility failures never reach the
            // crash-report path.
            _logService?.LogWarning("HangarControl", "UEH-ACC", "Suppressed Accessibility.dll loading failure (non-fatal WPF issue)", e.Exception);
            e.Handled = true;
            return;
        }

        // The guard is set only after the Accessibility check, so a suppressed Accessibility
        // failure never blocks a later report. Every early return below must clear it again.
        _isHandlingException = true;

        // Check for system resource exhaustion (process handle/quota table).
        // Suppress the crash; force a full GC so finalizer-held handles are released.
        if (e.Exception is System.ComponentModel.Win32Exception win32ex &&
            (win32ex.NativeErrorCode == 1816 ||   // ERROR_NOT_ENOUGH_QUOTA
             win32ex.NativeErrorCode == 1450 ||   // ERROR_NO_SYSTEM_RESOURCES
             win32ex.NativeErrorCode == 8 ||      // ERROR_NOT_ENOUGH_MEMORY
             win32ex.Message.Contains("quota", StringComparison.OrdinalIgnoreCase)))
        {
            _logService?.LogCritical("HangarControl", "UEH-QUOTA",
                $"System/process resource exhaustion (Win32 {win32ex.NativeErrorCode}) — forcing GC and suppressing crash",
                win32ex);

            try
            {
                // Aggressive collection to free finalizer-held handles
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            }
            catch { }

            e.Handled = true;
            _isHandlingException = false;
            return;
        }

        // Check for render thread death (0x88980406) — GPU driver crash or device removed
        if (IsRenderThreadDead(e.Exception))
        {
            // The render thread is dead — persist software-rendering flag and notify user
            // so the next launch uses software rendering.
            FlagSoftwareRendering("UEH-RENDER", "Render thread failure detected", e.Exception);
            // The app is not shut down here. The flag is meant for the next launch, and the
            // current session continues.
            e.Handled = true;
            _isHandlingException = false;
            return;
        }

        // Out-of-memory during display composition. Only persistent failures
        // (N inside the window) indicate an unusable graphics device worth the
        // software-rendering fallback + restart.
        if (IsCompositionOutOfMemory(e.Exception))
        {
            int compositionFailuresInWindow;
            // Transient failures are only logged, so the app stays alive
            // and rendering can recover on a later frame.
            var persistent = RecordCompositionFailureAndCheckPersistent(out compositionFailuresInWindow);
            // Threshold 3 inside a 5-minute window. Below it, the failure is logged and the app
            // keeps running.
            if (persistent)
            {
                FlagSoftwareRendering("UEH-COMPOSITION", "Composition allocation failure is persistent", e.Exception);
            }
            else
            {
                _logService?.LogWarning("HangarControl", "UEH-COMPOSITION-T",
                    $"Transient composition allocation failure suppressed (hit {compositionFailuresInWindow} " +
                    $"of {CompositionFailureThreshold} in window) — GPU refused a render target, letting WPF recover",
                    e.Exception);
            }
            e.Handled = true;
            _isHandlingException = false;
            return;
        }

        try
        {
            // Application is shutting down — log directly and skip UI dialog
            if (Application.Current?.Dispatcher?.HasShutdownStarted == true)
            {
                try
                {
                    // An empty return means the bundle write failed, and the log text reports that
                    // instead of a path.
                    string shutdownReport = CreateCrashBundle(e.Exception, "CRASH-003");
                    _logService?.LogCritical("HangarControl", "CRASH-003",
                        string.IsNullOrEmpty(shutdownReport)
                            ? "Unhandled exception during shutdown (bundle write failed)"
                            : $"Unhandled exception during shutdown, bundle queued: {shutdownReport}",
                        e.Exception);
                }
                catch { }

                e.Handled = true;
                return;
            }

            _logService?.LogCritical("HangarControl", "CRASH-001",
                "Unhandled dispatcher exception", e.Exception);

            string crashReportPath = CreateCrashBundle(e.Exception, "CRASH-001");

            // Check if dispatcher is shutting down
            if (Application.Current == null || Application.Current.Dispatcher.HasShutdownStarted)
            {
                _logService?.LogCritical("HangarControl", "CRASH-001",
                    $"Application shutting down. Crash report saved to: {crashReportPath}");
                e.Handled = true;
                return;
            }

            // Load settings to check consent
            var settings = LoadLoggingSettings();

            // If already configured to auto-send, just send it
            if (settings.AutoSendReports)
            {
                // The discarded task is safe from faulting because SendCrashReportAsync catches
                // everything. If bundle creation failed, the path is empty, File.Exists returns
                // false, and only UEH-003 is logged.
                _ = Task.Run(async () => await SendCrashReportAsync(crashReportPath));

                // Show error dialog
                try
                {
                    _ = CustomMessageBox.Show(
                        null,
                        $"HangarControl encountered an error and will now close.\n\n" +
                        $"A crash report has been automatically sent.\n\n" +
                        $"Error: {e.Exception.Message}",
                        "HangarControl Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch (InvalidOperationException)
                {
                    // Dispatcher already shutting down; use fallback dialog
                    try
                    {
                        _ = MessageBox.Show(
                            $"HangarControl encountered an error and will now close.\n\n" +
                            $"A crash report has been saved locally at:\n{crashReportPath}\n\n" +
                            $"Error: {e.Exception.Message}",
                            "HangarControl Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    catch
                    {
                        // Desperate — just log and exit
                        _logService?.LogCritical("UnhandledExceptionHandler", "UEH-FATAL",
                            $"Cannot show error dialog during shutdown. Crash report: {crashReportPath}");
                    }
                }
            }
            else if (!settings.NeverSendReports)
            {
                // First time - ask the user for consent (owner null for dispatcher crash)
                if (Application.Current == null || Application.Current.Dispatcher.HasShutdownStarted)
                {
                    _ = MessageBox.Show(
                        $"HangarControl encountered an error and will now close.\n\n" +
                        $"A crash report has been saved locally at:\n{crashReportPath}\n\n" +
                        $"Error: {e.Exception.Message}",
                        "HangarControl Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    e.Handled = true;
                    return;
                }
                try
                {
                    var errorDialog = new ErrorReportDialog(crashReportPath, _logService);
                    errorDialog.ShowDialog();

                    // Save user's preference if they checked "Remember my choice"
                    if (errorDialog.RememberChoice)
                    {
                        // Both flags are written as complements, so after a remembered choice
                        // exactly one of auto-send and never-send is true.
                        settings.AutoSendReports = errorDialog.UserConsented;
                        settings.NeverSendReports = !errorDialog.UserConsented;
                        SaveLoggingSettings(settings);
                    }
                }
                catch (Exception dialogEx)
                {
                    _logService?.LogWarning("UnhandledExceptionHandler", "UEH-DIALOG",
                        $"Failed to show error dialog: {dialogEx.GetType().Name}", dialogEx);
                    // Fallback to simple MessageBox
                    _ = MessageBox.Show(
                        $"HangarControl encountered an error and will now close.\n\n" +
                        $"A crash report has been saved locally at:\n{crashReportPath}\n\n" +
                        $"Error: {e.Exception.Message}",
                        "HangarControl Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
            else
            {
                // Never send - just inform the user
                try
                {
                    _ = CustomMessageBox.Show(
                        null,
                        $"HangarControl encountered an error and will now close.\n\n" +
                        $"A crash report has been saved locally at:\n{crashReportPath}\n\n" +
                        $"Error: {e.Exception.Message}",
                        "HangarControl Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch (InvalidOperationException)
                {
                    // Dispatcher shutdown; fallback
                    _ = MessageBox.Show(
                        $"HangarControl encountered an error and will now close.\n\n" +
                        $"A crash report has been saved locally at:\n{crashReportPath}\n\n" +
                        $"Error: {e.Exception.Message}",
                        "HangarControl Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }

            // Handled stops WPF from terminating abruptly. Shutdown(1) then ends the app with exit
            // code 1.
            e.Handled = true; // Prevent further crash propagation

            // Attempt graceful shutdown
            Application.Current?.Shutdown(1);
        }
        catch (InvalidOperationException ioex)
        {
            // Dispatcher in weird state during shutdown — mark as handled and exit
            e.Handled = true;
            // The fallback message box is shown only while the dispatcher is still alive.
            // Otherwise the exception is just swallowed.
            if (Application.Current != null && !Application.Current.Dispatcher.HasShutdownStarted && !Application.Current.Dispatcher.HasShutdownFinished)
            {
                try
                {
                    _logService?.LogCritical("UnhandledExceptionHandler", "UEH-IOE",
                        $"Crash reporter could not open a WPF dialog: {ioex.Message}");
                }
                catch { }

                try
                {
                    _ = MessageBox.Show(
                        "HangarControl encountered an error and will now close.\n\nError: " + e.Exception.Message,
                        "HangarControl Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch { }

                try { Application.Current?.Shutdown(1); }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // Crash handler crashed - absolute last resort
            try
            {
                _logService?.LogCritical("UnhandledExceptionHandler", "UEH-HANDLER",
                    $"Crash handler failed while reporting: {ex.GetType().Name}: {ex.Message}");
            }
            catch { }

            e.Handled = true;
            try { Application.Current?.Shutdown(1); }
            catch { }
        }
        finally
        {
            // Clears the guard on every exit from the try, including the shutdown returns and both
            // catch paths.
            _isHandlingException = false;
        }
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Prevent duplicate crash reports from single exception
        if (_isHandlingException) return;

        _isHandlingException = true;

        if (e.ExceptionObject is Exception ex)
        {
            // WPF exit-walk failure: the process is already ending; do not route
            // this through the crash-report / software-rendering paths.
            if (IsWpfExitCleanupFailure(ex))
            {
                try
                {
                    _logService?.LogWarning("HangarControl", "UEH-EXIT-WALK",
                        $"WPF process exit cleanup failed ({ex.GetType().Name}: {ex.Message}) - ending process without a crash report");
                }
                catch { }

                // Kill ends the process at once. The reset below matters only if Kill throws.
                try { System.Diagnostics.Process.GetCurrentProcess().Kill(); }
                catch { }

                _isHandlingException = false;
                return;
            }

            // Render-thread / composition failures from non-UI threads also need
            // software rendering armed before the runtime tears the process down.
            if (IsRenderFailure(ex))
            {
                // An AppDomain unhandled exception cannot be marked handled, so the runtime still
                // terminates. This only arms the flag file before that happens.
                FlagSoftwareRendering("UEH-RENDER-AD", "Render thread failure detected (AppDomain)", ex);
                _isHandlingException = false;
                return;
            }

            _logService?.LogCritical("HangarControl", "CRASH-002",
                "Unhandled AppDomain exception",
                ex);

            try
            {
                string adReportPath = CreateCrashBundle(ex, "CRASH-002");
                if (!string.IsNullOrEmpty(adReportPath))
                {
                    _logService?.LogCritical("HangarControl", "CRASH-002-B",
                        $"AppDomain crash bundle queued for upload: {adReportPath}");
                }
            }
            catch { }
        }
    }

    // UCEERR_RENDERTHREADFAILURE (0x88980406) raised as a COMException.
    private static bool IsRenderThreadDead(Exception ex)
    {
        // HResult is a signed int, and 0x88980406 exceeds int.MaxValue, so the cast must be
        // unchecked.
        return ex is COMException com && com.HResult == unchecked((int)0x88980406);
    }

    // Failures raised while WPF walks its window procedures during process exit.
    private static bool IsWpfExitCleanupFailure(Exception ex)
    {
        string stack = ex.StackTrace ?? string.Empty;
        // Ordinal match on the stack text. An exception without a stack trace is never treated as
        // an exit-walk failure.
        return stack.Contains("ManagedWndProcTracker", StringComparison.Ordinal);
    }

    // Composition (DUCE.Channel/HwndTarget/MediaContext) out-of-memory: fatal
    // only when it persists across render passes. Transient allocation pressure
    // is suppressed by the caller.
    private static bool IsCompositionOutOfMemory(Exception ex)
    {
        if (ex is not OutOfMemoryException oom) return false;
        // Source must equal "PresentationCore" exactly, by ordinal comparison. An
        // OutOfMemoryException raised elsewhere is never treated as a composition failure, even
        // when its stack contains the frames below.
        if (!string.Equals(oom.Source, "PresentationCore", StringComparison.Ordinal)) return false;

        // A null stack trace becomes empty and so never matches.
        string stack = oom.StackTrace ?? string.Empty;
        return stack.Contains("DUCE.Channel", StringComparison.Ordinal)
            || stack.Contains("HwndTarget", StringComparison.Ordinal)
            || stack.Contains("MediaContext", StringComparison.Ordinal);
    }

    private static bool IsRenderFailure(Exception ex)
    {
        return IsRenderThreadDead(ex) || IsCompositionOutOfMemory(ex);
    }

    // Records a composition failure and reports whether the run of failures is
    // persistent enough to be fatal. Counts reset when the window rolls over.
    private static bool RecordCompositionFailureAndCheckPersistent(out int hitCount)
    {
        lock (_compositionGateLock)
        {
            var now = DateTime.UtcNow;
            // The window is measured from the previous failure, not the first one, so it slides.
            // Failures at 0:00, 2:00 and 4:00 give a count of 3, which is persistent. Failures at
            // 0:00, 4:00 and 8:00 are also persistent, because no gap exceeds 5 minutes. A gap of
            // 5:01 resets the count, and this failure then counts as 1.
            if ((now - _lastCompositionFailureUtc) > CompositionFailureWindow)
            {
                _compositionFailureCount = 0;
            }

            _lastCompositionFailureUtc = now;
            _compositionFailureCount++;
            hitCount = _compositionFailureCount;

            return _compositionFailureCount >= CompositionFailureThreshold;
        }
    }

    private void FlagSoftwareRendering(string eventId, string context, Exception ex)
    {
        // Interlocked.Exchange makes this a once-per-process latch shared by all instances. Only
        // the first caller writes the flag file and shows the dialog. Later render failures, from
        // either event source, only log at verbose level.
        if (Interlocked.Exchange(ref _renderFailureNotified, 1) != 0)
        {
            // Already notified once this session — avoid spamming dialogs.
            _logService?.LogVerbose("HangarControl", eventId,
                $"{context} (repeat — software rendering already flagged this session)");
            return;
        }

        try
        {
            string flagPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HangarControl",
                "force_software_rendering");
            Directory.CreateDirectory(Path.GetDirectoryName(flagPath)!);
            // The file holds the context and an ISO 8601 round-trip UTC timestamp. A later
            // first-flag in another session overwrites it.
            File.WriteAllText(flagPath, $"{context}: {DateTime.UtcNow:O}");
            _logService?.LogCritical("HangarControl", eventId, $"{context} ({ex.GetType().Name}) — flagged for software rendering on next launch", ex);
        }
        catch { }

        try
        {
            MessageBox.Show(
                "HangarControl encountered a graphics rendering error and needs to restart.\n\n" +
                "Software rendering has been enabled automatically.\n" +
                "If this keeps happening, try updating your GPU drivers.",
                "Graphics Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch { }
    }

    // Reports a task fault that no code awaited and no continuation observed.
    // Records the bundle, dedupes repeats, caps per-session volume (so a fault
    // repeating on a timer cannot spam the queue), and lets the process run on.
    public void ReportUnobservedFault(Exception ex)
    {
        // A null fault is ignored without logging.
        if (ex == null) return;

        // AggregateException wrappers are the norm for unobserved task faults;
        // dedupe and report on the first real inner exception.
        Exception root = ex is AggregateException agg && agg.InnerException != null
            ? agg.InnerException
            : ex;

        try
        {
            // The key is the full type name plus the message. The same exception type with a
            // different message is a distinct fault and uses up another slot of the cap.
            string faultKey = root.GetType().FullName + "|" + root.Message;

            lock (_unobservedGateLock)
            {
                // The cap is tested first, so once 5 bundles exist, Add is never called and the
                // seen-set stops growing. A repeat key is rejected even while under the cap.
                if (_unobservedBundleCount >= MaxUnobservedBundlesPerSession ||
                    !_seenUnobservedFaults.Add(faultKey))
                {
                    _logService?.LogWarning("HangarControl", "CRASH-004-DUP",
                        $"Unobserved task fault suppressed (already recorded or session cap reached): {faultKey}");
                    return;
                }
                // Incremented only under the lock and only for a new key, so the count equals the
                // number of distinct bundles attempted.
                _unobservedBundleCount++;
            }

            _logService?.LogCritical("HangarControl", "CRASH-004",
                "Unobserved task exception (background work faulted without being awaited)",
                root);

            string reportPath = CreateCrashBundle(root, "CRASH-004");
            if (!string.IsNullOrEmpty(reportPath))
            {
                _logService?.LogCritical("HangarControl", "CRASH-004-B",
                    $"Unobserved task crash bundle queued for upload: {reportPath}");
            }
        }
        catch { }
    }

    private LoggingSettings LoadLoggingSettings()
    {
        try
        {
            // Preferring the App's live instance means a remembered choice updates the settings
            // the running app already holds.
            if (Application.Current is App app && app.LoggingSettings != null)
                return app.LoggingSettings;
        }
        catch { }

        // App not yet initialized — load directly from disk
        return LoggingSettingsStore.Load();
    }

    private void SaveLoggingSettings(LoggingSettings settings)
    {
        try
        {
            // Reference equality decides the save route. Only the App's own instance is saved
            // through the App. A copy loaded from disk is written through the store.
            if (Application.Current is App app && app.LoggingSettings == settings)
                app.SaveLoggingSettings();
            else
                LoggingSettingsStore.Save(settings);
        }
        catch (Exception ex)
        {
            _logService?.LogWarning("UnhandledExceptionHandler", "UEH-002",
                "Failed to save logging settings", ex);
        }
    }

    private async Task SendCrashReportAsync(string crashReportPath)
    {
        try
        {
            if (!File.Exists(crashReportPath))
            {
                _logService?.LogWarning("UnhandledExceptionHandler", "UEH-003",
                    $"Crash report file not found: {crashReportPath}");
                return;
            }

            bool success = await HttpCrashReporter.UploadCrashReportAsync(
                crashReportPath,
                string.Empty, msg =>
                {
                    // The prefix match is ordinal and case-sensitive. Only messages starting
                    // "ERROR" or "WARNING" are raised to warning level.
                    if (msg != null && (msg.StartsWith("ERROR", StringComparison.Ordinal) ||
                                        msg.StartsWith("WARNING", StringComparison.Ordinal)))
                        _logService?.LogWarning("UnhandledExceptionHandler", "UEH-HTTP", msg);
                    else
                        _logService?.LogVerbose("UnhandledExceptionHandler", "UEH-HTTP", msg ?? string.Empty);
                });

            if (success)
            {
                _logService?.LogVerbose("UnhandledExceptionHandler", "UEH-004",
                    "Crash report uploaded successfully via HTTP");

                // Delete the crash report after successful upload
                File.Delete(crashReportPath);
            }
            else
            {
                _logService?.LogWarning("UnhandledExceptionHandler", "UEH-005",
                    $"HTTP upload failed for crash report. Report saved locally: {crashReportPath}");
            }
        }
        catch (Exception ex)
        {
            _logService?.LogWarning("UnhandledExceptionHandler", "UEH-006",
                $"Failed to send crash report: {ex.Message}. Report saved locally: {crashReportPath}", ex);
        }
    }

    private static string TryReadUrlFromSettings()
    {
        // Reads DestinationUrl straight from the settings file on disk.
        return LoggingSettingsStore.TryReadDestinationUrl();
    }

    private string CreateCrashBundle(Exception ex, string eventId = "CRASH-001")
    {
        try
        {
            // The timestamp has no colons, so it is valid in a file name, and its resolution is
            // one second.
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHHmmssZ");
            string logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HangarControl", "Logs", "CrashReports");
            Directory.CreateDirectory(logDir);

            string bundlePath = Path.Combine(logDir, $"crash_{timestamp}_{Guid.NewGuid().ToString("N")[..8]}.json");
            var (workingSetMB, privateMB, totalMemoryMB,
                 threadCount, handleCount) = CollectProcessStats();

            string recentLogs = string.Empty;
            try
            {
                var logTask = _logService?.GetRecentLinesAsync(300);
                // Waits at most 3 seconds for the log lines. On timeout or a missing log service,
                // the bundle carries an empty recent_log.
                if (logTask != null && logTask.Wait(TimeSpan.FromSeconds(3)))
                    recentLogs = logTask.Result;
            }
            catch { }

            // GUI resource counts of this process (GDI and USER objects).
            int gdiCount = GetHandleCount(0);
            // Returns -1 if the process query or the native call throws.
            int userCount = GetHandleCount(1);

            string json = JsonSerializer.Serialize(new
            {
                timestamp_utc = DateTime.UtcNow,
                session_id = _crashSessionId,
                module = "HangarControl",
                event_id = eventId,
                thread_name = Thread.CurrentThread.Name ?? string.Empty,
                runtime_shutting_down = Environment.HasShutdownStarted,
                message = ex.Message,
                exception = new
                {
                    type = ex.GetType().FullName,
                    message = ex.Message,
                    stack = ex.StackTrace,
                    hresult = ex.HResult,
                    source = ex.Source,
                    target_site = ex.TargetSite?.ToString(),
                    inner_exception = ex.InnerException != null
                        ? new
                        {
                            type = ex.InnerException.GetType().FullName,
                            message = ex.InnerException.Message
                        }
                        : null
                },
                app_version = GetAppVersion(),
                os_version = Environment.OSVersion.ToString(),
                gdi_objects = gdiCount,
                user_objects = userCount,
                framework = RuntimeInformation.FrameworkDescription,
                is_64bit_os = Environment.Is64BitOperatingSystem,
                is_64bit_process = Environment.Is64BitProcess,
                working_set_mb = workingSetMB,
                private_memory_mb = privateMB,
                gc_heap_mb = totalMemoryMB,
                thread_count = threadCount,
                handle_count = handleCount,
                recent_log = recentLogs
            }, new JsonSerializerOptions { WriteIndented = true });

            File.WriteAllText(bundlePath, json);
            return bundlePath;
        }
        catch (Exception bundleEx)
        {
            _logService?.LogWarning("UnhandledExceptionHandler", "UEH-007",
                "Failed to create crash bundle", bundleEx);
            // The empty-string return is the failure signal that callers test with IsNullOrEmpty.
            return string.Empty;
        }
    }

    // Process-level GUI resource count (objectType: 0 = GDI objects, 1 = USER objects).
    private static int GetHandleCount(int objectType)
    {
        try
        {
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            return (int)GetGuiResources(proc.Handle, objectType);
        }
        catch
        {
            return -1;
        }
    }

    // Side-effect-free process reads (GC heap size without forcing a collection),
    // all guarded so a denied query cannot prevent the bundle from being written.
    private static (long workingSetMB, long privateMB, long totalMemoryMB,
                    int threadCount, int handleCount) CollectProcessStats()
    {
        // -1 marks a value that could not be read, so readers of the bundle can tell "unavailable"
        // apart from zero.
        long workingSetMB = -1, privateMB = -1, totalMemoryMB = -1;
        int threadCount = -1, handleCount = -1;

        try
        {
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            // Integer division truncates to whole megabytes: 1,610,612,736 bytes gives 1536, and
            // anything under 1,048,576 bytes gives 0.
            try { workingSetMB = proc.WorkingSet64 / (1024 * 1024); } catch { }
            try { privateMB = proc.PrivateMemorySize64 / (1024 * 1024); } catch { }
            try { threadCount = proc.Threads.Count; } catch { }
            try { handleCount = proc.HandleCount; } catch { }
        }
        catch { }

        // forceFullCollection is false so that writing a bundle never triggers a collection.
        try { totalMemoryMB = GC.GetTotalMemory(forceFullCollection: false) / (1024 * 1024); } catch { }

        return (workingSetMB, privateMB, totalMemoryMB, threadCount, handleCount);
    }

    private string GetAppVersion()
    {
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // A null assembly version, or any failure reading it, yields "Unknown".
            return version?.ToString() ?? "Unknown";
        }
        catch
        {
            return "Unknown";
        }
    }

    // Per-session id embedded in every crash bundle, so bundles written
    // at different times by the same session can be correlated.
    private static readonly string _crashSessionId = Guid.NewGuid().ToString("N")[..8];
}
