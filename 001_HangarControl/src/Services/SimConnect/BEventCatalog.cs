using System;
using System.Collections.Generic;
using System.Linq;

namespace HangarControl.Services.SimConnect
{
    /// <summary>
    /// The B: events the pickers list: the "B" entries of the custom events catalog, named without
    /// their "B:" prefix.
    /// </summary>
    public static class BEventCatalog
    {
        public sealed class BEvent
        {
            public string Name { get; init; } = "";
            public string Title { get; init; } = "";
            public string Category { get; init; } = "";
        }

        public static IReadOnlyList<BEvent> GetAll() =>
            CustomEventsCatalog.GetAll()
                .Where(e => string.Equals(e.Type, "B", StringComparison.OrdinalIgnoreCase))
                .Select(e => new BEvent { Name = Bare(e.Name), Title = e.Title, Category = e.Category })
                .ToList();

        /// <summary>Matches ignoring case, with or without the "B:" prefix.</summary>
        public static BEvent? FindByName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var bare = Bare(name);
            return GetAll().FirstOrDefault(b => string.Equals(b.Name, bare, StringComparison.OrdinalIgnoreCase));
        }

        private static string Bare(string name)
        {
            var t = name.Trim();
            return t.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ? t.Substring(2) : t;
        }
    }
}
