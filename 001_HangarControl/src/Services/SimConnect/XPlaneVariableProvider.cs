/*
 * Adapts an X-Plane connection to the simulator-neutral variable provider interface, so callers
 * can list and read variables without knowing which simulator is attached. Variable lists come
 * from XPlaneCommandCatalog. Data-ref entries become SimVarInfo records, and command entries stand
 * in for H: events. Single and batch reads go through the shared XPlaneService one DataRef at a
 * time. LVar and BVar members return empty or zero results, and failures become empty lists, zeros
 * or missing keys rather than exceptions.
 */
using HangarControl.Diagnostics.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HangarControl.Services.XPlane;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// X-Plane implementation of <see cref="ISimVariableProvider"/>.
    /// Reads DataRef values from X-Plane.
    /// </summary>
    public class XPlaneVariableProvider : ISimVariableProvider
    {
        private readonly XPlaneService _xplaneService;

        public string SimulatorName => "X-Plane";

        public bool IsConnected => _xplaneService?.IsConnected ?? false;

        public XPlaneVariableProvider(XPlaneService xplaneService)
        {
            // Null is rejected here, so the read methods call the service without their own null
            // check.
            _xplaneService = xplaneService ?? throw new ArgumentNullException(nameof(xplaneService));
        }

        /// <summary>
        /// X-Plane has no LVars concept — returns empty list.
        /// </summary>
        public Task<List<string>> GetAvailableLVarsAsync()
        {
            return Task.FromResult(new List<string>());
        }

        public Task<List<SimVarInfo>> GetAvailableSimVarsAsync()
        {
            // DataRefs come from the static command catalog.
            // SimVarInfo.Units is not available from the static catalog, so we leave it blank.
            try
            {
                var allCommands = XPlaneCommandCatalog.GetAll();
                // Only data-ref entries with a non-blank name are kept. They are grouped ignoring
                // case, so "sim/a" and "SIM/A" become one entry built from the first of the group.
                // The result is then sorted by name ignoring case.
                var variables = allCommands
                    .Where(c => c.IsDataRef && !string.IsNullOrWhiteSpace(c.Command))
                    .GroupBy(c => c.Command, StringComparer.OrdinalIgnoreCase)
                    .Select(g =>
                    {
                        var first = g.First();
                        return new SimVarInfo
                        {
                            Name = first.Command,
                            Units = string.Empty,
                            Description = string.IsNullOrWhiteSpace(first.Description)
                                ? first.Category
                                : $"{first.Category} - {first.Description}"
                        };
                    })
                    .OrderBy(sv => sv.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return Task.FromResult(variables);
            }
            catch (Exception ex)
            {
                // A catalog error reaches the caller as an empty list, not an exception.
                HcLog.Trace(nameof(XPlaneVariableProvider), $"[XPlaneProvider] Failed to build DataRef list: {ex.Message}");
                return Task.FromResult(new List<SimVarInfo>());
            }
        }


        /// <summary>
        /// X-Plane has no BVars concept — returns empty list.
        /// </summary>
        public Task<List<string>> GetAvailableBVarsAsync()
        {
            return Task.FromResult(new List<string>());
        }

        public Task<List<string>> GetAvailableHEventsAsync()
        {
            // X-Plane commands serve the same role as MSFS H: events.
            // Return the static command catalog.
            try
            {
                // Blank names are dropped. Names differing only in case collapse to the first
                // spelling seen, and the list is then sorted ignoring case.
                var allCommands = XPlaneCommandCatalog.GetCommandsOnly();
                var commands = allCommands
                    .Select(c => c.Command)
                    .Where(cmd => !string.IsNullOrWhiteSpace(cmd))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(cmd => cmd, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                return Task.FromResult(commands);
            }
            catch (Exception ex)
            {
                HcLog.Trace(nameof(XPlaneVariableProvider), $"[XPlaneProvider] Failed to get commands: {ex.Message}");
                return Task.FromResult(new List<string>());
            }
        }

        /// <summary>
        /// X-Plane has no LVars — always returns 0.
        /// </summary>
        public Task<double> GetLVarValueAsync(string lvarName)
        {
            return Task.FromResult(0.0);
        }

        /// <summary>
        /// The units argument is ignored, and only the name is passed to the service.
        /// </summary>
        public async Task<double> GetSimVarValueAsync(string simVarName, string units)
        {
            try
            {
                // X-Plane DataRefs have no units concept — pass straight through
                return await _xplaneService.GetDataRefValueAsync(simVarName);
            }
            catch (Exception ex)
            {
                // A failed read is returned as 0.0, so callers cannot tell it apart from a real
                // zero value.
                HcLog.Trace(nameof(XPlaneVariableProvider), $"[XPlaneProvider] Failed to get DataRef {simVarName}: {ex.Message}");
                return 0.0;
            }
        }

        /// <summary>
        /// X-Plane has no BVars, so every name reads as 0.0.
        /// </summary>
        public Task<double> GetBVarValueAsync(string bvarName)
        {
            return Task.FromResult(0.0);
        }

        /// <summary>
        /// X-Plane has no LVars — always returns an empty dict.
        /// </summary>
        public async Task<Dictionary<string, double>> GetLVarValuesBatchAsync(List<string> lvarNames)
        {
            return await Task.FromResult(new Dictionary<string, double>());
        }

        public async Task<Dictionary<string, double>> GetSimVarValuesBatchAsync(List<(string Name, string Units)> simVars)
        {
            // Keys match ignoring case, so a caller can look up a result in a different casing
            // than it requested.
            var results = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (simVars == null || simVars.Count == 0)
                return results;

            // One read is started per entry, and all of them run concurrently. Each lambda catches
            // its own failure and returns a success flag instead, so one failed read does not
            // fault Task.WhenAll.
            var tasks = simVars.Select(async sv =>
            {
                try
                {
                    double val = await _xplaneService.GetDataRefValueAsync(sv.Name);
                    return (sv.Name, val, true);
                }
                catch
                {
                    return (sv.Name, 0.0, false);
                }
            });

            var outcomes = await Task.WhenAll(tasks);
            foreach (var (name, val, ok) in outcomes)
            {
                // Failed reads are left out rather than stored as zero. Names repeated or
                // differing only in case share one key, and the later successful value in list
                // order wins.
                if (ok) results[name] = val;
            }

            return results;
        }
    }
}
