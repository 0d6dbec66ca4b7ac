using System.Globalization;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.SimConnect;
using HangarControl.Services.XPlane;

namespace HangarControl.Services.Voice
{
    /// <summary>
    /// Value commands: "altitude 10500" sets the number said. An absolute
    /// target is what it sounds like ("heading" is the heading bug, "com 1" is COM
    /// active, "squawk" is the transponder). A relative target ("altitude up",
    /// "heading left", "speed down", "climb", "descend") reads what the aircraft
    /// has set now, moves it by the number as said, and sets that.
    /// The default target is the standard autopilot or radio event the sim wants
    /// and needs no custom code. Fill in Custom to send it through a calculator
    /// code instead (say {value} in it) or an MSFS event named by hand.
    /// Value commands send in MSFS and X-Plane. They can't send in DCS, which
    /// this class says out loud instead of doing nothing.
    /// </summary>
    public static class VoiceValues
    {
        private const string MODULE_ID = "VoiceValues";

        // Inches of mercury to millibars. The altimeter resolves to millibars,
        // and the send turns that into KOHLSMAN_SET's 16ths of a millibar.
        private const double InHgToMb = 33.8639;

        // Added to a relative command's hint when it has a custom target and
        // nothing named to read the current value from.
        private const string SuggestReadFrom =
            " If this aircraft doesn't use the standard autopilot SimVar (Fenix, " +
            "PMDG...), fill in \"Read the current value from\" with the variable it " +
            "keeps the setting in.";

        public static bool IsTacPad ( VoiceValueKind k ) =>
             k == VoiceValueKind.TacPad || k == VoiceValueKind.TacPadGrid;

        // Course takes a radio too (OBS 1 or 2).
        public static bool UsesRadio ( VoiceValueKind k ) =>
             ( k >= VoiceValueKind.ComActive && k <= VoiceValueKind.NavStandby ) || k == VoiceValueKind.Course;

        // Vertical speed up is climb, down is a negative number, which is what
        // AP_VS_VAR_SET wants. So it uses the same up and down as the rest.
        public static bool UsesDirection ( VoiceValueKind k ) =>
            k == VoiceValueKind.VerticalSpeed || k == VoiceValueKind.Number || k == VoiceValueKind.FlapsSteps;

        // The kinds a relative move makes sense for: the heading bug, autopilot
        // altitude, speed and vertical speed.
        public static bool SupportsRelative ( VoiceValueKind k ) =>
            k == VoiceValueKind.Heading || k == VoiceValueKind.Altitude ||
            k == VoiceValueKind.Speed || k == VoiceValueKind.VerticalSpeed;

        // What a target answers to. Vertical speed uses up and down without the
        // checkbox, because it's spoken that way.
        public static bool UsesDirection ( VoiceValueTarget t ) =>
            UsesDirection ( t.Kind ) || ( t.Relative && SupportsRelative ( t.Kind ) );

        // A Relative flag on a kind that doesn't support it is ignored, and the
        // command works as an absolute one.
        private static bool IsRelative ( VoiceValueTarget t ) => t.Relative && SupportsRelative ( t.Kind );

        /// <summary>
        /// "0, 10,20 30" into 0, 10, 20, 30 in that order. Null when the text has
        /// nothing in it, so an empty box means "this aircraft calls it by notch".
        /// </summary>
        public static List<int>? ParseDetents ( string? text )
        {
            if ( string.IsNullOrWhiteSpace ( text ) )
            {
                return null;
            }

            var list = new List<int> ();

            // Commas, spaces, semicolons and slashes all separate, and runs of them collapse: "0,
            // 10;;20 / 30" is 0, 10, 20, 30. Order and duplicates are kept, because the position
            // in the list is the handle notch.
            foreach ( var part in text.Split ( new[] { ',', ' ', ';', '/' },
                StringSplitOptions.RemoveEmptyEntries ) )
            {
                // Whole digits only, because that's what the handle is: "2.5"
                // isn't a flap setting, it's a typo the user wants telling about.
                if ( !int.TryParse ( part, NumberStyles.None, CultureInfo.InvariantCulture, out var n ) )
                {
                    // One bad entry empties the whole list rather than being skipped, so Problem
                    // can tell a bad list (empty) from no list (null). NumberStyles.None refuses
                    // signs and decimals, so "-5" and "2.5" both fail.
                    return new List<int> ();
                }

                list.Add ( n );
            }

            return list;
        }

        public static string UnitFor ( VoiceValueKind k ) => k switch
        {
            VoiceValueKind.Heading or VoiceValueKind.Course => "degrees",
            VoiceValueKind.Altitude or VoiceValueKind.FlightLevel => "feet",
            VoiceValueKind.VerticalSpeed => "feet per minute",
            VoiceValueKind.Speed => "knots",
            VoiceValueKind.ComActive or VoiceValueKind.ComStandby or
            VoiceValueKind.NavActive or VoiceValueKind.NavStandby => "Hz",
            VoiceValueKind.Squawk => "the 4 digit code",
            VoiceValueKind.Altimeter => "millibars",
            VoiceValueKind.Flaps => "the flap handle notch (0 is up)",
            VoiceValueKind.FlapsSteps => "notches",
            VoiceValueKind.TacPadGrid => "the grid square",
            _ => "the number as said",
        };

        // The default event per kind. Null when the kind has no default and the
        // profile author should have said what to send.
        public static string? StandardEvent ( VoiceValueTarget t )
        {
            switch ( t.Kind )
            {
                case VoiceValueKind.Heading: return "HEADING_BUG_SET";
                case VoiceValueKind.Altitude:
                // FlightLevel resolves to feet (FL210 as 21000), so it shares the altitude event.
                case VoiceValueKind.FlightLevel: return "AP_ALT_VAR_SET_ENGLISH";
                case VoiceValueKind.VerticalSpeed: return "AP_VS_VAR_SET_ENGLISH";
                case VoiceValueKind.Speed: return "AP_SPD_VAR_SET";
                // The _HZ events take the frequency as a plain number in hertz.
                case VoiceValueKind.ComActive: return t.Radio == 2 ? "COM2_RADIO_SET_HZ" : "COM_RADIO_SET_HZ";
                case VoiceValueKind.ComStandby: return t.Radio == 2 ? "COM2_STBY_RADIO_SET_HZ" : "COM_STBY_RADIO_SET_HZ";
                case VoiceValueKind.NavActive: return t.Radio == 2 ? "NAV2_RADIO_SET_HZ" : "NAV1_RADIO_SET_HZ";
                case VoiceValueKind.NavStandby: return t.Radio == 2 ? "NAV2_STBY_SET_HZ" : "NAV1_STBY_SET_HZ";
                // XPNDR_SET takes the code in BCD (ToBcd16 below).
                case VoiceValueKind.Squawk: return "XPNDR_SET";
                // KOHLSMAN_SET takes millibars times 16.
                case VoiceValueKind.Altimeter: return "KOHLSMAN_SET";
                // VOR1_SET and VOR2_SET take the course in degrees.
                case VoiceValueKind.Course: return t.Radio == 2 ? "VOR2_SET" : "VOR1_SET";
                // Flaps set the handle variable, not an event (SendFlapsHandle).
                case VoiceValueKind.Flaps: return "FLAPS HANDLE INDEX";
                // Negative picks the direction. The count is sent by repeating the event.
                case VoiceValueKind.FlapsSteps: return t.Negative ? "FLAPS_DECR" : "FLAPS_INCR";
                default: return null;
            }
        }

        public static bool HasCustom ( VoiceValueTarget t ) => !string.IsNullOrWhiteSpace ( t.Custom );

        /// <summary>
        /// Whether the command names somewhere to read the current value from.
        /// </summary>
        public static bool HasReadFrom ( VoiceValueTarget t ) =>
            !string.IsNullOrWhiteSpace ( t.ReadFrom );

        /// <summary>
        /// For example, "sim/cockpit/autopilot/heading" is a DataRef, while "L:A/B" (colon) and "A
        /// B/C" (space) aren't.
        /// </summary>
        private static bool LooksLikeDataRef ( string target )
        {
            // X-Plane DataRefs look like a path. Anything with a colon or spaces
            // is an MSFS event or variable name instead.
            return target.Contains ( '/' ) && !target.Contains ( ':' ) && !target.Any ( char.IsWhiteSpace );
        }

        // The plain name of a sim type, for the line that turns a service-gate
        // refusal into an explanation. Unknown types pass through untouched.
        private static string SimName ( string? simType )
        {
            // null and "" both count as MSFS. Any other unknown value comes back lowercased by the
            // switch.
            return ( simType ?? "" ).ToLowerInvariant () switch
            {
                "msfs" or "" => "MSFS",
                "xplane" => "X-Plane",
                "dcs" => "DCS",
                "ats" => "ATS/ETS2",
                "custom" => "Custom Simulator",
                var other => other,
            };
        }

