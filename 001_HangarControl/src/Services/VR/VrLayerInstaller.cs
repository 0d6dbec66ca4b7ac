using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace HangarControl.Services.VR;

// Installs the OpenXR layer that draws the panels in the headset. Its files ship in the VR
// folder next to HangarControl.exe and are copied to %LOCALAPPDATA%\HangarControl\VR, where the
// sim loads them from; the layer is then listed among the machine's implicit OpenXR API layers.
// That list is under HKLM, so the listing runs as "HangarControl.exe --vr-system install|remove"
// with administrator rights, and finishes once the user approves it.
public static class VrLayerInstaller
{
    public const string Switch = "--vr-system";
    private const string LayersKey = @"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit";
    private const string ManifestName = "HangarControlVR.json";

    private static string SourceDir => Path.Combine(AppContext.BaseDirectory, "VR");
    private static string WorkDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HangarControl", "VR");
    private static string Manifest => Path.Combine(WorkDir, ManifestName);

    // Null when the layer is installed or its listing is waiting for approval; otherwise why not.
    public static string? Install()
    {
        if (!File.Exists(Path.Combine(SourceDir, ManifestName)))
            return "The VR layer is not in the HangarControl folder (VR\\" + ManifestName + "), so the panels cannot be shown in the headset.";
        try
        {
            Directory.CreateDirectory(WorkDir);
            foreach (var file in Directory.GetFiles(SourceDir))
            {
                var to = Path.Combine(WorkDir, Path.GetFileName(file));
                // A running sim holds the layer open; the copy already there is the same build.
                try { File.Copy(file, to, true); }
                catch (IOException) when (File.Exists(to)) { }
            }
        }
        catch (Exception ex)
        {
            return "The VR layer could not be copied: " + ex.Message;
        }
        if (!IsListed()) RunElevated("install");
        return null;
    }

    public static void Remove()
    {
        if (IsListed()) RunElevated("remove");
    }

    // The notice while the layer is not listed yet; empty once it is (or when there is no layer).
    public static string AdminProblem()
    {
        if (!File.Exists(Path.Combine(SourceDir, ManifestName)) || IsListed()) return "";
        return "The VR layer needs administrator approval to install. Accept the Windows prompt, or turn VR off and on to be asked again.";
    }

    // The elevated half: "--vr-system install" lists the layer, "--vr-system remove" takes it
    // off. Returns true when the switch was present.
    public static bool SystemSetup(string[] args)
    {
        int idx = Array.FindIndex(args ?? Array.Empty<string>(), a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return false;
        string verb = idx + 1 < args!.Length ? args[idx + 1] : "";
        using var key = Registry.LocalMachine.CreateSubKey(LayersKey, true);
        if (verb.Equals("install", StringComparison.OrdinalIgnoreCase))
            key.SetValue(Manifest, 0, RegistryValueKind.DWord);
        else if (verb.Equals("remove", StringComparison.OrdinalIgnoreCase))
            key.DeleteValue(Manifest, false);
        return true;
    }

    private static bool IsListed()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(LayersKey);
            return key?.GetValue(Manifest) != null;
        }
        catch { return false; }
    }

    private static void RunElevated(string verb)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? "HangarControl.exe", $"{Switch} {verb}")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch (Win32Exception)
        {
            // The user said no to the prompt; AdminProblem keeps saying so.
        }
    }
}
