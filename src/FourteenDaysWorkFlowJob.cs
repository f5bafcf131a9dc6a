/*
 * Runs the fourteen-day job. It downloads a new hash database when the policy says one is
 * available, then sends a heartbeat for devices that are not headless. Both steps catch and log
 * their own errors, so a failed download does not stop the heartbeat. Plugins are resolved from
 * the Agent configuration on each property read.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.AutoUpdateUtilities;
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
    public class FourteenDaysWorkFlowJob : IFourteenDaysWorkFlowJob
    {
        /// <summary>
        /// To get Internal Plugins
        /// </summary>
        private readonly IPluginResolver _pluginResolver;
        public IPolicyManager PolicyManager
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IPolicyManager)) as IPolicyManager;
            }
        }
        public ICentralDataStore CentralDataStore
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }
        private IFileUpload FileUpload
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IFileUpload)) as IFileUpload;
            }
        }
        private readonly IAutoUpdate _autoUpdate;

        /// Logger instance variable
        private readonly ILogger _logger = LogManager.GetLogger(typeof(FourteenDaysWorkFlowJob));

        public FourteenDaysWorkFlowJob(IPluginResolver pluginResolver, IAutoUpdate autoUpdate)
        {
            _pluginResolver = pluginResolver;
            _autoUpdate = autoUpdate;
        }

        public void Intialization()
        {
            _logger.Info("Fourteen Days WorkFlow Job trigered");
            // PolicyManager and CentralDataStore are resolved once here and passed in; a null from
            // either throws inside the method's try and is logged.
            UpdateHashDbCab(_autoUpdate, PolicyManager, CentralDataStore);
            ProcessHeartBeat();
        }

        private void ProcessHeartBeat()
        {
            try
            {
                // A missing or unparsable setting falls back to false, so the heartbeat is still
                // sent.
                bool isHeadless = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsHeadless).ConfigureAwait(false).GetAwaiter().GetResult().GetBoolValueFromString(false);
                if (!isHeadless)
                {
                    // isHeadless is always false at this point, since the branch runs only for
                    // non-headless devices.
                    FileUpload.ProcessHeartBeatAsync(isHeadless).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occured during ProcessHeartBeat " + ex.Message);
            }
        }

        private void UpdateHashDbCab(IAutoUpdate autoUpdate, IPolicyManager policyManger, ICentralDataStore centralDataStore)
        {
            try
            {
                HashDBDetails hashDB = (HashDBDetails)policyManger.GetFeatureSettingsAsync(EFeatureSettingKeys.EHashDB).ConfigureAwait(false).GetAwaiter().GetResult();
                // The proxy is fetched and the download made only when the policy flags an update;
                // otherwise the step does nothing.
                if (hashDB.IsUpdateAvailable)
                {
                    Proxy proxy = centralDataStore.GetProxyAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    // The URL is the FTP server constant with the policy's relative path appended.
                    autoUpdate.DownloadHashDb(AutoUpdateConstants.FtpServerPath + hashDB.DownloadPathURL, proxy.ConvertProxyToWebProxy());
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error occured during UpdateHashDbCab " + ex.Message);
            }
        }
    }
}
