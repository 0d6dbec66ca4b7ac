/*
 * Checks that PanelScriptBuilder.Build turns a panel script, JSON embedded in surrounding text,
 * into a touch panel, and that Commit stores the panel. NoTidy turns off fitting text, fixing
 * overlaps, lining up and minimum touch size, so the built controls keep the script's positions.
 */
using HangarControl.Services.TouchPanel;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.TouchPanel;

[Collection(CoreHome.Name)]
public class PanelScriptTests
{
    private static readonly PanelScriptBuilder.BuildOptions NoTidy = new()
    {
        Look = PanelScriptBuilder.SwitchLook.PlainButtons,
        FitText = false, FixOverlaps = false, LineUp = false, MinTouchSize = false,
    };

    [Fact]
    public void AScriptBuildsAPanelAndCommitGivesItAPortAndItsPicture()
    {
        CoreHome.Create();
        // A saved panel is already named Overhead, so committing the script's panel of the same
        // name must rename it.
        TouchPanelStore.SaveGlobal(TouchPanelStoreTests.NewPanel("Overhead"));
        string picture = Path.Combine(Directory.CreateTempSubdirectory("hc-script").FullName, "panel.png");
        File.WriteAllBytes(picture, new byte[] { 5, 6 });
        const string script = """
            Here is your panel:
            { "hcPanelScript": 1, "name": "Overhead", "sim": "msfs", "width": 800, "height": 400,
              "background": { "color": "#202020", "image": "panel.png" },
              "controls": [
                { "type": "push", "label": "BATT", "x": 10, "y": 10, "press": "TOGGLE_MASTER_BATTERY" },
                { "type": "toggle", "label": "BCN", "x": 120, "y": 10, "on": "BEACON_LIGHTS_ON", "off": "BEACON_LIGHTS_OFF" },
                { "type": "display", "label": "ALT", "x": 220, "y": 10, "value": { "var": "INDICATED ALTITUDE", "units": "feet" } },
                { "type": "wobble", "x": 0, "y": 0 }
              ] }
            """;

        // The resolver maps the script's image name "panel.png" to the temp file and gives null
        // for any other name.
        var result = PanelScriptBuilder.Build(script, name => name == "panel.png" ? picture : null!, NoTidy);

        Assert.True(result.Ok, result.ToReport());
        // Three controls are built; the unknown type "wobble" is skipped with a warning rather
        // than failing the build.
        Assert.Equal(3, result.ControlsBuilt);
        Assert.Contains(result.Warnings, w => w.Contains("wobble"));
        var panel = result.Panel!;
        // A freshly built panel starts disabled.
        Assert.False(panel.Enabled);
        Assert.Equal((800, 400), (panel.Width, panel.Height));
        var widgets = panel.Pages[0].Widgets;
        Assert.Contains(widgets, w => w.HasAnyAction() && w.GetEffectiveBinding().Short?.SimEvent == "TOGGLE_MASTER_BATTERY");
        Assert.Contains(widgets, w => w.DisplayValues?.FirstOrDefault()?.Variable == "INDICATED ALTITUDE");

        // Commit renames the panel away from the existing "Overhead", assigns the port the test
        // expects, and copies the picture into the store's assets.
        PanelScriptBuilder.Commit(result);

        Assert.NotEqual("Overhead", panel.Name);
        Assert.Equal(19861, panel.Port);
        var image = widgets.Single(w => w.Type == WidgetType.Image);
        // The background picture becomes an Image widget whose asset holds the source file's two
        // bytes.
        Assert.Equal(new byte[] { 5, 6 }, File.ReadAllBytes(TouchPanelStore.GetAssetPath(image.ImageAsset)!));
    }

    [Fact]
    public void AScriptThatIsNotJsonBuildsNothing()
    {
        CoreHome.Create();
        // Truncated JSON: Ok is false, no panel is built, and the report opens with the failure
        // sentence.
        var result = PanelScriptBuilder.Build("{ \"controls\": [ ", _ => null!, NoTidy);
        Assert.False(result.Ok);
        Assert.Null(result.Panel);
        Assert.StartsWith("The panel could not be built", result.ToReport());
    }
}
