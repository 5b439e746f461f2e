using System;
using System.Threading.Tasks;
using Plugin.SimpleAudioPlayer;
using Xunit;

namespace AlreRa.Tests
{
    /// <summary>
    /// Jobs 5-7 driven through the host's commands: search from Home and from the Search menu item, a card
    /// scanned on Home, and the customer page with its details and card. Each starts at Home logged in through
    /// the login popup (Account.Start, whatever ran before) and ends back at Home, logged in.
    /// </summary>
    [Collection("app")]
    public class SearchJobTests
    {
        readonly AppFixture app;

        public SearchJobTests(AppFixture app) { this.app = app; }

        async Task Run(Action job)
        {
            await Account.Start(app);
            try { job(); }
            finally
            {
                // Back to Home, closing what the job left open (back on Home itself would close the app).
                for (int i = 0; i < 5 && (!app.Phone.Screen().Split('\n')[0].Contains("(HomePage)") || app.Phone.Screen().Contains("-- popup")); i++)
                    app.Run("back");
            }
        }

        [Fact]
        public Task SearchFromHomeAndFromTheMenuOpensTheCustomerPage() => Run(() =>
        {
            app.Run("type \"SEARCH LOYALTY CUSTOMER\" ross");
            var screen = app.Phone.WaitFor("Mario Rossi", 10);
            Assert.Contains("Results: 1", screen);
            app.Run("tap Mario Rossi");
            screen = app.Phone.WaitFor("LoyaltyCustomerPage", 10);
            foreach (var text in new[] { "Mario Rossi", "mario.rossi@example.com", "+393331234567", "2000000000015", "EDIT CUSTOMER" })
                Assert.Contains(text, screen);
            app.Run("back", "back");

            app.Run("menu Search");
            app.Phone.WaitFor("BackdropSearchPage", 10);
            screen = app.Run("type \"SEARCH BY CARD\" ");
            Assert.Contains("Please specify at least one search term", screen);
            app.Run("answer OK");
            screen = app.Run("type \"SEARCH BY CARD\" 999");
            Assert.Contains("No results found", screen);
            app.Run("back");
        });

        [Fact]
        public Task ScanningACardOnHomeOpensItsCustomer() => Run(() =>
        {
            app.Run("tap FAB");
            app.Phone.WaitFor("ZXingDataCapturePage", 10);
            app.Run("tap FAB", "scan 2000000000015");
            var screen = app.Phone.WaitFor("LoyaltyCustomerPage", 10);
            Assert.Contains("Mario Rossi", screen);
            app.Run("back", "back");

            int wrong = 0;
            EventHandler played = (s, e) => { if (s == Syvatec.Forms.Syvatec.WrongBeep) wrong++; };
            SimpleAudioPlayerStandIn.Played += played;
            try
            {
                app.Run("tap FAB");
                app.Phone.WaitFor("ZXingDataCapturePage", 10);
                screen = app.Run("tap FAB", "scan 1234");
            }
            finally { SimpleAudioPlayerStandIn.Played -= played; }
            Assert.Equal(1, wrong);
            Assert.Contains("HomePage", screen);
            Assert.DoesNotContain("LoyaltyCustomerPage", screen);
        });
    }
}
