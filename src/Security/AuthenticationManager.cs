/*
 * Authenticates proxy calls per remote host, either by accepting the captured Windows identity or
 * through an OpenID Connect authorization code login in a web browser. AuthenticateAsync prepares
 * a login, stores its context under the state key, opens the browser and waits. SignInAsync, given
 * the state returned to the redirect URI, takes that context and stores the login result on it.
 * The context is cached per host with a five-minute sliding expiration, and its access token is
 * added as a Bearer Authorization header. SignOutAsync removes the host entry and opens the
 * provider's logout page.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using AuthenticationProxy.Options;
using AuthenticationProxy.Proxy;
using AuthenticationProxy.Services;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace AuthenticationProxy.Security
{
    internal class AuthenticationManager : IAuthenticationCallback, IAuthenticator
    {
        private readonly IOptions<AuthenticationProxyOptions> _options;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IMemoryCache _memoryCache;
        private readonly IWebBrowser _webBrowser;
        private readonly ILogger<AuthenticationManager> _log;
        private readonly PrincipalSource _principalSource;
        private readonly IProxyClientManager _proxyClientManager;

        public AuthenticationManager(
            IOptions<AuthenticationProxyOptions> options,
            IHttpContextAccessor httpContextAccessor,
            IMemoryCache memoryCache,
            IWebBrowser webBrowser,
            ILogger<AuthenticationManager> log,
            PrincipalSource principalSource,
            IProxyClientManager proxyClientManager
        )
        {
            _options = options;
            _httpContextAccessor = httpContextAccessor;
            _memoryCache = memoryCache;
            _webBrowser = webBrowser;
            _log = log;
            _principalSource = principalSource;
            _proxyClientManager = proxyClientManager;
        }

        /// <summary>
        /// Prefixes keep host entries and pending-state entries apart in the shared memory cache,
        /// as "HostUrl-{url}" and "State-{state}".
        /// </summary>
        public static class CacheKeys
        {
            public static string GetHostUrlKey(string hostUrl)
            {
                return $"HostUrl-{hostUrl}";
            }

            public static string GetStateKey(string state)
            {
                return $"State-{state}";
            }
        }

        private async Task<AuthenticationContext> PrepareLoginAsync(string remoteServiceBaseAddress)
        {
            var oidcClient = CreateOidcClient(remoteServiceBaseAddress);
            var state = await oidcClient.PrepareLoginAsync();

            return new AuthenticationContext { AuthorizeState = state, OidcClient = oidcClient };
        }

        private Task LoginAsync(AuthenticationContext authenticationContext)
        {
            var signInTimeOut = TimeSpan.FromSeconds(_options.Value.SignInTimeOutSec);
            var key = CacheKeys.GetStateKey(authenticationContext.AuthorizeState.State);

            _log.LogDebug("Speichern Authentifizierungskontext für Status '{state}'.", authenticationContext.AuthorizeState.State);

            // The pending entry outlives the wait by one second, so a callback arriving at the
            // very end still finds it; with SignInTimeOutSec 60 it expires after 61 seconds.
            _memoryCache.Set(key, authenticationContext, signInTimeOut.Add(TimeSpan.FromSeconds(1)));

            _log.LogDebug("Öffnen Web-Browser auf '{url}'.", authenticationContext.AuthorizeState.StartUrl);

            _webBrowser.Open(authenticationContext.AuthorizeState.StartUrl);

            _log.LogDebug("Warten {timeOut} auf die Rückmeldung des Authorisierung-Servers.", signInTimeOut);

            return authenticationContext.WaitForSignInCallbackAsync(signInTimeOut);
        }

        private OidcClient CreateOidcClient(string remoteServiceBaseAddress)
        {
            // Needs a current HTTP request, because the redirect addresses are built from its
            // proxy path; an address ending in "/proxy/" is trimmed and yields
            // ".../proxy/signin-callback".
            var proxyPathAddress = _httpContextAccessor.HttpContext!.Request.GetPathUrl(_options.Value.ProxyPath);

            var options = new OidcClientOptions
            {
                Authority = remoteServiceBaseAddress,
                Policy = new Policy
                {
                    Discovery = new DiscoveryPolicy { RequireHttps = false },
                },
                ClientId = "<client-id>",
                ClientSecret = "<client-secret>",
                RedirectUri = $"{proxyPathAddress.TrimEnd('/')}/signin-callback",
                PostLogoutRedirectUri = $"{proxyPathAddress.TrimEnd('/')}/signout-callback",
                Flow = OidcClientOptions.AuthenticationFlow.AuthorizationCode,
                Scope = "openid profile rennonor"
            };

            return new OidcClient(options);
        }

        public async Task<LoginResult> SignInAsync(string state, string sessionState, string data)
        {
            var key = CacheKeys.GetStateKey(state);
            // GetAndRemove makes each state usable once; a repeated, unknown or expired state
            // throws KeyNotFoundException.
            var context = _memoryCache.GetAndRemove<AuthenticationContext>(key);

            if (context == null)
            {
                throw new KeyNotFoundException($"Unbekannter Status '{state}'.");
            }

            _log.LogInformation("Anmeldung...");
            _log.LogDebug(data);

            var loginResult = await context.OidcClient.ProcessResponseAsync(data, context.AuthorizeState);

            // The context is the same cached instance that LoginAsync holds, so the result stored
            // here is what the waiting request then inspects.
            context.SetLoginResult(loginResult);

            return loginResult;
        }

        public async Task SignOutAsync(string hostUrl)
        {
            _log.LogInformation("Abmeldung...");

            var key = CacheKeys.GetHostUrlKey(hostUrl);
            // Removing the host entry makes the next request for this host start a new login; if
            // none is cached, nothing is signed out.
            var context = _memoryCache.GetAndRemove<AuthenticationContext>(key);

            if (context == null)
            {
                return;
            }

            var request = new LogoutRequest
            {
                BrowserDisplayMode = DisplayMode.Visible,
                IdTokenHint = context.LoginResult!.IdentityToken,
            };

            var logoutUrl = await context.OidcClient.PrepareLogoutAsync(request);

            _log.LogDebug("Öffnen Web-Browser auf '{url}'.", logoutUrl);

            _webBrowser.Open(logoutUrl);
        }

        public async Task<bool> AuthenticateAsync(HttpContext httpContext, string hostUrl, bool useWindowsAuthentication)
        {
            if (useWindowsAuthentication)
            {
                var user = (_principalSource.Principal?.Identity as WindowsIdentity)?.Name ?? "nobody";

                _log.LogDebug("Verbindung mit '{hostUrl}' mit Windows-Authentifizierung als '{user}'.", hostUrl, user);

                return true;
            }

            var key = CacheKeys.GetHostUrlKey(hostUrl);

            _log.LogDebug("Suchen nach Authentifizierungskontext für '{url}'.", hostUrl);

            // The factory runs only when no context is cached for the host, and then holds this
            // request until the browser sign-in finishes or the wait times out.
            var context = await _memoryCache.GetOrCreateAsync(key, async entry =>
            {
                _log.LogDebug("Erstellen von Authentifizierungskontext für '{url}'.", hostUrl);

                var authContext = await PrepareLoginAsync(hostUrl);

                await LoginAsync(authContext);

                if (!authContext.IsAuthenticated)
                {
                    _log.LogError("Fehler bei der Erstellung von Authentifizierungskontext für '{url}'.", hostUrl);

                    if (authContext.LoginResult?.IsError ?? false)
                    {
                        _log.LogError(authContext.LoginResult.Error);
                    }

                    // GetOrCreateAsync still stores this failed context, which is why the checks
                    // below remove the key.
                    return authContext;
                }

                entry.Value = authContext;
                // A successful login stays cached as long as requests for the host keep arriving
                // at least every five minutes.
                entry.SetAbsoluteExpiration(DateTimeOffset.MaxValue);
                entry.SetSlidingExpiration(TimeSpan.FromMinutes(5));

                return authContext;
            });

            var loginResult = context.LoginResult;

            // No login result means no callback arrived within the timeout; removing the key makes
            // the next request open the browser again.
            if (loginResult == null)
            {
                _log.LogInformation("Timeout bei der Authentifizierung. Bitte noch ein Mal versuchen.");

                _memoryCache.Remove(key);

                return false;
            }

            if (!context.IsAuthenticated)
            {
                _log.LogError($"Nicht authentifiziert. Wiederholt sich der Fehler, so entfernen Sie Cookie für die Webseite '{hostUrl}' aus dem Web-Browser.");

                _memoryCache.Remove(key);

                return false;
            }

            _log.LogDebug("Hinzufügen von Access-Token.");

            // The token goes onto the incoming request so that InternalProxy forwards it with the
            // other request headers.
            httpContext.Request.Headers.Add("Authorization", $"Bearer {loginResult.AccessToken}");

            return true;
        }
    }
}
