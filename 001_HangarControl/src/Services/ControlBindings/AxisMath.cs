/*
 * Turns a raw axis reading in 0..1 into controller output through a chain of stages in Transform:
 * range window, deadzone by policy, input saturation, S-curve, inversion, output saturation, then
 * integer scaling. AxisParams supplies those settings as 0..1 fractions. ApplySliderDeadZones and
 * ApplyFlats take percentages instead and are separate entry points that Transform does not call.
 */
namespace HangarControl.Services.ControlBindings;

public static class AxisMath
{
    public static AxisOutput Transform(double raw01, AxisPolicy policy, AxisParams p)
    {
        double t = Clamp01(raw01);
        double span = Math.Max(1e-6, p.ToPct - p.FromPct);
        // Remaps the From..To window onto 0..1; e.g. From 0.2, To 1.0, raw 0.6 gives (0.6-0.2)/0.8
        // = 0.5. The 1e-6 floor on span keeps an empty or reversed window from dividing by zero.
        t = (t - p.FromPct) / span;
        t = Clamp01(t);

        if (policy == AxisPolicy.Centered)
            t = ApplyCenteredDeadzone(t, p.DzMinPct, p.DzMaxPct);
        else
            t = ApplySliderDeadzone(t, p.DzMinPct, p.DzMaxPct);


        // Dividing by SatX makes the input reach full output early: SatX 0.8 maps t of 0.8 and
        // above to 1.
        if (p.SatX < 0.999)
            t = Clamp01(t / Math.Max(1e-6, p.SatX));

        if (p.Curve > 0.0001)
        {
            // Curve 0..1 becomes 50..100 percent, so only the steepening half of the sigmoid is
            // reachable here; Curve 1 gives exponent 4.
            double curvePct = 50.0 + p.Curve * 50.0;
            t = ParametricSigmoid01(t, curvePct);
        }

        if (p.Invert)
            t = 1.0 - t;

        // SatY lowers the ceiling: with SatY 0.5, full deflection yields 0.5.
        if (p.SatY < 0.999)
            t = Clamp01(t * p.SatY);

        int uni = (int)Math.Round(t * 16383.0);
        int bip = MapSlider01ToBipolar(t);

        // Brake policies cap the bipolar value at 16380, just under the full 16383.
        if (policy == AxisPolicy.BrakeToe || policy == AxisPolicy.CombinedBrake)
        {
            if (bip > 16380) bip = 16380;
        }

        return new AxisOutput(t, uni, bip);
    }

    /// <summary>
    /// Parametrische S-Kurve im Normalbereich [0,1].
    /// </summary>
    internal static double ParametricSigmoid01(double t, double curvePercent)
    {
        t = Math.Clamp(t, 0.0, 1.0);

        // curvePercent maps: 0..50 -> negativ, 50 -> linear, 50..100 -> positiv
        // effective exponent: g = 2^((curvePercent-50)/25)
        //   curvePercent=0   -> g=0.25
        //   curvePercent=50  -> g=1.0  (linear: passthrough)
        //   curvePercent=100 -> g=4.0
        double g = Math.Pow(2.0, (curvePercent - 50.0) / 25.0);
        if (g <= 0) g = 1.0;

        // t^g/(t^g+(1-t)^g) keeps 0, 0.5 and 1 fixed; g 2 at t 0.25 gives 0.0625/0.625 = 0.1, so g
        // above 1 flattens both ends and steepens the middle.
        double a = Math.Pow(t, g);
        double b = Math.Pow(1.0 - t, g);
        double d = a + b;
        if (d <= 0) return t;

        return Math.Clamp(a / d, 0.0, 1.0);
    }

    public static double ApplySliderDeadZones(double x01, double bottomPct, double topPct)
    {
        double dzMin = Clamp01(bottomPct / 100.0);
        double dzMax = Clamp01(topPct / 100.0);

        // A bottom zone of 100 percent or more pins the output to 0.
        if (dzMin >= 1.0) return 0.0;

        // When the two zones meet or overlap there is no live span left, so the output becomes a
        // step at dzMin.
        if ((dzMin + dzMax) >= 1.0)
            return x01 <= dzMin ? 0.0 : 1.0;

        if (x01 <= dzMin) return 0.0;
        if (x01 >= (1.0 - dzMax)) return 1.0;

        // E.g. bottom 10, top 10, x 0.3 gives (0.3-0.1)/0.8 = 0.25.
        double y = (x01 - dzMin) / Math.Max(0.0001, (1.0 - dzMin - dzMax));
        return Clamp01(y);
    }

