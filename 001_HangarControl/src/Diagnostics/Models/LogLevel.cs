/*
 * Severity levels with ascending underlying values, Trace 0 up to Critical 5.
 */
namespace HangarControl.Diagnostics.Models;

public enum LogLevel
{
    Trace,
    Verbose,
    Info,
    Warning,
    Error,
    Critical
}
