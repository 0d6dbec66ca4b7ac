/*
 * Deployment operation for an item: Auto, which is the default, Copy or Link.
 */
using System.Text.Json.Serialization;

namespace HangarControl.Models.ModsHangar;

public enum OperationType
{
    Auto,
    Copy,
    Link
}
