/*
 * Tests change tracking and display values on SimVariable: when a new reading counts as a change,
 * what ClearChangeFlag and ResetChanges keep, and the per-type values that feed the export
 * columns.
 */
using SimMonitor.Models;
using Xunit;

namespace Suite.Tests.Monitor;

public class SimVariableTests
{
    [Fact]
    public void OnlyReadingsAfterTheFirstThatDifferCountAsChanges()
    {
        var v = new SimVariable { Name = "PLANE ALTITUDE", Type = VariableType.SimVar, Units = "feet" };
        // The first reading sets the value without counting a change.
        v.Value = 1000;
        Assert.Equal(0, v.ChangeCount);
        Assert.False(v.HasChanged);

        // Repeating 1000 is not a change; 1250.5 is, and it makes 1000 the previous value.
        v.Value = 1000;
        v.Value = 1250.5;
        Assert.Equal(1, v.ChangeCount);
        Assert.Equal(1000, v.PreviousValue);
        // Display values use three decimals.
        Assert.Equal("1000.000", v.PreviousDisplayValue);
        Assert.Equal("●", v.ChangeIndicator);

        // Clearing the flag hides the indicator but keeps the count.
        v.ClearChangeFlag();
        Assert.Equal("", v.ChangeIndicator);
        Assert.Equal(1, v.ChangeCount);

        // After the reset, the next reading counts as a change, and the value before it, 1250.5,
        // still becomes the previous value.
        v.ResetChanges();
        Assert.Equal(0, v.ChangeCount);
        Assert.Equal("", v.PreviousDisplayValue);
        v.Value = 1300;
        Assert.Equal(1, v.ChangeCount);
        Assert.Equal(1250.5, v.PreviousValue);
    }

    [Fact]
    public void TheExportColumnsCarryEachVariablesOwnState()
    {
        var lvar = new SimVariable { Name = "A32NX_ENGINE_N1:1", Type = VariableType.LVar, Units = "Number", IsWatched = true };
        var bevent = new SimVariable { Name = "LIGHTING_LANDING_1", Type = VariableType.BEvent, Units = "Number" };
        lvar.Value = 20;
        lvar.Value = 21.25;
        bevent.Value = 1;

        Assert.Equal(("L:Var", "21.250", 20d, 1, true), (lvar.TypeDisplay, lvar.DisplayValue, lvar.PreviousValue, lvar.ChangeCount, lvar.IsWatched));
        // A variable read only once reports that reading as its previous value, with a change
        // count of 0.
        Assert.Equal(("B:Event", "1.000", 1d, 0, false), (bevent.TypeDisplay, bevent.DisplayValue, bevent.PreviousValue, bevent.ChangeCount, bevent.IsWatched));
    }
}
