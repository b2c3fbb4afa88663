// Stands in for the maker's transport library: the pool of reusable messages.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Alsaren.IUS.Common.Network.Transfer
{
    public static class MessagePool
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<Type, Stack<Message>> _pools = new Dictionary<Type, Stack<Message>>();
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> _settableProperties = new ConcurrentDictionary<Type, PropertyInfo[]>();
        private static IMessagePoolConfig _config;

        public static void Initialize(IMessagePoolConfig config)
        {
            lock (_lock)
            {
                _config = config;
                _pools.Clear();
            }
        }

        public static T GetMessage<T>() where T : Message, new()
        {
            Message pooled = null;
            lock (_lock)
            {
                if (_pools.TryGetValue(typeof(T), out var stack) && stack.Count > 0)
                {
                    pooled = stack.Pop();
                    pooled.InPool = false;
                }
            }

            if (pooled == null)
            {
                return new T();
            }

            ResetProperties(pooled, new T());
            return (T)pooled;
        }

        internal static void Return(Message message)
        {
            lock (_lock)
            {
                var config = _config;
                if (config == null || !config.Enabled || message.InPool)
                {
                    return;
                }

                var type = message.GetType();
                var capacity = GetCapacity(config, type);
                if (!_pools.TryGetValue(type, out var stack))
                {
                    stack = new Stack<Message>();
                    _pools[type] = stack;
                }

                if (stack.Count < capacity)
                {
                    message.InPool = true;
                    stack.Push(message);
                }
            }
        }

        private static int GetCapacity(IMessagePoolConfig config, Type type)
        {
            var custom = config.CustomMessageCountDictionary;
            if (custom != null)
            {
                if (custom.TryGetValue(type.Name, out var count))
                {
                    return count;
                }

                if (type.FullName != null && custom.TryGetValue(type.FullName, out count))
                {
                    return count;
                }
            }

            return config.MaximumNumberOfMessages;
        }

        private static void ResetProperties(Message pooled, Message fresh)
        {
            var properties = _settableProperties.GetOrAdd(pooled.GetType(), type => type
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0)
                .ToArray());
            foreach (var property in properties)
            {
                property.SetValue(pooled, property.GetValue(fresh));
            }
        }
    }
}
