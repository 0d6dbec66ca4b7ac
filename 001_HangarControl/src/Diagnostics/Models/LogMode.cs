/*
 * Three logging modes, with Normal as the enum's default value 0.
 */
namespace HangarControl.Diagnostics.Models;

public enum LogMode
{
    Normal,
    Detailed,
    Troubleshoot
}
