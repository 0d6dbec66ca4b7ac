using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DCSExportManager.Services;

/// <summary>
/// Keeps the display topology pinned to the default profile.
///
/// <para>Design:
///  - Evaluate on two timers: a 1.5s debounce after a display-settings change, and a 10s
///    safety-net poll that catches topology changes that raise no display-settings event.</para>
///  - Suppress our own change events in two ways: a settle window held after ApplyProfile,
///    plus an external-change bracket (BeginExternalChange/EndExternalChange) held by the
///    mode switchers for the whole sequence they drive. While a bracket is open the guard
///    does not apply anything; when it closes, the new layout becomes the default.</para>
///  - Bound loops with attempt-storm detection: if the profile keeps failing to stick,
///    stop hammering and back off.</para>
/// </summary>
public class DisplayGuardService : IDisposable
{
    /// <summary>
    /// Created lazily on first access to Instance; Dispose stops the guard but keeps this
    /// reference.
    /// </summary>
    private static DisplayGuardService? _instance;

    private readonly DisplayProfileService _profileService = new();
    private readonly DisplayProfileStore _store = new();

    private DispatcherTimer? _debounceTimer;
    private DispatcherTimer? _settleTimer;
    private DispatcherTimer? _safetyNetTimer;
    private DispatcherTimer? _cooldownTimer;
    /// <summary>
    /// True from the start of an apply until the settle timer fires; both the event handler and
    /// Evaluate skip while it is set.
    /// </summary>
    private bool _isApplying;
    private bool _isRunning;
    /// <summary>
    /// Nesting count of open BeginExternalChange brackets; only the outermost EndExternalChange
    /// adopts the layout.
    /// </summary>
    private int _externalChangeDepth;

    /// <summary>
    /// UTC times of repairs still inside the rolling window; older entries are pruned on each new
    /// attempt.
    /// </summary>
    private readonly List<DateTime> _recentAttempts = [];
    private bool _inCooldown;

    private const int DebounceMs = 1500;
    private const int SettleMs = 2000;
    private const int SafetyNetMs = 10000;
    /// <summary>
    /// At most 4 repairs per rolling 60s; a fifth triggers 120s of cooldown, during which both the
    /// event and the poll are ignored.
    /// </summary>
    private const int MaxAttemptsPerWindow = 4;
    private const int AttemptWindowSeconds = 60;
    private const int CooldownSeconds = 120;

    public event Action<string>? StatusChanged;

    public bool IsRunning => _isRunning;

    public static DisplayGuardService Instance => _instance ??= new DisplayGuardService();

