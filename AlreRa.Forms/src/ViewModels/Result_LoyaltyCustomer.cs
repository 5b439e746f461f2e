/*
 * Turns one customer record from a keyed DynamicObject payload into typed properties, with most
 * fields copied as strings, the birthday parsed, and card codes and customer entries collected
 * into lists. Country and province are kept only as codes and are resolved later against the local
 * Realm database when read. The JSON attributes serialise those codes under the names Country and
 * StateProvince and skip every computed or lookup property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Syvatec.Forms.Models;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Resources;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace AlreRa.Forms.ViewModels
{
    /// <summary>
    /// Loyalty customer built from a REST payload; the raw payload is kept in REST_data so the edit
    /// flow can reuse it.
    /// </summary>
    public class Result_LoyaltyCustomer : BaseViewModel, ILoyaltyCustomer, ISearch
    {
        #region Properties

        public string Name { get; set; }
        public List<string> Cards { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public DateTime RegistrationDate { get; set; }
        public DateTime Birthday { get; set; }
        public int Level { get; set; }

        #endregion Properties

        #region ISearch

        public ESearchType Type => ESearchType.LoyaltyCustomer;
        public string TypeName => AppResources.Customers;
        public string Path { get; set; }

        #endregion ISearch

        public string Id { get; set; }
        public string Code { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }

        [JsonProperty("Country")]
        public string CountryRaw { get; set; }
        [JsonProperty("StateProvince")]
        public string StateProvinceRaw { get; set; }

        public string[] Customers { get; set; }
        /// <summary>
        /// False both for a null array and for an empty one.
        /// </summary>
        public bool HasCustomers => Customers != null && Customers.Length > 0;

        /// <summary>
        /// Caches filled by the Country and Province getters on their first successful lookup.
        /// </summary>
        private Country _address_Country;
        private StateProvince _address_StateProvince;

        /// <summary>
        /// A null Surname still leaves the separator, so "Anna" with no surname gives "Anna ".
        /// </summary>
        public string Description => Name + " " + Surname;

        public Result_LoyaltyCustomer(DynamicObject item)
        {
            REST_data = item;

            //Common data
            Id = item["id"].ToString();
            // Unlike the later fields, id, code and name call ToString() without ?., so a null
            // value for any of them throws here.
            Code = item["code"].ToString();
            Name = item["name"].ToString();
            Surname = item["surname"]?.ToString();
            Address = item["address_address"]?.ToString();
            City = item["address_city"]?.ToString();
            ZipCode = item["address_zipcode"]?.ToString();
            CountryRaw = item["address_country_code"]?.ToString();
            StateProvinceRaw = item["address_stateprovince_code"]?.ToString();
            Email = item["emailaddress"]?.ToString();
            Phone = item["mobilenumber"]?.ToString();

            var date = item["dateofbirth"]?.ToString();
            // Only the exact yyyy-MM-dd form is accepted; any other format throws. Without a date,
            // Birthday stays DateTime.MinValue.
            if (!string.IsNullOrEmpty(date)) Birthday = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Without this key, Cards stays null rather than becoming an empty list.
            if (item.ContainsKey("loyaltycards"))
            {
                var cards = new List<string>();
                // Every element is expected to be a DynamicObject array; a card without a string
                // code adds null to the list.
                foreach (DynamicObject i in item["loyaltycards"] as DynamicObject[])
                    cards.Add(i["code"] as string);
                Cards = cards;
            }

            if (item.ContainsKey("customers"))
            {
                var customers = new List<string>();
                // Elements that are not strings are added as null through the as cast.
                foreach (object i in item["customers"] as object[])
                    customers.Add(i as string);
                Customers = customers.ToArray();
            }
        }

        /// <summary>
        /// The query runs only when CountryRaw is set; ??= stores a found row, but a code with no
        /// match stores null, so the lookup repeats on every read.
        /// </summary>
        [JsonIgnore]
        public Country Country => CountryRaw != null ? _address_Country ??= Syvatec.Forms.Syvatec.RealmDB<Country>(realm => realm.All<Country>().Where(i => i.Code != null && i.Code.Equals(CountryRaw)).FirstOrDefault()) : null;
        /// <summary>
        /// Same lazy lookup and caching as Country, keyed on StateProvinceRaw.
        /// </summary>
        [JsonIgnore]
        public StateProvince Province => StateProvinceRaw != null ? _address_StateProvince ??= Syvatec.Forms.Syvatec.RealmDB<StateProvince>(realm => realm.All<StateProvince>().Where(i => i.Code != null && i.Code.Equals(StateProvinceRaw)).FirstOrDefault()) : null;
        [JsonIgnore]
        public string Image => Alias.loyalty;
        /// <summary>
        /// Uses a fixed day/month/year pattern, e.g. 5 March 1990 gives 05/03/1990.
        /// </summary>
        [JsonIgnore]
        public string BirthdayToString => string.Format("{0:dd/MM/yyyy}", Birthday);
        [JsonIgnore]
        public DynamicObject REST_data { get; set; }
    }
}
