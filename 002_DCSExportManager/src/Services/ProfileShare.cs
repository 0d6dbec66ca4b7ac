using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DCSExportManager.Models;

namespace DCSExportManager.Services;

/// <summary>What an import could not bring over, plus what it set up.</summary>
public class ImportResult
{
    public MasterExportProfile Profile { get; set; } = new();

    /// <summary>Saved viewports the sender had set up for this aircraft that you didn't.</summary>
    public List<CustomViewport> NewCustomViewports { get; set; } = new();

    /// <summary>Entries whose viewport name failed validation and were removed.</summary>
    public int ExportsDropped { get; set; }

    /// <summary>Entries whose monitor isn't connected here, so their monitor assignment was cleared.</summary>
    public int ExportsOnUnknownMonitors { get; set; }
}

/// <summary>
/// Moves a profile between people as one file.
///
/// Monitors are named by a hardware id, which only means something on the machine that recorded
/// it. On import, every hardware id that matches no connected monitor is cleared, so the entry
/// falls back to having no monitor assigned rather than pointing at one that isn't there.
///
/// The file also carries the custom viewports the profile's exports refer to, so the receiver
/// gets those as well.
/// </summary>
public static class ProfileShare
{
    public const string FormatTag = "DCSExportManager.Profile";
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public const string FileFilter =
        "DCS Export Manager profile (*.dcsem.json)|*.dcsem.json|JSON files (*.json)|*.json";

    public static void Export(MasterExportProfile profile, string path)
    {
        // Round-tripping through JSON gives a separate copy, so clearing IsActive below leaves the
        // caller's profile untouched.
        var clone = JsonSerializer.Deserialize<MasterExportProfile>(
            JsonSerializer.Serialize(profile))!;

        // "Active" is this machine's own state, not something to carry to another one.
        clone.IsActive = false;

        // Only the custom viewports an export actually points at ride along.
        var used = clone.AircraftConfigs
            .SelectMany(ac => ac.Exports.Select(ex => (ac.AircraftId, ex.DisplayId))).ToHashSet();
        // The match is on the (AircraftId, DisplayId) pair, so a custom viewport with the same
        // DisplayId under another aircraft stays behind.
        var customs = CustomViewportStore.LoadAll().Where(c => used.Contains((c.AircraftId, c.DisplayId)))
            .ToList();

        var file = new SharedProfileFile { Profile = clone, CustomViewports = customs };
        File.WriteAllText(path, JsonSerializer.Serialize(file, WriteOptions));
    }

