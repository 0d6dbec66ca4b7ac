/*
 * Keeps named on/off flags in memory and flips them when hardware buttons or simulator variables
 * meet the conditions in their definitions. Definitions are loaded from FlagStore into a
 * case-insensitive map, and states live in a separate map that survives reloads. The hardware
 * entry points compare each incoming button event with every definition that applies to the active
 * profile. EvaluateVariableTriggers is polled instead: it reads SimConnect values directly, reads
 * L: values from a cache filled in the background, and acts only when a condition turns from false
 * to true. Every state change goes through SetFlagState, which shows a popup when the definition
 * asks for one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using HangarControl.Diagnostics.Services;
using System.Linq;
using HangarControl.Services.Hardware;
using HangarControl.Services.SimConnect;
using HangarControl.Views;

namespace HangarControl.Services.ControlBindings
{
    public class FlagRuntimeService
    {
        /// <summary>
        /// Starts at most one background fetch per L: name at a time; the pending set, guarded by
        /// the lock, drops repeat requests. The value lands in the cache for a later evaluation
        /// pass. Errors are swallowed, and the finally block clears the pending entry so the next
        /// pass can retry.
        /// </summary>
        private void ScheduleLVarRefresh(string varName)
        {
            lock (_lvarFlagCacheLock)
            {
                if (_lvarRefreshPending.Contains(varName))
                    return;
                _lvarRefreshPending.Add(varName);
            }
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var value = await BridgeService.GetAsync(varName).ConfigureAwait(false);
                    _lvarFlagCache[varName] = value;
                }
                catch { }
                finally
                {
                    lock (_lvarFlagCacheLock)
                        _lvarRefreshPending.Remove(varName);
                }
            });
        }

        private static FlagRuntimeService? _instance;
        private static readonly object _lock = new();

        /// <summary>
        /// Lazy singleton using double-checked locking: the outer null check avoids taking the lock
        /// once the instance exists.
        /// </summary>
        public static FlagRuntimeService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new FlagRuntimeService();
                    }
                }
                return _instance;
            }
        }

        private readonly FlagStore _store = new();
        /// <summary>
        /// Runtime on/off states keyed by flag name without regard to case. A name with no
        /// definition can still hold a state.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _flagStates = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Latest L: values keyed with their "L:" prefix. This is written only by
        /// ScheduleLVarRefresh and read by EvaluateVariableTriggers.
        /// </summary>
        private readonly ConcurrentDictionary<string, double> _lvarFlagCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _lvarRefreshPending = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _lvarFlagCacheLock = new();
        private readonly ConcurrentDictionary<string, FlagStore.FlagDefinition> _flagDefinitions = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, bool> _previousButtonStates = new();
        /// <summary>
        /// The last condition result per flag, stored as 1 or 0 under "&lt;name&gt;_var", so that
        /// variable triggers fire only on the false-to-true edge.
        /// </summary>
        private readonly ConcurrentDictionary<string, double> _previousVarValues = new();
        private readonly object _scopeGate = new();
        /// <summary>
        /// Starting from a random Guid makes sure the first AppliesToActiveProfile call builds the
        /// inheritance chain, because no real active profile can match it.
        /// </summary>
        private Guid _scopeProfileId = Guid.NewGuid();
        /// <summary>
        /// Ids of the active profile and its inheritance chain, cached until the active profile
        /// changes.
        /// </summary>
        private HashSet<Guid> _scopeChain = new();

        private FlagRuntimeService()
        {
            LoadFlagDefinitions();
        }

        /// <summary>Reload flag JSON after a governed config write so flow/runtime see disk.</summary>
        public void ReloadDefinitions()
        {
            LoadFlagDefinitions();
            // Resetting the cached profile id forces the inheritance chain to be rebuilt on the
            // next scope check.
            lock (_scopeGate)
                _scopeProfileId = Guid.NewGuid();
        }

        private void LoadFlagDefinitions()
        {
            try
            {
                // LoadAll runs before Clear, so if it throws, the previous definitions stay in
                // place.
                var flags = _store.LoadAll();
                _flagDefinitions.Clear();
                foreach (var flag in flags)
                {
                    MigrateLegacyFlag(flag);
                    _flagDefinitions[flag.Name] = flag;
                    // TryAdd keeps any existing state, so flags stay ON or OFF across a reload.
                    // Newly seen names start OFF.
                    _flagStates.TryAdd(flag.Name, false);
                }
                HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Loaded {flags.Count} flag definitions");
            }
            catch (Exception ex)
            {
                HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Failed to load flag definitions: {ex.Message}");
            }
        }

        private void MigrateLegacyFlag(FlagStore.FlagDefinition flag)
        {
            // Only definitions without triggers and of a non-Hardware type are converted, into a
            // single Toggle trigger copied from the flat fields. Hardware definitions keep their
            // flat fields, and the hardware evaluators handle them separately.
            if (flag.Triggers.Count == 0 && flag.Type != FlagStore.TriggerType.Hardware)
            {
                var trigger = new FlagStore.FlagTrigger
                {
                    Type = flag.Type,
                    Action = "Toggle",
                    DeviceId = flag.DeviceId,
                    ButtonIndex = flag.ButtonIndex,
                    PressType = flag.PressType,
                    VariableName = flag.VariableName,
                    Operator = flag.Operator,
                    Value = flag.Value
                };
                flag.Triggers.Add(trigger);
                HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Migrated legacy flag '{flag.Name}' to new trigger system");
            }
        }

        public bool GetFlagState(string flagName)
        {
            // An unknown name reads as OFF.
            return _flagStates.TryGetValue(flagName, out var state) && state;
        }

        public void SetFlagState(string flagName, bool state)
        {
            var oldState = _flagStates.GetValueOrDefault(flagName, false);
            _flagStates[flagName] = state;

            // The log line and the optional popup appear only on a real change. Setting ON when a
            // flag is already ON writes the state silently.
            if (oldState != state)
            {
                HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Flag '{flagName}' manually set to {(state ? "ON" : "OFF")}");
                try
                {
                    // Popup failures are swallowed so that showing the popup can never undo or
                    // block the state change.
                    if (_flagDefinitions.TryGetValue(flagName, out var f) && f.ShowPopup)
                        HcStatusPopup.ShowData(flagName, state ? "ON" : "OFF", "FLAG:" + flagName);
                }
                catch { }
            }
            else
            {
                _flagStates[flagName] = state;
            }
        }

        public void ToggleFlag(string flagName)
        {
            bool currentState = GetFlagState(flagName);
            SetFlagState(flagName, !currentState);
        }

        private bool AppliesToActiveProfile(FlagStore.FlagDefinition flag)
        {
            // A flag with no profile applies everywhere. A profile-scoped flag applies when its
            // profile is the active one or in the active profile's inheritance chain.
            if (flag.ProfileId == null)
                return true;

            Guid active;
            try { active = GlobalInputRuntime.Instance.ActiveProfileId; }
            catch { return false; }
            // With no active profile, or if reading it throws, every profile-scoped flag is
            // skipped.
            if (active == Guid.Empty)
                return false;

            lock (_scopeGate)
            {
                if (active != _scopeProfileId)
                {
                    try
                    {
                        _scopeChain = new HashSet<Guid>(ProfileInheritanceService.Instance.GetInheritanceChain(active));
                    }
                    catch
                    {
                        // If the chain lookup fails, the scope falls back to the active profile
                        // alone.
                        _scopeChain = new HashSet<Guid> { active };
                    }

                    _scopeChain.Add(active);
                    _scopeProfileId = active;
                }

                return _scopeChain.Contains(flag.ProfileId.Value);
            }
        }

        public void EvaluateHardwareTriggers(Guid deviceId, int buttonIndex, string pressType)
        {
            // Every matching trigger runs, so a flag with two identical Toggle triggers flips
            // twice and ends where it started.
            foreach (var kvp in _flagDefinitions)
            {
                var flag = kvp.Value;
                if (!AppliesToActiveProfile(flag))
                    continue;

                foreach (var trigger in flag.Triggers)
                {
                    if (trigger.Type == FlagStore.TriggerType.Hardware &&
                        DeviceIdAliases.Same(trigger.DeviceId, deviceId) &&
                        trigger.ButtonIndex == buttonIndex &&
                        string.Equals(trigger.PressType, pressType, StringComparison.OrdinalIgnoreCase))
                    {
                        ExecuteTriggerAction(flag.Name, trigger.Action, flag.Behavior);
                        HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Hardware trigger: Flag '{flag.Name}' {trigger.Action} by {pressType} on button {buttonIndex}");
                    }
                }

                // The flat fields are checked only for Hardware definitions without triggers,
                // which are the ones MigrateLegacyFlag leaves unconverted. A match toggles the
                // flag.
                if (flag.Triggers.Count == 0 && flag.Type == FlagStore.TriggerType.Hardware &&
                    DeviceIdAliases.Same(flag.DeviceId, deviceId) &&
                    flag.ButtonIndex == buttonIndex &&
                    string.Equals(flag.PressType, pressType, StringComparison.OrdinalIgnoreCase))
                {
                    ToggleFlag(flag.Name);
                    HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Legacy hardware trigger: Flag '{flag.Name}' toggled by {pressType} on button {buttonIndex}");
                }
            }
        }

        // Evaluates hardware triggers with the button press state
        public void EvaluateHardwareTriggersWithState(Guid deviceId, int buttonIndex, string pressType, bool buttonPressed)
        {
            foreach (var kvp in _flagDefinitions)
            {
                var flag = kvp.Value;
                if (!AppliesToActiveProfile(flag))
                    continue;

                foreach (var trigger in flag.Triggers)
                {
                    if (trigger.Type == FlagStore.TriggerType.Hardware &&
                        DeviceIdAliases.Same(trigger.DeviceId, deviceId) &&
                        trigger.ButtonIndex == buttonIndex &&
                        string.Equals(trigger.PressType, pressType, StringComparison.OrdinalIgnoreCase))
                    {
                        // For hold, SetOn applies on press and SetOff on release
                        if (string.Equals(pressType, "Hold", StringComparison.OrdinalIgnoreCase))
                        {
                            // Any other action, such as Toggle, bound to a Hold press does nothing
                            // on this path.
                            if (trigger.Action == "SetOn" && buttonPressed)
                            {
                                SetFlagState(flag.Name, true);
                                HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Hardware trigger: Flag '{flag.Name}' set ON by {pressType} on button {buttonIndex}");
                            }
                            else if (trigger.Action == "SetOff" && !buttonPressed)
                            {
                                SetFlagState(flag.Name, false);
                                HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Hardware trigger: Flag '{flag.Name}' set OFF by {pressType} release on button {buttonIndex}");
                            }
                        }
                        else
                        {
                            // Other press types execute the trigger action
                            ExecuteTriggerAction(flag.Name, trigger.Action, flag.Behavior);
                            HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Hardware trigger: Flag '{flag.Name}' {trigger.Action} by {pressType} on button {buttonIndex}");
                        }
                    }
                }

                // This flat-field check runs only when the flag has no triggers. Legacy Hold
                // mirrors the button: ON while pressed, OFF on release.
                if (flag.Triggers.Count == 0 && flag.Type == FlagStore.TriggerType.Hardware &&
                    DeviceIdAliases.Same(flag.DeviceId, deviceId) &&
                    flag.ButtonIndex == buttonIndex &&
                    string.Equals(flag.PressType, pressType, StringComparison.OrdinalIgnoreCase))
                {
                    // Also handle legacy hardware triggers
                    if (string.Equals(pressType, "Hold", StringComparison.OrdinalIgnoreCase))
                    {
                        SetFlagState(flag.Name, buttonPressed);
                        HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Legacy hardware trigger: Flag '{flag.Name}' set to {(buttonPressed ? "ON" : "OFF")} by {pressType} on button {buttonIndex}");
                    }
                    else
                    {
                        ToggleFlag(flag.Name);
                        HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Legacy hardware trigger: Flag '{flag.Name}' toggled by {pressType} on button {buttonIndex}");
                    }
                }
            }
        }

        /// <summary>
        /// Intended to be called repeatedly. Each pass reads each flag's flat variable condition
        /// and fires the flag's triggers only when the condition has just become true.
        /// </summary>
        public void EvaluateVariableTriggers()
        {
            foreach (var kvp in _flagDefinitions)
            {
                var flag = kvp.Value;
                if (!AppliesToActiveProfile(flag))
                    continue;

                // Skip if no variable trigger
                if (string.IsNullOrWhiteSpace(flag.VariableName) || string.IsNullOrWhiteSpace(flag.Operator))
                    continue;

                // Strip prefixes
                string var = flag.VariableName.Trim();
                var triggerType = flag.Type;
                string actualVarName = var;
                // A prefix overrides the stored Type: "L:FOO" is read as an L: variable even if
                // Type says SimVar. Without a prefix, the stored Type decides.
                if (var.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                {
                    triggerType = FlagStore.TriggerType.LVar;
                    actualVarName = var.Substring(2).Trim();
                }
                else if (var.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                {
                    triggerType = FlagStore.TriggerType.SimVar;
                    actualVarName = var.Substring(2).Trim();
                }

                if (triggerType == FlagStore.TriggerType.LVar || triggerType == FlagStore.TriggerType.SimVar)
                {
                    try
                    {
                        double currentValue = 0;
                        bool hasReading = false;
                        string unit = "number";

                        if (triggerType == FlagStore.TriggerType.LVar)
                        {
                            string lvarName = "L:" + actualVarName;
                            // On a flag's first pass the cache is still empty, so there is no
                            // reading yet. The refresh scheduled just below fills the cache for
                            // later passes.
                            if (_lvarFlagCache.TryGetValue(lvarName, out var cached))
                            {
                                currentValue = cached;
                                hasReading = true;
                            }
                            ScheduleLVarRefresh(lvarName);
                        }
                        else if (triggerType == FlagStore.TriggerType.SimVar)
                        {
                            string simVarName = actualVarName;
                            unit = DetermineUnit(simVarName);
                            // The unit comes from a guess based on the variable name. That same
                            // unit later decides whether the value is compared as a boolean.
                            if (SimConnectService.Instance?.SimVarReader.TryGetValue(simVarName, unit, out currentValue) == true)
                                hasReading = true;
                        }

                        // Skipping here leaves the previous edge state unchanged. A missing
                        // reading therefore neither fires the flag nor resets it.
                        if (!hasReading)
                            continue;

                        if (!double.TryParse(flag.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var triggerValue))
                            continue;

                        bool conditionMet;
                        // Boolean units support only == and !=, with values at 0.5 or above read
                        // as true. Any other operator never matches.
                        if (string.Equals(unit, "Bool", StringComparison.OrdinalIgnoreCase))
                        {
                            bool boolValue = currentValue >= 0.5;
                            bool triggerBool = triggerValue >= 0.5;
                            conditionMet = flag.Operator switch
                            {
                                "==" => boolValue == triggerBool,
                                "!=" => boolValue != triggerBool,
                                _ => false
                            };
                        }
                        else
                        {
                            // Equality allows a 0.001 tolerance: with a reading of 1.0004 and a
                            // target of 1, "==" holds and "!=" does not.
                            conditionMet = flag.Operator switch
                            {
                                "==" => Math.Abs(currentValue - triggerValue) < 0.001,
                                "!=" => Math.Abs(currentValue - triggerValue) >= 0.001,
                                ">" => currentValue > triggerValue,
                                "<" => currentValue < triggerValue,
                                ">=" => currentValue >= triggerValue,
                                "<=" => currentValue <= triggerValue,
                                _ => false
                            };
                        }

                        // Check for edge (false -> true)
                        string prevKey = flag.Name + "_var";
                        // Worked example for "== 1": readings 0, 1, 1, 0, 1 fire the flag on the
                        // second and fifth passes only.
                        bool prevConditionMet = _previousVarValues.TryGetValue(prevKey, out var prev) && prev > 0.5;

                        if (conditionMet && !prevConditionMet)
                        {
                            // Execute trigger
                            foreach (var trigger in flag.Triggers)
                            {
                                // Only the first trigger whose variable, operator and value match
                                // the flag's own condition runs, because of the break. Operator
                                // and value are compared as strings, so "1" and "1.0" do not
                                // match.
                                if ((trigger.Type == FlagStore.TriggerType.LVar || trigger.Type == FlagStore.TriggerType.SimVar))
                                {
                                    // normalize trigger variable name by stripping optional L:/A: prefixes
                                    var triggerVarName = (trigger.VariableName ?? string.Empty).Trim();
                                    if (triggerVarName.StartsWith("L:", StringComparison.OrdinalIgnoreCase) || triggerVarName.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                                        triggerVarName = triggerVarName.Substring(2).Trim();

                                    if (triggerVarName == actualVarName &&
                                        trigger.Operator == flag.Operator &&
                                        trigger.Value == flag.Value)
                                    {
                                        ExecuteTriggerAction(flag.Name, trigger.Action, flag.Behavior);
                                        HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Variable trigger: Flag '{flag.Name}' {trigger.Action} by {trigger.VariableName} {trigger.Operator} {trigger.Value}");
                                        break;
                                    }
                                }
                            }

                            // A definition with no triggers toggles directly when its condition
                            // rises.
                            if (flag.Triggers.Count == 0)
                            {
                                ToggleFlag(flag.Name);
                                HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Legacy variable trigger: Flag '{flag.Name}' toggled by {flag.VariableName} {flag.Operator} {flag.Value}");
                            }
                        }

                        // The edge state is recorded even when no trigger matched, so the flag
                        // cannot fire again until the condition falls back to false.
                        _previousVarValues[prevKey] = conditionMet ? 1 : 0;
                    }
                    catch (Exception ex)
                    {
                        HcLog.Trace("FlagRuntimeService", $"[FlagRuntime] Failed to evaluate variable trigger for flag '{flag.Name}': {ex.Message}");
                    }
                }
            }
        }

        private void ExecuteTriggerAction(string flagName, string action, FlagStore.FlagBehavior behavior)
        {
            // Any action other than SetOn or SetOff, including an empty or unknown one, toggles
            // the flag.
            switch (action)
            {
                case "Toggle":
                    ToggleFlag(flagName);
                    break;
                case "SetOn":
                    SetFlagState(flagName, true);
                    break;
                case "SetOff":
                    SetFlagState(flagName, false);
                    break;
                default:
                    ToggleFlag(flagName);
                    break;
            }
        }

        internal static string DetermineUnit(string simVarName)
        {
            // The tests run in order and the first hit wins. For example, "LIGHT LANDING" gives
            // "Bool", and "PLANE ALTITUDE" gives "feet" because "ALT" is checked before "SPEED".
            // Anything else falls back to "number".
            var up = simVarName.ToUpperInvariant();
            if (up.Contains("MASTER") || up.Contains("SWITCH") || up.Contains("LIGHT") ||
                up.Contains("AVIONICS") || (up.Contains("ELECTRICAL") && (up.Contains("BATTERY") || up.Contains("ALTERNATOR"))) || (up.Contains("GENERATOR") && up.Contains("SWITCH")) ||
                up.Contains("TAXI") || up.Contains("LANDING") || up.Contains("BEACON") || up.Contains("STROBE") || (up.Contains("NAV") && up.Contains("LIGHT")) ||
                (up.Contains("PITOT") && up.Contains("HEAT")) || (up.Contains("AUTOPILOT") && (up.Contains("MASTER") || up.Contains("AVAILABLE"))) ||
                (up.Contains("GEAR") && (up.Contains("HANDLE") || up.Contains("UP") || up.Contains("DOWN"))) ||
                (up.Contains("FLAPS") && up.Contains("HANDLE")) || (up.Contains("PARKING") && up.Contains("BRAKE")) ||
                (up.Contains("ENGINE") && (up.Contains("IGNITION") || up.Contains("STARTER"))))
            {
                return "Bool";
            }

            if (up.Contains("ALT") || up.Contains("HEIGHT") || up.Contains("AGL") || up.Contains("ABOVE GROUND"))
                return "feet";
            if (up.Contains("SPEED") || up.Contains("VELOCITY"))
                return "knots";
            if (up.Contains("TEMPERATURE"))
                return "celsius";
            if (up.Contains("PRESSURE"))
                return "millibars";
            if (up.Contains("HEADING") || up.Contains("COURSE"))
                return "degrees";
            if (up.Contains("FREQUENCY"))
                return "MHz";
            return "number";
        }

        public List<string> GetAllFlagNames()
        {
            return _flagDefinitions.Keys.OrderBy(k => k).ToList();
        }

        public string GetDiagnosticInfo()
        {
            var lines = new List<string>();
            lines.Add($"Flag Runtime Service - {_flagDefinitions.Count} flags defined");
            lines.Add("");

            foreach (var kvp in _flagDefinitions.OrderBy(x => x.Key))
            {
                var flag = kvp.Value;
                var state = GetFlagState(flag.Name);
                var stateStr = state ? "ON" : "OFF";
                var varNameRaw = flag.VariableName ?? string.Empty;
                // Despite its name, isUnit means the name already carries an L: or A: prefix. In
                // that case the name is shown as stored, with no second prefix.
                bool isUnit = varNameRaw.StartsWith("L:", StringComparison.OrdinalIgnoreCase) || varNameRaw.StartsWith("A:", StringComparison.OrdinalIgnoreCase);
                // Button indexes are shown counting from 1, and "?" is shown when the definition
                // has no index.
                string triggerInfo = flag.Type switch
                {
                    FlagStore.TriggerType.Hardware => $"Button {((flag.ButtonIndex + 1)?.ToString() ?? "?")} {flag.PressType}",
                    FlagStore.TriggerType.LVar => $"{(isUnit ? varNameRaw : "L:" + varNameRaw)} {flag.Operator} {flag.Value}",
                    FlagStore.TriggerType.SimVar => $"{(isUnit ? varNameRaw : "A:" + varNameRaw)} {flag.Operator} {flag.Value}",
                    _ => "Unknown"
                };
                lines.Add($"  {flag.Name}: {stateStr} (Trigger: {triggerInfo})");
            }

            return string.Join(Environment.NewLine, lines);
        }
    }
}
