/*
 * Routes JSON messages from Stream Deck plugin clients to handlers: HandleMessage parses each
 * message and switches on its "type" field, and key-down events are then routed again by
 * HandleKeyDown on their "action" field. The service is a lazily built singleton. The nested
 * classes are small mutable records for held keys, held vJoy dials, queued encoder turns and
 * per-button registration state. Both dispatchers catch and log every handler exception under
 * their own error code, so a failing handler does not stop later messages from being handled.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace HangarControl.Services.StreamDeck
{
    public sealed partial class StreamDeckPluginService : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; with the default thread-safety mode runs the private constructor at most
        /// once, on first access, even if several threads ask for the instance at the same time.
        /// </summary>
        private static readonly Lazy<StreamDeckPluginService> _instance =
             new(() => new StreamDeckPluginService());

        private static readonly TimeSpan SdLvarScanTtl = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// Both limits are needed, or the value passes through unchanged. With min=0 and max=10, value=11
        /// becomes 0 when wrapping and 10 when clamping, and value=-1 becomes 10 or 0. If min exceeds
        /// max, clamping always yields min.
        /// </summary>
        internal static double WrapOrClamp(double value, double? min, double? max, bool wrap) {
            if (!min.HasValue || !max.HasValue)
                // No limits to resolve against — leave the pulse as authored
                return value;
            if (wrap) {
                // Wrap: out-of-range snaps to the opposite end
                if (value > max.Value) return min.Value;
                if (value < min.Value) return max.Value;
                return value;
            }
            // Clamp: saturate within [min, max]
            return Math.Max(min.Value, Math.Min(max.Value, value));
        }

        /// <summary>
        /// Identifies a held physical key by device serial, column, row and an encoder flag,
        /// together with the client that pressed it.
        /// </summary>
        private sealed class HeldHcKey
        {
            public string Serial;
            public int Column, Row;
            public bool IsEncoder;
            public string ClientId = "";
        }

        /// <summary>
        /// Keeps the press message element of a held DCS key next to the client that sent it.
        /// </summary>
        private sealed class HeldDcsKey
        {
            public JsonElement Press;
            public string ClientId = "";
        }

        private sealed class HeldVJoyDial
        {
            public uint Device, Button;
            public string ClientId = "";
        }

        /// Queued, coalesced encoder detent from Stream Deck.
        private sealed class DialTurn
        {
            /// <summary>
            /// Defaults to empty rather than null so it can be compared without null checks.
            /// </summary>
            public string ClientId = "";
            public JsonElement Root;
            public int Ticks;
            /// <summary>
            /// Starts at -1, which is outside the range of any list index.
            /// </summary>
            public int Branch = -1;
            public string EncoderMode = "";
            public bool Pressed;
            public double? EffectiveTicks;
            public bool IsAltMode;
        }

        /// Per-dial queue of pending turns.
        private sealed class DialTurnQueue
        {
            /// <summary>
            /// A dedicated lock object, kept apart from the list it sits beside.
            /// </summary>
            public readonly object Gate = new();
            public readonly List<DialTurn> Turns = new();
            public bool Running;
        }

        /// <summary>
        /// Holds the state of one registered Stream Deck context: the action it runs, its state
        /// rules, and two coordinate pairs (Column/Row and PhysColumn/PhysRow) stored separately.
        /// </summary>
        private class ButtonContext
        {
            public string Context { get; set; } = "";
            public string Action { get; set; } = "";
            public string ClientId { get; set; } = "";
            public bool IsEncoder { get; set; }
            public string IconId { get; set; }
            public string StateSimVar { get; set; }
            /// <summary>
            /// State rules default to comparing a value read in "number" units against 0.5 unless
            /// the registration says otherwise.
            /// </summary>
            public string StateSimVarUnits { get; set; } = "number";
            public double StateThreshold { get; set; } = 0.5;
            public double? StateThresholdMax { get; set; }
            public string StateCompare { get; set; }
            public bool HasStateRules { get; set; }
            public string Serial { get; set; }
            public int Column { get; set; }
            public int Row { get; set; }
            public int PhysColumn { get; set; }
            public int PhysRow { get; set; }
            public string KeyUid { get; set; }
            public List<StreamDeckConditionalBranch> HybridBranches { get; set; }
        }

        #region StreamDeck Events

        /// <summary>
        /// Reads "action" from the message root. A missing, non-present or empty action returns
        /// without logging anything, and an unknown action matches no case and is ignored.
        /// Synchronous handlers run inline, and async handlers are awaited so that their exceptions
        /// reach the catch below.
        /// </summary>
        private async Task HandleKeyDown(string clientId, JsonElement root)
        {
            string action = root.TryGetProperty("action", out var actionElement) ? actionElement.GetString() : null;
            if (string.IsNullOrEmpty(action)) return;

            try
            {
                switch (action)
                {
                    case "simconnect":
                        await HandleSimConnectAction(root);
                        break;
                    case "simvar":
                        await HandleSimVarAction(root);
                        break;
                    case "keyboard":
                        HandleKeyboardAction(root);
                        break;
                    case "xplanecommand":
                        HandleXPlaneCommandAction(root);
                        break;
                    case "xplanedataref":
                        HandleXPlaneDataRefAction(root);
                        break;
                    case "flag":
                        HandleFlagAction(root);
                        break;
                    case "conditional":
                        await HandleConditionalAction(clientId, root);
                        break;
                    case "dcscommand":
                        // A replayed press only counts while its key is still held
                        if (root.TryGetProperty("replayed", out var replayed) && replayed.ValueKind == JsonValueKind.True
                            && !_heldDcsKeys.ContainsKey(ReadJsonString(root, "context") ?? ""))
                            break;
                        // The hold is recorded before the command is handled, so it is tracked
                        // even if the command handler throws.
                        TrackDcsKeyHold(clientId, root);
                        HandleDcsCommandKeyDown(root);
                        break;
                    case "hcbinding":
                        // The true argument marks this as the down edge of the same handler that
                        // key-up events use.
                        HandleHcBindingEdge(clientId, root, true);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any action handler are logged here as SDPS-E200 and do not reach
                // HandleMessage's catch.
                _log?.LogError(MODULE_ID, "SDPS-E200", $"KeyDown error: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// One message is handled per call. Unknown types, and messages without a "type" property,
        /// are dropped without logging.
        /// </summary>
        private async Task HandleMessage(string clientId, string message)
        {
            // Declared outside the try so the catch can name the message type; it is still null
            // when parsing fails.
            string type = null;
            try
            {
                // The document is disposed when this method returns, so the root element passed to
                // handlers is only valid until then.
                using var doc = JsonDocument.Parse(message);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var typeElement)) return;
                // A non-string type becomes null, matches no case and is ignored.
                type = typeElement.ValueKind == JsonValueKind.String ? typeElement.GetString() : null;

                switch (type)
                {
                    case "keyDown":
                        await HandleKeyDown(clientId, root);
                        break;
                    case "keyUp":
                        await HandleKeyUp(clientId, root);
                        break;
                    case "dialRotate":
                        // Unlike the other input events, a dial rotation is queued rather than
                        // awaited here.
                        EnqueueDialRotate(clientId, root);
                        break;
                    case "dialPress":
                        await HandleDialPress(clientId, root);
                        break;
                    case "touchTap":
                        await HandleTouchTap(clientId, root);
                        break;
                    case "getDisplayValues":
                        await HandleGetDisplayValues(clientId, root);
                        break;
                    case "getIcon":
                        await HandleGetIcon(clientId, root);
                        break;
                    case "getIconList":
                        await HandleGetIconList(clientId, root);
                        break;
                    case "getIconPreview":
                        await HandleGetIconPreview(clientId, root);
                        break;
                    case "registerContext":
                        HandleRegisterContext(clientId, root);
                        break;
                    case "unregisterContext":
                        // Unregistering works from the message alone and does not use the client
                        // id.
                        HandleUnregisterContext(root);
                        break;
                    case "getCatalog":
                        await HandleGetCatalog(clientId, root);
                        break;
                    case "getDcsAircraftList":
                        await HandleGetDcsAircraftList(clientId, root);
                        break;
                    case "getDcsCommandCatalog":
                        await HandleGetDcsCommandCatalog(clientId, root);
                        break;
                    case "getDcsAxisCatalog":
                        await HandleGetDcsAxisCatalog(clientId, root);
                        break;
                    case "getDcsCommandCategories":
                        await HandleGetDcsCommandCategories(clientId, root);
                        break;
                    case "getDcsAxisCategories":
                        await HandleGetDcsAxisCategories(clientId, root);
                        break;
                    case "getCurrentAircraft":
                        await HandleGetCurrentAircraft(clientId);
                        break;
                    case "getCustomHEvents":
                        await HandleGetCustomHEvents(clientId);
                        break;
                    case "saveCustomHEvent":
                        await HandleSaveCustomHEvent(clientId, root);
                        break;
                    case "deleteCustomHEvent":
                        await HandleDeleteCustomHEvent(clientId, root);
                        break;
                    case "ping":
                        await SendPongAsync(clientId);
                        break;
                    case "hcWindowToggle":
                        HandleHcWindowToggle();
                        break;
                    case "hcServiceToggle":
                        HandleHcServiceToggle();
                        break;
                    case "deleteHcKey":
                        HandleDeleteHcKey(root);
                        break;
                    case "migrateHcKey":
                        HandleMigrateHcKey(root);
                        break;
                    case "openHcBinding":
                        HandleOpenHcBinding(root);
                        break;
                    case "refreshUserIcons":
                        await HandleRefreshUserIcons(clientId, root);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logs "(unreadable)" when the message fails to parse or its type is missing or
                // not a string.
                _log?.LogError(MODULE_ID, "SDPS-E302", $"Stream Deck message '{type ?? "(unreadable)"}' failed: {ex.Message}", ex);
            }
        }

        #endregion
    }
}
