using System.Threading.Tasks;
using Syvatec.Forms.Services;
using Xunit;

namespace AlreRa.Tests
{
    /// <summary>
    /// A logged-in app whose server sessions expire: the next call gets 401, the app logs in again by itself
    /// (one re-login, its own calls passing the gate that holds the others) and the call goes through.
    /// </summary>
    [Collection("app")]
    public class SessionExpiryTests
    {
        readonly AppFixture app;

        public SessionExpiryTests(AppFixture app) { this.app = app; }

        [Fact]
        public async Task AfterTheSessionsExpireASearchFromHomeLogsInAgainAndListsTheCustomers()
        {
            await Account.Start(app);
            var token = SyvatecService.Connection.AuthToken;
            app.State.ExpireSessions();
            try
            {
                app.Run("type \"SEARCH LOYALTY CUSTOMER\" ross");
                var screen = app.Phone.WaitFor("Mario Rossi", 20);
                Assert.Contains("Results: 1", screen);
                Assert.DoesNotContain("LoginPopupPage", screen);
                Assert.NotEqual(token, SyvatecService.Connection.AuthToken);
            }
            finally { Account.Restore(app); }
        }
    }
}
