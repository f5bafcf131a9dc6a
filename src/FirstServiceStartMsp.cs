/*
 * Performs one-time setup the first time the MSP service starts after a full package install: it
 * marks the first start, installs the Appx package, seeds app settings, fetches asset details,
 * saves device details, records the source type and removes install-related scheduler jobs.
 * Intialization runs these steps in order inside one try. The first start, Appx, initial setup and
 * asset steps catch and log their own errors so later steps still run. SaveSystemEOLTimeStamp,
 * UpdateSourceType and the two unregister steps do not, so a failure there skips every step after
 * it. Each plugin property is resolved through the resolver on every read.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    [SupportedOSPlatform("windows")]
    public class FirstServiceStartMsp : IFirstServiceStartMsp
    {
        private readonly IMspUtility _mspUtility;
        /// Logger instance variable
        private readonly ILogger _logger = LogManager.GetLogger(typeof(FirstServiceStartMsp));
        private readonly IPluginResolver _pluginResolver;

        /// <summary>
        /// CDS instance (Agent)
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }

        /// <summary>
        /// Resolved again on each read; both unregister steps read it separately.
        /// </summary>
        public IScheduler Scheduler
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IScheduler)) as IScheduler;
            }
        }

        public IRegistrationManager Registration
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IRegistrationManager)) as IRegistrationManager;
            }
        }

        private ISharedPlugin SharedPlugin
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ISharedPlugin)) as ISharedPlugin;
            }
        }

        public FirstServiceStartMsp(IMspUtility mspUtility, IPluginResolver pluginResolver)
        {
            _mspUtility = mspUtility;
            _pluginResolver = pluginResolver;
        }

        /// <summary>
        /// Method to process the First service start 
        /// </summary>
        public void Intialization()
        {
            try
            {
                _logger.Info("Full package fresh install Service functionality started");

                // The save completes before the following steps run; its failures are logged in
                // UpdateFirstServiceStart.
                UpdateFirstServiceStart();
                // Runs after the first-start flag is saved; its own catch means a failed install
                // does not stop the settings below.
                InstallAppx();
                IntialSetup();
                AssetDetails();
                // Reloads the device details stored in the central data store and passes them to
                // the MSP utility to update and save.
                SaveSystemEOLTimeStamp();
                UpdateSourceType();
                // The install jobs are removed before the unconfigured-asset job, so a throw here
                // also leaves that job registered.
                UnRegisterInstallFullpackage();
                UnregisterUnconfiguredAssetRegistrationJob();
            }
            catch (Exception ex)
            {
                // Errors reaching here come from the steps without their own catch and are logged
                // at Info level, not Error.
                _logger.Info("Error occurred during First service start msp " + ex.Message);
            }
        }

        private void UnregisterUnconfiguredAssetRegistrationJob()
        {
            // This job is unregistered only when the scheduler reports criteria for it, whereas
            // the two install jobs are unregistered without such a check.
            if (Scheduler.IsScheduledCriteriaAvailableAsync("UnconfiguredAssetRegistrationJob").GetAsyncResult())
            {
                Scheduler.UnRegisterAsync("UnconfiguredAssetRegistrationJob").GetAsyncResult();
            }
        }

        /// <summary>
        /// Method to update First service start status as true in CDS.
        /// </summary>
        private void UpdateFirstServiceStart()
        {
            try
            {
                // The flag is stored as the string "true"; a failure is logged and Intialization
                // still continues.
                CentralDataStore.SaveAppSettingValueAsync(DomainModel.EAppSetting.IsFirstServiceStart, "true").GetAsyncResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred during UpdateFirstServiceStart " + ex.Message);
            }
        }

        /// <summary>
        /// Method to UnRegister Install Full package 
        /// </summary>
        private void UnRegisterInstallFullpackage()
        {
            // If the first unregister throws, the retry job is not removed and the exception goes
            // to Intialization's catch.
            Scheduler.UnRegisterAsync("InstallFullpackage").ConfigureAwait(false).GetAwaiter().GetResult();
            Scheduler.UnRegisterAsync("InstallFullpackageRetry").ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Method to get asset details
        /// </summary>
        private void AssetDetails()
        {
            try
            {
                // The returned details are discarded; the call is made only for its effect.
                Registration.GetAssetDeviceDetailsAsync().GetAsyncResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred during AssetDetails  " + ex.Message);
            }
        }

        /// <summary>
        /// Method to set Introduction as TRUE,SwInventoryEnable /SwUpdateEnable as FALSE
        /// </summary>
        private void IntialSetup()
        {
            try
            {
                // The five settings are written one at a time; if one save throws, the later ones
                // are not written. For example, a failure on SwUpdateEnable leaves
                // SwInventoryEnable, IsAppUpgradeRequired and IsMspInstall unset.
                CentralDataStore.SaveAppSettingValueAsync(DomainModel.EAppSetting.IsIntroduction, "true").ConfigureAwait(false).GetAwaiter().GetResult();
                CentralDataStore.SaveAppSettingValueAsync(DomainModel.EAppSetting.SwUpdateEnable, "false").ConfigureAwait(false).GetAwaiter().GetResult();
                CentralDataStore.SaveAppSettingValueAsync(DomainModel.EAppSetting.SwInventoryEnable, "false").ConfigureAwait(false).GetAwaiter().GetResult();
                CentralDataStore.SaveAppSettingValueAsync(DomainModel.EAppSetting.IsAppUpgradeRequired, "true").ConfigureAwait(false).GetAwaiter().GetResult();
                CentralDataStore.SaveAppSettingValueAsync(DomainModel.EAppSetting.IsMspInstall, "true").ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred during IntialSetup  " + ex.Message);
            }
        }

        /// <summary>
        /// Install Appx in the given packageFolder
        /// </summary>
        private void InstallAppx()
        {
            try
            {
                // Null install details make the InstallBinDir access throw NullReferenceException,
                // which the catch below logs.
                string packageFolder = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult().InstallBinDir;
                _mspUtility.InstallAppx(false, packageFolder);
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred during InstallAppx  " + ex.Message);
            }
        }

        private void UpdateSourceType()
        {
            _logger.Info("Saving Source Type.");
            // Blocks until the shared plugin has saved the source type; an exception skips both
            // unregister steps.
            SharedPlugin.UpdateSourceTypeAsync().GetAsyncResult();
        }

        private void SaveSystemEOLTimeStamp()
        {
            // The details come from the central data store, not from a device details provider,
            // and are passed on unchanged.
            DeviceDetails deviceDetail = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            _mspUtility.UpdateAndSaveDeviceDetails(deviceDetail);
        }

    }
}
