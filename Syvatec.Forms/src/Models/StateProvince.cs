/*
 * Defines a state or province stored in Realm with a code, description, short code and the key of
 * its country, using the same managed/unmanaged property pattern and RealmHelper copy step as the
 * other synced models. The Country property loads the referenced country from Realm on first use
 * and caches a detached copy. ToJson and ToSyncJson produce outgoing JSON, and DeleteRecords
 * purges rows flagged as deleted.
 */
using JsonSubTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Syvatec.Forms.Services;
using Realms;
using System.Net.Http;
using System.Linq;
using Syvatec.Forms.Helpers;
using PropertyChanged;
using System;
using Newtonsoft.Json.Linq;
using Realms.Weaving;

namespace Syvatec.Forms.Models
{
    [JsonObject(MemberSerialization.OptIn), Preserve(AllMembers = true), Woven(typeof(RealmHelper))]
    public class StateProvince : RealmObject, ISyncRealmObject
    {
        #region Serialized Properties

        /// <summary>
        /// id has no default, so Id must be set before the object is added; TryGetPrimaryKeyValue
        /// reports it as the key.
        /// </summary>
        string id;
        bool deleted;
        string code;
        string description;
        string country;
        string shortCode;

        [JsonProperty, PrimaryKey, DoNotNotify, Preserve, WovenProperty]
        public string Id
        {
            get => IsManaged ? (string)GetValue(nameof(Id)) : id;
            set
            {
                if (IsManaged)
                    SetValueUnique(nameof(Id), value);
                else
                {
                    id = value;
                    RaisePropertyChanged(nameof(Id));
                }
            }
        }

        [JsonProperty, Indexed, DoNotNotify, Preserve, WovenProperty]
        public bool Deleted
        {
            get => IsManaged ? (bool)GetValue(nameof(Deleted)) : deleted;
            set
            {
                if (IsManaged)
                    SetValue(nameof(Deleted), value);
                else
                {
                    deleted = value;
                    RaisePropertyChanged(nameof(Deleted));
                }
            }
        }

        /// <summary>
        /// Indexed, which speeds up queries that filter or look up by code.
        /// </summary>
        [JsonProperty, Indexed, DoNotNotify, Preserve, WovenProperty]
        public string Code
        {
            get => IsManaged ? (string)GetValue(nameof(Code)) : code;
            set
            {
                if (IsManaged)
                    SetValue(nameof(Code), value);
                else
                {
                    code = value;
                    RaisePropertyChanged(nameof(Code));
                }
            }
        }

        [JsonProperty, DoNotNotify, Preserve, WovenProperty]
        public string Description
        {
            get => IsManaged ? (string)GetValue(nameof(Description)) : description;
            set
            {
                if (IsManaged)
                    SetValue(nameof(Description), value);
                else
                {
                    description = value;
                    RaisePropertyChanged(nameof(Description));
                }
            }
        }

        /// <summary>
        /// The Realm column and the JSON key are both "Country", so a managed object reads and
        /// writes by that name, while the unmanaged setter notifies CountryRaw.
        /// </summary>
        [JsonProperty(nameof(Country)), DoNotNotify, MapTo(nameof(Country)), Preserve, WovenProperty]
        public string CountryRaw
        {
            get => IsManaged ? (string)GetValue(nameof(Country)) : country;
            set
            {
                if (IsManaged)
                    SetValue(nameof(Country), value);
                else
                {
                    country = value;
                    RaisePropertyChanged(nameof(CountryRaw));
                }
            }
        }

        [JsonProperty, DoNotNotify, Preserve, WovenProperty]
        public string ShortCode
        {
            get => IsManaged ? (string)GetValue(nameof(ShortCode)) : shortCode;
            set
            {
                if (IsManaged)
                    SetValue(nameof(ShortCode), value);
                else
                {
                    shortCode = value;
                    RaisePropertyChanged(nameof(ShortCode));
                }
            }
        }

        #endregion Json serialization

        #region Realm Properties

        Country _country;
        /// <summary>
        /// A null CountryRaw returns null without a query. Otherwise the first access looks up the
        /// country by key in its own RealmDB call and keeps a detached copy; nothing here clears
        /// the cache when CountryRaw changes.
        /// </summary>
        [Ignored, JsonIgnore]
        public Country Country => CountryRaw != null ? _country ?? (_country = Syvatec.RealmDB(realm => realm.Find<Country>(CountryRaw).DetachObject<Country>())) : default(Country);

        #endregion Realm Properties

        #region JSON Conversions

        /// <summary>
        /// The country key goes out under "Country"; Deleted is left out.
        /// </summary>
        public JObject ToJson()
        {
            return new JObject
            {
                {"Id", Id},
                {"Code", Code},
                {"Description", Description},
                {"Country", CountryRaw },
                {"ShortCode", ShortCode}
            };
        }


        /// <summary>
        /// values holds Code, Description, CountryRaw and ShortCode in that fixed order, and date
        /// is null for OneWay sync.
        /// </summary>
        public jsonSyncupdate ToSyncJson(SyncObj SyncObj, DateTimeOffset? ModifyDate)
        {
            var r = new jsonSyncupdate
            {
                id = Id,
                date = (SyncObj.Mode == SyncTypeEnum.OneWay) ? null : ModifyDate?.DateTime,
                values = new object[]
                {
                    Code,
                    Description,
                    CountryRaw,
                    ShortCode
                }
            };

            return r;
        }

        #endregion JSON Conversions

        #region Realm Conversions

        /// <summary>
        /// Removes every StateProvince flagged Deleted, so it must run inside a write transaction.
        /// </summary>
        public void DeleteRecords(Realm realm)
        {
            realm.RemoveRange(realm.All<StateProvince>().Where(i => i.Deleted));
        }
        #endregion Realm Conversions

        [Preserve]
        public StateProvince()
        {
        }

        /// <summary>
        /// Same role as in OfflineREST: after the object is managed, CopyToRealm pushes each
        /// non-default field into Realm through its property.
        /// </summary>
        [Preserve(AllMembers = true)]
        private class RealmHelper : IRealmObjectHelper
        {
            public RealmObjectBase CreateInstance()
            {
                return new StateProvince();
            }

            [Preserve(AllMembers = true)]
            public void CopyToRealm(RealmObjectBase instance, bool update, bool skipDefaults)
            {
                var typedInstance = (StateProvince)instance;
                if (!skipDefaults || typedInstance.deleted != false) typedInstance.Deleted = typedInstance.deleted;
                if (!skipDefaults || typedInstance.code != null) typedInstance.Code = typedInstance.code;
                if (!skipDefaults || typedInstance.description != null) typedInstance.Description = typedInstance.description;
                // The country field is written through CountryRaw, which stores it in the
                // "Country" column.
                if (!skipDefaults || typedInstance.country != null) typedInstance.CountryRaw = typedInstance.country;
                if (!skipDefaults || typedInstance.shortCode != null) typedInstance.ShortCode = typedInstance.shortCode;
            }

            [Preserve(AllMembers = true)]
            public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
            {
                var typedInstance = (StateProvince)instance;
                value = typedInstance.Id;
                return true;
            }
        }
    }
}
