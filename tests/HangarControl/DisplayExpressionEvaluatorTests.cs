/*
 * Checks that the display expression evaluator resolves each braced term through the callback,
 * passing type, name and units, and then does the arithmetic. It also checks that a throwing
 * callback makes the whole result zero.
 */
using HangarControl.Services.WingFlex;
using Xunit;

namespace Suite.Tests.HangarControl;

public class DisplayExpressionEvaluatorTests
{
    [Fact]
    public void ReplacesEachLiveTermThenDoesTheArithmetic()
    {
        var asked = new List<(string, string, string?)>();
        // The callback returns 12500 for the SimVar term and 3 for the L term, so the expression
        // works out as 12500 / 100 + 3 = 128.
        double v = DisplayExpressionEvaluator.Evaluate("{A:PLANE ALTITUDE in feet} / 100 + {L:FOO}",
            (type, name, units) => { asked.Add((type, name, units)); return type == "SimVar" ? 12500 : 3; });

        Assert.Equal(128, v);
        Assert.Contains(("SimVar", "PLANE ALTITUDE", "feet"), asked);
    }

    [Fact]
    public void AFailingTermGivesZero()
    {
        // The result is 0, not 1, so a single failing term zeroes the whole expression rather than
        // just its own part.
        Assert.Equal(0, DisplayExpressionEvaluator.Evaluate("{L:X} + 1", (_, _, _) => throw new InvalidOperationException()));
    }
}
