// Stand-ins for the agent's other plug-ins: scheduler, policy manager, file upload, notification manager,
// shared plug-in, registration, IoT, hardware diagnostics, and the plug-ins whose calls are only logged.
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DiagsHelper;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Deployment;
using Torritix.DordeTor.Client.DomainModel.Notification;
using Torritix.DordeTor.Client.DomainModel.Sanitization;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.SystemInformation.Interfaces;

namespace Torritix.DordeTor.Client.AgentContracts
{
    /// <summary>Keeps the registrations by name in the data store; it never fires by the clock.</summary>
    public class SchedulerStandIn : PluginStandIn, IScheduler
    {
        private readonly CentralDataStoreStandIn _dataStore;

        public SchedulerStandIn(CentralDataStoreStandIn dataStore) { _dataStore = dataStore; }

        public Task<bool> RegisterOrUpdateAsync(SchedulerConfiguration configuration, string scheduleName, int delayInMinutes, bool runImmediately = false)
        {
            LogManager.LogCall(this, nameof(RegisterOrUpdateAsync), scheduleName, configuration.PrimaryTriggerCondition, configuration.TimeIntervalInMinutes);
            return Task.FromResult(_dataStore.Change<Dictionary<string, SchedulerConfiguration>>("Scheduler", jobs => jobs[scheduleName] = configuration));
        }

        public ValueTask<bool> IsScheduledCriteriaAvailableAsync(string scheduleName) =>
            ValueTask.FromResult(_dataStore.Read<Dictionary<string, SchedulerConfiguration>>("Scheduler")?.ContainsKey(scheduleName) == true);

        public ValueTask<bool> UnRegisterAsync(string scheduleName)
        {
            LogManager.LogCall(this, nameof(UnRegisterAsync), scheduleName);
            return ValueTask.FromResult(_dataStore.Change<Dictionary<string, SchedulerConfiguration>>("Scheduler", jobs => jobs.Remove(scheduleName)));
        }
    }

    /// <summary>
    /// Reads FOLDER/policy.json on each call: {"Features": {"Name": true}, "Settings": {"Key": value}}. A missing
    /// feature is off; a missing setting reads as an empty string.
    /// </summary>
    public class PolicyManagerStandIn : PluginStandIn, IPolicyManager
    {
        private readonly string _policyPath;

        public PolicyManagerStandIn(string programDataDir) { _policyPath = Path.Combine(programDataDir, "policy.json"); }

        private JsonNode Policy => File.Exists(_policyPath) ? JsonNode.Parse(File.ReadAllText(_policyPath)) : null;

        public bool IsFeatureOn(string featureName) => Policy?["Features"]?[featureName]?.GetValue<bool>() == true;

        public Task<bool> GetFeatureStateAsync(EFeatureName featureName, ELaunchContext launchContext = default) =>
            Task.FromResult(IsFeatureOn(featureName.ToString()));

        /// <summary>EHashDB gives HashDBDetails, a number an int, anything else its text.</summary>
        public Task<dynamic> GetFeatureSettingsAsync(EFeatureSettingKeys settingKey, ELaunchContext launchContext = default)
        {
            JsonNode setting = Policy?["Settings"]?[settingKey.ToString()];
            dynamic value = setting switch
            {
                null => string.Empty,
                JsonObject when settingKey == EFeatureSettingKeys.EHashDB => setting.Deserialize<HashDBDetails>(CentralDataStoreStandIn.JsonOptions),
                JsonValue number when number.GetValueKind() == JsonValueKind.Number => number.GetValue<int>(),
                _ => setting.ToString()
            };
            return Task.FromResult<dynamic>(value);
        }

        public Task UpdateConfigurationFilesAsync() => Log(nameof(UpdateConfigurationFilesAsync));

        public Task ClearFeatureStateDataSetAsync() => Log(nameof(ClearFeatureStateDataSetAsync));
    }

    /// <summary>Copies each uploaded file into FOLDER/uploads/, named after the new FusId.</summary>
    public class FileUploadStandIn : PluginStandIn, IFileUpload
    {
        private readonly string _uploads;

        public FileUploadStandIn(string programDataDir) { _uploads = Path.Combine(programDataDir, "uploads"); }

