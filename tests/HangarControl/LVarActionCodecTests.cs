/*
 * Checks that LVarActionCodec encodes a variable action spec as text and decodes it back with the
 * same fields. A nested wrapper prefix must keep the wrapped variable's type, and text without a
 * known prefix must not decode.
 */
using HangarControl.Services.SimConnect;
using Xunit;

namespace Suite.Tests.HangarControl;

public class LVarActionCodecTests
{
    [Fact]
    public void IncrementSpecRoundTripsThroughTheStoredText()
    {
        var spec = new LVarActionCodec.Spec
        {
            Name = "L:A32NX_EFIS_L_OPTION", Action = LVarActionCodec.Mode.Increment,
            Step = 5, HasMaxBound = true, MaxBound = 40,
        };
        string text = LVarActionCodec.Encode(spec);

        Assert.True(LVarActionCodec.TryDecode(text, out var back));
        Assert.Equal(spec.Name, back.Name);
        Assert.Equal(LVarActionCodec.Mode.Increment, back.Action);
        Assert.Equal(5, back.Step);
        Assert.True(back.HasMaxBound);
        Assert.Equal(40, back.MaxBound);
        // Only the max bound was set, so the min bound stays off after the round trip.
        Assert.False(back.HasMinBound);
    }

    [Fact]
    public void ANestedWrapperKeepsTheTypeOfTheVariableItWraps()
    {
        // The outer LVAR wrapper is dropped. The name keeps the A: type, and re-encoding gives an
        // AVAR prefix.
        Assert.True(LVarActionCodec.TryDecode("LVAR:AVAR:KOHLSMAN SETTING MB|MODE=Set|VAL=1013", out var spec));
        Assert.Equal("A:KOHLSMAN SETTING MB", spec.Name);
        Assert.StartsWith("AVAR:A:KOHLSMAN SETTING MB|", LVarActionCodec.Encode(spec));
    }

    [Fact]
    public void TextWithoutThePrefixIsNotASpec()
    {
        // A bare variable name has no action prefix, so TryDecode returns false.
        Assert.False(LVarActionCodec.TryDecode("L:SOME_VAR", out _));
    }
}
