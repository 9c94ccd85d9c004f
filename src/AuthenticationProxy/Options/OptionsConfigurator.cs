/*
 * Runs after AuthenticationProxyOptions are bound and fills in unset values. A null or empty
 * ProxyPath becomes "/proxy", and a SignInTimeOutSec of 0 or less becomes 60, so -5 gives 60 while
 * 30 stays 30.
 */
using Microsoft.Extensions.Options;

namespace AuthenticationProxy.Options
{
    internal class OptionsConfigurator : IPostConfigureOptions<AuthenticationProxyOptions>
    {
        public void PostConfigure(string? name, AuthenticationProxyOptions options)
        {
            if (string.IsNullOrEmpty(options.ProxyPath))
            {
                options.ProxyPath = "/proxy";
            }

            if (options.SignInTimeOutSec <= 0)
            {
                options.SignInTimeOutSec = 60;
            }
        }
    }
}
