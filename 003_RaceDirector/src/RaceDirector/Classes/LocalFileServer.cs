/*
 * Publishes one file on the loopback interface through a minimal HTTP/1.1 responder so it can be
 * fetched by URL, and also hashes files with SHA-256. Start opens a listener on a port the OS
 * chooses, builds Url from that port and the escaped file name, and launches a background accept
 * loop. Each connection is answered on its own task and closed after one response. Dispose cancels
 * the loop and stops the listener, which makes the pending accept throw and ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RaceDirector.Classes {
    internal sealed class LocalFileServer : IDisposable {
        private readonly TcpListener _listener;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly string _path;

        public string Url { get; }

        private LocalFileServer(string path) {
            _path = path;
            // Port 0 lets the OS pick a free port; the listener must be started before
            // LocalEndpoint reports that port.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            int port = ((IPEndPoint) _listener.LocalEndpoint).Port;
            // The path segment only shapes the URL: Serve never reads the request target, so any
            // GET returns the same file.
            Url = $"http://127.0.0.1:{port}/{Uri.EscapeDataString(Path.GetFileName(path))}";
            _ = Task.Run(AcceptLoop);
        }
        public static LocalFileServer Start(string path) => new LocalFileServer(path);

        private async Task AcceptLoop() {
            while (!_cts.IsCancellationRequested) {
                TcpClient client;
                // Any accept failure ends the loop, including the one that Stop in Dispose causes.
                try { client = await _listener.AcceptTcpClientAsync(); } catch { break; }
                _ = Task.Run(() => Serve(client));
            }
        }
        private void Serve(TcpClient client) {
            using (client) {
                try {
                    NetworkStream s = client.GetStream();
                    StreamReader reader = new StreamReader(s, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
                    string requestLine = reader.ReadLine() ?? "";
                    string line;
                    // Headers are read up to the blank line and thrown away; a closed stream
                    // returns null, which also ends the loop.
                    while (!string.IsNullOrEmpty(line = reader.ReadLine())) { /* drain headers */ }
                    bool head = requestLine.StartsWith("HEAD ", StringComparison.OrdinalIgnoreCase);
                    bool get = requestLine.StartsWith("GET ",   StringComparison.OrdinalIgnoreCase);
                    if (!get && !head) {
                        WriteHeader(s, "405 Method Not Allowed", 0, "text/plain");
                        return;
                    }
                    FileInfo fi = new FileInfo(_path);
                    // The length comes from FileInfo before the file is opened to write the body.
                    WriteHeader(s, "200 OK", fi.Length, "application/zip");
                    // HEAD gets the same headers as GET but no body.
                    if (get) {
                        using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read)) fs.CopyTo(s);
                    }
                    s.Flush();
                } catch (Exception ex) {
                    Logging.FirmwareWarn("LocalFileServer: serving " + Path.GetFileName(_path) + " failed: " + ex.Message);
                }
            }
        }
        private static void WriteHeader(Stream s, string status, long length, string contentType) {
            string header = $"HTTP/1.1 {status}\r\n" +
                            $"Content-Type: {contentType}\r\n" +
                            $"Content-Length: {length}\r\n" +
                            "Connection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(header);
            s.Write(hb, 0, hb.Length);
        }
        public static string Sha256Hex(string path) {
            using (var sha = SHA256.Create())
            using (var fs  = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                // Each byte becomes two lowercase hex digits, so a 32-byte digest gives 64
                // characters.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
        public void Dispose() {
            try { _cts.Cancel(); }     catch {}
            try { _listener.Stop(); }  catch {}
        }
    }
}
