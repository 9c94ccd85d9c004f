/*
 * Resolves the proxy client for an incoming request and authenticates against that client's remote
 * service. It then forwards the request through InternalProxy, either under Windows impersonation
 * or with the bearer token the authenticator added to the request headers. PathBase is cleared for
 * the whole call and restored in the finally block, so later code sees the original value. Lookup
 * failures answer 400 and HTTP client failures answer 500, each with the exception message as
 * body. Other exceptions propagate after PathBase is restored.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using AuthenticationProxy.Extensions;
using AuthenticationProxy.Options;
using AuthenticationProxy.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AuthenticationProxy.Proxy
{
    public class CustomProxyMiddleware : IMiddleware
    {
        private readonly PrincipalSource _principalSource;
        private readonly ILogger<CustomProxyMiddleware> _log;
        private readonly IAuthenticator _authenticator;
        private readonly IProxyClientManager _proxyClientManager;

        public CustomProxyMiddleware(
            PrincipalSource principalSource,
            ILogger<CustomProxyMiddleware> log,
            IAuthenticator authenticator,
            IProxyClientManager proxyClientManager
        )
        {
            _principalSource = principalSource;
            _log = log;
            _authenticator = authenticator;
            _proxyClientManager = proxyClientManager;
        }

        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            var pathBase = context.Request.PathBase;

            // InternalProxy prepends PathBase to the forwarded path, so emptying it here keeps the
            // local mount path out of the remote URI.
            context.Request.PathBase = PathString.Empty;

            try
            {
                try
                {
                    var proxyClient = context.Request.GetProxyClientOrThrow(_proxyClientManager);
                    var clientId = proxyClient.ClientId;
                    var remoteServiceBaseAddress = proxyClient.RemoteServiceBaseAddress.EnsureEndsWith("/");
                    var baseUri = new Uri(remoteServiceBaseAddress, UriKind.Absolute);
                    var path = context.Request.Path.Value.TrimStart('/');
                    var requestPath = new Uri(baseUri, path).AbsoluteUri;

                    _log.LogInformation("{clientId}->{requestPath}", clientId, requestPath);

                    var authenticated = await _authenticator.AuthenticateAsync(
                        context,
                        remoteServiceBaseAddress,
                        proxyClient.UseWindowsAuthentication
                    );

                    // When authentication fails nothing is forwarded, the response keeps whatever
                    // status it already has, and the success check below still runs.
                    if (authenticated)
                    {
                        await InvokeCoreAsync(context, proxyClient.ProxyOptions);
                    }

                    var response = context.Response;

                    _log.LogDebug("{clientId}<-{requestPath}", clientId, requestPath);

                    if (!response.IsSuccess())
                    {
                        _log.LogError("{statusCode}: {requestPath}", response.StatusCode, requestPath);
                    }
                }
                catch (KeyNotFoundException exception)
                {
                    // A missing key from any step above becomes a 400 response carrying the
                    // exception message.
                    _log.LogError(exception.Message);

                    context.Response.StatusCode = StatusCodes.Status400BadRequest;

                    await context.Response.WriteAsync(exception.Message);

                    return;
                }
                catch (HttpRequestException exception)
                {
                    // Failures of the outgoing HTTP call become a 500 response with the message as
                    // body.
                    _log.LogError(exception.Message);

                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;

                    await context.Response.WriteAsync(exception.Message);

                    return;
                }
            }
            finally
            {
                context.Request.PathBase = pathBase;
            }
        }

        private Task InvokeCoreAsync(HttpContext context, ProxyOptions proxyOptions)
        {
            return proxyOptions.UseWindowsAuthentication
                ? InvokeUsingWindowsAuthenticationAsync(context, proxyOptions)
                : InvokeOAuthAsync(context, proxyOptions);
        }

        private Task InvokeUsingWindowsAuthenticationAsync(HttpContext context, ProxyOptions proxyOptions)
        {
            // Uses the principal captured when PrincipalSource was created; if it is not a
            // WindowsIdentity, a null token is handed to RunImpersonated.
            var identity = _principalSource.Principal?.Identity as WindowsIdentity;

            return WindowsIdentity.RunImpersonated(
                identity?.AccessToken,
                () =>
                {
                    // InternalProxy is resolved and invoked inside the impersonated delegate, so
                    // the forwarding call is started under that identity.
                    var proxy = context.RequestServices.GetService<InternalProxy>();

                    return proxy.Invoke(context, proxyOptions);
                }
            );
        }

        private Task InvokeOAuthAsync(HttpContext context, ProxyOptions proxyOptions)
        {
            var proxy = context.RequestServices.GetService<InternalProxy>();

            return proxy.Invoke(context, proxyOptions);
        }
    }
}
