/*
 * Holds a variable's name, units and description, each defaulting to empty.
 */
namespace HangarControl.Services.SimConnect
{
    public class SimVarInfo
    {
        public string Name { get; set; } = "";
        public string Units { get; set; } = "";
        public string Description { get; set; } = "";
    }
}
