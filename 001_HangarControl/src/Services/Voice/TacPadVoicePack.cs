/*
 * Holds TacPad's voice commands as one static list, built once when the type is first used, plus
 * two helpers that turn any entry into what the rest of the program saves: a button action or, for
 * an open-ended line, a value target. Entries are made only through three small factories, which
 * differ only in the value kind they stamp on the entry: none, a plain number, or a grid square. A
 * command either goes to the TacPad link as written, often with its argument after a space, or
 * starts with the controls prefix and becomes a TacPad Controls action instead. Nothing in this
 * class changes the list after it is built.
 */
using System.Collections.Generic;
using HangarControl.Services.ControlBindings;
using HangarControl.Services.TacPad;

namespace HangarControl.Services.Voice;

/// <summary>
/// TacPad's voice commands, declared once and used twice: as voice lines, and as the button
/// actions that do the same thing.
///
/// A voice line carries the TacPad link's command, a label, its aliases and, for an open-ended
/// command, the kind of value the spoken number fills (<see cref="Target"/>). The matching
/// button action comes from <see cref="ActionFor"/>.
/// </summary>
public static class TacPadVoicePack
{
    /// <summary>The pack's id.</summary>
    public const string PackId = "tacpad";

    // The pack's groups, as it lists them.
    public const string GroupVr      = "TacPad: VR map";
    /// <summary>
    /// Each entry carries one of these strings as its Group, copied in as is. Because they are
    /// consts, their values are compiled into any assembly that reads them, so changing one means
    /// rebuilding those callers as well.
    /// </summary>
    public const string GroupPlace   = "TacPad: VR placement";
    public const string GroupView    = "TacPad: Map view";
    public const string GroupGrid    = "TacPad: Grid";
    public const string GroupMarks   = "TacPad: Marks and go to";
    public const string GroupTargets = "TacPad: Targets";
    public const string GroupTargetList = "TacPad: Target list";
    public const string GroupCarrier = "TacPad: Carrier patterns";
    public const string GroupLayers = "TacPad: Layers";
    /// <summary>
    /// The shared-controls group holds the entries whose commands start with HcPrefix, but the
    /// group plays no part in routing: ActionFor looks only at the command string.
    /// </summary>
    public const string GroupShared = "TacPad: Shared controls";

    /// <summary>
    /// The prefix of the commands that switch the shared TacPad Controls instead of going to the
    /// TacPad link. What follows it is the action's sim event.
    /// </summary>
    public const string HcPrefix = "hc:";

    /// <summary>
    /// Makes a fixed entry and leaves Value at its default of null. The factories take the aliases
    /// last, as params, so each call site can list any number of them; the record itself takes them
    /// third. With no aliases given, params yields an empty array rather than null.
    /// </summary>
    private static Entry P(string group, string phrase, string command, string label, params string[] aliases)
        => new(group, phrase, aliases, command, label);

    /// <summary>
    /// Makes an open-ended number entry with Value set to TacPad. For example, "zoom in #" gets
    /// Command "zoomIn" and Value TacPad, and Target then gives Kind TacPad with Custom "zoomIn".
    /// That is the same command as the fixed "zoom in" entry. The two differ only in Value and in
    /// the hash in the phrase.
    /// </summary>
    private static Entry N(string group, string phrase, string command, string label, params string[] aliases)
        => new(group, phrase, aliases, command, label, VoiceValueKind.TacPad);

    /// <summary>
    /// Makes an open-ended grid-square entry with Value set to TacPadGrid. For example, "focus #"
    /// becomes Command "focus" with Value TacPadGrid, and Target gives Kind TacPadGrid with Custom
    /// "focus". The spoken words are therefore read as a grid square, not a number.
    /// </summary>
    private static Entry G(string group, string phrase, string command, string label, params string[] aliases)
        => new(group, phrase, aliases, command, label, VoiceValueKind.TacPadGrid);

    /// <summary>
    /// Every TacPad voice command, each with its aliases.
    /// </summary>
    /// <remarks>
    /// <para>Three shapes.</para>
    /// <para>
    /// <b>Fixed</b>: no value. It always sends the same command.
    /// </para>
    /// <para>
    /// <b>Open-ended number</b>: a phrase ending in a hash, such as "zoom in #", whose spoken number
    /// goes to TacPad as a plain value.
    /// </para>
    /// <para>
    /// <b>Open-ended grid square</b>: a phrase such as "focus #", whose spoken words name a grid square.
    /// </para>
    /// </remarks>
    public static readonly IReadOnlyList<Entry> All = Build();