        /// <summary>A sample number the tools show before anyone has spoken.</summary>
        public static string Example ( VoiceValueKind k ) => k switch
        {
            VoiceValueKind.Heading => "210",
            VoiceValueKind.Altitude => "10500",
            VoiceValueKind.FlightLevel => "210",
            VoiceValueKind.VerticalSpeed => "500",
            VoiceValueKind.Speed => "250",
            VoiceValueKind.ComActive or VoiceValueKind.ComStandby => "126.35",
            VoiceValueKind.NavActive or VoiceValueKind.NavStandby => "110.5",
            VoiceValueKind.Squawk => "7700",
            VoiceValueKind.Altimeter => "29.92",
            VoiceValueKind.Course => "270",
            // A handle notch (2, not 20): 737-style aircraft use flap notches,
            // and that's what's asked for unless degrees are configured.
            VoiceValueKind.Flaps => "2",
            VoiceValueKind.FlapsSteps => "2",
            VoiceValueKind.TacPadGrid => "G5",
            VoiceValueKind.TacPad => "3",
            _ => "1",
        };

        /// <summary>
        /// The reason a target can't be used, or null when it can.
        /// </summary>
        public static string? Problem ( VoiceValueTarget t )
        {
            // Checks run in order, and the first failure is the one reported.
            if ( t == null )
            {
                return "Pick what it sets.";
            }

            // TacPad needs only its command. Scale and Offset never reach the TacPad send, so they
            // aren't checked.
            if ( IsTacPad ( t.Kind ) )
            {
                return HasCustom ( t )
                    ? null
                    : "Type the TacPad command it sends in Custom, like zoomIn or focus.";
            }

            if ( t.Kind == VoiceValueKind.Number && !HasCustom ( t ) )
            {
                return "\"Just the number\" needs a custom target to send it to.";
            }

            if ( double.IsNaN ( t.Scale ) || double.IsInfinity ( t.Scale ) || t.Scale == 0 )
            {
                return "Scale can't be 0.";
            }

            if ( double.IsNaN ( t.Offset ) || double.IsInfinity ( t.Offset ) )
            {
                return "Offset has to be a number.";
            }

            if ( t.Kind == VoiceValueKind.Flaps )
            {
                var list = ParseDetents ( t.Detents );
                // null means no list, which is allowed. Empty means an entry failed to parse.
                if ( list != null && list.Count == 0 )
                {
                    return "Flap settings have to be whole numbers, like 0, 10, 20, 30.";
                }
            }

            return null;
        }

        /// <summary>The one line about what it sends, for the save confirmation.</summary>
        public static string Describe ( VoiceValueTarget t )
        {
            if ( t == null )
            {
                return "Value command with nothing to set.";
            }

            if ( IsTacPad ( t.Kind ) )
            {
                return "Sends TacPad: " + ( HasCustom ( t ) ? t.Custom.Trim () : "?" ) +
                       " " + ( t.Kind == VoiceValueKind.TacPadGrid ? "<square>" : "<number>" );
            }

            var name = Name ( t );

            if ( HasCustom ( t ) )
            {
                // Shown only when the mapping changes the value: Scale 2 with Offset -3 reads ",
                // times 2 minus 3".
                var mapping = t.Scale != 1 || t.Offset != 0
                    ? ", times " + Fmt ( t.Scale ) + ( t.Offset >= 0 ? " plus " : " minus " ) + Fmt ( Math.Abs ( t.Offset ) )
                    : "";

                return $"Sets {name} through {t.Custom.Trim ()}{mapping}";
            }

            return $"Sets {name} ({StandardEvent ( t ) ?? "nothing"})";
        }

        /// <summary>
        /// The short line under the example in the tools: what to say, in which
        /// units, and what it sends. DCS is said out loud because a value command
        /// there does nothing at all, which would otherwise look like a bug.
        /// </summary>
        public static string Hint ( VoiceValueTarget t )
        {
            if ( IsTacPad ( t.Kind ) )
            {
                return "Sends the TacPad command in Custom to TacPad on this PC, with " +
                       ( t.Kind == VoiceValueKind.TacPadGrid
                            ? "the grid square said after it (\"focus #\", say \"focus G5\" or \"focus golf 5\")."
                            : "the number said after it (\"zoom in #\", say \"zoom in 3\")." ) +
                       " Works in DCS. TacPad has to be running.";
            }

            var unit = UnitFor ( t.Kind );

            if ( IsRelative ( t ) )
            {
                // All four relative kinds have a standard event, so StandardEvent is never null in
                // this branch.
                var readFrom = HasReadFrom ( t )
                    ? t.ReadFrom.Trim ()
                    : CurrentSimVar ( t.Kind ).name;

                return $"Reads what is set now from {readFrom} (in {unit}), " +
                    $"{( t.Negative ? "takes off" : "adds" )} the number said, and sets the result" +
                    ( HasCustom ( t )
                        ? " through the custom target, {value} in " + unit + "."
                        : " with " + StandardEvent ( t ) + "." ) +
                    ( t.Kind == VoiceValueKind.Heading ? " Wraps past 360." : " Stops at the limit instead of going past it." ) +
                    " Reading the current value needs MSFS." +
                    ( HasCustom ( t ) && !HasReadFrom ( t ) ? SuggestReadFrom : "" ) +
                    " Value commands don't work in DCS.";
            }

            if ( HasCustom ( t ) )
            {
                return $"{{value}} arrives in {unit}, then times Scale plus Offset. Calculator " +
                       "code gets {value} swapped in; an X-Plane DataRef (sim/...) gets the value " +
                       "written to it; anything else is treated as an MSFS event or variable name " +
                       "and gets the value as its data. Value commands don't work in DCS.";
            }

            if ( t.Kind == VoiceValueKind.Flaps )
            {
                return "Say the notch (\"flaps 2\"). For an aircraft that calls flaps by degrees, fill in " +
                       "its flap settings in handle order (a 737 is 0, 1, 2, 5, 10, 15, 25, 30, 40) " +
                       "and say the degrees (\"flaps 15\").";
            }

            if ( t.Kind == VoiceValueKind.FlapsSteps )
            {
                return $"Sends {StandardEvent ( t )} that many times in MSFS: \"flaps " +
                       ( t.Negative ? "decrease" : "increase" ) + " 3\" moves three notches.";
            }

            // A kind with no standard event needs a custom target to send anything.
            var note = StandardEvent ( t ) == null
                ? "Needs a custom target. {value} arrives as the number you said."
                : $"Sends {StandardEvent ( t )} in MSFS. Leave Custom empty to use it. " +
                  $"A custom target gets {{value}} in {unit}.";

            return note + " Value commands don't work in DCS.";
        }

        /// <summary>
        /// What a target sets, in words.
        /// </summary>
        private static string Name ( VoiceValueTarget t )
        {
            if ( IsRelative ( t ) )
            {
                return RelativeName ( t );
            }

            return t.Kind switch
            {
                VoiceValueKind.Heading => "the heading bug",
                VoiceValueKind.Altitude => "autopilot altitude",
                VoiceValueKind.FlightLevel => "autopilot altitude (flight level)",
                VoiceValueKind.VerticalSpeed => t.Negative ? "vertical speed (down)" : "vertical speed",
                VoiceValueKind.Speed => "autopilot speed",
                VoiceValueKind.ComActive => $"COM {t.Radio} active",
                VoiceValueKind.ComStandby => $"COM {t.Radio} standby",
                VoiceValueKind.NavActive => $"NAV {t.Radio} active",
                VoiceValueKind.NavStandby => $"NAV {t.Radio} standby",
                VoiceValueKind.Squawk => "the transponder",
                VoiceValueKind.Altimeter => "the altimeter",
                VoiceValueKind.Course => $"course {t.Radio}",
                VoiceValueKind.Flaps => ParseDetents ( t.Detents ) is { Count: > 0 } d
                    ? "the flaps (" + string.Join ( ", ", d ) + ")"
                    : "the flaps by notch",
                VoiceValueKind.FlapsSteps => t.Negative ? "the flaps, up that many notches" : "the flaps, down that many notches",
                _ => t.Negative ? "a value (negative)" : "a value",
            };
        }

        // Relative targets describe the move, not where it ends, because where it
        // ends is whatever the aircraft has set when the command is said.
        private static string RelativeName ( VoiceValueTarget t )
        {
            return t.Kind switch
            {
                VoiceValueKind.Heading => t.Negative ? "the heading bug, left by the number said" : "the heading bug, right by the number said",
                VoiceValueKind.Altitude => t.Negative ? "autopilot altitude, down by the number said" : "autopilot altitude, up by the number said",
                VoiceValueKind.Speed => t.Negative ? "autopilot speed, down by the number said" : "autopilot speed, up by the number said",
                _ => t.Negative ? "vertical speed, down by the number said" : "vertical speed, up by the number said",
            };
        }

