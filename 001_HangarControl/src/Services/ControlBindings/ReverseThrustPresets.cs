/*
 * Builds the fixed set of reverse thrust profiles. Each profile pairs an ordered list of engage
 * steps with an ordered list of disengage steps. The five MSFS profiles send sim events through
 * SimConnect, one for all engines and one for each engine from 1 to 4. The Fenix A320 profile
 * writes L: variables instead. GetAll gathers every factory result into one list, which the store
 * uses both to list built-ins ahead of user presets and to decide by name whether a preset is
 * built-in.
 */
using System.Collections.Generic;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Built-in reverse thrust presets for common aircraft.
    /// </summary>
    public static class ReverseThrustPresets
    {
        /// <summary>
        /// Every call constructs fresh profile and step objects, so a caller can edit the returned
        /// list or its steps without changing what later calls return. This order is the order the
        /// built-ins are listed in.
        /// </summary>
        public static List<ReverseThrustProfile> GetAll() => new()
        {
            MsfsAllEngines(),
            MsfsEngine1(),
            MsfsEngine2(),
            MsfsEngine3(),
            MsfsEngine4(),
            FenixA320(),
            Custom()
        };

        public static ReverseThrustProfile MsfsAllEngines() => new()
        {
            PresetName = "MSFS All Engines",
            EngageSteps = new List<ReverseThrustStep>
            {
                new() {
                    // Engage is a single DECREASE_THROTTLE event with RepeatCount -1 and a
                    // RepeatIntervalMs of 30.
                    CommandType = ReverseCommandType.SimConnect,
                    Command = "DECREASE_THROTTLE",
                    DelayAfterMs = 0,
                    RepeatCount = -1,
                    RepeatIntervalMs = 30
                }
            },
            DisengageSteps = new List<ReverseThrustStep>
            {
                new() {
                    // Disengage is one THROTTLE_CUT event that sets no repeat fields, so it keeps
                    // whatever defaults ReverseThrustStep gives them.
                    CommandType = ReverseCommandType.SimConnect,
                    Command = "THROTTLE_CUT",
                    DelayAfterMs = 0
                }
            }
        };

        /// <summary>
        /// The per-engine profiles have the same shape as MsfsAllEngines and differ only in event
        /// names that carry the engine number. A further engine profile needs only the two names
        /// changed and an entry in GetAll.
        /// </summary>
        public static ReverseThrustProfile MsfsEngine1() => new()
        {
            PresetName = "MSFS Engine 1",
            EngageSteps = new List<ReverseThrustStep>
            {
                new() {
                    // Engine-specific decrease event, repeated with the same RepeatCount and
                    // interval as the all-engines profile.
                    CommandType = ReverseCommandType.SimConnect,
                    Command = "THROTTLE1_DECR",
                    DelayAfterMs = 0,
                    RepeatCount = -1,
                    RepeatIntervalMs = 30
                }
            },
            DisengageSteps = new List<ReverseThrustStep>
            {
                new() {
                    CommandType = ReverseCommandType.SimConnect,
                    Command = "THROTTLE1_CUT",
                    DelayAfterMs = 0
                }
            }
        };

        public static ReverseThrustProfile MsfsEngine2() => new()
        {
            PresetName = "MSFS Engine 2",
            EngageSteps = new List<ReverseThrustStep>
            {
                new() {
                    CommandType = ReverseCommandType.SimConnect,
                    Command = "THROTTLE2_DECR",
                    DelayAfterMs = 0,
                    RepeatCount = -1,
                    RepeatIntervalMs = 30
                }
            },
            DisengageSteps = new List<ReverseThrustStep>
            {
                new() {
                    CommandType = ReverseCommandType.SimConnect,
                    Command = "THROTTLE2_CUT",
                    DelayAfterMs = 0
                }
            }
        };

        public static ReverseThrustProfile MsfsEngine3() => new()
        {
            PresetName = "MSFS Engine 3",
            EngageSteps = new List<ReverseThrustStep>
            {
                new() {
                    CommandType = ReverseCommandType.SimConnect,
                    Command = "THROTTLE3_DECR",
                    DelayAfterMs = 0,
                    RepeatCount = -1,
                    RepeatIntervalMs = 30
                }
            },
            DisengageSteps = new List<ReverseThrustStep>
            {
                new() {
                    CommandType = ReverseCommandType.SimConnect,
                    Command = "THROTTLE3_CUT",
                    DelayAfterMs = 0
                }
            }
        };

        public static ReverseThrustProfile MsfsEngine4() => new()
        {
            PresetName = "MSFS Engine 4",
            EngageSteps = new List<ReverseThrustStep>
            {
                new() {
                    CommandType = ReverseCommandType.SimConnect,
                    Command = "THROTTLE4_DECR",
                    DelayAfterMs = 0,
                    RepeatCount = -1,
                    RepeatIntervalMs = 30
                }
            },
            DisengageSteps = new List<ReverseThrustStep>
            {
                new() {
                    CommandType = ReverseCommandType.SimConnect,
                    Command = "THROTTLE4_CUT",
                    DelayAfterMs = 0
                }
            }
        };

        /// <summary>
        /// Engage and disengage share the same first two steps, which set the left and then the
        /// right throttle input to 1.0. They differ only in the final value written to both sides:
        /// 0.0 to engage and 2.0 to disengage. The DelayAfterMs values of the first three steps add
        /// up to 50 + 100 + 30 = 180 ms, and the last step has 0.
        /// </summary>
        public static ReverseThrustProfile FenixA320() => new()
        {
            PresetName = "Fenix A320",
            EngageSteps = new List<ReverseThrustStep>
            {
                new() { CommandType = ReverseCommandType.LVar, Command = "L:A_FC_THROTTLE_LEFT_INPUT",  Value = 1.0, DelayAfterMs = 50 },
                new() { CommandType = ReverseCommandType.LVar, Command = "L:A_FC_THROTTLE_RIGHT_INPUT", Value = 1.0, DelayAfterMs = 100 },
                new() { CommandType = ReverseCommandType.LVar, Command = "L:A_FC_THROTTLE_LEFT_INPUT",  Value = 0.0, DelayAfterMs = 30 },
                new() { CommandType = ReverseCommandType.LVar, Command = "L:A_FC_THROTTLE_RIGHT_INPUT", Value = 0.0, DelayAfterMs = 0  },
            },
            DisengageSteps = new List<ReverseThrustStep>
            {
                new() { CommandType = ReverseCommandType.LVar, Command = "L:A_FC_THROTTLE_LEFT_INPUT",  Value = 1.0, DelayAfterMs = 50 },
                new() { CommandType = ReverseCommandType.LVar, Command = "L:A_FC_THROTTLE_RIGHT_INPUT", Value = 1.0, DelayAfterMs = 100 },
                new() { CommandType = ReverseCommandType.LVar, Command = "L:A_FC_THROTTLE_LEFT_INPUT",  Value = 2.0, DelayAfterMs = 30  },
                new() { CommandType = ReverseCommandType.LVar, Command = "L:A_FC_THROTTLE_RIGHT_INPUT", Value = 2.0, DelayAfterMs = 0   },
            }
        };

        /// <summary>
        /// Custom has both step lists empty. Its name is still in GetAll, so IsBuiltIn treats a
        /// preset named "Custom", in any letter case, as built-in.
        /// </summary>
        public static ReverseThrustProfile Custom() => new()
        {
            PresetName = "Custom",
            EngageSteps = new List<ReverseThrustStep>(),
            DisengageSteps = new List<ReverseThrustStep>()
        };
    }
}
