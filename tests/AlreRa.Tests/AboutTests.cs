using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Syvatec.Forms.Services;
using Xamarin.Forms;
using Xunit;
using XForms = Xamarin.Forms.Forms;

namespace AlreRa.Tests
{
    /// <summary>
    /// A job run from Home, logged in through the login popup (Account.Start, whatever ran before); what the job left
    /// open is closed with the Back key, so the app is left at Home.
    /// </summary>
    static class FromHome
    {
        public static async Task Run(AppFixture app, Func<Task> job)
        {
            await Account.Start(app);
            try { await job(); }
            finally
            {
                for (int i = 0; i < 5 && (!app.Phone.Screen().Split('\n')[0].Contains("(HomePage)") || app.Phone.Screen().Contains("-- ")); i++)
                    app.Run("back");
            }
        }
    }

    /// <summary>
    /// Job 12: About (menu Information) shows the app's name and version, its release notes, the modules loaded with
    /// each one's notes, exports the local DB into the documents folder and opens the problem report page.
    /// </summary>
    [Collection("app")]
    public class AboutTests
    {
        readonly AppFixture app;

        public AboutTests(AppFixture app) { this.app = app; }

        [Fact]
        public Task AboutShowsVersionNotesModulesExportsTheDbAndReportsAProblem() => FromHome.Run(app, async () =>
        {
            app.Run("menu Information");
            var screen = app.Phone.WaitFor("InformationPage", 10);
            foreach (var text in new[] { "AlreRa", "1.0.1", "Search loyalty customers", "AlreRa.Forms | 1.0.1", "Syvatec.Forms | 5.0.0" })
                Assert.Contains(text, screen);

            screen = app.Run("tap Syvatec.Forms");
            Assert.Contains("ModuleInformationPage", screen);
            Assert.Contains("Version 5.0.0 of 13.12.2026 | About page", screen);
            app.Run("back");

            var documents = DependencyService.Get<IFileSystemService>().GetDocumentsFolder();
            var before = Directory.Exists(documents) ? Directory.GetFiles(documents, "*.realm").Length : 0;
            screen = app.Run("tap Export database");
            Assert.Contains("Database exported", screen);
            app.Run("answer OK");
            Assert.Equal(before + 1, Directory.GetFiles(documents, "AlreRa_*.realm").Length);

            screen = app.Run("tap Report a problem");
            Assert.Contains("WebPage", screen);
            Assert.Contains("web page: https://issues.example/content/generic-issue-collector.html?components=ALRERA", screen);
            Assert.Contains("appname=AlreRa&version=1.0.1", screen);
            screen = app.Run("back");
            Assert.Contains("InformationPage", screen);
            await Task.CompletedTask;
        });
    }
}
