/*
 * Manages speech model files in a per-user local folder: it maps a model size and language to a
 * file name, checks files by size and header, downloads them and removes them. DownloadAsync
 * allows one download at a time through a shared gate. It writes to a ".download" file beside the
 * target, validates that file with IsValidModelFile, and only then moves it over the final name. A
 * linked token, restarted on every received chunk, ends downloads that stop receiving data, and
 * LastDownloadError carries the message for that case. InstalledBytes, DeleteAll and DeleteUnused
 * act on every file in the folder, partial downloads included.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using HangarControl.Diagnostics.Interfaces;

namespace HangarControl.Services.Voice
{
    public static class VoiceModelManager
    {
        private const string MODULE_ID = "VoiceModelManager";
        private const string BaseUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";
        private const uint GgmlMagic = 0x67676d6c;
        /// <summary>
        /// Files under 20 MiB (20,971,520 bytes) fail validation before their header is read.
        /// </summary>
        private const long MinValidBytes = 20L * 1024 * 1024;

        private static readonly ILogService? _log = App.Logger;
        private static readonly HttpClient s_http = CreateClient();
        /// <summary>
        /// A single permit makes concurrent DownloadAsync calls wait for each other.
        /// </summary>
        private static readonly SemaphoreSlim s_downloadGate = new(1, 1);

        /// <summary>
        /// Restarted after each received chunk, so it limits the gap between chunks, not the total
        /// download time.
        /// </summary>
        private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Cleared when a download passes the gate and set only on a stall; validation failures and
        /// other errors leave it null.
        /// </summary>
        public static string? LastDownloadError { get; private set; }

        public static string ModelFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HangarControl", "VoiceModels");

        /// <summary>
        /// Null, blank, or "en" in any case with surrounding spaces counts as English.
        /// </summary>
        public static bool IsEnglishOnly(string language)
            => string.IsNullOrWhiteSpace(language) ||
               language.Trim().Equals("en", StringComparison.OrdinalIgnoreCase);

        public static string FileNameFor(VoiceModelSize size, string language)
        {
            bool en = IsEnglishOnly(language);
            // Example: Small with " EN " gives the English-only small file. Turbo ignores the
            // language, and any other size, Base included, maps to the base file.
            return size switch
            {
                VoiceModelSize.Tiny  => en ? "ggml-tiny.en.bin"  : "ggml-tiny.bin",
                VoiceModelSize.Small => en ? "ggml-small.en.bin" : "ggml-small.bin",
                VoiceModelSize.Turbo => "ggml-large-v3-turbo-q5_0.bin",
                _                    => en ? "ggml-base.en.bin"  : "ggml-base.bin",
            };
        }

        public static string DisplayNameFor(VoiceModelSize size) => size switch
        {
            VoiceModelSize.Tiny  => "Tiny (75 MB, fastest)",
            VoiceModelSize.Small => "Small (466 MB, better with accents)",
            VoiceModelSize.Turbo => "Turbo (547 MB, most accurate, strong CPU)",
            _                    => "Base (142 MB, recommended)",
        };

        /// <summary>
        /// Used as the progress total when the response has no Content-Length.
        /// </summary>
        public static long ApproxBytes(VoiceModelSize size) => size switch
        {
            VoiceModelSize.Tiny  => 75L * 1024 * 1024,
            VoiceModelSize.Small => 466L * 1024 * 1024,
            VoiceModelSize.Turbo => 547L * 1024 * 1024,
            _                    => 142L * 1024 * 1024,
        };

        public static string PathFor(VoiceModelSize size, string language)
            => Path.Combine(ModelFolder, FileNameFor(size, language));

        public static bool IsPresent(VoiceModelSize size, string language)
            => IsValidModelFile(PathFor(size, language));

        public static bool IsValidModelFile(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length < MinValidBytes) return false;
                // These share flags let the check open a file that another handle is still writing
                // or deleting.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                              FileShare.Read | FileShare.Write | FileShare.Delete);
                var hdr = new byte[4];
                if (fs.Read(hdr, 0, 4) != 4) return false;
                // BitConverter reads the first four bytes in machine byte order and compares them
                // with GgmlMagic.
                return BitConverter.ToUInt32(hdr, 0) == GgmlMagic;
            }
            catch { return false; }
        }

        public static async Task<bool> DownloadAsync(VoiceModelSize size, string language,
                                                     IProgress<double>? progress, CancellationToken ct)
        {
            string finalPath = PathFor(size, language);
            // Fast path that skips the gate when a valid file already exists.
            if (IsValidModelFile(finalPath)) { progress?.Report(1.0); return true; }

            await s_downloadGate.WaitAsync(ct).ConfigureAwait(false);
            string partPath = finalPath + ".download";
            LastDownloadError = null;

            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                stall.CancelAfter(StallTimeout);

                // Checks again after the gate, because a caller ahead in the queue may have
                // finished the same file meanwhile.
                if (IsValidModelFile(finalPath)) { progress?.Report(1.0); return true; }

                Directory.CreateDirectory(ModelFolder);
                // Removes any leftover partial file from an earlier attempt.
                TryDelete(partPath);

                string url = BaseUrl + FileNameFor(size, language);
                _log?.LogVerbose(MODULE_ID, "VMOD-100", $"Downloading voice model {url}");

                // ResponseHeadersRead returns once the headers arrive, so the body streams in
                // chunks instead of being buffered whole.
                using var resp = await s_http
                    .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token)
                    .ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();

                long total = resp.Content.Headers.ContentLength ?? ApproxBytes(size);

                // Restarts the timer so the wait for the headers does not eat into the body's
                // first read.
                stall.CancelAfter(StallTimeout);
                using (var src = await resp.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false))
                using (var dst = new FileStream(partPath, FileMode.Create, FileAccess.Write,
                                                FileShare.None, 65536, useAsync: true))
                {
                    var buffer = new byte[65536];
                    long done = 0, lastReport = 0;
                    int read;
                    while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), stall.Token)
                                            .ConfigureAwait(false)) > 0)
                    {
                        // Each successful read restarts the 30-second window; only a gap of that
                        // length without data cancels.
                        stall.CancelAfter(StallTimeout);
                        // Writes use only the caller's token, so the stall timer measures
                        // receiving, not disk speed.
                        await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        done += read;
                        // Example: with the 142 MiB fallback total, 600 KiB received reports about
                        // 0.004. The value is capped at 0.99 until the move finishes, and Math.Max
                        // guards against a zero Content-Length.
                        if (done - lastReport > 512 * 1024)
                        {
                            lastReport = done;
                            progress?.Report(Math.Min(0.99, (double)done / Math.Max(1, total)));
                        }
                    }
                }

                // Validates only after both streams are closed, so the whole file is on disk.
                if (!IsValidModelFile(partPath))
                {
                    _log?.LogWarning(MODULE_ID, "VMOD-W101", $"Downloaded file failed validation: {partPath}");
                    TryDelete(partPath);
                    return false;
                }

                // Attempts 0 to 9 wait 300 ms after an IO or access error. An eleventh failure
                // escapes the filters into the general catch, which logs it and returns false.
                for (int i = 0; ; i++)
                {
                    try { File.Move(partPath, finalPath, overwrite: true); break; }
                    catch (IOException) when (i < 10) { await Task.Delay(300, ct).ConfigureAwait(false); }
                    catch (UnauthorizedAccessException) when (i < 10) { await Task.Delay(300, ct).ConfigureAwait(false); }
                }

                progress?.Report(1.0);
                _log?.LogVerbose(MODULE_ID, "VMOD-101", $"Voice model ready: {finalPath}");
                return true;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && stall.IsCancellationRequested)
            {
                _log?.LogWarning(MODULE_ID, "VMOD-W102",
                    $"Voice model download stalled: nothing received for {StallTimeout.TotalSeconds:0} seconds");
                LastDownloadError =
                    $"The download stalled (nothing arrived for {StallTimeout.TotalSeconds:0} seconds). " +
                    "Check your internet connection and try again.";
                TryDelete(partPath);
                return false;
            }
            catch (OperationCanceledException)
            {
                TryDelete(partPath);
                throw;
            }
            catch (Exception ex)
            {
                _log?.LogError(MODULE_ID, "VMOD-E100", "Voice model download failed", ex);
                TryDelete(partPath);
                return false;
            }
            finally
            {
                // Runs on every path after the gate was entered, including the early return after
                // the second check.
                s_downloadGate.Release();
            }
        }

        /// <summary>
        /// Sums every file, partial downloads included. Files whose size cannot be read are
        /// skipped, and a folder error gives 0.
        /// </summary>
        public static long InstalledBytes()
        {
            try
            {
                if (!Directory.Exists(ModelFolder)) return 0;
                long total = 0;
                foreach (var f in Directory.GetFiles(ModelFolder))
                {
                    try { total += new FileInfo(f).Length; } catch { /* in use */ }
                }
                return total;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns how many files were deleted, their bytes, and how many could not be removed. The
        /// folder itself is deleted only when nothing is left in it.
        /// </summary>
        public static (int Files, long Bytes, int Locked) DeleteAll()
        {
            int files = 0, locked = 0;
            long bytes = 0;
            try
            {
                if (!Directory.Exists(ModelFolder)) return (0, 0, 0);
                foreach (var f in Directory.GetFiles(ModelFolder))
                {
                    long n = 0;
                    try { n = new FileInfo(f).Length; } catch { /* race */ }
                    // Size is read before deletion and counted only for files actually removed.
                    if (TryDeleteWithRetry(f)) { files++; bytes += n; }
                    else locked++;
                }
                try { if (Directory.GetFileSystemEntries(ModelFolder).Length == 0)
                          Directory.Delete(ModelFolder); } catch { /* folder in use */ }
            }
            catch (Exception ex)
            {
                _log?.LogWarning(MODULE_ID, "VMOD-W200", "Removing voice models failed", ex);
            }
            _log?.LogVerbose(MODULE_ID, "VMOD-200",
                $"Removed all voice models: {files} file(s), {bytes / 1048576} MB, {locked} failed");
            return (files, bytes, locked);
        }

        /// <summary>
        /// Up to five attempts, with a blocking 200 ms sleep after each IO or access error. Returns
        /// true whenever the file is absent at the end.
        /// </summary>
        private static bool TryDeleteWithRetry(string path)
        {
            for (int i = 0; i < 5; i++)
            {
                try { if (File.Exists(path)) File.Delete(path); return true; }
                catch (IOException) { Thread.Sleep(200); }
                catch (UnauthorizedAccessException) { Thread.Sleep(200); }
            }
            return !File.Exists(path);
        }

        /// <summary>
        /// Keeps only the file whose name matches case-insensitively; other sizes, other languages
        /// and ".download" files are deleted, and errors are swallowed.
        /// </summary>
        public static void DeleteUnused(VoiceModelSize keepSize, string keepLanguage)
        {
            try
            {
                if (!Directory.Exists(ModelFolder)) return;
                string keep = FileNameFor(keepSize, keepLanguage);
                foreach (var f in Directory.GetFiles(ModelFolder))
                {
                    if (!Path.GetFileName(f).Equals(keep, StringComparison.OrdinalIgnoreCase))
                        TryDelete(f);
                }
            }
            catch { /* ignore */ }
        }

        private static HttpClient CreateClient()
        {
            var c = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
            });
            // With no client-wide timeout, only the stall token and the caller's token end a
            // request.
            c.Timeout = Timeout.InfiniteTimeSpan;
            c.DefaultRequestHeaders.UserAgent.ParseAdd("HangarControl");
            return c;
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ }
        }
    }
}
