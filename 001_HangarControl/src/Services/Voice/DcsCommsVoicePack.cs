/*
 * Builds a fixed catalog of voice phrases, each tied to a DCS command id, a group name and a
 * display label, and turns any entry into a button-binding action. Build runs once, when the
 * static field All is initialized. P is the only way entries are made here, so every entry in this
 * pack has a null Value and a null ThenCommandId. Action reads nothing but the entry it is given,
 * which is how packs that reuse Entry also get their actions from it.
 */
using System.Collections.Generic;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.Voice;

/// <summary>
/// Aircraft-agnostic DCS voice comms commands (the LoSetCommand / icommand stream).
///
/// These commands address whoever your flight/element contains, rather than a
/// specific airframe, which is why the set is small - it is the comms system,
/// not an aircraft's full command list.
/// </summary>
public static class DcsCommsVoicePack
{
    /// <summary>
    /// Identifier string for this pack, distinct from the "f14jester" and "uh1hcrew" values. Being
    /// const, it is compiled into any caller that reads it, so a caller must be rebuilt to see a
    /// changed value.
    /// </summary>
    public const string PackId = "dcscomms";

    /// <summary>
    /// Each entry's Group is one of these five strings. The "DCS comms:" prefix keeps them distinct
    /// from the other packs' group names, such as "F-14 Jester: menu".
    /// </summary>
    public const string GroupFlight   = "DCS comms: wingmen";
    public const string GroupAwacs    = "DCS comms: AWACS and tanker";
    public const string GroupMenu     = "DCS comms: comms menu";
    public const string GroupCarrier  = "DCS comms: carrier";
    public const string GroupScreen   = "DCS comms: on screen";

    /// <param name="Value">Optional numeric payload passed to the command (e.g. a
    /// seat number). Emitted as the action's SimData.</param>
    /// <param name="ThenCommandId">Optional second DCS command fired shortly after
    /// the main one. Null for most commands.</param>
    public sealed record Entry(
        string   Group,
        string   Phrase,
        string[] Aliases,
        string   CommandId,
        string   Label,
        double?  Value         = null,
        string?  ThenCommandId = null);

    /// <summary>
    /// Takes its arguments in the order group, phrase, commandId, label, aliases, and passes them
    /// to Entry in the order group, phrase, aliases, commandId, label. Value and ThenCommandId keep
    /// their null defaults. Because aliases is params, a call with no alias arguments gives an
    /// empty array, not null.
    /// </summary>
    private static Entry P(string group, string phrase, string commandId, string label,
        params string[] aliases)
        => new(group, phrase, aliases, commandId, label);

