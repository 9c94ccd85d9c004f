/*
 * Opens a URL in a browser; DefaultWebBrowser does this through the system shell.
 */
namespace AuthenticationProxy.Services
{
    internal interface IWebBrowser
    {
        void Open(string url);
    }
}
