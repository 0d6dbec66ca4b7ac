namespace SimMonitor.Models;

/// <summary>
/// Kind of simulator value or coded event a variable refers to.
/// </summary>
public enum VariableType
{
    LVar,
    SimVar,
    BEvent,     // B-code events
    HEvent      // H-code events
}
