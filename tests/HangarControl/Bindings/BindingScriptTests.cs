/*
 * Tests BindingScriptService on JSON binding scripts. Check rates each row against the profile's
 * devices, Apply writes the selected rows to ButtonBindingStore and leaves an undo file, and
 * TryRowAsync turns down rows it can't try. Each test starts a fresh home through CoreHome and
 * joins its collection, so tests sharing that home don't overlap.
 */
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using Suite.Tests.HangarControl.Core;
using Xunit;
using static HangarControl.Services.ControlBindings.BindingScriptService;

namespace Suite.Tests.HangarControl.Bindings;

[Collection(CoreHome.Name)]
public class BindingScriptTests
{
    /// <summary>A fresh home with a profile holding one scriptable 12-button stick, short id 5717c4a1.</summary>
    private static (ProfileContext, ScriptDevice) NewProfileWithStick()
    {
        // The profile's chain holds only itself; BaseScopedId, built from the profile and device
        // ids, is the key the store loads bindings by.
        CoreHome.Create();
        var profile = Guid.NewGuid();
        var ctx = new ProfileContext { ProfileId = profile, ProfileName = "Test", Chain = new() { profile } };
        var stick = new ScriptDevice
        {
            Id = Guid.NewGuid(), Name = "Stick", DisplayName = "Stick", ShortId = "5717c4a1",
            Scriptable = true, Present = true, ButtonCount = 12,
        };
        stick.BaseScopedId = ScopedIds.ForDevice(profile, stick.Id);
        ctx.Devices.Add(stick);
        return (ctx, stick);
    }

    [Fact]
    public void AScriptIsCheckedRowByRowAndApplyWritesOnlyTheGoodRows()
    {
        var (ctx, stick) = NewProfileWithStick();
        const string script = """
            { "hcBindingScript": 1, "sim": "msfs", "bindings": [
              { "device": "5717c4a1", "button": 3, "action": { "key": "Ctrl+G" }, "note": "Gear" },
              { "device": "5717c4a1", "button": 4, "toggle": { "on": { "key": "L" }, "off": { "key": "Shift+L" } } },
              { "device": "5717c4a1", "button": 5, "action": { "hcvar": "Mode", "op": "inc", "value": 1 }, "if": { "flag": "NoSuchFlag" } },
              { "device": "5717c4a1", "button": 6, "action": { "key": "" } },
              { "device": "5717c4a1", "button": 40, "action": { "key": "X" } }
            ] }
            """;

        var check = Check(script, ctx, new AircraftNames());

        // Row errors alone leave Ok true; the report is shown as the failure message if it isn't.
        Assert.True(check.Ok, check.ToReport());
        // The third row names a flag that doesn't exist and only gets Check; the empty key and
        // button 40 on a 12-button stick are errors.
        Assert.Equal(new[] { RowStatus.Ok, RowStatus.Ok, RowStatus.Check, RowStatus.Error, RowStatus.Error },
            check.Rows.Select(r => r.Status));
        Assert.Contains(check.Rows[2].Problems, p => p.Contains("NoSuchFlag"));

        // Selected covers the Ok and Check rows, hence three written. Script buttons count from 1
        // and store indices from 0: button 3 loads as 2, and button 6, an error row, left nothing
        // at 5.
        var applied = Apply(ctx, check.Rows.Where(r => r.Selected));

        Assert.Null(applied.Error);
        Assert.Equal(3, applied.Written);
        Assert.True(File.Exists(applied.UndoPath));
        var store = new ButtonBindingStore();
        var gear = store.Load(stick.BaseScopedId, 2)!;
        Assert.Equal(("Ctrl+G", "Gear"), (gear.Short!.KeyboardChord, gear.Description));
        Assert.Equal("Shift+L", store.Load(stick.BaseScopedId, 3)!.ShortToggleOffSeq!.Single().Action!.KeyboardChord);
        Assert.Equal("NoSuchFlag", store.Load(stick.BaseScopedId, 4)!.Short!.ConditionalActions!.Single().Condition!.Flag!.Name);
        Assert.Null(store.Load(stick.BaseScopedId, 5));
    }

    [Fact]
    public async Task TryingAnIfRowWithAKeyInItsThenChainIsTurnedDown()
    {
        var (ctx, stick) = NewProfileWithStick();
        const string script = """
            { "hcBindingScript": 1, "sim": "msfs", "bindings": [
              { "device": "5717c4a1", "button": 3, "action": { "key": "G" }, "if": { "flag": "Gear" } },
              { "device": "5717c4a1", "button": 4, "action": [ { "hcvar": "Mode", "op": "inc", "value": 1 }, { "key": "G" } ], "if": { "flag": "Gear" } }
            ] }
            """;

        // Both rows put a key under an if, once as the only action and once after an hcvar step in
        // a chain; trying either gets the same refusal.
        foreach (var row in Check(script, ctx, new AircraftNames()).Rows)
            Assert.StartsWith("Keyboard keys can't be tried", await TryRowAsync(row, "msfs"));
    }

    [Fact]
    public void AScriptOfAnotherKindIsTurnedAwayWhole()
    {
        var ctx = new ProfileContext { ProfileId = Guid.NewGuid() };
        // A touch panel script or blank text gives a single whole-script error.
        Assert.Contains("touch panel script", Assert.Single(Check("{ \"hcPanelScript\": 1 }", ctx, new AircraftNames()).Errors));
        Assert.Contains("empty", Assert.Single(Check(" ", ctx, new AircraftNames()).Errors));
    }
}
