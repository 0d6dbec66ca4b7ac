/*
 * How an app entry is started: executable, shortcut file or web URL.
 */
namespace HangarControl.Models.AppHangar;

public enum AppLaunchType
{
    Executable,
    Shortcut,
    WebUrl
}
