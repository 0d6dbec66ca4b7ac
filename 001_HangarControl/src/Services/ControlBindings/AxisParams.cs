/*
 * Holds Transform's settings, each clamped to 0..1 in the constructor, so the Pct fields are
 * fractions rather than percentages.
 */
namespace HangarControl.Services.ControlBindings;

public readonly struct AxisParams
{
    public readonly bool Invert;
    public readonly double DzMinPct;
    public readonly double DzMaxPct;
    public readonly double Curve;
    public readonly double FromPct;
    public readonly double ToPct;
    public readonly double SatX;
    public readonly double SatY;

    public AxisParams(bool invert, double dzMinPct, double dzMaxPct, double curve, double fromPct, double toPct, double satX, double satY)
    {
        Invert = invert;
        DzMinPct = Clamp01(dzMinPct);
        DzMaxPct = Clamp01(dzMaxPct);
        Curve = Clamp01(curve);
        FromPct = Clamp01(fromPct);
        // A zero or negative To, SatX or SatY means 1, which gives the full window and no
        // saturation.
        ToPct = Clamp01(toPct <= 0 ? 1.0 : toPct);
        SatX = Clamp01(satX <= 0 ? 1.0 : satX);
        SatY = Clamp01(satY <= 0 ? 1.0 : satY);
    }

    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
