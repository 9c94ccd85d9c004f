// Stand-in for the remote service behind AuthenticationProxy, not a real identity server. It is its own OpenID Connect
// authority (discovery, authorize, token, userinfo, end_session, JWKS) for a user who is already signed in: authorize
// issues a code at once. Every other path is the protected API: it needs a Bearer token that this service issued and
// echoes the method, the path with the query, and the body of what the proxy forwarded.
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RemoteService
{
    public class Program
    {
        private const string Subject = "benutzer";
        private const string KeyId = "stub-key";

        private static readonly RSA SigningKey = RSA.Create(2048);
        private static readonly ConcurrentDictionary<string, (string ClientId, string Nonce)> Codes = new();
        private static readonly ConcurrentDictionary<string, string> AccessTokens = new();

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.Create(args);

            app.MapGet("/.well-known/openid-configuration", Discovery);
            app.MapGet("/.well-known/jwks", Jwks);
            app.MapGet("/connect/authorize", Authorize);
            app.MapPost("/connect/token", TokenAsync);
            app.MapGet("/connect/userinfo", UserInfo);
            app.MapGet("/connect/endsession", EndSession);
            app.Map("/{**path}", EchoAsync);

            return app;
        }

        private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}/";

        private static string NewId() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

        private static string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

        private static IResult Discovery(HttpRequest request)
        {
            var baseUrl = BaseUrl(request);

            return Results.Json(new
            {
                issuer = baseUrl,
                authorization_endpoint = baseUrl + "connect/authorize",
                token_endpoint = baseUrl + "connect/token",
                userinfo_endpoint = baseUrl + "connect/userinfo",
                end_session_endpoint = baseUrl + "connect/endsession",
                jwks_uri = baseUrl + ".well-known/jwks",
            });
        }

        private static IResult Jwks()
        {
            var key = SigningKey.ExportParameters(false);

            return Results.Json(new
            {
                keys = new[]
                {
                    new { kty = "RSA", use = "sig", alg = "RS256", kid = KeyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) },
                },
            });
        }

        private static IResult Authorize(HttpRequest request)
        {
            var query = request.Query;
            var code = NewId();

            Codes[code] = (query["client_id"].ToString(), query["nonce"].ToString());

            var state = Uri.EscapeDataString(query["state"].ToString());

            return Results.Redirect($"{query["redirect_uri"]}?code={code}&state={state}&session_state={NewId()}");
        }

        private static async Task<IResult> TokenAsync(HttpRequest request)
        {
            var form = await request.ReadFormAsync();

            // The code is matched by its value alone. The token endpoint of an OpenID Connect
            // authority also checks that the code was issued to the calling client and that the
            // redirect URI matches; this stub checks neither.
            if (!Codes.TryRemove(form["code"].ToString(), out var grant))
            {
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            }

            var accessToken = NewId();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var content = Encode(new { alg = "RS256", typ = "JWT", kid = KeyId }) + "."
                + Encode(new { iss = BaseUrl(request), aud = grant.ClientId, sub = Subject, nonce = grant.Nonce, iat = now, exp = now + 3600 });
            var signature = SigningKey.SignData(Encoding.ASCII.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // Access tokens stay valid for as long as the process runs, although the response
            // announces 3600 seconds, and end_session revokes none of them.
            AccessTokens[accessToken] = Subject;

            return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = 3600, id_token = content + "." + Base64Url.EncodeToString(signature) });
        }

        private static IResult UserInfo(HttpRequest request)
        {
            return IsAuthorized(request) ? Results.Json(new { sub = Subject }) : Results.Unauthorized();
        }

        private static IResult EndSession(HttpRequest request)
        {
            var redirectUri = request.Query["post_logout_redirect_uri"].ToString();

            return redirectUri.Length > 0 ? Results.Redirect(redirectUri) : Results.Text("Abgemeldet.");
        }

        private static async Task<IResult> EchoAsync(HttpRequest request)
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }

            var body = await new StreamReader(request.Body).ReadToEndAsync();

            return Results.Text($"{request.Method} {request.Path}{request.QueryString}\n{body}");
        }

        private static bool IsAuthorized(HttpRequest request)
        {
            var authorization = request.Headers.Authorization.ToString();

            return authorization.StartsWith("Bearer ") && AccessTokens.ContainsKey(authorization.Substring("Bearer ".Length));
        }
    }
}
