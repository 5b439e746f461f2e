using System;
using System.Linq;
using System.Threading.Tasks;
using AlreRa.Forms.Models;
using AlreRa.Forms.Views;
using Newtonsoft.Json.Linq;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using Xunit;
using XForms = Xamarin.Forms.Forms;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 4, enrollment: a filled capture form gives the JSON the enrollment sends.
    /// </summary>
    [Collection("app")]
    public class EnrollmentJsonTests
    {
        readonly AppFixture app;

        public EnrollmentJsonTests(AppFixture app) { this.app = app; }

        // A setup as LoyaltyCDC_GetSetup sends it: two sections, no password, join card, privacy or
        // activation step.
        const string SetupJson = @"{""hash"":""h1"",""enrollmentData"":{""properties"":[
            {""section"":""Personal data"",""properties"":[
                {""name"":""Name"",""label"":""Name"",""mandatory"":""true"",""Type"":""tkString"",""Primitive"":""string"",""Length"":50},
                {""name"":""Surname"",""label"":""Surname"",""mandatory"":""false"",""Type"":""tkString"",""Primitive"":""string""},
                {""name"":""DateOfBirth"",""label"":""Date of birth"",""mandatory"":""false"",""Type"":""tkDate"",""Primitive"":""date""}]},
            {""section"":""Contacts"",""properties"":[
                {""name"":""EmailAddress"",""label"":""E-mail"",""mandatory"":""false"",""Type"":""tkEmail"",""Primitive"":""string""},
                {""name"":""Tags"",""label"":""Tags"",""mandatory"":""false"",""Type"":""tkString"",""List"":""true"",""Primitive"":""string""}]}]},
            ""setup"":{""DataSource"":""cliente"",""AccountActivation_Mode"":""email"",""DisableMailDoubleOptin"":""1"",""RequestPassword"":""0""}}";

        [Fact]
        public async Task FilledFormGivesTheEnrollmentJson()
        {
            // The app is booted on the phone (its start past the splash, which this setup would disturb); the store is
            // the one the connection holds.
            for (int i = 0; i < 40 && app.Phone.Screen().Contains("(LoadPage)"); i++) app.Run("wait 0.5");
            string store = null, saved = null;
            var setup = AlreRa.Forms.AlreRa.Setup;
            XForms.Invoke(() => { store = SyvatecService.Connection.StoreCode; SyvatecService.Connection.StoreCode = "S01"; saved = Syvatec.Forms.Syvatec.Load_LocalSettings(nameof(jsonGetcdcsetup)); });
            try
            {
                // The setup is saved and restored the way GetSetup and the home page do it; the page
                // then builds its steps in the background.
                XForms.Invoke(() =>
                {
                    Syvatec.Forms.Syvatec.Save_LocalSettings(nameof(jsonGetcdcsetup), SetupJson);
                    jsonGetcdcsetup.Load();
                });
                var page = XForms.Invoke(() => new CustomerDataCapturePage(null));
                var vm = page.ViewModel;
                // The fields are ready (their labels read, so a date field masks its value) once the steps are shown.
                await Task.Run(() => vm.DynamicPagesCreated.WaitOne(10000));

                void Fill(string name, string value) => vm.EnrollmentData[vm.EnrollmentData.Keys.Single(k => k.name == name)].StringValue = value;
                Fill("Name", "Mario");
                Fill("DateOfBirth", "15/03/1990");
                Fill("EmailAddress", "Mario.Rossi@Example.com");
                Fill("Tags", "sport, music");

                var json = JObject.Parse(vm.GetJson());
                Assert.Equal("Mario", (string)json["Name"]);
                Assert.Equal(JTokenType.Null, json["Surname"].Type);
                Assert.Equal(new DateTime(1990, 3, 15), (DateTime)json["DateOfBirth"]);
                Assert.Equal("mario.rossi@example.com", (string)json["EmailAddress"]);
                Assert.Equal(new[] { "sport", "music" }, json["Tags"].Values<string>());
                Assert.Equal(JTokenType.Null, json["ActivationChoice"].Type);
                // Without a password step a random one is sent, and the store becomes the favourite.
                Assert.True(Guid.TryParse((string)json["Password"], out _));
                Assert.Equal("S01", (string)json["FavoriteStore"]);
                Assert.Null(json["Signature"]);
            }
            finally
            {
                // The app's own setup comes back (in memory and saved), as the wizard tests use it.
                XForms.Invoke(() => { SyvatecService.Connection.StoreCode = store; Syvatec.Forms.Syvatec.Save_LocalSettings(nameof(jsonGetcdcsetup), saved); AlreRa.Forms.AlreRa.Setup = setup; });
            }
        }
    }
}
