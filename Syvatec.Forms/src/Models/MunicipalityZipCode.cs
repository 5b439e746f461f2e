/*
 * Holds one zip code of a municipality in Realm, with the parent municipality kept as a raw Id and
 * a Sequence number. ParentId resolves that Id to a detached Municipality through Syvatec.RealmDB
 * and caches it on the instance. ToJson and ToSyncJson serialise the record in two shapes, and
 * DeleteRecords removes every flagged row. The nested helper copies unmanaged field values into
 * the Realm and gives Id as the primary key.
 */
using System;
using System.Linq;

namespace Syvatec.Forms.Models
{
	[Realms.Preserve(AllMembers = true)]
	[Realms.Woven(typeof(RealmHelper))]
	[Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
	public class MunicipalityZipCode : Realms.RealmObject, Services.ISyncRealmObject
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
		/// ParentId
		/// </summary>
		[Realms.Preserve]
		[Realms.WovenProperty, Realms.MapTo("ParentId")]
		[Newtonsoft.Json.JsonProperty("ParentId")]
		[PropertyChanged.DoNotNotify]
		public string ParentIdRaw { get => IsManaged ? (string)GetValue("ParentId") : this._parentIdRaw; set { if (!IsManaged) { this._parentIdRaw = value; RaisePropertyChanged(nameof(ParentIdRaw)); } else { SetValue("ParentId", value); } } } string _parentIdRaw;
  
		/// <summary>
		/// Sequence
		/// </summary>
		[Realms.Preserve]
		[Newtonsoft.Json.JsonProperty ]
		[Realms.WovenProperty]
		[PropertyChanged.DoNotNotify]
		public int Sequence { get => IsManaged ? (int)GetValue("Sequence") : this._sequence; set { if (!IsManaged) { this._sequence = value; RaisePropertyChanged(nameof(Sequence)); } else { SetValue("Sequence", value); } } } int _sequence;
  
		/// <summary>
		/// ZipCode
		/// </summary>
		[Realms.Preserve]
		[Newtonsoft.Json.JsonProperty ]
		[Realms.WovenProperty, Realms.Indexed]
		[PropertyChanged.DoNotNotify]
		public string ZipCode { get => IsManaged ? (string)GetValue("ZipCode") : this._zipCode; set { if (!IsManaged) { this._zipCode = value; RaisePropertyChanged(nameof(ZipCode)); } else { SetValue("ZipCode", value); } } } string _zipCode;

		/// <summary>
		/// Null when ParentIdRaw is null. Otherwise the detached Municipality found by that Id is
		/// cached in _parentId and reused, even if ParentIdRaw later changes. A null lookup is not
		/// cached, so it is retried on the next read.
		/// </summary>
		[Realms.Ignored]
		[Newtonsoft.Json.JsonIgnore ]
		public Municipality ParentId => ((ParentIdRaw is null)
			? null
			: _parentId ?? ( _parentId=Syvatec.RealmDB((Realms.Realm realm) => Helpers.SyvatecHelpers.DetachObject(realm.Find<Municipality>(ParentIdRaw)))));

		Municipality _parentId;

		/// <summary>
		/// Sequence goes out as a JSON number here, unlike ToSyncJson, where it is text; Deleted is
		/// left out.
		/// </summary>
		public Newtonsoft.Json.Linq.JObject ToJson()
			=> new Newtonsoft.Json.Linq.JObject()
			{
				{ "Id", Id },
				{ "ParentId", ParentIdRaw },
				{ "Sequence", Sequence },
				{ "ZipCode", ZipCode}
			};

		/// <summary>
		/// Uses the same date rule as Municipality: null in OneWay mode or without ModifyDate, else
		/// ModifyDate's DateTime with its offset dropped. Values are positional as ParentIdRaw,
		/// Sequence, ZipCode, and Sequence is sent as text, so 12 becomes "12".
		/// </summary>
		public jsonSyncupdate ToSyncJson(SyncObj SyncObj, DateTimeOffset? ModifyDate) =>
			new jsonSyncupdate
			{
				id = Id,
				date = SyncObj.Mode == SyncTypeEnum.OneWay ? (default(DateTime?))
						: (ModifyDate.HasValue ? ModifyDate.GetValueOrDefault().DateTime : null),
				values = new object[]
				{
					ParentIdRaw, Sequence.ToString(), ZipCode
				}
			};
  
		/// <summary>
		/// Removes every MunicipalityZipCode with Deleted set from the given realm, regardless of
		/// this instance; Realm requires this to run inside a write transaction.
		/// </summary>
		public void DeleteRecords(Realms.Realm realm) =>
			realm.RemoveRange(realm.All<MunicipalityZipCode>().Where(i => i.Deleted));

		#region RealmObject ------------------------------------------------------------------

		[Realms.Preserve]
		public MunicipalityZipCode() { }

		class RealmHelper : Realms.Weaving.IRealmObjectHelper
		{
			public Realms.RealmObjectBase CreateInstance() => new MunicipalityZipCode();

			/// <summary>
			/// With skipDefaults, fields at their defaults are not written: a null ZipCode or
			/// ParentIdRaw, a false Deleted, or a Sequence of 0 each leave the stored value as it
			/// is. Id is not copied here.
			/// </summary>
			[Realms.Preserve]
			public void CopyToRealm(Realms.RealmObjectBase instance, bool update, bool skipDefaults) { var target = (MunicipalityZipCode)instance; if (!skipDefaults || target._deleted != default(bool)) { target.Deleted = target._deleted; } if (!skipDefaults || target._parentIdRaw != default(string)) { target.ParentIdRaw = target._parentIdRaw; } if (!skipDefaults || target._sequence != default(int)) { target.Sequence = target._sequence; } if (!skipDefaults || target._zipCode != default(string)) { target.ZipCode = target._zipCode; } }

			[Realms.Preserve]
			public bool TryGetPrimaryKeyValue(Realms.RealmObject instance, out object value) { var target = (MunicipalityZipCode)instance; value = target.Id; return true; }

			[Realms.Preserve]
			public RealmHelper() { }
		}

		#endregion
	}
}
