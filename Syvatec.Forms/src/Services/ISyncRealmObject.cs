/*
 * Realm records that take part in sync: a string Id, a Deleted flag, JSON conversion for sync
 * updates and for plain output, and deletion inside a given Realm.
 */
using System;
using Newtonsoft.Json.Linq;
using Realms;
using Syvatec.Forms.Models;

namespace Syvatec.Forms.Services
{
    public interface ISyncRealmObject
    {
        string Id { get; set; }
        bool Deleted { get; set; }
        jsonSyncupdate ToSyncJson(SyncObj SyncObj, DateTimeOffset? ModifyDate);
        JObject ToJson();
        void DeleteRecords(Realm realm);
    }
}
