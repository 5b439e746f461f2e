// Stands in for the backend's services behind /execservice.vcmd?commands=…: user and system info,
// stores and operators, the incremental search, offline sync packages, service polling, password
// and avatar changes, board data, and the loyalty commands of the add-in (setup, existence checks,
// enrollment, activation tokens and SMS codes). Each returns the "data" of the reply.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace AlreRa.Server
{
    public static class Commands
    {
        static async Task<JsonNode> Body(HttpContext ctx)
        {
            var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }

        static string S(JsonNode n) => Query.Text(n);
        static string Arg(Dictionary<string, string> a, string k) => a.TryGetValue(k, out var v) ? v : null;

        public static async Task<JsonNode> Run(ServerState st, Session ses, string name, Dictionary<string, string> a, HttpContext ctx)
        {
            switch (name.ToLowerInvariant())
            {
                case "ping": return null;
                case "getuserinfo": return UserInfo(ses, Arg(a, "unlocksession"));
                case "getsysteminfo":
                    return new JsonObject { ["logEnabled"] = true, ["incrementalsearchCount"] = 50, ["websocketurl"] = (ctx.Request.IsHttps ? "wss://" : "ws://") + ctx.Request.Host + "/ws" };
                case "posible_getcurrentstoreoperator":
                    {
                        var op = Store(st, Arg(a, "store"))?["operators"]?.AsArray().FirstOrDefault(o => ServerState.Eq(S(o["user"]), S(ses.User["username"])));
                        if (op == null) throw new CommandException($"No store operator for {ses.User["username"]} in store {Arg(a, "store")}");
                        return Operator(op);
                    }
                case "posible_validatestoreoperator":
                    {
                        var user = st.Users.FirstOrDefault(u => ServerState.Eq(S(u["username"]), Arg(a, "username")) && S(u["password"]) == Arg(a, "password"));
                        var op = user == null ? null : Store(st, Arg(a, "store"))?["operators"]?.AsArray().FirstOrDefault(o => ServerState.Eq(S(o["user"]), S(user["username"])));
                        if (op == null) throw new CommandException("Invalid store operator credentials");
                        return Operator(op);
                    }
                case "incrementalsearch": return IncrementalSearch(st, a);
                case "omnicommerce_servicepolling":
                    {
                        var body = await Body(ctx);
                        var key = body?["services"]?.ToJsonString() ?? ses.Token;
                        return new JsonObject { ["messages"] = st.Hub.Poll(key) };
                    }
                case "offline_getnextpackage": return NextPackage(st, Arg(a, "table"), (await Body(ctx))?.AsObject() ?? new JsonObject());
                case "offline_uploadpackage": Upload(st, ses, Arg(a, "table"), (await Body(ctx))?.AsObject()); return null;
                case "changeuserpassword":
                    if (S(ses.User["password"]) != Arg(a, "oldpassword")) throw new CommandException("The old password is not correct");
                    if (string.IsNullOrEmpty(Arg(a, "newpassword"))) throw new CommandException("The new password is empty");
                    ses.User["password"] = Arg(a, "newpassword");
                    st.Log($"password of {ses.User["username"]} changed");
                    return null;
                case "changeuseravatar":
                    {
                        var ms = new MemoryStream();
                        await ctx.Request.Body.CopyToAsync(ms);
                        var file = new string((Arg(a, "filename") ?? "avatar.png").Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_').ToArray());
                        var url = $"/files/avatars/{ses.User["id"]}/{DateTime.Now.Ticks}-{file}";
                        lock (st.Lock) st.Files[url] = (ms.ToArray(), ServerState.ContentType(file));
                        ses.User["avatar"] = url;
                        st.Log($"avatar of {ses.User["username"]}: {url} ({ms.Length} bytes)");
                        return new JsonObject { ["url"] = url };
                    }
                case "posible_sendstoremail": st.Send("mail", Arg(a, "mail"), $"Store {Arg(a, "storeid")} mail, template {Arg(a, "mailtemplate")}"); return null;
                case "posible_sendreceiptmail": st.Send("mail", Arg(a, "mail"), $"Receipt (template {Arg(a, "mailtemplate")}): {(await Body(ctx))?.ToJsonString()}"); return null;
                case "loyaltycdc_getsetup": return GetSetup(st, Arg(a, "name"), Arg(a, "hash"));
                case "loyaltyapp_validateenrollment": return Enroll(st, ses, Setup(st, Arg(a, "cdcsetup")), (await Body(ctx)).AsObject(), Arg(a, "issuestore"), Arg(a, "cardcode"), ctx);
                case "loyalty_updateenrollment": return UpdateEnrollment(st, ses, Setup(st, Arg(a, "cdcsetup")), (await Body(ctx)).AsObject(), Arg(a, "issuestore"), ctx);
                case "loyaltycrm_appendtosubscribedqueue": return Subscribe(st, ses, (await Body(ctx)).AsObject(), ctx);
                case "loyalty_email_exists": return Result(FindBy(st, "emailaddress", Arg(a, "value"), Arg(a, "existingcustomertoken")) != null);
                case "loyalty_phone_exists": return Result(FindBy(st, "mobilenumber", Arg(a, "value"), Arg(a, "existingcustomertoken")) != null);
                case "loyalty_cardcode_exists": return Result(ByCard(st, Arg(a, "value")) != null);
                case "loyaltyapp_getcustomerdatabycardcode":
                    {
                        var c = ByCard(st, Arg(a, "cardcode")) ?? throw new CommandException($"Card {Arg(a, "cardcode")} not found");
                        if (Arg(a, "failifactive") == "true" && S(c["status"]) == "active") throw new CommandException("The customer of this card is already active");
                        return new JsonObject { ["record"] = Public(c) };
                    }
                case "loyaltyapp_processtoken":
                    {
                        var status = st.UseToken(st.FindToken(Arg(a, "token")), Arg(a, "code"));
                        return new JsonObject { ["result"] = status == "" ? "ok" : "ko", ["token"] = Arg(a, "token"), ["status"] = status, ["error"] = status == "" ? null : "The code is not valid (" + status + ")" };
                    }
                case "loyaltyapp_resendtoken": return Resend(st, Arg(a, "token"), ctx);
                case "loyaltyapp_regeneratetoken": return Regenerate(st, ses, (await Body(ctx)).AsObject(), ctx);
                case "loyalty_turnoffnormalization":
                    (st.Customer(Arg(a, "customertoken")) ?? throw new CommandException("Customer not found"))["normalization"] = false;
                    return new JsonObject();
                default: throw new CommandException($"Unknown command '{name}'");
            }
        }

        static JsonObject Result(bool exists) => new JsonObject { ["result"] = exists ? 1 : 0 };

        static JsonObject UserInfo(Session ses, string locksession)
        {
            var u = ses.User;
            return new JsonObject
            {
                ["sessionname"] = $"{u["username"]}@{ses.Env}", ["username"] = S(u["username"]), ["environmentname"] = ses.Env,
                ["languagecode"] = S(u["language"]) ?? "en", ["languagedescription"] = S(u["languagedescription"]) ?? "English",
                ["dateformat"] = S(u["dateformat"]) ?? "dd/mm/yyyy", ["timeformat"] = S(u["timeformat"]) ?? "hh:nn:ss",
                ["decimalseparator"] = ",", ["thousandseparator"] = ".", ["currencysymbol"] = "€", ["dateseparator"] = "/", ["timeseparator"] = ":",
                ["userid"] = S(u["id"]), ["usercode"] = S(u["code"]), ["logEnabled"] = true, ["syvateclanguagecode"] = S(u["language"]) ?? "en",
                ["Avatar"] = S(u["avatar"]) ?? "", ["locksession"] = string.IsNullOrEmpty(locksession) ? ses.Token.Substring(0, 8) : locksession,
                ["externaluser"] = false, ["isadministrator"] = u["isadministrator"]?.GetValue<bool>() ?? false
            };
        }

        static JsonObject Store(ServerState st, string id) => st.Stores.FirstOrDefault(s => S(s["id"]) == id || ServerState.Eq(S(s["code"]), id));

        static JsonObject Operator(JsonNode op)
        {
            var r = op.DeepClone().AsObject();
            r.Remove("user");
            return r;
        }

        #region incremental search and REST data
        static JsonObject IncrementalSearch(ServerState st, Dictionary<string, string> a)
        {
            var cls = Arg(a, "class");
            IEnumerable<JsonObject> src = ServerState.Eq(cls, "kStore") ? st.Stores : ServerState.Eq(cls, "kLoyaltyCDCSetup") ? st.Setups : st.Class(cls);
            var filter = Query.ParseFilter(Arg(a, "filter"));
            var prop = Arg(a, "searchproperty") ?? "description";
            var value = Arg(a, "searchvalue") ?? Arg(a, "value");
            var list = src.Where(r => filter == null || filter.Match(r))
                .Where(r => string.IsNullOrEmpty(value) || (Arg(a, "searchmode") == "sw"
                    ? (S(r[prop]) ?? "").StartsWith(value, StringComparison.OrdinalIgnoreCase)
                    : (S(r[prop]) ?? "").Contains(value, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(r => S(r[prop]), StringComparer.OrdinalIgnoreCase).ToList();
            if (int.TryParse(Arg(a, "limit"), out var limit) && limit > 0) list = list.Take(limit).ToList();
            var extra = (Arg(a, "additionaldisplayfields") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var records = new JsonArray();
            foreach (var r in list)
            {
                var o = new JsonObject { ["id"] = S(r["id"]), ["code"] = S(r["code"]), ["description"] = S(r["description"]) };
                foreach (var path in extra)
                {
                    var parts = path.Split('.');
                    var at = o;
                    for (int i = 0; i < parts.Length - 1; i++) at = (at[parts[i]] as JsonObject) ?? (JsonObject)(at[parts[i]] = new JsonObject());
                    at[parts[^1]] = Query.Values(r, path).FirstOrDefault()?.DeepClone();
                }
                records.Add(o);
            }
            return new JsonObject { ["records"] = records };
        }

        /// <summary>The public view of a customer record (the password is only shown as set).</summary>
        static JsonObject Public(JsonObject c)
        {
            var r = c.DeepClone().AsObject();
            if (!string.IsNullOrEmpty(S(r["password"]))) r["password"] = "********";
            return r;
        }

        /// <summary>GET {env}/api/data/{class}[/{id}]: one record, or the filtered, sorted page; null when unknown.</summary>
        public static JsonNode RestData(ServerState st, string cls, string id, string filter, string sort, int pagesize, bool showids, out bool more)
        {
            more = false;
            List<JsonObject> src;
            lock (st.Lock) src = ServerState.Eq(cls, "kStore") ? st.Stores.ToList() : st.Data.TryGetValue(cls, out var l) ? l.ToList() : null;
            if (src == null) return null;
            JsonObject view(JsonObject r) { var o = ServerState.Eq(cls, "kLoyaltyCustomer") ? Public(r) : r.DeepClone().AsObject(); if (!showids) o.Remove("id"); return o; }
            if (!string.IsNullOrEmpty(id)) { var r = src.FirstOrDefault(x => S(x["id"]) == id); return r == null ? null : view(r); }
            var expr = Query.ParseFilter(filter);
            var list = Query.Sort(src.Where(r => expr == null || expr.Match(r)), sort).Cast<JsonObject>().ToList();
            if (pagesize > 0 && list.Count > pagesize) { more = true; list = list.Take(pagesize).ToList(); }
            return new JsonArray(list.Select(r => (JsonNode)view(r)).ToArray());
        }
        #endregion

        #region offline sync
        /// <summary>
        /// The next page of rows changed after "timestamp" (the row version the app has). The first
        /// request of a run has no last_timestamp: it is set to where the run started, so total_rows
        /// counts the whole run. A page with no rows ends the run.
        /// </summary>
        static JsonObject NextPackage(ServerState st, string table, JsonObject req)
        {
            lock (st.Lock)
            {
                if (table == null || !st.Tables.TryGetValue(table, out var t)) throw new CommandException($"Sync definition not found for table {table}");
                long.TryParse(S(req["timestamp"]), out var from);
                bool first = req["last_timestamp"] == null;
                long start = first ? from : long.TryParse(S(req["last_timestamp"]), out var s0) ? s0 : from;
                var fields = (req["fields"] as JsonArray)?.Select(f => f is JsonObject o ? S(o["name"] ?? o["Name"]) : S(f)).ToArray();
                int[] order = fields != null && fields.Length > 0 && fields.All(f => t.Fields.Any(x => ServerState.Eq(x, f)))
                    ? fields.Select(f => Array.FindIndex(t.Fields, x => ServerState.Eq(x, f))).ToArray()
                    : Enumerable.Range(0, t.Fields.Length).ToArray();
                var page = t.Rows.Values.Where(r => r.Version > from && !(from == 0 && r.Deleted)).OrderBy(r => r.Version).Take(st.PageSize).ToList();
                var rows = new JsonArray();
                foreach (var r in page)
                    rows.Add(r.Deleted ? new JsonObject { ["id"] = r.Id, ["deleted"] = true, ["date"] = r.Date.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") }
                        : new JsonObject { ["id"] = r.Id, ["deleted"] = false, ["date"] = r.Date.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), ["values"] = new JsonArray(order.Select(i => r.Values[i]?.DeepClone()).ToArray()) });
                var last = page.Count > 0 ? page[^1].Version : from;
                var res = new JsonObject
                {
                    ["table"] = table, ["timestamp"] = last.ToString(), ["last_timestamp"] = start.ToString(), ["group"] = S(req["group"]) ?? table,
                    ["fields"] = new JsonArray(order.Select(i => (JsonNode)t.Fields[i]).ToArray()), ["rows"] = rows, ["row_version"] = last,
                    ["total_rows"] = t.Rows.Values.Count(r => r.Version > start && !(start == 0 && r.Deleted))
                };
                if (first && from == 0) res["clear"] = true;
                return res;
            }
        }

        /// <summary>Stores uploaded rows: offline tables take them as changes; OfflineREST rows are replayed (device logs and settings).</summary>
        static void Upload(ServerState st, Session ses, string table, JsonObject req)
        {
            var rows = req?["rows"] as JsonArray ?? new JsonArray();
            bool changed = false;
            lock (st.Lock)
            {
                if (!st.Uploads.TryGetValue(table ?? "", out var store)) st.Uploads[table ?? ""] = store = new List<JsonObject>();
                foreach (var row in rows.OfType<JsonObject>())
                {
                    var copy = row.DeepClone().AsObject();
                    copy["deviceid"] = ses.DeviceId; copy["received"] = ServerState.Stamp(DateTime.Now);
                    store.Add(copy);
                    if (table != null && st.Tables.TryGetValue(table, out var t))
                    {
                        st.ApplyRow(t, S(row["id"]), row["deleted"]?.GetValue<bool>() == true, (row["values"] as JsonArray)?.Select(v => v?.DeepClone()).Concat(new JsonNode[t.Fields.Length]).Take(t.Fields.Length).ToArray());
                        changed = true;
                    }
                    else if (ServerState.Eq(table, "OfflineREST") && row["values"] is JsonArray v && v.Count >= 8)
                        Replay(st, ses, S(row["id"]), S(v[0]), S(v[1]), S(v[2]), S(v[3]), S(v[5]), S(v[7]));
                }
            }
            st.Log($"upload: {rows.Count} rows of {table} from device {ses.DeviceId}");
            if (changed) st.NotifyChange(table);
        }

        /// <summary>An offline REST call: a POST to data/kDeviceLog adds a log, a PATCH to data/kDeviceSettings sets device settings.</summary>
        static void Replay(ServerState st, Session ses, string id, string description, string owner, string date, string verb, string parameter, string content)
        {
            JsonNode body;
            try { body = JsonNode.Parse(content ?? "null"); } catch (System.Text.Json.JsonException) { body = content; }
            if (ServerState.Eq(parameter, "kDeviceSettings"))
            {
                foreach (var s in (body as JsonArray ?? new JsonArray(body?.DeepClone())).OfType<JsonObject>())
                {
                    var dref = S(s["deviceref"]) ?? ses.DeviceRef ?? "";
                    if (!st.Devices.TryGetValue(dref, out var d)) st.Devices[dref] = d = new JsonObject { ["settings"] = new JsonObject() };
                    d["settings"][S(s["name"])] = S(s["value"]);
                    var list = st.Class("kDeviceSettings");
                    list.RemoveAll(x => S(x["deviceref"]) == dref && S(x["name"]) == S(s["name"]));
                    list.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["deviceref"] = dref, ["application"] = S(s["application"]), ["name"] = S(s["name"]), ["value"] = S(s["value"]) });
                }
            }
            else
                st.Class(parameter ?? "kUnknown").Add(new JsonObject { ["id"] = id, ["description"] = description, ["owner"] = owner, ["date"] = date, ["verb"] = verb, ["content"] = body?.DeepClone() });
        }
        #endregion

        #region board data
        /// <summary>Board "enrollments": customers enrolled and activated per hour of a day (in a store, if given).</summary>
        public static async Task<JsonNode> BoardData(ServerState st, HttpContext ctx)
        {
            var req = await Body(ctx);
            var board = S(req?["board"]);
            if (!ServerState.Eq(board, "enrollments")) throw new CommandException($"Board '{board}' not found");
            var p = req["params"];
            var day = DateTime.TryParse(S(p?["date"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : DateTime.Today;
            var store = S(p?["store"]);
            int hours = int.TryParse(S(p?["hour"]), out var h) ? Math.Clamp(h, 0, 23) : 23;
            List<JsonObject> customers;
            lock (st.Lock) customers = st.Customers.Where(c => string.IsNullOrEmpty(store) || S(c["issuestore"]) == store).ToList();
            DateTime? at(JsonObject c, string k) => DateTime.TryParse(S(c[k]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var x) ? x : null;
            var data = new JsonArray();
            for (int hour = 0; hour <= hours; hour++)
            {
                double count(string k) => customers.Count(c => at(c, k) is DateTime x && x.Date == day && x.Hour == hour);
                data.Add(new JsonObject { ["key_hash"] = hour, ["keys"] = new JsonArray(hour.ToString("00")), ["values"] = new JsonArray(count("createdate"), count("activationdate")) });
            }
            return new JsonArray(new JsonObject
            {
                ["name"] = board, ["fromdate"] = day.ToString("yyyy-MM-dd"), ["todate"] = day.ToString("yyyy-MM-dd"),
                ["keys"] = new JsonArray("hour"), ["series"] = new JsonArray("enrollments", "activations"), ["data"] = data
            });
        }
        #endregion

        #region loyalty
        static JsonObject Setup(ServerState st, string name) =>
            st.Setups.FirstOrDefault(s => S(s["id"]) == name || ServerState.Eq(S(s["code"]), name)) ?? throw new CommandException($"Customer data capture setup '{name}' not found");

        static string Hash(JsonObject s) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s.ToJsonString()))).ToLowerInvariant();

        static JsonObject GetSetup(ServerState st, string name, string hash)
        {
            var s = Setup(st, name);
            var h = Hash(s);
            if (hash == h) return new JsonObject { ["keepCache"] = true, ["hash"] = h };
            return new JsonObject
            {
                ["barcode_mandatory"] = s["barcode_mandatory"]?.DeepClone() ?? 0, ["enrollmentData"] = s["enrollmentData"]?.DeepClone(),
                ["setup"] = s["setup"]?.DeepClone(), ["keepCache"] = false, ["hash"] = h, ["ui"] = s["ui"]?.DeepClone()
            };
        }

        static IEnumerable<JsonObject> Props(JsonObject setup) =>
            setup["enrollmentData"]?["properties"]?.AsArray().SelectMany(sec => sec["properties"].AsArray()).OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

        static string PropName(JsonObject setup, string type) => S(Props(setup).FirstOrDefault(p => ServerState.Eq(S(p["Type"]), type))?["name"]);

        static JsonObject FindBy(ServerState st, string key, string value, string except)
        {
            if (string.IsNullOrEmpty(value)) return null;
            lock (st.Lock)
                return st.Customers.FirstOrDefault(c => S(c["id"]) != except && (key == "mobilenumber"
                    ? ServerState.NormalizePhone(S(c[key])) == ServerState.NormalizePhone(value) : ServerState.Eq(S(c[key]), value.Trim())));
        }

        static JsonObject ByCard(ServerState st, string card)
        {
            if (string.IsNullOrEmpty(card)) return null;
            lock (st.Lock) return st.Customers.FirstOrDefault(c => (c["loyaltycards"] as JsonArray)?.Any(x => S(x?["code"]) == card) == true);
        }

        /// <summary>Writes the enrollment values into a customer record, under the names the REST data uses.</summary>
        static void Apply(JsonObject setup, JsonObject body, JsonObject c)
        {
            foreach (var p in Props(setup))
            {
                var name = S(p["name"]);
                if (name == null || !body.ContainsKey(name)) continue;
                var key = name.ToLowerInvariant().Replace('.', '_');
                var type = (S(p["Type"]) ?? "").ToLowerInvariant();
                var v = body[name];
                JsonNode value;
                if (S(p["Primitive"]) == "date")
                    value = DateTime.TryParse(S(v), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd") : null;
                else if (S(p["List"]) == "true")
                {
                    // k<Table> lists arrive as padded ids ("0001,0003") from the picker, or as the items'
                    // description_1 from an edit that kept them; they are stored as the items' code_1.
                    var table = setup["setup"]?[S(p["Type"])?.Substring(1) ?? ""] as JsonArray;
                    var parts = (v as JsonArray ?? new JsonArray()).SelectMany(x => (S(x) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    value = new JsonArray(parts.Select(x => (JsonNode)(table?.FirstOrDefault(i => int.TryParse(x, out var n) && S(i["id"]) == n.ToString() || S(i["description_1"]) == x) is JsonNode it ? S(it["code_1"]) : x)).ToArray());
                }
                else if ((p["items"] is JsonArray items && items.Count > 0) || S(p["Primitive"]) == "smallint" || S(p["Primitive"]) == "int")
                    value = int.TryParse(S(v), out var n) ? n : null;
                else value = S(v);
                if (type.StartsWith("k") && S(p["List"]) != "true") key += "_code";
                c[key] = value;
            }
        }

        /// <summary>The flat string payload of an activation token (what the waiting list shows).</summary>
        static JsonObject Payload(JsonObject body, string store)
        {
            var o = new JsonObject();
            foreach (var kv in body)
                if (kv.Key != "Password" && kv.Key != "Signature" && kv.Value != null)
                    o[kv.Key] = kv.Value is JsonArray arr ? string.Join(", ", arr.Select(S)) : S(kv.Value);
            if (o["DateOfBirth"] != null && DateTime.TryParse(S(o["DateOfBirth"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) o["DateOfBirth"] = d.ToString("yyyy-MM-dd");
            o["IssueStore"] = store;
            return o;
        }

        static JsonArray Check(ServerState st, JsonObject setup, JsonObject body, string except, bool all)
        {
            var detail = new JsonArray();
            foreach (var p in Props(setup))
            {
                var v = body[S(p["name"])];
                bool empty = v == null || (v is JsonArray a && a.Count == 0) || string.IsNullOrWhiteSpace(S(v));
                if (S(p["mandatory"]) == "true" && empty && (all || body.ContainsKey(S(p["name"]))))
                    detail.Add(new JsonObject { ["ref"] = S(p["name"]), ["info"] = $"{p["label"]} is required" });
            }
            string mail = PropName(setup, "tkemail"), phone = PropName(setup, "tkphonenumber");
            if (mail != null && FindBy(st, "emailaddress", S(body[mail]), except) != null) detail.Add(new JsonObject { ["ref"] = mail, ["info"] = "The e-mail address is already used" });
            if (phone != null && S(setup["setup"]?["AccountActivation_EmailOrPhoneCheckExists"]) == "1" && FindBy(st, "mobilenumber", S(body[phone]), except) != null)
                detail.Add(new JsonObject { ["ref"] = phone, ["info"] = "The mobile number is already used" });
            return detail;
        }

        static JsonObject Invalid(JsonArray detail) => new JsonObject { ["status"] = "error", ["error"] = "The data is not valid", ["detail"] = detail, ["actions"] = new JsonArray(), ["require_confirm_email"] = false };

        static JsonObject Valid(JsonObject token, bool confirmEmail) => new JsonObject
        {
            ["status"] = "", ["error"] = null, ["detail"] = new JsonArray(), ["require_confirm_email"] = confirmEmail,
            ["actions"] = token != null && S(token["tokensource"]) == "SMS"
                ? new JsonArray(new JsonObject { ["type"] = "validatemobilenumber", ["phonenumber"] = S(token["phonenumber"]), ["token"] = S(token["token"]) }) : new JsonArray()
        };

        /// <summary>Which activation a customer gets: "sms", "email" or null (none, or no contact to send to).</summary>
        static string Choice(JsonObject setup, string asked, JsonObject c)
        {
            if (S(setup["setup"]?["DisableMailDoubleOptin"]) == "1") return null;
            bool mail = !string.IsNullOrEmpty(S(c["emailaddress"])), sms = !string.IsNullOrEmpty(S(c["mobilenumber"]));
            var mode = asked ?? S(setup["setup"]?["AccountActivation_Mode"]);
            if (ServerState.Eq(mode, "sms") && sms) return "sms";
            if (ServerState.Eq(mode, "email") && mail) return "email";
            return mail ? "email" : sms ? "sms" : null;
        }

        static JsonObject Activate(ServerState st, JsonObject c, string choice, string store, JsonObject payload, HttpContext ctx)
        {
            if (choice == null) return null;
            var t = st.NewActivationToken(c, choice == "sms", store, payload, ctx.Request.Host.ToString());
            t["phonenumber"] = S(c["mobilenumber"]);
            return t;
        }

        static JsonObject Enroll(ServerState st, Session ses, JsonObject setup, JsonObject body, string store, string card, HttpContext ctx)
        {
            var detail = Check(st, setup, body, null, true);
            if (!string.IsNullOrEmpty(card) && ByCard(st, card) != null) detail.Add(new JsonObject { ["ref"] = "cardcode", ["info"] = $"The card {card} is already used" });
            if (detail.Count > 0) return Invalid(detail);
            var c = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["code"] = st.NewCustomerCode(), ["status"] = "toactivate", ["createdate"] = ServerState.Stamp(DateTime.Now),
                ["issuestore"] = store, ["favoritestore"] = S(body["FavoriteStore"]), ["password"] = S(body["Password"]), ["signature"] = S(body["Signature"]),
                ["loyaltycards"] = string.IsNullOrEmpty(card) ? new JsonArray() : new JsonArray(new JsonObject { ["code"] = card }), ["customers"] = new JsonArray()
            };
            Apply(setup, body, c);
            var choice = Choice(setup, S(body["ActivationChoice"]), c);
            if (choice == null) c["status"] = "active";
            lock (st.Lock) st.Customers.Add(c);
            st.Log($"customer {c["code"]} enrolled by {ses.User["username"]}: {c["name"]} {c["surname"]}");
            return Valid(Activate(st, c, choice, store, Payload(body, store), ctx), choice == "email");
        }

        static JsonObject UpdateEnrollment(ServerState st, Session ses, JsonObject setup, JsonObject body, string store, HttpContext ctx)
        {
            var c = st.Customer(S(body["ID"])) ?? throw new CommandException($"Customer '{body["ID"]}' not found");
            var detail = Check(st, setup, body, S(c["id"]), false);
            if (detail.Count > 0) return Invalid(detail);
            string mail = S(c["emailaddress"]), phone = S(c["mobilenumber"]);
            lock (st.Lock)
            {
                Apply(setup, body, c);
                if (!string.IsNullOrEmpty(S(body["Password"]))) c["password"] = S(body["Password"]);
                if (!string.IsNullOrEmpty(S(body["Signature"]))) c["signature"] = S(body["Signature"]);
                c["modifydate"] = ServerState.Stamp(DateTime.Now);
            }
            st.Log($"customer {c["code"]} updated by {ses.User["username"]}");
            // A changed e-mail address (or a mobile number to verify by SMS) needs a new confirmation.
            bool mailChanged = !ServerState.Eq(mail, S(c["emailaddress"])) && !string.IsNullOrEmpty(S(c["emailaddress"]));
            bool phoneChanged = ServerState.NormalizePhone(phone) != ServerState.NormalizePhone(S(c["mobilenumber"])) && !string.IsNullOrEmpty(S(c["mobilenumber"]));
            var asked = S(body["ActivationChoice"]);
            string choice = asked == "sms" && phoneChanged ? "sms" : mailChanged ? "email" : null;
            if (S(setup["setup"]?["DisableMailDoubleOptin"]) == "1") choice = null;
            if (choice != null) c["status"] = "toactivate";
            return Valid(Activate(st, c, choice, store ?? S(c["issuestore"]), Payload(body, store ?? S(c["issuestore"])), ctx), choice == "email");
        }

        /// <summary>Contact mode: the subscription is queued; an e-mail confirmation is sent unless double opt-in is off.</summary>
        static JsonObject Subscribe(ServerState st, Session ses, JsonObject body, HttpContext ctx)
        {
            var store = st.Stores.FirstOrDefault(s => ServerState.Eq(S(s["code"]), S(body["pointofsubscription"])));
            var c = new JsonObject { ["id"] = S(body["ID"]) ?? Guid.NewGuid().ToString(), ["date"] = ServerState.Stamp(DateTime.Now), ["emailaddress"] = S(body["mailaddress"]), ["mobilenumber"] = S(body["mobilephone"]), ["data"] = body.DeepClone() };
            lock (st.Lock) st.Class("kContactSubscription").Add(c);
            st.Log($"contact subscribed by {ses.User["username"]}: {c["emailaddress"]}");
            JsonObject t = null;
            if (S(body["disablemaildoubleoptin"]) != "1" && !string.IsNullOrEmpty(S(c["emailaddress"])))
                t = Activate(st, c, "email", S(store?["id"]), Payload(body, S(store?["id"])), ctx);
            var r = Valid(t, t != null);
            r["status"] = "success";
            return r;
        }

        static JsonObject Resend(ServerState st, string token, HttpContext ctx)
        {
            var t = st.FindToken(token);
            var c = t == null ? null : st.Customer(S(t["customer"]));
            if (c == null || S(t["used"]) == "1" || S(t["tokensource"]) != "SMS")
                return new JsonObject { ["result"] = "ko", ["token"] = null, ["status"] = "notfound", ["error"] = "No SMS code is waiting for this token" };
            var n = st.NewActivationToken(c, true, S(t["store"]), JsonNode.Parse(S(t["payload"])).AsObject(), ctx.Request.Host.ToString());
            return new JsonObject { ["result"] = "ok", ["token"] = S(n["token"]), ["status"] = "", ["error"] = null };
        }

        /// <summary>The waiting list: a token's customer gets a new e-mail address or mobile number and a new e-mail or SMS.</summary>
        static JsonObject Regenerate(ServerState st, Session ses, JsonObject body, HttpContext ctx)
        {
            var t = st.FindToken(S(body["activationtoken"])) ?? throw new CommandException("Activation token not found");
            var c = st.Customer(S(t["customer"])) ?? throw new CommandException("Customer not found");
            var payload = JsonNode.Parse(S(t["payload"])).AsObject();
            string mail = S(body["EmailAddress"]), phone = S(body["MobileNumber"]), choice = S(body["ActivationChoice"])?.ToLowerInvariant();
            if (FindBy(st, "emailaddress", mail, S(c["id"])) != null) return Invalid(new JsonArray(new JsonObject { ["ref"] = "EmailAddress", ["info"] = "The e-mail address is already used" }));
            lock (st.Lock)
            {
                if (!string.IsNullOrEmpty(mail)) { c["emailaddress"] = mail; payload["EmailAddress"] = mail; }
                if (!string.IsNullOrEmpty(phone)) { c["mobilenumber"] = phone; payload["MobileNumber"] = phone; }
            }
            if (choice == "sms" && string.IsNullOrEmpty(S(c["mobilenumber"]))) return Invalid(new JsonArray(new JsonObject { ["ref"] = "MobileNumber", ["info"] = "No mobile number" }));
            if (choice != "sms" && string.IsNullOrEmpty(S(c["emailaddress"]))) return Invalid(new JsonArray(new JsonObject { ["ref"] = "EmailAddress", ["info"] = "No e-mail address" }));
            st.Log($"activation of {c["code"]} sent again by {ses.User["username"]} ({choice})");
            return Valid(Activate(st, c, choice == "sms" ? "sms" : "email", S(t["store"]), payload, ctx), choice != "sms");
        }
        #endregion
    }
}
