/*
 * Reads the proxy's control parameters from the request query string and builds URLs from the
 * request's scheme and host. The client ID (izclient), the optional remote base address (izserver)
 * and the optional authentication mode (izauth) are each parsed separately. GetProxyClientOrThrow
 * combines them: with a server address it asks the client manager to get or add a client, and
 * without one it only looks up an existing one. A missing client ID and an unresolved client both
 * surface as KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AuthenticationProxy.Proxy;
using AuthenticationProxy.Services;
using Microsoft.Extensions.Primitives;

namespace Microsoft.AspNetCore.Http
{
    internal static class HttpRequestExtensions
    {
        public static class QueryKeys
        {
            public const string IzClient = "izclient";
            public const string IzServer = "izserver";
            public const string IzAuth = "izauth";

            public static readonly string[] KnownKeys = new[] { IzClient, IzServer, IzAuth };
        }

        public static class AuthenticationValues
        {
            public const string WindowsAuthentication = "windows";
            public const string OAuth = "oauth";
        }

        public static string GetHostUrl(this HttpRequest httpRequest)
        {
            ValidateRequest(httpRequest);

            return $"{httpRequest.Scheme}://{httpRequest.Host}";
        }

        public static string GetPathUrl(this HttpRequest httpRequest, string relativePath = "")
        {
            ValidateRequest(httpRequest);

            // relativePath is appended verbatim with no separator, and the default empty string
            // yields the same string as GetHostUrl.
            return $"{httpRequest.Scheme}://{httpRequest.Host}{relativePath}";
        }

        public static string GetFullUrl(this HttpRequest httpRequest)
        {
            ValidateRequest(httpRequest);

            // QueryString already carries its leading '?' when it is non-empty, so this rebuilds
            // the request URL including the izclient/izserver/izauth keys.
            return $"{httpRequest.Scheme}://{httpRequest.Host}{httpRequest.Path}{httpRequest.QueryString}";
        }

        public static ProxyClient GetProxyClientOrThrow(this HttpRequest httpRequest, IProxyClientManager proxyClientManager)
        {
            var clientId = httpRequest.ParseClientIdOrThrow();
            var remoteServiceBaseAddress = httpRequest.ParseRemoteServiceBaseAddress();
            var useWindowsAuthentication = httpRequest.ParseWindowsAuthentication();

            // Passing izserver registers or reuses a client under that address; without it the
            // client is found only if the manager already holds it.
            var proxyClient = remoteServiceBaseAddress != null
                ? proxyClientManager.GetOrAdd(clientId, remoteServiceBaseAddress, useWindowsAuthentication)
                : proxyClientManager.GetOrDefault(clientId);

            // For this reference type default is null, and the message names the izserver
            // parameter as the way to supply an address.
            if (proxyClient == default)
            {
                throw new KeyNotFoundException($"Unbekannter Proxy-Klient '{clientId}'. Bitte die Klient ID prüfen oder einen zusätzlichen Query-Parameter '{QueryKeys.IzServer}' eingeben.");
            }

            return proxyClient;
        }

        public static string ParseRemoteServiceBaseAddress(this HttpRequest httpRequest)
        {
            ValidateRequest(httpRequest);

            if (httpRequest.Query.TryGetValue(QueryKeys.IzServer, out var result))
            {
                // When the key repeats only the first value is used, e.g. ?izserver=a&izserver=b
                // gives a.
                return result.First();
            }
            else
            {
                return null;
            }
        }

        public static bool? ParseWindowsAuthentication(this HttpRequest httpRequest)
        {
            ValidateRequest(httpRequest);

            if (!httpRequest.Query.TryGetValue(QueryKeys.IzAuth, out var result))
            {
                return null;
            }

            var value = result.First();

            // Compares case-insensitively: 'Windows' gives true and 'OAuth' gives false. Any other
            // value, such as 'basic', gives null, the same result as an absent key.
            return StringComparer.OrdinalIgnoreCase.Equals(AuthenticationValues.WindowsAuthentication, value)
                ? true
                : StringComparer.OrdinalIgnoreCase.Equals(AuthenticationValues.OAuth, value)
                ? false
                : null;
        }

        public static string ParseClientId(this HttpRequest httpRequest)
        {
            ValidateRequest(httpRequest);

            if (httpRequest.Query.TryGetValue(QueryKeys.IzClient, out var result))
            {
                return result.First();
            }
            else
            {
                return null;
            }
        }

        public static string ParseClientIdOrThrow(this HttpRequest httpRequest)
        {
            var result = httpRequest.ParseClientId();

            // Only null is rejected, so an empty value such as ?izclient= is returned as an empty
            // string.
            if (result != null)
                return result;

            throw new KeyNotFoundException($"Client ID wurde nicht definiert. Bitte den Query-Parameter '{QueryKeys.IzClient}' eingeben.");
        }

        private static void ValidateRequest(HttpRequest httpRequest)
        {
            if (httpRequest == null)
                throw new ArgumentNullException(nameof(httpRequest));
        }
    }
}
