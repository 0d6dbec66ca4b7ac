/*
 * Builds a file plan for a container from its profile and game adapter.
 */
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar;

public interface IFilePlanService
{
    FilePlan BuildPlan(Container container, Profile profile, IGameAdapter adapter);
}
