using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using HangarControl.Models;

namespace HangarControl.Services
{
    /// <summary>
    /// Background service that monitors running processes and applies configured priority classes.
    /// Runs continuously and automatically sets process priorities based on saved rules.
    /// Read-only with respect to process ownership - only changes priority when needed.
    /// </summary>
    public sealed class ProcessPriorityService
    {
        // Thread-safe singleton
        private static readonly Lazy<ProcessPriorityService> s_instance = new(() => new ProcessPriorityService());
        /// <summary>
        /// The timer is built on first access, so it belongs to the dispatcher of whichever thread
        /// first reads Instance, and Tick runs on that thread.
        /// </summary>
        public static ProcessPriorityService Instance => s_instance.Value;

        private readonly DispatcherTimer _timer;
        private readonly ProcessPriorityStore _store;
        
        private List<ProcessPriorityRule> _rules = new();
        private readonly HashSet<int> _appliedProcessIds = new();
        
        /// <summary>Process IDs currently pinned to the 3D V-Cache cores.</summary>
        private readonly HashSet<int> _pinnedProcessIds = new();
        
        /// <summary>Process IDs whose affinity write was already rejected, so the warning is logged once, not every tick.</summary>
        private readonly HashSet<int> _pinFailedProcessIds = new();

        public bool IsRunning { get; private set; }

        private ProcessPriorityService()
        {
            _store = new ProcessPriorityStore();
            // The tracking sets are used without locks, and Tick runs on the dispatcher thread
            // that owns the timer.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3) // Check every 3 seconds
            };
            _timer.Tick += OnTimerTick;
        }

        /// <summary>
        /// Start the background priority monitoring service.
        /// </summary>
        public void Start()
        {
            if (IsRunning) return;
            
            _rules = _store.LoadAll();
            // Cleared so the first write after a start logs as a fresh set, not as an external
            // change.
            _appliedProcessIds.Clear();
            _timer.Start();
            IsRunning = true;
            
            App.Logger?.LogVerbose("ProcessPriority", "PPS-001", "Process Priority Service started");
        }

        /// <summary>
        /// Stop the background priority monitoring service.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning) return;
            
            _timer.Stop();
            _appliedProcessIds.Clear();
            // A predicate that always returns false releases every pinned process, whatever the
            // rules say.
            ReleasePinnedProcesses(_ => false);
            IsRunning = false;
            
