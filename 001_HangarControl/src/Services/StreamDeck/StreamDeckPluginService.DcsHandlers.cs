/*
 * Answers Stream Deck plugin requests over the local WebSocket. It handles deleting custom
 * H:Events, DCS key presses and releases, the DCS aircraft, command and axis lists that fill the
 * property-inspector dropdowns, and icon rendering. Each handler reads its fields from the JSON
 * root and uses an empty string or null when a field is missing. It then calls a singleton service
 * and, where it replies, serializes an anonymous object tagged with a "type" string. The UTF-8
 * bytes go through RawSendAsync only when the client id is still in _clients and its socket is
 * Open. The DCS key handlers are synchronous, send nothing back, and only log.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows;

using HangarControl.Diagnostics.Interfaces;
using HangarControl.Services.DCS;
using HangarControl.Services.DCS.AircraftLibrary;
using HangarControl.Services.SimConnect;

using NAudio.Wave;

using WindowsInterop = global::System.Windows.Interop;

namespace HangarControl.Services.StreamDeck;

/// <summary>
/// Local WebSocket service for Elgato Stream Deck plugin integration.
/// Provides aircraft control actions and telemetry data streaming.
/// </summary>
public sealed partial class StreamDeckPluginService : IDisposable
{
    #region Custom H:Event Action Handlers

    /// <summary>
    /// Deletes a user-defined custom H:Event by name and removes it from the in-memory catalog.
    /// </summary>
    private async Task HandleDeleteCustomHEvent(string clientId, JsonElement root)
    {
        // Any exception from the store, the catalog reload or the send is caught below and
        // reported back to the client as a failed result carrying the exception message.
        try
        {
            // A missing "name" or a JSON null becomes an empty string. A non-string value makes
            // GetString throw, and the catch below handles that.
            string name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";

            if (string.IsNullOrWhiteSpace(name))
            {
                await SendCustomHEventResult(clientId, false, "Event name is required");
                return;
            }

            // Custom events are stored per aircraft title taken from the last SimConnect identity,
            // so without a loaded aircraft there is no set to edit.
            string aircraftTitle = SimConnectService.Instance.LastIdentity?.Title ?? "";
            if (string.IsNullOrWhiteSpace(aircraftTitle))
            {
                await SendCustomHEventResult(clientId, false, "No aircraft loaded");
                return;
            }

            // The match ignores case and removes every entry with that name. With stored names
            // "Gear" and "gear" and a request for "GEAR", both go and removed is 2.
            var allCustom = CustomHEventStore.LoadForAircraft(aircraftTitle);
            int removed = allCustom.RemoveAll(e =>
                e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            // The file is rewritten only when something was removed. In both branches the handler
            // then falls through to send the refreshed list, so the client gets a result message
            // followed by the current list.
            if (removed > 0)
            {
                CustomHEventStore.SaveForAircraft(aircraftTitle, allCustom);
                // Forces the unified catalog cache to reload, so the deleted event stops appearing
                // in catalog lookups.
                Services.Caching.SimConnectUnifiedCatalogCache.Instance.ForceReload();
                await SendCustomHEventResult(clientId, true, $"Deleted H:{name}");
            }
            else
            {
                await SendCustomHEventResult(clientId, false, "Event not found");
            }

            // Refresh the list
            await HandleGetCustomHEvents(clientId);
        }
        catch (Exception ex)
        {
            // On an exception, the list refresh is skipped and only the failure result is sent.
            _log?.LogError(MODULE_ID, "SDPS-E603", $"Delete custom H event error: {ex.Message}", ex);
            await SendCustomHEventResult(clientId, false, ex.Message);
        }
    }

    /// <summary>
    /// Sends a {type: "customHEventResult", success, message} reply. It is dropped silently if the
    /// client has gone or its socket is not open, and every exception is swallowed, so a failed
    /// reply never reaches the caller.
    /// </summary>
    private async Task SendCustomHEventResult(string clientId, bool success, string message)
    {
        try
        {
            var resultMsg = JsonSerializer.Serialize(new
            {
                type = "customHEventResult",
                success,
                message
            });

            // The client is looked up by id, and the send is attempted only while its socket
            // reports Open.
            if (_clients.TryGetValue(clientId, out var client) && client.State == WebSocketState.Open)
            {
                var bytes = Encoding.UTF8.GetBytes(resultMsg);
                await RawSendAsync(client, bytes);
            }
        }
        catch { }
    }

    #endregion

    #region DCS Command Action Handlers

    /// <summary>
    /// Sends a DCS command on a Stream Deck key press: either an iCommand
    /// (commandId format "ICMD:&lt;iCommandId&gt;") or a command of the selected aircraft.
    /// </summary>
    private void HandleDcsCommandKeyDown(JsonElement root)
    {
        // A missing aircraftId or commandId becomes an empty string, so the empty checks below
        // catch both absent and null values.
        string aircraftId = root.TryGetProperty("aircraftId", out var af)
            ? af.GetString() ?? "" : "";
        string commandId = root.TryGetProperty("commandId", out var ci)
            ? ci.GetString() ?? "" : "";
        // pressValue is used only when it is a JSON number, narrowed from double to float. Any
        // other kind leaves it null, and the null is passed on unchanged to the send calls.
        float? pressValue = root.TryGetProperty("pressValue", out var pv) && pv.ValueKind == JsonValueKind.Number
            ? (float)pv.GetDouble() : (float?)null;

        var dcs = DcsControlService.Instance;
        // A press while DCS is not connected is logged and dropped, not queued.
        if (!dcs.IsConnected)
        {
            _log?.LogWarning(MODULE_ID, "SDPS-DCS03",
                "DCS key pressed but HangarControl is not connected to DCS - check the DCS export script is installed and a mission is running");
            return;
        }
        if (string.IsNullOrEmpty(commandId))
        {
            _log?.LogWarning(MODULE_ID, "SDPS-DCS04",
                "DCS key pressed but no command is selected on this key - open the key settings in the Stream Deck app and pick an aircraft and a command");
            return;
        }

        // iCommand path (commandId format: "ICMD:<iCommandId>")
        if (commandId.StartsWith("ICMD:", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix check ignores case, so "ICMD:1234" and "icmd:1234" both give "1234" after
            // the five-character prefix is removed.
            string iCommandId = commandId.Substring("ICMD:".Length);
            // The log uses GetValueOrDefault, so a press with no value is shown as val=0 even
            // though null was sent.
            dcs.SendICommand(iCommandId, pressValue);
            _log?.LogVerbose(MODULE_ID, "SDPS-DCS01",
                $"DCS iCommand keyDown: {iCommandId} val={pressValue.GetValueOrDefault()}");
            return;
        }

        // An aircraft id is needed only for library commands, so it is checked after the iCommand
        // path has returned.
        if (string.IsNullOrEmpty(aircraftId))
        {
            _log?.LogWarning(MODULE_ID, "SDPS-DCS05",
                $"DCS key pressed with command '{commandId}' but no aircraft is selected on this key");
            return;
        }
        // Sends the command identified by aircraftId and commandId, passing on the possibly null
        // press value.
        SendDcsById(aircraftId, commandId, pressValue);
        _log?.LogVerbose(MODULE_ID, "SDPS-DCS01",
            $"DCS keyDown: {aircraftId}/{commandId} val={pressValue}");
    }

    /// <summary>
    /// Releases a momentary DCS command when its Stream Deck key is released.
    /// iCommands are released through the given release iCommand or the pressed iCommand itself;
    /// library commands send their ReleaseCommandCode (or CommandCode) with the release value.
    /// </summary>
    private void HandleDcsCommandKeyUp(JsonElement root)
    {
        string aircraftId = root.TryGetProperty("aircraftId", out var af)
            ? af.GetString() ?? "" : "";
        string commandId = root.TryGetProperty("commandId", out var ci)
            ? ci.GetString() ?? "" : "";

        var dcs = DcsControlService.Instance;
        // Unlike key-down, a release without a connection or a command id is ignored without a
        // warning.
        if (!dcs.IsConnected || string.IsNullOrEmpty(commandId)) return;

        // An explicit "releaseCommandId" names the iCommand to send on release.
        if (commandId.StartsWith("ICMD:", StringComparison.OrdinalIgnoreCase))
        {
            // A releaseCommandId counts only if it also carries the ICMD: prefix. Otherwise
            // control falls through to releasing the pressed iCommand.
            string releaseCmd = root.TryGetProperty("releaseCommandId", out var rci)
                ? rci.GetString() ?? "" : "";
            if (!string.IsNullOrEmpty(releaseCmd) &&
                releaseCmd.StartsWith("ICMD:", StringComparison.OrdinalIgnoreCase))
            {
                string iId = releaseCmd.Substring("ICMD:".Length);
                // The release iCommand is sent with a null value.
                dcs.SendICommand(iId, null);
                _log?.LogVerbose(MODULE_ID, "SDPS-DCS02",
                    $"DCS iCommand keyUp: {iId}");
                return;
            }
            // Without explicit release info, release the pressed iCommand itself.
            dcs.SendICommandRelease(commandId.Substring("ICMD:".Length));
            return;
        }

        // Library releases need the aircraft id. Without it the release is dropped silently.
        if (string.IsNullOrEmpty(aircraftId)) return;

        // isUniversal reports that the command came from the universal catalog, and those releases
        // go through SendDcsRelease instead of the device send below.
        var command = LookupDcsCommand(aircraftId, commandId, out bool isUniversal);
        if (command == null)
        {
            // Unknown command id (library / plugin version mismatch)
            _log?.LogWarning(MODULE_ID, "SDPS-DCS06",
                $"DCS key released but command '{commandId}' was not found in the '{aircraftId}' library - the switch may stay held");
            return;
        }
        if (isUniversal)
        {
            // The true argument marks the command as universal, and no explicit release value is
            // passed.
            SendDcsRelease(aircraftId, commandId, command, true, null);
            _log?.LogVerbose(MODULE_ID, "SDPS-DCS02",
                $"DCS keyUp (universal): {commandId} releaseCode={command.ReleaseCommandCode}");
            return;
        }
        // Relative rotary knobs emit +/-1 steps per key DOWN only, so they get no release.
        if (command.IsRelativeKnob())
        {
            // Sending a release for a relative knob would add an extra step, so nothing is sent.
            _log?.LogVerbose(MODULE_ID, "SDPS-DCS02",
                $"DCS keyUp: {aircraftId}/{commandId} relative knob, no release");
            return;
        }
        // A ReleaseCommandCode of 0 means the command has no separate release code. A button with
        // CommandCode 3001, ReleaseCommandCode 0 and ReleaseValue 0 therefore sends 3001 with
        // value 0 on release.
        if (command.ReleaseCommandCode != 0)
            DcsControlService.Instance.SendCommand(command.DeviceId, command.ReleaseCommandCode,
                command.ReleaseValue);
        else
            DcsControlService.Instance.SendCommand(command.DeviceId, command.CommandCode,
                command.ReleaseValue);
        // The log covers both branches above and shows the release value that was sent.
        _log?.LogVerbose(MODULE_ID, "SDPS-DCS02",
            $"DCS keyUp: {aircraftId}/{commandId} releaseVal={command.ReleaseValue}");
    }

    #endregion

    #region DCS Control Discovery Handlers

    /// <summary>
    /// Returns the list of supported DCS aircraft (for populating the Aircraft PI dropdown).
    /// </summary>
    private async Task HandleGetDcsAircraftList(string clientId, JsonElement root)
    {
        try
        {
            // The context is echoed back unchanged so the plugin can match the reply to the key or
            // inspector that asked for it.
            string? context = root.TryGetProperty("context", out var cx) ? cx.GetString() : null;
            var lib = AircraftLibraryService.Instance;
            // The library is loaded before any query, which lets these handlers run before
            // anything else has touched it.
            lib.EnsureLoaded();

            // Only the id and the display name are sent, which is all the dropdown needs.
            var list = lib.GetAllAircraft()
                .Select(a => new { aircraftId = a.AircraftId, displayName = a.DisplayName })
                .ToList();

            var json = JsonSerializer.Serialize(new
            {
                type = "dcsAircraftList",
                context,
                aircraft = list
            });

            if (_clients.TryGetValue(clientId, out var client) && client.State == WebSocketState.Open)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                await RawSendAsync(client, bytes);
            }
        }
        catch (Exception ex)
        {
            // On an exception no reply is sent, so the requesting dropdown receives nothing.
            _log?.LogError(MODULE_ID, "SDPS-E700", $"GetDcsAircraftList error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Returns the command catalog for a given aircraft (for the Command PI dropdown).
    /// Optional 'search' and 'category' filters narrow the list.
    /// </summary>
    private async Task HandleGetDcsCommandCatalog(string clientId, JsonElement root)
    {
        try
        {
            string? context = root.TryGetProperty("context", out var cx) ? cx.GetString() : null;
            string aircraftId = root.TryGetProperty("aircraftId", out var af)
                ? af.GetString() ?? "" : "";
            string search = root.TryGetProperty("search", out var s)
                ? s.GetString() ?? "" : "";
            string category = root.TryGetProperty("category", out var c)
                ? c.GetString() ?? "" : "";

            var lib = AircraftLibraryService.Instance;
            lib.EnsureLoaded();

            // The universal aircraft id, compared without case, switches to the universal command
            // set. The search text is not applied to that set.
            IEnumerable<DcsCommand> cmds = string.Equals(aircraftId, UNIVERSAL_DCS_AIRCRAFT,
                    StringComparison.OrdinalIgnoreCase)
                ? AircraftLibraryService.GetUniversalCommands()
                : lib.SearchCommands(aircraftId, search);
            // The universal catalog is not filtered by category.
            if (!string.IsNullOrEmpty(category) &&
                !string.Equals(aircraftId, UNIVERSAL_DCS_AIRCRAFT, StringComparison.OrdinalIgnoreCase))
                cmds = cmds.Where(c => c.Category.Equals(category, StringComparison.OrdinalIgnoreCase));

            // Each entry carries its press and release values so the inspector can show them.
            // Values for a specific key are sent at key-down separately.
            var list = cmds
                .Select(c => new
                {
                    id = c.Id,
                    displayName = c.DisplayName,
                    category = c.Category,
                    controlType = c.ControlType,
                    pressValue = c.PressValue,
                    releaseValue = c.ReleaseValue
                })
                .ToList();

            var json = JsonSerializer.Serialize(new
            {
                type = "dcsCommandCatalog",
                context,
                aircraftId,
                commands = list
            });

            if (_clients.TryGetValue(clientId, out var client) && client.State == WebSocketState.Open)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                await RawSendAsync(client, bytes);
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "SDPS-E701", $"GetDcsCommandCatalog error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Builds the axis list for an aircraft the same way as the command catalog, with the same
    /// universal switch, search and category rules. Each entry carries only id, display name and
    /// category, and the reply type is "dcsAxisCatalog".
    /// </summary>
    private async Task HandleGetDcsAxisCatalog(string clientId, JsonElement root)
    {
        try
        {
            string? context = root.TryGetProperty("context", out var cx) ? cx.GetString() : null;
            string aircraftId = root.TryGetProperty("aircraftId", out var af)
                ? af.GetString() ?? "" : "";
            string search = root.TryGetProperty("search", out var s)
                ? s.GetString() ?? "" : "";
            string category = root.TryGetProperty("category", out var c)
                ? c.GetString() ?? "" : "";

            var lib = AircraftLibraryService.Instance;
            lib.EnsureLoaded();

            // The universal id returns the universal axes without applying the search text.
            IEnumerable<DcsAxis> list = string.Equals(aircraftId, UNIVERSAL_DCS_AIRCRAFT,
                    StringComparison.OrdinalIgnoreCase)
                ? AircraftLibraryService.GetUniversalAxes()
                : lib.SearchAxes(aircraftId, search);
            if (!string.IsNullOrEmpty(category) &&
                !string.Equals(aircraftId, UNIVERSAL_DCS_AIRCRAFT, StringComparison.OrdinalIgnoreCase))
                list = list.Where(a => a.Category.Equals(category, StringComparison.OrdinalIgnoreCase));

            var axes = list.Select(a => new
            {
                id = a.Id,
                displayName = a.DisplayName,
                category = a.Category
            }).ToList();

            var json = JsonSerializer.Serialize(new
            {
                type = "dcsAxisCatalog",
                context,
                aircraftId,
                axes
            });

            if (_clients.TryGetValue(clientId, out var client) && client.State == WebSocketState.Open)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                await RawSendAsync(client, bytes);
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "SDPS-E702", $"GetDcsAxisCatalog error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Replies with the category names of an aircraft's commands. For the universal aircraft the
    /// reply is the fixed list "Universal (LoSet)".
    /// </summary>
    private async Task HandleGetDcsCommandCategories(string clientId, JsonElement root)
    {
        try
        {
            string? context = root.TryGetProperty("context", out var cx) ? cx.GetString() : null;
            string aircraftId = root.TryGetProperty("aircraftId", out var af)
                ? af.GetString() ?? "" : "";

            var lib = AircraftLibraryService.Instance;
            lib.EnsureLoaded();
            // The fixed universal category matches the catalog handler, which ignores any category
            // filter for the universal set.
            IEnumerable<string> cats = string.Equals(aircraftId, UNIVERSAL_DCS_AIRCRAFT,
                    StringComparison.OrdinalIgnoreCase)
                ? new[] { "Universal (LoSet)" }
                : lib.GetCategories(aircraftId);

            var json = JsonSerializer.Serialize(new
            {
                type = "dcsCommandCategories",
                context,
                aircraftId,
                categories = cats.ToList()
            });

            if (_clients.TryGetValue(clientId, out var client) && client.State == WebSocketState.Open)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                await RawSendAsync(client, bytes);
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "SDPS-E703", $"GetDcsCommandCategories error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The axis version of the category reply, using GetAxisCategories and the same fixed universal
    /// entry.
    /// </summary>
    private async Task HandleGetDcsAxisCategories(string clientId, JsonElement root)
    {
        try
        {
            string? context = root.TryGetProperty("context", out var cx) ? cx.GetString() : null;
            string aircraftId = root.TryGetProperty("aircraftId", out var af)
                ? af.GetString() ?? "" : "";

            var lib = AircraftLibraryService.Instance;
            lib.EnsureLoaded();
            IEnumerable<string> cats = string.Equals(aircraftId, UNIVERSAL_DCS_AIRCRAFT,
                    StringComparison.OrdinalIgnoreCase)
                ? new[] { "Universal (LoSet)" }
                : lib.GetAxisCategories(aircraftId);

            var json = JsonSerializer.Serialize(new
            {
                type = "dcsAxisCategories",
                context,
                aircraftId,
                categories = cats.ToList()
            });

            if (_clients.TryGetValue(clientId, out var client) && client.State == WebSocketState.Open)
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                await RawSendAsync(client, bytes);
            }
        }
        catch (Exception ex)
        {
            _log?.LogError(MODULE_ID, "SDPS-E704", $"GetDcsAxisCategories error: {ex.Message}", ex);
        }
    }

    #endregion

    #region Icon Handlers

    /// <summary>
    /// Renders a library icon to PNG and replies with it as a base64 data URL, tagged with the icon
    /// id and context.
    /// </summary>
    private async Task HandleGetIcon(string clientId, JsonElement root)
    {
        string? iconId = root.TryGetProperty("iconId", out var ii) ? ii.GetString() : null;
        string? context = root.TryGetProperty("context", out var cx) ? cx.GetString() : null;
        // The size defaults to 144 when it is absent, and showState is false unless it is present
        // and true.
        int size = root.TryGetProperty("size", out var sz) ? sz.GetInt32() : 144;
        bool showState = root.TryGetProperty("showState", out var ss) && ss.GetBoolean();
        // The on and off labels are used only when they are JSON strings. Any other kind leaves
        // them null.
        string? onText = root.TryGetProperty("onText", out var on) && on.ValueKind == JsonValueKind.String ? on.GetString() : null;
        string? offText = root.TryGetProperty("offText", out var off) && off.ValueKind == JsonValueKind.String ? off.GetString() : null;

        // A request without an icon id gets no reply.
        if (string.IsNullOrEmpty(iconId)) return;

        try
        {
            // Renders a white icon on a fully transparent background at the requested size, with
            // the optional state indicator and the on and off labels.
            var options = new IconRenderOptions
            {
                Size = size,
                ShowStateIndicator = showState,
                BackgroundColor = "#00000000",
                IconColor = "#ffffff",
                OnText = onText,
                OffText = offText
            };

            var iconData = IconLibrary.Instance.RenderIcon(iconId, options);
            // The data URL prefix lets the plugin use the string directly as an image source.
            var dataUrl = "data:image/png;base64," + Convert.ToBase64String(iconData);

            var response = JsonSerializer.Serialize(new
            {
                type = "iconData",
                context,
                iconId,
                data = dataUrl
            });

            if (_clients.TryGetValue(clientId, out var client) && client.State == WebSocketState.Open)
            {
                var bytes = Encoding.UTF8.GetBytes(response);
                await RawSendAsync(client, bytes);
            }
        }
        catch (Exception ex)
        {
            // On a render or send failure the error is logged and the client receives no icon.
            _log?.LogError(MODULE_ID, "SDPS-E300", $"Get icon error: {ex.Message}", ex);
        }
    }

    #endregion
}
