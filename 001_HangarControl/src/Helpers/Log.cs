using System;
using System.Diagnostics;
using System.Text;
using HangarControl.Diagnostics.Models;
using HangarControl.Diagnostics.Services;

namespace HangarControl.Helpers
{
    /// <summary>
    /// Compatibility facade over the HC.Diagnostics package.
    /// This only maps legacy categories to module names and forwards every call to HcLog.
    ///
    /// Routing rules (applies to the whole codebase):
    ///   Log.Info / Log.Warn(ex) / Log.Error / Log.Fatal -> ALWAYS written
    ///   Log.Debug  / Log.Trace                          -> opt-in, category-gated
    ///   Log.Event                                       -> Info, under module "event"
    /// </summary>
    internal static class Log
    {
        private const string DefaultModule = "App";

        /// <summary>
        /// A null, empty or whitespace category routes to module "App".
        /// </summary>
        private static string Module(string category)
            => string.IsNullOrWhiteSpace(category) ? DefaultModule : category;

        // ── Legacy API kept for compatibility ──

        /// <summary>Trace-level detail, forwarded to HcLog.Trace.</summary>
        public static void Trace(string message, string category = null)
            => HcLog.Trace(Module(category), message);

        /// <summary>Debug-level detail, written at verbose level.</summary>
        public static void Debug(string message, string category = null)
            => HcLog.Verbose(Module(category), "DBG", message);

        // ── The four levels that ALWAYS write ──

        /// <summary>Startup, version, connection events.</summary>
        public static void Info(string message, string category = null)
            => HcLog.Info(Module(category), "INFO", message);

        /// <summary>Degradation / recoverable problem. Optional exception is attached.</summary>
        public static void Warn(string message, string category = null, Exception ex = null)
            => HcLog.Warning(Module(category), "WARN", message, ex);

        /// <summary>Unhandled / user-visible failure. Always.</summary>
        public static void Error(Exception ex, string category = null, string message = null)
            => HcLog.Error(Module(category), "ERROR", message ?? ex.Message, ex);

        /// <summary>Crash-path / fatal.</summary>
        public static void Fatal(Exception ex, string category = null, string message = null)
            => HcLog.Critical(Module(category), "FATAL", message ?? ex.Message, ex);

        // ── Legacy convenience ──

        /// <summary>Writes an exception with an optional note.</summary>
        public static void Write(Exception ex, string note = null) => Error(ex, "exception", note);

        // ── Thin wrappers ──

        /// <summary>Lifecycle / diagnostic breadcrumb, written at Info level under the "event" module.
        /// <paramref name="data"/> pairs are appended to the message as [key=value, ...].</summary>
        public static void Event(string name, params (string key, object value)[] data)
        {
            // Checked before building the string, so a disabled event costs no allocation.
            if (!HcLog.IsEnabled("event", LogLevel.Info)) return;   // skip formatting

            var sb = new StringBuilder();
            sb.Append("event ").Append(name);
            // Example: Event("connect", ("port", 5), ("sim", null)) writes "event connect [port=5,
            // sim=null]".
            for (var i = 0; i < data.Length; i++)
                sb.Append(i == 0 ? " [" : ", ").Append(data[i].key).Append('=').Append(data[i].value ?? "null");
            if (data.Length > 0) sb.Append(']');

            HcLog.Info("event", "EVENT", sb.ToString());
        }

        /// <summary>Swallow-with-log around risky cleanup / CLR poke. Failures are logged as Error.</summary>
        public static bool Try(string op, Action action)
        {
            // Success is logged only at verbose level; a failure goes through Error, which always
            // writes, and returns false.
            try
            {
                action();
                HcLog.Verbose("try", "TRY-OK", $"{op} OK");
                return true;
            }
            catch (Exception ex)
            {
                Error(ex, "try", $"{op} FAILED");
                return false;
            }
        }

        public static T Try<T>(string op, Func<T> action, T @default = default)
        {
            try
            {
                T result = action();
                HcLog.Verbose("try", "TRY-OK", $"{op} OK");
                return result;
            }
            catch (Exception ex)
            {
                Error(ex, "try", $"{op} FAILED");
                return @default;
            }
        }

        /// <summary>Scoped timing for hot paths: using (Log.Begin("ply.import")) { ... }.
        /// Pure Verbose - invisible unless that category is enabled.</summary>
        public static Scope Begin(string name) => new Scope(name);

        public sealed class Scope : IDisposable
        {
            private readonly string _name;
            /// <summary>
            /// The stopwatch starts during field initialisation, before the start line is logged,
            /// so the cost of that logging counts in the duration.
            /// </summary>
            private readonly Stopwatch _sw = Stopwatch.StartNew();
            internal Scope(string name)
            {
                _name = name;
                HcLog.Verbose("scope", "SCOPE", $"{_name} start");
            }

            /// <summary>
            /// A second Dispose logs another "done" line with the same elapsed time, because
            /// stopping a stopped Stopwatch changes nothing.
            /// </summary>
            public void Dispose()
            {
                _sw.Stop();
                HcLog.Verbose("scope", "SCOPE", $"{_name} done in {_sw.ElapsedMilliseconds} ms");
            }
        }

        private static bool _hasBindingListener;
        /// <summary>Captures WPF data-binding failures (PresentationTraceSources.DataBindingSource)
        /// into the log. WPF silently swallows missing-binding errors, so DataContext / INPC issues
        /// only surface here. Safe to call multiple times.</summary>
        public static void CaptureWpfBindingErrors()
        {
            try
            {
                // Only Error-level binding traces are routed; the level is set again on every
                // call, but the listener is added only once.
                PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
                // Without this flag, repeated calls would add more listeners and every binding
                // error would be logged once per listener.
                if (!_hasBindingListener)
                {
                    PresentationTraceSources.DataBindingSource.Listeners.Add(new BindingTraceListener());
                    _hasBindingListener = true;
                }
            }
            catch { /* never let logging setup throw */ }
        }

        private sealed class BindingTraceListener : TraceListener
        {
            /// <summary>
            /// TraceListener writes the source header through Write and the message through
            /// WriteLine; the buffer joins them into one log entry.
            /// </summary>
            private string _buffer = string.Empty;
            public override void Write(string message) { if (message != null) _buffer += message; }
            public override void WriteLine(string message)
            {
                var full = (_buffer + (message ?? string.Empty)).Trim();
                _buffer = string.Empty;
                // Lines that are empty or whitespace-only after trimming are dropped.
                if (string.IsNullOrEmpty(full)) return;
                HcLog.Verbose("binding", "WPF-BINDING", full);
            }
        }
    }
}
