/*
 * Describes one catalog entry: a command or dataref string, with a category and a description,
 * each starting empty rather than null.
 */
namespace HangarControl.Services.XPlane
{
    public static partial class XPlaneCommandCatalog
    {
        public sealed class CommandInfo
        {
            public string Command { get; set; } = "";
            public string Category { get; set; } = "";
            public string Description { get; set; } = "";
            public bool IsDataRef { get; set; }
        }
    }
}
