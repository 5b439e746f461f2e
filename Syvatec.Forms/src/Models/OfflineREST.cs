/*
 * Defines a REST call that is stored in Realm so it can be sent later, holding its verb, target
 * service and parameter, body content, owner and timestamp. Each persisted property reads and
 * writes Realm storage once the object is managed, and private fields before that. When the object
 * is added, the nested RealmHelper copies those fields into Realm. ToJson and ToSyncJson turn a
 * record into outgoing JSON, and DeleteRecords purges rows flagged as deleted.
 */
using System;
using JsonSubTypes;
using Newtonsoft.Json;
using Realms;
using PropertyChanged;
using Newtonsoft.Json.Converters;
using System.Net.Http;
using Syvatec.Forms.Services;
using System.Linq;
using Syvatec.Forms.Helpers;
using Newtonsoft.Json.Linq;
using Realms.Weaving;

namespace Syvatec.Forms.Models
{
    /// <summary>
    /// OptIn means only members marked JsonProperty are serialized, and Woven ties the class to the
    /// nested RealmHelper, which creates instances and moves field values into Realm.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn), Preserve(AllMembers = true), Woven(typeof(RealmHelper))]
    public class OfflineREST : RealmObject, ISyncRealmObject
    {

        #region Serialized Properties

        /// <summary>
        /// Each new unmanaged instance gets a fresh upper-case GUID, so it already has a unique
        /// primary key when it is added with update: false.
        /// </summary>
        string id { get; set; } = System.Guid.NewGuid().ToString().ToUpper();

        bool deleted;
        string description;
        string owner;
        DateTimeOffset dateTime;
        string verb;
        RESTVerbsEnum restVerb;
        string service;
        string parameter;
        string externalObjectId;
        string content;

        /// <summary>
        /// New records carry "no" unless the caller changes it, and that value goes into Realm and
        /// into both JSON forms.
        /// </summary>
        string forceAutoCodeRole = "no";

        [JsonProperty, PrimaryKey, DoNotNotify, Preserve, WovenProperty]
        public string Id
        {
            // Every persisted property follows this pattern: a managed object reads the Realm
            // column with the property's name, and a detached one reads its private field.
            get => IsManaged ? (string)GetValue(nameof(Id)) : id;
            set
            {
                // The primary key is written through SetValueUnique, while every other property
                // uses SetValue.
                if (IsManaged)
                    SetValueUnique(nameof(Id), value);
                else
                {
                    id = value;
                    // The notification is raised by hand because DoNotNotify stops the
                    // PropertyChanged weaver from adding its own.
                    RaisePropertyChanged(nameof(Id));
                }
            }
        }

        /// <summary>
        /// Indexed because DeleteRecords filters the whole table on this flag.
        /// </summary>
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

        [JsonProperty, DoNotNotify, Preserve, WovenProperty]
        public string Owner
        {
            get => IsManaged ? (string)GetValue(nameof(Owner)) : owner;
            set
            {
                if (IsManaged)
                    SetValue(nameof(Owner), value);
                else
                {
                    owner = value;
                    RaisePropertyChanged(nameof(Owner));
                }
            }
        }

        /// <summary>
        /// CopyToRealm copies this value even when skipDefaults is set, because a struct has no
        /// null default to test against.
        /// </summary>
        [JsonProperty, DoNotNotify, Preserve, WovenProperty]
        public DateTimeOffset DateTime
        {
            get => IsManaged ? (DateTimeOffset)GetValue(nameof(DateTime)) : dateTime;
            set
            {
                if (IsManaged)
                    SetValue(nameof(DateTime), value);
                else
                {
                    dateTime = value;
                    RaisePropertyChanged(nameof(DateTime));
                }
            }
        }

        /// <summary>
        /// Holds the verb as text, which is what Realm and the JSON forms store; callers usually
        /// set it through RESTVerb.
        /// </summary>
        [JsonProperty, DoNotNotify, Preserve, WovenProperty]
        public string Verb
        {
            get => IsManaged ? (string)GetValue(nameof(Verb)) : verb;
            set
            {
                if (IsManaged)
                    SetValue(nameof(Verb), value);
                else
                {
                    verb = value;
                    RaisePropertyChanged(nameof(Verb));
                }
            }
        }

        /// <summary>
        /// Neither persisted nor serialized: the getter returns only the in-memory field, so read
        /// Verb to get the stored value of a record loaded from Realm.
        /// </summary>
        [Ignored, JsonIgnore]
        public RESTVerbsEnum RESTVerb
        {
            get => restVerb;
            set
            {
                restVerb = value;
                // Writes the enum member's name, so RESTVerb = POST stores "POST" in Verb, and on
                // a managed object it goes straight to Realm.
                Verb = restVerb.ToString();
            }
        }

        [JsonProperty, DoNotNotify, Preserve, WovenProperty]
        public string Service
        {
            get => IsManaged ? (string)GetValue(nameof(Service)) : service;
            set
            {
                if (IsManaged)
                    SetValue(nameof(Service), value);
                else
                {
                    service = value;
                    RaisePropertyChanged(nameof(Service));
                }
            }
        }

        [JsonProperty, DoNotNotify, Preserve, WovenProperty]
        public string Parameter
        {
            get => IsManaged ? (string)GetValue(nameof(Parameter)) : parameter;
            set
            {
                if (IsManaged)
                    SetValue(nameof(Parameter), value);
                else
                {
                    parameter = value;
                    RaisePropertyChanged(nameof(Parameter));
                }
            }
        }

