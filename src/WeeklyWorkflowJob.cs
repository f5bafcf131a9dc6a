/*
 * Runs a weekly cleanup pass under the install's program-data directory and in the central data
 * store. Intialization runs four steps in order: a recursive purge of log files not written for
 * over 90 days, then a 30-day cleanup of the reports and ClickFeed folders by creation time, then
 * a series of 180-day record deletions in the store. The store is looked up through the plugin
 * resolver each time CentralDataStore is read, and each step blocks on its async calls. Every step
 * catches and logs its own exceptions, so a failure in one does not stop the next.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    /// <summary>
    /// WeeklyWorkflowJob
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class WeeklyWorkflowJob : IWeeklyWorkflowJob
    {
        readonly IPluginResolver _pluginResolver;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(WeeklyWorkflowJob));
        private const string reports = "reports";
        private const string clickFeed = "ClickFeed";
        private const string logs = "logs";

        public ICentralDataStore CentralDataStore
        {
            // Resolved anew on every read; the as cast yields null if the plugin is missing or of
            // another type, and the next member call then throws inside the caller's catch.
            get { return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ICentralDataStore)) as ICentralDataStore; }
        }

        public WeeklyWorkflowJob(IPluginResolver pluginResolver,
                                IServiceWindowLauncher serviceWindowLauncher,
                                SecurityHelper.ICertificateUtility certificateUtility)
        {
            _pluginResolver = pluginResolver;
        }


        /// <summary>
        /// Intialization for WeeklyWorkflowJob
        /// </summary>
        public void Intialization()
        {
            PurgeFilesInLogDirectory();
            DeleteStaleFilesInDirectory(reports, 30);
            DeleteStaleFilesInDirectory(clickFeed, 30);
            PurgeDataBase();
        }



        /// <summary>
        /// PurgeFilesInLogDirectory
        /// </summary>
        private void PurgeFilesInLogDirectory()
        {
            try
            {
                // Blocks on the async lookup; the folder is ProgramDataDir joined with logs, and a
                // missing folder ends the step quietly.
                var logFolderPath = Path.Combine(CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult().ProgramDataDir, logs);
                if (string.IsNullOrEmpty(logFolderPath))
                {
                    return;
                }
                if (!Directory.Exists(logFolderPath))
                {
                    return;
                }
                DirectoryInfo directoryInfo = new DirectoryInfo(logFolderPath);
                // Searches every subfolder, but only files are removed, so emptied folders stay in
                // place.
                foreach (FileInfo fileInfo in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
                {
                    // TotalDays is fractional, so a file last written 90.5 days ago passes (90.5 >
                    // 90) while one written exactly 90 days ago does not; the second test also
                    // spares anything written today.
                    if (((DateTime.Now - fileInfo.LastWriteTime).TotalDays > 90) && (!(fileInfo.LastWriteTime.Date == DateTime.Today)))
                    {
                        _logger.Info("Purge Files In Log Directory");
                        // Deleting inside its own try lets one locked file be logged at debug
                        // level while the loop goes on to the rest.
                        try
                        {
                            FileUtility.DeleteFile(fileInfo.FullName);
                        }
                        catch (Exception)
                        {
                            _logger.Debug($"Logs are adding in the file, so currently log file not be deleted for Purge Files In Log Directory : {fileInfo.FullName}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error while Purging LOG Files in Log Directory Older Than 90 Days. {ex.Message}");
            }
        }

        /// <summary>
        /// Delete StaleFiles AndFolders
        /// </summary>
        /// <param name="path"></param>
        /// <param name="frequency"></param>
        private void DeleteStaleFilesInDirectory(string path, int frequency)
        {
            try
            {
                // Same base directory as the log purge, joined with the given subfolder name.
                var directory = Path.Combine(CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult().ProgramDataDir, path);
                if (string.IsNullOrEmpty(directory))
                {
                    return;
                }
                if (!Directory.Exists(directory))
                {
                    return;
                }
                _logger.Info("Delete StaleFile In " + path + " Directory");
                DirectoryInfo directoryInfo = new DirectoryInfo(directory);
                // GetFiles without options lists only top-level files and ages them by
                // CreationTime; with frequency 30, a file created 31 days ago is deleted and one
                // created 29 days ago is kept.
                foreach (FileInfo file in directoryInfo.GetFiles().Where(file => (DateTime.Now - file.CreationTime).TotalDays > frequency))
                {
                    // No per-entry try here: one failed delete ends the pass for this folder,
                    // leaving later files and all subfolders untouched.
                    FileUtility.DeleteFile(file.FullName);
                }
                // A folder is aged by its own creation time, and Delete(true) removes it with
                // everything inside, however new its contents are.
                foreach (DirectoryInfo dir in directoryInfo.GetDirectories().Where(dir => (DateTime.Now - dir.CreationTime).TotalDays > frequency))
                {
                    dir.Delete(true);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while Deleting  Files And Folders InReport Folder Older Than Five Days. " + ex.Message);
            }
        }


        /// <summary>
        /// Purge DBase
        /// </summary>
        private void PurgeDataBase()
        {
            try
            {
                // Each call passes 180 as the age threshold and is waited on before the next
                // starts, so an exception in any call skips all that follow.
                _logger.Info("Purge dataBase for records which are more than 180 days old");
                // In each related pair the details, details-map or property-change set goes first,
                // for example AntiVirusDetails before AntiVirus and DriverScanDetails before
                // DriverScan.
                CentralDataStore.DeleteAntiVirusDetailsAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteAntiVirusAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteAppCrashTroubleshootingStepsAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteAppCrashBsodDetailsAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteAppCrashEventDetailsAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteAppCrashDetailsAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteAVDetailsAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteCaseDetailsAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteCleanFileDetailsMapAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteCleanFilesMapAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteDriverInstallAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteDriverScanDetailsAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteInventoryDetailsAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteDriverScanAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteHardwareDiagResultsAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteOptimizeNetworkDetailsMapAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteOptimizeNetworkMapAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteSystemHardwarePropertyChangesAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteSystemHardwareChangesAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteSystemProgramServiceChangeAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteSystemSoftwarePropertyChangesAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteSystemSoftwareChangesAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteTunePerformanceDetailsMapAsync(180).GetAsyncResult(false);
                CentralDataStore.DeleteTunePerformanceMapAsync(180).GetAsyncResult(false);
            }
            catch (Exception ex)
            {
                _logger.Error("Error while Purging the DB : " + ex.Message);
            }
        }
    }
}
