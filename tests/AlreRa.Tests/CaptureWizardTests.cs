using System;
using System.Linq;
using System.Threading.Tasks;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using XForms = Xamarin.Forms.Forms;
using Hub = Syvatec.Forms.Syvatec;
using Cdc = AlreRa.Forms.AlreRa;

namespace AlreRa.Tests
{
    /// <summary>
    /// The capture wizard's jobs as the host drives them, with the store's setup STORE chosen: the job starts at
    /// Home logged in through the login popup (Account.Start, whatever ran before) and ends back at Home.
    /// </summary>
    static class Wizard
    {
        public static Task Run(AppFixture app, Action job)
        {
            // What the settings page saves for the store (its country is the wizard's default country).
            if (SyvatecService.Connection.StoreCountry == null) { Preferences.Set("StoreCountry", "IT"); SyvatecService.Connection.StoreCountry = "IT"; }
            return FromHome.Run(app, async () =>
            {
                var setting = Connection.AddInSettings["AlreRa"].Properties["CDCSetup"];
                var old = setting.Value;
                setting.Value = "STORE";
                try
                {
                    // What a login does after it: the setup is fetched (building the wizard) and the offline tables come down.
                    await XForms.RunOnUiThread(async () =>
                    {
                        if (Cdc.CustomerDataCapturePage == null) await AlreRa.Forms.Services.SyvatecService.GetSetup();
                        Hub.InitSyncObj(false);
                        MessagingCenter.Send<object, bool>(SyvatecService.MessageHub, "IsLogged", true);
                        await SyvatecService.SyncAll();
                    });
                    for (int i = 0; i < 40 && (Hub.RealmDB(r => r.All<Country>().Count() == 0 || r.All<StateProvince>().Count() == 0 || r.All<MunicipalityZipCode>().Count() == 0)
                        || Cdc.CustomerDataCapturePage?.ViewModel?.Steps == null); i++)
                        app.Run("wait 0.5");
                    job();
                }
                finally { setting.Value = old; }
            });
        }

        /// <summary>The preferences step: a stroke on the pad, Newsletter yes, the privacy PDF read and agreed.</summary>
        public static string Preferences_(AppFixture app)
        {
            app.Run("sign", "pick Newsletter YES", "tap PRIVACY NOTICE");
            app.Phone.WaitFor("PdfViewerPage", 10);
            app.Run("tap Read the privacy notice");
            return app.Run("tap NEXT");
        }
    }

    [Collection("app")]
    public class CaptureWizardTests
    {
        readonly AppFixture app;

        public CaptureWizardTests(AppFixture app) { this.app = app; }

        [Fact]
        public Task NewCustomerIsSavedAndActivatedBySmsCode() => Wizard.Run(app, () =>
        {
            app.Run("menu CUSTOMER DATA CAPTURE");
            Assert.Contains("Personal data", app.Phone.WaitFor("Step 1 of 8", 10));
            app.Run("type Name* Sara", "type Surname* Procedura", "pick Gender Male", "tap NEXT");

            // Live checks against the server: a stored e-mail and phone are refused with the rules' messages.
            Assert.Contains("EMAIL ADDRESS ALREADY EXISTS", app.Run("type E-mail mario.rossi@example.com"));
            Assert.Contains("PHONE ALREADY EXISTS", app.Run("type \"Mobile number\" +393331234567"));
            app.Run("type E-mail sara.procedura@example.com", "type \"Mobile number\" +393405550001");
            var s = app.Run("tap NEXT");

            // The address: the store's country, its provinces, cities and zip codes from the offline tables.
            Assert.Contains("Country: <Italy>", s);
            app.Run("pick Province Milano", "pick City Milano");
            s = app.Run("pick \"Zip code\" 20122", "type Address Via Verdi 2", "tap NEXT");
            Assert.Contains("Preferences", s);

            s = Wizard.Preferences_(app);
            Assert.Contains("Set password", s);
            app.Run("pick \"Would you like\" YES", "type \"New password*\" Sara12345", "type \"Verify password*\" Sara12345");
            Assert.Contains("JOIN", app.Run("tap NEXT"));

            // The card: a stored one is refused; the camera scanner reads a free one.
            Assert.Contains("Barcode already exists", app.Run("type \"Loyalty card*\" 2000000000015"));
            app.Run("tap FAB");
            app.Phone.WaitFor("ZXingDataCapturePage", 10);
            app.Run("tap FAB", "scan 2000000000060");
            s = app.Run("tap NEXT");
            foreach (var text in new[] { "Confirmation", "Sara", "Procedura", "sara.procedura@example.com", "Milano", "20122", "2000000000060" })
                Assert.Contains(text, s);

            app.Run("tap NEXT", "tap SMS");
            s = app.Run("tap FINISH");
            Assert.Contains("Type the code sent by SMS to +393405550001", s);
            var customer = app.State.Customers.Single(c => (string)c["emailaddress"] == "sara.procedura@example.com");
            Assert.Equal("toactivate", (string)customer["status"]);

            string first = app.State.LastSmsCode("+393405550001");
            Assert.Contains("A new code was sent", app.Run("tap Send the code again"));
            app.Run("answer OK");
            string code = app.State.LastSmsCode("+393405550001");
            Assert.NotEqual(first, code);
            Assert.Contains("The code is not valid", app.Run("type \"VERIFICATION CODE\" 000000"));
            s = app.Run($"type \"VERIFICATION CODE\" {code}");
            Assert.Contains("Sara, your number +393405550001 is verified", s);
            Assert.Contains("HomePage", app.Run("answer Done"));
            Assert.Equal("active", (string)customer["status"]);
            Assert.Equal("2000000000060", (string)customer["loyaltycards"][0]["code"]);
            Assert.Equal("MI", (string)customer["address_stateprovince_code"]);
            Assert.Equal(2, (int)customer["gender"]);

            // A reader's scan after the wizard closed is not taken (nor checked) by the saved wizard.
            XForms.Invoke(() => MessagingCenter.Send<object, string>(SyvatecService.MessageHub, "Barcode", "1234"));
            app.Run("wait 0.5");
            Assert.Equal("2000000000060", XForms.Invoke(() => Cdc.CustomerDataCapturePage.ViewModel.Card.StringValue));
        });

        [Fact]
        public Task RequiredFieldLeftEmptyStopsTheStep() => Wizard.Run(app, () =>
        {
            app.Run("menu CUSTOMER DATA CAPTURE");
            app.Phone.WaitFor("Step 1 of 8", 10);
            app.Run("type Name* Ugo");
            var s = app.Run("tap NEXT");
            Assert.Contains("Step 1 of 8", s);
            Assert.Contains("Surname*: []\nIs required", s.Replace("\r", ""));
            Assert.Contains("Step 2 of 8", app.Run("type Surname* Fermo", "tap NEXT"));
        });
    }
}