        public Task<FusDetails> UploadFullSysInfoAsync(string filePath, bool isPatch)
        {
            LogManager.LogCall(this, nameof(UploadFullSysInfoAsync), filePath, isPatch);
            if (!File.Exists(filePath))
            {
                return Task.FromResult(new FusDetails());
            }
            string fusId = Guid.NewGuid().ToString();
            Directory.CreateDirectory(_uploads);
            File.Copy(filePath, Path.Combine(_uploads, fusId + "_" + Path.GetFileName(filePath)));
            return Task.FromResult(new FusDetails { FusId = fusId });
        }

        /// <summary>Writes the requests, as the list of logs that were asked for, into uploads/.</summary>
        public Task<FusDetails> UploadDebugLogsAsync(List<DebugLogsRequest> requests)
        {
            LogManager.LogCall(this, nameof(UploadDebugLogsAsync), string.Join(" ", requests.Select(r => r.LogType)));
            string fusId = Guid.NewGuid().ToString();
            Directory.CreateDirectory(_uploads);
            File.WriteAllText(Path.Combine(_uploads, fusId + "_debuglogs.json"), JsonSerializer.Serialize(requests, CentralDataStoreStandIn.JsonOptions));
            return Task.FromResult(new FusDetails { FusId = fusId });
        }

        public Task ProcessHeartBeatAsync(bool isHeadless) => Log(nameof(ProcessHeartBeatAsync), isHeadless);

        public Task UploadDPPAntiVirusClientInfoAsync() => Log(nameof(UploadDPPAntiVirusClientInfoAsync));

        public Task UploadCollectionsAsync(EUploadType uploadType) => Log(nameof(UploadCollectionsAsync), uploadType);
    }

    /// <summary>Queues notifications in the data store's Notifications table.</summary>
    public class NotificationManagerStandIn : PluginStandIn, INotificationManager
    {
        private readonly CentralDataStoreStandIn _dataStore;

        public NotificationManagerStandIn(CentralDataStoreStandIn dataStore) { _dataStore = dataStore; }

        public Task<NotificationResult> ProcessNotificationAsync(ENotificationName notificationName, string data = null)
        {
            LogManager.LogCall(this, nameof(ProcessNotificationAsync), notificationName, data);
            var queued = new NotificationResult { Name = notificationName, Data = data };
            _dataStore.Change<List<NotificationResult>>("Notifications", queue =>
            {
                queued.QueueId = queue.Select(n => n.QueueId).DefaultIfEmpty().Max() + 1;
                queue.Add(queued);
            });
            return Task.FromResult(queued);
        }

        public Task<bool> DeleteNotificationAsync(ENotificationName notificationName)
        {
            LogManager.LogCall(this, nameof(DeleteNotificationAsync), notificationName);
            return Task.FromResult(_dataStore.Change<List<NotificationResult>>("Notifications", queue => queue.RemoveAll(n => n.Name == notificationName)));
        }

        public Task<bool> UpdateInBuiltTakeoverNotificationActionAsync(string takeOverNotification, EActionTaken actionTaken, int retryCount) =>
            LogDone(nameof(UpdateInBuiltTakeoverNotificationActionAsync), takeOverNotification, actionTaken, retryCount);

        public Task<bool> UpdateWacNotificationStatusAsync(ENotificationName notificationName, ENotificationStatus status) =>
            LogDone(nameof(UpdateWacNotificationStatusAsync), notificationName, status);

        public Task StartDbMigrationAsync(bool isUpgrade) => Log(nameof(StartDbMigrationAsync), isUpgrade);

        public Task ClearAllToastNotificationsAsync() => Log(nameof(ClearAllToastNotificationsAsync));
    }

    /// <summary>Applies deployment settings to the data store; auto-upgrade is allowed by the policy feature AutoUpgrade.</summary>
    public class SharedPluginStandIn : PluginStandIn, ISharedPlugin
    {
        private readonly CentralDataStoreStandIn _dataStore;
        private readonly PolicyManagerStandIn _policy;

        public SharedPluginStandIn(CentralDataStoreStandIn dataStore, PolicyManagerStandIn policy)
        {
            _dataStore = dataStore;
            _policy = policy;
        }

