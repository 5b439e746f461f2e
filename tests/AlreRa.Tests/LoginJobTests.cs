using System;
using System.Linq;
using System.Threading.Tasks;
using AlreRa.Forms.Views;
using Plugin.Fingerprint;
using Plugin.Media;
using Rg.Plugins.Popup.Services;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services;
using Syvatec.Forms.Views;
using Xamarin.Essentials;
using Xunit;
using XForms = Xamarin.Forms.Forms;
using Hub = Syvatec.Forms.Syvatec;

namespace AlreRa.Tests
{
    /// <summary>
    /// The steps a user types to log in and out, shared by the login and account menu tests; Restore leaves the app
    /// logged in at Home as demo / Demo1234 with no biometric login, whatever a test left behind.
    /// </summary>
    static class Account
    {
        public const string User = "demo", Password = "Demo1234";

        static bool LoginPopupUp() => XForms.Invoke(() => PopupNavigation.Instance.PopupStack.OfType<LoginPopupPage>().Any());

        static bool AtHome(string screen) => screen.Split('\n')[0].Contains("(HomePage)") && !screen.Contains("-- popup") && !screen.Contains("-- menu") && !screen.Contains("-- alert");

        /// <summary>Waits (typing "wait") until the login popup has gone; returns the screen.</summary>
        public static string UntilLoggedIn(AppFixture app)
        {
            for (int i = 0; i < 40 && LoginPopupUp(); i++) app.Run("wait 0.5");
            return app.Phone.Screen();
        }

        /// <summary>Logs in on the login popup with the password, on whichever tab it shows.</summary>
        public static string LogIn(AppFixture app, string password = Password)
        {
            var screen = app.Phone.WaitFor("LoginPopupPage", 20);
            if (screen.Contains("New user")) screen = app.Run("tap " + User);
            if (screen.Contains("E-mail*")) screen = app.Run("tap Cancel");
            if (screen.Contains("User name*")) app.Run("type ecUserName " + User, "type ecPassword " + password);
            else app.Run("type ecPassword2 " + password);
            return UntilLoggedIn(app);
        }

        public static string LogOut(AppFixture app)
        {
            app.Run("menu Log out");
            app.Phone.WaitFor("Disconnect", 5);
            app.Run("answer Disconnect");
            return app.Phone.WaitFor("LoginPopupPage", 10);
        }

        /// <summary>Opens the account menu (a tap on the user in the flyout) and taps an item of it.</summary>
        public static string Menu(AppFixture app, string item)
        {
            app.Run("menu", "tap Avatar");
            return app.Run("tap " + item);
        }

        /// <summary>Logged in through the login popup (so the account is saved and current) at Home, with the saved store.</summary>
        public static async Task Start(AppFixture app)
        {
            if (Preferences.Get("StoreId", null) == null) Preferences.Set("StoreId", (string)app.State.Stores[0]["id"]);
            await app.EnsureLoggedIn();
            XForms.Invoke(() => SyvatecService.Connection.Reload());
            for (int i = 0; i < 40 && app.Phone.Screen().Contains("(LoadPage)"); i++) app.Run("wait 0.5");
            // Back to Home from a page or the menu another job left open (Back on Home itself would close the app).
            XForms.Invoke(() => Xamarin.Forms.Shell.Current.FlyoutIsPresented = false);
            for (int i = 0; i < 5 && !app.Phone.Screen().Split('\n')[0].Contains("(HomePage)"); i++) app.Run("back");
            bool logged = XForms.Invoke(() => (Xamarin.Forms.Shell.Current.CurrentPage as HomePage)?.ViewModel.IsLogged ?? true);
            if (!logged) app.Phone.WaitFor("LoginPopupPage", 3);
            if (!LoginPopupUp() && (!logged || SyvatecService.CurrentUser == null || SyvatecService.UserInfo == null)) LogOut(app);
            if (LoginPopupUp()) Assert.DoesNotContain("LoginPopupPage", LogIn(app));
            Assert.True(AtHome(app.Phone.Screen()), app.Phone.Screen());
        }

        /// <summary>Closes what a failed step left open, puts the password back and removes biometric login, then logs in.</summary>
        public static void Restore(AppFixture app)
        {
            FingerprintStandIn.Answer(false);
            MediaStandIn.Answer(null);
            for (int i = 0; i < 6; i++)
            {
                var screen = app.Phone.Screen();
                if (AtHome(screen) || (!screen.Contains("-- alert") && XForms.Invoke(() => PopupNavigation.Instance.PopupStack.Count == 1) && LoginPopupUp())) break;
                app.Run("back");
            }
            lock (app.State.Lock) app.State.Users.First(u => (string)u["username"] == User)["password"] = Password;
            XForms.Invoke(() => Hub.Save_LocalSettings("BiometricAuthenticate", null, false));
            if (LoginPopupUp()) LogIn(app);
            else if (SyvatecService.Connection.Password != Password) { LogOut(app); LogIn(app); }
        }

