using System.IO;
using System.Text.Json;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.LogitechFip;

/// <summary>
/// Persists the desktop's FIPs — which are switched on, and what is
/// on each of them. Nothing in here touches the device itself.
/// </summary>
public sealed class LogitechFipStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static string ProfilePath(Guid profileId) =>
        Path.Combine(StoragePaths.GetProfileFolder(profileId), "logitech_fip.json");

    private static string PanelsPath()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
        // Created on every call, so a write never fails on a missing folder.
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "logitech-fip-panels.json");
    }

    public State Load(Guid profileId) => Load(profileId, out _);

    private State Load(Guid profileId, out bool failed)
    {
        failed = false;
        try
        {
            string file = ProfilePath(profileId);
            if (File.Exists(file))
            {
                // A file holding only JSON null gives a fresh State. Any read or parse failure
                // below is logged and also ends in a fresh State.
                State state = JsonSerializer.Deserialize<State>(ReadWithRetry(file), Json) ?? new State();

                // A page's soft button is now whatever it is set to,
                // so a store that predates it is read onto the buttons
                // once, in page order.
                foreach (FipSetup setup in state.Panels.Values)
                {
                    // This layout happens in memory only and is not saved here, so it repeats on
                    // each Load until the state is saved.
                    if (!setup.ButtonsAssigned && setup.Pages.Count > 0)
                    {
                        setup.ButtonsInPageOrder();
                    }
                }

                return state;
            }
        }
        catch (Exception ex)
        {
            failed = true;
            App.Logger?.LogWarning(nameof(LogitechFipStore), "FIPS-W001", $"FIP settings could not be read: {ex.Message}");
        }

        return new State();
    }

    public void Save(Guid profileId, State state)
    {
        string file = ProfilePath(profileId);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        WriteAtomic(file, JsonSerializer.SerializeToUtf8Bytes(state, Json));
    }

    public void SetEnabled(Guid profileId, string deviceId, bool enabled)
    {
        State state = Load(profileId, out bool failed);
        // Nothing is written when the settings could not be read, or when the device is already
        // in the wanted state, compared ignoring case.
        if (failed || state.EnabledDevices.Any(d => string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase)) == enabled)
        {
            return;
        }

        if (enabled)
        {
            state.EnabledDevices.Add(deviceId);
        }
        else
        {
            // Removes every case variant of the id, not just the first.
            state.EnabledDevices.RemoveAll(d => string.Equals(d, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        Save(profileId, state);
    }

    // ---- panel numbers - machine-wide, shown in the desktop and on the panel ----

    private static readonly object PanelsGate = new();

    public static Dictionary<string, FipPanelInfo> LoadPanels()
    {
        lock (PanelsGate)
        {
            return ReadPanels();
        }
    }

    /// <summary>
    /// Gives any panel not yet numbered the first free number, and
    /// writes the list back when it found one to give and the list could be read.
    /// </summary>
    public static Dictionary<string, FipPanelInfo> PanelsFor(IEnumerable<string> serials)
    {
        // The lock keeps the read, the numbering and the write in one step, but only between
        // threads of this process.
        lock (PanelsGate)
        {
            var panels = ReadPanels(out bool readFailed);
            bool changed = false;
            foreach (string serial in serials)
            {
                if (!panels.ContainsKey(serial))
                {
                    // Picks the lowest positive number not in use. With 1, 2 and 4 taken, the next
                    // panel gets 3 and the one after gets 5.
                    int number = 1;
                    while (panels.Values.Any(p => p.Number == number))
                    {
                        number++;
                    }

                    panels[serial] = new FipPanelInfo { Number = number };
                    changed = true;
                }
            }

            if (changed && !readFailed)
            {
                WritePanels(panels);
            }

            return panels;
        }
    }

    public static void SavePanels(Dictionary<string, FipPanelInfo> panels)
    {
        lock (PanelsGate)
        {
            WritePanels(panels);
        }
    }

    private static Dictionary<string, FipPanelInfo> ReadPanels() => ReadPanels(out _);

    private static Dictionary<string, FipPanelInfo> ReadPanels(out bool failed)
    {
        failed = false;
        try
        {
            string file = PanelsPath();
            if (File.Exists(file))
            {
                // The deserialized dictionary compares keys case-sensitively. Copying it gives the
                // ignore-case lookup by serial.
                return JsonSerializer.Deserialize<Dictionary<string, FipPanelInfo>>(ReadWithRetry(file), Json)
                    is { } panels
                        ? new Dictionary<string, FipPanelInfo>(panels, StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, FipPanelInfo>(StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex)
        {
            failed = true;
            App.Logger?.LogWarning(nameof(LogitechFipStore), "FIPS-W002", $"FIP list could not be read: {ex.Message}");
        }

        return new Dictionary<string, FipPanelInfo>(StringComparer.OrdinalIgnoreCase);
    }

    private static void WritePanels(Dictionary<string, FipPanelInfo> panels) =>
        WriteAtomic(PanelsPath(), JsonSerializer.SerializeToUtf8Bytes(panels, Json));

    /// <summary>
    /// These files may be written while they are being read — a read
    /// that lands mid-write is retried, not treated as nothing to do.
    /// </summary>
    private static byte[] ReadWithRetry(string path)
    {
        // Five attempts in all, retried only on IOException, waiting 50, 100, 150 and 200 ms
        // between them. The fifth failure is thrown to the caller.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (IOException) when (attempt < 4)
            {
                Thread.Sleep(50 * (attempt + 1));
            }
        }
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        // Writing a side file and moving it over the target means a reader sees either the old
        // file or the new one, never part of a write.
        string temp = path + ".tmp";
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, path, overwrite: true);
                return;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < 4)
            {
                // Same five attempts and delays as reading. The last failure reaches the caller,
                // since Save and SavePanels do not catch it.
                Thread.Sleep(50 * (attempt + 1));
            }
        }
    }

    public sealed class State
    {
        public List<string> EnabledDevices { get; set; } = new();
        public Dictionary<string, FipSetup> Panels { get; set; } = new();
    }
}
