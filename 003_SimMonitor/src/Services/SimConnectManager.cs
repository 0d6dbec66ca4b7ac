/*
 * Keeps one SimConnect connection that reports through a window message, so SetWindowHandle must
 * run before Connect, and all replies are handled on the thread that pumps that window. SimVars
 * are registered once per connection under an id from a shared counter, then read one value per
 * RequestSimVarUpdate call, and the reply is written into the SimVariable. Input events are listed
 * first to learn their hashes. RequestInputEvent then reads one by hash, and the reply lands in
 * the SimVariable the same way. Disconnect drops every id, hash and pending listing, so a new
 * connection starts from nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.FlightSimulator.SimConnect;
using SimMonitor.Models;

namespace SimMonitor.Services
{
    /// <summary>
    /// The SimConnect connection of the monitor: SimVar definitions and reads, and the input events
    /// of the loaded aircraft. SimConnect tells the window by a user message that answers wait, and
    /// the window hook receives them, so every handler runs on the UI thread.
    /// </summary>
    public sealed class SimConnectManager : IDisposable
    {
        /// <summary>
        /// The message id SimConnect posts to the window. It lies just above WM_USER (0x0400), and
        /// WndProc reacts only to it.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402;
        // Input events listed longer ago than this are listed again when a B:Var name is not among them.
        private static readonly TimeSpan InputEventsMaxAge = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Has no members: definition ids are cast from _nextId.
        /// </summary>
        private enum Definition : uint { }
        /// <summary>
        /// Fixed at 1, below the 0x100 where _nextId starts, so per-variable request ids never take
        /// it.
        /// </summary>
        private enum Request : uint { EnumerateInputEvents = 1 }

        /// <summary>
        /// One FLOAT64 field, matching the single FLOAT64 entry RegisterSimVar adds to each
        /// definition.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SimVarValue
        {
            public double Value;
        }

        public event Action? Connected;
        public event Action? Disconnected;
        public event Action<string>? Error;

        private SimConnect? _sc;
        private IntPtr _hwnd;
        private HwndSource? _hwndSource;
        /// <summary>
        /// Set by OnRecvQuit or by a failed receive, and acted on in WndProc once ReceiveMessage
        /// has returned.
        /// </summary>
        private bool _quitPending;
        /// <summary>
        /// A single counter gives SimVar definition and request ids and input-event request ids. It
        /// is not reset on Disconnect, so ids keep rising across connections.
        /// </summary>
        private uint _nextId = 0x100;

        private readonly Dictionary<uint, SimVariable> _simVarsByRequest = new();
        private readonly Dictionary<uint, SimVariable> _inputEventsByRequest = new();
        /// <summary>
        /// Maps each listed input event name, case-insensitively, to the hash GetInputEvent needs.
        /// </summary>
        private readonly Dictionary<string, ulong> _inputEventHashes = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _enumeratedNames = new();
        /// <summary>
        /// Not null while a listing is in flight; EnsureInputEventsEnumerated starts none while it
        /// is set.
        /// </summary>
        private TaskCompletionSource<List<string>>? _inputEventTcs;
        /// <summary>
        /// MinValue means nothing has been listed on this connection.
        /// </summary>
        private DateTime _inputEventsListedUtc = DateTime.MinValue;

        public bool IsConnected { get; private set; }

        public void SetWindowHandle(Window window)
        {
            // The handle is zero until the window has been created, and then no hook is added and
            // SimConnect has nowhere to post.
            _hwnd = new WindowInteropHelper(window).Handle;
            _hwndSource = HwndSource.FromHwnd(_hwnd);
            _hwndSource?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_USER_SIMCONNECT)
            {
                handled = true;
                // Dispatches the queued replies to the handlers below, on this thread.
                try { _sc?.ReceiveMessage(); }
                catch (Exception ex)
                {
                    Error?.Invoke(ex.Message);
                    _quitPending = true;
                }
                // Closed here, after dispatch has returned, never from inside it.
                if (_quitPending)
                {
                    _quitPending = false;
                    Disconnect();
                }
            }
            return IntPtr.Zero;
        }

        public void Connect()
        {
            if (_sc != null) return;
            try
            {
                // IsConnected stays false until OnRecvOpen arrives through the message loop.
                _sc = new SimConnect("SimMonitor", _hwnd, WM_USER_SIMCONNECT, null, 0);
                _sc.OnRecvOpen += (_, _) =>
                {
                    IsConnected = true;
                    Connected?.Invoke();
                };
                _sc.OnRecvQuit += (_, _) => _quitPending = true;
                _sc.OnRecvException += (_, e) => Error?.Invoke($"SimConnect exception {e.dwException} (packet {e.dwSendID})");
                _sc.OnRecvSimobjectData += OnRecvSimobjectData;
                _sc.OnRecvEnumerateInputEvents += OnRecvEnumerateInputEvents;
                _sc.OnRecvGetInputEvent += OnRecvGetInputEvent;
            }
            catch (Exception ex)
            {
                // Left null so a later Connect tries again.
                _sc = null;
                Error?.Invoke("Could not connect to the simulator: " + ex.Message);
            }
        }

        public void Disconnect()
        {
            if (_sc == null) return;
            try { _sc.Dispose(); }
            catch (Exception) { }
            _sc = null;

            // Definitions belong to the connection, so every SimVar registers again on the next one.
            foreach (var v in _simVarsByRequest.Values) v.IsRegistered = false;
            _simVarsByRequest.Clear();
            _inputEventsByRequest.Clear();
            _inputEventHashes.Clear();
            _inputEventsListedUtc = DateTime.MinValue;
            // A listing still waiting finishes now with the names gathered so far.
            _inputEventTcs?.TrySetResult(new List<string>(_enumeratedNames));

            // Disconnected is raised only if OnRecvOpen had come in; a connection that never
            // opened ends quietly.
            bool wasConnected = IsConnected;
            IsConnected = false;
            if (wasConnected) Disconnected?.Invoke();
        }

        public void Dispose()
        {
            Disconnect();
            _hwndSource?.RemoveHook(WndProc);
        }

        public void RegisterSimVar(SimVariable v)
        {
            if (_sc == null) return;
            try
            {
                // The same id serves as definition and request: the first variable gets 0x100, the
                // next 0x101.
                uint id = _nextId++;
                _sc.AddToDataDefinition((Definition)id, v.Name, v.Units, SIMCONNECT_DATATYPE.FLOAT64, 0f, 0);
                _sc.RegisterDataDefineStruct<SimVarValue>((Definition)id);
                v.DefinitionId = id;
                v.RequestId = id;
                v.IsRegistered = true;
                _simVarsByRequest[id] = v;
            }
            catch (Exception ex)
            {
                Error?.Invoke($"Could not register {v.Name}: {ex.Message}");
            }
        }

        public void RequestSimVarUpdate(SimVariable v)
        {
            // Variables unregistered by Disconnect are skipped until RegisterSimVar runs for them
            // again.
            if (_sc == null || !v.IsRegistered) return;
            try
            {
                // PERIOD.ONCE gives one answer per call, so callers ask again for each refresh.
                _sc.RequestDataOnSimObject((Request)v.RequestId, (Definition)v.DefinitionId, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }
            catch (Exception ex)
            {
                Error?.Invoke(ex.Message);
            }
        }

        private void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            // The reply is matched by request id, and only a SimVarValue in the first slot is
            // taken.
            if (_simVarsByRequest.TryGetValue(data.dwRequestID, out var v) && data.dwData.Length > 0 && data.dwData[0] is SimVarValue value)
                v.Value = value.Value;
        }

        /// <summary>B:Var names are looked up by the name they are read under, without a binding suffix.</summary>
        public bool HasInputEvent(string name) => _inputEventHashes.ContainsKey(BEventNames.ReadName(name));

        /// <summary>
        /// Lists the input events once per connection, and again when names are waiting that the
        /// last listing did not have and that listing is stale.
        /// </summary>
        public void EnsureInputEventsEnumerated(bool namesMissing)
        {
            if (_sc == null || _inputEventTcs != null) return;
            bool neverListed = _inputEventsListedUtc == DateTime.MinValue;
            // For example, a listing 40 s old with names missing is done again, but one 20 s old
            // is not. The call is not awaited and waits up to 5000 ms.
            if (neverListed || (namesMissing && DateTime.UtcNow - _inputEventsListedUtc > InputEventsMaxAge))
                _ = EnumerateInputEventsAsync(5000);
        }

        public async Task<List<string>> EnumerateInputEventsAsync(int timeoutMs)
        {
            if (_sc == null) return new List<string>();
            // A caller that comes during a listing shares its waiter instead of sending a second
            // request.
            if (_inputEventTcs == null)
            {
                _enumeratedNames.Clear();
                _sc.EnumerateInputEvents(Request.EnumerateInputEvents);
                _inputEventTcs = new TaskCompletionSource<List<string>>();
                _inputEventsListedUtc = DateTime.UtcNow;
            }
            var tcs = _inputEventTcs;
            try
            {
                // WaitAsync throws TimeoutException when the time runs out before the listing
                // completes.
                return await tcs.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
            }
            catch (TimeoutException)
            {
                // The names that arrived in time are kept.
                return new List<string>(_enumeratedNames);
            }
            finally
            {
                // Cleared only if no newer listing has replaced it, so the next call can start
                // afresh.
                if (_inputEventTcs == tcs) _inputEventTcs = null;
            }
        }

        private void OnRecvEnumerateInputEvents(SimConnect sender, SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS data)
        {
            // Names are added to the hashes without clearing them, so a name from an earlier
            // listing stays known until Disconnect.
            for (int i = 0; i < data.dwArraySize; i++)
            {
                var desc = (SIMCONNECT_INPUT_EVENT_DESCRIPTOR)data.rgData[i];
                if (string.IsNullOrWhiteSpace(desc.Name)) continue;
                _enumeratedNames.Add(desc.Name);
                _inputEventHashes[desc.Name] = desc.Hash;
            }
            // The list may come in several parts; the last one completes it.
            if (data.dwEntryNumber + 1 >= data.dwOutOf)
                _inputEventTcs?.TrySetResult(new List<string>(_enumeratedNames));
        }

        public void RequestInputEvent(SimVariable v)
        {
            // Names absent from the last listing are skipped without a request.
            if (_sc == null || !_inputEventHashes.TryGetValue(BEventNames.ReadName(v.Name), out ulong hash)) return;
            // Zero means no id yet; once given, the id is reused on every later request for this
            // variable.
            if (v.RequestId == 0) v.RequestId = _nextId++;
            _inputEventsByRequest[v.RequestId] = v;
            try { _sc.GetInputEvent((Request)v.RequestId, hash); }
            catch (Exception ex) { Error?.Invoke(ex.Message); }
        }

        private void OnRecvGetInputEvent(SimConnect sender, SIMCONNECT_RECV_GET_INPUT_EVENT data)
        {
            // Only a double in the first slot is written to the variable.
            if (_inputEventsByRequest.TryGetValue(data.dwRequestID, out var v) && data.Value.Length > 0 && data.Value[0] is double value)
                v.Value = value;
        }
    }
}
