/*
 * Queues one key/value setting for this device as an OfflineREST PATCH to "data"/"kDeviceSettings"
 * and then asks the sync queue to send OfflineREST records. The body is a one-element JSON array.
 * For key "theme" and value "dark" it is
 * [{"deviceref":…,"application":…,"name":"theme","value":"dark"}], because id is ignored and key
 * is serialized as "name".
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Realms;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Services;
using Xamarin.Forms;

namespace Syvatec.Forms.Models
{
    public class OfflineREST_LocalSettings : IOfflineREST
    {
        [JsonIgnore]
        public string id { get; set; } = System.Guid.NewGuid().ToString().ToUpper();

        /// <summary>
        /// Resolved through DependencyService when the object is built and upper-cased, so a
        /// platform implementation of IFileSystemService must be registered.
        /// </summary>
        public string deviceref { get; set; } = DependencyService.Get<IFileSystemService>().GetDeviceId().ToUpper();

        public string application { get; set; } = Syvatec.Name;

        [JsonProperty("name")]
        public string key { get; set; }

        public string value { get; set; }

        public static void Send( string key, string value)
        {
            // NullValueHandling.Ignore leaves a null value out of the body.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Converters =
                {
                    new Newtonsoft.Json.Converters.IsoDateTimeConverter
                    {
                        DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff'Z'"
                    }
                }
            };
            var localsetting = new OfflineREST_LocalSettings
            {
                key = key,
                value = value
            };

            // create offline service
            var offline = new OfflineREST
            {
                DateTime = DateTimeOffset.UtcNow,
                Owner = localsetting.application + " - " + localsetting.deviceref,
                Service = "data",
                Parameter = "kDeviceSettings",
                RESTVerb = RESTVerbsEnum.PATCH,
                Content = "[" + JsonConvert.SerializeObject(localsetting,settings) +"]" ,
                ExternalObjectId = null
            };
            // The record and its UpdateSync insert are written in one transaction, outside the try
            // below, so a failure here propagates to the caller.
            Syvatec.RealmDB(realm =>
            {
                using (var transaction = realm.BeginWrite())
                {
                    realm.Add<OfflineREST>(offline, update: false);
                    offline.UpdateSync(realm, offline.Id, Helpers.SyvatecHelpers.UpdateSyncAction.Insert);
                    transaction.Commit();
                }
            });

            // Send Offline Queue
            try
            {
                // Runs after the commit, so a failure to enqueue is only written to the console
                // and the stored record stays queued.
                Syvatec.RealmDB(realm =>
                {
                    var syncobj = realm.Find<SyncObj>("OfflineREST");
                    Syvatec.SyncQueue.AddTask(new WorkTask(realm, syncobj, DateTime.UtcNow, WorkTaskEnum.Default));
                });

            }
            catch (Exception ex)
            {
                Console.WriteLine("OfflineREST_LocalSettings.Send: Throw Exceptions " + ex.Message);
            }





        }
    }
}
