/*
 * Pairs a client id with its ProxyOptions; RemoteServiceBaseAddress and UseWindowsAuthentication
 * read through to those options, so ProxyOptions must be set before either is read.
 */
using AuthenticationProxy.Options;

namespace AuthenticationProxy.Services
{
    public class ProxyClient
    {
        public string ClientId { get; set; } = null!;

        public string RemoteServiceBaseAddress => ProxyOptions.RemoteServiceBaseAddress;

        public bool UseWindowsAuthentication => ProxyOptions.UseWindowsAuthentication;

        public ProxyOptions ProxyOptions { get; set; } = null!;
    }
}
