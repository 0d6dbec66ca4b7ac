using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Media;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;
using static HangarControl.Services.ControlBindings.SendKeyParser;

namespace HangarControl.Services.TouchPanel;

/// <summary>
/// Touch Panel runtime engine — manages WebSocket servers, polls watch variables,
/// and broadcasts updates to connected touch panel clients.
///
/// Each enabled panel gets its own HTTP + WebSocket listener.
/// The server sends full configuration on connect, then periodic state updates
/// for watch-bound widgets.
/// </summary>
public sealed partial class TouchPanelRuntime : IDisposable
{
    // ── Widget state polling ──

    /// <summary>
    /// Builds widget state updates. Evaluates watch variable, highlight, gauge, displayValue.
    /// Skips widgets whose state hasn't changed since last broadcast.
    /// </summary>
    private TouchPanelWidgetUpdate PollWidgetState(PanelInstance panel, TouchPanelWidget w, string key)
    {
        bool changed = false;
        bool isActive = false;
        string? displayValue = null;
        string bgColor = null!, txtColor = null!;
        string? borderColor = null; // null = no change
        string? labelText = null; // null = no change
        double? labelFontSize = null;
        double? labelOffX = null, labelOffY = null;
        bool? labelBold = null;
        string? iconUrl = null; // null = no change, "" = clear icon
        string? stateId = null; // null = no change (backward compat); "" = default state
        double? gaugeValue = null;
        double? rotation = null;
        double offsetX = 0, offsetY = 0;

        // ── Watch variable evaluation ──
        {
            if (!string.IsNullOrEmpty(w.WatchVariable))
            {
                // A toggle watch takes its value from the widget's own press state rather than a
                // variable, and it is null when no gesture is in toggle mode.
                var current = IsOwnToggleWatch(w.WatchType)
                    ? ReadOwnToggleState(panel, w)                       // toggle: act as SELF, not a variable
                    : ReadVariableValue(w.WatchType, w.WatchVariable, w.WatchUnits);

                // Rotate with watch — driven by this widget's own variable, so a
                // needle widget spins with the gauge reading. Continuous, so it is
                // checked on every poll that has a live value (the base de-dupe at
                // the end only skips when nothing else changed).
                if (w.RotateWithWatch && current.HasValue)
                {
                    // The needle angle is the base angle plus the units away from zero times
                    // degrees per unit. With base 0, zero 0, 3.6 deg/unit and a reading of 50, raw
                    // is 180. Min and max are ordered first because Math.Clamp throws when the
                    // lower bound is above the upper one.
                    double raw = w.RotateBaseDegrees + (current.Value - w.RotateZeroValue) * w.RotateDegreesPerUnit;
                    double lo = Math.Min(w.RotateMinDegrees, w.RotateMaxDegrees);
                    double hi = Math.Max(w.RotateMinDegrees, w.RotateMaxDegrees);
                    rotation = Math.Clamp(raw, lo, hi);
                }

                // With no live value, none of the look fields are set and the colors stay null.
                if (current.HasValue && w.WatchStates is { Count: > 0 })
                {
                    // State-based watch (slot machine): first matching state wins
                    WatchStateRule? matched = null;
                    foreach (var st in w.WatchStates)
                    {
                        // The first matching rule wins, so the order of WatchStates sets priority
                        // when ranges overlap.
                        if (MatchesWatchState(st, current.Value)) { matched = st; break; }
                    }

                    if (matched != null)
                    {
                        stateId = matched.Id.ToString();
                        isActive = matched.Highlight;
                        bgColor = string.IsNullOrWhiteSpace(matched.BackgroundColor) ? w.BackgroundColor : matched.BackgroundColor;
                        txtColor = string.IsNullOrWhiteSpace(matched.TextColor) ? w.TextColor : matched.TextColor;
                        // A state can recolor the border (e.g. red ON -> blue OFF), and
                        // reverting sends "transparent" so a blue border disappears when
                        // the toggle goes back off.
                        borderColor = string.IsNullOrWhiteSpace(matched.BorderColor)
                            ? w.BorderColor ?? "transparent"   // state has no border -> fall back to the widget's base border, not transparent
                            : matched.BorderColor;
                        labelText = string.IsNullOrWhiteSpace(matched.Label) ? w.Label : matched.Label;
                        // These label fields are set only for non-default values: a positive size,
                        // a non-zero offset, or bold. Otherwise they stay null, which the client
                        // treats as no change.
                        if (matched.LabelFontSize > 0) labelFontSize = matched.LabelFontSize;
                        if (matched.LabelOffsetX != 0) labelOffX = matched.LabelOffsetX;
                        if (matched.LabelOffsetY != 0) labelOffY = matched.LabelOffsetY;
                        if (matched.LabelBold) labelBold = true;
                        // This replaces any needle angle computed above from the watch value. When
                        // RotateFromStates is set, the matched state decides the rotation.
                        if (w.RotateFromStates) rotation = matched.Rotation;
                        offsetX = matched.OffsetX;
                        offsetY = matched.OffsetY;
                        if (!string.IsNullOrEmpty(matched.IconAsset))
                            iconUrl = "/asset/" + matched.IconAsset;
                        else if (!string.IsNullOrEmpty(w.IconId))
                        {
                            // The requested icon size is twice IconSize, with a floor of 72.
                            // IconSize 30 gives 72, and IconSize 50 gives 100.
                            int iSz = Math.Max(w.IconSize * 2, 72);
                            // '#' is stripped because these colors go into a query string, where
                            // '#' would start a fragment. The fallback is used when the widget has
                            // no base background.
                            string bgH = (bgColor ?? "#2D2D30").TrimStart('#');
                            string fgHs = (!string.IsNullOrWhiteSpace(matched.IconColor) ? matched.IconColor : w.IconColor ?? w.TextColor ?? "#FFFFFF").TrimStart('#');
                            // A position argument is added only for a positive IconPosition.
                            string posSuffix = matched.IconPosition > 0 ? $"&pos={matched.IconPosition}" : "";
                            iconUrl = $"/icon/{w.IconId}?size={iSz}&bg={bgH}&fg={fgHs}&state={(matched.Highlight ? 1 : 0)}{posSuffix}";
                        }
                    }
                    else
                    {
                        // No state matched — fall back to widget defaults (and the
                        // widget's custom base icon, so a reverted toggle gets its
                        // real icon back).
                        isActive = false;
                        bgColor = w.BackgroundColor;
                        txtColor = w.TextColor;
                        borderColor = w.BorderColor ?? "transparent";
                        labelText = w.Label;
                        if (w.RotateFromStates) rotation = w.Rotation;
                        offsetX = 0; offsetY = 0;
                        if (w.UseCustomStateIcons && !string.IsNullOrEmpty(w.IconAssetOff))
                            iconUrl = "/asset/" + w.IconAssetOff;
                        else if (!string.IsNullOrEmpty(w.IconId))
                        {
                            int iSz = Math.Max(w.IconSize * 2, 72);
                            string bgH = (bgColor ?? "#2D2D30").TrimStart('#');
                            string fgH = (w.IconColor ?? w.TextColor ?? "#FFFFFF").TrimStart('#');
                            iconUrl = $"/icon/{w.IconId}?size={iSz}&bg={bgH}&fg={fgH}";
                        }
                        else
                            iconUrl = ""; // no saved base icon — clear any prior icon
                    }
                }
                else if (current.HasValue)
                {
                    // Single activation threshold (switch / gauge)
                    isActive = current.Value >= w.WatchActiveThreshold;

                    if (isActive)
                    {
                        bgColor = w.ActiveBackgroundColor ?? w.BackgroundColor;
                        txtColor = w.ActiveTextColor ?? w.TextColor;
                        // ActiveLabel may be null. Null means no change, so the label already on
                        // screen stays.
                        labelText = w.ActiveLabel;
                        if (w.UseCustomStateIcons && !string.IsNullOrEmpty(w.IconAssetOn))
                            iconUrl = "/asset/" + w.IconAssetOn;
                        else if (!string.IsNullOrEmpty(w.IconId))
                        {
                            int iSz = Math.Max(w.IconSize * 2, 72);
                            string bgH = (bgColor ?? "#2D2D30").TrimStart('#');
                            string fgH = (string.IsNullOrEmpty(w.ActiveIconColor) ? w.IconColor ?? w.TextColor ?? "#FFFFFF" : w.ActiveIconColor).TrimStart('#');
                            iconUrl = $"/icon/{w.IconId}?size={iSz}&bg={bgH}&fg={fgH}&state=1";
                        }
                    }
                    else
                    {
                        bgColor = w.BackgroundColor;
                        txtColor = w.TextColor;
                        labelText = w.Label;
                        if (w.UseCustomStateIcons && !string.IsNullOrEmpty(w.IconAssetOff))
                            iconUrl = "/asset/" + w.IconAssetOff;
                        else if (!string.IsNullOrEmpty(w.IconId))
                        {
                            int iSz = Math.Max(w.IconSize * 2, 72);
                            string bgH = (bgColor ?? "#2D2D30").TrimStart('#');
                            string fgH = (w.IconColor ?? w.TextColor ?? "#FFFFFF").TrimStart('#');
                            iconUrl = $"/icon/{w.IconId}?size={iSz}&bg={bgH}&fg={fgH}";
                        }
                    }
                }
            }
        }

        // ── Selection-group highlight update (live-highlight armed group member) ──
        // If this button is in a Selection Group, derive highlight state from the
        // panel's per-group armed state. This overrides the watch-variable highlight
        // — exactly one button per group stays lit.
        if (!string.IsNullOrWhiteSpace(w.SelectionGroup))
        {
            // Selection-group state overrides the highlight, colors, label and icon from the watch
            // branch. Border, stateId, rotation and offsets from the watch branch are kept.
            // Membership is decided by comparing the armed id string with this widget's id.
            bool armed = panel.ArmedByGroup.TryGetValue(w.SelectionGroup, out var gArmed)
                && gArmed == w.Id.ToString();
            isActive = armed;
            if (armed)
            {
                bgColor = w.ActiveBackgroundColor ?? w.BackgroundColor;
                txtColor = w.ActiveTextColor ?? w.TextColor;
                labelText = w.ActiveLabel;
                if (w.UseCustomStateIcons && !string.IsNullOrEmpty(w.IconAssetOn))
                    iconUrl = "/asset/" + w.IconAssetOn;
                else if (!string.IsNullOrEmpty(w.IconId))
                {
                    int iSz = Math.Max(w.IconSize * 2, 72);
                    string bgH = (bgColor ?? "#2D2D30").TrimStart('#');
                    string fgH = (string.IsNullOrEmpty(w.ActiveIconColor) ? w.IconColor ?? w.TextColor ?? "#FFFFFF" : w.ActiveIconColor).TrimStart('#');
                    iconUrl = $"/icon/{w.IconId}?size={iSz}&bg={bgH}&fg={fgH}&state=1";
                }
            }
            else
            {
                bgColor = w.BackgroundColor;
                txtColor = w.TextColor;
                labelText = w.Label;
                if (w.UseCustomStateIcons && !string.IsNullOrEmpty(w.IconAssetOff))
                    iconUrl = "/asset/" + w.IconAssetOff;
                else if (!string.IsNullOrEmpty(w.IconId))
                {
                    int iSz = Math.Max(w.IconSize * 2, 72);
                    string bgH = (bgColor ?? "#2D2D30").TrimStart('#');
                    string fgH = (w.IconColor ?? w.TextColor ?? "#FFFFFF").TrimStart('#');
                    iconUrl = $"/icon/{w.IconId}?size={iSz}&bg={bgH}&fg={fgH}";
                }
            }
        }

        // ── Append icon text/font/position args to any icon URL composed above ──
        // (watch / selection-group branches build the URL inline; IconTextArgs adds
        // the suffix so icon text reaches the panel.)
        if (iconUrl != null && iconUrl.StartsWith("/icon/", StringComparison.Ordinal))
            iconUrl += IconTextArgs(w);

        // ── Display values (DCS text / sim variable readouts) ──
        List<DisplayValueState>? dvStates = null;
        var dvBindings = w.GetEffectiveDisplayValues();
        if (dvBindings.Count > 0)
        {
            dvStates = new List<DisplayValueState>();
            foreach (var dv in dvBindings)
            {
                // Read DCS export text first. Everything else (simvar / avar /
                // hcvar / lvar) goes through the cross-type variable reader so
                // Display Value works for every data source, not just DCS export.
                if (TryReadDcsText(dv.Variable, out var dcsText))
                {
                    // When DCS text is recognised but has no value this tick, the binding is
                    // skipped and not retried through the numeric reader.
                    if (dcsText != null)
                    {
                        dvStates.Add(new()
                        {
                            Id = dv.Id.ToString(), Label = dv.Label, LabelFontSize = dv.LabelFontSize,
                            LabelColor = dv.LabelColor,
                            LabelOffsetX = dv.LabelOffsetX, LabelOffsetY = dv.LabelOffsetY,
                            Value = dcsText, FontSize = dv.FontSize, Color = dv.Color,
                            FontFamily = dv.FontFamily, OffsetX = dv.OffsetX, OffsetY = dv.OffsetY,
                            Align = dv.Align,
                        });
                        if (displayValue == null)
                            displayValue = dcsText;
                    }
                    continue;
                }

                // Variable-reader path (simvar / avar / hcvar / lvar / dcsarg)
                var num = ReadVariableValue(dv.VarType, dv.Variable, dv.Units);
                if (num == null)
                {
                    // Read failed / no data this tick → show nothing rather than a
                    // misleading 0.
                    continue;
                }

                string formatted;
                // The format string comes from the widget and may be invalid. A FormatException
                // falls back to one decimal place, so 12.345 becomes "12.3". No culture is passed,
                // so the current culture decides the decimal separator.
                try { formatted = num.Value.ToString(dv.Format ?? "F1"); }
                catch { formatted = num.Value.ToString("F1"); }

                // A blanked value is still added, as an empty string, so the client clears the
                // text and doesn't keep the old reading.
                if (DisplayValueBinding.MatchesBlankRule(dv.BlankWhen, num.Value))
                    formatted = "";

                dvStates.Add(new()
                {
                    Id = dv.Id.ToString(), Label = dv.Label, LabelFontSize = dv.LabelFontSize,
                    LabelColor = dv.LabelColor,
                    LabelOffsetX = dv.LabelOffsetX, LabelOffsetY = dv.LabelOffsetY,
                    Value = formatted, FontSize = dv.FontSize, Color = dv.Color,
                    FontFamily = dv.FontFamily, OffsetX = dv.OffsetX, OffsetY = dv.OffsetY,
                    Align = dv.Align,
                });

                // Only the first binding that yields a value feeds displayValue. The gauge needle
                // value comes only from that same binding, so a gauge whose first binding is DCS
                // text gets no gaugeValue.
                if (displayValue == null)
                {
                    displayValue = formatted;
                    if (w.Type == WidgetType.Gauge)
                        gaugeValue = num.Value;
                }
            }
        }

        // ── Gauge inputs: array of {setter, value} pairs, one per glass setter
        //    (speedBug, vsiBug, dh, wingspan, refSpeed, etc.). Each input binding
        //    reads its own variable via the cross-type reader so a single
        //    gauge widget can drive multiple glass-instrument setters from
        //    different simvars/avars without spinning a second widget.
        //    Sent as a per-widget Dictionary<setter, value> so the client can
        //    map directly without a branded array shape.
        Dictionary<string, double>? gaugeInputValues = null;
        Dictionary<string, string>? gaugeInputTextValues = null;
        List<string>? gaugeAngleSetters = null;  // setters whose variable is degrees — the client wraps them to 0-360 so a bug/needle takes the short way across North
        if (w.Type == WidgetType.Gauge)
        {
            // Merge: the gauge's built-in library defaults, overlaid by the
            // widget's saved per-installation overrides.
            List<GaugeInputBinding>? mergedInputs = null;
            if (!string.IsNullOrEmpty(w.GaugeId))
            {
                // Library defaults are copied into new binding objects. Replacing entries in the
                // merged list never touches the library's own list.
                var defaults = GaugeLibraryStore.GetDefaultInputs(w.GaugeId, w.GaugeVariant);
                if (defaults != null && defaults.Count > 0)
                    mergedInputs = defaults.Select(si => new GaugeInputBinding
                    {
                        Setter = si.Setter,
                        VarType = si.VarType ?? "simvar",
                        Variable = si.Variable ?? "",
                        Units = si.Units ?? "number",
                        WriteEvent = si.WriteEvent,
                        WriteValue = si.WriteValue,
                        WriteValueRelease = si.WriteValueRelease,
                    }).ToList();
            }

            if (w.GaugeInputs is { Count: > 0 })
            {
                if (mergedInputs == null)
                {
                    mergedInputs = new List<GaugeInputBinding>(w.GaugeInputs);
                }
                else
                {
                    // Overlay each saved binding onto its library default — but only
                    // when it was actually edited (RowFollowsDefault false). Rows the
                    // pilot never touched ride the library wiring.
                    foreach (var b in w.GaugeInputs)
                    {
                        if (b == null || string.IsNullOrEmpty(b.Setter)) continue;
                        // Setters are matched without regard to case. A saved setter the library
                        // doesn't have is added after the defaults.
                        int idx = mergedInputs.FindIndex(x => string.Equals(x.Setter, b.Setter, StringComparison.OrdinalIgnoreCase));
                        if (idx < 0) mergedInputs.Add(b);          // new setter → keep the custom binding
                        else if (!GaugeLibraryStore.RowFollowsDefault(w.GaugeId, b))                    // edited row → explicit override, keep it
                            mergedInputs[idx] = b;
                    }
                }
            }

            if (mergedInputs is { Count: > 0 })
            {
                // The dictionary exists even if every input is skipped, so an empty set of values
                // can still be sent.
                gaugeInputValues = new Dictionary<string, double>();
                foreach (var input in mergedInputs)
                {
                    if (string.IsNullOrEmpty(input.Variable)) continue;
                    if (string.Equals(input.VarType, "text", StringComparison.OrdinalIgnoreCase))
                    {
                        // Text setter, a JS string push — the variable field carries the text.
                        gaugeInputTextValues ??= new Dictionary<string, string>();
                        // For "text" inputs the Variable field holds the literal text to push, not
                        // a name to read.
                        gaugeInputTextValues[input.Setter] = input.Variable;
                        continue;
                    }
                    // DCS export text is forwarded to the gauge as a text input.
                    if (TryReadDcsText(input.Variable, out var dcsText))
                    {
                        if (dcsText != null)
                        {
                            gaugeInputTextValues ??= new Dictionary<string, string>();
                            gaugeInputTextValues[input.Setter] = dcsText;
                        }
                        continue;
                    }
                    var val = ReadVariableValue(input.VarType, input.Variable, input.Units);
                    if (val != null)
                    {
                        gaugeInputValues[input.Setter] = val.Value;
                        // Only inputs whose units are "degrees" are listed. The client wraps these
                        // to 0-360.
                        if (string.Equals(input.Units, "degrees", StringComparison.OrdinalIgnoreCase))
                            (gaugeAngleSetters ??= new List<string>()).Add(input.Setter);
                    }
                }
            }
        }

        // ── Only report what changed ──
        // The browser caches every value it receives; a field left out of the
        // packet is left exactly as it is. The first poll for a widget has no
        // tracked state, so every value goes out once to seed that cache.
        if (!panel.TrackedState.TryGetValue(key, out var tracked))
        {
            tracked = new WidgetTrackedState();
            panel.TrackedState[key] = tracked;
        }

        // Gauge inputs — per-setter change detection.
        bool gaugeDataChanged = false;
        if (gaugeInputValues != null)
        {
            if (tracked.LastGaugeValues == null)
                gaugeDataChanged = true;
            else
                foreach (var kvp in gaugeInputValues)
                    if (!tracked.LastGaugeValues.TryGetValue(kvp.Key, out var prev) || Math.Abs(prev - kvp.Value) > 0.001)
                    { gaugeDataChanged = true; break; }
            if (gaugeDataChanged)
                tracked.LastGaugeValues = new Dictionary<string, double>(gaugeInputValues);
        }

        bool gaugeTextChanged = false;
        if (gaugeInputTextValues != null)
        {
            if (tracked.LastGaugeTextValues == null)
                gaugeTextChanged = true;
            else
                foreach (var kvp in gaugeInputTextValues)
                    if (!tracked.LastGaugeTextValues.TryGetValue(kvp.Key, out var prev) || prev != kvp.Value)
                    { gaugeTextChanged = true; break; }
            if (gaugeTextChanged)
                tracked.LastGaugeTextValues = new Dictionary<string, string>(gaugeInputTextValues);
        }

        // Display values. The array carries every field the client writes, so
        // any change resends the whole array.
        bool displayChanged = false;
        if (dvStates != null)
        {
            var prev = tracked.LastDisplayValues;
            // Only each entry's Value is compared, position by position. A change to a label,
            // color or font alone does not resend the array.
            if (prev == null || prev.Count != dvStates.Count)
                displayChanged = true;
            else
                for (int d = 0; d < dvStates.Count; d++)
                    if (prev[d].Value != dvStates[d].Value) { displayChanged = true; break; }
            if (displayChanged)
                tracked.LastDisplayValues = dvStates;
        }

        // Label, icon, label font and gauge value are not compared. They only go out when one of
        // these fields, or the gauge or display data, has changed. Rotation is compared exactly,
        // so any difference in the computed angle resends the update.
        bool stateChanged = tracked.IsActive != isActive
            || tracked.DisplayValue != displayValue
            || tracked.BgColor != bgColor
            || tracked.TextColor != txtColor
            || tracked.BorderColor != borderColor
            || tracked.StateId != stateId
            || tracked.Rotation != rotation
            || tracked.OffsetX != offsetX
            || tracked.OffsetY != offsetY;
        changed = stateChanged || gaugeDataChanged || gaugeTextChanged || displayChanged;

        // Remember what was sent so the next poll only reports real changes.
        bool hasState = changed;
        // Tracked state is only written when an update is returned. The next poll therefore
        // compares against what the client last received.
        if (hasState)
        {
            tracked.IsActive = isActive;
            tracked.DisplayValue = displayValue;
            tracked.BgColor = bgColor;
            tracked.TextColor = txtColor;
            tracked.BorderColor = borderColor;
            tracked.StateId = stateId;
            tracked.Rotation = rotation;
            tracked.OffsetX = offsetX;
            tracked.OffsetY = offsetY;
        }

        if (hasState)
        {
            // Offsets are sent when non-zero or whenever a rotation is present.
            return new TouchPanelWidgetUpdate {
                Id = w.Id.ToString(), BgColor = bgColor, TextColor = txtColor,
                BorderColor = borderColor,
                IsActive = isActive, DisplayValue = displayValue,
                DisplayValues = dvStates, Label = labelText,
                LabelFontSize = labelFontSize, LabelOffsetX = labelOffX,
                LabelOffsetY = labelOffY, LabelBold = labelBold,
                IconUrl = iconUrl, GaugeValue = gaugeValue, Rotation = rotation,
                OffsetX = offsetX == 0 && rotation == null ? null : offsetX,
                OffsetY = offsetY == 0 && rotation == null ? null : offsetY,
                GaugeInputValues = gaugeInputValues,
                GaugeAngleSetters = gaugeInputValues != null ? gaugeAngleSetters : null,
                GaugeInputTextValues = gaugeInputTextValues
            };
        }
        else
        {
            // A null return means nothing for this widget changed since the last send.
            return null;
        }
    }

