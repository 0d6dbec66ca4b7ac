using System.Collections.Generic;
using System.Threading.Tasks;

namespace HangarControl.Services.SimConnect;

/// <summary>
/// Common read-only abstraction over a running flight simulator's named variables, which lets
/// the per-panel template selection and the variable-reference picker stay simulator-agnostic.
/// </summary>
public interface ISimVariableProvider
{
    /// <summary>e.g. "MSFS 2020", "X-Plane" — shown in the picker's source dropdown.</summary>
    string SimulatorName { get; }

    bool IsConnected { get; }

    /// <summary>
    /// The list holds variable names, to be used with GetLVarValueAsync and
    /// GetLVarValuesBatchAsync.
    /// </summary>
    Task<List<string>> GetAvailableLVarsAsync();

    /// <summary>SimVars only — headings, airspeeds, altitudes.</summary>
    Task<List<SimVarInfo>> GetAvailableSimVarsAsync();

    Task<List<string>> GetAvailableBVarsAsync();

    Task<List<string>> GetAvailableHEventsAsync();

    Task<double> GetLVarValueAsync(string lvarName);

    /// <summary>
    /// A SimVar is read in the units given, so the same name can return different numbers for
    /// different units.
    /// </summary>
    Task<double> GetSimVarValueAsync(string simVarName, string units);

    Task<double> GetBVarValueAsync(string bvarName);

    /// <summary>
    /// The result is keyed by variable name, one entry per name asked for.
    /// </summary>
    Task<Dictionary<string, double>> GetLVarValuesBatchAsync(List<string> lvarNames);

    /// <summary>
    /// Bulk-reads many SimVars in one pass.
    /// </summary>
    Task<Dictionary<string, double>> GetSimVarValuesBatchAsync(List<(string Name, string Units)> simVars);
}
