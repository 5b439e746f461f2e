/*
 * Wraps an activation token whose Payload JSON is parsed into a string dictionary when set. The
 * derived display properties read keys from that dictionary through valueOf. Birthday, province
 * and country values are cached lazily, and the province and country descriptions are looked up in
 * Realm by their codes. The DataSource setting in AlreRa.Setup decides which key names hold the
 * phone and email.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Realms;
using Syvatec.Forms.Models;
using AlreRa.Forms;

namespace AlreRa.Forms.Models
{
    public class LoyaltyCustomerActivationToken
    {
        private string payload, birthday;

        private Dictionary<string, string> json;
        
        public string id { get; set; }
        
        public string token { get; set; }
        
        public string customer { get; set; }
        
        public DateTime expiration { get; set; }
        
        public string used { get; set; }
        
        public string code { get; set; }
        
        public string template { get; set; }
        
        public string tokensource { get; set; }
        
        public string source { get; set; }
        
        public string processistruction { get; set; }

        [JsonProperty("payload")]
        public string Payload
        {
            get => payload;
            set
            {
                payload = value;
                // The payload must be a flat JSON object whose values deserialize as strings. Keys
                // such as "Address.City" are matched literally.
                json = JsonConvert.DeserializeObject<Dictionary<string, string>>(payload);
            }
        }
        
        /// <summary>
        /// ??= caches only a non-null value, so a missing DateOfBirth key is looked up again on
        /// every read.
        /// </summary>
        private string Birthday => birthday ??= valueOf("DateOfBirth");

        [JsonIgnore]
        public string BirthdayToString =>
            !string.IsNullOrEmpty(Birthday)
                ? DateTime.Parse(Birthday, CultureInfo.InvariantCulture).ToString(Syvatec.Forms.Syvatec.ShortDatePattern)
                : null;

        [JsonIgnore]
        public bool Birthday_IsVisible => !string.IsNullOrEmpty(Birthday);
        
        [JsonIgnore]
        public string Description => $"{valueOf("Name")} {valueOf("Surname")}";

        /// <summary>
        /// A missing key gives null instead of throwing. Payload must have been set first, because
        /// json is only filled by its setter.
        /// </summary>
        private string valueOf(string key) => !json.ContainsKey(key) ? null : json[key];

        [JsonIgnore]
        public string Address => valueOf("Address.Address");

        [JsonIgnore]
        public string City => valueOf("Address.City");

        [JsonIgnore]
        public string ZipCode => valueOf("Address.ZipCode");

        private string ProvinceCode => province_code ??= valueOf("Address.StateProvince");

        private string province_code, province;

        /// <summary>
        /// Runs a Realm query on each read until a matching description is found. With no matching
        /// code the result stays null and the query repeats.
        /// </summary>
        [JsonIgnore]
        public string Province => province ??= string.IsNullOrEmpty(ProvinceCode)
            ? null
            : Syvatec.Forms.Syvatec.RealmDB(realm => realm.All<StateProvince>().Where(i => i.Code == ProvinceCode).FirstOrDefault()?.Description);

        private string CountryCode => country_code ??= valueOf("Address.Country");

        private string country_code, country;

        [JsonIgnore]
        public string Country => country ??= string.IsNullOrEmpty(CountryCode)
            ? null
            : Syvatec.Forms.Syvatec.RealmDB(realm => realm.All<Country>().Where(i => i.Code.Equals(CountryCode)).FirstOrDefault()?.Description);

        [JsonIgnore]
        public string Phone => valueOf(IsContact ? "mobilephone" : "MobileNumber");

        [JsonIgnore]
        public bool HasPhone => !string.IsNullOrEmpty(Phone);

        [JsonIgnore]
        public string Email => valueOf(IsContact ? "mailaddress" : "EmailAddress");

        [JsonIgnore]
        public bool HasEmail => !string.IsNullOrEmpty(Email);

        /// <summary>
        /// A null DataSource entry falls back to "cliente".
        /// </summary>
        private string data_source => AlreRa.Setup.setup["DataSource"]?.ToString() ?? "cliente";
        /// <summary>
        /// Only "contatto" or "contact" switch Phone and Email to the lowercase contact keys.
        /// </summary>
        private bool IsContact => data_source == "contatto" || data_source == "contact";
    }
}
