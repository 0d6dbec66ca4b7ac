using System.IO;
using HangarControl.Services.VR;

namespace HangarControl.Services;

/// <summary>
/// Uninstaller-only CLI:
/// <c>HangarControl.exe --uninstall-cleanup [root]</c>.
///
/// When a value follows the switch and is not another switch, it is used as
/// the root folder; otherwise the local application data folder is used.
/// Removes <c>HangarControl\VoiceModels</c> and <c>HangarControl\VR</c> under
/// that root and unregisters the VR layer. Errors are ignored so uninstall is
/// never blocked. Returns true when the switch was present.
/// </summary>
public static class UninstallCleanup
{
    public const string Switch = "--uninstall-cleanup";

    public static bool TryRun(string[] args)
    {
        // Null args count as empty, and the switch matches regardless of case.
        var idx = Array.FindIndex(args ?? Array.Empty<string>(),
            a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase));
        if (idx < 0)
            return false;

        try
        {
            var arg = idx + 1 < args!.Length ? args[idx + 1] : null;
            // A following value that starts with "--" is taken as another switch, not a root. A
            // relative root is resolved against the current directory.
            var localAppData = !string.IsNullOrWhiteSpace(arg)
                && !arg.StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(arg.Trim().Trim('"'))
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            var voiceModels = Path.Combine(localAppData, "HangarControl", "VoiceModels");
            // Kept separate so a failed delete here still lets the VR folder and layer be removed.
            try
            {
                if (Directory.Exists(voiceModels))
                    Directory.Delete(voiceModels, recursive: true);
            }
            catch { /* best-effort */ }

            // Kept separate so a failed VR folder delete still lets the layer be unregistered.
            try
            {
                var vrWorkDir = Path.Combine(localAppData, "HangarControl", "VR");
                if (Directory.Exists(vrWorkDir))
                    Directory.Delete(vrWorkDir, recursive: true);
            }
            catch { /* best-effort */ }

            try { VrLayerInstaller.SystemSetup(new[] { "--vr-system", "remove" }); }
            catch { /* best-effort */ }
        }
        catch { /* best-effort; never block uninstall */ }

        // True even when cleanup failed, because it reports only that the switch was present.
        return true;
    }
}
