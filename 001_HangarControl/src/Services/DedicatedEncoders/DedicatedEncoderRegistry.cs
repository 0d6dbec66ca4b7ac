/*
 * Holds a fixed table of known encoder panels keyed by vendor and product ID, each with
 * per-encoder labels and button-index layouts, and looks entries up by that ID pair. The device
 * reader uses a definition's name to pick its decoding branch, its label count to bound the
 * encoders it scans, and its layout to size and index button state.
 */
namespace HangarControl.Services.DedicatedEncoders;

/// <summary>
/// Known RoteAir dedicated encoder panel VID/PIDs and their button layouts.
/// 
/// Type-1: 4 encoders (NAV/COM, HDG, CRS, ADF)
/// Type-2: 4 encoders (FMS, RANGE, BARO, ALT)
///   PIDs: 4751, 4752 (Type-1)
///          5091, 5092, 5093 (Type-2)
/// </summary>
public static class DedicatedEncoderRegistry
{
    /// <summary>
    /// Immutable description of one panel model; EncoderCount comes from the label array's length,
    /// so labels and layout rows are expected to line up one to one.
    /// </summary>
    public sealed class EncoderDefinition
    {
        public int VendorId { get; }
        public int ProductId { get; }
        public string Name { get; }
        public int EncoderCount { get; }
        public string[] EncoderLabels { get; }
        /// <summary>
        /// One tuple per encoder, each value a button index; the reader treats a negative inner or
        /// push index as absent.
        /// </summary>
        public (int cwOuter, int ccwOuter, int cwInner, int ccwInner, int pushInner)[] ButtonLayout { get; }

        public EncoderDefinition(
            int vid,
            int pid,
            string name,
            string[] labels,
            (int cwOuter, int ccwOuter, int cwInner, int ccwInner, int pushInner)[] buttonLayout)
        {
            VendorId = vid;
            ProductId = pid;
            Name = name;
            EncoderLabels = labels;
            EncoderCount = labels.Length;
            ButtonLayout = buttonLayout;
        }
    }

    /// <summary>
    /// Every layout gives encoder n the five consecutive indices 5n to 5n+4, so the largest index
    /// is 19. Vendor IDs are written in hex and product IDs in decimal.
    /// </summary>
    public static readonly EncoderDefinition[] Devices = new[]
    {
        // Type-1 (4 encoders)
        new EncoderDefinition(0x16D0, 4751,
            "RoteAir Type-1 GC",
            new[] { "NAV/COM", "HDG", "CRS", "ADF" },
            new[]
            {
                (0, 1, 2, 3, 4),      // NAV/COM
                (5, 6, 7, 8, 9),      // HDG
                (10, 11, 12, 13, 14), // CRS
                (15, 16, 17, 18, 19), // ADF
            }),
        new EncoderDefinition(0x16D0, 4752,
            "RoteAir Type-1 ANA",
            new[] { "NAV/COM", "HDG", "CRS", "ADF" },
            new[]
            {
                (0, 1, 2, 3, 4),
                (5, 6, 7, 8, 9),
                (10, 11, 12, 13, 14),
                (15, 16, 17, 18, 19),
            }),

        // Type-2 (4 encoders)
        new EncoderDefinition(0x16D0, 5091,
            "RoteAir Type-2 GC",
            new[] { "FMS", "RANGE", "BARO", "ALT" },
            new[]
            {
                (0, 1, 2, 3, 4),      // FMS
                (5, 6, 7, 8, 9),      // RANGE
                (10, 11, 12, 13, 14), // BARO
                (15, 16, 17, 18, 19), // ALT
            }),
        new EncoderDefinition(0x16D0, 5092,
            "RoteAir Type-2 ANA",
            new[] { "FMS", "RANGE", "BARO", "ALT" },
            new[]
            {
                (0, 1, 2, 3, 4),
                (5, 6, 7, 8, 9),
                (10, 11, 12, 13, 14),
                (15, 16, 17, 18, 19),
            }),
        new EncoderDefinition(0x16D0, 5093,
            "RoteAir Type-2 GC",
            new[] { "FMS", "RANGE", "BARO", "ALT" },
            new[]
            {
                (0, 1, 2, 3, 4),
                (5, 6, 7, 8, 9),
                (10, 11, 12, 13, 14),
                (15, 16, 17, 18, 19),
            }),
    };

    /// <summary>
    /// Linear scan on both IDs, giving the same answer as GetDefinition(vid, pid) != null.
    /// </summary>
    public static bool IsDedicatedEncoder(int vid, int pid)
    {
        foreach (var dev in Devices)
            if (dev.VendorId == vid && dev.ProductId == pid)
                return true;
        return false;
    }

    /// <summary>
    /// Returns the first entry in table order whose vendor and product IDs both match, or null when
    /// none does.
    /// </summary>
    public static EncoderDefinition? GetDefinition(int vid, int pid)
    {
        foreach (var dev in Devices)
            if (dev.VendorId == vid && dev.ProductId == pid)
                return dev;
        return null;
    }
}
