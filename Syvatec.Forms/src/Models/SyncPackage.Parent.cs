/*
 * Adds the Parent link to a SyncObj, which a managed package reads and writes through the Realm
 * and an unmanaged one keeps in the parent field.
 */
namespace Syvatec.Forms.Models
{
    using Newtonsoft.Json;
    using PropertyChanged;
    using Realms;

    public partial class SyncPackage
    {
        private SyncObj parent;

        [JsonIgnore]
        [Preserve, WovenProperty, DoNotNotify]
        public SyncObj Parent
        {
            get
            {
                if (IsManaged)
                {
                    return (SyncObj)(RealmObjectBase)GetValue("Parent");
                }

                return parent;
            }

            set
            {
                if (!IsManaged)
                {
                    // An unmanaged object raises PropertyChanged by hand, since DoNotNotify stops
                    // the weaver from adding notification to this property.
                    parent = value;
                    RaisePropertyChanged("Parent");
                    return;
                }

                SetValue("Parent", (RealmObjectBase)value);
            }
        }
    }
}
