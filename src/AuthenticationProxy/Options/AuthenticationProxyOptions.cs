/*
 * Holds settings for the proxy as a whole; OptionsConfigurator replaces an empty ProxyPath and a
 * non-positive SignInTimeOutSec.
 */
namespace AuthenticationProxy.Options
{
    public class AuthenticationProxyOptions
    {
        public string ProxyPath { get; set; } = string.Empty;

        public bool UseWindowsAuthentication { get; set; }

        public int SignInTimeOutSec { get; set; }
    }
}
