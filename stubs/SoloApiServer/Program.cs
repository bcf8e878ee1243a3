// Stand-in for solo-api-server, the SOLO Local API that commands the DDS drive over its serial port. It answers
// the HTTP paths and the /api/monitoring WebSocket that RaceDirector's SoloManager uses, on 127.0.0.1 only.
// There is no drive behind it: it keeps the parameter values written to it and reads them back, and streams
// the stored values of the requested registers. Run: solo-api-server [-l] -u [host:]port
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoloApiServer
{
    public static class Program
    {
        private static readonly ConcurrentDictionary<string, bool> _connections = new ConcurrentDictionary<string, bool>();
        private static readonly ConcurrentDictionary<string, bool> _connectedPorts = new ConcurrentDictionary<string, bool>();
        // Parameter values by "port/device/register".
        private static readonly ConcurrentDictionary<string, JToken> _parameters = new ConcurrentDictionary<string, JToken>();
        // The drive reports a setting at its own read register (RaceDirector's DDS_controller.Parameters: set -> get).
        private static readonly Dictionary<string, string> _readRegisterOf = new Dictionary<string, string>
        {
            ["03"] = "8C", ["08"] = "C7", ["17"] = "91", ["18"] = "92", ["21"] = "AA", ["22"] = "AB", ["23"] = "AC",
            ["24"] = "AD", ["25"] = "AE", ["31"] = "BC", ["32"] = "BD", ["34"] = "BF", ["35"] = "C0", ["37"] = "D0"
        };
        private static readonly ConcurrentDictionary<string, JObject> _mmap = new ConcurrentDictionary<string, JObject>();
        private static readonly ConcurrentDictionary<string, bool> _packages = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static JObject _flashStatus = new JObject { ["running"] = false, ["progress"] = 0, ["phase"] = "idle" };
        private static bool _log;
        private static int _clients;

        public static int Main(string[] args)
        {
            int port = 8080;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-l") _log = true;
                else if (args[i] == "-u" && i + 1 < args.Length)
                {
                    string hostPort = args[++i];
                    int colon = hostPort.LastIndexOf(':');
                    port = int.Parse(colon >= 0 ? hostPort.Substring(colon + 1) : hostPort);
                }
            }
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"solo-api-server stand-in listening on 127.0.0.1:{port}");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private static string Register(string id)
        {
            id = (id ?? "").Trim();
            if (id.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) id = id.Substring(2);
            return id.ToUpperInvariant();
        }

        private static async Task HandleAsync(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (_log) Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");
            try
            {
                if (path == "/api/monitoring" && request.IsWebSocketRequest)
                {
                    await MonitorAsync(context);
                    return;
                }
                string body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
                var (status, reply) = await RouteAsync(request.HttpMethod, path.Split('/', StringSplitOptions.RemoveEmptyEntries), body);
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                if (_log) Console.WriteLine("error: " + ex.Message);
                try { context.Response.StatusCode = 500; context.Response.Close(); } catch { }
            }
        }

        private static JObject Error(string message) => new JObject { ["error"] = message };

        private static async Task<(int, JToken)> RouteAsync(string method, string[] segments, string body)
        {
            JObject json = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            if (segments.Length < 2 || segments[0] != "api") return (404, Error("not found"));

            if (segments[1] == "firmware") return await FirmwareAsync(method, segments, json);
            if (segments[1] != "connections") return (404, Error("not found"));

            // /api/connections
            if (segments.Length == 2)
            {
                if (method == "GET") return (200, new JObject { ["list"] = new JArray(_connections.Keys.Select(k => new JObject { ["id"] = k })) });
                if (method != "POST") return (405, Error("method not allowed"));
                string id = (string)json["id"];
                if (string.IsNullOrEmpty(id)) return (400, Error("id missing"));
                return _connections.TryAdd(id, true)
                    ? (201, new JObject { ["id"] = id, ["type"] = json["type"], ["baudrate"] = json["baudrate"] })
                    : (409, Error($"connection '{id}' already exists"));
            }
            if (!_connections.ContainsKey(segments[2])) return (404, Error($"connection '{segments[2]}' not found"));
            // /api/connections/{c}/ports
            if (segments.Length == 4 && segments[3] == "ports" && method == "GET")
                return (200, new JObject { ["list"] = new JArray(_connectedPorts.Keys.Select(p => new JObject { ["port_name"] = p.Substring(p.IndexOf('/') + 1) })) });
            if (segments.Length < 6 || segments[3] != "ports") return (404, Error("not found"));
            string portKey = segments[2] + "/" + segments[4];

            // .../ports/{p}/system/connect|disconnect
            if (segments.Length == 7 && segments[5] == "system" && method == "POST")
            {
                if (segments[6] == "connect") { _connectedPorts[portKey] = true; return (200, new JObject { ["status"] = "connected" }); }
                if (segments[6] == "disconnect") { _connectedPorts.TryRemove(portKey, out _); return (200, new JObject { ["status"] = "disconnected" }); }
            }
            if (!_connectedPorts.ContainsKey(portKey)) return (409, Error($"port '{segments[4]}' is not connected"));

            // .../ports/{p}/mmap/start|stop|status
            if (segments.Length == 7 && segments[5] == "mmap")
            {
                if (segments[6] == "start" && method == "POST")
                {
                    var parameters = json["parameters"] as JArray ?? new JArray();
                    _mmap[portKey] = new JObject
                    {
                        ["active"] = true, ["state"] = "running", ["memory_name"] = json["memory_name"],
                        ["slot_count"] = parameters.Count, ["parameters"] = parameters,
                        ["started_at"] = DateTime.UtcNow.ToString("o"), ["packets_per_second"] = 0, ["average_latency_us"] = 0
                    };
                    return (200, _mmap[portKey]);
                }
                if (segments[6] == "stop" && method == "POST")
                {
                    _mmap.TryRemove(portKey, out _);
                    return (200, new JObject { ["active"] = false, ["state"] = "stopped" });
                }
                if (segments[6] == "status" && method == "GET")
                    return (200, _mmap.TryGetValue(portKey, out var mmap) ? mmap : new JObject { ["active"] = false, ["state"] = "stopped" });
            }

            // .../ports/{p}/devices/{a}/parameters[/{id}]
            if (segments.Length >= 8 && segments[5] == "devices" && segments[7] == "parameters")
            {
                string prefix = portKey + "/" + segments[6] + "/";
                if (segments.Length == 8 && method == "GET")
                    return (200, new JObject
                    {
                        ["parameters"] = new JArray(_parameters.Where(kv => kv.Key.StartsWith(prefix))
                            .Select(kv => new JObject { [kv.Key.Substring(prefix.Length)] = kv.Value }))
                    });
                if (segments.Length == 9)
                {
                    string key = prefix + Register(segments[8]);
                    if (method == "PATCH")
                    {
                        if (json["value"] == null) return (400, Error("value missing"));
                        _parameters[key] = json["value"];
                        if (_readRegisterOf.TryGetValue(Register(segments[8]), out string readRegister)) _parameters[prefix + readRegister] = json["value"];
                        return (200, new JObject { ["value"] = json["value"] });
                    }
                    if (method == "GET")
                        return _parameters.TryGetValue(key, out var value)
                            ? (200, new JObject { ["value"] = value })
                            : (404, Error($"parameter {segments[8]} has no value (no drive behind this stand-in)"));
                }
            }
            return (404, Error("not found"));
        }

        private static async Task<(int, JToken)> FirmwareAsync(string method, string[] segments, JObject json)
        {
            string what = string.Join("/", segments.Skip(2));
            if (what == "packages" && method == "GET")
                return (200, new JObject { ["packages"] = new JArray(_packages.Keys) });
            if (what == "download" && method == "POST")
            {
                // Only files served from this machine (RaceDirector's LocalFileServer).
                if (!Uri.TryCreate((string)json["url"], UriKind.Absolute, out Uri url) || !url.IsLoopback)
                    return (400, Error("url must be a loopback address"));
                byte[] data;
                using (var http = new HttpClient()) data = await http.GetByteArrayAsync(url);
                string hash = Convert.ToHexString(SHA256.HashData(data));
                bool verified = string.Equals(hash, (string)json["sha256"], StringComparison.OrdinalIgnoreCase);
                string name = (string)json["name"];
                if (verified) _packages[name] = true;
                return (200, new JObject { ["status"] = verified ? "installed" : "rejected", ["verified"] = verified, ["name"] = name });
            }
            if (what == "flash" && method == "POST")
            {
                string package = (string)json["package"];
                // No drive in update mode behind this stand-in: the flash ends at once without writing anything.
                _flashStatus = new JObject
                {
                    ["running"] = false, ["progress"] = 0, ["phase"] = "done", ["package"] = package,
                    ["result"] = "FAILED",
                    ["error_code"] = _packages.ContainsKey(package ?? "") ? "001AFE" : "000FNF",
                    ["message"] = "stand-in: no drive to flash"
                };
                return (202, new JObject { ["status"] = "started", ["package"] = package });
            }
            if (what == "flash/status" && method == "GET") return (200, _flashStatus);
            return (404, Error("not found"));
        }

        private static async Task MonitorAsync(HttpListenerContext context)
        {
            WebSocket ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            await SendAsync(ws, new JObject { ["type"] = "connected", ["client_id"] = Interlocked.Increment(ref _clients) });
            JObject handshake = await ReceiveAsync(ws);
            string portKey = (string)handshake?["connection_id"] + "/" + (string)handshake?["port_name"];
            if (handshake == null || !_connectedPorts.ContainsKey(portKey))
            {
                await SendAsync(ws, new JObject { ["type"] = "error", ["error"] = "connection or port not connected", ["code"] = 409 });
                await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "handshake failed", CancellationToken.None);
                return;
            }
            await SendAsync(ws, new JObject { ["type"] = "handshake_success" });
            JObject config = await ReceiveAsync(ws);
            var streamed = (config?["stream_parameters"] as JArray ?? new JArray())
                .Select(p => ((string)p["id"], (string)p["data_type"])).ToList();
            await SendAsync(ws, new JObject { ["type"] = "stream_configured", ["count"] = streamed.Count });

            string prefix = portKey + "/" + (string)handshake["device_address"] + "/";
            var closed = ReceiveAsync(ws);
            while (ws.State == WebSocketState.Open && !closed.IsCompleted)
            {
                var list = new JArray();
                foreach (var (id, dataType) in streamed)
                {
                    if (_parameters.TryGetValue(prefix + Register(id), out JToken value))
                        list.Add(new JObject { ["command_id"] = id, ["data_type"] = dataType, ["data"] = new JArray(value) });
                }
                await SendAsync(ws, new JObject { ["list"] = list });
                await Task.Delay(50);
            }
        }

        private static Task SendAsync(WebSocket ws, JObject message)
            => ws.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);

        private static async Task<JObject> ReceiveAsync(WebSocket ws)
        {
            var buffer = new byte[8192];
            try
            {
                var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return null;
                }
                return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
