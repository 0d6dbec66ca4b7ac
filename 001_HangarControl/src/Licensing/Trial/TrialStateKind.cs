/*
 * Trial licence states; NotStarted is the enum's default value 0.
 */
namespace HangarControl.Licensing.Trial;

public enum TrialStateKind
{
    NotStarted,
    Active,
    Expired,
    Licensed,
};
