/*
 * Collects L: variable names from each vendor pack whose aircraftMatch patterns fit the given
 * title and hands them to LVarCatalog.MergeAndSave in one batch. Packs are read one at a time,
 * each inside its own try, so a bad file is logged and the scan moves on; an outer try covers
 * directory creation and enumeration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using HangarControl.Diagnostics.Services;
using HangarControl.Services.SimConnect;

namespace HangarControl.Services.Vars;

/// <summary>
/// Merges well-known-variable packs from <c>%AppData%\HangarControl\catalog\vendors\*.json</c>
/// into <see cref="LVarCatalog"/>. Call after every aircraft change so the merge
/// happens before the catalog is queried; never throws — bad packs are logged and skipped.
/// </summary>
internal static class VendorPackLoader
{
    private static string PacksDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "HangarControl", "catalog", "vendors");

    /// <param name="aircraftTitle">The current aircraft's ATC title (case-insensitive
    /// substring match against <c>aircraftMatch</c> patterns).</param>
    public static void MergeIntoCurrentAircraft(string aircraftTitle)
    {
        try
        {
            // Creating the folder first lets a first run enumerate an empty directory instead of
            // failing.
            Directory.CreateDirectory(PacksDir);
            var vendorLvars = new List<string>();
            // Subfolders are searched too, so packs can sit in nested directories.
            foreach (var file in Directory.EnumerateFiles(PacksDir, "*.json", SearchOption.AllDirectories))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    var root = doc.RootElement;
                    // A pack with no aircraftMatch array applies to every aircraft; with one, at
                    // least one non-empty string pattern must occur in the title, ignoring case,
                    // e.g. pattern "172" matches title "Cessna 172 Skyhawk".
                    if (root.TryGetProperty("aircraftMatch", out var match)
                        && match.ValueKind == JsonValueKind.Array)
                    {
                        bool ok = false;
                        foreach (var pattern in match.EnumerateArray())
                        {
                            if (pattern.ValueKind != JsonValueKind.String) continue;
                            var p = pattern.GetString() ?? string.Empty;
                            // Empty patterns are skipped because Contains would match any title
                            // for them.
                            if (p.Length > 0 && aircraftTitle.Contains(p, StringComparison.OrdinalIgnoreCase))
                            {
                                ok = true;
                                break;
                            }
                        }
                        if (!ok) continue;
                    }

                    if (root.TryGetProperty("lvars", out var lvars)
                        && lvars.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var v in lvars.EnumerateArray())
                        {
                            if (v.ValueKind != JsonValueKind.String) continue;
                            var name = v.GetString();
                            // Only non-blank names beginning with "L:" in any case are kept, so
                            // "l:x" passes and "A:x" is dropped; duplicates are passed on as they
                            // are.
                            if (!string.IsNullOrWhiteSpace(name) && name!.StartsWith("L:", StringComparison.OrdinalIgnoreCase))
                                vendorLvars.Add(name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    HcLog.Trace("VendorPackLoader", $"[VendorPack] Malformed pack file {file}: {ex.Message}");
                }
            }

            // The catalog is merged and saved only when some pack contributed a name.
            if (vendorLvars.Count > 0)
            {
                LVarCatalog.MergeAndSave(vendorLvars);
            }
        }
        catch (Exception ex)
        {
            HcLog.Trace("VendorPackLoader", $"[VendorPack] Failed to merge vendor packs for {aircraftTitle}: {ex.Message}");
        }
    }
}
