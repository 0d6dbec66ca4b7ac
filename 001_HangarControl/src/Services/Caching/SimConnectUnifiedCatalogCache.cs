using HangarControl.Services.SimConnect;

namespace HangarControl.Services.Caching
{
    /// <summary>
    /// The SimConnect pickers' one list of everything bindable: K: events, A: sim variables,
    /// L: variables, H: and custom events, B: events. Built once from the catalogs and kept until
    /// ForceReload.
    /// </summary>
    public sealed class SimConnectUnifiedCatalogCache
    {
        public static SimConnectUnifiedCatalogCache Instance { get; } = new();

        public sealed class UnifiedRow
        {
            /// <summary>Same order as the picker's own row kinds.</summary>
            public enum RowKind { K, A, L, H, B, INP, PMDG }

            public RowKind Kind { get; set; }
            public string Category { get; set; } = "";
            public string Title { get; set; } = "";
            public string Name { get; set; } = "";
            public string Notes { get; set; } = "";
            public string Vendor { get; set; } = "";
            public string Units { get; set; } = "";
            public object? Payload { get; set; }

            /// <summary>The row kind as the Stream Deck plugin's catalog shows it ("K:", "L:", "INP"…).</summary>
            public string TypeTag => Kind switch
            {
                RowKind.INP => "INP",
                RowKind.PMDG => "PMDG",
                _ => Kind + ":"
            };
        }

        private readonly object _gate = new();
        private List<UnifiedRow>? _rows;

        private SimConnectUnifiedCatalogCache() { }

        public IReadOnlyList<UnifiedRow> GetAllRows()
        {
            lock (_gate) return _rows ??= Build();
        }

        /// <summary>Reads the catalogs again and returns the new list.</summary>
        public IReadOnlyList<UnifiedRow> ForceReload()
        {
            CustomEventsCatalog.Reload();
            lock (_gate) return _rows = Build();
        }

        private static List<UnifiedRow> Build()
        {
            var rows = new List<UnifiedRow>();
            void Try(string what, Action add)
            {
                // One catalog that can't be read leaves the others in the list.
                try { add(); }
                catch (Exception ex) { HangarControl.Diagnostics.Services.HcLog.Trace(nameof(SimConnectUnifiedCatalogCache), $"[Catalog] {what} unavailable: {ex.Message}"); }
            }
            Try("events", () => rows.AddRange(SimEventCatalog.GetAll().Select(e => new UnifiedRow
                { Kind = UnifiedRow.RowKind.K, Category = e.Category ?? "SimConnect Events", Title = e.Name, Name = e.Name, Vendor = "MSFS" })));
            Try("sim variables", () => rows.AddRange(SimVarCatalog.GetAll().Select(v => new UnifiedRow
                { Kind = UnifiedRow.RowKind.A, Category = "Sim Variables", Title = v.Name, Name = "A:" + v.Name, Notes = v.Notes ?? "", Units = v.Units ?? "", Vendor = "MSFS", Payload = v })));
            Try("B:events", () => rows.AddRange(BEventCatalog.GetAll().Select(b => new UnifiedRow
                { Kind = UnifiedRow.RowKind.B, Category = "B:Events", Title = b.Name, Name = b.Name, Vendor = "MSFS" })));
            Try("L:vars", () => rows.AddRange(LVarCatalog.GetAllNames().Select(n =>
            {
                var bare = n.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? n[2..] : n;
                return new UnifiedRow { Kind = UnifiedRow.RowKind.L, Category = "L:Vars", Title = bare, Name = "L:" + bare, Vendor = LVarSourceResolver.Resolve(bare) };
            })));
            Try("custom events", () => rows.AddRange(CustomEventsCatalog.GetAll().Select(c => new UnifiedRow
            {
                Kind = c.Type switch { "L" => UnifiedRow.RowKind.L, "K" => UnifiedRow.RowKind.K, "B" => UnifiedRow.RowKind.B, _ => UnifiedRow.RowKind.H },
                Category = c.Category, Title = string.IsNullOrWhiteSpace(c.Title) ? c.Name : c.Title, Name = c.Name, Notes = c.Notes,
                Vendor = string.IsNullOrWhiteSpace(c.Source) ? "Custom" : c.Source, Payload = c
            })));
            return rows;
        }
    }

    /// <summary>Names the add-on an L:Var most likely comes from, by its name's prefix.</summary>
    public static class LVarSourceResolver
    {
        private static readonly (string prefix, string vendor)[] Prefixes =
        {
            ("A32NX_", "FlyByWire"), ("A380X_", "FlyByWire"), ("FBW_", "FlyByWire"), ("FNX", "Fenix"),
            ("INI_", "iniBuilds"), ("XMLVAR_", "Asobo"), ("ASOBO_", "Asobo"), ("AS1000_", "Asobo"),
            ("AS3000_", "Asobo"), ("WT_", "Working Title"), ("FSDT_", "FSDreamTeam"), ("B747_8_", "Asobo"),
        };

        /// <summary>The vendor for a name without its "L:" prefix, or "" when none is known.</summary>
        public static string Resolve(string lvarNameNoPrefix)
        {
            var name = (lvarNameNoPrefix ?? "").Trim();
            foreach (var (prefix, vendor) in Prefixes)
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return vendor;
            return "";
        }
    }
}
