/*
 * Opens a URL in the system's default browser; UseShellExecute lets the operating system shell
 * handle the URL.
 */
using System.Diagnostics;
using AuthenticationProxy.Services;

namespace AuthenticationProxy.IO
{
    internal class DefaultWebBrowser : IWebBrowser
    {
        public void Open(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
