/*
 * Runs end-to-end tests that send requests through the running proxy to the stub remote service,
 * which echoes the method, the path with its query and the body. They cover forwarding after an
 * OAuth sign-in, dropping and renewing the cached login on sign-out, and 400 answers with German
 * messages. All tests share one ProxyFixture, so each test uses its own client id to keep the
 * registered clients apart.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using AuthenticationManager = AuthenticationProxy.Security.AuthenticationManager;

namespace AuthenticationProxy.Tests
{
    public class ProxyTests : IClassFixture<ProxyFixture>
    {
        private readonly ProxyFixture _fixture;

        public ProxyTests(ProxyFixture fixture)
        {
            _fixture = fixture;
        }

        private object? CachedLogin()
        {
            var cache = _fixture.Proxy.Services.GetRequiredService<IMemoryCache>();

            // Reads the login the proxy cached under the remote service address, or null when none
            // is stored.
            return cache.Get(AuthenticationManager.CacheKeys.GetHostUrlKey(_fixture.RemoteServiceBaseAddress));
        }

        [Fact]
        public async Task OAuthRequestsAreSignedInAndForwarded()
        {
            var first = await _fixture.Client.GetStringAsync($"/proxy/api/werte?x=1&izclient=oauth&izserver={_fixture.RemoteServiceBaseAddress}&izauth=oauth");
            var post = await _fixture.Client.PostAsync("/proxy/api/werte?izclient=oauth", new StringContent("{\"wert\":42}"));

            // The /proxy prefix and the iz query values are removed before forwarding, so only x=1
            // arrives. The POST names izclient alone and reuses the client the GET registered.
            Assert.Equal("GET /api/werte?x=1\n", first);
            Assert.Equal("POST /api/werte\n{\"wert\":42}", await post.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SignOutDropsTheLoginAndTheNextRequestSignsInAgain()
        {
            await _fixture.Client.GetStringAsync($"/proxy/api?izclient=signout&izserver={_fixture.RemoteServiceBaseAddress}&izauth=oauth");
            var login = CachedLogin();

            var signOut = await _fixture.Client.GetAsync("/proxy/signout?izclient=signout");

            Assert.Equal(HttpStatusCode.OK, signOut.StatusCode);
            Assert.Null(CachedLogin());
            Assert.Equal("GET /api\n", await _fixture.Client.GetStringAsync("/proxy/api?izclient=signout"));
            Assert.NotNull(CachedLogin());
            // NotSame shows that a fresh sign-in stored a new login rather than the old one coming
            // back.
            Assert.NotSame(login, CachedLogin());
        }

        [Theory]
        [InlineData("/proxy/signin-callback?code=c&state=unbekannt", "Unbekannter Status 'unbekannt'.")]
        [InlineData("/proxy/api", "Client ID wurde nicht definiert. Bitte den Query-Parameter 'izclient' eingeben.")]
        [InlineData("/proxy/api?izclient=unbekannt", "Unbekannter Proxy-Klient 'unbekannt'.")]
        public async Task BadRequestsAnswer400WithTheirMessage(string url, string message)
        {
            var response = await _fixture.Client.GetAsync(url);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.StartsWith(message, await response.Content.ReadAsStringAsync());
        }
    }
}
