/*
 * Decides whether a HID device is a Knobster by running a chain of checks, and returns a
 * DetectionResult with a confidence from 0 to 100. Detect first asks the persisted
 * KnobsterDeviceStore, then the built-in VID/PID table. Next it scores the manufacturer and
 * product strings taken from the HID enumeration and confirms them with a button/axis/hat
 * fingerprint read from the device capabilities. Last, it tries the fingerprint on its own. Table
 * matches, and string-plus-fingerprint matches scoring 80 or more, are written back to the store,
 * so later calls for that device end at the first check.
 */
using System;
using System.Linq;
using HangarControl.Diagnostics;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.Hardware;

namespace HangarControl.Devices.Knobster;

/// <summary>
/// Knobster detection service.
/// Checks persisted devices, then VID/PID → USB strings → descriptor fingerprint.
/// </summary>
public sealed class KnobsterDetectionService
{
    /// <summary>
    /// The logger may be null, and every call uses ?. so detection still runs without one.
    /// </summary>
    private static readonly ILogService? _log = App.Logger;

    private const string MODULE_ID = "KnobsterDetection";
    private const int MaxButtonsForKnobster = 8;
    /// <summary>
    /// IsKnobsterFingerprint rejects any fingerprint whose axis count is above this value.
    /// </summary>
    private const int MaxAxesForKnobster = 0;  // Knobster has NO axes
    private readonly KnobsterDeviceStore _store;
    
    public KnobsterDetectionService()
    {
        // The store constructor creates the calibration folder and loads its JSON file, so
        // building this service touches the disk.
        _store = new KnobsterDeviceStore();
    }
    
    /// <summary>
    /// Runs full detection chain. Returns result with confidence score.
    /// </summary>
    public DetectionResult Detect(Guid instanceGuid, string displayName, HardwareId? hardwareId)
    {
        _log?.LogVerbose(MODULE_ID, "KDS-001", $"Running Knobster detection for: {displayName}");
        
        // Layer 0: Check persisted Knobsters first (fast path)
        var persisted = _store.GetByFingerprint(hardwareId?.VendorId ?? 0, hardwareId?.ProductId ?? 0, displayName);
        // Without a hardwareId, VID/PID 0/0 are passed and the store usually finds the device by
        // product name instead. A persisted hit also updates LastSeen and saves the store before
        // it returns here with confidence 100.
        if (persisted != null)
        {
            _log?.LogVerbose(MODULE_ID, "KDS-002", $"Found persisted Knobster: {displayName}");
            return new DetectionResult
            {
                IsKnobster = true, Source = DetectionSource.Persisted, ConfidenceScore = 100,
                VendorId = persisted.VendorId, ProductId = persisted.ProductId,
                Manufacturer = persisted.Manufacturer, ProductName = persisted.ProductName,
                FingerprintSignature = persisted.FingerprintSignature
            };
        }
        
        // Layer 1: VID/PID table
        if (hardwareId != null)
        {
            // KnownDevices holds value tuples, so a miss returns a default tuple whose Name is
            // null rather than a null reference. That is why the next line tests Name.
            var known = KnownDevices.FirstOrDefault(k => k.Vid == hardwareId.VendorId && k.Pid == hardwareId.ProductId);
            if (known.Name != null)
            {
                _log?.LogVerbose(MODULE_ID, "KDS-010", $"Layer 1 MATCH: {known.Name}");
                // The fingerprint is empty and no manufacturer is passed, so BuildResult stores ""
                // for the manufacturer and uses displayName as the product name.
                var result = BuildResult(DetectionSource.KnownVidPid, 100, hardwareId, displayName, "");
                // Persisting the result lets the next Detect for this VID/PID return from the
                // store check.
                _store.AddConfirmed(result);
                return result;
            }
        }
        
        // Layer 2: USB string matching
        var info = GetHidDeviceInfo(displayName, hardwareId);
        // info is null when HID enumeration threw or when no device matched by VID/PID or by name.
        if (info != null)
        {
            int stringScore = ScoreUsbStrings(info.Manufacturer, info.ProductName);
            // One "Knobster" (60) or "Sim Innovations" (50) keyword clears this bar alone. Weaker
            // keywords must add up: "Encoder" + "Rotary" + "Pro Micro" gives 20 + 10 + 10 = 40 and
            // is rejected.
            if (stringScore >= 50)
            {
                _log?.LogVerbose(MODULE_ID, "KDS-020", $"Layer 2 candidate: score={stringScore}, mfr={info.Manufacturer}, prod={info.ProductName}");
                
                // Layer 3: Verify via fingerprint descriptor analysis
                string? fingerprint = GetFingerprint(instanceGuid, displayName);
                if (fingerprint != null && IsKnobsterFingerprint(fingerprint))
                {
                    // Example: a string score of 50 gives 50 + 40 = 90, and 100 gives 140, which
                    // is capped to 100.
                    int score = Math.Min(100, stringScore + 40);
                    _log?.LogVerbose(MODULE_ID, "KDS-030", $"Layer 3 MATCH: fingerprint={fingerprint}, totalScore={score}");
                    // With no hardwareId, the VID/PID come from the HID entry that the name
                    // fallback in GetHidDeviceInfo found.
                    var result = BuildResult(DetectionSource.DescriptorMatch, score, hardwareId ?? new HardwareId(info.VendorId, info.ProductId), displayName,
                        fingerprint, info.Manufacturer, info.ProductName);
                    if (score >= 80) _store.AddConfirmed(result);
                    return result;
                }
            }
        }
        
        // Layer 3 standalone: Check if device descriptor matches Knobster profile
        if (hardwareId != null)
        {
            // This is reached when no earlier check matched, including when the strings scored
            // under 50 or the fingerprint failed above. Capabilities are read again here. The
            // result has a fixed confidence of 70 and is not stored.
            var fingerprint = GetFingerprint(instanceGuid, displayName);
            if (fingerprint != null && IsKnobsterFingerprint(fingerprint))
            {
                _log?.LogVerbose(MODULE_ID, "KDS-031", $"Layer 3 standalone match: fingerprint={fingerprint}");
                return BuildResult(DetectionSource.DescriptorMatch, 70, hardwareId, displayName, fingerprint,
                    info?.Manufacturer ?? "", info?.ProductName ?? displayName);
            }
        }
        
        _log?.LogVerbose(MODULE_ID, "KDS-099", $"No Knobster match for: {displayName}");
        // A negative result keeps the default empty strings and zero IDs.
        return new DetectionResult { IsKnobster = false, Source = DetectionSource.None, ConfidenceScore = 0 };
    }
    
