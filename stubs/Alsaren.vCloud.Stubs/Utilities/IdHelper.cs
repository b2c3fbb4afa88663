// Stands in for the maker's utility library: new unique ids.
using System;

namespace Alsaren.IUS.Common.Utilities
{
    public static class IdHelper
    {
        public static T Generate<T>()
        {
            if (typeof(T) == typeof(string))
            {
                return (T)(object)Guid.NewGuid().ToString("N");
            }
            throw new NotSupportedException($"Can not generate an id of type {typeof(T)}.");
        }
    }
}
