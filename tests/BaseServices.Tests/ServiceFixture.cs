using System.Net.Http.Headers;
using BaseServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Xunit;

namespace BaseServices.Tests
{
    /// <summary>
    /// Starts the real service through its own Program and Startup on a free loopback port,
    /// once for all tests.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        private readonly IWebHost _host;
        public HttpClient Client { get; }

        public ServiceFixture()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "src", "BaseServices.csproj")))
                root = Path.GetDirectoryName(root);
            _host = Program.BuildWebHost(new[]
            {
                "--urls", "http://127.0.0.1:0",
                "--contentRoot", Path.Combine(root, "src"),
            });
            _host.Start();
            var address = _host.ServerFeatures.Get<IServerAddressesFeature>().Addresses.First();
            Client = new HttpClient { BaseAddress = new Uri(address) };
        }

        public void Dispose()
        {
            Client.Dispose();
            _host.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
