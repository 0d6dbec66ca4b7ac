/*
 * Builds the seed list for sixteen touch panel gauges in the FipCategory group: warbird flight and
 * engine dials, two helicopter pages, two twin engine pages, and G meter, angle of attack, wind,
 * clock and fuel pages. Each entry passes CustomGauge an id, title, category, description and the
 * HTML from its own Fip...Html() call, then a list of GaugeInput, and in most entries a name for
 * that input set plus a list of GaugeVariantSeed alternatives. Configurable takes that result and,
 * in all but two entries, a list of Pick and Num options. Every input ties a Setter name to a
 * source Variable with Units and a Min to Max range. VarType tells the sources apart: "simvar" in
 * the first sets and the piston set, and "dcsloget" in every FipDcsSet set.
 */
using System;
using System.Collections.Generic;

namespace HangarControl.Services.TouchPanel;

public static partial class GaugeLibraryStore
{
    /// <summary>
    /// Returns everything as one collection expression, so each call evaluates every new expression
    /// again and hands back freshly built GaugeInput and GaugeVariantSeed objects. Entries come out
    /// in the order written. Every id here is distinct and starts with "fip-".
    /// </summary>
    private static IEnumerable<GaugeSeed> FipMoreGauges()
    {
        // Each Num here gets four numbers after its label: a starting value, then a lower bound,
        // an upper bound and a step, as the pattern across the list shows. In every Num the first
        // number lies between the next two, for example 450 within 150 to 900 for the airspeed
        // dial's "max". Each Pick gets a 0 before its list of choice strings.
        return
        [
            Configurable(CustomGauge(
                "fip-wb-airspeed", "FIP Warbird Airspeed", FipCategory,
                "Warbird airspeed dial in miles per hour, with MPH and knots readouts",
                FipWbAsiHtml(),
                [new GaugeInput
                {
                    // Airspeed comes in as knots over 0 to 400 in both input sets, while the
                    // "unit" Pick offers MPH or Knots for the dial. The "max" option moves the
                    // dial top from 150 to 900 in steps of 10 and starts at 450. Every arc option
                    // starts at 0, and the option hint says both ends at 0 turn an arc off, so no
                    // arcs show until they are set. Per the same hint, arc values are in whichever
                    // unit the dial uses.
                    Setter = "setFipWbAsi", Label = "Airspeed", VarType = "simvar",
                    Variable = "AIRSPEED INDICATED", Units = "knots", Min = 0, Max = 400
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // The FipDcsSet alternative keeps the setFipWbAsi Setter and the 0 to 400
                        // range and changes only VarType, Variable and Units.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                // Every dcsloget input in this list uses Units "number". The
                                // simvar inputs carry named units such as "knots" or "feet per
                                // minute".
                                Setter = "setFipWbAsi", Label = "Airspeed", VarType = "dcsloget",
                                Variable = "IAS", Units = "number", Min = 0, Max = 400
                            }
                        ]
                    }
                ]),
                [
                    Pick("Scale", "unit", "Dial units", 0, ["MPH", "Knots"]),
                    Num("Scale", "max", "Top of the dial", 450, 150, 900, 10),
                    Num("Markings", "whiteFrom", "White arc from", 0, 0, 900, 1, "In the dial's units. Set both ends to 0 to turn the arc off"),
                    Num("Markings", "whiteTo", "White arc to", 0, 0, 900, 1),
                    Num("Markings", "greenFrom", "Green arc from", 0, 0, 900, 1),
                    Num("Markings", "greenTo", "Green arc to", 0, 0, 900, 1),
                    Num("Markings", "yellowFrom", "Yellow arc from", 0, 0, 900, 1),
                    Num("Markings", "yellowTo", "Yellow arc to", 0, 0, 900, 1),
                    Num("Markings", "red", "Red line", 0, 0, 900, 1, "0 turns it off")
                ]),

