/*
 * Maps free-form log tags to one of fifteen fixed log areas and supplies the label and description
 * the UI shows for each area. Resolve is the entry point. It looks a tag up in a case-insensitive
 * cache, and on a miss it runs ResolveUncached. That method tries an exact-name table first, then
 * an ordered list of prefix and suffix rules, and defaults to Core. Label relies on All being
 * ordered by enum value, so an area's integer value is its row index. TryParse turns an area name
 * or number into a defined LogArea.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace HangarControl.Diagnostics.Models
{
    /// <summary>
    /// The fixed set of logging subsystems ("tags"). Adding a 16th area requires
    /// incrementing <see cref="LogAreas.Count"/>.
    /// </summary>
    public enum LogArea
    {
        /// <summary>Startup, licensing, settings, storage, backups, exceptions.</summary>
        Core = 0,
        /// <summary>Hardware discovery, USB arrival/removal, DirectInput, HID.</summary>
        Devices = 1,
        /// <summary>Button, axis and encoder polling, keyboard, MIDI, Knobster.</summary>
        Input = 2,
        /// <summary>Logitech, Honeycomb Bravo and WingFlex panel and panel-LED bindings.</summary>
        Panels = 3,
        /// <summary>Control Bindings profiles, actions, conditions, axis ramps, keystrokes.</summary>
        Bindings = 4,
        /// <summary>MSFS SimConnect, SimVars, LVars, the WASM bridge, PMDG.</summary>
        Msfs = 5,
        /// <summary>DCS control, aircraft library and the plugin deploy.</summary>
        Dcs = 6,
        /// <summary>X-Plane service, command picker and plugin install.</summary>
        XPlane = 7,
        /// <summary>Stream Deck runtime, plugin and key configuration.</summary>
        StreamDeck = 8,
        /// <summary>WinWing runtime, EFIS, PAP3, MCDU.</summary>
        WinWing = 9,
        /// <summary>TouchPanel server, gauges and local window.</summary>
        TouchPanel = 10,
        /// <summary>Voice commands, speech recognition and voice settings.</summary>
        Voice = 11,
        /// <summary>Mods Hangar, app launcher and quick launch.</summary>
        ModsHangar = 12,
        /// <summary>Main window, views, dialogs and window placement.</summary>
        Ui = 13,
        /// <summary>Update checks, installs, backups and rollback.</summary>
        Updates = 14,
    }

    /// <summary>
    /// Resolution between log tags (<c>ModuleId</c> strings) and
    /// <see cref="LogArea"/> values, plus the area listing for the UI.
    /// </summary>
    public static class LogAreas
    {
        /// <summary>
        /// Number of LogArea members (values 0 through 14), kept equal to the fifteen rows of All,
        /// so an array of this length has one slot per area when indexed by (int)area.
        /// </summary>
        public const int Count = 15;

        /// <summary>Display label and one-line description for the UI.</summary>
        public static readonly (LogArea Area, string Label, string Description)[] All =
        {
            (LogArea.Core, "Core", "Startup, licensing, settings, storage, backups"),
            (LogArea.Devices, "Device Detection", "Hardware discovery, USB arrival/removal, DirectInput, HID"),
            (LogArea.Input, "Input Runtime", "Button/axis/encoder polling, keyboard, MIDI, Knobster"),
            (LogArea.Panels, "Panels", "Logitech, Honeycomb Bravo, WingFlex"),
            (LogArea.Bindings, "Control Bindings", "Profiles, actions, conditions, axis ramps, keystrokes"),
            (LogArea.Msfs, "MSFS", "SimConnect, SimVars, LVars, WASM bridge, PMDG"),
            (LogArea.Dcs, "DCS", "DCS control, aircraft library, plugin deploy"),
            (LogArea.XPlane, "X-Plane", "X-Plane service and plugin"),
            (LogArea.StreamDeck, "Stream Deck", "Stream Deck runtime, plugin, key config"),
            (LogArea.WinWing, "WinWing", "WinWing runtime, MCDU, EFIS, PAP3"),
            (LogArea.TouchPanel, "TouchPanel", "TouchPanel server, gauges, local window"),
            (LogArea.Voice, "Voice", "Voice commands and speech engine"),
            (LogArea.ModsHangar, "Mods Hangar", "Mods Hangar and app launcher"),
            (LogArea.Ui, "User Interface", "Main window, views, dialogs, window placement"),
            (LogArea.Updates, "Updates", "Update checks, installs, rollback"),
        };

        /// <summary>
        /// Case-insensitive table of known tags, checked before any prefix rule so it can override
        /// them. "binding" maps to Ui although the Binding prefix would give Bindings, and
        /// "KeyboardSender" maps to Bindings although the Keyboard prefix would give Input.
        /// "TacPadBridge" goes to Input while "TacPadLink" goes to Voice. A repeated key would not
        /// throw: the indexer initializer lets the later entry silently replace the earlier one.
        /// </summary>
        private static readonly Dictionary<string, LogArea> Exact = new(StringComparer.OrdinalIgnoreCase)
        {
            ["HangarControl"] = LogArea.Core, ["App"] = LogArea.Core, ["Licensing"] = LogArea.Core,
            ["ServiceGate"] = LogArea.Core, ["Performance"] = LogArea.Core, ["ProcessPriority"] = LogArea.Core,
            ["StoragePaths"] = LogArea.Core, ["UnhandledExceptionHandler"] = LogArea.Core,
            ["ErrorReportDialog"] = LogArea.Core, ["OrphanReaper"] = LogArea.Core,
            ["CommunityWatch"] = LogArea.Core, ["CacheManager"] = LogArea.Core, ["SettingsCache"] = LogArea.Core,
            ["SettingsStore"] = LogArea.Core, ["Settings"] = LogArea.Core,
            ["BridgeInstaller"] = LogArea.Core, ["BridgeService"] = LogArea.Core,
            ["UsbPower"] = LogArea.Core, ["UsbPowerManager"] = LogArea.Core,
            ["FileLogService"] = LogArea.Core, ["Logging"] = LogArea.Core, ["bootstrap"] = LogArea.Core,
            ["binding"] = LogArea.Ui, ["exception"] = LogArea.Core, ["scope"] = LogArea.Core,
            ["try"] = LogArea.Core, ["event"] = LogArea.Core,

            ["HardwareCatalog"] = LogArea.Devices, ["DirectInputEnumerator"] = LogArea.Devices,
            ["DirectInputReader"] = LogArea.Devices, ["DevicePresence"] = LogArea.Devices,
            ["DevicePresenceCache"] = LogArea.Devices, ["DevicePresenceWatcher"] = LogArea.Devices,
            ["DeviceChangeNotifier"] = LogArea.Devices, ["DeviceConfig"] = LogArea.Devices,
            ["DeviceConfigCache"] = LogArea.Devices, ["DeviceConfigView"] = LogArea.Devices,
            ["DeviceIdAliases"] = LogArea.Devices,
            ["DeviceIdentityService"] = LogArea.Devices, ["DeviceLibraryService"] = LogArea.Devices,
            ["DeviceStore"] = LogArea.Devices, ["HidProvider"] = LogArea.Devices,
            ["SafeHidDeviceList"] = LogArea.Devices, ["UsbDeviceMapper"] = LogArea.Devices,
            ["VJoyService"] = LogArea.Devices, ["ReconnectDevices"] = LogArea.Devices,
            ["ChooseDevices"] = LogArea.Devices, ["StaleDeviceConditions"] = LogArea.Devices,
            ["CapabilitySignatureStore"] = LogArea.Devices, ["InputNameStore"] = LogArea.Devices,

            ["GlobalInput"] = LogArea.Input, ["GlobalInputRuntime"] = LogArea.Input,
            ["EncoderManager"] = LogArea.Input, ["EncoderRuntime"] = LogArea.Input,
            ["UserEncoderStore"] = LogArea.Input, ["DedicatedEncoderDevice"] = LogArea.Input,
            ["DedicatedEncoderRuntime"] = LogArea.Input, ["SerialEncoderDevice"] = LogArea.Input,
            ["SerialEncoderProvider"] = LogArea.Input, ["SerialEncoderStore"] = LogArea.Input,
            ["SerialEncoderLearnDialog"] = LogArea.Input, ["KeyboardProvider"] = LogArea.Input,
            ["KeyboardRuntime"] = LogArea.Input, ["KeyboardConfigView"] = LogArea.Input,
            ["MidiProvider"] = LogArea.Input, ["MidiRuntime"] = LogArea.Input,
            ["MidiDeviceDef"] = LogArea.Input, ["MidiDeviceConfig"] = LogArea.Input,
            ["MidiBindingsStore"] = LogArea.Input, ["KnobsterDetection"] = LogArea.Input,
            ["KnobsterDevice"] = LogArea.Input, ["KnobsterDIDevice"] = LogArea.Input,
            ["KnobsterHidDevice"] = LogArea.Input, ["KnobsterProvider"] = LogArea.Input,
            ["KnobsterRuntime"] = LogArea.Input, ["KnobsterStore"] = LogArea.Input,

            ["BravoConfig"] = LogArea.Panels, ["BravoLedBindingStore"] = LogArea.Panels,
            ["BravoRuntime"] = LogArea.Panels,
            ["LogitechMultiPanelDevice"] = LogArea.Panels, ["LogitechMultiPanelProvider"] = LogArea.Panels,
            ["LogitechMultiPanelRuntime"] = LogArea.Panels, ["LogitechRadioPanelDevice"] = LogArea.Panels,
            ["LogitechRadioPanelProvider"] = LogArea.Panels, ["LogitechRadioPanelRuntime"] = LogArea.Panels,
            ["LogitechFipRuntime"] = LogArea.Panels, ["LogitechFipManager"] = LogArea.Panels,
            ["LogitechFipDevice"] = LogArea.Panels, ["LogitechFipStore"] = LogArea.Panels,
            ["LogitechSwitchPanelDevice"] = LogArea.Panels, ["LogitechSwitchPanelProvider"] = LogArea.Panels,
            ["LogitechSwitchPanelRuntime"] = LogArea.Panels,
            ["WingFlexDap500Runtime"] = LogArea.Panels, ["WingFlexDap500Store"] = LogArea.Panels,
            ["WingFlexFcuCube"] = LogArea.Panels, ["WingFlexFcuCubeRuntime"] = LogArea.Panels,
            ["WingFlexProvider"] = LogArea.Panels, ["WingFlexRmp"] = LogArea.Panels,
            ["WingFlexRmpRuntime"] = LogArea.Panels,

            ["ControlBindings"] = LogArea.Bindings,
            ["ActionExecutor"] = LogArea.Bindings, ["ActionSpecEditor"] = LogArea.Bindings,
            ["Aircraft"] = LogArea.Bindings, ["AxisBindDialog"] = LogArea.Bindings,
            ["AxisOrderStore"] = LogArea.Bindings, ["BindingList"] = LogArea.Bindings,
            ["ButtonBindingStore"] = LogArea.Bindings, ["CalibrateAxis"] = LogArea.Bindings,
            ["CalibrationStore"] = LogArea.Bindings, ["DiscoveredKeysStore"] = LogArea.Bindings,
            ["HangersProfiles"] = LogArea.Bindings, ["HangersProfilesView"] = LogArea.Bindings,
            ["KeyboardSender"] = LogArea.Bindings, ["ProfileDataCache"] = LogArea.Bindings,
            ["ProfileInheritance"] = LogArea.Bindings, ["ProfileStore"] = LogArea.Bindings,
            ["ProgressiveAxisRamp"] = LogArea.Bindings, ["ProgressiveAxisRampService"] = LogArea.Bindings,
            ["ReverseThrustRT"] = LogArea.Bindings, ["ReverseThrustRuntime"] = LogArea.Bindings,
            ["TrimSyncRT"] = LogArea.Bindings, ["HcVariableRuntime"] = LogArea.Bindings,
            ["FlagRuntimeService"] = LogArea.Bindings, ["DeviceLayerGate"] = LogArea.Bindings,
            ["UnifiedBindingWindow"] = LogArea.Bindings, ["VariableBrowseMenu"] = LogArea.Bindings,

            ["SimConnect"] = LogArea.Msfs, ["SimConnectService"] = LogArea.Msfs,
            ["SimConnectPicker"] = LogArea.Msfs, ["SimConnectPickerDialog"] = LogArea.Msfs,
            ["SimConnectUnifiedCatalogCache"] = LogArea.Msfs, ["SimVarReader"] = LogArea.Msfs,
            ["SimVarProviderFactory"] = LogArea.Msfs, ["LVarReader"] = LogArea.Msfs,
            ["LVarBridge"] = LogArea.Msfs, ["MsfsConfig"] = LogArea.Msfs,
            ["MsfsDetector"] = LogArea.Msfs, ["CommunityDrift"] = LogArea.Msfs,
            ["MsfsPathDetector"] = LogArea.Msfs, ["PmdgCommandService"] = LogArea.Msfs,
            ["ApBugBurst"] = LogArea.Msfs, ["CatalogCleanupService"] = LogArea.Msfs,
            ["SimForeground"] = LogArea.Msfs,

            ["DcsControl"] = LogArea.Dcs, ["DcsControlService"] = LogArea.Dcs,
            ["DcsAircraftLib"] = LogArea.Dcs, ["DcsPluginDeploy"] = LogArea.Dcs, ["DcsPicker"] = LogArea.Dcs,
            ["XPlaneService"] = LogArea.XPlane, ["XPlaneCommandPicker"] = LogArea.XPlane,
            ["XPlanePluginInstaller"] = LogArea.XPlane,

            ["StreamDeckRuntime"] = LogArea.StreamDeck, ["StreamDeckProvider"] = LogArea.StreamDeck,
            ["StreamDeckPlugin"] = LogArea.StreamDeck, ["StreamDeckBindingRegistry"] = LogArea.StreamDeck,
            ["StreamDeckBindingsStore"] = LogArea.StreamDeck,
            ["StreamDeckBindingWindow"] = LogArea.StreamDeck, ["StreamDeckConfigView"] = LogArea.StreamDeck,
            ["StreamDeckKeyConfigStore"] = LogArea.StreamDeck, ["StreamDeckKeySlotMap"] = LogArea.StreamDeck,
            ["SDPluginCheck"] = LogArea.StreamDeck,

            ["WinWingRuntime"] = LogArea.WinWing, ["WinWingProvider"] = LogArea.WinWing,
            ["WinWingBindingsStore"] = LogArea.WinWing, ["WinWingConfigView"] = LogArea.WinWing,
            ["WinWingDevice"] = LogArea.WinWing,
            ["WinWingEfisDevice"] = LogArea.WinWing, ["WinWingPap3Device"] = LogArea.WinWing,
            ["WinWingMcduDevice"] = LogArea.WinWing, ["WinWingMcduRuntime"] = LogArea.WinWing,
            ["WinWingFrontpanelBridge"] = LogArea.WinWing, ["WwBridge"] = LogArea.WinWing,
            ["WwMcdu"] = LogArea.WinWing, ["WwMcduRt"] = LogArea.WinWing,
            ["McduHidDriver"] = LogArea.WinWing, ["McduProviderRegistry"] = LogArea.WinWing,
            ["TestMcduProvider"] = LogArea.WinWing,

            ["TouchPanel"] = LogArea.TouchPanel, ["TouchPanelRuntime"] = LogArea.TouchPanel,
            ["TouchPanelServer"] = LogArea.TouchPanel, ["RemoteControl"] = LogArea.Ui, ["TouchPanelStore"] = LogArea.TouchPanel,
            ["TouchPanelShare"] = LogArea.TouchPanel, ["TouchPanelLocalWindow"] = LogArea.TouchPanel,
            ["GaugeLibraryStore"] = LogArea.TouchPanel,
            ["ReadoutRow"] = LogArea.TouchPanel, ["RotationPanel"] = LogArea.TouchPanel,

            ["VoiceRuntime"] = LogArea.Voice, ["VoiceAudioCapture"] = LogArea.Voice,
            ["VoiceCommandStore"] = LogArea.Voice, ["VoiceCommandTransfer"] = LogArea.Voice,
            ["VoiceConfigView"] = LogArea.Voice,
            ["VoiceLanguage"] = LogArea.Voice, ["VoiceLanguagePackDialog"] = LogArea.Voice,
            ["VoiceLinkDialog"] = LogArea.Voice, ["VoiceModelManager"] = LogArea.Voice,
            ["VoiceSettingsStore"] = LogArea.Voice, ["VoiceValues"] = LogArea.Voice,
            ["TacPadLink"] = LogArea.Voice, ["TacPadBridge"] = LogArea.Input,
            ["WhisperSpeechEngine"] = LogArea.Voice,

            ["ModsHangar"] = LogArea.ModsHangar, ["ModsHangarService"] = LogArea.ModsHangar,
            ["AppLauncher"] = LogArea.ModsHangar, ["QuickLaunchStore"] = LogArea.ModsHangar,

            ["MainWindow"] = LogArea.Ui, ["Navigation"] = LogArea.Ui, ["SettingsView"] = LogArea.Ui,
            ["LoggingSettingsWindow"] = LogArea.Ui, ["WindowPlacement"] = LogArea.Ui,
            ["WindowPositionManager"] = LogArea.Ui, ["WindowWorkArea"] = LogArea.Ui,

            ["UpdateService"] = LogArea.Updates, ["UpdateDialog"] = LogArea.Updates,
            ["UpdateRollback"] = LogArea.Updates, ["UpdateRollbackService"] = LogArea.Updates,
            ["HcBackupService"] = LogArea.Updates, ["SnapshotService"] = LogArea.Updates,
        };

        /// <summary>
        /// Memo of every tag resolved so far, keyed case-insensitively like Exact. Entries are
        /// never removed, so it holds one entry per distinct non-empty tag seen.
        /// ConcurrentDictionary lets Resolve be called from several logging threads at once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, LogArea> Cache =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Display label for an area.</summary>
        public static string Label(LogArea area)
        {
            // Relies on All being listed in enum-value order: Label(LogArea.Msfs) takes i = 5 and
            // returns All[5].Label, "MSFS". An undefined value such as (LogArea)20 fails the range
            // check and falls back to ToString(), giving "20". The row's Area is never compared,
            // so reordering All would mislabel areas.
            int i = (int)area;
            return i >= 0 && i < All.Length ? All[i].Label : area.ToString();
        }

        /// <summary>
        /// Accepts an area name in any letter case, or its numeric value: "xplane" and "7" both
        /// give XPlane. Null, empty or whitespace input returns false with area left as Core.
        /// </summary>
        public static bool TryParse(string? name, out LogArea area)
        {
            // Assigned first because the short-circuit on a blank name would otherwise leave the
            // out parameter unset.
            area = LogArea.Core;
            // Enum.TryParse succeeds for any integer string, so IsDefined is what rejects "99". In
            // that case the method returns false but area holds (LogArea)99, so callers must test
            // the result rather than the value.
            return !string.IsNullOrWhiteSpace(name)
                && Enum.TryParse(name, true, out area)
                && Enum.IsDefined(typeof(LogArea), area);
        }

        /// <summary>Resolve a log tag to an area. Cached per tag.</summary>
        public static LogArea Resolve(string moduleId)
        {
            // Null and empty tags go straight to Core without touching the cache, whose keys
            // cannot be null. Whitespace-only tags pass this check and resolve through the rules
            // to Core.
            if (string.IsNullOrEmpty(moduleId)) return LogArea.Core;
            // On a miss GetOrAdd runs ResolveUncached. Two threads racing on the same new tag may
            // both run it, which does no harm because the result depends only on the tag.
            return Cache.GetOrAdd(moduleId, ResolveUncached);
        }

        /// <summary>
        /// Pure function of the tag: exact table, then prefix rules in a fixed order, then suffix
        /// rules, then Core. Order decides tags that match several rules. "ProfileView" matches
        /// both the Profile prefix and the View suffix and gets Bindings because that check comes
        /// first, and "DeviceConfigDialog" gets Devices rather than Ui.
        /// </summary>
        private static LogArea ResolveUncached(string id)
        {
            // Both helpers ignore case, matching the case-insensitive Exact lookup, so "dcsExport"
            // and "DCSExport" both land in Dcs.
            bool Starts(string p) => id.StartsWith(p, StringComparison.OrdinalIgnoreCase);
            bool Ends(string p) => id.EndsWith(p, StringComparison.OrdinalIgnoreCase);

            // Exact names first. Anything unlisted
            // falls through to the prefix rules below.
            if (Exact.TryGetValue(id, out var exact)) return exact;

            // Peripheral modules before the generic Device* rule.
            if (Starts("Dcs")) return LogArea.Dcs;
            if (Starts("XPlane")) return LogArea.XPlane;
            if (Starts("StreamDeck") || Starts("SDPlugin")) return LogArea.StreamDeck;
            // Besides the WinWing name, the Ww, Mcdu, Fbw and Fenix prefixes all map here, so a
            // tag such as "McduPages" resolves to WinWing.
            if (Starts("WinWing") || Starts("Ww") || Starts("Mcdu") || Starts("Fbw") || Starts("Fenix")) return LogArea.WinWing;
            if (Starts("TouchPanel") || Starts("Gauge")) return LogArea.TouchPanel;
            if (Starts("Voice") || Starts("Whisper")) return LogArea.Voice;
            if (Starts("Logitech") || Starts("Bravo") || Starts("WingFlex") || Starts("Honeycomb")) return LogArea.Panels;

            if (Starts("SimConnect") || Starts("SimVar") || Starts("LVar") || Starts("Msfs") || Starts("Pmdg") || Starts("Wasm")) return LogArea.Msfs;
            // SerialEncoder and DedicatedEncoder need their own prefixes because Starts only
            // matches at the start of the tag, so "Encoder" alone would miss them.
            if (Starts("Knobster") || Starts("Encoder") || Starts("SerialEncoder") || Starts("DedicatedEncoder")
                || Starts("Keyboard") || Starts("Midi") || Starts("GlobalInput")) return LogArea.Input;
            // Usb covers tags like "UsbHubScan", but UsbPower and UsbPowerManager are caught
            // earlier by Exact and go to Core.
            if (Starts("Device") || Starts("DirectInput") || Starts("Hid") || Starts("Usb") || Starts("VJoy") || Starts("Hardware")) return LogArea.Devices;

            // These are prefix checks only, so "HcBackupService" does not start with Backup and
            // needs its Exact entry to reach Updates.
            if (Starts("Update") || Starts("Backup") || Starts("Snapshot") || Starts("Rollback")) return LogArea.Updates;
            if (Starts("ModsHangar") || Starts("AppLauncher") || Starts("QuickLaunch")) return LogArea.ModsHangar;
            // Calibrat covers both Calibrate and Calibration tags. The BindingsStore suffix
            // catches stores whose prefix matched nothing earlier, such as "RudderBindingsStore",
            // while "KnobsterBindingsStore" has already gone to Input.
            if (Starts("Profile") || Starts("Binding") || Starts("Action") || Starts("Axis") || Starts("Calibrat")
                || Ends("BindingsStore")) return LogArea.Bindings;
            // The UI suffix rules run last, so only tags no subsystem prefix claimed reach them:
            // "NotesDialog" is Ui, while "VoiceNotesDialog" stays Voice.
            if (Ends("View") || Ends("Dialog") || Ends("Window") || Starts("Window")) return LogArea.Ui;

            // Everything unmatched, including whitespace-only tags, is treated as Core.
            return LogArea.Core;
        }
    }
}
