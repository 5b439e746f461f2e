using System;
using System.Linq;
using System.Text.RegularExpressions;
using Plugin.NFC;
using Syvatec.Forms.Models;
using Xamarin.Essentials;
using Xunit;
using XForms = Xamarin.Forms.Forms;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 2 driven through the host's commands: Settings from the login popup and from the menu (server,
    /// test login, device name, store and setup from the server, Save kept in Preferences); a wrong host or
    /// password is told and nothing is saved; the settings QR after the password request, imported by a
    /// scan, and written to an NFC tag. The app is left as found: logged in at Home, or at the login popup.
    /// </summary>
    [Collection("app")]
    public class SettingsTests
    {
        const string Milano = "8F3C2A10-5B7D-4E21-9A64-1C0D2E3F4A01";
        readonly AppFixture app;

        public SettingsTests(AppFixture app) { this.app = app; }

        string Screen => app.Phone.Screen();

        static void Has(string screen, string text) => Assert.True(screen.Contains(text), $"no \"{text}\" on:\n{screen}");

        /// <summary>Lets time pass while the screen still shows <paramref name="text"/>; returns the screen.</summary>
        string Gone(string text, int seconds = 20)
        {
            for (int i = 0; i < seconds * 2 && Screen.Contains(text); i++) app.Run("wait 0.5");
            return Screen;
        }

        /// <summary>True when Home shows the login popup.</summary>
        bool AtLoginPopup()
        {
            app.Phone.WaitFor("HomePage", 20);
            app.Run("wait 1");
            return Screen.Contains("LoginPopupPage");
        }

        /// <summary>Leaves Settings unsaved by its own back arrow (U+E5C4): from a later step it shows the steps, the first one closes the page.</summary>
        void Close()
        {
            if (!Screen.Contains("Step 1 of")) app.Run("tap U+E5C4", "tap Server settings");
            app.Run("tap U+E5C4");
            Assert.DoesNotContain("SettingsPage", Gone("SettingsPage"));
        }

        void LogOut()
        {
            app.Run("menu Log out");
            app.Phone.WaitFor("Disconnect", 10);
            app.Run("answer Disconnect");
            app.Phone.WaitFor("LoginPopupPage", 10);
        }

        /// <summary>The saved settings, read afresh as the app reads them at its start.</summary>
        static (string, bool, string, string, string, string, string, string) Saved() => XForms.Invoke(() =>
        {
            var c = new Connection(false);
            return (c.SyvatecHost, c.IsSecure, c.Environment, c.UserName?.ToLowerInvariant(), c.Password, c.StoreId, c.StoreCode, Preferences.Get("AddIn.AlreRa.CDCSetup", null));
        });

        /// <summary>The first set-up: the login popup's Settings, the server and its test login, device name, store, setup, Save (which logs in).</summary>
        void SetUpFromTheLoginPopup()
        {
            if (!AtLoginPopup()) LogOut();
            app.Run("tap Settings");
            app.Phone.WaitFor("SettingsPage", 10);
            // Done on the password runs the test login; it opens the next step.
            app.Run("type ecSyvatecHost " + app.Host, "type ecEnvironment DEMO", "type ecUserName demo", "type ecPassword Demo1234");
            Has(app.Phone.WaitFor("Step 2 of 3", 15), "Step 2 of 3");
            app.Run("type ecDeviceName phone-t", "pick ecStore Milano");
            Has(app.Run("tap Next"), "Step 3 of 3");
            Has(app.Run("pick Setup STORE"), "Setup: <STORE - In-store enrollment>");
            app.Run("tap SAVE");
            Assert.DoesNotContain("SettingsPage", Gone("SettingsPage"));
        }

        [Fact]
        public void SettingsFromTheLoginPopupSaveAndShowAgainFromTheMenu()
        {
            bool popup = AtLoginPopup();
            SetUpFromTheLoginPopup();
            Assert.Equal((app.Host, false, "DEMO", "demo", "Demo1234", Milano, "MI01", "STORE"), Saved());
            Assert.Equal("phone-t", Preferences.Get("DeviceName", null));

            app.Run("menu Settings");
            app.Phone.WaitFor("SettingsPage", 10);
            var screen = Gone("(busy)");
            Has(screen, $"Server host*: [{app.Host}]");
            screen = app.Run("tap Next");
            Has(screen, "Device name*: [phone-t]");
            Has(screen, "Store*: <MI01 - Milano Centro>");
            Close();
            Assert.Equal((app.Host, false, "DEMO", "demo", "Demo1234", Milano, "MI01", "STORE"), Saved());
            if (popup) LogOut();
        }

        [Fact]
        public void SettingsWithAWrongPasswordOrHostSayWhyAndSaveNothing()
        {
            bool popup = AtLoginPopup();
            var before = Saved();
            app.Run(popup ? "tap Settings" : "menu Settings");
            app.Phone.WaitFor("SettingsPage", 10);
            Gone("(busy)");
            app.Run("type ecSyvatecHost " + app.Host, "type ecEnvironment DEMO", "type ecUserName demo", "type ecPassword wrong");
            Has(app.Phone.WaitFor("Invalid", 15), "Invalid user name or password");
            app.Run("answer OK");

            // A new server warns that the local tables go with the old one.
            if (app.Run("type ecSyvatecHost 127.0.0.1:1").Contains("-- alert")) app.Run("answer OK");
            app.Run("type ecPassword Demo1234");
            var screen = app.Phone.WaitFor("-- alert", 15);
            Has(screen, "refused");
            Has(screen, "Step 1 of 3");
            app.Run("answer OK");
            Close();
            Assert.Equal(before, Saved());
        }

        [Fact]
        public void SettingsSaveWhoseLoginFailsLeavesThePageReadyToSaveAgain()
        {
            bool popup = AtLoginPopup();
            if (popup || Saved() != (app.Host, false, "DEMO", "demo", "Demo1234", Milano, "MI01", "STORE")) SetUpFromTheLoginPopup();
            app.Run("menu Settings");
            app.Phone.WaitFor("SettingsPage", 10);
            Gone("(busy)");
            app.Run("tap Next", "tap Next");
            void ServerPassword(string password) { lock (app.State.Lock) app.State.Users.First(u => (string)u["username"] == "demo")["password"] = password; }
            ServerPassword("Other123");
            try
            {
                app.Run("tap SAVE");
                Has(app.Phone.WaitFor("Invalid", 15), "Invalid user name or password");
                app.Run("answer OK");
                var screen = Gone("(busy)", 5);
                Has(screen, "SettingsPage");
                Assert.DoesNotContain("(busy)", screen);
            }
            finally { ServerPassword("Demo1234"); }
            app.Run("tap SAVE");
            Assert.DoesNotContain("SettingsPage", Gone("SettingsPage"));
            if (popup) LogOut();
        }

        [Fact]
        public void SettingsQrAfterThePasswordIsImportedByAScanAndWrittenToAnNfcTag()
        {
            bool popup = AtLoginPopup();
            if (popup || Saved() != (app.Host, false, "DEMO", "demo", "Demo1234", Milano, "MI01", "STORE")) SetUpFromTheLoginPopup();
            var saved = Saved();
            app.Run("menu Settings");
            app.Phone.WaitFor("SettingsPage", 10);
            Gone("(busy)");
            app.Run("tap Next", "tap Next", "tap Create QR code", "type Password wrong");
            Has(app.Phone.WaitFor("Authorization denied", 5), "Authorization denied");
            app.Run("answer OK", "type Password Demo1234");
            var code = Regex.Match(app.Phone.WaitFor("QR code: ", 10), @"QR code: (\S+)").Groups[1].Value;
            Assert.NotEmpty(code);
            app.Run("back");
            Assert.DoesNotContain("(busy)", Gone("(busy)", 5));
            Close();

            // Another user name on the server step; the scanned QR brings the saved ones back and tests them.
            app.Run("menu Settings");
            app.Phone.WaitFor("SettingsPage", 10);
            Gone("(busy)");
            app.Run("type ecUserName nobody", "tap U+F206");
            app.Phone.WaitFor("camera scanner", 10);
            app.Run("tap U+F206", "scan " + code);
            var screen = app.Phone.WaitFor("Step 2 of 3", 15);
            Has(screen, "Store*: <MI01 - Milano Centro>");

            // The tag gets what the settings hold once the password is given again.
            var tag = new TagInfo("04:A2:FF");
            app.Run("tap Next", "tap Write NFC tag", "type Password Demo1234");
            app.Phone.WaitFor("WaitingNFCPopup", 5);
            Assert.True(XForms.Invoke(() => NfcStandIn.BringTag(tag)));
            Has(app.Phone.WaitFor("NFC writing", 10), "NFC writing was successful");
            Assert.True(tag.Records?.FirstOrDefault()?.Payload?.Length > 0);
            app.Run("answer OK");
            Close();
            Assert.Equal(saved, Saved());
            if (popup) LogOut();
        }
    }
}
