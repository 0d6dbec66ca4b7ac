/*
 * Exercises the global touch panel store: saving and loading panels with pages and assets, handing
 * out ports, linking panels to profiles directly or through groups, and leaving an unreadable
 * panels file untouched. NewPanel is the shared builder, also used by the share tests. It asks the
 * store for the next port when it is called, so a panel's port depends on what was saved before
 * it. Each test starts with CoreHome.Create.
 */
using HangarControl.Services.TouchPanel;
using Suite.Tests.HangarControl.Core;
using Xunit;

namespace Suite.Tests.HangarControl.TouchPanel;

[Collection(CoreHome.Name)]
public class TouchPanelStoreTests
{
    /// <summary>
    /// Builds a panel with one page, that page's default layer, and a BATT button at widget index 0
    /// on that layer; the panel is not saved here.
    /// </summary>
    internal static TouchPanelConfig NewPanel(string name, bool enabled = true)
    {
        var panel = new TouchPanelConfig { Name = name, Enabled = enabled, Port = TouchPanelStore.GetNextPort() };
        var page = new TouchPanelPage { Name = "Page 1" };
        page.EnsureDefaultLayer();
        page.Widgets.Add(new TouchPanelWidget { Type = WidgetType.Button, Label = "BATT", LayerId = page.Layers[0].Id, SimEvent = "TOGGLE_MASTER_BATTERY" });
        panel.Pages.Add(page);
        return panel;
    }

    [Fact]
    public void APanelWithPagesAndAnAssetIsSavedLoadedAndGetsItsOwnPort()
    {
        CoreHome.Create();
        string picture = Path.Combine(Directory.CreateTempSubdirectory("hc-asset").FullName, "Panel.PNG");
        File.WriteAllBytes(picture, new byte[] { 1, 2, 3 });
        var first = NewPanel("Overhead");
        string asset = TouchPanelStore.ImportAsset(picture);
        first.Pages[0].Widgets.Add(new TouchPanelWidget { Type = WidgetType.Image, ImageAsset = asset });
        first.Pages.Add(new TouchPanelPage { Name = "Page 2", PageIndex = 1 });
        TouchPanelStore.SaveGlobal(first);
        var second = NewPanel("Pedestal");
        TouchPanelStore.SaveGlobal(second);

        var loaded = TouchPanelStore.LoadAllGlobal();
        Assert.Equal(new[] { "Overhead", "Pedestal" }, loaded.Select(p => p.Name));
        Assert.Equal(2, loaded[0].Pages.Count);
        Assert.Equal("TOGGLE_MASTER_BATTERY", loaded[0].Pages[0].Widgets[0].SimEvent);
        // The stored asset name ends in lower-case .png although the source file was named
        // Panel.PNG.
        Assert.EndsWith(".png", asset);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(TouchPanelStore.GetAssetPath(asset)!));
        // A relative name that climbs out of the asset folder resolves to null instead of to a
        // path.
        Assert.Null(TouchPanelStore.GetAssetPath("..\\panels.json"));
        // Ports are taken when NewPanel runs: Overhead got 19860, Pedestal was built after
        // Overhead was saved and got 19861, and the next free port is then 19862.
        Assert.Equal(19860, first.Port);
        Assert.Equal(19861, second.Port);
        Assert.Equal(19862, TouchPanelStore.GetNextPort());
    }

    [Fact]
    public void AProfileServesItsEnabledPanelsDirectAndThroughGroups()
    {
        CoreHome.Create();
        var direct = NewPanel("Direct");
        TouchPanelStore.SaveGlobal(direct);
        var grouped = NewPanel("Grouped");
        TouchPanelStore.SaveGlobal(grouped);
        var off = NewPanel("Off", enabled: false);
        TouchPanelStore.SaveGlobal(off);
        var group = new TouchPanelGroup { Name = "Cockpit", PanelIds = { grouped.Id, off.Id } };
        TouchPanelStore.SaveAllGroups(new[] { group });
        var profile = Guid.NewGuid();

        TouchPanelStore.AttachToProfile(profile, direct.Id);
        TouchPanelStore.AttachGroupToProfile(profile, group.Id);

        // Only enabled panels are served: Direct through its own reference and Grouped through
        // Cockpit, while Off is left out even though it is in the group.
        Assert.Equal(new[] { "Direct", "Grouped" }, TouchPanelStore.LoadPanelsForProfile(profile).Select(p => p.Name));
        // The count of three includes the disabled Off panel.
        Assert.Equal(3, TouchPanelStore.LoadAllPanelsForProfile(profile).Count);
        // A profile with no references gets an empty list, not an error.
        Assert.Empty(TouchPanelStore.LoadPanelsForProfile(Guid.NewGuid()));

        TouchPanelStore.DetachGroupFromProfile(profile, group.Id);
        // Detaching the group leaves the direct reference in place.
        Assert.Equal(new[] { direct.Id }, TouchPanelStore.LoadProfileRefs(profile));
        Assert.Empty(TouchPanelStore.LoadProfileGroupRefs(profile));
    }

    [Fact]
    public void AnUnreadablePanelFileIsNeverSavedOverAndStaleReferencesGo()
    {
        CoreHome.Create();
        var kept = NewPanel("Kept");
        TouchPanelStore.SaveGlobal(kept);
        var profile = Guid.NewGuid();
        // The second id names no saved panel, so MigrateIfNeeded drops it and keeps only Kept.
        TouchPanelStore.SaveProfileRefs(profile, new[] { kept.Id, Guid.NewGuid() });
        TouchPanelStore.MigrateIfNeeded(profile);
        Assert.Equal(new[] { kept.Id }, TouchPanelStore.LoadProfileRefs(profile));

        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "touchpanels", "panels.json");
        File.WriteAllText(file, "{ not json");
        Assert.Empty(TouchPanelStore.LoadAllGlobal());
        // A panels file that cannot be parsed loads as an empty list and sets GlobalLoadPoisoned.
        Assert.True(TouchPanelStore.GlobalLoadPoisoned);
        // While the load is poisoned, saving must not replace the broken file and migrating must
        // not drop Kept's reference, even though the load found no panels.
        TouchPanelStore.SaveAllGlobal(new[] { NewPanel("Blank") });
        TouchPanelStore.MigrateIfNeeded(profile);
        Assert.Equal("{ not json", File.ReadAllText(file));
        Assert.Equal(new[] { kept.Id }, TouchPanelStore.LoadProfileRefs(profile));
    }
}
