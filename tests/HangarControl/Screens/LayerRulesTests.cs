/*
 * Sets up layer configurations for fresh device keys and asks the layer gate several questions:
 * which scoped id a button or axis resolves to, whether input passes at all, and which layer is
 * active. It then checks how the fallback list of scoped ids is built for a layer. Conditions read
 * HC variables through the shared runtime, and the gate caches per device key, so the cache is
 * invalidated after each configuration or variable change.
 */
using HangarControl.Services;
using HangarControl.Services.ControlBindings;
using Suite.Tests.HangarControl.Core;
using Xunit;
using static HangarControl.Services.ControlBindings.DeviceLayerStore;

namespace Suite.Tests.HangarControl.Screens;

/// <summary>Which layer's bindings a device uses, as the layer manager sets them up.</summary>
[Collection(CoreHome.Name)]
public class LayerRulesTests
{
    public LayerRulesTests() => ScreensHome.Enter();

    private static (string Key, Guid Base) Configure(bool enabled, params DeviceLayer[] layers)
    {
        var scoped = ScopedIds.ForDevice(Guid.NewGuid(), Guid.NewGuid());
        var key = KeyFromScopedId(scoped);
        new DeviceLayerStore().SaveConfig(new DeviceLayerConfig { DeviceKey = key, Enabled = enabled, Layers = layers.ToList() });
        // Invalidating here makes the gate read the configuration just saved instead of a cached
        // one for that key.
        DeviceLayerGate.InvalidateCache(key);
        return (key, scoped);
    }

    [Fact]
    public void TheLayerWhoseConditionHoldsWinsAndAButtonsOnlyLayerLeavesAxesOnTheBase()
    {
        var mode = "ScreensMode" + Guid.NewGuid().ToString("N")[..6];
        var approach = new DeviceLayer { Name = "Approach", ConditionVariable = "HC:" + mode, ConditionValue = "1", Mode = LayerMode.ButtonsOnly };
        var (key, scoped) = Configure(true, new DeviceLayer { Name = "Default", IsDefault = true }, approach);

        // With the HC variable unset, the Approach condition fails and buttons stay on the default
        // layer, which is the base scoped id.
        Assert.Equal(scoped, DeviceLayerGate.ResolveButtonScopedId(key, scoped));

        HcVariableRuntime.Instance.Set(mode, 1);
        DeviceLayerGate.InvalidateCache(key);
        // Once the variable equals 1, buttons resolve to the layer's scoped id, built from the
        // base id and the layer id.
        Assert.Equal(ScopedIds.ForLayer(scoped, approach.Id), DeviceLayerGate.ResolveButtonScopedId(key, scoped));
        // ButtonsOnly leaves axes on the base id even while the layer is active.
        Assert.Equal(scoped, DeviceLayerGate.ResolveAxisScopedId(key, scoped));
        Assert.Equal("HC:" + mode + " == 1 (Buttons)", GetConditionSummary(approach));
    }

    [Fact]
    public void WithoutADefaultNoInputPassesUntilALayerHoldsUnlessLayersAreSwitchedOff()
    {
        var off = new DeviceLayer { Name = "Off", ConditionVariable = "HC:ScreensNeverSet", ConditionValue = "1" };
        // With layers on and no default layer, an inactive layer blocks buttons entirely.
        Assert.False(DeviceLayerGate.ShouldProcessButtons(Configure(true, off).Key));
        // With layers switched off, the same configuration lets axes through.
        Assert.True(DeviceLayerGate.ShouldProcessAxes(Configure(false, off).Key));

        // A condition without a known prefix is no condition: such a layer is never active.
        var typo = new DeviceLayer { Name = "Typo", ConditionVariable = "Mode", ConditionValue = "0" };
        Assert.Null(ParseCondition("Mode", "==", "0"));
        Assert.Null(DeviceLayerGate.GetActiveLayer(Configure(true, typo).Key));
    }

    [Fact]
    public void ALayerFallsThroughToTheDefaultBindingsOnlyWhenAskedTo()
    {
        Guid own = Guid.NewGuid(), parent = Guid.NewGuid();
        var layer = new DeviceLayer { Name = "Shift" };
        var layerIds = new[] { ScopedIds.ForLayer(parent, layer.Id) };

        // By default the list is the layer ids followed by the parent's base id; the device's own
        // base id is left out.
        Assert.Equal(layerIds.Append(parent), BuildFallbackScopedIds(own, new[] { parent }, layer));
        // Turning off includeParentBasesWhenStandalone leaves only the layer ids.
        Assert.Equal(layerIds, BuildFallbackScopedIds(own, new[] { parent }, layer, includeParentBasesWhenStandalone: false));
        layer.FallThroughToDefault = true;
        // FallThroughToDefault puts the device's own base id after the layer ids, ahead of the
        // parent's.
        Assert.Equal(layerIds.Append(own).Append(parent), BuildFallbackScopedIds(own, new[] { parent }, layer));
    }
}
