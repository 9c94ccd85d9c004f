/*
 * Appends the suffix only when it is missing, so "a" becomes "a/" and "a/" stays as it is.
 */
namespace AuthenticationProxy.Extensions
{
    internal static class StringExtensions
    {
        public static string EnsureEndsWith(this string value, string suffix)
        {
            return value.EndsWith(suffix) ? value : value + suffix;
        }
    }
}
