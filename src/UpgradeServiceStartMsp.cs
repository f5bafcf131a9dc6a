/*
 * Runs the one-time service-start work after a full package upgrade. Intialization drives a fixed
 * sequence: reset upgrade-related settings and the TPM retry schedule, install the app package,
 * refresh asset details and migrate the notification database. It then reconciles registration
 * details, updates source type and device details, clears stored feature state, marks the upgrade
 * complete, removes old shortcuts and drops the full-package install schedules. Every plugin is
 * resolved on each access through the static agent, and most store calls are waited on
 * synchronously. Any exception stops the rest of the sequence and is only logged.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    [SupportedOSPlatform("windows")]
    public class UpgradeServiceStartMsp : IUpgradeServiceStartMsp
    {
        private readonly IMspUtility _mspUtility;
        private readonly IPluginResolver _pluginResolver;
        private readonly IRegistryUtility _registryUtility;
        private readonly IShortcutUtility _shortcutUtility;
        public ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ICentralDataStore)) as ICentralDataStore;

        public IRegistrationManager Registration
        {
            get
            {
                // Polls the resolver every 5000 ms for up to 60 attempts, retrying while the
                // plugin is null or not reported as enabled. 60 × 5000 ms is 300000 ms, so each
                // access to this getter can block for about five minutes.
                var plugin = RetryPolicyManager.ExecuteAsync(() =>
                {
                    return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IRegistrationManager)) as IRegistrationManager;
                },
                retryOptions =>
                {
                    retryOptions.RetryWhen((plugin, retryCount) =>
                    {
                        var isPluginStarted = plugin is not null && plugin.GetAgentPluginInfo().PluginEnabled;
                        _logger.Debug($"Is Registration Plugin Running : {isPluginStarted}");
                        return !isPluginStarted;
                    })
                    .SetRetryInterval(5000)
                    .RetryAttempts(60);
                }).GetAsyncResult();

                // The condition is tested again so that a plugin still missing or disabled after
                // the retries yields null instead of being returned.
                if (plugin is not null && plugin.GetAgentPluginInfo().PluginEnabled)
                {
                    return plugin;
                }

                _logger.Error("Failed to load registration plugin.");
                return null;
            }
        }

        private IPolicyManager PolicyManager => _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IPolicyManager)) as IPolicyManager;

        private ISiteConfigurationManager SiteConfiguration => _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ISiteConfigurationManager)) as ISiteConfigurationManager;

        public IScheduler Scheduler => _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IScheduler)) as IScheduler;

        private INotificationManager NotificationManager => _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(INotificationManager)) as INotificationManager;

        private ISharedPlugin SharedPlugin => _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ISharedPlugin)) as ISharedPlugin;

        private readonly ILogger _logger = LogManager.GetLogger(typeof(UpgradeServiceStartMsp));

        public UpgradeServiceStartMsp(IMspUtility mspUtility, IPluginResolver pluginResolver, IRegistryUtility registryUtility,
                                      IShortcutUtility shortcutUtility)
        {
            _mspUtility = mspUtility;
            _pluginResolver = pluginResolver;
            _registryUtility = registryUtility;
            _shortcutUtility = shortcutUtility;
        }
        #region Public API's

        /// <summary>
        /// Method to clear the neccessary values
        /// </summary>
        public void Intialization()
        {
            try
            {
                _logger.Info("Full package upgrade service start MSP functionality started");
                // An exception in any step skips all later steps, so IsFullPackageUpgradeCompleted
                // is not saved and the install schedules stay registered.
                IntialSetup();
                //Install Appx
                InstallAppx();
                AssetDetails();

                MigrateNotificationDB();

                //Validate the registration details
                ValidateAndUpdateRegistrationDetails();
                SaveRegistryValues();

                // Device details are read after registration has been reconciled, then handed to
                // the utility to update and save.
                var deviceDetails = CentralDataStore.GetDeviceDetailsAsync().AsTask().GetAwaiter().GetResult();
                _mspUtility.UpdateAndSaveDeviceDetails(deviceDetails);

                //Clear the features which were enabled before full package upgrade
                PolicyManager.ClearFeatureStateDataSetAsync().GetAsyncResult();


                // This flag and the static ready flag are set only after feature state is cleared;
                // shortcut removal and schedule cleanup come after them.
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsFullPackageUpgradeCompleted, "true").GetAsyncResult();
                ApplicationConstants.IsMspServiceReady = true;
                ///In custom installer, the shortcut creation will happen even though the mst file is provided for desktop shortcut false. To make it working with the newly 
                ///introduced useshortcut keys(useshortcut and usetaskbarshortcut), need to call it explicitly.
                DeleteDesktopShortcuts();

                UnRegisterInstallFullpackage();
                // The silent driver scan schedule is removed only if the scheduler reports that it
                // exists.
                if (Scheduler.IsScheduledCriteriaAvailableAsync("SemiWeeklySilentDriverScan").AsTask().GetAwaiter().GetResult())
                {
                   Scheduler.UnRegisterAsync("SemiWeeklySilentDriverScan").AsTask().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                _logger.Info("Error occured during upgrade service start msp " + ex.Message);
            }
        }

        #endregion

        #region Private Method


        /// <summary>
        /// Unregister install full package from scheduler
        /// </summary>
        private void UnRegisterInstallFullpackage()
        {
            // Both the install job and its retry job are unregistered once the upgrade work has
            // reached this point.
            Scheduler.UnRegisterAsync("InstallFullpackage").AsTask().GetAwaiter().GetResult();
            Scheduler.UnRegisterAsync("InstallFullpackageRetry").AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        ///  Saves the registry values
        /// </summary>
        private void SaveRegistryValues()
        {
            _logger.Info("Saving Registry Values.");
            SharedPlugin.UpdateSourceTypeAsync().GetAsyncResult();
        }

        /// <summary>
        /// MSP upgrade update version
        /// </summary>
        private void UpdateVersion()
        {
            // Clears the anonymous-settings flag and resets the full-package attempt count to 0,
            // then updates the version through the registration plugin. The ?. skips that last
            // call when the plugin could not be loaded.
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.JitPMPAnonySettingsProvided, "false").GetAsyncResult();
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.FullpackageInstallAttempt, "0").AsTask().GetAwaiter().GetResult();
            Registration?.UpdateVersionAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Collects the asset details.
        /// </summary>
        private void AssetDetails()
        {
            // The last-attempt value is reset to 0 before fetching asset details; the ?. skips the
            // fetch if the registration plugin did not load within its retries.
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.AssetServerLastAttempt, "0").AsTask().GetAwaiter().GetResult();
            Registration?.GetAssetDeviceDetailsAsync().AsTask().GetAwaiter().GetResult();
        }
        /// <summary>
        /// Performs the initial setup after the upgrade.
        /// </summary>
        private void IntialSetup()
        {
            _logger.Info("Initial Setup.");
            var manualUpgradeState = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.ManualUpgradeState).AsTask().GetAwaiter().GetResult();
            // The stored state is parsed with NotInitiated as fallback, so a missing or unknown
            // value leaves it unchanged; only Initiated moves to InstallationCompleted.
            if (EnumUtility<EManualUpgradeState>.TryParse(manualUpgradeState, EManualUpgradeState.NotInitiated) == EManualUpgradeState.Initiated)
            {
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.ManualUpgradeState, EManualUpgradeState.InstallationCompleted.ToString()).AsTask().GetAwaiter().GetResult();
            }

            // Silent driver update is turned off and update notifications on. IsShortcutEnabled is
            // stored as False, so ShortcutHandler treats shortcuts as not required until that
            // setting changes.
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.SilentDriverUpdate, "false");
            // Confirm the fix "Enable Informational notifications" is set to true for SAA1080 upgrade.
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.UpdateAvailableNotification, "true");
            CentralDataStore.SaveDeploymentDetailsAsync(EAppSetting.IsShortcutEnabled, false.ToString());
            ///MST contains WSS key during fresh full package install
            var useWss = _registryUtility.GetPropertyValue(ERegistryKey.WSS.ToString()).GetBoolValueFromString();
            if (useWss)
            {
                CentralDataStore.SaveDeploymentDetailsAsync(EAppSetting.IsWSSMSTPassed, bool.TrueString).GetAsyncResult();
            }
            ///If UseDriverPackWSS is set in MST
            _registryUtility.SetPropertyValue(ERegistryKey.IsLocalMSTProvided.ToString(), "false");
            // IsLocalMSTProvided and UseDriverPackWSS are both written as false after the WSS
            // value has been read.
            _registryUtility.SetPropertyValue(ERegistryKey.UseDriverPackWSS.ToString(), "false");

            UpdateTpmRetryJobSchedule();
        }

        /// <summary>
        /// Updates the TPM retry job schedule.
        /// </summary>
        private void UpdateTpmRetryJobSchedule()
        {
            _logger.Info("Updating TPM retry job schedule.");
            var scheduleName = EScheduleEventName.TPMRetryJobForRegistration.ToString();
            // The schedule is updated only if it already exists; otherwise no TPM retry job is
            // created here.
            if (Scheduler.IsScheduledCriteriaAvailableAsync(scheduleName).GetAsyncResult())
            {
                _logger.Info($"Updating scheduler frequency of {scheduleName} to RunEveryTimeAfterTimeInterval");
                // The job becomes recurring at the interval given by
                // HALF_AN_HOUR_INTERVAL_IN_MINUTES, with a logon after that interval has expired
                // as a second trigger.
                var schedulerConfiguration = new SchedulerConfiguration()
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.RunEveryTimeAfterTimeInterval,
                    SecondaryTriggerConditions = new List<SecondaryTriggerCondition>() { SecondaryTriggerCondition.LogonAfterTimeExpiry },
                    TimeIntervalInMinutes = ApplicationConstants.HALF_AN_HOUR_INTERVAL_IN_MINUTES
                };
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, scheduleName, 0, false).GetAsyncResult();
            }
        }
        /// <summary>
        /// Install DordeTor Aplication
        /// </summary>
        public void InstallAppx()
        {
            // The stored install directory is passed to the utility along with a true flag; a null
            // install-details result would throw here and end Intialization.
            var installDetail = CentralDataStore.GetInstallDetailsAsync().AsTask().GetAwaiter().GetResult();
            var installPath = installDetail.InstallBinDir;
            _mspUtility.InstallAppx(true, installPath);
        }

        /// <summary>
        /// Deletes any existing DordeTor desktop shortcuts.
        /// <see cref="ShortcutHandler.HandleSessionChange(System.ServiceProcess.SessionChangeReason)"/> method is responsible for the creating new shortcut
        /// </summary>
        private void DeleteDesktopShortcuts()
        {
            try
            {
                _logger.Info("Deleting shortcuts.");

                // GetShortcutPath picks the common desktop for a Default type and the stored
                // custom path otherwise; the other three deletes do not depend on it.
                _shortcutUtility.DeleteShortcut(GetShortcutPath());

                _shortcutUtility.DeleteCommonDesktopShortcut();

                _shortcutUtility.DeleteStartMenuShortcut();

                _shortcutUtility.DeleteTaskbarShortcut();

                // CustomShortcutPath and IsDesktopShortcutCreated are removed last, so the next
                // ShortcutHandler pass starts without the stored flag or custom path. An exception
                // in any delete above skips them and is only logged.
                CentralDataStore.DeleteDeploymentDetailsAsync(EAppSetting.CustomShortcutPath).GetAsyncResult();
                CentralDataStore.DeleteDeploymentDetailsAsync(EAppSetting.IsDesktopShortcutCreated).GetAsyncResult();
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("An error occurred while deleting shortcuts | Error : {0}", ex.Message));
            }
        }

        ///Retrives the shortcut Path from central datastore
        private string GetShortcutPath()
        {
            // Uses the same selection rule as ShortcutHandler.GetShortcutPath, but the custom path
            // is read from the store only when the type is not Default.
            var shortcutType = CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.ShortcutType).GetAsyncResult() ?? String.Empty;
            var shortcutPath = shortcutType.Equals(EShortcutType.Default.ToString(), StringComparison.InvariantCultureIgnoreCase)
                               ? Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                               : CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.CustomShortcutPath).GetAsyncResult();
            _logger.Info(">> GetShortcutPath - shortcutPath value is " + shortcutPath);
            return shortcutPath;
        }

        /// <summary>
        /// Validates validate torritix update and updates registration details if old app is not unregistered.
        /// </summary>
        private void ValidateAndUpdateRegistrationDetails()
        {
            _logger.Debug($"Inside {nameof(ValidateAndUpdateRegistrationDetails)}.");

            if (_registryUtility.GetPropertyValue(ERegistryKey.WSS.ToString()).GetBoolValueFromString())
            {
                _logger.Info("Mst is present, so not deleting registration details");
            }
            else
            {

                var isAnonymousRegistered = CentralDataStore.GetRegistrationDetailsAsync().AsTask().GetAwaiter().GetResult().IsAnonymousRegistration;
                var installDetails = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult();
                _logger.Info($"isAnonymousRegistered: {isAnonymousRegistered} | VersionFrom: {installDetails.UpgradedFrom} | ToVersion: {installDetails.Version}");

                // A non-anonymous registration on a CBMultiTenant project upgraded from a version
                // starting with "3." has its registration reset and the anonymous-settings flag
                // set to true. Every other combination keeps registration and updates the version
                // instead.
                if (!isAnonymousRegistered && installDetails.ProjectType == EProjectType.CBMultiTenant && installDetails.UpgradedFrom.StartsWith("3."))
                {
                    Registration.ResetRegistrationDetailsAsync().AsTask().GetAwaiter().GetResult();
                    // set this flag to indicate anonymous registration is done in MSPUpgradeServiceStart 
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.JitPMPAnonySettingsProvided, "true").GetAsyncResult();
                }
                else
                {
                    // UpdateVersion sets JitPMPAnonySettingsProvided to false, so that flag ends
                    // up true only on the reset path above.
                    UpdateVersion();
                    if (installDetails.UpgradedFrom.StartsWith("3."))
                    {
                        // Site configuration is synced only for upgrades from a version starting
                        // with "3."; the ?. skips it if that plugin is unavailable.
                        SiteConfiguration?.SyncSiteConfigurationAsync().GetAsyncResult();
                    }
                }
            }
        }

        /// <summary>
        /// DB migration
        /// </summary>
        private void MigrateNotificationDB()
        {
            // Nothing waits on this call's result, unlike the other steps, so Intialization moves
            // straight on to the registration checks.
            NotificationManager.StartDbMigrationAsync(true);
        }
        #endregion
    }
}