            Configurable(CustomGauge(
                "fip-wb-attitude", "FIP Warbird Attitude", FipCategory,
                "Warbird gyro horizon with bank scale, plus pitch and bank readouts",
                FipWbAiHtml(),
                [new GaugeInput
                {
                    // Pitch is bounded to plus or minus 90 degrees and bank to plus or minus 180,
                    // which is a full roll either way. This entry passes Configurable no option
                    // list, and the directional gyro entry below is the same.
                    Setter = "setFipWbAiPitch", Label = "Pitch", VarType = "simvar",
                    Variable = "ATTITUDE INDICATOR PITCH DEGREES", Units = "degrees",
                    Min = -90, Max = 90
                },
                new GaugeInput
                {
                    Setter = "setFipWbAiBank", Label = "Bank", VarType = "simvar",
                    Variable = "ATTITUDE INDICATOR BANK DEGREES", Units = "degrees",
                    Min = -180, Max = 180
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // The alternative names different setters for the same two labels:
                        // setFipWbAiPitchUp and setFipWbAiBankRight, not setFipWbAiPitch and
                        // setFipWbAiBank. Renaming a Setter in one set therefore leaves the other
                        // set's Setter unchanged.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                // The ranges match the first set: PITCH over plus or minus 90 and
                                // ROLL over plus or minus 180.
                                Setter = "setFipWbAiPitchUp", Label = "Pitch", VarType = "dcsloget",
                                Variable = "PITCH", Units = "number", Min = -90, Max = 90
                            },
                            new GaugeInput
                            {
                                Setter = "setFipWbAiBankRight", Label = "Bank", VarType = "dcsloget",
                                Variable = "ROLL", Units = "number", Min = -180, Max = 180
                            }
                        ]
                    }
                ])),

            Configurable(CustomGauge(
                "fip-wb-altimeter", "FIP Warbird Altimeter", FipCategory,
                "Warbird three pointer altimeter with baro window, plus altitude and baro readouts",
                FipWbAltHtml(),
                [new GaugeInput
                {
                    // Altitude spans 0 to 40,000 feet, and the barometric setting spans 28 to 31
                    // inHg. At 33.8639 hPa per inHg that is about 948 to 1050 hPa, the range the
                    // "hPa (mb)" choice of the "baro" Pick would cover. This is the only option
                    // given for the altimeter.
                    Setter = "setFipWbAlt", Label = "Altitude", VarType = "simvar",
                    Variable = "INDICATED ALTITUDE", Units = "feet", Min = 0, Max = 40000
                },
                new GaugeInput
                {
                    Setter = "setFipWbBaro", Label = "Barometric Pressure", VarType = "simvar",
                    Variable = "KOHLSMAN SETTING HG", Units = "inHg", Min = 28, Max = 31
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // The alternative holds only the altitude input. Nothing in it names
                        // setFipWbBaro, so this set supplies no baro value.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                // ALT_MSL reuses the setFipWbAlt Setter and the same 0 to 40,000
                                // range as INDICATED ALTITUDE.
                                Setter = "setFipWbAlt", Label = "Altitude", VarType = "dcsloget",
                                Variable = "ALT_MSL", Units = "number", Min = 0, Max = 40000
                            }
                        ]
                    }
                ]),
                [
                    Pick("Baro", "baro", "Baro units", 0, ["inHg", "hPa (mb)"])
                ]),

            Configurable(CustomGauge(
                "fip-wb-turn-bank", "FIP Warbird Turn and Bank", FipCategory,
                "Warbird needle and ball turn indicator with 2 minute turn marks",
                FipWbTbHtml(),
                [new GaugeInput
                {
                    // Turn rate is in radians per second over plus or minus 0.15, which is about
                    // 8.6 degrees per second (0.15 × 180 / π). A 2 minute turn is 360 degrees in
                    // 120 seconds, or 3 degrees per second, about 0.052 rad/s. A 4 minute turn is
                    // half that, about 0.026, so both choices of the "marks" Pick sit well inside
                    // the range. The ball position runs from -1 to 1.
                    Setter = "setFipWbTurn", Label = "Turn Rate", VarType = "simvar",
                    Variable = "TURN INDICATOR RATE", Units = "radians per second",
                    Min = -0.15, Max = 0.15
                },
                new GaugeInput
                {
                    Setter = "setFipWbSlip", Label = "Slip/Skid Ball", VarType = "simvar",
                    Variable = "TURN COORDINATOR BALL", Units = "position", Min = -1, Max = 1
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // In this alternative both inputs use their own Setter names,
                        // setFipWbTurnLeft and setFipWbSlipG. The ball reads "G_LATERAL" over plus
                        // or minus 0.3 rather than a -1 to 1 position, and the turn input reads
                        // "YAW_RATE" over the same plus or minus 0.15 as the first set.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                Setter = "setFipWbTurnLeft", Label = "Turn Rate", VarType = "dcsloget",
                                Variable = "YAW_RATE", Units = "number", Min = -0.15, Max = 0.15
                            },
                            new GaugeInput
                            {
                                Setter = "setFipWbSlipG", Label = "Slip/Skid Ball", VarType = "dcsloget",
                                Variable = "G_LATERAL", Units = "number", Min = -0.3, Max = 0.3
                            }
                        ]
                    }
                ]),
                [
                    Pick("Scale", "marks", "Turn marks", 0,
                        ["2 minute turn (standard rate)", "4 minute turn"])
                ]),

            Configurable(CustomGauge(
                "fip-wb-dg", "FIP Warbird Directional Gyro", FipCategory,
                "Warbird directional gyro: a drum card behind a window, plus a heading readout",
                FipWbDgHtml(),
                [new GaugeInput
                {
                    // Heading spans 0 to 360 degrees, one full turn of the drum card. The entry
                    // has no option list, so Configurable gets the gauge alone.
                    Setter = "setFipWbDg", Label = "Heading", VarType = "simvar",
                    Variable = "HEADING INDICATOR", Units = "degrees", Min = 0, Max = 360
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // The alternative reads "MAG_HDG" through the same setFipWbDg Setter and
                        // the same 0 to 360 range.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                Setter = "setFipWbDg", Label = "Heading", VarType = "dcsloget",
                                Variable = "MAG_HDG", Units = "number", Min = 0, Max = 360
                            }
                        ]
                    }
                ])),

            Configurable(CustomGauge(
                "fip-wb-vsi", "FIP Warbird Rate of Climb", FipCategory,
                "Warbird rate of climb dial to 6,000 feet per minute, plus a feet per minute readout",
                FipWbVsiHtml(),
                [new GaugeInput
                {
                    // Vertical speed spans plus or minus 6000 feet per minute, equal to the
                    // highest value the "max" option allows. That option runs from 1000 to 6000 in
                    // steps of 1000, so the dial top can only be 1000, 2000, 3000, 4000, 5000 or
                    // 6000, with 6000 as the start.
                    Setter = "setFipWbVsi", Label = "Vertical Speed", VarType = "simvar",
                    Variable = "VERTICAL SPEED", Units = "feet per minute",
                    Min = -6000, Max = 6000
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // The alternative reads "VS" through the same setFipWbVsi Setter and the
                        // same plus or minus 6000 range.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                Setter = "setFipWbVsi", Label = "Vertical Speed", VarType = "dcsloget",
                                Variable = "VS", Units = "number", Min = -6000, Max = 6000
                            }
                        ]
                    }
                ]),
                [
                    Num("Scale", "max", "Top of the dial (feet per minute)", 6000, 1000, 6000, 1000)
                ]),

            Configurable(CustomGauge(
                "fip-wb-engine", "FIP Warbird Engine", FipCategory,
                "Warbird manifold pressure and tachometer dials, with coolant, oil temperature and oil pressure",
                FipWbEngHtml(),
                [new GaugeInput
                {
                    // Five simvar inputs, each read at engine index :1, so only the first engine
                    // feeds this gauge. CustomGauge gets no set name or alternatives here, only
                    // the inputs. Coolant and oil temperature arrive in celsius, and the "temp"
                    // Pick offers Celsius or Fahrenheit. The mpMin bounds (0 to 30) and mpMax
                    // bounds (30 to 100) meet at 30. The green arcs and red lines all start at 0,
                    // which their hints describe as off.
                    Setter = "setFipWbEngMp", Label = "Manifold Pressure", VarType = "simvar",
                    Variable = "RECIP ENG MANIFOLD PRESSURE:1", Units = "inches of mercury",
                    Min = 10, Max = 75
                },
                new GaugeInput
                {
                    Setter = "setFipWbEngRpm", Label = "RPM", VarType = "simvar",
                    Variable = "GENERAL ENG RPM:1", Units = "rpm", Min = 0, Max = 4500
                },
                new GaugeInput
                {
                    Setter = "setFipWbEngCoolant", Label = "Coolant Temperature", VarType = "simvar",
                    Variable = "RECIP ENG COOLANT RESERVOIR TEMPERATURE:1", Units = "celsius",
                    Min = 0, Max = 150
                },
                new GaugeInput
                {
                    Setter = "setFipWbEngOilT", Label = "Oil Temperature", VarType = "simvar",
                    Variable = "GENERAL ENG OIL TEMPERATURE:1", Units = "celsius",
                    Min = 0, Max = 120
                },
                new GaugeInput
                {
                    Setter = "setFipWbEngOilP", Label = "Oil Pressure", VarType = "simvar",
                    Variable = "GENERAL ENG OIL PRESSURE:1", Units = "psi",
                    Min = 0, Max = 150
                }]),
                [
                    Num("Manifold pressure", "mpMin", "Scale from (in Hg)", 10, 0, 30, 1),
                    Num("Manifold pressure", "mpMax", "Scale to (in Hg)", 75, 30, 100, 1),
                    Num("Manifold pressure", "mpGreenFrom", "Green arc from", 0, 0, 100, .5, "Set both ends to 0 to turn the arc off"),
                    Num("Manifold pressure", "mpGreenTo", "Green arc to", 0, 0, 100, .5),
                    Num("Manifold pressure", "mpRed", "Red line", 0, 0, 100, .5, "0 turns it off"),
                    Num("Tach", "rpmMax", "Scale to (RPM)", 4500, 1000, 6000, 100),
                    Num("Tach", "rpmGreenFrom", "Green arc from", 0, 0, 6000, 50, "Set both ends to 0 to turn the arc off"),
                    Num("Tach", "rpmGreenTo", "Green arc to", 0, 0, 6000, 50),
                    Num("Tach", "rpmRed", "Red line", 0, 0, 6000, 50, "0 turns it off"),
                    Pick("Temperatures", "temp", "Coolant and oil temperature", 0, ["Celsius", "Fahrenheit"])
                ]),

            Configurable(CustomGauge(
                "fip-heli-rpm", "FIP Helicopter Rotor and Engine", FipCategory,
                "Dual tach with rotor and engine needles, plus a torque bar (turbine) or manifold pressure bar (piston)",
                FipHeliRpmHtml(),
                [new GaugeInput
                {
                    // The first set is named "MSFS Turbine" and reads rotor percent, N2 percent
                    // and torque percent, each over 0 to 120. The dual tach defaults put yellow at
                    // 85 to 95, green at 95 to 104 and the red line at 106, so yellow ends where
                    // green begins. The torque bar starts yellow at 100, red at 110 and its top at
                    // 120. This is the only entry whose alternative is a second simvar set rather
                    // than FipDcsSet.
                    Setter = "setFipHeliNr", Label = "Rotor RPM", VarType = "simvar",
                    Variable = "ROTOR RPM PCT:1", Units = "percent", Min = 0, Max = 120
                },
                new GaugeInput
                {
                    Setter = "setFipHeliNf", Label = "Engine RPM (N2)", VarType = "simvar",
                    Variable = "TURB ENG N2:1", Units = "percent", Min = 0, Max = 120
                },
                new GaugeInput
                {
                    Setter = "setFipHeliTq", Label = "Torque", VarType = "simvar",
                    Variable = "ENG TORQUE PERCENT:1", Units = "percent", Min = 0, Max = 120
                }],
                "MSFS Turbine", [
                    new GaugeVariantSeed
                    {
                        // The piston set keeps setFipHeliNr and setFipHeliNf but reads engine
                        // speed from GENERAL ENG PCT MAX RPM. It names setFipHeliMp in place of
                        // setFipHeliTq, with a 10 to 40 inHg range. That range equals the starting
                        // mpMin of 10 and mpMax of 40 for the piston bar options.
                        Name = "MSFS Piston",
                        Inputs =
                        [
                            new GaugeInput
                            {
                                // Rotor RPM is identical to the turbine set, same Variable, Setter
                                // and 0 to 120 range.
                                Setter = "setFipHeliNr", Label = "Rotor RPM", VarType = "simvar",
                                Variable = "ROTOR RPM PCT:1", Units = "percent", Min = 0, Max = 120
                            },
                            new GaugeInput
                            {
                                Setter = "setFipHeliNf", Label = "Engine RPM", VarType = "simvar",
                                Variable = "GENERAL ENG PCT MAX RPM:1", Units = "percent",
                                Min = 0, Max = 120
                            },
                            new GaugeInput
                            {
                                Setter = "setFipHeliMp", Label = "Manifold Pressure", VarType = "simvar",
                                Variable = "RECIP ENG MANIFOLD PRESSURE:1",
                                Units = "inches of mercury", Min = 10, Max = 40
                            }
                        ]
                    }
                ]),
                [
                    Num("Dual tach", "greenFrom", "Green arc from (%)", 95, 0, 120, .5),
                    Num("Dual tach", "greenTo", "Green arc to (%)", 104, 0, 120, .5),
                    Num("Dual tach", "yellowFrom", "Yellow arc from (%)", 85, 0, 120, .5),
                    Num("Dual tach", "yellowTo", "Yellow arc to (%)", 95, 0, 120, .5),
                    Num("Dual tach", "red", "Red line (%)", 106, 0, 120, .5, "0 turns it off"),
                    Num("Torque bar", "tqCaution", "Yellow from (%)", 100, 0, 150, 1),
                    Num("Torque bar", "tqLimit", "Red from (%)", 110, 0, 150, 1),
                    Num("Torque bar", "tqMax", "Top of the bar (%)", 120, 50, 150, 1),
                    Num("Manifold pressure bar (piston)", "mpMin", "Bottom of the bar (in Hg)", 10, 0, 30, 1),
                    Num("Manifold pressure bar (piston)", "mpMax", "Top of the bar (in Hg)", 40, 20, 60, 1),
                    Num("Manifold pressure bar (piston)", "mpCaution", "Yellow from (in Hg)", 30, 0, 60, .5),
                    Num("Manifold pressure bar (piston)", "mpLimit", "Red from (in Hg)", 34, 0, 60, .5)
                ]),

            Configurable(CustomGauge(
                "fip-heli-hover", "FIP Helicopter Hover", FipCategory,
                "Hover page: drift over the ground around the nose, radar altitude, airspeed, ground speed, heading and a vertical speed bar",
                FipHeliHoverHtml(),
                [new GaugeInput
                {
                    // The first set gives magnetic heading, height above ground up to 2500 feet,
                    // airspeed to 200 knots and vertical speed within plus or minus 2000 feet per
                    // minute. It also gives two body axis speeds: forward (VELOCITY BODY Z, -100
                    // to 300 ft/s) and sideways (VELOCITY BODY X, plus or minus 100 ft/s). At
                    // about 1.688 ft/s per knot, 100 ft/s is about 59 knots, and the default 20
                    // knot drift ring is about 34 ft/s. The "vsMax" option starts at 1000 and
                    // moves in steps of 500 up to 4000.
                    Setter = "setFipHvHdg", Label = "Heading", VarType = "simvar",
                    Variable = "PLANE HEADING DEGREES MAGNETIC", Units = "degrees",
                    Min = 0, Max = 360
                },
                new GaugeInput
                {
                    Setter = "setFipHvRalt", Label = "Radar Altitude", VarType = "simvar",
                    Variable = "PLANE ALT ABOVE GROUND", Units = "feet",
                    Min = 0, Max = 2500
                },
                new GaugeInput
                {
                    Setter = "setFipHvIas", Label = "Airspeed", VarType = "simvar",
                    Variable = "AIRSPEED INDICATED", Units = "knots", Min = 0, Max = 200
                },
                new GaugeInput
                {
                    Setter = "setFipHvVs", Label = "Vertical Speed", VarType = "simvar",
                    Variable = "VERTICAL SPEED", Units = "feet per minute",
                    Min = -2000, Max = 2000
                },
                new GaugeInput
                {
                    Setter = "setFipHvFwd", Label = "Ground Speed Forward", VarType = "simvar",
                    Variable = "VELOCITY BODY Z", Units = "feet per second", Min = -100, Max = 300
                },
                new GaugeInput
                {
                    Setter = "setFipHvRight", Label = "Ground Speed Sideways", VarType = "simvar",
                    Variable = "VELOCITY BODY X", Units = "feet per second", Min = -100, Max = 100
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // This alternative has seven inputs, not six. Instead of forward and
                        // sideways speeds it gives "VEL_X" labelled Velocity North and "VEL_Z"
                        // labelled Velocity East, through setFipHvVelN and setFipHvVelE. It adds a
                        // true heading (setFipHvTrue) beside the magnetic one. The ground velocity
                        // inputs have no Setter in common with the first set.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                // The magnetic heading keeps the first set's setFipHvHdg Setter,
                                // so only the true heading input is new here.
                                Setter = "setFipHvHdg", Label = "Heading", VarType = "dcsloget",
                                Variable = "MAG_HDG", Units = "number", Min = 0, Max = 360
                            },
                            new GaugeInput
                            {
                                Setter = "setFipHvTrue", Label = "True Heading", VarType = "dcsloget",
                                Variable = "HEADING", Units = "number", Min = 0, Max = 360
                            },
                            new GaugeInput
                            {
                                Setter = "setFipHvRalt", Label = "Radar Altitude", VarType = "dcsloget",
                                Variable = "RADAR_ALT", Units = "number", Min = 0, Max = 2500
                            },
                            new GaugeInput
                            {
                                Setter = "setFipHvIas", Label = "Airspeed", VarType = "dcsloget",
                                Variable = "IAS", Units = "number", Min = 0, Max = 200
                            },
                            new GaugeInput
                            {
                                Setter = "setFipHvVs", Label = "Vertical Speed", VarType = "dcsloget",
                                Variable = "VS", Units = "number", Min = -2000, Max = 2000
                            },
                            new GaugeInput
                            {
                                Setter = "setFipHvVelN", Label = "Velocity North", VarType = "dcsloget",
                                Variable = "VEL_X", Units = "number", Min = -100, Max = 100
                            },
                            new GaugeInput
                            {
                                Setter = "setFipHvVelE", Label = "Velocity East", VarType = "dcsloget",
                                Variable = "VEL_Z", Units = "number", Min = -100, Max = 100
                            }
                        ]
                    }
                ]),
                [
                    Num("Scale", "ring", "Outer drift ring (knots)", 20, 5, 100, 5),
                    Num("Scale", "vsMax", "Vertical speed bar top (feet per minute)", 1000, 500, 4000, 500)
                ]),

            Configurable(CustomGauge(
                "fip-twin-mp-rpm", "FIP Twin Manifold and RPM", FipCategory,
                "Manifold pressure and RPM dials with a needle for each engine, plus readouts for both",
                FipTwinMrHtml(),
                [new GaugeInput
                {
                    // Left is engine index :1 and right is :2 for both manifold pressure and RPM:
                    // four simvar inputs with no alternative set. The defaults give green arcs of
                    // 15 to 30 inHg and 2100 to 2700 RPM. The RPM red line starts at 2700, the
                    // same value as the green arc's top, and the manifold red line starts at 0,
                    // which its hint calls off.
                    Setter = "setFipTwMpL", Label = "Manifold Pressure Left", VarType = "simvar",
                    Variable = "RECIP ENG MANIFOLD PRESSURE:1", Units = "inches of mercury",
                    Min = 10, Max = 40
                },
                new GaugeInput
                {
                    Setter = "setFipTwMpR", Label = "Manifold Pressure Right", VarType = "simvar",
                    Variable = "RECIP ENG MANIFOLD PRESSURE:2", Units = "inches of mercury",
                    Min = 10, Max = 40
                },
                new GaugeInput
                {
                    Setter = "setFipTwRpmL", Label = "RPM Left", VarType = "simvar",
                    Variable = "GENERAL ENG RPM:1", Units = "rpm", Min = 0, Max = 3000
                },
                new GaugeInput
                {
                    Setter = "setFipTwRpmR", Label = "RPM Right", VarType = "simvar",
                    Variable = "GENERAL ENG RPM:2", Units = "rpm", Min = 0, Max = 3000
                }]),
                [
                    Num("Manifold pressure", "mpMin", "Scale from (in Hg)", 10, 0, 30, 1),
                    Num("Manifold pressure", "mpMax", "Scale to (in Hg)", 40, 20, 80, 1),
                    Num("Manifold pressure", "mpGreenFrom", "Green arc from", 15, 0, 80, .5, "Set both ends to 0 to turn the arc off"),
                    Num("Manifold pressure", "mpGreenTo", "Green arc to", 30, 0, 80, .5),
                    Num("Manifold pressure", "mpRed", "Red line", 0, 0, 80, .5, "0 turns it off"),
                    Num("RPM", "rpmMax", "Scale to (RPM)", 3000, 1000, 6000, 100),
                    Num("RPM", "rpmGreenFrom", "Green arc from", 2100, 0, 6000, 50, "Set both ends to 0 to turn the arc off"),
                    Num("RPM", "rpmGreenTo", "Green arc to", 2700, 0, 6000, 50),
                    Num("RPM", "rpmRed", "Red line", 2700, 0, 6000, 50, "0 turns it off")
                ]),

            Configurable(CustomGauge(
                "fip-twin-engine", "FIP Twin Engine Gauges", FipCategory,
                "Left and right engine side by side: fuel flow, oil temperature, oil pressure, CHT, EGT and fuel quantity",
                FipTwinEngHtml(),
                [new GaugeInput
                {
                    // Twelve simvar inputs: a left (:1 or FUEL LEFT) and right (:2 or FUEL RIGHT)
                    // pair for each of six quantities, with no alternative set. Each quantity has
                    // four Num options keyed by a prefix plus Min, Max, GreenFrom and GreenTo. In
                    // all six, the Min and Max starting values equal the input range, for example
                    // 75 to 250 for oil temperature. Fuel flow, EGT and fuel quantity start with a
                    // 0 to 0 green band, which the hint says turns the band off.
                    Setter = "setFipTwFfL", Label = "Fuel Flow Left", VarType = "simvar",
                    Variable = "ENG FUEL FLOW GPH:1", Units = "gallons per hour", Min = 0, Max = 25
                },
                new GaugeInput
                {
                    Setter = "setFipTwFfR", Label = "Fuel Flow Right", VarType = "simvar",
                    Variable = "ENG FUEL FLOW GPH:2", Units = "gallons per hour", Min = 0, Max = 25
                },
                new GaugeInput
                {
                    Setter = "setFipTwOilTL", Label = "Oil Temperature Left", VarType = "simvar",
                    Variable = "GENERAL ENG OIL TEMPERATURE:1", Units = "fahrenheit",
                    Min = 75, Max = 250
                },
                new GaugeInput
                {
                    Setter = "setFipTwOilTR", Label = "Oil Temperature Right", VarType = "simvar",
                    Variable = "GENERAL ENG OIL TEMPERATURE:2", Units = "fahrenheit",
                    Min = 75, Max = 250
                },
                new GaugeInput
                {
                    Setter = "setFipTwOilPL", Label = "Oil Pressure Left", VarType = "simvar",
                    Variable = "GENERAL ENG OIL PRESSURE:1", Units = "psi", Min = 0, Max = 115
                },
                new GaugeInput
                {
                    Setter = "setFipTwOilPR", Label = "Oil Pressure Right", VarType = "simvar",
                    Variable = "GENERAL ENG OIL PRESSURE:2", Units = "psi", Min = 0, Max = 115
                },
                new GaugeInput
                {
                    Setter = "setFipTwChtL", Label = "CHT Left", VarType = "simvar",
                    Variable = "RECIP ENG CYLINDER HEAD TEMPERATURE:1", Units = "fahrenheit",
                    Min = 100, Max = 500
                },
                new GaugeInput
                {
                    Setter = "setFipTwChtR", Label = "CHT Right", VarType = "simvar",
                    Variable = "RECIP ENG CYLINDER HEAD TEMPERATURE:2", Units = "fahrenheit",
                    Min = 100, Max = 500
                },
                new GaugeInput
                {
                    Setter = "setFipTwEgtL", Label = "EGT Left", VarType = "simvar",
                    Variable = "GENERAL ENG EXHAUST GAS TEMPERATURE:1", Units = "fahrenheit",
                    Min = 1000, Max = 1700
                },
                new GaugeInput
                {
                    Setter = "setFipTwEgtR", Label = "EGT Right", VarType = "simvar",
                    Variable = "GENERAL ENG EXHAUST GAS TEMPERATURE:2", Units = "fahrenheit",
                    Min = 1000, Max = 1700
                },
                new GaugeInput
                {
                    Setter = "setFipTwFuelL", Label = "Fuel Left", VarType = "simvar",
                    Variable = "FUEL LEFT QUANTITY", Units = "gallons", Min = 0, Max = 100
                },
                new GaugeInput
                {
                    Setter = "setFipTwFuelR", Label = "Fuel Right", VarType = "simvar",
                    Variable = "FUEL RIGHT QUANTITY", Units = "gallons", Min = 0, Max = 100
                }]),
                [
                    Num("Fuel flow (GPH)", "ffMin", "Bar from", 0, 0, 200, 1),
                    Num("Fuel flow (GPH)", "ffMax", "Bar to", 25, 0, 200, 1),
                    Num("Fuel flow (GPH)", "ffGreenFrom", "Green band from", 0, 0, 200, 1, "Outside the green band the bar turns orange. 0 to 0 turns it off"),
                    Num("Fuel flow (GPH)", "ffGreenTo", "Green band to", 0, 0, 200, 1),
                    Num("Oil temperature (°F)", "oilTMin", "Bar from", 75, 0, 400, 5),
                    Num("Oil temperature (°F)", "oilTMax", "Bar to", 250, 0, 400, 5),
                    Num("Oil temperature (°F)", "oilTGreenFrom", "Green band from", 100, 0, 400, 5, "Outside the green band the bar turns orange. 0 to 0 turns it off"),
                    Num("Oil temperature (°F)", "oilTGreenTo", "Green band to", 245, 0, 400, 5),
                    Num("Oil pressure (PSI)", "oilPMin", "Bar from", 0, 0, 200, 1),
                    Num("Oil pressure (PSI)", "oilPMax", "Bar to", 115, 0, 200, 1),
                    Num("Oil pressure (PSI)", "oilPGreenFrom", "Green band from", 30, 0, 200, 1, "Outside the green band the bar turns orange. 0 to 0 turns it off"),
                    Num("Oil pressure (PSI)", "oilPGreenTo", "Green band to", 100, 0, 200, 1),
                    Num("CHT (°F)", "chtMin", "Bar from", 100, 0, 800, 5),
                    Num("CHT (°F)", "chtMax", "Bar to", 500, 0, 800, 5),
                    Num("CHT (°F)", "chtGreenFrom", "Green band from", 200, 0, 800, 5, "Outside the green band the bar turns orange. 0 to 0 turns it off"),
                    Num("CHT (°F)", "chtGreenTo", "Green band to", 460, 0, 800, 5),
                    Num("EGT (°F)", "egtMin", "Bar from", 1000, 0, 2000, 10),
                    Num("EGT (°F)", "egtMax", "Bar to", 1700, 0, 2000, 10),
                    Num("EGT (°F)", "egtGreenFrom", "Green band from", 0, 0, 2000, 10, "Outside the green band the bar turns orange. 0 to 0 turns it off"),
                    Num("EGT (°F)", "egtGreenTo", "Green band to", 0, 0, 2000, 10),
                    Num("Fuel quantity (gallons)", "fuelMin", "Bar from", 0, 0, 1000, 1),
                    Num("Fuel quantity (gallons)", "fuelMax", "Bar to", 100, 0, 1000, 1),
                    Num("Fuel quantity (gallons)", "fuelGreenFrom", "Green band from", 0, 0, 1000, 1, "Outside the green band the bar turns orange. 0 to 0 turns it off"),
                    Num("Fuel quantity (gallons)", "fuelGreenTo", "Green band to", 0, 0, 1000, 1)
                ]),

            Configurable(CustomGauge(
                "fip-g-meter", "FIP G Meter", FipCategory,
                "G meter from -5 to +10 with max and min hold needles. Tap it on a Touch Panel to reset the holds",
                FipGMeterHtml(),
                [new GaugeInput
                {
                    // G force spans -5 to 10 in both sets, matching the starting scale min of -5
                    // and max of 10. The scale min can range from -10 to 0 and the max from 2 to
                    // 15. All four limit options accept -10 to 15 in steps of 0.1. They start with
                    // yellow at 4 and red at 7 on the positive side, and yellow at -1 and red at
                    // -2 on the negative side.
                    Setter = "setFipGm", Label = "G Force", VarType = "simvar",
                    Variable = "G FORCE", Units = "gforce", Min = -5, Max = 10
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // The alternative reads "G_FORCE" through the same setFipGm Setter and the
                        // same -5 to 10 range.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                // Here, as in every FipDcsSet input with a first-set counterpart
                                // of the same Setter, Min and Max match that counterpart.
                                Setter = "setFipGm", Label = "G Force", VarType = "dcsloget",
                                Variable = "G_FORCE", Units = "number", Min = -5, Max = 10
                            }
                        ]
                    }
                ]),
                [
                    Num("Scale", "min", "Scale from (G)", -5, -10, 0, .5),
                    Num("Scale", "max", "Scale to (G)", 10, 2, 15, .5),
                    Num("Limits", "posCaution", "Yellow from (G)", 4, -10, 15, .1),
                    Num("Limits", "posLimit", "Red from (G)", 7, -10, 15, .1),
                    Num("Limits", "negCaution", "Negative yellow from (G)", -1, -10, 15, .1),
                    Num("Limits", "negLimit", "Negative red from (G)", -2, -10, 15, .1)
                ]),

            Configurable(CustomGauge(
                "fip-aoa", "FIP Angle of Attack", FipCategory,
                "Angle of attack dial with a flashing stall light, plus AoA, G and airspeed readouts",
                FipAoaHtml(),
                [new GaugeInput
                {
                    // Angle of attack spans 0 to 25 degrees, equal to the starting "max" of the
                    // scale, which can range from 10 to 40. Stall warning arrives as a 0 or 1
                    // Bool. G force and airspeed repeat the ranges of the G meter and warbird
                    // airspeed inputs under their own Setter names. The bands start green to 10
                    // and yellow to 14, with red above that per the label.
                    Setter = "setFipAoa", Label = "Angle of Attack", VarType = "simvar",
                    Variable = "INCIDENCE ALPHA", Units = "degrees", Min = 0, Max = 25
                },
                new GaugeInput
                {
                    Setter = "setFipAoaStall", Label = "Stall Warning", VarType = "simvar",
                    Variable = "STALL WARNING", Units = "Bool", Min = 0, Max = 1
                },
                new GaugeInput
                {
                    Setter = "setFipAoaG", Label = "G Force", VarType = "simvar",
                    Variable = "G FORCE", Units = "gforce", Min = -5, Max = 10
                },
                new GaugeInput
                {
                    Setter = "setFipAoaIas", Label = "Airspeed", VarType = "simvar",
                    Variable = "AIRSPEED INDICATED", Units = "knots", Min = 0, Max = 400
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // The alternative keeps all four Setter names. It takes the stall value
                        // from "MCP_STALL" over 0 to 1 as a number rather than a Bool.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                // AOA keeps the first set's 0 to 25 range, so the starting scale
                                // top fits both sources.
                                Setter = "setFipAoa", Label = "Angle of Attack", VarType = "dcsloget",
                                Variable = "AOA", Units = "number", Min = 0, Max = 25
                            },
                            new GaugeInput
                            {
                                Setter = "setFipAoaStall", Label = "Stall Warning", VarType = "dcsloget",
                                Variable = "MCP_STALL", Units = "number", Min = 0, Max = 1
                            },
                            new GaugeInput
                            {
                                Setter = "setFipAoaG", Label = "G Force", VarType = "dcsloget",
                                Variable = "G_FORCE", Units = "number", Min = -5, Max = 10
                            },
                            new GaugeInput
                            {
                                Setter = "setFipAoaIas", Label = "Airspeed", VarType = "dcsloget",
                                Variable = "IAS", Units = "number", Min = 0, Max = 400
                            }
                        ]
                    }
                ]),
                [
                    Num("Scale", "max", "Top of the scale", 25, 10, 40, 1),
                    Pick("Scale", "unit", "Scale label", 0, ["Degrees", "Units"]),
                    Num("Bands", "greenTo", "Green to", 10, 0, 40, .5),
                    Num("Bands", "yellowTo", "Yellow to (red above)", 14, 0, 40, .5)
                ]),

            Configurable(CustomGauge(
                "fip-wind", "FIP Wind and Ground Speed", FipCategory,
                "Nose up compass with a wind arrow, plus wind, headwind or tailwind, crosswind, ground speed and true airspeed",
                FipWindHtml(),
                [new GaugeInput
                {
                    // The first set gives wind as direction and speed, plus true heading, ground
                    // speed and true airspeed: five inputs. Speeds arrive in knots, and the
                    // "speed" Pick offers Knots, MPH or KM/H. For example, 100 knots is about 115
                    // MPH (×1.15078) or 185 KM/H (×1.852).
                    Setter = "setFipWdDir", Label = "Wind Direction", VarType = "simvar",
                    Variable = "AMBIENT WIND DIRECTION", Units = "degrees", Min = 0, Max = 360
                },
                new GaugeInput
                {
                    Setter = "setFipWdSpd", Label = "Wind Speed", VarType = "simvar",
                    Variable = "AMBIENT WIND VELOCITY", Units = "knots", Min = 0, Max = 100
                },
                new GaugeInput
                {
                    Setter = "setFipWdHdg", Label = "True Heading", VarType = "simvar",
                    Variable = "PLANE HEADING DEGREES TRUE", Units = "degrees", Min = 0, Max = 360
                },
                new GaugeInput
                {
                    Setter = "setFipWdGs", Label = "Ground Speed", VarType = "simvar",
                    Variable = "GROUND VELOCITY", Units = "knots", Min = 0, Max = 500
                },
                new GaugeInput
                {
                    Setter = "setFipWdTas", Label = "True Airspeed", VarType = "simvar",
                    Variable = "AIRSPEED TRUE", Units = "knots", Min = 0, Max = 500
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // This alternative has six inputs and no wind direction or speed. Wind
                        // comes as the components "WIND_X" (Wind North) and "WIND_Z" (Wind East)
                        // over plus or minus 50. Ground speed comes as the VEL_X and VEL_Z pair
                        // over plus or minus 300 rather than one GROUND VELOCITY value. True
                        // heading and true airspeed keep their Setter names, and TAS spans 0 to
                        // 1000, twice the first set's 500.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                // The WIND_X to North and WIND_Z to East pairing follows the same
                                // X to North, Z to East labelling as VEL_X and VEL_Z in the hover
                                // and fuel gauges.
                                Setter = "setFipWdX", Label = "Wind North", VarType = "dcsloget",
                                Variable = "WIND_X", Units = "number", Min = -50, Max = 50
                            },
                            new GaugeInput
                            {
                                Setter = "setFipWdZ", Label = "Wind East", VarType = "dcsloget",
                                Variable = "WIND_Z", Units = "number", Min = -50, Max = 50
                            },
                            new GaugeInput
                            {
                                Setter = "setFipWdHdg", Label = "True Heading", VarType = "dcsloget",
                                Variable = "HEADING", Units = "number", Min = 0, Max = 360
                            },
                            new GaugeInput
                            {
                                Setter = "setFipWdVelN", Label = "Velocity North", VarType = "dcsloget",
                                Variable = "VEL_X", Units = "number", Min = -300, Max = 300
                            },
                            new GaugeInput
                            {
                                Setter = "setFipWdVelE", Label = "Velocity East", VarType = "dcsloget",
                                Variable = "VEL_Z", Units = "number", Min = -300, Max = 300
                            },
                            new GaugeInput
                            {
                                Setter = "setFipWdTas", Label = "True Airspeed", VarType = "dcsloget",
                                Variable = "TAS", Units = "number", Min = 0, Max = 1000
                            }
                        ]
                    }
                ]),
                [
                    Pick("Units", "speed", "Speed units", 0, ["Knots", "MPH", "KM/H"])
                ]),

            Configurable(CustomGauge(
                "fip-clock", "FIP Clock and Flight Timer", FipCategory,
                "Zulu and local time, plus a flight timer that runs while you are in the air",
                FipClockHtml(),
                [new GaugeInput
                {
                    // Zulu and local time arrive as seconds over 0 to 86400, which is 24 × 60 ×
                    // 60, one day. For example, 45000 seconds is 12 hours 30 minutes. SIM ON
                    // GROUND is a 0 or 1 Bool. Airspeed is also passed, and the "airborne" option
                    // names a threshold between 10 and 300 knots, starting at 40 in steps of 5.
                    Setter = "setFipClkZulu", Label = "Zulu Time", VarType = "simvar",
                    Variable = "ZULU TIME", Units = "seconds", Min = 0, Max = 86400
                },
                new GaugeInput
                {
                    Setter = "setFipClkLocal", Label = "Local Time", VarType = "simvar",
                    Variable = "LOCAL TIME", Units = "seconds", Min = 0, Max = 86400
                },
                new GaugeInput
                {
                    Setter = "setFipClkGround", Label = "On Ground", VarType = "simvar",
                    Variable = "SIM ON GROUND", Units = "Bool", Min = 0, Max = 1
                },
                new GaugeInput
                {
                    Setter = "setFipClkIas", Label = "Airspeed", VarType = "simvar",
                    Variable = "AIRSPEED INDICATED", Units = "knots", Min = 0, Max = 400
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // This alternative has no on ground input and no zulu or local time. It
                        // gives the mission start time and "MODEL_TIME", each over 0 to 86400,
                        // plus airspeed. Per the "airborne" option's hint, the airspeed threshold
                        // serves sims that do not report being on the ground.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                // MISSION_START_TIME and MODEL_TIME feed their own setters,
                                // setFipClkStart and setFipClkModel, rather than the first set's
                                // zulu and local setters.
                                Setter = "setFipClkStart", Label = "Mission Start Time", VarType = "dcsloget",
                                Variable = "MISSION_START_TIME", Units = "number", Min = 0, Max = 86400
                            },
                            new GaugeInput
                            {
                                Setter = "setFipClkModel", Label = "Mission Time", VarType = "dcsloget",
                                Variable = "MODEL_TIME", Units = "number", Min = 0, Max = 86400
                            },
                            new GaugeInput
                            {
                                Setter = "setFipClkIas", Label = "Airspeed", VarType = "dcsloget",
                                Variable = "IAS", Units = "number", Min = 0, Max = 400
                            }
                        ]
                    }
                ]),
                [
                    Pick("Clock", "clock", "Local and mission time", 0, ["24 hour", "12 hour"]),
                    Num("Flight timer", "airborne", "Starts above (knots)", 40, 10, 300, 5,
                        "Used when the sim doesn't say whether you're on the ground, like DCS")
                ]),

            Configurable(CustomGauge(
                "fip-fuel-calc", "FIP Fuel Endurance and Range", FipCategory,
                "Fuel on board, fuel flow, time left at this flow with a 45 minute reserve mark, and range at this ground speed",
                FipFuelHtml(),
                [new GaugeInput
                {
                    // The first set gives total fuel in gallons up to 500, two engine fuel flows
                    // in gallons per hour up to 100 each, and ground speed in knots. As plain
                    // arithmetic, 60 gallons at 20 gallons per hour lasts 3 hours, and 3 hours at
                    // 120 knots is 360 nautical miles. The reserve option starts at 45 minutes (0
                    // to 180, 0 meaning off per its hint), and the bar length starts at 6 hours,
                    // within 1 to 24.
                    Setter = "setFipFcQty", Label = "Fuel Quantity", VarType = "simvar",
                    Variable = "FUEL TOTAL QUANTITY", Units = "gallons", Min = 0, Max = 500
                },
                new GaugeInput
                {
                    Setter = "setFipFcFlow1", Label = "Fuel Flow Engine 1", VarType = "simvar",
                    Variable = "ENG FUEL FLOW GPH:1", Units = "gallons per hour", Min = 0, Max = 100
                },
                new GaugeInput
                {
                    Setter = "setFipFcFlow2", Label = "Fuel Flow Engine 2", VarType = "simvar",
                    Variable = "ENG FUEL FLOW GPH:2", Units = "gallons per hour", Min = 0, Max = 100
                },
                new GaugeInput
                {
                    Setter = "setFipFcGs", Label = "Ground Speed", VarType = "simvar",
                    Variable = "GROUND VELOCITY", Units = "knots", Min = 0, Max = 500
                }],
                "MSFS", [
                    new GaugeVariantSeed
                    {
                        // Every input in this alternative has a Setter name not found in the first
                        // set: setFipFcQtyKg, setFipFcFlow1Ps, setFipFcFlow2Ps, setFipFcVelN and
                        // setFipFcVelE. It reads FUEL_TOTAL over 0 to 20000 and each flow over 0
                        // to 5. Like the wind gauge's alternative, it replaces ground speed with
                        // the VEL_X and VEL_Z pair over plus or minus 300.
                        Name = FipDcsSet,
                        Inputs =
                        [
                            new GaugeInput
                            {
                                // FUEL_TOTAL is the only source here with a range in the tens of
                                // thousands, forty times the first set's 500 gallon maximum.
                                Setter = "setFipFcQtyKg", Label = "Fuel Quantity", VarType = "dcsloget",
                                Variable = "FUEL_TOTAL", Units = "number", Min = 0, Max = 20000
                            },
                            new GaugeInput
                            {
                                Setter = "setFipFcFlow1Ps", Label = "Fuel Flow Left", VarType = "dcsloget",
                                Variable = "FUEL_FLOW_L", Units = "number", Min = 0, Max = 5
                            },
                            new GaugeInput
                            {
                                Setter = "setFipFcFlow2Ps", Label = "Fuel Flow Right", VarType = "dcsloget",
                                Variable = "FUEL_FLOW_R", Units = "number", Min = 0, Max = 5
                            },
                            new GaugeInput
                            {
                                Setter = "setFipFcVelN", Label = "Velocity North", VarType = "dcsloget",
                                Variable = "VEL_X", Units = "number", Min = -300, Max = 300
                            },
                            new GaugeInput
                            {
                                Setter = "setFipFcVelE", Label = "Velocity East", VarType = "dcsloget",
                                Variable = "VEL_Z", Units = "number", Min = -300, Max = 300
                            }
                        ]
                    }
                ]),
                [
                    Num("Endurance", "reserve", "Reserve (minutes)", 45, 0, 180, 5, "0 turns it off"),
                    Num("Endurance", "barHours", "Bar length (hours)", 6, 1, 24, 1)
                ])
        ];
    }
}
