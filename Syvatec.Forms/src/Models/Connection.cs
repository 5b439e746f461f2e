using System;
using System.Collections.Generic;
using System.Globalization;
using Syvatec.Forms.Helpers;
using Xamarin.Essentials;

namespace Syvatec.Forms.Models
{
    /// <summary>
    /// A server connection: host, scheme, environment, account, store, device name and session.
    /// It is kept in Preferences; every instance starts from the saved values, and the settings
    /// page edits its own instance until it saves. The password is stored encrypted.
    /// </summary>
    public class Connection
    {
        /// <summary>
        /// Settings of the loaded add-ins, by add-in key; their values are saved with Save(true).
        /// </summary>
        public static Dictionary<string, AddInSetting> AddInSettings { get; } = new Dictionary<string, AddInSetting>();

        public Connection(bool isCurrent)
        {
            IsCurrent = isCurrent;
            Reload();
        }

        /// <summary>
        /// True for the app's own connection, false for a copy being edited.
        /// </summary>
        public bool IsCurrent { get; }

        /// <summary>
        /// host[:port], without scheme.
        /// </summary>
        public string SyvatecHost { get; set; }
        public bool IsSecure { get; set; }
        public string Environment { get; set; }
        public string AuthToken { get; set; }
        public string StoreId { get; set; }
        public string StoreCode { get; set; }
        public string StoreDescription { get; set; }
        public string StoreCountry { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DeviceName { get; set; }
        public string LockSession { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Reads the saved values again.
        /// </summary>
        public void Reload()
        {
            SyvatecHost = Preferences.Get(nameof(SyvatecHost), null);
            IsSecure = Preferences.Get(nameof(IsSecure), null) == bool.TrueString;
            Environment = Preferences.Get(nameof(Environment), null);
            AuthToken = Preferences.Get(nameof(AuthToken), null);
            StoreId = Preferences.Get(nameof(StoreId), null);
            StoreCode = Preferences.Get(nameof(StoreCode), null);
            StoreDescription = Preferences.Get(nameof(StoreDescription), null);
            StoreCountry = Preferences.Get(nameof(StoreCountry), null);
            UserName = Preferences.Get(nameof(UserName), null);
            var password = Preferences.Get(nameof(Password), null);
            try { Password = string.IsNullOrEmpty(password) ? password : password.Decrypt(); }
            catch (Exception ex) { Password = null; System.Console.WriteLine("Connection.Reload: Throw Exceptions " + ex.Message); }
            DeviceName = Preferences.Get(nameof(DeviceName), null);
            LockSession = Preferences.Get(nameof(LockSession), null);
        }

        /// <summary>
        /// Saves the connection after a session change (token, lock session, store); a copy being
        /// edited (the settings page's test login) is saved only by Save, so nothing is kept before Save.
        /// </summary>
        public void Update()
        {
            if (IsCurrent) Save(false);
        }

        /// <summary>
        /// Saves the connection; with addInSettings the add-in setting values too.
        /// </summary>
        public void Save(bool addInSettings)
        {
            Set(nameof(SyvatecHost), SyvatecHost);
            Set(nameof(IsSecure), IsSecure.ToString());
            Set(nameof(Environment), Environment);
            Set(nameof(AuthToken), AuthToken);
            Set(nameof(StoreId), StoreId);
            Set(nameof(StoreCode), StoreCode);
            Set(nameof(StoreDescription), StoreDescription);
            Set(nameof(StoreCountry), StoreCountry);
            Set(nameof(UserName), UserName);
            Set(nameof(Password), string.IsNullOrEmpty(Password) ? Password : Password.Encrypt());
            Set(nameof(DeviceName), DeviceName);
            Set(nameof(LockSession), LockSession);

            if (addInSettings)
            {
                foreach (var addin in AddInSettings)
                {
                    foreach (var setting in addin.Value.Properties)
                    {
                        Set(AddInKey(addin.Key, setting.Key), setting.Value.Value == null ? null : Convert.ToString(setting.Value.Value, CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        /// <summary>
        /// Null removes the key.
        /// </summary>
        static void Set(string key, string value)
        {
            Preferences.Set(key, value);
        }

        static string AddInKey(string addin, string setting) => $"AddIn.{addin}.{setting}";

        /// <summary>
        /// Reads an add-in's saved setting values back into it.
        /// </summary>
        internal static void LoadAddInSettings(string key, AddInSetting setting)
        {
            foreach (var property in setting.Properties)
            {
                var saved = Preferences.Get(AddInKey(key, property.Key), null);
                if (saved != null)
                {
                    property.Value.Value = SyvatecHelpers.ChangeType(saved, property.Value.Type ?? typeof(string));
                }
            }
        }
    }
}
