using System;

namespace HangarControl.Services.Caching;

/// <summary>
/// Non-generic base interface enabling CacheManager to iterate and control
/// all cache services regardless of their Entry type.
/// </summary>
internal interface ICacheService
{
    string CacheName { get; }
    bool IsLoaded { get; }
    DateTime LastRefreshTime { get; }
    void Initialize();
    void Refresh();
    /// <summary>
    /// Clear and Refresh are separate calls, so emptying a cache does not imply reloading it.
    /// </summary>
    void Clear();
    string GetDiagnostics();
}
