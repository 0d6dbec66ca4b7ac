/*
 * Saves a DAP 500 state with knob acceleration settings into a fresh profile, starts the shared
 * runtime for that profile and reads the settings back per knob. The runtime is a singleton shared
 * across tests, so it is stopped in a finally block.
 */
using HangarControl.Services.Input;
using HangarControl.Services.WingFlex;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.Panels;

[Collection(CoreHome.Name)]
public class WingFlexDap500Tests
{
    public WingFlexDap500Tests() => CoreHome.Create();

    [Fact]
    public void Knob_acceleration_comes_from_the_started_profile_and_only_when_switched_on()
    {
        var profile = Guid.NewGuid();
        var state = WingFlexDap500Store.CreateDefaultState();
        // Knob entries are keyed by strings, while the runtime is asked by number, so
        // GetKnobAccel(5) reads this entry.
        state.KnobAccel["5"] = new EncoderClickAccel { Enabled = true, Multiplier = 25, FastMs = 90 };
        state.KnobAccel["7"] = new EncoderClickAccel { Enabled = false, Multiplier = 4 };
        new WingFlexDap500Store().Save(profile, state);

        var rt = WingFlexDap500Runtime.Instance;
        try
        {
            rt.StartForProfile(profile);               // no DAP 500 in the profile: lights left alone, settings read
            var accel = rt.GetKnobAccel(5);
            Assert.Equal((10, 90), (accel?.SafeMultiplier, accel?.SafeFastMs));   // 25 is read as the top of 2..10
            Assert.Null(rt.GetKnobAccel(7));           // switched off
            Assert.Null(rt.GetKnobAccel(6));           // no setting for that knob
        }
        finally { rt.Stop(); }
    }
}
