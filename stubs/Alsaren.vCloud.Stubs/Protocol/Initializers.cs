// Stands in for the maker's protocol library: registers the message types with the transport so their tags can be decoded.
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.IUS.Common.Network.Transfer;

namespace Alsaren.vCloud.Protocol.Initializers
{
    internal static class MessageTypes
    {
        public const string TransportNamespace = "Alsaren.IUS.Common.Network";

        public const string ProtocolNamespace = "Alsaren.vCloud.Protocol";

        public const string ClientNamespace = "Alsaren.vCloud.Protocol.Messages.Client";

        public static IEnumerable<Type> All()
        {
            return typeof(SystemInitializer).Assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(Message)) && t.Namespace != null);
        }

        public static bool IsIn(Type type, string ns)
        {
            return type.Namespace == ns || type.Namespace.StartsWith(ns + ".", StringComparison.Ordinal);
        }

        public static bool IsClient(Type type)
        {
            return IsIn(type, ClientNamespace);
        }

        public static bool IsReceivedByTerminal(Type type)
        {
            return type.Name.EndsWith("Result", StringComparison.Ordinal)
                || type.Name.EndsWith("Success", StringComparison.Ordinal)
                || type.Name.EndsWith("Notification", StringComparison.Ordinal);
        }
    }

    public static class SystemInitializer
    {
        public static void Initialize()
        {
            MessageTags.Register(MessageTypes.All()
                .Where(t => MessageTypes.IsIn(t, MessageTypes.TransportNamespace))
                .ToArray());
        }
    }

    public static class ClientTagsInitializer
    {
        public static void Initialize()
        {
            MessageTags.Register(MessageTypes.All()
                .Where(MessageTypes.IsClient)
                .ToArray());
        }
    }

    public static class TerminalTagsInitializer
    {
        public static void Initialize()
        {
            MessageTags.Register(MessageTypes.All()
                .Where(t => MessageTypes.IsIn(t, MessageTypes.ProtocolNamespace)
                    && (!MessageTypes.IsClient(t) || MessageTypes.IsReceivedByTerminal(t)))
                .ToArray());
        }
    }
}
