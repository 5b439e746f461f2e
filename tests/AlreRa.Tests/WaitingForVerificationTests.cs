using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Syvatec.Forms.Models;
using Xunit;

namespace AlreRa.Tests
{
    /// <summary>
    /// Job 9: customers waiting for verification. The seeded pending customer is picked from the
    /// server's list, gets a new mobile number and an SMS (regenerate), the code is sent again and
    /// typed, and the token leaves the list. The customer and the tokens are put back afterwards.
    /// </summary>
    [Collection("app")]
    public class WaitingForVerificationTests
    {
        readonly AppFixture app;

        public WaitingForVerificationTests(AppFixture app) { this.app = app; }

        [Fact]
        public async Task PickChangePhoneRegenerateBySmsAndTypeTheCode()
        {
            await Account.Start(app);
            // This changes process-wide settings, so the previous value is kept and put back in
            // finally.
            var setting = Connection.AddInSettings["AlreRa"].Properties["CDCSetup"];
            var oldSetup = setting.Value;
            setting.Value = "STORE";
            // Loads the setup only when none is loaded yet, so a setup from an earlier test is
            // reused.
            if (global::AlreRa.Forms.AlreRa.Setup?.setup == null) await global::AlreRa.Forms.Services.SyvatecService.GetSetup();

            var st = app.State;
            // The customer is the live object held in the state; the status and number checks read
            // it after the UI acts, and the restore finds it by reference with IndexOf.
            JsonObject customer = st.Customer("cu-003"), savedCustomer = (JsonObject)customer.DeepClone();
            var savedTokens = st.ActivationTokens.Select(t => (JsonObject)t.DeepClone()).ToList();
            const string phone = "+393471112299";
            try
            {
                app.Run("menu Customer waiting for verification");
                app.Phone.WaitFor("Anna Neri", 10);
                app.Run("tap Anna Neri");
                var screen = app.Phone.WaitFor("ACTIVE", 10);
                Assert.DoesNotContain("ALREADY EXISTS", screen);   // her own e-mail is not "another customer's"

                app.Run("tap SMS", "type PHONE " + phone, "wait 1", "tap ACTIVE");
                screen = app.Phone.WaitFor("VERIFICATION CODE", 10);
                Assert.Contains("Type the code sent by SMS to " + phone, screen);
                // The first SMS code is kept so the resend can be shown to produce a different
                // one.
                var first = st.LastSmsCode(phone);
                Assert.NotNull(first);

                app.Run("tap Send the code again");
                Assert.Contains("A new code was sent", app.Phone.WaitFor("new code", 10));
                app.Run("answer OK");
                var code = st.LastSmsCode(phone);
                Assert.NotEqual(first, code);

                // The field label has a space, so it is quoted as one argument.
                app.Run("type \"VERIFICATION CODE\" " + code);
                screen = app.Phone.WaitFor("-- alert", 10);
                Assert.DoesNotContain("not valid", screen);
                app.Run("answer OK");
                Assert.Equal("active", (string)customer["status"]);
                Assert.Equal(phone, (string)customer["mobilenumber"]);

                app.Phone.WaitFor("HomePage", 10);
                app.Run("menu Customer waiting for verification");
                app.Phone.WaitFor("WaitingForActivationPage", 10);
                // Gives the list time to load before the screen is read for the empty message.
                screen = app.Run("wait 2");
                Assert.Contains("No tokens found", screen);
                Assert.DoesNotContain("Anna Neri", screen);
            }
            finally
            {
                // Presses back at most five times until the first screen line names HomePage and
                // no "-- " marker such as the alert one remains.
                for (int i = 0; i < 5 && (!app.Phone.Screen().Split('\n')[0].Contains("(HomePage)") || app.Phone.Screen().Contains("-- ")); i++)
                    app.Run("back");
                // Takes the state's lock so the swap and the token reset run under the same lock
                // as other users of it.
                lock (st.Lock)
                {
                    // Puts the deep clone in place of the modified object, at the same index.
                    st.Customers[st.Customers.IndexOf(customer)] = savedCustomer;
                    st.ActivationTokens.Clear();
                    st.ActivationTokens.AddRange(savedTokens);
                }
                setting.Value = oldSetup;
            }
        }
    }
}
