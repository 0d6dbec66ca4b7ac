using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ButtonBindingStore = HangarControl.Services.ControlBindings.ButtonBindingStore;

namespace HangarControl.Services.TacPad
{
    /// <summary>
    /// THE LINK to TacPad. Some game controller inputs are bound both in HangarControl
    /// and in TacPad's HOTAS profile; this decides which of the two acts on them.
    ///
    /// THE PROTOCOL: UDP on loopback, HangarControl listens on 34395, TacPad on 34396.
    /// TacPad announces its version and its bindings; HangarControl answers with its
    /// version, who has the shared controls and which controls it shares. After a few
    /// seconds of silence TacPad counts as gone and nothing is suppressed any more.
    ///
    /// MATCHING is by device path, with VID:PID plus the device name as the fallback
    /// when no path HangarControl has seen matches the binding.
    /// </summary>
    public sealed class TacPadBridge : IDisposable
    {
        const string MODULE_ID = "TacPadBridge";
        public static TacPadBridge Instance { get; } = new TacPadBridge();

        public const int HcPort = 34395, TacPadPort = 34396;
        /// <summary>
        /// The one-second timer checks this, so loss is noticed between five and about six seconds
        /// after the last message.
        /// </summary>
        static readonly TimeSpan Silence = TimeSpan.FromSeconds(5);
        /// <summary>
        /// A device's shared-control report counts for three seconds. Older ones are dropped, so a
        /// device that stops reporting stops adding to the shared list.
        /// </summary>
        static readonly TimeSpan ReportLife = TimeSpan.FromSeconds(3);

        UdpClient? _udp;
        CancellationTokenSource? _cts;
        Timer? _timer;

        // TacPadHasControls and _controls are read by device input threads; every write
        // happens under _gate, and readers take it for the few instructions they need.
        readonly object _gate = new();
        bool _connected, _mapShowing;   // held under _gate too
        bool _tacPadHas;
        /// <summary>
        /// Read without the lock on the input path. Wherever the owner or the connection changes
        /// under the lock, it is set to connected &amp;&amp; TacPad-owns.
        /// </summary>
        volatile bool _suppressing;
        /// <summary>
        /// Bumped when the bindings change, on every connection and on loss. A cached RulesFor
        /// result is current only while Generation stays the same.
        /// </summary>
        int _pid, _generation;

        /// <summary>
        /// Replaced, never changed in place, so a reference taken under the lock can be walked
        /// after the lock is released.
        /// </summary>
        List<Control> _controls = new();
        string _controlsKey = "";
        DateTime _heard = DateTime.MinValue;
        string _version = "";
        readonly Dictionary<Guid, (HashSet<string> ids, DateTime at)> _sharedByDevice = new();
        /// <summary>
        /// Every path HangarControl has seen for a device in the last minute. A bind on one of
        /// these paths is never matched by VID:PID.
        /// </summary>
        readonly Dictionary<Guid, (string path, DateTime at)> _hcPaths = new();
        string _lastSharedKey = "";

        TacPadBridge() { }

        public int Generation => Volatile.Read(ref _generation);
        public bool Suppressing => _suppressing;
        public bool Connected { get { lock (_gate) return _connected; } }
        public bool TacPadHasControls { get { lock (_gate) return _connected && _tacPadHas; } }
        public string TacPadVersion { get { lock (_gate) return _version; } }

        public event Action<bool>? ConnectionChanged;
        // Fires when WHO owns the shared controls changes - either the person pressing
        // the TacPad Controls action, or TacPad's VR map opening or closing.
        public event Action<bool>? OwnerChanged;

        static HangarControl.Diagnostics.Interfaces.ILogService? Log => App.Logger;

        /// <summary>
        /// The reply and events run outside the lock, so input threads are not held while TacPad is
        /// told. While disconnected the owner is still stored, but nothing is suppressed and no
        /// reply goes out. The next connection overwrites it with TacPad's map state.
        /// </summary>
        void SetTacPadHasControls(bool has, string why)
        {
            bool changed; bool connected;
            lock (_gate)
            {
                changed = _tacPadHas != has;
                _tacPadHas = has;
                connected = _connected;
                _suppressing = _connected && _tacPadHas;
            }
            if (!changed) return;

            Log?.LogInfo(MODULE_ID, "TPB-010",
                $"Shared controls now work {(has ? "TacPad" : "HangarControl")} ({why}){(connected ? "" : ", TacPad not connected")}");

            // Answer now, so TacPad yields or takes the controls within the round trip
            // rather than on its next interval - the press is the thing the person did.
            SendReply();
            try { OwnerChanged?.Invoke(has); } catch { }
        }