        /// <summary>A number a value command has settled on, and what it reads back as.</summary>
        public sealed record Resolved ( double Plain, string Readback );

        /// <summary>
        /// Turns the spoken text into Plain in the unit the send wants, checked against the kind's
        /// range, or returns false with a reason to say. A relative command resolves to the signed
        /// move, and the current value is read only when it's sent.
        /// </summary>
        public static bool TryResolve ( VoiceValueTarget t, string? spoken, out Resolved resolved, out string why )
        {
            // Both outs are set first so every false return leaves them defined. resolved stays
            // (0, "") on failure.
            resolved = new Resolved ( 0, "" );
            why = "";

            var text = ( spoken ?? "" ).Trim ();
            if ( text.Length == 0 )
            {
                why = "no number heard";
                return false;
            }

            // A minus said in front flips the direction; the command's own
            // Negative flag is for the rest.
            var sayingMinus = text.StartsWith ( "-", StringComparison.Ordinal );
            // Only one leading "-" is stripped. The rest must parse with no sign at all, so "--5",
            // "+5" and a bare "-" all fail as numbers.
            var digits = sayingMinus ? text[1..] : text;

            // This runs before the number parse, on the whole text with any minus included, since
            // a grid square isn't a number.
            if ( t.Kind == VoiceValueKind.TacPadGrid )
            {
                // TacPad wants its own letter, number, and no star, so the grid
                // is normalised here rather than trusting whatever was heard.
                var grid = HangarControl.Services.TacPad.TacPadLink.NormalizeGrid ( text );
                if ( grid == null )
                {
                    why = $"\"{text}\" isn't a grid square (a letter and a number, like G5)";
                    return false;
                }

                // Plain is unused for this kind; Readback carries the grid.
                resolved = new Resolved ( 0, grid );
                return true;
            }

            // AllowDecimalPoint alone accepts no sign, no spaces and no thousands separator, so
            // "10,500" isn't a number here.
            if ( !double.TryParse ( digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n ) )
            {
                why = $"\"{text}\" isn't a number";
                return false;
            }

            // This runs before the kind switch. A relative heading therefore skips the 0 to 360
            // rule, and a relative vertical speed gets the 9,900 limit from the default arm.
            if ( IsRelative( t ) )
            {
                // The biggest move worth doing in one command. A spoken "10000"
                // for heading is a misrecognised number, and following it would
                // send the autopilot round the clock.
                double limit = t.Kind switch
                {
                    VoiceValueKind.Heading => 359,
                    VoiceValueKind.Altitude => 60000,
                    VoiceValueKind.Speed => 500,
                    _ => 9900,
                };

                // The step is rounded before the range check, so "0.4" becomes 0 and is refused as
                // a move. Math.Round rounds halves to even: 2.5 is 2 and 3.5 is 4.
                var step = (int)Math.Round ( n );
                // "heading right 400" is refused outright, not sent as a 40 degree turn.
                if ( step < 1 || step > limit )
                {
                    why = $"{text} isn't a change that fits (1 to " +
                          $"{limit.ToString ( "N0", CultureInfo.InvariantCulture )} {UnitFor ( t.Kind )})";
                    return false;
                }

                // Exclusive or: the command's own direction, flipped by a spoken minus. "heading
                // left" with "-10" turns right 10, so two negatives make a positive.
                var down = t.Negative ^ sayingMinus;

                var dir = t.Kind switch
                {
                    VoiceValueKind.Heading => down ? "heading left" : "heading right",
                    VoiceValueKind.Altitude => down ? "altitude down" : "altitude up",
                    VoiceValueKind.Speed => down ? "speed down" : "speed up",
                    _ => down ? "vertical speed down" : "vertical speed up",
                };

                // Plain is the signed move, not a target. TryApplyRelative adds it to the current
                // value at send time, so "altitude down 1000" is -1000.
                resolved = new Resolved ( down ? -step : step,
                    dir + " " + step.ToString ( "N0", CultureInfo.InvariantCulture ) );
                return true;
            }

            switch ( t.Kind )
            {
                case VoiceValueKind.Heading:
                case VoiceValueKind.Course:
                {
                    var degrees = (int)Math.Round ( n );
                    // A minus is refused rather than wrapped. 360 is taken as north and stored as
                    // 0, so it reads back "heading 000".
                    if ( sayingMinus || degrees < 0 || degrees > 360 )
                    {
                        why = $"{text} isn't a heading (0 to 360)";
                        return false;
                    }

                    if ( degrees == 360 )
                    {
                        degrees = 0;
                    }

                    var what = t.Kind == VoiceValueKind.Heading ? "heading" : $"course {t.Radio}";
                    // ":000" pads with zeros: 5 reads back "heading 005", and on radio 2 it reads
                    // "course 2 005".
                    resolved = new Resolved ( degrees, $"{what} {degrees:000}" );
                    return true;
                }

                case VoiceValueKind.Altitude:
                {
                    var feet = (int)Math.Round ( n );
                    if ( sayingMinus || feet < 0 || feet > 60000 )
                    {
                        why = $"{text} isn't an altitude (0 to 60,000 feet)";
                        return false;
                    }

                    resolved = new Resolved ( feet, "altitude " + feet.ToString ( "N0", CultureInfo.InvariantCulture ) );
                    return true;
                }

                case VoiceValueKind.FlightLevel:
                {
                    var fl = (int)Math.Round ( n );
                    if ( sayingMinus || fl < 10 || fl > 600 )
                    {
                        why = $"{text} isn't a flight level (10 to 600)";
                        return false;
                    }

                    // Plain is in feet: FL210 is 21,000, which goes to AP_ALT_VAR_SET_ENGLISH like
                    // any altitude.
                    resolved = new Resolved ( fl * 100, $"flight level {fl:000}" );
                    return true;
                }

                case VoiceValueKind.VerticalSpeed:
                {
                    var fpm = (int)Math.Round ( n );
                    // This is checked on the unsigned number before the sign goes on, so the limit
                    // is 9,900 either way. A spoken 0 passes and reads back "vertical speed up 0".
                    if ( n > 9900 )
                    {
                        why = $"{text} is too fast for vertical speed (up to 9,900 fpm)";
                        return false;
                    }

                    // Either a spoken minus or the command's Negative makes this a descent. Both
                    // together still descend, which differs from the relative path's exclusive or.
                    if ( sayingMinus || t.Negative )
                    {
                        fpm = -fpm;
                    }

                    var word = fpm < 0 ? "down" : "up";
                    resolved = new Resolved ( fpm, $"vertical speed {word} {Math.Abs ( fpm ).ToString ( "N0", CultureInfo.InvariantCulture )}" );
                    return true;
                }

                case VoiceValueKind.Speed:
                {
                    var kts = (int)Math.Round ( n );
                    if ( sayingMinus || kts < 30 || kts > 999 )
                    {
                        why = $"{text} isn't a speed (30 to 999 knots)";
                        return false;
                    }

                    resolved = new Resolved ( kts, $"speed {kts}" );
                    return true;
                }

                case VoiceValueKind.ComActive:
                case VoiceValueKind.ComStandby:
                case VoiceValueKind.NavActive:
                case VoiceValueKind.NavStandby:
                {
                    var com = t.Kind is VoiceValueKind.ComActive or VoiceValueKind.ComStandby;

                    // This uses digits, not n, because TryFrequency decides where the decimal
                    // point goes.
                    if ( sayingMinus || !TryFrequency ( digits, out var raw ) )
                    {
                        why = $"{text} isn't a frequency";
                        return false;
                    }

                    // The legal range for the radio only - a NAV band COM 1 can't
                    // tune is said, rather than sent and ignored by MSFS.
                    const double comLow = 118, comHigh = 137, navLow = 108, navHigh = 118;
                    var low = com ? comLow : navLow;
                    var high = com ? comHigh : navHigh;

                    // The top of each band is excluded. 137.000 is refused for COM while 136.975
                    // is accepted, and 118.000 counts as COM, not NAV.
                    if ( raw < low || raw >= high )
                    {
                        why = $"{raw.ToString ( "0.000", CultureInfo.InvariantCulture )} isn't a " +
                              $"{( com ? "COM" : "NAV" )} frequency " +
                              $"({low.ToString ( "0" )} to {high.ToString ( "0" )})";
                        return false;
                    }

                    // Rounded to the kilohertz, then sent in hertz.
                    var hz = (long)Math.Round ( raw * 1000 );
                    var set = com ? "COM" : "NAV";
                    var standby = t.Kind is VoiceValueKind.ComStandby or VoiceValueKind.NavStandby ? " standby" : "";

                    // The rounded value is in kilohertz (121.5 gives 121500), and Plain is that
                    // times 1000, 121,500,000 Hz, for the _HZ events. The readback divides back
                    // down to "COM 1 121.500".
                    resolved = new Resolved ( hz * 1000.0,
                        $"{set} {t.Radio}{standby} {( hz / 1000.0 ).ToString ( "0.000", CultureInfo.InvariantCulture )}" );
                    return true;
                }

                case VoiceValueKind.Squawk:
                {
                    // A transponder code is up to 4 digits, each 0 to 7.
                    if ( sayingMinus || digits.Contains ( '.' ) || digits.Length > 4 ||
                         digits.Any ( c => c < '0' || c > '7' ) )
                    {
                        why = $"{text} isn't a squawk code (4 digits, each 0 to 7)";
                        return false;
                    }

                    // Plain holds the code as a decimal number; ToBcd16 turns it
                    // into BCD when it's sent.
                    var code = digits.PadLeft ( 4, '0' );
                    // PadLeft turns "12" into the code 0012, and Plain is then 12. ToBcd16 pads it
                    // back to four digits when it's sent. A "1.2" parsed as a number above, but
                    // the decimal point refused it here.
                    resolved = new Resolved ( int.Parse ( code, CultureInfo.InvariantCulture ), "squawk " + code );
                    return true;
                }

                case VoiceValueKind.Altimeter:
                {
                    // 29.92 inHg, "2992" as digits said badly, or 1013 in mb.
                    if ( sayingMinus )
                    {
                        why = $"{text} isn't an altimeter setting";
                        return false;
                    }

                    // The three bands don't overlap, so the size of the number tells the unit.
                    // 29.92 inHg is 1013.21 mb, "2992" is read as 29.92, and 1013 is taken as
                    // millibars. Anything in the gaps, like 35 or 1500, is refused.
                    if ( n >= 27 && n <= 32 )
                    {
                        resolved = new Resolved ( n * InHgToMb, "altimeter " + n.ToString ( "0.00", CultureInfo.InvariantCulture ) );
                        return true;
                    }

                    if ( n >= 2700 && n <= 3200 )
                    {
                        var inhg = n / 100.0;
                        resolved = new Resolved ( inhg * InHgToMb, "altimeter " + inhg.ToString ( "0.00", CultureInfo.InvariantCulture ) );
                        return true;
                    }

                    if ( n >= 900 && n <= 1100 )
                    {
                        // Millibars go through unchanged and only the readback rounds. 1013.25
                        // sends 16212 and reads back "altimeter 1013".
                        resolved = new Resolved ( n, "altimeter " + Math.Round ( n ).ToString ( "0", CultureInfo.InvariantCulture ) );
                        return true;
                    }

                    why = $"{text} isn't an altimeter setting (29.92 style or 1013 style)";
                    return false;
                }

                case VoiceValueKind.Flaps:
                {
                    var handle = (int)Math.Round ( n );
                    if ( sayingMinus || handle < 0 )
                    {
                        why = $"{text} isn't a flap setting";
                        return false;
                    }

                    // A list that failed to parse comes back empty, not null, so it takes the
                    // notch path below. Problem is what reports it.
                    var detents = ParseDetents ( t.Detents );

                    // An aircraft with its own flap settings configured (a 737 is
                    // 0, 1, 2, 5, 10, 15, 25, 30, 40): the number said is one of
                    // those, and the handle is its position in the list. This is
                    // the whole reason the command exists - without it, "flaps 15"
                    // on a 737 has nothing to mean.
                    if ( detents != null && detents.Count > 0 )
                    {
                        // IndexOf returns the first match, so a setting listed twice always lands
                        // on its first notch. On the 737 list, "flaps 15" is index 5.
                        var index = detents.IndexOf ( handle );
                        if ( index < 0 )
                        {
                            why = $"flaps {handle} isn't one of this aircraft's settings " +
                                  $"({string.Join ( ", ", detents )})";
                            return false;
                        }

                        // Plain is the handle notch (the position in the list), while the readback
                        // keeps the degrees said.
                        resolved = new Resolved ( index, "flaps " + handle );
                        return true;
                    }

                    // No settings configured: the handle is one of the aircraft's
                    // own notches, counted from 0 (up). The cap is deliberately
                    // low, so degrees said without settings are caught.
                    if ( handle > 10 )
                    {
                        why = $"flaps {handle} sounds like degrees. Put this aircraft's flap " +
                              "settings in the command to use degrees";
                        return false;
                    }

                    resolved = new Resolved ( handle, handle == 0 ? "flaps up" : "flaps " + handle );
                    return true;
                }

                case VoiceValueKind.FlapsSteps:
                {
                    var steps = (int)Math.Round ( n );
                    if ( sayingMinus || steps < 1 || steps > 10 )
                    {
                        why = $"{text} isn't a number of notches (1 to 10)";
                        return false;
                    }

                    resolved = new Resolved ( steps, $"flaps {( t.Negative ? "up" : "down" )} " +
                        $"{steps} {( steps == 1 ? "notch" : "notches" )}" );
                    return true;
                }

                default:
                {
                    // The minus is where it was said, or the command says it.
                    var plain = sayingMinus || t.Negative ? -n : n;
                    // No range check for this kind. With Negative set, 12.5 reads back "-12.5".
                    resolved = new Resolved ( plain, Fmt ( plain ) );
                    return true;
                }
            }
        }

