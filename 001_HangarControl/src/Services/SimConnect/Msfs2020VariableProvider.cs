using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// MSFS 2020 variable provider implementation.
    /// Provides access to LVars, SimVars, B:Vars, and H:Events for Microsoft Flight Simulator 2020.
    /// </summary>
    public class Msfs2020VariableProvider : ISimVariableProvider
    {
        private readonly SimConnectService _simConnect;
        /// <summary>
        /// Assigned only in the constructor, so if the service had no reader at that point, every
        /// SimVar read in this class returns 0 or an empty dictionary.
        /// </summary>
        private SimVarReader? _simVarReader;

        public string SimulatorName => "MSFS 2020";
        public bool IsConnected => _simConnect?.IsConnected ?? false;

        public Msfs2020VariableProvider(SimConnectService simConnect)
        {
            _simConnect = simConnect ?? throw new ArgumentNullException(nameof(simConnect));
            _simVarReader = simConnect.SimVarReader;
        }

        /// <summary>
        /// This uses live simulator data only, with no catalog fallback. A failure or the 8-second
        /// listing timeout returns an empty list.
        /// </summary>
        public async Task<List<string>> GetAvailableLVarsAsync()
        {
            try
            {
                // Get LVars from MobiFlight WASM module (actual simulator data)
                using var bridge = new HcLVarBridge();
                var vars = await bridge.ListLVarsAsync(timeoutMs: 8000);

                // No fallback - only return actual LVars from simulator
                return vars.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            }
            catch (Exception ex)
            {
                HcLog.Trace("Msfs2020VariableProvider", $"[MSFS2020Provider] Failed to get LVars: {ex.Message}");
                // No fallback - return empty list if simulator data unavailable
                return new List<string>();
            }
        }

        public Task<List<SimVarInfo>> GetAvailableSimVarsAsync()
        {
            // SimVars are now on-demand - just return the catalog of known simvars
            // No bulk requests needed - we subscribe to individual simvars when needed
            var fromCatalog = SimVarCatalog.GetAll();
            return Task.FromResult(fromCatalog.Select(sv => new SimVarInfo
            {
                Name = sv.Name,
                Units = sv.Units ?? "",
                Description = sv.Notes ?? ""
            }).ToList());
        }

        /// <summary>
        /// Catalog names are returned both when the query throws and when it lists nothing, so a
        /// caller cannot tell live B:Vars from catalog entries. An empty live list falls back
        /// without any log entry.
        /// </summary>
        public async Task<List<string>> GetAvailableBVarsAsync()
        {
            // B:Vars are registered via MobiFlight WASM module, so we can query them directly
            // Same as LVars - they appear in the limits file and we can query all registered B:Vars
            try
            {
                using var bridge = new HcLVarBridge();
                var simVars = (await bridge.ListBVarsAsync(timeoutMs: 8000))
                    .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

                if (simVars.Count > 0)
                {
                    HcLog.Trace("Msfs2020VariableProvider",
                        $"[MSFS2020Provider] Got {simVars.Count} B:Vars from simulator");
                    return simVars;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace("Msfs2020VariableProvider", $"[MSFS2020Provider] Failed to get B:Vars from sim: {ex.Message}");
            }

            // Fallback to catalog if simulator query fails or returns empty
            return BEventCatalog.GetAll().Select(b => b.Name).ToList();
        }

        public Task<List<string>> GetAvailableHEventsAsync()
        {
            // H:Events are documented in catalog - no need to query simulator
            // H:Events are triggered via wasmio lua commands
            return Task.FromResult(SimEventCatalog.GetAll().Select(e => e.Name).ToList());
        }

        /// <summary>
        /// A failed or timed-out read, limited to 2 seconds, returns 0, which a caller cannot tell
        /// from a real zero. The failure shows only in the trace log.
        /// </summary>
        public async Task<double> GetLVarValueAsync(string lvarName)
        {
            try
            {
                using var bridge = new HcLVarBridge();
                return await bridge.GetNumberAsync(lvarName, 2000);
            }
            catch (Exception ex)
            {
                HcLog.Trace("Msfs2020VariableProvider", $"[MSFS2020Provider] Failed to get LVAR {lvarName}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Returns 0 when there is no reader, when the read fails, and when the value has not been
        /// delivered yet, as on the first call for a name. A later call may return the real value.
        /// </summary>
        public async Task<double> GetSimVarValueAsync(string simVarName, string units)
        {
            if (_simVarReader == null)
                return 0;

            try
            {
                // Subscribe to the simvar on-demand (adds to batch if not already subscribed)
                await _simVarReader.SubscribeAsync(simVarName, units);

                // Try to get the current value (will be 0.0 if not yet received from SimConnect)
                if (_simVarReader.TryGetValue(simVarName, units, out double value))
                {
                    return value;
                }

                // Return 0.0 if value not yet available (will be updated when SimConnect sends it)
                return 0.0;
            }
            catch (Exception ex)
            {
                HcLog.Trace("Msfs2020VariableProvider", $"[MSFS2020Provider] Failed to get SimVar {simVarName}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Same rule as LVar reads: a failure or 2-second timeout reads as 0.
        /// </summary>
        public async Task<double> GetBVarValueAsync(string bvarName)
        {
            try
            {
                using var bridge = new HcLVarBridge();
                return await bridge.GetBVarAsync(bvarName, 2000);
            }
            catch (Exception ex)
            {
                HcLog.Trace("Msfs2020VariableProvider", $"[MSFS2020Provider] Failed to get BVar {bvarName}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Only names that were read appear in the result. Names that fail or time out after 1
        /// second are left out rather than set to 0. Keys ignore case, so names differing only in
        /// case share one entry and the later one in the list wins.
        /// </summary>
        public async Task<Dictionary<string, double>> GetLVarValuesBatchAsync(List<string> lvarNames)
        {
            var results = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (lvarNames == null || lvarNames.Count == 0)
                return results;

            // Split into batches of max 10 to avoid overwhelming the bridge
            var batches = lvarNames
                .Select((name, index) => new { name, index })
                .GroupBy(x => x.index / 10)
                .Select(g => g.Select(x => x.name).ToList())
                .ToList();

            try
            {
                using var bridge = new HcLVarBridge();

                // For example, 25 names give batches of 10, 10 and 5. Reads within a batch run
                // concurrently on the same bridge, and the batches run one after another.
                foreach (var batch in batches)
                {
                    var batchTasks = batch.Select(async name =>
                    {
                        try
                        {
                            var value = await bridge.GetNumberAsync(name, 1000);
                            return (name, value, success: true);
                        }
                        catch
                        {
                            return (name, value: 0.0, success: false);
                        }
                    });

                    var batchResults = await Task.WhenAll(batchTasks);
                    foreach (var (name, value, success) in batchResults)
                    {
                        if (success)
                        {
                            results[name] = value;
                        }
                    }

                    // Small delay between batches
                    if (batches.Count > 1)
                    {
                        // This runs after every batch whenever there is more than one, so 25 names
                        // add 150 ms.
                        await Task.Delay(50);
                    }
                }
            }
            catch (Exception ex)
            {
                // Values from batches that finished before the failure are still returned.
                HcLog.Trace("Msfs2020VariableProvider", $"[MSFS2020Provider] Batch LVAR read failed: {ex.Message}");
            }

            return results;
        }

        /// <summary>
        /// Only names whose subscription succeeded and whose value arrived within the 100 ms wait
        /// are included. The rest are left out, not set to 0.
        /// </summary>
        public async Task<Dictionary<string, double>> GetSimVarValuesBatchAsync(List<(string Name, string Units)> simVars)
        {
            var results = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            if (_simVarReader == null || simVars == null || simVars.Count == 0)
                return results;

            // Subscribe to all simvars at once
            var subscribeTasks = simVars.Select(async sv =>
            {
                try
                {
                    await _simVarReader.SubscribeAsync(sv.Name, sv.Units);
                    return (name: sv.Name, success: true);
                }
                catch
                {
                    return (name: sv.Name, success: false);
                }
            });

            var batchResults = await Task.WhenAll(subscribeTasks);

            // Request immediate update for all subscribed variables
            await _simVarReader.RequestUpdateAllAsync();

            // Small delay to allow data to arrive
            _simVarReader.TriggerImmediateUpdate();
            await Task.Delay(100);

            // Collect results
            foreach (var (name, success) in batchResults)
            {
                if (success)
                {
                    // Units are found by name, ignoring case. If a name appears twice with
                    // different units, the first entry's units are used.
                    var sv = simVars.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (_simVarReader.TryGetValue(sv.Name, sv.Units, out double value))
                    {
                        results[name] = value;
                    }
                }
            }

            return results;
        }
    }
}
