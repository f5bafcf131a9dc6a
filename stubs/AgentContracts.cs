// Stand-in for the contracts of the agent's other plug-ins (Torritix.DordeTor.Client.AgentContracts).
// Their stand-in implementations are in CentralDataStoreStandIn.cs and PluginStandIns.cs.
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Deployment;
using Torritix.DordeTor.Client.DomainModel.Notification;
using Torritix.DordeTor.Client.DomainModel.Sanitization;
using Torritix.DordeTor.Client.DomainModel.TorritixPrivacyProtect;
using Torritix.DordeTor.Client.ServiceRegistry;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface ICentralDataStore : IPluginController
    {
        ValueTask<string> GetAppSettingsValueAsync(EAppSetting key);
        ValueTask<bool> SaveAppSettingValueAsync(EAppSetting key, string value, bool raiseChangeEvent = true);
        Task<string> GetDeploymentDetailsAsync(EAppSetting key);
        Task<bool> SaveDeploymentDetailsAsync(EAppSetting key, string value);
        Task<bool> DeleteDeploymentDetailsAsync(EAppSetting key);
        Task<string> GetPreferenceValueAsync(EPreference key);
        ValueTask<InstallDetails> GetInstallDetailsAsync();
        Task<EProjectType> GetSubClientTypeAsync();
        ValueTask<DeviceDetails> GetDeviceDetailsAsync();
        Task<bool> SaveDeviceDetailsAsync(DeviceDetails deviceDetails, bool raiseChangeEvent);
        Task<AssetDetails> GetAssetDetailsAsync();
        Task<List<WarrantyDetails>> GetWarrantyListAsync();
        ValueTask<RegistrationDetails> GetRegistrationDetailsAsync();
        Task<Proxy> GetProxyAsync();
        Task<bool> CheckIfFirstServiceStartAsync();
        Task<List<StateInfo>> GetCurrentAppStateAsync();
        Task<bool> SaveCurrentAppStateAsync(StateInfo stateInfo);
        Task<bool> RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource scanSource);
        Task<bool> RemoveCurrentStateOnAppCloseAsync(bool isValidateScanCompleted, EScanSource scanSource, ELaunchContext launchContext);
        Task<List<AVDetailsModel>> GetAllAntiVirusInstalledInformationAsync();
        Task<bool> SaveAntiVirusInformationAsync(List<AVDetailsModel> antiVirusList);
        Task<McAfeeSubscriptionModel> GetMcAfeeAntiVirusInstalledDataAsync();
        Task<bool> SaveMcAfeeSubscriptionInformationAsync(McAfeeSubscriptionModel subscription);
        Task<bool> DeleteMcAfeeInformationAsync();
        Task<long> GetLastHwScanTimeAsync();
        Task<List<DriverDetails>> GetDriverDetailsAsync();
        Task<List<ScanDetails>> GetCleanFilesAsync();
        Task<List<ScanDetails>> GetTunePerformanceAsync();
        Task<List<ScanDetails>> GetOptimizeNetworkAsync();
        Task<List<ScanDetails>> GetAntiVirusScanDetailsAsync();
        Task<bool> DeleteAntiVirusDetailsAsync(int days);
        Task<bool> DeleteAntiVirusAsync(int days);
        Task<bool> DeleteAppCrashTroubleshootingStepsAsync(int days);
        Task<bool> DeleteAppCrashBsodDetailsAsync(int days);
        Task<bool> DeleteAppCrashEventDetailsAsync(int days);
        Task<bool> DeleteAppCrashDetailsAsync(int days);
        Task<bool> DeleteAVDetailsAsync(int days);
        Task<bool> DeleteCaseDetailsAsync(int days);
        Task<bool> DeleteCleanFileDetailsMapAsync(int days);
        Task<bool> DeleteCleanFilesMapAsync(int days);
        Task<bool> DeleteDriverInstallAsync(int days);
        Task<bool> DeleteDriverScanDetailsAsync(int days);
        Task<bool> DeleteInventoryDetailsAsync(int days);
        Task<bool> DeleteDriverScanAsync(int days);
        Task<bool> DeleteHardwareDiagResultsAsync(int days);
        Task<bool> DeleteOptimizeNetworkDetailsMapAsync(int days);
        Task<bool> DeleteOptimizeNetworkMapAsync(int days);
        Task<bool> DeleteSystemHardwarePropertyChangesAsync(int days);
        Task<bool> DeleteSystemHardwareChangesAsync(int days);
        Task<bool> DeleteSystemProgramServiceChangeAsync(int days);
        Task<bool> DeleteSystemSoftwarePropertyChangesAsync(int days);
        Task<bool> DeleteSystemSoftwareChangesAsync(int days);
        Task<bool> DeleteTunePerformanceDetailsMapAsync(int days);
        Task<bool> DeleteTunePerformanceMapAsync(int days);
        void CDSDispose();
    }

    public interface IScheduler : IPluginController
    {
        Task<bool> RegisterOrUpdateAsync(SchedulerConfiguration configuration, string scheduleName, int delayInMinutes, bool runImmediately = false);
        ValueTask<bool> IsScheduledCriteriaAvailableAsync(string scheduleName);
        ValueTask<bool> UnRegisterAsync(string scheduleName);
    }

    public interface IPolicyManager : IPluginController
    {
        Task<bool> GetFeatureStateAsync(EFeatureName featureName, ELaunchContext launchContext = default);
        Task<dynamic> GetFeatureSettingsAsync(EFeatureSettingKeys settingKey, ELaunchContext launchContext = default);
        Task UpdateConfigurationFilesAsync();
        Task ClearFeatureStateDataSetAsync();
    }

    public interface IFileUpload : IPluginController
    {
        Task<FusDetails> UploadFullSysInfoAsync(string filePath, bool isPatch);
        Task<FusDetails> UploadDebugLogsAsync(List<DebugLogsRequest> requests);
        Task ProcessHeartBeatAsync(bool isHeadless);
        Task UploadDPPAntiVirusClientInfoAsync();
        Task UploadCollectionsAsync(EUploadType uploadType);
    }

    public interface INotificationManager : IPluginController
    {
        Task<NotificationResult> ProcessNotificationAsync(ENotificationName notificationName, string data = null);
        Task<bool> UpdateInBuiltTakeoverNotificationActionAsync(string takeOverNotification, EActionTaken actionTaken, int retryCount);
        Task<bool> UpdateWacNotificationStatusAsync(ENotificationName notificationName, ENotificationStatus status);
        Task<bool> DeleteNotificationAsync(ENotificationName notificationName);
        Task StartDbMigrationAsync(bool isUpgrade);
        Task ClearAllToastNotificationsAsync();
    }

    public interface ISharedPlugin : IPluginController
    {
        Task<bool> IsAutoUpgradeAllowedAsync();
        Task UpdateSourceTypeAsync();
        Task<DeploymentResult> ApplyDeploymentSettingsAsync(MstDeploymentSettings settings, EDeploymentMode deploymentMode);
        Task HandleSubClientChangeAsync(DeploymentResult deploymentResult);
    }

    public interface IRegistrationManager : IPluginController
    {
        ValueTask<bool> GetAssetDeviceDetailsAsync();
        ValueTask<bool> UpdateVersionAsync();
        ValueTask<bool> ResetRegistrationDetailsAsync();
        Task<bool> PerformPendingRegistrationAsync();
        Task<bool> DeRegisterAsync(string accessToken);
    }

    public interface IMyAccount : IPluginController
    {
        Task<string> GetAccessTokenAsync();
    }

    public interface IWmiManager : IPluginController
    {
        Task SaveSystemInformationAsync();
        Task ClearAllLogsAsync();
        Task UninstallWmiClassesAsync();
    }

    public interface IEsupport : IPluginController
    {
        Task StartEsupportServiceAsync();
    }

    public interface IIotPlugin : IPluginController
    {
        Task<bool> GetIotConnectionStatusAsync();
        Task SendFinalSystemRestoreStatusAsync();
    }

    public interface IScheduleScan : IPluginController
    {
        Task InitiateDriverScanAfterRebootAsync();
    }

    public interface IUIPlugin : IPluginController
    {
        Task InitiateUIPluginServiceStartFlowAsync(bool isFirstServiceStart);
        Task RestartUIAsync();
    }

    public interface ISiteConfigurationManager : IPluginController
    {
        Task SyncSiteConfigurationAsync();
    }

    /// <summary>Warranty plug-in; the plug-in resolves it but calls none of its members.</summary>
    public interface IWarranty : IPluginController
    {
    }

    public interface IDataSanitization : IPluginController
    {
        Task HandleSanitizationActionAsync(ESanitizationAction action);
    }

    public interface IHardwareDiagnostics : IPluginController
    {
        event EventHandler<MessageResponse> OnProgressChanged;
        Task GenerateFullSysInfoAsync(FullSysInfoRequest request);
        Task GetAppCrashAsync(GetAppCrashRequest request);
    }
}
