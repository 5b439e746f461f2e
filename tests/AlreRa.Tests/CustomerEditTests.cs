using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;
using Xamarin.Essentials;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 7's edit: the customer page's Edit opens the capture wizard in update mode with the customer's
    /// values (address looked up in the offline tables, gender and interests shown), saving sends the update,
    /// which keeps the untouched values, and the page shows it.
    /// </summary>
    [Collection("app")]
    public class CustomerEditTests
    {
        readonly AppFixture app;

        public CustomerEditTests(AppFixture app) { this.app = app; }

        [Fact]
        public Task EditFillsTheWizardAndSavesTheChange() => Wizard.Run(app, () =>
        {
            var customer = JsonNode.Parse(@"{ ""id"": ""cu-edit-1"", ""code"": ""C000901"", ""name"": ""Elena"", ""surname"": ""Modifica"",
                ""emailaddress"": ""elena.modifica@example.com"", ""mobilenumber"": null, ""dateofbirth"": ""1975-03-15"", ""gender"": 2,
                ""address_address"": ""Via Po 3"", ""address_city"": ""TORINO"", ""address_zipcode"": ""10121"", ""address_stateprovince_code"": ""TO"",
                ""address_country_code"": ""IT"", ""interests"": [ ""SPORT"", ""FOOD"" ], ""newsletter"": 1, ""status"": ""active"", ""issuestore"": null,
                ""password"": ""Elena1234"", ""loyaltycards"": [ { ""code"": ""2000000000077"" } ], ""customers"": [] }").AsObject();
            customer["issuestore"] = Preferences.Get("StoreId", null);
            lock (app.State.Lock) app.State.Customers.Add(customer);

            app.Run("type \"SEARCH LOYALTY CUSTOMER\" modifica");
            app.Phone.WaitFor("Elena Modifica", 10);
            app.Run("tap Elena Modifica");
            var s = app.Phone.WaitFor("EDIT CUSTOMER", 10);
            Assert.True(s.Contains("LoyaltyCustomerPage"), s);
            app.Run("tap EDIT CUSTOMER");
            s = app.Phone.WaitFor("Step 1 of 5", 10);
            foreach (var text in new[] { "Name*: [Elena]", "Surname*: [Modifica]", "[15/03/1975]", "Gender: <Male>" })
                Assert.True(s.Contains(text), s);
            app.Run("type Surname* Cambiata", "tap NEXT");
            s = app.Run("tap NEXT");
            foreach (var text in new[] { "Country: <Italy>", "Province: <Torino>", "City: <Torino>", "Zip code: <10121>", "Address: [Via Po 3]" })
                Assert.True(s.Contains(text), s);
            app.Run("tap NEXT");
            s = Wizard.Preferences_(app);
            foreach (var text in new[] { "Cambiata", "Male", "Sport, Food" })
                Assert.Contains(text, s);
            Assert.Contains("Elena, the data is saved.", app.Run("tap SAVE"));
            s = app.Run("answer Done");
            Assert.Contains("LoyaltyCustomerPage", s);
            Assert.Contains("Elena Cambiata", app.Phone.WaitFor("Elena Cambiata", 10));
            Assert.Equal("Cambiata", (string)customer["surname"]);
            Assert.Equal("TO", (string)customer["address_stateprovince_code"]);
            // The fields the edit did not touch keep their values: the list and the field's own items.
            Assert.Equal(new[] { "SPORT", "FOOD" }, customer["interests"].AsArray().Select(x => (string)x));
            Assert.Equal(2, (int)customer["gender"]);
        });
    }
}
