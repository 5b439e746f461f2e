using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Realms;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Xamarin.Forms;

namespace Syvatec.Forms.Helpers
{
    /// <summary>
    /// Helpers and extension methods of the framework: disposal of arrays, detached copies of Realm
    /// objects, applying server rows to Realm and marking local changes for upload, the app's
    /// encryption of QR, NFC and password data, paging, parallel loops, dates and strings.
    /// </summary>
    public static class SyvatecHelpers
    {
        /// <summary>
        /// What happened to a record that must be uploaded.
        /// </summary>
        public enum UpdateSyncAction
        {
            Insert,
            Update,
            Delete
        }

        #region Disposal and copies

        /// <summary>
        /// Disposes every element that is disposable.
        /// </summary>
        public static void Dispose<T>(this T[] items)
        {
            if (items == null) return;
            foreach (var item in items) (item as IDisposable)?.Dispose();
        }

        /// <summary>
        /// An unmanaged copy of a Realm object (links copied too), usable after the Realm moves on;
        /// other values come back as they are.
        /// </summary>
        public static T DetachObject<T>(this T o)
        {
            return (T)Detach(o, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        }

        private static object Detach(object o, Dictionary<object, object> copies)
        {
            if (!(o is RealmObjectBase source) || !source.IsManaged) return o;
            if (copies.TryGetValue(o, out object done)) return done;

            var type = o.GetType();
            var copy = Activator.CreateInstance(type);
            copies[o] = copy;
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || !property.CanWrite || property.GetSetMethod() == null || property.GetIndexParameters().Length > 0) continue;
                if (property.GetCustomAttribute<IgnoredAttribute>() != null || property.DeclaringType == typeof(RealmObjectBase) || property.DeclaringType == typeof(RealmObject)) continue;
                property.SetValue(copy, Detach(property.GetValue(o), copies));
            }
            return copy;
        }

        #endregion

        #region Sync

        private static readonly ConcurrentDictionary<string, Type> realmTypes = new ConcurrentDictionary<string, Type>();
        private static readonly ConcurrentDictionary<Type, KeyValuePair<string, PropertyInfo>[]> syncFields = new ConcurrentDictionary<Type, KeyValuePair<string, PropertyInfo>[]>();

