// Part of the Realm .NET stand-in: what the store knows of a model class (its stored properties) and a
// stored object's row.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Realms.Weaving;

namespace Realms
{
    internal sealed class ClassInfo
    {
        static readonly ConcurrentDictionary<Type, ClassInfo> known = new ConcurrentDictionary<Type, ClassInfo>();

        public readonly Type Type;
        public readonly string Name;
        /// <summary>The [Woven] helper; null for a class whose stored properties are read and written as they are.</summary>
        public readonly IRealmObjectHelper Helper;
        public readonly Column[] Columns;
        public readonly Column PrimaryKey;
        public readonly Dictionary<string, Column> ByName;

        public static ClassInfo Of(Type type) => known.GetOrAdd(type, t => new ClassInfo(t));

        ClassInfo(Type type)
        {
            Type = type;
            Name = type.GetCustomAttribute<MapToAttribute>()?.Mapping ?? type.Name;
            var woven = type.GetCustomAttribute<WovenAttribute>();
            if (woven != null)
                Helper = (IRealmObjectHelper)Activator.CreateInstance(woven.HelperType, true);
            // A woven class stores its [WovenProperty] properties; any other class every settable one.
            Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                    && !p.IsDefined(typeof(IgnoredAttribute)) && !p.IsDefined(typeof(BacklinkAttribute))
                    && (woven == null || p.IsDefined(typeof(WovenPropertyAttribute))))
                .Select(p => new Column(p)).ToArray();
            PrimaryKey = Columns.FirstOrDefault(c => c.Property.IsDefined(typeof(PrimaryKeyAttribute)));
            ByName = Columns.ToDictionary(c => c.Name);
        }

        public RealmObjectBase Create() => Helper?.CreateInstance() ?? (RealmObjectBase)Activator.CreateInstance(Type, true);
    }

    internal sealed class Column
    {
        public readonly PropertyInfo Property;
        /// <summary>The stored name ([MapTo] or the property's name), which GetValue/SetValue use.</summary>
        public readonly string Name;
        public readonly bool IsLink;
        public readonly object Default;

        public Column(PropertyInfo property)
        {
            Property = property;
            Name = property.GetCustomAttribute<MapToAttribute>()?.Mapping ?? property.Name;
            IsLink = typeof(RealmObjectBase).IsAssignableFrom(property.PropertyType);
            Default = property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null;
        }
    }

    internal sealed class Row
    {
        public readonly long Id;
        public readonly ClassInfo Class;
        /// <summary>Stored values by column name; a link holds the target's Row.</summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        /// <summary>The object that All and Find give for this row.</summary>
        public RealmObjectBase Instance;
        public bool Removed;

        public Row(long id, ClassInfo info)
        {
            Id = id;
            Class = info;
        }
    }
}
