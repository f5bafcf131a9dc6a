// Stand-in for the agent framework (Torritix.Client.Framework.*): the plug-in attributes, the event
// arguments, the agent and plug-in contracts. The agent itself is AgentStandIn.cs.
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.Client.Framework.Common
{
    /// <summary>Arguments of a named agent event; the agent sets EventName when it raises one.</summary>
    public class EventManagerArgs : EventArgs
    {
        public EventManagerArgs(object data) { Data = data; }

        public object Data { get; }

        public string EventName { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DescriptorAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PublisherAttribute : Attribute
    {
        public string Name { get; set; }
        public string Website { get; set; }
        public string Support { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Contracts
{
    /// <summary>Events the agent raises itself.</summary>
    public enum ECustomEvent
    {
        OnUserSessionChange
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;
    using Torritix.DordeTor.Client.ServiceRegistry;

    /// <summary>The agent as a plug-in sees it: named events and shared values.</summary>
    public interface IAgent
    {
        void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);
        void UnregisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);
        void RaiseEvent(string eventName, object sender, EventManagerArgs args);
        void DynamicValueSet(string key, object value);
    }

    /// <summary>A plug-in that the agent starts and stops.</summary>
    public interface IAgentPlugin : IPluginController
    {
        void OnStartPlugin();
        void OnStopPlugin();
        Task<EServiceType> GetServiceTypeAsync();
    }

    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public bool PluginEnabled { get; set; }
    }
}
