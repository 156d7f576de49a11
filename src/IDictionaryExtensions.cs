/*
 * Lookup helpers that return a caller-supplied default, rather than throwing, when the key is
 * missing.
 */
using System.Collections.Generic;

namespace xcorebridge
{
    public static class IDictionaryExtensions
    {
        public static T GetOrDefault<T>(this IDictionary<string, object> dictionary, string key, T @default = default(T))
        {
            object value;
            if (!dictionary.TryGetValue(key, out value)) return @default;
            // A present value that is not a T makes this cast throw rather than return the
            // default.
            return (T)value;
        }

        public static T GetOrDefault<T>(this IDictionary<string, T> dictionary, string key, T @default = default(T))
        {
            T value;
            if (!dictionary.TryGetValue(key, out value)) return @default;
            return value;
        }
    }
}
