// Stands in for the base messages of Alsaren.vCloud.Protocol.Messages and its initializers (the vCloud protocol library, not
// served by any registry). The initializers register the message classes that the V1 link may read (MessageTags).
using System;
using System.Collections.Generic;
using Alsaren.IUS.Common.Network.Transfer;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Protocol.Messages
{
    /// <summary>Base of the requests: the leaf's account-data hook stamps AccountData on each before it is written.</summary>
    public class ClientRequestMessage : Message
    {
        public ClientAccountMessage AccountData { get; set; }
    }

    public abstract class ClientRequestMessage<T> : ClientRequestMessage where T : Message
    {
        public static T Convert(Message message) => message as T;
    }

    public class ClientAccountMessage : Message<ClientAccountMessage>
    {
        public string AccountId { get; set; }

        public string AccountName { get; set; }

        public string SessionId { get; set; }

        public LoginSource Source { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Messages.Common
{
    public class OrganizationMessage
    {
        public string OrganizationId { get; set; }

        public string Name { get; set; }
    }

    public class HospitalInfoMessage
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public List<OrganizationMessage> SuperiorHospitals { get; set; }

        public List<OrganizationMessage> LowerHospitals { get; set; }
    }

    public class AssignedFeatureMessage
    {
        public string ApplicationId { get; set; }

        public string ApplicationName { get; set; }
    }

    public class UserInfoMessage
    {
        public string Id { get; set; }
    }
}

namespace Alsaren.vCloud.Protocol.Initializers
{
    /// <summary>Registers the messages of Messages.Terminal.*.</summary>
    public static class TerminalTagsInitializer
    {
        public static void Initialize() => Tags.Register(ns => Tags.In(ns, "Terminal"));
    }

    /// <summary>Registers the messages of Messages.Client.*.</summary>
    public static class ClientTagsInitializer
    {
        public static void Initialize() => Tags.Register(ns => Tags.In(ns, "Client"));
    }

    /// <summary>Registers the other messages (Login, Upgrade, Admin, Report, ...).</summary>
    public static class SystemInitializer
    {
        public static void Initialize() => Tags.Register(ns => !Tags.In(ns, "Terminal") && !Tags.In(ns, "Client"));
    }

    internal static class Tags
    {
        private const string Root = "Alsaren.vCloud.Protocol.Messages";

        internal static bool In(string ns, string area) => ns == Root + "." + area || ns.StartsWith(Root + "." + area + ".");

        internal static void Register(Func<string, bool> inArea)
        {
            foreach (var type in typeof(Tags).Assembly.GetTypes())
            {
                var ns = type.Namespace ?? string.Empty;
                if (typeof(Message).IsAssignableFrom(type) && !type.IsAbstract && (ns == Root || ns.StartsWith(Root + ".")) && inArea(ns))
                {
                    MessageTags.Register(type);
                }
            }
        }
    }
}
