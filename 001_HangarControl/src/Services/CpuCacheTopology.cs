using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services;

/// <summary>Detects which cores share the large last-level cache, so the sim can be
/// pinned to the cores with the bigger cache.</summary>
/// <remarks>
/// On an ordinary CPU this reads the one L3 and finds it shared by every core, so it
/// reports "not applicable". On parts where only some cores carry a larger L3, it
/// reports those cores.
///
/// Read-only by design: if no cache asymmetry is found nothing is offered at all, so
/// nothing can be pinned to the wrong cores.
/// </remarks>
public static class CpuCacheTopology
{
    private const int RelationCache = 2;
    /// <summary>
    /// The sizing call passes a null buffer. It is expected to fail with this code and report the
    /// required length.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(
        int relationshipType, IntPtr buffer, ref uint returnedLength);

    /// <summary>Detect once and keep the answer: the topology can't change at runtime.</summary>
    private static readonly Lazy<Result> s_result = new(Detect);

    /// <summary>
    /// Lazy's default mode runs Detect once even if several threads read this first. Detect catches
    /// its own exceptions, so no exception is ever cached.
    /// </summary>
    public static Result Current => s_result.Value;

    private static Result Detect()
    {
        try
        {
            // Only processor group 0 is considered, so every mask is a 64-bit affinity for that
            // group.
            var l3 = ReadL3Caches().Where(c => c.Group == 0 && c.Mask != 0).ToList();
            var sizes = l3.Select(c => c.Size).Distinct().ToList();

            // One L3 spanning every core, or every L3 the same size: nothing to pin.
            if (l3.Count < 2 || sizes.Count < 2)
                return NotApplicable(l3.Count < 2
                    ? "This CPU has one cache for all its cores, so there's nothing to pin."
                    : "All of this CPU's cores have the same cache, so there's nothing to pin.");

            long big = sizes.Max();
            long small = sizes.Min();
            // This is the union of every L3 of the largest size. For example, 96 MB on 0x00FF and
            // 32 MB on 0xFF00 gives 0x00FF.
            long cacheCores = l3.Where(c => c.Size == big).Aggregate(0L, (m, c) => m | c.Mask);

            // Everything cached equally, or nothing the big cache reaches: not an asymmetry.
            if (cacheCores == 0 || cacheCores == l3.Aggregate(0L, (m, c) => m | c.Mask))
                return NotApplicable("All of this CPU's cores have the same cache, so there's nothing to pin.");

            int bits = CountBits(cacheCores);
            string where = FormatRanges(cacheCores);
            // Integer division truncates to whole MB, so 100663296 bytes shows as 96.
            string desc = $"CPUs {where} have the {big / (1024 * 1024)} MB cache " +
                          $"(the rest have {small / (1024 * 1024)} MB).";

            HcLog.Trace("CpuCacheTopology", $"[CpuCacheTopology] {desc} mask=0x{cacheCores:X}");

            return new Result
            {
                Applies = true,
                CacheCoreMask = cacheCores,
                BigCacheBytes = big,
                SmallCacheBytes = small,
                CacheCoreCount = bits,
                Description = desc
            };
        }
        catch (Exception ex)
        {
            // Never fatal.
            HcLog.Trace("CpuCacheTopology", $"[CpuCacheTopology] Detection failed: {ex.Message}");
            return NotApplicable("HangarControl couldn't read this CPU's cache layout.");
        }
    }

    /// <summary>
    /// Not-applicable results leave the mask, sizes and count at zero.
    /// </summary>
    private static Result NotApplicable(string why) => new() { Applies = false, Description = why };

    /// <summary>Every L3 cache record the OS reports, with its affinity mask.</summary>
    private static List<L3> ReadL3Caches()
    {
        var result = new List<L3>();

        uint needed = 0;
        GetLogicalProcessorInformationEx(RelationCache, IntPtr.Zero, ref needed);
        if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer || needed == 0)
            return result;

        IntPtr buf = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationCache, buf, ref needed))
                return result;

            int offset = 0;
            while (offset < needed)
            {
                // RelationshipType @0, Size @4, then CACHE_RELATIONSHIP at @8:
                // Level@8 Associativity@9 LineSize@10(u16) CacheSize@12(u32) Type@16 GroupCount@38.
                var rel = IntPtr.Add(buf, offset);
                int type = Marshal.ReadInt32(rel, 0);
                int structSize = Marshal.ReadInt32(rel, 4);
                // The loop advances by this field, so a zero or negative size would never end it.
                if (structSize <= 0) break;

                if (type == RelationCache)
                {
                    byte level = Marshal.ReadByte(rel, 8);
                    // Going through uint keeps a 32-bit size of 2 GB or more from turning negative
                    // when widened to long.
                    long cacheSize = (uint)Marshal.ReadInt32(rel, 12);
                    int cacheType = Marshal.ReadInt32(rel, 16);
                    ushort groupCount = (ushort)Marshal.ReadInt16(rel, 38);
                    // A GroupCount of zero is treated as one, so the single mask at offset 40 is
                    // still read.
                    if (groupCount == 0) groupCount = 1;

                    // L3 (3) unified or data caches only; the GroupMasks array starts at 40.
                    if (level == 3 && (cacheType == 0 || cacheType == 2))
                    {
                        for (int g = 0; g < groupCount; g++)
                        {
                            // Each GROUP_AFFINITY is 16 bytes: an 8-byte mask, then a 2-byte
                            // group. The bound check stops reading past this record.
                            int m = 40 + g * 16;
                            if (m + 10 > structSize) break;
                            long mask = Marshal.ReadInt64(rel, m);
                            ushort groupId = (ushort)Marshal.ReadInt16(rel, m + 8);
                            result.Add(new L3(cacheSize, groupId, mask));
                        }
                    }
                }
                // Records vary in length, so each record's own Size sets where the next one
                // starts.
                offset += structSize;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }

        return result;
    }

    private static int CountBits(long mask)
    {
        int n = 0;
        ulong v = (ulong)mask;
        // Each pass clears the lowest set bit, so 0b1011 takes three passes.
        while (v != 0) { n++; v &= v - 1; }
        return n;
    }

    /// <summary>Renders a mask as ranges: "0-5, 16-21".</summary>
    public static string FormatRanges(long mask)
    {
        var parts = new List<string>();
        int i = 0;
        while (i < 64)
        {
            // 1L << 63 is the sign bit. The test only compares with zero, so bit 63 is still
            // handled.
            if ((mask & (1L << i)) == 0) { i++; continue; }
            int start = i;
            while (i < 64 && (mask & (1L << i)) != 0) i++;
            // A single core prints alone. For example, 0x3F003F gives "0-5, 16-21".
            parts.Add(i - 1 == start ? $"{start}" : $"{start}-{i - 1}");
        }
        return string.Join(", ", parts);
    }

    private sealed record L3(long Size, ushort Group, long Mask);

    public sealed class Result
    {
        /// <summary>True when some cores have a bigger L3 than the rest.</summary>
        public bool Applies { get; init; }
        /// <summary>Affinity bits of the cores that share the big cache.</summary>
        public long CacheCoreMask { get; init; }
        public long BigCacheBytes { get; init; }
        public long SmallCacheBytes { get; init; }
        public int CacheCoreCount { get; init; }
        public string Description { get; init; } = "";
    }
}
