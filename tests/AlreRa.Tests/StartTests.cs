using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xunit;
using XForms = Xamarin.Forms.Forms;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 1 and the login of job 3: the app starts on the phone stand-in, shows the shell's menu
    /// and the login popup; with the server stand-in as its server, a wrong password is refused
    /// and the right one logs in.
    /// </summary>
    [Collection("app")]
    public class StartTests
    {
        readonly AppFixture app;

        public StartTests(AppFixture app) { this.app = app; }

        [Fact]
        public void StartShowsTheShellAndTheLoginPopupThenLogsIn()
        {
            var screen = app.Phone.WaitFor("LoginPopupPage", 20);
            Assert.Contains("Log in", screen);
            screen = app.Run("menu");
            foreach (var item in new[] { "Search", "CUSTOMER DATA CAPTURE", "Customer waiting for verification", "Settings", "Inbox", "Log out", "Information" })
                Assert.Contains(item, screen);
            app.Run("back");

            // The server as Settings saves it.
            XForms.Invoke(() =>
            {
                foreach (var (key, value) in new[] { ("SyvatecHost", app.Host), ("IsSecure", "False"), ("Environment", "DEMO"), ("StoreId", "8F3C2A10-5B7D-4E21-9A64-1C0D2E3F4A01") })
                    Preferences.Set(key, value);
                SyvatecService.Connection.Reload();
            });
            app.Run("type ecUserName demo", "type ecPassword wrong");
            screen = app.Phone.WaitFor("Invalid", 15);
            Assert.Contains("LoginPopupPage", screen);
            app.Run("answer OK");

            app.Run("type ecPassword Demo1234");
            for (int i = 0; i < 40 && app.Phone.Screen().Contains("LoginPopupPage"); i++)
                app.Run("wait 0.5");
            screen = app.Phone.Screen();
            Assert.False(screen.Contains("LoginPopupPage"), screen);
        }
    }
}
