// Stands in for Realm .NET's Realm, Transaction and Realm.Dynamic: a local object store that holds its
// objects in memory and writes them all to one JSON file at every commit, so that a realm opened again
// from the same file (after a restart) has them. One realm per file is shared by every thread; a lock
// guards the store and one write transaction runs at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;

namespace Realms
{
    public class Realm : IDisposable
    {
        static readonly Dictionary<string, Realm> open = new Dictionary<string, Realm>();
        static readonly object NullKey = new object();

        internal readonly object gate = new object();
        readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        readonly string path;
        readonly Dictionary<string, Table> tables = new Dictionary<string, Table>();
        readonly Dictionary<long, Row> rows = new Dictionary<long, Row>();
        /// <summary>Stored objects of classes this program does not have; written back as read.</summary>
        readonly List<JObject> unknown = new List<JObject>();
        Transaction transaction;
        bool loading;
        int users;
        long nextId = 1, version, seenVersion;

        sealed class Table
        {
            public readonly List<Row> Rows = new List<Row>();
            public readonly Dictionary<object, Row> Keys = new Dictionary<object, Row>();
            public bool HasRemoved;
        }

        Realm(string path)
        {
            this.path = path;
            lock (gate)
                Load(new List<Row>());
        }

        /// <summary>
        /// Opens the realm kept in the file at path (a relative path is in FileSystem.AppDataDirectory).
        /// Every caller shares the one open realm of a file; after the last Dispose the file is read again
        /// by the next GetInstance.
        /// </summary>
        public static Realm GetInstance(string path)
        {
            var full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(FileSystem.AppDataDirectory, path));
            lock (open)
            {
                // Realm .NET confines an instance to the thread that opened it and throws when
                // another thread uses it; this stub hands every caller on every thread the same
                // instance for a file.
                if (!open.TryGetValue(full, out var realm))
                    open[full] = realm = new Realm(full);
                realm.users++;
                return realm;
            }
        }

        public void Dispose()
        {
            // Dispose only counts callers down here. The instance stays usable afterwards, and
            // when the count reaches zero it is only dropped from the table, so the next
            // GetInstance reads the file again. Realm .NET closes the instance, and later use of
            // it throws.
            lock (open)
                if (users > 0 && --users == 0)
                    open.Remove(path);
        }

        public Dynamic DynamicApi => new Dynamic(this);

        public IQueryable<T> All<T>() where T : RealmObjectBase => Query<T>(ClassInfo.Of(typeof(T)).Name);

        public T Find<T>(string primaryKey) where T : RealmObjectBase => (T)FindRow(ClassInfo.Of(typeof(T)).Name, primaryKey);

        /// <summary>Stores obj (and the unstored objects it links to); with update an object of the same key is overwritten.</summary>
        public T Add<T>(T obj, bool update = false) where T : RealmObjectBase
        {
            lock (gate)
                return (T)AddObject(obj, update);
        }

        public void Remove(RealmObjectBase obj)
        {
            if (obj?.row == null || obj.realm != this)
                throw new ArgumentException("The object is not managed by this realm.");
            lock (gate)
                RemoveRow(obj.row);
        }

        public void RemoveRange<T>(IQueryable<T> range) where T : RealmObjectBase
        {
            lock (gate)
                foreach (var obj in range.ToList())
                    RemoveRow(obj.row);
        }

        public Transaction BeginWrite()
        {
            if (transaction?.Thread == Environment.CurrentManagedThreadId)
                throw new InvalidOperationException("The realm is already in a write transaction.");
            writeLock.Wait();
            return transaction = new Transaction(this);
        }

        public void Write(Action action)
        {
            using (var transaction = BeginWrite())
            {
                action();
                transaction.Commit();
            }
        }

        /// <summary>Runs the write on a worker thread.</summary>
        public Task WriteAsync(Action<Realm> action) => Task.Run(() => Write(() => action(this)));

        /// <summary>True when a write was committed since the last Refresh.</summary>
        public bool Refresh()
        {
            lock (gate)
            {
                var changed = seenVersion != version;
                seenVersion = version;
                return changed;
            }
        }

        /// <summary>The string-named access to stored classes.</summary>
        public readonly struct Dynamic
        {
            readonly Realm realm;

            internal Dynamic(Realm realm) => this.realm = realm;

            public IQueryable<dynamic> All(string className) => realm.Query<object>(className);

            public dynamic Find(string className, string primaryKey) => realm.FindRow(className, primaryKey);

            public void RemoveAll(string className)
            {
                lock (realm.gate)
                {
                    realm.CheckWrite();
                    foreach (var row in realm.Live(className).ToList())
                        realm.RemoveRow(row);
                }
            }
        }

