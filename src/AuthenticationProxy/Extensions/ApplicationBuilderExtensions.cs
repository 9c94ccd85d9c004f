/*
 * Adds CustomProxyMiddleware to the pipeline; only middleware registered before the UseProxy call
 * sees a request before the proxy does.
 */
using AuthenticationProxy.Proxy;
using Microsoft.AspNetCore.Builder;

namespace AuthenticationProxy.Extensions
{
    internal static class ApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseProxy(this IApplicationBuilder app)
        {
            return app.UseMiddleware<CustomProxyMiddleware>();
        }
    }
}
