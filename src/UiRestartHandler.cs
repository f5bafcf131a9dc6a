/*
 * Restarts the user-interface process when a remote session connects or disconnects. This happens
 * only if the UI has stored a positive process id and an impersonated identity can be obtained.
 * HandleSessionChange filters the reason and wraps the work in a catch that only logs, so
 * exceptions from these checks do not reach the caller of the notification. DoRestartUi tests its
 * conditions in order and then asks the UI plugin to restart.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.ServiceProcess;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    public class UiRestartHandler : IUiRestartHandler, ISessionChangeHandler
    {
        private readonly IPluginResolver _pluginResolver;
        private readonly IServiceWindowLauncher _serviceWindowLauncher;
        private readonly IAgent _agent;

        /// <summary>
        /// Both plugins are looked up through the resolver on each access, keyed by the agent taken
        /// from static configuration in the constructor.
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(_agent, typeof(ICentralDataStore)) as ICentralDataStore;
        private IUIPlugin UIPlugin => _pluginResolver.GetInternalPlugin(_agent, typeof(IUIPlugin)) as IUIPlugin;

        private readonly ILogger _logger = LogManager.GetLogger(typeof(UiRestartHandler));

        /// <summary>
        /// Initializes a new instance of the <see cref="UiRestartHandler"/> class
        /// </summary>
        /// <param name="pluginResolver">Resolves Dependecy</param>
        /// <param name="serviceWindowLauncher">Handles current service UI window.</param>

        public UiRestartHandler(IPluginResolver pluginResolver, IServiceWindowLauncher serviceWindowLauncher)
        {
            _pluginResolver = pluginResolver;
            _serviceWindowLauncher = serviceWindowLauncher;
            _agent = ServiceConfigurationMsp.Agent;
        }

        /// <inheritdoc/>
        public void HandleSessionChange(SessionChangeReason reason)
        {
            try
            {
                _logger.Info($"Attempting to restart UI : {reason}");
                if (reason == SessionChangeReason.RemoteConnect
                    || reason == SessionChangeReason.RemoteDisconnect)
                {
                    DoRestartUi();
                }
                else
                {
                    _logger.Warning("Invalid Reason. No attempt will be made to restart the UI.");
                }
            }
            catch (Exception ex) 
            {
                _logger.Error("Error occurred during while restart the UI: " + ex.Message);
            }
        }

        private void DoRestartUi()
        {
            // A stored process id above zero means the UI is connected.
            if (!int.TryParse(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.UiHostedProcessId).GetAsyncResult(), out int uiProcessId) || uiProcessId <= 0)
            {
                _logger.Warning("UI is not connected.");
            }
            else if (_serviceWindowLauncher.GetImpersonatedIdentity(true) == null)
            {
                _logger.Warning("No impersonated identity found.");
            }
            else
            {
                _logger.Info("Attempting to restart UI.");
                // Nothing waits on the returned task, so a failure inside the restart itself does
                // not reach the catch in HandleSessionChange.
                UIPlugin.RestartUIAsync();
            }
        }
    }
}