        public Task<bool> IsAutoUpgradeAllowedAsync() => Task.FromResult(_policy.IsFeatureOn("AutoUpgrade"));

        /// <summary>Stores every setting as a deployment detail, and the policy's GUID as GpoGUID.</summary>
        public Task<DeploymentResult> ApplyDeploymentSettingsAsync(MstDeploymentSettings settings, EDeploymentMode deploymentMode)
        {
            LogManager.LogCall(this, nameof(ApplyDeploymentSettingsAsync), settings.PolicyGuid, deploymentMode);
            _dataStore.Change<Dictionary<string, string>>("DeploymentDetails", details =>
            {
                foreach (var setting in settings.Values)
                {
                    details[setting.Key] = setting.Value;
                }
                details[EAppSetting.GpoGUID.ToString()] = settings.PolicyGuid;
            });
            return Task.FromResult(new DeploymentResult { IsDeployed = true });
        }

        public Task HandleSubClientChangeAsync(DeploymentResult deploymentResult) => Log(nameof(HandleSubClientChangeAsync), deploymentResult.IsDeployed);

        public Task UpdateSourceTypeAsync() => Log(nameof(UpdateSourceTypeAsync));
    }

    /// <summary>Registers and deregisters the device through the data store's RegistrationDetails.</summary>
    public class RegistrationManagerStandIn : PluginStandIn, IRegistrationManager
    {
        private readonly CentralDataStoreStandIn _dataStore;

        public RegistrationManagerStandIn(CentralDataStoreStandIn dataStore) { _dataStore = dataStore; }

        public Task<bool> PerformPendingRegistrationAsync()
        {
            string registrationId = Guid.NewGuid().ToString();
            LogManager.LogCall(this, nameof(PerformPendingRegistrationAsync), registrationId);
            return Task.FromResult(_dataStore.Change<RegistrationDetails>("RegistrationDetails", details => details.RegistrationId = registrationId));
        }

        public Task<bool> DeRegisterAsync(string accessToken)
        {
            LogManager.LogCall(this, nameof(DeRegisterAsync), accessToken);
            return Task.FromResult(_dataStore.Change<RegistrationDetails>("RegistrationDetails", details => details.RegistrationId = null));
        }

        public ValueTask<bool> ResetRegistrationDetailsAsync()
        {
            LogManager.LogCall(this, nameof(ResetRegistrationDetailsAsync));
            _dataStore.Write("RegistrationDetails", new RegistrationDetails());
            return ValueTask.FromResult(true);
        }

        /// <summary>Stores the service tag and model that the device details provider reads.</summary>
        public ValueTask<bool> GetAssetDeviceDetailsAsync()
        {
            LogManager.LogCall(this, nameof(GetAssetDeviceDetailsAsync));
            var current = new WindowsDeviceDetailsProvider().GetDeviceDetails();
            return ValueTask.FromResult(_dataStore.Change<DeviceDetails>("DeviceDetails", details => { details.ServiceTag = current.ServiceTag; details.Model = current.Model; }));
        }

        public ValueTask<bool> UpdateVersionAsync() => new ValueTask<bool>(LogDone(nameof(UpdateVersionAsync)));
    }

    /// <summary>The IoT connection is up once IoTConnectionEstablished was raised; that is kept in db/IotConnection.json.</summary>
    public class IotPluginStandIn : PluginStandIn, IIotPlugin
    {
        private readonly CentralDataStoreStandIn _dataStore;

        public IotPluginStandIn(AgentStandIn agent, CentralDataStoreStandIn dataStore)
        {
            _dataStore = dataStore;
            agent.RegisterForEvent("IoTConnectionEstablished", (sender, args) => _dataStore.Write("IotConnection", true));
        }

        public Task<bool> GetIotConnectionStatusAsync() => Task.FromResult(_dataStore.Read<bool>("IotConnection"));

        public Task SendFinalSystemRestoreStatusAsync() => Log(nameof(SendFinalSystemRestoreStatusAsync));
    }

