/*
 * Runs the weekly hardware diagnostics workflow: it asks the hardware diagnostics plugin for a
 * full system info file, then uploads it and finally collects app crash details. When no hardware
 * diagnostic or scan operation is recorded as running, ProcessWeeklyDiagsJob stores a fresh
 * request id in FullSysInfoUtility, records a weekly operation state and starts generation without
 * waiting. The plugin reports back through HwDiags_OnProgressChanged. Only a response with a
 * matching id is processed, either as a full upload or as a patch against the stored base file.
 * Every path then moves on to SaveAppCrashDetails, whose response handler calls
 * TerminateHardwareAgent. That method clears the recorded state, detaches both handlers and
 * unloads the agent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DiagsHelper;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    public class WeeklyDiagsJob : IWeeklyDiagsJob
    {
        #region Private Members

        /// <summary>
        /// Reference to Logger.
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(WeeklyDiagsJob));

        /// <summary>
        /// ITerminateAgents is reference to ITerminateAgents contracts
        /// </summary>
        private readonly ITerminateAgents _terminateAgents;

        /// <summary>
        /// IPluginResolver is reference to IPluginResolver contracts
        /// </summary>
        private readonly IPluginResolver _pluginResolver;

        /// <summary>
        /// Cached install data directory, filled on first use by ProgramDataDir.
        /// </summary>
        private string _programDataDir;

        #endregion Private Members

        #region Private Properties

        /// <summary>
        /// IPolicyManager is Referernce
        /// </summary>
        private IPolicyManager PolicyManager
        {
            get
            {
                // Resolved again on every access. The as cast yields null when the resolved plugin
                // does not implement IPolicyManager.
                return _pluginResolver.GetInternalPlugin(
                        ServiceConfigurationMsp.Agent,
                        typeof(IPolicyManager))
                       as IPolicyManager;
            }
        }

        /// <summary>
        /// IFileUpload is Referernce
        /// </summary>
        private IFileUpload FileUpload
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(
                        ServiceConfigurationMsp.Agent,
                        typeof(IFileUpload))
                       as IFileUpload;
            }
        }

        private string ProgramDataDir
        {
            get
            {
                if (_programDataDir == null)
                {
                    // Blocks on the async lookup. A null result is not cached, so the next access
                    // queries the data store again.
                    _programDataDir = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ProgramDataDir;
                }
                return _programDataDir;
            }
        }

        /// <summary>
        /// ICentralDataStore Reference
        /// </summary>
        private ICentralDataStore CentralDataStore
        {
            get
            {
                // Not cached. Each use of CentralDataStore resolves the plugin again, as
                // PolicyManager and FileUpload do.
                return _pluginResolver.GetInternalPlugin(
                              ServiceConfigurationMsp.Agent,
                              typeof(ICentralDataStore))
                           as ICentralDataStore;
            }
        }
        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// WeeklyDiagsJob constructor
        /// </summary>
        /// <param name="pluginResolver">plugin-resolver instance</param>
        /// <param name="terminateAgents">Terminate-agents instance</param>
        public WeeklyDiagsJob(IPluginResolver pluginResolver, ITerminateAgents terminateAgents)
        {
            _pluginResolver = pluginResolver;
            _terminateAgents = terminateAgents;
        }

        /// <summary>
        /// Weekly Diags Background Job.
        /// </summary>
        public void ProcessWeeklyDiagsJob()
        {
            try
            {
                // A running hardware diagnostic or scan drops the whole weekly job. Nothing is
                // recorded and the agent is left as it is.
                if (!IsSystemStateFree())
                {
                    _logger.Info("Work flow job ProcessHwDiagFullSysInfo followed by SaveAppCrashDetails dropped : System not free");
                    return;
                }
                // A new id per run means that, in HwDiags_OnProgressChanged, responses carrying an
                // earlier run's id are only logged and ignored.
                FullSysInfoUtility.RequestGuid = Guid.NewGuid().ToString();
                // HW plugin instance
                IHardwareDiagnostics hwDiagsMsp = _pluginResolver.GetExternalPlugin(ServiceConfigurationMsp.Agent, typeof(IHardwareDiagnostics), EServiceType.HWDIAG) as IHardwareDiagnostics;
                if (hwDiagsMsp != null)
                {
                    // Removing both handlers before adding one keeps exactly one
                    // HwDiags_OnProgressChanged subscription from this instance, even over
                    // repeated runs. It also keeps the app crash handler from reacting to the full
                    // sysinfo response.
                    hwDiagsMsp.OnProgressChanged -= OnProgressChangeEvent;
                    hwDiagsMsp.OnProgressChanged -= HwDiags_OnProgressChanged;
                    hwDiagsMsp.OnProgressChanged += HwDiags_OnProgressChanged;

                    FullSysInfoRequest fullSysInfoRequest = new FullSysInfoRequest
                    {
                        RequestDetails = new RequestDetails
                        {
                            RequestId = FullSysInfoUtility.RequestGuid,
                            ScanSource = EScanSource.Periodic,
                            LaunchContext = ELaunchContext.Periodic
                        }
                    };

                    // This HWDiagWeekly entry is what TerminateHardwareAgent removes.
                    // IsSystemStateFree does not count HWDiagWeekly, so this entry does not block
                    // the SaveAppCrashDetails check later in the same run.
                    CentralDataStore.SaveCurrentAppStateAsync(new StateInfo
                    {
                        IsServiceBusy = true,
                        Context = ELaunchContext.Periodic,
                        IsUIBusy = false,
                        CurrentOwner = EScanSource.Periodic,
                        OperationType = EOperationType.HWDiagWeekly
                    });

                    // Not awaited. The outcome arrives through HwDiags_OnProgressChanged; a faulted
                    // task is logged and terminates the agent as the catch below does.
                    hwDiagsMsp.GenerateFullSysInfoAsync(fullSysInfoRequest).ContinueWith(task =>
                    {
                        _logger.Error("Error while requesting Full sys info file.- " + task.Exception.GetBaseException().Message);
                        TerminateHardwareAgent();
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }
                else
                {
                    _logger.Error("Work flow job ProcessHwDiagFullSysInfo followed by SaveAppCrashDetails dropped : Hardware Diagnostics Plugin not loaded");
                    // Without the plugin, no response will ever arrive, so the agent is torn down
                    // here instead.
                    TerminateHardwareAgent();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while requesting Full sys info file.- " + ex.Message);
                TerminateHardwareAgent();
            }
        }

        /// <summary>
        /// Terminates HWDIAG agent
        /// </summary>
        private void TerminateHardwareAgent()
        {
            // The recorded weekly state is cleared first, whether or not the agent is still
            // available for termination.
            CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.HWDiagWeekly, EScanSource.Periodic);
            if (_terminateAgents.IsAgentAvailableForRequestedSource(ServiceConfigurationMsp.Agent, EServiceType.HWDIAG, typeof(IHardwareDiagnostics)))
            {
                IHardwareDiagnostics hwDiagsMsp = _pluginResolver.GetExternalPlugin(ServiceConfigurationMsp.Agent, typeof(IHardwareDiagnostics), EServiceType.HWDIAG)
                    as IHardwareDiagnostics;
                if(hwDiagsMsp != null)
                {
                    // Detaches both handlers, so neither stays subscribed on this plugin instance
                    // after the unload.
                    hwDiagsMsp.OnProgressChanged -= OnProgressChangeEvent;
                    hwDiagsMsp.OnProgressChanged -= HwDiags_OnProgressChanged;
                }
                _terminateAgents.UnLoadPluginsAndTerminateSubAgents(ServiceConfigurationMsp.Agent, EServiceType.HWDIAG, 1);
            }
        }

        /// <summary>
        /// Event handler for progress change event
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="response">Event data</param>
        private void HwDiags_OnProgressChanged(object sender, MessageResponse response)
        {
            try
            {
                //Return if progress response is null and request id is null or empty
                if (response == null || response.RequestDetails == null || response.RequestDetails.Count == 0)
                {
                    // A response without request details cannot be matched to a run. It is still
                    // treated as finished, and the workflow goes on to the app crash step.
                    _logger.Error("Diagnostic response is null or RequestId is null or empty, hence dropping the command");
                    SaveAppCrashDetails();
                    return;
                }
                _logger.Info("Full sys info on progress changed event received");
                // The response may carry several request details. It is accepted if any one of
                // them has the current run's id.
                bool isRequestIdMatched = response.RequestDetails.Any(x => x.RequestId == FullSysInfoUtility.RequestGuid);
                if (isRequestIdMatched)
                {
                    ProcessFullSysInfoResponse(response);
                }
                else
                {
                    _logger.Debug("request id for fullsysInfo does not match.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while processing HwDiags_OnProgressChanged " + ex.Message);
                // Any failure while processing still hands off to SaveAppCrashDetails, which ends
                // by terminating the agent.
                SaveAppCrashDetails();
            }
        }

        /// <summary>
        /// Process FullSysInfo response
        /// </summary>
        /// <param name="response">Response payload</param>
        private void ProcessFullSysInfoResponse(MessageResponse response)
        {
            // The as cast gives null when ResponseData is of another type.
            FullSysInfoResponse fullSysInfoResponse = response.ResponseData as FullSysInfoResponse;
            string fullSysInfoGeneratedPath = DiagnosticUtility.GetHwDiagResultsFilePath(ProgramDataDir, EHwDiagFileType.SysInfo);
            // The generated file is uploaded only if the response has no error, reports success
            // and the file exists on disk.
            if (response.ErrorDetails == null && fullSysInfoResponse.Status && File.Exists(fullSysInfoGeneratedPath))
            {
                _logger.Info("FullSysInfo file generated");
                ProcessFullSysInfo(fullSysInfoGeneratedPath);
            }
            // Only an error number of "aborted", compared case-insensitively, skips the app crash
            // step and terminates at once. Success, any other error or an empty error number all
            // go on to SaveAppCrashDetails.
            if (response.ErrorDetails == null || string.IsNullOrWhiteSpace(response.ErrorDetails.ErrorNumber) ||
               !response.ErrorDetails.ErrorNumber.Equals("aborted", StringComparison.InvariantCultureIgnoreCase)) // In UI progress there is no check where we drop Incident. As of now adding this condition in MSP progress alone
            {
                SaveAppCrashDetails(); // no telemetry hence saving app crash
            }
            else
            {
                TerminateHardwareAgent();
            }
        }

        /// <summary>
        /// processFullSysInfo.
        /// </summary>
        private void ProcessFullSysInfo(string fullSysInfoGeneratedPath)
        {
            _logger.Info("Inside ProcessFullSysInfo");

            // With the feature off, this returns before any file handling, so the generated file
            // stays where it is.
            if (!PolicyManager.GetFeatureStateAsync(EFeatureName.EnableSysInfoUpload).GetAsyncResult(false))
            {
                _logger.Info("EnableSysInfoUpload:False | SysInfo file upload is not allowed.");
                return;
            }

            string fullSysInfoResponsePath = DiagnosticUtility.GetHwDiagResultsFilePath(ProgramDataDir, EHwDiagFileType.SysInfoResponse);

            // For invalid JSON, the validation failure handling may upload logs. Then both the
            // response file and the generated file are deleted, and nothing is uploaded.
            if (!ValidationUtility.IsJsonValid(fullSysInfoGeneratedPath))
            {
                _logger.Error("Validating fullsysinfo file failed - not uploaded, path: " + fullSysInfoGeneratedPath);
                ProcessValidationFailure();
                _logger.Info("SysInfo flow delete operation : fullSysInfoGeneratedPath is not valid json hence deleting " +
                    $"fullSysInfoResponsePath= {fullSysInfoResponsePath}, fullSysInfoGeneratedPath={fullSysInfoGeneratedPath}");
                FileUtility.DeleteFile(fullSysInfoResponsePath);
                FileUtility.DeleteFile(fullSysInfoGeneratedPath);
                return;
            }

            _logger.Info("SysInfo flow delete operation : fullSysInfoResponsePath is getting deleted. fullSysInfoResponsePath= " + fullSysInfoResponsePath);
            // The response file is deleted on the valid path as well. Only the generated file and
            // the base file are used from here on.
            FileUtility.DeleteFile(fullSysInfoResponsePath);

            string lastSysinfoUploaded = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.SysInfoLastUploaded).ConfigureAwait(false).GetAwaiter().GetResult();

            int frequency = PolicyManager.GetFeatureSettingsAsync(EFeatureSettingKeys.FullSysInfoUploadFrequency).ConfigureAwait(false).GetAwaiter().GetResult();

            string fullSysInfoBasePath = DiagnosticUtility.GetHwDiagResultsFilePath(ProgramDataDir, EHwDiagFileType.SysInfoBase);
            _logger.Info($"system gives fullSysInfoBasePath as {fullSysInfoBasePath}");

            string lastPatchFullSysInfoUploadDate = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.LastPatchFullSysInfoUploadDate).ConfigureAwait(false).GetAwaiter().GetResult();

            // A full upload happens when any of these holds: no upload has been recorded yet, the
            // interval has passed, the base file name has no digits, no patch date is stored, or
            // the base directory has no file whose name contains full_sysinfo_base. For example,
            // with the last upload at noon on day 1 and a frequency of 7, a full upload happens
            // from noon on day 8. Before that, with all the other conditions satisfied, a patch is
            // sent instead.
            if (string.IsNullOrEmpty(lastSysinfoUploaded) ||
                DateTime.Now >= Convert.ToInt64(lastSysinfoUploaded).ConvertToSystemDateTimeFromUnixTimeStamp().AddDays(frequency)
                || !IsFullSysInfoHasTimeStamp(fullSysInfoBasePath)
                || string.IsNullOrWhiteSpace(lastPatchFullSysInfoUploadDate)
                || !Directory.EnumerateFiles(Path.GetDirectoryName(fullSysInfoBasePath)).Any(f => f.IndexOf("full_sysinfo_base", StringComparison.OrdinalIgnoreCase) > -1))
            {
                UploadSysInfo(fullSysInfoBasePath, fullSysInfoGeneratedPath);
            }
            else
            {
                ValidateAndUploadPatchFile(fullSysInfoBasePath, fullSysInfoGeneratedPath);
            }
        }

        /// <summary>
        /// Save App Crash details which is part of FullSysInfo json
        /// </summary>
        private void SaveAppCrashDetails()
        {
            // Check whether service is free to start the work flow
            if (!IsSystemStateFree())
            {
                // The check is repeated here because this step is also reached from the event
                // handlers, after the full sysinfo request has run.
                _logger.Info("System not free and hence dropping the work flow job SaveAppCrashDetails");
                TerminateHardwareAgent();
                return;
            }
            try
            {
                // Creating get app crash request object
                GetAppCrashRequest request = new GetAppCrashRequest
                {
                    RequestDetails = new RequestDetails
                    {
                        RequestId = Guid.NewGuid().ToString(),
                        ScanSource = EScanSource.Periodic,
                        LaunchContext = ELaunchContext.Periodic
                    }
                };
                // HW plugin instance
                IHardwareDiagnostics hwDiagsMsp = _pluginResolver.GetExternalPlugin(ServiceConfigurationMsp.Agent, typeof(IHardwareDiagnostics), EServiceType.HWDIAG) as IHardwareDiagnostics;

                // The crash request gets its own id rather than RequestGuid. OnProgressChangeEvent
                // checks no ids, so any response after this point terminates the agent.
                if (hwDiagsMsp != null)
                {
                    // The handlers are swapped, so the next progress response goes to
                    // OnProgressChangeEvent and not back into the full sysinfo processing.
                    hwDiagsMsp.OnProgressChanged -= HwDiags_OnProgressChanged;
                    hwDiagsMsp.OnProgressChanged -= OnProgressChangeEvent;
                    hwDiagsMsp.OnProgressChanged += OnProgressChangeEvent;
                    // Blocks until the request call completes. The agent is terminated later, by
                    // the event handler.
                    hwDiagsMsp.GetAppCrashAsync(request).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                else
                {
                    _logger.Error("Hardware Diagnostics Plugin not loaded");
                    TerminateHardwareAgent();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while saving the appcrashDetails" + ex.Message);
                TerminateHardwareAgent();
            }
        }

        /// <summary>
        /// Handles app crash on progress change event
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="response">Event data</param>
        private void OnProgressChangeEvent(object sender, MessageResponse response)
        {
            // This event exists to terminate agent once Incident/AppCrash response has been sent. Terminate agent
            TerminateHardwareAgent();
        }

        /// <summary>
        /// method to verify service free state.
        /// </summary>
        private bool IsSystemStateFree()
        {
            // A null state list counts as free.
            List<StateInfo> stateInfoList = CentralDataStore.GetCurrentAppStateAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            if (stateInfoList != null)
            {
                // Only HWDiag and HWDiagScan operations make the system busy. HWDiagWeekly does
                // not.
                if (stateInfoList.Any(x => x.OperationType == EOperationType.HWDiag || x.OperationType == EOperationType.HWDiagScan))
                {
                    return false;
                }
            }
            return true;
        }

        private void UploadSysInfo(string fullSysInfoBasePath, string fullSysInfoGeneratedPath)
        {
            _logger.Info("Full SysInfo file upload started");
            // The month and day are not zero padded. For example, March 5 gives
            // full_sysinfo_base_35, followed by the extension of the base path.
            string timeBasedFullSysInfoBaseFileName = "full_sysinfo_base_" + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString()
                                                    + Path.GetExtension(fullSysInfoBasePath);
            string timeBasedFullSysInfoBasePath = Path.Combine(Path.GetDirectoryName(fullSysInfoBasePath), timeBasedFullSysInfoBaseFileName);
            // The generated file is moved, overwriting any existing file, so its original path no
            // longer exists afterwards, whatever the upload result.
            File.Move(fullSysInfoGeneratedPath, timeBasedFullSysInfoBasePath, true);
            //Upload the fullsysinfo file to get base id
            if (!string.IsNullOrWhiteSpace(FileUpload.UploadFullSysInfoAsync(timeBasedFullSysInfoBasePath, false).ConfigureAwait(false).GetAwaiter().GetResult()?.FusId))
            {
                _logger.Info("SysInfo flow delete operation : fullSysInfoBasePath is getting deleted as its old name. fullSysInfoBasePath="
                    + fullSysInfoBasePath);
                // After a successful upload, the file at the previous base path is deleted and the
                // newly named file is kept.
                FileUtility.DeleteFile(fullSysInfoBasePath);
                // Both timestamps are reset, and they are stored as Unix timestamps. The next
                // interval check in ProcessFullSysInfo counts from this moment.
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.SysInfoLastUploaded, DateTime.Now.ToUnixTimeStamp().ToString(), false);
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.LastPatchFullSysInfoUploadDate, DateTime.Now.ToUnixTimeStamp().ToString(), false);
            }
            else
            {
                _logger.Info("SysInfo flow delete operation : timeBasedFullSysInfoBasePath is getting deleted as fileupload failed. timeBasedFullSysInfoBasePath="
                    + timeBasedFullSysInfoBasePath + " ");
                // When the upload fails, no timestamp is saved, so the next weekly run tries a
                // full upload again.
                FileUtility.DeleteFile(timeBasedFullSysInfoBasePath);
            }
            
        }

        private void ValidateAndUploadPatchFile(string fullSysInfoBasePath, string fullSysInfoGeneratedPath)
        {
            // Takes the last underscore-separated part of the base file name. For example,
            // full_sysinfo_base_35 gives patch_sysinfo_35.txt in the same directory.
            string patchFilePath = AppendPatchFileNameWithFullInfoBaseFileName(fullSysInfoBasePath);
            //Create patch file if generated json and base json is valid
            bool isPatchFileValid = DiagnosticUtility.CreatePatchFullSysInfo(fullSysInfoBasePath, fullSysInfoGeneratedPath, patchFilePath);
            if (isPatchFileValid)
            {
                // The delta file is built from the patch and the base file. It is used only to
                // check that the patch yields valid JSON, and the patch itself is what gets
                // uploaded.
                string deltaSysInfoPath = DiagnosticUtility.GetHwDiagResultsFilePath(ProgramDataDir, EHwDiagFileType.DeltaSysInfo);
                bool canUploadDeltaJson = DiagnosticUtility.CreateDeltaFullSysInfo(patchFilePath, fullSysInfoBasePath, deltaSysInfoPath);
                // If building or validating the delta fails, the patch is not uploaded. The
                // validation failure handling may send logs instead.
                if(canUploadDeltaJson && ValidationUtility.IsJsonValid(deltaSysInfoPath))
                {
                    //since patch file generated is valid hence upload the file
                    FileUpload.UploadFullSysInfoAsync(patchFilePath, true).ConfigureAwait(false).GetAwaiter().GetResult();
                }
                else
                {
                    ProcessValidationFailure();
                }
                _logger.Info("SysInfo flow delete operation : ValidateAndUploadPatchFile completed hence deleteing deltaPath="
                    + $"{deltaSysInfoPath}, patchPath={patchFilePath}");
                // The delta and patch files are removed once the patch has been handled, whether
                // or not it was uploaded.
                FileUtility.DeleteFile(deltaSysInfoPath);
                FileUtility.DeleteFile(patchFilePath);
            }
            // The generated file is deleted on every path through this method, while the base file
            // is kept for later patches.
            _logger.Info("SysInfo flow delete operation : ValidateAndUploadPatchFile -> fullSysInfoGeneratedPath is getting deleted. "
                + $"fullSysInfoGeneratedPath={fullSysInfoGeneratedPath},fullSysInfoBasePath={fullSysInfoBasePath}");
            // Remove per generated fullsysinfo file since we no longer need it. 
            FileUtility.DeleteFile(fullSysInfoGeneratedPath);
        }
        
        private void ProcessValidationFailure()
        {
            // Log uploads on validation failure are limited by a feature flag and by a minimum
            // number of days between uploads.
            if(PolicyManager.GetFeatureStateAsync(EFeatureName.LogUploadOnSysInfoValidationFailure).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                int frequency = PolicyManager.GetFeatureSettingsAsync(EFeatureSettingKeys.FrequencyOnSysInfoValidationFailure).ConfigureAwait(false).GetAwaiter().GetResult();
                string lastSysInfoValidationFailure = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.LastSysInfoValidationFailureLogUploaded).ConfigureAwait(false).GetAwaiter().GetResult();
                if(string.IsNullOrEmpty(lastSysInfoValidationFailure) ||
                    DateTime.Now >= Convert.ToInt64(lastSysInfoValidationFailure).ConvertToSystemDateTimeFromUnixTimeStamp().AddDays(frequency))
                {
                    if (!string.IsNullOrWhiteSpace(UploadDebugLogs()?.FusId))
                    {
                        // The time is recorded only when the upload returns a non-empty FusId.
                        // Otherwise the next validation failure tries again right away.
                        CentralDataStore.SaveAppSettingValueAsync(EAppSetting.LastSysInfoValidationFailureLogUploaded, DateTime.Now.ToUnixTimeStamp().ToString(), false);
                    }
                }
            }
        }

        private FusDetails UploadDebugLogs()
        {
            // Sends the service log and the hardware diagnostics plugin log together in one upload
            // request.
            var debugLogs = new List<DebugLogsRequest>();
            debugLogs.Add(CommonUtility.GetDebugLogInfo(EDebugLogType.ServiceLog));
            debugLogs.Add(CommonUtility.GetDebugLogInfo(EDebugLogType.PluginHwDiagLog));
            return FileUpload.UploadDebugLogsAsync(debugLogs).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Appends patch file name with full info base file name.
        /// Timestamp is appended with patch file name to make the file unique
        /// </summary>
        /// <param name="fullSysInfoBasePath">Full path of the full-info-base file</param>
        /// <returns>Name appended patch info file path</returns>
        private static string AppendPatchFileNameWithFullInfoBaseFileName(string fullSysInfoBasePath)
        {
            string patchUploadedTimeStamp = Path.GetFileNameWithoutExtension(fullSysInfoBasePath).Split('_').Last();
            string patchFileName = "patch_sysinfo_" + patchUploadedTimeStamp + ".txt";
            return Path.Combine(Path.GetDirectoryName(fullSysInfoBasePath), patchFileName);
        }

        private static bool IsFullSysInfoHasTimeStamp(string fullSysInfoBasePath)
        {
            bool isFullSysInfoBaseTimestamped = false;
            // Any digit in the file name, ignoring the extension, counts as a timestamp. For
            // example, full_sysinfo_base_35 qualifies and full_sysinfo_base does not.
            if (Path.GetFileNameWithoutExtension(fullSysInfoBasePath).Any(char.IsDigit))
            {
                isFullSysInfoBaseTimestamped = true;
            }
            return isFullSysInfoBaseTimestamped;
        }

        #endregion Private Methods
    }
}
