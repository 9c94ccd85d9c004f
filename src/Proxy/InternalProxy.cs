/*
 * Forwards one incoming ASP.NET Core request to a remote service through the HttpClient in
 * ProxyOptions and streams the remote response back. Invoke builds the outgoing message in a fixed
 * order: the body for methods that may carry one, then headers, then a Host header for the remote
 * address. It then sets the target URI with known proxy query keys removed, and the method. After
 * sending, it copies the status, response and content headers, drops transfer-encoding and copies
 * the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AuthenticationProxy.Extensions;
using AuthenticationProxy.Options;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace AuthenticationProxy.Proxy
{
    internal class InternalProxy
    {
        private readonly ILogger<InternalProxy> _log;
        /// <summary>
        /// Methods whose request body is never forwarded; HasContent compares them ignoring case,
        /// and every other method, including POST, PUT, PATCH and OPTIONS, gets the body streamed.
        /// </summary>
        private static readonly string[] ContentlessMethods = new[] { "GET", "HEAD", "DELETE", "TRACE" };

        public InternalProxy(ILogger<InternalProxy> log)
        {
            _log = log;
        }

        public async Task Invoke(HttpContext context, ProxyOptions options)
        {
            var client = options.HttpClient;
            var remoteServiceBaseAddress = new Uri(options.RemoteServiceBaseAddress, UriKind.Absolute);
            var requestMessage = new HttpRequestMessage();

            // Push content for PUT/POST
            if (HasContent(context))
            {
                _log.LogInformation("Kopieren Content...");
                // Content must exist before headers are copied, because CopyRequestHeader falls
                // back to content headers such as Content-Type and drops them when there is no
                // content.
                requestMessage.Content = new StreamContent(context.Request.Body);
            }

            _log.LogInformation("Kopieren Headers...");

            // Push headers from source to target
            foreach (var sourceHeader in context.Request.Headers)
            {
                CopyRequestHeader(sourceHeader, requestMessage);
            }

            requestMessage.Headers.Host = $"{remoteServiceBaseAddress.Host}:{remoteServiceBaseAddress.Port}";

            _log.LogInformation("Remote Host : '{host}'.", requestMessage.Headers.Host);

            // Calculate new URI
            var request = context.Request;
            var basePath = remoteServiceBaseAddress.AbsoluteUri.EnsureEndsWith("/");
            var baseUri = new Uri(basePath, UriKind.Absolute);
            var query = FilterQuery(request.Query);
            // Example: path "/orders" with filtered query "?id=5" becomes "orders?id=5", which is
            // resolved against the slash-terminated base.
            var path = $"{request.PathBase}{request.Path}{query}".TrimStart('/');
            requestMessage.RequestUri = new Uri(baseUri, path);

            _log.LogInformation("Request URI: '{uri}'.", requestMessage.RequestUri);

            // Set method
            requestMessage.Method = new HttpMethod(context.Request.Method);

            // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
            // buffered. Aborting the incoming request cancels the send, and the remote response is
            // disposed after its body is copied.
            using (
                var responseMessage = await client.SendAsync(
                    requestMessage,
                    HttpCompletionOption.ResponseHeadersRead,
                    context.RequestAborted
                ))
            {
                // Update response code
                context.Response.StatusCode = (int)responseMessage.StatusCode;

                _log.LogInformation("Response code: {code}.", context.Response.StatusCode);

                foreach (var header in responseMessage.Headers)
                {
                    CopyResponseHeader(header, context.Response);
                }

                // Content-Type, Content-Length and similar headers belong to the content rather
                // than the response headers, so both collections are copied.
                foreach (var header in responseMessage.Content.Headers)
                {
                    CopyResponseHeader(header, context.Response);
                }

                // SendAsync removes chunking from response. This removes the header so it doesn't
                // expect a chunked response.
                RemoveHeader("transfer-encoding", context.Response.Headers);

                await responseMessage.Content.CopyToAsync(context.Response.Body);
            }
        }

        /// <summary>
        /// Drops every query parameter whose name matches one of
        /// HttpRequestExtensions.QueryKeys.KnownKeys, ignoring case, and rebuilds the query string
        /// from the rest.
        /// </summary>
        private QueryString FilterQuery(IQueryCollection query)
        {
            var filtered = new Dictionary<string, StringValues>();

            foreach (var item in query)
            {
                if (!HttpRequestExtensions.QueryKeys.KnownKeys.Contains(item.Key, StringComparer.OrdinalIgnoreCase))
                {
                    filtered.Add(item.Key, item.Value);
                }
            }

            return QueryString.Create(filtered);
        }

        private void CopyRequestHeader(KeyValuePair<string, StringValues> sourceHeader, HttpRequestMessage targetRequest)
        {
            var key = sourceHeader.Key;
            var values = sourceHeader.Value.ToArray();

            _log.LogDebug("Kopieren Request-Header '{key}' mit {count} Wert(en)...", key, values.Length);

            // Headers that the request header collection rejects, typically content headers, are
            // retried on the content; with no content they are dropped.
            if (targetRequest.Headers.TryAddWithoutValidation(key, values))
            {
                _log.LogDebug("Request-Header {key} wurde kopiert.", key);

                return;
            }

            var content = targetRequest.Content;

            if (content == null)
            {
                _log.LogDebug("Kein Content vorhanden.");

                return;
            }

            if (content.Headers.TryAddWithoutValidation(key, values))
            {
                _log.LogDebug("Request-Header {key} wurde zu Content kopiert.", key);
            }
        }

        private void CopyResponseHeader(KeyValuePair<string, IEnumerable<string>> sourceHeader, HttpResponse targetResponse)
        {
            var key = sourceHeader.Key;
            var values = sourceHeader.Value.ToArray();

            _log.LogDebug("Kopieren Response-Header '{key}' mit {count} Wert(en)...", key, values.Length);

            // The indexer replaces any earlier value, so a key present in both response and
            // content headers ends with the content value.
            targetResponse.Headers[sourceHeader.Key] = new StringValues(values);
        }

        private void RemoveHeader(string key, IHeaderDictionary headers)
        {
            if (headers.Remove(key))
            {
                _log.LogDebug("Response-Header '{key}' wurde entfernt.", key);
            }
        }

        private bool HasContent(HttpContext context)
        {
            // True only when the method equals none of ContentlessMethods; "get" and "GET" both
            // count as contentless.
            return ContentlessMethods.All(
                m => !string.Equals(
                    m,
                    context.Request.Method,
                    StringComparison.OrdinalIgnoreCase
                )
            );
        }
    }
}
