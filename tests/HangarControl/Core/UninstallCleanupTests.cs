/*
 * Tests UninstallCleanup.TryRun. For an unknown switch it returns false and removes nothing. It
 * matches its own switch regardless of case, then deletes the VoiceModels and VR folders under the
 * given root's HangarControl folder and leaves Logs. It works on a temp root passed in its
 * arguments, so it needs no CoreHome setup.
 */
using HangarControl.Services;
using Xunit;

namespace Suite.Tests.HangarControl.Core;

public class UninstallCleanupTests
{
    [Fact]
    public void TheSwitchRemovesVoiceModelsAndVrWorkFoldersUnderTheGivenRoot()
    {
        var root = Directory.CreateTempSubdirectory("hc-uninstall").FullName;
        var voice = Directory.CreateDirectory(Path.Combine(root, "HangarControl", "VoiceModels", "en")).FullName;
        File.WriteAllText(Path.Combine(voice, "model.bin"), "x");
        Directory.CreateDirectory(Path.Combine(root, "HangarControl", "VR"));
        var kept = Directory.CreateDirectory(Path.Combine(root, "HangarControl", "Logs")).FullName;

        Assert.False(UninstallCleanup.TryRun(new[] { "--profile", root }));
        Assert.True(Directory.Exists(voice));

        Assert.True(UninstallCleanup.TryRun(new[] { "--UNINSTALL-CLEANUP", root }));
        Assert.False(Directory.Exists(Path.Combine(root, "HangarControl", "VoiceModels")));
        Assert.False(Directory.Exists(Path.Combine(root, "HangarControl", "VR")));
        Assert.True(Directory.Exists(kept));
    }
}
