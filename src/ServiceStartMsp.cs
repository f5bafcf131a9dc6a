/*
 * Runs the agent's start-up sequence after the Windows service starts, and handles later lifecycle
 * events: service-tag changes, device deactivation, uninstallation and data-sanitization
 * schedules. Initialization calls a fixed series of steps and then subscribes handlers on the
 * agent's event bus. Most steps catch and log their own exceptions. SaveSystemInformationToWmi and
 * RegisterDdacEvents do not, so a failure there stops the steps after it. Collaborating plugins
 * are fetched from the plugin resolver on every property access, and their async calls are blocked
 * on synchronously. Uninstallation is noticed through a watched marker file, confirmed from recent
 * Application event log entries or a live event log watcher, and then carried out by
 * ProcessUninstall.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Contracts;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Sanitization;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.SystemInformation.Interfaces;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    /// <summary>
    /// Marked Windows-only because the class works with Windows services, the event log, the
    /// registry, the local machine certificate store and regsvr32/SCHTASKS.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    /// <summary>
    /// This class contains the functionality for the service start event
    /// </summary>
    public class ServiceStartMsp : Contracts.IServiceStartMsp
    {
        private readonly IAgent _agent;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(ServiceStartMsp));
        /// <summary>
        /// Name of the marker file whose creation starts the uninstall check. It is watched in the
        /// parent folder of the program data directory, not inside that directory.
        /// </summary>
        private readonly string _unInstallFileName = "DordeTorUnInstallation.txt";
        private readonly IMspUtility _mspUtility;
        private readonly IPluginResolver _pluginResolver;
        private readonly IRegistryUtility _registryUtility;
        private readonly ICertificateUtility _certificateUtility;
        /// <summary>
        /// Created by InitializeUnInstallFileWatcher, and released and set to null by OnStop.
        /// </summary>
        private FileSystemWatcher _fileSystemWatcher;
        private readonly IHelper _helper;
        private readonly ServiceProvider serviceProvider;
        private readonly IDeviceDetailsProvider _deviceDetailsProvider;
        /// <summary>
        /// Holds the folder the watcher observes. VerifyUnInstallation reads it again to build the
        /// path of the marker file it deletes.
        /// </summary>
        private string _unInstallationFilePath;
        /// <summary>
        /// Only created by SubscribeToUnInstallEvent, when no matching installer entry was found in
        /// the recent log window. Watcher_EventRecordUnInstall or OnStop disposes it.
        /// </summary>
        private EventLogWatcher _eventWatcher;
        /// <summary>
        /// Resolved lazily by RegisterGpoHandler and kept for later calls.
        /// </summary>
        private IGpoHandler _gpoHandler;
        private readonly IServiceWindowLauncher _serviceWindowLauncher;
        /// <summary>
        /// Task name to check for SA AutoUpdate scheduled task
        /// </summary>
        private const string AutoUpdateScheduledTaskName = "Torritix DordeTorAgent AutoUpdate";
        private readonly IApplicationUtility _applicationUtility;
        /// <summary>
        /// A reference to CDS
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get
            {
                // The resolver is asked again on every access, so callers that read this property
                // several times may get different instances if the resolver's result changes.
                return this._pluginResolver.GetInternalPlugin(this._agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }

        /// <summary>
        /// A reference to product code
        /// </summary>
        [SuppressMessage(category: "Microsoft.Globalization", checkId: "CA1308:NormalizeStringsToUppercase", Justification = "product code needs to be lower")]
        private string ProductCode => CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ProjectType == EProjectType.ProdAgent 
            ? "{93D44311-C3E0-4FCD-A924-BFAD0AD80525}" 
            : "{B0DDB66E-BAB8-4DAC-A438-57433A0514C8}";

        /// <summary>
        /// A reference to Registration
        /// </summary>
        public IRegistrationManager Registration
        {
            get
            {
                // Retries resolution while the plugin is null or reports PluginEnabled false.
                // Retries are configured as 12 attempts with a 5000 ms interval, so this getter
                // can block the caller for a long time when the plugin never comes up.
                var registrationManager = RetryPolicyManager.ExecuteAsync(() =>
                {
                    return _pluginResolver.GetInternalPlugin(_agent, typeof(IRegistrationManager)) as IRegistrationManager;
                }, retryOptions =>
                {
                    retryOptions.RetryWhen((plugin, retryCount) =>
                    {
                        var isRegistrationPluginRunning = plugin != null && plugin.GetAgentPluginInfo().PluginEnabled;
                        _logger.Debug($"Is Registration Plugin Running : {isRegistrationPluginRunning}");
                        return !isRegistrationPluginRunning;
                    }).SetRetryInterval(5000).RetryAttempts(12);
                }).GetAsyncResult();

                // The last result is checked again because the retry loop can end with a plugin
                // that is still null or disabled. In that case null is returned, and callers that
                // dereference it throw inside their own try/catch.
                if (registrationManager != null && registrationManager.GetAgentPluginInfo().PluginEnabled)
                {
                    return registrationManager;
                }

                _logger.Error("Failed to load registration plugin.");
                return null;
            }
        }


        /// <summary>
        /// A reference to IPolicyManager
        /// </summary>
        public IPolicyManager PolicyManager
        {
            get
            {
                return this._pluginResolver.GetInternalPlugin(this._agent, typeof(IPolicyManager)) as IPolicyManager;
            }
        }

        /// <summary>
        /// A reference to MyAccount
        /// </summary>
        public IMyAccount MyAccount
        {
            get
            {
                return this._pluginResolver.GetInternalPlugin(this._agent, typeof(IMyAccount)) as IMyAccount;
            }
        }

        /// <summary>
        /// A reference to WmiManager
        /// </summary>
        public IWmiManager Wmi
        {
            get
            {
                return this._pluginResolver.GetInternalPlugin(this._agent, typeof(IWmiManager)) as IWmiManager;
            }
        }

        /// <summary>
        /// A reference to Upload
        /// </summary>
        public IFileUpload FileUpload
        {
            get
            {
                return this._pluginResolver.GetInternalPlugin(this._agent, typeof(IFileUpload)) as IFileUpload;
            }
        }

        /// <summary>
        /// A reference to DDAC
        /// </summary>
        public IDataSanitization DataSanitization
        {
            get
            {
                return _pluginResolver.GetExternalPlugin(_agent, typeof(IDataSanitization)) as IDataSanitization;
            }
        }

        /// <summary>
        /// A reference to Scheduler
        /// </summary>
        public IScheduler Scheduler 
        {
            get
            {
                // Resolves through the static ServiceConfigurationMsp.Agent rather than the _agent
                // field captured in the constructor.
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IScheduler)) as IScheduler;
            }
        }
        /// <summary>
        /// Constructs an instance of ServiceStartMsp
        /// </summary>
        /// <param name="mspUtility">An implementation of <see cref="IMspUtility"/> </param>
        /// <param name="pluginResolver">An instance of <see cref="IPluginResolver"/> </param>
        /// <param name="serviceWindowLauncher">An instance of <see cref="IServiceWindowLauncher"/>service window launcher</param>
        /// <param name="registryUtility">An instance of <see cref="IRegistryUtility"/>registry utility</param>
        /// <param name="helper">An instance of <see cref="IHelper"/> helper</param>
        public ServiceStartMsp(IMspUtility mspUtility, IPluginResolver pluginResolver, IServiceWindowLauncher serviceWindowLauncher,
            IRegistryUtility registryUtility, IHelper helper, IApplicationUtility applicationUtility, ICertificateUtility certificateUtility)
        {
            // The agent comes from a static set before this object is built; every plugin lookup
            // and event registration below uses this captured reference.
            this._agent = ServiceConfigurationMsp.Agent;
            this._mspUtility = mspUtility;
            this._pluginResolver = pluginResolver;
            this._serviceWindowLauncher = serviceWindowLauncher;
            this._registryUtility = registryUtility;
            this._certificateUtility = certificateUtility;
            this._helper = helper;
            this._applicationUtility = applicationUtility;
            if (this.serviceProvider == null)
            {
                // Builds a service provider from the MSP dependency resolver. It is used only to
                // obtain the device details provider that VerifyServiceTagChange compares against
                // the cached data.
                this.serviceProvider = MspDependencyResolver.GetInstance().Register();
            }
            if (_deviceDetailsProvider == null)
            {
                _deviceDetailsProvider = this.serviceProvider.GetService<IDeviceDetailsProvider>();
            }
        }

        /// <summary>
        /// This method is triggered after the OnStart method call.
        /// </summary>
        public void Initialization()
        {
            // The order matters: the service-tag check runs first because a detected change wipes
            // data and calls Exit, so the later steps never run for a device whose tag changed.
            _logger.Info("Service start functionality started");

            VerifyServiceTagChange();
            // The certificate step runs before any plugin work that might depend on the agent's
            // certificate being installed.
            _helper.InstallCertificateIfNotInstalled();
            SeedInfo();
            UpdateAppx();
            // A null install details object passes null as the program data directory to the UWP
            // package marker helper.
            FileUtility.CreatePackageInstalledFileForUWP(this.CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ProgramDataDir);
            InitializeUnInstallFileWatcher();
            //Start esupport service, required for eSupport service based remediation
            StartEsupportService();
            // Register events for dependant components
            _agent.RegisterForEvent(ECentralDataStoreEvents.OnDeviceDeactivated.ToString(), OnDeviceDeactivated);
            // These subscriptions come after the start-up tag check, so a tag change reported
            // later by the data store runs the same TriggerServiceTagChangeActions path.
            _agent.RegisterForEvent(ECentralDataStoreEvents.OnServiceTagChanged.ToString(), ServiceTagChangedEvent);
            // SaveSystemInformationToWmi has no try/catch of its own, so an exception here leaves
            // AutoLaunchSAC and everything after it unrun.
            SaveSystemInformationToWmi();
            AutoLaunchSAC();
            // Revocation checking is skipped only when the deployment setting says the device has no
            // revocation list access; a missing setting keeps the check.
            CertificateUtility.CanSkipRevocationCheck = !ExtensionUtility.GetBoolValueFromString(CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.HasCertificateCRLAccess).ConfigureAwait(false).GetAwaiter().GetResult(), true);

            //Once the msp service start is executed successfully the msp ready flag is set to true
            ApplicationConstants.IsMspServiceReady = true;
            //reset all the appsettings and feature stats
            Task.Run(() => CentralDataStore.RemoveCurrentStateOnAppCloseAsync(isValidateScanCompleted: false, EScanSource.BootScan, ELaunchContext.Background).ConfigureAwait(false).GetAwaiter().GetResult());
            //Store the external loaded plugin list to data store
            _agent.DynamicValueSet("ExternalPluginsLoaded", new List<KeyValuePair<EServiceType, Type>>());
            // DDAC events are registered only after the ready flag is set and the state reset task
            // is queued. The reset task runs on the thread pool and is not awaited, so it may
            // still be running when these registrations happen.
            RegisterDdacEvents();
            RegisterGpoHandler();
            // Pending registration runs last. It reaches the Registration property, which may wait
            // through its retry loop.
            CheckAndPerformPendingRegistration();
        }

        /// <summary>
        /// This method checks for pending registration and triggers pending registration.
        /// </summary>
        private void CheckAndPerformPendingRegistration()
        {
            try
            {
                // The registry value is parsed with a default of false. A missing or unparsable
                // value counts as no MST present, which allows the pending registration check.
                var isMstPresent = _registryUtility.GetPropertyValue(ERegistryKey.IsMstPresent.ToString())
                    .GetBoolValueFromString(false);
                _logger.Info($"MstPresent : {isMstPresent}");
                if (!isMstPresent)
                {
                    var registrationDetails = CentralDataStore.GetRegistrationDetailsAsync().GetAsyncResult();
                    // Registration is attempted only when no registration id is stored. Example:
                    // details with RegistrationId "" or null details give true, so
                    // PerformPendingRegistrationAsync is called and its result is waited on.
                    if (string.IsNullOrEmpty(registrationDetails?.RegistrationId))
                    {
                        _logger.Info("Perform pending registration.");
                        Registration.PerformPendingRegistrationAsync().GetAsyncResult();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to CheckAndPerformPendingRegistration: " + ex.Message);
            }
        }

        /// <summary>
        /// One handler serves all four sanitization scheduler events. It maps the event name back
        /// to the enum and forwards the matching action. The returned task is not awaited, so the
        /// handler returns before the action finishes and the action's exceptions do not reach this
        /// method.
        /// </summary>
        private void OnTriggerDdacSanitizationFourHourJob(object sender, EventManagerArgs e)
        {
            if (!Enum.TryParse(e.EventName, out EScheduleEventName eventName))
                _logger.Error("Invalid DDAC scheduler event name");

            switch (eventName)
            {
                case EScheduleEventName.TryToResumeSanitizationJobEvent:
                    DataSanitization.HandleSanitizationActionAsync(ESanitizationAction.TryToResumeSanitization);
                    break;
                case EScheduleEventName.TryShutdownOnTimeoutEvent:
                    DataSanitization.HandleSanitizationActionAsync(ESanitizationAction.TryShutdownOnTimeout);
                    break;
                case EScheduleEventName.CheckAndTriggerSanitizationOnBootEvent:
                    DataSanitization.HandleSanitizationActionAsync(ESanitizationAction.TriggerSanitizationOnBoot);
                    break;
                case EScheduleEventName.StartSanitizationOnNextBootEvent:
                    DataSanitization.HandleSanitizationActionAsync(ESanitizationAction.StartSanitizationOnNextBoot);
                    break;
            }
        }

        /// <summary>
        /// This method registers for DDAC sanitizing scheduler events
        /// </summary>
        private void RegisterDdacEvents()
        {
            // Subscriptions happen only if the feature is enabled when the service starts. A
            // feature turned on later gets no handlers until the next start. PolicyManager is not
            // null-checked here, unlike in RegisterGpoHandler.
            if (PolicyManager.GetFeatureStateAsync(EFeatureName.IsDataSanitizationEnabled, ELaunchContext.Background).GetAsyncResult())
            {
                _agent.RegisterForEvent(EScheduleEventName.TryToResumeSanitizationJobEvent.ToString(), OnTriggerDdacSanitizationFourHourJob);
                _agent.RegisterForEvent(EScheduleEventName.TryShutdownOnTimeoutEvent.ToString(), OnTriggerDdacSanitizationFourHourJob);
                _agent.RegisterForEvent(EScheduleEventName.CheckAndTriggerSanitizationOnBootEvent.ToString(), OnTriggerDdacSanitizationFourHourJob);
                _agent.RegisterForEvent(EScheduleEventName.StartSanitizationOnNextBootEvent.ToString(), OnTriggerDdacSanitizationFourHourJob);

                _logger.Info("Subscribed all the necessary data sanitization scheduler events");
            }
        }

        /// <summary>
        /// Register GPO handler
        /// </summary>
        private void RegisterGpoHandler()
        {
            try
            {
                // The comparison with true makes a null PolicyManager, a null result and false all
                // take the skip branch.
                if (PolicyManager?.GetFeatureStateAsync(EFeatureName.IsGpoBasedDeploymentEnabled, ELaunchContext.OfflineContext).GetAsyncResult() != true)
                {
                    _logger.Info($"Policy {EFeatureName.IsGpoBasedDeploymentEnabled} is not enabled. Skipping deployment registry watcher.");
                    return;
                }

                // The handler is resolved from the shared resolver's ServiceProvider, not from the
                // serviceProvider field built in the constructor.
                _gpoHandler ??= MspDependencyResolver.GetInstance().ServiceProvider.GetService<IGpoHandler>();
                _gpoHandler?.SetUpRegistryWatcherForGroupPolicyChanges(@"SOFTWARE\\Policies\\Torritix\\DordeTorAgent\\Deployment");
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to register GPO handler : " + ex.Message);
            }
        }

        /// <summary>
        /// This method will check if the service tag is changed when the msp is started
        /// </summary>
        private void VerifyServiceTagChange()
        {
            try
            {
                var installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // The tag check is skipped for builds with a non-blank Build value other than ITG
                // (compared ignoring case). Example: Build "Prod" returns here; Build "itg", an
                // empty Build or null install details continue to the comparison.
                if (installDetails != null && !string.IsNullOrWhiteSpace(installDetails.Build) && !installDetails.Build.Equals(Convert.ToString(EEnvironmentType.ITG), StringComparison.InvariantCultureIgnoreCase))
                    return;

                var cachedDetails = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                var currentDetails = _deviceDetailsProvider.GetDeviceDetails();
                // The cached tag is compared with the freshly read tag after trimming, ignoring
                // case. A current tag of null never matches and is treated as a change. A null
                // cached tag throws, and the catch below logs it.
                if (!cachedDetails.ServiceTag.Equals(currentDetails.ServiceTag?.Trim(), StringComparison.InvariantCultureIgnoreCase))
                {
                    _logger.Info("ServiceTag change detected, started clearing all data");
                    TriggerServiceTagChangeActions();
                    return;
                }

                // Only when the tags match are the current device details written back to the
                // store.
                _mspUtility.UpdateAndSaveDeviceDetails(currentDetails);
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred while Verify ServiceTag Change in ServiceStartMsp: " + ex.Message);
            }

        }
        /// <summary>
        /// Verify if we can trigger AutoLaunch
        /// </summary>
        private void AutoLaunchSAC()
        {
            try
            {
                var isSAAutoLaunch = this.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsSAAutoLaunch).ConfigureAwait(false).GetAwaiter().GetResult();
                _logger.Debug("Check if AutoLaunch is to be triggered after restart from ServiceStartMsp - IsSAAutoLaunch: " + isSAAutoLaunch);

                // Exact, case-sensitive comparison: only the string "true" triggers a launch, so
                // "True" or a missing setting does nothing.
                if (isSAAutoLaunch == "true")
                {
                    // A launch needs an active user session. The flag is cleared before launching
                    // so a later restart does not launch again. Without a session, the launch is
                    // deferred to the next user session change event.
                    var identity = _serviceWindowLauncher.GetImpersonatedIdentity(onlyActiveUser: true);
                    if (identity is not null)
                    {
                        CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsSAAutoLaunch, "false");
                        _serviceWindowLauncher.LaunchUWP("TorritixInc.TorritixDordeTorforPCs_htrsf667h5kn2", "App", "?launch/");
                    }
                    else
                    {
                        _agent.RegisterForEvent(ECustomEvent.OnUserSessionChange.ToString(), AutoLaunchForSessionChange);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred while AutoLaunchSAC in ServiceStartMsp: " + ex.Message);
            }
        }

        /// <summary>
        /// Repeats the launch attempt on each session change until an active user identity is
        /// found. It then clears the flag, launches, and unsubscribes itself so later session
        /// changes do nothing.
        /// </summary>
        private void AutoLaunchForSessionChange(object sender, EventManagerArgs e)
        {
            try
            {
                _logger.Debug("AutoLaunchForSessionChange is triggered");
                var identity = _serviceWindowLauncher.GetImpersonatedIdentity(onlyActiveUser: true);
                if (identity is not null)
                {
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsSAAutoLaunch, "false");
                    _serviceWindowLauncher.LaunchUWP("TorritixInc.TorritixDordeTorforPCs_htrsf667h5kn2", "App", "?launch/");
                    _agent.UnregisterForEvent(ECustomEvent.OnUserSessionChange.ToString(), AutoLaunchForSessionChange);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred while AutoLaunchForSessionChange in ServiceStartMsp: " + ex.Message);
            }
        }

        /// <summary>
        /// Update the appsetting before service start
        /// </summary>
        private void SeedInfo()
        {
            try
            {
                // Resets the navigation flag at every start. The save task is not awaited, so a
                // failure after it starts is not caught here.
                this.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.isMSPNavigating, "false");
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred while SeedInfo: " + ex.Message);
            }
        }

        /// <summary>
        /// This method is to check the installed version and update or remove the Uwp
        /// </summary>
        private void UpdateAppx()
        {
            try
            {
                // Null install details make this throw; the catch logs it and the Appx update is
                // skipped.
                string installPath = this.CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult().InstallBinDir;
                string appXLocation = this.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.UWPInstallPath).ConfigureAwait(false).GetAwaiter().GetResult();

                _mspUtility.UpdateAppx(installPath, appXLocation);
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred while UpdateAppx: " + ex.Message);
            }
        }
      

            /// <summary>
            /// This method is to initialize 
            /// File watcher watch for uninstallation file
            /// </summary>
        private void InitializeUnInstallFileWatcher()
        {
            try
            {
                string programDataPath = this.CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult().ProgramDataDir;
                // The watcher observes the parent of the program data directory. Example: a
                // ProgramDataDir of D:\Data\Agent gives D:\Data, watched for the marker file name
                // only.
                _unInstallationFilePath = Directory.GetParent(programDataPath).FullName;

                _logger.Debug("Creating UnInstall-FileSystemWatcher on : " + _unInstallationFilePath + "\\" + _unInstallFileName);

                _fileSystemWatcher = new FileSystemWatcher(_unInstallationFilePath, _unInstallFileName);
                // The handler is removed before it is added so that running this method again on
                // the same watcher does not subscribe twice.
                _fileSystemWatcher.Created -= new FileSystemEventHandler(VerifyUnInstallation);
                _fileSystemWatcher.Created += new FileSystemEventHandler(VerifyUnInstallation);
                // Events only start flowing once EnableRaisingEvents is set; only creation of the
                // named file is handled.
                _fileSystemWatcher.EnableRaisingEvents = true;
                GC.KeepAlive(_fileSystemWatcher);
                _logger.Info("File watcher for uninstallation is started");
            }
            catch (Exception ex)
            {
                _logger.Error(string.Concat("Error occurred while initializing the UnInstall FileSystemWatcher : " + ex.Message));
            }
        }

        /// <summary>
        /// This method is invoked to save system information to WMI.
        /// </summary>
        private void SaveSystemInformationToWmi()
        {
            _logger.Info($"Attempting to save system information to WMI.");
            // WMI is written only when the agent-initiated-actions feature is enabled in the
            // offline context.
            if (!PolicyManager.GetFeatureStateAsync(EFeatureName.EnableAgentInitiatedActions, ELaunchContext.OfflineContext).GetAsyncResult())
            {
                _logger.Info($"Feature {EFeatureName.EnableAgentInitiatedActions} is not enabled.");
                return;
            }
            Wmi.SaveSystemInformationAsync().GetAsyncResult();
        }

        /// <summary>
        /// This method triggered whenever the uninstallation txt file created
        /// It checks if the program file folder empty or not
        /// </summary>
        ///<param name="sender">sender</param>
        ///<param name="e">e</param>
        private void VerifyUnInstallation(object sender, FileSystemEventArgs e)
        {
            try
            {
                _logger.Info("VerifyUnInstallation  is started");

                using EventLog eventlog = new EventLog();
                eventlog.Log = "Application";
                var currentTime = DateTime.Now;
                var productCode = ProductCode;
                // Keeps entries from the last eight minutes that are either Information entries or
                // from source MsiInstaller, and whose message contains the product code. Example:
                // at 10:00 the window is after 09:52 and up to 10:00.
                var installerUnInstallEvent = eventlog.Entries.Cast<EventLogEntry>().
                    Where(x => x.TimeGenerated > currentTime.AddMinutes(-8) && x.TimeGenerated <= currentTime).
                    Where(x => x.EntryType == EventLogEntryType.Information || x.Source == "MsiInstaller").
                     Where(x => x.Message.Contains(productCode));
                // No matching recent entry means the uninstall has not been logged yet, so a live
                // watcher waits for it. A match means uninstall is already under way and cleanup
                // runs now.
                if ((installerUnInstallEvent != null && installerUnInstallEvent.Count() == 0) || installerUnInstallEvent == null)
                {
                    _logger.Info("SubscribeToUnInstallEvent  is started");
                    SubscribeToUnInstallEvent();
                }
                else
                {
                    _logger.Info("ProcessUninstall  is started");
                    ProcessUninstall();
                }
                // The marker file is deleted whichever branch ran, so the next creation of the
                // file raises a new event.
                string filePath = Path.Combine(_unInstallationFilePath, _unInstallFileName);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                // Removing the handler means later creations of the marker file in this run are
                // ignored. Delegates to the same method on the same instance compare equal, so
                // this detaches the original subscription.
                _fileSystemWatcher.Created -= new FileSystemEventHandler(VerifyUnInstallation);
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while verifying the VerifyUnInstallation: " + ex.Message);
            }
        }

        /// <summary>
        /// This method is used to stop the filesystem watcher when service stopped
        /// </summary>
        public void OnStop()
        {
            // Stopping events before disposing keeps a pending create from reaching the handler
            // during teardown. Fields are set to null, so a second call does nothing.
            if (_fileSystemWatcher != null)
            {
                _fileSystemWatcher.EnableRaisingEvents = false;
                _fileSystemWatcher.Created -= new FileSystemEventHandler(VerifyUnInstallation);
                _fileSystemWatcher.Dispose();
                _fileSystemWatcher = null;
            }
            _eventWatcher?.Dispose();
            _eventWatcher = null;
        }

        /// <summary>
        ///  Invoked when uninstall setup triggered.
        ///  Uninstall DataCollector, clean app data, deregister device and clear logs and unregister Dlls
        /// </summary>
        private void ProcessUninstall()
        {
            try
            {
                _logger.Info("ProcessUninstall is started now");
                // The global flag is set first so other components can see an uninstall is in
                // progress before any cleanup starts.
                ApplicationConstants.UninstallTriggered = true;

                // A single try covers every step. If any call throws, including a null plugin from
                // the resolver or from the Registration property, all later steps are skipped.
                INotificationManager notificationManager = _pluginResolver.GetInternalPlugin(_agent, typeof(INotificationManager)) as INotificationManager;
                // The toast clearing task is started but not awaited, so cleanup continues without
                // waiting for it.
                notificationManager.ClearAllToastNotificationsAsync();
                _logger.Info("UnInstallAppx is started now");
                _mspUtility.UnInstallAppx();
                DeRegisteringDlls();
                DeleteAutoUpdateScheduledTask();
                DeleteCertificate("DordeTor");
                Wmi.ClearAllLogsAsync().GetAsyncResult();
                Wmi.UninstallWmiClassesAsync().GetAsyncResult();
                // Collections are uploaded and an access token is fetched before deregistration,
                // which is the final step and uses that token.
                FileUpload.UploadCollectionsAsync(EUploadType.Ondemand).ConfigureAwait(false).GetAwaiter().GetResult();
                string accessToken = MyAccount.GetAccessTokenAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                Registration.DeRegisterAsync(accessToken).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while uninstall process: " + ex.Message);
            }
        }

        /// <summary>
        /// Subscribe to the Uninstall event
        /// </summary>
        private void SubscribeToUnInstallEvent()
        {
            try
            {
                _logger.Info("Subscribing to the UnInstallation");
                // Watches for new Application log records from provider MsiInstaller with event ID
                // 1040. Each record is checked against the product code in the handler.
                var query = new EventLogQuery("Application", PathType.LogName, "*[System[Provider[@Name='MsiInstaller'] and (EventID=1040)]]");
                _eventWatcher = new EventLogWatcher(query);
                // Detaching before attaching avoids a double subscription if this watcher instance
                // already had the handler.
                _eventWatcher.EventRecordWritten -= Watcher_EventRecordUnInstall;
                _eventWatcher.EventRecordWritten += new EventHandler<EventRecordWrittenEventArgs>(Watcher_EventRecordUnInstall);
                _eventWatcher.Enabled = true;
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred while subscribing to the event for SubscribeToUnInstallEvent " + ex.Message);
            }
        }

        /// <summary>
        /// This method triggered when the event verification is completed
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">arguments for event</param>
        private void Watcher_EventRecordUnInstall(object sender, EventRecordWrittenEventArgs e)
        {
            bool isOtherProductEvent = false;
            try
            {
                _logger.Info("Watcher_EventRecordUnInstall  is started");
                if (e == null || e.EventRecord == null)
                {
                    _logger.Info("Watcher_EventRecordUnInstall null is started");
                    return;
                }
                _logger.Info("Watcher_EventRecordUnInstall not null is started");
                // The product code is searched in the record's full XML, ignoring case under the
                // current culture. Records for other products leave the watcher running for the
                // next record.
                isOtherProductEvent = !e.EventRecord.ToXml().Contains(ProductCode, StringComparison.CurrentCultureIgnoreCase);
                if (!isOtherProductEvent)
                {
                    _logger.Info("ProcessUninstall is started");
                    // Once cleanup has run, or the record was null, isOtherProductEvent is false,
                    // so the finally block tears the watcher down.
                    ProcessUninstall();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while processing Watcher_EventRecordUnInstall :  " + ex.Message);
            }
            finally
            {
                // Runs in finally, so the watcher is disposed after this product's record, or if
                // processing threw; a record of another product keeps it watching.
                if (_eventWatcher != null && !isOtherProductEvent)
                {
                    // Disabled before disposal so no further records are delivered while it is
                    // released.
                    _eventWatcher.Enabled = false;
                    _eventWatcher.Dispose();
                    _eventWatcher = null;
                }
            }
        }

        /// <summary>
        /// This method is used to check and start esupport service
        /// </summary>
        private void StartEsupportService()
        {
            try
            {
                // A null plugin makes the next call throw; the catch logs it and start-up
                // continues.
                IEsupport eSupportPlugin = this._pluginResolver.GetInternalPlugin(this._agent, typeof(IEsupport)) as IEsupport;
                eSupportPlugin.StartEsupportServiceAsync().GetAsyncResult();
            }
            catch (Exception ex)
            {
                _logger.Error("Error Occurred while StartEsupportService: " + ex.Message);
            }
        }

        private void DeRegisteringDlls()
        {
            try
            {
                // Builds the full path to the 32-bit regsvr32 under the Windows folder.
                // Path.Combine below returns this rooted second argument unchanged, ignoring
                // SystemDirectory.
                var fileNameRegsvr32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64\\regsvr32.exe");
                var programFilesPath = Environment.ExpandEnvironmentVariables("%ProgramW6432%");
                // %ProgramW6432% expands to the 64-bit Program Files folder. /u unregisters the
                // COM host DLL and /s suppresses dialogs; the path is quoted because it may
                // contain spaces.
                var argumentDeployEncryption = "\"" + programFilesPath +
                    "\\TORRITIX\\DordeTorAgent\\bin\\Torritix.DordeTor.Client.Agent.DeploymentFileEncryption.comhost.dll\" /u /s";
                _serviceWindowLauncher.StartProcess(Path.Combine(Environment.SystemDirectory, fileNameRegsvr32), argumentDeployEncryption, false, null, null);
            }
            catch (Exception ex)
            {
                _logger.Info("Error occurred while DeRegitering DeploymentEncryption: " + ex.Message);
            }
        }

        private void DeleteCertificate(string certName)
        {
            try
            {
                // The CN= prefix is added so a name N matches any certificate whose issuer string
                // contains CN=N.
                certName = "CN=" + certName;
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // Searches the local machine Root store and removes only the first certificate
                // whose issuer matches. Other matches stay, and no match leaves the store
                // unchanged.
                X509Certificate2 certificate = store.Certificates.Cast<X509Certificate2>().FirstOrDefault((cert) => cert.Issuer.Contains(certName));

                if (certificate != null)
                {
                    store.Remove(certificate);
                }
                store.Close();
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while deletion of certificate: " + ex.Message);
            }
        }

        /// <summary>
        /// Deleted scheduled task for DordeTor AutoUpdate
        /// </summary>
        private void DeleteAutoUpdateScheduledTask()
        {
            try
            {
                // /f deletes the task without asking for confirmation. The task name is quoted
                // because it contains spaces.
                string arguments = $"/delete /tn \"{AutoUpdateScheduledTaskName}\" /f";
                _serviceWindowLauncher.StartProcess(Path.Combine(Environment.SystemDirectory, "SCHTASKS.exe"), arguments, true, null, null);
            }
            catch (Exception ex)
            {
                _logger.Error("Some Error occurred while executing the SCHTASK delete command. " + "Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// On deactivation the local databases are wiped and the agent service restarted, so it
        /// starts again with no stored state.
        /// </summary>
        private void OnDeviceDeactivated(object sender, EventManagerArgs e)
        {
            _logger.Info($"Event Triggered : {ECentralDataStoreEvents.OnDeviceDeactivated}");
            // The program data path is read before DeleteDatabases, because that method disposes
            // the data store first.
            var programDataDirectoryPath = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult().ProgramDataDir;
            // Delete databases and restart service
            DeleteDatabases(programDataDirectoryPath);
            AgentServiceUtility.DoDordeTorServiceRestart(_certificateUtility, _serviceWindowLauncher);
        }

        /// <summary>
        /// This method triggered when the service tag changed
        /// </summary>
        public void ServiceTagChangedEvent(object sender, EventManagerArgs e)
        {
            TriggerServiceTagChangeActions();
        }

        /// <summary>
        /// Runs both at start-up and from the OnServiceTagChanged event. The order matters:
        /// deregistration comes while tokens and registration data still exist, files and DDV
        /// archives go next, then databases, which disposes the data store. Registry flags are
        /// reset last, before Exit.
        /// </summary>
        private void TriggerServiceTagChangeActions()
        {
            try
            {
                _logger.Info("Triggering ServiceTag change actions");
                // The program data path is read once up front, because DeleteDatabases disposes
                // the data store and later reads would no longer work.
                string programDataDirectoryPath = this.CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult().ProgramDataDir;
                DeRegisterDevice();
                DeleteFilesAndLogs(programDataDirectoryPath);
                DeleteDDVArchiveFolderContent();
                DeleteDatabases(programDataDirectoryPath);
                RegistryChanges();
                _logger.Info("ServiceTag change actions completed");
                _logger.Info("Restart Server - auto start happens");
                // Exit is expected to end the service process; the log above notes the service
                // then starts again.
                this._mspUtility.Exit();
            }
            catch(Exception ex)
            {
                _logger.Error("Exception occurred while triggering ServiceTag change actions " + ex.Message);
                // If any step throws, the agent's own service is stopped through the Service
                // Control Manager instead of exiting through the utility.
                var serviceMonitor = new ServiceController("DordeTorAgent");
                if (serviceMonitor.Status.Equals(ServiceControllerStatus.Running))
                {
                    serviceMonitor.Stop();
                }
            }
        }

        private void DeRegisterDevice()
        {
            try
            {
                _logger.Info("Attempting to Deregister Device.");
                // The device is marked invalid and the call is waited on before deregistering. The
                // flag stays set even if the token or deregistration call fails.
                this.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsDeviceInValid, true.ToString()).GetAsyncResult();
                // Plugins are resolved directly instead of through the Registration property, so
                // this path skips the registration retry wait and accepts a disabled plugin.
                IMyAccount myAccountPlugin = this._pluginResolver.GetInternalPlugin(this._agent, typeof(IMyAccount)) as IMyAccount;
                IRegistrationManager registrationPlugin = this._pluginResolver.GetInternalPlugin(this._agent, typeof(IRegistrationManager)) as IRegistrationManager;
                string accessToken = myAccountPlugin.GetAccessTokenAsync().GetAsyncResult();
                registrationPlugin.DeRegisterAsync(accessToken).GetAsyncResult();

            }
            catch (Exception ex)
            {
                _logger.Error("An Exception occurred while trying to deregister with old Service tag : " + ex.Message);
            }
        }

        private void DeleteDatabases(string programDataDirectoryPath)
        {
            try
            {
                // The data store is disposed before its database folder is emptied. No data store
                // call in this class should follow this on the same run.
                this.CentralDataStore.CDSDispose();
                _logger.Info("Attempting to delete databases.");
                var dbFolderPath = Path.Combine(programDataDirectoryPath, "db");
                bool isDbDeletionSuccess = false;
                // Deletion is retried while it reports failure: 3 attempts with a 10000 ms
                // interval. The final result is passed through OnEndRetry and then ignored, so a
                // persistent failure is only visible in the retry log lines.
                RetryPolicyManager.ExecuteAsync(() =>
                {
                    _logger.Info(">> Attempting to delete databases from " + dbFolderPath);
                    isDbDeletionSuccess = DirectoryUtility.DeleteFilesInDirectory(dbFolderPath);
                    return isDbDeletionSuccess;
                }, retryOptions =>
                {
                    retryOptions.RetryWhen((x, retryCount) => !isDbDeletionSuccess)
                    .SetRetryInterval(10000)
                    .RetryAttempts(3)
                    .OnEndRetry((x, retryCount) =>
                    {
                        return x;
                    });
                }).GetAsyncResult();
            }
            catch (Exception ex)
            {
                _logger.Error("An Exception occurred while trying to delete databases : " + ex.Message);
            }
        }

        private void DeleteFilesAndLogs(string programDataDirectoryPath)
        {
            try
            {
                _logger.Info("Attempting to clean up file and logs.");
                // Only these fixed subfolders of the program data directory are cleared. The db
                // folder is left to DeleteDatabases, and other log folders are kept.
                var dirsToDelete = new List<string>()
                {
                    Path.Combine(programDataDirectoryPath, "ClickFeed"),
                    Path.Combine(programDataDirectoryPath, "Downloads", "Config"),
                    Path.Combine(programDataDirectoryPath, "FullSysInfo"),
                    Path.Combine(programDataDirectoryPath, "reports"),
                    Path.Combine(programDataDirectoryPath, "logs", "ClickStream"),
                    Path.Combine(programDataDirectoryPath, "logs", "Driver"),
                    Path.Combine(programDataDirectoryPath, "logs", "HardwareActivity"),
                    Path.Combine(programDataDirectoryPath, "logs", "installer"),
                    Path.Combine(programDataDirectoryPath, "logs", "OsRecovery"),
                    Path.Combine(programDataDirectoryPath, "logs", "SoftwareActivity")
                };

                // Missing folders are skipped. For each existing one, the top-level files are
                // deleted and then every subfolder is deleted recursively, leaving the folder
                // itself empty but present. One failure ends the loop, because the try/catch wraps
                // the whole method.
                foreach(var path in (dirsToDelete.Where(path => Directory.Exists(path))))
                {
                    DirectoryUtility.DeleteFilesInDirectory(path);
                    var dirInfo = new DirectoryInfo(path);
                    foreach(var dir in dirInfo.GetDirectories())
                    {
                        dir.Delete(true);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while deleting the files and logs : " + ex.Message);
            }
        }

        private void RegistryChanges()
        {
            try
            {
                _logger.Info("Updating registry for service tag change.");
                string firstServiceStartValueName = "FirstServiceStart";
                string isUpgradeValueName = "IsUpgrade";
                // FirstServiceStart is written as "true" only when it does not already parse as
                // true. IsUpgrade is always reset to "false", so the next start behaves like a
                // first, non-upgrade start.
                string firstServiceStartValue = _registryUtility.GetPropertyValue(firstServiceStartValueName);
                if (!ExtensionUtility.GetBoolValueFromString(firstServiceStartValue))
                {
                    _registryUtility.SetPropertyValue(firstServiceStartValueName, "true");
                }
                _registryUtility.SetPropertyValue(isUpgradeValueName, "false");
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while updating Registry : " + ex.Message);
            }
        }

        /// <summary>
        /// This method will stop and start DDVRulesProecessor and DDVCollectorSvcApi service and this will cleaup its archive folder
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "Excluded from code coverage since DDVRulesProcessorService will not be available in the server.")]
        private void DeleteDDVArchiveFolderContent()
        {
            // Order: stop the rules processor, wait up to 60000 ms for it to stop, clear the
            // archive, restart the DDV services, then request a new summary file. A failed stop is
            // logged and the archive deletion is still attempted.
            _logger.Info("DeleteDDVArchiveFolderContent Triggered");
            try
            {
                var serviceMonitor = new ServiceController("DDVRulesProcessor");
                var serviceTimeout = TimeSpan.FromMilliseconds(60000);

                if (serviceMonitor.Status.Equals(ServiceControllerStatus.Running))
                {
                    try
                    {
                        serviceMonitor.Stop();
                        serviceMonitor.WaitForStatus(ServiceControllerStatus.Stopped, serviceTimeout);
                        _logger.Info("DDV service Stopped");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error occurred while stopping DDV service - " + ex.Message);
                    }
                }

                // The registry location is preferred; GetDDVArchiveDirectory falls back to a fixed
                // path under CommonApplicationData when the value is empty.
                var ddvArchiveDirectory = GetDDVArchiveDirectory();
                if (!String.IsNullOrEmpty(ddvArchiveDirectory))
                {
                    DirectoryUtility.DeleteFilesInDirectory(ddvArchiveDirectory);
                }

                RestartDDVService();

                _applicationUtility.GenerateDDVSummaryFileimmediately();
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while stopping and starting the  DDV services - " + ex.Message);
            }
        }

        private string GetDDVArchiveDirectory()
        {
            // Reads ArchiveLocation from the DDV registry key. A null or empty value falls back to
            // CommonApplicationData\Torritix\TorritixDataVault\Archive.
            string archiveDirectory = _registryUtility.GetPropertyValue("ArchiveLocation", "SOFTWARE\\Torritix Inc.\\TorritixDataVault");
            _logger.Debug("Archive Path got from DDV registry is " + archiveDirectory);

            if (String.IsNullOrEmpty(archiveDirectory))
            {
                archiveDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "TorritixDataVault", "Archive");
            }

            return archiveDirectory;
        }

        /// <summary>
        /// Three services are checked in a fixed order. Each is started only when its status is
        /// Stopped or Paused, so a running service is left alone. An exception on one skips the
        /// ones after it.
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "Excluded from code coverage since DDVCollectorSvcApiService, DDVRulesProcessorService, DDVDataCollectorService will not be available in the server")]
        private void RestartDDVService()
        {
            _logger.Info("Restart DDV Service Triggered");
            try
            {
                var serviceMonitor = new ServiceController("DDVCollectorSVCAPi");

                // ServiceController reads the status when Status is first accessed, so this
                // condition reflects the state at this point in the run.
                if (serviceMonitor.Status.Equals(ServiceControllerStatus.Stopped) || serviceMonitor.Status.Equals(ServiceControllerStatus.Paused))
                {
                    _logger.Info("Starting DDVCollectorSvcApiService");
                    serviceMonitor.Start();
                }

                serviceMonitor = new ServiceController("DDVRulesProcessor");

                if (serviceMonitor.Status.Equals(ServiceControllerStatus.Stopped) || serviceMonitor.Status.Equals(ServiceControllerStatus.Paused))
                {
                    _logger.Info("Starting DDVRulesProcessorService");
                    serviceMonitor.Start();
                }

                serviceMonitor = new ServiceController("DDVDATACollector");

                if (serviceMonitor.Status.Equals(ServiceControllerStatus.Stopped) || serviceMonitor.Status.Equals(ServiceControllerStatus.Paused))
                {
                    _logger.Info("Starting DDVDataCollectorService");
                    serviceMonitor.Start();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while starting the DDV services - " + ex.Message);
            }
        }
    }
}
