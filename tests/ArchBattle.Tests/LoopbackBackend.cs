/*
 * Runs a small HTTP server on a loopback port so a test can act as the game's backend. The
 * constructor finds a free port, starts the HttpListener and launches Serve on the thread pool.
 * Serve handles one request at a time: it records path, JSON body and player header in Requests,
 * then writes back the handler's status and JSON. Requests is a concurrent queue because Serve
 * fills it on a background task while the test reads it. Dispose closes the listener, which ends
 * the serve loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ArchBattle.Tests
{
    /// <summary>
    /// A test's own backend on loopback: each POST is recorded and answered by the test's handler
    /// (status and JSON); paths look like "cloud-code/ArcBattleBackend/GetPlayerProfile".
    /// </summary>
    public sealed class LoopbackBackend : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Func<string, JObject, (int status, string json)> handler;

        public LoopbackBackend(Func<string, JObject, (int status, string json)> handler)
        {
            this.handler = handler;
            // Binding to port 0 lets the system assign a free port, which is read and released so
            // the HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            Task.Run(Serve);
        }

        public string Address { get; }
        public ConcurrentQueue<(string Path, JObject Body, string PlayerId)> Requests { get; } = new ConcurrentQueue<(string, JObject, string)>();

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, this await throws and the loop returns.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                string text = new StreamReader(context.Request.InputStream).ReadToEnd();
                // Trimming slashes turns "/cloud-code/..." into "cloud-code/...", the form the
                // handler compares against.
                string path = context.Request.Url.AbsolutePath.Trim('/');
                // An empty body becomes an empty JObject, so the handler and the recorded request
                // never get null.
                JObject body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                Requests.Enqueue((path, body, context.Request.Headers["X-Player-Id"]));
                var (status, json) = handler(path, body);
                // A null JSON reply is sent as an empty body with the handler's status.
                byte[] reply = Encoding.UTF8.GetBytes(json ?? string.Empty);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
