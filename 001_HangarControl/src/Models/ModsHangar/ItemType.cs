/*
 * Kind of a container item: single file, folder or archive.
 */
using System.Text.Json.Serialization;

namespace HangarControl.Models.ModsHangar;

public enum ItemType
{
    File,
    Folder,
    Archive
}
