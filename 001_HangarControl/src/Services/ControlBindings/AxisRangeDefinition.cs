/*
 * Describes an axis segment in percent, 0..100. Normalize clamps and orders its bounds, and
 * EffectiveRange chooses between those bounds and the full range.
 */
namespace HangarControl.Services.ControlBindings;

public sealed class AxisRangeDefinition
{
    public const double MinPercent = 0.0;
    public const double MaxPercent = 100.0;

    public double FromPercent { get; set; } = 0.0;
    public double ToPercent { get; set; } = 100.0;
    public bool UseFullRange { get; set; } = true;
    public bool InvertSegment { get; set; } = false;
    public bool UseReverse { get; set; } = false;

    public double? OutputMin { get; set; } = null;
    public double? OutputMax { get; set; } = null;
    public bool OutputAsPercent { get; set; } = false;

    public void Normalize()
    {
        double a = Clamp(FromPercent);
        double b = Clamp(ToPercent);
        // Swapping keeps From at or below To, so From 80, To 20 becomes 20..80.
        if (a > b) (a, b) = (b, a);
        FromPercent = a;
        ToPercent = b;
    }

    public (double fromPercent, double toPercent) EffectiveRange()
        => UseFullRange ? (MinPercent, MaxPercent) : (FromPercent, ToPercent);

    private static double Clamp(double v) => v < 0 ? 0 : v > MaxPercent ? MaxPercent : v;
}
