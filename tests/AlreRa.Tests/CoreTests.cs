/*
 * Checks three pieces of the shared library without the app or the server: reading reply envelopes
 * through an interface converter that is told which data class to build, string encryption, and
 * applying server sync rows to Realm models. The tests share no state; the sync test opens its own
 * Realm file in a new temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syvatec.Forms.Converters;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Models;
using Xunit;

namespace AlreRa.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// The type name picks the class built for the envelope's data; "jsonBoardsdata[]" asks for
        /// an array of that class.
        /// </summary>
        static T Read<T>(string json, string typeName) where T : class
            => JsonConvert.DeserializeObject<T>(json, new JsonInterfaceConverter<IRestInterface>(typeName));

        [Fact]
        public void EnvelopeDataIsReadAsTheNamedClass()
        {
            var login = Read<jsonRootobject>("{\"success\":true,\"data\":{\"envName\":\"E1\",\"envList\":[\"E1\",\"E2\"],\"toupgrade\":\"0\"}}", nameof(jsonEnvironment));
            var env = Assert.IsType<jsonEnvironment>(login.data);
            Assert.True(login.success);
            Assert.Equal("E1", env.envName);
            Assert.Equal(new[] { "E1", "E2" }, env.envList);

            // A reply whose U is not a data class leaves data null; an error comes through.
            var ping = Read<jsonRootobject>("{\"success\":false,\"data\":{\"x\":1},\"error\":{\"code\":5,\"message\":\"no\"}}", nameof(jsonRootobject));
            Assert.Null(ping.data);
            Assert.Equal("no", ping.error.message);

            // Arrays arrive wrapped; free records become DynamicObjects at every depth.
            var boards = Read<jsonRootobject>("{\"success\":true,\"data\":[{\"name\":\"b1\"},{\"name\":\"b2\"}]}", "jsonBoardsdata[]");
            Assert.Equal(new[] { "b1", "b2" }, boards.data.ToArray<jsonBoardsdata>().Select(i => i.name));
            var record = Read<DynamicObject>("{\"id\":\"7\",\"address\":{\"city\":\"Rome\"},\"cards\":[{\"code\":\"C1\"}],\"tags\":[1,2]}", nameof(DynamicObject));
            // The key is looked up as "Address" although the JSON says "address", so the lookup is
            // expected to ignore case.
            Assert.Equal("Rome", (record["Address"] as DynamicObject)["city"]);
            Assert.Equal("C1", (record["cards"] as DynamicObject[])[0]["code"]);
            // Plain JSON integers come back as long, which is how Json.NET reads them, so 1L and
            // 2L are compared, not 1 and 2.
            Assert.Equal(new object[] { 1L, 2L }, record["tags"] as object[]);
        }

        [Fact]
        public void EncryptionRoundTrips()
        {
            const string text = "{\"u\":\"mario\",\"p\":\"pässword\"}";
            var first = text.Encrypt();
            // Encrypting the same text twice is expected to give different output, yet both the
            // string and the byte form must decrypt back to the text.
            Assert.NotEqual(first, text.Encrypt());
            Assert.DoesNotContain("mario", first);
            Assert.Equal(text, first.Decrypt());
            Assert.Equal(text, text.EncryptToBytes().Decrypt());
        }

        [Fact]
        public void CrudSyncAppliesServerRowsToRealmModels()
        {
            using (var realm = Realms.Realm.GetInstance(Path.Combine(Directory.CreateTempSubdirectory("core").FullName, "sync.realm")))
            {
                realm.Write(() =>
                {
                    realm.Add(new SyncObj { Name = nameof(Country), Mode = SyncTypeEnum.Sync });
                    realm.Add(new SyncObj { Name = nameof(MunicipalityZipCode), Mode = SyncTypeEnum.Sync });
                });
                var country = realm.Find<SyncObj>(nameof(Country));
                // This order is what the positional values below follow: "IT", "Italia", "IT",
                // "ITA" fill Code, Description, ISO2AlfaCode and ISO3AlfaCode.
                Assert.Equal(new object[] { "Code", "Description", "ISO2AlfaCode", "ISO3AlfaCode" }, country.GetInlineFields());

                realm.Write(() =>
                {
                    new jsonSyncupdate { id = "IT", values = new object[] { "IT", "Italia", "IT", "ITA" } }.CrudSync(realm, country);
                    new jsonSyncupdate { id = "FR", values = new object[] { "FR", "France", "FR", "FRA" } }.CrudSync(realm, country);
                });
                realm.Write(() =>
                {
                    // A second row with the same id updates the stored record, and deleted = true
                    // is expected to keep FR with Deleted set rather than remove it.
                    new jsonSyncupdate { id = "IT", values = new object[] { "IT", "Italy", "IT", "ITA" } }.CrudSync(realm, country);
                    new jsonSyncupdate { id = "FR", deleted = true }.CrudSync(realm, country);
                    // A JObject row is expected to map by name: the string "3" becomes Sequence 3
                    // and ParentId lands in ParentIdRaw.
                    JObject.Parse("{\"Id\":\"Z1\",\"ParentId\":\"M1\",\"Sequence\":\"3\",\"ZipCode\":\"00100\"}").CrudSync(realm, realm.Find<SyncObj>(nameof(MunicipalityZipCode)));
                });

                Assert.Equal("Italy", realm.Find<Country>("IT").Description);
                Assert.True(realm.Find<Country>("FR").Deleted);
                var zip = realm.Find<MunicipalityZipCode>("Z1");
                Assert.Equal(("M1", 3, "00100"), (zip.ParentIdRaw, zip.Sequence, zip.ZipCode));
            }
        }
    }
}