        /// <summary>
        /// The Realm class of a synced table, by class name, in any loaded assembly.
        /// </summary>
        public static Type GetRealmType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return realmTypes.GetOrAdd(name, n => AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .FirstOrDefault(t => t.Name == n && typeof(RealmObjectBase).IsAssignableFrom(t) && !t.IsAbstract));
        }

        /// <summary>
        /// The synced values of a Realm class by JSON name, in declaration order: the serialized
        /// properties except Id and Deleted. Row values follow this order.
        /// </summary>
        public static KeyValuePair<string, PropertyInfo>[] GetSyncFields(Type type)
        {
            return syncFields.GetOrAdd(type, t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.GetSetMethod() != null && p.GetCustomAttribute<IgnoredAttribute>() == null && p.GetCustomAttribute<JsonIgnoreAttribute>() == null)
                .Where(p => p.GetCustomAttribute<JsonPropertyAttribute>() != null)
                .Where(p => p.Name != "Id" && p.Name != "Deleted")
                .OrderBy(p => p.MetadataToken)
                .Select(p => new KeyValuePair<string, PropertyInfo>(p.GetCustomAttribute<JsonPropertyAttribute>().PropertyName ?? p.Name, p))
                .ToArray());
        }

        /// <summary>
        /// Applies one server row (id, deleted and values in GetInlineFields order) to the table
        /// of syncObj: a deleted row is flagged Deleted, any other row is created or updated. The
        /// caller holds the write transaction.
        /// </summary>
        public static void CrudSync(this jsonSyncupdate row, Realm realm, SyncObj syncObj)
        {
            var type = GetRealmType(syncObj.Name) ?? throw new Exception($"Class {syncObj.Name} not found for table {syncObj.Name}");
            var fields = GetSyncFields(type);
            var values = new Dictionary<string, object>();
            for (int i = 0; i < fields.Length && i < (row.values?.Length ?? 0); i++)
                values[fields[i].Key] = row.values[i];
            Apply(realm, syncObj, type, row.id, row.deleted == true, values);
        }

        /// <summary>
        /// Applies one server object (its keys are the JSON names of the table's properties, plus
        /// Id and an optional Deleted) to the table of syncObj. The caller holds the write
        /// transaction.
        /// </summary>
        public static void CrudSync(this JObject obj, Realm realm, SyncObj syncObj)
        {
            var type = GetRealmType(syncObj.Name) ?? throw new Exception($"Class {syncObj.Name} not found for table {syncObj.Name}");
            var id = (obj.GetValue("Id", StringComparison.OrdinalIgnoreCase) ?? obj.GetValue("id"))?.ToString();
            var deleted = obj.GetValue("Deleted", StringComparison.OrdinalIgnoreCase);
            var values = new Dictionary<string, object>();
            foreach (var field in GetSyncFields(type))
            {
                var token = obj.GetValue(field.Key, StringComparison.OrdinalIgnoreCase);
                if (token != null) values[field.Key] = token;
            }
            Apply(realm, syncObj, type, id, deleted?.Type == JTokenType.Boolean && (bool)deleted, values);
        }

        private static void Apply(Realm realm, SyncObj syncObj, Type type, string id, bool deleted, Dictionary<string, object> values)
        {
            if (string.IsNullOrEmpty(id)) return;
            var existing = realm.DynamicApi.Find(type.Name, id) as RealmObjectBase;
            var record = existing ?? (RealmObjectBase)Activator.CreateInstance(type);
            var fields = GetSyncFields(type);

            if (existing == null) type.GetProperty("Id")?.SetValue(record, id);
            type.GetProperty("Deleted")?.SetValue(record, deleted);
            if (!deleted)
            {
                foreach (var field in fields.Where(i => values.ContainsKey(i.Key)))
                {
                    field.Value.SetValue(record, ToType(values[field.Key], field.Value.PropertyType));
                }
            }
            if (existing == null && !deleted) realm.Add(record, true);
        }

        /// <summary>
        /// A row value as the property type: text "7" becomes 7, JSON values their .NET value.
        /// </summary>
        private static object ToType(object value, Type type)
        {
            if (value is JToken token) value = token.Type == JTokenType.Null ? null : token is JValue v ? v.Value : token.ToString(Formatting.None);
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            return ChangeType(Convert.ToString(value, CultureInfo.InvariantCulture), type);
        }

        /// <summary>
        /// Marks a local record for upload: a SyncData entry (keyed by the record's id) with its
        /// class, date and deleted flag, in the package of its table unless that package is being
        /// uploaded right now (SyncTaskQueue links it before the next upload). The caller holds
        /// the write transaction.
        /// </summary>
        public static void UpdateSync(this RealmObjectBase obj, Realm realm, string id, UpdateSyncAction action)
        {
            var className = obj.GetType().Name;
            var data = realm.Find<SyncData>(id) ?? new SyncData { Id = id, ClassName = className };
            if (!data.IsManaged) realm.Add(data, true);
            data.Deleted = action == UpdateSyncAction.Delete;
            data.ModifyDate = DateTimeOffset.UtcNow;
            data.Uploading = false;
            data.Uploaded = false;
            data.Store = SyvatecService.Connection?.StoreId;
            data.Package = GetUploadPackage(realm, realm.Find<SyncObj>(className));
        }

        /// <summary>
        /// The package that collects a table's local changes, made when missing; null while the
        /// table has no SyncObj or its package is busy. The caller holds the write transaction.
        /// </summary>
        public static SyncPackage GetUploadPackage(Realm realm, SyncObj syncObj)
        {
            if (syncObj == null) return null;
            var package = syncObj.Package;
            if (package == null)
            {
                package = new SyncPackage { Id = Guid.NewGuid().ToString(), Parent = syncObj };
                realm.Add(package);
                syncObj.Package = package;
            }
            return package.IsBusy ? null : package;
        }

        /// <summary>
        /// Cuts the time down to a whole multiple of interval.
        /// </summary>
        public static DateTimeOffset Truncate(this DateTimeOffset date, TimeSpan interval)
        {
            if (interval == TimeSpan.Zero) return date;
            return date.AddTicks(-(date.Ticks % interval.Ticks));
        }

        /// <summary>
        /// The take items that follow the first skip items.
        /// </summary>
        public static IEnumerable<T> Paginate<T>(this IEnumerable<T> source, int skip, int take)
        {
            return source.Skip(skip).Take(take);
        }

        /// <summary>
        /// The rows of a query from index start up to, not including, index end.
        /// </summary>
        public static IEnumerable<T> Paginate<T>(this IQueryable<T> source, int start, int end)
        {
            return source.Skip(start).Take(Math.Max(0, end - start));
        }

        #endregion

        #region Encryption

        // The app's own QR codes, NFC tags and stored passwords are read back by any copy of the
        // app, so all copies share this passphrase.
        private const string Passphrase = "Syvatec.Forms/app-data";
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("Syvatec.Forms.Salt");
        private static byte[] key;
        private static byte[] Key => key ?? (key = Rfc2898DeriveBytes.Pbkdf2(Passphrase, Salt, 10000, HashAlgorithmName.SHA256, 32));

        /// <summary>
        /// AES-256-CBC with a random IV written before the cipher text.
        /// </summary>
        public static byte[] EncryptToBytes(this string text)
        {
            if (text == null) return null;
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                var plain = Encoding.UTF8.GetBytes(text);
                var cipher = aes.EncryptCbc(plain, aes.IV);
                return aes.IV.Concat(cipher).ToArray();
            }
        }

        /// <summary>
        /// EncryptToBytes as Base64 text, for QR codes and stored settings.
        /// </summary>
        public static string Encrypt(this string text)
        {
            return text == null ? null : Convert.ToBase64String(text.EncryptToBytes());
        }

        public static string Decrypt(this byte[] data)
        {
            if (data == null) return null;
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                var iv = data.Take(16).ToArray();
                return Encoding.UTF8.GetString(aes.DecryptCbc(data.Skip(16).ToArray(), iv));
            }
        }

        /// <summary>Null for a code that is not one of ours (e.g. a loyalty card scanned at the login popup).</summary>
        public static string Decrypt(this string text)
        {
            try { return text == null ? null : Convert.FromBase64String(text.Trim()).Decrypt(); }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is CryptographicException) { return null; }
        }

        #endregion

        #region Tasks, dates, strings and types

        /// <summary>
        /// Runs body for every item, at most MaxDegreeOfParallelism at a time. With FailImmediately
        /// the first failure is thrown at once; otherwise every item runs and failures are logged.
        /// </summary>
        public static async Task ForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> body, AsyncParallelOptions options)
        {
            var degree = options?.MaxDegreeOfParallelism > 0 ? options.MaxDegreeOfParallelism : Environment.ProcessorCount;
            var failImmediately = options?.FailImmediately ?? true;
            using (var throttle = new SemaphoreSlim(degree))
            {
                var tasks = source.ToList().Select(async item =>
                {
                    await throttle.WaitAsync();
                    try
                    {
                        await body(item);
                    }
                    catch (Exception ex)
                    {
                        if (failImmediately) throw;
                        System.Console.WriteLine("SyvatecHelpers.ForEachAsync: Throw Exceptions " + ex.Message);
                    }
                    finally
                    {
                        throttle.Release();
                    }
                }).ToList();
                await Task.WhenAll(tasks);
            }
        }

        /// <summary>
        /// The items whose asynchronous predicate holds, checked one after the other in order.
        /// </summary>
        public static async Task<IEnumerable<T>> WhereAsync2<T>(this IEnumerable<T> source, Func<T, Task<bool>> predicate)
        {
            var result = new List<T>();
            foreach (var item in source.ToList())
                if (await predicate(item)) result.Add(item);
            return result;
        }

        /// <summary>
        /// Monday of the date's week; weekEnd is its Sunday.
        /// </summary>
        public static DateTime WeekStart(this DateTime date, out DateTime weekEnd)
        {
            var start = date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
            weekEnd = start.AddDays(6);
            return start;
        }

        /// <summary>
        /// Doubles the single quotes, so the text can stand inside '...' of a server filter.
        /// </summary>
        public static string ToQuotedString(this string text)
        {
            return text?.Replace("'", "''");
        }

        public static bool IsEmpty(this StringBuilder builder)
        {
            return builder == null || builder.Length == 0;
        }

        /// <summary>
        /// Keeps what follows the count-th character counted from the end, so "00003" and "000012"
        /// with 5 give "0003" and "0012".
        /// </summary>
        public static string RemoveCharactersFromEnd(this string text, int count)
        {
            if (text == null || count <= 0 || text.Length < count) return text;
            return text.Substring(text.Length - count + 1);
        }

        /// <summary>
        /// Text as the given type (invariant culture); empty text gives null or the default.
        /// </summary>
        public static object ChangeType(string value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (string.IsNullOrEmpty(value)) return target == typeof(string) ? value : (type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null);
            if (target == typeof(string) || target == typeof(object)) return value;
            if (target.IsEnum) return Enum.Parse(target, value, true);
            if (target == typeof(Guid)) return Guid.Parse(value);
            if (target == typeof(DateTimeOffset)) return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
            if (target == typeof(TimeSpan)) return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Views

        /// <summary>
        /// The element's bounds in page coordinates.
        /// </summary>
        public static Rectangle GetAbsoluteBounds(this VisualElement element)
        {
            double x = element.X, y = element.Y;
            for (var parent = element.Parent as VisualElement; parent != null; parent = parent.Parent as VisualElement)
            {
                x += parent.X;
                y += parent.Y;
            }
            return new Rectangle(x, y, element.Width, element.Height);
        }

        public static System.Drawing.Rectangle ToSystemRectangle(this Rectangle bounds)
        {
            return new System.Drawing.Rectangle((int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height);
        }

        /// <summary>
        /// Binds the property to a dynamic resource and returns the element, for use in initializers.
        /// </summary>
        public static T DynamicResource<T>(this T element, BindableProperty property, string key) where T : Element
        {
            element.SetDynamicResource(property, key);
            return element;
        }

        /// <summary>
        /// Reorders the collection in place to the order the function gives, moving items rather than
        /// replacing the collection, so bound lists keep their rows.
        /// </summary>
        public static void Sort<T>(this System.Collections.ObjectModel.ObservableCollection<T> collection, Func<IEnumerable<T>, IOrderedEnumerable<T>> order)
        {
            var sorted = order(collection).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int from = collection.IndexOf(sorted[i]);
                if (from != i) collection.Move(from, i);
            }
        }

        #endregion
    }
}
