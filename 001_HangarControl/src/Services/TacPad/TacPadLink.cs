using System;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using HangarControl.Diagnostics.Interfaces;
using HangarControl.Diagnostics.Models;
using HangarControl.Services.ControlBindings;

namespace HangarControl.Services.TacPad;

/// <summary>
/// The TacPad link: a one line command sent to TacPad's fixed UDP port (34392) on this PC.
/// A command can also be bound to a keyboard key or joystick button; see <see cref="Action"/>.
/// </summary>
public static class TacPadLink
{
    private const string MODULE_ID = "TacPadLink";

    /// <summary>TacPad listens on this host and port.</summary>
    public const string Host = "127.0.0.1";
    /// <summary>TacPad's UDP port.</summary>
    public const int Port = 34392;

    /// <summary>
    /// Read once when the class is first used; the ?. calls tolerate a null logger.
    /// </summary>
    private static readonly ILogService _log = App.Logger;

    /// <summary>Sends one command to TacPad. Returns false (with a log entry) if it couldn't be sent.</summary>
    public static bool Send(string command, out string why)
    {
        why = "";
        try
        {
            byte[] bytes = Encoding.UTF8.GetBytes(command.Trim());
            using UdpClient udp = new UdpClient();
            // True only means the datagram was handed to the socket; UDP gives no word that TacPad
            // received it.
            udp.Send(bytes, bytes.Length, Host, Port);
            _log?.LogVerbose(MODULE_ID, "TPAD-100", $"Sent to TacPad: {command.Trim()}");
            return true;
        }
        catch (Exception ex)
        {
            _log?.LogWarning(MODULE_ID, "TPAD-W100", $"Could not send to TacPad: {command.Trim()}", ex);
            why = "it couldn't be sent to TacPad (see the log)";
            return false;
        }
    }

    /// <summary>
    /// The canned <c>SendNetwork</c> action for a button binding (a keyboard key or joystick button): one UDP packet to TacPad's port.
    /// </summary>
    public static ButtonBindingStore.ActionSpec Action(string command, string label) => new ButtonBindingStore.ActionSpec
    {
        Kind = ButtonBindingStore.ActionKind.SendNetwork,
        NetworkProtocol = 0,
        NetworkHost = Host,
        NetworkPort = Port,
        NetworkPayload = command,
        NetworkAppendNewline = false,
        DisplayName = label,
    };

    // ---------- Designators ----------

    /// <summary>
    /// Squadron grid letters only; 24 chars, skipping I and O.
    /// </summary>
    private const string GridLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Normalizes a spoken/typed squadron designator to the grid letter plus a 1..99 number, ASCII digits.
    /// Separators are dropped (so "C 5" and "c-5" work) and letters are upper-cased first (so "c5" works),
    /// then it's rebuilt as <c>letter + number.ToString()</c>. Returns null when it isn't a grid designator at all.
    /// </summary>
    public static string NormalizeGrid(string spoken)
    {
        // Null is treated as empty. Only whitespace and hyphens are removed; any other separator
        // stays and makes the parse below fail.
        string compact = new string((spoken ?? "").Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray()).ToUpperInvariant();
        // One letter plus one or two digits.
        if (compact.Length is < 2 or > 3) return null;
        if (GridLetters.IndexOf(compact[0]) < 0) return null;   // I and O are never part of a squadron grid callsign
        // NumberStyles.None rejects signs, spaces and non-ASCII digits but allows leading zeros,
        // so "C05" parses as 5 and "C00" fails the range check below.
        if (!int.TryParse(compact[1..], NumberStyles.None, CultureInfo.InvariantCulture, out int number)) return null;   // ASCII digits only
        if (number is < 1 or > 99) return null;
        // Rebuilding from the parsed number drops leading zeros, so "c-05" and "C 5" both give
        // "C5".
        return compact[0] + number.ToString(CultureInfo.InvariantCulture);
    }
}
