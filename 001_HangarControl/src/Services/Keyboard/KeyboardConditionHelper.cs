/*
 * Decides whether a device counts as a keyboard by finding it in the active profile's device list
 * and checking whether its display name contains "Keyboard", ignoring case; it also reports
 * whether a virtual key is held and gives each key a short label. IsKeyboardDevice never blocks:
 * it answers from a shared cache, or returns false and starts at most one background resolve.
 * IsKeyboardDeviceSync resolves on the calling thread instead. Both share the lock, the result
 * cache, the pending set and the probe time, and InvalidateCache empties the cache so the next
 * check resolves again.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using HangarControl.Devices.Keyboard;
using HangarControl.Services.Caching;
using Key = System.Windows.Input.Key;

namespace HangarControl.Services.Keyboard;

/// <summary>
/// Shared gate: keyboard switch conditions only apply to devices named like keyboards.
/// </summary>
public static class KeyboardConditionHelper
{
    public static bool IsKeyboardName(string displayName)
    {
        return !string.IsNullOrWhiteSpace(displayName)
            && displayName.IndexOf("Keyboard", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Resolves against the active profile's device list.
    // Cached per device after the first resolve; unresolved devices are
    // probed off-thread at most once every five seconds.
    private static readonly object _gate = new();
    /// <summary>
    /// Holds both true and false answers, but only for devices found in the profile; devices that
    /// were not found are never stored, so they are looked up again later.
    /// </summary>
    private static readonly Dictionary<Guid, bool> _resolved = new();
    /// <summary>
    /// Devices with a background resolve in flight; checks for them return false rather than
    /// starting a second resolve.
    /// </summary>
    private static readonly HashSet<Guid> _pending = new();
    /// <summary>
    /// One value for all devices: a probe for any device delays the next probe for every other
    /// uncached device.
    /// </summary>
    private static long _nextMissProbeTicks;

    public static bool IsKeyboardDevice(Guid deviceId)
    {
        if (deviceId == Guid.Empty)
            return false;
        lock (_gate)
        {
            if (_resolved.TryGetValue(deviceId, out var hit))
                return hit;
            if (_pending.Contains(deviceId))
                return false;

            var now = DateTime.UtcNow.Ticks;
            if (now < _nextMissProbeTicks)
                return false;
            // A tick is 100 ns, so 50,000,000 ticks is five seconds. Example: device A is probed
            // at time t; a check for device B at t+2 s returns false and starts no probe until t+5
            // s.
            _nextMissProbeTicks = now + 50000000L;
            _pending.Add(deviceId);
        }

        // The result is not handed back here. The caller gets false this time and sees the cached
        // answer on a later call, once Resolve has stored it.
        _ = Task.Run(() =>
        {
            try
            {
                Resolve(deviceId);
            }
            catch
            {
            }
            finally
            {
                // Removed in finally so that a resolve that throws still lets a later check probe
                // the device again.
                lock (_gate) { _pending.Remove(deviceId); }
            }
        });
        return false;
    }

    public static bool IsKeyboardDeviceSync(Guid deviceId)
    {
        if (deviceId == Guid.Empty)
            return false;
        lock (_gate)
        {
            if (_resolved.TryGetValue(deviceId, out var cached))
                return cached;
        }
        // Runs outside the lock and blocks the caller for the profile and device lookup. It
        // ignores the pending set and the probe throttle.
        return Resolve(deviceId);
    }

    /// <summary>
    /// An exception while loading the profile or devices is swallowed. That case, a missing active
    /// profile and an unknown device all return false without caching anything.
    /// </summary>
    private static bool Resolve(Guid deviceId)
    {
        bool found = false;
        bool kb = false;
        try
        {
            var profile = new ProfileStore().GetActiveProfile();
            if (profile != null)
            {
                var devs = DeviceConfigCache.Instance.GetDevices(profile.Id);
                foreach (var dev in devs)
                {
                    if (dev.Id == deviceId)
                    {
                        found = true;
                        kb = IsKeyboardName(dev.DisplayName);
                        break;
                    }
                }
            }
        }
        catch
        {
        }

        if (found)
        {
            lock (_gate)
            {
                _resolved[deviceId] = kb;
            }
        }

        return kb;
    }

    /// <summary>
    /// Drops the cached results so the next check sees renamed devices.
    /// </summary>
    public static void InvalidateCache()
    {
        lock (_gate)
        {
            _resolved.Clear();
            // Resetting the probe time lets the next uncached check probe at once instead of
            // waiting out the five seconds.
            _nextMissProbeTicks = 0;
        }
    }

    /// <summary>
    /// Whether a key is held, by virtual key code.
    /// </summary>
    public static bool IsKeyHeld(int vkCode)
    {
        // Codes outside 1 to 254 return false before any lookup.
        if (vkCode <= 0 || vkCode > 254)
            return false;

        // A key reported down here counts as held without asking the OS. Otherwise the high bit
        // 0x8000 of GetAsyncKeyState means the key is down at the time of the call, and an interop
        // failure counts as not held.
        if (KeyboardProvider.IsPhysicallyDown(vkCode))
            return true;

        try
        {
            return (GetAsyncKeyState(vkCode) & 0x8000) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fixed codes match first, then ranges derive the label from the code. For example, 0x74 (116)
    /// gives F5 because 116 - 0x6F is 5, 0x63 gives NP3, and 0x41 gives "A". 106 to 111 stay with
    /// their fixed arms because the numpad digit range ends at 0x69.
    /// </summary>
    public static string GetKeyLabel(int vkCode) => vkCode switch
    {
        8 => "Backspace",
        9 => "Tab",
        13 => "Enter",
        19 => "Pause",
        20 => "Caps",
        27 => "Esc",
        32 => "Space",
        33 => "PgUp",
        34 => "PgDn",
        35 => "End",
        36 => "Home",
        37 => "Left",
        38 => "Up",
        39 => "Right",
        40 => "Down",
        44 => "PrtSc",
        45 => "Ins",
        46 => "Del",
        91 => "Win",
        92 => "RWin",
        93 => "Menu",
        106 => "NP*",
        107 => "NP+",
        109 => "NP-",
        110 => "NP.",
        111 => "NP/",
        144 => "NumLock",
        145 => "ScrLk",
        160 => "LShift",
        161 => "RShift",
        162 => "LCtrl",
        163 => "RCtrl",
        164 => "LAlt",
        165 => "RAlt",
        186 => ";",
        187 => "=",
        188 => ",",
        189 => "-",
        190 => ".",
        191 => "/",
        192 => "`",
        219 => "[",
        220 => "\\",
        221 => "]",
        222 => "'",
        _ when vkCode is >= 0x30 and <= 0x39 => ((char)vkCode).ToString(),   // 0-9
        _ when vkCode is >= 0x41 and <= 0x5A => ((char)vkCode).ToString(),   // A-Z
        _ when vkCode is >= 0x60 and <= 0x69 => $"NP{vkCode - 0x60}",        // Num0-9
        _ when vkCode is >= 0x70 and <= 0x87 => $"F{vkCode - 0x6F}",         // F1-F24
        _ =>
            // fall back to WPF's key name where the VK maps cleanly
            VkToKeyNameOrNumeric(vkCode)
    };

    /// <summary>
    /// Codes that WPF maps to Key.None, or that make the lookup throw, are shown as "VK" followed
    /// by the number.
    /// </summary>
    private static string VkToKeyNameOrNumeric(int vkCode)
    {
        try
        {
            var key = KeyInterop.KeyFromVirtualKey(vkCode);
            if (key != Key.None)
                return key.ToString();
        }
        catch { }
        return $"VK {vkCode}";
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
}
