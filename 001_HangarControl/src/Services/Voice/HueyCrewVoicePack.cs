using System.Collections.Generic;

namespace HangarControl.Services.Voice;

/// <summary>
/// UH-1H Huey crew and flying commands.
///
/// These cover jumping between the four seats, opening/closing the two
/// gunner doors, showing or hiding the gunners' AI panel, toggling the crew
/// indicator, setting each gunner's engagement rules and burst length, the
/// autopilot and its modes, engine start-up and shut-down, and weapon hints.
///
/// A seat jump carries Value = the seat number.
///
/// Autopilot modes appear in the voice list as "autopilot on, mode": each mode
/// command is followed by the AUTOPILOT command. Plain "autopilot" toggles the
/// system itself.
/// </summary>
public static class HueyCrewVoicePack
{
    /// <summary>
    /// Pack key for the UH-1H crew set. The entries are DcsCommsVoicePack.Entry values.
    /// </summary>
    public const string PackId = "uh1hcrew";

    public const string GroupSeats   = "UH-1H crew: seats";
    public const string GroupGunners = "UH-1H crew: gunners";
    public const string GroupFlying  = "UH-1H crew: autopilot and engine";

    private static DcsCommsVoicePack.Entry P(string group, string phrase, string commandId, string label,
        params string[] aliases)
        => new(group, phrase, aliases, commandId, label);

    /// <summary>
    /// Only seat jumps set Value, which becomes the action's SimData. Example: "left gunner seat"
    /// sends LOSET_SEAT_THIRD with SimData 3.
    /// </summary>
    private static DcsCommsVoicePack.Entry Seat(string phrase, string commandId, string label,
        double seat, params string[] aliases)
        => new(GroupSeats, phrase, aliases, commandId, label, Value: seat);

    /// <param name="modeId">Autopilot mode id (AUTOPILOT_LEVEL_FLIGHT,
    /// AUTOPILOT_ORBIT or AUTOPILOT_ATTITUDE_HOLD).</param>
    private static DcsCommsVoicePack.Entry Mode(string phrase, string modeId, string label, params string[] aliases)
        => new(GroupFlying, phrase, aliases, modeId, label, ThenCommandId: "AUTOPILOT");

