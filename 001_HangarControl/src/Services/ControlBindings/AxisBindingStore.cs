/*
 * Keeps per-device axis bindings in a JSON file under the user's application data folder and
 * serves them from one cache in static fields, shared by every instance. Public methods take
 * _itemsLock, get the cached root from Read, edit its Items list in place and pass it to Write.
 * Read returns the cache while it is under two seconds old, returns a stale copy while one
 * background task checks the file stamp, and otherwise reads the disk. Write validates and writes
 * the file, or leaves it to BindingBulkWrite when that holds the path; a root whose load failed is
 * never written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;

namespace HangarControl.Services.ControlBindings;

public sealed class AxisBindingStore
{
    /// <summary>
    /// The shared in-memory root; because it is static, every instance and every caller sees the
    /// same list, and edits made through Read results change it directly.
    /// </summary>
    private static AxisBindingStore.Root _cachedRoot;

    /// <summary>
    /// UTC time the cache was last filled or confirmed; compared against CacheExpiryMs in Read to
    /// decide whether it is fresh.
    /// </summary>
    private static DateTime _cacheTime = DateTime.MinValue;

    private const int CacheExpiryMs = 2000;

    /// <summary>
    /// Incremented by every Write that changes the cache. ReadFromDiskAndCache records it before
    /// loading and installs its result only if it is unchanged, so a save made during a slow disk
    /// read is not overwritten by older file contents.
    /// </summary>
    private static long _cacheGeneration;

    /// <summary>
    /// Guards the cache fields and is only held briefly. Where locks nest, the order is _itemsLock,
    /// then _ioLock, then _cacheLock.
    /// </summary>
    private static readonly object _cacheLock = new object();

    /// <summary>
    /// Serializes disk reads and writes so a load and a save never touch the file at the same time.
    /// </summary>
    private static readonly object _ioLock = new object();

    /// <summary>
    /// Held by the public methods across the whole read-modify-write of Items, so two saves cannot
    /// each edit a copy and lose the other's change.
    /// </summary>
    private static readonly object _itemsLock = new object();

    private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = false
    };

    /// <summary>
    /// 1 while a background refresh task is running, 0 otherwise; set and cleared with Interlocked.
    /// </summary>
    private static int _refreshInFlight;

    /// <summary>
    /// JSON text of the last successful load or write. It is the fallback passed to
    /// BindingFileSafety.Load and the source for rebuilding the cache after a failed save.
    /// </summary>
    private static string _lastGoodJson;

    /// <summary>
    /// UTC ticks before which a cold read is not retried after a failure; 0 until the first
    /// failure.
    /// </summary>
    private static long _coldReadRetryAfterTicks;

    private const int ColdReadRetryMs = 750;

    /// <summary>
    /// File stamp recorded at the last load or successful write, so the background check can tell
    /// an outside change from the file this code wrote itself.
    /// </summary>
    private static BindingFileStamp _diskStamp;

    private readonly string _path;

    /// <summary>
    /// Deserializes the file text and repairs it. A JSON literal null gives null, a missing Items
    /// list becomes an empty one, and legacy brake event names on bindings and on axis-value
    /// segments are rewritten. A failure on one item is swallowed so the other items still load; a
    /// failure in deserializing itself reaches the caller.
    /// </summary>
    private static Root ParseRoot(string json)
    {
        Root root = JsonSerializer.Deserialize<Root>(json, s_json);
        if (root == null)
        {
            return null;
        }
        if (root.Items == null)
        {
            root.Items = new List<AxisBinding>();
        }
        foreach (AxisBinding item in root.Items)
        {
            if (item == null)
            {
                continue;
            }
            try
            {
                if (!string.IsNullOrWhiteSpace(item.SimEvent))
                {
                    item.SimEvent = NormalizeBrakeAnalog(item.SimEvent);
                }
                if (item.Segments == null)
                {
                    continue;
                }
                foreach (Segment segment in item.Segments)
                {
                    try
                    {
                        // Only segments that forward the axis value carry an analog event, so only
                        // those are rewritten.
                        if (segment != null && segment.UseAxisValue && segment.Action?.SimEvent != null)
                        {
                            segment.Action.SimEvent = NormalizeBrakeAnalog(segment.Action.SimEvent);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
        return root;
    }

    /// <summary>
    /// The path is the same for every instance, which is what lets the static cache stand for all
    /// of them. CreateDirectory does nothing if the folder already exists.
    /// </summary>
    public AxisBindingStore()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl");
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "axis-bindings.json");
    }

    /// <summary>
    /// Returns the shared root. A root with LoadFailed set is a marker that the file could not be
    /// read; Write refuses it, so a failed read can never save an empty list over the real file.
    /// </summary>
    private Root Read()
    {
        try
        {
            Root cachedRoot = null;
            lock (_cacheLock)
            {
                if (_cachedRoot != null)
                {
                    TimeSpan age = DateTime.UtcNow - _cacheTime;
                    // With CacheExpiryMs at 2000, a cache filled at T is returned as is until
                    // T+2s; after that the same object is still returned but a refresh is started.
                    if (age.TotalMilliseconds < CacheExpiryMs)
                    {
                        return _cachedRoot;
                    }
                    cachedRoot = _cachedRoot;
                }
            }
            if (cachedRoot != null)
            {
                BeginBackgroundRefresh();
                return cachedRoot;
            }
            // Backoff after a failed cold read: a failure at T makes every cold read before T+750
            // ms return a LoadFailed root without touching the disk.
            if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _coldReadRetryAfterTicks))
            {
                return new Root { LoadFailed = true };
            }
            return ReadFromDiskAndCache();
        }
        catch (Exception ex)
        {
            Interlocked.Exchange(ref _coldReadRetryAfterTicks, DateTime.UtcNow.AddMilliseconds(ColdReadRetryMs).Ticks);
            BindingFileSafety.LogThrottled("CB-1720", "read|" + _path, "Could not read axis-bindings.json, treating it as unknown (not empty): " + ex.Message);
            return new Root { LoadFailed = true };
        }
    }

    /// <summary>
    /// Starts at most one refresh task at a time; a caller that finds one already running returns
    /// at once. When the file is unchanged, or the check throws, only the cache time is renewed, so
    /// the next refresh starts no sooner than two seconds later. The flag is cleared in finally, so
    /// a failed task does not block later refreshes.
    /// </summary>
    private void BeginBackgroundRefresh()
    {
        if (Interlocked.Exchange(ref _refreshInFlight, 1) == 1)
        {
            return;
        }
        Task.Run(delegate
        {
            try
            {
                if (DiskMatchesMemory())
                {
                    lock (_cacheLock)
                    {
                        if (_cachedRoot != null)
                        {
                            _cacheTime = DateTime.UtcNow;
                        }
                    }
                }
                else
                {
                    ReadFromDiskAndCache();
                }
            }
            catch
            {
                lock (_cacheLock)
                {
                    if (_cachedRoot != null)
                    {
                        _cacheTime = DateTime.UtcNow;
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _refreshInFlight, 0);
            }
        });
    }

    /// <summary>
    /// Returns true when no reload is wanted: BindingBulkWrite holds the path, the stamp cannot be
    /// read, the stamp equals the one last recorded, or the file has vanished while a good copy is
    /// in memory. Only a readable stamp that differs from the recorded one returns false.
    /// </summary>
    private bool DiskMatchesMemory()
    {
        if (BindingBulkWrite.IsHolding(_path))
        {
            return true;
        }
        BindingFileStamp bindingFileStamp = BindingFileStamp.Read(_path);
        if (!bindingFileStamp.Known)
        {
            return true;
        }
        lock (_cacheLock)
        {
            if (bindingFileStamp.Equals(_diskStamp))
            {
                return true;
            }
            if (!bindingFileStamp.Exists && _lastGoodJson != null)
            {
                // The missing-file stamp is recorded so later checks compare equal and do not log
                // again, until the file reappears with a new stamp.
                _diskStamp = bindingFileStamp;
                BindingFileSafety.LogThrottled("CB-1723", "gone|" + _path, "axis-bindings.json disappeared while HangarControl was running. Keeping the bindings in memory; the next save writes the file back.");
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Callback handed to BindingBulkWrite.TryHold. It writes whatever root is cached at the moment
    /// it runs, so the last of several held saves is the one written.
    /// </summary>
    private void FlushHeld()
    {
        Root cachedRoot;
        lock (_cacheLock)
        {
            cachedRoot = _cachedRoot;
        }
        if (cachedRoot != null)
        {
            Write(cachedRoot);
        }
    }

    private Root ReadFromDiskAndCache()
    {
        lock (_ioLock)
        {
            long generation;
            string lastGoodJson;
            lock (_cacheLock)
            {
                generation = _cacheGeneration;
                lastGoodJson = _lastGoodJson;
            }
            // While a bulk write holds the path, the cached root holds the newest data and the
            // file may be behind, so the cache is returned instead of the disk copy. With no cache
            // yet, the file is still read.
            if (BindingBulkWrite.IsHolding(_path))
            {
                lock (_cacheLock)
                {
                    if (_cachedRoot != null)
                    {
                        return _cachedRoot;
                    }
                }
            }
            BindingFileStamp diskStamp = BindingFileStamp.Read(_path);
            // The last good JSON is passed as a fallback. A null Value becomes an empty root, so
            // the caller always gets a non-null Items list.
            BindingFileSafety.LoadResult<Root> loadResult = BindingFileSafety.Load(_path, "axis bindings", ParseRoot, lastGoodJson);
            Root root = loadResult.Value ?? new Root();
            lock (_cacheLock)
            {
                // If a Write ran during the load, the generation moved and this result is returned
                // to the caller but not cached.
                if (generation == _cacheGeneration)
                {
                    _cachedRoot = root;
                    _cacheTime = DateTime.UtcNow;
                    _lastGoodJson = loadResult.Json;
                    _diskStamp = diskStamp;
                }
            }
            return root;
        }
    }

    /// <summary>
    /// Writes the whole root. Before writing, the JSON is parsed back with ParseRoot, so text that
    /// will not load is never written. After a failed write the cache is rebuilt from the last good
    /// JSON, or from an empty root, so memory does not claim data the file lacks. The generation is
    /// bumped in each branch that changes the cache.
    /// </summary>
    private void Write(Root r)
    {
        if (r == null)
        {
            return;
        }
        if (r.LoadFailed)
        {
            BindingFileSafety.LogThrottled("CB-1721", "refused|" + _path, "Save refused: axis-bindings.json could not be read, so nothing was written over it.");
            BindingFileSafety.Raise(BindingFileSafety.NoticeKind.SaveRefused, "axis bindings", _path, null);
            return;
        }
        lock (_cacheLock)
        {
            // When the bulk writer accepts the path, the root is only cached and the file is
            // written later through FlushHeld. The generation bump still stops an in-flight disk
            // read from replacing it.
            if (BindingBulkWrite.TryHold(_path, FlushHeld))
            {
                _cachedRoot = r;
                _cacheTime = DateTime.UtcNow;
                _cacheGeneration++;
                return;
            }
        }
        bool ok = false;
        lock (_ioLock)
        {
            string json = null;
            Root root = null;
            try
            {
                json = JsonSerializer.Serialize(r, s_json);
                root = ParseRoot(json);
                // ok is false when the text does not parse back or WriteText reports failure; the
                // same fallback then runs as when an exception is thrown.
                ok = root != null && BindingFileSafety.WriteText(_path, json, true);
            }
            catch (Exception ex)
            {
                ok = false;
                BindingFileSafety.LogThrottled("CB-1722", "save|" + _path, "Saving axis-bindings.json failed: " + ex.Message);
            }
            if (!ok)
            {
                string lastGoodJson;
                lock (_cacheLock)
                {
                    lastGoodJson = _lastGoodJson;
                }
                root = null;
                try
                {
                    if (lastGoodJson != null)
                    {
                        root = ParseRoot(lastGoodJson);
                    }
                }
                catch
                {
                    root = null;
                }
                if (root == null)
                {
                    root = new Root();
                }
            }
            lock (_cacheLock)
            {
                // On success this stores the root parsed back from the written JSON, not the
                // caller's object.
                _cachedRoot = root;
                _cacheTime = DateTime.UtcNow;
                _cacheGeneration++;
                if (ok)
                {
                    _lastGoodJson = json;
                }
                if (ok)
                {
                    // The stamp is taken after the write so the background check sees this file as
                    // matching memory and does not reload it.
                    _diskStamp = BindingFileStamp.Read(_path);
                }
            }
        }
        BindingBulkWrite.AfterWrite();
        if (!ok)
        {
            BindingFileSafety.Raise(BindingFileSafety.NoticeKind.SaveFailed, "axis bindings", _path, null);
        }
    }

    /// <summary>
    /// Returns the dead zones as (Min, Max). DeadZoneFormat 1 or above uses both fields as stored.
    /// Below 1, the larger of the two becomes Min and Max is 0; for example Min 3 and Max 5 give
    /// (5, 0). A null binding gives (0, 0).
    /// </summary>
    public static (double Min, double Max) SliderDeadZones(AxisBinding b)
    {
        if (b == null)
        {
            return (Min: 0.0, Max: 0.0);
        }
        if (b.DeadZoneFormat >= 1)
        {
            return (Min: b.DeadZoneMinPct, Max: b.DeadZoneMaxPct);
        }
        return (Min: Math.Max(b.DeadZoneMinPct, b.DeadZoneMaxPct), Max: 0.0);
    }

    /// <summary>
    /// Clamps a binding to valid ranges in place before it is saved. C limits values to 0..100; NaN
    /// passes through, since both its comparisons are false. Flats are cleaned and merged, custom
    /// curve points are sorted by input, and segment and mixing values are brought into range.
    /// </summary>
    private static void Sanitize(AxisBinding b)
    {
        static double C(double x)
        {
            if (!(x < 0.0))
            {
                if (!(x > 100.0))
                {
                    return x;
                }
                return 100.0;
            }
            return 0.0;
        }
        if (b == null)
        {
            return;
        }
        b.DeadZoneMinPct = C(b.DeadZoneMinPct);
        b.DeadZoneMaxPct = C(b.DeadZoneMaxPct);
        b.SaturationXPercent = C(b.SaturationXPercent);
        b.SaturationYPercent = C(b.SaturationYPercent);
        b.CurvaturePercent = C(b.CurvaturePercent);
        b.SCurveSensitivity = C(b.SCurveSensitivity);
        // SmoothingFactor is a 0..1 fraction, not a percentage, so it has its own clamp.
        b.SmoothingFactor = Math.Max(0.0, Math.Min(1.0, b.SmoothingFactor));
        b.NoiseThreshold = C(b.NoiseThreshold);
        if (string.IsNullOrWhiteSpace(b.SimEvent))
        {
            b.SimEvent = null;
        }
        else
        {
            b.SimEvent = b.SimEvent.Trim();
            b.SimEvent = NormalizeBrakeAnalog(b.SimEvent);
        }
        if (b.Flats != null && b.Flats.Count > 0)
        {
            List<AxisFlat> list = new List<AxisFlat>();
            foreach (AxisFlat flat in b.Flats)
            {
                if (flat != null)
                {
                    flat.CenterPercent = C(flat.CenterPercent);
                    flat.WidthPercent = C(flat.WidthPercent);
                    // Flats narrower than 0.1 percent are dropped. Kept ones are shifted inward so
                    // the whole band lies in 0..100; for example center 2, width 10 moves to
                    // center 5.
                    if (!(flat.WidthPercent < 0.1))
                    {
                        double halfWidth = flat.WidthPercent * 0.5;
                        if (flat.CenterPercent - halfWidth < 0.0)
                        {
                            flat.CenterPercent = halfWidth;
                        }
                        if (flat.CenterPercent + halfWidth > 100.0)
                        {
                            flat.CenterPercent = 100.0 - halfWidth;
                        }
                        list.Add(flat);
                    }
                }
            }
            // Sorting by center lets a single pass merge each band only with the one before it.
            list.Sort((AxisFlat a, AxisFlat c) => a.CenterPercent.CompareTo(c.CenterPercent));
            List<AxisFlat> merged = new List<AxisFlat>();
            foreach (AxisFlat item in list)
            {
                double start = item.CenterPercent - item.WidthPercent * 0.5;
                double end = item.CenterPercent + item.WidthPercent * 0.5;
                if (merged.Count > 0)
                {
                    AxisFlat axisFlat = merged[merged.Count - 1];
                    double lastStart = axisFlat.CenterPercent - axisFlat.WidthPercent * 0.5;
                    double lastEnd = axisFlat.CenterPercent + axisFlat.WidthPercent * 0.5;
                    // Bands that overlap or are within 0.01 percent are joined: 15..25 and 24..32
                    // become one flat of width 17 centered at 23.5.
                    if (start <= lastEnd + 0.01)
                    {
                        double unionStart = Math.Min(lastStart, start);
                        double unionEnd = Math.Max(lastEnd, end);
                        axisFlat.WidthPercent = unionEnd - unionStart;
                        axisFlat.CenterPercent = (unionStart + unionEnd) * 0.5;
                        continue;
                    }
                }
                merged.Add(item);
            }
            double totalWidth = 0.0;
            foreach (AxisFlat mergedFlat in merged)
            {
                totalWidth += mergedFlat.WidthPercent;
            }
            // Total flat width is capped at 95 percent so some travel always stays live. A total
            // of 120 scales each width by 95/120, and centers are unchanged.
            if (totalWidth > 95.0)
            {
                double scale = 95.0 / totalWidth;
                foreach (AxisFlat mergedFlat in merged)
                {
                    mergedFlat.WidthPercent *= scale;
                }
            }
            // When every flat was dropped, the property becomes null rather than an empty list.
            b.Flats = ((merged.Count > 0) ? merged : null);
        }
        if (b.CustomCurve != null && b.CustomCurve.Count > 0)
        {
            foreach (CurvePoint point in b.CustomCurve)
            {
                point.InputPercent = C(point.InputPercent);
                point.OutputPercent = C(point.OutputPercent);
            }
            // ApplyCustomCurve depends on this ascending input order to find the points on either
            // side of an input.
            b.CustomCurve = b.CustomCurve.OrderBy((CurvePoint p) => p.InputPercent).ToList();
        }
        if (b.Segments == null)
        {
            // After sanitizing, Segments is never null.
            b.Segments = new List<Segment>(0);
        }
        foreach (Segment segment in b.Segments)
        {
            if (segment == null)
            {
                continue;
            }
            segment.ThresholdPercent = C(segment.ThresholdPercent);
            segment.HysteresisPercent = C(segment.HysteresisPercent);
            if (string.IsNullOrWhiteSpace(segment.Direction))
            {
                segment.Direction = "Both";
            }
            if (segment.UseRange)
            {
                // A missing range defaults toPct 0..100, and reversed bounds are swapped.
                double fromPct = C(segment.FromPercent ?? 0.0);
                double toPct = C(segment.ToPercent ?? 100.0);
                if (fromPct > toPct)
                {
                    (fromPct, toPct) = (toPct, fromPct);
                }
                segment.FromPercent = fromPct;
                segment.ToPercent = toPct;
            }
            int? holdTimeMs = segment.HoldTimeMs;
            if (holdTimeMs.HasValue)
            {
                holdTimeMs = segment.HoldTimeMs;
                // Negative hold times and velocity thresholds become 0; null values are left as
                // they are.
                if (holdTimeMs.GetValueOrDefault() < 0 && holdTimeMs.HasValue)
                {
                    segment.HoldTimeMs = 0;
                }
            }
            double? velocityThreshold = segment.VelocityThreshold;
            if (velocityThreshold.HasValue)
            {
                velocityThreshold = segment.VelocityThreshold;
                if (velocityThreshold.GetValueOrDefault() < 0.0 && velocityThreshold.HasValue)
                {
                    segment.VelocityThreshold = 0.0;
                }
            }
        }
        // Output limits are only normalized when clamping is on; reversed bounds are swapped, so
        // 80..20 becomes 20..80.
        if (b.Mixing != null && b.Mixing.ClampOutput)
        {
            b.Mixing.MinOutput = C(b.Mixing.MinOutput);
            b.Mixing.MaxOutput = C(b.Mixing.MaxOutput);
            if (b.Mixing.MinOutput > b.Mixing.MaxOutput)
            {
                (b.Mixing.MinOutput, b.Mixing.MaxOutput) = (b.Mixing.MaxOutput, b.Mixing.MinOutput);
            }
        }
    }

    /// <summary>
    /// Maps legacy brake event names, matched trimmed and in any case, to the matching axis set
    /// events; for example " brakes_left" becomes AXIS_LEFT_BRAKE_SET. Any other name is returned
    /// exactly as given, without trimming.
    /// </summary>
    private static string NormalizeBrakeAnalog(string simEvent)
    {
        if (string.IsNullOrWhiteSpace(simEvent))
        {
            return simEvent;
        }
        string upper = simEvent.ToUpperInvariant().Trim();
        if (upper == "BRAKES_LEFT" || upper == "BRAKES_LEFT_SET")
        {
            return "AXIS_LEFT_BRAKE_SET";
        }
        if (upper == "BRAKES_RIGHT" || upper == "BRAKES_RIGHT_SET")
        {
            return "AXIS_RIGHT_BRAKE_SET";
        }
        if (upper == "BRAKES" || upper == "BRAKES_APPLY")
        {
            return "AXIS_BRAKES_SET";
        }
        return simEvent;
    }

    /// <summary>
    /// Trims the name and upper-cases it, except for prefixed variable names (L:, A:, B:, LVAR:,
    /// AVAR:, BVAR:) and sim/ paths, which keep their case because that case is part of the name.
    /// </summary>
    private static string CanonicalizeEventName(string simEvent)
    {
        if (string.IsNullOrWhiteSpace(simEvent))
        {
            return simEvent;
        }
        string trimmed = simEvent.Trim();
        if (trimmed.StartsWith("L:", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }
        if (trimmed.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("AVAR:", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }
        if (trimmed.StartsWith("sim/", StringComparison.Ordinal) || (trimmed.StartsWith("sim/", StringComparison.OrdinalIgnoreCase) && !trimmed.StartsWith("SIM/")))
        {
            return trimmed;
        }
        if (trimmed.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }
        return trimmed.ToUpperInvariant();
    }

    private static string NormalizeThrottleAnalog(string simEvent)
    {
        if (string.IsNullOrWhiteSpace(simEvent))
        {
            return simEvent;
        }
        string canonical = CanonicalizeEventName(simEvent);
        if (canonical == "THROTTLE_AXIS_SET")
        {
            return canonical;
        }
        if (canonical.Contains("THROTTLE"))
        {
            return canonical;
        }
        return canonical;
    }

    /// <summary>
    /// Returns the first binding for the device and axis, or null when there is none or reading
    /// fails. A tombstone made by ClearWithTombstone also matches and comes back with Cleared set.
    /// The event names are rewritten on the cached object itself, so later reads see the new names
    /// without a save.
    /// </summary>
    public AxisBinding Load(Guid deviceId, int sourceIndex)
    {
        try
        {
            AxisBinding axisBinding;
            lock (_itemsLock)
            {
                // During the retry backoff, Read returns an empty LoadFailed root, so this lookup
                // gives null.
                axisBinding = Read().Items.FirstOrDefault((AxisBinding i) => i.DeviceId == deviceId && i.SourceIndex == sourceIndex);
            }
            if (axisBinding != null)
            {
                if (!string.IsNullOrWhiteSpace(axisBinding.SimEvent))
                {
                    string simEvent = CanonicalizeEventName(axisBinding.SimEvent);
                    simEvent = NormalizeBrakeAnalog(simEvent);
                    simEvent = NormalizeThrottleAnalog(simEvent);
                    axisBinding.SimEvent = simEvent;
                }
                if (axisBinding.Segments != null)
                {
                    foreach (Segment segment in axisBinding.Segments)
                    {
                        try
                        {
                            if (segment != null && segment.UseAxisValue && segment.Action?.SimEvent != null)
                            {
                                string segmentEvent = CanonicalizeEventName(segment.Action.SimEvent);
                                segmentEvent = NormalizeBrakeAnalog(segmentEvent);
                                segmentEvent = NormalizeThrottleAnalog(segmentEvent);
                                segment.Action.SimEvent = segmentEvent;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            return axisBinding;
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("ControlBindings", "CB-1702", $"Failed to load axis binding for device '{deviceId}' axis {sourceIndex}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Sanitizes the caller's object, then replaces the matching entry or appends it. The object
    /// itself is stored in the cached list, so later changes the caller makes to it show up in
    /// memory before any save. If Read returned a LoadFailed root, the edit goes to that throwaway
    /// root and Write refuses it. Exceptions are only logged.
    /// </summary>
    public void Save(AxisBinding b)
    {
        try
        {
            Sanitize(b);
            // Saving always turns a tombstone back into a live binding.
            b.Cleared = false;
            lock (_itemsLock)
            {
                Root root = Read();
                int index = root.Items.FindIndex((AxisBinding i) => i.DeviceId == b.DeviceId && i.SourceIndex == b.SourceIndex);
                if (index >= 0)
                {
                    root.Items[index] = b;
                    App.Logger?.LogVerbose("ControlBindings", "CB-1703", $"Axis binding updated for device '{b.DeviceId}' axis {b.SourceIndex}");
                }
                else
                {
                    root.Items.Add(b);
                    App.Logger?.LogVerbose("ControlBindings", "CB-1704", $"Axis binding created for device '{b.DeviceId}' axis {b.SourceIndex}");
                }
                Write(root);
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("ControlBindings", "CB-1705", $"Failed to save axis binding for device '{b.DeviceId}' axis {b.SourceIndex}: {ex.Message}");
        }
    }

    /// <summary>
    /// Swaps every entry for this device and axis for one entry with Cleared set, so the stored
    /// file records that the axis was cleared on purpose and not merely unbound. A write happens
    /// even if nothing was removed.
    /// </summary>
    public void ClearWithTombstone(Guid deviceId, int sourceIndex)
    {
        try
        {
            lock (_itemsLock)
            {
                Root root = Read();
                root.Items.RemoveAll((AxisBinding i) => i.DeviceId == deviceId && i.SourceIndex == sourceIndex);
                root.Items.Add(new AxisBinding
                {
                    DeviceId = deviceId,
                    SourceIndex = sourceIndex,
                    Cleared = true
                });
                Write(root);
            }
            App.Logger?.LogVerbose("ControlBindings", "CB-1707", $"Axis binding tombstoned for device '{deviceId}' axis {sourceIndex}");
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("ControlBindings", "CB-1708", $"Failed to tombstone axis binding for device '{deviceId}' axis {sourceIndex}: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the entry with no tombstone, and writes only when something was actually removed.
    /// </summary>
    public void Clear(Guid deviceId, int sourceIndex)
    {
        try
        {
            lock (_itemsLock)
            {
                Root root = Read();
                if (root.Items.RemoveAll((AxisBinding i) => i.DeviceId == deviceId && i.SourceIndex == sourceIndex) > 0)
                {
                    Write(root);
                    App.Logger?.LogVerbose("ControlBindings", "CB-1706", $"Axis binding cleared for device '{deviceId}' axis {sourceIndex}");
                }
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("ControlBindings", "CB-1707", $"Failed to clear axis binding for device '{deviceId}' axis {sourceIndex}: {ex.Message}");
        }
    }

    /// <summary>
    /// Drops every binding and tombstone for the device, writing once only if at least one was
    /// removed.
    /// </summary>
    public void RemoveDevice(Guid deviceId)
    {
        try
        {
            lock (_itemsLock)
            {
                Root root = Read();
                int removed = root.Items.RemoveAll((AxisBinding i) => i.DeviceId == deviceId);
                if (removed > 0)
                {
                    Write(root);
                    App.Logger?.LogVerbose("ControlBindings", "CB-1708", $"Removed {removed} axis binding(s) for device '{deviceId}'");
                }
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("ControlBindings", "CB-1709", $"Failed to remove axis bindings for device '{deviceId}': {ex.Message}");
        }
    }

    /// <summary>
    /// Collects each distinct axis index for the device in ascending order and loads it through
    /// Load, so duplicate entries for one axis resolve to the first. The nested lock in Load is the
    /// same monitor and can be entered again by this thread. Tombstones are included, and errors
    /// give an empty or partial list.
    /// </summary>
    public List<AxisBinding> LoadAll(Guid deviceId)
    {
        List<AxisBinding> list = new List<AxisBinding>();
        try
        {
            lock (_itemsLock)
            {
                foreach (int item in (from i in Read().Items
                    where i.DeviceId == deviceId
                    select i.SourceIndex).Distinct().OrderBy((int i) => i).ToList())
                {
                    AxisBinding axisBinding = Load(deviceId, item);
                    if (axisBinding != null)
                    {
                        list.Add(axisBinding);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            App.Logger?.LogError("ControlBindings", "CB-1711", $"Failed to load axis bindings for device '{deviceId}': {ex.Message}");
        }
        return list;
    }

    /// <summary>
    /// Includes devices whose only entries are tombstones; on any error it returns an empty
    /// collection.
    /// </summary>
    public IReadOnlyCollection<Guid> GetAllDeviceIds()
    {
        try
        {
            lock (_itemsLock)
            {
                return Read().Items.Select((AxisBinding i) => i.DeviceId).Distinct().ToList();
            }
        }
        catch
        {
            return Array.Empty<Guid>();
        }
    }

    /// <summary>
    /// Maps an input in 0..1 through points in percent and returns 0..1, assuming points sorted by
    /// InputPercent as Sanitize leaves them. With no points the input is returned unchanged, and a
    /// single point gives a constant output.
    /// </summary>
    public static double ApplyCustomCurve(double input01, List<CurvePoint> points)
    {
        if (points == null || points.Count == 0)
        {
            return input01;
        }
        if (points.Count == 1)
        {
            return points[0].OutputPercent / 100.0;
        }
        double x = input01 * 100.0;
        CurvePoint below = null;
        CurvePoint above = null;
        for (int i = 0; i < points.Count; i++)
        {
            // Scanning the whole list, below ends as the last point at or under x and above as the
            // first point at or over x.
            if (points[i].InputPercent <= x)
            {
                below = points[i];
            }
            if (points[i].InputPercent >= x && above == null)
            {
                above = points[i];
            }
        }
        if (below != null && below.InputPercent == x)
        {
            return below.OutputPercent / 100.0;
        }
        if (above != null && above.InputPercent == x)
        {
            return above.OutputPercent / 100.0;
        }
        if (below != null && above != null)
        {
            // Linear interpolation: with points (0,0) and (50,80), input 0.25 gives x=25, t=0.5,
            // output 40, which returns 0.4.
            double t = (x - below.InputPercent) / (above.InputPercent - below.InputPercent);
            return (below.OutputPercent + t * (above.OutputPercent - below.OutputPercent)) / 100.0;
        }
        // Inputs outside the points are held at the nearest end point's output, not extended.
        if (below == null && above != null)
        {
            return above.OutputPercent / 100.0;
        }
        if (above == null && below != null)
        {
            return below.OutputPercent / 100.0;
        }
        return input01;
    }

    /// <summary>
    /// Logistic S-curve centered at 0.5. Sensitivity 50 gives slope 1 and each 10 points moves it
    /// by 1, within 0.1..10. At slope 1, input 0.5 gives 0.5 and input 1 gives 1/(1+e^-5), about
    /// 0.9933, so the ends never reach exactly 0 or 1.
    /// </summary>
    public static double ApplySCurve(double input01, double sensitivity)
    {
        double slope = 1.0 + (sensitivity - 50.0) / 10.0;
        slope = Math.Max(0.1, Math.Min(10.0, slope));
        double x = (input01 - 0.5) * 10.0;
        return 1.0 / (1.0 + Math.Exp(0.0 - slope * x));
    }

    public sealed class Segment
    {
        public double ThresholdPercent { get; set; }

        /// <summary>
        /// Sanitize also replaces a blank direction with Both.
        /// </summary>
        public string Direction { get; set; } = "Both";

        public double HysteresisPercent { get; set; } = 1.0;

        public bool UseRange { get; set; }

        /// <summary>
        /// Only used when UseRange is set; Sanitize then fills null bounds and orders them.
        /// </summary>
        public double? FromPercent { get; set; }

        public double? ToPercent { get; set; }

        public AxisRangeDefinition AxisRange { get; set; } = new AxisRangeDefinition();

        public ButtonBindingStore.ActionSpec Action { get; set; }

        public bool UseDirectionalValues { get; set; }

        public double? ForwardValue { get; set; }

        public double? BackwardValue { get; set; }

        public bool UseAxisValue { get; set; }

        public int? HoldTimeMs { get; set; }

        public bool RequireHold { get; set; }

        public double? VelocityThreshold { get; set; }

        public bool TriggerOnVelocity { get; set; }
    }

    public sealed class AxisBinding
    {
        public Guid DeviceId { get; set; }

        public int SourceIndex { get; set; }

        /// <summary>
        /// True marks a tombstone left by ClearWithTombstone; Save sets it back to false.
        /// </summary>
        public bool Cleared { get; set; }

        public bool Invert { get; set; }

        public bool? IsSlider { get; set; }

        public double DeadZoneMinPct { get; set; }

        public double DeadZoneMaxPct { get; set; }

        /// <summary>
        /// Selects how SliderDeadZones reads the two dead-zone fields; below 1 they are merged into
        /// one value.
        /// </summary>
        public int DeadZoneFormat { get; set; }

        public double SaturationXPercent { get; set; } = 100.0;

        public double SaturationYPercent { get; set; } = 100.0;

        public double? NeutralZonePercent { get; set; }

        public CurveKind Curve { get; set; }

        public double CurvaturePercent { get; set; } = 50.0;

        public double Gamma { get; set; } = 1.0;

        public string SimEvent { get; set; }

        public List<Segment> Segments { get; set; } = new List<Segment>();

        public List<CurvePoint> CustomCurve { get; set; }

        public double SCurveSensitivity { get; set; } = 50.0;

        public List<AxisFlat> Flats { get; set; }

        public AxisMixConfig Mixing { get; set; }

        public double SmoothingFactor { get; set; }

        public double NoiseThreshold { get; set; } = 0.5;

        public bool EnableNoiseFilter { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public string RpnExpression { get; set; }

        public string ToggleKeyboardChord { get; set; }

        public Guid? ToggleDeviceId { get; set; }

        public int? ToggleButtonIndex { get; set; }

        public Guid? ReverserDeviceId { get; set; }

        public int? ReverserButtonIndex { get; set; }

        public double ReverserMaxPercent { get; set; } = 100.0;
    }

    public sealed class CurvePoint
    {
        public double InputPercent { get; set; }

        public double OutputPercent { get; set; }
    }

    public sealed class AxisFlat
    {
        public double CenterPercent { get; set; }

        public double WidthPercent { get; set; }
    }

    public sealed class AxisMixConfig
    {
        public MixMode Mode { get; set; }

        public double PrimaryWeight { get; set; } = 1.0;

        public double SecondaryWeight { get; set; } = 1.0;

        public Guid? SecondaryDeviceId { get; set; }

        public int? SecondaryAxisIndex { get; set; }

        public bool SubtractSecondary { get; set; }

        public bool ClampOutput { get; set; } = true;

        public double MinOutput { get; set; }

        public double MaxOutput { get; set; } = 100.0;
    }

    /// <summary>
    /// Top-level shape of the JSON file.
    /// </summary>
    private sealed class Root
    {
        /// <summary>
        /// In-memory only: marks a root built because the file could not be read, which Write then
        /// refuses to save.
        /// </summary>
        [JsonIgnore]
        public bool LoadFailed { get; set; }

        public List<AxisBinding> Items { get; set; } = new List<AxisBinding>();
    }

    public enum CurveKind
    {
        Linear,
        Gamma,
        SCurve,
        Custom
    }

    public enum MixMode
    {
        None,
        Add,
        Subtract,
        Average,
        Maximum,
        Minimum,
        Differential
    }
}
