/*
 * Tests client registration through the request extension GetProxyClientOrThrow. A query with
 * izclient and izserver registers a client, and a later query with izclient alone returns the same
 * instance. An unknown id with no server throws. The manager's configured default has Windows
 * authentication on.
 */
using System.Collections.Generic;
using AuthenticationProxy.Options;
using AuthenticationProxy.Services;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace AuthenticationProxy.Tests
{
    public class ProxyClientManagerTests
    {
        private readonly ProxyClientManager _manager = new ProxyClientManager(
            Microsoft.Extensions.Options.Options.Create(new AuthenticationProxyOptions { UseWindowsAuthentication = true }));

        private ProxyClient GetProxyClient(string query)
        {
            var context = new DefaultHttpContext();
            context.Request.QueryString = new QueryString(query);

            return context.Request.GetProxyClientOrThrow(_manager);
        }

        [Fact]
        public void RegistersClientsAndFindsThemByIdAlone()
        {
            var windows = GetProxyClient("?izclient=a&izserver=http://remote-a/&izauth=Windows");
            var oauth = GetProxyClient("?izclient=b&izserver=http://remote-b/&izauth=oauth");
            // This query gives no izauth, so the configured default of true applies.
            var byDefault = GetProxyClient("?izclient=c&izserver=http://remote-c/");

            Assert.Same(windows, GetProxyClient("?izclient=a"));
            Assert.Equal("http://remote-a/", windows.ProxyOptions.RemoteServiceBaseAddress);
            Assert.True(windows.ProxyOptions.UseWindowsAuthentication);
            // The test shows that izauth=oauth turns Windows authentication off and izauth=Windows
            // turns it on.
            Assert.False(oauth.ProxyOptions.UseWindowsAuthentication);
            Assert.True(byDefault.UseWindowsAuthentication);
            Assert.NotSame(windows.ProxyOptions.HttpClient, oauth.ProxyOptions.HttpClient);
        }

        [Fact]
        public void UnknownClientWithoutServerThrows()
        {
            var exception = Assert.Throws<KeyNotFoundException>(() => GetProxyClient("?izclient=unknown"));

            Assert.StartsWith("Unbekannter Proxy-Klient 'unknown'.", exception.Message);
        }
    }
}
