// Stands in for the backend's message service: the WebSocket at /ws where apps register their
// services (WSregister, acked with receivedbyserver) and receive messages such as change_notify,
// and the same messages queued for apps that poll (OmniCommerce_ServicePolling) instead.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace AlreRa.Server
{
    public class SocketHub
    {
        class Client
        {
            public WebSocket Socket;
            public readonly SemaphoreSlim Sending = new SemaphoreSlim(1, 1);
            public readonly HashSet<string> Services = new HashSet<string>();
        }

        readonly ConcurrentDictionary<Client, byte> clients = new ConcurrentDictionary<Client, byte>();
        readonly ConcurrentDictionary<string, ConcurrentQueue<JsonObject>> pollers = new ConcurrentDictionary<string, ConcurrentQueue<JsonObject>>();

        bool refuse;
        /// <summary>While true, /ws refuses the socket (503) and the open sockets are dropped, so apps poll instead.</summary>
        public bool Refuse
        {
            get => refuse;
            set { refuse = value; if (value) foreach (var c in clients.Keys) c.Socket.Abort(); }
        }

        /// <summary>Services registered over open sockets (one entry per socket and service).</summary>
        public int RegisteredServices => clients.Keys.Sum(c => c.Services.Count);

        /// <summary>Messages sent to sockets, newest last (method and JSON), for a reader of the log.</summary>
        public ConcurrentQueue<string> Sent { get; } = new ConcurrentQueue<string>();

        public static JsonObject Envelope(string method, string messageid = null, string container = null) => new JsonObject
        {
            ["authtoken"] = "00000000-0000-0000-0000-000000000000", ["messageid"] = messageid ?? Guid.NewGuid().ToString(),
            ["recipients"] = container == null ? null : new JsonObject { ["container"] = container },
            ["created"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), ["expireon"] = DateTime.UtcNow.AddHours(2).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["deliveryconfirmation"] = false, ["method"] = method
        };

        public async Task Run(HttpContext ctx, ServerState state)
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            if (Refuse) { ctx.Response.StatusCode = 503; state.Log("websocket refused"); return; }
            var client = new Client { Socket = await ctx.WebSockets.AcceptWebSocketAsync() };
            clients[client] = 0;
            state.Log("websocket opened from " + ctx.Connection.RemoteIpAddress);
            var buffer = new byte[8192];
            try
            {
                while (client.Socket.State == WebSocketState.Open)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await client.Socket.ReceiveAsync(buffer, ctx.RequestAborted);
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        ms.Write(buffer, 0, r.Count);
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await client.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                        break;
                    }
                    var text = Encoding.UTF8.GetString(ms.ToArray());
                    JsonObject msg;
                    try { msg = JsonNode.Parse(text) as JsonObject; } catch { state.Log("websocket: not JSON: " + text); continue; }
                    if (msg?["WSregister"] is JsonObject reg)
                    {
                        foreach (var srv in reg["services"] as JsonArray ?? new JsonArray())
                            lock (client.Services) client.Services.Add((string)srv?["id"]);
                        var ack = new JsonObject
                        {
                            ["envelope"] = Envelope("WSregister", (string)msg["envelope"]?["messageid"], (string)reg["container"]),
                            ["WSregister"] = new JsonObject { ["container"] = (string)reg["container"], ["services"] = reg["services"]?.DeepClone(), ["receivedbyserver"] = true }
                        };
                        state.Log("websocket: registered " + string.Join(",", client.Services));
                        await SendTo(client, ack.ToJsonString());
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException) { }
            finally { clients.TryRemove(client, out _); }
        }

        async Task SendTo(Client c, string text)
        {
            await c.Sending.WaitAsync();
            try { await c.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception) { }
            finally { c.Sending.Release(); }
        }

        /// <summary>Sends a message to every registered socket and queues it for every polling app.</summary>
        public void Broadcast(string method, JsonObject payload, string container)
        {
            var msg = new JsonObject { ["envelope"] = Envelope(method, null, container), [method] = payload };
            var text = msg.ToJsonString();
            Sent.Enqueue(text);
            foreach (var c in clients.Keys.Where(c => c.Services.Count > 0)) _ = SendTo(c, text);
            foreach (var q in pollers.Values) q.Enqueue(msg);
        }

        /// <summary>Messages waiting for a polling app (key: its services and attributes); the first poll only starts its queue.</summary>
        public JsonArray Poll(string key)
        {
            var result = new JsonArray();
            if (!pollers.TryGetValue(key, out var q)) { pollers[key] = new ConcurrentQueue<JsonObject>(); return result; }
            while (q.TryDequeue(out var m)) result.Add(m.DeepClone());
            return result;
        }
    }
}
