/*
 * Checks AxisMath's shaping of an axis value: range window, inversion, output scaling and brake
 * cap in Transform, and stretching of the travel left around dead zones and flats.
 */
using HangarControl.Services.ControlBindings;
using Xunit;

namespace Suite.Tests.HangarControl.Bindings;

public class AxisMathTests
{
    private static AxisParams Linear(bool invert = false, double from = 0, double to = 1) =>
        new(invert, 0, 0, 0, from, to, 1, 1);

    [Fact]
    public void RangeWindowInversionAndBrakeCapShapeTheOutput()
    {
        // 0.4 in a 0.2..0.6 window gives (0.4 - 0.2) / 0.4 = 0.5; inverting 0.75 gives 0.25.
        Assert.Equal(0.5, AxisMath.Transform(0.4, AxisPolicy.Slider, Linear(from: 0.2, to: 0.6)).Norm01, 6);
        Assert.Equal(0.25, AxisMath.Transform(0.75, AxisPolicy.Slider, Linear(invert: true)).Norm01, 6);

        var full = AxisMath.Transform(1.0, AxisPolicy.Slider, Linear());
        Assert.Equal(16383, full.Int16383);
        Assert.Equal(16380, AxisMath.Transform(1.0, AxisPolicy.BrakeToe, Linear()).Bipolar16383);
        // Out-of-range input is clamped rather than passed on.
        Assert.Equal(0, AxisMath.Transform(-3, AxisPolicy.Slider, Linear()).Int16383);
    }

    [Fact]
    public void DeadZonesAndFlatsStretchTheRestOfTheTravel()
    {
        // With 10% at each end, 0.3 maps to (0.3 - 0.1) / 0.8 = 0.25.
        Assert.Equal(0.25, AxisMath.ApplySliderDeadZones(0.3, 10, 10), 6);
        Assert.Equal(0.0, AxisMath.ApplySliderDeadZones(0.05, 10, 10));
        Assert.Equal(1.0, AxisMath.ApplySliderDeadZones(0.95, 10, 10));

        var flats = new List<(double, double)> { (50, 20) };
        // A 20%-wide flat centred on 50% holds 0.4..0.6 at 0.5; 0.2 maps to 0.2 / 0.4 × 0.5 =
        // 0.25.
        Assert.Equal(0.25, AxisMath.ApplyFlats(0.2, flats), 6);
        Assert.Equal(0.5, AxisMath.ApplyFlats(0.45, flats), 6);
        Assert.Equal(0.75, AxisMath.ApplyFlats(0.8, flats), 6);
    }

    [Fact]
    public void AFlatAtTheEndOfTheTravelStretchesOnlyTheRestWithin()
    {
        // A detent centred on 0 covers 0..0.1; the other 0.9 of travel fills the output.
        var flats = new List<(double, double)> { (0, 20) };
        // 0.55 maps to (0.55 - 0.1) / 0.9 = 0.5.
        Assert.Equal(0.5, AxisMath.ApplyFlats(0.55, flats), 6);
    }
}
