/*
 * Holds a supervisor login as a Realm object: a user name, an int password hash, an environment
 * string and a link to a StoreOperator. Its properties split the same way as LocalAccount's:
 * managed through the realm, unmanaged through backing fields that raise their own change events.
 * AddOrUpdate_StoreOperator replaces the linked operator in one write transaction, following the
 * same steps as LocalAccount. No primary key is declared, so Realm does not stop two supervisor
 * records from sharing a UserName.
 */
using System;
using System.Collections.Generic;
using Realms;
using Newtonsoft.Json;
using PropertyChanged;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Syvatec.Forms.Models
{
    [JsonObject(MemberSerialization.OptIn)]

    [AddINotifyPropertyChangedInterface]
    [Preserve(AllMembers = true)]
    public class SupervisorAccount : RealmObject
    {

        /// <summary>
        /// An unmanaged instance keeps the name in the field below and raises the event itself; a
        /// managed one reads and writes the realm.
        /// </summary>
        [JsonProperty]
        [DoNotNotify]
        public string UserName
        {
            get => IsManaged ? (string)this.GetValue(nameof(UserName)) : unmanagedUserName;
            set
            {
                if (!IsManaged)
                {
                    unmanagedUserName = value;
                    RaisePropertyChanged(nameof(UserName));
                    return;
                }

                this.SetValue(nameof(UserName), value);
            }
        }

        private string unmanagedUserName;


        /// <summary>
        /// Only the hash is persisted. No clear-text password property exists on this type.
        /// </summary>
        [JsonProperty]
        [DoNotNotify]
        public int PasswordHash
        {
            get => IsManaged ? (int)this.GetValue(nameof(PasswordHash)) : unmanagedPasswordHash;
            set
            {
                if (!IsManaged)
                {
                    unmanagedPasswordHash = value;
                    RaisePropertyChanged(nameof(PasswordHash));
                    return;
                }

                this.SetValue(nameof(PasswordHash), value);
            }
        }

        private int unmanagedPasswordHash;

        [JsonProperty]
        [DoNotNotify]
        public string Environment
        {
            get => IsManaged ? (string)this.GetValue(nameof(Environment)) : unmanagedEnvironment;
            set
            {
                if (!IsManaged)
                {
                    unmanagedEnvironment = value;
                    RaisePropertyChanged(nameof(Environment));
                    return;
                }

                this.SetValue(nameof(Environment), value);
            }
        }

        private string unmanagedEnvironment;


        /// <summary>
        /// Link to a separately stored StoreOperator; null until one is added.
        /// </summary>
        [JsonProperty]
        [DoNotNotify]
        public StoreOperator StoreOperator
        {
            get => IsManaged ? (StoreOperator)this.GetValue(nameof(StoreOperator)) : unmanagedStoreOperator;
            set
            {
                if (!IsManaged)
                {
                    unmanagedStoreOperator = value;
                    RaisePropertyChanged(nameof(StoreOperator));
                    return;
                }
                this.SetValue(nameof(StoreOperator), value);
            }
        }

        private StoreOperator unmanagedStoreOperator;


        /// <summary>
        /// Runs entirely in one transaction on the realm supplied by Syvatec.RealmDB. A failure
        /// before Commit rolls back the deletion as well as the add.
        /// </summary>
        public void AddOrUpdate_StoreOperator(jsonGetstoreoperator store_operator)
        {
            Syvatec.RealmDB(realm =>
            {
                using (var txn = realm.BeginWrite())
                {
                    // The old operator row is deleted, not just unlinked, so each supervisor keeps
                    // at most one linked copy.
                    if (this.StoreOperator != null)
                    {
                        this.StoreOperator.Remove(realm);
                        this.StoreOperator = null;
                    }
                    // Builds an unmanaged copy from the payload, adds it as a new row, and links
                    // the returned managed instance.
                    var managedStoreOperator = realm.Add(new StoreOperator(store_operator), update: false);
                    this.StoreOperator = managedStoreOperator;
                    txn.Commit();
                }
            });

        }


    }
}
