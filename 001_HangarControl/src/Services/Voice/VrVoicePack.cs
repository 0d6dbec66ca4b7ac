using System.Collections.Generic;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.Voice;

/// <summary>
/// The VR panels voice pack: the spoken phrases that move the panel,
/// contributed into the one command library (VoiceCommandLibrary) so settings,
/// the wake dictionary and the match all see them. Each phrase builds the SAME
/// network command the buttons fire (VrPanelController.linkSend), so voice and
/// buttons cannot drift apart. The base dictionary already knows "panels" and
/// "panel"; the extra aliases widen what the matcher hears.
/// </summary>
public static class VrVoicePack
{
    public const string PackId = "vrpanels";

    /// <summary>
    /// These strings are the display headings and also the Group value each entry carries, so
    /// renaming one changes the heading its entries appear under.
    /// </summary>
    public const string GroupShow = "VR panels: show and hide";
    /// <summary>
    /// The spot entries are also filed under this group, so they list alongside placement rather
    /// than under a heading of their own.
    /// </summary>
    public const string GroupPlace = "VR panels: placement";
    public const string GroupLook = "VR panels: how they look";

    /// <summary>One phrase: the words, the wider variants that map to it, the
    /// command it sends, and how it appears in a kind's command list.</summary>
    public sealed record Entry(string Group, string Phrase, string[] Aliases, string Command, string Label);

    /// <summary>
    /// Built once when the type is first used. Static field initializers run in textual order, so
    /// Build may only read consts or fields declared above this line; a static readonly field
    /// declared below would still be null when Build runs.
    /// </summary>
    public static readonly IReadOnlyList<Entry> All = Build();

    // Spot names are VrPanelState.Spots keys (camelCase); the matcher reads the
    // command after "spot " and hands it to the panel's spot handler, which
    // already drops anything it does not know (VrPanelController.onLinkMessage).

    private static Entry P(string group, string phrase, string command, string label,
        params string[] aliases) => new(group, phrase, aliases, command, label);

    /// <summary>
    /// Each Command is sent verbatim as the payload, so it must match the text the panel's link
    /// handler expects, in the same case. Spot and eye commands carry their argument after a single
    /// space ("spot leftKnee", "eye both"). No phrase or alias is repeated across entries; adding
    /// words already used elsewhere would give one utterance two possible commands.
    /// </summary>
    private static List<Entry> Build() => new()
    {
        // -- Show and hide -------------------------------------------------
        P(GroupShow, "show panels", "show", "VR panels: show", "show my panels", "panels on", "show vr panels", "show the panels"),
        P(GroupShow, "hide panels", "hide", "VR panels: hide", "hide my panels", "panels off", "hide vr panels", "hide the panels"),
        P(GroupShow, "toggle panels", "toggle", "VR panels: show or hide", "panels", "toggle vr panels"),
        P(GroupShow, "mouse on panel", "mouse", "VR panels: mouse on the panel, or back to the sim",
            "mouse on the panel", "mouse on", "give me the mouse", "mouse back"),

        // -- Where it goes ------------------------------------------------
        P(GroupPlace, "place panel here", "place", "VR panels: put the panel where I'm looking",
            "put the panel here", "panel here", "place panel where I'm looking", "place panels"),
        P(GroupPlace, "panel follow my head", "followHead", "VR panels: the panel follows my head",
            "panels follow my head", "follow my head"),
        P(GroupPlace, "panel stay in cockpit", "fixed", "VR panels: the panel stays in the cockpit",
            "pin the panel", "panel fixed", "lock panel in cockpit"),
        P(GroupPlace, "move panel up", "moveUp", "VR panels: move up", "panel up", "move up"),
        P(GroupPlace, "move panel down", "moveDown", "VR panels: move down", "panel down", "move down"),
        P(GroupPlace, "move panel left", "moveLeft", "VR panels: move left", "panel left", "move left"),
        P(GroupPlace, "move panel right", "moveRight", "VR panels: move right", "panel right", "move right"),
        P(GroupPlace, "panel closer", "closer", "VR panels: closer", "move panel closer", "bring the panel closer"),
        P(GroupPlace, "panel farther", "farther", "VR panels: farther",
            "move panel away", "push the panel away", "panel further"),
        P(GroupPlace, "tilt panel back", "tiltBack", "VR panels: tilt back", "tilt back", "angle panel back"),
        P(GroupPlace, "tilt panel forward", "tiltForward", "VR panels: tilt forward", "tilt forward", "angle panel forward"),
        P(GroupPlace, "turn panel left", "turnLeft", "VR panels: turn to face left", "angle panel left"),
        P(GroupPlace, "turn panel right", "turnRight", "VR panels: turn to face right", "angle panel right"),
        P(GroupPlace, "rotate panel left", "rotateLeft", "VR panels: rotate anticlockwise", "spin panel left"),
        P(GroupPlace, "rotate panel right", "rotateRight", "VR panels: rotate clockwise", "spin panel right"),
        P(GroupPlace, "bigger panel", "bigger", "VR panels: bigger", "panel bigger", "make the panel bigger"),
        P(GroupPlace, "smaller panel", "smaller", "VR panels: smaller", "panel smaller", "make the panel smaller"),
        P(GroupPlace, "level panel", "level", "VR panels: take the angle off",
            "panel level", "straighten the panel"),

        // -- Spots --------------------------------------------------------
        P(GroupPlace, "panel straight ahead", "spot straightAhead", "VR panels: straight ahead",
            "panel in front of me"),
        P(GroupPlace, "panel lower corner", "spot lowerCorner", "VR panels: lower corner", "panel in the corner"),
        P(GroupPlace, "panel on my left knee", "spot leftKnee", "VR panels: left knee",
            "left knee", "panel left knee"),
        P(GroupPlace, "panel on my right knee", "spot rightKnee", "VR panels: right knee",
            "right knee", "panel right knee"),
        P(GroupPlace, "panel below instruments", "spot belowInstruments", "VR panels: below the instruments",
            "below the instruments", "panel under the panel"),
        P(GroupPlace, "panel on my left", "spot leftSide", "VR panels: left side", "panel left side"),
        P(GroupPlace, "panel on my right", "spot rightSide", "VR panels: right side", "panel right side"),

        // -- How it looks -------------------------------------------------
        P(GroupLook, "panel see through", "seeThrough", "VR panels: more see through",
            "panel more see through", "panel more transparent"),
        P(GroupLook, "panel more solid", "solid", "VR panels: more solid",
            "panel solid", "panel less transparent"),
        P(GroupLook, "panel left eye", "eye left", "VR panels: left eye", "panel in my left eye"),
        P(GroupLook, "panel right eye", "eye right", "VR panels: right eye", "panel in my right eye"),
        P(GroupLook, "panel both eyes", "eye both", "VR panels: both eyes", "panel in both eyes"),
    };

    /// <summary>The action a voice phrase fires: a notes-less network command,
    /// identical to VrPanelController.linkSend - same port, host and payload.</summary>
    public static ButtonBindingStore.ActionSpec Action(string command, string label) => new()
    {
        Kind = ButtonBindingStore.ActionKind.SendNetwork,
        NetworkProtocol = 0,
        NetworkHost = "127.0.0.1",
        NetworkPort = 34393,
        NetworkPayload = command,
        NetworkAppendNewline = false,
        DisplayName = label,
    };
}
