// Stand-in for the maker's domain model (Torritix.DordeTor.Client.DomainModel.*): the enums and models
// that the plug-in uses, with the members it uses.
namespace Torritix.DordeTor.Client.DomainModel
{
    public enum EAppSetting
    {
        AssetServerLastAttempt, CustomShortcutPath, DPPScheduledScanNotificationPushedTime, DPPScheduledScanNotificationTakenOver,
        FullpackageInstallAttempt, GpoGUID, HasCertificateCRLAccess, IsAppUpgradeRequired, IsCertificateInstalled,
        IsDPPScheduledScanStatusUploaded, IsDeployFromAd, IsDesktopShortcutCreated, IsDeviceInValid, IsFirstServiceStart,
        IsFullPackageUpgradeCompleted, IsHeadless, IsIntroduction, IsMspInstall, IsOnlyDPPAvailableOnSystem, IsSAAutoLaunch,
        IsServiceHalfHourBlockCompleted, IsShortcutEnabled, IsSystemRestoreFinalStatus, IsUpgradeFirstServiceStart,
        IsUpgradeServiceStart, IsWSSMSTPassed, JitPMPAnonySettingsProvided, LastPatchFullSysInfoUploadDate,
        LastSysInfoValidationFailureLogUploaded, ManualUpgradeState, OldCustomShortcutPath, OldShortcutType, ShortcutType,
        SilentDriverUpdate, StartupRegistrationFailureEvents, SwInventoryEnable, SwUpdateEnable, SysInfoLastUploaded,
        UWPInstallPath, UiHostedProcessId, UpdateAvailableNotification, isMSPNavigating
    }

    public enum EPreference
    {
        StartDordeTorDesktopOnStartup, UserRoleForDesktopApp, EnablePIBAlertNotification, EnableCriticalAlertNotification,
        EnableWarningAlertNotification, EnableRecommendedAlertNotification, EnableOptionalAlertNotification,
        EnableInformationalAlertNotification
    }

    public enum EFeatureName
    {
        AntivirusScan, BSSP, DeploySoftware, EnableAgentInitiatedActions, EnableSysInfoUpload, IsDataSanitizationEnabled,
        IsGpoBasedDeploymentEnabled, LogUploadOnSysInfoValidationFailure, TorritixAntiVirus, TorritixPrivacyProtect
    }

    public enum EFeatureSettingKeys { EHashDB, EOSLEndDateManualFallback, FrequencyOnSysInfoValidationFailure, FullSysInfoUploadFrequency }

    public enum ELaunchContext { Backend, Background, OfflineContext, Periodic, Startup, System }

    public enum EProjectType { OEM, Commercial, ProdAgent, CBMultiTenant, TorritixMsp }

    public enum EExclusiveEntitlementType { TorritixDPPExpress, TorritixDPPPlus }

    public enum EScheduleEventName
    {
        HalfHourOnlyJob, HalfhourWorkflow, OneDayWorkflow, WeeklyWorkflow, FourteenDaysWorkflow, OptimizeSystemNotificationJob,
        WeeklyDiagsJob, HalfHourlyGroupPolicyWorkflow, TPMRetryJobForRegistration, TryToResumeSanitizationJobEvent,
        TryShutdownOnTimeoutEvent, CheckAndTriggerSanitizationOnBootEvent, StartSanitizationOnNextBootEvent
    }

    public enum ECentralDataStoreEvents { OnDeviceDeactivated, OnServiceTagChanged }

    public enum EAgentEvents { ServiceConfigurationMsp }

    public enum EServiceType { Main, HWDIAG }

    public enum EScanSource { Periodic, BootScan }

    public enum EOperationType { HWDiag, HWDiagScan, HWDiagWeekly }

    public enum EHwDiagFileType { SysInfo, SysInfoResponse, SysInfoBase, DeltaSysInfo }

    public enum EDebugLogType { MSTDeployment, ServiceLog, PluginHwDiagLog }

    public enum EProcessArgument { Start }

    public enum ERegistryKey { FactoryInstalled, IsHelpAssistInstalled, IsLocalMSTProvided, IsMstPresent, Upgrade, UseDriverPackWSS, WSS }

    public enum EManualUpgradeState { NotInitiated, Initiated, InstallationCompleted }

    public enum EShortcutType { Default }

    public enum EEnvironmentType { ITG }

    public enum EUploadType { Ondemand }

    public enum EUiTileName { DriverUpdate, CleanFile, TunePerformance, OptimizeNetwork, AntivirusScan }

    public enum EDriverScanStatus { PreScan, Scanned }

    public enum PrimaryTriggerCondition { NA, Recurring, Monthly, RunEveryTimeAfterTimeInterval }

    public enum SecondaryTriggerCondition { First, Tuesday, Friday, Twenty_Eigth, LogonAfterTimeExpiry }

    public class SchedulerConfiguration
    {
        public PrimaryTriggerCondition PrimaryTriggerCondition { get; set; }
        public List<SecondaryTriggerCondition> SecondaryTriggerConditions { get; set; }
        public int TimeIntervalInMinutes { get; set; }
    }