        /// <summary>
        /// A frequency said with or without its decimal point: without one, the
        /// first three digits are the megahertz, so "121500" is 121.5 and "1185"
        /// is 118.5.
        /// </summary>
        private static bool TryFrequency ( string digits, out double mhz )
        {
            mhz = 0;
            if ( digits.Contains ( '.' ) )
            {
                return double.TryParse ( digits, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out mhz );
            }

            if ( digits.Length < 3 || digits.Any ( ch => !char.IsDigit ( ch ) ) )
            {
                return false;
            }

            // Three digits are whole megahertz ("118" is 118.0). More digits are split after the
            // third: "1185" becomes "118.5" and "121500" becomes "121.500". Fewer than three
            // digits, or any non-digit, fail.
            var text = digits.Length == 3
                ? digits
                : digits[..3] + "." + digits[3..];

            return double.TryParse ( text, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out mhz );
        }

        /// <summary>Sends the resolved value. Returns false with a reason if that can't happen.</summary>
        public static bool Send ( VoiceValueTarget t, Resolved r, out string why ) =>
            Send ( t, r, out why, out _ );

        /// <summary>
        /// Sends the resolved value and says what to read back for it. For a
        /// relative command that is the new setting with the move asked for:
        /// "heading left 10" from 350 reads back as "heading 340 (left 10)".
        /// </summary>
        public static bool Send ( VoiceValueTarget t, Resolved r, out string why, out string readback )
        {
            why = "";
            readback = r.Readback;

            if ( IsRelative ( t ) )
            {
                // On success r becomes the absolute target, so from here on a relative command is
                // sent exactly like an absolute one. A failed read stops before anything is sent.
                if ( !TryApplyRelative ( t, r, out r, out why ) )
                {
                    return false;
                }

                readback = r.Readback;
            }

            bool sent = SendAbsolute ( t, r, out why );

            // Only a send that reported itself counts: a relative command must
            // never chain on a value that might not have landed.
            if ( sent && SupportsRelative ( t.Kind ) )
            {
                // Absolute sends of the four relative kinds are remembered too. "altitude 10000"
                // followed by "altitude up 500" within four seconds gives 10,500.
                Remember ( t.Kind, r.Plain );
            }

            return sent;
        }

        private static void Remember ( VoiceValueKind k, double value )
        {
            // Taken on every access, here and in TryReadCurrent, because Dictionary isn't safe for
            // a write alongside another access.
            lock ( s_lastSet )
            {
                // TickCount64 counts milliseconds since boot and doesn't move with clock changes,
                // so the age check holds.
                s_lastSet[k] = ( value, Environment.TickCount64 );
            }
        }

