using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;

namespace SimMonitor.Services
{
    /// <summary>
    /// Reads L:Vars and B:Vars through HangarControl's in-sim bridge module, on a SimConnect
    /// connection of its own. Commands go out as a CmdFrame on the module's command client data
    /// areas, and answers come back as RspFrames on its response areas, matched by correlation id.
    /// These are the frames HangarControl's own bridge speaks.
    /// </summary>
    public sealed class LVarBridge : IDisposable
    {
        // Two area name pairs are in use: every command goes to both, answers are taken from both.
        private const string CmdNameA = "HC_BRIDGE_CMD";
        private const string RspNameA = "HC_BRIDGE_RESP";
        private const string CmdNameB = "HC.LVAR.CMD";
        private const string RspNameB = "HC.LVAR.RSP";
        private const int NameMax = 120;

        private enum ClientData : uint { CmdA = 0x1001, RspA, CmdB, RspB }
        private enum Definition : uint { CmdA = 0x2001, RspA, CmdB, RspB }
        private enum Request : uint { RspA = 0x3001, RspB }

        private enum Op : uint { LIST = 1, GET = 2, BLIST = 6 }
        private enum RspKind : uint { LIST_START = 1, LIST_ITEM = 2, LIST_END = 3, GET_VALUE = 4, ERROR = 99 }