    // ── Page variable (OLED L:var) ──

    /// <summary>
    /// Polls this panel's page-switching variable and re-pages the panel when it
    /// changes. The variable holds a 1-based page number (OLED lvars); the panel
    /// flips to that page via NavigateToPage — the same path as a nav button.
    /// </summary>
    private void EvaluatePageVariable(PanelInstance panel)
    {
        // Clearing the variable also clears the cache. Setting it again later is read fresh
        // instead of being compared with an old value.
        var pv = panel.Config.PageVariable?.Trim();
        if (string.IsNullOrEmpty(pv))
        {
            panel.LastPageVarName = null;
            panel.LastPageVarValue = null;
            return;
        }

        // Names aren't case-sensitive; reset the cache if you switched variables.
        if (!string.Equals(pv, panel.LastPageVarName, StringComparison.OrdinalIgnoreCase))
        {
            // Clearing the cached value makes the next successful read count as a change.
            panel.LastPageVarName = pv;
            panel.LastPageVarValue = null;
        }

        // Reuse the span-form reader (A:/L:/HC:/DCS: prefixes or bare name).
        var (vt, vn) = ResolveConditionVariable(pv);
        var cur = ReadVariableValue(vt, vn, "number");
        // An unreadable value leaves both the page and the cached value as they were.
        if (cur == null) return; // can't read this tick — leave the current page

        // Readings within 0.001 of the last value are treated as unchanged.
        if (panel.LastPageVarValue.HasValue && Math.Abs(panel.LastPageVarValue.Value - cur.Value) < 0.001)
            return; // unchanged since the last evaluation

        // The value is stored before the range checks. An out-of-range value is remembered and not
        // acted on again until the variable changes. A page picked by a nav button also stays put
        // until the variable moves.
        panel.LastPageVarValue = cur.Value;

        // Math.Round uses banker's rounding by default. 2.6 rounds to 3 and gives index 2, but 2.5
        // rounds to 2 and gives index 1.
        int target = (int)Math.Round(cur.Value) - 1; // 1-based OLED page -> 0-based page index
        // A value of 0 or less, or one above the page count, leaves the current page unchanged.
        if (target < 0 || target >= panel.Config.Pages.Count) return;   // out of range (or page 0) -> stay put
        if (target == panel.CurrentPage) return;                        // already there

        _log?.LogVerbose(MODULE_ID, "TPR-PAGEVAR", $"Panel '{panel.Config.Name}': {pv} = {cur.Value} -> page {target + 1}");
        NavigateToPage(panel, target);
    }

