/*
 * Picks an MCDU content provider for an aircraft by checking its title against each entry's
 * patterns as case-insensitive substrings, in list order. Match returns the first entry that fits
 * and logs a trace line. It returns null for a blank title or when nothing matches. Callers then
 * build the provider through the entry's Factory. An optional simulator type narrows the entries
 * both here and in GetEntries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Services.WinWing;

/// <summary>
/// Central registry of all available MCDU content providers.
/// Each provider binds an aircraft title pattern to a factory function.
/// </summary>
public static class McduProviderRegistry
{
    /// <summary>
    /// Order matters because Match stops at the first hit. A title "FlyByWire A330" reaches
    /// fbw_a32nx through "FlyByWire" before headwind_a330 is tried.
    /// </summary>
    private static readonly List<Entry> _entries = new()
    {
        new("fenix_a32x",        "Fenix A320 Family",    "msfs",
            new[] { "Fenix" },
            () => new Providers.FenixMcduProvider()),
        new("fbw_a32nx",         "FlyByWire A32NX",      "msfs",
            new[] { "FlyByWire", "A32NX" },
            () => new Providers.FbwMcduProvider("fbw_a32nx", "FlyByWire A32NX")),
        new("headwind_a330",     "Headwind A330",         "msfs",
            new[] { "Headwind", "A330" },
            () => new Providers.FbwMcduProvider("headwind_a330", "Headwind A330")),
    };

    /// <summary>
    /// Returns the first registry entry whose patterns match <paramref name="aircraftTitle"/>.
    /// </summary>
    public static Entry? Match(string? aircraftTitle, string? simType = null)
    {
        if (string.IsNullOrWhiteSpace(aircraftTitle)) return null;
        foreach (var e in _entries)
        {
            // The filter applies only when both the argument and the entry's SimType are non-null.
            // Otherwise the entry is checked against the title for any simulator.
            if (simType != null && e.SimType != null &&
                !string.Equals(e.SimType, simType, StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var pattern in e.Patterns)
            {
                // The match is a case-insensitive substring test, so the title "FENIX A321 CFM"
                // matches the pattern "Fenix".
                if (aircraftTitle.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    HangarControl.Diagnostics.Services.HcLog.Trace("Mcduproviderregistry",
                        $"[McduRegistry] Matched '{aircraftTitle}' -> {e.DisplayName}");
                    return e;
                }
            }
        }
        HangarControl.Diagnostics.Services.HcLog.Trace("Mcduproviderregistry",
            $"[McduRegistry] No match for '{aircraftTitle}'");
        return null;
    }

    /// <summary>Returns all registered entries.</summary>
    public static IReadOnlyList<Entry> GetAllEntries() => _entries.AsReadOnly();

    /// <summary>Returns entries applicable to the given simulator type.</summary>
    public static IReadOnlyList<Entry> GetEntries(string? simType) =>
        _entries.Where(e => e.SimType == null || string.Equals(e.SimType, simType, StringComparison.OrdinalIgnoreCase)).ToList().AsReadOnly();

    /// <summary>Binds an aircraft title pattern to a provider factory.</summary>
    public sealed class Entry
    {
        public string Id { get; }
        public string DisplayName { get; }
        public string? SimType { get; }
        public string[] Patterns { get; }
        /// <summary>
        /// Each factory shown here constructs a new provider on every call, so repeated calls do
        /// not share an instance.
        /// </summary>
        public Func<IMcduContentProvider> Factory { get; }

        public Entry(string id, string displayName, string? simType, string[] patterns, Func<IMcduContentProvider> factory)
        { Id = id; DisplayName = displayName; SimType = simType; Patterns = patterns; Factory = factory; }
    }
}
