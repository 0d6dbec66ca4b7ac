// Stand-in for Microsoft.FlightSimulator.SimConnect (the managed SimConnect client of MSFS), which no
// package registry here serves. A link opens at once and records what it is sent (definitions, events
// transmitted, data set, client data set). The simulator end is the static Simulator class: values set
// there (SimVars, client data areas, input events, system states) are what the links answer with when
// asked, through their OnRecv* events on ReceiveMessage. Only the members the suite calls are here.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { FLOAT64 = 4, STRING32 = 6, STRING64 = 7, STRING256 = 9 }
    public enum SIMCONNECT_PERIOD { ONCE = 1 }
    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0 }
    public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT = 0 }
    public enum SIMCONNECT_CLIENT_DATA_PERIOD { ON_SET = 2 }
    [Flags] public enum SIMCONNECT_CLIENT_DATA_REQUEST_FLAG { DEFAULT = 0, CHANGED = 1 }
    public enum SIMCONNECT_CLIENT_DATA_SET_FLAG { DEFAULT = 0 }
    [Flags] public enum SIMCONNECT_EVENT_FLAG { DEFAULT = 0, GROUPID_IS_PRIORITY = 0x10 }
    public enum SIMCONNECT_SIMOBJECT_TYPE { USER = 0 }
    public enum SIMCONNECT_EXCEPTION : uint { UNRECOGNIZED_ID = 3 }
    public enum SIMCONNECT_INPUT_EVENT_TYPE : uint { DOUBLE = 1 }

    public class SIMCONNECT_RECV { }
    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { }
    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException; public uint dwSendID; public uint dwIndex; }
    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uGroupID; public uint uEventID; public uint dwData; }
    public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT { public string szFileName = ""; }
    public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV { public uint dwRequestID; public uint dwInteger; public string szString = ""; }
    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV { public uint dwRequestID; public uint dwObjectID; public uint dwDefineID; public object[] dwData = Array.Empty<object>(); }
    public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA { }
    public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV_SIMOBJECT_DATA { }
    public class SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS : SIMCONNECT_RECV
    {
        public uint dwRequestID; public uint dwArraySize; public uint dwEntryNumber; public uint dwOutOf;
        public object[] rgData = Array.Empty<object>();
    }

    public class SIMCONNECT_RECV_GET_INPUT_EVENT : SIMCONNECT_RECV
    {
        public uint dwRequestID; public SIMCONNECT_INPUT_EVENT_TYPE eType; public object[] Value = Array.Empty<object>();
    }

    public struct SIMCONNECT_INPUT_EVENT_DESCRIPTOR { public string Name; public ulong Hash; }

    /// <summary>The simulator end shared by every link opened in this process.</summary>
    public static class Simulator
    {
        internal static readonly object Gate = new();
        internal static readonly List<SimConnect> Links = new();
        static readonly Dictionary<string, object> _simVars = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, byte[]> _areas = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, (uint Integer, string Text)> _states = new(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<SIMCONNECT_INPUT_EVENT_DESCRIPTOR> InputEvents = new();
        static readonly Dictionary<ulong, double> _inputEventValues = new();

        /// <summary>Raised when a link writes a client data area: area name and the whole area.</summary>
        public static event Action<string, byte[]>? ClientDataWritten;

        public static void SetSimVar(string name, object value) { lock (Gate) _simVars[name] = value; }

        public static object? GetSimVar(string name) { lock (Gate) return _simVars.TryGetValue(name, out var v) ? v : null; }

        public static void SetSystemState(string name, string text, uint integer = 0)
        {
            lock (Gate)
            {
                _states[name] = (integer, text);
                foreach (var link in Links) link.SystemEventFired(name, text);
            }
        }

        internal static (uint Integer, string Text) GetSystemState(string name)
        {
            lock (Gate) return _states.TryGetValue(name, out var s) ? s : (0u, "");
        }

        /// <summary>Adds an input event of the loaded aircraft, or sets the value of one.</summary>
        public static void SetInputEvent(string name, double value)
        {
            lock (Gate)
            {
                var hash = Hash(name);
                if (!_inputEventValues.ContainsKey(hash))
                    InputEvents.Add(new SIMCONNECT_INPUT_EVENT_DESCRIPTOR { Name = name, Hash = hash });
                _inputEventValues[hash] = value;
            }
        }

        /// <summary>The value of an input event of the loaded aircraft; null when it has none of that name.</summary>
        public static double? GetInputEvent(string name) => GetInputEvent(Hash(name));

        // FNV-1a of the name gives each input event a stable hash.
        static ulong Hash(string name)
        {
            ulong hash = 14695981039346656037UL;
            foreach (var ch in name.ToUpperInvariant()) { hash ^= ch; hash *= 1099511628211UL; }
            return hash;
        }

        internal static double? GetInputEvent(ulong hash)
        {
            lock (Gate) return _inputEventValues.TryGetValue(hash, out var v) ? v : null;
        }

        /// <summary>A link sets an input event by its hash; false when the aircraft has no such event.</summary>
        internal static bool SetInputEvent(ulong hash, double value)
        {
            lock (Gate)
            {
                if (!_inputEventValues.ContainsKey(hash)) return false;
                _inputEventValues[hash] = value;
                return true;
            }
        }

        /// <summary>The in-sim side writes a client data area; every link subscribed to it is answered.</summary>
        public static void SetClientData(string area, byte[] data) => WriteArea(area, 0, data, notifyWatchers: false);

        public static byte[]? GetClientData(string area) { lock (Gate) return _areas.TryGetValue(area, out var d) ? (byte[])d.Clone() : null; }

        internal static void WriteArea(string area, uint offset, byte[] data, bool notifyWatchers)
        {
            byte[] whole;
            lock (Gate)
            {
                _areas.TryGetValue(area, out var cur);
                cur ??= Array.Empty<byte>();
                if (cur.Length < offset + data.Length) Array.Resize(ref cur, (int)offset + data.Length);
                Buffer.BlockCopy(data, 0, cur, (int)offset, data.Length);
                _areas[area] = cur;
                whole = (byte[])cur.Clone();
                foreach (var link in Links) link.AreaWritten(area, whole);
            }
            if (notifyWatchers) ClientDataWritten?.Invoke(area, whole);
        }

        internal static void EventTransmitted(string name, uint data)
        {
            lock (Gate) foreach (var link in Links) link.SimEventFired(name, data);
        }

        /// <summary>Closes every link and forgets all values.</summary>
        public static void Reset()
        {
            lock (Gate)
            {
                Links.Clear();
                _simVars.Clear();
                _areas.Clear();
                _states.Clear();
                InputEvents.Clear();
                _inputEventValues.Clear();
            }
            ClientDataWritten = null;
        }
    }

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
        public delegate void RecvEventFilenameEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data);
        public delegate void RecvSystemStateEventHandler(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);
        public delegate void RecvClientDataEventHandler(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data);
        public delegate void RecvEnumerateInputEventsEventHandler(SimConnect sender, SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS data);
        public delegate void RecvGetInputEventEventHandler(SimConnect sender, SIMCONNECT_RECV_GET_INPUT_EVENT data);

        public event RecvOpenEventHandler? OnRecvOpen;
        public event RecvQuitEventHandler? OnRecvQuit;
        public event RecvExceptionEventHandler? OnRecvException;
        public event RecvEventEventHandler? OnRecvEvent;
        public event RecvEventFilenameEventHandler? OnRecvEventFilename;
        public event RecvSystemStateEventHandler? OnRecvSystemState;
        public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;
        public event RecvSimobjectDataBytypeEventHandler? OnRecvSimobjectDataBytype;
        public event RecvClientDataEventHandler? OnRecvClientData;
        public event RecvEnumerateInputEventsEventHandler? OnRecvEnumerateInputEvents;
        public event RecvGetInputEventEventHandler? OnRecvGetInputEvent;

        public sealed record Datum(string Name, string? Units, SIMCONNECT_DATATYPE Type);
        sealed record ClientRequest(uint RequestId, uint DefineId, string Area, bool ChangedOnly) { public byte[]? Last; }

        readonly WaitHandle? _signal;
        readonly IntPtr _hWnd;
        readonly uint _userEvent;
        readonly Queue<Action> _inbox = new();
        readonly object _lock = new();
        bool _disposed;
        uint _sendId;

        readonly Dictionary<uint, string> _eventNames = new();
        readonly HashSet<uint> _groupedEvents = new();
        readonly Dictionary<string, uint> _systemEvents = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<uint, Type> _structs = new();
        readonly Dictionary<uint, string> _areaNames = new();
        readonly Dictionary<uint, (uint Offset, uint Size)> _clientDefinitions = new();
        readonly List<ClientRequest> _clientRequests = new();

        /// <summary>Data definitions sent on this link, by definition id.</summary>
        public Dictionary<uint, List<Datum>> Definitions { get; } = new();
        /// <summary>Client events transmitted (sim event name, data).</summary>
        public List<(string Name, uint Data)> TransmittedEvents { get; } = new();
        /// <summary>SimVar values set through SetDataOnSimObject.</summary>
        public List<(string Name, object Value)> DataSet { get; } = new();
        /// <summary>Client data written through SetClientData (area name, bytes).</summary>
        public List<(string Area, byte[] Data)> ClientDataSet { get; } = new();

        /// <summary>
        /// Unlike SimConnect, which throws a COMException when no simulator answers, this
        /// constructor never fails; szName and ConfigIndex are ignored.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
        {
            _signal = hEventHandle;
            _hWnd = hWnd;
            _userEvent = UserEventWin32;
            lock (Simulator.Gate) Simulator.Links.Add(this);
            Post(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN()));
        }

        void Post(Action message)
        {
            lock (_lock) _inbox.Enqueue(message);
            (_signal as EventWaitHandle)?.Set();
            // With a window handle, the window is told by its user message that messages wait.
            if (_hWnd != IntPtr.Zero) PostMessage(_hWnd, _userEvent, IntPtr.Zero, IntPtr.Zero);
        }

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        uint Sent()
        {
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(SimConnect));
                return ++_sendId;
            }
        }

        static uint Id(Enum e) => Convert.ToUInt32(e);

        void Exception(uint sendId, SIMCONNECT_EXCEPTION code, uint index = 0) =>
            Post(() => OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = (uint)code, dwSendID = sendId, dwIndex = index }));

        public uint GetLastSentPacketID() { lock (_lock) return _sendId; }

        public void ReceiveMessage()
        {
            Action[] batch;
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(SimConnect));
                batch = _inbox.ToArray();
                _inbox.Clear();
            }
            foreach (var message in batch) message();
        }

        public void Dispose()
        {
            lock (_lock) { _disposed = true; _inbox.Clear(); }
            lock (Simulator.Gate) Simulator.Links.Remove(this);
        }

        // ---- events ----

        public void MapClientEventToSimEvent(Enum EventID, string EventName)
        {
            Sent();
            lock (_lock) _eventNames[Id(EventID)] = EventName;
        }

        /// <summary>
        /// GroupID and bMaskable are ignored, so every grouped event lands in one set per link,
        /// whereas SimConnect keeps events per notification group and lets maskable ones be
        /// withheld from lower-priority clients.
        /// </summary>
        public void AddClientEventToNotificationGroup(Enum GroupID, Enum EventID, bool bMaskable)
        {
            Sent();
            lock (_lock) _groupedEvents.Add(Id(EventID));
        }

        /// <summary>
        /// Only counts a send; the priority is not kept, whereas SimConnect uses group priority to
        /// order delivery between clients.
        /// </summary>
        public void SetNotificationGroupPriority(Enum GroupID, uint uPriority) => Sent();

        /// <summary>
        /// ObjectID, GroupID and Flags are ignored; the event goes to every open link whose grouped
        /// events map the same sim event name.
        /// </summary>
        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        {
            var sendId = Sent();
            string? name;
            lock (_lock) _eventNames.TryGetValue(Id(EventID), out name);
            if (name is null) { Exception(sendId, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
            lock (_lock) TransmittedEvents.Add((name, dwData));
            Simulator.EventTransmitted(name, dwData);
        }

        internal void SimEventFired(string name, uint data)
        {
            lock (_lock)
            {
                foreach (var (id, mapped) in _eventNames)
                    if (_groupedEvents.Contains(id) && mapped.Equals(name, StringComparison.OrdinalIgnoreCase))
                        Post(() => OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = id, dwData = data }));
            }
        }

        public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
        {
            Sent();
            lock (_lock) _systemEvents[SystemEventName] = Id(EventID);
        }

        internal void SystemEventFired(string name, string fileName)
        {
            uint id;
            lock (_lock) if (!_systemEvents.TryGetValue(name, out id)) return;
            Post(() => OnRecvEventFilename?.Invoke(this, new SIMCONNECT_RECV_EVENT_FILENAME { uEventID = id, szFileName = fileName }));
        }

        public void RequestSystemState(Enum RequestID, string szState)
        {
            Sent();
            var (integer, text) = Simulator.GetSystemState(szState);
            var reply = new SIMCONNECT_RECV_SYSTEM_STATE { dwRequestID = Id(RequestID), dwInteger = integer, szString = text };
            Post(() => OnRecvSystemState?.Invoke(this, reply));
        }

        // ---- SimVars ----

        public void AddToDataDefinition(Enum DefineID, string DatumName, string? UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            // UnitsName is stored but never applied, and fEpsilon and DatumID are ignored. Unlike
            // SimConnect, no unit conversion happens: requests return the value set on Simulator,
            // converted only to the struct field's type.
            Sent();
            lock (_lock)
            {
                var def = Id(DefineID);
                if (!Definitions.TryGetValue(def, out var list)) Definitions[def] = list = new List<Datum>();
                list.Add(new Datum(DatumName, UnitsName, DatumType));
            }
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            lock (_lock) _structs[Id(dwID)] = typeof(T);
        }

        static FieldInfo[] Fields(Type t) =>
            t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken).ToArray();

        // Builds the registered struct for a definition from the simulator's current values.
        object[]? Answer(uint def)
        {
            List<Datum>? data;
            Type? type;
            lock (_lock)
            {
                Definitions.TryGetValue(def, out data);
                _structs.TryGetValue(def, out type);
            }
            if (data is null || type is null) return null;
            var boxed = Activator.CreateInstance(type)!;
            // Fields are matched to datums by declaration order. A SimVar that was never set gives
            // "" or the field type's default here, with no exception.
            var fields = Fields(type);
            for (int i = 0; i < data.Count && i < fields.Length; i++)
            {
                var value = Simulator.GetSimVar(data[i].Name);
                var ft = fields[i].FieldType;
                fields[i].SetValue(boxed, value is null
                    ? (ft == typeof(string) ? "" : Activator.CreateInstance(ft))
                    : Convert.ChangeType(value, ft, System.Globalization.CultureInfo.InvariantCulture));
            }
            return new[] { boxed };
        }

        /// <summary>
        /// Period, Flags, origin, interval and limit are ignored, so each call gives exactly one
        /// reply, whereas SimConnect keeps sending for periods other than ONCE.
        /// </summary>
        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            var sendId = Sent();
            var answer = Answer(Id(DefineID));
            if (answer is null) { Exception(sendId, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
            var reply = new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = Id(RequestID), dwObjectID = ObjectID, dwDefineID = Id(DefineID), dwData = answer };
            Post(() => OnRecvSimobjectData?.Invoke(this, reply));
        }

        /// <summary>
        /// dwRadiusMeters and type are ignored; the reply always reports the user object.
        /// </summary>
        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
        {
            var sendId = Sent();
            var answer = Answer(Id(DefineID));
            if (answer is null) { Exception(sendId, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
            var reply = new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = Id(RequestID), dwObjectID = SIMCONNECT_OBJECT_ID_USER, dwDefineID = Id(DefineID), dwData = answer };
            Post(() => OnRecvSimobjectDataBytype?.Invoke(this, reply));
        }

        /// <summary>
        /// ObjectID and Flags are ignored; the values go into the one shared SimVar table, not onto
        /// the object given as they would in SimConnect.
        /// </summary>
        public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
        {
            var sendId = Sent();
            List<Datum>? data;
            lock (_lock) Definitions.TryGetValue(Id(DefineID), out data);
            if (data is null) { Exception(sendId, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
            var fields = Fields(pDataSet.GetType());
            for (int i = 0; i < data.Count && i < fields.Length; i++)
            {
                var value = fields[i].GetValue(pDataSet)!;
                Simulator.SetSimVar(data[i].Name, value);
                lock (_lock) DataSet.Add((data[i].Name, value));
            }
        }

        // ---- client data ----

        public void MapClientDataNameToID(string szClientDataName, Enum ClientDataID)
        {
            Sent();
            lock (_lock) _areaNames[Id(ClientDataID)] = szClientDataName;
        }

        /// <summary>
        /// dwSizeOrType is taken only as a byte count here, while SimConnect also accepts its
        /// negative client data type constants. fEpsilon and DatumID are ignored, and a second call
        /// for the same DefineID replaces the first entry instead of adding a datum.
        /// </summary>
        public void AddToClientDataDefinition(Enum DefineID, uint dwOffset, uint dwSizeOrType, float fEpsilon, uint DatumID)
        {
            Sent();
            lock (_lock) _clientDefinitions[Id(DefineID)] = (dwOffset, dwSizeOrType);
        }

        public void RegisterStruct<RECV, T>(Enum dwID) where RECV : SIMCONNECT_RECV
        {
            lock (_lock) _structs[Id(dwID)] = typeof(T);
        }

        /// <summary>
        /// Period is ignored. The request is stored and answered on every later write to the area;
        /// a request with the same id replaces the earlier one. By contrast, SimConnect sends on
        /// the schedule the period sets, for example a single reply for ONCE.
        /// </summary>
        public void RequestClientData(Enum ClientDataID, Enum RequestID, Enum DefineID, SIMCONNECT_CLIENT_DATA_PERIOD Period, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            var sendId = Sent();
            lock (_lock)
            {
                if (!_areaNames.TryGetValue(Id(ClientDataID), out var area) || !_clientDefinitions.ContainsKey(Id(DefineID)))
                {
                    Exception(sendId, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID);
                    return;
                }
                _clientRequests.RemoveAll(r => r.RequestId == Id(RequestID));
                _clientRequests.Add(new ClientRequest(Id(RequestID), Id(DefineID), area, Flags.HasFlag(SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.CHANGED)));
            }
        }

        public void SetClientData(Enum ClientDataID, Enum DefineID, SIMCONNECT_CLIENT_DATA_SET_FLAG Flags, uint dwReserved, object pDataSet)
        {
            var sendId = Sent();
            string? area;
            (uint Offset, uint Size) def;
            lock (_lock)
            {
                if (!_areaNames.TryGetValue(Id(ClientDataID), out area) || !_clientDefinitions.TryGetValue(Id(DefineID), out def))
                {
                    Exception(sendId, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID);
                    return;
                }
            }
            // The struct is cut off or padded with zeros to the definition's size, then written at
            // its offset into the shared area.
            var bytes = new byte[def.Size];
            var raw = ToBytes(pDataSet);
            Buffer.BlockCopy(raw, 0, bytes, 0, Math.Min(raw.Length, bytes.Length));
            lock (_lock) ClientDataSet.Add((area, bytes));
            Simulator.WriteArea(area, def.Offset, bytes, notifyWatchers: true);
        }

        internal void AreaWritten(string area, byte[] whole)
        {
            lock (_lock)
            {
                foreach (var request in _clientRequests)
                {
                    if (!request.Area.Equals(area, StringComparison.OrdinalIgnoreCase)) continue;
                    var (offset, size) = _clientDefinitions[request.DefineId];
                    var slice = new byte[size];
                    // When the area is shorter than offset plus size, the missing tail of the
                    // slice stays zero.
                    Buffer.BlockCopy(whole, (int)Math.Min(offset, whole.Length), slice, 0, (int)Math.Min(size, Math.Max(0, whole.Length - offset)));
                    if (request.ChangedOnly && request.Last is not null && request.Last.AsSpan().SequenceEqual(slice)) continue;
                    request.Last = slice;
                    // A definition with no struct registered is handed back as raw bytes.
                    object payload = _structs.TryGetValue(request.DefineId, out var type) ? FromBytes(slice, type) : slice;
                    var reply = new SIMCONNECT_RECV_CLIENT_DATA { dwRequestID = request.RequestId, dwDefineID = request.DefineId, dwData = new[] { payload } };
                    Post(() => OnRecvClientData?.Invoke(this, reply));
                }
            }
        }

        static byte[] ToBytes(object value)
        {
            if (value is byte[] b) return b;
            var bytes = new byte[Marshal.SizeOf(value.GetType())];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try { Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false); }
            finally { handle.Free(); }
            return bytes;
        }

        static object FromBytes(byte[] bytes, Type type)
        {
            var full = new byte[Math.Max(bytes.Length, Marshal.SizeOf(type))];
            Buffer.BlockCopy(bytes, 0, full, 0, bytes.Length);
            var handle = GCHandle.Alloc(full, GCHandleType.Pinned);
            try { return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type)!; }
            finally { handle.Free(); }
        }

        // ---- input events ----

        public void EnumerateInputEvents(Enum RequestID)
        {
            Sent();
            object[] items;
            lock (Simulator.Gate) items = Simulator.InputEvents.Select(e => (object)e).ToArray();
            var reply = new SIMCONNECT_RECV_ENUMERATE_INPUT_EVENTS
            {
                dwRequestID = Id(RequestID), dwArraySize = (uint)items.Length, dwEntryNumber = 0, dwOutOf = 1, rgData = items,
            };
            Post(() => OnRecvEnumerateInputEvents?.Invoke(this, reply));
        }

        public void GetInputEvent(Enum RequestID, ulong Hash)
        {
            var sendId = Sent();
            var value = Simulator.GetInputEvent(Hash);
            if (value is null) { Exception(sendId, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
            var reply = new SIMCONNECT_RECV_GET_INPUT_EVENT { dwRequestID = Id(RequestID), eType = SIMCONNECT_INPUT_EVENT_TYPE.DOUBLE, Value = new object[] { value.Value } };
            Post(() => OnRecvGetInputEvent?.Invoke(this, reply));
        }

        public void SetInputEvent(ulong Hash, double Value)
        {
            var sendId = Sent();
            if (!Simulator.SetInputEvent(Hash, Value)) Exception(sendId, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID);
        }
    }
}
