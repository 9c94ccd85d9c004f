/*
 * Holds settings for one proxy client: its HttpClient, the remote base address and whether the
 * handler sends default Windows credentials.
 */
using System.Net.Http;

namespace AuthenticationProxy.Options
{
    public class ProxyOptions
    {
        public HttpClient HttpClient { get; set; } = null!;

        public string RemoteServiceBaseAddress { get; set; } = null!;

        public bool UseWindowsAuthentication { get; set; }
    }
}
