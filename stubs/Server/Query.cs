// Stands in for the backend's command-line and filter parsers: "name key(value) key(value)…" as the
// app writes it after /execservice.vcmd?commands=, and the filter language of api/data and
// incrementalsearch: field(x) eq('v'), ne, gt, ge, lt, le, lk('%v%'), joined by suffix and(…)/or(…).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlreRa.Server
{
    public static class Query
    {
        /// <summary>Splits a command line into its name and its key(value) arguments.</summary>
        public static string ParseCommand(string line, out Dictionary<string, string> args)
        {
            args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            line = (line ?? "").Trim();
            int i = 0;
            while (i < line.Length && line[i] != ' ') i++;
            var name = line.Substring(0, i);
            while (i < line.Length)
            {
                while (i < line.Length && line[i] == ' ') i++;
                int k = i;
                while (i < line.Length && line[i] != '(' && line[i] != ' ') i++;
                var key = line.Substring(k, i - k);
                if (i >= line.Length || line[i] != '(') { if (key.Length > 0) args[key] = ""; continue; }
                int end = Close(line, i, key.Equals("filter", StringComparison.OrdinalIgnoreCase));
                args[key] = line.Substring(i + 1, end - i - 1);
                i = end + 1;
            }
            return name;
        }

        /// <summary>Index of the parenthesis closing the one at open (quotes counted when asked).</summary>
        static int Close(string s, int open, bool quotes)
        {
            int depth = 0; bool inq = false;
            for (int i = open; i < s.Length; i++)
            {
                char c = s[i];
                if (quotes && c == '\'') { inq = !inq; continue; }
                if (inq) continue;
                if (c == '(') depth++;
                else if (c == ')' && --depth == 0) return i;
            }
            return s.LastIndexOf(')') > open ? s.LastIndexOf(')') : s.Length;
        }

        #region Filter language
        public abstract class Expr { public abstract bool Match(JsonNode record); }

        class Cond : Expr
        {
            public string Path, Op, Value;
            public override bool Match(JsonNode record) =>
                Op == "ne" ? !Values(record, Path).Any(v => Compare(v, "eq", Value))
                           : Values(record, Path).Any(v => Compare(v, Op, Value));
        }

        class Bin : Expr
        {
            public Expr L, R; public bool And;
            public override bool Match(JsonNode record) => And ? L.Match(record) && R.Match(record) : L.Match(record) || R.Match(record);
        }

        /// <summary>Parses a filter; null or empty text gives null (everything matches).</summary>
        public static Expr ParseFilter(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            int i = 0;
            var e = ParseExpr(text, ref i);
            Skip(text, ref i);
            if (i < text.Length) throw new FormatException("Unexpected text in filter at " + i + ": " + text.Substring(i));
            return e;
        }

        static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static string Word(string s, ref int i)
        {
            Skip(s, ref i);
            int k = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
            return s.Substring(k, i - k).ToLowerInvariant();
        }

        static void Expect(string s, ref int i, char c)
        {
            Skip(s, ref i);
            if (i >= s.Length || s[i] != c) throw new FormatException($"'{c}' expected in filter at {i}: {s}");
            i++;
        }

        static Expr ParseExpr(string s, ref int i)
        {
            Expr left = ParseTerm(s, ref i);
            while (true)
            {
                int save = i;
                var w = Word(s, ref i);
                if (w != "and" && w != "or") { i = save; return left; }
                Expect(s, ref i, '(');
                var right = ParseExpr(s, ref i);
                Expect(s, ref i, ')');
                left = new Bin { L = left, R = right, And = w == "and" };
            }
        }

        static Expr ParseTerm(string s, ref int i)
        {
            Skip(s, ref i);
            if (i < s.Length && s[i] == '(')
            {
                i++;
                var inner = ParseExpr(s, ref i);
                Expect(s, ref i, ')');
                return inner;
            }
            var w = Word(s, ref i);
            if (w != "field") throw new FormatException("field(…) expected in filter: " + s);
            Expect(s, ref i, '(');
            int k = i;
            while (i < s.Length && s[i] != ')') i++;
            var path = s.Substring(k, i - k).Trim();
            Expect(s, ref i, ')');
            var op = Word(s, ref i);
            if (!new[] { "eq", "ne", "gt", "ge", "lt", "le", "lk" }.Contains(op)) throw new FormatException("Unknown operator '" + op + "' in filter: " + s);
            Expect(s, ref i, '(');
            Skip(s, ref i);
            string value;
            if (i < s.Length && s[i] == '\'')
            {
                var sb = new StringBuilder();
                i++;
                while (i < s.Length)
                {
                    if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                value = sb.ToString();
            }
            else
            {
                int v = i;
                while (i < s.Length && s[i] != ')') i++;
                value = s.Substring(v, i - v).Trim();
            }
            Expect(s, ref i, ')');
            return new Cond { Path = path, Op = op, Value = value };
        }

        /// <summary>Values at a dotted path; arrays on the way are walked, "a.b" also finds a flat "a_b".</summary>
        public static IEnumerable<JsonNode> Values(JsonNode node, string path)
        {
            var found = Walk(node, path.Split('.'), 0).ToList();
            if (found.Count == 0 && path.Contains('.')) found = Walk(node, new[] { path.Replace('.', '_') }, 0).ToList();
            return found;
        }

        static IEnumerable<JsonNode> Walk(JsonNode node, string[] parts, int at)
        {
            if (node is JsonArray arr) { foreach (var item in arr) foreach (var r in Walk(item, parts, at)) yield return r; yield break; }
            if (at == parts.Length) { yield return node; yield break; }
            if (node is JsonObject obj)
            {
                var kv = obj.FirstOrDefault(p => string.Equals(p.Key, parts[at], StringComparison.OrdinalIgnoreCase));
                if (kv.Key != null) foreach (var r in Walk(kv.Value, parts, at + 1)) yield return r;
            }
        }

        public static string Text(JsonNode v) =>
            v == null ? null : v is JsonValue jv && jv.TryGetValue(out string s) ? s : v.ToJsonString();

        static bool Compare(JsonNode node, string op, string value)
        {
            var a = Text(node);
            if (op == "lk")
                return a != null && Regex.IsMatch(a, "^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            int c;
            if (a == null) c = string.IsNullOrEmpty(value) ? 0 : -1;
            else if (a == "true" || a == "false") c = (a == "true" ? "1" : "0") == value || a == value.ToLowerInvariant() ? 0 : 1;
            else if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) c = x.CompareTo(y);
            else if (a.Length >= 10 && value.Length >= 10 && DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out var da) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var db)) c = da.CompareTo(db);
            else c = op == "eq" ? (string.Equals(a, value, StringComparison.OrdinalIgnoreCase) ? 0 : 1) : string.Compare(a, value, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "eq": return c == 0;
                case "gt": return c > 0;
                case "ge": return c >= 0;
                case "lt": return c < 0;
                default: return c <= 0;
            }
        }

        /// <summary>Sorts by "a,b" (a leading '-' or a trailing " desc" sorts that key downwards).</summary>
        public static IEnumerable<JsonNode> Sort(IEnumerable<JsonNode> records, string sort)
        {
            if (string.IsNullOrWhiteSpace(sort)) return records;
            IOrderedEnumerable<JsonNode> sorted = null;
            foreach (var part in sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                bool desc = part.StartsWith("-") || part.EndsWith(" desc", StringComparison.OrdinalIgnoreCase);
                var key = part.TrimStart('-', '+').Split(' ')[0];
                Func<JsonNode, string> f = r => Text(Values(r, key).FirstOrDefault()) ?? "";
                sorted = sorted == null ? (desc ? records.OrderByDescending(f, StringComparer.OrdinalIgnoreCase) : records.OrderBy(f, StringComparer.OrdinalIgnoreCase))
                                        : (desc ? sorted.ThenByDescending(f, StringComparer.OrdinalIgnoreCase) : sorted.ThenBy(f, StringComparer.OrdinalIgnoreCase));
            }
            return sorted ?? records;
        }
        #endregion
    }
}
