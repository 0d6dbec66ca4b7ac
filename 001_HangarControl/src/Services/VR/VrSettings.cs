using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HangarControl.Services.VR;

/// <summary>
/// Where one panel sits in the cockpit, saved in %APPDATA%\HangarControl\vr.json. Clamped on every load so a hand
/// edited file can never store something impossible: opacity 20 to 100, size 256 to 2048 pixels, the two offsets
/// plus distance bounded, tilt and turn kept inside their meaningful ranges, and non-finite values replaced with
/// safe defaults.
/// </summary>
public sealed class VrPanelSettings
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("visible")] public bool Visible { get; set; } = true;
    [JsonPropertyName("eye")] public int Eye { get; set; }            // 0 both, 1 left, 2 right
    [JsonPropertyName("anchor")] public int Anchor { get; set; }      // 0 or 1
    [JsonPropertyName("width")] public float WidthMeters { get; set; } = 0.4f;
    [JsonPropertyName("x")] public float OffsetX { get; set; }
    [JsonPropertyName("y")] public float OffsetY { get; set; } = -0.18f;
    [JsonPropertyName("distance")] public float Distance { get; set; } = 0.7f;
    [JsonPropertyName("tilt")] public float TiltDeg { get; set; }
    [JsonPropertyName("turn")] public float TurnDeg { get; set; }
    [JsonPropertyName("rotate")] public float RotateDeg { get; set; }
    [JsonPropertyName("opacity")] public int Opacity { get; set; } = 100;
    [JsonPropertyName("size")] public int SizePx { get; set; } = 1024;
    [JsonPropertyName("interactive")] public bool Interactive { get; set; } = true;

    /// <summary>
    /// Every property is a bool, int or float, so the shallow MemberwiseClone already gives a fully
    /// independent copy.
    /// </summary>
    public VrPanelSettings Clone() => (VrPanelSettings)MemberwiseClone();

    /// <summary>Clamps every field into its allowed range. Non-finite floats (a NaN or Infinity a hand edited file can carry) are replaced with a safe default first.</summary>
    public void Clamp()
    {
        WidthMeters = Fix(WidthMeters, 0.4f, 0.05f, 2.0f);
        OffsetX = Fix(OffsetX, 0f, -2f, 2f);
        // A non-finite OffsetY falls back to 0, not to the -0.18 a new panel starts with.
        OffsetY = Fix(OffsetY, 0f, -2f, 2f);
        // Only an Anchor of exactly 1 lets Distance go as low as -1 metre; any other value keeps
        // it at 0.15 or more.
        Distance = Fix(Distance, 0.7f, Anchor == 1 ? -1f : 0.15f, 3f);
        TiltDeg = Fix(TiltDeg, 0f, -90f, 90f);
        TurnDeg = Fix(TurnDeg, 0f, -180f, 180f);
        RotateDeg = Fix(RotateDeg, 0f, -180f, 180f);
        Opacity = Math.Clamp(Opacity, 20, 100);
        SizePx = Math.Clamp(SizePx, 256, 2048);
        Eye = Math.Clamp(Eye, 0, 2);
        Anchor = Math.Clamp(Anchor, 0, 1);
    }

    /// <summary>Finite values clamp normally; NaN and Infinity fall back to the given default.</summary>
    private static float Fix(float v, float fallback, float lo, float hi)
        => float.IsFinite(v) ? Math.Clamp(v, lo, hi) : fallback;

    /// <summary>Width and height in pixels for an aspect ratio preserving shot of the given canvas: SizePx is the longer side, the other one follows the shape.</summary>
    public (int w, int h) FrameSize(int canvasW, int canvasH)
    {
        // A zero or negative canvas side yields a square of SizePx as stored, without the clamp
        // below.
        if (canvasW <= 0 || canvasH <= 0) { return (SizePx, SizePx); }
        // Clamped again here because SizePx can be set after the last Clamp.
        int longer = Math.Clamp(SizePx, 256, 2048);
        // A square canvas takes this branch too. Example: SizePx 1024 on a 1920 by 1080 canvas
        // gives 1024 by 576. The short side never drops below 16, so 2048 on a 4000 by 10 canvas
        // gives 2048 by 16 rather than 5.
        return canvasW >= canvasH
            ? (longer, Math.Max(16, (int)Math.Round(longer * (double)canvasH / canvasW)))
            : (Math.Max(16, (int)Math.Round(longer * (double)canvasW / canvasH)), longer);
    }

    /// <summary>
    /// Puts this panel's placement back to a named spot. Returns false for an unknown name. Only position,
    /// distance and rotation move, except for the knee spots, which also narrow the panel.
    /// </summary>
    public bool Spot(string name)
    {
        void Level() { TiltDeg = 0f; TurnDeg = 0f; RotateDeg = 0f; }
        // The turn sign is opposite to the side, so the left knee gets +12 degrees and the right
        // knee -12.
        void Knee(float side) { Anchor = 1; OffsetX = side; OffsetY = -0.42f; Distance = 0.30f; WidthMeters = 0.22f; TiltDeg = 50f; TurnDeg = side < 0 ? 12f : -12f; RotateDeg = 0f; }

        switch (name)
        {
            case "straightAhead":
                Anchor = 0; OffsetX = 0f; OffsetY = 0f; Distance = 0.70f; Level(); return true;
            case "lowerCorner":
                // Shifts toward the eye that shows the panel: +0.12 for the right eye, -0.12 for
                // the left, centred for both eyes.
                Anchor = 0; OffsetX = Eye == 2 ? 0.12f : Eye == 1 ? -0.12f : 0f; OffsetY = -0.15f; Distance = 0.70f; Level(); return true;
            case "leftKnee": Knee(-0.17f); return true;
            case "rightKnee": Knee(0.17f); return true;
            case "belowInstruments":
                Anchor = 1; OffsetX = 0f; OffsetY = -0.32f; Distance = 0.55f; TiltDeg = 20f; TurnDeg = 0f; RotateDeg = 0f; return true;
            case "leftSide":
                Anchor = 1; OffsetX = -0.45f; OffsetY = -0.05f; Distance = 0.45f; TiltDeg = 0f; TurnDeg = -35f; RotateDeg = 0f; return true;
            case "rightSide":
                Anchor = 1; OffsetX = 0.45f; OffsetY = -0.05f; Distance = 0.45f; TiltDeg = 0f; TurnDeg = 35f; RotateDeg = 0f; return true;
            case "level":
                // Level keeps position, distance, anchor and width; only the three angles reset.
                Level(); return true;
            default:
                return false;
        }
    }
}

