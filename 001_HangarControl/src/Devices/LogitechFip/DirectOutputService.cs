using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Interfaces;
using Microsoft.Win32;

namespace HangarControl.Devices.LogitechFip;

/// Asks about the Logitech driver's own DirectOutput service and lets the user start it.
/// While it's off the panel stays dark.
public static class DirectOutputService
{
    // ---- the SCM, directly (advapi32 only) ----

    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint SERVICE_STOPPED = 0x0001;
    private const uint SERVICE_STOP_PENDING = 0x0003;

    /// <summary>
    /// QueryServiceStatus fills this by position, so the seven fields must keep this order and all
    /// stay 32-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string machine, string database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, out SERVICE_STATUS status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// The names the service may be installed under
    private static readonly string[] Names = { "SaiDOutput", "DirectOutput" };

    /// What the service is called on this PC, or null if this isn't a Logitech driver PC at
    /// all. Callers use this rather than baking in one spelling.
    public static string InstalledName()
    {
        foreach (string candidate in Names)
        {
            // QueryRaw also returns null when the service manager or the status can't be read, so
            // a service this process can't query is treated as not installed.
            if (QueryRaw(candidate) is not null) return candidate;
        }
        return null;
    }

    public static DirectOutputServiceState Query()
    {
        foreach (string candidate in Names)
        {
            uint? state = QueryRaw(candidate);
            // A name that can't be queried is skipped; the first name that answers decides the
            // state.
            if (state is not { } raw) continue;
            // A service that is stopping counts as stopped; any other state the manager reports,
            // paused or start pending included, counts as Running.
            if (raw is SERVICE_STOPPED or SERVICE_STOP_PENDING)
                return StartType(candidate) == 4
                    ? DirectOutputServiceState.Disabled : DirectOutputServiceState.Stopped;
            return DirectOutputServiceState.Running;
        }
        return DirectOutputServiceState.NotInstalled;
    }

    private static uint? QueryRaw(string name)
    {
        // Both handles start at zero so the finally block closes only what was actually opened,
        // service before manager.
        IntPtr manager = IntPtr.Zero, service = IntPtr.Zero;
        try
        {
            // Connect access is enough to open a service for status and doesn't need admin.
            manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (manager == IntPtr.Zero) return null;
            service = OpenService(manager, name, SERVICE_QUERY_STATUS);
            if (service == IntPtr.Zero) return null;
            return QueryServiceStatus(service, out SERVICE_STATUS status)
                ? status.dwCurrentState : null;
        }
        catch { return null; }
        finally
        {
            if (service != IntPtr.Zero) CloseServiceHandle(service);
            if (manager != IntPtr.Zero) CloseServiceHandle(manager);
        }
    }

    /// 2 auto, 3 manual, 4 disabled. Read from the registry: QueryServiceConfig needs a lot
    /// more marshalling than this answer is worth, and that hive is world-readable.
    private static int StartType(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + name);
            // A missing key or a non-integer Start value gives 0, which never equals 4, so Query
            // then reports Stopped rather than Disabled.
            return key?.GetValue("Start") is int value ? value : 0;
        }
        catch { return 0; }
    }

    /// Turns the service on now; a disabled one is set to manual start first. Null if it's
    /// running at the end; otherwise says what happened.
    public static string Start()
    {
        var name = InstalledName();
        if (name is null)
            return "The Saitek DirectOutput service isn't installed. Reinstall Logitech's Flight Instrument Panel driver.";

        // True only when the service is disabled; sc config then sets it to demand start before
        // net start runs.
        bool manual = StartType(name) == 4;
        // Resetting the start type and starting the service need admin, so this runs
        // through runas, which is what gives the UAC prompt.
        string command = manual
            ? $"/c sc config {name} start= demand & net start {name}"
            : $"/c net start {name}";
        try
        {
            // The runas verb only works with UseShellExecute true.
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", command)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            });
            // Nothing here checks the exit code - the caller asks Query() whether it took -
            // so don't wait longer than 20 seconds.
            process?.WaitForExit(20000);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Declined the UAC prompt - nothing else went wrong, just nothing changed.
            return "Windows didn't get permission to start the service, so it's still stopped.";
        }
        catch (Exception ex)
        {
            // Any other failure to launch is logged, and the service's state isn't checked again.
            App.Logger?.LogWarning("DirectOutputService", "DOS-W001", $"Could not start {name}: {ex.Message}");
            return "The Saitek DirectOutput service couldn't be started. " +
                   "Start it in Windows Services (services.msc).";
        }

        // Checked again rather than read from the exit code; if the 20-second wait ran out while
        // the service was still starting, this returns a message even if it comes up later.
        return Query() == DirectOutputServiceState.Running ? null
            : "The Saitek DirectOutput service didn't start. Start it in Windows Services " +
              "(services.msc), and if it won't run there, reinstall Logitech's Flight " +
              "Instrument Panel driver.";
    }
}

public enum DirectOutputServiceState
{
    /// <summary>
    /// Also what Query returns when the service manager can't be opened, since every name then
    /// fails to query.
    /// </summary>
    NotInstalled,
    Running,
    /// Stopped with Start type 4 - it won't come back after a reboot on its own.
    Disabled,
    /// Stopped, but may start again on its own when something needs it.
    Stopped
}