            App.Logger?.LogVerbose("ProcessPriority", "PPS-002", "Process Priority Service stopped");
        }

        /// <summary>
        /// Reload rules from file (call after saving changes).
        /// </summary>
        public void Reload()
        {
            // Load the new rules before releasing, because the release predicate looks up the
            // first rule matching each process name.
            _rules = _store.LoadAll();
            _appliedProcessIds.Clear();
            
            // Release any pinned process whose rule turned off cache-core pinning.
            ReleasePinnedProcesses(name => _rules.FirstOrDefault(r => r.Matches(name))?.PinToCacheCores == true);
            
            App.Logger?.LogVerbose("ProcessPriority", "PPS-003", "Rules reloaded");
        }

        /// <summary>
        /// Release pinned processes back to every core, unless stillPinned(processName) confirms
        /// a rule still wants them pinned.
        /// </summary>
        private void ReleasePinnedProcesses(Func<string, bool> stillPinned)
        {
            if (_pinnedProcessIds.Count == 0) return;
            
            // This process's own affinity counts as the full core set, and a released process gets
            // exactly this mask.
            long allCores;
            try
            {
                using var self = Process.GetCurrentProcess();
                allCores = self.ProcessorAffinity.ToInt64();
            }
            catch
            {
                // The tracked ids are kept, so a later Stop or Reload can try the release again.
                return;  // can't determine the full core set, leave affinities alone
            }
            
            // Iterates over a copy, because Remove inside the loop would invalidate an enumerator
            // over the set itself.
            foreach (int pid in _pinnedProcessIds.ToList())
            {
                try
                {
                    using var process = Process.GetProcessById(pid);
                    // Continuing skips the Remove below, so a process that should stay pinned
                    // remains tracked.
                    if (stillPinned(process.ProcessName)) continue;
                    
                    process.ProcessorAffinity = new IntPtr(allCores);
                    App.Logger?.LogVerbose("ProcessPriority", "PPS-010",
                        $"Released '{process.ProcessName}' (PID {pid}) back to all cores");
                }
                catch { /* process exited or access denied, nothing to release */ }
                
                // Dropped even when the release threw, so an exited or refusing process is not
                // retried.
                _pinnedProcessIds.Remove(pid);
            }
            
            // Lets a pin that fails again log a fresh warning.
            _pinFailedProcessIds.Clear();
        }

        /// <summary>
        /// Timer tick - check all processes and apply priorities where needed.
        /// </summary>
        private void OnTimerTick(object? sender, EventArgs e)
        {
            try
            {
                var processes = Process.GetProcesses();
                foreach (var process in processes)
                {
                    try
                    {
                        // The first matching rule wins, so rule order in the store decides
                        // overlaps.
                        var matchingRule = _rules.FirstOrDefault(r => r.Matches(process.ProcessName));
                        
                        if (matchingRule == null)
                            continue;

                        ApplyPriority(process, matchingRule);
                        
                        // Priority failures are swallowed inside ApplyPriority, so pinning is
                        // still tried when the priority could not be set.
                        if (matchingRule.PinToCacheCores)
                            ApplyCacheCores(process);
                    }
                    catch
                    {
                        // Ignore individual process errors (may have exited, access denied, etc.)
                    }
                    finally
                    {
                        // Every process from the snapshot is disposed, including those skipped by
                        // continue.
                        process.Dispose();
                    }
                }

                // Clean up tracking for processes that have exited
                CleanupCompletedProcesses();
            }
            catch (Exception ex)
            {
                // Only this tick is abandoned, and the timer keeps firing.
                App.Logger?.LogError("ProcessPriority", "PPS-005", "Error in monitor tick", ex);
            }
        }

        /// <summary>
        /// Apply priority to a process if it doesn't match the desired priority.
        /// </summary>
        private void ApplyPriority(Process process, ProcessPriorityRule matchingRule)
        {
            // Check if already at desired priority
            bool wasApplied;
            try
            {
                wasApplied = process.PriorityClass == matchingRule.Priority;
            }
            catch
            {
                return; // Access denied or process exited, skip this tick
            }
            
            if (wasApplied)
            {
                // A process already at the target priority counts as applied, so a later change to
                // it logs as re-applied.
                _appliedProcessIds.Add(process.Id);
                return;
            }

            // Priority was changed externally or this is first application, re-apply
            var wasPreviouslyApplied = _appliedProcessIds.Contains(process.Id);
            
            // wasPreviouslyApplied must be read before this call, because a success adds the id to
            // the set.
            bool success = TrySetPriority(process, matchingRule.Priority);
            
            if (success)
            {
                _appliedProcessIds.Add(process.Id);
                
                if (wasPreviouslyApplied)
                {
                    App.Logger?.LogVerbose("ProcessPriority", "PPS-006", 
                        $"Re-applied priority for '{process.ProcessName}' (PID {process.Id}) - was changed externally, reset to {matchingRule.Priority}");
                }
                else
                {
                    App.Logger?.LogVerbose("ProcessPriority", "PPS-004", 
                        $"Set '{process.ProcessName}' (PID {process.Id}) to {matchingRule.Priority}");
                }
            }
        }

        /// <summary>
        /// Pin a process to the 3D V-Cache CCD's cores. Re-applied every tick in case the process
        /// resets its own affinity at startup.
        /// </summary>
        private void ApplyCacheCores(Process process)
        {
            var topology = CpuCacheTopology.Current;
            // When the topology does not apply, no process is ever pinned or tracked as pinned.
            if (!topology.Applies) return;
            
            long current;
            bool wasApplied;
            try
            {
                var affinity = process.ProcessorAffinity;
                current = affinity.ToInt64();
            }
            catch
            {
                return;  // Access denied or process exited, skip this tick
            }
            
            // A mask equal to the cache cores counts as pinned even if the process set it itself,
            // so a later release resets it. Each set bit n allows CPU n, so a mask of 0xFF allows
            // CPUs 0 through 7.
            if (current == topology.CacheCoreMask)
            {
                _pinnedProcessIds.Add(process.Id);
                return;
            }
            
            // Read before the write, because the Add below would always make it true.
            wasApplied = _pinnedProcessIds.Contains(process.Id);
            
            try
            {
                process.ProcessorAffinity = new IntPtr(topology.CacheCoreMask);
                _pinnedProcessIds.Add(process.Id);
                App.Logger?.LogVerbose("ProcessPriority", wasApplied ? "PPS-008" : "PPS-007",
                    $"{(wasApplied ? "Re-pinned" : "Pinned")} '{process.ProcessName}' (PID {process.Id}) " +
                    $"to the 3D V-Cache cores: CPUs {CpuCacheTopology.FormatRanges(topology.CacheCoreMask)}");
            }
            catch (Exception ex)
            {
                // HashSet.Add returns false for an id already present, so the warning appears once
                // per id until the set is cleared or the process exits.
                if (_pinFailedProcessIds.Add(process.Id))
                    App.Logger?.LogVerbose("ProcessPriority", "PPS-009",
                        $"Couldn't pin '{process.ProcessName}' (PID {process.Id}) to the 3D V-Cache cores: {ex.Message}");
            }
        }

        /// <summary>
        /// Try to set process priority.
        /// </summary>
        private bool TrySetPriority(Process process, ProcessPriorityClass priority)
        {
            try
            {
                // Check current priority first to avoid unnecessary exceptions
                if (process.PriorityClass == priority)
                    return true;
                    
                process.PriorityClass = priority;
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Some processes refuse the required access rights.
                // Just skip the process - this is normal for protected processes
                return false;
            }
            catch
            {
                // Fallback for other errors
                return false;
            }
        }

        /// <summary>
        /// Remove tracking for processes that no longer exist.
        /// </summary>
        private void CleanupCompletedProcesses()
        {
            // Runs after the loop, so ids from processes that exited during this tick are dropped
            // now.
            var activeProcessIds = new HashSet<int>(Process.GetProcesses().Select(p => p.Id));
            _appliedProcessIds.RemoveWhere(pid => !activeProcessIds.Contains(pid));
            _pinnedProcessIds.RemoveWhere(pid => !activeProcessIds.Contains(pid));
            _pinFailedProcessIds.RemoveWhere(pid => !activeProcessIds.Contains(pid));
        }
    }
}