        // Everything Send can actually do, from a value already resolved to the
        // sim's own unit. The relative path resolves off the absolute value,
        // sends that, and - only when this reports true - chains off what was
        // sent.
        private static bool SendAbsolute ( VoiceValueTarget t, Resolved r, out string why )
        {
            why = "";

            if ( IsTacPad ( t.Kind ) )
            {
                if ( !HasCustom ( t ) )
                {
                    why = "it has no TacPad command";
                    return false;
                }

                // The grid word goes as the grid, normalised already; the number
                // goes as Fmt writes it.
                var word = t.Kind == VoiceValueKind.TacPadGrid ? r.Readback : Fmt ( r.Plain );

                return HangarControl.Services.TacPad.TacPadLink.Send (
                    t.Custom.Trim () + " " + word, out why );
            }

            // Exceptions from the standard and custom sends end here as false with a logged
            // warning. The TacPad branch above is outside this try.
            try
            {
                // The scale and offset are only for custom targets: the built in
                // events take the number as said, so the default box stays a no-op.
                if ( HasCustom ( t ) )
                {
                    // Plain times Scale plus Offset. Altitude 10500 with Scale 0.01 sends 105.
                    // Problem keeps Scale off 0, which would send Offset whatever was said.
                    return SendCustom ( t, r.Plain * t.Scale + t.Offset, out why );
                }

                var name = StandardEvent ( t );
                if ( name == null )
                {
                    why = "it has no custom target to send to";
                    return false;
                }

                // The standard events are MSFS events, so configured MSFS has to
                // be the sim actually being flown.
                if ( !ServiceGate.IsSimConnectEnabled )
                {
                    why = "the built in values are for MSFS. Give it a custom target for this sim";
                    return false;
                }

                // This is checked after the sim type, so a profile for another sim is told to add
                // a custom target rather than that MSFS is down.
                if ( !SimConnectService.Instance.IsConnected )
                {
                    why = "MSFS isn't connected";
                    return false;
                }

                var sc = SimConnectService.Instance;

                // Flaps are set through the handle index variable, with FLAPS_UP
                // and FLAPS_INCR as the fallback when it can't be written.
                if ( t.Kind == VoiceValueKind.Flaps )
                {
                    // Plain is already the notch, the index into the settings list when there is
                    // one.
                    return SendFlapsHandle ( sc, (int)r.Plain );
                }

                if ( t.Kind == VoiceValueKind.FlapsSteps )
                {
                    // FLAPS_INCR and FLAPS_DECR are MSFS events taking no value.
                    for ( var i = 0; i < (int)r.Plain; i++ )
                    {
                        // The events go back to back with no pause: "flaps increase 3" sends the
                        // event three times.
                        SimConnectService.SendEvent ( name );
                    }

                    return true;
                }

                // Squawk goes as BCD, the altimeter in 16ths of a millibar, the
                // rest as whole numbers.
                var send = t.Kind switch
                {
                    VoiceValueKind.Squawk => ToBcd16 ( (int)r.Plain ),
                    VoiceValueKind.Altimeter => (int)Math.Round ( r.Plain * 16 ),
                    _ => (int)Math.Round ( r.Plain ),
                };

                SimConnectService.SendEvent ( name, send );
                _log?.LogVerbose ( MODULE_ID, "VVAL-100",
                    $"Value sent: {name} = {send} ({r.Readback})" );

                return true;
            }
            catch ( Exception ex )
            {
                _log?.LogWarning ( MODULE_ID, "VVAL-W100", "Value send failed", ex );
                why = "sending it failed (see the log)";
                return false;
            }
        }

        /// <summary>
        /// Moves the flap handle to a notch by writing FLAPS HANDLE INDEX. When
        /// that write fails, it sends FLAPS_UP and then one FLAPS_INCR per notch.
        /// </summary>
        private static bool SendFlapsHandle ( SimConnectService sc, int notch )
        {
            // Nothing else is sent when the write reports success. A false from WriteSimVar, or no
            // reader, is the only thing that leads to the stepped events.
            if ( sc.SimVarReader != null
                 && sc.SimVarReader.WriteSimVar ( "FLAPS HANDLE INDEX", notch, "number" ) )
            {
                _log?.LogVerbose ( MODULE_ID, "VVAL-110",
                    $"Flap handle set to notch {notch}" );
                return true;
            }

            // FLAPS_UP first gives a known start at notch 0, so the number of FLAPS_INCR events is
            // the notch itself. Notch 3 is one UP and three INCR. The events carry no answer, so
            // this path reports true.
            SimConnectService.SendEvent ( "FLAPS_UP" );
            for ( var i = 0; i < notch; i++ )
            {
                SimConnectService.SendEvent ( "FLAPS_INCR" );
            }

            _log?.LogVerbose ( MODULE_ID, "VVAL-111",
                $"Flap handle stepped to notch {notch}" );
            return true;
        }

        // One-line issues seen this session, keyed by the target so a saved mapping that
        // stays wrong is said once, not on every phrase forever.
        private sealed class WarnOnce
        {
            public bool Add ( string key )
            {
                lock ( _seen )
                {
                    return _seen.Add ( key );
                }
            }

            /// <summary>
            /// Keys compare ignoring case, so a target retyped in another case isn't warned about
            /// again.
            /// </summary>
            private readonly HashSet<string> _seen =
                new ( StringComparer.OrdinalIgnoreCase );
        }

        private static readonly WarnOnce s_warnedNoReadFrom = new ();

        /// <summary>
        /// A relative command said within four seconds of a send for the same kind builds on the
        /// sent value instead of reading the sim.
        /// </summary>
        private const int LastSetTrustMs = 4000;

        // What each kind was last sent, and when. A relative command said soon
        // after builds on that instead of a read, which may still show the old
        // value.
        private static readonly Dictionary<VoiceValueKind, (double value, long at)> s_lastSet =
            new ();

        // Where a relative command reads the current value from.
        private enum ReadKind
        {
            SimVar,
            LVar,
            Pmdg
        }

        private static (string name, string unit) CurrentSimVar ( VoiceValueKind k ) => k switch
        {
            VoiceValueKind.Heading => ( "AUTOPILOT HEADING LOCK DIR", "degrees" ),
            VoiceValueKind.Altitude => ( "AUTOPILOT ALTITUDE LOCK VAR", "feet" ),
            VoiceValueKind.Speed => ( "AUTOPILOT AIRSPEED HOLD VAR", "knots" ),
            _ => ( "AUTOPILOT VERTICAL HOLD VAR", "feet per minute" ),
        };

        /// <summary>
        /// Subscribes the SimVars the profile's relative commands read, so the
        /// first read after a phrase already has a value. Best effort: the reads
        /// still subscribe on a miss.
        /// </summary>
        public static void PrepareRelative ( IEnumerable<VoiceValueTarget> targets )
        {
            try
            {
                var reader = SimConnectService.Instance.SimVarReader;
                if ( reader == null )
                {
                    return;
                }

                // Null targets and absolute ones are skipped. A Relative flag on a kind that can't
                // be relative counts as absolute here too.
                foreach ( var t in targets.Where ( x => x != null && IsRelative ( x ) ) )
                {
                    var (name, _, read) = ReadSource ( t );

                    // Only SimVars are subscribed; L: and PMDG reads go elsewhere.
                    if ( read == ReadKind.SimVar )
                    {
                        // Subscribed in the kind's default unit, the same one TryReadCurrent asks
                        // for.
                        reader.SubscribeAsync ( name, ReadSource ( t ).unit );
                    }
                }
            }
            catch
            {
                // best effort: the read path subscribes lazily on a miss
            }
        }

