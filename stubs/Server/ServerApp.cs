// Stands in for the backend the app talks to: builds the web application with the command
// endpoints (/v2.0/exec*.vcmd), the REST data API (/{environment}/api/data/…), files, the
// WebSocket and a few control endpoints of the stand-in (change a row, offer an upgrade, expire
// sessions, read the outbox, refuse the socket, forget a table). Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreRa.Server
{
    public static class Program
    {
        public static void Main(string[] args) => ServerApp.Build(args).Run();
    }

    /// <summary>Thrown by a command to answer success:false with this message.</summary>
    public class CommandException : Exception { public CommandException(string m) : base(m) { } }

    public static class ServerApp
    {
        static int requestCounter;

        /// <summary>
        /// Builds the server. seedPath defaults to seed.json beside the program; url (e.g.
        /// "http://127.0.0.1:0" for a free port) overrides --urls.
        /// </summary>
        public static WebApplication Build(string[] args, string seedPath = null, string url = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args ?? Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var state = ServerState.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            builder.Services.AddSingleton(state);
            if (url != null) builder.WebHost.UseUrls(url);
            var app = builder.Build();
            app.UseWebSockets();
            Map(app, state);
            app.Lifetime.ApplicationStarted.Register(() => state.Log($"listening on {string.Join(", ", app.Urls)}; environment {state.Environment}"));
            return app;
        }

        /// <summary>Builds and starts the server on a loopback address (port 0 = a free port).</summary>
        public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:0", string seedPath = null)
        {
            var app = Build(Array.Empty<string>(), seedPath, url);
            await app.StartAsync();
            return app;
        }

        public static ServerState State(WebApplication app) => app.Services.GetRequiredService<ServerState>();

        /// <summary>The host to type in the app's Settings, e.g. "127.0.0.1:5080".</summary>
        public static string Host(WebApplication app) => new Uri(app.Urls.First()).Authority;

        static void Map(WebApplication app, ServerState state)
        {
            app.MapPost("/v2.0/execlogin.vcmd", async ctx =>
            {
                var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
                string f(string k) => form?[k].ToString();
                var session = state.Login(f("v_username"), f("v_password"), f("v_environmentname"), out var error);
                if (session == null) { await Reply(ctx, state, null, "login", null, error); return; }
                string settings = null;
                if (!string.IsNullOrEmpty(f("deviceref")))
                {
                    session.DeviceRef = f("deviceref"); session.DeviceId = f("deviceid"); session.Store = f("store");
                    var info = new JsonObject { ["devicename"] = f("devicename"), ["store"] = f("store"), ["application"] = f("application"), ["version"] = f("version"), ["lastlogin"] = ServerState.Stamp(DateTime.Now) };
                    settings = state.DeviceSettings(session.DeviceRef, session.DeviceId, f("settings"), f("reset") == "true", info);
                }
                var data = new JsonObject
                {
                    ["envName"] = session.Env, ["envList"] = new JsonArray(state.Environment),
                    ["version"] = (string)state.Upgrade["version"], ["toupgrade"] = (string)state.Upgrade["toupgrade"], ["apk"] = (string)state.Upgrade["apk"],
                    ["settings"] = settings
                };
                ctx.Response.Headers["Authorization"] = "Syvatec " + session.Token;
                await Reply(ctx, state, session, "login", data);
            });

            app.MapPost("/v2.0/execpasswordreset.vcmd", async ctx =>
            {
                string mail = ctx.Request.Query["mail"], env = ctx.Request.Query["environment"];
                var user = state.Users.FirstOrDefault(u => ServerState.Eq((string)u["email"], mail));
                string code = "200", text;
                if (!string.IsNullOrEmpty(env) && !ServerState.Eq(env, state.Environment)) { code = "404"; text = $"Environment '{env}' not found"; }
                else if (user == null) { code = "404"; text = $"No user with the e-mail address {mail}"; }
                else
                {
                    var token = ServerState.NewToken();
                    lock (state.Lock) state.PasswordResets[token] = (string)user["username"];
                    state.Send("passwordreset", mail, $"Password reset for {user["username"]} ({ctx.Request.Query["reason"]}): http://{ctx.Request.Host}/v2.0/resetpassword?token={token}", null, token);
                    text = "An e-mail to reset the password was sent to " + mail;
                }
                var status = new JsonObject { ["root"] = new JsonObject { ["status"] = new JsonObject { ["statusCode"] = code, ["statusDescription"] = text, ["elapsedTime"] = 0 } } };
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(state.Json(status));
            });

            // The link of the password reset e-mail: sets a new password and shows it.
            app.MapGet("/v2.0/resetpassword", async ctx =>
            {
                string user;
                lock (state.Lock) if (state.PasswordResets.Remove(ctx.Request.Query["token"].ToString(), out user)) { }
                var u = state.Users.FirstOrDefault(x => (string)x["username"] == user);
                if (u == null) { ctx.Response.StatusCode = 404; await ctx.Response.WriteAsync("This link is not valid any more."); return; }
                var password = "Pw" + state.NewSmsCode();
                u["password"] = password;
                state.Log($"password of {user} reset to {password}");
                await ctx.Response.WriteAsync($"The new password of {user} is {password}");
            });

            // The link of the activation e-mail.
            app.MapGet("/v2.0/activate", async ctx =>
            {
                var status = state.UseToken(state.FindToken(ctx.Request.Query["token"]), null);
                await ctx.Response.WriteAsync(status == "" ? "Your account is active." : "Activation failed: " + status);
            });

            app.MapPost("/v2.0/execservice.vcmd", async (HttpContext ctx) =>
            {
                var raw = ctx.Request.QueryString.Value ?? "";
                int at = raw.IndexOf("commands=", StringComparison.Ordinal);
                var line = at < 0 ? "" : Uri.UnescapeDataString(raw.Substring(at + 9));
                var name = Query.ParseCommand(line, out var args);
                var session = state.Authenticate(ctx.Request.Headers.Authorization);
                if (session == null && !ServerState.Eq(name, "ping")) { ctx.Response.StatusCode = 401; return; }
                await Run(ctx, state, session, name, Commands.Run(state, session, name, args, ctx));
            });

            app.MapPost("/v2.0/api/RetrieveBoardData", async (HttpContext ctx) =>
            {
                var session = state.Authenticate(ctx.Request.Headers.Authorization);
                if (session == null) { ctx.Response.StatusCode = 401; return; }
                await Run(ctx, state, session, "RetrieveBoardData", Commands.BoardData(state, ctx));
            });

            app.MapGet("/{env}/api/data/{cls}/{id?}", async (HttpContext ctx, string env, string cls, string id) =>
            {
                var session = state.Authenticate(ctx.Request.Headers.Authorization.ToString() is string h && h != "" ? h : ctx.Request.Query["Authorization"]);
                if (session == null) { ctx.Response.StatusCode = 401; return; }
                if (!ServerState.Eq(env, state.Environment)) { ctx.Response.StatusCode = 404; await ctx.Response.WriteAsync("Environment not found"); return; }
                var q = ctx.Request.Query;
                JsonNode result;
                try { result = Commands.RestData(state, cls, id, q["filter"], q["sort"], int.TryParse(q["pagesize"], out var n) ? n : -1, q["showids"] != "false", out var more); if (more) ctx.Response.Headers["syvatec-extrarecordexists"] = "true"; }
                catch (FormatException ex) { ctx.Response.StatusCode = 400; await ctx.Response.WriteAsync(ex.Message); return; }
                if (result == null) { ctx.Response.StatusCode = 404; return; }
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(state.Json(result));
            });

            app.MapGet("/files/{**path}", async (HttpContext ctx, string path) =>
            {
                if (state.Authenticate(ctx.Request.Query["Authorization"].ToString() is string t && t != "" ? t : ctx.Request.Headers.Authorization) == null) { ctx.Response.StatusCode = 401; return; }
                (byte[] Bytes, string Type) file;
                bool found;
                lock (state.Lock) found = state.Files.TryGetValue("/files/" + path, out file);
                if (!found) { ctx.Response.StatusCode = 404; return; }
                ctx.Response.ContentType = file.Type;
                await ctx.Response.Body.WriteAsync(file.Bytes);
            });

            app.Map("/ws", ctx => state.Hub.Run(ctx, state));

            // Control endpoints of the stand-in (no app calls them).
            app.MapPost("/control/change", async ctx =>
            {
                var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                var row = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body)?.AsObject();
                string table = ctx.Request.Query["table"], id = ctx.Request.Query["id"].ToString() is string i && i != "" ? i : (string)row?["id"] ?? Guid.NewGuid().ToString();
                try { state.ChangeRow(table, id, row, ctx.Request.Query["deleted"] == "true"); await ctx.Response.WriteAsync($"changed {table} {id}"); }
                catch (KeyNotFoundException ex) { ctx.Response.StatusCode = 404; await ctx.Response.WriteAsync(ex.Message); }
            });
            app.MapPost("/control/upgrade", async ctx =>
            {
                var ms = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(ms);
                state.OfferUpgrade(ctx.Request.Query["version"], ms.ToArray());
                await ctx.Response.WriteAsync("upgrade offered");
            });
            // refuse=true: the WebSocket is refused (apps fall back to polling); refuse=false: accepted again.
            app.MapPost("/control/socket", async ctx =>
            {
                state.Hub.Refuse = ctx.Request.Query["refuse"] == "true";
                await ctx.Response.WriteAsync(state.Hub.Refuse ? "websocket refused" : "websocket accepted");
            });
            // known=false: the offline table is put aside, so a sync of it fails as for a table the server doesn't know; known=true: back.
            var forgotten = new Dictionary<string, SyncTable>(StringComparer.OrdinalIgnoreCase);
            app.MapPost("/control/table", async ctx =>
            {
                string name = ctx.Request.Query["name"];
                bool known = ctx.Request.Query["known"] != "false";
                lock (state.Lock)
                    if (known && forgotten.Remove(name, out var t)) state.Tables[name] = t;
                    else if (!known && state.Tables.Remove(name, out t)) forgotten[name] = t;
                await ctx.Response.WriteAsync($"table {name} {(known ? "known" : "unknown")}");
            });
            app.MapPost("/control/expire-sessions", async ctx => { state.ExpireSessions(); await ctx.Response.WriteAsync("sessions expired"); });
            app.MapGet("/control/outbox", async ctx =>
            {
                JsonArray list;
                lock (state.Lock) list = new JsonArray(state.Outbox.Select(m => (JsonNode)new JsonObject { ["time"] = ServerState.Stamp(m.Time), ["kind"] = m.Kind, ["to"] = m.To, ["text"] = m.Text, ["code"] = m.Code }).ToArray());
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(state.Json(list));
            });
        }

        static async Task Run(HttpContext ctx, ServerState state, Session session, string name, Task<JsonNode> command)
        {
            try { await Reply(ctx, state, session, name, await command); }
            catch (CommandException ex) { await Reply(ctx, state, session, name, null, ex.Message); }
            catch (Exception ex) when (ex is FormatException || ex is System.Text.Json.JsonException || ex is KeyNotFoundException)
            { state.Log($"{name}: {ex.Message}"); await Reply(ctx, state, session, name, null, ex.Message); }
        }

        /// <summary>Writes the reply envelope: success, message, data, error and the envelope of the call.</summary>
        static async Task Reply(HttpContext ctx, ServerState state, Session session, string command, JsonNode data, string error = null)
        {
            int id = Interlocked.Increment(ref requestCounter);
            var now = DateTime.Now;
            var root = new JsonObject
            {
                ["success"] = error == null, ["message"] = error ?? "", ["data"] = data,
                ["error"] = error == null ? null : new JsonObject { ["code"] = 1, ["message"] = error },
                ["envelope"] = new JsonObject
                {
                    ["protocol"] = ctx.Request.Scheme, ["sessionId"] = session?.Token, ["sessionName"] = session == null ? null : $"{session.User["username"]}@{session.Env}",
                    ["environment"] = session?.Env ?? state.Environment, ["sourceIp"] = ctx.Connection.RemoteIpAddress?.ToString(), ["user"] = (string)session?.User["username"],
                    ["request"] = new JsonObject { ["requestId"] = id, ["requestDateTime"] = ServerState.Stamp(now), ["command"] = command },
                    ["response"] = new JsonObject { ["responseId"] = id, ["responseDateTime"] = ServerState.Stamp(DateTime.Now) },
                    ["status"] = new JsonObject { ["statusCode"] = error == null ? "200" : "500", ["statusDescription"] = error ?? "OK", ["elapsedTime"] = 0 }
                }
            };
            if (error != null) state.Log($"{command}: {error}");
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(state.Json(root));
        }
    }
}
