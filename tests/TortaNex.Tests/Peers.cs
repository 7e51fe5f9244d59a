/*
 * Test-side peers that the core talks to over loopback. CloudStandIn runs a Python stub of the
 * cloud dashboard on a free port. GameCheckPassed is an in-process HttpListener that answers
 * /api/games/validate itself and forwards every other request to an optional CloudStandIn, or
 * answers 404 when there is none. GameClient connects over TCP to port 12212, authenticates as
 * soon as it is built, and records every JSON object the core sends back. CloudStandIn and
 * GameCheckPassed each hand their address to the core through ConfigArg, a key=value argument for
 * Core.Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TortaNex.Tests
{
    /// <summary>
    /// The cloud dashboard stand-in (stubs/cloud) in its own process, on a free loopback port.
    /// </summary>
    internal sealed class CloudStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly HttpClient _http = new HttpClient();

        public string BaseAddress { get; }

        public string ConfigArg => "AdminDashboard:BaseAddress=" + BaseAddress;

        public CloudStandIn()
        {
            var port = FreePort();
            // The base address ends in a slash, so request paths are appended without a leading
            // slash.
            BaseAddress = $"http://127.0.0.1:{port}/";
            // The script path is quoted so a repository path containing spaces stays a single
            // argument.
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Core.RepoRoot, "stubs", "cloud", "cloud_standin.py")}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true });
            _process.StandardOutput.ReadLine();
            // Drains the rest of the output, so the process is not held up by a full pipe that
            // nobody reads.
            new Thread(() => _process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Blocks on the request and expects the response body to be a JSON array.
        /// </summary>
        public JArray Get(string path) => JArray.Parse(_http.GetStringAsync(BaseAddress + path).Result);

        public void Post(string path, object body) => _http.PostAsync(BaseAddress + path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }

        /// <summary>
        /// Port 0 lets the operating system pick an unused loopback port. The listener is stopped
        /// before returning so that the caller can bind that port itself.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// The test's own answer to the cloud's game check, so that a game client stays connected:
    /// the test begins behind that licence check, which the cloud stand-in always refuses. Every
    /// other cloud call goes to the cloud stand-in when one is given, else finds nothing here.
    /// </summary>
    internal sealed class GameCheckPassed : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HttpClient _http = new HttpClient();

        public string ConfigArg { get; }

        public GameCheckPassed(CloudStandIn upstream = null, bool useIonVideoPlayback = false)
        {
            // The address goes both into the listener's prefixes and into the config argument, so
            // the core calls this listener.
            var address = $"http://127.0.0.1:{CloudStandIn.FreePort()}/";
            ConfigArg = "AdminDashboard:BaseAddress=" + address;
            _listener.Prefixes.Add(address);
            _listener.Start();
            new Thread(() =>
            {
                // The loop serves one request at a time on this thread.
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // GetContext throws once Dispose has closed the listener, and the thread
                        // then returns.
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    var status = 404;
                    var body = "{}";
                    if (context.Request.Url.AbsolutePath == "/api/games/validate")
                    {
                        status = 200;
                        // ToLower turns the C# "True" or "False" into a JSON boolean. The check
                        // always answers valid with GameID 1.
                        body = $"{{\"Valid\":true,\"GameID\":1,\"AccessLevel\":1,\"UseIonVideoPlayback\":{useIonVideoPlayback.ToString().ToLower()}}}";
                    }
                    else if (upstream != null)
                    {
                        // The path and query are forwarded unchanged, with the leading slash
                        // trimmed to fit the upstream base address.
                        var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), upstream.BaseAddress + context.Request.Url.PathAndQuery.TrimStart('/'));
                        if (context.Request.HasEntityBody)
                        {
                            request.Content = new StringContent(new StreamReader(context.Request.InputStream).ReadToEnd(), Encoding.UTF8, "application/json");
                        }
                        // The upstream call blocks this thread, so requests are forwarded one
                        // after another.
                        var response = _http.SendAsync(request).Result;
                        status = (int)response.StatusCode;
                        body = response.Content.ReadAsStringAsync().Result;
                    }
                    context.Response.StatusCode = status;
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Close sends the response to the core.
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closing the listener also ends the thread's loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// A game client on 127.0.0.1:12212 speaking the core's protocol: JSON objects back to back.
    /// </summary>
    internal sealed class GameClient : IDisposable
    {
        private readonly TcpClient _tcp = new TcpClient();
        private readonly List<JObject> _messages = new List<JObject>();

        public bool Closed { get; private set; }

        /// <summary>
        /// The port parameter defaults to 12212, the port the Lite tests probe.
        /// </summary>
        public GameClient(string key, string gameType = "Golf", int port = 12212)
        {
            // The server starts listening on its own task.
            Wait.Until(() =>
            {
                try
                {
                    // Retried every 25 ms until the server accepts, or for up to 15 s before
                    // Wait.Until throws.
                    _tcp.Connect("127.0.0.1", port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "the socket server");
            // The reader starts before the authentication message is sent, so the core's reply is
            // not missed.
            new Thread(Read) { IsBackground = true }.Start();
            // The first message is always the authentication, carrying the given key and game
            // type.
            Send(new { Type = "AuthenticationMessage", SecretKey = key, ConnectionVersion = "1.0.0.0", GameType = gameType, GameVersion = "1.0.0.0", ClientType = "Game", Time = 0 });
        }

        public static string NewKey() => "test-key-" + Guid.NewGuid().ToString("N");

        public void Send(object message) => SendText(JsonConvert.SerializeObject(message));

        public void SendText(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Nothing separates messages: each JSON object is written right after the previous
            // one.
            _tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        public void Command(string command, string message = "") => Send(new { Type = "command", Command = command, Message = message });

        public JObject WaitFor(Func<JObject, bool> match, string what, int timeoutMs = 10000)
        {
            JObject found = null;
            // Searches every message received so far, not only new ones. Call Clear first to wait
            // for a fresh one.
            Wait.Until(() => (found = Messages().FirstOrDefault(match)) != null, what, timeoutMs);
            return found;
        }

        public JObject WaitFor(string type, string what = null, int timeoutMs = 10000) => WaitFor(m => (string)m["Type"] == type, what ?? type, timeoutMs);

        public List<JObject> Messages()
        {
            lock (_messages)
            {
                // A copy is returned, so callers can enumerate it while the reader keeps adding.
                return _messages.ToList();
            }
        }

        public void Clear()
        {
            lock (_messages)
            {
                _messages.Clear();
            }
        }

        public void Dispose() => _tcp.Close();

        private void Read()
        {
            try
            {
                // SupportMultipleContent lets one reader parse JSON values that follow each other
                // on the stream without separators.
                var reader = new JsonTextReader(new StreamReader(_tcp.GetStream(), Encoding.UTF8)) { SupportMultipleContent = true };
                while (reader.Read())
                {
                    // A top-level value that is not an object makes Load throw, which ends reading
                    // just as a closed socket does.
                    var message = JObject.Load(reader);
                    lock (_messages)
                    {
                        _messages.Add(message);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Closed becomes true once the stream ends or any read error occurs, including the
            // close made by Dispose.
            Closed = true;
        }
    }
}