    public class InstallDetails
    {
        public string ProgramDataDir { get; set; }
        public string InstallBinDir { get; set; }
        public string Version { get; set; }
        public string UpgradedFrom { get; set; }
        public string Build { get; set; }
        public EProjectType ProjectType { get; set; }
    }

    public class DeviceDetails
    {
        public string ServiceTag { get; set; }
        public string Model { get; set; }
        public long SystemEndOfLife { get; set; }
        public long SystemAge { get; set; }
    }

    public class AssetDetails
    {
        public DateTime ShippedDate { get; set; }
    }

    public class WarrantyDetails
    {
        public string ServiceLevelCode { get; set; }
        public string StartDate { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string StatusDescription { get; set; }
    }

    public class RegistrationDetails
    {
        public string RegistrationId { get; set; }
        public bool IsAnonymousRegistration { get; set; }
    }

    public class Proxy
    {
        /// <summary>The proxy's address, such as http://proxy:8080; empty for a direct connection.</summary>
        public string Address { get; set; }
    }

    public class HashDBDetails
    {
        public bool IsUpdateAvailable { get; set; }
        public string DownloadPathURL { get; set; }
    }

    public class StateInfo
    {
        public bool IsServiceBusy { get; set; }
        public bool IsUIBusy { get; set; }
        public ELaunchContext Context { get; set; }
        public EScanSource CurrentOwner { get; set; }
        public EOperationType OperationType { get; set; }
    }

    /// <summary>A driver scan record.</summary>
    public class DriverDetails
    {
        public long ID { get; set; }
        public EDriverScanStatus Status { get; set; }
        public long? ModifiedTime { get; set; }
    }

    /// <summary>A record of a clean-file, tune-performance, network or antivirus scan.</summary>
    public class ScanDetails
    {
        public long Id { get; set; }
        public string DIY { get; set; }
        public long? ModifiedTime { get; set; }
    }

    public class FusDetails
    {
        public string FusId { get; set; }
    }

    public class DebugLogsRequest
    {
        public EDebugLogType LogType { get; set; }
        public bool IsRegistrationFailure { get; set; }
    }

    public class RequestDetails
    {
        public string RequestId { get; set; }
        public EScanSource ScanSource { get; set; }
        public ELaunchContext LaunchContext { get; set; }
    }

    public class FullSysInfoRequest
    {
        public RequestDetails RequestDetails { get; set; }
    }

    public class GetAppCrashRequest
    {
        public RequestDetails RequestDetails { get; set; }
    }

    public class FullSysInfoResponse
    {
        public bool Status { get; set; }
    }

    public class ErrorDetails
    {
        public string ErrorNumber { get; set; }
    }

    public class MessageResponse
    {
        public List<RequestDetails> RequestDetails { get; set; }
        public object ResponseData { get; set; }
        public ErrorDetails ErrorDetails { get; set; }
    }
}

namespace Torritix.DordeTor.Client.DomainModel.Notification
{
    public enum ENotificationName { UpdateScheduleScan, OptimizeSystem }

    public enum ETakeOverNotification { TorritixPrivacyProtectNoAVDevice }

    public enum EActionTaken { ModifiedToUploadedState, PushedToBackEnd }

    public enum ENotificationStatus { NotificationNoLongerRequired }

    /// <summary>A queued notification.</summary>
    public class NotificationResult
    {
        public long QueueId { get; set; }
        public ENotificationName Name { get; set; }
        public string Data { get; set; }
    }
}

namespace Torritix.DordeTor.Client.DomainModel.Sanitization
{
    public enum ESanitizationAction { TryToResumeSanitization, TryShutdownOnTimeout, TriggerSanitizationOnBoot, StartSanitizationOnNextBoot }
}

namespace Torritix.DordeTor.Client.DomainModel.TorritixPrivacyProtect
{
    public class AVDetailsModel
    {
        public string ProductName { get; set; }
        public string ProductType { get; set; }
        public string SignatureStatus { get; set; }
        public string ProductStatus { get; set; }
        public bool IsMcAfeeAV { get; set; }
    }

    public class McAfeeSubscriptionModel
    {
        public string ProductSuitName { get; set; }
        public string LocalizedProductSuitName { get; set; }
        public string PackageId { get; set; }
        public string ReleaseVersion { get; set; }
        public string Rcode { get; set; }
        public string Affid { get; set; }
        public string Culture { get; set; }
        public string LCID { get; set; }
        public string ProductRegistrationStatus { get; set; }
        public bool IsTrialVersion { get; set; }
        public bool IsExpired { get; set; }
        public string ExpiredSince { get; set; }
        public string ProductExpiryDays { get; set; }
    }
}

namespace Torritix.DordeTor.Client.DomainModel.Deployment
{
    public enum EDeploymentMode { Mst }

    /// <summary>Deployment settings read from a group-policy key.</summary>
    public class MstDeploymentSettings
    {
        public string PolicyGuid { get; set; }

        /// <summary>Every value under the key, by name.</summary>
        public Dictionary<string, string> Values { get; set; } = new();
    }

    public class DeploymentResult
    {
        public bool IsDeployed { get; set; }
    }
}

namespace Torritix.DordeTor.Client.DomainModel.ActiveDirectory
{
    public enum ERegistryEventType { Modified }
}
