/*
 * Captures the thread's current principal at construction; Initialize must run first so that on
 * Windows this principal is a WindowsPrincipal.
 */
using System;
using System.Security.Principal;
using System.Threading;

namespace AuthenticationProxy.Proxy
{
    public class PrincipalSource
    {
        public PrincipalSource()
        {
            Principal = Thread.CurrentPrincipal;
        }

        public IPrincipal? Principal { get; }

        public static void Initialize()
        {
            if (OperatingSystem.IsWindows())
                AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
        }
    }
}