        /// <summary>Flip or set who has the shared controls: "on" hands them to TacPad,
        /// "off" gives them to HangarControl, anything else flips the CURRENT owner.</summary>
        public void Command(string mode)
        {
            var m = (mode ?? "").Trim().ToLowerInvariant();
            bool cur; lock (_gate) cur = _tacPadHas;
            bool has = m switch { "on" => true, "off" => false, _ => !cur };
            SetTacPadHasControls(has, "TacPad Controls action");
        }

        /// <summary>The TacPad bindings on one input device, with the buttons, hat
        /// directions and axes they cover. Null when TacPad is not in play for that
        /// device.</summary>
        public DeviceRules? RulesFor(Guid deviceId, string interfacePath, int vid, int pid, string name)
        {
            var path = NormalisePath(interfacePath);
            List<Control> controls;
            HashSet<string> heard;
            lock (_gate)
            {
                // No rules while TacPad is away or has no binds, so the caller suppresses nothing.
                if (!_connected || _controls.Count == 0) return null;
                // Remember which interface HangarControl has this device on, so a TacPad
                // bind elsewhere on the same stick can match it by path.
                if (path.Length > 0) _hcPaths[deviceId] = (path, DateTime.UtcNow);
                controls = _controls;
                // Snapshot of every learned path, including this device's own path just recorded,
                // so the matching below needs no lock.
                heard = new HashSet<string>(_hcPaths.Values.Select(v => v.path), StringComparer.Ordinal);
            }

            var rules = new DeviceRules();
            foreach (var c in controls)
            {
                // Path first. When no path heard from HangarControl matches this control,
                // fall back to VID:PID with the name.
                var match = path.Length > 0 && c.Path == path;
                // A bind whose path belongs to any HangarControl device is left to that path, and
                // only binds on unseen paths fall back. A bind with no readable vidpid keeps -1,
                // so it never matches here because vid must be 0 or more.
                if (!match && !heard.Contains(c.Path))
                {
                    match = vid >= 0 && c.Vid == vid && c.Pid == pid
                        && string.Equals(c.Name.Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                }
                if (!match) continue;

                rules.Controls.Add(c);
                // Never binds are listed in Controls but add nothing to the suppression sets.
                if (c.Never) continue;
                switch (c.Kind)
                {
                    case ControlKind.Button: rules.Buttons.Add(c.Index); break;
                    case ControlKind.Hat:
                        // Only hats 0 to 3 have a slot. Binds on one hat are OR'd, so "U" and "R"
                        // give 0b0011.
                        if (c.Index >= 0 && c.Index < 4) rules.HatMasks[c.Index] |= c.HatMask;
                        break;
                    case ControlKind.Axis: rules.Axes.Add(c.Index); break;
                }
            }
            // A device with no matching bind gets null, the same as TacPad not being in play.
            return rules.Controls.Count == 0 ? null : rules;
        }

        /// <summary>Records which shared controls a device carries right now, and answers
        /// TacPad at once when the shared set changed.</summary>
        public void ReportShared(Guid deviceId, HashSet<string> ids)
        {
            bool changed;
            lock (_gate)
            {
                // Replaces the device's earlier set. A reply goes out only when the combined set
                // across devices changes, so steady reports send nothing.
                _sharedByDevice[deviceId] = (ids, DateTime.UtcNow);
                changed = SharedKey() != _lastSharedKey;
            }
            if (changed) SendReply();
        }

        /// <summary>True when a binding's actions include a TacPad Controls action, also
        /// inside alternate, conditional or sequence actions.</summary>
        public static bool IsHandover(ButtonBindingStore.ButtonBinding? b)
        {
            if (b is null || b.Cleared) return false;
            // Every public property is checked by reflection, so an ActionSpec, a list of them or
            // sequence steps are found whatever the property is called. A getter that throws is
            // skipped.
            foreach (var p in typeof(ButtonBindingStore.ButtonBinding).GetProperties())
            {
                object? v;
                try { v = p.GetValue(b); } catch { continue; }
                switch (v)
                {
                    case ButtonBindingStore.ActionSpec a when IsHandover(a, 0): return true;
                    case List<ButtonBindingStore.ActionSpec> l when l.Any(a => IsHandover(a, 0)): return true;
                    case List<ButtonBindingStore.SequenceStep> s when s.Any(st => IsHandover(st?.Action, 0)): return true;
                }
            }
            return false;
        }

        static bool IsHandover(ButtonBindingStore.ActionSpec? a, int depth)
        {
            // The depth cap bounds recursion through alternate and conditional actions, so even a
            // cycle ends.
            if (a is null || depth > 8) return false;
            if (a.Kind == ButtonBindingStore.ActionKind.TacPadControls) return true;
            if (IsHandover(a.AltAction, depth + 1)) return true;
            return a.ConditionalActions is { } c && c.Any(k => IsHandover(k?.Action, depth + 1));
        }

        public void Start()
        {
            // Once the socket is bound, a second call does nothing. After a failed bind _udp stays
            // null, so calling again retries.
            if (_udp is not null) return;
            try
            {
                var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, HcPort));
                // Do not let one ICMP "port unreachable" from a vanished TacPad kill the
                // receive loop - SIO_UDP_CONNRESET off.
                try { udp.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null); } catch { }
                _udp = udp;

                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                _ = Task.Run(() => ReceiveLoop(ct));
                // Once a second it ages reports and paths and checks for silence.
                _timer = new Timer(_ => Tick(), null, 1000, 1000);