/// <summary>
/// The VR section of Settings: whether VR is enabled at all, the controller and cursor switches, the pointer hand,
/// cursor size and reach, and one placement per panel. Saved in %APPDATA%\HangarControl\vr.json and clamped on
/// every load. A missing file, or one that stops parsing, is simply defaults, so VR stays off until the player
/// turns it on.
/// </summary>
public sealed class VrSettings
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("controllers")] public bool Controllers { get; set; } = true;
    [JsonPropertyName("cursor")] public bool Cursor { get; set; } = true;
    [JsonPropertyName("hands")] public int PointerHands { get; set; }                     // 0 to 2
    [JsonPropertyName("blockSimInput")] public bool BlockSimInput { get; set; } = true;
    [JsonPropertyName("grabMoves")] public bool GrabMoves { get; set; } = true;
    [JsonPropertyName("cursorMm")] public int CursorMm { get; set; } = 12;                // cursor diameter, 4–50 mm
    [JsonPropertyName("reach")] public float ReachMeters { get; set; } = 2.0f;            // ray reach, 0.3–10 metres
    [JsonPropertyName("showAll")] public bool ShowAll { get; set; } = true;
    [JsonPropertyName("panels")] public Dictionary<Guid, VrPanelSettings> Panels { get; set; } = new();

    public void Clamp()
    {
        PointerHands = Math.Clamp(PointerHands, 0, 2);
        CursorMm = Math.Clamp(CursorMm, 4, 50);
        ReachMeters = float.IsFinite(ReachMeters) ? Math.Clamp(ReachMeters, 0.3f, 10f) : 2.0f;
        foreach (var p in Panels.Values) { p.Clamp(); }
    }

    /// <summary>A panel's settings, created at defaults on first use so every known panel always has a row to edit.</summary>
    public VrPanelSettings Panel(Guid id)
    {
        // This adds the row as a side effect, so the next Save writes it even if nothing was
        // edited.
        if (!Panels.TryGetValue(id, out var p)) { p = new VrPanelSettings(); Panels[id] = p; }
        return p;
    }

    public static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HangarControl", "vr.json");

    public static VrSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Default options apply here. Property names must match the JsonPropertyName
                // spellings exactly, and keys absent from the file keep their initializer
                // defaults. A file holding just null yields null and falls through to defaults.
                var loaded = JsonSerializer.Deserialize<VrSettings>(File.ReadAllText(FilePath));
                // Save does not clamp; the range rules are applied to what is read here.
                if (loaded is not null) { loaded.Clamp(); return loaded; }
            }
        }
        catch (Exception ex) { App.Logger?.LogError("VrSettings", "VRS-E001", "VR settings could not be read", ex); }
        // Load never writes the file, so an unreadable one stays on disk until Save overwrites it.
        return new VrSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(this, FileJson));
        }
        catch (Exception ex) { App.Logger?.LogError("VrSettings", "VRS-E002", "VR settings could not be saved", ex); }
    }

    /// <summary>
    /// Indented output keeps the file readable for hand edits, which Load then clamps.
    /// </summary>
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };
}
