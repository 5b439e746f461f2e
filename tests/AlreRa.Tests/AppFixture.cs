using System;
using System.IO;
using System.Threading.Tasks;
using AndroidHost;
using AlreRa.Server;
using Microsoft.AspNetCore.Builder;
using Syvatec.Forms.Helpers;
using Syvatec.Forms.Services;
using Xamarin.Essentials;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlreRa.Tests
{
    /// <summary>
    /// The server stand-in in process on a free loopback port, and the app booted on the phone
    /// stand-in through the host's own boot and command code, with a fresh data folder.
    /// One process plays one phone, so every test that drives the app shares this fixture.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public WebApplication Server { get; }
        public ServerState State { get; }
        public string Host { get; }
        public Phone Phone { get; }

        public AppFixture()
        {
            Server = ServerApp.StartAsync().GetAwaiter().GetResult();
            State = ServerApp.State(Server);
            Host = ServerApp.Host(Server);
            var data = Path.Combine(Path.GetTempPath(), "alrera-tests", Guid.NewGuid().ToString("N"));
            Phone = Phone.Boot(data, "camera");
        }

        public string Run(params string[] commands)
        {
            string screen = null;
            foreach (var command in commands)
                screen = Phone.Run(command);
            return screen;
        }

        /// <summary>
        /// Points the app's connection at the server stand-in as the settings page stores it (the password
        /// encrypted) and logs in through the app's service, once; the login popup is left as it is.
        /// </summary>
        public async Task EnsureLoggedIn()
        {
            if (!string.IsNullOrEmpty(SyvatecService.Connection.AuthToken) && SyvatecService.Connection.SyvatecHost == Host) return;
            foreach (var (key, value) in new[] { ("SyvatecHost", Host), ("IsSecure", "False"), ("Environment", "DEMO"), ("UserName", "demo"), ("Password", "Demo1234".Encrypt()), ("AuthToken", null) })
                Preferences.Set(key, value);
            string error = null;
            var ok = false;
            await Xamarin.Forms.Forms.RunOnUiThread(async () =>
            {
                SyvatecService.Connection.Reload();
                ok = await SyvatecService.LoginAsync(ex => error = ex.Message, SyvatecService.Connection);
                if (ok) SyvatecService.Connection.Update();
            });
            if (!ok) throw new InvalidOperationException("login failed: " + error);
        }

        public void Dispose()
        {
            Phone.Dispose();
            Server.StopAsync().GetAwaiter().GetResult();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
