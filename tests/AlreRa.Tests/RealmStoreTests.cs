using System;
using System.IO;
using Realms;
using Syvatec.Forms.Helpers;
using Xunit;

namespace AlreRa.Tests
{
    public class RealmStoreTests
    {
        /// <summary>The app's pre-woven LocalSettings model (internal, so reached by name) is added, changed in a
        /// write, and found with the change after the realm is opened again from its file.</summary>
        [Fact]
        public void PreWovenModelIsFoundAgainAfterReopeningTheRealm()
        {
            var file = Path.Combine(Path.GetTempPath(), "alrera-tests", Guid.NewGuid().ToString("N") + ".realm");
            var type = typeof(CollectionClearingContractResolver).Assembly.GetType("Syvatec.Forms.Models.LocalSettings");
            var value = type.GetProperty("Value");
            var setting = (RealmObject)Activator.CreateInstance(type, true);
            type.GetProperty("Key").SetValue(setting, "Theme");
            value.SetValue(setting, "Light");

            using (var realm = Realm.GetInstance(file))
            {
                realm.Write(() => realm.Add(setting));
                realm.Write(() => value.SetValue(setting, "Dark"));
            }

            using (var realm = Realm.GetInstance(file))
            {
                object found = realm.DynamicApi.Find("LocalSettings", "Theme");
                Assert.NotSame(setting, found);
                Assert.Equal("Dark", value.GetValue(found));
            }
        }
    }
}
