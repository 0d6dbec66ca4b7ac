using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace DCSExportManager.Services;

/// <summary>
/// Starts DCS Export Manager when Windows logs in, so the layout this program sets up comes back
/// without anyone having to open it.
///
/// It is created as a scheduled task rather than a Run-key entry, because a task can be
/// registered to run elevated (HighestAvailable) when it is registered from an elevated process.
/// A Run-key entry left over from earlier is still recognised, and is replaced by the task.
/// </summary>
public static class StartupTaskService
{
#if HANGARCONTROL
    // HangarControl links this file; its logon task and Run entry carry its own name.
    private const string TaskName = "HangarControl";
    private const string RunValueName = "HangarControl";
#else
    private const string TaskName = "DCS Export Manager";
    private const string RunValueName = "DCSExportManager";
#endif
    private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Handed to the launch this task starts, so a start that came from Windows can be
    /// told apart from one the user asked for.</summary>
    public const string AutoStartArg = "--autostart";

    /// <summary>Whether this start of the program is the logon task's, and not the user's.</summary>
    public static bool LaunchedAtLogon =>
        Environment.GetCommandLineArgs().Any(a => a.Equals(AutoStartArg, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Empty when the path is unknown, which Enable and SelfHeal treat as nothing to register.
    /// </summary>
    private static string ExePath => Environment.ProcessPath ?? "";

    /// <summary>
    /// This decides the task's RunLevel, so a HighestAvailable task can only come from a process
    /// for which this is true.
    /// </summary>
    private static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>True when the logon task exists or a Run-key entry is present.</summary>
    public static bool IsEnabled() => QueryTaskXml() is not null || HasRunEntry();

    /// <summary>Creates or repoints the logon task. Returns false with the reason in
    /// <paramref name="error"/> when Windows refused. Removes the Run-key entry afterwards, so
    /// there is only one place a launch is arranged.</summary>
    public static bool Enable(out string error)
    {
        error = "";
        var exe = ExePath;
        // The task would launch this exact path, so it has to exist.
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
        {
            error = "Could not find the running exe.";
            return false;
        }

        // IgnoreNew: a logon that overlaps a run already in progress doesn't start a second copy.
        const string ignoreNew = "IgnoreNew";

        // User name and paths pass through SecurityElement.Escape, so characters such as & or <
        // cannot break the XML. The command is quoted for paths with spaces, PT15S delays the
        // start 15 seconds after logon, and PT0S sets no run time limit.
        var xml =
$@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo><Description>Starts DCS Export Manager at logon so the display layout gets restored.</Description></RegistrationInfo>
  <Triggers>
    <LogonTrigger>
      <Enabled>true</Enabled>
      <UserId>{SecurityElement.Escape(WindowsIdentity.GetCurrent().Name)}</UserId>
      <Delay>PT15S</Delay>
    </LogonTrigger>
  </Triggers>
  <Principals>
    <Principal id=""Author"">
      <UserId>{SecurityElement.Escape(WindowsIdentity.GetCurrent().Name)}</UserId>
      <LogonType>InteractiveToken</LogonType>
      <RunLevel>{(IsElevated ? "HighestAvailable" : "LeastPrivilege")}</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>{ignoreNew}</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
    <StartWhenAvailable>true</StartWhenAvailable>
    <Priority>5</Priority>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>""{SecurityElement.Escape(exe)}""</Command>
      <Arguments>{AutoStartArg}</Arguments>
      <WorkingDirectory>{SecurityElement.Escape(Path.GetDirectoryName(exe) ?? "")}</WorkingDirectory>
    </Exec>
  </Actions>
</Task>";

        // schtasks reads the definition from a file path only, and a UTF-16 header means UTF-16
        // on disk.
        var path = Path.Combine(Path.GetTempPath(), "dcsem_startup_task.xml");
        try
        {
            File.WriteAllText(path, xml, Encoding.Unicode);
            // /F overwrites a task of the same name, and on a nonzero exit the schtasks output
            // becomes the error text.
            if (RunSchtasks($"/Create /TN \"{TaskName}\" /XML \"{path}\" /F", out var output) != 0)
            {
                error = output;
                return false;
            }
        }
        finally { try { File.Delete(path); } catch { } }

        // The Run entry goes only after the task exists, so a failed create leaves the old
        // arrangement working.
        RemoveRunEntry();
        return true;
    }

    public static bool Disable(out string error)
    {
        error = "";
        // The Run entry is removed first, so it is gone even when deleting the task fails.
        RemoveRunEntry();
        // A failed query counts as no task.
        if (QueryTaskXml() is null) return true;          // already off

        if (RunSchtasks($"/Delete /TN \"{TaskName}\" /F", out var output) != 0)
        {
            error = output + "\n\nIf this task was made while running as administrator, run " +
                            "DCS Export Manager as administrator to turn it off.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Keeps the arrangement pointed at the exe that is actually running. A task keeps its old
    /// path after the program has been moved, so at startup a task that points elsewhere is
    /// re-registered, as is one registered unelevated when this process is elevated. A Run-key
    /// entry is replaced by the task. Enable() is add-or-modify (/F), so repeating it is harmless.
    /// </summary>
    public static void SelfHeal()
    {
        try
        {
            var exe = ExePath;
            if (string.IsNullOrEmpty(exe)) return;

            // A development build under bin\ is left alone, so the task never points at a
            // build output folder.
            if (exe.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}",
                              StringComparison.OrdinalIgnoreCase))
                return;

            // A Run-key entry is turned into the logon task.
            if (HasRunEntry())
            {
                // The result is ignored; if this fails, Enable keeps the Run entry and the next
                // start tries again.
                Enable(out _);
                return;
            }

            var xml = QueryTaskXml();
            if (xml is null) return;

            // The path is searched in escaped form, because that is how it appears in the task
            // XML.
            var mismatch = xml.IndexOf(SecurityElement.Escape(exe),
                                       StringComparison.OrdinalIgnoreCase) < 0;
            // This only raises the run level; a HighestAvailable task is left alone when this
            // process is not elevated.
            var elevationLeftOpen = IsElevated && xml.Contains(
                "LeastPrivilege", StringComparison.OrdinalIgnoreCase);

            if (mismatch || elevationLeftOpen)
                Enable(out _);
        }
        catch { }   // never block startup over housekeeping
    }

    // ----------------------------------------------------------------------- task + Run key helpers

    private static string? QueryTaskXml()
    {
        try
        {
            // Exit code 0 only when the task exists, and its output is then the task's XML.
            return RunSchtasks($"/Query /TN \"{TaskName}\" /XML", out var xml) == 0 ? xml : null;
        }
        catch { return null; }
    }

    private static bool HasRunEntry()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
        // Only the presence of the value is checked, not what it points at.
        return key?.GetValue(RunValueName) is not null;
    }

    private static void RemoveRunEntry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            key?.DeleteValue(RunValueName, false);
        }
        catch { }
    }

    private static int RunSchtasks(string args, out string output)
    {
        var info = new ProcessStartInfo("schtasks.exe", args)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(info)!;
        // stderr is drained asynchronously while stdout is read, so a full pipe on either side
        // cannot stall schtasks.
        var stderr = process.StandardError.ReadToEndAsync();
        var stdout = process.StandardOutput.ReadToEnd();
        // stdout has already been read to its end by here, so this wait is normally short.
        process.WaitForExit(10000);
        output = (stdout + stderr.Result).Trim();
        return process.ExitCode;
    }
}
