// Stand-in for the maker's service registry: resolves the agent's plug-ins through the stand-in agent.
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.ServiceRegistry
{
    /// <summary>Any plug-in that the agent holds.</summary>
    public interface IPluginController
    {
        AgentPluginInfo GetAgentPluginInfo();
    }

    public interface IPluginResolver
    {
        IPluginController GetInternalPlugin(IAgent agent, Type pluginType);
        IPluginController GetExternalPlugin(IAgent agent, Type pluginType, EServiceType serviceType = default);
    }

    public class PluginResolver : IPluginResolver
    {
        /// <summary>The plug-in of that type that the agent holds, or null.</summary>
        public IPluginController GetInternalPlugin(IAgent agent, Type pluginType) => (agent as AgentStandIn)?.GetPlugin(pluginType);

        /// <summary>Loads the external plug-in of that type into the agent when it is not loaded yet.</summary>
        public IPluginController GetExternalPlugin(IAgent agent, Type pluginType, EServiceType serviceType = default) =>
            (agent as AgentStandIn)?.LoadExternalPlugin(pluginType, serviceType);
    }
}