    /// <summary>
    /// The external hardware-diagnostics plug-in: writes a JSON inventory of this machine to the SysInfo
    /// path and answers each request through OnProgressChanged before its call returns.
    /// </summary>
    public class HardwareDiagnosticsStandIn : PluginStandIn, IHardwareDiagnostics
    {
        private readonly AgentStandIn _agent;

        public HardwareDiagnosticsStandIn(AgentStandIn agent) { _agent = agent; }

        public event EventHandler<MessageResponse> OnProgressChanged;

        public Task GenerateFullSysInfoAsync(FullSysInfoRequest request)
        {
            LogManager.LogCall(this, nameof(GenerateFullSysInfoAsync), request.RequestDetails.RequestId);
            var dataStore = (ICentralDataStore)_agent.GetPlugin(typeof(ICentralDataStore));
            string programDataDir = dataStore.GetInstallDetailsAsync().Result.ProgramDataDir;
            string sysInfoPath = DiagnosticUtility.GetHwDiagResultsFilePath(programDataDir, EHwDiagFileType.SysInfo);
            Directory.CreateDirectory(Path.GetDirectoryName(sysInfoPath));
            var drive = new DriveInfo(programDataDir);
            var inventory = new
            {
                Environment.MachineName,
                OperatingSystem = RuntimeInformation.OSDescription,
                Architecture = RuntimeInformation.OSArchitecture.ToString(),
                Environment.ProcessorCount,
                MemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
                Drive = new { drive.Name, drive.DriveFormat, drive.TotalSize, drive.AvailableFreeSpace },
                GeneratedAt = DateTime.Now
            };
            File.WriteAllText(sysInfoPath, JsonSerializer.Serialize(inventory, CentralDataStoreStandIn.JsonOptions));
            File.WriteAllText(DiagnosticUtility.GetHwDiagResultsFilePath(programDataDir, EHwDiagFileType.SysInfoResponse),
                JsonSerializer.Serialize(new { request.RequestDetails.RequestId, Status = true }));
            OnProgressChanged?.Invoke(this, new MessageResponse
            {
                RequestDetails = new List<RequestDetails> { request.RequestDetails },
                ResponseData = new FullSysInfoResponse { Status = true }
            });
            return Task.CompletedTask;
        }

        public Task GetAppCrashAsync(GetAppCrashRequest request)
        {
            LogManager.LogCall(this, nameof(GetAppCrashAsync), request.RequestDetails.RequestId);
            OnProgressChanged?.Invoke(this, new MessageResponse { RequestDetails = new List<RequestDetails> { request.RequestDetails } });
            return Task.CompletedTask;
        }
    }

    /// <summary>The plug-ins whose calls are only logged: account, WMI, eSupport, scan, UI, site configuration and data sanitization.</summary>
    public class LoggedPluginsStandIn : PluginStandIn, IMyAccount, IWmiManager, IEsupport, IScheduleScan, IUIPlugin, ISiteConfigurationManager, IDataSanitization
    {
        /// <summary>A new access token for each call.</summary>
        public Task<string> GetAccessTokenAsync()
        {
            string token = "token-" + Guid.NewGuid();
            Log(nameof(GetAccessTokenAsync), token);
            return Task.FromResult(token);
        }

        public Task SaveSystemInformationAsync() => Log(nameof(SaveSystemInformationAsync));
        public Task ClearAllLogsAsync() => Log(nameof(ClearAllLogsAsync));
        public Task UninstallWmiClassesAsync() => Log(nameof(UninstallWmiClassesAsync));
        public Task StartEsupportServiceAsync() => Log(nameof(StartEsupportServiceAsync));
        public Task InitiateDriverScanAfterRebootAsync() => Log(nameof(InitiateDriverScanAfterRebootAsync));
        public Task InitiateUIPluginServiceStartFlowAsync(bool isFirstServiceStart) => Log(nameof(InitiateUIPluginServiceStartFlowAsync), isFirstServiceStart);
        public Task RestartUIAsync() => Log(nameof(RestartUIAsync));
        public Task SyncSiteConfigurationAsync() => Log(nameof(SyncSiteConfigurationAsync));
        public Task HandleSanitizationActionAsync(ESanitizationAction action) => Log(nameof(HandleSanitizationActionAsync), action);
    }
}
