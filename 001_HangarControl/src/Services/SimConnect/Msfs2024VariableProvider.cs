using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// MSFS 2024 variable provider implementation.
    /// Provides access to LVars, SimVars, B:Vars, and H:Events for Microsoft Flight Simulator 2024.
    /// </summary>
    public class Msfs2024VariableProvider : ISimVariableProvider
    {
        private readonly SimConnectService _simConnect;
        /// <summary>
        /// Taken from the service once at construction. If it was null then, SimVar reads here
        /// always return 0 or an empty dictionary.
        /// </summary>
        private SimVarReader? _simVarReader;

        public string SimulatorName => "MSFS 2024";
        public bool IsConnected => _simConnect?.IsConnected ?? false;

        public Msfs2024VariableProvider(SimConnectService simConnect)
        {
            _simConnect = simConnect ?? throw new ArgumentNullException(nameof(simConnect));
            _simVarReader = simConnect.SimVarReader; // Get reader from service
        }

        /// <summary>
        /// No catalog fallback is used here. An error or the 8-second timeout gives an empty list,
        /// so an empty result can mean either no LVars or no bridge.
        /// </summary>
        public async Task<List<string>> GetAvailableLVarsAsync()
        {
            try
            {
                // Get LVars from MobiFlight WASM module (actual simulator data)
                using var bridge = new HcLVarBridge();
                var vars = await bridge.ListAsync(timeoutMs: 8000);

                // No fallback - only return actual LVars from simulator
                return vars.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            }
            catch (Exception ex)
            {
                HcLog.Trace("Msfs2024VariableProvider", $"[MSFS2024Provider] Failed to get LVars: {ex.Message}");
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
        /// Falls back to the catalog both when the bridge throws and when it returns no names. The
        /// result alone does not show which source was used.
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
                    HcLog.Trace("Msfs2024VariableProvider",
                        $"[MSFS2024Provider] Got {simVars.Count} B:Vars from simulator");
                    return simVars;
                }

                HcLog.Trace("Msfs2024VariableProvider", "[MSFS2024Provider] Simulator returned no B:Vars, falling back to catalog");
            }
            catch (Exception ex)
            {
                HcLog.Trace("Msfs2024VariableProvider", $"[MSFS2024Provider] Failed to get B:Vars from sim: {ex.Message}");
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
        /// Each call opens and disposes its own bridge. A failure or the 2-second timeout returns
        /// 0, indistinguishable from a real zero.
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
                HcLog.Trace("Msfs2024VariableProvider", $"[MSFS2024Provider] Failed to get LVAR {lvarName}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// A missing reader, an error, and a value not yet delivered all return 0. A name read for
        /// the first time will usually return 0 until SimConnect sends data.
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
                HcLog.Trace("Msfs2024VariableProvider", $"[MSFS2024Provider] Failed to get SimVar {simVarName}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Errors and the 2-second timeout are logged and read as 0.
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
                HcLog.Trace("Msfs2024VariableProvider", $"[MSFS2024Provider] Failed to get BVar {bvarName}: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Failed names are omitted instead of reported as 0, so a caller should treat a missing
        /// key as a failed read. Lookups ignore case, and a later duplicate overwrites an earlier
        /// one.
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

                // Names are grouped by index / 10, so 23 names make batches of 10, 10 and 3. Each
                // batch finishes all its concurrent 1-second reads before the next starts.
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
                        // Applies after each batch, the last included, once there are two or more.
                        // Three batches add 150 ms.
                        await Task.Delay(50);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any results gathered before this point are kept and returned.
                HcLog.Trace("Msfs2024VariableProvider", $"[MSFS2024Provider] Batch LVAR read failed: {ex.Message}");
            }

            return results;
        }

        /// <summary>
        /// Values that do not arrive within the 100 ms wait, and names whose subscription threw,
        /// are missing from the result.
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
                    // The units come from the first entry matching the name, ignoring case. A
                    // repeated name with other units is read with the first entry's units.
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
