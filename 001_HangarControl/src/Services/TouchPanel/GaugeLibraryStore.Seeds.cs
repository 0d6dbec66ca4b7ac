/*
 * Assembles the built-in gauge list and provides the helpers around it. GetBuiltInGauges joins the
 * basic, Cessna and panel seeds, then appends the FIP seeds. PanelGauge derives its inputs by
 * scanning markup for quoted setter names. GetSettings reads the settings a gauge's manifest
 * declares. WithSettings merges those defaults with the widget's values into a window.HC_SETTINGS
 * script, and SettingsQuery encodes the same values for the gauge URL. GenerateCircularHtml and
 * GenerateBarHtml emit SVG plus a script that defines window[setter], which is the name each basic
 * seed's input points at.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Services.TouchPanel;

/// <summary>The seed list of the built-in gauges, gauge settings and the library's shared state.</summary>
public static partial class GaugeLibraryStore
{
    // Read through HcLog, which App attaches the same logger to, so the library loads no WPF type.
    private static ILogService? _log => HcLog.Logger;

    /// <summary>
    /// Writes camelCase, indented JSON that omits null properties, and reads property names
    /// regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static readonly object _presetGate = new();
    private static readonly object _userManifestGate = new();
    /// <summary>
    /// Keys compare case-insensitively, so two gauge ids that differ only in case share one cache
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, UserManifestCacheEntry> _userManifestCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan UserManifestRecheck = TimeSpan.FromSeconds(2);

    private sealed class UserManifestCacheEntry
    {
        public DateTime WriteTimeUtc;
        public DateTime CheckedUtc;
        public List<GaugeInput>? Inputs;
    }

    /// <summary>The FIP gauges in the order the FIP page picker offers them.</summary>
    public static readonly string[] FipGaugeIds =
    {
        "fip-airspeed", "fip-attitude", "fip-altimeter", "fip-turn-coordinator", "fip-heading", "fip-vsi",
        "fip-electronic-attitude", "fip-engine",
        "fip-wb-airspeed", "fip-wb-attitude", "fip-wb-altimeter", "fip-wb-turn-bank", "fip-wb-dg", "fip-wb-vsi",
        "fip-wb-engine", "fip-heli-rpm", "fip-heli-hover", "fip-twin-mp-rpm", "fip-twin-engine", "fip-g-meter",
        "fip-aoa", "fip-wind", "fip-clock", "fip-fuel-calc",
    };

    /// <summary>The classic six: airspeed, attitude, altimeter over turn coordinator, heading, VSI.</summary>
    public static readonly string[] FipSixPackIds =
        { "fip-airspeed", "fip-attitude", "fip-altimeter", "fip-turn-coordinator", "fip-heading", "fip-vsi" };

    /// <summary>
    /// Lists the same six positions as FipSixPackIds, using the warbird faces; turn-bank and dg
    /// stand where the turn coordinator and heading are.
    /// </summary>
    public static readonly string[] FipWarbirdSixPackIds =
        { "fip-wb-airspeed", "fip-wb-attitude", "fip-wb-altimeter", "fip-wb-turn-bank", "fip-wb-dg", "fip-wb-vsi" };

    /// <summary>Every built-in gauge, in the order the library lists them.</summary>
    private static List<GaugeSeed> GetBuiltInGauges()
    {
        // Each custom seed's input Setter must match the function its markup defines on window.
        // For example, the tachometer markup defines setTach8.
        var seeds = new List<GaugeSeed>
        {
            BasicCircularGauge("airspeed", "Airspeed", "Basic", "setAirspeed", "AIRSPEED INDICATED", "knots", 0, 200),
            BasicCircularGauge("altimeter", "Altimeter", "Basic", "setAltitude", "INDICATED ALTITUDE", "feet", 0, 20000),
            BasicCircularGauge("heading", "Heading", "Basic", "setHeading", "HEADING INDICATOR", "degrees", 0, 360),
            BasicCircularGauge("vsi", "Vertical Speed", "Basic", "setVerticalSpeed", "VERTICAL SPEED", "feet per minute", -2000, 2000),
            BasicCircularGauge("rpm", "RPM", "Basic", "setRpm", "GENERAL ENG RPM:1", "rpm", 0, 3000),
            BasicBarGauge("fuel", "Fuel", "Basic", "setFuel", "FUEL TOTAL QUANTITY", "gallons", 0, 100),
            BasicBarGauge("throttle", "Throttle", "Basic", "setThrottle", "GENERAL ENG THROTTLE LEVER POSITION:1", "percent", 0, 100),
            CustomGauge("c172-tach", "C172 Tachometer", "Cessna 172", "Tachometer with Hobbs meter", C172TachHtml(),
                [new GaugeInput { Setter = "setTach8", Label = "RPM", VarType = "simvar", Variable = "GENERAL ENG RPM:1", Units = "rpm", Min = 0, Max = 3000 }]),
            CustomGauge("c172-vsi", "C172 Vertical Speed", "Cessna 172", "Vertical speed indicator", C172VsiHtml(),
                [new GaugeInput { Setter = "setVsi4", Label = "Vertical Speed", VarType = "simvar", Variable = "VERTICAL SPEED", Units = "feet per minute", Min = -2000, Max = 2000 }]),
            PanelGauge("c172-electrical", "C172 Electrical Panel", "Cessna 172", C172ElectricalPanelHtml()),
            PanelGauge("g1000-pfd", "G1000 PFD Bezel", "Avionics", G1000PfdHtml()),
            PanelGauge("gns530", "GNS530", "Avionics", Gns530Html()),
            PanelGauge("gns430", "GNS430", "Avionics", Gns430Html()),
            PanelGauge("gtn750", "GTN750", "Avionics", Gtn750Html()),
            PanelGauge("b737-mcdu", "737 MCDU", "Avionics", B737McduHtml()),
            PanelGauge("a10c-cdu", "A-10C CDU", "DCS", A10cCduHtml()),
            PanelGauge("a10c-mfcd", "A-10C MFCD", "DCS", A10cMfcdHtml()),
            PanelGauge("a10c-ufc", "A-10C UFC", "DCS", A10cUfcHtml()),
            PanelGauge("fa18c-ufc", "F/A-18C UFC", "DCS", Fa18cUfcHtml()),
        };
        // The FIP seeds are appended after the inline list, so they come last in library order.
        seeds.AddRange(FipGauges());
        seeds.AddRange(FipMoreGauges());
        return seeds;
    }

    /// <summary>
    /// A bezel or switch panel: one input per setter name its page uses, both the window setters it
    /// shows values through and the names its controls write. The user binds each in the widget editor.
    /// </summary>
    private static GaugeSeed PanelGauge(string id, string name, string category, string html)
    {
        // Starts from whatever setters DetectSetterFunctions returns, then adds any further names
        // found only as quoted strings.
        var inputs = DetectSetterFunctions(html);
        // Matches 'set' or "set" followed by a capital letter inside quotes. So 'setComFreq'
        // matches, but 'settings' does not because a lowercase letter follows "set".
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(html, @"['""](set[A-Z]\w*)['""]"))
        {
            string setter = m.Groups[1].Value;
            // The comparison ignores case, so a name that appears many times in the markup, or one
            // already detected, yields a single input.
            if (inputs.Any(i => string.Equals(i.Setter, setter, StringComparison.OrdinalIgnoreCase))) continue;
            // Drops "set" and puts a space before each capital, so setComFreq becomes "Com Freq".
            // VarType and Variable are left unset for the user to bind.
            inputs.Add(new GaugeInput { Setter = setter, Label = System.Text.RegularExpressions.Regex.Replace(setter.Substring(3), "([A-Z])", " $1").Trim() });
        }
        return CustomGauge(id, name, category, null, html, inputs);
    }

    private static GaugeSeed Configurable(GaugeSeed seed, List<GaugeSetting>? settings = null)
    {
        // A null list becomes an empty one. The seed passed in is changed in place and returned.
        seed.Settings = settings ?? new List<GaugeSetting>();
        return seed;
    }

    private static GaugeSetting Num(string group, string key, string label, double def, double min, double max, double step, string? hint = null) =>
        new() { Group = group, Key = key, Label = label, Default = def, Min = min, Max = max, Step = step, Hint = hint };

    /// <summary>
    /// The value is an index into options, so three options give a range of 0..2 in steps of 1.
    /// </summary>
    private static GaugeSetting Pick(string group, string key, string label, double def, List<string> options) =>
        new() { Group = group, Key = key, Label = label, Default = def, Min = 0, Max = options.Count - 1, Step = 1, Options = options };

    /// <summary>The settings a gauge declares; empty when it has none or is unknown.</summary>
    public static List<GaugeSetting> GetSettings(string? gaugeId) =>
        string.IsNullOrEmpty(gaugeId) ? new List<GaugeSetting>() : GetManifest(gaugeId)?.Settings ?? new List<GaugeSetting>();

    /// <summary>
    /// Puts window.HC_SETTINGS in front of the gauge page: each declared setting's default,
    /// replaced by the widget's own value where it has one.
    /// </summary>
    public static string WithSettings(string html, string? gaugeId, IDictionary<string, double>? settings)
    {
        // Keys are case-sensitive here, unlike the manifest cache.
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        // Declared defaults go in first. A setting with a null or empty key is skipped.
        foreach (var s in GetSettings(gaugeId))
            if (!string.IsNullOrEmpty(s.Key)) values[s.Key] = s.Default;
        // Widget values overwrite defaults with the same key and add any keys that were not
        // declared.
        if (settings != null)
            foreach (var kv in settings) values[kv.Key] = kv.Value;
        // With no defaults and no widget values, the page is returned untouched.
        if (values.Count == 0) return html;
        // The script is prepended so the values exist before the gauge's own scripts run.
        // Serializing without options keeps the keys as given.
        return "<script>window.HC_SETTINGS=" + JsonSerializer.Serialize(values) + ";</script>\n" + html;
    }

    /// <summary>The widget's settings as a URL query for /gauge/{id}, or "" when it has none.</summary>
    public static string SettingsQuery(IDictionary<string, double>? settings)
    {
        // A null or empty dictionary gives "", so callers can append the result to a path
        // unconditionally.
        if (settings == null || settings.Count == 0) return "";
        // Keys are URL-escaped. Values use "R" with the invariant culture, so 0.5 is always
        // written as "0.5" and never "0,5", giving "?brightness=0.5".
        return "?" + string.Join("&", settings.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + kv.Value.ToString("R", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// A null VarType counts as "simvar" and a null Variable as "". The setter, type and variable
    /// must all match, ignoring case.
    /// </summary>
    private static bool HasMatch(List<GaugeInput>? inputs, string setter, string varType, string variable) =>
        inputs != null && inputs.Any(i =>
            string.Equals(i.Setter, setter, StringComparison.OrdinalIgnoreCase)
            && string.Equals(i.VarType ?? "simvar", varType, StringComparison.OrdinalIgnoreCase)
            && string.Equals(i.Variable ?? "", variable, StringComparison.OrdinalIgnoreCase));

    /// <summary>A round dial from min to max over 270 degrees, moved by window[setter].</summary>
    private static string GenerateCircularHtml(string id, string name, string setter, double min, double max)
    {
        var sb = new StringBuilder();
        sb.Append("<svg id='").Append(id).Append("' viewBox='0 0 200 200' width='100%' height='100%'>\n");
        sb.Append("<circle cx='100' cy='100' r='95' fill='#111' stroke='#444' stroke-width='4'/>\n");
        for (int i = 0; i <= 10; i++)
        {
            // Eleven ticks spaced 27 degrees apart, running from -135 to +135 for 270 degrees in
            // all. With sine for x and minus cosine for y, 0 points straight up and angles grow
            // clockwise.
            double a = (-135 + i * 27) * Math.PI / 180;
            double x1 = 100 + Math.Sin(a) * 80, y1 = 100 - Math.Cos(a) * 80, x2 = 100 + Math.Sin(a) * 92, y2 = 100 - Math.Cos(a) * 92;
            sb.Append("<line x1='").Append(BasicNum(Math.Round(x1, 2))).Append("' y1='").Append(BasicNum(Math.Round(y1, 2)))
              .Append("' x2='").Append(BasicNum(Math.Round(x2, 2))).Append("' y2='").Append(BasicNum(Math.Round(y2, 2)))
              .Append("' stroke='#fff' stroke-width='2'/>\n");
            // Only even ticks get a number, giving six labels. For 0..200 these are 0, 40, 80,
            // 120, 160 and 200.
            if (i % 2 == 0)
            {
                double v = min + (max - min) * i / 10;
                sb.Append("<text x='").Append(BasicNum(Math.Round(100 + Math.Sin(a) * 66, 2))).Append("' y='").Append(BasicNum(Math.Round(100 - Math.Cos(a) * 66, 2)))
                  .Append("' fill='#ccc' font-size='11' text-anchor='middle' dominant-baseline='central'>").Append(BasicNum(Math.Round(v, 1))).Append("</text>\n");
            }
        }
        sb.Append("<text x='100' y='140' fill='#8a929c' font-size='12' text-anchor='middle'>").Append(System.Net.WebUtility.HtmlEncode(name)).Append("</text>\n");
        sb.Append("<text id='").Append(id).Append("-v' x='100' y='160' fill='#fff' font-size='14' text-anchor='middle'>---</text>\n");
        // The needle starts rotated -135 degrees, the minimum position, until the setter is first
        // called.
        sb.Append("<line id='").Append(id).Append("-n' x1='100' y1='100' x2='100' y2='22' stroke='#f80' stroke-width='3' transform='rotate(-135,100,100)'/>\n");
        sb.Append("<circle cx='100' cy='100' r='6' fill='#333'/>\n</svg>\n");
        sb.Append("<script>(function(){var MIN=").Append(BasicNum(min)).Append(",MAX=").Append(BasicNum(max)).Append(";\n");
        sb.Append("var n=document.getElementById('").Append(id).Append("-n'),t=document.getElementById('").Append(id).Append("-v');\n");
        // A non-numeric input is ignored. The needle fraction is clamped, but the text shows the
        // unclamped rounded value. For airspeed 100 on 0..200, f = 0.5 and the rotation is 0,
        // pointing straight up.
        sb.Append("window.").Append(setter).Append("=function(v){v=+v;if(!isFinite(v))return;var f=Math.max(0,Math.min(1,(v-MIN)/(MAX-MIN)));")
          .Append("n.setAttribute('transform','rotate('+(-135+f*270)+',100,100)');t.textContent=Math.round(v);};\n})();</script>");
        return sb.ToString();
    }

    /// <summary>A horizontal bar from min to max, filled by window[setter].</summary>
    private static string GenerateBarHtml(string id, string name, string setter, double min, double max)
    {
        var sb = new StringBuilder();
        sb.Append("<svg id='").Append(id).Append("' viewBox='0 0 240 80' width='100%' height='100%'>\n");
        sb.Append("<rect x='0' y='0' width='240' height='80' rx='6' fill='#111'/>\n");
        sb.Append("<text x='10' y='20' fill='#8a929c' font-size='13'>").Append(System.Net.WebUtility.HtmlEncode(name)).Append("</text>\n");
        sb.Append("<text id='").Append(id).Append("-v' x='230' y='20' fill='#fff' font-size='13' text-anchor='end'>---</text>\n");
        sb.Append("<rect x='10' y='34' width='220' height='22' rx='3' fill='#222' stroke='#444'/>\n");
        // The fill starts at zero width, one unit inside the 220-wide track.
        sb.Append("<rect id='").Append(id).Append("-b' x='11' y='35' width='0' height='20' rx='2' fill='#1fc64a'/>\n");
        sb.Append("<text x='10' y='72' fill='#aaa' font-size='10'>").Append(BasicNum(min)).Append("</text>\n");
        sb.Append("<text x='230' y='72' fill='#aaa' font-size='10' text-anchor='end'>").Append(BasicNum(max)).Append("</text>\n</svg>\n");
        sb.Append("<script>(function(){var MIN=").Append(BasicNum(min)).Append(",MAX=").Append(BasicNum(max)).Append(";\n");
        sb.Append("var b=document.getElementById('").Append(id).Append("-b'),t=document.getElementById('").Append(id).Append("-v');\n");
        // 218 is the track's inner width. For example, 25 on a 0..100 bar gives width 54.5, and
        // 150 clamps to 218 while the text still reads 150.
        sb.Append("window.").Append(setter).Append("=function(v){v=+v;if(!isFinite(v))return;var f=Math.max(0,Math.min(1,(v-MIN)/(MAX-MIN)));")
          .Append("b.setAttribute('width',(f*218).toFixed(1));t.textContent=Math.round(v);};\n})();</script>");
        return sb.ToString();
    }
}
