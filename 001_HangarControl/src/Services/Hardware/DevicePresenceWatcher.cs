using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Threading;

namespace HangarControl.Services.Hardware
{
    /// <summary>
    /// Provides device presence change notifications via polling with event-based change detection.
    /// 
    /// Design:
    /// - Re-polls DirectInput device GUIDs immediately on device change notifications
    /// - Runs a slow safety-net poll (every 60s) once started
    /// - Compares current hardware set against previous snapshot
    /// - Fires SnapshotChanged event ONLY when device set changes
    /// - Event delivered on UI thread via dispatcher marshaling
    /// 
    /// Lifecycle:
    /// - Create instance on the UI thread
    /// - Call Start() to begin polling
    /// - Call Stop() to pause polling (optional)
    /// - Call Dispose() to cleanup resources during shutdown
    /// </summary>
    public sealed class DevicePresenceWatcher : IDisposable
    {
        /// <summary>
        /// Elapsed fires on a thread-pool thread, so Poll never runs on the UI thread from here.
        /// </summary>
        private readonly System.Timers.Timer _timer;
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// 1 while a poll runs, 0 otherwise. It is changed only through Interlocked.
        /// </summary>
        private int _polling;
        /// <summary>
        /// 1 when a poll was requested that the running poll may not cover. Changed only through Interlocked.
        /// </summary>
        private int _pollPending;
        private bool _disposed;

        // SlowLoop safety net — change notifications deliver the real-time path,
        // this slow poll just covers the case where a device change is missed.
        private const double SafetyNetIntervalMs = 60000;

        // One-shot subscription guard — Start() may be called multiple times,
        // but the change subscriptions must only be added once.
        private bool _hookedNotifier;

        /// <summary>
        /// Event fired on UI thread when device presence snapshot changes.
        /// Provides the new IReadOnlyCollection&lt;Guid&gt; of present device instances.
        /// </summary>
        public event Action<IReadOnlyCollection<Guid>>? SnapshotChanged;

        /// <summary>
        /// Current snapshot of present device instance GUIDs.
        /// Updated each successful poll when hardware state changes.
        /// </summary>
        private HashSet<Guid> _snapshot = new();
        /// <summary>
        /// Guards the _snapshot reference. The set is replaced on change, never mutated in place.
        /// </summary>
        private readonly object _snapshotLock = new();

        /// <summary>
        /// Initialize a new DevicePresenceWatcher.
        /// </summary>
        /// <param name="intervalMs">Initial polling interval in milliseconds. Default 1500ms.</param>
        /// <exception cref="InvalidOperationException">Thrown if CurrentDispatcher is null (not on UI thread).</exception>
        public DevicePresenceWatcher(double intervalMs = 1500)
        {
            _dispatcher = Dispatcher.CurrentDispatcher 
                ?? throw new InvalidOperationException("DevicePresenceWatcher must be created on a thread with a Dispatcher (UI thread)");
            
            // Start replaces intervalMs with the 60 s safety-net value before the timer is first
            // enabled. The constructor interval therefore never governs a tick.
            _timer = new System.Timers.Timer(intervalMs)
            {
                AutoReset = true,
                Enabled = false
            };
            // With AutoReset on, ticks keep coming. A tick that lands while a poll is still
            // running is polled again once that poll ends.
            _timer.Elapsed += (_, __) => Poll();
        }

        /// <summary>
        /// Start polling for device presence changes.
        /// Can be called multiple times safely (idempotent).
        /// </summary>
        public void Start()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(DevicePresenceWatcher));

            // Subscribe once: device changes route through DeviceChangeNotifier (immediate)
            // to this watcher (re-enumerate + push to all consumers).
            if (!_hookedNotifier)
            {
                // The flag is set before subscribing, so a repeated Start never adds second
                // handlers.
                _hookedNotifier = true;
                DeviceChangeNotifier.Instance.DevicesChanged += OnDeviceChangeNotified;

                // Subscribe to DirectInputEnumerator device list updates
                DirectInputEnumerator.DeviceListUpdated += OnDeviceListUpdated;
            }

            _timer.Interval = SafetyNetIntervalMs;
            _timer.Start();