        internal void CheckWrite()
        {
            if (transaction == null && !loading)
                throw new InvalidOperationException("Cannot modify managed objects outside of a write transaction.");
        }

        internal RealmObjectBase AddObject(RealmObjectBase obj, bool update)
        {
            CheckWrite();
            if (obj.IsManaged)
                return obj.realm == this ? obj : throw new InvalidOperationException("The object is managed by another realm.");
            var info = ClassInfo.Of(obj.GetType());
            var table = TableOf(info.Name);
            object key = null;
            Row row = null;
            if (info.PrimaryKey != null)
            {
                if (!(info.Helper != null && obj is RealmObject ro && info.Helper.TryGetPrimaryKeyValue(ro, out key)))
                    key = info.PrimaryKey.Property.GetValue(obj);
                if (table.Keys.TryGetValue(key ?? NullKey, out row) && !update)
                    throw new InvalidOperationException($"Attempting to create an object of type '{info.Name}' with an existing primary key value '{key}'.");
            }
            var isNew = row == null;
            // A class that is not woven is stored through its properties: read them before it is managed.
            var values = info.Helper == null ? info.Columns.Select(c => c.Property.GetValue(obj)).ToArray() : null;
            if (isNew)
            {
                row = new Row(nextId++, info);
                rows[row.Id] = row;
                table.Rows.Add(row);
                if (info.PrimaryKey != null)
                {
                    row.Values[info.PrimaryKey.Name] = key;
                    table.Keys[key ?? NullKey] = row;
                }
            }
            row.Instance = obj;
            obj.Bind(this, row);
            if (info.Helper != null)
                info.Helper.CopyToRealm(obj, update, isNew);
            else
                for (var i = 0; i < values.Length; i++)
                {
                    if (values[i] is RealmObjectBase link && !link.IsManaged)
                        AddObject(link, update);
                    info.Columns[i].Property.SetValue(obj, values[i]);
                }
            return obj;
        }

        void RemoveRow(Row row)
        {
            CheckWrite();
            if (row.Removed)
                return;
            row.Removed = true;
            rows.Remove(row.Id);
            var table = TableOf(row.Class.Name);
            table.HasRemoved = true;
            if (row.Class.PrimaryKey != null)
            {
                var key = row.Class.PrimaryKey.Property.GetValue(row.Instance) ?? NullKey;
                if (table.Keys.TryGetValue(key, out var keyed) && keyed == row)
                    table.Keys.Remove(key);
            }
            transaction?.Removed.Add(row);
        }

        RealmObjectBase FindRow(string className, string primaryKey)
        {
            lock (gate)
                return TableOf(className).Keys.TryGetValue((object)primaryKey ?? NullKey, out var row) ? row.Instance : null;
        }

        Table TableOf(string className) => tables.TryGetValue(className, out var table) ? table : tables[className] = new Table();

        List<Row> Live(string className)
        {
            var table = TableOf(className);
            if (table.HasRemoved)
            {
                table.Rows.RemoveAll(r => r.Removed);
                table.HasRemoved = false;
            }
            return table.Rows;
        }

        /// <summary>A query that reads the store each time it is enumerated.</summary>
        internal IQueryable<T> Query<T>(string className, Func<Row, bool> where = null) =>
            new LiveRows<T>(() =>
            {
                lock (gate)
                    return Live(className).Where(r => where == null || where(r)).Select(r => (T)(object)r.Instance).ToArray();
            }).AsQueryable();

        /// <summary>
        /// LINQ runs in memory over a snapshot taken at each enumeration, so query operators that
        /// the Realm .NET LINQ provider rejects as unsupported work in this stub.
        /// </summary>
        sealed class LiveRows<T> : IEnumerable<T>
        {
            readonly Func<T[]> read;

            public LiveRows(Func<T[]> read) => this.read = read;

