/*
 * Lets Realm create SyncPackage instances, read their primary key and move field values into the
 * database when a package is added. Because every property setter checks IsManaged, the copies in
 * CopyToRealm reach the Realm only on a managed instance; on an unmanaged one each setter just
 * rewrites its own field.
 */
namespace Syvatec.Forms.Models
{
    using JsonSubTypes;
    using Newtonsoft.Json;
    using Realms;
    using Realms.Weaving;

    public partial class SyncPackage
    {
        /// <summary>
        /// Helper functions to handle Realm <-> RealmObject operations
        /// </summary>
        private class RealmHelper : IRealmObjectHelper
        {
            [Preserve]
            public RealmHelper()
            {
            }

            [Preserve]
            public void CopyToRealm(RealmObjectBase instance, bool update, bool skipDefaults)
            {
                var typedInstance = (SyncPackage)instance;
                // With skipDefaults set, a field still at its default is not written; for example
                // page 0 is skipped while page 3 is copied to Page.
                if (!skipDefaults || typedInstance.isBusy != false) { typedInstance.IsBusy = typedInstance.isBusy; }
                if (!skipDefaults || typedInstance.errorMessage != null) { typedInstance.ErrorMessage = typedInstance.errorMessage; }
                if (!skipDefaults || typedInstance.page != 0) { typedInstance.Page = typedInstance.page; }
                // A non-null parent is added to the same Realm first, passing update on, so the
                // Parent setter below links an object stored in that Realm.
                if (typedInstance.parent != null)
                {
                    typedInstance.Realm.Add(typedInstance.parent, update);
                }
                typedInstance.Parent = typedInstance.parent;
                // Clearing the cached query makes the next SyncDatas read build Realm backlinks
                // instead of keeping the empty list made while unmanaged.
                typedInstance.syncDatas = null;
            }

            public RealmObjectBase CreateInstance()
            {
                return new SyncPackage();
            }

            [Preserve]
            public bool TryGetPrimaryKeyValue(RealmObject instance, out object value)
            {
                // Returns true every time, even when Id is null.
                var typedInstance = (SyncPackage)instance;
                value = typedInstance.Id;
                return true;
            }
        }
    }
}
