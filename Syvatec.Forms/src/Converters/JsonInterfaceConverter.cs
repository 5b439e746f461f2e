using System;
using System.Collections.Concurrent;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syvatec.Forms.Models;

namespace Syvatec.Forms.Converters
{
    /// <summary>
    /// Reads a member typed as an interface of T (the "data" of a reply) as the class named when
    /// the converter is made: a json class found through Syvatec.JsonClasses or by name, a
    /// DynamicObject, or an array of them ("jsonBoardsdata[]"), which arrives wrapped in a
    /// jsonObject. DynamicObjects, at any depth, hold their nested objects as DynamicObjects and
    /// arrays of objects as DynamicObject[]. A name that is not an IRestData class (e.g.
    /// jsonRootobject) reads the member as null.
    /// </summary>
    public class JsonInterfaceConverter<T> : JsonConverter
    {
        private static readonly ConcurrentDictionary<string, Type> types = new ConcurrentDictionary<string, Type>();
        private readonly string typeName;

        public JsonInterfaceConverter(string typeName)
        {
            this.typeName = typeName;
        }

        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return (objectType.IsInterface && typeof(T).IsAssignableFrom(objectType))
                || objectType == typeof(DynamicObject) || objectType == typeof(DynamicObject[]);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return null;

            if (objectType == typeof(DynamicObject)) return ToDynamic(token) as DynamicObject;
            if (objectType == typeof(DynamicObject[])) return ToDynamicArray(token);

            var isArray = typeName?.EndsWith("[]") == true;
            var type = Resolve(isArray ? typeName.Substring(0, typeName.Length - 2) : typeName);
            if (type == null || !typeof(IRestData).IsAssignableFrom(type)) return null;

            if (isArray)
            {
                if (!(token is JArray array)) return null;
                var result = Array.CreateInstance(type, array.Count);
                for (int i = 0; i < array.Count; i++)
                    result.SetValue(type == typeof(DynamicObject) ? ToDynamic(array[i]) : array[i].ToObject(type, serializer), i);
                return new jsonObject(result);
            }

            if (type == typeof(DynamicObject)) return ToDynamic(token);
            return token.ToObject(type, serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A class by name: the registered json classes (key without "json", lower-cased), then any
        /// loaded type of that name.
        /// </summary>
        private static Type Resolve(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return types.GetOrAdd(name, n =>
            {
                if (n.StartsWith("json") && Syvatec.JsonClasses.TryGetValue(n.Substring(4).ToLower(), out Type registered))
                    return registered;
                return AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                    .FirstOrDefault(t => t.Name == n && typeof(IRestData).IsAssignableFrom(t));
            });
        }

        private static DynamicObject[] ToDynamicArray(JToken token)
        {
            return token is JArray array ? array.Select(i => ToDynamic(i) as DynamicObject).ToArray() : null;
        }

        /// <summary>
        /// Objects become DynamicObjects (keys in their JSON order), arrays of objects
        /// DynamicObject[], other arrays object[], and values their .NET value.
        /// </summary>
        public static object ToDynamic(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    var result = new DynamicObject();
                    foreach (var property in obj.Properties())
                        result.Add(property.Name, ToDynamic(property.Value));
                    return result;
                case JArray array:
                    if (array.Count > 0 && array.All(i => i.Type == JTokenType.Object))
                        return ToDynamicArray(array);
                    return array.Select(ToDynamic).ToArray();
                case JValue value:
                    return value.Value;
                default:
                    return null;
            }
        }
    }
}
