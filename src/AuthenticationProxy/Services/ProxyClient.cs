using AuthenticationProxy.Options;

namespace AuthenticationProxy.Services
{
    public class ProxyClient
    {
        public string ClientId { get; set; } = null!;

        public string RemoteServiceBaseAddress { get; set; } = null!;

        public bool UseWindowsAuthentication { get; set; }

        public ProxyOptions ProxyOptions { get; set; } = null!;
    }
}
