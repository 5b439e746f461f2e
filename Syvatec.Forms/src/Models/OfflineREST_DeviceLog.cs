/*
 * Builds a device log entry stamped with its own id, UTC time, device id, application name,
 * version and current user code, all taken when the object is constructed. WriteLog wraps an error
 * text in such an entry, writes its JSON to a file and returns that text. SendLog stores a given
 * text in Realm as an OfflineREST POST to "data"/"kDeviceLog" so it goes out with later sync.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Services;
using Xamarin.Forms;

namespace Syvatec.Forms.Models
{
    public class OfflineREST_DeviceLog : IOfflineREST
    {
        public string id { get; set; } = System.Guid.NewGuid().ToString().ToUpper();

        public DateTime logdatetime { get; set; } = DateTime.UtcNow;

        public string device { get; set; } = SyvatecService.DeviceId;

        public string application { get; set; } = Syvatec.Name;

        public string version { get; set; } = Syvatec.Version;

        /// <summary>
        /// This is null when no user is signed in, and the Ignore setting in WriteLog then drops
        /// the field from the JSON.
        /// </summary>
        public string user { get; set; } = SyvatecService.CurrentUser?.UserCode;

        public string content {get;set;}

        public static string WriteLog(string path, string error)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Converters =
                {
                    new Newtonsoft.Json.Converters.IsoDateTimeConverter
                    {
                        // Gives millisecond precision with a literal Z, which matches because
                        // logdatetime is taken from UtcNow.
                        DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff'Z'"
                    }
                }
            };
            var errorlog = new OfflineREST_DeviceLog
            {
                content = error
            };
            var jsontext = JsonConvert.SerializeObject(errorlog, settings);
            // Overwrites any file already at path; the same JSON is returned so the caller can
            // pass it to SendLog.
            File.WriteAllText(path,jsontext);
            return jsontext;
        }

        /// <summary>
        /// Owner is built as "DeviceName - StoreCode". The record gets a new GUID, so Add with
        /// update: false does not collide with an existing key.
        /// </summary>
        public static void SendLog(string log)
        {
            // create offline service
            var logOffline = new OfflineREST
            {
                DateTime = DateTimeOffset.UtcNow,
                Owner = SyvatecService.DeviceName + " - " + SyvatecService.Connection.StoreCode,
                Service = "data",
                Parameter = "kDeviceLog",
                RESTVerb = RESTVerbsEnum.POST,
                Content = log,
                ExternalObjectId = null
            };
            Syvatec.RealmDB(realm =>
            {
                using (var transaction = realm.BeginWrite())
                {
                    realm.Add<OfflineREST>(logOffline, update: false);
                    // UpdateSync runs inside the same write transaction, so its work is committed
                    // together with the new record.
                    logOffline.UpdateSync(realm, logOffline.Id, Helpers.SyvatecHelpers.UpdateSyncAction.Insert);
                    transaction.Commit();
                }
            });
        }



    }
}
