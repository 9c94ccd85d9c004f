/*
 * Authenticates a request context for a host URL, with or without Windows authentication, and
 * reports success as a bool.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace AuthenticationProxy.Services
{
    public interface IAuthenticator
    {
        Task<bool> AuthenticateAsync(HttpContext httpContext, string hostUrl, bool useWindowsAuthentication);
    }
}
