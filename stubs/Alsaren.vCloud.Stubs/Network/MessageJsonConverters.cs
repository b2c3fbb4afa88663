// Stands in for the maker's transport library: how buffers and nested messages are written in a message body.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alsaren.IUS.Common.Network.Transfer
{
    // A buffer travels as a base64 string and comes back as a ByteBuffer.
    internal class BufferJsonConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
        {
            return typeof(IBuffer).IsAssignableFrom(typeToConvert);
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            return (JsonConverter)Activator.CreateInstance(typeof(BufferJsonConverter<>).MakeGenericType(typeToConvert));
        }
    }

    internal class BufferJsonConverter<T> : JsonConverter<T> where T : class, IBuffer
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var buffer = new ByteBuffer(reader.GetBytesFromBase64()) as T;
            if (buffer == null)
            {
                throw new JsonException($"A buffer cannot be read as {typeToConvert.Name}.");
            }

            return buffer;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteBase64StringValue(value.GetBytes() ?? new byte[0]);
        }
    }

    // A message is an object of its public read-write properties. When its type is not the
    // declared one, "$tag" names it so it can be rebuilt.
    internal class MessageJsonConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
        {
            return typeof(Message).IsAssignableFrom(typeToConvert);
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            return (JsonConverter)Activator.CreateInstance(typeof(MessageJsonConverter<>).MakeGenericType(typeToConvert));
        }
    }

    internal class MessageJsonConverter<T> : JsonConverter<T> where T : Message
    {
        private const string TagProperty = "$tag";

        private static readonly ConcurrentDictionary<Type, List<PropertyInfo>> _properties = new ConcurrentDictionary<Type, List<PropertyInfo>>();

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException($"A {typeToConvert.Name} must be a JSON object.");
            }

            using (var document = JsonDocument.ParseValue(ref reader))
            {
                var root = document.RootElement;
                var type = typeToConvert;
                if (root.TryGetProperty(TagProperty, out var tagElement))
                {
                    var tagged = MessageTags.Find(tagElement.GetString());
                    if (tagged != null && typeToConvert.IsAssignableFrom(tagged))
                    {
                        type = tagged;
                    }
                }

                if (type.IsAbstract)
                {
                    throw new JsonException($"No concrete message type for {typeToConvert.Name}.");
                }

                var message = (Message)Activator.CreateInstance(type);
                var properties = GetProperties(type);
                foreach (var item in root.EnumerateObject())
                {
                    var property = properties.Find(p => string.Equals(p.Name, item.Name, StringComparison.OrdinalIgnoreCase));
                    if (property != null)
                    {
                        property.SetValue(message, item.Value.Deserialize(property.PropertyType, options));
                    }
                }

                return (T)message;
            }
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            var type = value.GetType();
            writer.WriteStartObject();
            if (type != typeof(T))
            {
                writer.WriteString(TagProperty, MessageTags.GetTag(type));
            }

            foreach (var property in GetProperties(type))
            {
                writer.WritePropertyName(property.Name);
                JsonSerializer.Serialize(writer, property.GetValue(value), property.PropertyType, options);
            }

            writer.WriteEndObject();
        }

        // Public read-write properties, the most derived one first when a name is hidden.
        private static List<PropertyInfo> GetProperties(Type type)
        {
            return _properties.GetOrAdd(type, t =>
            {
                var result = new List<PropertyInfo>();
                for (var current = t; current != null && current != typeof(object); current = current.BaseType)
                {
                    var declared = current.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    foreach (var property in declared)
                    {
                        if (property.GetGetMethod() == null || property.GetSetMethod() == null
                            || property.GetIndexParameters().Length > 0
                            || property.IsDefined(typeof(JsonIgnoreAttribute), true)
                            || result.Exists(p => p.Name == property.Name))
                        {
                            continue;
                        }

                        result.Add(property);
                    }
                }

                return result;
            });
        }
    }
}
