// Stands in for the backend's data: users and sessions, stores and operators, the customer data
// capture setups, loyalty customers, activation tokens, offline tables, devices, files and the
// outbox (SMS codes and e-mails are printed in the log instead of being sent). All in memory,
// loaded from seed.json and the files/ folder beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlreRa.Server
{
    /// <summary>One SMS or e-mail the server "sent"; it is printed in the log instead.</summary>
    public class OutboxMessage
    {
        public DateTime Time { get; set; }
        public string Kind { get; set; }    // "sms", "mail", "passwordreset"
        public string To { get; set; }
        public string Text { get; set; }
        public string Code { get; set; }    // SMS code, if any
        public string Token { get; set; }   // activation or reset token, if any
    }

    public class Session
    {
        public string Token, Env, DeviceId, DeviceRef, Store;
        public JsonObject User;
        public DateTime LastUsed;
    }

    public class SyncRow { public string Id; public JsonNode[] Values; public long Version; public bool Deleted; public DateTime Date; }

    public class SyncTable { public string[] Fields; public Dictionary<string, SyncRow> Rows = new Dictionary<string, SyncRow>(); }

    public class ServerState
    {
        public readonly object Lock = new object();
        public string Environment { get; private set; }
        public List<JsonObject> Users = new List<JsonObject>(), Stores = new List<JsonObject>(), Setups = new List<JsonObject>();
        /// <summary>REST classes (kLoyaltyCustomer, kLoyaltyCustomerActivationToken, kDeviceLog, kDeviceSettings, …).</summary>
        public Dictionary<string, List<JsonObject>> Data = new Dictionary<string, List<JsonObject>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, SyncTable> Tables = new Dictionary<string, SyncTable>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Every row an app uploaded, by table name, as it came.</summary>
        public Dictionary<string, List<JsonObject>> Uploads = new Dictionary<string, List<JsonObject>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Known devices by device reference: DeviceId, DeviceNo, settings{}.</summary>
        public Dictionary<string, JsonObject> Devices = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        public Dictionary<string, (byte[] Bytes, string Type)> Files = new Dictionary<string, (byte[], string)>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> PasswordResets = new Dictionary<string, string>();
        public List<OutboxMessage> Outbox = new List<OutboxMessage>();
        /// <summary>The app upgrade offered at login: toupgrade ("0"/"1"), version, apk (a file path).</summary>
        public JsonObject Upgrade = new JsonObject { ["toupgrade"] = "0", ["version"] = "", ["apk"] = "" };
        public TimeSpan SessionTimeout = TimeSpan.FromHours(8);
        /// <summary>Life of an activation token (the waiting list shows tokens expiring after now + 7 days - 30 minutes).</summary>
        public TimeSpan TokenLifetime = TimeSpan.FromDays(30);
        /// <summary>Rows per OffLine_GetNextPackage page.</summary>
        public int PageSize = 3;
        public SocketHub Hub = new SocketHub();
        long version;
        int deviceCounter, customerCounter;
        readonly Random random = new Random();

        public static ServerState Load(string seedPath)
        {
            var seed = JsonNode.Parse(File.ReadAllText(seedPath)).AsObject();
            var s = new ServerState { Environment = (string)seed["environment"] };
            List<JsonObject> list(string key) => (seed[key] as JsonArray ?? new JsonArray()).Select(n => n.AsObject()).ToList();
            s.Users = list("users"); s.Stores = list("stores"); s.Setups = list("cdcsetups");
            foreach (var kv in seed["data"]?.AsObject() ?? new JsonObject())
                s.Data[kv.Key] = kv.Value.AsArray().Select(n => n.DeepClone().AsObject()).ToList();
            foreach (var t in s.Data.GetValueOrDefault("kLoyaltyCustomerActivationToken") ?? new List<JsonObject>())
                if (t["expiration"] == null) t["expiration"] = Stamp(DateTime.Now + s.TokenLifetime);
            s.customerCounter = s.Customers.Count;
            foreach (var kv in seed["sync"]?.AsObject() ?? new JsonObject())
            {
                var table = new SyncTable { Fields = kv.Value["fields"].AsArray().Select(f => (string)f).ToArray() };
                foreach (var row in kv.Value["rows"].AsArray())
                {
                    var a = row.AsArray();
                    var r = new SyncRow { Id = (string)a[0], Values = a.Skip(1).Select(v => v?.DeepClone()).ToArray(), Version = ++s.version, Date = DateTime.UtcNow };
                    table.Rows[r.Id] = r;
                }
                s.Tables[kv.Key] = table;
            }
            var dir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(seedPath)), "files");
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir))
                    s.Files["/files/" + Path.GetFileName(f)] = (File.ReadAllBytes(f), ContentType(f));
            return s;
        }

        public static string ContentType(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".pdf": return "application/pdf";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".apk": return "application/vnd.android.package-archive";
                default: return "application/octet-stream";
            }
        }

        public static string Stamp(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss");
        public static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        public List<JsonObject> Class(string name) { lock (Lock) return Data.TryGetValue(name, out var l) ? l : Data[name] = new List<JsonObject>(); }
        public List<JsonObject> Customers => Class("kLoyaltyCustomer");
        public List<JsonObject> ActivationTokens => Class("kLoyaltyCustomerActivationToken");

        #region Sessions
        public Session Login(string user, string password, string env, out string error)
        {
            error = null;
            var u = Users.FirstOrDefault(x => Eq((string)x["username"], user) && (string)x["password"] == password);
            if (u == null) { error = "Invalid user name or password"; return null; }
            if (!string.IsNullOrEmpty(env) && !Eq(env, Environment)) { error = $"Environment '{env}' not found"; return null; }
            var s = new Session { Token = NewToken(), User = u, Env = string.IsNullOrEmpty(env) ? Environment : env, LastUsed = DateTime.UtcNow };
            lock (Lock) Sessions[s.Token] = s;
            Log($"login: {u["username"]} in {s.Env}");
            return s;
        }

        /// <summary>The session of a token ("Syvatec &lt;token&gt;" or the bare token); null when missing or stale.</summary>
        public Session Authenticate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim();
            if (value.StartsWith("Syvatec", StringComparison.OrdinalIgnoreCase)) value = value.Substring(7).Trim();
            lock (Lock)
            {
                if (!Sessions.TryGetValue(value, out var s)) return null;
                if (DateTime.UtcNow - s.LastUsed > SessionTimeout) { Sessions.Remove(value); return null; }
                s.LastUsed = DateTime.UtcNow;
                return s;
            }
        }

        /// <summary>Drops every session: the next call of each app gets 401 and logs in again.</summary>
        public void ExpireSessions() { lock (Lock) Sessions.Clear(); Log("all sessions expired"); }

        /// <summary>Registers the device that logs in with a store and gives back its settings (DeviceId, DeviceNo, …) as the app stores them.</summary>
        public string DeviceSettings(string deviceref, string deviceid, string settings, bool reset, JsonObject info)
        {
            lock (Lock)
            {
                if (!Devices.TryGetValue(deviceref, out var d)) Devices[deviceref] = d = new JsonObject { ["settings"] = new JsonObject() };
                foreach (var kv in info) d[kv.Key] = kv.Value?.DeepClone();
                var set = d["settings"].AsObject();
                if (reset) { set.Clear(); d.Remove("DeviceNo"); }
                if (!string.IsNullOrEmpty(settings))
                    foreach (var o in JsonNode.Parse(settings).AsArray())
                        foreach (var kv in o.AsObject())
                            if (kv.Key != "DeviceId" && kv.Key != "DeviceNo") set[kv.Key] = Query.Text(kv.Value);
                if (d["DeviceId"] == null) d["DeviceId"] = deviceid;
                if (d["DeviceNo"] == null) d["DeviceNo"] = (++deviceCounter).ToString();
                var result = new JsonArray { new JsonObject { ["DeviceId"] = (string)d["DeviceId"] }, new JsonObject { ["DeviceNo"] = (string)d["DeviceNo"] } };
                foreach (var kv in set) result.Add(new JsonObject { [kv.Key] = kv.Value?.DeepClone() });
                return result.ToJsonString();
            }
        }
        #endregion

        #region Outbox
        public void Log(string text) => Console.WriteLine("[server] " + text);

        public OutboxMessage Send(string kind, string to, string text, string code = null, string token = null)
        {
            var m = new OutboxMessage { Time = DateTime.Now, Kind = kind, To = to, Text = text, Code = code, Token = token };
            lock (Lock) Outbox.Add(m);
            Log($"{kind.ToUpperInvariant()} to {to}: {text}");
            return m;
        }

        /// <summary>The last SMS code sent (to a phone number, if given).</summary>
        public string LastSmsCode(string phone = null)
        {
            lock (Lock) return Outbox.LastOrDefault(m => m.Kind == "sms" && (phone == null || NormalizePhone(m.To) == NormalizePhone(phone)))?.Code;
        }

        public static string NormalizePhone(string p)
        {
            if (string.IsNullOrEmpty(p)) return p;
            var s = new string(p.Where(c => char.IsDigit(c) || c == '+').ToArray());
            return s.StartsWith("00") ? "+" + s.Substring(2) : s;
        }
        #endregion

        #region Offline tables
        /// <summary>Inserts, changes or deletes a row of an offline table and tells the apps (change_notify).</summary>
        public void ChangeRow(string table, string id, JsonObject values, bool deleted = false)
        {
            lock (Lock)
            {
                if (!Tables.TryGetValue(table, out var t)) throw new KeyNotFoundException("Sync definition not found for table " + table);
                ApplyRow(t, id, deleted, values == null ? null : t.Fields.Select(f => values.FirstOrDefault(kv => Eq(kv.Key, f)).Value?.DeepClone()).ToArray());
            }
            Log($"row {(deleted ? "deleted" : "changed")}: {table} {id}");
            NotifyChange(table);
        }

        public void ApplyRow(SyncTable t, string id, bool deleted, JsonNode[] values)
        {
            if (!t.Rows.TryGetValue(id, out var r)) t.Rows[id] = r = new SyncRow { Id = id, Values = new JsonNode[t.Fields.Length] };
            if (values != null) r.Values = values;
            r.Deleted = deleted; r.Version = ++version; r.Date = DateTime.UtcNow;
        }

        public void NotifyChange(params string[] tables) =>
            Hub.Broadcast("change_notify", new JsonObject { ["alias_list"] = new JsonArray(tables.Select(x => (JsonNode)x).ToArray()), ["random_delay"] = 0 }, Environment);
        #endregion

        #region Customers and activation tokens
        public string NewCustomerCode() { lock (Lock) return "C" + (++customerCounter).ToString("000000"); }
        public string NewSmsCode() { lock (Lock) return random.Next(0, 1000000).ToString("000000"); }

        public JsonObject Customer(string id) { lock (Lock) return Customers.FirstOrDefault(c => (string)c["id"] == id); }

        /// <summary>Creates a VALIDATEACCOUNT token for a customer and sends its e-mail or SMS.</summary>
        public JsonObject NewActivationToken(JsonObject customer, bool sms, string store, JsonObject payload, string host)
        {
            var t = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["token"] = NewToken(), ["customer"] = (string)customer["id"],
                ["expiration"] = Stamp(DateTime.Now + TokenLifetime), ["used"] = "0", ["code"] = sms ? NewSmsCode() : "",
                ["template"] = sms ? "VALIDATEACCOUNT_SMS" : "VALIDATEACCOUNT_MAIL", ["tokensource"] = sms ? "SMS" : "Mail",
                ["source"] = "AlreRa", ["processistruction"] = "VALIDATEACCOUNT", ["store"] = store,
                ["payload"] = payload.ToJsonString()
            };
            lock (Lock)
            {
                foreach (var old in ActivationTokens.Where(x => (string)x["customer"] == (string)customer["id"] && (string)x["used"] != "1"))
                    Expire(old);
                ActivationTokens.Add(t);
            }
            if (sms)
                Send("sms", (string)customer["mobilenumber"], $"Your activation code is {t["code"]}", (string)t["code"], (string)t["token"]);
            else
                Send("mail", (string)customer["emailaddress"], $"Confirm your e-mail address: http://{host}/v2.0/activate?token={t["token"]}", null, (string)t["token"]);
            return t;
        }

        public static void Expire(JsonObject token) { token["used"] = "1"; token["expiration"] = Stamp(DateTime.Now); }

        public JsonObject FindToken(string token) { lock (Lock) return ActivationTokens.FirstOrDefault(t => (string)t["token"] == token); }

        /// <summary>Checks a token (and its SMS code): "" when the customer is now active, else why not.</summary>
        public string UseToken(JsonObject t, string code)
        {
            lock (Lock)
            {
                if (t == null) return "notfound";
                if ((string)t["used"] == "1") return "used";
                if (DateTime.Parse((string)t["expiration"]) < DateTime.Now) return "expired";
                if (!string.IsNullOrEmpty((string)t["code"]) && (string)t["code"] != code) return "invalidcode";
                Expire(t);
                var c = Customer((string)t["customer"]);
                if (c != null) { c["status"] = "active"; c["activationdate"] = Stamp(DateTime.Now); }
            }
            Log($"customer {t["customer"]} activated by {t["tokensource"]}");
            return "";
        }
        #endregion

        /// <summary>Offers an app upgrade at the next login (version and the file to download).</summary>
        public void OfferUpgrade(string newVersion, byte[] file)
        {
            lock (Lock)
            {
                var path = $"/files/upgrade/AlreRa-{newVersion}.apk";
                Files[path] = (file ?? Array.Empty<byte>(), "application/vnd.android.package-archive");
                Upgrade = new JsonObject { ["toupgrade"] = "1", ["version"] = newVersion, ["apk"] = path };
            }
            Log($"upgrade offered: {newVersion}");
        }

        public string Json(JsonNode n) => n?.ToJsonString(JsonOptions) ?? "null";
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    }
}
