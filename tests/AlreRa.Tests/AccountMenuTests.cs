/*
 * Checks the account menu's password and avatar changes end to end against the fixture's server
 * state in app.State. Each test logs in with Account.Start and calls Account.Restore in finally,
 * so it runs even when an assertion fails. The password test changes the password and then changes
 * it back, checking after each change which password the server accepts. The avatar test picks a
 * file from the temp folder, then checks the uploaded bytes on the server and the image shown in
 * the flyout.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Syvatec.Forms.Views;
using Xamarin.Forms;
using Xunit;
using XForms = Xamarin.Forms.Forms;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 4 from the account menu (a tap on the user in the flyout): change password, change avatar. Set and remove
    /// biometric login, the login QR code, the login NFC tag and log out are in LoginJobTests, where they log in again.
    /// </summary>
    [Collection("app")]
    public class AccountMenuTests
    {
        readonly AppFixture app;

        public AccountMenuTests(AppFixture app) { this.app = app; }

        /// <summary>
        /// True when the server's Login, given the account user, this password and the current
        /// environment, returns non-null; the out value is ignored.
        /// </summary>
        bool ServerTakes(string password) => app.State.Login(Account.User, password, app.State.Environment, out _) != null;

        /// <summary>
        /// Fills the three fields of the dialog opened from the menu and returns the screen shown
        /// after the last one is typed.
        /// </summary>
        string ChangePassword(string old, string now)
        {
            Account.Menu(app, "Change password");
            app.Run("type Old password " + old, "type New password " + now);
            return app.Run("type Verify password " + now);
        }

        [Fact]
        public async Task ChangePasswordMakesTheOldOneStopWorkingOnTheServer()
        {
            await Account.Start(app);
            try
            {
                Assert.Contains("Password changed", ChangePassword(Account.Password, "Demo#5678"));
                app.Run("answer OK");
                Assert.False(ServerTakes(Account.Password));
                Assert.True(ServerTakes("Demo#5678"));

                // Changing back lets later tests log in with Account.Password again.
                Assert.Contains("Password changed", ChangePassword("Demo#5678", Account.Password));
                app.Run("answer OK");
                Assert.True(ServerTakes(Account.Password));
            }
            finally { Account.Restore(app); }
        }

        [Fact]
        public async Task ChangeAvatarUploadsThePickedPhotoAndShowsIt()
        {
            await Account.Start(app);
            var photo = Path.Combine(Path.GetTempPath(), "alrera-tests", "avatar.png");
            // The temp subfolder may not exist yet, and WriteAllBytes needs it.
            Directory.CreateDirectory(Path.GetDirectoryName(photo));
            var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4 };
            File.WriteAllBytes(photo, bytes);
            try
            {
                Assert.Contains("-- photo picker", Account.Menu(app, "Change avatar"));
                app.Run("answer " + photo);
                // The user's avatar field holds the URL, which also keys the uploaded file in
                // State.Files.
                var url = (string)app.State.Users.First(u => (string)u["username"] == Account.User)["avatar"];
                Assert.EndsWith("avatar.png", url);
                Assert.Equal(bytes, app.State.Files[url].Bytes);

                // Read on the UI thread: the flyout's Avatar button must show a local file with
                // the same bytes.
                var shown = XForms.Invoke(() => ((Shell.Current as Flyout).FindByName<Syncfusion.XForms.Buttons.SfButton>("Avatar").ImageSource as FileImageSource)?.File);
                Assert.Equal(bytes, File.ReadAllBytes(shown));
                Assert.Contains($"[{Account.User}] (image {Path.GetFileName(shown)})", app.Run("menu"));
                app.Run("back");
            }
            finally { Account.Restore(app); }
        }
    }
}
