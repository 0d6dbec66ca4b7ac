/*
 * Puts one WinWing FCU (optionally paired with an EFIS) or one PAP-3 device behind string slot
 * keys. The constructor fixes the panel type and builds fixed tables of display, LED and control
 * slots. Callers stage values with the Set methods and push them to hardware with FlushDisplay,
 * FlushLeds and FlushModeIndicators. The setters only write to dictionaries and fields, so nothing
 * reaches a device until a flush runs. Each flush resends the whole staged state, except the PAP-3
 * solenoid, which is sent only when it changes. Device exceptions in flushes, TurnOff, Reset and
 * Dispose are caught and traced rather than thrown to the caller.
 */
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using HangarControl.Devices.Abstractions;
using HangarControl.Devices.WinWing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Services.WinWing
{
    /// <summary>
    /// High-level bridge between WinWing devices (FCU, EFIS, PAP-3) and SimConnect.
    /// Provides semantic slot-based access: display fields, LED groups, and control buttons.
    /// </summary>
    public sealed class WinWingFrontpanelBridge : IDisposable
    {
        /// <summary>
        /// Tag passed as the module identifier to every LogVerbose and HcLog.Trace call in this
        /// class, so all bridge messages can be filtered together.
        /// </summary>
        private const string MODULE_ID = "WwBridge";
        /// <summary>
        /// Read once when the type is first initialized; every use goes through ?. so a null logger
        /// silently skips the verbose messages.
        /// </summary>
        private static readonly ILogService _log = App.Logger;

        /// <summary>
        /// Set only by the FCU constructor; it stays null for a PAP-3 bridge, and every FCU path
        /// checks for null or uses ?. because of that.
        /// </summary>
        private readonly WinWingDevice? _fcuDevice;
        /// <summary>
        /// Set only by the PAP-3 constructor, so exactly one of this field and _fcuDevice is
        /// non-null for any instance.
        /// </summary>
        private readonly WinWingPap3Device? _pap3Device;
        /// <summary>
        /// Optional companion device given to the FCU constructor; its presence decides whether
        /// BuildSlots adds the EFIS display, LED and control slots.
        /// </summary>
        private readonly WinWingEfisDevice? _efisDevice;
        /// <summary>
        /// Set as the first step of Dispose; FlushDisplay, FlushLeds and IsHealthy check it, but
        /// the setters keep storing values after disposal.
        /// </summary>
        private bool _disposed;

        // Mode overlay state
        private bool _speedIsMach;
        /// <summary>
        /// These mode flags are written only by SetModeIndicator and read only by
        /// FlushModeIndicators; they start false, so each mode is sent as off until a caller sets
        /// it.
        /// </summary>
        private bool _headingIsTrack;
        private bool _vsIsFpa;
        private bool _speedManaged;
        private bool _headingManaged;
        private bool _altManaged;
        /// <summary>
        /// The two dash flags have a second use: FlushFcuDisplay ORs them into the heading and
        /// vertical-speed dash arguments, so either flag can blank a field that holds a value.
        /// </summary>
        private bool _headingDashes;
        private bool _vsDashes;
        /// <summary>
        /// Unit flags for the two baro sides, overwritten together with their pressure on each
        /// SetEfisBaro call and sent alongside the QNH values on every FCU display flush.
        /// </summary>
        private bool _efisLeftIsInHg;
        private bool _efisRightIsInHg;
        /// <summary>
        /// _solenoidEngaged is the requested state and _lastSolenoidState is the last state sent.
        /// Both start false, so a solenoid that is never engaged produces no device call.
        /// </summary>
        private bool _solenoidEngaged;
        private bool _lastSolenoidState;

        // Display field state
        private readonly Dictionary<string, int?> _displayValues = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept apart from _displayValues so that a null write can record dashes while the stored
        /// value becomes 0; both dictionaries ignore case, so "DISPLAY:SPD" and "display:spd" share
        /// one entry.
        /// </summary>
        private readonly Dictionary<string, bool> _displayDashes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Initial QNH values, sent by every FCU display flush even when SetEfisBaro has never been
        /// called, so the device receives 1013 on both sides until a caller changes them.
        /// </summary>
        private int _efisLeftQnh = 1013;
        private int _efisRightQnh = 1013;

        // LED state
        private readonly Dictionary<string, bool> _ledStates = new(StringComparer.OrdinalIgnoreCase);

        // Control action slots
        private readonly List<ControlSlot> _controlSlots = new();

        // Device slot definitions
        private readonly List<DisplaySlot> _displaySlots = new();
        /// <summary>
        /// Slot tables are filled once by BuildSlots in the constructor and never changed
        /// afterward; the public read-only views return these same lists.
        /// </summary>
        private readonly List<LedSlot> _ledSlots = new();

        /// <summary>Gets the panel type of the connected device.</summary>
        public WinWingPanelType PanelType { get; }

        /// <summary>Gets the device display name.</summary>
        public string DeviceName { get; }

        /// <summary>Gets the device descriptor.</summary>
        public DeviceDescriptor Descriptor { get; }

        /// <summary>
        /// Gets or sets whether the bridge owns the devices and should dispose them.
        /// Set to false when the devices are owned by a DevicePanel.
        /// </summary>
        public bool OwnsDevices { get; set; } = true;

        /// <summary>Gets display slot definitions.</summary>
        public IReadOnlyList<DisplaySlot> DisplaySlots => _displaySlots;

        /// <summary>Gets LED slot definitions.</summary>
        public IReadOnlyList<LedSlot> LedSlots => _ledSlots;

        /// <summary>Gets control action slot definitions.</summary>
        public IReadOnlyList<ControlSlot> ControlSlots => _controlSlots;

        /// <summary>Gets whether the device has a solenoid output (PAP-3 only).</summary>
        public bool HasSolenoid => PanelType == WinWingPanelType.Pap3;

        /// <summary>Gets whether the device has EFIS integration (FCU+EFIS only).</summary>
        public bool HasEfis => _efisDevice != null;

        /// <summary>Gets whether the device is healthy and ready.</summary>
        public bool IsHealthy
        {
            // A disposed bridge always reports unhealthy, whatever the underlying device would
            // say.
            get
            {
                if (_disposed) return false;
                switch (PanelType)
                {
                    case WinWingPanelType.Fcu:
                        // For an FCU bridge only the FCU device is consulted, so a failed EFIS
                        // device does not make the bridge unhealthy.
                        return _fcuDevice?.IsHealthy ?? false;
                    case WinWingPanelType.Pap3:
                        return _pap3Device?.IsHealthy ?? false;
                    default:
                        // Only reached for a panel type neither constructor sets, so in practice
                        // this branch never decides the result.
                        return false;
                }
            }
        }

        /// <summary>FCU device reference for direct access (FCU panels only).</summary>
        public WinWingDevice? FcuDevice => _fcuDevice;

        /// <summary>PAP-3 device reference for direct access (PAP-3 panels only).</summary>
        public WinWingPap3Device? Pap3Device => _pap3Device;

        /// <summary>EFIS device reference for direct access (FCU+EFIS panels only).</summary>
        public WinWingEfisDevice? EfisDevice => _efisDevice;

        /// <summary>
        /// Initializes a new bridge for an FCU device.
        /// </summary>
        /// <param name="fcuDevice">Connected FCU device.</param>
        /// <param name="descriptor">Device descriptor.</param>
        /// <param name="efisDevice">Optional connected EFIS device.</param>
        public WinWingFrontpanelBridge(WinWingDevice fcuDevice, DeviceDescriptor descriptor, WinWingEfisDevice? efisDevice = null)
        {
            // A null device is rejected at once, before any other field is set.
            _fcuDevice = fcuDevice ?? throw new ArgumentNullException(nameof(fcuDevice));
            // Must be assigned before BuildSlots runs, because every EFIS slot is added only when
            // this field is non-null.
            _efisDevice = efisDevice;
            Descriptor = descriptor;
            PanelType = WinWingPanelType.Fcu;
            // The descriptor is not null-checked, but it is dereferenced here, so a null
            // descriptor throws NullReferenceException.
            DeviceName = descriptor.DisplayName;

            // Slot building depends on PanelType and _efisDevice, which is why it comes after both
            // are set.
            BuildSlots();

            // With an EFIS device the counts logged are Displays=6 LEDs=20 Controls=88; without
            // one they are 4, 6 and 28.
            _log?.LogVerbose(MODULE_ID, "WWBR-001", $"FCU bridge created: {DeviceName} EFIS={HasEfis} " +
                $"Displays={_displaySlots.Count} LEDs={_ledSlots.Count} Controls={_controlSlots.Count}");
        }

        /// <summary>
        /// Initializes a new bridge for a PAP-3 device.
        /// </summary>
        /// <param name="pap3Device">Connected PAP-3 device.</param>
        /// <param name="descriptor">Device descriptor.</param>
        public WinWingFrontpanelBridge(WinWingPap3Device pap3Device, DeviceDescriptor descriptor)
        {
            // This constructor never sets _efisDevice, so HasEfis is always false for a PAP-3
            // bridge.
            _pap3Device = pap3Device ?? throw new ArgumentNullException(nameof(pap3Device));
            Descriptor = descriptor;
            PanelType = WinWingPanelType.Pap3;
            DeviceName = descriptor.DisplayName;

            // For PAP-3 the logged counts are always Displays=6 LEDs=17 Controls=42.
            BuildSlots();

            _log?.LogVerbose(MODULE_ID, "WWBR-002", $"PAP-3 bridge created: {DeviceName} " +
                $"Displays={_displaySlots.Count} LEDs={_ledSlots.Count} Controls={_controlSlots.Count}");
        }

        // ------------------------------------------------------------------
        // Slot initialization
        // ------------------------------------------------------------------

        private void BuildSlots()
        {
            // Each panel type builds its displays, then its LEDs, then its controls; that order is
            // the order the public slot lists report.
            switch (PanelType)
            {
                case WinWingPanelType.Fcu:
                    BuildFcuDisplaySlots();
                    BuildFcuLedSlots();
                    BuildFcuControlSlots();
                    break;
                case WinWingPanelType.Pap3:
                    BuildPap3DisplaySlots();
                    BuildPap3LedSlots();
                    BuildPap3ControlSlots();
                    break;
            }
        }

        /// <summary>
        /// Adds the four main FCU readouts, plus the two baro readouts when an EFIS device is
        /// attached.
        /// </summary>
        private void BuildFcuDisplaySlots()
        {
            // Arguments are key, label, a number and two flags whose meaning is defined by
            // DisplaySlot, the unit text and the simulator variable name; the key is what
            // SetDisplayValue and FlushFcuDisplay use.
            _displaySlots.Add(new DisplaySlot("display:spd", "Speed", 3, false, true, "knots", "AUTOPILOT AIRSPEED HOLD VAR"));
            _displaySlots.Add(new DisplaySlot("display:hdg", "Heading", 3, false, false, "degrees", "AUTOPILOT HEADING LOCK DIR"));
            _displaySlots.Add(new DisplaySlot("display:alt", "Altitude", 5, false, false, "feet", "AUTOPILOT ALTITUDE LOCK VAR"));
            _displaySlots.Add(new DisplaySlot("display:vs", "Vertical Speed", 4, true, false, "feet per minute", "AUTOPILOT VERTICAL HOLD VAR"));

            // EFIS baro displays (FCU+EFIS only)
            if (_efisDevice != null)
            {
                // Both baro slots name the same simulator variable and differ only by key.
                // FlushFcuDisplay does not read baro values from these keys; it takes them from
                // the fields set by SetEfisBaro.
                _displaySlots.Add(new DisplaySlot("efis:left", "EFIS Left Baro", 4, false, true, "millibars", "KOHLSMAN SETTING HG"));
                _displaySlots.Add(new DisplaySlot("efis:right", "EFIS Right Baro", 4, false, true, "millibars", "KOHLSMAN SETTING HG"));
            }
        }

        /// <summary>
        /// Six FCU LEDs always exist; 14 more are added when an EFIS device is present.
        /// FlushFcuLeds sends only the first six.
        /// </summary>
        private void BuildFcuLedSlots()
        {
            _ledSlots.Add(new LedSlot("led:loc", "LOC"));
            _ledSlots.Add(new LedSlot("led:ap1", "AP1"));
            _ledSlots.Add(new LedSlot("led:ap2", "AP2"));
            _ledSlots.Add(new LedSlot("led:athr", "A/THR"));
            _ledSlots.Add(new LedSlot("led:exped", "EXPED"));
            _ledSlots.Add(new LedSlot("led:appr", "APPR"));

            // Left and right EFIS LED keys mirror each other, with "_l_" or "_r_" marking the
            // side.
            if (_efisDevice != null)
            {
                // EFIS Left LEDs
                _ledSlots.Add(new LedSlot("led:efis_l_fd", "EFIS-L FD"));
                _ledSlots.Add(new LedSlot("led:efis_l_ls", "EFIS-L LS"));
                _ledSlots.Add(new LedSlot("led:efis_l_cstr", "EFIS-L CSTR"));
                _ledSlots.Add(new LedSlot("led:efis_l_wpt", "EFIS-L WPT"));
                _ledSlots.Add(new LedSlot("led:efis_l_vord", "EFIS-L VOR.D"));
                _ledSlots.Add(new LedSlot("led:efis_l_ndb", "EFIS-L NDB"));
                _ledSlots.Add(new LedSlot("led:efis_l_arpt", "EFIS-L ARPT"));

                // EFIS Right LEDs
                _ledSlots.Add(new LedSlot("led:efis_r_fd", "EFIS-R FD"));
                _ledSlots.Add(new LedSlot("led:efis_r_ls", "EFIS-R LS"));
                _ledSlots.Add(new LedSlot("led:efis_r_cstr", "EFIS-R CSTR"));
                _ledSlots.Add(new LedSlot("led:efis_r_wpt", "EFIS-R WPT"));
                _ledSlots.Add(new LedSlot("led:efis_r_vord", "EFIS-R VOR.D"));
                _ledSlots.Add(new LedSlot("led:efis_r_ndb", "EFIS-R NDB"));
                _ledSlots.Add(new LedSlot("led:efis_r_arpt", "EFIS-R ARPT"));
            }
        }

        /// <summary>
        /// HID indices for the FCU run 1 to 28 for the main panel, 32 to 61 for EFIS left and 64 to
        /// 93 for EFIS right. No index repeats, so GetControlByButtonIndex finds at most one slot,
        /// and indices such as 29 to 31 or 62 and 63 return null.
        /// </summary>
        private void BuildFcuControlSlots()
        {
            // FCU Main Panel buttons
            AddControl("spd_enc_cw", "SPD Encoder CW", ControlSlotKind.EncoderCw, buttonIndex: 10);
            AddControl("spd_enc_ccw", "SPD Encoder CCW", ControlSlotKind.EncoderCcw, buttonIndex: 9);
            AddControl("spd_push", "SPD Push", ControlSlotKind.Button, buttonIndex: 6);
            AddControl("spd_pull", "SPD Pull", ControlSlotKind.Button, buttonIndex: 5);

            AddControl("hdg_enc_cw", "HDG Encoder CW", ControlSlotKind.EncoderCw, buttonIndex: 14);
            AddControl("hdg_enc_ccw", "HDG Encoder CCW", ControlSlotKind.EncoderCcw, buttonIndex: 13);
            AddControl("hdg_push", "HDG Push", ControlSlotKind.Button, buttonIndex: 8);
            AddControl("hdg_pull", "HDG Pull", ControlSlotKind.Button, buttonIndex: 7);

            // Altitude has two encoder pairs, inner on 17 and 18 and outer on 19 and 20, which
            // gives ALT six slots where the other knobs have four.
            AddControl("alt_inner_cw", "ALT Inner CW", ControlSlotKind.EncoderCw, buttonIndex: 18);
            AddControl("alt_inner_ccw", "ALT Inner CCW", ControlSlotKind.EncoderCcw, buttonIndex: 17);
            AddControl("alt_outer_cw", "ALT Outer CW", ControlSlotKind.EncoderCw, buttonIndex: 20);
            AddControl("alt_outer_ccw", "ALT Outer CCW", ControlSlotKind.EncoderCcw, buttonIndex: 19);
            AddControl("alt_push", "ALT Push", ControlSlotKind.Button, buttonIndex: 12);
            AddControl("alt_pull", "ALT Pull", ControlSlotKind.Button, buttonIndex: 11);

            AddControl("vs_enc_cw", "V/S Encoder CW", ControlSlotKind.EncoderCw, buttonIndex: 22);
            AddControl("vs_enc_ccw", "V/S Encoder CCW", ControlSlotKind.EncoderCcw, buttonIndex: 21);
            AddControl("vs_push", "V/S Push", ControlSlotKind.Button, buttonIndex: 16);
            AddControl("vs_pull", "V/S Pull", ControlSlotKind.Button, buttonIndex: 15);

            AddControl("ap1", "AP1", ControlSlotKind.Button, buttonIndex: 23);
            AddControl("ap2", "AP2", ControlSlotKind.Button, buttonIndex: 24);
            AddControl("athr", "A/THR", ControlSlotKind.Button, buttonIndex: 25);
            AddControl("loc", "LOC", ControlSlotKind.Button, buttonIndex: 26);
            AddControl("exped", "EXPED", ControlSlotKind.Button, buttonIndex: 27);
            AddControl("appr", "APPR", ControlSlotKind.Button, buttonIndex: 28);

            // The four toggle buttons use the lowest indices, 1 to 4, ahead of the knob push and
            // pull buttons at 5 to 16.
            AddControl("spd_mach_toggle", "SPD/MACH Toggle", ControlSlotKind.Button, buttonIndex: 1);
            AddControl("hdg_trk_toggle", "HDG/TRK Toggle", ControlSlotKind.Button, buttonIndex: 2);
            AddControl("metric_alt", "Metric ALT", ControlSlotKind.Button, buttonIndex: 3);
            AddControl("vs_fpa_toggle", "V/S FPA Toggle", ControlSlotKind.Button, buttonIndex: 4);

            // EFIS Left buttons (FCU+EFIS only)
            if (_efisDevice != null)
            {
                // The left EFIS block occupies 32 to 61 with no gaps: 30 slots made of 9 buttons,
                // 2 encoder directions and 19 switch positions.
                AddControl("efis_l_fd", "EFIS-L FD", ControlSlotKind.Button, buttonIndex: 32);
                AddControl("efis_l_ls", "EFIS-L LS", ControlSlotKind.Button, buttonIndex: 33);
                AddControl("efis_l_cstr", "EFIS-L CSTR", ControlSlotKind.Button, buttonIndex: 34);
                AddControl("efis_l_wpt", "EFIS-L WPT", ControlSlotKind.Button, buttonIndex: 35);
                AddControl("efis_l_vord", "EFIS-L VOR.D", ControlSlotKind.Button, buttonIndex: 36);
                AddControl("efis_l_ndb", "EFIS-L NDB", ControlSlotKind.Button, buttonIndex: 37);
                AddControl("efis_l_arpt", "EFIS-L ARPT", ControlSlotKind.Button, buttonIndex: 38);
                AddControl("efis_l_baro_push", "EFIS-L Baro Push", ControlSlotKind.Button, buttonIndex: 39);
                AddControl("efis_l_baro_pull", "EFIS-L Baro Pull", ControlSlotKind.Button, buttonIndex: 40);
                // The baro encoder follows the main-panel pattern, with clockwise on the higher
                // index (42) and counter-clockwise on the lower (41).
                AddControl("efis_l_baro_cw", "EFIS-L Baro CW", ControlSlotKind.EncoderCw, buttonIndex: 42);
                AddControl("efis_l_baro_ccw", "EFIS-L Baro CCW", ControlSlotKind.EncoderCcw, buttonIndex: 41);
                // Switch slots stand for the positions of multi-position selectors; the inHg and
                // hPa entries are the two positions of the baro unit selector.
                AddControl("efis_l_inhg", "EFIS-L inHg", ControlSlotKind.Switch, buttonIndex: 43);
                AddControl("efis_l_hpa", "EFIS-L hPa", ControlSlotKind.Switch, buttonIndex: 44);

                AddControl("efis_l_rose_ils", "EFIS-L ROSE ILS", ControlSlotKind.Switch, buttonIndex: 45);
                AddControl("efis_l_rose_vor", "EFIS-L ROSE VOR", ControlSlotKind.Switch, buttonIndex: 46);
                AddControl("efis_l_rose_nav", "EFIS-L ROSE NAV", ControlSlotKind.Switch, buttonIndex: 47);
                AddControl("efis_l_arc", "EFIS-L ARC", ControlSlotKind.Switch, buttonIndex: 48);
                AddControl("efis_l_plan", "EFIS-L PLAN", ControlSlotKind.Switch, buttonIndex: 49);
                // The six range positions take consecutive indices, 50 to 55, in ascending range
                // order.
                AddControl("efis_l_range_10", "EFIS-L Range 10", ControlSlotKind.Switch, buttonIndex: 50);
                AddControl("efis_l_range_20", "EFIS-L Range 20", ControlSlotKind.Switch, buttonIndex: 51);
                AddControl("efis_l_range_40", "EFIS-L Range 40", ControlSlotKind.Switch, buttonIndex: 52);
                AddControl("efis_l_range_80", "EFIS-L Range 80", ControlSlotKind.Switch, buttonIndex: 53);
                AddControl("efis_l_range_160", "EFIS-L Range 160", ControlSlotKind.Switch, buttonIndex: 54);
                AddControl("efis_l_range_320", "EFIS-L Range 320", ControlSlotKind.Switch, buttonIndex: 55);

                // The left-side selector positions are listed ADF, OFF, VOR for each of the two
                // selectors.
                AddControl("efis_l_adf1", "EFIS-L ADF1", ControlSlotKind.Switch, buttonIndex: 56);
                AddControl("efis_l_1off", "EFIS-L 1-OFF", ControlSlotKind.Switch, buttonIndex: 57);
                AddControl("efis_l_vor1", "EFIS-L VOR1", ControlSlotKind.Switch, buttonIndex: 58);
                AddControl("efis_l_adf2", "EFIS-L ADF2", ControlSlotKind.Switch, buttonIndex: 59);
                AddControl("efis_l_2off", "EFIS-L 2-OFF", ControlSlotKind.Switch, buttonIndex: 60);
                AddControl("efis_l_vor2", "EFIS-L VOR2", ControlSlotKind.Switch, buttonIndex: 61);

                // EFIS Right buttons
                AddControl("efis_r_fd", "EFIS-R FD", ControlSlotKind.Button, buttonIndex: 64);
                AddControl("efis_r_ls", "EFIS-R LS", ControlSlotKind.Button, buttonIndex: 65);
                AddControl("efis_r_cstr", "EFIS-R CSTR", ControlSlotKind.Button, buttonIndex: 66);
                AddControl("efis_r_wpt", "EFIS-R WPT", ControlSlotKind.Button, buttonIndex: 67);
                AddControl("efis_r_vord", "EFIS-R VOR.D", ControlSlotKind.Button, buttonIndex: 68);
                AddControl("efis_r_ndb", "EFIS-R NDB", ControlSlotKind.Button, buttonIndex: 69);
                AddControl("efis_r_arpt", "EFIS-R ARPT", ControlSlotKind.Button, buttonIndex: 70);
                AddControl("efis_r_baro_push", "EFIS-R Baro Push", ControlSlotKind.Button, buttonIndex: 71);
                AddControl("efis_r_baro_pull", "EFIS-R Baro Pull", ControlSlotKind.Button, buttonIndex: 72);
                AddControl("efis_r_baro_cw", "EFIS-R Baro CW", ControlSlotKind.EncoderCw, buttonIndex: 74);
                AddControl("efis_r_baro_ccw", "EFIS-R Baro CCW", ControlSlotKind.EncoderCcw, buttonIndex: 73);
                AddControl("efis_r_inhg", "EFIS-R inHg", ControlSlotKind.Switch, buttonIndex: 75);
                AddControl("efis_r_hpa", "EFIS-R hPa", ControlSlotKind.Switch, buttonIndex: 76);

                AddControl("efis_r_rose_ils", "EFIS-R ROSE ILS", ControlSlotKind.Switch, buttonIndex: 77);
                AddControl("efis_r_rose_vor", "EFIS-R ROSE VOR", ControlSlotKind.Switch, buttonIndex: 78);
                AddControl("efis_r_rose_nav", "EFIS-R ROSE NAV", ControlSlotKind.Switch, buttonIndex: 79);
                AddControl("efis_r_arc", "EFIS-R ARC", ControlSlotKind.Switch, buttonIndex: 80);
                AddControl("efis_r_plan", "EFIS-R PLAN", ControlSlotKind.Switch, buttonIndex: 81);
                AddControl("efis_r_range_10", "EFIS-R Range 10", ControlSlotKind.Switch, buttonIndex: 82);
                AddControl("efis_r_range_20", "EFIS-R Range 20", ControlSlotKind.Switch, buttonIndex: 83);
                AddControl("efis_r_range_40", "EFIS-R Range 40", ControlSlotKind.Switch, buttonIndex: 84);
                AddControl("efis_r_range_80", "EFIS-R Range 80", ControlSlotKind.Switch, buttonIndex: 85);
                AddControl("efis_r_range_160", "EFIS-R Range 160", ControlSlotKind.Switch, buttonIndex: 86);
                AddControl("efis_r_range_320", "EFIS-R Range 320", ControlSlotKind.Switch, buttonIndex: 87);

                // On the right side the selector positions are listed VOR, OFF, ADF, the reverse
                // of the left side, while indices 88 to 93 stay consecutive.
                AddControl("efis_r_vor1", "EFIS-R VOR1", ControlSlotKind.Switch, buttonIndex: 88);
                AddControl("efis_r_1off", "EFIS-R 1-OFF", ControlSlotKind.Switch, buttonIndex: 89);
                AddControl("efis_r_adf1", "EFIS-R ADF1", ControlSlotKind.Switch, buttonIndex: 90);
                AddControl("efis_r_vor2", "EFIS-R VOR2", ControlSlotKind.Switch, buttonIndex: 91);
                AddControl("efis_r_2off", "EFIS-R 2-OFF", ControlSlotKind.Switch, buttonIndex: 92);
                AddControl("efis_r_adf2", "EFIS-R ADF2", ControlSlotKind.Switch, buttonIndex: 93);
            }
        }

        /// <summary>
        /// PAP-3 display keys carry a "pap3:" prefix, so they never match the FCU keys even though
        /// the headings and variables overlap.
        /// </summary>
        private void BuildPap3DisplaySlots()
        {
            _displaySlots.Add(new DisplaySlot("pap3:display:ias", "IAS", 4, false, false, "knots", "AUTOPILOT AIRSPEED HOLD VAR"));
            _displaySlots.Add(new DisplaySlot("pap3:display:hdg", "Heading", 3, false, false, "degrees", "AUTOPILOT HEADING LOCK DIR"));
            _displaySlots.Add(new DisplaySlot("pap3:display:alt", "Altitude", 5, false, false, "feet", "AUTOPILOT ALTITUDE LOCK VAR"));
            _displaySlots.Add(new DisplaySlot("pap3:display:vs", "Vertical Speed", 4, true, false, "feet per minute", "AUTOPILOT VERTICAL HOLD VAR"));
            // The two course readouts name the same simulator variable with different indices
            // after the colon, one per side.
            _displaySlots.Add(new DisplaySlot("pap3:display:crs_capt", "Captain Course", 3, false, false, "degrees", "NAV OBS:1"));
            _displaySlots.Add(new DisplaySlot("pap3:display:crs_fo", "F/O Course", 3, false, false, "degrees", "NAV OBS:2"));
        }

        /// <summary>
        /// Seventeen LED slots, each of which FlushPap3Leds maps to a device LED enum value.
        /// </summary>
        private void BuildPap3LedSlots()
        {
            _ledSlots.Add(new LedSlot("led:n1", "N1"));
            _ledSlots.Add(new LedSlot("led:speed", "SPEED"));
            _ledSlots.Add(new LedSlot("led:vnav", "VNAV"));
            _ledSlots.Add(new LedSlot("led:lvl_chg", "LVL CHG"));
            _ledSlots.Add(new LedSlot("led:hdg_sel", "HDG SEL"));
            _ledSlots.Add(new LedSlot("led:lnav", "LNAV"));
            _ledSlots.Add(new LedSlot("led:vor_loc", "VOR LOC"));
            _ledSlots.Add(new LedSlot("led:app", "APP"));
            _ledSlots.Add(new LedSlot("led:alt_hld", "ALT HOLD"));
            _ledSlots.Add(new LedSlot("led:vs", "V/S"));
            _ledSlots.Add(new LedSlot("led:cmd_a", "CMD A"));
            _ledSlots.Add(new LedSlot("led:cws_a", "CWS A"));
            _ledSlots.Add(new LedSlot("led:cmd_b", "CMD B"));
            _ledSlots.Add(new LedSlot("led:cws_b", "CWS B"));
            _ledSlots.Add(new LedSlot("led:at_arm", "A/T ARM"));
            _ledSlots.Add(new LedSlot("led:fd_capt", "FD Captain"));
            _ledSlots.Add(new LedSlot("led:fd_fo", "FD F/O"));
        }

        /// <summary>
        /// PAP-3 indices start at 0 and cover 0 to 41 with no gaps, so every index in that range
        /// resolves to exactly one of the 42 slots.
        /// </summary>
        private void BuildPap3ControlSlots()
        {
            AddControl("n1", "N1", ControlSlotKind.Button, buttonIndex: 0);
            AddControl("speed", "SPEED", ControlSlotKind.Button, buttonIndex: 1);
            AddControl("vnav", "VNAV", ControlSlotKind.Button, buttonIndex: 2);
            AddControl("lvl_chg", "LVL CHG", ControlSlotKind.Button, buttonIndex: 3);
            AddControl("hdg_sel", "HDG SEL", ControlSlotKind.Button, buttonIndex: 4);
            AddControl("lnav", "LNAV", ControlSlotKind.Button, buttonIndex: 5);
            AddControl("vor_loc", "VOR LOC", ControlSlotKind.Button, buttonIndex: 6);
            AddControl("app", "APP", ControlSlotKind.Button, buttonIndex: 7);
            AddControl("alt_hld", "ALT HLD", ControlSlotKind.Button, buttonIndex: 8);
            AddControl("vs_btn", "V/S", ControlSlotKind.Button, buttonIndex: 9);
            AddControl("cmd_a", "CMD A", ControlSlotKind.Button, buttonIndex: 10);
            AddControl("cws_a", "CWS A", ControlSlotKind.Button, buttonIndex: 11);
            AddControl("cmd_b", "CMD B", ControlSlotKind.Button, buttonIndex: 12);
            AddControl("cws_b", "CWS B", ControlSlotKind.Button, buttonIndex: 13);
            AddControl("co", "C/O", ControlSlotKind.Button, buttonIndex: 14);
            AddControl("spd_intv", "SPD INTV", ControlSlotKind.Button, buttonIndex: 15);
            AddControl("alt_intv", "ALT INTV", ControlSlotKind.Button, buttonIndex: 16);

            // As on the FCU, clockwise takes the higher index of each encoder pair, e.g. CRS
            // Captain CW 18 and CCW 17.
            AddControl("crs_capt_cw", "CRS Captain CW", ControlSlotKind.EncoderCw, buttonIndex: 18);
            AddControl("crs_capt_ccw", "CRS Captain CCW", ControlSlotKind.EncoderCcw, buttonIndex: 17);
            AddControl("ias_enc_cw", "IAS Encoder CW", ControlSlotKind.EncoderCw, buttonIndex: 20);
            AddControl("ias_enc_ccw", "IAS Encoder CCW", ControlSlotKind.EncoderCcw, buttonIndex: 19);
            AddControl("hdg_enc_cw", "HDG Encoder CW", ControlSlotKind.EncoderCw, buttonIndex: 22);
            AddControl("hdg_enc_ccw", "HDG Encoder CCW", ControlSlotKind.EncoderCcw, buttonIndex: 21);
            AddControl("alt_enc_cw", "ALT Encoder CW", ControlSlotKind.EncoderCw, buttonIndex: 24);
            AddControl("alt_enc_ccw", "ALT Encoder CCW", ControlSlotKind.EncoderCcw, buttonIndex: 23);
            AddControl("crs_fo_cw", "CRS F/O CW", ControlSlotKind.EncoderCw, buttonIndex: 26);
            AddControl("crs_fo_ccw", "CRS F/O CCW", ControlSlotKind.EncoderCcw, buttonIndex: 25);
            // The V/S wheel pair sits at 38 and 39, after the switch block, and uses the encoder
            // kinds with up as clockwise and down as counter-clockwise.
            AddControl("vs_wheel_up", "V/S Wheel Up", ControlSlotKind.EncoderCw, buttonIndex: 39);
            AddControl("vs_wheel_dn", "V/S Wheel Down", ControlSlotKind.EncoderCcw, buttonIndex: 38);

            // Flight director and A/T arm are two-position switches, so each position has its own
            // Switch slot and button index.
            AddControl("fd_capt_on", "FD Captain ON", ControlSlotKind.Switch, buttonIndex: 27);
            AddControl("fd_capt_off", "FD Captain OFF", ControlSlotKind.Switch, buttonIndex: 28);
            AddControl("fd_fo_on", "FD F/O ON", ControlSlotKind.Switch, buttonIndex: 29);
            AddControl("fd_fo_off", "FD F/O OFF", ControlSlotKind.Switch, buttonIndex: 30);
            AddControl("disengage_up", "AP Disengage Up", ControlSlotKind.Button, buttonIndex: 31);
            AddControl("disengage_dn", "AP Disengage Down", ControlSlotKind.Button, buttonIndex: 32);
            // The five bank-angle positions take consecutive indices 33 to 37.
            AddControl("bank_10", "Bank 10°", ControlSlotKind.Switch, buttonIndex: 33);
            AddControl("bank_15", "Bank 15°", ControlSlotKind.Switch, buttonIndex: 34);
            AddControl("bank_20", "Bank 20°", ControlSlotKind.Switch, buttonIndex: 35);
            AddControl("bank_25", "Bank 25°", ControlSlotKind.Switch, buttonIndex: 36);
            AddControl("bank_30", "Bank 30°", ControlSlotKind.Switch, buttonIndex: 37);
            AddControl("at_arm_on", "A/T ARM ON", ControlSlotKind.Switch, buttonIndex: 40);
            AddControl("at_arm_off", "A/T ARM OFF", ControlSlotKind.Switch, buttonIndex: 41);
        }

        /// <summary>
        /// Kept as a helper so every control goes into _controlSlots in declaration order, which is
        /// the order ControlSlots exposes and the first-match order the lookups use.
        /// </summary>
        private void AddControl(string key, string displayName, ControlSlotKind kind, int buttonIndex)
        {
            _controlSlots.Add(new ControlSlot(key, displayName, kind, buttonIndex));
        }

        // ------------------------------------------------------------------
        // Display value setters
        // ------------------------------------------------------------------

        /// <summary>Sets a display value by slot key.</summary>
        /// <param name="slotKey">Slot key (e.g., "display:spd").</param>
        /// <param name="value">Display value, or null to show dashes.</param>
        public void SetDisplayValue(string slotKey, int? value)
        {
            // A null value turns on dashes and stores 0, so SetDisplayValue("display:spd", null)
            // followed by a flush calls SetSpeed(0, true).
            if (value == null)
            {
                _displayDashes[slotKey] = true;
                // Storing 0 rather than removing the key means GetValue sees a present entry, with
                // the same result as for a slot never written.
                _displayValues[slotKey] = 0;
            }
            else
            {
                _displayDashes[slotKey] = false;
                // Any key is accepted and stored, but flushes read only the fixed slot keys, so a
                // value under an unknown key is kept and never sent.
                _displayValues[slotKey] = value;
            }
        }

        /// <summary>
        /// Sets mode indicator state (LEDs for MACH/TRK/FPA, managed state, dash overlay).
        /// </summary>
        /// <param name="indicator">Indicator identifier.</param>
        /// <param name="value">True to enable.</param>
        public void SetModeIndicator(string indicator, bool value)
        {
            // The name is lower-cased before matching, so "MACH" and "mach" set the same flag; a
            // null indicator throws NullReferenceException here.
            switch (indicator.ToLowerInvariant())
            {
                case "mach": _speedIsMach = value; break;
                case "trk": _headingIsTrack = value; break;
                case "fpa": _vsIsFpa = value; break;
                case "spd_managed": _speedManaged = value; break;
                case "hdg_managed": _headingManaged = value; break;
                case "alt_managed": _altManaged = value; break;
                case "hdg_dashes": _headingDashes = value; break;
                // An unrecognized indicator falls through the switch and changes nothing, with no
                // error or log.
                case "vs_dashes": _vsDashes = value; break;
            }
        }

        /// <summary>Sets EFIS baro pressure. Stored for inclusion in the next FlushDisplay call.</summary>
        /// <param name="isLeft">True for left baro, false for right.</param>
        /// <param name="value">Pressure value.</param>
        /// <param name="isInHg">True for inHg display, false for hPa.</param>
        public void SetEfisBaro(bool isLeft, int value, bool isInHg = false)
        {
            // Each call replaces both the pressure and the unit flag for one side; the other side
            // keeps its earlier values.
            if (isLeft)
            {
                _efisLeftQnh = value;
                _efisLeftIsInHg = isInHg;
            }
            else
            {
                _efisRightQnh = value;
                _efisRightIsInHg = isInHg;
            }
        }

        /// <summary>
        /// Sets the solenoid restraint state (PAP-3 only).
        /// </summary>
        /// <param name="engaged">True to engage the solenoid restraint.</param>
        public void SetSolenoid(bool engaged)
        {
            // Only records the request; FlushPap3Display sends it, and only when it differs from
            // the state last sent.
            _solenoidEngaged = engaged;
        }

        // ------------------------------------------------------------------
        // Flush to hardware
        // ------------------------------------------------------------------

        /// <summary>Flushes all pending display changes to the device.</summary>
        public void FlushDisplay()
        {
            // Once disposed, the bridge ignores display flushes without touching either device.
            if (_disposed) return;

            try
            {
                switch (PanelType)
                {
                    case WinWingPanelType.Fcu:
                        FlushFcuDisplay();
                        break;
                    case WinWingPanelType.Pap3:
                        FlushPap3Display();
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception ends this flush and only its message is traced; setters called
                // before the throw stay unsent until the next flush, which resends everything from
                // the stored state.
                HcLog.Trace(MODULE_ID, $"[WwBridge] FlushDisplay error: {ex.Message}");
            }
        }

        private void FlushFcuDisplay()
        {
            // An unhealthy FCU skips the whole flush, including the QNH values, and the staged
            // values remain for the next call.
            if (_fcuDevice == null || !_fcuDevice.IsHealthy) return;

            int spd = GetValue("display:spd");
            bool spdDash = GetDashes("display:spd");
            _fcuDevice.SetSpeed(spd, spdDash);

            int hdg = GetValue("display:hdg");
            // The field shows dashes when its slot is null or the hdg_dashes mode is on; e.g. with
            // a stored 270 and hdg_dashes true, SetHeading receives (270, true).
            bool hdgDash = GetDashes("display:hdg") || _headingDashes;
            _fcuDevice.SetHeading(hdg, hdgDash);

            int alt = GetValue("display:alt");
            bool altDash = GetDashes("display:alt");
            _fcuDevice.SetAltitude(alt, altDash);

            int vs = GetValue("display:vs");
            bool vsDash = GetDashes("display:vs") || _vsDashes;
            _fcuDevice.SetVerticalSpeed(vs, vsDash);

            // Runs once after all four main-field setters, before the baro values are sent.
            _fcuDevice.CommitDisplays();

            // EFIS baro on FCU display
            _fcuDevice.SetEfisQnh(_efisLeftQnh, _efisRightQnh, _efisLeftIsInHg, _efisRightIsInHg);

            // Also update separate EFIS device if present
            _efisDevice?.SetQnh(_efisLeftQnh, _efisRightQnh, _efisLeftIsInHg, _efisRightIsInHg);
        }

        private void FlushPap3Display()
        {
            // Same skip rule as the FCU path: an unhealthy PAP-3 receives nothing, and the
            // solenoid change stays pending.
            if (_pap3Device == null || !_pap3Device.IsHealthy) return;

            int ias = GetValue("pap3:display:ias");
            bool iasDash = GetDashes("pap3:display:ias");
            _pap3Device.SetIAS(ias, iasDash);

            int hdg = GetValue("pap3:display:hdg");
            bool hdgDash = GetDashes("pap3:display:hdg");
            _pap3Device.SetHeading(hdg, hdgDash);

            int alt = GetValue("pap3:display:alt");
            bool altDash = GetDashes("pap3:display:alt");
            _pap3Device.SetAltitude(alt, altDash);

            int vs = GetValue("pap3:display:vs");
            bool vsDash = GetDashes("pap3:display:vs");
            _pap3Device.SetVerticalSpeed(vs, vsDash);

            // Course readouts take no dash flag, so a null course slot is sent as 0 without
            // dashes.
            _pap3Device.SetCrsCaptain(GetValue("pap3:display:crs_capt"));
            _pap3Device.SetCrsFo(GetValue("pap3:display:crs_fo"));

            // Runs after all six value setters, so every readout is set before this call.
            _pap3Device.UpdateDisplays();

            // Sends the solenoid only on a change, and records it only after the send, so an
            // exception from SetAtSolenoid leaves the change pending for the next flush.
            if (_solenoidEngaged != _lastSolenoidState)
            {
                _pap3Device.SetAtSolenoid(_solenoidEngaged);
                _lastSolenoidState = _solenoidEngaged;
            }
        }

        private int GetValue(string slotKey)
        {
            // A missing key and a stored null both give 0, so unset slots display 0 unless dashes
            // were requested.
            return _displayValues.TryGetValue(slotKey, out int? val) ? (val ?? 0) : 0;
        }

        private bool GetDashes(string slotKey)
        {
            // A missing key counts as no dashes, so a slot never written displays 0 rather than
            // dashes.
            return _displayDashes.TryGetValue(slotKey, out bool dash) && dash;
        }

        // ------------------------------------------------------------------
        // LED updates
        // ------------------------------------------------------------------

        /// <summary>Sets an LED state by slot key.</summary>
        /// <param name="slotKey">Slot key (e.g., "led:ap1").</param>
        /// <param name="on">True to turn on.</param>
        public void SetLed(string slotKey, bool on)
        {
            // Only stores the state; keys ignore case, and a key no flush reads is kept and never
            // sent.
            _ledStates[slotKey] = on;
        }

        /// <summary>Flushes all pending LED changes to the device.</summary>
        public void FlushLeds()
        {
            // Like FlushDisplay, disposal turns this into a no-op, and errors are traced rather
            // than thrown.
            if (_disposed) return;

            try
            {
                switch (PanelType)
                {
                    case WinWingPanelType.Fcu:
                        FlushFcuLeds();
                        break;
                    case WinWingPanelType.Pap3:
                        FlushPap3Leds();
                        break;
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WwBridge] FlushLeds error: {ex.Message}");
            }
        }

        private void FlushFcuLeds()
        {
            // Unlike the display flush, this does not check IsHealthy; it sends all six main LEDs
            // on every call, whether or not they changed.
            if (_fcuDevice == null) return;

            // An LED never set through SetLed is read as false, so it is sent as off.
            SendFcuLed("winwing.led.loc", GetLed("led:loc"));
            SendFcuLed("winwing.led.ap1", GetLed("led:ap1"));
            SendFcuLed("winwing.led.ap2", GetLed("led:ap2"));
            SendFcuLed("winwing.led.athr", GetLed("led:athr"));
            SendFcuLed("winwing.led.exped", GetLed("led:exped"));
            SendFcuLed("winwing.led.appr", GetLed("led:appr"));
        }

        private void SendFcuLed(string commandKind, bool on)
        {
            // The command kind string is passed as both the first and the third argument, with the
            // on or off state encoded as 1.0 or 0.0.
            _fcuDevice?.Send(new DeviceOutputCommand(
                commandKind,
                on ? 1.0 : 0.0,
                commandKind));
        }

        private void FlushPap3Leds()
        {
            if (_pap3Device == null) return;

            // All 17 PAP-3 LEDs are pushed on every flush, each read from its slot key, with unset
            // keys sent as off.
            SetPap3Led("led:n1", WinWingPap3Device.Pap3Led.N1);
            SetPap3Led("led:speed", WinWingPap3Device.Pap3Led.Speed);
            SetPap3Led("led:vnav", WinWingPap3Device.Pap3Led.Vnav);
            SetPap3Led("led:lvl_chg", WinWingPap3Device.Pap3Led.LvlChg);
            SetPap3Led("led:hdg_sel", WinWingPap3Device.Pap3Led.HdgSel);
            SetPap3Led("led:lnav", WinWingPap3Device.Pap3Led.Lnav);
            SetPap3Led("led:vor_loc", WinWingPap3Device.Pap3Led.VorLoc);
            SetPap3Led("led:app", WinWingPap3Device.Pap3Led.App);
            SetPap3Led("led:alt_hld", WinWingPap3Device.Pap3Led.AltHld);
            SetPap3Led("led:vs", WinWingPap3Device.Pap3Led.Vs);
            SetPap3Led("led:cmd_a", WinWingPap3Device.Pap3Led.CmdA);
            SetPap3Led("led:cws_a", WinWingPap3Device.Pap3Led.CwsA);
            SetPap3Led("led:cmd_b", WinWingPap3Device.Pap3Led.CmdB);
            SetPap3Led("led:cws_b", WinWingPap3Device.Pap3Led.CwsB);
            SetPap3Led("led:at_arm", WinWingPap3Device.Pap3Led.AtArm);
            // The two flight-director slot keys drive the MaCapt and MaFo device LEDs.
            SetPap3Led("led:fd_capt", WinWingPap3Device.Pap3Led.MaCapt);
            SetPap3Led("led:fd_fo", WinWingPap3Device.Pap3Led.MaFo);
        }

        private void SetPap3Led(string slotKey, WinWingPap3Device.Pap3Led led)
        {
            // Goes through ?. even though FlushPap3Leds has already checked for null, so calling
            // it with no PAP-3 device does nothing.
            _pap3Device?.SetLed(led, GetLed(slotKey));
        }

        private bool GetLed(string key)
        {
            // Returns true only for a stored true; a missing key gives false.
            return _ledStates.TryGetValue(key, out bool val) && val;
        }

        // ------------------------------------------------------------------
        // Brightness
        // ------------------------------------------------------------------

        /// <summary>Sets FCU backlight brightness (0-100).</summary>
        public void SetFcuBrightness(int displayPercent, int buttonPercent)
        {
            // Values are passed through unchanged with no clamping to the 0-100 range; on a PAP-3
            // bridge the call does nothing.
            _fcuDevice?.SetBrightness(displayPercent, buttonPercent);
        }

        /// <summary>Sets EFIS backlight brightness (0-100).</summary>
        public void SetEfisBrightness(int displayPercent, int buttonPercent)
        {
            // Sent through the FCU device handle, so a PAP-3 bridge ignores it.
            _fcuDevice?.SetEFISBrightness(displayPercent, buttonPercent);
        }

        /// <summary>Sets PAP-3 backlight brightness (0-100).</summary>
        public void SetPap3Brightness(int backlight, int lcd, int ledOverall)
        {
            // Takes three separate levels and passes them through unchanged; on an FCU bridge this
            // call does nothing.
            _pap3Device?.SetBrightness(backlight, lcd, ledOverall);
        }

        // ------------------------------------------------------------------
        // Mode overlay flush
        // ------------------------------------------------------------------

        /// <summary>Flushes stored mode indicator state to the FCU device.</summary>
        public void FlushModeIndicators()
        {
            // Mode commands exist only for the FCU; on a PAP-3 bridge the call returns without
            // sending anything.
            if (_fcuDevice == null || PanelType != WinWingPanelType.Fcu) return;

            SendFcuMode("winwing.mode.mach", _speedIsMach);
            SendFcuMode("winwing.mode.trk", _headingIsTrack);
            SendFcuMode("winwing.mode.fpa", _vsIsFpa);
            SendFcuMode("winwing.managed.spd", _speedManaged);
            SendFcuMode("winwing.managed.hdg", _headingManaged);
            SendFcuMode("winwing.managed.alt", _altManaged);
            // These two flags go to the device as mode commands here and are also ORed into the
            // heading and V/S dash arguments by FlushFcuDisplay.
            SendFcuMode("winwing.dashes.heading", _headingDashes);
            SendFcuMode("winwing.dashes.vspeed", _vsDashes);
        }

        private void SendFcuMode(string commandKind, bool value)
        {
            // Uses the same command shape as SendFcuLed: the kind string twice, with 1.0 for true
            // and 0.0 for false.
            _fcuDevice?.Send(new DeviceOutputCommand(
                commandKind,
                value ? 1.0 : 0.0,
                commandKind));
        }

        // ------------------------------------------------------------------
        // Slot queries
        // ------------------------------------------------------------------

        /// <summary>Gets a display slot by key.</summary>
        public DisplaySlot? GetDisplaySlot(string key)
            => _displaySlots.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>Gets an LED slot by key.</summary>
        public LedSlot? GetLedSlot(string key)
            => _ledSlots.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>Gets a control action slot by key.</summary>
        public ControlSlot? GetControlSlot(string key)
            => _controlSlots.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>Gets a control action slot by HID button index.</summary>
        public ControlSlot? GetControlByButtonIndex(int buttonIndex)
            => _controlSlots.FirstOrDefault(s => s.ButtonIndex == buttonIndex);

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        /// <summary>Turns off all LEDs and displays on the connected device.</summary>
        public void TurnOff()
        {
            // All devices share one try block, so an exception from the FCU call skips the PAP-3
            // and EFIS calls that follow it.
            try
            {
                _fcuDevice?.TurnOff();
                _pap3Device?.TurnOff();
                // The EFIS device is turned off alongside the FCU, so both go dark together.
                _efisDevice?.TurnOff();
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WwBridge] TurnOff error: {ex.Message}");
            }
        }

        /// <summary>Resets device state.</summary>
        public void Reset()
        {
            // Resets only the FCU or the PAP-3 device; the EFIS device is not reset here.
            try
            {
                _fcuDevice?.ResetDevice();
                // Like TurnOff, an exception from the first call skips the ones after it and is
                // traced rather than thrown.
                _pap3Device?.ResetDevice();
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WwBridge] Reset error: {ex.Message}");
            }
        }

        /// <summary>Disposes of the hardware handles if OwnsDevices is true.</summary>
        public void Dispose()
        {
            // Repeated calls return here, so devices are released at most once per bridge.
            if (_disposed) return;
            // The flag is set before any device is released, so the flush methods and IsHealthy
            // treat the bridge as gone even if releasing a device throws.
            _disposed = true;

            try
            {
                // When OwnsDevices is false the device handles stay open for their owner, and only
                // the disposed flag and the log entry result.
                if (OwnsDevices)
                {
                    _fcuDevice?.Dispose();
                    _pap3Device?.Dispose();
                    // All three disposals share one try block, so an exception from an earlier one
                    // skips the later ones, and the early return above prevents a second attempt.
                    _efisDevice?.Dispose();
                }
            }
            catch (Exception ex)
            {
                HcLog.Trace(MODULE_ID, $"[WwBridge] Dispose error: {ex.Message}");
            }

            // Logged after the try block, so this entry is written even when releasing a device
            // threw.
            _log?.LogVerbose(MODULE_ID, "WWBR-099", $"Bridge disposed: {DeviceName}");
        }
    }
}
