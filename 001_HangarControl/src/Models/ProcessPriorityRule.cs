using System;
using System.Diagnostics;

namespace HangarControl.Models;

/// <summary>
/// A process (by name, with or without .exe) and the priority class it is kept at, optionally
/// pinned to the CPU's large-cache cores.
/// </summary>
public class ProcessPriorityRule
{
    public string ProcessName { get; set; } = "";
    public ProcessPriorityClass Priority { get; set; } = ProcessPriorityClass.High;
    public bool PinToCacheCores { get; set; }

    public bool Matches(string processName)
        => !string.IsNullOrWhiteSpace(ProcessName)
           && string.Equals(StripExe(ProcessName.Trim()), StripExe(processName), StringComparison.OrdinalIgnoreCase);

    private static string StripExe(string name)
        => name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
}
