/*
 * Holds one store operator's identity and permission settings as a Realm object, built from a
 * jsonGetstoreoperator payload. Every property has two paths: managed reads and writes go through
 * the realm's accessors, and unmanaged ones go through a private field whose setter raises the
 * change event. The payload constructor runs while the object is still unmanaged, so the copied
 * values sit in those fields until the object is added to a realm. Remove deletes the stored
 * object and must run inside a write transaction. LocalAccount and SupervisorAccount call it that
 * way when replacing their linked operator.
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
    /// Only JsonProperty members are serialized. Preserve keeps every member, including the
    /// parameterless constructor, from being stripped by the linker.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]

    [AddINotifyPropertyChangedInterface]
    [Preserve(AllMembers = true)]
    public class StoreOperator : RealmObject
    {

        /// <summary>
        /// Id is an ordinary property, not a primary key. Realm does not stop several StoreOperator
        /// rows from sharing the same Id.
        /// </summary>
        [JsonProperty]
        [DoNotNotify]
        public string Id
        {
            // Managed objects read the live stored value; unmanaged ones read the field below.
            get => IsManaged ? (string)this.GetValue(nameof(Id)) : unmanagedId;
            set
            {
                // No realm is attached, so the setter keeps the value locally and raises the
                // change event itself.
                if (!IsManaged)
                {
                    unmanagedId = value;
                    RaisePropertyChanged(nameof(Id));
                    return;
                }

                this.SetValue(nameof(Id), value);
            }
        }

        /// <summary>
        /// Used only while unmanaged; after the object is added, the getter stops reading it.
        /// </summary>
        private string unmanagedId;


        /// <summary>
        /// Code, Description, Gender and NickName are kept exactly as the payload supplies them,
        /// with no trimming or validation.
        /// </summary>
        [JsonProperty]
        [DoNotNotify]
        public string Code
        {
            get => IsManaged ? (string)this.GetValue(nameof(Code)) : unmanagedCode;
            set
            {
                if (!IsManaged)
                {
                    unmanagedCode = value;
                    RaisePropertyChanged(nameof(Code));
                    return;
                }

                this.SetValue(nameof(Code), value);
            }
        }

        private string unmanagedCode;


        [JsonProperty]
        [DoNotNotify]
        public string Description
        {
            get => IsManaged ? (string)this.GetValue(nameof(Description)) : unmanagedDescription;
            set
            {
                if (!IsManaged)
                {
                    unmanagedDescription = value;
                    RaisePropertyChanged(nameof(Description));
                    return;
                }

                this.SetValue(nameof(Description), value);
            }
        }

        private string unmanagedDescription;


        [JsonProperty]
        [DoNotNotify]
        public string Gender
        {
            get => IsManaged ? (string)this.GetValue(nameof(Gender)) : unmanagedGender;
            set
            {
                if (!IsManaged)
                {
                    unmanagedGender = value;
                    RaisePropertyChanged(nameof(Gender));
                    return;
                }

                this.SetValue(nameof(Gender), value);
            }
        }

        private string unmanagedGender;


        [JsonProperty]
        [DoNotNotify]
        public string NickName
        {
            get => IsManaged ? (string)this.GetValue(nameof(NickName)) : unmanagedNickName;
            set
            {
                if (!IsManaged)
                {
                    unmanagedNickName = value;
                    RaisePropertyChanged(nameof(NickName));
                    return;
                }

                this.SetValue(nameof(NickName), value);
            }
        }

        private string unmanagedNickName;


        /// <summary>
        /// The boolean getters unbox GetValue's result with a System.Boolean cast. Unmanaged, each
        /// flag reads false until set.
        /// </summary>
        [JsonProperty]
        [DoNotNotify]
        public bool IsSupervisor
        {
            get => IsManaged ? (System.Boolean)this.GetValue(nameof(IsSupervisor)) : unmanagedIsSupervisor;
            set
            {
                if (!IsManaged)
                {
                    unmanagedIsSupervisor = value;
                    RaisePropertyChanged(nameof(IsSupervisor));
                    return;
                }

                this.SetValue(nameof(IsSupervisor), value);
            }
        }

        private bool unmanagedIsSupervisor;


        [JsonProperty]
        [DoNotNotify]
        public bool AllowDiscounts
        {
            get => IsManaged ? (System.Boolean)this.GetValue(nameof(AllowDiscounts)) : unmanagedAllowDiscounts;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAllowDiscounts = value;
                    RaisePropertyChanged(nameof(AllowDiscounts));
                    return;
                }

                this.SetValue(nameof(AllowDiscounts), value);
            }
        }

        private bool unmanagedAllowDiscounts;


        /// <summary>
        /// Stored as a double whatever the payload's type. No range is enforced here, so nothing
        /// stops a negative value or one above 100.
        /// </summary>
        [JsonProperty]
        [DoNotNotify]
        public double MaxDiscountPercentage
        {
            // Unmanaged, this reads 0 until the constructor or a caller sets it.
            get => IsManaged ? (double)this.GetValue(nameof(MaxDiscountPercentage)) : unmanagedMaxDiscountPercentage;
            set
            {
                if (!IsManaged)
                {
                    unmanagedMaxDiscountPercentage = value;
                    RaisePropertyChanged(nameof(MaxDiscountPercentage));
                    return;
                }

                this.SetValue(nameof(MaxDiscountPercentage), value);
            }
        }

        private double unmanagedMaxDiscountPercentage;


        /// <summary>
        /// This flag and the Allow flags after it repeat the same managed/unmanaged pattern. The
        /// only difference is the stored name.
        /// </summary>
        [JsonProperty]
        [DoNotNotify]
        public bool AllowPriceOverride
        {
            get => IsManaged ? (System.Boolean)this.GetValue(nameof(AllowPriceOverride)) : unmanagedAllowPriceOverride;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAllowPriceOverride = value;
                    RaisePropertyChanged(nameof(AllowPriceOverride));
                    return;
                }

                this.SetValue(nameof(AllowPriceOverride), value);
            }
        }

        private bool unmanagedAllowPriceOverride;


        [JsonProperty]
        [DoNotNotify]
        public bool AllowOverrideProductSerials
        {
            get => IsManaged ? (System.Boolean)this.GetValue(nameof(AllowOverrideProductSerials)) : unmanagedAllowOverrideProductSerials;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAllowOverrideProductSerials = value;
                    RaisePropertyChanged(nameof(AllowOverrideProductSerials));
                    return;
                }

                this.SetValue(nameof(AllowOverrideProductSerials), value);
            }
        }

        private bool unmanagedAllowOverrideProductSerials;


        [JsonProperty]
        [DoNotNotify]
        public bool AllowVoidReceipts
        {
            get => IsManaged ? (System.Boolean)this.GetValue(nameof(AllowVoidReceipts)) : unmanagedAllowVoidReceipts;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAllowVoidReceipts = value;
                    RaisePropertyChanged(nameof(AllowVoidReceipts));
                    return;
                }

                this.SetValue(nameof(AllowVoidReceipts), value);
            }
        }

        private bool unmanagedAllowVoidReceipts;


        [JsonProperty]
        [DoNotNotify]
        public bool AllowReturns
        {
            get => IsManaged ? (System.Boolean)this.GetValue(nameof(AllowReturns)) : unmanagedAllowReturns;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAllowReturns = value;
                    RaisePropertyChanged(nameof(AllowReturns));
                    return;
                }

                this.SetValue(nameof(AllowReturns), value);
            }
        }

        private bool unmanagedAllowReturns;


        [JsonProperty]
        [DoNotNotify]
        public bool AllowRefunds
        {
            get => IsManaged ? (System.Boolean)this.GetValue(nameof(AllowRefunds)) : unmanagedAllowRefunds;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAllowRefunds = value;
                    RaisePropertyChanged(nameof(AllowRefunds));
                    return;
                }

                this.SetValue(nameof(AllowRefunds), value);
            }
        }

        private bool unmanagedAllowRefunds;


        [JsonProperty]
        [DoNotNotify]
        public bool AllowBlockGiftCards
        {
            get => IsManaged ? (System.Boolean)this.GetValue(nameof(AllowBlockGiftCards)) : unmanagedAllowBlockGiftCards;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAllowBlockGiftCards = value;
                    RaisePropertyChanged(nameof(AllowBlockGiftCards));
                    return;
                }

                this.SetValue(nameof(AllowBlockGiftCards), value);
            }
        }

        private bool unmanagedAllowBlockGiftCards;


        [JsonProperty]
        [DoNotNotify]
        public bool AllowDailyCloseBatch
        {
            get => IsManaged ? (System.Boolean)this.GetValue(nameof(AllowDailyCloseBatch)) : unmanagedAllowDailyCloseBatch;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAllowDailyCloseBatch = value;
                    RaisePropertyChanged(nameof(AllowDailyCloseBatch));
                    return;
                }

                this.SetValue(nameof(AllowDailyCloseBatch), value);
            }
        }

        private bool unmanagedAllowDailyCloseBatch;


        [JsonProperty]
        [DoNotNotify]
        public bool AllowPOSInitialConfig
        {
            get => IsManaged ? (System.Boolean)this.GetValue(nameof(AllowPOSInitialConfig)) : unmanagedAllowPOSInitialConfig;
            set
            {
                if (!IsManaged)
                {
                    unmanagedAllowPOSInitialConfig = value;
                    RaisePropertyChanged(nameof(AllowPOSInitialConfig));
                    return;
                }

                this.SetValue(nameof(AllowPOSInitialConfig), value);
            }
        }

        private bool unmanagedAllowPOSInitialConfig;



        /// <summary>
        /// Realm only allows deleting inside a write transaction, so callers must already have one
        /// open. After this call the instance is no longer valid for reads.
        /// </summary>
        public void Remove(Realm realm)
        {
            realm.Remove(this);
        }

        /// <summary>
        /// Copies every payload field onto a new, unmanaged instance. Each setter takes the
        /// unmanaged branch and fills the backing fields, ready for realm.Add. A null payload
        /// throws on the first access.
        /// </summary>
        public StoreOperator(jsonGetstoreoperator store_operator)
        {
            // The payload fields map one to one onto the properties of the same meaning.
            this.Id = store_operator.id;
            this.Code = store_operator.code;
            this.Description = store_operator.description;
            this.Gender = store_operator.gender;
            this.NickName = store_operator.nickname;
            this.IsSupervisor = store_operator.issupervisor;
            this.AllowDiscounts = store_operator.allowdiscounts;
            this.MaxDiscountPercentage = Convert.ToDouble(store_operator.maxdiscountpercentage);
            this.AllowPriceOverride = store_operator.allowpriceoverride;
            this.AllowOverrideProductSerials = store_operator.allowoverrideproductserials;
            this.AllowVoidReceipts = store_operator.allowvoidreceipts;
            this.AllowReturns = store_operator.allowreturns;
            this.AllowRefunds = store_operator.allowrefunds;
            this.AllowBlockGiftCards = store_operator.allowblockgiftcards;
            this.AllowDailyCloseBatch = store_operator.allowdailyclosebatch;
            this.AllowPOSInitialConfig = store_operator.allowposinitialconfig;
        }

        /// <summary>
        /// Realm needs a public parameterless constructor to materialize stored objects.
        /// </summary>
        public StoreOperator()
        {
        }

    }
}
