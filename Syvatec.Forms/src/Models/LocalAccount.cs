/*
 * Holds one user account as a Realm object that can also be serialized to JSON and bound to the
 * UI. Each persisted property has two paths. Once the object is managed, it reads and writes
 * through the Realm accessors. Until then, it uses a private backing field and raises its change
 * event itself. AddOrUpdate_StoreOperator swaps the linked StoreOperator inside a single write
 * transaction. UpdateAvatar lets callers re-raise the avatar-related change events by hand.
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
    /// <summary>
    /// Opt-in serialization sends only members marked JsonProperty to JSON, so Password and
    /// HasAvatar stay out. Preserve keeps every member from being stripped by the linker.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [AddINotifyPropertyChangedInterface]
    [Preserve(AllMembers = true)]
    public class LocalAccount : RealmObject
    {
        /// <summary>
        /// Primary key of the account. Managed writes go through SetValueUnique instead of
        /// SetValue. DoNotNotify stops Fody from injecting a second event, because the unmanaged
        /// branch already raises one.
        /// </summary>
        [PrimaryKey]
        [JsonProperty]
        [DoNotNotify]
        public string UserId
        {
            // IsManaged becomes true once the object belongs to a realm; before that the value
            // lives only in the field below.
            get => IsManaged ? (string)this.GetValue(nameof(UserId)) : unmanagedUserId;
            set
            {
                // With no realm to report the change, the setter stores the value in the field and
                // raises the event here.
                if (!IsManaged)
                {
                    unmanagedUserId = value;
                    RaisePropertyChanged(nameof(UserId));
                    return;
                }

                SetValueUnique(nameof(UserId), value);
            }
        }

        /// <summary>
        /// Read only while unmanaged; once the object is managed the getter ignores it, so any
        /// value left here is stale.
        /// </summary>
        private string unmanagedUserId;

        [JsonProperty]
        [DoNotNotify]
        public string UserCode
        {
            get => IsManaged ? (string)this.GetValue(nameof(UserCode)) : unmanagedUserCode;
            set
            {
                if (!IsManaged)
                {
                    unmanagedUserCode = value;
                    RaisePropertyChanged(nameof(UserCode));
                    return;
                }

                this.SetValue(nameof(UserCode), value);
            }
        }

        private string unmanagedUserCode;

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
        /// Ignored keeps this out of the realm and JsonIgnore keeps it out of JSON. The text exists
        /// only on this in-memory instance and is null on any copy read back from storage.
        /// </summary>
        [Ignored]
        [JsonIgnore]
        public string Password
        {
            get;
            set;
        }

        /// <summary>
        /// This is the persisted counterpart of Password. Nothing in this class computes it, so
        /// callers must set it themselves.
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
        public string AvatarUrl
        {
            get => IsManaged ? (string)this.GetValue(nameof(AvatarUrl)) : unmanagedAvatarUrl;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAvatarUrl = value;
                    RaisePropertyChanged(nameof(AvatarUrl));
                    return;
                }

                this.SetValue(nameof(AvatarUrl), value);
            }
        }

        private string unmanagedAvatarUrl;

        [JsonProperty]
        [DoNotNotify]
        public string Avatar
        {
            get => IsManaged ? (string)this.GetValue(nameof(Avatar)) : unmanagedAvatar;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAvatar = value;
                    RaisePropertyChanged(nameof(Avatar));
                    return;
                }

                this.SetValue(nameof(Avatar), value);
            }
        }

        private string unmanagedAvatar;

        [Ignored]
        [JsonIgnore]
        public bool HasAvatar
        {
            // Derived and never stored: a null or "" Avatar gives false, and any non-empty string
            // gives true.
            get { return !String.IsNullOrEmpty(this.Avatar); }
        }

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

        [JsonProperty]
        [DoNotNotify]
        public DateTimeOffset LastLogin
        {
            get => IsManaged ? (DateTimeOffset)this.GetValue(nameof(LastLogin)) : unmanagedLastLogin;
            set
            {
                if (!IsManaged)
                {
                    unmanagedLastLogin = value;
                    RaisePropertyChanged(nameof(LastLogin));
                    return;
                }

                this.SetValue(nameof(LastLogin), value);
            }
        }
        /// <summary>
        /// An unmanaged account reports the default DateTimeOffset until a value is set.
        /// </summary>
        private DateTimeOffset unmanagedLastLogin;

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
        /// Replaces the linked operator with a fresh copy built from the payload. The old operator
        /// object is deleted rather than left orphaned.
        /// </summary>
        public void AddOrUpdate_StoreOperator(jsonGetstoreoperator store_operator)
        {
            Syvatec.RealmDB(realm =>
            {
                // Delete, add and relink share one transaction. If anything throws before Commit,
                // disposing the transaction rolls every step back.
                using (var txn = realm.BeginWrite())
                {
                    // Deleting instead of just unlinking keeps repeated calls from piling up
                    // unused StoreOperator rows.
                    if (this.StoreOperator != null)
                    {
                        this.StoreOperator.Remove(realm);
                        // Drops the reference to the deleted object. This matters for an unmanaged
                        // account, whose backing field would otherwise keep pointing at it.
                        this.StoreOperator = null;
                    }
                    // The payload is copied by the StoreOperator constructor first. update: false
                    // adds a new row instead of merging by key; StoreOperator declares no primary
                    // key.
                    var managedStoreOperator = realm.Add(new StoreOperator(store_operator), update: false);
                    // Realm.Add returns the managed instance, so the account links to the stored
                    // copy.
                    this.StoreOperator = managedStoreOperator;
                    txn.Commit();
                }
            });

        }

        /// <summary>
        /// The managed Avatar setter raises no event of its own. Callers use this to refresh
        /// bindings on Avatar, HasAvatar and Image after a change.
        /// </summary>
        public void UpdateAvatar()
        {
            this.OnPropertyChanged(nameof(Avatar));
            this.OnPropertyChanged(nameof(HasAvatar));
            this.OnPropertyChanged(nameof(Image));
        }
    }
}