    /// <summary>
    /// Quick check against known VID/PID table (for device sync).
    /// </summary>
    public static bool IsKnownKnobster(int vendorId, int productId) =>
        KnownDevices.Any(k => k.Vid == vendorId && k.Pid == productId);
    
    /// <summary>
    /// Lowercases manufacturer and product joined by a space, then adds a weight for each keyword
    /// found as a substring, capped at 100. Each keyword counts at most once. Example: "Sim
    /// Innovations Knobster" scores 50 + 60 = 110, which is capped to 100.
    /// </summary>
    private int ScoreUsbStrings(string manufacturer, string productName)
    {
        int score = 0;
        string combined = (manufacturer + " " + productName).ToLowerInvariant();
        foreach (var keyword in CandidateKeywords)
            if (combined.Contains(keyword.ToLowerInvariant()))
            {
                if (keyword.Equals("Knobster", StringComparison.OrdinalIgnoreCase)) score += 60;
                else if (keyword.Equals("Sim Innovations", StringComparison.OrdinalIgnoreCase)) score += 50;
                else if (keyword.Equals("Encoder", StringComparison.OrdinalIgnoreCase)) score += 20;
                else score += 10;
            }
        return Math.Min(100, score);
    }
    
    private string? GetFingerprint(Guid instanceGuid, string displayName)
    {
        var caps = HidCapabilitiesReader.GetCapabilities(instanceGuid, displayName);
        if (caps == null || !caps.IsValid) return null;
        // For 4 buttons, 0 axes and 0 hats this gives "B4A0H0", the format IsKnobsterFingerprint
        // parses back.
        return $"B{caps.ButtonCount}A{caps.AxisCount}H{caps.HatSwitchCount}";
    }
    
    private bool IsKnobsterFingerprint(string fingerprint)
    {
        try
        {
            // The counts are read from the text between the markers, and the hat count is never
            // checked.
            int bIdx = fingerprint.IndexOf('B');
            int aIdx = fingerprint.IndexOf('A');
            int hIdx = fingerprint.IndexOf('H');
            if (bIdx < 0 || aIdx < 0 || hIdx < 0) return false;
            
            // For "B5A0H0", bIdx is 0 and aIdx is 2, so Substring(1, 1) gives "5". Markers out of
            // order give a negative length, which throws and is turned into false by the catch.
            int buttons = int.Parse(fingerprint.Substring(bIdx + 1, aIdx - bIdx - 1));
            int axes = int.Parse(fingerprint.Substring(aIdx + 1, hIdx - aIdx - 1));
            
            // Knobster: ≤8 buttons, 0 axes
            return buttons > 0 && buttons <= MaxButtonsForKnobster && axes <= MaxAxesForKnobster;
        }
        catch { return false; }
    }
    