    /// <summary>
    /// Runs once, from the static initializer of All. It reads only const strings, which are
    /// compiled in as literals, so it does not depend on the order in which static fields are set.
    /// </summary>
    private static List<Entry> Build()
    {
        // Commands are not unique. "zoomIn", "zoomOut", "tiltBack", "tiltForward", "case1" and
        // "case3" each appear in both a fixed and an open-ended entry. Only the N and G entries
        // have a hash in their phrase, and their aliases carry the hash too. Many commands hold
        // their argument after a space, such as "eye left", "spot leftKnee", "caseOff 1" or "layer
        // units on". They are kept as one string and passed whole to the link.
        var e = new List<Entry>
        {
            // TacPad, whole
            P(GroupVr, "tacpad on",      "vrOn",  "TacPad: VR map on",  "tac pad on", "vr map on"),
            P(GroupVr, "tacpad off",     "vrOff", "TacPad: VR map off", "tac pad off", "vr map off"),
            P(GroupVr, "show map",       "show",  "TacPad: show the VR map", "show the map", "show tacpad", "map on"),
            P(GroupVr, "hide map",       "hide",  "TacPad: hide the VR map", "hide the map", "hide tacpad", "map off"),
            P(GroupVr, "map see through", "seeThrough", "TacPad: VR map more see through", "map more see through", "map more transparent"),
            P(GroupVr, "map more solid",  "solid",      "TacPad: VR map more solid", "map solid", "map less transparent"),
            P(GroupVr, "map left eye",  "eye left",  "TacPad: VR map in the left eye",  "map in my left eye"),
            P(GroupVr, "map right eye", "eye right", "TacPad: VR map in the right eye", "map in my right eye"),
            P(GroupVr, "map both eyes", "eye both",  "TacPad: VR map in both eyes", "map in both eyes"),
            N(GroupVr, "map range #", "range", "TacPad: VR map range (nm)", "set map range #", "vr range #"),

            // TacPad, VR placement
            P(GroupPlace, "place map here",  "place",    "TacPad: put the VR map where I'm looking", "put the map here", "map here", "place map where I'm looking"),
            P(GroupPlace, "bring the map back", "vrRecentre", "TacPad: recentre the VR map (back in front of you)", "bring map back", "bring back the map", "recenter vr map", "recentre the vr map", "where's the map"),
            P(GroupPlace, "map follow my head", "followHead", "TacPad: VR map follows my head", "map follows my head", "follow my head"),
            P(GroupPlace, "map stay in cockpit", "fixed", "TacPad: VR map stays in the cockpit", "pin the map", "map fixed", "lock map in cockpit"),
            P(GroupPlace, "move map up",    "moveUp",    "TacPad: move the VR map up",    "map up", "move up"),
            P(GroupPlace, "move map down",  "moveDown",  "TacPad: move the VR map down",  "map down", "move down"),
            P(GroupPlace, "move map left",  "moveLeft",  "TacPad: move the VR map left",  "map left", "move left"),
            P(GroupPlace, "move map right", "moveRight", "TacPad: move the VR map right", "map right", "move right"),
            P(GroupPlace, "map closer",  "closer",  "TacPad: move the VR map closer",  "move map closer", "bring the map closer"),
            P(GroupPlace, "map farther", "farther", "TacPad: move the VR map farther",
                "move map away", "push the map away", "map further"),
            P(GroupPlace, "tilt map back",    "tiltBack",    "TacPad: tilt the VR map back",    "tilt back", "angle back", "angle map back"),
            P(GroupPlace, "tilt map forward", "tiltForward", "TacPad: tilt the VR map forward", "tilt forward", "angle forward", "angle map forward"),
            // The open-ended angle, for a person who would rather say how far than how much.
            N(GroupPlace, "tilt map back #", "tiltBack", "TacPad: tilt the VR map back (degrees)",
                "tilt back #", "angle back #"),
            N(GroupPlace, "tilt map forward #", "tiltForward", "TacPad: tilt the VR map forward (degrees)",
                "tilt forward #", "angle forward #"),
            P(GroupPlace, "turn map left",  "turnLeft",  "TacPad: turn the VR map to face left",  "angle map left"),
            P(GroupPlace, "turn map right", "turnRight", "TacPad: turn the VR map to face right", "angle map right"),
            P(GroupPlace, "rotate map left",  "rotateLeft",  "TacPad: rotate the VR map anticlockwise", "rotate map anticlockwise", "rotate map counterclockwise"),
            P(GroupPlace, "rotate map right", "rotateRight", "TacPad: rotate the VR map clockwise", "rotate map clockwise"),
            P(GroupPlace, "map bigger",  "bigger",  "TacPad: VR map bigger",  "bigger map", "make the map bigger"),
            P(GroupPlace, "map smaller", "smaller", "TacPad: VR map smaller", "smaller map", "make the map smaller"),
            P(GroupPlace, "level the map", "level", "TacPad: take the angle off the VR map", "map level", "straighten the map"),
            P(GroupPlace, "map on left knee",  "spot leftKnee",          "TacPad: VR map on my left knee",          "left knee", "map on my left knee"),
            P(GroupPlace, "map on right knee", "spot rightKnee",         "TacPad: VR map on my right knee",         "right knee", "map on my right knee"),
            P(GroupPlace, "map below instruments", "spot belowInstruments", "TacPad: VR map below the instruments", "below the instruments", "map below the instruments", "map below the mfds"),
            P(GroupPlace, "map straight ahead", "spot straightAhead", "TacPad: VR map straight ahead", "map in front"),
            P(GroupPlace, "map lower corner", "spot lowerCorner", "TacPad: VR map in the lower corner", "map in the corner"),
            P(GroupPlace, "map square",  "shape square",  "TacPad: square VR map",  "square map"),
            P(GroupPlace, "map tall",    "shape tall",    "TacPad: tall VR map, like a kneeboard",  "tall map", "kneeboard shape"),
            P(GroupPlace, "map wide",    "shape wide",    "TacPad: wide VR map",    "wide map"),

            // TacPad, in-cockpit map view
            P(GroupView, "zoom in",  "zoomIn",  "TacPad: zoom in",  "map zoom in"),
            P(GroupView, "zoom out", "zoomOut", "TacPad: zoom out", "map zoom out"),
            N(GroupView, "zoom in #",  "zoomIn",  "TacPad: zoom in this many steps", "zoom #", "zoom in by #"),
            N(GroupView, "zoom out #", "zoomOut", "TacPad: zoom out this many steps", "zoom out by #"),
            P(GroupView, "zoom reset",  "zoomReset", "TacPad: back on my jet at the usual zoom", "reset zoom", "reset the map"),
            P(GroupView, "center on me", "recentre", "TacPad: centre the map on my jet", "centre on me", "center map", "recenter map"),
            P(GroupView, "heading up", "headingUp", "TacPad: heading up", "map heading up"),
            P(GroupView, "north up", "northUp", "TacPad: north up", "map north up"),
            P(GroupView, "night map", "style night", "TacPad: night map style", "map style night"),
            P(GroupView, "street map", "style street", "TacPad: street map style", "map style street"),
            P(GroupView, "topo map", "style topo", "TacPad: topographic map style", "topographic map", "map style topo"),
            P(GroupView, "satellite map", "style sat", "TacPad: satellite map style", "map style satellite"),

            // TacPad, the grid over the map
            P(GroupGrid, "grid on", "grid on", "TacPad: grid on", "show grid", "show the grid"),
            P(GroupGrid, "grid off", "grid off", "TacPad: grid off", "hide grid", "hide the grid"),
            G(GroupGrid, "focus #",      "focus",    "TacPad: fill the map with a grid square", "focus on #", "focus grid #"),
            P(GroupGrid, "clear focus", "unfocus",  "TacPad: clear the lit up square", "unfocus", "focus clear"),

            // TacPad, marking a spot, a grid square, the targeted unit
            P(GroupMarks, "mark point",        "markPoint",  "TacPad: mark the point under the crosshair", "mark here", "mark this"),
            G(GroupMarks, "mark grid #",        "markGrid",   "TacPad: mark the middle of a grid square", "mark square #"),
            P(GroupMarks, "mark target",       "markTarget", "TacPad: mark the locked target", "mark the target"),
            P(GroupMarks, "delete mark",       "deleteMark", "TacPad: delete my last mark", "delete last mark", "remove mark"),
            P(GroupMarks, "go to mark",        "gotoMark",   "TacPad: go to my last mark", "set go to mark", "steer to mark"),
            G(GroupMarks, "go to grid #",      "gotoGrid",   "TacPad: go to the middle of a grid square", "set go to grid #", "steer to grid #"),
            P(GroupMarks, "go to target",      "gotoTarget", "TacPad: go to the locked target", "set go to target"),
            P(GroupMarks, "party go to target", "gotoTargetSide", "TacPad: go to the locked target with my side", "go to target with party", "go to target with my side"),
            P(GroupMarks, "clear go to",       "clearGoto",  "TacPad: clear the go to", "cancel go to"),
            P(GroupMarks, "transmit to party", "shareGoto", "TacPad: send my go to to my side", "transmit go to", "send go to to party", "share go to"),
            P(GroupMarks, "transmit mark to party", "shareMark", "TacPad: send my last mark to my side", "send mark to party", "share mark"),
            // Into the jet as a waypoint, with a weapon designated at it.
            P(GroupMarks, "send mark to jet", "sendMark", "TacPad: put my last mark in the jet as a waypoint and designate it", "mark to jet", "send mark to the jet", "load mark"),
            P(GroupMarks, "send go to to jet", "sendGoto", "TacPad: put my go to in the jet as a waypoint and designate it", "go to to jet", "send go to to the jet", "load go to"),

            // TacPad, targets
            P(GroupTargets, "lock target",   "lock",       "TacPad: lock what's under the crosshair", "lock it"),
            P(GroupTargets, "next target",   "nextTarget", "TacPad: lock the next hostile", "lock next target", "next hostile"),
            P(GroupTargets, "unlock target", "unlock",     "TacPad: drop the lock", "drop lock", "drop the lock"),
            P(GroupTargets, "send target to jet", "sendTarget", "TacPad: put the locked target in the jet as a waypoint and designate it", "target to jet", "send target to the jet", "load target"),

            // TacPad, a list of targets for the jet
            P(GroupTargetList, "add to list", "listAdd", "TacPad: add what's under the cursor to the target list", "list add", "put on list"),
            P(GroupTargetList, "add lock to list", "listAddTarget", "TacPad: add the locked target to the target list", "list add lock"),
            P(GroupTargetList, "send list to jet", "listSend", "TacPad: put the whole target list in the jet", "send target list", "load target list"),
            P(GroupTargetList, "next on list", "listNext", "TacPad: next target on the list", "list next", "next list target"),
            P(GroupTargetList, "previous on list", "listPrev", "TacPad: previous target on the list", "list previous", "previous list target"),
            P(GroupTargetList, "clear target list", "listClear", "TacPad: clear the target list", "clear list"),

            // TacPad, a CASE I holding or a CASE III marshal on the nearest carrier
            P(GroupCarrier, "case one holding",    "case1",    "TacPad: CASE I holding on the nearest carrier", "show case one", "case one pattern"),
            N(GroupCarrier, "case one angels #",   "case1",    "TacPad: CASE I holding at this angels", "holding angels #", "case one at angels #"),
            P(GroupCarrier, "case three marshal",  "case3",    "TacPad: CASE III marshal on the nearest carrier", "show case three", "case three pattern"),
            N(GroupCarrier, "case three angels #", "case3",    "TacPad: CASE III marshal at this angels", "marshal angels #", "case three at angels #"),
            P(GroupCarrier, "clear carrier pattern", "caseOff",   "TacPad: clear my carrier patterns", "clear case patterns", "remove carrier pattern"),
            P(GroupCarrier, "clear case one",        "caseOff 1", "TacPad: clear my CASE I holding", "remove case one"),
            P(GroupCarrier, "clear case three",      "caseOff 3", "TacPad: clear my CASE III marshal", "remove case three"),

            // The shared controls: one window serves the jet's own avionics as well as TacPad.
            P(GroupShared, "tacpad controls",  HcPrefix + "toggle", "TacPad Controls: Toggle",   "tac pad controls", "swap controls"),
            P(GroupShared, "controls to tacpad", HcPrefix + "on",   "TacPad Controls: TacPad has them", "controls to tac pad", "give tacpad the controls"),
            P(GroupShared, "controls to jet",    HcPrefix + "off",  "TacPad Controls: HangarControl has them", "controls to the jet", "give the jet the controls"),

            // The map's layers, switched on and off.
            P(GroupLayers, "show units",    "layer units on",    "TacPad: show units",    "units on"),
            P(GroupLayers, "hide units",    "layer units off",   "TacPad: hide units",    "units off"),
            P(GroupLayers, "show labels",   "layer labels on",   "TacPad: show labels",   "labels on"),
            P(GroupLayers, "hide labels",   "layer labels off",  "TacPad: hide labels",   "labels off"),
            P(GroupLayers, "show threat rings", "layer threats on",  "TacPad: show threat rings", "threat rings on"),
            P(GroupLayers, "hide threat rings", "layer threats off", "TacPad: hide threat rings", "threat rings off"),
            P(GroupLayers, "show range rings",  "layer rings on",    "TacPad: show range rings",  "range rings on"),
            P(GroupLayers, "hide range rings",  "layer rings off",   "TacPad: hide range rings",  "range rings off"),
            P(GroupLayers, "show airfields", "layer airfields on", "TacPad: show airfields", "airfields on"),
            P(GroupLayers, "hide airfields", "layer airfields off", "TacPad: hide airfields", "airfields off"),
            P(GroupLayers, "show navaids",  "layer navaids on",  "TacPad: show navaids",   "navaids on"),
            P(GroupLayers, "hide navaids",  "layer navaids off", "TacPad: hide navaids",   "navaids off"),
            P(GroupLayers, "show route",    "layer route on",    "TacPad: show route",     "route on"),
            P(GroupLayers, "hide route",    "layer route off",   "TacPad: hide route",     "route off"),
            P(GroupLayers, "show trail",    "layer trail on",    "TacPad: show trail",     "trail on"),
            P(GroupLayers, "hide trail",    "layer trail off",   "TacPad: hide trail",     "trail off"),
            P(GroupLayers, "show bullseye", "layer bulls on",    "TacPad: show bullseye",  "bullseye on"),
            P(GroupLayers, "hide bullseye", "layer bulls off",   "TacPad: hide bullseye",  "bullseye off"),
            P(GroupLayers, "show drawings", "layer drawings on",  "TacPad: show drawings",  "drawings on"),
            P(GroupLayers, "hide drawings", "layer drawings off", "TacPad: hide drawings",  "drawings off"),
            P(GroupLayers, "show missiles", "layer missiles on",  "TacPad: show missiles",  "missiles on"),
            P(GroupLayers, "hide missiles", "layer missiles off", "TacPad: hide missiles",  "missiles off"),
            P(GroupLayers, "show radar contacts", "layer contacts on",  "TacPad: show radar contacts", "radar contacts on"),
            P(GroupLayers, "hide radar contacts", "layer contacts off", "TacPad: hide radar contacts", "radar contacts off"),
            P(GroupLayers, "hide enemies",  "layer friendly on",   "TacPad: friendly units only", "friendly only", "hide enemy units"),
            P(GroupLayers, "show enemies",  "layer friendly off",   "TacPad: show every unit again", "show enemy units", "show all sides"),
        };

        // The list is returned in the order written, not sorted or deduplicated. Nothing here
        // checks whether a phrase or alias in one entry also appears in another.
        return e;
    }

