/*
 * A Realm-stored record of one synced item: its class name, parent id, deleted and upload flags,
 * target store and owning package. Only the members marked JsonProperty are written to JSON.
 * ToSyncJson turns the record into an entry that tells the server the item with this Id was
 * deleted.
 */
using JsonSubTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using P42.Serialization.JSON;
using Realms;
using System;
using System.Collections.Generic;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using PropertyChanged;

namespace Syvatec.Forms.Models
{
	/// <summary>
	/// OptIn serialization writes only the attributed properties, and DoNotNotify keeps
	/// property-change notification off each of them.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class SyncData : RealmObject, ISyncRealmObject
	{
		[PrimaryKey]
		[JsonProperty, DoNotNotify]
		public string Id { get; set; }

		[JsonProperty, DoNotNotify]
		public string ClassName { get; set; }

		[JsonProperty, DoNotNotify]
		public string ParentId { get; set; }

		[JsonProperty, DoNotNotify]
		public bool Deleted { get; set; }

		[JsonProperty, DoNotNotify]
		public DateTimeOffset ModifyDate { get; set; }

		[JsonProperty, DoNotNotify]
		public bool Uploading { get; set; }

		[JsonProperty, DoNotNotify]
		public bool Uploaded { get; set; }

		[JsonProperty, DoNotNotify]
		public string Store { get; set; }

		[JsonProperty, DoNotNotify]
		public SyncPackage Package { get; set; }


		/// <summary>
		/// This overload always sets deleted to true. ModifyDate.DateTime drops the offset, so
		/// 10:00 +02:00 is sent as 10:00 with no zone.
		/// </summary>
		public jsonSyncupdate ToSyncJson() {
			return new jsonSyncupdate() {
				id = Id,
				deleted = true,
				date = ModifyDate.DateTime
			};
		}


		public Dictionary<string, string> GetValues() => throw new NotImplementedException();
		public JObject ToJson() => throw new NotImplementedException();
		public jsonSyncupdate ToSyncJson (SyncObj SyncObj, DateTimeOffset? ModifyDate) => throw new NotImplementedException();
		public void DeleteRecords(Realm realm) => throw new NotImplementedException();

	}
}
