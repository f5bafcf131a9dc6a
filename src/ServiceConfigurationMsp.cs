/*
 * Starts the service-side configuration plugin. On start it builds a dependency container on a
 * background task, resolves helper services and workflow job objects, and schedules recurring jobs
 * with the scheduler plugin. It also subscribes agent events that route to those jobs, then runs
 * first-start, upgrade or normal service-start initialization and ensures the asymmetric data
 * files exist. Other plugins are reached through `_pluginResolver` each time a property is read,
 * so the properties only work after the start task has resolved it. The static `Agent` is shared
 * by every handler. A completion flag and an agent event mark the end of startup.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.DomainModel;
using Microsoft.Extensions.DependencyInjection;
using Torritix.DordeTor.Client.SecurityHelper;
using System;
using Torritix.DordeTor.Client.DomainModel.Notification;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Linq;
using System.Collections.Generic;
using System.ServiceProcess;
using Torritix.Client.Framework.Contracts;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    #region Plugin Properties

    // Declares the plugin identity from the private constants, the interface it publishes, the
    // other plugins it needs (each at version 1.0), and restricts it to Windows.
    [Plugin(ServiceConfigurationMsp.PluginId,
            ServiceConfigurationMsp.PluginName,
            Version = ServiceConfigurationMsp.PluginVersion)]
    [Descriptor(Description = ServiceConfigurationMsp.PluginDesc)]
    [Publisher(Name = ServiceConfigurationMsp.PublisherCompany,
               Website = ServiceConfigurationMsp.PublisherWebsite,
               Support = ServiceConfigurationMsp.PublisherSupport)]

    [PublishedInterface(typeof(IServiceConfigurationMsp))]

    [PluginRequires(Id = "{7c9e6679-7425-40de-944b-e07fc1f90ae7}", Version = "1.0")]
    [PluginRequires(Id = "{120ac668-64cc-4ff5-9531-ce66a31aaed4}", Version = "1.0")]
    [PluginRequires(Id = "{2cf927b4-66b1-43e0-b519-ef47cd77ab05}", Version = "1.0")]
    [PluginRequires(Id = "{73bc2b08-24b1-4c6b-b4fc-2fe2d110ae84}", Version = "1.0")]
    [PluginRequires(Id = "{54164536-ae16-404e-a2a2-7c655b81fa3b}", Version = "1.0")]
    [PluginRequires(Id = "{fbe3f4b8-4ca0-45ee-bfc4-042defafa9cc}", Version = "1.0")]
    [PluginRequires(Id = "{D6F1BF9E-1A00-4774-916F-AB09476C07D9}", Version = "1.0")]
    [PluginRequires(Id = "{403AE8A6-016E-47CE-BEF7-CDD2FE571A5D}", Version = "1.0")]
    [PluginRequires(Id = "{07102f67-1231-47ea-81d1-e954ae73a8f9}", Version = "1.0")]
    [PluginRequires(Id = "{90fc112c-d4d6-48f7-8388-17bd13e16a38}", Version = "1.0")]
    [PluginRequires(Id = "{A3E2D1F6-24BA-42B0-B57E-E2352A888E3E}", Version = "1.0")]
    [PluginRequires(Id = "{0111557f-979c-461d-aad5-324393d2be06}", Version = "1.0")]

    [SupportedOSPlatform("windows")]
    #endregion
    public class ServiceConfigurationMsp : IAgentPlugin, IServiceConfigurationMsp
    {
        #region Private Members

        /// <summary>
        /// Service start and update related task Msp
        /// </summary>
        private IServiceStartMsp _serviceStartMsp;

        /// <summary>
        /// Instance variable to the First service start Msp
        /// </summary>
        private IFirstServiceStartMsp _firstServiceStartMsp;

        /// <summary>
        /// Instance variable to the UpgradeServiceStartMsp
        /// </summary>
        private IUpgradeServiceStartMsp _upgradeServiceStartMsp;

        /// <summary>
        /// Instance variable to the CertificateUtilityExtn
        /// </summary>
        private ICertificateUtilityExtn _certificateUtilityExtn;

        // These constants feed both the class attributes and GetAgentPluginInfo, so editing one
        // changes the declared identity and the reported info together.
        private const string PluginName = "ServiceConfigurationMsp";
        private const string PluginVersion = "1.0";
        private const string PluginId = "{d4375dba-9fb3-41a6-9cd7-a62ad3ee33d5}";
        private const string PluginDesc = "ServiceConfigurationMsp Plugin";
        private const string PublisherCompany = "Torritix Inc.";
        private const string PublisherWebsite = "https://torritix.com";
        private const string PublisherSupport = "DordeTor Client";
        // Assigned during OnServiceMSPPluginStart; every plugin property below reads through it,
        // so it must be set before any of them is read.
        private IPluginResolver _pluginResolver;
        // The job fields from here on are re-resolved on every start call and invoked only by the
        // scheduled-event handlers registered in RegisterWorkFlowJobs.
        private IFirstHalfHourWorkflowTasks _firstHalfHourWorkflowTasks;
        private IHalfhourWorkflowJob _halfhourWorkflowJob;
        private IDailyWorkflowJob _dailyWorkflowJob;
        /// <summary>
        /// Instance variable to the WeeklyWorkflowJob
        /// </summary>
        private IWeeklyWorkflowJob _weeklyWorkflowJob;
        /// <summary>
        /// Instance variable to the FourteenDaysWorkFlowJob
        /// </summary>
        private IFourteenDaysWorkFlowJob _fourteenDaysWorkFlowJob;
        /// <summary>
        /// Hands the session change reason to each session change handler resolved for this device.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">The reason is the event data.</param>
        private void OnUserSessionChange(object sender, EventManagerArgs e)
        {
            // GetService returns null for an unregistered service, and OfType drops nulls and any
            // object that does not implement ISessionChangeHandler, so only resolved handlers are
            // called.
            var handlers = new object[] { ShortcutHandler, serviceProvider.GetService<IUiRestartHandler>(), serviceProvider.GetService<IRdpSessionRefreshHandler>() };
            // Handlers are called in array order: shortcut handler, UI restart handler, then RDP
            // session refresh handler.
            foreach (ISessionChangeHandler handler in handlers.OfType<ISessionChangeHandler>())
            {
                // The event payload must hold a SessionChangeReason; any other payload type fails
                // the cast and stops the loop.
                handler.HandleSessionChange((SessionChangeReason)e.Data);
            }
        }

        /// <summary>
        /// Weekly diags job
        /// </summary>
        private IWeeklyDiagsJob _weeklyDiagsJob;

        // Built once by MspDependencyResolver on the first start and reused by later starts and by
        // ShortcutHandler.
        private ServiceProvider serviceProvider;
        private IServiceWindowLauncher _serviceWindowLauncher;
        private IShortcutUtility _shortCutUtility;
        private IHalfHourlyGroupPolicyCheckWorkflowJob _halfHourlyGroupPolicyCheckWorkflowJob;
        private IShortcutHandler _shortCutHandler;
        // Shared by all instances of this plugin type, since it is created from the type rather
        // than the instance.
        private readonly ILogger _logger = LogManager.GetLogger(typeof(ServiceConfigurationMsp));
        // Set to true only as the last step of OnServiceMSPPluginStart; an exception anywhere
        // earlier in startup leaves it false.
        private bool _isServiceStartComplete;

        // Supplies the Upgrade registry value that DoServiceIntialization combines with the stored
        // app settings.
        private IRegistryUtility _registryUtility;

        #endregion Private Members
        #region Properties

        /// <summary>
        /// Instance variable to access NotificationManager plugin functionalities
        /// </summary>
        public INotificationManager NotificationManager => _pluginResolver.GetInternalPlugin(Agent, typeof(INotificationManager)) as INotificationManager;

        /// <summary>
        /// Instance variable to access policy Manager plugin functionalities
        /// </summary>
        public IPolicyManager PolicyManager => _pluginResolver.GetInternalPlugin(Agent, typeof(IPolicyManager)) as IPolicyManager;

        /// <summary>
        /// Instance variable to access ScheduleScan plugin functionalities
        /// </summary>
        public IScheduleScan ScheduleScan => _pluginResolver.GetInternalPlugin(Agent, typeof(IScheduleScan)) as IScheduleScan;

        /// <summary>
        /// Instance variable to access IoTPlugIn plugin functionalities
        /// </summary>
        public IIotPlugin IoTPlugIn => _pluginResolver.GetInternalPlugin(Agent, typeof(IIotPlugin)) as IIotPlugin;

        /// <summary>
        /// Instance variable to access scheduler
        /// </summary>
        public IScheduler Scheduler => _pluginResolver.GetInternalPlugin(Agent, typeof(IScheduler)) as IScheduler;
        /// <summary>
        /// Instance variable to the UIPlugin
        /// </summary>
        public IUIPlugin UIPlugin => _pluginResolver.GetInternalPlugin(Agent, typeof(IUIPlugin)) as IUIPlugin;

        /// <summary>
        /// Instance variable to the CentralDataStore
        /// </summary>
        public ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(Agent, typeof(ICentralDataStore)) as ICentralDataStore;
        #endregion Properties
        #region Agent Plugin  Methods

        /// <summary>
        /// Instance variable to access agent
        /// </summary>
        public static IAgent Agent { get; set; }
        /// <summary>
        /// Instance variable to access ShortcutHandler plugin functionalities
        /// </summary>

        private IShortcutHandler ShortcutHandler
        {
            // Reading this before serviceProvider is built dereferences null, so it is only used
            // after OnServiceMSPPluginStart has created the container.
            get
            {
                // Resolved once and cached; if the container returns null, the next read tries
                // again.
                _shortCutHandler ??= serviceProvider.GetService<IShortcutHandler>();
                return _shortCutHandler;
            }
        }


        // Returns a new info object on each call; the API version reuses PluginVersion, and the
        // Guid constructor accepts the braced form of PluginId.
        public AgentPluginInfo GetAgentPluginInfo()
        {
            return new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginDescription = PluginDesc,
                PluginApiVersion = PluginVersion,
                PluginEnabled = true
            };
        }
        /// <summary>
        /// Start the MSP Plugin
        /// </summary>
        public void OnStartPlugin()
        {
                // The task is discarded, so this method returns at once and startup exceptions
                // never reach the caller; callers learn of completion through
                // IsServiceStartCompleteAsync.
                Task.Run(() =>
                {
                    OnServiceMSPPluginStart();
                });
            }
        /// <summary>
        /// Will return true if the OnStartPlugin is complete.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsServiceStartCompleteAsync()
        {
            // Returns the current flag value without waiting, so a caller must poll until startup
            // has finished.
            return await ValueTask.FromResult(_isServiceStartComplete);
        }
        /// <summary>
        /// Will perform the service start
        /// </summary>
        private void DoServiceIntialization()
        {
            #region Handle Service Start & Update
            // The setting value is negated, so this flag is true when IsUpgradeServiceStart is
            // missing, unparsable or false; a fresh install with no stored setting therefore
            // counts as a first service start.
            bool isFreshInstallServiceStart = !ExtensionUtility.GetBoolValueFromString(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsUpgradeServiceStart).ConfigureAwait(false).GetAwaiter().GetResult(), false);
            // Negated the same way as the line above: missing, unparsable or false counts as an
            // upgrade first start.
            bool isUpgradeFirstServiceStart = !ExtensionUtility.GetBoolValueFromString(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsUpgradeFirstServiceStart).ConfigureAwait(false).GetAwaiter().GetResult(), false);
            // Logs the two raw flags before they are combined, so the decision below can be traced
            // from the logs.
            _logger.Debug($"isFreshInstallServiceStart={isFreshInstallServiceStart}, isUpgradeFirstServiceStart={isUpgradeFirstServiceStart}");
            //If tiles are not present, this is first service start even in Uprade MSI. So, combining both first service start and Upgrade condition
            bool isFirstServiceStart = isFreshInstallServiceStart || isUpgradeFirstServiceStart;
            // Reads the Upgrade value from the registry helper; a missing or unparsable value is
            // treated as false.
            bool isUpgrade = ExtensionUtility.GetBoolValueFromString(_registryUtility.GetPropertyValue(ERegistryKey.Upgrade.ToString(), null), false);

           
            // Logs the combined first-start flag, the registry upgrade flag and the upgrade-first
            // flag before the branch is chosen.
            _logger.Info($"{nameof(DoServiceIntialization)} | IsFirstServiceStart : {isFirstServiceStart} | Is Upgrade : {isUpgrade} | Is Upgrade FirstServiceStart : {isUpgradeFirstServiceStart}");
            // Example: IsUpgradeServiceStart is "true", registry Upgrade is "false" and
            // IsUpgradeFirstServiceStart is absent. Then isFreshInstallServiceStart is false and
            // isUpgradeFirstServiceStart is true, so the else branch runs normal plus upgrade
            // initialization. isFirstServiceStart is still true for the UI flow.
            if (isFreshInstallServiceStart && !isUpgrade)
            {
                // First-start initialization runs before the normal service start in this branch,
                // so the normal start sees whatever it set up.
                _firstServiceStartMsp.Intialization();
                _logger.Debug("Initialize FirstServiceStartMsp complete.");
                // Runs after the first-start step has completed.
                _serviceStartMsp.Initialization();        // During First service start
                _logger.Debug("Initialize ServiceStartMsp complete.");
            }
            else
            {  // During any other service start
                // Normal service-start initialization runs on every path; only the extra steps
                // differ between branches.
                _serviceStartMsp.Initialization();
                // Either the stored upgrade-first flag or the registry Upgrade value is enough to
                // add the upgrade initialization.
                if(isUpgradeFirstServiceStart || isUpgrade)
                {
                    // Runs after the normal service start has been initialized.
                    _upgradeServiceStartMsp.Intialization();
                    _logger.Debug("Initialize UpgradeServiceStartMsp complete.");
                }
            }
            #endregion Handle Service Start & Update

            #region Generate Asymmetric files
            // Runs after the start/upgrade initialization on every path.
            CheckClientFileData();
            #endregion Generate Asymmetric files

            // The UI start flow gets the combined flag, so a fresh install and an upgrade's first
            // start both count as first start. The task is not awaited, and this method returns
            // before the flow finishes.
            _ = Task.Run(() =>
            {
                return UIPlugin.InitiateUIPluginServiceStartFlowAsync(isFirstServiceStart);
            });
        }

        /// <summary>
        /// Check if the certificates and asymmetric files exist and generate them again if missing.
        /// </summary>
        private void CheckClientFileData()
        {
            // Blocks the start task until the install details are read, then passes their
            // ProgramDataDir to the certificate helper.
            string programDataDir = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult().ProgramDataDir;
            // Generates the asymmetric data under the program data directory, as the summary above
            // describes.
            _certificateUtilityExtn.GenerateAsymmetricData(programDataDir);
        }

        /// <summary>
        /// Stop the MSP Plugin
        /// </summary>
        public void OnStopPlugin()
        {
            // Stop work runs on a background task, so OnStopPlugin returns before OnStop
            // completes.
            _ = Task.Run(() =>
            {
                // The start task may not have resolved _serviceStartMsp yet if stop arrives early;
                // in that case only the log line runs.
                if (_serviceStartMsp != null)
                {
                    _serviceStartMsp.OnStop();
                }
                // Logged on every stop, whether or not OnStop was called.
                _logger.Info("Service Configuration MSP Plugin Stopped");
            });
        }

        /// <summary>
        /// Service configuration should be of type main
        /// </summary>
        /// <returns></returns>
        public Task<EServiceType> GetServiceTypeAsync()
        {

            // Always yields EServiceType.Main.
            return Task.Run(() =>
            {
                return EServiceType.Main;
            });
        }

        #endregion Agent Plugin  Methods
        #region Constructor

        /// <summary>
        /// To launch the plugin while Agent opening.
        /// </summary>
        /// <param name="agent"></param>
        public ServiceConfigurationMsp(IAgent agent)
        {
            // Agent is static, so the most recently constructed instance sets the agent that every
            // handler and plugin lookup uses.
            Agent = agent;         
        }
        /// <summary>
        /// Register the workflow jobs
        /// </summary>
        private void RegisterWorkFlowJobs()
        {
            // Scheduler registrations below depend on the first-start check; the agent event
            // handlers are subscribed on every start.
            _logger.Info("Registering Workflow Jobs.");
           // Jobs are registered with the scheduler only on a first service start; later starts
           // just subscribe handlers to the already scheduled events. A failed lookup yields
           // false.
           if(CentralDataStore.CheckIfFirstServiceStartAsync().GetAsyncResult(false))
            {
                // Each Register method catches and logs its own exception, so one failed
                // registration does not stop the rest.
                RegisterHalfHourOnlyJob();
                RegisterHalfhourjob();
                RegisterOnedayjob();
                RegisterWeeklyjob();
                RegisterFourteenDaysjob();
                RegisterOptimizeSystemNotificationJob();
                RegisterWeeklyDiagsJob();
            }
            // The half-hour-only handler is subscribed only until HalfHourOnlyJob has stored
            // IsServiceHalfHourBlockCompleted as true.
            if (!ExtensionUtility.GetBoolValueFromString(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsServiceHalfHourBlockCompleted).GetAsyncResult(false), false))
            {
                // Subscribed only while that block is still pending.
                Agent.RegisterForEvent(EScheduleEventName.HalfHourOnlyJob.ToString(), HalfHourOnlyJob);
            }
            // The event names are the same enum names used when the jobs were scheduled, which is
            // what links each scheduled event to its handler.
            Agent.RegisterForEvent(EScheduleEventName.HalfhourWorkflow.ToString(), Halfhourjob);
            Agent.RegisterForEvent(EScheduleEventName.OneDayWorkflow.ToString(), Onedayjob);
            Agent.RegisterForEvent(EScheduleEventName.WeeklyWorkflow.ToString(), Weeklyjob);
            Agent.RegisterForEvent(EScheduleEventName.FourteenDaysWorkflow.ToString(), FourteenDaysJob);
            Agent.RegisterForEvent(EScheduleEventName.OptimizeSystemNotificationJob.ToString(), ExecuteOptimizeSystemNotificationJob);
            Agent.RegisterForEvent(EScheduleEventName.WeeklyDiagsJob.ToString(), WeeklyDiagsJob);
            // Session changes are routed to OnUserSessionChange, which fans them out to the
            // session change handlers.
            Agent.RegisterForEvent(ECustomEvent.OnUserSessionChange.ToString(), OnUserSessionChange);

            // If PolicyManager is null, the comparison against true is false, so the group policy
            // job is skipped. Unlike the jobs above, this one is scheduled on every start while
            // DeploySoftware is enabled.
            if (PolicyManager?.GetFeatureStateAsync(EFeatureName.DeploySoftware, ELaunchContext.System).GetAsyncResult(false) == true)
            {
                // The job is scheduled first, then its handler is subscribed.
                RegisterHalfHourGroupPolicyCheckJob();
                // Subscribed only when the DeploySoftware check above passed.
                Agent.RegisterForEvent(EScheduleEventName.HalfHourlyGroupPolicyWorkflow.ToString(), HalfHourlyGroupPolicyWorkflowJob);
            }

        }

        /// <summary>
        /// Register half hour only job
        /// </summary>
        private void RegisterHalfHourOnlyJob()
        {
            // Scheduler errors are logged and swallowed, so registration failures never stop
            // startup.
            try
            {

                // Uses trigger condition NA with a half-hour interval, unlike the Recurring
                // half-hour workflow job.
                var schedulerConfiguration = new SchedulerConfiguration
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.NA,
                    TimeIntervalInMinutes = ApplicationConstants.HALF_AN_HOUR_INTERVAL_IN_MINUTES
                };
                // Passes the default cancellation token and blocks until the scheduler call
                // completes.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.HalfHourOnlyJob.ToString(), default).GetAsyncResult(false);
            }
            catch (Exception e)
            {
                // Logs only the exception message.
                _logger.Error($"Error occurs while executing: HalfHourOnlyJob Error:{e.Message}");
            }
        }

        /// <summary>
        /// HalfHour only job
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HalfHourOnlyJob(object sender, EventManagerArgs e)
        {
            //Unregister the job after the first time.
            Scheduler.UnRegisterAsync("HalfHourOnlyJob").GetAsyncResult(false);
            // Persists the completed flag, so later starts skip subscribing this handler in
            // RegisterWorkFlowJobs.
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsServiceHalfHourBlockCompleted, "true", false);
            // Runs the first half-hour workflow tasks after the job has been unregistered and the
            // flag has been saved.
            _firstHalfHourWorkflowTasks.Intialization();
        }

        /// <summary>
        /// Register half hour job
        /// </summary>
        private void RegisterHalfhourjob()
        {
            // Any exception here is logged and swallowed.
            try
            {
                // Recurring every half hour, unlike the NA configuration used for the
                // half-hour-only job.
                var schedulerConfiguration = new SchedulerConfiguration
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.Recurring,
                    TimeIntervalInMinutes = ApplicationConstants.HALF_AN_HOUR_INTERVAL_IN_MINUTES
                };
                // Uses the HalfhourWorkflow event name that RegisterWorkFlowJobs links to
                // Halfhourjob.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.HalfhourWorkflow.ToString(), default).GetAsyncResult(false);
            }
            catch (Exception e)
            {
                // Logs only the exception message.
                _logger.Error($"Error occurs while executing: Half hour job Error:{e.Message}");
            }
        }

        /// <summary>
        /// Register weeklyDiags job
        /// </summary>
        private void RegisterWeeklyDiagsJob()
        {
            // Any exception here is logged and swallowed.
            try
            {
                // Monthly trigger with the secondary conditions First, Tuesday and Friday.
                var schedulerConfiguration = new SchedulerConfiguration
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.Monthly,
                    SecondaryTriggerConditions = new List<SecondaryTriggerCondition> { SecondaryTriggerCondition.First, SecondaryTriggerCondition.Tuesday, SecondaryTriggerCondition.Friday }
                    // The Monthly type is used for implementing weekly configuration both day and week.
                };
                // Uses the WeeklyDiagsJob event name that RegisterWorkFlowJobs links to
                // WeeklyDiagsJob.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.WeeklyDiagsJob.ToString(), default).GetAsyncResult(false);
            }
            catch (Exception e)
            {
                // Logs the job name and the exception message.
                _logger.Error($"Error occurs while executing: {nameof(EScheduleEventName.WeeklyDiagsJob)} Error:{e.Message}");
            }
        }

        /// <summary>
        /// Register HalfHourGroupPolicyCheckJob
        /// </summary>
        private void RegisterHalfHourGroupPolicyCheckJob()
        {
            // Any exception here is logged and swallowed.
            try
            {
                // Same NA trigger and half-hour interval as the half-hour-only job.
                var schedulerConfiguration = new SchedulerConfiguration
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.NA,
                    TimeIntervalInMinutes = ApplicationConstants.HALF_AN_HOUR_INTERVAL_IN_MINUTES
                };
                // Uses the HalfHourlyGroupPolicyWorkflow event name that RegisterWorkFlowJobs
                // links to HalfHourlyGroupPolicyWorkflowJob.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.HalfHourlyGroupPolicyWorkflow.ToString(), default).GetAsyncResult(false);
            }
            catch (Exception e)
            {
                // Logs the event name and the exception message.
                _logger.Error($"Error occurs while scheduling : {EScheduleEventName.HalfHourlyGroupPolicyWorkflow}. Error:{e.Message}");
            }
        }

        /// <summary>
        /// Weekly diags job
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WeeklyDiagsJob(object sender, EventManagerArgs e)
        {
            // Delegates the whole diagnostics run to the resolved job object.
            _weeklyDiagsJob.ProcessWeeklyDiagsJob();
        }
        /// <summary>
        /// Half hour job
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Halfhourjob(object sender, EventManagerArgs e)
        {
            // Delegates each half-hour run to the resolved job object.
            _halfhourWorkflowJob.Intialization();
        }
        /// <summary>
        /// Register oneday workflow
        /// </summary>
        private void RegisterOnedayjob()
        {

            // Any exception here is logged and swallowed.
            try
            {
                // Recurring at the one-day interval constant.
                var schedulerConfiguration = new SchedulerConfiguration
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.Recurring,
                    TimeIntervalInMinutes = ApplicationConstants.ONEDAY_INTERVAL_IN_MINUTES
                };
                // Uses the OneDayWorkflow event name that RegisterWorkFlowJobs links to Onedayjob.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.OneDayWorkflow.ToString(), default).GetAsyncResult(false);

            }
            catch (Exception e)
            {
                // Logs only the exception message.
                _logger.Error($"Error occurs while executing: One day job Error:{e.Message}");
            }
        }
        /// <summary>
        /// One day job
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Onedayjob(object sender, EventManagerArgs e)
        {
            // The daily job is the only job handler that receives the static Agent.
            _dailyWorkflowJob.Intialization(Agent);
        }
        /// <summary>
        /// Register weekly job
        /// </summary>
        private void RegisterWeeklyjob()
        {

            // Any exception here is logged and swallowed.
            try
            {
                // Recurring at the weekly interval constant.
                var schedulerConfiguration = new SchedulerConfiguration
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.Recurring,
                    TimeIntervalInMinutes = ApplicationConstants.WEEKLY_INTERVAL_IN_MINUTES
                };
                // Uses the WeeklyWorkflow event name that RegisterWorkFlowJobs links to Weeklyjob.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.WeeklyWorkflow.ToString(), default).GetAsyncResult(false);
            }
            catch (Exception e)
            {
                // Logs only the exception message.
                _logger.Error($"Error occurs while executing: Weekly job Error:{e.Message}");
            }
        }
        /// <summary>
        /// Weekly job
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Weeklyjob(object sender, EventManagerArgs e)
        {
            // Delegates each weekly run to the resolved job object.
            _weeklyWorkflowJob.Intialization();
        }
        /// <summary>
        /// Fourteen days job
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FourteenDaysJob(object sender, EventManagerArgs e)
        {
            // Delegates each fourteen-day run to the resolved job object.
            _fourteenDaysWorkFlowJob.Intialization();
        }

        /// <summary>
        /// Execute half hour only group check policy workflow
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HalfHourlyGroupPolicyWorkflowJob(object sender, EventManagerArgs e)
        {
            // Null-conditional, so nothing runs if the container did not resolve this job.
            _halfHourlyGroupPolicyCheckWorkflowJob?.Initialization();
        }

        /// <summary>
        /// Register fourteen day workflow
        /// </summary>
        private void RegisterFourteenDaysjob()
        {

            // Any exception here is logged and swallowed.
            try
            {
                // Recurring at the fourteen-day interval constant.
                var schedulerConfiguration = new SchedulerConfiguration
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.Recurring,
                    TimeIntervalInMinutes = ApplicationConstants.FOURTEEN_DAYS_INTERVAL_IN_MINUTES
                };
                // Uses the FourteenDaysWorkflow event name that RegisterWorkFlowJobs links to
                // FourteenDaysJob.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.FourteenDaysWorkflow.ToString(), default).GetAsyncResult(false);
            }
            catch (Exception e)
            {
                // Logs only the exception message.
                _logger.Error($"Error occurs while executing: FouteenDaysJob Error:{e.Message}");
            }
        }
        #endregion Private Methods

        #region Msp Task

        /// <summary>
        /// Perform service start tasks - MSP
        /// </summary>
        private void OnServiceMSPPluginStart()
        {
            // Runs on the task started by OnStartPlugin, not on the caller's thread.
            _logger.Info("[Async] Starting Service Configuration MSP Plugin");

            #region Object Decleration

            // The container is built once; a repeated start reuses it.
            if (serviceProvider == null)
            {
                serviceProvider = MspDependencyResolver.GetInstance().Register();
            }
            
            // The services from here through _registryUtility are resolved only if still null, so
            // values from an earlier start are kept.
            if (_firstServiceStartMsp == null)
            {
                _firstServiceStartMsp = serviceProvider.GetService<IFirstServiceStartMsp>();
            }

            if (_serviceStartMsp == null)
            {
                _serviceStartMsp = serviceProvider.GetService<IServiceStartMsp>();
            }
            if (_upgradeServiceStartMsp == null)
            {
                _upgradeServiceStartMsp = serviceProvider.GetService<IUpgradeServiceStartMsp>();
            }
            if (_serviceWindowLauncher == null)
            {
                _serviceWindowLauncher = serviceProvider.GetService<IServiceWindowLauncher>();
            }
            if (_shortCutUtility == null)
            {
                _shortCutUtility = serviceProvider.GetService<IShortcutUtility>();
            }
            if (_certificateUtilityExtn == null)
            {
                _certificateUtilityExtn = serviceProvider.GetService<ICertificateUtilityExtn>();
            }

            // Must be resolved before RegisterWorkFlowJobs, because every plugin property reads
            // through it.
            if (_pluginResolver == null)
            {
                _pluginResolver = serviceProvider.GetService<IPluginResolver>();
            }

            // Needed by DoServiceIntialization for the Upgrade registry value.
            if (_registryUtility == null)
            {
                _registryUtility = serviceProvider.GetService<IRegistryUtility>();
            }
            
            // The workflow job objects are re-resolved on every start, replacing any earlier
            // instances.
            _firstHalfHourWorkflowTasks = serviceProvider.GetService<IFirstHalfHourWorkflowTasks>();
            _halfhourWorkflowJob = serviceProvider.GetService<IHalfhourWorkflowJob>();
            _dailyWorkflowJob = serviceProvider.GetService<IDailyWorkflowJob>();
            _weeklyWorkflowJob = serviceProvider.GetService<IWeeklyWorkflowJob>();
            _weeklyDiagsJob = serviceProvider.GetService<IWeeklyDiagsJob>();
            _fourteenDaysWorkFlowJob = serviceProvider.GetService<IFourteenDaysWorkFlowJob>();
            // May resolve to null, which is why its handler uses a null-conditional call.
            _halfHourlyGroupPolicyCheckWorkflowJob = serviceProvider.GetService<IHalfHourlyGroupPolicyCheckWorkflowJob>();
            #endregion Object Decleration
            // Job registration needs the resolver and Scheduler set above, and runs before service
            // initialization.
            RegisterWorkFlowJobs();
            // Runs the start/upgrade initialization, the asymmetric data check and the UI start
            // flow.
            DoServiceIntialization();
            //Delete old agent shortcuts
            ShortcutHandler.DeleteOldShortcuts();
            // Sends the recently completed system restore status to IoT once the IoT connection is established
            Agent.UnregisterForEvent("IoTConnectionEstablished", SendSystemRestoreStatusHandler);
            // The unsubscribe just before this check keeps a repeated start from adding the
            // handler twice. If IoT is not connected, the handler waits for the connection event;
            // otherwise it runs right away.
            if (!IoTPlugIn.GetIotConnectionStatusAsync().GetAsyncResult(false))
            {
                _logger.Info("IoT is not yet connected. Hence, subscribing to the connection status event");
                // SendSystemRestoreStatusHandler removes this subscription itself once the status
                // has been sent.
                Agent.RegisterForEvent("IoTConnectionEstablished", SendSystemRestoreStatusHandler);
            }
            else
            {
                _logger.Info("IoT connection is already established");
                // Called directly with empty event data, since the connection event has already
                // passed.
                this.SendSystemRestoreStatusHandler(this, new EventManagerArgs(null));
            }
            // Tells other listeners that startup work is done; it is raised before the completion
            // flag is set.
            Agent.RaiseEvent(EAgentEvents.ServiceConfigurationMsp.ToString(), this, new EventManagerArgs(null));
            // IsServiceStartCompleteAsync reports true only from here on.
            _isServiceStartComplete = true;
            _logger.Info("[Async] Service Configuration MSP Plugin Started");
        }

        /// <summary>
        /// Register optimize system notification job
        /// </summary>
        private void RegisterOptimizeSystemNotificationJob()
        {
            // Any exception here is logged and swallowed.
            try
            {
                // 40320 minutes is 28 days (40320 / 60 / 24), recurring, with the Twenty_Eigth
                // secondary condition.
                var schedulerConfiguration = new SchedulerConfiguration
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.Recurring,
                    SecondaryTriggerConditions = new List<SecondaryTriggerCondition> { SecondaryTriggerCondition.Twenty_Eigth },
                    TimeIntervalInMinutes = 40320
                };
                // Uses the OptimizeSystemNotificationJob event name that RegisterWorkFlowJobs
                // links to ExecuteOptimizeSystemNotificationJob.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.OptimizeSystemNotificationJob.ToString(), default).GetAsyncResult(false);
                _logger.Info("Registered optimize system notification job with the scheduler");
            }
            catch (Exception e)
            {
                // Logs only the exception message.
                _logger.Error($"An internal error occurred while registering the optimize system notification job with the scheduler: {e.Message}");
            }
        }


        /// <summary>
        /// Execute the optimize system notification job
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExecuteOptimizeSystemNotificationJob(object sender, EventManagerArgs e)
        {
            // Any exception in the checks or the push is logged and swallowed.
            try
            {
                // Marks the start of the precondition checks in the logs.
                _logger.Info($"Begin: Preconditions check before showing the optimize system notification..");
                // DateTime.Now is already local time, so the window is the last three days up to
                // now, with inclusive bounds in the checks.
                var endDate = DateTime.Now.ToLocalTime();
                // The window start is three days before now.
                var startDate = DateTime.Now.AddDays(-3).ToLocalTime();

                //Check if the scans performed in last three days. If so, stop pushing the notification and exit
                if (!CheckForHardwareScan(startDate, endDate))
                {
                    // The notification is pushed only when no hardware scan and no tracked tile
                    // scan fell in the window, and the project-type preferences allow it.
                    if (!CheckForDriverAndSreScans(startDate, endDate))
                    {
                        // Check for subtype check for Consumer.(We need to know the difference in case of upgrade more projects)
                        if (CheckForScansBasedOnProjectTypeAsync().ConfigureAwait(true).GetAwaiter().GetResult())
                        {
                            _logger.Info("All preconditions for showing the optimize system notification are successful. Checking the feature state and pushing notification");
                            // Sends the OptimizeSystem notification with an empty string argument;
                            // the return skips the log line below.
                            NotificationManager.ProcessNotificationAsync(ENotificationName.OptimizeSystem, "").GetAsyncResult(false);
                            return;
                        }
                    }
                }

                // Also logged when the preferences check returns false, not only when a recent
                // scan was found.
                _logger.Info("Unable to push the optimize system notification since scan had performed in last three days");
            }
            catch (Exception ex)
            {
                // Logs only the exception message.
                _logger.Error($"An internal error occurred while showing the optimize system notification: {ex.Message}");
            }
        }

        /// <summary>
        /// Check If any hardware scan performed in last three days
        /// </summary>
        /// <returns>True if hw scan performed else return false</returns>
        private bool CheckForHardwareScan(DateTime startDate, DateTime endDate)
        {
            // Stays false unless the last hardware scan time falls inside the window.
            var isHardwareScanPerfomed = false;
            // The stored value is a Unix timestamp and is converted before comparing with the
            // local-time window.
            var lastHardwareScanTimeStamp = CentralDataStore.GetLastHwScanTimeAsync().GetAsyncResult(false).ConvertToSystemDateTimeFromUnixTimeStamp();
            // Both bounds are inclusive, so a scan exactly three days ago still counts.
            if (lastHardwareScanTimeStamp >= startDate && lastHardwareScanTimeStamp <= endDate) { _logger.Info("Hardware scan was done within last 3 days."); isHardwareScanPerfomed = true; }
            return isHardwareScanPerfomed;
        }

        /// <summary>
        /// Check If noitification to be checked based on sub client type
        /// </summary>
        /// <returns>Send Notification or not.</returns>
        private async Task<bool> CheckForScansBasedOnProjectTypeAsync()
        {
            // Defaults to OEM when install details are null, which makes notifications allowed.
            var projectType = EProjectType.OEM;
            // Install details and the sub client type are read one after the other before the
            // project type check.
            var installDetails = await CentralDataStore.GetInstallDetailsAsync();
            var subClientType = await CentralDataStore.GetSubClientTypeAsync();
            // Notifications are allowed by default; only the Commercial case below can turn them
            // off.
            bool isNotificationAllowed = true;

            // Keeps the OEM default when no install details are stored.
            if (installDetails != null)
            {
                projectType = installDetails.ProjectType;
            }

            // Preferences are checked only when both the install project type and the sub client
            // type are Commercial.
            if (projectType == EProjectType.Commercial && subClientType == EProjectType.Commercial)
            {
                // The six preference reads run concurrently; results keep argument order, so index
                // 0 is PIB and index 5 is Informational.
                var results = await Task.WhenAll(
                    CentralDataStore.GetPreferenceValueAsync(EPreference.EnablePIBAlertNotification),
                    CentralDataStore.GetPreferenceValueAsync(EPreference.EnableCriticalAlertNotification),
                    CentralDataStore.GetPreferenceValueAsync(EPreference.EnableWarningAlertNotification),
                    CentralDataStore.GetPreferenceValueAsync(EPreference.EnableRecommendedAlertNotification),
                    CentralDataStore.GetPreferenceValueAsync(EPreference.EnableOptionalAlertNotification),
                    CentralDataStore.GetPreferenceValueAsync(EPreference.EnableInformationalAlertNotification)
                );

                // A missing or unparsable value leaves the flag false.
                bool.TryParse(results[0], out bool enablePIBAlertNotification);
                bool.TryParse(results[1], out bool enableCriticalAlertNotification);
                bool.TryParse(results[2], out bool enableWarningAlertNotification);
                bool.TryParse(results[3], out bool enableRecommendedAlertNotification);
                bool.TryParse(results[4], out bool enableOptionalAlertNotification);
                bool.TryParse(results[5], out bool enableInformationalAlertNotification);

                // Any of the critical, warning, recommended or optional flags allows the
                // notification.
                isNotificationAllowed = enableCriticalAlertNotification ||
                                        enableWarningAlertNotification ||
                                        enableRecommendedAlertNotification ||
                                        enableOptionalAlertNotification;

                // Example: the four flags are false and PIB is true, so Informational decides.
                // Informational "true" allows the notification; if PIB is false, it is not
                // allowed.
                if (!isNotificationAllowed && enablePIBAlertNotification)
                {
                    isNotificationAllowed = enableInformationalAlertNotification;
                }
            }
            // Returns true for OEM and any non-Commercial pair, otherwise the preference result.
            return isNotificationAllowed;
        }

        /// <summary>
        /// Check if DriverUpdate, OS Recovery, TuneUp and AntivirusScan scan performed in last three days.
        /// </summary>
        /// <returns></returns>
        private bool CheckForDriverAndSreScans(DateTime startDate, DateTime endDate)
        {
            // Each tile is checked, since every result is collected before Any runs.
            var lastThreeDaysResults = new List<bool>();
            // Four tiles are always checked, with AntivirusScan added below.
            var tileNames = new List<EUiTileName>() { EUiTileName.DriverUpdate, EUiTileName.CleanFile, EUiTileName.TunePerformance, EUiTileName.OptimizeNetwork };
           // AntivirusScan is checked only when its feature is enabled in the System context.
           if (PolicyManager.GetFeatureStateAsync(EFeatureName.AntivirusScan, ELaunchContext.System).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                tileNames.Add(EUiTileName.AntivirusScan);
            }

            // Every tile adds one true or false result, in list order.
            tileNames.ForEach(tile => { lastThreeDaysResults.Add(CheckForLastScanWithInThreeDays(tile, startDate, endDate)); });

            // True if at least one tracked scan fell within the window.
            return lastThreeDaysResults.Any(item => { return item; });
        }

        /// <summary>
        /// Check if last scan happened with in three days from now.
        /// </summary>
        /// <param name="tileName"></param>
        /// <returns>True if the last scan happened within three days. Otherwise false.</returns>
        private bool CheckForLastScanWithInThreeDays(EUiTileName tileName, DateTime startDate, DateTime endDate)
        {
            // Stays false unless the chosen scan time falls inside the window.
            bool isScanPerfomedWithinThreeDays = false;
            // Any null step in the query chain below makes this null, for example when no rows
            // exist.
            long? lastModifiedTime = 0;
            DateTime lastScanTimeStamp;
            // A tile not listed here keeps the initial 0.
            switch (tileName)
            {
                case EUiTileName.DriverUpdate:
                    // Ignores driver rows in PreScan status and takes the ModifiedTime of the row
                    // with the highest ID.
                    lastModifiedTime = CentralDataStore.GetDriverDetailsAsync().GetAsyncResult(false)?.Where(d=> d.Status != EDriverScanStatus.PreScan)?.OrderByDescending(x => x.ID)?.FirstOrDefault()?.ModifiedTime;
                    break;
                case EUiTileName.CleanFile:
                    // For this tile and the next three, only rows with an empty or null DIY count,
                    // and the highest Id wins.
                    lastModifiedTime = CentralDataStore.GetCleanFilesAsync().GetAsyncResult(false)?.Where(x => string.IsNullOrEmpty(x.DIY))?.OrderByDescending(x => x.Id)?.FirstOrDefault()?.ModifiedTime;
                    break;
                case EUiTileName.TunePerformance:
                    // Same rule as above for tune performance rows.
                    lastModifiedTime = CentralDataStore.GetTunePerformanceAsync().GetAsyncResult(false)?.Where(x => string.IsNullOrEmpty(x.DIY))?.OrderByDescending(x => x.Id)?.FirstOrDefault()?.ModifiedTime;
                    break;
                case EUiTileName.OptimizeNetwork:
                    // Same rule as above for optimize network rows.
                    lastModifiedTime = CentralDataStore.GetOptimizeNetworkAsync().GetAsyncResult(false)?.Where(x => string.IsNullOrEmpty(x.DIY))?.OrderByDescending(x => x.Id)?.FirstOrDefault()?.ModifiedTime;
                    break;
                case EUiTileName.AntivirusScan:
                    // Same rule as above for antivirus scan rows.
                    lastModifiedTime = CentralDataStore.GetAntiVirusScanDetailsAsync().GetAsyncResult(false)?.Where(x => string.IsNullOrEmpty(x.DIY))?.OrderByDescending(x => x.Id)?.FirstOrDefault()?.ModifiedTime;
                    break;
            }
            // No timestamp maps to DateTime.MinValue, which is always before the window start, so
            // it counts as no recent scan.
            lastScanTimeStamp = lastModifiedTime.HasValue ? lastModifiedTime.Value.ConvertToSystemDateTimeFromUnixTimeStamp() : DateTime.MinValue;
            // Both bounds are inclusive, matching the hardware scan check.
            if (lastScanTimeStamp >= startDate && lastScanTimeStamp <= endDate)
            {
                isScanPerfomedWithinThreeDays = true;
            }
            return isScanPerfomedWithinThreeDays;
        }
        /// <summary>
        /// Handler for the IoTConnectionEstablished event. This is raised when the IoT connection established.
        /// It send last completed system restore status to IoT 
        /// </summary>
        /// <param name="sender">The object sender</param>
        /// <param name="args">The System Restore status result</param>
        private void SendSystemRestoreStatusHandler(object sender, EventManagerArgs args)
        {
            // Any exception is logged and swallowed so the event raiser is not affected.
            try
            {
                // Logs each run of this handler.
                _logger.Info($">> Executing {nameof(SendSystemRestoreStatusHandler)}");
                // Returns early unless IsSystemRestoreFinalStatus is stored as true; the
                // subscription is kept in that case.
                if (!ExtensionUtility.GetBoolValueFromString(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsSystemRestoreFinalStatus).GetAsyncResult(false), false))
                {
                    return;
                }

                // Sends the status first, then starts the post-reboot driver scan, then clears the
                // flag.
                IoTPlugIn.SendFinalSystemRestoreStatusAsync().GetAsyncResult();
                // Runs only after the status send has completed without an exception.
                ScheduleScan.InitiateDriverScanAfterRebootAsync().GetAsyncResult();
                // Storing "false" makes later calls return at the check above.
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsSystemRestoreFinalStatus, "false").GetAsyncResult(false);
                // Once System restore status sent to IOT server unsubscribing registered methods
                Agent.UnregisterForEvent("IoTConnectionEstablished", SendSystemRestoreStatusHandler);
            }
            catch (Exception ex)
            {
                // If an earlier step throws, the flag stays true and the subscription is kept, so
                // the next connection event retries.
                _logger.Error($"An internal error occurred while sending system restore status: {ex.Message}");
            }
        }
        #endregion
    }
}