    // ── State-change watch conditions ──

    /// <summary>
    /// Translates the compact watch-variable span forms used elsewhere in the
    /// app (A:/L:/HC:/DCS: prefixes, or a bare Hangar Control variable name) into
    /// the (VarType, Variable) pair that ReadVariableValue expects.
    /// </summary>
    private static (string varType, string name) ResolveConditionVariable(string v)
    {
        // HC: and DCS: prefixes are stripped, while L: and A: names are passed on with their
        // prefix. Prefix matching ignores case.
        if (v.StartsWith("HC:", StringComparison.OrdinalIgnoreCase)) return ("hcvar", v[3..]);
        if (v.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) return ("lvar", v);
        if (v.StartsWith("A:", StringComparison.OrdinalIgnoreCase)) return ("simvar", v);
        if (v.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase)) return ("dcsarg", v[4..]);
        // A bare name that resolves to a Hangar Control variable uses the hcvar
        // reader; anything else is treated as an aircraft simvar.
        if (!HangarControl.Services.ControlBindings.HcVariableRuntime.Instance.GetAll().ContainsKey(v))
            return ("simvar", v);
        // A bare name is treated as an hcvar only when it is registered right now. Otherwise it is
        // read as a simvar.
        return ("hcvar", v);
    }
    /// <summary>
    /// Evaluates the given page's layers that have condition variables.
    /// Updates panel.LayerVisibility and broadcasts layerUpdate if any changed.
    /// </summary>
    private void EvaluateLayerConditions(PanelInstance panel, TouchPanelPage page)
    {
        List<(string layerId, bool vis)>? changed = null;

        // The layer list is copied before it is iterated, and null layers are skipped.
        foreach (var layer in page.Layers.ToArray().Where(l => l != null))
        {
            // Layers without a condition never get a visibility entry and never appear in
            // layerUpdate.
            if (string.IsNullOrWhiteSpace(layer.ConditionVariable)) continue;

            var result = EvaluateLayerCondition(layer);
            var layerId = layer.Id.ToString();

            if (!panel.LayerVisibility.TryGetValue(layerId, out var prev))
            {
                // First evaluation — always sync client so hideUntilTriggered
                // layers start hidden and stateActiveOnly layers show properly.
                panel.LayerVisibility[layerId] = result;
                (changed ??= new List<(string, bool)>()).Add((layerId, result));
            }
            else if (prev != result)
            {
                panel.LayerVisibility[layerId] = result;
                (changed ??= new List<(string, bool)>()).Add((layerId, result));
            }
        }

        // Broadcast only changed layers
        if (changed is { Count: > 0 })
        {
            var json = System.Text.Json.JsonSerializer.Serialize(
                new { type = "layerUpdate", layers = changed.Select(c => new { id = c.layerId, visible = c.vis }).ToArray() }, Json);

            HcLog.Trace(MODULE_ID, $"[TPR-LAYER] Broadcasting layerUpdate: {json}");
            // The broadcast is not awaited, so this method returns before the send finishes.
            panel.Server.BroadcastAsync(json);
        }
    }

    /// <summary>
    /// Evaluates whether a slot machine state matches the current watch value,
    /// using structured Operator + Value(+Value2) logic.
    /// </summary>
    internal static bool MatchesWatchState(WatchStateRule rule, double current)
    {
        // A null rule never matches.
        if (rule == null) return false;
        // Structured matching via existing Matches() method (integer-aware)
        return rule.Matches(current);
    }

    /// <summary>
    /// Evaluates a state-change condition against the current simulation value.
    /// Supports flag, button-hold and variable-based conditions (from prefix strings).
    /// </summary>
    private bool EvaluateLayerCondition(TouchPanelLayer layer)
    {
        try
        {
            var cond = layer.ConditionVariable.Trim();

            // Flag-based condition (no variable read needed)
            if (cond.StartsWith("FLAG:", StringComparison.OrdinalIgnoreCase))
            {
                // The format is FLAG:id:state. Splitting on ':' means the flag id cannot contain
                // ':'. Any state other than "Set" asks for the flag to be clear, and fewer than
                // three parts never matches.
                var flagParts = cond.Split(':');
                if (flagParts.Length >= 3)
                {
                    var flagId = flagParts[1];
                    var wantSet = flagParts[2].Equals("Set", StringComparison.OrdinalIgnoreCase);
                    var flagState = HangarControl.Services.ControlBindings.FlagRuntimeService.Instance.GetFlagState(flagId);
                    return flagState == wantSet;
                }
                return false;
            }

            // Button-hold condition — show while the bound button is (not) physically
            // held. Live-checked on the layer-conditions poll, no variable read.
            if (cond.StartsWith("BUTTON:", StringComparison.OrdinalIgnoreCase))
            {
                // The device id must be a Guid and the page type an integer, or the condition is
                // false. Any last part other than "Held" asks for the button to be released.
                var btnParts = cond.Split(':'); // BUTTON : deviceId : pageType : wantHeld
                if (btnParts.Length >= 4 && Guid.TryParse(btnParts[1], out var devId) &&
                    int.TryParse(btnParts[2], out var ptype))
                {
                    var actual = GlobalInputRuntime.Instance.IsHeld(devId, ptype);
                    var wantHeld = btnParts[3].Equals("Held", StringComparison.OrdinalIgnoreCase);
                    return actual == wantHeld;
                }
                return false;
            }

            // Determine variable type and name from prefix
            string? varType = null;
            string varName = cond;

            // This mapping follows the same prefix rules as ResolveConditionVariable.
            if (cond.StartsWith("HC:", StringComparison.OrdinalIgnoreCase)) { varType = "hcvar"; varName = cond[3..]; }
            else if (cond.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) { varType = "lvar"; varName = cond; }
            else if (cond.StartsWith("A:", StringComparison.OrdinalIgnoreCase)) { varType = "simvar"; varName = cond; }
            else if (cond.StartsWith("DCS:", StringComparison.OrdinalIgnoreCase)) { varType = "dcsarg"; varName = cond[4..]; }
            else
            {
                // Try as HC variable first
                var hcVars = HangarControl.Services.ControlBindings.HcVariableRuntime.Instance.GetAll();
                if (hcVars.ContainsKey(varName)) { varType = "hcvar"; }
                else { varType = "simvar"; } // Assume simvar
            }

            // Read the variable
            var value = ReadVariableValue(varType, varName, "number");
            // A variable that can't be read is compared as 0. A condition such as "== 0" is
            // therefore true while no data arrives.
            var current = value ?? 0.0;

            HcLog.Trace(MODULE_ID, $"[TPR-LAYER] Condition: {varType}:{varName} = {current}, target: {layer.ConditionOperator} {layer.ConditionValue}");

            // Parse comparison value
            if (!double.TryParse(layer.ConditionValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var target))
                target = 0;

            // Compare
            return layer.ConditionOperator switch
            {
                "==" => Math.Abs(current - target) < 0.001,
                "!=" => Math.Abs(current - target) >= 0.001,
                ">" => current > target,
                "<" => current < target,
                ">=" => current >= target,
                "<=" => current <= target,
                _ => false
            };
        }
        catch (Exception ex)
        {
            HcLog.Trace(MODULE_ID, $"[TPR] Layer condition eval failed: {ex.Message}");
            // Any exception while evaluating makes the layer visible.
            return true; // Default: show layer on error
        }
    }

    // ── Own-button state resolution ──

    /// <summary>True when a widget's watch type refers to itself rather than to a
    /// simulation variable — currently just "toggle" (a toggle mode button).</summary>
    private static bool IsOwnToggleWatch(string? type) =>
        string.Equals(type, "toggle", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A toggle button watches ITSELF rather than a simulation variable.
    /// Returns 1 when the widget's toggle-mode slot is in its ON state, 0 when
    /// it is off — wherever the toggle gesture was bound — so the widget highlight
    /// and colors mirror its press state. Returns null when the widget has no toggle
    /// binding, leaving the plain button render untouched.
    /// </summary>
    private double? ReadOwnToggleState(PanelInstance panel, TouchPanelWidget w)
    {
        var b = w.Binding;
        if (b == null) return null;

        // Whichever gesture slot runs toggle — tap, long press, double tap, hold, or release.
        int slot = -1;
        // The checks run in a fixed order: tap, long press, double tap, hold, release. Only the
        // first slot in toggle mode counts. The slot is the PressKind that indexes StepIndex.
        if (b.ShortActionMode == PressMode.Toggle) slot = (int)PressKind.Short;
        else if (b.LongActionMode == PressMode.Toggle) slot = (int)PressKind.Long;
        else if (b.DoubleTapActionMode == PressMode.Toggle) slot = (int)PressKind.DoubleTap;
        else if (b.HoldActionMode == PressMode.Toggle) slot = (int)PressKind.Hold;
        else if (b.ReleaseActionMode == PressMode.Toggle) slot = (int)PressKind.Release;

        if (slot < 0) return null;
        // If no input state has been recorded yet, the result is 0 (off), not null. A toggle
        // widget that was never pressed still renders as off.
        if (!_inputStates.TryGetValue(InputKey(panel.Config.Id, w.Id.ToString()), out var st)) return 0;
        // The double modulo keeps negative step counts in range: StepIndex -3 gives -3 % 2 = -1,
        // then (-1 + 2) % 2 = 1, so it reads as ON. An even count, negative or not, reads as OFF.
        return (st.StepIndex[slot] % 2 + 2) % 2 == 1 ? 1 : 0;
    }
}
