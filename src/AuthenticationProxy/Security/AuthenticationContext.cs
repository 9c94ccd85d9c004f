/*
 * Holds the state of one OIDC sign-in: the client and authorize state used to start it, and the
 * login result delivered later. A waiter calls WaitForSignInCallbackAsync while the callback path
 * calls SetLoginResult, which ends the wait.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.OidcClient;

namespace AuthenticationProxy.Security
{
    internal class AuthenticationContext
    {
        private readonly TaskCompletionSource<bool> _taskCompletionSource;

        public AuthenticationContext()
        {
            _taskCompletionSource = new TaskCompletionSource<bool>();
        }

        public bool IsAuthenticated => LoginResult?.AccessToken != null;

        public AuthorizeState AuthorizeState { get; set; }

        internal OidcClient OidcClient { get; set; }

        internal LoginResult LoginResult { get; private set; }

        public Task WaitForSignInCallbackAsync(TimeSpan timeOut)
        {
            // Completes on either timeout or callback without saying which; IsAuthenticated
            // distinguishes the two afterwards.
            return Task.WhenAny(Task.Delay(timeOut), _taskCompletionSource.Task);
        }

        internal void SetLoginResult(LoginResult loginResult)
        {
            LoginResult = loginResult;
            // SetResult throws if called a second time, because the task can complete only once.
            _taskCompletionSource.SetResult(true);
        }
    }
}
