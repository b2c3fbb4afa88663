// Stands in for the maker's transport library: the registered message tags; a tag that is not registered cannot be decoded.
using System;
using System.Collections.Concurrent;

namespace Alsaren.IUS.Common.Network.Transfer
{
    public static class MessageTags
    {
        private static readonly ConcurrentDictionary<string, Type> _types = new ConcurrentDictionary<string, Type>();

        public static void Register(params Type[] types)
        {
            foreach (var type in types)
            {
                _types[GetTag(type)] = type;
            }
        }

        public static string GetTag(Type type)
        {
            return type.FullName;
        }

        public static Type Find(string tag)
        {
            return tag != null && _types.TryGetValue(tag, out var type) ? type : null;
        }
    }
}
