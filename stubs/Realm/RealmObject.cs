// Stands in for Realm .NET's RealmObjectBase/RealmObject: an object that, once added to a realm, reads and
// writes its stored properties through GetValue/SetValue in the realm's row.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Realms
{
    public abstract class RealmObjectBase : INotifyPropertyChanged
    {
        internal Realm realm;
        internal Row row;

        public bool IsManaged => row != null;

        public Realm Realm => realm;

        public event PropertyChangedEventHandler PropertyChanged;

        internal void Bind(Realm realm, Row row)
        {
            this.realm = realm;
            this.row = row;
        }

        /// <summary>A stored value (a linked object for links; the type's default when never set).</summary>
        protected object GetValue(string propertyName)
        {
            lock (realm.gate)
            {
                if (row.Values.TryGetValue(propertyName, out var value))
                    return value is Row target ? (target.Removed ? null : target.Instance) : value;
                return row.Class.ByName.TryGetValue(propertyName, out var column) ? column.Default : null;
            }
        }

        protected void SetValue(string propertyName, object value) => Store(propertyName, value, false);

        /// <summary>Sets the primary key: once set it cannot change.</summary>
        protected void SetValueUnique(string propertyName, object value) => Store(propertyName, value, true);

        void Store(string name, object value, bool unique)
        {
            Column column;
            lock (realm.gate)
            {
                realm.CheckWrite();
                row.Class.ByName.TryGetValue(name, out column);
                // An object not yet in the realm is added when it is linked.
                if (value is RealmObjectBase link)
                    value = (link.IsManaged ? link : realm.AddObject(link, true)).row;
                if (unique && row.Values.TryGetValue(name, out var old))
                {
                    if (Equals(old, value))
                        return;
                    throw new InvalidOperationException("Once set, the primary key of an object cannot be changed.");
                }
                row.Values[name] = value;
            }
            var property = column?.Property.Name ?? name;
            RaisePropertyChanged(property);
            if (row.Instance != this)
                row.Instance.RaisePropertyChanged(property);
        }

        /// <summary>The objects of type T whose link (named by this class's [Backlink] property) points to this object.</summary>
        protected IQueryable<T> GetBacklinks<T>(string propertyName) where T : RealmObjectBase
        {
            var origin = typeof(T).GetProperty(GetType().GetProperty(propertyName).GetCustomAttribute<BacklinkAttribute>().Property);
            var target = row;
            return realm.Query<T>(ClassInfo.Of(typeof(T)).Name, r => origin.GetValue(r.Instance) is RealmObjectBase o && o.row == target);
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) => OnPropertyChanged(propertyName);

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public abstract class RealmObject : RealmObjectBase
    {
    }
}
