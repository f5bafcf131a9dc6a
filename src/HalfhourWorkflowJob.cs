/*
 * Runs a half-hourly job with two independent tasks: deciding whether the Privacy Protect
 * scheduled-scan notification should be pushed or withdrawn, and uploading MST deployment debug
 * logs when startup registration failures were recorded. Every collaborator, such as the data
 * store, policy manager, notification manager and uploader, is fetched from the plugin resolver on
 * each property access rather than cached. State between runs lives only in app settings of the
 * central data store, which are read at the start of a task and written after a push or upload.
 * Each task wraps its work in its own try/catch, so an exception in one is logged and does not
 * stop the other.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Notification;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    [SupportedOSPlatform("windows")]
    public class HalfhourWorkflowJob : IHalfhourWorkflowJob
    {
        /// <summary>
        /// Taken from the container the constructor builds; every public plugin property below
        /// queries it anew on each access.
        /// </summary>
        private readonly IPluginResolver _pluginResolver;

        private readonly ILogger _logger = LogManager.GetLogger(typeof(HalfhourWorkflowJob));

        private readonly ServiceProvider serviceProvider;

        private readonly IHelper helper;

        /// <summary>
        /// The readonly fields are still null when this body runs, so each check passes and
        /// Register is called every time, building a new container and replacing the shared
        /// resolver's ServiceProvider; because that container also registers this class, resolving
        /// the job from any container triggers one more Register.
        /// </summary>
        public HalfhourWorkflowJob()
        {
            if (serviceProvider == null)
            {
                serviceProvider = MspDependencyResolver.GetInstance().Register();
            }
            if (_pluginResolver == null)
            {
                _pluginResolver = serviceProvider.GetService<IPluginResolver>();
            }
            if (helper == null)
            {
                helper = serviceProvider.GetService<IHelper>();
            }
        }

        /// <summary>
        /// The as cast yields null if the returned plugin is not an IFileUpload, which the ?. in
        /// the upload step tolerates.
        /// </summary>
        public IFileUpload FileUploader
        {
            get
            {
                return this._pluginResolver.GetInternalPlugin(
                    ServiceConfigurationMsp.Agent,
                    typeof(IFileUpload)) as IFileUpload;
            }
        }

        public ICentralDataStore CentralDataStore
        {
            get
            {
                return this._pluginResolver.GetInternalPlugin(
                    ServiceConfigurationMsp.Agent,
                    typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }

        public IPolicyManager PolicyProcessor
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(
                    ServiceConfigurationMsp.Agent,
                    typeof(IPolicyManager)) as IPolicyManager;
            }
        }
        public IWarranty Warranty
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(
                    ServiceConfigurationMsp.Agent,
                    typeof(IWarranty)) as IWarranty;
            }
        }

        public INotificationManager NotificationManager
        {
            get
            {
                return this._pluginResolver.GetInternalPlugin(
                    ServiceConfigurationMsp.Agent,
                    typeof(INotificationManager)) as INotificationManager;
            }
        }

        /// <summary>
        /// Entry point of the job: the DPP check runs first, then the MST upload, and the upload
        /// still runs when the check fails because the check catches its own exceptions.
        /// </summary>
        public void Intialization()
        {
            _logger.Debug("half Hour Workflow Tasks job trigered");

            DPPScheduledScanNotification();
            
            //Schedule to upload Update Registration Failure.
            ScheduleToUploadDebugLogOnMstDeploymentFailure(CentralDataStore);
        }

        /// <summary>
        /// Example: both features are on, no antivirus is installed and the only DPP Plus warranty
        /// expired yesterday, so consumerWarranty is null and the notification is pushed only if
        /// the takeover setting reads true; with one antivirus product installed, the takeover is
        /// marked ModifiedToUploadedState and the notification deleted whatever the warranty.
        /// </summary>
        private void DPPScheduledScanNotification()
        {
            try
            {
                bool isSupported = PolicyProcessor.GetFeatureStateAsync(EFeatureName.TorritixPrivacyProtect).GetAsyncResult();
                bool isBssp = PolicyProcessor.GetFeatureStateAsync(EFeatureName.BSSP, ELaunchContext.Backend).GetAsyncResult();
                // Both Privacy Protect and BSSP, queried in the backend launch context, must be
                // enabled; otherwise the run does nothing and no setting changes.
                if (isSupported == false || isBssp == false)
                    return;

                var malwareModels = CentralDataStore.GetAllAntiVirusInstalledInformationAsync().GetAsyncResult();
                var warrantyList = CentralDataStore.GetWarrantyListAsync().GetAsyncResult();
                // Picks the first warranty that is DPP Express or DPP Plus, has not expired
                // (ExpiryDate compared with local now, inclusive) and whose status equals Active
                // ignoring case; a null status compares unequal, and a null list gives null.
                var consumerWarranty = warrantyList?.FirstOrDefault(x => (x.ServiceLevelCode ==
                EExclusiveEntitlementType.TorritixDPPExpress.ToString() || x.ServiceLevelCode == EExclusiveEntitlementType.TorritixDPPPlus.ToString())
                && x.ExpiryDate >= DateTime.Now && string.Equals(x.StatusDescription?.ToLower(), "Active", StringComparison.CurrentCultureIgnoreCase));
                // Only a device with no antivirus entry and no active DPP warranty reaches the
                // push path.
                if (malwareModels.Count == 0 && consumerWarranty == null)
                {
                    // Convert.ToBoolean turns a null setting into false and accepts true or false
                    // in any case; any other text throws FormatException, which the outer catch
                    // logs.
                    bool isNotificationTakenOver = Convert.ToBoolean(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.DPPScheduledScanNotificationTakenOver).GetAsyncResult());
                    if (isNotificationTakenOver == false)
                    {
                        // The appended value is always False at this point.
                        _logger.Debug("No Virus or Malware Found. DPP Scheduled Scan Notification will not be Pushed. "+ isNotificationTakenOver);
                        return;
                    }
                    _logger.Info("Trigger Torritix Privacy Protect Scheduled Scan Notification");
                    PushScheduleScanTorritixPrivacyProtectNotification();
                }
                else
                {
                    // The device has antivirus or an active DPP warranty, so the takeover record
                    // moves to ModifiedToUploadedState and the pending notification is withdrawn.
                    NotificationManager.UpdateInBuiltTakeoverNotificationActionAsync(ETakeOverNotification.TorritixPrivacyProtectNoAVDevice.ToString(), EActionTaken.ModifiedToUploadedState, 0).GetAsyncResult();
                    UpdateNotificationData(ENotificationName.UpdateScheduleScan);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception occurred while pushing the notification at PushTorritixPrivacyProtectNotification: " + ex.Message);
            }
        }

        /// <summary>
        /// Settings are written only when ProcessNotificationAsync returns a positive QueueId; with
        /// zero or less nothing is saved, the takeover flag stays true and the next run tries
        /// again.
        /// </summary>
        private void PushScheduleScanTorritixPrivacyProtectNotification()
        {
            try
            {
                if (NotificationManager.ProcessNotificationAsync(ENotificationName.UpdateScheduleScan).GetAsyncResult().QueueId > 0)
                {
                    NotificationManager.UpdateInBuiltTakeoverNotificationActionAsync(ETakeOverNotification.TorritixPrivacyProtectNoAVDevice.ToString(), EActionTaken.PushedToBackEnd, 0).GetAsyncResult();
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsDPPScheduledScanStatusUploaded, "true").GetAsyncResult();
                    // Resetting the takeover flag to false makes later runs stop at the early
                    // return in the caller until the flag becomes true again.
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.DPPScheduledScanNotificationTakenOver, "false").GetAsyncResult();
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.DPPScheduledScanNotificationPushedTime, DateTime.Now.ToUnixTimeStamp().ToString()).GetAsyncResult();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception occurred while pushing the notification at PushTorritixPrivacyProtectNotification: " + ex.Message);
            }
        }

        /// <summary>
        /// UpdateNotificationData
        /// </summary>
        /// <param name="notificationName"></param>
        private void UpdateNotificationData(ENotificationName notificationName)
        {
            try
            {
                // The WAC status is set to NotificationNoLongerRequired before the record is
                // deleted; if that update throws, the delete is skipped and only the error is
                // logged.
                NotificationManager.UpdateWacNotificationStatusAsync(notificationName, ENotificationStatus.NotificationNoLongerRequired).GetAsyncResult();
                NotificationManager.DeleteNotificationAsync(notificationName).GetAsyncResult();
                _logger.Debug($"Deleted the {notificationName} notification");
            }
            catch (Exception ex)
            {
                _logger.Error("UpdateNotificationData failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Scheduled uploading for logs related to MST Deployment failure
        /// </summary>
        /// <param name="dataStore">CentralDataStore</param>
        private bool ScheduleToUploadDebugLogOnMstDeploymentFailure(ICentralDataStore dataStore)
        {
            // Returns true only when the final save of the cleared setting reports success; a null
            // store, an empty setting or any exception gives false.
            bool result = false;
            try
            {
                if (dataStore == null)
                {
                    return false;
                }
                // GetAwaiter().GetResult() blocks and rethrows the task's own exception rather
                // than wrapping it in an AggregateException.
                var startupRegistrationErrorEvents = dataStore.GetAppSettingsValueAsync(EAppSetting.StartupRegistrationFailureEvents).ConfigureAwait(false).GetAwaiter().GetResult();
                // An empty or whitespace value means no registration failures are pending, so
                // nothing is uploaded.
                if (string.IsNullOrWhiteSpace(startupRegistrationErrorEvents))
                {
                    return result;
                }
                var debugLogRequestMst = CommonUtility.GetDebugLogInfo(EDebugLogType.MSTDeployment);
                debugLogRequestMst.IsRegistrationFailure = true;
                List<DebugLogsRequest> requests = new List<DebugLogsRequest> { debugLogRequestMst };
                // If FileUploader is null, the ?. skips the whole upload chain and the setting is
                // still cleared afterwards.
                FileUploader?.UploadDebugLogsAsync(requests).ConfigureAwait(false).GetAwaiter().GetResult();
                //reset the event id
                result = dataStore.SaveAppSettingValueAsync(EAppSetting.StartupRegistrationFailureEvents, string.Empty).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // When the upload throws, the clearing save is never reached, so the failure
                // events stay stored and the upload is attempted again on the next run.
                _logger.Error("Exception occurred while uploading the MST deployment failure logs: " + ex.Message);
                result = false;
            }
            return result;
        }
    }
}