    /// <summary>Reads a profile file. Returns what it set up and what it could not bring over,
    /// or throws InvalidDataException with a message fit to show the user.
    ///
    /// Custom viewports carried in the file that aren't saved here yet land in
    /// NewCustomViewports, and only reach disk when the caller commits them.</summary>
    public static ImportResult Read(string path, List<LiveMonitor> monitors)
    {
        SharedProfileFile? file;
        // Any read or parse failure, including a missing file, reaches the caller as
        // InvalidDataException with the underlying message appended.
        try { file = JsonSerializer.Deserialize<SharedProfileFile>(File.ReadAllText(path)); }
        catch (Exception ex)
        {
            throw new InvalidDataException("That file isn't readable JSON. " + ex.Message);
        }

        // Well-formed JSON that lacks this tag or a profile is turned away before any field is
        // touched.
        if (file == null || file.Format != FormatTag || file.Profile == null)
            throw new InvalidDataException("That file isn't a DCS Export Manager profile.");
        // Only versions up to 1 are read; anything higher is refused rather than half-understood.
        if (file.FormatVersion > 1)
            throw new InvalidDataException(
                "That profile was made by a newer version of DCS Export Manager. Update the app, " +
                "then import it again.");

        var result = new ImportResult { Profile = file.Profile };
        var p = result.Profile;

        // Arrives inactive whatever the file says; switching it on is left to the user.
        p.IsActive = false;
        p.ProfileName = CleanName(p.ProfileName);

        // A file that is valid JSON with its lists left out arrives with nulls here.
        p.AircraftConfigs ??= new List<AircraftExportConfig>();
        p.TripleLeft ??= new MainViewSide();
        p.TripleRight ??= new MainViewSide();
        // Any value other than "Triple", null included, becomes "Single"; UiViewport likewise
        // falls back to "Center".
        if (p.MainViewMode != "Triple") p.MainViewMode = "Single";
        if (p.UiViewport != "Left" && p.UiViewport != "Right") p.UiViewport = "Center";
        // For example, -5 becomes 0 and 5000 becomes 2000.
        p.BezelGap = Math.Clamp(p.BezelGap, 0, 2000);

        // The generated size and position describe the sender's last layout, not this one.
        p.GeneratedWidth = p.GeneratedHeight = p.GeneratedX = p.GeneratedY = 0;

        // A main view monitor that isn't connected here means nothing on this machine.
        if (string.IsNullOrEmpty(p.MainViewMonitorHardwareId) ||
            !monitors.Any(m => string.Equals(
                m.HardwareId, p.MainViewMonitorHardwareId, StringComparison.OrdinalIgnoreCase)))
        {
            // All three are cleared together so they never point at different monitors.
            p.MainViewMonitorHardwareId = "";
            p.MainViewMonitorDevice = "";
            p.MainViewMonitorIndex = -1;
        }
        // The triple sides follow the same case-insensitive match as the main view.
        foreach (var side in new[] { p.TripleLeft, p.TripleRight })
            if (string.IsNullOrEmpty(side.HardwareId) ||
                !monitors.Any(m => string.Equals(m.HardwareId, side.HardwareId, StringComparison.OrdinalIgnoreCase)))
            {
                side.HardwareId = "";
                side.DeviceName = "";
            }

        foreach (var ac in p.AircraftConfigs)
        {
            if (string.IsNullOrWhiteSpace(ac.AircraftId)) continue;
            ac.Exports ??= new List<ExportEntry>();

            // A viewport name that fails validation is no target at all and must not survive.
            result.ExportsDropped += ac.Exports.RemoveAll(ex => !LuaGenerator.IsValidViewportName(ex.ViewportName));

            foreach (var ex in ac.Exports)
            {
                // An entry that arrived with no monitor at all is cleared and counted here as
                // well.
                if (string.IsNullOrEmpty(ex.MonitorHardwareId) ||
                    !monitors.Any(m => string.Equals(m.HardwareId, ex.MonitorHardwareId, StringComparison.OrdinalIgnoreCase)))
                {
                    ex.MonitorHardwareId = "";
                    ex.MonitorDevice = "";
                    result.ExportsOnUnknownMonitors++;
                }
            }
        }

        // Blank aircraft ids are removed before merging, so their exports are not folded into
        // "OTHER" and are not counted in ExportsDropped.
        p.AircraftConfigs.RemoveAll(ac => string.IsNullOrWhiteSpace(ac.AircraftId));

        // An aircraft id that matches no catalogue aircraft is folded into "OTHER", and configs
        // that end up with the same id are gathered together.
        var knownIds = AircraftDatabase.GetAll().Select(a => a.Id).ToHashSet();
        // Custom viewports below go through the same mapping, so they land under the same id as
        // the exports that use them.
        string Place(string? id) => id is not null && knownIds.Contains(id) ? id : "OTHER";
        var merged = new List<AircraftExportConfig>();
        foreach (var ac in p.AircraftConfigs)
        {
            var target = Place(ac.AircraftId);
            // Two unknown ids "X" and "Y" end up as one "OTHER" config holding both export lists,
            // in file order.
            var into = merged.FirstOrDefault(m => m.AircraftId == target);
            if (into == null) { into = new AircraftExportConfig { AircraftId = target }; merged.Add(into); }
            into.Exports.AddRange(ac.Exports);
        }
        p.AircraftConfigs = merged;

        // Custom viewports the file carries that aren't saved here yet
        var saved = CustomViewportStore.LoadAll();
        foreach (var c in file.CustomViewports ?? new List<CustomViewport>())
        {
            // Null entries and invalid names are skipped without being counted anywhere.
            if (c is null || !LuaGenerator.IsValidViewportName(c.ViewportName)) continue;
            var id = Place(c.AircraftId);
            // Matching uses case-sensitive string equality on the mapped id and the viewport name.
            if (saved.Any(e => e.AircraftId == id && e.ViewportName == c.ViewportName)) continue;
            // A file that lists the same viewport twice only yields it once.
            if (result.NewCustomViewports.Any(e => e.AircraftId == id && e.ViewportName == c.ViewportName))
                continue;

            result.NewCustomViewports.Add(new CustomViewport
            {
                AircraftId = id,
                DisplayName = string.IsNullOrWhiteSpace(c.DisplayName) ? c.ViewportName : CleanName(c.DisplayName),
                ViewportName = c.ViewportName,
                DefaultWidth = Math.Clamp(c.DefaultWidth, 1, 16384),
                DefaultHeight = Math.Clamp(c.DefaultHeight, 1, 16384),
            });
        }

        return result;
    }

    /// <summary>Actually writes what Read handed back. Split out so that validating a file never
    /// has the side effect of adding to the receiver's saved viewports.</summary>
    public static void CommitCustomViewports(ImportResult result)
    {
        // With nothing new, the store is neither loaded nor rewritten.
        if (result.NewCustomViewports.Count == 0) return;
        var saved = CustomViewportStore.LoadAll();
        saved.AddRange(result.NewCustomViewports);
        CustomViewportStore.SaveAll(saved);
    }

    public static string CleanName(string? name)
    {
        // Control characters are removed before trimming, so "  My\tProfile " becomes "MyProfile".
        var clean = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        // This is trimmed again so that cutting at 80 cannot leave a trailing space.
        if (clean.Length > 80) clean = clean[..80].Trim();
        // Null, empty or all-control input falls back to a fixed name, so the result is never
        // empty.
        return clean.Length == 0 ? "Imported Profile" : clean;
    }
}
