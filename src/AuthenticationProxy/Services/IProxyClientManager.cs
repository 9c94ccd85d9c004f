/*
 * Registers proxy clients by id and looks them up; GetOrDefault gives null for an id that was
 * never added.
 */
namespace AuthenticationProxy.Services
{
    public interface IProxyClientManager
    {
        ProxyClient GetOrAdd(string clientId, string remoteServiceBaseAddress, bool? useWindowsAuthentication);

        ProxyClient? GetOrDefault(string clientId);
    }
}