            // Also fire one immediate poll on the thread pool so consumers
            // see the current device list without waiting a whole interval.
            ThreadPool.QueueUserWorkItem(_ => Poll());
        }

        private void OnDeviceChangeNotified()
        {
            if (_disposed) return;

            // Invalidate the cached enumerator so the Poll right below this comment
            // re-enumerates against fresh OS state.
            DirectInputEnumerator.ScheduleRescan();

            ThreadPool.QueueUserWorkItem(_ => Poll());
        }

        /// <summary>
        /// Handle DirectInputEnumerator device list update notification.
        /// Runs Poll() immediately on thread pool to trigger presence snapshot update.
        /// All UI responses come via SnapshotChanged event on UI thread.
        /// </summary>
        private void OnDeviceListUpdated()
        {
            if (_disposed)
                return;

            // Trigger Poll() immediately on thread pool
            // Poll() will detect the change and fire SnapshotChanged on UI thread
            ThreadPool.QueueUserWorkItem(_ => Poll());
        }

        /// <summary>
        /// Stop polling (can be restarted with Start()).
        /// </summary>
        public void Stop()
        {
            // The subscriptions stay in place, so device-change notifications still trigger polls
            // after Stop. Only the 60 s tick stops.
            if (!_disposed)
                _timer.Stop();
        }

        /// <summary>
        /// Check if a specific device GUID is currently present.
        /// Thread-safe snapshot read.
        /// </summary>
        /// <param name="id">Device instance GUID to check</param>
        /// <returns>true if device is in current snapshot; false otherwise</returns>
        public bool IsPresent(Guid id)
        {
            lock (_snapshotLock) 
                return _snapshot.Contains(id);
        }

        /// <summary>
        /// Get the last known snapshot of present device GUIDs.
        /// </summary>
        public IReadOnlyCollection<Guid> LastSnapshot
        {
            get
            {
                // Returns a copy, so callers can enumerate it without holding the lock.
                lock (_snapshotLock)
                    return new List<Guid>(_snapshot);
            }
        }

        /// <summary>
        /// Internal poll method that enumerates devices and detects changes.
        /// Runs on thread pool, logs and swallows exceptions.
        /// </summary>
        private void Poll()
        {
            // One-at-a-time guard: if a poll is already in progress, it polls again when it ends
            Interlocked.Exchange(ref _pollPending, 1);
            if (Interlocked.Exchange(ref _polling, 1) == 1)
                return;
            Interlocked.Exchange(ref _pollPending, 0);

            try
            {
                if (_disposed) return;

                var current = new HashSet<Guid>();
                bool changed;

                try
                {
                    // Lightweight presence poll: enumerate device GUIDs only.
                    // Run with a timeout guard so a hung USB device cannot stall the poll.
                    var task = Task.Run(() =>
                    {
                        using var enumerator = new DirectInputEnumerator();
                        return enumerator.EnumerateGuidsOnly();
                    });

                    // On timeout the enumeration task keeps running and its result is dropped. If
                    // the task faults, Wait throws, and the catch below handles it.
                    if (task.Wait(TimeSpan.FromSeconds(2)))
                        current = task.Result;
                    else
                    {
                        App.Logger?.LogWarning("DevicePresence", "DP-007", "Device enumeration timed out (2000ms) — keeping last snapshot", null, null);
                        // The snapshot is left as it was and no event fires. The finally block
                        // still clears _polling.
                        return;
                    }
                }
                catch (Exception enumErr)
                {
                    App.Logger?.LogWarning("DevicePresence", "DP-001", $"Failed to enumerate devices: {enumErr.Message}");
                    return;
                }

                lock (_snapshotLock)
                {
                    // Order does not matter in this comparison. The snapshot starts empty, so a
                    // first poll that finds no devices raises no event.
                    changed = !current.SetEquals(_snapshot);

                    if (changed)
                    {
                        _snapshot = current;
                    }
                }

                // Raised outside the lock, so dispatcher marshaling never happens while the lock
                // is held.
                if (changed && !_disposed)
                {
                    InvokeSnapshotChanged(current);
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError("DevicePresence", "DP-002", "Unexpected error in Poll()", ex);
            }
            finally
            {
                // Runs on every exit, including the early returns, so later polls are not locked
                // out.
                Interlocked.Exchange(ref _polling, 0);
                if (Interlocked.Exchange(ref _pollPending, 0) == 1 && !_disposed)
                    ThreadPool.QueueUserWorkItem(_ => Poll());
            }
        }

        /// <summary>
        /// Safely invoke the event on the UI thread via dispatcher marshaling.
        /// Skips delivery when the dispatcher is shutting down.
        /// </summary>
        private void InvokeSnapshotChanged(HashSet<Guid> snapshot)
        {
            // The handler gets its own list, taken before the hop to the UI thread.
            var snapshotCopy = new List<Guid>(snapshot);

            if (_disposed) return;

            try
            {
                // Safely check dispatcher state before attempting to invoke
                if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
                {
                    App.Logger?.LogVerbose("DevicePresence", "DP-003", "Dispatcher shutting down, skipping event");
                    return;
                }

                // Marshal event to UI thread
                _dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        try
                        {
                            // Checked again on the UI thread, because Dispose may run between
                            // queueing and delivery.
                            if (!_disposed)
                                SnapshotChanged?.Invoke(snapshotCopy);
                        }
                        catch (Exception ex)
                        {
                            // If one subscriber throws, subscribers after it in the delegate list
                            // are not called for this change.
                            App.Logger?.LogError("DevicePresence", "DP-004", "Error in SnapshotChanged event handler", ex);
                        }
                    }),
                    DispatcherPriority.Normal
                );
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("DevicePresence", "DP-005", $"Failed to invoke event on dispatcher: {ex.Message}");
            }
        }

        /// <summary>
        /// Dispose the watcher and release timer resources.
        /// Safe to call multiple times.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            // Set first, so already queued polls and dispatcher callbacks bail out.
            _disposed = true;

            // Unsubscribe FIRST so no handler fires Poll() on a watcher that's mid-Dispose.
            if (_hookedNotifier)
            {
                _hookedNotifier = false;
                try { DeviceChangeNotifier.Instance.DevicesChanged -= OnDeviceChangeNotified; } catch { }
                try { DirectInputEnumerator.DeviceListUpdated -= OnDeviceListUpdated; } catch { }
            }

            try
            {
                _timer.Stop();
                // A poll already running on the pool may still finish. It checks _disposed before
                // raising the event.
                _timer.Dispose();
            }
            catch (Exception ex)
            {
                App.Logger?.LogWarning("DevicePresence", "DP-006", $"Error disposing timer: {ex.Message}");
            }

            // Clear event subscribers
            SnapshotChanged = null;
        }
    }
}
