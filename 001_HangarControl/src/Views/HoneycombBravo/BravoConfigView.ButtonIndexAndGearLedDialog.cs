/*
 * Lets the user choose how the Bravo's six landing-gear LEDs are bound: left, nose and right legs,
 * each with a green and a red LED. It also holds a table of button positions for BravoConfigView.
 * The dialog is built with the device's own store id plus any inherited scope ids, and the
 * constructor reads the left-leg bindings across both to preselect Standard, Fixed or Custom.
 * Choosing a mode only changes the help text. OK writes the preset bindings for Standard or Fixed
 * into the device's own scope, Clear removes all six, and both then ask BravoRuntime to reload
 * bindings and close with a true result. The test buttons switch the LEDs through
 * BravoRuntime.TestLed.
 */
using HangarControl.Services.HoneycombBravo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace HangarControl.Views.HoneycombBravo
{
    public partial class BravoConfigView : Window
    {
        /// <summary>
        /// Button index constants — matches BravoButtonCatalog positional indices
        /// (after device.buttons.CopyTo(states, 1) offset: state[n] = catalog[n-1])
        /// </summary>
        private static class ButtonIndex
        {
            /// <summary>
            /// Constants are zero-based catalog positions, but the states array they index is
            /// shifted by one, so the slot to read is the constant plus one; for example GEAR_UP =
            /// 30 is read from states[31]. The 48 constants cover every position from 0 to 47
            /// exactly once, but not in name order: the TOGA buttons for levers 2 to 5 sit at 8–11
            /// between AP_MASTER and the encoder, and AXIS6_DETENT sits at 32, after the gear pair.
            /// </summary>
            public const int HDG = 0;  // states[1]
            public const int NAV = 1;  // states[2]
            public const int APR = 2;  // states[3]
            public const int REV = 3;  // states[4]
            public const int ALT = 4;  // states[5]
            public const int VS = 5;  // states[6]
            public const int IAS = 6;  // states[7]
            public const int AP_MASTER = 7;  // states[8]
            public const int AP_ENC_CW = 12; // states[13]
            public const int AP_ENC_CCW = 13; // states[14]
            public const int FLAPS_DOWN = 14; // states[15]
            public const int FLAPS_UP = 15; // states[16]
            public const int MODE_IAS = 16; // states[17]
            public const int MODE_CRS = 17; // states[18]
            public const int MODE_HDG = 18; // states[19]
            public const int MODE_VS = 19; // states[20]
            public const int MODE_ALT = 20; // states[21]
            public const int TRIM_CW = 21; // states[22]
            public const int TRIM_CCW = 22; // states[23]
            public const int AXIS1_DETENT = 23; // states[24]
            public const int AXIS2_DETENT = 24; // states[25]
            public const int AXIS3_DETENT = 25; // states[26]
            public const int AXIS4_DETENT = 26; // states[27]
            public const int AXIS5_DETENT = 27; // states[28]
            public const int AXIS6_DETENT = 32; // states[33]
            public const int LEVER1_TOGA = 28; // states[29] — TOGA button, not detent
            public const int LEVER2_TOGA = 8;  // states[9]
            public const int LEVER3_TOGA = 9;  // states[10]
            public const int LEVER4_TOGA = 10; // states[11]
            public const int LEVER5_TOGA = 11; // states[12]
            public const int LEVER3_REVERSER = 29; // states[30] — Reverser button, not detent
            public const int LEVER4_REVERSER = 47; // states[48] — Reverser button, not detent
            public const int GEAR_UP = 30; // states[31]
            public const int GEAR_DOWN = 31; // states[32]
            public const int SWITCH1_UP = 33; // states[34] (AP DISC)
            public const int SWITCH1_DOWN = 34; // states[35]
            public const int SWITCH2_UP = 35; // states[36] (Parking Brake)
            public const int SWITCH2_DOWN = 36; // states[37]
            public const int SWITCH3_UP = 37; // states[38] (Master Battery)
            public const int SWITCH3_DOWN = 38; // states[39]
            public const int SWITCH4_UP = 39; // states[40] (Master Alt)
            public const int SWITCH4_DOWN = 40; // states[41]
            public const int SWITCH5_UP = 41; // states[42] (Avionics Master)
            public const int SWITCH5_DOWN = 42; // states[43]
            public const int SWITCH6_UP = 43; // states[44] (Strobe Lights)
            public const int SWITCH6_DOWN = 44; // states[45]
            public const int SWITCH7_UP = 45; // states[46] (Fuel Pump)
            public const int SWITCH7_DOWN = 46; // states[47]
        }
    }

    public partial class BravoGearLedConfigDialog : Window
    {
        /// <summary>
        /// Each read of this property constructs a new BravoLedBindingStore. Most methods below
        /// copy it into a local once and make all their lookups through that one instance, while
        /// the preset save methods read it anew for every SetBinding call.
        /// </summary>
        private BravoLedBindingStore _store => new BravoLedBindingStore();
        private readonly Guid _storeDeviceId;
        private readonly IReadOnlyList<Guid> _inheritedScopedIds;
        /// <summary>
        /// Scope ids tried when resolving a binding: this device's own id first, then the inherited
        /// ids in the order given.
        /// </summary>
        private readonly List<Guid> _ledCandidates = new();

        public BravoGearLedConfigDialog(Guid storeDeviceId, IReadOnlyList<Guid>? inheritedScopedIds = null)
        {
            InitializeComponent();
            _storeDeviceId = storeDeviceId;
            // A null list becomes empty, so the later Count check and AddRange need no null guard.
            _inheritedScopedIds = inheritedScopedIds ?? Array.Empty<Guid>();
            _ledCandidates.Add(_storeDeviceId);
            _ledCandidates.AddRange(_inheritedScopedIds);

            // Runs after InitializeComponent because it sets the radio buttons, which must already
            // exist.
            DetectCurrentMode();
        }

        /// <summary>
        /// Removes an LED binding while preserving parent-scope inheritance.
        /// </summary>
        private void ClearLed(string ledId)
        {
            var store = _store;
            var own = store.GetOwnBinding(_storeDeviceId, ledId);
            var ownExistsActive = own != null && !own.Cleared;
            var ownExistsCleared = own != null && own.Cleared;
            // With no inherited scopes the lookup is skipped and inheritedExists stays false, so
            // the plain Clear is used.
            var inheritedExists = _inheritedScopedIds.Count > 0
                && store.ResolveBinding(_inheritedScopedIds, ledId).binding != null;
            // A tombstone is written whenever a parent scope still resolves a binding, whether or
            // not this device has a record of its own. Every other case goes through the plain Clear.
            if (inheritedExists)
            {
                store.ClearWithTombstone(_storeDeviceId, ledId);
            }
            else
            {
                store.Clear(_storeDeviceId, ledId);
            }
        }

        /// <summary>
        /// Infers the stored mode from the left leg only; the nose and right legs are not
        /// inspected. If both left LEDs are unbound, the result is Standard, the default. A red
        /// SimVar binding with at least two conditions matches the shape SaveStandardBindings
        /// writes (&gt; 0 and &lt; 100) and also maps to Standard. A green binding with no red
        /// matches what SaveFixedBindings leaves behind and maps to Fixed. Anything else, such as a
        /// red binding with one condition, is Custom.
        /// </summary>
        private void DetectCurrentMode()
        {
            var store = _store;
            var lgGreen = store.ResolveBinding(_ledCandidates, "GEAR_L_GREEN").binding;
            var lgRed = store.ResolveBinding(_ledCandidates, "GEAR_L_RED").binding;

            if (lgGreen == null && lgRed == null)
            {
                RbStandard.IsChecked = true;
                return;
            }

            // If Conditions is null the lifted comparison yields false, so the check falls through
            // to the next case.
            if (lgRed?.BindingType == LedBindingType.SimVar &&
                lgRed.Conditions?.Count >= 2)
            {
                RbStandard.IsChecked = true;
                return;
            }

            if (lgGreen != null && lgRed == null)
            {
                RbFixed.IsChecked = true;
                return;
            }

            RbCustom.IsChecked = true;
        }

        private enum GearMode { Standard, Fixed, Custom }

        /// <summary>
        /// Standard is the fallback whenever neither Fixed nor Custom is checked, including when no
        /// radio button is checked at all.
        /// </summary>
        private GearMode GetSelectedMode()
        {
            if (RbFixed.IsChecked == true) return GearMode.Fixed;
            if (RbCustom.IsChecked == true) return GearMode.Custom;
            return GearMode.Standard;
        }

        private void GearMode_Changed(object sender, RoutedEventArgs e)
        {
            // The radio buttons' Checked event can be raised while the window is still loading,
            // before the text blocks are assigned; this guard skips those early calls.
            if (TxtInfoHeader == null) return;

            var mode = GetSelectedMode();
            switch (mode)
            {
                case GearMode.Standard:
                    TxtInfoHeader.Text = "SIMVAR MAPPING";
                    TxtInfoBody.Text = "Left: GEAR LEFT POSITION\n" +
                                       "Nose: GEAR CENTER POSITION\n" +
                                       "Right: GEAR RIGHT POSITION\n\n" +
                                       "Green ON when position = 100 (down and locked)\n" +
                                       "Red ON when position > 0 AND < 100 (in transit)";
                    break;

                case GearMode.Fixed:
                    TxtInfoHeader.Text = "FIXED GEAR";
                    TxtInfoBody.Text = "Green LEDs will be always on (tied to gear position which is\n" +
                                       "permanently 100% on non-retractable aircraft).\n\n" +
                                       "Red LEDs will be disabled.";
                    break;

                case GearMode.Custom:
                    TxtInfoHeader.Text = "CUSTOM CONFIGURATION";
                    TxtInfoBody.Text = "Click each LED dot above to open its individual binding dialog.\n" +
                                       "Each green and red LED can be independently configured with\n" +
                                       "any SimVar condition.";
                    break;
            }
        }

        private void GearLedDot_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Per-LED editing is refused outside Custom, since OK in Standard or Fixed rewrites
            // all six gear LEDs with a preset.
            if (GetSelectedMode() != GearMode.Custom)
            {
                CustomMessageBox.Show(this,
                    "Individual LED configuration is only available in Custom mode.\n\n" +
                    "Select 'Custom' above to configure each LED separately.",
                    "Custom Mode Required",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each dot's Tag carries its LED id, for example GEAR_N_RED. A click on an element
            // without a string Tag does nothing and leaves the event unhandled.
            if (sender is System.Windows.FrameworkElement el &&
                el.Tag is string ledId)
            {
                // The per-LED dialog receives only this device's own id, not the inherited scope
                // ids.
                var result = new BravoLedBindingDialog(ledId, _storeDeviceId)
                {
                    Owner = this
                }.ShowDialog();

                // Dots are repainted only when the child dialog returns true.
                if (result == true)
                    UpdateDotIndicators();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Paints a dot as lit when any candidate scope resolves a binding for its LED, so an
        /// inherited binding looks the same as one of this device's own. Unbound dots get the
        /// theme's dark fill and outline. The colour comes from whether the id contains GREEN.
        /// </summary>
        private void UpdateDotIndicators()
        {
            var dotMap = new Dictionary<string, System.Windows.Shapes.Ellipse>
            {
                { "GEAR_L_GREEN", LedLGreen },
                { "GEAR_L_RED",   LedLRed   },
                { "GEAR_N_GREEN", LedNGreen },
                { "GEAR_N_RED",   LedNRed   },
                { "GEAR_R_GREEN", LedRGreen },
                { "GEAR_R_RED",   LedRRed   },
            };

            var store = _store;
            foreach (var kv in dotMap)
            {
                var ledId = kv.Key;
                var dot = kv.Value;
                var binding = store.ResolveBinding(_ledCandidates, ledId).binding;
                bool isConfigured = binding != null;
                var isGreen = ledId.Contains("GREEN");

                if (isConfigured)
                {
                    dot.Fill = new SolidColorBrush(isGreen
                        ? System.Windows.Media.Color.FromRgb(0x00, 0xAA, 0x00)
                        : System.Windows.Media.Color.FromRgb(0xAA, 0x00, 0x00));
                    dot.Stroke = new SolidColorBrush(isGreen
                        ? System.Windows.Media.Color.FromRgb(0x00, 0xFF, 0x00)
                        : System.Windows.Media.Color.FromRgb(0xFF, 0x00, 0x00));
                }
                else
                {
                    dot.Fill = HangarControl.Helpers.ThemePalette.Bg(51, 51, 51);
                    dot.Stroke = HangarControl.Helpers.ThemePalette.Line(68, 68, 68);
                }
            }
        }

        private void BtnTestAllGreen_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from BravoRuntime is swallowed. This also skips the remaining TestLed
            // calls in the block, which can leave the LEDs partly switched.
            try
            {
                var runtime = BravoRuntime.Instance;
                runtime.TestLed("GEAR_L_GREEN", true);
                runtime.TestLed("GEAR_N_GREEN", true);
                runtime.TestLed("GEAR_R_GREEN", true);
                runtime.TestLed("GEAR_L_RED", false);
                runtime.TestLed("GEAR_N_RED", false);
                runtime.TestLed("GEAR_R_RED", false);
            }
            catch { }
        }

        private void BtnTestAllRed_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the all-green test with the colours swapped: greens off, reds on.
            try
            {
                var runtime = BravoRuntime.Instance;
                runtime.TestLed("GEAR_L_GREEN", false);
                runtime.TestLed("GEAR_N_GREEN", false);
                runtime.TestLed("GEAR_R_GREEN", false);
                runtime.TestLed("GEAR_L_RED", true);
                runtime.TestLed("GEAR_N_RED", true);
                runtime.TestLed("GEAR_R_RED", true);
            }
            catch { }
        }

        private void BtnTestOff_Click(object sender, RoutedEventArgs e)
        {
            // Turns all six gear LEDs off; a failure partway leaves the rest as they were.
            try
            {
                var runtime = BravoRuntime.Instance;
                runtime.TestLed("GEAR_L_GREEN", false);
                runtime.TestLed("GEAR_N_GREEN", false);
                runtime.TestLed("GEAR_R_GREEN", false);
                runtime.TestLed("GEAR_L_RED", false);
                runtime.TestLed("GEAR_N_RED", false);
                runtime.TestLed("GEAR_R_RED", false);
            }
            catch { }
        }

        /// <summary>
        /// One entry per gear leg: the SimVar read for that leg, then the ids of its green and red
        /// LEDs. Both preset saves and the clear-all walk this table, so a leg added here is
        /// covered by all three.
        /// </summary>
        private static readonly (string simVar, string greenLedId, string redLedId)[] GearLegs = {
            ("GEAR LEFT POSITION", "GEAR_L_GREEN", "GEAR_L_RED"),
            ("GEAR CENTER POSITION", "GEAR_N_GREEN", "GEAR_N_RED"),
            ("GEAR RIGHT POSITION", "GEAR_R_GREEN", "GEAR_R_RED"),
        };

        /// <summary>
        /// Writes two bindings per leg into this device's own scope. Traced through the conditions:
        /// position 100 lights green only; 50 satisfies &gt; 0 and &lt; 100, so it lights red only;
        /// 0 leaves both off.
        /// </summary>
        private void SaveStandardBindings()
        {
            foreach (var leg in GearLegs)
            {
                var green = new BravoLedBinding
                {
                    LedId = leg.greenLedId,
                    BindingType = LedBindingType.SimVar,
                    Logic = ConditionLogic.And,
                    Conditions = new List<LedCondition>
                    {
                        new LedCondition { SimVar = leg.simVar, Operator = "=", Value = 100.0 }
                    },
                    Inverted = false
                };
                _store.SetBinding(_storeDeviceId, green);

                var red = new BravoLedBinding
                {
                    LedId = leg.redLedId,
                    BindingType = LedBindingType.SimVar,
                    Logic = ConditionLogic.And,
                    Conditions = new List<LedCondition>
                    {
                        new LedCondition { SimVar = leg.simVar, Operator = ">", Value = 0.0 },
                        new LedCondition { SimVar = leg.simVar, Operator = "<", Value = 100.0 }
                    },
                    Inverted = false
                };
                _store.SetBinding(_storeDeviceId, red);
            }
        }

        /// <summary>
        /// Green gets a single-condition SimVar binding and red is removed through ClearLed, which
        /// uses ClearWithTombstone when a parent scope still resolves a red binding. This
        /// green-present, red-absent shape is what DetectCurrentMode reads back as Fixed.
        /// </summary>
        private void SaveFixedBindings()
        {
            foreach (var leg in GearLegs)
            {
                var green = new BravoLedBinding
                {
                    LedId = leg.greenLedId,
                    BindingType = LedBindingType.SimVar,
                    Logic = ConditionLogic.And,
                    Conditions = new List<LedCondition>
                    {
                        new LedCondition { SimVar = leg.simVar, Operator = "!= 0", Value = 0 }
                    },
                    Inverted = false
                };
                _store.SetBinding(_storeDeviceId, green);
                ClearLed(leg.redLedId);
            }
        }

        /// <summary>
        /// Clears all six gear LEDs from this device's scope, leaving a tombstone for each one a
        /// parent scope resolves.
        /// </summary>
        private void ClearAllGearBindings()
        {
            foreach (var leg in GearLegs)
            {
                ClearLed(leg.greenLedId);
                ClearLed(leg.redLedId);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Moves the borderless window by its custom title bar; DragMove requires the left
            // button to be down, which this event ensures.
            DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing via the title-bar button reports false, the same as Cancel.
            DialogResult = false;
            Close();
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            var result = CustomMessageBox.Show(this,
                "Clear all gear LED bindings?",
                "Clear Gear LEDs",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                ClearAllGearBindings();
                // Reloads after the store changes so the runtime picks up the cleared bindings.
                // The true DialogResult tells the opener that something changed.
                BravoRuntime.Instance.ReloadBindings();
                DialogResult = true;
                Close();
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Custom writes nothing here; the bindings already in the store stay as they are, such
            // as those set through the per-LED dialogs. The reload and the true result still
            // follow for every mode.
            switch (GetSelectedMode())
            {
                case GearMode.Standard:
                    SaveStandardBindings();
                    break;
                case GearMode.Fixed:
                    SaveFixedBindings();
                    break;
                case GearMode.Custom:
                    break;
            }

            BravoRuntime.Instance.ReloadBindings();
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is written to the store on Cancel, and the runtime is not reloaded.
            DialogResult = false;
            Close();
        }
    }
}
