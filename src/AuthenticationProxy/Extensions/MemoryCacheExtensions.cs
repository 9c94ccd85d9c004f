/*
 * Reads a cache entry and removes it unless it equals default(T). Synchronized locks on the
 * declaring type, so two calls through this method cannot both receive the same entry.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Runtime.CompilerServices;

namespace Microsoft.Extensions.Caching.Memory
{
    internal static class MemoryCacheExtensions
    {
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static T GetAndRemove<T>(this IMemoryCache memoryCache, object key)
        {
            var result = memoryCache.Get<T>(key);

            if (!object.Equals(result, default(T)))
            {
                memoryCache.Remove(key);
            }

            return result;
        }
    }
}
