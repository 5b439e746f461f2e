using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using XForms = Xamarin.Forms.Forms;
using Hub = Syvatec.Forms.Syvatec;

namespace AlreRa.Tests
{
    /// <summary>
    /// Jobs 10-11: with a setup chosen the offline tables download into the local DB and the offline
    /// page syncs and truncates them; the WebSocket registers, turns green and re-syncs on change_notify.
    /// </summary>
    [Collection("app")]
    public class OfflineJobTests
    {
        readonly AppFixture app;

        public OfflineJobTests(AppFixture app) { this.app = app; }

        static int Local<T>() where T : Realms.RealmObject => Hub.RealmDB(r => r.All<T>().Count());

        int Server(string table) => app.State.Tables[table].Rows.Values.Count(r => !r.Deleted);

        bool Until(Func<bool> done, int seconds = 20)
        {
            for (int i = 0; i < seconds * 2 && !done(); i++) app.Run("wait 0.5");
            return done();
        }

        /// <summary>Logs in with the store and the add-in's setup chosen; returns the setup to restore.</summary>
        async Task<object> WithSetup()
        {
            if (Preferences.Get("StoreId", null) == null) Preferences.Set("StoreId", "8F3C2A10-5B7D-4E21-9A64-1C0D2E3F4A01");
            if (SyvatecService.Connection.StoreId == null) XForms.Invoke(() => SyvatecService.Connection.Reload());
            await app.EnsureLoggedIn();
            var setting = Connection.AddInSettings["AlreRa"].Properties["CDCSetup"];
            var old = setting.Value;
            setting.Value = "STORE";
            // What the login popup does after its login: the menu's items follow.
            XForms.Invoke(() => { Hub.InitSyncObj(false); MessagingCenter.Send<object, bool>(SyvatecService.MessageHub, "IsLogged", true); });
            return old;
        }

        static void Restore(object old) => Connection.AddInSettings["AlreRa"].Properties["CDCSetup"].Value = old;

        [Fact]
        public async Task OfflinePageSyncsAllTruncatesAndSyncsOne()
        {
            var old = await WithSetup();
            try
            {
                app.Run("menu Inbox");
                var s0 = app.Phone.WaitFor("OfflinePage", 10);
                Assert.True(s0.Contains("OfflinePage"), s0);
                app.Run("tap Sync all");
                Assert.True(Until(() => Local<Country>() == Server("Country") && Local<StateProvince>() == Server("StateProvince")
                    && Local<Municipality>() == Server("Municipality") && Local<MunicipalityZipCode>() == Server("MunicipalityZipCode")));
                Assert.Contains($"| Country | Updated 0 minutes ago | {Server("Country")} rows", app.Phone.WaitFor($"{Server("Country")} rows", 5));

                app.Run("tap Country", "answer Truncate");
                Assert.Contains("truncated successfully", app.Phone.WaitFor("truncated", 10));
                Assert.Contains("| Country | Never updated | 0 rows", app.Run("answer OK"));
                Assert.Equal(0, Local<Country>());

                app.Run("tap Country", "answer Sync");
                Assert.True(Until(() => Local<Country>() == Server("Country")));
            }
            finally
            {
                app.Run("menu Search");
                Restore(old);
            }
        }

        [Fact]
        public async Task WebSocketRegistersGoesGreenAndChangeNotifyResyncs()
        {
            var old = await WithSetup();
            var led = Color.Default;
            var listener = new object();
            MessagingCenter.Subscribe<object, Color>(listener, "WebSocketStatus", (s, c) => led = c);
            var id = "c-" + Guid.NewGuid().ToString("N");
            try
            {
                // As Settings does after a save: the subscriptions run again on the next connect.
                await SyvatecService.WebSocketService.ResetSubscription();
                await SyvatecService.SystemInfoAsync();
                Assert.True(Until(() => led == Color.Green && SyvatecService.WebSocketService.Services.TryGetValue("Sync_Offline", out var s) && s.Registered));

                app.State.ChangeRow("Country", id, new JsonObject { ["Code"] = "XX", ["Description"] = "Testland", ["ISO2AlfaCode"] = "XX", ["ISO3AlfaCode"] = "XXX" });
                Assert.True(Until(() => Hub.RealmDB(r => r.Find<Country>(id)?.Description) == "Testland"));
            }
            finally
            {
                MessagingCenter.Unsubscribe<object, Color>(listener, "WebSocketStatus");
                if (app.State.Tables["Country"].Rows.ContainsKey(id))
                {
                    app.State.ChangeRow("Country", id, null, true);
                    Until(() => Hub.RealmDB(r => r.Find<Country>(id) == null), 10);
                }
                Restore(old);
            }
        }
    }
}
