/*
 * Validation issue severities in ascending order: Info, Warning, Error.
 */
namespace HangarControl.Models.ModsHangar;

public enum IssueSeverity
{
    Info,
    Warning,
    Error
}