    /// <summary>
    /// Finds the device in the HID enumeration, first by exact VID/PID, then by product name.
    /// Returns null when nothing matches or when enumeration throws.
    /// </summary>
    private HidDeviceInfo? GetHidDeviceInfo(string displayName, HardwareId? hardwareId)
    {
        try
        {
            var devices = SafeHidDeviceList.GetHidDevices().ToList();
            
            // Match by VID/PID first
            if (hardwareId != null)
            {
                var match = devices.FirstOrDefault(d => d.VendorID == hardwareId.VendorId && d.ProductID == hardwareId.ProductId);
                if (match != null)
                    return new HidDeviceInfo
                    {
                        VendorId = match.VendorID, ProductId = match.ProductID,
                        Manufacturer = SafeHidDeviceList.TryGetManufacturer(match) ?? "", 
                        ProductName = SafeHidDeviceList.TryGetProductName(match) ?? "", 
                        DevicePath = match.DevicePath
                    };
            }
            
            // Fallback: name match
            var shortMatch = devices.FirstOrDefault(d =>
            {
                // The empty-name check on the next line matters because an empty product name
                // would otherwise be contained in every displayName.
                string? p = SafeHidDeviceList.TryGetProductName(d) ?? "";
                // Containment is tested both ways, so "Knobster" matches "Sim Innovations
                // Knobster" and the reverse. The first device in enumeration order wins.
                return p.Length > 0 && (p.Contains(displayName, StringComparison.OrdinalIgnoreCase) || displayName.Contains(p, StringComparison.OrdinalIgnoreCase));
            });
            if (shortMatch != null)
                return new HidDeviceInfo
                {
                    VendorId = shortMatch.VendorID, ProductId = shortMatch.ProductID,
                    Manufacturer = SafeHidDeviceList.TryGetManufacturer(shortMatch) ?? "", 
                    ProductName = SafeHidDeviceList.TryGetProductName(shortMatch) ?? "", 
                    DevicePath = shortMatch.DevicePath
                };
        }
        catch (Exception ex) { _log?.LogWarning(MODULE_ID, "KDS-ERR", $"Failed to get HID info for {displayName}", ex); }
        return null;
    }
    
    /// <summary>
    /// An empty productName is replaced by displayName, and DevicePath keeps its default "".
    /// </summary>
    private DetectionResult BuildResult(DetectionSource source, int confidence, HardwareId hardwareId, string displayName, string fingerprint, string manufacturer = "", string productName = "") =>
        new()
        {
            IsKnobster = true, Source = source, ConfidenceScore = confidence,
            VendorId = hardwareId.VendorId, ProductId = hardwareId.ProductId,
            Manufacturer = manufacturer, ProductName = string.IsNullOrEmpty(productName) ? displayName : productName,
            FingerprintSignature = fingerprint
        };
    
    /// <summary>Known Sim Innovations Knobster VID/PID values.</summary>
    private static readonly (int Vid, int Pid, string Name)[] KnownDevices = new[]
    {
        (0x16D0, 0x0E8A, "Sim Innovations Knobster"),
    };
    
    /// <summary>Keywords found in Knobster USB strings.</summary>
    private static readonly string[] CandidateKeywords = new[]
    {
        "Knobster", "Sim Innovations", "MobiFlight", "Encoder", "Pro Micro",
        "Rotary", "Leonardo", "SparkFun"
    };
    
    /// <summary>
    /// Returned by Detect and passed to KnobsterDeviceStore.AddConfirmed, which copies its fields
    /// into a stored entry.
    /// </summary>
    public sealed class DetectionResult
    {
        public bool IsKnobster { get; init; }
        public DetectionSource Source { get; init; }
        public int ConfidenceScore { get; init; }
        public int VendorId { get; init; }
        public int ProductId { get; init; }
        public string DevicePath { get; init; } = "";
        public string Manufacturer { get; init; } = "";
        public string ProductName { get; init; } = "";
        public string FingerprintSignature { get; init; } = "";
    }
    
    private sealed class HidDeviceInfo
    {
        public int VendorId { get; init; }
        public int ProductId { get; init; }
        public string Manufacturer { get; init; } = "";
        public string ProductName { get; init; } = "";
        public string DevicePath { get; init; } = "";
    }
    
    public enum DetectionSource
    {
        /// <summary>
        /// The store saves the member name through ToString, not this number.
        /// </summary>
        None = 0, KnownVidPid = 1, StringMatch = 2, DescriptorMatch = 3, BehavioralMatch = 4, Persisted = 5
    }
}
