using Microsoft.FlightSimulator.SimConnect;

namespace HangarControl.Integration.PMDG;

/// <summary>
/// One mapped field inside the PMDG SDK readout SimConnect struct.
/// </summary>
public sealed record PmdgField(
string Name,
int Offset,
PmdgFieldKind Kind,
int Count,
string Note)
{
}
