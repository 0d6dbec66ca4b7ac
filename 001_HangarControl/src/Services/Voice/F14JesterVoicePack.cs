/*
 * Builds a fixed catalog of F-14 Jester voice entries, using the Entry record from
 * DcsCommsVoicePack so that DcsCommsVoicePack.Action can turn each one into a command action.
 * Every entry comes from P, so Value and ThenCommandId are null, and Action returns a single
 * DcsCommand with no chained command. Build fills All once, when the type is initialized, adding
 * entries in group order: menu, radar, steerpoints, then replies and actions.
 */
using System.Collections.Generic;

namespace HangarControl.Services.Voice;

/// <summary>
/// F-14 Jester crew menu commands.
///
/// The entries reuse DcsCommsVoicePack.Entry, so DcsCommsVoicePack.Action()
/// turns an entry into its command action.
/// </summary>
public static class F14JesterVoicePack
{
    /// <summary>
    /// Pack identifier, distinct from "dcscomms" and "uh1hcrew". As a const, it is compiled into
    /// any caller that reads it.
    /// </summary>
    public const string PackId = "f14jester";

    /// <summary>
    /// Each entry's Group is one of these four strings. The "F-14 Jester:" prefix keeps them apart
    /// from the comms pack's groups, so "F-14 Jester: menu" and "DCS comms: comms menu" stay
    /// distinct.
    /// </summary>
    public const string GroupMenu   = "F-14 Jester: menu";
    public const string GroupRadar  = "F-14 Jester: radar";
    public const string GroupNav    = "F-14 Jester: steerpoints";
    public const string GroupTalk   = "F-14 Jester: replies and actions";

    /// <summary>
    /// Works the same way as DcsCommsVoicePack.P: it reorders the arguments into Entry's parameter
    /// order and leaves Value and ThenCommandId null. Calls with no aliases give an empty Aliases
    /// array.
    /// </summary>
    private static DcsCommsVoicePack.Entry P(string group, string phrase, string commandId, string label,
        params string[] aliases)
        => new(group, phrase, aliases, commandId, label);

