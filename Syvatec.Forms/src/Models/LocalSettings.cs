/*
 * Keeps a string setting under a unique string key as a Realm object, serialised to JSON only
 * through its two opted-in properties. While unmanaged, each property reads and writes its backing
 * field; once managed, reads and writes go to the Realm, and the nested helper copies the pending
 * Value across and reports Key as the primary key.
 */
namespace Syvatec.Forms.Models
{
	[Realms.Preserve(AllMembers = true)]
	[Realms.Woven(typeof(RealmHelper))]
	[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
	class LocalSettings : Realms.RealmObject
	{
		/// <summary>
		/// On a managed object, Key is written through SetValueUnique, the primary-key setter,
		/// rather than SetValue.
		/// </summary>
		[Realms.Preserve]
		[Realms.WovenProperty, Realms.PrimaryKey]
		[Newtonsoft.Json.JsonProperty ]
		[PropertyChanged.DoNotNotify]
		public string Key { get => IsManaged ? (string)GetValue("Key") : this._key; set { if (!IsManaged) { this._key = value; RaisePropertyChanged(nameof(Key)); } else { SetValueUnique("Key", value); } } } string _key;

		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty ]
		[PropertyChanged.DoNotNotify]
		public string Value { get => IsManaged ? (string)GetValue("Value") : this._value; set { if (!IsManaged) { this._value = value; RaisePropertyChanged(nameof(Value)); } else { SetValue("Value", value); } } } string _value;

		[Realms.Preserve]
		public LocalSettings() { }

		class RealmHelper : Realms.Weaving.IRealmObjectHelper
		{
			public Realms.RealmObjectBase CreateInstance() => new LocalSettings();

			/// <summary>
			/// Key is not copied here; the helper reports it through TryGetPrimaryKeyValue instead.
			/// </summary>
			[Realms.Preserve]
			public void CopyToRealm(Realms.RealmObjectBase instance, bool update, bool skipDefaults) { var target = (LocalSettings)instance; if (!skipDefaults || target._value != default(string)) { target.Value = target._value; } }

			[Realms.Preserve]
			public bool TryGetPrimaryKeyValue(Realms.RealmObject instance, out object value) { var target = (LocalSettings)instance; value = target.Key; return true; }

			[Realms.Preserve]
			public RealmHelper() { }
		}
	}
}