            public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)read()).GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        internal void EndWrite(Transaction ending, bool commit)
        {
            try
            {
                lock (gate)
                {
                    if (commit)
                    {
                        Save();
                        version++;
                    }
                    else
                        Load(ending.Removed);
                }
            }
            finally
            {
                transaction = null;
                writeLock.Release();
            }
        }

        /// <summary>Writes every stored object to the file (each with its class, row id and stored values; a link as the target's row id).</summary>
        void Save()
        {
            // Objects linked from classes that are not woven are added now, as setting the link would have.
            foreach (var row in rows.Values.ToList())
                foreach (var column in row.Class.Columns)
                    if (column.IsLink && row.Class.Helper == null && column.Property.GetValue(row.Instance) is RealmObjectBase link && !link.IsManaged)
                        AddObject(link, true);
            var objects = new JArray();
            foreach (var table in tables.Keys.ToList())
                foreach (var row in Live(table))
                {
                    var type = row.Class.Type;
                    var stored = new JObject { ["$type"] = type.FullName + ", " + type.Assembly.GetName().Name, ["$id"] = row.Id };
                    foreach (var column in row.Class.Columns)
                    {
                        var value = column.Property.GetValue(row.Instance);
                        stored[column.Name] = value == null ? JValue.CreateNull()
                            : column.IsLink ? (value is RealmObjectBase o && o.realm == this && !o.row.Removed ? new JValue(o.row.Id) : JValue.CreateNull())
                            : JToken.FromObject(value);
                    }
                    objects.Add(stored);
                }
            foreach (var stored in unknown)
                objects.Add(stored);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path + ".tmp", new JObject { ["NextId"] = nextId, ["Objects"] = objects }.ToString(Formatting.None));
            File.Move(path + ".tmp", path, true);
        }

        /// <summary>
        /// Reads the file into the store: on opening, and to roll back a write that was not committed
        /// (rows added since are dropped, removed ones come back, every value is read again).
        /// </summary>
        void Load(List<Row> removed)
        {
            var objects = new List<JObject>();
            if (File.Exists(path))
                using (var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None })
                {
                    var root = JObject.Load(reader);
                    nextId = Math.Max(nextId, (long)root["NextId"]);
                    objects = root["Objects"].Children<JObject>().ToList();
                }
            loading = true;
            try
            {
                unknown.Clear();
                var back = removed.ToDictionary(r => r.Id);
                var found = new List<(Row Row, JObject Stored)>();
                foreach (var stored in objects)
                {
                    var type = Type.GetType((string)stored["$type"], false);
                    if (type == null)
                    {
                        unknown.Add(stored);
                        continue;
                    }
                    var id = (long)stored["$id"];
                    if (!rows.TryGetValue(id, out var row))
                    {
                        if (back.TryGetValue(id, out row))
                            row.Removed = false;
                        else
                        {
                            row = new Row(id, ClassInfo.Of(type));
                            row.Instance = row.Class.Create();
                            row.Instance.Bind(this, row);
                        }
                    }
                    found.Add((row, stored));
                }
                foreach (var row in rows.Values)
                    row.Removed = true;
                rows.Clear();
                tables.Clear();
                foreach (var (row, _) in found)
                {
                    row.Removed = false;
                    rows[row.Id] = row;
                }
                foreach (var (row, stored) in found)
                {
                    row.Values.Clear();
                    foreach (var column in row.Class.Columns)
                    {
                        var token = stored[column.Name];
                        var value = column.Default;
                        if (token != null && token.Type != JTokenType.Null)
                            value = column.IsLink ? (rows.TryGetValue((long)token, out var target) ? target.Instance : null)
                                : token.ToObject(column.Property.PropertyType);
                        column.Property.SetValue(row.Instance, value);
                    }
                    var table = TableOf(row.Class.Name);
                    table.Rows.Add(row);
                    if (row.Class.PrimaryKey != null)
                        table.Keys[row.Class.PrimaryKey.Property.GetValue(row.Instance) ?? NullKey] = row;
                }
            }
            finally
            {
                loading = false;
            }
        }
    }

    /// <summary>A write: Commit stores the changes in the file; Dispose without Commit undoes them.</summary>
    public class Transaction : IDisposable
    {
        readonly Realm realm;
        bool ended;
        internal readonly int Thread = Environment.CurrentManagedThreadId;
        internal readonly List<Row> Removed = new List<Row>();

        internal Transaction(Realm realm) => this.realm = realm;

        public void Commit()
        {
            if (ended)
                throw new InvalidOperationException("The transaction has already ended.");
            ended = true;
            realm.EndWrite(this, true);
        }

        public void Dispose()
        {
            if (ended)
                return;
            ended = true;
            realm.EndWrite(this, false);
        }
    }
}
