/*
 * Manages each gauge's saved user binding presets, builds manifests for built-in gauge seeds,
 * cleans and inspects gauge HTML, and works out a gauge's natural size. User presets are read from
 * the file named by PresetFile(gaugeId) and cached in _presetCache under _presetGate. Public
 * preset methods take that lock and go through LoadPresets_NoLock. Saves and deletes rewrite the
 * whole list, then either keep the cache entry or drop it. Seed manifests resolve a selected set's
 * inputs from seed variants first and then from user presets. The tail generates self-contained
 * SVG-plus-script HTML for round instrument gauges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// Gauge library: built-in gauge seeds, named user binding sets per gauge and gauge sizing.
/// A gauge is a folder holding manifest.json and gauge.html.
/// </summary>
public static partial class GaugeLibraryStore
{
    /// <summary>
    /// Callers must hold _presetGate. The returned list is the cached instance, not a copy. A
    /// missing file caches an empty list; a read or parse failure returns an empty list without
    /// caching it. Once cached, the file is not read again until the entry is removed from the cache.
    /// </summary>
    private static List<GaugeUserPreset> LoadPresets_NoLock(string gaugeId)
    {
        // Cache keys ignore case, so "ASI" and "asi" share one preset list.
        _presetCache ??= new Dictionary<string, List<GaugeUserPreset>>(StringComparer.OrdinalIgnoreCase);
        // A cache hit returns the very list object that SaveUserPreset and DeleteUserPreset later
        // change in place.
        if (_presetCache.TryGetValue(gaugeId, out var cached))
            return cached;
        var list = new List<GaugeUserPreset>();
        try
        {
            string file = PresetFile(gaugeId);
            // With no file the empty list is still cached below. A file holding JSON null also
            // becomes an empty list.
            if (File.Exists(file))
                list = JsonSerializer.Deserialize<List<GaugeUserPreset>>(File.ReadAllText(file), Json) ?? new List<GaugeUserPreset>();
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "GLS-W300", $"Could not read presets for {gaugeId}: {ex.Message}");
            // This result is not cached, so the next call tries the file again. SaveUserPreset
            // uses the missing cache entry to tell that loading failed.
            return new List<GaugeUserPreset>();
        }
        _presetCache[gaugeId] = list;
        return list;
    }

    public static List<string> ListUserPresetNames(string gaugeId)
    {
        // A null or empty id returns an empty list without taking the lock.
        if (string.IsNullOrEmpty(gaugeId))
            return new List<string>();
        // Presets with blank names stay stored but are left out of the names returned here.
        lock (_presetGate)
            return LoadPresets_NoLock(gaugeId).Select(p => p.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
    }
    public static List<GaugeInput>? GetUserPreset(string gaugeId, string name)
    {
        if (string.IsNullOrEmpty(gaugeId) || string.IsNullOrWhiteSpace(name))
            return null;
        // Matching ignores case and takes the first preset with that name. The result is null when
        // none matches.
        lock (_presetGate)
            return LoadPresets_NoLock(gaugeId).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Inputs;
    }

    /// <summary>True if <paramref name="name"/> is a saved user preset (not a built-in set).</summary>
    public static bool IsUserPreset(string gaugeId, string name)
    {
        if (string.IsNullOrEmpty(gaugeId) || string.IsNullOrWhiteSpace(name)) return false;
        // The default set name and every seed variant name are reserved. A saved preset carrying
        // one of those names is therefore never reported as a user preset.
        var seed = GetBuiltInSeed(gaugeId);
        if (seed != null)
        {
            if (string.Equals(name, DefaultSetName(seed), StringComparison.OrdinalIgnoreCase)) return false;
            if (seed.Variants != null && seed.Variants.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))) return false;
        }
        // GetUserPreset takes _presetGate itself, so nothing here holds the lock across the
        // built-in checks.
        return GetUserPreset(gaugeId, name) != null;
    }

    public static bool SaveUserPreset(string gaugeId, string name, List<GaugeInput> inputs)
    {
        if (string.IsNullOrEmpty(gaugeId) || string.IsNullOrWhiteSpace(name)) return false;
        // Trimming comes before the reserved-name checks, so " Default " is rejected too. Stored
        // names never carry outer spaces.
        name = name.Trim();
        var seed = GetBuiltInSeed(gaugeId);
        if (seed != null)
        {
            if (string.Equals(name, DefaultSetName(seed), StringComparison.OrdinalIgnoreCase)) return false;
            if (seed.Variants != null && seed.Variants.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))) return false;
        }

        // Lock spans the whole read-modify-write: two saves for the same gauge used to both
        // load the list, both write the full list back, and the second overwrote the first.
        lock (_presetGate)
        {
            var list = LoadPresets_NoLock(gaugeId);
            // When the file exists but can't be read or parsed, loading returns an uncached empty
            // list. Refusing here keeps the save from replacing that file with a list holding only
            // the new preset.
            if (_presetCache?.ContainsKey(gaugeId) != true)
                return false;
            // Saving under an existing name replaces that preset, matching case-insensitively, and
            // the new entry goes to the end of the list.
            list.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            // A null inputs list is stored as an empty one, so reads never hand back null Inputs
            // for a saved preset.
            list.Add(new GaugeUserPreset { Name = name, Inputs = inputs ?? new List<GaugeInput>() });
            try
            {
                // The whole list is serialized and written over the file each time. The file is
                // not appended to.
                File.WriteAllText(PresetFile(gaugeId), JsonSerializer.Serialize(list, Json));
                _presetCache[gaugeId] = list;
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "GLS-E300", $"Could not save preset '{name}' for {gaugeId}", ex);
                // The cached list was already changed in place before the write threw, so it no
                // longer matches what is on disk.
                _presetCache?.Remove(gaugeId); // force a clean reread next time
                return false;
            }
        }
    }

    public static void DeleteUserPreset(string gaugeId, string name)
    {
        if (string.IsNullOrEmpty(gaugeId) || string.IsNullOrWhiteSpace(name)) return;
        lock (_presetGate)
        {
            var list = LoadPresets_NoLock(gaugeId);
            // Nothing matched means no write. After a failed load the list is empty, so a delete
            // then leaves the file untouched.
            if (list.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) == 0) return;
            try
            {
                File.WriteAllText(PresetFile(gaugeId), JsonSerializer.Serialize(list, Json));
                _presetCache[gaugeId] = list;
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "GLS-E301", $"Could not delete preset '{name}' for {gaugeId}", ex);
                _presetCache?.Remove(gaugeId); // force a clean reread next time
            }
        }
    }

    /// <summary>
    /// Lookup order is fixed. An empty name or the default set name gives seed.Inputs. Next comes a
    /// seed variant with at least one input, then a user preset with at least one input. A seed
    /// variant whose inputs are empty falls through to a user preset of the same name. Anything
    /// else logs a warning and gets a new empty list.
    /// </summary>
    private static List<GaugeInput> ResolveVariantInputs(GaugeSeed seed, string? variant)
    {
        if (string.IsNullOrEmpty(variant))
            return seed.Inputs;
        if (string.Equals(variant, DefaultSetName(seed), StringComparison.OrdinalIgnoreCase))
            return seed.Inputs;
        if (seed.Variants is { Count: > 0 })
        {
            var preset = seed.Variants.FirstOrDefault(x => string.Equals(x.Name, variant, StringComparison.OrdinalIgnoreCase));
            if (preset?.Inputs is { Count: > 0 })
                return preset.Inputs;
        }
        var user = GetUserPreset(seed.Id, variant);
        if (user is { Count: > 0 })
            return user;

        // The selected binding set no longer exists (preset deleted, id stale from an old
        // session). Falling back to seed.Inputs used to show the default set's bindings
        // while the variant dropdown displayed the stale selection, so the next save
        // persisted the default bindings under the old name. Warn and bind nothing instead.
        _log?.LogWarning(MODULE_ID, "GLS-W310",
            $"Gauge '{seed.Id}' references binding set '{variant}', which no longer exists. " +
            $"Leaving its inputs unbound. Re-select a preset on this widget.");
        return new List<GaugeInput>();
    }

    /// <summary>
    /// A seed without DefaultVariantName calls its base set "Default".
    /// </summary>
    private static string DefaultSetName(GaugeSeed seed) =>
        string.IsNullOrEmpty(seed.DefaultVariantName) ? "Default" : seed.DefaultVariantName;

    private static List<string> VariantNames(GaugeSeed seed)
    {
        var names = new List<string>();
        var userNames = ListUserPresetNames(seed.Id);
        // A seed with no variants and no user presets offers no choices at all. Otherwise the
        // default name comes first, then the seed variant names, then user names not already
        // listed, compared case-insensitively. For example, variants ["Cessna"] with user presets
        // ["Mine", "cessna"] give ["Default", "Cessna", "Mine"].
        if (seed.Variants is not { Count: > 0 } && userNames.Count == 0)
            return names;
        names.Add(DefaultSetName(seed));
        if (seed.Variants != null)
        {
            foreach (var p in seed.Variants)
            {
                if (!string.IsNullOrEmpty(p.Name))
                    names.Add(p.Name);
            }
        }

        foreach (var n in userNames)
        {
            if (!names.Contains(n, StringComparer.OrdinalIgnoreCase))
                names.Add(n);
        }

        return names;
    }

    /// <summary>
    /// No variant means the default set's inputs and a null Variant.
    /// </summary>
    private static GaugeManifest BuildSeedManifest(GaugeSeed seed) => BuildSeedManifest(seed, null);

    private static GaugeManifest BuildSeedManifest(GaugeSeed seed, string? variant)
    {
        // Inputs and Variants are recomputed from the current presets on every call. Settings
        // becomes null rather than an empty collection when the seed has none.
        return new GaugeManifest
        {
            Id = seed.Id,
            Name = seed.Name,
            Category = seed.Category,
            Author = "HangarControl",
            Description = seed.Description ?? $"Built-in {seed.Name} gauge",
            Inputs = ResolveVariantInputs(seed, variant),
            Variants = VariantNames(seed),
            Variant = variant,
            Settings = seed.Settings.Count > 0 ? seed.Settings : null
        };
    }

    private static void WriteSeedGauge(string gaugeDir, GaugeSeed seed)
    {
        // No variant is passed, so the written manifest always carries the default set's inputs.
        // Both files are overwritten if they already exist.
        var json = JsonSerializer.Serialize(BuildSeedManifest(seed), Json);
        File.WriteAllText(Path.Combine(gaugeDir, "manifest.json"), json);
        File.WriteAllText(Path.Combine(gaugeDir, "gauge.html"), seed.Html);
    }

    private static string ComputeContentHash(string content)
    {
        // The result is the SHA-256 of the UTF-8 bytes as uppercase hex. That is always 64
        // characters, and equal strings give equal hashes.
        using var sha256 = SHA256.Create();
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        byte[] hash = sha256.ComputeHash(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// The two div patterns use a .NET balancing group. Each nested opening div pushes a capture
    /// onto d and each closing div pops one. The (?(d)(?!)) test fails unless the count is back to
    /// zero, so a match ends at the div's own closing tag, not at the first inner one. The atomic
    /// group stops backtracking into partial matches. The class test is a substring check on
    /// double-quoted class values only, so a class such as "sliders" or "hinted" also matches.
    /// </summary>
    private static string StripControls(string html)
    {
        // Remove elements commonly used for demo/control UI rather than as gauge artwork:
        // - div blocks whose class mentions controls/ctrl/ctrls/debug/slider
        // - HTML range inputs (<input type="range">)
        // - hint divs (e.g. <div class="hint">...</div>)
        html = System.Text.RegularExpressions.Regex.Replace(
            html,
            "<div[^>]*class=\"[^\"]*(?:ctrl|controls|ctrls|debug|slider)[^\"]*\"[^>]*>(?>(?:<div\\b[^>]*>(?<d>)|</div>(?<-d>)|(?!</?div\\b)[\\s\\S])*)(?(d)(?!))</div>",
            "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Range inputs are removed wherever they sit, including outside any control div. The
        // quotes around range may be single or double.
        html = System.Text.RegularExpressions.Regex.Replace(
            html,
            "<input[^>]*type\\s*=\\s*[\"']range[\"'][^>]*/?>",
            "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
        );
        // Hint divs are removed last, after the control divs and range inputs.
        html = System.Text.RegularExpressions.Regex.Replace(
            html,
            "<div[^>]*class=\"[^\"]*hint[^\"]*\"[^>]*>(?>(?:<div\\b[^>]*>(?<d>)|</div>(?<-d>)|(?!</?div\\b)[\\s\\S])*)(?(d)(?!))</div>",
            "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
        );
        return html;
    }

    /// <summary>
    /// Each match of window.setX = function becomes one input, in document order, and duplicates
    /// are kept. The label drops the first three characters and puts a space before each capital.
    /// For example, window.setFuelFlow = function gives Setter "setFuelFlow" and Label "Fuel Flow".
    /// </summary>
    private static List<GaugeInput> DetectSetterFunctions(string html)
    {
        var inputs = new List<GaugeInput>();
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
            html,
            @"window\.(set\w+)\s*=\s*function",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
        ))
        {
            var setter = m.Groups[1].Value;
            var label = System.Text.RegularExpressions.Regex.Replace(setter.Substring(3), "([A-Z])", " $1").Trim();
            if (string.IsNullOrEmpty(label))
                label = setter;
            inputs.Add(new GaugeInput { Setter = setter, Label = label });
        }
        return inputs;
    }

    /// <summary>
    /// A Category of "Templates", in any case, is what separates templates from gauges. Both lists
    /// rescan ListAll on every call.
    /// </summary>
    public static List<GaugeManifest> ListGaugesOnly() =>
        ListAll().Where(g => !string.Equals(g.Category, "Templates", StringComparison.OrdinalIgnoreCase)).ToList();

    public static List<GaugeManifest> ListTemplates() =>
        ListAll().Where(g => string.Equals(g.Category, "Templates", StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Get the natural (unconstrained) size of a gauge from its SVG viewBox or width/height attributes.
    /// Returns (0,0) if unable to determine natural size.
    /// </summary>
    public static (double W, double H) GetGaugeNaturalSize(string gaugeId)
    {
        // Any exception is logged and ends as (0,0), the same result as finding no size.
        try
        {
            _log?.LogVerbose(MODULE_ID, "GLS-SIZE-DBG", $"GetGaugeNaturalSize called for '{gaugeId}'");

            // First check if the manifest has defaultWidth/defaultHeight
            var manifest = GetManifest(gaugeId);
            // Both manifest defaults must be positive. A single one is ignored, and HTML parsing
            // follows.
            if (manifest is not null && manifest.DefaultWidth > 0 && manifest.DefaultHeight > 0)
            {
                _log?.LogVerbose(MODULE_ID, "GLS-SIZE-MAN", $"Using manifest defaults: {manifest.DefaultWidth}x{manifest.DefaultHeight}");
                return (manifest.DefaultWidth, manifest.DefaultHeight);
            }

            // Fall back to HTML SVG parsing
            string html = GetGaugeHtml(gaugeId);
            _log?.LogVerbose(MODULE_ID, "GLS-SIZE-HTML", $"HTML length: {html?.Length ?? 0}, first 100: {(html?.Length > 100 ? html.Substring(0, 100) : html ?? "(null)")}");

            if (!string.IsNullOrEmpty(html))
            {
                // Try to extract viewBox first (e.g., viewBox="0 0 1440 960")
                var viewBoxMatch = System.Text.RegularExpressions.Regex.Match(html,
                    @"viewBox\s*=\s*[""']?\s*[\d.]+\s+[\d.]+\s+([\d.]+)\s+([\d.]+)");
                // Only the third and fourth viewBox numbers are used and the origin is skipped, so
                // viewBox="0 0 1440 960" gives (1440, 960). FIP gauges built by FipGaugeHtml give
                // (320, 240). The attribute name is matched case-sensitively, the numbers must be
                // unsigned, and the first viewBox in the HTML wins, even one on an inner element.
                if (viewBoxMatch.Success &&
                    double.TryParse(viewBoxMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vbW) &&
                    double.TryParse(viewBoxMatch.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double vbH) &&
                    vbW > 0 && vbH > 0)
                {
                    return (vbW, vbH);
                }

                // Fall back to width/height attributes on the svg element
                var widthMatch = System.Text.RegularExpressions.Regex.Match(html,
                    @"<svg[^>]*\bwidth\s*=\s*""?([\d.]+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                var heightMatch = System.Text.RegularExpressions.Regex.Match(html,
                    @"<svg[^>]*\bheight\s*=\s*""?([\d.]+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Width and height are matched separately, each from an svg tag that has it. A
                // percentage such as width="100%" reads as 100, because the digits stop before the
                // percent sign.
                if (widthMatch.Success && heightMatch.Success &&
                    double.TryParse(widthMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double w) &&
                    double.TryParse(heightMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double h) &&
                    w > 0 && h > 0)
                {
                    return (w, h);
                }
            }
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "GLS-SIZE", $"Failed to get natural size for gauge {gaugeId}: {ex.Message}");
        }

        // (0,0) is what callers get when no positive size was found by any route.
        return (0, 0);
    }

    /// <summary>
    /// Shared JavaScript prepended to every FIP gauge script. mk creates an SVG element, sets its
    /// attributes and appends it. pol converts an angle to a point with 0 degrees at the top,
    /// running clockwise. smooth eases toward each new value with a 0.09 s time constant, caps a
    /// frame's step at 0.25 s, and stops within 0.02. With wrap 360, going from 359 to 1 gives d=2,
    /// so the needle turns the short way. ballPos divides values beyond 1.5 by 127, so 64 becomes
    /// about 0.5. sdeg(359) is -1. roundCase returns its defs element so that glass can add its
    /// gradient there. The uid suffix gives each gauge its own gradient ids.
    /// </summary>
    private static string FipCommonJs() => @"var NS='http://www.w3.org/2000/svg';
function mk(p,tag,at,txt){var e=document.createElementNS(NS,tag);for(var k in at)e.setAttribute(k,at[k]);if(txt!=null)e.textContent=txt;if(p)p.appendChild(e);return e;}
function pol(cx,cy,a,r){var d=(a-90)*Math.PI/180;return[cx+Math.cos(d)*r,cy+Math.sin(d)*r];}
function arc(cx,cy,r,a1,a2){var p1=pol(cx,cy,a1,r),p2=pol(cx,cy,a2,r);var big=Math.abs(a2-a1)>180?1:0;return 'M'+p1[0].toFixed(2)+' '+p1[1].toFixed(2)+' A'+r+' '+r+' 0 '+big+' '+(a2>a1?1:0)+' '+p2[0].toFixed(2)+' '+p2[1].toFixed(2);}
// Signed degrees, -180 to 180. HangarControl reads any value under half a degree as 360 (so north
// shows 360), which for pitch or bank means level; this turns it back into 0, and 359 into -1.
// Slip ball as -1 to 1. The sim gives -1 to 1 in position units and -127 to 127 in position 128,
// so either works if someone changes the units on the input.
function ballPos(v){if(Math.abs(v)>1.5)v=v/127;return Math.max(-1,Math.min(1,v));}
function sdeg(v){return ((v+180)%360+360)%360-180;}
function tick(p,cx,cy,a,r1,r2,c,w){var a1=pol(cx,cy,a,r1),a2=pol(cx,cy,a,r2);return mk(p,'line',{x1:a1[0],y1:a1[1],x2:a2[0],y2:a2[1],stroke:c,'stroke-width':w,'stroke-linecap':'butt'});}
function txt(p,x,y,s,size,fill,extra){var at={x:x,y:y,fill:fill,'font-size':size,'font-family':'Segoe UI,Arial,sans-serif','font-weight':'700','text-anchor':'middle','dominant-baseline':'central'};if(extra)for(var k in extra)at[k]=extra[k];return mk(p,'text',at,s);}
// Moves a value smoothly toward each new reading. wrap = 360 for headings, so 359 to 1 goes the short way.
// Time based, so it settles in the same time however fast the page is drawn. A jump bigger than
// the gauge could show moving (a new flight, a slew) snaps straight there.
function smooth(apply,init,wrap,snap){var cur=init,tar=init,raf=0,last=0;
  function step(t){var d=tar-cur;if(wrap)d=((d%wrap)+wrap*1.5)%wrap-wrap/2;
    if(snap&&Math.abs(d)>snap){cur=tar;apply(cur);raf=0;last=0;return;}
    var dt=last?Math.min(0.25,(t-last)/1000):0.016;last=t;
    if(Math.abs(d)<0.02){cur=tar;apply(cur);raf=0;last=0;return;}
    cur+=d*(1-Math.exp(-dt/0.09));if(wrap)cur=((cur%wrap)+wrap)%wrap;apply(cur);raf=requestAnimationFrame(step);}
  apply(init);
  return function(v){v=+v;if(!isFinite(v))return;tar=v;if(!raf)raf=requestAnimationFrame(step);};}
// Round instrument case: black screen, dark bezel ring, face. Returns the face group.
function roundCase(svg,cx,cy,r,uid){
  var defs=mk(svg,'defs',{});
  var bz=mk(defs,'radialGradient',{id:'bz'+uid,cx:'40%',cy:'30%',r:'75%'});
  mk(bz,'stop',{offset:'0%','stop-color':'#4a4f57'});mk(bz,'stop',{offset:'55%','stop-color':'#1d2026'});mk(bz,'stop',{offset:'100%','stop-color':'#0b0c0f'});
  var fc=mk(defs,'radialGradient',{id:'fc'+uid,cx:'50%',cy:'45%',r:'60%'});
  mk(fc,'stop',{offset:'0%','stop-color':'#1b1e23'});mk(fc,'stop',{offset:'100%','stop-color':'#08090b'});
  mk(svg,'rect',{x:0,y:0,width:320,height:240,fill:'#000'});
  mk(svg,'circle',{cx:cx,cy:cy,r:r+6,fill:'url(#bz'+uid+')'});
  mk(svg,'circle',{cx:cx,cy:cy,r:r+6,fill:'none',stroke:'#000','stroke-width':1.5});
  mk(svg,'circle',{cx:cx,cy:cy,r:r,fill:'url(#fc'+uid+')',stroke:'#000','stroke-width':2});
  return defs;}
function glass(svg,cx,cy,r,uid,defs){
  var g=mk(defs,'radialGradient',{id:'gl'+uid,cx:'35%',cy:'22%',r:'70%'});
  mk(g,'stop',{offset:'0%','stop-color':'rgba(255,255,255,0.10)'});mk(g,'stop',{offset:'45%','stop-color':'rgba(255,255,255,0.02)'});mk(g,'stop',{offset:'100%','stop-color':'rgba(255,255,255,0)'});
  mk(svg,'circle',{cx:cx,cy:cy,r:r,fill:'url(#gl'+uid+')','pointer-events':'none'});}
// Side readout: small label over a boxed number, used in the free space beside a round dial.
function readout(svg,x,y,w,label,color){
  txt(svg,x+w/2,y,label,11,'#8a929c',{'font-weight':'600','letter-spacing':'1'});
  mk(svg,'rect',{x:x,y:y+9,width:w,height:26,rx:4,fill:'#0b0d10',stroke:'#2e333b','stroke-width':1});
  return txt(svg,x+w/2,y+22.5,'---',17,color||'#fff',{'font-family':'Consolas,Menlo,monospace'});}
";

    /// <summary>
    /// The script runs inside an immediately invoked function, so its variables stay local. Only
    /// what it assigns to window, such as window.setFipAsi, is reachable from outside. The 320 by
    /// 240 viewBox matches the background rectangle that roundCase draws, and the SVG fills its
    /// container.
    /// </summary>
    private static string FipGaugeHtml(string svgId, string script)
    {
        return "<svg id=\"" + svgId + "\" viewBox=\"0 0 320 240\" width=\"100%\" height=\"100%\"></svg>\n"
            + "<script>\n(function(){\n" + FipCommonJs() + "\n" + script + "\n})();\n</script>";
    }

    // Round airspeed dial, 0 to 200 kt: the range below 40 kt is compressed, a white band runs
    // from 40 to 85, green from 48 to 129, yellow from 129 to 163 with a red tick at 163.
    // A boxed digital IAS readout sits beside the dial.
    private static string FipAsiHtml() => FipGaugeHtml("fipAsi", @"var svg=document.getElementById('fipAsi');var cx=160,cy=120,R=110;
var defs=roundCase(svg,cx,cy,R,'Asi');
function a(v){v=Math.max(0,Math.min(200,v));return v<40?v*0.5:20+(v-40)*1.95;}
function band(v1,v2,r,c,w){mk(svg,'path',{d:arc(cx,cy,r,a(v1),a(v2)),fill:'none',stroke:c,'stroke-width':w});}
band(40,85,R-4,'#f2f2f2',5);band(48,129,R-11,'#1fc64a',9);band(129,163,R-11,'#f4d21c',9);
tick(svg,cx,cy,a(163),R-16,R,'#ff2a2a',4);
for(var v=40;v<=200;v+=5){var maj=v%10===0;tick(svg,cx,cy,a(v),R-(maj?24:16),R-1,maj?'#fff':'#aab',maj?2.4:1.2);}
for(var v=40;v<=200;v+=20){var p=pol(cx,cy,a(v),R-40);txt(svg,p[0],p[1],v,17,'#fff');}
txt(svg,cx,cy-36,'AIRSPEED',11,'#c8cdd3',{'letter-spacing':'1.5'});txt(svg,cx,cy-22,'KNOTS',10,'#8a929c',{'letter-spacing':'1.5'});
var dig=readout(svg,6,8,58,'IAS','#fff');
var trend=txt(svg,35,62,'',11,'#8a929c');
var nd=mk(svg,'g',{});
mk(nd,'path',{d:'M'+(cx-5)+' '+(cy+18)+' L'+(cx-3)+' '+(cy-R+20)+' L'+cx+' '+(cy-R+8)+' L'+(cx+3)+' '+(cy-R+20)+' L'+(cx+5)+' '+(cy+18)+' Z',fill:'#f4f4f4',stroke:'#222','stroke-width':0.8});
mk(svg,'circle',{cx:cx,cy:cy,r:10,fill:'#202328',stroke:'#555','stroke-width':1});
glass(svg,cx,cy,R,'Asi',defs);
var show=smooth(function(v){nd.setAttribute('transform','rotate('+a(v).toFixed(2)+','+cx+','+cy+')');},0);
var last=null;
window.setFipAsi=function(v){v=+v;if(!isFinite(v))return;show(Math.max(0,v));dig.textContent=Math.max(0,Math.round(v));last=v;};
");
}
