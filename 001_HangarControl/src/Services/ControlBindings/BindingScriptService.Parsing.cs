/*
 * Reads parts of a JSON binding script into ButtonBindingStore action, step and condition objects,
 * and builds short readable text for them. ParseCondition calls itself for each item of an "all"
 * or "any" group, turning a JSON object into a ConditionSpec plus a sentence. ChainOf folds a list
 * of steps into one action with chained follow-on actions. AfterParse checks SimConnect event
 * names against the loaded aircraft's lists. Callers pass in a shared problems list and
 * notes.Warnings, and these helpers add to them; apart from reading the flag and input-name
 * stores, they keep no state of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using HangarControl.Services.SimConnect;
using HangarControl.Services.TouchPanel;
namespace HangarControl.Services.ControlBindings;

public static partial class BindingScriptService
{
    /// <summary>
    /// Finds the property named key, preferring an exact match and otherwise taking the first
    /// property whose name differs only in case. That real spelling is passed on, so the shared
    /// slot reader sees the name as the script wrote it.
    /// </summary>
    private static bool ReadSlot(JsonElement element, string key, string where, string sim, string dcs, bool latching,
        PanelScriptBuilder.SharedNotes notes, out ButtonBindingStore.ActionSpec? single, out List<ButtonBindingStore.SequenceStep>? seq)
    {
        single = null;
        seq = null;
        var name = key;
        // This only runs when the element is an object and has no exact-case property, so a script
        // that writes "Press" still finds key "press".
        if (element.ValueKind == JsonValueKind.Object && !element.TryGetProperty(key, out _))
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    name = property.Name;
                    break;
                }
            }
        }
        // If no property matches even ignoring case, name stays as key, and the shared reader
        // decides what a missing slot means.
        return PanelScriptBuilder.ReadActionSlotShared(element, name, where, sim, dcs, latching, notes, out single, out seq);
    }

    /// <summary>
    /// Despite the name, the match ignores case and returns the first matching property in document
    /// order. The element must be an object, because EnumerateObject throws for other kinds.
    /// </summary>
    private static bool ExactProperty(JsonElement element, string key, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// A single action wins, and seq is ignored when both are given. Otherwise Pause steps are
    /// removed and their delays are added to the next real action. For example, [A 100ms, Pause
    /// 200ms, B 50ms] gives A with one chained B whose ChainDelayMs is 250.
    /// </summary>
    private static ButtonBindingStore.ActionSpec? ChainOf(ButtonBindingStore.ActionSpec? single, List<ButtonBindingStore.SequenceStep>? seq)
    {
        // CloneSpec may return null; in that case the original object is used, so the result can
        // share an instance with the input.
        if (single != null) return CloneSpec(single) ?? single;
        if (seq == null) return null;
        var steps = new List<(ButtonBindingStore.ActionSpec Action, int Delay)>();
        // pending holds the delay built up from Pause steps not yet given to a real action. A
        // trailing Pause is dropped with it.
        var pending = 0;
        foreach (var step in seq)
        {
            if (step?.Action == null) continue;
            // Negative step delays are clamped to 0 before they are added.
            var delay = pending + Math.Max(0, step.DelayMs);
            if (step.Action.Kind == ButtonBindingStore.ActionKind.Pause)
            {
                pending = delay;
            }
            else
            {
                steps.Add((step.Action, delay));
                pending = 0;
            }
        }
        // Null steps, steps with no action and lists made only of pauses all give null, the same
        // as no action at all.
        if (steps.Count == 0) return null;
        // The first real action becomes the head, and the rest hang off its ChainedActions with
        // their own delays.
        var first = CloneSpec(steps[0].Action) ?? steps[0].Action;
        if (steps.Count > 1)
        {
            first.ChainedActions = new List<ButtonBindingStore.ActionSpec>();
            for (var i = 1; i < steps.Count; i++)
            {
                var next = CloneSpec(steps[i].Action) ?? steps[i].Action;
                next.ChainDelayMs = steps[i].Delay;
                first.ChainedActions.Add(next);
            }
        }
        return first;
    }

    /// <summary>
    /// Gives the " then A then B" tail for display, or an empty string when nothing is chained.
    /// </summary>
    private static string ChainText(ButtonBindingStore.ActionSpec action)
    {
        if (action.ChainedActions != null && action.ChainedActions.Count != 0)
            return " then " + string.Join(" then ", action.ChainedActions.Select(c => c.ToDisplay()));
        return "";
    }

    /// <summary>
    /// A missing op counts as "==". Any word not listed gives null, which ParseCondition reports as
    /// a problem. "is" and "not" are accepted here because the op can also come from the "is" key.
    /// </summary>
    private static ButtonBindingStore.ConditionSpec.CompareOp? ParseOp(string? text) =>
        (text ?? "==").Trim().ToLowerInvariant() switch
        {
            "==" or "eq" or "is" or "equals" or "=" => ButtonBindingStore.ConditionSpec.CompareOp.Eq,
            "!=" or "<>" or "ne" or "not" => ButtonBindingStore.ConditionSpec.CompareOp.Ne,
            "gt" or ">" => ButtonBindingStore.ConditionSpec.CompareOp.Gt,
            "lt" or "<" => ButtonBindingStore.ConditionSpec.CompareOp.Lt,
            "ge" or ">=" => ButtonBindingStore.ConditionSpec.CompareOp.Ge,
            "<=" or "le" => ButtonBindingStore.ConditionSpec.CompareOp.Le,
            _ => null,
        };

    /// <summary>
    /// Le is the default arm, so any operator not listed above shows as "&lt;=".
    /// </summary>
    private static string OpText(ButtonBindingStore.ConditionSpec.CompareOp op) => op switch
    {
        ButtonBindingStore.ConditionSpec.CompareOp.Eq => "=",
        ButtonBindingStore.ConditionSpec.CompareOp.Ne => "is not",
        ButtonBindingStore.ConditionSpec.CompareOp.Gt => ">",
        ButtonBindingStore.ConditionSpec.CompareOp.Lt => "<",
        ButtonBindingStore.ConditionSpec.CompareOp.Ge => ">=",
        _ => "<=",
    };

    /// <summary>
    /// Keys are tried in a fixed order: an "all" or "any" array first, then "flag", then "button"
    /// or "hat", then a variable. The first one found decides the condition's form. Every failure
    /// adds a problem and returns null, but a missing flag or a missing "value" only adds a
    /// warning-style problem and still returns a condition.
    /// </summary>
    private static ButtonBindingStore.ConditionSpec? ParseCondition(JsonElement c, ProfileContext ctx, ScriptDevice bindingDev,
        List<string> problems, out string text)
    {
        text = "";
        if (c.ValueKind != JsonValueKind.Object)
        {
            problems.Add("the \"if\" condition must be an object.");
            return null;
        }
        // "not" is read once here. It is applied at the end to a single condition, and a group
        // carrying it is rejected.
        var negate = PanelScriptBuilder.GetBoolShared(c, "not");
        ButtonBindingStore.ConditionSpec? result = null;

        // "all" is checked before "any". A key that is missing or isn't an array is skipped, so
        // {"all": 5} falls through to the other forms.
        foreach (var (key, logic) in new[]
                 {
                     ("all", ButtonBindingStore.ConditionSpec.LogicOp.And),
                     ("any", ButtonBindingStore.ConditionSpec.LogicOp.Or),
                 })
        {
            if (!PanelScriptBuilder.TryGetPropertyAnyCaseShared(c, key, out var group) || group.ValueKind != JsonValueKind.Array)
                continue;
            var parts = new List<ButtonBindingStore.ConditionSpec>();
            var texts = new List<string>();
            foreach (var item in group.EnumerateArray())
            {
                var part = ParseCondition(item, ctx, bindingDev, problems, out var partText);
                if (part != null)
                {
                    parts.Add(part);
                    texts.Add(partText);
                }
            }
            // Items that fail have already added their own problems. The group fails only when
            // none of its items could be read.
            if (parts.Count == 0)
            {
                problems.Add($"the \"{key}\" group has no condition that could be read.");
                return null;
            }
            // Only one level of grouping is allowed, because the result stores a flat list of
            // sub-conditions under a single logic operator.
            if (parts.Any(x => x.SubConditions != null && x.SubConditions.Count > 0))
            {
                problems.Add($"a group inside the \"{key}\" group can't be bound. Use one \"all\" or one \"any\" list.");
                return null;
            }
            // This check comes after the items are parsed, so problems inside the group are still
            // reported.
            if (negate)
            {
                problems.Add($"\"not\" can't go on a whole \"{key}\" group. Put \"not\" on each condition inside it instead.");
                return null;
            }
            // The group is stored as its first condition, with the rest in SubConditions and the
            // operator on that first one. For example, all [a, b, c] becomes a with SubConditions
            // [b, c] and LogicOperator And.
            result = parts[0];
            if (parts.Count > 1)
            {
                result.SubConditions = parts.Skip(1).ToList();
                result.LogicOperator = logic;
            }
            // Two or more parts are shown in parentheses, such as "(x and y)". A single part shows
            // its own text with no brackets.
            text = parts.Count > 1 ? "(" + string.Join(key == "all" ? " and " : " or ", texts) + ")" : texts[0];
            break;
        }

        // A "flag" key that isn't a string is treated as an empty name and fails below.
        if (result == null && PanelScriptBuilder.TryGetPropertyAnyCaseShared(c, "flag", out var flagElement))
        {
            var name = (flagElement.ValueKind == JsonValueKind.String ? flagElement.GetString() : null)?.Trim() ?? "";
            if (name.Length == 0)
            {
                problems.Add("a flag condition has no flag name.");
                return null;
            }
            // The expected value defaults to set. "is" is read before "value". Strings "set",
            // "on", "true" and "1" mean set; any other string means clear. A non-zero number means
            // set, and any other JSON kind keeps true.
            var expected = true;
            if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(c, "is", out var isElement)
                || PanelScriptBuilder.TryGetPropertyAnyCaseShared(c, "value", out isElement))
            {
                expected = isElement.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => isElement.GetDouble() != 0d,
                    JsonValueKind.String => (isElement.GetString() ?? "").Trim().ToLowerInvariant() is "set" or "on" or "true" or "1",
                    _ => true,
                };
            }
            // An unknown flag only adds a problem, and the condition is still built, so the
            // binding works once the flag is created.
            try
            {
                if (!new FlagStore().LoadAll().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                    problems.Add($"there's no flag named \"{name}\" yet. It works once the flag exists (Flag Manager, or a binding that sets it).");
            }
            catch
            {
                // A flag list that can't be read doesn't block the condition.
            }
            result = new ButtonBindingStore.ConditionSpec
            {
                Flag = new ButtonBindingStore.ConditionSpec.FlagTest { Name = name, ExpectedValue = expected },
            };
            text = $"flag {name} is {(expected ? "set" : "clear")}";
        }
        else if (result == null
                 && (PanelScriptBuilder.TryGetPropertyAnyCaseShared(c, "button", out _)
                     || PanelScriptBuilder.TryGetPropertyAnyCaseShared(c, "hat", out _)))
        {
            var devRef = (PanelScriptBuilder.GetStringShared(c, "device") ?? "").Trim();
            // The "device" text is matched against ShortId first, then Name, both ignoring case.
            // With no "device" key, the device the binding belongs to is used.
            var device = devRef.Length != 0
                ? ctx.Devices.FirstOrDefault(x => string.Equals(x.ShortId, devRef, StringComparison.OrdinalIgnoreCase))
                  ?? ctx.Devices.FirstOrDefault(x => string.Equals(x.Name, devRef, StringComparison.OrdinalIgnoreCase))
                : bindingDev;
            // When no device ref is given and bindingDev is null, this message shows an empty
            // quoted name.
            if (device == null)
            {
                problems.Add($"the condition's device \"{devRef}\" isn't in this profile. Use a device id from the setup.");
                return null;
            }
            if (!device.Scriptable)
            {
                problems.Add($"{device.Name} can't be read for a condition here: {device.Reason}");
                return null;
            }
            int buttonIndex;
            string label;
            // "hat" wins when it holds a number. A "hat" key without a number falls through to the
            // button path.
            if (PanelScriptBuilder.TryGetNumberShared(c, "hat", out var hatNumber))
            {
                // Spaces, dashes and underscores are removed first, so "Up-Left" and "up left"
                // both become "upleft". Compass and fore/aft words are then mapped to the same
                // names, and anything else is kept as written so HatDirections can match it
                // directly.
                var raw = (PanelScriptBuilder.GetStringShared(c, "direction") ?? "").Trim().ToLowerInvariant()
                    .Replace(" ", "").Replace("-", "").Replace("_", "");
                var direction = raw switch
                {
                    "upleft" or "leftup" or "nw" => "upleft",
                    "ne" or "upright" or "rightup" => "upright",
                    "sw" or "downleft" or "leftdown" => "downleft",
                    "se" or "downright" or "rightdown" => "downright",
                    "forward" or "north" or "n" => "up",
                    "south" or "back" or "aft" or "s" => "down",
                    "east" or "e" => "right",
                    "west" or "w" => "left",
                    _ => raw,
                };
                // A direction that isn't in HatDirections gives -1 here and is rejected below.
                var directionIndex = Array.IndexOf(HatDirections, direction);
                var hat = (int)Math.Round(hatNumber);
                // The hat number is rounded, so 1.6 means hat 2. Hats are numbered from 1 up to
                // PovCount.
                if (hat < 1 || hat > device.PovCount || directionIndex < 0)
                {
                    problems.Add($"{device.Name} has no hat {hat} {direction} for the condition.");
                    return null;
                }
                // Hat directions are numbered after all buttons, with 8 slots per hat. For
                // example, ButtonCount 32, hat 2 and direction index 3 give 32 + 8 + 3 = 43.
                buttonIndex = device.ButtonCount + (hat - 1) * 8 + directionIndex;
                label = $"hat {hat} {direction}";
            }
            else
            {
                // The return value is ignored, so a missing or non-numeric "button" leaves
                // whatever number the reader outputs, and the range check below rejects it.
                PanelScriptBuilder.TryGetNumberShared(c, "button", out var buttonNumber);
                var button = (int)Math.Round(buttonNumber);
                if (button < 1 || button > device.ButtonCount)
                {
                    problems.Add($"{device.Name} has buttons 1 to {device.ButtonCount}, so the condition's B{button} doesn't exist.");
                    return null;
                }
                // Buttons are numbered from 1 in the script but stored from 0, so B1 becomes index
                // 0.
                buttonIndex = button - 1;
                label = $"B{button}";
            }
            // The condition defaults to "held". "held" is read before "state".
            var held = true;
            if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(c, "held", out var heldElement))
            {
                // Anything except JSON false counts as held, including the string "false" and the
                // number 0.
                held = heldElement.ValueKind != JsonValueKind.False;
            }
            else if (PanelScriptBuilder.TryGetPropertyAnyCaseShared(c, "state", out var stateElement)
                     && stateElement.ValueKind == JsonValueKind.String)
            {
                var state = (stateElement.GetString() ?? "").Trim().ToLowerInvariant();
                // Only the listed words mean not held; any other state text, such as "pressed",
                // means held.
                held = !(state is "released" or "up" or "notheld" or "not held" or "off");
            }
            result = new ButtonBindingStore.ConditionSpec { DeviceId = device.Id, ButtonIndex = buttonIndex, RequireHeld = held };
            text = $"{device.Name} {label} is {(held ? "held" : "not held")}";
        }
        else if (result == null)
        {
            // Only the first of var, lvar, simvar and hcvar that is present is used. The last
            // three get their L:, A: or HC: prefix added when it is missing.
            var variable = PanelScriptBuilder.GetStringShared(c, "var");
            if (variable == null)
            {
                var lvar = PanelScriptBuilder.GetStringShared(c, "lvar");
                if (lvar != null)
                    variable = lvar.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? lvar : "L:" + lvar;
            }
            if (variable == null)
            {
                var simvar = PanelScriptBuilder.GetStringShared(c, "simvar");
                if (simvar != null)
                    variable = simvar.StartsWith("A:", StringComparison.OrdinalIgnoreCase) ? simvar : "A:" + simvar;
            }
            if (variable == null)
            {
                var hcvar = PanelScriptBuilder.GetStringShared(c, "hcvar");
                if (hcvar != null)
                    variable = hcvar.StartsWith("HC:", StringComparison.OrdinalIgnoreCase) ? hcvar : "HC:" + hcvar;
            }
            variable = variable?.Trim();
            if (string.IsNullOrEmpty(variable))
            {
                problems.Add("the condition needs a \"flag\", a \"button\" or a \"var\".");
                return null;
            }
            // A name with none of the three known prefixes is taken as an L: variable. For
            // example, "var": "GEAR" becomes "L:GEAR".
            if (!variable.StartsWith("L:", StringComparison.OrdinalIgnoreCase)
                && !variable.StartsWith("A:", StringComparison.OrdinalIgnoreCase)
                && !variable.StartsWith("HC:", StringComparison.OrdinalIgnoreCase))
                variable = "L:" + variable;
            // "op" wins over "is". With neither key present, ParseOp's "==" default applies.
            var op = ParseOp(PanelScriptBuilder.GetStringShared(c, "op") ?? PanelScriptBuilder.GetStringShared(c, "is"));
            if (op == null)
            {
                problems.Add($"the condition on {variable} has an \"op\" that isn't ==, !=, >, <, >= or <=.");
                return null;
            }
            // A missing or non-numeric "value" is only reported, and the condition is still built
            // with the value the reader put out.
            if (!PanelScriptBuilder.TryGetNumberShared(c, "value", out var value))
                problems.Add($"the condition on {variable} has no \"value\", so it compares with 0.");
            result = new ButtonBindingStore.ConditionSpec
            {
                LVar = new ButtonBindingStore.ConditionSpec.LVarTest { Name = variable, Op = op.Value, Value = value },
            };
            text = $"{variable} {OpText(op.Value)} {value.ToString(CultureInfo.InvariantCulture)}";
        }

        // Negation is only reached for single conditions, because a group with "not" already
        // returned null above.
        if (result != null && negate)
        {
            result.Negate = true;
            text = "not " + text;
        }
        return result;
    }

    /// <summary>
    /// Wraps each action as a step with no delay; a null list stays null.
    /// </summary>
    private static List<ButtonBindingStore.SequenceStep>? StepsOf(List<ButtonBindingStore.ActionSpec>? list) =>
        list?.Select(a => new ButtonBindingStore.SequenceStep { Action = a, DelayMs = 0 }).ToList();

    /// <summary>
    /// Gives a one-step list with no delay, or null when there is no action.
    /// </summary>
    private static List<ButtonBindingStore.SequenceStep>? Steps(ButtonBindingStore.ActionSpec? action) =>
        action != null
            ? new List<ButtonBindingStore.SequenceStep> { new ButtonBindingStore.SequenceStep { Action = action, DelayMs = 0 } }
            : null;

    /// <summary>
    /// Case, spaces, underscores and dashes are ignored. Null and any unknown word both give Short.
    /// Toggle and Axis are never returned here, although PressText can show them.
    /// </summary>
    private static PressKind ParsePress(string? press) =>
        (press ?? "short").Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "") switch
        {
            "long" or "longpress" or "longhold" => PressKind.Long,
            "doubletap" or "double" or "doublepress" or "doubleclick" => PressKind.Double,
            "hold" or "held" or "whileheld" or "repeat" => PressKind.Hold,
            "onrelease" or "release" or "up" => PressKind.Release,
            _ => PressKind.Short,
        };

    private static string PressText(PressKind kind) => kind switch
    {
        PressKind.Long => "long press",
        PressKind.Double => "double tap",
        PressKind.Hold => "hold (repeats)",
        PressKind.Release => "on release",
        PressKind.Toggle => "toggle on/off",
        PressKind.Axis => "axis",
        _ => "short press",
    };

    /// <summary>
    /// Changes only SimConnect actions with a non-blank SimEvent, and works on the action objects
    /// in place. One event can be given a "B:" prefix, and the rest are checked against the
    /// aircraft's L: and B: lists in names. Problems are added for names that can't be checked or
    /// aren't found.
    /// </summary>
    private static void AfterParse(string sim, AircraftNames? names, List<ButtonBindingStore.SequenceStep>? seq,
        ButtonBindingStore.ActionSpec? single, PanelScriptBuilder.SharedNotes notes, List<string> problems)
    {
        var actions = new List<ButtonBindingStore.ActionSpec>();
        if (single != null) actions.Add(single);
        // Sequence steps that are null, or have no action, are skipped.
        if (seq != null) actions.AddRange(seq.Where(s => s?.Action != null).Select(s => s.Action));

        foreach (var action in actions)
        {
            if (action.Kind != ButtonBindingStore.ActionKind.SimConnect || string.IsNullOrWhiteSpace(action.SimEvent))
                continue;
            var name = action.SimEvent.Trim();
            // A bare name with no colon is turned into a B: event only on msfs, only when it isn't
            // a known catalog event, and only when the aircraft lists a matching B: event.
            if (sim == "msfs" && names != null && names.HasBEvents && name.IndexOf(':') < 0
                && SimEventCatalog.FindByName(name) == null && names.BEventMatches(name))
            {
                action.SimEvent = "B:" + name;
                // Earlier warnings that quote this name in double quotes are removed, because the
                // rewrite answers them.
                notes.Warnings.RemoveAll(w => w.Contains("\"" + name + "\"", StringComparison.Ordinal));
            }
            else if (name.StartsWith("H:", StringComparison.OrdinalIgnoreCase))
            {
                // H: events are only reported. No lookup is made for them.
                problems.Add(name + " can't be checked: MSFS has no list of H: events. Use Try with the aircraft loaded.");
            }
            else
            {
                var isLVar = name.StartsWith("L:", StringComparison.OrdinalIgnoreCase) || name.StartsWith("LVAR:", StringComparison.OrdinalIgnoreCase);
                var isBEvent = name.StartsWith("B:", StringComparison.OrdinalIgnoreCase) || name.StartsWith("BVAR:", StringComparison.OrdinalIgnoreCase);
                // && binds tighter than ||, so this reads as (an L: name with no L: list) or (a B:
                // name with no B: list). Names with neither prefix, such as plain catalog events,
                // fall through and are never checked when names is null.
                if (isLVar && (names == null || !names.HasLVars) || isBEvent && (names == null || !names.HasBEvents))
                {
                    problems.Add(name + " wasn't checked against the aircraft (MSFS isn't connected or the list didn't come back). Load the aircraft and press Check again, or use Try.");
                }
                else if (names != null)
                {
                    if (isLVar)
                    {
                        // The prefix is removed, along with a repeated "L:", anything after a
                        // comma and anything after a bar. For example, "LVAR:L:Gear_Pos, Number"
                        // is checked as "Gear_Pos".
                        var lvar = name.Substring(name.IndexOf(':') + 1).Trim();
                        if (lvar.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) lvar = lvar.Substring(2);
                        var comma = lvar.IndexOf(',');
                        if (comma > 0) lvar = lvar.Substring(0, comma).Trim();
                        var bar = lvar.IndexOf('|');
                        if (bar > 0) lvar = lvar.Substring(0, bar).Trim();
                        // An exact-case match is needed. When only the case differs, the
                        // aircraft's own spelling is suggested.
                        if (names.HasLVars && !names.LVarExact(lvar))
                        {
                            var other = names.LVarOtherCase(lvar);
                            problems.Add(other != null
                                ? $"L:{lvar} has the wrong upper and lower case. This aircraft's is L:{other} (L: names are case sensitive)."
                                : "L:" + lvar + " isn't one of the loaded aircraft's L: variables. Check the name, or load the right aircraft and check again.");
                        }
                    }
                    else if (isBEvent)
                    {
                        // B: names are cut the same way, but at a bar only; commas are kept.
                        var bevent = name.Substring(name.IndexOf(':') + 1).Trim();
                        if (bevent.StartsWith("B:", StringComparison.OrdinalIgnoreCase)) bevent = bevent.Substring(2);
                        var bar = bevent.IndexOf('|');
                        if (bar > 0) bevent = bevent.Substring(0, bar).Trim();
                        if (names.HasBEvents && !names.BEventMatches(bevent))
                            problems.Add("B:" + bevent + " isn't one of the loaded aircraft's B: events. Check the name, or load the right aircraft and check again.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// A button outside 1 to 128, or a missing one, is only added to notes.Warnings and gives null.
    /// The button is rounded, so 2.6 becomes 3.
    /// </summary>
    private static ButtonBindingStore.ActionSpec? VJoyButton(JsonElement vj, PanelScriptBuilder.SharedNotes notes)
    {
        PanelScriptBuilder.TryGetNumberShared(vj, "device", out var device);
        if (!PanelScriptBuilder.TryGetNumberShared(vj, "button", out var button) || button < 1d || button > 128d)
        {
            notes.Warnings.Add("the vJoy action needs a \"button\" from 1 to 128.");
            return null;
        }
        // A device outside 1 to 16 falls back to 1. A value inside the range is truncated, not
        // rounded, so 2.7 becomes 2.
        var deviceId = device >= 1d && device <= 16d ? (int)device : 1;
        return new ButtonBindingStore.ActionSpec
        {
            Kind = ButtonBindingStore.ActionKind.VJoyButton,
            VJoyDeviceId = (uint)deviceId,
            VJoyButtonNumber = (uint)Math.Round(button),
        };
    }

    /// <summary>
    /// Case and spaces are ignored, so "slider 2" matches "SLIDER2". Each accepted name or alias is
    /// mapped to the axis id code stored on the action. Device numbers follow the same 1 to 16
    /// fallback as VJoyButton.
    /// </summary>
    private static ButtonBindingStore.ActionSpec? VJoyAxis(JsonElement vj, PanelScriptBuilder.SharedNotes notes, string where)
    {
        PanelScriptBuilder.TryGetNumberShared(vj, "device", out var device);
        var axisName = (PanelScriptBuilder.GetStringShared(vj, "axis") ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        // Two aliases share each slider code: "SL0" means Slider 1, and "SL1" or "DIAL" means
        // Slider 2.
        ushort? axis = axisName switch
        {
            "X" => 0x30,
            "Y" => 0x31,
            "Z" => 0x32,
            "RX" => 0x33,
            "RY" => 0x34,
            "RZ" => 0x35,
            "SLIDER" or "SLIDER1" or "SL0" => 0x36,
            "SLIDER2" or "SL1" or "DIAL" => 0x37,
            _ => null,
        };
        if (!axis.HasValue)
        {
            notes.Warnings.Add("the vJoy \"axis\" must be X, Y, Z, RX, RY, RZ, Slider or Dial.");
            return null;
        }
        var deviceId = device >= 1d && device <= 16d ? (int)device : 1;
        return new ButtonBindingStore.ActionSpec
        {
            Kind = ButtonBindingStore.ActionKind.VJoyAxis,
            VJoyDeviceId = (uint)deviceId,
            VJoyAxisId = axis.Value,
        };
    }

    /// <summary>
    /// Gives the button's saved name, trimmed, or null when there is no name, the name is blank, or
    /// the lookup throws.
    /// </summary>
    private static string? SafeButtonName(ProfileContext ctx, ScriptDevice device, int index)
    {
        try
        {
            var name = InputNameStore.GetButtonName(device.BindingKey, device.NameModel, index, ctx.ProfileId);
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Works like SafeButtonName, but for axis names.
    /// </summary>
    private static string? SafeAxisName(ProfileContext ctx, ScriptDevice device, int index)
    {
        try
        {
            var name = InputNameStore.GetAxisName(device.BindingKey, device.NameModel, index, ctx.ProfileId);
            return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removes a leading where label, an optional "toggle" word and an optional quoted name, then
    /// capitalises what is left. For example, where "B3" and text "B3 toggle \"Gear\": raise gear"
    /// give "Raise gear". Text that doesn't start with where is only trimmed and capitalised.
    /// </summary>
    private static string StripWhere(string text, string where)
    {
        var result = text.Trim();
        if (result.StartsWith(where, StringComparison.Ordinal))
        {
            result = result.Substring(where.Length).TrimStart();
            // The match is ordinal and case sensitive, so "Toggle" with a capital T is kept.
            if (result.StartsWith("toggle", StringComparison.Ordinal))
                result = result.Substring(6).TrimStart();
            // When nothing follows the quoted name, the quoted text itself is kept, so the result
            // is never emptied by this step.
            if (result.StartsWith("\"") && result.IndexOf('"', 1) > 0)
            {
                var close = result.IndexOf('"', 1);
                var rest = result.Substring(close + 1).TrimStart(' ', ':', ',');
                result = rest.Length > 0 ? rest : result;
            }
            result = result.TrimStart(':', ' ', ',');
        }
        // Only the first character is upper-cased; the rest keep their case.
        if (result.Length > 0)
            result = char.ToUpperInvariant(result[0]) + result.Substring(1);
        return result;
    }

    /// <summary>
    /// Returns everything before the first '\n', or the whole text when it has no newline.
    /// </summary>
    private static string FirstLine(string text)
    {
        var newline = text.IndexOf('\n');
        return newline >= 0 ? text.Substring(0, newline) : text;
    }
}
