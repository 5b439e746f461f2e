using System;
using System.IO;
using AndroidHost;
using AlreRa.Server;
using Microsoft.AspNetCore.Builder;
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

        public void Dispose()
        {
            Phone.Dispose();
            Server.StopAsync().GetAwaiter().GetResult();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