        [JsonProperty, DoNotNotify, Preserve, WovenProperty]
        public string ExternalObjectId
        {
            get => IsManaged ? (string)GetValue(nameof(ExternalObjectId)) : externalObjectId;
            set
            {
                if (IsManaged)
                    SetValue(nameof(ExternalObjectId), value);
                else
                {
                    externalObjectId = value;
                    RaisePropertyChanged(nameof(ExternalObjectId));
                }
            }
        }

        [JsonProperty, DoNotNotify, Preserve, WovenProperty]
        public string Content
        {
            get => IsManaged ? (string)GetValue(nameof(Content)) : content;
            set
            {
                if (IsManaged)
                    SetValue(nameof(Content), value);
                else
                {
                    content = value;
                    RaisePropertyChanged(nameof(Content));
                }
            }
        }

        [JsonProperty, DoNotNotify, Preserve, WovenProperty]
        public string ForceAutoCodeRole
        {
            get => IsManaged ? (string)GetValue(nameof(ForceAutoCodeRole)) : forceAutoCodeRole;
            set
            {
                if (IsManaged)
                    SetValue(nameof(ForceAutoCodeRole), value);
                else
                {
                    forceAutoCodeRole = value;
                    RaisePropertyChanged(nameof(ForceAutoCodeRole));
                }
            }
        }



        #endregion Json serialization

        #region JSON Conversions

        /// <summary>
        /// Builds a keyed JSON object from the current property values; Deleted is left out.
        /// </summary>
        public JObject ToJson()
        {
            return new JObject
            {
                { "Id", Id },
                { "Description", Description },
                { "Owner", Owner },
                { "DateTime", DateTime },
                { "Verb", Verb },
                { "Service", Service },
                { "Parameter", Parameter },
                { "ExternalObjectId", ExternalObjectId },
                { "Content", Content },
                { "ForceAutoCodeRole", ForceAutoCodeRole },
            };
        }

        /// <summary>
        /// Builds a sync row whose values are positional, so their order (Description, Owner,
        /// DateTime, Verb, Service, Parameter, ExternalObjectId, Content, ForceAutoCodeRole) must
        /// match what the receiver expects. For OneWay sync date stays null; otherwise it is
        /// ModifyDate's clock time without its offset. deleted is never set here.
        /// </summary>
        public jsonSyncupdate ToSyncJson(SyncObj SyncObj, DateTimeOffset? ModifyDate)
        {

            // The format appends Z as a literal, so DateTime is converted to UTC and formatted
            // with the invariant culture first.
            var r = new jsonSyncupdate
            {
                id = Id,
                date = (SyncObj.Mode == SyncTypeEnum.OneWay) ? null : ModifyDate?.DateTime,
                values = new object[]
                {
                    Description,
                    Owner,
                    DateTime.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture),
                    Verb,
                    Service,
                    Parameter,
                    ExternalObjectId,
                    Content,
                    ForceAutoCodeRole
                }
            };
            // The timestamp in values has millisecond precision and always ends in Z, whatever
            // offset DateTime had.
            return r;
        }

        #endregion JSON Conversions

        #region Realm Conversions

        /// <summary>
        /// Removes every row of the table flagged Deleted, not just this instance, so it has to run
        /// inside a Realm write transaction.
        /// </summary>
        public void DeleteRecords(Realm realm)
        {
            realm.RemoveRange(realm.All<OfflineREST>().Where(i => i.Deleted));
        }

        #endregion Realm Conversions


        /// <summary>
        /// The parameterless constructor is the one RealmHelper.CreateInstance and JSON
        /// deserialization use.
        /// </summary>
        [Preserve]
        public OfflineREST()
        {
        }

        /// <summary>
        /// Realm uses this helper: CreateInstance makes an empty object, and CopyToRealm runs after
        /// the object is managed, so each property setter writes the private field's value into
        /// Realm.
        /// </summary>
        [Preserve(AllMembers = true)]
        private class RealmHelper : IRealmObjectHelper
        {
            public RealmObjectBase CreateInstance()
            {
                return new OfflineREST();
            }

            [Preserve(AllMembers = true)]
            public void CopyToRealm(RealmObjectBase instance, bool update, bool skipDefaults)
            {
                var typedInstance = (OfflineREST)instance;
                // With skipDefaults set, fields still at their default (false or null) are not
                // written. Id is not copied here because its key comes from TryGetPrimaryKeyValue.
                if (!skipDefaults || typedInstance.deleted != false) typedInstance.Deleted = typedInstance.deleted;
                if (!skipDefaults || typedInstance.description != null) typedInstance.Description = typedInstance.description;
                if (!skipDefaults || typedInstance.owner != null) typedInstance.Owner = typedInstance.owner;
                typedInstance.DateTime = typedInstance.dateTime;
                if (!skipDefaults || typedInstance.verb != null) typedInstance.Verb = typedInstance.verb;
                if (!skipDefaults || typedInstance.service != null) typedInstance.Service = typedInstance.service;
                if (!skipDefaults || typedInstance.parameter != null) typedInstance.Parameter = typedInstance.parameter;
                if (!skipDefaults || typedInstance.externalObjectId != null) typedInstance.ExternalObjectId = typedInstance.externalObjectId;
                if (!skipDefaults || typedInstance.content != null) typedInstance.Content = typedInstance.content;
                if (!skipDefaults || typedInstance.forceAutoCodeRole != null) typedInstance.ForceAutoCodeRole = typedInstance.forceAutoCodeRole;
            }

            /// <summary>
            /// Always reports Id as the key; on an unmanaged object that is the GUID set at
            /// construction.
            /// </summary>
            [Preserve(AllMembers = true)]
            public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
            {
                var typedInstance = (OfflineREST)instance;
                value = typedInstance.Id;
                return true;
            }
        }
    }
}
