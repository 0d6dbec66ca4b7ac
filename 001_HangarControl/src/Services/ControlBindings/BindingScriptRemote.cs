/*
 * Lets a second launch of the program, started with a --script-* switch, hand a binding-script
 * command to the already running instance and print the answer as a console tool would. On the
 * client side, TryRunClient parses the arguments and reads the script file. Send then writes a
 * JSON Request to a per-user named pipe and waits for the JSON Response, and Finish writes the
 * report to a file and to stdout and returns the exit code. On the server side, StartServer starts
 * the ServeAsync loop, which takes one connection at a time. HandleAsync then resolves the
 * profile, scans and checks the script, asks for consent, and applies or undoes on the WPF
 * dispatcher. Both sides frame messages with WriteMessage and ReadMessage: a 4-byte length, then
 * the UTF-8 JSON body.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using HangarControl.Diagnostics;
using HangarControl.Services.Caching;
using HangarControl.Views.ControlBindings;

namespace HangarControl.Services.ControlBindings;

/// <summary>
/// Uruchamianie skryptów bindingów z zewnątrz przez wiersz poleceń
/// (<c>HangarControl.exe --script-check|--script-apply|--script-guide|--script-undo …</c>).
/// Działający program słucha na potoku <see cref="PipeName"/>, a klient wysyła mu polecenie.
/// </summary>
public static class BindingScriptRemote
{
    private const string MODULE_ID = "BindingScriptRemote";

    /// <summary>Największa wiadomość na potoku; wszystko ponad to to błąd albo próba zalewu.</summary>
    private const int MaxMessageBytes = 16 * 1024 * 1024;

    /// <summary>Kody wyjścia — publiczny kontrakt dla skryptów powłoki i plików wsadowych.</summary>
    public const int ExitOk = 0;
    /// <summary>
    /// Returned when the check finds Error rows, when apply writes fewer bindings than planned,
    /// when undo fails, or when the server throws while handling a request.
    /// </summary>
    public const int ExitProblems = 1;
    /// <summary>
    /// Used for a missing script path or file, an unreadable request, a profile that can't be
    /// resolved, an empty script and an unknown command.
    /// </summary>
    public const int ExitUsage = 2;
    /// <summary>
    /// Set by the client when it gets no connection, times out, gets an empty or broken reply, or
    /// throws while talking over the pipe.
    /// </summary>
    public const int ExitNoHc = 3;
    /// <summary>
    /// Returned only when the consent window's answer is No.
    /// </summary>
    public const int ExitDeclined = 4;

    /// <summary>
    /// Non-null while the server loop is running; StartServer uses it to avoid a second loop, and
    /// StopServer clears it so the server can be started again.
    /// </summary>
    private static CancellationTokenSource? s_cts;

    /// <summary>
    /// Shared by both ends; Request and Response are written with their C# property names, and
    /// reading ignores case so the names still match if the casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The Windows user name is part of the pipe name, so each user's instance gets its own pipe,
    /// on top of the CurrentUserOnly option used at both ends.
    /// </summary>
    private static string PipeName => "HangarControl.BindingScripts." + Environment.UserName;

    /// <summary>
    /// Returns false when no --script-* switch is present, so the caller can go on with normal
    /// startup; true means the run was handled as a client and exitCode holds the code to exit
    /// with. Unknown arguments are skipped, and a repeated switch overwrites the earlier value.
    /// </summary>
    public static bool TryRunClient(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args == null || args.Length == 0) return false;

        string? command = null;
        string? scriptPath = null;
        string? profile = null;
        string? report = null;

        // NextArg moves i past a switch's value; for example ["--script-check", "a.json",
        // "--profile", "P"] gives command check, scriptPath a.json and profile P. A switch in last
        // place gets null.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--script-check": command = "check"; scriptPath = NextArg(args, ref i); break;
                case "--script-apply": command = "apply"; scriptPath = NextArg(args, ref i); break;
                case "--script-guide": command = "guide"; scriptPath = NextArg(args, ref i); break;
                // Undo takes no value, so an argument after it is read as the next switch.
                case "--script-undo": command = "undo"; break;
                case "--profile": profile = NextArg(args, ref i); break;
                case "--report": report = NextArg(args, ref i); break;
            }
        }
        if (command == null) return false;

        try
        {
            // Guide needs a path too, because the path names the file the guide is written to.
            if (command != "undo" && string.IsNullOrWhiteSpace(scriptPath))
            {
                exitCode = Finish(ExitUsage, Usage(), report);
                return true;
            }

            var req = new Request { Command = command, Profile = profile };
            if (command is "check" or "apply")
            {
                // The path is resolved against the client's current directory; the server gets
                // only the file's contents and name, never the path.
                var full = Path.GetFullPath(scriptPath!);
                if (!File.Exists(full))
                {
                    exitCode = Finish(ExitUsage, "There's no script file at " + full + ".", report);
                    return true;
                }
                req.Script = File.ReadAllText(full);
                req.ScriptName = Path.GetFileName(full);
                // The default report sits next to the script: C:\s\a.json gives C:\s\a.report.txt.
                // Guide and undo write a report file only when --report is given.
                report ??= Path.Combine(Path.GetDirectoryName(full) ?? ".",
                    Path.GetFileNameWithoutExtension(full) + ".report.txt");
            }

            // Apply gets longer because the server may wait for someone at the PC to answer the
            // consent window before it writes.
            var scriptTimeout = command == "apply" ? TimeSpan.FromMinutes(10) : TimeSpan.FromMinutes(3);
            var resp = Send(req, scriptTimeout);

            // Null covers three cases: no pipe within 3 seconds, no reply within the timeout, or a
            // pipe closed before a whole message arrived.
            if (resp == null)
            {
                exitCode = Finish(ExitNoHc,
                    "HangarControl isn't running, or didn't answer. Start HangarControl, then run this again.", report);
                return true;
            }

            // The server returns the guide as text, and the client writes it to the path given
            // after --script-guide as UTF-8 without a BOM, creating the folder first if needed.
            if (command == "guide" && resp.Guide != null)
            {
                var guidePath = Path.GetFullPath(scriptPath!);
                var dir = Path.GetDirectoryName(guidePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(guidePath, resp.Guide, new UTF8Encoding(false));
                resp.Report = (resp.Report.Length > 0 ? resp.Report + Environment.NewLine : "") + "Guide saved to " + guidePath;
            }
            exitCode = Finish(resp.ExitCode, resp.Report, report);
        }
        catch (Exception ex)
        {
            // Errors such as an unreadable script file or a reply that isn't valid JSON all end
            // with ExitNoHc.
            exitCode = Finish(ExitNoHc, "Couldn't talk to HangarControl: " + ex.Message, report);
        }
        return true;
    }

    /// <summary>
    /// Doesn't check whether the next argument is itself a switch: "--script-check --profile" takes
    /// "--profile" as the script path.
    /// </summary>
    private static string? NextArg(string[] args, ref int i)
    {
        if (i + 1 >= args.Length) return null;
        i++;
        return args[i];
    }

    private static string Usage()
        => "Usage:\n  HangarControl.exe --script-guide  guide.md     [--profile \"name\"]\n  HangarControl.exe --script-check  script.json  [--profile \"name\"] [--report out.txt]\n  HangarControl.exe --script-apply  script.json  [--profile \"name\"] [--report out.txt]\n  HangarControl.exe --script-undo                [--profile \"name\"] [--report out.txt]\nWithout --profile the active profile is used. HangarControl must be running.";

    // --- klient ----------------------------------------------------------

    private sealed class Request
    {
        public string Command { get; set; } = "";
        public string? Profile { get; set; }
        public string? Script { get; set; }
        public string? ScriptName { get; set; }
    }

    private sealed class Response
    {
        public int ExitCode { get; set; }
        public string Report { get; set; } = "";
        public string? Guide { get; set; }
    }

    /// <summary>
    /// Connects within 3000 ms or returns null, sends the request, then waits at most the given
    /// timeout for the reply. The token passed to Task.Run only keeps the read from starting once
    /// it has expired; the wait itself is bounded by Wait(timeout).
    /// </summary>
    private static Response? Send(Request req, TimeSpan timeout)
    {
        using var pipe = new NamedPipeClientStream(".", PipeName,
            PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        try { pipe.Connect(3000); }
        catch (TimeoutException) { return null; }
        catch (IOException) { return null; } // inny użytkownik / potok zajęty

        WriteMessage(pipe, JsonSerializer.SerializeToUtf8Bytes(req, s_json));

        using var cts = new CancellationTokenSource(timeout);
        var readTask = Task.Run(() => ReadMessage(pipe), cts.Token);
        // On timeout the method returns null, and the using declaration disposes the pipe.
        if (!readTask.Wait(timeout)) return null;
        var body = readTask.Result;
        // Body is null when the server closed the pipe early or sent a length outside
        // 0..MaxMessageBytes.
        return body == null ? null : JsonSerializer.Deserialize<Response>(body, s_json);
    }

    /// <summary>Widoczny wynik na konsoli + (opcjonalnie) plik raportu z tym samym.</summary>
    private static int Finish(int code, string report, string? reportPath)
    {
        // Trailing whitespace is trimmed and one newline is added, so the file and the console get
        // the same text.
        var text = report.TrimEnd() + Environment.NewLine;
        if (!string.IsNullOrWhiteSpace(reportPath))
        {
            try { File.WriteAllText(Path.GetFullPath(reportPath!), text,
                new UTF8Encoding(false)); }
            catch { /* plik raportu nie może zabić wyniku */ }
        }
        try
        {
            // GetStdHandle gives 0 or -1 (INVALID_HANDLE_VALUE) when the process has no stdout,
            // for example a windowed app started from cmd. In that case the process attaches to
            // the parent's console so the text shows there; redirected output already has a valid
            // handle and is left alone.
            nint handle = GetStdHandle(StdOutputHandle);
            if (handle == IntPtr.Zero || handle == new IntPtr(-1)) AttachConsole(AttachParentProcess);
            var o = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            // Disposing the writer also closes the stdout stream it wraps, and console errors are
            // swallowed so the exit code is still returned.
            using (o) o.Write(text);
        }
        catch
        {
        }
        return code;
    }

    /// <summary>
    /// A second call while the loop runs does nothing. The token is copied before Task.Run, so
    /// setting s_cts to null in StopServer doesn't affect the running loop.
    /// </summary>
    public static void StartServer()
    {
        if (s_cts != null) return;
        s_cts = new CancellationTokenSource();
        var token = s_cts.Token;
        _ = Task.Run(() => ServeAsync(token));
    }

    /// <summary>
    /// Cancelling ends WaitForConnectionAsync or the retry delay; a request already being handled
    /// runs to its end, and the loop exits at its next check.
    /// </summary>
    public static void StopServer()
    {
        try { s_cts?.Cancel(); } catch { }
        s_cts = null;
    }

    /// <summary>
    /// Creates one pipe instance per connection with a limit of one instance, so requests are
    /// served one after another. While a request is being handled no instance is free, so another
    /// client's 3-second Connect can time out. If the pipe can't be created, for example because
    /// another process already holds that name, the loop logs, waits 2 seconds and tries again.
    /// </summary>
    private static async Task ServeAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            Response response;
            try
            {
                using var server = new NamedPipeServerStream(PipeName,
                    PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);

                try
                {
                    var body = ReadMessage(server);
                    var req = body == null ? null
                        : JsonSerializer.Deserialize<Request>(body, s_json);
                    // Req is null when the frame was missing or too long, or when the JSON was the
                    // literal null.
                    response = req == null
                        ? new Response { ExitCode = ExitUsage, Report = "The request couldn't be read." }
                        : await HandleAsync(req).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    App.Logger?.LogWarning(MODULE_ID, "BSR-W001",
                        $"Script command failed: {ex.Message}");
                    response = new Response { ExitCode = ExitProblems,
                        Report = "HangarControl couldn't run that: " + ex.Message };
                }
                // A reply is sent for errors as well, so the client gets an exit code and report
                // instead of a timeout unless the pipe is gone.
                try { WriteMessage(server, JsonSerializer.SerializeToUtf8Bytes(response, s_json)); }
                catch { /* klient mógł się rozłączyć — nic z tym nie zrobimy */ }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                App.Logger?.LogVerbose(MODULE_ID, "BSR-W002", $"Script pipe: {ex.Message}");
                // The delay keeps a repeating failure from spinning the loop; cancellation during
                // the delay exits it.
                try { await Task.Delay(2000, token).ConfigureAwait(false); }
                catch { break; }
            }
        }
    }

    // --- wnioski z zewnątrz ----------------------------------------------

    private static async Task<Response> HandleAsync(Request req)
    {
        // Request.Command defaults to "", so null gets here only if the JSON set it to null
        // explicitly.
        var cmd = (req.Command ?? "").Trim().ToLowerInvariant();

        if (!TryResolveProfile(req.Profile, out var profileId, out var profileName, out var why))
            return new Response { ExitCode = ExitUsage, Report = why };

        App.Logger?.LogInfo(MODULE_ID, "BSR-101",
            $"Script command '{cmd}' for profile '{profileName}'" +
            (string.IsNullOrEmpty(req.ScriptName) ? "" : " (" + req.ScriptName + ")"));

        var head = "Profile: " + profileName;

        switch (cmd)
        {
            case "guide":
            {
                var ctx = await Task.Run(() => BindingScriptService.ScanProfile(profileId)).ConfigureAwait(false);
                BindingScriptService.AircraftNames? names = null;
                // Aircraft names are fetched only for the msfs sim; TryAircraftNamesAsync gives
                // null after 8 seconds, and the scan goes on without them.
                if (ctx.Sim == "msfs") names = await TryAircraftNamesAsync().ConfigureAwait(false);
                // Any sim other than xplane or dcs, msfs included, gets the MSFS events list.
                var extra = ctx.Sim switch
                {
                    "xplane" => BindingScriptService.ExtraList.XPlane,
                    "dcs" => BindingScriptService.ExtraList.Dcs,
                    _ => BindingScriptService.ExtraList.MsfsEvents,
                };
                var guide = await Task.Run(() => BindingScriptService.BuildGuide(ctx, names, extra, null))
                    .ConfigureAwait(false);
                return new Response { ExitCode = ExitOk, Report = head, Guide = guide };
            }

            case "check":
            case "apply":
            {
                if (string.IsNullOrWhiteSpace(req.Script))
                    return new Response { ExitCode = ExitUsage,
                        Report = head + "\nThe script is empty." };

                var ctx = await Task.Run(() => BindingScriptService.ScanProfile(profileId)).ConfigureAwait(false);
                BindingScriptService.AircraftNames? names = null;
                if (ctx.Sim == "msfs") names = await TryAircraftNamesAsync().ConfigureAwait(false);

                var check = await Task.Run(() =>
                        BindingScriptService.Check(req.Script!, ctx, names))
                    .ConfigureAwait(false);

                // Both the overall check and every row must pass; for example 5 rows with one
                // Error give ExitProblems for check and a refusal for apply.
                var allOk = check.Ok && check.Rows.All(r =>
                    r.Status != BindingScriptService.RowStatus.Error);
                var report = FullReport(head, check);

                if (cmd == "check")
                    return new Response { ExitCode = allOk ? ExitOk : ExitProblems, Report = report };

                // Apply is all-or-nothing at this stage: one bad row means no binding is written.
                if (!allOk)
                    return new Response { ExitCode = ExitProblems,
                        Report = report + "\n\nNothing was applied. Fix the lines above and send the whole script again." };

                // No Error row is left at this point, so plan holds every checked row; its count
                // is the expected total below.
                var plan = check.Rows.Where(r =>
                    r.Status != BindingScriptService.RowStatus.Error).ToList();
                var newLayers = check.NewLayers.Count;

                // Consent is asked before anything is written; a No returns ExitDeclined with the
                // check report.
                var approved = await AskAsync(profileName, req.ScriptName,
                        plan.Count, newLayers)
                    .ConfigureAwait(false);
                if (!approved)
                    return new Response { ExitCode = ExitDeclined,
                        Report = report + "\n\nNot applied: it was turned down at the PC." };

                var res = await Application.Current.Dispatcher.InvokeAsync(
                    () => BindingScriptService.Apply(ctx, plan));
                if (res.Error != null)
                    return new Response { ExitCode = ExitProblems,
                        Report = report + "\n\nNot applied: " + res.Error };

                // For example, Written 4 with a plan of 5 gives "Applied: 4 of 5 bound" and
                // ExitProblems, because the code is ExitOk only when every planned row was
                // written.
                var tail = $"Applied: {res.Written} of {plan.Count} bound, live (no restart needed).";
                if (res.LayersMade.Count > 0)
                    tail += " New layer(s): " + string.Join(", ", res.LayersMade) + ".";
                if (res.UndoPath != null)
                    tail += " --script-undo puts them back.";

                App.Logger?.LogInfo(MODULE_ID, "BSR-102",
                    $"Script from another program applied to '{profileName}': {res.Written} of {plan.Count}");
                return new Response { ExitCode = res.Written == plan.Count ? ExitOk : ExitProblems,
                    Report = report + "\n\n" + tail };
            }

            case "undo":
            {
                // Only the newest undo file for this profile is used; null means there is nothing
                // to undo.
                var path = BindingScriptService.LatestUndo(profileId);
                if (path == null)
                    return new Response { ExitCode = ExitProblems,
                        Report = head + "\nThere's no script to undo for this profile." };

                var error = await Application.Current.Dispatcher.InvokeAsync(
                    () => BindingScriptService.Undo(path));
                return error != null
                    ? new Response { ExitCode = ExitProblems,
                        Report = head + "\n" + error }
                    : new Response { ExitCode = ExitOk,
                        Report = head + "\nUndone. Those controls are back the way they were before the last script." };
            }

            default:
                return new Response { ExitCode = ExitUsage, Report = Usage() };
        }
    }

    /// <summary>Nazwy samolotów z symulatora; po 8 s bez odpowiedzi idziemy dalej bez nich.</summary>
    private static async Task<BindingScriptService.AircraftNames?> TryAircraftNamesAsync()
    {
        try
        {
            var job = BindingScriptService.PullAircraftNamesAsync();
            return await Task.WhenAny(job, Task.Delay(8000)).ConfigureAwait(false) == job
                ? await job.ConfigureAwait(false)
                : null;
        }
        catch { return null; }
    }

    /// <summary>Cały opis: nagłówek + raport sprawdzenia + KAŻDY binding, nie tylko błędne.</summary>
    private static string FullReport(string head, BindingScriptService.CheckResult r)
    {
        var sb = new StringBuilder();
        sb.AppendLine(head);
        var summary = r.ToReport();
        if (summary.Length > 0) sb.AppendLine(summary);
        if (r.Rows.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Every binding:");
            foreach (var x in r.Rows)
            {
                sb.Append($"{x.StatusText,-5} Binding {x.EntryNumber}: {x.Control}");
                if (x.Press.Length > 0) sb.Append(' ').Append(x.Press);
                if (x.Sends.Length > 0) sb.Append(" -> ").Append(x.Sends);
                if (x.Replaces.Length > 0) sb.Append(" (replaces ").Append(x.Replaces).Append(')');
                if (x.Problems.Count > 0) sb.Append("  ").Append(x.ProblemText);
                sb.AppendLine();
            }
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Zgoda zapisana w ustawieniach = bez pytania. Bez niej pokazuje się okno;
    /// wybór „zawsze” zapisuje zgodę na przyszłość.</summary>
    private static async Task<bool> AskAsync(string profileName, string? scriptName,
        int bindings, int newLayers)
    {
        try
        {
            // When the setting is on, no window is shown and the request counts as approved.
            if (SettingsCache.Instance.GetUiSettings().AllowExternalBindingScripts) return true;
        }
        catch
        {
            // Brak ustawień = pytamy.
        }

        return await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var win = new ExternalScriptConsentWindow(
                profileName, scriptName, bindings, newLayers);
            var mainWindow = Application.Current.MainWindow;
            // The window gets the main window as owner only when it is visible, so the dialog
            // isn't tied to a hidden window.
            if (mainWindow != null && mainWindow.IsVisible)
                win.Owner = mainWindow;
            win.ShowDialog();

            // If saving "always" fails, the failure is only logged, and this request still counts
            // as approved.
            if (win.Choice == ExternalScriptConsentWindow.Answer.Always)
            {
                try
                {
                    var ui = SettingsCache.Instance.GetUiSettings();
                    ui.AllowExternalBindingScripts = true;
                    SettingsCache.Instance.SaveUiSettings(ui);
                }
                catch (Exception ex)
                {
                    App.Logger?.LogWarning(MODULE_ID, "BSR-W003",
                        $"Couldn't save the allow setting: {ex.Message}");
                }
            }
            // Only No refuses. Every other choice counts as approval.
            return win.Choice != ExternalScriptConsentWindow.Answer.No;
        });
    }

    /// <summary>Id albo nazwa profilu. Pusty = aktywny profil.
    /// „Hangar/Profil” albo sam „Profil”, gdy jest dokładnie jeden taki.</summary>
    private static bool TryResolveProfile(string? text,
        out Guid id, out string name, out string why)
    {
        id = Guid.Empty; name = ""; why = "";
        ProfileStore.Data data;
        try { data = new ProfileStore().Load(); }
        catch (Exception ex) { why = "The profile list couldn't be read: " + ex.Message; return false; }

        ProfileStore.ProfileDto? target = null;
        var t = (text ?? "").Trim();

        if (t.Length == 0)
        {
            Guid active = Guid.Empty;
            // If the runtime throws, the IsActive flag in the stored data decides.
            try { active = GlobalInputRuntime.Instance.ActiveProfileId; } catch { }
            target = data.Profiles.FirstOrDefault(p => p.Id == active)
                     ?? data.Profiles.FirstOrDefault(p => p.IsActive);
            if (target == null) { why = "No profile is active. Name one with --profile \"name\".";
                return false; }
        }
        else if (Guid.TryParse(t, out var gid))
        {
            // A valid GUID that matches no profile falls through to the not-found message, which
            // lists every profile.
            target = data.Profiles.FirstOrDefault(p => p.Id == gid);
        }
        else
        {
            var byName = data.Profiles.Where(p =>
                string.Equals(p.Name, t, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(QualifiedName(data, p), t, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count > 1)
            { why = "More than one profile is called \"" + t + "\": " + string.Join(", ", byName.Select(p => QualifiedName(data, p))) +
                    ". Use \"Hangar/Profile\" or the profile id."; return false; }
            target = byName.FirstOrDefault();
        }

        if (target == null)
        { why = "There's no profile \"" + t + "\". Profiles: " +
                string.Join(", ", data.Profiles.Select(p => QualifiedName(data, p))); return false; }

        id = target.Id;
        name = QualifiedName(data, target);
        return true;
    }

    /// <summary>Nazwa profilu poprzedzona nazwą hangaru, jeśli profil do niego należy.</summary>
    private static string QualifiedName(ProfileStore.Data data, ProfileStore.ProfileDto p)
    {
        // A profile with no hangar, or with a HangerId that matches no hangar, keeps its bare
        // name.
        var hangar = data.Hangers.FirstOrDefault(x => x.Id == p.HangerId);
        return hangar == null ? p.Name : hangar.Name + "/" + p.Name;
    }

    // --- ramki na potoku -------------------------------------------------

    private static void WriteMessage(Stream s, byte[] body)
    {
        // BitConverter uses the machine's byte order, little-endian on x86 and x64; a 300-byte
        // body is sent as 2C 01 00 00 and then the 300 bytes. Flush pushes the frame out so the
        // other side's read can finish.
        var len = BitConverter.GetBytes(body.Length);
        s.Write(len, 0, 4);
        s.Write(body, 0, body.Length);
        s.Flush();
    }

    private static byte[]? ReadMessage(Stream s)
    {
        // Null comes back when the stream ends before 4 bytes, when the length is negative or over
        // the limit, or when the body is cut short.
        var lenBytes = ReadExact(s, 4);
        if (lenBytes == null) return null;
        var len = BitConverter.ToInt32(lenBytes, 0);
        if (len < 0 || len > MaxMessageBytes) return null; // nie alokujemy tyle, ile zażąda „klient”
        return ReadExact(s, len);
    }

    private static byte[]? ReadExact(Stream s, int count)
    {
        var buf = new byte[count];
        int got = 0;
        while (got < count)
        {
            // Read can return fewer bytes than asked, so the loop goes on until count bytes have
            // arrived; 0 means the other end closed the pipe.
            int n = s.Read(buf, got, count - got);
            if (n <= 0) return null;
            got += n;
        }
        return buf;
    }

    // --- uchwyt konsoli --------------------------------------------------
    private const int AttachParentProcess = -1, StdOutputHandle = -11;

    /// <summary>
    /// Called with -1 (ATTACH_PARENT_PROCESS) to attach to the console of the process that started
    /// this one.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
    /// <summary>
    /// Called with -11 (STD_OUTPUT_HANDLE) to get the current stdout handle.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern nint GetStdHandle(int nStdHandle);
}
