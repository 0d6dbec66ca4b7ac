/*
 * Gathers one profile's sim, inheritance chain and active devices into a ProfileContext, and turns
 * that context plus the loaded aircraft's names into the markdown guide for a JSON binding script.
 * ScanProfile reads the profile index, device list and touch panel references, screens each device
 * with NotScriptableReason, and opens each remaining device through ReadController to learn its
 * buttons, hats and axes. PullAircraftNamesAsync asks the sim for the aircraft's L: variables and
 * B: events. BuildGuide then takes both results and writes the format text, each scriptable device
 * with its names and existing bindings, the excluded devices with their reasons, the name lists
 * and a script skeleton. ScanProfile has to run before BuildGuide, because the guide reads only
 * what the context holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using HangarControl.Diagnostics;
using HangarControl.Services.Caching;
using HangarControl.Services.Hardware;
using HangarControl.Services.SimConnect;
using HangarControl.Services.TouchPanel;
using HangarControl.Services.Voice;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Services.ControlBindings
{
    /// <summary>
    /// Reads one profile's devices and bindings and writes the guide for a JSON binding
    /// script that anyone, or any AI, can write for that profile.
    ///
    /// Touch panels, voice commands, keyboards and devices that have their own page are
    /// left out of a script, each with a reason.
    /// </summary>
    public static partial class BindingScriptService
    {
        /// <summary>
        /// The binding script format version.
        /// </summary>
        public const int FORMAT_VERSION = 1;

        /// <summary>
        /// Filter string for a file dialog, in display|pattern pairs: the first pair shows .json
        /// and .txt files, the second shows every file.
        /// </summary>
        public const string FileFilter =
            "Binding scripts (*.json;*.txt)|*.json;*.txt|All files (*.*)|*.*";

        /// <summary>
        /// Module tag passed to every log call in this class, next to each message's own code.
        /// </summary>
        private const string MODULE_ID = "BindingScript";
        private const string GUIDE_RESOURCE = "HangarControl.BindingScriptGuide.md";

        // The longest script text accepted.
        private const int MaxScriptChars = 2000000;

        // The most bindings one script may have.
        private const int MaxBindings = 2000;

        // ------------------------------------------------------------------
        // what a profile has on it
        // ------------------------------------------------------------------

        /// <summary>
        /// Reads the profile's name, hangar, sim, inheritance chain and devices.
        /// Nothing is written and the live bindings are not touched.
        /// </summary>
        public static ProfileContext ScanProfile(Guid profileId)
        {
            // Names start empty rather than null, so BuildGuide can test their Length even when
            // the profile or hangar is not found.
            var ctx = new ProfileContext { ProfileId = profileId, ProfileName = "", HangarName = "" };
            // The sim stays "msfs" unless a hangar is found and names another supported sim.
            string sim = "msfs";
            try
            {
                var data = new ProfileStore().Load();
                var prof = data.Profiles.FirstOrDefault(p => p.Id == profileId);
                if (prof != null)
                {
                    ctx.ProfileName = prof.Name;
                    var hanger = data.Hangers.FirstOrDefault(h => h.Id == prof.HangerId);
                    if (hanger != null)
                    {
                        ctx.HangarName = hanger.Name;
                        // The hangar's value is trimmed and lowercased before the check, so "
                        // XPlane" becomes "xplane" and is kept, while "p3d" or an empty value
                        // falls back to "msfs".
                        var s = (hanger.SimulatorType ?? "").Trim().ToLowerInvariant();
                        sim = (s == "xplane" || s == "dcs") ? s : "msfs";
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed index read is only logged: the scan goes on with empty names and the
                // default sim.
                var logger = App.Logger;
                if (logger != null)
                    logger.LogWarning(MODULE_ID, "BS-W001",
                        $"Profile index could not be read for the binding script: {ex.Message}");
            }
            ctx.Sim = sim;

            // If the inheritance lookup throws, the chain falls back to the profile alone, and the
            // next line adds the profile when the lookup returned an empty list, so the chain
            // always has at least one id.
            try { ctx.Chain = ProfileInheritanceService.Instance.GetInheritanceChain(profileId); }
            catch { ctx.Chain = new List<Guid> { profileId }; }
            if (ctx.Chain.Count == 0) ctx.Chain.Add(profileId);

            IReadOnlyList<DeviceStore.DeviceDto> all;
            // The cached device list is tried first, and the device store is read directly only
            // when the cache throws.
            try { all = DeviceConfigCache.Instance.GetDevices(profileId); }
            catch { all = new DeviceStore().Load(profileId); }

            // Touch panel ids come from the profile's own panels and from the group references it
            // holds. A failure here leaves the set partly or wholly empty, and then the
            // "TouchPanel" name check in NotScriptableReason is the only touch panel test left.
            var panelIds = new HashSet<Guid>();
            try
            {
                foreach (var p in TouchPanelStore.LoadPanelsForProfile(profileId))  panelIds.Add(p.Id);
                foreach (var g in TouchPanelStore.LoadProfileGroupRefs(profileId))  panelIds.Add(g);
            }
            catch { }

            var layerStore = new DeviceLayerStore();

            // The first eight hex digits of two guids can agree, and then the two are told
            // apart by a longer prefix, four digits more at a time, until it stops colliding.
            var shortTaken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Inactive devices are skipped entirely and do not appear in the guide, not even among
            // the excluded ones.
            foreach (var d in all.Where(x => x.IsActive))
            {
                // The display name keeps the full text. The script name uses the friendly name
                // when it is not blank, with a trailing "(VID:xxxx PID:xxxx)" removed, so "Stick
                // (VID:044F PID:B10A)" becomes "Stick".
                var rawName = d.DisplayName ?? d.FriendlyName ?? "";
                var stripped = Regex.Replace(string.IsNullOrWhiteSpace(d.FriendlyName) ? rawName : d.FriendlyName,
                    @"\s*\(VID:[0-9A-Fa-f]+\s+PID:[0-9A-Fa-f]+\)\s*$", "").Trim();

                var dev = new ScriptDevice { Id = d.Id, Name = stripped, DisplayName = rawName };
                // Format "N" gives 32 hex digits with no dashes. When one device already holds a
                // given 8-digit prefix, the next device with the same prefix tries 12 digits, then
                // 16 and so on. Ids are therefore unique only among the devices of this scan, the
                // excluded ones included.
                var guid = d.Id.ToString("N");
                int len = 8;
                while (len < guid.Length && !shortTaken.Add(guid.Substring(0, len))) len += 4;
                dev.ShortId = guid.Substring(0, Math.Min(len, guid.Length));
                // The name model is built from vendor and product ids when both are known, and
                // otherwise from the device id and stripped name. If that throws, NameModel stays
                // unset and name lookups in BuildGuide go without it.
                try { dev.NameModel = d.VendorId.HasValue && d.ProductId.HasValue
                              ? InputNameStore.ModelKey(d.VendorId.Value, d.ProductId.Value)
                              : InputNameStore.ModelKeyFor(d.Id, stripped); }
                catch { }

                // Excluded devices are recorded with their reason before the controller is opened,
                // so DirectInput is never tried on a touch panel, voice or panel device.
                var reason = NotScriptableReason(d.Id, rawName, panelIds);
                if (reason != null) { dev.Reason = reason; ctx.Devices.Add(dev); continue; }

                // Marks devices whose display name contains "bravo", in any case.
                dev.IsBravo = rawName.IndexOf("bravo", StringComparison.OrdinalIgnoreCase) >= 0;
                // A device that cannot be opened ends up with Present false and gets the unplugged
                // reason below, unless a reason was already set.
                ReadController(dev);
                if (!dev.Present)
                {
                    if (dev.Reason == null)
                        dev.Reason = "not plugged in right now (or not a game controller). Plug it in and read the controllers again.";
                }
                else
                {
                    dev.Scriptable = true;
                    // The binding key falls back to the raw device id when the view's lookup
                    // throws. That key feeds BaseScopedId and every name and binding lookup in
                    // BuildGuide.
                    try { dev.BindingKey = DeviceConfigView.GetBindingKeyForDeviceStatic(d.Id, stripped); }
                    catch { dev.BindingKey = d.Id; }
                    dev.BaseScopedId = ScopedIds.ForDevice(profileId, dev.BindingKey);

                    // The layers the app keeps for this device, besides Default, and the
                    // key they are stored under.
                    try
                    {
                        // Only layers other than Default are kept. When no layer config is found,
                        // or the lookup throws, the device simply has no extra layers and
                        // LayerConfigKey stays unset.
                        var info = layerStore.FindConfigKey(profileId, dev.BaseScopedId, d.Id);
                        if (info != null)
                        {
                            dev.Layers.AddRange(info.Config.Layers.Where(l => !l.IsDefault));
                            dev.LayerConfigKey = info.Key;
                        }
                    }
                    catch { }
                }
                ctx.Devices.Add(dev);
            }

            return ctx;
        }

        // ------------------------------------------------------------------
        // what to leave out of a script
        // ------------------------------------------------------------------

        /// <summary>
        /// Why a device has no place in a binding script, or null if it does. Touch panels,
        /// voice commands, keyboards and devices with their own page are bound elsewhere.
        /// </summary>
        private static string NotScriptableReason(Guid id, string name, HashSet<Guid> touchPanelIds)
        {
            // Every name test ignores case and matches anywhere in the name.
            bool Has(string s) => name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

            // Tests are checked in order and the first match gives the reason. Touch panels come
            // first, by id or by a name starting with "TouchPanel".
            if (touchPanelIds.Contains(id) || name.StartsWith("TouchPanel", StringComparison.OrdinalIgnoreCase))
                return "is a touch panel. Build it in the touch panel designer.";
            // The voice runtime's device guid is wrapped in a try, so a failure there just skips
            // the voice test.
            try { if (id == VoiceRuntime.DeviceGuid) return "is voice commands. Set those up on the Voice page."; } catch { }
            if (Has("keyboard"))
                return "is a keyboard. has its own page in HangarControl with its own control layout. Bind it there.";

            if (Has("radio panel") || Has("radiopanel") || Has("multi panel") || Has("multipanel")
                || Has("switch panel") || Has("switchpanel"))
                return "has its own page in HangarControl with its own control layout. Bind it there.";

            // PAPs, and MCPs made by WinWing.
            var wingwing = Has("winwing") || Has("winctrl");
            // && binds tighter than ||, so this reads "pap" anywhere in the name, or "mcp"
            // together with a WinWing or WinCtrl name.
            if (Has("pap") || Has("mcp") && wingwing)
                return "has its own page in HangarControl with its own control layout. Bind it there.";
            // A DAP500 is not caught by the RMP, FCU and EFIS checks.
            var wingflex = Has("wingflex");
            // Spaces and dashes are removed before the DAP500 test, so "DAP-500" and "DAP 500"
            // also skip the RMP, FCU and EFIS checks below.
            if (name.Replace(" ", "").Replace("-", "").IndexOf("DAP500", StringComparison.OrdinalIgnoreCase) < 0)
            {
                if (wingflex && Has("rmp"))
                    return "has its own page in HangarControl with its own control layout. Bind it there.";
                if (wingflex && Has("fcu") || Has("fcu cube"))
                    return "has its own page in HangarControl with its own control layout. Bind it there.";
                if (Has("fcu") || Has("efis"))
                    return "has its own page in HangarControl with its own control layout. Bind it there.";
            }
            if (Has("knobster"))
                return "has its own page in HangarControl with its own control layout. Bind it there.";
            if (Has("roteair") || Has("rotair"))
                return "has its own page in HangarControl with its own control layout. Bind it there.";
            // Only names that start with "MIDI In" count as MIDI devices.
            if (name.StartsWith("MIDI In", StringComparison.OrdinalIgnoreCase))
                return "is a MIDI device. has its own page in HangarControl with its own control layout. Bind it there.";

            // Null means the device may be bound by a script.
            return null;
        }

        private static void ReadController(ScriptDevice dev)
        {
            // The reader is created inside the try so that the finally block disposes it on every
            // path, including a failed open or a throw while axes are read.
            DirectInputReader reader = null;
            try
            {
                reader = new DirectInputReader(dev.Id);
                // On a failed open the device is marked absent and the error is logged at verbose
                // level. The caller then supplies the unplugged reason.
                if (!reader.TryOpen(IntPtr.Zero, out var error))
                {
                    dev.Present = false;
                    var logger = App.Logger;
                    if (logger != null)
                        logger.LogVerbose(MODULE_ID, "BS-DEV-01",
                            $"'{dev.Name}' could not be opened for the binding script: {error}");
                    return;
                }
                dev.Present = true;
                // Button counts below zero become zero, and hat counts are held between 0 and 4.
                // Each hat later takes 8 control slots after the buttons.
                dev.ButtonCount = Math.Max(0, reader.ButtonCount);
                dev.PovCount = Math.Max(0, Math.Min(4, reader.PovCount));

                // Each axis once, in source order.
                foreach (var a in reader.AxesOrder.OrderBy(a => a.SourceIndex))
                {
                    // A source index that has already been seen is skipped, so each axis is listed
                    // once with the label AxisLabel gives it.
                    if (dev.Axes.Any(x => x.sourceIndex == a.SourceIndex)) continue;
                    dev.Axes.Add((AxisLabel(a.SourceIndex), a.SourceIndex));
                }
            }
            catch (Exception ex)
            {
                dev.Present = false;
                var logger = App.Logger;
                if (logger != null)
                    logger.LogVerbose(MODULE_ID, "BS-DEV-02",
                        $"'{dev.Name}' could not be read for the binding script: {ex.Message}");
            }
            finally
            {
                try { reader?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Indices 0 to 5 map to the six standard axes. Anything above is numbered from 1, so 6
        /// gives "Slider 1" and 7 gives "Slider 2".
        /// </summary>
        public static string AxisLabel(int sourceIndex) => sourceIndex switch
        {
            0 => "X", 1 => "Y", 2 => "Z", 3 => "Rx", 4 => "Ry", 5 => "Rz",
            _ => $"Slider {sourceIndex - 5}",
        };

        /// <summary>
        /// Reverse of AxisLabel for names written in a script. Text is lowercased and dashes and
        /// underscores become spaces, then a leading "axis " and a " axis" suffix are dropped. For
        /// example "X-Axis" becomes "x" and returns 0, and "Slider 3" returns 8.
        /// </summary>
        private static int? AxisIndexFromName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var t = raw.Trim().ToLowerInvariant().Replace('-', ' ').Replace('_', ' ');
            if (t.StartsWith("axis ")) t = t.Substring(5).Trim();
            t = t.Replace(" axis", "").Trim();
            switch (t)
            {
                case "x": return 0;
                case "y": return 1;
                case "z": return 2;
                case "rx": case "r x": case "x rotation": case "xrot": case "rot x": return 3;
                case "ry": case "r y": case "y rotation": case "yrot": case "rot y": return 4;
                case "rz": case "r z": case "z rotation": case "zrot": case "rot z": return 5;
                case "s1": case "slider": case "slider 1": case "slider1": return 6;
                case "s2": case "dial": case "slider 2": case "slider2": return 7;
            }
            // A numbered slider above 2 maps to 5 + n. "slider 0", "s0" and anything unparsed
            // return null.
            if (t.StartsWith("slider ") && int.TryParse(t.Substring(7).Trim(), out int sn) && sn >= 1) return 5 + sn;
            if (t.StartsWith("s") && int.TryParse(t.Substring(1), out int sn2) && sn2 >= 1) return 5 + sn2;
            return null;
        }

        // ------------------------------------------------------------------
        // the aircraft loaded on the sim
        // ------------------------------------------------------------------

        // Each list gets its own eight seconds.
        public static async Task<AircraftNames> PullAircraftNamesAsync()
        {
            try
            {
                // Returns null when the sim is not connected, so BuildGuide leaves out the
                // aircraft sections.
                var svc = SimConnectService.Instance;
                if (!svc.IsConnected) return null;

                string title = svc.LastIdentity?.Title ?? "";
                var names = new AircraftNames { AircraftTitle = title };

                using var bridge = new HcLVarBridge();
                try
                {
                    // Each list is requested with an 8000 ms limit. When a list fails, the failure
                    // is logged and the other list is still tried, and the failed list keeps
                    // whatever AircraftNames starts it with.
                    var all = await bridge.ListLVarsAsync(8000).ConfigureAwait(false);
                    // Blank entries are dropped and the rest trimmed. Duplicates are removed by
                    // exact case, so "Gear" and "GEAR" both stay, and the list is sorted ignoring
                    // case.
                    names.LVars = all
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s.Trim())
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                catch (Exception ex)
                {
                    var logger = App.Logger;
                    if (logger != null)
                        logger.LogVerbose(MODULE_ID, "BS-LV-01",
                            $"L: list failed: {ex.Message}");
                }
                try
                {
                    var all = await bridge.ListBVarsAsync(8000).ConfigureAwait(false);
                    names.BEvents = all
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s.Trim())
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                catch (Exception ex)
                {
                    var logger = App.Logger;
                    if (logger != null)
                        logger.LogVerbose(MODULE_ID, "BS-BV-01",
                            $"B: list failed: {ex.Message}");
                }

                var logger2 = App.Logger;
                if (logger2 != null)
                    logger2.LogVerbose(MODULE_ID, "BS-NAMES",
                        $"Aircraft names for the binding script: '{title}', {names.LVars.Count} L:, {names.BEvents.Count} B:");
                return names;
            }
            catch (Exception ex)
            {
                var logger = App.Logger;
                if (logger != null)
                    logger.LogWarning(MODULE_ID, "BS-W010",
                        $"Aircraft names could not be read: {ex.Message}");
                return null;
            }
        }

        // ------------------------------------------------------------------
        // the guide
        // ------------------------------------------------------------------

        /// <summary>
        /// The markdown file an AI is handed: the format guide, this profile's devices with
        /// their buttons, hats, axes, layers, names and bindings, the devices a script cannot
        /// bind, the loaded aircraft's B: events and L: variables, the chosen sim's name
        /// list, and how to start the script.
        /// </summary>
        public static string BuildGuide(ProfileContext ctx, AircraftNames names, ExtraList extra, string dcsAircraftId)
        {
            var sb = new StringBuilder();
            // The format guide text opens the file, with trailing whitespace trimmed so exactly
            // one blank line follows it.
            sb.AppendLine(ReadGuideResource().TrimEnd());
            sb.AppendLine();

            // --- the profile ---

            sb.AppendLine("# Your setup");
            sb.AppendLine();
            // The hangar is shown only when a name was found.
            sb.AppendLine("* Profile: " + ctx.ProfileName + (ctx.HangarName.Length > 0 ? " (hangar " + ctx.HangarName + ")" : ""));
            // The dcsAircraft value is printed only for the dcs sim and only when an id was given.
            // The skeleton below follows the same rule.
            sb.AppendLine("* Sim: `" + ctx.Sim + "`" + (ctx.Sim == "dcs" && !string.IsNullOrEmpty(dcsAircraftId) ? ", `dcsAircraft`: `" + dcsAircraftId + "`" : ""));
            if (names != null && names.AircraftTitle.Length > 0)
                sb.AppendLine($"* Aircraft loaded when this was made: {names.AircraftTitle}");
            sb.AppendLine();

            var st = new ButtonBindingStore();
            var ax = new AxisBindingStore();

            // Only scriptable devices get a section here. They are listed in scan order, headed by
            // the short id that scripts use in "device".
            foreach (var dev in ctx.Devices.Where(d => d.Scriptable))
            {
                sb.AppendLine($"## {dev.Name} (`id`: `{dev.ShortId}`)");
                sb.AppendLine();
                sb.AppendLine(dev.ButtonCount > 0 ? $"* Buttons: 1 to {dev.ButtonCount}" : "* Buttons: none");
                if (dev.PovCount > 0)
                    sb.AppendLine(dev.PovCount == 1 ? "* Hats: 1 (8 directions)" : $"* Hats: 1 to {dev.PovCount} (8 directions each)");
                sb.AppendLine(dev.Axes.Count > 0 ? "* Axes: " + string.Join(", ", dev.Axes.Select(a => a.label)) : "* Axes: none");
                if (dev.Layers.Count > 0)
                    sb.AppendLine("* Layers besides Default: " + string.Join(", ", dev.Layers.Select(l =>
                        l.Mode == DeviceLayerStore.LayerMode.ButtonsOnly ? l.Name + " (buttons only, no axes)" : l.Name)));

                // What is already named, so a script can be written without asking for it.
                var named = new List<string>();
                try
                {
                    // Control indices run over every button and then 8 slots per hat. ControlName
                    // turns each index into the text shown. No more names are added once 400 are
                    // listed, and a failed lookup drops only the names not yet added.
                    for (int i = 0; i < dev.ButtonCount + dev.PovCount * 8 && named.Count < 400; i++)
                    {
                        var n = InputNameStore.GetButtonName(dev.BindingKey, dev.NameModel, i, ctx.ProfileId);
                        if (!string.IsNullOrWhiteSpace(n)) named.Add(ControlName(dev, i) + " \"" + n.Trim() + "\"");
                    }
                    foreach (var a in dev.Axes)
                    {
                        var n = InputNameStore.GetAxisName(dev.BindingKey, dev.NameModel, a.sourceIndex, ctx.ProfileId);
                        if (!string.IsNullOrWhiteSpace(n)) named.Add($"axis {a.label} \"{n.Trim()}\"");
                    }
                }
                catch { }
                if (named.Count > 0) sb.AppendLine("* Control names: " + string.Join(", ", named));

                var bound = new List<string>();
                try
                {
                    // Default first (the null entry), then each layer.
                    var shown = new List<DeviceLayerStore.DeviceLayer> { null };
                    shown.AddRange(dev.Layers);
                    foreach (var layer in shown)
                    {
                        var lp = layer == null ? "" : "[" + layer.Name + "] ";
                        // Both the 600 limit and the per-control checks are shared across all
                        // layers. The limit is tested before each control, so one control with
                        // several actions can add more than one line at the end.
                        for (int i = 0; i < dev.ButtonCount + dev.PovCount * 8 && bound.Count < 600; i++)
                        {
                            // EffectiveButton and EffectiveAxis take the profile context,
                            // including its inheritance chain. A null result means the control has
                            // nothing bound and adds no line.
                            var b = EffectiveButton(ctx, dev, layer, i, st, out _);
                            if (b == null) continue;
                            foreach (var (action, sim) in DescribeButton(b))
                                bound.Add($"{lp}{ControlName(dev, i)} {action}: {sim}");
                        }
                        // Default always lists every axis. A layer lists its axes only when
                        // AxesOnBase returns false for it, and otherwise adds no axis lines.
                        var axesHere = layer == null || !AxesOnBase(layer) ? dev.Axes : new List<(string label, int sourceIndex)>();
                        foreach (var a in axesHere)
                        {
                            var b = EffectiveAxis(ctx, dev, layer, a.sourceIndex, ax, out _);
                            var sim = b != null ? DescribeAxis(b) : null;
                            if (sim != null) bound.Add($"{lp}axis {a.label}: {sim}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    var logger = App.Logger;
                    if (logger != null)
                        logger.LogVerbose(MODULE_ID, "BS-GUIDE-01",
                            $"Bound list for '{dev.Name}' failed: {ex.Message}");
                }
                if (bound.Count > 0)
                {
                    sb.AppendLine("* Already bound:");
                    foreach (var b in bound) sb.AppendLine("  * " + b);
                }
                else sb.AppendLine("* Already bound: nothing");
                sb.AppendLine();
            }

            // Excluded devices are printed with the reason text added straight after the name,
            // which is why each reason begins in lowercase.
            var excluded = ctx.Devices.Where(d => !d.Scriptable).ToList();
            if (excluded.Count > 0)
            {
                sb.AppendLine("## Devices a script cannot bind");
                sb.AppendLine();
                sb.AppendLine("A script can't bind these. Bind them on their own pages in HangarControl.");
                sb.AppendLine();
                foreach (var dev in excluded)
                    sb.AppendLine($"* {dev.Name} {dev.Reason}");
                sb.AppendLine();
            }

            // Only when there is a name to print.
            if (names != null)
            {
                // Each list gets a heading only when it has entries, and the aircraft title stands
                // in for "the loaded aircraft" when it is known.
                bool hasEvents = names.HasLVars || names.HasBEvents;
                if (hasEvents)
                {
                    string what = names.AircraftTitle.Length > 0
                        ? names.AircraftTitle : "the loaded aircraft";
                    if (names.HasBEvents)
                    {
                        sb.AppendLine($"## B: events in {what}");
                        sb.AppendLine();
                        sb.AppendLine("Base names of this aircraft's input events. Fire one as `B:NAME_Set` with a `value`, or `B:NAME_Toggle`, `B:NAME_Inc`, `B:NAME_Dec`, `B:NAME_On`, `B:NAME_Off`, `B:NAME_Push`, `B:NAME_Release`. Keep the case exactly.");
                        sb.AppendLine();
                        foreach (var n in names.BEvents) sb.AppendLine($"* `{n}`");
                        sb.AppendLine();
                    }
                    if (names.HasLVars)
                    {
                        sb.AppendLine($"## L: variables in {what}");
                        sb.AppendLine();
                        sb.AppendLine("Set one with `{ \"event\": \"L:NAME\", \"value\": 1 }`. Keep the case exactly. The sim keeps L: variables from any aircraft flown earlier in the same session, so prefer names that clearly belong to this aircraft.");
                        sb.AppendLine();
                        foreach (var n in names.LVars) sb.AppendLine($"* `{n}`");
                        sb.AppendLine();
                    }
                }
            }

            // The chosen sim's name list, shared with the panel script guide.
            switch (extra)
            {
                case ExtraList.MsfsEvents:
                    PanelScriptBuilder.AppendNameListShared(sb, PanelScriptBuilder.GuideList.Msfs, null);
                    break;
                case ExtraList.XPlane:
                    PanelScriptBuilder.AppendNameListShared(sb, PanelScriptBuilder.GuideList.XPlane, null);
                    break;
                case ExtraList.Dcs:
                    PanelScriptBuilder.AppendNameListShared(sb, PanelScriptBuilder.GuideList.Dcs, dcsAircraftId);
                    break;
            }

            // --- writing it ---

            sb.AppendLine("# Writing the script");
            sb.AppendLine();
            sb.AppendLine("Use exactly the format from \"The format\" at the top of this file. Start the script like this and add one entry per binding to the list:");
            sb.AppendLine();
            sb.AppendLine("```json");
            sb.AppendLine("{");
            sb.AppendLine("  \"hcBindingScript\": 1,");
            // The skeleton's sim is the one ScanProfile chose, so it matches the hangar's sim or
            // the "msfs" default.
            sb.AppendLine($"  \"sim\": \"{ctx.Sim}\",");
            if (ctx.Sim == "dcs" && !string.IsNullOrEmpty(dcsAircraftId))
                sb.AppendLine($"  \"dcsAircraft\": \"{dcsAircraftId}\",");
            sb.AppendLine("  \"bindings\": [");
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            sb.AppendLine("```");
            sb.AppendLine();
            // Repeats the short ids next to the device names as a quick key for the "device"
            // field.
            var scriptable = ctx.Devices.Where(d => d.Scriptable).ToList();
            if (scriptable.Count > 0)
            {
                sb.AppendLine("Device ids for `\"device\"`:");
                foreach (var d in scriptable) sb.AppendLine($"* `{d.ShortId}` = {d.Name}");
            }

            return sb.ToString();
        }
    }
}
