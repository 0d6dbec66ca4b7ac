using HangarControl.Services;
using HangarControl.Services.Updates;
using HangarControl.Services.XPlane;
using Suite.Tests.HangarControl.Core;
using Xunit;
using Sim = HangarControl.Services.BridgeInstaller.SimVersion;

namespace Suite.Tests.HangarControl.Sims;

/// <summary>
/// The installs the Settings page runs, from the packages the build places beside the program
/// (Assets\hc-bridge, Assets\hangarcontrol-2024, Assets\HangarControl Xplane), into temp simulator folders.
/// </summary>
[Collection(CoreHome.Name)]
public class SimInstallTests
{
    [Fact]
    public void MsfsBridgeIsInstalledUpdatedAndRemoved()
    {
        var home = CoreHome.Create();
        var community = Directory.CreateDirectory(Path.Combine(home, "MSFS", "Community")).FullName;
        var twin = Directory.CreateDirectory(Path.Combine(home, "MSFS", "Community2024")).FullName;
        var bridge = Path.Combine(community, "hc-bridge");

        BridgeInstaller.InstallOrUpdate(community, Sim.MSFS2020);
        Assert.True(BridgeInstaller.IsInstalled(community, Sim.MSFS2020));
        Assert.False(BridgeInstaller.IsMissingPackageFiles(community, Sim.MSFS2020));
        Assert.Equal(UpdateService.GetCurrentVersion(), File.ReadAllText(Path.Combine(bridge, ".hcver")));
        Assert.Empty(BridgeInstaller.ForeignPackageEntries(community, Sim.MSFS2020));

        // A package that lost its layout asks for a refresh, and the update puts it back.
        File.Delete(Path.Combine(bridge, "layout.json"));
        Assert.True(BridgeInstaller.NeedsRefresh(community, Sim.MSFS2020));
        BridgeInstaller.InstallOrUpdate(community, Sim.MSFS2020);
        Assert.Contains("modules/hc-bridge.wasm", File.ReadAllText(Path.Combine(bridge, "layout.json")));
        Assert.False(BridgeInstaller.NeedsRefresh(community, Sim.MSFS2020));

        // The 2024 bridge installed into this folder takes the place of the older hc-bridge there and of
        // the copy in the twin Community2024 folder.
        BridgeInstaller.InstallOrUpdate(twin, Sim.MSFS2024);
        Assert.True(BridgeInstaller.IsInstalled(twin, Sim.MSFS2024));
        BridgeInstaller.InstallOrUpdate(community, Sim.MSFS2024);
        Assert.True(File.Exists(Path.Combine(community, "hangarcontrol-2024", "modules", "HangarControlWasm2024.wasm")));
        Assert.False(Directory.Exists(bridge));
        Assert.False(Directory.Exists(Path.Combine(twin, "hangarcontrol-2024")));
    }

    [Fact]
    public void XPlanePluginIsInstalledAndUpdated()
    {
        var xplane = Path.Combine(CoreHome.Create(), "X-Plane 12");
        Directory.CreateDirectory(xplane);
        // A folder without Resources\plugins is not an X-Plane root: nothing is written there.
        Assert.Throws<DirectoryNotFoundException>(() => XPlanePluginInstaller.InstallOrUpdate(xplane));
        Assert.Empty(Directory.EnumerateFileSystemEntries(xplane));

        Directory.CreateDirectory(Path.Combine(xplane, "Resources", "plugins"));
        XPlanePluginInstaller.InstallOrUpdate(xplane);
        var xpl = Path.Combine(xplane, "Resources", "plugins", "HangarControl Xplane", "win_x64", "HangarControl.xpl");
        var shipped = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "HangarControl Xplane", "win_x64", "HangarControl.xpl"));
        Assert.Equal(shipped, File.ReadAllBytes(xpl));

        File.WriteAllText(xpl, "an older build");
        XPlanePluginInstaller.InstallOrUpdate(xplane);
        Assert.Equal(shipped, File.ReadAllBytes(xpl));
    }
}
