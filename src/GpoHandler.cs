using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.ActiveDirectory;
using Torritix.DordeTor.Client.DomainModel.Deployment;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.Utilities.GPO;
using Torritix.DordeTor.Client.Utilities.KeyCodeConverters;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    /// <summary>
    /// Watches the deployment group-policy registry key and applies new MST deployment settings
    /// when the policy GUID changes.
    /// </summary>
    public class GpoHandler : IGpoHandler
    {
        private readonly IAgent _agent;
        private readonly IPluginResolver _pluginResolver;
        private readonly IRegistryUtility _registryUtility;
        private readonly IGpoRegistryReader _gpoRegistryReader;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(GpoHandler));
        public ICentralDataStore CentralDataStore
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }

        public ISharedPlugin SharedPlugin
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_agent, typeof(ISharedPlugin)) as ISharedPlugin;
            }
        }

        public GpoHandler(IPluginResolver pluginResolver, IRegistryUtility registryUtility, IGpoRegistryReader gpoRegistryReader)
        {
            _agent = ServiceConfigurationMsp.Agent;
            _pluginResolver = pluginResolver;
            _registryUtility = registryUtility;
            _gpoRegistryReader = gpoRegistryReader;
            // Resolves the key-code converter so it is initialised. The result is not kept.
            ServiceProvider serviceProvider = MspDependencyResolver.GetInstance().Register();
            serviceProvider.GetService<IKeyCodeConverter>();
        }

        /// <summary>
        /// This method sets up a registry watcher to initiate the flow to update the watcher registry key.
        /// </summary>
        /// <param name="groupPolicyRegistryKey">group policy registry key</param>
        /// <returns>Return true if registry watcher started else false.</returns>
        public bool SetUpRegistryWatcherForGroupPolicyChanges(string groupPolicyRegistryKey)
        {
            bool status = false;
            try
            {
                // Permissions are tightened before the watcher starts. A failure here is logged
                // and does not prevent the watcher from starting.
                DisableRegistryAccessForNonAdmin(groupPolicyRegistryKey);
                // The watcher is built for modify events with the value "1". The log line that
                // follows shows the watched key with ".1" appended.
                GpoMonitor registryWatcher = new GpoMonitor(groupPolicyRegistryKey, ERegistryEventType.Modified, "1");
                _logger.Info("Initializing Registry Watcher | Key: " + groupPolicyRegistryKey + ".1");
                status = registryWatcher.Start();
                if (status)
                {
                    // Each handler is removed before it is added so that it is never attached
                    // twice to the same watcher. Handlers are attached only after the watcher has
                    // started successfully.
                    registryWatcher.OnCreated -= Watcher_OnCreated;
                    registryWatcher.OnCreated += Watcher_OnCreated;
                    registryWatcher.OnRemoved -= Watcher_OnRemoved;
                    registryWatcher.OnRemoved += Watcher_OnRemoved;
                    registryWatcher.OnModified -= Watcher_OnModified;
                    registryWatcher.OnModified += Watcher_OnModified;
                }
                _logger.Info("<< SetUp registry watcher for GroupPolicy. ");
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occurred while initializing registry watcher : {ex.Message}");
            }
            // Returns false both when the watcher fails to start and when any step throws.
            return status;
        }

        /// <summary>
        /// Manage the group policy changes based on how it is updated with a check on last time stamp.
        /// </summary>
        /// <param name="groupPolicyRegistryKey">registry where the group policy is initiated</param>
        public void ManageGroupPolicyRegistryChanges(string groupPolicyRegistryKey)
        {
            _logger.Debug(">> Manage GroupPolicy registry changes.");
            // Disable registry access for Non-admin accounts.
            DisableRegistryAccessForNonAdmin(groupPolicyRegistryKey);
            _logger.Info("Checking if any DordeTor deployment group policy changes are done .");
            // Null means no deployment policy exists in the registry.
            MstDeploymentSettings gpoSettings = _gpoRegistryReader.ReadDeploymentSettingsFromRegistry(groupPolicyRegistryKey);
            // If no policynot created, update deployment mode.
            if (gpoSettings == null)
            {
                _logger.Warning("GPO does not exist in the registry.");
                // With no policy present, the device is marked as not deployed from AD and the
                // stored GUID is deleted. The next policy that appears then always counts as a change.
                CentralDataStore.SaveDeploymentDetailsAsync(EAppSetting.IsDeployFromAd, "False").GetAsyncResult();
                CentralDataStore.DeleteDeploymentDetailsAsync(EAppSetting.GpoGUID).GetAsyncResult();
                return;
            }
            // Check if policy has been updated.
            if (IsGroupPolicyUpdated(gpoSettings))
            {
                _logger.Info("Handling the group policy changes.");
                HandleGroupPolicyUpdate(gpoSettings);
            }
            _logger.Debug("<< Manage GroupPolicy registry changes. ");
        }

        /// <summary>
        /// Checks whether GroupPolicy has been updated by checking the timestamp.
        /// </summary>
        /// <param name="settings">The Deployment settings</param>
        /// <returns>True, if the GroupPolicy has been updated.</returns>
        private bool IsGroupPolicyUpdated(MstDeploymentSettings settings)
        {
            _logger.Info(">> Checking if group policy is updated");
            string gpoGuid = settings.PolicyGuid;
            string savedGpoGuid = CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.GpoGUID).GetAsyncResult();
            // Ordinal string comparison. A null stored GUID differs from any non-null policy GUID,
            // so a first-seen policy is applied.
            var isGpoUpdated = gpoGuid != savedGpoGuid;
            _logger.Info($"Is group policy updated : {isGpoUpdated}");
            return isGpoUpdated;
        }

        /// <summary>
        /// The event raised when registry change observed on ActiveDirectory Key modified.
        /// </summary>
        /// <param name="sender">The registry watcher</param>
        /// <param name="e">FileWatcherEventArgs</param>
        private void Watcher_OnModified(object sender, EventArgs e)
        {
            _logger.Info("GPO has been modified.");
            // The handlers always use this fixed key path rather than the key the watcher was
            // started with.
            ManageGroupPolicyRegistryChanges("SOFTWARE\\\\Policies\\\\Torritix\\\\DordeTorAgent\\\\Deployment");
        }

        /// <summary>
        /// The event raised when registry change observed on ActiveDirectory deployment key removed.
        /// </summary>
        /// <param name="sender">The Registry key</param>
        /// <param name="e">FileWatcherEventArgs</param>
        private void Watcher_OnRemoved(object sender, EventArgs e)
        {
            _logger.Info("GPO has been removed/disabled.");
            // If the GPO has not been restored, make the GPO GUID as empty.
            if (_gpoRegistryReader.ReadDeploymentSettingsFromRegistry("SOFTWARE\\\\Policies\\\\Torritix\\\\DordeTorAgent\\\\Deployment") is null)
            {
                CentralDataStore.SaveDeploymentDetailsAsync(EAppSetting.GpoGUID, string.Empty).GetAsyncResult();
            }
        }

        /// <summary>
        /// The event raised when registry change observed on ActiveDirectory deployment key created.
        /// </summary>
        /// <param name="sender">The Registry key</param>
        /// <param name="e">FileWatcherEventArgs</param>
        private void Watcher_OnCreated(object sender, EventArgs e)
        {
            _logger.Info("GPO has been newly created.");
            ManageGroupPolicyRegistryChanges("SOFTWARE\\\\Policies\\\\Torritix\\\\DordeTorAgent\\\\Deployment");
        }

        /// <summary>
        /// Handles deployment group policy changes.
        /// </summary>
        /// <param name="settings">The Deployment settings</param>
        private void HandleGroupPolicyUpdate(MstDeploymentSettings settings)
        {
            _logger.Info(">> Handle group policy updates.");
            try
            {
                // The sub-client change is handled with the deployment result, even when
                // IsDeployed is false. Exceptions are logged, not rethrown.
                var deploymentResult = SharedPlugin.ApplyDeploymentSettingsAsync(settings, EDeploymentMode.Mst).GetAsyncResult();
                _logger.Info($"<< Handled group policy updates for new registration flow. Success : {deploymentResult.IsDeployed}");
                SharedPlugin.HandleSubClientChangeAsync(deploymentResult).GetAsyncResult();
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occurred in HandleGroupPolicyUpdate: {ex.Message}");
            }
        }

        /// <summary>
        /// Disables the registry access for non-admin accounts.
        /// </summary>
        /// <param name="groupPolicyRegistryKey">Group policy registry key path.</param>
        private void DisableRegistryAccessForNonAdmin(string groupPolicyRegistryKey)
        {
            try
            {
                _logger.Debug("Disabling access to registry for non-admin.");
                _registryUtility.DisableRegistryKeyPermissionsForNonAdmin(groupPolicyRegistryKey);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to disable registry access for non-admin : {ex.Message}");
            }
        }
    }
}
