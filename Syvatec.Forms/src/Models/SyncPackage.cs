/*
 * Defines a Realm-stored sync package whose Id, busy flag, error message and page number are
 * serialized to JSON by opt-in, while Parent and the linked SyncData entries stay out of JSON.
 * Each stored property switches on IsManaged: a managed object reads and writes through the Realm
 * accessors, an unmanaged one uses its private field and raises PropertyChanged itself.
 * RealmHelper, named by the Woven attribute, copies these fields into the Realm when an unmanaged
 * package is added.
 */
namespace Syvatec.Forms.Models
{
    using Newtonsoft.Json;
    using PropertyChanged;
    using Realms;
    using System.Linq;

    [JsonObject(MemberSerialization.OptIn), Preserve(AllMembers = true)]
    [Woven(typeof(RealmHelper))]
    public partial class SyncPackage : RealmObject
    {
        /// <summary>
        /// Backing fields used only while the object is unmanaged; after it is added to a Realm the
        /// properties ignore them.
        /// </summary>
        private string id;
        private bool isBusy;
        private string errorMessage;
        /// <summary>
        /// Package number; 0 is the default that CopyToRealm leaves unwritten when skipDefaults is
        /// set.
        /// </summary>
        private int page;
        /// <summary>
        /// Cached backlink query, null until SyncDatas is first read.
        /// </summary>
        private IQueryable<SyncData> syncDatas;

        [Preserve]
        public SyncPackage()
        {
        }

        /// <summary>
        /// Gets or sets Id
        /// </summary>
        [PrimaryKey, JsonProperty]
        [Preserve, WovenProperty, DoNotNotify]
        public string Id
        {
            get
            {
                if (IsManaged)
                {
                    return (string)GetValue("Id");
                }

                return id;
            }

            set
            {
                if (!IsManaged)
                {
                    id = value;
                    RaisePropertyChanged("Id");
                    return;
                }

                // Id is the primary key, so a managed object stores it through SetValueUnique
                // rather than SetValue.
                SetValueUnique("Id", value);
            }
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether the backup/restore function is busy.
        /// </summary>
        [JsonProperty]
        [Preserve, WovenProperty, DoNotNotify]
        public bool IsBusy
        {
            get
            {
                if (IsManaged)
                {
                    return (bool)GetValue("IsBusy");
                }

                return isBusy;
            }

            set
            {
                if (!IsManaged)
                {
                    isBusy = value;
                    RaisePropertyChanged("IsBusy");
                    return;
                }

                SetValue("IsBusy", value);
            }
        }

        /// <summary>
        /// Gets or sets a message to display if there was an error during the Backup/Restore process
        /// </summary>
        [JsonProperty]
        [Preserve, WovenProperty, DoNotNotify]
        public string ErrorMessage
        {
            get
            {
                if (IsManaged)
                {
                    return (string)GetValue("ErrorMessage");
                }

                return errorMessage;
            }

            set
            {
                if (!IsManaged)
                {
                    errorMessage = value;
                    RaisePropertyChanged("ErrorMessage");
                    return;
                }

                SetValue("ErrorMessage", value);
            }
        }

        /// <summary>
        /// Gets the size of the syncpackage
        /// </summary>
        [Ignored]
        public int PackageSize { get => packageSize; }

        /// <summary>
        /// Gets or sets the number of the package
        /// </summary>
        [JsonProperty()]
        [Preserve, WovenProperty, DoNotNotify]
        public int Page
        {
            get
            {
                if (IsManaged)
                {
                    return (int)GetValue("Page");
                }

                return page;
            }

            set
            {
                if (!IsManaged)
                {
                    page = value;
                    RaisePropertyChanged("Page");
                    return;
                }

                SetValue("Page", value);
            }
        }

        /// <summary>
        /// Lists the SyncData objects whose Package property links to this package, found as Realm
        /// backlinks.
        /// </summary>
        [JsonIgnore]
        [Backlink(nameof(SyncData.Package))]
        [Preserve, WovenProperty]
        public IQueryable<SyncData> SyncDatas
        {
            get
            {
                // The query is built once and then reused; CopyToRealm resets it to null so a
                // package read before being stored does not keep its empty list.
                if (syncDatas == null)
                {
                    if (IsManaged)
                    {
                        syncDatas = GetBacklinks<SyncData>("SyncDatas");
                    }
                    else
                    {
                        // An unmanaged package has no backlinks in any Realm, so it gets an empty
                        // queryable instead of null.
                        syncDatas = Enumerable.Empty<SyncData>().AsQueryable();
                    }
                }

                return syncDatas;
            }
        }
    }
}
