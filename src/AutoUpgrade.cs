/*
 * Hands the process argument and the install bin directory, read from the central data store, to
 * AutoUpgradeUtilities.InitiateAutoUpgradeSystemContext, along with the certificate utility and
 * service window launcher supplied by the constructor. The data store is not held as a field; it
 * is looked up through the plugin resolver each time it is used.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    public class AutoUpgrade : IAutoUpgrade
    {
        #region Private Members

        private readonly IPluginResolver _pluginResolver;
        private readonly IServiceWindowLauncher _serviceWindowLauncher;
        private readonly ICertificateUtility _certificateUtility;

        #endregion

        #region Constructor

        public AutoUpgrade(IPluginResolver pluginResolver, IServiceWindowLauncher serviceWindowLauncher, ICertificateUtility certificateUtility)
        {
            _pluginResolver = pluginResolver;
            _serviceWindowLauncher = serviceWindowLauncher;
            _certificateUtility = certificateUtility;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Resolved again on every access; the as cast gives null when the resolved plugin does not
        /// implement ICentralDataStore.
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// initiate the auto upgrade process
        /// </summary>
        public void InitiateAutoUpgrade(EProcessArgument processArgument)
        {
            // Blocks on the async read so this method stays synchronous; when no install details
            // come back, the null-conditional passes a null directory on.
            InstallDetails details = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            AutoUpgradeUtilities.InitiateAutoUpgradeSystemContext(processArgument, details?.InstallBinDir, _certificateUtility, _serviceWindowLauncher);
        }

        #endregion
    }
}
