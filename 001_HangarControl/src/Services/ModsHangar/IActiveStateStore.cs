/*
 * Loads, saves and clears the active deploy state kept per hangar id.
 */
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar;

public interface IActiveStateStore
{
    ActiveState Load(string hangarId);
    void Save(ActiveState state);
    void Clear(string hangarId);
}