    private static List<DcsCommsVoicePack.Entry> Build()
    {
        var list = new List<DcsCommsVoicePack.Entry>();

        // Seat jumps (Value = seat number).
        list.Add(Seat("pilot seat",        "LOSET_SEAT_PILOT",      "UH-1H: pilot seat",             1,
            "switch to pilot", "take the pilot seat"));
        // Seat numbers run 1 to 4 in id order: pilot, copilot, THIRD (left gunner), FOURTH (right
        // gunner).
        list.Add(Seat("copilot seat",      "LOSET_SEAT_COPILOT",    "UH-1H: copilot (operator) seat", 2,
            "switch to copilot", "operator seat", "take the copilot seat"));
        list.Add(Seat("left gunner seat",  "LOSET_SEAT_THIRD",    "UH-1H: left gunner seat",        3,
            "switch to left gunner", "take the left gun"));
        list.Add(Seat("right gunner seat", "LOSET_SEAT_FOURTH",   "UH-1H: right gunner seat",       4,
            "switch to right gunner", "take the right gun"));

        // Gunner doors and the AI crew's panel/indicator.
        list.Add(P(GroupGunners, "left door",       "OPEN_CLOSE_LEFT_GUNNER_DOOR",      "UH-1H: open or close the left gunner door",
            "left gunner door", "open left door", "close left door"));
        // The open and close wordings send the same id, so the spoken word does not pick the
        // door's state.
        list.Add(P(GroupGunners, "right door",      "OPEN_CLOSE_RIGHT_GUNNER_DOOR",     "UH-1H: open or close the right gunner door",
            "right gunner door", "open right door", "close right door"));
        list.Add(P(GroupGunners, "crew panel",      "AI_PANEL_SHOW_HIDE",     "UH-1H: show or hide the gunners' AI panel",
            "gunner panel", "AI panel", "show crew panel", "hide crew panel"));
        list.Add(P(GroupGunners, "crew indicator",  "SHOW_CREW_INDICATOR", "UH-1H: crew indicator on or off",
            "show crew indicator", "hide crew indicator"));

        // Each gunner is commanded separately; the phrase names the station.
        list.Add(P(GroupGunners, "left gunner next ROE",    "AI_LEFT_ROE_ITERATE",     "UH-1H: left gunner, next ROE",
            "left gunner change ROE", "left gunner rules of engagement"));
        // The copilot's ROE and burst entries use the AI_OPERATOR ids. "copilot" in the phrase
        // matches "operator" in the seat label.
        list.Add(P(GroupGunners, "copilot next ROE",        "AI_OPERATOR_ROE_ITERATE",  "UH-1H: copilot, next ROE",
            "copilot change ROE", "copilot rules of engagement"));
        list.Add(P(GroupGunners, "right gunner next ROE",   "AI_RIGHT_ROE_ITERATE",    "UH-1H: right gunner, next ROE",
            "right gunner change ROE", "right gunner rules of engagement"));
        list.Add(P(GroupGunners, "left gunner burst",       "AI_LEFT_BURST_SWITCH",   "UH-1H: left gunner, short or long burst",
            "left gunner change burst", "left gunner burst length"));
        list.Add(P(GroupGunners, "copilot burst",           "AI_OPERATOR_BURST_SWITCH", "UH-1H: copilot, short or long burst",
            "copilot change burst", "copilot burst length"));
        list.Add(P(GroupGunners, "right gunner burst",      "AI_RIGHT_BURST_SWITCH",  "UH-1H: right gunner, short or long burst",
            "right gunner change burst", "right gunner burst length"));

        // Each mode entry sends its mode id, then AUTOPILOT 200 ms later through Action().
        // Example: "orbit" sends AUTOPILOT_ORBIT, then AUTOPILOT. That chained id is the same one
        // the plain "autopilot" entry sends, whose label reads on or off.
        list.Add(Mode("hold level flight", "AUTOPILOT_LEVEL_FLIGHT", "UH-1H: autopilot on, level flight",
            "level flight", "autopilot level flight", "copilot level flight", "copilot hold level flight"));
        list.Add(Mode("orbit", "AUTOPILOT_ORBIT", "UH-1H: autopilot on, orbit",
            "autopilot orbit", "copilot orbit", "start orbit", "orbit here"));
        list.Add(Mode("hold attitude", "AUTOPILOT_ATTITUDE_HOLD", "UH-1H: autopilot on, attitude hold",
            "attitude hold", "autopilot attitude hold", "copilot attitude hold", "copilot hold attitude"));
        // The autopilot system itself.
        list.Add(P(GroupFlying, "autopilot",       "AUTOPILOT",   "UH-1H: autopilot on or off",
            "autopilot on", "autopilot off", "toggle autopilot",
            "copilot you have control", "I have control"));

        // Start-up and shut-down go through the engine idle and cutoff commands.
        list.Add(P(GroupFlying, "auto start",    "LOSET_ENGINE_BOTH_IDLE", "UH-1H: automatic startup",
            "automatic startup", "auto startup", "start up the helicopter"));
        // Start-up and shut-down are single ids applied to both engines: idle for start-up, cutoff
        // for shut-down.
        list.Add(P(GroupFlying, "auto shutdown", "LOSET_ENGINE_BOTH_CUTOFF",  "UH-1H: automatic shutdown",
            "automatic shutdown", "shut down the helicopter"));

        list.Add(P(GroupFlying,  "weapon hints",  "TOGGLE_WEAPON_HINTS", "UH-1H: weapon hints on or off",
            "toggle weapon hints", "show weapon hints", "hide weapon hints"));

        return list;
    }

    public static readonly IReadOnlyList<DcsCommsVoicePack.Entry> All = Build();
}