    /// <summary>The button action that does the same thing.</summary>
    public static ButtonBindingStore.ActionSpec ActionFor(Entry e)
    {
        // The prefix test is ordinal and case-sensitive, so only lowercase "hc:" matches. The
        // slice drops the three prefix characters: "hc:toggle" gives SimEvent "toggle" and "hc:on"
        // gives "on". Value is ignored here, so an entry's button action never depends on whether
        // it is open-ended.
        if (e.Command.StartsWith(HcPrefix, System.StringComparison.Ordinal))
            return new ButtonBindingStore.ActionSpec
            {
                Kind = ButtonBindingStore.ActionKind.TacPadControls,
                SimEvent = e.Command[HcPrefix.Length..],
                DisplayName = e.Label
            };

        // Every other command goes to TacPadLink.Action with its command and label unchanged. An
        // open-ended entry and its fixed twin therefore hand over the same command and differ only
        // in label. "zoom in #" and "zoom in" both pass "zoomIn". A spoken number is not part of
        // the button action; it travels with the voice line through Target.
        return TacPadLink.Action(e.Command, e.Label);
    }

    /// <summary>The value target saved with the voice line of an open-ended entry.</summary>
    public static VoiceValueTarget Target(Entry e) => new()
    {
        Kind   = e.Value ?? VoiceValueKind.TacPad,
        Custom = e.Command
    };

    /// <param name="Phrase">Written as a person would say it. A hash marks where a spoken value goes (see <see cref="All"/>).</param>
    /// <param name="Aliases">Other forms of the same words.</param>
    /// <param name="Command">The TacPad link's command, or <see cref="HcPrefix"/> followed by a TacPad Controls event.</param>
    /// <param name="Value">Null for a command that is the same every time; otherwise the kind of value the spoken words fill.</param>
    public sealed record Entry(string Group, string Phrase, string[] Aliases, string Command, string Label, VoiceValueKind? Value = null);

}
