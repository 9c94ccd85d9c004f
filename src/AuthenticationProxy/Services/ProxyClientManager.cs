/*
 * Keeps one ProxyClient per client id in a concurrent dictionary for the manager's lifetime. The
 * first GetOrAdd for an id builds the client with its own HttpClient. Later calls with that id
 * return the same instance and ignore the address and auth flag they pass. A null auth flag falls
 * back to the configured UseWindowsAuthentication.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using AuthenticationProxy.Options;
using Microsoft.Extensions.Options;

namespace AuthenticationProxy.Services
{
    internal class ProxyClientManager : IProxyClientManager
    {
        private readonly IOptions<AuthenticationProxyOptions> _options;
        private readonly ConcurrentDictionary<string, ProxyClient> _clients = new ConcurrentDictionary<string, ProxyClient>();

        public ProxyClientManager(IOptions<AuthenticationProxyOptions> options)
        {
            _options = options;
        }

        public ProxyClient GetOrAdd(string clientId, string remoteServiceBaseAddress, bool? useWindowsAuthentication)
        {
            // When two threads add the same id at once, both may run CreateClient, but
            // ConcurrentDictionary stores only one result and hands it to every caller.
            return _clients.GetOrAdd(clientId, id => CreateClient(id, remoteServiceBaseAddress, useWindowsAuthentication ?? _options.Value.UseWindowsAuthentication));
        }

        public ProxyClient? GetOrDefault(string clientId)
        {
            return _clients.TryGetValue(clientId, out var proxyClient) ? proxyClient : null;
        }

        private static ProxyClient CreateClient(string clientId, string remoteServiceBaseAddress, bool useWindowsAuthentication)
        {
            var handler = new HttpClientHandler { UseDefaultCredentials = useWindowsAuthentication };

            var proxyOptions = new ProxyOptions
            {
                HttpClient = new HttpClient(handler),
                RemoteServiceBaseAddress = remoteServiceBaseAddress,
                UseWindowsAuthentication = useWindowsAuthentication,
            };

            return new ProxyClient { ClientId = clientId, ProxyOptions = proxyOptions };
        }
    }
}
