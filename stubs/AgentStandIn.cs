// Stand-in for the agent (the Windows service that hosts the plug-ins). It keeps named event handlers,
// shared values and the plug-ins it holds; it tracks the logged-on user from the session changes it
// raises. The example and the tests play the agent's part through it.
using System.Security.Principal;
using System.ServiceProcess;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Contracts;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.ServiceRegistry;

namespace Torritix.Client.Framework.Interfaces
{
    public class AgentStandIn : IAgent
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(AgentStandIn));
        private readonly Dictionary<string, EventHandler<EventManagerArgs>> _handlers = new();
        private readonly Dictionary<string, object> _values = new();
        private readonly List<IPluginController> _plugins;
        private readonly Dictionary<Type, (EServiceType Service, IPluginController Plugin)> _external = new();

        /// <summary>Creates the agent on its program-data folder, with its internal plug-ins.</summary>
        public AgentStandIn(string programDataDir)
        {
            ProgramDataDir = Path.GetFullPath(programDataDir);
            Directory.CreateDirectory(ProgramDataDir);
            Current = this;
            var dataStore = new CentralDataStoreStandIn(this);
            var policy = new PolicyManagerStandIn(ProgramDataDir);
            _plugins = new List<IPluginController>
            {
                dataStore, new SchedulerStandIn(dataStore), policy, new FileUploadStandIn(ProgramDataDir),
                new NotificationManagerStandIn(dataStore), new SharedPluginStandIn(dataStore, policy),
                new RegistrationManagerStandIn(dataStore), new IotPluginStandIn(this, dataStore), new LoggedPluginsStandIn()
            };
        }

        /// <summary>The agent created last; the Windows stand-ins read their files from its folder.</summary>
        public static AgentStandIn Current { get; private set; }

        public string ProgramDataDir { get; }

        /// <summary>The logged-on user, or null while nobody is logged on.</summary>
        public IIdentity LoggedOnUser { get; private set; }

        public IPluginController GetPlugin(Type pluginType) => _plugins.FirstOrDefault(pluginType.IsInstanceOfType);

        public void DynamicValueSet(string key, object value)
        {
            lock (_values) { _values[key] = value; }
        }

        public void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (_handlers) { _handlers[eventName] = _handlers.GetValueOrDefault(eventName) + handler; }
        }

        public void UnregisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (_handlers) { _handlers[eventName] = _handlers.GetValueOrDefault(eventName) - handler; }
        }

        public bool IsRegistered(string eventName)
        {
            lock (_handlers) { return _handlers.GetValueOrDefault(eventName) != null; }
        }

        /// <summary>Calls each handler of the event in turn; a handler that throws is logged and skipped.</summary>
        public void RaiseEvent(string eventName, object sender, EventManagerArgs args)
        {
            args ??= new EventManagerArgs(null);
            args.EventName = eventName;
            _logger.Info($"RaiseEvent({eventName}, {args.Data ?? "null"})");
            if (eventName == ECustomEvent.OnUserSessionChange.ToString() && args.Data is SessionChangeReason reason)
            {
                if (reason is SessionChangeReason.SessionLogon or SessionChangeReason.ConsoleConnect or SessionChangeReason.RemoteConnect)
                {
                    LoggedOnUser = new GenericIdentity(Environment.UserName);
                }
                else if (reason == SessionChangeReason.SessionLogoff)
                {
                    LoggedOnUser = null;
                }
            }
            EventHandler<EventManagerArgs> handlers;
            lock (_handlers) { handlers = _handlers.GetValueOrDefault(eventName); }
            foreach (EventHandler<EventManagerArgs> handler in handlers?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    handler(sender, args);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Handler of {eventName} failed: {ex}");
                }
            }
        }

        /// <summary>The external plug-in of that type, loaded as a sub-agent of the service type when needed.</summary>
        public IPluginController LoadExternalPlugin(Type pluginType, EServiceType serviceType)
        {
            lock (_external)
            {
                if (!_external.TryGetValue(pluginType, out var loaded))
                {
                    IPluginController plugin = pluginType == typeof(IHardwareDiagnostics) ? new HardwareDiagnosticsStandIn(this)
                        : pluginType == typeof(IDataSanitization) ? new LoggedPluginsStandIn() : null;
                    if (plugin == null)
                    {
                        return null;
                    }
                    _logger.Info($"Loaded external plugin {pluginType.Name} for {serviceType}");
                    _external[pluginType] = loaded = (serviceType, plugin);
                }
                return loaded.Plugin;
            }
        }

        public bool IsExternalPluginLoaded(Type pluginType, EServiceType serviceType)
        {
            lock (_external) { return _external.TryGetValue(pluginType, out var loaded) && loaded.Service == serviceType; }
        }

        public void UnloadExternalPlugins(EServiceType serviceType)
        {
            lock (_external)
            {
                foreach (var type in _external.Where(e => e.Value.Service == serviceType).Select(e => e.Key).ToList())
                {
                    _external.Remove(type);
                    _logger.Info($"Unloaded external plugin {type.Name} of {serviceType}");
                }
            }
        }
    }
}
