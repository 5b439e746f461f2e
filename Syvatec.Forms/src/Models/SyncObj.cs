using System;
using System.Linq;

namespace Syvatec.Forms.Models
{
	/// <summary>
	/// One synced table, keyed by its name (the Realm class it fills). It holds the direction, the
	/// state, the package of the sync in progress and the server cursor (timestamp, group, row
	/// version) that the next download sends back.
	/// </summary>
	[Realms.Preserve(AllMembers = true)]
	[Realms.Woven(typeof(RealmHelper))]
	[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
	public class SyncObj : Realms.RealmObject
	{
		[Realms.Preserve]
		[Realms.WovenProperty, Realms.PrimaryKey]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public string Name { get => IsManaged ? (string)GetValue("Name") : this._name; set { if (!IsManaged) { this._name = value; RaisePropertyChanged(nameof(Name)); } else { SetValueUnique("Name", value); } } } string _name;

		/// <summary>
		/// The assembly whose add-in declared the table.
		/// </summary>
		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public string AddIn { get => IsManaged ? (string)GetValue("AddIn") : this._addIn; set { if (!IsManaged) { this._addIn = value; RaisePropertyChanged(nameof(AddIn)); } else { SetValue("AddIn", value); } } } string _addIn;

		/// <summary>
		/// Lower values sync first.
		/// </summary>
		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public int Priority { get => IsManaged ? (int)GetValue("Priority") : this._priority; set { if (!IsManaged) { this._priority = value; RaisePropertyChanged(nameof(Priority)); } else { SetValue("Priority", value); } } } int _priority;

		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public int ModeRaw { get => IsManaged ? (int)GetValue("ModeRaw") : this._modeRaw; set { if (!IsManaged) { this._modeRaw = value; RaisePropertyChanged(nameof(ModeRaw)); } else { SetValue("ModeRaw", value); } } } int _modeRaw;

		/// <summary>
		/// A new table starts as never updated.
		/// </summary>
		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public int StatusRaw { get => IsManaged ? (int)GetValue("StatusRaw") : this._statusRaw; set { if (!IsManaged) { this._statusRaw = value; RaisePropertyChanged(nameof(StatusRaw)); } else { SetValue("StatusRaw", value); } } } int _statusRaw = (int)SyncStatusEnum.NeverUpdate;

		[Realms.Preserve]
		[Realms.WovenProperty]
		[PropertyChanged.DoNotNotify]
		public SyncPackage Package { get => IsManaged ? (SyncPackage)(Realms.RealmObjectBase)GetValue("Package") : this._package; set { if (!IsManaged) { this._package = value; RaisePropertyChanged(nameof(Package)); } else { SetValue("Package", (Realms.RealmObjectBase)value); } } } SyncPackage _package;

		/// <summary>
		/// MinValue until the first sync ends.
		/// </summary>
		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public DateTimeOffset LastSyncDate { get => IsManaged ? (DateTimeOffset)GetValue("LastSyncDate") : this._lastSyncDate; set { if (!IsManaged) { this._lastSyncDate = value; RaisePropertyChanged(nameof(LastSyncDate)); } else { SetValue("LastSyncDate", value); } } } DateTimeOffset _lastSyncDate;

		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public long TotalRows { get => IsManaged ? (long)GetValue("TotalRows") : this._totalRows; set { if (!IsManaged) { this._totalRows = value; RaisePropertyChanged(nameof(TotalRows)); } else { SetValue("TotalRows", value); } } } long _totalRows;

		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public long RowCounter { get => IsManaged ? (long)GetValue("RowCounter") : this._rowCounter; set { if (!IsManaged) { this._rowCounter = value; RaisePropertyChanged(nameof(RowCounter)); } else { SetValue("RowCounter", value); } } } long _rowCounter;

		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public long LastRowVersion { get => IsManaged ? (long)GetValue("LastRowVersion") : this._lastRowVersion; set { if (!IsManaged) { this._lastRowVersion = value; RaisePropertyChanged(nameof(LastRowVersion)); } else { SetValue("LastRowVersion", value); } } } long _lastRowVersion;

		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public string TimeStamp { get => IsManaged ? (string)GetValue("TimeStamp") : this._timeStamp; set { if (!IsManaged) { this._timeStamp = value; RaisePropertyChanged(nameof(TimeStamp)); } else { SetValue("TimeStamp", value); } } } string _timeStamp;

		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public string Group { get => IsManaged ? (string)GetValue("Group") : this._group; set { if (!IsManaged) { this._group = value; RaisePropertyChanged(nameof(Group)); } else { SetValue("Group", value); } } } string _group;

		/// <summary>
		/// Set when the server asked to clear the table: rows not sent again are purged when the
		/// download ends.
		/// </summary>
		[Realms.Preserve]
		[Realms.WovenProperty]
		[Newtonsoft.Json.JsonProperty]
		[PropertyChanged.DoNotNotify]
		public bool Dummy { get => IsManaged ? (bool)GetValue("Dummy") : this._dummy; set { if (!IsManaged) { this._dummy = value; RaisePropertyChanged(nameof(Dummy)); } else { SetValue("Dummy", value); } } } bool _dummy;

		[Realms.Ignored]
		public SyncTypeEnum Mode { get => (SyncTypeEnum)ModeRaw; set => ModeRaw = (int)value; }

		[Realms.Ignored]
		public SyncStatusEnum Status { get => (SyncStatusEnum)StatusRaw; set => StatusRaw = (int)value; }

		/// <summary>
		/// Local changes of this table still waiting for upload.
		/// </summary>
		[Realms.Ignored]
		public long Counter => IsManaged ? Realm.All<SyncData>().Where(i => i.ClassName == Name && !i.Uploaded).ToList().Count : 0;

		/// <summary>
		/// The table's field names in the order its rows carry their values: the JSON names of the
		/// model's serialized properties, without Id and Deleted.
		/// </summary>
		public object[] GetInlineFields()
		{
			var type = Helpers.SyvatecHelpers.GetRealmType(Name);
			return type == null ? new object[0] : Helpers.SyvatecHelpers.GetSyncFields(type).Select(i => (object)i.Key).ToArray();
		}

		/// <summary>
		/// The columns a table's rows show: Id, then the properties of its Realm class that carry
		/// synced values, by property name.
		/// </summary>
		[Realms.Ignored]
		public System.Collections.Generic.List<string> Fields => FieldsType.Keys.ToList();

		/// <summary>
		/// The type of each of Fields (the value type for a nullable one).
		/// </summary>
		[Realms.Ignored]
		public System.Collections.Generic.Dictionary<string, Type> FieldsType
		{
			get
			{
				var type = Helpers.SyvatecHelpers.GetRealmType(Name);
				var result = new System.Collections.Generic.Dictionary<string, Type>();
				if (type == null) return result;
				var id = type.GetProperty("Id");
				foreach (var p in (id == null ? new System.Reflection.PropertyInfo[0] : new[] { id }).Concat(Helpers.SyvatecHelpers.GetSyncFields(type).Select(i => i.Value)))
					result[p.Name] = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
				return result;
			}
		}

		/// <summary>
		/// Forgets the sync state, so the next sync downloads the whole table again. Runs inside a
		/// write transaction for a managed object.
		/// </summary>
		public void Clear()
		{
			Status = SyncStatusEnum.NeverUpdate;
			LastSyncDate = DateTimeOffset.MinValue;
			TimeStamp = null;
			Group = null;
			LastRowVersion = 0;
			TotalRows = 0;
			RowCounter = 0;
			Dummy = false;
		}

		[Realms.Preserve]
		public SyncObj() { }

		class RealmHelper : Realms.Weaving.IRealmObjectHelper
		{
			public Realms.RealmObjectBase CreateInstance() => new SyncObj();

			/// <summary>
			/// Name is the primary key and is not copied here. A linked package is stored first.
			/// </summary>
			[Realms.Preserve]
			public void CopyToRealm(Realms.RealmObjectBase instance, bool update, bool skipDefaults)
			{
				var target = (SyncObj)instance;
				if (!skipDefaults || target._addIn != default(string)) { target.AddIn = target._addIn; }
				if (!skipDefaults || target._priority != default(int)) { target.Priority = target._priority; }
				if (!skipDefaults || target._modeRaw != default(int)) { target.ModeRaw = target._modeRaw; }
				target.StatusRaw = target._statusRaw;
				target.LastSyncDate = target._lastSyncDate;
				if (!skipDefaults || target._totalRows != default(long)) { target.TotalRows = target._totalRows; }
				if (!skipDefaults || target._rowCounter != default(long)) { target.RowCounter = target._rowCounter; }
				if (!skipDefaults || target._lastRowVersion != default(long)) { target.LastRowVersion = target._lastRowVersion; }
				if (!skipDefaults || target._timeStamp != default(string)) { target.TimeStamp = target._timeStamp; }
				if (!skipDefaults || target._group != default(string)) { target.Group = target._group; }
				if (!skipDefaults || target._dummy != default(bool)) { target.Dummy = target._dummy; }
				if (target._package != null && !target._package.IsManaged) { target.Realm.Add(target._package, update); }
				if (!skipDefaults || target._package != null) { target.Package = target._package; }
			}

			[Realms.Preserve]
			public bool TryGetPrimaryKeyValue(Realms.RealmObject instance, out object value) { var target = (SyncObj)instance; value = target.Name; return true; }

			[Realms.Preserve]
			public RealmHelper() { }
		}
	}
}