    /// <summary>
    /// Returns a new list, in the order the entries are added. Nothing here checks for a phrase or
    /// alias that is repeated across entries.
    /// </summary>
    private static List<Entry> Build()
    {
        // Entries are added in group order wingmen, AWACS and tanker, carrier, on screen, then
        // comms menu. This differs from the order the group constants are declared in.
        var list = new List<Entry>();
        // For example, this call gives an Entry with Group "DCS comms: wingmen", Phrase "flight
        // rejoin", CommandId "LOSET_JOIN_UP_FORMATION" and an Aliases array of five strings.
        list.Add(P(GroupFlight,  "flight rejoin",      "LOSET_JOIN_UP_FORMATION", "DCS: join up formation",
            "rejoin", "join up", "flight join up", "rejoin formation", "join up formation"));
        list.Add(P(GroupFlight,  "toggle formation",   "LOSET_TOGGLE_FORMATION",    "DCS: toggle formation",
            "change formation", "next formation", "flight change formation"));
        list.Add(P(GroupFlight,  "complete mission and rejoin", "LOSET_FLIGHT_COMPLETE_MISSION_AND_REJOIN", "DCS: flight, complete mission and rejoin",
            "flight complete mission and rejoin", "finish mission and rejoin"));
        list.Add(P(GroupFlight,  "complete mission and RTB",    "LOSET_FLIGHT_COMPLETE_MISSION_AND_RTB",    "DCS: flight, complete mission and RTB",
            "flight complete mission and RTB", "finish mission and RTB", "complete mission and return to base"));
        list.Add(P(GroupFlight,  "flight RTB",         "LOSET_FLIGHT_RTB",                "DCS: flight, RTB",
            "flight return to base", "flight go home"));
        list.Add(P(GroupFlight,  "engage bandits",     "LOSET_FLIGHT_ENGAGE_BANDITS",      "DCS: flight, engage bandits",
            "flight engage bandits", "engage the bandits"));
        list.Add(P(GroupFlight,  "attack my target",   "LOSET_ATTACK_MY_TARGET",           "DCS: attack my target",
            "flight attack my target", "engage my target", "hit my target"));
        list.Add(P(GroupFlight,  "cover me",           "LOSET_COVER_ME",            "DCS: cover me",
            "flight cover me", "cover my six", "check my six"));
        list.Add(P(GroupFlight,  "attack air defenses",  "LOSET_FLIGHT_ATTACK_AIR_DEFENSES",  "DCS: flight, attack air defenses",
            "flight attack air defenses", "engage air defenses", "attack the SAMs"));
        list.Add(P(GroupFlight,  "attack ground targets", "LOSET_FLIGHT_ATTACK_GROUND_TARGETS", "DCS: flight, attack ground targets",
            "flight attack ground targets", "engage ground targets"));

        list.Add(P(GroupAwacs,   "request home plate", "LOSET_ASK_AWACS_HOME_AIRBASE",     "DCS: ask AWACS home airbase",
            "AWACS home plate", "vector to home plate", "request home airbase", "AWACS home airbase"));
        list.Add(P(GroupAwacs,   "bogey dope",         "LOSET_REQUEST_AWACS_BOGEY_DOPE",           "DCS: request AWACS bogey dope",
            "request bogey dope", "AWACS bogey dope"));
        list.Add(P(GroupAwacs,   "request tanker",     "LOSET_ASK_AWACS_AVAILABLE_TANKER",  "DCS: ask AWACS available tanker",
            "AWACS request tanker", "vector to tanker", "nearest tanker", "where's the tanker"));
        list.Add(P(GroupAwacs,   "ready precontact",   "LOSET_AAR_READY_PRECONTACT",    "DCS: ready for precontact",
            "ready for precontact", "precontact", "tanker ready precontact"));

        list.Add(P(GroupCarrier, "salute",                "LOSET_PILOT_SALUTE",       "DCS: pilot salute (ready to launch)",
            "ready to go", "pilot salute", "ready for launch"));
        // One entry covers both ball calls: "hornet ball" is the phrase and "tomcat ball" is an
        // alias, and both map to the same command id.
        list.Add(P(GroupCarrier, "hornet ball",           "HC_BALL_CALL",        "DCS: ball call (Hornet or Tomcat ball)",
            "tomcat ball", "has the ball", "I have the ball", "call the ball"));
        // Some ids from here on start with "ICMD:". Action copies CommandId into SimEvent as it
        // stands, so the prefix reaches whatever runs the action.
        list.Add(P(GroupCarrier, "carrier parking menu",  "ICMD:iCommandCarrierParkingMenu",       "DCS: carrier parking menu",
            "parking menu", "carrier parking"));
        list.Add(P(GroupCarrier, "teleport to parking",   "ICMD:iCommandCarrierTeleportToParking", "DCS: carrier teleport to parking",
            "carrier teleport", "teleport to my parking spot"));
        list.Add(P(GroupCarrier, "carrier helpers",       "ICMD:iCommandCarrierSwitchHelpersDisplay",     "DCS: carrier helpers on or off",
            "toggle carrier helpers", "carrier helpers toggle"));
        list.Add(P(GroupCarrier, "carrier messages",      "ICMD:iCommandCarrierSwitchMessagesDisplay",    "DCS: carrier messages on or off",
            "toggle carrier messages", "carrier messages toggle"));
        // The only entry in GroupScreen, placed between the carrier and comms menu entries.
        list.Add(P(GroupScreen,   "controls indicator",   "LOSET_CONTROLS_INDICATOR",  "DCS: controls indicator on or off",
            "show controls indicator", "hide controls indicator", "show controls", "hide controls"));
        list.Add(P(GroupMenu,    "comms menu",            "LOSET_COMM_MENU",              "DCS: communication menu",
            "communication menu", "radio menu", "open comms", "close comms"));
        list.Add(P(GroupMenu,    "comms main menu",       "LOSET_COMM_MAIN_MENU",             "DCS: comms main menu",
            "radio main menu", "comms home"));
        list.Add(P(GroupMenu,    "switch dialog",         "ICMD:HCCommMenuSwitchDialog",     "DCS: comms switch dialog",
            "comms switch dialog", "radio switch dialog"));
        return list;
    }

    /// <summary>
    /// Set once on first use of the class. Build reads only const fields, so declaring All after
    /// them does not matter.
    /// </summary>
    public static readonly IReadOnlyList<Entry> All = Build();

    /// <summary>
    /// Resolve a voice entry into the action its Train button performs: a
    /// DcsCommand action carrying the entry's command id, value and label. An
    /// entry with a ThenCommandId chains that command 200 ms after the main one.
    /// </summary>
    public static ButtonBindingStore.ActionSpec Action(Entry e) => new()
    {
        Kind        = ButtonBindingStore.ActionKind.DcsCommand,
        SimEvent    = e.CommandId,
        SimData     = e.Value,
        DisplayName = e.Label,
        ChainedActions = e.ThenCommandId == null ? null : new List<ButtonBindingStore.ActionSpec>
        {
            new() { Kind = ButtonBindingStore.ActionKind.DcsCommand,
                    SimEvent = e.ThenCommandId, ChainDelayMs = 200 }
        },
    };
}
