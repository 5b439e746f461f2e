/*
 * Drives the app's offline tables against the server state held by the shared app fixture. Each
 * test first picks a store and the "STORE" setup through WithSetup. It then acts through screen
 * commands or service calls, and polls with Until until local Realm rows match the server's. Local
 * counts Realm rows, and Server counts fixture rows not flagged Deleted, so the two agree only
 * after a sync has applied everything. Each finally block undoes the test's server changes, goes
 * back Home and puts the old setup value back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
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

        /// <summary>
        /// Counts every local row of the type, including rows a sync left flagged Deleted.
        /// </summary>
        static int Local<T>() where T : Realms.RealmObject => Hub.RealmDB(r => r.All<T>().Count());

        /// <summary>
        /// Only rows not flagged Deleted on the server count, matching what a full download should
        /// produce locally.
        /// </summary>
        int Server(string table) => app.State.Tables[table].Rows.Values.Count(r => !r.Deleted);

        bool Until(Func<bool> done, int seconds = 20)
        {
            // Each try waits half a second through the host, so the default 20 seconds gives at
            // most 40 tries, and 10 seconds gives 20.
            for (int i = 0; i < seconds * 2 && !done(); i++) app.Run("wait 0.5");
            // Checks once more after the last wait, so a condition met during the final wait still
            // returns true.
            return done();
        }

        /// <summary>Logs in with the store and the add-in's setup chosen; returns the setup to restore.</summary>
        async Task<object> WithSetup()
        {
            // Sets a store only when none is saved, so a store picked by an earlier test is kept.
            if (Preferences.Get("StoreId", null) == null) Preferences.Set("StoreId", "8F3C2A10-5B7D-4E21-9A64-1C0D2E3F4A01");
            if (SyvatecService.Connection.StoreId == null) XForms.Invoke(() => SyvatecService.Connection.Reload());
            // Logged in at Home through the login popup, whatever ran before (a popup left up blocks the menu).
            await Account.Start(app);
            // The previous value is returned so the finally block can hand it to Restore.
            var setting = Connection.AddInSettings["AlreRa"].Properties["CDCSetup"];
            var old = setting.Value;
            setting.Value = "STORE";
            // What the login popup does after its login: the menu's items follow.
            XForms.Invoke(() => { Hub.InitSyncObj(false); MessagingCenter.Send<object, bool>(SyvatecService.MessageHub, "IsLogged", true); });
            return old;
        }

        /// <summary>Back from the offline pages to Home.</summary>
        void Home()
        {
            // Stops as soon as the top line no longer names an offline page, so Home never gets a
            // back, and it never presses back more than three times.
            for (int i = 0; i < 3 && app.Phone.Screen().Split('\n')[0].Contains("(Offline"); i++)
                app.Run("back");
        }

        void Restore(object old)
        {
            // Writes back into the add-in's in-memory setting object; Preferences are not touched.
            Connection.AddInSettings["AlreRa"].Properties["CDCSetup"].Value = old;
        }

        [Fact]
        public async Task OfflinePageSyncsAllTruncatesAndSyncsOne()
        {
            var old = await WithSetup();
            try
            {
                app.Run("menu Inbox");
                var s0 = app.Phone.WaitFor("OfflinePage", 10);
                // Passing the screen as the message shows what was on screen if the page never
                // opened.
                Assert.True(s0.Contains("OfflinePage"), s0);
                app.Run("tap Sync all");
                // All four tables must reach the server's counts within the default 20 seconds.
                Assert.True(Until(() => Local<Country>() == Server("Country") && Local<StateProvince>() == Server("StateProvince")
                    && Local<Municipality>() == Server("Municipality") && Local<MunicipalityZipCode>() == Server("MunicipalityZipCode")));
                // A table synced just now shows "Updated 0 minutes ago" and the server's row
                // count.
                Assert.Contains($"| Country | Updated 0 minutes ago | {Server("Country")} rows", app.Phone.WaitFor($"{Server("Country")} rows", 5));

                app.Run("tap Country", "answer Truncate");
                Assert.Contains("truncated successfully", app.Phone.WaitFor("truncated", 10));
                // After truncating, the row reads "Never updated" with 0 rows, and the local table
                // is empty.
                Assert.Contains("| Country | Never updated | 0 rows", app.Run("answer OK"));
                Assert.Equal(0, Local<Country>());

                // Syncs Country alone; the other tables are left as they are.
                app.Run("tap Country", "answer Sync");
                Assert.True(Until(() => Local<Country>() == Server("Country")));
            }
            finally
            {
                Home();
                Restore(old);
            }
        }

        [Fact]
        public async Task WebSocketRegistersGoesGreenAndChangeNotifyResyncs()
        {
            var old = await WithSetup();
            var led = Color.Default;
            var listener = new object();
            // led keeps the last color published on WebSocketStatus; listener is the key
            // Unsubscribe uses to remove this handler.
            MessagingCenter.Subscribe<object, Color>(listener, "WebSocketStatus", (s, c) => led = c);
            // A fresh id per run keeps the added Country row apart from every other row.
            var id = "c-" + Guid.NewGuid().ToString("N");
            try
            {
                // As Settings does after a save: the subscriptions run again on the next connect.
                await SyvatecService.WebSocketService.ResetSubscription();
                await SyvatecService.SystemInfoAsync();
                // Needs both the green status and the Sync_Offline subscription marked Registered.
                Assert.True(Until(() => led == Color.Green && SyvatecService.WebSocketService.Services.TryGetValue("Sync_Offline", out var s) && s.Registered));

                // The change is made only on the server, so the app can learn of it only through
                // its notification and a resync.
                app.State.ChangeRow("Country", id, new JsonObject { ["Code"] = "XX", ["Description"] = "Testland", ["ISO2AlfaCode"] = "XX", ["ISO3AlfaCode"] = "XXX" });
                // Find returns null until the row arrives, so the comparison stays false until
                // then.
                Assert.True(Until(() => Hub.RealmDB(r => r.Find<Country>(id)?.Description) == "Testland"));
            }
            finally
            {
                MessagingCenter.Unsubscribe<object, Color>(listener, "WebSocketStatus");
                if (app.State.Tables["Country"].Rows.ContainsKey(id))
                {
                    app.State.ChangeRow("Country", id, null, true);
                    // Waits up to 10 seconds for the local row to be flagged Deleted; a row that
                    // is missing counts as done. The result is ignored.
                    Until(() => Hub.RealmDB(r => r.Find<Country>(id)?.Deleted ?? true), 10);
                }
                Restore(old);
            }
        }
            [Fact]
        public async Task WithTheSocketRefusedTheAppPollsAndChangeNotifyStillResyncs()
        {
            var old = await WithSetup();
            // The concrete type exposes PollingTime and Polling.
            var ws = (Syvatec.Forms.Services.WebSocket.Services.WebSocketService)SyvatecService.WebSocketService;
            var time = ws.PollingTime;
            var led = Color.Default;
            var listener = new object();
            MessagingCenter.Subscribe<object, Color>(listener, "WebSocketStatus", (s, c) => led = c);
            var id = "c-" + Guid.NewGuid().ToString("N");
            using var http = new HttpClient();
            try
            {
                // The control endpoint makes the server refuse WebSocket connections; the reply
                // text confirms it.
                Assert.Equal("websocket refused", await (await http.PostAsync($"http://{app.Host}/control/socket?refuse=true", null)).Content.ReadAsStringAsync());
                ws.PollingTime = 1;
                await ws.ResetSubscription();
                await SyvatecService.SystemInfoAsync();
                // Polling together with a red status shows the app has fallen back from the
                // socket.
                Assert.True(Until(() => ws.Polling && led == Color.Red));
                // The first poll only opens the app's queue on the server.
                app.Run("wait 3");

                app.State.ChangeRow("Country", id, new JsonObject { ["Code"] = "XP", ["Description"] = "Polland", ["ISO2AlfaCode"] = "XP", ["ISO3AlfaCode"] = "XPX" });
                Assert.True(Until(() => Hub.RealmDB(r => r.Find<Country>(id)?.Description) == "Polland"));
            }
            finally
            {
                if (app.State.Tables["Country"].Rows.ContainsKey(id))
                {
                    app.State.ChangeRow("Country", id, null, true);
                    Until(() => Hub.RealmDB(r => r.Find<Country>(id)?.Deleted ?? true), 10);
                }
                // The server must accept sockets again before the subscription is reset, or the
                // reconnect would be refused again.
                await http.PostAsync($"http://{app.Host}/control/socket?refuse=false", null);
                ws.PollingTime = time;
                await ws.ResetSubscription();
                await SyvatecService.SystemInfoAsync();
                // Waits for green before unsubscribing, so the next test starts with the socket
                // connected.
                Until(() => led == Color.Green, 10);
                MessagingCenter.Unsubscribe<object, Color>(listener, "WebSocketStatus");
                Restore(old);
            }
        }

        [Fact]
        public async Task QueuedDeviceSettingsAndLogsAreUploadedAndStored()
        {
            var old = await WithSetup();
            // A unique key lets the log line and the setting be picked out among earlier uploads.
            var key = "TestSetting" + Guid.NewGuid().ToString("N");
            try
            {
                // A device log as the app writes it, and a device setting saved with sync (which starts the upload).
                XForms.Invoke(() =>
                {
                    OfflineREST_DeviceLog.SendLog(OfflineREST_DeviceLog.WriteLog(Path.Combine(FileSystem.CacheDirectory, "device.log"), "error " + key));
                    Hub.Save_LocalSettings(key, "on", true);
                });
                Assert.True(Until(() =>
                {
                    // The fixture's collections are read under the same lock that guards its other
                    // changes.
                    lock (app.State.Lock)
                        return app.State.Class("kDeviceLog").Any(l => l["content"]?["content"]?.ToString() == "error " + key)
                            && app.State.Class("kDeviceSettings").Any(d => (string)d["name"] == key && (string)d["value"] == "on");
                }));
                // Once uploaded, no OfflineREST SyncData entry may still be marked not Uploaded.
                Assert.Equal(0, Hub.RealmDB(r => r.All<SyncData>().Count(d => d.ClassName == nameof(OfflineREST) && !d.Uploaded)));
            }
            finally
            {
                // Saves null under the test key.
                XForms.Invoke(() => Hub.Save_LocalSettings(key, null));
                Restore(old);
            }
        }

        [Fact]
        public async Task ATableTheServerDoesNotKnowEndsWithTheWarningShownAndRowsOpenInTheGridWithLoadMore()
        {
            var old = await WithSetup();
            var st = app.State;
            using var http = new HttpClient();
            // Tells the server whether it has a sync definition for MunicipalityZipCode.
            Task Known(bool known) => http.PostAsync($"http://{app.Host}/control/table?name=MunicipalityZipCode&known={(known ? "true" : "false")}", null);
            await Known(false);
            // The ids start with "c-", so their grid rows are counted like every other Id cell.
            var ids = Enumerable.Range(0, 100).Select(i => "c-more-" + i).ToList();
            try
            {
                app.Run("menu Inbox");
                app.Phone.WaitFor("OfflinePage", 10);
                app.Run("tap MunicipalityZipCode", "answer Sync");
                // Waits for any warning, then takes the MunicipalityZipCode line from the screen.
                var row = app.Phone.WaitFor("Warning: ", 15).Split('\n').First(l => l.StartsWith("| MunicipalityZipCode"));
                Assert.Matches("Warning: .*Sync definition not found for table MunicipalityZipCode", row);
                var screen = row;
                Assert.Equal(SyncStatusEnum.UpdateWarning, Hub.RealmDB(r => r.Find<SyncObj>("MunicipalityZipCode").Status));
                // Once the server knows the table again, the same sync must end Updated.
                await Known(true);
                app.Run("tap MunicipalityZipCode", "answer Sync");
                Assert.True(Until(() => Hub.RealmDB(r => r.Find<SyncObj>("MunicipalityZipCode").Status) == SyncStatusEnum.Updated));

                // More rows than a page of the grid (100).
                lock (st.Lock) foreach (var id in ids) st.ApplyRow(st.Tables["Country"], id, false, new JsonNode[] { "M" + id, "More " + id, null, null });
                app.Run("tap Country", "answer Sync");
                // Deleted rows are skipped here, because Server skips them too.
                Assert.True(Until(() => Hub.RealmDB(r => r.All<Country>().Count(c => !c.Deleted)) == Server("Country")));
                app.Run("tap Country", "answer Show rows");
                screen = app.Phone.WaitFor("OfflineDataPage", 10);
                Assert.Contains("Italy", screen);
                // The grid shows each cell on its own line; each row's Id cell starts with "c-".
                Assert.Equal(100, screen.Split('\n').Count(l => l.StartsWith("c-")));
                Assert.Contains("Load more items", screen);
                screen = app.Run("tap Load more items");
                // After Load more, the grid lists as many rows as the local Country table holds.
                Assert.Equal(Local<Country>(), screen.Split('\n').Count(l => l.StartsWith("c-")));
                app.Run("back");
            }
            finally
            {
                await Known(true);
                // Removes the 100 added rows from the server again.
                lock (st.Lock) foreach (var id in ids) st.ApplyRow(st.Tables["Country"], id, true, null);
                app.Run("menu Inbox");
                app.Phone.WaitFor("OfflinePage", 10);
                // Rows deleted by a sync stay flagged Deleted here: truncate and download Country again.
                app.Run("tap Country", "answer Truncate");
                app.Phone.WaitFor("truncated", 10);
                // OK closes the truncate message before Country is synced afresh.
                app.Run("answer OK", "tap Country", "answer Sync");
                Until(() => Local<Country>() == Server("Country"));
                Home();
                Restore(old);
            }
        }
    }
}
