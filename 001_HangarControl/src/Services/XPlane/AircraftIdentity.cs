/*
 * A value type holding five descriptive strings about an aircraft; assigning it copies every
 * field, and unset properties stay null.
 */
using System.Windows;
using HangarControl.Diagnostics.Interfaces;
using System.Net.Sockets;

namespace HangarControl.Services.XPlane
{
    public struct AircraftIdentity
    {
        public string Title { get; set; }
        public string AtcType { get; set; }
        public string AtcModel { get; set; }
        public string Category { get; set; }
        public string LiveryName { get; set; }
    }
}
