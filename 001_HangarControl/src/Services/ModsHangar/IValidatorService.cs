/*
 * Checks a container for a profile and game adapter and returns the issues found.
 */
using System.Collections.Generic;
using HangarControl.Models.ModsHangar;

namespace HangarControl.Services.ModsHangar;

public interface IValidatorService
{
    List<ValidationIssue> ValidateContainer(Container container, Profile profile, IGameAdapter adapter);
}
