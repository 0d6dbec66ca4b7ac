/*
 * Round-trips a touch panel through the share file format: it builds a panel holding a button, an
 * imported picture and an imported gauge, exports it, then imports the file and checks that a new,
 * disabled copy comes back with its assets readable. It ends by overwriting the file with text
 * that is not a zip and expects import to fail.
 */
using HangarControl.Services.TouchPanel;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.TouchPanel;

[Collection(CoreHome.Name)]
public class TouchPanelShareTests
{
    [Fact]
    public void AnExportedPanelComesBackAsANewDisabledPanelWithItsPictureAndGauge()
    {
        CoreHome.Create();
        string dir = Directory.CreateTempSubdirectory("hc-share").FullName;
        File.WriteAllBytes(Path.Combine(dir, "bg.png"), new byte[] { 1, 2 });
        File.WriteAllText(Path.Combine(dir, "dial.html"), "<script>window.setRpm=function(v){};</script>");
        var panel = TouchPanelStoreTests.NewPanel("Overhead");
        panel.AutoOpenBrowser = true;
        var layer = panel.Pages[0].Layers[0].Id;
        // Widget order matters below: index 0 is the BATT button from NewPanel, 1 is this picture
        // and 2 is the gauge.
        panel.Pages[0].Widgets.Add(new TouchPanelWidget { Type = WidgetType.Image, LayerId = layer, ImageAsset = TouchPanelStore.ImportAsset(Path.Combine(dir, "bg.png")) });
        panel.Pages[0].Widgets.Add(new TouchPanelWidget { Type = WidgetType.Gauge, LayerId = layer, GaugeId = GaugeLibraryStore.ImportGauge(Path.Combine(dir, "dial.html")) });
        TouchPanelStore.SaveGlobal(panel);
        string file = Path.Combine(dir, "overhead" + TouchPanelShareService.FileExtension);

        TouchPanelShareService.Export(panel, file);
        CoreHome.Create();
        var result = TouchPanelShareService.Import(file);

        var back = result.Panel;
        Assert.NotEqual(panel.Id, back.Id);
        Assert.False(back.Enabled || back.AutoOpenBrowser);
        Assert.Equal("Overhead", back.Name);
        var widgets = back.Pages[0].Widgets;
        // The imported picture must resolve to a stored file with the same two bytes as the
        // source.
        Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(TouchPanelStore.GetAssetPath(widgets[1].ImageAsset)!));
        // The gauge manifest must still carry the setter found in the exported HTML script.
        Assert.Equal("setRpm", GaugeLibraryStore.GetManifest(widgets[2].GaugeId!)!.Inputs[0].Setter);
        // Every widget, the button included, must point at the first layer of the imported page.
        Assert.All(widgets, w => Assert.Equal(back.Pages[0].Layers[0].Id, w.LayerId));

        File.WriteAllText(file, "not a zip");
        // Any exception type is accepted, as long as import throws.
        Assert.ThrowsAny<Exception>(() => TouchPanelShareService.Import(file));
    }
}
