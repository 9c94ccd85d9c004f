/*
 * Finishes a sign-in from state, session_state and the full URL, returning a LoginResult, and
 * starts sign-out for a host URL.
 */
using System.Threading.Tasks;
using IdentityModel.OidcClient;

namespace AuthenticationProxy.Services
{
    public interface IAuthenticationCallback
    {
        Task<LoginResult> SignInAsync(string state, string sessionState, string data);

        Task SignOutAsync(string hostUrl);
    }
}
