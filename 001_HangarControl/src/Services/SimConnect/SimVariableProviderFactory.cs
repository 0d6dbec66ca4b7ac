using HangarControl.Services.XPlane;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.SimConnect;

/// <summary>
/// Factory for creating the appropriate simulator variable provider based on connection type
/// </summary>
public static class SimVariableProviderFactory
{
    /// <summary>
    /// Gets the appropriate simulator variable provider based on current connection
    /// </summary>
    public static ISimVariableProvider GetProvider()
    {
        // X-Plane is checked first, so when both simulators are connected the X-Plane provider is
        // returned.
        var xplaneService = XPlaneService.Instance;
        // A null Instance counts as not connected.
        if (xplaneService?.IsConnected == true)
        {
            return new XPlaneVariableProvider(xplaneService);
        }

        var simConnectService = SimConnectService.Instance;
        if (simConnectService?.IsConnected == true)
        {
            // Detect MSFS version
            var msfsVersion = DetectMsfsVersion(simConnectService);
            if (msfsVersion == MsfsVersion.Msfs2024)
            {
                return new Msfs2024VariableProvider(simConnectService);
            }
            // Reached for both a detected 2020 and an undetermined version.
            return new Msfs2020VariableProvider(simConnectService);
        }

        // Default to MSFS 2020 provider
        return new Msfs2020VariableProvider(SimConnectService.Instance);
    }

    /// <summary>
    /// Attempts to detect MSFS version from the application name
    /// </summary>
    private static MsfsVersion DetectMsfsVersion(SimConnectService simConnect)
    {
        // Try to detect from application name
        try
        {
            var appName = simConnect.GetApplicationName();
            // A null or empty name skips matching and falls through to the 2020 default below. Any
            // name containing "2024", in any case (e.g. "Flight Simulator 2024"), selects 2024.
            // Every other non-empty name selects 2020.
            if (!string.IsNullOrEmpty(appName))
            {
                // Check for 2024 indicators
                if (appName.Contains("2024", StringComparison.OrdinalIgnoreCase) ||
                    appName.Contains("MSFS2024", StringComparison.OrdinalIgnoreCase))
                {
                    App.Logger?.LogVerbose("SimVarProviderFactory", "SVPF-001", $"Detected MSFS 2024 from app name: {appName}");
                    return MsfsVersion.Msfs2024;
                }

                // Default to 2020
                App.Logger?.LogVerbose("SimVarProviderFactory", "SVPF-002", $"Detected MSFS 2020 from app name: {appName}");
                return MsfsVersion.Msfs2020;
            }
        }
        catch (Exception ex)
        {
            // An error while reading the name is logged and mapped to 2020, so detection never
            // makes GetProvider throw.
            App.Logger?.LogWarning("SimVarProviderFactory", "SVPF-W002", $"Error detecting MSFS version: {ex.Message}, defaulting to MSFS 2020");
            return MsfsVersion.Msfs2020;
        }

        // Default to MSFS 2020 if detection fails
        App.Logger?.LogWarning("SimVarProviderFactory", "SVPF-W001", "Could not detect MSFS version, defaulting to MSFS 2020");
        return MsfsVersion.Msfs2020;
    }

    private enum MsfsVersion
    {
        Msfs2020,
        Msfs2024
    }
}
