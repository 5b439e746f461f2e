/*
 * Country is a Realm-stored record. Each property reads and writes a private field while the
 * object is unmanaged, and goes through Realm's GetValue/SetValue once it is managed. The nested
 * RealmHelper builds instances, copies the unmanaged field values into the realm when an object is
 * added, and reports Id as the primary key. ToJson and ToSyncJson build outbound representations
 * of the record, and DeleteRecords purges the rows flagged as Deleted.
 */
using System.Linq;
using Realms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PropertyChanged;
using System.ComponentModel;
using System;
using Realms.Schema;
using Syvatec.Forms.Services;
using Syvatec.Forms.Extensions;
using Syvatec.Forms.Views;

namespace Syvatec.Forms.Models
{
	[PreserveAttribute(AllMembers = true)]
	[Realms.WovenAttribute(typeof(RealmHelper))]
	[JsonObject(MemberSerialization.OptIn)]
	public class Country : RealmObject, ISyncRealmObject
	{
		#region Triggered Properties
		private string id;
		[PrimaryKey]
		[JsonProperty]
		[DoNotNotify]
		[Preserve]
		[Realms.WovenProperty]
		public string Id
		{
			// Before the object is added to a realm, Id lives only in the id field; afterwards the
			// stored column is the source of truth.
			get => IsManaged ? (string)GetValue(nameof(Id)) : id;
			set
			{
				if (!IsManaged)
				{
					this.id = value;
					RaisePropertyChanged(nameof(Id));
					
				}
				else SetValueUnique(nameof(Id), value);
			}
		}

		private bool deleted;
		/// <summary>
		/// Deleted is indexed because DeleteRecords filters on it to find soft-deleted rows.
		/// </summary>
		[Indexed]
		[JsonProperty]
		[DoNotNotify]
		[Preserve]
		[Realms.WovenProperty]
		public bool Deleted
		{
			get => IsManaged ? (bool)GetValue(nameof(Deleted)) : deleted;
			set
			{
				if (!IsManaged)
				{
					this.deleted = value;
					RaisePropertyChanged(nameof(Deleted));
					
				}
				else SetValue(nameof(Deleted), value);
			}
		}

		private string code;
		[Indexed]
		[JsonProperty]
		[DoNotNotify]
		[Preserve]
		[Realms.WovenProperty]
		public string Code
		{
			get => IsManaged ? (string)GetValue(nameof(Code)) : code;
			set
			{
				if (!IsManaged)
				{
					this.code = value;
					RaisePropertyChanged(nameof(Code));
					
				}
				else SetValue(nameof(Code), value);
			}
		}

		private string description;
		[JsonProperty]
		[DoNotNotify]
		[Preserve]
		[Realms.WovenProperty]
		public string Description
		{
			get => IsManaged ? (string)GetValue(nameof(Description)) : description;
			set
			{
				if (!IsManaged)
				{
					this.description = value;
					RaisePropertyChanged(nameof(Description));
					
				}
				else SetValue(nameof(Description), value);
			}
		}

		private string iso2AlfaCode;
		[JsonProperty]
		[DoNotNotify]
		[Preserve]
		[Realms.WovenProperty]
		public string ISO2AlfaCode
		{
			get => IsManaged ? (string)GetValue(nameof(ISO2AlfaCode)) : iso2AlfaCode;
			set
			{
				if (!IsManaged)
				{
					this.iso2AlfaCode = value;
					RaisePropertyChanged(nameof(ISO2AlfaCode));
					
				}
				else SetValue(nameof(ISO2AlfaCode), value);
			}
		}

		private string iso3AlfaCode;
		[JsonProperty]
		[DoNotNotify]
		[Preserve]
		[Realms.WovenProperty]
		public string ISO3AlfaCode
		{
			get => IsManaged ? (string)GetValue(nameof(ISO3AlfaCode)) : iso3AlfaCode;
			set
			{
				if (!IsManaged)
				{
					this.iso3AlfaCode = value;
					RaisePropertyChanged(nameof(ISO3AlfaCode));
					
				}
				else SetValue(nameof(ISO3AlfaCode), value);
			}
		}

		#endregion

		public JObject ToJson()
		{
			var json = new JObject();
			json["Id"] = Id;
			
			// Deleted is left out, so the JSON carries only Id and the four descriptive fields.
			json["Code"] = Code;
			json["Description"] = Description;
			json["ISO2AlfaCode"] = ISO2AlfaCode;
			json["ISO3AlfaCode"] = ISO3AlfaCode;
			return json;
		}
		
		public jsonSyncupdate ToSyncJson(SyncObj SyncObj,DateTimeOffset? ModifyDate)
		{
			var SqlQuery = new jsonSyncupdate();
			SqlQuery.id =  Id;
			
			
			// The date is null in one-way mode or when no ModifyDate is given. Otherwise it takes
			// the offset's DateTime, which keeps the clock time and drops the offset.
			SqlQuery.date = SyncObj.Mode == SyncTypeEnum.OneWay ? null : ModifyDate == null ? null : ModifyDate.GetValueOrDefault().DateTime;
			// The values are positional (Code, Description, ISO2AlfaCode, ISO3AlfaCode), so a
			// receiver must read them in this order. Neither Id nor Deleted appears here.
			SqlQuery.values = new object[]{Code,Description,ISO2AlfaCode,ISO3AlfaCode};
			return SqlQuery;
		}

		public void DeleteRecords(Realm realm)
		{
			// This removes every Country with Deleted set. Realm only allows removal inside a
			// write transaction, so callers must already have one open.
			realm.RemoveRange(realm.All<Country>().Where(i => i.Deleted));
		}


		/// <summary>
		/// Realm uses this helper to create Country instances and move their field values into
		/// managed storage.
		/// </summary>
		private class RealmHelper : Realms.Weaving.IRealmObjectHelper
		{
			public RealmObjectBase CreateInstance()
			{
				return new Country();
			}

			[Preserve]
			public void CopyToRealm(RealmObjectBase instance, bool update, bool skipDefaults)
			{
				var typedInstance = (Country)instance;
				// With skipDefaults, fields still at their default (false or null) are not
				// written. By this point the instance is managed, so each assignment goes through
				// SetValue. Id is not copied here.
				if (!skipDefaults || typedInstance.deleted != default(bool)) typedInstance.Deleted = typedInstance.deleted;
				if (!skipDefaults || typedInstance.code != default(string)) typedInstance.Code = typedInstance.code;
				if (!skipDefaults || typedInstance.description != default(string)) typedInstance.Description = typedInstance.description;
				if (!skipDefaults || typedInstance.iso2AlfaCode != default(string)) typedInstance.ISO2AlfaCode = typedInstance.iso2AlfaCode;
				if (!skipDefaults || typedInstance.iso3AlfaCode != default(string)) typedInstance.ISO3AlfaCode = typedInstance.iso3AlfaCode;
			}

			[Preserve]
			public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
			{
				var typedInstance = (Country)instance;
				value = typedInstance.Id;
				// This always succeeds, because the key is simply the current Id, which may be
				// null.
				return true;
			}
		}
	}
}