        public static int SavedAccounts() => Hub.RealmDB(r => r.All<LocalAccount>().Count());
    }

    /// <summary>
    /// Job 3 from the login popup: the saved account is offered, picked from the list or deleted; a new user logs in;
    /// a password reset e-mail is asked for; a login QR code or NFC tag made by the account menu logs in; the fingerprint
    /// logs in once biometric login is set. (A wrong password is refused: StartTests.)
    /// </summary>
    [Collection("app")]
    public class LoginJobTests
    {
        readonly AppFixture app;

        public LoginJobTests(AppFixture app) { this.app = app; }

        async Task Job(Action job)
        {
            await Account.Start(app);
            try { job(); }
            finally { Account.Restore(app); }
        }

        [Fact]
        public Task SavedAccountIsPickedOrDeletedAndANewUserLogsIn() => Job(() =>
        {
            var screen = Account.LogOut(app);
            Assert.Contains("[Accounts]", screen);
            Assert.Contains(Account.User, screen);
            screen = app.Run("tap Accounts");
            Assert.Contains("| " + Account.User, screen);
            Assert.Contains("New user", screen);
            Assert.Contains("User name*", app.Run("tap New user"));
            app.Run("tap Accounts");
            screen = app.Run("tap " + Account.User);
            Assert.DoesNotContain("User name*", screen);
            Assert.DoesNotContain("LoginPopupPage", Account.LogIn(app));

            Account.LogOut(app);
            app.Run("tap Accounts");
            screen = app.Run("tap Delete");
            Assert.Equal(0, Account.SavedAccounts());
            Assert.Contains("User name*", screen);
            app.Run("type ecUserName " + Account.User, "type ecPassword " + Account.Password);
            Assert.DoesNotContain("LoginPopupPage", Account.UntilLoggedIn(app));
            Assert.Equal(1, Account.SavedAccounts());
        });

        [Fact]
        public Task PasswordResetByEmailIsRecordedByTheServer() => Job(() =>
        {
            int sent = app.State.Outbox.Count(m => m.Kind == "passwordreset");
            Account.LogOut(app);
            app.Run("tap Reset password");
            app.Run("type E-mail demo@example.com");
            Assert.Contains("demo@example.com", app.Phone.WaitFor("-- alert", 10));
            app.Run("answer OK");
            var mail = app.State.Outbox.Last(m => m.Kind == "passwordreset");
            Assert.Equal(sent + 1, app.State.Outbox.Count(m => m.Kind == "passwordreset"));
            Assert.Equal("demo@example.com", mail.To);
            Assert.DoesNotContain("LoginPopupPage", Account.LogIn(app));
        });

        [Fact]
        public Task LoginQrCodeFromTheAccountMenuLogsInWhenScanned() => Job(() =>
        {
            Account.Menu(app, "Create QR code");
            var screen = app.Run("type Password " + Account.Password);
            var code = screen.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("QR code: "))?.Substring(9);
            Assert.False(string.IsNullOrEmpty(code), screen);
            app.Run("back");
            Assert.DoesNotContain("(busy)", app.Run("menu"));
            Account.LogOut(app);
            app.Run("tap FAB");
            app.Phone.WaitFor("ZXingDataCapturePage", 10);
            app.Run("tap FAB", "scan " + code);
            Assert.DoesNotContain("LoginPopupPage", Account.UntilLoggedIn(app));
        });

        [Fact]
        public Task LoginNfcTagFromTheAccountMenuLogsInWhenRead() => Job(() =>
        {
            Account.Menu(app, "Write NFC tag");
            Assert.Contains("Hold the device near the tag", app.Run("type Password " + Account.Password));
            Assert.Contains("NFC writing was successful", app.Run("nfc"));
            app.Run("answer OK", "back");
            Account.LogOut(app);
            app.Run("nfc @last");
            Assert.DoesNotContain("LoginPopupPage", Account.UntilLoggedIn(app));
        });

        [Fact]
        public Task FingerprintLogsInOnceBiometricLoginIsSet() => Job(() =>
        {
            Account.Menu(app, "Set biometric authentication");
            Assert.False(string.IsNullOrEmpty(XForms.Invoke(() => Hub.Load_LocalSettings("BiometricAuthenticate"))));
            Account.LogOut(app);
            Assert.Contains("-- fingerprint", app.Phone.WaitFor("-- fingerprint", 5));
            app.Run("answer yes");
            Assert.DoesNotContain("LoginPopupPage", Account.UntilLoggedIn(app));

            Account.Menu(app, "Remove biometric authentication");
            Assert.True(string.IsNullOrEmpty(XForms.Invoke(() => Hub.Load_LocalSettings("BiometricAuthenticate"))));
            Account.LogOut(app);
            app.Run("wait 0.5");
            Assert.DoesNotContain("-- fingerprint", app.Phone.Screen());
            Assert.DoesNotContain("LoginPopupPage", Account.LogIn(app));
        });
    }
}
