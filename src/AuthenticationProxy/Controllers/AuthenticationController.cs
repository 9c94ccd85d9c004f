/*
 * Handles the browser redirects at the end of sign-in and sign-out. The sign-in callback passes
 * state, session_state and the full request URL to IAuthenticationCallback and answers 400 with
 * the error if the login fails. Sign-out first resolves the calling proxy client from the request,
 * then starts sign-out for that client's remote address. Replies are short German texts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AuthenticationProxy.Extensions;
using AuthenticationProxy.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace AuthenticationProxy.Controllers
{
    public class AuthenticationController : ControllerBase
    {
        private readonly IAuthenticationCallback _authenticationCallback;
        private readonly IProxyClientManager _proxyClientManager;

        public AuthenticationController(IAuthenticationCallback authenticationCallback, IProxyClientManager proxyClientManager)
        {
            _authenticationCallback = authenticationCallback;
            _proxyClientManager = proxyClientManager;
        }

        [HttpGet("signin-callback")]
        public async Task<IActionResult> SignInCallbackAsync(string state, [FromQuery(Name = "session_state")] string sessionState)
        {
            try
            {
                // The full URL carries the whole redirect query, including the code, which the
                // callback needs besides state and session_state.
                var loginResult = await _authenticationCallback.SignInAsync(state, sessionState, Request.GetFullUrl());

                if (loginResult.IsError)
                {
                    return BadRequest(loginResult.Error);
                }

                return Ok("Die Anmeldung war erfolgreich. Dieses Fenster kann geschlossen werden.");
            }
            catch (KeyNotFoundException exception)
            {
                // A KeyNotFoundException from the sign-in, such as one for an unknown state,
                // becomes a 400 with its message; any other exception passes on.
                return BadRequest(exception.Message);
            }
        }

        [HttpGet("signout")]
        public async Task<IActionResult> SignOutAsync()
        {
            // Resolves the client from the izclient query value; this action does not catch the
            // exception thrown for a missing or unknown client.
            var proxyClient = Request.GetProxyClientOrThrow(_proxyClientManager);

            await _authenticationCallback.SignOutAsync(proxyClient.RemoteServiceBaseAddress.EnsureEndsWith("/"));

            return Ok("Die Abmeldung wurde gestartet.");
        }

        [HttpGet("signout-callback")]
        public IActionResult SignOutCallback()
        {
            return Ok("Die Abmeldung war erfolgreich. Dieses Fenster kann geschlossen werden.");
        }
    }
}
