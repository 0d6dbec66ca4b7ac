/*
 * Runs DcsPluginDeploymentService against throwaway Saved Games folders. Deploy writes the plugin
 * scripts under Scripts\HangarControl and adds one hook line to Export.lua. Undeploy removes that
 * line, and the version and state queries read back what Deploy left.
 */
using HangarControl.Services.DCS;
using Xunit;

namespace Suite.Tests.HangarControl.Sims;

public class DcsPluginDeploymentTests
{
    [Fact]
    public void DeployWritesThePluginAndHooksExportLuaOnce()
    {
        var savedGames = Directory.CreateTempSubdirectory("dcs-saved-games").FullName;
        var scripts = Path.Combine(savedGames, "Scripts");
        Directory.CreateDirectory(scripts);
        // A hook for another export script is present beforehand and must survive both deploy and
        // undeploy.
        File.WriteAllText(Path.Combine(scripts, "Export.lua"), "dofile(lfs.writedir()..[[Scripts\\Other\\Other.lua]])\n");

        Assert.True(DcsPluginDeploymentService.Deploy(savedGames).Success);
        // A second deploy moves the hook, it never adds another one.
        Assert.True(DcsPluginDeploymentService.Deploy(savedGames).Success);

        // The second argument names the missing file when the assertion fails.
        foreach (var f in new[] { "HangarControlExport.lua", "JSON.lua", "Connection.lua", "StateExport.lua", "CommandHandler.lua" })
            Assert.True(File.Exists(Path.Combine(scripts, "HangarControl", f)), f);
        var export = File.ReadAllLines(Path.Combine(scripts, "Export.lua"));
        Assert.Single(export, l => l.Contains("HangarControlExport.lua"));
        Assert.Contains(export, l => l.Contains("Other.lua"));
        // The deployed version read back must equal the constant, so the plugin is not reported as
        // outdated.
        Assert.Equal(DcsPluginDeploymentService.PLUGIN_VERSION, DcsPluginDeploymentService.GetDeployedVersion(savedGames));
        Assert.False(DcsPluginDeploymentService.IsOutdated(savedGames));

        Assert.True(DcsPluginDeploymentService.Undeploy(savedGames).Success);
        Assert.False(DcsPluginDeploymentService.IsDeployed(savedGames));
        Assert.DoesNotContain(File.ReadAllLines(Path.Combine(scripts, "Export.lua")), l => l.Contains("HangarControl"));
    }

    [Fact]
    public void AnExportLuaThatCannotBeRewrittenKeepsThePluginItLoads()
    {
        var savedGames = Directory.CreateTempSubdirectory("dcs-saved-games").FullName;
        Directory.CreateDirectory(Path.Combine(savedGames, "Scripts"));
        // No Export.lua exists here; the FileMode.Open below relies on Deploy having created it.
        Assert.True(DcsPluginDeploymentService.Deploy(savedGames).Success);

        // Another program holds Export.lua, so the hook line cannot be taken out.
        using (new FileStream(Path.Combine(savedGames, "Scripts", "Export.lua"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.False(DcsPluginDeploymentService.Undeploy(savedGames).Success);
        // Undeploy failed, so the plugin is still reported as deployed.
        Assert.True(DcsPluginDeploymentService.IsDeployed(savedGames));
    }

    [Fact]
    public void AFolderThatIsNotThereIsRefused()
    {
        // A fresh random name under the temp folder, which does not exist.
        var missing = Path.Combine(Path.GetTempPath(), "dcs-" + Guid.NewGuid().ToString("N"));
        Assert.False(DcsPluginDeploymentService.Deploy(missing).Success);
        // Deploy refuses the folder without creating it.
        Assert.False(Directory.Exists(missing));
    }
}