    public void Start()
    {
        if (_isRunning) return;

        _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DebounceMs) };
        _debounceTimer.Tick += DebounceTimer_Tick;

        _settleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SettleMs) };
        _settleTimer.Tick += SettleTimer_Tick;

        _safetyNetTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SafetyNetMs) };
        _safetyNetTimer.Tick += SafetyNetTimer_Tick;

        _cooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(CooldownSeconds) };
        _cooldownTimer.Tick += CooldownTimer_Tick;

        // SystemEvents.DisplaySettingsChanged marshals onto the dispatcher thread,
        // so handlers here are safe to touch WPF timers directly.
        SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
        _safetyNetTimer.Start();
        _isRunning = true;
        StatusChanged?.Invoke("Display guard running");
    }

    public void Stop()
    {
        if (!_isRunning) return;

        SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
        _debounceTimer?.Stop();
        _settleTimer?.Stop();
        _safetyNetTimer?.Stop();
        _cooldownTimer?.Stop();
        _isRunning = false;
        _isApplying = false;
        // Reset the backoff so a later Start begins with a full attempt budget.
        _inCooldown = false;
        _recentAttempts.Clear();
        StatusChanged?.Invoke("Display guard stopped");
    }

    private void SystemEvents_DisplaySettingsChanged(object? sender, EventArgs e)
    {
        if (_isApplying) return;
        if (_inCooldown) return;
        // Restarting instead of just starting collapses a burst of change events into one
        // evaluation 1.5s after the last one.
        _debounceTimer?.Stop();
        _debounceTimer?.Start();
    }

    private void DebounceTimer_Tick(object? sender, EventArgs e)
    {
        // One-shot: each debounce runs Evaluate once.
        _debounceTimer?.Stop();
        Evaluate();
    }

    private void SafetyNetTimer_Tick(object? sender, EventArgs e)
    {
        // This poll catches topology changes that arrive without a display-settings event.
        if (_isApplying) return;
        if (_inCooldown) return;
        Evaluate();
    }

    private void CooldownTimer_Tick(object? sender, EventArgs e)
    {
        _cooldownTimer?.Stop();
        _inCooldown = false;
        // Clearing the history gives a full budget of attempts after the pause.
        _recentAttempts.Clear();
        StatusChanged?.Invoke("Display guard resumed after cooldown");
    }

    private void SettleTimer_Tick(object? sender, EventArgs e)
    {
        _settleTimer?.Stop();
        _isApplying = false;
    }

    private void Evaluate()
    {
        if (_isApplying) return;
        if (_inCooldown) return;
        // A switcher has a bracket open; don't apply against a transient device list.
        if (_externalChangeDepth > 0) return;

        var profile = _store.GetDefault();
        if (profile is null) return;
        // An empty profile has nothing to enforce, and ApplyProfile would only report that no
        // displays are connected.
        if (profile.Displays.Count == 0) return;

        try
        {
            if (_profileService.MatchesProfile(profile)) return;
        }
        catch (Exception ex)
        {
            // A failed check is reported but does not use up an attempt.
            StatusChanged?.Invoke($"Display guard check failed: {ex.Message}");
            return;
        }

        // Only mismatches reach this point, so a layout that holds never uses up the budget.
        if (!RegisterAttempt())
        {
            _inCooldown = true;
            _cooldownTimer?.Stop();
            // Stop then Start restarts the full cooldown interval.
            _cooldownTimer?.Start();
            StatusChanged?.Invoke(
                $"Display guard backed off — {MaxAttemptsPerWindow} repairs did not stick. " +
                $"Retrying in {CooldownSeconds}s.");
            return;
        }

        // Set before the call so the change events it raises are ignored; it stays set even when
        // the apply fails, until the settle timer clears it.
        _isApplying = true;
        try
        {
            var ok = _profileService.ApplyProfile(profile, out var message);
            StatusChanged?.Invoke(ok ? $"Display guard: {message}" : $"Display guard failed: {message}");
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"Display guard error: {ex.Message}");
        }
        finally
        {
            // Hold the flag through the settle window so our own SetDisplayConfig
            // notification (arriving some time after the API call returns) doesn't
            // schedule another apply and ping-pong us into the backoff.
            _settleTimer?.Stop();
            _settleTimer?.Start();
        }
    }

    private bool RegisterAttempt()
    {
        var now = DateTime.UtcNow;
        // Strict > keeps an attempt exactly 60s old inside the window. Example: repairs at 0s,
        // 10s, 20s and 30s leave no room at 40s, so that call returns false and is not recorded.
        _recentAttempts.RemoveAll(t => (now - t).TotalSeconds > AttemptWindowSeconds);
        if (_recentAttempts.Count >= MaxAttemptsPerWindow)
            return false;
        _recentAttempts.Add(now);
        return true;
    }

    /// <summary>
    /// Hold the guard off for the whole duration of a display-mode switch. No repair is
    /// applied until the outer caller closes the bracket with <see cref="EndExternalChange"/>.
    /// </summary>
    public void BeginExternalChange()
    {
        _externalChangeDepth++;
        // Drops a debounce already queued by events from before the bracket opened.
        _debounceTimer?.Stop();
    }

    /// <summary>
    /// Close a bracket opened by <see cref="BeginExternalChange"/>. When the outermost
    /// bracket closes, the current layout is captured and saved as the default profile,
    /// so the guard enforces the new layout instead of reverting it.
    /// </summary>
    public void EndExternalChange()
    {
        // Clamped at zero so an extra End without a Begin cannot leave the depth negative, which
        // would stop the next Begin from holding the guard off.
        if (_externalChangeDepth > 0)
            _externalChangeDepth--;

        if (_externalChangeDepth > 0)
            return;

        // Drops debounces queued during the switch; the captured layout becomes the new baseline
        // instead.
        _debounceTimer?.Stop();

        try
        {
            var current = _store.GetDefault();
            // Without a default profile there is nothing to adopt into.
            if (current is null) return;

            // Captured under the default's name so SaveProfile replaces that entry rather than
            // adding a second default.
            var adopted = _profileService.CaptureProfile(current.Name);
            // An empty capture leaves the saved profile unchanged.
            if (adopted.Displays.Count == 0) return;

            // Displays that are not connected right now keep their saved entry; a live
            // primary takes precedence over a saved one.
            bool hasPrimary = adopted.Displays.Any(d => d.IsPrimary);
            foreach (var old in current.Displays)
            {
                if (adopted.Displays.Any(d => d.StableKey == old.StableKey)) continue;
                // Keeps a single primary when a live monitor already holds it.
                if (hasPrimary) old.IsPrimary = false;
                adopted.Displays.Add(old);
            }

            adopted.IsDefault = true;
            _store.SaveProfile(adopted);
            // The adopted layout starts with a fresh repair budget.
            _recentAttempts.Clear();
            // Adoption happens even while the guard is stopped; only the status message depends on
            // running.
            if (_isRunning)
                StatusChanged?.Invoke("Display guard adopted the new layout");
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"Display guard could not adopt the new layout: {ex.Message}");
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
