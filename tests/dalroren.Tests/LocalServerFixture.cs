/*
 * Gives every test class in the "LocalServer" collection one shared StandInServer: it binds a
 * loopback listener to port 0 so the system picks a free port, frees that port, starts the server
 * on it and publishes Server.Address in DALROREN_SERVER until Dispose clears it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using LocalServer;
using Xunit;

namespace dalroren.Tests
{
    // Starts the stand-in server on a free port and points the CefSharp replacement at it.
    public sealed class LocalServerFixture : IDisposable
    {
        public StandInServer Server { get; } = new StandInServer();

        public LocalServerFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server.Start(port);
            Environment.SetEnvironmentVariable("DALROREN_SERVER", Server.Address);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DALROREN_SERVER", null);
            Server.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates one fixture for all classes marked [Collection("LocalServer")] and disposes it
    /// after the last of them.
    /// </summary>
    [CollectionDefinition("LocalServer")]
    public class LocalServerCollection : ICollectionFixture<LocalServerFixture>
    {
    }
}
