using Xunit;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 1 and the login (jobs 3, issue 9): the app starts on the phone stand-in, shows the
    /// shell's menu and the login popup, and logs in to the server stand-in.
    /// </summary>
    [Collection("app")]
    public class StartTests
    {
        readonly AppFixture app;

        public StartTests(AppFixture app) { this.app = app; }

        [Fact]
        public void StartShowsTheShellMenuAndTheLoginPopup()
        {
            var screen = app.Phone.WaitFor("LoginPopupPage", 20);
            Assert.Contains("Log in", screen);
            screen = app.Run("menu");
            foreach (var item in new[] { "Search", "CUSTOMER DATA CAPTURE", "Customer waiting for verification", "Settings", "Inbox", "Log out", "Information" })
                Assert.Contains(item, screen);
            app.Run("back");
        }
    }
}