                Log?.LogVerbose(MODULE_ID, "TPB-001", $"Listening for TacPad on 127.0.0.1:{HcPort}");
            }
            catch (Exception ex)
            {
                _udp = null;
                Log?.LogWarning(MODULE_ID, "TPB-W001", $"TacPad link is off: port {HcPort} is in use", ex);
            }
        }

        async Task ReceiveLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Re-read on every pass. Dispose nulls and closes the socket, which ends the await
                // with ObjectDisposedException.
                var udp = _udp;
                if (udp is null) return;
                UdpReceiveResult r;
                // A socket error skips one message. Only cancellation or a disposed socket ends
                // the loop.
                try { r = await udp.ReceiveAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { continue; }

                if (!IPAddress.IsLoopback(r.RemoteEndPoint.Address)) continue;
                // A message that fails to parse is logged and dropped, and listening goes on.
                try { OnState(r.Buffer); }
                catch (Exception ex)
                {
                    Log?.LogWarning(MODULE_ID, "TPB-W010", "Could not read a message from TacPad", ex);
                }
            }
        }

        void OnState(byte[] buffer)
        {
            using var doc = JsonDocument.Parse(buffer);
            var root = doc.RootElement;
            // Anything that is not an object tagged "t": "tacpad" is ignored, with no reply.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("t", out var t) || t.GetString() != "tacpad")
                return;

            var version = Str(root, "v");
            // A missing pid reads as 0.
            var pid = root.TryGetProperty("pid", out var p) && p.TryGetInt32(out var pp) ? pp : 0;
            // "showing" is whether TacPad's VR map is up. Optional on the wire - an
            // older TacPad never says it, which reads as NOT showing.
            var showing = root.TryGetProperty("showing", out var sh) && sh.ValueKind == JsonValueKind.True;

            var controls = new List<Control>();
            if (root.TryGetProperty("binds", out var binds) && binds.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in binds.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object) continue;
                    var kind = Str(e, "kind");
                    // A bind is dropped on its own if it lacks a non-negative integer index, a
                    // known kind, an id, or a direction for a hat. The other binds still load.
                    if (!(e.TryGetProperty("index", out var ix) && ix.TryGetInt32(out var i) && i >= 0)) continue;
                    ControlKind k;
                    switch (kind)
                    {
                        case "button": k = ControlKind.Button; break;
                        case "axis": k = ControlKind.Axis; break;
                        case "hat": k = ControlKind.Hat; break;
                        default: continue;
                    }
                    // Axes above 7 are dropped, so at most eight axes per device can be shared.
                    if (k == ControlKind.Axis && i > 7) continue;

                    var path = NormalisePath(Str(e, "path"));
                    var never = e.TryGetProperty("never", out var nv) && nv.ValueKind == JsonValueKind.True;
                    var id = Str(e, "id");
                    if (id.Length == 0) continue;

                    ParseVidPid(Str(e, "vidpid"), out var vid, out var pd);
                    int hat = 0;
                    if (k == ControlKind.Hat)
                    {
                        // These are the same up/right/down/left bits HatDirMask yields, so a
                        // reported position can be ANDed with a bind. HatDirMask(1) is 0b0011,
                        // which meets a "U" bind's 0b0001.
                        hat = Str(e, "dir") switch { "U" => 0b0001, "R" => 0b0010, "D" => 0b0100, "L" => 0b1000, _ => 0 };
                        if (hat == 0) continue;
                    }

                    controls.Add(new Control
                    {
                        Id = id, Action = Str(e, "action"), Kind = k, Index = i, HatMask = hat,
                        Path = path, Vid = vid, Pid = pd, Name = Str(e, "name"), Never = never,
                    });
                }
            }

            // The fingerprint covers what changes the rules; a repeated announcement of a
            // profile that is already loaded must not bump the generation.
            var key = string.Join("\n", controls.Select(c =>
                $"{c.Id}|{c.Path}|{c.Kind}|{c.Index}|{c.HatMask}|{c.Never}|{c.Vid}|{c.Pid}|{c.Name}"));

            bool becameConnected, tacPadChanged = false, tacPadOwns = false;
            lock (_gate)
            {
                // A new pid counts as TacPad connecting afresh, even with no gap in messages.
                becameConnected = !_connected || _pid != pid;
                _heard = DateTime.UtcNow;
                _version = version;
                _pid = pid;
                if (key != _controlsKey)
                {
                    _controls = controls;
                    _controlsKey = key;
                    Interlocked.Increment(ref _generation);
                }
                if (becameConnected)
                {
                    // On connecting, ownership starts from the map state, not from any earlier
                    // press. The generation is bumped even when the bindings are unchanged.
                    _connected = true;
                    _mapShowing = showing;
                    tacPadChanged = _tacPadHas != showing;
                    _tacPadHas = showing;
                    tacPadOwns = showing;
                    Interlocked.Increment(ref _generation);
                }
                else if (showing != _mapShowing)
                {
                    // TacPad's VR map came up or went down: it claims or releases the
                    // shared controls, which is what pressing the TacPad Controls action
                    // would do, but from the panel.
                    _mapShowing = showing;
                    tacPadChanged = _tacPadHas != showing;
                    _tacPadHas = showing;
                    tacPadOwns = showing;
                }
                _suppressing = _connected && _tacPadHas;
            }

            if (becameConnected)
            {
                Log?.LogInfo(MODULE_ID, "TPB-002", $"TacPad {version} connected, {controls.Count} HOTAS bindings on game controllers");
                // Events are raised outside the lock. A handler that throws is swallowed, so it
                // cannot stop the reply below.
                try { ConnectionChanged?.Invoke(true); } catch { }
            }
            if (tacPadChanged)
            {
                Log?.LogInfo(MODULE_ID, "TPB-011", $"TacPad's VR map {(tacPadOwns ? "shown" : "hidden")}: shared controls now work {(tacPadOwns ? "TacPad" : "HangarControl")}");
                try { OwnerChanged?.Invoke(tacPadOwns); } catch { }
            }

            // Always answer, so TacPad keeps hearing who has the shared controls.
            SendReply();
        }

        /// <summary>Drops stale input reports and fires loss after the silence window.</summary>
        void Tick()
        {
            var lost = false;
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                foreach (var dead in _sharedByDevice.Where(kv => now - kv.Value.at > ReportLife).Select(kv => kv.Key).ToList())
                    _sharedByDevice.Remove(dead);
                // Learned HangarControl paths age out too - a device taken off goes back
                // to being matched by VID:PID alone.
                foreach (var dead in _hcPaths.Where(kv => now - kv.Value.at > TimeSpan.FromMinutes(1)).Select(kv => kv.Key).ToList())
                    _hcPaths.Remove(dead);
                // After five seconds without a message, suppression stops and the bindings and
                // shared reports are cleared. _tacPadHas is kept, but TacPadHasControls reads
                // false while disconnected.
                if (_connected && now - _heard >= Silence)
                {
                    _connected = false; _suppressing = false;
                    _controls = new List<Control>(); _controlsKey = "";
                    _sharedByDevice.Clear(); _lastSharedKey = "";
                    Interlocked.Increment(ref _generation);
                    lost = true;
                }
            }
            if (lost)
            {
                Log?.LogInfo(MODULE_ID, "TPB-003", "TacPad stopped answering: every control works HangarControl again");
                try { ConnectionChanged?.Invoke(false); } catch { }
            }
        }

        string SharedKey()
        {
            var now = DateTime.UtcNow;
            // Distinct and the ordinal sort make the key depend only on the set of ids, so reports
            // {b, a} and {a} give "a\nb" in any device order. Call it under _gate.
            return string.Join("\n", _sharedByDevice.Values.Where(v => now - v.at <= ReportLife)
                .SelectMany(v => v.ids).Distinct().OrderBy(x => x, StringComparer.Ordinal));
        }

        void SendReply()
        {
            // The message is built under the lock so the owner and the shared list come from one
            // moment. It is sent after the lock is released.
            var udp = _udp;
            if (udp is null) return;
            string json;
            lock (_gate)
            {
                // Nothing is sent until TacPad has been heard.
                if (!_connected) return;
                var shared = SharedKey();
                // Recording what was sent lets ReportShared skip a reply while the set is
                // unchanged.
                _lastSharedKey = shared;
                var arr = new JsonArray();
                foreach (var s in shared.Split('\n', StringSplitOptions.RemoveEmptyEntries)) arr.Add(s);
                json = new JsonObject
                {
                    ["t"] = "hc",
                    ["v"] = HangarControl.Services.Updates.UpdateService.GetCurrentVersionShort(),
                    ["tacpadHasControls"] = _tacPadHas,
                    ["shared"] = arr,
                }.ToJsonString();
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                // Send failures are dropped. The next message from TacPad gets a reply anyway.
                udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, TacPadPort));
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        static string Str(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        public static string NormalisePath(string? path)
        {
            var p = (path ?? "").Trim().ToLowerInvariant();
            // Lowercased and with the \\?\ or \??\ prefix removed, both spellings of one path
            // compare equal, so "\\?\abc" becomes "abc".
            if (p.StartsWith(@"\\?\", StringComparison.Ordinal) || p.StartsWith(@"\??\", StringComparison.Ordinal))
                p = p[4..];
            return p;
        }

        /// <summary>
        /// Hex "vid:pid", so "0001:00ff" gives 1 and 255. Anything unreadable leaves both at -1,
        /// and parts after the second are ignored.
        /// </summary>
        static void ParseVidPid(string text, out int vid, out int pid)
        {
            vid = pid = -1;
            var parts = text.Split(':');
            if (parts.Length < 2) return;
            if (int.TryParse(parts[0], System.Globalization.NumberStyles.HexNumber, null, out var v)
                && int.TryParse(parts[1], System.Globalization.NumberStyles.HexNumber, null, out var p))
            { vid = v; pid = p; }
        }

        public void Dispose()
        {
            // The timer stops first, then the loop is cancelled and the socket closed. Clearing
            // _udp stops further replies.
            try { _timer?.Dispose(); } catch { }
            try { _cts?.Cancel(); } catch { }
            try { _udp?.Dispose(); } catch { }
            _udp = null; _suppressing = false;
        }

        public enum ControlKind { Button, Hat, Axis }

        public sealed class Control
        {
            public string Id = "";
            public string Action = "";
            public ControlKind Kind;
            public int Index;
            public int HatMask;
            public string Path = "";
            public int Vid = -1, Pid = -1;
            public string Name = "";
            public bool Never;
        }

        public sealed class DeviceRules
        {
            public readonly HashSet<int> Buttons = new();
            /// <summary>
            /// One up/right/down/left mask for each of hats 0 to 3.
            /// </summary>
            public readonly int[] HatMasks = new int[4];
            public readonly HashSet<int> Axes = new();
            public readonly List<Control> Controls = new();
        }

        /// <summary>A hat direction (0 = up, then clockwise in eighths) as the four-bit
        /// up/right/down/left mask, so a diagonal sets both neighbours.</summary>
        public static int HatDirMask(int dir) => dir switch
        {
            0 => 0b0001, 1 => 0b0011, 2 => 0b0010, 3 => 0b0110,
            4 => 0b0100, 5 => 0b1100, 6 => 0b1000, 7 => 0b1001,
            _ => 0,
        };
    }
}
