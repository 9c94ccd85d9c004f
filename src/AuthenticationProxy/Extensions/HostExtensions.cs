/*
 * Logs which authentication the proxy is configured for once the host is built. With Windows
 * authentication it includes the name of the principal held by PrincipalSource; otherwise it logs
 * an OAuth notice. It then logs the whole options object at debug level as a destructured
 * structure. The same host is returned so the call fits into the build chain.
 */
using AuthenticationProxy;
using AuthenticationProxy.Options;
using AuthenticationProxy.Proxy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Microsoft.Extensions.Hosting
{
    internal static class HostExtensions
    {
        public static IHost LogStartParameters(this IHost host)
        {
            var logger = host.Services.GetRequiredService<ILogger<Program>>();

            var principalSource = host.Services.GetRequiredService<PrincipalSource>();

            var options = host.Services.GetRequiredService<IOptions<AuthenticationProxyOptions>>();

            if (options.Value.UseWindowsAuthentication)
            {
                logger.LogInformation("Vorgegeben wird Windows Authentifizierung für '{user}'.", principalSource.Principal?.Identity?.Name);
            }
            else
            {
                logger.LogInformation("Vorgegeben wird OAuth-Authentifizierung.");
            }

            logger.LogDebug("AuthenticationProxyOptions: {@options}", options.Value);

            return host;
        }
    }
}
