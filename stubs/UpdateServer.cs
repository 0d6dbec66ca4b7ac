// Stand-in for HangarControl's update server, which can't be had. It serves from this machine
// (loopback) what the client's UpdateInfo describes: the update description document, built from
// one package file (its version, release date, size and SHA-256), and the package itself.
// HangarControl's update address setting (UpdateFeedUrl) points at FeedUrl.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stubs
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly string _packageFile;
        private readonly string _version;
        private readonly string _changelog;
        private readonly string _baseUrl;

        public string FeedUrl => _baseUrl + "update.json";

        public UpdateServer(string packageFile, string version, string changelog = "")
        {
            _packageFile = packageFile;
            _version = version;
            _changelog = changelog;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _baseUrl = $"http://localhost:{port}/";
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                try
                {
                    var path = context.Request.Url?.AbsolutePath ?? "/";
                    var fileName = Path.GetFileName(_packageFile);
                    byte[] body;
                    if (path == "/update.json")
                    {
                        var info = new FileInfo(_packageFile);
                        using var stream = File.OpenRead(_packageFile);
                        body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                        {
                            LatestVersion = _version,
                            DownloadUrl = _baseUrl + "download/" + Uri.EscapeDataString(fileName),
                            ReleaseDate = info.LastWriteTimeUtc,
                            ReleaseNotesUrl = _baseUrl + "notes",
                            Changelog = _changelog,
                            IsRequired = false,
                            FileSizeBytes = info.Length,
                            Checksum = Convert.ToHexString(SHA256.HashData(stream))
                        }));
                        context.Response.ContentType = "application/json";
                    }
                    else if (path == "/download/" + Uri.EscapeDataString(fileName))
                    {
                        body = File.ReadAllBytes(_packageFile);
                        context.Response.ContentType = "application/octet-stream";
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                        body = Array.Empty<byte>();
                    }
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                catch
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
