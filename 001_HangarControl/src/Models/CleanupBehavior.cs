/*
 * Choices for making room: delete the oldest, ask the user, or refuse new ones.
 */
namespace HangarControl.Models;

public enum CleanupBehavior
{
    DeleteOldest,
    PromptUser,
    PreventNew
}
