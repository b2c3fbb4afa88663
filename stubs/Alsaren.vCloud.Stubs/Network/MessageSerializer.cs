// Stands in for the maker's transport library: the frame format (4-byte big-endian length, then a UTF-8 JSON envelope).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using Alsaren.IUS.Common.Log;

namespace Alsaren.IUS.Common.Network.Transfer
{
    public static class MessageSerializer
    {
        public const int MaximumFrameLength = 512 * 1024 * 1024;

        private static readonly JsonSerializerOptions _options = CreateOptions();

        public static byte[] Encode(MessageFrame frame)
        {
            if (frame?.Message == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("Id", frame.Id);
                    writer.WriteNumber("AnswerTo", frame.AnswerTo);
                    writer.WriteString("Tag", MessageTags.GetTag(frame.Message.GetType()));
                    writer.WritePropertyName("Body");
                    JsonSerializer.Serialize(writer, frame.Message, frame.Message.GetType(), _options);
                    writer.WriteEndObject();
                }

                return stream.ToArray();
            }
        }

        public static MessageFrame Decode(byte[] payload)
        {
            using (var document = JsonDocument.Parse(payload))
            {
                var root = document.RootElement;
                var tag = root.GetProperty("Tag").GetString();
                var type = MessageTags.Find(tag);
                if (type == null)
                {
                    throw new InvalidDataException($"The message tag '{tag}' is not registered.");
                }

                return new MessageFrame
                {
                    Id = root.GetProperty("Id").GetInt64(),
                    AnswerTo = root.GetProperty("AnswerTo").GetInt64(),
                    Message = (Message)root.GetProperty("Body").Deserialize(type, _options)
                };
            }
        }

        public static void WriteFrame(Stream stream, MessageFrame frame)
        {
            var payload = Encode(frame);
            var header = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(header, payload.Length);
            stream.Write(header, 0, header.Length);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        // The next frame that decodes, skipping those that do not; null when the stream has ended.
        public static MessageFrame ReadFrame(Stream stream)
        {
            byte[] payload;
            while ((payload = ReadFramePayload(stream)) != null)
            {
                try
                {
                    return Decode(payload);
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError($"Skipped a frame: {ex.Message}");
                }
            }

            return null;
        }

        private static byte[] ReadFramePayload(Stream stream)
        {
            var header = new byte[4];
            if (!ReadExactly(stream, header))
            {
                return null;
            }

            var length = BinaryPrimitives.ReadInt32BigEndian(header);
            if (length < 0 || length > MaximumFrameLength)
            {
                throw new InvalidDataException($"Bad frame length {length}.");
            }

            var payload = new byte[length];
            if (!ReadExactly(stream, payload))
            {
                return null;
            }

            return payload;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    return false;
                }

                read += count;
            }

            return true;
        }

        private static JsonSerializerOptions CreateOptions()
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
            };
            options.Converters.Add(new BufferJsonConverterFactory());
            options.Converters.Add(new MessageJsonConverterFactory());
            return options;
        }
    }
}
