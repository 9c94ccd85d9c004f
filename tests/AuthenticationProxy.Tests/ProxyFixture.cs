/*
 * Starts the stub remote service and the proxy once per test class, each on a free loopback port.
 * It exposes an HttpClient aimed at the proxy and the remote service's base address.
 * InitializeAsync must finish before either is used. DisposeAsync stops the proxy before the
 * remote service.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace AuthenticationProxy.Tests
{
    public class ProxyFixture : IAsyncLifetime
    {
        private WebApplication _remoteService = null!;

        public IHost Proxy { get; private set; } = null!;

        public HttpClient Client { get; private set; } = null!;

        public string RemoteServiceBaseAddress { get; private set; } = null!;

        public async Task InitializeAsync()
        {
            var root = AppContext.BaseDirectory;

            // Walks up from the test output folder until it finds a folder containing stubs. If no
            // such folder exists, GetDirectoryName reaches null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
            }

            // Puts the stubs folder first on this process's PATH, so it is searched first for
            // executables started by name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            _remoteService = RemoteService.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await _remoteService.StartAsync();
            // With port 0 the operating system picks the port, and Urls shows it only after
            // StartAsync; appending '/' makes it a base address.
            RemoteServiceBaseAddress = _remoteService.Urls.First() + "/";

            Proxy = Program.CreateHostBuilder(new[] { "--urls", "http://127.0.0.1:0" }).Build();
            await Proxy.StartAsync();

            var addresses = Proxy.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!;
            Client = new HttpClient { BaseAddress = new Uri(addresses.Addresses.First()) };
        }

        public async Task DisposeAsync()
        {
            await Proxy.StopAsync();
            await _remoteService.StopAsync();
        }
    }
}