    /// <summary>
    /// Returns a new list each time it is called. Its only caller is the initializer of All. No
    /// check is made for duplicate phrases or aliases.
    /// </summary>
    private static List<DcsCommsVoicePack.Entry> Build()
    {
        var list = new List<DcsCommsVoicePack.Entry>();

        // The menu-toggle entry has three aliases, and its separate close entry has one. A spoken
        // "close jester menu" therefore matches its own phrase, not an alias of the toggle.
        list.Add(P(GroupMenu,  "jester menu",            "PLT_TOGGLE_MENU",        "F-14: Jester menu (open or close)",
            "toggle jester menu", "open jester menu", "jester wheel"));
        list.Add(P(GroupMenu,  "close jester menu",      "PLT_CLOSE_MENU",         "F-14: close Jester menu",
            "jester close menu"));
        // For each N from 1 to 8, the phrase "jester option N" and the alias "jester command N"
        // both map to "PLT_COMMAND_N". For example, "jester option 3" gives CommandId
        // "PLT_COMMAND_3".
        list.Add(P(GroupMenu,  "jester option 1",        "PLT_COMMAND_1",          "F-14: Jester command 1", "jester command 1"));
        list.Add(P(GroupMenu,  "jester option 2",        "PLT_COMMAND_2",          "F-14: Jester command 2", "jester command 2"));
        list.Add(P(GroupMenu,  "jester option 3",        "PLT_COMMAND_3",          "F-14: Jester command 3", "jester command 3"));
        list.Add(P(GroupMenu,  "jester option 4",        "PLT_COMMAND_4",          "F-14: Jester command 4", "jester command 4"));
        list.Add(P(GroupMenu,  "jester option 5",        "PLT_COMMAND_5",          "F-14: Jester command 5", "jester command 5"));
        list.Add(P(GroupMenu,  "jester option 6",        "PLT_COMMAND_6",          "F-14: Jester command 6", "jester command 6"));
        list.Add(P(GroupMenu,  "jester option 7",        "PLT_COMMAND_7",          "F-14: Jester command 7", "jester command 7"));
        list.Add(P(GroupMenu,  "jester option 8",        "PLT_COMMAND_8",          "F-14: Jester command 8", "jester command 8"));
        // Eight direction entries, covering four single and four diagonal directions. Each has
        // exactly one short alias: "jester menu up left" also answers to "jester up left".
        list.Add(P(GroupMenu,  "jester menu up",         "PLT_JESTER_MENU_UP",      "F-14: Jester menu up", "jester up"));
        list.Add(P(GroupMenu,  "jester menu down",       "PLT_JESTER_MENU_DOWN",    "F-14: Jester menu down", "jester down"));
        list.Add(P(GroupMenu,  "jester menu left",       "PLT_JESTER_MENU_LEFT",    "F-14: Jester menu left", "jester left"));
        list.Add(P(GroupMenu,  "jester menu right",      "PLT_JESTER_MENU_RIGHT",   "F-14: Jester menu right", "jester right"));
        list.Add(P(GroupMenu,  "jester menu up left",    "PLT_JESTER_MENU_UP_LEFT",  "F-14: Jester menu up left", "jester up left"));
        list.Add(P(GroupMenu,  "jester menu up right",   "PLT_JESTER_MENU_UP_RIGHT", "F-14: Jester menu up right", "jester up right"));
        list.Add(P(GroupMenu,  "jester menu down left",  "PLT_JESTER_MENU_DOWN_LEFT", "F-14: Jester menu down left", "jester down left"));
        list.Add(P(GroupMenu,  "jester menu down right", "PLT_JESTER_MENU_DOWN_RIGHT", "F-14: Jester menu down right", "jester down right"));

        // Radar entries name their mode by its short form in the phrase and spell it out in an
        // alias. For example, "jester TWS" has the alias "jester track while scan".
        list.Add(P(GroupRadar, "jester TWS",             "PLT_RADAR_TWS_MODE",        "F-14: Jester, radar TWS",
            "jester TWS mode", "jester track while scan"));
        list.Add(P(GroupRadar, "jester RWS",             "PLT_RADAR_RWS_MODE",        "F-14: Jester, radar RWS",
            "jester RWS mode", "jester range while search"));
        list.Add(P(GroupRadar, "jester lock ahead",      "PLT_RADAR_STT_LOCK_AHEAD",      "F-14: Jester, STT lock ahead",
            "jester STT lock ahead", "jester lock target ahead"));
        list.Add(P(GroupRadar, "jester lock enemy ahead", "PLT_RADAR_STT_LOCK_ENEMY_AHEAD", "F-14: Jester, STT lock enemy ahead",
            "jester lock the bandit", "jester lock bandit ahead"));
        list.Add(P(GroupRadar, "jester lock friendly ahead", "PLT_RADAR_STT_LOCK_FRIENDLY_AHEAD", "F-14: Jester, STT lock friendly ahead",
            "jester lock the friendly"));
        list.Add(P(GroupRadar, "jester break lock",      "PLT_RADAR_BREAK_LOCK",      "F-14: Jester, break lock",
            "jester drop lock"));
        list.Add(P(GroupRadar, "jester toggle PD STT",   "PLT_RADAR_TOGGLE_PD_STT_OR_P_STT",    "F-14: Jester, toggle PD-STT or P-STT",
            "jester toggle pulse STT", "jester PD STT", "jester pulse STT"));
        list.Add(P(GroupRadar, "jester range auto",      "PLT_RADAR_RANGE_AUTO",      "F-14: Jester, radar range auto",
            "jester auto range"));
        // The five range entries, along with the two VSL entries, have no aliases. Their Aliases
        // array is empty, so only the exact phrase, such as "jester range 25", is listed for them.
        list.Add(P(GroupRadar, "jester range 25",        "PLT_RADAR_RANGE_25",        "F-14: Jester, radar range 25"));
        list.Add(P(GroupRadar, "jester range 50",        "PLT_RADAR_RANGE_50",        "F-14: Jester, radar range 50"));
        list.Add(P(GroupRadar, "jester range 100",       "PLT_RADAR_RANGE_100",       "F-14: Jester, radar range 100"));
        list.Add(P(GroupRadar, "jester range 200",       "PLT_RADAR_RANGE_200",       "F-14: Jester, radar range 200"));
        list.Add(P(GroupRadar, "jester range 400",       "PLT_RADAR_RANGE_400",       "F-14: Jester, radar range 400"));
        list.Add(P(GroupRadar, "jester VSL high",        "PLT_RADAR_VSL_HIGH",        "F-14: Jester, VSL high"));
        list.Add(P(GroupRadar, "jester VSL low",         "PLT_RADAR_VSL_LOW",         "F-14: Jester, VSL low"));
        list.Add(P(GroupRadar, "jester ground stabilize", "PLT_RADAR_GROUND_STABILIZE", "F-14: Jester, radar ground stabilize",
            "jester ground stab"));
        list.Add(P(GroupRadar, "jester aircraft stabilize", "PLT_RADAR_AIRCRAFT_STABILIZE", "F-14: Jester, radar aircraft stabilize",
            "jester aircraft stab"));
        list.Add(P(GroupRadar, "jester collision steering", "PLT_RADAR_COLLISION_STEERING_CLSN", "F-14: Jester, collision steering (CLSN)",
            "jester CLSN"));

        // Each steerpoint entry has a "waypoint" or shorter form as an alias. For example, "jester
        // steerpoint 2" maps to "PLT_NAV_SET_STEERPOINT_SP_2" and also lists "jester waypoint 2".
        list.Add(P(GroupNav,   "jester steerpoint 1",    "PLT_NAV_SET_STEERPOINT_SP_1",            "F-14: Jester, steerpoint SP 1",
            "jester waypoint 1"));
        list.Add(P(GroupNav,   "jester steerpoint 2",    "PLT_NAV_SET_STEERPOINT_SP_2",            "F-14: Jester, steerpoint SP 2",
            "jester waypoint 2"));
        list.Add(P(GroupNav,   "jester steerpoint 3",    "PLT_NAV_SET_STEERPOINT_SP_3",            "F-14: Jester, steerpoint SP 3",
            "jester waypoint 3"));
        list.Add(P(GroupNav,   "jester steer fixed point", "PLT_NAV_SET_STEERPOINT_FIXED_POINT",   "F-14: Jester, steerpoint fixed point",
            "jester fixed point"));
        list.Add(P(GroupNav,   "jester steer initial point", "PLT_NAV_SET_STEERPOINT_INITIAL_POINT", "F-14: Jester, steerpoint initial point",
            "jester initial point", "jester steer IP"));
        list.Add(P(GroupNav,   "jester steer surface target", "PLT_NAV_SET_STEERPOINT_SURFACE_TARGET", "F-14: Jester, steerpoint surface target",
            "jester surface target", "jester steer target"));
        list.Add(P(GroupNav,   "jester steer home base", "PLT_NAV_SET_STEERPOINT_HOME_BASE",       "F-14: Jester, steerpoint home base",
            "jester home base", "jester steer home"));
        list.Add(P(GroupNav,   "jester steer manual",    "PLT_NAV_SET_STEERPOINT_MAN",         "F-14: Jester, steerpoint MAN",
            "jester steer man", "jester manual steerpoint"));

        // The two reply phrases, "check" and "loud and clear", do not contain "jester", but each
        // lists an alias that does.
        list.Add(P(GroupTalk,  "check",                  "PLT_CHECK",          "F-14: Check (reply to Jester)",
            "jester check"));
        list.Add(P(GroupTalk,  "loud and clear",         "PLT_LOUD_AND_CLEAR",      "F-14: Loud and clear (reply to Jester)",
            "jester loud and clear", "read you loud and clear"));
        list.Add(P(GroupTalk,  "jester jettison tanks",  "PLT_JESTER_JETTISON_DROP_TANKS",       "F-14: Jester, jettison drop tanks",
            "jester drop tanks", "jettison drop tanks"));
        // The three context entries differ only in the SHORT, HOLD or DOUBLE part of their command
        // id. Each one still produces a single command action from Action.
        list.Add(P(GroupTalk,  "jester context",         "PLT_JESTER_CONTEXT_ACTION_SHORT_BUTTON_DIRECT_BIND",        "F-14: Jester context action (short)",
            "jester context action", "jester action"));
        list.Add(P(GroupTalk,  "jester context hold",    "PLT_JESTER_CONTEXT_ACTION_HOLD_BUTTON_DIRECT_BIND",         "F-14: Jester context action (hold)",
            "jester context action hold", "jester action hold"));
        list.Add(P(GroupTalk,  "jester context double",  "PLT_JESTER_CONTEXT_ACTION_DOUBLE_BUTTON_DIRECT_BIND",       "F-14: Jester context action (double)",
            "jester context action double", "jester action double"));

        // The list holds 49 entries: 18 in the menu group, 17 in radar, 8 in steerpoints and 6 in
        // replies and actions.
        return list;
    }

    /// <summary>
    /// Initialized once, when the class is first used. Build reads only const fields, so field
    /// order does not affect the result.
    /// </summary>
    public static readonly IReadOnlyList<DcsCommsVoicePack.Entry> All = Build();
}
