/*
 * Commercial implementation of IHelper, chosen by the dependency resolver when the sub-client type
 * is TorritixMsp. It reports a fixed product code and, on request, installs a certificate, using
 * an app setting in the central data store to record whether that has already happened.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.SystemInformation.RDP;
using Torritix.DordeTor.Client.Utilities;
using System;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    /// <summary>
    /// Contains methods specific to Commercial devices.
    /// </summary>
    public class HelperCommercial : IHelper
    {
        private readonly IPluginResolver _pluginResolver;
        private readonly ICertificateUtilityExtn _certificateUtilityExtn;

        /// <summary>
        /// Fixed product code for commercial devices; the consumer helper returns a different one.
        /// </summary>
        public string ProductCode => "{93D44311-C3E0-4FCD-A924-BFAD0AD80525}";

        /// <summary>
        /// Gets an instance of CentralDataStore(PCCore).
        /// </summary>
        /// <returns>CentralDataStore instance.</returns>
        private ICentralDataStore CentralDataStore
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(
                    ServiceConfigurationMsp.Agent,
                    typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }
        private readonly ILogger _logger = LogManager.GetLogger(typeof(HelperCommercial));

        /// <summary>
        /// Both arguments come from the container built in Register, which registers
        /// IPluginResolver and ICertificateUtilityExtn as singletons.
        /// </summary>
        public HelperCommercial(IPluginResolver pluginResolver,
            ICertificateUtilityExtn certificateUtilityExtn)
        {
            _pluginResolver = pluginResolver;
            _certificateUtilityExtn = certificateUtilityExtn;
        }

        public void InstallCertificateIfNotInstalled()
        {
            _logger.Debug("Checking if Certificate is installed");
            try
            {
                // Only a stored value read as false leads to an install; the outcome is written
                // back through Convert.ToString as True or False, and any exception from reading
                // or installing is logged and swallowed.
                if (ExtensionUtility.GetBoolValueFromString(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsCertificateInstalled)
                                                              .ConfigureAwait(false).GetAwaiter().GetResult(), default) == false)
                {
                    bool isCertificateInstalled = _certificateUtilityExtn.InstallTorritixCertificate();
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsCertificateInstalled, Convert.ToString(isCertificateInstalled));
                }
            }
            catch (Exception ex) { _logger.Error($"Certificate installation failed: {ex.Message}"); }
        }
    }
}
