using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace HangarControl.Services.Voice;

/// <summary>
/// Asks a language model which command a phrase that matched nothing meant. The model sees the
/// commands as a numbered list and answers with numbers. Anthropic's Messages API or any
/// OpenAI-style chat endpoint; the address, model, key and time budget are settings. Commands
/// about gear, ejecting, jettisoning or weapons are never run from a guess: a pick of one is
/// reported in Blocked instead.
/// </summary>
public static class VoiceAiAssist
{
    public const string AnthropicEndpoint = "https://api.anthropic.com/v1/messages";
    public const string AnthropicModel = "claude-haiku-5-5";
    public const string OpenAiEndpoint = "http://localhost:11434/v1/chat/completions";
    public const string OpenAiModel = "llama3.2";

    private static readonly HttpClient s_http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private static readonly string[] s_neverGuessed =
        { "gear", "eject", "ejection", "jettison", "weapon", "weapons", "arm", "fire", "launch", "bomb", "missile" };

    /// <summary>One command the model may pick, by its index.</summary>
    public sealed record Command(int Index, string Phrase);

    /// <summary>
    /// Ids: what to run. Error: why the model could not be asked, or null. Blocked: phrases the
    /// model picked that only run when said. Reply: what the model said. Sent: how many commands
    /// it was shown.
    /// </summary>
    public sealed record Result(List<int> Ids, string? Error, TimeSpan Elapsed, List<string> Blocked, string? Reply, int Sent);

    /// <summary>Enabled, live commands with a phrase. Value commands need their number said, so they are left out.</summary>
    public static List<Command> CommandsFrom(IEnumerable<VoiceCommandStore.VoiceCommand> commands) =>
        (commands ?? Enumerable.Empty<VoiceCommandStore.VoiceCommand>())
            .Where(c => c.Enabled && !c.Cleared && c.Value == null && !string.IsNullOrWhiteSpace(c.Phrase))
            .Select(c => new Command(c.Index, c.Phrase))
            .ToList();

    public static async Task<Result> PickAsync(string heard, List<Command> commands, VoiceSettings settings, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        if (string.IsNullOrWhiteSpace(heard) || commands.Count == 0)
            return new Result(new List<int>(), null, sw.Elapsed, new List<string>(), null, 0);

        var list = new StringBuilder();
        foreach (var c in commands) list.Append(c.Index).Append(": ").AppendLine(c.Phrase);
        string system = "You map a pilot's spoken request to cockpit voice commands. Reply with only the numbers of the "
                        + "commands meant, separated by commas, in the order to run them, or NONE when no command fits.";
        string user = "Commands:\n" + list + "\nThe pilot said: \"" + heard.Trim() + "\"";

        var (reply, error) = await AskAsync(settings, system, user, ct).ConfigureAwait(false);
        sw.Stop();
        if (error != null)
            return new Result(new List<int>(), error, sw.Elapsed, new List<string>(), reply, commands.Count);

        var byIndex = commands.GroupBy(c => c.Index).ToDictionary(g => g.Key, g => g.First());
        var ids = new List<int>();
        var blocked = new List<string>();
        foreach (Match m in Regex.Matches(reply ?? "", @"\d+"))
        {
            if (!int.TryParse(m.Value, out int id) || !byIndex.TryGetValue(id, out var cmd) || ids.Contains(id)) continue;
            if (NeverGuessed(cmd.Phrase)) { if (!blocked.Contains(cmd.Phrase)) blocked.Add(cmd.Phrase); }
            else ids.Add(id);
        }
        return new Result(ids, null, sw.Elapsed, blocked, reply, commands.Count);
    }

    /// <summary>A tiny request: null when the endpoint answers, else why not.</summary>
    public static async Task<(string? Error, TimeSpan Elapsed)> TestAsync(VoiceSettings settings)
    {
        var sw = Stopwatch.StartNew();
        var (_, error) = await AskAsync(settings, "Reply with OK.", "Say OK.", CancellationToken.None).ConfigureAwait(false);
        return (error, sw.Elapsed);
    }

    private static bool NeverGuessed(string phrase) =>
        phrase.Split(new[] { ' ', '-', '_', '/', '[', ']', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
              .Any(w => s_neverGuessed.Contains(w.ToLowerInvariant()));

    private static async Task<(string? Reply, string? Error)> AskAsync(VoiceSettings settings, string system, string user, CancellationToken ct)
    {
        bool anthropic = settings.AiProvider == VoiceAiProvider.Anthropic;
        string endpoint = settings.AiEndpoint ?? (anthropic ? AnthropicEndpoint : OpenAiEndpoint);
        string model = settings.AiModel ?? (anthropic ? AnthropicModel : OpenAiModel);
        string? key = GetApiKey(settings);

        JsonObject body = anthropic
            ? new JsonObject
            {
                ["model"] = model,
                ["max_tokens"] = 50,
                ["system"] = system,
                ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = user }),
            }
            : new JsonObject
            {
                ["model"] = model,
                ["max_tokens"] = 50,
                ["temperature"] = 0,
                ["messages"] = new JsonArray(
                    new JsonObject { ["role"] = "system", ["content"] = system },
                    new JsonObject { ["role"] = "user", ["content"] = user }),
            };

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (anthropic)
        {
            if (!string.IsNullOrEmpty(key)) request.Headers.Add("x-api-key", key);
            request.Headers.Add("anthropic-version", "2023-06-01");
        }
        else if (!string.IsNullOrEmpty(key))
        {
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + key);
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Math.Clamp(settings.AiTimeoutMs, 1000, 30000));
        try
        {
            using var response = await s_http.SendAsync(request, cts.Token).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (null, $"{(int)response.StatusCode} {response.ReasonPhrase}");
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            string? reply = anthropic
                ? root.GetProperty("content").EnumerateArray()
                      .Where(p => p.TryGetProperty("text", out _)).Select(p => p.GetProperty("text").GetString()).FirstOrDefault()
                : root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
            return (reply ?? "", null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, "no answer in time");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>Stores the key encrypted for this Windows user; an empty key clears it.</summary>
    public static void SetApiKey(VoiceSettings settings, string? key)
    {
        settings.AiApiKeyProtected = string.IsNullOrEmpty(key)
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>The stored key, or null when none is set or it can't be read by this user.</summary>
    public static string? GetApiKey(VoiceSettings settings)
    {
        if (string.IsNullOrEmpty(settings.AiApiKeyProtected)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(settings.AiApiKeyProtected), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
