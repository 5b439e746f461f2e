/*
 * Holds a municipality record in Realm, with its state or province and a replacement municipality
 * kept as raw string keys. StateProvince and ReplaceWith turn those keys into detached objects
 * looked up through Syvatec.RealmDB, and cache them on the instance. ToJson and ToSyncJson emit
 * the same fields in two shapes, and DeleteRecords purges every Municipality flagged Deleted from
 * a given Realm. The nested helper moves unmanaged field values into the Realm and supplies Id as
 * the primary key.
 */
using System;
using System.Linq;

namespace Syvatec.Forms.Models
{
	[Realms.Preserve(AllMembers = true)]
	[Realms.Woven(typeof(RealmHelper))]
	[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
	public class Municipality : Realms.RealmObject, Services.ISyncRealmObject
	{
		/// <summary>
		/// Primary key
		/// </summary>
		[Realms.Preserve]
		[Realms.WovenProperty, Realms.PrimaryKey]
		[Newtonsoft.Json.JsonProperty ]
		[PropertyChanged.DoNotNotify]
		public string Id { get => IsManaged ? (string)GetValue("Id") : this._id; set { if (!IsManaged) { this._id = value; RaisePropertyChanged(nameof(Id)); } else { SetValueUnique("Id", value); } } } string _id;
  
		/// <summary>
		/// Deleted
		/// </summary>
		[Realms.Preserve]
		[Newtonsoft.Json.JsonProperty ]
		[Realms.WovenProperty, Realms.Indexed]
		[PropertyChanged.DoNotNotify]
		public bool Deleted { get => IsManaged ? (bool)GetValue("Deleted") : this._deleted; set { if (!IsManaged) { this._deleted = value; RaisePropertyChanged(nameof(Deleted)); } else { SetValue("Deleted", value); } } } bool _deleted;
  
		/// <summary>
		/// Code
		/// </summary>
		[Realms.Preserve]
		[Newtonsoft.Json.JsonProperty ]
		[Realms.WovenProperty]
		[PropertyChanged.DoNotNotify]
		public string Code { get => IsManaged ? (string)GetValue("Code") : this._code; set { if (!IsManaged) { this._code = value; RaisePropertyChanged(nameof(Code)); } else { SetValue("Code", value); } } } string _code;
  
		/// <summary>
		/// Description
		/// </summary>
		[Realms.Preserve]
		[Newtonsoft.Json.JsonProperty ]
		[Realms.WovenProperty]
		[PropertyChanged.DoNotNotify]
		public string Description { get => IsManaged ? (string)GetValue("Description") : this._description; set { if (!IsManaged) { this._description = value; RaisePropertyChanged(nameof(Description)); } else { SetValue("Description", value); } } } string _description;
  
		/// <summary>
		/// StateProvinceId
		/// </summary>
		[Realms.Preserve]
		[Realms.WovenProperty, Realms.MapTo("StateProvince")]
		[Newtonsoft.Json.JsonProperty("StateProvince")]
		[PropertyChanged.DoNotNotify]
		public string StateProvinceRaw { get => IsManaged ? (string)GetValue("StateProvince") : this._stateProvinceRaw; set { if (!IsManaged) { this._stateProvinceRaw = value; RaisePropertyChanged(nameof(StateProvinceRaw)); } else { SetValue("StateProvince", value); } } } string _stateProvinceRaw;
  
		/// <summary>
		/// ReplaceWithId
		/// </summary>
		[Realms.Preserve]
		[Realms.WovenProperty, Realms.MapTo("ReplaceWith")]
		[Newtonsoft.Json.JsonProperty("ReplaceWith")]
		[PropertyChanged.DoNotNotify]
		public string ReplaceWithRaw { get => IsManaged ? (string)GetValue("ReplaceWith") : this._replaceWithRaw; set { if (!IsManaged) { this._replaceWithRaw = value; RaisePropertyChanged(nameof(ReplaceWithRaw)); } else { SetValue("ReplaceWith", value); } } } string _replaceWithRaw;

		/// <summary>
		/// Returns null without a lookup when StateProvinceRaw is null. Otherwise the first
		/// non-null result is cached in _stateProvince and kept for this instance's life, even if
		/// StateProvinceRaw later changes. A null result is not cached, so the next read queries
		/// again.
		/// </summary>
		[Realms.Ignored]
		[Newtonsoft.Json.JsonIgnore ]
		public StateProvince StateProvince => ((StateProvinceRaw is null)
			? null
			: _stateProvince ?? ( _stateProvince=Syvatec.RealmDB((Realms.Realm realm) => Helpers.SyvatecHelpers.DetachObject(realm.Find<StateProvince>(StateProvinceRaw)))));

		StateProvince _stateProvince;

		/// <summary>
		/// Resolved the same way as StateProvince, but against Municipality itself, so one record
		/// points to another by its Id.
		/// </summary>
		[Realms.Ignored]
		[Newtonsoft.Json.JsonIgnore ]
		public Municipality ReplaceWith => ((ReplaceWithRaw is null)
			? null
			: _replaceWith ?? ( _replaceWith=Syvatec.RealmDB((Realms.Realm realm) => Helpers.SyvatecHelpers.DetachObject(realm.Find<Municipality>(ReplaceWithRaw)))));

		Municipality _replaceWith;

		/// <summary>
		/// The two references use their stored names, StateProvince and ReplaceWith, which match
		/// their JsonProperty names; Deleted is left out.
		/// </summary>
		public Newtonsoft.Json.Linq.JObject ToJson()
			=> new Newtonsoft.Json.Linq.JObject()
			{
				{ "Id", Id },
				{ "Code", Code },
				{ "Description", Description },
				{ "StateProvince", StateProvinceRaw},
				{ "ReplaceWith", ReplaceWithRaw}
			};

		/// <summary>
		/// The date is null in OneWay mode or when ModifyDate is missing; otherwise it is
		/// ModifyDate's DateTime, the clock time with its offset dropped. The values carry no
		/// names, so only their order tells them apart; Id travels separately and Deleted isn't
		/// sent.
		/// </summary>
		public jsonSyncupdate ToSyncJson(SyncObj SyncObj, DateTimeOffset? ModifyDate) =>
			new jsonSyncupdate
			{
				id = Id,
				date = SyncObj.Mode == SyncTypeEnum.OneWay ? (default(DateTime?))
						: (ModifyDate.HasValue ? ModifyDate.GetValueOrDefault().DateTime : null),
				values = new object[]
				{
					Code, Description, StateProvinceRaw, ReplaceWithRaw
				}
			};
  
		/// <summary>
		/// Acts on the whole table rather than this instance: every Municipality with Deleted set
		/// is removed from the given realm, which Realm requires to be inside a write transaction.
		/// </summary>
		public void DeleteRecords(Realms.Realm realm) =>
			realm.RemoveRange(realm.All<Municipality>().Where(i => i.Deleted));

		#region RealmObject ------------------------------------------------------------------

		[Realms.Preserve]
		public Municipality() { }

		class RealmHelper : Realms.Weaving.IRealmObjectHelper
		{
			public Realms.RealmObjectBase CreateInstance() => new Municipality();

			/// <summary>
			/// Id isn't copied here. With skipDefaults, a field still at its default, such as false
			/// or null, is not written.
			/// </summary>
			[Realms.Preserve]
			public void CopyToRealm(Realms.RealmObjectBase instance, bool update, bool skipDefaults) { var target = (Municipality)instance; if (!skipDefaults || target._deleted != default(bool)) { target.Deleted = target._deleted; } if (!skipDefaults || target._code != default(string)) { target.Code = target._code; } if (!skipDefaults || target._description != default(string)) { target.Description = target._description; } if (!skipDefaults || target._stateProvinceRaw != default(string)) { target.StateProvinceRaw = target._stateProvinceRaw; } if (!skipDefaults || target._replaceWithRaw != default(string)) { target.ReplaceWithRaw = target._replaceWithRaw; } }

			[Realms.Preserve]
			public bool TryGetPrimaryKeyValue(Realms.RealmObject instance, out object value) { var target = (Municipality)instance; value = target.Id; return true; }

			[Realms.Preserve]
			public RealmHelper() { }
		}

		#endregion
	}
}