        private static (string name, string unit, ReadKind read) ReadSource ( VoiceValueTarget t )
        {
            // Nothing named: the kind's standard autopilot SimVar.
            var (defaultName, defaultUnit) = CurrentSimVar ( t.Kind );

            if ( !HasReadFrom ( t ) )
            {
                return ( defaultName, defaultUnit, ReadKind.SimVar );
            }

            var read = t.ReadFrom.Trim ();

            // PMDG:{field} reads straight out of the aircraft's SDK data rather
            // than a SimConnect SimVar.
            if ( read.StartsWith ( "PMDG:", StringComparison.OrdinalIgnoreCase ) )
            {
                // The name is kept whole, prefix included, for TryReadPmdgValue. The unit goes
                // unused on this path.
                return ( read, defaultUnit, ReadKind.Pmdg );
            }

            // L: variables are read through the bridge, not SimConnect.
            if ( read.StartsWith ( "L:", StringComparison.OrdinalIgnoreCase ) )
            {
                // The prefix and surrounding spaces go, so "L: MyVar" reads MyVar.
                return ( read.Substring ( 2 ).Trim (), defaultUnit, ReadKind.LVar );
            }

            // A: is optional and the prefix is MSFS's own, not part of the name:
            // "A:HEADING OF BUG" is the SimVar HEADING OF BUG.
            if ( read.StartsWith ( "A:", StringComparison.OrdinalIgnoreCase ) )
            {
                read = read.Substring ( 2 ).Trim ();
            }

            // Whatever is named, the unit is the kind's default: "A:HEADING OF BUG" is read in
            // degrees.
            return ( read, defaultUnit, ReadKind.SimVar );
        }

        
        /// <summary>
        /// Order: recent send, sim type, connection wait, then a PMDG, L: or SimVar read. Off the
        /// UI thread this can block for up to two seconds waiting for the connection, plus two for
        /// an L: read or 0.8 for a SimVar.
        /// </summary>
        private static bool TryReadCurrent ( VoiceValueTarget t, out double value, out string why )
        {
            static bool Ready () =>
                ServiceGate.IsSimConnectEnabled && SimConnectService.Instance.IsConnected;

            why = "";
            value = 0;
            var k = t.Kind;

            // A custom target with nothing to read from reads this kind's standard
            // SimVar, which an aircraft with its own autopilot may not use. Said
            // once per mapping, not per phrase.
            if ( HasCustom ( t ) && !HasReadFrom ( t ) &&
                 s_warnedNoReadFrom.Add ( $"{t.Kind}|{t.Custom.Trim()}" ) )
            {
                // s_warnedNoReadFrom.Add is true only the first time for this kind and target, so
                // the warning logs once per session. The read goes ahead either way.
                _log?.LogWarning ( MODULE_ID, "VVAL-W300",
                    $"Relative value command with custom target {t.Custom.Trim()} reads the standard " +
                    $"{CurrentSimVar ( t.Kind ).name}. " +
                    "If the result is wrong on this aircraft (Fenix, PMDG...), fill in " +
                    "\"Read the current value from\" on the command." );
            }

            // Just sent, and still the aircraft's state: add onto that rather
            // than reading back a base, which costs time and can be wrong.
            lock ( s_lastSet )
            {
                // Within LastSetTrustMs of the last send for this kind, that value wins over any
                // read. Two "heading right 10" commands said two seconds apart from 100 give 110,
                // then 120, even while the sim still reports 100.
                if ( s_lastSet.TryGetValue ( k, out var last ) &&
                     Environment.TickCount64 - last.at < LastSetTrustMs )
                {
                    value = last.value;
                    return true;
                }
            }

            // Reading needs MSFS to be this profile's sim.
            if ( !ServiceGate.IsSimConnectConfigured )
            {
                // This checks configuration, not connection, so the profile's sim type explains
                // the failure before any waiting.
                why = "this profile's hangar is set to " +
                      SimName ( ServiceGate.ActiveSimulatorType ) +
                      ", not MSFS, so there's nothing to read the current setting from";
                return false;
            }

            // MSFS may still be connecting. Off the UI thread, and only while the
            // runtime is running, wait up to two seconds for it.
            var onUi = System.Windows.Application.Current?.Dispatcher?.CheckAccess () ?? false;

            // There is no waiting on the UI thread, which the Sleep would freeze, and none when
            // the runtime isn't running. The message below then names the service instead.
            if ( !Ready () && !onUi && GlobalInputRuntime.Instance.IsRunning )
            {
                // 20 passes of 100 ms: up to two seconds, stopping as soon as Ready is true.
                for ( var i = 0; i < 20 && !Ready (); i++ )
                {
                    System.Threading.Thread.Sleep ( 100 );
                }
            }

            if ( !Ready () )
            {
                why = GlobalInputRuntime.Instance.IsRunning
                    ? "MSFS isn't connected, so there's nothing to change it from"
                    : "the HangarControl service isn't running, so there's nothing to read the current setting from";
                return false;
            }

            var (name, unit, read) = ReadSource ( t );

            if ( read == ReadKind.Pmdg )
            {
                if ( SimConnectService.TryReadPmdgValue ( name, out value ) )
                {
                    return true;
                }

                why = $"couldn't read {name} (the PMDG SDK data isn't coming in, or there's " +
                      "no PMDG 737 field by that name)";
                return false;
            }

            if ( read == ReadKind.LVar )
            {
                // A PMDG alias answers without the bridge.
                if ( SimConnectService.TryReadPmdgLVarAlias ( name, out value, out _ ) )
                {
                    return true;
                }

                try
                {
                    var task = Task.Run ( () => BridgeService.GetAsync ( name ) );
                    // Waits up to two seconds. A timeout, an exception or a NaN all end at the
                    // message below.
                    if ( task.Wait ( 2000 ) )
                    {
                        value = task.Result;

                        // The bridge answers NaN when the read fails.
                        if ( !double.IsNaN ( value ) && !double.IsInfinity ( value ) )
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                    // Same as the SimVar path below: false, with the remedy spoken.
                }

                why = $"couldn't read the current setting from L:{name}. " +
                      "Check the name, then say it again";
                return false;
            }

            var reader = SimConnectService.Instance.SimVarReader;
            if ( reader == null )
            {
                why = "MSFS isn't ready yet";
                return false;
            }

            // A miss starts a subscription, then waits briefly for the value
            // when not on the UI thread.
            if ( reader.TryGetValue ( name, unit, out value ) )
            {
                return true;
            }

            // Subscribing on a miss means a later try can find the value even when this one fails.
            reader.SubscribeAsync ( name, unit );

            if ( !onUi )
            {
                // 16 passes of 50 ms: up to 800 ms for the new subscription's first value, off the
                // UI thread only. On the UI thread a miss fails at once.
                for ( var i = 0; i < 16; i++ )
                {
                    System.Threading.Thread.Sleep ( 50 );
                    if ( reader.TryGetValue ( name, unit, out value ) )
                    {
                        return true;
                    }
                }
            }

            why = $"couldn't read the current setting from MSFS yet ({name}). Say it again";
            return false;
        }

        private static bool TryApplyRelative (
            VoiceValueTarget t, Resolved delta, out Resolved absolute, out string why )
        {
            // Set so the out value is defined even when the read fails.
            absolute = delta;

            if ( !TryReadCurrent ( t, out var current, out why ) )
            {
                return false;
            }

            // Add and print in the kind's own sign: up/down not positive/negative,
            // because "speed positive three" isn't something anyone says.
            var step = delta.Plain;
            // Relative moves are never 0, because TryResolve refuses steps below 1, so up and down
            // cover every step.
            var sign = step < 0 ? "down" : "up";
            var issigned = $"{sign} {Math.Abs ( step ).ToString ( "N0", CultureInfo.InvariantCulture )}";

            switch ( t.Kind )
            {
                case VoiceValueKind.Heading:
                {
                    // Headings wrap to 0 to 359, and 0 reads back as 360.
                    var heading = (int)Math.Round ( current + step );
                    // C#'s % keeps the sign of the left side, so -5 % 360 is -5. Adding 360 and
                    // taking % again gives 355. From 355, right 10 is 365, which becomes 5.
                    heading = ( ( heading % 360 ) + 360 ) % 360;

                    var word = step < 0 ? "left" : "right";
                    // From 350, left 10 reads "heading 340 (left 10)". From 10, left 10 lands on 0
                    // and reads "heading 360 (left 10)".
                    absolute = new Resolved ( heading,
                        $"heading {( heading == 0 ? 360 : heading ):000} ({word} {Math.Abs ( step ):0})" );
                    return true;
                }

                case VoiceValueKind.Altitude:
                {
                    // Clamp, not wrap: you don't climb through zero feet.
                    var feet = (int)Math.Clamp ( Math.Round ( current + step ), 0, 60000 );
                    // From 500 feet, down 1,000 stops at 0 and reads "altitude 0 (down 1,000)".
                    absolute = new Resolved ( feet, $"altitude {feet.ToString ( "N0", CultureInfo.InvariantCulture )} ({issigned})" );
                    return true;
                }

                case VoiceValueKind.Speed:
                {
                    // Clamped to the same 30 to 999 knots an absolute speed accepts.
                    var kts = (int)Math.Clamp ( Math.Round ( current + step ), 30, 999 );
                    // From 40 knots, down 20 stops at 30.
                    absolute = new Resolved ( kts, $"speed {kts} ({issigned})" );
                    return true;
                }

                default:
                {
                    // Vertical speed keeps its own sign the whole way through:
                    // +1000 while descending at 500 is a climb at 500, not 1500.
                    var fpm = (int)Math.Clamp ( Math.Round ( current + step ), -9900, 9900 );
                    // The word comes from the result, not the move. From -500, up 1000 reads
                    // "vertical speed up 500 (up 1,000)".
                    var word = fpm < 0 ? "down" : "up";
                    absolute = new Resolved ( fpm,
                        $"vertical speed {word} {Math.Abs ( fpm ).ToString ( "N0", CultureInfo.InvariantCulture )} " +
                        $"({issigned})" );
                    return true;
                }
            }
        }

        private static bool SendCustom ( VoiceValueTarget t, double value, out string why )
        {
            why = "";
            var custom = t.Custom.Trim ();

            // A custom target is a calculator code with the value put in, an
            // X-Plane DataRef with the value written to it, a B: event, or an
            // MSFS event or variable name with the value as the event's data.
            var hadRpnPrefix = SimEventText.TryStripRpnPrefix ( custom, out var rpnCode );
            // The prefix is stripped first so the tests below see the bare code.
            if ( hadRpnPrefix )
            {
                // A prefix with no code after it has nothing to run.
                if ( rpnCode.Length == 0 )
                {
                    why = "the calculator code is empty";
                    return false;
                }

                custom = rpnCode;
            }

            // Calculator code is recognised three ways: a stripped prefix, {value} anywhere, or
            // "(>" in the text. This test runs before the B: and DataRef tests, so any text with
            // {value} goes as code. Without {value}, the number goes in front: value 5 and code X
            // becomes "5 X".
            if ( hadRpnPrefix || custom.Contains ( "{value}", StringComparison.OrdinalIgnoreCase ) || custom.Contains ( "(>", StringComparison.Ordinal ) )
            {
                // A code with {value} gets the number put in where it says; any
                // other code gets the number in front of it.
                var code = custom.Contains ( "{value}", StringComparison.OrdinalIgnoreCase )
                    ? ReplaceValue ( custom, Fmt ( value ) )
                    : Fmt ( value ) + " " + custom;

                // Fire and forget: a failure or a false answer is logged.
                BridgeService.ExecuteRpnAsync ( code ).ContinueWith ( task =>
                {
                    // This runs on the thread pool (TaskScheduler.Default), not the caller's
                    // context, and logs only the base exception's message.
                    if ( task.IsFaulted )
                    {
                        _log?.LogWarning ( MODULE_ID, "VVAL-W200",
                            $"Value calculator code failed: {code} - {task.Exception?.GetBaseException ().Message}" );
                    }
                    else if ( task.IsCompletedSuccessfully && !task.Result )
                    {
                        _log?.LogWarning ( MODULE_ID, "VVAL-W201",
                            $"Value calculator code returned false: {code}" );
                    }
                }, TaskScheduler.Default );
                // True means the code was handed to the bridge. Whether it ran only reaches the
                // log.
                return true;
            }

            if ( custom.StartsWith ( "B:", StringComparison.OrdinalIgnoreCase ) )
            {
                // An MSFS B: event with the value as its data - the one kind of
                // send that is neither a code, a DataRef, nor a plain event.
                var bName = custom[2..].Trim ();
                // The name is trimmed after the prefix, so "B: X" and "B:X" send the same event.
                BridgeService.TriggerBEventWithParamsAsync ( bName, value ).ContinueWith ( task =>
                {
                    if ( task.IsFaulted )
                    {
                        _log?.LogWarning ( MODULE_ID, "VVAL-W210",
                            $"Value B: event failed: {bName} - {task.Exception?.GetBaseException ().Message}" );
                    }
                    else if ( task.IsCompletedSuccessfully && !task.Result )
                    {
                        _log?.LogWarning ( MODULE_ID, "VVAL-W211",
                            $"Value B: event returned false: {bName}" );
                    }
                }, TaskScheduler.Default );
                return true;
            }

            var isDataRef = LooksLikeDataRef ( custom );

            // X-Plane gets any word when MSFS isn't configured, and gets a DataRef whenever
            // X-Plane is configured. This comes before the running check, so an X-Plane send
            // doesn't depend on it. The value goes as a float, about seven significant digits.
            if ( ServiceGate.IsXPlaneEnabled && ( isDataRef || !ServiceGate.IsSimConnectEnabled ) )
            {
                // Value commands go where the active sim type says, and X-Plane
                // is one of the two. DataRefs have no other reading (below), so
                // configured X-Plane gets them for any word; with MSFS configured
                // as well, non-DataRef custom words are MSFS events as before.
                XPlaneService.SendDataRef ( custom, (float)value );
                return true;
            }

            // Every remaining send needs the service running.
            if ( !ServiceGate.IsRunning )
            {
                why = "the HangarControl service isn't running";
                return false;
            }

            // Say why rather than send something that can't land: a DataRef only
            // means something in X-Plane, and events need MSFS.
            if ( isDataRef )
            {
                // A DataRef that reaches here means X-Plane isn't the configured sim.
                why = $"{custom} is an X-Plane DataRef, and this profile's hangar is set to " +
                      SimName ( ServiceGate.ActiveSimulatorType );
                return false;
            }

            if ( !ServiceGate.IsSimConnectEnabled )
            {
                why = "value commands work in MSFS and X-Plane, and this profile's hangar is " +
                      "set to " + SimName ( ServiceGate.ActiveSimulatorType );
                return false;
            }

            // The name goes through the same action path as a button binding,
            // with the value as its data.
            ActionExecutor.Execute ( new ButtonBindingStore.ActionSpec
            {
                Kind = ButtonBindingStore.ActionKind.SimConnect,
                SimEvent = custom,
                SimData = value,
            } );

            // Execute's outcome isn't looked at. True means the event was handed over.
            return true;
        }

        /// <summary>
        /// Puts the number in for every {value}, in any letter case.
        /// </summary>
        private static string ReplaceValue ( string code, string number )
        {
            while ( true )
            {
                var at = code.IndexOf ( "{value}", StringComparison.OrdinalIgnoreCase );
                if ( at < 0 )
                {
                    return code;
                }

                // 7 is the length of "{value}". Each pass removes one, and the number put in (Fmt
                // output) never contains another, so the loop ends.
                code = code.Substring ( 0, at ) + number + code[ ( at + 7 ).. ];
            }
        }

        /// <summary>
        /// Reads the four decimal digits as hex, so each digit lands in its own 4 bits. 7700
        /// becomes 0x7700 (30464), and 1200 becomes 0x1200 (4608). This only holds while every
        /// digit is 0 to 9, which the squawk check in TryResolve (each digit 0 to 7) ensures.
        /// </summary>
        private static int ToBcd16 ( int code ) =>
            int.Parse ( code.ToString ( "0000", CultureInfo.InvariantCulture ), NumberStyles.HexNumber, CultureInfo.InvariantCulture );

        /// <summary>
        /// Up to six decimals, no thousands separator, invariant culture. 1013.208 is "1013.208",
        /// 0.1234567 is "0.123457", and 10500 is "10500". Calculator code, TacPad and readbacks all
        /// get this form.
        /// </summary>
        private static string Fmt ( double d ) => d.ToString ( "0.######", CultureInfo.InvariantCulture );

        // ---- Phrase hints (authoring only, never read at match time) ------

        private static readonly ILogService? _log = App.Logger;

        /// <summary>The editor's kind combo, in the order the tools offer them.</summary>
        public static readonly (VoiceValueKind kind, string label)[] Kinds =
        [
            (VoiceValueKind.Heading, "Heading bug"),
            (VoiceValueKind.Altitude, "Autopilot altitude"),
            (VoiceValueKind.FlightLevel, "Flight level"),
            (VoiceValueKind.VerticalSpeed, "Vertical speed"),
            (VoiceValueKind.Speed, "Autopilot speed"),
            (VoiceValueKind.ComActive, "COM active"),
            (VoiceValueKind.ComStandby, "COM standby"),
            (VoiceValueKind.NavActive, "NAV active"),
            (VoiceValueKind.NavStandby, "NAV standby"),
            (VoiceValueKind.Squawk, "Transponder (squawk)"),
            (VoiceValueKind.Altimeter, "Altimeter"),
            (VoiceValueKind.Course, "Course (OBS)"),
            (VoiceValueKind.Number, "Just the number (custom target)"),
            (VoiceValueKind.Flaps, "Flaps (notch or degrees)"),
            (VoiceValueKind.FlapsSteps, "Flaps, this many notches"),
            (VoiceValueKind.TacPad, "TacPad command, with a number"),
            (VoiceValueKind.TacPadGrid, "TacPad command, with a grid square"),
        ];

        /// <summary>
        /// Drafts a value target from a phrase's words - a starting point the
        /// author finishes, not a verdict. Direction words ("descend", "right",
        /// "left", up/down/plus/minus/increase/decrease/raise/lower) pick the
        /// relative mode and its sign.
        /// </summary>
        public static VoiceValueTarget Guess ( string phrase )
        {
            var words = VoicePhraseMatcher.Tokenize ( phrase ?? "" );

            // Matches whole tokens from Tokenize, not substrings.
            bool Has ( params string[] any ) => any.Any ( words.Contains );

            // Flaps come first, so "flaps up" and "flaps down" stay flap
            // commands.
            if ( Has ( "flaps", "flap" ) )
            {
                // "up", "retract", "less" and "decrease" mean fewer notches. "flaps up" on its own
                // has no step word, so it stays an absolute Flaps command.
                return Has ( "increase", "decrease", "notch", "notches", "more",
                            "less", "extend", "retract" )
                    ? new VoiceValueTarget { Kind = VoiceValueKind.FlapsSteps, Negative = Has ( "decrease", "less", "retract", "up" ) }
                    : new VoiceValueTarget { Kind = VoiceValueKind.Flaps };
            }

            // "com two", "nav 2" and the like pick the second radio.
            var second = false;
            // Any com, nav, course, obs or vor followed by "two" or "2" sets it, wherever it
            // appears in the phrase. The i + 1 bound keeps the lookahead in range.
            for ( var i = 0; i + 1 < words.Count; i++ )
            {
                if ( words[i] is "com" or "comm" or "nav" or "course" or "obs" or "vor" &&
                     words[i + 1] is "two" or "2" )
                {
                    second = true;
                }
            }

            var stand = Has ( "standby", "stby", "stand" );
            var descend = Has ( "descend", "descent", "down" );
            // "right" counts as raise and "left" as lower, which is how heading turns pick their
            // sign.
            var raise = Has ( "increase", "raise", "add", "plus", "faster", "right" );
            var lower = Has ( "decrease", "lower", "reduce", "subtract", "minus", "slower", "left" );
            var relative = raise || lower;

            // Checks run most specific first and the first match wins. "code" alone makes a
            // squawk, and com is tried before nav and course.
            if ( Has ( "squawk", "transponder", "xpndr", "code" ) )
            {
                return new VoiceValueTarget { Kind = VoiceValueKind.Squawk };
            }

            if ( Has ( "altimeter", "baro", "qnh", "kohlsman", "barometer" ) )
            {
                return new VoiceValueTarget { Kind = VoiceValueKind.Altimeter };
            }

            if ( Has ( "com", "comm", "comms" ) )
            {
                return new VoiceValueTarget
                {
                    Kind = stand ? VoiceValueKind.ComStandby : VoiceValueKind.ComActive,
                    Radio = second ? 2 : 1,
                };
            }

            if ( Has ( "nav" ) )
            {
                return new VoiceValueTarget
                {
                    Kind = stand ? VoiceValueKind.NavStandby : VoiceValueKind.NavActive,
                    Radio = second ? 2 : 1,
                };
            }

            if ( Has ( "course", "crs", "obs", "vor" ) )
            {
                return new VoiceValueTarget { Kind = VoiceValueKind.Course, Radio = second ? 2 : 1 };
            }

            // "turn left/right" is a heading command however it's said.
            if ( Has ( "heading", "hdg" ) || ( Has ( "turn" ) && Has ( "left", "right" ) ) )
            {
                return relative
                    ? new VoiceValueTarget { Kind = VoiceValueKind.Heading, Relative = true, Negative = lower }
                    : new VoiceValueTarget { Kind = VoiceValueKind.Heading };
            }

            if ( ( Has ( "flight" ) && Has ( "level" ) ) || Has ( "fl" ) )
            {
                return new VoiceValueTarget { Kind = VoiceValueKind.FlightLevel };
            }

            // Tried before speed, since "vertical speed" also holds "speed". "climb" or "descend"
            // on its own gives an absolute vertical speed, negative for descend.
            if ( ( Has ( "vertical" ) && Has ( "speed" ) ) ||
                 Has ( "vs", "climb", "descend", "descent" ) )
            {
                return Has ( "increase", "decrease", "raise", "lower", "reduce", "add" )
                    ? new VoiceValueTarget { Kind = VoiceValueKind.VerticalSpeed, Relative = true, Negative = lower }
                    : new VoiceValueTarget { Kind = VoiceValueKind.VerticalSpeed, Negative = descend };
            }

            if ( Has ( "speed", "airspeed", "knots", "ias", "faster", "slower" ) ||
                 ( Has ( "slow" ) && Has ( "down" ) ) )
            {
                var slow = Has ( "slow" ) && Has ( "down" );
                // "slow down" and "speed up" are relative, though neither has a raise or lower
                // word.
                return relative || slow || ( Has ( "speed" ) && Has ( "up" ) )
                    ? new VoiceValueTarget { Kind = VoiceValueKind.Speed, Relative = true, Negative = lower || slow }
                    : new VoiceValueTarget { Kind = VoiceValueKind.Speed };
            }

            if ( Has ( "altitude", "alt" ) )
            {
                // "up" or "down" alone makes altitude relative. "down" also sets descend, which
                // makes it negative.
                return relative || Has ( "up", "down" )
                    ? new VoiceValueTarget { Kind = VoiceValueKind.Altitude, Relative = true, Negative = lower || descend }
                    : new VoiceValueTarget { Kind = VoiceValueKind.Altitude };
            }

            // Nothing recognised gives "Just the number", which Problem refuses until a custom
            // target is filled in.
            return new VoiceValueTarget { Kind = VoiceValueKind.Number };
        }

        /// <summary>
        /// Starter value commands, as (phrase, suggested alternatives, target)
        /// triples for the author to copy and rename.
        /// </summary>
        public static IReadOnlyList<(string phrase, string[] suggest, VoiceValueTarget target)> StarterPack () =>
        [
            ( "set heading #", ["heading #"], new VoiceValueTarget { Kind = VoiceValueKind.Heading } ),
            ( "set altitude #", ["altitude #"], new VoiceValueTarget { Kind = VoiceValueKind.Altitude } ),
            ( "flight level #", ["fl #", "climb flight level #", "descend flight level #"],
              new VoiceValueTarget { Kind = VoiceValueKind.FlightLevel } ),
            ( "climb #", ["vertical speed up #", "vertical speed #"], new VoiceValueTarget { Kind = VoiceValueKind.VerticalSpeed } ),
            ( "descend #", ["vertical speed down #"], new VoiceValueTarget { Kind = VoiceValueKind.VerticalSpeed, Negative = true } ),
            ( "set speed #", ["speed #", "airspeed #"], new VoiceValueTarget { Kind = VoiceValueKind.Speed } ),
            ( "com 1 #", ["set com 1 #", "com 1 active #"], new VoiceValueTarget { Kind = VoiceValueKind.ComActive, Radio = 1 } ),
            ( "com 1 standby #", ["set com 1 standby #"], new VoiceValueTarget { Kind = VoiceValueKind.ComStandby, Radio = 1 } ),
            ( "com 2 #", ["set com 2 #", "com 2 active #"], new VoiceValueTarget { Kind = VoiceValueKind.ComActive, Radio = 2 } ),
            ( "com 2 standby #", ["set com 2 standby #"], new VoiceValueTarget { Kind = VoiceValueKind.ComStandby, Radio = 2 } ),
            ( "nav 1 #", ["set nav 1 #", "nav 1 active #"], new VoiceValueTarget { Kind = VoiceValueKind.NavActive, Radio = 1 } ),
            ( "nav 1 standby #", ["set nav 1 standby #"], new VoiceValueTarget { Kind = VoiceValueKind.NavStandby, Radio = 1 } ),
            ( "nav 2 #", ["set nav 2 #", "nav 2 active #"], new VoiceValueTarget { Kind = VoiceValueKind.NavActive, Radio = 2 } ),
            ( "nav 2 standby #", ["set nav 2 standby #"], new VoiceValueTarget { Kind = VoiceValueKind.NavStandby, Radio = 2 } ),
            ( "squawk #", ["transponder #", "set transponder #"], new VoiceValueTarget { Kind = VoiceValueKind.Squawk } ),
            ( "altimeter #", ["set altimeter #", "baro #"], new VoiceValueTarget { Kind = VoiceValueKind.Altimeter } ),
            ( "course #", ["set course #", "course 1 #"], new VoiceValueTarget { Kind = VoiceValueKind.Course, Radio = 1 } ),
            ( "increase altitude #", ["altitude up #", "raise altitude #", "add altitude #"],
              new VoiceValueTarget { Kind = VoiceValueKind.Altitude, Relative = true } ),
            ( "decrease altitude #", ["altitude down #", "lower altitude #", "reduce altitude #"],
              new VoiceValueTarget { Kind = VoiceValueKind.Altitude, Relative = true, Negative = true } ),
            ( "heading right #", ["turn right #", "increase heading #"],
              new VoiceValueTarget { Kind = VoiceValueKind.Heading, Relative = true } ),
            ( "heading left #", ["turn left #", "decrease heading #"],
              new VoiceValueTarget { Kind = VoiceValueKind.Heading, Relative = true, Negative = true } ),
            ( "increase speed #", ["speed up #", "faster #"],
              new VoiceValueTarget { Kind = VoiceValueKind.Speed, Relative = true } ),
            ( "decrease speed #", ["slow down #", "reduce speed #", "slower #"],
              new VoiceValueTarget { Kind = VoiceValueKind.Speed, Relative = true, Negative = true } ),
        ];
    }
}
