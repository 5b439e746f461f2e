/*
 * Builds the payload for syncing one table with the server, taking the table name, timestamp,
 * group and inline fields from a SyncObj. The list constructor turns each pending TempData into a
 * jsonSyncupdate. Deleted items become bare deletion entries, and the rest are found in Realm by
 * class name and id, then asked for their own sync form. The SyncObj's mode then decides whether
 * those rows, and the last row version, go into the payload. Dispose clears every reference once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Syvatec.Forms.Models
{

	public class jsonServersyncdata : IRestData
	{

		public string table { get; set; }
		public string timestamp { get; set; }
		public string last_timestamp { get; set; }
		public string group { get; set; }
		public object[] fields { get; set; }
		public jsonSyncupdate[] rows { get; set; }

		public JObject[] objs { get; set; }
		
		public long? row_version { get; set; }
		public int? total_rows { get; set; }
		public bool? clear { get; set; }

		private bool disposed = false;

		public jsonServersyncdata ( ) { }

        public jsonServersyncdata ( SyncObj obj) 
		{
            table = obj.Name;
			timestamp = obj.TimeStamp;
			group = obj.Group;
			fields = obj.GetInlineFields(); 
		}

		public jsonServersyncdata (SyncObj obj, List<TempData> items) {
			table = obj.Name;
			timestamp = obj.TimeStamp;
			group = obj.Group;
			fields = obj.GetInlineFields();

			var objs = new List<jsonSyncupdate>();

			// A null list gives an empty row set instead of an error.
			if (items != null) foreach (var item in items)
				{
				if (item.Deleted) {
					objs.Add(
						new jsonSyncupdate() {
							id = item.Id,
							deleted = true,
							date = item.ModifyDate.DateTime
						}
					);
				} else {
					Syvatec.RealmDB(realm =>
						{
						var member = realm.DynamicApi.Find(item.Name, item.Id);

						// Items whose object is not found in Realm, or does not implement
						// ISyncRealmObject, are skipped and add no row.
						if (member is ISyncRealmObject realmobject) {
							objs.Add(realmobject.ToSyncJson(obj, item.ModifyDate));
						}
						});
				}
			}


			// TwoWay sends the rows with LastRowVersion. OneWayToServer sends only the rows.
			// OneWayFromServer leaves rows null, so nothing local is uploaded.
			switch (obj.Mode) {
				case SyncTypeEnum.TwoWay:
					row_version = obj.LastRowVersion;
					rows = objs.ToArray();
				break;
				case SyncTypeEnum.OneWayToServer:
					rows = objs.ToArray();
				break;
				case SyncTypeEnum.OneWayFromServer:
				break;
			}

		}

		/// <summary>
		/// The disposed flag makes repeat calls do nothing. The references are cleared whether or
		/// not disposing is true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(!this.disposed)
			{
				if(disposing)
				{
					fields?.Dispose();
					rows?.Dispose();
				}

				table = null;
				timestamp = null;
				group = null;
				fields = null;
				rows = null;
				objs = null;

				this.disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public T[] ToArray<T>() => throw new NotImplementedException();
		public T ToValue<T>() => throw new NotImplementedException();
	}
}
