/*
 * Treats any status below 400, including 1xx and 3xx redirects, as success.
 */
namespace Microsoft.AspNetCore.Http
{
    internal static class HttpResponseExtensions
    {
        public static bool IsSuccess(this HttpResponse response)
        {
            return response.StatusCode < StatusCodes.Status400BadRequest;
        }
    }
}
