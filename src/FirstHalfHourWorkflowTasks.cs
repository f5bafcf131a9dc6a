/*
 * Runs a fixed sequence of maintenance steps for the MSP agent: weekly diagnostics, a hash
 * database download, an optional auto-upgrade, a configuration file refresh and a device details
 * save. Plugins from the Agent configuration are fetched through the resolver each time a property
 * is read, not cached. The constructor builds the MSP service provider and takes the key code
 * converter and device helpers from it before Intialization runs. Each step blocks on its async
 * call, and only the auto-upgrade check catches its own errors, so a failure in any other step
 * ends the sequence and reaches the caller.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.AutoUpdateUtilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.Utilities.KeyCodeConverters;
using Torritix.DordeTor.Client.SystemInformation.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    [SupportedOSPlatform("windows")]
    public class FirstHalfHourWorkflowTasks : IFirstHalfHourWorkflowTasks
    {
        /// <summary>
        /// To get Internal Plugins
        /// </summary>
        private IPluginResolver PluginResolver { get; set; }

        /// Logger instance variable
        private readonly ILogger _logger = LogManager.GetLogger(typeof(FirstHalfHourWorkflowTasks));

        private readonly ICertificateUtility CertificateUtility;
        private readonly IAutoUpdate AutoUpdate;

        ///DordeTor MSP specific
        private readonly IServiceWindowLauncher _serviceWindowLauncher;
        /// <summary>
        /// These two come from the MSP service provider built in the constructor, not from
        /// constructor parameters.
        /// </summary>
        private readonly IDeviceDetailsProvider _deviceDetailsProvider;
        private readonly IMspUtility _mspUtility;
        private readonly IRegistryUtility _registryUtility;
        private readonly IWeeklyDiagsJob WeeklyDiagsJob;
        public FirstHalfHourWorkflowTasks(IPluginResolver pluginResolver, IWeeklyDiagsJob weeklyDiagsJob, ICertificateUtility certificateUtility, IAutoUpdate autoUpdate, IServiceWindowLauncher serviceWindowLauncher, IRegistryUtility registryUtility, IHelper helper)
        {
            PluginResolver = pluginResolver;
            WeeklyDiagsJob = weeklyDiagsJob;
            CertificateUtility = certificateUtility;
            AutoUpdate = autoUpdate;
            //DordeTor MSP specific
            _registryUtility = registryUtility;
            _serviceWindowLauncher = serviceWindowLauncher;
            // Initializing IKeyCodeConverter object to ensure there is no more initialization done during regular DordeTor MSP flow.
            ServiceProvider serviceProvider = MspDependencyResolver.GetInstance().Register();
            serviceProvider.GetService<IKeyCodeConverter>();
            // GetService returns null for a type that is not registered, so a missing registration
            // only shows up later, when the last step of Intialization uses these fields.
            _deviceDetailsProvider = serviceProvider.GetService<IDeviceDetailsProvider>();
            _mspUtility = serviceProvider.GetService<IMspUtility>();
        }

        /// <summary>
        /// Policy Manager instance (Agent)
        /// </summary>
        public IPolicyManager PolicyManager
        {
            get
            {
                // Resolved again on every read; the as cast gives null when the resolver returns
                // something that is not an IPolicyManager.
                return PluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IPolicyManager)) as IPolicyManager;
            }
        }

        /// <summary>
        /// CDS instance (Agent)
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get
            {
                return PluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }

        /// <summary>
        /// SharedPlugin instance (Agent)
        /// </summary>
        public ISharedPlugin SharedPlugin
        {
            get
            {
                return PluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ISharedPlugin)) as ISharedPlugin;
            }
        }

        /// <summary>
        /// Method to process the First Half Hour workflow process
        /// </summary>
        public void Intialization()
        {
            _logger.Debug("First Half Hour Work flow Tasks job triggered");
            WeeklyDiagsJob.ProcessWeeklyDiagsJob();
            UpdateHashDbFile(AutoUpdate);
            // Blocks until the shared plugin answers; the upgrade check is attempted only when it
            // returns true.
            if (SharedPlugin.IsAutoUpgradeAllowedAsync().GetAsyncResult())
            {
                AutoUpgradeOrAutoLaunch();
            }
            UpdateConfigFiles();
            // Device details are gathered fresh here and handed to the MSP utility to update and
            // save, after the configuration files are refreshed.
            _mspUtility.UpdateAndSaveDeviceDetails(_deviceDetailsProvider.GetDeviceDetails());
        }

        [ExcludeFromCodeCoverage]
        private void AutoUpgradeOrAutoLaunch()
        {
            try
            {
                // The setting is read as a string and turned into a bool below, with false passed
                // as the fallback.
                string headless = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsHeadless).ConfigureAwait(false).GetAwaiter().GetResult();
                // A factory install is detected by the registry value "TorritixFactory", compared
                // case-insensitively. A missing or different value counts as not a factory
                // install.
                bool isFactoryInstall = string.Equals(_registryUtility.GetPropertyValue(ERegistryKey.FactoryInstalled.ToString()), "TorritixFactory", StringComparison.OrdinalIgnoreCase);
                bool isHelpAssistInstalled = _registryUtility.GetPropertyValue(ERegistryKey.IsHelpAssistInstalled.ToString()).GetBoolValueFromString(false);
                // Upgrade needs a headless device that is either a factory install or lacks
                // help-assist; for example headless "true" with help-assist "true" and no factory
                // value gives no upgrade, while headless "true" with the factory value upgrades
                // whatever help-assist says.
                if (headless.GetBoolValueFromString(false) && (isFactoryInstall || !isHelpAssistInstalled))
                {
                    // A new AutoUpgrade is built on each call from the resolver, launcher and
                    // certificate utility held by this class.
                    AutoUpgrade autoUpgrade = new AutoUpgrade(PluginResolver, _serviceWindowLauncher, CertificateUtility);
                    autoUpgrade.InitiateAutoUpgrade(EProcessArgument.Start);
                }
            }
            catch (Exception autoUpgradeEx)
            {
                // The error is logged and swallowed, so Intialization still goes on to the
                // configuration file update.
                _logger.Error($"Error occurred while processing AutoUpgradeOrAutoLaunch check. {autoUpgradeEx.Message}");
            }
        }

        private void UpdateHashDbFile(IAutoUpdate autoUpdate)
        {
            // A null setting passes the cast and then fails on DownloadPathURL below; a setting of
            // another type throws InvalidCastException. Either error leaves this method and stops
            // Intialization.
            HashDBDetails hashDB = (HashDBDetails)PolicyManager.GetFeatureSettingsAsync(EFeatureSettingKeys.EHashDB).ConfigureAwait(false).GetAwaiter().GetResult();
            Proxy proxy = CentralDataStore.GetProxyAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            // The download URL is the FTP server constant with the policy's path appended; unlike
            // the fourteen-day job, no IsUpdateAvailable check is made here.
            autoUpdate.DownloadHashDb(AutoUpdateConstants.FtpServerPath + hashDB.DownloadPathURL, proxy.ConvertProxyToWebProxy());
        }

        /// <summary>
        /// Method to update all Configuration files
        /// </summary>
        private void UpdateConfigFiles()
        {
            _logger.Info("Update Configuration Files as part of first half hour work flow task");

            // The null-conditional skips the whole call chain when PolicyManager resolves to null,
            // so a missing plugin is tolerated here but not in UpdateHashDbFile.
            PolicyManager?.UpdateConfigurationFilesAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }
    }
}
