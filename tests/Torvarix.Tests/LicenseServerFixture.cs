using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Torvarix.Tests
{
    /// <summary>
    /// Starts the licence server stand-in on a loopback port and points the configurators at it
    /// through their address settings.
    /// </summary>
    public sealed class LicenseServerFixture : IDisposable
    {
        readonly WebApplication _server;

        public LicenseServerFixture()
        {
            _server = LicenseServer.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            _server.StartAsync().GetAwaiter().GetResult();
            var address = _server.Urls.First();
            Environment.SetEnvironmentVariable("TORVARIX_LICENSE_SERVICE", address + "/LicenseService.svc");
            Environment.SetEnvironmentVariable("TORVARIX_UPDATE_DOWNLOAD", address + "/DownloadSolution.aspx");
        }

        public void Dispose()
        {
            _server.StopAsync().GetAwaiter().GetResult();
        }
    }

    [CollectionDefinition("LicenseServer")]
    public class LicenseServerCollection : ICollectionFixture<LicenseServerFixture>
    {
    }
}
