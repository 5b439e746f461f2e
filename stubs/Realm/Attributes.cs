// Stands in for the Realm .NET attributes (namespace Realms) and the weaver's helper interface
// (namespace Realms.Weaving) that the pre-woven models carry.
using System;

namespace Realms
{
    /// <summary>The property is the object's unique key (Realm.Find looks it up).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IndexedAttribute : Attribute
    {
    }

    /// <summary>The property is not stored.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoredAttribute : Attribute
    {
    }

    /// <summary>The name under which a class or property is stored.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public sealed class MapToAttribute : Attribute
    {
        public MapToAttribute(string mapping) => Mapping = mapping;

        public string Mapping { get; }
    }

    /// <summary>The property lists the objects of its element type whose given link property points here.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class BacklinkAttribute : Attribute
    {
        public BacklinkAttribute(string property) => Property = property;

        public string Property { get; }
    }

    /// <summary>Keeps a member from the linker; it has no effect here.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }

    /// <summary>The class was woven: its helper copies the object into a realm.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WovenAttribute : Attribute
    {
        public WovenAttribute(Type helperType) => HelperType = helperType;

        public Type HelperType { get; }
    }

    /// <summary>The property of a woven class is stored.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WovenPropertyAttribute : Attribute
    {
    }
}

namespace Realms.Weaving
{
    public interface IRealmObjectHelper
    {
        void CopyToRealm(RealmObjectBase instance, bool update, bool skipDefaults);

        RealmObjectBase CreateInstance();

        bool TryGetPrimaryKeyValue(RealmObject instance, out object value);
    }
}

// Namespaces the app imports without using anything from them.
namespace Realms.Schema
{
    internal static class Placeholder
    {
    }
}

namespace Realms.Sync
{
    internal static class Placeholder
    {
    }
}
