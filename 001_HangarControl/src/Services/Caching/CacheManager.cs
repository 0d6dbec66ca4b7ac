using System;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.Caching
{
    /// <summary>
    /// Abstract base for all cache managers in the application.
    /// Provides common refresh/clear patterns and change notification.
    /// </summary>
    internal abstract class CacheManager : ICacheService, INotifyDataChanged
    {
        /// <summary>
        /// The logger is read once when the type initializes. If App.Logger is null then, every
        /// cache stays silent.
        /// </summary>
        private static readonly ILogService? _log = App.Logger;
        private readonly object _lock = new();
        /// <summary>
        /// The field is volatile, but the property still locks so that IsLoaded and LastRefreshTime
        /// are read consistently with each other.
        /// </summary>
        private volatile bool _isLoaded;
        private DateTime _lastRefreshTime = DateTime.MinValue;
        private const string MODULE_ID = nameof(CacheManager);

        /// <summary>Name of this cache (for logging purposes).</summary>
        public abstract string CacheName { get; }

        /// <summary>When the cache was last refreshed (UTC).</summary>
        public DateTime LastRefreshTime
        {
            get { lock (_lock) { return _lastRefreshTime; } }
            protected set { lock (_lock) { _lastRefreshTime = value; } }
        }

        /// <summary>Whether the cache currently contains data.</summary>
        public bool IsLoaded
        {
            get { lock (_lock) { return _isLoaded; } }
            protected set { lock (_lock) { _isLoaded = value; } }
        }

        /// <summary>Event fired when cache data changes.</summary>
        public event EventHandler? DataChanged;

        /// <inheritdoc />
        public void Initialize()
        {
            // LoadFromSource runs under this lock. Derived code may lock SyncLock again on the
            // same thread, since Monitor locks are reentrant.
            lock (_lock)
            {
                try
                {
                    _log?.LogVerbose(MODULE_ID, "CACHE-INIT-" + CacheName, $"Initializing {CacheName}...");
                    // Initialize does not raise DataChanged. Only Refresh and Clear do.
                    LoadFromSource();
                    _isLoaded = true;
                    _lastRefreshTime = DateTime.UtcNow;
                    _log?.LogVerbose(MODULE_ID, "CACHE-READY-" + CacheName, $"{CacheName} initialized successfully. {GetDiagnostics()}");
                }
                catch (Exception ex)
                {
                    _log?.LogError(MODULE_ID, "CACHE-FAIL-" + CacheName, $"Failed to initialize {CacheName}", ex);
                    _isLoaded = false;
                    // The exception is rethrown after IsLoaded is set to false, so callers must
                    // handle the failure.
                    throw;
                }
            }
        }

        /// <inheritdoc />
        public void Refresh()
        {
            lock (_lock)
            {
                try
                {
                    _log?.LogVerbose(MODULE_ID, "CACHE-REFRESH-" + CacheName, $"Refreshing {CacheName}...");
                    // Refresh never sets IsLoaded. On failure the warning is logged, and
                    // LastRefreshTime and the event are left untouched.
                    LoadFromSource();
                    _lastRefreshTime = DateTime.UtcNow;
                    OnDataChanged();
                    _log?.LogVerbose(MODULE_ID, "CACHE-REFRESHED-" + CacheName, $"{CacheName} refreshed. {GetDiagnostics()}");
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(MODULE_ID, "CACHE-REFRESH-FAIL-" + CacheName, $"Failed to refresh {CacheName}", ex);
                }
            }
        }

        /// <inheritdoc />
        public void Clear()
        {
            lock (_lock)
            {
                _log?.LogVerbose(MODULE_ID, "CACHE-CLEAR-" + CacheName, $"Clearing {CacheName}...");
                ClearCache();
                _isLoaded = false;
                _lastRefreshTime = DateTime.MinValue;
                // Handlers run synchronously on this thread while the lock is held. A handler that
                // waits on another thread which needs this lock will block forever.
                OnDataChanged();
                _log?.LogVerbose(MODULE_ID, "CACHE-CLEARED-" + CacheName, $"{CacheName} cleared.");
            }
        }

        /// <inheritdoc />
        public abstract string GetDiagnostics();

        /// <summary>Fires DataChanged event to notify subscribers.</summary>
        protected void OnDataChanged()
        {
            DataChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Load cache data from its source. Called by Initialize/Refresh (inside lock).</summary>
        protected abstract void LoadFromSource();

        /// <summary>Clear cache data. Called by Clear (inside lock).</summary>
        protected abstract void ClearCache();

        /// <summary>The lock object for derived classes to use. Use in: <c>lock (SyncLock) { ... }</c></summary>
        protected object SyncLock => _lock;
    }
}
