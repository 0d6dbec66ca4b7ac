/*
 * Carries one Transform result: the shaped 0..1 value, its 0..16383 integer form and its
 * -16383..16383 bipolar form.
 */
namespace HangarControl.Services.ControlBindings;

public readonly struct AxisOutput
{
    public readonly double Norm01;
    public readonly int Int16383;
    public readonly int Bipolar16383;

    public AxisOutput(double norm01, int int16383, int bipolar16383)
    {
        Norm01 = norm01;
        Int16383 = int16383;
        Bipolar16383 = bipolar16383;
    }
}