    /// <summary>
    /// Holds output constant across each flat band and stretches the open stretches between bands
    /// to cover 0..1, each open stretch taking its width over the total open width.
    /// </summary>
    public static double ApplyFlats(double x01, IReadOnlyList<(double center, double widthPct)> flats)
    {
        if (flats is null || flats.Count == 0) return x01;
        if (x01 <= 0.0) return 0.0;
        if (x01 >= 1.0) return 1.0;

        double totalFlatFraction = 0.0;
        double flatEnd = 0.0;
        // Each band's start is clipped to the previous band's end, in list order, so overlaps
        // count once.
        for (int i = 0; i < flats.Count; i++)
        {
            double w = flats[i].widthPct / 100.0;
            if (w <= 0.0) continue;
            double c = flats[i].center / 100.0;
            double s = Math.Max(flatEnd, c - (w * 0.5));
            double e = c + (w * 0.5);
            if (e <= s) continue;
            totalFlatFraction += Math.Min(1.0, e) - Math.Min(1.0, s);
            flatEnd = e;
        }

        if (totalFlatFraction <= 0.0) return x01;
        if (totalFlatFraction >= 0.999) return x01;

        double outMin = 0.0;

        double lastExEnd = 0.0;
        double lastRemain = 1.0 - totalFlatFraction;

        // E.g. one flat at 50, width 20: band 0.4..0.6, open total 0.8; x 0.2 gives 0.25, x 0.5
        // holds at 0.5, x 0.8 gives 0.5 + 0.5*0.5 = 0.75.
        for (int i = 0; i < flats.Count; i++)
        {
            double w = flats[i].widthPct / 100.0;
            if (w <= 0.0) continue;

            double c = flats[i].center / 100.0;
            double bandStart = c - (w * 0.5);
            double bandEnd = c + (w * 0.5);

            if (bandStart < lastExEnd) bandStart = lastExEnd;
            if (bandEnd <= bandStart) continue;

            if (x01 < bandStart)
            {
                double exWidth = bandStart - lastExEnd;
                double scale = lastRemain > 0.0 ? (exWidth / lastRemain) : 0.0;
                double t = exWidth > 0.0 ? ((x01 - lastExEnd) / exWidth) : 0.0;
                return outMin + (t * scale);
            }

            if (x01 <= bandEnd)
            {
                double exWidth = bandStart - lastExEnd;
                double scale = lastRemain > 0.0 ? (exWidth / lastRemain) : 0.0;
                return outMin + scale;
            }

            double openWidth = bandStart - lastExEnd;
            double openScale = lastRemain > 0.0 ? (openWidth / lastRemain) : 0.0;
            outMin += openScale;
            lastExEnd = bandEnd;
        }

        double lastExWidth = 1.0 - lastExEnd;
        double lastScale = lastRemain > 0.0 ? (lastExWidth / lastRemain) : 0.0;
        double tail = lastExWidth > 0.0 ? ((x01 - lastExEnd) / lastExWidth) : 0.0;
        double y = outMin + (tail * lastScale);
        return y < 0.0 ? 0.0 : y > 1.0 ? 1.0 : y;
    }

    public static int ComputeBrakeBipolarFromSlider01(double v01)
    {
        int bip = MapSlider01ToBipolar(Clamp01(v01));
        if (bip > 16380) bip = 16380;
        return bip;
    }

    /// <summary>
    /// 0 maps to -16383, 0.5 to 0, and 1 to 16383.
    /// </summary>
    private static int MapSlider01ToBipolar(double v01)
        => (int)Math.Round(v01 * 32766.0) - 16383;

    private static double ApplySliderDeadzone(double v, double dzMin, double dzMax)
    {
        if (v <= dzMin) return 0.0;
        if (v >= (1.0 - dzMax)) return 1.0;

        double denom = 1.0 - dzMin - dzMax;
        // Zones that leave no live span turn the slider into a switch at the midpoint.
        if (denom <= 1e-6)
        {
            return (v >= 0.5) ? 1.0 : 0.0;
        }

        return (v - dzMin) / denom;
    }

    private static double ApplyCenteredDeadzone(double v, double dzInner, double dzOuter)
    {
        double x = (v - 0.5) * 2.0;   // -1..+1
        double sign = Math.Sign(x);
        double ax = Math.Abs(x);

        // The inner zone is measured as distance from center on the -1..+1 scale; e.g. inner 0.1,
        // v 0.8 gives x 0.6, u (0.6-0.1)/0.9 = 0.556, output 0.778.
        if (ax <= dzInner) return 0.5;
        if (ax >= (1.0 - dzOuter)) return sign > 0 ? 1.0 : 0.0;

        double denom = 1.0 - dzInner - dzOuter;
        double u = (ax - dzInner) / Math.Max(1e-6, denom);
        return 0.5 + (u * sign * 0.5);
    }

    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
