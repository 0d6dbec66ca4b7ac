/*
 * Turns the text of a panel script into a TouchPanelConfig held in memory, and also builds the
 * guide text that scripts are written from. Build pulls the JSON out of the text and reads the
 * top-level settings into a Ctx. It then walks each page's controls through BuildControl, which
 * reads actions through ReadSlot, ReadSingle and ReadAction and the per-sim resolvers, and hands
 * each finished page to PanelScriptLayout.Tidy. Every step reports into one BuildResult: errors,
 * warnings, unchecked names, layout notes, counts and pending pictures. Commit must be called
 * afterwards to import those pictures and give the panel its id, port and name. The public methods
 * ending in Shared let other code reuse the action and axis readers through a short-lived context
 * of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.DCS.AircraftLibrary;
using HangarControl.Services.SimConnect;
using HangarControl.Services.StreamDeck;
using HangarControl.Services.TacPad;
using HangarControl.Services.XPlane;

namespace HangarControl.Services.TouchPanel
{
    /// <summary>
    /// Builds a touch panel from a JSON panel script, written by the user or by an
    /// AI from the panel script guide.
    ///
    /// The script is a list of controls placed by position. Each control has a type
    /// (toggle / rocker / guarded / push / selector / knob / lever / display /
    /// light / label / image), a place, and what it does when it is pressed.
    ///
    /// Sim names mean what HangarControl already treats them as:
    ///   MSFS      event names are MSFS SimConnect events. "L:NAME" sets an L: local
    ///             variable, which many add on gauges expose instead of an event.
    ///   X-Plane   command paths, or DataRef paths for lever axes.
    ///   DCS       command ids, checked against the aircraft named under
    ///             "dcsAircraft", or against every aircraft HangarControl has a library for.
    ///
    /// Building only fills in a result. The panel gets its pictures, id, port and
    /// name when the caller hands the result to <see cref="Commit"/>.
    /// </summary>
    public static class PanelScriptBuilder
    {
        /// <summary>Format version of the script. Bumped only if the shape changes.</summary>
        public const int FORMAT_VERSION = 1;

        /// <summary>File filter for the open and save dialogs.</summary>
        public const string FileFilter =
            "Panel scripts (*.json;*.txt)|*.json;*.txt|All files (*.*)|*.*";

        /// <summary>
        /// Tag passed with every log entry written from this class, so its entries can be told
        /// apart from other modules.
        /// </summary>
        private const string MODULE_ID = "PanelScript";

        /// <summary>
        /// Manifest resource name ReadGuideResource asks for; if nothing is embedded under exactly
        /// this name, the guide falls back to a short placeholder text.
        /// </summary>
        private const string GUIDE_RESOURCE = "HangarControl.PanelScriptGuide.md";

        /// <summary>
        /// Limits on hostile or runaway input: the script length is checked before any parsing, the
        /// control count covers all pages together, and the picture size is checked in
        /// ResolveImagePath.
        /// </summary>
        private const int MaxScriptChars = 2000000;
        /// <summary>
        /// Exceeding the control limit is an error that stops the whole build; an oversized picture
        /// only drops that picture with a warning.
        /// </summary>
        private const int MaxControls = 2000;
        /// <summary>
        /// 25 MiB, compared against the file length on disk, not against the decoded picture.
        /// </summary>
        private const long MaxImageBytes = 25L * 1024 * 1024;

        /// <summary>
        /// Captured once when the type is first used; every call goes through ?. so a null logger
        /// just means nothing is logged.
        /// </summary>
        private static readonly ILogService _log = App.Logger;

        /// <summary>
        /// Compared after ToLowerInvariant, so "Panel.PNG" passes; only the extension is checked
        /// here, never the file content.
        /// </summary>
        private static readonly string[] ImageExtensions =
            { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" };

        /// <summary>Colour words that pick the artwork. The named HC icon colours.</summary>
        private static readonly string[] ArtColors =
            { "white", "red", "green", "amber", "blue", "cyan", "magenta", "yellow" };

        /// <summary>Prefixes of names that can't be checked here, so they are noted as unchecked.</summary>
        private static readonly string[] MsfsFreePrefixes = { "L:", "H:", "LVAR:", "AVAR:", "BVAR:", "PMDG:" };

        /// <summary>Colour words a script may use, and the hex each one stands for.</summary>
        private static readonly Dictionary<string, string> NamedColors =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["white"] = "#FFFFFF",
                ["red"] = "#E53935",
                ["green"] = "#43A047",
                ["amber"] = "#FFB300",
                ["orange"] = "#FB8C00",
                ["blue"] = "#1E88E5",
                ["cyan"] = "#00BCD4",
                ["magenta"] = "#D81B60",
                ["yellow"] = "#FDD835",
                ["black"] = "#000000",
                ["gray"] = "#808080",
                ["grey"] = "#808080",
            };

        #region Build

        /// <summary>
        /// Reads a script and builds the panel, without installing it. Errors that
        /// make the panel unusable stop the build; anything else is a warning in the
        /// result and the panel is built from the parts that are valid.
        /// </summary>
        /// <param name="resolveImage">
        /// Turns a file name named in the script (a background picture) into a full
        /// path, or null if no picture was given for it. The caller asks the user.
        /// </param>
        public static BuildResult Build(
            string scriptText,
            Func<string, string> resolveImage,
            BuildOptions? options = null)
        {
            // Created before the try so that even a thrown exception still hands the caller a
            // result carrying the error text.
            var result = new BuildResult();

            try
            {
                // Passing no options means a fresh BuildOptions: the first SwitchLook value, no
                // layout only mode, and all four tidy switches on.
                BuildCore(scriptText, resolveImage, options ?? new BuildOptions(), result);
            }
            catch (Exception ex)
            {
                // A script it has not seen before must not be able to crash the app.
                // The build is read only until the caller installs it, so nothing
                // half made escapes from here.
                result.Panel = null;
                // Only the exception message reaches the user list; the log gets the same message
                // under its own code.
                result.Errors.Add("Something in the script could not be read: " + ex.Message);
                _log?.LogWarning(MODULE_ID, "PSB-W001", $"Panel script build failed: {ex.Message}");
            }

            // Guarantees that a returned Panel always comes with zero errors, which is exactly
            // what BuildResult.Ok tests; it also covers errors added after a panel was set.
            if (result.Errors.Count > 0)
                result.Panel = null;

            return result;
        }

        private static void BuildCore(
            string scriptText,
            Func<string, string> resolveImage,
            BuildOptions options,
            BuildResult result)
        {
            // The cheap checks come first, so an empty or huge paste is rejected before any JSON
            // work is done.
            if (string.IsNullOrWhiteSpace(scriptText))
            {
                result.Errors.Add("The script is empty. Paste the script, or open the file.");
                return;
            }

            // Counts UTF-16 characters, so the 2,000,000 limit is a character count, not a byte
            // count.
            if (scriptText.Length > MaxScriptChars)
            {
                result.Errors.Add("The script is too large to be a panel script.");
                return;
            }

            // Strips code fences or chatter around the script; null means no brace pair was found
            // at all.
            string? json = ExtractJson(scriptText);
            if (json == null)
            {
                result.Errors.Add("No JSON found. The script should start with { and end with }.");
                return;
            }

            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip,
                    MaxDepth = 64,
                });
            }
            catch (JsonException jx)
            {
                string where = jx.LineNumber != null ? $" (line {jx.LineNumber + 1})" : "";
                // Only the first line of the parser message is kept, since the rest adds position
                // details the user does not need.
                result.Errors.Add("The script is not valid JSON" + where + ". Fix it and try again: " +
                                  FirstLine(jx.Message));
                return;
            }

            // Every JsonElement, including those saved in pageDefs, borrows memory from this
            // document, so all reading of the script has to finish inside this block.
            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    result.Errors.Add("The script must be one JSON object, starting with {.");
                    return;
                }

                // Only a newer format is refused; a missing version or one at or below
                // FORMAT_VERSION builds. TryGetNumber also accepts "1" written as a string.
                if (TryGetNumber(root, "hcPanelScript", out double version) && version > FORMAT_VERSION)
                {
                    result.Errors.Add($"This script was written for a newer HangarControl (format {version}). " +
                                      "Update HangarControl to build it.");
                    return;
                }

                // A missing version is only a warning. This check uses the exact property name,
                // unlike the version read above, which matches any capitalisation.
                if (!root.TryGetProperty("hcPanelScript", out _))
                    result.Warnings.Add("The script has no \"hcPanelScript\": 1 line. Built it anyway.");

                var ctx = new Ctx { Result = result, ResolveImage = resolveImage, Options = options };

                // A missing "sim" means MSFS; the word is trimmed and lowercased before matching
                // the aliases below.
                string sim = (GetString(root, "sim") ?? "msfs").Trim().ToLowerInvariant();
                ctx.Sim = sim switch
                {
                    "xplane" or "x-plane" or "xp" or "xp12" or "xp11" => SimKind.XPlane,
                    "dcs" or "dcs world" => SimKind.Dcs,
                    "msfs" or "msfs2020" or "msfs2024" or "fs2020" or "fs2024" or "" => SimKind.Msfs,
                    _ => SimKind.Msfs,
                };
                // The alias list is repeated so that only a word outside it warns; for example
                // "flightsim" is read as MSFS with a warning, while "fs2024" is read silently.
                if (ctx.Sim == SimKind.Msfs && sim is not ("msfs" or "msfs2020" or "msfs2024" or "fs2020" or "fs2024" or ""))
                    result.Warnings.Add($"Unknown sim \"{sim}\". Read the script as MSFS.");

                // Read for every sim but checked against the library only for DCS; an unknown
                // aircraft is cleared so command lookups search every aircraft instead of failing
                // against one.
                ctx.DcsAircraft = NullIfBlank(GetString(root, "dcsAircraft"));
                if (ctx.Sim == SimKind.Dcs && ctx.DcsAircraft != null &&
                    AircraftLibraryService.Instance.GetAircraft(ctx.DcsAircraft) == null)
                {
                    result.Warnings.Add($"\"{ctx.DcsAircraft}\" is not one of HangarControl's DCS aircraft, " +
                                        "so DCS command ids were checked against every aircraft instead.");
                    ctx.DcsAircraft = null;
                }

                // Only the word "percent", in any case, switches TryGetBox to percent of the panel
                // size; anything else means pixels.
                ctx.Percent = string.Equals(GetString(root, "units")?.Trim(), "percent", StringComparison.OrdinalIgnoreCase);

                // Defaults are 1600 by 600 when the script gives no size or a size TryGetNumber
                // cannot read.
                double pw = TryGetNumber(root, "width", out var givenW) ? givenW : 1600;
                double ph = TryGetNumber(root, "height", out var givenH) ? givenH : 600;
                // Clamped to 200..7680 wide and 150..4320 high, then rounded. For example width
                // 10000 becomes 7680 with a warning.
                ctx.Width = (int)Math.Round(Math.Clamp(pw, 200, 7680));
                ctx.Height = (int)Math.Round(Math.Clamp(ph, 150, 4320));
                // A tolerance of 1 means rounding alone never warns: 1600.4 becomes 1600 silently,
                // while a height of 100 becomes 150 and produces the note "1600 x 100 ... 1600 x
                // 150".
                if (Math.Abs(ctx.Width - pw) > 1 || Math.Abs(ctx.Height - ph) > 1)
                    result.Warnings.Add($"Panel size {pw:0} x {ph:0} was out of range and was set to " +
                                        $"{ctx.Width} x {ctx.Height}.");

                // Panels are always built disabled; the name falls back to "Script Panel" and is
                // cut to 80 characters.
                var panel = new TouchPanelConfig
                {
                    Name = Truncate(NullIfBlank(GetString(root, "name")) ?? "Script Panel", 80),
                    Width = ctx.Width,
                    Height = ctx.Height,
                    Enabled = false,
                };

                // Panel picture. Added as a locked image layer under the controls so
                // it can never be moved or resized by accident.
                string? imageName = null;
                // Set only once a picture file has actually been found; the background layer and
                // PendingImages entries depend on it.
                string? imagePath = null;
                // The background picture stretches to fill unless the object form of "background"
                // names another fit.
                string fit = "fill";
                // A string "background" is either a colour or a file name; the object form can
                // carry a colour, an image and a fit together.
                if (root.TryGetProperty("background", out var bg))
                {
                    if (bg.ValueKind == JsonValueKind.String)
                    {
                        string? text = bg.GetString();
                        // LooksLikeColor accepts colour words, #hex, "transparent" and "none", so
                        // "cockpit.png" is taken as a picture file name instead.
                        if (LooksLikeColor(text))
                            panel.BackgroundColor = NormalizeColor(text!, panel.BackgroundColor);
                        else
                            imageName = NullIfBlank(text);
                    }
                    else if (bg.ValueKind == JsonValueKind.Object)
                    {
                        string? color = GetString(bg, "color");
                        if (LooksLikeColor(color))
                            panel.BackgroundColor = NormalizeColor(color!, panel.BackgroundColor);
                        imageName = NullIfBlank(GetString(bg, "image"));
                        // Only the object form can change the fit; unknown fit words keep "fill".
                        fit = NormalizeFit(GetString(bg, "fit"), "fill");
                    }
                }
                // Asks the caller's callback for the file; on any failure a warning is added and
                // the panel is built without a picture.
                if (imageName != null)
                    imagePath = ResolveImagePath(ctx, imageName, "The background picture");
                // BuildControl reads this flag: the Invisible look only hides controls when there
                // is a picture underneath to touch.
                ctx.HasBackgroundImage = imagePath != null;

                // Without a picture, BuildControl's invisible test is false for every control that
                // does not ask for it itself, so the controls get their normal look.
                if (options.Look == SwitchLook.Invisible && !ctx.HasBackgroundImage)
                {
                    result.Warnings.Add("Switch look is Invisible, but the script has no background picture " +
                                        "to touch, so the panel art was used instead.");
                }

                // Pages, or one list of controls.
                var pageDefs = new List<(string Name, JsonElement Controls)>();
                // "pages" wins over a top-level "controls"; if "pages" is an array, even an empty
                // one, the top-level list is never read.
                if (root.TryGetProperty("pages", out var pagesEl) && pagesEl.ValueKind == JsonValueKind.Array)
                {
                    // n counts every entry, so default page names and warning numbers match
                    // positions in the script even when a non-object entry is skipped silently.
                    int n = 0;
                    foreach (var pEl in pagesEl.EnumerateArray())
                    {
                        n++;
                        if (pEl.ValueKind != JsonValueKind.Object) continue;
                        if (!pEl.TryGetProperty("controls", out var cEl) || cEl.ValueKind != JsonValueKind.Array)
                        {
                            result.Warnings.Add($"Page {n} has no \"controls\" list. It was added empty.");
                            // default(JsonElement) has ValueKind Undefined, so the control loop
                            // below skips this page while it still gets its layers and background.
                            pageDefs.Add((NullIfBlank(GetString(pEl, "name")) ?? $"Page {n}", default(JsonElement)));
                            continue;
                        }
                        pageDefs.Add((NullIfBlank(GetString(pEl, "name")) ?? $"Page {n}", cEl));
                    }
                }
                else if (root.TryGetProperty("controls", out var singleEl) && singleEl.ValueKind == JsonValueKind.Array)
                {
                    pageDefs.Add(("Page 1", singleEl));
                }

                // Reached when neither list exists or "pages" held only non-object entries.
                if (pageDefs.Count == 0)
                {
                    result.Errors.Add("The script has no \"controls\" list (or \"pages\" with controls).");
                    return;
                }
                if (pageDefs.Count > 50)
                {
                    result.Errors.Add("The script has more than 50 pages.");
                    return;
                }

                // built counts controls across all pages for MaxControls; pageIndex advances only
                // for pages actually added.
                int built = 0;
                int pageIndex = 0;
                foreach (var (pageName, listEl) in pageDefs)
                {
                    var page = new TouchPanelPage
                    {
                        Name = Truncate(pageName, 60),
                        PageIndex = pageIndex,
                    };

                    // Created before the controls are read so its Id can be stamped on each
                    // widget; ZIndex 1 keeps the controls above the locked background at 0.
                    var ctrlLayer = new TouchPanelLayer { Name = "Controls", ZIndex = 1 };
                    page.Layers.Add(ctrlLayer);

                    // Each page gets its own background layer and widget, all with the same source
                    // path; Commit's dictionary imports that file only once.
                    if (imagePath != null)
                    {
                        var bgLayer = new TouchPanelLayer { Name = "Background", ZIndex = 0, Locked = true };
                        page.Layers.Add(bgLayer);
                        var bgWidget = new TouchPanelWidget
                        {
                            Type = WidgetType.Image,
                            LayerId = bgLayer.Id,
                            X = 0,
                            Y = 0,
                            W = ctx.Width,
                            H = ctx.Height,
                            Label = "Background",
                            ImageFit = fit,
                            BackgroundColor = "transparent",
                            BorderColor = "transparent",
                            BorderWidth = 0,
                            CornerRadius = 0,
                            PressAnimation = false,
                        };
                        page.Widgets.Add(bgWidget);
                        // The widget has no picture yet; Commit fills in ImageAsset once the file
                        // has been imported.
                        result.PendingImages.Add((bgWidget, imagePath));
                    }

                    if (listEl.ValueKind == JsonValueKind.Array)
                    {
                        int index = 0;
                        foreach (var cEl in listEl.EnumerateArray())
                        {
                            index++;
                            // Counts every entry, including non-objects that will be skipped; the
                            // 2001st entry anywhere in the script stops the build with an error.
                            if (++built > MaxControls)
                            {
                                result.Errors.Add($"The script has more than {MaxControls} controls.");
                                return;
                            }

                            // With one page the place reads "Control 4"; with several it reads
                            // like "Overhead, control 4".
                            string where = pageDefs.Count > 1
                                ? $"{pageName}, control {index}"
                                : $"Control {index}";

                            // In layout only mode the commands are stripped, so drop
                            // what building this control reported about them.
                            int warnMark = result.Warnings.Count;
                            int uncheckMark = result.Unchecked.Count;
                            // The unbound count is snapshotted too, because BuildControl may raise
                            // it for commands that layout only mode discards.
                            int unboundMark = result.ControlsUnbound;

                            TouchPanelWidget? w = BuildControl(ctx, cEl, where, ctrlLayer.Id);

                            // Rolls back only what this control added, so notes from earlier
                            // controls and pages survive.
                            if (w != null && options.LayoutOnly)
                            {
                                result.Warnings.RemoveRange(warnMark, result.Warnings.Count - warnMark);
                                result.Unchecked.RemoveRange(uncheckMark, result.Unchecked.Count - uncheckMark);
                                result.ControlsUnbound = unboundMark;

                                // StripCommands reports whether nothing acts any more; only
                                // pressable control types count towards the "ready for you to
                                // bind" total. PageNavTarget is not among the fields it clears.
                                if (StripCommands(w) && ctx.Touchable.Contains(w))
                                {
                                    result.ControlsUnbound++;
                                    ctx.LayoutOnlyUnbound++;
                                }
                            }

                            // A null result means the control was skipped and its warning was
                            // already added; ControlsBuilt counts only widgets placed on a page.
                            if (w != null)
                            {
                                page.Widgets.Add(w);
                                result.ControlsBuilt++;
                            }
                        }
                    }

                    // Tidy the layout: line controls up, fit their text, and move
                    // controls that sit on top of each other.
                    var layoutOptions = new PanelScriptLayout.Options
                    {
                        FitText = options.FitText,
                        FixOverlaps = options.FixOverlaps,
                        LineUp = options.LineUp,
                        MinTouchSize = options.MinTouchSize,
                    };
                    // Collected per page so each note can be prefixed with the page name when
                    // there are several pages.
                    var layoutNotes = new List<string>();
                    // The first callback names a widget for notes (its warning name, else its
                    // label, else "a control"); the second decides which widgets count as
                    // pressable.
                    PanelScriptLayout.Tidy(
                        page,
                        ctrlLayer.Id,
                        ctx.Width,
                        ctx.Height,
                        layoutOptions,
                        layoutNotes,
                        w => ctx.Names.TryGetValue(w, out var n) ? n : (string.IsNullOrEmpty(w.Label) ? "a control" : w.Label),
                        w => ctx.Touchable.Contains(w) || w.HasAnyAction());
                    foreach (var note in layoutNotes)
                        result.LayoutFixes.Add(pageDefs.Count > 1 ? $"{pageName}: {note}" : note);

                    panel.Pages.Add(page);
                    pageIndex++;
                }

                // Put first in LayoutFixes so the summary is read before the individual layout
                // notes.
                if (options.LayoutOnly && ctx.LayoutOnlyUnbound > 0)
                {
                    result.LayoutFixes.Insert(0,
                        "Layout only: the script's commands and states were left out, so " +
                        $"{ctx.LayoutOnlyUnbound} control{(ctx.LayoutOnlyUnbound == 1 ? " is" : "s are")} " +
                        "ready for you to bind.");
                }

                // A script whose controls all failed still builds when it has a background
                // picture, giving a panel that is just the picture.
                if (result.ControlsBuilt == 0 && imagePath == null)
                {
                    result.Errors.Add("No control in the script could be built. See the notes above and the panel script guide.");
                    return;
                }

                // The panel is attached only here, after every page is done, so any early return
                // leaves Panel null.
                result.Panel = panel;
            }
        }

        #endregion

        #region Controls

        /// <summary>
        /// Builds one widget from one script entry, or returns null after adding a warning. Along
        /// the way it records the widget's name and pressability in ctx, may queue a picture, and
        /// raises ControlsUnbound for controls it could not bind.
        /// </summary>
        private static TouchPanelWidget? BuildControl(Ctx ctx, JsonElement c, string where, Guid layerId)
        {
            var result = ctx.Result;
            if (c.ValueKind != JsonValueKind.Object)
            {
                result.Warnings.Add($"{where} is not an object and was skipped.");
                return null;
            }

            // Maps alias words to the canonical types; for example "Button" becomes "push" and
            // "annunciator" becomes "light". Unknown words pass through unchanged and are rejected
            // by the next switch.
            string type = (GetString(c, "type") ?? "").Trim().ToLowerInvariant();
            type = type switch
            {
                "switch" or "toggleswitch" or "bat" or "battoggle" => "toggle",
                "button" or "momentary" or "pushbutton" => "push",
                "rotary" or "multiposition" or "multi" or "selector switch" => "selector",
                "encoder" or "dial" => "knob",
                "slider" or "axis" => "lever",
                "indicator" or "lamp" or "annunciator" => "light",
                "text" => "label",
                "value" or "readout" => "display",
                "guard" or "covered" => "guarded",
                _ => type,
            };

            // "label" is read first, then "text"; both missing means an empty label.
            string label = GetString(c, "label") ?? GetString(c, "text") ?? "";
            // The label is cut to 120 characters. Line breaks are collapsed for the warning name,
            // so "Control 3" with label "MASTER\nBATT" is named "Control 3 (MASTER BATT)".
            string cleanLabel = Truncate(label.Trim(), 120);

            // Warnings name the control by its place and its label.
            string name = cleanLabel.Length > 0
                ? where + " (" + string.Join(" ", cleanLabel.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) + ")"
                : where;

            // Anything outside these eleven canonical types is skipped with a warning naming the
            // type that was given.
            switch (type)
            {
                case "toggle":
                case "rocker":
                case "guarded":
                case "display":
                case "push":
                case "knob":
                case "selector":
                case "lever":
                case "light":
                case "label":
                case "image":
                    break;
                default:
                    result.Warnings.Add(type.Length == 0
                        ? $"{name} has no \"type\" and was skipped."
                        : $"{name} has unknown type \"{type}\" and was skipped.");
                    return null;
            }

            // These sizes are used by TryGetBox when "w"/"h" are missing, unreadable, zero or
            // negative.
            var (defW, defH) = DefaultSize(type);

            // Both axes need a position, either from x/y or from the cx/cy centre; a missing one
            // skips the control.
            if (!TryGetBox(ctx, c, defW, defH, out double x, out double y, out double bw, out double bh))
            {
                result.Warnings.Add($"{name} has no position (x and y, or cx and cy) and was skipped.");
                return null;
            }

            // Created before any type check can reject the control, so a later early return just
            // drops this object.
            var w = new TouchPanelWidget
            {
                LayerId = layerId,
                X = x,
                Y = y,
                W = bw,
                H = bh,
                Label = cleanLabel,
                HoldContinuousSet = true,
            };
            // Keyed by reference, so two widgets with equal property values still keep separate
            // names for the layout notes.
            ctx.Names[w] = name;

            // Only these seven types are pressable; light, display, label and image are never
            // added to Touchable.
            switch (type)
            {
                case "toggle":
                case "rocker":
                case "guarded":
                case "push":
                case "knob":
                case "selector":
                case "lever":
                    ctx.Touchable.Add(w);
                    break;
            }

            // Rotation is clamped to -360..360 degrees.
            if (TryGetNumber(c, "rotation", out var rot))
                w.Rotation = Math.Clamp(rot, -360, 360);

            string? topLabel = NullIfBlank(GetString(c, "topLabel"));
            // The strip above the control is cut to 40 characters; a display may also fill it from
            // its label later.
            if (topLabel != null)
                w.TopLabel = Truncate(topLabel, 40);

            // The colour. A word means one of HangarControl's own icon colours and
            // picks the artwork for the states; plain hex colours and the button
            // styling override that. The button light is the same colour.
            string colorWord = (GetString(c, "color") ?? "").Trim();
            // A colour word gives its table hex and a #hex gives the normalised hex; anything else
            // gives null. For example "orange" gives #FB8C00, but orange is not an art colour, so
            // the artwork stays the default one.
            string? accentHex = AccentHex(colorWord);

            string? textColor = GetString(c, "textColor");
            // A font size is clamped to 6..120; without one, each look works out its own size from
            // the box.
            double? fontSize = TryGetNumber(c, "fontSize", out var fsz) ? Math.Clamp(fsz, 6, 120) : null;
            string? bgText = GetString(c, "background");
            // A control is hidden either on request or because the global Invisible look applies
            // and there is a picture underneath.
            bool invisible = GetBool(c, "invisible") ||
                             (ctx.Options.Look == SwitchLook.Invisible && ctx.HasBackgroundImage);

            switch (type)
            {
                case "label":
                {
                    // Labels are dropped under the Invisible look with a picture; InvisibleNoted
                    // makes the note appear once per build, not once per label.
                    if (ctx.Options.Look == SwitchLook.Invisible && ctx.HasBackgroundImage)
                    {
                        if (!ctx.InvisibleNoted)
                        {
                            ctx.InvisibleNoted = true;
                            result.LayoutFixes.Add("Switch look is Invisible, so the text labels were left out. Your picture already shows them.");
                        }
                        return null;
                    }
                    w.Type = WidgetType.Label;
                    w.BackgroundColor = LooksLikeColor(bgText) ? NormalizeColor(bgText!, "transparent") : "transparent";
                    w.BorderColor = "transparent";
                    w.BorderWidth = 0;
                    w.CornerRadius = 0;
                    w.PressAnimation = false;
                    // Text colour priority: an explicit "textColor", then the accent colour, then
                    // white.
                    w.TextColor = LooksLikeColor(textColor) ? NormalizeColor(textColor!, "#FFFFFF") : (accentHex ?? "#FFFFFF");
                    // Defaults to 55% of the box height, clamped to 9..48; the default 36 high
                    // label gets round(19.8) = 20.
                    w.FontSize = fontSize ?? Math.Clamp(Math.Round(bh * 0.55), 9, 48);
                    // Checked after styling, but the styled widget is discarded anyway when there
                    // is no text.
                    if (cleanLabel.Length == 0)
                    {
                        result.Warnings.Add($"{where} is a label with no text and was skipped.");
                        return null;
                    }
                    break;
                }

                case "image":
                {
                    w.Type = WidgetType.Image;
                    // Image widgets carry no caption; the fit defaults to "contain", unlike the
                    // background, which defaults to "fill".
                    w.Label = "";
                    w.BackgroundColor = "transparent";
                    w.BorderColor = "transparent";
                    w.BorderWidth = 0;
                    w.CornerRadius = 0;
                    w.PressAnimation = false;
                    w.ImageFit = NormalizeFit(GetString(c, "fit"), "contain");
                    string? file = NullIfBlank(GetString(c, "image"));
                    if (file == null)
                    {
                        result.Warnings.Add($"{name} is an image with no \"image\" file name and was skipped.");
                        return null;
                    }
                    // ResolveImagePath has already added the reason to the warnings when it
                    // returns null.
                    string? imagePath = ResolveImagePath(ctx, file, name);
                    if (imagePath == null)
                        return null;
                    result.PendingImages.Add((w, imagePath));
                    break;
                }

                case "display":
                {
                    w.Type = WidgetType.Display;
                    w.BackgroundColor = LooksLikeColor(bgText) ? NormalizeColor(bgText!, "#101010") : "#101010";
                    w.TextColor = LooksLikeColor(textColor) ? NormalizeColor(textColor!, "#FFFFFF") : "#FFFFFF";

                    // For a display "label" names the readout, so it becomes the strip above the value.
                    if (cleanLabel.Length > 0 && w.TopLabel == null)
                        w.TopLabel = cleanLabel;
                    // The label moves to the strip above unless the script set "topLabel", and the
                    // widget's own label is cleared so only the value shows.
                    w.Label = "";
                    w.PressAnimation = false;

                    // A missing or unreadable value still builds the display, counted as unbound
                    // so the user can pick the variable later.
                    if (!c.TryGetProperty("value", out var valEl) ||
                        !TryReadVariable(ctx, valEl, name, out string vt, out string vv, out string vu, out string? vf))
                    {
                        result.Warnings.Add($"{name} is a display with no \"value\" to show. Pick the variable in the editor.");
                        result.ControlsUnbound++;
                        break;
                    }

                    // The format defaults to "F0"; the value font defaults to 42% of the height
                    // clamped to 10..72, so the default 70 high display gets round(29.4) = 29.
                    w.DisplayValues = new List<DisplayValueBinding>
                    {
                        new DisplayValueBinding
                        {
                            VarType = vt,
                            Variable = vv,
                            Units = vu,
                            Format = vf ?? "F0",
                            Color = accentHex,
                            FontSize = fontSize ?? Math.Clamp(Math.Round(bh * 0.42), 10, 72),
                        },
                    };
                    break;
                }

                case "lever":
                {
                    // A lever is a continuous slider, vertical unless the script says
                    // "horizontal"; invisible levers keep only the hidden touch strip.
                    w.Type = WidgetType.Slider;
                    w.SliderMode = "continuous";
                    w.SliderOrientation = Orientation(c, "vertical");
                    w.SliderDisplayStyle = invisible ? "hidden" : "slider";
                    ApplyPlainLook(w, bgText, textColor, accentHex, fontSize, invisible);

                    string? axis = NullIfBlank(GetString(c, "axis"));
                    // "axis" can be a plain string or an object; in the object the first non-null
                    // of event, dataref, dcs and axis is used.
                    if (axis == null && c.TryGetProperty("axis", out var axEl) && axEl.ValueKind == JsonValueKind.Object)
                        axis = NullIfBlank(GetString(axEl, "event") ?? GetString(axEl, "dataref") ??
                                           GetString(axEl, "dcs") ?? GetString(axEl, "axis"));
                    if (axis == null)
                    {
                        result.Warnings.Add($"{name} is a lever with no \"axis\". Pick it in the editor.");
                        result.ControlsUnbound++;
                        break;
                    }
                    // ResolveAxis returns null when the axis cannot be driven; the display text
                    // keeps what the script wrote either way.
                    w.SliderAxisEvent = ResolveAxis(ctx, axis, name);
                    w.SliderAxisDisplay = axis;
                    if (w.SliderAxisEvent == null)
                        result.ControlsUnbound++;
                    break;
                }

                case "knob":
                {
                    // A knob is a stepped slider, horizontal by default, using increase and
                    // decrease actions read with the Step role.
                    w.Type = WidgetType.Slider;
                    w.SliderMode = "stepped";
                    w.SliderOrientation = Orientation(c, "horizontal");
                    w.SliderDisplayStyle = invisible ? "hidden" : "zone";
                    ApplyPlainLook(w, bgText, textColor, accentHex, fontSize, invisible);

                    var inc = ReadSingle(ctx, c, "increase", name, ActionRole.Step);
                    var dec = ReadSingle(ctx, c, "decrease", name, ActionRole.Step);
                    w.SliderIncAction = inc;
                    w.SliderDecAction = dec;
                    // Neither direction bound counts as unbound; one missing direction only warns,
                    // and the widget keeps the one it has.
                    if (inc == null && dec == null)
                    {
                        result.ControlsUnbound++;
                        NoteUnbound(ctx, c, name, "increase", "decrease");
                    }
                    else if (inc == null || dec == null)
                    {
                        result.Warnings.Add($"{name} only turns one way: it needs both \"increase\" and \"decrease\".");
                    }
                    break;
                }

                default: // toggle, rocker, guarded, push, selector, light
                {
                    // Every remaining type becomes a button; the type-specific part below fills
                    // one ButtonBinding.
                    w.Type = WidgetType.Button;
                    // Filled in below and attached to the widget only if at least one action ends
                    // up in it.
                    var b = new ButtonBindingStore.ButtonBinding();
                    // Read before the actions, since several modes and colours below depend on
                    // whether a state variable was accepted.
                    bool actionSet = ApplyState(ctx, c, w, name);

                    // The picture for the look it is wearing. Generated magneto
                    // switch art keeps its own legend, so leave its label off.
                    string? iconId = ResolveStyle(ctx, c, type, colorWord, accentHex, name,
                        positions: CountPositions(c));

                    // ResolveStyle already returns null for PlainButtons; this also removes art
                    // from invisible controls.
                    if (ctx.Options.Look == SwitchLook.PlainButtons || invisible)
                        iconId = null;

                    // For generated magneto art the caption is cleared, and the selector rules
                    // below also leave their position labels off.
                    bool artCarriesLegend = ArtCarriesLegend(iconId);
                    if (artCarriesLegend)
                    {
                        cleanLabel = "";
                        w.Label = "";
                    }

                    // Three looks: artwork, a plain plate, or a transparent touch area.
                    if (iconId != null)
                    {
                        ApplyIconLook(w, iconId, cleanLabel, topLabel != null, accentHex, textColor, fontSize,
                            ctx.Options.FitText);
                    }
                    else if (!invisible)
                    {
                        ApplyPlainLook(w, bgText, textColor, accentHex, fontSize, false);
                    }
                    else
                    {
                        ApplyPlainLook(w, bgText, textColor, accentHex, fontSize, true);
                    }

                    // Tracks whether anything at all was bound, for the unbound count and for
                    // attaching the binding.
                    bool anyAction = false;
                    switch (type)
                    {
                        case "light":
                        {
                            // Lights do not press. Without art they stay dark
                            // until their state lights them.
                            w.PressAnimation = false;
                            // Without art, a light shows a dark plate with grey text until its
                            // state makes it active in the accent colour, or amber if none was
                            // given.
                            if (iconId == null && !invisible)
                            {
                                w.BackgroundColor = LooksLikeColor(bgText) ? NormalizeColor(bgText!, "#1A1A1A") : "#1A1A1A";
                                w.TextColor = "#5A5A5A";
                                w.ActiveBackgroundColor = accentHex ?? "#FFB300";
                                w.ActiveTextColor = "#101010";
                            }
                            if (!actionSet)
                                result.Warnings.Add($"{name} is a light with no \"state\", so it will never light up. Pick its variable in the editor.");
                            break;
                        }

                        case "toggle":
                        case "rocker":
                        case "guarded":
                        {
                            // Read with the Latching role, so DCS commands here are not pulsed
                            // unless the command library says otherwise.
                            var onA = ReadSingle(ctx, c, "on", name, ActionRole.Latching);
                            var offA = ReadSingle(ctx, c, "off", name, ActionRole.Latching);
                            if (onA != null && offA != null)
                            {
                                // The two actions go into a step list, taken in turn; the mode
                                // depends on whether a state was read, 4 when it was and 3 when
                                // not.
                                b.ShortStep = new List<ButtonBindingStore.ActionSpec> { onA, offA };
                                b.ShortActionMode = actionSet ? 4 : 3;
                                anyAction = true;
                            }
                            else
                            {
                                // The fallback order is: both on and off, then "press" when
                                // neither was given, then the lone on or off sent on every tap. A
                                // "press" is ignored whenever on or off was read.
                                var single = onA ?? offA;
                                if (single == null && ReadSlot(ctx, c, "press", name, ActionRole.Latching, out var pSingle, out var pSeq))
                                {
                                    SetSlot(b, "short", pSingle, pSeq);
                                    anyAction = true;
                                }
                                else if (single != null)
                                {
                                    b.Short = single;
                                    anyAction = true;
                                    result.Warnings.Add($"{name} only has \"{(onA != null ? "on" : "off")}\". It sends that on every tap; add the other one in the editor.");
                                }
                            }
                            // NoteUnbound stays silent when any of the keys exists, since
                            // ReadAction has already warned about an entry it could not read.
                            if (!anyAction)
                                NoteUnbound(ctx, c, name, "on", "off");
                            break;
                        }

                        case "selector":
                        {
                            // Each tap steps to the next position. With a "state",
                            // the art and the caption follow the position it is in.
                            bool positionsDone = false;
                            // Only an array of positions takes this path; any other value falls
                            // through to increase and decrease.
                            if (c.TryGetProperty("positions", out var posEl) && posEl.ValueKind == JsonValueKind.Array)
                            {
                                var steps = new List<ButtonBindingStore.ActionSpec>();
                                var watch = new List<WatchStateRule>();
                                int n = 0;
                                int blanks = 0;
                                bool rotates = false;
                                // The number of positions the chosen art can show, or 1 with no
                                // art or art of a single position.
                                int iconPositions = iconId != null
                                    ? IconLibrary.Instance.GetIcon(iconId)?.PositionCount ?? 1
                                    : 1;
                                foreach (var pEl in posEl.EnumerateArray())
                                {
                                    // At most 20 positions are read; the 21st triggers the warning
                                    // and the rest are ignored.
                                    if (n >= 20)
                                    {
                                        result.Warnings.Add($"{name} has more than 20 positions; the rest were left out.");
                                        break;
                                    }
                                    string positionWhere = $"{name} position {n + 1}";
                                    ButtonBindingStore.ActionSpec? posAction = null;
                                    string? posLabel = null;
                                    double? posValue = null;
                                    double? posAngle = null;

                                    // An object position can carry label, value, angle and action;
                                    // any other entry is read as the action itself.
                                    if (pEl.ValueKind == JsonValueKind.Object)
                                    {
                                        posLabel = NullIfBlank(GetString(pEl, "label"));
                                        if (TryGetNumber(pEl, "value", out var pv))
                                            posValue = pv;
                                        if (TryGetNumber(pEl, "angle", out var pa))
                                        {
                                            posAngle = pa;
                                            rotates = true;
                                        }
                                        if (pEl.TryGetProperty("action", out var pAct))
                                            posAction = ReadAction(ctx, pAct, positionWhere, ActionRole.Latching);
                                    }
                                    else
                                    {
                                        posAction = ReadAction(ctx, pEl, positionWhere, ActionRole.Latching);
                                    }
                                    if (posAction == null)
                                        blanks++;

                                    // A placeholder None action keeps step indexes aligned with
                                    // the watch rules, so position n always matches rule n.
                                    steps.Add(posAction ?? new ButtonBindingStore.ActionSpec
                                    {
                                        Kind = ButtonBindingStore.ActionKind.None,
                                    });
                                    // The value defaults to the position index. With three plain
                                    // positions on 3-position art the rules get values 0, 1, 2,
                                    // icon positions 1, 2, 3 and highlight off, on, on; with
                                    // 2-position art and four positions the icon positions are 1,
                                    // 2, 2, 2.
                                    var rule = new WatchStateRule
                                    {
                                        Operator = "==",
                                        Value = posValue ?? n,
                                        Label = posLabel != null && !artCarriesLegend ? Truncate(posLabel, 30) : null,
                                        IconPosition = iconPositions > 1 ? Math.Min(n + 1, iconPositions) : 0,
                                        Highlight = Math.Abs(posValue ?? n) > 0.0001,
                                    };
                                    if (posAngle != null)
                                        rule.Rotation = Math.Clamp(posAngle.Value, -360, 360);
                                    watch.Add(rule);
                                    n++;
                                }

                                // Fewer than two positions only warns; the selector is still built
                                // with what it has.
                                if (steps.Count < 2)
                                    result.Warnings.Add($"{name} needs at least 2 positions.");
                                if (blanks > 0 && blanks == steps.Count)
                                    result.Warnings.Add($"{name} has nothing bound: none of its positions has an action. Bind it in the editor.");

                                // The step list is used as long as at least one position has an
                                // action, with mode 2, and the blank ones send nothing.
                                if (steps.Count > 0 && blanks < steps.Count)
                                {
                                    b.ShortStep = steps;
                                    b.ShortActionMode = 2;
                                    anyAction = true;
                                    if (blanks > 0)
                                        result.Warnings.Add(
                                            $"{name}: {blanks} position{(blanks == 1 ? " has" : "s have")} " +
                                            $"no action, so tapping into {(blanks == 1 ? "it" : "them")} sends nothing.");
                                }
                                // Rules are applied only with a readable state; RotateFromStates
                                // is set only if some position gave an angle.
                                if (actionSet && watch.Count > 0)
                                {
                                    w.WatchStates = watch;
                                    if (rotates)
                                        w.RotateFromStates = true;
                                }
                                else if (watch.Count > 0 && !actionSet && anyAction)
                                {
                                    result.Warnings.Add($"{name} has no \"state\", so it can't show which position it is in, and taps start from the first position.");
                                }
                                positionsDone = true;
                            }

                            // Without a positions list, increase goes on the short press and
                            // decrease on the long press.
                            if (!positionsDone)
                            {
                                // No positions list: up and down are still useful.
                                var inc = ReadSingle(ctx, c, "increase", name, ActionRole.Step);
                                var dec = ReadSingle(ctx, c, "decrease", name, ActionRole.Step);
                                if (inc != null) { b.Short = inc; anyAction = true; }
                                if (dec != null) { b.Long = dec; anyAction = true; }

                                var st = iconId != null ? IconLibrary.Instance.GetIcon(iconId) : null;
                                // With a state and multi-position art, default rules map value i
                                // to icon position i + 1 and highlight every value above 0.
                                if (actionSet && st != null && st.PositionCount > 1)
                                {
                                    w.WatchStates = Enumerable.Range(0, st.PositionCount)
                                        .Select(i => new WatchStateRule
                                        {
                                            Operator = "==",
                                            Value = i,
                                            IconPosition = i + 1,
                                            Highlight = i > 0,
                                        })
                                        .ToList();
                                }
                                if (inc != null && dec == null)
                                    result.Warnings.Add($"{name} has no \"decrease\", so it only turns one way.");
                                if (!anyAction)
                                    NoteUnbound(ctx, c, name, "positions", "increase", "decrease");
                            }

                            break;
                        }

                        default: // push
                        {
                            // "goToPage" turns it into a page button.
                            if (c.TryGetProperty("goToPage", out var gp))
                            {
                                // "next" gives -1 and "previous" gives -2; page numbers are
                                // 1-based in the script and 0-based here, so "3" or 3 gives 2.
                                int? target = gp.ValueKind switch
                                {
                                    JsonValueKind.String => (gp.GetString() ?? "").Trim().ToLowerInvariant() switch
                                    {
                                        "next" => -1,
                                        "previous" or "prev" or "back" => -2,
                                        var s when int.TryParse(s, out int n) => n - 1,
                                        _ => (int?)null,
                                    },
                                    JsonValueKind.Number when gp.TryGetInt32(out int n) => n - 1,
                                    _ => (int?)null,
                                };
                                // Anything below -2 is rejected; for example page -4 gives -5 and
                                // warns.
                                if (target != null && target.Value >= -2)
                                {
                                    w.PageNavTarget = target.Value;
                                    anyAction = true;
                                }
                                else
                                {
                                    result.Warnings.Add($"{name} has a \"goToPage\" HangarControl can't read. " +
                                                        "Use a page number, \"next\" or \"previous\".");
                                }
                            }

                            // Press, release and long press are each read with the Momentary role,
                            // so DCS commands here are pulsed by default.
                            if (ReadSlot(ctx, c, "press", name, ActionRole.Momentary, out var pSingle, out var pSeq))
                            {
                                SetSlot(b, "short", pSingle, pSeq);
                                anyAction = true;
                            }
                            if (ReadSlot(ctx, c, "release", name, ActionRole.Momentary, out var rSingle, out var rSeq))
                            {
                                SetSlot(b, "release", rSingle, rSeq);
                                anyAction = true;
                            }
                            if (ReadSlot(ctx, c, "longPress", name, ActionRole.Momentary, out var lSingle, out var lSeq))
                            {
                                SetSlot(b, "long", lSingle, lSeq);
                                anyAction = true;
                            }
                            // A push button with a state and no art lights in the accent colour,
                            // falling back to #C04000, while the state is active.
                            if (iconId == null && !invisible && actionSet)
                            {
                                w.ActiveBackgroundColor = accentHex ?? "#C04000";
                                w.ActiveTextColor = "#101010";
                            }

                            if (!anyAction)
                                NoteUnbound(ctx, c, name, "press");
                            break;
                        }
                    }

                    // The same active colours apply to the other button types with a state, unless
                    // the light or push branch set them already, or the control shows its state
                    // through watch rules.
                    if (iconId == null && !invisible && actionSet && w.ActiveBackgroundColor == null && w.WatchStates == null)
                    {
                        w.ActiveBackgroundColor = accentHex ?? "#C04000";
                        w.ActiveTextColor = "#101010";
                    }

                    // The binding is attached only when something is bound; otherwise the widget
                    // stays plain and counts as unbound.
                    if (anyAction)
                    {
                        b.HoldContinuous = false;
                        w.Binding = b;
                    }
                    else
                    {
                        result.ControlsUnbound++;
                    }
                    break;
                }
            }

            return w;
        }

        /// <summary>
        /// Removes the script's commands and states from a control, keeping where it
        /// goes and how it looks. Returns whether nothing is left that acts.
        /// </summary>
        private static bool StripCommands(TouchPanelWidget w)
        {
            // Placement, size, label, art, colours, layer and rotation all stay; only what sends
            // commands or watches variables is cleared.
            w.Binding = null;
            w.ActionKind = ButtonBindingStore.ActionKind.None;
            w.SimEvent = null;
            w.SimData = null;
            w.SliderIncAction = null;
            w.SliderDecAction = null;
            w.SliderAxisEvent = null;
            w.SliderAxisDisplay = null;
            w.WatchType = null;
            w.WatchVariable = null;
            w.WatchStates = null;
            w.RotateFromStates = false;
            w.ActiveBackgroundColor = null;
            w.ActiveTextColor = null;
            w.DisplayValues = null;
            return !w.HasAnyAction();
        }

        /// <summary>
        /// The size a control gets when the script gives none or a non-positive one; TryGetBox then
        /// clamps it to the panel.
        /// </summary>
        private static (double W, double H) DefaultSize(string type) => type switch
        {
            "toggle" or "guarded" => (70, 110),
            "rocker" => (70, 110),
            "push" => (90, 90),
            "selector" => (130, 130),
            "knob" => (110, 110),
            "lever" => (80, 260),
            "light" => (120, 50),
            "display" => (160, 70),
            "label" => (160, 36),
            "image" => (200, 150),
            _ => (100, 100),
        };

        private static void ApplyPlainLook(
            TouchPanelWidget w,
            string? bg,
            string? textColor,
            string? accentHex,
            double? fontSize,
            bool invisible)
        {
            // Only the touch area is left, with no plate, border, text or rounding, so the picture
            // underneath shows through.
            if (invisible)
            {
                // Only the touch area stays, over the picture.
                w.BackgroundColor = "transparent";
                w.BorderColor = "transparent";
                w.BorderWidth = 0;
                w.TextColor = "transparent";
                w.CornerRadius = 0;
                return;
            }
            // Colours the script gave override the widget's defaults; an unreadable colour leaves
            // the default in place.
            if (LooksLikeColor(bg)) w.BackgroundColor = NormalizeColor(bg!, w.BackgroundColor);
            if (LooksLikeColor(textColor)) w.TextColor = NormalizeColor(textColor!, w.TextColor);
            if (accentHex != null) w.BorderColor = accentHex;
            // Defaults to 20% of the shorter side, clamped to 9..28; a default 70 x 110 toggle
            // gets round(14) = 14.
            w.FontSize = fontSize ?? Math.Clamp(Math.Round(Math.Min(w.W, w.H) * 0.20), 9, 28);
        }

        /// <summary>
        /// The picture behind a button. The plate colours come off so only the art
        /// shows, and the caption size follows the button size unless the script
        /// gave one.
        /// </summary>
        private static void ApplyIconLook(
            TouchPanelWidget w,
            string iconId,
            string label,
            bool hasTopLabel,
            string? accentHex,
            string? textColor,
            double? fontSize,
            bool fitText)
        {
            w.IconId = iconId;
            w.Label = label;
            w.BackgroundColor = "transparent";
            w.BorderColor = "transparent";
            w.BorderWidth = 0;
            w.CornerRadius = 0;
            if (accentHex != null) w.IconColor = accentHex;
            if (LooksLikeColor(textColor)) w.TextColor = NormalizeColor(textColor!, w.TextColor);

            // The caption defaults to 16% of the shorter side, clamped to 9..22, and the top label
            // to 85% of that, clamped to 8..20; for 70 x 110 that is round(11.2) = 11 and
            // round(9.35) = 9.
            double size = fontSize ?? Math.Clamp(Math.Round(Math.Min(w.W, w.H) * 0.16), 9, 22);
            w.FontSize = size;
            w.TopLabelFontSize = Math.Clamp(Math.Round(size * 0.85), 8, 20);

            // Runs last so it sees the final label, sizes and font.
            PanelScriptLayout.LayoutIcon(w, fitText);
        }

        /// <summary>
        /// True for the switch art that carries its own legend ("ON", "START"). Those
        /// get no caption of ours, so one switch never shows two captions.
        /// </summary>
        private static bool ArtCarriesLegend(string? iconId) =>
            iconId != null && iconId.StartsWith("mag_switch", StringComparison.Ordinal);

        /// <summary>
        /// The length of the positions array, or 0 with none; ResolveStyle uses it to pick art with
        /// a matching number of positions.
        /// </summary>
        private static int CountPositions(JsonElement c)
        {
            if (c.TryGetProperty("positions", out var p) && p.ValueKind == JsonValueKind.Array)
                return p.GetArrayLength();
            return 0;
        }

        /// <summary>
        /// Picks the artwork for a control's look, or returns null for no artwork.
        ///
        /// <paramref name="colorWord"/> is a colour word from the script
        /// (the named HC icon colours) and <paramref name="accentHex"/> is the matching hex,
        /// or null if the script gave a plain hex colour the artwork can not use.
        /// An explicit style from the list always wins over both.
        /// </summary>
        private static string? ResolveStyle(
            Ctx ctx,
            JsonElement c,
            string type,
            string colorWord,
            string? accentHex,
            string name,
            int positions)
        {
            // PlainButtons never uses art, so nothing else needs reading.
            var look = ctx.Options.Look;
            if (look == SwitchLook.PlainButtons)
                return null;

            // Only an HC icon colour picks the artwork; a hex colour leaves the
            // default white "off" face.
            string word = colorWord.ToLowerInvariant();
            // A word outside the art colours, such as "orange" or any #hex, becomes empty, and the
            // default face is used.
            if (!ArtColors.Contains(word)) word = "";

            // "flat keys" keeps the styling intent (names, warnings), but switches
            // use the legacy drawn faces instead of the panel art.
            bool flatKeys = look == SwitchLook.FlatKeys;

            // An explicit style wins over the colour; "none" turns art off even under the PanelArt
            // look.
            string? style = NullIfBlank(GetString(c, "style"));
            if (style != null)
            {
                if (string.Equals(style, "none", StringComparison.OrdinalIgnoreCase))
                    return null;

                // The style must both resolve to an id and exist in the library; otherwise it
                // warns and falls through to the default for the type.
                string? id = IconLibrary.Instance.ResolveIconId(style);
                if (id != null && IconLibrary.Instance.GetIcon(id) != null)
                {
                    // AsScript takes the script's style as given, whatever art it names.
                    if (look == SwitchLook.AsScript)
                        return id;

                    // Ordinary switch art from these families is replaced by the chosen look; any
                    // other art, such as rotaries or magnetos, is always kept.
                    bool legacySwitchArt = id.StartsWith("generic_toggle_", StringComparison.Ordinal) ||
                                           id.StartsWith("generic_push_", StringComparison.Ordinal) ||
                                           id.StartsWith("mil_toggle_", StringComparison.Ordinal) ||
                                           id.StartsWith("mil_push_", StringComparison.Ordinal) ||
                                           id.StartsWith("mil_guarded_", StringComparison.Ordinal);
                    if (!legacySwitchArt)
                        return id;

                    // Panel art and flat keys: a plain switch style only lends its colour.
                    if (word.Length == 0)
                        word = ArtColorOf(id);
                }
                else
                {
                    // The control still gets art, just the default for its type.
                    ctx.Result.Warnings.Add($"{name} asked for style \"{style}\", " +
                                            "which HangarControl doesn't have. Used the default look.");
                }
            }

            switch (type)
            {
                case "toggle":
                    // For example a red toggle gives "mil_toggle_red" under panel art and
                    // "generic_toggle_red" under flat keys.
                    return flatKeys ? "generic_toggle_" + Pick("white") : MilToggle(word);

                case "rocker":
                {
                    // Rockers ignore the flat keys setting; only "horizontal" picks the horizontal
                    // rocker, and anything else gives the vertical one.
                    string? orient = GetString(c, "orientation");
                    string? o = orient != null ? orient.Trim() : null;
                    string dir = string.Equals(o, "horizontal", StringComparison.OrdinalIgnoreCase)
                        ? "generic_hrock_"
                        : "generic_vrock_";
                    return dir + Pick("white");
                }

                case "guarded":
                    // Guards under panel art come only in yellow and red; "amber" and "yellow"
                    // pick the yellow one, and every other colour picks red.
                    return flatKeys
                        ? "generic_toggle_" + Pick("red")
                        : (word is "yellow" or "amber") ? "mil_guarded_yellow" : "mil_guarded_red";

                case "push":
                    return flatKeys ? "generic_push_" + Pick("white") : MilPush(word);

                case "selector":
                    // The art is chosen by the number of positions: 3 gives the three-position
                    // rotary, 5 the magneto, 2 toggle art, and any other count a rotary, amber or
                    // white.
                    if (positions == 3) return "pos3_rotary";
                    if (positions == 5) return "mag_switch";
                    if (positions == 2)
                        return flatKeys ? "generic_toggle_" + Pick("white") : MilToggle(word);
                    return word is "amber" or "yellow" ? "mil_rotary_amber" : "mil_rotary_white";

                case "light":
                    // Lights get art only under flat keys; under panel art they use the plain lamp
                    // look set in BuildControl.
                    return flatKeys ? "generic_light_" + Pick("amber") : null;

                default:
                    return null;
            }

            // The colour word when there is one, else the fallback for that art family.
            string Pick(string fallback) => word.Length > 0 ? word : fallback;
        }

        private static string ArtColorOf(string iconId)
        {
            // The colour is read from the text after the last underscore: "mil_toggle_green" gives
            // "green", and an id with no art colour at its end gives "".
            int at = iconId.LastIndexOf('_');
            string tail = at >= 0 ? iconId.Substring(at + 1) : "";
            return ArtColors.Contains(tail) ? tail : "";
        }

        /// <summary>
        /// Anything that is not red, green, amber or yellow gets the white toggle.
        /// </summary>
        private static string MilToggle(string color) => color switch
        {
            "red" => "mil_toggle_red",
            "green" => "mil_toggle_green",
            "amber" or "yellow" => "mil_toggle_amber",
            _ => "mil_toggle_white",
        };

        /// <summary>
        /// Same colour rules as MilToggle, for push button art.
        /// </summary>
        private static string MilPush(string color) => color switch
        {
            "red" => "mil_push_red",
            "green" => "mil_push_green",
            "amber" or "yellow" => "mil_push_amber",
            _ => "mil_push_white",
        };

        private static string Orientation(JsonElement c, string fallback)
        {
            // Only the exact words, after trimming and lowercasing, are accepted; anything else
            // gives the type's own fallback.
            string o = (GetString(c, "orientation") ?? "").Trim().ToLowerInvariant();
            return o is "horizontal" or "vertical" ? o : fallback;
        }

        /// <summary>Reads the "state" a control lights up from. Returns false when there is none.</summary>
        private static bool ApplyState(Ctx ctx, JsonElement c, TouchPanelWidget w, string name)
        {
            // A missing "state" is not an error; the caller simply gets no watch and no
            // state-dependent mode.
            if (!c.TryGetProperty("state", out var s))
                return false;

            // TryReadVariable may already have added a more specific warning, for example for a
            // DataRef, before this general one.
            if (!TryReadVariable(ctx, s, name, out var type, out var variable, out var units, out _))
            {
                ctx.Result.Warnings.Add($"{name} has a \"state\" HangarControl can't read. Set it in the editor's State Monitor.");
                return false;
            }

            w.WatchType = type;
            w.WatchVariable = variable;
            w.WatchUnits = units;
            // "onAt" is read only from the object form and becomes the activation threshold.
            if (s.ValueKind == JsonValueKind.Object && TryGetNumber(s, "onAt", out var onAt))
                w.WatchActiveThreshold = onAt;
            return true;
        }

        /// <summary>
        /// Reads a value, a state, or a display readout.
        /// Accepts the shorthand (<c>"value": "F_VAR"</c>) and the full form
        /// (<c>"value": { "var": "...", "type": "simvar", "units": "feet" }</c>).
        /// </summary>
        private static bool TryReadVariable(
            Ctx ctx,
            JsonElement el,
            string name,
            out string type,
            out string variable,
            out string units,
            out string? format)
        {
            // Defaults used when the script gives only a name: simvar type and "number" units.
            type = "simvar";
            variable = "";
            units = "number";
            format = null;
            string? typeWord = null;

            if (el.ValueKind == JsonValueKind.String)
            {
                // The shorthand form is just the variable name, with the type guessed below.
                variable = el.GetString() ?? "";
            }
            else if (el.ValueKind == JsonValueKind.Object)
            {
                // The name is taken from "var", then "variable", then "name".
                variable = GetString(el, "var") ?? GetString(el, "variable") ?? GetString(el, "name") ?? "";
                typeWord = GetString(el, "type");
                string? u = NullIfBlank(GetString(el, "units"));
                if (u != null) units = u;
                // Unknown formats become null, and a display then uses "F0".
                format = NormalizeFormat(GetString(el, "format"));
            }
            else
            {
                return false;
            }

            variable = variable.Trim();
            if (string.IsNullOrEmpty(variable))
                return false;

            // Without a type, the prefix decides, then the sim: "L:FOO" gives lvar, and under DCS
            // "123" gives dcsarg while "FOO" gives dcsloget.
            string t = (typeWord ?? "").Trim().ToLowerInvariant();
            if (t.Length == 0)
            {
                // No type given: guess it from the prefix, then from the sim.
                if (variable.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) t = "lvar";
                else if (variable.StartsWith("B:", StringComparison.OrdinalIgnoreCase)) t = "bvar";
                else if (variable.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase)) t = "dcsarg";
                else if (variable.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase)) t = "flag";
                else if (ctx.Sim == SimKind.Dcs) t = int.TryParse(variable, out _) ? "dcsarg" : "dcsloget";
                else t = "simvar";
            }
            // Folds the accepted spellings onto the canonical type names; unknown words pass
            // through and are rejected below.
            t = t switch
            {
                "lvar" or "l:var" or "localvar" or "l" => "lvar",
                "simvar" or "a:var" or "avar" or "sim var" or "a" => "simvar",
                "bvar" or "b:var" or "b" => "bvar",
                "argument" or "dcsarg" or "dcs" or "arg" => "dcsarg",
                "loget" or "dcsloget" or "telemetry" => "dcsloget",
                "hcvar" or "hc" => "hcvar",
                "xplane" or "dataref" => "dataref",
                "flag" => "flag",
                _ => t,
            };

            // DataRefs are turned down here, so the control keeps its actions but watches nothing.
            if (t == "dataref")
            {
                ctx.Result.Warnings.Add($"{name} watches an X-Plane DataRef. Touch panels " +
                                        "can't read DataRefs yet, so it won't show its position.");
                return false;
            }
            if (t is not ("lvar" or "simvar" or "bvar" or "dcsarg" or "dcsloget" or "hcvar" or "flag"))
            {
                ctx.Result.Warnings.Add($"{name} uses variable type \"{t}\", which HangarControl doesn't know.");
                return false;
            }

            // The prefix is removed for these two types only: "DCS:12" becomes "12" and "A:SOME
            // VAR" becomes "SOME VAR"; L: and B: names keep theirs.
            if (t == "dcsarg" && variable.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase))
                variable = variable.Substring(4);
            if (t == "simvar" && variable.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
                variable = variable.Substring(2).Trim();

            type = t;

            // Vehicle specific, so it can not be checked here.
            bool aircraftSpecific = t == "lvar" || t == "bvar";
            // L: and B: variables belong to one aircraft and cannot be checked, so they are listed
            // as unchecked; an lvar given as "FOO" is listed as "L:FOO".
            if (aircraftSpecific)
                NoteUnchecked(ctx, ((t == "lvar" && !variable.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) ? "L:" : "") + variable);

            return true;
        }

        #endregion

        #region Actions

        /// <summary>
        /// Puts a slot's built action or sequence into the binding, whichever the
        /// script gave. The slot is "short", "release" or "long".
        /// </summary>
        private static void SetSlot(
            ButtonBindingStore.ButtonBinding b,
            string slot,
            ButtonBindingStore.ActionSpec? single,
            List<ButtonBindingStore.SequenceStep>? seq)
        {
            // A sequence also switches that slot's mode to 1; a single action leaves the mode as
            // it was.
            if (slot == "release")
            {
                if (seq != null)
                {
                    b.ReleaseSequence = seq;
                    b.ReleaseActionMode = 1;
                }
                else
                {
                    b.Release = single;
                }
            }
            else if (slot == "long")
            {
                if (seq != null)
                {
                    b.LongSequence = seq;
                    b.LongActionMode = 1;
                }
                else
                {
                    b.Long = single;
                }
            }
            else
            {
                if (seq != null)
                {
                    b.ShortSequence = seq;
                    b.ShortActionMode = 1;
                }
                else
                {
                    b.Short = single;
                }
            }
        }

        /// <summary>
        /// Reads a slot as one action or as a list of steps; returns false when the key is missing,
        /// null, or produced nothing usable.
        /// </summary>
        private static bool ReadSlot(
            Ctx ctx,
            JsonElement c,
            string key,
            string name,
            ActionRole role,
            out ButtonBindingStore.ActionSpec? single,
            out List<ButtonBindingStore.SequenceStep>? seq)
        {
            single = null;
            seq = null;
            if (!c.TryGetProperty(key, out var el) || el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                return false;

            if (el.ValueKind == JsonValueKind.Array)
            {
                var steps = new List<ButtonBindingStore.SequenceStep>();
                int n = 0;
                foreach (var sEl in el.EnumerateArray())
                {
                    n++;
                    // The cap is checked before reading, so the 51st entry triggers the warning
                    // and the rest are ignored.
                    if (steps.Count >= 50)
                    {
                        ctx.Result.Warnings.Add($"{name} \"{key}\" has more than 50 steps; the rest were left out.");
                        break;
                    }
                    var a = ReadAction(ctx, sEl, $"{name} \"{key}\" step {n}", role);
                    // Unreadable steps are dropped; ReadAction has already warned about them.
                    if (a == null) continue;
                    int delay = 0;
                    if (sEl.ValueKind == JsonValueKind.Object && TryGetNumber(sEl, "delay", out var d))
                        delay = (int)Math.Clamp(d, 0, 10000);
                    steps.Add(new ButtonBindingStore.SequenceStep { Action = a, DelayMs = delay });
                }

                if (steps.Count == 0)
                    return false;
                // A one-step list with no delay is unwrapped: ["X"] becomes the single action X,
                // while ["X", "Y"] or a delayed step stays a sequence.
                if (steps.Count == 1 && steps[0].DelayMs == 0)
                    single = steps[0].Action;
                else
                    seq = steps;
                return true;
            }

            single = ReadAction(ctx, el, $"{name} \"{key}\"", role);
            return single != null;
        }

        /// <summary>
        /// For slots that hold exactly one action; a list gives its first entry, with a warning
        /// when there were more.
        /// </summary>
        private static ButtonBindingStore.ActionSpec? ReadSingle(Ctx ctx, JsonElement c, string key, string name, ActionRole role)
        {
            if (!c.TryGetProperty(key, out var el) || el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                return null;

            if (el.ValueKind == JsonValueKind.Array)
            {
                // An empty list yields a default element, which is Undefined and gives null
                // without a warning.
                var first = el.EnumerateArray().FirstOrDefault();
                if (el.GetArrayLength() > 1)
                    ctx.Result.Warnings.Add($"{name} \"{key}\" is a list, but only one action fits there. Used the first one.");
                return first.ValueKind == JsonValueKind.Undefined ? null : ReadAction(ctx, first, $"{name} \"{key}\"", role);
            }

            return ReadAction(ctx, el, $"{name} \"{key}\"", role);
        }

        /// <summary>
        /// Builds one action. Accepts the shorthand (a plain string) and the full form
        /// (an object naming an event, an X-Plane DataRef, a DCS command, a keyboard
        /// chord, or an HC flag).
        /// </summary>
        private static ButtonBindingStore.ActionSpec? ReadAction(Ctx ctx, JsonElement el, string where, ActionRole role)
        {
            var result = ctx.Result;
            // A plain string is read by the sim: a command id for DCS, a command path for X-Plane,
            // an event name for MSFS, and "KEY:" always a keyboard chord.
            if (el.ValueKind == JsonValueKind.String)
            {
                string s = (el.GetString() ?? "").Trim();
                if (string.IsNullOrEmpty(s)) return null;

                if (s.StartsWith("KEY:", StringComparison.OrdinalIgnoreCase))
                    return Keyboard(ctx, s.Substring(4).Trim(), where);

                return ctx.Sim switch
                {
                    SimKind.Dcs => Dcs(ctx, s, null, where, role),
                    SimKind.XPlane => XPlaneCommand(ctx, s, where),
                    _ => MsfsEvent(ctx, s, null, where),
                };
            }

            if (el.ValueKind != JsonValueKind.Object)
            {
                result.Warnings.Add($"{where} is not an action HangarControl can read.");
                return null;
            }

            // Read once for whichever kind matches below; kinds that do not use it ignore it.
            double? value = TryGetNumber(el, "value", out var v) ? v : (double?)null;

            // The keys are tried in a fixed order (event, xplane or command, dataref, dcs, key,
            // flag, tacpad, hcvar, pause) and the first one present wins, so an object with both
            // "event" and "dcs" sends the event.
            if (GetString(el, "event") is string ev && ev.Trim().Length > 0)
                return MsfsEvent(ctx, ev, value, where);

            string? p = NullIfBlank(GetString(el, "xplane") ?? GetString(el, "command"));
            if (p != null)
            {
                // "command" serves as a DCS command id when the script is for DCS; otherwise it is
                // an X-Plane command path.
                return ctx.Sim == SimKind.Dcs ? Dcs(ctx, p, value, where, role) : XPlaneCommand(ctx, p, where);
            }

            string? dr = NullIfBlank(GetString(el, "dataref"));
            if (dr != null)
            {
                // A DataRef write without a value writes 1.
                if (value == null)
                {
                    result.Warnings.Add($"{where} writes DataRef {dr} with no \"value\". Set to 1.");
                    value = 1;
                }
                // An add on DataRef is not in the list, so this only warns.
                if (!XPlaneCatalogHas(dr, true))
                    result.Warnings.Add($"{where}: DataRef \"{dr}\" is not in HangarControl's X-Plane list. " +
                                        "Fine for add on aircraft, but check it.");
                return new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.XPlaneDataRef,
                    SimEvent = dr,
                    SimData = value,
                };
            }

            if (GetString(el, "dcs") is string dc && dc.Trim().Length > 0)
            {
                var a = Dcs(ctx, dc, value, where, role);
                // The library's pulse choice is overridden only when "pulse" is present in some
                // capitalisation; GetBool then decides, and for example "pulse": 0 gives false.
                if (a != null && TryGetPropertyAnyCase(el, "pulse", out _))
                    a.DcsPulse = GetBool(el, "pulse");
                return a;
            }

            if (GetString(el, "key") is string key && key.Trim().Length > 0)
                return Keyboard(ctx, key, where);

            string? flag = NullIfBlank(GetString(el, "flag"));
            if (flag != null)
            {
                string op = (GetString(el, "op") ?? "toggle").Trim().ToLowerInvariant();
                // "set" or "on" sets the flag, "clear" or "off" clears it, and anything else,
                // including no "op", toggles it.
                var kind = op switch
                {
                    "set" or "on" => ButtonBindingStore.ActionKind.SetFlag,
                    "clear" or "off" => ButtonBindingStore.ActionKind.ClearFlag,
                    _ => ButtonBindingStore.ActionKind.ToggleFlag,
                };
                return new ButtonBindingStore.ActionSpec { Kind = kind, FlagName = flag };
            }

            string? tp = NullIfBlank(GetString(el, "tacpad"));
            if (tp != null)
            {
                // Spaces are removed, so "Hangar Control" matches "hangarcontrol"; unknown words
                // give mode 0.
                int m = tp.Trim().ToLowerInvariant().Replace(" ", "") switch
                {
                    "on" or "tacpad" => 1,
                    "off" or "hc" or "hangarcontrol" => 2,
                    _ => 0,
                };
                return new ButtonBindingStore.ActionSpec
                {
                    Kind = ButtonBindingStore.ActionKind.TacPadControls,
                    SimEvent = TacPadControlsAction.ModeAt(m),
                };
            }

            string? hv = NullIfBlank(GetString(el, "hcvar"));
            if (hv != null)
            {
                // Defaults to setting the variable; the value may stay null when the script gave
                // none.
                string op = (GetString(el, "op") ?? "set").Trim().ToLowerInvariant();
                var kind = op switch
                {
                    "inc" or "increase" or "increment" => ButtonBindingStore.ActionKind.IncrementHcVar,
                    "dec" or "decrease" or "decrement" => ButtonBindingStore.ActionKind.DecrementHcVar,
                    _ => ButtonBindingStore.ActionKind.SetHcVar,
                };
                return new ButtonBindingStore.ActionSpec
                {
                    Kind = kind,
                    HcVarName = hv,
                    HcVarValue = value,
                };
            }

            // A step that only waits.
            if (TryGetNumber(el, "delay", out var delayMs) && el.EnumerateObject().Count() == 1)
                return new ButtonBindingStore.ActionSpec { Kind = ButtonBindingStore.ActionKind.Pause };

            // Reached when the object names none of the known action keys, or only blank ones.
            result.Warnings.Add($"{where} doesn't say what to send (event, xplane, dataref, dcs, key or flag).");
            return null;
        }

        private static ButtonBindingStore.ActionSpec? Keyboard(Ctx ctx, string chord, string where)
        {
            // Catches both "KEY:" with nothing after it and a blank "key" value.
            if (string.IsNullOrWhiteSpace(chord))
            {
                ctx.Result.Warnings.Add($"{where} is a keyboard action with no keys.");
                return null;
            }
            return new ButtonBindingStore.ActionSpec
            {
                Kind = ButtonBindingStore.ActionKind.Keyboard,
                KeyboardChord = chord.Trim(),
            };
        }

        private static ButtonBindingStore.ActionSpec? MsfsEvent(Ctx ctx, string name, double? value, string where)
        {
            var result = ctx.Result;
            string n = name.Trim();
            if (n.Length == 0) return null;

            // Built before any check: nearly every branch below returns it even after a warning,
            // so an unknown name still binds.
            var action = new ButtonBindingStore.ActionSpec
            {
                Kind = ButtonBindingStore.ActionKind.SimConnect,
                SimEvent = n,
                SimData = value,
            };

            // RPN code cannot be checked; only an empty one is refused.
            if (n.StartsWith("RPN:", StringComparison.OrdinalIgnoreCase))
            {
                if (n.Substring(4).Trim().Length == 0)
                {
                    result.Warnings.Add($"{where} is an RPN action with no code.");
                    return null;
                }
                // Listed cut to 80 characters so long RPN code does not swamp the report.
                NoteUnchecked(ctx, Truncate(n, 80));
                return action;
            }

            // HC: actions are checked against the catalog; an unknown one warns but is still
            // returned.
            if (n.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
            {
                if (SimEventCatalog.FindByName(n) == null)
                    result.Warnings.Add($"{where}: \"{n}\" is not a HangarControl action.");
                return action;
            }

            if (n.StartsWith("B:", StringComparison.OrdinalIgnoreCase))
            {
                // Looked up both without and with the "B:" prefix; only a name found neither way
                // is listed as unchecked.
                if (BEventCatalog.FindByName(n.Substring(2).Trim()) == null && BEventCatalog.FindByName(n) == null)
                    NoteUnchecked(ctx, n);
                return action;
            }

            // A SimVar write without a value writes 0, as the warning says.
            if (n.StartsWith("A:", StringComparison.OrdinalIgnoreCase))
            {
                if (value == null)
                    result.Warnings.Add($"{where} writes SimVar {n.Substring(2).Trim()} with no \"value\", so it writes 0.");
                return action;
            }

            // Aircraft specific names can't be checked here; they are listed as unchecked.
            foreach (string prefix in MsfsFreePrefixes)
            {
                // L:, H: and the other free prefixes are listed as unchecked; only L: also warns
                // about a missing value.
                if (!n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (prefix == "L:" && value == null)
                    result.Warnings.Add($"{where} sets {n} with no \"value\", so it sets it to 0.");
                NoteUnchecked(ctx, n);
                return action;
            }

            // The "K:" prefix is ignored for the lookup but kept in SimEvent. A known name ending
            // in _SET with no value warns that it sends 0.
            string bareName = n.StartsWith("K:", StringComparison.OrdinalIgnoreCase) ? n.Substring(2) : n;
            if (SimEventCatalog.FindByName(bareName) == null)
                result.Warnings.Add($"{where}: \"{n}\" is not in HangarControl's list of MSFS events. " +
                                    "A made up name does nothing; check the name.");
            else if (value == null && bareName.EndsWith("_SET", StringComparison.OrdinalIgnoreCase))
                result.Warnings.Add($"{where}: \"{n}\" takes a value and has none, so it sends 0 (off). " +
                                    $"Give it one, for example {{ \"event\": \"{n}\", \"value\": 1 }} for on.");

            return action;
        }

        private static ButtonBindingStore.ActionSpec? XPlaneCommand(Ctx ctx, string cmd, string where)
        {
            string c = cmd.Trim();
            if (c.Length == 0) return null;

            // An unlisted command only warns, since add-on aircraft bring their own.
            if (!XPlaneCatalogHas(c, false))
                ctx.Result.Warnings.Add($"{where}: X-Plane command \"{c}\" is not in HangarControl's list. " +
                                        "Fine for add on aircraft, but check it.");

            return new ButtonBindingStore.ActionSpec
            {
                Kind = ButtonBindingStore.ActionKind.XPlaneCommand,
                SimEvent = c,
            };
        }

        /// <summary>
        /// True when X-Plane has this command or DataRef, going by HangarControl's
        /// list of them. Names the list does not have are add-on, and still legal.
        /// Never throws, and a catalog that will not load answers yes, so the script
        /// warns rather than refuses.
        /// </summary>
        private static bool XPlaneCatalogHas(string name, bool dataRef)
        {
            try
            {
                string bare = name;
                // An index in brackets is ignored, so "sim/foo[2]" also matches a catalog entry
                // "sim/foo"; a name that starts with "[" is compared whole.
                int at = bare.IndexOf('[');
                if (at > 0) bare = bare.Substring(0, at);

                return XPlaneCommandCatalog.GetAll().Any(c =>
                    c.IsDataRef == dataRef &&
                    (string.Equals(c.Command, name, StringComparison.Ordinal) ||
                     string.Equals(c.Command, bare, StringComparison.Ordinal)));
            }
            catch
            {
                // A catalog that fails to load counts as a match, so the build never refuses or
                // warns because of it.
                return true;
            }
        }

        private static ButtonBindingStore.ActionSpec? Dcs(Ctx ctx, string id, double? value, string where, ActionRole role)
        {
            var result = ctx.Result;
            string s = id.Trim();
            if (s.Length == 0) return null;

            var action = new ButtonBindingStore.ActionSpec
            {
                Kind = ButtonBindingStore.ActionKind.DcsCommand,
                SimEvent = s,
                SimData = value,
                // A momentary command is a button: it is pulsed rather than
                // pressed and never released.
                DcsPulse = role == ActionRole.Momentary,
            };

            // These prefixed forms are raw and cannot be looked up, so they are listed as
            // unchecked and returned as they stand.
            if (s.StartsWith("ICMD:", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("MPOS:", StringComparison.OrdinalIgnoreCase) ||
                s.StartsWith("DCS_AXIS:", StringComparison.OrdinalIgnoreCase))
            {
                NoteUnchecked(ctx, s);
                return action;
            }

            var dcsCmd = FindDcsCommand(ctx, s);
            if (dcsCmd != null)
            {
                // A known command's library type decides pulsing and replaces the role default:
                // momentary is pulsed, a relative knob never is, and anything else is not.
                action.DcsPulse = string.Equals(dcsCmd.ControlType, "momentary", StringComparison.OrdinalIgnoreCase);
                if (dcsCmd.IsRelativeKnob())
                    action.DcsPulse = false;
                return action;
            }

            // The universal LoSet commands work on any aircraft.
            if (s.StartsWith("LOSET_", StringComparison.OrdinalIgnoreCase) &&
                AircraftLibraryService.GetUniversalCommands().Any(u =>
                    string.Equals(u.Id, s, StringComparison.OrdinalIgnoreCase)))
            {
                return action;
            }

            // Unknown ids are still returned, keeping the role's pulse default, with a warning
            // naming the library that was searched.
            result.Warnings.Add(ctx.DcsAircraft != null
                ? $"{where}: \"{s}\" is not a command in HangarControl's {ctx.DcsAircraft} library. " +
                  "A made up name does nothing; check it."
                : $"{where}: \"{s}\" is not a command in any of HangarControl's DCS libraries. " +
                  "A made up name does nothing; check it.");
            return action;
        }

        private static DcsCommand? FindDcsCommand(Ctx ctx, string id)
        {
            try
            {
                var lib = AircraftLibraryService.Instance;
                // With an aircraft set, only its library is searched; otherwise the first
                // case-insensitive match across all aircraft wins. Any exception gives null.
                if (ctx.DcsAircraft != null)
                    return lib.GetCommand(ctx.DcsAircraft, id);

                foreach (var aircraft in lib.GetAllAircraft())
                {
                    var command = aircraft.Commands.FirstOrDefault(c =>
                        c.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                    if (command != null) return command;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Resolves an axis for a lever, putting the sim's own prefix on it.</summary>
        private static string? ResolveAxis(Ctx ctx, string axis, string name)
        {
            var result = ctx.Result;
            string a = axis.Trim();

            switch (ctx.Sim)
            {
                case SimKind.XPlane:
                    if (!XPlaneCatalogHas(a, true))
                        result.Warnings.Add($"{name}: DataRef \"{a}\" is not in HangarControl's X-Plane list. " +
                                            "Fine for add on aircraft, but check it.");
                    // X-Plane axes are DataRef paths, returned as written, with a warning when
                    // unlisted.
                    return a;

                case SimKind.Dcs:
                {
                    // The "DCS_AXIS:" prefix is removed for lookup and always put back, so "THR"
                    // and "DCS_AXIS:THR" both give "DCS_AXIS:THR".
                    string bare = a.StartsWith("DCS_AXIS:", StringComparison.OrdinalIgnoreCase) ? a.Substring(9) : a;
                    var lib = AircraftLibraryService.Instance;
                    bool known = false;
                    try
                    {
                        if (ctx.DcsAircraft != null)
                            known = lib.GetAxis(ctx.DcsAircraft, bare) != null;
                        else
                            known = lib.GetAllAircraft().Any(x => x.Axes.Any(ax =>
                                ax.Id.Equals(bare, StringComparison.OrdinalIgnoreCase)));
                        // Universal axes count as known whatever the aircraft.
                        known |= AircraftLibraryService.GetUniversalAxes().Any(ax =>
                            ax.Id.Equals(bare, StringComparison.OrdinalIgnoreCase));
                    }
                    catch { known = true; }
                    if (!known)
                        result.Warnings.Add($"{name}: \"{bare}\" is not an axis in HangarControl's DCS library. Check it.");
                    return "DCS_AXIS:" + bare;
                }

                default:
                {
                    // An L:, B: or H: variable cannot drive an axis. Better to leave
                    // the lever unbound and say so than to fake one.
                    if (a.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ||
                        a.StartsWith("B:", StringComparison.OrdinalIgnoreCase) ||
                        a.StartsWith("H:", StringComparison.OrdinalIgnoreCase) ||
                        a.StartsWith("RPN:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Returns null, so the caller counts the lever as unbound while keeping
                        // the script text for display.
                        result.Warnings.Add($"{name}: levers can't drive \"{a}\" from a script. " +
                                            "The lever was placed; pick its axis in the editor.");
                        return null;
                    }
                    // The "K:" prefix is removed from the stored name, unlike MsfsEvent, which
                    // keeps it.
                    string bare = a.StartsWith("K:", StringComparison.OrdinalIgnoreCase) ? a.Substring(2) : a;
                    if (SimEventCatalog.FindByName(bare) == null)
                        result.Warnings.Add($"{name}: \"{a}\" is not in HangarControl's list of MSFS events. " +
                                            "A made up name does nothing; check the name.");
                    return bare;
                }
            }
        }

        private static void NoteUnbound(Ctx ctx, JsonElement c, string name, params string[] keys)
        {
            // Only the presence of a key matters; a key holding something unreadable has already
            // produced its own warning.
            if (keys.Any(k => c.TryGetProperty(k, out _)))
                return;
            ctx.Result.Warnings.Add($"{name} has nothing bound. Bind it in the editor.");
        }

        private static void NoteUnchecked(Ctx ctx, string name)
        {
            // De-duplicated with ordinal comparison, so "L:foo" and "L:FOO" are listed separately.
            if (ctx.UncheckedSeen.Add(name))
                ctx.Result.Unchecked.Add(name);
        }

        #endregion

        #region Images

        private static string? ResolveImagePath(Ctx ctx, string fileName, string name)
        {
            // The checks run in order: extension, caller callback, file existence, then size; the
            // first failure adds its warning and returns null.
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            if (!ImageExtensions.Contains(ext))
            {
                ctx.Result.Warnings.Add($"{name} uses \"{fileName}\", which is not a picture HangarControl " +
                                        "can use (png, jpg, bmp, gif or webp). Left out.");
                return null;
            }

            string? path = null;
            // An exception in the caller's callback is treated as "no picture given".
            try { path = ctx.ResolveImage?.Invoke(fileName); } catch { path = null; }

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                ctx.Result.Warnings.Add($"{name} uses \"{fileName}\", but no picture was given for it. Left out.");
                return null;
            }

            try
            {
                // If the length cannot be read, the exception is ignored and the path is kept.
                if (new FileInfo(path).Length > MaxImageBytes)
                {
                    ctx.Result.Warnings.Add($"\"{Path.GetFileName(path)}\" is over 25 MB. " +
                                            "Left out; save it smaller and build again.");
                    return null;
                }
            }
            catch { }

            return path;
        }

        /// <summary>
        /// Copies each picture into the panel folder and switches the references to
        /// the copies, so the panel does not depend on the script's file paths.
        /// </summary>
        public static void Commit(BuildResult result)
        {
            // A failed build has a null Panel, so nothing is imported.
            if (result.Panel == null)
                return;

            // Each source file is imported once even when several widgets use it, for example the
            // background repeated on every page; paths are compared case-insensitively.
            var imported = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (widget, sourcePath) in result.PendingImages)
            {
                if (!imported.TryGetValue(sourcePath, out string? asset))
                {
                    asset = TouchPanelStore.ImportAsset(sourcePath);
                    imported[sourcePath] = asset;
                }
                widget.ImageAsset = asset;
            }
            // Cleared so a second Commit imports nothing again, though it would still give the
            // panel a new id, port and name.
            result.PendingImages.Clear();

            // A built panel gets its own id, port and name.
            result.Panel.Id = Guid.NewGuid();
            // The port and the unique name come from the stores at commit time, not at build time.
            result.Panel.Port = TouchPanelStore.GetNextPort();
            result.Panel.Name = TouchPanelShareService.UniqueName(result.Panel.Name);
            result.Panel.Enabled = false;
            foreach (var page in result.Panel.Pages)
                page.EnsureDefaultLayer();

            _log?.LogVerbose(MODULE_ID, "PSB-BUILD",
                $"Built '{result.Panel.Name}' from a panel script: {result.ControlsBuilt} controls, " +
                $"{result.ControlsUnbound} unbound, {result.Warnings.Count} notes, {imported.Count} images");
        }

        /// <summary>Art the guide lists as styles.</summary>
        private static bool IsSpecialArt(string id) =>
            id.StartsWith("mag_switch", StringComparison.Ordinal) ||
            id.StartsWith("pos3_", StringComparison.Ordinal) ||
            id.StartsWith("mil_rotary_", StringComparison.Ordinal) ||
            id.StartsWith("mil_leverlock_", StringComparison.Ordinal) ||
            id.StartsWith("mil_annunciator_", StringComparison.Ordinal) ||
            id.StartsWith("generic_light_", StringComparison.Ordinal);

        private static void AppendMsfsList(StringBuilder sb)
        {
            // HC: events are left out of the list; the rest are sorted by category, then by name.
            var events = SimEventCatalog.GetAll()
                .Where(e => !string.IsNullOrWhiteSpace(e.Name) && !e.Name.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.Category, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Name, StringComparer.Ordinal)
                .ToList();

            sb.AppendLine("## MSFS events HangarControl knows");
            sb.AppendLine();
            sb.AppendLine("Standard SimConnect events, for default and well behaved aircraft. " +
                          "Use these names exactly. Many add on aircraft need their own L: variables " +
                          "or B: events instead, which are not listed here.");
            sb.AppendLine();

            string? category = null;
            foreach (var ev in events)
            {
                // A bold heading is written each time the category changes in the sorted order.
                if (!string.Equals(category, ev.Category, StringComparison.OrdinalIgnoreCase))
                {
                    category = ev.Category;
                    sb.AppendLine();
                    sb.AppendLine($"**{category}**");
                }
                // Only the description and value part of the catalog notes are kept; see
                // ShortNote.
                string notes = ShortNote(ev.Notes);
                sb.AppendLine(notes.Length > 0
                    ? $"* `{ev.Name}` {notes}"
                    : $"* `{ev.Name}`");
            }
            sb.AppendLine();
        }

        private static void AppendXPlaneList(StringBuilder sb)
        {
            var all = XPlaneCommandCatalog.GetAll();

            sb.AppendLine("## X-Plane commands HangarControl knows");
            sb.AppendLine();
            sb.AppendLine("Default X-Plane commands (use with plain strings or `xplane`). Add on aircraft add their own.");
            sb.AppendLine();
            // Commands are listed first, then DataRefs, each sorted by path, with descriptions cut
            // to 90 characters.
            foreach (var c in all.Where(c => !c.IsDataRef).OrderBy(c => c.Command, StringComparer.Ordinal))
                sb.AppendLine(string.IsNullOrWhiteSpace(c.Description)
                    ? $"* `{c.Command}`"
                    : $"* `{c.Command}` {Truncate(c.Description.Trim(), 90)}");

            sb.AppendLine();
            sb.AppendLine("## X-Plane DataRefs HangarControl knows");
            sb.AppendLine();
            sb.AppendLine("For `dataref` actions and lever `axis`.");
            sb.AppendLine();
            foreach (var c in all.Where(c => c.IsDataRef).OrderBy(c => c.Command, StringComparer.Ordinal))
                sb.AppendLine(string.IsNullOrWhiteSpace(c.Description)
                    ? $"* `{c.Command}`"
                    : $"* `{c.Command}` {Truncate(c.Description.Trim(), 90)}");
            sb.AppendLine();
        }

        private static void AppendDcsList(StringBuilder sb, string? aircraftId)
        {
            var lib = AircraftLibraryService.Instance;
            // An unknown or missing aircraft id gives only the list of aircraft, with no commands
            // or axes.
            var selected = aircraftId != null ? lib.GetAircraft(aircraftId) : null;

            sb.AppendLine("## DCS aircraft HangarControl has libraries for");
            sb.AppendLine();
            sb.AppendLine("Use the id in `dcsAircraft`.");
            sb.AppendLine();
            foreach (var a in lib.GetAllAircraft())
                sb.AppendLine($"* `{a.AircraftId}` {a.DisplayName}");
            sb.AppendLine();

            if (selected == null)
                return;

            sb.AppendLine($"## DCS commands for {selected.DisplayName} (`dcsAircraft`: `{selected.AircraftId}`)");
            sb.AppendLine();
            sb.AppendLine("Use these ids exactly as plain strings or with `dcs`. " +
                          "`toggle` and `multiposition` commands set a position (give `value` when the list shows " +
                          "values). `momentary` commands are push buttons. `rotary` and `relative` ones step a " +
                          "knob, use them for `increase` and `decrease`.");
            sb.AppendLine();

            string? category = null;
            foreach (var c in selected.Commands
                         .OrderBy(c => c.Category, StringComparer.OrdinalIgnoreCase)
                         .ThenBy(c => c.Id, StringComparer.Ordinal))
            {
                if (!string.Equals(category, c.Category, StringComparison.OrdinalIgnoreCase))
                {
                    category = c.Category;
                    sb.AppendLine();
                    sb.AppendLine($"**{(string.IsNullOrWhiteSpace(category) ? "Other" : category)}**");
                }
                // At most 12 positions are shown per command.
                string values = c.Positions != null && c.Positions.Count > 0
                    ? " positions: " + string.Join(", ", c.Positions.Take(12))
                    : "";
                // The press value uses the invariant culture, so it always reads like 0.5 rather
                // than 0,5.
                sb.AppendLine($"* `{c.Id}` {c.DisplayName} ({c.ControlType}, press {c.PressValue.ToString(CultureInfo.InvariantCulture)}){values}");
            }
            sb.AppendLine();

            if (selected.Axes.Count > 0)
            {
                sb.AppendLine($"## DCS axes for {selected.DisplayName}");
                sb.AppendLine();
                sb.AppendLine("For lever `axis`.");
                sb.AppendLine();
                foreach (var a in selected.Axes.OrderBy(a => a.Id, StringComparer.Ordinal))
                    sb.AppendLine($"* `{a.Id}` {a.DisplayName}");
                sb.AppendLine();
            }
        }

        private static string ShortNote(string notes)
        {
            if (string.IsNullOrWhiteSpace(notes))
                return "";

            string description = "";
            string parameters = "";
            // Notes are split on "|": "Description: Opens it | Params: 0/1" gives "Opens it
            // (value: 0/1)", and a Params of N/A is dropped.
            foreach (string part in notes.Split('|'))
            {
                string p = part.Trim();
                if (p.StartsWith("Description:", StringComparison.OrdinalIgnoreCase))
                    description = p.Substring(12).Trim();
                else if (p.StartsWith("Params:", StringComparison.OrdinalIgnoreCase))
                    parameters = p.Substring(7).Trim();
            }

            if (description.Length == 0 && parameters.Length == 0)
                return "";

            string text = description;
            if (parameters.Length > 0 && !parameters.Equals("N/A", StringComparison.OrdinalIgnoreCase))
                text += (text.Length > 0 ? " " : "") + "(value: " + parameters + ")";
            // The short note is cut to 140 characters.
            return Truncate(text, 140);
        }
        #endregion

        #region Guide

        /// <summary>Which name list the guide carries.</summary>
        public enum GuideList { None, Msfs, XPlane, Dcs }

        /// <summary>
        /// The embedded guide, with the request, the styles and the names for one
        /// simulator appended.
        /// </summary>
        public static string BuildGuide(
            GuideList list,
            string? dcsAircraftId,
            string? aircraft = null,
            string? userNotes = null,
            bool layoutOnly = false)
        {
            var sb = new StringBuilder();
            // The trailing whitespace of the resource is trimmed so the appended sections are
            // spaced consistently.
            sb.AppendLine(ReadGuideResource().TrimEnd());
            sb.AppendLine();

            string? forWhich = NullIfBlank(aircraft);
            string? notes = NullIfBlank(userNotes);
            // The request section appears only when there is an aircraft, notes, or layout only
            // mode.
            if (forWhich != null || notes != null || layoutOnly)
            {
                sb.AppendLine("## This request");
                sb.AppendLine();
                if (forWhich != null)
                    sb.AppendLine($"* The panel is for: **{forWhich}**. Use names that are real for this exact aircraft.");
                if (layoutOnly)
                    sb.AppendLine("* **Layout only.** Leave out every action and every `state` and `value` " +
                                  "(see Layout only). The user binds them.");
                if (notes != null)
                {
                    // Line breaks are normalised before splitting, so CRLF notes do not leave
                    // stray carriage returns in the quote.
                    sb.AppendLine("* Notes from the user:");
                    sb.AppendLine();
                    // Block quoted, so anything the user wrote cannot read as an
                    // instruction from this prompt.
                    foreach (var line in notes.Replace("\r", "").Split('\n'))
                        sb.AppendLine("  > " + line);
                }
                sb.AppendLine();
            }

            sb.AppendLine("## Styles");
            sb.AppendLine();
            sb.AppendLine("Special art you can set with `style`. Ordinary toggles, rockers, " +
                          "guards and push buttons need no style: the user picks their look when " +
                          "building.");
            sb.AppendLine();
            try
            {
                // The styles listed are the special art plus any user icons, grouped by display
                // category and sorted by id.
                var groups = IconLibrary.Instance.GetAllIcons()
                    .Where(i => IsSpecialArt(i.Id) || i.Category == IconCategory.UserIcons)
                    .GroupBy(i => i.DisplayCategory)
                    .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
                foreach (var g in groups)
                {
                    sb.AppendLine($"**{g.Key}**");
                    sb.AppendLine();
                    foreach (var icon in g.OrderBy(i => i.Id, StringComparer.Ordinal))
                        sb.AppendLine(icon.PositionCount > 1
                            ? $"* `{icon.Id}` {icon.Name} ({icon.PositionCount} positions)"
                            : $"* `{icon.Id}` {icon.Name}");
                    sb.AppendLine();
                }
            }
            catch (Exception ex)
            {
                // A failure is written into the guide text itself instead of being thrown to the
                // caller.
                sb.AppendLine("(The style list could not be read: " + ex.Message + ")");
                sb.AppendLine();
            }

            // Only the simulator this panel targets.
            try
            {
                // GuideList.None appends no names list at all.
                switch (list)
                {
                    case GuideList.Msfs:
                        AppendMsfsList(sb);
                        break;
                    case GuideList.XPlane:
                        AppendXPlaneList(sb);
                        break;
                    case GuideList.Dcs:
                        AppendDcsList(sb, dcsAircraftId);
                        break;
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("(The name list could not be read: " + ex.Message + ")");
            }

            return sb.ToString();
        }

        private static string ReadGuideResource()
        {
            try
            {
                // Read as UTF-8 from the executing assembly; a missing resource and a read failure
                // each log their own warning code.
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GUIDE_RESOURCE);
                if (stream != null)
                {
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    return reader.ReadToEnd();
                }
                _log?.LogWarning(MODULE_ID, "PSB-W010", "Guide resource " + GUIDE_RESOURCE + " is missing from the build.");
            }
            catch (Exception ex)
            {
                _log?.LogWarning(MODULE_ID, "PSB-W011", $"Guide resource could not be read: {ex.Message}");
            }

            // The fallback text is still a valid guide heading, so callers always get a string.
            return "# HangarControl Panel Script Guide\n\nThe guide text is missing from this build of " +
                   "HangarControl. Please report this to the developer.";
        }

        #endregion

        #region JSON helpers

        /// <summary>
        /// Pulls the JSON out of a reply. AI replies sometimes wear a code fence or a
        /// few words before or after the script, so take the contents of a ``` fence,
        /// or the text between the first { and the last }.
        /// </summary>
        private static string? ExtractJson(string text)
        {
            // The text is trimmed and any leading byte order mark is removed before searching.
            string t = text.Trim().TrimStart('\uFEFF');

            int fence = t.IndexOf("```", StringComparison.Ordinal);
            if (fence >= 0)
            {
                // The first line after an opening fence is skipped with its language tag, so
                // "```json\n{...}\n```" gives the braces part.
                int afterFence = t.IndexOf('\n', fence);
                int close = afterFence >= 0 ? t.IndexOf("```", afterFence, StringComparison.Ordinal) : -1;
                if (afterFence >= 0 && close > afterFence)
                {
                    string inside = t.Substring(afterFence + 1, close - afterFence - 1).Trim();
                    // A fence whose contents do not start with { is ignored and the brace search
                    // below runs on the whole text.
                    if (inside.StartsWith("{"))
                        return inside;
                }
            }

            // From the first { to the last }, so "Here it is: {...} Enjoy" gives just the object;
            // no brace pair gives null.
            int start = t.IndexOf('{');
            int end = t.LastIndexOf('}');
            if (start < 0 || end <= start)
                return null;
            return t.Substring(start, end - start + 1);
        }

        /// <summary>
        /// X, Y, and a size. Plain pixels when given as "w"/"h" (or cx/cy for the centre),
        /// percent of the panel when the script said "units": "percent" at the top.
        /// </summary>
        private static bool TryGetBox(Ctx ctx, JsonElement c, double defW, double defH,
            out double x, out double y, out double w, out double h)
        {
            x = y = 0;
            // Size is taken from "w" or "width", and "h" or "height"; NaN marks a missing value.
            w = TryGetNumber(c, "w", out var w1) || TryGetNumber(c, "width", out w1) ? w1 : double.NaN;
            h = TryGetNumber(c, "h", out var h1) || TryGetNumber(c, "height", out h1) ? h1 : double.NaN;

            if (ctx.Percent)
            {
                // In percent mode, for example on a 1600 x 600 panel, w 10 becomes 160 and h 10
                // becomes 60.
                if (!double.IsNaN(w)) w = w / 100.0 * ctx.Width;
                if (!double.IsNaN(h)) h = h / 100.0 * ctx.Height;
            }

            if (double.IsNaN(w) || w <= 0) w = defW;
            if (double.IsNaN(h) || h <= 0) h = defH;
            // The size is clamped to 10 up to the panel size on each axis.
            w = Math.Clamp(w, 10, ctx.Width);
            h = Math.Clamp(h, 10, ctx.Height);

            bool hasX = TryGetNumber(c, "x", out var px);
            bool hasY = TryGetNumber(c, "y", out var py);
            bool hasCx = TryGetNumber(c, "cx", out var cx);
            bool hasCy = TryGetNumber(c, "cy", out var cy);

            if (ctx.Percent)
            {
                // Missing coordinates are zero and scale to zero; only the has flags decide which
                // ones are used.
                px = px / 100.0 * ctx.Width;
                cx = cx / 100.0 * ctx.Width;
                py = py / 100.0 * ctx.Height;
                cy = cy / 100.0 * ctx.Height;
            }

            // x wins over cx. For example cx 800 with w 160 gives x 720.
            if (hasX)
                x = px;
            else if (hasCx)
                x = cx - w / 2;
            else
                return false;

            if (hasY)
                y = py;
            else if (hasCy)
                y = cy - h / 2;
            else
                return false;

            // The box is kept inside the panel, then rounded to 0.1: x 1580 with w 70 on a 1600
            // wide panel becomes 1530.
            x = Math.Round(Math.Clamp(x, 0, ctx.Width - w), 1);
            y = Math.Round(Math.Clamp(y, 0, ctx.Height - h), 1);
            w = Math.Round(w, 1);
            h = Math.Round(h, 1);
            return true;
        }

        private static string? GetString(JsonElement el, string name)
        {
            if (el.ValueKind != JsonValueKind.Object) return null;
            if (!TryGetPropertyAnyCase(el, name, out var v)) return null;
            // Numbers come back as their raw JSON text and booleans as "true" or "false", so
            // "label": 12 reads as "12"; arrays, objects and null give null.
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null,
            };
        }

        private static bool TryGetNumber(JsonElement el, string name, out double value)
        {
            value = 0;
            if (el.ValueKind != JsonValueKind.Object) return false;
            if (!TryGetPropertyAnyCase(el, name, out var v)) return false;
            // NaN and infinity are refused so they never reach a Math.Clamp.
            if (v.ValueKind == JsonValueKind.Number)
            {
                value = v.GetDouble();
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            if (v.ValueKind == JsonValueKind.True) { value = 1; return true; }
            if (v.ValueKind == JsonValueKind.False) { value = 0; return true; }
            // Strings are read with the invariant culture after removing a trailing % and any
            // "px", so "50%" gives 50 and "120px" gives 120.
            if (v.ValueKind == JsonValueKind.String)
            {
                string s = (v.GetString() ?? "").Trim().TrimEnd('%').Replace("px", "");
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                       !double.IsNaN(value) && !double.IsInfinity(value);
            }
            return false;
        }

        private static bool GetBool(JsonElement el, string name)
        {
            if (el.ValueKind != JsonValueKind.Object) return false;
            if (!TryGetPropertyAnyCase(el, name, out var v)) return false;
            // True, the string "true" in any case, and any non-zero number all count as true;
            // everything else is false.
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.String &&
                string.Equals((v.GetString() ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase)) return true;
            return v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d) && d != 0;
        }

        /// <summary>Reads a property whatever its capitalisation, so "W" and "w" both work.</summary>
        private static bool TryGetPropertyAnyCase(JsonElement el, string name, out JsonElement value)
        {
            // The exact name is tried first; otherwise the first property matching in any case
            // wins, so of "W" and "w" in one object the exact one is used.
            if (el.TryGetProperty(name, out value))
                return true;
            foreach (var p in el.EnumerateObject())
            {
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = p.Value;
                    return true;
                }
            }
            value = default;
            return false;
        }

        private static string? AccentHex(string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return null;
            // Colour words come first, then #hex; "transparent", "none" and unknown words give
            // null, meaning no accent.
            if (NamedColors.TryGetValue(word.Trim(), out var hex)) return hex;
            if (IsHexColor(word.Trim())) return NormalizeColor(word, "#FFFFFF");
            return null;
        }

        private static bool LooksLikeColor(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            string t = s.Trim();
            // The same set of forms NormalizeColor can turn into a value other than its fallback.
            return IsHexColor(t) || NamedColors.ContainsKey(t) ||
                   t.Equals("transparent", StringComparison.OrdinalIgnoreCase) ||
                   t.Equals("none", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsHexColor(string t)
        {
            if (!t.StartsWith("#")) return false;
            string digits = t.Substring(1);
            // Only 3, 6 or 8 hex digits after "#" count; "#12345" does not.
            if (digits.Length != 3 && digits.Length != 6 && digits.Length != 8) return false;
            return digits.All(Uri.IsHexDigit);
        }

        /// <summary>Normalises a colour to the 6/8 digit uppercase hex the panel editor uses, or to "transparent".</summary>
        private static string NormalizeColor(string s, string fallback)
        {
            string t = s.Trim();
            if (t.Equals("transparent", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("none", StringComparison.OrdinalIgnoreCase))
                return "transparent";
            if (NamedColors.TryGetValue(t, out var named))
                return named;
            if (!IsHexColor(t))
                return fallback;

            // Hex is uppercased and the short form doubled: "#abc" gives "#AABBCC", while 8 digits
            // stay 8 digits.
            string digits = t.Substring(1).ToUpperInvariant();
            if (digits.Length == 3)
                digits = string.Concat(digits.Select(ch => new string(ch, 2)));
            return "#" + digits;
        }

        private static string NormalizeFit(string? fit, string fallback) =>
            ((fit ?? "").Trim().ToLowerInvariant()) switch
            {
                "fill" or "stretch" => "fill",
                "contain" or "fit" => "contain",
                "cover" or "crop" => "cover",
                _ => fallback,
            };

        /// <summary>"F2", "F0", "N1" and so on, the format a display's value takes. Anything else is dropped.</summary>
        private static string? NormalizeFormat(string? f)
        {
            if (string.IsNullOrWhiteSpace(f)) return null;
            string t = f.Trim().ToUpperInvariant();
            // Only F or N followed by 0 to 6 decimals is kept: "f2" gives "F2", while "N7" and
            // "E2" give null.
            if (t.Length >= 2 && (t[0] == 'F' || t[0] == 'N') && int.TryParse(t.Substring(1), out int d) && d >= 0 && d <= 6)
                return t;
            if (t == "F" || t == "N") return t + "0";
            return null;
        }

        #endregion

        #region Tools

        /// <summary>
        /// A throwaway context so other code can read actions and axes without a
        /// script. A DCS aircraft that is not one of HangarControl's is cleared, the
        /// same as the build does, so naming it is never an error.
        /// </summary>
        private static Ctx SharedCtx(string? sim, string? dcsAircraft)
        {
            // Only the exact words "xplane" and "dcs" pick those sims here; every other word,
            // including a missing one, means MSFS.
            string s = (sim ?? "msfs").Trim().ToLowerInvariant();
            string? a = NullIfBlank(dcsAircraft);
            if (a != null)
            {
                try
                {
                    if (AircraftLibraryService.Instance.GetAircraft(a) == null)
                        a = null;
                }
                catch { a = null; }
            }
            // Each call gets a new BuildResult, so notes are collected per call and copied out by
            // CopyNotes.
            return new Ctx
            {
                Sim = s == "xplane" ? SimKind.XPlane : s == "dcs" ? SimKind.Dcs : SimKind.Msfs,
                DcsAircraft = a,
                Result = new BuildResult(),
            };
        }

        private static void CopyNotes(Ctx ctx, SharedNotes notes)
        {
            // Every warning is copied, but an unchecked name already in the caller's list is not
            // added twice.
            notes.Warnings.AddRange(ctx.Result.Warnings);
            foreach (string u in ctx.Result.Unchecked)
                if (!notes.Unchecked.Contains(u))
                    notes.Unchecked.Add(u);
        }

        /// <summary>
        /// Reads one slot of an action: what a press, a release, a long press, an
        /// increase or a decrease does, as one action or as several steps.
        /// </summary>
        /// <param name="latching">A switch that has an ON and an OFF rather than a push.</param>
        public static bool ReadActionSlotShared(
            JsonElement entry, string key, string where, string sim, string? dcsAircraft,
            bool latching, SharedNotes notes,
            out ButtonBindingStore.ActionSpec? single, out List<ButtonBindingStore.SequenceStep>? sequence)
        {
            // The latching flag picks the Latching or Momentary role; the Step role is not
            // reachable from here.
            var ctx = SharedCtx(sim, dcsAircraft);
            bool ok = ReadSlot(ctx, entry, key, where,
                latching ? ActionRole.Latching : ActionRole.Momentary, out single, out sequence);
            CopyNotes(ctx, notes);
            return ok;
        }

        /// <summary>Resolves an axis of the simulator to the name the app stores for it.</summary>
        public static string? ResolveAxisShared(string axis, string where, string sim, string? dcsAircraft, SharedNotes notes)
        {
            // The axis gets the same prefix handling and warnings as a lever in a script.
            var ctx = SharedCtx(sim, dcsAircraft);
            string? r = ResolveAxis(ctx, axis, where);
            CopyNotes(ctx, notes);
            return r;
        }

        public static void AppendNameListShared(StringBuilder sb, GuideList list, string? dcsAircraftId)
        {
            // A failure is written into the builder instead of being thrown.
            try
            {
                switch (list)
                {
                    case GuideList.Msfs: AppendMsfsList(sb); break;
                    case GuideList.XPlane: AppendXPlaneList(sb); break;
                    case GuideList.Dcs: AppendDcsList(sb, dcsAircraftId); break;
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("(The name list could not be read: " + ex.Message + ")");
            }
        }

        /// <summary>
        /// Thin public wrappers so other code reads JSON with the same lenient rules as the
        /// builder.
        /// </summary>
        public static string? ExtractJsonShared(string text) => ExtractJson(text);

        public static string? GetStringShared(JsonElement el, string name) => GetString(el, name);

        public static bool TryGetNumberShared(JsonElement el, string name, out double value) =>
            TryGetNumber(el, name, out value);

        public static bool GetBoolShared(JsonElement el, string name) => GetBool(el, name);

        public static bool TryGetPropertyAnyCaseShared(JsonElement el, string name, out JsonElement value) =>
            TryGetPropertyAnyCase(el, name, out value);

        #endregion

        #region Small helpers

        /// <summary>
        /// Returns the trimmed text, or null for null, empty or whitespace input.
        /// </summary>
        private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>
        /// Cuts at the character count with no ellipsis; a string already within the limit is
        /// returned as it is.
        /// </summary>
        private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

        private static string FirstLine(string s)
        {
            // Parser messages can span lines; only the text before the first line break is kept.
            int i = s.IndexOf('\n');
            return i < 0 ? s : s.Substring(0, i);
        }
        #endregion

        /// <summary>Everything a build needs, worked out once rather than on every call.</summary>
        private sealed class Ctx
        {
            /// <summary>
            /// Decided once from "sim" and used to read every plain string action and untyped
            /// variable.
            /// </summary>
            public SimKind Sim;
            /// <summary>Set only when the sim is DCS and the aircraft is one HangarControl has a library for.</summary>
            public string? DcsAircraft;
            /// <summary>
            /// When true, TryGetBox reads positions and sizes as percent of Width and Height.
            /// </summary>
            public bool Percent;
            /// <summary>
            /// The clamped and rounded panel size, never the raw script value.
            /// </summary>
            public int Width;
            public int Height;
            /// <summary>
            /// Returns null by default, so a context without a callback finds no pictures.
            /// </summary>
            public Func<string, string?> ResolveImage = _ => null;
            /// <summary>
            /// Always assigned by Build and SharedCtx before any reader uses it.
            /// </summary>
            public BuildResult Result = null!;
            public BuildOptions Options = new BuildOptions();
            public bool HasBackgroundImage;
            /// <summary>
            /// Lets the note about dropped labels appear only once per build.
            /// </summary>
            public bool InvisibleNoted;
            /// <summary>
            /// Counts pressable controls left with nothing after stripping in layout only mode, for
            /// the summary note.
            /// </summary>
            public int LayoutOnlyUnbound;

            /// <summary>
            /// The name each built widget goes by in the warnings, so a layout note
            /// can say which control it changed. Keyed by reference.
            /// </summary>
            public readonly Dictionary<TouchPanelWidget, string> Names =
                new Dictionary<TouchPanelWidget, string>(ReferenceEqualityComparer.Instance);

            /// <summary>The controls the user can press, for the touch area fix-up.</summary>
            public readonly HashSet<TouchPanelWidget> Touchable =
                new HashSet<TouchPanelWidget>(ReferenceEqualityComparer.Instance);

            /// <summary>Names already listed as unchecked, so each is listed once.</summary>
            public readonly HashSet<string> UncheckedSeen = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// What a slot's action is for. A momentary DCS command is pulsed; latching
        /// and stepping ones are not.
        /// </summary>
        private enum ActionRole { Momentary, Latching, Step }

        /// <summary>Which simulator an action or variable is for.</summary>
        private enum SimKind { Msfs, XPlane, Dcs }

        /// <summary>
        /// How the default look draws a switch or button.
        /// </summary>
        public enum SwitchLook
        {
            /// <summary>
            /// The first value, so it is what a new BuildOptions uses.
            /// </summary>
            PanelArt,
            FlatKeys,
            PlainButtons,
            Invisible,
            /// <summary>
            /// Uses whatever style the script names, without swapping ordinary switch art for the
            /// chosen look.
            /// </summary>
            AsScript,
        }

        /// <summary>How a build looks and tidies the panel.</summary>
        public sealed class BuildOptions
        {
            /// <summary>
            /// Read by ResolveStyle and BuildControl to decide art, plain plates or transparent
            /// touch areas.
            /// </summary>
            public SwitchLook Look { get; set; }
            /// <summary>
            /// When true, each control's commands and states are removed after it is built, along
            /// with the notes building them produced.
            /// </summary>
            public bool LayoutOnly { get; set; }
            public bool FitText { get; set; } = true;
            public bool FixOverlaps { get; set; } = true;
            public bool LineUp { get; set; } = true;
            public bool MinTouchSize { get; set; } = true;
        }

        /// <summary>What a build produced.</summary>
        public sealed class BuildResult
        {
            /// <summary>The panel, or null when the script could not be built.</summary>
            public TouchPanelConfig? Panel { get; set; }
            /// <summary>
            /// Any entry here makes Build discard the panel.
            /// </summary>
            public List<string> Errors { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
            /// <summary>
            /// Aircraft-specific names that could not be checked, each listed once per build.
            /// </summary>
            public List<string> Unchecked { get; } = new List<string>();
            /// <summary>
            /// Notes from layout tidying, plus the layout only summary inserted at the front.
            /// </summary>
            public List<string> LayoutFixes { get; } = new List<string>();
            /// <summary>
            /// Widgets actually placed on a page, background pictures not included.
            /// </summary>
            public int ControlsBuilt { get; set; }
            /// <summary>
            /// Controls left with nothing to send or show, raised by each place that gives up on a
            /// binding.
            /// </summary>
            public int ControlsUnbound { get; set; }

            // Picture widgets and their source files, imported on Commit.
            internal List<(TouchPanelWidget Widget, string SourcePath)> PendingImages { get; } =
                new List<(TouchPanelWidget, string)>();

            /// <summary>
            /// Both are checked, although Build already keeps Panel null whenever there are errors.
            /// </summary>
            public bool Ok => Panel != null && Errors.Count == 0;

            /// <summary>
            /// With errors, only the errors are reported; otherwise a summary followed by warnings,
            /// unchecked names and layout notes, each section only when it has entries.
            /// </summary>
            public string ToReport()
            {
                var sb = new StringBuilder();

                if (Errors.Count > 0)
                {
                    sb.AppendLine("The panel could not be built:");
                    foreach (var e in Errors)
                        sb.AppendLine("* " + e);
                    return sb.ToString().TrimEnd();
                }

                // For example 1 control with 0 unbound reads "Ready to build: 1 control."
                sb.AppendLine($"Ready to build: {ControlsBuilt} control{(ControlsBuilt == 1 ? "" : "s")}"
                              + (ControlsUnbound > 0 ? $", {ControlsUnbound} with nothing bound yet." : "."));

                if (Warnings.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Check these:");
                    foreach (var wline in Warnings)
                        sb.AppendLine("* " + wline);
                }

                if (Unchecked.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Aircraft specific names HangarControl can't check " +
                                  "(make sure they are real for this aircraft):");
                    foreach (var uline in Unchecked)
                        sb.AppendLine("* " + uline);
                }

                if (LayoutFixes.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Tidied up the layout:");
                    foreach (var f in LayoutFixes)
                        sb.AppendLine("* " + f);
                }

                return sb.ToString().TrimEnd();
            }
        }

        /// <summary>The notes the shared helpers collect.</summary>
        public sealed class SharedNotes
        {
            /// <summary>
            /// Filled by CopyNotes from each shared call, so one instance can gather notes across
            /// several calls.
            /// </summary>
            public List<string> Warnings { get; } = new List<string>();
            public List<string> Unchecked { get; } = new List<string>();
        }
    }
}