        // With Pack = 1 the frame is 4 + 4 + 8 + 4 + 120 = 140 bytes, the layout the module reads.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct CmdFrame
        {
            public Op OpCode;
            public uint CorrelationId;
            public double Value;
            public uint Type;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameMax)]
            public string Name;
        }

        // With Pack = 1 the frame is 4 + 4 + 4 + 8 + 120 = 140 bytes.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        private struct RspFrame
        {
            public RspKind Kind;
            public uint CorrelationId;
            public int Index;
            public double Value;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NameMax)]
            public string Name;
        }

        public event Action? Connected;
        public event Action? Disconnected;
        public event Action<string>? Error;

        private readonly object _sync = new();
        private SimConnect? _sc;
        private AutoResetEvent? _signal;
        private bool _disposed;
        private uint _corr;
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<double>> _pendingGet = new();
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<List<string>>> _pendingLists = new();
        private readonly ConcurrentDictionary<uint, List<string>> _listBuckets = new();

        /// <summary>Namespaced names such as "XMLVAR:Mode" are read as "(L:XMLVAR:Mode)"; plain names go as they are.</summary>
        public Task<double> GetLVarAsync(string name, int timeoutMs)
        {
            string bare = name.Trim();
            if (bare.StartsWith("L:", StringComparison.OrdinalIgnoreCase)) bare = bare.Substring(2);
            return GetAsync(bare.Contains(':') ? "(L:" + bare + ")" : bare, timeoutMs);
        }

        /// <summary>A binding name such as "B:Flap_Set" is read as the B:Var it acts on.</summary>
        public Task<double> GetBVarAsync(string name, int timeoutMs) =>
            GetAsync("(B:" + BEventNames.ReadName(name) + ")", timeoutMs);

        public Task<List<string>> ListLVarsAsync(int timeoutMs) => ListAsync(Op.LIST, timeoutMs);

        public Task<List<string>> ListBVarsAsync(int timeoutMs) => ListAsync(Op.BLIST, timeoutMs);

        private async Task<double> GetAsync(string expression, int timeoutMs)
        {
            var sc = EnsureOpen() ?? throw new InvalidOperationException("The L:Var bridge is not connected.");
            uint corr = NextCorr();
            var tcs = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending, so an answer that comes at once finds its waiter.
            _pendingGet[corr] = tcs;
            Send(sc, new CmdFrame { OpCode = Op.GET, CorrelationId = corr, Name = LimitName(expression) });
            return await WithTimeout(_pendingGet, corr, tcs, timeoutMs).ConfigureAwait(false);
        }

        /// <summary>
        /// A bridge that cannot open or a module that does not answer in time gives an empty list;
        /// an ERROR answer throws.
        /// </summary>
        private async Task<List<string>> ListAsync(Op op, int timeoutMs)
        {
            var sc = EnsureOpen();
            if (sc == null) return new List<string>();
            uint corr = NextCorr();
            var tcs = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingLists[corr] = tcs;
            _listBuckets[corr] = new List<string>();
            try
            {
                Send(sc, new CmdFrame { OpCode = op, CorrelationId = corr, Name = "" });
                return await WithTimeout(_pendingLists, corr, tcs, timeoutMs).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return new List<string>();
            }
            finally
            {
                _listBuckets.TryRemove(corr, out _);
            }
        }

        // A timeout cancels the waiter, which the awaiting caller sees as TaskCanceledException.
        private static async Task<T> WithTimeout<T>(ConcurrentDictionary<uint, TaskCompletionSource<T>> pending, uint corr, TaskCompletionSource<T> tcs, int timeoutMs)
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using (cts.Token.Register(() => { if (pending.TryRemove(corr, out _)) tcs.TrySetCanceled(); }))
                return await tcs.Task.ConfigureAwait(false);
        }

        private uint NextCorr()
        {
            lock (_sync)
            {
                if (++_corr == 0) _corr = 1;
                return _corr;
            }
        }

        // Keeps at most 119 characters, the most the 120-byte name field holds with its NUL.
        private static string LimitName(string s) => s.Length < NameMax ? s : s.Substring(0, NameMax - 1);

        private void Send(SimConnect sc, CmdFrame cmd)
        {
            lock (_sync)
            {
                sc.SetClientData(ClientData.CmdA, Definition.CmdA, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, cmd);
                sc.SetClientData(ClientData.CmdB, Definition.CmdB, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, cmd);
            }
        }

        private SimConnect? EnsureOpen()
        {
            lock (_sync)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(LVarBridge));
                if (_sc != null) return _sc;

                var signal = new AutoResetEvent(false);
                try
                {
                    var sc = new SimConnect("SimMonitor LVar Bridge", IntPtr.Zero, 0, signal, 0);
                    sc.MapClientDataNameToID(CmdNameA, ClientData.CmdA);
                    sc.MapClientDataNameToID(RspNameA, ClientData.RspA);
                    sc.MapClientDataNameToID(CmdNameB, ClientData.CmdB);
                    sc.MapClientDataNameToID(RspNameB, ClientData.RspB);

                    // Each definition is one block the size of a whole frame at offset 0.
                    sc.AddToClientDataDefinition(Definition.CmdA, 0, (uint)Marshal.SizeOf<CmdFrame>(), 0, 0);
                    sc.AddToClientDataDefinition(Definition.RspA, 0, (uint)Marshal.SizeOf<RspFrame>(), 0, 0);
                    sc.AddToClientDataDefinition(Definition.CmdB, 0, (uint)Marshal.SizeOf<CmdFrame>(), 0, 0);
                    sc.AddToClientDataDefinition(Definition.RspB, 0, (uint)Marshal.SizeOf<RspFrame>(), 0, 0);
                    sc.RegisterDataDefineStruct<CmdFrame>(Definition.CmdA);
                    sc.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, RspFrame>(Definition.RspA);
                    sc.RegisterDataDefineStruct<CmdFrame>(Definition.CmdB);
                    sc.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, RspFrame>(Definition.RspB);

                    // A frame is delivered whenever the module writes a response area with new contents.
                    sc.RequestClientData(ClientData.RspA, Request.RspA, Definition.RspA,
                        SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
                    sc.RequestClientData(ClientData.RspB, Request.RspB, Definition.RspB,
                        SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);

                    sc.OnRecvOpen += (_, _) => Connected?.Invoke();
                    sc.OnRecvException += (_, e) => Error?.Invoke($"SimConnect exception {e.dwException} (packet {e.dwSendID})");
                    sc.OnRecvClientData += OnRecvClientData;

                    _sc = sc;
                    _signal = signal;
                    new Thread(() => ReceiveLoop(sc, signal)) { IsBackground = true, Name = "LVarBridge" }.Start();
                    return sc;
                }
                catch (Exception ex)
                {
                    signal.Dispose();
                    Error?.Invoke("L:Var bridge could not connect: " + ex.Message);
                    return null;
                }
            }
        }

        private void ReceiveLoop(SimConnect sc, AutoResetEvent signal)
        {
            bool quit = false;
            sc.OnRecvQuit += (_, _) => quit = true;
            while (true)
            {
                signal.WaitOne();
                lock (_sync)
                {
                    if (_sc != sc) break;
                }
                try
                {
                    sc.ReceiveMessage();
                }
                catch (Exception ex)
                {
                    Error?.Invoke(ex.Message);
                    quit = true;
                }
                // Closed here, after dispatch has returned, never from inside it.
                if (quit)
                {
                    Close(sc);
                    break;
                }
            }
            signal.Dispose();
        }

        private void OnRecvClientData(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data)
        {
            if (data.dwRequestID != (uint)Request.RspA && data.dwRequestID != (uint)Request.RspB) return;
            if (data.dwData.Length == 0 || data.dwData[0] is not RspFrame rsp) return;

            switch (rsp.Kind)
            {
                case RspKind.LIST_START:
                    // A repeated start for a list still collecting begins it again.
                    if (_pendingLists.ContainsKey(rsp.CorrelationId)) _listBuckets[rsp.CorrelationId] = new List<string>();
                    break;
                case RspKind.LIST_ITEM:
                    if (_listBuckets.TryGetValue(rsp.CorrelationId, out var bucket) && !string.IsNullOrWhiteSpace(rsp.Name))
                        bucket.Add(rsp.Name.Trim());
                    break;
                case RspKind.LIST_END:
                    if (_pendingLists.TryRemove(rsp.CorrelationId, out var tcsL))
                    {
                        _listBuckets.TryGetValue(rsp.CorrelationId, out var list);
                        tcsL.TrySetResult(list ?? new List<string>());
                    }
                    break;
                case RspKind.GET_VALUE:
                    if (_pendingGet.TryRemove(rsp.CorrelationId, out var tcsG)) tcsG.TrySetResult(rsp.Value);
                    break;
                case RspKind.ERROR:
                    // The module could not find or run what was asked: the waiting call fails at once.
                    var text = string.IsNullOrWhiteSpace(rsp.Name) ? "Bridge error" : rsp.Name;
                    if (_pendingGet.TryRemove(rsp.CorrelationId, out var tcsErrG)) tcsErrG.TrySetException(new InvalidOperationException(text));
                    if (_pendingLists.TryRemove(rsp.CorrelationId, out var tcsErrL)) tcsErrL.TrySetException(new InvalidOperationException(text));
                    Error?.Invoke(text);
                    break;
            }
        }

        /// <summary>Closes the connection; the next call opens a new one.</summary>
        public void Reset() => Close(null);

        private void Close(SimConnect? only)
        {
            lock (_sync)
            {
                if (_sc == null || (only != null && _sc != only)) return;
                try { _sc.Dispose(); }
                catch (Exception) { }
                _sc = null;
                // Wakes the receive loop so it sees its connection is gone.
                try { _signal?.Set(); }
                catch (ObjectDisposedException) { }
                _signal = null;
            }
            foreach (var kvp in _pendingGet) kvp.Value.TrySetCanceled();
            foreach (var kvp in _pendingLists) kvp.Value.TrySetCanceled();
            _pendingGet.Clear();
            _pendingLists.Clear();
            _listBuckets.Clear();
            Disconnected?.Invoke();
        }

        public void Dispose()
        {
            lock (_sync) _disposed = true;
            Close(null);
        }
    }
}
