using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Torvarix.Tests
{
    /// <summary>
    /// Starts the Bing Maps stand-in on a loopback port and points the geocoding at it through its
    /// address setting.
    /// </summary>
    public sealed class BingMapsFixture : IDisposable
    {
        readonly WebApplication _server;

        public BingMapsFixture()
        {
            _server = BingMaps.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            _server.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("TORVARIX_BING_MAPS", _server.Urls.First() + "/REST/v1/Locations");
        }

        public void Dispose()
        {
            _server.StopAsync().GetAwaiter().GetResult();
        }
    }

    [CollectionDefinition("BingMaps")]
    public class BingMapsCollection : ICollectionFixture<BingMapsFixture>
    {
    }
}
