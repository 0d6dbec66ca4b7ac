/*
 * Tests LVarBridge by answering its commands from the simulator side. Module is hooked to client
 * data writes: it reads each command the bridge sends, records the name in _asked and answers
 * through Reply. The list command gets a short run of frames carrying two names. Each read gets a
 * value equal to the length of the name the bridge sent, so the asserts can tell how the bridge
 * rewrote each name.
 */
using System.Text;
using Microsoft.FlightSimulator.SimConnect;
using SimMonitor.Services;
using Xunit;

namespace Suite.Tests.Monitor;

// The test plays the in-sim bridge module through the SimConnect stand-in's simulator end.
[Collection("Simulator")]
public class LVarBridgeTests
{
    private readonly List<string> _asked = new();

    /// <summary>
    /// Frames are 140 bytes: the kind at offset 0, the correlation id at 4, an index at 8, a double
    /// value at 12 and an ASCII name from 20. That leaves 120 bytes for the name, the same span
    /// Module reads from commands.
    /// </summary>
    private static void Reply(uint kind, uint corr, int index, double value, string name)
    {
        var frame = new byte[140];
        BitConverter.GetBytes(kind).CopyTo(frame, 0);
        BitConverter.GetBytes(corr).CopyTo(frame, 4);
        BitConverter.GetBytes(index).CopyTo(frame, 8);
        BitConverter.GetBytes(value).CopyTo(frame, 12);
        Encoding.ASCII.GetBytes(name).CopyTo(frame, 20);
        Simulator.SetClientData("HC_BRIDGE_RESP", frame);
    }

    private void Module(string area, byte[] cmd)
    {
        if (area != "HC_BRIDGE_CMD") return;
        // Every reply echoes the correlation id of the command it answers.
        uint op = BitConverter.ToUInt32(cmd, 0), corr = BitConverter.ToUInt32(cmd, 4);
        // Trailing zero bytes of the fixed 120-byte name field are trimmed.
        string name = Encoding.ASCII.GetString(cmd, 20, 120).TrimEnd('\0');
        _asked.Add(name);
        if (op == 1)
        {
            Reply(1, corr, 0, 0, "");
            Reply(2, corr, 0, 0, "A32NX_ENGINE_N1:1");
            Reply(2, corr, 1, 0, "XMLVAR_Baro1_Mode");
            Reply(3, corr, 2, 0, "");
        }
        else if (op == 2)
        {
            // Only (B:Missing) gets a kind 99 reply with a message, which the bridge must turn
            // into InvalidOperationException.
            if (name == "(B:Missing)") Reply(99, corr, 0, 0, "unknown B:Var");
            else Reply(4, corr, 0, name.Length, "");
        }
    }

    [Fact]
    public async Task TheBridgeListsLVarsAndReadsValues()
    {
        Simulator.ClientDataWritten += Module;
        using var bridge = new LVarBridge();
        try
        {
            var names = await bridge.ListLVarsAsync(5000);
            Assert.Equal(new[] { "A32NX_ENGINE_N1:1", "XMLVAR_Baro1_Mode" }, names);

            // A plain name is sent unchanged, so the value is its own length of 17; an L: name is
            // wrapped as (L:...), which gives 21.
            Assert.Equal("XMLVAR_Baro1_Mode".Length, await bridge.GetLVarAsync("XMLVAR_Baro1_Mode", 5000));
            Assert.Equal("(L:A32NX_ENGINE_N1:1)".Length, await bridge.GetLVarAsync("L:A32NX_ENGINE_N1:1", 5000));
            // A binding name is read as the B:Var it acts on.
            Assert.Equal("(B:Flap)".Length, await bridge.GetBVarAsync("B:Flap_Set", 5000));
            // A bare name passed to GetBVarAsync is sent as (B:Missing), which draws the error
            // reply.
            await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.GetBVarAsync("Missing", 5000));
            // The empty first entry is the list command, which carries no name.
            Assert.Equal(new[] { "", "XMLVAR_Baro1_Mode", "(L:A32NX_ENGINE_N1:1)", "(B:Flap)", "(B:Missing)" }, _asked);
        }
        finally
        {
            // The handler is removed in finally, so it cannot answer writes made by later tests in
            // the Simulator collection.
            Simulator.ClientDataWritten -= Module;
        }
    }
}
