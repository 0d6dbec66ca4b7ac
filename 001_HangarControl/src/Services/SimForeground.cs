/*
 * Reports whether the foreground window belongs to one of a fixed set of simulator processes,
 * matched by process name ignoring case. It gets the foreground window and its owning process id
 * from Win32, and looks up the process name only when that id differs from the last one checked,
 * keeping one lock-guarded cached answer.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace HangarControl.Services;

public static class SimForeground
{
    private static readonly string[] SimProcessNames =
    {
        "DCS",
        "FlightSimulator",
        "FlightSimulator2024",
        "X-Plane"
    };

    private static readonly object _gate = new();
    /// <summary>
    /// Starts at 0, which can never produce a false cache hit, because a pid of 0 returns before
    /// the cache is read.
    /// </summary>
    private static uint _cachedPid;
    private static bool _cachedIsSim;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// True if foreground window belongs to DCS / MSFS / X-Plane.
    /// Caches positive/negative results while the same PID stays in front.
    /// </summary>
    public static bool IsSimInFront()
    {
        try
        {
            nint hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;

            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == 0) return false;

            lock (_gate)
            {
                if (pid == _cachedPid) return _cachedIsSim;
            }

            bool match = false;
            try
            {
                // If the process has already exited, this throws, and the catch stores false for
                // that pid.
                using var proc = Process.GetProcessById((int)pid);
                string name = proc.ProcessName;
                foreach (string sim in SimProcessNames)
                {
                    if (string.Equals(name, sim, StringComparison.OrdinalIgnoreCase))
                    {
                        match = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                match = false;
            }

            // Pid and result are written under one lock so that a reader never pairs one process's
            // id with another's answer.
            lock (_gate)
            {
                _cachedPid = pid;
                _cachedIsSim = match;
            }

            return match;
        }
        catch
        {
            return false;
        }
    }
}
